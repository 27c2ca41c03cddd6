/*
 * Runs the desktop program in two ways: as a separate mono process started from a temp folder, and
 * in-process with its forms driven through reflection. A class fixture links the test output's
 * files into that folder and starts BelreVex.exe with no respaldo.db. It waits for the no-modo
 * message and the logged start-up event, then copies the database that run created as a template.
 * Each test instance copies that template to its own file, points Program.dbPath at it and sets a
 * WinForms synchronization context. Users it inserts into MariaDB, and Program's mutable statics
 * and multi-part assignments, are undone in Dispose, so one test's changes don't carry into the
 * next.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BelreVex.Ingeniero;
using BelreVex.Ventanas_Disyuntivas;
using MySql.Data.MySqlClient;
using Xunit;

namespace BelreVex.Tests
{
    /// <summary>
    /// BelreVex.exe started as a user starts it, from a folder of its own (links to the test
    /// output's files) whose Data folder is empty: the first start, left running, and the
    /// respaldo.db it created and migrated, copied as the template the other tests start from.
    /// </summary>
    public sealed class ProgramaEnCarpeta : IDisposable
    {
        /// <summary>
        /// Eight hex characters of a new GUID give each fixture its own folder, so repeated or
        /// parallel runs don't share files.
        /// </summary>
        public readonly string Carpeta = Path.Combine(Path.GetTempPath(), "starttests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        public readonly string Plantilla;
        public readonly Arranque Primero;
        /// <summary>
        /// Wall time from the first start until it printed its no-modo message; the second-instance
        /// check sleeps this long plus a margin.
        /// </summary>
        public readonly TimeSpan HastaLeerModo;
        /// <summary>
        /// Every run started through Iniciar is kept here so Dispose can kill it, even if a test
        /// fails before disposing it.
        /// </summary>
        private readonly List<Arranque> arranques = new List<Arranque>();

        public string Respaldo => Path.Combine(Carpeta, "Data", "respaldo.db");

        public ProgramaEnCarpeta()
        {
            Directory.CreateDirectory(Carpeta);
            string origen = AppDomain.CurrentDomain.BaseDirectory;
            // Every file directly in the test output directory, each quoted and joined with
            // spaces; subdirectories are not included.
            string archivos = string.Join(" ", Directory.GetFiles(origen).Select(f => "\"" + f + "\""));
            // With several sources and a directory as the last argument, ln -s makes one link per
            // file inside Carpeta; WaitForExit ensures the links exist before the program is
            // started from there.
            using (Process ln = Process.Start(new ProcessStartInfo("ln", "-s " + archivos + " \"" + Carpeta + "\"") { UseShellExecute = false }))
                ln.WaitForExit();

            var reloj = Stopwatch.StartNew();
            Primero = Iniciar();
            // Allows 60 s for the first start; on failure the message carries everything the
            // process printed.
            Assert.True(Primero.Espera("No hay datos en la tabla 'modo'.", 60000), "primer arranque: " + Primero.Salida);
            HastaLeerModo = reloj.Elapsed;
            // The start-up event is the last write before the first window.
            StartTests.Esperar(() => Convert.ToInt32(StartTests.Escalar(Respaldo,
                "SELECT COUNT(*) FROM sqlite_master WHERE name = 'SystemEventLog'")) == 1, 30000, pump: false);
            // The previous wait ensures the table exists first: querying a missing table would
            // throw inside Esperar, which does not catch, instead of retrying.
            StartTests.Esperar(() => Convert.ToInt32(StartTests.Escalar(Respaldo,
                "SELECT COUNT(*) FROM SystemEventLog WHERE Paso = 'APPLICATION_START'")) == 1, 30000, pump: false);
            Plantilla = Path.Combine(Carpeta, "plantilla.db");
            // The copy is taken only after the start-up event is written, so the template holds
            // the migrated schema, one APPLICATION_START row and an empty modo table.
            File.Copy(Respaldo, Plantilla);
        }

        public Arranque Iniciar()
        {
            var arranque = new Arranque(Carpeta);
            arranques.Add(arranque);
            return arranque;
        }

        public void Dispose()
        {
            // Processes are killed and pooled SQLite handles released before the folder is
            // deleted; an IOException from the delete is ignored.
            foreach (Arranque a in arranques) a.Dispose();
            SQLiteConnection.ClearAllPools();
            try { Directory.Delete(Carpeta, true); } catch (IOException) { }
        }
    }

    /// <summary>One run of mono BelreVex.exe with its console output.</summary>
    public sealed class Arranque : IDisposable
    {
        private readonly Process proceso;
        private readonly List<string> lineas = new List<string>();

        /// <summary>
        /// Starts mono BelreVex.exe in the given folder with both output streams captured into one
        /// list.
        /// </summary>
        public Arranque(string carpeta)
        {
            var info = new ProcessStartInfo("mono", "BelreVex.exe")
            {
                WorkingDirectory = carpeta,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Set only in the child's environment; the test process's own environment is not
            // changed.
            info.EnvironmentVariables["DESKTOP_SESSION"] = "KDE";
            proceso = new Process { StartInfo = info };
            // The async read handlers run off the test thread, so each append is made under a lock
            // on the list; a null Data marks the end of a stream and is skipped.
            proceso.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lineas) lineas.Add(e.Data); };
            proceso.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (lineas) lineas.Add(e.Data); };
            proceso.Start();
            // The asynchronous reads can only begin after Start, and must begin before anything
            // reads Salida.
            proceso.BeginOutputReadLine();
            proceso.BeginErrorReadLine();
        }

        /// <summary>
        /// A snapshot of stdout and stderr lines in arrival order, joined with newlines.
        /// </summary>
        public string Salida { get { lock (lineas) return string.Join("\n", lineas); } }
        public bool Vivo => !proceso.HasExited;
        /// <summary>CPU seconds used: utime + stime of /proc/PID/stat (Mono's TotalProcessorTime reads 0 for a child).</summary>
        public double Cpu => File.ReadAllText("/proc/" + proceso.Id + "/stat").Split(')')[1].Split(' ').Skip(12).Take(2).Sum(t => long.Parse(t)) / 100.0;
        /// <summary>
        /// Case-insensitive substring search over everything printed so far; "sincroniz" matches
        /// either capitalisation.
        /// </summary>
        public bool Vio(string texto) => Salida.IndexOf(texto, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Polls every 100 ms until the text appears, the time runs out or the process exits. It
        /// checks once more after the loop, so output that arrived at the moment of exit still
        /// counts. It returns false for a process that died without printing the text.
        /// </summary>
        public bool Espera(string texto, int ms)
        {
            var reloj = Stopwatch.StartNew();
            while (!Vio(texto) && reloj.ElapsedMilliseconds < ms && Vivo) Thread.Sleep(100);
            return Vio(texto);
        }

        /// <summary>
        /// The same run can be disposed by a test and again by the fixture; the flag makes the
        /// second call return at once.
        /// </summary>
        private bool terminado;

        public void Dispose()
        {
            if (terminado) return;
            terminado = true;
            // Kills a still-running process and waits up to 10 s for it; an
            // InvalidOperationException here is ignored.
            try { if (!proceso.HasExited) { proceso.Kill(); proceso.WaitForExit(10000); } } catch (InvalidOperationException) { }
            proceso.Dispose();
        }
    }

    // The start, the station set-up in Img, Login, CONFIG SCANNER and the update check
    // as the program runs them, against MariaDB and a respaldo.db made by the program's own start;
    // then the rules they rest on (LeerModo's normalisation, the quality-inspector prompt).
    public sealed class StartTests : IClassFixture<ProgramaEnCarpeta>, IDisposable
    {
        private readonly ProgramaEnCarpeta programa;
        /// <summary>
        /// Six upper-case hex characters appended to nóminas, station names and the database file
        /// name, so this instance's data is separate from any other run's.
        /// </summary>
        private readonly string sufijo = Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant();
        private readonly string dbPath;
        private readonly List<string> nominas = new List<string>();
        /// <summary>
        /// Snapshot of Program's public static fields that are neither readonly nor const. xUnit
        /// builds a new instance for each test, and Dispose writes these values back, so each test
        /// starts from the values that were present before it.
        /// </summary>
        private readonly Dictionary<FieldInfo, object> ajustes = typeof(Program).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(f => !f.IsInitOnly && !f.IsLiteral).ToDictionary(f => f, f => f.GetValue(null));
        /// <summary>
        /// ToList keeps a separate list of the current assignments, which Dispose reinstates.
        /// </summary>
        private readonly List<MultiPartInputAssignment> asignaciones = Program.MultiPartInputAssignments.ToList();

        public StartTests(ProgramaEnCarpeta programa)
        {
            this.programa = programa;
            // Each test gets its own copy of the template, and Program.dbPath is pointed at it, so
            // in-process code never writes to the fixture's respaldo.db.
            dbPath = Path.Combine(Path.GetTempPath(), "starttests-" + sufijo + ".db");
            File.Copy(programa.Plantilla, dbPath);
            Program.dbPath = dbPath;
            // Login's awaits come back on the UI thread, as under Application.Run.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        }

        /// <summary>
        /// Deletes the users this test inserted, restores Program's statics and assignments, then
        /// clears SQLite pools before deleting the copy, because a pooled connection could still
        /// hold the file open.
        /// </summary>
        public void Dispose()
        {
            foreach (string n in nominas) MySql("DELETE FROM Usuarios WHERE Nomina = @n", ("@n", n));
            foreach (var a in ajustes) a.Key.SetValue(null, a.Value);
            Program.SetMultiPartInputAssignments(asignaciones);
            SQLiteConnection.ClearAllPools();
            try { File.Delete(dbPath); } catch (IOException) { }
        }

        // ---- start ----

        [Fact]
        public void StartMakesRespaldoAndShowsImgRefusesASecondInstanceThenGoesStraightToLogin()
        {
            // First start on an empty Data folder: respaldo.db created and migrated, no modo row, so
            // Img and not Login (whose first work is the user sync) is on screen.
            string[] tablas = { "modo", "Usuarios", "Procesada", "ModeloEstacion", "SystemEventLog", "MultiPartInputMap", "MultiRunProfile" };
            // Each listed table must appear exactly once in sqlite_master of the database the
            // first start created.
            Assert.All(tablas, t => Assert.Equal(1, Convert.ToInt32(Escalar(programa.Respaldo, "SELECT COUNT(*) FROM sqlite_master WHERE name = @t", ("@t", t)))));
            Assert.Equal(0, Convert.ToInt32(Escalar(programa.Respaldo, "SELECT COUNT(*) FROM modo")));
            Assert.True(programa.Primero.Vivo);

            // A second instance beside it is refused before it reads anything.
            Arranque segundo = programa.Iniciar();
            // Waits as long as the first start took to reach its modo read, plus 5 s. A second
            // instance that got past the single-instance refusal would have printed the no-modo
            // line by then.
            Thread.Sleep(programa.HastaLeerModo + TimeSpan.FromSeconds(5));
            Assert.True(segundo.Vivo, segundo.Salida);   // held by its "ya está en ejecución" box
            // Img left alone is idle: the process does not keep a CPU busy.
            double cpu = programa.Primero.Cpu;
            Thread.Sleep(3000);
            // Less than half a CPU second used over 3 s of wall time counts as idle.
            Assert.True(programa.Primero.Cpu - cpu < 0.5, "CPU en 3 s: " + (programa.Primero.Cpu - cpu));
            Assert.False(segundo.Vio("No hay datos"), segundo.Salida);
            Assert.False(programa.Primero.Vio("sincroniz"), programa.Primero.Salida);
            // Only the first start logged APPLICATION_START, so the refused instance wrote no
            // start event.
            Assert.Equal(1, Inicios());
            // Both runs are killed before the third start, so the first no longer holds its
            // single-instance claim.
            segundo.Dispose();
            programa.Primero.Dispose();

            // With a modo row the next start goes straight to Login.
            Escalar(programa.Respaldo, "INSERT INTO modo (valor, numestacion) VALUES ('FINES', @e)", ("@e", "EST-" + sufijo));
            Arranque tercero = programa.Iniciar();
            Assert.True(tercero.Espera("sincroniz", 60000), tercero.Salida);
            Assert.False(tercero.Vio("No hay datos"));
            // Each start that gets past the instance check adds one APPLICATION_START row: the
            // first and this one.
            Assert.Equal(2, Inicios());
            tercero.Dispose();
        }

        private int Inicios() => Convert.ToInt32(Escalar(programa.Respaldo, "SELECT COUNT(*) FROM SystemEventLog WHERE Paso = 'APPLICATION_START'"));

        // ---- Img ----

        [Fact]
        public void ImgSavesTheChosenModeAndSettingsAndLoginDispatchesOnThem()
        {
            using (var dialogos = new Dialogos())
            using (var img = new Img())
            {
                img.Show();
                Pump();
                DataGridView ajustesGrid = Campo<DataGridView>(img, "dgvAjustes");
                Assert.Equal("192.168.1.10", Celda(ajustesGrid, "iptcp").Value);   // column defaults: no row yet
                // Chooses the mode button labelled QA before filling the settings grid.
                Dialogos.Boton(img, "QA").PerformClick();
                Celda(ajustesGrid, "numestacion").Value = "EST-" + sufijo;
                Celda(ajustesGrid, "iptcp").Value = "127.0.0.1";
                Celda(ajustesGrid, "planta").Value = "Planta 1";
                Celda(ajustesGrid, "printer_single_scan_delay_seconds").Value = "1.5";
                // Guardar is private and is called through reflection, the same way the form's
                // save would run it.
                Llamar(img, "Guardar");
                // The only dialog is the save confirmation, which names the chosen mode.
                Assert.Equal(new[] { "MessageBoxForm: Configuración guardada. Modo: QA" }, dialogos.Vistos);
            }

            Assert.Equal(1, Convert.ToInt32(Escalar(dbPath, "SELECT COUNT(*) FROM modo")));
            // QAIN is stored as NO although the test never set it.
            Assert.Equal("QA|EST-" + sufijo + "|127.0.0.1|Planta 1|1.5|NO",
                Escalar(dbPath, "SELECT valor || '|' || numestacion || '|' || iptcp || '|' || planta || '|' || printer_single_scan_delay_seconds || '|' || QAIN FROM modo"));
            Assert.Equal("QA", Program.modo);
            Assert.Equal("EST-" + sufijo, Program.estacion);
            // The saved plant text "Planta 1" is held by Program in its short form P1, as the
            // LeerModo theory shows.
            Assert.Equal("P1", Program.Planta);
            Assert.Equal(1.5, Program.PrinterSingleScanDelaySeconds);

            // An operator logging in now gets the QA station's form.
            string op = Usuario("SA", "Operador Img", "Operador");
            // Closes the QA operator menu as soon as it appears, so the login returns; any other
            // dialog is accepted.
            using (var dialogos = new Dialogos((f, t) => { if (f is MenuOperadorQA) f.Close(); else Dialogos.Aceptar(f); }))
            using (Login login = MostrarLogin())
            {
                Entrar(login, op);
                // The login is finished once a form has been seen and the nómina box is enabled
                // again.
                Esperar(() => dialogos.Vistos.Count > 0 && Campo<TextBox>(login, "tbNomina").Enabled);
                Assert.Equal("MenuOperadorQA", dialogos.Vistos[0].Split(':')[0]);
            }
        }

        // ---- Login ----

        [Fact]
        public void LoginShowsTheEngineersNameAndTypeAndOpensMenuIngeniero()
        {
            string ing = Usuario("SI", "Ingeniero Login", "Ingeniero");
            using (var dialogos = new Dialogos((f, t) => { if (f is MenuIngeniero) f.Close(); else Dialogos.Aceptar(f); }))
            using (Login login = MostrarLogin())
            {
                // Found: name and type on screen until the login goes on.
                Entrar(login, ing);
                // Name and type are read right after the nómina is entered, before the menu opens
                // and Login clears them.
                Assert.Equal("Ingeniero Login|Ingeniero|True|True", Campo<Label>(login, "lblNombre").Text + "|" + Campo<Label>(login, "lblTipo").Text + "|" +
                    Campo<Label>(login, "lblNombre").Visible + "|" + Campo<Label>(login, "lblTipo").Visible);
                Esperar(() => dialogos.Vistos.Count > 0 && Campo<TextBox>(login, "tbNomina").Enabled);
                Assert.Equal("MenuIngeniero", dialogos.Vistos[0].Split(':')[0]);
                // Back from the menu, Login is cleared for the next worker.
                Assert.True(login.Visible);
                Assert.Equal("", Campo<TextBox>(login, "tbNomina").Text);
                Assert.False(Campo<Label>(login, "lblNombre").Visible);
            }
        }

        /// <summary>
        /// Takes the operator's own nómina at the first prompt, then the inspector's, and checks
        /// that only the second is kept.
        /// </summary>
        [Fact]
        public void QualityPromptRefusesTheOperatorsOwnNominaAndTakesAnotherInspector()
        {
            // KIOSKOPRINTER: Login stays after the prompt, nothing opens.
            Program.modo = "KIOSKOPRINTER";
            Program.QAIN = "SI";
            Program.PartesSimultaneas = 1;
            string op = Usuario("SO", "Operador Calidad", "Operador");
            string qa = Usuario("SQ", "Inspector Calidad", "Calidad");
            int prompts = 0;
            using (var dialogos = new Dialogos((f, t) =>
            {
                // Prompts are counted: the first answer is the operator's own nómina and the
                // second is the inspector's.
                if (f.Text == "Login Calidad") Dialogos.Escribir(f, ++prompts == 1 ? op : qa);
                else Dialogos.Aceptar(f);
            }))
            using (Login login = MostrarLogin())
            {
                Entrar(login, op);
                // nominaCalidad stays empty until an inspector is accepted.
                Esperar(() => Program.nominaCalidad != "");
                // Pumps the remaining messages so the dialog list is complete before it is
                // compared.
                Pump();
                Assert.Equal(new[]
                {
                    "Form: Escanee nomina de calidad",
                    "MessageBoxForm: La nomina de calidad debe ser diferente a la del operador.",
                    "Form: Escanee nomina de calidad"
                }, dialogos.Vistos);
                // The inspector's nómina is kept separately; the operator's nómina and name stay
                // set.
                Assert.Equal(qa, Program.nominaCalidad);
                Assert.Equal(op, Program.nomina);
                Assert.Equal("Operador Calidad", Program.nombre);
            }
        }

        [Fact]
        public void EmptyNominaGetsItsMessageAfterTheQualityPromptIsCancelled()
        {
            Program.modo = "FINES";
            Program.QAIN = "SI";
            Program.PartesSimultaneas = 1;
            string op = Usuario("SE", "Operador Vacio", "Operador");
            using (var dialogos = new Dialogos((f, t) =>
            {
                if (f.Text == "Login Calidad") Dialogos.Boton(f, "Cancelar").PerformClick();
                else Dialogos.Aceptar(f);
            }))
            using (Login login = MostrarLogin())
            {
                Entrar(login, op);
                // Cancelled: the operator stays found and Ingresar can be pressed again.
                Esperar(() => dialogos.Vistos.Count == 1 && Campo<TextBox>(login, "tbNomina").Enabled);
                // The handler is called directly with an empty box, as if Ingresar were pressed
                // after the cancelled prompt.
                Campo<TextBox>(login, "tbNomina").Text = "";
                Llamar(login, "btnIngresar_Click", login, EventArgs.Empty);
                Pump();
                Assert.Equal("MessageBoxForm: Porfavor ingrese un número de nomina para continuar", dialogos.Vistos.Last());
                Assert.Equal("", Program.nomina);
                Assert.False(Campo<Label>(login, "lblNombre").Visible);
                // Two dialogs: the cancelled prompt and the empty-nómina message.
                Assert.Equal(2, dialogos.Vistos.Count);   // no operator form opened
            }
        }

        [Theory]
        [InlineData("   ", "Ingrese nomina de calidad para continuar.")]
        [InlineData("NOEXISTE-QA", "Nomina de calidad no encontrada.")]
        public void QualityPromptAsksAgainForABlankOrUnknownNomina(string respuesta, string mensaje)
        {
            int prompts = 0;
            using (var dialogos = new Dialogos((f, t) =>
            {
                if (f.Text != "Login Calidad") Dialogos.Aceptar(f);
                else if (++prompts == 1) Dialogos.Escribir(f, respuesta);
                else Dialogos.Boton(f, "Cancelar").PerformClick();
            }))
            {
                // SolicitarNominaCalidad takes three arguments. Invoke writes out and ref values
                // back into this array, which is why args[1] can be read after the call.
                object[] args = { null, null, null };
                bool ok = (bool)typeof(Login).GetMethod("SolicitarNominaCalidad", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
                Assert.False(ok);
                // After the cancel, the nómina slot comes back as an empty string.
                Assert.Equal("", args[1]);
                Assert.Equal(new[] { "Form: Escanee nomina de calidad", "MessageBoxForm: " + mensaje, "Form: Escanee nomina de calidad" }, dialogos.Vistos);
            }
        }

        /// <summary>
        /// Cases: " si " with one part asks, so the value is trimmed and compared without regard to
        /// case. Two parts, the accented "SÍ" and null do not ask.
        /// </summary>
        [Theory]
        [InlineData(" si ", 1, true)]
        [InlineData("SI", 2, false)]
        [InlineData("SÍ", 1, false)]
        [InlineData(null, 1, false)]
        public void QualityPromptOnlyWithQainSiAndOnePartAtATime(string qain, int partes, bool pide)
        {
            Program.QAIN = qain;
            Program.PartesSimultaneas = partes;
            using (Login login = new Login())
                Assert.Equal(pide, (bool)Llamar(login, "DebePedirLoginCalidad"));
        }

        // ---- CONFIG SCANNER ----

        [Fact]
        public void ScannerConfigStoresTypedDeviceIdsAndTheNextStartReadsThemBack()
        {
            string estacion = "EST-" + sufijo;
            // Two simultaneous parts give the form two slots, each with a keyboard and a scanner
            // field.
            Escalar(dbPath, "INSERT INTO modo (valor, numestacion, partes_simultaneas) VALUES ('FINES', @e, 2)", ("@e", estacion));
            LeerComoAlIniciar();
            using (var dialogos = new Dialogos())
            using (var frm = new FrmScannerConfig())
            {
                frm.Show();
                Pump();
                // No device is listed here (no WMI): ids are typed. Operator, QA, then per slot keyboard and scanner.
                ComboBox[] combos = frm.Controls.OfType<ComboBox>().OrderBy(c => c.Top).ToArray();
                // Ordered by Top: operator, QA, then keyboard and scanner for slot 1 and again for
                // slot 2; combos[4], the slot 2 keyboard, is left empty.
                Assert.Equal(6, combos.Length);
                combos[0].Text = @"hid\vid_05e0&pid_1200\7&abc123";
                combos[1].Text = @"USB\VID_0C2E&PID_0B61\QA998877";
                combos[2].Text = @"HID\VID_AAAA&PID_0001\KB01";
                combos[3].Text = @"HID\VID_05E0&PID_1200\SLOT1SCAN";
                combos[5].Text = "1234ABCDEF";
                // The first text box by position is slot 1's alias; its surrounding spaces are
                // trimmed on reading back.
                frm.Controls.OfType<TextBox>().OrderBy(c => c.Top).First().Text = " Izquierda ";
                Llamar(frm, "Guardar");
                // A save with no dialog means no validation message appeared.
                Assert.Empty(dialogos.Vistos);
            }

            // Next start.
            Program.OperatorScannerDeviceId = Program.QaScannerDeviceId = "";
            Program.SetMultiPartInputAssignments(null);
            LeerComoAlIniciar();
            // Shows the normalisation: the part before the first backslash is dropped, the rest is
            // upper-cased, and the remaining backslash becomes '#'.
            Assert.Equal("VID_05E0&PID_1200#7&ABC123", Program.OperatorScannerDeviceId);
            Assert.Equal("VID_0C2E&PID_0B61#QA998877", Program.QaScannerDeviceId);
            // Slot 2 keeps an empty keyboard id and an empty alias; its scanner id has no
            // backslash and is stored unchanged.
            Assert.Equal(new[]
            {
                "1|NPLI0|VID_AAAA&PID_0001#KB01|VID_05E0&PID_1200#SLOT1SCAN|Izquierda",
                "2|NPLD0||1234ABCDEF|"
            }, Program.MultiPartInputAssignments.Select(a => string.Join("|", a.SlotIndex, a.RoleCode, a.KeyboardDeviceId, a.ScannerDeviceId, a.PlayerAlias)));
            // A new form shows the stored, normalised ids in the same six positions.
            using (var frm = new FrmScannerConfig())
                Assert.Equal(new[] { "VID_05E0&PID_1200#7&ABC123", "VID_0C2E&PID_0B61#QA998877", "VID_AAAA&PID_0001#KB01", "VID_05E0&PID_1200#SLOT1SCAN", "", "1234ABCDEF" },
                    frm.Controls.OfType<ComboBox>().OrderBy(c => c.Top).Select(c => c.Text));
        }

        // ---- update check ----

        [Fact]
        public void NotNetworkDeployedTheRefreshIconSaysSoAndLoginStaysUsable()
        {
            Program.modo = "KIOSKOPRINTER";
            string op = Usuario("SU", "Operador Update", "Operador");
            string ing = Usuario("SI", "Ingeniero Update", "Ingeniero");
            using (var dialogos = new Dialogos((f, t) => { if (f is MenuIngeniero) f.Close(); else Dialogos.Aceptar(f); }))
            using (Login login = MostrarLogin())   // its start-up update check has returned
            {
                // Clicks the refresh icon; outside a ClickOnce install the check only explains why
                // it can't run.
                Button refresco = Campo<Button>(login, "_btnActualizarLogin");
                refresco.PerformClick();
                // The button is disabled while its check runs, so waiting for it to be enabled
                // again means the check has finished.
                Esperar(() => dialogos.Vistos.Count == 1 && refresco.Enabled);
                Assert.Contains("La búsqueda de actualización está disponible solo en una instalación ClickOnce.", dialogos.Vistos[0]);
                Assert.Equal("Buscar actualización", Campo<ToolTip>(login, "_updateToolTip").GetToolTip(refresco));

                Entrar(login, op);
                Assert.Equal("Operador Update", Campo<Label>(login, "lblNombre").Text);
                // The login goes its way (in KIOSKOPRINTER Login stays on screen).
                Esperar(() => Program.nomina == op && Usuarios.Nomina == "");
                Assert.True(login.Visible);
                // The next login (an engineer's) goes through.
                Entrar(login, ing);
                // A second dialog, the engineer's menu, shows the earlier update check left Login
                // usable.
                Esperar(() => dialogos.Vistos.Count == 2);
                Assert.Equal("MenuIngeniero", dialogos.Vistos[1].Split(':')[0]);
            }
        }

        // ---- LeerModo: the stored settings as the program runs with them ----

        [Theory]
        [InlineData("planta", "Planta 3", "Planta", "P3")]
        [InlineData("planta", " wip01 ", "Planta", "P1")]
        [InlineData("planta", "PLANTA1", "Planta", "")]
        [InlineData("planta", null, "Planta", "")]
        [InlineData("labelsingle", "si ", "labelsingle", "SI")]
        [InlineData("plc_s7_alarmado", "SÍ", "plcS7Alarmado", "NO")]
        [InlineData("WorkOrderSiNo", "si", "sap", "0")]
        [InlineData("WorkOrderSiNo", "SI", "sap", "1")]
        [InlineData("testing", "Si", "testing", "1")]
        [InlineData("partes_simultaneas", "0", "PartesSimultaneas", "1")]
        [InlineData("partes_simultaneas", "7", "PartesSimultaneas", "4")]
        [InlineData("multipart_signal_mode", " alvitor ", "MultiPartSignalMode", "ALVITOR")]
        [InlineData("printer_slot_2", "  ", "PrinterSlot2", "PRINTERWO1")]
        [InlineData("printer_single_slot_3", " ZEBRA-3 ", "PrinterSingleSlot3", "ZEBRA-3")]
        [InlineData("printer_single_scan_delay_seconds", "0.75", "PrinterSingleScanDelaySeconds", "0.75")]
        [InlineData("printer_single_scan_delay_seconds", "-1", "PrinterSingleScanDelaySeconds", "0.5")]
        [InlineData("printer_single_scan_delay_seconds", "75", "PrinterSingleScanDelaySeconds", "59.999")]
        [InlineData("printer_single_scan_delay_seconds", "pronto", "PrinterSingleScanDelaySeconds", "0.5")]
        [InlineData("operator_scanner_device_id", @"hid\vid_1234&pid_5678\7&abc", "OperatorScannerDeviceId", "VID_1234&PID_5678#7&ABC")]
        public void LeerModoNormalisesEachStoredSetting(string columna, string guardado, string campo, string esperado)
        {
            // Inserts a row with only valor set, so every other column keeps its default.
            Escalar(dbPath, "INSERT INTO modo (valor) VALUES ('FINES')");
            // A column name can't be a parameter, so it is quoted into the SQL text; a null case
            // is stored as DBNull.
            Escalar(dbPath, "UPDATE modo SET \"" + columna + "\" = @v", ("@v", (object)guardado ?? DBNull.Value));
            LeerComoAlIniciar();
            // Compared as invariant-culture text, so 0.75 prints with a dot in any locale. The
            // cases trace the rules: "Planta 3" gives P3; a partes_simultaneas of 0 becomes 1 and
            // 7 becomes 4; a delay of -1 or "pronto" falls back to 0.5 and 75 is cut to 59.999;
            // WorkOrderSiNo gives 1 only for "SI" in capitals.
            Assert.Equal(esperado, Convert.ToString(typeof(Program).GetField(campo).GetValue(null), CultureInfo.InvariantCulture));
        }

        // ---- plumbing ----

        /// <summary>What Main does with respaldo.db after migrating it.</summary>
        private void LeerComoAlIniciar()
        {
            // LeerModo runs before LoadMultiPartInputAssignments, on one connection opened on the
            // per-test copy.
            using (var conn = new SQLiteConnection("Data Source=" + dbPath + ";Version=3;"))
            {
                conn.Open();
                Program.LeerModo(conn);
                Program.LoadMultiPartInputAssignments(conn);
            }
        }

        /// <summary>
        /// The nómina is the prefix plus sufijo and is recorded before the insert, so Dispose
        /// deletes it even if a later step fails.
        /// </summary>
        private string Usuario(string prefijo, string nombre, string tipo)
        {
            string nomina = prefijo + sufijo;
            nominas.Add(nomina);
            MySql("INSERT INTO Usuarios (Nomina, Nombre, TipoUsuario) VALUES (@n, @m, @t)", ("@n", nomina), ("@m", nombre), ("@t", tipo));
            return nomina;
        }

        /// <summary>
        /// Shows Login and waits for its start-up work (update check, then the sync of users,
        /// label data and station models, whose last step reports the empty ModeloEstacion).
        /// </summary>
        private static Login MostrarLogin()
        {
            // Console output is captured in a synchronized StringWriter, so writes from any thread
            // are serialized. The original writer is restored in finally, also when the wait times
            // out.
            TextWriter consola = Console.Out;
            var salida = new StringWriter();
            Console.SetOut(TextWriter.Synchronized(salida));
            try
            {
                var login = new Login();
                login.Show();
                // The empty-model message is the last step of the start-up work; the users message
                // must already be in the output by then.
                Esperar(() => salida.ToString().Contains("No hay modelos registrados en SQLite."));
                Assert.Contains("Usuarios sincronizados correctamente.", salida.ToString());
                return login;
            }
            finally { Console.SetOut(consola); }
        }

        /// <summary>A nómina scanned into Login (text + Enter).</summary>
        private static void Entrar(Login login, string nomina)
        {
            Campo<TextBox>(login, "tbNomina").Text = nomina;
            Llamar(login, "ProcesarEnterNomina");
        }

        /// <summary>
        /// Finds the first row whose column 0 holds the setting's name and returns its column 1
        /// cell; First throws if no row matches.
        /// </summary>
        private static DataGridViewCell Celda(DataGridView grid, string ajuste) =>
            grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[0].Value == ajuste).Cells[1];

        /// <summary>
        /// Looks up a non-public instance field declared on the object's runtime type; a private
        /// field of a base class is not found this way.
        /// </summary>
        private static T Campo<T>(object o, string nombre) =>
            (T)o.GetType().GetField(nombre, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        /// <summary>
        /// Calls a non-public instance method and returns its result; an exception it throws
        /// arrives wrapped in a TargetInvocationException.
        /// </summary>
        private static object Llamar(object o, string metodo, params object[] args) =>
            o.GetType().GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);

        /// <summary>
        /// Runs Application.DoEvents the given number of times with 10 ms pauses, about 200 ms with
        /// the default of 20.
        /// </summary>
        private static void Pump(int veces = 20)
        {
            for (int i = 0; i < veces; i++) { Application.DoEvents(); Thread.Sleep(10); }
        }

        /// <summary>
        /// Polls every 20 ms and throws a TimeoutException after ms milliseconds. With pump false,
        /// as in the fixture, no message loop runs between checks.
        /// </summary>
        internal static void Esperar(Func<bool> condicion, int ms = 30000, bool pump = true)
        {
            var reloj = Stopwatch.StartNew();
            while (!condicion())
            {
                if (reloj.ElapsedMilliseconds > ms) throw new TimeoutException("condición no cumplida en " + ms + " ms");
                if (pump) Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Busy Timeout makes a statement wait up to 3 s while another connection holds the file
        /// locked. It is also used for INSERT and UPDATE, which return null here.
        /// </summary>
        internal static object Escalar(string db, string sql, params (string, object)[] ps)
        {
            using (var c = new SQLiteConnection("Data Source=" + db + ";Version=3;Busy Timeout=3000;"))
            using (var cmd = new SQLiteCommand(sql, c))
            {
                c.Open();
                foreach (var p in ps) cmd.Parameters.AddWithValue(p.Item1, p.Item2);
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Runs one parameterised statement on the MariaDB connection from
        /// Conexion.ObtenerConexion, opened here and disposed on return.
        /// </summary>
        private static void MySql(string sql, params (string, object)[] ps)
        {
            using (MySqlConnection c = Conexion.ObtenerConexion())
            using (var cmd = new MySqlCommand(sql, c))
            {
                c.Open();
                foreach (var p in ps) cmd.Parameters.AddWithValue(p.Item1, p.Item2);
                cmd.ExecuteNonQuery();
            }
        }
    }
}
