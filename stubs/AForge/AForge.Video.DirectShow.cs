// Stand-in for the AForge.Video.DirectShow package (DirectShow is Windows-only; written from
// BelreVex's callers, not the maker's code). On Linux the video input devices are the V4L2 capture
// nodes (/dev/videoN, read through OpenCvSharp's VideoCapture) plus stand-in cameras named in the
// environment variable BELREVEX_CAMERAS ("Nombre=fuente;..."): a fuente that is an image file
// (.jpg/.jpeg/.png/.bmp) is served as a camera that shows that picture (re-read when the file
// changes); any other fuente (video file, URL) is opened with VideoCapture.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using AForge.Video;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using Size = System.Drawing.Size;

namespace AForge.Video.DirectShow
{
    public static class FilterCategory
    {
        /// <summary>CLSID_VideoInputDeviceCategory.</summary>
        public static readonly Guid VideoInputDevice = new Guid("860BB310-5D01-11d0-BD3B-00A0C911CE86");
    }

    public class FilterInfo
    {
        public FilterInfo(string name, string monikerString) { Name = name; MonikerString = monikerString; }
        public string Name { get; }
        public string MonikerString { get; }
    }

    public class FilterInfoCollection : IEnumerable<FilterInfo>
    {
        private readonly List<FilterInfo> items = new List<FilterInfo>();

        public FilterInfoCollection(Guid category)
        {
            if (category != FilterCategory.VideoInputDevice) return;
            const string sys = "/sys/class/video4linux";
            if (Directory.Exists(sys))
            {
                foreach (string dir in Directory.GetDirectories(sys, "video*").OrderBy(d => d.Length).ThenBy(d => d, StringComparer.Ordinal))
                {
                    // A UVC camera also exposes a metadata node with index 1; only index 0 captures.
                    string index = ReadText(Path.Combine(dir, "index"));
                    if (index != null && index != "0") continue;
                    string node = Path.GetFileName(dir);
                    items.Add(new FilterInfo(ReadText(Path.Combine(dir, "name")) ?? node, "/dev/" + node));
                }
            }
            string standIns = Environment.GetEnvironmentVariable("BELREVEX_CAMERAS");
            if (string.IsNullOrWhiteSpace(standIns)) return;
            foreach (string entry in standIns.Split(';').Select(e => e.Trim()).Where(e => e.Length > 0))
            {
                int eq = entry.IndexOf('=');
                string source = eq > 0 ? entry.Substring(eq + 1).Trim() : entry;
                items.Add(new FilterInfo(eq > 0 ? entry.Substring(0, eq).Trim() : Path.GetFileName(source), source));
            }
        }

        private static string ReadText(string path)
        {
            try { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; } catch { return null; }
        }

        public int Count { get { return items.Count; } }
        public FilterInfo this[int index] { get { return items[index]; } }
        public IEnumerator<FilterInfo> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
    }

    public class VideoCapabilities
    {
        internal VideoCapabilities(Size frameSize, int averageFrameRate) { FrameSize = frameSize; AverageFrameRate = averageFrameRate; }
        public Size FrameSize { get; }
        public int AverageFrameRate { get; }
    }

    public class VideoCaptureDevice
    {
        private const int StandInFps = 15;
        private readonly string moniker;
        private readonly object captureLock = new object();
        private VideoCapabilities[] capabilities;
        private Thread thread;
        private ManualResetEvent stopEvent;
        private VideoCapture capture;

        public VideoCaptureDevice(string deviceMoniker) { moniker = deviceMoniker ?? string.Empty; }

        public event NewFrameEventHandler NewFrame;
        public event VideoSourceErrorEventHandler VideoSourceError;
        public event PlayingFinishedEventHandler PlayingFinished;

        public VideoCapabilities VideoResolution { get; set; }

        public bool IsRunning { get { Thread t = thread; return t != null && t.IsAlive; } }

        private bool IsImage
        {
            get
            {
                string ext = Path.GetExtension(moniker).ToLowerInvariant();
                return (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".bmp") && File.Exists(moniker);
            }
        }

        /// <summary>The modes the device reports: its current frame size and rate (OpenCV cannot list others).</summary>
        public VideoCapabilities[] VideoCapabilities
        {
            get
            {
                if (capabilities != null) return capabilities;
                var list = new List<VideoCapabilities>();
                if (IsImage)
                {
                    using (var img = Cv2.ImRead(moniker))
                        if (!img.Empty()) list.Add(new VideoCapabilities(new Size(img.Width, img.Height), StandInFps));
                }
                else
                {
                    using (var cap = Open())
                        if (cap.IsOpened())
                            list.Add(new VideoCapabilities(new Size(cap.FrameWidth, cap.FrameHeight), (int)Math.Round(cap.Fps)));
                }
                return capabilities = list.ToArray();
            }
        }

        /// <summary>The open capture as an IAMVideoProcAmp (null while stopped or for a picture stand-in).</summary>
        public object SourceObject
        {
            get { lock (captureLock) return capture == null ? null : new CaptureProcAmp(capture, captureLock); }
        }

        public void Start()
        {
            if (IsRunning) return;
            stopEvent = new ManualResetEvent(false);
            thread = new Thread(WorkerThread) { IsBackground = true, Name = "VideoCaptureDevice " + moniker };
            thread.Start();
        }

        public void SignalToStop()
        {
            if (IsRunning) stopEvent.Set();
        }

        public void WaitForStop()
        {
            Thread t = thread;
            if (t != null && t != Thread.CurrentThread) t.Join();
        }

        /// <summary>Shows the device's adjustable settings (brightness, contrast, …) in a dialog.</summary>
        public void DisplayPropertyPage(IntPtr parentWindow)
        {
            VideoCapture cap;
            lock (captureLock) cap = capture;
            if (cap == null) throw new NotSupportedException("La cámara no está abierta o no tiene propiedades ajustables.");
            using (var form = new Form { Text = "Propiedades de " + moniker, Width = 420, Height = 360, StartPosition = FormStartPosition.CenterParent })
            {
                form.Controls.Add(new PropertyGrid { Dock = DockStyle.Fill, SelectedObject = new CaptureSettings(cap, captureLock) });
                form.ShowDialog(Control.FromHandle(parentWindow));
            }
        }

        private VideoCapture Open()
        {
            int index;
            if (moniker.StartsWith("/dev/video", StringComparison.Ordinal) && int.TryParse(moniker.Substring(10), out index))
                return new VideoCapture(index, VideoCaptureAPIs.V4L2);
            return new VideoCapture(moniker);
        }

        private void WorkerThread()
        {
            ReasonToFinishPlaying reason = ReasonToFinishPlaying.StoppedByUser;
            try
            {
                reason = IsImage ? ServePicture() : ServeCapture();
            }
            catch (Exception ex)
            {
                VideoSourceError?.Invoke(this, new VideoSourceErrorEventArgs(ex.Message));
                reason = ReasonToFinishPlaying.VideoSourceError;
            }
            finally
            {
                lock (captureLock)
                {
                    if (capture != null) capture.Dispose();
                    capture = null;
                }
            }
            PlayingFinished?.Invoke(this, reason);
        }

        private ReasonToFinishPlaying ServePicture()
        {
            int fps = VideoResolution != null && VideoResolution.AverageFrameRate > 0 ? VideoResolution.AverageFrameRate : StandInFps;
            Mat picture = null;
            DateTime stamp = DateTime.MinValue;
            try
            {
                while (!stopEvent.WaitOne(1000 / fps))
                {
                    if (!File.Exists(moniker)) return ReasonToFinishPlaying.DeviceLost;
                    DateTime now = File.GetLastWriteTimeUtc(moniker);
                    if (picture == null || now != stamp)
                    {
                        var next = Cv2.ImRead(moniker);
                        if (next.Empty()) { next.Dispose(); continue; } // being rewritten: keep the last picture
                        if (picture != null) picture.Dispose();
                        picture = next;
                        stamp = now;
                    }
                    Publish(picture);
                }
                return ReasonToFinishPlaying.StoppedByUser;
            }
            finally { if (picture != null) picture.Dispose(); }
        }

        private ReasonToFinishPlaying ServeCapture()
        {
            var cap = Open();
            if (!cap.IsOpened())
            {
                cap.Dispose();
                VideoSourceError?.Invoke(this, new VideoSourceErrorEventArgs("No se pudo abrir la cámara " + moniker + "."));
                return ReasonToFinishPlaying.VideoSourceError;
            }
            if (VideoResolution != null)
            {
                cap.FrameWidth = VideoResolution.FrameSize.Width;
                cap.FrameHeight = VideoResolution.FrameSize.Height;
                if (VideoResolution.AverageFrameRate > 0) cap.Fps = VideoResolution.AverageFrameRate;
            }
            lock (captureLock) capture = cap;
            bool device = moniker.StartsWith("/dev/", StringComparison.Ordinal);
            int failures = 0;
            using (var frame = new Mat())
            {
                while (!stopEvent.WaitOne(0))
                {
                    bool ok;
                    lock (captureLock) ok = cap.Read(frame) && !frame.Empty();
                    if (ok) { failures = 0; Publish(frame); continue; }
                    if (!device) return ReasonToFinishPlaying.EndOfStreamReached;
                    // A camera that gives no frame for about 5 s is taken as unplugged.
                    if (++failures > 50) return ReasonToFinishPlaying.DeviceLost;
                    if (stopEvent.WaitOne(100)) break;
                }
            }
            return ReasonToFinishPlaying.StoppedByUser;
        }

        private void Publish(Mat frame)
        {
            NewFrameEventHandler handler = NewFrame;
            if (handler == null) return;
            using (Bitmap bmp = BitmapConverter.ToBitmap(frame))
                handler(this, new NewFrameEventArgs(bmp));
        }

        /// <summary>VideoCapture settings shown by DisplayPropertyPage.</summary>
        private sealed class CaptureSettings
        {
            private readonly VideoCapture cap;
            private readonly object sync;
            public CaptureSettings(VideoCapture cap, object sync) { this.cap = cap; this.sync = sync; }

            private double Get(VideoCaptureProperties p) { lock (sync) return cap.Get(p); }
            private void Set(VideoCaptureProperties p, double v) { lock (sync) cap.Set(p, v); }

            [Category("Imagen")] public double Brillo { get { return Get(VideoCaptureProperties.Brightness); } set { Set(VideoCaptureProperties.Brightness, value); } }
            [Category("Imagen")] public double Contraste { get { return Get(VideoCaptureProperties.Contrast); } set { Set(VideoCaptureProperties.Contrast, value); } }
            [Category("Imagen")] public double Saturacion { get { return Get(VideoCaptureProperties.Saturation); } set { Set(VideoCaptureProperties.Saturation, value); } }
            [Category("Imagen")] public double Ganancia { get { return Get(VideoCaptureProperties.Gain); } set { Set(VideoCaptureProperties.Gain, value); } }
            [Category("Exposicion")] public double Exposicion { get { return Get(VideoCaptureProperties.Exposure); } set { Set(VideoCaptureProperties.Exposure, value); } }
            [Category("Color")] public double BalanceBlancos { get { return Get(VideoCaptureProperties.WBTemperature); } set { Set(VideoCaptureProperties.WBTemperature, value); } }
            [Category("Formato")] public string Resolucion { get { lock (sync) return cap.FrameWidth + "x" + cap.FrameHeight + " @ " + cap.Fps + " fps"; } }
        }

        /// <summary>IAMVideoProcAmp over the open VideoCapture.</summary>
        private sealed class CaptureProcAmp : DirectShowLib.IAMVideoProcAmp
        {
            private readonly VideoCapture cap;
            private readonly object sync;
            public CaptureProcAmp(VideoCapture cap, object sync) { this.cap = cap; this.sync = sync; }

            public int Set(DirectShowLib.VideoProcAmpProperty property, int value, DirectShowLib.VideoProcAmpFlags flags)
            {
                lock (sync)
                {
                    if (cap.IsDisposed) return -1;
                    // WhiteBalance: manual turns automatic white balance off and sets the temperature.
                    bool ok = cap.Set(VideoCaptureProperties.AutoWB, flags == DirectShowLib.VideoProcAmpFlags.Manual ? 0 : 1);
                    if (flags == DirectShowLib.VideoProcAmpFlags.Manual) ok &= cap.Set(VideoCaptureProperties.WBTemperature, value);
                    return ok ? 0 : -1;
                }
            }
        }
    }
}
