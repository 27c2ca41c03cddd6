// Stand-in for the HslCommunication package (not served here; written from BelreVex's callers, not
// the maker's code). MelsecFxSerial speaks the Mitsubishi FX programming-port protocol over
// System.IO.Ports: STX, command ('0' read bytes, '7' force bit on, '8' force bit off), hex address,
// ETX and a two-hex-digit sum; the PLC answers STX data ETX sum, ACK or NAK.
using System;
using System.Globalization;
using System.IO.Ports;
using System.Text;

namespace HslCommunication
{
    public class OperateResult
    {
        public bool IsSuccess { get; set; }
        public string Message { get; set; } = string.Empty;

        public OperateResult() { }
        public OperateResult(string message) { Message = message ?? string.Empty; }

        public static OperateResult CreateSuccessResult() { return new OperateResult { IsSuccess = true, Message = "Success" }; }
    }

    public class OperateResult<T> : OperateResult
    {
        public T Content { get; set; }

        public OperateResult() { }
        public OperateResult(string message) : base(message) { }

        public static OperateResult<T> CreateSuccessResult(T content) { return new OperateResult<T> { IsSuccess = true, Message = "Success", Content = content }; }
    }
}

namespace HslCommunication.Profinet.Melsec
{
    public class MelsecFxSerial
    {
        private const byte STX = 0x02, ETX = 0x03, ACK = 0x06, NAK = 0x15;
        private SerialPort port = new SerialPort();

        /// <summary>Lets the caller set the port name, baud rate, framing and timeouts.</summary>
        public void SerialPortInni(Action<SerialPort> initialize)
        {
            if (port.IsOpen) return;
            initialize(port);
        }

        public OperateResult Open()
        {
            try
            {
                if (!port.IsOpen) port.Open();
                return OperateResult.CreateSuccessResult();
            }
            catch (Exception ex) { return new OperateResult(ex.Message); }
        }

        public void Close()
        {
            if (port.IsOpen) port.Close();
        }

        /// <summary>Reads one bit device: X, Y (octal numbers), M or S.</summary>
        public OperateResult<bool> ReadBool(string address)
        {
            int byteAddress, bit, forceAddress;
            string error = ParseAddress(address, out byteAddress, out bit, out forceAddress);
            if (error != null) return new OperateResult<bool>(error);
            var reply = Exchange('0', byteAddress.ToString("X4") + "01", true);
            if (!reply.IsSuccess) return new OperateResult<bool>(reply.Message);
            int value;
            if (reply.Content.Length < 2 || !int.TryParse(reply.Content.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
                return new OperateResult<bool>("Respuesta FX inválida: " + reply.Content);
            return OperateResult<bool>.CreateSuccessResult((value & (1 << bit)) != 0);
        }

        /// <summary>Forces one bit device on or off.</summary>
        public OperateResult Write(string address, bool value)
        {
            int byteAddress, bit, forceAddress;
            string error = ParseAddress(address, out byteAddress, out bit, out forceAddress);
            if (error != null) return new OperateResult(error);
            // The force command takes the bit address low byte first.
            string hex = forceAddress.ToString("X4");
            var reply = Exchange(value ? '7' : '8', hex.Substring(2, 2) + hex.Substring(0, 2), false);
            return reply.IsSuccess ? OperateResult.CreateSuccessResult() : new OperateResult(reply.Message);
        }

        private static string ParseAddress(string address, out int byteAddress, out int bit, out int forceAddress)
        {
            byteAddress = bit = forceAddress = 0;
            string a = (address ?? string.Empty).Trim().ToUpperInvariant();
            if (a.Length < 2) return "Dirección FX no válida: " + address;
            char kind = a[0];
            int n;
            bool octal = kind == 'X' || kind == 'Y';
            try { n = octal ? Convert.ToInt32(a.Substring(1), 8) : int.Parse(a.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture); }
            catch { return "Dirección FX no válida: " + address; }
            int byteBase, bitBase;
            switch (kind)
            {
                case 'S': byteBase = 0x0000; bitBase = 0x0000; break;
                case 'X': byteBase = 0x0080; bitBase = 0x0400; break;
                case 'Y': byteBase = 0x00A0; bitBase = 0x0500; break;
                case 'M':
                    if (n >= 8000) { byteBase = 0x01E0; bitBase = 0x0F00; n -= 8000; }
                    else { byteBase = 0x0100; bitBase = 0x0800; }
                    break;
                // Only S, X, Y and M are accepted here; HslCommunication's MelsecFxSerial also
                // takes timer and counter contacts.
                default: return "Tipo de dispositivo FX no soportado: " + address;
            }
            byteAddress = byteBase + n / 8;
            bit = n % 8;
            forceAddress = bitBase + n;
            return null;
        }

        /// <summary>Sends STX cmd body ETX sum; returns the data of an STX..ETX reply (expectData) or
        /// success on ACK.</summary>
        private OperateResult<string> Exchange(char command, string body, bool expectData)
        {
            if (!port.IsOpen) return new OperateResult<string>("Puerto serie cerrado.");
            try
            {
                string payload = command + body + (char)ETX;
                var frame = new StringBuilder().Append((char)STX).Append(payload).Append(Sum(payload)).ToString();
                port.DiscardInBuffer();
                byte[] bytes = Encoding.ASCII.GetBytes(frame);
                port.Write(bytes, 0, bytes.Length);

                int first = port.ReadByte();
                if (first == NAK) return new OperateResult<string>("El PLC respondió NAK.");
                if (!expectData)
                    return first == ACK ? OperateResult<string>.CreateSuccessResult(string.Empty) : new OperateResult<string>("Respuesta FX inesperada: 0x" + first.ToString("X2"));
                if (first != STX) return new OperateResult<string>("Respuesta FX inesperada: 0x" + first.ToString("X2"));
                var data = new StringBuilder();
                for (int b = port.ReadByte(); b != ETX; b = port.ReadByte())
                {
                    if (b < 0 || data.Length > 512) return new OperateResult<string>("Respuesta FX sin ETX.");
                    data.Append((char)b);
                }
                string sum = new string(new[] { (char)port.ReadByte(), (char)port.ReadByte() });
                if (!string.Equals(sum, Sum(data.ToString() + (char)ETX), StringComparison.OrdinalIgnoreCase))
                    return new OperateResult<string>("Suma de verificación FX incorrecta.");
                return OperateResult<string>.CreateSuccessResult(data.ToString());
            }
            catch (TimeoutException) { return new OperateResult<string>("Sin respuesta del PLC FX (timeout)."); }
            catch (Exception ex) { return new OperateResult<string>(ex.Message); }
        }

        private static string Sum(string text)
        {
            int sum = 0;
            foreach (char c in text) sum += c;
            return (sum & 0xFF).ToString("X2");
        }
    }
}
