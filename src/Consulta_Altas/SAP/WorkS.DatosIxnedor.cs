/*
 * Reads SAP HANA and MySQL data for a production station. It finds the one work order a part
 * should be reported against, and checks whether a part is flagged for the OLS station in the item
 * master. It also prompts for a QR re-scan when the part, the work order or a two-hour window
 * changes. Small helpers turn loose database values into ints and date-times, falling back to zero
 * or false instead of throwing. The HANA query methods open their own connection through
 * HanaConnectionManager, except ObtenerTotalCajasSap, which borrows an open one from its caller.
 */
#pragma warning disable S1854, S1763

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Serialization;
using MySql.Data.MySqlClient;
using BelreVex.Ventanas_Disyuntivas;
using BelreVex.Ventanas_Disyuntivas.Dialogs;
using static BelreVex.Conexion;

namespace BelreVex.Consulta_Altas.SAP
{
    public partial class WorkS
    {
        /// <summary>
        /// Counts rows in OPTM_SFES_MO tagged with the given work order. The caller must pass a
        /// connection that is already open; it is neither opened nor closed here, and query errors
        /// propagate.
        /// </summary>
        private static int ObtenerTotalCajasSap(string workOrder, OdbcConnection hana)
        {
            using (var cmd = new OdbcCommand("SELECT COUNT(*) FROM \"OPTM_SFES_MO\" WHERE \"OPTM_WO\" = ?", hana))
            {
                cmd.Parameters.AddWithValue("?", workOrder);
                object result = cmd.ExecuteScalar();
                // A null or non-numeric scalar becomes 0 instead of throwing.
                return ToSafeInt(result);
            }
        }

        /// <summary>
        /// Turns a database scalar into an int, returning 0 for null, DBNull, unparseable text or
        /// values outside the int range. For example " 1,234 " gives 1234 and "-7" gives -7, while
        /// "12.5" gives 0 because decimal points are not among the allowed styles.
        /// </summary>
        private static int ToSafeInt(object value)
        {
            if (value == null || value == DBNull.Value) return 0;

            // With the invariant culture the comma is the only thousands separator, so the result
            // does not depend on the machine's regional settings.
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            return int.TryParse(text,
                NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands,
                CultureInfo.InvariantCulture,
                out int parsed) ? parsed : 0;
        }

        /// <summary>
        /// Combines a separate SAP date value and time value into one DateTime. It returns false
        /// only when the date is missing or unparseable; a missing or unreadable time falls back to
        /// midnight.
        /// </summary>
        private static bool TryBuildSapDateTime(object dateValue, object timeValue, out DateTime dateTime)
        {
            // The out value must be set before any early return, so callers see MinValue whenever
            // the result is false.
            dateTime = DateTime.MinValue;
            if (dateValue == null || dateValue == DBNull.Value) return false;

            DateTime date;
            // A DateTime date keeps only its date part. A string date is parsed with the current
            // culture, and any time it carries is dropped later by date.Date.
            if (dateValue is DateTime dt)
                date = dt.Date;
            else if (!DateTime.TryParse(Convert.ToString(dateValue, CultureInfo.InvariantCulture), out date))
                return false;

            TimeSpan time = TimeSpan.Zero;

            // Native TimeSpan and DateTime values are used as they are; anything else is handled
            // as text.
            if (timeValue != null && timeValue != DBNull.Value)
            {
                if (timeValue is TimeSpan ts)
                    time = ts;
                else if (timeValue is DateTime tdt)
                    time = tdt.TimeOfDay;
                else
                {
                    string raw = Convert.ToString(timeValue, CultureInfo.InvariantCulture).Trim();
                    // The HHMM fallback runs when TimeSpan.TryParse rejects the text or reads it as
                    // a day or more. For
                    // example "1,430" loses its comma to become "1430", which gives 14:30. Short
                    // values are left-padded, so "45" becomes "0045", which gives 00:45.
                    if (!TimeSpan.TryParse(raw, CultureInfo.InvariantCulture, out time) || time.TotalDays >= 1)
                    {
                        // Only the first four characters are read below, so "143059" still yields
                        // 14:30 and the trailing digits are ignored.
                        raw = raw.Replace(",", "").PadLeft(4, '0');
                        if (raw.Length >= 4 && int.TryParse(raw.Substring(0, 2), out int h) && int.TryParse(raw.Substring(2, 2), out int m))
                        {
                            time = new TimeSpan(h, m, 0);
                        }
                        else
                        {
                            // Text with non-digits in the hour or minute positions, such as
                            // "ab12", ends at midnight rather than failing the whole conversion.
                            time = TimeSpan.Zero;
                        }
                    }
                }
            }

            // Adding to date.Date discards any time the string date parse picked up, so the time
            // of day comes only from timeValue.
            dateTime = date.Date.Add(time);
            return true;
        }

        // ──────────────────────────────────────────────────────────────
        // 1) Mensaje temporal (toast)
        // ──────────────────────────────────────────────────────────────
        public static void MostrarMensajeTemporal(string texto, int tiempoEnSegundos = 2)
        {
            // Gives callers one entry point for toasts; by default the text is shown for two
            // seconds.
            ToastNotifier.Mostrar(texto, tiempoEnSegundos);
        }

        // ──────────────────────────────────────────────────────────────
        //  PROCESAR PIEZA
        // ──────────────────────────────────────────────────────────────
        public static async Task ProcesarPieza(DataTable dtWorkOrder, int counter, int snp)
        {
            // Exceptions, including Rows[0] on an empty dtWorkOrder, are only written to the
            // console, so the caller cannot tell a failure from a completed check.
            try
            {
                // ------- datos básicos ---------
                var numeroParte = dtWorkOrder.Rows[0]["Número Parte"].ToString();
                var workOrderValue = dtWorkOrder.Rows[0]["Work Order"].ToString();

                // ------- último QR registrado para la pieza/WO ---------
                string ultimoQr = null;
                using (MySqlConnection conn = Conexion.ObtenerConexion())
                {
                    conn.Open();
                    // Takes the newest qr_code by created time for this part and work order. If
                    // there is no row or the code is NULL, ultimoQr stays null and no QR prompt is
                    // shown at all.
                    using (var cmd = new MySqlCommand(@"
            SELECT qr_code
              FROM report_realease
             WHERE number_part = @np
               AND work_order  = @wo
         ORDER BY created DESC
            LIMIT 1", conn))
                    {
                        cmd.Parameters.AddWithValue("@np", numeroParte);
                        cmd.Parameters.AddWithValue("@wo", workOrderValue);
                        object o = cmd.ExecuteScalar();
                        if (o != null && o != DBNull.Value) ultimoQr = o.ToString();
                    }
                }

                ///////////  QR – se pide cuando cambia pieza/WO o vence la vigencia
                if (ultimoQr != null &&
                    (_ultimaPiezaValida != numeroParte || _ultimaWoValida != workOrderValue ||
                     DateTime.Now >= _nextQrValidation))
                {
                    // The prompt appears only when an earlier QR exists and the part or work order
                    // differs from the last validated pair, or the validation window has expired.
                    // For example, a second piece of the same part and work order within two hours
                    // skips it.
                    using (var frm = new Ventanas_Disyuntivas.QrValidationForm(
                                      "Validación de QR",
                                      $"Por favor escanea el QR para la pieza {numeroParte} (WO {workOrderValue})",
                                      dtWorkOrder))
                    {
                        // Cancelling the dialog returns before the static state is updated, so the
                        // next call prompts again.
                        if (frm.ShowDialog() != DialogResult.OK) return;
                    }
                    _ultimaPiezaValida = numeroParte;
                    _ultimaWoValida = workOrderValue;
                    // The next mandatory scan falls two hours after this successful validation,
                    // measured on the local clock.
                    _nextQrValidation = DateTime.Now.AddHours(2);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("El Capo" + ex?.ToString());
            }
        }

        // ──────────────────────────────────────────────────────────────
        //  3.  PELEAR WORK-ORDER  ← tolerante a nulos
        // ──────────────────────────────────────────────────────────────

        /// <summary>
        /// Devuelve la lista de work-orders elegibles para NEWBACKFLUSH OLS exclusivamente.
        /// </summary>
        public static DataTable ObtenerDatosIxnedorNewBackflushPorNumeroParte(
     string searchText,
     string ols = "C001",
     int salt = 0,
     bool mostrarDiagnostico = true,
     string poFiltro = "",
     string poLineFiltro = "")
        {
            /* --------- validación de entrada --------- */
            if (string.IsNullOrWhiteSpace(searchText))
            {
                if (mostrarDiagnostico) MostrarMensajeTemporal("⚠️ Número de parte vacío. No se puede consultar SAP sin una pieza válida.", 2);
                Console.WriteLine("[WARN] ObtenerDatosIxnedorNewBackflushPorNumeroParte cancelado: searchText vacío.");
                return new DataTable();
            }

            /* --------- conexión a SAP HANA --------- */
            OdbcConnection hana = null;
            // Returns an empty table for a blank part number and null when HANA cannot be opened
            // or the query fails. Otherwise it returns a table with at most one row: the work
            // order to report against.
            try
            {
                hana = HanaConnectionManager.OpenNewConnection();
                if (hana == null || hana.State != ConnectionState.Open)
                {
                    if (mostrarDiagnostico) MostrarMensajeTemporal("❌ No se pudo establecer la conexión con SAP HANA para NEWBACKFLUSH.", 2);
                    // Only the failed-connection path sets Program.chequeo to 1 before returning
                    // null.
                    Program.chequeo = 1;
                    return null;
                }

                // IXNEDOR NEWBACKFLUSH nativa OLS. Mini pack viene de OITM U_MINIPACK.
                // Solo WO en curso (Status R) con U_STATION_SFES = Y.
                string snpCajaFilter = @" AND c.""SNP Caja"" > 0
                                      AND (c.""FGCantPlan"" - COALESCE(c.""FGCantOK"", 0) - COALESCE(c.""FGCantScr"", 0)) >= c.""SNP Caja"" ";
                // A blank PO or PO line becomes the empty string, which the query treats as no
                // filter.
                string poValue = (poFiltro ?? string.Empty).Trim();
                // In SQL the PO line is compared with the work order's value left-padded to three
                // digits, so the filter value is put through FormatPoLineD3 before it is bound.
                string poLineValue = string.IsNullOrWhiteSpace(poLineFiltro) ? string.Empty : FormatPoLineD3(poLineFiltro);
                // When Program.olsdos is 1, work orders that lack either a PO or a PO line are
                // dropped.
                string olsOnlyFilter = Program.olsdos == 1
                    ? @" AND NULLIF(TRIM(TO_VARCHAR(c.""U_PO"")), '') IS NOT NULL
                         AND NULLIF(TRIM(TO_VARCHAR(c.""U_PO_Line"")), '') IS NOT NULL "
                    : string.Empty;
                // snpCajaFilter keeps a work order only if its remaining quantity covers at least
                // one full box. With FGCantPlan 100, FGCantOK 60 and FGCantScr 5, 35 pieces
                // remain, so a SNP Caja of 40 excludes it and 30 keeps it. salt is inlined as a
                // literal 1 or 0 and picks U_SNP_ALTERNATIVE instead of U_MINIPACK as the box
                // size. ROW_NUMBER orders eligible rows by ship date, post date, numeric PO line
                // (blanks count as 0) and then DocNum; rn = 1 keeps only the first.
                string query = $@"
WITH cte AS (
  SELECT
    'WO' || TO_VARCHAR(W.""DocNum"") AS ""Work Order"",
    W.""DocNum"" AS ""WorkOrderNumeric"",
    W.""ItemCode"" AS ""Número Parte"",
    COALESCE(W.""ProdName"", I.""ItemName"", W.""ItemCode"") AS ""Descripción"",
    COALESCE(I.""U_SNP_ALTERNATIVE"", I.""U_MINIPACK"", 1) AS ""SNP ALTER"",
    COALESCE(I.""U_MINIPACK"", 1) AS ""SNP"",
    CASE WHEN {(salt == 1 ? "1" : "0")} = 1
      THEN COALESCE(I.""U_SNP_ALTERNATIVE"", 0)
      ELSE COALESCE(I.""U_MINIPACK"", 0)
    END AS ""SNP Caja"",
    COALESCE(I.""U_OPTM_PCSBYPALLET"", I.""U_MINIPACK"", 1) AS ""Unid por Pallet"",
    W.""Warehouse"" AS ""FGAlm"",
    W.""PlannedQty"" AS ""FGCantPlan"",
    COALESCE(W.""CmpltQty"", 0) AS ""FGCantOK"",
    COALESCE(W.""RjctQty"", 0) AS ""FGCantScr"",
    COALESCE(I.""U_Etiqueta_individual"", '') AS ""EtiquetaIndividual"",
    COALESCE(I.""U_One_Level_System"", '') AS ""OLS"",
    COALESCE(I.""U_Label_Simple_Description"", I.""ItemName"", '') AS ""DescEtiquSimp"",
    COALESCE(W.""U_PO"", '') AS ""U_PO"",
    W.""U_PO_LINE"" AS ""U_PO_Line"",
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
  INNER JOIN ""@IT_BOM_VERSIONS"" H
    ON H.""U_NumberPart"" = W.""ItemCode""
   AND H.""U_Variant"" = COALESCE(W.""U_BOM_VARIANT"", 'A')
   AND H.""U_Warehouse"" = W.""Warehouse""
   AND H.""U_Status"" = 'ACTIVO'
  LEFT JOIN ""ORDR"" O ON O.""DocEntry"" = W.""OriginAbs""
  LEFT JOIN ""RDR1"" R1
    ON R1.""DocEntry"" = O.""DocEntry""
   AND R1.""ItemCode"" = W.""ItemCode""
   AND (COALESCE(W.""U_PO"", '') = '' OR COALESCE(R1.""U_PO"", O.""NumAtCard"", '') = W.""U_PO"")
   AND (W.""U_PO_LINE"" IS NULL OR COALESCE(TO_VARCHAR(R1.""U_PO_Line""), TO_VARCHAR(R1.""LineNum""), '') = TO_VARCHAR(W.""U_PO_LINE""))
   WHERE W.""ItemCode"" = ?
     AND W.""Status"" = 'R'
     -- OLS NEWBACKFLUSH solo puede tomar números de parte marcados OLS en SAP.
     -- El caller intenta primero el número interno y luego el número de cliente.
     AND UPPER(TRIM(COALESCE(I.""U_STATION_SFES"", ''))) = 'Y'
     -- NEWBACKFLUSH procesa exclusivamente WOs IXNEDOR Normal/OK.
    -- Scrap (2), NULL, 0 o cualquier otro valor no son elegibles.
    AND W.""U_BOM_VERCODE"" = 1
    AND W.""Warehouse"" = ?
    -- CardCode: coincide con el cliente/línea, O la WO no tiene SO (manual/Excel -> CardCode null/vacío)
    AND (O.""CardCode"" = ? OR ? = '' OR COALESCE(O.""CardCode"", '') = '')
    AND (? = '' OR COALESCE(W.""U_PO"", '') = ?)
    AND (? = '' OR LPAD(TO_VARCHAR(W.""U_PO_LINE""), 3, '0') = ?)
),
eligibles AS (
  SELECT
    c.*,
    ROW_NUMBER() OVER (
      ORDER BY c.""SHIPDATE"" ASC,
               c.""CreateDate"" ASC,
               COALESCE(TO_INTEGER(NULLIF(TO_VARCHAR(c.""U_PO_Line""), '')), 0) ASC,
               c.""WorkOrderNumeric"" ASC
    ) AS rn
  FROM cte c
  WHERE COALESCE(c.""PassedQtySum"", 0) < c.""FGCantPlan""
{olsOnlyFilter}
{snpCajaFilter}
)
SELECT
  ""Work Order"", ""Número Parte"", ""Descripción"", ""SNP ALTER"", ""SNP"", ""SNP Caja"", ""Unid por Pallet"",
  ""FGAlm"", ""FGCantPlan"", ""FGCantOK"", ""FGCantScr"", ""EtiquetaIndividual"",
  ""OLS"", ""DescEtiquSimp"", '' AS ""U_OPTM_RAN"", ""U_PO"", ""U_PO_Line"", ""QuantityRealese"",
  TO_VARCHAR(""SHIPDATE"") AS ""SHIPDATE"",
  ""CardCode"", ""CreateDate"", ""CreateTimeRaw"", ""CreateTime4"", ""CreateTime"",
  ""DocNum"", ""ItemCode"", ""PassedQtySum"", ""JPH"", rn
FROM eligibles
WHERE rn = 1
ORDER BY rn";

                DataTable dt = new DataTable();
                using (var cmd = new OdbcCommand(query, hana))
                {
                    // The eight positional parameters must be added in the exact order of the ?
                    // marks: part number, warehouse, CardCode twice, PO twice and PO line twice.
                    // Each pair feeds an "empty means no filter" test and then the comparison.
                    cmd.Parameters.AddWithValue("?", searchText.Trim());   // <-- 🔥 LIMPIA AQUI
                    cmd.Parameters.AddWithValue("?", Program.WipPlanta);                   // FGAlm = WIP_PLANTA
                    // A null or empty ols disables the customer filter, and work orders with no
                    // sales order match either way.
                    cmd.Parameters.AddWithValue("?", ols ?? string.Empty); // CardCode
                    cmd.Parameters.AddWithValue("?", ols ?? string.Empty); // CardCode vacío = sin filtro
                    cmd.Parameters.AddWithValue("?", poValue);
                    cmd.Parameters.AddWithValue("?", poValue);
                    cmd.Parameters.AddWithValue("?", poLineValue);
                    cmd.Parameters.AddWithValue("?", poLineValue);

                    // U_OPTM_RAN comes back as an empty text column so the loop below can fill it.
                    using (var adapter = new OdbcDataAdapter(cmd)) { adapter.Fill(dt); }
                }

                // Each row's PO line is rewritten in its FormatPoLineD3 form, and U_OPTM_RAN
                // becomes the PO followed directly by that formatted line, with no separator.
                foreach (DataRow row in dt.Rows)
                {
                    string poBase = GetDataRowValue(row, "U_PO");
                    string poFull = FormatPoLineD3(row["U_PO_Line"]);
                    row["U_PO_Line"] = poFull;
                    row["U_OPTM_RAN"] = poBase + poFull;
                }

                // On the success path the manager is also asked to close its connection, besides
                // the dispose in finally.
                HanaConnectionManager.CloseConnection();
                return dt;
            }
            catch (Exception ex)
            {
                Console.WriteLine("❌ Error en ObtenerDatosIxnedorNewBackflushPorNumeroParte: " + ex?.ToString());
                if (mostrarDiagnostico) MostrarMensajeTemporal("❌ Error al consultar WO nativa NEWBACKFLUSH.", 2);
                // Any query or formatting error returns null, which callers must tell apart from
                // the empty table returned for a blank part number.
                return null;
            }
            finally
            {
                // Runs on every path, including the early returns, so the connection opened here
                // is released.
                hana?.Dispose();
            }
        }

        /// <summary>
        /// Returns a blocking message when none of the given part numbers found in OITM has
        /// U_STATION_SFES = Y. It returns an empty string when nothing is given, nothing is found,
        /// HANA is unavailable or the lookup throws. For example, an internal "A1" with station N
        /// and a customer number absent from OITM gives a message that names only A1.
        /// </summary>
        public static string ObtenerMensajeEstacionNoOlsNewBackflush(string numeroParte, string numeroParteCliente)
        {
            // Blank inputs are dropped and the rest are trimmed and de-duplicated ignoring case,
            // so "abc" and " ABC " become a single query parameter.
            List<string> numerosParte = new[] { numeroParte, numeroParteCliente }
                .Where(valor => !string.IsNullOrWhiteSpace(valor))
                .Select(valor => valor.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (numerosParte.Count == 0)
                return string.Empty;

            try
            {
                using (var hana = HanaConnectionManager.OpenNewConnection())
                {
                    if (hana == null || hana.State != ConnectionState.Open)
                        return string.Empty;

                    // One positional placeholder per distinct number keeps the values out of the
                    // SQL text while the IN list holds one or two entries.
                    string placeholders = string.Join(", ", numerosParte.Select(_ => "?"));
                    string query = $@"
SELECT ""ItemCode"", COALESCE(TRIM(""U_STATION_SFES""), '') AS ""StationSfes""
FROM ""OITM""
WHERE ""ItemCode"" IN ({placeholders})";

                    Dictionary<string, string> stationByItem = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    using (var cmd = new OdbcCommand(query, hana))
                    {
                        foreach (string numeroActual in numerosParte)
                            cmd.Parameters.AddWithValue("?", numeroActual);

                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string itemCode = reader["ItemCode"]?.ToString()?.Trim() ?? string.Empty;
                                string stationSfes = reader["StationSfes"]?.ToString()?.Trim() ?? string.Empty;
                                // Keys compare ignoring case, so an item code returned twice with
                                // different casing overwrites the earlier station value.
                                if (!string.IsNullOrWhiteSpace(itemCode))
                                    stationByItem[itemCode] = stationSfes;
                            }
                        }
                    }

                    // One Y among the found items is enough to allow the station, even if the
                    // other number is marked differently.
                    if (stationByItem.Values.Any(valor => string.Equals(valor, "Y", StringComparison.OrdinalIgnoreCase)))
                        return string.Empty;

                    List<string> encontrados = stationByItem.Keys.ToList();
                    if (encontrados.Count == 0)
                        return string.Empty;

                    // Only numbers actually found in OITM are named, joined with " / ".
                    return "❌ El número de parte " + string.Join(" / ", encontrados) +
                           " está configurado como KIOSKO en SAP. NEWBACKFLUSH OLS exige U_STATION_SFES = Y (OLS).";
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[NEWBACKFLUSH] No se pudo validar U_STATION_SFES: " + ex.Message);
                // Errors are logged and treated as no message, so a failed lookup never blocks the
                // caller.
                return string.Empty;
            }
        }
    }
}
