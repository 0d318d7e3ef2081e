/*
 * Decodes a read-discrete-inputs reply into the Coils list. The originating request's Count limits
 * how many bits are kept. On a parse error it breaks into an attached debugger if one is present
 * and then rethrows.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace QuateLin.Modbus {
    /// <summary>
    /// Read Discrete Inputs Response.
    /// </summary>
    public class Function02ReadDiscreteInputsResponse : ModbusResponse
    {
        protected override void Parse (ModbusRequest request, Stream stream)
        {
            base.Parse(request, stream);
            // Parse
            try
            {
                var req = request as Function02ReadDiscreteInputsRequest;
                // If the request is not a discrete-inputs request, Count is zero and every data
                // byte is read but discarded.
                Count = req != null ? req.Count : (ushort)0;

                var bytesToFollow = StreamParser.GetByte(stream);
                for (var i = 0; i < bytesToFollow; i++)
                {
                    var bits = StreamParser.GetByte(stream);
                    // Bits are read least significant first and stop once Count values are
                    // collected. For example, Count 3 keeps bits 0x01, 0x02 and 0x04 of the first
                    // byte only.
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
