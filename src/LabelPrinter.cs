/*
 * Draws shop-floor and customer shipping labels as 1600×1600 bitmaps with System.Drawing and ZXing
 * barcodes, sends some of them to a Windows printer, and also builds DataTable layout rows for two
 * small label formats. For production labels, GenerateLabel takes its serial from a caller
 * override or from a row count read through GetCurrentSerialFromHana. It then picks a layout from
 * Program.modo and the backflush-mode checks, falling back to GenerateLegacyLabel. The print entry
 * points first check the printer by name, then pass the generated image through
 * ConvertToMonochrome (which disposes the source) and draw it into the page's margin bounds via
 * PrintDocument. Customer labels take a release or master layout chosen by flags, mode and
 * cardcode, and PrintLabelCutomerRealese reports progress through a PrintOperationResult and the
 * event log instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Management;
using ZXing;
using System.Drawing.Printing;
using System.Windows.Forms;
using ZXing.QrCode;
using System.Data.Odbc;
using System.Data.SqlClient;
using BelreVex.Classes_Modelo_labels;
using System.Globalization;

namespace BelreVex
{
    /// <summary>
    /// Has only static members plus the nested PrintOperationResult type, so it holds no
    /// per-instance state. Every generator returns a new Bitmap that the caller owns and must
    /// dispose.
    /// </summary>
    public class LabelPrinter
    {
        /// <summary>
        /// Chooses which layout the audit label generator below draws: Normal delegates to
        /// GenerateLegacyLabel, and any other value draws the boxed grid layout.
        /// </summary>
        public enum AuditZenlanixLabelType
        {
            /// <summary>
            /// Normal routes to the legacy layout, passing the caller's date and hour as display
            /// overrides and the caller's qrValue as the QR content.
            /// </summary>
            Normal = 0,
            /// <summary>
            /// Any value other than Normal, including this one, takes the grid-layout path.
            /// </summary>
            NewBackflush = 1
        }
       /// <summary>
       /// Concatenated straight into the CPK payload with no separator before the date, and also
       /// printed as its own text row, so a change in its length moves every later character of the
       /// payload.
       /// </summary>
       public const string CpkSupplierCode = "312487";
        /// <summary>
        /// Builds the CPK QR text as "O#SC:" + trimmed part + ":" + supplier code + yyMMdd +
        /// four-digit counter + ":". Worked example: part " AB12 " with counter "7" gives
        /// "O#SC:AB12:312487" followed by the six date digits, then "0007:". D4 sets a minimum
        /// width and does not truncate, so "12345" stays "12345". A negative counter "-5" becomes
        /// "-0005".
        /// </summary>
        public static string BuildCpkPayload(string partNumber, string counter, DateTime? productionDate = null)
        {
            // A null part becomes empty, which yields "O#SC::" at the start of the payload instead
            // of throwing.
            var normalizedPart = (partNumber ?? string.Empty).Trim();
            // Numeric counters are re-rendered with at least four digits ("7" → "0007").
            // Non-numeric ones are left-padded with zeros ("A1" → "00A1"), and null becomes
            // "0000".
            var parsedCounter = int.TryParse(counter, out var numericCounter)
                ? numericCounter.ToString("D4")
                : (counter ?? string.Empty).PadLeft(4, '0');
            // With no production date the current clock is read here, separately from any caller's
            // clock, which is why BuildCpkLabelData passes its own captured date in.
            var date = (productionDate ?? DateTime.Now).ToString("yyyyMMdd");
            // The date string is always eight digits, so Substring(2) removes the century and
            // leaves yyMMdd.
            return $"O#SC:{normalizedPart}:{CpkSupplierCode}{date.Substring(2)}{parsedCounter}:";
        }

        /// <summary>
        /// Returns one QR row and three text rows describing a CPK label layout for a renderer that
        /// reads these column names. Only the QR row has a non-zero TamX/TamY size; the text rows
        /// share X 13.7 and stack at Y 1.2, 4.2 and 7.2.
        /// </summary>
        public static DataTable BuildCpkLabelData(string partNumber, string counter, DateTime? productionDate = null)
        {
            // Normalises the counter the same way BuildCpkPayload does. Passing the already
            // normalised value back in is idempotent ("0007" parses to 7 and renders "0007";
            // "00A1" fails to parse and PadLeft leaves it unchanged), so the printed counter and
            // the payload counter always match.
            var parsedCounter = int.TryParse(counter, out var numericCounter)
                ? numericCounter.ToString("D4")
                : (counter ?? string.Empty).PadLeft(4, '0');
            // Captures the date once so the payload and the printed date row cannot fall on
            // different days when the call runs across midnight.
            var production = productionDate ?? DateTime.Now;
            // The printed date row keeps the full eight-digit yyyyMMdd form, while the payload
            // carries only the six-digit yyMMdd form.
            var date = production.ToString("yyyyMMdd");
            // Receives the normalised counter and the same captured production date.
            var payload = BuildCpkPayload(partNumber, parsedCounter, production);

            // Column order matters because the rows below are added positionally; adding or
            // reordering a column shifts every value in the Rows.Add calls.
            var dataTable = new DataTable();
            dataTable.Columns.Add("Texto", typeof(string));
            dataTable.Columns.Add("DimXDato", typeof(float));
            dataTable.Columns.Add("DimYDato", typeof(float));
            dataTable.Columns.Add("TamXDato", typeof(float));
            dataTable.Columns.Add("TamYDato", typeof(float));
            dataTable.Columns.Add("Tipo", typeof(string));
            dataTable.Columns.Add("Font", typeof(string));
            dataTable.Columns.Add("FontNumber", typeof(float));
            dataTable.Columns.Add("angle", typeof(float));

            // Tipo "QRDM" marks the only code row in this table, drawn at 10×10; angle is 0 for
            // every row.
            dataTable.Rows.Add(payload, 2f, 1f, 10f, 10f, "QRDM", "Arial", 5f, 0f);
            // Text rows carry zero width and height, so their extent depends on whatever renderer
            // consumes the table.
            dataTable.Rows.Add(CpkSupplierCode, 13.7f, 1.2f, 0f, 0f, "TEXTO", "Arial", 6.1f, 0f);
            dataTable.Rows.Add(date, 13.7f, 4.2f, 0f, 0f, "TEXTO", "Arial", 5.7f, 0f);
            dataTable.Rows.Add(parsedCounter, 13.7f, 7.2f, 0f, 0f, "TEXTO", "Arial", 6.1f, 0f);

            return dataTable;
        }

        /// <summary>
        /// Builds the XQ layout as a QR row plus three heading/value text pairs. Unlike the CPK
        /// table it has no angle column. The batch number is "EX1" + two-digit year + three-digit
        /// day of year + last character of the part + counter. Example: part "AB12X", day 45 and
        /// counter "000123" give "EX1", then the year digits, then "045X000123".
        /// </summary>
        public static DataTable BuildXqLabelData(string partNumber, string counter, string description, DateTime? productionDate = null)
        {
            var normalizedPart = (partNumber ?? string.Empty).Trim();
            var date = productionDate ?? DateTime.Now;
            // The plant code is the last character of the trimmed part number. An empty or null
            // part gives an empty code, and the guard is what keeps Substring from receiving a
            // negative index.
            var plantCode = string.IsNullOrEmpty(normalizedPart)
                ? string.Empty
                : normalizedPart.Substring(normalizedPart.Length - 1, 1);
            // The counter is inserted as given, with no padding or parsing; only null is replaced
            // by "000000". DayOfYear uses D3, so day 5 becomes "005".
            var batchNumber = $"EX1{date:yy}{date.DayOfYear:D3}{plantCode}{counter ?? "000000"}";

            var dataTable = new DataTable();
            dataTable.Columns.Add("Texto", typeof(string));
            dataTable.Columns.Add("DimXDato", typeof(float));
            dataTable.Columns.Add("DimYDato", typeof(float));
            dataTable.Columns.Add("TamXDato", typeof(float));
            dataTable.Columns.Add("TamYDato", typeof(float));
            dataTable.Columns.Add("Tipo", typeof(string));
            dataTable.Columns.Add("Font", typeof(string));
            dataTable.Columns.Add("FontNumber", typeof(float));

            // QR content joins "P" + part and "1T" + batch with a colon, and uses Tipo "QR" rather
            // than the CPK table's "QRDM".
            dataTable.Rows.Add(
                $"P{normalizedPart}:1T{batchNumber}",
                1.5f, 3.5f, 10f, 10f, "QR", "Arial Narrow", 5.3f);
            // Headings use font size 4.2 and values 5.3. Each value row sits below its heading,
            // about 1.7 to 2.1 units lower.
            dataTable.Rows.Add("Part Number (P):", 13.2f, 1.4f, 9.4f, 1.9f, "TEXTO", "Arial Narrow", 4.2f);
            dataTable.Rows.Add(normalizedPart, 13.2f, 3.1f, 17f, 2.2f, "TEXTO", "Arial Narrow", 5.3f);

            dataTable.Rows.Add("Batch Number (1T):", 13.2f, 5.5f, 10.8f, 1.9f, "TEXTO", "Arial Narrow", 4.2f);
            dataTable.Rows.Add(batchNumber, 13.2f, 7.6f, 17f, 2.2f, "TEXTO", "Arial Narrow", 5.3f);
            dataTable.Rows.Add("Part Description:", 13.2f, 9.9f, 8.9f, 1.9f, "TEXTO", "Arial Narrow", 4.2f);
            // A null description prints as empty text; the row is still added so the row count
            // stays fixed at seven.
            dataTable.Rows.Add(description ?? string.Empty, 13.1f, 12f, 25f, 2.2f, "TEXTO", "Arial Narrow", 5.3f);

            return dataTable;
        }

        /// <summary>
        /// Registers a disposable in the caller's list and hands it back, so creation and
        /// registration happen in one expression. GenerateLabelCustomerRealese disposes the list in
        /// its finally block, so anything passed through here must not be returned or used after
        /// that method ends.
        /// </summary>
        private static T TrackDisposable<T>(ICollection<IDisposable> resources, T value)
            where T : IDisposable
        {
            resources.Add(value);
            return value;
        }

        /// <summary>
        /// Draws the audit label from explicit caller values. Unlike GenerateLabel it never queries
        /// a serial, never splits a reprint suffix and always prints ACCEPTED. Normal delegates to
        /// the legacy layout. Every other type draws the same grid as GenerateLabel's backflush
        /// branch, with every font, brush and pen released through using blocks. The returned
        /// bitmap belongs to the caller.
        /// </summary>
        public static Bitmap GenerateAuditZenlanixLabel(
            AuditZenlanixLabelType type,
            string workOrder,
            string description,
            string partNumber,
            string date,
            string hour,
            string operatorName,
            string lotNumber,
            string snp,
            string quantity,
            string serial,
            string qrValue)
        {
            if (type == AuditZenlanixLabelType.Normal)
            {
                // The serial is passed in the lotNumberDerived slot, so it prints under LOTE
                // NUMBER. qrValue replaces the composed QR text unless it is blank, and date and
                // hour replace the clock values unless blank. loteWO is passed as an empty string.
                return GenerateLegacyLabel(workOrder, description, partNumber, date, operatorName, lotNumber,
                    snp, quantity, "", serial, qrValue, date, hour);
            }

            // 1600×1600 is the canvas size used by every generator here; the print paths scale it
            // down into the page, for example into 400×400 hundredths of an inch.
            var image = new Bitmap(1600, 1600);
            using (var g = Graphics.FromImage(image))
            using (var topLabelFont = new Font("Arial", 42, FontStyle.Bold))
            using (var topValueFont = new Font("Arial", 78, FontStyle.Bold))
            using (var bottomLabelFont = new Font("Arial", 52, FontStyle.Bold))
            using (var bottomValueFont = new Font("Arial", 74, FontStyle.Bold))
            using (var black = new SolidBrush(Color.Black))
            using (var contourPen = new Pen(Color.Black, 4))
            {
                // A new Bitmap starts fully transparent, so it is cleared to white before anything
                // is drawn.
                g.Clear(Color.White);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

                // A blank date prints today's date as yyyy-MM-dd; any other text prints unchanged.
                var displayDate = string.IsNullOrWhiteSpace(date)
                    ? DateTime.Now.ToString("yyyy-MM-dd")
                    : date;

                // The grid has full-width rules at y = 230, 470, 655, 840 and 1085 and a centre
                // rule at x = 800. The centre rule is interrupted between 230 and 470 so the
                // description row spans both columns. The rectangles passed below sit inside these
                // bands, so moving a rule means moving the matching rectangles.
                g.DrawLine(contourPen, 800, 25, 800, 230);
                g.DrawLine(contourPen, 800, 470, 800, 1525);
                g.DrawLine(contourPen, 25, 230, 1575, 230);
                g.DrawLine(contourPen, 25, 470, 1575, 470);
                g.DrawLine(contourPen, 25, 655, 1575, 655);
                g.DrawLine(contourPen, 25, 840, 1575, 840);
                g.DrawLine(contourPen, 25, 1085, 1575, 1085);
                g.DrawLine(contourPen, 800, 840, 800, 1525);

                // Each cell rectangle starts about 10–15 px below its rule; DrawCenteredLabelValue
                // puts the heading in the top band and fits the value beneath it.
                DrawCenteredLabelValue(g, "WORK ORDER:", workOrder, topLabelFont, topValueFont, black,
                    new RectangleF(25, 35, 775, 185), 1);
                // The part number uses the 52 pt font instead of the 78 pt value font, so longer
                // part numbers stay on one line before FitFont has to shrink them.
                DrawCenteredLabelValue(g, "PART NUMBER:", partNumber, topLabelFont, bottomLabelFont, black,
                    new RectangleF(800, 35, 775, 185), 1);
                // Description gets the full 1550 px width and up to two lines.
                DrawCenteredLabelValue(g, "DESCRIPTION:", description, topLabelFont, topValueFont, black,
                    new RectangleF(25, 245, 1550, 205), 2);

                DrawCenteredLabelValue(g, "QUANTITY:", quantity, topLabelFont, topValueFont, black,
                    new RectangleF(25, 485, 775, 150), 1);
                DrawCenteredLabelValue(g, "SNP:", snp, topLabelFont, topValueFont, black,
                    new RectangleF(800, 485, 775, 150), 1);

                // Batch and its date allow two lines each because their values can be longer than
                // the single-line cells above.
                DrawCenteredLabelValue(g, "BATCH:", lotNumber, topLabelFont, bottomLabelFont, black,
                    new RectangleF(25, 670, 775, 150), 2);
                DrawCenteredLabelValue(g, "DATE BATCH:", displayDate, topLabelFont, bottomLabelFont, black,
                    new RectangleF(800, 670, 775, 150), 2);

                // In this layout only the right cell of the row below y = 840 is filled.
                DrawCenteredLabelValue(g, "SERIAL:", serial, topLabelFont, bottomLabelFont, black,
                    new RectangleF(800, 855, 775, 120), 1);

                // The logo is drawn only when the resource is present. It is stretched into a
                // fixed 390×138 box whatever its own aspect ratio.
                if (Properties.Resources.ForeBN != null)
                {
                    g.DrawImage(Properties.Resources.ForeBN, new Rectangle(205, 1110, 390, 138));
                }

                // The check mark is drawn with strokes rather than a glyph, and the word beside it
                // is always ACCEPTED on this path.
                DrawOkCheck(g, new RectangleF(110, 1280, 120, 80), black);
                DrawCenteredText(g, "ACCEPTED", bottomValueFont, black,
                    new RectangleF(245, 1285, 500, 90), 1);

                DrawCenteredText(g, "OPERATOR:", topLabelFont, black,
                    new RectangleF(25, 1388, 775, 50), 1);
                DrawCenteredText(g, operatorName ?? "", bottomLabelFont, black,
                    new RectangleF(25, 1438, 775, 75), 1);

                // Requesting 430 px from ZXing and drawing into a 430×430 rectangle keeps the
                // scale at 1:1. Nearest-neighbour interpolation keeps module edges hard, and the
                // using block releases the QR bitmap once it has been drawn.
                using (var barcode = GenerateBarcodeQR(qrValue ?? "", includeCenterLogo: true, qrSize: 430))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                    g.DrawImage(barcode, new Rectangle(970, 1130, 430, 430));
                }
            }
            return image;
        }


        /// <summary>
        /// Returns true only when an installed printer matches the name case-insensitively and
        /// PrinterSettings reports that name as valid. No match, or any exception while enumerating
        /// or validating, gives false; the exception message is written to the console.
        /// </summary>
        public static bool CheckPrinter(string printerName)
        {
            try
            {
                // Stops at the first case-insensitive match, so of two installed names differing
                // only in case, only the first is validated.
                foreach (string p in PrinterSettings.InstalledPrinters)
                {

                    if (p.Equals(printerName, StringComparison.OrdinalIgnoreCase))
                    {

                        PrinterSettings settings = new PrinterSettings();
                        settings.PrinterName = printerName;
                        // IsValid is checked against a fresh PrinterSettings holding the caller's
                        // spelling of the name, not the enumerated one.
                        return settings.IsValid;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error verificando la impresora: {ex.Message}");
                return false;
            }
        }

        // --------------------------
        // FUNCIONES HANA/SERIAL
        // --------------------------

        /// <summary>
        /// Obtiene el serial actual desde HANA.
        /// </summary>
        private static int GetCurrentSerialFromHana(string workOrder)
        {
            // A blank work order skips the database and yields 1, so GenerateLabel prints
            // "<workOrder>-1".
            if (string.IsNullOrWhiteSpace(workOrder))
                return 1;

            // Reintentos cortos para evitar bloqueos
            for (int intento = 1; intento <= 3; intento++)
            {
                try
                {
                    using (OdbcConnection connection = HanaConnectionManager.OpenConnection())
                    {
                        // Counts rows for the work order; the result is used as the serial number
                        // itself, not count + 1.
                        string query = "SELECT COUNT(*) AS cnt FROM \"OPTM_SFES_MO\" WHERE \"OPTM_WO\" = ?";
                        using (OdbcCommand cmd = new OdbcCommand(query, connection))
                        {
                            // ODBC binds parameters by position against the "?" placeholder, so
                            // the name "WO" has no effect on matching.
                            cmd.Parameters.Add("WO", OdbcType.VarChar).Value = workOrder;
                            // Opens the connection only if it did not come back from
                            // OpenConnection already open.
                            if (connection.State != ConnectionState.Open)
                                connection.Open();

                            object result = cmd.ExecuteScalar();
                            // A null or DBNull scalar gives serial 1.
                            if (result == null || result == DBNull.Value)
                                return 1;

                            int cnt;
                            // The scalar is parsed from its string form, so any numeric type the
                            // driver returns works. Zero, negatives or unparsable text give 1; for
                            // example, 0 rows → 1 and 5 rows → 5.
                            if (int.TryParse(result.ToString(), out cnt) && cnt > 0)
                                return cnt;
                            return 1;
                        }
                    }
                }
                catch
                {
                    if (intento == 3) return 1;
                }
            }
            return 1;
        }


        // --------------------------
        // FUNCIONES DE IMPRESIÓN
        // --------------------------

        /// <summary>
        /// Genera la imagen de la etiqueta (1600×1600 px) que se enviará a imprimir.
        /// Aquí pasamos typeLabel como parámetro.
        /// </summary>
        public static Bitmap GenerateLabel(
            string workOrder,
            string description,
            string partNumber,
            string date,
            string operatorName,
            string lotNumber,
            string snp,
            string quantity,
            string loteWO,
            string typeLabel)
        {
            // The serial comes from typeLabel when it starts with "SERIAL_OVERRIDE:"; the rest is
            // trimmed, so "SERIAL_OVERRIDE: WO1-5-R002 " yields "WO1-5-R002". Otherwise the row
            // count is appended to the work order, e.g. "WO1-5". The database lookup happens
            // before the layout choice, so it runs even when the legacy layout is used.
            string serial;

            if (!string.IsNullOrWhiteSpace(typeLabel) && typeLabel.StartsWith("SERIAL_OVERRIDE:"))
            {
                serial = typeLabel.Substring("SERIAL_OVERRIDE:".Length).Trim();
            }
            else
            {
                int serialValue = GetCurrentSerialFromHana(workOrder);
                serial = string.Format("{0}-{1}", workOrder, serialValue);
            }

            Bitmap image = new Bitmap(1600, 1600);

            // Uses the legacy layout unless the mode is PIVAET or one of the two backflush-mode
            // checks is true. The computed serial is passed in the lotNumberDerived slot, so on
            // this path it prints under LOTE NUMBER and becomes the last QR field.
            if (Program.modo != "PIVAET" && !Program.ModoSinBackflushActivo() && !Program.ModoNewBackflushActivo())
                return GenerateLegacyLabel(workOrder, description, partNumber, date, operatorName, lotNumber, snp, quantity, loteWO, serial);

            

          
            // PIVAET takes precedence. The else branch below is reached only when one of the
            // backflush-mode checks was true.
            if (Program.modo == "PIVAET")
            {
                image = new Bitmap(1600, 1600);
                using (Graphics g = Graphics.FromImage(image))
                {
                    g.Clear(Color.White);

                    Font normalFont = new Font("Arial", 42, FontStyle.Bold);
                    Font largeFont = new Font("Arial", 47, FontStyle.Bold);
                    Font veryLargeFont = new Font("Arial", 50, FontStyle.Bold);
                    Brush black = new SolidBrush(Color.Black);
                    Pen linePen = new Pen(Color.Black, 3);

                    // This layout always prints the current clock; the date parameter is not used
                    // here.
                    DateTime now = DateTime.Now;
                    string currentDate = now.Date.ToString("yyyy-MM-dd");
                    string currentHour = now.ToString("HH:mm:ss"); // Formato completo con segundos

                    // Dibujar la descripción
                    g.DrawString("DESCRIPTION:", normalFont, black, new PointF(25, 50));

                    // Logica para ajustar la descripción en múltiples líneas
                    float maxWidth = 1000;
                    // Wrapped description lines start at x = 470 and must fit the 1000 px width
                    // measured below.
                    PointF textPosition = new PointF(470, 60); // Posición inicial del texto largo

                    // Greedy word wrap: each word is appended while the measured line stays within
                    // 1000 px, otherwise the line is flushed and a new one starts with that word.
                    // A single word wider than 1000 px is kept whole on its own line. Double
                    // spaces yield empty words, so the extra spaces are kept.
                    List<string> lines = new List<string>();
                    string[] words = (description ?? "").Split(' ');
                    // An empty description still splits into one empty word, so there is always a
                    // starting line; it is dropped by the IsNullOrEmpty check below.
                    string line = words.Length > 0 ? words[0] : "";

                    for (int i = 1; i < words.Length; i++)
                    {
                        string testLine = line + " " + words[i];
                        SizeF size = g.MeasureString(testLine, veryLargeFont);
                        if (size.Width > maxWidth)
                        {
                            lines.Add(line);
                            line = words[i];
                        }
                        else
                        {
                            line = testLine;
                        }
                    }
                    // Adds the last partial line. Without this step the final words of the
                    // description would never be drawn.
                    if (!string.IsNullOrEmpty(line))
                    {
                        lines.Add(line);
                    }

                    // Dibujar las líneas del texto largo
                    float lineSpacing = g.MeasureString("A", veryLargeFont).Height;
                    // Unlike the legacy layout there is no line limit or font shrinking here, so a
                    // long description pushes every later section further down the 1600 px canvas.
                    for (int i = 0; i < lines.Count; i++)
                    {
                        g.DrawString(lines[i], veryLargeFont, black, textPosition);
                        textPosition.Y += lineSpacing;
                    }

                    // Línea inferior
                    float nextY = textPosition.Y + 30; 
                    // Every later Y position is relative to nextY, so the layout below flows after
                    // however many description lines were drawn.
                    g.DrawLine(linePen, new Point(5, (int)nextY), new Point(1595, (int)nextY));
                    nextY += 40; 

                    // Dibujar PART NUMBER
                    g.DrawString("PART NUMBER:", normalFont, black, new PointF(25, nextY));
                    // The part number text starts at x = 600. The barcode drawn next encodes the
                    // part number with "$" appended, not the bare text shown here.
                    g.DrawString(partNumber, largeFont, black, new PointF(600, nextY));
                    nextY += 80; // Espacio para el código de barras

                    // Dibujar código de barras
                    g.DrawImage(GenerateBarcode(partNumber+"$"), new Point(450, (int)nextY));
                    // The 200 px step covers the 150 px CODE 128 bitmap from GenerateBarcode plus
                    // a 50 px gap before the next rule.
                    nextY += 200;

                    // Línea inferior
                    g.DrawLine(linePen, new Point(5, (int)nextY), new Point(1595, (int)nextY));
                    nextY += 40;

                    // Dibujar QUANTITY
                    g.DrawString("QUANTITY:", normalFont, black, new PointF(25, nextY));
                    g.DrawString(snp, veryLargeFont, black, new PointF(450, nextY)); // snp = quantity
                    g.DrawString("SNP:", normalFont, black, new PointF(800, nextY));
                    g.DrawString(snp, veryLargeFont, black, new PointF(1000, nextY));
                    nextY += 80;

                    // Fecha y hora
                    g.DrawString("DATE:", normalFont, black, new PointF(25, nextY));
                    // The date uses the 50 pt font and the hour the 47 pt font, on the same
                    // baseline as their headings.
                    g.DrawString(currentDate, veryLargeFont, black, new PointF(300, nextY));
                    g.DrawString("HOUR:", normalFont, black, new PointF(850, nextY));
                    g.DrawString(currentHour, largeFont, black, new PointF(1100, nextY));
                    nextY += 80;

                    // OPERATOR
                    g.DrawString("OPERATOR:", normalFont, black, new PointF(25, nextY));
                    g.DrawString(operatorName, largeFont, black, new PointF(400, nextY));
                    nextY += 80;

                    // Línea final
                    g.DrawLine(linePen, new Point(5, (int)(nextY + 30)), new Point(1595, (int)(nextY + 30)));
                }
            }

            else
            {

                    // Esta es la lógica para AuditZenlanix
                    image = new Bitmap(1600, 1600);
                    // Grid layout with reprint handling: it prints the serial split into a base
                    // value and an R-number and encodes both in the QR.
                    using (Graphics g = Graphics.FromImage(image))
                    {
                        g.Clear(Color.White);
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

                        Font topLabelFont = new Font("Arial", 42, FontStyle.Bold);
                        Font topValueFont = new Font("Arial", 78, FontStyle.Bold);
                        Font bottomLabelFont = new Font("Arial", 52, FontStyle.Bold);
                        Font bottomValueFont = new Font("Arial", 74, FontStyle.Bold);
                        Font serialFont = new Font("Arial", 120, FontStyle.Bold);
                        Brush black = new SolidBrush(Color.Black);
                        Pen contourPen = new Pen(Color.Black, 4);
                        DateTime now = DateTime.Now;
                        string currentDate = now.Date.ToString("yyyy-MM-dd");
                        string currentHour = now.ToString("HH:mm:ss");
                        // "R000" is the default R-number and means "not a reprint" in the
                        // isReprint check below.
                        string serialReprintNumber = "R000";
                        string serialQrValue = serial;
                        // A reprint suffix is recognised only when "-R" starts exactly five
                        // characters from the end, leaving "-" plus four characters. Example:
                        // "WO1-5-R002" has its separator at index 5 and length 10, so 5 + 5 = 10
                        // matches. The match is case-insensitive.
                        int reprintSeparator = serialQrValue.LastIndexOf("-R", StringComparison.OrdinalIgnoreCase);
                        if (reprintSeparator >= 0 && reprintSeparator + 5 == serialQrValue.Length)
                        {
                            string suffix = serialQrValue.Substring(reprintSeparator + 1);
                            int reprintId;
                            // The four characters after "-" must be "R" plus text int.TryParse
                            // accepts. For "WO1-5-R002" this sets the R-number to "R002" and the
                            // base serial to "WO1-5". "WO1-5-RABC" fails the parse, so the whole
                            // string stays the serial and the R-number stays "R000".
                            if (suffix.Length == 4
                                && suffix.StartsWith("R", StringComparison.OrdinalIgnoreCase)
                                && int.TryParse(suffix.Substring(1), out reprintId))
                            {
                                // Upper-casing makes "-r002" print and encode as "R002".
                                serialReprintNumber = suffix.ToUpperInvariant();
                                serialQrValue = serialQrValue.Substring(0, reprintSeparator);
                            }
                        }
                        // Only the base serial, after the suffix is removed, is passed through
                        // OlsReprintService.FormatBatchForPrint. The formatted value is what the
                        // SERIAL cell shows and what the QR encodes.
                        serialQrValue = OlsReprintService.FormatBatchForPrint(serialQrValue);
                        // Any R-number other than R000, compared case-insensitively, counts as a
                        // reprint and changes ACCEPTED to REPRINTED below.
                        bool isReprint = !string.Equals(serialReprintNumber, "R000", StringComparison.OrdinalIgnoreCase);

                        // Same rule positions as the audit grid, so the cell rectangles below line
                        // up with those bands.
                        g.DrawLine(contourPen, 800, 25, 800, 230);
                        g.DrawLine(contourPen, 800, 470, 800, 1525);
                        g.DrawLine(contourPen, 25, 230, 1575, 230);
                        g.DrawLine(contourPen, 25, 470, 1575, 470);
                        g.DrawLine(contourPen, 25, 655, 1575, 655);
                        g.DrawLine(contourPen, 25, 840, 1575, 840);
                        g.DrawLine(contourPen, 25, 1085, 1575, 1085);
                        g.DrawLine(contourPen, 800, 840, 800, 1525);

                        // Row 1: Work Order | Part Number
                        DrawCenteredLabelValue(g, "WORK ORDER:", workOrder, topLabelFont, topValueFont, black,
                            new RectangleF(25, 35, 775, 185), 1);
                        DrawCenteredLabelValue(g, "PART NUMBER:", partNumber, topLabelFont, bottomLabelFont, black,
                            new RectangleF(800, 35, 775, 185), 1);

                        // Row 2: Description
                        DrawCenteredLabelValue(g, "DESCRIPTION:", description, topLabelFont, topValueFont, black,
                            new RectangleF(25, 245, 1550, 205), 2);

                        // Row 3: Quantity | SNP
                        DrawCenteredLabelValue(g, "QUANTITY:", quantity ?? "", topLabelFont, topValueFont, black,
                            new RectangleF(25, 485, 775, 150), 1);
                        DrawCenteredLabelValue(g, "SNP:", snp ?? "", topLabelFont, topValueFont, black,
                            new RectangleF(800, 485, 775, 150), 1);

                        // Row 4: Batch | Date Batch
                        DrawCenteredLabelValue(g, "BATCH:", lotNumber ?? "", topLabelFont, bottomLabelFont, black,
                            new RectangleF(25, 670, 775, 150), 2);
                        // DATE BATCH prints today's date with a fixed " 00:00:00" time rather than
                        // the date parameter.
                        DrawCenteredLabelValue(g, "DATE BATCH:", currentDate + " 00:00:00", topLabelFont, bottomLabelFont, black,
                            new RectangleF(800, 670, 775, 150), 2);

                        // Row 5: Date & Time | Serial
                        DrawCenteredLabelValue(g, "DATE & TIME:", currentDate + " " + currentHour, topLabelFont, bottomLabelFont, black,
                            new RectangleF(25, 855, 775, 210), 2);
                        // The SERIAL cell spans y 855–975 and the SERIAL PRINT cell below it
                        // 970–1075; together they fill the right half of the band between the 840
                        // and 1085 rules.
                        DrawCenteredLabelValue(g, "SERIAL:", serialQrValue, topLabelFont, bottomLabelFont, black,
                            new RectangleF(800, 855, 775, 120), 1);
                        DrawCenteredLabelValue(g, "SERIAL PRINT:", serialReprintNumber, topLabelFont, bottomLabelFont, black,
                            new RectangleF(800, 970, 775, 105), 1);

                        // Bottom left block
                        if (Properties.Resources.ForeBN != null)
                        {
                            g.DrawImage(Properties.Resources.ForeBN, new Rectangle(205, 1110, 390, 138));
                        }
                        DrawOkCheck(g, new RectangleF(110, 1280, 120, 80), black);
                        // The word reflects the parsed R-number: REPRINTED for anything but R000,
                        // otherwise ACCEPTED.
                        DrawCenteredText(g, isReprint ? "REPRINTED" : "ACCEPTED", bottomValueFont, black,
                            new RectangleF(245, 1285, 500, 90), 1);
                        DrawCenteredText(g, "OPERATOR:", topLabelFont, black,
                            new RectangleF(25, 1388, 775, 50), 1);
                        DrawCenteredText(g, operatorName ?? "", bottomLabelFont, black,
                            new RectangleF(25, 1438, 775, 75), 1);

                        // QR code con los datos completos
                        string dataForQRCode = partNumber + "-*" + quantity + "-*" + snp + "-*" + lotNumber + "-*" + serialQrValue + "-*" + serialReprintNumber;
                        // QR fields are joined with "-*" in this order: part, quantity, SNP, lot,
                        // formatted serial, R-number, e.g. "P1-*100-*50-*L9-*WO1-5-*R000". The
                        // legacy layout puts SNP before quantity, so a reader must know which
                        // layout produced a code.
                        Bitmap barcode = GenerateBarcodeQR(dataForQRCode, includeCenterLogo: true, qrSize: 430);

                        // Usar `NearestNeighbor` para evitar transparencias y mejorar la nitidez
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                        // These settings apply only to the QR draw that follows; all the text
                        // above was already drawn with the high-quality settings chosen at the top
                        // of the block.
                        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                        g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
            
                        // Definir un área específica para el QR
                        Rectangle qrRect = new Rectangle(970, 1130, 430, 430);
                        // The 430 px QR is drawn 1:1 into a 430×430 rectangle, lower right,
                        // between the 800 px rule and the canvas edge.
                        g.DrawImage(barcode, qrRect);
                    }
            }

            return image;
        }

        /// <summary>
        /// Genera la etiqueta "legacy".
        /// </summary>
        private static Bitmap GenerateLegacyLabel(
            string workOrder,
            string description,
            string partNumber,
            string date,
            string operatorName,
            string lotNumber,
            string snp,
            string quantity,
            string loteWO,
            string lotNumberDerived,
            string qrOverride = null,
            string displayDateOverride = null,
            string displayHourOverride = null)
        {
            // Legacy layout with fixed Y positions, except for the description and lot text.
            // lotNumberDerived is printed under LOTE NUMBER and ends the default QR string. The
            // three optional overrides replace the QR text, date and hour when they are not blank.
            Bitmap image = new Bitmap(1600, 1600);
            using (Graphics g = Graphics.FromImage(image))
            {
                g.Clear(Color.White);

                Font normalFont = new Font("Arial", 45, FontStyle.Bold);
                Font largeFont = new Font("Arial", 49, FontStyle.Bold);
                Font veryLargeFont = new Font("Arial", 60, FontStyle.Bold);
                Brush black = new SolidBrush(Color.Black);
                Pen linePen = new Pen(Color.Black, 5);

                DateTime now = DateTime.Now;
                // Overrides are trimmed; blank or null ones fall back to the current clock in
                // yyyy-MM-dd and 24-hour HH:mm:ss.
                string currentDate = string.IsNullOrWhiteSpace(displayDateOverride)
                    ? now.Date.ToString("yyyy-MM-dd")
                    : displayDateOverride.Trim();
                string currentHour = string.IsNullOrWhiteSpace(displayHourOverride)
                    ? now.ToString("HH:mm:ss")
                    : displayHourOverride.Trim();

                //WorkOrder
                g.DrawString("WORK ORDER:", normalFont, black, new PointF(25, 50));
                g.DrawString(workOrder, largeFont, black, new PointF(600, 60));
                // The work-order CODE 128 is at least 800 px wide and 150 px tall, drawn at
                // (450,150), so it ends at y = 300, above the rule at 350.
                g.DrawImage(GenerateBarcode(workOrder), new Point(450, 150));

                //Línea
                g.DrawLine(linePen, new Point(5, 350), new Point(1595, 350));

                //Description
                g.DrawString("DESCRIPTION:", normalFont, black, new PointF(25, 370));
                // Logica para que la descripcion salga en dos lineas si es muy larga

                float maxWidth = 800;
                int maxLines = 2;
                // The description must fit two lines of at most 800 px from x = 470, before the
                // rule at y = 600.
                PointF textPosition = new PointF(470, 375); // Posición inicial del texto largo
                // With a 0.5 pt step from 60 pt down to the 6 pt floor, the loop below can run up
                // to 109 wrap-and-measure passes for a very long description.
                float minFontSize = 6f; 
                float fontStep = 0.5f;  

                Font currentFont = veryLargeFont; // Fuente inicial

                List<string>lines = new List<string>();
                bool fits = false;

                // Each pass re-wraps the whole description at the current size and accepts it when
                // there are at most two lines and every line is within 800 px. The separate width
                // check matters because a single word wider than 800 px still forms one line of
                // its own. When the next size would go below 6 pt, the loop stops and the last
                // size is drawn even if it still overflows.
                while (!fits)
                {
                    lines.Clear();

                    // Ajustar el texto en líneas usando la fuente actual
                    string[] words = (description ?? "").Split(' ');
                    // An empty or null description yields one empty word, which the IsNullOrEmpty
                    // check drops, so nothing is drawn and the loop exits on the first pass.
                    string line = words.Length > 0 ? words[0] : "";

                    for (int i = 1; i < words.Length; i++)
                    {
                        string testLine = line + " " + words[i];
                        SizeF size = g.MeasureString(testLine, currentFont);

                        if (size.Width > maxWidth)
                        {
                            lines.Add(line);
                            line = words[i];
                        }
                        else
                        {
                            line = testLine;
                        }
                    }

                    if (!string.IsNullOrEmpty(line))
                    {
                        lines.Add(line); // Agregar la última línea
                    }

                    // Verificar si el texto se ajusta al límite de líneas y ancho
                    if (lines.Count <= maxLines)
                    {
                        bool allLinesFit = true;
                        foreach (var l in lines)
                        {
                            SizeF size = g.MeasureString(l, currentFont);
                            if (size.Width > maxWidth)
                            {
                                allLinesFit = false;
                                break;
                            }
                        }

                        if (allLinesFit)
                        {
                            fits = true; // El texto se ajusta correctamente
                        }
                    }

                    // Reducir el tamaño de la fuente si no se ajusta
                    if (!fits)
                    {
                        // Example: at 60 pt a description wraps to three lines, so 59.5 pt is
                        // tried next, and so on until it fits in two.
                        float newSize = currentFont.Size - fontStep;
                        if (newSize < minFontSize)
                        {
                            fits = true; // Si la fuente llega a su tamaño mínimo, se dibuja lo mejor posible
                        }
                        else
                        {
                            currentFont = new Font(currentFont.FontFamily, newSize, currentFont.Style);
                        }
                    }
                }

                // Dibujar las líneas de texto con la fuente ajustada
                float lineSpacing = g.MeasureString("A", currentFont).Height;
                // Lines are spaced by the measured height of "A" at the final font size, so
                // smaller fonts also pack the lines closer together.
                for (int l = 0; l < lines.Count; l++)
                {
                    g.DrawString(lines[l], currentFont, black, textPosition);
                    textPosition.Y += lineSpacing;
                }


                // Línea
                g.DrawLine(linePen, new Point(5, 600), new Point(1595, 600));
                // Part number
                g.DrawString("PART NUMBER:", normalFont, black, new PointF(25, 600));
                // The part number's CODE 128 below is drawn at (450,700) and ends at y = 850,
                // above the rule at 900.
                g.DrawString(partNumber, largeFont, black, new PointF(600, 605));
                g.DrawImage(GenerateBarcode(partNumber), new Point(450, 700));

                //Línea
                g.DrawLine(linePen, new Point(5, 900), new Point(1595, 900));

                //Quantity
                g.DrawString("QUANTITY:", normalFont, black, new PointF(25, 910));
                // This layout draws the quantity parameter, with null shown as empty, under
                // QUANTITY; the other layouts use different sources for that cell.
                g.DrawString(quantity ?? "", veryLargeFont, black, new PointF(450, 910));
                g.DrawString("SNP:", normalFont, black, new PointF(700, 910));
                g.DrawString(snp ?? "", veryLargeFont, black, new PointF(850, 910));

                //Fecha y hora
                g.DrawString("DATE:", normalFont, black, new PointF(25, 1010));
                g.DrawString(currentDate, veryLargeFont, black, new PointF(225, 1005));
                g.DrawString("HOUR:", normalFont, black, new PointF(25, 1100));
                g.DrawString(currentHour, largeFont, black, new PointF(225, 1100));

                // OPERATOR
                g.DrawString("OPERATOR:", normalFont, black, new PointF(700, 1010));
                // The operator value begins at x = 1100 on the same row as the date.
                g.DrawString(operatorName, largeFont, black, new PointF(1100, 1010));

                //LINEA
                g.DrawLine(linePen, new Point(5, 1190), new Point(1100, 1190));

                //LOTE
                g.DrawString("LOTE NUMBER:", normalFont, black, new PointF(25, 1200));

                // Lot text wraps greedily at 49 pt within 800 px from x = 550, with no line limit
                // or shrinking. Each extra line moves down by the height of "A", toward the QR
                // drawn at x = 1120.
                float maxWidthLote = 800; // Ancho máximo permitido para el texto
                PointF textPositionLote = new PointF(550, 1205);

                List<string> linesLote = new List<string>();
                string lotNumberText = lotNumberDerived; // Enviamos el texto de LOTE NUMBER
                string[] wordsLote = (lotNumberText ?? "").Split(' ');
                string lineLote = wordsLote.Length > 0 ? wordsLote[0] : "";

                for (int i = 1; i < wordsLote.Length; i++)
                {
                    string testLineLote = lineLote + " " + wordsLote[i];
                    SizeF sizeLote = g.MeasureString(testLineLote, largeFont);

                    if (sizeLote.Width > maxWidthLote)
                    {
                        linesLote.Add(lineLote); // Guardar la línea actual
                        lineLote = wordsLote[i]; // Iniciar una nueva línea
                    }
                    else
                    {
                        lineLote = testLineLote; // Continuar añadiendo palabras a la línea actual
                    }
                }

                // Adds the last partial lot line; a blank lotNumberDerived draws nothing under the
                // heading.
                if (!string.IsNullOrEmpty(lineLote))
                {
                    linesLote.Add(lineLote); // Agregar la última línea
                }

                // Dibujar las líneas del texto largo
                float lineSpacingLote = g.MeasureString("A", largeFont).Height;
                for (int i = 0; i < linesLote.Count; i++)
                {
                    g.DrawString(linesLote[i], largeFont, black, textPositionLote);
                    textPositionLote.Y += lineSpacingLote;
                }

                // The default QR is part, SNP, quantity, lot, lotNumberDerived joined by "-*",
                // e.g. "P1-*50-*100-*L9-*WO1-5". A non-blank qrOverride replaces the whole string,
                // which is how the audit Normal path encodes its own value.
                string dataForQRCode = string.IsNullOrWhiteSpace(qrOverride)
                    ? partNumber + "-*" + snp + "-*" + quantity + "-*" + lotNumber + "-*" + lotNumberDerived
                    : qrOverride;
                // No size is requested, so ZXing renders at its smallest size for the data and the
                // image is scaled up into 400×400 below.
                Bitmap barcode = GenerateBarcodeQR(dataForQRCode);

                // Nearest-neighbour scaling keeps the enlarged QR modules pure black and white
                // instead of blending their edges.
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;

                g.DrawImage(barcode, new Rectangle(1120, 1080, 400, 400));

                // Dibujar ✔ ACCEPTED con fuente más grande y a la altura de la caja
                Font checkFont = new Font("Arial", 80, FontStyle.Bold);
                // Printed at a fixed 80 pt at y = 1350, under the lot block, with no reprint
                // variant.
                g.DrawString("✔ ACCEPTED", checkFont, Brushes.Black, new PointF(25, 1350));

            }
            return image;
        }


        private static void DrawCenteredLabelValue(
            Graphics g,
            string label,
            string value,
            Font labelFont,
            Font valueFont,
            Brush brush,
            RectangleF bounds,
            int maxValueLines = 1)
        {
            // The heading band is 32 % of the cell height, capped at 50 px. For a 185 px cell 59.2
            // is capped to 50; for a 120 px cell it is 38.4. The heading starts 8 px below the
            // cell top.
            float labelHeight = Math.Min(50, bounds.Height * 0.32f);
            DrawCenteredText(
                g,
                label,
                labelFont,
                brush,
                new RectangleF(bounds.X, bounds.Y + 8, bounds.Width, labelHeight),
                1);
            // The value box starts 12 px below the heading band and is inset 10 px on each side.
            // For a 150 px cell the heading band is 48 px, so the value box is 84 px tall (150 −
            // 48 − 18) and 20 px narrower than the cell.
            DrawCenteredText(
                g,
                value ?? "",
                valueFont,
                brush,
                new RectangleF(bounds.X + 10, bounds.Y + labelHeight + 12, bounds.Width - 20, bounds.Height - labelHeight - 18),
                maxValueLines);
        }

        private static void DrawCenteredText(
            Graphics g,
            string text,
            Font baseFont,
            Brush brush,
            RectangleF bounds,
            int maxLines)
        {
            // Blank or null text becomes empty, and other text is trimmed, before it is fitted, so
            // leading spaces don't affect centring.
            string value = string.IsNullOrWhiteSpace(text) ? "" : text.Trim();
            using (var format = new StringFormat())
            {
                format.Alignment = StringAlignment.Center;
                format.LineAlignment = StringAlignment.Center;
                // Ellipsis trimming applies only when even the fitted font overflows, for example
                // when FitFont falls back to its 12 pt floor.
                format.Trimming = StringTrimming.EllipsisCharacter;

                // The font is chosen by FitFont for this text and box, so the same base font can
                // render at different sizes in neighbouring cells.
                Font fittedFont = FitFont(g, value, baseFont, bounds, maxLines);
                try
                {
                    g.DrawString(value, fittedFont, brush, bounds, format);
                }
                finally
                {
                    // The fitted font is disposed after drawing; the ReferenceEquals guard ensures
                    // the caller's base font is never disposed here.
                    if (!ReferenceEquals(fittedFont, baseFont))
                        fittedFont.Dispose();
                }
            }
        }

        private static void DrawOkCheck(Graphics g, RectangleF bounds, Brush brush)
        {
            // The brush must be a SolidBrush because its colour is read for the pen; any other
            // brush type makes this cast throw.
            using (var pen = new Pen(((SolidBrush)brush).Color, 18))
            {
                pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
                // The three points are fractions of the box. For (110,1280,120,80) they are
                // (124.4,1324), (155.6,1345.6) and (215.6,1294.4): a short stroke down, then a
                // long stroke up to the right.
                PointF[] points =
                {
                    new PointF(bounds.Left + bounds.Width * 0.12f, bounds.Top + bounds.Height * 0.55f),
                    new PointF(bounds.Left + bounds.Width * 0.38f, bounds.Top + bounds.Height * 0.82f),
                    new PointF(bounds.Left + bounds.Width * 0.88f, bounds.Top + bounds.Height * 0.18f)
                };
                // The 18 px pen with round caps and joins gives the tick a solid, rounded look at
                // label scale.
                g.DrawLines(pen, points);
            }
        }

        private static Font FitFont(Graphics g, string text, Font baseFont, RectangleF bounds, int maxLines)
        {
            // Tries the base size and then every 2 pt smaller while the size is above 12,
            // returning the first size that fits; 78 pt tries 78, 76 … 14 and then falls back to
            // 12. A base size of 12 or less skips the loop and returns 12, which can be larger
            // than the base.
            float size = baseFont.Size;
            while (size > 12)
            {
                var candidate = new Font(baseFont.FontFamily, size, baseFont.Style);
                // Measuring with the box width as the layout width makes GDI+ wrap the text, so
                // the measured height reflects the wrapped line count.
                var measured = g.MeasureString(text ?? "", candidate, (int)Math.Max(1, bounds.Width));
                float availableHeight = Math.Max(1, bounds.Height);
                float lineHeight = g.MeasureString("A", candidate).Height;
                // Line count is estimated as measured height ÷ height of "A", rounded up with a
                // minimum of 1. Example: a height of 130 against a line height of 60 gives 3
                // lines, which fails a two-line cell.
                int estimatedLines = Math.Max(1, (int)Math.Ceiling(measured.Height / Math.Max(1, lineHeight)));
                // Width and height each get 8 px of tolerance, and the line count must not exceed
                // maxLines; all three must hold to accept this size.
                if (measured.Width <= bounds.Width + 8 &&
                    measured.Height <= availableHeight + 8 &&
                    estimatedLines <= maxLines)
                    return candidate;
                // Each rejected candidate is disposed before the next size is tried; only the
                // accepted font or the 12 pt fallback leaves this method.
                candidate.Dispose();
                size -= 2;
            }
            return new Font(baseFont.FontFamily, 12, baseFont.Style);
        }
        /// <summary>
        /// Another fixed-position label. The SNP value fills both the QUANTITY and SNP cells, the
        /// lot is printed as text plus a CODE 128, and a logo is drawn only if zenlanixmexico.png
        /// exists at the system drive root. The description wraps greedily at 60 pt with no line
        /// limit or shrinking.
        /// </summary>
        public static Bitmap GenerateLabell(string workOrder, string description, string partNumber, string date, string operatorName, string lotNumber, string snp)
        {
            Bitmap image = new Bitmap(1600, 1600);
            using (Graphics g = Graphics.FromImage(image))
            {
                g.Clear(Color.White);

                Font normalFont = new Font("Arial", 45, FontStyle.Bold);
                Font largeFont = new Font("Arial", 49, FontStyle.Bold);
                Font veryLargeFont = new Font("Arial", 60, FontStyle.Bold);
                Brush black = new SolidBrush(Color.Black);
                Pen linePen = new Pen(Color.Black, 5);

                DateTime now = DateTime.Now;
                string currentDate = now.Date.ToString("yyyy-MM-dd");
                // TimeSpan's "hh" is the hour component, 0–23, so this prints 24-hour time just as
                // "HH" does on a DateTime.
                string currentHour = now.TimeOfDay.ToString(@"hh\:mm\:ss");

                //WorkOrder
                g.DrawString("WORK ORDER:", normalFont, black, new PointF(25, 50));
                g.DrawString(workOrder, largeFont, black, new PointF(600, 60));
                g.DrawImage(GenerateBarcode(workOrder), new Point(450, 150));

                //Línea
                g.DrawLine(linePen, new Point(5, 350), new Point(1595, 350));

                //Description
                g.DrawString("DESCRIPTION:", normalFont, black, new PointF(25, 370));
                // Logica para que la descripcion salga en dos lineas si es muy larga

                float maxWidth = 800;
                PointF textPosition = new PointF(470, 375); // Posición inicial del texto largo

                List<string> lines = new List<string>();
                // Words are split on single spaces and wrapped greedily at 800 px from x = 470;
                // long descriptions can run past the rule drawn at y = 600.
                string[] words = description.Split(' ');
                string line = words[0];

                for (int i = 1; i < words.Length; i++)
                {
                    string testLine = line + " " + words[i];
                    SizeF size = g.MeasureString(testLine, veryLargeFont);
                    if (size.Width > maxWidth)
                    {
                        lines.Add(line);
                        line = words[i];
                    }
                    else
                    {
                        line = testLine;
                    }
                }
                if (!string.IsNullOrEmpty(line))
                {
                    lines.Add(line);
                }

                // Dibujar las líneas del texto largo
                float lineSpacing = g.MeasureString("A", veryLargeFont).Height;
                for (int i = 0; i < lines.Count; i++)
                {
                    g.DrawString(lines[i], veryLargeFont, black, textPosition);
                    textPosition.Y += lineSpacing;
                }

                // Línea
                g.DrawLine(linePen, new Point(5, 600), new Point(1595, 600));
                // Part number
                g.DrawString("PART NUMBER:", normalFont, black, new PointF(25, 600));
                g.DrawString(partNumber, largeFont, black, new PointF(600, 605));
                g.DrawImage(GenerateBarcode(partNumber), new Point(450, 700));

                //Línea
                g.DrawLine(linePen, new Point(5, 900), new Point(1595, 900));

                //Quantity
                g.DrawString("QUANTITY:", normalFont, black, new PointF(25, 910));
                g.DrawString(snp, veryLargeFont, black, new PointF(450, 910));
                g.DrawString("SNP:", normalFont, black, new PointF(700, 910));
                g.DrawString(snp, veryLargeFont, black, new PointF(850, 910));

                //Fecha y hora
                g.DrawString("DATE:", normalFont, black, new PointF(25, 1010));
                g.DrawString(currentDate, veryLargeFont, black, new PointF(225, 1005));
                g.DrawString("HOUR:", normalFont, black, new PointF(25, 1100));
                g.DrawString(currentHour, largeFont, black, new PointF(225, 1100));

                // OPERATOR
                g.DrawString("OPERATOR:", normalFont, black, new PointF(700, 1010));
                g.DrawString(operatorName, largeFont, black, new PointF(1100, 1010));

                //LINEA
                g.DrawLine(linePen, new Point(5, 1190), new Point(1595, 1190));

                //LOTE
                g.DrawString("LOTE NUMBER:", normalFont, black, new PointF(25, 1200));

                g.DrawString(lotNumber, largeFont, black, new PointF(600, 1205));
                // The lot CODE 128 at (450,1300) is at least 150 px tall, ending at or below y =
                // 1450 near the canvas bottom.
                g.DrawImage(GenerateBarcode(lotNumber), new Point(450, 1300));

                // definir el directorio raiz del sistema
                string rootDirectory = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));

                // combinar con el nombre de la imagen
                string imagePath = Path.Combine(rootDirectory, "zenlanixmexico.png");

                // The logo is optional: when the file is missing the block is skipped and the rest
                // of the label is unchanged.
                if (File.Exists(imagePath))
                {
                    using (Image logo = new Bitmap(imagePath))
                    {
                        // The logo is stretched to 400×100 whatever its own aspect ratio and drawn
                        // at (50,1325).
                        Bitmap logoResized = new Bitmap(logo, new Size(400, 100));
                        g.DrawImage(logoResized, new Point(50, 1325));
                    }
                }

                // Agregamos el OBJETIVO
                g.DrawString("OLS", normalFont, Brushes.Black, new PointF(1350, 1350));
            }

            return image;
        }

        /// <summary>
        /// Produces a CODE 128 with no quiet-zone margin and no human-readable text, at least
        /// 800×150 px; data too long for 800 px yields a wider bitmap. ZXing rejects empty contents
        /// with an exception, so an empty work order or part number fails the whole label.
        /// </summary>
        private static Bitmap GenerateBarcode(string data)
        {
            var writer = new BarcodeWriter
            {
                Format = BarcodeFormat.CODE_128,
                Options = new ZXing.Common.EncodingOptions
                {
                    Width = 800,
                    Height = 150,
                    Margin = 0,
                    PureBarcode = true
                }
            };
            return writer.Write(data);
        }

        private static Bitmap GenerateBarcodech(string data)
        {
            var writer = new BarcodeWriter
            {

                Format = BarcodeFormat.CODE_128,
                Options = new ZXing.Common.EncodingOptions
                {
                    Width = 600,
                    Height = 80,
                    Margin = 0,
                    PureBarcode = true
                }
            };
            return writer.Write(data);
        }



        /// <summary>
        /// Hooked to EndPrint by both PrintDynamicLabel variants; warns the operator only when the
        /// print job ended cancelled.
        /// </summary>
        private static void PrintDocument_EndPrint(object sender, PrintEventArgs e)
        {
            if (e.Cancel)
            {
                MessageBox.Show("La impresión fue cancelada.", "Impresión cancelada", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Delegates to ToastNotifier.Mostrar with the text and the fixed second argument 2.
        /// </summary>
        public static void MostrarMensajeTemporal(string texto)
        {
            Ventanas_Disyuntivas.Dialogs.ToastNotifier.Mostrar(texto, 2);
        }

        /// <summary>
        /// Validates the printer, renders through GenerateLabel, thresholds to black and white, and
        /// prints one 4×4 page synchronously. Errors are shown in message boxes and not rethrown.
        /// uom is passed on as GenerateLabel's loteWO and extra as its typeLabel, so a serial
        /// override reaches GenerateLabel through extra.
        /// </summary>
        public static void PrintDynamicLabel(
                 string printerName,
                 string workOrder,
                 string description,
                 string partNumber,
                 string date,
                 string operatorName,
                 string lotNumber,
                 string snp,
                 string quantity,
                 string uom,
                 string extra)
                {
                    // An unavailable printer stops the method before GenerateLabel runs, so no
                    // serial is looked up.
                    if (!CheckPrinter(printerName))
                    {
                        
                        MessageBox.Show("La impresora no está disponible 1.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }

                    // ConvertToMonochrome disposes the bitmap GenerateLabel returned and gives
                    // back a new one, which this using block releases after printing.
                    using (Bitmap labelImage = ConvertToMonochrome(GenerateLabel(
                    workOrder,
                    description,
                    partNumber,
                    date,
                    operatorName,
                    lotNumber,
                    snp,
                    quantity,
                    uom,
                    extra)))
                    {
                
                        Console.WriteLine("ENTRANDO A IMPRIMIR");

                        using (PrintDocument printDocument = new PrintDocument())
                        {
                            printDocument.PrinterSettings.PrinterName = printerName;
                            // PaperSize is in hundredths of an inch, so 400×400 is 4×4 in. With
                            // zero margins MarginBounds covers the whole page, and the 1600 px
                            // image is scaled into it.
                            printDocument.DefaultPageSettings.PaperSize = new PaperSize("Custom Label Size", 400, 400); // 4x4 in
                            printDocument.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                            // StandardPrintController prints without the progress dialog that
                            // PrintDocument shows by default in Windows Forms.
                            printDocument.PrintController = new StandardPrintController();

                            // Manejar la impresión
                            printDocument.PrintPage += (sender, e) =>
                            {
                                RectangleF marginBounds = e.MarginBounds;
                                // The handler uses labelImage, which is still alive because
                                // Print() raises all page events before it returns and the using
                                // block ends after that.
                                e.Graphics.DrawImage(labelImage, marginBounds);
                            };
                            // Only a cancelled job produces a message from this handler;
                            // exceptions from Print() are caught below.
                            printDocument.EndPrint += PrintDocument_EndPrint;

                            try
                            {
                                printDocument.Print();
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show(
                                    "Error al intentar imprimir la etiqueta: " + ex.Message,
                                    "Error de impresión",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Error
                                );
                            }
                        }
                    }
                }



        /// <summary>
        /// Same flow as PrintDynamicLabel, but its signature takes extra before uom. It still
        /// passes uom as loteWO and extra as typeLabel, so callers must match this parameter order,
        /// not the other method's.
        /// </summary>
        public static void PrintDynamicLabelPIVA(
                 string printerName,
                 string workOrder,
                 string description,
                 string partNumber,
                 string date,
                 string operatorName,
                 string lotNumber,
                 string snp,
                 string quantity,
                 string extra,
                 string uom)

                {
                    // Verificar si la impresora está disponible
                    if (!CheckPrinter(printerName))
                    {
                        
                        // The message text differs from PrintDynamicLabel's ("2" instead of "1"),
                        // which tells the two entry points apart in operator reports.
                        MessageBox.Show("La impresora no está disponible 2.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }

                    // Generar la imagen de la etiqueta
                    using (Bitmap labelImage = ConvertToMonochrome(GenerateLabel(
                    workOrder,
                    description,
                    partNumber,
                    date,
                    operatorName,
                    lotNumber,
                    snp,
                    quantity,
                    uom,
                    extra)))
                    {
                        Console.WriteLine("ENTRANDO A IMPRIMIR");

                        using (PrintDocument printDocument = new PrintDocument())
                        {
                            printDocument.PrinterSettings.PrinterName = printerName;
                            // 400×400 hundredths of an inch with no margins, so the square image
                            // maps onto a square 4×4 in page.
                            printDocument.DefaultPageSettings.PaperSize = new PaperSize("Custom Label Size", 400, 400); // 4x4 in
                            printDocument.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                            printDocument.PrintController = new StandardPrintController();

                            // Manejar la impresión
                            printDocument.PrintPage += (sender, e) =>
                            {
                                RectangleF marginBounds = e.MarginBounds;
                                e.Graphics.DrawImage(labelImage, marginBounds);
                            };
                            printDocument.EndPrint += PrintDocument_EndPrint;

                            try
                            {
                                printDocument.Print();
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show(
                                    "Error al intentar imprimir la etiqueta: " + ex.Message,
                                    "Error de impresión",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Error
                                );
                            }
                        }
                    }
                }

        /// <summary>
        /// Prints a customer release or master label and reports the outcome in a
        /// PrintOperationResult instead of throwing. Stage moves INICIO → GENERAR → MONOCROMO →
        /// PRINT → COMPLETADO, and an exception records its message and logs an event named after
        /// the stage it happened in. master == 1 selects the master layout; any other value selects
        /// the release layout.
        /// </summary>
        public static PrintOperationResult PrintLabelCutomerRealese(
        string printerName,
        string workOrder,
        string description,
        string partNumber,
        string date,
        string operatorName,
        string lotNumber,
        string snp,
        string quantity,
        string ran,
        string po,
        string poLine,
        string serialNumber,
        string qrCode,
        string shippingDate,
        string cardcode = "",
        int master = 0,
        int snppallet = 0)
        {
            // Stage is updated before each step, so after a failure it names the step that threw.
            var result = new PrintOperationResult { Stage = "INICIO" };
            try
            {
                // A missing printer returns with Stage CHECK_PRINTER and the error's LogId.
                // Success is left false and nothing is generated.
                if (!CheckPrinter(printerName))
                {
                    result.Stage = "CHECK_PRINTER";
                    result.Error = "La impresora no está disponible.";
                    // snp goes into the log through ParseNullableInt, so non-numeric SNP text is
                    // logged as null rather than failing the call.
                    result.LogId = Services.SystemEventLogService.Error("IMPRESION", nameof(LabelPrinter), "CHECK_PRINTER_RELEASE", result.Error, null, workOrder, partNumber, ParseNullableInt(snp), serialNumber, printerName);
                    return result;
                }

                result.Stage = "GENERAR";
                Services.SystemEventLogService.Info("IMPRESION", nameof(LabelPrinter), "ANTES_GENERAR_RELEASE", "Iniciando generación de etiqueta Jaldavan", workOrder, partNumber, ParseNullableInt(snp), serialNumber, printerName);
                // Generar la imagen de la etiqueta
                Bitmap rawLabelImage = master == 1
                ? GenerateLabelCustomerMASTER(workOrder, description, partNumber, date, operatorName, lotNumber, snp, quantity, ran, po, poLine, serialNumber, qrCode, shippingDate, cardcode, snppallet)
                : GenerateLabelCustomerRealese(workOrder, description, partNumber, date, operatorName, lotNumber, snp, quantity, ran, po, poLine, serialNumber, qrCode, shippingDate, cardcode);
                Services.SystemEventLogService.Info("IMPRESION", nameof(LabelPrinter), "DESPUES_GENERAR_RELEASE", "Etiqueta Jaldavan generada", workOrder, partNumber, ParseNullableInt(snp), serialNumber, printerName);

                result.Stage = "MONOCROMO";
                Services.SystemEventLogService.Info("IMPRESION", nameof(LabelPrinter), "ANTES_MONOCROMO_RELEASE", "Iniciando conversión monocromática", workOrder, partNumber, ParseNullableInt(snp), serialNumber, printerName);
                // ConvertToMonochrome disposes rawLabelImage, so only the monochrome copy is used
                // from here on.
                using (Bitmap labelImage = ConvertToMonochrome(rawLabelImage))
                {
                Services.SystemEventLogService.Info("IMPRESION", nameof(LabelPrinter), "DESPUES_MONOCROMO_RELEASE", "Conversión monocromática terminada", workOrder, partNumber, ParseNullableInt(snp), serialNumber, printerName);
                using (PrintDocument printDocument = new PrintDocument())
                {    
                    printDocument.PrinterSettings.PrinterName = printerName;
                    // 400×600 hundredths of an inch is 4×6 in. With Landscape set, MarginBounds is
                    // 600 wide by 400 tall, so the square 1600 px image is drawn 1.5 times wider
                    // than it is tall.
                    printDocument.DefaultPageSettings.PaperSize = new PaperSize("Custom Label Size", 400, 600); // 4x6 pulgadas
                    printDocument.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                    printDocument.DefaultPageSettings.Landscape = true;
                    printDocument.PrintController = new StandardPrintController();
                    printDocument.PrintPage += (sender, e) =>
                    {
                           Services.SystemEventLogService.Info("IMPRESION", nameof(LabelPrinter), "PRINTPAGE_RELEASE", "Renderizando página Jaldavan", workOrder, partNumber, ParseNullableInt(snp), serialNumber, printerName);
                        RectangleF marginBounds = e.MarginBounds;
                        // Draws into the margin bounds with no aspect correction, so the stretch
                        // applies to every element, including the barcodes.
                        e.Graphics.DrawImage(labelImage, marginBounds);
                    };
                           printDocument.EndPrint += (sender, e) => Services.SystemEventLogService.Info("IMPRESION", nameof(LabelPrinter), "ENDPRINT_RELEASE", e.Cancel ? "Impresión Jaldavan cancelada" : "Fin de impresión Jaldavan", workOrder, partNumber, ParseNullableInt(snp), serialNumber, printerName);
                           result.Stage = "PRINT";
                        Services.SystemEventLogService.Info("IMPRESION", nameof(LabelPrinter), "ANTES_PRINT_RELEASE", "Enviando etiqueta Jaldavan al spooler", workOrder, partNumber, ParseNullableInt(snp), serialNumber, printerName);
                        // Print() runs the page and end events before returning, so the
                        // DESPUES_PRINT_RELEASE log entry comes after both.
                        printDocument.Print();
                        Services.SystemEventLogService.Info("IMPRESION", nameof(LabelPrinter), "DESPUES_PRINT_RELEASE", "Print() de etiqueta Jaldavan retornó", workOrder, partNumber, ParseNullableInt(snp), serialNumber, printerName);
                }
                }
                // Success is set only after Print() returns without an exception. LogId stays 0 on
                // success because the Info calls' return values are not kept.
                result.Success = true;
                result.Stage = "COMPLETADO";
                return result;
            }
            catch (Exception error)
            {
                // Returns the failed result instead of rethrowing, so callers must check Success;
                // LogId identifies the logged error entry.
                result.Error = error.Message;
                result.LogId = Services.SystemEventLogService.Error("IMPRESION", nameof(LabelPrinter), "ERROR_PRINT_RELEASE_" + result.Stage, "Falló la impresión Jaldavan en etapa " + result.Stage, error, workOrder, partNumber, ParseNullableInt(snp), serialNumber, printerName);
                return result;
            }
        }

        /// <summary>
        /// Carries the outcome of PrintLabelCutomerRealese: whether it succeeded, the last stage
        /// reached, the error message, and the event-log id on failure.
        /// </summary>
        public sealed class PrintOperationResult
        {
            public bool Success { get; set; }
            /// <summary>
            /// Holds one of INICIO, CHECK_PRINTER, GENERAR, MONOCROMO, PRINT or COMPLETADO.
            /// </summary>
            public string Stage { get; set; }
            public string Error { get; set; }
            /// <summary>
            /// Set on the failure paths from the event log's Error call; 0 after a successful
            /// print.
            /// </summary>
            public long LogId { get; set; }
        }

        /// <summary>
        /// Turns "12" into 12 and null, empty or non-integer text such as "1.5" into null, so
        /// logging never fails on a bad quantity string.
        /// </summary>
        private static int? ParseNullableInt(string value)
        {
            int parsed;
            return int.TryParse(value, out parsed) ? parsed : (int?)null;
        }

        /// <summary>
        /// Returns a new 24-bit bitmap in which every pixel is pure black or pure white, and always
        /// disposes the source, even when conversion fails. Callers must not touch the source
        /// afterwards. A null source throws before the try block, so nothing is disposed in that
        /// case.
        /// </summary>
        private static Bitmap ConvertToMonochrome(Bitmap source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));

            try
            {
                // Drawing onto a white 24-bit canvas flattens transparency: transparent areas of
                // the source become white instead of black.
                Bitmap monochrome = new Bitmap(source.Width, source.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                using (Graphics graphics = Graphics.FromImage(monochrome))
                {
                    graphics.Clear(Color.White);
                    graphics.DrawImageUnscaled(source, 0, 0);
                }

                // GetPixel/SetPixel visits every pixel, 2,560,000 of them for a 1600×1600 label,
                // which makes this the slowest step of printing.
                for (int y = 0; y < monochrome.Height; y++)
                {
                    for (int x = 0; x < monochrome.Width; x++)
                    {
                        Color pixel = monochrome.GetPixel(x, y);
                        // Integer luma with weights 299/587/114 per thousand. Pure red (255,0,0)
                        // gives 76 and mid grey (128,128,128) gives 128, both under the threshold
                        // and so black; light grey (200,200,200) gives 200 and turns white.
                        int gray = ((pixel.R * 299) + (pixel.G * 587) + (pixel.B * 114)) / 1000;
                        // The 192 threshold makes anti-aliased edges darker than about 75 %
                        // brightness solid black and drops lighter ones to white.
                        monochrome.SetPixel(x, y, gray < 192 ? Color.Black : Color.White);
                    }
                }

                return monochrome;
            }
            finally
            {
                source.Dispose();
            }
        }


        /// <summary>
        /// No width or height is set, so ZXing renders CODE 128 at its minimum size for the data.
        /// Callers stretch it into their rectangles with nearest-neighbour scaling, and empty data
        /// raises an exception from ZXing.
        /// </summary>
        private static Bitmap GenerateCode128(string data)
        {
            var writer = new BarcodeWriter
            {
                Format = BarcodeFormat.CODE_128,
                Options = new ZXing.Common.EncodingOptions
                {
                    Margin = 0,
                    PureBarcode = true
                }
            };
            return writer.Write(data);
        }


        /// <summary>
        /// Master label layout: addresses at the top, a large part number and a fixed supplier
        /// value, then total quantity, pack count and quantity per pack in the right column, and a
        /// PDF417 of qrCode lower left. TOTAL QTY shows snppallet, not the quantity parameter.
        /// </summary>
        public static Bitmap GenerateLabelCustomerMASTER(string workOrder, string description, string partNumber, string date, string operatorName, string lotNumber, string snp, string quantity, string ran, string po, string poLine, string serialNumber, string qrCode, string shippingDate, string cardcode = "", int snppallet = 0)
        {
            Bitmap image = new Bitmap(1600, 1600);
                using (Graphics g = Graphics.FromImage(image))
                {
                    g.Clear(Color.White);
                    // Fuentes
                    Font smallFont = new Font("Arial", 18, FontStyle.Bold);
                    Font smallFont5 = new Font("Arial", 20, FontStyle.Bold);
                    Font medFont1 = new Font("Arial", 25, FontStyle.Bold);
                    Font smallFont1 = new Font("Arial", 30, FontStyle.Bold);
                    Font smallFont4 = new Font("Arial", 35, FontStyle.Bold);
                    Font medFont = new Font("Arial", 50, FontStyle.Bold);
                    Font largeFont = new Font("Arial", 60, FontStyle.Bold);
                    Font largeFont1 = new Font("Arial", 70, FontStyle.Bold);
                    Font largeFont2 = new Font("Arial", 75, FontStyle.Bold);
                    Font largeFont3 = new Font("Arial", 110, FontStyle.Bold);
                    Font largeFont4 = new Font("Arial", 120, FontStyle.Bold);
                    Font largeFont5 = new Font("Arial", 140, FontStyle.Bold);
                    Font largeFontReal37 = new Font("Arial", 37, FontStyle.Regular);
                    Font medFontReal30 = new Font("Arial", 30, FontStyle.Regular);
                    Brush black = new SolidBrush(Color.Black);
                    Pen linePen = new Pen(Color.Black, 5);

                // Ajuste de calidad al imprimir en negro
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;

                DateTime now = DateTime.Now;
                string currentDate = now.Date.ToString("yyyy-MM-dd");
                string currentHour = now.TimeOfDay.ToString(@"hh\:mm\:ss");

                // PART NO, QUANTITY, SUPPLIER Y SERIAL

                g.DrawString("PART NUMBER (P)", medFontReal30, black, new PointF(5, 460));

                //-------------MASTER LABEL---------

                    g.DrawString("MASTER", largeFont2, black, new PointF(1135, 15));
                    g.DrawString("LABEL", largeFont2, black, new PointF(1200, 220));

                Console.WriteLine("CLIENTE AL Q VA: " + cardcode );

                g.DrawString(partNumber, largeFont4, black, new PointF(10, 610));
                g.DrawString("GROSS WEIGHT KG:", medFont1, black, new PointF(820, 950));
                g.DrawString("TOTAL QTY (Q):", medFont1, black, new PointF(820, 1050));
                g.DrawString(snppallet.ToString(), medFontReal30, black, new PointF(1200, 1050));
                g.DrawString("# PACKS:", medFont1, black, new PointF(820, 1200));
                // Non-numeric or blank SNP leaves snpSafe at 0.
                int snpSafe = 0; int.TryParse((snp ?? "").Trim(), out snpSafe);
                // Packs is integer division: snppallet 480 with SNP 50 gives 9, dropping the
                // remainder. SNP 0 or unparsable gives 0 instead of dividing by zero.
                int packs = snpSafe > 0 ? (snppallet / snpSafe) : 0;
                g.DrawString(packs.ToString(), medFontReal30, black, new PointF(1200, 1200));
                g.DrawString("QTY/PACK:", medFont1, black, new PointF(820, 1360));
                g.DrawString(snp, medFontReal30, black, new PointF(1200, 1360));

                    // Fecha y hora de impresión (MM/DD/YYYY, 2:27 PM)
                    DateTime rightNow = DateTime.Now;
                string printDate = rightNow.ToString("MM/dd/yyyy");
                    string printTime = rightNow.ToString("h:mm tt");

                    float xCol        = 320f;
                    float yFechaHora  = 580f;

                    // Single-bit grid-fit makes the text drawn after this line fully on or off
                    // pixels, so the later 192 threshold doesn't thin or thicken glyphs.
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
                    var fmt = System.Drawing.StringFormat.GenericTypographic;   // no ajusta kerning
                    fmt.FormatFlags |= System.Drawing.StringFormatFlags.MeasureTrailingSpaces;

                g.DrawString("SUPPLIER (V)", medFontReal30, black, new PointF(820, 420));
                    g.DrawString("586881", largeFont5, black, new PointF(830, 490));

                    g.DrawString("SERIAL # (1S)", medFontReal30, black, new PointF(30, 820));
                    // The serial is drawn at 110 pt from x = 4; a long serial can run under the
                    // column rule at x = 800.
                    g.DrawString(serialNumber, largeFont3, black, new PointF(4, 950));

                // LUGAR DE EMBARQUE Y DE RECIBO DEL MATERIAL

                    g.DrawString("FROM:", medFontReal30, black, new PointF(10, 10));
                g.DrawString("Calle Ficticia 100", medFont1, black, new PointF(10, 150));
                g.DrawString("Zona Fabril Demo", medFont1, black, new PointF(10, 190));
                g.DrawString("Ciudad Ficticia CP 00000", medFont1, black, new PointF(10, 240));

                g.DrawString("TO:", medFontReal30, black, new PointF(540, 10));
                g.DrawString("Carretera Ficticia 2.0", medFont1, black, new PointF(550, 150));
                g.DrawString("Barrio Demo", medFont1, black, new PointF(550, 190));
                g.DrawString("Villa Ficticia, Estado Demo.   CP 00001", medFont1, black, new PointF(550, 240));

                g.DrawString("PLANT: Q8", smallFont4, black, new PointF(550, 300));

                    // Código PDF417
                    Bitmap barcodePDF417 = GenerateBarcodePDF417(qrCode);
                    Rectangle pdfRect = new Rectangle(200, 1150, 450, 380);
                    g.DrawImage(barcodePDF417, pdfRect);

                    // Líneas generales
                    g.DrawLine(linePen, new Point(0, 410), new Point(1600, 410));
                    g.DrawLine(linePen, new Point(0, 800), new Point(1600, 800));
                    g.DrawLine(linePen, new Point(0, 1130), new Point(800, 1130));
                    g.DrawLine(linePen, new Point(530, 0), new Point(530, 410));
                    g.DrawLine(linePen, new Point(1150, 0), new Point(1150, 410));
                    g.DrawLine(linePen, new Point(800, 410), new Point(800, 1600));
            }
            return image;
        }

        /// <summary>
        /// Chooses between three customer-release layouts. A mode of VENTILAS or FRONTIER wins
        /// first, then the specific PRILAVEL cardcode, and any other combination gets the default
        /// CODE 128 layout. Every font, brush, pen and intermediate barcode goes through
        /// TrackDisposable and is released in the finally block, while the returned image is not
        /// tracked and belongs to the caller.
        /// </summary>
        public static Bitmap GenerateLabelCustomerRealese(
               string workOrder,
               string description,
               string partNumber,
               string date,
               string operatorName,
               string lotNumber,
               string snp,
               string quantity,
               string ran,
               string po,
               string poLine,
               string serialNumber,
               string qrCode,
               string shippingDate,
                string cardcode = "")
        {
            var disposableResources = new List<IDisposable>();
            try
            {

            // The image is created outside all three branches, so whichever branch runs draws on
            // the same canvas, which is then returned.
            Bitmap image = new Bitmap(1600, 1600);

                 // The mode is checked before cardcode, so in these two modes the cardcode value
                 // never changes the layout.
                 if (Program.modo == "VENTILAS" || Program.modo == "FRONTIER")
                {
                    using (Graphics g = Graphics.FromImage(image))
                    {
                        g.Clear(Color.White);

                        // Fuentes
                        var smallFont = TrackDisposable(disposableResources, new Font("Arial", 18, FontStyle.Bold));
                        var smallFont5 = TrackDisposable(disposableResources, new Font("Arial", 20, FontStyle.Bold));
                        var medFont1 = TrackDisposable(disposableResources, new Font("Arial", 25, FontStyle.Bold));
                        var smallFont4 = TrackDisposable(disposableResources, new Font("Arial", 35, FontStyle.Bold));
                        var medFont = TrackDisposable(disposableResources, new Font("Arial", 50, FontStyle.Bold));
                        var largeFont = TrackDisposable(disposableResources, new Font("Arial", 60, FontStyle.Bold));
                        var largeFont1 = TrackDisposable(disposableResources, new Font("Arial", 70, FontStyle.Bold));
                        var largeFontReal50 = TrackDisposable(disposableResources, new Font("Arial", 50, FontStyle.Regular));
                        var medFontReal28 = TrackDisposable(disposableResources, new Font("Arial", 28, FontStyle.Regular));
                        var black = TrackDisposable(disposableResources, new SolidBrush(Color.Black));
                        var linePen = TrackDisposable(disposableResources, new Pen(Color.Black, 5));

                        DateTime now = DateTime.Now;
                        string currentDate = now.Date.ToString("yyyy-MM-dd");
                        string currentHour = now.TimeOfDay.ToString(@"hh\:mm\:ss");

                        g.DrawString("PART NO:", medFont1, black, new PointF(50, 80));
                        g.DrawString("(P)", medFont1, black, new PointF(50, 110));

                        Console.WriteLine("CLIENTE AL Q VA: " + cardcode);

                        g.DrawString(partNumber, largeFont1, black, new PointF(250, 50));

                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                        g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;

                        // Each barcode starts with the same letter shown in parentheses beside its
                        // heading (P, Q, V, S). The minimum-size CODE 128 is stretched to 1000×200
                        // here.
                        var barcodePartNumber = TrackDisposable(disposableResources, GenerateCode128("P" + partNumber));
                        Rectangle destRectPart = new Rectangle(150, 160, 1000, 200);
                        g.DrawImage(barcodePartNumber, destRectPart);

                        g.DrawString("QUANTITY:", medFont1, black, new PointF(50, 420));
                        g.DrawString("(Q)", medFont1, black, new PointF(50, 450));
                        g.DrawString(quantity, largeFont1, black, new PointF(250, 450));

                        var barcodequantity = TrackDisposable(disposableResources, GenerateCode128("Q" + quantity));
                        Rectangle destRectquantity = new Rectangle(150, 550, 500, 200);
                        g.DrawImage(barcodequantity, destRectquantity);

                        g.DrawString("SUPPLIER:", medFont1, black, new PointF(50, 820));
                        g.DrawString("(V)", medFont1, black, new PointF(50, 850));
                        // Supplier text and the barcode's "V" payload use the same literal;
                        // changing one without the other makes them disagree.
                        g.DrawString("1433500", largeFont1, black, new PointF(180, 850));

                        var barcodesupplier = TrackDisposable(disposableResources, GenerateCode128("V1433500"));
                        Rectangle destRectsupplier = new Rectangle(100, 950, 800, 200);
                        g.DrawImage(barcodesupplier, destRectsupplier);

                        g.DrawString("SERIAL:", medFont1, black, new PointF(50, 1220));
                        g.DrawString("(S)", medFont1, black, new PointF(50, 1250));
                        g.DrawString("S" + serialNumber, largeFont1, black, new PointF(250, 1250));

                        var barcodeserialNumber = TrackDisposable(disposableResources, GenerateCode128("S" + serialNumber));
                        Rectangle destRectserialNumber = new Rectangle(150, 1350, 900, 200);
                        g.DrawImage(barcodeserialNumber, destRectserialNumber);

                        g.DrawString("ZENLANIX México Co.Ltd.,S. de R.L de C.V", medFont1, black, new PointF(100, 1540));

                        // Acá comienza la parte de la derecha 
                        g.DrawString("DESC:", medFont1, black, new PointF(750, 450));
                        g.DrawString(description, medFont1, black, new PointF(860, 460));

                        g.DrawString("RAN", medFont1, black, new PointF(750, 580));
                        g.DrawString("(A)", medFont1, black, new PointF(750, 630));
                        // In this layout the cell headed RAN prints and encodes po + "-" + poLine;
                        // the ran parameter is not used in this branch.
                        g.DrawString(po + "-" + poLine, smallFont4, black, new PointF(920, 560));

                        var barcoderan = TrackDisposable(disposableResources, GenerateCode128(po + "-" + poLine));
                        Rectangle destRectran = new Rectangle(860, 630, 600, 160);
                        g.DrawImage(barcoderan, destRectran);

                        g.DrawString("JALDAVAN NORTH AMERICA, INC", medFontReal28, black, new PointF(1000, 850));
                        g.DrawString("PLANT             AGS", medFontReal28, black, new PointF(1040, 1000));
                        g.DrawString("MFG DATE", medFontReal28, black, new PointF(1020, 1150));

                        string shippingDateRaw = shippingDate;
                        DateTime shippingDateParsed;
                        // Parses the shipping date with the current culture, then the invariant
                        // culture, then six exact formats. A string the general parsers reject,
                        // such as a bare yyyyMMdd value, is caught by the exact list.
                        if (!DateTime.TryParse(shippingDateRaw, CultureInfo.CurrentCulture, DateTimeStyles.None, out shippingDateParsed)
                          && !DateTime.TryParse(shippingDateRaw, CultureInfo.InvariantCulture, DateTimeStyles.None, out shippingDateParsed))
                        {
                            string[] formatoFechas = { "yyyyMMdd", "yyyy-MM-dd", "dd/MM/yyyy", "MM/dd/yyyy", "dd-MM-yyyy", "yyyy/MM/dd" };
                            DateTime.TryParseExact(shippingDateRaw, formatoFechas, CultureInfo.InvariantCulture, DateTimeStyles.None, out shippingDateParsed);
                        }
                        // A failed parse leaves shippingDateParsed at DateTime.MinValue, so the
                        // raw text is printed instead. Quoted slashes keep "/" literal whatever
                        // the culture's date separator.
                        string shippingDateFormatted = (shippingDateParsed != DateTime.MinValue)
                            ? shippingDateParsed.ToString("dd'/'MM'/'yy")
                            : shippingDateRaw;
                        g.DrawString(shippingDateFormatted, medFontReal28, black, new PointF(1260, 1150));

                        // QR at ZXing's minimum size, stretched into a 320×330 box in the
                        // top-right corner.
                        var barcode = TrackDisposable(disposableResources, GenerateBarcodeQR(qrCode));
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                        g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;

                        Rectangle qrRect = new Rectangle(1240, 50, 320, 330);
                        g.DrawImage(barcode, qrRect);

                        // Líneas
                        g.DrawLine(linePen, new Point(0, 400), new Point(1600, 400));
                        g.DrawLine(linePen, new Point(0, 800), new Point(1600, 800));
                        g.DrawLine(linePen, new Point(0, 1200), new Point(1600, 1200));
                        g.DrawLine(linePen, new Point(750, 550), new Point(1600, 550));
                        g.DrawLine(linePen, new Point(750, 400), new Point(750, 800));
                        g.DrawLine(linePen, new Point(1000, 800), new Point(1000, 1200));
                    }
                }
                else if (cardcode == "PRILAVEL")
                {
                    using (Graphics g = Graphics.FromImage(image))
                    {
                        g.Clear(Color.White);

                        // Fuentes
                        Font smallFont = TrackDisposable(disposableResources, new Font("Arial", 18, FontStyle.Bold));
                        Font smallFont5 = TrackDisposable(disposableResources, new Font("Arial", 20, FontStyle.Bold));
                        Font medFont1 = TrackDisposable(disposableResources, new Font("Arial", 25, FontStyle.Bold));
                        Font smallFont1 = TrackDisposable(disposableResources, new Font("Arial", 30, FontStyle.Bold));
                        Font smallFont4 = TrackDisposable(disposableResources, new Font("Arial", 35, FontStyle.Bold));
                        Font medFont = TrackDisposable(disposableResources, new Font("Arial", 50, FontStyle.Bold));
                        Font largeFont = TrackDisposable(disposableResources, new Font("Arial", 60, FontStyle.Bold));
                        Font largeFont1 = TrackDisposable(disposableResources, new Font("Arial", 70, FontStyle.Bold));
                        Font largeFontReal37 = TrackDisposable(disposableResources, new Font("Arial", 37, FontStyle.Regular));
                        Font medFontReal30 = TrackDisposable(disposableResources, new Font("Arial", 30, FontStyle.Regular));
                        Brush black = TrackDisposable(disposableResources, new SolidBrush(Color.Black));
                        Pen linePen = TrackDisposable(disposableResources, new Pen(Color.Black, 5));

                        // Ajuste de calidad al imprimir en negro
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                        g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;

                        DateTime now = DateTime.Now;
                        string currentDate = now.Date.ToString("yyyy-MM-dd");
                        string currentHour = now.TimeOfDay.ToString(@"hh\:mm\:ss");

                        // PART NO, QUANTITY, SUPPLIER Y SERIAL

                        g.DrawString("PART NUMBER (P)", medFont, black, new PointF(50, 80));

                        Console.WriteLine("CLIENTE AL Q VA: " + cardcode);

                        g.DrawString(partNumber, medFont, black, new PointF(100, 170));

                        // Cambio en el Código Barras de número de parte

                        var barcodePartNumber = TrackDisposable(disposableResources, GenerateCode128("P" + partNumber));
                        // The part barcode is stretched into 450×200 so it stays left of the
                        // centre rule at x = 800.
                        Rectangle destRectPart = new Rectangle(100, 240, 450, 200);
                        g.DrawImage(barcodePartNumber, destRectPart);

                        g.DrawString("QUANTITY(Q)", smallFont1, black, new PointF(5, 500));
                        g.DrawString(quantity, largeFont1, black, new PointF(80, 610));

                        g.DrawString("FIFO DATE", smallFont1, black, new PointF(325, 500));

                        // Fecha y hora de impresión (MM/DD/YYYY, 2:27 PM)
                        DateTime rightNow = DateTime.Now;
                        string printDate = rightNow.ToString("MM/dd/yyyy");
                        string printTime = rightNow.ToString("h:mm tt");

                        float xCol = 320f;
                        float yFechaHora = 580f;

                        // Switches text to single-bit rendering for everything drawn after this
                        // point; text drawn earlier in this branch keeps the previous hint.
                        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
                        var fmt = TrackDisposable(disposableResources, System.Drawing.StringFormat.GenericTypographic);
                        fmt.FormatFlags |= System.Drawing.StringFormatFlags.MeasureTrailingSpaces;

                        // The date is drawn with GenericTypographic at (320,580) and the time 100
                        // px lower in the 37 pt font, in the cell between the rules at x = 320 and
                        // 550.
                        g.DrawString(printDate, medFontReal30, black, new PointF(xCol, yFechaHora), fmt);  // dd/MM/yyyy sin ligaduras
                        g.DrawString(printTime, largeFontReal37, black, new PointF(xCol, yFechaHora + 100));

                        g.DrawString("PO NUMBER", medFont1, black, new PointF(570, 500));

                        g.DrawString("000000341508", medFont1, black, new PointF(565, 610));

                        g.DrawString("SUPPLIER (V)", medFont1, black, new PointF(50, 900));
                        g.DrawString("586881", largeFont1, black, new PointF(150, 1000));

                        g.DrawString("SERIAL NUMBER (1S):", medFont1, black, new PointF(50, 1220));
                        g.DrawString(serialNumber, largeFont, black, new PointF(200, 1450));


                        g.DrawString("LOT NUMBER:", medFont1, black, new PointF(840, 650));
                        // shippingDate is printed as is under LOT NUMBER. The barcode below
                        // encodes "P" + part, the same content as the part barcode.
                        g.DrawString(shippingDate, medFont, black, new PointF(900, 770));
                        var barcodeserialNumber = TrackDisposable(disposableResources, GenerateCode128("P" + partNumber));
                        Rectangle destRectserialNumber = new Rectangle(840, 840, 600, 160);
                        g.DrawImage(barcodeserialNumber, destRectserialNumber);

                        // LUGAR DE EMBARQUE Y DE RECIBO DEL MATERIAL

                        g.DrawString("FROM:", smallFont4, black, new PointF(815, 1030));
                        g.DrawString("Calle Ficticia 100", medFont1, black, new PointF(970, 1040));
                        g.DrawString("Zona Fabril Demo", medFont1, black, new PointF(970, 1100));
                        g.DrawString("Ciudad Ficticia CP 00000", medFont1, black, new PointF(970, 1150));

                        g.DrawString("TO:", smallFont4, black, new PointF(815, 1230));
                        g.DrawString("Carretera Ficticia 2.0", medFont1, black, new PointF(900, 1240));
                        g.DrawString("Barrio Demo", medFont1, black, new PointF(900, 1300));
                        g.DrawString("Villa Ficticia, Estado Demo.   CP 00001", medFont1, black, new PointF(900, 1360));

                        g.DrawString("PLANT: Q8", smallFont4, black, new PointF(815, 1490));

                        // Código PDF417
                        Bitmap barcodePDF417 = TrackDisposable(disposableResources, GenerateBarcodePDF417(qrCode));
                        Rectangle pdfRect = new Rectangle(1000, 100, 500, 500);
                        g.DrawImage(barcodePDF417, pdfRect);

                        // Líneas generales
                        g.DrawLine(linePen, new Point(0, 485), new Point(800, 485));
                        g.DrawLine(linePen, new Point(0, 880), new Point(800, 880));
                        g.DrawLine(linePen, new Point(0, 1220), new Point(1600, 1220));
                        g.DrawLine(linePen, new Point(800, 640), new Point(1600, 640));
                        g.DrawLine(linePen, new Point(800, 1020), new Point(1600, 1020));
                        g.DrawLine(linePen, new Point(320, 480), new Point(320, 880));
                        g.DrawLine(linePen, new Point(550, 480), new Point(550, 880));
                        // The full-height rule at x = 800 splits the label into two columns; the
                        // other rules box the cells on each side.
                        g.DrawLine(linePen, new Point(800, 0), new Point(800, 1600));
                    }
                }
                else
                {
                    //USAMOS CODE128
                    using (Graphics g = Graphics.FromImage(image))
                    {
                        g.Clear(Color.White);

                        // Fuentes
                        Font smallFont = TrackDisposable(disposableResources, new Font("Arial", 18, FontStyle.Bold));
                        Font smallFont5 = TrackDisposable(disposableResources, new Font("Arial", 20, FontStyle.Bold));
                        Font medFont1 = TrackDisposable(disposableResources, new Font("Arial", 25, FontStyle.Bold));
                        Font smallFont4 = TrackDisposable(disposableResources, new Font("Arial", 35, FontStyle.Bold));
                        Font medFont = TrackDisposable(disposableResources, new Font("Arial", 50, FontStyle.Bold));
                        Font largeFont = TrackDisposable(disposableResources, new Font("Arial", 60, FontStyle.Bold));
                        Font largeFont1 = TrackDisposable(disposableResources, new Font("Arial", 70, FontStyle.Bold));
                        Brush black = TrackDisposable(disposableResources, new SolidBrush(Color.Black));
                        Pen linePen = TrackDisposable(disposableResources, new Pen(Color.Black, 5));

                        // Ajuste de calidad al imprimir en negro
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                        g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;

                        DateTime now = DateTime.Now;
                        string currentDate = now.Date.ToString("yyyy-MM-dd");
                        string currentHour = now.TimeOfDay.ToString(@"hh\:mm\:ss");

                        // PART NO, QUANTITY, SUPPLIER Y SERIAL

                        g.DrawString("PART NO:", medFont1, black, new PointF(50, 80));
                        g.DrawString("(P)", medFont1, black, new PointF(50, 110));

                        //CADENA DEL CLIENTE 
                        Console.WriteLine("CLIENTE AL Q VA: " + cardcode);

                        // Only this cardcode adds the bracketed tag beside the part number; every
                        // other cardcode draws nothing there.
                        if (cardcode == "C026")
                        {
                            g.DrawString("[BRASIL]", medFont1, black, new PointF(950, 80));
                        }

                        g.DrawString(partNumber, largeFont1, black, new PointF(250, 50));

                        // Cambio en el Código Barras de número de parte

                        var barcodePartNumber = TrackDisposable(disposableResources, GenerateCode128("P" + partNumber));

                        // Part barcode at 800×200 here, narrower than the 1000 px used in the
                        // first branch.
                        Rectangle destRectPart = new Rectangle(150, 160, 800, 200);
                        g.DrawImage(barcodePartNumber, destRectPart);

                        g.DrawString("QUANTITY:", medFont1, black, new PointF(50, 420));
                        g.DrawString("(Q)", medFont1, black, new PointF(50, 450));
                        g.DrawString(quantity, largeFont1, black, new PointF(250, 450));
                        var barcodequantity = TrackDisposable(disposableResources, GenerateCode128("Q" + quantity));
                        Rectangle destRectquantity = new Rectangle(150, 550, 500, 200);
                        g.DrawImage(barcodequantity, destRectquantity);

                        // SUPPLIER
                        g.DrawString("SUPPLIER:", medFont1, black, new PointF(50, 820));
                        g.DrawString("(V)", medFont1, black, new PointF(50, 850));
                        // The supplier literal appears both as text and, prefixed with "V", in the
                        // barcode; they must be kept in step.
                        g.DrawString("40131", largeFont1, black, new PointF(250, 850));
                        var barcodesupplier = TrackDisposable(disposableResources, GenerateCode128("V40131"));
                        Rectangle destRectsupplier = new Rectangle(100, 950, 500, 200);
                        g.DrawImage(barcodesupplier, destRectsupplier);

                        g.DrawString("SERIAL:", medFont1, black, new PointF(50, 1220));
                        g.DrawString("(S)", medFont1, black, new PointF(50, 1250));
                        // The serial text uses the 35 pt font here, smaller than the 70 pt used in
                        // the first branch, while its barcode keeps the same 900×200 box.
                        g.DrawString("S" + serialNumber, smallFont4, black, new PointF(250, 1250));
                        var barcodeserialNumber = TrackDisposable(disposableResources, GenerateCode128("S" + serialNumber));
                        Rectangle destRectserialNumber = new Rectangle(150, 1350, 900, 200);
                        g.DrawImage(barcodeserialNumber, destRectserialNumber);

                        g.DrawString("INDIVIDUAL", largeFont, black, new PointF(1100, 100));
                        g.DrawString("LABEL", largeFont, black, new PointF(1220, 200));
                        // Descripcion del componente
                        g.DrawString("DESC", medFont1, black, new PointF(900, 450));
                        g.DrawString(description, medFont1, black, new PointF(1000, 460));

                        //CODIGO RAN A
                        g.DrawString("RAN", medFont1, black, new PointF(920, 580));
                        g.DrawString("(A)", medFont1, black, new PointF(920, 630));

                        // CODIGO DEL RELEASE NUMBER RAN
                        g.DrawString("A00" + ran, smallFont4, black, new PointF(1050, 560));
                        var barcoderan = TrackDisposable(disposableResources, GenerateCode128("A00" + ran));
                        Rectangle destRectran = new Rectangle(1040, 630, 400, 160);
                        g.DrawImage(barcoderan, destRectran);

                        g.DrawString("PLAN", smallFont5, black, new PointF(830, 900));
                        g.DrawString("DELIVERY", smallFont5, black, new PointF(830, 950));
                        g.DrawString("DATE", smallFont5, black, new PointF(830, 1000));

                        g.DrawString("KM", smallFont5, black, new PointF(990, 900));
                        // shippingDate is printed raw here, without the parsing and reformatting
                        // done in the first branch.
                        g.DrawString(shippingDate, smallFont5, black, new PointF(990, 950));

                        var barcode = TrackDisposable(disposableResources, GenerateBarcodeQR(qrCode));

                        // Usar `NearestNeighbor` para evitar transparencias y mejorar la nitidez
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                        g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;

                        // Definir un área específica para el QR
                        Rectangle qrRect = new Rectangle(1200, 1000, 360, 500);
                        // The QR is stretched into a 360×500 box below the rule at y = 1000.
                        g.DrawImage(barcode, qrRect);

                        // Líneas generales
                        g.DrawLine(linePen, new Point(0, 400), new Point(1600, 400));

                        g.DrawLine(linePen, new Point(0, 800), new Point(1600, 800));
                        g.DrawLine(linePen, new Point(0, 1200), new Point(1150, 1200));
                        g.DrawLine(linePen, new Point(900, 550), new Point(1600, 550));
                        g.DrawLine(linePen, new Point(900, 400), new Point(900, 800));
                        g.DrawLine(linePen, new Point(600, 800), new Point(600, 1200));
                        // The vertical rule at x = 1150 from y = 800 down, together with the
                        // shorter y = 1200 rule, sets off the QR column.
                        g.DrawLine(linePen, new Point(1150, 800), new Point(1150, 1600));

                        // Logotipo del cliente desde los recursos
                        System.Drawing.Image logo = Properties.Resources.Jaldavan;
                        // The logo is copied into a new Bitmap and resized to 200×200. The copy is
                        // disposed at the end of the using block; the resized one is tracked and
                        // disposed in finally.
                        using (Bitmap logoCopy = new Bitmap(logo))
                        {
                            // Redimensionar la imagen al área deseada
                            var logoResized = TrackDisposable(disposableResources, new Bitmap(logoCopy, new Size(200, 200)));
                            g.DrawImage(logoResized, new Point(620, 850));
                        }
                    }
                }

            // Returned from inside the try, so the finally block still releases every tracked
            // resource; the image itself was never tracked and stays usable.
            return image;
            }
            finally
            {
                // Disposes in reverse order of creation and swallows any Dispose exception, so one
                // failing resource doesn't stop the rest from being released or hide the return
                // value.
                for (int i = disposableResources.Count - 1; i >= 0; i--)
                {
                    try { disposableResources[i].Dispose(); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Plain QR at ZXing's minimum size with no centre logo, for callers that stretch it into
        /// their own box.
        /// </summary>
        private static Bitmap GenerateBarcodeQR(string data)
        {
            return GenerateBarcodeQR(data, includeCenterLogo: false);
        }

        private static Bitmap GenerateBarcodeQR(string data, bool includeCenterLogo)
        {
            // qrSize 0 asks ZXing for its minimum size rather than a fixed pixel size.
            return GenerateBarcodeQR(data, includeCenterLogo, qrSize: 0);
        }

        /// <summary>
        /// Error-correction level H can recover roughly 30 % of the symbol. That is what lets
        /// DrawCenterQrLogo cover the middle, where the logo box takes about 1/16 of the area plus
        /// its white margin. A positive qrSize fixes the output width and height; 0 gives the
        /// minimum size.
        /// </summary>
        private static Bitmap GenerateBarcodeQR(string data, bool includeCenterLogo, int qrSize)
        {
            var writer = new BarcodeWriter
            {
                Format = BarcodeFormat.QR_CODE,
                Options = new QrCodeEncodingOptions
                {
                    Margin = 0,
                    PureBarcode = true,
                    ErrorCorrection = ZXing.QrCode.Internal.ErrorCorrectionLevel.H,
                    Width = qrSize,
                    Height = qrSize
                }
            };

            Bitmap qr = writer.Write(data);
            // The logo is painted onto the same bitmap that is returned, so callers always receive
            // the finished image.
            if (includeCenterLogo) DrawCenterQrLogo(qr);
            return qr;
        }

        private static void DrawCenterQrLogo(Bitmap qr)
        {
            // Returns without drawing when either the QR or the logo resource is missing, leaving
            // a plain QR.
            if (qr == null || Properties.Resources.LO2 == null) return;

            using (Graphics g = Graphics.FromImage(qr))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;

                // Scans every pixel of the logo on each call to find its visible bounds; the
                // result is used both for the aspect ratio and as the source rectangle.
                Rectangle visibleBounds = GetVisibleImageBounds(Properties.Resources.LO2);
                float ratio = visibleBounds.Width / (float)Math.Max(1, visibleBounds.Height);
                // Keep the center white box similar to the old mark, but scale the
                // QR's own art by cropping invisible PNG padding before drawing it.
                int contentMaxWidth = Math.Max(1, Math.Min(qr.Width, qr.Height) / 4);
                int contentMaxHeight = Math.Max(1, Math.Min(qr.Width, qr.Height) / 4);
                int contentWidth = contentMaxWidth;
                // Width-first sizing: a 2:1 logo in a 430 px QR gets 107×53. A 1:2 logo would need
                // height 214, over the 107 cap, so it is reduced to 53×107.
                int contentHeight = (int)(contentWidth / ratio);
                if (contentHeight > contentMaxHeight)
                {
                    contentHeight = contentMaxHeight;
                    contentWidth = (int)(contentHeight * ratio);
                }

                // The white border is contentWidth / 18, clamped to 2–5 px; 107 / 18 = 5, so a 430
                // px QR gets 5 px.
                int whiteMargin = Math.Max(2, Math.Min(5, contentWidth / 18));
                // For the 107×53 example in a 430 px QR, the white box is (156,183,117,63) and the
                // logo rectangle (161,188,107,53), centred with integer division.
                Rectangle whiteBox = new Rectangle(
                    (qr.Width - contentWidth) / 2 - whiteMargin,
                    (qr.Height - contentHeight) / 2 - whiteMargin,
                    contentWidth + whiteMargin * 2,
                    contentHeight + whiteMargin * 2);
                Rectangle logoRect = new Rectangle(
                    (qr.Width - contentWidth) / 2,
                    (qr.Height - contentHeight) / 2,
                    contentWidth,
                    contentHeight);

                using (Brush whiteBrush = new SolidBrush(Color.White))
                {
                    // Filling white first clears the QR modules behind the logo so none show
                    // through transparent parts of it.
                    g.FillRectangle(whiteBrush, whiteBox);
                }

                g.DrawImage(Properties.Resources.LO2, logoRect, visibleBounds, GraphicsUnit.Pixel);
            }
        }

        /// <summary>
        /// Returns the tight bounding box of pixels that are neither nearly transparent (alpha 10
        /// or less) nor near-white (all channels 245 or more). A null image gives Rectangle.Empty;
        /// an image with no visible pixels gives its full bounds.
        /// </summary>
        private static Rectangle GetVisibleImageBounds(Bitmap image)
        {
            if (image == null) return Rectangle.Empty;

            // Starting left and top at the image size and right and bottom at −1 means any visible
            // pixel moves all four on the first hit.
            int left = image.Width;
            int top = image.Height;
            int right = -1;
            int bottom = -1;

            for (int y = 0; y < image.Height; y++)
            {
                for (int x = 0; x < image.Width; x++)
                {
                    Color pixel = image.GetPixel(x, y);
                    bool visible = pixel.A > 10 &&
                                   !(pixel.R >= 245 && pixel.G >= 245 && pixel.B >= 245);
                    if (!visible) continue;

                    if (x < left) left = x;
                    if (y < top) top = y;
                    if (x > right) right = x;
                    if (y > bottom) bottom = y;
                }
            }

            // The bounds stay inverted only when no pixel was visible, so the full image is used
            // instead of an empty source rectangle.
            if (right < left || bottom < top)
            {
                return new Rectangle(0, 0, image.Width, image.Height);
            }

            // FromLTRB treats right and bottom as exclusive, so + 1 includes the last visible
            // column and row: visible x from 3 to 96 gives width 94.
            return Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
        }

        /// <summary>
        /// PDF417 with no margin and automatic compaction; no size is set, so callers stretch
        /// ZXing's default rendering into their own boxes.
        /// </summary>
        private static Bitmap GenerateBarcodePDF417(string data)
        {
            var writer = new BarcodeWriter
            {
                Format = BarcodeFormat.PDF_417,
                Options = new ZXing.PDF417.PDF417EncodingOptions
                {
                    Margin = 0,
                    PureBarcode = true,
                    Compaction = ZXing.PDF417.Internal.Compaction.AUTO
                }
            };
            return writer.Write(data);
        }
    }
}
