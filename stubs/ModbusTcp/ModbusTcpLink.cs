// Stand-in (written here, not the maker's code): Modbus TCP client framing (MBAP header + PDU) over a
// connected TcpClient, shared by the NModbus and NModbus4 replacements under stubs/.
using System;
using System.IO;
using System.Net.Sockets;

namespace BelreVex.Stubs.ModbusTcp
{
    internal sealed class ModbusTcpLink
    {
        private readonly TcpClient client;
        private readonly object sync = new object();
        private ushort transactionId;

        public ModbusTcpLink(TcpClient client)
        {
            if (client == null) throw new ArgumentNullException("client");
            this.client = client;
        }

        public bool[] ReadCoils(byte unit, ushort start, ushort count)
        {
            byte[] r = Request(unit, 0x01, start, count);
            var result = new bool[count];
            for (int i = 0; i < count; i++)
                result[i] = (r[2 + i / 8] & (1 << (i % 8))) != 0;
            return result;
        }

        public ushort[] ReadHoldingRegisters(byte unit, ushort start, ushort count)
        {
            byte[] r = Request(unit, 0x03, start, count);
            var result = new ushort[count];
            for (int i = 0; i < count; i++)
                result[i] = (ushort)((r[2 + i * 2] << 8) | r[3 + i * 2]);
            return result;
        }

        /// <summary>Sends a read request (function, start, quantity) and returns the response PDU
        /// after checking its byte count; an exception response throws.</summary>
        private byte[] Request(byte unit, byte function, ushort start, ushort count)
        {
            lock (sync)
            {
                NetworkStream stream = client.GetStream();
                ushort tid = ++transactionId;
                byte[] req = { (byte)(tid >> 8), (byte)tid, 0, 0, 0, 6, unit, function,
                    (byte)(start >> 8), (byte)start, (byte)(count >> 8), (byte)count };
                stream.Write(req, 0, req.Length);
                while (true)
                {
                    byte[] head = ReadExact(stream, 7);
                    int len = (head[4] << 8) | head[5];
                    if (len < 2) throw new IOException("Respuesta Modbus inválida.");
                    byte[] pdu = ReadExact(stream, len - 1);
                    // A late answer to an earlier (timed out) request is skipped.
                    if (((head[0] << 8) | head[1]) != tid) continue;
                    // An exception response throws IOException here, unlike NModbus and NModbus4,
                    // which throw SlaveException.
                    if (pdu[0] == (function | 0x80))
                        throw new IOException("El esclavo Modbus respondió excepción " + (pdu.Length > 1 ? pdu[1] : 0) + " a la función " + function + ".");
                    int expected = function == 0x01 ? (count + 7) / 8 : count * 2;
                    if (pdu[0] != function || pdu.Length < 2 || pdu[1] != expected || pdu.Length < 2 + expected)
                        throw new IOException("Respuesta Modbus inesperada a la función " + function + ".");
                    return pdu;
                }
            }
        }

        private static byte[] ReadExact(NetworkStream stream, int n)
        {
            var buf = new byte[n];
            for (int got = 0; got < n;)
            {
                int r = stream.Read(buf, got, n - got);
                if (r <= 0) throw new EndOfStreamException("El esclavo Modbus cerró la conexión.");
                got += r;
            }
            return buf;
        }
    }
}
