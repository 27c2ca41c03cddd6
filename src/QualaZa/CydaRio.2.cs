/*
 * Classifies the finish colour of lettering and parts from masked pixels, and compares a test
 * image against reference images to find defects, using OpenCvSharp. ProcesarImagen and
 * ProcesarImagenMat load or copy an image and build a colour mask, or a mask from rectangles, plus
 * its inverse. CompararPro turns two images into a fraction of differing pixels and counts of
 * large and small blobs. Analizar picks the reference with the fewest large blobs, classifies the
 * letters with DetectarColor and the part with InferirColorPieza, prints a verdict and opens
 * windows. DetectarManchasPintura and DetectarDefectosColorSinReferencia build defect masks in
 * Lab, with and without an aligned reference.
 */
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QualaZa
{
    /// <summary>
    /// All methods are static and take or return OpenCV Mats, so callers own and dispose what they
    /// get back unless a method disposes it itself.
    /// </summary>
    public class CydaRio
    {
        private static bool _alineacionOrbDeshabilitada = false;
        /// <summary>
        /// Runs DetectarColor on each rectangle with an all-valid mask and returns the label that
        /// most rectangles vote for, then may switch a BLACK_MATE win to PIANO_BLACK. It returns
        /// "NO DETECTADO" for a null or empty list or when every rectangle clips to nothing.
        /// Because DetectarColor can itself return "NO DETECTADO", that label can also collect
        /// votes and win.
        /// </summary>
        public static string DetectarColorSubRois(Mat roi, List<Rect> subRois, string colorEsperado = "")
        {
            if (subRois == null || subRois.Count == 0)
                return "NO DETECTADO";

            var votos = new Dictionary<string, int>();
            int totalValidos = 0;

            foreach (var subRect in subRois)
            {
                // Clips the rectangle to the image: with roi 100 columns wide, X=90 and Width=20
                // give width min(20, 10)=10, covering columns 90 to 99. A rectangle starting at or
                // past the right or bottom edge gets a width or height of zero or less and is
                // skipped.
                Rect rectReal = new Rect(
                    Math.Max(0, subRect.X),
                    Math.Max(0, subRect.Y),
                    Math.Min(subRect.Width, roi.Cols - subRect.X),
                    Math.Min(subRect.Height, roi.Rows - subRect.Y)
                );

                if (rectReal.Width <= 0 || rectReal.Height <= 0) continue;

                // The sub-Mat is a view into roi's pixels, and the mask is filled with 255, so
                // DetectarColor counts every pixel of the rectangle.
                using (Mat subRoi = new Mat(roi, rectReal))
                using (Mat noBorder = new Mat(subRoi.Size(), MatType.CV_8UC1, Scalar.All(255)))  // solo todo válido
                {
                    var maskSub = noBorder;

                    totalValidos++;

                    // The log tag uses the number of distinct labels seen so far, not the
                    // rectangle's position, so several rectangles can print the same tag.
                    string res = DetectarColor(subRoi, maskSub, $"SUB_{votos.Count}", false);

                    if (!votos.ContainsKey(res))
                        votos[res] = 0;

                    votos[res]++;
                }
            }

            // Only reached empty when every rectangle was skipped by clipping.
            if (votos.Count == 0)
                return "NO DETECTADO";

            int votosBlack = votos.ContainsKey("BLACK_MATE") ? votos["BLACK_MATE"] : 0;
            int votosPiano = votos.ContainsKey("PIANO_BLACK") ? votos["PIANO_BLACK"] : 0;
            int votosSilver = votos.ContainsKey("SILVER") ? votos["SILVER"] : 0;
            int votosOrange = votos.ContainsKey("ORANGE") ? votos["ORANGE"] : 0;

            string ganador = "NO DETECTADO";
            int maxV = 0;
            // The comparison is strict, so on a tie the label enumerated first keeps the win.
            foreach (var kv in votos)
            {
                Console.WriteLine($"[SUB-ROI VOTOS] {kv.Key}: {kv.Value}");
                if (kv.Value > maxV) { maxV = kv.Value; ganador = kv.Key; }
            }

            // Promotes BLACK_MATE when piano votes are close behind and beat silver and orange: BM
            // 5, PB 3, SIL 1, OR 0 passes (5 ≤ 3+2, 3 > 1, 3 > 0), while BM 6 with the same others
            // stays BLACK_MATE.
            if (ganador == "BLACK_MATE" && votosPiano >= 3 && votosBlack <= votosPiano + 2 && votosPiano > votosSilver && votosPiano > votosOrange)
            {
                Console.WriteLine($"[SUB-ROI AJUSTE] Promoviendo a PIANO_BLACK por firma mixta. BM:{votosBlack} PB:{votosPiano} SIL:{votosSilver} OR:{votosOrange} validos:{totalValidos}");
                ganador = "PIANO_BLACK";
                maxV = votosPiano;
            }

            // When the caller expects PIANO_BLACK and no rectangle voted silver or orange, any
            // BLACK_MATE win becomes PIANO_BLACK, even with zero piano votes; maxV then keeps the
            // larger count for the log.
            if (ganador == "BLACK_MATE" && string.Equals(colorEsperado, "PIANO_BLACK", StringComparison.OrdinalIgnoreCase) && votosOrange == 0 && votosSilver == 0)
            {
                Console.WriteLine($"[SUB-ROI AJUSTE] Manteniendo PIANO_BLACK por esperado. BM:{votosBlack} PB:{votosPiano} validos:{totalValidos}");
                ganador = "PIANO_BLACK";
                maxV = Math.Max(maxV, votosPiano);
            }

            // The denominator counts all rectangles passed in, including ones skipped by clipping.
            Console.WriteLine($"[SUB-ROI GANADOR] {ganador} ({maxV}/{subRois.Count})");

            return ganador;
        }
        /// <summary>
        /// Returns three nulls for a null or empty image; otherwise works on a clone, so the
        /// caller's Mat is never the roi returned.
        /// </summary>
        public static (Mat, Mat, Mat) ProcesarImagenMat(Mat img, List<Rect> subRois = null)
        {
            if (img == null || img.Empty())
                return (null, null, null);

            return ProcesarMat(img.Clone(), subRois);
        }

        /// <summary>
        /// ImRead in Color mode yields a 3-channel BGR image, or an empty Mat when the file can't
        /// be read, which maps to three nulls.
        /// </summary>
        public static (Mat, Mat, Mat) ProcesarImagen(string path, List<Rect> subRois = null)
        {
            Mat img = Cv2.ImRead(path, ImreadModes.Color);

            if (img.Empty())
                return (null, null, null);

            return ProcesarMat(img.Clone(), subRois);
        }

        /// <summary>
        /// Returns the mask, its inverse and the same roi Mat it was given. With rectangles the
        /// mask is their filled union; without, it is built from colour thresholds and cleaned of
        /// small regions.
        /// </summary>
        private static (Mat, Mat, Mat) ProcesarMat(Mat roi, List<Rect> subRois = null)
        {
            Mat mask;

            if (subRois != null && subRois.Count > 0)
            {
                // Starts from an all-zero single-channel mask the size of the image, so only the
                // drawn rectangles become valid.
                mask = new Mat(roi.Size(), MatType.CV_8UC1, Scalar.All(0));

                foreach (var subRect in subRois)
                {
                    Rect rectReal = new Rect(
                        Math.Max(0, subRect.X),
                        Math.Max(0, subRect.Y),
                        Math.Min(subRect.Width, roi.Cols - subRect.X),
                        Math.Min(subRect.Height, roi.Rows - subRect.Y)
                    );

                    // Uses the same clipping as DetectarColorSubRois; thickness -1 fills the
                    // rectangle instead of outlining it.
                    if (rectReal.Width > 0 && rectReal.Height > 0)
                        Cv2.Rectangle(mask, rectReal, Scalar.White, -1);
                }
            }
            else
            {
                Mat hsv = new Mat();
                Cv2.CvtColor(roi, hsv, ColorConversionCodes.BGR2HSV);

                // OpenCV stores 8-bit hue as 0 to 180 and saturation and value as 0 to 255. Orange
                // is hue 0 to 20 with S at least 40 and V at least 100; the two silver ranges are
                // low saturation with overlapping brightness bands; black is V and S up to 80.
                Mat maskOrange = hsv.InRange(new Scalar(0, 40, 100), new Scalar(20, 255, 255));
                Mat maskSilver = hsv.InRange(new Scalar(0, 0, 180), new Scalar(180, 50, 255));
                Mat maskSilverShadow = hsv.InRange(new Scalar(0, 0, 60), new Scalar(180, 50, 200));
                Mat maskBlack = hsv.InRange(new Scalar(0, 0, 0), new Scalar(180, 80, 80));

                // The four 0/255 masks are combined with OR, so a pixel in any range is kept.
                mask = maskOrange | maskSilver | maskSilverShadow | maskBlack;

                Mat kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(5, 5));
                // A 5×5 close fills small gaps inside regions, then a 5×5 open removes specks
                // smaller than the kernel.
                mask = mask.MorphologyEx(MorphTypes.Close, kernel);
                mask = mask.MorphologyEx(MorphTypes.Open, kernel);

                // Only outer contours are found, and redrawing them filled below also fills any
                // holes inside a region.
                Cv2.FindContours(mask, out var cnts, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);

                Mat filtered = Mat.Zeros(mask.Size(), MatType.CV_8UC1);

                foreach (var c in cnts)
                    if (Cv2.ContourArea(c) > 200)
                        Cv2.DrawContours(filtered, new Point[][] { c }, -1, Scalar.White, -1);

                mask = filtered;
            }

            // Inverts 0 and 255, giving the region outside the detected colours, which Analizar
            // uses for the part colour.
            Mat invMask = ~mask;

            return (mask, invMask, roi);
        }

        /// <summary>
        /// Compares the top-left area the two images share, without alignment, and returns the
        /// fraction of valid pixels that differ plus counts of blobs above 500 area (grandes) and
        /// from 101 to 500 (chicos). The binary difference is returned through diff, also when no
        /// pixel is valid.
        /// </summary>
        public static (double porc, int grandes, int chicos) CompararPro(
            Mat a, Mat b, out Mat diff, Mat mask = null)
        {
            // ================================
            // 🔹 1. NORMALIZAR TAMAÑO
            // ================================
            int altura = Math.Min(a.Rows, b.Rows);
            // Crops both to the common size: 640×480 and 630×490 compare a 630×480 area anchored
            // at the top-left corner.
            int ancho = Math.Min(a.Cols, b.Cols);

            // These are views that share pixels with a and b.
            Mat roiA = new Mat(a, new Rect(0, 0, ancho, altura));
            Mat roiB = new Mat(b, new Rect(0, 0, ancho, altura));

            // ================================
            // 🔹 2. PASAR A GRAYSCALE
            // ================================
            Mat aGray = new Mat();
            Mat bGray = new Mat();

            // Only 3-channel input is converted; any other channel count is cloned unchanged.
            if (roiA.Channels() == 3)
                Cv2.CvtColor(roiA, aGray, ColorConversionCodes.BGR2GRAY);
            else
                aGray = roiA.Clone();

            if (roiB.Channels() == 3)
                Cv2.CvtColor(roiB, bGray, ColorConversionCodes.BGR2GRAY);
            else
                bGray = roiB.Clone();

            // ================================
            // 🔹 3. BLUR (ANTI-SHADOW)
            // ================================
            Cv2.GaussianBlur(aGray, aGray, new Size(5, 5), 1.0, 0, BorderTypes.Default);
            // The 5×5 blur with sigma 1 softens edge noise and small misregistration before
            // subtracting.
            Cv2.GaussianBlur(bGray, bGray, new Size(5, 5), 1.0, 0, BorderTypes.Default);

            // ================================
            // 🔹 4. COMPENSAR ILUMINACIÓN
            // ================================
            Scalar meanA = Cv2.Mean(aGray);
            // Only the first component is used, since the images are single-channel gray by now.
            Scalar meanB = Cv2.Mean(bGray);

            double brilloDiff = meanA.Val0 - meanB.Val0;

            Mat bAdj = new Mat();
            // Alpha 1 and beta brilloDiff shift every pixel of B so its mean matches A; with meanA
            // 120 and meanB 100, 20 is added and a pixel of 245 saturates at 255.
            bGray.ConvertTo(bAdj, -1, 1, brilloDiff);

            // ================================
            // 🔹 5. DIFERENCIA ROBUSTA
            // ================================
            Mat diffAbs = new Mat();
            // Differences above 30 gray levels become 255 and the rest 0.
            Cv2.Absdiff(aGray, bAdj, diffAbs);

            Cv2.Threshold(diffAbs, diffAbs, 30, 255, ThresholdTypes.Binary);

            // limpieza
            Mat kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(5, 5));
            // Open then close with 5×5: removes isolated difference specks, then joins nearby
            // fragments.
            Cv2.MorphologyEx(diffAbs, diffAbs, MorphTypes.Open, kernel);
            Cv2.MorphologyEx(diffAbs, diffAbs, MorphTypes.Close, kernel);

            // ================================
            // 🔹 6. MÁSCARA FINAL
            // ================================
            Mat finalMask;
            // A supplied mask is cloned so the caller's Mat is not changed; it must be
            // single-channel 8-bit and the cropped size. Without one, every pixel starts valid
            // (1×255).
            if (mask != null)
                finalMask = mask.Clone();
            else
                finalMask = (Mat.Ones(diffAbs.Size(), MatType.CV_8UC1) * 255);

            // ================================
            // 🔥 7. FILTRO REAL: DIFERENCIA (VALIDADO)
            // ================================

            Mat panoA = new Mat();
            Mat panoB = new Mat();

            // Pixels brighter than 8 in either image are valid; a pixel at 5 in A and 7 in
            // adjusted B is left out of both the count and the total.
            Cv2.Threshold(aGray, panoA, 8, 255, ThresholdTypes.Binary);
            Cv2.Threshold(bAdj, panoB, 8, 255, ThresholdTypes.Binary);

            Mat panoOr = new Mat();
            Cv2.BitwiseOr(panoA, panoB, panoOr);

            // 🔥 validar la diferencia dentro del panografo
            Cv2.BitwiseAnd(finalMask, panoOr, finalMask);

            // 🔹 APLICAR MÁSCARA
            Mat diffFinal = new Mat();
            // Keeps only differences that fall inside the valid area.
            Cv2.BitwiseAnd(diffAbs, finalMask, diffFinal);

            // ================================
            // 🔹 8. MÉTRICAS
            // ================================
            int pixelesDif = Cv2.CountNonZero(diffFinal);
            // The total is the valid area, so porc is relative to it and not to the whole image.
            int pixelesTotales = Cv2.CountNonZero(finalMask);

            // With no valid pixel there is nothing to divide by, so zeros are returned along with
            // the empty difference.
            if (pixelesTotales == 0)
            {
                diff = diffFinal;
                return (0, 0, 0);
            }

            // A fraction from 0 to 1, not a percentage: 1200 differing of 60000 valid gives 0.02,
            // the limit Analizar accepts.
            double porc = (double)pixelesDif / pixelesTotales;

            // ================================
            // 🔹 9. DEFECTOS GRANDES / CHICOS
            // ================================
            Cv2.FindContours(diffFinal, out var cnts, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);

            // Blobs with area 100 or less are counted in neither category.
            int grandes = 0;
            int chicos = 0;

            foreach (var c in cnts)
            {
                double A = Cv2.ContourArea(c);

                if (A > 500)
                    grandes++;
                else if (A > 100)
                    chicos++;
            }

            // ================================
            // 🔹 SALIDA
            // ================================
            diff = diffFinal;

            // porc, grandes and chicos are returned, and diff holds the mask they were measured
            // on.
            return (porc, grandes, chicos);
        }


        /// <summary>
        /// Loads the test and each reference, keeps the best comparison, marks defects on a copy of
        /// the test image, classifies colours, prints OK or DEFECTO and shows four windows. It
        /// returns early when the test image can't be read or no reference can be read.
        /// </summary>
        public static void Analizar(string test, List<string> refs)
        {
            // proceso imágenes
            var (maskTest, invMaskTest, roiTest) = ProcesarImagen(test);
            // roiTest is null only when the test file failed to load.
            if (roiTest == null) return;

            // genero máscaras y resultados
            Mat bestDiff = null, bestRef = null;

            // The maximum values make the first readable reference win the first comparison.
            double best = double.MaxValue;
            int bestGrandes = int.MaxValue;
            int bestChicos = int.MaxValue;

            foreach (var r in refs)
            {
                var (_, _, roiRef) = ProcesarImagen(r);
                if (roiRef == null) continue;

                // No mask is given, so the whole shared area brighter than 8 counts.
                var (porc, grandes, chicos) = CompararPro(roiTest, roiRef, out Mat diff);

                Console.WriteLine($"Ref -> porc: {porc}, grandes: {grandes}, chicos: {chicos}");

                // Quedarse con la referencia más parecida: menos defectos grandes, o mismos grandes y menor porcentaje
                bool esMejor = (grandes < bestGrandes) || (grandes == bestGrandes && porc < best);

                // Fewer large blobs always wins and porc only breaks ties: refs with (1 large,
                // 0.05) then (1 large, 0.03) keep the second, and a later (0 large, 0.20) replaces
                // both.
                if (esMejor)
                {
                    best = porc;
                    bestGrandes = grandes;
                    bestChicos = chicos;
                    bestDiff = diff;
                    bestRef = roiRef;
                }
            }


            // Still null only when every reference failed to load.
            if (bestDiff == null) return;
            if (bestDiff.Channels() == 3)
                Cv2.CvtColor(bestDiff, bestDiff, ColorConversionCodes.BGR2GRAY);
            // Stretches to 0–255 before blurring; the blur and threshold at 10 widen blob edges
            // slightly.
            Cv2.Normalize(bestDiff, bestDiff, 0, 255, NormTypes.MinMax);
            //  blur para evitar líneas/bordes
            Cv2.GaussianBlur(bestDiff, bestDiff, new Size(5, 5), 0, 0, BorderTypes.Default);
            // umbral fuerte
            Cv2.Threshold(bestDiff, bestDiff, 10, 255, ThresholdTypes.Binary);
            //  dilatación para unir defectos pequeños
            Mat dKernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(3, 3));
            // Two 3×3 dilations grow each blob by about 2 pixels per side, so fragments up to
            // about 4 pixels apart merge into one box.
            Cv2.Dilate(bestDiff, bestDiff, dKernel, iterations: 2);

            HierarchyIndex[] hie3;

            // TestConDefectos: solo este usa la máscara de diferencias (bestDiff) y bordes rojos
            Mat TestConDefectos = roiTest.Clone();
            // Boxes are drawn on a clone so the TEST window still shows the unmarked image;
            // contours under area 20 are skipped.
            Cv2.FindContours(bestDiff, out var cts3, out hie3, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
            foreach (var c in cts3)
            {
                if (Cv2.ContourArea(c) < 20) continue;
                Rect r = Cv2.BoundingRect(c);
                Cv2.Rectangle(TestConDefectos,
                    r, Scalar.Red, 2);
            }

            // letras (usa la máscara de color, no la de diferencias)
            string colorLetras = DetectarColor(roiTest, maskTest, "LETRAS", false);

            // pieza (usa la máscara inversa)
            string colorPieza = InferirColorPieza(colorLetras, roiTest, invMaskTest);

            // dictamen
            if (best <= 0.02 && bestGrandes <= 2 && bestChicos <= 5)
                Console.WriteLine("✅ OK");
            else
                Console.WriteLine("❌ DEFECTO");

            // 🔹 Debug visual
            Cv2.ImShow("TEST", roiTest);
            // The verdict printed just before needs porc at most 0.02, at most 2 large and at most
            // 5 small blobs; 0.015 with 3 large blobs gives DEFECTO.
            Cv2.ImShow("REF", bestRef);
            Cv2.ImShow("DIFF", bestDiff);
            Cv2.ImShow("DEFECTOS", TestConDefectos);
            // Waits for a key press with no timeout, blocking the caller until then.
            Cv2.WaitKey(0);
        }

        /// <summary>
        /// Returns a single-channel mask of pixels whose Lab chroma differs from the reference by
        /// more than 8 after aligning the reference. roiRef is resized and warped in place, so the
        /// caller's Mat is changed. Both inputs must be 3-channel BGR.
        /// </summary>
        public static Mat DetectarManchasPintura(Mat roiImg, Mat roiRef, bool esOrange = false, bool esSilver = false)
        {
            // Resizing first gives both images the same size for matching and subtraction.
            if (roiImg.Size() != roiRef.Size())
                Cv2.Resize(roiRef, roiRef, roiImg.Size());

            Mat gray = new Mat();
            Mat grayRef = new Mat();

            Cv2.CvtColor(roiImg, gray, ColorConversionCodes.BGR2GRAY);
            Cv2.CvtColor(roiRef, grayRef, ColorConversionCodes.BGR2GRAY);

            try
            {
                // ORB finds up to 500 keypoints per image with Harris scoring, 8 pyramid levels
                // and scale step 1.2.
                var orb = ORB.Create(nFeatures: 500, scaleFactor: 1.2f, nLevels: 8, edgeThreshold: 31, firstLevel: 0, wta_k: 2, scoreType: ORBScoreType.Harris, patchSize: 31, fastThreshold: 20);
                Mat desA2 = new Mat(), desB2 = new Mat();
                orb.DetectAndCompute(gray, null, out var kpA2, desA2);
                orb.DetectAndCompute(grayRef, null, out var kpB2, desB2);

                // Matching is tried only when each image has more than 10 descriptors; otherwise
                // the reference stays unwarped.
                if (desA2.Rows > 10 && desB2.Rows > 10)
                {
                    // Hamming distance suits ORB's binary descriptors, and cross-check keeps only
                    // pairs that are each other's best match.
                    var matcher = new BFMatcher(NormTypes.Hamming, crossCheck: true);
                    var matches = matcher.Match(desA2, desB2);
                    // Keeps the 50 closest matches to limit outliers before RANSAC.
                    var good = matches.OrderBy(m => m.Distance).Take(50).ToArray();

                    if (good.Length >= 10)
                    {
                        // Reference points come from the train side and image points from the
                        // query side, so the homography maps reference coordinates onto the image.
                        var pB = good.Select(m => new Point2d((double)kpB2[m.TrainIdx].Pt.X, (double)kpB2[m.TrainIdx].Pt.Y)).ToArray();
                        var pA = good.Select(m => new Point2d((double)kpA2[m.QueryIdx].Pt.X, (double)kpA2[m.QueryIdx].Pt.Y)).ToArray();

                        // RANSAC with a 3-pixel reprojection limit, up to 2000 iterations and
                        // 0.995 confidence.
                        var H = Cv2.FindHomography(InputArray.Create(pB), InputArray.Create(pA), HomographyMethods.Ransac, 3.0, null, 2000, 0.995);
                        if (H != null && !H.Empty())
                        {
                            // Warps the reference into the image's geometry, writing into roiRef
                            // itself.
                            Cv2.WarpPerspective(roiRef, roiRef, H, roiImg.Size(), InterpolationFlags.Linear);
                            Console.WriteLine($"[ALINEAR] OK con {good.Length} matches");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in matching or warping is logged and the unaligned reference is
                // used.
                Console.WriteLine("[ALINEAR] Falló: " + ex.Message);
            }
            // === RECALCULAR LAB DESDE CERO (la referencia se movió durante el warping) ===
            Mat labNueva = new Mat();
            Mat labRefNueva = new Mat();
            // Lab is recomputed after warping so the reference channels match its new position;
            // 8-bit Lab scales L to 0–255 and offsets a and b by 128.
            Cv2.CvtColor(roiImg, labNueva, ColorConversionCodes.BGR2Lab);
            Cv2.CvtColor(roiRef, labRefNueva, ColorConversionCodes.BGR2Lab);
            // === DIFERENCIAS DE COLOR ===
            Mat[] chImg = Cv2.Split(labNueva);
            Mat[] chRef = Cv2.Split(labRefNueva);

            // Diferencia de luminancia (L)
            Mat vInvert = new Mat();
            Mat aDiff = new Mat();
            Mat bDiff = new Mat();

            Cv2.Absdiff(chImg[0], chRef[0], vInvert);

            // Compensar el promedio de los canales cromáticos a y b antes de la resta
            Scalar meanA_HSV = Cv2.Mean(chImg[1]);  // canal a
            // Means of the a and b channels of both images, used to remove an overall tint
            // difference.
            Scalar meanB_HSV = Cv2.Mean(chRef[1]);
            Scalar meanA_V = Cv2.Mean(chImg[2]);  // canal b
            Scalar meanB_V = Cv2.Mean(chRef[2]);

            Mat bAdjusted_SAT = new Mat();
            Mat bAdjusted_BRI = new Mat();
            // Shifts the image's a and b so their means equal the reference's; with image a mean
            // 135 and reference 130, 5 is subtracted from every a value.
            chImg[1].ConvertTo(bAdjusted_SAT, -1, 1, meanB_HSV.Val0 - meanA_HSV.Val0);
            chImg[2].ConvertTo(bAdjusted_BRI, -1, 1, meanB_V.Val0 - meanA_V.Val0);


            // Absolute chroma difference per pixel after the shift.
            Cv2.Absdiff(bAdjusted_SAT, chRef[1], aDiff);
            Cv2.Absdiff(bAdjusted_BRI, chRef[2], bDiff);


            Mat combinado = new Mat();
            // Takes the larger of the a and b differences per pixel; luminance is not part of this
            // result.
            Cv2.Max(aDiff, bDiff, combinado);
            // A 3×3 blur with sigma 0.3 barely smooths, only softening single-pixel noise.
            Cv2.GaussianBlur(combinado, combinado, new Size(3, 3), 0.3, 0, BorderTypes.Default);
            Mat grisInv2 = new Mat();
            // Chroma differences above 8 become 255.
            Cv2.Threshold(combinado, grisInv2, 8, 255, ThresholdTypes.Binary);

            // A 2×2 close bridges one-pixel gaps between nearby marks.
            Mat kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(2, 2));
            Cv2.MorphologyEx(grisInv2, grisInv2, MorphTypes.Close, kernel);

            Cv2.FindContours(grisInv2, out var cnts2, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
            Mat manchas = Mat.Zeros(grisInv2.Size(), MatType.CV_8UC1);
            foreach (var c in cnts2)
            {
                double area = Cv2.ContourArea(c);
                // Contour area 2 or more keeps almost every mark; a single pixel has area 0 and a
                // 2×2 block area 1, so both are dropped, while a 3×3 block (area 4) stays.
                if (area >= 2)
                    Cv2.DrawContours(manchas, new Point[][] { c }, -1, Scalar.White, -1);
            }
            Console.WriteLine($"[MANCHAS COLOR PURO] pixeles:{Cv2.CountNonZero(manchas)} contornos válidos:{cnts2.Count(c => Cv2.ContourArea(c) >= 2)}");
            // The mask is single-channel and the size of roiImg.
            return manchas;
        }

        /// <summary>
        /// Applies CLAHE with clip limit 2 on 8×8 tiles to L, stretches a and b each to the full
        /// 0–255 range, and converts back to BGR. Stretching is strong: an a channel spanning 120
        /// to 140 is spread to 0 to 255, exaggerating any colour cast.
        /// </summary>
        public static Mat NormalizarImagen(Mat img)
        {
            Mat lab = new Mat();
            Cv2.CvtColor(img, lab, ColorConversionCodes.BGR2Lab);

            Mat[] ch = Cv2.Split(lab);

            // CLAHE suave sobre luminancia
            CLAHE clahe = Cv2.CreateCLAHE(2.0, new Size(8, 8));
            clahe.Apply(ch[0], ch[0]);

            // normalizar cromáticos (soluciona saturación)
            Cv2.Normalize(ch[1], ch[1], 0, 255, NormTypes.MinMax);
            Cv2.Normalize(ch[2], ch[2], 0, 255, NormTypes.MinMax);

            Mat merged = new Mat();
            Cv2.Merge(ch, merged);

            Mat result = new Mat();
            Cv2.CvtColor(merged, result, ColorConversionCodes.Lab2BGR);

            return result;
        }


        /// <summary>
        /// Returns null for null or empty inputs or a mask with fewer than 20 set pixels; otherwise
        /// the mean L, a, b of masked pixels on OpenCV's 8-bit Lab scale.
        /// </summary>
        public static Scalar? CalcularPromedioLab(Mat roi, Mat mask)
        {
            if (roi == null || roi.Empty() || mask == null || mask.Empty())
                return null;

            int pixeles = Cv2.CountNonZero(mask);
            if (pixeles < 20)
                return null;

            using (Mat lab = new Mat())
            {
                Cv2.CvtColor(roi, lab, ColorConversionCodes.BGR2Lab);
                return Cv2.Mean(lab, mask);
            }
        }

        /// <summary>
        /// Euclidean distance over the first three components: (50,130,140) and (53,126,140) give
        /// sqrt(9+16)=5, in 8-bit Lab units.
        /// </summary>
        public static double CalcularDistanciaLab(Scalar a, Scalar b)
        {
            double dL = a.Val0 - b.Val0;
            double dA = a.Val1 - b.Val1;
            double dB = a.Val2 - b.Val2;
            return Math.Sqrt(dL * dL + dA * dA + dB * dB);
        }

        /// <summary>
        /// Finds defects without a reference: pixels whose a or b stray from the masked mean, or
        /// whose L strays from a heavily blurred L, are joined, cleaned, and kept only in blobs of
        /// area 80 or more. Returns an empty Mat for a null or empty roi and an all-zero mask when
        /// fewer than 80 mask pixels are set.
        /// </summary>
        public static Mat DetectarDefectosColorSinReferencia(Mat roi, Mat maskAnalisis, string colorEsperado = "")
        {
            if (roi == null || roi.Empty()) return new Mat();

            // The mask is cloned so disposing maskWork in the finally block leaves the caller's
            // Mat untouched; without a mask every pixel is analysed.
            Mat maskWork = (maskAnalisis != null && !maskAnalisis.Empty()) ? maskAnalisis.Clone() : new Mat(roi.Size(), MatType.CV_8UC1, Scalar.All(255));
            if (Cv2.CountNonZero(maskWork) < 80)
            {
                maskWork.Dispose();
                return Mat.Zeros(roi.Size(), MatType.CV_8UC1);
            }

            using (Mat lab = new Mat())
            {
                Cv2.CvtColor(roi, lab, ColorConversionCodes.BGR2Lab);
                Mat[] ch = Cv2.Split(lab);
                Mat aDev = new Mat(), bDev = new Mat(), colorDev = new Mat(), binColor = new Mat();
                Mat smooth = new Mat(), relieveDev = new Mat(), binRelieve = new Mat();
                Mat defectos = new Mat();

                try
                {
                    Scalar meanA = Cv2.Mean(ch[1], maskWork);
                    Scalar meanB = Cv2.Mean(ch[2], maskWork);

                    // Each pixel's deviation from the masked mean: with mean a 140, a pixel at 165
                    // deviates by 25.
                    Cv2.Absdiff(ch[1], new Scalar(meanA.Val0), aDev);
                    Cv2.Absdiff(ch[2], new Scalar(meanB.Val0), bDev);
                    Cv2.Max(aDev, bDev, colorDev);
                    // Deviations outside the mask are cleared so they can't pass the threshold.
                    colorDev.SetTo(0, ~maskWork);

                    // 🔥 Desvío cromático (a/b)
                    int colorThr = EsColorOscuro(colorEsperado) ? 18 : 24;
                    // Dark expected colours use 18, others 24, so the deviation of 25 above is
                    // flagged either way and one of 20 only for dark colours.
                    Cv2.Threshold(colorDev, binColor, colorThr, 255, ThresholdTypes.Binary);

                    // 🔥 Relieve sobre luminancia
                    Cv2.GaussianBlur(ch[0], smooth, new Size(0, 0), 15, 0, BorderTypes.Default);
                    // A Gaussian with sigma 15 (kernel size derived from sigma) gives the local
                    // background brightness, so the difference highlights small bumps and
                    // scratches, not gradual shading.
                    Cv2.Absdiff(ch[0], smooth, relieveDev);
                    relieveDev.SetTo(0, ~maskWork);

                    // Relief thresholds follow the same dark-versus-other rule: 16 or 22.
                    int relieveThr = EsColorOscuro(colorEsperado) ? 16 : 22;
                    Cv2.Threshold(relieveDev, binRelieve, relieveThr, 255, ThresholdTypes.Binary);

                    // 🔥 UNIÓN CONTROLADA
                    defectos = (Mat)(binColor | binRelieve);

                    // A 3×3 ellipse open removes isolated pixels, then a 7×7 close merges nearby
                    // defect fragments.
                    using (Mat kOpen = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(3, 3)))
                    using (Mat kClose = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(7, 7)))
                    {
                        Cv2.MorphologyEx(defectos, defectos, MorphTypes.Open, kOpen);
                        Cv2.MorphologyEx(defectos, defectos, MorphTypes.Close, kClose);
                    }

                    Cv2.FindContours(defectos, out var cnts, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);

                    // filtered is not disposed in the finally block; it belongs to the caller.
                    Mat filtered = Mat.Zeros(defectos.Size(), MatType.CV_8UC1);

                    foreach (var c in cnts)
                    {
                        double area = Cv2.ContourArea(c);

                        // Area 80 or more keeps a filled 10×10 blob (area 81) and drops a 9×9 one
                        // (area 64).
                        if (area >= 80)
                            Cv2.DrawContours(filtered, new Point[][] { c }, -1, Scalar.White, -1);
                    }

                    Console.WriteLine($"[DEFECTO SIN REF] color:{colorEsperado} ab:{colorThr} relieve:{relieveThr} pixeles:{Cv2.CountNonZero(filtered)} contornos:{cnts.Count(c => Cv2.ContourArea(c) >= 80)}");
                    return filtered;
                }
                finally
                {
                    // Every intermediate Mat and the cloned mask are released here, also when an
                    // exception escapes.
                    foreach (var channel in ch) { if (channel != null) channel.Dispose(); }
                    if (aDev != null) aDev.Dispose();
                    if (bDev != null) bDev.Dispose();
                    if (colorDev != null) colorDev.Dispose();
                    if (binColor != null) binColor.Dispose();
                    if (smooth != null) smooth.Dispose();
                    if (relieveDev != null) relieveDev.Dispose();
                    if (binRelieve != null) binRelieve.Dispose();
                    if (defectos != null) defectos.Dispose();
                    if (maskWork != null) maskWork.Dispose();
                }
            }
        }

        /// <summary>
        /// Case-insensitive match of the two dark labels; null or any other text is not dark.
        /// </summary>
        private static bool EsColorOscuro(string color)
        {
            return string.Equals(color, "BLACK_MATE", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(color, "PIANO_BLACK", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Infers the part colour from the letter colour. Orange, piano black or black-matte
        /// letters give BLACK_MATE without reading pixels; silver letters trigger a pixel count
        /// over the mask; any other label, including "NO DETECTADO", gives BLACK_MATE.
        /// </summary>
        public static string InferirColorPieza(string colorLetras, Mat roi, Mat mask)
        {
            if (colorLetras == "ORANGE" || colorLetras == "PIANO_BLACK" || colorLetras == "BLACK_MATE")
                return "BLACK_MATE";

            else if (colorLetras == "SILVER")
            {
                int maskPixels = Cv2.CountNonZero(mask);
                // Fewer than 50 masked pixels are too few to judge, so BLACK_MATE is returned.
                if (maskPixels < 50) return "BLACK_MATE";

                Mat roiHsv = new Mat();
                Cv2.CvtColor(roi, roiHsv, ColorConversionCodes.BGR2HSV);

                List<Vec3b> silverPixels = new List<Vec3b>();
                List<Vec3b> roiBgrPixels = new List<Vec3b>();

                // mask must be single-channel 8-bit and the same size as roi, since both are read
                // at the same coordinates.
                for (int y = 0; y < roiHsv.Rows; y++)
                {
                    for (int x = 0; x < roiHsv.Cols; x++)
                        if (mask.At<byte>(y, x) > 0)
                        {
                            silverPixels.Add(roiHsv.At<Vec3b>(y, x));
                            roiBgrPixels.Add(roi.At<Vec3b>(y, x));
                        }
                }

                if (silverPixels.Count == 0) return "BLACK_MATE";

                int silverCount = 0, darkCount = 0;
                for (int i = 0; i < silverPixels.Count; i++)
                {
                    // Item2 of an HSV pixel is V; the neutrality test requires red within 20 of
                    // both green and blue.
                    byte v = silverPixels[i].Item2;
                    byte b0 = roiBgrPixels[i].Item0;
                    byte g0 = roiBgrPixels[i].Item1;
                    byte r0 = roiBgrPixels[i].Item2;
                    bool isNeutral = Math.Abs(r0 - g0) < 20 && Math.Abs(r0 - b0) < 20;

                    // Bright neutral pixels count as silver and V from 40 to 154 as dark
                    // regardless of tint; V below 40 and bright tinted pixels are not counted.
                    if (v >= 155 && isNeutral) { silverCount++; }
                    else if (v >= 40 && v < 155) { darkCount++; }
                }

                double total = silverCount + darkCount;
                // Fewer than 50 counted pixels again default to BLACK_MATE.
                if (total < 50) return "BLACK_MATE";

                double silverRatio = silverCount / total;
                double darkRatio = darkCount / total;

                Console.WriteLine($"[PIEZA COLOR] silver:{silverRatio:P1} mate:{darkRatio:P1}");

                // A tie goes to BLACK_MATE; 60 silver and 40 dark give 60% versus 40% and SILVER.
                if (silverRatio > darkRatio)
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
            return "BLACK_MATE";
        }

        /// <summary>
        /// Sorts each masked pixel into buckets from its HSV and BGR values, then applies rules in
        /// order: mostly background, part mode, orange, piano black, silver, black matte and a
        /// brightness fallback. It returns "NO DETECTADO" with fewer than 50 mask pixels or fewer
        /// than 50 non-background pixels.
        /// </summary>
        public static string DetectarColor(Mat roi, Mat mask, string nombre = "", bool esPieza = false)
        {
            int maskPixels = Cv2.CountNonZero(mask);

            if (maskPixels < 50)
            {
                Console.WriteLine($"[{nombre}] ❌ MUY POCOS PIXELES: {maskPixels}");
                return "NO DETECTADO";
            }

            Mat roiHsv = new Mat();
            Cv2.CvtColor(roi, roiHsv, ColorConversionCodes.BGR2HSV);

            List<Vec3b> targetPixels = new List<Vec3b>();
            List<Vec3b> roiBgrPixels = new List<Vec3b>();

            // mask must match roi in size and be single-channel 8-bit.
            for (int y = 0; y < roiHsv.Rows; y++)
            {
                for (int x = 0; x < roiHsv.Cols; x++)
                    if (mask.At<byte>(y, x) > 0)
                    {
                        targetPixels.Add(roiHsv.At<Vec3b>(y, x));
                        roiBgrPixels.Add(roi.At<Vec3b>(y, x));
                    }
            }

            if (targetPixels.Count == 0) return "NO DETECTADO";

            Console.WriteLine($"\n====== DEBUG COLOR [{nombre}] ======");
            Console.WriteLine($"PIXELS TOTAL: {targetPixels.Count}");

            int cntFondo = 0, cntOrange = 0, cntPianoBlack = 0, cntSilver = 0, cntBlackMate = 0, cntBlackMateLightShadow = 0, cntPianoRefl = 0;

            for (int i = 0; i < targetPixels.Count; i++)
            {
                byte h = targetPixels[i].Item0;
                byte s = targetPixels[i].Item1;
                byte v = targetPixels[i].Item2;

                // In OpenCV's BGR order, vBgr holds red (Item2), gBgr green and rBgr blue (Item0).
                byte vBgr = roiBgrPixels[i].Item2;
                byte gBgr = roiBgrPixels[i].Item1;
                byte rBgr = roiBgrPixels[i].Item0;

                // Neutral means all three channels lie within 15 of each other.
                bool isNeutral = Math.Abs(vBgr - gBgr) < 15 && Math.Abs(gBgr - rBgr) < 15 && Math.Abs(vBgr - rBgr) < 15;
                // Two overlapping neutral mid-grey boxes of channel values mark light areas of
                // piano black.
                bool isPianoLight = isNeutral && ((vBgr >= 85 && vBgr <= 150 && gBgr >= 90 && gBgr <= 155 && rBgr >= 90 && rBgr <= 160) || (vBgr >= 80 && vBgr <= 140 && gBgr >= 85 && gBgr <= 145 && rBgr >= 85 && rBgr <= 150));
                // Dark neutral pixels with V 20 to 54, low saturation and every channel at least
                // 20.
                bool isPianoShadow = isNeutral && ((v >= 20 && v < 55 && s < 45 && vBgr >= 20 && gBgr >= 20 && rBgr >= 20));

                // The first matching branch wins. A pixel with HSV (10,150,200) and BGR
                // (40,110,200) is orange: hue within 0–20, S above 80, and red 200 exceeds blue by
                // more than 50 and green by more than 20.
                if (v < 20) { cntFondo++; }
                else if (h >= 0 && h <= 20 && s > 80 && vBgr > rBgr + 50 && vBgr > gBgr + 20) { cntOrange++; }
                else
                {
                    // A looser neutrality limit of 24, used only for bright reflections.
                    bool isColorNeutral = Math.Abs(vBgr - gBgr) < 24 && Math.Abs(gBgr - rBgr) < 24 && Math.Abs(vBgr - rBgr) < 24;

                    // Since neutral within 15 implies neutral within 24, any pixel with V of 145
                    // or more that reaches the silver test was already counted as a reflection, so
                    // the silver bucket only gets V from 130 to 144.
                    if (v >= 145 && s < 45 && isColorNeutral) { cntPianoRefl++; }
                    else if (v >= 130 && s < 35 && isNeutral) { cntSilver++; }
                    else if (isPianoShadow) { cntBlackMateLightShadow++; }
                    else if (v >= 20 && v < 55 && s < 60) { cntPianoBlack++; }
                    else
                    {
                        // Low-saturation neutral mid-grey pixels count as background before the
                        // black-matte test, so a piano-light pixel with S under 25 and V up to 129
                        // ends up here. Pixels matching nothing are counted nowhere but stay in
                        // sinFondo, so the proportions needn't add to 1.
                        bool esFondoNeutro = s < 25 && v >= 40 && v <= 129 && isNeutral;
                        if (esFondoNeutro) { cntFondo++; }
                        else if ((v >= 55 && v < 130 && s < 50) || isPianoLight) { cntBlackMate++; }
                    }
                }
            }

            // Background includes V below 20 and the neutral mid-grey group.
            int sinFondo = targetPixels.Count - cntFondo;
            if (sinFondo < 50)
            {
                Console.WriteLine($"[{nombre}] ❌ MUY POCOS PIXELES SIN FONDO");
                return "NO DETECTADO";
            }

            // Above 70% background the result is BLACK_MATE without looking at other buckets.
            double propFondo = (double)cntFondo / targetPixels.Count;
            Console.WriteLine($"fondo:{propFondo:P1} sinFondo:{sinFondo}");

            // 1) SI CASI TODO ES FONDO -> BLACK_MATE por descarte
            if (propFondo > 0.70)
            {
                Console.WriteLine($"⚫ BLACK MATE (por descarte — casi todo es fondo)");
                return "BLACK_MATE";
            }

            double propOrange = (double)cntOrange / sinFondo;
            double propPiano = (double)cntPianoBlack / sinFondo;
            double propPianoRefl = (double)cntPianoRefl / sinFondo;
            double propSilver = (double)cntSilver / sinFondo;
            // Black matte includes its light-shadow bucket.
            double propBlackMate = (double)(cntBlackMate + cntBlackMateLightShadow) / sinFondo;

            // The BGR and hue means only feed the log; meanV and meanS are used by the rules
            // below.
            double meanV_BGR = roiBgrPixels.Select(p => (int)p.Item2).Average();
            double meanR_BGR = roiBgrPixels.Select(p => (int)p.Item1).Average();
            double meanB_BGR = roiBgrPixels.Select(p => (int)p.Item0).Average();
            double meanV = targetPixels.Select(t => (int)t.Item2).Average();
            double meanS = targetPixels.Select(t => (int)t.Item1).Average();
            double meanH = targetPixels.Select(t => (int)t.Item0).Average();

            Console.WriteLine($"fondo:{cntFondo}({(double)cntFondo / targetPixels.Count:P1}) sinFondo:{sinFondo}");
            Console.WriteLine($"orange:{propOrange:P1} pianoOsc:{propPiano:P1} pianoRefl:{propPianoRefl:P1} silver:{propSilver:P1} blackMate:{propBlackMate:P1}");
            Console.WriteLine($"cntMate:{cntBlackMate} cntMateShadow:{cntBlackMateLightShadow} cntPiano:{cntPianoBlack} cntSilver:{cntSilver} cntOrange:{cntOrange}");
            Console.WriteLine($"meanBGR:({meanB_BGR:F1},{meanR_BGR:F1},{meanV_BGR:F1}) meanHSV:({meanH:F1},{meanS:F1},{meanV:F1})");

            // ======================================
            // PIEZAS: silver vs black (no aplica ORANGE ni PIANO_BLACK)
            // ======================================
            if (esPieza)
            {
                // In part mode only silver against black matte is decided: silver over 30% of
                // non-background pixels gives SILVER.
                if (propSilver > 0.30)
                {
                    Console.WriteLine("⚪ SILVER pieza");
                    return "SILVER";
                }
                Console.WriteLine("⚫ BLACK_MATE pieza");
                return "BLACK_MATE";
            }

            // ======================================
            // LETRAS: prioridad orange, piano black y silver
            // ======================================
            if (propOrange > 0.08)
            {
                // Orange is checked first for letters and wins above 8% of non-background pixels,
                // such as 20 of 200.
                Console.WriteLine($"🟠 ORANGE");
                return "ORANGE";
            }

            // ======================================
            // PIANO BLACK (reflejos blancos + negro)
            // ======================================
            double propOscurosFirma = propPiano + propPianoRefl + propSilver * 0.35;
            // Requires meanV below 95 plus one clause; with meanV 70, piano 12% and reflections
            // 5%, the first clause holds.
            bool esPianoBlack = meanV < 95 && (
                (propPiano > 0.10 && propPianoRefl > 0.04) ||
                (propPiano > 0.14 && propSilver > 0.10 && meanV < 85) ||
                (propPiano > 0.12 && propOscurosFirma > 0.26 && propBlackMate < 0.72) ||
                (propPiano > 0.16 && meanV < 80 && propBlackMate < 0.60)
            );

            if (esPianoBlack)
            {
                Console.WriteLine($"⚫ PIANO BLACK (oscuros:{propPiano:P1} refl:{propPianoRefl:P1} silver:{propSilver:P1} firma:{propOscurosFirma:P1} mate:{propBlackMate:P1} meanV:{meanV:F1})");
                return "PIANO_BLACK";
            }

            // ======================================
            // SILVER (prioridad sobre mate)
            // ======================================
            double propClaroReflejo = propSilver + propPianoRefl;
            // Requires meanV above 135 and piano under 5%, plus one of the silver or reflection
            // conditions.
            bool esSilverLetras = meanV > 135 && propPiano < 0.05 && (
                propSilver > 0.25 ||
                (propPianoRefl > 0.45 && propBlackMate < 0.45) ||
                (propClaroReflejo > 0.55 && propBlackMate < 0.60) ||
                (propPianoRefl > 0.60 && meanS < 24)
            );

            if (esSilverLetras)
            {
                Console.WriteLine($"⚪ SILVER (silver:{propSilver:P1} refl:{propPianoRefl:P1} firma:{propClaroReflejo:P1} mate:{propBlackMate:P1} meanV:{meanV:F1})");
                return "SILVER";
            }

            // ======================================
            // BLACK MATE (prioridad)
            // ======================================
            if (propBlackMate > 0.15)
            {
                // More than 15% matte or matte-shadow pixels gives BLACK_MATE.
                Console.WriteLine($"⚫ BLACK MATE (mate:{propBlackMate:P1})");
                return "BLACK_MATE";
            }

            // ======================================
            // FALLBACK SILVER con meanV
            // ======================================
            double meanVAll = targetPixels.Select(t => (int)t.Item2).Average();
            // This mean is the same value as meanV; above 180 gives SILVER, above 80 BLACK_MATE,
            // otherwise PIANO_BLACK, so a mean of 100 returns BLACK_MATE.
            Console.WriteLine($"[FALLBACK] vMean:{meanVAll:F1}");
            if (meanVAll > 180) return "SILVER";
            if (meanVAll > 80) return "BLACK_MATE";
            return "PIANO_BLACK";
        }
    }
}
