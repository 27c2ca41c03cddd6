/*
 * Tests that drive the operator forms of four modes by calling their private handlers through
 * reflection and then check what reached MySQL, the local SQLite file, the label queue folders and
 * the mail folder. The constructor builds a private SQLite file with the program's schema and
 * points the shared static Program settings at it. Dispose restores the path and mode and runs the
 * limpiar actions. Each helper that opens a form or inserts rows registers its own undo step in
 * limpiar, so cleanup happens even when an assertion fails partway. Modal windows opened by a
 * handler block the call, so tests answer them from a WinForms timer started beforehand.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using BelreVex.Operador;
using BelreVex.Ventanas_Disyuntivas;
using MySql.Data.MySqlClient;
using Xunit;
using static BelreVex.Tests.Formularios;

namespace BelreVex.Tests
{
    // The operator forms of the GP12, QA, RECUPERACIONOPAL and
    // LinePaint modes, driven through their own handlers against MariaDB, a temporary respaldo.db
    // built with the program's schema, the label printer queues (stubs/printers) and the SMTP
    // stand-in (stubs/smtp). The forms are shown (the paint form only records the painter of a
    // visible painter list), so these tests need a display. Each test works on models, painters,
    // defects and addresses of its own (random key) and removes its MySQL rows afterwards.
    public class ModesBTests : IDisposable
    {
        /// <summary>
        /// Seeding from a fresh Guid gives each test instance its own sequence even when two are
        /// created in the same tick. Next(100000, 999999) excludes the upper bound, so the key
        /// always has six digits (100000–999998).
        /// </summary>
        readonly string key = new Random(Guid.NewGuid().GetHashCode()).Next(100000, 999999).ToString();
        /// <summary>
        /// A new file per test instance, so local queue rows from one test never appear in another.
        /// </summary>
        readonly string db = Path.Combine(Path.GetTempPath(), "modesb-" + Guid.NewGuid().ToString("N") + ".db");
        /// <summary>
        /// These two statics are captured at construction so Dispose can put them back after the
        /// test changes them.
        /// </summary>
        readonly string oldDb = Program.dbPath, oldModo = Program.modo;
        /// <summary>
        /// Undo steps added by helpers and tests; Dispose runs them newest first, so a form is
        /// disposed and child rows are deleted before the rows they depend on.
        /// </summary>
        readonly List<Action> limpiar = new List<Action>();

        public ModesBTests()
        {
            // The schema is written before Program.dbPath is switched, so the file already has its
            // tables when any form reads it.
            Sqlite(EsquemaRespaldo());
            Program.dbPath = db;
            // The payroll value carries the key, so rows saved under this operator can be told
            // apart and deleted by it.
            Program.estacion = "31"; Program.nombre = "Operador ModesB"; Program.nomina = "MBT" + key;
            Program.sap = 0; Program.olsdos = 0; Program.trazabilidad = "NO"; Program.carga = "NO";
            Program.windowsize = "NO"; Program.ngtotal = 0; Program.oktotal = 0;
        }

        public void Dispose()
        {
            // Reverse order undoes later steps first; each exception is swallowed so one failed
            // cleanup doesn't skip the rest.
            foreach (var a in Enumerable.Reverse(limpiar)) try { a(); } catch { }
            Pump(200);
            Program.dbPath = oldDb;
            Program.modo = oldModo;
            // Releases any pooled connections to the temporary file so the delete below can remove
            // it; a failed delete is ignored.
            SQLiteConnection.ClearAllPools();
            try { File.Delete(db); } catch { }
        }

        // ---------------------------------------------------------------- helpers

        /// <summary>Shows the form; at the end of the test its timers are stopped and it is disposed.</summary>
        T Abrir<T>(T f) where T : Form
        {
            // Registered before Show, so the form is stopped and disposed even if the test fails
            // after opening it.
            limpiar.Add(() =>
            {
                // Walks from the concrete form type up to, but not including, Form; DeclaredOnly
                // visits each level's private fields once, and every WinForms timer found is
                // stopped so none fires after disposal.
                for (Type t = f.GetType(); t != null && t != typeof(Form); t = t.BaseType)
                    foreach (var fi in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (fi.GetValue(f) is System.Windows.Forms.Timer wt) wt.Stop();
                f.Dispose();
            });
            f.Show();
            Pump(300);
            return f;
        }

        static void Call(object o, string name, params object[] args)
        {
            MethodInfo mi = null;
            // DeclaredOnly with NonPublic misses private methods of base types, so each type in
            // the chain is searched until one declares the name. If none does, mi stays null and
            // Invoke throws.
            for (Type t = o.GetType(); mi == null && t != null; t = t.BaseType)
                mi = t.GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
            object r = mi.Invoke(o, args);
            // Handlers returning a Task are awaited by pumping messages, because their
            // continuations run on this UI thread; GetResult rethrows a failure without wrapping
            // it. Void handlers return null and are done already.
            if (r is Task task) { while (!task.IsCompleted) { Application.DoEvents(); Thread.Sleep(10); } task.GetAwaiter().GetResult(); }
        }

        /// <summary>
        /// Invokes an event handler as the designer wires it, with a null sender and empty
        /// arguments.
        /// </summary>
        static void Click(object form, string handler) => Call(form, handler, null, EventArgs.Empty);

        /// <summary>Types the text into the form's box and presses Enter through its KeyDown handler.</summary>
        static void Escanear(object form, string caja, string handler, string texto)
        {
            ((TextBox)Get(form, caja)).Text = texto;
            // The box itself is passed as sender, with the Enter key, as a real scan would raise
            // it.
            Call(form, handler, Get(form, caja), new KeyEventArgs(Keys.Enter));
        }

        void Sqlite(string sql, params object[] args)
        {
            using (var c = new SQLiteConnection("Data Source=" + db + ";Version=3;"))
            {
                c.Open();
                using (var cmd = new SQLiteCommand(sql, c))
                {
                    // Arguments bind by position as @p0, @p1, ..., so the SQL must use those
                    // names.
                    for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("@p" + i, args[i]);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        DataTable SqliteRows(string sql)
        {
            using (var c = new SQLiteConnection("Data Source=" + db + ";Version=3;"))
            using (var da = new SQLiteDataAdapter(sql, c))
            {
                var dt = new DataTable();
                // Fill opens and closes the connection itself, which is why it is never opened
                // here.
                da.Fill(dt);
                return dt;
            }
        }

        static void MySql(string sql, params object[] args)
        {
            using (var c = Conexion.ObtenerConexion())
            using (var cmd = new MySqlCommand(sql, c))
            {
                c.Open();
                // Same positional @pN binding as the SQLite helper; the connection comes from the
                // program's own Conexion class.
                for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("@p" + i, args[i]);
                cmd.ExecuteNonQuery();
            }
        }

        static DataTable MySqlRows(string sql, params object[] args)
        {
            using (var c = Conexion.ObtenerConexion())
            using (var da = new MySqlDataAdapter(sql, c))
            {
                for (int i = 0; i < args.Length; i++) da.SelectCommand.Parameters.AddWithValue("@p" + i, args[i]);
                var dt = new DataTable();
                da.Fill(dt);
                return dt;
            }
        }

        /// <summary>
        /// The environment variable wins; otherwise the folder is under HOME, or relative to the
        /// working directory when HOME is unset.
        /// </summary>
        static string Carpeta(string variable, string defecto) =>
            Environment.GetEnvironmentVariable(variable) ?? Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "", defecto);

        static int Pdfs(string queue)
        {
            string dir = Path.Combine(Carpeta("LABELS_PDF_DIR", "PDF"), queue);
            // A missing queue folder counts as 0, so a count taken before the first print still
            // works.
            return Directory.Exists(dir) ? Directory.GetFiles(dir, "*.pdf").Length : 0;
        }

        /// <summary>A GP12 paint model of this test on line "Linea 2" (target 90 %), MANUAL process
        /// (painter list shown), one painter and one defect of its own.</summary>
        string ModeloPintura(int correo, out string pintor, out string defecto)
        {
            string modelo = "MBT Defensa " + key, numpart = "MBT-" + key;
            pintor = "MBT Pintor " + key;
            defecto = "MBT Grumo " + key;
            // Linea 2 is inserted only when absent, and only then is its deletion registered, so a
            // line that existed before the test is kept.
            if (MySqlRows("SELECT 1 FROM Lineas WHERE Linea = 'Linea 2'").Rows.Count == 0)
            {
                MySql("INSERT INTO Lineas (Linea) VALUES ('Linea 2')");
                limpiar.Add(() => MySql("DELETE FROM Lineas WHERE Linea = 'Linea 2'"));
            }
            // The same numpart fills numpart and numpartiny; correo is the model's mail flag (the
            // preventive test passes 1, the others 0).
            MySql("INSERT INTO ModeloPaint (NombreModelo, Linea, numpart, numpartiny, Proceso, SNP, correo, JPH) VALUES (@p0, 'Linea 2', @p1, @p1, 'MANUAL', 6, @p2, 60)", modelo, numpart, correo);
            MySql("INSERT INTO Pintores (Nombre, Tipo) VALUES (@p0, 'PINTADO')", pintor);
            MySql("INSERT INTO DefectoPaint (NombreDefecto) VALUES (@p0)", defecto);
            // Out parameters can't be captured by a lambda in C#, so the cleanup uses these local
            // copies.
            string p = pintor, d = defecto;
            // Child defect rows are deleted before their ReportePaint parent, then the trace rows,
            // model, painter and defect.
            limpiar.Add(() => MySql(@"DELETE FROM Reporte_DefectoPaint WHERE reporte_id IN (SELECT id FROM ReportePaint WHERE CodPieza = @p0);
                DELETE FROM ReportePaint WHERE CodPieza = @p0; DELETE FROM ReportePaintTR WHERE NumParte = @p1;
                DELETE FROM ModeloPaint WHERE numpart = @p1; DELETE FROM Pintores WHERE Nombre = @p2; DELETE FROM DefectoPaint WHERE NombreDefecto = @p3;",
                modelo, numpart, p, d));
            return modelo;
        }

        /// <summary>Opens the paint form, picks model, painter and today as paint date, and starts.</summary>
        MenuOperadorPintura IniciarPintura(string modelo, string pintor)
        {
            // The mode is set before the form is built, since the form is created under the mode
            // it runs in.
            Program.modo = "GP12";
            var f = Abrir(new MenuOperadorPintura());
            ((ComboBox)Get(f, "comboBoxModelos")).SelectedValue = modelo;
            ((ComboBox)Get(f, "comboBoxPintores")).SelectedValue = pintor;
            // Today's cell of the date picker's calendar, as the calendar lays out its days.
            var calendario = (Control)Get(Get(f, "datePicker"), "calendar");
            DateTime hoy = DateTime.Today;
            // Day cells are laid out Monday first: (DayOfWeek + 6) % 7 maps Sunday 0 to 6 and
            // Monday 1 to 0. For a month starting on Wednesday (3) the offset is 2, so day 10 has
            // index 2 + 9 = 11.
            int indice = ((int)new DateTime(hoy.Year, hoy.Month, 1).DayOfWeek + 6) % 7 + hoy.Day - 1;
            // The click lands at column * 40 + 20 and row * 35 + 92; for index 11 that is column
            // 4, row 1, point (180, 127).
            Call(calendario, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, indice % 7 * 40 + 20, indice / 7 * 35 + 92, 0));
            Click(f, "btnIniciar_Click");
            // A disabled start button is the sign that the run began.
            Assert.False(((ToolStripButton)Get(f, "btnIniciar")).Enabled);
            return f;
        }

        static void Defecto(Form f, string defecto) =>
            ((Panel)Get(f, "panelDefectos")).Controls.OfType<Button>().Single(b => b.Text.EndsWith("-" + defecto)).PerformClick();

        // ---------------------------------------------------------------- GP12

        [Fact]
        public void Gp12_cada_pieza_va_a_ReportePaintTR_y_el_cierre_guarda_el_resumen()
        {
            string modelo = ModeloPintura(0, out string pintor, out string defecto);
            var f = IniciarPintura(modelo, pintor);

            // Two OK pieces then one defect, each written to ReportePaintTR as it is recorded.
            Click(f, "btnsi_Click");
            Click(f, "btnsi_Click");
            Defecto(f, defecto);

            var tr = MySqlRows("SELECT Tipo, CodPieza, Linea, nomina, FechaPintado, NombrePintor FROM ReportePaintTR WHERE NumParte = @p0 ORDER BY id", "MBT-" + key);
            Assert.Equal(new[] { "OK", "OK", defecto }, tr.Rows.Cast<DataRow>().Select(r => r["Tipo"].ToString()));
            foreach (DataRow r in tr.Rows)
            {
                Assert.Equal(modelo, r["CodPieza"]);
                Assert.Equal("Linea 2", r["Linea"]);
                Assert.Equal(Program.nomina, r["nomina"]);
                Assert.Equal(DateTime.Today, (DateTime)r["FechaPintado"]);
                Assert.Equal(pintor, r["NombrePintor"]);
            }
            // The shown DPR is 2 OK out of 3 pieces, 66.67 %.
            Assert.Equal("66.67%", ((Label)Get(f, "label14")).Text);

            // Resumen (OperadorRes, modal) shows the day's pieces, counted per part and result.
            DataTable resumen = null, detalle = null;
            // The summary opens modally and blocks the click below until it closes. This timer
            // ticks inside the dialog's message loop, copies both grids' tables and closes it.
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                var res = Application.OpenForms.OfType<OperadorRes>().FirstOrDefault(x => x.Visible);
                if (res == null) return;
                resumen = (DataTable)((DataGridView)Get(res, "dgvResumen")).DataSource;
                detalle = (DataTable)((DataGridView)Get(res, "dgvDetalle")).DataSource;
                res.Close();
            };
            timer.Start();
            try { Click(f, "btnRep_Click"); }
            finally { timer.Stop(); timer.Dispose(); }
            string filtro = "NumParte = 'MBT-" + key + "'";
            // The day's summary can hold other parts, so rows are filtered to this test's part.
            Assert.Equal(3, detalle.Select(filtro).Length);
            // Sorted by Tipo, the defect name starting with "MBT" comes before "OK".
            Assert.Equal(new[] { defecto + ":1", "OK:2" }, resumen.Select(filtro, "Tipo").Select(r => r["Tipo"] + ":" + r["Piezas"]));

            // Closing the run turns the traced pieces into one ReportePaint row with its defect
            // breakdown.
            Click(f, "btnAgregar_Click");

            var rep = MySqlRows("SELECT id, OK, NG, Total, Linea, nomina, NombrePintor FROM ReportePaint WHERE CodPieza = @p0", modelo);
            Assert.Single(rep.Rows);
            // The id is skipped; OK 2, NG 1 and Total 3 match the pieces recorded above.
            Assert.Equal(new object[] { 2, 1, 3, "Linea 2", Program.nomina, pintor }, rep.Rows[0].ItemArray.Skip(1).ToArray());
            var def = MySqlRows("SELECT TipoDefecto, CantidadDefecto FROM Reporte_DefectoPaint WHERE reporte_id = @p0", rep.Rows[0]["id"]);
            Assert.Single(def.Rows);
            Assert.Equal(new object[] { defecto, 1 }, def.Rows[0].ItemArray);
            Assert.True(((ToolStripButton)Get(f, "btnIniciar")).Enabled);
        }

        /// <summary>After pieces and the JPH panel's refresh (what its 60 s timer calls), the
        /// hour's OK count is drawn in its row; Mono draws no text in a row too short for its font.</summary>
        [Fact]
        public void Gp12_el_panel_JPH_dibuja_las_piezas_de_la_hora()
        {
            string modelo = ModeloPintura(0, out string pintor, out string defecto);
            var f = IniciarPintura(modelo, pintor);
            Click(f, "btnsi_Click");
            Defecto(f, defecto);

            var jph = (JphPanelControl)Get(f, "_jphControl");
            var grid = (DataGridView)Get(jph, "_grid");
            // Called directly instead of waiting for the panel's own timer.
            jph.Recargar();
            // The OK cell holds the count as the text "1", so it is compared as a string.
            Assert.True(Until(() => grid.Rows.Cast<DataGridViewRow>().Any(r => "1".Equals(r.Cells["OK"].Value)), 5000), "El panel JPH no cargó la pieza OK");
            var colores = Colores(grid, new Rectangle(Point.Empty, grid.Size));
            // The colour of an hour's OK count; no other cell here is green.
            Assert.True(colores.Contains(Color.FromArgb(0, 150, 50).ToArgb()),
                $"El OK de la hora no se dibuja: filas de {grid.Rows[0].Height} px, letra de {grid.DefaultCellStyle.Font.Height} px");
            // The TOTAL is drawn in the grid's own text colour, dark on its light rows.
            Assert.True(colores.Contains(Color.FromArgb(20, 30, 60).ToArgb()), "El TOTAL de la hora no se ve sobre su fila");
        }

        [Fact]
        public void Gp12_bajo_objetivo_desde_la_pieza_100_muestra_aviso_y_envia_el_preventivo()
        {
            string correo = "mbt" + key + "@plant.example";
            MySql("INSERT INTO Correos (email, activo) VALUES (@p0, 1)", correo);
            limpiar.Add(() => MySql("DELETE FROM Correos WHERE email = @p0", correo));
            // Mail files are filtered by this test's recipient, so files left by other runs are
            // not counted.
            string buzon = Carpeta("SMTP_MAIL_DIR", "MAIL");
            Func<string[]> correos = () => Directory.Exists(buzon)
                ? Directory.GetFiles(buzon, "*.eml").Where(p => File.ReadAllText(p).Contains("<" + correo + ">")).ToArray() : new string[0];

            string modelo = ModeloPintura(1, out string pintor, out string defecto);
            var f = IniciarPintura(modelo, pintor);
            Func<bool> aviso = () => Get(f, "_warningPanel") is Panel p && p.Visible;

            // 85 OK and 14 NG: 85.86 % is under the 90 % of Linea 2, but only 99 pieces.
            for (int i = 0; i < 85; i++) Click(f, "btnsi_Click");
            // 85 OK and 14 NG make 99 pieces, one short of the 100 needed, so neither a warning
            // nor a mail is expected yet.
            for (int i = 0; i < 14; i++) Defecto(f, defecto);
            Assert.False(aviso());
            Assert.Empty(correos());

            // The 100th piece: 85 / 100 = 85.00 %, under the line's target, so the warning shows
            // and one preventive mail is sent.
            Defecto(f, defecto);
            Assert.True(aviso());
            Assert.Equal("85.00%", ((Label)Get(f, "label14")).Text);
            Assert.True(Until(() => correos().Length == 1, 5000), "El preventivo no llegó al servidor SMTP local");
            string mail = File.ReadAllText(correos()[0]);
            Assert.Contains("X-TLS: yes", mail);
            Assert.Contains("GP12", mail);

            // Once sent, more pieces under target in the same cycle send nothing else.
            Defecto(f, defecto);
            // Time for a second mail to arrive if one were sent; Single then proves there is still
            // only one.
            Pump(500);
            Assert.Single(correos());
            // Removed so later runs that reuse this folder don't count them.
            foreach (string p in correos()) File.Delete(p);
        }

        /// <summary>DPR = OK / (OK + NG). In GP12 rework (Retrabajo/Pulido) is left out and the target
        /// depends on the line; the warning needs at least 100 counted pieces under target. Other
        /// modes count rework in the DPR and never warn. The NG label never counts rework.</summary>
        [Theory]
        [InlineData("GP12", "Linea 2", 90, 10, 5, "90.00%", false)]
        [InlineData("GP12", "Linea 2", 89, 11, 0, "89.00%", true)]
        [InlineData("GP12", "Linea 1", 84, 16, 0, "84.00%", true)]
        [InlineData("GP12", "Linea 1", 50, 49, 0, "50.51%", false)]
        [InlineData("GP12", "Linea 3", 94, 6, 0, "94.00%", true)]
        [InlineData("GP12", "Linea 9", 10, 90, 0, "10.00%", false)]
        [InlineData("FINES", "Linea 2", 95, 0, 5, "95.00%", false)]
        public void Dpr_y_aviso_segun_modo_linea_y_piezas(string modo, string linea, int ok, int ng, int retrabajo, string dpr, bool aviso)
        {
            Program.modo = modo;
            var registros = new List<Registro>();
            // Every record shares the same part and line, so only the defect name decides how it
            // counts.
            for (int i = 0; i < ok; i++) registros.Add(new Registro { Defecto = "OK", NumSerie = "M", LineaPintura = linea });
            for (int i = 0; i < ng; i++) registros.Add(new Registro { Defecto = "Grumo", NumSerie = "M", LineaPintura = linea });
            // Rework alternates between "Retrabajo" and "Pulido fino", so both spellings are
            // covered.
            for (int i = 0; i < retrabajo; i++) registros.Add(new Registro { Defecto = i % 2 == 0 ? "Retrabajo" : "Pulido fino", NumSerie = "M", LineaPintura = linea });
            using (var chart = new Chart())
            using (var lblDpr = new Label())
            using (var lblOk = new Label())
            using (var lblNg = new Label())
            {
                MenuOperadorPintura.PreventiveInfo info = null;
                bool oculto = false;
                // The first callback receives the preventive data when a warning is due; the
                // second runs when the warning is hidden. Row one: 90 / (90 + 10) = 90.00 %,
                // rework left out, no warning. Row with FINES: 95 / (95 + 5) = 95.00 %, rework
                // counted, no warning.
                new DefectoManager().GraficarDefectos(chart, registros, lblDpr, lblOk, lblNg, i => info = i, () => oculto = true);
                Assert.Equal(dpr, lblDpr.Text);
                Assert.Equal(ok.ToString(), lblOk.Text);
                Assert.Equal(ng.ToString(), lblNg.Text);
                Assert.Equal(aviso, info != null);
                // Each case expects exactly one of the two callbacks to fire.
                Assert.Equal(!aviso, oculto);
                if (aviso) Assert.Equal(new object[] { ok, ng, ok + ng, linea }, new object[] { info.OK, info.NG, info.Total, info.Linea });
            }
        }

        // ---------------------------------------------------------------- QA

        [Fact]
        public void Qa_la_inspeccion_se_guarda_en_reporteQA_con_sus_defectos()
        {
            string numpart = "MBQ-" + key, desc = "MBT Faro " + key, defecto = "MBT Rayado " + key;
            MySql("INSERT INTO modeloQA (numpart, Descripcion) VALUES (@p0, @p1)", numpart, desc);
            MySql("INSERT INTO DefectoPaint (NombreDefecto) VALUES (@p0)", defecto);
            limpiar.Add(() => MySql(@"DELETE FROM reporteQA_Defectos WHERE reporte_id IN (SELECT id FROM reporteQA WHERE numpart = @p0);
                DELETE FROM reporteQA WHERE numpart = @p0; DELETE FROM modeloQA WHERE numpart = @p0; DELETE FROM DefectoPaint WHERE NombreDefecto = @p1;", numpart, defecto));
            Program.modo = "QA";

            var f = Abrir(new MenuOperadorQA());
            ((ComboBox)Get(f, "comboBoxModelos")).SelectedValue = numpart;
            Click(f, "btnIniciar_Click");
            // Starting the run publishes the chosen part in the shared Program.modelo.
            Assert.Equal(numpart, Program.modelo);
            Click(f, "btnsi_Click");
            Click(f, "btnsi_Click");
            Click(f, "btnsi_Click");
            Defecto(f, defecto);
            // 3 OK plus 1 defect make 4 inspected pieces.
            Assert.Equal("Contador: 4", ((Label)Get(f, "lblContador")).Text);
            Click(f, "btnAgregar_Click");

            var rep = MySqlRows("SELECT id, Descripcion, operador, TotalOK FROM reporteQA WHERE numpart = @p0", numpart);
            Assert.Single(rep.Rows);
            // Only the 3 OK pieces count toward TotalOK; the defect goes to reporteQA_Defectos.
            Assert.Equal(new object[] { desc, Program.nomina, 3 }, rep.Rows[0].ItemArray.Skip(1).ToArray());
            var def = MySqlRows("SELECT TipoDefecto, CantidadDefecto FROM reporteQA_Defectos WHERE reporte_id = @p0", rep.Rows[0]["id"]);
            Assert.Equal(new object[] { defecto, 1 }, def.Rows.Cast<DataRow>().Single().ItemArray);
            Assert.True(((ToolStripButton)Get(f, "btnIniciar")).Enabled);
        }

        // A model typed into the model box, without picking it in the list, is saved under its
        // numpart and the description of modeloQA.
        [Fact]
        public void Qa_el_modelo_tecleado_se_guarda_con_su_numpart_y_descripcion()
        {
            string numpart = "MBR-" + key, desc = "MBT Mica " + key;
            MySql("INSERT INTO modeloQA (numpart, Descripcion) VALUES (@p0, @p1)", numpart, desc);
            // Rows are also deleted by operator, so a report saved under some other part by this
            // test is still removed.
            limpiar.Add(() => MySql(@"DELETE FROM reporteQA_Defectos WHERE reporte_id IN (SELECT id FROM reporteQA WHERE numpart = @p0 OR operador = @p1);
                DELETE FROM reporteQA WHERE numpart = @p0 OR operador = @p1; DELETE FROM modeloQA WHERE numpart = @p0;", numpart, Program.nomina));
            Program.modo = "QA";

            var f = Abrir(new MenuOperadorQA());
            ((TextBox)Get(f, "txtModelo")).Text = numpart;
            Click(f, "btnIniciar_Click");
            Assert.Equal(numpart, Program.modelo);
            Click(f, "btnsi_Click");
            Click(f, "btnAgregar_Click");

            var rep = MySqlRows("SELECT Descripcion, TotalOK FROM reporteQA WHERE numpart = @p0", numpart);
            Assert.Single(rep.Rows);
            Assert.Equal(new object[] { desc, 1 }, rep.Rows[0].ItemArray);
        }

        // ---------------------------------------------------------------- RECUPERACIONOPAL

        [Fact]
        public void Recuperacion_imprime_cada_etiqueta_la_valida_en_orden_y_guarda_el_registro()
        {
            // The upper label is the piece info, "-*", then the lower label; the record later
            // stores the part after "-*" as EtiquetaInf.
            string info = "OPAL-" + key, sup = info + "-*INF-" + key;
            limpiar.Add(() => MySql("DELETE FROM Recuperacion WHERE InfoQR = @p0", info));
            Program.modo = "RECUPERACIONOPAL";
            var f = Abrir(new MenuOperadorRe());
            ((NumericUpDown)Get(f, "nudCantidad")).Value = 2;
            // Count before printing, so the check below looks only for this test's two new PDFs.
            int antes = Pdfs("PRINTERSINGLE");

            // Scans made on the confirmation window while it is open (ShowDialog): a label out of
            // order and one of another piece are refused, then 1/2 and 2/2 complete it.
            var escaneos = new Queue<string>(new[] { info + "-*INF-" + key + "-*SEC:2/2", "OPAL-X-*INF-" + key + "-*SEC:1/2",
                info + "-*INF-" + key + "-*SEC:1/2", info + "-*INF-" + key + "-*SEC:2/2" });
            var impresas = new List<int>();
            var timer = new System.Windows.Forms.Timer { Interval = 300 };
            timer.Tick += (s, e) =>
            {
                var c = Application.OpenForms.OfType<ConfirmEtiquetaMini>().FirstOrDefault(x => x.Visible);
                if (c == null || escaneos.Count == 0) return;
                // The last printed sequence is read before each scan. The expected 1, 1, 1, 2
                // means the out-of-order 2/2 and the other piece's label were refused, 1/2 made
                // label 2 print, and 2/2 completed it.
                impresas.Add((int)Get(c, "_ultimoSecuencialImpreso"));
                Escanear(c, "QRlector", "QRlector_KeyDown", escaneos.Dequeue());
            };
            timer.Start();
            // The upper label scan opens the confirmation window modally; the timer feeds it the
            // queued scans until it closes.
            try { Escanear(f, "txtEtiquetaSup", "txtEtiquetaSup_KeyDown", sup); }
            finally { timer.Stop(); timer.Dispose(); }

            Assert.Empty(escaneos);
            Assert.Equal(new[] { 1, 1, 1, 2 }, impresas);
            var rows = MySqlRows("SELECT EtiquetaSup, EtiquetaInf, NombreOperador, TipoOperacion, Fecha FROM Recuperacion WHERE InfoQR = @p0", info);
            Assert.Single(rows.Rows);
            Assert.Equal(new object[] { sup, "INF-" + key, Program.nombre, "RECUPERACION", DateTime.Today }, rows.Rows[0].ItemArray);
            // Printing completes after the record is saved, so the queue folder is polled for up
            // to 15 seconds.
            Assert.True(Until(() => Pdfs("PRINTERSINGLE") >= antes + 2, 15000), "Las dos etiquetas no llegaron a PRINTERSINGLE");
        }

        // ---------------------------------------------------------------- LinePaint

        [Fact]
        public void LinePaint_el_lote_abierto_contado_y_cerrado_llega_a_MySQL()
        {
            Program.modo = "LinePaint";
            var f = Abrir(new MenuOperadorLineasPintura());
            // Opening a batch writes an ABIERTO row to MySQL and keeps its guid in the form.
            Click(f, "btnNuevoLote_Click");
            string lote = (string)Get(f, "_loteGuid");
            limpiar.Add(() => MySql("DELETE FROM LinePaintLote WHERE lote_guid = @p0", lote));
            Assert.Equal("ABIERTO", MySqlRows("SELECT estado FROM LinePaintLote WHERE lote_guid = @p0", lote).Rows[0][0]);

            // The empty scan is not counted, so four scans give 3 OK.
            foreach (string pieza in new[] { "P1", "P2", "", "P3" }) Escanear(f, "txtPieza", "txtPieza_KeyDown", pieza);
            Assert.Equal("OK: 3", ((Label)Get(f, "lblCantidad")).Text);

            // The close asks for confirmation; the operator answers Yes.
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                // The confirmation's Yes button is matched by its captions in English, Spanish and
                // with an access key.
                var si = Application.OpenForms.Cast<Form>().Where(x => x != f && x.Visible)
                    .SelectMany(x => x.Controls.OfType<Button>()).FirstOrDefault(b => b.Text == "Yes" || b.Text == "Sí" || b.Text == "&Yes");
                si?.PerformClick();
            };
            timer.Start();
            try { Click(f, "btnCerrarLote_Click"); }
            finally { timer.Stop(); timer.Dispose(); }

            var row = MySqlRows("SELECT estado, cantidad_ok, estacion FROM LinePaintLote WHERE lote_guid = @p0", lote).Rows[0];
            // The closed batch keeps its count of 3 and the station set in the constructor.
            Assert.Equal(new object[] { "CERRADO", 3, "31" }, row.ItemArray);
            Assert.Null(Get(f, "_loteGuid"));
            var cola = SqliteRows("SELECT estado_destino, sincronizado_en FROM LinePaintPendienteSync ORDER BY id");
            // Each state change also queued one local row, in order, and both carry a sync time
            // because they reached MySQL.
            Assert.Equal(new[] { "ABIERTO", "CERRADO" }, cola.Rows.Cast<DataRow>().Select(r => r[0].ToString()));
            Assert.All(cola.Rows.Cast<DataRow>(), r => Assert.NotEqual(DBNull.Value, r[1]));
        }

        [Fact]
        public void LinePaint_una_fila_que_falla_detiene_las_siguientes_hasta_subir_en_orden()
        {
            string lote = "MBT-" + key;
            limpiar.Add(() => MySql("DELETE FROM LinePaintLote WHERE lote_guid = @p0", lote));
            // The opening row's creado_en is not a date, so its upload fails; the closing row is
            // valid but comes after it.
            Sqlite(@"INSERT INTO LinePaintPendienteSync (lote_guid, estado_destino, cantidad_ok, motivo, creado_en) VALUES
                (@p0, 'ABIERTO', 0, 'Apertura de lote', 'sin fecha'), (@p0, 'CERRADO', 7, 'Cierre de lote', @p1)", lote, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            Program.modo = "LinePaint";
            var f = new MenuOperadorLineasPintura();
            // The form is never shown, so only its sync timer is stopped before disposal.
            limpiar.Add(() => { ((System.Windows.Forms.Timer)Get(f, "timerSync")).Stop(); f.Dispose(); });

            // The first row fails: its retry count becomes 1 and its error is stored. The second
            // row is not tried, so nothing reaches MySQL and both stay pending.
            Call(f, "SincronizarPendientes");
            var cola = SqliteRows("SELECT reintentos, ultimo_error, sincronizado_en FROM LinePaintPendienteSync ORDER BY id");
            Assert.Equal(1L, cola.Rows[0][0]);
            Assert.NotEqual(DBNull.Value, cola.Rows[0][1]);
            Assert.Equal(new object[] { 0L, DBNull.Value, DBNull.Value }, cola.Rows[1].ItemArray);
            Assert.Empty(MySqlRows("SELECT 1 FROM LinePaintLote WHERE lote_guid = @p0", lote).Rows);
            Assert.Equal("Pendientes de sincronizar: 2", ((Label)Get(f, "lblPendientes")).Text);

            // Giving the opening row a valid time five minutes ago lets both rows upload in order,
            // leaving the batch CERRADO with 7.
            Sqlite("UPDATE LinePaintPendienteSync SET creado_en = @p0 WHERE estado_destino = 'ABIERTO'", DateTime.Now.AddMinutes(-5).ToString("yyyy-MM-dd HH:mm:ss"));
            Call(f, "SincronizarPendientes");
            Assert.Equal(new object[] { "CERRADO", 7 }, MySqlRows("SELECT estado, cantidad_ok FROM LinePaintLote WHERE lote_guid = @p0", lote).Rows[0].ItemArray);
            Assert.Equal("Pendientes de sincronizar: 0", ((Label)Get(f, "lblPendientes")).Text);
        }
    }
}
