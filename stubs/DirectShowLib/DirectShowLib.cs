// Stand-in for the DirectShowLib package (DirectShow is Windows-only; written from BelreVex's
// callers, not the maker's code): the camera "proc amp" interface. The AForge stand-in's
// VideoCaptureDevice.SourceObject implements it over the open V4L2/OpenCV capture.
namespace DirectShowLib
{
    public enum VideoProcAmpProperty { WhiteBalance = 6 }

    public enum VideoProcAmpFlags { Auto = 0x1, Manual = 0x2 }

    public interface IAMVideoProcAmp
    {
        /// <summary>Returns 0 on success.</summary>
        int Set(VideoProcAmpProperty property, int value, VideoProcAmpFlags flags);
    }
}
