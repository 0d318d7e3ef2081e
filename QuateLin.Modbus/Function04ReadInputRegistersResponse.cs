/*
 * Decodes a read-input-registers reply into Registers. It reads one byte count, then that many
 * bytes as 16-bit words. Any parse error breaks into an attached debugger and is rethrown.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace QuateLin.Modbus {
    /// <summary>
    /// Read Input Registers Response.
    /// </summary>
    public class Function04ReadInputRegistersResponse : ModbusResponse
    {
        protected override void Parse (ModbusRequest request, Stream stream)
        {
            base.Parse(request, stream);
            // Parse
            try
            {
                // Integer division halves the byte count, so an odd count such as 7 yields 3
                // registers.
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
