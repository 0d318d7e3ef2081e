/*
 * Decodes a read-holding-registers reply into Registers. It reads one byte count, then that many
 * bytes as 16-bit words. On failure it breaks into an attached debugger and rethrows.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace QuateLin.Modbus {
    /// <summary>
    /// Read Holding Registers Response.
    /// </summary>
    public class Function03ReadHoldingRegistersResponse : ModbusResponse
    {
        protected override void Parse (ModbusRequest request, Stream stream)
        {
            base.Parse(request, stream);
            // Parse
            try
            {
                // The byte count is halved with integer division, so an odd count such as 5 reads
                // 2 registers.
                Count = (ushort)(StreamParser.GetByte(stream) / 2);
                for (var i = 0; i < Count; i++)
                {
                    var word = StreamParser.GetWord(stream);
                    Registers.Add(word);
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
