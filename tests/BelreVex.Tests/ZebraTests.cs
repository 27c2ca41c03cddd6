/*
 * Starts a Python printer script on a loopback address as an xUnit class fixture and sets the
 * status it reports by writing commands to a control file. The tests point the static
 * Program.ZebraMonitorIp at that address. They check that ZebraStatusProvider reports ribbon,
 * paper and pause flags, an unreachable configured IP comes back offline, ribbon scans are written
 * to MySQL or to a local SQLite file when MySQL cannot be reached, and the ribbon dialog accepts
 * only resin codes after the printer recovers. Because Program state is static and shared, some
 * tests put back the values they change in finally blocks.
 */
using System;
using System.Configuration;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using BelreVex.ZebraMonitor;
using MySql.Data.MySqlClient;
using Xunit;

namespace BelreVex.Tests
{
    /// <summary>
    /// The stand-in Zebra (stubs/devices/zebra_printer.py) on its own loopback address, port 9100,
    /// driven by its control file; zebra_monitor_ip points at it.
    /// </summary>
    public sealed class ZebraStandIn : IDisposable
    {
        public const string Ip = "127.0.38.1";
        private readonly Process proc;
        /// <summary>
        /// Each fixture instance gets its own control file name, so two running instances never
        /// read each other's commands.
        /// </summary>
        public readonly string Ctl = Path.Combine(Path.GetTempPath(), "zebra-test-" + Guid.NewGuid().ToString("N") + ".ctl");

        public ZebraStandIn() : this(Ruta()) { }

        private ZebraStandIn(string script)
        {
            proc = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" 9100 --host {Ip} --ctl \"{Ctl}\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            proc.OutputDataReceived += (s, e) => { };   // its log is drained, so it never blocks on a full pipe
            proc.BeginOutputReadLine();
            // Polls about every 100 ms, up to 50 times, until a TCP connect succeeds, then waits
            // 200 ms more. An exited process is reported along with its stderr.
            for (int i = 0; i < 50 && !Escucha(); i++) Thread.Sleep(100);
            Thread.Sleep(200);
            if (proc.HasExited)
                throw new InvalidOperationException("La Zebra de prueba no arranco en " + Ip + ":9100: " + proc.StandardError.ReadToEnd());
        }

        /// <summary>
        /// CallerFilePath is filled in at compile time, so the script path is found relative to
        /// this source file and not to the working directory.
        /// </summary>
        private static string Ruta([CallerFilePath] string here = "") =>
            Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here), "..", "..", "stubs", "devices", "zebra_printer.py"));

        private static bool Escucha()
        {
            // A completed connect counts as listening, and the connection is closed at once. A
            // refused or failed connect throws, which is read as not listening.
            try { using (var c = new TcpClient(Ip, 9100)) return true; } catch { return false; }
        }

        /// <summary>Applies "ribbon_out=1"-style commands and waits until the stand-in has taken them.</summary>
        public void Estado(string comandos)
        {
            // Spaces become newlines, so "ribbon_out=1 paper_out=0" is written as one command per
            // line.
            File.WriteAllText(Ctl, comandos.Replace(' ', '\n') + "\n");
            // The wait ends when the script deletes the control file, or after about 2.5 s. The
            // extra 150 ms lets the new state take effect before the next status read.
            for (int i = 0; i < 50 && File.Exists(Ctl); i++) Thread.Sleep(50);
            Thread.Sleep(150);
        }

        public void Dispose()
        {
            // Kill can throw if the process exits between the check and the call. The exception is
            // swallowed so fixture teardown never fails.
            try { if (!proc.HasExited) proc.Kill(); } catch { }
            proc.Dispose();
        }
    }

    // The Zebra ribbon monitor: ZebraStatusProvider reads ~HS / getvar of the printer at
    // zebra_monitor_ip; ribbon changes go to ZebraRibbonCambios in MySQL, or SQLite when MySQL is down.
    public class ZebraTests : IClassFixture<ZebraStandIn>
    {
        /// <summary>
        /// The class fixture is one process shared by every test here, so the printer state set by
        /// one test stays in place until another test changes it.
        /// </summary>
        private readonly ZebraStandIn zebra;
        public ZebraTests(ZebraStandIn zebra) { this.zebra = zebra; }

        /// <summary>
        /// The last case sets all three flags: each flag is still reported, but the message is "Sin
        /// ribbon", so ribbon out wins the message.
        /// </summary>
        [Theory]
        [InlineData("ribbon_out=0 paper_out=0 paused=0", false, false, false, "OK (~HS 030)")]
        [InlineData("ribbon_out=1 paper_out=0 paused=0", true, false, false, "Sin ribbon")]
        [InlineData("ribbon_out=0 paper_out=1 paused=0", false, true, false, "Sin media/papel")]
        [InlineData("ribbon_out=0 paper_out=0 paused=1", false, false, true, "Pausada")]
        [InlineData("ribbon_out=1 paper_out=1 paused=1", true, true, true, "Sin ribbon")]
        public void MonitorLeeElEstadoDeLaZebraConfigurada(string estado, bool ribbon, bool papel, bool pausa, string mensaje)
        {
            zebra.Estado(estado);
            Program.ZebraMonitorIp = ZebraStandIn.Ip;
            var s = new ZebraStatusProvider("PRINTERSINGLE").ReadRibbonStatus();
            // The provider's message is the assert text, so a failed connect shows its reason.
            Assert.True(s.IsOnline, s.Message);
            Assert.Equal(ZebraStandIn.Ip + ":9100", s.Endpoint);
            Assert.Equal(ribbon, s.IsRibbonOut);
            Assert.Equal(papel, s.IsPaperOut);
            Assert.Equal(pausa, s.IsPaused);
            Assert.Equal(mensaje, s.Message);
        }

        [Fact]
        public void ImpresoraInalcanzableEnIpConfiguradaEsFueraDeLinea()
        {
            // Nothing listens on 127.0.38.2:9100; a configured IP is the only endpoint tried.
            Program.ZebraMonitorIp = "127.0.38.2";
            try
            {
                var s = new ZebraStatusProvider("PRINTERSINGLE").ReadRibbonStatus();
                Assert.False(s.IsOnline);
                // Even when offline, the endpoint that was tried is reported with port 9100.
                Assert.Equal("127.0.38.2:9100", s.Endpoint);
            }
            finally { Program.ZebraMonitorIp = ZebraStandIn.Ip; }
        }

        [Fact]
        public void CambioDeRibbonVaAMySqlYASqliteSiMySqlNoResponde()
        {
            // The empty temp file becomes the SQLite database that the offline save writes to.
            string db = Path.GetTempFileName();
            string viejaDb = Program.dbPath;
            string codigo = "JXB" + Guid.NewGuid().ToString("N").Substring(0, 10);
            Program.dbPath = db;
            Program.nomina = "T-ZEBRA";
            try
            {
                // With MySQL reachable, exactly one RIBBON_SCAN row must exist for this code under
                // the T-ZEBRA payroll number set above.
                var r1 = ZebraRibbonRepository.SaveRibbonScan(codigo, "PRINTERSINGLE", "prueba");
                Assert.True(r1.MySqlSaved, r1.Message);
                using (var c = Conexion.ObtenerConexion())
                {
                    c.Open();
                    var cmd = new MySqlCommand("SELECT COUNT(*) FROM ZebraRibbonCambios WHERE ribbon_codigo=@c AND evento='RIBBON_SCAN' AND usuario_nomina='T-ZEBRA'", c);
                    cmd.Parameters.AddWithValue("@c", codigo);
                    Assert.Equal(1L, Convert.ToInt64(cmd.ExecuteScalar()));
                    cmd.CommandText = "DELETE FROM ZebraRibbonCambios WHERE ribbon_codigo=@c";
                    cmd.ExecuteNonQuery();
                }

                // The same code is saved again with MySQL unreachable. The local row keeps the
                // caller's "prueba" detail followed by a pending-MySQL marker.
                var r2 = MySqlCaido(() => ZebraRibbonRepository.SaveRibbonScan(codigo, "PRINTERSINGLE", "prueba"));
                Assert.False(r2.MySqlSaved);
                Assert.True(r2.LocalSaved, r2.Message);
                using (var c = new SQLiteConnection("Data Source=" + db + ";Version=3;"))
                {
                    c.Open();
                    var cmd = new SQLiteCommand("SELECT detalle FROM ZebraRibbonCambios WHERE ribbon_codigo=@c AND evento='RIBBON_SCAN'", c);
                    cmd.Parameters.AddWithValue("@c", codigo);
                    Assert.StartsWith("prueba | Pendiente MySQL: ", Convert.ToString(cmd.ExecuteScalar()));
                }
            }
            finally
            {
                Program.dbPath = viejaDb;
                // Pooled SQLite connections can keep the file open. Clearing the pools lets
                // File.Delete remove it.
                SQLiteConnection.ClearAllPools();
                File.Delete(db);
            }
        }

        // The ribbon-out dialog takes only a resin ribbon (JXB…) and only once the printer no longer
        // reports ribbon out; then the change is in MySQL and the dialog is resolved.
        [Theory]
        [InlineData("ABC-123", 0, false, "Ribbon incorrecto. Debe ser ribbon de resina e iniciar con JXB.")]
        [InlineData("JXB-", 1, false, "La impresora aun manda RIBBON OUT. Cambie el ribbon y escanee de nuevo.")]
        [InlineData("jxb-", 0, true, "")]
        public void DialogoDeRibbonAceptaSoloRibbonDeResinaConLaImpresoraRecuperada(string prefijo, int ribbonOut, bool resuelto, string mensaje)
        {
            string codigo = prefijo + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Cases: "ABC-123" fails the prefix check. "JXB-" with ribbon_out=1 is refused because
            // the printer still reports ribbon out. Lowercase "jxb-" with ribbon_out=0 is
            // accepted, so the prefix check ignores case.
            zebra.Estado("ribbon_out=" + ribbonOut);
            Program.ZebraMonitorIp = ZebraStandIn.Ip;
            var estado = new ZebraStatusProvider("PRINTERSINGLE").ReadRibbonStatus();
            using (var dlg = new ZebraRibbonValidationForm("PRINTERSINGLE", estado))
            {
                // Reflection fills the private txtRibbon box and calls the private SaveRibbon, as
                // a scan would, without showing the form.
                var t = typeof(ZebraRibbonValidationForm);
                var f = BindingFlags.Instance | BindingFlags.NonPublic;
                ((System.Windows.Forms.TextBox)t.GetField("txtRibbon", f).GetValue(dlg)).Text = codigo;
                t.GetMethod("SaveRibbon", f).Invoke(dlg, null);
                Assert.Equal(resuelto, dlg.WasResolved);
                if (!resuelto)
                    Assert.Equal(mensaje, ((System.Windows.Forms.Label)t.GetField("lblStatus", f).GetValue(dlg)).Text);
            }
            using (var c = Conexion.ObtenerConexion())
            {
                c.Open();
                var cmd = new MySqlCommand("DELETE FROM ZebraRibbonCambios WHERE ribbon_codigo=@c", c);
                cmd.Parameters.AddWithValue("@c", codigo);
                // The delete count is also the check: one MySQL row only when the dialog resolved,
                // none when it refused.
                Assert.Equal(resuelto ? 1 : 0, cmd.ExecuteNonQuery());
            }
        }

        /// <summary>Runs f with the MySQLConnection setting pointing at a port where no server listens.</summary>
        private static T MySqlCaido<T>(Func<T> f)
        {
            // Connection string settings loaded by ConfigurationManager are read-only at runtime.
            // Clearing the element's private read-only flags lets the setter below change the
            // connection string.
            var cs = ConfigurationManager.ConnectionStrings["MySQLConnection"];
            string original = cs.ConnectionString;
            foreach (var campo in typeof(ConfigurationElement).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
                if (campo.FieldType == typeof(bool) && campo.Name.IndexOf("readonly", StringComparison.OrdinalIgnoreCase) >= 0)
                    campo.SetValue(cs, false);
            // Port 1 with a 2-second connect timeout makes the MySQL attempt fail quickly.
            cs.ConnectionString = "Server=127.0.0.1;Port=1;Database=trazabilidad;Uid=belrevex;Pwd=belrevex;Connect Timeout=2;SslMode=None";
            // The original connection string is put back even if f throws, so later tests reach
            // the real server.
            try { return f(); }
            finally { cs.ConnectionString = original; }
        }
    }
}
