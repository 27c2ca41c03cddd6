/*
 * Part of the partial WorkS class that reads production data from SAP HANA over ODBC and keeps
 * static state for the backflush progress display. ObtenerWOsAbiertasNewBackflush takes part
 * numbers from SQLite, keeps every third one and returns released work orders that still have at
 * least one full pack pending. ObtenerJPHDesdeSAP reads the rate from the newest active routing,
 * and ObtenerSerialYLotesDesdeMovLog reads the movement-log rows of one work order. Each query
 * opens its own connection through HanaConnectionManager; the JPH and movement-log readers catch
 * errors and return 0 or an empty list, while the work-order query returns null only for missing
 * models or connection and lets query errors propagate. CircleProgressPanel draws only the
 * progress value it is given.
 */
using AForge.Video;
using AForge.Video.DirectShow;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using PdfiumViewer;
using Sharp7;
using S7.Net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Data.SQLite;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.Linq;
using System.Management;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using BelreVex.ConexionIxnedor;
using QRCoder;
using ZXing;
using ZXing.Common;
using ZXing.Rendering;
using MessageBox = System.Windows.Forms.MessageBox;
using Timer = System.Windows.Forms.Timer;

namespace BelreVex.Consulta_Altas.SAP
{
    public partial class WorkS
    {
        /// <summary>
        /// Returns null after a temporary message when there are no models or no open connection;
        /// the olsCardCode filter admits orders of that customer, every order when it is empty, and
        /// work orders without a customer sales order.
        /// </summary>
        public static DataTable ObtenerWOsAbiertasNewBackflush(string olsCardCode = "C001")
        {
            // cada 3er modelo
            var modelos = ConsultaModelo.ObtenerModelosDesdeSQLite()
                .Where((item, index) => index % 3 == 0)
                .Distinct()
                .ToList();

            // Filtering keeps positions 0, 3, 6..., e.g. [A,B,C,D,E,F,G] gives A, D, G, so the
            // list is empty only when SQLite returned no models.
            if (modelos.Count == 0)
            {
                MostrarMensajeTemporal("❌ No hay modelos en SQLite para buscar.", 3);
                return null;
            }

            using (var conn = HanaConnectionManager.OpenConnection())
            {
                if (conn == null || conn.State != ConnectionState.Open)
                {
                    MostrarMensajeTemporal("❌ No se pudo conectar a SAP HANA.", 3);
                    return null;
                }

                // One ? per model, e.g. three models give "?,?,?"; ODBC binds parameters by
                // position, so the names given below are ignored and the order of adding must
                // match the placeholders.
                var paramIn = string.Join(",", Enumerable.Repeat("?", modelos.Count));

                // Pending is planned minus completed minus rejected, and a row stays only if it
                // holds one full SNP pack: 100 planned, 40 completed and 5 rejected leave 55, kept
                // for SNP 24 (floor 2) and dropped for SNP 60 (floor 0); an SNP of 0 becomes NULL
                // and drops the row. rn ranks all eligible rows by ship date, creation date,
                // numeric PO line (blank counts as 0) and WO number, and the output is grouped by
                // part number in rn order. Because RDR1 is joined on item code, a work order can
                // appear once per matching sales order line.
                string sql = $@"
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
    AND W.""ItemCode"" IN ({paramIn})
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

                DataTable workorders = new DataTable();
                using (var cmd = new OdbcCommand(sql, conn))
                {
                    // Model values go first to fill the IN list, then olsCardCode twice for the
                    // two ? in the customer filter.
                    for (int i = 0; i < modelos.Count; i++)
                        cmd.Parameters.AddWithValue("@p" + i, modelos[i]);

                    cmd.Parameters.AddWithValue("@ols", olsCardCode);
                    cmd.Parameters.AddWithValue("@ols2", olsCardCode);

                    // Fill builds the columns from the result set, so column names are the SQL
                    // aliases such as "Work Order" and "Pendiente".
                    using (var adapter = new OdbcDataAdapter(cmd))
                        adapter.Fill(workorders);
                }

                HanaConnectionManager.CloseConnection();
                return workorders;
            }
        }
        private static int _lastCommittedPiece = 0;
        // Cola de pallets/orders pendientes de liberar en SAP
        private static List<Dictionary<string, object>> _pendingReleases = new List<Dictionary<string, object>>();

        // QR validation antes del primer scan
        private static DateTime _nextQrValidation = DateTime.MinValue;

        // Cache validación JPH (última etiqueta aceptada)
        private static string _ultimaPiezaValida = null;
        private static string _ultimaWoValida = null;

        // Candado para evitar envíos concurrentes a SAP que disparen liberaciones múltiples
        private static readonly object _sendDataHanaLock = new object();

        private static Form _backflushLoadingForm = null;

        /// <summary>
        /// Timer is System.Windows.Forms.Timer through the using alias, so its ticks run on the UI
        /// thread.
        /// </summary>
        private static Timer _progressTimer = null;
        /// <summary>
        /// With PROGRESS_TICK_MS at 50, the default 25000 ms target spans 500 ticks.
        /// </summary>
        private static int _progressTargetMs = 25000;
        private static int _progressElapsedMs = 0;
        private static double _progressVisual = 0.0;
        private static System.Windows.Forms.Label _progressPctLabel = null;
        private static System.Windows.Forms.Label _progressLabel = null;
        private static System.Windows.Forms.Label _progressTimeLabel = null;
        private static List<System.Windows.Forms.Label> _progressStepLabels = new List<System.Windows.Forms.Label>();
        private static System.Windows.Forms.Panel _circlePanel = null;
        private static readonly int PROGRESS_TICK_MS = 50;

        public static int UltimoComponentCount = 0;

        /// <summary>
        /// Five captions, so valid indexes run from 0 to 4.
        /// </summary>
        private static readonly string[] BackflushStepTexts = new string[] {
            "Validando WO, cantidad y materiales",
            "Preparando lotes y trazabilidad",
            "Consumiendo componentes en SAP",
            "Recibiendo producto terminado",
            "Confirmando etiquetas e impresion"
        };

        /// <summary>
        /// Panel that draws a grey ring and a rounded progress arc over it, double-buffered and
        /// without validating the value it is given.
        /// </summary>
        private class CircleProgressPanel : System.Windows.Forms.Panel
        {
            /// <summary>
            /// Read as a fraction of a full turn: 0.25 sweeps 90 degrees and 1.0 a whole circle;
            /// setting it does not call Invalidate, so the owner must request a repaint to show a
            /// new value.
            /// </summary>
            public double Progress { get; set; }
            public Color ArcColor { get; set; } = Color.FromArgb(0, 200, 120);

            public CircleProgressPanel()
            {
                // User painting inside WM_PAINT with optimized double buffering avoids flicker
                // when the arc is redrawn repeatedly.
                DoubleBuffered = true;
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                Graphics g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                int pen = 6;
                // The circle is inset 6 px within the smaller side, e.g. a 120x100 panel gives an
                // 88 px circle at (6,6), and the 8 px pens extend 4 px past its edge, inside that
                // inset; below 10 px nothing is drawn.
                int size = Math.Min(Width, Height) - pen * 2;
                if (size < 10) return;
                Rectangle circleRect = new Rectangle(pen, pen, size, size);

                // background ring
                using (Pen bg = new Pen(Color.FromArgb(50, 50, 65), 8f))
                {
                    g.DrawEllipse(bg, circleRect);
                }

                // Values at or below 0.001 skip the arc, so the round caps are not drawn as a lone
                // dot.
                if (Progress > 0.001)
                {
                    float sweep = (float)(Progress * 360.0);
                    using (Pen fg = new Pen(ArcColor, 8f))
                    {
                        fg.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                        fg.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                        // In GDI+ -90 degrees is twelve o'clock and a positive sweep runs
                        // clockwise.
                        g.DrawArc(fg, circleRect, -90f, sweep);
                    }
                }
            }
        }

        public static int d = 0;

        private static double quantityCountByWorkOrder = 0;
        private static double quantityPlanned = 0;

        /// <summary>
        /// Consulta SAP (HANA) para obtener JPH actual (pieces per hour) desde @OPTMPRD_ROUT_*.
        /// </summary>
        public static int ObtenerJPHDesdeSAP(string numeroParte)
        {
            OdbcConnection sapCn = null;

            try
            {
                sapCn = HanaConnectionManager.OpenConnection();
                // Returns 0 for no connection, no routing row, a null rate, an unparsable value or
                // any exception, so a 0 result does not tell missing data from an error.
                if (sapCn == null || sapCn.State != ConnectionState.Open)
                {
                    Console.WriteLine("❌ No se pudo conectar a SAP HANA para obtener JPH.");
                    return 0;
                }

                // Only routings not marked discontinued count; ROW_NUMBER per product, ordered by
                // effective date descending, keeps one row of the newest revision, picked from its
                // joined line and resource rows when there are several.
                string sql = @"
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

                using (var cmd = new OdbcCommand(sql, sapCn))
                {
                    cmd.Parameters.AddWithValue("?", numeroParte);

                    var resultado = cmd.ExecuteScalar();
                    if (resultado != null && resultado != DBNull.Value)
                    {
                        double jph;
                        // The text is parsed with the current culture and rounded half to even,
                        // e.g. 37.5 gives 38 and 36.5 gives 36; a value too large for int throws
                        // into the catch and yields 0.
                        if (double.TryParse(resultado.ToString(), out jph))
                            return Convert.ToInt32(Math.Round(jph));
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ObtenerJPHDesdeSAP] Error: " + ex.Message);
            }
            return 0;
        }

        /// <summary>
        /// Data holder with no logic or defaults: unset strings are null, numbers 0 and
        /// ProductionDateTime DateTime.MinValue.
        /// </summary>
        public class SapCajaProduccionInfo
        {
            public bool Found { get; set; }
            public string WorkOrder { get; set; }
            public int Box { get; set; }
            public int DocEntry { get; set; }
            public int TotalBoxes { get; set; }
            public DateTime ProductionDateTime { get; set; }
            public string SourceField { get; set; }
            public string Message { get; set; }
        }

        /// <summary>
        /// One movement-log row as built by ObtenerSerialYLotesDesdeMovLog, where text fields are
        /// never null but Quantity is 0 and CreatedAt DateTime.MinValue when the stored value does
        /// not parse.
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

        // Retorna los movimientos registrados para la WO (docNum), los más recientes primero (máx 100).
        public static List<MovementLogEntry> ObtenerSerialYLotesDesdeMovLog(int docNum)
        {
            var resultados = new List<MovementLogEntry>();
            // Returns an empty list, never null, when Program.ModoNewBackflushActivo() is false,
            // docNum is not positive, the connection is not open or the query fails, so callers
            // can iterate without checks.
            if (!Program.ModoNewBackflushActivo()) return resultados;
            if (docNum <= 0) return resultados;
            try
            {
                // This connection is disposed when the using block ends.
                using (var conn = HanaConnectionManager.OpenNewConnection())
                {
                    if (conn == null || conn.State != ConnectionState.Open) return resultados;
                    // Rows with a null or empty operation serial are excluded in SQL before the
                    // limit applies.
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
                        using (var rdr = cmd.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                decimal qty = 0m;
                                // A null or non-numeric quantity leaves 0, because TryParse sets
                                // its out value to 0 on failure; parsing uses the current culture.
                                decimal.TryParse(rdr["Quantity"]?.ToString(), out qty);
                                DateTime createdAt;
                                // Dates are parsed from their text form in the current culture,
                                // and an unparsable value becomes DateTime.MinValue instead of
                                // failing the row.
                                if (!DateTime.TryParse(rdr["CreatedAt"]?.ToString(), out createdAt))
                                    createdAt = DateTime.MinValue;
                                resultados.Add(new MovementLogEntry
                                {
                                    OperationSerial = rdr["OperationSerial"]?.ToString() ?? "",
                                    MovType        = rdr["MovType"]?.ToString()       ?? "",
                                    BatchNumber    = rdr["BatchNumber"]?.ToString()   ?? "",
                                    Quantity       = qty,
                                    Warehouse      = rdr["Warehouse"]?.ToString()     ?? "",
                                    ItemCode       = rdr["ItemCode"]?.ToString()      ?? "",
                                    CreatedAt      = createdAt
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Entries read before an error stay in the list, so a failure during reading
                // returns a partial result rather than an empty one.
                Console.WriteLine("[ObtenerSerialYLotesDesdeMovLog] Error: " + ex.Message);
            }
            return resultados;
        }
    }
}
