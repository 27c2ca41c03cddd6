// =============================================================================
// QualaZaProduccion.cs
// Motor de visión por comparación de referencia — producción
// =============================================================================
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using QualaZa;

namespace QualaZa
{
    /// <summary>
    /// Checks a part from one or more photos against good reference images stored on disk for its
    /// part number: it verifies letter and body colours and looks for defects and relief scratches.
    /// Analizar crops the same ROI from every photo, ranks the cached references by similarity,
    /// aligns each photo to its best reference by a small translation, and votes 40-pixel grid
    /// cells whose locally normalised difference exceeds tolerances learned from pairs of good
    /// references. A dark-spot detector inside the sub-ROIs adds to those votes, and a separate
    /// detector looks for thin vertical relief marks; both kinds of finding must agree across
    /// photos to count. MasterCache keeps the processed references and learned tolerances in static
    /// state under one lock, keyed on a fingerprint of the reference files and the sub-ROIs. The
    /// result gathers the colour checks, defect counts, a failure reason and a PNG of the first
    /// photo with the findings boxed in red.
    /// </summary>
    public class QualaZaProduccion
    {
        // =====================================================================
        // ENTRADA PRINCIPAL
        // =====================================================================
        public static ResultadoVision Analizar(
            List<byte[]> fotos,
            string numeroParte,
            string colorLetrasEsperado,
            string colorPiezaEsperado,
            int roiX, int roiY, int roiW, int roiH,
            List<System.Drawing.Rectangle> subRois)
        {
            // Times the whole analysis; the total is logged at the end with the photo and
            // reference counts.
            var sw = Stopwatch.StartNew();
            // The expected colours are filled in first so that even the early returns below report
            // them; every other field keeps its default until the analysis completes.
            var res = new ResultadoVision
            {
                ColorLetrasEsperado = colorLetrasEsperado,
                ColorPiezaEsperado  = colorPiezaEsperado
            };

            // With no photos there is nothing to crop, so the result comes back with OK false, a
            // reason and no image.
            if (fotos == null || fotos.Count == 0)
            {
                res.OK = false; res.MotivoFallo = "Sin fotos";
                return res;
            }

            // Convertir subRois
            List<OpenCvSharp.Rect> subRoisOcv = subRois?.Count > 0
                ? subRois.Select(sr => new OpenCvSharp.Rect(sr.X, sr.Y, sr.Width, sr.Height)).ToList()
                : null;

            // Cargar referencias desde disco
            string carpeta = Path.Combine("C:\\PrileLix", SanitizarNombre(numeroParte));
            // refFils lists the reference files on disk in the same order as
            // MasterCache.ObtenerArchivosRef; below it only matters whether it is empty, because
            // an empty folder makes SinDefectos true.
            var refFils = new List<string>();
            if (Directory.Exists(carpeta))
            {
                refFils.AddRange(Directory.GetFiles(carpeta, "roi_master_*.png").OrderBy(f => f));
                // roi_master_ files also match roi_*.png, so they are filtered out here to avoid
                // listing them twice; masters come first, then the other files, each group sorted
                // by path.
                refFils.AddRange(Directory.GetFiles(carpeta, "roi_*.png")
                    .Where(f => !Path.GetFileName(f).StartsWith("roi_master_", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => f));
            }

            // Procesar primera foto para obtener ROI y máscara
            var mat1 = RecortarRoi(fotos[0], roiX, roiY, roiW, roiH);
            // The first photo is the basis for colour detection and for the output image, so if
            // its ROI cannot be cropped the whole analysis fails even when later photos would be
            // usable.
            if (mat1 == null)
            {
                res.OK = false; res.MotivoFallo = "No se pudo recortar ROI";
                return res;
            }

            // Only the third item of the tuple is used as the analysed image later (converted from
            // BGR to gray and compared with references); the first two items feed colour detection
            // only.
            var (procesada1, auxiliar1, mask1) = CydaRio.ProcesarImagenMat(mat1, subRoisOcv);
            if (mask1 == null)
            {
                res.OK = false; res.MotivoFallo = "Error al procesar imagen";
                return res;
            }

            // Detectar colores en la máscara de la foto
            string colorLetras = (subRoisOcv != null && subRoisOcv.Count > 0)
                ? CydaRio.DetectarColorSubRois(mask1, subRoisOcv, colorLetrasEsperado)
                : CydaRio.DetectarColor(mask1, procesada1, "LETRAS", false);

            // The body colour is inferred from the detected letter colour plus the two processed
            // images; it also selects the relief thresholds later through EsColorBlack.
            string colorPieza = CydaRio.InferirColorPieza(colorLetras, mask1, auxiliar1);

            // The references are processed with the same sub-ROIs as the photo. This keeps their
            // ROI sizes and masks comparable with mask1. They are copies, so another part number
            // replacing the cache does not dispose them mid-analysis; they are disposed below.
            var refsProcessed = MasterCache.ObtenerRefsCopia(carpeta, subRoisOcv);
            // Null when there are no sub-ROIs, in which case every masked step below analyses the
            // whole ROI; otherwise white everywhere except the sub-ROI rectangles, which are then
            // covered only by the dark-spot detector.
            var mascaraAnalisisBase = CrearMascaraAnalisisDefectos(mask1.Size(), subRoisOcv);
            // Tolerances are learned once per model and folder fingerprint from pairs of the
            // copied references; the cell size 40 passed here must match the 40 used for voting,
            // because zone keys are cell indices.
            var tolerancia = MasterCache.ObtenerTolerancia(SanitizarNombre(numeroParte), refsProcessed, 40, mascaraAnalisisBase);

            // ReferenciaGanadora only records how many references were loaded, e.g. "5 refs", or
            // an empty string when none were.
            res.ReferenciaGanadora = refsProcessed.Count > 0 ? $"{refsProcessed.Count} refs" : string.Empty;
            Console.WriteLine($"[CACHE] Refs OK en RAM: {refsProcessed.Count}");

            // votosZona counts, per zone key "cx_cy", how many validly aligned photos reached
            // consensus NG for that zone.
            var votosZona     = new Dictionary<string, int>();

            // Imagen base para dibujar
            var imgMarcada = mask1.Clone();

            // idFoto numbers every photo, including skipped ones, so FotoIndex on relief
            // candidates matches the photo's position in the input list.
            int idFoto = 0;
            // Relief candidates from all photos are pooled here and consolidated only after the
            // loop, where a candidate needs nearby candidates from other photos to count.
            var rayonesRelieveCandidatos = new List<ScratchReliefCandidate>();
            // Counts only photos whose alignment passed; it sets both vote thresholds after the
            // loop.
            int fotosAlineadasValidas = 0;
            // The offset of the first photo with a valid alignment is kept to move zone boxes from
            // aligned coordinates back onto the first photo's image when drawing.
            int alineacionDx = 0;
            int alineacionDy = 0;
            bool alineacionCalculada = false;
            foreach (var fotoBytes in fotos)
            {
                // The index is taken before any continue, so a skipped photo still uses up its
                // number.
                int indiceActual = idFoto++;
                var frameMat = RecortarRoi(fotoBytes, roiX, roiY, roiW, roiH);
                // A photo whose ROI cannot be cropped is skipped and does not count as aligned.
                if (frameMat == null) continue;

                // These four Mats are declared outside the try so the finally block disposes
                // whichever of them were created, on every continue path too.
                Mat mask = null;
                Mat alineada = null;
                Mat refMejor = null;
                Mat mascaraAnalisisAlineada = null;
                try
                {
                    // Each photo is processed with the same sub-ROIs as the references, which
                    // keeps sizes and masks comparable.
                    var (_, _, candidata) = CydaRio.ProcesarImagenMat(frameMat, subRoisOcv);
                    mask = candidata;
                    if (mask == null) continue;

                    // votosCache counts, per zone, how many of the top references flagged that
                    // zone for this photo.
                    var votosCache = new Dictionary<string, int>();
                    // First pick of the three references closest in brightness, colour and
                    // histogram to the unaligned photo; it is used only to find a reference to
                    // align against.
                    var refsComparacion = SeleccionarTopRefs(mask, refsProcessed, 3, mascaraAnalisisBase);
                    // A zone needs a strict majority of the compared references: 3 refs need 2, 2
                    // refs need 2, 1 ref needs 1.
                    int minRefsZona = Math.Max(1, refsComparacion.Count / 2 + 1);

                    int mejorScore;
                    string nombreMejorRef;
                    // alineada receives the best reference's difference image, not an aligned
                    // photo, and refMejor a clone of that reference's ROI; both are owned here and
                    // released in finally.
                    SeleccionarMejorReferenciaParaFoto(mask, refsComparacion, tolerancia, 40, mascaraAnalisisBase,
                        out alineada, out refMejor, out mejorScore, out nombreMejorRef);

                    // With no references both outputs stay null, so the photo adds no votes and is
                    // not counted as aligned.
                    if (alineada != null && refMejor != null)
                    {
                        AlignmentResult resultadoAlineacion;
                        // Returns the photo shifted onto refMejor, or null when the alignment
                        // fails its checks; from here on mascaraAnalisisAlineada holds that
                        // shifted photo ROI, not a mask.
                        mascaraAnalisisAlineada = AlinearFotoAMaster(mask, refMejor, subRoisOcv, mascaraAnalisisBase, out resultadoAlineacion);
                        Console.WriteLine($"[ALINEACION FOTO {indiceActual + 1}] valida:{resultadoAlineacion.Valida} " +
                                          $"metodo:{resultadoAlineacion.Metodo} anclas:{resultadoAlineacion.AnclasValidas} " +
                                          $"dx:{resultadoAlineacion.Dx:0.00} dy:{resultadoAlineacion.Dy:0.00} " +
                                          $"conf:{resultadoAlineacion.Confianza:0.000} " +
                                          $"error:{resultadoAlineacion.ErrorAntes:0.00}->{resultadoAlineacion.ErrorDespues:0.00}");
                        // A photo that cannot be aligned reliably is dropped from both zone votes
                        // and relief detection instead of being compared unaligned.
                        if (!resultadoAlineacion.Valida || mascaraAnalisisAlineada == null)
                        {
                            Console.WriteLine($"[ALINEACION FOTO {indiceActual + 1}] descartada para defectos/relieve");
                            continue;
                        }
                        fotosAlineadasValidas++;
                        // Only the first valid photo's offset is kept, rounded; e.g. Dx 2.6 and Dy
                        // -1.4 give 3 and -1.
                        if (!alineacionCalculada)
                        {
                            alineacionDx = (int)Math.Round(resultadoAlineacion.Dx);
                            alineacionDy = (int)Math.Round(resultadoAlineacion.Dy);
                            alineacionCalculada = true;
                        }

                        // The first-pass diff and reference were chosen on the unaligned photo;
                        // they are disposed and set to null before the second pass overwrites the
                        // out variables, so finally does not dispose them twice.
                        alineada.Dispose();
                        alineada = null;
                        refMejor.Dispose();
                        refMejor = null;

                        // References are ranked and the best one chosen again on the aligned
                        // photo, since the shift changes which reference matches best.
                        refsComparacion = SeleccionarTopRefs(mascaraAnalisisAlineada, refsProcessed, 3, mascaraAnalisisBase);
                        minRefsZona = Math.Max(1, refsComparacion.Count / 2 + 1);
                        SeleccionarMejorReferenciaParaFoto(mascaraAnalisisAlineada, refsComparacion, tolerancia, 40, mascaraAnalisisBase,
                            out alineada, out refMejor, out mejorScore, out nombreMejorRef);
                        // If the second pass finds no best reference, the photo still counts as
                        // aligned but casts no votes.
                        if (alineada == null || refMejor == null) continue;

                        Console.WriteLine($"[BEST REF FOTO] master:{nombreMejorRef} scorePixeles:{mejorScore}");
                        Console.WriteLine($"[TOP REFS FOTO] {string.Join(", ", refsComparacion.Select(r => r.NombreArchivo))} minRefs:{minRefsZona}/{refsComparacion.Count}");

                        // Voting time per photo, logged together with the relief time.
                        var swVotos = Stopwatch.StartNew();
                        // The aligned photo is normalised once and reused against each top
                        // reference, whose normalised image is already cached.
                        using (Mat actualNormalizada = NormalizarRoiLocal(mascaraAnalisisAlineada))
                        {
                            foreach (var referencia in refsComparacion)
                            {
                                // Absolute difference of the two normalised images; the reference
                                // is resized to the photo's size when they differ.
                                using (Mat diff = CalcularDiffNormalizado(actualNormalizada, referencia.NormalizadaLocal))
                                {
                                    // Each reference gets its own dictionary, so a zone flagged by
                                    // both detectors for the same reference still adds only one
                                    // vote to votosCache.
                                    var votosReferencia = new Dictionary<string, int>();
                                    // Cell 40, per-cell tolerance = learned maximum + 10 but at
                                    // least 10, and at least 12 pixels over tolerance in a full
                                    // cell; the analysis mask keeps the sub-ROIs out of this step.
                                    VotarZonasFueraTolerancia(diff, 0, 0, votosReferencia,
                                        40, tolerancia, 10, 10, 12, mascaraAnalisisBase);
                                    // Dark-spot check inside the sub-ROIs, comparing the aligned
                                    // photo with this reference's ROI; it adds nothing when there
                                    // are no sub-ROIs.
                                    VotarManchasOscurasEnSubRois(mascaraAnalisisAlineada, referencia.Roi, subRoisOcv, votosReferencia, 40);
                                    // Each reference counts once per zone, however many cells or
                                    // spots voted for it.
                                    foreach (var zona in votosReferencia.Keys)
                                    {
                                        if (!votosCache.ContainsKey(zona)) votosCache[zona] = 0;
                                        votosCache[zona]++;
                                    }
                                }
                            }
                        }
                        swVotos.Stop();

                        var swRelieve = Stopwatch.StartNew();
                        // diffReferencia is the best reference's diff on the aligned photo; the
                        // photo's alignment offset is stored on each candidate so its box can be
                        // mapped back when drawing.
                        var rayonesFoto = DetectarRayonesPorRelieve(
                            mascaraAnalisisAlineada,
                            refMejor,
                            alineada,
                            mascaraAnalisisBase,
                            colorPieza,
                            indiceActual,
                            resultadoAlineacion.Dx,
                            resultadoAlineacion.Dy);
                        swRelieve.Stop();
                        Console.WriteLine($"[VISION TIEMPO FOTO {indiceActual + 1}] votos:{swVotos.ElapsedMilliseconds}ms relieve:{swRelieve.ElapsedMilliseconds}ms");
                        if (rayonesFoto.Count > 0)
                            rayonesRelieveCandidatos.AddRange(rayonesFoto);

                        // Consensus for this photo: zones flagged by at least minRefsZona
                        // references; e.g. votosCache {"2_1":3, "4_0":1} with minRefsZona 2 keeps
                        // only "2_1".
                        var zonasNGFoto = votosCache.Where(kv => kv.Value >= minRefsZona).ToList();
                        Console.WriteLine($"[VOTOS NG POR ZONA] refsTop:{refsComparacion.Count} zonasCandidatas:{votosCache.Count} consenso:{zonasNGFoto.Count}");

                        // Each photo adds at most one vote per zone to the global count.
                        foreach (var kv in zonasNGFoto)
                        {
                            if (!votosZona.ContainsKey(kv.Key)) votosZona[kv.Key] = 0;
                            votosZona[kv.Key]++;
                        }
                    }
                }
                finally
                {
                    // Runs on every path including continue; frameMat cannot be null here because
                    // null frames continue before the try.
                    alineada?.Dispose();
                    refMejor?.Dispose();
                    mascaraAnalisisAlineada?.Dispose();
                    mask?.Dispose();
                    frameMat.Dispose();
                }
            }

            // A zone is real only when every validly aligned photo agreed on it; with 4 photos of
            // which 3 aligned, minVotos is 3. With no aligned photos the floor of 1 applies but
            // votosZona is empty then.
            int minVotos = Math.Max(1, fotosAlineadasValidas);
            var zonasReales = votosZona.Where(kv => kv.Value >= minVotos).ToList();
            bool defectosReales = zonasReales.Count > 0;

            // Relief scratches need confirmation from 2 distinct photos when at least 2 photos
            // aligned, otherwise from 1.
            int minRelieveFotos = Math.Min(2, Math.Max(1, fotosAlineadasValidas));
            var rayonesRelieve = ConsolidarRayonesRelieve(rayonesRelieveCandidatos, minRelieveFotos);
            var relieveValido = rayonesRelieve.Count > 0;
            // Alignment counts as valid for the final verdict when there is a single photo, when
            // no references were loaded, or when at least two photos aligned; otherwise the part
            // cannot pass.
            var alineacionRelieveValida = fotos.Count < 2 || refsProcessed.Count == 0 || fotosAlineadasValidas >= 2;

            Console.WriteLine($"[VOTOS DEFECTO] Total zonas:{votosZona.Count} TolZonas:{tolerancia.Count} Reales(={minVotos}/{fotos.Count}):{zonasReales.Count}");
            foreach (var z in zonasReales)
                Console.WriteLine($"  Zona {z.Key}: {z.Value}/{fotos.Count} fotos");
            Console.WriteLine($"[RAYON RELIEVE] candidatos:{rayonesRelieveCandidatos.Count} reales:{rayonesRelieve.Count}");

            // DefectosGrandes is the number of consensus zones; DefectosChicos is set to 0 here in
            // every case.
            res.DefectosGrandes = defectosReales ? zonasReales.Count : 0;
            res.DefectosChicos  = 0;
            res.RayonesRelieve = rayonesRelieve.Count;
            res.AlineacionRelieveValida = alineacionRelieveValida;
            res.FotosAlineadas = fotosAlineadasValidas;
            // Highest score among the consolidated scratches (long side * ratio + area), or 0 when
            // there are none.
            res.ScoreRayonesRelieve = rayonesRelieve.Count == 0
                ? 0
                : rayonesRelieve.Max(r => r.Score);
            // E.g. 2 real zones and 1 scratch give 2/10.0 + 1*0.05 = 0.25; the value has no upper
            // bound.
            res.PorcentajeDefecto = defectosReales || relieveValido
                ? zonasReales.Count / 10.0 + rayonesRelieve.Count * 0.05
                : 0;
            // With no reference files on disk the part is treated as defect-free, leaving only the
            // colour check to decide OK; otherwise alignment must be valid and neither detector
            // may have found anything.
            res.SinDefectos = refFils.Count == 0 ||
                (alineacionRelieveValida && !defectosReales && !relieveValido);
            res.ColorLetrasDetectado = colorLetras;
            res.ColorPiezaDetectado  = colorPieza;
            // Colour checks are exact, case-sensitive string comparisons with the expected values.
            res.ColorCorrecto = (colorLetras == colorLetrasEsperado) && (colorPieza == colorPiezaEsperado);
            res.ScoreColorLetras = res.ColorLetrasDetectado == res.ColorLetrasEsperado ? 1 : 0;
            res.ScoreColorPieza  = res.ColorPiezaDetectado  == res.ColorPiezaEsperado  ? 1 : 0;

            // Motivos de fallo
            if (!res.ColorCorrecto)        res.MotivoFallo = $"Color incorrecto — Letras: esperado={colorLetrasEsperado} detectado={colorLetras} | Pieza: esperado={colorPiezaEsperado} detectado={colorPieza}";
            // Reasons are applied in priority order: colour, then invalid alignment, then relief
            // scratches, then zones; each one only fills MotivoFallo while it is still empty.
            if (!alineacionRelieveValida && string.IsNullOrEmpty(res.MotivoFallo))
                                            res.MotivoFallo = "Posicion/captura invalida; reposicione la pieza";
            if (relieveValido && string.IsNullOrEmpty(res.MotivoFallo)) res.MotivoFallo = $"Rayon por relieve detectado: {rayonesRelieve.Count}";
            if (!res.SinDefectos && string.IsNullOrEmpty(res.MotivoFallo)) res.MotivoFallo = $"Defecto real en {zonasReales.Count} zonas";

            // imgMarcada is the first photo's processed, unaligned ROI; this copy receives the red
            // marks.
            var imgMostrar = imgMarcada.Clone();

            var zonasForMarcar = defectosReales ? zonasReales : new List<KeyValuePair<string, int>>();
            foreach (var kv in zonasForMarcar)
            {
                    // Zone keys are "cx_cy" cell indices; the box centre is the cell centre (index
                    // * 40 + 20) moved by the first valid alignment offset.
                    string[] partes = kv.Key.Split('_');
                    int cx = int.Parse(partes[0]) * 40 + 20 + alineacionDx;
                    int cy = int.Parse(partes[1]) * 40 + 20 + alineacionDy;
                    // An 80x80 box around a 40-pixel cell, reaching 20 pixels past it on each
                    // side; e.g. zone "2_1" with offset (3,-1) centres at (103,59) and spans
                    // (63,19) to (143,99) before clipping to the image.
                    var bounds = RectSeguro(new OpenCvSharp.Rect(cx - 40, cy - 40, 80, 80), imgMostrar.Size());
                    if (bounds.Width <= 0 || bounds.Height <= 0) continue;
                    Cv2.Rectangle(imgMostrar, bounds, Scalar.Red, thickness: 2);
                
            }
            foreach (var candidato in rayonesRelieve)
            {
                // Each scratch is moved by its own photo's alignment offset, since its bounds and
                // line are in that photo's aligned coordinates.
                var bounds = TrasladarRect(candidato.Bounds, candidato.OffsetX, candidato.OffsetY, imgMostrar.Size());
                var s = TrasladarPunto(candidato.LineStart, candidato.OffsetX, candidato.OffsetY, imgMostrar.Size());
                var e = TrasladarPunto(candidato.LineEnd, candidato.OffsetX, candidato.OffsetY, imgMostrar.Size());
                Cv2.Rectangle(imgMostrar, bounds, Scalar.Red, thickness: 2);
                Cv2.Line(imgMostrar, s, e, Scalar.Red, thickness: 2);
            }
            // The marked image is encoded as PNG for the caller.
            res.ImagenMarcada = imgMostrar.ToBytes(".png");

            // OK si color correcto y sin defectos reales
            res.OK = res.ColorCorrecto && res.SinDefectos;

            // Fallback reason when OK is false and none of the specific reasons above was set.
            if (!res.OK && string.IsNullOrEmpty(res.MotivoFallo))
                res.MotivoFallo = $"Fallo — Color:{(res.ColorCorrecto ? "OK" : "NG")} " +
                                  $"Defectos:{(res.SinDefectos ? "OK" : "NG")} zonas:{zonasReales.Count}";

            Console.WriteLine($"[VISION] NP:{numeroParte} | Letras:{colorLetras} Pieza:{colorPieza} | Color:{(res.ColorCorrecto ? "OK" : "NG")} Defectos:{(res.SinDefectos ? "OK" : "NG")} | OK:{res.OK}");
            sw.Stop();
            Console.WriteLine($"[VISION TIEMPO] total:{sw.ElapsedMilliseconds}ms fotos:{fotos.Count} refs:{refsProcessed.Count}");
            // Only the base mask and the copies made by ObtenerRefsCopia are disposed here; the
            // cached originals stay with MasterCache.
            mascaraAnalisisBase?.Dispose();
            foreach (var r in refsProcessed)
            {
                r.Roi?.Dispose();
                r.NormalizadaLocal?.Dispose();
            }
            return res;
        }

        /// <summary>
        /// Decodes the encoded photo as 3-channel colour and returns a clone of the requested
        /// rectangle trimmed to the image; e.g. a 1000-pixel-wide image with roiX 900 and roiW 200
        /// gives a 100-pixel-wide crop. Returns null when decoding fails or the trimmed area is
        /// empty.
        /// </summary>
        private static Mat RecortarRoi(byte[] bytes, int roiX, int roiY, int roiW, int roiH)
        {
            using (var img = Cv2.ImDecode(bytes, ImreadModes.Color))
            {
                if (img == null || img.Empty()) return null;
                var rect = new OpenCvSharp.Rect(
                    Math.Max(0, roiX),
                    Math.Max(0, roiY),
                    Math.Min(roiW, img.Cols - roiX),
                    Math.Min(roiH, img.Rows - roiY));
                if (rect.Width <= 0 || rect.Height <= 0) return null;
                // The submatrix shares memory with img, which is disposed when the outer using
                // ends, so only the clone survives.
                using (var roi = new Mat(img, rect))
                    return roi.Clone();
            }
        }

        // =====================================================================
        // COMPARACIÓN COLOR PURO — sin Canny, sin adaptiveThreshold
        // =====================================================================

        private static void VotarZonas(Mat diff, int offsetX, int offsetY,
            Dictionary<string, int> votos, int celda, int minPixelesCelda = 20)
        {
            // Votes each evaluated grid cell whose count of nonzero diff pixels reaches the
            // minimum; any nonzero pixel counts, with no tolerance applied. Zone keys are shifted
            // by the offsets.
            Console.WriteLine($"[VOTAR] pixeles en diff:{Cv2.CountNonZero(diff)} offset:({offsetX},{offsetY})");
            for (int y = 0; y < diff.Rows; y += celda)
                for (int x = 0; x < diff.Cols; x += celda)
                {
                    var rect = RectCeldaSegura(diff, x, y, celda);
                    if (!DebeEvaluarCelda(rect, celda))
                        continue;

                    using (var patch = new Mat(diff, rect))
                    {
                        int pixelesDef = Cv2.CountNonZero(patch);
                        if (pixelesDef < MinPixelesParaCelda(rect, celda, minPixelesCelda))
                            continue;

                        // With x a multiple of celda, (x + celda/2)/celda is the cell index; e.g.
                        // celda 40, x 80 and offset 0 give 2. A nonzero offset moves the key into
                        // another frame of reference.
                        int cx = (offsetX + x + celda / 2) / celda;
                        int cy = (offsetY + y + celda / 2) / celda;
                        string est = $"{cx}_{cy}";
                        if (!votos.ContainsKey(est)) votos[est] = 0;
                        votos[est]++;
                        Console.WriteLine($"  [VOTO] zona:{est} px:{pixelesDef} ({votos[est]} votos)");
                    }
                }
            Console.WriteLine($"[VOTAR] zonas votadas:{votos.Count}");
        }

        /// <summary>
        /// Absolute difference of the two ROIs after converting both to gray and normalising
        /// lighting locally; the reference is resized to the photo's size first when they differ.
        /// </summary>
        private static Mat CalcularDiffColorPuro(Mat roiImg, Mat roiRef,
            Mat maskAnalisis = null)
        {
            // Normaliza tamaño del ref
            Mat refResized = roiRef;
            Mat resizedTemp = null;
            if (roiImg.Size() != roiRef.Size())
            {
                resizedTemp = new Mat();
                Cv2.Resize(roiRef, resizedTemp, roiImg.Size());
                refResized = resizedTemp;
            }

            // Convertir a gris.
            Mat grayA = new Mat(), grayB = new Mat();
            Cv2.CvtColor(roiImg, grayA, ColorConversionCodes.BGR2GRAY);
            Cv2.CvtColor(refResized, grayB, ColorConversionCodes.BGR2GRAY);

            // Normalización local antes de comparar: reduce diferencias de cámara/iluminación.
            Mat grayANorm = NormalizarIluminacionLocal(grayA);
            Mat grayBNorm = NormalizarIluminacionLocal(grayB);

            var diff = new Mat();
            Cv2.Absdiff(grayANorm, grayBNorm, diff);
            // All intermediates are released; the resize buffer only exists when the sizes
            // differed.
            grayANorm.Dispose(); grayBNorm.Dispose(); grayA.Dispose(); grayB.Dispose();
            resizedTemp?.Dispose();
            return diff;
        }

        /// <summary>
        /// BGR to gray, then local lighting normalisation; this is the form stored in
        /// RefOkCache.NormalizadaLocal and compared by CalcularDiffNormalizado.
        /// </summary>
        private static Mat NormalizarRoiLocal(Mat roiBgr)
        {
            using (var gray = new Mat())
            {
                Cv2.CvtColor(roiBgr, gray, ColorConversionCodes.BGR2GRAY);
                return NormalizarIluminacionLocal(gray);
            }
        }

        /// <summary>
        /// Absolute per-pixel difference of two normalised gray images; the reference is resized
        /// when needed, so the result has the photo's size.
        /// </summary>
        private static Mat CalcularDiffNormalizado(Mat actualNormalizada, Mat refNormalizada)
        {
            Mat refResized = refNormalizada;
            Mat temp = null;
            if (actualNormalizada.Size() != refNormalizada.Size())
            {
                temp = new Mat();
                Cv2.Resize(refNormalizada, temp, actualNormalizada.Size());
                refResized = temp;
            }

            var diff = new Mat();
            Cv2.Absdiff(actualNormalizada, refResized, diff);
            temp?.Dispose();
            return diff;
        }

        /// <summary>
        /// Removes slow lighting changes: a Gaussian blur with sigma 25 estimates the local
        /// background, which is subtracted in float and the result recentred at 128. E.g. pixel 200
        /// over background 150 gives 178 and pixel 50 over 150 gives 28; gaps beyond about ±127
        /// saturate to 0 or 255 in the 8-bit conversion.
        /// </summary>
        private static Mat NormalizarIluminacionLocal(Mat gray)
        {
            using (var blur = new Mat())
            using (var grayF = new Mat())
            using (var blurF = new Mat())
            using (var centradoF = new Mat())
            {
                // Kernel size 0 lets OpenCV derive it from sigma 25; the blur is taken on the
                // 8-bit image before the float conversion.
                Cv2.GaussianBlur(gray, blur, new OpenCvSharp.Size(0, 0), 25, 0);
                gray.ConvertTo(grayF, MatType.CV_32FC1);
                blur.ConvertTo(blurF, MatType.CV_32FC1);
                Cv2.Subtract(grayF, blurF, centradoF);
                Cv2.Add(centradoF, Scalar.All(128), centradoF);
                var normalizado = new Mat();
                centradoF.ConvertTo(normalizado, MatType.CV_8UC1);
                return normalizado;
            }
        }

        /// <summary>
        /// Averages over the mask only when it matches the image size and has more than 80 pixels;
        /// otherwise the whole image is averaged, so a tiny or mismatched mask does not decide the
        /// mean.
        /// </summary>
        private static Scalar MediaGris(Mat gray, Mat maskAnalisis)
        {
            return (maskAnalisis != null && !maskAnalisis.Empty() &&
                maskAnalisis.Size() == gray.Size() &&
                Cv2.CountNonZero(maskAnalisis) > 80)
                ? Cv2.Mean(gray, maskAnalisis)
                : Cv2.Mean(gray);
        }

        /// <summary>
        /// Looks inside the sub-ROIs for spots clearly darker in the photo than in the reference
        /// where the reference itself is not dark, and votes the cell holding each spot's
        /// bounding-box centre.
        /// </summary>
        private static void VotarManchasOscurasEnSubRois(
            Mat roiImg,
            Mat roiRef,
            List<OpenCvSharp.Rect> subRoisOcv,
            Dictionary<string, int> votos,
            int celda)
        {
            if (roiImg == null || roiImg.Empty() || roiRef == null || roiRef.Empty()) return;
            if (subRoisOcv == null || subRoisOcv.Count == 0) return;

            Mat refResized = roiRef;
            Mat temp = null;
            if (roiImg.Size() != roiRef.Size())
            {
                temp = new Mat();
                Cv2.Resize(roiRef, temp, roiImg.Size());
                refResized = temp;
            }

            using (var imgGray = new Mat())
            using (var refGray = new Mat())
            using (var imgNormal = new Mat())
            using (var refNormal = new Mat())
            using (var roisMask = new Mat(roiImg.Size(), MatType.CV_8UC1, Scalar.Black))
            using (var diff = new Mat())
            using (var bin = new Mat())
            using (var zonaNormalClara = new Mat())
            using (var imagenOscura = new Mat())
            using (var candidatos = new Mat())
            using (var kernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new OpenCvSharp.Size(3, 3)))
            using (var kernelGrande = Cv2.GetStructuringElement(MorphShapes.Ellipse, new OpenCvSharp.Size(5, 5)))
            {
                foreach (var subRoi in subRoisOcv)
                {
                    var rect = RectSeguro(subRoi, roiImg.Size());
                    if (rect.Width > 0 && rect.Height > 0)
                        Cv2.Rectangle(roisMask, rect, Scalar.White, thickness: -1);
                }

                Cv2.CvtColor(roiImg, imgGray, ColorConversionCodes.BGR2GRAY);
                Cv2.CvtColor(refResized, refGray, ColorConversionCodes.BGR2GRAY);
                using (var imgGrayNormal = NormalizarIluminacionLocal(imgGray))
                using (var refGrayNormal = NormalizarIluminacionLocal(refGray))
                {
                    // Copied out so the normalised images outlive the inner using block.
                    imgGrayNormal.CopyTo(imgNormal);
                    refGrayNormal.CopyTo(refNormal);
                }

                // Las manchas/chiripas del estampado se ven mucho más oscuras que
                // las variaciones normales entre referencias OK. Con el diff normalizado,
                // los dibujos del estampado casi no aparecen, así que este detector
                // busca directamente zonas locales anormalmente oscuras.
                Cv2.Subtract(refNormal, imgNormal, diff);
                // A candidate pixel needs: photo darker by more than 38 levels, reference above 65
                // (not already dark), photo at most 90 (BinaryInv keeps values not above 90), and
                // a position inside a sub-ROI.
                Cv2.Threshold(diff, bin, 38, 255, ThresholdTypes.Binary);
                Cv2.Threshold(refNormal, zonaNormalClara, 65, 255, ThresholdTypes.Binary);
                Cv2.Threshold(imgNormal, imagenOscura, 90, 255, ThresholdTypes.BinaryInv);
                Cv2.BitwiseAnd(bin, zonaNormalClara, candidatos);
                Cv2.BitwiseAnd(candidatos, imagenOscura, candidatos);
                Cv2.BitwiseAnd(candidatos, roisMask, candidatos);
                // Opening with a 3x3 ellipse drops isolated specks; closing with 5x5 then fills
                // small holes so each spot becomes one contour.
                Cv2.MorphologyEx(candidatos, candidatos, MorphTypes.Open, kernel, iterations: 1);
                Cv2.MorphologyEx(candidatos, candidatos, MorphTypes.Close, kernelGrande, iterations: 1);

                int blancos = Cv2.CountNonZero(candidatos);
                // No candidate pixels means no votes from this reference.
                if (blancos <= 0) return;

                Cv2.FindContours(candidatos, out var contornos, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
                int manchas = 0;
                foreach (var contorno in contornos)
                {
                    // Spot filters: area at least 35, bounding box at least 5x5, and at least 35%
                    // of the box filled; e.g. a 10x10 box with 30 white pixels is rejected.
                    var area = Cv2.ContourArea(contorno);
                    if (area < 35) continue;

                    var bounds = Cv2.BoundingRect(contorno);
                    if (bounds.Width < 5 || bounds.Height < 5) continue;

                    double densidad;
                    using (var patch = new Mat(candidatos, bounds))
                        densidad = Cv2.CountNonZero(patch) / (double)Math.Max(1, bounds.Width * bounds.Height);

                    if (densidad < 0.35) continue;

                    // Box centre divided by cell size gives the same index as the grid voters;
                    // e.g. centre (95,30) with celda 40 gives "2_0".
                    int cx = (bounds.X + bounds.Width / 2) / celda;
                    int cy = (bounds.Y + bounds.Height / 2) / celda;
                    string est = $"{cx}_{cy}";
                    if (!votos.ContainsKey(est)) votos[est] = 0;
                    votos[est]++;
                    manchas++;
                    Console.WriteLine($"  [MANCHA NEGRA SUBROI] zona:{est} area:{area:0.#} densidad:{densidad:0.00} bounds:{bounds.Width}x{bounds.Height} ({votos[est]} votos)");
                }

                if (manchas > 0)
                    Console.WriteLine($"[MANCHA NEGRA SUBROI] pixeles:{blancos} contornos:{manchas}");
            }

            temp?.Dispose();
        }

        /// <summary>
        /// Intersects rect with an image of the given size; width and height become 0 when nothing
        /// overlaps. E.g. (-5,10,20,20) in a 100x100 image gives (0,10,15,20).
        /// </summary>
        private static OpenCvSharp.Rect RectSeguro(OpenCvSharp.Rect rect, OpenCvSharp.Size size)
        {
            int x = Math.Max(0, rect.X);
            int y = Math.Max(0, rect.Y);
            int right = Math.Min(size.Width, rect.X + rect.Width);
            int bottom = Math.Min(size.Height, rect.Y + rect.Height);
            return new OpenCvSharp.Rect(x, y, Math.Max(0, right - x), Math.Max(0, bottom - y));
        }

        // =====================================================================
        // APRENDIZAJE AUTOMÁTICO DE TOLERANCIA — zonas normales entre refs OK
        // =====================================================================
        private static Dictionary<string, byte> AprenderToleranciaColorPuro(
            List<RefOkCache> refsProcessed, int celda, Mat maskAnalisis)
        {
            // Learns, per cell, the largest normalised difference seen between any two good
            // references, so cells where good parts vary a lot get a higher threshold later; 4
            // references give 6 pair comparisons.
            var sw = Stopwatch.StartNew();
            var tolerancias = new Dictionary<string, byte>();
            // Fewer than two references cannot form a pair; the empty dictionary makes every cell
            // fall back to the base tolerance.
            if (refsProcessed == null || refsProcessed.Count < 2)
            {
                Console.WriteLine("[TOL OK] refs insuficientes; usando tolerancia base");
                return tolerancias;
            }

            int comparaciones = 0;
            // Only pairs with i < j, since the absolute difference is symmetric.
            for (int i = 0; i < refsProcessed.Count; i++)
            {
                for (int j = i + 1; j < refsProcessed.Count; j++)
                {
                    using (var diff = CalcularDiffNormalizado(refsProcessed[i].NormalizadaLocal, refsProcessed[j].NormalizadaLocal))
                        AcumularMaxPorZona(diff, celda, tolerancias, maskAnalisis);
                    comparaciones++;
                }
            }

            sw.Stop();
            Console.WriteLine($"[TOL OK] comparaciones:{comparaciones} zonas aprendidas:{tolerancias.Count} tiempo:{sw.ElapsedMilliseconds}ms");
            return tolerancias;
        }

        /// <summary>
        /// Raises each cell's stored maximum to the brightest masked diff pixel in that cell;
        /// unlike the voters it also keeps partial cells at the right and bottom edges.
        /// </summary>
        private static void AcumularMaxPorZona(Mat diff, int celda,
            Dictionary<string, byte> tolerancias, Mat maskAnalisis)
        {
            for (int y = 0; y < diff.Rows; y += celda)
                for (int x = 0; x < diff.Cols; x += celda)
                {
                    byte maxZona = MaxEnCelda(diff, x, y, celda, maskAnalisis);
                    // Same cell-index key as the voters use with zero offset.
                    string zona = $"{(x + celda / 2) / celda}_{(y + celda / 2) / celda}";
                    if (!tolerancias.ContainsKey(zona) || maxZona > tolerancias[zona])
                        tolerancias[zona] = maxZona;
                }
        }

        /// <summary>
        /// A cell votes when enough masked diff pixels exceed its tolerance. The tolerance is the
        /// base unless the cell was learned, then max(base, learned + margin); e.g. learned 30,
        /// margin 10, base 10 give 40, so only pixels above 40 count.
        /// </summary>
        private static void VotarZonasFueraTolerancia(Mat diff, int offsetX, int offsetY,
            Dictionary<string, int> votos, int celda,
            Dictionary<string, byte> tolerancias, int margenTolerancia, int toleranciaBase, int minPixelesCelda, Mat maskAnalisis)
        {
            for (int y = 0; y < diff.Rows; y += celda)
                for (int x = 0; x < diff.Cols; x += celda)
                {
                    int cx = (offsetX + x + celda / 2) / celda;
                    int cy = (offsetY + y + celda / 2) / celda;
                    string est = $"{cx}_{cy}";

                    var rect = RectCeldaSegura(diff, x, y, celda);
                    // Cells less than 45% inside the image are skipped.
                    if (!DebeEvaluarCelda(rect, celda)) continue;

                    int tolerancia = toleranciaBase;
                    byte maxTolerancia;
                    if (tolerancias != null && tolerancias.TryGetValue(est, out maxTolerancia))
                        tolerancia = Math.Max(toleranciaBase, maxTolerancia + margenTolerancia);

                    // Strictly-above-tolerance count compared with the per-cell minimum from
                    // MinPixelesParaCelda.
                    int pixelesDef = ContarPixelesSobreTolerancia(diff, x, y, celda, tolerancia, maskAnalisis);
                    if (pixelesDef < MinPixelesParaCelda(rect, celda, minPixelesCelda))
                        continue;

                    if (!votos.ContainsKey(est)) votos[est] = 0;
                    votos[est]++;
                    Console.WriteLine($"  [VOTO TOL] zona:{est} px:{pixelesDef} tol:{tolerancia} ({votos[est]} votos)");
                }
        }

        /// <summary>
        /// Builds the mask that keeps sub-ROIs out of grid analysis: white everywhere, sub-ROI
        /// rectangles filled black. Rectangles are trimmed to the image and those left empty are
        /// ignored.
        /// </summary>
        private static Mat CrearMascaraAnalisisDefectos(Size size, List<OpenCvSharp.Rect> subRoisOcv)
        {
            if (subRoisOcv == null || subRoisOcv.Count == 0) return null; // null = sin subRois, analizar todo
            var mask = new Mat(size, MatType.CV_8UC1, Scalar.All(255));
            foreach (var r in subRoisOcv)
            {
                var rect = new OpenCvSharp.Rect(
                    Math.Max(0, r.X),
                    Math.Max(0, r.Y),
                    Math.Min(r.Width, size.Width - r.X),
                    Math.Min(r.Height, size.Height - r.Y));
                if (rect.Width > 0 && rect.Height > 0)
                    Cv2.Rectangle(mask, rect, Scalar.Black, thickness: -1);
            }
            Console.WriteLine($"[MASK DEFECTOS] excluyendo sub-ROIs:{subRoisOcv.Count}");
            return mask;
        }

        /// <summary>
        /// Highest diff value in the cell; with a mask of matching size, pixels outside it are
        /// zeroed first so they cannot set the maximum.
        /// </summary>
        private static byte MaxEnCelda(Mat diff, int x0, int y0, int celda, Mat maskAnalisis)
        {
            var rect = RectCeldaSegura(diff, x0, y0, celda);
            if (rect.Width <= 0 || rect.Height <= 0) return 0;
            using (var patch = new Mat(diff, rect))
            using (var filtered = new Mat())
            {
                Mat toMeasure = patch;
                Mat maskPatch = null;
                try
                {
                    if (maskAnalisis != null && !maskAnalisis.Empty() && maskAnalisis.Size() == diff.Size())
                    {
                        maskPatch = new Mat(maskAnalisis, rect);
                        Cv2.BitwiseAnd(patch, maskPatch, filtered);
                        toMeasure = filtered;
                    }
                    double minVal, maxVal;
                    Point minLoc, maxLoc;
                    Cv2.MinMaxLoc(toMeasure, out minVal, out maxVal, out minLoc, out maxLoc);
                    // The clamp keeps the value in byte range for the tolerance dictionary.
                    return (byte)Math.Max(0, Math.Min(255, maxVal));
                }
                finally
                {
                    maskPatch?.Dispose();
                }
            }
        }

        /// <summary>
        /// Counts pixels strictly above tolerancia in the cell (Threshold Binary keeps values
        /// greater than the threshold), limited to the mask when its size matches diff.
        /// </summary>
        private static int ContarPixelesSobreTolerancia(Mat diff, int x0, int y0, int celda, int tolerancia, Mat maskAnalisis)
        {
            var rect = RectCeldaSegura(diff, x0, y0, celda);
            if (rect.Width <= 0 || rect.Height <= 0) return 0;

            using (var patch = new Mat(diff, rect))
            using (var bin = new Mat())
            {
                Cv2.Threshold(patch, bin, tolerancia, 255, ThresholdTypes.Binary);
                if (maskAnalisis != null && !maskAnalisis.Empty() && maskAnalisis.Size() == diff.Size())
                {
                    using (var maskPatch = new Mat(maskAnalisis, rect))
                        Cv2.BitwiseAnd(bin, maskPatch, bin);
                }
                return Cv2.CountNonZero(bin);
            }
        }

        /// <summary>
        /// Total of over-tolerance pixels across all cells, used as a dissimilarity score to pick
        /// the best reference; unlike the voters it has no partial-cell filter and no per-cell
        /// minimum.
        /// </summary>
        private static int SumarPixelesFueraTolerancia(Mat diff, int celda,
            Dictionary<string, byte> tolerancias, int margenTolerancia, int toleranciaBase,
            Mat maskAnalisis)
        {
            int suma = 0;
            for (int y = 0; y < diff.Rows; y += celda)
                for (int x = 0; x < diff.Cols; x += celda)
                {
                    string zona = $"{(x + celda / 2) / celda}_{(y + celda / 2) / celda}";
                    int tolerancia = toleranciaBase;
                    byte maxTolerancia;
                    if (tolerancias != null && tolerancias.TryGetValue(zona, out maxTolerancia))
                        tolerancia = Math.Max(toleranciaBase, maxTolerancia + margenTolerancia);

                    suma += ContarPixelesSobreTolerancia(diff, x, y, celda, tolerancia, maskAnalisis);
                }
            return suma;
        }

        /// <summary>
        /// Cell rectangle cut at the right and bottom edges; e.g. 100 columns, x 80 and celda 40
        /// give width 20. Callers here pass x and y from loops starting at 0.
        /// </summary>
        private static OpenCvSharp.Rect RectCeldaSegura(Mat mat, int x, int y, int celda)
        {
            return new OpenCvSharp.Rect(x, y, Math.Min(celda, mat.Cols - x), Math.Min(celda, mat.Rows - y));
        }

        /// <summary>
        /// With celda 40 the area is 1600 and the limit 720: a 20x40 edge cell (800) is evaluated,
        /// a 20x20 corner (400) is skipped.
        /// </summary>
        private static bool DebeEvaluarCelda(OpenCvSharp.Rect rect, int celda)
        {
            int areaCelda = celda * celda;
            int areaRect = rect.Width * rect.Height;

            // Evita falsos positivos en bordes recortados del ROI.
            // Si la celda queda muy parcial (menos del 45%), se ignora.
            return areaRect >= (int)(areaCelda * 0.45);
        }

        /// <summary>
        /// Full cells need minPixelesBase; cut cells need the larger of the base and 2% of their
        /// area, rounded up. With base 12 an 800-pixel edge cell needs 16.
        /// </summary>
        private static int MinPixelesParaCelda(OpenCvSharp.Rect rect, int celda, int minPixelesBase)
        {
            int areaCelda = celda * celda;
            int areaRect = rect.Width * rect.Height;
            if (areaRect >= areaCelda) return minPixelesBase;

            // En bordes recortados se exige menos, pero de forma proporcional.
            return Math.Max(minPixelesBase, (int)Math.Ceiling(areaRect * 0.02));
        }

        /// <summary>
        /// No mask means every pixel counts; points outside the mask bounds are excluded; otherwise
        /// the mask value must be nonzero.
        /// </summary>
        private static bool PixelValidoParaDefecto(Mat maskAnalisis, int x, int y)
        {
            if (maskAnalisis == null || maskAnalisis.Empty()) return true;
            if (x < 0 || y < 0 || x >= maskAnalisis.Cols || y >= maskAnalisis.Rows) return false;
            return maskAnalisis.At<byte>(y, x) > 0;
        }

        /// <summary>
        /// Ranks references with CalcularScoreParecidoRef (lower is closer) using the photo's
        /// masked brightness, mean colour and 16-bin histogram, and returns the best min(topK,
        /// count) of them, at least one.
        /// </summary>
        private static List<RefOkCache> SeleccionarTopRefs(Mat roiImg, List<RefOkCache> refs, int topK, Mat maskAnalisis)
        {
            if (roiImg == null || roiImg.Empty() || refs == null || refs.Count == 0)
                return new List<RefOkCache>();

            double brilloActual = CalcularBrilloMedio(roiImg, maskAnalisis);
            Scalar colorActual = CalcularColorMedio(roiImg, maskAnalisis);
            double[] histActual = CalcularHistogramaGris(roiImg, maskAnalisis);

            // OrderBy is stable, so equal scores keep the list order, masters first.
            return refs
                .Select(r => new
                {
                    Ref = r,
                    Score = CalcularScoreParecidoRef(roiImg.Size(), brilloActual, colorActual, histActual, r)
                })
                .OrderBy(x => x.Score)
                .Take(Math.Max(1, Math.Min(topK, refs.Count)))
                .Select(x => x.Ref)
                .ToList();
        }

        /// <summary>
        /// Weighted sum of differences; e.g. brightness gap 10 gives 18, colour distance 20 gives
        /// 9, histogram distance 0.1 gives 12, total 39. References of another size get +5000, so
        /// they rank after every same-size reference.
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
            score += DistanciaHistograma(histActual, referencia.Histograma) * 120.0;
            if (referencia.Roi == null || referencia.Roi.Empty() || referencia.Roi.Size() != actualSize)
                score += 5000;
            return score;
        }

        /// <summary>
        /// Mean gray level, masked under the same rule as MediaGris.
        /// </summary>
        private static double CalcularBrilloMedio(Mat roi, Mat maskAnalisis)
        {
            using (var gray = new Mat())
            {
                Cv2.CvtColor(roi, gray, ColorConversionCodes.BGR2GRAY);
                return MediaGris(gray, maskAnalisis).Val0;
            }
        }

        /// <summary>
        /// Per-channel BGR mean, using the mask under the same size and 80-pixel rule as MediaGris.
        /// </summary>
        private static Scalar CalcularColorMedio(Mat roi, Mat maskAnalisis)
        {
            return maskAnalisis != null && !maskAnalisis.Empty() && maskAnalisis.Size() == roi.Size() && Cv2.CountNonZero(maskAnalisis) > 80
                ? Cv2.Mean(roi, maskAnalisis)
                : Cv2.Mean(roi);
        }

        /// <summary>
        /// 16-bin gray histogram sampled on every second row and column, skipping masked-out
        /// pixels, then normalised to sum 1; e.g. gray 200 goes to bin 12 (200*16/256 = 12.5,
        /// truncated).
        /// </summary>
        private static double[] CalcularHistogramaGris(Mat roi, Mat maskAnalisis)
        {
            double[] hist = new double[16];
            using (var gray = new Mat())
            {
                Cv2.CvtColor(roi, gray, ColorConversionCodes.BGR2GRAY);
                int validos = 0;
                for (int y = 0; y < gray.Rows; y += 2)
                {
                    for (int x = 0; x < gray.Cols; x += 2)
                    {
                        if (!PixelValidoParaDefecto(maskAnalisis, x, y)) continue;
                        int idx = Math.Min(15, gray.At<byte>(y, x) * 16 / 256);
                        hist[idx]++;
                        validos++;
                    }
                }
                // With no valid pixels the histogram stays all zeros.
                if (validos > 0)
                {
                    for (int i = 0; i < hist.Length; i++) hist[i] /= validos;
                }
            }
            return hist;
        }

        /// <summary>
        /// Euclidean distance between the mean B, G and R values.
        /// </summary>
        private static double DistanciaColor(Scalar a, Scalar b)
        {
            double db = a.Val0 - b.Val0;
            double dg = a.Val1 - b.Val1;
            double dr = a.Val2 - b.Val2;
            return Math.Sqrt(db * db + dg * dg + dr * dr);
        }

        /// <summary>
        /// L1 distance; for two normalised histograms it lies between 0 and 2. Missing or
        /// mismatched arrays give 1.
        /// </summary>
        private static double DistanciaHistograma(double[] a, double[] b)
        {
            if (a == null || b == null || a.Length != b.Length) return 1;
            double s = 0;
            for (int i = 0; i < a.Length; i++)
                s += Math.Abs(a[i] - b[i]);
            return s;
        }

        /// <summary>
        /// Estimates the photo's shift relative to master from gradient maps, first from sub-ROI
        /// anchors and otherwise from a whole-image match, clamps it to ±12 pixels and returns the
        /// photo shifted back; null when a step fails or the shift is judged unreliable. resultado
        /// keeps Valida false and Metodo "NINGUNO" when no shift could be measured.
        /// </summary>
        private static Mat AlinearFotoAMaster(Mat foto, Mat master, List<OpenCvSharp.Rect> subRois, Mat maskAnalisis, out AlignmentResult resultado)
        {
            resultado = new AlignmentResult { Metodo = "NINGUNO" };
            if (foto == null || foto.Empty() || master == null || master.Empty()) return null;

            // master is brought to the photo's size so coordinates match; the result is a new Mat
            // in both cases and is disposed here.
            using (var masterResized = AjustarTamano(master, foto.Size()))
            using (var fotoGray = new Mat())
            using (var masterGray = new Mat())
            using (var fotoMap = new Mat())
            using (var masterMap = new Mat())
            {
                Cv2.CvtColor(foto, fotoGray, ColorConversionCodes.BGR2GRAY);
                Cv2.CvtColor(masterResized, masterGray, ColorConversionCodes.BGR2GRAY);
                // Matching runs on gradient maps of the normalised images, which depend less on
                // overall brightness than raw gray.
                CrearMapaAlineacion(fotoGray, fotoMap);
                CrearMapaAlineacion(masterGray, masterMap);

                var anclas = new List<AlignmentAnchor>();
                if (subRois != null)
                {
                    foreach (var roi in subRois)
                    {
                        AlignmentAnchor ancla;
                        // Each sub-ROI is searched within ±12 pixels; anchors that fail are left
                        // out.
                        if (TryMedirAnclaSubRoi(fotoMap, masterMap, roi, 12, out ancla))
                            anclas.Add(ancla);
                    }
                }

                double dx, dy, confianza;
                int usadas;
                string metodo;
                // Anchors first; when none survive the consistency checks, the global match is
                // tried.
                if (!TryCombinarAnclas(anclas, out dx, out dy, out confianza, out usadas))
                {
                    AlignmentAnchor global;
                    if (!TryMedirAlineacionGlobal(fotoMap, masterMap, 12, out global))
                        return null;
                    dx = global.Dx;
                    dy = global.Dy;
                    confianza = global.Confidence;
                    usadas = 0;
                    metodo = "GLOBAL";
                }
                else
                {
                    metodo = "SUBROI";
                }

                // Bounds the shift to the same ±12 range the searches used.
                dx = Math.Max(-12, Math.Min(12, dx));
                dy = Math.Max(-12, Math.Min(12, dy));

                // Shifting by (-dx, -dy) moves the photo's content back onto the master's
                // positions.
                var fotoDirecta = AplicarTraslacion(foto, -dx, -dy);
                // Both errors compare against the master on normalised gray within the analysis
                // mask, before and after the shift.
                double errorAntes = CalcularErrorAlineacion(foto, masterResized, maskAnalisis);
                double errorDespues = CalcularErrorAlineacion(fotoDirecta, masterResized, maskAnalisis);
                // Acceptance: a shift under 0.75 px on both axes passes as is; two or more
                // consistent anchors need mean confidence 0.55; one anchor needs 0.72 and an error
                // after the shift at most 8% above the error before; the global match needs 0.45
                // and the same error check. E.g. error before 10.0 allows up to 10.8 after.
                bool esCasiCero = Math.Abs(dx) < 0.75 && Math.Abs(dy) < 0.75;
                bool mejoraMedida = errorDespues <= errorAntes * 1.08;
                bool valida =
                    esCasiCero ||
                    (metodo == "SUBROI" && usadas >= 2 && confianza >= 0.55) ||
                    (metodo == "SUBROI" && usadas == 1 && confianza >= 0.72 && mejoraMedida) ||
                    (metodo == "GLOBAL" && confianza >= 0.45 && mejoraMedida);

                resultado = new AlignmentResult
                {
                    Valida = valida,
                    Metodo = metodo,
                    AnclasValidas = usadas,
                    Dx = dx,
                    Dy = dy,
                    Confianza = confianza,
                    ErrorAntes = errorAntes,
                    ErrorDespues = errorDespues
                };

                // The shifted image is returned only when valid; the caller owns it.
                if (!resultado.Valida)
                {
                    fotoDirecta.Dispose();
                    return null;
                }

                return fotoDirecta;
            }
        }

        /// <summary>
        /// Writes into salida the average of absolute horizontal and vertical Sobel gradients of
        /// the normalised gray image, then a light 3x3 blur with sigma 0.6 that smooths the
        /// gradient peaks before template matching.
        /// </summary>
        private static void CrearMapaAlineacion(Mat gray, Mat salida)
        {
            using (var normalizada = NormalizarIluminacionLocal(gray))
            using (var gx = new Mat())
            using (var gy = new Mat())
            using (var absX = new Mat())
            using (var absY = new Mat())
            {
                Cv2.Sobel(normalizada, gx, MatType.CV_16S, 1, 0, 3, 1, 0, BorderTypes.Replicate);
                Cv2.Sobel(normalizada, gy, MatType.CV_16S, 0, 1, 3, 1, 0, BorderTypes.Replicate);
                Cv2.ConvertScaleAbs(gx, absX);
                Cv2.ConvertScaleAbs(gy, absY);
                Cv2.AddWeighted(absX, 0.5, absY, 0.5, 0, salida);
                Cv2.GaussianBlur(salida, salida, new OpenCvSharp.Size(3, 3), 0.6);
            }
        }

        /// <summary>
        /// Finds where the master's sub-ROI appears in the photo within ±maxShift pixels by
        /// normalised cross-correlation; ancla holds the shift (photo position minus master
        /// position) and the peak score. E.g. rect at (100,50), search area at (88,38), best match
        /// at (15,10) give Dx 3 and Dy -2.
        /// </summary>
        private static bool TryMedirAnclaSubRoi(Mat foto, Mat master, OpenCvSharp.Rect subRoi, int maxShift, out AlignmentAnchor ancla)
        {
            ancla = null;
            var rect = RectSeguro(subRoi, master.Size());
            // Regions smaller than 8x8 are too small to anchor on.
            if (rect.Width < 8 || rect.Height < 8) return false;

            var searchRect = ExpandirRect(rect, maxShift, foto.Size());
            // A search area cut by the image edge is still used as long as the template fits;
            // adding searchRect.X and Y keeps the shift correct.
            if (searchRect.Width < rect.Width || searchRect.Height < rect.Height) return false;

            using (var template = new Mat(master, rect))
            using (var search = new Mat(foto, searchRect))
            using (var result = new Mat())
            {
                Scalar meanT, stdT;
                Cv2.MeanStdDev(template, out meanT, out stdT);
                // A nearly flat template (standard deviation below 4) has no structure to match,
                // so no anchor is taken from it.
                if (stdT.Val0 < 4.0) return false;

                Cv2.MatchTemplate(search, template, result, TemplateMatchModes.CCoeffNormed);
                double minVal, maxVal;
                Point minLoc, maxLoc;
                Cv2.MinMaxLoc(result, out minVal, out maxVal, out minLoc, out maxLoc);
                // Peaks below 0.45 are rejected; the shift check below keeps the anchor within the
                // requested range.
                if (maxVal < 0.45) return false;

                ancla = new AlignmentAnchor
                {
                    Dx = searchRect.X + maxLoc.X - rect.X,
                    Dy = searchRect.Y + maxLoc.Y - rect.Y,
                    Confidence = maxVal
                };
                return Math.Abs(ancla.Dx) <= maxShift && Math.Abs(ancla.Dy) <= maxShift;
            }
        }

        /// <summary>
        /// Merges anchors: weighted medians of Dx and Dy are found, anchors within 3 px of both
        /// medians are kept and averaged weighted by confidence. usadas is how many were kept;
        /// confianza is their plain mean confidence.
        /// </summary>
        private static bool TryCombinarAnclas(List<AlignmentAnchor> anclas, out double dx, out double dy, out double confianza, out int usadas)
        {
            dx = 0; dy = 0; confianza = 0; usadas = 0;
            if (anclas == null || anclas.Count == 0) return false;

            double medianaX = MedianaPonderada(anclas, a => a.Dx);
            double medianaY = MedianaPonderada(anclas, a => a.Dy);
            var consistentes = anclas
                .Where(a => Math.Abs(a.Dx - medianaX) <= 3.0 && Math.Abs(a.Dy - medianaY) <= 3.0)
                .ToList();

            if (consistentes.Count == 0) return false;
            // A lone surviving anchor must reach confidence 0.65.
            if (consistentes.Count == 1 && consistentes[0].Confidence < 0.65) return false;

            double peso = consistentes.Sum(a => a.Confidence);
            if (peso <= 0) return false;

            dx = consistentes.Sum(a => a.Dx * a.Confidence) / peso;
            dy = consistentes.Sum(a => a.Dy * a.Confidence) / peso;
            confianza = consistentes.Average(a => a.Confidence);
            usadas = consistentes.Count;
            return true;
        }

        /// <summary>
        /// Weighted median: sorts by the chosen value and returns the first whose cumulative
        /// confidence reaches half the total. E.g. Dx 1 (0.5), 2 (0.6), 5 (0.9): total 2.0, half
        /// 1.0, cumulative 0.5 then 1.1, so 2 is returned. Weights are floored at 0.0001 so a zero
        /// confidence still counts.
        /// </summary>
        private static double MedianaPonderada(List<AlignmentAnchor> anclas, Func<AlignmentAnchor, double> selector)
        {
            var ordenadas = anclas.OrderBy(selector).ToList();
            double total = ordenadas.Sum(a => Math.Max(0.0001, a.Confidence));
            double acum = 0;
            foreach (var ancla in ordenadas)
            {
                acum += Math.Max(0.0001, ancla.Confidence);
                if (acum >= total / 2.0)
                    return selector(ancla);
            }
            return selector(ordenadas[ordenadas.Count - 1]);
        }

        /// <summary>
        /// Uses the master minus a maxShift border as template and slides it over the whole photo;
        /// with equal sizes the result is (2*maxShift+1) square and its peak minus maxShift is the
        /// shift. E.g. maxShift 12 and peak at (15,9) give Dx 3 and Dy -3.
        /// </summary>
        private static bool TryMedirAlineacionGlobal(Mat foto, Mat master, int maxShift, out AlignmentAnchor ancla)
        {
            ancla = null;
            // Both sides must exceed 2*12+16 = 40 pixels so the template keeps more than 16 pixels
            // per side.
            if (master.Cols <= maxShift * 2 + 16 || master.Rows <= maxShift * 2 + 16)
                return false;

            var centro = new OpenCvSharp.Rect(maxShift, maxShift, master.Cols - maxShift * 2, master.Rows - maxShift * 2);
            using (var template = new Mat(master, centro))
            using (var result = new Mat())
            {
                Cv2.MatchTemplate(foto, template, result, TemplateMatchModes.CCoeffNormed);
                double minVal, maxVal;
                Point minLoc, maxLoc;
                Cv2.MinMaxLoc(result, out minVal, out maxVal, out minLoc, out maxLoc);
                // The threshold here is 0.38, below the 0.45 that AlinearFotoAMaster requires for
                // a GLOBAL alignment to be valid.
                if (maxVal < 0.38) return false;

                ancla = new AlignmentAnchor
                {
                    Dx = maxLoc.X - maxShift,
                    Dy = maxLoc.Y - maxShift,
                    Confidence = maxVal
                };
                return Math.Abs(ancla.Dx) <= maxShift && Math.Abs(ancla.Dy) <= maxShift;
            }
        }

        /// <summary>
        /// Translates by (tx, ty) with bilinear interpolation and keeps the size; the matrix [1 0
        /// tx; 0 1 ty] sends source (x, y) to (x+tx, y+ty), and uncovered borders repeat the edge
        /// pixels.
        /// </summary>
        private static Mat AplicarTraslacion(Mat img, double tx, double ty)
        {
            var salida = new Mat();
            using (var matriz = new Mat(2, 3, MatType.CV_64FC1, Scalar.All(0)))
            {
                matriz.Set(0, 0, 1.0);
                matriz.Set(0, 2, tx);
                matriz.Set(1, 1, 1.0);
                matriz.Set(1, 2, ty);
                Cv2.WarpAffine(img, salida, matriz, img.Size(), InterpolationFlags.Linear, BorderTypes.Replicate);
            }
            return salida;
        }

        /// <summary>
        /// Mean absolute difference of the locally normalised grays, over the mask when it
        /// qualifies under MediaGris's rule; lower means better aligned.
        /// </summary>
        private static double CalcularErrorAlineacion(Mat foto, Mat master, Mat maskAnalisis)
        {
            using (var fotoGray = new Mat())
            using (var masterGray = new Mat())
            {
                Cv2.CvtColor(foto, fotoGray, ColorConversionCodes.BGR2GRAY);
                Cv2.CvtColor(master, masterGray, ColorConversionCodes.BGR2GRAY);
                using (var fotoN = NormalizarIluminacionLocal(fotoGray))
                using (var masterN = NormalizarIluminacionLocal(masterGray))
                using (var diff = new Mat())
                {
                    Cv2.Absdiff(fotoN, masterN, diff);
                    return MediaGris(diff, maskAnalisis).Val0;
                }
            }
        }

        // =====================================================================
        // DETECCION DE RAYONES POR RELIEVE / GEOMETRIA
        // =====================================================================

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
            // Finds thin, mostly vertical relief marks present in the aligned photo but not in the
            // reference. It compares local contrast (each image minus its own heavy blur), keeps
            // pixels contrasty in the photo and unlike the reference, removes wide horizontal
            // structures, and rebuilds thin lines with vertical and slanted openings; each contour
            // then passes shape, surface, reference-difference and reference-edge checks.
            var candidatos = new List<ScratchReliefCandidate>();
            if (roiImg == null || roiImg.Empty() || roiRef == null || roiRef.Empty())
                return candidatos;

            // Black pieces (BLACK_MATE or PIANO_BLACK) use lower thresholds throughout.
            bool esBlack = EsColorBlack(colorPieza);
            // Black tiene letras grandes, estampado oscuro y muchos cortes destellados.
            // El relieve no es negro puro; se filtra con varios niveles y confirmacion geometrica.
            int pixelValleyMin = esBlack ? 10 : 20;
            int pixelPeakMin = esBlack ? 5 : 9;
            int diffRefMin = esBlack ? 8 : 14;
            double areaMin = esBlack ? 16.0 : 18.0;
            double ratioMin = esBlack ? 2.0 : 3.4;
            double areaMinRelajada = esBlack ? 10.0 : 8.0;

            // If the best reference diff has no pixel above diffRefMin inside the mask, nothing
            // differs enough to search for scratches.
            if (diffReferencia != null && !diffReferencia.Empty())
            {
                using (var refDefectMask = new Mat())
                {
                    Cv2.Threshold(diffReferencia, refDefectMask, diffRefMin, 255, ThresholdTypes.Binary);
                    if (maskAnalisis != null && !maskAnalisis.Empty())
                        Cv2.BitwiseAnd(refDefectMask, maskAnalisis, refDefectMask);
                    if (Cv2.CountNonZero(refDefectMask) == 0)
                    {
                        Console.WriteLine($"[RAYON RELIEVE FOTO {fotoIndex + 1}] omitido: diff bajo umbral");
                        return candidatos;
                    }
                }
            }

            // AjustarTamano returns a new Mat even when sizes match, so disposing refResized here
            // leaves roiRef untouched.
            using (var refResized = AjustarTamano(roiRef, roiImg.Size()))
            using (var grayImg = new Mat())
            using (var grayRef = new Mat())
            using (var imgBlur = new Mat())
            using (var refBlur = new Mat())
            using (var imgRel = new Mat())
            using (var refRel = new Mat())
            using (var diffRel = new Mat())
            using (var imgRelMask = new Mat())
            using (var diffRelMask = new Mat())
            using (var diffRelRaw = new Mat())
            using (var relieveBase = new Mat())
            using (var cropMask = new Mat())
            using (var roiMask = new Mat(roiImg.Size(), MatType.CV_8UC1, Scalar.Black))
            {
                Cv2.CvtColor(roiImg, grayImg, ColorConversionCodes.BGR2GRAY);
                Cv2.CvtColor(refResized, grayRef, ColorConversionCodes.BGR2GRAY);

                // cropMask marks mid-gray, flat areas in both images away from reference edges and
                // away from the top and bottom bands.
                CrearMascaraSuperficieRayon(grayImg, grayRef, maskAnalisis, cropMask);

                // A sigma 11 blur estimates each image's surroundings; the absolute difference to
                // it is local contrast.
                Cv2.GaussianBlur(grayImg, imgBlur, new OpenCvSharp.Size(0, 0), 11.0);
                Cv2.GaussianBlur(grayRef, refBlur, new OpenCvSharp.Size(0, 0), 11.0);

                Cv2.Absdiff(grayImg, imgBlur, imgRel);
                Cv2.Absdiff(grayRef, refBlur, refRel);
                // diffRel is where the photo's local contrast differs from the reference's at the
                // same place.
                Cv2.Absdiff(imgRel, refRel, diffRel);

                // relieveBase keeps photo contrast above the valley threshold and contrast
                // difference above the peak threshold; for non-black pieces imgRel 25 with diffRel
                // 12 passes (>20, >9), imgRel 25 with diffRel 6 does not.
                Cv2.Threshold(imgRel, imgRelMask, pixelValleyMin, 255, ThresholdTypes.Binary);
                Cv2.Threshold(diffRel, diffRelMask, pixelPeakMin, 255, ThresholdTypes.Binary);
                Cv2.BitwiseAnd(imgRelMask, diffRelMask, relieveBase);

                if (diffReferencia != null && !diffReferencia.Empty())
                {
                    // diffRelRaw is the thresholded reference diff dilated by 5x5 so a contour
                    // only has to overlap it loosely; it stays empty when there is no
                    // diffReferencia.
                    Cv2.Threshold(diffReferencia, diffRelRaw, diffRefMin, 255, ThresholdTypes.Binary);
                    using (var kernelMaskD = Cv2.GetStructuringElement(MorphShapes.Rect, new OpenCvSharp.Size(5, 5)))
                        Cv2.Dilate(diffRelRaw, diffRelRaw, kernelMaskD, iterations: 1);
                }

                if (maskAnalisis != null && !maskAnalisis.Empty())
                    Cv2.BitwiseAnd(relieveBase, maskAnalisis, relieveBase);
                if (!cropMask.Empty())
                    Cv2.BitwiseAnd(relieveBase, cropMask, relieveBase);

                // Opening with 2x2 removes single-pixel noise.
                using (var kernelClean = Cv2.GetStructuringElement(MorphShapes.Rect, new OpenCvSharp.Size(2, 2)))
                    Cv2.MorphologyEx(relieveBase, relieveBase, MorphTypes.Open, kernelClean, iterations: 1);

                // Quita letras grandes/estampado de contraste alto. Los rayones por relieve son cortos/finos.
                using (var letrasAmplias = new Mat())
                using (var noLetras = new Mat())
                {
                    // Opening with a 35-wide, 1-tall line keeps only horizontal runs at least 35
                    // pixels long; those runs are then removed from relieveBase.
                    using (var kernelLetras = Cv2.GetStructuringElement(MorphShapes.Rect, new OpenCvSharp.Size(35, 1)))
                        Cv2.MorphologyEx(relieveBase, letrasAmplias, MorphTypes.Open, kernelLetras, iterations: 1);
                    Cv2.BitwiseNot(letrasAmplias, noLetras);
                    Cv2.BitwiseAnd(relieveBase, noLetras, relieveBase);
                }

                // No candidate pixels left means no scratches for this photo.
                if (Cv2.CountNonZero(relieveBase) == 0)
                {
                    Console.WriteLine($"[RAYON RELIEVE FOTO {fotoIndex + 1}] omitido: sin candidatos");
                    return candidatos;
                }

                using (var zoomCandidate = new Mat())
                {
                    using (var kernelZoomLineal = Cv2.GetStructuringElement(MorphShapes.Rect, new OpenCvSharp.Size(7, 25)))
                    using (var kernelZoomLateral = Cv2.GetStructuringElement(MorphShapes.Rect, new OpenCvSharp.Size(3, 7)))
                    {
                        // Closing with a 7-wide, 25-tall rectangle joins vertical gaps in a broken
                        // line; opening with 3x7 then keeps parts at least 3 wide and 7 tall.
                        Cv2.MorphologyEx(relieveBase, zoomCandidate, MorphTypes.Close, kernelZoomLineal, iterations: 1);
                        Cv2.MorphologyEx(zoomCandidate, zoomCandidate, MorphTypes.Open, kernelZoomLateral, iterations: 1);
                        Cv2.BitwiseOr(roiMask, zoomCandidate, roiMask);
                    }
                }

                // Each opening keeps pixels lying on a vertical or slanted line of the kernel's
                // length; the union over all kernels is added to roiMask.
                foreach (var kernelCurve in CrearKernelsRelieve())
                {
                    // The enumerable yields a new Mat at each step, so each kernel is disposed
                    // after use.
                    using (kernelCurve)
                    using (var morphOut = new Mat())
                    {
                        Cv2.MorphologyEx(relieveBase, morphOut, MorphTypes.Open, kernelCurve, iterations: 1);
                        Cv2.BitwiseOr(roiMask, morphOut, roiMask);
                    }
                }

                // Two closings join nearby fragments, the second favouring vertical extension with
                // a 5-wide, 13-tall rectangle.
                using (var kernelJoin = Cv2.GetStructuringElement(MorphShapes.Rect, new OpenCvSharp.Size(3, 3)))
                    Cv2.MorphologyEx(roiMask, roiMask, MorphTypes.Close, kernelJoin, iterations: 1);

                using (var kernelElongated = Cv2.GetStructuringElement(MorphShapes.Rect, new OpenCvSharp.Size(5, 13)))
                    Cv2.MorphologyEx(roiMask, roiMask, MorphTypes.Close, kernelElongated, iterations: 1);

                Cv2.FindContours(roiMask, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
                foreach (var contour in contours)
                {
                    double area = Cv2.ContourArea(contour);
                    // Contours under the relaxed area minimum are dropped before any shape
                    // measurement.
                    if (area < areaMinRelajada)
                        continue;

                    // The minimum-area rectangle gives length and elongation even for slanted
                    // marks; shortSide is floored at 1 so the ratio never divides by zero.
                    var rr = Cv2.MinAreaRect(contour);
                    double longSide = Math.Max(rr.Size.Width, rr.Size.Height);
                    double shortSide = Math.Max(1.0, Math.Min(rr.Size.Width, rr.Size.Height));
                    double ratio = longSide / shortSide;
                    var rect = Cv2.BoundingRect(contour);
                    // Vertical type: bounding box at least 15% taller than wide.
                    bool rayonTipoZoom = rect.Height >= rect.Width * 1.15;
                    // Right-edge exception for black pieces: box starts beyond 88% of the width,
                    // measures 10 to 90 by 10 to 80 pixels, area at least 18 and ratio at least
                    // 1.15.
                    bool negroBordeLateral = esBlack &&
                        rect.X > roiImg.Cols * 0.88 &&
                        rect.Width >= 10 && rect.Height >= 10 &&
                        rect.Width <= 90 && rect.Height <= 80 &&
                        area >= 18.0 && ratio >= 1.15;

                    bool negroFurtivo = esBlack &&
                        rect.Height >= 18 &&
                        rect.Height >= rect.Width * 2.0 &&
                        ratio >= 2.2;

                    bool negroFoto8Relieve = esBlack &&
                        rect.Height >= 24 &&
                        rect.Width >= 4 && rect.Width <= 36 &&
                        rect.Height >= rect.Width * 1.25 &&
                        ratio >= 1.45;

                    // Only the vertical type or the black right-edge case goes on.
                    if (!rayonTipoZoom && !negroBordeLateral)
                        continue;

                    // The long side must reach areaMin pixels and the ratio ratioMin unless a
                    // black exception holds; e.g. non-black longSide 30 and shortSide 10 give
                    // ratio 3 < 3.4, rejected.
                    if (longSide < areaMin || (ratio < ratioMin && !negroFurtivo && !negroFoto8Relieve && !negroBordeLateral))
                        continue;

                    // Large blobs above 2200 pixels that are not very elongated are rejected
                    // unless a black exception holds.
                    if (area > 2200 && ratio < 6.0 && !negroFurtivo && !negroFoto8Relieve && !negroBordeLateral)
                        continue;

                    // At least 55% of the box (42% in the edge case) must lie on valid surface.
                    if (!RectTieneSuperficieValida(rect, cropMask, negroBordeLateral ? 0.42 : 0.55))
                        continue;

                    // At least 12% of the box (8% in the edge case) must overlap the dilated
                    // reference diff.
                    if (diffReferencia != null && !diffReferencia.Empty() &&
                        !RectTieneSuperficieValida(rect, diffRelRaw, negroBordeLateral ? 0.08 : 0.12))
                        continue;

                    // If the reference has many strong edges around the box, the mark is treated
                    // as a normal feature of the part.
                    if (RectTieneBordeNormal(rect, grayRef, negroBordeLateral ? 0.12 : 0.08))
                        continue;

                    var line = CalcularLineaMarcado(rect, rr);
                    // Score example: longSide 30, ratio 10, area 60 give 360; bounds are padded by
                    // 3 px within the ROI.
                    candidatos.Add(new ScratchReliefCandidate
                    {
                        Bounds = ExpandirRect(rect, 3, roiImg.Size()),
                        LineStart = line[0],
                        LineEnd = line[1],
                        Score = longSide * ratio + area,
                        FotoIndex = fotoIndex,
                        OffsetX = offsetX,
                        OffsetY = offsetY
                    });
                }
            }

            if (candidatos.Count > 0)
                Console.WriteLine($"[RAYON RELIEVE FOTO] detectados:{candidatos.Count} color:{colorPieza}");

            return candidatos;
        }

        /// <summary>
        /// Returns a new Mat in every case (a clone when the size already matches), so callers
        /// always dispose the result.
        /// </summary>
        private static Mat AjustarTamano(Mat img, Size size)
        {
            if (img.Size() == size) return img.Clone();
            var salida = new Mat();
            Cv2.Resize(img, salida, size, 0, 0, InterpolationFlags.Linear);
            return salida;
        }

        /// <summary>
        /// Writes into salida where a scratch may be reported: gray between 35 and 190 in both
        /// images, outside a 23x17 band around reference edges with gradient above 12, inside the
        /// analysis mask, and outside the top and bottom bands.
        /// </summary>
        private static void CrearMascaraSuperficieRayon(Mat gray, Mat refGray, Mat maskAnalisis, Mat salida)
        {
            using (var metalImg = new Mat())
            using (var metalRef = new Mat())
            using (var edgeImg = new Mat())
            using (var edgeRef = new Mat())
            using (var noMetalData = new Mat())
            using (var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new OpenCvSharp.Size(23, 17)))
            using (var edgeAbs = new Mat())
            using (var edgeRefAbs2 = new Mat())
            using (var edgeRefMask = new Mat())
            {
                // Molduras, tornillos y partes brillantes no deben marcarse como rayon.
                Cv2.InRange(gray, new Scalar(35), new Scalar(190), metalImg);
                Cv2.InRange(refGray, new Scalar(35), new Scalar(190), metalRef);
                Cv2.BitwiseAnd(metalImg, metalRef, salida);

                // Both Sobel passes read refGray: edgeImg and edgeRef hold the reference's x and y
                // gradients here, whatever their names, and are reused as buffers below.
                Cv2.Sobel(refGray, edgeImg, MatType.CV_16S, 1, 0, 3, 1, 0, BorderTypes.Replicate);
                Cv2.Sobel(refGray, edgeRef, MatType.CV_16S, 0, 1, 3, 1, 0, BorderTypes.Replicate);
                Cv2.ConvertScaleAbs(edgeImg, edgeAbs);
                Cv2.ConvertScaleAbs(edgeRef, edgeRefAbs2);
                Cv2.AddWeighted(edgeAbs, 0.5, edgeRefAbs2, 0.5, 0, edgeRefMask);
                Cv2.Threshold(edgeRefMask, noMetalData, 12, 255, ThresholdTypes.Binary);
                // Dilating by 23x17 widens each reference edge into a band; its inverse removes
                // that band from salida.
                Cv2.Dilate(noMetalData, edgeImg, kernel);
                Cv2.BitwiseNot(edgeImg, edgeRef);
                Cv2.BitwiseAnd(salida, edgeRef, salida);

                if (maskAnalisis != null && !maskAnalisis.Empty())
                    Cv2.BitwiseAnd(salida, maskAnalisis, salida);

                // Se descartan las franjas superior e inferior del ROI.
                int bordeY = Math.Max(8, gray.Rows / 18);
                // Band height is max(8, rows/18): a 360-row ROI loses 20 rows at top and bottom, a
                // 100-row ROI loses 8.
                Cv2.Rectangle(salida,
                    new OpenCvSharp.Rect(0, 0, salida.Cols, Math.Min(bordeY, salida.Rows)),
                    Scalar.Black,
                    thickness: -1);
                Cv2.Rectangle(salida,
                    new OpenCvSharp.Rect(0, Math.Max(0, salida.Rows - bordeY), salida.Cols, Math.Min(bordeY, salida.Rows)),
                    Scalar.Black,
                    thickness: -1);

                // Closing with 5x5 fills small holes in the surface mask.
                using (var kernelMask = Cv2.GetStructuringElement(MorphShapes.Rect, new OpenCvSharp.Size(5, 5)))
                    Cv2.MorphologyEx(salida, salida, MorphTypes.Close, kernelMask, iterations: 1);
            }
        }

        /// <summary>
        /// Share of nonzero mask pixels inside the box trimmed to the mask; true when there is no
        /// mask to check, false when the box lies outside it.
        /// </summary>
        private static bool RectTieneSuperficieValida(OpenCvSharp.Rect bounds, Mat maskSuperficie, double minRatio)
        {
            if (maskSuperficie == null || maskSuperficie.Empty()) return true;

            var safe = new OpenCvSharp.Rect(
                Math.Max(0, bounds.X),
                Math.Max(0, bounds.Y),
                Math.Min(bounds.Width, maskSuperficie.Cols - bounds.X),
                Math.Min(bounds.Height, maskSuperficie.Rows - bounds.Y));
            if (safe.Width <= 0 || safe.Height <= 0) return false;

            using (var patch = new Mat(maskSuperficie, safe))
            {
                double ratio = Cv2.CountNonZero(patch) / (double)Math.Max(1, safe.Width * safe.Height);
                return ratio >= minRatio;
            }
        }

        /// <summary>
        /// Share of strong edges (gradient magnitude above 22) in the reference around the box
        /// padded by 4 px; true means the reference already has structure there. No reference gives
        /// false; an empty area gives true, which rejects the candidate.
        /// </summary>
        private static bool RectTieneBordeNormal(OpenCvSharp.Rect bounds, Mat refGray, double maxRatioBorde)
        {
            if (refGray == null || refGray.Empty()) return false;

            var safe = new OpenCvSharp.Rect(
                Math.Max(0, bounds.X - 4),
                Math.Max(0, bounds.Y - 4),
                Math.Min(bounds.Width + 8, refGray.Cols - Math.Max(0, bounds.X - 4)),
                Math.Min(bounds.Height + 8, refGray.Rows - Math.Max(0, bounds.Y - 4)));
            if (safe.Width <= 0 || safe.Height <= 0) return true;

            using (var patch = new Mat(refGray, safe))
            using (var gx = new Mat())
            using (var gy = new Mat())
            using (var absX = new Mat())
            using (var absY = new Mat())
            using (var edges = new Mat())
            {
                Cv2.Sobel(patch, gx, MatType.CV_16S, 1, 0, 3, 1, 0, BorderTypes.Replicate);
                Cv2.Sobel(patch, gy, MatType.CV_16S, 0, 1, 3, 1, 0, BorderTypes.Replicate);
                Cv2.ConvertScaleAbs(gx, absX);
                Cv2.ConvertScaleAbs(gy, absY);
                Cv2.AddWeighted(absX, 0.5, absY, 0.5, 0, edges);
                Cv2.Threshold(edges, edges, 22, 255, ThresholdTypes.Binary);

                double ratio = Cv2.CountNonZero(edges) / (double)Math.Max(1, safe.Width * safe.Height);
                return ratio > maxRatioBorde;
            }
        }

        /// <summary>
        /// Yields 17 kernels: 5 vertical 1-wide lines and 12 slanted lines (3 lengths by 4 slopes),
        /// each a new Mat the caller disposes.
        /// </summary>
        private static IEnumerable<Mat> CrearKernelsRelieve()
        {
            // RECT largos y finos respetan continuidad de rayas.
            foreach (int length in new[] { 9, 13, 17, 23, 31 })
                yield return Cv2.GetStructuringElement(MorphShapes.Rect, new OpenCvSharp.Size(1, length));

            // Kernel inclinado para marcas ligeras que no son completamente verticales.
            foreach (int length in new[] { 13, 17, 23 })
            {
                foreach (int slope in new[] { -4, -2, 2, 4 })
                {
                    yield return CrearKernelVerticalInclinado(length, slope);
                }
            }
        }

        /// <summary>
        /// Kernel width is 2|inclinacion|+1 with one line from top row to bottom row; e.g. slope 2
        /// gives width 5 and a line from (0,0) to (4,length-1), slope -4 gives width 9 and a line
        /// from (8,0) to (0,length-1).
        /// </summary>
        private static Mat CrearKernelVerticalInclinado(int length, int inclinacion)
        {
            int anchura = Math.Max(1, Math.Abs(inclinacion) * 2 + 1);
            var kernel = new Mat(length, anchura, MatType.CV_8UC1, Scalar.Black);
            int centroX = anchura / 2;
            int radio = inclinacion;
            int x0 = centroX - radio;
            int x1 = centroX + radio;
            Cv2.Line(kernel,
                new Point(x0, 0),
                new Point(x1, length - 1),
                Scalar.White,
                thickness: 1,
                lineType: LineTypes.Link8);
            return kernel;
        }

        /// <summary>
        /// Greedy grouping: the highest-scoring pending candidate seeds a group of all pending
        /// candidates whose boxes come within 8 px of it; the group is kept only when it spans at
        /// least minFotos distinct photos, and its best candidate represents it.
        /// </summary>
        private static List<ScratchReliefCandidate> ConsolidarRayonesRelieve(List<ScratchReliefCandidate> candidatos, int minFotos)
        {
            var consolidados = new List<ScratchReliefCandidate>();
            var pendientes = candidatos.OrderByDescending(c => c.Score).ToList();

            while (pendientes.Count > 0)
            {
                var semilla = pendientes[0];
                // The seed falls in its own group, so each pass removes at least one candidate and
                // the loop ends.
                var cercanos = pendientes
                    .Where(c => RectsCercanos(semilla.Bounds, c.Bounds))
                    .ToList();

                foreach (var c in cercanos)
                    pendientes.Remove(c);

                // E.g. minFotos 2: hits from photos 0 and 2 pass; two hits both from photo 1 do
                // not.
                int fotosUnicas = cercanos.Select(c => c.FotoIndex).Distinct().Count();
                Console.WriteLine($"[VISION][RELIEVE] candidato={semilla.Bounds.X},{semilla.Bounds.Y}," +
                    $"{semilla.Bounds.Width}x{semilla.Bounds.Height} votos={fotosUnicas}/{minFotos}");
                if (fotosUnicas < minFotos)
                    continue;

                // The list is sorted by score, so this is the seed itself.
                consolidados.Add(cercanos.OrderByDescending(c => c.Score).First());
            }

            return consolidados;
        }

        /// <summary>
        /// Moves a rect by the rounded offset and clamps it to the image; width and height stay at
        /// least 1.
        /// </summary>
        private static OpenCvSharp.Rect TrasladarRect(OpenCvSharp.Rect rect, double dx, double dy, OpenCvSharp.Size limite)
        {
            int ox = (int)Math.Round(dx);
            int oy = (int)Math.Round(dy);
            int x = Math.Max(0, Math.Min(limite.Width - 1, rect.X + ox));
            int y = Math.Max(0, Math.Min(limite.Height - 1, rect.Y + oy));
            int right = Math.Max(x + 1, Math.Min(limite.Width, rect.Right + ox));
            int bottom = Math.Max(y + 1, Math.Min(limite.Height, rect.Bottom + oy));
            return new OpenCvSharp.Rect(x, y, right - x, bottom - y);
        }

        /// <summary>
        /// Moves a point by the rounded offset and clamps it inside the image.
        /// </summary>
        private static OpenCvSharp.Point TrasladarPunto(OpenCvSharp.Point punto, double dx, double dy, OpenCvSharp.Size limite)
        {
            int ox = (int)Math.Round(dx);
            int oy = (int)Math.Round(dy);
            return new OpenCvSharp.Point(
                Math.Max(0, Math.Min(limite.Width - 1, punto.X + ox)),
                Math.Max(0, Math.Min(limite.Height - 1, punto.Y + oy)));
        }

        /// <summary>
        /// Overlap test after growing a by 8 px; the huge limit means only the clamp at 0 applies.
        /// E.g. a (10,10,5,5) grows to (2,2,21,21), reaching x 23, so a b starting at x 23 does not
        /// overlap.
        /// </summary>
        private static bool RectsCercanos(OpenCvSharp.Rect a, OpenCvSharp.Rect b)
        {
            var ea = ExpandirRect(a, 8, new OpenCvSharp.Size(int.MaxValue / 4, int.MaxValue / 4));
            return ea.X < b.X + b.Width && ea.X + ea.Width > b.X &&
                   ea.Y < b.Y + b.Height && ea.Y + ea.Height > b.Y;
        }

        /// <summary>
        /// Grows by margen on each side and clips to the limit; width and height stay at least 1.
        /// </summary>
        private static OpenCvSharp.Rect ExpandirRect(OpenCvSharp.Rect rect, int margen, OpenCvSharp.Size limite)
        {
            int x = Math.Max(0, rect.X - margen);
            int y = Math.Max(0, rect.Y - margen);
            int right = Math.Min(limite.Width, rect.X + rect.Width + margen);
            int bottom = Math.Min(limite.Height, rect.Y + rect.Height + margen);
            return new OpenCvSharp.Rect(x, y, Math.Max(1, right - x), Math.Max(1, bottom - y));
        }

        /// <summary>
        /// Picks the two corners of the rotated rectangle farthest apart, a diagonal, as the line
        /// drawn over the scratch; for thin shapes it runs close to the long axis. Ties keep the
        /// first pair found.
        /// </summary>
        private static Point[] CalcularLineaMarcado(OpenCvSharp.Rect bounds, OpenCvSharp.RotatedRect rr)
        {
            var pts = rr.Points();
            if (pts == null || pts.Length != 4)
                return new[] { new Point(bounds.Left, bounds.Top), new Point(bounds.Right, bounds.Bottom) };

            double mejorDist = -1;
            Point inicio = new Point(bounds.Left, bounds.Top);
            Point fin = new Point(bounds.Right, bounds.Bottom);
            for (int i = 0; i < pts.Length; i++)
            {
                for (int j = i + 1; j < pts.Length; j++)
                {
                    double dx = pts[i].X - pts[j].X;
                    double dy = pts[i].Y - pts[j].Y;
                    double dist = dx * dx + dy * dy;
                    if (dist <= mejorDist) continue;
                    mejorDist = dist;
                    inicio = new Point((int)Math.Round(pts[i].X), (int)Math.Round(pts[i].Y));
                    fin = new Point((int)Math.Round(pts[j].X), (int)Math.Round(pts[j].Y));
                }
            }
            return new[] { inicio, fin };
        }

        /// <summary>
        /// Case-insensitive match against the two black finishes.
        /// </summary>
        private static bool EsColorBlack(string color)
        {
            return string.Equals(color, "BLACK_MATE", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(color, "PIANO_BLACK", StringComparison.OrdinalIgnoreCase);
        }

        // =====================================================================
        // REFERENCIA NORMAL ENTRE BUENOS — marcada al 100%
        // Genérico: compara todos los pares de refs disponibles
        // para encontrar zonas que siempre dan diferencia → son NORMALES
        // =====================================================================
        private static HashSet<string> CalcularZonasNormalesReferencias(
            List<RefOkCache> refsProcessed, bool esOrange, bool esSilver, int celda)
        {
            // Marks as normal the zones that vote in every pair comparison of references, using
            // CydaRio.DetectarManchasPintura on the two ROIs and a 3-pixel minimum per cell; e.g.
            // 3 references give 3 pairs, so a zone needs 3 votes.
            if (refsProcessed == null || refsProcessed.Count < 2)
                return new HashSet<string>();

            var conteoZonas = new Dictionary<string, int>();
            int totalComparaciones = 0;

            // Comparar todos los pares de referencias
            for (int i = 0; i < refsProcessed.Count; i++)
            {
                for (int j = i + 1; j < refsProcessed.Count; j++)
                {
                    // The ROIs are cloned, so the references' own Mats are not the ones passed to
                    // the call.
                    using (var refA = refsProcessed[i].Roi.Clone())
                    using (var refB = refsProcessed[j].Roi.Clone())
                    {
                        var diffRef = CydaRio.DetectarManchasPintura(refA, refB, esOrange, esSilver);
                        var votosRef = new Dictionary<string, int>();
                        VotarZonas(diffRef, 0, 0, votosRef, celda, minPixelesCelda: 3);
                        foreach (var zona in votosRef.Keys)
                        {
                            if (!conteoZonas.ContainsKey(zona)) conteoZonas[zona] = 0;
                            conteoZonas[zona]++;
                        }
                    }
                    totalComparaciones++;
                }
            }

            // Debe aparecer en TODOS los pares (100% de las comparaciones)
            int minRef = totalComparaciones;
            var zonasNormales = new HashSet<string>();
            foreach (var kv in conteoZonas.Where(kv => kv.Value >= minRef))
                zonasNormales.Add(kv.Key);

            Console.WriteLine($"[REF NORMAL] comparaciones:{totalComparaciones} zonas normales 100%:{zonasNormales.Count}");
            return zonasNormales;
        }

        // =====================================================================
        // MEJOR REFERENCIA — busca la ref más parecida a la foto
        // =====================================================================
        private static void SeleccionarMejorReferenciaParaFoto(
            Mat roiImg,
            List<RefOkCache> refs,
            Dictionary<string, byte> tolerancias,
            int celda,
            Mat maskAnalisis,
            out Mat mejorDiff, out Mat mejorRef, out int mejorScore, out string nombreMejorRef)
        {
            // Picks the reference whose diff with the photo has the fewest pixels over tolerance
            // (margin 10, base 10). Outputs are clones owned by the caller; with no references
            // they stay null and mejorScore stays int.MaxValue.
            mejorDiff = null;
            mejorRef = null;
            mejorScore = int.MaxValue;
            nombreMejorRef = string.Empty;

            if (roiImg == null || roiImg.Empty() || refs == null || refs.Count == 0)
                return;

            using (var actualNormalizada = NormalizarRoiLocal(roiImg))
            {
                foreach (var referencia in refs)
                {
                    using (var candidata = CalcularDiffNormalizado(actualNormalizada, referencia.NormalizadaLocal))
                    {
                        int score = SumarPixelesFueraTolerancia(candidata, celda, tolerancias, 10, 10, maskAnalisis);
                        // The strict comparison keeps the earlier reference on ties, so the
                        // ranking order decides them.
                        if (score >= mejorScore) continue;

                        mejorScore = score;
                        // The previous best is released before being replaced.
                        mejorDiff?.Dispose();
                        mejorRef?.Dispose();
                        // Cloned because candidata is disposed when its using ends and the
                        // reference ROI belongs to a list the caller disposes later.
                        mejorDiff = candidata.Clone();
                        mejorRef = referencia.Roi.Clone();
                        nombreMejorRef = referencia.NombreArchivo;
                    }
                }
            }
            Console.WriteLine($"[BEST REF] master:{nombreMejorRef} score:{mejorScore} refs:{refs.Count}");
        }

        /// <summary>
        /// Replaces characters not allowed in file names with '_' so the part number can name a
        /// folder; e.g. "AB/12" becomes "AB_12".
        /// </summary>
        private static string SanitizarNombre(string n)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
                n = n.Replace(c, '_');
            return n;
        }

        /// <summary>
        /// One processed good reference: its ROI, its normalised gray image, and the masked
        /// brightness, mean colour and histogram used to rank it against a photo.
        /// </summary>
        private sealed class RefOkCache
        {
            public string NombreArchivo { get; set; }
            public Mat Roi { get; set; }
            public Mat NormalizadaLocal { get; set; }
            public double BrilloMedio { get; set; }
            public Scalar ColorMedio { get; set; }
            /// <summary>
            /// ObtenerRefsCopia passes this array by reference, so copies share it with the cached
            /// entry.
            /// </summary>
            public double[] Histograma { get; set; }
        }

        /// <summary>
        /// Shift of the photo relative to the master measured at one place, with the correlation
        /// peak as Confidence.
        /// </summary>
        private sealed class AlignmentAnchor
        {
            public double Dx { get; set; }
            public double Dy { get; set; }
            public double Confidence { get; set; }
        }

        /// <summary>
        /// Alignment outcome for logging and for the caller's decision, including the error before
        /// and after the shift.
        /// </summary>
        private sealed class AlignmentResult
        {
            public bool Valida { get; set; }
            public string Metodo { get; set; }
            public int AnclasValidas { get; set; }
            public double Dx { get; set; }
            public double Dy { get; set; }
            public double Confianza { get; set; }
            public double ErrorAntes { get; set; }
            public double ErrorDespues { get; set; }
        }

        /// <summary>
        /// Bounds and line are in the aligned photo's coordinates; OffsetX and OffsetY move them
        /// back onto the unaligned image.
        /// </summary>
        private sealed class ScratchReliefCandidate
        {
            public OpenCvSharp.Rect Bounds { get; set; }
            public OpenCvSharp.Point LineStart { get; set; }
            public OpenCvSharp.Point LineEnd { get; set; }
            public double Score { get; set; }
            /// <summary>
            /// Position of the source photo in the input list, used to count distinct photos.
            /// </summary>
            public int FotoIndex { get; set; }
            public double OffsetX { get; set; }
            public double OffsetY { get; set; }
        }

        // =====================================================================
        // CACHE DE REFERENCIAS Y TOLERANCIAS
        // =====================================================================
        private static class MasterCache
        {
            /// <summary>
            /// Fingerprint plus sub-ROIs of the current _refs; it is also part of the tolerance
            /// key, so reloading references changes that key too.
            /// </summary>
            private static string _refsKey;
            private static List<RefOkCache> _refs;

            /// <summary>
            /// Model name joined with the references key for which _tolerancias was learned.
            /// </summary>
            private static string _tolKey;
            private static Dictionary<string, byte> _tolerancias;
            /// <summary>
            /// C# lock is reentrant for the same thread, which lets ObtenerRefsCopia call
            /// ObtenerRefs while already holding it.
            /// </summary>
            private static readonly object _lock = new object();

            public static List<RefOkCache> ObtenerRefs(string carpeta, List<OpenCvSharp.Rect> subRoisOcv)
            {
                // The fingerprint is read outside the lock. Two threads can both see a change, but
                // the second one then hits the cache under the lock. The sub-ROIs join it, since
                // the references are processed with them.
                string key = HuellaArchivos(carpeta) + "#" +
                    string.Join(";", subRoisOcv ?? new List<OpenCvSharp.Rect>());
                lock (_lock)
                {
                    // The cache is reused only while the folder fingerprint (file name, size and
                    // last write time of every reference) and the sub-ROIs are unchanged. Callers
                    // get the shared list itself, so they must not dispose its Roi or
                    // NormalizadaLocal matrices.
                    if (key == _refsKey && _refs != null)
                        return _refs;

                    // Old matrices are released before reloading; this also clears the tolerances
                    // derived from them.
                    DescartarRefs();
                    _refsKey = key;
                    _refs = new List<RefOkCache>();

                    // A missing folder caches an empty list under its key.
                    if (!Directory.Exists(carpeta)) return _refs;

                    var archivos = ObtenerArchivosRef(carpeta);
                    foreach (var archivo in archivos)
                    {
                        var ref_img = Cv2.ImRead(archivo, ImreadModes.Color);
                        if (ref_img == null || ref_img.Empty()) { ref_img?.Dispose(); continue; }

                        // References go through the same processing and sub-ROIs as the photos.
                        var (_, _, ref_roi) = CydaRio.ProcesarImagenMat(ref_img, subRoisOcv);
                        ref_img.Dispose();
                        if (ref_roi == null || ref_roi.Empty()) { ref_roi?.Dispose(); continue; }

                        // The ranking statistics use the same sub-ROI exclusion mask as the
                        // photos, so brightness, colour and histogram compare like with like.
                        var ref_mask = CrearMascaraAnalisisDefectos(ref_roi.Size(), subRoisOcv);
                        var ref_norm = NormalizarRoiLocal(ref_roi);
                        _refs.Add(new RefOkCache
                        {
                            NombreArchivo = Path.GetFileName(archivo),
                            Roi = ref_roi,
                            NormalizadaLocal = ref_norm,
                            BrilloMedio = CalcularBrilloMedio(ref_roi, ref_mask),
                            ColorMedio = CalcularColorMedio(ref_roi, ref_mask),
                            Histograma = CalcularHistogramaGris(ref_roi, ref_mask)
                        });
                        ref_mask?.Dispose();
                    }

                    Console.WriteLine($"[CACHE] Refs OK en RAM: {_refs.Count}/{archivos.Count} de {carpeta}");
                    return _refs;
                }
            }

            // Copies the current set under the lock. The caller owns and disposes the copied Mats.
            public static List<RefOkCache> ObtenerRefsCopia(string carpeta, List<OpenCvSharp.Rect> subRoisOcv)
            {
                lock (_lock)
                {
                    // Roi and NormalizadaLocal are cloned; the name, numbers and histogram array
                    // are carried over as they are.
                    return ObtenerRefs(carpeta, subRoisOcv)
                        .Select(r => new RefOkCache
                        {
                            NombreArchivo = r.NombreArchivo,
                            Roi = r.Roi.Clone(),
                            NormalizadaLocal = r.NormalizadaLocal.Clone(),
                            BrilloMedio = r.BrilloMedio,
                            ColorMedio = r.ColorMedio,
                            Histograma = r.Histograma
                        })
                        .ToList();
                }
            }

            /// <summary>
            /// Tolerances are learned from the refs passed in but cached under the model plus the
            /// current _refsKey, and relearned when either changes.
            /// </summary>
            public static Dictionary<string, byte> ObtenerTolerancia(string modelo, List<RefOkCache> refs, int celda, Mat maskAnalisis)
            {
                string key = $"{modelo}|{_refsKey}";
                lock (_lock)
                {
                    if (key == _tolKey && _tolerancias != null)
                        return _tolerancias;

                    _tolKey = key;
                    _tolerancias = AprenderToleranciaColorPuro(refs, celda, maskAnalisis);
                    Console.WriteLine($"[CACHE] Tolerancia recomputada — {refs.Count} refs");
                    return _tolerancias;
                }
            }

            /// <summary>
            /// Concatenates name, length and last-write ticks of each reference file in loading
            /// order, so adding, removing, resizing or rewriting a file changes the key.
            /// </summary>
            private static string HuellaArchivos(string carpeta)
            {
                if (!Directory.Exists(carpeta)) return "";
                var sb = new System.Text.StringBuilder();
                foreach (var archivo in ObtenerArchivosRef(carpeta))
                {
                    var fi = new FileInfo(archivo);
                    sb.Append(fi.Name).Append(':').Append(fi.Length).Append(':').Append(fi.LastWriteTime.Ticks).Append('|');
                }
                return sb.ToString();
            }

            /// <summary>
            /// Masters first, then the other roi_ files, each group sorted; roi_master_ files are
            /// excluded from the second group because they also match roi_*.png.
            /// </summary>
            private static List<string> ObtenerArchivosRef(string carpeta)
            {
                var archivos = new List<string>();
                if (!Directory.Exists(carpeta)) return archivos;
                archivos.AddRange(Directory.GetFiles(carpeta, "roi_master_*.png").OrderBy(f => f));
                archivos.AddRange(Directory.GetFiles(carpeta, "roi_*.png")
                    .Where(f => !Path.GetFileName(f).StartsWith("roi_master_", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => f));
                return archivos;
            }

            /// <summary>
            /// Dispose errors are swallowed so one failing Mat does not stop the rest; tolerances
            /// are cleared since they were learned from these references.
            /// </summary>
            private static void DescartarRefs()
            {
                if (_refs == null) return;
                foreach (var r in _refs)
                {
                    try { r?.Roi?.Dispose(); } catch { }
                    try { r?.NormalizadaLocal?.Dispose(); } catch { }
                }
                _refs = null;
                _tolerancias = null;
                _tolKey = null;
            }
        }

        // =====================================================================
        // RESULTADO
        // =====================================================================
        public class ResultadoVision
        {
            /// <summary>
            /// True only when the colours match and SinDefectos is true.
            /// </summary>
            public bool     OK                { get; set; }
            public string   ColorLetrasDetectado { get; set; }
            public string   ColorPiezaDetectado  { get; set; }
            public string   ColorLetrasEsperado  { get; set; }
            public string   ColorPiezaEsperado   { get; set; }
            public bool     ColorCorrecto     { get; set; }
            /// <summary>
            /// 1 when the detected colour equals the expected one, otherwise 0.
            /// </summary>
            public double   ScoreColorLetras  { get; set; }
            public double   ScoreColorPieza   { get; set; }
            public bool     SinDefectos       { get; set; }
            /// <summary>
            /// Number of real zones / 10 plus 0.05 per relief scratch.
            /// </summary>
            public double   PorcentajeDefecto { get; set; }
            /// <summary>
            /// Number of zones flagged in every validly aligned photo.
            /// </summary>
            public int      DefectosGrandes   { get; set; }
            public int      DefectosChicos    { get; set; }
            public int      RayonesRelieve    { get; set; }
            /// <summary>
            /// Highest score among the consolidated relief scratches, 0 when there are none.
            /// </summary>
            public double   ScoreRayonesRelieve { get; set; }
            /// <summary>
            /// False when there were at least two photos and references but fewer than two photos
            /// aligned.
            /// </summary>
            public bool     AlineacionRelieveValida { get; set; }
            public int      FotosAlineadas    { get; set; }
            /// <summary>
            /// Text with the number of loaded references, e.g. "5 refs".
            /// </summary>
            public string   ReferenciaGanadora { get; set; }
            public string   MotivoFallo       { get; set; }
            /// <summary>
            /// PNG of the first photo's processed ROI with red boxes and scratch lines.
            /// </summary>
            public byte[]   ImagenMarcada     { get; set; }
            public byte[]   DiffBytes         { get; set; }
        }
    }
}
