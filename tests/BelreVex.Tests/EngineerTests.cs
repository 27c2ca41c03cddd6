/*
 * Runs the engineer's WinForms screens the way a user would, checking their effects on MariaDB, on
 * a temporary SQLite file and on exported files. Dialogos answers the message boxes, password
 * prompts and file dialogs those screens open while a test runs. EngineerTests points
 * Program.dbPath at a fresh SQLite file in its constructor, before any event-log call, and puts
 * the old values back in Dispose. Each test tags the MariaDB rows it inserts with a random key and
 * deletes them in a finally block. Private fields and handlers of the forms are reached through
 * reflection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BelreVex.Ingeniero;
using BelreVex.Services;
using MySql.Data.MySqlClient;
using Xunit;

namespace BelreVex.Tests
{
    /// <summary>
    /// Answers the modal windows a form opens while a test drives it (message boxes, the themed
    /// confirm and password dialogs, FrmPassword, the file dialogs), the way a user would: a
    /// WinForms timer runs inside the modal loop, notes each window's text and hands the window to
    /// the test's answer (by default it is accepted).
    /// </summary>
    internal sealed class Dialogos : IDisposable
    {
        /// <summary>
        /// A WinForms timer ticks on the UI thread, so it keeps firing inside the message loop of a
        /// modal dialog or message box. This lets the helper answer a window while the call that
        /// opened it is still blocked.
        /// </summary>
        private readonly Timer timer = new Timer { Interval = 100 };
        /// <summary>
        /// Windows already handled. Because of this, each window gets at most one answer, even if
        /// it stays open after that answer.
        /// </summary>
        private readonly HashSet<Form> atendidos = new HashSet<Form>();
        /// <summary>
        /// One entry per window answered, as "TypeName: text". A failed answer adds a "SIN
        /// RESPUESTA: " entry as well. Tests search this list for the messages they expect.
        /// </summary>
        public readonly List<string> Vistos = new List<string>();

        /// <summary>
        /// Takes the window and its text. When the argument is null, every window is accepted
        /// through Aceptar.
        /// </summary>
        public Dialogos(Action<Form, string> respuesta = null)
        {
            // The tick looks for the last open form that is both modal and visible. A form it has
            // not seen before is recorded and answered.
            timer.Tick += (s, e) =>
            {
                // Only the topmost modal window can be answered (a window is shown once its Load,
                // which may open a message box of its own, is over).
                Form f = Application.OpenForms.Cast<Form>().LastOrDefault(g => g.Modal && g.Visible);
                // HashSet.Add returns false for a form already answered, so later ticks skip it.
                if (f != null && atendidos.Add(f))
                {
                    string texto = Texto(f);
                    Vistos.Add(f.GetType().Name + ": " + texto);
                    // If the answer throws, the message is recorded and the window is closed, so
                    // the test is not left blocked in the modal loop. One case is Boton finding no
                    // "Aceptar" button.
                    try { (respuesta ?? ((g, t) => Aceptar(g)))(f, texto); }
                    catch (Exception ex) { Vistos.Add("SIN RESPUESTA: " + ex.Message); f.Close(); }
                }
            };
            timer.Start();
        }

        /// <summary>
        /// A form whose runtime type has a private msgbox_text field is treated as a message box.
        /// </summary>
        public static bool EsMensaje(Form f) => f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance) != null;

        /// <summary>
        /// For a message box, the text is the msgbox_text field. For any other form, it is every
        /// Label's text in control-tree order, joined with " | ".
        /// </summary>
        public static string Texto(Form f)
        {
            FieldInfo msg = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            if (msg != null) return Convert.ToString(msg.GetValue(f));
            return string.Join(" | ", Todos(f).OfType<Label>().Select(l => l.Text));
        }

        /// <summary>
        /// Walks all descendant controls depth first, each parent before its children. The walk
        /// uses recursion, so nested panels and group boxes are included.
        /// </summary>
        private static IEnumerable<Control> Todos(Control c) => c.Controls.Cast<Control>().SelectMany(h => new[] { h }.Concat(Todos(h)));

        /// <summary>OK / Yes / the accept button.</summary>
        public static void Aceptar(Form f)
        {
            // A message box is answered by setting DialogResult, which ends its modal loop. YesNo
            // and YesNoCancel boxes get Yes; all others get OK.
            FieldInfo botones = f.GetType().GetField("msgbox_buttons", BindingFlags.NonPublic | BindingFlags.Instance);
            if (botones != null)
            {
                var b = (MessageBoxButtons)botones.GetValue(f);
                f.DialogResult = b == MessageBoxButtons.YesNo || b == MessageBoxButtons.YesNoCancel ? DialogResult.Yes : DialogResult.OK;
            }
            else if (f.AcceptButton is Button aceptar) aceptar.PerformClick();
            else Boton(f, "Aceptar").PerformClick();
        }

        /// <summary>Types into the window's text box and accepts (password prompts).</summary>
        public static void Escribir(Form f, string texto)
        {
            // Uses the first TextBox in depth-first order. First throws when the window has no
            // text box, and the timer handler catches that.
            Todos(f).OfType<TextBox>().First().Text = texto;
            Aceptar(f);
        }

        /// <summary>Types a path into an open/save dialog and presses its Open/Save button.</summary>
        public static void ElegirArchivo(Form f, string ruta)
        {
            // The file-name box of an open/save dialog is its editable combo (DropDown style). The
            // button is matched with or without the '&' mnemonic.
            Todos(f).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = ruta;
            Todos(f).OfType<Button>().First(b => b.Text == "Save" || b.Text == "Open" || b.Text == "&Save" || b.Text == "&Open").PerformClick();
        }

        /// <summary>
        /// Looks for an exact match on the button's text. First throws if no button has that text.
        /// </summary>
        public static Button Boton(Control c, string texto) => Todos(c).OfType<Button>().First(b => b.Text == texto);

        /// <summary>
        /// Stops the timer, so no window opened after the test section is answered.
        /// </summary>
        public void Dispose() => timer.Dispose();
    }

    // Reportes, Defectos, Estadisticas, DOCUMENTACION, Logs del sistema, GESTOR
    // PROCESADA and MenuIngeniero's Modo, as an engineer runs them, against MariaDB and a temporary
    // respaldo.db (its event log and Procesada table).
    public class EngineerTests : IDisposable
    {
        /// <summary>
        /// A new file for each test instance: xUnit builds a new class instance for each test, so
        /// every test starts with an empty event log and an empty Procesada table.
        /// </summary>
        private readonly string dbPath = Path.Combine(Path.GetTempPath(), "eng-tests-" + Guid.NewGuid().ToString("N") + ".db");
        /// <summary>
        /// Program.dbPath and Program.modo are static and shared with the code under test. They are
        /// saved here so Dispose can put them back.
        /// </summary>
        private readonly string oldDbPath = Program.dbPath;
        private readonly string oldModo = Program.modo;
        private readonly string oldDir = Environment.CurrentDirectory;
        /// <summary>
        /// Eight uppercase hex characters. They are added to the names of the rows, parts, lines
        /// and files a test creates, so runs do not collide in the shared MariaDB. The same key
        /// lets cleanup delete only this test's data.
        /// </summary>
        private readonly string clave = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();

        public EngineerTests()
        {
            // Must happen before EnsureSchemaAndRetention, which creates the SystemEventLog table
            // in the file Program.dbPath names.
            Program.dbPath = dbPath;
            Program.modo = "GP12";
            SystemEventLogService.EnsureSchemaAndRetention();
            // Procesada as Program.Main creates it.
            Sqlite(@"CREATE TABLE Procesada (Id INTEGER PRIMARY KEY AUTOINCREMENT, IdInsertado INTEGER NOT NULL, NumParte TEXT NOT NULL,
  Fecha TEXT NOT NULL, Hora TEXT NOT NULL, WorkOrder TEXT, NoLugarEnCaja INTEGER NOT NULL, Area TEXT NOT NULL, Estacion TEXT NOT NULL, Parametro TEXT)");
        }

        /// <summary>
        /// The order of the steps matters. The current directory is restored before the report
        /// folder is deleted. Pooled SQLite connections are cleared so no handle keeps the temp
        /// file open when File.Delete runs. A delete failure is ignored.
        /// </summary>
        public void Dispose()
        {
            Environment.CurrentDirectory = oldDir;
            Program.dbPath = oldDbPath;
            Program.modo = oldModo;
            SQLiteConnection.ClearAllPools();
            try { File.Delete(dbPath); } catch { }
            string reportes = Path.Combine(Path.GetTempPath(), "eng-rep-" + clave);
            if (Directory.Exists(reportes)) Directory.Delete(reportes, true);
        }

        /// <summary>
        /// ExecuteScalar returns the first column of the first row, or null when the statement
        /// returns no rows. The same helper therefore serves INSERTs and SELECTs. SQLite returns
        /// integer results, such as COUNT(*), as long.
        /// </summary>
        private object Sqlite(string sql, params (string, object)[] ps)
        {
            using (var c = new SQLiteConnection("Data Source=" + dbPath + ";Version=3;"))
            using (var cmd = new SQLiteCommand(sql, c))
            {
                c.Open();
                foreach (var p in ps) cmd.Parameters.AddWithValue(p.Item1, p.Item2);
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Opens a new connection from Conexion.ObtenerConexion for each statement, so every call
        /// commits on its own.
        /// </summary>
        private static object MySql(string sql, params (string, object)[] ps)
        {
            using (MySqlConnection c = Conexion.ObtenerConexion())
            using (var cmd = new MySqlCommand(sql, c))
            {
                c.Open();
                foreach (var p in ps) cmd.Parameters.AddWithValue(p.Item1, p.Item2);
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Reads a private instance field declared on the object's runtime type. A misspelled name
        /// makes GetField return null, and the chained GetValue call then throws
        /// NullReferenceException.
        /// </summary>
        private static T Campo<T>(object o, string nombre) =>
            (T)o.GetType().GetField(nombre, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        /// <summary>
        /// Invokes a private instance method, such as a click handler, without showing or clicking
        /// anything. Exceptions come back wrapped in TargetInvocationException.
        /// </summary>
        private static object Llamar(object o, string metodo, params object[] args) =>
            o.GetType().GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);

        /// <summary>
        /// By default, 20 rounds of DoEvents with a 10 ms sleep, about 200 ms. This lets Load and
        /// Shown handlers, data binding and selection-change events run after Show or a change of
        /// current cell.
        /// </summary>
        private static void Pump(int veces = 20)
        {
            for (int i = 0; i < veces; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(10); }
        }

        /// <summary>The rows of a CSV file (quoted fields may hold commas and doubled quotes).</summary>
        private static List<string[]> Csv(string ruta)
        {
            // Parses one line at a time, so a quoted field cannot span lines. Example:
            // a,"b,""c""",d gives a, then b,"c", then d.
            var filas = new List<string[]>();
            foreach (string linea in File.ReadAllLines(ruta))
            {
                var campos = new List<string>();
                var campo = new System.Text.StringBuilder();
                bool comillas = false;
                for (int i = 0; i < linea.Length; i++)
                {
                    char c = linea[i];
                    // Inside quotes, two quotes in a row stand for one literal quote, and i++
                    // skips the second one. Any other quote switches quoted mode on or off and is
                    // not stored.
                    if (comillas && c == '"' && i + 1 < linea.Length && linea[i + 1] == '"') { campo.Append('"'); i++; }
                    else if (c == '"') comillas = !comillas;
                    else if (c == ',' && !comillas) { campos.Add(campo.ToString()); campo.Clear(); }
                    else campo.Append(c);
                }
                // The last field has no trailing comma, so it is added after the loop. An empty
                // line therefore yields one empty field.
                campos.Add(campo.ToString());
                filas.Add(campos.ToArray());
            }
            return filas;
        }

        // ---- Estadisticas (Reporte_esta) ----

        /// <summary>Reporte rows of one paint line (and their defects) on the given day/hour.</summary>
        private void PiezaPintada(string linea, string pieza, DateTime cuando, int ok, int ng, params (string, int)[] defectos)
        {
            // A random id for this report, so the Reporte_Defecto rows inserted below can point to
            // it.
            int id = Math.Abs(Guid.NewGuid().GetHashCode());
            // Fecha and Hora come from the cuando argument, so the hour picks the shift the row
            // belongs to. The QR code carries clave, and Linea identifies the rows that
            // BorrarPiezas removes.
            MySql(@"INSERT INTO Reporte (CodigoQR, Fecha, Hora, NoLugarEnCaja, Area, Linea, CodPieza, FechaPintado, NombrePintor, OK, NG, reporte_id)
VALUES (@qr, @f, @h, 0, 'PINTURA', @l, @p, '2020-03-01', 'PINTOR PRUEBA', @ok, @ng, @id)",
                ("@qr", "T-EST-" + clave), ("@f", cuando.ToString("yyyy-MM-dd")), ("@h", cuando.ToString("HH:mm:ss")),
                ("@l", linea), ("@p", pieza), ("@ok", ok), ("@ng", ng), ("@id", id));
            foreach (var d in defectos)
                MySql("INSERT INTO Reporte_Defecto (reporte_id, TipoDefecto, CantidadDefecto) VALUES (@id, @t, @c)", ("@id", id), ("@t", d.Item1), ("@c", d.Item2));
        }

        private void BorrarPiezas(string linea)
        {
            // Defects are deleted first. They are found only by joining to their Reporte row, and
            // that join would match nothing once the Reporte rows were gone.
            MySql("DELETE rd FROM Reporte_Defecto rd JOIN Reporte r ON r.reporte_id = rd.reporte_id WHERE r.Linea = @l", ("@l", linea));
            MySql("DELETE FROM Reporte WHERE Linea = @l", ("@l", linea));
            MySql("DELETE FROM Lineas WHERE Linea = @l", ("@l", linea));
        }

        /// <summary>Opens Estadisticas with the given choices and presses "Generar reporte".</summary>
        private List<string> GenerarReporte(string linea, DateTime dia, string turno, string correo = "ingenieria@planta.mx", string periodo = "1 Día")
        {
            // The form is never shown. Its controls are set through reflection, and its generate
            // handler is called directly. Any message box the handler opens is answered by
            // Dialogos on the same thread.
            using (var form = new Reporte_esta())
            using (var dialogos = new Dialogos())
            {
                Campo<DateTimePicker>(form, "dateTimePickerInicio").Value = dia;
                Campo<ComboBox>(form, "comboBoxPeriodo").SelectedItem = periodo;
                Campo<ComboBox>(form, "comboBoxTurno").SelectedItem = turno;
                Campo<ComboBox>(form, "comboBoxLinea").SelectedItem = linea;
                Campo<TextBox>(form, "txtCorreo").Text = correo;
                Llamar(form, "btnGenerarGrafico_Click", form, EventArgs.Empty);
                // Returns the windows seen during the call. The list stays usable after dialogos
                // is disposed.
                return dialogos.Vistos;
            }
        }

        private string Carpeta()
        {
            // A separate folder for each test, named from clave. It becomes the current directory,
            // and Dispose deletes it.
            string dir = Path.Combine(Path.GetTempPath(), "eng-rep-" + clave);
            Directory.CreateDirectory(dir);
            Environment.CurrentDirectory = dir;
            return dir;
        }

        /// <summary>
        /// Example: turno "1erTurno", periodo "1 Día", line T-LIN-ABCD1234, day 2020-03-10 gives
        /// C:\Reportes\Reporte_1erTurno_1 Día_T-LIN-ABCD1234_20200310.xlsx.
        /// </summary>
        private static string Archivo(string turno, string linea, DateTime dia, string periodo = "1 Día") =>
            Path.Combine(@"C:\Reportes", $"Reporte_{turno}_{periodo}_{linea}_{dia:yyyyMMdd}.xlsx");

        [Fact]
        public void EstadisticasExportsTheShiftOfOneLineWithItsFigures()
        {
            string linea = "T-LIN-" + clave;
            DateTime dia = new DateTime(2020, 3, 10);
            MySql("INSERT INTO Lineas (Linea) VALUES (@l)", ("@l", linea));
            // The 08:00 row and the 14:30 row both fall in the 1st shift (7:00 to 15:00). PZA-A
            // therefore adds up to 45+5 = 50 OK and 5+0 = 5 NG.
            PiezaPintada(linea, "PZA-A", dia.AddHours(8), 45, 5, ("RAYA", 3), ("GOTA", 2));
            PiezaPintada(linea, "PZA-A", dia.AddHours(14.5), 5, 0);
            PiezaPintada(linea, "PZA-B", dia.AddHours(16), 10, 10, ("RAYA", 10));   // 2nd shift: not in the 1st
            try
            {
                Directory.CreateDirectory(Path.Combine(Carpeta(), @"C:\Reportes"));
                var vistos = GenerarReporte(linea, dia, "1er Turno (7:00AM A 3:00PM)");

                string archivo = Archivo("1erTurno", linea, dia);
                Assert.Contains(vistos, v => v.Contains("Exportación a Excel completada en: " + archivo));
                // The exported .xlsx file is read here as comma-separated text.
                var filas = Csv(archivo);
                string[] a = filas.Single(f => f[0] == "PZA-A");
                // The columns after the part are OK, NG, total, OK% and NG%. Example: 50+5 = 55,
                // 50/55 = 90.909% and 5/55 = 9.090%, shown as 90.91% and 9.09%.
                Assert.Equal(new[] { "50", "5", "55", "90.91%", "9.09%" }, a.Skip(1).Take(5));
                // The defects of a part are joined with ", " in an order the test does not fix.
                // Sorting both lists descending makes the comparison independent of that order.
                Assert.Equal(new[] { "RAYA: 3", "GOTA: 2" }, a[6].Split(new[] { ", " }, StringSplitOptions.None).OrderByDescending(d => d));
                Assert.Equal(linea, a[7]);
                Assert.DoesNotContain(filas, f => f[0] == "PZA-B");
                // The totals row covers only rows inside the shift, so the 16:00 PZA-B row (10 OK,
                // 10 NG) is not counted.
                Assert.Equal(new[] { "Totales", "50", "5", "55" }, filas.Single(f => f[0] == "Totales").Take(4));
                // The defect list per type (G/H beside the per-line summary).
                Assert.Contains(filas, f => f[6] == "RAYA" && f[7] == "3");
                // The same defect counts appear again in the per-type list, with the type in
                // column G and the count in column H.
                Assert.Contains(filas, f => f[6] == "GOTA" && f[7] == "2");
            }
            finally { BorrarPiezas(linea); }
        }

        [Fact]
        public void NightShiftReportRunsPastMidnightAndIsFollowedByTheWholeDay()
        {
            string linea = "T-LIN-" + clave;
            DateTime dia = new DateTime(2020, 3, 11);
            MySql("INSERT INTO Lineas (Linea) VALUES (@l)", ("@l", linea));
            // The 3rd shift runs from 22:30 to 07:00 the next day. Both PZA-N rows (23:00 on the
            // 11th and 06:00 on the 12th) fall in it: 8+10 = 18 OK, 2 NG, 20 in all.
            PiezaPintada(linea, "PZA-N", dia.AddHours(23), 8, 2, ("GOTA", 2));
            PiezaPintada(linea, "PZA-N", dia.AddDays(1).AddHours(6), 10, 0);
            PiezaPintada(linea, "PZA-D", dia.AddHours(10), 20, 0);
            // 08:00 on the 12th is after the night shift ends, so it belongs to the next
            // production day and appears in neither file.
            PiezaPintada(linea, "PZA-X", dia.AddDays(1).AddHours(8), 7, 0);      // next production day
            try
            {
                Directory.CreateDirectory(Path.Combine(Carpeta(), @"C:\Reportes"));
                GenerarReporte(linea, dia, "3er Turno (10:30PM A 7:00AM Del siguiente dia)");

                var noche = Csv(Archivo("3erTurno", linea, dia));
                Assert.Equal(new[] { "PZA-N", "18", "2", "20" }, noche.Single(f => f[0] == "PZA-N").Take(4));
                Assert.DoesNotContain(noche, f => f[0] == "PZA-D" || f[0] == "PZA-X");

                // Generating the night shift also writes a whole-day file for the same line and
                // date. That file holds the 10:00 PZA-D and the night PZA-N, but not PZA-X.
                var todoElDia = Csv(Archivo("TodosLosTurnos", linea, dia));
                Assert.Equal(new[] { "PZA-D", "PZA-N" }, todoElDia.Select(f => f[0]).Where(c => c.StartsWith("PZA-")).OrderBy(c => c));
            }
            finally { BorrarPiezas(linea); }
        }

        [Fact]
        public void WeeklyNightShiftReportLeavesOutTheDayShiftsOfTheMiddleDays()
        {
            string linea = "T-LIN-" + clave;
            DateTime dia = new DateTime(2020, 3, 16);
            MySql("INSERT INTO Lineas (Linea) VALUES (@l)", ("@l", linea));
            // 02:00 on the 18th falls in the night shift that started at 22:30 on the 17th: 9 OK +
            // 1 NG = 10.
            PiezaPintada(linea, "PZA-N", dia.AddDays(2).AddHours(2), 9, 1);     // night of the 17th
            // 10:00 on the 19th falls inside the seven days but in a day shift, so the night-shift
            // report leaves it out.
            PiezaPintada(linea, "PZA-D", dia.AddDays(3).AddHours(10), 20, 0);   // 1st shift of the 19th
            try
            {
                Directory.CreateDirectory(Path.Combine(Carpeta(), @"C:\Reportes"));
                GenerarReporte(linea, dia, "3er Turno (10:30PM A 7:00AM Del siguiente dia)", periodo: "7 Días");

                var noche = Csv(Archivo("3erTurno", linea, dia, "7 Días"));
                Assert.Equal(new[] { "PZA-N", "9", "1", "10" }, noche.Single(f => f[0] == "PZA-N").Take(4));
                Assert.DoesNotContain(noche, f => f[0] == "PZA-D");
            }
            finally { BorrarPiezas(linea); }
        }

        [Theory]
        [InlineData("ingenieria@planta.mx", false, "Error: ")]                  // no C:\Reportes folder
        [InlineData("ingenieria.planta.mx", true, "ingrese un correo válido")]  // address without '@'
        public void ExportThatFailsOrIsRefusedReportsItAndWritesNothing(string correo, bool conCarpeta, string mensaje)
        {
            // Both cases insert one valid row on the 12th, so neither refusal nor failure is
            // caused by missing data.
            string linea = "T-LIN-" + clave;
            DateTime dia = new DateTime(2020, 3, 12);
            MySql("INSERT INTO Lineas (Linea) VALUES (@l)", ("@l", linea));
            PiezaPintada(linea, "PZA-A", dia.AddHours(9), 1, 0);
            try
            {
                string dir = Carpeta();
                if (conCarpeta) Directory.CreateDirectory(Path.Combine(dir, @"C:\Reportes"));
                var vistos = GenerarReporte(linea, dia, "TODOS LOS TURNOS", correo);

                // One message, the error or the refusal, and no file.
                Assert.Contains(mensaje, Assert.Single(vistos));
                // Searches the test folder and all its subfolders, so a report written anywhere
                // below it would fail the check.
                Assert.Empty(Directory.GetFiles(dir, "*", SearchOption.AllDirectories));
            }
            finally { BorrarPiezas(linea); }
        }

        // ---- Reportes, Defectos, DOCUMENTACION ----

        [Fact]
        public void ReportesListsThePaintReportAndFiltersItByText()
        {
            // Tagged with clave, so the text filter below matches only this test's row.
            string pieza = "T-RPT-" + clave;
            MySql("INSERT INTO ReportePaint (CodPieza, Fecha, Hora, NG, OK, Linea, Total) VALUES (@p, '2020-03-10', '08:00:00', 1, 9, 'Linea 1', 10)", ("@p", pieza));
            try
            {
                using (var form = new Reporte())
                {
                    // The filter is typed in lower case while the part number is stored in upper
                    // case, so the expected match is case-insensitive.
                    Campo<TextBox>(form, "txtBuscar").Text = pieza.ToLowerInvariant();
                    // Read after the filter is typed: the DataView behind the grid already holds
                    // only the filtered rows, and the label shows their count.
                    var vista = (DataView)Campo<DataGridView>(form, "dgvReporte").DataSource;
                    Assert.Equal(1, vista.Count);
                    Assert.Equal(9, Convert.ToInt32(vista[0]["OK"]));
                    Assert.Equal("Registros: 1", Campo<Label>(form, "lblTotal").Text);
                }
            }
            finally { MySql("DELETE FROM ReportePaint WHERE CodPieza = @p", ("@p", pieza)); }
        }

        [Fact]
        public void DefectosAddsRenamesRefusesADuplicateAndDeletes()
        {
            string nombre = "T-DEF-" + clave, nuevo = "T-DEF2-" + clave;
            // Counts in the database itself, not in the grid, so each step is checked against what
            // was really stored.
            Func<string, long> cuenta = n => Convert.ToInt64(MySql("SELECT COUNT(*) FROM DefectoPaint WHERE NombreDefecto = @n", ("@n", n)));
            try
            {
                using (var form = new Defectos())
                using (var dialogos = new Dialogos())
                {
                    // Shown and pumped so the form's Load runs and fills the grid before any
                    // button is pressed.
                    form.Show();
                    Pump();
                    var txt = Campo<TextBox>(form, "txtNombre");
                    var grid = Campo<DataGridView>(form, "dgvDefectos");

                    txt.Text = nombre;
                    Dialogos.Boton(form, "Agregar").PerformClick();
                    // One row after the first add. The same name typed again, just below, must
                    // give a message and still a count of 1.
                    Assert.Equal(1, cuenta(nombre));
                    // After the reload the text box shows the row the grid has selected.
                    string mostrado = txt.Text;
                    // After the add, the grid is reloaded. The text box then holds the name of
                    // whichever row the grid selected, not necessarily the name typed.
                    Assert.Equal(Convert.ToString(grid.CurrentRow.Cells["NombreDefecto"].Value), mostrado);
                    txt.Text = nombre;
                    Dialogos.Boton(form, "Agregar").PerformClick();
                    Assert.Contains(dialogos.Vistos, v => v.Contains("El defecto ya existe."));
                    Assert.Equal(1, cuenta(nombre));

                    // Making the row current and pumping lets the selection handler copy its name
                    // into the text box. Modificar uses that name to know which row to rename.
                    grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().First(r => Convert.ToString(r.Cells["NombreDefecto"].Value) == nombre).Cells[0];
                    Pump();
                    Assert.Equal(nombre, txt.Text);
                    txt.Text = nuevo;
                    Dialogos.Boton(form, "Modificar").PerformClick();
                    Assert.Equal(0, cuenta(nombre));
                    Assert.Equal(1, cuenta(nuevo));

                    grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().First(r => Convert.ToString(r.Cells["NombreDefecto"].Value) == nuevo).Cells[0];
                    Pump();
                    // Any confirmation the delete asks for is accepted by the default Dialogos
                    // answer.
                    Dialogos.Boton(form, "Eliminar").PerformClick();
                    Assert.Equal(0, cuenta(nuevo));
                    form.Close();
                }
            }
            finally { MySql("DELETE FROM DefectoPaint WHERE NombreDefecto IN (@a, @b)", ("@a", nombre), ("@b", nuevo)); }
        }

        [Fact]
        public void DocumentacionAttachesAPdfToTheChosenDocumentOfAPart()
        {
            string numpart = "T-DOC-" + clave;
            string pdf = Path.Combine(Path.GetTempPath(), "eng-doc-" + clave + ".pdf");
            // A tiny file with only a PDF header and end marker. The test compares the stored
            // bytes with this file's bytes.
            File.WriteAllText(pdf, "%PDF-1.4\n%%EOF\n");
            MySql("INSERT INTO ModeloPaint (NombreModelo, numpart) VALUES (@n, @n)", ("@n", numpart));
            try
            {
                using (var form = new ModeloDocument())
                using (var dialogos = new Dialogos((f, t) => { if (Dialogos.EsMensaje(f)) Dialogos.Aceptar(f); else Dialogos.ElegirArchivo(f, pdf); }))
                {
                    form.Show();
                    Pump();
                    var grid = Campo<DataGridView>(form, "dgvDocumentos");
                    Func<DataGridViewRow> fila = () => grid.Rows.Cast<DataGridViewRow>().First(r => Convert.ToString(r.Cells["numpart"].Value) == numpart);
                    // The grid shows "SI" or "NO" for each document column, telling whether that
                    // document is stored for the part.
                    Assert.Equal("NO", fila().Cells["hoi"].Value);
                    grid.CurrentCell = fila().Cells[0];
                    Campo<ComboBox>(form, "comboBoxDocumento").SelectedItem = "hoi";
                    Dialogos.Boton(form, "Cargar PDF").PerformClick();

                    Assert.Contains(dialogos.Vistos, v => v.Contains("Documento guardado."));
                    Assert.Equal("SI", fila().Cells["hoi"].Value);
                    // Only the document chosen in the combo is filled; the other document columns
                    // stay "NO".
                    Assert.Equal("NO", fila().Cells["TRES_Z"].Value);
                    // The PDF's bytes must be stored unchanged in the column named after the
                    // chosen document.
                    Assert.Equal(File.ReadAllBytes(pdf), (byte[])MySql("SELECT hoi FROM ModeloPaint WHERE numpart = @n", ("@n", numpart)));
                    form.Close();
                }
            }
            finally
            {
                MySql("DELETE FROM ModeloPaint WHERE numpart = @n", ("@n", numpart));
                File.Delete(pdf);
            }
        }

        // ---- Logs del sistema ----

        [Fact]
        public void LogViewerFiltersTheEventLogAndExportsItAsCsv()
        {
            string paso = "PASO_" + clave;
            // Two events share the same Paso, made unique by clave. The third has a different Paso
            // and must be filtered out.
            SystemEventLogService.Info("PRUEBA", "EngineerTests", paso, "evento uno", workOrder: "WO-" + clave);
            SystemEventLogService.Error("PRUEBA", "EngineerTests", paso, "evento, con \"comillas\"", new InvalidOperationException("fallo"));
            SystemEventLogService.Info("PRUEBA", "EngineerTests", "OTRO_PASO", "no entra");
            string csv = Path.Combine(Path.GetTempPath(), "eng-log-" + clave + ".csv");
            try
            {
                using (var viewer = new SystemEventLogViewer())
                using (new Dialogos((f, t) => Dialogos.ElegirArchivo(f, csv)))
                {
                    viewer.Show();
                    Pump();
                    // The end of the range is set a minute ahead, so events written moments ago
                    // fall inside it.
                    Campo<DateTimePicker>(viewer, "_to").Value = DateTime.Now.AddMinutes(1);
                    Campo<TextBox>(viewer, "_step").Text = paso;
                    Dialogos.Boton(viewer, "Actualizar").PerformClick();
                    // The two events whose Paso matches. _rows holds what the grid shows after
                    // Actualizar.
                    Assert.Equal(2, Campo<List<SystemEventLogEntry>>(viewer, "_rows").Count);

                    // The save dialog that opens is given the csv path by the Dialogos answer.
                    Dialogos.Boton(viewer, "Exportar CSV").PerformClick();
                    viewer.Close();
                }
                string[] lineas = File.ReadAllLines(csv);
                // A byte-order mark is trimmed before checking the header, so the check passes
                // whether or not one is written.
                Assert.StartsWith("Id,FechaHora,Nivel,Categoria,Formulario,Paso,Mensaje", lineas[0].TrimStart('\uFEFF'));
                // The header plus the two filtered rows; the OTRO_PASO event is not exported.
                Assert.Equal(3, lineas.Length);
                // Newest first, so the error is the first data row. Fields are quoted, and quotes
                // inside a field are doubled.
                Assert.Contains("\"ERROR\",\"PRUEBA\",\"EngineerTests\",\"" + paso + "\",\"evento, con \"\"comillas\"\"\"", lineas[1]);
                Assert.Contains("System.InvalidOperationException", lineas[1]);
                Assert.Contains("\"WO-" + clave + "\"", lineas[2]);
            }
            finally { File.Delete(csv); }
        }

        [Theory]
        [InlineData("ERROR", null, null, null, null, "b")]
        [InlineData(null, "CAT_B", null, null, null, "b")]
        [InlineData(null, null, " FORM_A ", null, null, "c a")]
        [InlineData(null, null, null, "PASO_C", null, "c")]
        [InlineData(null, null, null, null, "np-77", "c")]        // search: part number, any ASCII case
        [InlineData(null, null, null, null, "WO-A", "a")]         // search: work order
        [InlineData("INFO", "CAT_A", null, null, "mensaje", "c a")]
        public void EventLogQueryAppliesEachFilter(string nivel, string categoria, string formulario, string paso, string buscar, string esperados)
        {
            // Keys are the ids the log calls return, mapped to short names. Events are written in
            // the order a, b, c, so newest first is c, b, a.
            var ids = new Dictionary<long, string>
            {
                [SystemEventLogService.Info("CAT_A", "FORM_A", "PASO_A", "mensaje a", workOrder: "WO-A")] = "a",
                [SystemEventLogService.Error("CAT_B", "FORM_B", "PASO_B", "mensaje b", null)] = "b",
                [SystemEventLogService.Info("CAT_A", "FORM_A", "PASO_C", "mensaje c", numeroParte: "NP-77")] = "c",
            };
            // Each test has its own empty log file, so the query sees only these three events.
            var filas = SystemEventLogService.Query(DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1), nivel, categoria, formulario, paso, buscar);
            // Newest first.
            Assert.Equal(esperados.Split(' '), filas.Select(f => ids[f.Id]));
        }

        [Fact]
        public void EventLogStartUpDeletesEventsOlderThanNinetyDays()
        {
            // The two rows lie just outside and just inside the 90-day limit. They are inserted
            // with plain SQL, so their dates can be in the past.
            foreach (int dias in new[] { 91, 89 })
                Sqlite("INSERT INTO SystemEventLog (FechaHora, Nivel, Paso) VALUES (@f, 'INFO', @p)",
                    ("@f", DateTime.Now.AddDays(-dias).ToString("yyyy-MM-ddTHH:mm:ss.fff")), ("@p", "DIAS_" + dias));

            // Running the start-up step a second time applies the retention to rows already in the
            // table.
            SystemEventLogService.EnsureSchemaAndRetention();

            var quedan = SystemEventLogService.Query(DateTime.Now.AddDays(-100), DateTime.Now, null, null, null, null, null).Select(e => e.Paso);
            Assert.Contains("DIAS_89", quedan);
            Assert.DoesNotContain("DIAS_91", quedan);
        }

        [Fact]
        public void EventLogWriteThatCannotReachTheDatabaseGoesToTheFallbackFile()
        {
            // The file events go to when the database cannot be written, under the user's local
            // application data.
            string fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Contoso", "BelreVex", "Logs", "system-events-fallback.log");
            // A file in a folder that does not exist, so the SQLite connection cannot open.
            // Dispose restores the original path afterwards.
            Program.dbPath = Path.Combine(Path.GetTempPath(), "no-existe-" + clave, "respaldo.db");

            // -1 takes the place of an event id, meaning the event went to the fallback file.
            Assert.Equal(-1, SystemEventLogService.Info("PRUEBA", "EngineerTests", "FALLBACK_" + clave, "sin base"));
            Assert.Contains("[FALLBACK_" + clave + "] sin base", File.ReadAllText(fallback));
        }

        // ---- GESTOR PROCESADA ----

        private long Procesada(string numParte, int idInsertado) =>
            Convert.ToInt64(Sqlite(@"INSERT INTO Procesada (IdInsertado, NumParte, Fecha, Hora, WorkOrder, NoLugarEnCaja, Area, Estacion, Parametro)
VALUES (@i, @n, '2020-03-10', '09:00:00', 'WO-1', 1, 'PINTURA', 'EST1', 'P1'); SELECT last_insert_rowid();", ("@i", idInsertado), ("@n", numParte)));

        /// <summary>
        /// Reads back the audit events the Procesada manager writes for one Paso in the last
        /// minute, and returns their messages.
        /// </summary>
        private List<string> Auditoria(string paso) =>
            SystemEventLogService.Query(DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1), null, "SQLITE_AUDIT", "ProcesadaSqliteManager", paso, null)
                .Select(e => e.Mensaje).ToList();

        /// <summary>
        /// Edits are made on the manager's private DataTable, as the grid would make them. Single
        /// throws if the Id is missing.
        /// </summary>
        private static DataRow Fila(ProcesadaSqliteManager m, long id) =>
            Campo<DataTable>(m, "table").Rows.Cast<DataRow>().Single(r => Convert.ToInt64(r["Id"]) == id);

        [Fact]
        public void ProcesadaManagerEditsAndDeletesRowsAndAuditsBoth()
        {
            long uno = Procesada("NP-1", 101), dos = Procesada("NP-1", 102);
            using (var manager = new ProcesadaSqliteManager())
            using (new Dialogos())
            {
                manager.Show();
                Pump();
                // Only row uno is changed, so the audit message counts 1 modified row.
                Fila(manager, uno)["Parametro"] = "P9";
                Llamar(manager, "SaveChanges");
                Assert.Equal("P9", Sqlite("SELECT Parametro FROM Procesada WHERE Id = @i", ("@i", uno)));
                Assert.Equal(new[] { "Registros Procesada modificados: 1" }, Auditoria("ROWS_UPDATED"));

                var grid = manager.Controls.OfType<DataGridView>().Single();
                grid.ClearSelection();
                // Only row dos is selected before DeleteSelected. Its confirmation is accepted by
                // the default Dialogos answer.
                grid.Rows.Cast<DataGridViewRow>().Single(r => Convert.ToInt64(r.Cells["Id"].Value) == dos).Selected = true;
                Llamar(manager, "DeleteSelected");
                manager.Close();
            }
            Assert.Equal(0L, Sqlite("SELECT COUNT(*) FROM Procesada WHERE Id = @i", ("@i", dos)));
            Assert.Equal(1L, Sqlite("SELECT COUNT(*) FROM Procesada WHERE Id = @i", ("@i", uno)));
            // The delete audit gives the count and the deleted Ids. Row uno stays in the table.
            Assert.Equal(new[] { "Registros Procesada eliminados: 1 | Ids=" + dos }, Auditoria("ROWS_DELETED"));
        }

        [Fact]
        public void ProcesadaSaveWithABlankRequiredFieldRollsBackTheWholeBatch()
        {
            long uno = Procesada("NP-1", 101), dos = Procesada("NP-2", 102);
            using (var manager = new ProcesadaSqliteManager())
            using (new Dialogos())
            {
                manager.Show();
                Pump();
                // Rows are saved newest first: Id dos is written before Id uno fails.
                Fila(manager, dos)["Parametro"] = "P9";
                // A blank of only spaces counts as empty for the required NumParte.
                Fila(manager, uno)["NumParte"] = " ";
                Llamar(manager, "SaveChanges");
                Assert.StartsWith("No se guardaron los cambios: NumParte es obligatorio", manager.Controls.OfType<Label>().Single().Text);
                manager.Close();
            }
            // Row dos still has its original P1. The batch is rolled back as a whole, so the row
            // written before the failure is undone too.
            Assert.Equal("P1", Sqlite("SELECT Parametro FROM Procesada WHERE Id = @i", ("@i", dos)));
            Assert.Equal("NP-1", Sqlite("SELECT NumParte FROM Procesada WHERE Id = @i", ("@i", uno)));
            Assert.Empty(Auditoria("ROWS_UPDATED"));
        }

        [Fact]
        public void ProcesadaSearchFindsAPartNumberWithAnAsterisk()
        {
            long uno = Procesada("NP*1", 101);
            Procesada("NP-2", 102);
            using (var manager = new ProcesadaSqliteManager())
            using (new Dialogos())
            {
                manager.Show();
                Pump();
                // The asterisk must be taken literally, so only the row whose part number holds
                // NP*1 remains in the filtered source.
                Campo<TextBox>(manager, "search").Text = "NP*1";
                var visibles = Campo<BindingSource>(manager, "source").Cast<DataRowView>().Select(v => Convert.ToInt64(v["Id"]));
                Assert.Equal(new[] { uno }, visibles);
                manager.Close();
            }
        }

        // ---- MenuIngeniero: passwords of GESTOR PROCESADA and Modo ----

        [Fact]
        public void MenuRefusesAWrongPasswordForTheProcesadaManagerAndLogsIt()
        {
            using (var menu = new MenuIngeniero())
            using (var dialogos = new Dialogos((f, t) => { if (f.Text == "Acceso protegido") Dialogos.Escribir(f, "1234 "); else Dialogos.Aceptar(f); }))
            {
                menu.Show();
                Pump();
                // Clicks the toolbar item itself, so the menu's own password check runs.
                Campo<ToolStrip>(menu, "tlstrpFooter").Items["btnProcesadaSqlite"].PerformClick();
                Assert.Contains(dialogos.Vistos, v => v.Contains("La contraseña no es correcta."));
                // No window of the manager's type was answered, so the manager never opened as a
                // modal window.
                Assert.DoesNotContain(dialogos.Vistos, v => v.StartsWith(nameof(ProcesadaSqliteManager)));
                menu.Close();
            }
            // Exactly one denied-access event in the security category is logged for this refusal.
            Assert.Single(SystemEventLogService.Query(DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1), null, "SEGURIDAD", "MenuIngeniero", "PROCESADA_ACCESS_DENIED", null));
        }

        [Theory]
        [InlineData("1234", false)]
        [InlineData("1234$", true)]
        public void ModoOpensStationSetUpOnlyWithTheAdminPassword(string password, bool abre)
        {
            using (var menu = new MenuIngeniero())
            using (var dialogos = new Dialogos((f, t) =>
            {
                // The password window gets the password under test. If the station set-up window
                // (Img) opens, it is closed at once so the test does not block.
                if (f is FrmPassword) Dialogos.Escribir(f, password);
                else if (f is Img) f.Close();
                else Dialogos.Aceptar(f);
            }))
            {
                menu.Show();
                Pump();
                Llamar(menu, "modla_Click", menu, EventArgs.Empty);
                // With "1234$", Img opens and no error is shown. With "1234", the refusal message
                // appears instead.
                Assert.Equal(abre, dialogos.Vistos.Any(v => v.StartsWith("Img:")));
                Assert.Equal(!abre, dialogos.Vistos.Any(v => v.Contains("Contraseña incorrecta.")));
                // The menu stays open whatever the outcome of the password check.
                Assert.True(menu.Visible);
                menu.Close();
            }
        }
    }
}
