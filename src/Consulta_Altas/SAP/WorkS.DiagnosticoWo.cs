using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Linq;

namespace BelreVex.Consulta_Altas.SAP
{
    public partial class WorkS
    {
        /// <summary>
        /// Returns null rather than an empty table when SQLite yields no models or HANA cannot be
        /// opened, and shows a temporary message in each case, so callers must check for null.
        /// </summary>
        public static DataTable ObtenerWOsAbiertasSap()
        {
            List<string> modelosSQLite = ConsultaModelo.ObtenerModelosYModelosClienteDesdeSQLite();

            if (modelosSQLite.Count == 0)
            {
                MostrarMensajeTemporal("❌ No hay modelos en SQLite para buscar.", 3);
                return null;
            }

            using (var connection = HanaConnectionManager.OpenConnection())
            {
                if (connection == null || connection.State != ConnectionState.Open)
                {
                    MostrarMensajeTemporal("❌ No se pudo conectar a SAP HANA.", 3);
                    return null;
                }

                // Builds one ? placeholder per model, so three models give "?,?,?". ODBC binds by
                // position, so the "@p" names added below do not matter; only the list order does.
                string inClause = string.Join(",", Enumerable.Repeat("?", modelosSQLite.Count));

                // WorkOrderNumeric skips the first two characters and the leading zeros, so
                // "WO00123" becomes 123, and an all-zero suffix becomes '' and then NULL and then
                // 0. CreateTime4 strips commas and left-pads the time to four digits (930 gives
                // "0930") so that it casts cleanly for sorting. The final row number orders by
                // date, time and then numeric order.
                string query = @"
WITH cte AS (
  SELECT
    PH.""U_O_ORDRNO"" AS ""Work Order"",
    COALESCE(TO_INTEGER(NULLIF(LTRIM(SUBSTR(PH.""U_O_ORDRNO"", 3), '0'), '')), 0) AS ""WorkOrderNumeric"",
    PH.""U_O_PRODID"" AS ""Número Parte"",
    PH.""U_O_PRODDESC"" AS ""Descripción"",
    I.""U_SNP_ALTERNATIVE"" AS ""SNP ALTER"",
    I.""U_MINIPACK"" AS ""SNP"",
    I.""U_OPTM_PCSBYPALLET"" AS ""Unid por Pallet"",
    PH.""U_O_FGWHSEID"" AS ""FGAlm"",
    PH.""U_O_ORDRQTY"" AS ""FGCantPlan"",
    PH.""U_O_PASSEDQTY"" AS ""FGCantOK"",
    PH.""U_O_REJQTY"" AS ""FGCantScr"",
    COALESCE((SELECT SUM(S.""OPTM_PASSEDQTY"") FROM ""OPTM_SFES_MO"" S WHERE S.""OPTM_WO"" = PH.""U_O_ORDRNO""), 0) AS ""SFES OK"",
    COALESCE((SELECT SUM(S.""OPTM_REJCTDQTY"") FROM ""OPTM_SFES_MO"" S WHERE S.""OPTM_WO"" = PH.""U_O_ORDRNO""), 0) AS ""SFES Rechazado"",
    PH.""CreateDate"" AS ""CreateDate"",
    PH.""CreateTime"" AS ""CreateTimeRaw"",
    LPAD(REPLACE(TO_VARCHAR(COALESCE(PH.""CreateTime"", 0)), ',', ''), 4, '0') AS ""CreateTime4""
  FROM ""@OPTM_PRODORDR"" PH
  LEFT JOIN ""OITM"" I ON I.""ItemCode"" = PH.""U_O_PRODID""
  WHERE PH.""U_OPTM_SCHEDULED"" = '1'
    AND PH.""U_O_STATUS"" IN ('2', '6')
    AND PH.""U_O_PRODID"" IN (" + inClause + @")
),
ordenadas AS (
  SELECT c.*,
    ROW_NUMBER() OVER (
      ORDER BY c.""CreateDate"" ASC,
               CAST(c.""CreateTime4"" AS INTEGER) ASC,
               c.""WorkOrderNumeric"" ASC
    ) AS rn
  FROM cte c
)
SELECT
  ""Work Order"", ""Número Parte"", ""Descripción"", ""SNP ALTER"", ""SNP"", ""Unid por Pallet"",
  ""FGAlm"", ""FGCantPlan"", ""FGCantOK"", ""FGCantScr"", ""SFES OK"", ""SFES Rechazado"",
  ""CreateDate"", rn
FROM ordenadas
ORDER BY rn;";

                // Fill creates the columns from the query aliases, so callers read cells by names
                // such as "Work Order" and "FGCantPlan".
                DataTable table = new DataTable();
                using (OdbcCommand command = new OdbcCommand(query, connection))
                {
                    for (int i = 0; i < modelosSQLite.Count; i++)
                        command.Parameters.AddWithValue("@p" + i, modelosSQLite[i]);

                    using (OdbcDataAdapter adapter = new OdbcDataAdapter(command))
                    {
                        adapter.Fill(table);
                    }
                }

                // Closes through the manager as well as by disposing the connection at the end of
                // the using block.
                HanaConnectionManager.CloseConnection();
                return table;
            }
        }

        /// <summary>
        /// With blank text it searches every station model; otherwise it searches only the typed
        /// text as one exact part number, not as a pattern. An empty DataTable with no columns is
        /// returned when there are no parts or no connection.
        /// </summary>
        public static DataTable BuscarWOsNewBackflushParaDiagnostico(string texto, bool olsDos, int limite = 20)
        {
            var resultado = new DataTable();
            string filtro = (texto ?? string.Empty).Trim();
            var partes = string.IsNullOrWhiteSpace(filtro)
                ? ConsultaModelo.ObtenerModelosYModelosClienteDesdeSQLite() ?? new List<string>()
                : new List<string> { filtro };
            // Trims each part, drops blanks and removes case-insensitive duplicates, so repeated
            // models do not add extra placeholders.
            partes = partes.Where(parte => !string.IsNullOrWhiteSpace(parte)).Select(parte => parte.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Returning here skips the HANA query entirely, because an empty IN list would not be
            // valid SQL.
            if (partes.Count == 0) return resultado;

            using (var connection = HanaConnectionManager.OpenConnection())
            {
                if (connection == null || connection.State != ConnectionState.Open) return resultado;
                string inPartes = string.Join(",", Enumerable.Repeat("?", partes.Count));
                // Clamps the row limit to the range 1 to 150, so 0 gives 1, 500 gives 150 and 20
                // stays 20; it is safe to interpolate because it is an int.
                int max = Math.Max(1, Math.Min(limite, 150));
                // Estado BOM takes the first CASE branch that matches. An active BOM for the same
                // part, variant (default 'A') and warehouse gives ACTIVO; the same key with any
                // status gives INACTIVO; an active BOM in another warehouse gives OTRO WIP; an
                // active BOM under another variant gives OTRA VARIANTE; anything else gives
                // INEXISTENTE.
                string query = $@"
SELECT TOP {max}
  'WO' || TO_VARCHAR(W.""DocNum"") AS ""Work Order"", W.""ItemCode"" AS ""Número Parte"",
  COALESCE(W.""ProdName"", I.""ItemName"", W.""ItemCode"") AS ""Descripción"",
  W.""Warehouse"" AS ""WIP"", COALESCE(W.""U_BOM_VARIANT"", 'A') AS ""Variante BOM"",
  W.""Status"" AS ""Estatus SAP"", W.""PlannedQty"" AS ""FGCantPlan"",
  COALESCE(W.""CmpltQty"", 0) AS ""FGCantOK"", COALESCE(W.""RjctQty"", 0) AS ""FGCantScr"",
  COALESCE(W.""U_PO"", '') AS ""U_PO"", COALESCE(TO_VARCHAR(W.""U_PO_LINE""), '') AS ""U_PO_Line"",
  W.""PostDate"" AS ""CreateDate"",
  W.""CreateDate"" AS ""Fecha creación WO"",
  CASE WHEN EXISTS (SELECT 1 FROM ""@IT_BOM_VERSIONS"" H WHERE H.""U_NumberPart"" = W.""ItemCode"" AND H.""U_Variant"" = COALESCE(W.""U_BOM_VARIANT"", 'A') AND H.""U_Warehouse"" = W.""Warehouse"" AND H.""U_Status"" = 'ACTIVO') THEN 'ACTIVO'
       WHEN EXISTS (SELECT 1 FROM ""@IT_BOM_VERSIONS"" H WHERE H.""U_NumberPart"" = W.""ItemCode"" AND H.""U_Variant"" = COALESCE(W.""U_BOM_VARIANT"", 'A') AND H.""U_Warehouse"" = W.""Warehouse"") THEN 'INACTIVO'
       WHEN EXISTS (SELECT 1 FROM ""@IT_BOM_VERSIONS"" H WHERE H.""U_NumberPart"" = W.""ItemCode"" AND H.""U_Variant"" = COALESCE(W.""U_BOM_VARIANT"", 'A') AND H.""U_Status"" = 'ACTIVO') THEN 'OTRO WIP'
       WHEN EXISTS (SELECT 1 FROM ""@IT_BOM_VERSIONS"" H WHERE H.""U_NumberPart"" = W.""ItemCode"" AND H.""U_Status"" = 'ACTIVO') THEN 'OTRA VARIANTE'
       ELSE 'INEXISTENTE' END AS ""Estado BOM""
FROM ""OWOR"" W
INNER JOIN ""OITM"" I ON I.""ItemCode"" = W.""ItemCode""
WHERE W.""Warehouse"" = ?
  AND W.""ItemCode"" IN ({inPartes})
  AND W.""U_BOM_VERCODE"" = 1
  -- La ventana informativa solo enseña WOs abiertas y de máximo dos semanas.
  AND W.""Status"" IN ('P', 'R')
  AND W.""CreateDate"" >= ADD_DAYS(CURRENT_DATE, -14)
ORDER BY W.""DocNum"" ASC";

                using (var command = new OdbcCommand(query, connection))
                {
                    // The warehouse parameter must be added first because its ? comes before the
                    // IN list in the WHERE clause.
                    command.Parameters.Add("?", OdbcType.NVarChar, 20).Value = Program.WipPlanta ?? string.Empty;
                    foreach (var parte in partes) command.Parameters.Add("?", OdbcType.NVarChar, 100).Value = parte ?? string.Empty;
                    using (var reader = command.ExecuteReader())
                    {
                        // Copies the schema by hand as object columns. A blank name becomes
                        // "Columna"+i, and a repeated name gets "_"+i, so a second "X" at index 5
                        // becomes "X_5".
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            var nombre = reader.GetName(i);
                            if (string.IsNullOrWhiteSpace(nombre)) nombre = "Columna" + i;
                            if (resultado.Columns.Contains(nombre)) nombre += "_" + i;
                            resultado.Columns.Add(nombre, typeof(object));
                        }
                        while (reader.Read())
                        {
                            var row = resultado.NewRow();
                            for (int i = 0; i < reader.FieldCount; i++)
                                row[i] = reader.IsDBNull(i) ? DBNull.Value : reader.GetValue(i);
                            resultado.Rows.Add(row);
                        }
                    }
                }
            }

            // These derived columns are appended after the reader columns, so the index-based copy
            // above is not shifted.
            resultado.Columns.Add("Coincide modelo estación", typeof(string));
            resultado.Columns.Add("Completada", typeof(string));
            resultado.Columns.Add("Estado filtro", typeof(string));
            resultado.Columns.Add("Es NEWBACKFLUSH", typeof(string));
            var estacion = ConsultaModelo.ObtenerModelosYModelosClienteDesdeSQLite() ?? new List<string>();
            foreach (DataRow row in resultado.Rows)
            {
                // A row matches when any trimmed station model equals its part number, ignoring
                // case.
                bool coincide = estacion.Any(x => string.Equals(x?.Trim(), row["Número Parte"].ToString(), StringComparison.OrdinalIgnoreCase));
                double plan = ToDoubleSeguro(row["FGCantPlan"]);
                // Produced is good plus scrap, and Completada needs a positive plan, so a plan of
                // 0 never counts as complete.
                double good = ToDoubleSeguro(row["FGCantOK"]) + ToDoubleSeguro(row["FGCantScr"]);
                bool completa = plan > 0 && good >= plan;
                var motivos = new List<string>();
                if (!coincide) motivos.Add("parte no configurada en estación");
                // Any SAP status other than R is reported with its value, for example "WO no
                // liberada (P)".
                if (row["Estatus SAP"].ToString() != "R") motivos.Add("WO no liberada (" + row["Estatus SAP"]?.ToString() + ")");
                // The second condition also catches a plan of 0 with nothing produced, so such a
                // row gets "sin saldo disponible" while Completada stays "NO".
                if (completa || good >= plan) motivos.Add("sin saldo disponible");
                if (row["Estado BOM"].ToString() != "ACTIVO") motivos.Add("BOM " + row["Estado BOM"].ToString().ToLowerInvariant());
                // The PO and PO line checks apply only when olsDos is set.
                if (olsDos && string.IsNullOrWhiteSpace(row["U_PO"].ToString())) motivos.Add("PO vacía");
                if (olsDos && string.IsNullOrWhiteSpace(row["U_PO_Line"].ToString())) motivos.Add("PO Line vacía");
                row["Coincide modelo estación"] = coincide ? "SI" : "NO";
                row["Completada"] = completa ? "SI" : "NO";
                // Reasons are joined with " · "; a row with no reasons is marked "Disponible para
                // flujo".
                row["Estado filtro"] = motivos.Count == 0 ? "Disponible para flujo" : string.Join(" · ", motivos);
                row["Es NEWBACKFLUSH"] = "SI";
            }
            return resultado;
        }

        /// <summary>
        /// With blank text it lists recent orders for the station parts through an IN list.
        /// Otherwise it runs a substring LIKE search on order number and part, plus RAN, PO and PO
        /// line when olsDos is set. Either way, only orders created in the last month are returned.
        /// </summary>
        public static DataTable BuscarWOsParaDiagnostico(string texto, bool olsDos, int limite = 20)
        {
            var resultado = new DataTable();
            string filtro = (texto ?? string.Empty).Trim();
            bool sinFiltro = string.IsNullOrWhiteSpace(filtro);
            var partesEstacion = sinFiltro ? ConsultaModelo.ObtenerModelosYModelosClienteDesdeSQLite() : null;
            // The list is normalized even in filter mode, where it stays empty and is only used to
            // count placeholders.
            partesEstacion = (partesEstacion ?? new List<string>()).Where(parte => !string.IsNullOrWhiteSpace(parte)).Select(parte => parte.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (sinFiltro && partesEstacion.Count == 0) return resultado;

            using (var connection = HanaConnectionManager.OpenConnection())
            {
                if (connection == null || connection.State != ConnectionState.Open) return resultado;
                // Adds three more LIKE placeholders, and the olsDos branch below must supply three
                // matching values.
                string camposOls = olsDos
                    ? " OR COALESCE(R1.\"U_OPTM_RAN\", '') LIKE ? OR COALESCE(R1.\"U_PO\", '') LIKE ? OR COALESCE(TO_VARCHAR(R1.\"U_PO_Line\"), '') LIKE ? "
                    : string.Empty;
                // The sinFiltro branch needs one ? per station part. The filter branch needs two
                // ?, or five when olsDos is set.
                string where = sinFiltro
                    ? $"PH.\"U_O_PRODID\" IN ({string.Join(",", Enumerable.Repeat("?", partesEstacion.Count))})"
                    : $"PH.\"U_O_ORDRNO\" LIKE ? OR PH.\"U_O_PRODID\" LIKE ? {camposOls}";
                int max = Math.Max(1, Math.Min(limite, 150));
                // In filter mode the ORDER BY adds three more ? after those in WHERE. It ranks an
                // exact part match as 0, a part prefix as 1, an exact order number as 0 and
                // everything else as 2. Both modes then put eligible orders first: scheduled,
                // status 2 or 6, and, with olsDos, customer C001 with RAN, PO and PO line filled.
                string query = $@"
SELECT TOP {max}
  PH.""U_O_ORDRNO"" AS ""Work Order"", PH.""U_O_PRODID"" AS ""Número Parte"",
  PH.""U_O_PRODDESC"" AS ""Descripción"", PH.""U_OPTM_SCHEDULED"" AS ""Calendarizada"",
  PH.""U_O_STATUS"" AS ""Estatus OptiPro"", PH.""U_O_ORDRQTY"" AS ""FGCantPlan"",
  PH.""U_O_PASSEDQTY"" AS ""FGCantOK"", PH.""U_O_REJQTY"" AS ""FGCantScr"",
  COALESCE((SELECT SUM(S.""OPTM_PASSEDQTY"") FROM ""OPTM_SFES_MO"" S WHERE S.""OPTM_WO"" = PH.""U_O_ORDRNO""), 0) AS ""SFES OK"",
  COALESCE((SELECT SUM(S.""OPTM_REJCTDQTY"") FROM ""OPTM_SFES_MO"" S WHERE S.""OPTM_WO"" = PH.""U_O_ORDRNO""), 0) AS ""SFES Rechazado"",
  COALESCE((SELECT SUM(S.""OPTM_PASSEDQTY"" + S.""OPTM_REJCTDQTY"") FROM ""OPTM_SFES_MO"" S WHERE S.""OPTM_WO"" = PH.""U_O_ORDRNO""), 0) AS ""Producido SFES"",
  COALESCE(T2.""CardCode"", '') AS ""CardCode"", COALESCE(R1.""U_OPTM_RAN"", '') AS ""U_OPTM_RAN"",
  COALESCE(R1.""U_PO"", '') AS ""U_PO"", COALESCE(TO_VARCHAR(R1.""U_PO_Line""), '') AS ""U_PO_Line"",
  COALESCE(TO_VARCHAR(R1.""U_OPTM_SHIPDATE""), '') AS ""SHIPDATE"",
  CASE WHEN R1.""DocEntry"" IS NULL THEN 'NO' ELSE 'SI' END AS ""Línea SAP encontrada"",
  PH.""CreateDate"" AS ""CreateDate""
FROM ""@OPTM_PRODORDR"" PH
LEFT JOIN ""ORDR"" T2 ON TO_VARCHAR(T2.""DocNum"") = PH.""U_O_SODOCNUM""
LEFT JOIN ""RDR1"" R1 ON R1.""DocEntry"" = T2.""DocEntry""
  AND TO_VARCHAR(R1.""LineNum"") = TO_VARCHAR(PH.""U_O_SOLNNO"")
  AND R1.""ItemCode"" = PH.""U_O_PRODID""
WHERE ({where})
  -- El diagnóstico de WO abiertas solo muestra órdenes recientes; no afecta el selector operativo.
  AND PH.""CreateDate"" >= ADD_MONTHS(CURRENT_DATE, -1)
ORDER BY {(sinFiltro
    ? @"CASE WHEN PH.""U_OPTM_SCHEDULED"" = '1'
                    AND PH.""U_O_STATUS"" IN ('2','6')" + (olsDos ? @" AND COALESCE(T2.""CardCode"", '') = 'C001'
                             AND COALESCE(R1.""U_OPTM_RAN"", '') <> ''
                             AND COALESCE(R1.""U_PO"", '') <> ''
                             AND COALESCE(TO_VARCHAR(R1.""U_PO_Line""), '') <> ''" : string.Empty) + @" THEN 0 ELSE 1 END,
                PH.""CreateDate"" ASC,
                COALESCE(PH.""CreateTime"", 0) ASC,
                PH.""U_O_ORDRNO"" ASC"
    : @"CASE
          WHEN UPPER(PH.""U_O_PRODID"") = UPPER(?) THEN 0
          WHEN UPPER(PH.""U_O_PRODID"") LIKE UPPER(?) THEN 1
          WHEN UPPER(PH.""U_O_ORDRNO"") = UPPER(?) THEN 0
          ELSE 2
        END,
        CASE WHEN PH.""U_OPTM_SCHEDULED"" = '1'
                  AND PH.""U_O_STATUS"" IN ('2','6')" + (olsDos ? @" AND COALESCE(T2.""CardCode"", '') = 'C001'
                           AND COALESCE(R1.""U_OPTM_RAN"", '') <> ''
                           AND COALESCE(R1.""U_PO"", '') <> ''
                           AND COALESCE(TO_VARCHAR(R1.""U_PO_Line""), '') <> ''" : string.Empty) + @" THEN 0 ELSE 1 END,
        PH.""CreateDate"" ASC,
        COALESCE(PH.""CreateTime"", 0) ASC,
        PH.""U_O_ORDRNO"" ASC")};";
                using (var command = new OdbcCommand(query, connection))
                {
                    if (sinFiltro)
                    {
                        // Every parameter gets the same name; binding is positional, so each value
                        // fills the next ? in the IN list.
                        foreach (var parte in partesEstacion) command.Parameters.AddWithValue("@parteEstacion", parte);
                    }
                    else
                    {
                        // The search text is wrapped as "%text%" so it matches anywhere in the
                        // field.
                        string like = "%" + filtro + "%";
                        command.Parameters.AddWithValue("@wo", like);
                        command.Parameters.AddWithValue("@part", like);
                        if (olsDos)
                        {
                            command.Parameters.AddWithValue("@ran", like);
                            command.Parameters.AddWithValue("@po", like);
                            command.Parameters.AddWithValue("@line", like);
                        }
                        // Parámetros dedicados para mantener prioridades sin duplicarlos.
                        command.Parameters.AddWithValue("@parteExacta", filtro);
                        command.Parameters.AddWithValue("@partePrefijo", filtro + "%");
                        command.Parameters.AddWithValue("@woExacta", filtro);
                    }
                    using (var adapter = new OdbcDataAdapter(command)) adapter.Fill(resultado);
                }

                // In filter mode the station models are loaded here only to evaluate the rows,
                // because the query itself did not restrict by model.
                var partesModelo = sinFiltro ? partesEstacion
                    : (ConsultaModelo.ObtenerModelosYModelosClienteDesdeSQLite() ?? new List<string>())
                        .Where(parte => !string.IsNullOrWhiteSpace(parte)).Select(parte => parte.Trim())
                        .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                resultado.Columns.Add("Coincide modelo estación", typeof(string));
                resultado.Columns.Add("Estado filtro", typeof(string));
                resultado.Columns.Add("Completada", typeof(string));
                foreach (DataRow row in resultado.Rows)
                {
                    string parte = row["Número Parte"].ToString();
                    bool modeloOk = partesModelo.Any(x => string.Equals(x, parte, StringComparison.OrdinalIgnoreCase));
                    bool program = row["Calendarizada"].ToString() == "1";
                    string estatus = row["Estatus OptiPro"].ToString();
                    bool status = estatus == "2" || estatus == "6";
                    bool all = row["Línea SAP encontrada"].ToString() == "SI";
                    // The customer check passes automatically when olsDos is off.
                    bool client = !olsDos || row["CardCode"].ToString() == "C001";
                    double plan = ToDoubleSeguro(row["FGCantPlan"]);
                    double ok = ToDoubleSeguro(row["FGCantOK"]) + ToDoubleSeguro(row["FGCantScr"]);
                    double good = ToDoubleSeguro(row["SFES OK"]) + ToDoubleSeguro(row["SFES Rechazado"]);
                    // Prefers the SFES totals when they are positive and falls back to the header
                    // OK plus scrap. For example, with a plan of 100, SFES at 0 and a header of 90
                    // OK plus 10 scrap, produced is 100 and the order counts as complete.
                    double produced = good > 0 ? good : ok;
                    bool completa = plan > 0 && produced >= plan;
                    row["Coincide modelo estación"] = modeloOk ? "SI" : "NO";
                    row["Completada"] = completa ? "SI" : "NO";
                    var motivos = new List<string>();
                    if (!modeloOk) motivos.Add("parte no configurada en estación");
                    if (!program) motivos.Add("no calendarizada");
                    // An empty status is reported as "vacío"; any other status is shown with its
                    // value and the note that only 2 and 6 are allowed.
                    if (!status) motivos.Add("estatus " + (string.IsNullOrWhiteSpace(estatus) ? "vacío" : estatus) + " no permitido (solo 2/6)");
                    if (olsDos && !client) motivos.Add("cliente distinto de C001");
                    if (olsDos && !all) motivos.Add("sin línea SAP coincidente");
                    if (olsDos && string.IsNullOrWhiteSpace(row["U_OPTM_RAN"].ToString())) motivos.Add("RAN vacío");
                    if (olsDos && string.IsNullOrWhiteSpace(row["U_PO"].ToString())) motivos.Add("PO vacía");
                    if (olsDos && string.IsNullOrWhiteSpace(row["U_PO_Line"].ToString())) motivos.Add("PO Line vacía");
                    // Unlike the NEWBACKFLUSH check, a completed order is reported only when the
                    // plan is positive.
                    if (completa) motivos.Add("completada");
                    row["Estado filtro"] = motivos.Count == 0 ? "Disponible para flujo" : string.Join(" · ", motivos);
                }

                HanaConnectionManager.CloseConnection();
            }
            return resultado;
        }

        /// <summary>
        /// Returns 0 for null, DBNull or text that does not parse; the parse uses double.TryParse
        /// on the value's ToString output with the current culture.
        /// </summary>
        private static double ToDoubleSeguro(object valor)
        {
            double n;
            return valor != null && valor != DBNull.Value && double.TryParse(valor.ToString(), out n) ? n : 0;
        }
    }
}
