/*
 * Talks to one Modbus unit over a serial port. Connect opens the port. ExecuteRequest frames the
 * request with the unit id and CRC, writes it, then polls the port until a reply is parsed or the
 * response timeout passes, retrying with growing pauses. The port field is shared by every method:
 * Disconnect and Dispose release it, and ExecuteRequest returns early when it is null or closed. A
 * reply counts as complete once no further byte arrives within about one character time.
 */
using System;
using System.IO;
using System.IO.Ports;
using Microsoft.Extensions.Logging;

// ReSharper disable AccessToDisposedClosure

namespace QuateLin.Modbus.Rtu;

public sealed class ConnectedRtuUnit : ConnectedUnit
{
    private SerialPort? _serialPort;

    public override bool IsConnected => _serialPort?.IsOpen == true;

    public ConnectedRtuUnit(ILogger logger, ModbusClient client, ModbusClientOptions options, ModbusConnectionParameters parameters, byte unitId)
        : base(logger, client, options, parameters, unitId)
    {
        RegisterLimit = 123;
    }

    public override void Dispose()
    {
        base.Dispose();
        _serialPort?.Dispose();
    }

    public override void Connect()
    {
        var serialPort = Parameters.SerialPort;
        // On Unix a bare name such as "ttyUSB0" becomes "/dev/ttyUSB0". The case-insensitive check
        // keeps an existing prefix from being doubled.
        if (Environment.OSVersion.Platform == PlatformID.Unix && !serialPort.StartsWith("/dev/", StringComparison.OrdinalIgnoreCase))
        {
            serialPort = "/dev/" + serialPort;
        }

        // Any port from an earlier Connect is released before a new one is opened in its place.
        _serialPort?.Dispose();
        _serialPort = new SerialPort(serialPort, Parameters.BaudRate, Parameters.Parity, Parameters.DataBits, Parameters.StopBits);
        _serialPort.Open();
    }

    public override bool WaitConnected(TimeSpan timeout)
    {
        // Opening a serial port completes synchronously in Connect, so this only clears LastError
        // and reports the current state without using the timeout.
        LastError = string.Empty;
        return IsConnected;
    }

    public override void Disconnect()
    {
        _serialPort?.Close();
        _serialPort?.Dispose();
        _serialPort = null;
    }

    protected override void ExecuteRequest(ModbusRequest request)
    {
        if (!IsConnected)
        {
            return;
        }

        Logger.LogTrace("ModbusDevice: ExecuteRequest({FunctionCode})", request.FunctionCode);

        try
        {
            var pdu = new ModbusSerialPdu
            {
                FunctionCode = request.FunctionCode, 
                Address = UnitId, 
                Data = request.GetPayload()
            };
            pdu.CalculateCrc();
            var requestFrame = pdu.GetBytes();

            while (request.Retry < ClientOptions.Retries)
            {
                if (_serialPort == null) return;

                // Milliseconds per character, counting data and stop bits (start and parity bits
                // are not counted). For example, 8 data bits, one stop bit and 9600 baud give 1000
                // * 9 / 9600 ≈ 0.94 ms.
                var frameTime = 1000.0 * (Parameters.DataBits + (Parameters.StopBits == StopBits.Two ? 2 : 1)) / Parameters.BaudRate;

                _serialPort.Write(requestFrame, 0, requestFrame.Length);
                // Blocks for about the time the frame takes to send. An 8-byte frame at 9600 baud
                // gives round(8 * 0.9375 + 0.5) = 8 ms.
                System.Threading.Tasks.Task.Delay((int)Math.Round(requestFrame.Length * frameTime + 0.5)).Wait();

                var rxTimeout = new Framework.Timer.PassiveTimer(ResponseTimeoutMs);
                var responseFrame = new byte[1024];
                var bytesRead = 0;

                while (!rxTimeout.Timeout)
                {
                    if (_serialPort == null) return;

                    var bytesAvailable = _serialPort.BytesToRead;
                    while (bytesAvailable > 0)
                    {
                        LastAccess = DateTime.Now;
                        // Once the 1024-byte buffer is full, count becomes 0, so pending input is
                        // discarded and collection starts over.
                        var count = Math.Min(bytesAvailable, responseFrame.Length - bytesRead);
                        if (count <= 0)
                        {
                            _serialPort.DiscardInBuffer();
                            bytesRead = 0;
                            Logger.LogWarning("ModbusRtuDevice.OnReceive: Invalid response received");
                            break;
                        }
                        bytesRead += _serialPort.Read(responseFrame, bytesRead, count);
                        // Waiting one character time lets a byte still on the wire appear in
                        // BytesToRead. If none appears, the bytes so far are parsed as a whole
                        // frame.
                        System.Threading.Tasks.Task.Delay((int)Math.Round(frameTime + 0.5)).Wait();
                        bytesAvailable = _serialPort.BytesToRead;
                        if (bytesAvailable == 0)
                        {
                            // full frame received
                            using var stream = new MemoryStream(responseFrame, 0, bytesRead);
                            // If parsing yields null, bytesRead is kept, so bytes arriving later
                            // in this attempt are appended to the same buffer.
                            var response = ModbusResponse.FromRtuData(request, UnitId, stream);
                            if (response != null)
                            {
                                Logger.LogDebug("ModbusRtuDevice.OnReceive: {Response}", response.ToString());
                                request.SetResponse(response);
                                PendingRequests.Remove(request);
                                return;
                            }
                        }
                        Logger.LogWarning("ModbusRtuDevice.OnReceive: Invalid response received");
                    }
                    // ReSharper disable once AccessToDisposedClosure
                    System.Threading.Tasks.Task.Delay(10).Wait();
                }

                // Retry is stored on the request, so attempts accumulate there. The pause grows
                // linearly: 200 ms, then 400 ms, and so on, until Retry reaches
                // ClientOptions.Retries.
                request.Retry++;
                System.Threading.Tasks.Task.Delay(200 * request.Retry).Wait();
                Logger.LogWarning("ModbusDevice: ExecuteRequest({FunctionCode}) failed: Timeout - retry {Retry}", request.FunctionCode, request.Retry);
            }

            Logger.LogError("ModbusDevice: ExecuteRequest({FunctionCode}) failed: Timeout - no response", request.FunctionCode);
        }
        catch (Exception ex)
        {
            // Failures are not rethrown. The message goes to LastError and the request is left
            // without a response.
            LastError = ex.Message;
            Logger.LogError("ModbusDevice: ExecuteRequest({FunctionCode}) failed: {Message}", request.FunctionCode, ex.Message);
            if (System.Diagnostics.Debugger.IsAttached) System.Diagnostics.Debugger.Break();
        }
    }
}
