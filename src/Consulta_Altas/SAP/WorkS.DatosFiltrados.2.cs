/*
 * Reads production-order data from SAP HANA over ODBC and returns it as a DataTable.
 * ObtenerDatosFiltradosPorNumeroParte picks the single eligible work order for a part number,
 * using one of two SQL queries chosen by Program.olsdos. It then checks that row (pallet multiple,
 * RAN, part number against ItemCode, SNP) and stores the chosen SNP in Program.snp.
 * ObtenerDatosPorWorkOrder lists one work order's material lines with bin stock and a
 * stock-minus-requirement difference. Both methods take their connection from
 * HanaConnectionManager and read the shared Program.olsdos flag. The first method also reads
 * Program.modo and writes Program.snp and Program.chequeo.
 */
using System;
using System.Data;
using System.Data.Odbc; // Para SAP HANA
using System.Windows.Forms;
using BelreVex.Administrador.k;
using BelreVex.Consulta_Altas.PLC;
using BelreVex.Consulta_Altas.SAP;
using BelreVex.EmpaqeClass;

namespace BelreVex.Consulta_Altas.SAP
{
    /// <summary>
    /// Clase responsable de las consultas a SAP (HANA/S2).
    /// </summary>
    public partial class WorkS
    {

        /// <summary>
        /// Obtiene datos de orden de producción desde SAP filtrando por número de parte.
        /// </summary>
        /// <param name="searchText">Número de parte a consultar.</param>
        /// <param name="ols">Código cliente en reemplazo de 'OLS'.</param>
        public static DataTable ObtenerDatosFiltradosPorNumeroParte(string searchText, string ols = "C001", int salt = 0, bool mostrarDiagnostico = true)
        {
            // === Validación de entrada nula/blanca ===
            if (string.IsNullOrWhiteSpace(searchText))
            {
                // A blank part number returns an empty table rather than null, so no connection is
                // opened and Program.chequeo is left unchanged.
                if (mostrarDiagnostico)
                    MostrarMensajeTemporal("⚠️ Número de parte vacío. No se puede consultar SAP sin una pieza válida.", 2);

                Console.WriteLine("[WARN] ObtenerDatosFiltradosPorNumeroParte cancelado: searchText vacío.");
                return new DataTable(); // Tabla vacía es más segura que null
            }

            try
            {


                // The connection comes from HanaConnectionManager. This method never closes it;
                // ObtenerDatosPorWorkOrder closes it through CloseConnection after its own query.
                OdbcConnection conn = HanaConnectionManager.OpenConnection();
                if (conn == null || conn.State != ConnectionState.Open)
                {
                    if (mostrarDiagnostico)
                        MostrarMensajeTemporal("❌ No se pudo establecer la conexión con SAP HANA. al obtener datos filtrados por numero de parte", 2);
                    // Program.chequeo is set to 1 on connection failure here, before Fill and in
                    // the catch block. It is not set on the validation rejections further down,
                    // which also return null.
                    Program.chequeo = 1;
                    return null;
                }



                Console.WriteLine("CLIENTE " + ols);

                string query = "";
                string filterSnp = "";

                // Only the olsdos 1 query appends filterSnp. It keeps a work order only if at
                // least one full pack is still open. Example: plan 1000, passed 960, SNP 50 gives
                // FLOOR(40/50)=0, so the order is dropped; passed 900 gives FLOOR(100/50)=2, so it
                // is kept. NULLIF turns a zero SNP into NULL, and the NULL comparison drops the
                // row. Any nonzero salt switches the divisor to the SNP ALTER column.
                if (salt == 0)
                {
                    // Caso normal: SNP primario
                    filterSnp = @"
    AND FLOOR(
        (c.""FGCantPlan"" - (COALESCE(s.""PassedQtySum"",0) ))
        / NULLIF(c.""SNP"",0)
    ) >= 1 ";
                }
                else
                {
                    // Caso alterno: SNP ALTER
                    filterSnp = @"
    AND FLOOR(
        (c.""FGCantPlan"" - (COALESCE(s.""PassedQtySum"",0) ))
        / NULLIF(c.""SNP ALTER"",0)
    ) >= 1 ";
                }


                // The two queries return different column sets. Everything below that reads
                // U_OPTM_RAN, SHIPDATE, ItemCode, QuantityRealese or CardCode is guarded by the
                // same olsdos check.
                if (Program.olsdos == 1)
                {
                    Console.WriteLine("ENTRANDO A CHECAR FINES FINES 0");


                    // The cte keeps scheduled production orders in status 2 or 6 for the part
                    // whose sales order belongs to the customer code in ols. It keeps only the
                    // sales-order line with the latest ship date. WorkOrderNumeric drops the first
                    // two characters and leading zeros, so "AB000123" gives 123 and an all-zero
                    // remainder gives 0. CreateTime4 left-pads to four digits, so 930 gives "0930"
                    // and CreateTime becomes 09:30:00. sfes sums passed plus rejected quantity per
                    // work order. jph_cte keeps one row per product from its newest
                    // non-discontinued routing revision. eligibles orders by ship date, PO line,
                    // creation date, time and work-order number, so rn = 1 yields at most one row.
                    query = @"WITH cte AS (
  SELECT
    PH.""U_O_ORDRNO""                 AS ""Work Order"",
    COALESCE(TO_INTEGER(NULLIF(LTRIM(SUBSTR(PH.""U_O_ORDRNO"",3),'0'), '')),0) AS ""WorkOrderNumeric"",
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
    LPAD(REPLACE(TO_VARCHAR(COALESCE(PH.""CreateTime"",0)), ',', ''), 4, '0') AS ""CreateTime4"",
    CAST(
      SUBSTR(LPAD(REPLACE(TO_VARCHAR(COALESCE(PH.""CreateTime"",0)), ',', ''),4,'0'),1,2) || ':' ||
      SUBSTR(LPAD(REPLACE(TO_VARCHAR(COALESCE(PH.""CreateTime"",0)), ',', ''),4,'0'),3,2) || ':00'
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
    AND (c.""FGCantOK"" + c.""FGCantScr"") < c.""FGCantPlan"" " + filterSnp + @"
)
SELECT 
  ""Work Order"", ""Número Parte"", ""Descripción"", ""SNP ALTER"", ""SNP"", ""Unid por Pallet"",
  ""FGAlm"", ""FGCantPlan"", ""FGCantOK"", ""FGCantScr"", ""EtiquetaIndividual"",
  ""OLS"", ""DescEtiquSimp"", ""U_OPTM_RAN"", ""U_PO"", ""U_PO_Line"", ""QuantityRealese"",
  TO_VARCHAR(""SHIPDATE"") AS ""SHIPDATE"",
  ""CardCode"", ""CreateDate"", ""CreateTimeRaw"", ""CreateTime4"", ""CreateTime"",
  ""DocNum"", ""ItemCode"", ""PassedQtySum"", ""JPH"" ,rn FROM eligibles WHERE rn = 1 ORDER BY rn;";


                }
                else
                {

                    // This query has no customer filter and does not use filterSnp, so salt has no
                    // effect on the SQL here. The oldest work order by creation date, four-digit
                    // creation time and numeric work-order number wins. SHIPDATE is computed but
                    // not returned. Like the other query, it returns at most one row.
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
        LPAD(REPLACE(TO_VARCHAR(COALESCE(PRODORDR.""CreateTime"",0)), ',', ''), 4, '0') AS ""CreateTime4"",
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
FROM eligibles WHERE rn = 1;";

                }






                // The connection state is checked a second time right before Fill. Failure here
                // shows the message regardless of mostrarDiagnostico.
                DataTable dt = new DataTable();


                // ✅ Verificar conexión antes de Fill
                if (conn == null || conn.State != ConnectionState.Open)
                {
                    MostrarMensajeTemporal("❌ Conexión HANA perdida antes de Fill.", 2);
                    Program.chequeo = 1;
                    return null;
                }

                // ODBC binds "?" markers by position, so the parameter names are ignored and only
                // the order of adding counts.
                using (OdbcCommand cmd = new OdbcCommand(query, conn))
                {
                    // The four values match the markers in the olsdos 1 query in order: part and
                    // customer in the sales-order subquery, then part, then customer in the outer
                    // filter. A null ols is sent as an empty string.
                    if (Program.olsdos == 1)
                    {
                        cmd.Parameters.AddWithValue("?", searchText);
                        cmd.Parameters.AddWithValue("?", ols ?? string.Empty);
                        cmd.Parameters.AddWithValue("?", searchText);
                        cmd.Parameters.AddWithValue("?", ols ?? string.Empty);
                    }
                    else
                    {
                        // The other query has a single marker, the part number.
                        cmd.Parameters.AddWithValue("?", searchText);
                    }

                    using (OdbcDataAdapter adapter = new OdbcDataAdapter(cmd))
                    {
                        adapter.Fill(dt);
                    }
                }




                // No eligible work order yields an empty table, while failures and rejections
                // yield null, so callers can tell the two apart.
                if (dt.Rows.Count == 0)
                {
                    return dt;
                }

                // Only the first row is used, which matches the single rn = 1 row the queries
                // return.
                DataRow row = dt.Rows[0];

                // Conversión de FGCantPlan a Int32
                int fgCantPlanInt32 = Convert.ToInt32(row["FGCantPlan"]);

                // Conversión de Unid por Pallet a Int32
                int unidPorPalletInt32 = Convert.ToInt32(row["Unid por Pallet"]);



                // A DBNull in FGCantPlan or Unid por Pallet makes the Convert calls above throw
                // InvalidCastException. The catch block reports that as missing SAP data.
                string workOrder = row["Work Order"].ToString();
                double fgCantPlan = Convert.ToDouble(row["FGCantPlan"]);
                double fgCantOK = Convert.ToDouble(row["FGCantOK"]);
                double fgCantScr = Convert.ToDouble(row["FGCantScr"]);
                // JPH comes from a LEFT JOIN and can be DBNull; ToString then gives an empty
                // string, which is only logged.
                string jph = row["JPH"].ToString();
                Console.WriteLine("JPH " + jph);

                if (Program.olsdos == 1)
                {



                    // SHIPDATE was converted to text in SQL. The row is rejected only when that
                    // text equals this exact marker string.
                    string shipDateStr = row["SHIPDATE"].ToString();
                    if (shipDateStr == "NO-WORKORDER-SHIPDATE")
                    {
                        MostrarMensajeTemporal("❌ Error hay Fechas Repetidas de SHIPDATE de diferente WorkOrder.", 5);
                        return null;
                    }


                    // Imprimir
                    Console.WriteLine(
                        $"Work Order:          {row["Work Order"]}\n" +
                        $"Número Parte:        {row["Número Parte"]}\n" +
                        $"Descripción:         {row["Descripción"]}\n" +
                        $"Unid por Pallet:     {row["Unid por Pallet"]}\n" +
                        $"SNP:                 {row["SNP"]}\n" +
                        $"SNP ALTERR:                 {row["SNP ALTER"]}\n" +
                        $"FGAlm:               {row["FGAlm"]}\n" +
                        $"FGCantPlan:          {row["FGCantPlan"]}\n" +
                        $"FGCantOK:            {row["FGCantOK"]}\n" +
                        $"FGCantScr:           {row["FGCantScr"]}\n" +
                        $"DescEtiquSimp:       {row["DescEtiquSimp"]}\n" +
                        $"U_OPTM_RAN:          {row["U_OPTM_RAN"]}\n" +
                        $"U_PO:                {row["U_PO"]}\n" +
                        $"U_PO_Line:           {row["U_PO_Line"]}\n" +
                        $"QuantityRealese:     {row["QuantityRealese"]}\n" +
                        $"SHIPDATE:            {row["SHIPDATE"]}\n" +
                        $"CardCode:            {row["CardCode"]}\n" +
                        $"CreateDate:          {row["CreateDate"]}\n" +
                        $"DocNum:              {row["DocNum"]}\n" +
                        $"ItemCode:            {row["ItemCode"]}\n" +
                         $"JPH:                  {row["JPH"]}\n" +
                        new string('-', 60)
                    );
                }




                // balance and restante are computed only for the debug log below. Availability is
                // decided in SQL by the eligibles filter.
                Console.WriteLine("work order :" + workOrder);

                // Calcular el balance
                double balance = fgCantOK + fgCantScr;
                // Example: plan 1000, OK 600, scrap 40 gives balance 640 and restante 360.
                double restante = fgCantPlan - balance;

                Console.WriteLine(
                    $"[DEBUG] FGCantPlan = {fgCantPlan}\n" +
                    $"        FGCantOK+FGCantScr = {fgCantOK} + {fgCantScr} = {balance}\n" +
                    $"        Restante (Plan - Balance) = {restante}"
                );




                // The checks in this block run only for the olsdos 1 query, whose columns they
                // read.
                if (Program.olsdos == 1)
                {


                    // 1) Parsear a double y capturar error si no se puede convertir
                    if (!double.TryParse(row["QuantityRealese"].ToString(), out double quantityRelease))
                    {
                        // Reached when QuantityRealese text does not parse as a double. Otherwise
                        // the parsed value is only logged.
                        MostrarMensajeTemporal("❌ Error al leer cantidades desde SAP.", 5);
                        Console.WriteLine("[ERROR] No se pudo parsear QuantityRealese o FGCantPlan.");
                        return null;
                    }
                    Console.WriteLine($"[DEBUG] QuantityRealese = {quantityRelease}");
                    Console.WriteLine($"[DEBUG] FGCantPlan     = {fgCantPlanInt32}");


                    // The pallet check below uses the integer conversions made right after reading
                    // the row.
                    int UnidPorPLl = unidPorPalletInt32;


                    // plan unidades
                    int PLAN = fgCantPlanInt32;


                    // UnidPorPLl <= 0 is tested first so the modulo never divides by zero. Example
                    // outside the FRONTIER and VENTILAS modes: plan 1200 with 400 per pallet
                    // passes (1200 % 400 = 0), while plan 1000 is rejected (1000 % 400 = 200). In
                    // those two modes a mismatch is not blocked.
                    if ((UnidPorPLl <= 0 ||
                        PLAN % UnidPorPLl != 0) &&
                        (Program.modo != "FRONTIER" && Program.modo != "VENTILAS"))
                    {

                        MostrarMensajeTemporal(
                                "❌ Discrepancia en cantidades:\n" +
                                $" • Unidad por Pallet:   {UnidPorPLl}\n" +
                                $" • Planificado:         {PLAN}\n\n" +
                                "Operación cancelada.", 5);
                        Console.WriteLine("❌ Operación cancelada por discrepancia de cantidades.");
                        return null;
                    }

                    // Both values are trimmed before IsRanValidForWo is called, so surrounding
                    // spaces from SAP do not affect the check.
                    string currentRan = row["U_OPTM_RAN"]?.ToString().Trim();
                    string currentWo = row["Work Order"]?.ToString().Trim(); // ya viene del SELECT de tu CTE

                    // A blank RAN skips the check entirely; only a non-blank RAN for which
                    // IsRanValidForWo returns false cancels the query.
                    if (!string.IsNullOrWhiteSpace(currentRan))
                    {
                        if (!IsRanValidForWo(currentRan, currentWo))
                        {
                            Console.WriteLine($"❌ ERROR: el RAN '{currentRan}' ya está registrado en otra WO. Intento usarlo en la WO '{currentWo}'.");

                            MostrarMensajeTemporal(
                                $"❌ El RAN «{currentRan}» ya existe en otra WO distinta.",
                                5
                            );


                            return null;
                        }
                    }
                }



                Console.WriteLine("✅ Cantidades coinciden. Continuando…");


                if (Program.olsdos == 1)
                {
                    // Obtén los dos campos a comparar
                    string partNumberFromU = row["Número Parte"].ToString();  // U_O_PRODID
                    // ItemCode here is the sales-order line's ItemCode (RDR1), although its
                    // comment mentions OITM.
                    string itemCodeSap = row["ItemCode"].ToString();        // OITM.ItemCode

                    // Depuración opcional
                    Console.WriteLine($"[DEBUG] Número Parte (SAP) = {partNumberFromU}");
                    // The comparison below is exact, case-sensitive string equality with no
                    // trimming.
                    Console.WriteLine($"[DEBUG] ItemCode     (SAP) = {itemCodeSap}");

                    // Comparación exacta (chequear mayúsculas/minúsculas, espacios extra, etc.)
                    if (partNumberFromU != itemCodeSap)
                    {
                        MostrarMensajeTemporal(
                            $"❌ Discrepancia en Part Number vs ItemCode:\n" +
                            $" • U_O_PRODID (Número Parte): {partNumberFromU}\n" +
                            $" • ItemCode:                    {itemCodeSap}\n\n" +
                            "Operación cancelada.", 5);
                        Console.WriteLine("❌ Operación cancelada por mismatch de part number.");
                        return null;
                    }




                    // ---------- Chequeo de cantidad planificada vs SNP ----------
                    // (Usamos variables de SAP, NO de MySQL)
                    //    - planFromSap: convertir row["FGCantPlan"] a double
                    //    - snpFromSap:  convertir row["SNP"] a double o int

                    // Obtener valores únicamente de SAP:

                    if (!double.TryParse(row["FGCantPlan"].ToString(), out double charplanFromSap) ||
                        !double.TryParse(row["SNP"].ToString(), out double charsnpFromSap) ||
                        charsnpFromSap == 0)
                    {
                        // Reached when FGCantPlan or SNP text does not parse as a double, or SNP
                        // parses to 0. This blocks whenever olsdos is 1, even when salt selects
                        // the alternate SNP. The parsed values are only logged.
                        MostrarMensajeTemporal("❌ Error al leer SNP o cantidad planificada desde SAP.", 5);
                        Console.WriteLine("[ERROR] No se pudo parsear FGCantPlan o SNP (ó SNP = 0).");
                        return null;
                    }
                    Console.WriteLine($"[DEBUG] FGCantPlan = {charplanFromSap}");
                    Console.WriteLine($"[DEBUG] SNP         = {charsnpFromSap}");





                }


                // The SNP checks below run for both query variants, because both select SNP and
                // SNP ALTER.
                var nump = dt.Rows[0]["Número Parte"].ToString().Trim();
                int snpNormal = 0; // valor por defecto
                int snpAlter = 0;


                // === Acceso seguro a SNP normal ===
                // Solo deshabilita SNP con 0 en modo NO alterno
                if (!dt.Rows[0].IsNull("SNP"))
                {
                    // With salt 0, Program.snp is assigned before the zero check, so a rejected
                    // zero SNP still leaves Program.snp at 0.
                    snpNormal = Convert.ToInt32(dt.Rows[0]["SNP"]);

                    if (salt == 0)
                    {
                        Program.snp = snpNormal;
                        if (snpNormal == 0)
                        {
                            MostrarMensajeTemporal("EL SNP PRIMARIO ES 0 CONTACTE A SU SUPERVISOR Y CONTROL DE PRODUCCION", 2);
                            return null;
                        }
                        
                    }

                }
                else if (salt == 0)
                {
                    // A NULL primary SNP gets the same rejection as a zero one, but only when salt
                    // is 0.
                    MostrarMensajeTemporal("EL SNP PRIMARIO ES 0 CONTACTE A SU SUPERVISOR Y CONTROL DE PRODUCCION", 2);
                    return null;
                }

                // === Acceso seguro a SNP alterno ===

                if (!dt.Rows[0].IsNull("SNP ALTER"))
                {
                    // SNP ALTER is converted whenever it is present, even with salt 0, where the
                    // value is only logged.
                    snpAlter = Convert.ToInt32(dt.Rows[0]["SNP ALTER"]);

                    // Solo se asigna a Program.snp si salt == 1 (modo alterno)
                    if (salt == 1)
                    {
                        // With salt 1, Program.snp takes the alternate value before its zero
                        // check, the same as the primary case.
                        Program.snp = snpAlter;
                        if (snpAlter == 0)
                        {
                            MostrarMensajeTemporal("EL SNP ALTERNO ES 0 CONTACTE A SU SUPERVISOR Y CONTROL DE PRODUCCION", 2);
                            return null;
                        }
                    }
                    Console.WriteLine("SNP ALTER : " + snpAlter.ToString());

                }

                // Solo bloquea si es salt == 1 (modo ALTERNO) y SNP alterno es 0
                if (salt == 1)
                {
                    // This repeats the zero test so that a NULL SNP ALTER, which leaves snpAlter
                    // at 0, is also rejected when salt is 1. With salt values other than 0 or 1,
                    // Program.snp is left unchanged and neither SNP check blocks.
                    if (snpAlter == 0)
                    {
                        MostrarMensajeTemporal("EL SNP ALTERNO ES 0 CONTACTE A SU SUPERVISOR Y CONTROL DE PRODUCCION", 2);
                        return null;
                    }
                }



                Console.WriteLine("SNP NORMAL : " + snpNormal.ToString());
                Console.WriteLine("SNP ALTER : " + snpAlter.ToString());



                // Si llegaste aquí, asumimos que los dos SNP son válidos.
                Console.WriteLine("✅ SNP de SAP coincide con el de MySQL. Continuando…");

                // The returned table is the query result itself. Only Program.snp (for salt 0 or
                // 1) is changed as a side effect.
                return dt;
            }
            catch (Exception ex)
            {
                // Any exception, including conversion errors on NULL columns above, ends here.
                // Program.chequeo is set to 1 and null is returned.
                Console.WriteLine("ERORR SAP " + ex);

                Program.chequeo = 1;




                // 💡 Manejo específico para DBNull.Value
                if (ex is InvalidCastException && ex.Message.Contains("DBNull"))
                {
                    // Only the label in the message depends on salt: 0 reads as primary, anything
                    // else as alternate. The DBNull test relies on the text of the exception
                    // message.
                    string tipoSNP = salt == 0 ? "SNP PRIMARIO" : "SNP ALTERNO";

                    MostrarMensajeTemporal(
                        "❌ DATO FALTANTE EN SAP\n\n" +
                        $"Número de parte: {searchText}\n" +
                        $"Cliente: {ols}\n" +
                        $"Tipo: {tipoSNP}\n\n" +
                        "SAP regresó un valor vacío o NULL.\n" +
                        "Revise el SNP, Unidades por Pallet o cantidades de la Work Order NORMAS DE EMPAQUE",
                        8
                    );
                }
                else
                {
                    // Manejo genérico para otros errores
                    MostrarMensajeTemporal(
                        $"❌ Error al consultar información en SAP.\n\n" +
                        $"Número de parte: {searchText}\n" +
                        $"Cliente: {ols}\n\n" +
                        $"Detalle: {ex.Message}",
                        8
                    );
                }

                // Both catch branches show the message for 8 seconds regardless of
                // mostrarDiagnostico.
                return null;


            }
        }



        /// <summary>
        /// Lists the material lines of one work order. Each line gets its bin stock in WIP02 or
        /// WIP03 and the difference between that stock and the BOM quantity times a multiplier. The
        /// multiplier is snp, or plan under the condition below. Returns null on connection failure
        /// or any exception.
        /// </summary>
        public static DataTable ObtenerDatosPorWorkOrder(string workOrder, int snp, int plan = 0)
        {

            // When this mode check returns true, the whole query is delegated to
            // ObtenerDatosPorWorkOrderNativaSap with the same arguments, and nothing below runs.
            if (Program.ModoNewBackflushActivo())
                return ObtenerDatosPorWorkOrderNativaSap(workOrder, snp, plan);

            try
            {
                // Si tienes la lógica para decidir entre snp y plan:
                int snpCalculado = snp; // O la variable que decidas
                // When olsdos is 1 and ExisteBox1 returns false for the work order, the multiplier
                // becomes plan instead of snp. Example: snp 50, plan 1000 gives 1000. With the
                // default plan 0, the requirement becomes 0 and DifCantd equals the stock.
                if (Program.olsdos == 1 && !ExisteBox1(workOrder))
                    snpCalculado = plan;


                // 1. Obtener conexión
                OdbcConnection conn = HanaConnectionManager.OpenConnection();
                if (conn == null || conn.State != ConnectionState.Open)
                {
                    // Unlike the part-number query, this failure does not set Program.chequeo.
                    MostrarMensajeTemporal("❌ No se pudo establecer la conexión con SAP HANA.", 2);
                    return null;
                }

                // 2. Construir la consulta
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
            WHERE T0.""WhsCode"" IN ('WIP02','WIP03')
            GROUP BY T0.""ItemCode"", T1.""BinCode""
        ) AS ST
            ON  ST.""ItemCode"" = PM.""U_O_COMPID""
            AND ST.""BinCode""  = PM.""U_O_ISSBIN""

        WHERE PRODORDR.""U_O_ORDRNO"" = ?";

                // 3. Ejecutar la consulta
                DataTable dt = new DataTable();
                // The stock subquery sums OnHandQty per item and bin code in the two WIP
                // warehouses, and is joined on the component and its issue bin. A component with
                // no stock there gets 0. Example: stock 500, BOM line quantity 0.5, multiplier
                // 1000 gives DifCantd 500 - 500 = 0.
                using (OdbcCommand cmd = new OdbcCommand(query, conn))
                {
                    // The multiplier is added first because its marker appears in the SELECT list,
                    // before the work-order marker in the WHERE clause.
                    cmd.Parameters.AddWithValue("?", snpCalculado);
                    cmd.Parameters.AddWithValue("?", workOrder);

                    using (OdbcDataAdapter adapter = new OdbcDataAdapter(cmd))
                    {
                        adapter.Fill(dt);
                    }

                }
                // 4. Cerrar la conexión
                HanaConnectionManager.CloseConnection();

                // 5. Retornar la DataTable
                return dt;
            }
            catch (Exception ex)
            {
                // Errors are only written to the console, with no timed message and no change to
                // Program.chequeo, and null is returned.
                Console.WriteLine("❌ Error en ObtenerDatosPorWorkOrder: " + ex);
                return null;
            }
        }








    }
}
