/*
 * Plain data holder for a main rectangle, sub-rectangles with a parallel list of names, a frame
 * size and two flags; the lists start empty rather than null.
 */
using System.Collections.Generic;
using System.Drawing;

namespace BelreVex.Vision
{
    public sealed class VisionRoiLoadResult
    {
        public Rectangle Roi { get; set; }
        public List<Rectangle> SubRois { get; set; } = new List<Rectangle>();
        public List<string> SubRoiNames { get; set; } = new List<string>();

        public int FrameWidth { get; set; }
        public int FrameHeight { get; set; }

        public bool Found { get; set; }
        public bool IsLegacyFallback { get; set; }
    }
}
