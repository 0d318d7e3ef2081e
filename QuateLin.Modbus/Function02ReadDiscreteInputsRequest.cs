/*
 * Request for Modbus function 02, read discrete inputs, shaped like the read-coils request. The
 * offset/count constructor encodes the function code, address and count for sending. The
 * parameterless path is filled by Parse, which checks the count, and Execute then answers from a
 * ModbusUnit. Execute returns a bit-packed reply on success or an exception response on failure.
 */
using System.IO;

namespace QuateLin.Modbus {
    /// <summary>
    /// Read Discrete Inputs Request.
    /// </summary>
    public class Function02ReadDiscreteInputsRequest : ModbusAddressCountRequest
    {
        /// <inheritdoc />
        public Function02ReadDiscreteInputsRequest () : base(ModbusFunctionCode.ReadDiscreteInputs)
        {
        }

        /// <inheritdoc />
        public Function02ReadDiscreteInputsRequest (ushort offset, ushort count) : base(ModbusFunctionCode.ReadDiscreteInputs)
        {
            Address = offset;
            Count = count;

            // The payload is the function code byte, then the address, then the count.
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
                // A count outside 1 to 2000 sets an illegal-data-value exception code and does not
                // throw.
                ExceptionCode = ModbusExceptionCode.IllegalDataValue;
            }
        }

        public override ModbusResponse Execute(ModbusUnit modbusUnit)
        {
            var response = new ModbusResponse(FunctionCode);
            var result = modbusUnit.ReadInputDiscretes(Address, Count);
            // On failure the response is an exception response with the unit's code.
            if (result.Success)
            {
                modbusUnit.SignalRegistersAccessed(Address);
                var discretes = result.Coils;

                // Number of bytes
                var countBytes = (byte) ((Count + 7)/8);
                response.AddPayload(countBytes);

                var pos = 0;
                while (pos < discretes.Length)
                {
                    byte value = 0; 
                    // Inputs are packed least significant bit first, eight per byte, so [off, on]
                    // gives 0x02. The last byte may be partly filled.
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
