/*
 * Pulls JPEG images from a camera over a WebSocket, falls back to an HTTP MJPEG stream, and raises
 * the images as Bitmaps. Start launches two background threads. The reader thread runs FrameLoop,
 * scans incoming bytes for JPEG start and end markers and places each complete image in a single
 * shared slot. The delivery thread wakes on an AutoResetEvent, takes whatever is in the slot,
 * decodes it and raises FrameReceived. The slot holds only the newest image, so a slow subscriber
 * skips frames instead of building a backlog, and Stop signals both threads, aborts open
 * connections and waits for them.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Threading;

namespace BelreVex.Vision
{
    internal sealed class MjpegConnection : IVisionFrameSource, IDisposable
    {
        /// <summary>
        /// Minimum Stopwatch ticks between two queued images, one fifteenth of a second; with a
        /// 10,000,000 Hz stopwatch this is 666,666 ticks. Reading the const declared below is fine
        /// because consts are compile-time values.
        /// </summary>
        private static readonly long MinQueueTicks = Stopwatch.Frequency / TargetPreviewFps;
        /// <summary>
        /// Upper bound on one assembled image (24 MiB); an image that grows past it without an end
        /// marker is discarded.
        /// </summary>
        private const int MaxJpegBytes = 24 * 1024 * 1024;
        private const int TargetPreviewFps = 15;
        private readonly string _webSocketUrl;
        private readonly string _httpFallbackUrl;
        /// <summary>
        /// Guards _latestJpeg, which the reader thread writes and the delivery thread takes and
        /// clears.
        /// </summary>
        private readonly object _latestJpegLock = new object();
        /// <summary>
        /// Set each time a new image lands in _latestJpeg, and by Stop, so the delivery thread
        /// wakes without waiting out its timeout.
        /// </summary>
        private readonly AutoResetEvent _jpegAvailable = new AutoResetEvent(false);
        private Thread _worker;
        private Thread _deliveryWorker;
        /// <summary>
        /// Kept so Stop, on another thread, can abort a blocking HTTP read or WebSocket receive.
        /// </summary>
        private HttpWebRequest _activeRequest;
        private ClientWebSocket _activeWebSocket;
        /// <summary>
        /// Cancels the WebSocket connect and receive calls when Stop runs.
        /// </summary>
        private CancellationTokenSource _stopToken;
        private volatile bool _stopRequested;
        private volatile bool _isRunning;
        private byte[] _latestJpeg;
        /// <summary>
        /// Stopwatch timestamp of the last image put in the slot; zero means none yet, so the first
        /// image is never throttled.
        /// </summary>
        private long _lastQueuedTimestamp;

        public MjpegConnection(string webSocketUrl, string httpFallbackUrl)
        {
            _webSocketUrl = webSocketUrl ?? string.Empty;
            _httpFallbackUrl = httpFallbackUrl ?? string.Empty;
        }

        public event Action<Bitmap> FrameReceived;
        public event Action<string> SourceError;

        public bool IsRunning { get { return _isRunning; } }
        public bool SupportsConfigurationDialog { get { return false; } }
        public string DisplayName { get { return _webSocketUrl; } }

        /// <summary>
        /// Does nothing when already running. The constructor turns a null URL into an empty one,
        /// so a missing URL is caught here rather than at connect time. The delivery thread starts
        /// first so it is already waiting before the reader can queue anything.
        /// </summary>
        public void Start()
        {
            if (_isRunning) return;
            if (string.IsNullOrWhiteSpace(_webSocketUrl))
                throw new InvalidOperationException("No hay URL WebSocket MJPEG configurada.");

            _stopRequested = false;
            _stopToken = new CancellationTokenSource();
            _isRunning = true;
            _worker = new Thread(FrameLoop) { IsBackground = true, Name = "MjpegFrameSource" };
            _deliveryWorker = new Thread(DeliveryLoop) { IsBackground = true, Name = "MjpegFrameDelivery" };
            _deliveryWorker.Start();
            _worker.Start();
        }

        /// <summary>
        /// Order matters: the flag and cancellation come first so the loops see them, then the
        /// socket and request are aborted to unblock reads that ignore the flag, then the event is
        /// set so the delivery thread skips its 250 ms wait. Joins skip the calling thread, so a
        /// FrameReceived or SourceError handler can call Stop without joining itself. Each join
        /// waits at most 2.5 s, and the resources are released afterwards either way.
        /// </summary>
        public void Stop()
        {
            _stopRequested = true;
            try { _stopToken?.Cancel(); } catch { }
            try { _activeWebSocket?.Abort(); } catch { }
            try { _activeRequest?.Abort(); } catch { }
            try { _jpegAvailable.Set(); } catch { }

            Thread worker = _worker;
            if (worker != null && worker.IsAlive && worker != Thread.CurrentThread)
            {
                try { worker.Join(2500); } catch { }
            }
            Thread deliveryWorker = _deliveryWorker;
            if (deliveryWorker != null && deliveryWorker.IsAlive && deliveryWorker != Thread.CurrentThread)
            {
                try { deliveryWorker.Join(2500); } catch { }
            }

            _worker = null;
            _deliveryWorker = null;
            _activeRequest = null;
            try { _activeWebSocket?.Dispose(); } catch { }
            _activeWebSocket = null;
            try { _stopToken?.Dispose(); } catch { }
            _stopToken = null;
            // Drops any image not yet delivered, so a later Start does not show a stale frame.
            lock (_latestJpegLock)
            {
                _latestJpeg = null;
            }
            _isRunning = false;
        }

        public void ShowConfiguration(IntPtr parentHandle)
        {
            throw new NotSupportedException("MJPEG se configura desde la interfaz web de la camara.");
        }

        /// <summary>
        /// Reconnect loop. A WebSocket session that produced at least one image is retried after 10
        /// ms, and one that failed goes to the HTTP fallback; an error is raised only if that fails
        /// too. Every other pass waits about one second in 100 ms steps, so a stop request is
        /// noticed quickly. Clearing _isRunning in finally keeps IsRunning false even if this
        /// thread ends by an exception.
        /// </summary>
        private void FrameLoop()
        {
            try
            {
                while (!_stopRequested)
                {
                    Exception wsError = null;
                    int wsFrames = 0;
                    try
                    {
                        wsFrames = ReadWebSocketStream();
                    }
                    catch (Exception ex)
                    {
                        // Exceptions caused by Stop aborting the socket are expected and are not
                        // treated as failures.
                        if (!_stopRequested)
                        {
                            wsError = ex;
                            Console.WriteLine("[MJPEG WS] " + ex.Message + " | usando fallback HTTP");
                        }
                    }

                    if (!_stopRequested && wsFrames > 0)
                    {
                        CleanupActiveConnections();
                        Thread.Sleep(10);
                        continue;
                    }

                    if (!_stopRequested && wsError != null)
                    {
                        try
                        {
                            // Unless a stop was requested, ReadHttpStream leaves only by
                            // exception, including a normal end of stream, so while running each
                            // HTTP session ends in the combined error below.
                            ReadHttpStream();
                        }
                        catch (Exception httpEx)
                        {
                            if (!_stopRequested)
                            {
                                RaiseSourceError("Camara MJPEG sin conexion. WS: " + wsError.Message + " | HTTP: " + httpEx.Message);
                            }
                        }
                    }

                    CleanupActiveConnections();
                    if (!_stopRequested)
                    {
                        for (int i = 0; i < 10 && !_stopRequested; i++) Thread.Sleep(100);
                    }
                }
            }
            finally
            {
                _isRunning = false;
            }
        }

        /// <summary>
        /// Connects with an 8 s limit that also ends early on Stop, then feeds binary messages to
        /// the marker scanner until the socket closes or a stop is requested. Returns the number of
        /// complete images found. If the session ends by error or close with no image, it throws
        /// instead, which makes FrameLoop try HTTP. The collecting and previous values live outside
        /// the receive loop, so an image or marker split across two messages is still joined.
        /// </summary>
        private int ReadWebSocketStream()
        {
            ClientWebSocket ws = new ClientWebSocket();
            ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(10);
            _activeWebSocket = ws;

            // If no token source exists, the connect and receive calls run without cancellation.
            CancellationToken token = _stopToken?.Token ?? CancellationToken.None;
            using (CancellationTokenSource connectionToken = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // The linked source bounds only the connect. Receives below use the plain stop
                // token and end only when the socket fails, closes, or is aborted by Stop.
                connectionToken.CancelAfter(8000);
                ws.ConnectAsync(new Uri(_webSocketUrl), connectionToken.Token).GetAwaiter().GetResult();
            }

            Console.WriteLine("[MJPEG] WebSocket conectado: " + _webSocketUrl);
            byte[] buffer = new byte[64 * 1024];
            int framesToRender = 0;
            using (MemoryStream jpeg = new MemoryStream(2 * 1024 * 1024))
            {
                bool collecting = false;
                byte previous = 0;
                while (!_stopRequested && ws.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult result;
                    try
                    {
                        result = ws.ReceiveAsync(new ArraySegment<byte>(buffer), token).GetAwaiter().GetResult();
                    }
                    catch
                    {
                        // A failure after images have arrived counts as a successful session, so
                        // FrameLoop reconnects over WebSocket instead of switching to HTTP.
                        if (framesToRender > 0) return framesToRender;
                        throw;
                    }

                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        if (framesToRender > 0) return framesToRender;
                        throw new EndOfStreamException("La camara cerro el WebSocket MJPEG sin entregar imagen.");
                    }
                    // Text and other non-binary messages are ignored.
                    if (result.MessageType != WebSocketMessageType.Binary) continue;
                    framesToRender += ProcessJpegBytes(buffer, result.Count, jpeg, ref collecting, ref previous);
                }
            }

            // Reached when the socket left the Open state without a Close message, or when a stop
            // was requested.
            if (!_stopRequested)
            {
                if (framesToRender > 0) return framesToRender;
                throw new EndOfStreamException("WebSocket MJPEG desconectado sin entregar imagen.");
            }
            return framesToRender;
        }

        /// <summary>
        /// Fallback reader for an HTTP MJPEG response. Multipart boundaries and headers between
        /// images are skipped by the marker scanner, which looks only for JPEG start and end
        /// markers. The 8 s timeouts apply to getting the response and to each read, so a silent
        /// camera ends in an exception rather than hanging. Throws on a missing URL, a non-200
        /// status, a timeout or end of stream.
        /// </summary>
        private void ReadHttpStream()
        {
            if (string.IsNullOrWhiteSpace(_httpFallbackUrl))
                throw new InvalidOperationException("No hay URL HTTP MJPEG de respaldo.");

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_httpFallbackUrl);
            request.Method = "GET";
            request.Timeout = 8000;
            request.ReadWriteTimeout = 8000;
            request.KeepAlive = false;
            request.UserAgent = "Trazabilidad-QualaZa-MJPEG";
            _activeRequest = request;

            Console.WriteLine("[MJPEG] Fallback HTTP: " + _httpFallbackUrl);
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (MemoryStream jpeg = new MemoryStream(2 * 1024 * 1024))
            {
                if (response.StatusCode != HttpStatusCode.OK)
                    throw new WebException("Respuesta HTTP " + ((int)response.StatusCode).ToString());

                byte[] buffer = new byte[64 * 1024];
                bool collecting = false;
                byte previous = 0;

                while (!_stopRequested)
                {
                    int read = stream.Read(buffer, 0, buffer.Length);
                    if (read <= 0) throw new EndOfStreamException("La camara cerro el stream MJPEG.");
                    ProcessJpegBytes(buffer, read, jpeg, ref collecting, ref previous);
                }
            }
        }

        /// <summary>
        /// State machine shared by both readers. While not collecting, it only watches for FF D8
        /// (JPEG start of image); while collecting, it appends every byte and finishes at FF D9
        /// (end of image). The collecting and previous values are passed by ref so state survives
        /// between chunks: if one chunk ends with FF and the next starts with D9, the image is
        /// still completed. Returns how many images ended in this chunk, including ones
        /// QueueLatestJpeg then throttles away.
        /// </summary>
        private int ProcessJpegBytes(byte[] buffer, int count, MemoryStream jpeg, ref bool collecting, ref byte previous)
        {
            int rendered = 0;
            for (int i = 0; i < count; i++)
            {
                byte current = buffer[i];

                if (!collecting)
                {
                    if (previous == 0xFF && current == 0xD8)
                    {
                        jpeg.SetLength(0);
                        jpeg.WriteByte(0xFF);
                        jpeg.WriteByte(0xD8);
                        collecting = true;
                        previous = 0;
                    }
                    else
                    {
                        previous = current;
                    }

                    continue;
                }

                jpeg.WriteByte(current);

                if (previous == 0xFF && current == 0xD9)
                {
                    QueueLatestJpeg(jpeg);
                    rendered++;
                    // After an end marker the scanner goes back to hunting for a start marker, and
                    // bytes in between are ignored.
                    collecting = false;
                    previous = 0;
                }
                else
                {
                    previous = current;
                    // A run of more than 24 MiB without an end marker is dropped, and scanning
                    // restarts at the next start marker.
                    if (jpeg.Length > MaxJpegBytes)
                    {
                        collecting = false;
                        previous = 0;
                        jpeg.SetLength(0);
                        RaiseSourceError("Frame MJPEG descartado por tamano invalido.");
                    }
                }
            }
            return rendered;
        }

        /// <summary>
        /// Clears the references Stop would abort and disposes the socket before the next
        /// connection attempt.
        /// </summary>
        private void CleanupActiveConnections()
        {
            _activeRequest = null;
            try { _activeWebSocket?.Dispose(); } catch { }
            _activeWebSocket = null;
        }

        /// <summary>
        /// Throttles to at most 15 images a second by Stopwatch time and keeps only the newest. An
        /// image arriving 40 ms after the last queued one is dropped; one arriving 70 ms after is
        /// stored, replacing any image not yet delivered. ToArray copies the bytes because the
        /// caller's MemoryStream is reused for the next image.
        /// </summary>
        private void QueueLatestJpeg(MemoryStream jpeg)
        {
            long now = Stopwatch.GetTimestamp();
            long lastQueuedTimestamp = Interlocked.Read(ref _lastQueuedTimestamp);
            if (lastQueuedTimestamp != 0 && now - lastQueuedTimestamp < MinQueueTicks)
                return;

            Interlocked.Exchange(ref _lastQueuedTimestamp, now);
            byte[] bytes = jpeg.ToArray();
            lock (_latestJpegLock)
            {
                _latestJpeg = bytes;
            }
            _jpegAvailable.Set();
        }

        /// <summary>
        /// Runs on the delivery thread. The 250 ms timeout makes it recheck the stop flag even with
        /// no signal, and a wake with an empty slot just loops. Taking and clearing the slot under
        /// the lock means each stored image is published at most once.
        /// </summary>
        private void DeliveryLoop()
        {
            while (!_stopRequested)
            {
                _jpegAvailable.WaitOne(250);
                if (_stopRequested) return;

                byte[] jpegBytes;
                lock (_latestJpegLock)
                {
                    jpegBytes = _latestJpeg;
                    _latestJpeg = null;
                }

                if (jpegBytes == null) continue;
                PublishJpeg(jpegBytes);
            }
        }

        /// <summary>
        /// Decodes on the delivery thread, so FrameReceived handlers run there and not on a UI
        /// thread. The decoded Bitmap is copied because a GDI+ Bitmap built from a stream needs
        /// that stream for its lifetime, and this stream is disposed right away. The subscriber
        /// receives the copy and owns it; with no subscriber it is disposed. Decode errors and
        /// exceptions thrown by handlers are reported through SourceError instead of ending the
        /// thread.
        /// </summary>
        private void PublishJpeg(byte[] jpegBytes)
        {
            Bitmap bitmap = null;
            try
            {
                using (MemoryStream source = new MemoryStream(jpegBytes, false))
                using (Bitmap decoded = new Bitmap(source))
                {
                    bitmap = new Bitmap(decoded);
                }

                Action<Bitmap> receiver = FrameReceived;
                if (receiver != null) receiver(bitmap);
                else bitmap.Dispose();
                bitmap = null;
            }
            catch (Exception ex)
            {
                if (bitmap != null) bitmap.Dispose();
                RaiseSourceError("Frame MJPEG invalido: " + ex.Message);
            }
        }

        /// <summary>
        /// Blank messages are dropped; handlers run on whichever worker thread raised the error.
        /// </summary>
        private void RaiseSourceError(string message)
        {
            Action<string> receiver = SourceError;
            if (receiver != null && !string.IsNullOrWhiteSpace(message)) receiver(message);
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
