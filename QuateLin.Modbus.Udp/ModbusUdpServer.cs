/*
 * Serves Modbus requests that arrive as UDP datagrams, answering from in-memory units. Start
 * subscribes to the units' change events, binds the socket and starts an asynchronous receive.
 * Each completed receive copies the datagram and re-arms the receive. It then drops senders
 * excluded by the deny and allow lists, parses the request and runs it on the thread pool, sending
 * the response back to the sender. Terminate unsubscribes and closes the socket, after which
 * nothing re-arms the receive chain.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using QuateLin.Framework.AppUtils;
using Microsoft.Extensions.Logging;

namespace QuateLin.Modbus.Udp;

public class ModbusUdpServer : IModbusServer, IDisposable
{
    private readonly ILogger _logger;
    private readonly ModbusUnit[] _units;
    private readonly ModbusUdpServerOptions _options;

    private Socket? _server;
    private Task? _receiver;
    /// <summary>
    /// A single buffer is shared by all receives, so each datagram is copied out before the receive
    /// is re-armed.
    /// </summary>
    private readonly UdpState _udpState = new();

    public string Name { get; }
    public string Endpoint => $"{_options.ServerAddress}:{_options.Port}";
    public DateTime LastAccess { get; private set; }
    /// <summary>
    /// UDP keeps no per-client sessions, so the server reports no connection and no connected
    /// clients.
    /// </summary>
    public bool IsConnected => false;

    public ModbusUnit[] GetAllUnits() => _units;
    public IConnectedClient[] GetConnectedClients() => Array.Empty<IConnectedClient>();
    /// <summary>
    /// If two units share an id, the first wins; an unknown id yields null, which Execute turns
    /// into an exception response.
    /// </summary>
    public ModbusUnit? GetUnitById(byte id) => _units.FirstOrDefault(u => u.Id == id);

    public ModbusUdpServer(string name, ILogger logger, ModbusUnit[] units, ModbusUdpServerOptions options)
    {
        _logger = logger;
        _units = units;
        _options = options;
        Name = name;
    }

    public void Dispose()
    {
        Terminate();
    }

    public bool Start()
    {
        try
        {
            foreach (var unit in _units)
            {
                // Removing before adding keeps a repeated Start from subscribing twice, and
                // removing a handler that was never added does nothing.
                unit.CoilsChanged -= OnUnitCoilsChanged;
                unit.RegistersChanged -= OnUnitRegistersChanged;
                unit.CoilsChanged += OnUnitCoilsChanged;
                unit.RegistersChanged += OnUnitRegistersChanged;
            }
            
            var serverPort = new IPEndPoint(_options.ServerAddress, _options.Port);

            // A restart discards the socket from the previous Start before binding a new one.
            _server?.Dispose();
            _server = new Socket(serverPort.AddressFamily, SocketType.Dgram, ProtocolType.Udp);

            _server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
            _server.Bind(serverPort);
            EndPoint remoteEp = new IPEndPoint(IPAddress.Any, 0);
            _server?.BeginReceiveFrom(_udpState.Buffer, 0, UdpState.BufSize, SocketFlags.None,
                ref remoteEp, OnReceive, _udpState);
            _logger.LogInformation("ModbusUdpServer {Name} Started {ServerAddress}:{Port}", Name, _options.ServerAddress, _options.Port);
            
            return true;
        }
        catch (Exception e)
        {
            if (e is Win32Exception { NativeErrorCode: 13 })
            {
                // Access denied, usually because trying to use a Linux privileged port as non-root user
                if ((Platform.Linux == SystemInfo.Platform) && (_options.Port < 1024))
                {
                    _logger.LogCritical("ModbusUdpServer: Ports below 1024 are considered 'privileged' and can only be bound to with an equally privileged user (read: root)");
                }
            }
            _logger.LogCritical("ModbusUdpServer: Start failed: {Message}", e.Message);
            // On failure the socket is closed and Start returns false, so no receive is pending.
            _server?.Close();
            _server?.Dispose();
        }

        return false;
    }

    public event Action<byte, ushort>? UnitCoilsChanged;
    public event Action<byte, ushort>? UnitRegistersChanged;
    public event Action<string, bool>? ConnectionChanged;

    private void OnConnectionChanged(string s, bool b)
    {
        ConnectionChanged?.Invoke(s, b);
    }

    private void OnReceive(IAsyncResult ar)
    {
        if (_server == null) return;
        if (ar.AsyncState is not UdpState) return;

        try
        {
            EndPoint remoteEp = new IPEndPoint(IPAddress.Any, 0);
            // EndReceiveFrom overwrites remoteEp with the sender's address.
            var bytesRead = _server.EndReceiveFrom(ar, ref remoteEp);
            var dataStream = new MemoryStream(_udpState.Buffer.AsSpan(0, bytesRead).ToArray());
            // endPoint keeps the sender for the reply, because remoteEp is passed by ref to the
            // next receive.
            var endPoint = remoteEp;
            // Re-arming happens before filtering and parsing, so a dropped or malformed datagram
            // does not end the receive loop.
            _server.BeginReceiveFrom(_udpState.Buffer, 0, UdpState.BufSize, SocketFlags.None,
                ref remoteEp, OnReceive, _udpState);
            var address = ((IPEndPoint)endPoint).Address;
            if (_options.DenyList.Contains(address) || (_options.AllowList.Count > 0 && !_options.AllowList.Contains(address))) return;
            // A parse exception is logged by the catch below and no reply is sent.
            var header = MbapHeader.Parse(dataStream);
            var request = ModbusRequest.FromData(header, dataStream);
            
            _logger.LogTrace("ModbusUdpServer: Received from {EndPoint}: {ByteCount} bytes", remoteEp.ToString(), bytesRead);

            // Execution and sending run off the receive callback; _receiver holds only the most
            // recent task.
            _receiver = Task.Run(() =>
                {
                    LastAccess = DateTime.Now;
                    var response = Execute(request);
                    if (response != null)
                    {
                        _logger.LogTrace("ModbusUdpServer.OnReceive: {EndPoint}: {ByteCount} bytes", endPoint.ToString(), response.GetData().Length);
                        // Copying the request header makes the reply carry the same transaction
                        // and unit identifiers.
                        response.Header = request.Header;
                        _server?.SendTo(new ArraySegment<byte>(response.GetData()), endPoint);
                    }
                })
                .ContinueWith(_ =>
                {
                    request.Dispose();
                    dataStream.Dispose();
                    _receiver = null;
                });
        }
        catch (OperationCanceledException)
        {
            // End of task - ignore exception
        }
        catch (Exception e)
        {
            _logger.LogError(e, "ModbusUdpServer.OnReceive: {Message}", e.Message);
        }
    }

    private ModbusResponse? Execute(ModbusRequest request)
    {
        // After Terminate there is no socket to reply on, so nothing is sent.
        if (_server == null) return null;

        var unit = GetUnitById(request.Header.UnitIdentifier);
        // Both a failed parse and an unknown unit get the same exception response, built from the
        // request's function code and ExceptionCode.
        if (request.Success == false || (unit == null))
        {
            return new ModbusExceptionResponse(request.FunctionCode, request.ExceptionCode, "Unit not found");
        }

        return request.Execute(unit);
    }

    private void OnUnitCoilsChanged(byte unit, ushort address)
    {
        UnitCoilsChanged?.Invoke(unit, address);
    }

    private void OnUnitRegistersChanged(byte unit, ushort address)
    {
        UnitRegistersChanged?.Invoke(unit, address);
    }

    public void Terminate()
    {
        _logger.LogInformation("ModbusUdpServer: Terminating");
        try
        {
            foreach (var unit in _units)
            {
                unit.CoilsChanged -= OnUnitCoilsChanged;
                unit.RegistersChanged -= OnUnitRegistersChanged;
            }
            
            // Setting _server to null makes OnReceive and Execute return early for anything still
            // in flight.
            _server?.Close();
            _server?.Dispose();
            _server = null;
        }
        catch (Exception e)
        {
            _logger.LogWarning("ModbusUdpServer: {Message}", e.Message);
        }
        _logger.LogInformation("ModbusUdpServer: Terminated");
    }
}

/// <summary>
/// Holds the receive buffer. A Modbus TCP frame is at most 260 bytes, so 1024 bytes holds any valid
/// request or response.
/// </summary>
public class UdpState
{
    public const int BufSize = 1024;
    public readonly byte[] Buffer = new byte[BufSize];
}
