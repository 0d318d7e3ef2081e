/*
 * Decodes a read-coils reply into the Coils list. It uses the originating request's Count to know
 * how many bits are real. On any parse error it breaks into an attached debugger and rethrows.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace QuateLin.Modbus {
    /// <summary>
    /// Read Coils Response.
    /// </summary>
    public class Function01ReadCoilsResponse : ModbusResponse
    {
        protected override void Parse (ModbusRequest request, Stream stream)
        {
            base.Parse(request, stream);
            // Parse
            try
            {
                var req = request as Function01ReadCoilsRequest;
                // Without a read-coils request Count is zero, so the bytes are still consumed but
                // no coils are added.
                Count = req != null ? req.Count : (ushort)0;

                var bytesToFollow = StreamParser.GetByte(stream);
                for (var i = 0; i < bytesToFollow; i++)
                {
                    var bits = StreamParser.GetByte(stream);
                    // Bits are taken least significant first and stop at Count, which drops the
                    // padding in the last byte. For example, Count 10 takes 8 bits from the first
                    // byte and 2 from the second.
                    for (var mask=0x01; mask < 0x100 && Coils.Count < Count; mask <<= 1)
                    {
                        Coils.Add((bits & mask) != 0);
                    }
                }
            }
            catch (Exception)
            {
                if (Debugger.IsAttached) Debugger.Break();
                throw;
            }
        }
    }
}
