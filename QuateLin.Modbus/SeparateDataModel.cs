namespace QuateLin.Modbus;

/// <summary>
/// Defines a separated data model
/// </summary>
public record SeparateDataModel : DataModel
{
    /// <summary>
    /// Record equality and printed text are built from these four fields, so two models are equal
    /// only when all four blocks compare equal.
    /// </summary>
    private DataBlock inputDiscretes;
    private DataBlock coils;
    private DataBlock inputRegisters;
    private DataBlock holdingRegisters;

    /// <summary>
    /// Input discretes definition
    /// </summary>
    public DataBlock InputDiscretes
    {
        get => inputDiscretes;
        set { inputDiscretes = value; }
    }

    /// <summary>
    /// Coils definition
    /// </summary>
    public DataBlock Coils
    {
        get => coils;
        set { coils = value; }
    }

    /// <summary>
    /// Input registers definition
    /// </summary>
    public DataBlock InputRegisters
    {
        get => inputRegisters;
        set { inputRegisters = value; }
    }

    /// <summary>
    /// Holding registers definition
    /// </summary>
    public DataBlock HoldingRegisters
    {
        get => holdingRegisters;
        set { holdingRegisters = value; }
    }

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
