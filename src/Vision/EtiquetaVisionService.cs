using System;
using System.Drawing;
using BelreVex.Vision;
using OpenCvSharp;

namespace BelreVex
{
    /// <summary>
    /// Live camera of the label station. Frames come from the station's vision source (modo
    /// settings through VisionFrameSourceFactory); each OnFrameReady handler gets its own Bitmap
    /// and owns it. The last raw frame is kept for DetectarNaranjas.
    /// </summary>
    public class EtiquetaVisionService
    {
        private readonly EtiquetaRoiService _roiService;
        private readonly string _modelo;
        private readonly bool _dibujarRoi;
        private readonly object _frameLock = new object();
        private IVisionFrameSource _camara;
        private Bitmap _ultimoFrame;
        private Rectangle _roi;
        private int _roiFrameW = -1, _roiFrameH = -1;

        public event Action<Bitmap> OnFrameReady;

        /// <summary>
        /// With a ROI service and a model, the label ROI of that model limits DetectarNaranjas and
        /// (dibujarRoi) is outlined on the frames handed out; otherwise the whole frame is used.
        /// </summary>
        public EtiquetaVisionService(EtiquetaRoiService roiService = null, string modelo = null, bool dibujarRoi = false)
        {
            _roiService = roiService;
            _modelo = modelo ?? string.Empty;
            _dibujarRoi = dibujarRoi;
        }

        public void IniciarVision(int indiceCamara)
        {
            StartCamera(indiceCamara);
        }

        /// <summary>
        /// A camera that cannot be opened is reported like a source error; no frames follow.
        /// </summary>
        public void StartCamera(int indiceCamara)
        {
            StopCamera();
            try
            {
                IVisionFrameSource source = VisionFrameSourceFactory.Create(Program.GetVisionSourceSettings(indiceCamara));
                source.FrameReceived += Camara_FrameReceived;
                source.SourceError += Camara_SourceError;
                source.Start();
                _camara = source;
            }
            catch (Exception ex)
            {
                Camara_SourceError(ex.Message);
            }
        }

        /// <summary>
        /// Handlers are detached at once; the source is disposed on a background thread, so a
        /// caller on the UI thread never waits for a capture thread that is itself waiting on a
        /// handler's Invoke.
        /// </summary>
        public void StopCamera()
        {
            IVisionFrameSource vieja = _camara;
            _camara = null;
            if (vieja != null)
            {
                vieja.FrameReceived -= Camara_FrameReceived;
                vieja.SourceError -= Camara_SourceError;
                new System.Threading.Thread(() => { try { vieja.Dispose(); } catch { } }) { IsBackground = true }.Start();
            }

            lock (_frameLock)
            {
                _ultimoFrame?.Dispose();
                _ultimoFrame = null;
            }
        }

        /// <summary>
        /// Counts the orange blobs (HSV hue 0-25, saturation and value from 55/45) of at least
        /// 150 px in the last frame, inside the label ROI when one is known.
        /// </summary>
        public int DetectarNaranjas()
        {
            Bitmap copia;
            lock (_frameLock)
            {
                if (_ultimoFrame == null)
                    throw new InvalidOperationException("No hay imagen de la cámara.");
                copia = new Bitmap(_ultimoFrame);
            }

            using (copia)
            using (Mat bgr = OpenCvSharp.Extensions.BitmapConverter.ToMat(copia))
            {
                if (bgr.Channels() == 4)
                    Cv2.CvtColor(bgr, bgr, ColorConversionCodes.BGRA2BGR);
                Rect zona = new Rect(0, 0, bgr.Cols, bgr.Rows);
                Rectangle roi = ObtenerRoi(copia.Width, copia.Height);
                if (roi.Width > 0 && roi.Height > 0)
                    zona = new Rect(roi.X, roi.Y, roi.Width, roi.Height).Intersect(zona);
                if (zona.Width <= 0 || zona.Height <= 0)
                    return 0;

                using (Mat recorte = new Mat(bgr, zona))
                using (Mat hsv = new Mat())
                using (Mat mascara = new Mat())
                using (Mat kernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new OpenCvSharp.Size(5, 5)))
                {
                    Cv2.CvtColor(recorte, hsv, ColorConversionCodes.BGR2HSV);
                    Cv2.InRange(hsv, new Scalar(0, 55, 45), new Scalar(25, 255, 255), mascara);
                    Cv2.MorphologyEx(mascara, mascara, MorphTypes.Open, kernel);
                    Cv2.MorphologyEx(mascara, mascara, MorphTypes.Close, kernel);

                    Cv2.FindContours(mascara, out OpenCvSharp.Point[][] contornos, out _,
                        RetrievalModes.External, ContourApproximationModes.ApproxSimple);

                    int naranjas = 0;
                    foreach (var c in contornos)
                        if (Cv2.ContourArea(c) >= 150) naranjas++;
                    return naranjas;
                }
            }
        }

        private Rectangle ObtenerRoi(int frameWidth, int frameHeight)
        {
            if (_roiService == null || string.IsNullOrWhiteSpace(_modelo))
                return Rectangle.Empty;
            // Read once per resolution, not on every frame.
            if (frameWidth == _roiFrameW && frameHeight == _roiFrameH)
                return _roi;
            try { _roi = _roiService.ObtenerRoi(_modelo, frameWidth, frameHeight); }
            catch { _roi = Rectangle.Empty; }
            _roiFrameW = frameWidth;
            _roiFrameH = frameHeight;
            return _roi;
        }

        private void Camara_FrameReceived(Bitmap frame)
        {
            Bitmap salida = null;
            try
            {
                salida = new Bitmap(frame);
                lock (_frameLock)
                {
                    _ultimoFrame?.Dispose();
                    _ultimoFrame = frame;
                }

                if (_dibujarRoi)
                {
                    Rectangle roi = ObtenerRoi(salida.Width, salida.Height);
                    if (roi.Width > 0 && roi.Height > 0)
                        using (Graphics g = Graphics.FromImage(salida))
                        using (Pen pen = new Pen(Color.Lime, 3))
                            g.DrawRectangle(pen, roi);
                }

                Action<Bitmap> handler = OnFrameReady;
                if (handler != null) handler(salida);
                else salida.Dispose();
            }
            catch (Exception ex)
            {
                salida?.Dispose();
                Console.WriteLine("[EtiquetaVision] Error de frame: " + ex.Message);
            }
        }

        private void Camara_SourceError(string mensaje)
        {
            Console.WriteLine("[EtiquetaVision] " + mensaje);
        }
    }
}
