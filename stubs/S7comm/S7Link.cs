// Stand-in (written here, not the maker's code): the ISO-on-TCP (RFC 1006, COTP) and S7comm client
// transport shared by the Sharp7 and S7.Net replacements under stubs/. It connects to TCP 102,
// negotiates the PDU and reads/writes memory areas with the S7comm "read var"/"write var" jobs.
using System;
using System.IO;
using System.Net.Sockets;

namespace BelreVex.Stubs.S7comm
{
    internal sealed class S7LinkException : IOException
    {
        public readonly int Code;
        public S7LinkException(int code, string message) : base(message) { Code = code; }
    }

    internal sealed class S7Link
    {
        // Error codes (Snap7 numbering) returned by the Sharp7 stand-in.
        public const int ErrTcpConnect = 0x00000002, ErrTcpReceive = 0x00000007, ErrTcpSend = 0x00000008,
            ErrNotConnected = 0x00000009, ErrIsoConnect = 0x00010000, ErrIsoInvalidPdu = 0x00030000,
            ErrNegotiatingPdu = 0x00100000, ErrFunction = 0x00200000, ErrAddressOutOfRange = 0x00900000,
            ErrInvalidWordLen = 0x00A00000;

        public int ConnectTimeout = 2000, ReadTimeout = 2000, WriteTimeout = 2000;
        public int PduLength { get; private set; }
        private TcpClient client;
        private NetworkStream stream;
        private ushort pduRef;

        public bool Connected { get { return client != null && client.Connected && stream != null; } }

        public void Connect(string host, int port, ushort localTsap, ushort remoteTsap)
        {
            Close();
            var c = new TcpClient();
            try
            {
                var ar = c.BeginConnect(host, port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(ConnectTimeout)) throw new TimeoutException("Timeout conectando a " + host + ":" + port);
                c.EndConnect(ar);
            }
            catch (Exception ex) { c.Close(); throw new S7LinkException(ErrTcpConnect, ex.Message); }
            c.NoDelay = true; c.ReceiveTimeout = ReadTimeout; c.SendTimeout = WriteTimeout;
            client = c; stream = c.GetStream();
            try
            {
                // COTP connection request: TPDU size 1024, calling and called TSAP.
                SendTpkt(new byte[] { 0x11, 0xE0, 0, 0, 0, 1, 0, 0xC0, 1, 0x0A,
                    0xC1, 2, (byte)(localTsap >> 8), (byte)localTsap, 0xC2, 2, (byte)(remoteTsap >> 8), (byte)remoteTsap });
                byte[] cc = ReceiveTpkt();
                if (cc.Length < 2 || (cc[1] & 0xF0) != 0xD0) throw new S7LinkException(ErrIsoConnect, "El PLC rechazó la conexión ISO.");
                // S7 "setup communication": 1 job each way, PDU 960.
                byte[] p, d;
                // Requests a 960-byte PDU; Sharp7 asks for 480 by default.
                try { Exchange(new byte[] { 0xF0, 0, 0, 1, 0, 1, 0x03, 0xC0 }, new byte[0], out p, out d); }
                catch (S7LinkException ex) when (ex.Code != ErrTcpReceive && ex.Code != ErrTcpSend) { throw new S7LinkException(ErrNegotiatingPdu, ex.Message); }
                if (p.Length < 8 || p[0] != 0xF0) throw new S7LinkException(ErrNegotiatingPdu, "Negociación de PDU fallida.");
                PduLength = (p[6] << 8) | p[7];
                if (PduLength < 64) throw new S7LinkException(ErrNegotiatingPdu, "PDU negociada inválida: " + PduLength);
            }
            catch { Close(); throw; }
        }

        public void Close()
        {
            try { if (stream != null) stream.Close(); } catch { }
            try { if (client != null) client.Close(); } catch { }
            stream = null; client = null; PduLength = 0;
        }

        /// <summary>Bytes per element of a word length code (0x01 bit ... 0x08 real, 0x1C counter, 0x1D timer).</summary>
        public static int ElementSize(int wordLen)
        {
            switch (wordLen)
            {
                case 0x01: case 0x02: case 0x03: return 1;
                case 0x04: case 0x05: case 0x1C: case 0x1D: return 2;
                case 0x06: case 0x07: case 0x08: return 4;
                default: throw new S7LinkException(ErrInvalidWordLen, "Longitud de palabra inválida: " + wordLen);
            }
        }

        /// <summary>Reads amount elements; for the bit length start is the bit address (byte*8+bit),
        /// otherwise the byte address. Data goes into buffer from offset 0.</summary>
        public void ReadArea(int area, int db, int start, int amount, int wordLen, byte[] buffer)
        {
            int total = wordLen == 0x01 ? 1 : amount * ElementSize(wordLen);
            int chunk = Math.Max(1, PduLength - 18), done = 0;
            while (done < total)
            {
                int n = Math.Min(chunk, total - done);
                byte[] p, d;
                Exchange(Item(0x04, area, db, wordLen == 0x01 ? start : (start + done) * 8, wordLen == 0x01 ? 0x01 : 0x02, n), new byte[0], out p, out d);
                if (d.Length < 4 || d[0] != 0xFF) throw new S7LinkException(ErrAddressOutOfRange, "Lectura rechazada por el PLC (código " + (d.Length > 0 ? d[0] : 0) + ").");
                int len = (d[2] << 8) | d[3];
                if (d[1] == 0x03 || d[1] == 0x04 || d[1] == 0x05) len = (len + 7) / 8;
                Array.Copy(d, 4, buffer, done, Math.Min(Math.Min(len, n), d.Length - 4));
                done += n;
            }
        }

        public void WriteArea(int area, int db, int start, int amount, int wordLen, byte[] buffer)
        {
            int total = wordLen == 0x01 ? 1 : amount * ElementSize(wordLen);
            int chunk = Math.Max(1, PduLength - 35), done = 0;
            while (done < total)
            {
                int n = Math.Min(chunk, total - done);
                bool bit = wordLen == 0x01;
                byte[] data = new byte[4 + n];
                data[1] = (byte)(bit ? 0x03 : 0x04);
                int bits = bit ? 1 : n * 8;
                data[2] = (byte)(bits >> 8); data[3] = (byte)bits;
                Array.Copy(buffer, done, data, 4, n);
                byte[] p, d;
                Exchange(Item(0x05, area, db, bit ? start : (start + done) * 8, bit ? 0x01 : 0x02, n), data, out p, out d);
                if (d.Length < 1 || d[0] != 0xFF) throw new S7LinkException(ErrAddressOutOfRange, "Escritura rechazada por el PLC (código " + (d.Length > 0 ? d[0] : 0) + ").");
                done += n;
            }
        }

        private static byte[] Item(byte function, int area, int db, int bitAddress, int transport, int count)
        {
            return new byte[] { function, 1, 0x12, 0x0A, 0x10, (byte)transport, (byte)(count >> 8), (byte)count,
                (byte)(db >> 8), (byte)db, (byte)area, (byte)(bitAddress >> 16), (byte)(bitAddress >> 8), (byte)bitAddress };
        }

        private void Exchange(byte[] param, byte[] data, out byte[] rparam, out byte[] rdata)
        {
            if (!Connected) throw new S7LinkException(ErrNotConnected, "PLC no conectado.");
            pduRef++;
            var pdu = new byte[3 + 10 + param.Length + data.Length];
            pdu[0] = 0x02; pdu[1] = 0xF0; pdu[2] = 0x80; // COTP data, last unit
            pdu[3] = 0x32; pdu[4] = 0x01;
            pdu[7] = (byte)(pduRef >> 8); pdu[8] = (byte)pduRef;
            pdu[9] = (byte)(param.Length >> 8); pdu[10] = (byte)param.Length;
            pdu[11] = (byte)(data.Length >> 8); pdu[12] = (byte)data.Length;
            Array.Copy(param, 0, pdu, 13, param.Length);
            Array.Copy(data, 0, pdu, 13 + param.Length, data.Length);
            SendTpkt(pdu);
            byte[] r = ReceiveTpkt();
            if (r.Length < 3 + 12 || r[1] != 0xF0 || r[3] != 0x32) throw new S7LinkException(ErrIsoInvalidPdu, "Respuesta S7 inválida.");
            if (r[13] != 0 || r[14] != 0) // error class / error code of the ack
                throw new S7LinkException(ErrFunction, "El PLC respondió error " + r[13].ToString("X2") + r[14].ToString("X2") + ".");
            int pl = (r[9] << 8) | r[10], dl = (r[11] << 8) | r[12];
            if (15 + pl + dl > r.Length) throw new S7LinkException(ErrIsoInvalidPdu, "Respuesta S7 incompleta.");
            rparam = new byte[pl]; rdata = new byte[dl];
            Array.Copy(r, 15, rparam, 0, pl);
            Array.Copy(r, 15 + pl, rdata, 0, dl);
        }

        private void SendTpkt(byte[] payload)
        {
            var frame = new byte[4 + payload.Length];
            frame[0] = 3; frame[2] = (byte)(frame.Length >> 8); frame[3] = (byte)frame.Length;
            Array.Copy(payload, 0, frame, 4, payload.Length);
            try { stream.Write(frame, 0, frame.Length); }
            catch (Exception ex) { Close(); throw new S7LinkException(ErrTcpSend, ex.Message); }
        }

        private byte[] ReceiveTpkt()
        {
            try
            {
                byte[] head = ReadExact(4);
                int len = (head[2] << 8) | head[3];
                if (head[0] != 3 || len < 7) throw new S7LinkException(ErrIsoInvalidPdu, "Cabecera TPKT inválida.");
                return ReadExact(len - 4); // COTP header + S7 PDU
            }
            catch (S7LinkException) { Close(); throw; }
            catch (Exception ex) { Close(); throw new S7LinkException(ErrTcpReceive, ex.Message); }
        }

        private byte[] ReadExact(int n)
        {
            var buf = new byte[n];
            for (int got = 0; got < n;)
            {
                int r = stream.Read(buf, got, n - got);
                if (r <= 0) throw new EndOfStreamException("El PLC cerró la conexión.");
                got += r;
            }
            return buf;
        }
    }
}
