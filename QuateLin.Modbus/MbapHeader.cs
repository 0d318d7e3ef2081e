/*
 * Holds the seven-byte MBAP header that starts each Modbus TCP frame. The unit constructor builds
 * one for an outgoing request, and Parse reads one from a stream. Length is the only settable
 * field, so it can be filled in after construction.
 */
using System;
using System.IO;

namespace QuateLin.Modbus;

public record MbapHeader
{
    public const ushort MbapHeaderLength = 7;

    public ushort TransactionIdentifier { get; init; }
    public ushort ProtocolIdentifier { get; init; }
    public ushort Length { get; set; }
    public byte UnitIdentifier { get; init; }

    public MbapHeader()
    {
    }

    public MbapHeader(byte unit)
    {
        // Next() returns a non-negative int, and the cast keeps only its low 16 bits. Length is
        // left at 0 here.
        TransactionIdentifier = (ushort)new Random().Next();
        ProtocolIdentifier = 0;
        UnitIdentifier = unit;
    }

    public static MbapHeader Parse(Stream stream)
    {
        // Object initializers run in the order written, so the reads follow the wire order:
        // transaction, protocol, length, then unit.
        return new MbapHeader
        {
            TransactionIdentifier = StreamParser.GetWord(stream),
            ProtocolIdentifier = StreamParser.GetWord(stream),
            Length = StreamParser.GetWord(stream),
            UnitIdentifier = StreamParser.GetByte(stream)
        };
    }
}
