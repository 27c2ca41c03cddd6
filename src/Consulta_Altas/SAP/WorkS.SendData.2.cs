/*
 * Builds a work order's material detail from SAP HANA over ODBC, checks bin stock for material
 * lines, and reports finished production to SAP. The report goes either through the IXNEDOR
 * backflush client, when Program.ModoNewBackflushActivo() is true, or through a direct HANA insert
 * with insertHannaData. When Program.olsdos is 1, a release row is then written to MySQL
 * report_realease, and a label is printed in every successful case. Static state ties the calls
 * together: UltimoComponentCount is set by the detail query and read by SendData to size the
 * loading dialog, and Program.lote and Program.operationSerial are set before release and
 * printing. When Program.olsdos is 1, a pending OLS release is saved before the release insert and
 * deleted only after that insert succeeds. A later SendData call for the same work order and part
 * can then finish the release without reporting to SAP again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Windows.Forms;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using BelreVex;

namespace BelreVex.Consulta_Altas.SAP
{
    public partial class WorkS
    {
        /// <summary>
        /// Returns one row per WOR1 line of the work order, with planned, issued and balance
        /// quantities, the bin taken from the BOM variant, that bin's stock and DifCantd. It
        /// returns null for an invalid DocNum, a failed connection, a missing BOM variant or any
        /// exception, so callers cannot tell these cases apart.
        /// </summary>
        private static DataTable ObtenerDatosPorWorkOrderNativaSap(string workOrder, int snp, int plan = 0)
        {
            try
            {
                // GetNativeDocNumFromWorkOrder turns the work order text into the OWOR DocNum;
                // zero or a negative value means no usable number was found.
                int nativeDocNum = GetNativeDocNumFromWorkOrder(workOrder);
                if (nativeDocNum <= 0)
                {
                    MostrarMensajeTemporal("❌ Work Order nativa inválida para NEWBACKFLUSH: " + workOrder, 2);
                    return null;
                }

                // cantBoms multiplies the per-unit quantity inside DifCantd. Example: with olsdos
                // 1, no box 1, plan 50 and snp 10, cantBoms is 50; with plan 0 it is 10; with any
                // other olsdos it stays 10. ExisteBox1 is only queried when olsdos is 1, because
                // && short-circuits.
                int cantBoms = snp; // parámetro legacy (cantidad de boms); solo se usa si NO existe Box 1
                if (Program.olsdos == 1 && !ExisteBox1(workOrder))
                    cantBoms = plan > 0 ? plan : snp;

                // Uses the shared connection from HanaConnectionManager, which this method closes
                // itself with CloseConnection after the variant check fails or after the fill.
                OdbcConnection oCon = HanaConnectionManager.OpenConnection();
                if (oCon == null || oCon.State != ConnectionState.Open)
                {
                    MostrarMensajeTemporal("❌ No se pudo establecer la conexión con SAP HANA.", 2);
                    return null;
                }

                // Pre-check: que exista versión de BOM con la variante configurada (bom_variant) en el almacén de la WO
                using (OdbcCommand cmdChk = new OdbcCommand(
                    "SELECT COUNT(*) FROM \"@IT_BOM_VERSIONS\" H\r\n                      INNER JOIN \"OWOR\" W ON W.\"DocNum\" = ?\r\n                      WHERE H.\"U_NumberPart\" = W.\"ItemCode\"\r\n                        AND H.\"U_Variant\" = COALESCE(W.\"U_BOM_VARIANT\", 'A')\r\n                        AND H.\"U_Warehouse\" = W.\"Warehouse\"", oCon))
                {
                    // The single positional parameter is the DocNum. The join matches a BOM
                    // version header on the work order's item code, its variant ('A' when
                    // U_BOM_VARIANT is null) and its warehouse.
                    cmdChk.Parameters.AddWithValue("?", nativeDocNum);
                    // A count of zero means no version header exists for that part, variant and
                    // warehouse, so the order is rejected before the detail query runs.
                    int versCount = Convert.ToInt32(cmdChk.ExecuteScalar());
                    if (versCount == 0)
                    {
                        HanaConnectionManager.CloseConnection();
                        MostrarMensajeTemporal("❌ La VARIANTE de BOM de esta Work Order no está configurada.\nWO: " + workOrder
                            + "\n\nEl BOM/variante fue borrado o no existe para esta parte/WIP. No se puede producir."
                            + "\nÁrea correspondiente: Control de Producción.", 7);
                        return null;
                    }
                }

                // Resuelve el BIN y la VARIANTE de cada componente desde el BOM/WIP de la Work Order.
                // IMPORTANTE: NO se amarra la WO a una versión/code específico porque una etiqueta
                // anterior puede tener el mismo ItemCode/warehouse/variante y producir un @CODE distinto.
                string q = @"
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

                // The detail query works in stages. VariantBins groups version lines by parent,
                // variant, warehouse and component and keeps the MAX bin, so each component joins
                // to one bin even when several versions match. STB sums OnHandQty per item and bin
                // code and is matched with trimmed, upper-cased codes. MatUndBOM is line planned /
                // order planned, or the line planned quantity when the order planned is 0.
                // DifCantd is BinQty minus MatUndBOM times cantBoms for inventory items, and 0
                // otherwise. Example: 200/100 gives 2, times 10 is 20, and a bin with 15 gives -5.
                DataTable dt = new DataTable();
                using (OdbcCommand cmd = new OdbcCommand(q, oCon))
                {
                    // ODBC parameters bind by position. cantBoms fills the ? inside DifCantd and
                    // nativeDocNum fills the WHERE ?, so these two lines must stay in the same
                    // order as the placeholders in the text.
                    cmd.Parameters.AddWithValue("?", cantBoms);
                    cmd.Parameters.AddWithValue("?", nativeDocNum);

                    using (OdbcDataAdapter da = new OdbcDataAdapter(cmd))
                    {
                        da.Fill(dt);
                    }
                }

                HanaConnectionManager.CloseConnection();
                // Se cuentan solo las materias primas reales; los recursos (Mano de Obra / Máquina)
                // no son inventariables, no producen backflush y no pesan en el loading.
                UltimoComponentCount = dt.AsEnumerable().Count(r => EsMaterialValidable(r));
                return dt;
            }
            catch (Exception ex)
            {
                // Only the console gets the exception text; the caller just sees null.
                Console.WriteLine("❌ Error en ObtenerDatosPorWorkOrderNativaSap: " + ex);
                return null;
            }
        }
        /// <summary>
        /// Returns true when report_realease has a row with box = 1 for this work order. It opens
        /// its own MySQL connection, disposed by the using block, and lets exceptions reach the
        /// caller.
        /// </summary>
        private static bool ExisteBox1(string workOrder)
        {   
            using (MySqlConnection conn = Conexion.ObtenerConexion())
            {
                conn.Open();

                string q = @"SELECT COUNT(*) 
                         FROM report_realease 
                         WHERE work_order = @workOrder AND box = 1";

                using (MySqlCommand cmd = new MySqlCommand(q, conn))
                {
                    cmd.Parameters.AddWithValue("@workOrder", workOrder);
                    int cnt = Convert.ToInt32(cmd.ExecuteScalar());
                    return cnt > 0;
                }
            }
        }
        /// <summary>
        /// Returns true when the serial is absent from report_realease under every other work
        /// order. A serial already stored for currentWo, or not stored at all, counts as valid;
        /// ExecuteScalar yields null when no row matches.
        /// </summary>
        public static bool IsRanValidForWo(string ran, string currentWo)
        {
            using (var conn = Conexion.ObtenerConexion())
            {
                conn.Open();
                using (var cmd = new MySqlCommand(@"
        SELECT 1
          FROM report_realease
         WHERE sn           = @ran
           AND work_order   <> @wo
      
         LIMIT 1;
    ", conn))
                {
                    cmd.Parameters.AddWithValue("@ran", ran);
                    cmd.Parameters.AddWithValue("@wo", currentWo);
                    object foundOther = cmd.ExecuteScalar();
                    // si foundOther == null → no existe en otra WO → válido
                    return foundOther == null;
                }
            }
        }
        /// <summary>
        /// Revisa que no haya línea MATERIAL del BOM con stock insuficiente en su BIN.
        /// CRÍTICO: la validación es POR BIN (el BIN configurado en el BOM/WIP), NO stock agregado
        /// de la bodega. DifCantd ya viene cruzado contra OBBQ-por-bin en el query
        /// (CantDisAlm = BinQty del bin indicado), así que basta con leer el signo:
        ///   DifCantd < 0 → no hay suficiente en el bin del BOM → bloqueo por stock por bin.
        /// Ignora recursos (MANO DE OBRA / MAQUINA) que no son materiales inventariables.
        /// </summary>
        public static bool CheckMaterialsAvailability(DataTable dtDetalle)
        {
            bool faltaMaterial = false;
            Console.WriteLine("[DEBUG]  CHECK MATERIAL AVALIBITYLI" );
            // Non-material rows are skipped and the loop stops at the first material with a
            // negative DifCantd. An empty table therefore returns true, and DifCantd of exactly 0
            // passes.
            foreach (DataRow row in dtDetalle.Rows)
            {
                if (!EsMaterialValidable(row))
                {
                    Console.WriteLine("[DEBUG] Linea no inventariable, no bloquea stock: " + ObtenerValorTexto(row, "Componente"));
                    continue;
                }

                double difCantd;
                // A DBNull or unparseable DifCantd is not treated as a shortage; the row simply
                // passes.
                if (row["DifCantd"] != DBNull.Value && double.TryParse(row["DifCantd"].ToString(), out difCantd))
                {
                    if (difCantd < 0)
                    {
                        string comp = ObtenerValorTexto(row, "Componente");
                        // The bin is read only for the console message, and an empty string is
                        // used when the Ubicacion column is missing.
                        string bin = row.Table.Columns.Contains("Ubicacion") ? ObtenerValorTexto(row, "Ubicacion") : "";
                        Console.WriteLine($"[DEBUG] Falta material {comp} en BIN '{bin}': DifCantd={difCantd}");
                        faltaMaterial = true;
                        break;
                    }
                }
            }
            return !faltaMaterial;
        }

        /// <summary>
        /// Decides whether a row is a real material. The EsMaterial column is checked first (true
        /// only for "SI", case-insensitive), then TipoLinea ("MATERIAL"). With neither column, or a
        /// null row or table, it returns true, so unknown table shapes are validated and counted as
        /// materials. Example: EsMaterial "si" gives true, "NO" gives false.
        /// </summary>
        public static bool EsMaterialValidable(DataRow row)
        {
            if (row == null || row.Table == null) return true;
            if (row.Table.Columns.Contains("EsMaterial"))
                return string.Equals(ObtenerValorTexto(row, "EsMaterial"), "SI", StringComparison.OrdinalIgnoreCase);
            if (row.Table.Columns.Contains("TipoLinea"))
                return string.Equals(ObtenerValorTexto(row, "TipoLinea"), "MATERIAL", StringComparison.OrdinalIgnoreCase);
            return true;
        }

        /// <summary>
        /// Returns trimmed text, or an empty string for a null row, a missing column or DBNull, so
        /// callers can compare without null checks.
        /// </summary>
        public static string ObtenerValorTexto(DataRow row, string columnName)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(columnName) || row[columnName] == DBNull.Value)
                return string.Empty;
            return row[columnName].ToString().Trim();
        }

        /// <summary>
        /// Calls the IXNEDOR client with the DocNum and quantity and returns true when no exception
        /// is thrown. InvalidOperationException is shown as a configuration message,
        /// IxnedorApiException as the service's rejection, and anything else as a generic error;
        /// every failure returns false. SendData calls it from a Task.Run worker.
        /// </summary>
        private static bool ReportIxnedorBackflush(int docNum, int quantity)
        {
            try
            {
                ConexionIxnedor.IxnedorApiClient.ReportBackflush(docNum, quantity);
                Console.WriteLine($"[NEWBACKFLUSH] Backflush OK para WO DocNum {docNum}");
                return true;
            }
            catch (InvalidOperationException cfgEx)
            {
                Console.WriteLine($"❌ Config NEWBACKFLUSH: {cfgEx.Message}");
                MostrarMensajeTemporal("❌ " + cfgEx.Message, 7);
                return false;
            }
            catch (ConexionIxnedor.IxnedorApiException apiEx)
            {
                Console.WriteLine($"❌ IXNEDOR rechazó el backflush: {apiEx.Message}");
                MostrarMensajeTemporal("❌ " + apiEx.Message, 8);
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine("❌ Error NEWBACKFLUSH: " + ex);
                MostrarMensajeTemporal("❌ Error inesperado al hacer backflush IXNEDOR.", 7);
                return false;
            }
        }

        /// <summary>
        /// Reports Program.snp pieces through one of three paths: finishing a pending OLS release,
        /// an IXNEDOR backflush, or a direct HANA insert. It returns true only after the print call
        /// has been reached, and false on any reported failure or exception.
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

                // Only the first row's "Work Order" and "Número Parte" columns are read; a missing
                // column throws and ends in the outer catch with false.
                string workOrder = dtWorkOrder.Rows[0]["Work Order"].ToString();
                string itemCode = dtWorkOrder.Rows[0]["Número Parte"].ToString();
                string snp = "";


                // This text form of Program.snp is used only by the HANA insert path.
                snp = Program.snp.ToString();

                // olsdos=1 recupera OLS pendiente y evita reportar SAP/IXNEDOR dos veces.
                ConsultaReporte.OlsReleasePendiente ols = Program.olsdos == 1
                    ? ConsultaReporte.ObtenerOlsReleasePendiente(workOrder, itemCode)
                    : null;

                // A pending OLS means SAP/IXNEDOR was already reported for this WO and part, so this
                // branch only retries the release insert and print, reusing the saved lot and
                // serial, or the work order text when they are blank.
                if (ols != null)
                {
                    Program.lote = string.IsNullOrWhiteSpace(ols.LoteSap) ? workOrder : ols.LoteSap;
                    Program.operationSerial = string.IsNullOrWhiteSpace(ols.OperationSerial) ? workOrder : ols.OperationSerial;

                    // In the recovery branch the release insert gets 0 as its document number.
                    bool releaseOk = InsertByPieceReportRealese(dtWorkOrder, 0, registros);
                    if (!releaseOk)
                    {
                        MostrarMensajeTemporal("❌ SAP ya estaba OK; falta guardar Release. Reescanee la pieza final para reintentar.", 7);
                        return false;
                    }

                    // The pending record is deleted only after the release insert succeeds. If
                    // that insert fails, the record stays, and the next rescan takes this branch
                    // again without touching SAP.
                    ConsultaReporte.BorrarOlsReleasePendiente(workOrder, itemCode);

                    // The release label uses Program.lote as set just above and passes 0 in place
                    // of bo.
                    Imprimir_ClickLabelSNPRELEASE(dtWorkOrder, Program.nombre, Program.lote, 0);
                    return true;
                }

                // NEWBACKFLUSH mode reports through the IXNEDOR service and never calls
                // insertHannaData; the serial and lot come from the movement log written by that
                // backflush.
                if (Program.ModoNewBackflushActivo())
                {
                    // The DocNum comes from the row's DocNum column first and falls back to
                    // converting the work order text.
                    int nativeDocNum = GetDataRowInt(dtWorkOrder.Rows[0], "DocNum");
                    if (nativeDocNum <= 0) nativeDocNum = GetNativeDocNumFromWorkOrder(workOrder);
                    if (nativeDocNum <= 0)
                    {
                        MostrarMensajeTemporal("❌ No se encontró DocNum nativo para NEWBACKFLUSH.", 7);
                        return false;
                    }

                    // The loading dialog shows one step per material counted in the last detail
                    // query, or 3 when none were counted.
                    MostrarLoadingBackflush("Reportando producción a SAP...", UltimoComponentCount > 0 ? UltimoComponentCount : 3);
                    bool backflushOk = false;
                    List<MovementLogEntry> movLogEntries = new List<MovementLogEntry>();
                    try
                    {
                        // GET + POST sincrónicos corren en background; el UI thread bombea
                        // mensajes para que el loading se pinte sin bloquear.
                        Task<Tuple<bool, List<MovementLogEntry>>> backflushTask = Task.Run(() =>
                        {
                            // The movement log is only read after a successful backflush; after a
                            // failure an empty list is returned with false.
                            bool ok = ReportIxnedorBackflush(nativeDocNum, Program.snp);
                            List<MovementLogEntry> entries = ok
                                ? ObtenerSerialYLotesDesdeMovLog(nativeDocNum)
                                : new List<MovementLogEntry>();
                            return Tuple.Create(ok, entries);
                        });
                        // Polls every 30 ms while pumping Windows messages, so Result below is
                        // read only after the task has finished. An exception in the task surfaces
                        // through Result and lands in the outer catch.
                        while (!backflushTask.IsCompleted)
                        {
                            Application.DoEvents();
                            Thread.Sleep(30);
                        }
                        backflushOk = backflushTask.Result.Item1;
                        movLogEntries = backflushTask.Result.Item2;
                    }
                    finally
                    {
                        // The loading dialog is closed whether the task succeeded, failed or
                        // threw.
                        CerrarLoadingBackflush();
                    }
                    if (!backflushOk) return false;
                    // Both values default to the work order text and keep that value when the
                    // movement log came back empty.
                    string nativeOperationSerial = workOrder;
                    string nativeLoteFromLog = workOrder;
                    if (movLogEntries.Count > 0)
                    {
                        // SNP/SCF original usa OPTM_SFES_MO.OPTM_SERIAL; para billing se usa OperationSerial del MovLog.
                        nativeOperationSerial = movLogEntries.First().OperationSerial ?? workOrder;
                        // Looks for the receipt entry with the same serial as the first entry.
                        // Example: with entries [component S1/B1, receipt S1/L9] the lot is L9;
                        // with no receipt entry it is B1 from the first entry.
                        MovementLogEntry receipt = movLogEntries
                            .FirstOrDefault(m => string.Equals(m.OperationSerial, nativeOperationSerial, StringComparison.OrdinalIgnoreCase)
                                                 && string.Equals(m.MovType, "receipt", StringComparison.OrdinalIgnoreCase));
                        // El lote impreso/SN debe corresponder al lote de serial de la pieza terminada (receipt), no al primer componente.
                        if (receipt != null) nativeLoteFromLog = receipt.BatchNumber ?? workOrder;
                        else nativeLoteFromLog = movLogEntries.First().BatchNumber ?? workOrder;
                        Console.WriteLine("[NEWBACKFLUSH] Serial=" + nativeOperationSerial + ", Lote=" + nativeLoteFromLog);
                    }
                    // These statics are assigned before the release insert and printing, just as
                    // the recovery branch assigns them.
                    Program.operationSerial = nativeOperationSerial;
                    Program.lote = nativeLoteFromLog;

                    // Con OLS release activa (olsdos=1) persiste report_realease ANTES de imprimir.
                    // Así, si la impresión falla, recoverTopRelease puede completar la operación con el serial/lote ya committeados en IXNEDOR.
                    if (Program.olsdos == 1)
                    {
                        // Todas estas etiquetas son OLS incluyendo la de release; guardar pendiente para releaseTop si falla la etiqueta release directa.
                        ConsultaReporte.GuardarOlsReleasePendiente(workOrder, itemCode, Program.snp, nativeLoteFromLog, nativeOperationSerial);
                        // When this insert fails, the pending record saved just above stays in
                        // place. A rescan with olsdos 1 then enters the recovery branch instead of
                        // backflushing a second time.
                        bool releaseInsertedNative = InsertByPieceReportRealese(dtWorkOrder, nativeDocNum, registros);
                        if (!releaseInsertedNative)
                        {
                            MostrarMensajeTemporal("❌ SAP OK, pero falló Release. Reescanee la pieza final para reintentar sin duplicar SAP.", 7);
                            return false;
                        }
                        ConsultaReporte.BorrarOlsReleasePendiente(workOrder, itemCode);
                        Imprimir_ClickLabelSNPRELEASE(dtWorkOrder, Program.nombre, nativeLoteFromLog, 0);
                    }
                    else
                    {
                        // Without olsdos 1, no release row and no pending record are written; only
                        // the label is printed, with bo.
                        Imprimir_ClickLabelSNP(dtWorkOrder, Program.nombre, nativeLoteFromLog, bo);
                    }
                    return true;
                }

                // Program.lote takes the returned lot before success is checked, so it is also
                // overwritten when the lookup fails.
                var (docEntry, loteWO, numeroOperacion, success) = GetDocEntryAndLote(workOrder);
                Program.lote = loteWO;          
                if (!success)
                {
                    MostrarMensajeTemporal("❌ No se pudo obtener el DocEntry y LoteWO. Reintentando...", 7);
                    return false;
                }
                Console.WriteLine($"NextDocEntry: {docEntry}");
                Console.WriteLine($"Lote WO: {loteWO}");
                Console.WriteLine($"Operación: {numeroOperacion}");
                Console.WriteLine("Nombre " + Program.nombre);
                // The HANA record receives the next DocEntry, the work order, the item, the piece
                // count as text, the lot and the operation number as text.
                bool hannaSuccess = insertHannaData(docEntry, workOrder, itemCode, snp, loteWO, numeroOperacion.ToString());
                if (!hannaSuccess)
                {
                    MostrarMensajeTemporal("❌ No se pudo insertar el registro en SAP HANA.", 7);
                    return false;
                }

                // Persiste report_realease ANTES de imprimir; así, si la etiqueta falla,
                // recoverTopRelease puede completar la operación con serial/lote ya en SAP.
                // También marca OlsReleasePendiente para que releaseTop pueda reintentar sin reportar otra vez.
                if (Program.olsdos == 1)
                {
                    // This path has no operation serial, so the work order text is stored in its
                    // place in the pending record.
                    ConsultaReporte.GuardarOlsReleasePendiente(workOrder, itemCode, Program.snp, loteWO, workOrder);
                    bool releaseInserted = InsertByPieceReportRealese(dtWorkOrder, docEntry, registros);
                    if (!releaseInserted)
                    {
                        // The shared HANA connection is closed on this failure path as well as at
                        // the normal end.
                        HanaConnectionManager.CloseConnection();
                        MostrarMensajeTemporal("❌ SAP OK, pero falló Release. Reescanee la pieza final para reintentar sin duplicar SAP.", 7);
                        return false;
                    }
                    ConsultaReporte.BorrarOlsReleasePendiente(workOrder, itemCode);
                    Imprimir_ClickLabelSNPRELEASE(dtWorkOrder, Program.nombre, loteWO, 0);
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
                // Only the exception message is written to the console, not the stack trace.
                Console.WriteLine("⚠️ Error en SendData: " + ex.Message);
                MostrarMensajeTemporal("❌ Error inesperado al procesar los datos.", 7);
                return false;
            }
        }

        /// <summary>
        /// Overload that takes the quantity from snpOverride and sends labels to printerName.
        /// Unlike the first overload it has no pending-OLS recovery step, and its backflush branch
        /// does not read the movement log or set Program.lote or Program.operationSerial.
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

                string workOrder = dtWorkOrder.Rows[0]["Work Order"].ToString();
                string itemCode = dtWorkOrder.Rows[0]["Número Parte"].ToString();
                string snp = snpOverride.ToString();

                // Custommessage/multi/sinartículo usa el mismo camino que la etiqueta normal.
                if (Program.ModoNewBackflushActivo())
                {
                    int nativeDocNum = GetDataRowInt(dtWorkOrder.Rows[0], "DocNum");
                    if (nativeDocNum <= 0) nativeDocNum = GetNativeDocNumFromWorkOrder(workOrder);
                    if (nativeDocNum <= 0)
                    {
                        MostrarMensajeTemporal("❌ No se encontró DocNum nativo para NEWBACKFLUSH.", 7);
                        return false;
                    }

                    MostrarLoadingBackflush("Reportando producción a SAP...", UltimoComponentCount > 0 ? UltimoComponentCount : 3);
                    bool backflushOk = false;
                    try
                    {
                        // The backflush quantity is snpOverride, not Program.snp.
                        Func<bool> doWork = () => ReportIxnedorBackflush(nativeDocNum, snpOverride);
                        Task<bool> workTask = Task.Run(doWork);
                        while (!workTask.IsCompleted)
                        {
                            Application.DoEvents();
                            Thread.Sleep(30);
                        }
                        backflushOk = workTask.Result;
                    }
                    finally
                    {
                        CerrarLoadingBackflush();
                    }

                    if (!backflushOk) return false;

                    // The movement log is not read in this branch, so the printed lot is the work
                    // order text.
                    string nativeLoteForMulti = workOrder;
                    if (Program.olsdos == 1)
                    {
                        // Custommessage/multi con OLS: NO creamos Release final todavía.
                        // Imprimimos etiqueta OLS marcada en release_report/report_realease.box=1 y esperamos el LAST PIECE del precinto.
                        // El Release(181) final numerado sale recién en LoadPart cuando la etiqueta final se imprime correctamente.
                        if (!InsertByPieceReportRealese(dtWorkOrder, nativeDocNum, registros))
                            return false;
                        Imprimir_ClickLabelSNPRELEASE(dtWorkOrder, Program.nombre, nativeLoteForMulti, 0, printerName, snpOverride);
                    }
                    else
                    {
                        Imprimir_ClickLabelSNP(dtWorkOrder, Program.nombre, nativeLoteForMulti, bo, printerName, snpOverride);
                    }
                    return true;
                }

                int docEntry;
                string loteWO;
                int numeroOperacion;

                // Una conexión dedicada por etiqueta para poder paralelizar las
                // consultas de impresión + inserts entre etiquetas impresas en
                // distintas impresoras. El lock serializa el bloque DocEntry+Insert
                // dentro de la misma etiqueta (consistencia del estado en SAP HANA).
                lock (_sendDataHanaLock)
                {
                    // A connection of its own, disposed in the finally block, rather than the
                    // shared one that the first overload opens and closes.
                    OdbcConnection oConLocal = HanaConnectionManager.OpenNewConnection();
                    try
                    {
                        if (oConLocal == null || oConLocal.State != ConnectionState.Open)
                        {
                            MostrarMensajeTemporal("❌ No se pudo establecer conexión con SAP HANA.", 7);
                            return false;
                        }

                        // The overload that takes a connection runs the lookup on this label's own
                        // connection.
                        var (docEntryLocal, loteWOLocal, numeroOperacionLocal, success) = GetDocEntryAndLote(oConLocal, workOrder);
                        if (!success)
                        {
                            MostrarMensajeTemporal("❌ No se pudo obtener el DocEntry y LoteWO. Reintentando...", 7);
                            return false;
                        }

                        bool hannaSuccessLocal = insertHannaData(oConLocal, docEntryLocal, workOrder, itemCode, snp, loteWOLocal, numeroOperacionLocal.ToString(), Program.nombre);
                        if (!hannaSuccessLocal)
                        {
                            MostrarMensajeTemporal("❌ No se pudo insertar el registro en SAP HANA.", 7);
                            return false;
                        }

                        // Results are copied out before the lock is released, so only the HANA
                        // lookup and insert are serialized; the MySQL release and printing run
                        // outside the lock.
                        docEntry = docEntryLocal;
                        loteWO = loteWOLocal;
                        numeroOperacion = numeroOperacionLocal;
                    }
                    finally
                    {
                        oConLocal?.Dispose();
                    }
                }

                if (Program.olsdos == 1)
                {
                    // The pending record is saved after the HANA insert has succeeded and outside
                    // the lock, with snpOverride as the piece count.
                    ConsultaReporte.GuardarOlsReleasePendiente(workOrder, itemCode, snpOverride, loteWO, workOrder);
                    if (!InsertByPieceReportRealese(dtWorkOrder, docEntry, registros))
                    {
                        MostrarMensajeTemporal("❌ SAP OK, pero falló Release. Reescanee la pieza final para reintentar sin duplicar SAP.", 7);
                        return false;
                    }
                    ConsultaReporte.BorrarOlsReleasePendiente(workOrder, itemCode);
                    Imprimir_ClickLabelSNPRELEASE(dtWorkOrder, Program.nombre, loteWO, 0, printerName, snpOverride);
                }
                else
                {
                    // Without olsdos 1, only the label is printed on printerName, with bo and
                    // snpOverride.
                    Imprimir_ClickLabelSNP(dtWorkOrder, Program.nombre, loteWO, bo, printerName, snpOverride);
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("⚠️ Error en SendData multi: " + ex.Message);
                MostrarMensajeTemporal("❌ Error inesperado al procesar los datos.", 7);
                return false;
            }
        }

        /// <summary>
        /// Misma versión de SendData, pero devuelve el correlativo de caja impreso en la etiqueta.
        /// Lo usa el charger / modos ghost para abrir la tarjeta Custom del correlativo correcto sin incrementar aquí.
        /// </summary>
        public static bool SendData(DataTable dtWorkOrder, List<Registro> registros, int bo, int snpOverride, string printerName, out int printedBoxNumber)
        {
            // The output stays 0 unless a plain label is printed, in which case it takes the box
            // number returned by Imprimir_ClickLabelSNP; both OLS release branches leave it at 0.
            printedBoxNumber = 0;
            try
            {
                if (dtWorkOrder == null || dtWorkOrder.Rows.Count == 0)
                {
                    MostrarMensajeTemporal("❌ No se encontraron datos en dtWorkOrder.", 2);
                    return false;
                }

                string workOrder = dtWorkOrder.Rows[0]["Work Order"].ToString();
                string itemCode = dtWorkOrder.Rows[0]["Número Parte"].ToString();
                string snp = snpOverride.ToString();

                if (Program.ModoNewBackflushActivo())
                {
                    int nativeDocNum = GetDataRowInt(dtWorkOrder.Rows[0], "DocNum");
                    if (nativeDocNum <= 0) nativeDocNum = GetNativeDocNumFromWorkOrder(workOrder);
                    if (nativeDocNum <= 0)
                    {
                        MostrarMensajeTemporal("❌ No se encontró DocNum nativo para NEWBACKFLUSH.", 7);
                        return false;
                    }

                    MostrarLoadingBackflush("Reportando producción a SAP...", UltimoComponentCount > 0 ? UltimoComponentCount : 3);
                    bool backflushOk = false;
                    try
                    {
                        // As in the previous overload, the backflush reports snpOverride pieces
                        // for the native DocNum.
                        Func<bool> doWork = () => ReportIxnedorBackflush(nativeDocNum, snpOverride);
                        Task<bool> workTask = Task.Run(doWork);
                        while (!workTask.IsCompleted)
                        {
                            Application.DoEvents();
                            Thread.Sleep(30);
                        }
                        backflushOk = workTask.Result;
                    }
                    finally
                    {
                        CerrarLoadingBackflush();
                    }

                    if (!backflushOk) return false;

                    string nativeLoteForMulti = workOrder;
                    if (Program.olsdos == 1)
                    {
                        // Custommessage/multi con OLS: NO creamos Release final todavía.
                        // Esperamos LAST PIECE del precinto; ahí se crea/numera Release(181).
                        if (!InsertByPieceReportRealese(dtWorkOrder, nativeDocNum, registros))
                            return false;
                        Imprimir_ClickLabelSNPRELEASE(dtWorkOrder, Program.nombre, nativeLoteForMulti, 0, printerName, snpOverride);
                    }
                    else
                    {
                        // The box number comes from the print call itself; this method does not
                        // increment it.
                        printedBoxNumber = Imprimir_ClickLabelSNP(dtWorkOrder, Program.nombre, nativeLoteForMulti, bo, printerName, snpOverride);
                    }
                    return true;
                }

                int docEntry;
                string loteWO;
                int numeroOperacion;

                // This is the same lock object as in the previous overload, so HANA lookups and
                // inserts from both overloads run one at a time.
                lock (_sendDataHanaLock)
                {
                    OdbcConnection oConLocal = HanaConnectionManager.OpenNewConnection();
                    try
                    {
                        if (oConLocal == null || oConLocal.State != ConnectionState.Open)
                        {
                            MostrarMensajeTemporal("❌ No se pudo establecer conexión con SAP HANA.", 7);
                            return false;
                        }

                        var (docEntryLocal, loteWOLocal, numeroOperacionLocal, success) = GetDocEntryAndLote(oConLocal, workOrder);
                        if (!success)
                        {
                            MostrarMensajeTemporal("❌ No se pudo obtener el DocEntry y LoteWO. Reintentando...", 7);
                            return false;
                        }

                        bool hannaSuccessLocal = insertHannaData(oConLocal, docEntryLocal, workOrder, itemCode, snp, loteWOLocal, numeroOperacionLocal.ToString(), Program.nombre);
                        if (!hannaSuccessLocal)
                        {
                            MostrarMensajeTemporal("❌ No se pudo insertar el registro en SAP HANA.", 7);
                            return false;
                        }

                        docEntry = docEntryLocal;
                        loteWO = loteWOLocal;
                        numeroOperacion = numeroOperacionLocal;
                    }
                    finally
                    {
                        oConLocal?.Dispose();
                    }
                }

                if (Program.olsdos == 1)
                {
                    // As in the previous overload, the pending record uses the work order text as
                    // its serial and is deleted only after the release row is written.
                    ConsultaReporte.GuardarOlsReleasePendiente(workOrder, itemCode, snpOverride, loteWO, workOrder);
                    if (!InsertByPieceReportRealese(dtWorkOrder, docEntry, registros))
                    {
                        MostrarMensajeTemporal("❌ SAP OK, pero falló Release. Reescanee la pieza final para reintentar sin duplicar SAP.", 7);
                        return false;
                    }
                    ConsultaReporte.BorrarOlsReleasePendiente(workOrder, itemCode);
                    Imprimir_ClickLabelSNPRELEASE(dtWorkOrder, Program.nombre, loteWO, 0, printerName, snpOverride);
                }
                else
                {
                    printedBoxNumber = Imprimir_ClickLabelSNP(dtWorkOrder, Program.nombre, loteWO, bo, printerName, snpOverride);
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("⚠️ Error en SendData multi: " + ex.Message);
                MostrarMensajeTemporal("❌ Error inesperado al procesar los datos.", 7);
                return false;
            }
        }

        /// <summary>
        /// Runs a single query against DUMMY with three scalar subqueries. NextDocEntry is
        /// MAX(DocEntry)+1 of OPTM_SFES_MO, or 1 when that table is empty (max 120 gives 121).
        /// LoteWO is one batch or serial row for the work order, and NumeroOperacion is one
        /// operation number of the production order. Success depends only on a non-blank lot; a
        /// DocEntry or operation number of 0 still counts as success.
        /// </summary>
        private static (int docEntry, string loteWO, int numeroOperacion, bool esExitoso) GetDocEntryAndLote(OdbcConnection oCon, string workOrder)
        {
            int docEntry = 0;
            string loteWO = "";
            int numeroOperacion = 0;
            bool esExitoso = false;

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

            using (OdbcCommand cmd = new OdbcCommand(query, oCon))
            {
                // Both positional parameters are the work order text: the first filters OPTM_WONO
                // and the second U_O_ORDRNO.
                cmd.Parameters.AddWithValue("?", workOrder);
                cmd.Parameters.AddWithValue("?", workOrder);

                using (OdbcDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // Each column is checked for NULL first; a NULL operation subquery yields
                        // 0 and a NULL lot yields an empty string.
                        docEntry = reader.IsDBNull(0) ? 0 : reader.GetInt32(0);
                        loteWO = reader.IsDBNull(1) ? "" : reader.GetString(1);
                        numeroOperacion = reader.IsDBNull(2) ? 0 : reader.GetInt32(2);
                        // A blank or NULL lot makes the result a failure, and every SendData
                        // caller then stops before inserting into HANA.
                        esExitoso = !string.IsNullOrWhiteSpace(loteWO);
                    }
                }
            }

            return (docEntry, loteWO, numeroOperacion, esExitoso);
        }
    }
}
