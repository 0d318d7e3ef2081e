/*
 * Talks Modbus to one device over UDP and matches each reply to its request by MBAP transaction
 * identifier. The constructor binds a datagram socket to the given local port and starts an
 * asynchronous receive. Each completed receive copies the bytes out of the shared buffer, re-arms
 * the receive, parses the header and hands the decoded response to the pending request with the
 * same identifier. ExecuteRequest adds the request to PendingRequests before sending and then
 * blocks in WaitResponse, so replies complete it from the receive callback's thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace QuateLin.Modbus.Udp;

public class ConnectedUdpUnit : ConnectedUnit
{
    private readonly ILogger _logger;
    /// <summary>
    /// One buffer serves every receive, so OnReceive copies the datagram out before the next
    /// receive can overwrite it.
    /// </summary>
    private readonly UdpState _state = new();
    private readonly Socket? _device;
    private readonly EndPoint _deviceEndPoint;
    private EndPoint _clientEndPoint;
    private bool _connected;
    public override bool IsConnected => _connected;
    /// <summary>
    /// UDP has no handshake, so there is nothing to wait for and this returns true at once.
    /// </summary>
    public override bool WaitConnected(TimeSpan timeout) => true;

    public ConnectedUdpUnit(ILogger logger, ModbusClient client, ModbusClientOptions clientOptions, ushort clientPort,
        ModbusConnectionParameters parameters, byte unitId)
        : base(logger, client, clientOptions, parameters, unitId)
    {
        RegisterLimit = 123;
        _logger = logger;

        // IPAddress.Parse throws on text that is not an IP address, so construction fails before
        // any socket exists.
        _deviceEndPoint = new IPEndPoint(IPAddress.Parse(parameters.IPAddress), parameters.IPPort);
        _logger.LogInformation("ModbusUdpDevice: Connected to {Endpoint}", _deviceEndPoint.ToString());
        _clientEndPoint = new IPEndPoint(IPAddress.Any, clientPort);

        _device = new Socket(_deviceEndPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        _device.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
        // The socket must be bound before BeginReceiveFrom, and binding to this port is what lets
        // the device's replies reach it.
        _device.Bind(_clientEndPoint);
        _logger.LogInformation("ModbusUdpDevice: Clients local address {Endpoint}", _clientEndPoint.ToString());
        // This starts the first receive; every later one is started from OnReceive.
        _device.BeginReceiveFrom(
            _state.Buffer, 0, UdpState.BufSize, SocketFlags.None,
            ref _deviceEndPoint, OnReceive, _state);

        _connected = true;
    }

    private void OnReceive(IAsyncResult ar)
    {
        if (_device == null) return;
        if (ar.AsyncState is not UdpState) return;

        // EndReceiveFrom returns the byte count and writes the sender's address into
        // _clientEndPoint, which the log below reports.
        var bytesRead = _device.EndReceiveFrom(ar, ref _clientEndPoint);
        // For a 12-byte datagram, the stream holds exactly those 12 bytes, detached from the
        // shared buffer.
        var dataStream = new MemoryStream(_state.Buffer.AsSpan(0, bytesRead).ToArray());
        // The receive is re-armed before parsing, so the early returns and parse failures below do
        // not stop further replies from arriving.
        _device.BeginReceiveFrom(_state.Buffer, 0, UdpState.BufSize, SocketFlags.None, ref _clientEndPoint, OnReceive, _state);
        MbapHeader header;
        try
        {
            header = MbapHeader.Parse(dataStream);
        }
        catch (Exception e)
        {
            Logger.LogWarning("ModbusUdpDevice.OnReceive: Invalid response received: {Message}", e.Message);
            return;
        }

        _logger.LogInformation("ModbusUdpDevice: Received from {Endpoint}: {ByteCount} bytes",
            _clientEndPoint.ToString(), bytesRead);

        // A datagram whose identifier matches no pending request is only logged and then dropped.
        var request = PendingRequests.FirstOrDefault(rq => rq.Header.TransactionIdentifier == header.TransactionIdentifier);
        if (request != null)
        {
            ModbusResponse? response;
            try
            {
                // The datagram uses the same MBAP framing as Modbus TCP, so the TCP decoder reads
                // the rest of the stream after the header.
                response = ModbusResponse.FromTcpData(request, header, dataStream);
            }
            catch (Exception e)
            {
                Logger.LogWarning("ModbusUdpDevice.OnReceive: Invalid response received: {Message}", e.Message);
                return;
            }
            if (response != null)
            {
                Logger.LogDebug("ModbusUdpDevice.OnReceive: {Response}", response.ToString());
                // SetResponse releases the WaitResponse call in ExecuteRequest.
                request.SetResponse(response);
                // After removal, a duplicate datagram with the same identifier falls into the
                // unexpected-response branch.
                PendingRequests.Remove(request);
            }
            else
            {
                Logger.LogWarning("ModbusUdpDevice.OnReceive: Invalid response received");
            }
        }
        else
        {
            Logger.LogWarning("ModbusUdpDevice.OnReceive: Unexpected response {TransactionIdentifier}", header.TransactionIdentifier);
        }
    }
    
    protected override void ExecuteRequest(ModbusRequest request)
    {
        request.Header = new MbapHeader(UnitId);
        var transactionIdentifier = request.Header.TransactionIdentifier;
        Logger.LogTrace("ModbusUdpDevice: ExecuteRequest({TransactionIdentifier}, {FunctionCode})", transactionIdentifier, request.FunctionCode);

        try
        {
            request.Header = new MbapHeader(UnitId);
            // The request is registered before the first send so that even an immediate reply
            // finds it.
            PendingRequests.Add(request);

            while (request.Retry < ClientOptions.Retries)
            {
                var data = request.GetData();
                if (_device != null)
                {
                    _logger.LogTrace("ModbusUdpDevice: SendTo({Endpoint}): {ByteCount} bytes", _deviceEndPoint.ToString(), data.Length);
                    // A short send ends the request at once without any retry.
                    if (_device.SendTo(data, _deviceEndPoint) != data.Length)
                    {
                        Logger.LogError("ModbusUdpDevice: ExecuteRequest({TransactionIdentifier}, {FunctionCode}) failed to send request", transactionIdentifier, request.FunctionCode);
                        return;
                    }

                    // True means OnReceive delivered a response within ResponseTimeoutMs.
                    if (request.WaitResponse(ResponseTimeoutMs))
                    {
                        _connected = true;
                        return;
                    }
                }

                request.Retry += 1;
                // The delay grows with each attempt. If Retries is 3 and Retry starts at 0, the
                // request goes out three times, with waits of 200, 400 and 600 ms after each
                // timeout.
                Task.Delay(200 * request.Retry).Wait();
                Logger.LogWarning("ModbusUdpDevice: ExecuteRequest({TransactionIdentifier}, {FunctionCode}) failed: Timeout - retry {Retry}", 
                    transactionIdentifier, request.FunctionCode, request.Retry);
            }

            Logger.LogError("ModbusUdpDevice: ExecuteRequest({TransactionIdentifier}, {FunctionCode}) failed: Timeout - no response", transactionIdentifier, request.FunctionCode);
        }
        catch (Exception e)
        {
            // LastError is set only on exceptions; a plain timeout leaves it unchanged.
            LastError = e.Message;
            Logger.LogError("ModbusUdpDevice: ExecuteRequest({TransactionIdentifier}, {FunctionCode}) failed: {Message}",
                transactionIdentifier, request.FunctionCode, e.Message);
        }
    }
}
