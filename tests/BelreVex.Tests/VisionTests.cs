using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using BelreVex.Vision;
using OpenCvSharp;
using QualaZa;
using Xunit;

namespace BelreVex.Tests
{
    // Job 16 (FrmVisionProduccion): the cycle's verdict is QualaZaProduccion.Analizar on the captured
    // frames against the model's master ROI pictures (ConfigVision) and its Lab colour profile.
    public class VisionTests
    {
        // Frame 640x480, part ROI (160,120,320,240), one sub-ROI over the lettering (ROI-relative).
        private static readonly Rectangle Roi = new Rectangle(160, 120, 320, 240);
        private static readonly List<Rectangle> SubRois = new List<Rectangle> { new Rectangle(30, 80, 260, 80) };

        /// <summary>A dark matte part with lettering of the given BGR colour, as PNG bytes.</summary>
        internal static byte[] Pieza(Scalar letras)
        {
            using (var img = new Mat(480, 640, MatType.CV_8UC3, new Scalar(40, 40, 40)))
            {
                Cv2.Rectangle(img, new OpenCvSharp.Rect(Roi.X, Roi.Y, Roi.Width, Roi.Height), new Scalar(75, 75, 80), -1);
                Cv2.PutText(img, "BX-42", new OpenCvSharp.Point(Roi.X + 45, Roi.Y + 150),
                    HersheyFonts.HersheySimplex, 2.2, letras, 9, LineTypes.AntiAlias);
                return img.ToBytes(".png");
            }
        }

        internal static readonly Scalar Naranja = new Scalar(0, 110, 255);
        internal static readonly Scalar Plata = new Scalar(215, 215, 215);

        /// <summary>
        /// What ConfigVision's calibration leaves for a model: ROI crops as roi_master_*.png under
        /// CarpetaPrileLix/model and a colour profile built from their Lab measurement.
        /// </summary>
        internal static VisionColorProfile Calibrar(string modelo, byte[] foto)
        {
            string carpeta = Path.Combine(QualaZaProduccion.CarpetaPrileLix, modelo);
            Directory.CreateDirectory(carpeta);
            using (var img = Cv2.ImDecode(foto, ImreadModes.Color))
            using (var roi = new Mat(img, new OpenCvSharp.Rect(Roi.X, Roi.Y, Roi.Width, Roi.Height)))
            {
                for (int i = 1; i <= 3; i++)
                    Cv2.ImWrite(Path.Combine(carpeta, $"roi_master_{i:D2}_test.png"), roi);
                var subs = SubRois.ConvertAll(r => new OpenCvSharp.Rect(r.X, r.Y, r.Width, r.Height));
                var m = CydaRio.MedirColorSeparado(roi, subs, "ORANGE", "BLACK_MATE");
                Assert.True(m.EsValida);
                return new VisionColorProfile
                {
                    Modelo = modelo, ColorLetrasEsperado = "ORANGE", ColorPiezaEsperado = "BLACK_MATE",
                    Letras = Rango(m.LetrasLab.Value), Pieza = Rango(m.PiezaLab.Value),
                    MuestrasValidas = 15, FechaCalibracion = DateTime.Now, Activo = true
                };
            }
        }

        private static VisionLabRange Rango(Scalar lab) => new VisionLabRange
        {
            LMin = lab.Val0 - 12, LMax = lab.Val0 + 12,
            AMin = lab.Val1 - 8, AMax = lab.Val1 + 8,
            BMin = lab.Val2 - 8, BMax = lab.Val2 + 8
        };

        [Fact]
        public void CicloApruebaLaPiezaDelMasterYRechazaOtroColorDeLetras()
        {
            string modelo = "T-VIS-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            byte[] buena = Pieza(Naranja);
            var perfil = Calibrar(modelo, buena);
            try
            {
                var ok = QualaZaProduccion.Analizar(new List<byte[]> { buena, buena, buena, buena }, modelo,
                    "ORANGE", "BLACK_MATE", Roi.X, Roi.Y, Roi.Width, Roi.Height, SubRois, perfil);
                Assert.True(ok.OK, ok.MotivoFallo);
                Assert.True(ok.ColorLetrasDentroRango && ok.ColorPiezaDentroRango);
                Assert.Equal(4, ok.FotosAlineadas);
                Assert.NotNull(ok.ImagenMarcada);

                byte[] mala = Pieza(Plata);
                var ng = QualaZaProduccion.Analizar(new List<byte[]> { mala, mala, mala, mala }, modelo,
                    "ORANGE", "BLACK_MATE", Roi.X, Roi.Y, Roi.Width, Roi.Height, SubRois, perfil);
                Assert.False(ng.OK);
                Assert.False(ng.ColorLetrasDentroRango);
                Assert.Equal("COLOR NO VALIDO. Verifique que la pieza corresponda al modelo.", ng.MotivoFallo);
            }
            finally { Directory.Delete(Path.Combine(QualaZaProduccion.CarpetaPrileLix, modelo), true); }
        }
    }
}
