/*
 * Keeps a TCP session to a BVS camera open and turns its inspection-result telegrams into QR
 * strings for subscribers. Start runs ReconnectLoopAsync on the thread pool. Each pass connects,
 * sends the connect and get-program telegrams, and hands the stream to ReceiveLoopAsync, which
 * feeds AppendAndProcessTelegrams to split length-prefixed telegrams for ProcessCompleteTelegram.
 * The first complete telegram confirms the protocol. Result telegrams are scanned for the QR
 * pattern, deduplicated within one second and raised through QrReceived. The sync lock guards the
 * socket, stream, protocol flag and cancellation source shared with Stop and IsConnected.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Media;
using MySql.Data.MySqlClient;
using System.Security.Cryptography.X509Certificates;

namespace BelreVex.Services
{
    /// <summary>
    /// Owns at most one socket at a time. Stop and Dispose end the reconnect loop and close that
    /// socket.
    /// </summary>
    internal sealed class BvsProcessClient : IDisposable
    {
        private static readonly byte[] ConnectTelegram = { 0x01, 0x00, 0x00, 0x00 };
        private static readonly byte[] DisconnectTelegram = { 0x02, 0x00, 0x00, 0x00 };
        private static readonly byte[] GetInspectionProgramTelegram = { 0x30, 0x00, 0x00, 0x00 };
        /// <summary>
        /// Matches five digits, whitespace, then three hyphen-separated alphanumeric groups whose
        /// last group is digits only, e.g. "12345  AB1-C2-77". The lookarounds reject a match
        /// joined to further letters or digits, so "X12345 AB-C-1" yields no match.
        /// </summary>
        private static readonly Regex QrPattern = new Regex(@"(?<![A-Z0-9])[0-9]{5}\s+[A-Z0-9]+-[A-Z0-9]+-[0-9]+(?![A-Z0-9])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
        private readonly string host;
        private readonly int port;
        /// <summary>
        /// Guards client, stream, protocolConnected and cancellation, which the reconnect loop,
        /// Stop and IsConnected reach from different threads.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Carries bytes between reads so a telegram split across TCP packets is reassembled. It is
        /// cleared on each new connection so leftover bytes from an old socket never prefix new
        /// data.
        /// </summary>
        private readonly List<byte> receiveBuffer = new List<byte>();
        private CancellationTokenSource cancellation;
        private TcpClient client;
        private NetworkStream stream;
        /// <summary>
        /// Set by the first complete telegram after a connect and reset by CloseSocket. IsConnected
        /// and the handshake timeout both depend on it.
        /// </summary>
        private bool protocolConnected;
        /// <summary>
        /// The last QR raised and its UTC time, used to drop an identical QR that repeats within
        /// one second.
        /// </summary>
        private string lastQr = string.Empty;
        private DateTime lastQrAt = DateTime.MinValue;

        public BvsProcessClient(string host, int port)
        {
            this.host = host;
            this.port = port;
        }

        public event Action<string> QrReceived;
        public event Action<string> StatusChanged;
        public event Action<string> ErrorOccurred;
        public event Action<string, string> DiagnosticOccurred;

        public bool IsConnected
        {
            get
            {
                // Requires protocol confirmation as well as an open socket, so a camera that
                // accepts TCP but never answers reads as disconnected.
                lock (sync) return protocolConnected && client != null && client.Connected && stream != null;
            }
        }

        public void Start()
        {
            lock (sync)
            {
                // A non-null source means a loop is already running, so repeated Start calls don't
                // spawn a second loop. Stop clears it, which lets Start run again afterwards.
                if (cancellation != null) return;
                cancellation = new CancellationTokenSource();
                // The loop runs on the thread pool and uses ConfigureAwait(false), so every event
                // from this class is raised off the caller's thread.
                Task.Run(() => ReconnectLoopAsync(cancellation.Token));
            }
        }

        private async Task ReconnectLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                TcpClient nextClient = null;
                NetworkStream nextStream = null;
                try
                {
                    StatusChanged?.Invoke("Conectando BVS " + host + ":" + port + "...");
                    nextClient = new TcpClient();
                    nextClient.NoDelay = true;
                    var connectTask = nextClient.ConnectAsync(host, port);
                    // The delay races the connect. If the delay wins, the half-open client is
                    // closed and a TimeoutException sends control to the error handler and then
                    // the 3 s retry.
                    var connectTimeout = Task.Delay(TimeSpan.FromSeconds(10), token);
                    var completed = await Task.WhenAny(connectTask, connectTimeout).ConfigureAwait(false);
                    if (completed != connectTask)
                    {
                        try { nextClient.Close(); } catch { }
                        throw new TimeoutException("BVS no acepto la conexion TCP en 10 segundos.");
                    }
                    // Awaited again so that a failed connect, such as refused or unreachable,
                    // surfaces as its own exception instead of being hidden by WhenAny.
                    await connectTask.ConfigureAwait(false);

                    nextStream = nextClient.GetStream();
                    // Publishes the new socket under the lock so Stop and IsConnected can see it,
                    // and resets the buffer and protocol flag for this session.
                    lock (sync)
                    {
                        client = nextClient;
                        stream = nextStream;
                        receiveBuffer.Clear();
                        protocolConnected = false;
                    }
                    // Both requests are written before any read. The camera's replies are then
                    // collected by the receive loop.
                    await nextStream.WriteAsync(ConnectTelegram, 0, ConnectTelegram.Length, token).ConfigureAwait(false);
                    Console.WriteLine("[BVS DEBUG] TX CONNECT: " + BitConverter.ToString(ConnectTelegram));
                    StatusChanged?.Invoke("TCP BVS abierto; esperando respuesta de protocolo...");
                    await nextStream.WriteAsync(GetInspectionProgramTelegram, 0, GetInspectionProgramTelegram.Length, token).ConfigureAwait(false);
                    Console.WriteLine("[BVS DEBUG] TX GET PROGRAM: " + BitConverter.ToString(GetInspectionProgramTelegram));
                    Console.WriteLine("[BVS DEBUG] Se espera CONNECT RESPONSE 01-00-02-00-02-00 y respuesta 30-00-02-00-XX-XX.");

                    // The receive loop is started but not awaited, so the handshake timer runs
                    // alongside it.
                    var receiveTask = ReceiveLoopAsync(nextStream, token);
                    var handshakeTimeout = Task.Delay(TimeSpan.FromSeconds(10), token);
                    // The connection fails here only if the 10 s pass with the loop still running
                    // and no complete telegram yet. If the protocol was confirmed in time,
                    // execution falls through and keeps awaiting the loop.
                    if (await Task.WhenAny(receiveTask, handshakeTimeout).ConfigureAwait(false) != receiveTask && !protocolConnected)
                    {
                        try { nextClient.Close(); } catch { }
                        throw new TimeoutException("BVS abrio TCP pero no confirmo el protocolo en 10 segundos.");
                    }
                    // Blocks for the life of the session. It returns when the camera closes the
                    // connection and rethrows a read error, and in both cases the finally block
                    // closes the socket.
                    await receiveTask.ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation comes from Stop, so the loop exits without reporting an error.
                    break;
                }
                catch (Exception ex)
                {
                    // Any other failure, including an exception from a QrReceived or StatusChanged
                    // handler on the receive path, is reported and treated as a dropped
                    // connection.
                    ErrorOccurred?.Invoke("BVS: " + ex.Message);
                    ReportDiagnostic("BVS_CONNECTION_ERROR", ex.Message);
                }
                finally
                {
                    // Runs on success, error and cancellation, so a finished attempt never leaves
                    // its socket published.
                    CloseSocket();
                }

                if (!token.IsCancellationRequested)
                {
                    StatusChanged?.Invoke("BVS desconectado; reintentando...");
                    // Waits 3 s between attempts. Cancelling during this wait ends the loop at
                    // once.
                    try { await Task.Delay(3000, token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                }
            }
        }

        private async Task ReceiveLoopAsync(NetworkStream activeStream, CancellationToken token)
        {
            var buffer = new byte[4096];
            while (!token.IsCancellationRequested)
            {
                int read = await activeStream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false);
                // Zero bytes means the peer closed its side. The method then returns normally and
                // the reconnect loop schedules a retry.
                if (read == 0)
                {
                    Console.WriteLine("[BVS DEBUG] RX=0 bytes; la camara cerro la conexion.");
                    ReportDiagnostic("BVS_REMOTE_CLOSED", "La camara cerro la conexion TCP.");
                    return;
                }
                LogReceivedPacket(buffer, read);
                // Each chunk goes to the reassembly buffer whatever its size. One read may hold
                // several telegrams or only part of one.
                AppendAndProcessTelegrams(buffer, read);
            }
        }

        /// <summary>
        /// Bytes 0x20 to 0x7E print as characters and all others as &lt;XX&gt;. For example, bytes
        /// 41 42 0D print as ASCII "AB&lt;0D&gt;" and HEX "41-42-0D".
        /// </summary>
        private static void LogReceivedPacket(byte[] data, int count)
        {
            var ascii = new StringBuilder(count);
            for (int i = 0; i < count; i++)
            {
                byte value = data[i];
                if (value >= 0x20 && value < 0x7F) ascii.Append((char)value);
                else ascii.Append("<" + value.ToString("X2") + ">");
            }
            Console.WriteLine("[BVS DEBUG] RX " + count + " bytes");
            Console.WriteLine("[BVS DEBUG] ASCII: " + ascii);
            Console.WriteLine("[BVS DEBUG] HEX: " + BitConverter.ToString(data, 0, count));
        }

        /// <summary>
        /// Headers are little-endian. For example, bytes 20 00 05 00 give ID 0x0020 and 5 bytes of
        /// user data, so the whole telegram needs 9 bytes in the buffer.
        /// </summary>
        private void AppendAndProcessTelegrams(byte[] data, int count)
        {
            // The new bytes are appended first, then every complete telegram is drained. A partial
            // tail stays in the buffer for the next read.
            for (int i = 0; i < count; i++) receiveBuffer.Add(data[i]);

            // Telegram: 2 bytes Message ID, 2 bytes User Data Length, User Data.
            while (receiveBuffer.Count >= 4)
            {
                int messageId = receiveBuffer[0] | (receiveBuffer[1] << 8);
                int userDataLength = receiveBuffer[2] | (receiveBuffer[3] << 8);
                int telegramLength = 4 + userDataLength;

                if (telegramLength < 4 || telegramLength > 65539)
                {
                    Console.WriteLine("[BVS DEBUG] Cabecera invalida; descartando byte para resincronizar.");
                    ReportDiagnostic("BVS_INVALID_HEADER", "Cabecera BVS invalida; se descartó un byte para resincronizar.");
                    receiveBuffer.RemoveAt(0);
                    continue;
                }

                // Not enough bytes yet, so the loop stops without consuming anything and the
                // header is parsed again when more data arrives.
                if (receiveBuffer.Count < telegramLength)
                {
                    Console.WriteLine("[BVS DEBUG] Telegrama parcial ID=0x" + messageId.ToString("X4") + " esperado=" + telegramLength + " disponible=" + receiveBuffer.Count + "; esperando resto.");
                    break;
                }

                // The telegram is copied out and removed before processing. Handlers therefore get
                // a standalone array, and the buffer advances even if processing returns early.
                byte[] telegram = receiveBuffer.GetRange(0, telegramLength).ToArray();
                receiveBuffer.RemoveRange(0, telegramLength);
                ProcessCompleteTelegram(messageId, userDataLength, telegram);
            }
        }

        private void ProcessCompleteTelegram(int messageId, int userDataLength, byte[] telegram)
        {
            // Any complete telegram, whatever its ID, counts as the camera's protocol answer. Only
            // the first one after a connect flips the flag and raises the status.
            bool protocolJustConfirmed = false;
            lock (sync)
            {
                if (!protocolConnected)
                {
                    protocolConnected = true;
                    protocolJustConfirmed = true;
                }
            }
            if (protocolJustConfirmed)
            {
                StatusChanged?.Invoke("BVS protocolo confirmado; recibiendo mensajes.");
                ReportDiagnostic("BVS_PROTOCOL_CONNECTED", "Protocolo BVS confirmado; la cámara ya puede enviar resultados.");
            }

            Console.WriteLine("[BVS DEBUG] TELEGRAMA COMPLETO ID=0x" + messageId.ToString("X4") + " USER_DATA=" + userDataLength + " TOTAL=" + telegram.Length);

            // 0x0020: INSPECTION RESULT DATA.
            if (messageId != 0x0020 || userDataLength <= 2 || telegram.Length <= 6) return;

            var ascii = new StringBuilder(userDataLength - 2);
            for (int i = 6; i < telegram.Length; i++)
            {
                byte value = telegram[i];
                // Non-printable bytes become spaces, so the whitespace separator and the
                // lookaround boundaries in the pattern still apply. The text is uppercased before
                // matching.
                ascii.Append(value >= 0x20 && value < 0x7F ? (char)value : ' ');
            }
            string resultData = ascii.ToString().ToUpperInvariant();
            Console.WriteLine("[BVS DEBUG] RESULT DATA ASCII: " + resultData);
            ReportDiagnostic("BVS_RESULT_RECEIVED", "Resultado BVS recibido.");

            var matches = QrPattern.Matches(resultData);
            if (matches.Count == 0)
            {
                Console.WriteLine("[BVS DEBUG] Telegrama de resultado completo, pero no contiene QR con formato esperado.");
                ReportDiagnostic("BVS_RESULT_NO_QR", "Resultado BVS recibido, pero no contiene un QR L21C válido. Datos: " + ToLogText(resultData));
                return;
            }
            // When several codes appear the last one wins, and runs of whitespace collapse to one
            // space. For example, "12345   AB-C-9" becomes "12345 AB-C-9".
            string qr = Regex.Replace(matches[matches.Count - 1].Value.Trim(), @"\s+", " ");
            Console.WriteLine("[BVS DEBUG] QR DETECTADO: " + qr);

            DateTime now = DateTime.UtcNow;
            // The same QR arriving less than one second after the last raised one is dropped. A
            // different QR, or the same one after a second, updates the stored QR and time and is
            // raised.
            if (string.Equals(qr, lastQr, StringComparison.OrdinalIgnoreCase) && (now - lastQrAt).TotalSeconds < 1.0)
            {
                ReportDiagnostic("BVS_QR_DUPLICATE", "QR BVS repetido dentro de un segundo; se descartó. QR: " + qr);
                return;
            }
            lastQr = qr;
            lastQrAt = now;
            // Raised on the receive thread, so subscribers that touch UI must marshal the call
            // themselves.
            QrReceived?.Invoke(qr);
        }

        private void ReportDiagnostic(string step, string message)
        {
            // Handler exceptions are swallowed here so a diagnostics subscriber cannot end the
            // connection, which the other events can.
            try { DiagnosticOccurred?.Invoke(step, message); } catch { }
        }

        private static string ToLogText(string value)
        {
            // Shortens result text for diagnostics: whitespace is collapsed and the text is capped
            // at 300 characters plus "...".
            if (string.IsNullOrWhiteSpace(value)) return "(vacío)";
            string cleaned = Regex.Replace(value, @"\s+", " ").Trim();
            return cleaned.Length <= 300 ? cleaned : cleaned.Substring(0, 300) + "...";
        }

        public void Stop()
        {
            CancellationTokenSource current;
            NetworkStream activeStream;
            TcpClient activeClient;
            // Takes a snapshot and clears the source under the lock, then works outside it so the
            // blocking write and close don't hold sync.
            lock (sync)
            {
                current = cancellation;
                cancellation = null;
                activeStream = stream;
                activeClient = client;
            }
            try
            {
                // The disconnect telegram is sent only while the socket still reports connected,
                // and any error is ignored.
                if (activeStream != null && activeClient != null && activeClient.Connected)
                    activeStream.Write(DisconnectTelegram, 0, DisconnectTelegram.Length);
            }
            catch { }
            // Cancels before closing so the loop sees cancellation and stops instead of scheduling
            // a reconnect.
            try { current?.Cancel(); } catch { }
            CloseSocket();
            try { current?.Dispose(); } catch { }
        }

        /// <summary>
        /// Can run repeatedly because null fields are skipped. Clearing protocolConnected makes
        /// IsConnected return false at once.
        /// </summary>
        private void CloseSocket()
        {
            lock (sync)
            {
                try { stream?.Dispose(); } catch { }
                try { client?.Close(); } catch { }
                stream = null;
                client = null;
                protocolConnected = false;
            }
        }

        public void Dispose() { Stop(); }
    }
}
