/*
 * Finds the single earliest released production order for a part that still has room for at least
 * one full pack, by querying SAP HANA over ODBC, and returns it as a DataTable with at most one
 * row. The SQL joins the order to its item record and, when present, to a sales order and its
 * matching line. It filters by part, customer code, PO and PO line, ranks the eligible rows by
 * ship date, posting date and order number, and keeps rank 1. After the fill, each PO line is
 * padded to three digits and the RAN column is built from it. A blank part yields an empty table,
 * while connection or query failures yield null.
 */
using System;
using System.Data;
using System.Data.Odbc;

namespace BelreVex.Consulta_Altas.SAP
{
    public partial class WorkS
    {
        /// <summary>
        /// Equivalente nativo HANA del vReporteDatamatrix.xlsx, modo NEWBACKFLUSH.
        ///
        /// IMPORTANTE:
        /// - NO agrupa Work Orders.
        /// - NO usa WKA1, WKA1_REDIR ni WOR1.
        /// - NO usa ORDR/RDR1 como condición obligatoria.
        /// - Deja que la query nativa de preselección seleccione la WO más antigua disponible.
        /// - U_PO_Line se normaliza a 3 dígitos tras la consulta: 1 -> '001'.
        /// </summary>
        public static DataTable ObtenerDatosIxnedorNewBackflushPorNumeroParte(
            string searchText,
            string ols = "C001",
            int salt = 0,
            bool mostrarDiagnostico = true,
            string poFiltro = "",
            string poLineFiltro = "")
        {
            // A blank part returns an empty table, unlike the null returned when the connection or
            // the query fails.
            if (string.IsNullOrWhiteSpace(searchText))
            {
                if (mostrarDiagnostico)
                    MostrarMensajeTemporal("⚠️ Número de parte vacío. No se puede consultar SAP sin una pieza válida.", 2);

                Console.WriteLine("[WARN] ObtenerDatosIxnedorNewBackflushPorNumeroParte cancelado: searchText vacío.");
                return new DataTable();
            }

            OdbcConnection conn = null;

            try
            {
                // A new connection is opened on each call, and the finally block disposes it on
                // every path.
                conn = HanaConnectionManager.OpenNewConnection();

                if (conn == null || conn.State != ConnectionState.Open)
                {
                    if (mostrarDiagnostico)
                        MostrarMensajeTemporal("❌ No se pudo establecer la conexión con SAP HANA para NEWBACKFLUSH.", 2);

                    // Only this failure path sets Program.chequeo; the catch block does not.
                    Program.chequeo = 1;
                    return null;
                }

                // Remaining quantity is planned minus OK minus scrap, divided by the pack size
                // (SNP when salt is 0, SNP ALTER otherwise) and floored. It must come to at least
                // 1: planned 100, OK 60, scrap 5 and pack 20 give floor(35/20)=1, so the order is
                // kept, while a pack of 40 gives 0 and it is dropped. NULLIF turns a zero pack
                // size into null, which excludes the row.
                string escalability = salt == 0
    ? " AND FLOOR(((c.\"FGCantPlan\" - COALESCE(c.\"FGCantOK\", 0) - COALESCE(c.\"FGCantScr\", 0)) / NULLIF(c.\"SNP\", 0))) >= 1 "
    : " AND FLOOR(((c.\"FGCantPlan\" - COALESCE(c.\"FGCantOK\", 0) - COALESCE(c.\"FGCantScr\", 0)) / NULLIF(c.\"SNP ALTER\", 0))) >= 1 ";

                string certainPO = (poFiltro ?? string.Empty).Trim();
                // The SQL compares this value against LPAD(...,3,'0'), so the filter has to be in
                // the same three-digit form.
                string normalizedSelectedPoLine = string.IsNullOrWhiteSpace(poLineFiltro)
                    ? string.Empty
                    : FormatPoLineD3(poLineFiltro);

                // An empty ols, PO or line disables that filter. Orders with no sales order or an
                // empty CardCode pass the customer filter. ROW_NUMBER has no PARTITION, so rn = 1
                // picks one order across all eligible rows. U_OPTM_RAN is selected empty so the
                // loop below can fill it.
                string query = $@"
WITH cte AS (
  SELECT
    'WO' || TO_VARCHAR(W.""DocNum"") AS ""Work Order"",
    W.""DocNum"" AS ""WorkOrderNumeric"",
    W.""ItemCode"" AS ""Número Parte"",
    COALESCE(W.""ProdName"", I.""ItemName"", W.""ItemCode"") AS ""Descripción"",
    COALESCE(I.""U_SNP_ALTERNATIVE"", I.""U_MINIPACK"", 1) AS ""SNP ALTER"",
    COALESCE(I.""U_MINIPACK"", 1) AS ""SNP"",
    COALESCE(I.""U_OPTM_PCSBYPALLET"", I.""U_MINIPACK"", 1) AS ""Unid por Pallet"",
    W.""Warehouse"" AS ""FGAlm"",
    W.""PlannedQty"" AS ""FGCantPlan"",
    COALESCE(W.""CmpltQty"", 0) AS ""FGCantOK"",
    COALESCE(W.""RjctQty"", 0) AS ""FGCantScr"",
    COALESCE(I.""U_Etiqueta_individual"", '') AS ""EtiquetaIndividual"",
    COALESCE(I.""U_One_Level_System"", '') AS ""OLS"",
    COALESCE(I.""U_Label_Simple_Description"", I.""ItemName"", '') AS ""DescEtiquSimp"",
    COALESCE(W.""U_PO"", R1.""U_PO"", O.""NumAtCard"", '') AS ""U_PO"",
    COALESCE(W.""U_PO_LINE"", R1.""U_PO_Line"", R1.""LineNum"") AS ""U_PO_Line"",
    COALESCE(R1.""Quantity"", W.""PlannedQty"") AS ""QuantityRealese"",
    COALESCE(R1.""ShipDate"", W.""DueDate"") AS ""SHIPDATE"",
    COALESCE(O.""CardCode"", '') AS ""CardCode"",
    W.""PostDate"" AS ""CreateDate"",
    0 AS ""CreateTimeRaw"",
    '0000' AS ""CreateTime4"",
    CAST('00:00:00' AS TIME) AS ""CreateTime"",
    W.""DocNum"" AS ""DocNum"",
    W.""ItemCode"" AS ""ItemCode"",
    COALESCE(W.""CmpltQty"", 0) + COALESCE(W.""RjctQty"", 0) AS ""PassedQtySum"",
    0 AS ""JPH"",
    W.""Status""
  FROM ""OWOR"" W
  INNER JOIN ""OITM"" I ON I.""ItemCode"" = W.""ItemCode""
  LEFT JOIN ""ORDR"" O ON O.""DocEntry"" = W.""OriginAbs""
  LEFT JOIN ""RDR1"" R1
    ON R1.""DocEntry"" = O.""DocEntry""
   AND R1.""ItemCode"" = W.""ItemCode""
   AND (COALESCE(W.""U_PO"", '') = '' OR COALESCE(R1.""U_PO"", O.""NumAtCard"", '') = W.""U_PO"")
   AND (W.""U_PO_LINE"" IS NULL OR COALESCE(TO_VARCHAR(R1.""U_PO_Line""), TO_VARCHAR(R1.""LineNum""), '') = TO_VARCHAR(W.""U_PO_LINE""))
  WHERE W.""ItemCode"" = ?
    AND W.""Status"" = 'R'
    -- CardCode: coincide con el cliente/línea, O la WO no tiene SO (manual/Excel -> CardCode null/vacío)
    AND (O.""CardCode"" = ? OR ? = '' OR COALESCE(O.""CardCode"", '') = '')
    AND (? = '' OR COALESCE(W.""U_PO"", R1.""U_PO"", O.""NumAtCard"", '') = ?)
    AND (? = '' OR LPAD(TO_VARCHAR(COALESCE(W.""U_PO_LINE"", R1.""U_PO_Line"", R1.""LineNum"")), 3, '0') = ?)
),
eligibles AS (
  SELECT
    c.*,
    ROW_NUMBER() OVER (
      ORDER BY c.""SHIPDATE"" ASC, c.""CreateDate"" ASC, c.""WorkOrderNumeric"" ASC
    ) AS rn
  FROM cte c
  WHERE COALESCE(c.""PassedQtySum"", 0) < c.""FGCantPlan""
{escalability}
)
SELECT
  ""Work Order"", ""Número Parte"", ""Descripción"", ""SNP ALTER"", ""SNP"", ""Unid por Pallet"",
  ""FGAlm"", ""FGCantPlan"", ""FGCantOK"", ""FGCantScr"", ""EtiquetaIndividual"",
  ""OLS"", ""DescEtiquSimp"", '' AS ""U_OPTM_RAN"", ""U_PO"", ""U_PO_Line"", ""QuantityRealese"",
  TO_VARCHAR(""SHIPDATE"") AS ""SHIPDATE"",
  ""CardCode"", ""CreateDate"", ""CreateTimeRaw"", ""CreateTime4"", ""CreateTime"",
  ""DocNum"", ""ItemCode"", ""PassedQtySum"", ""JPH"", rn
FROM eligibles
WHERE rn = 1
ORDER BY rn";

                DataTable dt = new DataTable();

                using (OdbcCommand cmd = new OdbcCommand(query, conn))
                {
                    // The seven positional markers are bound in textual order: the part, then ols,
                    // PO and PO line each twice (once for the emptiness test and once for the
                    // comparison). Reordering these calls shifts every filter.
                    cmd.Parameters.AddWithValue("?", searchText.Trim());
                    cmd.Parameters.AddWithValue("?", ols ?? string.Empty);
                    cmd.Parameters.AddWithValue("?", ols ?? string.Empty);
                    cmd.Parameters.AddWithValue("?", certainPO);
                    cmd.Parameters.AddWithValue("?", certainPO);
                    cmd.Parameters.AddWithValue("?", normalizedSelectedPoLine);
                    cmd.Parameters.AddWithValue("?", normalizedSelectedPoLine);

                    using (OdbcDataAdapter da = new OdbcDataAdapter(cmd))
                    {
                        da.Fill(dt);
                    }
                }

                // ✅ Normalización final.
                // Si HANA o ODBC devuelve '1', '01' o 1, aquí queda '001' antes de aplicar RAN.
                foreach (DataRow row in dt.Rows)
                {
                    string poNative = GetDataRowValue(row, "U_PO");
                    string normalizedLine = FormatPoLineD3(row["U_PO_Line"]);
                    row["U_PO_Line"] = normalizedLine;
                    row["U_OPTM_RAN"] = poNative + normalizedLine;
                }

                // CloseConnection is reached only on success; the local connection is still
                // disposed in finally.
                HanaConnectionManager.CloseConnection();
                return dt;
            }
            catch (Exception ex)
            {
                // Any exception is logged with its full details and turned into a null result.
                Console.WriteLine("❌ Error en ObtenerDatosIxnedorNewBackflushPorNumeroParte: " + ex);

                if (mostrarDiagnostico)
                    MostrarMensajeTemporal("❌ Error al consultar WO nativa NEWBACKFLUSH.", 2);

                return null;
            }
            finally
            {
                // conn stays null if OpenNewConnection throws, hence this check.
                if (conn != null)
                    conn.Dispose();
            }
        }

    }
}
