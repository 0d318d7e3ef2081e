namespace QuateLin.Modbus;

/// <summary>
/// Report Server ID Request: the function code alone.
/// </summary>
public class Function17ReportServerIdRequest : ModbusRequest
{
    public Function17ReportServerIdRequest() : base(ModbusFunctionCode.ReportServerId)
    {
        AddPayload((byte)FunctionCode);
    }
}
