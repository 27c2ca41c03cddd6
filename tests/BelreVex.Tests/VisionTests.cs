/*
 * Builds synthetic 640x480 part pictures with OpenCV and calibrates a model from them the way
 * ConfigVision would: three identical master ROI crops go into a folder, plus a Lab colour profile
 * with fixed tolerances. The tests then call QualaZaProduccion.Analizar directly, covering pass,
 * wrong lettering colour, a smear on the body, no photos, a ROI outside the frame and a model with
 * no masters. Two more tests drive the calibration and production forms through their controls,
 * using a picture file as the camera. Every test that creates model folders, database rows or
 * environment settings removes or restores them in a finally block.
 */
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
    // FrmVisionProduccion: the cycle's verdict is QualaZaProduccion.Analizar on the captured
    // frames against the model's master ROI pictures (ConfigVision) and its Lab colour profile.
    public class VisionTests
    {
        // Frame 640x480, part ROI (160,120,320,240), one sub-ROI over the lettering (ROI-relative).
        private static readonly Rectangle Roi = new Rectangle(160, 120, 320, 240);
        /// <summary>
        /// The sub-ROI is relative to the ROI, so it covers absolute rows 200 to 280, the band that
        /// holds the lettering drawn by Pieza.
        /// </summary>
        private static readonly List<Rectangle> SubRois = new List<Rectangle> { new Rectangle(30, 80, 260, 80) };

        /// <summary>A dark matte part with lettering of the given BGR colour, as PNG bytes.</summary>
        internal static byte[] Pieza(Scalar letras)
        {
            // The matrix is BGR, so Scalar(40,40,40) is a dark grey background, and the part body
            // is filled over the ROI on the next line.
            using (var img = new Mat(480, 640, MatType.CV_8UC3, new Scalar(40, 40, 40)))
            {
                // A thickness of -1 fills the rectangle. In RGB the body colour is (80,75,75),
                // which the calibration test reads back from the crop.
                Cv2.Rectangle(img, new OpenCvSharp.Rect(Roi.X, Roi.Y, Roi.Width, Roi.Height), new Scalar(75, 75, 80), -1);
                // The baseline sits at absolute (205,270), which is row 150 in ROI coordinates and
                // inside the sub-ROI's 80 to 160 band, so the measured letter colour comes from
                // the text.
                Cv2.PutText(img, "BX-42", new OpenCvSharp.Point(Roi.X + 45, Roi.Y + 150),
                    HersheyFonts.HersheySimplex, 2.2, letras, 9, LineTypes.AntiAlias);
                // The frame is encoded as PNG because Analizar and Calibrar take encoded bytes and
                // decode them again.
                return img.ToBytes(".png");
            }
        }

        /// <summary>
        /// BGR order: this is RGB (255,110,0), the orange that the calibration labels as "ORANGE".
        /// </summary>
        internal static readonly Scalar Naranja = new Scalar(0, 110, 255);
        /// <summary>
        /// A light grey lettering colour, used for the part that must be rejected or that is served
        /// by the camera.
        /// </summary>
        internal static readonly Scalar Plata = new Scalar(215, 215, 215);

        /// <summary>
        /// What ConfigVision's calibration leaves for a model: ROI crops as roi_master_*.png under
        /// CarpetaPrileLix/model and a colour profile built from their Lab measurement.
        /// </summary>
        internal static VisionColorProfile Calibrar(string modelo, byte[] foto)
        {
            // The masters live in a per-model subfolder of CarpetaPrileLix, and callers delete it
            // in their finally blocks.
            string carpeta = Path.Combine(QualaZaProduccion.CarpetaPrileLix, modelo);
            Directory.CreateDirectory(carpeta);
            using (var img = Cv2.ImDecode(foto, ImreadModes.Color))
            using (var roi = new Mat(img, new OpenCvSharp.Rect(Roi.X, Roi.Y, Roi.Width, Roi.Height)))
            {
                // Writes roi_master_01_test.png to roi_master_03_test.png. All three are the same
                // crop, so any one of them can be read back as "the master".
                for (int i = 1; i <= 3; i++)
                    Cv2.ImWrite(Path.Combine(carpeta, $"roi_master_{i:D2}_test.png"), roi);
                // The System.Drawing sub-ROIs are converted to OpenCvSharp rectangles, keeping
                // them ROI-relative because the crop is passed as the image.
                var subs = SubRois.ConvertAll(r => new OpenCvSharp.Rect(r.X, r.Y, r.Width, r.Height));
                // The assert requires a valid measurement, so LetrasLab and PiezaLab can be
                // unwrapped with .Value when the profile is built.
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

        /// <summary>
        /// Centres a range on the measured Lab mean: ±12 on L and ±8 on a and b. For example, a
        /// measured L of 60 gives LMin 48 and LMax 72.
        /// </summary>
        private static VisionLabRange Rango(Scalar lab) => new VisionLabRange
        {
            LMin = lab.Val0 - 12, LMax = lab.Val0 + 12,
            AMin = lab.Val1 - 8, AMax = lab.Val1 + 8,
            BMin = lab.Val2 - 8, BMax = lab.Val2 + 8
        };

        [Fact]
        public void CicloApruebaLaPiezaDelMasterYRechazaOtroColorDeLetras()
        {
            // A GUID in "N" format is 32 hex digits. Taking the first 8 gives each run its own
            // model name and master folder.
            string modelo = "T-VIS-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            byte[] buena = Pieza(Naranja);
            var perfil = Calibrar(modelo, buena);
            try
            {
                // Four copies of the calibrated frame are passed, so the assert below expects all
                // 4 to be aligned.
                var ok = QualaZaProduccion.Analizar(new List<byte[]> { buena, buena, buena, buena }, modelo,
                    "ORANGE", "BLACK_MATE", Roi.X, Roi.Y, Roi.Width, Roi.Height, SubRois, perfil);
                Assert.True(ok.OK, ok.MotivoFallo);
                Assert.True(ok.ColorLetrasDentroRango && ok.ColorPiezaDentroRango);
                Assert.Equal(4, ok.FotosAlineadas);
                Assert.NotNull(ok.ImagenMarcada);

                // The same part with light grey lettering must fail the lettering colour range and
                // return the colour message as the reason.
                byte[] mala = Pieza(Plata);
                var ng = QualaZaProduccion.Analizar(new List<byte[]> { mala, mala, mala, mala }, modelo,
                    "ORANGE", "BLACK_MATE", Roi.X, Roi.Y, Roi.Width, Roi.Height, SubRois, perfil);
                Assert.False(ng.OK);
                Assert.False(ng.ColorLetrasDentroRango);
                Assert.Equal("COLOR NO VALIDO. Verifique que la pieza corresponda al modelo.", ng.MotivoFallo);
            }
            finally { Directory.Delete(Path.Combine(QualaZaProduccion.CarpetaPrileLix, modelo), true); }
        }

        /// <summary>Same part with a dark smear on the body outside the lettering.</summary>
        private static byte[] PiezaManchada()
        {
            using (var img = Cv2.ImDecode(Pieza(Naranja), ImreadModes.Color))
            {
                // The filled near-black circle is centred at (220,170) with radius 18, covering
                // rows 152 to 188. That is on the body above the sub-ROI band, so the lettering
                // colour is unaffected.
                Cv2.Circle(img, new OpenCvSharp.Point(Roi.X + 60, Roi.Y + 50), 18, new Scalar(10, 10, 10), -1);
                return img.ToBytes(".png");
            }
        }

        [Fact]
        public void ManchaSobreLaPiezaEsDefectoVisualAunqueElColorSeaCorrecto()
        {
            string modelo = "T-VIS-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var perfil = Calibrar(modelo, Pieza(Naranja));
            try
            {
                byte[] f = PiezaManchada();
                var r = QualaZaProduccion.Analizar(new List<byte[]> { f, f, f, f }, modelo,
                    "ORANGE", "BLACK_MATE", Roi.X, Roi.Y, Roi.Width, Roi.Height, SubRois, perfil);
                // The colour passes but the smear fails the defect check, so OK is false and the
                // defect message is the reason.
                Assert.True(r.ColorCorrecto);
                Assert.False(r.SinDefectos);
                Assert.False(r.OK);
                Assert.Equal("DEFECTO VISUAL DETECTADO. Revise la pieza.", r.MotivoFallo);
            }
            finally { Directory.Delete(Path.Combine(QualaZaProduccion.CarpetaPrileLix, modelo), true); }
        }

        // The cached masters are measured again when the model's sub-ROIs change, though the files
        // stay the same: brightness is then taken outside the new sub-ROI, not the old one.
        [Fact]
        public void ReferenciasEnCacheSiguenLosSubRoisNuevos()
        {
            string modelo = "T-VIS-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Calibration is run only for its master files, and the returned profile is not needed
            // here.
            Calibrar(modelo, Pieza(Naranja));
            string carpeta = Path.Combine(QualaZaProduccion.CarpetaPrileLix, modelo);
            try
            {
                // ObtenerRefs is reached through reflection on the non-public nested MasterCache
                // type. It is invoked with a null target, so it is a static method. It returns a
                // list whose entries expose BrilloMedio.
                var obtener = typeof(QualaZaProduccion).GetNestedType("MasterCache", System.Reflection.BindingFlags.NonPublic)
                    .GetMethod("ObtenerRefs");
                double Brillo(OpenCvSharp.Rect sub)
                {
                    var refs = (System.Collections.IList)obtener.Invoke(null, new object[] { carpeta, new List<OpenCvSharp.Rect> { sub } });
                    return (double)refs[0].GetType().GetProperty("BrilloMedio").GetValue(refs[0]);
                }
                // The new sub-ROI is ROI-relative, rows 180 to 220, inside the 240-pixel-high ROI
                // and below the old sub-ROI.
                var nuevo = new OpenCvSharp.Rect(30, 180, 260, 40);
                // Any master file will do because all three are identical crops.
                using (var master = Cv2.ImRead(Directory.GetFiles(carpeta)[0]))
                using (var gris = master.CvtColor(ColorConversionCodes.BGR2GRAY))
                using (var mascara = new Mat(gris.Rows, gris.Cols, MatType.CV_8UC1, Scalar.All(255)))
                {
                    // The mask is 255 everywhere except the new sub-ROI, which is set to 0, so
                    // Mean averages only the pixels outside it.
                    Cv2.Rectangle(mascara, nuevo, Scalar.Black, -1);
                    // This first call, with the old sub-ROI, fills the cache and its result is
                    // discarded. The next call uses the same files, so it passes only if the refs
                    // are measured again for the new rectangle.
                    Brillo(new OpenCvSharp.Rect(SubRois[0].X, SubRois[0].Y, SubRois[0].Width, SubRois[0].Height));
                    // The two values must agree to 6 decimal places.
                    Assert.Equal(Cv2.Mean(gris, mascara).Val0, Brillo(nuevo), 6);
                }
            }
            finally { Directory.Delete(carpeta, true); }
        }

        // No photo, or a ROI that lies outside the frame, is never a verdict on the part.
        [Theory]
        [InlineData(0, 160, "NO SE PUDO ANALIZAR LA PIEZA. Intente nuevamente.")]
        [InlineData(4, 700, "CAPTURA NO VALIDA. Reposicione la pieza e intente nuevamente.")]
        public void SinCapturaUtilNoHayVeredictoOk(int fotos, int roiX, string motivo)
        {
            // With zero photos the first case has nothing to analyse. The second case passes 4
            // photos but puts the ROI at x=700, past the 640-pixel frame width.
            var lista = new List<byte[]>();
            for (int i = 0; i < fotos; i++) lista.Add(Pieza(Naranja));
            // A model name with no master folder and a null profile keep these cases free of
            // calibration data.
            var r = QualaZaProduccion.Analizar(lista, "T-VIS-SIN-MASTER", "ORANGE", "BLACK_MATE",
                roiX, Roi.Y, Roi.Width, Roi.Height, SubRois, null);
            Assert.False(r.OK);
            Assert.Equal(motivo, r.MotivoFallo);
        }

        // A model with no master pictures is judged on colour only; without a calibrated profile the
        // chroma names of letters and part must equal the expected ones.
        [Theory]
        [InlineData("ORANGE", true)]
        [InlineData("SILVER", false)]
        public void SinMastersNiPerfilDecideElNombreDelColor(string letrasEsperadas, bool ok)
        {
            // With no masters and a null profile, the expected lettering name alone decides. The
            // part has orange text, so "ORANGE" passes and "SILVER" fails, with no defect found
            // either way.
            byte[] f = Pieza(Naranja);
            var r = QualaZaProduccion.Analizar(new List<byte[]> { f, f }, "T-VIS-SIN-MASTER", letrasEsperadas, "BLACK_MATE",
                Roi.X, Roi.Y, Roi.Width, Roi.Height, SubRois, null);
            Assert.True(r.SinDefectos);
            Assert.Equal("ORANGE", r.ColorLetrasDetectado);
            Assert.Equal(ok, r.OK);
        }

        // FrmCalibracionROI: the station camera (here the stand-in camera serving a picture)
        // is shown live, and the rectangle dragged over it is cut from the real frame.
        [Fact]
        public void CalibracionMuestraLaCamaraYRecortaElRoiDelFrame()
        {
            // The camera source is a picture file in the temp folder, given through the
            // environment variable and the USB moniker.
            string png = Path.Combine(Path.GetTempPath(), "cal-" + Guid.NewGuid().ToString("N") + ".png");
            File.WriteAllBytes(png, Pieza(Naranja));
            Environment.SetEnvironmentVariable("BELREVEX_CAMERAS", "Pieza=" + png);
            Program.visionSourceType = "USB";
            Program.visionUsbMoniker = png;
            var form = new BelreVex.Forms.FrmCalibracionROI();
            try
            {
                form.Show();
                var pb = (System.Windows.Forms.PictureBox)form.Controls["pictureBox1"];
                // Waits until the form has shown a first frame, at the camera picture's full
                // 640x480 size.
                ConfigVisionTests.Esperar(() => pb.Image != null, 10);
                Assert.Equal(new System.Drawing.Size(640, 480), pb.Image.Size);

                // Drag over the part's ROI in picture box coordinates, then "Guardar ROI".
                float sx = pb.Width / 640f, sy = pb.Height / 480f;
                // Image coordinates are scaled to picture-box coordinates. For example, a 320x240
                // box gives sx = 0.5, so the ROI's x of 160 maps to 80, plus 1 to land inside the
                // part.
                Mouse(pb, "OnMouseDown", (int)(Roi.X * sx) + 1, (int)(Roi.Y * sy) + 1);
                Mouse(pb, "OnMouseMove", (int)(Roi.Right * sx), (int)(Roi.Bottom * sy));
                Mouse(pb, "OnMouseUp", (int)(Roi.Right * sx), (int)(Roi.Bottom * sy));
                ((System.Windows.Forms.Button)form.Controls["btnGuardar"]).PerformClick();

                System.Windows.Forms.Form preview = null;
                // Finds the crop preview among the open forms by its title "ROI REAL".
                foreach (System.Windows.Forms.Form f in System.Windows.Forms.Application.OpenForms)
                    if (f.Text == "ROI REAL") preview = f;
                Assert.NotNull(preview);
                var recorte = (Bitmap)((System.Windows.Forms.PictureBox)preview.Controls[0]).Image;
                // Truncation in the scaling and the +1 offset make the crop a few pixels off
                // 320x240, so a small range is accepted.
                Assert.InRange(recorte.Width, 316, 324);
                Assert.InRange(recorte.Height, 236, 244);
                // The crop is the part: its body colour at the corner, not the background.
                Assert.Equal(Color.FromArgb(80, 75, 75), recorte.GetPixel(8, 8));
                // The preview is closed here because it is a separate form that closing the
                // calibration form does not close.
                preview.Close();
            }
            finally
            {
                form.Close();
                form.Dispose();
                // Clearing the camera variable and the moniker keeps later tests from opening this
                // picture as their camera.
                Environment.SetEnvironmentVariable("BELREVEX_CAMERAS", null);
                Program.visionUsbMoniker = "";
            }
        }

        // FrmVisionProduccion: with a test image loaded ("🖼 Imagen"), Comparar judges that image and
        // not the camera's last live frame (here a part with the wrong lettering colour).
        [Fact]
        public void CompararConImagenDePruebaJuzgaLaImagenCargada()
        {
            string modelo = "T-VIS-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string carpeta = Path.Combine(Path.GetTempPath(), "visprod-" + modelo);
            Directory.CreateDirectory(carpeta);
            // The application's database path is saved here and restored in finally, because the
            // form reads the model list from this temporary SQLite file.
            string dbPathAnterior = Program.dbPath;
            Program.dbPath = Path.Combine(carpeta, "respaldo.db");
            string camara = Path.Combine(carpeta, "camara.png"), prueba = Path.Combine(carpeta, "prueba.png");
            // The camera serves the silver-lettered part while the test image is the orange one,
            // so an OK verdict shows that the loaded image was judged.
            File.WriteAllBytes(camara, Pieza(Plata));
            File.WriteAllBytes(prueba, Pieza(Naranja));
            Environment.SetEnvironmentVariable("BELREVEX_CAMERAS", "Pieza=" + camara);
            Program.visionSourceType = "USB";
            Program.visionUsbMoniker = camara;
            var form = (BelreVex.Ventanas_Disyuntivas.FrmVisionProduccion)null;
            try
            {
                // Creates the local schema and one ModeloEstacion row, so the form's model list
                // has this model at index 0.
                using (var cn = new System.Data.SQLite.SQLiteConnection("Data Source=" + Program.dbPath + ";Version=3;"))
                using (var cmd = new System.Data.SQLite.SQLiteCommand(ConfigVisionTests.EsquemaLocal + @"
INSERT INTO ModeloEstacion (modelo) VALUES ('" + modelo + "');", cn))
                { cn.Open(); cmd.ExecuteNonQuery(); }
                // Saves the colour profile and the ROI and sub-ROI, measured against a 640x480
                // frame, so Comparar finds a complete calibration for the model.
                VisionColorProfileStore.Save(Calibrar(modelo, Pieza(Naranja)));
                VisionRoiStore.SaveRoi(modelo, Roi, 640, 480);
                VisionRoiStore.SaveSubRoi(modelo, "sub_1", SubRois[0], 640, 480);

                form = new BelreVex.Ventanas_Disyuntivas.FrmVisionProduccion();
                form.Show();
                // Waits for the first camera frame before choosing a model and loading an image.
                ConfigVisionTests.Esperar(() => ConfigVisionTests.Campo<Bitmap>(form, "_frameActual") != null, 10);
                ConfigVisionTests.Campo<System.Windows.Forms.ComboBox>(form, "cmbModelos").SelectedIndex = 0;

                // "🖼 Imagen" opens the file dialog; it is answered with the test picture.
                using (var reloj = new System.Windows.Forms.Timer { Interval = 50 })
                {
                    // Clicking the button opens a modal file dialog that blocks PerformClick. The
                    // timer still ticks inside the dialog's message loop, finds the dialog, types
                    // the path into its editable combo box and presses Open.
                    reloj.Tick += (s, e) =>
                    {
                        foreach (System.Windows.Forms.Form f in System.Windows.Forms.Application.OpenForms)
                        {
                            if (f.Text != "Selecciona imagen para comparar" || !f.Visible) continue;
                            reloj.Stop();
                            foreach (System.Windows.Forms.Control c in f.Controls)
                                if (c is System.Windows.Forms.ComboBox cb && cb.DropDownStyle == System.Windows.Forms.ComboBoxStyle.DropDown) cb.Text = prueba;
                            foreach (System.Windows.Forms.Control c in f.Controls)
                                if (c is System.Windows.Forms.Button b && b.Text.Replace("&", "") == "Open") { b.PerformClick(); return; }
                        }
                    };
                    reloj.Start();
                    ConfigVisionTests.Campo<System.Windows.Forms.Button>(form, "btnSeleccionarImagen").PerformClick();
                }
                var resultado = ConfigVisionTests.Campo<System.Windows.Forms.Label>(form, "lblResultado");
                Assert.Equal("Imagen cargada para prueba", resultado.Text);

                ConfigVisionTests.Campo<System.Windows.Forms.Button>(form, "btnComparar").PerformClick();
                // The hourglass prefix marks an analysis in progress. The wait ends when it is
                // replaced by a verdict or by the 30 limit.
                ConfigVisionTests.Esperar(() => !resultado.Text.StartsWith("⏳", StringComparison.Ordinal), 30);
                Assert.Equal("✅  OK", resultado.Text);
            }
            finally
            {
                form?.Close();
                form?.Dispose();
                // Removes the model's ROI and sub-ROI rows from the MySQL tables so later runs do
                // not see this model.
                using (var cn = Conexion.ObtenerConexion())
                using (var cmd = new MySql.Data.MySqlClient.MySqlCommand("DELETE FROM roi_numero_parte WHERE numero_parte=@m; DELETE FROM roi_sub_numero_parte WHERE numero_parte=@m", cn))
                { cmd.Parameters.AddWithValue("@m", modelo); cn.Open(); cmd.ExecuteNonQuery(); }
                string masters = Path.Combine(QualaZaProduccion.CarpetaPrileLix, modelo);
                if (Directory.Exists(masters)) Directory.Delete(masters, true);
                Environment.SetEnvironmentVariable("BELREVEX_CAMERAS", null);
                Program.visionUsbMoniker = "";
                Program.dbPath = dbPathAnterior;
                // Clearing the SQLite pools releases the handle on respaldo.db. Any IOException
                // still raised by the folder delete is ignored.
                System.Data.SQLite.SQLiteConnection.ClearAllPools();
                try { Directory.Delete(carpeta, true); } catch (IOException) { }
            }
        }

        /// <summary>
        /// Calls the protected OnMouseDown, OnMouseMove or OnMouseUp through reflection, with a
        /// left-button, single-click event at (x, y), to simulate a drag.
        /// </summary>
        private static void Mouse(System.Windows.Forms.Control c, string evento, int x, int y)
        {
            typeof(System.Windows.Forms.Control).GetMethod(evento, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(c, new object[] { new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.Left, 1, x, y, 0) });
        }
    }
}
