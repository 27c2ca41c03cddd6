/*
 * Prints and reprints work-order shipping labels and looks up SAP data for production releases,
 * using SAP HANA through ODBC and a MySQL database through Conexion. The reprint path reads the
 * last batch stored for a work order, prints it again under the next reprint serial and logs the
 * reprint. The release-label path reads the newest serial and QR code for the work order from
 * report_realease, parses the order's ship date and prints a customer release label.
 * GetDocEntryAndLote reads the next DocEntry, the batch and the operation number in one HANA round
 * trip, with retries. ObtenerDatosPorNumeroParte lists open sales-order releases for a part and
 * picks the first one that still has box capacity and enough stock in the picking bin.
 */
using System;
using System.Data;
using System.Data.Odbc;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Media;
using System.Reflection.Emit;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using LiveCharts;
using LiveCharts.Wpf;
using MySql.Data.MySqlClient;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using Sharp7;
using BelreVex.Classes_Modelo_labels;
using static QRCoder.PayloadGenerator;
using static System.Windows.Forms.VisualStyles.VisualStyleElement.TrackBar;

namespace BelreVex.Consulta_Altas.SAP
{
    public partial class WorkS
    {
        // ════════════════════════════════════════════════════════════════
        //  MODO SIN BACKFLUSH — REIMPRESION
        // ════════════════════════════════════════════════════════════════

        /// <summary>
        /// Reimprime la etiqueta de la WO activa usando el serial siguiente.
        /// Solo funciona cuando SIN_BACKFLUSH está activo.
        /// No toca SAP, no modifica CalculationQty, no mueve inventario.
        /// </summary>
        public static bool ReimprimirUltimaEtiquetaOlsSinBackflush(
            DataTable dtWorkOrder,
            string supervisor,
            out string error)
        {
            error = null;

            // Guard first: without the no-backflush mode the method returns false before it reads
            // any row or checks the printer.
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

            // Only the first row is read, and each field falls back across alternative column
            // names, so tables from different queries can be passed in. A missing column yields an
            // empty string, or "PCS" for the unit of measure.
            DataRow row = dtWorkOrder.Rows[0];
            string wo = row.Table.Columns.Contains("Work Order")
                ? (row["Work Order"] ?? "").ToString()
                : "";
            string numberPart = row.Table.Columns.Contains("Número Parte")
                ? (row["Número Parte"] ?? "").ToString()
                : (row.Table.Columns.Contains("ItemCode") ? (row["ItemCode"] ?? "").ToString() : "");
            string description = row.Table.Columns.Contains("Descripción")
                ? (row["Descripción"] ?? "").ToString()
                : (row.Table.Columns.Contains("Dscription") ? (row["Dscription"] ?? "").ToString() : "");
            string uom = row.Table.Columns.Contains("UoM")
                ? row["UoM"].ToString()
                : (row.Table.Columns.Contains("UM")
                    ? row["UM"].ToString()
                    : (row.Table.Columns.Contains("InvntryUom") ? row["InvntryUom"].ToString() : "PCS"));

            // The work order is the only field that is required; a blank part number is later
            // replaced by the one stored with the last batch.
            if (string.IsNullOrWhiteSpace(wo))
            {
                error = "No se encontro la Work Order activa para reimprimir.";
                return false;
            }

            // The reprint is built from the last batch logged for this work order, so a work order
            // that never printed a label cannot be reprinted.
            OlsReprintBatch last = OlsReprintService.GetLastBatch(wo);
            if (last == null)
            {
                error = "No hay una etiqueta registrada para reimprimir en esta Work Order.";
                return false;
            }

            string printer = "PRINTERWO";
            if (!LabelPrinter.CheckPrinter(printer))
            {
                error = "La impresora " + printer + " no esta lista o no esta disponible.";
                return false;
            }

            // The printer is checked before a serial is derived or anything is logged, so a busy
            // printer leaves no trace in the reprint log.
            string reprintSerial = OlsReprintService.NextReprintSerial(last.ReprintSerial);
            // Values on the label prefer the stored batch over current program state. With
            // last.Snp = 0, last.OkQty = 0 and Program.snp = 24, both tagSnp and qtyBox become
            // "24". If Program.snp is also 0, tagSnp is "0" and qtyBox falls back to "1".
            string tagSnp = last.Snp > 0 ? last.Snp.ToString() : Program.snp.ToString();
            string qtyBox = last.OkQty > 0 ? last.OkQty.ToString() : (!string.IsNullOrWhiteSpace(tagSnp) && tagSnp != "0" ? tagSnp : "1");
            // The printed-by name is the trimmed supervisor if one was given, otherwise the
            // logged-in Program.nombre, and only when both are blank the name stored with the last
            // batch.
            string whoPrinted = string.IsNullOrWhiteSpace(supervisor)
                ? (string.IsNullOrWhiteSpace(Program.nombre) ? last.PrintedBy : Program.nombre)
                : supervisor.Trim();

            // The serial on the label is the formatted batch joined to the new reprint serial by a
            // hyphen. The lot printed prefers the stored label batch, then Program.lote, then that
            // formatted batch.
            string batchFormated = OlsReprintService.FormatBatchForPrint(last.Batch);
            string serialCode = batchFormated + "-" + reprintSerial;
            string lotEtiqueta = !string.IsNullOrWhiteSpace(last.LabelBatch)
                ? last.LabelBatch
                : (!string.IsNullOrWhiteSpace(Program.lote) ? Program.lote : batchFormated);

            // The final argument carries the serial with a SERIAL_OVERRIDE: prefix, so this label
            // uses the reprint serial built above.
            LabelPrinter.PrintDynamicLabel(
                printer,
                wo,
                description,
                string.IsNullOrWhiteSpace(numberPart) ? last.NumberPart : numberPart,
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                whoPrinted,
                lotEtiqueta,
                tagSnp,
                qtyBox,
                uom,
               "SERIAL_OVERRIDE:" + serialCode);

            // The log insert runs after the label is sent. If the insert fails, the label is
            // already printed, the method returns false, and the error text comes from
            // InsertReprintLog.
            if (!OlsReprintService.InsertReprintLog(
                    last.WorkOrder,
                    last.Batch,
                    reprintSerial,
                    whoPrinted,
                    "Reimpresion autorizada",
                    printer,
                    out error))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Prints a customer release label for the first work-order row, using the newest serial
        /// and QR code recorded for that work order. When re is 1, it also writes a reprint record.
        /// printerOverride replaces the default "PRINTERWO" and snpOverride replaces Program.snp.
        /// </summary>
        public static void Imprimir_ClickLabelSNPRELEASE(
            DataTable dtWorkOrder,
            string userOperation,
            string loteWO,
            int re = 0,
            string printerOverride = null,
            int? snpOverride = null)
        {
            string printer = string.IsNullOrWhiteSpace(printerOverride) ? "PRINTERWO" : printerOverride;

            if (dtWorkOrder == null || dtWorkOrder.Rows.Count == 0)
            {
                Console.WriteLine("❌ No hay datos en dtWorkOrder para imprimir la etiqueta.");
                return;
            }

            // These columns are read by name with no fallback, so a table without "Work Order",
            // "Número Parte", "Descripción", "CardCode", "SHIPDATE", "U_OPTM_RAN", "U_PO" or
            // "U_PO_Line" throws here.
            string workOrder = dtWorkOrder.Rows[0]["Work Order"].ToString();
            string numberPart = dtWorkOrder.Rows[0]["Número Parte"].ToString();
            string description = dtWorkOrder.Rows[0]["Descripción"].ToString();
            string cardCode = dtWorkOrder.Rows[0]["CardCode"].ToString().Trim();
            string snp = snpOverride.HasValue ? snpOverride.Value.ToString() : Program.snp.ToString();
            Console.WriteLine("IMPRIMREALEASE");

            string serial = "";
            string qr = "";

            // 1) Leer serial y qr_code de la tabla Report_Relase
            using (var con = Conexion.ObtenerConexion())
            {
                con.Open();

                // Takes the single newest record by id and then by box. If the work order has no
                // record, serial and qr stay empty and the label is still printed with blank
                // values.
                string queryRelease = @"SELECT serial_number, qr_code FROM report_realease WHERE work_order = @work_order ORDER BY id DESC, box DESC LIMIT 1";

                using (var cmd = new MySqlCommand(queryRelease, con))
                {
                    cmd.Parameters.AddWithValue("@work_order", workOrder);

                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            serial = reader.IsDBNull(0) ? "" : reader.GetString(0);
                            qr = reader.IsDBNull(1) ? "" : reader.GetString(1);
                        }
                    }
                }
                con.Close();
            }

            //esto es para el ran y la fecha de embarque
            string shipDateStr = dtWorkOrder.Rows[0]["SHIPDATE"].ToString();
            // The RAN, PO and PO line come straight from the row and go to the label unchanged.
            string operationPers = dtWorkOrder.Rows[0]["U_OPTM_RAN"].ToString();
            string u_po = dtWorkOrder.Rows[0]["U_PO"].ToString();
            string res = dtWorkOrder.Rows[0]["U_PO_Line"].ToString();
            // Normaliza espacios y mayúsculas
            string tmp = shipDateStr.ToString().Trim().ToLower();
            // The text is lowercased first, so the Spanish "a. m." and "p. m." markers can be
            // matched in one form and replaced by AM or PM before the exact formats are tried.
            tmp = tmp.Replace("a. m.", "AM").Replace("p. m.", "PM");
            string[] fmts = { "dd/MM/yyyy hh:mm:ss tt", "dd/MM/yyyy hh:mm tt", "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy" };
            var ci = new CultureInfo("es-MX");

            DateTime dt2;
            // Exact formats are tried first, then a general es-MX parse. If both fail, a
            // FormatException leaves the method, and this happens before the printer check, so
            // nothing is printed.
            if (!DateTime.TryParseExact(tmp, fmts, ci, DateTimeStyles.None, out dt2))
                if (!DateTime.TryParse(tmp, ci, DateTimeStyles.None, out dt2))
                  throw new FormatException("No pude interpretar SHIPDATE: '" + tmp + "'");

            // The ship date goes to the label as yyyyMMdd, with no separators.
            string formattedDate = dt2.ToString("yyyyMMdd");

           

            // 2) Imprimir etiqueta pasando el serial y el QR
            if (LabelPrinter.CheckPrinter(printer))
            {
                // The same snp string fills two positions of the label. The two trailing zeros and
                // the other arguments are passed through as shown.
                LabelPrinter.PrintLabelCutomerRealese(
                  printer,
                  workOrder,
                  description,
                  numberPart,
                  DateTime.Now.ToString(),
                  userOperation,
                  loteWO,
                  snp,
                  snp,
                 operationPers,
            u_po,
            res,
            serial,//BTCHNUM
            qr, formattedDate,
            cardCode,0,0
             );
                //hacer el insert a tabla eimpreisones
                if (re == 1)
                {
                    DateTime ahora = DateTime.Now;
                    
                   // The reprint record takes the date and time as separate strings, plus the
                   // station and the supervisor payroll number from Program. It is written only
                   // after the label was sent to a ready printer.
                   var entrada =  Reprint.InsertReimpresion(
                                 numberPart,
                                 operationPers,
                                 serial,
                                 ahora.ToString("yyyy-MM-dd"),                 // fecha: YYYY-MM-DD
                                 ahora.ToString("HH:mm:ss"),                   // hora:  HH:mm:ss
                                 Program.estacion,                                      // estacion
                                 Program.nominasup   // nomina  
                    );
                }




            }
            else
            {
                MostrarMensajeTemporal("❌ La impresora no está lista o no está disponible.", 2);
            }
        }
        /// <summary>
        /// Reads, in one HANA query, the next free DocEntry of OPTM_SFES_MO (MAX + 1, so 0 rows
        /// give 1), the batch number of the work order and its first operation number. Exito is
        /// true only when a non-blank batch was found; a zero DocEntry or a zero operation number
        /// does not count as a failure. With no connection, it returns (0, "SIN_CONEXION", 0,
        /// false).
        /// </summary>
        public static (int DocEntry, string Lote, int NumeroOperacion, bool Exito) GetDocEntryAndLote(string workOrder)
        {
            int docEntry = 0;
            string lote = "";
            int numeroOperacion = 0;
            bool exito = false;

            // At most three attempts share the one connection opened below. The loop stops early
            // as soon as a batch is found.
            const int maxIntentos = 3;
            int intento = 0;
            Console.WriteLine("docentryandlote ANTES DE hana conecction:");

            var connection = HanaConnectionManager.OpenConnection();
            if (connection == null || connection.State != ConnectionState.Open)
            {
                MostrarMensajeTemporal("❌ No se pudo establecer conexión con SAP HANA.", 2);
                return (0, "SIN_CONEXION", 0, false);
            }

            // -------- WHILE REAL (reintentos) --------
            while (intento < maxIntentos && !exito)
            {
                try
                {
                    // Both positional ? markers take the work order, bound in order below. The
                    // batch subquery and the operation subquery each keep a single row, so the
                    // query always returns one row from DUMMY.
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

                    using (OdbcCommand cmd = new OdbcCommand(query, connection))
                    {
                        // ODBC binds parameters by position, not by name, so these two additions
                        // must stay in the same order as the ? markers in the query.
                        cmd.Parameters.AddWithValue("?", workOrder);
                        cmd.Parameters.AddWithValue("?", workOrder);

                        using (OdbcDataReader dr = cmd.ExecuteReader())
                        {
                            if (dr.Read())
                            {
                                // DocEntry
                                if (!dr.IsDBNull(0))
                                {
                                    // Each missing column shows its own warning and leaves 0 or an
                                    // empty string, so a single attempt can show up to three
                                    // messages.
                                    docEntry = dr.GetInt32(0);
                                }
                                else
                                {
                                    MostrarMensajeTemporal("⚠ No se pudo obtener NextDocEntry.", 2);
                                    docEntry = 0;
                                }

                                // LoteWO
                                if (!dr.IsDBNull(1))
                                {
                                    lote = dr.GetString(1);
                                }
                                else
                                {
                                    MostrarMensajeTemporal("⚠ No se encontró Lote WO para esta WorkOrder.", 2);
                                    lote = "";
                                }

                                // NumeroOperacion
                                if (!dr.IsDBNull(2))
                                {
                                    numeroOperacion = dr.GetInt32(2);
                                }
                                else
                                {
                                    MostrarMensajeTemporal("⚠ No se encontró número de operación en SAP.", 2);
                                    numeroOperacion = 0;
                                }

                                // Only the batch decides success; this decides whether the loop
                                // tries again.
                                exito = !string.IsNullOrWhiteSpace(lote);
                            }
                            else
                            {
                                MostrarMensajeTemporal("⚠ La consulta no devolvió información.", 2);
                                exito = false;
                            }
                        }
                    }
                }
                catch
                {
                    // Any exception from the query is swallowed here, and the attempt simply
                    // counts as failed.
                    MostrarMensajeTemporal($"⚠ Error en intento {intento + 1} al consultar SAP HANA.", 2);
                    exito = false;
                }
                intento++;

                // The 300 ms pause is taken only between failed attempts, never after the last
                // one. A full failure therefore costs about 600 ms of waiting on top of the
                // queries.
                if (!exito && intento < maxIntentos)
                {
                    Thread.Sleep(300); // pequeño delay para estabilidad
                }
            }
            // Closing goes through the manager rather than a using block, and it runs whether or
            // not a batch was found.
            HanaConnectionManager.CloseConnection();


            return (docEntry, lote, numeroOperacion, exito);
        }
        /// <summary>
        /// Turns a database value into a positive int, returning fallback for null, DBNull, text
        /// that cannot be parsed, and results of zero or less. Examples: "12.6" gives 13, "-3"
        /// gives fallback, "abc" gives fallback.
        /// </summary>
        private static int ToPositiveInt(object value, int fallback = 0)
        {
            if (value == null || value == DBNull.Value)
                return fallback;

            // Invariant culture is tried first, so "12.5" parses everywhere. The second TryParse
            // uses the current culture and catches values such as "12,5" on a comma-decimal
            // system.
            if (!double.TryParse(value.ToString(),
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out double parsed)
                && !double.TryParse(value.ToString(), out parsed))
            {
                return fallback;
            }

            // Math.Round uses banker's rounding, so 2.5 becomes 2 and 3.5 becomes 4. A value
            // beyond the int range makes Convert.ToInt32 throw.
            int rounded = Convert.ToInt32(Math.Round(parsed));
            return rounded > 0 ? rounded : fallback;
        }

        /// <summary>
        /// Returns a one-row table with the first open release of the part, ordered by ship date,
        /// PO and PO line, that has a usable SNP, box capacity left and enough stock in the picking
        /// bin. An empty part returns an empty table, and no matching rows also returns the empty
        /// result. A failed connection, no qualifying release, or an exception returns null.
        /// mostrarDiagnostico only controls the on-screen messages.
        /// </summary>
        public static DataTable ObtenerDatosPorNumeroParte(string numberPart, int snp, int plan = 0, string cliente = "", bool mostrarDiagnostico = true)
        {
            if (string.IsNullOrWhiteSpace(numberPart))
            {
                MostrarMensajeTemporal("⚠️ Número de parte vacío. No se puede consultar SAP sin una pieza válida.", 2);
                Console.WriteLine("[WARN] ObtenerDatosPorNumeroParte cancelado: numberPart vacío.");
                return new DataTable();
            }

            try
            {
                // An snp of zero or less counts as "not given", so the SNP stored in SAP is used
                // later.
                int snpSeleccionado = snp > 0 ? snp : 0;
                Console.WriteLine("OBTENERDATOSPORnumeroparte chida ANTES DE hana conecction:");

                using (OdbcConnection connection = HanaConnectionManager.OpenConnection())
                {
                    if (connection == null || connection.State != ConnectionState.Open)
                    {
                        MostrarMensajeTemporal("❌ No se pudo establecer la conexión con SAP HANA al obtener datos por número de parte", 2);
                        return null;
                    }
                    Console.WriteLine("NUMBER PARTE CODIGOPALLE " + numberPart);

                    // Only open lines with a ship date of today or later are returned, at most 100
                    // and sorted by ship date. The column aliases here are the names that the rest
                    // of the method and the callers read.
                    string queryResultAllDataForWo = @"
  WITH cte AS (
    SELECT 
      R1.""U_PO""                    AS ""PO"",
      R1.""U_PO_Line""               AS ""PO_Line"",
      R1.""ItemCode""                AS ""Número Parte"",
      R1.""LineNum""                AS ""Line Num"",
      T4.""ItemName""                AS ""Descripcion"",
      T4.""FrgnName""                AS ""Número Parte Foraneo"",
      R1.""Quantity""                AS ""QuantityRealese"",
      COALESCE(T4.""U_MINIPACK"", 0)         AS ""SNP"",
      COALESCE(T4.""U_SNP_ALTERNATIVE"", 0)  AS ""SNP ALTER"",
      COALESCE(T4.""U_OPTM_PCSBYPALLET"", 0) AS ""UnidPorPallet"",
      COALESCE(R1.""U_OPTM_RAN"", '')        AS ""RAN"",
      T2.""CardCode""                AS ""CardCode"",
      T2.""DocNum""                  AS ""DocNum"",
      R1.""U_OPTM_SHIPDATE""         AS ""SHIPDATE""
    FROM ""RDR1"" R1
    INNER JOIN ""ORDR"" T2 ON R1.""DocEntry"" = T2.""DocEntry""
    INNER JOIN ""OITM"" T4 ON R1.""ItemCode"" = T4.""ItemCode""
    WHERE R1.""ItemCode"" = ?
      AND T2.""Series"" = 9
      AND R1.""LineStatus"" = 'O'
      AND R1.""U_OPTM_SHIPDATE"" IS NOT NULL
      AND R1.""U_OPTM_SHIPDATE"" >= CURRENT_DATE
  )
  SELECT *
  FROM (
    SELECT 
      cte.""PO"", cte.""PO_Line"", cte.""Line Num"", cte.""Número Parte"", cte.""Descripcion"", cte.""Número Parte Foraneo"",
      cte.""QuantityRealese"", cte.""SNP"", cte.""SNP ALTER"", cte.""UnidPorPallet"",
      cte.""RAN"", cte.""CardCode"", cte.""DocNum"",
      TO_VARCHAR(cte.""SHIPDATE"") AS ""SHIPDATE"",
      ROW_NUMBER() OVER (ORDER BY cte.""SHIPDATE"", cte.""PO"", cte.""PO_Line"") AS rn
    FROM cte
  ) X
  WHERE X.rn <= 100
  ORDER BY X.""SHIPDATE"", X.""PO"", X.""PO_Line"";
  ";

                    DataTable dtResultQuery = new DataTable();

                    using (OdbcCommand cmd =
                           new OdbcCommand(queryResultAllDataForWo, connection))
                    {
                        cmd.Parameters.AddWithValue("?", numberPart);

                        using (OdbcDataAdapter adapter = new OdbcDataAdapter(cmd))
                        {
                            adapter.Fill(dtResultQuery);
                        }
                    }

                    // No open release at all returns the empty table rather than null, so callers
                    // can tell "no releases" apart from "none usable".
                    if (dtResultQuery.Rows.Count == 0)
                    {
                        if (mostrarDiagnostico)
                            MostrarMensajeTemporal("⚠️ No se encontraron releases abiertos para esa pieza.", 2);

                        return dtResultQuery;
                    }

                    bool hayOK = false;          // hubo release con capacidad
                    bool hayInvalido = false;    // hubo release con SNP vacío o inválido
                    bool hayStockNulo = false;   // hubo release con material suficiente en el BIN

                    // The picking bin AbsEntry depends only on whether Program.sapbasededatos is
                    // 1. The same value is shown in the BIN column and used in the stock query.
                    int barcodeBinAbs = Program.sapbasededatos == 1 ? 5036 : 242;
                    Console.WriteLine("ALMACEN BIN " + barcodeBinAbs.ToString());

                    // One MySQL connection is opened for all rows. The HANA connection stays open
                    // as well, because the bin stock query reuses it inside the loop.
                    using (MySqlConnection con = Conexion.ObtenerConexion())
                    {
                        con.Open();

                        // The diagnostic columns are added only if missing. They stay on the full
                        // table so that MostrarReleasesTemporalEstilo can show why each row was
                        // rejected.
                        if (!dtResultQuery.Columns.Contains("Progreso"))
                            dtResultQuery.Columns.Add("Progreso", typeof(string));
                        if (!dtResultQuery.Columns.Contains("Estado"))
                            dtResultQuery.Columns.Add("Estado", typeof(string));
                        if (!dtResultQuery.Columns.Contains("Detalle"))
                            dtResultQuery.Columns.Add("Detalle", typeof(string));

                        // ←  NUEVAS columnas
                        if (!dtResultQuery.Columns.Contains("Cajas Release"))
                            dtResultQuery.Columns.Add("Cajas Release", typeof(int));
                        if (!dtResultQuery.Columns.Contains("Cajas Capturadas"))
                            dtResultQuery.Columns.Add("Cajas Capturadas", typeof(int));
                        if (!dtResultQuery.Columns.Contains("Cajas Restantes"))
                            dtResultQuery.Columns.Add("Cajas Restantes", typeof(int));
                        if (!dtResultQuery.Columns.Contains("Stock BIN"))
                            dtResultQuery.Columns.Add("Stock BIN", typeof(decimal));
                        if (!dtResultQuery.Columns.Contains("BIN"))
                            dtResultQuery.Columns.Add("BIN", typeof(int));
                        foreach (DataRow dataRow in dtResultQuery.Rows)
                        {
                            string ranDocNum = dataRow["RAN"]?.ToString().Trim();
                            // A row with an empty RAN is skipped before any diagnostic column is
                            // set, so in the shown list it keeps blank state, progress and box
                            // counts.
                            if (string.IsNullOrEmpty(ranDocNum) && cliente != "PRILAVEL")
                            {
                                Console.WriteLine("SIN RAN ");
                                continue; // ignora y pasa al siguiente
                            }
                            int lastSeq = 0;
                            // For PRILAVEL the RAN is built from DocNum and Line Num, so a row
                            // with an empty RAN still reaches this point only for that customer;
                            // every other customer's row without a RAN was skipped above.
                            string itemCode = dataRow["Número Parte"]?.ToString().Trim();
                            // Convert.ToInt32 rounds a fractional quantity, and a DBNull quantity
                            // throws. The outer catch then returns null.
                            int quantityOrder = Convert.ToInt32(dataRow["QuantityRealese"]);
                            int unidPorPallet = Convert.ToInt32(dtResultQuery.Rows[0]["UnidPorPallet"]);
                            int docNum = Convert.ToInt32(dataRow["DocNum"]);


                            string lineNum = Convert.ToString(dataRow["Line Num"]);

                            // The customer match is trimmed and case-insensitive here, while the
                            // RAN check above compares cliente exactly.
                            bool isPrilavel = string.Equals(cliente?.Trim(), "PRILAVEL", StringComparison.OrdinalIgnoreCase);
                            if (isPrilavel)
                            {
                                ranDocNum = $"{docNum}-{lineNum}".Trim();
                            Console.WriteLine("RAN " + ranDocNum);
                            }
                            // 2) Contar cuántas veces ya se ha empaquetado este RAN
                            if (!isPrilavel)
                            {
                                // The boxes already captured are taken from the last three
                                // characters of the newest Traspaleos serial for the RAN. For
                                // example, a serial ending in "007" gives 7. A non-numeric ending
                                // makes Convert.ToInt32 throw, and the outer catch returns null.
                                string query1 = @"
        SELECT RIGHT(serial_number, 3) AS seq
        FROM Traspaleos
        WHERE ran = @ran
        ORDER BY id DESC
        LIMIT 1;";

                                using (var cmd1 = new MySqlCommand(query1, con))
                                {
                                    cmd1.Parameters.AddWithValue("@ran", ranDocNum);
                                    object result1 = cmd1.ExecuteScalar();

                                    lastSeq = (result1 == null || result1 == DBNull.Value)
                                        ? 0
                                        : Convert.ToInt32(result1);
                                }
                            }
                            else
                            {
                                // 👉 CLIENTE PRILAVEL
                                string query1 = @"
        SELECT COUNT(*)
FROM Traspaleos
WHERE ran = @ran
  AND (MASTER IS NULL OR MASTER = '');";

                                // For PRILAVEL, the captured count is the number of Traspaleos
                                // rows for the DocNum-LineNum key that have no MASTER value, not a
                                // serial suffix.
                                using (var cmd1 = new MySqlCommand(query1, con))
                                {
                                    cmd1.Parameters.AddWithValue("@ran", ranDocNum);

                                    object result1 = cmd1.ExecuteScalar();
                                    lastSeq = (result1 == null || result1 == DBNull.Value)
                                        ? 0
                                        : Convert.ToInt32(result1);
                                        Console.WriteLine("ultima secuencia "+ lastSeq.ToString());
                                }
                            }

                            // Units per pallet are read only to work out boxes per location below.
                            // The box count of the release comes from the order quantity.
                            int unitsPerPallet = ToPositiveInt(dataRow["UnidPorPallet"], 0);


                            // The SNP is chosen in this order: the alternative SNP from SAP, then
                            // the snp argument if it is positive, then the standard SNP from SAP.
                            int snpAlternativo = ToPositiveInt(dataRow["SNP ALTER"], 0);
                            if (snpAlternativo <= 0)
                                snpAlternativo = snpSeleccionado > 0
                                    ? snpSeleccionado
                                    : ToPositiveInt(dataRow["SNP"], 0);



                            // A release without a usable SNP is marked and skipped. Its box
                            // columns stay empty because they are filled only after this check.
                            if (snpAlternativo <= 0)
                            {
                                // Hubo al menos un release candidato del parte, pero su SNP era inválido.
                                hayInvalido = true;
                                dataRow["Estado"] = "SNP invalido";
                                dataRow["Detalle"] = "SNP vacio, 0 o invalido en SAP/configuracion.";

                                Console.WriteLine($"SNP/SNP ALTER invalidos para NP={itemCode}, RAN={ranDocNum ?? "(sin RAN)"}. SNP recibido={snpSeleccionado}, SNP SAP={dataRow["SNP"]}, SNP ALTER SAP={dataRow["SNP ALTER"]}");
                                continue;
                            }

                            // Integer division drops partial boxes. 1000 units per pallet with an
                            // SNP of 48 gives 20 boxes per location.
                            int numCajasPorLocacion = unitsPerPallet > 0
                                ? unitsPerPallet / snpAlternativo
                                : 0;

                            // Boxes in the release are the order quantity divided by the SNP,
                            // rounded down. For example, 1200 with an SNP of 50 gives 24. With 10
                            // boxes captured, the row shows Progreso "10/24" and Cajas Restantes
                            // 14.
                            int numCajas = snpAlternativo > 0
                                ? quantityOrder / snpAlternativo
                                : 0;

                            // Remaining boxes never go negative. When more were captured than the
                            // release allows, the result is 0.
                            int cajasRestantes = numCajas > 0
                                ? Math.Max(0, numCajas - lastSeq)
                                : 0;

                            if (numCajas > 0)
                                dataRow["Progreso"] = $"{lastSeq}/{numCajas}";
                            else
                                dataRow["Progreso"] = "";

                            dataRow["Cajas Release"] = numCajas;
                            dataRow["Cajas Capturadas"] = lastSeq;
                            dataRow["Cajas Restantes"] = cajasRestantes;
                            dataRow["BIN"] = barcodeBinAbs;

                            // A release is full only when it has at least one box and the captured
                            // count reaches it. A release whose quantity is smaller than one SNP
                            // has 0 boxes, so it is never marked full here.
                            if (numCajas > 0 && lastSeq >= numCajas)
                            {
                                dataRow["Estado"] = "Release lleno";
                                dataRow["Detalle"] = $"Capturado {lastSeq}/{numCajas}.";
                                Console.WriteLine($"Release lleno: NP={itemCode} RAN={ranDocNum} Capturados={lastSeq}/{numCajas}");
                                continue;
                            }

                            // De aquí en adelante, este release sí es candidato porque todavía tiene capacidad.
                            hayOK = true;

                            Console.WriteLine(
                            $"CANTIDAD REQUERIDA DE REALESE {quantityOrder} DOC NUM  {docNum} snp" +
                            $" {snpAlternativo} UNID POR PALLET{unitsPerPallet}Cajas por release " + 
                        numCajas + "CANTIDAD ACTUAL " +lastSeq);
                            // A quantity of zero or less is skipped after hayOK was already set,
                            // so such a row counts as having capacity but never reaches the stock
                            // check.
                            if (quantityOrder <= 0)
                            {
                                Console.WriteLine($"del ran {ranDocNum} doble check {snpAlternativo}SNP/UnidPorPallet inválidos, se omite este release.");
                                continue;
                            }

                            // ✅ NUEVA VALIDACIÓN OBLIGATORIA: TIENE QUE HABER MATERIAL EN EL BIN DE PICKING
                            string qQtyBin = @"
SELECT COALESCE(SUM(""OnHandQty""), 0)
FROM ""OBBQ""
WHERE ""ItemCode"" = ?
  AND ""BinAbs"" = ?;";

                            // The bin stock is the sum of OnHandQty in OBBQ for the item and the
                            // picking bin, read over the still-open HANA connection. No rows give
                            // 0.
                            decimal onHandQty = 0;
                            using (OdbcCommand cmdQ = new OdbcCommand(qQtyBin, connection))
                            {
                                cmdQ.Parameters.AddWithValue("?", itemCode);
                                cmdQ.Parameters.AddWithValue("?", barcodeBinAbs);
                                object result = cmdQ.ExecuteScalar();
                                if (result != null && result != DBNull.Value)
                                    onHandQty = Convert.ToDecimal(result, CultureInfo.InvariantCulture);
                            }

                            // The stock is compared with the full release quantity, not with the
                            // boxes still remaining, so a partly captured release still needs its
                            // whole quantity in the bin.
                            bool halarDisponible = onHandQty >= quantityOrder;
                            dataRow["Stock BIN"] = onHandQty;

                            // Si no hay stock suficiente en el bin de picking, mostramos el diagnóstico y saltamos.
                            if (!halarDisponible)
                            {
                                dataRow["Estado"] = "Sin material en BIN";
                                dataRow["Detalle"] = $"BIN AbsEntry={barcodeBinAbs}: disponible {onHandQty:#,0.###}, requerido {quantityOrder:#,0.###}.";
                                Console.WriteLine($"Sin stock suficiente en bin, se omite este release. NP={itemCode} BIN={barcodeBinAbs} Disponible={onHandQty} Requerido={quantityOrder}");
                                continue;
                            }
                            hayStockNulo = true;
                            dataRow["Estado"] = "Disponible";
                            dataRow["Detalle"] = $"BIN AbsEntry={barcodeBinAbs}: disponible {onHandQty:#,0.###}, requerido {quantityOrder:#,0.###}.";


                            // Clone copies only the columns, including the added ones. ImportRow
                            // then copies the chosen row with its state, so the caller gets
                            // exactly one row.
                            DataTable dtResult = dtResultQuery.Clone();
                            dtResult.ImportRow(dataRow);

                            Console.WriteLine($"Seleccionado: Parte={dataRow["Número Parte"]}, Desc={dataRow["Descripcion"]}, Parte Foraneo={dataRow["Número Parte Foraneo"]} Release={dataRow["QuantityRealese"]}, RAN={ranDocNum}, SNP={dataRow["SNP"]}, Pallet={dataRow["UnidPorPallet"]}, ShipDate={dataRow["SHIPDATE"]}");

                            // Returning here stops the loop at the first usable release, so
                            // releases with later ship dates are never checked once one qualifies.
                            return dtResult;
                        }
                    } // ← FIN using MySqlConnection

                    // SOLO mostramos un mensaje breve por siel caso:
                    string motivo;
                    // The message is chosen in this order: no row with capacity, then any row with
                    // an invalid SNP, then no row with enough stock. The last branch is reached
                    // only when a row was marked available.
                    if (!hayOK)
                    {
                        motivo = "⚠️ No hay releases disponibles: todos están llenos.";
                    }
                    else if (hayInvalido)
                    {
                        motivo = "⚠️ No hay releases utilizables: el SNP está vacío, en 0 o inválido en SAP/configuración.";
                    }
                    else if (!hayStockNulo)
                    {
                        motivo = $"⚠️ Releases encontrados, pero no hay material suficiente en el BIN de surtido (AbsEntry={barcodeBinAbs}) para liberar esta pieza. Revise inventario/ubicación del material en SAP.";
                    }
                    else
                    {
                        motivo = "⚠️ No hay releases disponibles: ya llenos o sin stock suficiente.";
                    }



                    // With diagnostics on, the whole annotated table is shown for 20 seconds, so
                    // the operator can see the state and detail of each release.
                    if (mostrarDiagnostico)
                    {
                        MostrarReleasesTemporalEstilo(dtResultQuery, numberPart, motivo, 20);
                        MostrarMensajeTemporal(motivo, 2);
                    }


                    // Null here means releases exist but none is usable, unlike the empty table
                    // returned when the part has no open releases.
                    return null;
                }
            }

            catch (Exception ex)
            {
                // Any failure in either database, or in a conversion, ends up here. The message is
                // shown only when diagnostics are on, but it is always written to the console.
                if (mostrarDiagnostico)
                    MostrarMensajeTemporal("❌ Error inesperado al obtener datos por número de parte: " + ex.Message, 2);

                Console.WriteLine("❌ Error inesperado al obtener datos por número de parte: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Public entry point that lets other forms show a release table in the same timed view
        /// used by the part-number lookup.
        /// </summary>
        public static void MostrarReleasesDisponibles(DataTable dt, string titulo, string motivo, int segundos = 20)
        {
            MostrarReleasesTemporalEstilo(dt, titulo, motivo, segundos);
        }
        /// <summary>
        /// Returns every open release of the part, up to 100, with no capacity or SNP filtering. It
        /// never returns null: a blank part, a failed connection or an error all give an empty
        /// table.
        /// </summary>
        public static DataTable ObtenerReleasesAbiertosPorNumeroParte(string numberPart)
        {
            DataTable dtResultQuery = new DataTable();

            if (string.IsNullOrWhiteSpace(numberPart))
                return dtResultQuery;

            try
            {
                using (OdbcConnection connection = HanaConnectionManager.OpenConnection())
                {
                    if (connection == null || connection.State != ConnectionState.Open)
                        return dtResultQuery;

                    // This is the same query as in ObtenerDatosPorNumeroParte, so both methods
                    // expose the same column names to their callers.
                    string queryResultAllDataForWo = @"
WITH cte AS (
    SELECT
      R1.""U_PO""                    AS ""PO"",
      R1.""U_PO_Line""               AS ""PO_Line"",
      R1.""ItemCode""                AS ""Número Parte"",
      R1.""LineNum""                 AS ""Line Num"",
      T4.""ItemName""                AS ""Descripcion"",
      T4.""FrgnName""                AS ""Número Parte Foraneo"",
      R1.""Quantity""                AS ""QuantityRealese"",
      COALESCE(T4.""U_MINIPACK"", 0)         AS ""SNP"",
      COALESCE(T4.""U_SNP_ALTERNATIVE"", 0)  AS ""SNP ALTER"",
      COALESCE(T4.""U_OPTM_PCSBYPALLET"", 0) AS ""UnidPorPallet"",
      COALESCE(R1.""U_OPTM_RAN"", '')        AS ""RAN"",
      T2.""CardCode""                AS ""CardCode"",
      T2.""DocNum""                  AS ""DocNum"",
      R1.""U_OPTM_SHIPDATE""         AS ""SHIPDATE""
    FROM ""RDR1"" R1
    INNER JOIN ""ORDR"" T2 ON R1.""DocEntry"" = T2.""DocEntry""
    INNER JOIN ""OITM"" T4 ON R1.""ItemCode"" = T4.""ItemCode""
    WHERE R1.""ItemCode"" = ?
      AND T2.""Series"" = 9
      AND R1.""LineStatus"" = 'O'
      AND R1.""U_OPTM_SHIPDATE"" IS NOT NULL
      AND R1.""U_OPTM_SHIPDATE"" >= CURRENT_DATE
)
SELECT *
FROM (
    SELECT
      cte.""PO"", cte.""PO_Line"", cte.""Line Num"", cte.""Número Parte"", cte.""Descripcion"", cte.""Número Parte Foraneo"",
      cte.""QuantityRealese"", cte.""SNP"", cte.""SNP ALTER"", cte.""UnidPorPallet"",
      cte.""RAN"", cte.""CardCode"", cte.""DocNum"",
      TO_VARCHAR(cte.""SHIPDATE"") AS ""SHIPDATE"",
      ROW_NUMBER() OVER (ORDER BY cte.""SHIPDATE"", cte.""PO"", cte.""PO_Line"") AS rn
    FROM cte
) X
WHERE X.rn <= 100
ORDER BY X.""SHIPDATE"", X.""PO"", X.""PO_Line"";";

                    using (OdbcCommand cmd = new OdbcCommand(queryResultAllDataForWo, connection))
                    {
                        // The part number is trimmed here, unlike in ObtenerDatosPorNumeroParte,
                        // so leading or trailing spaces still match the item code.
                        cmd.Parameters.AddWithValue("?", numberPart.Trim());

                        using (OdbcDataAdapter adapter = new OdbcDataAdapter(cmd))
                        {
                            adapter.Fill(dtResultQuery);
                        }
                    }
                    // This runs inside the using block because it is handed the open HANA
                    // connection; after the block ends, that connection is disposed.
                    CompletarStockBinReleases(connection, dtResultQuery);
                }
            }
            catch (Exception ex)
            {
                // Errors are only written to the console. The table returned may be empty, or
                // already filled if the failure happened after the query.
                Console.WriteLine("Error consultando releases abiertos para " + numberPart + ": " + ex.Message);
            }

            return dtResultQuery;
        }



    }
}
