namespace QuateLin.Modbus;

/// <summary>
/// The operations on one unit's data, offered alike by a connected device (ConnectedUnit) and by a
/// served unit (ModbusUnit).
/// </summary>
public interface IDataAccess
{
    bool IsConnected { get; }
    void Connect();
    ModbusResult ReadCoils(ushort offset, ushort count);
    ModbusResult ReadInputDiscretes(ushort offset, ushort count);
    ModbusResult ReadHoldingRegisters(ushort offset, ushort count);
    ModbusResult ReadInputRegisters(ushort offset, ushort count);
    ModbusResult WriteCoils(ushort offset, bool[] values);
    ModbusResult WriteRegisters(ushort offset, ushort[] values);
    ModbusResult ReportServerId();
    ModbusResult ReadDeviceIdentification(ModbusReadDeviceIdCode readDeviceIdCode, byte objectId);
    ModbusResult ReadFileRecord(ushort fileNumber, ushort startOffset, ushort length);
    ModbusResult WriteFileRecord(ushort fileNumber, ushort startOffset, ushort length, ushort[] data);
    ModbusResult ReadWriteRegisters(ushort readOffset, ushort readCount, ushort writeOffset, ushort[] writeValues);
}
