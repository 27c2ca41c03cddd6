/*
 * Classifies the paint colour of letters and of the cylinder body in BGR image regions with
 * OpenCvSharp, and finds paint defects either against a reference image or without one.
 * DetectarColor is the core per-pixel HSV/BGR vote classifier. DetectarColorSubRois runs it on
 * each sub-rectangle and takes a majority vote, and InferirColorPieza derives the body colour from
 * the letter colour. MedirColorSeparado splits a region into letter strokes and body, and returns
 * their mean Lab values, which CalcularDistanciaLab can compare. Reference comparison runs through
 * ProcesarImagen and CompararPro, driven by Analizar; DetectarManchasPintura and
 * DetectarDefectosColorSinReferencia produce defect masks directly. Every method is static and
 * none of them reads or writes a field.
 */
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using BelreVex.Vision;

namespace QualaZa
{
    public class CydaRio
    {
        private static bool _alineacionOrbDeshabilitada;

        /// <summary>
        /// Clips each sub-rectangle to the roi and classifies it on its own with DetectarColor,
        /// using a full mask. It counts one vote per returned label, "NO DETECTADO" included. The
        /// label with the strictly highest count wins, so on a tie the label enumerated first is
        /// kept. Two PIANO_BLACK corrections follow. The method returns "NO DETECTADO" when the
        /// list is null or empty, or when every rectangle clips to nothing.
        /// </summary>
        public static string DetectarColorSubRois(Mat roi, List<Rect> subRois, string colorEsperado = "")
        {
            if (subRois == null || subRois.Count == 0)
                return "NO DETECTADO";

            var votos = new Dictionary<string, int>();
            int total = 0;

            foreach (var parcial in subRois)
            {
                // Clipping keeps new Mat(roi, sub) inside the roi. A rectangle lying wholly
                // outside gets zero width or height and is skipped.
                var sub = RectDentro(parcial, roi.Size());

                if (sub.Width <= 0 || sub.Height <= 0)
                    continue;

                // The sub-mask is all 255, so every pixel of the sub-rectangle is considered.
                // DetectarColor needs at least 50 pixels, so a sub-rectangle smaller than that
                // votes "NO DETECTADO".
                using (var subRoi = new Mat(roi, sub))
                using (var subMask = new Mat(subRoi.Size(), MatType.CV_8UC1, Scalar.All(255)))
                {
                    total++;
                    // The suffix is the number of distinct labels seen so far, not the rectangle
                    // index. It only appears in log output.
                    string color = DetectarColor(subRoi, subMask, $"SUB_{votos.Count}", false);
                    if (!votos.ContainsKey(color))
                        votos[color] = 0;

                    votos[color]++;
                }
            }

            // This is reached only when every rectangle was skipped, because each rectangle that
            // is kept adds exactly one vote.
            if (votos.Count == 0)
                return "NO DETECTADO";

            // Corrección: toda letra blanca sobre PIANO_BLACK puede leerse parcialmente como
            // “negra sobre blanca” en las subRois cuando predomina el fondo del cilindro.
            // Si hay una cantidad significativa de votos de fondo PIANO_BLACK, se conserva esa
            // clasificación blanca encontrada, sin promover a SILVER (que es blanco sobre negro).
            int blackMate = votos.ContainsKey("BLACK_MATE") ? votos["BLACK_MATE"] : 0;
            int pianoBlack = votos.ContainsKey("PIANO_BLACK") ? votos["PIANO_BLACK"] : 0;
            int silver = votos.ContainsKey("SILVER") ? votos["SILVER"] : 0;
            int orange = votos.ContainsKey("ORANGE") ? votos["ORANGE"] : 0;
            string mejor = "NO DETECTADO";
            int mejorVotos = 0;

            // "NO DETECTADO" takes part in the vote like any colour and can win.
            foreach (var v in votos)
            {
                Console.WriteLine($"[SUB-ROI VOTOS] {v.Key}: {v.Value}");
                if (v.Value > mejorVotos)
                {
                    mejorVotos = v.Value;
                    mejor = v.Key;
                }
            }

            // Worked example: votes BLACK_MATE 5, PIANO_BLACK 3, SILVER 1, ORANGE 0. BLACK_MATE
            // wins the raw vote, 3 >= 3, 5 <= 3 + 2, and 3 exceeds both 1 and 0, so the result
            // becomes PIANO_BLACK. With BLACK_MATE at 6 the second test fails and BLACK_MATE
            // stays.
            if (mejor == "BLACK_MATE" && pianoBlack >= 3 && blackMate <= pianoBlack + 2 && pianoBlack > silver && pianoBlack > orange)
            {
                Console.WriteLine($"[SUB-ROI AJUSTE] Promoviendo a PIANO_BLACK por firma mixta. BM:{blackMate} PB:{pianoBlack} SIL:{silver} OR:{orange} validos:{total}");
                mejor = "PIANO_BLACK";
                mejorVotos = pianoBlack;
            }

            // When PIANO_BLACK is expected and no sub-rectangle voted SILVER or ORANGE, a
            // BLACK_MATE winner is replaced even with zero PIANO_BLACK votes. mejorVotos only
            // affects the log line that follows.
            if (mejor == "BLACK_MATE" && string.Equals(colorEsperado, "PIANO_BLACK", StringComparison.OrdinalIgnoreCase) && orange == 0 && silver == 0)
            {
                Console.WriteLine($"[SUB-ROI AJUSTE] Manteniendo PIANO_BLACK por esperado. BM:{blackMate} PB:{pianoBlack} validos:{total}");
                mejor = "PIANO_BLACK";
                mejorVotos = Math.Max(mejorVotos, pianoBlack);
            }

            // The denominator is the full list count, skipped rectangles included, so it can
            // exceed the number of votes cast.
            Console.WriteLine($"[SUB-ROI GANADOR] {mejor} ({mejorVotos}/{subRois.Count})");
            return mejor;
        }

        /// <summary>
        /// Builds two masks over the roi and returns the mean Lab under each. letrasMask is the
        /// union of letter strokes found in each sub-rectangle. piezaMask is the roi outside all
        /// sub-rectangles, kept only where it matches the expected body colour family. When the roi
        /// or list is null or empty, the result keeps its default values except SubRoisTotales.
        /// </summary>
        public static VisionColorMeasurement MedirColorSeparado(
            Mat roi,
            List<Rect> subRois,
            string colorLetrasEsperado,
            string colorPiezaEsperado,
            VisionColorProfile profile = null)
        {
            var result = new VisionColorMeasurement();
            // Set before the input checks, so a null list reports 0 and an empty roi still reports
            // the list size.
            result.SubRoisTotales = subRois?.Count ?? 0;

            if (roi == null || roi.Empty() || subRois == null || subRois.Count == 0)
                return result;

            using (var lab = new Mat())
            using (Mat letrasMask = Mat.Zeros(roi.Size(), MatType.CV_8UC1))
            using (var piezaMask = new Mat(roi.Size(), MatType.CV_8UC1, Scalar.White))
            {
                // For 8-bit images OpenCV scales L to 0..255 and offsets a and b by 128. All Lab
                // means below are therefore in these units.
                Cv2.CvtColor(roi, lab, ColorConversionCodes.BGR2Lab);

                bool mismoColor = string.Equals(colorLetrasEsperado, colorPiezaEsperado, StringComparison.OrdinalIgnoreCase);
                bool esCasoOscuro = EsColorOscuro(colorLetrasEsperado) && EsColorOscuro(colorPiezaEsperado);
                // When letters and body share a colour, or both are dark, colour ranges cannot
                // separate them, so strokes come from local contrast and edges instead. For
                // example, BLACK_MATE letters on a PIANO_BLACK body take the geometry path.
                bool invertirPieza = mismoColor || esCasoOscuro;

                foreach (var parcial in subRois)
                {
                    var sub = RectDentro(parcial, roi.Size());
                    if (sub.Width <= 0 || sub.Height <= 0)
                        continue;

                    // Each clipped sub-rectangle is blacked out of the body mask, even one later
                    // rejected for too few strokes. Body pixels therefore come only from outside
                    // the letter areas.
                    Cv2.Rectangle(piezaMask, sub, Scalar.Black, -1);

                    // The stroke mask is a new Mat returned by one of the two builders and is
                    // disposed when this block ends.
                    using (var subRoi = new Mat(roi, sub))
                    using (var strokeMask = invertirPieza
                        ? CrearMascaraGeometriaLetra(subRoi)
                        : CrearMascaraFamiliaColor(subRoi, colorLetrasEsperado))
                    {
                        // In colour mode, pixels that match both the letter family and the body
                        // family are removed from the strokes, leaving letter-only pixels. This
                        // matters where the dark HSV ranges overlap.
                        if (!invertirPieza)
                        {
                            using (var pieza = CrearMascaraFamiliaColor(subRoi, colorPiezaEsperado))
                            using (var noPieza = new Mat())
                            {
                                Cv2.BitwiseNot(pieza, noPieza);
                                Cv2.BitwiseAnd(strokeMask, noPieza, strokeMask);
                            }
                        }

                        using (var kernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(3, 3)))
                        {
                            // Closing with a 3x3 ellipse joins broken stroke fragments before they
                            // are counted.
                            Cv2.MorphologyEx(strokeMask, strokeMask, MorphTypes.Close, kernel);
                        }

                        int useful = Cv2.CountNonZero(strokeMask);
                        // The minimum is 0.8% of the sub-rectangle area, never below 12 pixels. A
                        // 100x40 box needs 32 pixels; a 40x20 box gives 6, which is raised to 12.
                        int minUseful = Math.Max(12, (int)(sub.Width * sub.Height * 0.008));
                        if (useful < minUseful)
                            continue;

                        result.SubRoisValidos++;

                        // acumulado is a view into letrasMask over the same rectangle, so the OR
                        // writes straight into letrasMask. Strokes from overlapping rectangles
                        // merge.
                        using (var acumulado = new Mat(letrasMask, sub))
                            Cv2.BitwiseOr(acumulado, strokeMask, acumulado);
                    }
                }

                // An empty or unknown expected body colour yields an all-white family mask.
                // piezaMask then stays as the plain area outside the sub-rectangles.
                using (var fondoPrimario = CrearMascaraFamiliaColor(roi, colorPiezaEsperado))
                    Cv2.BitwiseAnd(piezaMask, fondoPrimario, piezaMask);

                int px = Cv2.CountNonZero(letrasMask);
                int pz = Cv2.CountNonZero(piezaMask);

                // LetrasLab needs at least 20 stroke pixels and PiezaLab at least 50 body pixels.
                // Below that they keep the measurement's default, so callers must expect them
                // unset.
                if (px >= 20)
                    result.LetrasLab = Cv2.Mean(lab, letrasMask);

                if (pz >= 50)
                    result.PiezaLab = Cv2.Mean(lab, piezaMask);

                // The denominator sums the raw, unclipped areas of all sub-rectangles, counting
                // overlaps more than once. Max(1, ...) prevents division by zero.
                result.PorcentajeLetrasUtiles = px / (double)Math.Max(1, subRois.Sum(r => Math.Max(0, r.Width * r.Height)));
                result.PorcentajePiezaUtil = pz / (double)Math.Max(1, roi.Rows * roi.Cols);
            }

            return result;
        }

        /// <summary>
        /// Returns a new single-channel mask of pixels inside a fixed HSV range for the named
        /// colour. The caller owns it. The name is trimmed and upper-cased, so case and spaces do
        /// not matter. OpenCV 8-bit hue runs 0..179, so an upper hue of 180 accepts every hue.
        /// Null, empty or unknown names return a mask with every pixel set.
        /// </summary>
        private static Mat CrearMascaraFamiliaColor(Mat bgr, string color)
        {
            var hsv = new Mat();
            Cv2.CvtColor(bgr, hsv, ColorConversionCodes.BGR2HSV);

            Mat mask;
            switch ((color ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "ORANGE":
                    // Orange is hue 0..25 (OpenCV half-degrees) with saturation at least 55 and
                    // brightness at least 45.
                    mask = hsv.InRange(new Scalar(0, 55, 45), new Scalar(25, 255, 255));
                    break;
                case "SILVER":
                    // Plata macrografiada/mate. No usar b<60 para no contaminar negro.
                    mask = hsv.InRange(new Scalar(0, 0, 105), new Scalar(180, 72, 255));
                    break;
                case "PIANO_BLACK":
                    // Negro reflectivo, sin morados ni grises nocturnos.
                    mask = hsv.InRange(new Scalar(0, 0, 10), new Scalar(180, 95, 150));
                    break;
                case "BLACK_MATE":
                    // Negro mate. Brillo bajo/limitado; no negro casi puro.
                    mask = hsv.InRange(new Scalar(0, 0, 18), new Scalar(180, 80, 175));
                    break;
                default:
                    mask = new Mat(bgr.Size(), MatType.CV_8UC1, Scalar.White);
                    break;
            }

            hsv.Dispose();
            return mask;
        }

        /// <summary>
        /// Marks letter shapes without using colour. It flags pixels differing by more than 7 grey
        /// levels from a heavy blur with sigma 4.5, which catches raised or recessed detail. Canny
        /// edges with thresholds 20 and 55 are added, then one dilation and a closing with a 3x3
        /// ellipse thicken and join the strokes.
        /// </summary>
        private static Mat CrearMascaraGeometriaLetra(Mat sub)
        {
            using (var gray = new Mat())
            using (var blur = new Mat())
            using (var diff = new Mat())
            using (var edges = new Mat())
            {
                Cv2.CvtColor(sub, gray, ColorConversionCodes.BGR2GRAY);
                // With Size(0, 0), OpenCV derives the kernel size from the sigma of 4.5.
                Cv2.GaussianBlur(gray, blur, new Size(0, 0), 4.5);
                Cv2.Absdiff(gray, blur, diff);
                // Example: a grey pixel of 60 whose blurred value is 50 differs by 10, exceeds 7
                // and becomes 255.
                Cv2.Threshold(diff, diff, 7, 255, ThresholdTypes.Binary);

                Cv2.Canny(gray, edges, 20, 55);
                Cv2.BitwiseOr(diff, edges, diff);

                using (var k = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(3, 3)))
                {
                    Cv2.Dilate(diff, diff, k, iterations: 1);
                    Cv2.MorphologyEx(diff, diff, MorphTypes.Close, k);
                }

                // The clone is needed because diff is disposed when the using block ends. The
                // caller owns the copy.
                return diff.Clone();
            }
        }

        /// <summary>
        /// Returns the intersection of r with a rectangle of the given size at the origin, with
        /// width and height never negative. Example: r = (-5, 10, 20, 20) on a 15x25 image gives x
        /// 0, y 10, right min(15, 15) = 15, bottom min(25, 30) = 25, so (0, 10, 15, 15).
        /// </summary>
        private static Rect RectDentro(Rect r, Size size)
        {
            int x = Math.Max(0, r.X);
            int y = Math.Max(0, r.Y);
            int right = Math.Min(size.Width, r.X + r.Width);
            int bottom = Math.Min(size.Height, r.Y + r.Height);
            return new Rect(x, y, Math.Max(0, right - x), Math.Max(0, bottom - y));
        }

        /// <summary>
        /// Works on a clone, so the caller's Mat is not changed; the returned original is that
        /// clone. A null or empty input gives three nulls.
        /// </summary>
        public static (Mat maskFinal, Mat maskDefectos, Mat original) ProcesarImagenMat(Mat img, List<Rect> subRois = null)
        {
            if (img == null || img.Empty())
                return (null, null, null);

            return ProcesarMat(img.Clone(), subRois);
        }

        public static (Mat maskFinal, Mat maskDefectos, Mat original) ProcesarImagen(string path, List<Rect> subRois = null)
        {
            // ImRead returns an empty Mat rather than throwing when the file cannot be read, so
            // the emptiness check covers missing files.
            var img = Cv2.ImRead(path);
            if (img.Empty()) return (null, null, null);

            return ProcesarMat(img.Clone(), subRois);
        }

        /// <summary>
        /// Builds the area of interest in one of two ways. With sub-rectangles, it is those
        /// rectangles filled white. Otherwise, it is the union of four HSV colour ranges, cleaned
        /// by a 5x5 close then open, keeping only outer blobs larger than 200 pixels. maskDefectos
        /// is the exact inverse, and the input is returned unchanged as original.
        /// </summary>
        private static (Mat maskFinal, Mat maskDefectos, Mat original) ProcesarMat(Mat roi, List<Rect> subRois = null)
        {
            Mat maskFinal;

            // =========================
            // 1. MÁSCARA BASE
            // =========================
            if (subRois != null && subRois.Count > 0)
            {
                maskFinal = new Mat(roi.Size(), MatType.CV_8UC1, Scalar.All(0));

                foreach (var s in subRois)
                {
                    var r = new Rect(
                        Math.Max(0, s.X),
                        Math.Max(0, s.Y),
                        Math.Min(s.Width, roi.Cols - s.X),
                        Math.Min(s.Height, roi.Rows - s.Y)
                    );

                    // Rectangles left with zero or negative size after the right and bottom
                    // clipping are skipped.
                    if (r.Width > 0 && r.Height > 0)
                        Cv2.Rectangle(maskFinal, r, Scalar.White, -1);
                }
            }
            else
            {
                var hsv = new Mat();
                Cv2.CvtColor(roi, hsv, ColorConversionCodes.BGR2HSV);

                // ORANGE
                var maskOrange = hsv.InRange(new Scalar(0, 40, 100), new Scalar(20, 255, 255));

                // SILVER (brillo / reflejo)
                var maskSilver = hsv.InRange(new Scalar(0, 0, 180), new Scalar(180, 50, 255));

                // BLACK MATE (gris medio)
                var maskBlackMate = hsv.InRange(new Scalar(0, 0, 60), new Scalar(180, 50, 200));

                // PIANO BLACK (muy oscuro)
                var maskPianoBlack = hsv.InRange(new Scalar(0, 0, 0), new Scalar(180, 80, 80));

                // UNIÓN
                maskFinal = maskOrange | maskSilver | maskBlackMate | maskPianoBlack;

                var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(5, 5));
                // Closing first fills small gaps inside painted areas, and opening then removes
                // specks narrower than 5 pixels.
                maskFinal = maskFinal.MorphologyEx(MorphTypes.Close, kernel);
                maskFinal = maskFinal.MorphologyEx(MorphTypes.Open, kernel);

                // ELIMINAR PUNTOS MUY CHICOS
                Cv2.FindContours(maskFinal, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);

                // Each kept contour is drawn filled, so holes inside a kept region are filled as
                // well.
                Mat cleanMask = Mat.Zeros(maskFinal.Size(), MatType.CV_8UC1);

                foreach (var c in contours)
                {
                    double area = Cv2.ContourArea(c);

                    if (area > 200)
                    {
                        Cv2.DrawContours(cleanMask, new[] { c }, -1, Scalar.White, -1);
                    }
                }

                maskFinal = cleanMask;
            }

            // =========================
            // 2. MÁSCARA DE DEFECTOS
            // =========================
            Mat maskDefectos = ~maskFinal;

            // maskDefectos marks every pixel outside the detected colour area or the
            // sub-rectangles.
            return (maskFinal, maskDefectos, roi);
        }

        /// <summary>
        /// Compares two images of the same scene and returns the share of changed pixels plus
        /// counts of large and small changed blobs. Both images are cropped to their common
        /// top-left size, converted to grey and blurred. b's brightness is shifted to match a's
        /// mean, and pixels differing by more than 30 count as changed. The result is restricted to
        /// mask and to pixels not near-black in both images. diff receives the final changed-pixel
        /// mask.
        /// </summary>
        public static (double porcentaje, int grandes, int chicos) CompararPro(Mat a, Mat b, out Mat diff, Mat mask = null)
        {
            //AJUSTAR TAMAÑO
            int minH = Math.Min(a.Rows, b.Rows);
            int minW = Math.Min(a.Cols, b.Cols);

            // Both images are cropped from the top-left corner without any alignment, so only the
            // overlapping area is compared.
            a = new Mat(a, new Rect(0, 0, minW, minH));
            b = new Mat(b, new Rect(0, 0, minW, minH));

            // =========================
            // 1. GRIS
            // =========================
            Mat gray1 = new Mat(), gray2 = new Mat();

            if (a.Channels() == 3)
                Cv2.CvtColor(a, gray1, ColorConversionCodes.BGR2GRAY);
            else gray1 = a.Clone();

            if (b.Channels() == 3)
                Cv2.CvtColor(b, gray2, ColorConversionCodes.BGR2GRAY);
            else gray2 = b.Clone();

            // blur fuerte → elimina ruido fino
            Cv2.GaussianBlur(gray1, gray1, new Size(5, 5), 1);
            Cv2.GaussianBlur(gray2, gray2, new Size(5, 5), 1);

            // =========================
            // 2. ILUMINACIÓN (brillo)
            // =========================
            var meanA = Cv2.Mean(gray1);
            var meanB = Cv2.Mean(gray2);

            // Example: a mean of 120 against 100 gives an offset of +20 added to every pixel of
            // the second image.
            double offset = meanA.Val0 - meanB.Val0;

            Mat gray2Adj = new Mat();
            // rtype -1 keeps the 8-bit type, so the shifted values saturate at 0 and 255.
            gray2.ConvertTo(gray2Adj, -1, 1, offset);

            // =========================
            // 3. DIFERENCIA + UMBRAL SUAVE
            // =========================
            Mat diffMask = new Mat();
            Cv2.Absdiff(gray1, gray2Adj, diffMask);

            // Only grey differences above 30 survive, which ignores small shading changes.
            Cv2.Threshold(diffMask, diffMask, 30, 255, ThresholdTypes.Binary);

            // 🔥 LIMPIEZA (clave)
            var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(5, 5));
            // Opening removes specks smaller than the 5x5 kernel; the closing that follows fills
            // small gaps in real differences.
            Cv2.MorphologyEx(diffMask, diffMask, MorphTypes.Open, kernel);
            Cv2.MorphologyEx(diffMask, diffMask, MorphTypes.Close, kernel);

            // =========================
            // 4. MÁSCARA RELIEVE
            // =========================
            Mat relieveMask;

            // A supplied mask must be single-channel and match the cropped size for the bitwise
            // steps. Without one, the whole area is used.
            if (mask != null)
                relieveMask = mask.Clone();
            else
                relieveMask = Mat.Ones(diffMask.Size(), MatType.CV_8UC1) * 255;

            // CONTROL DINÁMICO
            Mat fondo = new Mat();
            Mat no255 = new Mat();
            Mat ignorar = new Mat();

            // Each threshold keeps pixels brighter than 8. Their OR keeps any pixel that is not
            // near-black in both images, so only shared near-black background leaves the
            // comparison area.
            Cv2.Threshold(gray1, fondo, 8, 255, ThresholdTypes.Binary);
            Cv2.Threshold(gray2Adj, no255, 8, 255, ThresholdTypes.Binary);

            Cv2.BitwiseOr(fondo, no255, ignorar);
            Cv2.BitwiseAnd(relieveMask, ignorar, relieveMask);

            // =========================
            // 5. FILTRADO FINAL
            // =========================
            Mat final = new Mat();
            Cv2.BitwiseAnd(diffMask, relieveMask, final);

            // DIFERENCIAS CONTINUAS
            int pixelesDif = Cv2.CountNonZero(final);
            // The percentage is changed pixels over area pixels; for example, 300 changed pixels
            // in a 10000-pixel area give 0.03.
            int pixeles = Cv2.CountNonZero(relieveMask);

            // An empty comparison area returns all zeros, so a pair that is near-black everywhere
            // counts as identical.
            if (pixeles == 0)
            {
                diff = final;
                return (0, 0, 0);
            }

            double porcentaje = (double)pixelesDif / pixeles;

            // =========================
            // 6. CONTORNOS → GRANDES / CHICOS
            // =========================
            Cv2.FindContours(final, out Point[][] contornos, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);

            int grandes = 0;
            int chicos = 0;

            foreach (var c in contornos)
            {
                double area = Cv2.ContourArea(c);

                // Example: a blob of area 600 counts as large, 250 counts as small, and 80 is
                // ignored.
                if (area > 500) grandes++;
                else if (area > 100) chicos++;
            }

            diff = final;

            return (porcentaje, grandes, chicos);
        }

        //ANALIZADOR
        public static void Analizar(string test, List<string> refs)
        {
            var test_imgs = ProcesarImagen(test);
            Mat test_gris = test_imgs.maskFinal;
            Mat test_relieve = test_imgs.maskDefectos;
            Mat original = test_imgs.original;
            if (original == null)
                return;

            // Maximum values act as sentinels, so the first reference that loads always becomes
            // the best.
            double mejorPorc = double.MaxValue;
            int mejorGrandes = int.MaxValue;
            int mejorChicos = int.MaxValue;
            Mat mejorDiff = null;
            Mat mejorRef = null;


            foreach (var r in refs)
            {
                var ref_imgs = ProcesarImagen(r);
                Mat ref_original = ref_imgs.original;
                if (ref_original == null)
                    continue;

                // No mask is passed, so the comparison covers the whole overlap minus shared
                // near-black pixels.
                var (porc, grandes, chicos) = CompararPro(original, ref_original, out Mat diff);

                Console.WriteLine($"Ref -> porc: {porc}, grandes: {grandes}, chicos: {chicos}");

                // Fewer large blobs wins first, and the percentage only breaks ties. For example,
                // refs at (1 large, 0.05) and (1 large, 0.03) pick the second, but (0 large, 0.10)
                // beats both.
                bool mejor =
                (grandes < mejorGrandes) ||
                (grandes == mejorGrandes && porc < mejorPorc);

                if (mejor)
                {
                    mejorPorc = porc;
                    mejorGrandes = grandes;
                    mejorChicos = chicos;
                    mejorDiff = diff;
                    mejorRef = ref_original;
                }
            }

            // mejorDiff stays null only when no reference image could be read.
            if (mejorDiff == null)
                return;

            // =========================
            // ✅ NORMALIZAR A 1 CANAL
            // =========================
            if (mejorDiff.Channels() == 3)
                Cv2.CvtColor(mejorDiff, mejorDiff, ColorConversionCodes.BGR2GRAY);

            // =========================
            // ✅ AMPLIFICAR DIFERENCIAS
            // =========================
            Cv2.Normalize(mejorDiff, mejorDiff, 0, 255, NormTypes.MinMax);

            // =========================
            // ✅ LIMPIAR RUIDO
            // =========================
            Cv2.GaussianBlur(mejorDiff, mejorDiff, new Size(5, 5), 0);

            // The blur softens blob edges, and thresholding at 10 then turns that soft margin into
            // extra foreground, slightly widening each blob.
            Cv2.Threshold(mejorDiff, mejorDiff, 10, 255, ThresholdTypes.Binary);

            var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(3, 3));
            // Two dilations with a 3x3 kernel grow each blob by about two pixels per side, merging
            // nearby blobs into one box.
            Cv2.Dilate(mejorDiff, mejorDiff, kernel, iterations: 2);


            // =========================
            // ✅ DIBUJAR SOBRE TEST ORIGINAL
            // =========================
            var mascaraFinal = original.Clone();

            Cv2.FindContours(
                mejorDiff,
                out Point[][] difContours,
                out _,
                RetrievalModes.External,
                ContourApproximationModes.ApproxSimple
            );

            foreach (var c in difContours)
            {
                var area = Cv2.ContourArea(c);

                // Blobs under 20 pixels of area get no box. Each remaining blob gets its bounding
                // rectangle drawn 2 pixels thick in red on the copy.
                if (area < 20) continue;

                var rect = Cv2.BoundingRect(c);

                Cv2.Rectangle(mascaraFinal, rect, Scalar.Red, 2);
            }


            // =========================
            // ✅ ANÁLISIS AUTOMÁTICO
            // =========================

            string colorLetras = DetectarColor(original, test_gris, "LETRAS");
            // The letter colour is read from the test image's colour-area mask, and the body
            // colour is inferred from its inverse.
            string colorPieza = InferirColorPieza(colorLetras, original, test_relieve);

            // OK requires at most 2 large blobs, at most 2% changed pixels and at most 5 small
            // blobs. For example, 1 large, 0.015 and 6 small prints DEFECTO.
            if (!(mejorGrandes <= 2 && mejorPorc <= 0.02) || mejorChicos > 5)
                Console.WriteLine("❌ DEFECTO");
            else
                Console.WriteLine("✅ OK");

            // =========================
            // ✅ MOSTRAR RESULTADOS
            // =========================

            Cv2.ImShow("TEST", original);
            Cv2.ImShow("REF", mejorRef);
            Cv2.ImShow("DIFF", mejorDiff);
            Cv2.ImShow("DEFECTOS", mascaraFinal);

            // WaitKey(0) blocks until a key is pressed in one of the windows, so this needs a
            // desktop session.
            Cv2.WaitKey(0);
        }


        /// <summary>
        /// Finds colour stains by comparing a region with its reference. It first aligns the
        /// reference onto the region with an ORB feature homography. It then removes a uniform
        /// colour cast by matching the means of the Lab a and b channels, and flags pixels whose a
        /// or b difference exceeds 8. roiRef is resized and warped in place, so the caller's Mat
        /// changes.
        /// </summary>
        public static Mat DetectarManchasPintura(
        Mat roiImg,        // ROI ya cortada del canister (o área donde pueden haber manchas)
        Mat roiRef,        // Ref ROI correspondiente (ya cortada)
        bool esOrange = false,
        bool esSilver = false)
        {
            // 1. Asegurar tamaños iguales (por si hay desfase mínimo)
            if (roiImg.Size() != roiRef.Size())
                Cv2.Resize(roiRef, roiRef, roiImg.Size());

            // 2. Convertir a gris
            var grayImg = new Mat();
            var grayRef = new Mat();
            Cv2.CvtColor(roiImg, grayImg, ColorConversionCodes.BGR2GRAY);
            Cv2.CvtColor(roiRef, grayRef, ColorConversionCodes.BGR2GRAY);

            // ── ALINEACIÓN ORB ────────────────────────────
            try
            {
                // Parameters: up to 500 features, scale step 1.2, 8 pyramid levels, edge threshold
                // 31, first level 0, WTA_K 2, Harris scoring, patch size 31 and FAST threshold 20.
                var orb = ORB.Create(500, 1.2f, 8, 31, 0, 2, ORBScoreType.Harris, 31, 20);
                var desImg = new Mat(); var desRef = new Mat();
                orb.DetectAndCompute(grayImg, null, out var kpImg, desImg);
                orb.DetectAndCompute(grayRef, null, out var kpRef, desRef);
                // Alignment is attempted only with more than 10 descriptors in each image, and
                // uses only the 50 closest cross-checked matches, at least 10 of them.
                if (desImg.Rows > 10 && desRef.Rows > 10)
                {
                    var matcher = new BFMatcher(NormTypes.Hamming, crossCheck: true);
                    var matches = matcher.Match(desImg, desRef);
                    var good = matches.OrderBy(m => m.Distance).Take(50).ToArray();
                    if (good.Length >= 10)
                    {
                        // ptsImg holds reference keypoint coordinates and ptsRef holds image
                        // keypoint coordinates. H therefore maps reference coordinates onto the
                        // image frame, which is what warping roiRef needs.
                        var ptsImg = good.Select(m => new Point2d(kpRef[m.TrainIdx].Pt.X, kpRef[m.TrainIdx].Pt.Y)).ToArray();
                        var ptsRef = good.Select(m => new Point2d(kpImg[m.QueryIdx].Pt.X, kpImg[m.QueryIdx].Pt.Y)).ToArray();
                        var H = Cv2.FindHomography(
                            InputArray.Create(ptsImg),
                            InputArray.Create(ptsRef),
                            HomographyMethods.Ransac, 3.0);
                        // RANSAC with a 3-pixel reprojection limit rejects bad matches. Without a
                        // usable H, the reference is compared unaligned.
                        if (H != null && !H.Empty())
                        {
                            Cv2.WarpPerspective(roiRef, roiRef, H, roiImg.Size());
                            Console.WriteLine($"[ALINEAR] OK con {good.Length} matches");
                        }
                    }
                }
            }
            catch (Exception ex) { Console.WriteLine("[ALINEAR] Falló: " + ex.Message); }

            // 3. Convertir a Lab
            Mat labImg = new Mat();
            Mat labRef = new Mat();
            Cv2.CvtColor(roiImg, labImg, ColorConversionCodes.BGR2Lab);
            Cv2.CvtColor(roiRef, labRef, ColorConversionCodes.BGR2Lab);

            // 4. Dividir canales
            Mat[] labImgCh = Cv2.Split(labImg);
            Mat[] labRefCh = Cv2.Split(labRef);

            Mat diffL = new Mat();
            Mat diffA = new Mat();
            Mat diffB = new Mat();

            // ── DIFERENCIA DE LUMINANCIA ─────────────────────
            Cv2.Absdiff(labImgCh[0], labRefCh[0], diffL);

            // ── ALINEAR CANALES A/B por media ───────────────────
            var meanAImg = Cv2.Mean(labImgCh[1]);
            var meanARef = Cv2.Mean(labRefCh[1]);
            var meanBImg = Cv2.Mean(labImgCh[2]);
            var meanBRef = Cv2.Mean(labRefCh[2]);

            var labImgAAlineado = new Mat();
            var labImgBAlineado = new Mat();
            // Shifts the image's a and b channels so their means equal the reference's. For
            // example, an a mean of 130 against 126 subtracts 4 from every pixel, with 8-bit
            // saturation.
            labImgCh[1].ConvertTo(labImgAAlineado, -1, 1, (meanARef.Val0 - meanAImg.Val0));
            labImgCh[2].ConvertTo(labImgBAlineado, -1, 1, (meanBRef.Val0 - meanBImg.Val0));

            Cv2.Absdiff(labImgAAlineado, labRefCh[1], diffA);
            Cv2.Absdiff(labImgBAlineado, labRefCh[2], diffB);

            // 6. Máscara de diferencias de COLOR
            var maskColor = new Mat();
            // Each pixel takes the larger of its a and b deviations, so a stain that shifts only
            // one axis is still caught.
            Cv2.Max(diffA, diffB, maskColor);

            // 7. Blur mínimo para unir pixeles vecinos
            Cv2.GaussianBlur(maskColor, maskColor, new Size(3, 3), 0.3);

            // Umbral BAJO — detecta desde tenues hasta fuertes
            var thresh = new Mat();
            // A threshold of 8 Lab units is low, so faint stains are kept.
            Cv2.Threshold(maskColor, thresh, 8, 255, ThresholdTypes.Binary);

            // 9. Cerrar huecos pequeños
            var kernel5 = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(2, 2));
            Cv2.MorphologyEx(thresh, thresh, MorphTypes.Close, kernel5);

            // 10. Contornos finales
            Cv2.FindContours(thresh, out var contours, out _,
                RetrievalModes.External, ContourApproximationModes.ApproxSimple);

            Mat mascaraPintura = Mat.Zeros(thresh.Size(), MatType.CV_8UC1);

            foreach (var cnt in contours)
            {
                double area = Cv2.ContourArea(cnt);
                // Polygon area of a contour is 0 for single pixels and thin lines, so the minimum
                // of 2 drops them.
                if (area >= 2)
                    Cv2.DrawContours(mascaraPintura, new[] { cnt }, -1, Scalar.White, -1);
            }

            Console.WriteLine($"[MANCHAS COLOR PURO] pixeles:{Cv2.CountNonZero(mascaraPintura)} contornos válidos:{contours.Count(c => Cv2.ContourArea(c) >= 2)}");

            return mascaraPintura;
        }

        // Normalizar imagen para comparaciones justas
        public static Mat NormalizarImagen(Mat img)
        {
            var lab = new Mat();
            Cv2.CvtColor(img, lab, ColorConversionCodes.BGR2Lab);
            var channels = Cv2.Split(lab);

            // CLAHE en L (luminancia)
            var clahe = Cv2.CreateCLAHE(2.0, new Size(8, 8));
            clahe.Apply(channels[0], channels[0]);

            // Ecualizar A
            Cv2.Normalize(channels[1], channels[1], 0, 255, NormTypes.MinMax);

            // Ecualizar B
            Cv2.Normalize(channels[2], channels[2], 0, 255, NormTypes.MinMax);

            var result = new Mat();
            Cv2.Merge(channels, result);

            var bgr = new Mat();
            Cv2.CvtColor(result, bgr, ColorConversionCodes.Lab2BGR);

            return bgr;
        }

        /// <summary>
        /// Returns null on missing inputs or when the mask has fewer than 20 set pixels. Otherwise
        /// it returns the masked mean of L, a and b in 8-bit Lab units.
        /// </summary>
        public static Scalar? CalcularPromedioLab(Mat roi, Mat mask)
        {
            if (roi == null || roi.Empty() || mask == null || mask.Empty())
                return null;

            if (Cv2.CountNonZero(mask) < 20)
                return null;

            using (var lab = new Mat())
            {
                Cv2.CvtColor(roi, lab, ColorConversionCodes.BGR2Lab);
                return Cv2.Mean(lab, mask);
            }
        }

        /// <summary>
        /// Euclidean distance in 8-bit Lab units. Example: (100, 130, 120) against (103, 126, 120)
        /// gives sqrt(9 + 16 + 0) = 5.
        /// </summary>
        public static double CalcularDistanciaLab(Scalar a, Scalar b)
        {
            double dl = a.Val0 - b.Val0;
            double da = a.Val1 - b.Val1;
            double db = a.Val2 - b.Val2;
            return Math.Sqrt(dl * dl + da * da + db * db);
        }

        // Defectos por anomalía sin referencia previa.
        // Busca pintura fuera de lugar usando contraste local y cromaticidad; no compara contra un canister bueno.
        public static Mat DetectarDefectosColorSinReferencia(Mat roi, Mat maskAnalisis, string colorEsperado = "")
        {
            if (roi == null || roi.Empty())
                return new Mat();

            // The caller's mask is cloned, so disposing it in the finally block leaves the
            // caller's Mat intact.
            var analysis = (maskAnalisis != null && !maskAnalisis.Empty()) ? maskAnalisis.Clone() : new Mat(roi.Size(), MatType.CV_8UC1, Scalar.All(255));
            int analysisPx = Cv2.CountNonZero(analysis);
            if (analysisPx < 80)
            {
                analysis.Dispose();
                return Mat.Zeros(roi.Size(), MatType.CV_8UC1);
            }

            using (var lab = new Mat())
            {
                Cv2.CvtColor(roi, lab, ColorConversionCodes.BGR2Lab);
                var channels = Cv2.Split(lab);

                var diffA = new Mat();
                var diffB = new Mat();
                var cromaticidad = new Mat();
                var lSuave = new Mat();
                var residualL = new Mat();
                var maskCroma = new Mat();
                var maskL = new Mat();
                var finalMask = new Mat();

                try
                {
                    // Desviación cromática (A/B) respecto al tono medio de la zona analizada.
                    var meanA = Cv2.Mean(channels[1], analysis);
                    var meanB = Cv2.Mean(channels[2], analysis);

                    // Example: with a mean a of 128, a pixel at 150 deviates by 22. That passes
                    // the dark tolerance of 18 but not the default 24.
                    Cv2.Absdiff(channels[1], new Scalar(meanA.Val0), diffA);
                    Cv2.Absdiff(channels[2], new Scalar(meanB.Val0), diffB);
                    Cv2.Max(diffA, diffB, cromaticidad);
                    // Pixels outside the analysed area are zeroed so they can never be flagged.
                    cromaticidad.SetTo(Scalar.All(0), ~analysis);

                    // En negros/grises oscuros el ruido cromático es bajo; tolerancia más estricta.
                    double abTol = EsColorOscuro(colorEsperado) ? 18 : 24;
                    Cv2.Threshold(cromaticidad, maskCroma, abTol, 255, ThresholdTypes.Binary);

                    // Desviación de luminancia sobre fondo difuminado.
                    Cv2.GaussianBlur(channels[0], lSuave, new Size(0, 0), 15);
                    // Sigma 15 blurs away lettering-sized detail, so the residual measures local
                    // bumps and stains in lightness.
                    Cv2.Absdiff(channels[0], lSuave, residualL);
                    residualL.SetTo(Scalar.All(0), ~analysis);

                    double lTol = EsColorOscuro(colorEsperado) ? 16 : 22;
                    Cv2.Threshold(residualL, maskL, lTol, 255, ThresholdTypes.Binary);

                    // Se acepta como mancha tanto la desviación de color como la de luminancia.
                    finalMask = maskCroma | maskL;

                    // Limpieza: conserva manchas visibles, pero no alerta por pixeles sueltos.
                    using (var kernelOpen = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(3, 3)))
                    using (var kernelClose = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(7, 7)))
                    {
                        // Opening with a 3x3 kernel drops isolated pixels; closing with a 7x7
                        // kernel then joins nearby fragments of one stain.
                        Cv2.MorphologyEx(finalMask, finalMask, MorphTypes.Open, kernelOpen);
                        Cv2.MorphologyEx(finalMask, finalMask, MorphTypes.Close, kernelClose);
                    }

                    Cv2.FindContours(finalMask, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
                    Mat output = Mat.Zeros(finalMask.Size(), MatType.CV_8UC1);

                    foreach (var c in contours)
                    {
                        double area = Cv2.ContourArea(c);
                        if (area >= 80)
                            Cv2.DrawContours(output, new[] { c }, -1, Scalar.White, -1);
                    }

                    Console.WriteLine($"[DEFECTO SIN REF] color:{colorEsperado} ab:{abTol} relieve:{lTol} pixeles:{Cv2.CountNonZero(output)} contornos:{contours.Count(c => Cv2.ContourArea(c) >= 80)}");

                    // Only output escapes; the finally block disposes every intermediate, on both
                    // return and exception.
                    return output;
                }
                finally
                {
                    foreach (var ch in channels)
                        ch?.Dispose();
                    diffA.Dispose(); diffB.Dispose(); cromaticidad.Dispose();
                    lSuave.Dispose(); residualL.Dispose();
                    maskCroma.Dispose(); maskL.Dispose();
                    finalMask.Dispose(); analysis.Dispose();
                }
            }
        }

        /// <summary>
        /// Case-insensitive; a null or unknown name returns false.
        /// </summary>
        private static bool EsColorOscuro(string color)
        {
            return string.Equals(color, "BLACK_MATE", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(color, "PIANO_BLACK", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Comparisons here are case-sensitive. Any letter colour other than "SILVER" yields
        /// BLACK_MATE. For SILVER letters, the masked pixels are split into bright near-grey (V of
        /// at least 155, red within 20 of green and of blue) and mid-dark (V 40..154), and the
        /// larger group decides. Pixels darker than 40, or bright but tinted, count for neither
        /// group.
        /// </summary>
        public static string InferirColorPieza(string colorLetras, Mat roi, Mat mask)
        {
            // ORANGE, PIANO_BLACK o BLACK_MATE → siempre BLACK_MATE
            if (colorLetras == "ORANGE" || colorLetras == "PIANO_BLACK" || colorLetras == "BLACK_MATE")
                return "BLACK_MATE";

            // SILVER puede ser BLACK_MATE o SILVER, medir con píxeles al descartar esos
            if (colorLetras == "SILVER")
            {
                int totalPixels = Cv2.CountNonZero(mask);

                // Under 50 mask pixels there is too little body to measure, so the default
                // BLACK_MATE is returned.
                if (totalPixels < 50)
                    return "BLACK_MATE";

                using (var hsv = new Mat())
                {
                    Cv2.CvtColor(roi, hsv, ColorConversionCodes.BGR2HSV);

                    var hsvPixels = new List<Vec3b>();
                    var bgrPixels = new List<Vec3b>();

                    for (int i = 0; i < hsv.Rows; i++)
                        for (int j = 0; j < hsv.Cols; j++)
                            if (mask.At<byte>(i, j) > 0)
                            {
                                hsvPixels.Add(hsv.At<Vec3b>(i, j));
                                bgrPixels.Add(roi.At<Vec3b>(i, j));
                            }

                    if (hsvPixels.Count == 0)
                        return "BLACK_MATE";

                    int blackCnt = 0;
                    int silverCnt = 0;

                    for (int idx = 0; idx < hsvPixels.Count; idx++)
                    {
                        byte v = hsvPixels[idx].Item2;
                        byte b = bgrPixels[idx].Item0;
                        byte g = bgrPixels[idx].Item1;
                        byte r = bgrPixels[idx].Item2;
                        bool grayBgr = Math.Abs(r - g) < 20 && Math.Abs(r - b) < 20;

                        if (v >= 155 && grayBgr)
                            silverCnt++;
                        else if (v >= 40 && v < 155)
                            blackCnt++;
                    }

                    double total = silverCnt + blackCnt;
                    // Example: 300 silver and 200 mid-dark pixels give 60% against 40%, so SILVER.
                    // Fewer than 50 counted pixels in total fall back to BLACK_MATE.
                    if (total < 50)
                        return "BLACK_MATE";

                    double silverPorc = (double)silverCnt / total;
                    double blackPorc = (double)blackCnt / total;

                    Console.WriteLine($"[PIEZA COLOR] silver:{silverPorc:P1} mate:{blackPorc:P1}");

                    if (silverPorc > blackPorc)
                    {
                        Console.WriteLine("[PIEZA] → SILVER");
                        return "SILVER";
                    }
                    else
                    {
                        Console.WriteLine("[PIEZA] → BLACK_MATE");
                        return "BLACK_MATE";
                    }
                }
            }

            return "BLACK_MATE";
        }
        /// <summary>
        /// mask must be a single-channel 8-bit image the size of roi, and roi an 8-bit BGR image.
        /// Each masked pixel falls into the first bucket whose test it passes. Background pixels
        /// are excluded from the vote, and mostly-background regions return BLACK_MATE. Otherwise,
        /// in order: esPieza gives a plain silver or black decision, then ORANGE, then the
        /// PIANO_BLACK signature, the SILVER signature, BLACK_MATE, and finally a brightness
        /// fallback.
        /// </summary>
        public static string DetectarColor(Mat roi, Mat mask, string nombre = "", bool esPieza = false)
        {
            int totalMaskPixels = Cv2.CountNonZero(mask);
            if (totalMaskPixels < 50)
            {
                Console.WriteLine($"[{nombre}] ❌ MUY POCOS PIXELES: {totalMaskPixels}");
                return "NO DETECTADO";
            }

            // ── HSV (conversión BGR→HSV de una sola vez) ──────────────
            var hsv = new Mat();
            Cv2.CvtColor(roi, hsv, ColorConversionCodes.BGR2HSV);

            // Recolectar píxeles HSV + BGR de la máscara
            // Nota: roi llega como BGR
            var hsvPixels = new List<Vec3b>();
            var bgrPixels = new List<Vec3b>();

            for (int i = 0; i < hsv.Rows; i++)
                for (int j = 0; j < hsv.Cols; j++)
                    if (mask.At<byte>(i, j) > 0)
                    {
                        hsvPixels.Add(hsv.At<Vec3b>(i, j));
                        bgrPixels.Add(roi.At<Vec3b>(i, j));  // ya es BGR, no hay que reordenar
                    }

            if (hsvPixels.Count == 0) return "NO DETECTADO";

            Console.WriteLine($"\n====== DEBUG COLOR [{nombre}] ======");
            Console.WriteLine($"PIXELS TOTAL: {hsvPixels.Count}");

            int cntFondo = 0;
            int cntOrange = 0;
            int cntPiano = 0;
            int cntPianoReflejo = 0;
            int cntBlackMate = 0;
            int cntSilver = 0;
            int cntBlackMateShadow = 0;

            for (int idx = 0; idx < hsvPixels.Count; idx++)
            {
                byte h = hsvPixels[idx].Item0;
                byte s = hsvPixels[idx].Item1;
                byte v = hsvPixels[idx].Item2;

                byte b = bgrPixels[idx].Item0;
                byte g = bgrPixels[idx].Item1;
                byte r = bgrPixels[idx].Item2;

                // All three channels within 15 of each other means a near-neutral grey pixel.
                bool grayBgr = Math.Abs(r - g) < 15 && Math.Abs(r - b) < 15 && Math.Abs(g - b) < 15;

                // SOMBRA NEGRA: debajo del letrero/relieve aparece negro grisáceo.
                bool blackMateShadow = grayBgr && (
                    (r >= 85 && r <= 150 && g >= 90 && g <= 155 && b >= 90 && b <= 160) ||
                    (r >= 80 && r <= 140 && g >= 85 && g <= 145 && b >= 85 && b <= 150));

                // Negro con tono raro/negro verdoso (por sombra o reflejo verde)
                // Común en canister 222615, 221814.
                bool blackMateGreenish = grayBgr && v >= 20 && v < 55 && s < 45 && r >= 20 && g >= 20 && b >= 20;

                // Order matters here, because a pixel lands only in the first bucket whose test
                // passes.
                if (v < 20)
                {
                    cntFondo++;
                }
                else if (h >= 0 && h <= 20 && s > 80 && r > b + 50 && r > g + 20)
                {
                    cntOrange++;
                }
                else
                {
                    bool grayBgrWide = Math.Abs(r - g) < 24 && Math.Abs(g - b) < 24 && Math.Abs(r - b) < 24;

                    // Every pixel that passes the silver test below (V of at least 130, S under
                    // 35, channels within 15) also passes this looser test when V is at least 145.
                    // cntSilver therefore only receives pixels with V from 130 to 144.
                    if (v >= 145 && s < 45 && grayBgrWide)
                    {
                        // Reflejo brillante muy claro
                        cntPianoReflejo++;
                    }
                    else if (v >= 130 && s < 35 && grayBgr)
                    {
                        // Reflejo plateado/brillante claro
                        cntSilver++;
                    }
                    else if (blackMateGreenish)
                    {
                        // Negro verdoso (por sombra / reflejo verde bajo el texto)
                        // Se evalúa antes que los negros medios para que entre en el bucket correcto.
                        cntBlackMateShadow++;
                    }
                    else if (v >= 20 && v < 55 && s < 60)
                    {
                        // Negros medios/sombras con textura
                        cntPiano++;
                    }
                    else
                    {
                        // Pixels with V 40..54 and low saturation were already taken by the branch
                        // above. This extended-black test thus in practice catches grey pixels
                        // with V 55..129 and S under 25, counting them as background. cntBlackMate
                        // is left with saturation 25..49, tinted pixels, or the shadow ranges.
                        bool negroAmpliado = s < 25 && v >= 40 && v <= 129 && grayBgr;
                        if (negroAmpliado)
                        {
                            cntFondo++;
                        }
                        else if ((v >= 55 && v < 130 && s < 50) || blackMateShadow)
                        {
                            // NEGRO SÓLIDO: brillo medio-bajo, poco saturado.
                            // blackMateShadow también entra: es brillo medio-bajo y gris.
                            cntBlackMate++;
                        }
                    }
                }
            }

            // FONDO: solo se excluye de la decisión entre colores, NO se vota por él.
            int cntSinFondo = hsvPixels.Count - cntFondo;
            // Fewer than 50 non-background pixels leave too little to vote on.
            if (cntSinFondo < 50)
            {
                Console.WriteLine($"[{nombre}] ❌ MUY POCOS PIXELES SIN FONDO");
                return "NO DETECTADO";
            }

            double porcFondo = (double)cntFondo / (double)hsvPixels.Count;
            Console.WriteLine($"fondo:{porcFondo:P1} sinFondo:{cntSinFondo}");

            // Solo se considera fondo negro si prácticamente todo el ROI es fondo negro.
            if (porcFondo > 0.70)
            {
                // Example: 800 background pixels out of 1000 give 80%, above 70%, so BLACK_MATE is
                // returned.
                Console.WriteLine("⚫ BLACK MATE (por descarte — casi todo es fondo)");
                return "BLACK_MATE";
            }

            // Votación SOLO entre colores reales (fondo excluido).
            double porcO = (double)cntOrange / (double)cntSinFondo;
            double porcPO = (double)cntPiano / (double)cntSinFondo;
            double porcPR = (double)cntPianoReflejo / (double)cntSinFondo;
            double porcS = (double)cntSilver / (double)cntSinFondo;
            // Shadow pixels are merged into the black-mate share.
            double porcBM = (double)(cntBlackMate + cntBlackMateShadow) / (double)cntSinFondo;

            // These means cover every masked pixel, background included, so valPromedio reflects
            // the whole region.
            double meanR = bgrPixels.Average(p => p.Item2);
            double meanG = bgrPixels.Average(p => p.Item1);
            double meanB = bgrPixels.Average(p => p.Item0);
            double huePromedio = hsvPixels.Average(p => p.Item0);
            double satPromedio = hsvPixels.Average(p => p.Item1);
            double valPromedio = hsvPixels.Average(p => p.Item2);

            Console.WriteLine($"fondo:{cntFondo}({(double)cntFondo / hsvPixels.Count:P1}) sinFondo:{cntSinFondo}");
            Console.WriteLine($"orange:{porcO:P1} pianoOsc:{porcPO:P1} pianoRefl:{porcPR:P1} silver:{porcS:P1} blackMate:{porcBM:P1}");
            Console.WriteLine($"cntMate:{cntBlackMate} cntMateShadow:{cntBlackMateShadow} cntPiano:{cntPiano} cntSilver:{cntSilver} cntOrange:{cntOrange}");
            Console.WriteLine($"meanBGR:({meanB:F1},{meanG:F1},{meanR:F1}) meanHSV:({huePromedio:F1},{satPromedio:F1},{valPromedio:F1})");

            // For a body region only silver against black is decided: more than 30% silver pixels
            // means SILVER.
            if (esPieza)
            {
                if (porcS > 0.30)
                {
                    Console.WriteLine("⚪ SILVER pieza");
                    return "SILVER";
                }
                else
                {
                    Console.WriteLine("⚫ BLACK_MATE pieza");
                    return "BLACK_MATE";
                }
            }

            // ORANGE: naranja limpio gana si hay pixeles relevantes.
            if (porcO > 0.080)
            {
                Console.WriteLine($"🟠 ORANGE");
                return "ORANGE";
            }

            // PIANO BLACK: superficie oscura con negros medios y algo de reflejo.
            double pianoFirma = porcPO + porcPR + (porcS * 0.35);
            bool firmaPiano = valPromedio < 95 && (
                (porcPO > 0.10 && porcPR > 0.04) ||
                (porcPO > 0.14 && porcS > 0.10 && valPromedio < 85) ||
                (porcPO > 0.12 && pianoFirma > 0.26 && porcBM < 0.72) ||
                (porcPO > 0.16 && valPromedio < 80 && porcBM < 0.60));

            if (firmaPiano)
            {
                Console.WriteLine($"⚫ PIANO BLACK (oscuros:{porcPO:P1} refl:{porcPR:P1} silver:{porcS:P1} firma:{pianoFirma:P1} mate:{porcBM:P1} meanV:{valPromedio:F1})");
                return "PIANO_BLACK";
            }

            // SILVER: superficie clara/reflectiva y casi neutra, sin negros medios.
            double silverFirma = porcS + porcPR;
            // Silver needs a bright mean V above 135 and almost no mid-dark pixels, plus one of
            // four share patterns for silver and reflection.
            bool firmaSilver = valPromedio > 135 && porcPO < 0.05 && (
                porcS > 0.25 ||
                (porcPR > 0.45 && porcBM < 0.45) ||
                (silverFirma > 0.55 && porcBM < 0.60) ||
                (porcPR > 0.60 && satPromedio < 24));

            if (firmaSilver)
            {
                Console.WriteLine($"⚪ SILVER (silver:{porcS:P1} refl:{porcPR:P1} firma:{silverFirma:P1} mate:{porcBM:P1} meanV:{valPromedio:F1})");
                return "SILVER";
            }

            // BLACK MATE: negro sólido poco saturado.
            if (porcBM > 0.150)
            {
                Console.WriteLine($"⚫ BLACK MATE (mate:{porcBM:P1})");
                return "BLACK_MATE";
            }

            // Fallback: clasificacion HSV simple segun meanV
            double vMeanHsv2 = hsvPixels.Average(p => p.Item2);
            Console.WriteLine($"[FALLBACK] vMean:{vMeanHsv2:F1}");

            if (vMeanHsv2 > 180) return "SILVER";
            if (vMeanHsv2 > 80) return "BLACK_MATE";
            return "PIANO_BLACK";
        }
    }
}
