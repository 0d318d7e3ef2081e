/* Stand-in for the maker's framework (QuateLin.Framework): only what the project calls. */
using System.Net;
using System.Net.Sockets;

namespace QuateLin.Framework.Network;

public static class NetworkInfo
{
    public static int GetFreeLocalUdpPort()
    {
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.Bind(new IPEndPoint(IPAddress.Any, 0));
        return ((IPEndPoint)socket.LocalEndPoint!).Port;
    }
}
