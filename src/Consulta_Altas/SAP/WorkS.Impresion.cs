/*
 * Prints and reprints work-order box labels and records each print in the plant's tracking stores.
 * Imprimir_ClickLabelSNP chooses a printer and quantities, fixes the lot, builds a QR payload and
 * a box counter whose format depends on the active backflush mode or SAP flag, prints, and then
 * registers the label. ReimprimirUltimaEtiquetaOlsSinBackflush reprints the last registered OLS
 * batch and logs the reprint. Imprimir_ClickLabelSNPRELEASE prints a customer release label from
 * the latest report_realease row and the row's shipping fields. GetDocEntryAndLote reads the next
 * DocEntry, lot and operation number from HANA with retries. Much of the behaviour depends on
 * shared Program state such as snp, lote, operationSerial and estacion.
 */
using System;
using System.Data;
using System.Data.Odbc;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using BelreVex.Classes_Modelo_labels;
using BelreVex.ConexionIxnedor;
using BelreVex.Services;
using ZXing;
using ZXing.QrCode;
namespace BelreVex.Consulta_Altas.SAP
{
    public partial class WorkS
    {
        /// <summary>
        /// Returns the box counter that was worked out for the label, not whether printing
        /// succeeded. The counter is 0 when the table is empty, and it can also be 0 when the
        /// serial suffix or the count query yields nothing usable.
        /// </summary>
        public static int Imprimir_ClickLabelSNP(DataTable dtWorkOrder, string userOperation, string loteWO, int bo = 0, string printerOverride = null, int? snpOverride = null)
        {
            // An explicit printer code always wins; the BOOKERON line split below only applies
            // when no override was given.
            bool printerOverrideSet = !string.IsNullOrWhiteSpace(printerOverride);
            string printerCode = printerOverrideSet ? printerOverride : "PRINTERWO";
            if (!printerOverrideSet && Program.modo == "BOOKERON")
            {
                // In BOOKERON mode any bo value other than 1, including the default 0, sends the
                // label to the second line's printer.
                printerCode = bo == 1 ? "PRINTERWO1"  //linea 1
                                     : "PRINTERWO2";  //linea 2
            }
            // Verificar si hay datos
            if (dtWorkOrder == null || dtWorkOrder.Rows.Count == 0)
            {
                Console.WriteLine("❌ No hay datos en dtWorkOrder para imprimir la etiqueta.");
                return 0; // Regresa 0 si no hay datos
            }

            // Extraer datos
            DataRow workOrderRow = dtWorkOrder.Rows[0];
            // Column names differ between the data sources that fill dtWorkOrder, so each field
            // tries its known names in order and falls back to an empty string instead of
            // throwing.
            string workOrder = (workOrderRow.Table.Columns.Contains("Work Order")
                ? workOrderRow["Work Order"] : "").ToString();
            string numeroParte = (workOrderRow.Table.Columns.Contains("N\u00famero Parte")
                ? workOrderRow["N\u00famero Parte"] : workOrderRow.Table.Columns.Contains("ItemCode")
                ? workOrderRow["ItemCode"] : "").ToString();
            string descripcion = (workOrderRow.Table.Columns.Contains("Descripci\u00f3n")
                ? workOrderRow["Descripci\u00f3n"] : workOrderRow.Table.Columns.Contains("Dscription")
                ? workOrderRow["Dscription"] : "").ToString();
            // snpOverride lets a caller print a different pack size without changing the shared
            // Program.snp.
            string snp = "";
            if (snpOverride.HasValue)
                snp = snpOverride.Value.ToString();
            else
                snp = Program.snp.ToString();

            // The printed quantity equals the SNP; a blank or zero SNP prints as 1 so the label
            // never shows a quantity of zero.
            string qty = !string.IsNullOrWhiteSpace(snp) && snp != "0" ? snp : "1";
            // Unit of measure falls back through UoM, UM and InvntryUom, and defaults to PCS when
            // none of those columns exist.
            string unidadMedida = workOrderRow.Table.Columns.Contains("UoM")
                ? workOrderRow["UoM"].ToString()
                : workOrderRow.Table.Columns.Contains("UM")
                    ? workOrderRow["UM"].ToString()
                    : workOrderRow.Table.Columns.Contains("InvntryUom")
                        ? workOrderRow["InvntryUom"].ToString()
                        : "PCS";



            // A null lot is treated as empty so the comparisons below cannot throw.
            string loteEnUso = (loteWO ?? string.Empty).Trim();

            // In the new backflush mode a blank lot, or a lot that is really the work order or the
            // operation serial, is replaced with the batch taken from the receipt movement. A real
            // lot passed in is kept as is.
            if (Program.ModoNewBackflushActivo()
                && (string.IsNullOrWhiteSpace(loteEnUso)
                    || string.Equals(loteEnUso, workOrder, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(loteEnUso, Program.operationSerial, StringComparison.OrdinalIgnoreCase)))
            {
                // The row's DocNum is used first; when it is missing or not positive, the document
                // number is looked up from the work order text.
                int docNum = GetDataRowInt(dtWorkOrder.Rows[0], "DocNum");
                if (docNum <= 0)
                    docNum = GetNativeDocNumFromWorkOrder(workOrder);

                string serialActual = (Program.operationSerial ?? string.Empty).Trim();
                // Only a receipt movement for the current operation serial that has a non-blank
                // batch counts; the first such entry is taken.
                MovementLogEntry movimientoEtiqueta = ObtenerSerialYLotesDesdeMovLog(docNum)
                    .FirstOrDefault(m =>
                        string.Equals(m.OperationSerial, serialActual, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(m.MovType, "receipt", StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrWhiteSpace(m.BatchNumber));

                // With no matching receipt, a batch name is built from the part number and DocNum,
                // so the label always carries some lot.
                loteEnUso = movimientoEtiqueta != null
                    ? movimientoEtiqueta.BatchNumber.Trim()
                    : BuildNewBackflushBatchName(numeroParte, docNum);

                // Stores the corrected lot in shared state, so later steps that read Program.lote
                // see the same value as the label.
                Program.lote = loteEnUso;
                Console.WriteLine("[NEWBACKFLUSH] Lote de etiqueta corregido desde receipt: "
                    + loteEnUso + " | Serial=" + serialActual);
            }

            // The counter stays 0 in the plain branch, which does not compute one.
            int contadorCajas = 0;
            string qrCode;

            if (Program.ModoNewBackflushActivo())
            {
                // ============================================================
                // NUEVO BACKFLUSH: resolver serial real ANTES de imprimir.
                // ============================================================
                string operationSerial = !string.IsNullOrWhiteSpace(Program.operationSerial)
                    ? Program.operationSerial.Trim()
                    : (workOrder + "-001");

                // The counter is the numeric suffix after the last hyphen, so a serial ending in
                // -007 gives 7. A serial with no hyphen, a trailing hyphen or a non-numeric suffix
                // leaves the counter at 0.
                int posGuion = operationSerial.LastIndexOf('-');
                if (posGuion >= 0 && posGuion < operationSerial.Length - 1)
                    int.TryParse(operationSerial.Substring(posGuion + 1), out contadorCajas);

                // Fields are joined with the "-*" separator, ending with the full operation
                // serial.
                qrCode = numeroParte + "-*" + snp + "-*" + qty + "-*" + loteEnUso + "-*" + operationSerial;
            }
            else if (Program.sap == 1)
            {
                // ============================================================
                // Contador = COUNT(*) de filas para esta Work Order en
                // OPTM_SFES_MO.
                // ============================================================
                try
                {
                    // OpenNewConnection gives this query its own connection, which the using block
                    // disposes. A null connection skips the count and leaves the counter at 0.
                    using (OdbcConnection hana = HanaConnectionManager.OpenNewConnection())
                    {
                        if (hana != null)
                        {
                            // The counter is the plain row count for the work order, with no +1;
                            // ObtenerSiguienteCajaSap adds one for its "next box" value.
                            string sqlCount = "SELECT COUNT(*) FROM OPTM_SFES_MO WHERE OPTM_WO = ?";
                            using (OdbcCommand cmd = new OdbcCommand(sqlCount, hana))
                            {
                                cmd.Parameters.AddWithValue("?", workOrder);
                                object rs = cmd.ExecuteScalar();
                                if (rs != null && rs != DBNull.Value)
                                    int.TryParse(rs.ToString(), out contadorCajas);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failed count falls back to 1 so the label still prints with a usable box
                    // number.
                    Console.WriteLine("⚠️ Contador cajas HANA: " + ex.Message);
                    contadorCajas = 1;
                }
                // Unlike the other separators, the work order and the counter are joined by a
                // single hyphen, so 3 rows give a final part like WO-3.
                qrCode = string.Format("{0}-*{1}-*{2}-*{3}-*{4}-{5}",
                    numeroParte, snp, qty, loteEnUso, workOrder, contadorCajas);
            }
            else
            {
                // Without backflush or SAP the payload is pipe-delimited with SNP: and QTY:
                // prefixes.
                qrCode = workOrder + "|" + numeroParte + "|" + loteEnUso + "|SNP:" + snp + "|QTY:" + qty;
            }
            // The printer receives printQrCode, which may be a SERIAL_OVERRIDE marker. IXNEDOR
            // registration still receives the original qrCode.
            string printQrCode = qrCode;
            // Both stay null and 0 unless the no-backflush mode reserves an OLS box below; a
            // non-null serial is what later triggers saving the first print.
            string olsPrintSerialOverride = null;
            int olsBox = 0;
            // The no-backflush branch is checked first, so if both mode checks were true, the OLS
            // box serial would take precedence over the operation serial.
            if (Program.ModoSinBackflushActivo())
            {
                // Reserva el consecutivo OLS por caja para la impresión.
                olsBox = OlsReprintService.GetNextBox(workOrder);
                // The box number is padded to three digits, so box 5 of work order WO1 prints the
                // serial WO1-005.
                olsPrintSerialOverride = workOrder.Trim() + "-" + olsBox.ToString("D3");
                printQrCode = "SERIAL_OVERRIDE:" + olsPrintSerialOverride;
            }
            else if (Program.ModoNewBackflushActivo() && !string.IsNullOrWhiteSpace(Program.operationSerial))
            {
                // The new backflush mode prints the operation serial itself whenever one is set.
                printQrCode = "SERIAL_OVERRIDE:" + Program.operationSerial.Trim();
            }

            // Everything that depends on a printed label, including the OLS first-print record,
            // happens only inside this branch.
            if (LabelPrinter.CheckPrinter(printerCode))
            {
                // The timestamp is taken from the local clock at print time in a fixed
                // year-month-day 24-hour format.
                String fecha = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // Llamada a la función de impresión
                LabelPrinter.PrintDynamicLabel(printerCode, workOrder, descripcion, numeroParte, fecha, userOperation, loteEnUso, snp, qty, unidadMedida, printQrCode);

                // The first-print record is written only for OLS labels, with the same serial and
                // box that were sent to the printer.
                if (!string.IsNullOrWhiteSpace(olsPrintSerialOverride))
                {
                    // The planned quantity comes from FGCantPlan when that column exists,
                    // otherwise the SNP is recorded in its place.
                    string fgCantPlanOls = workOrderRow.Table.Columns.Contains("FGCantPlan")
                        ? workOrderRow["FGCantPlan"].ToString() : snp;
                    // A blank station name is saved as ETIQUETA_NORMAL.
                    string station = string.IsNullOrWhiteSpace(Program.estacion) ? "ETIQUETA_NORMAL" : Program.estacion.Trim();
                    GuardarPrimeraImpresionOlsSinBackflush(
                        workOrder,
                        numeroParte,
                        descripcion,
                        snp,
                        fgCantPlanOls,
                        olsPrintSerialOverride,
                        olsBox,
                        ParseIntSafe(qty),
                        station,
                        loteEnUso);
                }

            }
            else
            {
                // A printer failure does not stop the method. IXNEDOR registration below still runs
                // and the counter is still returned.
                MostrarMensajeTemporal("❌ La impresora no está lista o no está disponible.", 2);
            }

            // IXNEDOR FASE 3: registrar la etiqueta OLS recien impresa.
            // No bloquea la impresion si el servicio local no esta levantado.
            if (Program.ModoNewBackflushActivo())
            {
                // The whole registration is wrapped so that a failure of the local service only
                // writes to the console and never changes the return value.
                try
                {
                    // The printer is checked again here because this step also runs after a failed
                    // print, and the result is sent as the label's printed flag.
                    bool printerReady = LabelPrinter.CheckPrinter(printerCode);
                    // The serial and box are worked out the same way as in the QR step, including
                    // the WO-001 fallback and 0 for an unparseable suffix.
                    string ixnedorSerial = !string.IsNullOrWhiteSpace(Program.operationSerial)
                        ? Program.operationSerial.Trim()
                        : (workOrder + "-001");
                    int ixnedorBox = 0;
                    int ixnedorBoxPos = ixnedorSerial.LastIndexOf('-');
                    if (ixnedorBoxPos >= 0 && ixnedorBoxPos + 1 < ixnedorSerial.Length)
                        int.TryParse(ixnedorSerial.Substring(ixnedorBoxPos + 1), out ixnedorBox);

                    // DocNum is resolved again with the same fallback as the lot correction, since
                    // that earlier value is scoped to its block.
                    int ixnedorDocNum = GetDataRowInt(dtWorkOrder.Rows[0], "DocNum");
                    if (ixnedorDocNum <= 0)
                        ixnedorDocNum = GetNativeDocNumFromWorkOrder(workOrder);

                    // Registration receives the original qrCode rather than the override marker,
                    // plus an error text only when the printer was not ready.
                    IxnedorApiClient.RegisterOlsLabel(
                        ixnedorDocNum,
                        numeroParte,
                        descripcion,
                        loteEnUso,
                        ixnedorSerial,
                        ixnedorBox,
                        ParseIntSafe(snp),
                        ParseIntSafe(qty),
                        qrCode,
                        "R000",
                        printerReady,
                        printerReady ? null : "Impresora OLS no disponible",
                        userOperation
                    );
                }
                catch (Exception ixnedorEx)
                {
                    // Registration errors are only written to the console; the operator sees no
                    // message.
                    Console.WriteLine("[IXNEDOR] Error registrando etiqueta OLS: " + ixnedorEx.Message);
                }
            }

            // The counter is returned whether or not the label was printed.
            return contadorCajas;
        }

        // Devuelve el siguiente consecutivo de caja para la WO consultando
        // OPTM_SFES_MO en HANA.
        public static int ObtenerSiguienteCajaSap(string workOrder)
        {
            // A blank work order skips the query and reports box 1.
            if (string.IsNullOrWhiteSpace(workOrder)) return 1;
            // Stays 0 when the connection is null, the query fails or the result is not numeric,
            // which all lead to box 1.
            int conteo = 0;
            try
            {
                // Uses its own connection, like the counter in Imprimir_ClickLabelSNP, and
                // disposes it at the end of the block.
                using (OdbcConnection hana = HanaConnectionManager.OpenNewConnection())
                {
                    if (hana != null)
                    {
                        // This is the same count that Imprimir_ClickLabelSNP uses for its SAP
                        // counter, so the two stay aligned: 4 existing rows print as box 4 there
                        // and show 5 here as the next box.
                        string sql = "SELECT COUNT(*) FROM OPTM_SFES_MO WHERE OPTM_WO = ?";
                        using (OdbcCommand cmd = new OdbcCommand(sql, hana))
                        {
                            cmd.Parameters.AddWithValue("?", workOrder);
                            object rs = cmd.ExecuteScalar();
                            if (rs != null && rs != DBNull.Value)
                                int.TryParse(rs.ToString(), out conteo);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A query failure is only logged to the console and yields box 1.
                Console.WriteLine("⚠️ Contador cajas HANA visual: " + ex.Message);
            }
            // Math.Max keeps the result at 1 or more even if the count text were to parse as a
            // negative number.
            return Math.Max(1, conteo + 1);
        }

        /// <summary>
        /// Returns false with a Spanish message in error for every rejected case. On success error
        /// is left as set by InsertReprintLog, or null.
        /// </summary>
        public static bool ReimprimirUltimaEtiquetaOlsSinBackflush(DataTable dtWorkOrder, string supervisor, out string error)
        {
            error = null;

            // Reprints are allowed only in the no-backflush mode, where OLS batches are
            // registered.
            if (!Program.ModoSinBackflushActivo())
            {
                error = "El modo sin backflush no esta activo.";
                return false;
            }

            if (dtWorkOrder == null || dtWorkOrder.Rows.Count == 0)
            {
                error = "No hay datos de Work Order para reimprimir.";
                return false;
            }

            // Field extraction uses the same column fallbacks as Imprimir_ClickLabelSNP, so both
            // print the same values from the same table.
            DataRow workOrderRow = dtWorkOrder.Rows[0];
            string workOrder = (workOrderRow.Table.Columns.Contains("Work Order")
                ? workOrderRow["Work Order"] : "").ToString();
            string numeroParte = (workOrderRow.Table.Columns.Contains("N\u00famero Parte")
                ? workOrderRow["N\u00famero Parte"] : workOrderRow.Table.Columns.Contains("ItemCode")
                ? workOrderRow["ItemCode"] : "").ToString();
            string descripcion = (workOrderRow.Table.Columns.Contains("Descripci\u00f3n")
                ? workOrderRow["Descripci\u00f3n"] : workOrderRow.Table.Columns.Contains("Dscription")
                ? workOrderRow["Dscription"] : "").ToString();
            string unidadMedida = workOrderRow.Table.Columns.Contains("UoM")
                ? workOrderRow["UoM"].ToString()
                : workOrderRow.Table.Columns.Contains("UM")
                    ? workOrderRow["UM"].ToString()
                    : workOrderRow.Table.Columns.Contains("InvntryUom")
                        ? workOrderRow["InvntryUom"].ToString()
                        : "PCS";

            if (string.IsNullOrWhiteSpace(workOrder))
            {
                error = "No se encontro la Work Order activa para reimprimir.";
                return false;
            }

            // The reprint copies the last registered batch for the work order, not a batch chosen
            // by the caller.
            OlsReprintBatch lastBatch = OlsReprintService.GetLastBatch(workOrder);
            if (lastBatch == null)
            {
                error = "No hay una etiqueta registrada para reimprimir en esta Work Order.";
                return false;
            }

            // The reprint always goes to PRINTERWO; the BOOKERON line printers and printer
            // overrides are not used here.
            string printerCode = "PRINTERWO";
            if (!LabelPrinter.CheckPrinter(printerCode))
            {
                error = "La impresora " + printerCode + " no esta lista o no esta disponible.";
                return false;
            }

            // Each reprint takes the next reprint serial after the one stored on the last batch,
            // so repeated reprints get distinct serials.
            string reprintSerial = OlsReprintService.NextReprintSerial(lastBatch.ReprintSerial);
            // Values saved with the batch win over current state: a stored SNP above 0 is used,
            // otherwise the shared Program.snp.
            string snp = lastBatch.Snp > 0 ? lastBatch.Snp.ToString() : Program.snp.ToString();
            // The stored OK quantity is preferred; otherwise the same SNP-or-1 rule as a first
            // print applies.
            string qty = lastBatch.OkQty > 0 ? lastBatch.OkQty.ToString() : (!string.IsNullOrWhiteSpace(snp) && snp != "0" ? snp : "1");
            // The authorizing name is the supervisor when given, then the logged-in name, then
            // whoever printed the batch.
            string autorizadoPor = string.IsNullOrWhiteSpace(supervisor)
                ? (string.IsNullOrWhiteSpace(Program.nombre) ? lastBatch.PrintedBy : Program.nombre)
                : supervisor.Trim();

            string printableBatch = OlsReprintService.FormatBatchForPrint(lastBatch.Batch);
            // The printed serial is the formatted batch followed by a hyphen and the new reprint
            // serial.
            string printSerial = printableBatch + "-" + reprintSerial;
            // The lot shown on the label prefers the lot saved with the batch, then the current
            // Program.lote, then the formatted batch itself.
            string loteOriginal = !string.IsNullOrWhiteSpace(lastBatch.LabelBatch)
                ? lastBatch.LabelBatch
                : (!string.IsNullOrWhiteSpace(Program.lote) ? Program.lote : printableBatch);

            // The part number falls back to the stored batch value only for printing, and the
            // override marker makes the printer use printSerial.
            LabelPrinter.PrintDynamicLabel(
                printerCode,
                workOrder,
                descripcion,
                string.IsNullOrWhiteSpace(numeroParte) ? lastBatch.NumberPart : numeroParte,
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                autorizadoPor,
                loteOriginal,
                snp,
                qty,
                unidadMedida,
                "SERIAL_OVERRIDE:" + printSerial);

            // The log insert runs after printing, so a false result here means the label is
            // already out but the reprint was not recorded.
            if (!OlsReprintService.InsertReprintLog(lastBatch.WorkOrder, lastBatch.Batch, reprintSerial, autorizadoPor, "Reimpresion autorizada", printerCode, out error))
                return false;

            return true;
        }

        /// <summary>
        /// The re argument marks the call as a reprint: only re equal to 1 writes a reprint record
        /// after a successful print.
        /// </summary>
        public static LabelPrinter.PrintOperationResult Imprimir_ClickLabelSNPRELEASE(DataTable dtWorkOrder, string userOperation, string loteWO, int re = 0, string printerOverride = null, int? snpOverride = null)
        {
            // Only an explicit override changes the printer; there is no BOOKERON line split here.
            string printerCode = string.IsNullOrWhiteSpace(printerOverride) ? "PRINTERWO" : printerOverride;
            if (dtWorkOrder == null || dtWorkOrder.Rows.Count == 0)
            {
                Console.WriteLine("❌ No hay datos en dtWorkOrder para imprimir la etiqueta.");
                return new LabelPrinter.PrintOperationResult
                {
                    Success = false,
                    Stage = "DATOS",
                    Error = "No hay datos en dtWorkOrder para imprimir la etiqueta."
                };
            }

            // These columns are read without existence checks, so a table from a source that lacks
            // them throws instead of printing.
            string workOrder = dtWorkOrder.Rows[0]["Work Order"].ToString();
            string numeroParte = dtWorkOrder.Rows[0]["Número Parte"].ToString();
            string descripcion = dtWorkOrder.Rows[0]["Descripción"].ToString();
            string CardCode = dtWorkOrder.Rows[0]["CardCode"].ToString().Trim();

            // snpOverride replaces the shared SNP for this label only; the same value is sent
            // below as both SNP and quantity.
            string snp = snpOverride.HasValue ? snpOverride.Value.ToString() : Program.snp.ToString();
            // Console trace marking entry into the release print path.
            Console.WriteLine("IMPRIMREALEASE");
            // Serial and QR stay empty when the work order has no report_realease row, and the
            // label is still printed with blanks.
            string serial = "";
            string qrcode = "";
            string Ship = "";
            string ran = "";
            string PO = "";
            string PO_LINE = "";
            //  MOSTRAR Y EXTRAER  ULTIMA ETIQ
            using (MySqlConnection conn = Conexion.ObtenerConexion())
            {
                // This MySQL connection is opened and closed here just for the last-label lookup.
                conn.Open();
                // The newest row by id, and then by box, supplies the serial and QR code that are
                // reprinted on the customer label.
                string sqlSerial = @"SELECT serial_number, qr_code FROM report_realease WHERE work_order = @work_order ORDER BY id DESC, box DESC LIMIT 1";
                using (var cmd = new MySqlCommand(sqlSerial, conn))
                {
                    cmd.Parameters.AddWithValue("@work_order", workOrder);
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            serial = reader.IsDBNull(0) ? "" : reader.GetString(0);
                            qrcode = reader.IsDBNull(1) ? "" : reader.GetString(1);
                        }
                    }
                }
                conn.Close();
            }
            // Shipping date, RAN, PO and PO line come straight from the first work-order row.
            Ship = dtWorkOrder.Rows[0]["SHIPDATE"].ToString();
            ran = dtWorkOrder.Rows[0]["U_OPTM_RAN"].ToString();
            PO = dtWorkOrder.Rows[0]["U_PO"].ToString();
            PO_LINE = dtWorkOrder.Rows[0]["U_PO_Line"].ToString();
            // 1) Limpia el string (por si trae “a. m.” / “p. m.” en vez de AM/PM)
            var txt = Ship.Trim().ToLower();
            // The text is lowercased first so the Spanish a. m. and p. m. markers match and become
            // AM and PM before parsing.
            txt = txt.Replace("a. m.", "AM").Replace("p. m.", "PM");

            // 2) Formatos típicos de Excel/SAP en MX
            var formats = new[]
            {
                "dd/MM/yyyy hh:mm:ss tt",
                "dd/MM/yyyy hh:mm tt",
                "dd/MM/yyyy HH:mm:ss",
                "dd/MM/yyyy"
            };

            // Day-first date order is expected, matching the formats listed above.
            var culture = new System.Globalization.CultureInfo("es-MX");

            DateTime dt;
            // Exact formats are tried first; if none fits, a general parse with the same culture
            // is the fallback.
            if (!DateTime.TryParseExact(txt, formats, culture,
                                        System.Globalization.DateTimeStyles.None, out dt))
            {
                // 3) Fallback: intento libre con la misma cultura
                if (!DateTime.TryParse(txt, culture, System.Globalization.DateTimeStyles.None, out dt))
                    throw new System.FormatException("No pude interpretar SHIPDATE: '" + txt + "'");
            }

            // 4) Salida que quieres
            string sd = dt.ToString("yyyyMMdd");

            // A printer that is not ready yields a failed result with stage CHECK_PRINTER instead
            // of an exception.
            if (LabelPrinter.CheckPrinter(printerCode))
            {
                // The label stamps DateTime.Now in the current culture's default format, unlike
                // the fixed format used by the OLS label.
                LabelPrinter.PrintOperationResult printResult = LabelPrinter.PrintLabelCutomerRealese(
                    printerCode,
                    workOrder,
                    descripcion,
                    numeroParte,
                    DateTime.Now.ToString(),
                    userOperation,
                    loteWO,
                    snp,
                    snp,
                    ran,
                    PO,
                    PO_LINE,
                    serial,
                    qrcode,
                    sd,
                    CardCode,
                    0,
                    0);

                // The tuple returned by InsertReimpresion is not checked, so a failed reprint
                // record does not change the returned print result.
                if (printResult.Success && re == 1)
                {
                    var ahora = DateTime.Now;
                    // The date and time are stored as separate strings, together with the station
                    // and the supervisor's payroll id from shared state.
                    var (ok, id, msg) = Reprint.InsertReimpresion(
                        numeroParte,
                        ran,
                        serial,
                        ahora.ToString("yyyy-MM-dd"),
                        ahora.ToString("HH:mm:ss"),
                        Program.estacion,
                        Program.nominasup);
                }

                return printResult;
            }
            else
            {
                // The operator sees a short message and the error log id is kept in the result for
                // follow-up.
                MostrarMensajeTemporal("❌ La impresora no está lista o no está disponible.", 2);
                // The SNP is logged as a number only when it parses; otherwise null is logged.
                long logId = SystemEventLogService.Error(
                    "IMPRESION",
                    "WorkS",
                    "PRINTER_NOT_READY_RELEASE",
                    "La impresora no está lista o no está disponible.",
                    null,
                    workOrder,
                    numeroParte,
                    int.TryParse(snp, out int snpParsed) ? (int?)snpParsed : null,
                    serial,
                    printerCode);

                // LogId lets a caller match this failure to the event log entry just written.
                return new LabelPrinter.PrintOperationResult
                {
                    Success = false,
                    Stage = "CHECK_PRINTER",
                    Error = "Impresora no disponible",
                    LogId = logId
                };
            }
        }

        /// <summary>
        /// Logs the outcome of a release label print and warns the operator when the print failed
        /// after release was already committed.
        /// </summary>
        private static void RegistrarResultadoImpresionRelease(LabelPrinter.PrintOperationResult result, string workOrder, string numeroParte)
        {
            // A null result counts as a failure, the same as an unsuccessful one.
            if (result != null && result.Success)
            {
                // The SNP is logged only when positive; otherwise null is passed.
                SystemEventLogService.Info(
                    "OLS_CIERRE",
                    nameof(WorkS),
                    "PRINT_RELEASE_OK",
                    "Impresión Jaldavan completada después del commit de release.",
                    workOrder,
                    numeroParte,
                    Program.snp > 0 ? (int?)Program.snp : null,
                    Program.operationSerial);
            }
            else
            {
                // A null result gets -1, so a new log entry is always created for it.
                long correlationId = result == null ? -1 : result.LogId;
                string stage = result == null ? "SIN_RESULTADO" : result.Stage;
                string error = result == null ? "La impresión no devolvió resultado." : result.Error;

                // A failure that already has a positive log id, such as the printer check in
                // Imprimir_ClickLabelSNPRELEASE, is not logged a second time.
                if (correlationId <= 0)
                {
                    // The event name ends with the failing stage, such as
                    // PRINT_RELEASE_PENDING_CHECK_PRINTER, and the new id is shown to the
                    // operator.
                    correlationId = SystemEventLogService.Error(
                        "OLS_CIERRE",
                        nameof(WorkS),
                        "PRINT_RELEASE_PENDING_" + stage,
                        "Release confirmado; impresión Jaldavan pendiente. " + error,
                        null,
                        workOrder,
                        numeroParte,
                        Program.snp > 0 ? (int?)Program.snp : null,
                        Program.operationSerial);
                }

                // Tells the operator not to rescan the final piece and gives the log number for
                // the reprint request.
                MostrarMensajeTemporal(
                    "⚠️ Release confirmado, pero la etiqueta no se imprimió. No reescanee la pieza final. Solicite reimpresión en Ingeniería. Log #" + correlationId,
                    9);
            }
        }

        /// <summary>
        /// Success means only that a lot was found; DocEntry and operation number can still be 0 in
        /// a successful result.
        /// </summary>
        public static (int NextDocEntry, string LoteWO, int NumeroOperacion, bool Exito) GetDocEntryAndLote(string workOrder)
        {
            int nextDocEntry = 0;
            string loteWO = "";
            int numeroOperacion = 0;
            bool exito = false;
            // Up to three tries, with a 300 ms pause between failed tries and none after the last.
            int maxIntentos = 3;
            int intento = 0;

            Console.WriteLine("docentryandlote ANTES DE hana conecction:");
            // Uses the shared connection from OpenConnection, not a new one, and closes it through
            // the manager at the end.
            OdbcConnection hanaConnection = HanaConnectionManager.OpenConnection();

            // Without an open connection no query runs, and the lot is returned as the marker
            // SIN_CONEXION.
            if (hanaConnection == null || hanaConnection.State != System.Data.ConnectionState.Open)
            {
                MostrarMensajeTemporal("❌ No se pudo establecer conexión con SAP HANA.",2);
                return (0, "SIN_CONEXION", 0, false);
            }

            while (intento < maxIntentos && !exito)
            {
                try
                {
                    // The three values come from one round trip on HANA's DUMMY table.
                    // NextDocEntry is MAX + 1, so an empty table gives 1, and the operation number
                    // is TOP 1 with no ORDER BY.
                    string query = @"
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

                    using (OdbcCommand command = new OdbcCommand(query, hanaConnection))
                    {
                        // ODBC parameters are positional, so these two bind the lot subquery and
                        // then the operation subquery, both to the work order.
                        command.Parameters.AddWithValue("?", workOrder);
                        command.Parameters.AddWithValue("?", workOrder);

                        using (OdbcDataReader reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                if (!reader.IsDBNull(0))
                                {
                                    nextDocEntry = reader.GetInt32(0);
                                }
                                else
                                {
                                    // A warning is shown on every try that misses a value, so
                                    // retries can show the same message more than once.
                                    MostrarMensajeTemporal("⚠ No se pudo obtener NextDocEntry.", 2);
                                    nextDocEntry = 0;
                                }

                                if (!reader.IsDBNull(1))
                                {
                                    loteWO = reader.GetString(1);
                                }
                                else
                                {
                                    MostrarMensajeTemporal("⚠ No se encontró Lote WO para esta WorkOrder.", 2);
                                    loteWO = "";
                                }

                                if (!reader.IsDBNull(2))
                                {
                                    numeroOperacion = reader.GetInt32(2);
                                }
                                else
                                {
                                    MostrarMensajeTemporal("⚠ No se encontró número de operación en SAP.", 2);
                                    numeroOperacion = 0;
                                }

                                // Only a non-blank lot ends the retry loop; a missing DocEntry or
                                // operation number alone does not trigger a retry.
                                exito = !string.IsNullOrWhiteSpace(loteWO);
                            }
                            else
                            {
                                MostrarMensajeTemporal("⚠ La consulta no devolvió información.", 2);
                                exito = false;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Exceptions are swallowed and counted as a failed try, so the loop continues
                    // and the connection is still closed afterwards.
                    MostrarMensajeTemporal($"⚠ Error en intento {intento + 1} al consultar SAP HANA.", 2);
                    exito = false;
                }

                intento++;

                if (!exito && intento < maxIntentos)
                {
                    // espera corta antes de reintentar
                    System.Threading.Thread.Sleep(300);
                }
            }

            // Reached after every try, whether it succeeded or failed.
            HanaConnectionManager.CloseConnection();

            return (nextDocEntry, loteWO, numeroOperacion, exito);
        }

        /// <summary>
        /// Turns a database value into a positive integer, returning fallback for null, DBNull,
        /// unparseable text or a result that is 0 or less.
        /// </summary>
        private static int ToPositiveInt(object value, int fallback = 0)
        {
            if (value == null || value == DBNull.Value) return fallback;
            // The invariant culture is tried first, then the current culture. NumberStyles.Any
            // also accepts thousands separators, so "1,200" gives 1200.
            if (!double.TryParse(value.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double parsed)
                && !double.TryParse(value.ToString(), out parsed))
                return fallback;
            // Math.Round rounds halves to even: 3.6 gives 4, 2.5 gives 2 and 0.4 gives 0, which
            // returns fallback. Values beyond the Int32 range make Convert.ToInt32 throw.
            int result = Convert.ToInt32(Math.Round(parsed));
            return result > 0 ? result : fallback;
        }

    }
}
