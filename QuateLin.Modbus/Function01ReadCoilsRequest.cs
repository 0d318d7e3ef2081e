/*
 * Request for Modbus function 01, read coils, used in both directions. The offset/count
 * constructor encodes the payload for sending. On the serving side, Parse decodes and range-checks
 * an incoming request, and Execute answers it from a ModbusUnit. Execute packs the unit's coil
 * values into a bit-packed reply.
 */
using System.IO;
// ReSharper disable UnusedMember.Global

namespace QuateLin.Modbus {
    /// <summary>
    /// Read Coils Request.
    /// </summary>
    public class Function01ReadCoilsRequest : ModbusAddressCountRequest
    {
        /// <inheritdoc />
        public Function01ReadCoilsRequest () : base(ModbusFunctionCode.ReadCoils)
        {
        }

        /// <inheritdoc />
        public Function01ReadCoilsRequest (ushort offset, ushort count) : base(ModbusFunctionCode.ReadCoils)
        {
            Address = offset;
            Count = count;

            // The payload is the function code byte, then the address, then the count, in that
            // order.
            AddPayload((byte) FunctionCode);
            AddPayload(Address);
            AddPayload(Count);
        }

        protected override void Parse(Stream stream)
        {
            base.Parse(stream);
            // check range
            if (Count < 1 || Count > 2000)
            {
                // A count outside 1 to 2000 marks the request with an illegal-data-value exception
                // code instead of throwing.
                ExceptionCode = ModbusExceptionCode.IllegalDataValue;
            }
        }
        
        public override ModbusResponse Execute(ModbusUnit modbusUnit)
        {
            var response = new ModbusResponse(FunctionCode);

            var result = modbusUnit.ReadCoils(Address, Count);
            if (result.Success)
            {
                // The unit is signalled only after a successful read.
                modbusUnit.SignalCoilsAccessed(Address);

                var discretes = result.Coils;
                // Number of bytes
                var countBytes = (byte) ((Count + 7)/8);
                response.AddPayload(countBytes);

                var pos = 0;
                while (pos < discretes.Length)
                {
                    byte value = 0; 
                    // Coils are packed least significant bit first, eight per byte, so [on, off,
                    // on] becomes 0x05. A last byte holding fewer than eight coils keeps zero bits
                    // in its upper positions.
                    for (var bit = 0x01; bit <= 0x80 && pos < discretes.Length; pos++, bit = bit << 1)
                    {
                        value |= (byte)(discretes[pos] ? bit : 0x00);
                    }
                    response.AddPayload(value);
                }
                
            }
            else
            {
                return new ModbusExceptionResponse(FunctionCode, result.ModbusExceptionCode, result.Errors);
            }
            return response;
        }
    }
}
