/*
 * Reads frames from an RTSP URL through OpenCV on one background thread and raises them as
 * Bitmaps, at most about one every 33 ms. FrameLoop opens a capture and reads until 15 consecutive
 * reads fail or an exception occurs. It then closes the capture and retries after about 1.5 s,
 * until Stop. The current capture is shared with Stop under _syncRoot, so either side can release
 * it. A worker that outlives Stop's join and is then replaced by a new Start sees that it is no
 * longer _worker and exits.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Threading;

namespace BelreVex.Vision
{
    public sealed class RtspFrameSource : IVisionFrameSource, IDisposable
    {
        private const int TargetDeliveryIntervalMs = 33;
        private const string FfmpegCaptureOptionsVariable = "OPENCV_FFMPEG_CAPTURE_OPTIONS";
        private const string FfmpegLowLatencyOptions = "rtsp_transport;tcp|fflags;nobuffer|flags;low_delay|max_delay;0|reorder_queue_size;0|buffer_size;1024";

        private readonly string _streamUrl;
        private readonly object _syncRoot = new object();

        /// <summary>
        /// The thread that owns the loop. ShouldStop compares against it, so replacing or clearing
        /// it tells an older worker to quit.
        /// </summary>
        private volatile Thread _worker;
        /// <summary>
        /// Capture in use by the worker, published so ReleaseCapture can close it; read and written
        /// only under _syncRoot.
        /// </summary>
        private OpenCvSharp.VideoCapture _capture;
        private volatile bool _stopRequested;
        private volatile bool _isRunning;
        /// <summary>
        /// Last message raised and when it was raised, used by RaiseSourceError to suppress
        /// repeats.
        /// </summary>
        private string _lastErrorMessage = string.Empty;
        private DateTime _lastErrorAt = DateTime.MinValue;
        /// <summary>
        /// Time of the last frame handed to subscribers; MinValue means none yet. Touched only by
        /// the worker thread.
        /// </summary>
        private DateTime _lastDeliveredAtUtc = DateTime.MinValue;

        public RtspFrameSource(string streamUrl)
        {
            _streamUrl = streamUrl ?? string.Empty;
        }

        public event Action<Bitmap> FrameReceived;
        public event Action<string> SourceError;

        public bool IsRunning
        {
            get { return _isRunning; }
        }

        public bool SupportsConfigurationDialog
        {
            get { return false; }
        }

        public string DisplayName
        {
            get { return _streamUrl; }
        }

        /// <summary>
        /// Does nothing when already running. A worker left over from a Stop whose join timed out
        /// keeps running until it sees that _worker no longer points to it.
        /// </summary>
        public void Start()
        {
            if (_isRunning) return;
            if (string.IsNullOrWhiteSpace(_streamUrl))
                throw new InvalidOperationException("No hay URL RTSP configurada.");

            _stopRequested = false;
            _isRunning = true;
            _worker = new Thread(FrameLoop) { IsBackground = true, Name = "RtspFrameSource" };
            _worker.Start();
        }

        /// <summary>
        /// Frames keep being read until the worker sees the stop flag; the 2 s join may time out,
        /// after which the worker releases its own capture when it exits.
        /// </summary>
        public void Stop()
        {
            _stopRequested = true;
            Thread worker = _worker;
            if (worker != null && worker.IsAlive && worker != Thread.CurrentThread)
            {
                try { worker.Join(2000); }
                catch { }
            }
            _worker = null;
            // Release here only if no worker can still be using the capture: none existed, it is
            // the calling thread, or it has finished.
            if (worker == null || worker == Thread.CurrentThread || !worker.IsAlive)
                ReleaseCapture();
            _isRunning = false;
        }

        public void ShowConfiguration(IntPtr parentHandle)
        {
            throw new NotSupportedException("RTSP no tiene dialogo de configuracion local.");
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Each pass opens a fresh capture, publishes it in _capture only if no stop was requested
        /// meanwhile, and reads until failure. Failed reads are retried every 100 ms, and 15 in a
        /// row (about 1.5 s) count as a lost signal and force a reconnect. The inner finally always
        /// closes this pass's capture and clears _capture only if it still points to it.
        /// </summary>
        private void FrameLoop()
        {
            try
            {
                while (!ShouldStop())
                {
                    OpenCvSharp.VideoCapture capture = null;
                    try
                    {
                        capture = OpenCapture();
                        if (capture == null || !capture.IsOpened())
                        {
                            RaiseSourceError("No se pudo abrir el stream RTSP configurado.");
                            SleepBeforeRetry();
                            continue;
                        }

                        lock (_syncRoot)
                        {
                            if (!ShouldStop()) _capture = capture;
                        }

                        int readFailures = 0;
                        while (!ShouldStop())
                        {
                            // The Mat is disposed on every iteration, including frames the
                            // delivery throttle skips, so reading does not accumulate native
                            // memory.
                            using (OpenCvSharp.Mat frame = new OpenCvSharp.Mat())
                            {
                                if (!capture.Read(frame) || frame.Empty())
                                {
                                    readFailures++;
                                    if (readFailures >= 15)
                                    {
                                        RaiseSourceError("Se perdio la senal RTSP. Reintentando...");
                                        break;
                                    }
                                    Thread.Sleep(100);
                                    continue;
                                }

                                // A successful read resets the count, so only consecutive failures
                                // lead to a reconnect.
                                readFailures = 0;
                                PublishFrame(frame);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        RaiseSourceError("Error RTSP: " + ex.Message);
                    }
                    finally
                    {
                        lock (_syncRoot)
                        {
                            if (ReferenceEquals(_capture, capture)) _capture = null;
                        }
                        CloseCapture(capture);
                    }

                    if (!ShouldStop()) SleepBeforeRetry();
                }
            }
            finally
            {
                // Only the registered worker resets shared state, so a stale worker replaced by a
                // newer Start does not clear the new run's capture or IsRunning.
                if (ReferenceEquals(_worker, Thread.CurrentThread))
                {
                    ReleaseCapture();
                    _isRunning = false;
                }
            }
        }

        /// <summary>
        /// The FFmpeg options go into the process environment first because OpenCV's FFmpeg backend
        /// reads OPENCV_FFMPEG_CAPTURE_OPTIONS when a capture opens; they ask for RTSP over TCP and
        /// minimal buffering. The FFmpeg backend is tried first, then any available backend if it
        /// throws or fails. On failure it disposes the unused capture and returns null; otherwise
        /// it requests a one-frame buffer and 30 fps on a best-effort basis.
        /// </summary>
        private OpenCvSharp.VideoCapture OpenCapture()
        {
            ConfigureFfmpegLowLatency();
            OpenCvSharp.VideoCapture capture = new OpenCvSharp.VideoCapture();
            bool opened = false;
            try
            {
                opened = capture.Open(_streamUrl, OpenCvSharp.VideoCaptureAPIs.FFMPEG);
            }
            catch
            {
            }

            if (!opened)
                opened = capture.Open(_streamUrl, OpenCvSharp.VideoCaptureAPIs.ANY);

            if (!opened)
            {
                capture.Dispose();
                return null;
            }

            TrySetCaptureOption(capture, OpenCvSharp.VideoCaptureProperties.BufferSize, 1);
            TrySetCaptureOption(capture, OpenCvSharp.VideoCaptureProperties.Fps, 30);
            return capture;
        }

        /// <summary>
        /// Converts only frames the throttle lets through. Ownership of the Bitmap passes to the
        /// subscriber, and with no subscriber it is disposed at once. Handlers run on the worker
        /// thread, so a slow handler delays the next capture.Read.
        /// </summary>
        private void PublishFrame(OpenCvSharp.Mat frame)
        {
            if (!ShouldDeliverFrame()) return;

            Bitmap bitmap = null;
            try
            {
                bitmap = OpenCvSharp.Extensions.BitmapConverter.ToBitmap(frame);
                Action<Bitmap> receiver = FrameReceived;
                if (receiver != null)
                {
                    receiver(bitmap);
                    bitmap = null;
                }
                else
                {
                    bitmap.Dispose();
                    bitmap = null;
                }
            }
            catch (Exception ex)
            {
                if (bitmap != null) bitmap.Dispose();
                RaiseSourceError("Error convirtiendo frame RTSP: " + ex.Message);
            }
        }

        /// <summary>
        /// Allows at most one frame per 33 ms, about 30 fps: with reads at 0, 20 and 40 ms, the
        /// first and third are delivered and the second is skipped.
        /// </summary>
        private bool ShouldDeliverFrame()
        {
            DateTime now = DateTime.UtcNow;
            if (_lastDeliveredAtUtc != DateTime.MinValue &&
                (now - _lastDeliveredAtUtc).TotalMilliseconds < TargetDeliveryIntervalMs)
                return false;

            _lastDeliveredAtUtc = now;
            return true;
        }

        /// <summary>
        /// Waits up to 1.5 s in 100 ms steps and stops early once ShouldStop is true.
        /// </summary>
        private void SleepBeforeRetry()
        {
            for (int i = 0; i < 15 && !ShouldStop(); i++)
                Thread.Sleep(100);
        }

        /// <summary>
        /// True after Stop, or once this thread is no longer the registered worker.
        /// </summary>
        private bool ShouldStop()
        {
            return _stopRequested || !ReferenceEquals(_worker, Thread.CurrentThread);
        }

        /// <summary>
        /// Writes only when the value differs. Failures are ignored, and the capture then opens
        /// with whatever options the process already has.
        /// </summary>
        private void ConfigureFfmpegLowLatency()
        {
            try
            {
                string current = Environment.GetEnvironmentVariable(FfmpegCaptureOptionsVariable, EnvironmentVariableTarget.Process);
                if (!string.Equals(current, FfmpegLowLatencyOptions, StringComparison.Ordinal))
                    Environment.SetEnvironmentVariable(FfmpegCaptureOptionsVariable, FfmpegLowLatencyOptions, EnvironmentVariableTarget.Process);
            }
            catch { }
        }

        /// <summary>
        /// Failures are logged to the console and otherwise ignored; the property is logged by its
        /// enum name, or by its number if it has no name.
        /// </summary>
        private void TrySetCaptureOption(OpenCvSharp.VideoCapture capture, OpenCvSharp.VideoCaptureProperties property, double value)
        {
            try
            {
                capture.Set(property, value);
            }
            catch (Exception ex)
            {
                string propertyName = Enum.GetName(typeof(OpenCvSharp.VideoCaptureProperties), property)
                    ?? ((int)property).ToString(CultureInfo.InvariantCulture);
                Console.WriteLine("[RTSP] No se pudo aplicar " + propertyName + "=" + value.ToString(CultureInfo.InvariantCulture) + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Takes and clears the shared capture under the lock so only one caller gets it, then
        /// closes it outside the lock.
        /// </summary>
        private void ReleaseCapture()
        {
            OpenCvSharp.VideoCapture capture = null;
            lock (_syncRoot)
            {
                capture = _capture;
                _capture = null;
            }

            CloseCapture(capture);
        }

        /// <summary>
        /// Accepts null; Release and Dispose errors are swallowed so shutdown continues.
        /// </summary>
        private void CloseCapture(OpenCvSharp.VideoCapture capture)
        {
            if (capture == null) return;
            try
            {
                if (capture.IsOpened()) capture.Release();
            }
            catch { }

            try { capture.Dispose(); }
            catch { }
        }

        /// <summary>
        /// Drops a message identical to the previous one if it arrives within 3 s, so a repeating
        /// failure such as an unreachable URL is reported about once every few seconds rather than
        /// on every retry. A different message is raised at once and restarts the window.
        /// </summary>
        private void RaiseSourceError(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return;

            DateTime now = DateTime.UtcNow;
            if (string.Equals(_lastErrorMessage, message, StringComparison.Ordinal) &&
                (now - _lastErrorAt).TotalSeconds < 3)
                return;

            _lastErrorMessage = message;
            _lastErrorAt = now;

            Action<string> receiver = SourceError;
            if (receiver != null) receiver(message);
        }
    }
}
