using System;
using System.Configuration;
using System.Data.Odbc;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using Xunit;

namespace BelreVex.Tests
{
    // Jobs 26-28 of MenuOperador not covered by SignalTests: INYECCION's consecutive numbering of
    // single labels (ProduccionZenlanix), the DPR alert, the low-material alert after "Actualizar
    // SAP", the inactivity alert (Alerta2), and the footer commands Limpiar cola and Eliminar.
    // MenuOperador is a form, so these tests need a display.
    public class MenuTests
    {
        static readonly string Root = FindRoot();
        static readonly string MySql = ConfigurationManager.ConnectionStrings["MySQLConnection"].ConnectionString;

        static string FindRoot([CallerFilePath] string self = "")
        {
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(self), "..", ".."));
        }

        static object Get(object o, string name)
        {
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (f != null) return f.GetValue(o);
            }
            throw new MissingMemberException(name);
        }

        static object Call(object o, string name, params object[] args)
        {
            return o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(o, args);
        }

        static void Pump(int ms)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms) { Application.DoEvents(); System.Threading.Thread.Sleep(10); }
        }

        static bool Until(Func<bool> cond, int ms)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms) { if (cond()) return true; Application.DoEvents(); System.Threading.Thread.Sleep(20); }
            return cond();
        }

        static void MySqlRun(string sql, params object[] pares)
        {
            using (var c = new MySqlConnection(MySql))
            using (var cmd = new MySqlCommand(sql, c))
            {
                for (int i = 0; i < pares.Length; i += 2) cmd.Parameters.AddWithValue((string)pares[i], pares[i + 1]);
                c.Open(); cmd.ExecuteNonQuery();
            }
        }

        /// <summary>A station database with the program's own schema (Program.2.cs) holding one
        /// model and an engineer, and the Program settings of a FRONTIER station.</summary>
        sealed class Station : IDisposable
        {
            public readonly string Db = Path.Combine(Path.GetTempPath(), "menu-" + Guid.NewGuid().ToString("N") + ".db");
            public readonly string Modelo, Ingeniero = "MJI" + Guid.NewGuid().ToString("N").Substring(0, 6);
            public readonly MenuOperador Form;
            readonly string oldDb = Program.dbPath;

            public Station(Action settings, string modelo = null, int snp = 6)
            {
                Modelo = modelo ?? "MJT" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
                var m = Regex.Match(File.ReadAllText(Path.Combine(Root, "src", "Program.2.cs")), "string queryCreateModo = @\"(?<sql>(?:[^\"]|\"\")*)\";");
                Assert.True(m.Success);
                Exec(m.Groups["sql"].Value.Replace("\"\"", "\""));
                Exec("INSERT INTO ModeloEstacion (modelo, snp, area, modeloCliente, descripcion) VALUES (@m, " + snp + ", 'FRONTIER', @m || '-C', 'PIEZA MENU'); " +
                     "INSERT INTO Usuarios (Nomina, Nombre, TipoUsuario) VALUES (@i, 'Ing Menu', 'Ingeniero');");
                Program.dbPath = Db;
                Program.modo = "FRONTIER"; Program.estacion = "1"; Program.nombre = "Operador Menu"; Program.nomina = "MJT01";
                Program.sap = 0; Program.workOrderSiNo = "NO"; Program.olsdos = 0; Program.inspeccion = "NO"; Program.ensam_inspeccion = "NO";
                Program.labelsingle = "NO"; Program.COM = "NO"; Program.tcp = "NO"; Program.tcpM = "NO"; Program.plc_tcps7net = "NO";
                Program.plc_tcpModbuschida = "NO"; Program.plc_modbusdouble = "NO"; Program.plc_fx3g_serial = "NO"; Program.readqrm28 = "NO";
                Program.finaIntegration = "NO"; Program.plcS7Alarmado = "NO"; Program.trazabilidad = "NO"; Program.PartesSimultaneas = 1; Program.MultiPartSignalMode = "NINGUNA";
                Program.WO = ""; Program.lote = ""; Program.snp = 0; Program.modelo = ""; Program.descripcion = ""; Program.clientem = "";
                settings();
                MultiRunProfileStore.RefreshGeneralDefaults();
                BelreVex.Services.SystemEventLogService.EnsureSchemaAndRetention();
                Form = new MenuOperador();
                Form.Show();
                Pump(500);
            }

            public void Exec(string sql)
            {
                using (var c = new SQLiteConnection("Data Source=" + Db + ";Version=3;"))
                using (var cmd = new SQLiteCommand(sql, c))
                { c.Open(); cmd.Parameters.AddWithValue("@m", Modelo); cmd.Parameters.AddWithValue("@i", Ingeniero); cmd.ExecuteNonQuery(); }
            }

            public int Count(string sql)
            {
                using (var c = new SQLiteConnection("Data Source=" + Db + ";Version=3;"))
                using (var cmd = new SQLiteCommand(sql, c))
                { c.Open(); cmd.Parameters.AddWithValue("@m", Modelo); return Convert.ToInt32(cmd.ExecuteScalar()); }
            }

            public void LoadModel()
            {
                var txt = (TextBox)Get(Form, "txtModelo");
                txt.Text = Modelo;
                Call(Form, "txtModelo_KeyPress", txt, new KeyPressEventArgs((char)Keys.Return));
                Assert.True(Until(() => !txt.Enabled, 8000), "El modelo no se cargó.");
            }

            public void Scan(string codigo, int ms = 800)
            {
                var txt = (TextBox)Get(Form, "txtCodigo");
                txt.Text = codigo;
                Call(Form, "txtCodigo_KeyPress", txt, new KeyPressEventArgs((char)Keys.Return));
                Pump(ms);
            }

            public void Dispose()
            {
                try
                {
                    ((Timer)Get(Form, "timerCodigo")).Stop();
                    Call(Form, "DetenerTemporizador");
                    typeof(MenuOperador).GetField("_allowClose", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Form, true);
                    Form.Close(); Form.Dispose();
                }
                catch { }
                Pump(200);
                Program.dbPath = oldDb; Program.modelo = ""; Program.WO = ""; Program.lote = "";
                try { MySqlRun("DELETE FROM Reporte WHERE CodigoQR LIKE @m;", "@m", Modelo + "%"); } catch { }
                try { File.Delete(Db); } catch { }
            }
        }

        /// <summary>A form of type T opened modally by the code is handed to the action from a
        /// timer of its own message loop.</summary>
        static Timer AlAbrir<T>(Action<T> accion) where T : Form
        {
            var t = new Timer { Interval = 100 };
            t.Tick += (s, e) => { foreach (var f in Application.OpenForms.OfType<T>().ToList()) accion(f); };
            t.Start();
            return t;
        }

        // ---------------------------------------------------------------- job 26

        // INYECCION with traceability: each "MODEL$" single label takes the next serial of
        // ProduccionZenlanix for model, WO and lot (box by SNP), and the printed label
        // MODEL+WO+LOT+serial is what the operator scans before the next one prints.
        [Fact]
        public void Job26_InyeccionSingleLabelsTakeConsecutiveSerials()
        {
            using (var st = new Station(() =>
            {
                Program.modo = "INYECCION"; Program.trazabilidad = "SI"; Program.labelsingle = "SI"; Program.WO = "WOMJ"; Program.lote = "LMJ";
            }))
            {
                try
                {
                    st.Exec("UPDATE ModeloEstacion SET area = 'INYECCION', labelsingle = 'SI' WHERE modelo = @m;");
                    st.LoadModel();
                    st.Scan(st.Modelo + "$");
                    st.Scan(st.Modelo + "+WOMJ+LMJ+0001");
                    Assert.True(Until(() => st.Count("SELECT COUNT(*) FROM Procesada WHERE NumParte = @m") == 1, 3000), "La etiqueta impresa no contó.");
                    st.Scan(st.Modelo + "$");
                    using (var c = new MySqlConnection(MySql))
                    using (var cmd = new MySqlCommand("SELECT GROUP_CONCAT(CONCAT(SERIALPART, '/', BOX, '/', WORKORDERINY, '/', LOTEINY) ORDER BY id) FROM ProduccionZenlanix WHERE NUMBERPART = @m;", c))
                    {
                        c.Open(); cmd.Parameters.AddWithValue("@m", st.Modelo);
                        Assert.Equal("1/1/WOMJ/LMJ,2/1/WOMJ/LMJ", Convert.ToString(cmd.ExecuteScalar()));
                    }
                }
                finally { MySqlRun("DELETE FROM ProduccionZenlanix WHERE NUMBERPART = @m;", "@m", st.Modelo); }
            }
        }

        // ---------------------------------------------------------------- job 27

        // Inspection: the DPR of the day's ReportePaintTR rows of the model (via ModeloPaint)
        // below 95 % shows the blinking panel; at 95 % it is hidden again.
        [Fact]
        public void Job27_DprBelowTargetBlinksAndStopsAtTarget()
        {
            using (var st = new Station(() => { Program.inspeccion = "SI"; }))
            {
                string pieza = st.Modelo + "-P";
                Action<int, string> reportes = (n, tipo) =>
                {
                    for (int i = 0; i < n; i++)
                        MySqlRun("INSERT INTO ReportePaintTR (NumParte, CodPieza, Fecha, Hora, Tipo) VALUES (@m, @p, CURDATE(), CURTIME(), @t);", "@m", st.Modelo, "@p", pieza, "@t", tipo);
                };
                try
                {
                    MySqlRun("INSERT INTO ModeloPaint (NombreModelo, numpart) VALUES (@p, @m);", "@p", pieza, "@m", st.Modelo);
                    reportes(9, "OK"); reportes(1, "Raya");
                    st.LoadModel();
                    var panel = (Panel)Get(st.Form, "PanelAlert");
                    var blink = (Timer)Get(st.Form, "_dprBlinkTimer");
                    Assert.True(Until(() => panel.Visible && blink.Enabled, 5000), "DPR 90 % no parpadea.");
                    Assert.Equal("90.00%", ((Label)Get(st.Form, "label14")).Text);

                    reportes(10, "OK");                                            // 19 / 20 = 95 %
                    ((System.Threading.Tasks.Task)Call(st.Form, "ActualizarConteoLabels")).Wait(0);
                    Assert.True(Until(() => !panel.Visible && !blink.Enabled, 5000), "En 95 % el panel sigue visible.");
                }
                finally
                {
                    MySqlRun("DELETE FROM ReportePaintTR WHERE CodPieza = @p; DELETE FROM ModeloPaint WHERE NombreModelo = @p;", "@p", pieza);
                }
            }
        }

        // SAP: "Actualizar SAP" (FS:MENU:ACTUALIZAR) reads the work order's materials again; a
        // component with stock for 5 boxes or fewer raises the low-material alert.
        [Fact]
        public void Job27_ActualizarSapRaisesLowMaterialAlert()
        {
            string hana = ConfigurationManager.AppSettings["HanaConnectionString"];
            Action<int> stock = n =>
            {
                using (var c = new OdbcConnection(hana))
                using (var cmd = new OdbcCommand("UPDATE \"OIBQ\" SET \"OnHandQty\" = ? WHERE \"ItemCode\" = 'MAT-ETIQUETA-01'", c))
                { cmd.Parameters.AddWithValue("@q", n); c.Open(); cmd.ExecuteNonQuery(); }
            };
            using (var st = new Station(() => { Program.sap = 1; Program.workOrderSiNo = "SI"; }, "BVX-TEST-01", 24))
            {
                try
                {
                    st.LoadModel();
                    var alerta = (Panel)Get(st.Form, "_lowMaterialAlertPanel");
                    Assert.False(alerta != null && alerta.Visible, "Con 12 cajas de material no debe haber alerta.");
                    stock(100);                                                    // 100 / 24 = 4 cajas
                    st.Scan("FS:MENU:ACTUALIZAR");
                    Assert.True(Until(() => (alerta = (Panel)Get(st.Form, "_lowMaterialAlertPanel")) != null && alerta.Visible, 10000), "No apareció la alerta de material bajo.");
                    Assert.Contains("MAT-ETIQUETA-01", ((Label)Get(st.Form, "_lowMaterialAlertBody")).Text);
                    Assert.Contains("4 cajas", ((Label)Get(st.Form, "_lowMaterialAlertBody")).Text);
                }
                finally { stock(300); }
            }
        }

        // Inactivity: timerCodigo opens Alerta2; only an engineer's nómina closes it, and then the
        // scanner input and the timer run again (also without SAP, where no update timer exists).
        [Fact]
        public void Job27_InactivityOpensAlerta2UntilAnEngineerReleases()
        {
            using (var st = new Station(() => { }))
            {
                st.LoadModel();
                var timer = (Timer)Get(st.Form, "timerCodigo");
                int abiertas = 0;
                using (var t = AlAbrir<Alerta2>(f =>
                {
                    abiertas++;
                    var tb = (TextBox)Get(f, "tbNomina");
                    tb.Text = abiertas == 1 ? "MJT01" : st.Ingeniero;           // operator refused, engineer accepted
                    Call(f, "tbNomina_KeyPress", tb, new KeyPressEventArgs((char)Keys.Return));
                    if (abiertas == 2) timer.Interval = 7200000;
                }))
                {
                    timer.Stop(); timer.Interval = 300; timer.Start();
                    Assert.True(Until(() => abiertas >= 2 && !Application.OpenForms.OfType<Alerta2>().Any(), 8000), "Alerta2 no se abrió o no se cerró.");
                }
                Assert.Equal(2, abiertas);
                Assert.True(timer.Enabled);
                Assert.True(((TextBox)Get(st.Form, "txtCodigo")).Enabled);
            }
        }

        // ---------------------------------------------------------------- job 28

        // Limpiar cola cancels the pending jobs and enables every CUPS queue again; "Eliminar
        // ultimo" is reachable from its scan and asks for a supervisor (ModeloCambio).
        [Fact]
        public void Job28_LimpiarColaAndEliminarUltimo()
        {
            Func<string, string> lp = a =>
            {
                var p = Process.Start(new ProcessStartInfo("sh", "-c \"" + a + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
                string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return o;
            };
            using (var st = new Station(() => { }))
            {
                st.LoadModel();
                lp("cupsdisable PRINTERWO3");
                Assert.Contains("disabled", lp("lpstat -p PRINTERWO3"));
                st.Scan("FS:MENU:LIMPIARCOLA");
                Assert.True(Until(() => !lp("lpstat -p PRINTERWO3").Contains("disabled"), 8000), "La cola sigue deshabilitada.");

                int supervisor = 0;
                using (AlAbrir<ModeloCambio>(f => { supervisor++; f.Close(); }))
                    st.Scan("FS:MENU:ELIMINAR", 300);
                Assert.Equal(1, supervisor);
            }
        }
    }
}
