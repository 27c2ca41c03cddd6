/*
 * Records a finished box of pieces and prints its label. SendData reports the box to SAP in one of
 * two ways: the NEWBACKFLUSH report keyed by the native DocNum, or a row inserted into
 * OPTM_SFES_MO over an ODBC connection to HANA. When Program.olsdos is 1, it first writes one
 * report_realease row per registro to MySQL through InsertByPieceReportRealese. That method
 * numbers the box, builds the serial number and the fixed-width QR text, and retries its
 * transaction up to three times. GenerarFecha and its helpers encode a date as three characters
 * used inside serial numbers, and PuedeRegistrar compares the pieces already recorded for a work
 * order with its planned quantity.
 */
using System;
using System.Collections.Generic;
using System.Data; // Necesario para DataTable
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Windows.Forms;
using ZXing;
using System.Data.SQLite;
using System.Data.Odbc;
using Newtonsoft.Json;
using static System.Net.WebRequestMethods;
using MySql.Data.MySqlClient;
using BelreVex.Classes_Modelo_labels; // Para acceder al modelo Box y Registro
using BelreVex;

namespace BelreVex.Consulta_Altas.SAP
{
    public partial class WorkS
    {
        /// <summary>
        /// Returns true once SAP has accepted the box, even when the label lookup that follows
        /// fails. Returns false on missing data, a SAP failure, a failed release save or any
        /// exception. bo and printerName are passed straight to the print calls.
        /// </summary>
        public static bool SendData(DataTable dtWorkOrder, List<Registro> registros, int bo,
                            int snpOverride, string printerName, out int printedBoxNumber)
        {
            // An out parameter must be assigned before every return, so it starts at 0. It changes
            // only on the branches that call Imprimir_ClickLabelSNP, and stays 0 on the release
            // branches.
            printedBoxNumber = 0;

            try
            {
                // ---------------------------
                // 1️⃣ Validaciones iniciales
                // ---------------------------
                if (dtWorkOrder == null || dtWorkOrder.Rows.Count == 0)
                {
                    MostrarMensajeTemporal("❌ No se encontraron datos en dtWorkOrder.", 2);
                    return false;
                }

                // Only the first row of the work-order table is read. The SNP text comes from the
                // caller's override, not from the table.
                string workOrder = dtWorkOrder.Rows[0]["Work Order"].ToString();
                string numeroParte = dtWorkOrder.Rows[0]["Número Parte"].ToString();
                string snpStr = snpOverride.ToString(); // ✅ SNP numérico definitivo
                
                // The NEWBACKFLUSH branch always returns before the HANA lock and insert below, so
                // it never touches OPTM_SFES_MO.
                if (Program.ModoNewBackflushActivo())
                {
                    // A positive DocNum in the table wins. A missing or non-positive one triggers
                    // the lookup by work order, and a second non-positive result stops the method
                    // before anything is reported.
                    int nativeDocNum = GetDataRowInt(dtWorkOrder.Rows[0], "DocNum");
                    if (nativeDocNum <= 0) nativeDocNum = GetNativeDocNumFromWorkOrder(workOrder);
                    if (nativeDocNum <= 0)
                    {
                        MostrarMensajeTemporal("❌ No se encontró DocNum nativo para NEWBACKFLUSH.", 7);
                        return false;
                    }

                    // The loading dialog gets the last recorded component count, or 3 when none is
                    // above zero.
                    MostrarLoadingBackflush("Reportando producción a SAP...", UltimoComponentCount > 0 ? UltimoComponentCount : 3);
                    bool ok;
                    try
                    {
                        // The SAP report runs on a pool thread while this UI thread pumps messages
                        // every 30 ms to keep the form responsive. task.Result rethrows a failure
                        // from the report, and the outer catch turns it into false.
                        var task = Task.Run(() => ReportIxnedorBackflush(nativeDocNum, snpOverride));
                        while (!task.IsCompleted)
                        {
                            Application.DoEvents();
                            Thread.Sleep(30);
                        }
                        ok = task.Result;
                    }
                    finally
                    {
                        // Runs in finally so the loading dialog closes even when the report
                        // throws.
                        CerrarLoadingBackflush();
                    }
                    if (!ok) return false;

                    // On success snpStr is replaced by the value returned for the label. If that
                    // value is missing, the box is already in SAP, so the method returns true to
                    // avoid a second report and asks for a reprint instead.
                    if (!ActualizarContextoEtiquetaNewBackflush(nativeDocNum, workOrder, numeroParte, out snpStr))
                    {
                        MostrarMensajeTemporal("✅ SAP recibió la caja, pero no se encontró su serial NEWBACKFLUSH para imprimir. No reproceses la caja; solicita reimpresión.", 8);
                        return true;
                    }

                    if (Program.olsdos == 1)
                    {
                        // On this branch the native DocNum fills the integer argument; the HANA
                        // path passes its new DocEntry instead. A failed release save stops the
                        // method before printing.
                        if (!InsertByPieceReportRealese(dtWorkOrder, nativeDocNum, registros)) return false;
                        RegistrarResultadoImpresionRelease(
                            Imprimir_ClickLabelSNPRELEASE(dtWorkOrder, Program.nombre, snpStr, 0, printerName, snpOverride),
                            workOrder,
                            numeroParte);
                    }
                    else
                    {
                        // Here the label text is the value obtained from the NEWBACKFLUSH context,
                        // not the HANA lot used further down.
                        printedBoxNumber = Imprimir_ClickLabelSNP(dtWorkOrder, Program.nombre, snpStr, bo, printerName, snpOverride);
                    }

                    return true;
                }

                int RefEntryHanna = 0;
                string LoteWO = "";

                // The lock lets one thread at a time read MAX(DocEntry)+1 and insert with it, so
                // two calls in this process cannot take the same DocEntry. A return inside the
                // block releases the lock and disposes the connection.
                lock (_sendDataHanaLock)
                {
                OdbcConnection oCon = HanaConnectionManager.OpenNewConnection();
                using (oCon)
                {
                // A failed or closed connection ends the method before any query runs.
                if (oCon == null || oCon.State != ConnectionState.Open)
                {
                    MostrarMensajeTemporal("❌ No se pudo establecer conexión con SAP HANA.", 7);
                    return false;
                }

                // ok reflects only whether a lot was found. The DocEntry and the operation number
                // may still be 0.
                var (docEntry, snpNum, operacionNum, ok) = GetDocEntryAndLote(oCon, workOrder);
                RefEntryHanna = docEntry;
                LoteWO = snpNum;
                int Operacion = operacionNum;

                if (!ok)
                {
                    MostrarMensajeTemporal("❌ No se pudo obtener el DocEntry y LoteWO. Reintentando...", 7);
                    return false;
                }

                // The operation number is sent as text and fills both the from and the to
                // operation columns.
                bool SendDataHanna = insertHannaData(oCon, RefEntryHanna, workOrder, numeroParte, snpStr, LoteWO, Operacion.ToString(), Program.nombre);
                if (!SendDataHanna)
                {
                    MostrarMensajeTemporal("❌ No se pudo insertar el registro en SAP HANA.", 7);
                    return false;
                }

                }
                }

                // 🚀 Si olsdos == 1, ejecutamos la versión optimizada de impresión y registro
                if (Program.olsdos == 1)
                {
                    // This runs after the lock and the HANA connection are released, so the MySQL
                    // save and the printing don't hold the lock.
                    if (!InsertByPieceReportRealese(dtWorkOrder, RefEntryHanna, registros))
                        return false;

                    // The HANA lot number is the label text here. The print result goes to
                    // RegistrarResultadoImpresionRelease together with the work order and part
                    // number.
                    RegistrarResultadoImpresionRelease(
                        Imprimir_ClickLabelSNPRELEASE(dtWorkOrder, Program.nombre, LoteWO, 0, printerName, snpOverride),
                        workOrder,
                        numeroParte);
                }
                else
                {
                    printedBoxNumber = Imprimir_ClickLabelSNP(dtWorkOrder, Program.nombre, LoteWO, bo, printerName, snpOverride);
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any exception in either branch, including one rethrown from the SAP report task,
                // ends here and the method returns false.
                Console.WriteLine("⚠️ Error en SendData multi: " + ex.Message);
                MostrarMensajeTemporal("❌ Error inesperado al procesar los datos.", 7);
                return false;
            }
        }

        /// <summary>
        /// Reads, in one round trip, the next free DocEntry, the work order's lot and its operation
        /// number. Ok is true only when the lot is not blank.
        /// </summary>
        private static (int DocEntry, string LoteWO, int NumeroOperacion, bool Ok) GetDocEntryAndLote(OdbcConnection oCon, string workOrder)
        {
            int nuevoDocEntry = 0;
            string loteWO = "";
            int NumeroOperacion = 0;
            bool ok = false;

            // The three scalar subqueries run against DUMMY. An empty OPTM_SFES_MO gives a next
            // DocEntry of 1, and the lot and operation are the first matches found for the work
            // order.
            string sql = $@"
                SELECT
                    (SELECT COALESCE(MAX(""DocEntry""), 0) + 1
                     FROM ""OPTM_SFES_MO"") AS NextDocEntry,

                    (SELECT ""OPTM_BTCHSERNO""
                     FROM ""OPTM_WO_BTCHSER""
                     WHERE ""OPTM_WONO"" = ?
                     LIMIT 1) AS LoteWO,

                    (SELECT TOP 1 T1.""U_O_OPERNO""
                     FROM ""@OPTM_PRODORDR"" T0
                     INNER JOIN ""@OPTM_PRODOPER"" T1 ON T0.""DocEntry"" = T1.""DocEntry""
                     WHERE T0.""U_O_ORDRNO"" = ?)
                     AS NumeroOperacion
                FROM DUMMY";

            using (OdbcCommand cmd = new OdbcCommand(sql, oCon))
            {
                // ODBC binds each '?' by position. The first value feeds the lot subquery and the
                // second feeds the operation subquery, and both are the work order.
                cmd.Parameters.AddWithValue("?", workOrder);
                cmd.Parameters.AddWithValue("?", workOrder);

                using (OdbcDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // NULL columns fall back to 0 or an empty lot, so a work order with no lot
                        // row gives ok false instead of throwing.
                        nuevoDocEntry = reader.IsDBNull(0) ? 0 : reader.GetInt32(0);
                        loteWO = reader.IsDBNull(1) ? "" : reader.GetString(1);
                        NumeroOperacion = reader.IsDBNull(2) ? 0 : reader.GetInt32(2);
                        ok = !string.IsNullOrWhiteSpace(loteWO);
                    }
                }
            }

            return (nuevoDocEntry, loteWO, NumeroOperacion, ok);
        }

        /// <summary>
        /// Inserts one production record into OPTM_SFES_MO inside its own transaction. Returns
        /// false on a closed connection or a failed insert, and true without writing in
        /// no-backflush mode.
        /// </summary>
        private static bool insertHannaData(
            OdbcConnection oCon,
            int RefEntryHanna,
            string workOrder,
            string numeroParte,
            string snp,
            string loteWO,
            string operacion,
            string operatorName)
        {
            // Returning true here lets SendData go on to the release save and printing even though
            // nothing is written to HANA.
            if (Program.ModoSinBackflushActivo())
            {
                Console.WriteLine("Modo sin backflush activo: se omite INSERT en SAP HANA para WO " + workOrder + ".");
                return true;
            }

            if (oCon == null || oCon.State != ConnectionState.Open) return false;

            // The start and end columns get the same local date and time, formatted as text.
            DateTime now = DateTime.Now;
            string startDate = now.ToString("yyyy-MM-dd");
            string startTime = now.ToString("HH:mm:ss");

            // The transaction is committed only after the insert succeeds; any exception rolls it
            // back and returns false.
            using (var trx = oCon.BeginTransaction())
            {
                try
                {
                    string insertSql = @"
                INSERT INTO ""OPTM_SFES_MO""        REJQTY
                (""DocEntry"", ""OPTM_WO"", ""OPTM_FROM_OPR"", ""OPTM_TO_OPR"",
                ""OPTM_PRODQTY"", ""OPTM_INSPCTQTY"", ""OPTM_PASSEDQTY"", ""OPTM_REJCTDQTY"",
                ""OPTM_START_DATE"", ""OPTM_START_TIME"", ""OPTM_END_DATE"", ""OPTM_END_TIME"",
                ""OPTM_REMRKS"", ""OPTM_CREATE_DATETIME"", ""OPTM_CREATED_BY"",
                ""OPTM_SYNC_STATUS"", ""OPTM_REF_ENTRY"", ""OPTM_ERROR"",""OPTM_TASKREMARK"")
                VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";

                    using (OdbcCommand cmd = new OdbcCommand(insertSql, oCon))
                    {
                        cmd.Transaction = trx;
                        // Nineteen values bind by position to the nineteen columns. The SNP fills
                        // produced quantity, passed quantity and remarks; inspected and rejected
                        // are 0; created-datetime is empty; created-by is a fixed user name; sync
                        // status and reference entry are 0; and the operator name goes into the
                        // task remark.
                        cmd.Parameters.AddWithValue("?", RefEntryHanna);
                        cmd.Parameters.AddWithValue("?", workOrder);
                        cmd.Parameters.AddWithValue("?", operacion);
                        cmd.Parameters.AddWithValue("?", operacion);
                        cmd.Parameters.AddWithValue("?", snp);
                        cmd.Parameters.AddWithValue("?", 0);
                        cmd.Parameters.AddWithValue("?", snp);
                        cmd.Parameters.AddWithValue("?", 0);
                        cmd.Parameters.AddWithValue("?", startDate);
                        cmd.Parameters.AddWithValue("?", startTime);
                        cmd.Parameters.AddWithValue("?", startDate);
                        cmd.Parameters.AddWithValue("?", startTime);
                        cmd.Parameters.AddWithValue("?", snp);
                        cmd.Parameters.AddWithValue("?", "");
                        cmd.Parameters.AddWithValue("?", "manager");
                        cmd.Parameters.AddWithValue("?", 0);
                        cmd.Parameters.AddWithValue("?", 0);
                        cmd.Parameters.AddWithValue("?", "");
                        cmd.Parameters.AddWithValue("?", operatorName);
                        cmd.ExecuteNonQuery();
                    }

                    trx.Commit();
                    return true;
                }
                catch (Exception ex)
                {
                    // The rollback has its own empty catch so a rollback error cannot hide the
                    // original one, which is logged.
                    try { trx.Rollback(); } catch { }
                    Console.WriteLine("❌ Error insertHannaData multi: " + ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns false when the MySQL count fails or when the pieces recorded for the work order
        /// have reached the planned quantity. A MySqlException from the count shows a short message
        /// and also returns false.
        /// </summary>
        public static bool PuedeRegistrar(string workOrder, double quantityPlanned)
        {
            int countPiezas = 0;

            using (MySqlConnection con = Conexion.ObtenerConexion())
            {
                con.Open();
                using (MySqlCommand cmd = new MySqlCommand(@"
                SELECT COUNT(*) 
                  FROM report_realease 
                 WHERE work_order = @work_order", con))
                {
                    cmd.Parameters.AddWithValue("@work_order", workOrder);
                    try
                    {
                        object result = cmd.ExecuteScalar();
                        // Each report_realease row is one piece, so this count is the number of
                        // pieces already recorded for the work order.
                        countPiezas = Convert.ToInt32(result);
                    }
                    catch(MySqlException ex)
                    {
                        MostrarMensajeTemporal("Error conexion mysql",2);
                        Console.WriteLine(ex);
                        return false;
                        
                    }
                }
            }

            // Si ya alcanzó o superó la cantidad planificada, retorna false
            if (countPiezas >= quantityPlanned)
            {
                // With 100 planned, 100 recorded rows block the next piece, while 99 rows still
                // allow one more.
                MostrarMensajeTemporal("❗ Ya se ha completado la cantidad planificada.\nNo se puede continuar con el registro.", 2);
                return false;
            }

            // Si aún no se alcanza, puede continuar
            return true;
        }

        /// <summary>
        /// Writes one report_realease row per registro, all with the same box number, serial number
        /// and QR text. All rows are committed together, with up to three attempts. Returns false
        /// on empty input, any failure, or three failed attempts.
        /// </summary>
        public static bool InsertByPieceReportRealese(DataTable dtWorkOrder, int snp, List<Registro> registros)
        {
            // Nothing is written when there is no work-order row or no pieces.
            if (dtWorkOrder == null || dtWorkOrder.Rows.Count == 0) return false;
            if (registros == null || registros.Count == 0) return false;

            try
            {
                // Every named column must exist in the table. A missing column throws, and the
                // outer catch shows it and returns false.
                var r = dtWorkOrder.Rows[0];
                string workOrder = r["Work Order"].ToString().Trim();
                string numberPart = r["Número Parte"].ToString().Trim();
                string description = r["Descripción"].ToString().Trim();
                string snp_pallet = r["Unid por Pallet"].ToString().Trim();
                string FGAlm = r["FGAlm"].ToString().Trim();
                string FGCantPlan = r["FGCantPlan"].ToString().Trim();
                string FGCantOK = r["FGCantOK"].ToString().Trim();
                string FGCantScr = r["FGCantScr"].ToString().Trim();
                string EtiquetaIndividual = r["EtiquetaIndividual"].ToString().Trim();
                string OLS = r["OLS"].ToString().Trim();
                string DescEtiquSimp = r["DescEtiquSimp"].ToString().Trim();
                string RAN = r["U_OPTM_RAN"].ToString().Trim();
                string po = r["U_PO"].ToString().Trim();
                string po_line = r["U_PO_Line"].ToString().Trim();
                // The SNP stored in each row and in the QR text comes from Program.snp.
                string snps = Program.snp.ToString();
                string Quantity = r["QuantityRealese"].ToString().Trim();
                string shipping_date = r["SHIPDATE"].ToString().Trim();
                string customer = r["CardCode"].ToString().Trim();
                string create_date_sap = r["CreateDate"].ToString().Trim();
                string DocNum = r["DocNum"].ToString().Trim();
                Console.WriteLine("ENTRO A INSERTNV");
                // 2) Formatear po_line según modo
                var modo = Program.modo;
                // In VENTILAS or FRONTIER mode the PO line is padded to two digits, in any other
                // mode to three. For example, "7" becomes "07" or "007", and non-numeric "A"
                // becomes "0A" or "00A". "D2" sets only a minimum width, so "123" stays "123".
                if (modo == "VENTILAS" || modo == "FRONTIER")
                {
                    // Intentar formatear a 2 dígitos
                    if (int.TryParse(po_line, out int n) )
                            po_line = n.ToString("D2");
                    else po_line = po_line.PadLeft(2, '0');
                }
                else
                {
                    // Intentar formatear a 3 dígitos
                    if (int.TryParse(po_line, out int n))
                        po_line = n.ToString("D3");
                    else po_line = po_line.PadLeft(3, '0');
                }
                // 1) Buscar iw_box_incremental máximo para este (number_part, po, po_line)
                int maxboxQuery = 0;
                // The box number counts up within each part, PO and PO line combination, so
                // different POs for the same part number their boxes separately.
                string qMax = @"
  SELECT COALESCE(MAX(box), 0) AS last_box
  FROM report_realease
  WHERE number_part = @np AND po = @po AND po_line = @pol;
";
                using (var conMax = Conexion.ObtenerConexion())
                {
                    conMax.Open();
                    using (var cmdMax = new MySqlCommand(qMax, conMax))
                    {
                        cmdMax.Parameters.AddWithValue("@np", numberPart);
                        cmdMax.Parameters.AddWithValue("@po", po);
                        cmdMax.Parameters.AddWithValue("@pol", po_line);

                        var o = cmdMax.ExecuteScalar();
                        // A NULL or unparsable result leaves maxboxQuery at 0, so the first box is
                        // 1.
                        if (o != null && o != DBNull.Value)
                        {
                            int.TryParse(o.ToString(), out maxboxQuery);
                        }
                    }
                }
                // 3) Usar maxIw + 1
                int box = maxboxQuery + 1;


                // The box number also serves as the box segment of the serial number and as the
                // middle part of each lote_zenlanix value.
                int idpiece = box;

                // 4) Fecha juliana generar js

                DateTime fechaActual = DateTime.Now;
                // A three-character code for today's date from GenerarFecha, used inside the
                // serial number and the QR text.
                var fechajuliana = GenerarFecha(fechaActual);

                // 2) Preparar variables comunes
                string lote_zenlanix = string.Empty;
                string serialnumber = "";
                // Normalizar la fecha recibida
                string cleanedDate = shipping_date.Trim().ToLower();
                // The lower-cased Spanish meridiem markers become AM and PM so that the "tt"
                // formats can match. If neither the exact formats nor a general es-MX parse
                // succeed, the FormatException reaches the outer catch and the method returns
                // false.
                cleanedDate = cleanedDate.Replace("a. m.", "AM").Replace("p. m.", "PM");
                // Intentar parsear con culture español
                string[] formats = { "dd/MM/yyyy hh:mm:ss tt", "dd/MM/yyyy hh:mm tt", "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy" };
                var culture = new System.Globalization.CultureInfo("es-MX");
                DateTime parsedDate;
                if (!DateTime.TryParseExact(cleanedDate, formats, culture, System.Globalization.DateTimeStyles.None, out parsedDate))
                {
                    if (!DateTime.TryParse(cleanedDate, culture, System.Globalization.DateTimeStyles.None, out parsedDate))
                        throw new System.FormatException($"No pude interpretar SHIPDATE: '{cleanedDate}'");
                }

                // The ship date, not today's date, goes into the QR text in the non-VENTILAS
                // layout, as yyyyMMdd.
                string fechaCortaEscaneo = parsedDate.ToString("yyyyMMdd");
                string registro = "!GP?E"; // solo para poder crear la variable
                if (modo == "VENTILAS" || modo == "FRONTIER")
                    registro = "!GP?E";
                else registro = "!CKSTR?V40131";
                string lastLoteZenlanix = workOrder;
                string unit_of_measure = "KM";
                string location = "WH";
                string LOTSERIAL = "";
                // Both QR layouts are fixed width. PadRight and PadLeft never truncate, so a value
                // longer than its field pushes every later field to the right. The non-VENTILAS
                // layout is the header padded to 17, then work order, unit, location, ship date,
                // "P" plus part, "Q" plus the SNP zero-padded to 9 (SNP 50 gives Q000000050), PO
                // with line, and "A" plus RAN.
                if (modo == "VENTILAS" || modo == "FRONTIER")
                {
                    // The PO is split only at the first dash. For example, "123-4" with line "07"
                    // gives customer PO "123" and release "4-07", and with no dash the release
                    // field is blank.
                    string[] parts = po.Split(new char[] { '-' }, 2);
                    string customerPO = parts.Length >= 1 ? parts[0].Trim() : "";
                    string releaseLine = parts.Length == 2 ? (parts[1].Trim() + "-" + po_line) : "";
                    // The VENTILAS/FRONTIER header is used unpadded, followed by part (25), SNP
                    // (6), customer PO (20) and release (9).
                    LOTSERIAL =  registro +
                            numberPart.PadRight(25, ' ')
                          + snps.PadRight(6, ' ')
                          + customerPO.PadRight(20, ' ')
                          + releaseLine.PadRight(9, ' ');
                }
                else
                    LOTSERIAL = registro.PadRight(17, ' ')
                          + workOrder.PadRight(25, ' ')
                          + unit_of_measure.PadRight(10, ' ')
                          + location.PadRight(10, ' ')
                          + fechaCortaEscaneo
                          + "P" + numberPart.PadRight(24, ' ')
                          + "Q" + snps.PadLeft(9, '0')
                          + po.Trim() + po_line.Trim()
                          + "A" + RAN.PadRight(14, ' ');

                    Console.WriteLine("PASANDO EL QUANTITY");
                    Console.WriteLine("ULTIMO LASTLOTEZENLANIX      " + lote_zenlanix);
                    // Today's date, used for the printed-date fields, as opposed to the ship date
                    // parsed above.
                    string fechaActual2 = DateTime.Now.ToString("yyyyMMdd");
                    string registro2 = "!CKEND?";
                    // A block of 100 spaces placed between the date and the closing marker in the
                    // non-VENTILAS layout.
                    string fromdock = new string(' ', 100);

                    // 3.2) Construir el serialnumber
                    string boxSegment = idpiece.ToString("D3");
                    string qr_po_line = "";


                // The box segment is the box number with at least three digits: 7 gives "007",
                // while 1234 stays "1234".
                if (modo == "VENTILAS" || modo == "FRONTIER")
                {
                    // The QR PO-line field joins PO, line, date code and box. For example, PO
                    // "123-4", line "07", code "ICF" and box "007" give "123-407ICF007". The
                    // serial itself is only the fixed prefix plus the box segment.
                    string serialsNN = po + po_line + fechajuliana;
                    serialnumber = "1433500" + boxSegment;
                    qr_po_line = serialsNN + boxSegment;

                    // Appends the label fields: serial (10), part (25), the fixed prefix again
                    // (20), today's date (10), work order (12), "Q" plus the SNP padded to 9, "A"
                    // plus RAN, and the QR PO-line field (19).
                    LOTSERIAL += serialnumber.PadRight(10, ' ')
                        + numberPart.PadRight(25, ' ')
                        + "1433500".PadRight(20, ' ')
                        + fechaActual2.PadRight(10, ' ')
                        + workOrder.PadRight(12, ' ')
                        + "Q" + snps.PadLeft(9, '0')
                        + "A" + RAN.PadRight(14, ' ')
                        + qr_po_line.PadRight(19, ' ');

                    string reg2 = "!END?";
                    // The final text is aimed at 196 characters including the closing marker. pad
                    // is the number of spaces still needed before that marker.
                    int pad = 196 - LOTSERIAL.Length - reg2.Length;
                    if (pad < 0)
                    {
                        var sb = new StringBuilder(LOTSERIAL);
                        // When the text is too long, spaces are removed from the end toward the
                        // start until it fits or no spaces remain. If no spaces remain, the result
                        // stays longer than 196, because pad is clamped to 0.
                        for (int i = sb.Length - 1; pad < 0 && i >= 0; i--)
                        {
                            if (sb[i] == ' ') { sb.Remove(i, 1); pad++; }
                        }
                        LOTSERIAL = sb.ToString();
                        pad = Math.Max(0, 196 - LOTSERIAL.Length - reg2.Length);
                    }
                    LOTSERIAL += new string(' ', pad) + reg2;
                }
                else
                {
                    // The non-VENTILAS serial is PO, line, date code and box segment, for example
                    // "123-4" + "007" + "ICF" + "012". It is written after "S", padded to 16,
                    // followed by today's date, the 100 spaces and the closing marker.
                    var sn = po + po_line + fechajuliana;
                    serialnumber = sn + boxSegment;
                    LOTSERIAL += "S" + serialnumber
                       .PadRight(16, ' ')
                       + fechaActual2
                       + fromdock
                       + registro2;
                }
                // ******** FIN CONSTRUCCIÓN LOTSERIAL ********

                // 4) Construir la lista de diccionarios de parámetros
                var pendingRows = new List<Dictionary<string, object>>();
                // Each registro becomes one row. Only its place in the box, date and time differ
                // from the other rows.
                foreach (var p in registros)
                {
                    int idPiece = p.NoLugarEnCaja;

                    // Fecha and Hora are parsed with the current culture. A value that cannot be
                    // parsed throws before anything is written, and the outer catch returns false.
                    DateTime oldDate = DateTime.Parse(p.Fecha);
                    DateTime hora = DateTime.Parse(p.Hora);

                    string fechaVieja = oldDate.ToString("yyyy-MM-dd");
                    string horavieja = hora.ToString("HH:mm:ss");

                    // Work order, box and place in box joined with dashes. For example, work order
                    // "W1", box 4 and place 2 give "W1-4-2".
                    lastLoteZenlanix = $"{workOrder}-{idpiece}-{idPiece}";
                    
                    // Every key here must match a placeholder in insertSingleSql, because each key
                    // is bound as a parameter name unchanged.
                    var rowParams = new Dictionary<string, object>
                    {
                        ["@work_order"] = workOrder,
                        ["@number_part"] = numberPart,
                        ["@description"] = description,
                        ["@ran"] = RAN,
                        ["@po"] = po,
                        ["@po_line"] = po_line,
                        ["@snp"] = snps,
                        ["@snp_pallet"] = snp_pallet,
                        ["@id_piece_snp"] = idPiece,
                        ["@box"] = box,
                        ["@quantity_realese"] = Quantity,
                        ["@lote_zenlanix"] = lastLoteZenlanix,
                        ["@serial_number"] = serialnumber,
                        ["@qr_code"] = LOTSERIAL,
                        ["@operator"] = Program.nombre,
                        ["@shipping_date"] = shipping_date,
                        ["@database"] = HanaConnectionManager.dataBaseString,
                        ["@created"] = fechaVieja + " " + horavieja,
                        ["@updated"] = fechaVieja + " " + horavieja
                    };
                    
                    pendingRows.Add(rowParams);
                }
                // Construir el SQL single-row multi-fila para multi-insert
                var sbSql = new StringBuilder();
                // Values pair with the column list by position, so the fourth column takes @ran
                // and the seventeenth takes @database. Reordering either list changes which column
                // receives which value.
                sbSql.Append(@"INSERT INTO report_realease
            (`work_order`,`number_part`,`description`,`sn`,`po`,`po_line`,
             `snp`,`snp_pallet`,`id_piece_snp`,`box`,`quantity_realease`,
             `lote_zenlanix`,`serial_number`,`qr_code`,`operator`,`shipping_date`,
             `customer`,`created`,`updated`)
            VALUES ");

                var paramsList = new List<KeyValuePair<string, object>>();
                for (int i = 0; i < pendingRows.Count; i++)
                {
                    var dict = pendingRows[i];
                    if (i > 0) sbSql.Append(",");
                    // Each placeholder gets the row index as a suffix. For example, @box becomes
                    // @box0 for the first row and @box2 for the third, and paramsList holds the
                    // values under the same suffixed names.
                    sbSql.Append($"(@work_order{i},@number_part{i},@description{i},@ran{i},@po{i},@po_line{i}," +
                                 $"@snp{i},@snp_pallet{i},@id_piece_snp{i},@box{i},@quantity_realese{i}," +
                                 $"@lote_zenlanix{i},@serial_number{i},@qr_code{i},@operator{i},@shipping_date{i}," +
                                 $"@database{i},@created{i},@updated{i})");
                    foreach (var kv in dict)
                    {
                        string baseName = kv.Key.TrimStart('@');
                        paramsList.Add(new KeyValuePair<string, object>($"@{baseName}{i}", kv.Value));
                    }
                }

                string multiInsert = sbSql.ToString();

                // Insert fila por fila en la misma transacción.
                // Esto evita fallos intermitentes del multi-insert masivo
                // y conserva rollback completo si alguna pieza falla.
                string insertSingleSql = @"INSERT INTO report_realease
            (`work_order`,`number_part`,`description`,`sn`,`po`,`po_line`,
             `snp`,`snp_pallet`,`id_piece_snp`,`box`,`quantity_realease`,
             `lote_zenlanix`,`serial_number`,`qr_code`,`operator`,`shipping_date`,
             `customer`,`created`,`updated`)
            VALUES
            (@work_order,@number_part,@description,@ran,@po,@po_line,
             @snp,@snp_pallet,@id_piece_snp,@box,@quantity_realese,
             @lote_zenlanix,@serial_number,@qr_code,@operator,@shipping_date,
             @database,@created,@updated)";

                // Each attempt opens a new connection and transaction and re-inserts every row, so
                // a partial failure never leaves some pieces of the box saved.
                for (int intento = 1; intento <= 3; intento++)
                {
                    using (var con2 = Conexion.ObtenerConexion())
                    {
                        Console.WriteLine("MYSQL CS: " + con2.DataSource + "/" + con2.Database);
                        MySqlTransaction tx = null;
                        try
                        {
                            Console.WriteLine("1 ANTES OPEN RELEASE");
                            // The open is inside the try, so a failed connection counts as one of
                            // the three attempts.
                            con2.Open();
                            Console.WriteLine("2 OPEN OK RELEASE");

                            tx = con2.BeginTransaction();
                            Console.WriteLine("3 TX OK RELEASE");

                            int rows = 0;
                            Console.WriteLine("4 ANTES EXECUTE RELEASE rows=" + pendingRows.Count + " params=" + paramsList.Count);

                            for (int ri = 0; ri < pendingRows.Count; ri++)
                            {
                                var row = pendingRows[ri];
                                // Each row gets its own command on the shared transaction, with a
                                // 60-second timeout per insert.
                                using (var cmd = new MySqlCommand(insertSingleSql, con2, tx))
                                {
                                    cmd.CommandTimeout = 60;
                                    foreach (var kv in row)
                                        cmd.Parameters.AddWithValue(kv.Key, kv.Value ?? DBNull.Value);

                                    Console.WriteLine("4." + ri + " ANTES INSERT PIEZA id_piece_snp=" + row["@id_piece_snp"]?.ToString());
                                    rows += cmd.ExecuteNonQuery();
                                    Console.WriteLine("4." + ri + " INSERT OK");
                                }
                            }

                            Console.WriteLine("5 EXECUTE OK RELEASE rows=" + rows);
                            // The commit makes all rows of the box visible at once. The steps
                            // after it run only on the successful attempt.
                            tx.Commit();
                            Console.WriteLine("6 COMMIT OK RELEASE");
                            Console.WriteLine("PASANDO EL RELEASE");
                            // Guardamos el último idpiece commitado
                            _lastCommittedPiece = pendingRows.Max(d => Convert.ToInt32(d["@id_piece_snp"]));

                            // After the commit, _lastCommittedPiece keeps the highest place-in-box
                            // number. In no-backflush mode the helper then records the first
                            // print, using the serial number as the batch and the row count as the
                            // pieces in the box. Finally the pending buffer is cleared.
                            GuardarPrimeraImpresionOlsSinBackflush(workOrder, numberPart, description, snps, FGCantPlan, serialnumber, box, pendingRows.Count);

                            // Limpiamos el buffer
                            _pendingReleases.Clear();

                            return true;
                        }
                        catch (MySqlException my)
                        {
                            // The rollback has its own empty catch so that a broken connection
                            // cannot stop the retry.
                            try { tx?.Rollback(); } catch { }
                            Console.WriteLine($"Error intento {intento} al guardar en BD: {my.Message}");
                            Console.WriteLine("ERROR RELEASE FULL:");
                            Console.WriteLine(my.ToString());
                            // Clearing the pools makes the next attempt open a fresh physical
                            // connection instead of reusing the failed one.
                            MySqlConnection.ClearAllPools();
                            if (intento == 3)
                            {
                                MostrarMensajeTemporal("❌ Falló el guardado en BD Release después de varios intentos. Reiniciando escaneo.", 5);
                                return false;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Non-MySQL errors inside an attempt are retried the same way, with a
                            // rollback, a pool clear and a final message on the third attempt.
                            try { tx?.Rollback(); } catch { }
                            Console.WriteLine($"Error intento {intento} al guardar en BD: {ex.Message}");
                            Console.WriteLine("ERROR RELEASE FULL:");
                            Console.WriteLine(ex.ToString());
                            MySqlConnection.ClearAllPools();
                            if (intento == 3)
                            {
                                MostrarMensajeTemporal("❌ Falló el guardado en BD Release después de varios intentos. Reiniciando escaneo.", 5);
                                return false;
                            }
                        }
                    } // fin using MySqlConnection
                } // fin intento

                return false;
            }
            catch (Exception ex)
            {
                // Errors thrown before the insert loop end here: a missing column, an unreadable
                // SHIPDATE, a bad piece date or a year code error.
                MessageBox.Show("ERROR EN works insertbypiece " + ex.ToString());
                        return false;
            }
        }

        /// <summary>
        /// Runs only in no-backflush mode. It stores the first printed batch through
        /// OlsReprintService so the label can be reprinted later. A failure to save only logs and
        /// shows a warning; it does not fail the release.
        /// </summary>
        private static void GuardarPrimeraImpresionOlsSinBackflush(
            string workOrder,
            string numberPart,
            string description,
            string snpValue,
            string plannedValue,
            string batch,
            int box,
            int piezasEnCaja,
            string typeLabelOverride = null,
            string labelBatchOverride = null)
        {
            if (!Program.ModoSinBackflushActivo()) return;

            int snp = ParseIntSafe(snpValue);
            int planned = ParseIntSafe(plannedValue);
            // When no piece count is given, the box is assumed to hold a full SNP.
            int piezasCaja = piezasEnCaja > 0 ? piezasEnCaja : snp;
            // Remaining progress is planned minus this box, never below 0. For example, 500
            // planned and 50 in the box give 450, and a planned value that is 0 or cannot be
            // parsed gives 0.
            int avance = planned > 0 ? Math.Max(0, planned - piezasCaja) : 0;
            // An override label type wins after trimming. Otherwise a blank mode gives "RELEASE",
            // and a mode such as "VENTILAS" gives "VENTILAS-RELEASE".
            string typeLabel = !string.IsNullOrWhiteSpace(typeLabelOverride)
                ? typeLabelOverride.Trim()
                : string.IsNullOrWhiteSpace(Program.modo)
                    ? "RELEASE"
                    : Program.modo.Trim() + "-RELEASE";

            string error;
            // The eighth value is passed as 0, and the batch is the serial number built for the
            // box.
            if (!Classes_Modelo_labels.OlsReprintService.SaveInitialPrintedBatch(
                    workOrder,
                    numberPart,
                    description,
                    snp,
                    planned,
                    avance,
                    piezasCaja,
                    0,
                    batch,
                    box,
                    typeLabel,
                    Program.nombre,
                    labelBatchOverride,
                    out error))
            {
                Console.WriteLine("[OLS REPRINT] No se pudo guardar la primera impresion: " + error);
                MostrarMensajeTemporal("⚠️ La etiqueta se guardó en release, pero no se pudo preparar para reimpresión OLS.", 4);
            }
        }

        /// <summary>
        /// Trims the text and returns 0 for null, empty or non-numeric values, so callers can treat
        /// 0 as "not given".
        /// </summary>
        private static int ParseIntSafe(string value)
        {
            int parsed;
            return int.TryParse((value ?? string.Empty).Trim(), out parsed) ? parsed : 0;
        }

        /// <summary>
        /// Builds the date code as year, month and day characters. For example, year 2025 gives
        /// "I", month 3 gives "C" and day 15 gives "F", so the code is "ICF".
        /// </summary>
        public static string GenerarFecha(DateTime fecha)
        {
            //YMD (año, mes, y día), juliano.

            // Obtener día, mes y año
            string diaStr = fecha.Day.ToString();
            string diaCodigo = ObtenerCodigoDia(fecha.Day);

            string mesStr = fecha.Month.ToString();
            string mesCodigo = ObtenerCodigoMes(fecha.Month);

            int anio = fecha.Year;
            string anioCodigo = ObtenerCodigoAnio(anio);

            // === Concatenar todo ===
            return anioCodigo+ mesCodigo + diaCodigo;
        }

        /// <summary>
        /// Days 1 to 9 stay digits, and days 10 to 31 map to 'A' through 'V'. For example, day 31
        /// gives 'A' plus 21, which is 'V'.
        /// </summary>
        private static string ObtenerCodigoDia(int dia)
        {
            if (dia >= 1 && dia <= 9)
            {
                return dia.ToString();  // Devuelve "1", "2", ..., "9"
            }
            else
            {
                // Calcular la letra correspondiente a los días del 10 al 31
                // 'A' es 10, 'B' es 11, ..., 'Z' es 35
                return ((char)('A' + (dia - 10))).ToString(); // 'A' a 'Z'
            }
        }

        /// <summary>
        /// The year indexes into a 20-letter table starting at 2017. For example, 2017 gives "A"
        /// and 2020 gives "D". Years outside the checked range throw.
        /// </summary>
        private static string ObtenerCodigoAnio(int anio)
        {
            if (anio < 2017 || anio > 2046)
            {
                throw new ArgumentOutOfRangeException("El año debe estar entre 2017 y 2036.");
            }

            // Letras desde 'A' (2017) hasta 'T' (2036)
            string[] codigos = { "A", "B", "C", "D", "E", "F", "G", "H", "I", "J",
                         "K", "L", "M", "N", "O", "P", "Q", "R", "S", "T" };

            return codigos[anio - 2017];
        }

        /// <summary>
        /// The month indexes the table directly: 1 gives "A" and 12 gives "L". DateTime.Month is
        /// always 1 to 12, so the index stays in range.
        /// </summary>
        private static string ObtenerCodigoMes(int mes)
        {
           string[] codigosMeses = { "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L" };
            return codigosMeses[mes - 1];
        }
    }
}
