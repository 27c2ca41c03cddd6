/*
 * Looks up production-order data in SAP HANA over ODBC for the packing flow.
 * ObtenerDatosFiltradosPorNumeroParte picks, for one part number, the single next work order that
 * still has quantity pending. It uses one of two queries chosen by Program.olsdos, then runs a
 * chain of checks on that row; each failed check shows a temporary message and returns null. It
 * also writes Program.chequeo on failures and Program.snp on success. ObtenerDatosPorWorkOrder
 * returns the material lines of one work order with their WIP bin stock, or hands off to
 * ObtenerDatosPorWorkOrderNativaSap when the new backflush mode is active.
 */
using System;
using System.Data;
using System.Data.Odbc;

namespace BelreVex.Consulta_Altas.SAP
{
    public partial class WorkS
    {
        /// <summary>
        /// Returns an empty table when the input is blank or nothing qualifies, null when any check
        /// or the query fails, and otherwise the one-row table. ols is bound only by the
        /// Program.olsdos == 1 query. salt 0 uses the "SNP" column for the pack filter and for
        /// Program.snp, and salt 1 uses "SNP ALTER". mostrarDiagnostico silences only the first two
        /// messages; every later message is always shown.
        /// </summary>
        public static DataTable ObtenerDatosFiltradosPorNumeroParte(string searchText, string ols = "C001", int salt = 0,bool mostrarDiagnostico = true)
        {
            // A blank part number gives the same empty table as a search with no match, not the
            // null that marks errors, and it leaves Program.chequeo untouched.
            if (string.IsNullOrWhiteSpace(searchText))
            {
                if (mostrarDiagnostico)
                    MostrarMensajeTemporal("⚠️ Número de parte vacío. No se puede consultar SAP sin una pieza válida.", 2);
                Console.WriteLine("[WARN] ObtenerDatosFiltradosPorNumeroParte cancelado: searchText vacío.");
                return new DataTable();
            }
            try
            {
                var cnn = HanaConnectionManager.OpenConnection();
                // A null or non-open connection counts as failure. Setting Program.chequeo to 1 is
                // how this method flags failure to its callers, here and in the catch block.
                if (cnn == null || cnn.State != ConnectionState.Open)
                {
                    if (mostrarDiagnostico)
                    MostrarMensajeTemporal("❌ No se pudo establecer la conexión con SAP HANA. al obtener datos filtrados por numero de parte", 2);
                    Program.chequeo = 1;
                    return null;
                }

                Console.WriteLine("CLIENTE " + ols);

                string query = "";
                string dos = "";

                // This fragment is appended only to the Program.olsdos == 1 query. It keeps an
                // order only if its remaining quantity fills at least one whole pack. With plan
                // 500, passed 380 and SNP 50, FLOOR(120/50) = 2, so the order is kept. With passed
                // 460 the result is FLOOR(40/50) = 0, so the order is dropped. NULLIF turns a zero
                // pack size into NULL, and the comparison then excludes the row.
                if (salt == 0)
                {
                    dos = @"
    AND FLOOR(
        (c.""FGCantPlan"" - (COALESCE(s.""PassedQtySum"",0) ))
        / NULLIF(c.""SNP"",0)
    ) >= 1 ";
                }
                else
                {
                    // Any salt other than 0 divides by the "SNP ALTER" alias, which holds
                    // U_SNP_ALTERNATIVE, instead of the primary pack size.
                    dos = @"
    AND FLOOR(
        (c.""FGCantPlan"" - (COALESCE(s.""PassedQtySum"",0) ))
        / NULLIF(c.""SNP ALTER"",0)
    ) >= 1 ";
                }


               
                // Program.olsdos == 1 selects the query tied to the customer's sales order, which
                // has four positional parameters and more columns. Any other value selects the
                // part-only query with one parameter. Several checks further down read columns
                // that exist only in the first query, which is why they are guarded by the same
                // condition.
                if (Program.olsdos == 1)
                {
                    Console.WriteLine("ENTRANDO A CHECAR FINES FINES 0");

                    // cte keeps scheduled orders in status '2' or '6' whose sales order holds this
                    // part for this customer, with only the sales line carrying that line's latest
                    // ship date. WorkOrderNumeric drops the first two characters and any leading
                    // zeros, so "AB00123" gives 123 and "AB000" gives '' and then 0. CreateTime is
                    // stored as a number: 930 pads to "0930" and becomes 09:30:00. eligibles ranks
                    // the rows by ship date, PO line, creation date and time, then order number,
                    // and the final WHERE rn = 1 returns at most one row.
                    query = @"WITH cte AS (
  SELECT 
    PH.""U_O_ORDRNO""                 AS ""Work Order"",
    COALESCE(TO_INTEGER(NULLIF(LTRIM(SUBSTR(PH.""U_O_ORDRNO"", 3), '0'), '')), 0) AS ""WorkOrderNumeric"",
    PH.""U_O_PRODID""                 AS ""Número Parte"",
    PH.""U_O_PRODDESC""               AS ""Descripción"",
    T4.""U_SNP_ALTERNATIVE""          AS ""SNP ALTER"",
    T4.""U_MINIPACK""                 AS ""SNP"",
    T4.""U_OPTM_PCSBYPALLET""         AS ""Unid por Pallet"",
    PH.""U_O_FGWHSEID""               AS ""FGAlm"",
    PH.""U_O_ORDRQTY""                AS ""FGCantPlan"",
    PH.""U_O_PASSEDQTY""              AS ""FGCantOK"",
    PH.""U_O_REJQTY""                 AS ""FGCantScr"",
    T4.""U_Etiqueta_individual""      AS ""EtiquetaIndividual"",
    T4.""U_One_Level_System""         AS ""OLS"",
    T4.""U_Label_Simple_Description"" AS ""DescEtiquSimp"",
    R1.""U_OPTM_RAN""                 AS ""U_OPTM_RAN"",
    R1.""U_PO""                       AS ""U_PO"",
    R1.""U_PO_Line""                  AS ""U_PO_Line"",
    R1.""Quantity""                   AS ""QuantityRealese"",
    R1.""U_OPTM_SHIPDATE""            AS ""SHIPDATE"",
    T2.""CardCode""                   AS ""CardCode"",
    
    PH.""CreateDate""                 AS ""CreateDate"",
    PH.""CreateTime""                 AS ""CreateTimeRaw"",
    LPAD(REPLACE(TO_VARCHAR(COALESCE(PH.""CreateTime"", 0)), ',', ''), 4, '0') AS ""CreateTime4"",
    CAST(
      SUBSTR(LPAD(REPLACE(TO_VARCHAR(COALESCE(PH.""CreateTime"", 0)), ',', ''), 4, '0'),1,2) || ':' ||
      SUBSTR(LPAD(REPLACE(TO_VARCHAR(COALESCE(PH.""CreateTime"", 0)), ',', ''), 4, '0'),3,2) || ':00'
      AS TIME
    ) AS ""CreateTime"",
    T2.""DocNum""                     AS ""DocNum"",
    R1.""ItemCode""                   AS ""ItemCode""
  FROM ""@OPTM_PRODORDR"" PH
  INNER JOIN ""ORDR""  T2 ON TO_VARCHAR(T2.""DocNum"") = PH.""U_O_SODOCNUM""
  INNER JOIN ""RDR1""  R1 ON R1.""DocEntry"" = T2.""DocEntry""
    AND TO_VARCHAR(R1.""LineNum"") = TO_VARCHAR(PH.""U_O_SOLNNO"")
    AND R1.""ItemCode"" = PH.""U_O_PRODID""
  INNER JOIN ""OITM""  T4 ON T4.""ItemCode"" = PH.""U_O_PRODID""
  WHERE 
    PH.""U_OPTM_SCHEDULED"" = '1'
    AND PH.""U_O_STATUS"" IN ('2','6')
    AND PH.""U_O_SODOCNUM"" IN (
        SELECT DISTINCT PHX.""U_O_SODOCNUM""
        FROM ""@OPTM_PRODORDR"" PHX
        INNER JOIN ""ORDR"" T2X ON TO_VARCHAR(T2X.""DocNum"") = PHX.""U_O_SODOCNUM""
        WHERE PHX.""U_O_PRODID"" = ?
          AND T2X.""CardCode"" = ?
    )
    AND PH.""U_O_PRODID"" = ?
    AND R1.""U_OPTM_SHIPDATE"" = (
          SELECT MAX(R2.""U_OPTM_SHIPDATE"")
          FROM ""RDR1"" R2
          WHERE R2.""DocEntry"" = R1.""DocEntry""
            AND R2.""ItemCode"" = R1.""ItemCode""
            AND TO_VARCHAR(R2.""LineNum"") = TO_VARCHAR(PH.""U_O_SOLNNO"")
        )
    AND T2.""CardCode"" = ?
),
sfes AS (
  SELECT ""OPTM_WO"" AS ""WO"", SUM(""OPTM_PASSEDQTY"" + ""OPTM_REJCTDQTY"") AS ""PassedQtySum""
  FROM ""OPTM_SFES_MO""
  GROUP BY ""OPTM_WO""
),
jph_cte AS (
  SELECT
    D.""U_O_PRODUCT_NO"",
    D.""U_O_RINVERSE"" AS ""JPH""
  FROM (
    SELECT
      T0.""U_O_PRODUCT_NO"",
      T2.""U_O_RINVERSE"",
      T0.""U_O_REVI_EFF_DATE"",
      ROW_NUMBER() OVER (
        PARTITION BY T0.""U_O_PRODUCT_NO""
        ORDER BY T0.""U_O_REVI_EFF_DATE"" DESC
      ) AS ""RowNum""
    FROM ""@OPTMPRD_ROUT_HDR"" T0
    INNER JOIN ""@OPTMPRD_ROUT_LINE"" T1
      ON T0.""Code"" = T1.""Code""
    INNER JOIN ""@OPTMPRD_ROU_LN_RES"" T2
      ON T2.""Code"" = T1.""Code""
     AND T1.""U_O_LINE_NO"" = T2.""U_O_LINE_NO""
    WHERE T0.""U_OPTM_DISCONTINUED"" = 'N'
  ) D
  WHERE D.""RowNum"" = 1
),
eligibles AS (
  SELECT
    c.*,
    COALESCE(s.""PassedQtySum"", 0) AS ""PassedQtySum"",
    j.""JPH"" AS ""JPH"",
    ROW_NUMBER() OVER (
      ORDER BY
        c.""SHIPDATE"" ASC,
        COALESCE(TO_INTEGER(NULLIF(TO_VARCHAR(c.""U_PO_Line""), '')), 0) ASC,
        c.""CreateDate"" ASC,
        CAST(c.""CreateTime4"" AS INTEGER) ASC,
        c.""WorkOrderNumeric"" ASC
    ) AS rn
  FROM cte c
  LEFT JOIN sfes s ON s.""WO"" = c.""Work Order""
  LEFT JOIN jph_cte j ON j.""U_O_PRODUCT_NO"" = c.""Número Parte""
  WHERE 
    COALESCE(s.""PassedQtySum"", 0) < c.""FGCantPlan""
    AND (c.""FGCantOK"" + c.""FGCantScr"") < c.""FGCantPlan""
" + dos + @"
)
SELECT 
  ""Work Order"", ""Número Parte"", ""Descripción"", ""SNP ALTER"", ""SNP"", ""Unid por Pallet"",
  ""FGAlm"", ""FGCantPlan"", ""FGCantOK"", ""FGCantScr"", ""EtiquetaIndividual"",
  ""OLS"", ""DescEtiquSimp"", ""U_OPTM_RAN"", ""U_PO"", ""U_PO_Line"", ""QuantityRealese"",
  TO_VARCHAR(""SHIPDATE"") AS ""SHIPDATE"",
  ""CardCode"", ""CreateDate"", ""CreateTimeRaw"", ""CreateTime4"", ""CreateTime"",
  ""DocNum"", ""ItemCode"", ""PassedQtySum"", ""JPH"" ,rn
FROM eligibles
WHERE rn = 1
ORDER BY rn;";
                }
                else
                {
                    // This query has no customer filter and no pack-count fragment. Its sfes,
                    // jph_cte and eligibles logic matches the other query, and it ranks only by
                    // creation date, time and order number. SHIPDATE comes from a subquery taking
                    // the latest ship date of the matching sales line, or NULL when there is none.
                    // workOrderNumeric casts the text after the first two characters to INT, so
                    // non-numeric text raises a HANA error that ends in the catch block. The final
                    // SELECT omits ItemCode, U_OPTM_RAN, SHIPDATE and QuantityRealese.
                    query = @"WITH cte AS (
    SELECT
      PRODORDR.""U_O_ORDRNO""              AS ""Work Order"",
      PRODORDR.""U_O_PRODID""              AS ""Número Parte"",
      OITM.""ItemName""                    AS ""Descripción"",
      OITM.""U_MINIPACK""                  AS ""SNP"",
      OITM.""U_OPTM_PCSBYPALLET""          AS ""Unid por Pallet"",
      OITM.""U_SNP_ALTERNATIVE""           AS ""SNP ALTER"",
      PRODORDR.""U_O_FGWHSEID""            AS ""FGAlm"",
      PRODORDR.""U_O_ORDRQTY""             AS ""FGCantPlan"",
      PRODORDR.""U_O_PASSEDQTY""           AS ""FGCantOK"",
      PRODORDR.""U_O_REJQTY""              AS ""FGCantScr"",
      OITM.""U_Etiqueta_individual""       AS ""EtiquetaIndividual"",
      /* Normaliza CreateTime: quita comas, rellena a 4 dígitos, maneja NULL */
      LPAD(REPLACE(TO_VARCHAR(COALESCE(PRODORDR.""CreateTime"", 0)), ',', ''), 4, '0') AS ""CreateTime4"",
      OITM.""U_Label_Simple_Description""  AS ""DescEtiquSimp"",
      /* Si lo usas para desempate opcional */
      CAST(SUBSTRING(PRODORDR.""U_O_ORDRNO"", 3, LENGTH(PRODORDR.""U_O_ORDRNO"") - 2) AS INT) AS workOrderNumeric,
      /* AÑADE CreateDate porque la usas en el ORDER BY */
      PRODORDR.""CreateDate""              AS ""CreateDate"",
      (
        SELECT MAX(R1.""U_OPTM_SHIPDATE"")
        FROM ""ORDR"" T2
        JOIN ""RDR1"" R1 ON R1.""DocEntry"" = T2.""DocEntry""
        WHERE TO_VARCHAR(T2.""DocNum"") = PRODORDR.""U_O_SODOCNUM""
          AND TO_VARCHAR(R1.""LineNum"") = TO_VARCHAR(PRODORDR.""U_O_SOLNNO"")
          AND R1.""ItemCode"" = PRODORDR.""U_O_PRODID""
      ) AS ""SHIPDATE""
    FROM ""@OPTM_PRODORDR"" AS PRODORDR
    INNER JOIN ""OITM"" AS OITM
        ON PRODORDR.""U_O_PRODID"" = OITM.""ItemCode""
    WHERE PRODORDR.""U_OPTM_SCHEDULED"" = '1'
      AND PRODORDR.""U_O_STATUS"" IN ('2', '6')
      AND PRODORDR.""U_O_PRODID"" = ?
),
    sfes AS (
      SELECT ""OPTM_WO"" AS ""WO"", SUM(""OPTM_PASSEDQTY"" + ""OPTM_REJCTDQTY"") AS ""PassedQtySum""
    FROM ""OPTM_SFES_MO""
    GROUP BY ""OPTM_WO""
),
jph_cte AS (
    SELECT
        D.""U_O_PRODUCT_NO"",
        D.""U_O_RINVERSE"" AS ""JPH""
    FROM (
        SELECT
            T0.""U_O_PRODUCT_NO"",
            T2.""U_O_RINVERSE"",
            T0.""U_O_REVI_EFF_DATE"",
            ROW_NUMBER() OVER (
                PARTITION BY T0.""U_O_PRODUCT_NO""
                ORDER BY T0.""U_O_REVI_EFF_DATE"" DESC
            ) AS ""RowNum""
        FROM ""@OPTMPRD_ROUT_HDR"" T0
        INNER JOIN ""@OPTMPRD_ROUT_LINE"" T1
            ON T0.""Code"" = T1.""Code""
        INNER JOIN ""@OPTMPRD_ROU_LN_RES"" T2
            ON T2.""Code"" = T1.""Code""
           AND T1.""U_O_LINE_NO"" = T2.""U_O_LINE_NO""
        WHERE T0.""U_OPTM_DISCONTINUED"" = 'N'
    ) D
    WHERE D.""RowNum"" = 1
),
eligibles AS (
    SELECT
        c.*,
        COALESCE(s.""PassedQtySum"", 0) AS ""PassedQtySum"",
        j.""JPH"" AS ""JPH"",
        ROW_NUMBER() OVER (
          ORDER BY c.""CreateDate"" ASC, CAST(c.""CreateTime4"" AS INTEGER) ASC, c.workOrderNumeric ASC
        ) AS rn
    FROM cte c
    LEFT JOIN sfes s ON s.""WO"" = c.""Work Order""
    LEFT JOIN jph_cte j ON j.""U_O_PRODUCT_NO"" = c.""Número Parte""
    WHERE 
      COALESCE(s.""PassedQtySum"", 0) < c.""FGCantPlan""
      AND (c.""FGCantOK"" + c.""FGCantScr"") < c.""FGCantPlan""
)
SELECT
    ""Work Order"",
    ""Número Parte"",
    ""Descripción"",
    ""SNP"",
    ""Unid por Pallet"",
    ""SNP ALTER"",
    ""FGAlm"",
    ""FGCantPlan"",
    ""FGCantOK"",
    ""FGCantScr"",
    ""EtiquetaIndividual"",
    ""DescEtiquSimp"",
    ""JPH""
FROM eligibles
WHERE rn = 1;";
                }

                DataTable dt = new DataTable();

                // The connection is checked again right before execution. This failure message
                // ignores mostrarDiagnostico.
                if (cnn == null || cnn.State != ConnectionState.Open)
                {
                    MostrarMensajeTemporal("❌ Conexión HANA perdida antes de Fill.", 2);
                    Program.chequeo = 1;
                    return null;
                }

                // OdbcCommand binds "?" markers by position, not by name. Each AddWithValue must
                // therefore follow the order in which the markers appear in the query text.
                using (var cmd = new OdbcCommand(query, cnn))
                {
                    if (Program.olsdos == 1)
                    {
                        // The order is the subquery's part and customer first, then the outer part
                        // filter, then the outer customer filter. A null ols is sent as DBNull,
                        // and CardCode = NULL matches nothing, so the result is an empty table.
                        cmd.Parameters.AddWithValue("?", searchText);
                        cmd.Parameters.AddWithValue("?", (object)ols ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("?", searchText);
                        cmd.Parameters.AddWithValue("?", (object)ols ?? DBNull.Value);
                    }
                    else
                    {
                        cmd.Parameters.AddWithValue("?", searchText);
                    }

                    using (var da = new OdbcDataAdapter(cmd))
                    {
                        // The resulting columns carry the query aliases, such as "Work Order" or
                        // "Unid por Pallet", and everything below reads them by those exact names.
                        da.Fill(dt);
                    }
                }

                // ---------------------------------------------------------
                //  SALIDA TEMPRANA SI NO HAY FILAS
                // ---------------------------------------------------------
                if (dt.Rows.Count == 0)

                {
                    // No rows means none of the checks below run and Program.snp keeps its
                    // previous value.
                    return dt;
                }

                // With the rn = 1 filter the table has at most one row, so every check looks only
                // at this first row.
                DataRow firstRow = dt.Rows[0];
                // A NULL plan or pallet quantity makes Convert.ToInt32 throw InvalidCastException
                // on DBNull. The catch block reports that as missing SAP data.
                int cantPlanificada = Convert.ToInt32(firstRow["FGCantPlan"]);
                int unidPorPallet = Convert.ToInt32(firstRow["Unid por Pallet"]);
                string workorder = firstRow["Work Order"].ToString();
                double plan = Convert.ToDouble(firstRow["FGCantPlan"]);
                double ok = Convert.ToDouble(firstRow["FGCantOK"]);
                double scr = Convert.ToDouble(firstRow["FGCantScr"]);

                //jalrse el JPH
                var jph = firstRow["JPH"]?.ToString();

                Console.WriteLine("JPH " + jph);
                // Solo imprime si ols == 1
                if (Program.olsdos == 1)
                {
                    string shipDateStr = firstRow["SHIPDATE"].ToString();
                    if (shipDateStr == "NO-WORKORDER-SHIPDATE")
                    {
                        MostrarMensajeTemporal("❌ Error hay Fechas Repetidas de SHIPDATE de diferente WorkOrder.", 5);
                        return null; // Termina la función aquí
                    }

                    // DEBUG de TODO el row
                    Console.WriteLine(
                                    string.Format("Work Order:          {0}\n", firstRow["Work Order"]) +
                                    string.Format("Número Parte:        {0}\n", firstRow["Número Parte"]) +
                                    string.Format("Descripción:         {0}\n", firstRow["Descripción"]) +
                                    string.Format("Unid por Pallet:     {0}\n", firstRow["Unid por Pallet"]) +
                                    string.Format("SNP:                 {0}\n", firstRow["SNP"]) +
                                     string.Format("SNP ALTERR:                 {0}\n", firstRow["SNP ALTER"]) +
                                    string.Format("FGAlm:               {0}\n", firstRow["FGAlm"]) +
                                    string.Format("FGCantPlan:          {0}\n", firstRow["FGCantPlan"]) +
                                    string.Format("FGCantOK:            {0}\n", firstRow["FGCantOK"]) +
                                    string.Format("FGCantScr:           {0}\n", firstRow["FGCantScr"]) +
                                    string.Format("DescEtiquSimp:       {0}\n", firstRow["DescEtiquSimp"]) +
                                    string.Format("U_OPTM_RAN:          {0}\n", firstRow["U_OPTM_RAN"]) +
                                    string.Format("U_PO:                {0}\n", firstRow["U_PO"]) +
                                    string.Format("U_PO_Line:           {0}\n", firstRow["U_PO_Line"]) +
                                    string.Format("QuantityRealese:     {0}\n", firstRow["QuantityRealese"]) +
                                    string.Format("SHIPDATE:            {0}\n", firstRow["SHIPDATE"]) +
                                    string.Format("CardCode:            {0}\n", firstRow["CardCode"]) +
                                    string.Format("CreateDate:          {0}\n", firstRow["CreateDate"]) +
                                    string.Format("DocNum:              {0}\n", firstRow["DocNum"]) +
                                    string.Format("ItemCode:            {0}\n", firstRow["ItemCode"]) +
                                    string.Format("JPH:                  {0}\n", firstRow["JPH"]) +
                                    new string('-', 60)
                                         );
                }


                // ---------------------------------------------------------
                //  DEBUG  work order  ·  NO altera tu lógica
                // ---------------------------------------------------------
                Console.WriteLine("work order :" + workorder);
                // Pending is plan minus OK plus scrap; for example 500 - (300 + 20) = 180. The
                // value is only logged here.
                double sum = ok + scr;
                double pendiente = plan - sum;

                Console.WriteLine(
                            string.Format("[DEBUG] FGCantPlan = {0}\n", plan) +
                            string.Format("        FGCantOK+FGCantScr = {0} + {1} = {2}\n", ok, scr, sum) +
                            string.Format("        Restante (Plan - Balance) = {0}", pendiente)
                );

                // ---------------------------------------------------------
                //  Validación de cantidades (SAP) · NO se modifica la lógica
                // ---------------------------------------------------------
                if (Program.olsdos == 1)
                {
                    // Only confirms that QuantityRealese reads as a number; the parsed value is
                    // used solely in the log line.
                    double qr;                       // QuantityRealese

                    if (!double.TryParse(firstRow["QuantityRealese"].ToString(), out qr))
                    {
                        MostrarMensajeTemporal("❌ Error al leer cantidades desde SAP.", 5);
                        Console.WriteLine("[ERROR] No se pudo parsear QuantityRealese o FGCantPlan.");
                        return null;
                    }

                    Console.WriteLine(string.Format("[DEBUG] QuantityRealese = {0}", qr));
                    Console.WriteLine(string.Format("[DEBUG] FGCantPlan     = {0}", cantPlanificada));

                    // Plan must be a positive whole multiple of units per pallet unless
                    // Program.modo is "FRONTIER" or "VENTILAS". Plan 960 with pallet 240 leaves
                    // remainder 0 and passes, while plan 1000 leaves 40 and cancels. The <= 0 test
                    // comes first, so the short-circuit || never reaches % with a zero divisor.
                    if ((unidPorPallet <= 0 || cantPlanificada % unidPorPallet != 0) && (Program.modo != "FRONTIER" && Program.modo != "VENTILAS"))
                    {
                        MostrarMensajeTemporal(
                            "❌ Discrepancia en cantidades:\n" +
                            string.Format(" • Unidad por Pallet:   {0}\n", unidPorPallet) +
                            string.Format(" • Planificado:         {0}\n\n", cantPlanificada) +
                            "Operación cancelada.",
                            5
                        );
                        Console.WriteLine("❌ Operación cancelada por discrepancia de cantidades.");
                        return null;
                    }

                    // A blank RAN skips the lookup entirely. Otherwise ObtenerUsoRanEnOtraWo is
                    // asked whether this RAN belongs to a work order other than the detected one,
                    // and any non-null answer stops the flow.
                    string ranActual = firstRow["U_OPTM_RAN"]?.ToString().Trim();
                    string woDetectada = firstRow["Work Order"]?.ToString().Trim();
                    RanUsoEnOtraWo ranYaUsado = string.IsNullOrWhiteSpace(ranActual)
                        ? null
                        : ObtenerUsoRanEnOtraWo(ranActual, woDetectada);

                    if (ranYaUsado != null)
                    {
                        // These values feed only the message. Pending is floored at zero, so plan
                        // 100 with OK 90 and scrap 20 shows 0 rather than -10.
                        double piezasLiberadas = TryReadDouble(firstRow, "FGCantOK");
                        double piezasScrap = TryReadDouble(firstRow, "FGCantScr");
                        double piezasPendientes = Math.Max(0, cantPlanificada - (piezasLiberadas + piezasScrap));
                        // A NULL part number is shown as "N/D" instead of throwing during the
                        // Trim.
                        string parteActual = firstRow["Número Parte"] == DBNull.Value ? "N/D" : firstRow["Número Parte"].ToString().Trim();

                        Console.WriteLine("❌ ERROR: el RAN '" + ranActual + "' ya está registrado en WO '" + ranYaUsado.WorkOrder + "'. Intento usarlo en la WO '" + woDetectada + "'.");

                        // The SNP suffix is added only when the other order's Snp is positive.
                        // This message gets a longer duration argument (12) than the others.
                        MostrarMensajeTemporal(
                            "❌ RAN YA UTILIZADO EN OTRA WORK ORDER\n\n" +
                            "RAN: " + ranActual + "\n\n" +
                            "WO detectada:\n" +
                            "• WO: " + ranYaUsado.WorkOrder + "\n" +
                            "• Parte: " + ranYaUsado.NumeroParte + "\n" +
                            string.Format("• Liberado: {0} piezas en {1} caja(s)", ranYaUsado.PiezasLiberadas, ranYaUsado.CajasLiberadas) +
                            (ranYaUsado.Snp > 0 ? string.Format(" (SNP {0})", ranYaUsado.Snp) : string.Empty) + "\n" +
                            "• Último movimiento: " + ranYaUsado.UltimaActualizacion + "\n\n" +
                            "WO que se intenta producir:\n" +
                            "• WO: " + woDetectada + "\n" +
                            "• Parte: " + parteActual + "\n" +
                            string.Format("• Plan: {0:0} | OK SAP: {1:0} | Scrap: {2:0} | Pendiente: {3:0}\n\n", cantPlanificada, piezasLiberadas, piezasScrap, piezasPendientes) +
                            "Acción: valide el RAN con Planeación antes de continuar; no use este RAN en una WO distinta.",
                            12
                        );
                        return null;
                    }
                }

                Console.WriteLine("✅ Cantidades coinciden. Continuando…");

                // ---------------------------------------------------------
                //  Validación de Número de Parte vs ItemCode (SAP)
                // ---------------------------------------------------------
                if (Program.olsdos == 1)
                {
                    // Compares the string forms of U_O_PRODID and the sales-line ItemCode. C#
                    // string != is ordinal, so any difference in case or spacing also cancels.
                    string numParteSAP = firstRow["Número Parte"].ToString();
                    string itemCodeSAP = firstRow["ItemCode"].ToString();

                    Console.WriteLine("[DEBUG] Número Parte (SAP) = " + numParteSAP);
                    Console.WriteLine("[DEBUG] ItemCode     (SAP) = " + itemCodeSAP);

                    if (numParteSAP != itemCodeSAP)
                    {
                        MostrarMensajeTemporal(
                            "❌ Discrepancia en Part Number vs ItemCode:\n" +
                            " • U_O_PRODID (Número Parte): " + numParteSAP + "\n" +
                            " • ItemCode:                    " + itemCodeSAP + "\n\n" +
                            "Operación cancelada.",
                            5
                        );

                        Console.WriteLine("❌ Operación cancelada por mismatch de part number.");
                        return null;
                    }
                }


                // ---------------------------------------------------------
                //  Validación de SNP vs FGCantPlan (SAP)
                // ---------------------------------------------------------
                if (Program.olsdos == 1)
                {
                    // A NULL SNP turns into an empty string that fails TryParse, and a zero SNP is
                    // rejected as well. Both cancel regardless of salt.
                    double fgCantPlanSAP;
                    double snpSAP;

                    // Parseo seguro  ─ no movemos tu lógica de negocio
                    if (!double.TryParse(firstRow["FGCantPlan"].ToString(), out fgCantPlanSAP) ||
                        !double.TryParse(firstRow["SNP"].ToString(), out snpSAP) ||
                        snpSAP == 0)
                    {
                        MostrarMensajeTemporal("❌ Error al leer SNP o cantidad planificada desde SAP.", 5);
                        Console.WriteLine("[ERROR] No se pudo parsear FGCantPlan o SNP (ó SNP = 0).");
                        return null;
                    }

                    Console.WriteLine(string.Format("[DEBUG] FGCantPlan = {0}", fgCantPlanSAP));
                    Console.WriteLine(string.Format("[DEBUG] SNP         = {0}", snpSAP));
                }



                // ---------------------------------------------------------
                //  Validación de SNP vs U_SNP_ALTERNATIVE
                // ---------------------------------------------------------
                string searchValue = dt.Rows[0]["Número Parte"].ToString().Trim();
                // Both values stay 0 when their column is NULL. The checks after the two blocks
                // rely on that to catch NULLs.
                int snp = 0;            // SNP
                int snpAlterno = 0;     // U_SNP_ALTERNATIVE

                // 1) Respetando tus condiciones originales → snp
                if (!dt.Rows[0].IsNull("SNP"))
                {
                    // Program.snp is assigned before the zero check, so a zero SNP is already
                    // stored when this returns null. For salt values other than 0 and 1, neither
                    // block assigns Program.snp.
                    snp = Convert.ToInt32(dt.Rows[0]["SNP"]);

                    // Solo guardas en Program.snp cuando NO aplicas lógica alterna
                    if (salt == 0)
                    {
                        Program.snp = snp;
                        // ★★ NUEVO BLOQUEO ★★
                        if (snp == 0)
                        {
                            MostrarMensajeTemporal(
                                "EL SNP PRIMARIO ES 0 CONTACTE A SU SUPERVISOR Y CONTROL DE PRODUCCION", 2);
                            return null;
                        }
                    }
                }
                if (!dt.Rows[0].IsNull("SNP ALTER"))
                {
                    // The alternate value is read and logged for every salt, but it becomes
                    // Program.snp only when salt is 1.
                    snpAlterno = Convert.ToInt32(dt.Rows[0]["SNP ALTER"]);

                    if (salt == 1)
                    {
                        Program.snp = snpAlterno;
                        // ★★ NUEVO BLOQUEO ★★
                        if (snpAlterno == 0)
                        {
                            MostrarMensajeTemporal(
                                "EL SNP ALTERNO ES 0 CONTACTE A SU SUPERVISOR Y CONTROL DE PRODUCCION", 2);
                            return null;
                        }
                    }
                    Console.WriteLine("SNP ALTER : " + snpAlterno.ToString());
                }

                // 2) Si pidieron salt = 1, validamos el valor alterno
                if (salt == 1)
                {
                    // Si además el valor viene 0, cancelamos como ya hacías
                    if (snpAlterno == 0)
                    {
                        // This catches salt 1 with a NULL "SNP ALTER": the block above was
                        // skipped, so snpAlterno is still 0.
                        MostrarMensajeTemporal(
                            "EL SNP ALTERNO ES 0 CONTACTE A SU SUPERVISOR Y CONTROL DE PRODUCCION", 2);
                        return null;
                    }
                }

                // This is the matching guard for salt 0 when "SNP" is NULL, since the primary
                // block above did not run.
                if (salt == 0 && dt.Rows[0].IsNull("SNP"))
                {
                    MostrarMensajeTemporal(
                        "EL SNP PRIMARIO ES 0 CONTACTE A SU SUPERVISOR Y CONTROL DE PRODUCCION", 2);
                    return null;
                }

                // 3) Debug (ya siendo snpAlterno una variable int)
                Console.WriteLine("SNP NORMAL : " + snp.ToString());
                Console.WriteLine("SNP ALTER : " + snpAlterno.ToString());
                Console.WriteLine("✅ SNP de SAP coincide con el de MySQL. Continuando…");

                // Reaching here means the first row passed every check that applies to the active
                // query and Program.snp is set for salt 0 or 1.
                return dt;
            }
            catch (Exception ex)
            {
                // Every exception is logged, marks Program.chequeo and returns null. An
                // InvalidCastException mentioning DBNull, as thrown by Convert.ToInt32 on a NULL
                // column, gets the missing-data message labelled by salt. Any other error,
                // including ODBC or SQL failures, shows its own message text.
                Console.WriteLine("ERORR SAP " + ex);
                Program.chequeo = 1;

                if (ex is InvalidCastException && ex.Message.Contains("DBNull"))
                {
                    string tipoSnp = salt == 0 ? "SNP PRIMARIO" : "SNP ALTERNO";
                    MostrarMensajeTemporal(
                        "❌ DATO FALTANTE EN SAP\n\n" +
                        $"Número de parte: {searchText}\n" +
                        $"Cliente: {ols}\n" +
                        $"Tipo: {tipoSnp}\n\n" +
                        "SAP regresó un valor vacío o NULL.\n" +
                        "Revise el SNP, Unidades por Pallet o cantidades de la Work Order NORMAS DE EMPAQUE",
                        8);
                }
                else
                {
                    MostrarMensajeTemporal(
                        "❌ Error al consultar información en SAP.\n\n" +
                        $"Número de parte: {searchText}\n" +
                        $"Cliente: {ols}\n\n" +
                        $"Detalle: {ex.Message}",
                        8);
                }

                return null;
            }
        }

        /// <summary>
        /// Returns one row per material line of the work order, or an empty table when the order is
        /// unknown, and null on connection failure or any exception. When
        /// Program.ModoNewBackflushActivo() is true, the whole result comes from
        /// ObtenerDatosPorWorkOrderNativaSap instead.
        /// </summary>
        public static DataTable ObtenerDatosPorWorkOrder(string workOrder, int snp, int plan = 0)
        {
            if (Program.ModoNewBackflushActivo())
                return ObtenerDatosPorWorkOrderNativaSap(workOrder, snp, plan);

            try
            {
                // The multiplier is the pack size by default. When Program.olsdos == 1 and
                // ExisteBox1 returns false, plan is used instead. With the default plan of 0,
                // DifCantd then equals the bare stock.
                int multiplicador = snp;

                // Cuando WO no existe en SAP (manual nativo), se usa el Plan planificado
                // para calcular cuántos componentes corresponden al pallet real.
                if (Program.olsdos == 1 && !ExisteBox1(workOrder))
                    multiplicador = plan;


                var conn = HanaConnectionManager.OpenConnection();

                // Unlike the first method, this failure path leaves Program.chequeo unchanged.
                if (conn == null || conn.State != ConnectionState.Open)
                {
                    MostrarMensajeTemporal("❌ No se pudo establecer la conexión con SAP HANA.", 2);
                    return null;
                }

                // Stock is summed per item and bin across WIP01, WIP02 and WIP03 and matched on
                // item plus the line's bin code, with no stock giving 0. DifCantd is stock minus
                // BOM quantity times the multiplier. Stock 500, BOM 2 and multiplier 240 give 500
                // - 480 = 20, and a negative value means the bin holds less than needed.
                string query = @"
        SELECT
            PRODORDR.""U_O_ORDRNO""   AS ""WO"",
            PM.""U_O_COMPID""         AS ""Componente"",
            PM.""U_O_ITEMDESC""       AS ""Descripcion"",
            PM.""U_O_PLNISSQTY""      AS ""CantPln"",
            PM.""U_O_ACTISSQTY""      AS ""CantAct"",
            PM.""U_O_BALQTY""         AS ""CantBal"",
            PM.""U_O_ISSWH""          AS ""Almacen"",
            PM.""U_O_ISSBIN""         AS ""Ubicacion"",
            PM.""U_O_UOM""            AS ""MatUnd"",
            PM.""U_O_BOMLNQTY""       AS ""MatUndBOM"",

            -- Stock disponible en almacén (calculado en SAP HANA)
            COALESCE(ST.""TotalQty"", 0)                             AS ""CantDisAlm"",

            -- Diferencia = stock - (BOM_qty * multiplicador)
            COALESCE(ST.""TotalQty"", 0) - (PM.""U_O_BOMLNQTY"" * ?) AS ""DifCantd""

        FROM ""@OPTM_PRODORDR"" AS PRODORDR
        INNER JOIN ""@OPTM_PRODMAT"" AS PM
            ON PRODORDR.""DocEntry"" = PM.""DocEntry""

        -- Subquery de stock: agrupa por ItemCode+BinCode solo en WIP02/WIP03
        LEFT JOIN (
            SELECT
                T0.""ItemCode"",
                T1.""BinCode"",
                SUM(T0.""OnHandQty"") AS ""TotalQty""
            FROM OIBQ T0
            INNER JOIN OBIN T1 ON T0.""BinAbs"" = T1.""AbsEntry""
            WHERE T0.""WhsCode"" IN ('WIP01','WIP02','WIP03')
            GROUP BY T0.""ItemCode"", T1.""BinCode""
        ) AS ST
            ON  ST.""ItemCode"" = PM.""U_O_COMPID""
            AND ST.""BinCode""  = PM.""U_O_ISSBIN""

        WHERE PRODORDR.""U_O_ORDRNO"" = ?";

                DataTable dt = new DataTable();



                using (var cmd = new OdbcCommand(query, conn))
                {
                    // The multiplier marker appears in the SELECT list before the WHERE marker, so
                    // it must be added first.
                    cmd.Parameters.AddWithValue("?", multiplicador);  // 🔁 multiplicador en lugar de snp
                    cmd.Parameters.AddWithValue("?", workOrder);

                    using (var adapter = new OdbcDataAdapter(cmd))
                    {
                        adapter.Fill(dt);
                    }
                }

                // The connection is closed only on this success path.
                HanaConnectionManager.CloseConnection();


                return dt;
            }
            catch (Exception ex)
            {
                Console.WriteLine("❌ Error en ObtenerDatosPorWorkOrder: " + ex);
                // Errors here go only to the console; no temporary message is shown, and the
                // caller receives null.
                return null;
            }
        }

    }
}
