/*
 * Opens one TCP connection per unit, wrapped in TLS when the parameters ask for it, and starts a
 * receiver thread that reads MBAP frames and hands each one to the request in the shared
 * PendingRequests list with the same transaction id. ExecuteRequest adds a request to that list
 * before its first write, waits with retries and growing pauses, and removes it in a finally
 * block. Connect must run first. Disconnect clears _stream before closing, so the old receiver
 * ends without reporting a lost connection.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

namespace QuateLin.Modbus.Tcp;

/// <summary>
/// One unit over its own TCP connection: requests go out as MBAP frames, and a receiver task hands
/// each answer to the pending request with the same transaction id.
/// </summary>
public class ConnectedTcpUnit : ConnectedUnit
{
    private TcpClient? _client;
    private Stream? _stream;

    public override bool IsConnected => _stream != null;

    public ConnectedTcpUnit(ILogger logger, ModbusClient client, ModbusClientOptions options, ModbusConnectionParameters parameters, byte unitId)
        : base(logger, client, options, parameters, unitId)
    {
        // 123 is the largest register count that one Modbus Write Multiple Registers request may
        // carry.
        RegisterLimit = 123;
    }

    public override void Connect()
    {
        Disconnect();
        LastError = string.Empty;
        try
        {
            _client = new TcpClient();
            // The response timeout also bounds the connect. A host name fails in IPAddress.Parse
            // and, like a timeout, lands in the catch below.
            if (!_client.ConnectAsync(IPAddress.Parse(Parameters.IPAddress), Parameters.IPPort).Wait(ResponseTimeoutMs))
            {
                throw new TimeoutException($"No connection to {Parameters}");
            }

            Stream stream = _client.GetStream();
            if (Parameters.UseTLS)
            {
                // The parameters name no authority to trust, so the device's certificate is taken as
                // it is; the client certificate is sent when a file is given.
                var ssl = new SslStream(stream, false, (_, _, _, _) => true);
                var options = new SslClientAuthenticationOptions { TargetHost = Parameters.IPAddress };
                if (!string.IsNullOrEmpty(Parameters.CertificateFilename))
                {
                    options.ClientCertificates = [X509CertificateLoader.LoadPkcs12FromFile(Parameters.CertificateFilename, Parameters.CertificatePassword)];
                }
                ssl.AuthenticateAsClient(options);
                stream = ssl;
            }

            // _stream is set only after any TLS handshake succeeds, so IsConnected stays false
            // while connecting and after a failure.
            _stream = stream;
            new Thread(() => Receive(stream)) { IsBackground = true }.Start(); // blocks for the connection's life: not on the thread pool
            Logger.LogInformation("ModbusTcpDevice: Connected to {Parameters}", Parameters);
        }
        catch (Exception e)
        {
            // Wait wraps connect errors in an AggregateException, and its inner message names the
            // cause.
            LastError = (e as AggregateException)?.InnerException?.Message ?? e.Message;
            Logger.LogError("ModbusTcpDevice: Connect {Parameters} failed: {Message}", Parameters, LastError);
            Disconnect();
        }
    }

    public override void Disconnect()
    {
        var stream = _stream;
        _stream = null;
        stream?.Dispose();
        _client?.Dispose();
        _client = null;
    }

    private void Receive(Stream stream)
    {
        try
        {
            var head = new byte[MbapHeader.MbapHeaderLength];
            while (true)
            {
                stream.ReadExactly(head);
                var header = MbapHeader.Parse(new MemoryStream(head));
                // The MBAP Length counts the unit id byte plus the PDU, so a one-register read
                // answer has Length 5 and a 4-byte PDU. A Length of 0 makes the size -1, which
                // throws and ends the receiver.
                var pdu = new byte[header.Length - 1];
                stream.ReadExactly(pdu);
                LastAccess = DateTime.Now;

                ModbusRequest? request;
                lock (PendingRequests)
                {
                    // Matching is by transaction id alone. An answer whose request was already
                    // removed finds nothing and is logged as unexpected.
                    request = PendingRequests.FirstOrDefault(rq => rq.Header.TransactionIdentifier == header.TransactionIdentifier);
                }
                ModbusResponse? response = null;
                try
                {
                    // A parse failure leaves response null, so the request gets nothing and may be
                    // sent again.
                    response = request == null ? null : ModbusResponse.FromTcpData(request, header, new MemoryStream(pdu));
                }
                catch (Exception e)
                {
                    Logger.LogWarning("ModbusTcpDevice.OnReceive: Invalid response received: {Message}", e.Message);
                }

                if (request == null || response == null)
                {
                    Logger.LogWarning("ModbusTcpDevice.OnReceive: Unexpected response {TransactionIdentifier}", header.TransactionIdentifier);
                    continue;
                }
                Logger.LogDebug("ModbusTcpDevice.OnReceive: {Response}", response.ToString());
                request.SetResponse(response);
            }
        }
        catch (Exception e)
        {
            // A closed or broken connection ends the receiver; Disconnect closes it on purpose.
            if (_stream != stream) return;
            // Only a connection this thread still owns is reported. Clearing _stream makes
            // IsConnected false and makes later requests return at once.
            LastError = e.Message;
            Logger.LogWarning("ModbusTcpDevice: Connection to {Parameters} lost: {Message}", Parameters, e.Message);
            _stream = null;
        }
    }

    protected override void ExecuteRequest(ModbusRequest request)
    {
        var stream = _stream;
        if (stream == null)
        {
            // When not connected, nothing is sent and the request gets no response.
            return;
        }

        request.Header = new MbapHeader(UnitId);
        var transactionIdentifier = request.Header.TransactionIdentifier;
        Logger.LogTrace("ModbusTcpDevice: ExecuteRequest({TransactionIdentifier}, {FunctionCode})", transactionIdentifier, request.FunctionCode);
        lock (PendingRequests)
        {
            // The request is registered before the first write so that an answer arriving at once
            // can still be matched.
            PendingRequests.Add(request);
        }

        try
        {
            // Starting from Retry 0, Retries 3 means three sends, with pauses of 200, 400 and 600
            // ms after each timeout.
            while (request.Retry < ClientOptions.Retries)
            {
                var data = request.GetData();
                lock (stream)
                {
                    // Locking the stream keeps frames from concurrent requests from interleaving;
                    // only the receiver thread reads.
                    stream.Write(data);
                }
                if (request.WaitResponse(ResponseTimeoutMs))
                {
                    return;
                }

                request.Retry += 1;
                Task.Delay(200 * request.Retry).Wait();
                Logger.LogWarning("ModbusTcpDevice: ExecuteRequest({TransactionIdentifier}, {FunctionCode}) failed: Timeout - retry {Retry}",
                    transactionIdentifier, request.FunctionCode, request.Retry);
            }

            Logger.LogError("ModbusTcpDevice: ExecuteRequest({TransactionIdentifier}, {FunctionCode}) failed: Timeout - no response", transactionIdentifier, request.FunctionCode);
        }
        catch (Exception e)
        {
            LastError = e.Message;
            Logger.LogError("ModbusTcpDevice: ExecuteRequest({TransactionIdentifier}, {FunctionCode}) failed: {Message}",
                transactionIdentifier, request.FunctionCode, e.Message);
        }
        finally
        {
            lock (PendingRequests)
            {
                // The request is removed on every path, so later answers with this transaction id
                // are logged as unexpected.
                PendingRequests.Remove(request);
            }
        }
    }
}
