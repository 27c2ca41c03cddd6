/*
 * Runs the operator form MenuOperador end to end through reflection, against real back ends: a
 * per-test SQLite station file, the MySQL database named MySQLConnection, the ODBC connection in
 * HanaConnectionString, CUPS queues and a Python S7 process. Each test builds a Station. The
 * Station points Program's static settings at a fresh database, lets the test override them, shows
 * the form, and on disposal closes the form and restores dbPath. Handlers and private fields are
 * reached by name through Call and Get, so renaming a member of MenuOperador breaks these tests
 * only at run time.
 */
using System;
using System.Configuration;
using System.Data.Odbc;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using Xunit;
using static BelreVex.Tests.Formularios;

namespace BelreVex.Tests
{
    // The parts of MenuOperador not covered by SignalTests: INYECCION's consecutive numbering of
    // single labels (ProduccionZenlanix), the DPR alert, the low-material alert after "Actualizar
    // SAP", the inactivity alert (Alerta2), and the footer commands Limpiar cola and Eliminar.
    // MenuOperador is a form, so these tests need a display.
    public class MenuTests
    {
        /// <summary>
        /// Read once by the static initializer. If the MySQLConnection entry is absent, the indexer
        /// yields null and every test in the class fails with a type initialization error.
        /// </summary>
        static readonly string MySql = ConfigurationManager.ConnectionStrings["MySQLConnection"].ConnectionString;

        static object Call(object o, string name, params object[] args)
        {
            // GetMethod matches by name alone, so an overloaded handler throws
            // AmbiguousMatchException and a missing one gives a NullReferenceException. Exceptions
            // thrown inside the handler arrive wrapped in TargetInvocationException.
            return o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(o, args);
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

        /// <summary>A station database with the program's own schema (Program.Main.cs) holding one
        /// model and an engineer, and the Program settings of a FRONTIER station.</summary>
        sealed class Station : IDisposable
        {
            /// <summary>
            /// A unique file per Station, so tests never see each other's station rows.
            /// </summary>
            public readonly string Db = Path.Combine(Path.GetTempPath(), "menu-" + Guid.NewGuid().ToString("N") + ".db");
            /// <summary>
            /// Modelo is declared here but assigned in the constructor. Ingeniero gets a random
            /// suffix so its Usuarios row can't clash with another test's row.
            /// </summary>
            public readonly string Modelo, Ingeniero = "MJI" + Guid.NewGuid().ToString("N").Substring(0, 6);
            public readonly MenuOperador Form;
            /// <summary>
            /// Field initializers run before the constructor body, so this captures Program.dbPath
            /// before it is overwritten with Db.
            /// </summary>
            readonly string oldDb = Program.dbPath;

            /// <summary>
            /// The order matters. The schema and rows go into Db first. Program is then reset to a
            /// baseline with every device and feature off, and settings() runs afterwards so the
            /// test's overrides win. RefreshGeneralDefaults runs after that, so it sees the test's
            /// values, and the form is created last.
            /// </summary>
            public Station(Action settings, string modelo = null, int snp = 6)
            {
                // A default model is "MJT" plus eight uppercase hex digits. It is unique per test,
                // which lets Dispose remove MySQL Reporte rows by prefix.
                Modelo = modelo ?? "MJT" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
                Exec(EsquemaRespaldo());
                // snp is concatenated as an integer. modeloCliente is built inside SQLite with ||,
                // so the model MJTAB12CD34 gets MJTAB12CD34-C. Both statements run in one call
                // because Exec sends the whole text as a single command.
                Exec("INSERT INTO ModeloEstacion (modelo, snp, area, modeloCliente, descripcion) VALUES (@m, " + snp + ", 'FRONTIER', @m || '-C', 'PIEZA MENU'); " +
                     "INSERT INTO Usuarios (Nomina, Nombre, TipoUsuario) VALUES (@i, 'Ing Menu', 'Ingeniero');");
                // dbPath is switched only once the rows exist, so anything reading Program.dbPath
                // finds the model and the engineer.
                Program.dbPath = Db;
                Program.modo = "FRONTIER"; Program.estacion = "1"; Program.nombre = "Operador Menu"; Program.nomina = "MJT01";
                Program.sap = 0; Program.workOrderSiNo = "NO"; Program.olsdos = 0; Program.inspeccion = "NO"; Program.ensam_inspeccion = "NO";
                Program.labelsingle = "NO"; Program.COM = "NO"; Program.tcp = "NO"; Program.tcpM = "NO"; Program.plc_tcps7net = "NO";
                Program.plc_tcpModbuschida = "NO"; Program.plc_modbusdouble = "NO"; Program.plc_fx3g_serial = "NO"; Program.readqrm28 = "NO";
                Program.finaIntegration = "NO"; Program.plcS7Alarmado = "NO"; Program.trazabilidad = "NO"; Program.QAIN = "NO"; Program.multirun = "NO"; Program.sistemavision = "NO"; Program.PartesSimultaneas = 1; Program.MultiPartSignalMode = "NINGUNA";
                Program.WO = ""; Program.lote = ""; Program.snp = 0; Program.modelo = ""; Program.descripcion = ""; Program.clientem = "";
                settings();
                MultiRunProfileStore.RefreshGeneralDefaults();
                BelreVex.Services.SystemEventLogService.EnsureSchemaAndRetention();
                // Show is non-modal, so the constructor returns with the form open. The handlers
                // called later run on this same thread, which also owns the form.
                Form = new MenuOperador();
                Form.Show();
                Pump(500);
            }

            public void Exec(string sql)
            {
                // Every call binds both @m and @i, so any SQL passed here can use the model and
                // the engineer nómina without binding them itself.
                using (var c = new SQLiteConnection("Data Source=" + Db + ";Version=3;"))
                using (var cmd = new SQLiteCommand(sql, c))
                { c.Open(); cmd.Parameters.AddWithValue("@m", Modelo); cmd.Parameters.AddWithValue("@i", Ingeniero); cmd.ExecuteNonQuery(); }
            }

            public int Count(string sql)
            {
                // Only @m is bound here. ExecuteScalar reads the first column of the first row,
                // which for COUNT(*) is always present.
                using (var c = new SQLiteConnection("Data Source=" + Db + ";Version=3;"))
                using (var cmd = new SQLiteCommand(sql, c))
                { c.Open(); cmd.Parameters.AddWithValue("@m", Modelo); return Convert.ToInt32(cmd.ExecuteScalar()); }
            }

            public void LoadModel(string scan = null)
            {
                // Models a scanner read: fills the box, then sends Enter through the form's own
                // KeyPress handler.
                var txt = (TextBox)Get(Form, "txtModelo");
                txt.Text = scan ?? Modelo;
                // (char)Keys.Return is 13, the carriage return that a scanner sends after the
                // code.
                Call(Form, "txtModelo_KeyPress", txt, new KeyPressEventArgs((char)Keys.Return));
                // The load counts as done once txtModelo is disabled, waiting up to 8000 ms before
                // the assertion fails.
                Assert.True(Until(() => !txt.Enabled, 8000), "El modelo no se cargó.");
            }

            public void Scan(string codigo, int ms = 800)
            {
                var txt = (TextBox)Get(Form, "txtCodigo");
                txt.Text = codigo;
                Call(Form, "txtCodigo_KeyPress", txt, new KeyPressEventArgs((char)Keys.Return));
                // Pumps for ms after the Enter, so timers and continuations started by the handler
                // get a chance to run before the test checks results.
                Pump(ms);
            }

            public void Dispose()
            {
                try
                {
                    ((Timer)Get(Form, "timerCodigo")).Stop();
                    Call(Form, "DetenerTemporizador");
                    // _allowClose is set through reflection before Close is called.
                    typeof(MenuOperador).GetField("_allowClose", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Form, true);
                    Form.Close(); Form.Dispose();
                }
                catch { }
                Pump(200);
                Program.dbPath = oldDb; Program.modelo = ""; Program.WO = ""; Program.lote = "";
                // Deletes by prefix. A generated model matches only its own rows, but a fixed
                // model such as BVX-TEST-01 matches every Reporte row whose code starts with it.
                try { MySqlRun("DELETE FROM Reporte WHERE CodigoQR LIKE @m;", "@m", Modelo + "%"); } catch { }
                try { File.Delete(Db); } catch { }
            }
        }

        /// <summary>A form of type T opened modally by the code is handed to the action from a
        /// timer of its own message loop.</summary>
        static Timer AlAbrir<T>(Action<T> accion) where T : Form
        {
            // A WinForms Timer ticks on the thread that owns the message loop. ShowDialog runs a
            // nested loop on that thread, so this timer still ticks while the code under test
            // waits in a modal dialog.
            var t = new Timer { Interval = 100 };
            // The open forms are copied with ToList because the action may close a form, which
            // would change Application.OpenForms during the loop. The action runs on every tick
            // for every open form of type T, so it can see the same dialog more than once.
            t.Tick += (s, e) => { foreach (var f in Application.OpenForms.OfType<T>().ToList()) accion(f); };
            t.Start();
            // The caller disposes the returned timer, normally through using, which stops the
            // polling.
            return t;
        }

        // ---------------------------------------------------------------- slots and multi-run profiles

        // A second SAP item and open work order (WO5002) beside BVX-TEST-01 / WO5001 in the SAP
        // stand-in, so that each slot has its own.
        const string SapItem2 = @"
INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""FrgnName"", ""InvntItem"", ""InvntryUom"", ""U_MINIPACK"", ""U_SNP_ALTERNATIVE"", ""U_OPTM_PCSBYPALLET"", ""U_Etiqueta_individual"", ""U_One_Level_System"", ""U_Label_Simple_Description"", ""U_STATION_SFES"") VALUES ('MJINY01', 'MODELO MENU PRUEBA', 'CUST-MJINY01', 'Y', 'PZA', 24, 12, 480, 'NO', 'SI', 'MODELO MENU', 'Y') ON CONFLICT DO NOTHING;
INSERT INTO ""OWOR"" (""DocEntry"", ""DocNum"", ""ItemCode"", ""ProdName"", ""Warehouse"", ""Status"", ""PlannedQty"", ""CmpltQty"", ""RjctQty"", ""OriginAbs"", ""DueDate"", ""PostDate"", ""CreateDate"", ""U_BOM_VERCODE"", ""U_BOM_VARIANT"", ""U_PO"", ""U_PO_LINE"") VALUES (502, 5002, 'MJINY01', 'MODELO MENU PRUEBA', 'WIP02', 'R', 240, 0, 0, 301, CURRENT_DATE + 7, CURRENT_DATE - 1, CURRENT_DATE - 1, 2, 'A', '4500012346', 1) ON CONFLICT DO NOTHING;
INSERT INTO ""WOR1"" (""DocEntry"", ""LineNum"", ""ItemCode"", ""ItemName"", ""PlannedQty"", ""IssuedQty"", ""wareHouse"") VALUES (502, 0, 'MAT-CARCASA-01', 'CARCASA PLASTICA', 240, 0, 'WIP02') ON CONFLICT DO NOTHING;
INSERT INTO ""@IT_BOM_VERSIONS"" (""Code"", ""U_NumberPart"", ""U_Variant"", ""U_Warehouse"", ""U_Status"") VALUES (2, 'MJINY01', 'A', 'WIP02', 'ACTIVO') ON CONFLICT DO NOTHING;
INSERT INTO ""@IT_BOM_VER_LINES"" (""Code"", ""U_VerCode"", ""U_NumberPart"", ""U_BinLocation"") VALUES ('2-1', '2', 'MAT-CARCASA-01', 'WIP02-A01') ON CONFLICT DO NOTHING;
INSERT INTO ""@OPTM_PRODORDR"" (""DocEntry"", ""U_O_ORDRNO"", ""U_O_PRODID"", ""U_O_PRODDESC"", ""U_O_FGWHSEID"", ""U_O_ORDRQTY"", ""U_O_PASSEDQTY"", ""U_O_REJQTY"", ""U_O_SODOCNUM"", ""U_O_SOLNNO"", ""U_OPTM_SCHEDULED"", ""U_O_STATUS"", ""CreateDate"", ""CreateTime"") VALUES (802, 'WO5002', 'MJINY01', 'MODELO MENU PRUEBA', 'WIP02', 240, 0, 0, '7001', 0, '1', '2', CURRENT_DATE - 1, 730) ON CONFLICT DO NOTHING;
INSERT INTO ""@OPTM_PRODOPER"" (""DocEntry"", ""LineId"", ""U_O_OPERNO"") VALUES (802, 1, 10) ON CONFLICT DO NOTHING;
INSERT INTO ""@OPTM_PRODMAT"" (""DocEntry"", ""LineId"", ""U_O_COMPID"", ""U_O_ITEMDESC"", ""U_O_PLNISSQTY"", ""U_O_ACTISSQTY"", ""U_O_BALQTY"", ""U_O_ISSWH"", ""U_O_ISSBIN"", ""U_O_UOM"", ""U_O_BOMLNQTY"") VALUES (802, 1, 'MAT-CARCASA-01', 'CARCASA PLASTICA', 240, 0, 240, 'WIP02', 'WIP02-A01', 'PZA', 1) ON CONFLICT DO NOTHING;
INSERT INTO ""@OPTMPRD_ROUT_HDR"" (""Code"", ""U_O_PRODUCT_NO"", ""U_O_REVI_EFF_DATE"", ""U_OPTM_DISCONTINUED"") VALUES ('RT-MJINY01', 'MJINY01', CURRENT_DATE - 30, 'N') ON CONFLICT DO NOTHING;
INSERT INTO ""@OPTMPRD_ROUT_LINE"" (""Code"", ""U_O_LINE_NO"") VALUES ('RT-MJINY01', 10) ON CONFLICT DO NOTHING;
INSERT INTO ""@OPTMPRD_ROU_LN_RES"" (""Code"", ""U_O_LINE_NO"", ""U_O_RINVERSE"") VALUES ('RT-MJINY01', 10, 120) ON CONFLICT DO NOTHING;
DELETE FROM ""OPTM_WO_BTCHSER"" WHERE ""OPTM_WONO"" = 'WO5002';
INSERT INTO ""OPTM_WO_BTCHSER"" (""OPTM_WONO"", ""OPTM_BTCHSERNO"") VALUES ('WO5002', 'L-WO5002-01');";

        /// <summary>
        /// Removes what SapItem2 inserts, with child rows before their headers: batches, materials
        /// and operations before the order, WOR1 before OWOR, lines before versions and routings,
        /// and the item last. SapItem2 uses ON CONFLICT DO NOTHING, so seeding again after a failed
        /// cleanup still succeeds.
        /// </summary>
        const string SapItem2Fuera = @"
DELETE FROM ""OPTM_WO_BTCHSER"" WHERE ""OPTM_WONO"" = 'WO5002'; DELETE FROM ""@OPTM_PRODMAT"" WHERE ""DocEntry"" = 802;
DELETE FROM ""@OPTM_PRODOPER"" WHERE ""DocEntry"" = 802; DELETE FROM ""@OPTM_PRODORDR"" WHERE ""DocEntry"" = 802;
DELETE FROM ""@IT_BOM_VER_LINES"" WHERE ""U_VerCode"" = '2'; DELETE FROM ""@IT_BOM_VERSIONS"" WHERE ""Code"" = 2;
DELETE FROM ""WOR1"" WHERE ""DocEntry"" = 502; DELETE FROM ""OWOR"" WHERE ""DocEntry"" = 502;
DELETE FROM ""@OPTMPRD_ROU_LN_RES"" WHERE ""Code"" = 'RT-MJINY01'; DELETE FROM ""@OPTMPRD_ROUT_LINE"" WHERE ""Code"" = 'RT-MJINY01';
DELETE FROM ""@OPTMPRD_ROUT_HDR"" WHERE ""Code"" = 'RT-MJINY01'; DELETE FROM ""OITM"" WHERE ""ItemCode"" = 'MJINY01';";

        /// <summary>
        /// Splits on ';' and runs each non-blank piece as its own command on one open connection.
        /// SQL passed here must not contain a semicolon inside a literal.
        /// </summary>
        static void Sap(string sql)
        {
            using (var c = new OdbcConnection(ConfigurationManager.AppSettings["HanaConnectionString"]))
            {
                c.Open();
                // Blank pieces are skipped, such as the one after a trailing ';' or the leading
                // newline of the verbatim strings.
                foreach (string s in sql.Split(';').Where(x => x.Trim().Length > 0))
                    using (var cmd = new OdbcCommand(s, c)) cmd.ExecuteNonQuery();
            }
        }

        // Multi-part, ALVITOR signal, 2 slots: Iniciar builds one RunSlotControl per slot, each with
        // its own model, its own open work order from SAP and the box/single-label queues of the
        // station's printer_slot_N / printer_single_slot_N; a full pair of boxes closes each slot
        // on its own WO and queue.
        [Fact]
        public void EachSlotHasItsOwnWorkOrderAndPrinters()
        {
            // Seeded before the station starts so that Iniciar can find WO5002 for the second
            // slot.
            Sap(SapItem2);
            // Box labels are counted as files in HOME/PDF/<queue>, falling back to /root when HOME
            // is unset.
            string pdfDir = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "/root", "PDF");
            // High-water marks: the largest DocEntry in OPTM_SFES_MO and the largest Id in
            // Reporte. COALESCE gives 0 on an empty table. Assertions and cleanup touch only rows
            // above these marks.
            int sfes;
            long reporte;
            using (var c = new OdbcConnection(ConfigurationManager.AppSettings["HanaConnectionString"]))
            using (var cmd = new OdbcCommand("SELECT COALESCE(MAX(\"DocEntry\"), 0) FROM \"OPTM_SFES_MO\"", c))
            { c.Open(); sfes = Convert.ToInt32(cmd.ExecuteScalar()); }
            using (var c = new MySqlConnection(MySql))
            using (var cmd = new MySqlCommand("SELECT COALESCE(MAX(Id), 0) FROM Reporte;", c))
            { c.Open(); reporte = Convert.ToInt64(cmd.ExecuteScalar()); }
            using (var st = new Station(() =>
            {
                // Two simultaneous parts with the ALVITOR signal, and a different box printer and
                // single-label printer for each slot.
                Program.sap = 1; Program.workOrderSiNo = "SI"; Program.PartesSimultaneas = 2; Program.MultiPartSignalMode = "ALVITOR";
                Program.iptcp = "127.0.0.1"; Program.PrinterSlot1 = "PRINTERWO2"; Program.PrinterSlot2 = "PRINTERWO3";
                Program.PrinterSingleSlot1 = "PRINTERSINGLE2"; Program.PrinterSingleSlot2 = "PRINTERSINGLE3";
            }, "BVX-TEST-01", 24))
            {
                try
                {
                    // The first model gets multi_slot 1 and MJINY01 gets 2. The expected order at
                    // the assertion below, BVX-TEST-01 then MJINY01, follows these values.
                    st.Exec("UPDATE ModeloEstacion SET multi_slot = 1 WHERE modelo = @m; " +
                            "INSERT INTO ModeloEstacion (modelo, snp, area, modeloCliente, descripcion, multi_slot) VALUES ('MJINY01', 24, 'FRONTIER', 'CUST-MJINY01', 'MODELO MENU PRUEBA', 2);");
                    // The sender is null because the handler is invoked directly rather than from
                    // a click.
                    Call(st.Form, "btnIniciar_Click", null, EventArgs.Empty);
                    Assert.True(Until(() => (bool)Get(st.Form, "_multiPartStarted"), 10000), "La corrida multiparte no inició.");
                    // Sorted by SlotIndex, so the comparison doesn't depend on the order of the
                    // list.
                    var slots = ((System.Collections.Generic.List<RunSlotContext>)Get(st.Form, "_multiSlots")).OrderBy(s => s.SlotIndex)
                        .Select(s => s.Modelo + "/" + s.WO + "/" + s.PrinterName + "/" + s.SinglePrinterName);
                    Assert.Equal(new[] { "BVX-TEST-01/WO5001/PRINTERWO2/PRINTERSINGLE2", "MJINY01/WO5002/PRINTERWO3/PRINTERSINGLE3" }, slots);
                    // One RunSlotControl per slot.
                    Assert.Equal(2, ((System.Collections.IDictionary)Get(st.Form, "_multiSlotControls")).Count);
                    // A footer menu scan is a command in a started multi-part run too, not a slot code.
                    st.Scan("FS:MENU");
                    Assert.True(((Control)Get(st.Form, "_footerQrMenuPanel")).Visible);
                    st.Scan("FS:MENU");

                    // 24 M2.0 + M2.1 pairs fill both boxes: each slot reports its box to its own
                    // WO and prints its box label on its own queue.
                    Func<string, int> pdfs = q => Directory.Exists(Path.Combine(pdfDir, q)) ? Directory.GetFiles(Path.Combine(pdfDir, q)).Length : 0;
                    // Baselines: the test checks that each queue grew, not its absolute file
                    // count.
                    int wo2 = pdfs("PRINTERWO2"), wo3 = pdfs("PRINTERWO3");
                    // Both models have SNP 24, so 24 pairs are 24 parts per slot, exactly one full
                    // box in each slot.
                    Call(st.Form, "QueueAlvitorPairs", 24);
                    Assert.True(Until(() => pdfs("PRINTERWO2") > wo2 && pdfs("PRINTERWO3") > wo3, 30000), "Las etiquetas de caja no llegaron a la cola de cada slot.");
                    using (var c = new OdbcConnection(ConfigurationManager.AppSettings["HanaConnectionString"]))
                    using (var cmd = new OdbcCommand("SELECT COUNT(DISTINCT \"OPTM_WO\") FROM \"OPTM_SFES_MO\" WHERE \"DocEntry\" > ? AND \"OPTM_WO\" IN ('WO5001', 'WO5002')", c))
                    { cmd.Parameters.AddWithValue("@d", sfes); c.Open(); Assert.Equal(2, Convert.ToInt32(cmd.ExecuteScalar())); }
                }
                finally
                {
                    // sfes is an int, so concatenating it into the SQL is plain text. The seeded
                    // item goes in the same batch.
                    Sap("DELETE FROM \"OPTM_SFES_MO\" WHERE \"DocEntry\" > " + sfes + ";" + SapItem2Fuera);
                    // Only MJINY01 rows above the mark are removed here. The BVX-TEST-01 rows go
                    // in Station.Dispose by prefix.
                    MySqlRun("DELETE FROM Reporte WHERE CodigoQR = 'MJINY01' AND Id > @id;", "@id", reporte);
                    Call(st.Form, "DetenerPlcr");
                    // Puts the slot printers back to these names, since Program's settings outlive
                    // the test.
                    Program.PrinterSlot1 = "PRINTERWO"; Program.PrinterSlot2 = "PRINTERWO1"; Program.PrinterSingleSlot1 = "PRINTERSINGLE"; Program.PrinterSingleSlot2 = "PRINTERSINGLE1";
                }
            }
        }

        // MultiRun: a profile saved for a model (as FrmMultiRunProfiles saves it) is applied when
        // that model starts; another model keeps the station's general settings.
        [Fact]
        public void MultiRunProfileAppliedWhenItsModelStarts()
        {
            // With multirun on, loading a model looks for a saved profile.
            using (var st = new Station(() => { Program.multirun = "SI"; }))
            {
                try
                {
                    // The profile starts as a copy of the current settings for this model, with
                    // only the two flags changed, both of which are NO in the Station baseline.
                    var perfil = MultiRunProfileStore.FromCurrent(st.Modelo);
                    perfil.LabelSingle = "SI"; perfil.Inspeccion = "SI";
                    MultiRunProfileStore.Save(perfil);
                    MultiRunProfile otro;
                    // Modelo is unique, so Modelo + "X" has never been saved and TryLoad must
                    // return false.
                    Assert.False(MultiRunProfileStore.TryLoad(st.Modelo + "X", out otro));
                    st.LoadModel(st.Modelo + "$");                              // single labels start from the visual aid
                    // Both values were NO before the load, so SI can only come from the profile.
                    Assert.Equal("SI", Program.labelsingle);
                    Assert.Equal("SI", Program.inspeccion);
                }
                finally { Program.multirun = "NO"; MultiRunProfileStore.RestoreGeneralDefaults(); }
            }
        }

        // ---------------------------------------------------------------- INYECCION single labels

        // INYECCION with traceability: each "MODEL$" single label takes the next serial of
        // ProduccionZenlanix for model, WO and lot (box by SNP), and the printed label
        // MODEL+WO+LOT+serial is what the operator scans before the next one prints. The serials
        // follow on across a restart, also with no WO or lot yet ("" as on the label).
        [Theory]
        [InlineData("WOMJ", "LMJ")]
        [InlineData(null, null)]
        public void InyeccionSingleLabelsTakeConsecutiveSerials(string wo, string lote)
        {
            using (var st = new Station(() =>
            {
                // wo and lote may be null (the second InlineData), which puts null into Program.WO
                // and Program.lote.
                Program.modo = "INYECCION"; Program.trazabilidad = "SI"; Program.labelsingle = "SI"; Program.WO = wo; Program.lote = lote;
            }))
            {
                try
                {
                    st.Exec("UPDATE ModeloEstacion SET area = 'INYECCION', labelsingle = 'SI' WHERE modelo = @m;");
                    // Called before the first label so the counter starts from ProduccionZenlanix,
                    // which has no rows for this new model, so the first serial is 1.
                    Call(st.Form, "ReiniciarConsecutivo");
                    st.LoadModel();
                    st.Scan(st.Modelo + "$");
                    // C# concatenation turns null into "", so the second case scans MODEL+++0001.
                    // The first case scans MODEL+WOMJ+LMJ+0001.
                    st.Scan(st.Modelo + "+" + wo + "+" + lote + "+0001");
                    Assert.True(Until(() => st.Count("SELECT COUNT(*) FROM Procesada WHERE NumParte = @m") == 1, 3000), "La etiqueta impresa no contó.");
                    // As after a restart, the next serial is read back from ProduccionZenlanix.
                    Call(st.Form, "ReiniciarConsecutivo");
                    st.Scan(st.Modelo + "$");
                    using (var c = new MySqlConnection(MySql))
                    using (var cmd = new MySqlCommand("SELECT GROUP_CONCAT(CONCAT(SERIALPART, '/', BOX, '/', WORKORDERINY, '/', LOTEINY) ORDER BY id) FROM ProduccionZenlanix WHERE NUMBERPART = @m;", c))
                    {
                        c.Open(); cmd.Parameters.AddWithValue("@m", st.Modelo);
                        // string.Format also renders null as "". The expectation is
                        // "1/1/WOMJ/LMJ,2/1/WOMJ/LMJ", or "1/1//,2/1//" with no WO or lot. Both
                        // parts are in box 1 because the model's SNP is 6.
                        Assert.Equal(string.Format("1/1/{0}/{1},2/1/{0}/{1}", wo, lote), Convert.ToString(cmd.ExecuteScalar()));
                    }
                }
                finally { MySqlRun("DELETE FROM ProduccionZenlanix WHERE NUMBERPART = @m;", "@m", st.Modelo); }
            }
        }

        // ---------------------------------------------------------------- alerts

        // Inspection: the DPR of the day's ReportePaintTR rows of the model (via ModeloPaint)
        // below 95 % shows the blinking panel; at 95 % it is hidden again.
        [Fact]
        public void DprBelowTargetBlinksAndStopsAtTarget()
        {
            using (var st = new Station(() => { Program.inspeccion = "SI"; }))
            {
                // The test part name that ModeloPaint links to the model, and the CodPieza of
                // every inserted report.
                string pieza = st.Modelo + "-P";
                // Inserts n reports of one type dated today.
                Action<int, string> reportes = (n, tipo) =>
                {
                    for (int i = 0; i < n; i++)
                        MySqlRun("INSERT INTO ReportePaintTR (NumParte, CodPieza, Fecha, Hora, Tipo) VALUES (@m, @p, CURDATE(), CURTIME(), @t);", "@m", st.Modelo, "@p", pieza, "@t", tipo);
                };
                try
                {
                    MySqlRun("INSERT INTO ModeloPaint (NombreModelo, numpart) VALUES (@p, @m);", "@p", pieza, "@m", st.Modelo);
                    // 9 good out of 10 gives a DPR of 90 %, below the 95 % target.
                    reportes(9, "OK"); reportes(1, "Raya");
                    st.LoadModel();
                    var panel = (Panel)Get(st.Form, "PanelAlert");
                    var blink = (Timer)Get(st.Form, "_dprBlinkTimer");
                    Assert.True(Until(() => panel.Visible && blink.Enabled, 5000), "DPR 90 % no parpadea.");
                    // label14 shows the DPR with two decimals.
                    Assert.Equal("90.00%", ((Label)Get(st.Form, "label14")).Text);

                    reportes(10, "OK");                                            // 19 / 20 = 95 %
                    ((System.Threading.Tasks.Task)Call(st.Form, "ActualizarConteoLabels")).Wait(0);
                    Assert.True(Until(() => !panel.Visible && !blink.Enabled, 5000), "En 95 % el panel sigue visible.");
                }
                finally
                {
                    // A single MySqlRun call runs both deletes, both keyed by the part name.
                    MySqlRun("DELETE FROM ReportePaintTR WHERE CodPieza = @p; DELETE FROM ModeloPaint WHERE NombreModelo = @p;", "@p", pieza);
                }
            }
        }

        // SAP: "Actualizar SAP" (FS:MENU:ACTUALIZAR) reads the work order's materials again; a
        // component with stock for 5 boxes or fewer raises the low-material alert.
        [Fact]
        public void ActualizarSapRaisesLowMaterialAlert()
        {
            string hana = ConfigurationManager.AppSettings["HanaConnectionString"];
            // Sets OnHandQty of MAT-ETIQUETA-01 on every OIBQ row of that item. The value goes in
            // through the positional '?'.
            Action<int> stock = n =>
            {
                using (var c = new OdbcConnection(hana))
                using (var cmd = new OdbcCommand("UPDATE \"OIBQ\" SET \"OnHandQty\" = ? WHERE \"ItemCode\" = 'MAT-ETIQUETA-01'", c))
                { cmd.Parameters.AddWithValue("@q", n); c.Open(); cmd.ExecuteNonQuery(); }
            };
            // BVX-TEST-01 with SNP 24 and a work order from SAP, so the material check has boxes
            // of 24 to count.
            using (var st = new Station(() => { Program.sap = 1; Program.workOrderSiNo = "SI"; }, "BVX-TEST-01", 24))
            {
                try
                {
                    st.LoadModel();
                    var alerta = (Panel)Get(st.Form, "_lowMaterialAlertPanel");
                    // The panel field may still be null before any alert. The 300 restored in
                    // finally is the level this assertion expects: 300 / 24 = 12.5, that is, 12
                    // full boxes.
                    Assert.False(alerta != null && alerta.Visible, "Con 12 cajas de material no debe haber alerta.");
                    stock(100);                                                    // 100 / 24 = 4 cajas
                    st.Scan("FS:MENU:ACTUALIZAR");
                    // The field is read again on each poll because the panel may be created only
                    // when the alert first appears.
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
        public void InactivityOpensAlerta2UntilAnEngineerReleases()
        {
            // No settings at all, so this runs without SAP.
            using (var st = new Station(() => { }))
            {
                st.LoadModel();
                var timer = (Timer)Get(st.Form, "timerCodigo");
                // Counts calls of the action, not dialog openings. The timer ticks every 100 ms on
                // whatever Alerta2 is open.
                int abiertas = 0;
                using (var t = AlAbrir<Alerta2>(f =>
                {
                    abiertas++;
                    var tb = (TextBox)Get(f, "tbNomina");
                    // On the first tick the operator's nómina (Program.nomina from Station) is
                    // refused and the dialog stays open. On the next tick the same dialog gets the
                    // engineer inserted by Station and closes, so abiertas ends at 2.
                    tb.Text = abiertas == 1 ? "MJT01" : st.Ingeniero;           // operator refused, engineer accepted
                    Call(f, "tbNomina_KeyPress", tb, new KeyPressEventArgs((char)Keys.Return));
                    // 7200000 ms is two hours, so timerCodigo can't open Alerta2 again while the
                    // test asserts.
                    if (abiertas == 2) timer.Interval = 7200000;
                }))
                {
                    // Stop and Start apply the 300 ms interval from now, so the inactivity alert
                    // fires soon after.
                    timer.Stop(); timer.Interval = 300; timer.Start();
                    Assert.True(Until(() => abiertas >= 2 && !Application.OpenForms.OfType<Alerta2>().Any(), 8000), "Alerta2 no se abrió o no se cerró.");
                }
                Assert.Equal(2, abiertas);
                // After the release the timer runs again, with the two-hour interval set above.
                Assert.True(timer.Enabled);
                Assert.True(((TextBox)Get(st.Form, "txtCodigo")).Enabled);
            }
        }

        // ---------------------------------------------------------------- vision and footer commands

        // Camera vision (sistemavision, FRONTIER): the model start puts VFControl in front of the
        // camera panel, connected to the S7 at Program.iptcp and fed by the stand-in camera; an
        // M20.0 rising edge runs a cycle and its verdict is written to M20.1 (NG here: the model
        // has no ROI for the camera's resolution).
        [Fact]
        public void CameraVisionCycleOnM20EdgeWritesVerdict()
        {
            string host = null;
            for (int i = 0; host == null; i++)
            {
                string h = "127.0.0." + new Random().Next(20, 250);
                try { var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Parse(h), 102); l.Start(); l.Stop(); host = h; }
                catch (System.Net.Sockets.SocketException) { Assert.True(i < 50); }
            }
            string tmp = Path.Combine(Path.GetTempPath(), "menu-s7-" + Guid.NewGuid().ToString("N"));
            // ctl takes commands for the PLC script, log collects its output, and img is the
            // camera picture.
            string ctl = tmp + ".ctl", log = tmp + ".log", img = tmp + ".png";
            File.WriteAllText(log, "");
            // A blank 320x240 picture: the expected verdict is NG because the model has no ROI for
            // that resolution.
            using (var bmp = new System.Drawing.Bitmap(320, 240)) bmp.Save(img, System.Drawing.Imaging.ImageFormat.Png);
            // Set in the process environment before the form is created, mapping a camera name to
            // the image file.
            Environment.SetEnvironmentVariable("BELREVEX_CAMERAS", "Camara Menu=" + img);
            // exec makes python3 replace the shell, so plc.Kill stops the script itself. Its
            // output goes to log.
            var plc = Process.Start(new ProcessStartInfo("sh", "-c \"exec python3 -u " + Path.Combine(Root, "stubs", "devices", "s7_plc.py") + " 102 --host " + host + " --ctl " + ctl + " > " + log + " 2>&1\"") { UseShellExecute = false });
            // FileShare.ReadWrite lets the test read the log while the script keeps writing to it.
            Func<string> salida = () => { using (var f = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) return new StreamReader(f).ReadToEnd(); };
            try
            {
                // Waits for the script's listening line. On timeout the whole log becomes the
                // failure message.
                Assert.True(Until(() => salida().Contains(" en "), 5000), salida());
                using (var st = new Station(() => { Program.sistemavision = "SI"; Program.iptcp = host; }))
                {
                    st.LoadModel();
                    var panel = (Panel)Get(st.Form, "panelcamaraIA");
                    Assert.True(panel.Visible);
                    // The vision control is the first child of the camera panel.
                    Assert.IsType<BelreVex.Operador.VFControl>(panel.Controls[0]);
                    Assert.True(Until(() => salida().Contains("cliente conectado"), 8000), "VFControl no se conectó al PLC.");
                    Pump(1500);
                    // Appends a command for the script to raise M20.0 briefly, giving the rising
                    // edge that starts a cycle.
                    File.AppendAllText(ctl, "pulse M20.0 400\n");
                    Assert.True(Until(() => salida().Contains("M20.0 = 1"), 5000), "El stand-in no aplicó el pulso: " + salida());
                    // M20.1 is bit 1 of byte 20, so the verdict shows up as a one-byte write at
                    // address 20.
                    Assert.True(Until(() => salida().Contains("escribe 1 bytes en 20"), 8000), "El ciclo no escribió M20.1: " + salida());
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("BELREVEX_CAMERAS", null);
                // Killed in finally so the PORT 102 listener doesn't outlive a failed test.
                try { plc.Kill(); } catch { }
                foreach (var f in new[] { ctl, log, img }) try { File.Delete(f); } catch { }
            }
        }

        // Capturar (FS:MENU:CAPTURAR): the first press shows the station camera (the stand-in
        // serving a label with three orange marks) in the camera panel; the next one counts the
        // marks in the last frame and tells the operator to scan the QR.
        [Fact]
        public void CapturarShowsCameraThenCountsOrangeMarks()
        {
            string png = Path.Combine(Path.GetTempPath(), "menu-cap-" + Guid.NewGuid().ToString("N") + ".png");
            using (var bmp = new System.Drawing.Bitmap(640, 480))
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            {
                g.Clear(System.Drawing.Color.WhiteSmoke);
                // Three DarkOrange circles 60 px wide at x 120, 300 and 480 on a 640x480 light
                // background, so the expected count is 3.
                foreach (int x in new[] { 120, 300, 480 }) g.FillEllipse(System.Drawing.Brushes.DarkOrange, x, 200, 60, 60);
                bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            }
            // Saved so that finally can put the station's vision source back.
            string[] fuente = { Program.visionSourceType, Program.visionUsbMoniker };
            TextWriter consola = Console.Out;
            var log = new StringWriter();
            Func<Control, string> textos = null;
            // textos is declared first so the lambda can call itself. It joins the text of a
            // control and all of its descendants.
            textos = c => c.Text + "\n" + string.Concat(c.Controls.Cast<Control>().Select(textos));
            Environment.SetEnvironmentVariable("BELREVEX_CAMERAS", "Etiqueta=" + png);
            try
            {
                // A USB source whose moniker is the PNG path.
                using (var st = new Station(() => { Program.visionSourceType = "USB"; Program.visionUsbMoniker = png; }))
                {
                    st.LoadModel();
                    st.Scan("FS:MENU:CAPTURAR", 300);
                    var panel = (Panel)Get(st.Form, "panelcamaraIA");
                    var camera = (PictureBox)Get(st.Form, "camera");
                    // The PictureBox must have been moved into the camera panel.
                    Assert.True(panel.Visible && camera.Parent == panel, "La cámara no se mostró en el panel.");
                    Assert.True(Until(() => camera.Image != null, 10000), "La cámara no mostró ningún frame.");
                    // Console output is captured only around the second capture. Synchronized
                    // makes writes from other threads safe.
                    Console.SetOut(TextWriter.Synchronized(log));
                    st.Scan("FS:MENU:CAPTURAR", 300);
                    // Restored right after the scan, and again in finally in case the scan throws.
                    Console.SetOut(consola);
                    ((EtiquetaVisionService)Get(st.Form, "vision")).StopCamera();
                    Assert.Contains("Naranjas detectados: 3", log.ToString());
                    Assert.Contains("Etiqueta detectada.", string.Concat(Application.OpenForms.Cast<Form>().Select(textos)));
                }
            }
            finally
            {
                // Restores the console even when an assertion above failed.
                Console.SetOut(consola);
                Environment.SetEnvironmentVariable("BELREVEX_CAMERAS", null);
                Program.visionSourceType = fuente[0]; Program.visionUsbMoniker = fuente[1];
                try { File.Delete(png); } catch { }
            }
        }

        // Limpiar cola cancels the pending jobs and enables every CUPS queue again; "Eliminar
        // ultimo" is reachable from its scan and asks for a supervisor (ModeloCambio); in the QA
        // flow "Cambiar calidad" replaces the quality inspector with a known, different nómina.
        [Fact]
        public void CambiarCalidadLimpiarColaEliminarUltimo()
        {
            // Runs a shell command and returns its standard output. The output is read to the end
            // before WaitForExit so a full pipe can't stall the child.
            Func<string, string> lp = a =>
            {
                var p = Process.Start(new ProcessStartInfo("sh", "-c \"" + a + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
                string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return o;
            };
            // QA flow on, with no quality inspector yet.
            using (var st = new Station(() => { Program.QAIN = "SI"; Program.nominaCalidad = ""; }))
            {
                st.LoadModel();
                using (AlAbrir<Form>(f =>
                {
                    // AlAbrir<Form> sees every open form, MenuOperador included, so only the
                    // dialog titled Login Calidad is handled. Single throws if that dialog doesn't
                    // have exactly one TextBox and one OK button.
                    if (f.Text != "Login Calidad") return;
                    f.Controls.OfType<TextBox>().Single().Text = st.Ingeniero;
                    f.Controls.OfType<Button>().Single(b => b.DialogResult == DialogResult.OK).PerformClick();
                }))
                    st.Scan("FS:MENU:CAMBIARCALIDAD", 600);
                Assert.Equal(st.Ingeniero, Program.nominaCalidad);

                // The queue is disabled first, so its being enabled afterwards can only come from
                // LIMPIARCOLA.
                lp("cupsdisable PRINTERWO3");
                Assert.Contains("disabled", lp("lpstat -p PRINTERWO3"));
                st.Scan("FS:MENU:LIMPIARCOLA");
                // lpstat -p reports a disabled queue with the word disabled. The test polls until
                // it is gone, for up to 8000 ms.
                Assert.True(Until(() => !lp("lpstat -p PRINTERWO3").Contains("disabled"), 8000), "La cola sigue deshabilitada.");

                int supervisor = 0;
                // The action closes ModeloCambio as soon as it is seen, which ends the modal loop
                // and counts one opening.
                using (AlAbrir<ModeloCambio>(f => { supervisor++; f.Close(); }))
                    st.Scan("FS:MENU:ELIMINAR", 300);
                Assert.Equal(1, supervisor);
            }
        }
    }
}
