/*
 * Decides whether a part passes visual inspection by comparing one or more photos with stored
 * reference images of good parts for its model, checking colour against LAB ranges and looking for
 * spots, colour contamination and scratches. Analizar crops each photo to the ROI, picks the most
 * similar references, aligns the photo to the best one, diffs locally normalized grayscale images
 * and votes per 40-pixel zone. A zone or scratch counts only when most of the top references agree
 * within a photo and every aligned photo agrees; colour contamination and scratches also need at
 * least two aligned photos. MasterCache keeps the decoded references and the per-zone tolerances
 * learned from differences between them, shared under one lock and rebuilt when the folder's files
 * or the sub-ROIs change, while callers work on cloned copies and dispose them. The outcome is a
 * ResultadoVision with counts, a colour verdict, an operator message and a PNG with the defects
 * boxed in red.
 */
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BelreVex.Vision;
using Size = OpenCvSharp.Size;
using Point = OpenCvSharp.Point;

namespace QualaZa
{
    public class QualaZaProduccion
    {
        /// <summary>
        /// Folder of the per-model master photos: appSettings "PrileLixDir", C:\PrileLix when unset.
        /// </summary>
        public static string CarpetaPrileLix =>
            System.Configuration.ConfigurationManager.AppSettings["PrileLixDir"] ?? @"C:\PrileLix";

        /// <summary>
        /// Process-wide cache for one reference set at a time: loading the folder of another model,
        /// or the same folder with other sub-ROIs, disposes and replaces the previous set. The
        /// fields are changed only while _lock is held.
        /// </summary>
        private static class MasterCache
        {
            /// <summary>
            /// Guards both the reference list and the tolerance map. ObtenerRefsCopia takes it and
            /// then calls ObtenerRefs, which takes it again; this works because a C# lock (Monitor)
            /// is reentrant on the same thread.
            /// </summary>
            private static readonly object _lock = new object();
            // refs — no cambian por pieza
            private static string _refsKey;
            /// <summary>
            /// Shared Mats, disposed by DescartarRefs when the key changes; null until the first
            /// load.
            /// </summary>
            private static List<RefOkCache> _refs;
            // tolerancia — depende del modelo+refs
            private static string _tolKey;
            /// <summary>
            /// Valid for _tolKey (model plus reference key) and set to null together with the
            /// references, so it is relearned after any change to the set.
            /// </summary>
            private static Dictionary<string, byte> _tolerancias;

            /// <summary>
            /// The returned list and its Mats are shared. Callers must not dispose them, and a
            /// later call with a changed folder or sub-ROIs disposes them.
            /// </summary>
            public static List<RefOkCache> ObtenerRefs(
                string carpeta, List<OpenCvSharp.Rect> subRoisOcv)
            {
                // The fingerprint is computed outside the lock; reading the folder does not touch
                // shared state. The sub-ROIs join it, since the references are processed with them.
                string key = HuellaArchivos(carpeta) + "#" +
                    string.Join(";", subRoisOcv ?? new List<OpenCvSharp.Rect>());
                lock (_lock)
                {
                    // Reuses the cache only when names, sizes and write times of every file and the
                    // sub-ROIs are unchanged.
                    if (key == _refsKey && _refs != null) return _refs;

                    // Disposes the old Mats before building the new set, so any list handed out
                    // earlier by this method becomes unusable; this also drops the learned
                    // tolerances.
                    DescartarRefs();
                    _refsKey = key;
                    _refs    = new List<RefOkCache>();

                    // A missing folder is cached as an empty set under a key whose fingerprint
                    // part is empty, so later calls return the empty list until the folder gets
                    // files or the sub-ROIs change.
                    if (!Directory.Exists(carpeta)) return _refs;

                    // Masters come first, then the other roi_ images, so the list order, and with
                    // it the order of ties in later selections, follows the file names.
                    var archivos = ObtenerArchivosRef(carpeta);
                    foreach (var f in archivos)
                    {
                        // Files that cannot be read as a colour image are skipped and do not count
                        // toward the loaded total printed below.
                        Mat imgOK = Cv2.ImRead(f, ImreadModes.Color);
                        if (imgOK == null || imgOK.Empty()) { imgOK?.Dispose(); continue; }

                        // The reference goes through the same CydaRio processing as each photo in
                        // Analizar, and only the third tuple item, the ROI, is used afterwards.
                        Mat roi = CydaRio.ProcesarImagenMat(imgOK, subRoisOcv).Item3;
                        imgOK.Dispose();
                        if (roi == null || roi.Empty()) { roi?.Dispose(); continue; }

                        // The statistics ignore the sub-ROI rectangles, the same exclusion
                        // SeleccionarTopRefs applies to the photo, so brightness, colour and
                        // histogram are compared over matching areas.
                        Mat mascaraAnalisisRef = QualaZaProduccion.CrearMascaraAnalisisDefectos(roi.Size(), subRoisOcv);
                        // Precomputed once here because every per-zone diff and the tolerance
                        // learning compare locally normalized grayscale images.
                        Mat normalizada = NormalizarRoiLocal(roi);
                        _refs.Add(new RefOkCache
                        {
                            NombreArchivo    = Path.GetFileName(f),
                            Roi              = roi,
                            NormalizadaLocal = normalizada,
                            BrilloMedio      = QualaZaProduccion.CalcularBrilloMedio(roi, mascaraAnalisisRef),
                            ColorMedio       = QualaZaProduccion.CalcularColorMedio(roi, mascaraAnalisisRef),
                            Histograma       = QualaZaProduccion.CalcularHistogramaGris(roi, mascaraAnalisisRef)
                        });
                        mascaraAnalisisRef?.Dispose();
                    }

                    Console.WriteLine(
                        $"[CACHE] Refs OK en RAM: {_refs.Count}/{archivos.Count} de {carpeta}");
                    return _refs;
                }
            }

            /// <summary>
            /// Copies the current set under the lock. The caller owns and disposes the copied Mats.
            /// </summary>
            public static List<RefOkCache> ObtenerRefsCopia(
                string carpeta, List<OpenCvSharp.Rect> subRoisOcv)
            {
                lock (_lock)
                {
                    // Clones are taken while still holding the lock, so a concurrent rebuild for
                    // another model cannot dispose a source Mat halfway through the copy. The
                    // Histograma array is assigned, not copied, so it stays shared with the cached
                    // entry.
                    return ObtenerRefs(carpeta, subRoisOcv)
                        .Select(r => new RefOkCache
                        {
                            NombreArchivo    = r.NombreArchivo,
                            Roi              = r.Roi.Clone(),
                            NormalizadaLocal = r.NormalizadaLocal.Clone(),
                            BrilloMedio      = r.BrilloMedio,
                            ColorMedio       = r.ColorMedio,
                            Histograma       = r.Histograma
                        })
                        .ToList();
                }
            }

            public static Dictionary<string, byte> ObtenerTolerancia(
                string modelo, List<RefOkCache> refs, int celda, Mat maskAnalisis)
            {
                // The key joins the sanitized model name with the reference fingerprint, so
                // tolerances are relearned whenever the reference files or sub-ROIs change or
                // another model is asked for.
                string key = modelo + "|" + _refsKey;
                lock (_lock)
                {
                    // The returned dictionary is the cached instance itself; the shown callers
                    // only read it.
                    if (key == _tolKey && _tolerancias != null) return _tolerancias;

                    _tolKey        = key;
                    // Learning compares every pair of references and runs inside the lock, so
                    // other cache calls wait until it finishes.
                    _tolerancias   = AprenderToleranciaColorPuro(refs, celda, maskAnalisis);
                    Console.WriteLine(
                        $"[CACHE] Tolerancia recomputada — {refs.Count} refs");
                    return _tolerancias;
                }
            }

            // huella = nombre + tamaño + última escritura de cada PNG
            private static string HuellaArchivos(string carpeta)
            {
                // An empty fingerprint for a missing folder; ObtenerRefs then caches an empty set.
                if (!Directory.Exists(carpeta)) return "";
                var sb = new System.Text.StringBuilder();
                // Every matched file adds name, length and last-write ticks, so replacing,
                // resizing, adding, removing or touching a PNG changes the key and forces a
                // reload.
                foreach (var path in ObtenerArchivosRef(carpeta))
                {
                    var fi = new FileInfo(path);
                    sb.Append(fi.Name).Append(':').Append(fi.Length)
                      .Append(':').Append(fi.LastWriteTime.Ticks).Append('|');
                }
                return sb.ToString();
            }

            private static List<string> ObtenerArchivosRef(string carpeta)
            {
                var archivos = new List<string>();
                if (!Directory.Exists(carpeta)) return archivos;

                // Two passes: masters sorted by full path, then the remaining roi_ files sorted by
                // full path.
                archivos.AddRange(Directory.GetFiles(carpeta, "roi_master_*.png")
                    .OrderBy(f => f));
                // The roi_*.png pattern also matches the master files, so they are filtered out
                // here to avoid loading them twice.
                archivos.AddRange(Directory.GetFiles(carpeta, "roi_*.png")
                    .Where(f => !Path.GetFileName(f)
                        .StartsWith("roi_master_", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => f));
                return archivos;
            }

            private static void DescartarRefs()
            {
                // Nothing to release before the first load.
                if (_refs == null) return;
                foreach (var r in _refs)
                {
                    try { r?.Roi?.Dispose();              } catch { }
                    try { r?.NormalizadaLocal?.Dispose(); } catch { }
                }
                // Clearing the tolerance key as well makes ObtenerTolerancia relearn for the new
                // set even when asked for the same model.
                _refs        = null;
                _tolerancias = null;
                _tolKey      = null;
            }
        }

        // ── Resultado de visión ───────────────────────────────────────────────

        public class ResultadoVision
        {
            /// <summary>
            /// True only when both ColorCorrecto and SinDefectos hold; the early returns in
            /// Analizar leave it false with the other measurements at their defaults.
            /// </summary>
            public bool OK { get; set; }
            public string ColorLetrasDetectado { get; set; }
            public string ColorPiezaDetectado  { get; set; }
            public string ColorLetrasEsperado  { get; set; }
            public string ColorPiezaEsperado   { get; set; }
            public bool   ColorCorrecto        { get; set; }
            public double ScoreColorLetras     { get; set; }
            public double ScoreColorPieza      { get; set; }
            public bool   SinDefectos          { get; set; }
            /// <summary>
            /// Derived from the confirmed counts rather than measured; the formula is at its
            /// assignment in Analizar.
            /// </summary>
            public double PorcentajeDefecto    { get; set; }
            /// <summary>
            /// Count of distinct zones confirmed by tolerance and dark-spot votes or by colour
            /// contamination; Manchas holds the same number.
            /// </summary>
            public int    DefectosGrandes      { get; set; }
            public int    DefectosChicos       { get; set; }
            /// <summary>
            /// Relief scratches plus chromatic lines that survived the multi-photo consolidation.
            /// </summary>
            public int    RayonesRelieve       { get; set; }
            public double ScoreRayonesRelieve  { get; set; }
            public bool   AlineacionRelieveValida { get; set; }
            /// <summary>
            /// Photos whose alignment to a reference was accepted; the multi-photo consensus
            /// thresholds are taken from this count.
            /// </summary>
            public int    FotosAlineadas       { get; set; }
            /// <summary>
            /// Holds a count such as "3 refs", or an empty string when no reference loaded, not a
            /// file name.
            /// </summary>
            public string ReferenciaGanadora   { get; set; }
            public string MotivoFallo          { get; set; }
            public byte[] ImagenMarcada        { get; set; }   // PNG bytes para mostrar en UI
            public byte[] DiffBytes            { get; set; }
            /// <summary>
            /// Taken from the median colour measurement when any photo gave a valid one, otherwise
            /// from the first photo.
            /// </summary>
            public int    SubRoisValidos       { get; set; }
            public int    SubRoisTotales       { get; set; }
            public double ConfianzaSegmentacion { get; set; }
            public int    Manchas              { get; set; }
            public bool   ColorLetrasDentroRango { get; set; }
            public bool   ColorPiezaDentroRango  { get; set; }
        }

        /// <summary>
        /// Precomputed data for one reference image. Roi and NormalizadaLocal belong to
        /// MasterCache, except in copies, which the caller disposes. Histograma has 16 bins
        /// summing to 1, or all zero.
        /// </summary>
        private sealed class RefOkCache
        {
            public string NombreArchivo    { get; set; }
            public Mat    Roi              { get; set; }
            /// <summary>
            /// Grayscale version of Roi after NormalizarIluminacionLocal; tolerance learning and
            /// every per-zone diff read this.
            /// </summary>
            public Mat    NormalizadaLocal { get; set; }
            /// <summary>
            /// Mean gray of the reference ROI outside the sub-ROIs when that mask has more than 80
            /// pixels; together with ColorMedio and Histograma it feeds CalcularScoreParecidoRef.
            /// </summary>
            public double BrilloMedio      { get; set; }
            public Scalar ColorMedio       { get; set; }
            public double[] Histograma     { get; set; }
        }

        /// <summary>
        /// One sub-ROI or global template match: Dx and Dy are the pixel offset of the matched
        /// feature in the photo relative to its place in the reference, and Confidence is the
        /// normalized correlation peak.
        /// </summary>
        private sealed class AlignmentAnchor
        {
            public double Dx         { get; set; }
            public double Dy         { get; set; }
            public double Confidence { get; set; }
        }

        /// <summary>
        /// Outcome of AlinearFotoAMaster; Analizar logs it, keeps Dx and Dy as drawing offsets and
        /// drops the photo from defect checks when Valida is false.
        /// </summary>
        private sealed class AlignmentResult
        {
            public bool   Valida        { get; set; }
            public string Metodo        { get; set; }
            public int    AnclasValidas { get; set; }
            public double Dx            { get; set; }
            public double Dy            { get; set; }
            public double Confianza     { get; set; }
            /// <summary>
            /// Mean absolute difference of locally normalized gray images inside the analysis mask,
            /// before and after the shift.
            /// </summary>
            public double ErrorAntes    { get; set; }
            public double ErrorDespues  { get; set; }
        }

        /// <summary>
        /// A scratch or colour line found in one aligned photo: Bounds and the line are in the
        /// aligned image, and OffsetX/OffsetY are the alignment shift added back when drawing on
        /// the marked image.
        /// </summary>
        private sealed class ScratchReliefCandidate
        {
            public OpenCvSharp.Rect Bounds { get; set; }
            public Point  LineStart { get; set; }
            public Point  LineEnd   { get; set; }
            public double Score     { get; set; }
            /// <summary>
            /// Index of the source photo; consolidation counts distinct indices in a cluster to
            /// decide how many photos saw the mark.
            /// </summary>
            public int    FotoIndex { get; set; }
            public double OffsetX   { get; set; }
            public double OffsetY   { get; set; }
        }

        // ─────────────────────────────────────────────────────────────────────
        // Analizar — recibe fotos JPEG bytes + modelo OK + color esperado
        // ─────────────────────────────────────────────────────────────────────
        private const int CeldaAnalisis = 40;
        /// <summary>
        /// Operator messages; ConstruirMensajeProductivo picks one from the failed checks, and the
        /// early returns in Analizar set them directly.
        /// </summary>
        private const string MensajeSinCaptura = "NO SE PUDO ANALIZAR LA PIEZA. Intente nuevamente.";
        private const string MensajeCapturaInvalida = "CAPTURA NO VALIDA. Reposicione la pieza e intente nuevamente.";
        private const string MensajeColorInvalido = "COLOR NO VALIDO. Verifique que la pieza corresponda al modelo.";
        private const string MensajeDefectoVisual = "DEFECTO VISUAL DETECTADO. Revise la pieza.";

        /// <summary>
        /// Runs the full inspection. roiX..roiH crop every photo, the sub-ROIs become OpenCV rects,
        /// references come from the model folder under CarpetaPrileLix, and colorProfile, when
        /// valid, supplies LAB ranges for letters and piece. It returns early with OK false when
        /// the list is empty or the first photo yields no ROI; otherwise each photo is tried, votes
        /// are combined across photos, and the reference copies and mask are disposed before
        /// returning.
        /// </summary>
        public static ResultadoVision Analizar(
            List<byte[]> fotos,
            string numeroParte,
            string colorLetrasEsperado,
            string colorPiezaEsperado,
            int roiX, int roiY, int roiW, int roiH,
            List<Rectangle> subRois,
            VisionColorProfile colorProfile = null)
        {
            var swTotal = Stopwatch.StartNew();
            // Expected colours are filled first so even early returns report what was asked for.
            var resultado = new ResultadoVision {
                ColorLetrasEsperado = colorLetrasEsperado,
                ColorPiezaEsperado  = colorPiezaEsperado
            };

            // Decodes one JPEG and returns a clone of its ROI crop, or null when decoding fails or
            // the crop is empty. The clone is needed because the crop is a view into img, which is
            // disposed here.
            Mat DecodificarRoi(byte[] bytes)
            {
                Mat img = Cv2.ImDecode(bytes, ImreadModes.Color);
                if (img == null || img.Empty()) { img?.Dispose(); return null; }
                // Width and height are cut to what fits inside the image. Example: a 640-wide
                // image with roiX 600 and roiW 100 gives a 40-wide crop.
                var rect = new OpenCvSharp.Rect(
                    Math.Max(0, roiX), Math.Max(0, roiY),
                    Math.Min(roiW, img.Cols - roiX), Math.Min(roiH, img.Rows - roiY));
                // Zero or negative size means the ROI lies outside this photo.
                if (rect.Width <= 0 || rect.Height <= 0) { img.Dispose(); return null; }
                using (img)
                using (var recorte = new Mat(img, rect))
                    return recorte.Clone();
            }

            if (fotos == null || fotos.Count == 0)
            {
                resultado.OK = false;
                resultado.MotivoFallo = MensajeSinCaptura;
                return resultado;
            }

            // Null rather than an empty list when no sub-ROIs are given; downstream helpers read
            // null as having no letter areas, so the analysis mask becomes null and colour naming
            // uses DetectarColor on the whole ROI.
            List<OpenCvSharp.Rect> subRoisOcv = subRois?.Count > 0
                ? subRois.Select(sr => new OpenCvSharp.Rect(sr.X, sr.Y, sr.Width, sr.Height)).ToList()
                : null;

            // Same folder expression as PrecalentarModelo, so both reach the same cache entry.
            string carpeta = Path.Combine(CarpetaPrileLix, SanitizarNombre(numeroParte));
            // This direct scan is separate from the cache and is used only at the end: when it
            // finds no reference files, the part is reported as free of defects.
            var archivosRef = new List<string>();
            if (Directory.Exists(carpeta))
            {
                archivosRef.AddRange(Directory.GetFiles(carpeta, "roi_master_*.png")
                    .OrderBy(f => f));
                archivosRef.AddRange(Directory.GetFiles(carpeta, "roi_*.png")
                    .Where(f => !Path.GetFileName(f)
                        .StartsWith("roi_master_", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => f));
            }

            // ── Validar modelo con la primera foto ───────────────────────────
            Mat imgPrimera = DecodificarRoi(fotos[0]);
            if (imgPrimera == null)
            {
                resultado.OK = false;
                resultado.MotivoFallo = MensajeCapturaInvalida;
                return resultado;
            }

            // The first photo is processed on its own to name colours and to size the analysis
            // mask; its ROI also becomes the base of the marked image.
            var (primeraProcesada, primeraMascara, primeraRoi) = CydaRio.ProcesarImagenMat(imgPrimera, subRoisOcv);
            Mat roiPrimeraAjustada = primeraRoi;
            if (roiPrimeraAjustada == null)
            {
                resultado.OK = false;
                resultado.MotivoFallo = MensajeSinCaptura;
                return resultado;
            }

            // Chroma-based colour names: the whole ROI when there are no sub-ROIs, otherwise per
            // sub-ROI guided by the expected letter colour. These names decide ColorCorrecto only
            // when no valid LAB profile measurement is available.
            string colorLetFactor = !(subRoisOcv?.Count > 0)
                ? CydaRio.DetectarColor(roiPrimeraAjustada, primeraProcesada, "LETRAS", false)
                : CydaRio.DetectarColorSubRois(roiPrimeraAjustada, subRoisOcv, colorLetrasEsperado);
            string colorPiezaFactor = CydaRio.InferirColorPieza(colorLetFactor, roiPrimeraAjustada, primeraMascara);
            // Segmented LAB measurement of letters and piece; it is replaced after the loop by the
            // per-channel median over all valid photos.
            VisionColorMeasurement colorPrimera = CydaRio.MedirColorSeparado(
                roiPrimeraAjustada, subRoisOcv, colorLetrasEsperado, colorPiezaEsperado, colorProfile);
            bool colorProfileListo = colorProfile != null && colorProfile.IsValid && colorPrimera.EsValida;
            // Range checks with 3 as the margin argument; an in-range measurement makes the
            // detected name the expected one below.
            bool letPrimeraOK = colorProfileListo && colorProfile.Letras.Contains(colorPrimera.LetrasLab.Value, 3d);
            bool piePrimeraOK = colorProfileListo && colorProfile.Pieza.Contains(colorPrimera.PiezaLab.Value, 3d);
            if (letPrimeraOK) colorLetFactor = colorLetrasEsperado;
            if (piePrimeraOK) colorPiezaFactor = colorPiezaEsperado;

            // Cargar refs OK desde caché RAM (deserializar + aprender solo si cambió algo)
            var refsProcessed = MasterCache.ObtenerRefsCopia(carpeta, subRoisOcv);
            // Everything except the sub-ROI rectangles, sized from the first photo; null when
            // there are no sub-ROIs, which makes the helpers analyse the whole ROI.
            Mat mascaraAnalisis = CrearMascaraAnalisisDefectos(roiPrimeraAjustada.Size(), subRoisOcv);
            // The tolerance key is the model plus the file and sub-ROI fingerprint. The mask is
            // not part of the key, so the mask of the first call after a change decides the
            // learned tolerances.
            var toleranciasAprendidas = MasterCache.ObtenerTolerancia(
                SanitizarNombre(numeroParte), refsProcessed, CeldaAnalisis, mascaraAnalisis);
            resultado.ReferenciaGanadora = refsProcessed.Count > 0 ? $"{refsProcessed.Count} refs" : string.Empty;
            Console.WriteLine($"[CACHE] Refs OK en RAM: {refsProcessed.Count}");

            // ── Detectar diffs en todas las fotos ─────────────────────────────
            var votosGrandes   = new Dictionary<string, int>();
            // Like votosGrandes above for tolerance and dark-spot zones, this counts per zone the
            // photos in which a majority of the top references saw colour contamination.
            var votosColorSubRoi = new Dictionary<string, int>();
            var colorMedidas   = new List<VisionColorMeasurement>();
            // Kept for drawing: the first photo's processed ROI in its original, unaligned
            // position.
            Mat imgMarcada     = roiPrimeraAjustada.Clone();
            var superficiesRelieve = new List<ScratchReliefCandidate>();
            var rayonesCromaticos = new List<ScratchReliefCandidate>();
            // Counts photos whose alignment was accepted; it sets the consensus thresholds after
            // the loop.
            int alMenos        = 0;
            int diffIndex        = 0;
            // The shift of the first accepted photo, reused to place every zone box on the marked
            // image.
            int offsetRelieveX = 0;
            int offsetRelieveY = 0;
            bool offsetRelieveValido = false;

            foreach (var fotoBytes in fotos)
            {
                // Taken before any skip, so indices match positions in fotos and each photo counts
                // once when scratch clusters count distinct photos.
                int fotoIndex = diffIndex++;
                // An undecodable photo is skipped without counting as aligned.
                Mat roiActual = DecodificarRoi(fotoBytes);
                if (roiActual == null) continue;
                Mat roiColorNormalizado = null;
                Mat roiActualProcesada = null;
                Mat mejorDiffCrudo = null;
                Mat mejorRefCrudo = null;

                // Every continue inside this try still runs the finally block, so each Mat created
                // for the photo is disposed on every path.
                try
                {
                // Same CydaRio processing the references received, so photo and references are
                // compared in the same form.
                roiColorNormalizado = CydaRio.ProcesarImagenMat(roiActual, subRoisOcv).Item3;
                if (roiColorNormalizado == null) continue;

                VisionColorMeasurement medidaFoto = CydaRio.MedirColorSeparado(
                    roiColorNormalizado, subRoisOcv,
                    colorLetrasEsperado, colorPiezaEsperado, colorProfile);
                // Only valid segmentations enter the colour median; an invalid one is logged, but
                // the photo still goes on to the defect checks.
                if (medidaFoto.EsValida)
                {
                    colorMedidas.Add(medidaFoto);
                    Console.WriteLine(
                        $"[COLOR FOTO {fotoIndex + 1}] valida " +
                        $"letras=({medidaFoto.LetrasLab.Value.Val0:0.0}," +
                        $"{medidaFoto.LetrasLab.Value.Val1:0.0},{medidaFoto.LetrasLab.Value.Val2:0.0}) " +
                        $"pieza=({medidaFoto.PiezaLab.Value.Val0:0.0}," +
                        $"{medidaFoto.PiezaLab.Value.Val1:0.0},{medidaFoto.PiezaLab.Value.Val2:0.0}) " +
                        $"subRois={medidaFoto.SubRoisValidos}/{medidaFoto.SubRoisTotales}");
                }
                else
                {
                    Console.WriteLine(
                        $"[COLOR FOTO {fotoIndex + 1}] descartada: segmentacion invalida " +
                        $"subRois={medidaFoto.SubRoisValidos}/{medidaFoto.SubRoisTotales}");
                }

                // Per zone, how many of the top references produced a vote in this photo; each
                // reference adds at most one per zone.
                var scoredEnEsta = new Dictionary<string, int>();
                var colorCandidateScoresEnEsta = new Dictionary<string, int>();
                // The three references closest in brightness, colour and histogram, or fewer if
                // fewer are loaded.
                List<RefOkCache> topRefsParaFoto = SeleccionarTopRefs(
                    roiColorNormalizado, refsProcessed, 3, mascaraAnalisis);
                // Strict majority of the top references: 3 refs need 2, 2 refs need 2, 1 ref needs
                // 1. With no refs the minimum stays 1 but nothing is voted.
                int minRefsZona = Math.Max(1, topRefsParaFoto.Count / 2 + 1);
                int mejorScoreRefFoto = int.MaxValue;
                string mejorRefFoto = string.Empty;

                // First pass on the unaligned photo: its best reference only serves as the target
                // to align to, and its diff is discarded after alignment.
                SeleccionarMejorReferenciaParaFoto(
                    roiColorNormalizado, topRefsParaFoto, toleranciasAprendidas, CeldaAnalisis, mascaraAnalisis,
                    out mejorDiffCrudo, out mejorRefCrudo, out mejorScoreRefFoto, out mejorRefFoto);

                if (mejorDiffCrudo != null && mejorRefCrudo != null)
                {
                    AlignmentResult alineacionFoto;
                    // Returns a shifted copy of the photo in the reference's frame, or null when
                    // alignment is rejected.
                    roiActualProcesada = AlinearFotoAMaster(
                        roiColorNormalizado, mejorRefCrudo, subRoisOcv, mascaraAnalisis, out alineacionFoto);
                    Console.WriteLine(
                        $"[ALINEACION FOTO {fotoIndex + 1}] valida:{alineacionFoto.Valida} " +
                        $"metodo:{alineacionFoto.Metodo} anclas:{alineacionFoto.AnclasValidas} " +
                        $"dx:{alineacionFoto.Dx:0.00} dy:{alineacionFoto.Dy:0.00} " +
                        $"conf:{alineacionFoto.Confianza:0.000} " +
                        $"error:{alineacionFoto.ErrorAntes:0.00}->{alineacionFoto.ErrorDespues:0.00}");

                    // A photo that cannot be aligned gives no zone, spot, contamination or scratch
                    // evidence and does not raise alMenos, though its colour measurement was
                    // already kept.
                    if (!alineacionFoto.Valida || roiActualProcesada == null)
                    {
                        Console.WriteLine($"[ALINEACION FOTO {fotoIndex + 1}] descartada para defectos/relieve");
                        continue;
                    }

                    alMenos++;

                    // Only the first accepted photo's shift is kept for drawing; later photos may
                    // have shifted differently.
                    if (!offsetRelieveValido)
                    {
                        offsetRelieveX = (int)Math.Round(alineacionFoto.Dx);
                        offsetRelieveY = (int)Math.Round(alineacionFoto.Dy);
                        offsetRelieveValido = true;
                    }

                    // Released before the second pass overwrites the out parameters.
                    mejorDiffCrudo.Dispose(); mejorDiffCrudo = null;
                    mejorRefCrudo.Dispose(); mejorRefCrudo = null;
                    // Selection is repeated on the aligned image because similarity scores and
                    // per-zone diffs change once the photo is shifted.
                    topRefsParaFoto = SeleccionarTopRefs(
                        roiActualProcesada, refsProcessed, 3, mascaraAnalisis);
                    minRefsZona = Math.Max(1, topRefsParaFoto.Count / 2 + 1);
                    SeleccionarMejorReferenciaParaFoto(
                        roiActualProcesada, topRefsParaFoto, toleranciasAprendidas,
                        CeldaAnalisis, mascaraAnalisis, out mejorDiffCrudo, out mejorRefCrudo,
                        out mejorScoreRefFoto, out mejorRefFoto);

                    // No usable reference after alignment: the photo still counts as aligned but
                    // adds no votes.
                    if (mejorDiffCrudo == null || mejorRefCrudo == null) continue;
                    Console.WriteLine(
                        $"[BEST REF FOTO] master:{mejorRefFoto} scorePixeles:{mejorScoreRefFoto}");

                    Console.WriteLine(
                        $"[TOP REFS FOTO] {string.Join(", ", topRefsParaFoto.Select(r => r.NombreArchivo))} " +
                        $"minRefs:{minRefsZona}/{topRefsParaFoto.Count}");

                    var swVotos = Stopwatch.StartNew();

                    // The aligned photo is normalized once and compared against each top
                    // reference's cached normalized image.
                    using (Mat roiActualNormalizada = NormalizarRoiLocal(roiActualProcesada))
                    using (Mat roiActualBitwgr = new Mat())
                    using (Mat actualMaskFueraRangoPieza = new Mat())
                    {
                        // The Lab copy feeds the per-pixel out-of-piece-range mask used to ignore
                        // excesses that are only material reflections.
                        Cv2.CvtColor(roiActualProcesada, roiActualBitwgr, ColorConversionCodes.BGR2Lab);
                        // Margin 4 around the piece range. Without a valid profile the range is
                        // null and the helper marks every pixel as out of range, so the mask then
                        // filters nothing.
                        CrearMascaraFueraRangoLab(
                            roiActualBitwgr,
                            colorProfile != null && colorProfile.IsValid ? colorProfile.Pieza : null,
                            4, actualMaskFueraRangoPieza);

                        foreach (var refOKCachada in topRefsParaFoto)
                        {
                            using (Mat diffTol = CalcularDiffNormalizado(
                                roiActualNormalizada, refOKCachada.NormalizadaLocal))
                            {
                                var votosTolEnEsta = new Dictionary<string, int>();
                                // Per zone the threshold is the learned tolerance plus 10, never
                                // below 10, and a zone needs at least 12 pixels above it (more on
                                // partial edge cells).
                                VotarZonasFueraTolerancia(
                                    diffTol, 0, 0, votosTolEnEsta,
                                    CeldaAnalisis, toleranciasAprendidas, 10, 10, 12, mascaraAnalisis,
                                    actualMaskFueraRangoPieza, colorProfile);
                                // True only when letters and piece are both expected SILVER and a
                                // valid profile exists; it switches dark-spot detection to its
                                // SILVER mode.
                                bool manchasSilverMate = string.Equals(colorLetrasEsperado, colorPiezaEsperado, StringComparison.OrdinalIgnoreCase) &&
                                    string.Equals(colorLetrasEsperado, "SILVER", StringComparison.OrdinalIgnoreCase) &&
                                    colorProfile != null && colorProfile.IsValid;
                                // Dark-spot votes go into the same per-reference dictionary as
                                // tolerance votes, so both count toward the same zone consensus.
                                // They run for two-colour parts, or for SILVER on SILVER with a
                                // profile; other same-colour parts skip them.
                                if (string.Equals(colorLetrasEsperado, colorPiezaEsperado, StringComparison.OrdinalIgnoreCase) == false || manchasSilverMate)
                                {
                                    VotarManchasOscurasEnSubRois(
                                        roiActualProcesada, refOKCachada.Roi, subRoisOcv, votosTolEnEsta,
                                        CeldaAnalisis, colorProfile,
                                        detectarNegroSobreSilver: manchasSilverMate);
                                }
                                var votosColorEnEsta = new Dictionary<string, int>();
                                // Colour contamination is counted in its own dictionary because
                                // its cross-photo rule differs: it also needs at least two aligned
                                // photos.
                                VotarContaminacionColorEnSubRois(
                                    roiActualProcesada, refOKCachada.Roi, subRoisOcv, votosColorEnEsta,
                                    CeldaAnalisis, colorProfile);
                                foreach (var zona in votosColorEnEsta.Keys)
                                {
                                    if (!colorCandidateScoresEnEsta.ContainsKey(zona))
                                        colorCandidateScoresEnEsta[zona] = 0;
                                    colorCandidateScoresEnEsta[zona]++;
                                }
                                foreach (var zona in votosTolEnEsta.Keys)
                                {
                                    if (!scoredEnEsta.ContainsKey(zona)) scoredEnEsta[zona] = 0;
                                    scoredEnEsta[zona]++;
                                }
                            }
                        }
                    }

                    swVotos.Stop();

                    var swRelieve = Stopwatch.StartNew();
                    // Relief scratches use the best reference from the second pass and its diff;
                    // the alignment shift is stored on each candidate for drawing.
                    List<ScratchReliefCandidate> rayonesRelieveFoto = DetectarRayonesPorRelieve(
                        roiActualProcesada, mejorRefCrudo, mejorDiffCrudo, mascaraAnalisis, colorPiezaFactor, fotoIndex,
                        alineacionFoto.Dx, alineacionFoto.Dy);
                    // Chromatic lines outside the letters; their candidates are consolidated
                    // across photos like relief scratches.
                    List<ScratchReliefCandidate> rayonesCromaticosFoto = DetectarLineasCromaticasFueraLetras(
                        roiActualProcesada, mejorRefCrudo, mascaraAnalisis, fotoIndex,
                        alineacionFoto.Dx, alineacionFoto.Dy);
                    swRelieve.Stop();
                    Console.WriteLine(
                        $"[VISION TIEMPO FOTO {fotoIndex + 1}] votos:{swVotos.ElapsedMilliseconds}ms relieve:{swRelieve.ElapsedMilliseconds}ms");
                    if (rayonesRelieveFoto.Count > 0)
                        superficiesRelieve.AddRange(rayonesRelieveFoto);
                    if (rayonesCromaticosFoto.Count > 0)
                        rayonesCromaticos.AddRange(rayonesCromaticosFoto);

                    // Zonas que superan el minimo de referencias equivalentes de la misma foto
                    var votadasEnEsta = scoredEnEsta
                        .Where(kv => kv.Value >= minRefsZona)
                        .ToList();

                    Console.WriteLine(
                        $"[VOTOS NG POR ZONA] refsTop:{topRefsParaFoto.Count} " +
                        $"zonasCandidatas:{scoredEnEsta.Count} consenso:{votadasEnEsta.Count}");

                    // Each photo adds at most one vote per zone, so votosGrandes counts photos,
                    // not references.
                    foreach (var kv in votadasEnEsta)
                    {
                        if (!votosGrandes.ContainsKey(kv.Key)) votosGrandes[kv.Key] = 0;
                        votosGrandes[kv.Key]++;
                    }

                    // Same majority rule as for tolerance zones, applied to the contamination
                    // votes.
                    var colorCandidatasReales = colorCandidateScoresEnEsta
                        .Where(kv => kv.Value >= minRefsZona)
                        .ToList();
                    Console.WriteLine(
                        $"[MANCHA COLOR CONSENSO] refsTop:{topRefsParaFoto.Count} candidatos:{colorCandidateScoresEnEsta.Count} consenso:{colorCandidatasReales.Count}");
                    foreach (var kv in colorCandidatasReales)
                    {
                        if (!votosColorSubRoi.ContainsKey(kv.Key)) votosColorSubRoi[kv.Key] = 0;
                        votosColorSubRoi[kv.Key]++;
                    }
                }
                }
                finally
                {
                    // Disposes what this iteration created; refsProcessed, the mask and the
                    // tolerance map outlive the loop.
                    mejorDiffCrudo?.Dispose();
                    mejorRefCrudo?.Dispose();
                    roiActualProcesada?.Dispose();
                    roiColorNormalizado?.Dispose();
                    roiActual.Dispose();
                }
            }

            // With at least one valid photo the colour verdict is recomputed from the per-channel
            // median; otherwise the first photo's measurement stands. The detected names are set
            // to the expected ones when the median is in range.
            if (colorMedidas.Count > 0)
            {
                colorPrimera = CrearMedicionColorMediana(colorMedidas);
                colorProfileListo = colorProfile != null && colorProfile.IsValid && colorPrimera.EsValida;
                letPrimeraOK = colorProfileListo && colorProfile.Letras.Contains(colorPrimera.LetrasLab.Value, 3d);
                piePrimeraOK = colorProfileListo && colorProfile.Pieza.Contains(colorPrimera.PiezaLab.Value, 3d);
                if (letPrimeraOK) colorLetFactor = colorLetrasEsperado;
                if (piePrimeraOK) colorPiezaFactor = colorPiezaEsperado;
                Console.WriteLine(
                    $"[COLOR MEDIANA] fotosValidas:{colorMedidas.Count}/{fotos.Count} " +
                    $"letras=({colorPrimera.LetrasLab.Value.Val0:0.0}," +
                    $"{colorPrimera.LetrasLab.Value.Val1:0.0},{colorPrimera.LetrasLab.Value.Val2:0.0}) " +
                    $"pieza=({colorPrimera.PiezaLab.Value.Val0:0.0}," +
                    $"{colorPrimera.PiezaLab.Value.Val1:0.0},{colorPrimera.PiezaLab.Value.Val2:0.0}) " +
                    $"rangoLetras:{letPrimeraOK} rangoPieza:{piePrimeraOK}");
            }

            // ── Calcular consenso ─────────────────────────────────────────────
            int minVotos = Math.Max(1, alMenos);
            // minVotos is alMenos but at least 1: with 3 aligned photos a zone needs votes from
            // all 3, with 1 aligned photo from that one, and with none no zone was voted.
            var consensoGrandes = votosGrandes.Where(kv => kv.Value >= minVotos).ToList();
            // Colour contamination must be seen in every aligned photo. With 3 aligned photos a
            // zone needs votes from all 3. With a single photo the minimum
            // becomes int.MaxValue, so one photo can never report colour contamination.
            int minFotosManchaColor = fotos.Count >= 2 && alMenos >= 2 ? alMenos : int.MaxValue;
            var consensoColorSubRoi = votosColorSubRoi.Where(kv => kv.Value >= minFotosManchaColor).ToList();
            // Any contamination zone confirmed in every aligned photo is enough to reject the
            // part.
            bool defectoPorAccionMecanica = consensoColorSubRoi.Count > 0;
            // El color tecnico es la medicion LAB de referencia: manchas y rayones son validaciones separadas.
            bool defectosRealesVisuales = consensoGrandes.Count > 0 || defectoPorAccionMecanica;

            // ── Resultado de defectos ─────────────────────────────────────────
            int fotosMinimasRelieve = fotos.Count >= 2 && alMenos >= 2 ? alMenos : int.MaxValue;
            // Clusters nearby candidates and keeps a cluster only if it holds candidates from at
            // least this many distinct photos.
            var rayonesReales = ConsolidarRayonesRelieve(superficiesRelieve, fotosMinimasRelieve);
            bool rayonesRelieveDetectados = rayonesReales.Count > 0;

            int fotosMinimasRayonColor = fotos.Count >= 2 && alMenos >= 2 ? alMenos : int.MaxValue;
            var rayonesColorReales = ConsolidarRayonesRelieve(rayonesCromaticos, fotosMinimasRayonColor);
            bool rayonesColorDetectados = rayonesColorReales.Count > 0;

            // Counts as valid with a single photo, with no loaded references, or when at least two
            // photos aligned. When it is false and the part fails, the capture-invalid message
            // takes priority over colour and defect messages.
            bool alineacionRelieveValida =
                fotos.Count < 2 ||
                refsProcessed.Count == 0 ||
                alMenos >= 2;

            Console.WriteLine(
                $"[VOTOS DEFECTO] Total zonas:{votosGrandes.Count} TolZonas:{toleranciasAprendidas.Count} Reales(={minVotos}/{fotos.Count}):{consensoGrandes.Count}");
            foreach (var kv in consensoGrandes)      Console.WriteLine($"  Zona {kv.Key}: {kv.Value}/{fotos.Count} fotos");
            Console.WriteLine($"[MANCHA COLOR SUBROI] candidatas:{votosColorSubRoi.Count} reales:{consensoColorSubRoi.Count} minFotos:{minFotosManchaColor}");
            Console.WriteLine($"[RAYON RELIEVE] candidatos:{superficiesRelieve.Count} reales:{rayonesReales.Count}");
            Console.WriteLine($"[LINEA COLOR] candidatos:{rayonesCromaticos.Count} reales:{rayonesColorReales.Count} minFotos:{fotosMinimasRayonColor}");

            // The union counts a zone once even when both checks confirmed it. Example: tolerance
            // zones 1_2 and 3_4 plus contamination zone 3_4 give 2.
            int defectosGrandesTotales = consensoGrandes.Select(kv => kv.Key).Union(consensoColorSubRoi.Select(kv => kv.Key)).Count();

            resultado.DefectosGrandes = defectosRealesVisuales ? defectosGrandesTotales : 0;
            resultado.Manchas         = defectosRealesVisuales ? defectosGrandesTotales : 0;
            resultado.DefectosChicos  = 0;
            resultado.RayonesRelieve  = rayonesReales.Count + rayonesColorReales.Count;
            resultado.AlineacionRelieveValida = alineacionRelieveValida;
            resultado.FotosAlineadas = alMenos;
            // Highest score among confirmed relief scratches and colour lines; the scores come
            // from different formulas (shape-based for relief, area or length for colour lines).
            resultado.ScoreRayonesRelieve = rayonesReales.Concat(rayonesColorReales).Any()
                ? rayonesReales.Concat(rayonesColorReales).Max(r => r.Score)
                : 0;
            // Example: 2 confirmed zones and 1 confirmed scratch give 2/10 + 1*0.05 = 0.25.
            resultado.PorcentajeDefecto = defectosRealesVisuales || rayonesRelieveDetectados || rayonesColorDetectados
                ? (defectosGrandesTotales / 10.0) + ((rayonesReales.Count + rayonesColorReales.Count) * 0.05)
                : 0;
            // No reference files in the folder means nothing to compare against, so the part is
            // reported without defects; otherwise alignment must be valid and no check may have
            // confirmed anything.
            resultado.SinDefectos = archivosRef.Count == 0 ||
                (alineacionRelieveValida && !defectosRealesVisuales && !rayonesRelieveDetectados && !rayonesColorDetectados);

            // ColorLetrasDetectado solo se promueve cuando la medicion segmentada esta dentro del rango LAB;
            // caso contrario se conserva la lectura crominancia-only (observabilidad).
            resultado.ColorLetrasDetectado     = letPrimeraOK ? colorLetrasEsperado : colorLetFactor;
            resultado.ColorPiezaDetectado      = piePrimeraOK ? colorPiezaEsperado  : colorPiezaFactor;
            resultado.SubRoisValidos           = colorPrimera.SubRoisValidos;
            resultado.SubRoisTotales           = colorPrimera.SubRoisTotales;
            resultado.ConfianzaSegmentacion    = colorPrimera.ConfianzaSegmentacion;
            resultado.ColorLetrasDentroRango   = letPrimeraOK;
            resultado.ColorPiezaDentroRango    = piePrimeraOK;
            // With a ready LAB profile both medians must be in range; without one the chroma names
            // must equal the expected strings exactly, which is a case-sensitive comparison.
            resultado.ColorCorrecto            = colorProfileListo
                ? letPrimeraOK && piePrimeraOK
                : (colorLetFactor == colorLetrasEsperado && colorPiezaFactor == colorPiezaEsperado);
            // 1 or 0, a match flag rather than a graded score.
            resultado.ScoreColorLetras         = resultado.ColorLetrasDetectado == resultado.ColorLetrasEsperado ? 1 : 0;
            resultado.ScoreColorPieza          = resultado.ColorPiezaDetectado  == resultado.ColorPiezaEsperado  ? 1 : 0;
            Console.WriteLine(
                $"[VISION CAUSA TECNICA] alineacion:{alineacionRelieveValida} " +
                $"color:{resultado.ColorCorrecto} manchas:{consensoGrandes.Count} " +
                $"manchasColor:{consensoColorSubRoi.Count} relieve:{rayonesReales.Count} " +
                $"lineasColor:{rayonesColorReales.Count}");

            // ── Imagen marcada ────────────────────────────────────────────────
            var mf = imgMarcada.Clone();

            // Dibujar solo defectos reales.
            foreach (var kv in defectosRealesVisuales
                    ? consensoGrandes
                    : new List<KeyValuePair<string,int>>())
            {
                // Zone keys are "zx_zy" cell indices; the box is 80x80 around the cell centre,
                // moved by the first aligned photo's shift. Example: key 3_2 with zero shift gives
                // centre (140,100) and rect (100,60,80,80), clipped to the image.
                var parts = kv.Key.Split('_');
                int zx = int.Parse(parts[0]) * CeldaAnalisis + 20 + offsetRelieveX;
                int zy = int.Parse(parts[1]) * CeldaAnalisis + 20 + offsetRelieveY;
                var rect = RectSeguro(new OpenCvSharp.Rect(zx - CeldaAnalisis, zy - CeldaAnalisis, 80, 80), mf.Size());
                if (rect.Width > 0 && rect.Height > 0)
                    Cv2.Rectangle(mf, rect, Scalar.Red, 2);
            }
            // Contamination zones need no extra guard: any of them already makes
            // defectosRealesVisuales true.
            foreach (var kv in consensoColorSubRoi)
            {
                var parts = kv.Key.Split('_');
                int zx = int.Parse(parts[0]) * CeldaAnalisis + 20 + offsetRelieveX;
                int zy = int.Parse(parts[1]) * CeldaAnalisis + 20 + offsetRelieveY;
                var rect = RectSeguro(new OpenCvSharp.Rect(zx - CeldaAnalisis, zy - CeldaAnalisis, 80, 80), mf.Size());
                if (rect.Width > 0 && rect.Height > 0)
                    Cv2.Rectangle(mf, rect, Scalar.Red, 2);
            }

            // Each scratch's box and line are shifted by its own photo's alignment offset and
            // clamped to the image.
            foreach (var relieve in rayonesReales)
            {
                var rect = TrasladarRect(relieve.Bounds, relieve.OffsetX, relieve.OffsetY, mf.Size());
                var p1 = TrasladarPunto(relieve.LineStart, relieve.OffsetX, relieve.OffsetY, mf.Size());
                var p2 = TrasladarPunto(relieve.LineEnd, relieve.OffsetX, relieve.OffsetY, mf.Size());
                Cv2.Rectangle(mf, rect, Scalar.Red, 2);
                Cv2.Line(mf, p1, p2, Scalar.Red, 2);
            }
            foreach (var rayon in rayonesColorReales)
            {
                var rect = TrasladarRect(rayon.Bounds, rayon.OffsetX, rayon.OffsetY, mf.Size());
                var p1 = TrasladarPunto(rayon.LineStart, rayon.OffsetX, rayon.OffsetY, mf.Size());
                var p2 = TrasladarPunto(rayon.LineEnd, rayon.OffsetX, rayon.OffsetY, mf.Size());
                // Scalar(0,0,255) is red in BGR order too, so every defect mark is drawn red.
                Cv2.Rectangle(mf, rect, new Scalar(0, 0, 255), 2);
                Cv2.Line(mf, p1, p2, new Scalar(0, 0, 255), 2);
            }

            resultado.ImagenMarcada = mf.ToBytes(".png");
            // Final verdict; the message below names the first failed check.
            resultado.OK = resultado.ColorCorrecto && resultado.SinDefectos;
            resultado.MotivoFallo = ConstruirMensajeProductivo(
                resultado.OK, alineacionRelieveValida, resultado.ColorCorrecto, resultado.SinDefectos);

            Console.WriteLine(
                $"[VISION] NP:{numeroParte} | Letras:{colorLetFactor} Pieza:{colorPiezaFactor} | Color:{(resultado.ColorCorrecto ? "OK":"NG")} "
                + $"Defectos:{(resultado.SinDefectos ? "OK":"NG")} | OK:{resultado.OK}");
            swTotal.Stop();
            Console.WriteLine(
                $"[VISION TIEMPO] total:{swTotal.ElapsedMilliseconds}ms fotos:{fotos.Count} refs:{refsProcessed.Count}");

            // The copies from ObtenerRefsCopia belong to this call and are released here; the
            // cached originals stay in MasterCache.
            mascaraAnalisis?.Dispose();
            foreach (var r in refsProcessed)
            {
                r.Roi?.Dispose();
                r.NormalizadaLocal?.Dispose();
            }
            return resultado;
        }

        /// <summary>
        /// Maps the checks to one message in priority order: OK gives an empty string, then
        /// capture/alignment, then colour, then defects. If none of the flags explains the failure,
        /// the generic no-capture message is returned.
        /// </summary>
        private static string ConstruirMensajeProductivo(
            bool ok,
            bool capturaValida,
            bool colorCorrecto,
            bool sinDefectos)
        {
            if (ok)
                return string.Empty;
            if (!capturaValida)
                return MensajeCapturaInvalida;
            if (!colorCorrecto)
                return MensajeColorInvalido;
            if (!sinDefectos)
                return MensajeDefectoVisual;
            return MensajeSinCaptura;
        }

        // ── Precalentar cache — llamar al seleccionar un NP para que
        // la primera scan ya encuentre refs y tolerancia decodificadas ─────────
        public static void PrecalentarModelo(
            string numeroParte, List<Rectangle> subRois)
        {
            // Blank part numbers are ignored. The work runs on a thread-pool task that is not
            // awaited, so the call returns at once and errors are only logged.
            if (string.IsNullOrWhiteSpace(numeroParte)) return;
            List<OpenCvSharp.Rect> subRoisOcv = subRois?.Count > 0
                ? subRois.Select(sr => new OpenCvSharp.Rect(sr.X, sr.Y, sr.Width, sr.Height)).ToList()
                : null;
            Task.Run(() =>
            {
                try
                {
                    var sw = Stopwatch.StartNew();
                    // Same folder and sanitized key as Analizar, so a later analysis of this model
                    // finds the references and tolerances ready.
                    string carpeta = Path.Combine(CarpetaPrileLix, SanitizarNombre(numeroParte));
                    // A copy, as in Analizar: an analysis of another model may replace and
                    // dispose the shared set while warm-up still reads it.
                    var refs = MasterCache.ObtenerRefsCopia(carpeta, subRoisOcv);
                    if (refs.Count > 0)
                    {
                        // The mask is sized from the first reference, since no photo exists yet.
                        using (var mascaraAnalisis = CrearMascaraAnalisisDefectos(refs[0].Roi.Size(), subRoisOcv))
                            MasterCache.ObtenerTolerancia(SanitizarNombre(numeroParte), refs, CeldaAnalisis, mascaraAnalisis);
                    }
                    foreach (var r in refs)
                    {
                        r.Roi?.Dispose();
                        r.NormalizadaLocal?.Dispose();
                    }
                    sw.Stop();
                    Console.WriteLine(
                        $"[VISION PRECALENTAR] modelo:{numeroParte} refs:{refs.Count} tiempo:{sw.ElapsedMilliseconds}ms");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[VISION PRECALENTAR] {numeroParte}: {ex.Message}");
                }
            });
        }

        // ── Votar zonas ───────────────────────────────────────────────────────
        private static void VotarZonas(Mat diff, int offsetX, int offsetY,
            Dictionary<string,int> votos, int celda, int minPixelesCelda = 20)
        {
            // Marks every evaluable cell holding at least the minimum count of non-zero diff
            // pixels as a vote for its zone key, shifted by the offset. Example: celda 40, offset
            // 0, x 80 gives zx (0 + 80 + 20) / 40 = 2.
            Console.WriteLine($"[VOTAR] pixeles en diff:{Cv2.CountNonZero(diff)} offset:({offsetX},{offsetY})");
            for (int y = 0; y < diff.Rows; y += celda)
                for (int x = 0; x < diff.Cols; x += celda)
                {
                    var celdaRect = RectCeldaSegura(diff, x, y, celda);
                    // Edge remnants smaller than 45% of a cell are skipped.
                    if (!DebeEvaluarCelda(celdaRect, celda)) continue;
                    using (var celdaMat = new Mat(diff, celdaRect))
                    {
                        int count = Cv2.CountNonZero(celdaMat);
                        if (count < MinPixelesParaCelda(celdaRect, celda, minPixelesCelda)) continue;
                        int zx = (offsetX + x + celda / 2) / celda;
                        int zy = (offsetY + y + celda / 2) / celda;
                        string k = $"{zx}_{zy}";
                        if (!votos.ContainsKey(k)) votos[k] = 0;
                        votos[k]++;
                        Console.WriteLine($"  [VOTO] zona:{k} px:{count} ({votos[k]} votos)");
                    }
                }
            Console.WriteLine($"[VOTAR] zonas votadas:{votos.Count}");
        }

        // ── Diff usando solo color (ignora profundidad OpenCV) ────────────────
        private static Mat CalcularDiffColorPuro(Mat roiImg, Mat roiRef, Mat maskAnalisis = null)
        {
            // Igualar tamaño antes de comparar
            Mat roiRefAlineada = roiRef;
            // Holds a resized copy only when sizes differ; disposed at the end, while roiRef
            // itself is left as it is.
            Mat roiRefResized = null;
            if (roiImg.Size() != roiRef.Size())
            {
                roiRefResized = new Mat();
                Cv2.Resize(roiRef, roiRefResized, roiImg.Size(), 0, 0, InterpolationFlags.Linear);
                roiRefAlineada = roiRefResized;
            }

            // Convertir ambas a gris y comparar intensidad
            Mat grayImg = new Mat();
            Mat grayRef = new Mat();
            Cv2.CvtColor(roiImg,      grayImg, ColorConversionCodes.BGR2GRAY);
            Cv2.CvtColor(roiRefAlineada, grayRef, ColorConversionCodes.BGR2GRAY);

            // Both sides are flattened by NormalizarIluminacionLocal before subtracting, so slow
            // lighting changes cancel out and local contrast differences remain.
            Mat normImg = NormalizarIluminacionLocal(grayImg);
            Mat normRef = NormalizarIluminacionLocal(grayRef);

            Mat diff = new Mat();
            Cv2.Absdiff(normImg, normRef, diff);
            normImg.Dispose(); normRef.Dispose();
            grayImg.Dispose(); grayRef.Dispose();
            roiRefResized?.Dispose();
            return diff;
        }

        /// <summary>
        /// BGR to gray, then local normalization; the gray intermediate is disposed and the caller
        /// owns the result.
        /// </summary>
        private static Mat NormalizarRoiLocal(Mat roiBgr)
        {
            using (Mat gray = new Mat())
            {
                Cv2.CvtColor(roiBgr, gray, ColorConversionCodes.BGR2GRAY);
                return NormalizarIluminacionLocal(gray);
            }
        }

        /// <summary>
        /// Absolute per-pixel difference of two normalized images; the reference is stretched to
        /// the current size when they differ, so a size mismatch still yields a diff.
        /// </summary>
        private static Mat CalcularDiffNormalizado(Mat actualNormalizada, Mat refNormalizada)
        {
            Mat refAlineada = refNormalizada;
            Mat refResized = null;
            if (actualNormalizada.Size() != refNormalizada.Size())
            {
                refResized = new Mat();
                Cv2.Resize(refNormalizada, refResized, actualNormalizada.Size(), 0, 0, InterpolationFlags.Linear);
                refAlineada = refResized;
            }

            Mat diff = new Mat();
            Cv2.Absdiff(actualNormalizada, refAlineada, diff);
            refResized?.Dispose();
            return diff;
        }

        /// <summary>
        /// Removes slow lighting gradients: a Gaussian blur with sigma 25 estimates the background,
        /// which is subtracted in float, re-centred at 128 and saturated back to 8 bits. Example: a
        /// pixel of 200 on a background of 150 becomes 178; one 140 below its background becomes 0.
        /// </summary>
        private static Mat NormalizarIluminacionLocal(Mat gray)
        {
            using (Mat background = new Mat())
            using (Mat grayFloat = new Mat())
            using (Mat backgroundFloat = new Mat())
            using (Mat normalized = new Mat())
            {
                Cv2.GaussianBlur(gray, background, new Size(0, 0), 25);
                gray.ConvertTo(grayFloat, MatType.CV_32FC1);
                background.ConvertTo(backgroundFloat, MatType.CV_32FC1);
                Cv2.Subtract(grayFloat, backgroundFloat, normalized);
                Cv2.Add(normalized, Scalar.All(128), normalized);

                Mat result = new Mat();
                normalized.ConvertTo(result, MatType.CV_8UC1);
                return result;
            }
        }

        /// <summary>
        /// Mean of the gray image inside the mask, falling back to the whole image when the mask is
        /// missing, of another size or has 80 or fewer pixels.
        /// </summary>
        private static Scalar MediaGris(Mat gray, Mat maskAnalisis)
        {
            if (maskAnalisis != null &&
                !maskAnalisis.Empty() &&
                maskAnalisis.Size() == gray.Size() &&
                Cv2.CountNonZero(maskAnalisis) > 80)
            {
                return Cv2.Mean(gray, maskAnalisis);
            }

            return Cv2.Mean(gray);
        }

        /// <summary>
        /// Votes zones where the photo shows a dark blotch inside the letter rectangles that the
        /// reference lacks. Candidate pixels must be darker than the reference after normalization,
        /// sit where the reference is bright enough and, with a valid letter range, where the
        /// reference pixel has letter colour. Contours passing area, size and density limits vote
        /// for the zone of their box centre. detectarNegroSobreSilver loosens the limits and adds
        /// raw-gray evidence.
        /// </summary>
        private static void VotarManchasOscurasEnSubRois(
            Mat roiImg,
            Mat roiRef,
            List<OpenCvSharp.Rect> subRoisOcv,
            Dictionary<string, int> votos,
            int celda,
            VisionColorProfile colorProfile,
            bool detectarNegroSobreSilver = false)
        {
            if (roiImg == null || roiImg.Empty() || roiRef == null || roiRef.Empty()) return;
            // Without sub-ROIs there are no letter areas to inspect.
            if (subRoisOcv == null || subRoisOcv.Count == 0) return;

            Mat refParaFondo = roiRef;
            Mat resized = null;
            if (roiImg.Size() != roiRef.Size())
            {
                resized = new Mat();
                Cv2.Resize(roiRef, resized, roiImg.Size(), 0, 0, InterpolationFlags.Linear);
                refParaFondo = resized;
            }

            // mascaraLetras starts black and the sub-ROI rectangles are painted white below, so
            // every test is limited to the letter areas.
            using (var mascaraLetras = new Mat(roiImg.Size(), MatType.CV_8UC1, Scalar.All(0)))
            using (var grayActual = new Mat())
            using (var grayRef = new Mat())
            using (var normActual = new Mat())
            using (var normRef = new Mat())
            using (var limiteOscuridad = new Mat())
            using (var limiteBrillo = new Mat())
            using (var limitePieza = new Mat())
            using (var manchas = new Mat())
            using (var maskFondoLab = new Mat())
            using (var kernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(3, 3)))
            using (var kernelGrande = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(5, 5)))
            {
                foreach (var subRoi in subRoisOcv)
                {
                    var safeRect = RectSeguro(subRoi, roiImg.Size());
                    if (safeRect.Width > 0 && safeRect.Height > 0)
                        Cv2.Rectangle(mascaraLetras, safeRect, Scalar.White, -1);
                }

                Cv2.CvtColor(roiImg, grayActual, ColorConversionCodes.BGR2GRAY);
                Cv2.CvtColor(refParaFondo, grayRef, ColorConversionCodes.BGR2GRAY);
                using (var normActualTmp = NormalizarIluminacionLocal(grayActual))
                using (var normRefTmp = NormalizarIluminacionLocal(grayRef))
                {
                    normActualTmp.CopyTo(normActual);
                    normRefTmp.CopyTo(normRef);
                }

                // Si la foto actual es mas oscura que la referencia en una zona donde
                // la CNC no corto, queda un hueco aunque el color sea bueno.
                Cv2.Subtract(normRef, normActual, manchas);
                // Subtract saturates at 0, so only pixels darker in the photo remain; they need a
                // drop above 38 levels.
                Cv2.Threshold(manchas, limiteOscuridad, 38, 255, ThresholdTypes.Binary);

                // Evita capturar textura normal y bordes: pedimos contraste fuerte respecto de lo cercano.
                Cv2.Threshold(normRef, limitePieza, 65, 255, ThresholdTypes.Binary);
                // BinaryInv keeps photo pixels of 90 or less, while the line above keeps reference
                // pixels above 65: the reference must look like surface while the photo looks
                // dark.
                Cv2.Threshold(normActual, limiteBrillo, 90, 255, ThresholdTypes.BinaryInv);
                Cv2.BitwiseAnd(limiteOscuridad, limitePieza, manchas); // requiere pieza real y reduce ruido de frentes brillantes
                Cv2.BitwiseAnd(manchas, limiteBrillo, manchas);
                Cv2.BitwiseAnd(manchas, mascaraLetras, manchas);

                // With a valid letter range, candidates must also sit where the reference pixel
                // has letter colour (margin 5); maskFondoLab stays empty otherwise.
                if (colorProfile != null && colorProfile.IsValid &&
                    colorProfile.Letras != null && colorProfile.Letras.IsValid)
                {
                    CrearMascaraDentroRangoLab(refParaFondo, colorProfile.Letras, 5d, maskFondoLab);
                    Cv2.BitwiseAnd(manchas, maskFondoLab, manchas);
                }

                // The extra gray evidence needs maskFondoLab, so it only runs when the letter
                // range was valid.
                if (detectarNegroSobreSilver && !maskFondoLab.Empty())
                {
                    // En SILVER el reflejo claro vecino puede reducir luminancia; aqui usamos G como evidencia adicional.
                    using (var difGris = new Mat())
                    using (var limiteDifGris = new Mat())
                    using (var limiteOscuroLocal = new Mat())
                    using (var limiteGrisLocal = new Mat())
                    using (var manchasDifGris = new Mat())
                    {
                        // Raw gray, not normalized: reference at least 43 levels brighter than the
                        // photo, photo at most 125, reference above 145, all inside the letter
                        // areas and letter colour; these pixels join the normalized candidates.
                        Cv2.Subtract(grayRef, grayActual, difGris);
                        Cv2.Threshold(difGris, limiteDifGris, 42, 255, ThresholdTypes.Binary);
                        Cv2.Threshold(grayActual, limiteOscuroLocal, 125, 255, ThresholdTypes.BinaryInv);
                        Cv2.Threshold(grayRef, limiteGrisLocal, 145, 255, ThresholdTypes.Binary);
                        Cv2.BitwiseAnd(limiteDifGris, limiteOscuroLocal, manchasDifGris);
                        Cv2.BitwiseAnd(manchasDifGris, limiteGrisLocal, manchasDifGris);
                        Cv2.BitwiseAnd(manchasDifGris, mascaraLetras, manchasDifGris);
                        Cv2.BitwiseAnd(manchasDifGris, maskFondoLab, manchasDifGris);
                        Cv2.BitwiseOr(manchas, manchasDifGris, manchas);
                    }
                }

                // SILVER mode closes twice to merge fragmented spots; otherwise a 3x3 opening
                // first removes isolated pixels before the 5x5 closing.
                if (detectarNegroSobreSilver)
                    Cv2.MorphologyEx(manchas, manchas, MorphTypes.Close, kernelGrande);
                else
                    Cv2.MorphologyEx(manchas, manchas, MorphTypes.Open, kernel);
                Cv2.MorphologyEx(manchas, manchas, MorphTypes.Close, kernelGrande);

                int pixelesCandidatos = Cv2.CountNonZero(manchas);
                // No candidate pixels means no contours to check.
                if (pixelesCandidatos <= 0) return;

                Cv2.FindContours(manchas, out Point[][] contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
                int manchasDetectadas = 0;
                foreach (var manchaContour in contours)
                {
                    double area = Cv2.ContourArea(manchaContour);
                    // Limits differ by mode: area 16, sides 2 pixels and 30% fill in SILVER mode,
                    // against 35, 5 and 35% otherwise.
                    double minAreaMancha = detectarNegroSobreSilver ? 16 : 35;
                    if (area < minAreaMancha) continue;

                    var bounds = Cv2.BoundingRect(manchaContour);
                    int minDimParaMancha = detectarNegroSobreSilver ? 2 : 5;
                    if (bounds.Width < minDimParaMancha || bounds.Height < minDimParaMancha) continue;

                    // Density is candidate pixels over bounding-box area. Example: 60 pixels in a
                    // 10x12 box give 0.50, which passes either mode.
                    double densidad;
                    using (var recorte = new Mat(manchas, bounds))
                        densidad = Cv2.CountNonZero(recorte) / (double)Math.Max(1, bounds.Width * bounds.Height);

                    double densidadMinMancha = detectarNegroSobreSilver ? 0.30 : 0.35;
                    if (densidad < densidadMinMancha) continue;

                    // Zone from the contour's box centre with no offset; a second contour in the
                    // same zone only raises its count, and the caller looks only at which keys
                    // exist.
                    int zx = (bounds.X + bounds.Width / 2) / celda;
                    int zy = (bounds.Y + bounds.Height / 2) / celda;
                    string k = $"{zx}_{zy}";
                    if (!votos.ContainsKey(k)) votos[k] = 0;
                    votos[k]++;
                    manchasDetectadas++;
                    Console.WriteLine(
                        $"  [MANCHA NEGRA SUBROI] zona:{k} area:{area:0.#} densidad:{densidad:0.00} bounds:{bounds.Width}x{bounds.Height} ({votos[k]} votos)");
                }

                if (manchasDetectadas > 0)
                    Console.WriteLine($"[MANCHA NEGRA SUBROI] pixeles:{pixelesCandidatos} contornos:{manchasDetectadas}");
            }

            resized?.Dispose();
        }

        /// <summary>
        /// Marks letter-area pixels whose colour has moved away from the letter colour the
        /// reference shows there, to a colour that fits neither the letter nor the piece range. It
        /// needs a valid profile and sub-ROIs. Each zone whose cleaned contour passes the size,
        /// count and density limits is set to 1, so one call gives a zone at most one vote.
        /// </summary>
        private static void VotarContaminacionColorEnSubRois(
            Mat roiImg,
            Mat roiRef,
            List<OpenCvSharp.Rect> subRoisOcv,
            Dictionary<string, int> votos,
            int celda,
            VisionColorProfile colorProfile)
        {
            if (roiImg == null || roiImg.Empty() || roiRef == null || roiRef.Empty() ||
                subRoisOcv == null || subRoisOcv.Count == 0 || colorProfile == null || !colorProfile.IsValid) return;

            Mat refParaColor = roiRef;
            Mat resized = null;
            if (roiImg.Size() != roiRef.Size())
            {
                resized = new Mat();
                Cv2.Resize(roiRef, resized, roiImg.Size(), 0, 0, InterpolationFlags.Linear);
                refParaColor = resized;
            }

            // Looser limits and a closing instead of an opening are used when the profile expects
            // SILVER letters on a SILVER piece.
            bool esSilverMate =
                string.Equals(colorProfile.ColorLetrasEsperado, "SILVER", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(colorProfile.ColorPiezaEsperado, "SILVER", StringComparison.OrdinalIgnoreCase);

            using (var labActual = new Mat())
            using (var labRef = new Mat())
            using (var fueraLetras = new Mat())
            using (var rangoReferencia = new Mat())
            using (var mascaraManchas = new Mat(roiImg.Size(), MatType.CV_8UC1, Scalar.All(0)))
            using (var maskFueraRefinado = new Mat())
            using (var kernelCompacto = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(3, 3)))
            using (var kernelLetraRef = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(3, 3)))
            {
                Cv2.CvtColor(roiImg, labActual, ColorConversionCodes.BGR2Lab);
                Cv2.CvtColor(refParaColor, labRef, ColorConversionCodes.BGR2Lab);
                // Reference pixels inside the letter range, margin 5.
                CrearMascaraDentroRangoLab(refParaColor, colorProfile.Letras, 5d, rangoReferencia);
                // Eroding removes the one-pixel border of the reference letter areas; fueraLetras
                // then holds the eroded in-letter reference pixels.
                Cv2.Erode(rangoReferencia, fueraLetras, kernelLetraRef, iterations: 1);

                foreach (var subRoi in subRoisOcv)
                {
                    var safeRect = RectSeguro(subRoi, roiImg.Size());
                    if (safeRect.Width <= 0 || safeRect.Height <= 0) continue;

                    for (int y = safeRect.Y; y < safeRect.Bottom; y++)
                    {
                        for (int x = safeRect.X; x < safeRect.Right; x++)
                        {
                            // Only pixels where the reference clearly shows letter colour are
                            // examined.
                            if (fueraLetras.At<byte>(y, x) == 0) continue;

                            var labLocal = labActual.At<Vec3b>(y, x);
                            var labReferencia = labRef.At<Vec3b>(y, x);
                            var p = new Scalar(labLocal[0], labLocal[1], labLocal[2]);
                            var r = new Scalar(labReferencia[0], labReferencia[1], labReferencia[2]);
                            // fueraLetras2 is true when the photo pixel is outside the letter
                            // range and dentroPieza when it is outside the piece range; both must
                            // hold.
                            bool fueraLetras2 = !colorProfile.Letras.Contains(p, 5d);
                            bool dentroPieza = !colorProfile.Pieza.Contains(p, 5d);
                            if (!fueraLetras2 || !dentroPieza) continue;

                            double distLetras = DistanciaCromaticaFueraRango(p, colorProfile.Letras);
                            double distPieza = DistanciaCromaticaFueraRango(p, colorProfile.Pieza);
                            // The pixel's a/b chroma must also be at least 10 away from both
                            // ranges, so near-miss shades are ignored.
                            if (distLetras < 10 || distPieza < 10) continue;

                            // La referencia debe conservar color de letra aunque el gris local este fuera por sombra o luz.
                            if (!colorProfile.Letras.Contains(r, 5d)) continue;

                            // Chroma shift against the reference pixel. Example: Δa 15 and Δb 10
                            // sum to 25 and pass; 12 and 11 sum to 23 and do not.
                            int difA = Math.Abs(labLocal[1] - labReferencia[1]);
                            int difB = Math.Abs(labLocal[2] - labReferencia[2]);
                            // El borde del reflejo puede parecer silver por tolerancia amplia; exigimos un corrimiento claro antes de marcar.
                            bool corrimientoCromatico = difA + difB >= 24;
                            if (!corrimientoCromatico) continue;

                            mascaraManchas.Set<byte>(y, x, 255);
                        }
                    }
                }

                if (esSilverMate)
                {
                    Cv2.MorphologyEx(mascaraManchas, maskFueraRefinado, MorphTypes.Close, kernelCompacto);
                }
                else
                {
                    Cv2.MorphologyEx(mascaraManchas, maskFueraRefinado, MorphTypes.Open, kernelCompacto);
                }
                Cv2.FindContours(maskFueraRefinado, out Point[][] contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);

                var zonasDetectadas = new HashSet<string>();
                foreach (var contour in contours)
                {
                    var bounds = Cv2.BoundingRect(contour);
                    // Limits per mode: box at least 2x2, 8 pixels and 25% density for SILVER; 4x4,
                    // 35 pixels and 35% otherwise.
                    int minDimContamin = esSilverMate ? 2 : 4;
                    if (bounds.Width < minDimContamin || bounds.Height < minDimContamin)
                        continue;

                    int candidatos;
                    using (var recorte = new Mat(maskFueraRefinado, bounds))
                        candidatos = Cv2.CountNonZero(recorte);
                    int minCandidatosMancha = esSilverMate ? 8 : 35;
                    if (candidatos < minCandidatosMancha)
                        continue;
                    double densidadColorMin = esSilverMate ? 0.25 : 0.35;
                    if (candidatos / (double)Math.Max(1, bounds.Width * bounds.Height) < densidadColorMin)
                        continue;

                    int zx = (bounds.X + bounds.Width / 2) / celda;
                    int zy = (bounds.Y + bounds.Height / 2) / celda;
                    string k = $"{zx}_{zy}";
                    // A second contour in a zone already marked is skipped.
                    if (!zonasDetectadas.Add(k)) continue;

                    // Set rather than incremented: the caller counts how many references marked a
                    // zone, so each reference marks it at most once.
                    votos[k] = 1;
                    Console.WriteLine(
                        $"  [MANCHA COLOR SUBROI] zona:{k} px:{candidatos} " +
                        $"densidad:{candidatos / (double)Math.Max(1, bounds.Width * bounds.Height):0.00} " +
                        $"bounds:{bounds.Width}x{bounds.Height}");
                }
            }

            resized?.Dispose();
        }

        /// <summary>
        /// Intersection of rect with an image of the given size; width or height become 0 when they
        /// do not overlap. Example: (-5,10,20,20) in 100x100 gives (0,10,15,20).
        /// </summary>
        private static OpenCvSharp.Rect RectSeguro(
            OpenCvSharp.Rect rect,
            OpenCvSharp.Size size)
        {
            int x = Math.Max(0, rect.X);
            int y = Math.Max(0, rect.Y);
            int right = Math.Min(size.Width, rect.X + rect.Width);
            int bottom = Math.Min(size.Height, rect.Y + rect.Height);
            return new OpenCvSharp.Rect(x, y, Math.Max(0, right - x), Math.Max(0, bottom - y));
        }

        /// <summary>
        /// Euclidean distance in the a/b plane from a colour to the range box, ignoring L; 0 inside
        /// the box. Example: a 140 with AMax 130 and b inside its bounds gives 10. A null or
        /// invalid range gives double.MaxValue, which passes any minimum-distance test.
        /// </summary>
        private static double DistanciaCromaticaFueraRango(Scalar lab, VisionLabRange rango)
        {
            if (rango == null || !rango.IsValid) return double.MaxValue;
            double da = lab.Val1 < rango.AMin ? rango.AMin - lab.Val1 :
                lab.Val1 > rango.AMax ? lab.Val1 - rango.AMax : 0;
            double db = lab.Val2 < rango.BMin ? rango.BMin - lab.Val2 :
                lab.Val2 > rango.BMax ? lab.Val2 - rango.BMax : 0;
            return Math.Sqrt(da * da + db * db);
        }

        /// <summary>
        /// Builds one measurement from each channel's median over the valid photos, so the result
        /// need not equal any single photo. Example: letter L values 60, 62 and 90 give 62.
        /// </summary>
        private static VisionColorMeasurement CrearMedicionColorMediana(List<VisionColorMeasurement> mediciones)
        {
            var validas = mediciones.Where(m => m != null && m.EsValida && m.LetrasLab.HasValue && m.PiezaLab.HasValue).ToList();
            // No valid measurement: a fresh default instance is returned.
            if (validas.Count == 0) return new VisionColorMeasurement();
            var letras = new Scalar(
                Mediana(validas.Select(m => m.LetrasLab.Value.Val0)),
                Mediana(validas.Select(m => m.LetrasLab.Value.Val1)),
                Mediana(validas.Select(m => m.LetrasLab.Value.Val2)));
            var pieza = new Scalar(
                Mediana(validas.Select(m => m.PiezaLab.Value.Val0)),
                Mediana(validas.Select(m => m.PiezaLab.Value.Val1)),
                Mediana(validas.Select(m => m.PiezaLab.Value.Val2)));
            // SubRoisTotales is kept at least 1; only the fields listed here are set.
            return new VisionColorMeasurement
            {
                LetrasLab = letras,
                PiezaLab = pieza,
                SubRoisValidos = (int)Math.Round(Mediana(validas.Select(m => (double)m.SubRoisValidos))),
                SubRoisTotales = Math.Max(1, (int)Math.Round(Mediana(validas.Select(m => (double)m.SubRoisTotales)))),
                PorcentajeLetrasUtiles = Mediana(validas.Select(m => m.PorcentajeLetrasUtiles)),
                PorcentajePiezaUtil = Mediana(validas.Select(m => m.PorcentajePiezaUtil)),
            };
        }

        /// <summary>
        /// Median with the mean of the middle two for even counts and 0 for no values. Example:
        /// {3,1,2} gives 2, {4,1,3,2} gives 2.5.
        /// </summary>
        private static double Mediana(IEnumerable<double> valores)
        {
            var ordered = valores.OrderBy(v => v).ToArray();
            if (ordered.Length == 0) return 0;
            int mid = ordered.Length / 2;
            return ordered.Length % 2 == 1 ? ordered[mid] : (ordered[mid - 1] + ordered[mid]) / 2.0;
        }

        // Construye un mapa de tolerancia por zona aprendiendo las variaciones normales entre las referencias OK.
        private static Dictionary<string, byte> AprenderToleranciaColorPuro(
            List<RefOkCache> refsProcessed, int celda, Mat maskAnalisis)
        {
            var swTol = Stopwatch.StartNew();
            var tolerancias = new Dictionary<string, byte>();
            // Fewer than two references give an empty map, and VotarZonasFueraTolerancia then uses
            // only its base threshold everywhere.
            if (refsProcessed == null || refsProcessed.Count < 2)
            {
                Console.WriteLine("[TOL OK] refs insuficientes; usando tolerancia base");
                return tolerancias;
            }

            int comparaciones = 0;
            var mergeLock = new object();

            // Each i compares itself with every later reference, so all n(n-1)/2 pairs are covered
            // once; 4 references give 6 diffs. At most 4 workers, leaving one core free when
            // possible.
            Parallel.For(0, refsProcessed.Count,
                new ParallelOptions
                {
                    MaxDegreeOfParallelism = Math.Max(1, Math.Min(4, Environment.ProcessorCount - 1))
                },
                i =>
                {
                    // Thread-local results, merged under mergeLock, because a Dictionary is not
                    // safe for concurrent writes.
                    var local = new Dictionary<string, byte>();
                    int localComparaciones = 0;

                    for (int j = i + 1; j < refsProcessed.Count; j++)
                    {
                        using (var diff = CalcularDiffNormalizado(
                            refsProcessed[i].NormalizadaLocal,
                            refsProcessed[j].NormalizadaLocal))
                        {
                            AcumularMaxPorZona(diff, celda, local, maskAnalisis);
                        }
                        localComparaciones++;
                    }

                    lock (mergeLock)
                    {
                        comparaciones += localComparaciones;
                        foreach (var kv in local)
                        {
                            // The merge keeps the largest difference per zone, so the learned
                            // tolerance is the widest variation seen between any two good
                            // references.
                            if (!tolerancias.TryGetValue(kv.Key, out byte existing) ||
                                kv.Value > existing)
                            {
                                tolerancias[kv.Key] = kv.Value;
                            }
                        }
                    }
                });

            swTol.Stop();
            Console.WriteLine(
                $"[TOL OK] comparaciones:{comparaciones} zonas aprendidas:{tolerancias.Count} " +
                $"tiempo:{swTol.ElapsedMilliseconds}ms");
            return tolerancias;
        }

        /// <summary>
        /// Raises each zone's entry to the largest diff value in its cell, sampling every cell
        /// including small edge remnants. Keys use the same (x + celda/2)/celda rule as the voting,
        /// so learned and voted zones line up.
        /// </summary>
        private static void AcumularMaxPorZona(
            Mat diff,
            int celda,
            Dictionary<string, byte> tolerancias,
            Mat maskAnalisis)
        {
            for (int y = 0; y < diff.Rows; y += celda)
            {
                for (int x = 0; x < diff.Cols; x += celda)
                {
                    byte maxZona = MaxEnCelda(diff, x, y, celda, maskAnalisis);
                    string zonaKey = $"{((x + celda / 2) / celda)}_{((y + celda / 2) / celda)}";
                    if (!tolerancias.ContainsKey(zonaKey) ||
                        maxZona > tolerancias[zonaKey])
                    {
                        tolerancias[zonaKey] = maxZona;
                    }
                }
            }
        }

        // Vota zonas cuyo diff supera el umbral aprendido + margen.
        // Si la tolerancia es más pequeña o no existe para la zona, usa la base.
        private static void VotarZonasFueraTolerancia(
            Mat diff,
            int offsetX,
            int offsetY,
            Dictionary<string,int> votos,
            int celda,
            Dictionary<string,byte> tolerancias,
            int margenTolerancia,
            int toleranciaBase,
            int minPixelesCelda,
            Mat maskAnalisis,
            Mat maskFueraRangoPieza,
            VisionColorProfile colorProfile)
        {
            for (int y = 0; y < diff.Rows; y += celda)
            {
                for (int x = 0; x < diff.Cols; x += celda)
                {
                    // Zone key from the cell origin plus offset. Example: celda 40, offset 0, x
                    // 120 gives zx 3.
                    int zx = (offsetX + x + celda / 2) / celda;
                    int zy = (offsetY + y + celda / 2) / celda;
                    string zonaKey = $"{zx}_{zy}";
                    var celdaRect = RectCeldaSegura(diff, x, y, celda);
                    if (!DebeEvaluarCelda(celdaRect, celda)) continue;

                    // Example: learned 18, margin 10, base 10 gives 28; a zone never seen while
                    // learning uses 10.
                    int umbral = toleranciaBase;
                    if (tolerancias != null && tolerancias.TryGetValue(zonaKey, out byte tolZona))
                        umbral = Math.Max(toleranciaBase, tolZona + margenTolerancia);

                    // Pixels strictly above the threshold inside the analysis mask.
                    int count = ContarPixelesSobreTolerancia(diff, x, y, celda, umbral, maskAnalisis);
                    // Full cells need minPixelesCelda pixels; partial edge cells may need more,
                    // per MinPixelesParaCelda.
                    if (count < MinPixelesParaCelda(celdaRect, celda, minPixelesCelda)) continue;

                    // Si el exceso cae dentro del rango de pieza esperado,
                    // es reflejo del material y se descarta.
                    if (colorProfile != null && colorProfile.IsValid &&
                        !TienePixelesFueraMascara(maskFueraRangoPieza, celdaRect, 0.08, 18))
                    {
                        Console.WriteLine($"  [TOL COLOR] zona:{zonaKey} ignorada; píxeles dentro del rango de pieza");
                        continue;
                    }

                    // En color puro las manchas oscuras fisicas pueden repartir la diferencia en una celda
                    // de contornos suaves. Se acepta si existe una mancha COMPACTA: un umbral estricto
                    // (mismo umbral aprendido+margen) forma un blob con area y densidad minimas.
                    // Los cambios dispersos de iluminacion no forman una masa compacta, asi que siguen fuera.
                    if (!TieneEvidenciaCompacta(diff, celdaRect, umbral, maskAnalisis, maskFueraRangoPieza, 20, 0.25))
                    {
                        Console.WriteLine($"  [TOL DISPERSO] zona:{zonaKey} ignorada; variacion sin forma compacta");
                        continue;
                    }

                    // One vote per zone per call; Analizar counts keys, not values.
                    if (!votos.ContainsKey(zonaKey)) votos[zonaKey] = 0;
                    votos[zonaKey]++;
                    Console.WriteLine($"  [VOTO TOL] zona:{zonaKey} px:{count} tol:{umbral} ({votos[zonaKey]} votos)");
                }
            }
        }

        /// <summary>
        /// Returns null with no sub-ROIs, which the helpers read as analysing every pixel;
        /// otherwise a 255 mask with each clipped sub-ROI painted 0.
        /// </summary>
        private static Mat CrearMascaraAnalisisDefectos(Size size, List<OpenCvSharp.Rect> subRoisOcv)
        {
            if (subRoisOcv == null || subRoisOcv.Count == 0) return null;

            // Para evaluar anomalias de superficie queremos todo el ROI excepto las letras.
            // Si usamos solo la union de sub-rois, los bordes global Ok/errores entre
            // segmentaciones quedan sin medir y no pueden detectar rayones reales.
            Mat mask = new Mat(size, MatType.CV_8UC1, Scalar.All(255));
            foreach (var subRoi in subRoisOcv)
            {
                var safe = new OpenCvSharp.Rect(
                    Math.Max(0, subRoi.X),
                    Math.Max(0, subRoi.Y),
                    Math.Min(subRoi.Width, size.Width - subRoi.X),
                    Math.Min(subRoi.Height, size.Height - subRoi.Y));
                if (safe.Width > 0 && safe.Height > 0)
                    Cv2.Rectangle(mask, safe, Scalar.Black, -1);
            }

            Console.WriteLine($"[MASK DEFECTOS] excluyendo sub-ROIs:{subRoisOcv.Count}");
            return mask;
        }

        /// <summary>
        /// Largest diff value in the cell; with a matching mask, masked pixels are zeroed so they
        /// cannot raise it. A cell of zero size gives 0.
        /// </summary>
        private static byte MaxEnCelda(Mat diff, int x0, int y0, int celda, Mat maskAnalisis)
        {
            var rect = RectCeldaSegura(diff, x0, y0, celda);
            if (rect.Width <= 0 || rect.Height <= 0) return 0;

            using (var celdaDiff = new Mat(diff, rect))
            using (var celdaFiltrada = new Mat())
            {
                Mat matEval = celdaDiff;
                Mat maskRecorte = null;
                // A mask of another size is ignored instead of failing.
                if (maskAnalisis != null &&
                    !maskAnalisis.Empty() &&
                    maskAnalisis.Size() == diff.Size())
                {
                    maskRecorte = new Mat(maskAnalisis, rect);
                    Cv2.BitwiseAnd(celdaDiff, maskRecorte, celdaFiltrada);
                    matEval = celdaFiltrada;
                }

                Cv2.MinMaxLoc(matEval, out _, out double max);
                maskRecorte?.Dispose();
                // For an 8-bit diff the max already lies in 0..255; the clamp keeps the byte cast
                // within range.
                return (byte)Math.Max(0, Math.Min(255, max));
            }
        }

        /// <summary>
        /// Writes 255 for each Lab pixel outside the range (with margin) and 0 inside. With no
        /// usable input or range the whole mask is 255, and 1x1 when lab itself is missing, so
        /// callers treat every pixel as out of range.
        /// </summary>
        private static void CrearMascaraFueraRangoLab(
            Mat lab,
            VisionLabRange rango,
            double margen,
            Mat salida)
        {
            if (lab == null || lab.Empty() || rango == null || !rango.IsValid)
            {
                salida.Create(lab == null || lab.Empty() ? new Size(1, 1) : lab.Size(), MatType.CV_8UC1);
                salida.SetTo(Scalar.White);
                return;
            }

            salida.Create(lab.Size(), MatType.CV_8UC1);
            for (int y = 0; y < lab.Rows; y++)
            {
                for (int x = 0; x < lab.Cols; x++)
                {
                    var px = lab.At<Vec3b>(y, x);
                    // One Contains call per pixel; the 8-bit Lab values are passed as they are.
                    bool fuera = !rango.Contains(new Scalar(px[0], px[1], px[2]), margen);
                    salida.Set<byte>(y, x, fuera ? (byte)255 : (byte)0);
                }
            }
        }

        // La mascara adentro representa pintura esperada.
        private static void CrearMascaraDentroRangoLab(
            Mat bgr,
            VisionLabRange rango,
            double margen,
            Mat salida)
        {
            // The in-range mask is the inverse of the out-of-range one; with an invalid range the
            // result is all 0.
            using (var lab = new Mat())
            using (var fuera = new Mat())
            {
                Cv2.CvtColor(bgr, lab, ColorConversionCodes.BGR2Lab);
                CrearMascaraFueraRangoLab(lab, rango, margen, fuera);
                Cv2.BitwiseNot(fuera, salida);
            }
        }

        // Evita falsos NG por cambios de luz: el grupo de diferencia debe tener area y densidad reales.
        private static bool TieneEvidenciaCompacta(
            Mat diff,
            OpenCvSharp.Rect rect,
            int tolerancia,
            Mat maskAnalisis,
            Mat maskFueraRango,
            double areaMinima,
            double densidadMinima)
        {
            // Cell clipped to the diff; no overlap means no evidence.
            var safe = RectSeguro(rect, diff.Size());
            if (safe.Width <= 0 || safe.Height <= 0) return false;

            using (var celdaDiff = new Mat(diff, safe))
            using (var mascara = new Mat())
            {
                Cv2.Threshold(celdaDiff, mascara, tolerancia, 255, ThresholdTypes.Binary);
                // The masks are cropped with the same rectangle, so they must cover the diff's
                // area.
                if (maskAnalisis != null && !maskAnalisis.Empty())
                {
                    using (var roiAnalisis = new Mat(maskAnalisis, safe))
                        Cv2.BitwiseAnd(mascara, roiAnalisis, mascara);
                }

                if (maskFueraRango != null && !maskFueraRango.Empty())
                {
                    using (var roiFueraRango = new Mat(maskFueraRango, safe))
                        Cv2.BitwiseAnd(mascara, roiFueraRango, mascara);
                }

                // A 3x3 opening removes single pixels and thin threads before contours are
                // measured.
                using (var kernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(3, 3)))
                    Cv2.MorphologyEx(mascara, mascara, MorphTypes.Open, kernel);

                Cv2.FindContours(mascara, out Point[][] contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
                foreach (var contour in contours)
                {
                    double area = Cv2.ContourArea(contour);
                    if (area < areaMinima) continue;

                    var bounds = Cv2.BoundingRect(contour);
                    // Blobs under 4 pixels on either side are rejected.
                    if (bounds.Width < 4 || bounds.Height < 4) continue;

                    // Example: a contour of area 30 in an 8x10 box has density 0.375 and passes a
                    // 0.25 minimum.
                    double densidad = area / Math.Max(1d, bounds.Width * bounds.Height);
                    if (densidad >= densidadMinima) return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True when the cell holds enough out-of-range pixels: at least max(pixelesMinimos,
        /// ceil(area * ratioMinimo)). Example: a full 40x40 cell with 0.08 and 18 needs 128. A
        /// missing mask or a cell outside it returns true, which lets the zone through.
        /// </summary>
        private static bool TienePixelesFueraMascara(
            Mat mascaraFuera,
            OpenCvSharp.Rect rect,
            double ratioMinimo,
            int pixelesMinimos)
        {
            if (mascaraFuera == null || mascaraFuera.Empty()) return true;

            var safe = RectSeguro(rect, mascaraFuera.Size());
            if (safe.Width <= 0 || safe.Height <= 0) return true;

            using (var recorte = new Mat(mascaraFuera, safe))
            {
                int total = safe.Width * safe.Height;
                int requeridos = Math.Max(pixelesMinimos, (int)Math.Ceiling(total * ratioMinimo));
                return Cv2.CountNonZero(recorte) >= requeridos;
            }
        }

        /// <summary>
        /// Same rule as TienePixelesFueraMascara, counted directly on a Lab image against the
        /// range; a missing image or range returns true.
        /// </summary>
        private static bool TienePixelesLabFueraRango(
            Mat labCompleto,
            OpenCvSharp.Rect rect,
            VisionLabRange rango,
            double margen,
            double ratioMinimo,
            int pixelesMinimos)
        {
            if (labCompleto == null || labCompleto.Empty() || rango == null || !rango.IsValid) return true;

            var safe = RectSeguro(rect, labCompleto.Size());
            if (safe.Width <= 0 || safe.Height <= 0) return true;

            using (var recorte = new Mat(labCompleto, safe))
                return ContarFueraRango(recorte, rango, margen, ratioMinimo, pixelesMinimos);
        }

        /// <summary>
        /// Like TienePixelesLabFueraRango, but crops a BGR image and converts only that crop to
        /// Lab.
        /// </summary>
        private static bool TienePixelesFueraRango(
            Mat roiActual,
            OpenCvSharp.Rect rect,
            VisionLabRange rango,
            double margen,
            double ratioMinimo,
            int pixelesMinimos)
        {
            if (roiActual == null || roiActual.Empty() || rango == null || !rango.IsValid) return true;

            var safe = RectSeguro(rect, roiActual.Size());
            if (safe.Width <= 0 || safe.Height <= 0) return true;

            using (var recorte = new Mat(roiActual, safe))
            using (var lab = new Mat())
            {
                Cv2.CvtColor(recorte, lab, ColorConversionCodes.BGR2Lab);
                return ContarFueraRango(lab, rango, margen, ratioMinimo, pixelesMinimos);
            }
        }

        /// <summary>
        /// Counts pixels outside the range and applies the max(pixelesMinimos, ceil(total *
        /// ratioMinimo)) requirement.
        /// </summary>
        private static bool ContarFueraRango(
            Mat lab,
            VisionLabRange rango,
            double margen,
            double ratioMinimo,
            int pixelesMinimos)
        {
            int contador = 0;
            int total = lab.Rows * lab.Cols;
            for (int y = 0; y < lab.Rows; y++)
            {
                for (int x = 0; x < lab.Cols; x++)
                {
                    var p = lab.At<Vec3b>(y, x);
                    if (!rango.Contains(new Scalar(p[0], p[1], p[2]), margen)) contador++;
                }
            }

            int requeridos = Math.Max(pixelesMinimos, (int)Math.Ceiling(total * ratioMinimo));
            return contador >= requeridos;
        }

        /// <summary>
        /// True when the diff in the cell is nearly flat (standard deviation at most 7.5) and the
        /// cell's mean Lab colour lies in the piece range with margin 4; sizes must match, and a
        /// missing or invalid profile gives false.
        /// </summary>
        private static bool EsVariacionUniformeDentroRango(
            Mat diff,
            Mat roiActual,
            OpenCvSharp.Rect rect,
            VisionColorProfile profile)
        {
            if (profile == null || !profile.IsValid || roiActual == null || roiActual.Empty()) return false;
            if (roiActual.Size() != diff.Size()) return false;

            var safe = RectSeguro(rect, diff.Size());
            if (safe.Width <= 0 || safe.Height <= 0) return false;

            using (var celdaDiff = new Mat(diff, safe))
            using (var celdaRoi = new Mat(roiActual, safe))
            using (var celdaLab = new Mat())
            {
                Cv2.MeanStdDev(celdaDiff, out _, out Scalar diffStd);
                if (diffStd.Val0 > 7.5) return false;

                Cv2.CvtColor(celdaRoi, celdaLab, ColorConversionCodes.BGR2Lab);
                var media = Cv2.Mean(celdaLab);
                return profile.Pieza.Contains(media, 4d);
            }
        }

        /// <summary>
        /// Pixels strictly above tolerancia in the clipped cell, limited to the analysis mask when
        /// its size matches the diff.
        /// </summary>
        private static int ContarPixelesSobreTolerancia(
            Mat diff,
            int x0,
            int y0,
            int celda,
            int tolerancia,
            Mat maskAnalisis)
        {
            var rect = RectCeldaSegura(diff, x0, y0, celda);
            if (rect.Width <= 0 || rect.Height <= 0) return 0;

            using (var celdaDiff = new Mat(diff, rect))
            using (var mascara = new Mat())
            {
                Cv2.Threshold(celdaDiff, mascara, tolerancia, 255, ThresholdTypes.Binary);
                if (maskAnalisis != null &&
                    !maskAnalisis.Empty() &&
                    maskAnalisis.Size() == diff.Size())
                {
                    using (var roiAnalisis = new Mat(maskAnalisis, rect))
                        Cv2.BitwiseAnd(mascara, roiAnalisis, mascara);
                }

                return Cv2.CountNonZero(mascara);
            }
        }

        /// <summary>
        /// Total of above-threshold pixels over all cells, each zone's threshold taken from the
        /// learned tolerance as in the voting; partial cells are not skipped. Used as the score for
        /// picking a reference.
        /// </summary>
        private static int SumarPixelesFueraTolerancia(
            Mat diff,
            int celda,
            Dictionary<string, byte> tolerancias,
            int margenTolerancia,
            int toleranciaBase,
            Mat maskAnalisis)
        {
            int total = 0;
            for (int y = 0; y < diff.Rows; y += celda)
            {
                for (int x = 0; x < diff.Cols; x += celda)
                {
                    string zonaKey = $"{((x + celda / 2) / celda)}_{((y + celda / 2) / celda)}";
                    int umbral = toleranciaBase;
                    if (tolerancias != null && tolerancias.TryGetValue(zonaKey, out byte tolZona))
                        umbral = Math.Max(toleranciaBase, tolZona + margenTolerancia);

                    total += ContarPixelesSobreTolerancia(diff, x, y, celda, umbral, maskAnalisis);
                }
            }

            return total;
        }

        /// <summary>
        /// Cell rectangle cut at the right and bottom edges. Example: 130 columns and x 120 give
        /// width 10.
        /// </summary>
        private static Rect RectCeldaSegura(Mat mat, int x, int y, int celda)
        {
            var w = Math.Min(celda, mat.Cols - x);
            var h = Math.Min(celda, mat.Rows - y);
            return new Rect(x, y, w, h);
        }

        /// <summary>
        /// Example with celda 40: the limit is 720 pixels, so a 10x40 remnant (400) is skipped and
        /// a 20x40 one (800) is kept.
        /// </summary>
        private static bool DebeEvaluarCelda(OpenCvSharp.Rect rect, int celda)
        {
            int areaCompleta = celda * celda;
            int areaActual = rect.Width * rect.Height;

            // Si el remanente es menor al 45% de la celda, se ignora la grieta perimetral chica.
            return areaActual >= (int)(areaCompleta * 0.45);
        }

        /// <summary>
        /// Example: a 20x40 remnant (800 pixels) with base 12 needs max(12, ceil(16)) = 16.
        /// </summary>
        private static int MinPixelesParaCelda(OpenCvSharp.Rect rect, int celda, int minPixelesBase)
        {
            int areaCompleta = celda * celda;
            int areaActual = rect.Width * rect.Height;
            if (areaActual >= areaCompleta) return minPixelesBase;

            // Fallback para borde: forzar evidencia lineal de un defecto (mínimo 2% del área visible).
            return Math.Max(minPixelesBase, (int)Math.Ceiling(areaActual * 0.02));
        }

        /// <summary>
        /// A null or empty mask accepts every pixel; positions outside the mask are rejected.
        /// </summary>
        private static bool PixelValidoParaDefecto(Mat maskAnalisis, int x, int y)
        {
            if (maskAnalisis == null || maskAnalisis.Empty()) return true;
            if (x < 0 || y < 0 || x >= maskAnalisis.Cols || y >= maskAnalisis.Rows) return false;
            return maskAnalisis.At<byte>(y, x) > 0;
        }

        // ── Seleccionar refs más parecidas por contenido de imagen ───────────
        private static List<RefOkCache> SeleccionarTopRefs(
            Mat roiImg, List<RefOkCache> refs, int topK, Mat maskAnalisis)
        {
            if (roiImg == null || roiImg.Empty() || refs == null || refs.Count == 0)
                return new List<RefOkCache>();

            // The photo's statistics use the same mask rules as the references' cached ones.
            double brilloActual = CalcularBrilloMedio(roiImg, maskAnalisis);
            Scalar colorActual = CalcularColorMedio(roiImg, maskAnalisis);
            double[] histActual = CalcularHistogramaGris(roiImg, maskAnalisis);

            // Lower score means more similar. OrderBy is stable, so ties keep the folder order; at
            // least one reference is returned when any exist.
            return refs
                .Select(r => new {
                    Ref = r,
                    Score = CalcularScoreParecidoRef(roiImg.Size(), brilloActual, colorActual, histActual, r)
                })
                .OrderBy(x => x.Score)
                .Take(Math.Max(1, Math.Min(topK, refs.Count)))
                .Select(x => x.Ref)
                .ToList();
        }

        /// <summary>
        /// Weighted distance: brightness difference ×1.8, BGR colour distance ×0.45, histogram L1
        /// distance ×120. Example: 10 levels, colour distance 20 and histogram 0.1 give 18 + 9 + 12
        /// = 39.
        /// </summary>
        private static double CalcularScoreParecidoRef(
            Size actualSize,
            double brilloActual,
            Scalar colorActual,
            double[] histActual,
            RefOkCache referencia)
        {
            double score = 0;
            score += Math.Abs(brilloActual - referencia.BrilloMedio) * 1.8;
            score += DistanciaColor(colorActual, referencia.ColorMedio) * 0.45;
            score += DistanciaHistograma(histActual, referencia.Histograma) * 120;
            // The three terms together stay under about 900 (459 + 199 + 240 at most), so the 5000
            // penalty ranks a reference of another size after every same-size one.
            if (referencia.Roi == null || referencia.Roi.Empty() || referencia.Roi.Size() != actualSize)
                score += 5000;
            return score;
        }

        private static double CalcularBrilloMedio(Mat roi, Mat maskAnalisis)
        {
            using (var gray = new Mat())
            {
                Cv2.CvtColor(roi, gray, ColorConversionCodes.BGR2GRAY);
                return MediaGris(gray, maskAnalisis).Val0;
            }
        }

        /// <summary>
        /// Mean BGR colour with the same mask rule as MediaGris: the mask is used only when it has
        /// the ROI's size and more than 80 pixels.
        /// </summary>
        private static Scalar CalcularColorMedio(Mat roi, Mat maskAnalisis)
        {
            if (maskAnalisis != null &&
                !maskAnalisis.Empty() &&
                maskAnalisis.Size() == roi.Size() &&
                Cv2.CountNonZero(maskAnalisis) > 80)
            {
                return Cv2.Mean(roi, maskAnalisis);
            }

            return Cv2.Mean(roi);
        }

        private static double[] CalcularHistogramaGris(Mat roi, Mat maskAnalisis)
        {
            const int bins = 16;
            var hist = new double[bins];
            using (var gray = new Mat())
            {
                Cv2.CvtColor(roi, gray, ColorConversionCodes.BGR2GRAY);
                int validos = 0;
                // Samples every second row and column, a quarter of the pixels.
                for (int y = 0; y < gray.Rows; y += 2)
                    for (int x = 0; x < gray.Cols; x += 2)
                    {
                        if (!PixelValidoParaDefecto(maskAnalisis, x, y)) continue;
                        // 16 bins of 16 levels: 0-15 go to bin 0, 240-255 to bin 15.
                        int bin = Math.Min(bins - 1, gray.At<byte>(y, x) * bins / 256);
                        hist[bin]++;
                        validos++;
                    }

                if (validos > 0)
                {
                    // Normalized to fractions of the sampled pixels; if the mask hides every
                    // sampled pixel the histogram stays all zero.
                    for (int i = 0; i < hist.Length; i++) hist[i] /= validos;
                }
            }

            return hist;
        }

        /// <summary>
        /// Euclidean distance between two mean BGR colours.
        /// </summary>
        private static double DistanciaColor(Scalar a, Scalar b)
        {
            double db = a.Val0 - b.Val0;
            double dg = a.Val1 - b.Val1;
            double dr = a.Val2 - b.Val2;
            return Math.Sqrt(db * db + dg * dg + dr * dr);
        }

        /// <summary>
        /// L1 distance between two histograms; between two normalized ones it ranges 0..2. Missing
        /// or mismatched histograms give 1.0.
        /// </summary>
        private static double DistanciaHistograma(double[] a, double[] b)
        {
            if (a == null || b == null || a.Length != b.Length) return 1.0;
            double total = 0;
            for (int i = 0; i < a.Length; i++) total += Math.Abs(a[i] - b[i]);
            return total;
        }

        /// <summary>
        /// Estimates the photo's translation relative to the reference from edge maps, first via
        /// sub-ROI anchors and otherwise via a global match, limits it to ±12 pixels and returns
        /// the photo shifted back. The result is accepted only under the rules below; otherwise
        /// null is returned and resultado holds the figures. The caller owns the returned Mat.
        /// </summary>
        private static Mat AlinearFotoAMaster(
            Mat foto,
            Mat master,
            List<OpenCvSharp.Rect> subRois,
            Mat maskAnalisis,
            out AlignmentResult resultado)
        {
            resultado = new AlignmentResult { Metodo = "NINGUNO" };
            if (foto == null || foto.Empty() || master == null || master.Empty()) return null;

            // The reference is resized to the photo so every map and error has one size.
            using (var masterAjustada = AjustarTamano(master, foto.Size()))
            using (var fotoGray = new Mat())
            using (var masterGray = new Mat())
            using (var fotoMapa = new Mat())
            using (var masterMapa = new Mat())
            {
                Cv2.CvtColor(foto, fotoGray, ColorConversionCodes.BGR2GRAY);
                Cv2.CvtColor(masterAjustada, masterGray, ColorConversionCodes.BGR2GRAY);
                CrearMapaAlineacion(fotoGray, fotoMapa);
                CrearMapaAlineacion(masterGray, masterMapa);

                var anclas = new List<AlignmentAnchor>();

                // Los rois/subregiones del panel de marcadores sirven como anclas rigidas:
                // cada ancla mide la posicion de una pieza interna en la foto dentro de una ventana de busqueda.
                if (subRois != null)
                {
                    foreach (var sr in subRois)
                    {
                        AlignmentAnchor ancla;
                        // Search window of 12 pixels around each sub-ROI; anchors that fail any
                        // check are left out.
                        if (TryMedirAnclaSubRoi(fotoMapa, masterMapa, sr, 12, out ancla))
                            anclas.Add(ancla);
                    }
                }

                double dx, dy, confianza;
                int anclasValidas;
                string metodo;
                // Global matching is used only when no anchor combination survives; its anchor
                // count is reported as 0. If it also fails, null is returned with Metodo NINGUNO
                // and Valida false.
                if (!TryCombinarAnclas(anclas, out dx, out dy, out confianza, out anclasValidas))
                {
                    AlignmentAnchor global;
                    if (!TryMedirAlineacionGlobal(fotoMapa, masterMapa, 12, out global)) return null;
                    dx = global.Dx;
                    dy = global.Dy;
                    confianza = global.Confidence;
                    anclasValidas = 0;
                    metodo = "GLOBAL";
                }
                else
                {
                    metodo = "SUBROI";
                }

                // Clamp to the 12-pixel search range.
                dx = Math.Max(-12, Math.Min(12, dx));
                dy = Math.Max(-12, Math.Min(12, dy));

                // Se desplaza la foto a la posicion de la referencia. El resto de la validacion trabaja sobre esta imagen estabilizada.
                Mat alineada = AplicarTraslacion(foto, -dx, -dy);

                // Errors are measured before and after shifting to check that the shift helped.
                double errorAntes = CalcularErrorAlineacion(foto, masterAjustada, maskAnalisis);
                double errorDespues = CalcularErrorAlineacion(alineada, masterAjustada, maskAnalisis);
                // Shifts under 0.75 pixels in both axes are accepted whatever the other checks
                // say.
                bool sinGeometriaRelevante = Math.Abs(dx) < 0.75 && Math.Abs(dy) < 0.75;
                // The after-error may be up to 8% worse. Example: before 10.0 allows after up to
                // 10.8.
                bool mejoraSuficiente = errorDespues <= errorAntes * 1.08;
                // Two or more consistent anchors with mean confidence at least 0.55 are accepted
                // without the error check.
                bool anclasValidasOK = metodo == "SUBROI" && anclasValidas >= 2 && confianza >= 0.55;
                // A single anchor needs confidence 0.72 and the error check.
                bool fallbackGlobalUnicoFuerte = metodo == "SUBROI" && anclasValidas == 1 && confianza >= 0.72 && mejoraSuficiente;
                // A global match needs confidence 0.45 and the error check.
                bool fallbackGlobalFuerte = metodo == "GLOBAL" && confianza >= 0.45 && mejoraSuficiente;
                bool valida = sinGeometriaRelevante || anclasValidasOK || fallbackGlobalUnicoFuerte || fallbackGlobalFuerte;

                resultado = new AlignmentResult
                {
                    Valida = valida,
                    Metodo = metodo,
                    AnclasValidas = anclasValidas,
                    Dx = dx,
                    Dy = dy,
                    Confianza = confianza,
                    ErrorAntes = errorAntes,
                    ErrorDespues = errorDespues
                };

                // Rejected: the shifted copy is released and null returned, while resultado still
                // carries the figures for logging.
                if (!resultado.Valida)
                {
                    alineada.Dispose();
                    return null;
                }

                return alineada;
            }
        }

        // Las anclas dependen de bordes; esto concentra la geometria antes de buscar correspondencias entre foto y referencia.
        // Normaliza brillo/contraste y realza bordes para que Sobel encuentre marcadores aunque cambie la exposicion.
        private static void CrearMapaAlineacion(Mat gray, Mat salida)
        {
            // Edge-strength map: local normalization, then the mean of absolute x and y Sobel
            // responses, then a 3x3 blur with sigma 0.6.
            using (var norm = NormalizarIluminacionLocal(gray))
            using (var gx = new Mat())
            using (var gy = new Mat())
            using (var abs1 = new Mat())
            using (var abs2 = new Mat())
            {
                Cv2.Sobel(norm, gx, MatType.CV_16S, 1, 0, 3);
                Cv2.Sobel(norm, gy, MatType.CV_16S, 0, 1, 3);
                Cv2.ConvertScaleAbs(gx, abs1);
                Cv2.ConvertScaleAbs(gy, abs2);
                Cv2.AddWeighted(abs1, 0.5, abs2, 0.5, 0, salida);
                Cv2.GaussianBlur(salida, salida, new Size(3, 3), 0.6);
            }
        }

        // Convierte un template de un sub-ROI en un desplazamiento estimado entre foto y master.
        // Usa el sub-ROI (iluminacion/posicion calibrada en Roi Masters) como ventana de busqueda dentro de la foto.
        private static bool TryMedirAnclaSubRoi(
            Mat foto,
            Mat master,
            OpenCvSharp.Rect subRoi,
            int maxShift,
            out AlignmentAnchor ancla)
        {
            ancla = null;
            // The sub-ROI is clipped to the reference; anything under 8x8 gives no anchor.
            var rect = RectSeguro(subRoi, master.Size());
            if (rect.Width < 8 || rect.Height < 8) return false;

            // Mido la posicion de cada ancla rígida dentro de su subregión de referencia.
            var busqueda = ExpandirRect(rect, maxShift, foto.Size());
            // The window is the rect grown by maxShift on each side within the photo; near an edge
            // it can be cut, but it must still hold the template.
            if (busqueda.Width < rect.Width || busqueda.Height < rect.Height) return false;

            using (var template = new Mat(master, rect))
            using (var ventana = new Mat(foto, busqueda))
            using (var resultado = new Mat())
            {
                Cv2.MeanStdDev(template, out _, out Scalar std);
                // A template whose edge-map values vary with standard deviation under 4 has no
                // structure to match.
                if (std.Val0 < 4) return false;

                // Normalized correlation over every template position in the window; the peak must
                // reach 0.45.
                Cv2.MatchTemplate(ventana, template, resultado, TemplateMatchModes.CCoeffNormed);
                Cv2.MinMaxLoc(resultado, out _, out double max, out _, out Point posBest);
                if (max < 0.45) return false;

                // Offset of the best match from the sub-ROI's own place. Example: rect.X 50,
                // window X 38, best X 15 gives Dx 3, meaning the feature sits 3 pixels further
                // right in the photo.
                ancla = new AlignmentAnchor
                {
                    Dx = (busqueda.X + posBest.X) - rect.X,
                    Dy = (busqueda.Y + posBest.Y) - rect.Y,
                    Confidence = max
                };
                return Math.Abs(ancla.Dx) <= maxShift && Math.Abs(ancla.Dy) <= maxShift;
            }
        }

        // Combina las anclas rigidas y descarta mediciones ruidosas con una mediana ponderada por la confianza del matcher.
        private static bool TryCombinarAnclas(
            List<AlignmentAnchor> anclas,
            out double dx,
            out double dy,
            out double confianza,
            out int usadas)
        {
            dx = 0;
            dy = 0;
            confianza = 0;
            usadas = 0;
            // No anchors: the caller falls back to global matching.
            if (anclas == null || anclas.Count == 0) return false;

            // Weighted medians of each axis give a robust centre before averaging.
            double medianaX = MedianaPonderada(anclas, a => a.Dx);
            double medianaY = MedianaPonderada(anclas, a => a.Dy);

            // Filtro anti-outlier: solo se usan anclas que coincidan aproximadamente con la mediana.
            var buenas = anclas.Where(a =>
                Math.Abs(a.Dx - medianaX) <= 3 &&
                Math.Abs(a.Dy - medianaY) <= 3).ToList();
            // Anchors more than 3 pixels from either median are dropped. Example: x offsets 2, 3
            // and 9 with equal weights have median 3, so 9 is dropped when the y offsets agree.
            if (buenas.Count == 0) return false;
            // A lone surviving anchor must reach confidence 0.65.
            if (buenas.Count == 1 && buenas[0].Confidence < 0.65) return false;

            double wTotal = buenas.Sum(a => a.Confidence);
            if (wTotal <= 0) return false;

            // Confidence-weighted mean of the surviving offsets; the reported confidence is their
            // plain average.
            dx = buenas.Sum(a => a.Dx * a.Confidence) / wTotal;
            dy = buenas.Sum(a => a.Dy * a.Confidence) / wTotal;
            confianza = buenas.Average(a => a.Confidence);
            usadas = buenas.Count;
            return true;
        }

        /// <summary>
        /// Value at which the cumulative confidence first reaches half of the total, with weights
        /// floored at 0.0001. Example: Dx 1, 2, 8 with weights 0.5, 0.9, 0.5: total 1.9, half 0.95,
        /// cumulative 0.5 then 1.4, so 2 is returned.
        /// </summary>
        private static double MedianaPonderada(
            List<AlignmentAnchor> anclas,
            Func<AlignmentAnchor, double> selector)
        {
            var ordenadas = anclas.OrderBy(selector).ToList();
            double peso = ordenadas.Sum(a => Math.Max(0.0001, a.Confidence));
            double acumulado = 0;
            foreach (var a in ordenadas)
            {
                acumulado += Math.Max(0.0001, a.Confidence);
                if (acumulado >= peso / 2.0) return selector(a);
            }

            return selector(ordenadas[ordenadas.Count - 1]);
        }

        // Respaldo: si faltan sub-rois utiles, se intenta un match global barato de la pieza completa.
        private static bool TryMedirAlineacionGlobal(Mat foto, Mat master, int maxShift, out AlignmentAnchor ancla)
        {
            ancla = null;
            // The reference must exceed 2*maxShift+16 pixels in each dimension so a trimmed
            // template remains.
            if (master.Cols <= maxShift * 2 + 16 || master.Rows <= maxShift * 2 + 16) return false;

            // The template is the reference minus a maxShift border on every side; sliding it over
            // the same-size photo gives (2*maxShift+1)² positions, and position maxShift means no
            // shift.
            var busqueda = new OpenCvSharp.Rect(maxShift, maxShift, master.Cols - maxShift * 2, master.Rows - maxShift * 2);
            using (var template = new Mat(master, busqueda))
            using (var resultado = new Mat())
            {
                Cv2.MatchTemplate(foto, template, resultado, TemplateMatchModes.CCoeffNormed);
                Cv2.MinMaxLoc(resultado, out _, out double max, out _, out Point posBest);
                if (max < 0.38) return false;
                // Example: best position (14,10) with maxShift 12 gives Dx 2, Dy -2. The
                // correlation must reach 0.38.
                ancla = new AlignmentAnchor
                {
                    Dx = posBest.X - maxShift,
                    Dy = posBest.Y - maxShift,
                    Confidence = max
                };
                return Math.Abs(ancla.Dx) <= maxShift && Math.Abs(ancla.Dy) <= maxShift;
            }
        }

        // Copia la imagen con desplazamiento; los bordes se completan por reflejo.
        private static Mat AplicarTraslacion(Mat img, double tx, double ty)
        {
            Mat salida = new Mat();
            using (var m = new Mat(2, 3, MatType.CV_64FC1, Scalar.All(0)))
            {
                // Pure translation matrix [1 0 tx; 0 1 ty]; the output keeps the input size and
                // fills uncovered borders by mirroring.
                m.Set<double>(0, 0, 1); m.Set<double>(0, 2, tx);
                m.Set<double>(1, 1, 1); m.Set<double>(1, 2, ty);
                Cv2.WarpAffine(img, salida, m, img.Size(), InterpolationFlags.Linear, BorderTypes.Reflect101);
            }
            return salida;
        }

        /// <summary>
        /// Mean absolute difference of the locally normalized gray images within the analysis mask,
        /// or the whole image when the mask is unusable; both images must have the same size.
        /// </summary>
        private static double CalcularErrorAlineacion(Mat foto, Mat master, Mat maskAnalisis)
        {
            using (var fotoGray = new Mat())
            using (var masterGray = new Mat())
            {
                Cv2.CvtColor(foto, fotoGray, ColorConversionCodes.BGR2GRAY);
                Cv2.CvtColor(master, masterGray, ColorConversionCodes.BGR2GRAY);
                using (var fotoNorm = NormalizarIluminacionLocal(fotoGray))
                using (var masterNorm = NormalizarIluminacionLocal(masterGray))
                using (var dif = new Mat())
                {
                    Cv2.Absdiff(fotoNorm, masterNorm, dif);
                    return MediaGris(dif, maskAnalisis).Val0;
                }
            }
        }

        /// <summary>
        /// Finds coloured lines or small blobs outside the letters where the photo's a/b chroma
        /// differs from the reference and is itself away from neutral grey. Contours and Hough
        /// segments become candidates, and near duplicates are skipped. Bounds refer to the aligned
        /// photo, and the alignment offset is stored for drawing.
        /// </summary>
        private static List<ScratchReliefCandidate> DetectarLineasCromaticasFueraLetras(
            Mat roiImg,
            Mat roiRef,
            Mat maskAnalisis,
            int fotoIndex,
            double offsetX,
            double offsetY)
        {
            var candidatos = new List<ScratchReliefCandidate>();
            if (roiImg == null || roiImg.Empty() || roiRef == null || roiRef.Empty()) return candidatos;

            using (var refAjustada = AjustarTamano(roiRef, roiImg.Size()))
            using (var bgr = new Mat())
            using (var bitRef = new Mat())
            {
                // bgr and bitRef hold Lab images; channels 1 and 2 below are a and b.
                Cv2.CvtColor(roiImg, bgr, ColorConversionCodes.BGR2Lab);
                Cv2.CvtColor(refAjustada, bitRef, ColorConversionCodes.BGR2Lab);
                // Split returns new Mats, released in the finally block.
                Mat[] canalesBgr = Cv2.Split(bgr);
                Mat[] canalesRef = Cv2.Split(bitRef);
                try
                {
                    using (var difA = new Mat())
                    using (var difB = new Mat())
                    using (var difAB = new Mat())
                    using (var refA = new Mat())
                    using (var refB = new Mat())
                    using (var refAB = new Mat())
                    using (var mascaraDif = new Mat())
                    using (var mascaraRef = new Mat())
                    using (var mascaraColor = new Mat())
                    {
                        Cv2.Absdiff(canalesBgr[1], canalesRef[1], difA);
                        Cv2.Absdiff(canalesBgr[2], canalesRef[2], difB);
                        // Add saturates at 255; pixels whose |Δa| + |Δb| exceeds 24 are candidate
                        // colour changes.
                        Cv2.Add(difA, difB, difAB);
                        Cv2.Threshold(difAB, mascaraDif, 24, 255, ThresholdTypes.Binary);

                        // Distance from neutral (128 in 8-bit Lab) measured on the photo, not the
                        // reference: |a-128| + |b-128| above 22 marks a clearly coloured pixel.
                        Cv2.Absdiff(canalesBgr[1], new Scalar(128), refA);
                        Cv2.Absdiff(canalesBgr[2], new Scalar(128), refB);
                        Cv2.Add(refA, refB, refAB);
                        Cv2.Threshold(refAB, mascaraRef, 22, 255, ThresholdTypes.Binary);

                        Cv2.BitwiseAnd(mascaraDif, mascaraRef, mascaraColor);
                        // The analysis mask excludes the sub-ROIs, so lines on the letters are not
                        // checked here; it is applied without a size check and must match the ROI.
                        if (maskAnalisis != null && !maskAnalisis.Empty())
                            Cv2.BitwiseAnd(mascaraColor, maskAnalisis, mascaraColor);

                        using (var horizontal = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(7, 1)))
                        using (var vertical = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(1, 7)))
                        using (var mascaraHorizontal = new Mat())
                        using (var mascaraVertical = new Mat())
                        {
                            // Closing with 7x1 and 1x7 kernels bridges short gaps along rows or
                            // along columns, and the union keeps both results.
                            Cv2.MorphologyEx(mascaraColor, mascaraHorizontal, MorphTypes.Close, horizontal);
                            Cv2.MorphologyEx(mascaraColor, mascaraVertical, MorphTypes.Close, vertical);
                            Cv2.BitwiseOr(mascaraHorizontal, mascaraVertical, mascaraColor);
                        }

                        using (var contornoMask = mascaraColor.Clone())
                        {
                            Cv2.FindContours(contornoMask, out Point[][] contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);

                            foreach (var contour in contours)
                            {
                                double area = Cv2.ContourArea(contour);
                                // Blobs between 8 and 900 pixels of area, at least 2x2 and filled
                                // at least 25%.
                                if (area < 8 || area > 900) continue;

                                var bounds = Cv2.BoundingRect(contour);
                                if (bounds.Width < 2 || bounds.Height < 2) continue;

                                double fillRatio = area / Math.Max(1d, bounds.Width * bounds.Height);
                                if (fillRatio < 0.25) continue;

                                var boundsCompactos = ExpandirRect(bounds, 3, roiImg.Size());
                                // A blob within 8 pixels of an earlier candidate is treated as the
                                // same mark.
                                if (candidatos.Any(c => RectsCercanos(c.Bounds, boundsCompactos))) continue;

                                Point inicio;
                                Point fin;
                                // The drawn line runs through the middle of the box along its
                                // longer side.
                                if (bounds.Width >= bounds.Height)
                                {
                                    inicio = new Point(bounds.X, bounds.Y + bounds.Height / 2);
                                    fin = new Point(bounds.Right - 1, bounds.Y + bounds.Height / 2);
                                }
                                else
                                {
                                    inicio = new Point(bounds.X + bounds.Width / 2, bounds.Y);
                                    fin = new Point(bounds.X + bounds.Width / 2, bounds.Bottom - 1);
                                }

                                candidatos.Add(new ScratchReliefCandidate
                                {
                                    Bounds = boundsCompactos,
                                    LineStart = inicio,
                                    LineEnd = fin,
                                    Score = area,
                                    FotoIndex = fotoIndex,
                                    OffsetX = offsetX,
                                    OffsetY = offsetY
                                });
                            }
                        }

                        // Hough finds straight runs of the mask: at least 12 votes, 20 pixels
                        // long, gaps up to 6.
                        LineSegmentPoint[] segmentos = Cv2.HoughLinesP(
                            mascaraColor,
                            rho: 1,
                            theta: Math.PI / 180.0,
                            threshold: 12,
                            minLineLength: 20,
                            maxLineGap: 6);

                        foreach (var segmento in segmentos)
                        {
                            double dx = segmento.P2.X - segmento.P1.X;
                            double dy = segmento.P2.Y - segmento.P1.Y;
                            double largo = Math.Sqrt(dx * dx + dy * dy);
                            if (largo < 20) continue;

                            int x = Math.Min(segmento.P1.X, segmento.P2.X);
                            int y = Math.Min(segmento.P1.Y, segmento.P2.Y);
                            int right = Math.Max(segmento.P1.X, segmento.P2.X);
                            int bottom = Math.Max(segmento.P1.Y, segmento.P2.Y);
                            // Segment box padded by 3 and clipped to the ROI.
                            var bounds = ExpandirRect(new OpenCvSharp.Rect(x, y, Math.Max(1, right - x + 1), Math.Max(1, bottom - y + 1)), 3, roiImg.Size());

                            using (var lineMask = new Mat(mascaraColor.Size(), MatType.CV_8UC1, Scalar.Black))
                            {
                                Cv2.Line(lineMask, segmento.P1, segmento.P2, Scalar.White, 3);
                                Cv2.BitwiseAnd(lineMask, mascaraColor, lineMask);
                                int pixelesLinea = Cv2.CountNonZero(lineMask);
                                // The segment needs support of at least 45% of its length (minimum
                                // 12) in mask pixels under a 3-pixel-wide line. Example: a
                                // 40-pixel segment needs 18.
                                if (pixelesLinea < Math.Max(12d, largo * 0.45)) continue;
                            }

                            if (candidatos.Any(c => RectsCercanos(c.Bounds, bounds))) continue;

                            candidatos.Add(new ScratchReliefCandidate
                            {
                                Bounds = bounds,
                                LineStart = segmento.P1,
                                LineEnd = segmento.P2,
                                Score = largo,
                                FotoIndex = fotoIndex,
                                OffsetX = offsetX,
                                OffsetY = offsetY
                            });
                        }
                    }
                }
                finally
                {
                    foreach (Mat canal in canalesBgr) canal.Dispose();
                    foreach (Mat canal in canalesRef) canal.Dispose();
                }
            }

            Console.WriteLine($"[LINEA COLOR FOTO {fotoIndex + 1}] candidatas:{candidatos.Count}");
            return candidatos;
        }

        /// <summary>
        /// Looks for scratch-like marks in the aligned photo by comparing local fine detail (gray
        /// minus its blur) with that of the reference, and keeps elongated shapes that also differ
        /// from the reference, lie on usable surface and are not normal reference edges. Black
        /// pieces (BLACK_MATE, PIANO_BLACK) use lower thresholds and extra shape classes. Returns
        /// an empty list when the diff shows nothing above its threshold.
        /// </summary>
        private static List<ScratchReliefCandidate> DetectarRayonesPorRelieve(
            Mat roiImg,
            Mat roiRef,
            Mat diffReferencia,
            Mat maskAnalisis,
            string colorPieza,
            int fotoIndex,
            double offsetX,
            double offsetY)
        {
            var candidatos = new List<ScratchReliefCandidate>();
            if (roiImg == null || roiImg.Empty() || roiRef == null || roiRef.Empty()) return candidatos;

            bool esColorBlack = EsColorBlack(colorPieza);
            // Thresholds for black versus other pieces: fine detail 10/20, detail mismatch 5/9,
            // reference diff 8/14.
            int umbralRelieve = esColorBlack ? 10 : 20;
            int umbralRelieveColor = esColorBlack ? 5 : 9;
            int umbralDifReferencia = esColorBlack ? 8 : 14;
            double areaMin = esColorBlack ? 16 : 18;
            double fillRatioMin = esColorBlack ? 2.0 : 3.4;
            double areaCandidatoMin = esColorBlack ? 10 : 8;

            // Early exit: no reference-diff pixel above the threshold inside the analysis mask
            // means no candidate could pass the later reference check.
            if (diffReferencia != null && !diffReferencia.Empty())
            {
                using (var difRef = new Mat())
                {
                    Cv2.Threshold(diffReferencia, difRef, umbralDifReferencia, 255, ThresholdTypes.Binary);
                    if (maskAnalisis != null && !maskAnalisis.Empty())
                        Cv2.BitwiseAnd(difRef, maskAnalisis, difRef);
                    int pixelesDif = Cv2.CountNonZero(difRef);
                    if (pixelesDif <= 0)
                    {
                        Console.WriteLine($"[RAYON RELIEVE FOTO {fotoIndex + 1}] omitido: diff bajo umbral");
                        return candidatos;
                    }
                }
            }

            using (Mat refAjustada = AjustarTamano(roiRef, roiImg.Size()))
            {
                // Reflejo/sombra pueden parecer rayon sin ser defecto fisico. Por eso comparamos superficies
                // suavizadas (~tacto) y pedimos que el candidato sea mas fuerte que el ruido de superficie.
                using (var refGray = new Mat())
                using (var actualGray = new Mat())
                using (var refTacto = new Mat())
                using (var actualTacto = new Mat())
                using (var refDif = new Mat())
                using (var actualDif = new Mat())
                using (var tactoCombinado = new Mat())
                using (var mascaraFisica = new Mat())
                using (var mascaraReferencia = new Mat())
                using (var mascaraSuperficie = new Mat())
                using (var candidatosRelieve = new Mat())
                using (var candidatosTac = new Mat())
                using (var maskDebug = new Mat())
                using (var mascaraRayones = new Mat(roiImg.Size(), MatType.CV_8UC1, Scalar.Black))
                {
                    Cv2.CvtColor(roiImg, actualGray, ColorConversionCodes.BGR2GRAY);
                    Cv2.CvtColor(refAjustada, refGray, ColorConversionCodes.BGR2GRAY);
                    // Surface mask: mid-range brightness on both images, away from strong
                    // reference edges and the ROI border.
                    CrearMascaraSuperficieRayon(actualGray, refGray, maskAnalisis, mascaraSuperficie);
                    // refTacto is the blurred photo and actualTacto the blurred reference (sigma
                    // 11); the next lines subtract each from its own source.
                    Cv2.GaussianBlur(actualGray, refTacto, new Size(0, 0), 11);
                    Cv2.GaussianBlur(refGray, actualTacto, new Size(0, 0), 11);
                    // refDif is the photo's fine detail and actualDif the reference's; their
                    // absolute difference measures how much the detail differs.
                    Cv2.Absdiff(actualGray, refTacto, refDif);
                    Cv2.Absdiff(refGray, actualTacto, actualDif);
                    Cv2.Absdiff(refDif, actualDif, tactoCombinado);
                    // Physical candidates need strong fine detail in the photo and a clear
                    // mismatch with the reference's detail. Example for a non-black piece: detail
                    // above 20 and mismatch above 9.
                    Cv2.Threshold(refDif, candidatosRelieve, umbralRelieve, 255, ThresholdTypes.Binary);
                    Cv2.Threshold(tactoCombinado, candidatosTac, umbralRelieveColor, 255, ThresholdTypes.Binary);
                    Cv2.BitwiseAnd(candidatosRelieve, candidatosTac, mascaraFisica);

                    if (diffReferencia != null && !diffReferencia.Empty())
                    {
                        // Reference diff above its threshold, dilated 5x5 so candidates just
                        // beside a diff pixel still count; left empty without a diff.
                        Cv2.Threshold(diffReferencia, mascaraReferencia, umbralDifReferencia, 255, ThresholdTypes.Binary);
                        using (var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(5, 5)))
                            Cv2.Dilate(mascaraReferencia, mascaraReferencia, kernel, iterations: 1);
                    }

                    if (maskAnalisis != null && !maskAnalisis.Empty())
                        Cv2.BitwiseAnd(mascaraFisica, maskAnalisis, mascaraFisica);

                    // maskDebug feeds the long-horizontal-line branch: physical candidates that
                    // also show in the reference diff.
                    mascaraFisica.CopyTo(maskDebug);
                    if (!mascaraReferencia.Empty())
                        Cv2.BitwiseAnd(maskDebug, mascaraReferencia, maskDebug);
                    // Two rows (fewer on tiny images) at the top and bottom are cleared.
                    int bordeEliminar = Math.Min(2, Math.Min(maskDebug.Rows / 2, maskDebug.Cols / 2));
                    if (bordeEliminar > 0)
                    {
                        // Los marcadores dan un borde visible; se aplana la mascara para no medir esa silueta como rayon.
                        Cv2.Rectangle(maskDebug, new OpenCvSharp.Rect(0, 0, maskDebug.Cols, bordeEliminar), Scalar.Black, -1);
                        Cv2.Rectangle(maskDebug, new OpenCvSharp.Rect(0, maskDebug.Rows - bordeEliminar, maskDebug.Cols, bordeEliminar), Scalar.Black, -1);
                    }
                    // The other branch is limited to usable surface, and a 2x2 opening then
                    // removes single pixels.
                    if (!mascaraSuperficie.Empty())
                        Cv2.BitwiseAnd(mascaraFisica, mascaraSuperficie, mascaraFisica);
                    using (var cierreLocal = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(2, 2)))
                        Cv2.MorphologyEx(mascaraFisica, mascaraFisica, MorphTypes.Open, cierreLocal);

                    using (var soloRectasLargas = new Mat())
                    using (var lineaHorizontalLarga = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(35, 1)))
                    using (var soloRectasLargasInv = new Mat())
                    {
                        // Opening with a 35x1 kernel keeps only horizontal runs at least 35 pixels
                        // long; they go straight into the scratch mask and are removed from the
                        // physical mask so they are not counted twice.
                        Cv2.MorphologyEx(
                            maskDebug,
                            soloRectasLargas,
                            MorphTypes.Open,
                            lineaHorizontalLarga);
                        Cv2.BitwiseOr(mascaraRayones, soloRectasLargas, mascaraRayones);
                        Cv2.BitwiseNot(soloRectasLargas, soloRectasLargasInv);
                        Cv2.BitwiseAnd(mascaraFisica, soloRectasLargasInv, mascaraFisica);
                    }

                    if (Cv2.CountNonZero(mascaraFisica) == 0 && Cv2.CountNonZero(mascaraRayones) == 0)
                    {
                        Console.WriteLine($"[RAYON RELIEVE FOTO {fotoIndex + 1}] omitido: sin candidatos");
                        return candidatos;
                    }

                    using (var mascaraRectasSuaves = new Mat())
                    using (var kernelHorizontalTodas = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(7, 25)))
                    using (var kernelHorizontalBordeIzq = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(3, 7)))
                    {
                        // Closing with a 7-wide, 25-tall kernel joins nearby fragments, mostly
                        // vertically, and the 3x7 opening then drops pieces narrower than 3 or
                        // shorter than 7 pixels.
                        Cv2.MorphologyEx(
                            mascaraFisica,
                            mascaraRectasSuaves,
                            MorphTypes.Close,
                            kernelHorizontalTodas);
                        Cv2.MorphologyEx(
                            mascaraRectasSuaves,
                            mascaraRectasSuaves,
                            MorphTypes.Open,
                            kernelHorizontalBordeIzq);
                        Cv2.BitwiseOr(mascaraRayones, mascaraRectasSuaves, mascaraRayones);
                    }

                    // Openings with thin vertical and slanted kernels keep only parts that contain
                    // such a stroke; the union of all of them is added to the scratch mask. Each
                    // kernel is disposed after use.
                    foreach (var kernelFino in CrearKernelsRelieve())
                    {
                        using (kernelFino)
                        using (var mascaraFina = new Mat())
                        {
                            Cv2.MorphologyEx(
                                mascaraFisica,
                                mascaraFina,
                                MorphTypes.Open,
                                kernelFino);
                            Cv2.BitwiseOr(mascaraRayones, mascaraFina, mascaraRayones);
                        }
                    }

                    using (var kernelCierreVertical = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(3, 3)))
                        Cv2.MorphologyEx(mascaraRayones, mascaraRayones, MorphTypes.Close, kernelCierreVertical);

                    // Final closings, 3x3 and then 5 wide by 13 tall, merge broken stroke segments
                    // into one contour.
                    using (var kernelUnionVertical = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(5, 13)))
                        Cv2.MorphologyEx(mascaraRayones, mascaraRayones, MorphTypes.Close, kernelUnionVertical);

                    Cv2.FindContours(mascaraRayones, out Point[][] contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);

                    foreach (var contour in contours)
                    {
                        double area = Cv2.ContourArea(contour);
                        if (area < areaCandidatoMin) continue;

                        RotatedRect rr = Cv2.MinAreaRect(contour);
                        double major = Math.Max(rr.Size.Width, rr.Size.Height);
                        double minor = Math.Max(1, Math.Min(rr.Size.Width, rr.Size.Height));
                        // fillRatio is the elongation of the minimum-area rectangle, long side
                        // over short side with the short side at least 1. Example: 40x4 gives 10.
                        double fillRatio = major / minor;
                        var boundsRaw = Cv2.BoundingRect(contour);
                        // Shape classes: vertical if height is at least 1.15 times width;
                        // horizontal if at least 35 wide, 3 times wider than tall and elongation
                        // 3.
                        bool candidatoVertical = boundsRaw.Height >= boundsRaw.Width * 1.15;
                        bool candidatoHorizontalRayon = boundsRaw.Width >= 35 &&
                                                         boundsRaw.Width >= boundsRaw.Height * 3 &&
                                                         fillRatio >= 3.0;
                        // Black pieces only: a compact mark in the rightmost 12% of the ROI.
                        bool candidatoBordeColor = esColorBlack &&
                                                   boundsRaw.X > roiImg.Cols * 0.88 &&
                                                   boundsRaw.Width >= 10 &&
                                                   boundsRaw.Height >= 10 &&
                                                   boundsRaw.Width <= 90 &&
                                                   boundsRaw.Height <= 80 &&
                                                   area >= 18 &&
                                                   fillRatio >= 1.15;
                        // Black pieces only: thin tall marks (fine) and moderately slanted ones up
                        // to 36 wide (curved).
                        bool candidatoBordeColorFino = esColorBlack &&
                                                       boundsRaw.Height >= 18 &&
                                                       boundsRaw.Height >= boundsRaw.Width * 2 &&
                                                       fillRatio >= 2.2;
                        bool candidatoBordeColorCurvo = esColorBlack &&
                                                       boundsRaw.Height >= 24 &&
                                                       boundsRaw.Width >= 4 &&
                                                       boundsRaw.Width <= 36 &&
                                                       boundsRaw.Height >= boundsRaw.Width * 1.25 &&
                                                       fillRatio >= 1.45;
                        bool candidatoRayonBlack = candidatoBordeColor ||
                                                   candidatoBordeColorFino ||
                                                   candidatoBordeColorCurvo;
                        // A candidate must be vertical, horizontal or a right-edge black mark;
                        // fine and curved black marks are always vertical as well, so they reach
                        // the next checks.
                        if (!candidatoVertical && !candidatoHorizontalRayon && !candidatoBordeColor) continue;
                        // A long side below 16 (black) or 18 (other) always fails; low elongation
                        // fails unless a horizontal or black class applies.
                        if (major < areaMin ||
                            ((fillRatio < fillRatioMin && !candidatoHorizontalRayon && !candidatoBordeColorFino && !candidatoBordeColorCurvo && !candidatoRayonBlack)))
                            continue;
                        // Large rounded areas (over 2200 pixels with elongation under 6) are
                        // dropped unless a special class applies.
                        if (area > 2200 && fillRatio < 6 && !candidatoHorizontalRayon && !candidatoBordeColorFino && !candidatoBordeColorCurvo && !candidatoRayonBlack)
                            continue; // Odd shape/blot.

                        var bounds = Cv2.BoundingRect(contour);
                        // Except for horizontal lines, at least 55% of the box (42% for right-edge
                        // black marks) must be usable surface; when a reference diff exists, 12%
                        // (8%) must also show it.
                        if (!candidatoHorizontalRayon &&
                            !RectTieneSuperficieValida(bounds, mascaraSuperficie, candidatoBordeColor ? 0.42 : 0.55))
                            continue;
                        // Un borde de nivelacion bien ajustado puede dar una linea suave en el gradiente.
                        // No basta para marcar: pide que esa zona tambien tenga diferencia contra la referencia.
                        if (diffReferencia != null &&
                            !diffReferencia.Empty() &&
                            !RectTieneSuperficieValida(bounds, mascaraReferencia, candidatoBordeColor ? 0.08 : 0.12))
                            continue;
                        // Rejects marks where more than 8% (12% for right-edge black marks) of the
                        // padded reference area has strong edges, meaning structure the good part
                        // also has.
                        if (RectTieneBordeNormal(bounds, refGray, candidatoBordeColor ? 0.12 : 0.08))
                            continue; // Borde normal de imagen/áreas planas.

                        Point[] marcado = CalcularLineaMarcado(bounds, rr);
                        // The score favours long, thin, large marks. Example: long side 40,
                        // elongation 10 and area 120 give 520.
                        candidatos.Add(new ScratchReliefCandidate
                        {
                            Bounds = ExpandirRect(bounds, 3, roiImg.Size()),
                            LineStart = marcado[0],
                            LineEnd = marcado[1],
                            Score = major * fillRatio + area,
                            FotoIndex = fotoIndex,
                            OffsetX = offsetX,
                            OffsetY = offsetY
                        });
                    }
                }
            }

            if (candidatos.Count > 0)
                Console.WriteLine($"[RAYON RELIEVE FOTO] detectados:{candidatos.Count} color:{colorPieza}");
            return candidatos;
        }

        /// <summary>
        /// Always returns a new Mat, a clone or a resized copy, that the caller disposes.
        /// </summary>
        private static Mat AjustarTamano(Mat img, Size size)
        {
            if (img.Size() == size) return img.Clone();
            var salida = new Mat();
            Cv2.Resize(img, salida, size, 0, 0, InterpolationFlags.Linear);
            return salida;
        }

        // Mascara de superficie útil para evaluación de piel:
        // evita analizar áreas oscuras o saturadas donde brillos/sombras pueden parecer rayones.
        // Adicionalmente, elimina breakers en los perímetros (marcadores de calibración).
        private static void CrearMascaraSuperficieRayon(Mat gray, Mat refGray, Mat maskAnalisis, Mat salida)
        {
            // Superficie vision-first:
            // - Evita analizar brillos saturados y zonas muy oscuras.
            // - Elimina breakers/marcadores por TEXTURA de la referencia.
            using (var liso = new Mat())
            using (var bordeX = new Mat())
            using (var bordeY = new Mat())
            using (var bordeXd = new Mat())
            using (var bordeYd = new Mat())
            using (var textura = new Mat())
            using (var bordesFuertes = new Mat())
            using (var kernelAbrir = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(23, 17)))
            using (var marcadores = new Mat())
            {
                // Both photo and reference must lie in 35..190 gray, bounds included.
                Cv2.InRange(gray, new Scalar(35), new Scalar(190), salida);
                Cv2.InRange(refGray, new Scalar(35), new Scalar(190), liso);
                Cv2.BitwiseAnd(salida, liso, salida);

                Cv2.Sobel(refGray, bordeX, MatType.CV_16S, 1, 0, ksize: 3);
                Cv2.Sobel(refGray, bordeY, MatType.CV_16S, 0, 1, ksize: 3);
                Cv2.ConvertScaleAbs(bordeX, bordeXd);
                Cv2.ConvertScaleAbs(bordeY, bordeYd);
                Cv2.AddWeighted(bordeXd, 0.5, bordeYd, 0.5, 0, textura);
                // Reference edges above 12 are grown by a 23x17 rectangle and that area is removed
                // from the surface.
                Cv2.Threshold(textura, bordesFuertes, 12, 255, ThresholdTypes.Binary);

                // Engorda los bordes fuertes de la referencia y excluye su entorno.
                Cv2.Dilate(bordesFuertes, marcadores, kernelAbrir, iterations: 1);
                Cv2.BitwiseNot(marcadores, marcadores);

                Cv2.BitwiseAnd(salida, marcadores, salida);

                if (maskAnalisis != null && !maskAnalisis.Empty())
                    Cv2.BitwiseAnd(salida, maskAnalisis, salida);

                // Border bands are cleared on all sides: rows/18 and cols/25, at least 8. Example:
                // a 360x500 ROI loses 20 pixels on every side.
                int bandaY = Math.Max(8, gray.Rows / 18);
                int bandaX = Math.Max(8, gray.Cols / 25);
                Cv2.Rectangle(salida, new OpenCvSharp.Rect(0, 0, salida.Cols, Math.Min(bandaY, salida.Rows)), Scalar.Black, -1);
                Cv2.Rectangle(salida, new OpenCvSharp.Rect(0, Math.Max(0, salida.Rows - bandaY), salida.Cols, Math.Min(bandaY, salida.Rows)), Scalar.Black, -1);
                Cv2.Rectangle(salida, new OpenCvSharp.Rect(0, 0, Math.Min(bandaX, salida.Cols), salida.Rows), Scalar.Black, -1);
                Cv2.Rectangle(salida, new OpenCvSharp.Rect(Math.Max(0, salida.Cols - bandaX), 0, Math.Min(bandaX, salida.Cols), salida.Rows), Scalar.Black, -1);

                // A 5x5 closing fills small holes left by the masks.
                using (var kernelLimpieza = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(5, 5)))
                    Cv2.MorphologyEx(salida, salida, MorphTypes.Close, kernelLimpieza);
            }
        }

        /// <summary>
        /// The fraction of the clipped box set in the mask must reach minRatio; an empty mask
        /// passes and a box outside the mask fails. Example: 30 set pixels in a 10x6 box give 0.5.
        /// </summary>
        private static bool RectTieneSuperficieValida(
            OpenCvSharp.Rect bounds,
            Mat maskSuperficie,
            double minRatio)
        {
            if (maskSuperficie == null || maskSuperficie.Empty()) return true;

            OpenCvSharp.Rect safe = new OpenCvSharp.Rect(
                Math.Max(0, bounds.X),
                Math.Max(0, bounds.Y),
                Math.Min(bounds.Width, maskSuperficie.Cols - bounds.X),
                Math.Min(bounds.Height, maskSuperficie.Rows - bounds.Y));
            if (safe.Width <= 0 || safe.Height <= 0) return false;

            using (var recorte = new Mat(maskSuperficie, safe))
            {
                double ratio = Cv2.CountNonZero(recorte) / (double)Math.Max(1, safe.Width * safe.Height);
                return ratio >= minRatio;
            }
        }

        /// <summary>
        /// Grows the box by 4 on each side and checks the reference for strong edges (Sobel average
        /// above 22); true means the mark sits on normal structure and is discarded. A box outside
        /// the image also returns true.
        /// </summary>
        private static bool RectTieneBordeNormal(OpenCvSharp.Rect bounds, Mat refGray, double maxRatioBorde)
        {
            if (refGray == null || refGray.Empty()) return false;

            OpenCvSharp.Rect safe = new OpenCvSharp.Rect(
                Math.Max(0, bounds.X - 4),
                Math.Max(0, bounds.Y - 4),
                Math.Min(bounds.Width + 8, refGray.Cols - Math.Max(0, bounds.X - 4)),
                Math.Min(bounds.Height + 8, refGray.Rows - Math.Max(0, bounds.Y - 4)));
            if (safe.Width <= 0 || safe.Height <= 0) return true;

            using (var recorte = new Mat(refGray, safe))
            using (var bordeX = new Mat())
            using (var bordeY = new Mat())
            using (var bordeXd = new Mat())
            using (var bordeYd = new Mat())
            using (var borde = new Mat())
            using (var bordesFuertes = new Mat())
            {
                Cv2.Sobel(recorte, bordeX, MatType.CV_16S, 1, 0, ksize: 3);
                Cv2.Sobel(recorte, bordeY, MatType.CV_16S, 0, 1, ksize: 3);
                Cv2.ConvertScaleAbs(bordeX, bordeXd);
                Cv2.ConvertScaleAbs(bordeY, bordeYd);
                Cv2.AddWeighted(bordeXd, 0.5, bordeYd, 0.5, 0, borde);
                Cv2.Threshold(borde, bordesFuertes, 22, 255, ThresholdTypes.Binary);

                double ratioBorde = Cv2.CountNonZero(bordesFuertes) / (double)Math.Max(1, safe.Width * safe.Height);
                return ratioBorde > maxRatioBorde;
            }
        }

        /// <summary>
        /// Lazily yields 17 kernels: five 1-pixel vertical lines of 9 to 31 rows and twelve slanted
        /// lines from three heights by four slants; the caller disposes each.
        /// </summary>
        private static IEnumerable<Mat> CrearKernelsRelieve()
        {
            foreach (int vertical in new[] { 9, 13, 17, 23, 31 })
                yield return Cv2.GetStructuringElement(MorphShapes.Rect, new Size(1, vertical));

            foreach (int alto in new[] { 13, 17, 23 })
                foreach (int inclinacion in new[] { -4, -2, 2, 4 })
                    yield return CrearKernelVerticalInclinado(alto, inclinacion);
        }

        /// <summary>
        /// One-pixel line from (centre - inclinacion, 0) to (centre + inclinacion, length - 1) in a
        /// box 2|inclinacion|+1 wide. Example: length 13 and slant 2 give a 5x13 kernel from (0,0)
        /// to (4,12); slant -2 runs from (4,0) to (0,12).
        /// </summary>
        private static Mat CrearKernelVerticalInclinado(int length, int inclinacion)
        {
            int ancho = Math.Max(1, Math.Abs(inclinacion) * 2 + 1);
            Mat kernel = Mat.Zeros(length, ancho, MatType.CV_8UC1);
            int centro = ancho / 2;
            int desde = centro - inclinacion;
            int hasta = centro + inclinacion;

            Cv2.Line(
                kernel,
                new Point(desde, 0),
                new Point(hasta, length - 1),
                Scalar.White,
                1);

            return kernel;
        }

        /// <summary>
        /// Greedy clustering: the highest-scoring remaining candidate seeds a cluster of every
        /// candidate near it, and the cluster is kept when it holds candidates from at least
        /// minFotos distinct photos. With minFotos int.MaxValue nothing is kept. The kept item is
        /// the seed, the highest score of its cluster.
        /// </summary>
        private static List<ScratchReliefCandidate> ConsolidarRayonesRelieve(
            List<ScratchReliefCandidate> candidatos,
            int minFotos)
        {
            var consolidados = new List<ScratchReliefCandidate>();
            var pendientes = candidatos.OrderByDescending(c => c.Score).ToList();

            while (pendientes.Count > 0)
            {
                var semilla = pendientes[0];
                // Nearness is checked against the seed only, so two far-apart candidates that are
                // both near the seed end up together.
                var cluster = pendientes.Where(c => RectsCercanos(semilla.Bounds, c.Bounds)).ToList();
                foreach (var item in cluster) pendientes.Remove(item);

                int votos = cluster.Select(c => c.FotoIndex).Distinct().Count();
                Console.WriteLine(
                    $"[VISION][RELIEVE] candidato={semilla.Bounds.X},{semilla.Bounds.Y}," +
                    $"{semilla.Bounds.Width}x{semilla.Bounds.Height} votos={votos}/{minFotos}");
                if (votos < minFotos) continue;
                consolidados.Add(cluster.OrderByDescending(c => c.Score).First());
            }

            return consolidados;
        }

        /// <summary>
        /// Shifts by rounded offsets and clamps into the image, keeping at least 1x1.
        /// </summary>
        private static OpenCvSharp.Rect TrasladarRect(
            OpenCvSharp.Rect rect,
            double dx,
            double dy,
            OpenCvSharp.Size limite)
        {
            int ix = (int)Math.Round(dx);
            int iy = (int)Math.Round(dy);
            int x = Math.Max(0, Math.Min(limite.Width - 1, rect.X + ix));
            int y = Math.Max(0, Math.Min(limite.Height - 1, rect.Y + iy));
            int right = Math.Max(x + 1, Math.Min(limite.Width, rect.Right + ix));
            int bottom = Math.Max(y + 1, Math.Min(limite.Height, rect.Bottom + iy));
            return new OpenCvSharp.Rect(x, y, right - x, bottom - y);
        }

        /// <summary>
        /// Same rounding and clamping as TrasladarRect, for a single point.
        /// </summary>
        private static Point TrasladarPunto(
            Point punto,
            double dx,
            double dy,
            OpenCvSharp.Size limite)
        {
            int ix = (int)Math.Round(dx);
            int iy = (int)Math.Round(dy);
            return new Point(
                Math.Max(0, Math.Min(limite.Width - 1, punto.X + ix)),
                Math.Max(0, Math.Min(limite.Height - 1, punto.Y + iy)));
        }

        /// <summary>
        /// Near means the rects overlap once a is grown by 8 on each side, that is a gap under 8
        /// pixels. Example: a ending at x 100 and b starting at 107 are near; at 108 they are not.
        /// </summary>
        private static bool RectsCercanos(OpenCvSharp.Rect a, OpenCvSharp.Rect b)
        {
            OpenCvSharp.Rect expandido = ExpandirRect(a, 8, new OpenCvSharp.Size(int.MaxValue / 4, int.MaxValue / 4));
            return expandido.X < b.X + b.Width &&
                   expandido.X + expandido.Width > b.X &&
                   expandido.Y < b.Y + b.Height &&
                   expandido.Y + expandido.Height > b.Y;
        }

        /// <summary>
        /// Grows by margen on each side, clipped at 0 and at limite, keeping at least 1x1.
        /// </summary>
        private static OpenCvSharp.Rect ExpandirRect(
            OpenCvSharp.Rect rect,
            int margen,
            OpenCvSharp.Size limite)
        {
            int x = Math.Max(0, rect.X - margen);
            int y = Math.Max(0, rect.Y - margen);
            int right = Math.Min(limite.Width, rect.X + rect.Width + margen);
            int bottom = Math.Min(limite.Height, rect.Y + rect.Height + margen);
            return new OpenCvSharp.Rect(x, y, Math.Max(1, right - x), Math.Max(1, bottom - y));
        }

        private static Point[] CalcularLineaMarcado(OpenCvSharp.Rect bounds, RotatedRect rr)
        {
            // Toma los dos extremos más lejanos del rectángulo rotado para mostrar
            // la dirección real del rayón en vez de unir vértices adyacentes.
            Point2f[] puntos = rr.Points();
            if (puntos == null || puntos.Length != 4)
            {
                return new[]
                {
                    new Point(bounds.Left, bounds.Top),
                    new Point(bounds.Right, bounds.Bottom)
                };
            }

            // All 6 corner pairs are compared; the farthest pair is a diagonal, which for a thin
            // rectangle lies close to the long axis. Example: a 40x4 rectangle's diagonal is about
            // 5.7 degrees off the long axis.
            double maxDist = -1;
            Point inicio = new Point(bounds.Left, bounds.Top);
            Point fin = new Point(bounds.Right, bounds.Bottom);
            for (int i = 0; i < puntos.Length; i++)
            {
                for (int j = i + 1; j < puntos.Length; j++)
                {
                    double dx = puntos[i].X - puntos[j].X;
                    double dy = puntos[i].Y - puntos[j].Y;
                    double dist = dx * dx + dy * dy;
                    if (dist > maxDist)
                    {
                        maxDist = dist;
                        inicio = new Point((int)Math.Round(puntos[i].X), (int)Math.Round(puntos[i].Y));
                        fin = new Point((int)Math.Round(puntos[j].X), (int)Math.Round(puntos[j].Y));
                    }
                }
            }

            return new[] { inicio, fin };
        }

        /// <summary>
        /// Case-insensitive match on the two black finishes.
        /// </summary>
        private static bool EsColorBlack(string color)
        {
            return string.Equals(color, "BLACK_MATE", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(color, "PIANO_BLACK", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Returns the zones that VotarZonas marks (at least 3 pixels per cell) in the
        /// CydaRio.DetectarManchasPintura result of every pair of references. Fewer than two
        /// references give an empty set.
        /// </summary>
        private static HashSet<string> CalcularZonasNormalesReferencias(List<RefOkCache> refsProcessed,
            bool esOrange, bool esSilver, int celda)
        {
            var seguras = new HashSet<string>();
            if (refsProcessed == null || refsProcessed.Count < 2) return seguras;

            var votosRef = new Dictionary<string,int>();
            int comparaciones = 0;
            for (int i = 0; i < refsProcessed.Count; i++)
            {
                for (int j = i + 1; j < refsProcessed.Count; j++)
                {
                    using (var a = refsProcessed[i].Roi.Clone())
                    using (var b = refsProcessed[j].Roi.Clone())
                    {
                        Mat diff = CydaRio.DetectarManchasPintura(a, b, esOrange, esSilver);
                        var votosEnEsta = new Dictionary<string,int>();
                        VotarZonas(diff, 0, 0, votosEnEsta, celda, minPixelesCelda: 3);
                        foreach (var k in votosEnEsta.Keys)
                        {
                            if (!votosRef.ContainsKey(k)) votosRef[k] = 0;
                            votosRef[k]++;
                        }
                    }
                    comparaciones++;
                }
            }

            // Every pair must agree: with 3 references there are 3 comparisons, so a zone needs 3
            // votes.
            int minRef = comparaciones;
            foreach (var kv in votosRef.Where(kv => kv.Value >= minRef))
                seguras.Add(kv.Key);

            Console.WriteLine($"[REF NORMAL] comparaciones:{comparaciones} zonas normales 100%:{seguras.Count}");
            return seguras;
        }

        /// <summary>
        /// Scores each reference by its total of pixels above the per-zone threshold (learned
        /// tolerance plus 10, at least 10) and returns clones of the lowest-scoring diff and
        /// reference ROI, which the caller disposes. Ties keep the earlier reference. With no
        /// references the outputs are null and the score int.MaxValue.
        /// </summary>
        private static void SeleccionarMejorReferenciaParaFoto(
            Mat roiImg,
            List<RefOkCache> refs,
            Dictionary<string, byte> tolerancias,
            int celda,
            Mat maskAnalisis,
            out Mat mejorDiff,
            out Mat mejorRef,
            out int mejorScore,
            out string nombreMejorRef)
        {
            mejorDiff = null;
            mejorRef = null;
            mejorScore = int.MaxValue;
            nombreMejorRef = string.Empty;

            if (roiImg == null || roiImg.Empty() || refs == null || refs.Count == 0) return;

            using (var roiActualNormalizada = NormalizarRoiLocal(roiImg))
            {
                foreach (var referencia in refs)
                {
                    using (var diffPrueba = CalcularDiffNormalizado(roiActualNormalizada,
                                                                    referencia.NormalizadaLocal))
                    {
                        int toleranciaDisponible = 10;
                        int score = SumarPixelesFueraTolerancia(diffPrueba, celda, tolerancias, 10, toleranciaDisponible, maskAnalisis);

                        if (score < mejorScore)
                        {
                            mejorScore = score;
                            mejorDiff?.Dispose();
                            mejorRef?.Dispose();
                            mejorDiff = diffPrueba.Clone();
                            mejorRef = referencia.Roi.Clone();
                            nombreMejorRef = referencia.NombreArchivo;
                        }
                    }
                }
            }

            Console.WriteLine($"[BEST REF] master:{nombreMejorRef} score:{mejorScore} refs:{refs.Count}");
        }

        /// <summary>
        /// Replaces every character not allowed in a file name with '_', so the part number can be
        /// used as a folder name.
        /// </summary>
        private static string SanitizarNombre(string n)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
            return n;
        }
    }
}
