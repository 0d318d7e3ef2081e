/* Stand-in Modbus device for tests and tries: the in-memory tables and the
   request (PDU) handling, written from the Modbus application protocol spec. */
using System.Globalization;
using System.Text;

namespace ModbusDevice;

sealed class Fault(byte code) : Exception { public byte Code { get; } = code; }

sealed class Server(int size, string serverId, string identity)
{
    readonly object gate = new();
    readonly bool[] coils = new bool[65536], inputs = new bool[65536];
    readonly ushort[] holding = new ushort[65536], inputRegs = new ushort[65536];
    readonly Dictionary<int, Dictionary<int, ushort>> files = new();
    readonly byte[] serverIdBytes = Encoding.ASCII.GetBytes(serverId);
    readonly string[] ids = identity.Split('|');

    /// <summary>Answers one request PDU (function code + data) with a response PDU.</summary>
    public byte[] Handle(byte[] q)
    {
        lock (gate)
        {
            try { return Do(q); }
            catch (Fault f) { return [(byte)(q[0] | 0x80), f.Code]; }
            catch (IndexOutOfRangeException) { return [(byte)(q[0] | 0x80), 3]; } // request too short
        }
    }

    byte[] Do(byte[] q)
    {
        int W(int i) => q[i] << 8 | q[i + 1];
        byte fc = q[0];
        switch (fc)
        {
            case 1 or 2:
            {
                int a = W(1), n = W(3);
                Count(n, 2000); Range(a, n);
                var t = fc == 1 ? coils : inputs;
                var r = new byte[2 + (n + 7) / 8];
                r[0] = fc; r[1] = (byte)(r.Length - 2);
                for (int i = 0; i < n; i++) if (t[a + i]) r[2 + i / 8] |= (byte)(1 << i % 8);
                return r;
            }
            case 3 or 4:
            {
                int a = W(1), n = W(3);
                Count(n, 125); Range(a, n);
                return Regs(fc, fc == 3 ? holding : inputRegs, a, n);
            }
            case 5:
            {
                int a = W(1), v = W(3);
                if (v != 0xFF00 && v != 0) throw new Fault(3);
                Range(a, 1);
                coils[a] = v != 0;
                return q[..5];
            }
            case 6:
            {
                int a = W(1), v = W(3);
                Range(a, 1);
                holding[a] = (ushort)v;
                return q[..5];
            }
            case 15:
            {
                int a = W(1), n = W(3);
                Count(n, 1968);
                if (q[5] != (n + 7) / 8 || q.Length < 6 + q[5]) throw new Fault(3);
                Range(a, n);
                for (int i = 0; i < n; i++) coils[a + i] = (q[6 + i / 8] >> i % 8 & 1) != 0;
                return q[..5];
            }
            case 16:
            {
                int a = W(1), n = W(3);
                Count(n, 123);
                if (q[5] != 2 * n || q.Length < 6 + 2 * n) throw new Fault(3);
                Range(a, n);
                for (int i = 0; i < n; i++) holding[a + i] = (ushort)W(6 + 2 * i);
                return q[..5];
            }
            case 17:
                // The run indicator is always 0xFF (ON) and no additional data follows, whatever
                // the device's state.
                return [17, (byte)(serverIdBytes.Length + 1), .. serverIdBytes, 0xFF];
            case 20:
            {
                int bc = q[1];
                if (bc < 7 || bc > 0xF5 || bc % 7 != 0 || q.Length < 2 + bc) throw new Fault(3);
                var r = new List<byte> { 20, 0 };
                for (int p = 2; p < 2 + bc; p += 7)
                {
                    int file = W(p + 1), rec = W(p + 3), len = W(p + 5);
                    if (q[p] != 6 || rec + len > 10000 || !files.TryGetValue(file, out var f)) throw new Fault(2);
                    if (r.Count + 2 + 2 * len > 253) throw new Fault(3);
                    r.Add((byte)(1 + 2 * len)); r.Add(6);
                    for (int i = 0; i < len; i++) { f.TryGetValue(rec + i, out var v); r.Add((byte)(v >> 8)); r.Add((byte)v); }
                }
                r[1] = (byte)(r.Count - 2);
                return [.. r];
            }
            case 23:
            {
                int ra = W(1), rn = W(3), wa = W(5), wn = W(7);
                Count(rn, 125); Count(wn, 121);
                if (q[9] != 2 * wn || q.Length < 10 + 2 * wn) throw new Fault(3);
                Range(ra, rn); Range(wa, wn);
                for (int i = 0; i < wn; i++) holding[wa + i] = (ushort)W(10 + 2 * i);
                return Regs(23, holding, ra, rn);
            }
            case 43:
                if (q[1] != 0x0E) throw new Fault(1);
                return DeviceId(q[2], q[3]);
            default:
                // Function codes not handled above, such as 8 (Diagnostics) or 22 (Mask Write
                // Register), get exception 1, illegal function.
                throw new Fault(1);
        }
    }

    byte[] DeviceId(int code, int obj)
    {
        bool Has(int id) => id < ids.Length && ids[id].Length > 0;
        int last = code switch { 1 => 2, 2 => 6, 4 => obj, _ => throw new Fault(3) };
        if (code == 4 && !Has(obj)) throw new Fault(2);
        int first = code == 4 || obj <= last ? obj : 0;
        // The conformity level is fixed at 0x81 (basic, with individual access), even when objects
        // 3 to 6 are served, which is the regular level 0x82 in Modbus.
        var r = new List<byte> { 43, 0x0E, (byte)code, 0x81, 0, 0, 0 };
        for (int id = first; id <= last; id++)
        {
            if (!Has(id)) continue;
            var v = Encoding.ASCII.GetBytes(ids[id]);
            if (r.Count + 2 + v.Length > 253) { r[4] = 0xFF; r[5] = (byte)id; break; } // more follows
            r.Add((byte)id); r.Add((byte)v.Length); r.AddRange(v); r[6]++;
        }
        return [.. r];
    }

    static byte[] Regs(byte fc, ushort[] t, int a, int n)
    {
        var r = new byte[2 + 2 * n];
        r[0] = fc; r[1] = (byte)(2 * n);
        for (int i = 0; i < n; i++) { r[2 + 2 * i] = (byte)(t[a + i] >> 8); r[3 + 2 * i] = (byte)t[a + i]; }
        return r;
    }

    static void Count(int n, int max) { if (n < 1 || n > max) throw new Fault(3); }
    void Range(int a, int n) { if (a + n > size) throw new Fault(2); }

    /// <summary>Loads lines "&lt;H|I|C|D&gt; addr value..." and "F file record value...".</summary>
    public void Load(string path)
    {
        int ln = 0;
        foreach (var raw in File.ReadLines(path))
        {
            ln++;
            var p = raw.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 0 || p[0].StartsWith('#')) continue;
            try
            {
                if (p.Length < 3 || p[0].Length != 1) throw new FormatException("expected: <table> <address> <value> ...");
                char t = char.ToUpperInvariant(p[0][0]);
                int a = Num(p[1]), skip = t == 'F' ? 3 : 2;
                if (t == 'F' && !files.ContainsKey(a)) files[a] = new();
                for (int i = skip; i < p.Length; i++)
                {
                    int v = Num(p[i]), at = (t == 'F' ? Num(p[2]) : a) + i - skip;
                    switch (t)
                    {
                        case 'H': holding[at] = U16(v); break;
                        case 'I': inputRegs[at] = U16(v); break;
                        case 'C': coils[at] = Bit(v); break;
                        case 'D': inputs[at] = Bit(v); break;
                        case 'F': files[a][at] = U16(v); break;
                        default: throw new FormatException($"unknown table '{p[0]}'");
                    }
                }
            }
            catch (Exception e) { throw new ArgumentException($"{path} line {ln}: bad entry '{raw.Trim()}' ({e.Message})"); }
        }
    }

    static ushort U16(int v) => v <= 0xFFFF ? (ushort)v : throw new FormatException($"{v} does not fit 16 bits");
    static bool Bit(int v) => v is 0 or 1 ? v == 1 : throw new FormatException("bit must be 0 or 1");

    internal static int Num(string s)
    {
        bool hex = s.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
        if (int.TryParse(hex ? s[2..] : s, hex ? NumberStyles.AllowHexSpecifier : NumberStyles.None, CultureInfo.InvariantCulture, out int v)) return v;
        throw new ArgumentException($"not a number: '{s}'");
    }
}
