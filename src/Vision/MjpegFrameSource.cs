/*
 * All instances share one MjpegConnection. Start registers the instance in a static client list
 * and creates and starts the connection only if none exists. Stop unregisters the instance and
 * disposes the connection when the last client leaves. Frames and errors from the connection reach
 * static handlers, which snapshot the client list under SharedLock and fan out to each client, and
 * each client gets its own Bitmap copy. SharedLock guards Clients, _sharedConnection and every
 * _started flag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace BelreVex.Vision
{
    public sealed class MjpegFrameSource : IVisionFrameSource, IDisposable
    {
        private static readonly object SharedLock = new object();
        private static readonly List<MjpegFrameSource> Clients = new List<MjpegFrameSource>();
        /// <summary>
        /// The connection is built from the URLs of whichever instance starts first, and later
        /// instances reuse it regardless of their own URLs.
        /// </summary>
        private static MjpegConnection _sharedConnection;

        private readonly string _webSocketUrl;
        private readonly string _httpFallbackUrl;
        /// <summary>
        /// This per-instance flag makes a repeated Start register the instance only once and makes
        /// Stop on an unstarted instance do nothing.
        /// </summary>
        private bool _started;

        public event Action<Bitmap> FrameReceived;
        public event Action<string> SourceError;

        public bool IsRunning
        {
            get
            {
                lock (SharedLock)
                {
                    return _started && _sharedConnection != null && _sharedConnection.IsRunning;
                }
            }
        }

        public bool SupportsConfigurationDialog => false;

        public string DisplayName => _webSocketUrl;

        public MjpegFrameSource(string webSocketUrl, string httpFallbackUrl)
        {
            _webSocketUrl = webSocketUrl ?? string.Empty;
            _httpFallbackUrl = httpFallbackUrl ?? string.Empty;
        }

        public void Start()
        {
            lock (SharedLock)
            {
                if (_started) return;
                Clients.Add(this);
                _started = true;

                if (_sharedConnection != null)
                    return;

                _sharedConnection = new MjpegConnection(_webSocketUrl, _httpFallbackUrl);
                _sharedConnection.FrameReceived += Shared_FrameReceived;
                _sharedConnection.SourceError += Shared_SourceError;
                _sharedConnection.Start();
            }
        }

        public void Stop()
        {
            MjpegConnection connectionToDispose = null;
            lock (SharedLock)
            {
                if (!_started) return;
                _started = false;
                Clients.Remove(this);

                // Only the last client tears the connection down. Dispose runs outside the lock so
                // a slow shutdown does not block other instances' Start, Stop or frame delivery.
                if (Clients.Count == 0 && _sharedConnection != null)
                {
                    connectionToDispose = _sharedConnection;
                    _sharedConnection = null;
                    connectionToDispose.FrameReceived -= Shared_FrameReceived;
                    connectionToDispose.SourceError -= Shared_SourceError;
                }
            }

            if (connectionToDispose != null)
                connectionToDispose.Dispose();
        }

        public void ShowConfiguration(IntPtr parentHandle)
        {
            throw new NotSupportedException("MJPEG se configura desde la interfaz web de la camara.");
        }

        public void Dispose()
        {
            Stop();
        }

        private static void Shared_FrameReceived(Bitmap sourceFrame)
        {
            MjpegFrameSource[] clients;
            lock (SharedLock)
            {
                // The snapshot means clients added or removed mid-delivery don't affect this
                // frame, and the lock is not held while handlers run.
                clients = Clients.ToArray();
            }

            try
            {
                foreach (var client in clients)
                {
                    Bitmap clone = null;
                    try
                    {
                        // Cada cliente recibe su propio Bitmap para evitar areas grises por
                        // dispose compartido y para mantener cada ROI independiente.
                        clone = new Bitmap(sourceFrame);
                        var handler = client.FrameReceived;
                        if (handler != null) handler(clone);
                        else clone.Dispose();
                        clone = null;
                    }
                    catch (Exception ex)
                    {
                        if (clone != null) clone.Dispose();
                        // A failure for one client is reported only to that client, and the
                        // remaining clients still get the frame.
                        if (client.SourceError != null)
                            client.SourceError("Error distribuyendo frame MJPEG: " + ex.Message);
                    }
                }
            }
            finally
            {
                // The incoming frame is disposed once distribution ends, so no client may keep a
                // reference to it.
                sourceFrame.Dispose();
            }
        }

        private static void Shared_SourceError(string message)
        {
            MjpegFrameSource[] clients;
            lock (SharedLock)
            {
                clients = Clients.ToArray();
            }

            // Every registered client receives each connection error.
            foreach (var client in clients)
            {
                if (client.SourceError != null)
                    client.SourceError(message);
            }
        }
    }
}
