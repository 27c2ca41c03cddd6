/*
 * Reports finished boxes of a work order to SAP and then records and prints their release.
 * ObtenerDatosPorWorkOrderNativaSap first checks that a native work order is normal and has an
 * active BOM variant in HANA. It then returns the order's component lines with bin stock and a
 * per-line shortfall, which CheckMaterialsAvailability and EsMaterialValidable read. SendData
 * reports a box in one of three ways: it replays a saved pending release, calls the Ixnedor
 * backflush API when NEWBACKFLUSH mode is on, or inserts directly into HANA through
 * GetDocEntryAndLote and insertHannaData. After the SAP step, when Program.olsdos is 1 the first
 * overload saves a pending-release marker, writes the per-piece release, clears the marker and
 * prints a release label; otherwise a plain SNP label is printed. Static state such as
 * Program.lote, Program.operationSerial and UltimoComponentCount carries values between these
 * steps.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using BelreVex.Properties;
using static System.Net.Mime.MediaTypeNames;
using BelreVex;

namespace BelreVex.Consulta_Altas.SAP
{
    public partial class WorkS
    {
        /// <summary>
        /// Returns null on every failure (unresolvable work order, no connection, blocked work
        /// order or variant, exception) and one row per WOR1 line on success. snp is the quantity
        /// the shortfall is computed against; plan only replaces it when olsdos is 1 and no box 1
        /// has been released yet.
        /// </summary>
        private static DataTable ObtenerDatosPorWorkOrderNativaSap(string workOrder, int snp, int plan = 0)
        {
            try
            {
                // The text work order is mapped to its OWOR DocNum; zero or a negative value means
                // it could not be resolved.
                int nativeDocNum = GetNativeDocNumFromWorkOrder(workOrder);
                if (nativeDocNum <= 0)
                {
                    MostrarMensajeTemporal("❌ Work Order nativa inválida para NEWBACKFLUSH: " + workOrder, 2);
                    return null;
                }

                int plannedExplosion = snp;
                // Example: olsdos is 1, there is no box-1 row, plan is 500 and snp is 50, so the
                // explosion uses 500; with plan 0 it falls back to 50. Once box 1 exists, snp is
                // used.
                if (Program.olsdos == 1 && !ExisteBox1(workOrder))
                {
                    plannedExplosion = plan > 0 ? plan : snp;
                }

                // This is the shared manager connection, so every early return below closes it
                // explicitly before returning null, and so does the success path after the fill.
                var conn = HanaConnectionManager.OpenConnection();
                if (conn == null || conn.State != ConnectionState.Open)
                {
                    MostrarMensajeTemporal("❌ No se pudo establecer la conexión con SAP HANA.", 2);
                    return null;
                }

                // [BOM-VARIANT] Si la WO existe pero su variante ya no existe / está inactiva -> bloquear.
                // Es el caso de BOM BORRADO o variante eliminada.
                using (var vcmdChk = new System.Data.Odbc.OdbcCommand(@"SELECT COUNT(*) FROM ""OWOR""
                      WHERE ""DocNum"" = ? AND ""U_BOM_VERCODE"" = 1", conn))
                {
                    // The count is zero both when the DocNum does not exist and when U_BOM_VERCODE
                    // holds any value other than 1, so either case blocks production.
                    vcmdChk.Parameters.AddWithValue("?", nativeDocNum);
                    int woNormal = Convert.ToInt32(vcmdChk.ExecuteScalar());
                    if (woNormal == 0)
                    {
                        HanaConnectionManager.CloseConnection();
                        MostrarMensajeTemporal("❌ La Work Order no es Normal/OK (U_BOM_VERCODE debe ser 1).\nWO: " + workOrder, 7);
                        return null;
                    }
                }
                // Second gate: an ACTIVO header must exist in @IT_BOM_VERSIONS for the work
                // order's item, warehouse and variant, with a missing variant treated as 'A'.
                using (var vcmdChk = new System.Data.Odbc.OdbcCommand(@"SELECT COUNT(*) FROM ""@IT_BOM_VERSIONS"" H
                      INNER JOIN ""OWOR"" W ON W.""DocNum"" = ?
                      WHERE H.""U_NumberPart"" = W.""ItemCode""
                        AND H.""U_Variant"" = COALESCE(W.""U_BOM_VARIANT"", 'A')
                        AND H.""U_Warehouse"" = W.""Warehouse""
                        AND H.""U_Status"" = 'ACTIVO'", conn))
                {
                    vcmdChk.Parameters.AddWithValue("?", nativeDocNum);
                    int varianteActiva = Convert.ToInt32(vcmdChk.ExecuteScalar());
                    if (varianteActiva == 0)
                    {
                        HanaConnectionManager.CloseConnection();
                        MostrarMensajeTemporal("❌ La VARIANTE de BOM de esta Work Order no está configurada.\nWO: " + workOrder + "\n\nEl BOM/variante fue borrado o no existe para esta parte/WIP. No se puede producir.\nÁrea correspondiente: Control de Producción.", 7);
                        return null;
                    }
                }

                // VariantBins collapses every version of a part, variant and warehouse into one
                // bin per component through MAX, so the join cannot multiply rows by version.
                // MatUndBOM is the line quantity per finished unit, or the raw line quantity when
                // the work order's planned quantity is 0. DifCantd is bin stock minus that
                // per-unit quantity times the explosion, for inventory items only. Example: the WO
                // plans 100 and the line plans 200, giving 2 per unit; times 50 that is 100, and
                // 80 in the bin gives -20.
                string query = @"
                    WITH VariantBins AS (
                        SELECT
                            H.""U_NumberPart"" AS ""ParentPart"",
                            H.""U_Variant"" AS ""Variant"",
                            H.""U_Warehouse"" AS ""Warehouse"",
                            BL.""U_NumberPart"" AS ""ComponentPart"",
                            MAX(COALESCE(BL.""U_BinLocation"", '')) AS ""U_BinLocation""
                        FROM ""@IT_BOM_VERSIONS"" H
                        INNER JOIN ""@IT_BOM_VER_LINES"" BL
                            ON BL.""U_VerCode"" = TO_VARCHAR(H.""Code"")
                        GROUP BY
                            H.""U_NumberPart"",
                            H.""U_Variant"",
                            H.""U_Warehouse"",
                            BL.""U_NumberPart""
                    )
                    SELECT
                        'WO' || TO_VARCHAR(W.""DocNum"") AS ""WO"",
                        L.""ItemCode"" AS ""Componente"",
                        COALESCE(I.""ItemName"", L.""ItemName"", L.""ItemCode"") AS ""Descripcion"",
                        CASE WHEN COALESCE(I.""InvntItem"", 'N') = 'Y' THEN 'MATERIAL' ELSE 'RECURSO' END AS ""TipoLinea"",
                        CASE WHEN COALESCE(I.""InvntItem"", 'N') = 'Y' THEN 'SI' ELSE 'NO' END AS ""EsMaterial"",
                        L.""PlannedQty"" AS ""CantPln"",
                        COALESCE(L.""IssuedQty"", 0) AS ""CantAct"",
                        L.""PlannedQty"" - COALESCE(L.""IssuedQty"", 0) AS ""CantBal"",
                        COALESCE(L.""wareHouse"", W.""Warehouse"") AS ""Almacen"",
                        COALESCE(BL.""U_BinLocation"", '') AS ""Ubicacion"",
                        COALESCE(I.""InvntryUom"", '') AS ""MatUnd"",
                        CASE WHEN COALESCE(W.""PlannedQty"", 0) = 0 THEN L.""PlannedQty"" ELSE L.""PlannedQty"" / W.""PlannedQty"" END AS ""MatUndBOM"",
                        COALESCE(STB.""BinQty"", 0) AS ""CantDisAlm"",
                        CASE
                          WHEN COALESCE(I.""InvntItem"", 'N') = 'Y' THEN
                            COALESCE(STB.""BinQty"", 0) - (
                              CASE WHEN COALESCE(W.""PlannedQty"", 0) = 0 THEN L.""PlannedQty"" ELSE L.""PlannedQty"" / W.""PlannedQty"" END * ?
                            )
                          ELSE 0
                        END AS ""DifCantd""
                    FROM ""OWOR"" W
                    INNER JOIN ""WOR1"" L ON L.""DocEntry"" = W.""DocEntry""
                    LEFT JOIN ""OITM"" I ON I.""ItemCode"" = L.""ItemCode""
                    -- Bin del BOM resuelto por variante, sin amarrar la WO a una version especifica.
                    LEFT JOIN VariantBins BL
                           ON BL.""ParentPart"" = W.""ItemCode""
                          AND BL.""Variant"" = COALESCE(W.""U_BOM_VARIANT"", 'A')
                          AND BL.""Warehouse"" = W.""Warehouse""
                          AND BL.""ComponentPart"" = L.""ItemCode""
                    -- Stock POR BIN: OBBQ (stock x bin) + OBIN (BinCode) casado contra el bin del BOM
                    LEFT JOIN (
                        SELECT BQ.""ItemCode"", BN.""BinCode"", SUM(BQ.""OnHandQty"") AS ""BinQty""
                        FROM ""OBBQ"" BQ
                        INNER JOIN ""OBIN"" BN ON BN.""AbsEntry"" = BQ.""BinAbs""
                        GROUP BY BQ.""ItemCode"", BN.""BinCode""
                    ) STB
                        ON STB.""ItemCode"" = L.""ItemCode""
                       AND UPPER(TRIM(STB.""BinCode"")) = UPPER(TRIM(BL.""U_BinLocation""))
                    WHERE W.""DocNum"" = ?";

                // Lines with no matching bin keep an empty Ubicacion and 0 bin stock, so a
                // material line without a bin always shows its full requirement as a shortfall.
                var opdt = new DataTable();
                using (var cmdOP = new System.Data.Odbc.OdbcCommand(query, conn))
                {
                    // ODBC binds by position, so the explosion quantity must be added first and
                    // the DocNum second, matching the order of the two ? marks in the query.
                    cmdOP.Parameters.AddWithValue("?", plannedExplosion);
                    cmdOP.Parameters.AddWithValue("?", nativeDocNum);

                    using (var adapter = new System.Data.Odbc.OdbcDataAdapter(cmdOP))
                    {
                        adapter.Fill(opdt);
                    }
                }

                HanaConnectionManager.CloseConnection();
                // Counts only lines that EsMaterialValidable accepts (EsMaterial is 'SI').
                // SendData later reads this static count to size the backflush progress display.
                UltimoComponentCount = opdt.AsEnumerable().Count(r => EsMaterialValidable(r));

                return opdt;
            }
            catch (Exception ex)
            {
                // The exception is only logged to the console and no message is shown. Callers
                // receive the same null as for the validation failures.
                Console.WriteLine("❌ Error en ObtenerDatosPorWorkOrderNativaSap: " + ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// True when report_realease already holds a row for this work order with box 1. The caller
        /// uses this to decide whether the plan quantity still overrides snp.
        /// </summary>
        private static bool ExisteBox1(string workOrder)
        {
            using (MySql.Data.MySqlClient.MySqlConnection conexion = Conexion.ObtenerConexion())
            {
                conexion.Open();
                string query = @"SELECT COUNT(*) 
                         FROM report_realease 
                         WHERE work_order = @workOrder AND box = 1";

                using (MySql.Data.MySqlClient.MySqlCommand cmd = new MySql.Data.MySqlClient.MySqlCommand(query, conexion))
                {
                    cmd.Parameters.AddWithValue("@workOrder", workOrder);

                    int count = Convert.ToInt32(cmd.ExecuteScalar());
                    return count > 0;
                }
            }
        }

        /// <summary>
        /// Finds whether the serial ran has been released under any work order other than
        /// currentWo. Rows are grouped by work order and part, and the group with the latest update
        /// wins. Returns null for blank input or when no other use exists.
        /// </summary>
        public static RanUsoEnOtraWo ObtenerUsoRanEnOtraWo(string ran, string currentWo)
        {
            if (string.IsNullOrWhiteSpace(ran) || string.IsNullOrWhiteSpace(currentWo))
                return null;

            using (MySql.Data.MySqlClient.MySqlConnection conexion = Conexion.ObtenerConexion())
            {
                conexion.Open();
                // piezas_liberadas counts rows and cajas_liberadas counts distinct boxes. snp
                // takes the largest recorded value, or 0. The last update is formatted as text,
                // with 'N/D' when no time is stored.
                const string query = @"
SELECT work_order,
       number_part,
       COUNT(*) AS piezas_liberadas,
       COUNT(DISTINCT box) AS cajas_liberadas,
       COALESCE(MAX(snp), 0) AS snp,
       COALESCE(DATE_FORMAT(MAX(updated), '%Y-%m-%d %H:%i:%s'), 'N/D') AS ultima_actualizacion
  FROM report_realease
 WHERE sn = @ran
   AND work_order <> @wo
 GROUP BY work_order, number_part
 ORDER BY MAX(updated) DESC
 LIMIT 1;";

                using (MySql.Data.MySqlClient.MySqlCommand cmd = new MySql.Data.MySqlClient.MySqlCommand(query, conexion))
                {
                    cmd.Parameters.AddWithValue("@ran", ran);
                    cmd.Parameters.AddWithValue("@wo", currentWo);

                    using (MySql.Data.MySqlClient.MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        // LIMIT 1 gives at most one row, and no row means the RAN has no use
                        // outside this work order.
                        if (!reader.Read())
                            return null;

                        return new RanUsoEnOtraWo
                        {
                            WorkOrder = reader["work_order"].ToString(),
                            NumeroParte = reader["number_part"].ToString(),
                            PiezasLiberadas = Convert.ToInt32(reader["piezas_liberadas"]),
                            CajasLiberadas = Convert.ToInt32(reader["cajas_liberadas"]),
                            Snp = Convert.ToInt32(reader["snp"]),
                            UltimaActualizacion = reader["ultima_actualizacion"].ToString()
                        };
                    }
                }
            }
        }

        /// <summary>
        /// A RAN counts as valid only when it has no release under another work order. Blank input
        /// also counts as valid, because the lookup returns null for it.
        /// </summary>
        public static bool IsRanValidForWo(string ran, string currentWo)
        {
            return ObtenerUsoRanEnOtraWo(ran, currentWo) == null;
        }

        /// <summary>
        /// Returns 0 for a null row, a missing column, DBNull, or text that parses in neither
        /// culture. The invariant culture is tried first, so '1.5' reads as 1.5 whatever the
        /// machine's culture. The current culture is only the fallback.
        /// </summary>
        private static double TryReadDouble(DataRow row, string columnName)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(columnName) || row[columnName] == DBNull.Value)
                return 0;

            return double.TryParse(row[columnName].ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double invariantValue)
                || double.TryParse(row[columnName].ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out invariantValue)
                ? invariantValue
                : 0;
        }

        /// <summary>
        /// Returns true when no validable material line has a negative DifCantd, so an empty table
        /// also returns true. It stops at the first short line. Non-material lines and lines whose
        /// DifCantd is DBNull or unparsable never block.
        /// </summary>
        public static bool CheckMaterialsAvailability(DataTable dtDetalle)
        {
            bool alguno = false;
            Console.WriteLine("[DEBUG]  CHECK MATERIAL AVALIBITYLI");
            foreach (DataRow row in dtDetalle.Rows)
            {
                if (!EsMaterialValidable(row))
                {
                    Console.WriteLine("[DEBUG] Linea no inventariable, no bloquea stock: " + ObtenerValorTexto(row, "Componente"));
                    continue;
                }

                // DifCantd is parsed with the current culture and default number styles. A
                // negative value, such as -20, means the bin holds less than the explosion needs.
                if (row["DifCantd"] != DBNull.Value && double.TryParse(row["DifCantd"].ToString(), out double dif))
                {
                    if (dif < 0)
                    {
                        string parte = ObtenerValorTexto(row, "Componente");
                        string bin = row.Table.Columns.Contains("Ubicacion") ? ObtenerValorTexto(row, "Ubicacion") : "";
                        Console.WriteLine($"[DEBUG] Falta material {parte} en BIN '{bin}': DifCantd={dif}");
                        alguno = true;
                        break;
                    }
                }
            }

            return !alguno;
        }

        /// <summary>
        /// EsMaterial decides when that column exists ('SI', in any case). Otherwise TipoLinea must
        /// be 'MATERIAL'. With a null row, or with neither column present, the line is counted as
        /// material.
        /// </summary>
        public static bool EsMaterialValidable(DataRow row)
        {
            if (row == null || row.Table == null)
                return true;

            if (row.Table.Columns.Contains("EsMaterial"))
                return string.Equals(ObtenerValorTexto(row, "EsMaterial"), "SI", StringComparison.OrdinalIgnoreCase);

            if (row.Table.Columns.Contains("TipoLinea"))
                return string.Equals(ObtenerValorTexto(row, "TipoLinea"), "MATERIAL", StringComparison.OrdinalIgnoreCase);

            return true;
        }

        /// <summary>
        /// Never returns null: a null row, a missing column or DBNull gives an empty string, and
        /// any other value is trimmed.
        /// </summary>
        public static string ObtenerValorTexto(DataRow row, string columnName)
        {
            return row == null || row.Table == null || !row.Table.Columns.Contains(columnName) || row[columnName] == DBNull.Value
                ? string.Empty
                : row[columnName].ToString().Trim();
        }

        /// <summary>
        /// Wraps the Ixnedor backflush call so callers get only true or false. An
        /// InvalidOperationException is treated as a configuration problem and shown for 7 seconds.
        /// An IxnedorApiException is treated as a rejection and shown for 8. Any other exception
        /// shows a generic message, with the details only in the console.
        /// </summary>
        private static bool ReportIxnedorBackflush(int docNum, int quantity)
        {
            try
            {
                BelreVex.ConexionIxnedor.IxnedorApiClient.ReportBackflush(docNum, quantity);
                Console.WriteLine($"[NEWBACKFLUSH] Backflush OK para WO DocNum {docNum}");
                return true;
            }
            catch (InvalidOperationException configEx)
            {
                Console.WriteLine("❌ Config NEWBACKFLUSH: " + configEx.Message);
                MostrarMensajeTemporal("❌ " + configEx.Message, 7);
                return false;
            }
            catch (ConexionIxnedor.IxnedorApiException apiEx)
            {
                Console.WriteLine("❌ IXNEDOR rechazó el backflush: " + apiEx.Message);
                MostrarMensajeTemporal("❌ " + apiEx.Message, 8);
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine("❌ Error NEWBACKFLUSH: " + ex.ToString());
                MostrarMensajeTemporal("❌ Error inesperado al hacer backflush IXNEDOR.", 7);
                return false;
            }
        }

        /// <summary>
        /// The lot name is the part number cut to at most eight characters, then '-', then the
        /// DocNum. Longer parts keep their first and last four characters: 'ABCD123456WXYZ' with
        /// 1234 gives 'ABCDWXYZ-1234', while 'AB12' gives 'AB12-1234'. A blank part or non-positive
        /// DocNum throws, and the callers' catch blocks turn that into a false result.
        /// </summary>
        private static string BuildNewBackflushBatchName(string itemCode, int docNum)
        {
            string item = (itemCode ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(item))
                throw new InvalidOperationException("No se puede construir el lote NEWBACKFLUSH porque falta el numero de parte.");
            if (docNum <= 0)
                throw new InvalidOperationException("No se puede construir el lote NEWBACKFLUSH porque falta el DocNum nativo.");

            // A part of exactly eight characters is kept whole, so the first-four-last-four form
            // only applies from nine characters up.
            string itemPart = item.Length <= 8
                ? item
                : item.Substring(0, 4) + item.Substring(item.Length - 4, 4);
            return itemPart + "-" + docNum.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Sets Program.operationSerial and Program.lote for label printing from the DocNum's
        /// movement log. The serial comes from the first log entry. The lot is the batch of that
        /// serial's 'receipt' movement when one exists, else the built name. When the log is empty
        /// or the first serial is blank, it returns false and leaves the Program fields untouched,
        /// though the out lote is still the built name.
        /// </summary>
        private static bool ActualizarContextoEtiquetaNewBackflush(int docNum, string workOrder, string numeroParte, out string lote, List<MovementLogEntry> movLog = null)
        {
            // Built first, so a blank part or DocNum throws before the log is read.
            lote = BuildNewBackflushBatchName(numeroParte, docNum);

            // Only a null list triggers the lookup. An empty list passed in is not queried again
            // and leads straight to false.
            movLog = movLog ?? ObtenerSerialYLotesDesdeMovLog(docNum);
            if (movLog == null || movLog.Count == 0)
                return false;

            string operationSerial = movLog.First().OperationSerial;
            if (string.IsNullOrWhiteSpace(operationSerial))
                return false;

            // The comparison ignores case, so 'Receipt' or 'RECEIPT' entries also supply the lot.
            var receipt = movLog.FirstOrDefault(m =>
                string.Equals(m.OperationSerial, operationSerial, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(m.MovType, "receipt", StringComparison.OrdinalIgnoreCase));

            if (receipt != null && !string.IsNullOrWhiteSpace(receipt.BatchNumber))
                lote = receipt.BatchNumber.Trim();

            Program.operationSerial = operationSerial.Trim();
            Program.lote = lote;
            Console.WriteLine($"[NEWBACKFLUSH] Contexto etiqueta actualizado: Serial={Program.operationSerial}, Lote={lote}, WO={workOrder}");
            return true;
        }

        /// <summary>
        /// Reports one box for the work order in the first row of dtWorkOrder, using Program.snp as
        /// the quantity, and prints its label. Returns false when the caller should rescan to
        /// retry. Returns true once SAP holds the box, even if the label context could not be
        /// found.
        /// </summary>
        public static bool SendData(DataTable dtWorkOrder, List<Registro> registros = null, int bo = 0)
        {
            try
            {
                if (dtWorkOrder == null || dtWorkOrder.Rows.Count == 0)
                {
                    MostrarMensajeTemporal("❌ No se encontraron datos en dtWorkOrder.", 2);
                    return false;
                }

                // OBTENEMOS DATOS LA DATA
                string itemCode = dtWorkOrder.Rows[0]["Work Order"].ToString();
                // itemCode above holds the text of the 'Work Order' column. Together with the part
                // number it keys the pending-release records below.
                string numparte = dtWorkOrder.Rows[0]["Número Parte"].ToString();
                string snp_check = "";
                snp_check = Program.snp.ToString();

                // Recovery path: a pending record means an earlier run reached SAP but did not
                // save its release. SAP is not contacted again; only the release insert and the
                // label are redone.
                var pendingOlsRelease = Program.olsdos == 1
                    ? ConsultaReporte.ObtenerOlsReleasePendiente(itemCode, numparte)
                    : null;
                if (pendingOlsRelease != null)
                {
                    // The row's DocNum is used when it is positive, else it is resolved from the
                    // work order text. Here it only feeds the fallback lot name.
                    int pendingDocNum = GetDataRowInt(dtWorkOrder.Rows[0], "DocNum");
                    if (pendingDocNum <= 0)
                        pendingDocNum = GetNativeDocNumFromWorkOrder(itemCode);
                    string pendingBatch = BuildNewBackflushBatchName(numparte, pendingDocNum);
                    Program.lote = string.IsNullOrWhiteSpace(pendingOlsRelease.LoteSap)
                        ? pendingBatch
                        : pendingOlsRelease.LoteSap.Trim();
                    // Falls back to the work order text when no serial was stored with the pending
                    // record.
                    Program.operationSerial = string.IsNullOrWhiteSpace(pendingOlsRelease.OperationSerial)
                        ? itemCode
                        : pendingOlsRelease.OperationSerial;

                    // Passes 0 where the other paths pass a document number. If the insert fails,
                    // the pending record stays, so the next rescan retries this same path.
                    bool pendingReleaseOk = InsertByPieceReportRealese(dtWorkOrder, 0, registros);
                    if (!pendingReleaseOk)
                    {
                        MostrarMensajeTemporal("❌ SAP ya estaba OK; falta guardar Release. Reescanee la pieza final para reintentar.", 7);
                        return false;
                    }

                    // The record is cleared only after the release is saved. Printing comes after
                    // that, so a print failure is recorded but does not restore the pending
                    // record.
                    ConsultaReporte.BorrarOlsReleasePendiente(itemCode, numparte);
                    var pendingRelease = Imprimir_ClickLabelSNPRELEASE(dtWorkOrder, Program.nombre, Program.lote);
                    RegistrarResultadoImpresionRelease(pendingRelease, itemCode, numparte);
                    return true;
                }

                // NEWBACKFLUSH: reporta la producción con backflush IXNEDOR.
                if (Program.ModoNewBackflushActivo())
                {
                    // Same DocNum resolution as above, but here a missing DocNum stops the report
                    // because the backflush needs it.
                    int nativeDocNum = GetDataRowInt(dtWorkOrder.Rows[0], "DocNum");
                    if (nativeDocNum <= 0)
                        nativeDocNum = GetNativeDocNumFromWorkOrder(itemCode);
                    if (nativeDocNum <= 0)
                    {
                        MostrarMensajeTemporal("❌ No se encontró DocNum nativo para NEWBACKFLUSH.", 7);
                        return false;
                    }

                    // The progress display is sized by UltimoComponentCount from the last
                    // component query, or 3 when that count is 0.
                    MostrarLoadingBackflush("Reportando producción a SAP...", UltimoComponentCount > 0 ? UltimoComponentCount : 3);
                    bool backOk = false;
                    List<MovementLogEntry> movLogSerial = new List<MovementLogEntry>();
                    try
                    {
                        // The backflush and the movement-log read run on a worker thread while the
                        // UI thread pumps messages every 30 ms. The log is read only when the
                        // backflush succeeded.
                        var newBackTask = Task.Run(() =>
                        {
                            bool result = ReportIxnedorBackflush(nativeDocNum, Program.snp);
                            var entries = result ? ObtenerSerialYLotesDesdeMovLog(nativeDocNum) : new List<MovementLogEntry>();
                            return Tuple.Create(result, entries);
                        });
                        while (!newBackTask.IsCompleted)
                        {
                            System.Windows.Forms.Application.DoEvents();
                            System.Threading.Thread.Sleep(30);
                        }
                        backOk = newBackTask.Result.Item1;
                        movLogSerial = newBackTask.Result.Item2;
                    }
                    finally
                    {
                        // The display closes even if the task faulted. An exception from the task
                        // surfaces when Result is read and reaches the outer catch.
                        CerrarLoadingBackflush();
                    }

                    if (!backOk)
                        return false;

                    // SAP already holds the box here, so the method returns true and only a
                    // reprint is asked for. A rescan would report it again.
                    if (!ActualizarContextoEtiquetaNewBackflush(nativeDocNum, itemCode, numparte, out string newLote, movLogSerial))
                    {
                        MostrarMensajeTemporal("✅ SAP recibió la caja, pero no se encontró su serial NEWBACKFLUSH. No reproceses la caja; solicita reimpresión.", 8);
                        return true;
                    }
                    string newOperacionSerial = Program.operationSerial;

                    if (Program.olsdos == 1)
                    {
                        // The pending record is saved before the release insert. If the insert
                        // fails, the next scan takes the recovery path above instead of
                        // backflushing again.
                        ConsultaReporte.GuardarOlsReleasePendiente(itemCode, numparte, Program.snp, newLote, newOperacionSerial);
                        bool releaseOk = InsertByPieceReportRealese(dtWorkOrder, nativeDocNum, registros);
                        if (!releaseOk)
                        {
                            MostrarMensajeTemporal("❌ SAP OK, pero falló Release. Reescanee la pieza final para reintentar sin duplicar SAP.", 7);
                            return false;
                        }
                        ConsultaReporte.BorrarOlsReleasePendiente(itemCode, numparte);
                        var release = Imprimir_ClickLabelSNPRELEASE(dtWorkOrder, Program.nombre, newLote);
                        RegistrarResultadoImpresionRelease(release, itemCode, numparte);
                    }
                    else
                    {
                        // bo is passed only to the plain SNP label, never to the release label.
                        Imprimir_ClickLabelSNP(dtWorkOrder, Program.nombre, newLote, bo);
                    }
                    return true;
                }

                // OBTENEMOS DATOS LA DATA
                var (nextDocEntry, loteWO, operacion, success) = GetDocEntryAndLote(itemCode);
                // Direct HANA path: GetDocEntryAndLote supplies the next DocEntry, the work
                // order's lot and an operation number. Program.lote is assigned before success is
                // checked.
                Program.lote = loteWO;
                if (!success)
                {
                    MostrarMensajeTemporal("❌ No se pudo obtener el DocEntry y LoteWO. Reintentando...", 7);
                    return false;
                }
                Console.WriteLine($"NextDocEntry: {nextDocEntry}");
                Console.WriteLine("Lote WO: " + loteWO);
                Console.WriteLine($"Operación: {operacion}");
                Console.WriteLine("Nombre " + Program.nombre);

                // INSERTMOS LA DATA
                bool resultadoInsert = insertHannaData(nextDocEntry, itemCode, numparte, snp_check, loteWO, operacion.ToString());
                // snp_check is Program.snp as text, and the operation number is also passed as
                // text.
                if (!resultadoInsert)
                {
                    MostrarMensajeTemporal("❌ No se pudo insertar el registro en SAP HANA.", 7);
                    return false;
                }
                if(Program.olsdos == 1)
                {
                    // Same ordering as the backflush path. Here the work order text is stored as
                    // the serial, and nextDocEntry is what the release receives.
                    ConsultaReporte.GuardarOlsReleasePendiente(itemCode, numparte, Program.snp, loteWO, itemCode);

                    bool releaseOk = InsertByPieceReportRealese(dtWorkOrder, nextDocEntry, registros);
                    if (!releaseOk)
                    {
                        // The shared connection is closed on this failure too, because the direct
                        // path leaves it to this method.
                        HanaConnectionManager.CloseConnection();
                        MostrarMensajeTemporal("❌ SAP OK, pero falló Release. Reescanee la pieza final para reintentar sin duplicar SAP.", 7);
                        return false;
                    }

                    ConsultaReporte.BorrarOlsReleasePendiente(itemCode, numparte);
                    var releaseResult = Imprimir_ClickLabelSNPRELEASE(dtWorkOrder, Program.nombre, loteWO);
                    RegistrarResultadoImpresionRelease(releaseResult, itemCode, numparte);
                }
                else
                {
                    Imprimir_ClickLabelSNP(dtWorkOrder, Program.nombre, loteWO, bo);
                }


                HanaConnectionManager.CloseConnection();
                return true;
            }
            catch (Exception ex)
            {
                // Only the message is logged here, not the stack trace, and the user sees a
                // generic error.
                Console.WriteLine("⚠️ Error en SendData: " + ex.Message);
                MostrarMensajeTemporal("❌ Error inesperado al procesar los datos.", 7);
                return false;
            }
        }

        /// <summary>
        /// Overload that takes the quantity from snpOverride and sends labels to printerName.
        /// Unlike the first overload, it neither reads nor writes pending-release records, so a
        /// failed release is not recoverable through them. In the direct path it uses its own
        /// connection under _sendDataHanaLock.
        /// </summary>
        public static bool SendData(DataTable dtWorkOrder, List<Registro> registros, int bo, int snpOverride, string printerName)
        {
            try
            {
                if (dtWorkOrder == null || dtWorkOrder.Rows.Count == 0)
                {
                    MostrarMensajeTemporal("❌ No se encontraron datos en dtWorkOrder.", 2);
                    return false;
                }

                string itemCode = dtWorkOrder.Rows[0]["Work Order"].ToString();
                string numparte = dtWorkOrder.Rows[0]["Número Parte"].ToString();
                // snpOverride is the quantity for the HANA insert, the backflush and both label
                // calls; Program.snp is not read here.
                string snp_check = snpOverride.ToString();

                if (Program.ModoNewBackflushActivo())
                {
                    int nativeDocNum = GetDataRowInt(dtWorkOrder.Rows[0], "DocNum");
                    if (nativeDocNum <= 0)
                        nativeDocNum = GetNativeDocNumFromWorkOrder(itemCode);
                    if (nativeDocNum <= 0)
                    {
                        MostrarMensajeTemporal("❌ No se encontró DocNum nativo para NEWBACKFLUSH.", 7);
                        return false;
                    }

                    MostrarLoadingBackflush("Reportando producción a SAP...", UltimoComponentCount > 0 ? UltimoComponentCount : 3);
                    bool backOk = false;
                    try
                    {
                        // Only the backflush runs on the worker thread. Because no list is passed,
                        // ActualizarContextoEtiquetaNewBackflush reads the movement log afterwards
                        // on this thread.
                        var newBackTask = Task.Run(() => ReportIxnedorBackflush(nativeDocNum, snpOverride));
                        while (!newBackTask.IsCompleted)
                        {
                            System.Windows.Forms.Application.DoEvents();
                            System.Threading.Thread.Sleep(30);
                        }
                        backOk = newBackTask.Result;
                    }
                    finally
                    {
                        CerrarLoadingBackflush();
                    }

                    if (!backOk)
                        return false;

                    // Same rule as the first overload: the box is already in SAP, so a missing
                    // serial still returns true.
                    if (!ActualizarContextoEtiquetaNewBackflush(nativeDocNum, itemCode, numparte, out string newLote))
                    {
                        MostrarMensajeTemporal("✅ SAP recibió la caja, pero no se encontró su serial NEWBACKFLUSH para imprimir. No reproceses la caja; solicita reimpresión.", 8);
                        return true;
                    }

                    if (Program.olsdos == 1)
                    {
                        // A failed release returns false with no message and no pending record,
                        // even though SAP already accepted the box.
                        if (!InsertByPieceReportRealese(dtWorkOrder, nativeDocNum, registros))
                            return false;
                        var releaseResult = Imprimir_ClickLabelSNPRELEASE(dtWorkOrder, Program.nombre, newLote, 0, printerName, snpOverride);
                        RegistrarResultadoImpresionRelease(releaseResult, itemCode, numparte);
                    }
                    else
                    {
                        Imprimir_ClickLabelSNP(dtWorkOrder, Program.nombre, newLote, bo, printerName, snpOverride);
                    }
                    return true;
                }

                int nextDocEntry;
                string loteWO;
                int operacion;
                // Within this process the lock serializes the DocEntry lookup and the insert
                // across threads. Each call uses a fresh connection that is disposed in finally,
                // even on the early returns. Release and printing run outside the lock.
                lock (_sendDataHanaLock)
                {
                    var conn = HanaConnectionManager.OpenNewConnection();
                    try
                    {
                        if (conn == null || conn.State != ConnectionState.Open)
                        {
                            MostrarMensajeTemporal("❌ No se pudo establecer conexión con SAP HANA.", 7);
                            return false;
                        }

                        bool success;
                        (nextDocEntry, loteWO, operacion, success) = GetDocEntryAndLote(conn, itemCode);
                        if (!success)
                        {
                            MostrarMensajeTemporal("❌ No se pudo obtener el DocEntry y LoteWO. Reintentando...", 7);
                            return false;
                        }

                        // This overload of the insert also takes the open connection and
                        // Program.nombre.
                        bool resultadoInsert = insertHannaData(conn, nextDocEntry, itemCode, numparte, snp_check, loteWO, operacion.ToString(), Program.nombre);
                        if (!resultadoInsert)
                        {
                            MostrarMensajeTemporal("❌ No se pudo insertar el registro en SAP HANA.", 7);
                            return false;
                        }
                    }
                    finally
                    {
                        conn?.Dispose();
                    }
                }

                // The release receives nextDocEntry from the HANA lookup, and both label calls
                // pass 0 or bo along with printerName and snpOverride.
                if (Program.olsdos == 1)
                {
                    if (!InsertByPieceReportRealese(dtWorkOrder, nextDocEntry, registros))
                        return false;
                    var releaseResult = Imprimir_ClickLabelSNPRELEASE(dtWorkOrder, Program.nombre, loteWO, 0, printerName, snpOverride);
                    RegistrarResultadoImpresionRelease(releaseResult, itemCode, numparte);
                }
                else
                {
                    Imprimir_ClickLabelSNP(dtWorkOrder, Program.nombre, loteWO, bo, printerName, snpOverride);
                }

                return true;
            }
            catch (Exception ex)
            {
                // Logs only the message, tagged 'multi' to tell it apart from the first overload's
                // log line.
                Console.WriteLine("⚠️ Error en SendData multi: " + ex.Message);
                MostrarMensajeTemporal("❌ Error inesperado al procesar los datos.", 7);
                return false;
            }
        }
    }
}
