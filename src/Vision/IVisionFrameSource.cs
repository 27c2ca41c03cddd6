using System;
using System.Drawing;

namespace BelreVex.Vision
{
    /// <summary>
    /// A camera the vision forms read frames from (USB DirectShow, MJPEG, RTSP). FrameReceived
    /// runs on the source's thread and hands the handler a Bitmap it owns.
    /// </summary>
    public interface IVisionFrameSource : IDisposable
    {
        event Action<Bitmap> FrameReceived;
        event Action<string> SourceError;

        bool IsRunning { get; }
        bool SupportsConfigurationDialog { get; }

        void Start();
        void ShowConfiguration(IntPtr parentHandle);
    }
}
