// Stand-in for the AForge.Video package (not served here; written from BelreVex's callers, not the
// maker's code): the frame/error/finish events a video source raises.
using System;
using System.Drawing;

namespace AForge.Video
{
    public class NewFrameEventArgs : EventArgs
    {
        public NewFrameEventArgs(Bitmap frame) { Frame = frame; }
        /// <summary>Owned by the source and disposed after the handlers return: clone it to keep it.</summary>
        public Bitmap Frame { get; }
    }

    public delegate void NewFrameEventHandler(object sender, NewFrameEventArgs eventArgs);

    public class VideoSourceErrorEventArgs : EventArgs
    {
        public VideoSourceErrorEventArgs(string description) { Description = description; }
        public string Description { get; }
    }

    public delegate void VideoSourceErrorEventHandler(object sender, VideoSourceErrorEventArgs eventArgs);

    public enum ReasonToFinishPlaying { EndOfStreamReached, StoppedByUser, DeviceLost, VideoSourceError }

    public delegate void PlayingFinishedEventHandler(object sender, ReasonToFinishPlaying reason);
}
