// Stand-in for the S7netplus package, namespace S7.Net (not served here; written from BelreVex's
// callers, not the maker's code). Plc speaks ISO-on-TCP/S7comm on TCP 102 through
// stubs/S7comm/S7Link and reads variables named like "MD10", "MW4", "MB2", "M2.0", "DB1.DBD0".
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using BelreVex.Stubs.S7comm;

namespace S7.Net
{
    public enum CpuType { S7200Smart }

    public class PlcException : Exception
    {
        public PlcException(string message, Exception inner = null) : base(message, inner) { }
    }

    public class Plc
    {
        private static readonly Regex Address = new Regex(
            @"^(?:DB(?<db>\d+)\.DB(?<t>[XBWD])|(?<area>[MIEQA])(?<t>[BWD]?))(?<byte>\d+)(?:\.(?<bit>[0-7]))?$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private readonly S7Link link = new S7Link { ConnectTimeout = 5000, ReadTimeout = 5000, WriteTimeout = 5000 };
        private readonly object sync = new object();

        private readonly string ip;

        /// <summary>Only the S7-200 SMART is served; it connects by TSAP, so rack and slot are not used.</summary>
        public Plc(CpuType cpu, string ip, short rack, short slot)
        {
            this.ip = ip;
        }

        public bool IsConnected { get { lock (sync) return link.Connected; } }

        public void Open()
        {
            lock (sync)
            {
                // S7-200 SMART: local TSAP 10.00, remote TSAP 03.00.
                try { link.Connect(ip, 102, 0x1000, 0x0300); }
                catch (Exception ex) { throw new PlcException("No se pudo conectar al PLC " + ip + ": " + ex.Message, ex); }
            }
        }

        public void Close()
        {
            lock (sync) link.Close();
        }

        /// <summary>Bit → bool, B → byte, W → ushort, D → uint (big-endian, as the PLC stores them).</summary>
        public object Read(string variable)
        {
            var m = Address.Match((variable ?? string.Empty).Trim());
            if (!m.Success) throw new PlcException("Dirección no válida: " + variable);
            int db = m.Groups["db"].Success ? int.Parse(m.Groups["db"].Value, CultureInfo.InvariantCulture) : 0;
            string a = m.Groups["area"].Value.ToUpperInvariant();
            int area = db > 0 ? 0x84 : a == "M" ? 0x83 : (a == "I" || a == "E") ? 0x81 : 0x82;
            string t = m.Groups["t"].Value.ToUpperInvariant();
            int start = int.Parse(m.Groups["byte"].Value, CultureInfo.InvariantCulture);
            bool bit = t == "X" || (t == "" && m.Groups["bit"].Success);
            if (bit != m.Groups["bit"].Success) throw new PlcException("Dirección no válida: " + variable);
            int size = bit || t == "B" ? 1 : t == "W" ? 2 : 4;
            var buf = new byte[size];
            lock (sync)
            {
                try { link.ReadArea(area, db, start, size, 0x02, buf); }
                catch (Exception ex) { throw new PlcException("Error leyendo " + variable + ": " + ex.Message, ex); }
            }
            if (bit) return (buf[0] & (1 << int.Parse(m.Groups["bit"].Value, CultureInfo.InvariantCulture))) != 0;
            if (size == 1) return buf[0];
            if (size == 2) return (ushort)((buf[0] << 8) | buf[1]);
            return ((uint)buf[0] << 24) | ((uint)buf[1] << 16) | ((uint)buf[2] << 8) | buf[3];
        }
    }
}
