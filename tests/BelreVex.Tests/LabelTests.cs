/*
 * Exercises printer administration, label printing and reprint bookkeeping against live services.
 * Each printing test snapshots the PDFs in a queue's folder, triggers a print, and polls for a new
 * non-empty file. Private members of the forms and services are reached through CallPrivate. Rows
 * are written to MySQL or to the SAP ODBC connection under random per-test names and deleted in
 * finally blocks. Tests that change Program's static settings, dbPath and sinBackflush, save the
 * previous value first and put it back in finally.
 */
using System;
using System.Data;
using System.Data.Odbc;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BelreVex.Classes_Modelo_labels;
using BelreVex.Consulta_Altas.SAP;
using BelreVex.Ingeniero;
using MySql.Data.MySqlClient;
using Xunit;

namespace BelreVex.Tests
{
    // Printer set-up, UIPRINTER, AudLabel and OLS reprint: labels printed
    // into the stand-in CUPS queues (stubs/printers: each job becomes a PDF in
    // ${LABELS_PDF_DIR:-~/PDF}/<QUEUE>/), the OLS tables in MariaDB, the SAP stand-in's OITM.
    public class LabelTests
    {
        /// <summary>
        /// LABELS_PDF_DIR overrides the base folder; when it is unset or empty the base is PDF
        /// under the user's home, and each queue's jobs land in a subfolder named after the queue.
        /// </summary>
        private static string PdfDir(string queue)
        {
            string root = Environment.GetEnvironmentVariable("LABELS_PDF_DIR");
            if (string.IsNullOrEmpty(root))
                root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
            return Path.Combine(root, queue);
        }

        private static string[] Pdfs(string queue)
        {
            string dir = PdfDir(queue);
            // A queue that has not printed yet may have no folder; the empty array then serves as
            // an empty before-snapshot.
            return Directory.Exists(dir) ? Directory.GetFiles(dir, "*.pdf") : new string[0];
        }

        /// <summary>Waits for a PDF that was not in before and is written out.</summary>
        private static string WaitNewPdf(string queue, string[] before)
        {
            // Up to 150 tries 200 ms apart, about 30 seconds; a zero-length file is skipped
            // because it may exist before its content is written.
            for (int i = 0; i < 150; i++)
            {
                string nuevo = Pdfs(queue).Except(before).FirstOrDefault(f => new FileInfo(f).Length > 0);
                if (nuevo != null) return nuevo;
                Thread.Sleep(200);
            }
            return null;
        }

        private static object CallPrivate(Type type, object target, string name, params object[] args)
        {
            // Only non-public members are searched, so a public method is not found and Invoke
            // then fails on null; an overloaded name makes GetMethod throw
            // AmbiguousMatchException, and a null target serves static methods.
            MethodInfo m = type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
            return m.Invoke(target, args);
        }

        private static void MySqlExec(string sql, params (string, object)[] ps)
        {
            // Each call opens its own connection and command and disposes both; parameters are
            // bound by name from the tuples, as in ("@m", value).
            using (MySqlConnection c = Conexion.ObtenerConexion())
            using (var cmd = new MySqlCommand(sql, c))
            {
                c.Open();
                foreach (var p in ps) cmd.Parameters.AddWithValue(p.Item1, p.Item2);
                cmd.ExecuteNonQuery();
            }
        }

        private static string Run(string file, string args)
        {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process p = Process.Start(psi))
            {
                // Standard output and standard error are joined into one string and the exit code
                // is not checked, so callers that only need the side effect can ignore the result.
                string o = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                return o;
            }
        }

        // ---- CONFIG IMP ----

        [Fact]
        public void PrinterSetUpListsTheQueuesAndPrintsATestLabelIntoOne()
        {
            var colas = PrinterAdminTools.ObtenerImpresorasActivas().ToList();
            Assert.Contains("PRINTERWO", colas);
            Assert.Contains("PRINTERSINGLE3", colas);

            string[] antes = Pdfs("PRINTERSINGLE3");
            // The diagnostic doubles as the assertion message, and the same out variable is reused
            // for an unknown queue, whose name must appear in the returned diagnostic.
            Assert.True(PrinterAdminTools.ImprimirEtiquetaPrueba("PRINTERSINGLE3", out string diagnostico), diagnostico);
            Assert.NotNull(WaitNewPdf("PRINTERSINGLE3", antes));

            Assert.False(PrinterAdminTools.ImprimirEtiquetaPrueba("NO-EXISTE-LJ", out diagnostico));
            Assert.Contains("NO-EXISTE-LJ", diagnostico);
        }

        /// <summary>
        /// First case: printerwo differs from the selected PRINTERSINGLE but matches the existing
        /// PRINTERWO ignoring case, so it is a duplicate; second case: the selected queue does not
        /// count against itself even in another case.
        /// </summary>
        [Theory]
        [InlineData("printerwo", "PRINTERSINGLE", true)]   // another queue, any case
        [InlineData("PRINTERWO", "printerwo", false)]      // the selected queue itself
        [InlineData("COLA-NUEVA-LJ", "PRINTERWO", false)]  // a free name
        public void RenameRefusesANameAnotherQueueHas(string nuevo, string seleccionada, bool duplicado)
        {
            Assert.Equal(duplicado, PrinterAdminTools.ExisteOtraImpresoraConNombre(nuevo, seleccionada));
        }

        [Fact]
        public void RenameMovesTheQueueToTheNewName()
        {
            // A random six-character suffix keeps queue names unique across runs, so a queue left
            // behind by an earlier failed run does not collide.
            string sufijo = Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant();
            string actual = "LJTMP" + sufijo, nuevo = "LJREN" + sufijo;
            // lpadmin -p creates the queue, -v sets the cups-pdf backend, -E enables it and -m
            // picks the PPD; the finally block removes both names with -x, so cleanup works
            // whether or not the rename happened.
            Run("lpadmin", "-p " + actual + " -v cups-pdf:/ -E -m lsb/usr/cups-pdf/CUPS-PDF_noopt.ppd");
            try
            {
                PrinterAdminTools.RenombrarImpresoraConAdmin(actual, nuevo);
                var colas = PrinterAdminTools.ObtenerImpresorasActivas().ToList();
                Assert.Contains(nuevo, colas);
                Assert.DoesNotContain(actual, colas);
            }
            finally
            {
                Run("lpadmin", "-x " + actual);
                Run("lpadmin", "-x " + nuevo);
            }
        }

        [Fact]
        public void ApplyPrinterConfigModeSendsTheConfigToTheNamedQueue()
        {
            string exe = typeof(Program).Assembly.Location;
            // The queue name reaches the program's command line as Base64 of its UTF-8 bytes,
            // followed by the mode's two numeric arguments.
            string cola = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("PRINTERWO3"));
            string[] antes = Pdfs("PRINTERWO3");
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" --apply-printer-config " + cola + " 1218 1600") { UseShellExecute = false };
            using (Process p = Process.Start(psi))
            {
                // The child gets up to 60 seconds; exit code 0 plus a new PDF in PRINTERWO3 show
                // the configuration went out as a print job.
                Assert.True(p.WaitForExit(60000));
                Assert.Equal(0, p.ExitCode);
            }
            Assert.NotNull(WaitNewPdf("PRINTERWO3", antes));

            // For a queue that does not exist the call returns false and the error text contains
            // "no esta instalada".
            Assert.False(PrinterAdminTools.EnviarConfiguracionZpl("NO-EXISTE-LJ", 1218, 1600, out string error));
            Assert.Contains("no esta instalada", error);
        }

        [Fact]
        public void FixSpoolerServiceModeStartsAndStopsUnderMonoService()
        {
            string exe = typeof(Program).Assembly.Location;
            // A fresh lock file per run; mono-service writes the service's process id into the
            // file given with -l, so its appearance signals start-up.
            string lockFile = Path.Combine(Path.GetTempPath(), "fixspooler-" + Guid.NewGuid().ToString("N") + ".lock");
            var psi = new ProcessStartInfo("mono-service", "-l:" + lockFile + " \"" + exe + "\" --run-fixspooler-service")
            { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) };
            // Only the launcher's handle is disposed; the service keeps running and is reached
            // later through the pid read from the lock file.
            using (Process.Start(psi)) { }
            for (int i = 0; i < 100 && !File.Exists(lockFile); i++) Thread.Sleep(200);
            Assert.True(File.Exists(lockFile));
            string pid = File.ReadAllText(lockFile).Trim();
            // Waiting a second before checking /proc/<pid> shows the service stayed up rather than
            // exiting right after start.
            Thread.Sleep(1000);
            Assert.True(Directory.Exists("/proc/" + pid));
            // mono-service stops the service on SIGTERM and removes its lock file.
            Run("kill", pid);
            // Polls up to about 20 seconds for the process to disappear before asserting both it
            // and its lock file are gone.
            for (int i = 0; i < 100 && Directory.Exists("/proc/" + pid); i++) Thread.Sleep(200);
            Assert.False(Directory.Exists("/proc/" + pid));
            Assert.False(File.Exists(lockFile));
        }

        // ---- UIPRINTER ----

        [Fact]
        public void UiprinterPrintsTheModelLayoutIntoTheSingleQueue()
        {
            string modelo = "T-UIP-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Two layout rows for the model, a text field whose text is the model name and a QR
            // field; the finally block deletes them by model.
            MySqlExec(@"INSERT INTO datosEtiquetaModelo (NumeroParteModelo, Texto, dimXDato, dimYDato, tamXDato, tamYDato, Tipo, Font, FontNumber, angle)
VALUES (@m, @m, 2, 2, 0, 0, 'TEXTO', 'Arial', 10, 0), (@m, 'QR-UIP', 30, 4, 15, 15, 'QR', 'Arial', 8, 0)", ("@m", modelo));
            try
            {
                using (var form = new UIPRINTER())
                {
                    // The form is driven without being shown: CargarEtiqueta loads the model's
                    // layout, then the print button handler runs with a null sender.
                    CallPrivate(typeof(UIPRINTER), form, "CargarEtiqueta", modelo);
                    string[] antes = Pdfs("PRINTERSINGLE");
                    CallPrivate(typeof(UIPRINTER), form, "btnImprimir_Click", null, EventArgs.Empty);
                    string pdf = WaitNewPdf("PRINTERSINGLE", antes);
                    Assert.NotNull(pdf);
                    // 50 x 25 mm, the form's default size, is a 141 x 70 point page.
                    Assert.Contains("MediaBox [0 0 141 70]", File.ReadAllText(pdf));
                }
            }
            finally
            {
                MySqlExec("DELETE FROM datosEtiquetaModelo WHERE NumeroParteModelo = @m", ("@m", modelo));
            }
        }

        [Fact]
        public void LoginSyncBringsTheFieldFontSizeAndAngleToTheStation()
        {
            string modelo = "T-UIP-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Program.dbPath is static and here points the sync at a temporary SQLite file; the
            // previous path is restored in finally.
            string dbPathAnterior = Program.dbPath;
            Program.dbPath = Path.Combine(Path.GetTempPath(), modelo + ".db");
            MySqlExec(@"INSERT INTO datosEtiquetaModelo (NumeroParteModelo, Texto, dimXDato, dimYDato, tamXDato, tamYDato, Tipo, Font, FontNumber, angle)
VALUES (@m, @m, 2, 2, 0, 0, 'TEXTO', 'Arial', 7, 90)", ("@m", modelo));
            try
            {
                using (var c = new SQLiteConnection("Data Source=" + Program.dbPath + ";Version=3;"))
                using (var cmd = new SQLiteCommand(Formularios.EsquemaRespaldo() + "INSERT INTO ModeloEstacion (modelo) VALUES (@m);", c))
                {
                    c.Open();
                    cmd.Parameters.AddWithValue("@m", modelo);
                    cmd.ExecuteNonQuery();
                    ConsultaModelo.SincronizarDatosEtiquetaModeloDesdeSQLServer();
                    cmd.CommandText = "SELECT FontNumber || ' ' || angle FROM datosEtiquetaModelo WHERE NumeroParteModelo = @m";
                    // SQLite's || turns each value into text, so the expected "7.0 90.0" means
                    // font size 7 and angle 90 came back as REAL values.
                    Assert.Equal("7.0 90.0", cmd.ExecuteScalar());
                }
            }
            finally
            {
                MySqlExec("DELETE FROM datosEtiquetaModelo WHERE NumeroParteModelo = @m", ("@m", modelo));
                // Clearing the pools closes connections kept open by the provider, so the file is
                // released and File.Delete can remove it.
                SQLiteConnection.ClearAllPools();
                File.Delete(Program.dbPath);
                Program.dbPath = dbPathAnterior;
            }
        }

        // ---- AudLabel ----

        [Fact]
        public void AudLabelFindsTheItemInSapByTheAlternateNumber()
        {
            string item = "T-AUD-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The item is inserted into OITM through the SAP ODBC connection; ODBC uses positional
            // ? markers, so parameters bind in the order they are added.
            using (OdbcConnection sap = HanaConnectionManager.OpenNewConnection())
            using (var cmd = new OdbcCommand("INSERT INTO \"OITM\" (\"ItemCode\", \"ItemName\", \"U_MINIPACK\") VALUES (?, ?, ?)", sap))
            {
                cmd.Parameters.AddWithValue("?", item);
                cmd.Parameters.AddWithValue("?", "TAPA AUDITORIA");
                cmd.Parameters.AddWithValue("?", 36);
                cmd.ExecuteNonQuery();
                try
                {
                    // The first number is absent from SAP, so a hit must come through the second,
                    // alternate number; with a null alternate the lookup gives null, as the last
                    // assert shows.
                    object hallado = CallPrivate(typeof(AudLabel), null, "FindSapItem", "NO-EN-SAP-" + item, item);
                    Assert.NotNull(hallado);
                    Type t = hallado.GetType();
                    Assert.Equal(item, t.GetProperty("PartNumber").GetValue(hallado));
                    Assert.Equal("TAPA AUDITORIA", t.GetProperty("Description").GetValue(hallado));
                    Assert.Equal(36, t.GetProperty("Snp").GetValue(hallado));
                    Assert.Null(CallPrivate(typeof(AudLabel), null, "FindSapItem", "NO-EN-SAP-" + item, null));
                }
                finally
                {
                    cmd.CommandText = "DELETE FROM \"OITM\" WHERE \"ItemCode\" = ?";
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("?", item);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Each line splits on + into five components: the QR, date, time, description and
        /// operator. The QR's -* segments carry the part number, two numbers, the lot and the work
        /// order. The failing cases drop the operator, drop the work-order segment, or leave the
        /// part number empty.
        /// </summary>
        [Theory]
        [InlineData("P1-*24-*20-*LOT1-*WO9+2026-01-02+10:00+TAPA+OPER", true)]
        [InlineData("P1-*24-*20-*LOT1-*WO9+2026-01-02+10:00+TAPA", false)]  // four components
        [InlineData("P1-*24-*20-*LOT1+2026-01-02+10:00+TAPA+OPER", false)]  // QR of four segments
        [InlineData("-*24-*20-*LOT1-*WO9+2026-01-02+10:00+TAPA+OPER", false)] // no part number
        public void AudLabelImportTakesLinesOfFiveComponentsAndAFullQr(string linea, bool valida)
        {
            // The out parameter travels through the args array: Invoke writes the parsed label
            // back into args[1].
            var args = new object[] { linea, null };
            bool ok = (bool)CallPrivate(typeof(AudLabel), null, "TryParseImportedLabel", args);
            Assert.Equal(valida, ok);
            if (valida)
            {
                Type t = args[1].GetType();
                Assert.Equal("P1", t.GetProperty("PartNumber").GetValue(args[1]));
                Assert.Equal("LOT1", t.GetProperty("Lot").GetValue(args[1]));
                Assert.Equal("WO9", t.GetProperty("WorkOrder").GetValue(args[1]));
                Assert.Equal("OPER", t.GetProperty("Operator").GetValue(args[1]));
            }
        }

        // ---- OLS reprint ----

        private static string NuevaWoOls(out DataTable dtWorkOrder)
        {
            // Saves two initial batches for one work order, boxes 1 and 2 named <wo>-1 and <wo>-2,
            // failing the test with the returned error if either save fails.
            string wo = "T-OLS-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Assert.True(OlsReprintService.SaveInitialPrintedBatch(wo, "T-NP-OLS", "TAPA OLS", 24, 96, 72, 24, 0,
                wo + "-1", 1, "BOX", "OPER1", wo + "-1", out string error), error);
            Assert.True(OlsReprintService.SaveInitialPrintedBatch(wo, "T-NP-OLS", "TAPA OLS", 24, 96, 48, 48, 0,
                wo + "-2", 2, "BOX", "OPER1", wo + "-2", out error), error);
            // The one-row table carries the Work Order, Número Parte and Descripción columns that
            // WorkS receives.
            dtWorkOrder = new DataTable();
            dtWorkOrder.Columns.Add("Work Order");
            dtWorkOrder.Columns.Add("N\u00famero Parte");
            dtWorkOrder.Columns.Add("Descripci\u00f3n");
            dtWorkOrder.Rows.Add(wo, "T-NP-OLS", "TAPA OLS");
            return wo;
        }

        private static void BorrarWoOls(string wo)
        {
            // Clears all three tables by work order; the table names are fixed literals and only
            // the work order is a parameter.
            foreach (string tabla in new[] { "reprint_logs", "work_order_trazability", "list_workorders" })
                MySqlExec("DELETE FROM " + tabla + " WHERE work_order = @wo", ("@wo", wo));
        }

        [Fact]
        public void OlsReprintListsTheBatchesAndReprintsTheLastWithTheNextSerial()
        {
            string sinBackflush = Program.sinBackflush;
            string wo = NuevaWoOls(out DataTable dtWorkOrder);
            try
            {
                Program.sinBackflush = "SI";
                // Marking box 1 scanned leaves only box 2 able to be reprinted, which the
                // CanReprint assert below expects.
                MySqlExec("UPDATE work_order_trazability SET scanned = 1 WHERE batch = @b", ("@b", wo + "-1"));

                OlsReprintDetails detalles = OlsReprintService.SearchWorkOrderDetails(wo);
                Assert.Equal(new[] { 1, 2 }, detalles.Batches.Select(b => b.Box));
                Assert.Equal(new[] { false, true }, detalles.Batches.Select(b => b.CanReprint));
                Assert.All(detalles.Batches, b => Assert.Equal("R000", b.ReprintSerial));
                Assert.Contains(OlsReprintService.ListWorkOrders(), w => w.WorkOrder == wo);

                // Input's supervisor reprint: the last box, R001 then R002, each printed on PRINTERWO.
                string[] antes = Pdfs("PRINTERWO");
                Assert.True(WorkS.ReimprimirUltimaEtiquetaOlsSinBackflush(dtWorkOrder, "SUP1", out string error), error);
                Assert.NotNull(WaitNewPdf("PRINTERWO", antes));
                Assert.True(WorkS.ReimprimirUltimaEtiquetaOlsSinBackflush(dtWorkOrder, "SUP1", out error), error);

                // After two reprints the last batch carries R002 and the supervisor who printed
                // it, and the map keyed by batch name agrees.
                OlsReprintBatch ultimo = OlsReprintService.GetLastBatch(wo);
                Assert.Equal("R002", ultimo.ReprintSerial);
                Assert.Equal("SUP1", ultimo.PrintedBy);
                Assert.Equal("R002", OlsReprintService.GetLastReprintsForWorkOrder(wo)[wo + "-2"]);
            }
            finally
            {
                Program.sinBackflush = sinBackflush;
                BorrarWoOls(wo);
            }
        }

        /// <summary>
        /// Trace: r41 gives 41 + 1 = 42, padded to three digits as R042; R999 gives 1000, which is
        /// wider than three digits and is kept whole; null, a bare R or a non-numeric tail start
        /// over at R001.
        /// </summary>
        [Theory]
        [InlineData(null, "R001")]
        [InlineData("R", "R001")]
        [InlineData("R000", "R001")]
        [InlineData("R009", "R010")]
        [InlineData("r41", "R042")]
        [InlineData("R999", "R1000")]
        [InlineData("RX1", "R001")]
        public void ReprintSerialFollowsTheLastOne(string actual, string siguiente)
        {
            Assert.Equal(siguiente, OlsReprintService.NextReprintSerial(actual));
        }

        /// <summary>
        /// Only the number after LOT- is padded to three digits, so 7 becomes 007. A longer number,
        /// a non-numeric part and a -R suffix pass through unchanged, and surrounding spaces are
        /// trimmed.
        /// </summary>
        [Theory]
        [InlineData("LOT-7", "LOT-007")]
        [InlineData("LOT-1234", "LOT-1234")]
        [InlineData("LOT-A", "LOT-A")]
        [InlineData("LOT-7-R002", "LOT-007-R002")]
        [InlineData(" LOT- ", "LOT-")]
        public void BatchIsPrintedWithThreeDigitBox(string batch, string impreso)
        {
            Assert.Equal(impreso, OlsReprintService.FormatBatchForPrint(batch));
        }

        [Fact]
        public void ReprintIsRefusedWithoutABatchOrOutsideSinBackflush()
        {
            string sinBackflush = Program.sinBackflush;
            string wo = NuevaWoOls(out DataTable dtWorkOrder);
            try
            {
                // An unknown batch is refused with "No se encontro el batch", and a blank work
                // order makes SaveInitialPrintedBatch fail.
                Assert.False(OlsReprintService.InsertReprintLog(wo, "NO-EXISTE", "R001", "SUP1", "x", "PRINTERWO", out string error));
                Assert.Contains("No se encontro el batch", error);
                Assert.False(OlsReprintService.SaveInitialPrintedBatch(" ", "NP", "D", 1, 1, 1, 1, 0, "B", 1, "BOX", "O", "B", out error));

                // With sinBackflush set to NO the reprint is refused and the last batch still
                // reads R000, so a refused reprint records no serial.
                Program.sinBackflush = "NO";
                Assert.False(WorkS.ReimprimirUltimaEtiquetaOlsSinBackflush(dtWorkOrder, "SUP1", out error));
                Assert.Equal("R000", OlsReprintService.GetLastBatch(wo).ReprintSerial);

                Program.sinBackflush = "SI";
                // Pointing the table at a work order with no saved boxes leaves nothing to
                // reprint, and the error says no label is registered.
                dtWorkOrder.Rows[0]["Work Order"] = wo + "-SIN-CAJAS";
                Assert.False(WorkS.ReimprimirUltimaEtiquetaOlsSinBackflush(dtWorkOrder, "SUP1", out error));
                Assert.Contains("No hay una etiqueta registrada", error);
            }
            finally
            {
                Program.sinBackflush = sinBackflush;
                BorrarWoOls(wo);
            }
        }
    }
}
