/*
 * Function codes as sent in a PDU's first byte; ModbusRequest.FromData and ModbusResponse.FromPdu
 * pick the request or response class by this value.
 */
namespace QuateLin.Modbus;

public enum ModbusFunctionCode : byte
{
    ReadCoils = 0x01,
    ReadDiscreteInputs = 0x02,
    ReadHoldingRegisters = 0x03,
    ReadInputRegisters = 0x04,
    WriteSingleCoil = 0x05,
    WriteSingleRegister = 0x06,
    WriteMultipleCoils = 0x0F,
    WriteMultipleRegisters = 0x10,
    ReportServerId = 0x11,
    ReadFileRecord = 0x14,
    ReadWriteMultipleRegisters = 0x17,
    ReadDeviceIdentification = 0x2B
}
