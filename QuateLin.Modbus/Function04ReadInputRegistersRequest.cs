/*
 * Request for Modbus function 04, read input registers. The offset/count constructor builds the
 * outgoing payload. Parse validates an incoming request's count, and Execute answers it from a
 * ModbusUnit with a byte count followed by the register words.
 */
using System.IO;

namespace QuateLin.Modbus {
    /// <summary>
    /// Read Input Registers Request.
    /// </summary>
    public class Function04ReadInputRegistersRequest : ModbusAddressCountRequest
    {
        /// <inheritdoc />
        public Function04ReadInputRegistersRequest () : base(ModbusFunctionCode.ReadInputRegisters)
        {
        }

        /// <inheritdoc />
        public Function04ReadInputRegistersRequest (ushort offset, ushort count) : base(ModbusFunctionCode.ReadInputRegisters)
        {
            Address = offset;
            Count = count;

            // The payload holds the function code byte, the start address and the register count.
            AddPayload((byte) FunctionCode);
            AddPayload(Address);
            AddPayload(Count);
        }

        protected override void Parse(Stream stream)
        {
            base.Parse(stream);
            // check range
            if (Count < 0x0001 || Count > 125)
            {
                // A count outside 1 to 125 sets an illegal-data-value exception code rather than
                // throwing.
                ExceptionCode = ModbusExceptionCode.IllegalDataValue;
            }
        }

        public override ModbusResponse Execute(ModbusUnit modbusUnit)
        {
            var response = new ModbusResponse(FunctionCode);

            var result = modbusUnit.ReadInputRegisters(Address, Count);
            if (!result.Success)
            {
                return new ModbusExceptionResponse(FunctionCode, result.ModbusExceptionCode, result.Errors);
            }

            modbusUnit.SignalRegistersAccessed(Address);
            var registers = result.Registers;
            // The byte count is two per register, e.g. 4 registers give 8.
            response.AddPayload((byte)(registers.Length*2));
            response.AddPayload(registers);
            
            return response;
        }
    }
}
