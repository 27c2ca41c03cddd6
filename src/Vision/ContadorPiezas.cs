/*
 * Counts pieces in a BGR image region by color. Pixels near any target color are kept and pixels
 * near any excluded color are removed. The mask is then cleaned with morphology, and each
 * remaining outer contour that passes the size filters becomes a detection. Contar drives the
 * whole pipeline: it calls BuildColorMask twice and CleanMask once, then draws numbered boxes on a
 * copy of the input. It returns the mask and the annotated image, and the caller must dispose both
 * Mats.
 */
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelreVex.Vision
{
    public class ContadorPiezas
    {
        public int ExpectedCount { get; set; } = 30;

        /// <summary>
        /// These triples are in R,G,B order even though OpenCV images are BGR; BuildColorMask maps
        /// the channels accordingly. A pixel within TargetTolerance of any one of these colors
        /// becomes a candidate piece pixel.
        /// </summary>
        public List<(byte R, byte G, byte B)> TargetColorsRgb { get; set; } = new List<(byte R, byte G, byte B)>
        {
            (237,199,158), (237,199,102), (241,190,101), (238,175,111), (228,227,117),
            (226,231,149), (227,229,200), (221,223,227), (212,76,40), (224,132,53),
            (213,80,47), (210,76,37), (214,59,50), (229,79,41), (248,195,43),
            (242,230,104), (234,227,164), (239,229,135), (243,227,90), (246,173,58),
            (247,198,52), (248,218,68), (193,138,75), (136,91,33), (57,29,28)
        };

        /// <summary>
        /// A pixel within BadTolerance of any of these colors is removed from the target mask, even
        /// if it also lies near a target color, so exclusion wins where the two overlap.
        /// </summary>
        public List<(byte R, byte G, byte B)> BadColorsRgb { get; set; } = new List<(byte R, byte G, byte B)>
        {
            (78,94,105), (130,132,131), (131,135,131), (167,167,169), (73,78,79),
            (120,125,127), (48,51,47), (69,76,75), (89,95,93), (38,40,36),
            (38,37,34), (44,47,39), (22,24,20), (32,31,26), (205,203,200),
            (165,161,159), (197,193,191), (93,97,95), (203,199,197), (204,200,198),
            (212,215,217), (208,211,211), (207,210,211), (201,204,206)
        };

        /// <summary>
        /// The tolerance is a Euclidean radius in RGB units. For example, (240,200,160) differs
        /// from (237,199,158) by 3, 1 and 2, which gives a distance of about 3.7, well inside 45.
        /// </summary>
        public int TargetTolerance { get; set; } = 45;
        public int BadTolerance { get; set; } = 25;
        /// <summary>
        /// MinArea applies to the contour area, while MinWidth and MinHeight apply to the bounding
        /// box, and a contour must pass all three.
        /// </summary>
        public int MinArea { get; set; } = 120;
        public int MinWidth { get; set; } = 8;
        public int MinHeight { get; set; } = 8;
        /// <summary>
        /// These are the side lengths of the square kernels CleanMask uses; opening runs first with
        /// OpenSize, then closing with CloseSize.
        /// </summary>
        public int OpenSize { get; set; } = 3;
        public int CloseSize { get; set; } = 5;

        public class ResultadoConteo
        {
            public int RawCount { get; set; }
            public int FinalCount { get; set; }
            public bool OK => FinalCount == 30;
            /// <summary>
            /// Holds the cleaned single-channel 0/255 mask, which is the target mask minus excluded
            /// pixels after morphology, not the raw target mask.
            /// </summary>
            public Mat MaskTarget { get; set; }
            /// <summary>
            /// Holds the annotated copy, already converted to RGB channel order.
            /// </summary>
            public Mat ImagenMarcada { get; set; }
            public List<Rect> Detections { get; set; } = new List<Rect>();
        }

        public ResultadoConteo Contar(Mat roiBgr)
        {
            // A null or empty input yields zero counts, null Mats and an empty Detections list.
            if (roiBgr == null || roiBgr.Empty())
                return new ResultadoConteo { RawCount = 0, FinalCount = 0 };

            var maskTarget = BuildColorMask(roiBgr, TargetColorsRgb, TargetTolerance);
            var maskBad = BuildColorMask(roiBgr, BadColorsRgb, BadTolerance);

            // Inverting the bad mask and then AND-ing means a pixel survives only if it is 255 in
            // the target mask and 0 in the bad mask.
            var notBad = new Mat();
            Cv2.BitwiseNot(maskBad, notBad);

            var cleaned = new Mat();
            Cv2.BitwiseAnd(maskTarget, notBad, cleaned);

            // CleanMask modifies cleaned in place, so the contours below come from the smoothed
            // mask.
            CleanMask(cleaned);

            // External retrieval returns only outermost contours, so holes inside one blob don't
            // add extra pieces.
            Cv2.FindContours(cleaned, out var contours, out var hierarchy, RetrievalModes.External, ContourApproximationModes.ApproxSimple);

            var detections = new List<(Rect rect, double area)>();
            foreach (var contour in contours)
            {
                double area = Cv2.ContourArea(contour);
                // Small contours are treated as noise. For example, a 40x3 box with area 120
                // passes the area check but is rejected because its height is under 8.
                if (area < MinArea)
                    continue;

                var rect = Cv2.BoundingRect(contour);
                if (rect.Width < MinWidth || rect.Height < MinHeight)
                    continue;

                detections.Add((rect, area));
            }

            // Numbering follows the top edge first and then the left edge, with no row grouping. A
            // box at Y=10,X=300 gets a lower number than one at Y=12,X=5.
            detections = detections.OrderBy(d => d.rect.Y).ThenBy(d => d.rect.X).ToList();

            var marked = roiBgr.Clone();
            var rects = new List<Rect>();

            for (int i = 0; i < detections.Count; i++)
            {
                var rect = detections[i].rect;
                rects.Add(rect);

                // Scalar is in BGR, so this draws a red box 3 px thick.
                Cv2.Rectangle(marked, rect, new Scalar(0, 0, 255), 3);

                string text = (i + 1).ToString();
                int baseline2;
                var textSize = Cv2.GetTextSize(text, HersheyFonts.HersheySimplex, 0.7, 2, out baseline2);
                int x = rect.X;
                // The label sits 8 px above the box but no higher than y=20, which keeps the text
                // inside the image top. For example, a box at Y=5 gets its label baseline at 20.
                int y = Math.Max(20, rect.Y - 8);
                // Thickness -1 fills a black background padded around the measured text size; the
                // yellow number is drawn over it.
                Cv2.Rectangle(marked, new Point(x - 2, y - textSize.Height - 4), new Point(x + textSize.Width + 4, y + 4), new Scalar(0, 0, 0), -1);
                Cv2.PutText(marked, text, new Point(x, y), HersheyFonts.HersheySimplex, 0.7, new Scalar(0, 255, 255), 2);
            }

            int rawCount = detections.Count;
            int finalCount = rawCount;

            var markedRgb = new Mat();
            Cv2.CvtColor(marked, markedRgb, ColorConversionCodes.BGR2RGB);

            // Only intermediate Mats are released here; cleaned and markedRgb are not disposed
            // because ownership passes to the result.
            marked.Dispose();
            maskTarget.Dispose();
            maskBad.Dispose();
            notBad.Dispose();

            return new ResultadoConteo
            {
                RawCount = rawCount,
                FinalCount = finalCount,
                MaskTarget = cleaned,
                ImagenMarcada = markedRgb,
                Detections = rects
            };
        }

        private Mat BuildColorMask(Mat imageBgr, List<(byte R, byte G, byte B)> colorsRgb, int tolerance)
        {
            // Returns a new 8-bit single-channel mask that is 255 where a pixel lies within
            // tolerance of at least one color and 0 elsewhere; the caller disposes it.
            int height = imageBgr.Rows;
            int width = imageBgr.Cols;
            Mat mask = Mat.Zeros(height, width, MatType.CV_8UC1);

            var fImg = new Mat();
            // Converting to float lets differences go negative, whereas 8-bit subtraction would
            // saturate at 0 and lose those differences.
            imageBgr.ConvertTo(fImg, MatType.CV_32FC3);
            var channels = Cv2.Split(fImg);
            // Splitting a BGR image puts blue in channel 0 and red in channel 2, which lines up
            // with the RGB triples.
            var B = channels[0];
            var G = channels[1];
            var R = channels[2];

            foreach (var color in colorsRgb)
            {
                byte r = color.R;
                byte g = color.G;
                byte b = color.B;

                var dr = new Mat();
                var dg = new Mat();
                var db = new Mat();
                Cv2.Subtract(R, new Scalar(r), dr);
                Cv2.Subtract(G, new Scalar(g), dg);
                Cv2.Subtract(B, new Scalar(b), db);

                var drSq = new Mat();
                var dgSq = new Mat();
                var dbSq = new Mat();
                Cv2.Multiply(dr, dr, drSq);
                Cv2.Multiply(dg, dg, dgSq);
                Cv2.Multiply(db, db, dbSq);

                var sumSq = new Mat();
                Cv2.Add(drSq, dgSq, sumSq);
                Cv2.Add(sumSq, dbSq, sumSq);

                var dist = new Mat();
                Cv2.Sqrt(sumSq, dist);

                var singleMask = new Mat();
                // BinaryInv writes 255 where the distance is at or below tolerance and 0 where it
                // exceeds it.
                Cv2.Threshold(dist, singleMask, tolerance, 255, ThresholdTypes.BinaryInv);
                singleMask.ConvertTo(singleMask, MatType.CV_8UC1);
                // OR-ing each color's mask into the accumulator makes the result the union over
                // all colors.
                Cv2.BitwiseOr(mask, singleMask, mask);

                dr.Dispose(); dg.Dispose(); db.Dispose();
                drSq.Dispose(); dgSq.Dispose(); dbSq.Dispose();
                sumSq.Dispose(); dist.Dispose(); singleMask.Dispose();
            }

            R.Dispose(); G.Dispose(); B.Dispose();
            fImg.Dispose();
            return mask;
        }

        private void CleanMask(Mat mask)
        {
            // Opening first erases specks smaller than the 3x3 kernel. Closing then fills gaps and
            // joins fragments up to about 5 px apart, so a piece split by a thin line becomes one
            // contour.
            var kernelOpen = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(OpenSize, OpenSize));
            var kernelClose = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(CloseSize, CloseSize));
            Cv2.MorphologyEx(mask, mask, MorphTypes.Open, kernelOpen);
            Cv2.MorphologyEx(mask, mask, MorphTypes.Close, kernelClose);
            kernelOpen.Dispose();
            kernelClose.Dispose();
        }
    }
}
