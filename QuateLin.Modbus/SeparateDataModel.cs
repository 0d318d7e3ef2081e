namespace QuateLin.Modbus;

/// <summary>
/// Defines a separated data model
/// Record equality and printed text are built from its four blocks, so two models are equal
/// only when all four blocks compare equal.
/// </summary>
public record SeparateDataModel : DataModel
{
    /// <summary>
    /// Input discretes definition
    /// </summary>
    public DataBlock InputDiscretes { get; set; }

    /// <summary>
    /// Coils definition
    /// </summary>
    public DataBlock Coils { get; set; }

    /// <summary>
    /// Input registers definition
    /// </summary>
    public DataBlock InputRegisters { get; set; }

    /// <summary>
    /// Holding registers definition
    /// </summary>
    public DataBlock HoldingRegisters { get; set; }

    /// <summary>
    /// Each argument is stored through its property setter without any check, one block per table.
    /// </summary>
    public SeparateDataModel(DataBlock inputDiscretes, DataBlock coils, DataBlock inputRegisters, DataBlock holdingRegisters)
    {
        InputDiscretes = inputDiscretes;
        Coils = coils;
        InputRegisters = inputRegisters;
        HoldingRegisters = holdingRegisters;
    }
}
