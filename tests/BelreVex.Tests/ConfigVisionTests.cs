/*
 * Drives the ConfigVision form end to end through reflection: each test instance gets a fresh
 * model name, a temporary SQLite file holding the local schema, and a PNG of the part that the
 * camera settings point at. Tests open the form with Abrir, draw rectangles with Arrastrar, call
 * private click handlers through Ejecutar and Metodo, and answer the dialogs those handlers open
 * through Atender's timer. They then check what VisionRoiStore, VisionColorProfileStore and the
 * masters folder hold. Dispose deletes the model's MySQL rows and masters folder and puts back the
 * static Program fields captured at construction.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BelreVex.Ingeniero;
using BelreVex.Vision;
using MySql.Data.MySqlClient;
using QualaZa;
using Xunit;

namespace BelreVex.Tests
{
    // MenuIngeniero "Sistema" → ConfigVision, against MariaDB and a temporary respaldo.db,
    // with the stand-in camera serving a picture of the part (VisionTests.Pieza). The form is shown
    // on the test display; its dialogs are answered as an engineer would (Yes / Guardar / password).
    public sealed class ConfigVisionTests : IDisposable
    {
        /// <summary>
        /// Only the three local tables the form touches, created fresh in each test's file; modo
        /// starts with no row, and VisionColorProfile is keyed by modelo, so a model holds at most
        /// one profile.
        /// </summary>
        internal const string EsquemaLocal = @"
CREATE TABLE ModeloEstacion (id INTEGER PRIMARY KEY AUTOINCREMENT, modelo TEXT NOT NULL, modeloCliente TEXT NULL);
CREATE TABLE modo (valor TEXT, vision_source_type TEXT, vision_usb_moniker TEXT, vision_usb_name TEXT, vision_stream_url TEXT);
CREATE TABLE VisionColorProfile (
  modelo TEXT PRIMARY KEY, color_letras_esperado TEXT NOT NULL, color_pieza_esperado TEXT NOT NULL,
  letras_l_min REAL NOT NULL, letras_l_max REAL NOT NULL, letras_a_min REAL NOT NULL,
  letras_a_max REAL NOT NULL, letras_b_min REAL NOT NULL, letras_b_max REAL NOT NULL,
  pieza_l_min REAL NOT NULL, pieza_l_max REAL NOT NULL, pieza_a_min REAL NOT NULL,
  pieza_a_max REAL NOT NULL, pieza_b_min REAL NOT NULL, pieza_b_max REAL NOT NULL,
  porcentaje_letras_utiles REAL NOT NULL DEFAULT 0, porcentaje_pieza_util REAL NOT NULL DEFAULT 0,
  muestras_validas INTEGER NOT NULL DEFAULT 0, fecha_calibracion TEXT NOT NULL, activo INTEGER NOT NULL DEFAULT 1);";

        // The part in the 640x480 picture and a sub-ROI over its lettering (ROI-relative).
        private static readonly Rectangle Roi = new Rectangle(160, 120, 320, 240);
        /// <summary>
        /// In frame pixels this sub-ROI spans x 190–450 and y 200–280, which lies inside Roi (x
        /// 160–480, y 120–360).
        /// </summary>
        private static readonly Rectangle SubLetras = new Rectangle(30, 80, 260, 80);

        private readonly string carpeta;
        private readonly string png;
        private readonly string modelo;
        /// <summary>
        /// The orange part's PNG bytes: written to disk for the camera and reused unchanged as the
        /// images given to Analizar.
        /// </summary>
        private readonly byte[] foto = VisionTests.Pieza(VisionTests.Naranja);
        /// <summary>
        /// Field initializers run before the constructor body, so this keeps the value in place
        /// before the test points dbPath at its temporary file.
        /// </summary>
        private readonly string dbPathAnterior = Program.dbPath;
        private readonly string[] fuenteAnterior =
            { Program.visionSourceType, Program.visionUsbMoniker, Program.visionUsbName, Program.visionStreamUrl };

        public ConfigVisionTests()
        {
            // xUnit builds a new instance for every test, so each test gets its own model name,
            // folder and rows, and leftovers from one test cannot match another.
            string sufijo = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
            modelo = "T-CV-" + sufijo;
            carpeta = Path.Combine(Path.GetTempPath(), "configvision-" + sufijo);
            Directory.CreateDirectory(carpeta);
            Program.dbPath = Path.Combine(carpeta, "respaldo.db");
            // Opening the connection creates respaldo.db; the one ModeloEstacion row is what makes
            // the model appear in the form's grid.
            Local(EsquemaLocal + $"INSERT INTO ModeloEstacion (modelo, modeloCliente) VALUES ('{modelo}', 'CLI');");
            png = Path.Combine(carpeta, "pieza.png");
            File.WriteAllBytes(png, foto);
            // The camera named "Pieza" maps to the PNG path; the USB moniker and name set below
            // match that entry, so the saved source opens this picture.
            Environment.SetEnvironmentVariable("BELREVEX_CAMERAS", "Pieza=" + png);
            Program.visionSourceType = "USB";
            Program.visionUsbMoniker = png;
            Program.visionUsbName = "Pieza";
        }

        public void Dispose()
        {
            // The ROI rows live in the shared MySQL database rather than the temporary folder, so
            // they are removed by model name here.
            MySql($"DELETE FROM roi_numero_parte WHERE numero_parte='{modelo}'");
            MySql($"DELETE FROM roi_sub_numero_parte WHERE numero_parte='{modelo}'");
            string masters = Path.Combine(QualaZaProduccion.CarpetaPrileLix, modelo);
            if (Directory.Exists(masters)) Directory.Delete(masters, true);
            Environment.SetEnvironmentVariable("BELREVEX_CAMERAS", null);
            Program.visionSourceType = fuenteAnterior[0];
            Program.visionUsbMoniker = fuenteAnterior[1];
            Program.visionUsbName = fuenteAnterior[2];
            Program.visionStreamUrl = fuenteAnterior[3];
            Program.dbPath = dbPathAnterior;
            // Pooled SQLite connections can keep respaldo.db open, which would make the folder
            // delete fail; any IOException that remains is ignored so cleanup cannot fail the
            // test.
            SQLiteConnection.ClearAllPools();
            try { Directory.Delete(carpeta, true); } catch (IOException) { }
        }

        // ---- the whole set-up, as production reads it ----

        [Fact]
        public void ConfigVisionGuardaFuenteRoiSubRoisFotoYPerfilQueLeeLaProduccion()
        {
            using (var frm = Abrir())
            {
                // The camera source is stored in the modo row.
                Assert.Equal(new[] { "La conexión de visión quedó guardada para esta estación." },
                    Atender(() => Ejecutar(frm, "BtnGuardarFuente_Click")));
                // The three source columns are joined with '|' so a single scalar query checks all
                // of them against the constructor's values.
                Assert.Equal("USB|" + png + "|Pieza", LocalEscalar("SELECT vision_source_type||'|'||vision_usb_moniker||'|'||vision_usb_name FROM modo"));
                // Saving restarts the running camera on the saved source.
                Esperar(() => Campo<IVisionFrameSource>(frm, "_camara")?.IsRunning == true, 10);

                // A first ROI drawn over the live picture is stored with the photo (Capturar → Guardar).
                Arrastrar(frm, Roi);
                // Empty means no message box appeared; the preview dialog is answered with
                // Guardar, which stores the ROI and its photo.
                Assert.Empty(Atender(() => Ejecutar(frm, "BtnTomarFoto_Click")));
                var roi = VisionRoiStore.Load(modelo, 640, 480);
                // Found and not a legacy fallback means the row was stored under 640x480 itself.
                Assert.True(roi.Found && !roi.IsLegacyFallback);
                Cerca(Roi, roi.Roi);
                // Exactly one roi_*.png photo is saved in the model's masters folder at this
                // point.
                Assert.Single(Directory.GetFiles(Path.Combine(QualaZaProduccion.CarpetaPrileLix, modelo), "roi_*.png"));

                // Sub-ROI mode: the rectangle is stored relative to the ROI.
                Ejecutar(frm, "BtnToggleSubRoi_Click");
                // The drag is given in frame pixels (ROI origin plus the sub-ROI offset); the
                // store is expected to give back the ROI-relative SubLetras.
                Arrastrar(frm, new Rectangle(roi.Roi.X + SubLetras.X, roi.Roi.Y + SubLetras.Y, SubLetras.Width, SubLetras.Height));
                var conSub = VisionRoiStore.Load(modelo, 640, 480);
                // The first sub-ROI is named sub_1.
                Assert.Equal(new[] { "sub_1" }, conSub.SubRoiNames);
                Cerca(SubLetras, conSub.SubRois[0]);

                // Calibration learns the Lab ranges and saves three master crops.
                Campo<ComboBox>(frm, "cmbColorLetras").SelectedItem = "ORANGE";
                Campo<ComboBox>(frm, "cmbColorPieza").SelectedItem = "BLACK_MATE";
                // Calibration runs while Atender pumps messages, so this waits up to 20 seconds
                // for its single result message.
                var textos = Atender(() => Ejecutar(frm, "BtnCalibrar_Click"), t => t.Count > 0, 20);
                Assert.StartsWith("✅ Calibración completa", Assert.Single(textos));
            }

            // What FrmVisionProduccion loads for the model, and QualaZa's verdict on the same part.
            var guardado = VisionRoiStore.Load(modelo, 640, 480);
            var perfil = VisionColorProfileStore.Get(modelo);
            Assert.True(perfil.IsValid);
            // The calibration here stores 15 valid samples.
            Assert.Equal(15, perfil.MuestrasValidas);
            Assert.Equal(3, Directory.GetFiles(Path.Combine(QualaZaProduccion.CarpetaPrileLix, modelo), "roi_master_*.png").Length);
            var r = guardado.Roi;
            // Four copies of the orange picture must pass with the learned profile, while the same
            // layout with a silver part below must fail.
            var ok = QualaZaProduccion.Analizar(new List<byte[]> { foto, foto, foto, foto }, modelo,
                perfil.ColorLetrasEsperado, perfil.ColorPiezaEsperado, r.X, r.Y, r.Width, r.Height, guardado.SubRois, perfil);
            Assert.True(ok.OK, ok.MotivoFallo);
            byte[] otra = VisionTests.Pieza(VisionTests.Plata);
            var ng = QualaZaProduccion.Analizar(new List<byte[]> { otra, otra, otra, otra }, modelo,
                perfil.ColorLetrasEsperado, perfil.ColorPiezaEsperado, r.X, r.Y, r.Width, r.Height, guardado.SubRois, perfil);
            Assert.False(ng.OK);
        }

        // ---- rules beneath ----

        // A sub-ROI must lie inside the main ROI; one that crosses it is refused and not stored.
        [Fact]
        public void SubRoiQueSaleDelRoiSeRechazaSinGuardar()
        {
            // A stored ROI is needed before sub-ROI mode can test containment.
            VisionRoiStore.SaveRoi(modelo, Roi, 640, 480);
            using (var frm = Abrir())
            {
                Ejecutar(frm, "BtnToggleSubRoi_Click");
                // The drag runs from x 440 to 540, past Roi.Right at 480, so it crosses the ROI's
                // edge.
                var textos = Atender(() => Arrastrar(frm, new Rectangle(Roi.Right - 40, Roi.Y + 20, 100, 50)));
                Assert.Equal(new[] { "El sub-ROI debe estar dentro del ROI principal." }, textos);
            }
            Assert.Empty(VisionRoiStore.Load(modelo, 640, 480).SubRois);
        }

        // A ROI kept only as the legacy 0x0 row counts as not stored: the next photo stores it under
        // the camera's resolution, and the legacy row stays for other resolutions.
        [Fact]
        public void FotoSobreRoiLegadoLoGuardaConLaResolucionActual()
        {
            var legado = new Rectangle(150, 110, 330, 250);
            // A 0x0 resolution is the legacy row that any resolution falls back to.
            VisionRoiStore.SaveRoi(modelo, legado, 0, 0);
            using (var frm = Abrir())
            {
                Assert.Equal("⚠ ROI legacy 0x0 usado; recalibra para 640x480", Campo<Label>(frm, "lblRoiEstado").Text);
                // No drag is made, so the photo stores the legacy rectangle exactly, which is why
                // an exact Equal is used below and not Cerca.
                Assert.Empty(Atender(() => Ejecutar(frm, "BtnTomarFoto_Click")));
            }
            var exacto = VisionRoiStore.Load(modelo, 640, 480);
            Assert.False(exacto.IsLegacyFallback);
            Assert.Equal(legado, exacto.Roi);
            // The 640x480 row does not replace the legacy row, which 1280x720 still falls back to.
            Assert.True(VisionRoiStore.Load(modelo, 1280, 720).IsLegacyFallback);
        }

        // Redrawing a stored ROI asks for confirmation and the password; a wrong one keeps it.
        [Theory]
        [InlineData("ingAlta$", true)]
        [InlineData("ingalta$", false)]
        public void ReemplazarRoiGuardadoPideContrasena(string contrasena, bool reemplaza)
        {
            // A ROI is already stored, so the drag below starts the replace flow.
            VisionRoiStore.SaveRoi(modelo, Roi, 640, 480);
            var nuevo = new Rectangle(100, 100, 400, 300);
            using (var frm = Abrir())
            {
                // The password is typed into the "Contraseña requerida" prompt; every message box
                // is answered with its first button.
                var textos = Atender(() => Arrastrar(frm, nuevo), null, 5, contrasena);
                Assert.StartsWith("Ya existe un ROI para este modelo:", textos[0]);
                // The correct password yields only the confirmation message; the wrong one adds a
                // second message, whose text is not checked.
                Assert.Equal(reemplaza ? 1 : 2, textos.Count);
            }
            var guardado = VisionRoiStore.Load(modelo, 640, 480).Roi;
            if (reemplaza) Cerca(nuevo, guardado);
            else Assert.Equal(Roi, guardado);
        }

        // Calibration needs a ROI, a sub-ROI over the lettering and both expected colours; short of
        // any, nothing is sampled or saved.
        [Fact]
        public void CalibrarSinSubRoiOColoresNoGuardaPerfil()
        {
            VisionRoiStore.SaveRoi(modelo, Roi, 640, 480);
            using (var frm = Abrir())
            {
                Assert.Equal(new[] { "Define al menos un sub-ROI para letras antes de calibrar." },
                    Atender(() => Ejecutar(frm, "BtnCalibrar_Click")));
                VisionRoiStore.SaveSubRoi(modelo, "sub_1", SubLetras, 640, 480);
                // The sub-ROI was saved straight to the store, so the form reloads it from MySQL
                // to see it.
                Metodo(frm, "CargarSubRoisMySQL", modelo);
                Campo<ComboBox>(frm, "cmbColorLetras").SelectedItem = "ORANGE";
                // Only the lettering colour is set, so the second check in calibration refuses.
                Assert.Equal(new[] { "Selecciona el color de letras (L) y de pieza/fondo (P)." },
                    Atender(() => Ejecutar(frm, "BtnCalibrar_Click")));
            }
            Assert.Null(VisionColorProfileStore.Get(modelo));
        }

        // Picking another model while calibration samples does not move it: the profile is saved
        // under the model it started on, from the samples of that model's ROI and sub-ROI.
        [Fact]
        public void OtroModeloElegidoDuranteLaCalibracionNoSeLlevaElPerfil()
        {
            string otro = modelo + "-B";
            // A second model in the grid, with no ROI of its own.
            Local($"INSERT INTO ModeloEstacion (modelo, modeloCliente) VALUES ('{otro}', 'CLI');");
            VisionRoiStore.SaveRoi(modelo, Roi, 640, 480);
            VisionRoiStore.SaveSubRoi(modelo, "sub_1", SubLetras, 640, 480);
            using (var frm = Abrir())
            {
                Campo<ComboBox>(frm, "cmbColorLetras").SelectedItem = "ORANGE";
                Campo<ComboBox>(frm, "cmbColorPieza").SelectedItem = "BLACK_MATE";
                var grid = Campo<DataGridView>(frm, "dgvModelos");
                // The grid row is found by the value in its "modelo" cell, not by position.
                int fila = grid.Rows.Cast<DataGridViewRow>().First(r => Convert.ToString(r.Cells["modelo"].Value) == otro).Index;
                bool cambiado = false;
                var textos = Atender(() => Ejecutar(frm, "BtnCalibrar_Click"), t =>
                {
                    // The predicate runs on every Esperar poll; it looks for the "Calibrando..."
                    // progress form, which holds exactly one ProgressBar.
                    var barra = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Calibrando...")
                        ?.Controls.OfType<ProgressBar>().Single();
                    // Once the bar reaches 10, the grid selection moves to the other model, and
                    // only once, in the middle of sampling.
                    if (!cambiado && barra?.Value >= 10) { grid.CurrentCell = grid.Rows[fila].Cells["modelo"]; cambiado = true; }
                    return t.Count > 0;
                }, 20);
                Assert.True(cambiado);
                Assert.StartsWith("✅ Calibración completa", Assert.Single(textos));
            }
            // The other model gets no profile, while the starting model keeps its 15 samples.
            Assert.Null(VisionColorProfileStore.Get(otro));
            Assert.Equal(15, VisionColorProfileStore.Get(modelo).MuestrasValidas);
        }

        // A recalibration with the same expected colours widens each bound by at most 6 and never
        // narrows it, weighs coverage by samples and caps them at 500; other colours replace it.
        [Theory]
        [InlineData("ORANGE", 30, 70, 15, 34, 66, 0.70, 30)]
        [InlineData("ORANGE", 45, 55, 490, 40, 60, 0.794059, 500)]
        [InlineData("SILVER", 30, 70, 15, 30, 70, 0.60, 15)]
        public void RecalibrarFusionaConElPerfilAnterior(string letras, double nuevoMin, double nuevoMax, int muestrasAntes,
            double lMin, double lMax, double cobertura, int muestras)
        {
            // The earlier profile always has lettering L 40–60, coverage 0.80 and muestrasAntes
            // samples; the new one has coverage 0.60 and 15 samples. First row: 30–70 is capped to
            // 34–66, coverage (0.80·15+0.60·15)/30 = 0.70, samples 30. Second row: 45–55 keeps
            // 40–60, coverage (0.80·490+0.60·15)/505 = 0.794059, and 505 samples become 500.
            VisionColorProfile Perfil(string l, double min, double max, double cob, int n) => new VisionColorProfile
            {
                Modelo = modelo, ColorLetrasEsperado = l, ColorPiezaEsperado = "BLACK_MATE",
                Letras = new VisionLabRange { LMin = min, LMax = max, AMin = 140, AMax = 150, BMin = 150, BMax = 160 },
                Pieza = new VisionLabRange { LMin = 70, LMax = 90, AMin = 120, AMax = 130, BMin = 120, BMax = 130 },
                PorcentajeLetrasUtiles = cob, MuestrasValidas = n, Activo = true
            };
            // Merging needs no camera or grid, so the form is only built and never shown.
            using (var frm = new ConfigVision())
            {
                // The earlier profile uses "orange" in lower case, yet the ORANGE rows still
                // merge, so the colours compare without regard to case; SILVER takes the new
                // values as they are.
                var fusion = (VisionColorProfile)Metodo(frm, "FusionarPerfilAnterior",
                    Perfil("orange", 40, 60, 0.80, muestrasAntes), Perfil(letras, nuevoMin, nuevoMax, 0.60, 15));
                Assert.Equal(lMin, fusion.Letras.LMin, 6);
                Assert.Equal(lMax, fusion.Letras.LMax, 6);
                Assert.Equal(cobertura, fusion.PorcentajeLetrasUtiles, 6);
                Assert.Equal(muestras, fusion.MuestrasValidas);
            }
        }

        // ---- plumbing ----

        /// <summary>Shows the form, waits for the saved camera's first frame and picks the model.</summary>
        private ConfigVision Abrir()
        {
            var frm = new ConfigVision();
            frm.Show();
            var pb = Campo<PictureBox>(frm, "pictureBoxCam");
            Esperar(() => pb.Image != null, 10);
            // The picture box shows the camera frame unscaled as an Image, so its size is the
            // PNG's 640x480.
            Assert.Equal(new Size(640, 480), pb.Image.Size);
            var grid = Campo<DataGridView>(frm, "dgvModelos");
            int fila = grid.Rows.Cast<DataGridViewRow>().First(r => Convert.ToString(r.Cells["modelo"].Value) == modelo).Index;
            // The model is chosen through the form's own row-selection method, by the row index
            // found in the grid.
            Metodo(frm, "SeleccionarModeloDesdeFila", fila);
            return frm;
        }

        /// <summary>Drags the mouse over the picture box around a rectangle given in frame pixels.</summary>
        private static void Arrastrar(ConfigVision frm, Rectangle enFrame)
        {
            var pb = Campo<PictureBox>(frm, "pictureBoxCam");
            // Where a Zoom picture box draws a 640x480 frame.
            float escala = Math.Min(pb.Width / 640f, pb.Height / 480f);
            float ox = (pb.Width - 640 * escala) / 2, oy = (pb.Height - 480 * escala) / 2;
            // Rounding up to whole box pixels can move the stored rectangle by a pixel or so,
            // which Cerca's tolerance absorbs.
            int x0 = (int)Math.Ceiling(ox + enFrame.X * escala), y0 = (int)Math.Ceiling(oy + enFrame.Y * escala);
            int x1 = (int)Math.Ceiling(ox + enFrame.Right * escala), y1 = (int)Math.Ceiling(oy + enFrame.Bottom * escala);
            // One press at the top-left corner, a single move to the bottom-right corner and a
            // release there make up the whole drag.
            Raton(pb, "OnMouseDown", x0, y0);
            Raton(pb, "OnMouseMove", x1, y1);
            Raton(pb, "OnMouseUp", x1, y1);
        }

        /// <summary>
        /// Allows ±2 pixels on position and ±3 on size, since mapping to box pixels and back rounds
        /// twice.
        /// </summary>
        private static void Cerca(Rectangle esperado, Rectangle real)
        {
            Assert.InRange(real.X, esperado.X - 2, esperado.X + 2);
            Assert.InRange(real.Y, esperado.Y - 2, esperado.Y + 2);
            Assert.InRange(real.Width, esperado.Width - 3, esperado.Width + 3);
            Assert.InRange(real.Height, esperado.Height - 3, esperado.Height + 3);
        }

        private static void Raton(Control c, string evento, int x, int y)
        {
            // OnMouseDown, OnMouseMove and OnMouseUp are protected on Control, so reflection calls
            // them to raise the picture box's mouse events with the left button.
            typeof(Control).GetMethod(evento, BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(c, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
        }

        /// <summary>
        /// Runs an action while answering the dialogs it opens: message boxes with their first
        /// button (OK / Yes, text recorded), the photo preview with Guardar, the password prompt
        /// with the given password. Pumps until hasta holds (at most the given seconds).
        /// </summary>
        private static List<string> Atender(Action accion, Func<List<string>, bool> hasta = null, int segundos = 5, string contrasena = "")
        {
            var textos = new List<string>();
            var atendidos = new HashSet<Form>();
            // A WinForms timer ticks on the UI thread, and modal dialogs pump its messages, so it
            // can answer dialogs even while the action is blocked inside ShowDialog.
            using (var reloj = new System.Windows.Forms.Timer { Interval = 50 })
            {
                reloj.Tick += (s, e) =>
                {
                    // The list is copied first because clicking closes forms, which changes
                    // Application.OpenForms during the loop.
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    {
                        // Each form is answered only once, so a closing dialog that is still
                        // visible is not clicked again.
                        if (!f.Visible || atendidos.Contains(f)) continue;
                        var botones = f.Controls.OfType<Button>().ToList();
                        // Message boxes are found by their type name, and their text is read from
                        // a private field; forms that are not dialogs, such as ConfigVision, are
                        // skipped.
                        if (f.GetType().Name == "MessageBoxForm")
                            textos.Add((string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f));
                        else if (f.Text == "Contraseña requerida")
                            f.Controls.OfType<TextBox>().Single().Text = contrasena;
                        else if (f.Text != "Vista previa — ¿Guardar?")
                            continue;
                        atendidos.Add(f);
                        // The first button is OK or Yes on message boxes, Guardar on the preview
                        // and the confirm button on the password prompt.
                        botones.First().PerformClick();
                    }
                };
                reloj.Start();
                accion();
                // Work that ends after the action returns, such as calibration, is waited for here
                // while the timer keeps answering dialogs.
                if (hasta != null) Esperar(() => hasta(textos), segundos);
                reloj.Stop();
            }
            // One more pump lets dialogs that were just answered finish closing before the texts
            // are returned.
            Application.DoEvents();
            return textos;
        }

        /// <summary>
        /// Polls every 20 ms while pumping messages, then asserts one last time, so a timeout fails
        /// the test with "tiempo agotado".
        /// </summary>
        internal static void Esperar(Func<bool> condicion, int segundos)
        {
            var limite = DateTime.Now.AddSeconds(segundos);
            while (!condicion() && DateTime.Now < limite) { Application.DoEvents(); Thread.Sleep(20); }
            Assert.True(condicion(), "tiempo agotado");
        }

        /// <summary>
        /// Click handlers have the (sender, EventArgs) signature, so the form itself is passed as
        /// the sender.
        /// </summary>
        private static void Ejecutar(Form form, string manejador) => Metodo(form, manejador, form, EventArgs.Empty);

        /// <summary>
        /// The private method is picked by name and argument count; Single throws when no overload
        /// matches or when two overloads have that many parameters.
        /// </summary>
        private static object Metodo(object obj, string nombre, params object[] args)
        {
            return obj.GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Instance)
                .Single(m => m.Name == nombre && m.GetParameters().Length == args.Length)
                .Invoke(obj, args);
        }

        /// <summary>
        /// Reads a private instance field, such as a designer control, by its name.
        /// </summary>
        internal static T Campo<T>(object obj, string nombre)
        {
            return (T)obj.GetType().GetField(nombre, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(obj);
        }

        /// <summary>
        /// Each call opens a new connection to the current Program.dbPath, so it always hits the
        /// test's temporary file.
        /// </summary>
        private static void Local(string sql)
        {
            using (var cn = new SQLiteConnection("Data Source=" + Program.dbPath + ";Version=3;"))
            using (var cmd = new SQLiteCommand(sql, cn)) { cn.Open(); cmd.ExecuteNonQuery(); }
        }

        private static object LocalEscalar(string sql)
        {
            using (var cn = new SQLiteConnection("Data Source=" + Program.dbPath + ";Version=3;"))
            using (var cmd = new SQLiteCommand(sql, cn)) { cn.Open(); return cmd.ExecuteScalar(); }
        }

        /// <summary>
        /// Runs against the MySQL connection that Conexion supplies, opened here and closed by the
        /// using blocks.
        /// </summary>
        private static void MySql(string sql)
        {
            using (var cn = Conexion.ObtenerConexion())
            using (var cmd = new MySqlCommand(sql, cn)) { cn.Open(); cmd.ExecuteNonQuery(); }
        }
    }
}
