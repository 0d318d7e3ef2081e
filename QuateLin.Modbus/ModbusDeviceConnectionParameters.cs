/*
 * Connection parameters for one Modbus device: the base connection settings plus a unit id that
 * defaults to 1. Parse turns text into an instance. The text can be an IPv4 endpoint with an
 * optional port and unit, or a COM port with an optional baud rate and unit. Parse returns null
 * for empty or unreadable text. ToString and PrintMembers both add the unit id to the base output.
 */
using System;
using System.Globalization;
using System.IO.Ports;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace QuateLin.Modbus
{
    public record ModbusDeviceConnectionParameters:ModbusConnectionParameters
    {
        public byte UnitId { get; init; } = 1;
        public override string ToString()
        {
            return $"{base.ToString()}#{UnitId}";
        }
        
        /// <summary>
        /// TCP endpoints pass ModbusType.TCP to the base. The serial constructors leave the type to
        /// the base.
        /// </summary>
        public ModbusDeviceConnectionParameters (IPAddress ipAddress, ushort ipPort, byte unitId = 1)
            : base(ipAddress, ipPort, ModbusType.TCP)
        {
            UnitId = unitId;
        }

        public ModbusDeviceConnectionParameters(string serialPort, int baudRate, byte unitId = 1)
            : base(serialPort, baudRate)
        {
            UnitId = unitId;
        }

        public ModbusDeviceConnectionParameters(string serialPort, int baudRate, Parity parity, int dataBits, StopBits stopBits, byte unitId = 1)
            : base(serialPort, baudRate, parity, dataBits, stopBits)
        {
            UnitId = unitId;
        }

        public static ModbusDeviceConnectionParameters Parse(string parameters)
        {
            if (string.IsNullOrEmpty(parameters)) return null;
            
            // Group 1 is the dotted address, group 3 the port digits and group 5 the unit digits.
            // The pattern is not anchored, so it can match inside a longer text.
            var regIp = new Regex(@"([0-9]+\.[0-9]+\.[0-9]+\.[0-9]+)(\:([0-9]+))?(\#([0-9]+))?");
            // Spaces are removed before matching, so "COM3 : 9600 # 2" reads the same as
            // "COM3:9600#2".
            var match = regIp.Match(parameters.Replace(" ",""));
            if (match.Success && match.Groups.Count >= 2)
            {
                // Four dotted numbers that do not form a valid address, such as one part above
                // 255, return null at once. The serial pattern is never tried in that case.
                if (!System.Net.IPAddress.TryParse(match.Groups[1].Value, out var ipAddress)) return null;

                // The port defaults to 502 and the unit to 1. A port above 65535 or a unit above
                // 255 fails TryParse, and the whole parse returns null.
                ushort ipPort = 502;
                if (!string.IsNullOrEmpty(match.Groups[3].Value))
                {
                    if (!ushort.TryParse(match.Groups[3].Value, out ipPort)) return null;
                }

                byte unitId = 1;
                if (!string.IsNullOrEmpty(match.Groups[5].Value))
                {
                    if (!byte.TryParse(match.Groups[5].Value, out unitId)) return null;
                }

                return new ModbusDeviceConnectionParameters(ipAddress, ipPort, unitId);
            }

            // Group 2 is the baud, group 4 a data-bits, parity and stop-bits code such as 8N1, and
            // group 6 the unit. Groups 3 and 5 are the enclosing optional parts. Matching is
            // case-sensitive, so the port must be written "COM".
            var regCom = new Regex(@"(COM[0-9]+)\:?([0-9]+)?(\,([5-8][NEOMS][12]))?(\#([0-9]+))?");
            match = regCom.Match(parameters.Replace(" ",""));
            if (match.Success && match.Groups.Count >= 2)
            {
                var port = match.Groups[1].Value;

                // The baud defaults to 19200. For example, "COM3:9600#2" gives port COM3, 9600
                // baud and unit 2.
                int baud = 19200;
                if (!string.IsNullOrEmpty(match.Groups[2].Value) 
                    && !int.TryParse(match.Groups[2].Value, NumberStyles.Any, CultureInfo.InvariantCulture, out baud))
                {
                    return null;
                }
                
                byte unitId = 1;
                if (!string.IsNullOrEmpty(match.Groups[6].Value))
                {
                    if (!byte.TryParse(match.Groups[6].Value, out unitId)) return null;
                }

                return new ModbusDeviceConnectionParameters(port, baud, unitId);
            }

            return null;
        }

        protected override bool PrintMembers(StringBuilder builder)
        {
            // The separator is written only when the base wrote members, so the unit id never
            // follows a stray comma.
            if (base.PrintMembers(builder))
            {
                builder.Append(", ");
            }

            builder.Append("UnitId = ");
            builder.Append(UnitId.ToString());
            return true;
        }
    }
}
