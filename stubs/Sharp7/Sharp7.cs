// Stand-in for the Sharp7 package (not served here; written from BelreVex's callers, not the maker's
// code). S7Client speaks ISO-on-TCP/S7comm on TCP 102 through stubs/S7comm/S7Link; methods return 0
// on success and an error code otherwise, as the callers expect.
using System;
using System.Threading;
using BelreVex.Stubs.S7comm;

namespace Sharp7
{
    public static class S7Consts
    {
        public const int S7AreaMK = 0x83;   // marks (M)
        public const int S7WLByte = 0x02;
        // Parameter ids of SetParam, as the callers use them (VFControl: 3 send, 5 receive, 4 connect, 6 reconnect wait).
        public const int p_i32_SendTimeout = 3;
        public const int p_i32_PingTimeout = 4;
        public const int p_i32_RecvTimeout = 5;
        public const int p_i32_WorkInterval = 6;
    }

    public enum S7Area { MK = S7Consts.S7AreaMK }

    public enum S7WordLength { Byte = S7Consts.S7WLByte }

    public static class S7
    {
        /// <summary>
        /// A bit number outside 0..7 wraps here (bit &amp; 7, so 9 reads bit 1), whereas Sharp7
        /// clamps it to 0 or 7; SetBitAt below does the same.
        /// </summary>
        public static bool GetBitAt(byte[] buffer, int pos, int bit)
        {
            return (buffer[pos] & (1 << (bit & 7))) != 0;
        }

        public static void SetBitAt(byte[] buffer, int pos, int bit, bool value)
        {
            if (value) buffer[pos] |= (byte)(1 << (bit & 7));
            else buffer[pos] &= (byte)~(1 << (bit & 7));
        }
    }

    public class S7Client
    {
        private const int ErrInvalidParam = 0x02500000;
        private readonly S7Link link = new S7Link();
        private readonly object sync = new object();
        private int reconnectWaitMs = 100;
        private DateTime lastDisconnectUtc = DateTime.MinValue;

        public bool Connected { get { lock (sync) return link.Connected; } }

        public int SetParam(int paramNumber, ref int value)
        {
            lock (sync)
            {
                switch (paramNumber)
                {
                    case S7Consts.p_i32_SendTimeout: link.WriteTimeout = value; return 0;
                    case S7Consts.p_i32_PingTimeout: link.ConnectTimeout = value; return 0;
                    case S7Consts.p_i32_RecvTimeout: link.ReadTimeout = value; return 0;
                    case S7Consts.p_i32_WorkInterval: reconnectWaitMs = value; return 0;
                    default: return ErrInvalidParam;
                }
            }
        }

        /// <summary>PG connection to rack/slot on TCP 102.</summary>
        public int ConnectTo(string address, int rack, int slot)
        {
            lock (sync)
            {
                // A connect right after a disconnect waits out the reconnect interval.
                double wait = reconnectWaitMs - (DateTime.UtcNow - lastDisconnectUtc).TotalMilliseconds;
                if (wait > 0) Thread.Sleep((int)wait);
                try
                {
                    link.Connect(address, 102, 0x0100, (ushort)(0x0100 | ((rack * 0x20 + slot) & 0xFF)));
                    return 0;
                }
                catch (S7LinkException ex) { return ex.Code; }
            }
        }

        public int Disconnect()
        {
            lock (sync)
            {
                link.Close();
                lastDisconnectUtc = DateTime.UtcNow;
                return 0;
            }
        }

        public int ReadArea(int area, int dbNumber, int start, int amount, int wordLen, byte[] buffer)
        {
            lock (sync)
            {
                try { link.ReadArea(area, dbNumber, start, amount, wordLen, buffer); return 0; }
                catch (S7LinkException ex) { return ex.Code; }
            }
        }

        public int ReadArea(S7Area area, int dbNumber, int start, int amount, S7WordLength wordLen, byte[] buffer)
        {
            return ReadArea((int)area, dbNumber, start, amount, (int)wordLen, buffer);
        }

        public int WriteArea(int area, int dbNumber, int start, int amount, int wordLen, byte[] buffer)
        {
            lock (sync)
            {
                try { link.WriteArea(area, dbNumber, start, amount, wordLen, buffer); return 0; }
                catch (S7LinkException ex) { return ex.Code; }
            }
        }

        public int WriteArea(S7Area area, int dbNumber, int start, int amount, S7WordLength wordLen, byte[] buffer)
        {
            return WriteArea((int)area, dbNumber, start, amount, (int)wordLen, buffer);
        }
    }
}
