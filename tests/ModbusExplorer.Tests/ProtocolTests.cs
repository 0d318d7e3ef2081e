/*
 * Checks the Modbus frame code in memory, without a socket or serial port. Requests are built into
 * TCP frames with an MBAP header and into RTU frames with a CRC. Responses are parsed from streams
 * against the request they answer, and requests are decoded server-side and executed on a
 * ModbusUnit over MemoryData. Typed values are packed into registers and back, objects are mapped
 * through attributes, and connection strings are parsed. The shared Header gives every expected
 * TCP frame transaction 1 and unit 0x11.
 */
using System.Net;
using QuateLin.Modbus;
using QuateLin.Modbus.Rtu;
using QuateLin.Modbus.Udp;

namespace ModbusExplorer.Tests;

/// <summary>
/// The core library without a connection: frames, server-side requests, values and helpers.
/// </summary>
public class ProtocolTests
{
    private static readonly MbapHeader Header = new() { TransactionIdentifier = 1, UnitIdentifier = 0x11 };

    /// <summary>
    /// The spaces are only for reading and are removed before FromHexString, which rejects an odd
    /// digit count.
    /// </summary>
    private static byte[] Bytes(string hex) => Convert.FromHexString(hex.Replace(" ", ""));

    /// <summary>
    /// Frames the request's PDU payload behind the unit address. CalculateCrc runs before GetBytes
    /// so the bytes carry the CRC over the address, function and data set just above.
    /// </summary>
    private static byte[] Rtu(ModbusRequest request, byte unit)
    {
        var pdu = new ModbusSerialPdu { FunctionCode = request.FunctionCode, Address = unit, Data = request.GetPayload() };
        pdu.CalculateCrc();
        return pdu.GetBytes();
    }

    [Fact]
    public void RequestsGoOutAsTcpAndRtuSendThem()
    {
        var read = new Function03ReadHoldingRegistersRequest(0x6B, 3) { Header = Header };
        // The MBAP part is transaction 1, protocol 0 and length 6. The length counts the unit byte
        // plus the five PDU bytes 03, 006B and 0003.
        Assert.Equal(Bytes("0001 0000 0006 11 03 006B 0003"), read.GetData());
        // The same PDU goes behind address 0x11 with two CRC bytes and no MBAP header.
        Assert.Equal(Bytes("11 03 006B 0003 7687"), Rtu(read, 0x11));

        var write = new Function16WriteMultipleRegistersRequest(1, [0x0A, 0x0102]);
        // The payload is start 1, count 2, byte count 4, then the values 0x000A and 0x0102.
        Assert.Equal(Bytes("01 10 0001 0002 04 000A 0102 9230"), Rtu(write, 1));
        // Coils are packed low bit first. The first eight (1,0,1,1,0,0,1,1) give 0xCD, and the
        // ninth (true) and tenth (false) give 0x01.
        Assert.Equal(Bytes("0F 0013 000A 02 CD01"), new Function15WriteMultipleCoilsRequest(0x13, [true, false, true, true, false, false, true, true, true, false]).GetPayload());
        // A true coil is written as FF00.
        Assert.Equal(Bytes("05 00AC FF00"), new Function05WriteSingleCoilRequest(0xAC, true).GetPayload());
        Assert.Equal(Bytes("2B 0E 01 00"), new Function43ReadDeviceIdentificationRequest(ModbusReadDeviceIdCode.Basic, 0).GetPayload());
    }

    [Fact]
    public void ResponsesAreParsedForTheirRequest()
    {
        // Only the PDU is in the stream; the header is passed separately.
        ModbusResponse? Parse(ModbusRequest request, string pdu) => ModbusResponse.FromTcpData(request, Header, new MemoryStream(Bytes(pdu)));

        Assert.Equal([true, false, true, true, false, false, true, true, true, false], Parse(new Function01ReadCoilsRequest(0x13, 10), "01 02 CD01")!.Coils);
        Assert.Equal([true, false, true], Parse(new Function02ReadDiscreteInputsRequest(0, 3), "02 01 05")!.Coils);
        // 000A and 0102 read as 10 and 258.
        Assert.Equal([10, 258], Parse(new Function03ReadHoldingRegistersRequest(0, 2), "03 04 000A 0102")!.Registers);
        Assert.Equal([7], Parse(new Function04ReadInputRegistersRequest(0, 1), "04 02 0007")!.Registers);

        // 0x83 is function 3 with the 0x80 exception bit, followed by exception code 02.
        var failed = Assert.IsType<ModbusExceptionResponse>(Parse(new Function03ReadHoldingRegistersRequest(0, 2), "83 02"));
        Assert.Equal(ModbusExceptionCode.IllegalDataAddress, failed.ExceptionCode);
        // A function code that differs from the request's yields null, not an exception.
        Assert.Null(Parse(new Function04ReadInputRegistersRequest(0, 1), "03 02 0007"));
        // a frame that ends early is no answer
        Assert.Throws<EndOfStreamException>(() => Parse(new Function01ReadCoilsRequest(0, 10), "01 02 CD"));
        Assert.Throws<EndOfStreamException>(() => Parse(new Function02ReadDiscreteInputsRequest(0, 10), "02 02 CD"));
        Assert.Throws<EndOfStreamException>(() => Parse(new Function03ReadHoldingRegistersRequest(0, 2), "03 04 000A"));
        Assert.Throws<EndOfStreamException>(() => Parse(new Function04ReadInputRegistersRequest(0, 2), "04 04 000A"));

        // After the fields 81 00 00 02, two objects follow: object 0 of length 2 holding AB, and
        // object 1 of length 1 holding C.
        var id = Assert.IsType<Function43ReadDeviceIdentificationResponse>(
            Parse(new Function43ReadDeviceIdentificationRequest(ModbusReadDeviceIdCode.Basic, 0), "2B 0E 01 81 00 00 02 00 02 4142 01 01 43"));
        Assert.Equal(["AB", "C"], id.DeviceIdentifications.Select(d => d.Value));
    }

    [Fact]
    public void RtuFrameNeedsItsAddressAndCrc()
    {
        var request = new Function03ReadHoldingRegistersRequest(0, 1);
        // The frame is checked against expected unit 1.
        ModbusResponse? Parse(string frame) => ModbusResponse.FromRtuData(request, 1, new MemoryStream(Bytes(frame)));

        Assert.Equal([0x1234], Parse("01 03 02 1234 B533")!.Registers);
        // Changing only the last CRC byte makes the frame yield null.
        Assert.Null(Parse("01 03 02 1234 B534"));
        // A frame from address 2 yields null when unit 1 is expected.
        Assert.Null(Parse("02 03 02 1234 B533"));
    }

    [Fact]
    public void ServerBuildsRequestsFromData()
    {
        ModbusRequest From(string pdu) => ModbusRequest.FromData(Header, new MemoryStream(Bytes(pdu)));

        var read = Assert.IsType<Function03ReadHoldingRegistersRequest>(From("03 006B 0003"));
        Assert.True(read.Success);
        Assert.Equal((0x6B, 3), (read.Address, read.Count));
        // 0x007E is 126 registers, one more than a read-holding request may ask for, so the
        // request carries IllegalDataValue.
        Assert.Equal(ModbusExceptionCode.IllegalDataValue, From("03 0000 007E").ExceptionCode);

        var write = Assert.IsType<Function16WriteMultipleRegistersRequest>(From("10 0001 0002 04 000A 0102"));
        Assert.Equal([10, 258], write.Values);

        // An unknown function still yields a request object; it keeps code 7 and reports
        // IllegalFunction rather than throwing.
        var unknown = From("07");
        Assert.False(unknown.Success);
        Assert.Equal((ModbusFunctionCode)7, unknown.FunctionCode);
        Assert.Equal(ModbusExceptionCode.IllegalFunction, unknown.ExceptionCode);
    }

    [Fact]
    public void ServerExecutesOnTheUnit()
    {
        var data = new MemoryData();
        data.Holding[0x6B] = 0x022B;
        data.Holding[0x6D] = 0x64;
        var unit = new ModbusUnit(data, 0x11);
        var changes = new List<string>();
        unit.RegistersChanged += (id, address) => changes.Add($"R{id}:{address}");
        unit.CoilsChanged += (id, address) => changes.Add($"C{id}:{address}");

        byte[] Answer(string pdu)
        {
            var request = ModbusRequest.FromData(Header, new MemoryStream(Bytes(pdu)));
            var response = request.Execute(unit);
            // The header is copied from the request so the answer frame carries its transaction
            // and unit, as the expected bytes require.
            response.Header = request.Header;
            return response.GetData();
        }

        // Length 9 counts unit, function, byte count and six data bytes. 0x6C was never set and
        // reads 0.
        Assert.Equal(Bytes("0001 0000 0009 11 03 06 022B 0000 0064"), Answer("03 006B 0003"));
        // Write answers echo the start address and count.
        Assert.Equal(Bytes("0001 0000 0006 11 10 0001 0002"), Answer("10 0001 0002 04 000A 0102"));
        Assert.Equal(Bytes("0001 0000 0006 11 0F 0013 000A"), Answer("0F 0013 000A 02 CD01"));
        Assert.Equal(Bytes("0001 0000 0006 11 06 0003 0005"), Answer("06 0003 0005"));
        // Address 999 is answered with exception 02 by each of the three read functions, each with
        // its own function code plus 0x80.
        Assert.Equal(Bytes("0001 0000 0003 11 83 02"), Answer("03 03E7 0002"));
        Assert.Equal(Bytes("0001 0000 0003 11 81 02"), Answer("01 03E7 0002"));
        Assert.Equal(Bytes("0001 0000 0003 11 82 02"), Answer("02 03E7 0002"));
        Assert.Equal(Bytes("0001 0000 0003 11 87 01"), Answer("07"));

        // Registers 1 and 2 come from the multiple write and register 3 from the single write of
        // 5.
        Assert.Equal([10, 258, 5], data.Holding[1..4]);
        Assert.Equal([true, false, true, true], data.Coils[0x13..0x17]);
        // There is one event per write: function 16 at 1, function 15 at 0x13 (19) and function 6
        // at 3, all on unit 0x11 (17).
        Assert.Equal(["R17:1", "C17:19", "R17:3"], changes);
    }

    [Theory]
    [InlineData(ModbusDataType.Int16, "-2", "FFFE")]
    [InlineData(ModbusDataType.UInt16, "65535", "FFFF")]
    [InlineData(ModbusDataType.Int32, "-2", "FFFF FFFE")]
    [InlineData(ModbusDataType.UInt32, "305419896", "1234 5678")]
    [InlineData(ModbusDataType.Int64, "-2", "FFFF FFFF FFFF FFFE")]
    [InlineData(ModbusDataType.UInt64, "1", "0000 0000 0000 0001")]
    [InlineData(ModbusDataType.Float, "1.5", "3FC0 0000")]
    [InlineData(ModbusDataType.Double, "-0.25", "BFD0 0000 0000 0000")]
    [InlineData(ModbusDataType.String, "ABC", "4142 4300")]
    [InlineData(ModbusDataType.STR32, "AB", "4142 0000 0000 0000 0000 0000 0000 0000 0000 0000 0000 0000 0000 0000 0000 0000")]
    public void ValuesGoToRegistersAndBack(ModbusDataType type, string text, string highWordFirst)
    {
        var registers = highWordFirst.Split(' ').Select(w => Convert.ToUInt16(w, 16)).ToArray();
        // Low word first reverses the word order of numeric types only; string words keep their
        // order.
        var lowWordFirst = type is ModbusDataType.String or ModbusDataType.STR32 ? registers : registers.AsEnumerable().Reverse().ToArray();

        Assert.Equal(registers, ModbusValue.GetData(text, type, ModbusDataFormat.HighWordFirst));
        Assert.Equal(lowWordFirst, ModbusValue.GetData(text, type, ModbusDataFormat.LowWordFirst));
        // Formatting the low-word-first words gives the input text back, so ABC's zero padding
        // byte is dropped.
        Assert.Equal(text, ModbusValue.Format(lowWordFirst, type, ModbusDataFormat.LowWordFirst, []));
        // String reports a size of 1, while every other type reports its register count, such as
        // 16 for STR32.
        Assert.Equal(type is ModbusDataType.String ? 1 : registers.Length, ModbusValue.GetSize(type));
    }

    [Fact]
    public void FormatNamesAValue()
    {
        // The map turns the value 4 into the name whose value is 4.
        Assert.Equal("Running", ModbusValue.Format([4], ModbusDataType.UInt16, ModbusDataFormat.HighWordFirst, new() { ["Off"] = 1, ["Running"] = 4 }));
    }

    /// <summary>
    /// Mapped fields take consecutive registers in declaration order; NotMapped has no attribute
    /// and takes none.
    /// </summary>
    public class Nameplate
    {
        [ModbusData(ModbusDataType.Int32, ModbusDataFormat.LowWordFirst)] public int Power;
        [ModbusData(ModbusDataType.STR32)] public string Name = string.Empty;
        [ModbusData(ModbusDataType.Float)] public float Factor;
        [ModbusData(ModbusDataType.UInt16)] public DayOfWeek Day;
        public int NotMapped;
    }

    [Fact]
    public void RegisterMapperWritesAndReadsAnObject()
    {
        var data = new MemoryData();
        // Power is 70000, 0x00011170, written low word first at 10 to 11. Name's 16 registers run
        // from 12 to 27, Factor 0.5 (0x3F000000) sits at 28 to 29, and Friday (5) sits at 30.
        ModbusRegisterMapper.RegistersFromType(data, 10, new Nameplate { Power = 70000, Name = "Inverter", Factor = 0.5f, Day = DayOfWeek.Friday, NotMapped = 3 });

        Assert.Equal([0x1170, 0x0001, 0x496E], data.Holding[10..13]);
        Assert.Equal([0x3F00, 0, 5, 0], data.Holding[28..32]);
        foreach (var read in new[] { ModbusRegisterMapper.TypeFromRegisters<Nameplate>(data, 10), ModbusRegisterMapper.TypeFromData<Nameplate>(data.Holding[10..]) })
        {
            // NotMapped reads back as 0, not 3, because it is never stored.
            Assert.Equal((70000, "Inverter", 0.5f, DayOfWeek.Friday, 0), (read!.Power, read.Name, read.Factor, read.Day, read.NotMapped));
        }
        // Empty data yields null rather than an object of defaults.
        Assert.Null(ModbusRegisterMapper.TypeFromData<Nameplate>([]));

        // a field whose read fails keeps its default, and the fields after it their own registers
        data.FailAt = 12;
        // With FailAt at 12, Name's read is the one that fails.
        var partial = ModbusRegisterMapper.TypeFromRegisters<Nameplate>(data, 10)!;
        Assert.Equal((70000, "", 0.5f, DayOfWeek.Friday), (partial.Power, partial.Name, partial.Factor, partial.Day));
    }

    [Fact]
    public void ConnectionParametersParseAndPrint()
    {
        // Spaces around the colon and the hash are accepted, and ToString prints without them.
        var ip = ModbusDeviceConnectionParameters.Parse("127.0.0.5 : 1502 #7")!;
        Assert.Equal(("127.0.0.5", (ushort)1502, (byte)7, ModbusType.TCP), (ip.IPAddress, ip.IPPort, ip.UnitId, ip.ConnectionType));
        Assert.Equal("TCP 127.0.0.5:1502#7", ip.ToString());
        // A bare address defaults to port 502 and unit 1.
        Assert.Equal("TCP 127.0.0.1:502#1", ModbusDeviceConnectionParameters.Parse("127.0.0.1")!.ToString());

        var com = ModbusDeviceConnectionParameters.Parse("COM3:9600,8N1#2")!;
        Assert.Equal(("COM3", 9600, (byte)2, ModbusType.RTU), (com.SerialPort, com.BaudRate, com.UnitId, com.ConnectionType));
        Assert.Equal("COM3:9600,8E1#2", com.ToString());
        // A bare port name defaults to 19200 baud.
        Assert.Equal(19200, ModbusDeviceConnectionParameters.Parse("COM1")!.BaudRate);

        Assert.Null(ModbusDeviceConnectionParameters.Parse(""));
        Assert.Null(ModbusDeviceConnectionParameters.Parse("no device"));
        // 300 does not fit a unit byte, and 70000 on the next line does not fit a 16-bit port.
        Assert.Null(ModbusDeviceConnectionParameters.Parse("127.0.0.1#300"));
        Assert.Null(ModbusDeviceConnectionParameters.Parse("127.0.0.1:70000"));
    }

    [Fact]
    public void HelpersKeepTheirRules()
    {
        Assert.True(ModbusException.IsException((ModbusFunctionCode)0x83));
        Assert.False(ModbusException.IsException(ModbusFunctionCode.ReadHoldingRegisters));
        Assert.Equal(ModbusFunctionCode.ReadHoldingRegisters, ModbusException.GetFunctionCode((ModbusFunctionCode)0x83));
        // 0x10 with the 0x80 bit gives 0x90.
        Assert.Equal((ModbusFunctionCode)0x90, ModbusException.GetExceptionFunctionCode(ModbusFunctionCode.WriteMultipleRegisters));

        Assert.Equal("ProductName", ModbusObjectIds.GetName(ModbusObjectIds.ProductName));
        // An unknown object id gives an empty name, not null.
        Assert.Equal(string.Empty, ModbusObjectIds.GetName(0x7F));

        var block = new InMemoryDataBlock<ushort>(100, 2) { [1] = 5, [2] = 9 };
        Assert.Equal((5, 0, 2), (block[1], block[2], block.Length));

        Assert.Equal((IPAddress.Any, (ushort)502), (ModbusTcpServerOptions.Default.ServerAddress, ModbusTcpServerOptions.Default.Port));
        Assert.Equal((IPAddress.Any, (ushort)502), (ModbusUdpServerOptions.Default.ServerAddress, ModbusUdpServerOptions.Default.Port));
    }
}
