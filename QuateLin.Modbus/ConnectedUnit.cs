/*
 * Wraps one Modbus unit behind read and write calls. Each call builds a function-specific request,
 * passes it to the virtual ExecuteRequest and turns the request's Response into a ModbusResult.
 * Connection handling and transport are empty virtual hooks here, so a derived class must override
 * ExecuteRequest to send the request and attach the reply as its Response. Reads map an exception
 * reply to a failed result that carries its exception code. Writes check that the reply echoes the
 * address and the value or count that were sent. Holding-register reads are split into several
 * requests when RegisterLimit is set.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
// ReSharper disable UnusedMember.Global
// ReSharper disable MemberCanBeProtected.Global

namespace QuateLin.Modbus;

public class ConnectedUnit : IDataAccess, IDisposable
{
    protected readonly ILogger Logger;
    protected readonly ModbusClientOptions ClientOptions;

    public ModbusClient Client { get; }
    public ModbusConnectionParameters Parameters { get; }
    public byte UnitId { get; init;  }
    /// <summary>
    /// Largest number of registers sent in one holding-register read. Zero turns off splitting in
    /// ReadHoldingRegisters.
    /// </summary>
    public ushort RegisterLimit { get; init; }
    /// <summary>
    /// Value is in milliseconds and defaults to one second. SetResponseTimeout writes it from a
    /// TimeSpan.
    /// </summary>
    public int ResponseTimeoutMs { get; set; } = 1000;
    public DateTime LastAccess { get; protected set; }
    public string LastError { get; protected set; } = string.Empty;

    protected readonly IList<ModbusRequest> PendingRequests = [];

    public ConnectedUnit(ILogger logger, ModbusClient client, ModbusClientOptions clientOptions, ModbusConnectionParameters parameters, byte unitId)
    {
        Logger = logger;
        ClientOptions = clientOptions;
        Client = client;
        Parameters = parameters;
        UnitId = unitId;
    }

    public override string ToString()
    {
        return Parameters.ToString();
    }

    /// <summary>
    /// Disposing only disconnects, through the virtual Disconnect, so an override of Disconnect
    /// also runs on dispose.
    /// </summary>
    public virtual void Dispose()
    {
        Disconnect();
    }

    public virtual bool IsConnected => false;
    public virtual void Connect()
    {
    }

    public virtual bool WaitConnected(TimeSpan timeout)
    {
        return false;
    }

    public virtual void Disconnect()
    {
    }

    /// <summary>
    /// The base does nothing. A derived class sends the request and sets request.Response, which
    /// every caller below reads as soon as this returns.
    /// </summary>
    protected virtual void ExecuteRequest(ModbusRequest request)
    {
    }
    
    public void SetResponseTimeout(TimeSpan timeout)
    {
        // The cast drops fractions of a millisecond, e.g. a timeout of 1.9 ms becomes 1.
        ResponseTimeoutMs = (int)timeout.TotalMilliseconds;
    }
    
    public ModbusResult ReadCoils(ushort offset, ushort count)
    {
        // The request is disposed when the method returns, after ToArray has copied its coils into
        // the result.
        using var request = new Function01ReadCoilsRequest(offset, count);
        ExecuteRequest(request);
        // A null Response means no reply was attached to the request, and it is reported as
        // NoResponse rather than as a failure with a code.
        if (request.Response == null)
            return ModbusResult.NoResponse();
        // An exception reply yields Failed with the device's exception code. Any other reply is
        // read through its Coils list.
        return request.Response is ModbusExceptionResponse exceptionResponse ? ModbusResult.Failed(exceptionResponse.ExceptionCode) : ModbusResult.Ok(request.Response.Coils.ToArray());
    }

    public ModbusResult ReadInputDiscretes(ushort offset, ushort count)
    {
        using var request = new Function02ReadDiscreteInputsRequest(offset, count);
        ExecuteRequest(request);
        if (request.Response == null)
            return ModbusResult.NoResponse();
        return request.Response is ModbusExceptionResponse exceptionResponse ? ModbusResult.Failed(exceptionResponse.ExceptionCode) : ModbusResult.Ok(request.Response.Coils.ToArray());
    }

    public ModbusResult ReadHoldingRegisters(ushort offset, ushort count)
    {
        // The read is split only when a positive limit is set and the count exceeds it. With
        // RegisterLimit 0, one request carries the whole count.
        if (RegisterLimit > 0 && count > RegisterLimit)
        {
            return ReadHoldingRegistersLarge(offset, count);
        }

        return ReadHoldingRegistersShort(offset, count);
    }
        
    private ModbusResult ReadHoldingRegistersShort(ushort offset, ushort count)
    {
        using var request = new Function03ReadHoldingRegistersRequest(offset, count);
        ExecuteRequest(request);
        if (request.Response == null)
            return ModbusResult.NoResponse();
        return request.Response is ModbusExceptionResponse exceptionResponse ? ModbusResult.Failed(exceptionResponse.ExceptionCode) : ModbusResult.Ok(request.Response.Registers.ToArray());
    }

    /// <summary>
    /// Reads the registers in chunks of at most RegisterLimit, moving the offset forward after each
    /// success. With a limit of 100 and a count of 250, it reads 100 at offset, 100 at offset+100
    /// and 50 at offset+200, then returns the 250 values in order. The first failed chunk's result
    /// is returned as is, and the values read before it are dropped.
    /// </summary>
    private ModbusResult ReadHoldingRegistersLarge(ushort offset, ushort count)
    {
        List<ushort> data = [];
        ushort countRemaining = count;
        while (countRemaining > 0)
        {
            // RegisterLimit is positive on this path, so each pass reads at least one register and
            // the loop ends.
            var countToRead = (ushort)Math.Min(countRemaining,RegisterLimit);
            var response = ReadHoldingRegistersShort(offset, countToRead);
            if (response.Success)
            {
                offset += countToRead;
                countRemaining -= countToRead;
                data.AddRange(response.Registers);
            }
            else
            {
                return response;
            }
        }

        return ModbusResult.Ok(data.ToArray());
    }

    public ModbusResult ReadInputRegisters(ushort offset, ushort count)
    {
        using var request = new Function04ReadInputRegistersRequest(offset, count);
        ExecuteRequest(request);
        if (request.Response == null)
            return ModbusResult.NoResponse();
        return request.Response is ModbusExceptionResponse exceptionResponse ? ModbusResult.Failed(exceptionResponse.ExceptionCode) : ModbusResult.Ok(request.Response.Registers.ToArray());
    }

    public ModbusResult WriteCoils(ushort offset, bool[] values)
    {
        // Only exactly one value uses the single-coil function. Any other length, including zero,
        // builds a multiple-coil request.
        if (values.Length == 1)
        {
            using var request = new Function05WriteSingleCoilRequest(offset, values[0]);
            ExecuteRequest(request);
            if (request.Response == null)
                return ModbusResult.NoResponse();
            // A function 05 reply echoes the request, so success needs the same address and the
            // coil encoded as 0xFF00 for on or 0x0000 for off. Any other reply type, an exception
            // reply included, gives Failed without an exception code.
            return request.Response is Function05WriteSingleCoilResponse response 
                   && response.Address == offset && response.Value == (values[0] ? 0xff00 : 0x0000 ) ? ModbusResult.Ok() : ModbusResult.Failed();
        }
        else
        {
            using var request = new Function15WriteMultipleCoilsRequest(offset, values);
            ExecuteRequest(request);
            if (request.Response == null)
                return ModbusResult.NoResponse();
            // The reply carries the start address and the quantity written, and both must match
            // what was sent.
            return request.Response is Function15WriteMultipleCoilsResponse response 
                   && response.Address == offset && response.Count == values.Length ? ModbusResult.Ok() : ModbusResult.Failed();
        }
        
    }

    public ModbusResult WriteRegisters(ushort offset, ushort[] values)
    {
        // As with coils, only a single value uses function 06. Other lengths use function 16.
        if (values.Length == 1)
        {
            using var request = new Function06WriteSingleRegisterRequest(offset, values[0]);
            ExecuteRequest(request);
            if (request.Response == null)
                return ModbusResult.NoResponse();
            // A function 06 reply echoes the address and the value, and both must equal the
            // request.
            return request.Response is Function06WriteSingleRegisterResponse response 
                   && response.Address == offset && response.Value == values[0] ? ModbusResult.Ok() : ModbusResult.Failed();
        }
        else
        {
            using var request = new Function16WriteMultipleRegistersRequest(offset, values);
            ExecuteRequest(request);
            if (request.Response == null)
                return ModbusResult.NoResponse();
            return request.Response is Function16WriteMultipleRegistersResponse response 
                   && response.Address == offset && response.Count == values.Length ? ModbusResult.Ok() : ModbusResult.Failed();
        }
    }

    public ModbusResult ReportServerId()
    {
        using var request = new Function17ReportServerIdRequest();
        ExecuteRequest(request);
        if (request.Response == null)
            return ModbusResult.NoResponse();
        // Only the server id is returned. Any reply that is not a report-server-id response counts
        // as a failure.
        return request.Response is Function17ReportServerIdResponse response ? ModbusResult.Ok(response.ServerId) : ModbusResult.Failed();
    }

    public ModbusResult ReadDeviceIdentification(ModbusReadDeviceIdCode readDeviceIdCode, byte objectId)
    {
        using var request = new Function43ReadDeviceIdentificationRequest(readDeviceIdCode, objectId);
        ExecuteRequest(request);
        if (request.Response == null)
            return ModbusResult.NoResponse();
        // The identification objects from the reply are returned as one array.
        return request.Response is Function43ReadDeviceIdentificationResponse response ? ModbusResult.Ok(response.DeviceIdentifications.ToArray()) : ModbusResult.Failed();
    }

    public ModbusResult ReadFileRecord(ushort fileNumber, ushort startOffset, ushort length)
    {
        using var request = new Function20ReadFileRecordRequest(fileNumber, startOffset, length);
        ExecuteRequest(request);
        if (request.Response == null)
            return ModbusResult.NoResponse();
        return request.Response is Function20ReadFileRecordResponse response
            ? ModbusResult.Ok(response.Registers.ToArray())
            : ModbusResult.Failed();
    }

    public ModbusResult WriteFileRecord(ushort fileNumber, ushort startOffset, ushort length, ushort[] data)
    {
        return ModbusResult.Failed("NotImplemented");
    }

    public ModbusResult ReadWriteRegisters(ushort readOffset, ushort readCount, ushort writeOffset, ushort[] writeValues)
    {
        using var request = new Function23ReadWriteMultipleRegistersRequest(readOffset, readCount, writeOffset, writeValues);
        ExecuteRequest(request);
        if (request.Response == null)
            return ModbusResult.NoResponse();
        // Besides the reply type, the number of registers read back must equal readCount. For
        // example, asking for 4 and getting 3 fails.
        return request.Response is Function23ReadWriteMultipleRegistersResponse response && response.Count == readCount ? ModbusResult.Ok(response.Registers.ToArray()) : ModbusResult.Failed();
    }
}
