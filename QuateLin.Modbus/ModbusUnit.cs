/*
 * Wraps another IDataAccess under a unit id: connecting and the register, coil, identification and
 * server-id calls go straight to the wrapped object, while file-record reads and writes return a
 * failed result without reaching it. The Signal methods raise accessed and changed events for
 * coils and registers, passing this unit's Id and the given address; nothing in this class calls
 * them itself.
 */
namespace QuateLin.Modbus;

public class ModbusUnit : IDataAccess
{
    private readonly IDataAccess _dataAccess;

    public ModbusUnit(IDataAccess dataAccess, byte id)
    {
        _dataAccess = dataAccess;
        Id = id;
    }

    /// <summary>
    /// Set only by the constructor and sent as the first argument of every event.
    /// </summary>
    public byte Id { get; private set; }

    public event Action<byte, ushort>? CoilsAccessed;
    public event Action<byte, ushort>? CoilsChanged;

    public event Action<byte, ushort>? RegistersAccessed;
    public event Action<byte, ushort>? RegistersChanged;

    /// <summary>
    /// Reports the wrapped access's state; this wrapper keeps none of its own.
    /// </summary>
    public bool IsConnected => _dataAccess.IsConnected;

    #region IDataAccess
    public void Connect()
    {
        _dataAccess.Connect();
    }

    public ModbusResult ReadCoils(ushort offset, ushort count)
    {
        return _dataAccess.ReadCoils(offset, count);
    }

    public ModbusResult ReadInputDiscretes(ushort offset, ushort count)
    {
        return _dataAccess.ReadInputDiscretes(offset, count);
    }

    public ModbusResult ReadHoldingRegisters(ushort offset, ushort count)
    {
        return _dataAccess.ReadHoldingRegisters(offset, count);
    }

    public ModbusResult ReadInputRegisters(ushort offset, ushort count)
    {
        return _dataAccess.ReadInputRegisters(offset, count);
    }

    public ModbusResult WriteCoils(ushort offset, bool[] values)
    {
        return _dataAccess.WriteCoils(offset, values);
    }

    public ModbusResult WriteRegisters(ushort offset, ushort[] values)
    {
        return _dataAccess.WriteRegisters(offset, values);
    }

    public ModbusResult ReportServerId()
    {
        return _dataAccess.ReportServerId();
    }

    public ModbusResult ReadWriteRegisters(ushort readOffset, ushort readCount, ushort writeOffset, ushort[] writeValues)
    {
        return _dataAccess.ReadWriteRegisters(readOffset, readCount, writeOffset, writeValues);
    }

    public ModbusResult ReadDeviceIdentification(ModbusReadDeviceIdCode readDeviceIdCode, byte objectId)
    {
        return _dataAccess.ReadDeviceIdentification(readDeviceIdCode, objectId);
    }

    public ModbusResult ReadFileRecord(ushort fileNumber, ushort startOffset, ushort length)
    {
        // Not forwarded to the wrapped access; callers always get a failed result carrying the
        // text NotImplemented.
        return ModbusResult.Failed("NotImplemented");
    }

    public ModbusResult WriteFileRecord(ushort fileNumber, ushort startOffset, ushort length, ushort[] data)
    {
        return ModbusResult.Failed("NotImplemented");
    }
    #endregion

    #region signalling
    public void SignalCoilsAccessed(ushort address)
    {
        // A throwing handler is swallowed so signalling never fails the caller, but any handlers
        // after it in the invocation list are skipped.
        try
        {
            CoilsAccessed?.Invoke(Id, address);
        }
        catch
        {
            // ignored
        }
    }

    public void SignalCoilsChanged(ushort address)
    {
        try
        {
            CoilsChanged?.Invoke(Id, address);
        }
        catch
        {
            // ignored
        }
    }

    public void SignalRegistersAccessed(ushort address)
    {
        try
        {
            // Same pattern as the coil signals: with no handler attached nothing happens, and a
            // handler exception stops the remaining handlers without reaching the caller.
            RegistersAccessed?.Invoke(Id, address);
        }
        catch
        {
            // ignored
        }
    }

    public void SignalRegistersChanged(ushort address)
    {
        try
        {
            RegistersChanged?.Invoke(Id, address);
        }
        catch
        {
            // ignored
        }
    }
    #endregion
}
