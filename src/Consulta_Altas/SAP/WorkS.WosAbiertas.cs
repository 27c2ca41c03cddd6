/*
 * Queries SAP HANA over ODBC for open work orders whose part numbers come from a locally stored
 * model list, and returns them as DataTables ranked by a ROW_NUMBER sequence. It also reads a
 * routing rate for a part and the movement-log rows for a document. Each query method opens a
 * connection through HanaConnectionManager and binds its values by position to '?' markers. When
 * models or the connection are missing, the work-order queries return null, the rate returns 0 and
 * the movement log returns an empty list. The class also keeps static fields for progress dialogs,
 * timing history and pending releases, and a panel that paints a circular progress arc.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace BelreVex.Consulta_Altas.SAP
{
    public partial class WorkS
    {
        /// <summary>
        /// Obtiene las Work Orders abiertas paginadas filtrando por modelos de SQLite.
        /// </summary>
        public static DataTable ObtenerWOsAbiertasPorModelos(string olsCardCode = "C001")
        {
            // Keeps the SQLite entries at positions 0, 3, 6 and so on, then drops duplicates. If
            // nothing remains, the method shows a temporary message and returns null rather than
            // an empty table, so callers must check for null.
            var modelosList = ConsultaModelo.ObtenerModelosDesdeSQLite().Where((item, index) => index % 3 == 0).Distinct().ToList();
            if (modelosList.Count == 0)
            {
                MostrarMensajeTemporal("❌ No hay modelos en SQLite para buscar.", 3);
                return null;
            }

            using (var conn = HanaConnectionManager.OpenConnection())
            {
                // A connection that is null or not open also gives a message and null, and the
                // query is never sent.
                if (conn == null || conn.State != System.Data.ConnectionState.Open)
                {
                    MostrarMensajeTemporal("❌ No se pudo conectar a SAP HANA.", 3);
                    return null;
                }

                // Para SAP HANA con ODBC, los parámetros posicionales usan marcadores '?'
                string modelosClause = string.Join(",", Enumerable.Repeat("?", modelosList.Count));

                // Three models make the IN list '?,?,?'. WorkOrderNumeric drops the first two
                // characters of the work order, strips leading zeros and converts the rest to an
                // integer, so 'WO000123' gives 123 and an all-zero tail gives 0 through NULLIF and
                // COALESCE. CreateTime has its commas removed and is left-padded to four digits,
                // so 930 becomes '0930' and then TIME 09:30:00. For each document, item and line
                // number, only the sales line with the latest ship date is kept.
                string query = $@"
WITH cte AS (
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
    COALESCE((SELECT SUM(S.""OPTM_PASSEDQTY"") FROM ""OPTM_SFES_MO"" S WHERE S.""OPTM_WO"" = PH.""U_O_ORDRNO""), 0) AS ""SFES OK"",
    COALESCE((SELECT SUM(S.""OPTM_REJCTDQTY"") FROM ""OPTM_SFES_MO"" S WHERE S.""OPTM_WO"" = PH.""U_O_ORDRNO""), 0) AS ""SFES Rechazado"",
   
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
 INNER JOIN ""RDR1"" R1 
  ON R1.""DocEntry"" = T2.""DocEntry""
 AND TO_VARCHAR(R1.""LineNum"") = TO_VARCHAR(PH.""U_O_SOLNNO"")
 AND R1.""ItemCode"" = PH.""U_O_PRODID""
  INNER JOIN ""OITM""  T4 ON T4.""ItemCode"" = R1.""ItemCode""
  WHERE
    -- Cambio release compartido: mostrar WOs aunque la linea de release no este en estatus abierto.
    -- R1.""LineStatus"" = 'O'
    -- AND
    PH.""U_OPTM_SCHEDULED"" = '1'
    AND PH.""U_O_STATUS"" IN ('2','6')
    AND PH.""U_O_PRODID"" IN ({modelosClause})

    -- Cambio release compartido: antes se forzaba a una sola SHIPDATE maxima.
 AND R1.""U_OPTM_SHIPDATE"" = (
      SELECT MAX(R2.""U_OPTM_SHIPDATE"")
      FROM ""RDR1"" R2
      WHERE R2.""DocEntry"" = R1.""DocEntry""
        AND R2.""ItemCode"" = R1.""ItemCode""
        AND TO_VARCHAR(R2.""LineNum"") = TO_VARCHAR(PH.""U_O_SOLNNO"")
)

    AND (? = '' OR T2.""CardCode"" = ?)
),
eligibles AS (
  SELECT
    c.*,
    ROW_NUMBER() OVER (
      ORDER BY  c.""CreateDate"" ASC,
                CAST(c.""CreateTime4"" AS INTEGER) ASC,
                COALESCE(TO_INTEGER(NULLIF(TO_VARCHAR(c.""U_PO_Line""), '')), 0) ASC,
                c.""WorkOrderNumeric"" ASC
    ) AS rn
  FROM cte c
)
SELECT
  ""Work Order"", ""Número Parte"", ""Descripción"", ""SNP ALTER"", ""SNP"", ""Unid por Pallet"",
  ""FGAlm"", ""FGCantPlan"", ""FGCantOK"", ""FGCantScr"", ""SFES OK"", ""SFES Rechazado"",
  ""U_OPTM_RAN"", ""U_PO"", ""U_PO_Line"", ""QuantityRealese"",
  TO_VARCHAR(""SHIPDATE"") AS ""SHIPDATE"",
   ""CreateDate"",  ""CreateTime"",
  ""DocNum"", rn
FROM eligibles
ORDER BY rn;";

                // Rows arrive ordered by rn, which ranks by creation date, then the four-digit
                // creation time as an integer, then PO line as an integer (blank gives 0), then
                // the numeric work order. The helper columns WorkOrderNumeric, CreateTimeRaw,
                // CreateTime4, CardCode and ItemCode are not returned.
                DataTable resultTable = new DataTable();
                using (var cmd = new OdbcCommand(query, conn))
                {
                    // ODBC binds '?' markers by position, so names such as "@p0" are ignored and
                    // the order of the Add calls must match the SQL: one value per model in the IN
                    // list, then the card code twice for (? = '' OR CardCode = ?). An empty card
                    // code makes the first test true and disables the customer filter, and a null
                    // card code is turned into an empty one.
                    for (int i = 0; i < modelosList.Count; i++)
                    {
                        cmd.Parameters.AddWithValue("@p" + i, modelosList[i]);
                    }

                    // Parámetros adicionales
                    cmd.Parameters.AddWithValue("@olsFiltroActivo", olsCardCode ?? string.Empty);
                    cmd.Parameters.AddWithValue("@olsCardCode", olsCardCode ?? string.Empty);
                    // Fill loads every returned row into the table. This method has no try/catch,
                    // so an ODBC error here reaches the caller.
                    using (var adapter = new OdbcDataAdapter(cmd)) { adapter.Fill(resultTable); }
                }

                HanaConnectionManager.CloseConnection();
                // The table can have zero rows when no work order matches, which is distinct from
                // the null returned for missing models or connection.
                return resultTable;
            }
        }

        /// <summary>
        /// Lee WOs abiertas para el modo NewBackflush desde OWOR.
        /// </summary>
        public static DataTable ObtenerWOsAbiertasNewBackflush(string olsCardCode = "C001")
        {
        // Uses the same model sampling and null returns as ObtenerWOsAbiertasPorModelos, but reads
        // OWOR production orders with status 'R' and BOM version 1.
        var modelosList = ConsultaModelo.ObtenerModelosDesdeSQLite().Where((item, index) => index % 3 == 0).Distinct().ToList();
            if (modelosList.Count == 0) { MostrarMensajeTemporal("❌ No hay modelos en SQLite para buscar.", 3); return null; }

            using (var conn = HanaConnectionManager.OpenConnection())
            {
                if (conn == null || conn.State != System.Data.ConnectionState.Open) { MostrarMensajeTemporal("❌ No se pudo conectar a SAP HANA.", 3); return null; }

                string modelosClause = string.Join(",", Enumerable.Repeat("?", modelosList.Count));

                // Work Order is 'WO' followed by DocNum, so 4512 gives 'WO4512'. Null item fields
                // fall back through COALESCE, so SNP is 1 when U_MINIPACK is null. PO and PO line
                // prefer the work-order fields, while ship date and quantity prefer the sales line
                // over the work order. The sales order and its lines are LEFT joined, so an order
                // with no sales order still appears and its empty CardCode passes the customer
                // test. The line join uses the item only, so it yields one row for each sales line
                // of that item.
                string query = $@"
WITH cte AS (
  SELECT
    'WO' || TO_VARCHAR(W.""DocNum"")                       AS ""Work Order"",
    W.""DocNum""                                            AS ""WorkOrderNumeric"",
    W.""ItemCode""                                          AS ""Número Parte"",
    COALESCE(W.""ProdName"", I.""ItemName"", W.""ItemCode"") AS ""Descripción"",
    COALESCE(I.""U_SNP_ALTERNATIVE"", I.""U_MINIPACK"", 1)   AS ""SNP ALTER"",
    COALESCE(I.""U_MINIPACK"", 1)                           AS ""SNP"",
    COALESCE(I.""U_OPTM_PCSBYPALLET"", I.""U_MINIPACK"", 1)  AS ""Unid por Pallet"",
    W.""Warehouse""                                         AS ""FGAlm"",
    W.""PlannedQty""                                        AS ""FGCantPlan"",
    COALESCE(W.""CmpltQty"", 0)                             AS ""FGCantOK"",
    COALESCE(W.""RjctQty"", 0)                              AS ""FGCantScr"",
    COALESCE(W.""U_PO"", R1.""U_PO"", O.""NumAtCard"", '')   AS ""U_PO"",
    COALESCE(W.""U_PO_LINE"", R1.""U_PO_Line"", R1.""LineNum"") AS ""U_PO_Line"",
    COALESCE(R1.""Quantity"", W.""PlannedQty"")             AS ""QuantityRealese"",
    COALESCE(R1.""ShipDate"", W.""DueDate"")                AS ""SHIPDATE"",
    COALESCE(O.""CardCode"", '')                            AS ""CardCode"",
    W.""PostDate""                                          AS ""CreateDate"",
    W.""DocNum""                                            AS ""DocNum""
  FROM ""OWOR"" W
  INNER JOIN ""OITM"" I ON I.""ItemCode"" = W.""ItemCode""
  LEFT JOIN ""ORDR"" O ON O.""DocEntry"" = W.""OriginAbs""
  LEFT JOIN ""RDR1"" R1
    ON R1.""DocEntry"" = O.""DocEntry"" AND R1.""ItemCode"" = W.""ItemCode""
  WHERE W.""Status"" = 'R'
    AND W.""U_BOM_VERCODE"" = 1
    AND W.""ItemCode"" IN ({modelosClause})
    AND W.""Warehouse"" = ?
    -- Solo para Info WO: abiertas de la planta local y máximo 14 días de antigüedad.
    AND W.""CreateDate"" >= ADD_DAYS(CURRENT_DATE, -14)
    AND (O.""CardCode"" = ? OR ? = '' OR COALESCE(O.""CardCode"", '') = '')
),
eligibles AS (
  SELECT c.*,
    (c.""FGCantPlan"" - c.""FGCantOK"" - c.""FGCantScr"") AS ""Pendiente"",
    ROW_NUMBER() OVER (
      ORDER BY c.""SHIPDATE"" ASC, c.""CreateDate"" ASC,
               COALESCE(TO_INTEGER(NULLIF(TO_VARCHAR(c.""U_PO_Line""), '')), 0) ASC,
               c.""WorkOrderNumeric"" ASC
    ) AS rn
  FROM cte c
  WHERE (c.""FGCantOK"" + c.""FGCantScr"") < c.""FGCantPlan""
    AND FLOOR(((c.""FGCantPlan"" - c.""FGCantOK"" - c.""FGCantScr"") / NULLIF(c.""SNP"", 0))) >= 1
)
SELECT
  ""Work Order"", ""Número Parte"", ""Descripción"", ""SNP ALTER"", ""SNP"", ""Unid por Pallet"",
  ""FGAlm"", ""FGCantPlan"", ""FGCantOK"", ""FGCantScr"", ""Pendiente"",
  ""U_PO"", ""U_PO_Line"", ""QuantityRealese"",
  TO_VARCHAR(""SHIPDATE"") AS ""SHIPDATE"", ""CreateDate"",
  ""DocNum"", rn
FROM eligibles
ORDER BY ""Número Parte"" ASC, rn ASC;";

                // eligibles computes Pendiente as plan minus OK minus scrap and keeps only rows
                // with at least one full SNP pack left. With plan 100, OK 40, scrap 5 and SNP 24,
                // Pendiente is 55 and FLOOR(55/24) = 2, so the row stays. An SNP of 0 becomes NULL
                // through NULLIF, which drops the row. Results are grouped by part number, then
                // ordered by rn (ship date, creation date, PO line, DocNum).
                DataTable resultTable = new DataTable();
                using (var cmd = new OdbcCommand(query, conn))
                {
                    // Positional order: one value per model, then Program.WipPlanta for Warehouse
                    // = ?, then the card code twice for O.CardCode = ? OR ? = ''.
                    for (int i = 0; i < modelosList.Count; i++) cmd.Parameters.AddWithValue("@p" + i, modelosList[i]);
                    cmd.Parameters.AddWithValue("@wip", Program.WipPlanta);
                    cmd.Parameters.AddWithValue("@ols", olsCardCode);
                    cmd.Parameters.AddWithValue("@ols2", olsCardCode);
                    using (var adapter = new OdbcDataAdapter(cmd)) { adapter.Fill(resultTable); }
                }
                HanaConnectionManager.CloseConnection();
                return resultTable;
            }
        }

        /// <summary>
        /// Plain property holder; ProductionDateTimeUtc is nullable and can stay unset, while
        /// ProductionDateTime always has a value, DateTime.MinValue by default.
        /// </summary>
        public class SapCajaProduccionInfo
        {
            public bool Found { get; set; }
            public string WorkOrder { get; set; }
            public int Box { get; set; }
            public int DocEntry { get; set; }
            public int TotalBoxes { get; set; }
            public DateTime ProductionDateTime { get; set; }
            public DateTime? ProductionDateTimeUtc { get; set; }
            public string SourceField { get; set; }
            public string Message { get; set; }
        }

        private sealed class NewBackflushReceiptGroup
        {
            public string OperationSerial { get; set; }
            public int SapDocEntry { get; set; }
            public string CreatedAt { get; set; }
            public decimal Quantity { get; set; }
            public int Snp { get; set; }
            public int Boxes { get; set; }
        }


        /// <summary>
        /// These static fields are shared by every caller in the process, not held per instance, so
        /// all threads see the same values.
        /// </summary>
        private static int _lastCommittedPiece = 0;
        private static List<Dictionary<string, object>> _pendingReleases = new List<Dictionary<string, object>>();
        /// <summary>
        /// Starts at DateTime.MinValue, so any real time compared against it is already later.
        /// </summary>
        private static DateTime _nextQrValidation = DateTime.MinValue;
        private static string _ultimaPiezaValida = null;
        private static string _ultimaWoValida = null;
        /// <summary>
        /// Static readonly lock object, so every thread that locks on it contends for the same
        /// monitor.
        /// </summary>
        private static readonly object _sendDataHanaLock = new object();
        private static Form _backflushLoadingForm = null;
        private static Form _etiquetaJaldavanLoadingForm = null;
        private static Panel _etiquetaJaldavanCircle = null;
        private static Label _etiquetaJaldavanPctLabel = null;
        private static Label _etiquetaJaldavanMessageLabel = null;
        private static System.Windows.Forms.Timer _progressTimer = null;
        private static int _progressTargetMs = 25000;
        private static int _progressElapsedMs = 0;
        private static double _progressVisual = 0;
        private static Label _progressPctLabel = null;
        private static Label _progressLabel = null;
        private static Label _progressTimeLabel = null;
        private static List<Label> _progressStepLabels = new List<Label>();

        private static Panel _circlePanel = null;
        /// <summary>
        /// Panel that paints its own ring: a grey 8-pixel base circle and, on top of it, a
        /// round-capped arc in ArcColor whose length is Progress times 360 degrees.
        /// </summary>
        private class CircleProgressPanel : Panel
        {

            public double Progress { get; set; } = 0;
            public Color ArcColor { get; set; } = Color.FromArgb(0, 200, 120);

            public CircleProgressPanel()
            {
                // UserPaint, AllPaintingInWmPaint and OptimizedDoubleBuffer make WinForms do all
                // drawing in OnPaint into an off-screen buffer, which avoids flicker on each
                // repaint.
                DoubleBuffered = true;
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                var g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                int margin = 6;
                // A 100×80 panel gives a diameter of 80 − 12 = 68 and a rect of (6,6,68,68). The
                // 6-pixel margin leaves room for the 4 pixels of the 8-pixel pen that fall outside
                // the ellipse. A diameter under 10 draws nothing.
                int diameter = Math.Min(Width, Height) - (margin * 2);
                if (diameter < 10) return;
                var rect = new Rectangle(margin, margin, diameter, diameter);

                // Base (gris)
                using (var basePen = new Pen(Color.FromArgb(50, 50, 65), 8f))
                {
                    g.DrawEllipse(basePen, rect);
                }

                // Arco (verde) según Progress (0..1)
                if (Progress > 0.001)
                {
                    // GDI+ measures angles clockwise from 3 o'clock, so a start of −90 is 12
                    // o'clock, and Progress 0.25 sweeps 90 degrees to 3 o'clock. Values at or
                    // below 0.001 skip the arc and leave only the base ring.
                    float sweep = (float)(Progress * 360.0);
                    using (var arcPen = new Pen(ArcColor, 8f))
                    {
                        arcPen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                        arcPen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                        g.DrawArc(arcPen, rect, -90, sweep);
                    }
                }
            }
        }

        private static readonly int PROGRESS_TICK_MS = 50;
        private static readonly object _backflushTimingLock = new object();
        private static readonly Dictionary<int, List<double>> _backflushTimingHistory = new Dictionary<int, List<double>>();
        private static bool _progressUsesHistory = false;
        public static int UltimoComponentCount = 0;
        /// <summary>
        /// Five step captions, in display order.
        /// </summary>
        private static readonly string[] BackflushStepTexts = new[]
        {
            "Validando WO, cantidad y materiales",
            "Preparando lotes y trazabilidad",
            "Consumiendo componentes en SAP",
            "Recibiendo producto terminado",
            "Confirmando etiquetas e impresion"
        };

        public class RanUsoEnOtraWo
        {
            public string WorkOrder { get; set; }
            public string NumeroParte { get; set; }
            public int PiezasLiberadas { get; set; }
            public int CajasLiberadas { get; set; }
            public int Snp { get; set; }
            public string UltimaActualizacion { get; set; }
        }
        /// <summary>
        /// Filled by ObtenerSerialYLotesDesdeMovLog with one entry per movement-log row. Unreadable
        /// fields become empty strings, 0 or DateTime.MinValue.
        /// </summary>
        public class MovementLogEntry
        {
            public string OperationSerial { get; set; }
            public string MovType { get; set; }
            public string BatchNumber { get; set; }
            public decimal Quantity { get; set; }
            public string Warehouse { get; set; }
            public string ItemCode { get; set; }
            public DateTime CreatedAt { get; set; }
        }
        public static int d = 0;
       
        private static double quantityCountByWorkOrder = 0;
        private static double quantityPlanned = 0;

        public static int ObtenerJPHDesdeSAP(string numeroParte)
        {
            OdbcConnection connSAP = null;
            try
            {
                connSAP = HanaConnectionManager.OpenConnection();
               

                // A missing connection returns 0, the same value as "no rate found", so callers
                // cannot tell the two apart.
                if (connSAP == null || connSAP.State != System.Data.ConnectionState.Open)
                {
                    Console.WriteLine("❌ No se pudo conectar a SAP HANA para obtener JPH.");
                    return 0;
                }

                // Among non-discontinued routing headers for the part, ROW_NUMBER ranks the joined
                // rows by revision effective date, newest first, and RowNum = 1 keeps one of them.
                // When the newest revision has several lines or resources, the ORDER BY does not
                // decide which of those rows is kept.
                string queryMaterial = @"
            SELECT D.""U_O_RINVERSE"" AS JPH
            FROM (
                SELECT
                    T0.""U_O_PRODUCT_NO"",
                    T2.""U_O_RINVERSE"",
                    T0.""U_O_REVI_EFF_DATE"",
                    ROW_NUMBER() OVER (
                        PARTITION BY T0.""U_O_PRODUCT_NO""
                        ORDER BY T0.""U_O_REVI_EFF_DATE"" DESC
                    ) AS RowNum
                FROM ""@OPTMPRD_ROUT_HDR"" T0
                INNER JOIN ""@OPTMPRD_ROUT_LINE"" T1
                    ON T0.""Code"" = T1.""Code""
                INNER JOIN ""@OPTMPRD_ROU_LN_RES"" T2
                    ON T2.""Code""       = T1.""Code""
                   AND T1.""U_O_LINE_NO"" = T2.""U_O_LINE_NO""
                WHERE T0.""U_OPTM_DISCONTINUED"" = 'N'
                  AND T0.""U_O_PRODUCT_NO"" = ?
            ) D
            WHERE D.RowNum = 1";

                using (var cmd = new OdbcCommand(queryMaterial, connSAP))
                {
                    // The single '?' receives the part number by position, whatever the parameter
                    // name.
                    cmd.Parameters.AddWithValue("?", numeroParte);

                    // ExecuteScalar returns the first column of the first row, or null when the
                    // query returns no rows.
                    var result = cmd.ExecuteScalar();
                    if (result != null && result != DBNull.Value)
                    {
                        // Parsing uses the current culture, and Math.Round rounds halves to even,
                        // so 59.5 gives 60 and 58.5 gives 58. A value that cannot be parsed falls
                        // through to 0.
                        if (double.TryParse(result.ToString(), out double jph))
                            return Convert.ToInt32(Math.Round(jph));
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged to the console and swallowed, so the caller gets 0 as it
                // would for a missing rate.
                Console.WriteLine("[ObtenerJPHDesdeSAP] Error: " + ex.Message);
            }

            return 0;
        }

        /// <summary>
        /// Returns an empty list, never null, when NewBackflush mode is off, docNum is zero or
        /// negative, the connection fails, or an exception occurs. Rows read before an exception
        /// stay in the list.
        /// </summary>
        public static List<MovementLogEntry> ObtenerSerialYLotesDesdeMovLog(int docNum)
        {
            var lista = new List<MovementLogEntry>();

            if (!Program.ModoNewBackflushActivo() || docNum <= 0)
                return lista;

            try
            {
                // Uses OpenNewConnection rather than OpenConnection, and the using block disposes
                // this connection when reading ends.
                using (var conn = HanaConnectionManager.OpenNewConnection())
                {
                    if (conn == null || conn.State != System.Data.ConnectionState.Open)
                        return lista;

                    // Returns at most the 100 newest rows for the document that have a non-empty
                    // operation serial, ordered by CreatedAt descending.
                    string sql = @"
SELECT
    ""U_OperationSerial"" AS ""OperationSerial"",
    ""U_MovType""         AS ""MovType"",
    ""U_BatchNumber""     AS ""BatchNumber"",
    ""U_Quantity""        AS ""Quantity"",
    ""U_Warehouse""       AS ""Warehouse"",
    ""U_ItemCode""        AS ""ItemCode"",
    ""U_CreatedAt""       AS ""CreatedAt""
FROM ""@SELREREL_MOVLOG""
WHERE ""U_DocNum"" = ?
  AND ""U_OperationSerial"" IS NOT NULL
  AND ""U_OperationSerial"" <> ''
ORDER BY ""U_CreatedAt"" DESC
LIMIT 100";

                    using (var cmd = new OdbcCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("?", docNum);
                        using (var r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                decimal qty = 0;
                                // A missing or non-numeric quantity leaves qty at 0, because
                                // TryParse sets its out value to zero when it fails.
                                decimal.TryParse(r["Quantity"]?.ToString(), out qty);

                                DateTime createdAt;
                                // An unreadable timestamp becomes DateTime.MinValue, so that entry
                                // sorts as the oldest in any later comparison.
                                if (!DateTime.TryParse(r["CreatedAt"]?.ToString(), out createdAt))
                                    createdAt = DateTime.MinValue;

                                // A DBNull column becomes an empty string through ToString, so the
                                // ?? fallback only covers a null object.
                                lista.Add(new MovementLogEntry
                                {
                                    OperationSerial = r["OperationSerial"]?.ToString() ?? "",
                                    MovType = r["MovType"]?.ToString() ?? "",
                                    BatchNumber = r["BatchNumber"]?.ToString() ?? "",
                                    Quantity = qty,
                                    Warehouse = r["Warehouse"]?.ToString() ?? "",
                                    ItemCode = r["ItemCode"]?.ToString() ?? "",
                                    CreatedAt = createdAt
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs and swallows the error, so the caller receives whatever rows were read
                // before it.
                Console.WriteLine("[ObtenerSerialYLotesDesdeMovLog] Error: " + ex.Message);
            }

            return lista;
        }

    }
}
