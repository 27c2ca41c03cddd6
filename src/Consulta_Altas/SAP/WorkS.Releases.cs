/*
 * Looks up open sales-order release lines in SAP HANA, either by part number or by work order, and
 * marks each line with how far its capture has gone and how much stock its bin holds.
 * ObtenerDatosPorNumeroParte goes through the lines from the earliest ship date onward. For each
 * line it reads capture progress from the MySQL Traspaleos table and stock from the HANA bin
 * table. It returns the first usable line as a one-row table, or null plus a diagnostic display.
 * ObtenerReleasesAbiertosPorNumeroParte returns every candidate line, with stock columns filled in
 * by CompletarStockBinReleases. The work-order variant picks one line through the order's origin
 * document.
 */
using System;
using System.Data;
using System.Data.Odbc;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Linq;

namespace BelreVex.Consulta_Altas.SAP
{
    public partial class WorkS
    {
        // ==========================================================
        // ========      NÚMERO DE PARTE (patch 4.2.4)      =========
        // ==========================================================
        public static DataTable ObtenerDatosPorNumeroParte(string numberPart, int snp, int plan = 0, string cliente = "", bool mostrarDiagnostico = true, bool validarStockBinFijo = true, bool validarShipDate = true)
        {
            // Blank input stops before any connection is opened, and the caller gets an empty
            // table. Callers must tell this apart from the null returned for a failed connection,
            // for no usable release and for exceptions.
            if (string.IsNullOrWhiteSpace(numberPart))
            {
                MostrarMensajeTemporal("⚠️ Número de parte vacío. No se puede consultar SAP sin una pieza válida.", 2);
                Console.WriteLine("[WARN] ObtenerDatosPorNumeroParte cancelado: numberPart vacío.");
                return new DataTable();
            }

            // Exceptions from both databases, including conversion errors inside the loop, all
            // reach the single catch at the end.
            try
            {
                // SNP ahora se toma directamente desde SAP (U_SNP_ALTERNATIVE / U_MINIPACK)
                int snpConfig = snp > 0 ? snp : 0;
                Console.WriteLine("OBTENERDATOSPORnumeroparte chida ANTES DE hana conecction:");
                // This HANA connection stays open for the whole method because the bin-stock query
                // inside the loop reuses it.
                using (OdbcConnection oCon = HanaConnectionManager.OpenConnection())
                {
                    if (oCon == null || oCon.State != ConnectionState.Open)
                    {
                        MostrarMensajeTemporal("❌ No se pudo establecer la conexión con SAP HANA al obtener datos por número de parte", 2);
                        // Unlike blank input, a failed connection yields null.
                        return null;
                    }
                    Console.WriteLine("NUMBER PARTE CODIGOPALLE " + numberPart);
                    // With validarShipDate false, lines with a null or past ship date also become
                    // candidates. Only this constant fragment is spliced into the SQL text; the
                    // part number is bound as a parameter.
                    string shipDateFilter = validarShipDate ? @"
      AND R1.""U_OPTM_SHIPDATE"" IS NOT NULL
      AND R1.""U_OPTM_SHIPDATE"" >= CURRENT_DATE" : string.Empty;
                    // Takes open lines (LineStatus 'O') of orders in Series 9 for the part and
                    // numbers them by ship date, PO and PO line, keeping the first 100. The loop
                    // below relies on this order, so the release it returns is the
                    // earliest-shipping usable one.
                    string detalle = $@"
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
{shipDateFilter}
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
                    DataTable dt = new DataTable();
                    using (var cmdDetalle = new OdbcCommand(detalle, oCon))
                    {
                        // ODBC binds the positional ? markers by order, not by name. Here
                        // numberPart is passed as received, without trimming.
                        cmdDetalle.Parameters.AddWithValue("?", numberPart);
                        using (var da = new OdbcDataAdapter(cmdDetalle))
                        {
                            // The loop reads the query's aliases by their exact names, including
                            // accented ones such as "Número Parte".
                            da.Fill(dt);
                        }
                    }

                    // With no rows, the column-only table is returned rather than null.
                    if (dt.Rows.Count == 0)
                    {
                        if (mostrarDiagnostico)
                            MostrarMensajeTemporal("⚠️ No se encontraron releases abiertos para esa pieza.", 2);
                        return dt;
                    }
                    // These flags record, across the loop, whether any row got past the
                    // full-release check, whether any row passed the stock check, and whether any
                    // row had an unusable SNP. Together they pick the final message.
                    bool huboValidos = false, huboPasesN0 = false, huboPartes = false;
                    // The bin AbsEntry depends on Program.sapbasededatos.
                    // CompletarStockBinReleases repeats the same pair of values, so both places
                    // must change together.
                    int BIN = Program.sapbasededatos == 1 ? 5036 : 242;
                    if (validarStockBinFijo)
                        Console.WriteLine("ALMACEN BIN " + BIN);
                    else
                        Console.WriteLine("ALMACEN FG03 GENERAL (sin bin fijo)");

                    // The MySQL connection stays open across the loop for the per-RAN progress
                    // lookups on Traspaleos.
                    using (MySqlConnection con = Conexion.ObtenerConexion())
                    {
                        con.Open();

                        // Agregar columnas para progreso
                        if (!dt.Columns.Contains("Progreso")) dt.Columns.Add("Progreso", typeof(string));
                        if (!dt.Columns.Contains("Estado")) dt.Columns.Add("Estado", typeof(string));
                        if (!dt.Columns.Contains("Detalle")) dt.Columns.Add("Detalle", typeof(string));
                        // The three Cajas columns receive required boxes, captured boxes and their
                        // clamped difference, all computed further down.
                        if (!dt.Columns.Contains("Cajas Release")) dt.Columns.Add("Cajas Release", typeof(int));
                        if (!dt.Columns.Contains("Cajas Capturadas")) dt.Columns.Add("Cajas Capturadas", typeof(int));
                        if (!dt.Columns.Contains("Cajas Restantes")) dt.Columns.Add("Cajas Restantes", typeof(int));
                        if (!dt.Columns.Contains("Stock BIN")) dt.Columns.Add("Stock BIN", typeof(decimal));
                        if (!dt.Columns.Contains("BIN")) dt.Columns.Add("BIN", typeof(int));

                        // Rows are checked in query order, and the first one that passes every
                        // check is returned at once. Rows after it keep empty status columns.
                        foreach (DataRow row in dt.Rows)
                        {
                            // ✅ RAN completo desde SAP
                            string ranActual = row["RAN"]?.ToString().Trim();
                            // This test is case-sensitive and does not trim, while es_prilavel
                            // below does both. An empty RAN is kept only when cliente is exactly
                            // "PRILAVEL".
                            if (string.IsNullOrEmpty(ranActual) && cliente!="PRILAVEL")
                            {
                                Console.WriteLine("SIN RAN ");
                                continue;
                            }
                            // ultimaSecuencia holds the boxes already captured for this release;
                            // it stays 0 when Traspaleos has nothing for the key.
                            int ultimaSecuencia = 0;

                            string numeroParteActual = row["Número Parte"]?.ToString().Trim();
                            // Convert.ToInt32 rounds a fractional quantity to the nearest whole
                            // number, with ties going to the even number.
                            int cantidadRequeridaRealese = Convert.ToInt32(row["QuantityRealese"]);
                          
                    // DocNum is used only to build the PRILAVEL key and in log lines.
                    int docNum = Convert.ToInt32(row["DocNum"]);

                        string line = Convert.ToString(row["Line Num"]);
                        bool es_prilavel = string.Equals(cliente?.Trim(), "PRILAVEL", StringComparison.OrdinalIgnoreCase);

                        if (es_prilavel)
                        {
                            ranActual = $"{docNum}-{line}".Trim();
                            Console.WriteLine("RAN " + ranActual);
                        }
                            // Buscar la última secuencia existente para este RAN
                            //obtener el util serial
                            if (!es_prilavel)
                            {
                                // For other customers, the last three characters of serial_number
                                // on the newest Traspaleos row for the RAN are read as the
                                // captured count; a serial ending in "007" gives 7. A non-numeric
                                // suffix makes Convert.ToInt32 throw, which reaches the outer
                                // catch and returns null.
                                using (MySqlCommand cmdLastSeq = new MySqlCommand(@"
        SELECT RIGHT(serial_number, 3) AS seq
        FROM Traspaleos
        WHERE ran = @ran
        ORDER BY id DESC
        LIMIT 1;", con))
                                {
                                    cmdLastSeq.Parameters.AddWithValue("@ran", ranActual);
                                    object result = cmdLastSeq.ExecuteScalar();
                                    ultimaSecuencia = (result != null && result != DBNull.Value)
                                        ? Convert.ToInt32(result)
                                        : 0; // ← sin registros => progreso 0/X
                                }
                            } else
                            {
                                // For PRILAVEL, progress is the number of captured rows for the
                                // key whose MASTER is null or empty, not a serial suffix.
                                using (MySqlCommand cmdLastSeq = new MySqlCommand(@"
        SELECT COUNT(*)
FROM Traspaleos
WHERE ran = @ran
  AND (MASTER IS NULL OR MASTER = '');", con))
                                {
                                    cmdLastSeq.Parameters.AddWithValue("@ran", ranActual);
                                    object result = cmdLastSeq.ExecuteScalar();
                                    ultimaSecuencia = (result != null && result != DBNull.Value)
                                        ? Convert.ToInt32(result)
                                        : 0; // ← sin registros => progreso 0/X
                                    Console.WriteLine("ultima secuencia " + ultimaSecuencia);
                                }
                            }

                                // unidadesPorCaja only feeds cajasRelease, and cajasRelease
                                // appears only in the log line below.
                                int unidadesPorCaja = ToPositiveInt(row["UnidPorPallet"], 0);
                                // The SNP is chosen in this order: a positive SNP ALTER from SAP,
                                // then a positive snp argument, then the SAP SNP. For example, SNP
                                // ALTER 0, snp 0 and SNP 240 gives 240.
                                int plannedSnp = ToPositiveInt(row["SNP ALTER"], 0);
                                if (plannedSnp <= 0) plannedSnp = snpConfig > 0 ? snpConfig : ToPositiveInt(row["SNP"], 0);

                                // A row with no positive SNP is marked and skipped. This check
                                // also keeps the divisions below from dividing by zero.
                                if (plannedSnp <= 0)
                                {
                                    huboPartes = true;
                                    row["Estado"] = "SNP invalido";
                                    row["Detalle"] = "SNP vacio, 0 o invalido en SAP/configuracion.";
                                    Console.WriteLine($"SNP/SNP ALTER invalidos para NP={numeroParteActual}, RAN={ranActual ?? "(sin RAN)"}. SNP recibido={snpConfig}, SNP SAP={row["SNP"]}, SNP ALTER SAP={row["SNP ALTER"]}");
                                    continue;
                                }

                                int cajasRelease = unidadesPorCaja > 0
                                    ? unidadesPorCaja / plannedSnp
                                    : 0;

                                // Required boxes are the release quantity divided by the SNP in
                                // whole numbers, so any partial box is dropped: 1000 pieces with
                                // SNP 240 gives 4 boxes.
                                int cajasRequeridas = plannedSnp > 0
                                    ? cantidadRequeridaRealese / plannedSnp
                                    : 0;

                                // The remainder never goes below zero: 4 required with 6 captured
                                // shows 0.
                                int restantes = cajasRequeridas > 0
                                    ? Math.Max(0, cajasRequeridas - ultimaSecuencia)
                                    : 0;

                                // With 2 of 4 captured, Progreso shows "2/4". When the quantity is
                                // smaller than the SNP, required boxes are 0, Progreso stays
                                // empty, and the row can never count as full.
                                if (cajasRequeridas > 0)
                                    row["Progreso"] = $"{ultimaSecuencia}/{cajasRequeridas}";
                                else
                                    row["Progreso"] = "";
                                row["Cajas Release"] = cajasRequeridas;
                                row["Cajas Capturadas"] = ultimaSecuencia;
                                row["Cajas Restantes"] = restantes;
                                row["BIN"] = BIN;
                                // A full release is marked and skipped without setting
                                // huboValidos.
                                if (cajasRequeridas > 0 && ultimaSecuencia >= cajasRequeridas)
                                {
                                    row["Estado"] = "Release lleno";
                                    row["Detalle"] = $"Capturado {ultimaSecuencia}/{cajasRequeridas}.";
                                    Console.WriteLine($"Release lleno: NP={numeroParteActual} RAN={ranActual} Capturados={ultimaSecuencia}/{cajasRequeridas}");
                                    continue;
                                }

                                // This is set before the quantity and stock checks, so a row that
                                // later fails them still counts as not full for the final message.
                                huboValidos = true;

                                Console.WriteLine("CANTIDAD REQUERIDA DE REALESE " + cantidadRequeridaRealese + " DOC NUM  " + docNum + " snp " + plannedSnp + " UNID POR PALLET" + unidadesPorCaja + "Cajas por release " + cajasRelease + "CANTIDAD ACTUAL " + ultimaSecuencia);

                                // Validar que la cantidad sea suficiente
                                if (cantidadRequeridaRealese <= 0)
                                {
                                    // A release whose quantity is zero or negative is skipped
                                    // without any Estado being written.
                                    Console.WriteLine($"del ran {ranActual} " + "doble check " + plannedSnp + "SNP/UnidPorPallet inválidos, se omite este release.");
                                    continue;
                                }

                            
                                // Verificar stock en BIN fijo (ejecutar solo cuando realmente se va a usar esta fila)
                                string queryBin = @"
SELECT COALESCE(SUM(""OnHandQty""), 0)
FROM ""OBBQ""
WHERE ""ItemCode"" = ?
  AND ""BinAbs"" = ?;";
                                // The bin query sums OnHandQty for the item in that bin, and
                                // COALESCE gives 0 when the item has no record there.
                                decimal stockBinActual = 0m;
                                // With validarStockBinFijo false, no HANA query runs and stock
                                // stays 0. The row is still accepted, because the availability
                                // test below short-circuits.
                                if (validarStockBinFijo)
                                {
                                    using (OdbcCommand cmdBin = new OdbcCommand(queryBin, oCon))
                                    {
                                        cmdBin.Parameters.AddWithValue("?", numeroParteActual);
                                        cmdBin.Parameters.AddWithValue("?", BIN);
                                        object stockBinResult = cmdBin.ExecuteScalar();
                                        if (stockBinResult != null && stockBinResult != DBNull.Value)
                                            stockBinActual = Convert.ToDecimal(stockBinResult, System.Globalization.CultureInfo.InvariantCulture);
                                    }
                                }

                                // The bin must cover the full release quantity in pieces, not just
                                // the boxes still missing. For example, 1000 required with 720 in
                                // the bin fails even when 3 of 4 boxes are already captured.
                                bool stockDisponibleReal = !validarStockBinFijo || stockBinActual >= cantidadRequeridaRealese;
                                row["Stock BIN"] = stockBinActual;

                                if (!stockDisponibleReal)
                                {
                                    row["Estado"] = "Sin material en BIN";
                                    row["Detalle"] = $"BIN AbsEntry={BIN}: disponible {stockBinActual:#,0.###}, requerido {cantidadRequeridaRealese:#,0.###}.";
                                    Console.WriteLine($"Sin stock suficiente en bin, se omite este release. NP={numeroParteActual} BIN={BIN} Disponible={stockBinActual} Requerido={cantidadRequeridaRealese}");
                                    continue;
                                }

                                huboPasesN0 = true;

                                row["Estado"] = "Disponible";
                                row["Detalle"] = validarStockBinFijo
                                    ? $"BIN AbsEntry={BIN}: disponible {stockBinActual:#,0.###}, requerido {cantidadRequeridaRealese:#,0.###}."
                                    : "Stock validado por el flujo solicitante.";
                                // Clone copies only the schema, including the columns added above,
                                // and ImportRow copies this row's values. The caller gets a
                                // one-row table with the same columns, and the other rows of dt
                                // are left behind.
                                DataTable dtCopia = dt.Clone();
                                dtCopia.ImportRow(row);

                                Console.WriteLine($"Seleccionado: Parte={row["Número Parte"]}, Desc={row["Descripcion"]}, Parte Foraneo={row["Número Parte Foraneo"]} Release={row["QuantityRealese"]}, RAN={ranActual}, SNP={row["SNP"]}, Pallet={row["UnidPorPallet"]}, ShipDate={row["SHIPDATE"]}");
                                return dtCopia;
                            }
                        }

                        // Mensajes finales ESTILO 3.2.1
                        string mensajeResultado;
                        // The branches are tested in order and the first true one wins. When no
                        // row got past the full check, the full-release text is chosen, even if
                        // every row was skipped for having no RAN or an invalid SNP.
                        if (!huboValidos)
                        {
                            mensajeResultado = "⚠️ No hay releases disponibles: todos están llenos.";
                        }
                        else if (huboPartes)
                        {
                            mensajeResultado = "⚠️ No hay releases utilizables: el SNP está vacío, en 0 o inválido en SAP/configuración.";
                        }
                        else if (!huboPasesN0)
                        {
                            // This is reached when at least one row got past the full check and no
                            // row had an invalid SNP, yet none was returned.
                            mensajeResultado = $"⚠️ Releases encontrados, pero no hay material suficiente en el BIN de surtido (AbsEntry={BIN}) para liberar esta pieza. Revise inventario/ubicación del material en SAP.";
                        }
                        else
                        {
                            mensajeResultado = "⚠️ No hay releases disponibles: ya llenos o sin stock suficiente.";
                        }

                        // Diagnostics show the whole annotated table, skipped rows included,
                        // passing 20 as the duration argument, and then show the summary message.
                        if (mostrarDiagnostico)
                        {
                            MostrarReleasesTemporalEstilo(dt, numberPart, mensajeResultado, 20);
                            MostrarMensajeTemporal(mensajeResultado, 2);
                        }

                    // Null here means release lines were found but none could be used.
                    return null;
                    

                }
            }
            catch (Exception ex)
            {
                // The popup depends on mostrarDiagnostico, while the console line is written in
                // every case.
                if (mostrarDiagnostico)
                    MostrarMensajeTemporal($"❌ Error inesperado al obtener datos por número de parte: {ex.Message}", 2);
                Console.WriteLine($"❌ Error inesperado al obtener datos por número de parte: {ex.Message}");
                return null;
            }
        }
        // Método para mostrar releases disponibles (usa el estilo oficial)
        public static void MostrarReleasesDisponibles(DataTable dt, string titulo, string motivo, int segundos = 20)
        {
            // Forwards all arguments unchanged.
            MostrarReleasesTemporalEstilo(dt, titulo, motivo, segundos);
        }


        
        /// <summary>
        /// Consulta todos los releases abiertos para una misma pieza, sin aplicar SNP ni cantidad al filtro SQL.
        /// Esta funcion es usada por la seleccion asistida, para revisar los RAN/DOCENTRY uno por uno y validar progreso + stock real.
        /// </summary>
        public static DataTable ObtenerReleasesAbiertosPorNumeroParte(string numberPart)
        {
            DataTable dt = new DataTable();
            // Blank input returns an empty table; this method never returns null.
            if (string.IsNullOrWhiteSpace(numberPart)) return dt;

            try
            {
                using (OdbcConnection oCon = HanaConnectionManager.OpenConnection())
                {
                    // A failed connection also gives an empty table, so callers cannot tell it
                    // apart from a part with no open releases.
                    if (oCon == null || oCon.State != ConnectionState.Open) return dt;

                    // Uses the same selection as ObtenerDatosPorNumeroParte, with the ship-date
                    // filter always applied. RAN, SNP and progress are not checked here.
                    string detalle = @"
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

                    using (OdbcCommand cmd = new OdbcCommand(detalle, oCon))
                    {
                        // The part number is trimmed here, unlike in ObtenerDatosPorNumeroParte.
                        cmd.Parameters.AddWithValue("?", numberPart.Trim());
                        using (OdbcDataAdapter da = new OdbcDataAdapter(cmd))
                        {
                            da.Fill(dt);
                        }
                    }

                    // Stock columns are added while the HANA connection is still open, so this
                    // call must stay inside the using block.
                    CompletarStockBinReleases(oCon, dt);
                }
            }
            catch (Exception ex)
            {
                // An exception after the fill returns dt with whatever rows and columns it held at
                // that point.
                Console.WriteLine($"Error consultando releases abiertos para {numberPart}: {ex.Message}");
            }

            return dt;
        }

        /// <summary>
        /// Resuelve la línea PASS - TRUE ALMACÉN usando su Work Order/proceso real.
        /// En esos procesos Process Control entrega el número de WO y el OIGN/empaque llega
        /// después con el número de serie promaster. No debe deducirse por part number,
        /// porque puede existir la misma parte activa en varias WO, líneas PO o RAN.
        /// </summary>
        public static DataTable ObtenerReleasePassTrueAlmacenPorWorkOrder(string workOrder)
        {
            DataTable dt = new DataTable();
            string wo = (workOrder ?? string.Empty).Trim();
            // A leading "WO" is removed in any letter case, so "WO 1234" and "wo1234" both become
            // "1234".
            if (wo.StartsWith("WO", StringComparison.OrdinalIgnoreCase)) wo = wo.Substring(2).Trim();
            // Input made only of the prefix becomes empty and returns an empty table without
            // connecting.
            if (string.IsNullOrWhiteSpace(wo)) return dt;
            try
            {
                // Validación WO → PO/línea/RAN:
                // 1) Si la WO trae U_PO y U_PO_LINE, deben coincidir exactamente con el RAN,
                //    además del mismo artículo, ORDR.Series=9 y RDR1.LineStatus='O'.
                // 2) Si la WO trae U_PO vacío/NULL, no hay PO para comparar: se permite el fallback
                //    por artículo abierto, pero se prioriza el RAN más antiguo por fecha de envío.
                using (OdbcConnection oCon = HanaConnectionManager.OpenConnection())
                {
                    if (oCon == null || oCon.State != ConnectionState.Open) return dt;
                    // The work order is matched on DocNum as text and only when its Status is 'R'.
                    // TOP 1 keeps a single line. Unlike the part-number queries, past ship dates
                    // are not excluded. The result has a WorkOrder column and no CardCode column.
                    string sql = @"
WITH WO AS (
    SELECT W.""DocNum"", W.""ItemCode"", W.""OriginAbs"", W.""U_PO"", W.""U_PO_LINE""
    FROM ""OWOR"" W
    WHERE TO_VARCHAR(W.""DocNum"") = ?
      AND W.""Status"" = 'R'
)
SELECT TOP 1
    WO.""DocNum"" AS ""WorkOrder"",
    R1.""U_PO"" AS ""PO"",
    R1.""U_PO_Line"" AS ""PO_Line"",
    R1.""LineNum"" AS ""Line Num"",
    R1.""ItemCode"" AS ""Número Parte"",
    I.""ItemName"" AS ""Descripcion"",
    I.""FrgnName"" AS ""Número Parte Foraneo"",
    R1.""Quantity"" AS ""QuantityRealese"",
    COALESCE(I.""U_MINIPACK"", 0) AS ""SNP"",
    COALESCE(I.""U_SNP_ALTERNATIVE"", 0) AS ""SNP ALTER"",
    COALESCE(I.""U_OPTM_PCSBYPALLET"", 0) AS ""UnidPorPallet"",
    COALESCE(R1.""U_OPTM_RAN"", '') AS ""RAN"",
    O.""DocNum"" AS ""DocNum"",
    TO_VARCHAR(R1.""U_OPTM_SHIPDATE"") AS ""SHIPDATE""
FROM WO
INNER JOIN ""RDR1"" R1 ON R1.""ItemCode"" = WO.""ItemCode""
INNER JOIN ""ORDR"" O ON O.""DocEntry"" = R1.""DocEntry""
INNER JOIN ""OITM"" I ON I.""ItemCode"" = R1.""ItemCode""
WHERE O.""Series"" = 9
  AND R1.""LineStatus"" = 'O'
  AND COALESCE(R1.""U_OPTM_RAN"", '') <> ''
  AND (
        (
          NULLIF(TRIM(TO_VARCHAR(WO.""U_PO"")), '') IS NOT NULL
          AND TO_VARCHAR(R1.""U_PO"") = TO_VARCHAR(WO.""U_PO"")
          AND TO_VARCHAR(R1.""U_PO_Line"") = TO_VARCHAR(WO.""U_PO_LINE"")
          AND R1.""DocEntry"" = WO.""OriginAbs""
        )
        OR
        (
          NULLIF(TRIM(TO_VARCHAR(WO.""U_PO"")), '') IS NULL
          AND R1.""DocEntry"" = WO.""OriginAbs""
        )
      )
-- Una WO sin PO/línea solo identifica el documento origen, no una línea.
-- En ese caso se usa el RAN abierto más antiguo; los desempates son estables.
ORDER BY
    CASE WHEN R1.""U_OPTM_SHIPDATE"" IS NULL THEN 1 ELSE 0 END,
    R1.""U_OPTM_SHIPDATE"" ASC,
    R1.""LineNum"" ASC,
    R1.""U_OPTM_RAN"" ASC;";
                    using (OdbcCommand cmd = new OdbcCommand(sql, oCon))
                    {
                        // The stripped work-order number is the only positional parameter.
                        cmd.Parameters.AddWithValue("?", wo);
                        using (OdbcDataAdapter da = new OdbcDataAdapter(cmd))
                        {
                            da.Fill(dt);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error consultando release por WO {wo}: {ex.Message}");
            }
            // The table is empty when no released work order exists, when no open line with a RAN
            // matches, when the connection fails, or when an exception occurs.
            return dt;
        }

        /// <summary>
        /// Consulta el material disponible reportado por SAP/HANA en el BIN de surtido.
        /// No usa stock local: el validador pide esta cifra directamente a SAP/HANA.
        /// </summary>
        private static void CompletarStockBinReleases(OdbcConnection oCon, DataTable dt)
        {
            // The method does nothing without an open connection and at least one row.
            if (oCon == null || oCon.State != ConnectionState.Open || dt == null || dt.Rows.Count == 0) return;

            // Columns are added only if absent, so a table that already has BIN, Stock BIN, Estado
            // or Detalle keeps its existing columns.
            if (!dt.Columns.Contains("BIN")) dt.Columns.Add("BIN", typeof(int));
            if (!dt.Columns.Contains("Stock BIN")) dt.Columns.Add("Stock BIN", typeof(decimal));
            if (!dt.Columns.Contains("Material Requerido")) dt.Columns.Add("Material Requerido", typeof(decimal));
            if (!dt.Columns.Contains("Faltante BIN")) dt.Columns.Add("Faltante BIN", typeof(decimal));
            if (!dt.Columns.Contains("Estado")) dt.Columns.Add("Estado", typeof(string));
            if (!dt.Columns.Contains("Detalle")) dt.Columns.Add("Detalle", typeof(string));

            // Same bin AbsEntry choice as in ObtenerDatosPorNumeroParte.
            int binAbs = Program.sapbasededatos == 1 ? 5036 : 242;
            foreach (DataRow row in dt.Rows)
            {
                string numeroParte = Convert.ToString(row["Número Parte"])?.Trim();
                // Through ToDecimal, a missing or unparsable quantity becomes 0, which then marks
                // the row as Disponible.
                decimal requerido = ToDecimal(row, "QuantityRealese");
                decimal disponible = 0m;

                // A blank part number skips the query, and disponible stays 0.
                if (!string.IsNullOrWhiteSpace(numeroParte))
                {
                    string querySap = @"
SELECT COALESCE(SUM(""OnHandQty""), 0)
FROM ""OBBQ""
WHERE ""ItemCode"" = ?
  AND ""BinAbs"" = ?;";
                    // One query runs per row on the shared connection, so several rows of the same
                    // part query the same bin again.
                    using (OdbcCommand cmd = new OdbcCommand(querySap, oCon))
                    {
                        cmd.Parameters.AddWithValue("?", numeroParte);
                        cmd.Parameters.AddWithValue("?", binAbs);
                        object result = cmd.ExecuteScalar();
                        if (result != null && result != DBNull.Value)
                            disponible = Convert.ToDecimal(result, System.Globalization.CultureInfo.InvariantCulture);
                    }
                }

                // For example, requerido 500 with disponible 320 gives faltante 180 and "Sin
                // material en BIN", while disponible 600 gives 0 and "Disponible".
                decimal faltante = Math.Max(0m, requerido - disponible);
                row["BIN"] = binAbs;
                row["Stock BIN"] = disponible;
                row["Material Requerido"] = requerido;
                row["Faltante BIN"] = faltante;
                // This compares the bin against the full quantity and ignores capture progress;
                // stock exactly equal to the requirement counts as available.
                if (faltante > 0)
                {
                    row["Estado"] = "Sin material en BIN";
                    row["Detalle"] = $"BIN AbsEntry={binAbs}: disponible {disponible:#,0.###}, requerido {requerido:#,0.###}, faltante {faltante:#,0.###}.";
                }
                else
                {
                    row["Estado"] = "Disponible";
                    row["Detalle"] = $"BIN AbsEntry={binAbs}: disponible {disponible:#,0.###}, requerido {requerido:#,0.###}.";
                }
            }
        }

        private static decimal ToDecimal(DataRow row, string columnName)
        {
            // Returns 0 for a null row, a row without a table, or a missing column.
            if (row == null || row.Table == null || !row.Table.Columns.Contains(columnName)) return 0m;
            object value = row[columnName];
            if (value == null || value == DBNull.Value) return 0m;
            decimal parsed;
            // The value is parsed from its string form with the invariant culture and
            // NumberStyles.Any. A failed parse yields 0 instead of throwing.
            return decimal.TryParse(Convert.ToString(value), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out parsed) ? parsed : 0m;
        }

    }
}
