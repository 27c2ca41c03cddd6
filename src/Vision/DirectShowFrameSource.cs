/*
 * Wraps a USB camera opened through AForge DirectShow as a frame source. EnumerateDevices lists
 * devices together with the moniker that Start needs. Start picks the largest capture mode and
 * subscribes to device events, while Stop detaches and waits for capture to end. Each frame is
 * cloned and handed to FrameReceived subscribers, who then own that Bitmap, and device errors and
 * unexpected stops surface through SourceError. Start sets _device and _isRunning last, and Stop
 * clears them first.
 */
using AForge.Video;
using AForge.Video.DirectShow;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace BelreVex.Vision
{
    /// <summary>
    /// Fuente de frames para camaras USB mediante AForge.Video.DirectShow.
    /// </summary>
    public sealed class DirectShowFrameSource : IVisionFrameSource, IDisposable
    {
        private readonly VisionUsbCameraInfo _cameraInfo;
        private VideoCaptureDevice _device;
        /// <summary>
        /// The field is volatile so reads from other threads see the latest value.
        /// </summary>
        private volatile bool _isRunning;

        public event Action<Bitmap> FrameReceived;
        public event Action<string> SourceError;

        public bool IsRunning
        {
            // This is true only when the flag is set and the device itself still runs, so a camera
            // that stopped on its own reads as not running and Start can reopen it.
            get { return _isRunning && _device != null && _device.IsRunning; }
        }

        public bool SupportsConfigurationDialog
        {
            get { return true; }
        }

        public string DisplayName
        {
            get { return _cameraInfo.Name ?? "Camara USB"; }
        }

        public DirectShowFrameSource(VisionUsbCameraInfo cameraInfo)
        {
            if (cameraInfo == null) throw new ArgumentNullException("cameraInfo");
            _cameraInfo = cameraInfo;
        }

        public static List<VisionUsbCameraInfo> EnumerateDevices()
        {
            var result = new List<VisionUsbCameraInfo>();
            FilterInfoCollection filters = new FilterInfoCollection(FilterCategory.VideoInputDevice);
            foreach (FilterInfo info in filters)
            {
                // Start passes MonikerString to VideoCaptureDevice to open the device; Name serves
                // only for display.
                result.Add(new VisionUsbCameraInfo { Name = info.Name, MonikerString = info.MonikerString });
            }
            return result;
        }

        public void Start()
        {
            if (IsRunning) return;
            if (string.IsNullOrWhiteSpace(_cameraInfo.MonikerString))
                throw new InvalidOperationException("No hay camara USB configurada.");

            // Stop detaches the handlers of any previous device that is still assigned but no
            // longer running, before a new device replaces it.
            Stop();

            var device = new VideoCaptureDevice(_cameraInfo.MonikerString);

            // Mejor resolucion disponible: maxima area; a igualdad de area,
            // la de mayor fps.
            ConfigureBestResolution(device);

            // Handlers are attached before device.Start so that the first frames and errors are
            // not missed.
            device.NewFrame += Device_NewFrame;
            device.VideoSourceError += Device_VideoSourceError;
            device.PlayingFinished += Device_PlayingFinished;
            device.Start();

            // The fields are set only after Start returns, so if construction or starting throws,
            // the state stays cleared.
            _device = device;
            _isRunning = true;
        }

        public void Stop()
        {
            VideoCaptureDevice device = _device;
            // Clearing the fields first makes IsRunning false immediately and makes a second Stop
            // return at once.
            _device = null;
            _isRunning = false;

            if (device == null) return;
            try
            {
                // Handlers are detached before signaling stop, so shutdown raises no frames or
                // PlayingFinished errors to subscribers.
                device.NewFrame -= Device_NewFrame;
                device.VideoSourceError -= Device_VideoSourceError;
                device.PlayingFinished -= Device_PlayingFinished;
            }
            catch { }

            try
            {
                if (device.IsRunning)
                {
                    device.SignalToStop();
                    // WaitForStop blocks until capture ends, and teardown exceptions are caught,
                    // so Stop does not throw from here.
                    device.WaitForStop();
                }
            }
            catch { }
        }

        public void ShowConfiguration(IntPtr parentHandle)
        {
            // This requires a running device. The property page is the driver's own dialog,
            // parented to the given window handle.
            if (_device == null || !_device.IsRunning)
                throw new InvalidOperationException("La camara USB no esta iniciada.");
            _device.DisplayPropertyPage(parentHandle);
        }

        public void Dispose()
        {
            Stop();
        }

        private void Device_NewFrame(object sender, NewFrameEventArgs eventArgs)
        {
            Bitmap clone = null;
            try
            {
                // AForge reutiliza su bitmap interno: clonar ANTES del manejador.
                clone = (Bitmap)eventArgs.Frame.Clone();
                Action<Bitmap> handler = FrameReceived;
                // The subscriber takes ownership of the clone, and with no subscriber it is
                // disposed here. If the handler throws, clone is still set, so the catch disposes
                // it and reports the error.
                if (handler != null) handler(clone);
                else clone.Dispose();
                clone = null;
            }
            catch (Exception ex)
            {
                if (clone != null) clone.Dispose();
                RaiseSourceError("Error leyendo frame USB: " + ex.Message);
            }
        }

        private void Device_VideoSourceError(object sender, VideoSourceErrorEventArgs eventArgs)
        {
            RaiseSourceError("Camara USB: " + eventArgs.Description);
        }

        private void Device_PlayingFinished(object sender, ReasonToFinishPlaying reason)
        {
            // StoppedByUser is ignored; every other reason, such as device loss, is reported.
            if (reason != ReasonToFinishPlaying.StoppedByUser)
                RaiseSourceError("La camara USB se detuvo: " + reason.ToString());
        }

        private void ConfigureBestResolution(VideoCaptureDevice device)
        {
            try
            {
                if (device.VideoCapabilities == null || device.VideoCapabilities.Length == 0)
                    return;

                VideoCapabilities best = null;
                long bestArea = 0;
                int bestFps = -1;
                foreach (VideoCapabilities caps in device.VideoCapabilities)
                {
                    // Long multiplication avoids overflow. For example, 1920x1080 at 30 fps (area
                    // 2,073,600) beats 1280x720 at 60 fps (921,600), and between two 1280x720
                    // modes the 60 fps one wins.
                    long area = (long)caps.FrameSize.Width * (long)caps.FrameSize.Height;
                    int fps = caps.AverageFrameRate;
                    if (best == null || area > bestArea || (area == bestArea && fps > bestFps))
                    {
                        best = caps;
                        bestArea = area;
                        bestFps = caps.AverageFrameRate;
                    }
                }

                if (best != null)
                {
                    device.VideoResolution = best;
                    Console.WriteLine("[USB CAM] Resolucion seleccionada: " +
                        best.FrameSize.Width + "x" + best.FrameSize.Height +
                        " @ " + best.AverageFrameRate + "fps");
                }
            }
            catch { }
        }

        private void RaiseSourceError(string message)
        {
            // Copying the delegate to a local means an unsubscribe between the check and the call
            // can't null it; blank messages are dropped.
            Action<string> handler = SourceError;
            if (handler != null && !string.IsNullOrWhiteSpace(message))
                handler(message);
        }
    }
}
