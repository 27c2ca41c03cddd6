/*
 * Drives the operator forms of four station modes end to end: each test seeds its own rows in the
 * ODBC database (SapItem), in a temporary SQLite file built from EsquemaRespaldo and sometimes in
 * MySQL, then shows a form with Abrir, invokes its private handlers and fields through reflection,
 * and waits with Until and Pump for counters, label PDFs, queue entries or database rows. The
 * constructor points Program.dbPath at the temporary file and resets the static Program settings
 * that the forms read, so each test starts from the same state. Every teardown step is pushed onto
 * limpiar and run in reverse order by Dispose, after which the MySQL rows of the recorded part
 * numbers are deleted and Program.dbPath is restored.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.Data.Odbc;
using System.Data.SQLite;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BelreVex.Consulta_Altas.SAP;
using BelreVex.Operador;
using MySql.Data.MySqlClient;
using Xunit;
using static BelreVex.Tests.Formularios;

namespace BelreVex.Tests
{
    // The operator forms of the BOOKERON, POKAYOKE, PASSTRUE and
    // PASSTRUEALMACEN modes, each driven through its own handlers on a form that is shown (they are
    // forms, so these tests need a display) against MariaDB, the SAP stand-in (stubs/sap), the S7
    // stand-in (stubs/devices/s7_plc.py on a loopback address of its own, since S7 uses the fixed
    // port 102) and a temporary respaldo.db built with the program's own schema. Each test works on
    // SAP items of its own (random key) and removes them and its MySQL rows afterwards.
    public class ModesATests : IDisposable
    {
        /// <summary>
        /// Shared by every S7 instance: each one increments it to get its own 127.0.0.x address,
        /// because the PLC script always listens on port 102. The first address handed out is 201
        /// to 250, since Next(200, 250) yields 200 to 249 and Interlocked.Increment returns the
        /// value after adding one.
        /// </summary>
        static int nextHost = new Random().Next(200, 250);
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own database file,
        /// named with a fresh Guid.
        /// </summary>
        readonly string db = Path.Combine(Path.GetTempPath(), "modesa-" + Guid.NewGuid().ToString("N") + ".db");
        /// <summary>
        /// Field initializers run before the constructor body, so this holds the path that was in
        /// use before the constructor redirects it.
        /// </summary>
        readonly string oldDb = Program.dbPath;
        /// <summary>
        /// Teardown steps, run newest first by Dispose; a form registered after its SapItem is
        /// therefore disposed before that item's rows are deleted.
        /// </summary>
        readonly List<IDisposable> limpiar = new List<IDisposable>();
        /// <summary>
        /// Part numbers whose Traspaleos, ModelosAlmacenPass and Reporte rows are deleted from
        /// MySQL in Dispose; filled by Sap and by tests that invent their own serials.
        /// </summary>
        readonly List<string> items = new List<string>();

        public ModesATests()
        {
            // The schema is created before dbPath points at the file, so any form built later
            // finds its tables already there.
            Sqlite(EsquemaRespaldo());
            // Program holds static settings read by every form; a test that changes one of them
            // (sap, olsdos, testing, modo) relies on this reset or on its own Accion to undo it.
            Program.dbPath = db;
            Program.estacion = "18"; Program.nombre = "Operador ModesA"; Program.nomina = "MAT01";
            Program.sap = 1; Program.workOrderSiNo = "SI"; Program.olsdos = 0; Program.olsdosGeneral = 0;
            Program.newBackflush = "NO"; Program.sinBackflush = "NO"; Program.Planta = "";
            Program.inspeccion = "NO"; Program.ensam_inspeccion = "NO"; Program.labelsingle = "NO"; Program.COM = "NO";
            Program.snp = 0; Program.modelo = ""; Program.descripcion = ""; Program.clientem = ""; Program.area = "";
        }

        public void Dispose()
        {
            // Each step is isolated in its own try, so one failing disposal does not skip the
            // rest.
            foreach (var d in Enumerable.Reverse(limpiar)) try { d.Dispose(); } catch { }
            // Lets the message loop handle what the disposed forms left pending before the
            // database rows go away.
            Pump(200);
            // One command with three statements shares the single @p parameter, so each part
            // number costs one round trip.
            foreach (string item in items)
                MySql("DELETE FROM Traspaleos WHERE numero_parte = @p; DELETE FROM ModelosAlmacenPass WHERE numpart = @p; DELETE FROM Reporte WHERE CodigoQR = @p;", item);
            // Only sap and workOrderSiNo are reset here; the next test's constructor sets the
            // other Program fields again.
            Program.dbPath = oldDb;
            Program.sap = 0; Program.workOrderSiNo = "NO";
            // Pooled SQLite connections keep the file open, so they are released first; otherwise
            // File.Delete could fail, which is ignored anyway.
            SQLiteConnection.ClearAllPools();
            try { File.Delete(db); } catch { }
        }

        // ---------------------------------------------------------------- helpers

        sealed class Accion : IDisposable
        {
            /// <summary>
            /// Turns any lambda into an IDisposable so it can go onto limpiar, for example
            /// resetting a Program flag or closing a form's session.
            /// </summary>
            readonly Action a;
            public Accion(Action a) { this.a = a; }
            public void Dispose() { a(); }
        }

        /// <summary>Shows the form; at the end of the test its timers (the forms' own, which keep
        /// polling PLC and machine otherwise) are stopped and it is disposed.</summary>
        T Abrir<T>(T f) where T : Form
        {
            // The cleanup is registered before Show, so the form is still stopped and disposed if
            // Show or a later assertion throws.
            limpiar.Add(new Accion(() =>
            {
                // GetFields on the derived type does not return private fields of base classes, so
                // the walk goes up one type at a time with DeclaredOnly, stopping at Form so only
                // the application's own fields are read.
                for (Type t = f.GetType(); t != null && t != typeof(Form); t = t.BaseType)
                    foreach (var fi in t.GetFields(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    {
                        // Static fields are read with a null target; instance fields from the form
                        // itself.
                        object v = fi.GetValue(fi.IsStatic ? null : f);
                        // Both timer kinds are stopped; a System.Threading.Timer or any other kind
                        // is left running.
                        if (v is System.Windows.Forms.Timer wt) wt.Stop();
                        if (v is System.Timers.Timer st) st.Stop();
                    }
                f.Dispose();
            }));
            f.Show();
            // Gives Load and Shown handlers time to run before the test reads controls.
            Pump(300);
            return f;
        }

        static void Set(object o, string name, object value)
        {
            // Only the form's own declared type is searched with these flags, so a private field
            // inherited from a base class is not found and GetField returns null, throwing on
            // SetValue.
            o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(o, value);
        }

        static object Call(object o, string name, params object[] args)
        {
            // When o is a Type the method is looked up on it and invoked statically, as for
            // VerificarYSubirRegistrosAsync; the method name must not be overloaded or GetMethod
            // throws AmbiguousMatchException.
            var mi = (o as Type ?? o.GetType()).GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            object r = mi.Invoke(mi.IsStatic ? null : o, args);
            // An async handler continues on this thread's message loop, so a blocking Wait would
            // never let it finish; the loop spins DoEvents until the task completes and GetResult
            // then rethrows its exception unwrapped. The Task itself is returned, already
            // complete, so callers can read Result.
            if (r is Task t) { while (!t.IsCompleted) { Application.DoEvents(); Thread.Sleep(10); } t.GetAwaiter().GetResult(); }
            return r;
        }

        void Sqlite(string sql, params object[] args)
        {
            using (var c = new SQLiteConnection("Data Source=" + db + ";Version=3;"))
            {
                c.Open();
                using (var cmd = new SQLiteCommand(sql, c))
                {
                    // Arguments are bound by position as @p0, @p1 and so on, matching the names
                    // used in the test statements.
                    for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("@p" + i, args[i]);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        long SqliteCount(string sql, params object[] args)
        {
            using (var c = new SQLiteConnection("Data Source=" + db + ";Version=3;"))
            {
                c.Open();
                using (var cmd = new SQLiteCommand(sql, c))
                {
                    for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("@p" + i, args[i]);
                    // ExecuteScalar returns the first column of the first row; COUNT(*) queries
                    // give a long, so Convert only normalizes the type.
                    return Convert.ToInt64(cmd.ExecuteScalar());
                }
            }
        }

        static void MySql(string sql, string p)
        {
            // Conexion.ObtenerConexion supplies the application's MySQL connection; every
            // statement in sql must use the one parameter @p.
            using (var c = Conexion.ObtenerConexion())
            using (var cmd = new MySqlCommand(sql, c))
            {
                c.Open();
                cmd.Parameters.AddWithValue("@p", p);
                cmd.ExecuteNonQuery();
            }
        }

        static DataTable MySqlRows(string sql, string p)
        {
            using (var c = Conexion.ObtenerConexion())
            using (var da = new MySqlDataAdapter(sql, c))
            {
                da.SelectCommand.Parameters.AddWithValue("@p", p);
                var dt = new DataTable();
                // Fill opens and closes the connection itself, so it is never opened here.
                da.Fill(dt);
                return dt;
            }
        }

        static byte[] Png()
        {
            // A 40 by 30 solid image saved as PNG bytes, so the ModeloEstacion row has a valid
            // image for the form to load.
            using (var bmp = new Bitmap(40, 30))
            using (var ms = new MemoryStream())
            {
                using (var g = Graphics.FromImage(bmp)) g.Clear(Color.SteelBlue);
                bmp.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        void Modelo(string modelo, int snp, string descripcion)
        {
            // Area is fixed to ENSAMBLE and modeloCliente left empty; img gets the generated PNG
            // and snp the box size.
            Sqlite("INSERT INTO ModeloEstacion (modelo, img, snp, area, modeloCliente, descripcion) VALUES (@p0, @p1, @p2, 'ENSAMBLE', '', @p3);",
                modelo, Png(), snp, descripcion);
        }

        SapItem Sap(int snp, int alterno, int pallet, int release, int stockBin242 = 0)
        {
            // The constructor inserts the ODBC rows at once; the item is registered for disposal
            // and its part number recorded for MySQL cleanup before the test can fail.
            var s = new SapItem(snp, alterno, pallet, release, stockBin242);
            limpiar.Add(s);
            items.Add(s.Item);
            return s;
        }

        static int Pdfs(string queue)
        {
            // The queue folder lives under LABELS_PDF_DIR, or HOME/PDF when that variable is
            // unset; tests compare counts taken before and after, so files left by earlier runs do
            // not matter.
            string dir = Path.Combine(Environment.GetEnvironmentVariable("LABELS_PDF_DIR") ?? Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "", "PDF"), queue);
            return Directory.Exists(dir) ? Directory.GetFiles(dir, "*.pdf").Length : 0;
        }

        /// <summary>One finished item with a released work order in the SAP stand-in: SNP
        /// (U_MINIPACK), alternative SNP, pieces per pallet, sales order (release) quantity, the
        /// production order with one material in stock, and optional stock in the warehouse bin 242.</summary>
        sealed class SapItem : IDisposable
        {
            /// <summary>
            /// Seeding from a new Guid keeps two SapItems made in the same instant from drawing the
            /// same key, which a time-seeded Random could do. The key has six digits (100000 to
            /// 999998), so key 123456 gives item BVXA123456, work order WO123456, material
            /// MATA123456 and bin BIN-123456.
            /// </summary>
            public readonly int Key = new Random(Guid.NewGuid().GetHashCode()).Next(100000, 999999);
            public string Item => "BVXA" + Key;
            public string WorkOrder => "WO" + Key;

            public SapItem(int snp, int alterno, int pallet, int release, int stockBin242)
            {
                // One batch for a finished item and its material, a sales order for customer C001
                // carrying release and RAN{k}, the work order WO{k} with one material line, a BOM
                // version, a bin holding 1000 of the material, and stock of the finished item in
                // bin 242 of ALM01. For Sap(2, 1, 48, 48): U_MINIPACK 2, alternative 1, 48 per
                // pallet, release 48 and 0 in bin 242.
                Sql(@"
INSERT INTO ""OITM"" (""ItemCode"", ""ItemName"", ""InvntItem"", ""InvntryUom"", ""U_MINIPACK"", ""U_SNP_ALTERNATIVE"",
  ""U_OPTM_PCSBYPALLET"", ""U_Etiqueta_individual"", ""U_One_Level_System"", ""U_Label_Simple_Description"", ""U_STATION_SFES"") VALUES
 ('{item}', 'PRUEBA MODOS {k}', 'Y', 'PZA', {snp}, {alt}, {pallet}, 'NO', 'SI', 'PRUEBA', 'Y'),
 ('MATA{k}', 'MATERIAL {k}', 'Y', 'PZA', NULL, NULL, NULL, NULL, NULL, NULL, NULL);
INSERT INTO ""ORDR"" VALUES ({k}, {k}, 'C001', 9, CURRENT_DATE - 1, 'PO{k}');
INSERT INTO ""RDR1"" VALUES ({k}, 0, '{item}', {release}, 'O', CURRENT_DATE + 7, 'RAN{k}', 'PO{k}', 1, CURRENT_DATE + 7);
INSERT INTO ""@OPTM_PRODORDR"" VALUES ({k}, 'WO{k}', '{item}', 'PRUEBA MODOS {k}', 'WIP02', {release}, 0, 0, '{k}', 0, '1', '2', CURRENT_DATE, 800);
INSERT INTO ""@OPTM_PRODOPER"" VALUES ({k}, 1, 10);
INSERT INTO ""@OPTM_PRODMAT"" VALUES ({k}, 1, 'MATA{k}', 'MATERIAL {k}', {release}, 0, {release}, 'WIP02', 'BIN-{k}', 'PZA', 1);
INSERT INTO ""OPTM_WO_BTCHSER"" VALUES ('WO{k}', 'L-WO{k}');
INSERT INTO ""OWOR"" VALUES ({k}, {k}, '{item}', 'PRUEBA MODOS {k}', 'WIP02', 'R', {release}, 0, 0, {k}, CURRENT_DATE + 7,
  CURRENT_DATE, CURRENT_DATE, 1, 'A', 'PO{k}', 1);
INSERT INTO ""WOR1"" VALUES ({k}, 0, 'MATA{k}', 'MATERIAL {k}', {release}, 0, 'WIP02');
INSERT INTO ""@IT_BOM_VERSIONS"" VALUES ({k}, '{item}', 'A', 'WIP02', 'ACTIVO');
INSERT INTO ""@IT_BOM_VER_LINES"" VALUES ('{k}-1', '{k}', 'MATA{k}', 'BIN-{k}');
INSERT INTO ""OBIN"" VALUES ({k}, 'BIN-{k}', 'WIP02');
INSERT INTO ""OIBQ"" VALUES ('MATA{k}', {k}, 'WIP02', 1000);
INSERT INTO ""OBBQ"" (""ItemCode"", ""BinAbs"", ""WhsCode"", ""DistNumber"", ""OnHandQty"") VALUES ('MATA{k}', {k}, 'WIP02', 'LM-{k}', 1000),
 ('{item}', 242, 'ALM01', 'LF-{k}', {stock});"
                    .Replace("{snp}", snp.ToString()).Replace("{alt}", alterno.ToString()).Replace("{pallet}", pallet.ToString())
                    .Replace("{release}", release.ToString()).Replace("{stock}", stockBin242.ToString()));
            }

            /// <summary>
            /// {item} and {k} are replaced on every call, so tests can write their own statements
            /// with the same placeholders, as the deletes and updates in the tests do.
            /// </summary>
            public void Sql(string sql)
            {
                using (var con = new OdbcConnection(ConfigurationManager.AppSettings["HanaConnectionString"]))
                using (var cmd = new OdbcCommand(sql.Replace("{item}", Item).Replace("{k}", Key.ToString()), con))
                {
                    con.Open();
                    cmd.ExecuteNonQuery();
                }
            }

            public int Count(string sql)
            {
                using (var con = new OdbcConnection(ConfigurationManager.AppSettings["HanaConnectionString"]))
                using (var cmd = new OdbcCommand(sql.Replace("{item}", Item).Replace("{k}", Key.ToString()), con))
                {
                    con.Open();
                    return Convert.ToInt32(cmd.ExecuteScalar());
                }
            }

            /// <summary>
            /// Number of production receipts posted for this work order; tests read it as how many
            /// boxes the form reported.
            /// </summary>
            public int Recibos => Count(@"SELECT COUNT(*) FROM ""OPTM_SFES_MO"" WHERE ""OPTM_WO"" = 'WO{k}'");

            public void Dispose()
            {
                // Children are deleted before parents, in reverse insertion order, and the
                // receipts the forms posted are removed first.
                Sql(@"
DELETE FROM ""OPTM_SFES_MO"" WHERE ""OPTM_WO"" = 'WO{k}';
DELETE FROM ""OBBQ"" WHERE ""ItemCode"" IN ('MATA{k}', '{item}');
DELETE FROM ""OIBQ"" WHERE ""ItemCode"" = 'MATA{k}';
DELETE FROM ""OBIN"" WHERE ""AbsEntry"" = {k};
DELETE FROM ""@IT_BOM_VER_LINES"" WHERE ""U_VerCode"" = '{k}';
DELETE FROM ""@IT_BOM_VERSIONS"" WHERE ""Code"" = {k};
DELETE FROM ""WOR1"" WHERE ""DocEntry"" = {k};
DELETE FROM ""OWOR"" WHERE ""DocEntry"" = {k};
DELETE FROM ""OPTM_WO_BTCHSER"" WHERE ""OPTM_WONO"" = 'WO{k}';
DELETE FROM ""@OPTM_PRODMAT"" WHERE ""DocEntry"" = {k};
DELETE FROM ""@OPTM_PRODOPER"" WHERE ""DocEntry"" = {k};
DELETE FROM ""@OPTM_PRODORDR"" WHERE ""DocEntry"" = {k};
DELETE FROM ""RDR1"" WHERE ""DocEntry"" = {k};
DELETE FROM ""ORDR"" WHERE ""DocEntry"" = {k};
DELETE FROM ""OITM"" WHERE ""ItemCode"" IN ('{item}', 'MATA{k}');");
            }
        }

        /// <summary>stubs/devices/s7_plc.py on a loopback address of its own; commands go through
        /// its control file.</summary>
        sealed class S7 : IDisposable
        {
            readonly Process p;
            readonly List<string> lines = new List<string>();
            /// <summary>
            /// GetTempFileName creates the file; it is deleted at once so that it holds only the
            /// commands appended by Send.
            /// </summary>
            readonly string ctl = Path.GetTempFileName();
            public readonly string Host = "127.0.0." + Interlocked.Increment(ref nextHost);

            public S7()
            {
                File.Delete(ctl);
                // python3 -u keeps the script's output unbuffered, so its lines reach the handlers
                // as they are printed; the script gets port 102, this instance's address and the
                // control file.
                p = Process.Start(new ProcessStartInfo("python3", "-u " + Path.Combine(Root, "stubs", "devices", "s7_plc.py")
                    + " 102 --host " + Host + " --ctl " + ctl) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
                // Output arrives on thread-pool threads, so both streams add to lines under the
                // same lock that Output reads under.
                p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
                p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
                p.BeginOutputReadLine(); p.BeginErrorReadLine();
                // Waits up to 5 seconds for a line containing " en " while the process is still
                // running; a timeout or an early exit fails the test with everything the script
                // printed.
                Assert.True(SpinWait.SpinUntil(() => Output.Contains(" en ") || p.HasExited, 5000) && !p.HasExited, Output);
            }

            public string Output { get { lock (lines) return string.Join("\n", lines); } }
            /// <summary>
            /// One command per line, such as "M2.1=1" or "pulse M2.0 900".
            /// </summary>
            public void Send(string command) { File.AppendAllText(ctl, command + "\n"); }
            /// <summary>
            /// Kills the script if still running and waits briefly for it to exit; errors are
            /// ignored so teardown goes on.
            /// </summary>
            public void Dispose() { try { if (!p.HasExited) p.Kill(); p.WaitForExit(2000); } catch { } }
        }

        // ---------------------------------------------------------------- BOOKERON

        MenuOperadorAlvitor Alvitor(S7 plc)
        {
            // The form reads the mode and PLC address from Program, so both are set before it is
            // constructed.
            Program.modo = "BOOKERON"; Program.iptcp = plc.Host;
            return Abrir(new MenuOperadorAlvitor());
        }

        static void Par(S7 plc)
        {
            // M2.1 is pulsed shortly after M2.0 so both levels are seen, then 1.6 seconds are
            // pumped so the form's reads take both edges; one call counts one pair in
            // txtContadorAmbos.
            plc.Send("pulse M2.0 900"); Pump(150); plc.Send("pulse M2.1 900"); Pump(1600);
        }

        [Fact]
        public void Bookeron_StartPrintsTheSingleLabelAndPairedEdgesFillTheBoxReceivedInSapAtSnp()
        {
            // Two items with SNP 2, so two pairs close a box; after the LH model starts, the form
            // shows the RH item as its partner.
            var lh = Sap(2, 1, 48, 48);
            var rh = Sap(2, 1, 48, 48);
            Modelo(lh.Item, 2, "PIEZA PRUEBA LH");
            Modelo(rh.Item, 2, "PIEZA PRUEBA RH");
            // labelsingle: Iniciar prints the model's single label (its datosEtiquetaModelo layout).
            Program.labelsingle = "SI";
            // dimx and dimy are set on every ModeloEstacion row; the LH item's single label gets a
            // text field and a QR field, in that order.
            Sqlite("UPDATE ModeloEstacion SET dimx = 50, dimy = 25; INSERT INTO datosEtiquetaModelo (NumeroParteModelo, Texto, dimXDato, dimYDato, tamXDato, tamYDato, Tipo) VALUES (@p0, 'SENCILLA', 2, 2, 40, 5, 'TEXTO'), (@p0, @p0, 30, 8, 15, 15, 'QR');", lh.Item);
            var dialogos = new Dialogos();
            limpiar.Add(dialogos);
            // Counts before starting, so only PDFs produced by this test make the later
            // comparisons true.
            int wo1 = Pdfs("PRINTERWO1"), wo2 = Pdfs("PRINTERWO2"), sencilla = Pdfs("PRINTERSINGLE");
            using (var plc = new S7())
            {
                var f = Alvitor(plc);
                ((TextBox)Get(f, "txtModelo")).Text = lh.Item;
                Call(f, "btnIniciar_Click", f, EventArgs.Empty);
                // Iniciar starts the PLC connection; up to 20 seconds are allowed for it.
                Assert.True(Until(() => (bool)Get(f, "plcConnected"), 20000), "El PLC no se conectó tras Iniciar.");
                Assert.Equal(lh.Item, ((Label)Get(f, "label1")).Text);
                Assert.Equal(rh.Item, ((Label)Get(f, "label8")).Text);
                // On failure the captured dialog texts are appended to explain why no label was
                // printed.
                Assert.True(Until(() => Pdfs("PRINTERSINGLE") > sencilla, 20000), "Sin etiqueta sencilla en PRINTERSINGLE. " + string.Join(" / ", dialogos.Vistos));
                Assert.Empty(dialogos.Vistos);
                // The loaded label layout holds the two datosEtiquetaModelo rows in insertion
                // order: the fixed text, then the QR whose text is the item.
                Assert.Equal(new object[] { "SENCILLA", lh.Item }, ((DataTable)Get(f, "datosEtiqueta")).Rows.Cast<DataRow>().Select(r => r["Texto"]).ToArray());

                // The first pair sets the pair counter to 1 and moves the box position to cell 1.
                Par(plc);
                Assert.Equal("1", ((Label)Get(f, "txtContadorAmbos")).Text);
                Assert.Equal(1, (int)Get(f, "celdaActual"));
                // The second pair reaches SNP 2 and closes the box.
                Par(plc);
                // At SNP each side's work order is sent on its own; a side whose first send failed
                // waits in the retry queue, which the form's 30-second timer drains.
                var cola = (System.Collections.IList)Get(f, "_colaPendientesSAP");
                // Each side counts once, either as a posted receipt or as a queue entry, so the
                // sum reaches 2 once both sides have been handled.
                Assert.True(Until(() => lh.Recibos + rh.Recibos + cola.Count >= 2, 30000), "Ningún envío a SAP al llegar al SNP.");
                // Drains the queue now instead of waiting 30 seconds for the form's timer.
                if (cola.Count > 0) Call(f, "ReintentarEnviosSAP");
                Assert.Equal(1, lh.Recibos);
                Assert.Equal(1, rh.Recibos);
                // Closing the box resets the pair counter to 0.
                Assert.Equal("0", ((Label)Get(f, "txtContadorAmbos")).Text);
                Assert.True(Until(() => Pdfs("PRINTERWO1") > wo1 && Pdfs("PRINTERWO2") > wo2, 20000), "Sin etiqueta en PRINTERWO1/PRINTERWO2.");
                // After the box both sides' orders are checked again and the PLC reading goes on.
                Assert.True(Until(() => !(bool)Get(f, "_procesandoOrden"), 30000));
                // Once _procesandoOrden is false the PLC read timer must be running again, or
                // further pairs would not be counted.
                Assert.True(((System.Windows.Forms.Timer)Get(f, "timerplcr")).Enabled);
            }
        }

        [Fact]
        public void Bookeron_AModelStartedByItsScanPrintsItsSingleLabel()
        {
            // sap = 0 skips the work order lookup, so the model starts from its ModeloEstacion row
            // alone.
            Program.sap = 0; Program.labelsingle = "SI";
            Modelo("BVXAESCANEO", 2, "PIEZA PRUEBA LH");
            Sqlite("UPDATE ModeloEstacion SET dimx = 50, dimy = 25; INSERT INTO datosEtiquetaModelo (NumeroParteModelo, Texto, dimXDato, dimYDato, tamXDato, tamYDato, Tipo) VALUES (@p0, 'SENCILLA', 2, 2, 40, 5, 'TEXTO');", "BVXAESCANEO");
            var dialogos = new Dialogos();
            limpiar.Add(dialogos);
            int sencilla = Pdfs("PRINTERSINGLE");
            using (var plc = new S7())
            {
                var f = Alvitor(plc);
                var txt = (TextBox)Get(f, "txtModelo");
                txt.Text = "BVXAESCANEO";
                // Enter in txtModelo starts the model as a scan would, without the Iniciar button.
                Call(f, "txtModelo_KeyPress", txt, new KeyPressEventArgs('\r'));
                Assert.True(Until(() => Pdfs("PRINTERSINGLE") > sencilla, 20000), "Sin etiqueta sencilla en PRINTERSINGLE. " + string.Join(" / ", dialogos.Vistos));
                Assert.Empty(dialogos.Vistos);
            }
        }

        [Fact]
        public void Alvitor_UnpairedEdgeWaitsForItsPartnerAndM27IsClearedByTheStation()
        {
            using (var plc = new S7())
            {
                var f = Alvitor(plc);
                // SNP 10 keeps a box from closing during the test; plcr is called directly to
                // start the PLC reading.
                Program.snp = 10;
                Call(f, "plcr");
                Assert.True(Until(() => (bool)Get(f, "plcConnected"), 8000));
                // Lets at least one read pass before the first edge.
                Pump(700);
                // The station reads every 500 ms: each level is held until a read has taken it.
                Action<string, string, string> flanco = (bit, contador, esperado) =>
                {
                    plc.Send(bit + "=1");
                    Assert.True(Until(() => ((Label)Get(f, contador)).Text == esperado, 5000), plc.Output);
                    plc.Send(bit + "=0"); Pump(1500);
                };
                // Two M2.0 edges with no M2.1 leave the pair counter at 0.
                flanco("M2.0", "txtContadorM20", "1");
                flanco("M2.0", "txtContadorM20", "2");
                Assert.Equal("0", ((Label)Get(f, "txtContadorAmbos")).Text);
                // Each M2.1 edge pairs with a waiting M2.0 edge: the counter goes to 1, then 2.
                flanco("M2.1", "txtContadorM21", "1");
                Assert.Equal("1", ((Label)Get(f, "txtContadorAmbos")).Text);
                flanco("M2.1", "txtContadorM21", "2");
                Assert.Equal("2", ((Label)Get(f, "txtContadorAmbos")).Text);
                // With M2.7 set, the station writes one byte 00 back to the PLC, which the script
                // reports in its output; the pair counter is not changed by it.
                plc.Send("M2.7=1");
                Assert.True(Until(() => plc.Output.Contains("escribe 1 bytes en 2 area 83 db 0: 00"), 5000), plc.Output);
                Assert.Equal("2", ((Label)Get(f, "txtContadorAmbos")).Text);
            }
        }

        [Fact]
        public void Alvitor_FailedSapSendIsQueuedAndSentByTheRetry()
        {
            var lh = Sap(2, 1, 48, 48);
            Program.snp = 2;
            // The lookup must return this item's work order, since the table is what
            // EnviarASAPConReintento sends.
            DataTable dt = WorkS.ObtenerDatosFiltradosPorNumeroParte(lh.Item, "C009", 0, false);
            Assert.Equal(lh.WorkOrder, dt.Rows[0]["Work Order"].ToString());
            using (var plc = new S7())
            {
                var f = Alvitor(plc);
                var cola = (System.Collections.IList)Get(f, "_colaPendientesSAP");
                // Cleared so only this test's entry is counted.
                cola.Clear();
                // Without the OPTM_WO_BTCHSER row the send fails, so the entry goes to the queue
                // and no receipt is posted.
                lh.Sql(@"DELETE FROM ""OPTM_WO_BTCHSER"" WHERE ""OPTM_WONO"" = 'WO{k}'");
                Call(f, "EnviarASAPConReintento", dt, 1, null);
                Assert.Equal(1, cola.Count);
                Assert.Equal(0, lh.Recibos);
                // A retry that still fails keeps the entry queued.
                Call(f, "ReintentarEnviosSAP");
                Assert.Equal(1, cola.Count);
                // With the row back, the retry posts exactly one receipt and empties the queue.
                lh.Sql(@"INSERT INTO ""OPTM_WO_BTCHSER"" VALUES ('WO{k}', 'L-WO{k}')");
                Call(f, "ReintentarEnviosSAP");
                Assert.Equal(0, cola.Count);
                Assert.Equal(1, lh.Recibos);
            }
        }

        [Fact]
        public void Alvitor_SlidingWithoutWorkOrderTakesTheSameParameterAgainInTheNextBox()
        {
            // testing is reset through limpiar because Dispose does not touch it.
            Program.sap = 0; Program.workOrderSiNo = "NO"; Program.testing = 1;
            limpiar.Add(new Accion(() => Program.testing = 0));
            var dialogos = new Dialogos();
            limpiar.Add(dialogos);
            using (var plc = new S7())
            {
                var f = Alvitor(plc);
                // The mode is switched after the form is built, so the scans below are handled as
                // SLIDING with model BVX-SL and SNP 2.
                Program.modo = "SLIDING"; Program.area = "SLIDING"; Program.modelo = "BVX-SL"; Program.snp = 2;
                var txt = (TextBox)Get(f, "txtCodigo");
                // Each scan re-enables the text box, types the model, the parameter and four
                // values, and presses Enter.
                Action<string> escanear = parametro =>
                {
                    txt.Enabled = true;
                    txt.Text = "BVX-SL " + parametro + " FT:1 RT:2 FF:3 RF:4";
                    Call(f, "txtCodigo_KeyPress", txt, new KeyPressEventArgs('\r'));
                    Pump(700);
                };
                // Two parameters fill the SNP 2 box, so the counter returns to 0.
                escanear("P1");
                escanear("P2");
                Assert.Equal("Contador: 0", ((Label)Get(f, "lblContador")).Text);
                // A new box: the first box's parameters are no longer in it.
                escanear("P1");
                Assert.Equal("Contador: 1", ((Label)Get(f, "lblContador")).Text);
                Assert.Empty(dialogos.Vistos);
            }
        }

        [Fact]
        public void Alvitor_LeftSideLooksUpItsOwnCustomerAfterTheRightSide()
        {
            // With olsdos the order is looked up by customer: C001 on the right side, C009 on the left.
            var rh = Sap(2, 1, 48, 48);
            var lh = Sap(2, 1, 48, 48);
            // The right side keeps customer C001 from SapItem; the left side's order is moved to
            // C009.
            lh.Sql(@"UPDATE ""ORDR"" SET ""CardCode"" = 'C009' WHERE ""DocEntry"" = {k}");
            Program.olsdos = 1;
            limpiar.Add(new Accion(() => Program.olsdos = 0));
            var dialogos = new Dialogos();
            limpiar.Add(dialogos);
            using (var plc = new S7())
            {
                var f = Alvitor(plc);
                // The right side fills dtWorkOrderun; the left side must then fill dtWorkOrder
                // with exactly one row, its own order and not the right side's.
                Call(f, "ProcesarOrdenun", rh.Item, "");
                Assert.Equal(rh.WorkOrder, f.dtWorkOrderun.Rows[0]["Work Order"].ToString());
                Call(f, "ProcesarOrden", lh.Item, "");
                Assert.Equal(1, f.dtWorkOrder.Rows.Count);
                Assert.Equal(lh.WorkOrder, f.dtWorkOrder.Rows[0]["Work Order"].ToString());
            }
        }

        [Fact]
        public void Piva_AModelWithItsWorkOrderAndMaterialIsAccepted()
        {
            var item = Sap(2, 1, 48, 48);
            var dialogos = new Dialogos();
            limpiar.Add(dialogos);
            var f = Abrir(new MenuOperadorPIVA());
            ((TextBox)Get(f, "txtModelo")).Text = item.Item;
            // Call has already completed the Task, so Result does not block.
            Assert.True((bool)((Task<bool>)Call(f, "EjecutarProceso")).Result);
            Assert.Equal(item.WorkOrder, f.dtWorkOrder.Rows[0]["Work Order"].ToString());
        }

        [Fact]
        public void Piva_MaterialShortageOpensTheMaterialWindowOnTheFormsThread()
        {
            var item = Sap(2, 1, 48, 48);
            // With no material on hand EjecutarProceso must return false and open the dgvWO
            // window.
            item.Sql(@"UPDATE ""OIBQ"" SET ""OnHandQty"" = 0 WHERE ""ItemCode"" = 'MATA{k}'");
            bool? enHiloDeLaForma = null;
            // The callback records whether dgvWO was created on the form's thread (InvokeRequired
            // false) and closes it; enHiloDeLaForma stays null if dgvWO never opened, and then the
            // assertion fails with the dialogs seen.
            var dialogos = new Dialogos((g, t) => { if (g is dgvWO) enHiloDeLaForma = !g.InvokeRequired; g.Close(); });
            limpiar.Add(dialogos);
            var f = Abrir(new MenuOperadorPIVA());
            ((TextBox)Get(f, "txtModelo")).Text = item.Item;
            Assert.False((bool)((Task<bool>)Call(f, "EjecutarProceso")).Result);
            Assert.True(enHiloDeLaForma, string.Join(" / ", dialogos.Vistos));
        }

        // ---------------------------------------------------------------- POKAYOKE

        // The machine's own database (setting MelmeVexDb) is the POKAYOKE stand-in's
        // (stubs/pokayoke, created by stubs/services.sh); the test's rows are removed afterwards.
        string Maquina(string parte)
        {
            // Path of the machine's SQLite file from the MelmeVexDb setting; the test fails at
            // once if the file is not there.
            string path = ConfigurationManager.AppSettings["MelmeVexDb"];
            Assert.True(File.Exists(path), "Falta la base de la máquina POKAYOKE (stubs/pokayoke/start.sh): " + path);
            // Deletes this part's Result rows from the machine database at the end of the test.
            limpiar.Add(new Accion(() =>
            {
                using (var c = new SQLiteConnection("Data Source=" + path + ";Version=3;"))
                {
                    c.Open();
                    using (var cmd = new SQLiteCommand("DELETE FROM Result WHERE PLPartNo = @p;", c)) { cmd.Parameters.AddWithValue("@p", parte); cmd.ExecuteNonQuery(); }
                }
            }));
            return path;
        }

        static long Resultado(string maquina, string parte)
        {
            using (var c = new SQLiteConnection("Data Source=" + maquina + ";Version=3;"))
            {
                c.Open();
                // Inserts one machine result for the part with the current time and returns its
                // rowid, which the form later logs.
                using (var cmd = new SQLiteCommand("INSERT INTO Result (PLCID, CreaterDT, PLPartNo) VALUES ('1', @d, @p); SELECT last_insert_rowid();", c))
                {
                    cmd.Parameters.AddWithValue("@d", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.Parameters.AddWithValue("@p", parte);
                    return Convert.ToInt64(cmd.ExecuteScalar());
                }
            }
        }

        [Fact]
        public void Pokayoke_MachineResultsFillTheBoxSapAtSnpAndTheRowIsNotReplayed()
        {
            var item = Sap(2, 1, 48, 48);
            Modelo(item.Item, 2, "PIEZA POKAYOKE");
            string maquina = Maquina(item.Item);
            Program.modo = "POKAYOKE";
            var f = Abrir(new MenuOperadorPOKAYOKES());
            // Index 1 of snp_ele and _tipoCaja "carton" choose the box before the first result
            // arrives.
            var caja = (ComboBox)Get(f, "snp_ele");
            caja.SelectedIndex = 1;
            Set(f, "_tipoCaja", "carton");
            var txtModelo = (TextBox)Get(f, "txtModelo");
            var txtCodigoWO = (TextBox)Get(f, "txtCodigoWO");
            // The WORK ORDER dialog at SNP is answered as the operator would (scan + Enter).
            var respuesta = new System.Windows.Forms.Timer { Interval = 200 };
            respuesta.Tick += (s, e) =>
            {
                var input = Application.OpenForms.OfType<Input>().FirstOrDefault();
                if (input == null) return;
                var txt = (TextBox)Get(input, "txtInput");
                txt.Text = "WO0" + item.Key;
                Call(input, "txtInput_KeyPress", txt, new KeyPressEventArgs((char)Keys.Return));
            };
            respuesta.Start();
            long ultima;
            try
            {
                // The first machine row starts the model, which disables txtModelo.
                Resultado(maquina, item.Item);
                Assert.True(Until(() => !txtModelo.Enabled, 20000), "El resultado de la máquina no inició el modelo.");
                // The second row is the second piece, reaching SNP 2; ultima keeps its rowid for
                // the log check.
                ultima = Resultado(maquina, item.Item);
                Assert.True(Until(() => txtCodigoWO.Visible && txtCodigoWO.Enabled, 30000), "La caja no llegó al SNP.");
                // One receipt is posted when the box reaches SNP.
                Assert.Equal(1, item.Recibos);
                txtCodigoWO.Text = item.Item;
                // Scanning the item into txtCodigoWO closes the box and re-enables txtModelo.
                Call(f, "TxtCodigoWO_KeyPress", txtCodigoWO, new KeyPressEventArgs((char)Keys.Return));
            }
            finally { respuesta.Stop(); }
            Assert.True(txtModelo.Enabled);
            // The local ResultLog holds the last machine row exactly once.
            Assert.Equal(1, SqliteCount("SELECT COUNT(*) FROM ResultLog WHERE RodID = @p0 AND PLPartNo = @p1", ultima.ToString(), item.Item));
            // Both pieces reach MySQL Reporte with the work order typed into the dialog.
            Assert.True(Until(() => MySqlRows("SELECT WorkOrder FROM Reporte WHERE CodigoQR = @p", item.Item).Rows.Cast<DataRow>()
                .Count(r => r[0].ToString() == "WO0" + item.Key) == 2, 10000));
            // The newest machine row closed the box: polling it again must not start a new box.
            Pump(2500);
            Assert.True(txtModelo.Enabled);
            Assert.Equal("", txtModelo.Text);
        }

        [Fact]
        public void Pokayoke_ReportesKeptOfflineAreUploadedWhenMySqlAnswers()
        {
            // A random eight-character serial, recorded in items so its Reporte rows are deleted
            // afterwards.
            string serie = "PKOFF" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
            items.Add(serie);
            // After a box closes the station's area is cleared; rows kept offline keep their own area.
            Program.area = "";
            // Two rows without work order, area ENSAMBLE and station 18, as the form keeps them
            // when MySQL does not answer.
            Sqlite("INSERT INTO Reportes (CodigoQR, Fecha, Hora, WorkOrder, NoLugarEnCaja, Area, numestacion) VALUES (@p0, '2026-01-02', '10:00:00', NULL, 1, 'ENSAMBLE', '18'), (@p0, '2026-01-02', '10:00:05', NULL, 2, 'ENSAMBLE', '18');", serie);
            // A static method, so Call is given the type and invokes it without an instance.
            Call(typeof(MenuOperadorPOKAYOKES), "VerificarYSubirRegistrosAsync");
            // Uploaded rows are removed from the local file, and in MySQL each keeps its own area
            // even though Program.area is empty.
            Assert.Equal(0, SqliteCount("SELECT COUNT(*) FROM Reportes WHERE CodigoQR = @p0", serie));
            var subidos = MySqlRows("SELECT NoLugarEnCaja, Area FROM Reporte WHERE CodigoQR = @p ORDER BY NoLugarEnCaja", serie);
            Assert.Equal(new[] { "1 ENSAMBLE", "2 ENSAMBLE" }, subidos.Rows.Cast<DataRow>().Select(r => r[0] + " " + r[1]).ToArray());
        }

        // ---------------------------------------------------------------- PASSTRUE

        MenuOperadorPassTrue PassTrue(SapItem item)
        {
            // Scanning the item must move the form to ProductionMode within 15 seconds.
            Program.modo = "PASSTRUE";
            var f = Abrir(new MenuOperadorPassTrue());
            Escanear(f, item.Item);
            Assert.True(Until(() => Get(f, "_estadoActual").ToString() == "ProductionMode", 15000), "El número de parte no inició la producción.");
            return f;
        }

        static void Escanear(MenuOperadorPassTrue f, string texto)
        {
            var txt = (TextBox)Get(f, "txtModelo");
            txt.Text = texto;
            // The form reacts on KeyDown with Return; 300 ms are pumped so the scan is handled
            // before the next step.
            Call(f, "TxtModelo_KeyDown", txt, new KeyEventArgs(Keys.Return));
            Pump(300);
        }

        [Fact]
        public void PassTrue_CentralPairMakesOneTraspaleoWithTheBoxQrAndARepeatedSerialIsRefused()
        {
            // SNP 4, alternative 2, 48 per pallet, release 48 and 100 in bin 242; labels are
            // part/date/lot-serial/side/X.
            var item = Sap(4, 2, 48, 48, 100);
            Modelo(item.Item, 4, "PIEZA PASSTRUE");
            var f = PassTrue(item);
            // A lone central piece waits for its partner and writes no row yet.
            Escanear(f, item.Item + "/20261213/0001-7001/CRH/X");
            Assert.Equal(0, MySqlRows("SELECT id FROM Traspaleos WHERE numero_parte = @p", item.Item).Rows.Count);
            Escanear(f, item.Item + "/20261213/0001-7002/CLH/X");
            // The CRH and CLH pair makes one Traspaleos row with quantity 1 listing both
            // individual serials.
            var filas = MySqlRows("SELECT cantidad, ran, serial_number, serial_individual, qr_code, fechastr FROM Traspaleos WHERE numero_parte = @p", item.Item);
            Assert.Equal(1, filas.Rows.Count);
            DataRow r = filas.Rows[0];
            Assert.Equal("CRH:7001 CLH:7002", r["serial_individual"]);
            Assert.Equal(1, Convert.ToInt32(r["cantidad"]));
            // The serial joins the order's RAN, GenerarFecha of today and the sequence 001.
            string serial = "RAN" + item.Key + MenuOperadorPassTrue.GenerarFecha(DateTime.Now) + "001";
            Assert.Equal(serial, r["serial_number"]);
            string qr = r["qr_code"].ToString();
            // The asserted QR length, ending and embedded RAN and serial are all checked against
            // the stored row.
            Assert.Equal(261, qr.Length);
            Assert.EndsWith("!CKEND?", qr);
            Assert.Contains("RAN" + item.Key + "ARAN" + item.Key + "     S" + serial.PadRight(16) + DateTime.Now.ToString("yyyyMMdd"), qr);
            // The same CRH serial again is refused from Traspaleos before it can wait for a partner.
            Escanear(f, item.Item + "/20261213/0001-7001/CRH/X");
            Assert.Null(Get(f, "_piezaCentralPendiente"));
            Assert.Equal(1, MySqlRows("SELECT id FROM Traspaleos WHERE numero_parte = @p", item.Item).Rows.Count);
        }

        [Fact]
        public void PassTrue_RestartResumesThePartialMexicoBoxAndAReleaseOfTwoBoxesIsFullAfterTheSecond()
        {
            // Release 4 with the alternative SNP 2: quantities 1 and 2 below show a box of two
            // pieces.
            var item = Sap(4, 2, 48, 4, 100);
            Modelo(item.Item, 4, "PIEZA PASSTRUE");
            var f = PassTrue(item);
            // One LH piece, then the form is hidden and a second form started for the same item.
            Escanear(f, item.Item + "/20261213/0001-8001/LH/X");
            f.Hide();
            Pump(200);
            int pdfs = Pdfs("PRINTERWO");
            var g = PassTrue(item);
            // The new form resumes the partial box from the stored rows, at count 1.
            Assert.Equal(1, (int)Get(g, "conteoActual"));
            Escanear(g, item.Item + "/20261213/0001-8002/RH/X");
            // The second piece closes the box: quantities 1 and 2 share one serial number and the
            // count returns to 0.
            var filas = MySqlRows("SELECT cantidad, serial_number FROM Traspaleos WHERE numero_parte = @p ORDER BY id", item.Item);
            Assert.Equal(new[] { 1, 2 }, filas.Rows.Cast<DataRow>().Select(x => Convert.ToInt32(x[0])).ToArray());
            Assert.Equal(filas.Rows[0][1], filas.Rows[1][1]);
            Assert.Equal(0, (int)Get(g, "conteoActual"));
            Assert.True(Until(() => Pdfs("PRINTERWO") > pdfs, 20000), "Sin etiqueta de caja México en PRINTERWO.");
            // A release of 4 with SNP 2 is two boxes: box 2/2 follows at once, and only its close fills the pallet.
            Assert.Equal("ProductionMode", Get(g, "_estadoActual").ToString());
            Assert.EndsWith("2/2", ((Label)Get(g, "boxcaja")).Text);
            // Pieces are then accepted only when puedeRegistrarOK allows, so each scan waits for
            // it.
            Call(g, "ToggleRitmoEscaneo"); // one piece every half second
            foreach (string pieza in new[] { "8003/LH", "8004/RH" })
            {
                Assert.True(Until(() => (bool)Get(g, "puedeRegistrarOK"), 3000));
                Escanear(g, item.Item + "/20261213/0001-" + pieza + "/X");
            }
            filas = MySqlRows("SELECT cantidad, serial_number FROM Traspaleos WHERE numero_parte = @p ORDER BY id", item.Item);
            // The second box repeats quantities 1 and 2 under a serial ending 002, and the filled
            // release sends the form back to waiting for a part number.
            Assert.Equal(new[] { 1, 2, 1, 2 }, filas.Rows.Cast<DataRow>().Select(x => Convert.ToInt32(x[0])).ToArray());
            Assert.EndsWith("002", filas.Rows[3][1].ToString());
            Assert.Equal("EsperandoNumParte", Get(g, "_estadoActual").ToString());
        }

        [Theory]
        [InlineData("CRH", "CLH", true)]
        [InlineData("CLH", "CRH", true)]
        [InlineData("CRH", "CRH", false)]
        [InlineData("CRH", "", false)]
        [InlineData("LH", "RH", false)]
        public void PassTrue_ASavedSerialMayOnlyReturnOnTheOtherCentralSide(string lado, string ladoGuardado, bool permitida)
        {
            Type t = typeof(MenuOperadorPassTrue);
            // The second and third elements receive the parsed label's out values; args[1] is then
            // checked against the side of the saved serial.
            object[] args = { "P/20260101/0001-7216/" + lado + "/X", null, null };
            Assert.True((bool)t.GetMethod("TryParseEtiquetaIndividual", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, args));
            // Only opposite central sides (CRH with CLH either way) allow a saved serial to
            // return; the same side, no saved side or LH with RH refuse it.
            Assert.Equal(permitida, (bool)t.GetMethod("EsRepeticionCentralPermitida", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new[] { args[1], ladoGuardado }));
        }

        // ---------------------------------------------------------------- PASSTRUEALMACEN

        MenuOperadorPassTrueAlmacen Almacen(SapItem item, string cliente)
        {
            // The part goes in as @p while the customer code is joined into the SQL text; the
            // customer decides how the form numbers boxes.
            MySql("INSERT INTO ModelosAlmacenPass (numpart, descripcion, CLIENTE) VALUES (@p, 'ALMACEN PRUEBA', '" + cliente + "');", item.Item);
            Program.modo = "PASSTRUEALMACEN";
            var f = Abrir(new MenuOperadorPassTrueAlmacen());
            // The form keeps its session connection open until it starts again; it is released
            // here, or the few connections of the pool run out in the later tests.
            limpiar.Add(new Accion(() => Call(f, "FinalizarSesion")));
            var combo = (ComboBox)Get(f, "comboBoxModelos");
            // Selects the combo entry whose numpart is this item; First throws if the model is not
            // listed.
            combo.SelectedIndex = Enumerable.Range(0, combo.Items.Count).First(i => ((DataRowView)combo.Items[i])["numpart"].ToString() == item.Item);
            Call(f, "btnIniciar_Click", f, EventArgs.Empty);
            // Iniciar must make the selected item the station's model.
            Assert.Equal(item.Item, Program.modelo);
            return f;
        }

        static void Caja(MenuOperadorPassTrueAlmacen f, string etiqueta)
        {
            // Each character goes through the form's KeyPress handler as a reader would send it,
            // and the closing '\r' submits the label.
            foreach (char c in etiqueta + "\r") Call(f, "MenuOperadorPassTrue_KeyPress", f, new KeyPressEventArgs(c));
            Pump(700);
        }

        [Fact]
        public void Almacen_JaldavanBoxGetsTheRanSerialAndARepeatedBoxIsRefused()
        {
            var item = Sap(4, 2, 48, 48, 100);
            var f = Almacen(item, "JALDAVAN");
            // Label fields are part#date#lot#part#user; the second, identical box must be refused.
            Caja(f, item.Item + "#20261213#LOTE1#" + item.Item + "#MAT01");
            Caja(f, item.Item + "#20261213#LOTE1#" + item.Item + "#MAT01");
            // One row: serial from the RAN, today's GenerarFecha and 001, the lot as boxchinasn,
            // quantity 4 (the SNP) and a 261-character QR.
            var filas = MySqlRows("SELECT serial_number, qr_code, boxchinasn, cantidad FROM Traspaleos WHERE numero_parte = @p", item.Item);
            Assert.Equal(1, filas.Rows.Count);
            Assert.Equal("RAN" + item.Key + MenuOperadorPassTrueAlmacen.GenerarFecha(DateTime.Now) + "001", filas.Rows[0]["serial_number"]);
            Assert.Equal("LOTE1", filas.Rows[0]["boxchinasn"]);
            Assert.Equal(4, Convert.ToInt32(filas.Rows[0]["cantidad"]));
            Assert.Equal(261, filas.Rows[0]["qr_code"].ToString().Length);
        }

        [Fact]
        public void Almacen_ARepeatedBoxWithADashedDateIsRefused()
        {
            var item = Sap(4, 2, 48, 48, 100);
            var f = Almacen(item, "JALDAVAN");
            // The same repeated box with a dashed date must still be refused, leaving one row.
            Caja(f, item.Item + "#2026-12-13#LOTE1#" + item.Item + "#MAT01");
            Caja(f, item.Item + "#2026-12-13#LOTE1#" + item.Item + "#MAT01");
            Assert.Equal(1, MySqlRows("SELECT id FROM Traspaleos WHERE numero_parte = @p", item.Item).Rows.Count);
        }

        [Fact]
        public void Almacen_PrilavelBoxesNumberFrom999AndAFullPackAddsItsMasterLabel()
        {
            // 8 per pallet with SNP 4, so two boxes fill the pallet.
            var item = Sap(4, 2, 8, 48, 100);
            var f = Almacen(item, "PRILAVEL");
            Caja(f, item.Item + "#20261213#LOTEA#" + item.Item + "#MAT01");
            Caja(f, item.Item + "#20261213#LOTEB#" + item.Item + "#MAT01");
            // Expected rows: boxes 999000001 and 999000002, then a master row reusing 999000001
            // with MASTER 1 and snppallet 8; the first box's ran is key plus "-0", and its QR text
            // is compared whole.
            var filas = MySqlRows("SELECT serial_number, COALESCE(MASTER, ''), snppallet, ran, qr_code FROM Traspaleos WHERE numero_parte = @p ORDER BY id", item.Item);
            Assert.Equal(new[] { "999000001|", "999000002|", "999000001|1" },
                filas.Rows.Cast<DataRow>().Select(x => x[0] + "|" + x[1]).ToArray());
            Assert.Equal(8, Convert.ToInt32(filas.Rows[2]["snppallet"]));
            Assert.Equal(item.Key + "-0", filas.Rows[0]["ran"]);
            Assert.Equal("[)>\u001e06\u001d1S999000001\u001dV586881\u001dLQ8\u001dP" + item.Item + "\u001dQ4\u001dR" + item.Key + "-0\u0004", filas.Rows[0]["qr_code"]);
        }

        // The reprint window of the mode lists the RANs of the station's part, whose number (as
        // BVX-TEST-01) may carry hyphens.
        [Fact]
        public void Almacen_ReprintListsTheRansOfAPartWithHyphens()
        {
            // A random hyphenated part number, recorded in items so its MySQL rows are deleted
            // afterwards.
            string parte = "BVX-RP-" + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant();
            items.Add(parte);
            // One model row and one Traspaleos row whose ran is "RAN-" plus the part.
            MySql("INSERT INTO ModelosAlmacenPass (numpart, descripcion, CLIENTE) VALUES (@p, 'ALMACEN PRUEBA', 'JALDAVAN');" +
                  "INSERT INTO Traspaleos (numero_parte, descripcion, cantidad, ran, usuario, serial_number, qr_code) VALUES (@p, 'ALMACEN PRUEBA', 4, CONCAT('RAN-', @p), 'MAT01', '999000001', 'QR');", parte);
            Program.modo = "PASSTRUEALMACEN";
            // The reprint window is only constructed, not shown; its ranCombo must list exactly
            // that one RAN.
            using (var f = new imprerealese(parte, 0))
                Assert.Equal(new object[] { "RAN-" + parte }, ((ComboBox)Get(f, "ranCombo")).Items.Cast<object>().ToArray());
        }
    }
}
