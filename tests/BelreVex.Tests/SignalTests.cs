using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using Xunit;
using static BelreVex.Tests.Formularios;

namespace BelreVex.Tests
{
    // MenuOperador's automatic signals (S7, S7-200 SMART, Modbus register, Modbus
    // double, NModbus coil, CH340 line) and its device integrations (FX3G permit, READQRM28 with the
    // BVS reader, the S7 alarm modal, FINA), each driven through the stand-ins of stubs/devices/ over
    // their real protocols. The PLC clients use the fixed ports 102 and 502, so each stand-in binds a
    // loopback address of its own (127.0.0.N) and Program.iptcp points at it. The serial stand-ins
    // are pseudo-terminals: Mono opens them only with LD_PRELOAD of bin/stubs/ptyserial.so
    // (stubs/devices/start.sh). MenuOperador is a form, so these tests need a display.
    public class SignalTests
    {
        static int nextHost = new Random().Next(0, 230);

        // ---------------------------------------------------------------- device stand-ins

        sealed class StandIn : IDisposable
        {
            readonly Process p;
            readonly List<string> lines = new List<string>();
            public readonly string Ctl = Path.GetTempFileName();

            public StandIn(string script, params string[] args)
            {
                File.Delete(Ctl);
                var psi = new ProcessStartInfo("python3", "-u " + Path.Combine(Root, "stubs", "devices", script) + " "
                    + string.Join(" ", args.Select(a => a.Contains(" ") ? "\"" + a + "\"" : a)) + " --ctl " + Ctl)
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                p = Process.Start(psi);
                p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
                p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
                p.BeginOutputReadLine(); p.BeginErrorReadLine();
                Assert.True(SpinWait.SpinUntil(() => Output.Contains(" en ") || p.HasExited, 5000) && !p.HasExited, script + ": " + Output);
            }

            public string Output { get { lock (lines) return string.Join("\n", lines); } }
            public void Send(string command) { File.AppendAllText(Ctl, command + "\n"); }
            public void Dispose() { try { if (!p.HasExited) p.Kill(); p.WaitForExit(2000); } catch { } }
        }

        /// <summary>A loopback address whose fixed PLC/BVS ports are free (a stand-in left by a stopped
        /// run may still hold one).</summary>
        static string NewHost()
        {
            while (true)
            {
                string host = "127.0.0." + (20 + Interlocked.Increment(ref nextHost) % 230);
                try
                {
                    foreach (int port in new[] { 102, 502, 36701 })
                    {
                        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Parse(host), port);
                        l.Start(); l.Stop();
                    }
                    return host;
                }
                catch (System.Net.Sockets.SocketException) { }
            }
        }

        // appSettings is read-only at run time; the tests point the serial port settings at a pty
        // through Mono's cached configuration (what ConfigurationManager.AppSettings reads).
        static void SetAppSetting(string key, string value)
        {
            object system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var config = (Configuration)system.GetType().GetProperty("Configuration", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(system);
            config.AppSettings.Settings.Remove(key);
            if (value != null) config.AppSettings.Settings.Add(key, value);
            Assert.Equal(value, ConfigurationManager.AppSettings[key]);
        }

        static void RequirePtyShim()
        {
            Assert.True((Environment.GetEnvironmentVariable("LD_PRELOAD") ?? "").Contains("ptyserial"),
                "Los stand-ins serie necesitan LD_PRELOAD=" + Path.Combine(Root, "bin", "stubs", "ptyserial.so") + " (stubs/devices/start.sh).");
        }

        // ---------------------------------------------------------------- station (MenuOperador)

        static void Set(object o, string name, object value)
        {
            o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(o, value);
        }

        static object Call(object o, string name, params object[] args)
        {
            return o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(o, args);
        }

        /// <summary>A station database built with the program's own schema (the CREATE script of
        /// Program.Main) holding one model, and the Program settings of a station in FRONTIER.</summary>
        sealed class Station : IDisposable
        {
            public readonly string Db = Path.Combine(Path.GetTempPath(), "sig-" + Guid.NewGuid().ToString("N") + ".db");
            public readonly string Modelo;
            public MenuOperador Form;
            readonly string oldDb = Program.dbPath;
            readonly long reporteId = MaxReporteId();

            static long MaxReporteId()
            {
                using (var c = new MySqlConnection(ConfigurationManager.ConnectionStrings["MySQLConnection"].ConnectionString))
                using (var cmd = new MySqlCommand("SELECT COALESCE(MAX(Id), 0) FROM Reporte;", c))
                { c.Open(); return Convert.ToInt64(cmd.ExecuteScalar()); }
            }

            public Station(string descripcion, Action<Station> settings, string modelo = null)
            {
                Modelo = modelo ?? "SIGT-" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
                using (var c = new SQLiteConnection("Data Source=" + Db + ";Version=3;"))
                {
                    c.Open();
                    using (var cmd = new SQLiteCommand(EsquemaRespaldo(), c)) cmd.ExecuteNonQuery();
                    using (var cmd = new SQLiteCommand("INSERT INTO ModeloEstacion (modelo, snp, area, modeloCliente, descripcion) VALUES (@m, 6, 'FRONTIER', @c, @d);", c))
                    {
                        cmd.Parameters.AddWithValue("@m", Modelo);
                        cmd.Parameters.AddWithValue("@c", Modelo + "-C");
                        cmd.Parameters.AddWithValue("@d", descripcion);
                        cmd.ExecuteNonQuery();
                    }
                }
                Program.dbPath = Db;
                Program.modo = "FRONTIER"; Program.estacion = "1"; Program.nombre = "Operador Prueba"; Program.nomina = "SIGT01";
                Program.sap = 0; Program.workOrderSiNo = "NO"; Program.olsdos = 0; Program.inspeccion = "NO"; Program.ensam_inspeccion = "NO";
                Program.labelsingle = "NO"; Program.COM = "NO"; Program.tcp = "NO"; Program.tcpM = "NO"; Program.plc_tcps7net = "NO";
                Program.plc_tcpModbuschida = "NO"; Program.plc_modbusdouble = "NO"; Program.plc_fx3g_serial = "NO"; Program.readqrm28 = "NO";
                Program.finaIntegration = "NO"; Program.plcS7Alarmado = "NO"; Program.trazabilidad = "NO"; Program.PartesSimultaneas = 1; Program.MultiPartSignalMode = "NINGUNA";
                Program.OperatorScannerDeviceId = ""; Program.QaScannerDeviceId = ""; Program.SetMultiPartInputAssignments(null);
                Program.WO = ""; Program.snp = 0; Program.modelo = ""; Program.descripcion = ""; Program.clientem = "";
                settings(this);
                MultiRunProfileStore.RefreshGeneralDefaults(); // the station's settings, as a start-up after Img
                BelreVex.Services.SystemEventLogService.EnsureSchemaAndRetention();
                Form = new MenuOperador();
                Form.Show();
                Pump(500);
            }

            public void LoadModel()
            {
                Assert.True(TryLoadModel(8000), "El modelo no se cargó.");
            }

            public bool TryLoadModel(int ms, string scan = null)
            {
                var txt = (TextBox)Get(Form, "txtModelo");
                txt.Text = scan ?? Modelo;
                Call(Form, "txtModelo_KeyPress", txt, new KeyPressEventArgs((char)Keys.Return));
                return Until(() => !txt.Enabled, ms);
            }

            public int Count(string sql = "SELECT COUNT(*) FROM Procesada WHERE NumParte = @m")
            {
                using (var c = new SQLiteConnection("Data Source=" + Db + ";Version=3;"))
                {
                    c.Open();
                    using (var cmd = new SQLiteCommand(sql, c)) { cmd.Parameters.AddWithValue("@m", Modelo); return Convert.ToInt32(cmd.ExecuteScalar()); }
                }
            }

            public void Scan(string codigo)
            {
                var txt = (TextBox)Get(Form, "txtCodigo");
                txt.Text = codigo;
                Call(Form, "txtCodigo_KeyPress", txt, new KeyPressEventArgs((char)Keys.Return));
                Pump(800);
            }

            /// <summary>Reporte rows (MySQL) written for a part number since the station was built.</summary>
            public int Reportes(string numParte)
            {
                using (var c = new MySqlConnection(ConfigurationManager.ConnectionStrings["MySQLConnection"].ConnectionString))
                using (var cmd = new MySqlCommand("SELECT COUNT(*) FROM Reporte WHERE Id > @id AND CodigoQR = @m;", c))
                { c.Open(); cmd.Parameters.AddWithValue("@id", reporteId); cmd.Parameters.AddWithValue("@m", numParte); return Convert.ToInt32(cmd.ExecuteScalar()); }
            }

            public void Dispose()
            {
                // The supervisor's close prompt is not part of these tests.
                try
                {
                    Call(Form, "DetenerPlcr");
                    Call(Form, "DetenerTemporizador");
                    var puerto = (System.IO.Ports.SerialPort)Get(Form, "puerto");
                    if (puerto != null && puerto.IsOpen) puerto.Close();
                    Set(Form, "_allowClose", true); Form.Close(); Form.Dispose();
                }
                catch { }
                Pump(200);
                Program.dbPath = oldDb; Program.modelo = "";
                try
                {
                    using (var c = new MySqlConnection(ConfigurationManager.ConnectionStrings["MySQLConnection"].ConnectionString))
                    using (var cmd = new MySqlCommand("DELETE FROM Reporte WHERE Id > @id AND (CodigoQR LIKE @m OR numidpart LIKE @m);", c))
                    { c.Open(); cmd.Parameters.AddWithValue("@m", Modelo + "%"); cmd.Parameters.AddWithValue("@id", reporteId); cmd.ExecuteNonQuery(); }
                }
                catch { }
                try { File.Delete(Db); } catch { }
            }
        }

        // ---------------------------------------------------------------- PLC piece signals

        // Each PLC source, once connected, counts nothing at rest and exactly one piece per signal with the model
        // loaded: S7 M2.0 rising edge, S7-200 SMART MD10 change, Modbus register bit falling edge,
        // Modbus double [A] falling edge, NModbus coil 2049 rising edge.
        [Theory]
        [InlineData("S7", "s7_plc.py", "102", "pulse M2.0 400")]
        [InlineData("S7SMART", "s7_plc.py", "102", "incr MD10")]
        [InlineData("MODBUS", "modbus_plc.py", "502", "pulse hr10 400")]
        [InlineData("MODBUSDOUBLE", "modbus_plc.py", "502", "pulse hr10 400")]
        [InlineData("NMODBUS", "modbus_plc.py", "502", "pulse coil2049 400")]
        public void EachPlcSignalCountsOnePiece(string fuente, string script, string port, string pulse)
        {
            string host = NewHost();
            using (var plc = new StandIn(script, port, "--host", host))
            using (var st = new Station("PIEZA PRUEBA LH", s =>
            {
                Program.iptcp = host;
                if (fuente == "S7") Program.tcpM = "SI";
                if (fuente == "S7SMART") Program.plc_tcps7net = "SI";
                if (fuente == "MODBUS") Program.tcp = "SI";
                if (fuente == "MODBUSDOUBLE") Program.plc_modbusdouble = "SI";
                if (fuente == "NMODBUS") Program.plc_tcpModbuschida = "SI";
            }))
            {
                st.LoadModel();
                Assert.True(Until(() => plc.Output.Contains("cliente conectado"), 5000), plc.Output);
                Pump(1200);
                // The line at rest counts nothing when the link comes up.
                int before = st.Count();
                Assert.Equal(0, before);
                plc.Send(pulse);
                Assert.True(Until(() => st.Count() == before + 1, 6000), fuente + ": la señal no contó pieza.");
                Pump(1500);
                Assert.Equal(before + 1, st.Count());
            }
        }

        // Edge rule of the S7 MB2 path: a level already high at connect is only the baseline, a
        // level held high counts once, and only a new rising edge counts again.
        [Fact]
        public void S7CountsRisingEdgesOnly()
        {
            string host = NewHost();
            using (var plc = new StandIn("s7_plc.py", "102", "--host", host, "M2.0=1"))
            using (var st = new Station("PIEZA PRUEBA LH", s => { Program.iptcp = host; Program.tcpM = "SI"; }))
            {
                st.LoadModel();
                Pump(2000);
                Assert.Equal(0, st.Count());
                plc.Send("M2.0=0"); Pump(600);
                plc.Send("M2.0=1");
                Assert.True(Until(() => st.Count() == 1, 5000));
                Pump(1500);
                Assert.Equal(1, st.Count());
                plc.Send("M2.0=0"); Pump(600); plc.Send("M2.0=1");
                Assert.True(Until(() => st.Count() == 2, 5000));
            }
        }

        // Modbus double: at most 2 OK signals in 20 s; the third is refused. A [B] signal with an
        // LH description is not counted.
        [Fact]
        public void ModbusDoubleHoldsTwoPerWindowAndChecksSide()
        {
            string host = NewHost();
            using (var plc = new StandIn("modbus_plc.py", "502", "--host", host))
            using (var st = new Station("PIEZA PRUEBA LH", s => { Program.iptcp = host; Program.plc_modbusdouble = "SI"; }))
            {
                st.LoadModel();
                Assert.True(Until(() => plc.Output.Contains("cliente conectado"), 5000));
                Pump(800);
                plc.Send("hr10=2"); Pump(700); plc.Send("hr10=0"); Pump(1200); // [B]
                Assert.Equal(0, st.Count());
                for (int i = 0; i < 3; i++) { plc.Send("hr10=1"); Pump(700); plc.Send("hr10=0"); Pump(1200); }
                Assert.Equal(2, st.Count());
            }
        }

        // CH340 line (com=SI): "encendido" counts; "aceptado" within 15 s is held by the cooldown;
        // other text is only logged.
        [Fact]
        public void Ch340LineCountsAndCooldownHolds()
        {
            RequirePtyShim();
            string link = Path.Combine(Path.GetTempPath(), "sig-ch340-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            using (var line = new StandIn("ch340_line.py", "--link", link))
            using (var st = new Station("PIEZA PRUEBA LH", s => { SetAppSetting("CH340SerialPort", link); Program.COM = "SI"; }))
            {
                st.LoadModel();
                Assert.True(((System.IO.Ports.SerialPort)Get(st.Form, "puerto")).IsOpen);
                line.Send("otra cosa");
                Pump(1000);
                Assert.Equal(0, st.Count());
                line.Send("encendido");
                Assert.True(Until(() => st.Count() == 1, 5000), "encendido no contó pieza.");
                line.Send("aceptado");
                Pump(1500);
                Assert.Equal(1, st.Count());
            }
            SetAppSetting("CH340SerialPort", null);
            File.Delete(link);
        }

        // ---------------------------------------------------------------- device integrations

        // FX3G: without a valid WO and material the run does not start and M20 stays 0 (red
        // panel); with the SAP stand-in's WO the permit M20=1 is written and read back, a tray Y6
        // edge counts the [A] piece, and losing the link shows the red panel.
        [Fact]
        public void Fx3gPermitTraysAndLostLink()
        {
            RequirePtyShim();
            string link = Path.Combine(Path.GetTempPath(), "sig-fx3g-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            var fx = new StandIn("fx3g_plc.py", "--link", link);
            try
            {
                // BVX-TEST-01 has the open work order WO5001 and its materials in stubs/sap.
                using (var st = new Station("TAPA PRUEBA LH", s => { SetAppSetting("Fx3gSerialPort", link); Program.plc_fx3g_serial = "SI"; }, "BVX-TEST-01"))
                {
                    Func<string> alerta = () =>
                    {
                        var panel = (Panel)Get(st.Form, "_fx3gAlertPanel");
                        return panel != null && panel.Visible ? ((Label)Get(st.Form, "_fx3gAlertLabel")).Text : "";
                    };
                    Assert.False(st.TryLoadModel(4000));
                    Assert.Contains("BLOQUEADO", alerta());
                    Assert.DoesNotContain("= ON", fx.Output);

                    Program.sap = 1; Program.workOrderSiNo = "SI";
                    MultiRunProfileStore.RefreshGeneralDefaults();
                    st.LoadModel();
                    Assert.True(Until(() => fx.Output.Contains("= ON"), 5000), fx.Output);
                    Assert.True(Until(() => alerta() == "", 3000), alerta());

                    fx.Send("pulse Y6 600");
                    Assert.True(Until(() => st.Count() == 1, 5000), "Y6 no contó pieza.");

                    fx.Dispose();
                    Assert.True(Until(() => alerta().Contains("PERDIDA"), 6000), "No apareció el panel rojo de FX3G.");
                }
            }
            finally
            {
                fx.Dispose();
                var service = typeof(MenuOperador).Assembly.GetType("BelreVex.Services.Fx3gSerialService");
                var instance = service.GetProperty("Instance").GetValue(null);
                service.GetMethod("Stop").Invoke(instance, new object[] { false });
                SetAppSetting("Fx3gSerialPort", null);
                File.Delete(link);
            }
        }

        // READQRM28: the BVS reader's QR on 36701 is counted and answered with an M2.0 pulse
        // (written 1, then 0) on the S7; a plain M2.0 edge never counts in this mode.
        [Fact]
        public void ReadQrM28CountsBvsQrAndPulsesM20()
        {
            string host = NewHost();
            string modelo = new Random().Next(10000, 99999) + "SG" + new Random().Next(100, 999);
            using (var plc = new StandIn("s7_plc.py", "102", "--host", host))
            using (var bvs = new StandIn("bvs_camera.py", "36701", "--host", host))
            using (var st = new Station("PIEZA L21C", s => { Program.iptcp = host; Program.ipcamaraqr = host; Program.readqrm28 = "SI"; }, modelo))
            {
                st.LoadModel();
                Assert.True(Until(() => bvs.Output.Contains("cliente conectado") && plc.Output.Contains("cliente conectado"), 8000));
                Pump(1500);
                plc.Send("pulse M2.0 400"); Pump(1500);
                Assert.Equal(0, st.Count());
                string label = modelo.Substring(0, 5) + " " + modelo.Substring(5) + "-C2-7";
                bvs.Send(label);
                Assert.True(Until(() => plc.Output.Contains("en 2 area 83 db 0: 01"), 6000), plc.Output);
                Assert.True(Until(() => plc.Output.Contains("en 2 area 83 db 0: 00"), 5000));
                Assert.Equal(1, st.Count());
            }
        }

        // S7 alarm (plc_s7_alarmado): M3.5 opens the modal and blocks counting; an engineer badge
        // is refused while M3.5 is on, accepted after it drops; each step is in the event log.
        [Fact]
        public void S7AlarmBlocksUntilEngineerAuthorises()
        {
            string host = NewHost();
            string ing = "SIGI" + Guid.NewGuid().ToString("N").Substring(0, 5);
            using (var plc = new StandIn("s7_plc.py", "102", "--host", host))
            using (var st = new Station("PIEZA PRUEBA LH", s => { Program.iptcp = host; Program.tcpM = "SI"; Program.plcS7Alarmado = "SI"; }))
            {
                using (var c = new SQLiteConnection("Data Source=" + st.Db + ";Version=3;"))
                using (var cmd = new SQLiteCommand("INSERT INTO Usuarios (Nomina, Nombre, TipoUsuario) VALUES (@n, 'Ing Prueba', 'Ingeniero');", c))
                { c.Open(); cmd.Parameters.AddWithValue("@n", ing); cmd.ExecuteNonQuery(); }
                st.LoadModel();
                Assert.True(Until(() => plc.Output.Contains("cliente conectado"), 5000));
                Pump(1000);
                // The modal runs its own message loop, so the steps taken while it is open run
                // from a timer of that loop.
                Alerta alerta = null;
                int contadoBloqueado = -1;
                var pasos = new Queue<Func<bool>>(new Func<bool>[]
                {
                    () => { plc.Send("M3.5=1"); return true; },
                    () => (alerta = Application.OpenForms.OfType<Alerta>().FirstOrDefault()) != null,
                    () => { plc.Send("pulse M2.0 400"); return true; },
                    Esperar(1500),
                    () => { contadoBloqueado = st.Count(); Escanear(alerta, ing + "$*"); return true; },
                    () => { plc.Send("M3.5=0"); return true; },
                    Esperar(1000),
                    () => { Escanear(alerta, ing + "$*"); return true; },
                });
                var timer = new System.Windows.Forms.Timer { Interval = 50 };
                timer.Tick += (s, e) => { if (pasos.Count > 0 && pasos.Peek()()) pasos.Dequeue(); };
                timer.Start();
                Assert.True(Until(() => pasos.Count == 0 && alerta != null && (alerta.IsDisposed || !alerta.Visible), 15000), "El modal de alarma no se abrió o no se liberó.");
                timer.Stop();
                Assert.Equal(0, contadoBloqueado);
                Pump(500);
                plc.Send("pulse M2.0 400");
                Assert.True(Until(() => st.Count() == 1, 5000), "Tras autorizar, M2.0 no contó.");
                Assert.Equal(4, st.Count("SELECT COUNT(DISTINCT Paso) FROM SystemEventLog WHERE Paso IN ('S7_ALARMA_DETECTADA','S7_ALARMA_AUTORIZACION_RECHAZADA','S7_ALARMA_LIBERADA','S7_ALARMA_DESBLOQUEADA') AND NumeroParte = @m"));
            }
        }

        // ---------------------------------------------------------------- multi-part slots

        // Multi-part with 2 slots (ALVITOR signal): Iniciar gives each slot its own model from
        // ModeloEstacion (multi_slot 1 and 2); each completed M2.0 + M2.1 pair counts one piece in
        // each slot, and an edge without its partner waits for it.
        [Fact]
        public void TwoSlotsCountOnePiecePerM20M21Pair()
        {
            string host = NewHost();
            using (var plc = new StandIn("s7_plc.py", "102", "--host", host))
            using (var st = new Station("PIEZA PRUEBA LH", s =>
            {
                Program.iptcp = host; Program.tcpM = "SI"; Program.PartesSimultaneas = 2; Program.MultiPartSignalMode = "ALVITOR";
            }))
            {
                using (var c = new SQLiteConnection("Data Source=" + st.Db + ";Version=3;"))
                using (var cmd = new SQLiteCommand("UPDATE ModeloEstacion SET multi_slot = 1 WHERE modelo = @m; " +
                    "INSERT INTO ModeloEstacion (modelo, snp, area, modeloCliente, descripcion, multi_slot) VALUES (@m || 'R', 6, 'FRONTIER', @m || 'R-C', 'PIEZA PRUEBA RH', 2);", c))
                { c.Open(); cmd.Parameters.AddWithValue("@m", st.Modelo); cmd.ExecuteNonQuery(); }
                string modeloRh = st.Modelo + "R";
                Func<int> lh = () => st.Reportes(st.Modelo), rh = () => st.Reportes(modeloRh);

                Call(st.Form, "btnIniciar_Click", null, EventArgs.Empty);
                Assert.True(Until(() => (bool)Get(st.Form, "_multiPartStarted"), 8000), "La corrida multiparte no inició.");
                Assert.True(Until(() => plc.Output.Contains("cliente conectado"), 5000));
                Pump(1000);
                plc.Send("pulse M2.0 300"); Pump(800);
                plc.Send("pulse M2.0 300"); Pump(1200);
                Assert.Equal(0, lh() + rh());
                plc.Send("pulse M2.1 300");
                Assert.True(Until(() => lh() == 1 && rh() == 1, 6000), "La pareja M2.0 + M2.1 no contó en ambos slots.");
                Pump(1200);
                Assert.Equal(1, lh());
                plc.Send("pulse M2.1 300");
                Assert.True(Until(() => lh() == 2 && rh() == 2, 6000), "El M2.0 pendiente no formó pareja.");
            }
        }

        // Side-driven multi-part (2 slots, no ALVITOR signal): a side starts only with its
        // assigned keyboard/scanner connected. Slot 1's keyboard id typed in CONFIG SCANNER is not
        // among the connected devices, so the start stops and asks for the supervisor to reopen
        // the set-up; cancelled, the station stays unprepared with the scanner box closed.
        [Fact]
        public void SideDrivenStartNeedsTheAssignedDeviceConnected()
        {
            var motivos = new List<string>();
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                foreach (var f in Application.OpenForms.OfType<ModeloCambio>().ToList())
                { motivos.Add(((Label)Get(f, "lblMensaje")).Text); f.Close(); }
            };
            timer.Start();
            try
            {
                using (var st = new Station("PIEZA PRUEBA LH", s =>
                {
                    Program.PartesSimultaneas = 2;
                    Program.SaveMultiPartInputAssignments(new[]
                    {
                        new MultiPartInputAssignment { SlotIndex = 1, RoleCode = "NPLI0", KeyboardDeviceId = "USB\\VID_046D&PID_C31C\\KBDLH0001" },
                        new MultiPartInputAssignment { SlotIndex = 2, RoleCode = "NPLD0", ScannerDeviceId = "USB\\VID_05E0&PID_1200\\SCNRH0001" }
                    });
                }))
                {
                    Assert.True(Until(() => motivos.Count > 0, 5000), "No se pidió supervisor.");
                    Pump(300);
                    Assert.Equal(new[] { "Teclado de Slot 1 — Izquierdo no detectado — conecta al mismo puerto USB o reconfigura" }, motivos);
                    Assert.False((bool)Get(st.Form, "_multiPartPrepared"));
                    Assert.False(((TextBox)Get(st.Form, "txtCodigo")).Enabled);
                }
            }
            finally { timer.Stop(); }
        }

        // ---------------------------------------------------------------- traceability labels

        // Traceability (FINES, trazabilidad=SI): the internal label PN+WO+lote+serial of
        // ProduccionZenlanix comes first and is accepted only once it passed PIN (UPDATEENS is then
        // stamped); the customer label before it is refused, after it the piece counts.
        [Fact]
        public void InternalLabelFirstThenCustomerLabel()
        {
            string cs = ConfigurationManager.ConnectionStrings["MySQLConnection"].ConnectionString;
            Action<string, string> sql = (texto, iny) =>
            {
                using (var c = new MySqlConnection(cs))
                using (var cmd = new MySqlCommand(texto, c)) { c.Open(); cmd.Parameters.AddWithValue("@iny", iny); cmd.ExecuteNonQuery(); }
            };
            using (var st = new Station("PIEZA PRUEBA LH", s => { Program.modo = "FINES"; Program.trazabilidad = "SI"; }))
            {
                string iny = st.Modelo + "-INY";
                try
                {
                    sql("INSERT INTO ModeloPaint (NombreModelo, numpartens, numpartiny) VALUES (@iny, REPLACE(@iny, '-INY', ''), @iny); " +
                        "INSERT INTO ProduccionZenlanix (NUMBERPART, SERIALPART, BOX, WORKORDERINY, LOTEINY, created, UPDATEPIN) VALUES " +
                        "(@iny, '1', '1', 'WOT', 'LT', NOW(), NOW()), (@iny, '2', '1', 'WOT', 'LT', NOW(), NULL);", iny);
                    Assert.True(st.TryLoadModel(8000, st.Modelo + "$"), "El modelo no se cargó con su ayuda visual.");
                    Func<int, bool> ensamblada = serie =>
                    {
                        using (var c = new MySqlConnection(cs))
                        using (var cmd = new MySqlCommand("SELECT UPDATEENS IS NOT NULL FROM ProduccionZenlanix WHERE NUMBERPART = @iny AND SERIALPART = @s;", c))
                        { c.Open(); cmd.Parameters.AddWithValue("@iny", iny); cmd.Parameters.AddWithValue("@s", serie.ToString()); return Convert.ToInt32(cmd.ExecuteScalar()) == 1; }
                    };

                    st.Scan(st.Modelo);                       // customer label first: refused
                    st.Scan(iny + "+WOT+LT+2");               // internal label not through PIN: refused
                    Assert.Equal(0, st.Count());
                    Assert.False(ensamblada(2));
                    st.Scan(iny + "+WOT+LT+1");               // internal label: accepted
                    Assert.True(Until(() => ensamblada(1), 3000));
                    Assert.Equal(0, st.Count());
                    st.Scan(st.Modelo);                       // customer label: counts
                    Assert.True(Until(() => st.Count() == 1, 3000));
                    st.Scan(st.Modelo);                       // again without an internal label: refused
                    Assert.Equal(1, st.Count());
                }
                finally
                {
                    sql("DELETE FROM ProduccionZenlanix WHERE NUMBERPART = @iny; DELETE FROM ModeloPaint WHERE NombreModelo = @iny;", iny);
                }
            }
        }

        // ---------------------------------------------------------------- inspection and Eficiencia

        // Inspection mode: a defect number typed at the scanner is recorded in ProcesadaDefectos
        // under its catalogue name (a DefectoPaint row of the test's own) and counts as NG of the
        // run; Eficiencia opens TurnosGP12 in inspection and EnsambleJPH in assembly inspection.
        [Fact]
        public void DefectNumberIsRecordedAndEficienciaOpensItsWindow()
        {
            string defecto = "SIGT Grumo " + Guid.NewGuid().ToString("N").Substring(0, 8);
            Action<string> sql = texto =>
            {
                using (var c = new MySqlConnection(ConfigurationManager.ConnectionStrings["MySQLConnection"].ConnectionString))
                using (var cmd = new MySqlCommand(texto, c)) { c.Open(); cmd.Parameters.AddWithValue("@d", defecto); cmd.ExecuteNonQuery(); }
            };
            using (var st = new Station("PIEZA PRUEBA LH", s => { Program.inspeccion = "SI"; }))
            {
                try
                {
                    sql("INSERT INTO DefectoPaint (NombreDefecto) VALUES (@d);");
                    st.LoadModel();
                    var mapa = (Dictionary<int, string>)Get(st.Form, "mapaDefectos");
                    Assert.True(mapa.ContainsValue(defecto), "No se cargó el catálogo de defectos.");
                    st.Scan(mapa.Single(d => d.Value == defecto).Key.ToString());
                    Assert.True(Until(() => ContarDefectos(st, defecto) == 1, 3000), "El defecto no llegó a ProcesadaDefectos.");

                    int turnos = 0;
                    bool sinRegistros = false;
                    var timer = new System.Windows.Forms.Timer { Interval = 100 };
                    timer.Tick += (s, e) =>
                    {
                        foreach (var f in Application.OpenForms.OfType<BelreVex.Ventanas_Disyuntivas.TurnosGP12>().ToList())
                        { turnos++; sinRegistros |= f.Controls["lblNoData"] != null; f.Close(); }
                    };
                    timer.Start();
                    try { st.Scan("FS:MENU:EFICIENCIA"); } finally { timer.Stop(); }
                    Assert.Equal(1, turnos);
                    Assert.False(sinRegistros, "TurnosGP12 no mostró la pieza de la hora.");

                    Program.ensam_inspeccion = "SI";
                    st.Scan("FS:MENU:EFICIENCIA");
                    var jph = Application.OpenForms.OfType<BelreVex.Ventanas_Disyuntivas.EnsambleJPH>().SingleOrDefault();
                    Assert.NotNull(jph);
                    jph.Close();
                }
                finally { sql("DELETE FROM ReportePaintTR WHERE Tipo = @d; DELETE FROM DefectoPaint WHERE NombreDefecto = @d;"); }
            }
        }

        // Eficiencia in inspection (TurnosGP12): the grid's efficiency of an hour holding an OK and
        // a RETRABAJO row is the one its chart point shows.
        [Fact]
        public void TurnosGP12GridYGraficaDanLaMismaEficiencia()
        {
            string pieza = "SIGP-" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
            DateTime ahora = DateTime.Now;
            Action<string> sql = texto =>
            {
                using (var c = new MySqlConnection(ConfigurationManager.ConnectionStrings["MySQLConnection"].ConnectionString))
                using (var cmd = new MySqlCommand(texto, c))
                {
                    c.Open();
                    cmd.Parameters.AddWithValue("@p", pieza);
                    cmd.Parameters.AddWithValue("@f", ahora.Date);
                    cmd.Parameters.AddWithValue("@h", ahora.TimeOfDay);
                    cmd.ExecuteNonQuery();
                }
            };
            try
            {
                sql("INSERT INTO ModeloPaint (NombreModelo, numpart, JPH) VALUES (@p, @p, 10);");
                sql("INSERT INTO ReportePaintTR (NumParte, CodPieza, Fecha, Hora, Tipo) VALUES (@p, @p, @f, @h, 'OK'), (@p, @p, @f, @h, 'RETRABAJO');");
                using (var turnos = new BelreVex.Ventanas_Disyuntivas.TurnosGP12(pieza))
                {
                    var chart = (System.Windows.Forms.DataVisualization.Charting.Chart)Get(turnos, "chartGP12");
                    double x = ahora.Date.AddHours(ahora.Hour).ToOADate();
                    var punto = chart.Series.Single(se => se.Name == "Eficiencia x Hora (%)").Points.Single(pt => Math.Abs(pt.XValue - x) < 1e-6);
                    Assert.Equal("10%", punto.Label);
                    var grid = (DataGridView)(chart.Parent ?? turnos).Controls["panelOps"].Controls["gridOps"];
                    var fila = ((DataTable)grid.DataSource).Rows.Cast<DataRow>().Single(r => (string)r["Hora"] == ahora.ToString("HH:00"));
                    Assert.Equal(punto.Label, fila["Eficiencia"]);
                }
            }
            finally { sql("DELETE FROM ReportePaintTR WHERE CodPieza = @p; DELETE FROM ModeloPaint WHERE NombreModelo = @p;"); }
        }

        static int ContarDefectos(Station st, string defecto)
        {
            using (var c = new SQLiteConnection("Data Source=" + st.Db + ";Version=3;"))
            using (var cmd = new SQLiteCommand("SELECT COUNT(*) FROM ProcesadaDefectos WHERE NumSerie = 'PIEZA PRUEBA LH' AND Defecto = @d;", c))
            { c.Open(); cmd.Parameters.AddWithValue("@d", defecto); return Convert.ToInt32(cmd.ExecuteScalar()); }
        }

        // ---------------------------------------------------------------- footer menu, Sliding and FINA

        // Footer menu: "FS:MENU" opens the MENU button's QR panel and "FS:MENU:CLOSE" hides it;
        // an unknown or disabled command (Resumen without inspection) opens nothing; Detalles WO
        // opens dgvWO both from its FS:MENU:DETALLESWO scan and from its row of the panel; WO
        // abiertas, Sliding and Reiniciar corrida run from their scans.
        [Fact]
        public void FooterMenuCommandsFromScanAndPanel()
        {
            using (var st = new Station("TAPA PRUEBA LH", s => { Program.sap = 1; Program.workOrderSiNo = "SI"; }, "BVX-TEST-01"))
            {
                st.LoadModel();
                var txt = (TextBox)Get(st.Form, "txtCodigo");
                Action<string> escanear = codigo =>
                {
                    txt.Text = codigo;
                    Call(st.Form, "txtCodigo_KeyPress", txt, new KeyPressEventArgs((char)Keys.Return));
                    Pump(300);
                };
                // dgvWO is modal: a timer of its loop records and closes it.
                int abiertos = 0, wop = 0;
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (s, e) =>
                {
                    foreach (var f in Application.OpenForms.OfType<dgvWO>().ToList()) { abiertos++; f.Close(); }
                    foreach (var f in Application.OpenForms.OfType<WOPForm>().ToList()) { wop++; f.Close(); }
                };
                timer.Start();
                try
                {
                    escanear("FS:MENU");
                    var panel = (Panel)Get(st.Form, "_footerQrMenuPanel");
                    Assert.True(panel.Visible);
                    escanear("FS:MENU:CLOSE");
                    Assert.False(panel.Visible);

                    escanear("FS:MENU:NOEXISTE");
                    escanear("FS:MENU:RESUMEN");
                    Assert.Equal(0, abiertos);
                    Assert.Empty(Application.OpenForms.OfType<OperadorRes>());

                    escanear("FS:MENU:DETALLESWO");
                    Assert.Equal(1, abiertos);

                    escanear("FS:MENU");
                    var fila = panel.Controls.OfType<Panel>().Single(r => r.Controls.OfType<Label>().Any(l => l.Text == "Detalles WO"));
                    typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(fila, new object[] { EventArgs.Empty });
                    Pump(300);
                    Assert.Equal(2, abiertos);
                    Assert.False(panel.Visible);

                    // WO abiertas: the open work orders of the SAP stand-in in WOPForm.
                    escanear("FS:MENU:WOABIERTAS");
                    Assert.True(Until(() => wop == 1, 8000), "WOPForm no se abrió.");

                    // Sliding: InicioSliding offers the model's offline BOM and saves the chosen
                    // component, line and lot in SlidingTraza.
                    using (var c = new SQLiteConnection("Data Source=" + st.Db + ";Version=3;"))
                    using (var cmd = new SQLiteCommand("INSERT INTO BomOffline (Parent, Component1, Description1) VALUES (@m, 'MAT-SIG-1', 'COMPONENTE PRUEBA');", c))
                    { c.Open(); cmd.Parameters.AddWithValue("@m", st.Modelo); cmd.ExecuteNonQuery(); }
                    escanear("FS:MENU:SLIDING");
                    var sliding = Application.OpenForms.OfType<BelreVex.Ventanas_Disyuntivas.InicioSliding>().Single();
                    var opciones = (ComboBox)Get(sliding, "comboOpciones");
                    var lineas = (ComboBox)Get(sliding, "comboLinea");
                    Assert.True(Until(() => opciones.Items.Count > 1 && lineas.Items.Count > 1, 5000), "InicioSliding sin opciones.");
                    opciones.SelectedIndex = 1; lineas.SelectedIndex = 1;
                    var lote = (TextBox)Get(sliding, "loteTextBox");
                    lote.Text = "LT-" + st.Modelo; lote.ForeColor = System.Drawing.Color.Black;
                    Call(sliding, "btnAceptar_Click", null, EventArgs.Empty);
                    Assert.True(Until(() => st.Count("SELECT COUNT(*) FROM SlidingTraza WHERE Lote = 'LT-' || @m") == 1, 3000), "SlidingTraza sin registro.");
                    sliding.Close();

                    // Reiniciar corrida: an engineer's nómina in ModeloCambio ends the run and the
                    // station waits for a model again.
                    string ing = "SIGI" + Guid.NewGuid().ToString("N").Substring(0, 5);
                    using (var c = new SQLiteConnection("Data Source=" + st.Db + ";Version=3;"))
                    using (var cmd = new SQLiteCommand("INSERT INTO Usuarios (Nomina, Nombre, TipoUsuario) VALUES (@n, 'Ing Prueba', 'Ingeniero');", c))
                    { c.Open(); cmd.Parameters.AddWithValue("@n", ing); cmd.ExecuteNonQuery(); }
                    var confirmar = new System.Windows.Forms.Timer { Interval = 100 };
                    confirmar.Tick += (s, e) =>
                    {
                        foreach (var f in Application.OpenForms.OfType<ModeloCambio>().ToList())
                        { ((TextBox)Get(f, "tbNomina")).Text = ing; Call(f, "Validar"); }
                    };
                    confirmar.Start();
                    try { escanear("FS:MENU:REINICIAR"); } finally { confirmar.Stop(); }
                    Assert.Equal("", Program.modelo);
                    Assert.True(((TextBox)Get(st.Form, "txtModelo")).Enabled);
                }
                finally { timer.Stop(); }
            }
        }

        // Sliding: a material picked after the material box was emptied and left (its placeholder
        // back in gray) is saved in SlidingTraza.
        [Fact]
        public void SlidingGuardaElMaterialElegidoTrasVaciarLaCaja()
        {
            string db = Path.Combine(Path.GetTempPath(), "sig-" + Guid.NewGuid().ToString("N") + ".db");
            string modelo = "SIGS-" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
            string oldDb = Program.dbPath, oldModelo = Program.modelo, oldCliente = Program.clientem;
            using (var c = new SQLiteConnection("Data Source=" + db + ";Version=3;"))
            {
                c.Open();
                using (var cmd = new SQLiteCommand(EsquemaRespaldo(), c)) cmd.ExecuteNonQuery();
                using (var cmd = new SQLiteCommand("INSERT INTO BomOffline (Parent, Component1, Description1) VALUES (@m, 'MAT-SIG-2', 'COMPONENTE PRUEBA');", c))
                { cmd.Parameters.AddWithValue("@m", modelo); cmd.ExecuteNonQuery(); }
            }
            Program.dbPath = db; Program.modelo = modelo; Program.clientem = "";
            var sliding = new BelreVex.Ventanas_Disyuntivas.InicioSliding();
            try
            {
                sliding.Show();
                var opciones = (ComboBox)Get(sliding, "comboOpciones");
                var lineas = (ComboBox)Get(sliding, "comboLinea");
                Assert.True(Until(() => opciones.Items.Count > 1 && lineas.Items.Count > 1, 5000), "InicioSliding sin opciones.");
                opciones.Text = "";
                typeof(Control).GetMethod("OnLostFocus", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(opciones, new object[] { EventArgs.Empty });
                opciones.SelectedIndex = 1; lineas.SelectedIndex = 1;
                var lote = (TextBox)Get(sliding, "loteTextBox");
                lote.Text = "LT-" + modelo; lote.ForeColor = System.Drawing.Color.Black;
                Call(sliding, "btnAceptar_Click", null, EventArgs.Empty);
                Assert.True(Until(() =>
                {
                    using (var c = new SQLiteConnection("Data Source=" + db + ";Version=3;"))
                    using (var cmd = new SQLiteCommand("SELECT COUNT(*) FROM SlidingTraza WHERE Lote = 'LT-' || @m", c))
                    { c.Open(); cmd.Parameters.AddWithValue("@m", modelo); return Convert.ToInt32(cmd.ExecuteScalar()) == 1; }
                }, 3000), "SlidingTraza sin registro.");
            }
            finally
            {
                sliding.Close(); sliding.Dispose();
                Program.dbPath = oldDb; Program.modelo = oldModelo; Program.clientem = oldCliente;
                SQLiteConnection.ClearAllPools();
                try { File.Delete(db); } catch { }
            }
        }

        static Func<bool> Esperar(int ms)
        {
            Stopwatch sw = null;
            return () => (sw ?? (sw = Stopwatch.StartNew())).ElapsedMilliseconds >= ms;
        }

        static void Escanear(Alerta alerta, string texto)
        {
            var tb = (TextBox)Get(alerta, "tbNomina");
            tb.Text = texto;
            Call(alerta, "tbNomina_KeyPress", tb, new KeyPressEventArgs((char)Keys.Return));
        }

        // FINA: each M2.0 pulse reserves the next cell (yellow, pending operator scan) instead of
        // counting; a scan from an unidentified scanner is refused.
        [Fact]
        public void FinaPulsesReserveCellsAndScansNeedARole()
        {
            string host = NewHost();
            using (var plc = new StandIn("s7_plc.py", "102", "--host", host))
            using (var st = new Station("PIEZA PRUEBA LH", s => { Program.iptcp = host; Program.finaIntegration = "SI"; }))
            {
                st.LoadModel();
                Assert.True(Until(() => plc.Output.Contains("cliente conectado"), 5000));
                Pump(1000);
                plc.Send("pulse M2.0 400"); Pump(1200);
                plc.Send("pulse M2.0 400");
                var celdas = (List<int>)Get(st.Form, "estadoCeldas");
                Assert.True(Until(() => celdas.Count(x => x == 3) == 2, 5000));
                Assert.Equal(new[] { 3, 3 }, celdas.Take(2).ToArray());
                Assert.Equal(0, st.Count());
                bool ok = false;
                object[] args = { st.Modelo, ok };
                Assert.True((bool)Call(st.Form, "TryHandleFinaPieceScan", args));
                Pump(300);
                Assert.Equal(2, celdas.Count(x => x == 3));
                Assert.Equal(0, st.Count());
            }
        }

        // FINA role check with the scanners set in CONFIG SCANNER: a scan typed at the keyboard
        // carries no device identification and is refused as unidentified; one device set for both
        // roles is refused as a duplicate before any identification. The PLC's pending cell stays
        // pending and nothing counts.
        [Theory]
        [InlineData("USB\\VID_05E0&PID_1200\\QAS00001", "sin identificación")]
        [InlineData("USB\\VID_05E0&PID_1200\\OPR00001", "duplicada")]
        public void FinaRefusesUnidentifiedScanAndDuplicateScanners(string calidad, string alerta)
        {
            string host = NewHost();
            using (var plc = new StandIn("s7_plc.py", "102", "--host", host))
            using (var st = new Station("PIEZA PRUEBA LH", s =>
            {
                Program.iptcp = host; Program.finaIntegration = "SI";
                Program.OperatorScannerDeviceId = MultiPartRoleCatalog.NormalizeDeviceId("USB\\VID_05E0&PID_1200\\OPR00001");
                Program.QaScannerDeviceId = MultiPartRoleCatalog.NormalizeDeviceId(calidad);
            }))
            {
                st.LoadModel();
                Assert.True(Until(() => plc.Output.Contains("cliente conectado"), 5000));
                Pump(1000);
                plc.Send("pulse M2.0 400");
                var celdas = (List<int>)Get(st.Form, "estadoCeldas");
                Assert.True(Until(() => celdas.Count(x => x == 3) == 1, 5000));
                st.Scan(st.Modelo);
                Assert.Contains(alerta, (string)Get(st.Form, "_cajaFlowAlertText"));
                Assert.Equal(1, celdas.Count(x => x == 3));
                Assert.Equal(0, st.Count());
            }
        }
    }
}
