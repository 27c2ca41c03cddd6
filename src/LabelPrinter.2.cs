/*
 * Renders 1600×1600 label bitmaps with System.Drawing and ZXing barcodes and prints them on a
 * named printer. Each print entry point checks the printer with CheckPrinter, builds the image
 * through GenerateLabel or a customer-release generator, and draws it scaled into the page's
 * margin bounds. GenerateLabel settles the serial text first, either from a SERIAL_OVERRIDE:
 * prefix or from a per-work-order row count. It then picks a legacy, PIVAET or grid layout from
 * Program.modo and the two backflush checks. Shared helpers fit text into boxes and build Code
 * 128, QR and PDF417 images; every generator reads DateTime.Now itself.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Windows.Forms;
using BelreVex;
using BelreVex.Classes_Modelo_labels;
using BelreVex.Properties;
using ZXing;
using ZXing.Common;
using ZXing.PDF417;
using ZXing.QrCode;
using ZXing.QrCode.Internal;

/// <summary>
/// Every member is static, so nothing is kept between calls; each label is rebuilt from its
/// arguments, the clock, Program.modo and the Resources images.
/// </summary>
public class LabelPrinter
{
    /// <summary>
    /// Compares printerName case-insensitively with each installed printer and, on the first match,
    /// returns whether a PrinterSettings set to that name is valid. No match gives false. Any
    /// exception while enumerating or validating is written to the console and also gives false, so
    /// callers only ever see a yes or no.
    /// </summary>
    public static bool CheckPrinter(string printerName)
    {
        try
        {
            foreach (string printer in PrinterSettings.InstalledPrinters)
            {
                if (printer.Equals(printerName, StringComparison.OrdinalIgnoreCase))
                {
                    // The caller's spelling is assigned here, not the installed entry's casing;
                    // the comparison above ignored case.
                    PrinterSettings settings = new PrinterSettings { PrinterName = printerName };
                    return settings.IsValid;
                }
            }
            return false;
        }
        catch (Exception e)
        {
            Console.WriteLine("Error verificando la impresora: " + e.Message);
            return false;
        }

    }

    /// <summary>
    /// Returns how many OPTM_SFES_MO rows have OPTM_WO equal to workOrder; GenerateLabel uses it as
    /// the suffix of the derived serial. Every path without a positive count returns 1: a blank
    /// work order, a null or DBNull result, an unparsable or zero count, and three failed attempts.
    /// For example, four matching rows give 4, while no rows give 1, the same value as a single
    /// row.
    /// </summary>
    private static int GetCurrentSerialFromHana(string workOrder)
    {
        
        if (string.IsNullOrWhiteSpace(workOrder))
            return 1;

        // An exception on attempt 1 or 2 is swallowed and the loop opens a fresh connection
        // straight away, with no delay. On attempt 3 the method returns 1 instead of throwing.
        const int maxRetries = 3;

        for (int attempt = 1; attempt <= maxRetries; attempt++)
        {
            try
            {
                using (var conn = HanaConnectionManager.OpenConnection())
                using (var cmd = new System.Data.Odbc.OdbcCommand(
                    @"SELECT COUNT(*) AS cnt FROM ""OPTM_SFES_MO"" WHERE ""OPTM_WO"" = ?", conn))
                {
                    // ODBC placeholders are positional, so this single parameter binds to the one
                    // ? in the query whatever name it is given.
                    cmd.Parameters.Add("WO", System.Data.Odbc.OdbcType.VarChar).Value = workOrder;
                    // Opens the connection only if it came back closed, so a connection handed
                    // over already open is used as it is.
                    if (conn.State != System.Data.ConnectionState.Open) conn.Open();
                    var obj = cmd.ExecuteScalar();
                    if (obj == null || obj == DBNull.Value) return 1;
                    int count;
                    // The scalar is parsed from its string form, so any numeric type the driver
                    // returns is accepted. A zero count, or one too large for int, falls through
                    // to 1.
                    if (int.TryParse(obj.ToString(), out count) && count > 0)
                        return count;
                    return 1;
                }
            }
            catch
            {
                // The catch ignores the exception itself. The caller cannot tell a failed query
                // from a work order with one row.
                if (attempt == maxRetries) return 1;
            }
        }
        return 1;
    }
    /// <summary>
    /// Builds the label for the dynamic print paths. typeLabel also carries a serial: when it
    /// starts with SERIAL_OVERRIDE:, the rest, trimmed, becomes the serial and no query runs. For
    /// example, "SERIAL_OVERRIDE: X-1 " gives X-1. Otherwise the serial is workOrder, a dash and
    /// the row count, so work order 5500 with 3 rows gives 5500-3. The date and loteWO arguments
    /// are forwarded only to the legacy layout.
    /// </summary>
    public static Bitmap GenerateLabel(string workOrder, string description, string partNumber, string date, string operatorName, string lotNumber, string snp, string quantity, string loteWO, string typeLabel)
    {

        string lotNumberDerived;
        if (!string.IsNullOrWhiteSpace(typeLabel) && typeLabel.StartsWith("SERIAL_OVERRIDE:"))
        {
            // Caso CJL: el serial ya viene listo (WO-08012026-####-001)
            lotNumberDerived = typeLabel.Substring("SERIAL_OVERRIDE:".Length).Trim();
        }
        else
        {
            // Caso normal Frontier
            int currentItem = GetCurrentSerialFromHana(workOrder);
            lotNumberDerived = $"{workOrder}-{currentItem}";
        }

        Bitmap label = new Bitmap(1600, 1600);

        // The legacy layout is the default. It is chosen unless the mode is PIVAET or one of
        // Program's two backflush modes is active. Past this point, PIVAET takes the next branch,
        // so the else branch covers an active backflush mode under any other mode value.
        if (Program.modo != "PIVAET" && !Program.ModoSinBackflushActivo() && !Program.ModoNewBackflushActivo())
        {
            return GenerateLegacyLabel(
                workOrder,
                description,
                partNumber,
                date,
                operatorName,
                lotNumber,
                snp,
                quantity,
                loteWO,
                lotNumberDerived);
        }

        if (Program.modo == "PIVAET")
        {
            label = new Bitmap(1600, 1600);
            using (Graphics g = Graphics.FromImage(label))
            {
                // Fondo blanco
                g.Clear(Color.White);

                // Fuentes más grandes
                Font fontTitle = new Font("Arial", 42, FontStyle.Bold);
                Font fontData = new Font("Arial", 47, FontStyle.Bold);
                Font fontValor = new Font("Arial", 50, FontStyle.Bold);
                Brush brush = new SolidBrush(Color.Black);
                Pen pen = new Pen(Color.Black, 3);

                // Fecha y hora
                DateTime now = DateTime.Now;
                // Date and time come from the clock when the label is drawn, not from the date
                // argument.
                string fecha = now.Date.ToString("yyyy-MM-dd");
                string hora = now.ToString("HH:mm:ss");

                // **DESCRIPTION** (encabezado en negritas, arriba a la izquierda)
                g.DrawString("DESCRIPTION:", fontTitle, brush, new PointF(25, 50));

                // Parámetros para el bloque de la descripción:
                //  • ancho máximo para la cadena (1000 px desde X=470)
                //  • alineación en Y inicial = 60
                float desiredWidth = 1000f;
                PointF posDes = new PointF(470, 60);

                // 1) Construir lista de líneas con wrap word‐based
                List<string> lines = new List<string>();
                // Greedy word wrap. Words split on single spaces are appended while the line,
                // measured in fontValor, stays within 1000 px. The word that would overflow starts
                // the next line, and a single word wider than 1000 px still gets a line of its own
                // and runs past the limit. A null or empty description yields one empty word, so
                // no line is added and y below starts at 90.
                string[] words = (description ?? "").Split(' ');
                string currentLine = words.Length > 0 ? words[0] : "";

                for (int i = 1; i < words.Length; i++)
                {
                    // Probamos añadir la palabra actual + espacio
                    string testPhrase = currentLine + " " + words[i];
                    if (g.MeasureString(testPhrase, fontValor).Width > desiredWidth)
                    {
                        lines.Add(currentLine);
                        currentLine = words[i];
                    }
                    else
                    {
                        currentLine = testPhrase;
                    }
                }
                // Añadir la última línea si quedó algo
                if (!string.IsNullOrEmpty(currentLine))
                    lines.Add(currentLine);

                // 2) Dibujar cada línea de forma que "wrappee" en el rectángulo
                float lineHeight = g.MeasureString("A", fontValor).Height;
                for (int i = 0; i < lines.Count; i++)
                {
                    g.DrawString(lines[i], fontValor, brush, posDes);
                    posDes.Y += lineHeight;
                }

                // 3) Calcular dónde va la siguiente línea (después de DESCRIPTION + wrap + 30px de margen)
                float y = posDes.Y + 30;

                // Every later row is placed relative to y, so a longer description pushes the
                // whole lower part of the label down the fixed 1600 px canvas.
                g.DrawLine(pen, new Point(5, (int)y), new Point(1595, (int)y));
                y += 40;

                // **PART NUMBER**
                g.DrawString("PART NUMBER:", fontTitle, brush, new PointF(25, y));
                g.DrawString(partNumber, fontData, brush, new PointF(600, y));                
                y += 80;

                // The barcode holds the part number with a dollar sign appended, so ABC123 is
                // encoded as ABC123$ while the text above shows ABC123. The 200 px step below
                // leaves room for the 800×150 image from GenerateBarcode.
                g.DrawImage(GenerateBarcode(partNumber + "$"), new Point(450, (int)y));

                y += 200;

                g.DrawLine(pen, new Point(5, (int)y), new Point(1595, (int)y));
                y += 40;

                // **QUANTITY y SNP**
                g.DrawString("QUANTITY:", fontTitle, brush, new PointF(25, y));
                g.DrawString(snp, fontValor, brush, new PointF(450, y));
                g.DrawString("SNP:", fontTitle, brush, new PointF(800, y));
                g.DrawString(snp, fontValor, brush, new PointF(1000, y));
                y += 80;

                // **DATE y HOUR**
                g.DrawString("DATE:", fontTitle, brush, new PointF(25, y));
                g.DrawString(fecha, fontValor, brush, new PointF(300, y));
                g.DrawString("HOUR:", fontTitle, brush, new PointF(850, y));
                g.DrawString(hora, fontData, brush, new PointF(1100, y));
                y += 80;

                // **OPERATOR**
                g.DrawString("OPERATOR:", fontTitle, brush, new PointF(25, y));
                g.DrawString(operatorName, fontData, brush, new PointF(400, y));

                y += 80;

                // Última línea horizontal al final
                g.DrawLine(pen, new Point(5, (int)(y + 30)), new Point(1595, (int)(y + 30)));
            }
        }
        else
        {
            // Grid layout for the backflush modes. Fixed rules divide the page into cells, and
            // each DrawCenteredLabelValue rectangle sits inside one cell. A value that is too long
            // shrinks its own font instead of moving its neighbours. Antialiasing is on for text
            // here and is switched off later for the QR.
            label = new Bitmap(1600, 1600);
            using (Graphics g = Graphics.FromImage(label))
            {
                g.Clear(Color.White);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

                // === Fuentes (1600x1600) ===
                Font fontLabel = new Font("Arial", 42, FontStyle.Bold);
                Font fontValue = new Font("Arial", 78, FontStyle.Bold);
                Font fontValueWide = new Font("Arial", 52, FontStyle.Bold);
                Font fontValueTiny = new Font("Arial", 74, FontStyle.Bold);
                Font fontReprintValue = new Font("Arial", 120, FontStyle.Bold);
                Brush brush = new SolidBrush(Color.Black);
                Pen pen = new Pen(Color.Black, 4);

                DateTime now = DateTime.Now;
                string fecha = now.Date.ToString("yyyy-MM-dd");
                string hora = now.ToString("HH:mm:ss");
                // R000 marks a first print; any other suffix later turns the status text into
                // REPRINTED.
                string serialPrintSuffix = "R000";
                string serialDisplay = lotNumberDerived;

                // Splits a trailing reprint marker off the serial. The dash must sit exactly five
                // characters from the end: for 5500-3-R002 the suffix becomes R002 and the serial
                // shown is 5500-3. A lowercase r is accepted and upper-cased. A tail such as -R02
                // or -RX12 stays in the serial, and the suffix remains R000.
                int reprintSuffixIndex = serialDisplay.LastIndexOf("-R", StringComparison.OrdinalIgnoreCase);
                if (reprintSuffixIndex >= 0 && reprintSuffixIndex + 5 == serialDisplay.Length)
                {
                    string maybeSuffix = serialDisplay.Substring(reprintSuffixIndex + 1);
                    int suffixNumber;
                    if (maybeSuffix.Length == 4 &&
                        maybeSuffix.StartsWith("R", StringComparison.OrdinalIgnoreCase) &&
                        int.TryParse(maybeSuffix.Substring(1), out suffixNumber))
                    {
                        serialPrintSuffix = maybeSuffix.ToUpperInvariant();
                        serialDisplay = serialDisplay.Substring(0, reprintSuffixIndex);
                    }
                }

                // FormatBatchForPrint runs after the suffix has been removed, so it only sees the
                // base serial. Its result is what both the SERIAL cell and the QR payload carry.
                serialDisplay = OlsReprintService.FormatBatchForPrint(serialDisplay);

                bool isReprint = !string.Equals(serialPrintSuffix, "R000", StringComparison.OrdinalIgnoreCase);

                // Horizontal rules at y 230, 470, 655, 840 and 1085 run from x 25 to 1575. The
                // x=800 divider appears in the top row and from 470 down to 1525, so the
                // description row between 230 and 470 spans the full width.
                g.DrawLine(pen, 800, 25, 800, 230);
                g.DrawLine(pen, 800, 470, 800, 1525);
                g.DrawLine(pen, 25, 230, 1575, 230);
                g.DrawLine(pen, 25, 470, 1575, 470);
                g.DrawLine(pen, 25, 655, 1575, 655);
                g.DrawLine(pen, 25, 840, 1575, 840);
                g.DrawLine(pen, 25, 1085, 1575, 1085);
                g.DrawLine(pen, 800, 840, 800, 1525);

                // The last argument is the most lines a value may wrap to: two for description,
                // batch and both date cells, one for the rest. Part number, batch, dates and
                // serials start at the 52 pt font, so long codes need less shrinking.
                DrawCenteredLabelValue(g, "WORK ORDER:", workOrder, fontLabel, fontValue, brush,
                    new RectangleF(25, 35, 775, 185), 1);
                DrawCenteredLabelValue(g, "PART NUMBER:", partNumber, fontLabel, fontValueWide, brush,
                    new RectangleF(800, 35, 775, 185), 1);

                DrawCenteredLabelValue(g, "DESCRIPTION:", description, fontLabel, fontValue, brush,
                    new RectangleF(25, 245, 1550, 205), 2);

                DrawCenteredLabelValue(g, "QUANTITY:", quantity ?? "", fontLabel, fontValue, brush,
                    new RectangleF(25, 485, 775, 150), 1);
                DrawCenteredLabelValue(g, "SNP:", snp ?? "", fontLabel, fontValue, brush,
                    new RectangleF(800, 485, 775, 150), 1);

                DrawCenteredLabelValue(g, "BATCH:", lotNumber ?? "", fontLabel, fontValueWide, brush,
                    new RectangleF(25, 670, 775, 150), 2);
                // DATE BATCH shows today's date with a fixed midnight time, taken from the clock
                // rather than from any argument.
                DrawCenteredLabelValue(g, "DATE BATCH:", fecha + " 00:00:00", fontLabel, fontValueWide, brush,
                    new RectangleF(800, 670, 775, 150), 2);
                DrawCenteredLabelValue(g, "DATE & TIME:", fecha + " " + hora, fontLabel, fontValueWide, brush,
                    new RectangleF(25, 855, 775, 210), 2);
                // SERIAL and SERIAL PRINT split the lower-right cell between 840 and 1085 into two
                // stacked boxes of height 120 and 105.
                DrawCenteredLabelValue(g, "SERIAL:", serialDisplay, fontLabel, fontValueWide, brush,
                    new RectangleF(800, 855, 775, 120), 1);
                DrawCenteredLabelValue(g, "SERIAL PRINT:", serialPrintSuffix, fontLabel, fontValueWide, brush,
                    new RectangleF(800, 970, 775, 105), 1);

                // ForeBN is drawn only when the resource exists, forced to 390×138 whatever its
                // own proportions.
                if (Resources.ForeBN != null)
                    g.DrawImage(Resources.ForeBN, new Rectangle(205, 1110, 390, 138));

                // DrawOkCheck reads the colour from this brush by casting, so it must remain a
                // SolidBrush.
                DrawOkCheck(g, new RectangleF(110, 1280, 120, 80), brush);
                DrawCenteredText(g, isReprint ? "REPRINTED" : "ACCEPTED", fontValueTiny, brush,
                    new RectangleF(245, 1285, 500, 90), 1);
                DrawCenteredText(g, "OPERATOR:", fontLabel, brush,
                    new RectangleF(25, 1388, 775, 50), 1);
                DrawCenteredText(g, operatorName ?? "", fontValueWide, brush,
                    new RectangleF(25, 1438, 775, 75), 1);

                // === QR: PartNumber, Quantity, Snp, Lot, Serial, Serial print ===
                string QRdata =
                    partNumber + "-*" +
                    quantity + "-*" +
                    snp + "-*" +
                    lotNumber + "-*" +
                    serialDisplay + "-*" +
                    serialPrintSuffix;
                // The payload joins six fields with -* in the order part number, quantity, SNP,
                // batch, serial, suffix, for example P1-*10-*5-*B7-*5500-3-*R000. A null field
                // adds nothing but keeps its separator. The QR is generated at 430 px with the
                // centre logo.
                Bitmap barcode = GenerateBarcodeQR(QRdata, true, 430);

                // These modes apply only to later draws, so they are set after all text is done.
                // Nearest-neighbour sampling with half-pixel offset keeps QR modules as hard-edged
                // squares, while the text drawn earlier kept its antialiasing.
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;

                // QR ajustado al hueco blanco del lado derecho
                Rectangle sm = new Rectangle(970, 1130, 430, 430);
                g.DrawImage(barcode, sm);
                

            }
        }
        return label;
    }

    /// <summary>
    /// Fixed-coordinate default layout. It draws the work order and part number with Code 128
    /// barcodes, a description shrunk to fit, quantity and SNP, date, hour and operator. It then
    /// adds the derived serial as LOTE NUMBER and a five-field QR. The serial arrives already
    /// derived from GenerateLabel.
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
        string lotNumberDerived)
    {
        Bitmap label = new Bitmap(1600, 1600);

        using (Graphics g = Graphics.FromImage(label))
        {
            g.Clear(Color.White);

            // Fuentes
            Font fontTitle = new Font("Arial", 45, FontStyle.Bold);
            Font fontData = new Font("Arial", 49, FontStyle.Bold);
            Font fontValor = new Font("Arial", 60, FontStyle.Bold);
            Brush brush = new SolidBrush(Color.Black);
            Pen pen = new Pen(Color.Black, 5);

            DateTime now = DateTime.Now;
            string fecha = now.Date.ToString("yyyy-MM-dd");
            // TimeOfDay is a TimeSpan, whose hh is the 0 to 23 hour count, so this matches the
            // HH:mm:ss clock used by the other layouts.
            string hora = now.TimeOfDay.ToString(@"hh\:mm\:ss");

            // WORKORDER
            g.DrawString("WORK ORDER:", fontTitle, brush, new PointF(25, 50));
            g.DrawString(workOrder, fontData, brush, new PointF(600, 60));
            // The work order barcode is drawn at its generated size from (450,150), ending above
            // the rule at y 350.
            g.DrawImage(GenerateBarcode(workOrder), new Point(450, 150));
            g.DrawLine(pen, new Point(5, 350), new Point(1595, 350));

            // DESCRIPTION
            g.DrawString("DESCRIPTION:", fontTitle, brush, new PointF(25, 370));

            // Ancho disponible en X para wrappear
            float desiredWidth = 800;

            // Parámetros iniciales para ajuste de fuente
            int maxLinesAllowed = 2;
            PointF posDes = new PointF(470, 375);
            // The description must wrap into at most two lines of 800 px. Trying starts at 60 pt
            // and drops 0.5 pt per pass to a 6 pt floor, which bounds the loop at about 108
            // passes.
            float minFontSize = 6.0f;
            float step = 0.5f;
            Font fontToUse = fontValor;

            List<string> lines = new List<string>();
            bool acceptedFont = false;

            // Bucle: intenta encajar en maxLinesAllowed líneas; si no, baja fuente
            while (!acceptedFont)
            {
                // Each pass re-wraps the whole description with the current font, using the same
                // greedy rule as the PIVAET layout, because line breaks move when the size
                // changes.
                lines.Clear();
                string[] words = (description ?? "").Split(' ');
                string currentLine = words.Length > 0 ? words[0] : "";

                for (int i = 1; i < words.Length; i++)
                {
                    string testPhrase = currentLine + " " + words[i];
                    if (g.MeasureString(testPhrase, fontToUse).Width > desiredWidth)
                    {
                        lines.Add(currentLine);
                        currentLine = words[i];
                    }
                    else
                    {
                        currentLine = testPhrase;
                    }
                }
                if (!string.IsNullOrEmpty(currentLine))
                    lines.Add(currentLine);

                // A size is accepted only when the wrap has at most two lines and every line
                // measures within 800 px. The per-line check catches a single word wider than the
                // box, which the wrap alone would leave overflowing.
                if (lines.Count <= maxLinesAllowed)
                {
                    bool firstSegmentFits = true;
                    foreach (var seg in lines)
                    {
                        if (g.MeasureString(seg, fontToUse).Width > desiredWidth)
                        {
                            firstSegmentFits = false;
                            break;
                        }
                    }
                    if (firstSegmentFits)
                        acceptedFont = true;
                }

                if (!acceptedFont)
                {
                    // When the next size would fall below 6 pt, the current font is kept even
                    // though the text does not fit, so the loop always ends. For example, a
                    // description needing three lines at 60 pt is retried at 59.5, 59 and so on,
                    // until it fits in two lines or the floor stops it.
                    float nextSize = fontToUse.Size - step;
                    if (nextSize < minFontSize)
                        acceptedFont = true;
                    else
                        fontToUse = new Font(fontToUse.FontFamily, nextSize, fontToUse.Style);
                }
            }

            // Lines are stacked from (470,375) by the height of a capital A at the chosen size, so
            // a smaller font also means tighter line spacing.
            float lineHeight = g.MeasureString("A", fontToUse).Height;
            for (int i = 0; i < lines.Count; i++)
            {
                g.DrawString(lines[i], fontToUse, brush, posDes);
                posDes.Y += lineHeight;
            }

            // PART NUMBER
            g.DrawLine(pen, new Point(5, 600), new Point(1595, 600));
            g.DrawString("PART NUMBER:", fontTitle, brush, new PointF(25, 600));
            g.DrawString(partNumber, fontData, brush, new PointF(600, 605));
            g.DrawImage(GenerateBarcode(partNumber), new Point(450, 700));
            g.DrawLine(pen, new Point(5, 900), new Point(1595, 900));

            // QUANTITY
            g.DrawString("QUANTITY:", fontTitle, brush, new PointF(25, 910));
            g.DrawString(quantity ?? "", fontValor, brush, new PointF(450, 910));
            g.DrawString("SNP:", fontTitle, brush, new PointF(700, 910));
            g.DrawString(snp ?? "", fontValor, brush, new PointF(850, 910));

            // DATE y HOUR
            g.DrawString("DATE:", fontTitle, brush, new PointF(25, 1010));
            g.DrawString(fecha, fontValor, brush, new PointF(225, 1005));
            g.DrawString("HOUR:", fontTitle, brush, new PointF(25, 1100));
            g.DrawString(hora, fontData, brush, new PointF(225, 1100));

            // OPERATOR
            g.DrawString("OPERATOR:", fontTitle, brush, new PointF(700, 1010));
            g.DrawString(operatorName, fontData, brush, new PointF(1100, 1010));

            // LINE antes de LOTE
            g.DrawLine(pen, new Point(5, 1190), new Point(1100, 1190));

            g.DrawString("LOTE NUMBER:", fontTitle, brush, new PointF(25, 1200));

            float desiredWidthLote = 800;
            PointF posLote = new PointF(550, 1205);

            List<string> linesLote = new List<string>();
            // The derived serial is wrapped on spaces at 800 px in the data font but never shrunk,
            // so a serial without spaces is always one line, however long.
            string textLote = lotNumberDerived;
            string[] wordsLote = (textLote ?? "").Split(' ');
            string currentLineLote = wordsLote.Length > 0 ? wordsLote[0] : "";

            for (int i = 1; i < wordsLote.Length; i++)
            {
                string testPhrase = currentLineLote + " " + wordsLote[i];
                if (g.MeasureString(testPhrase, fontData).Width > desiredWidthLote)
                {
                    linesLote.Add(currentLineLote);
                    currentLineLote = wordsLote[i];
                }
                else
                {
                    currentLineLote = testPhrase;
                }
            }
            if (!string.IsNullOrEmpty(currentLineLote))
                linesLote.Add(currentLineLote);

            float lineHeightLote = g.MeasureString("A", fontData).Height;
            for (int i = 0; i < linesLote.Count; i++)
            {
                g.DrawString(linesLote[i], fontData, brush, posLote);
                posLote.Y += lineHeightLote;
            }

            // QR inferior derecho
            string dataFullLabel =
                partNumber + "-*" +
                snp + "-*" +
                quantity + "-*" +
                lotNumber + "-*" +
                lotNumberDerived;

            // Field order here is part number, SNP, quantity, batch, serial, so SNP comes before
            // quantity, the reverse of the grid layout. A reader must know which layout produced a
            // label. This QR uses the default overloads, with no logo and no requested size, and
            // is stretched into 400×400.
            Bitmap qrLabel = GenerateBarcodeQR(dataFullLabel);

            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;

            Rectangle qrLabelRectangle = new Rectangle(1120, 1080, 400, 400);
            g.DrawImage(qrLabel, qrLabelRectangle);

            // ACCEPTED
            Font extraFont = new Font("Arial", 80, FontStyle.Bold);
            // The tick here is a character inside the text. The grid layout draws its tick as
            // lines with DrawOkCheck instead.
            g.DrawString("✔ ACCEPTED", extraFont, Brushes.Black, new PointF(25, 1350));
        }

        return label;
    }

    /// <summary>
    /// Splits bounds into a one-line caption strip and a value area below it. The strip is at most
    /// 50 px, or 32% of the height if that is less, and starts 8 px down. The value area is inset
    /// 10 px on each side, starts 12 px under the strip and is 18 px shorter in total. For the
    /// SERIAL PRINT cell (800, 970, 775, 105), the strip is 33.6 px and the value box is (810,
    /// 1015.6, 755, 53.4).
    /// </summary>
    private static void DrawCenteredLabelValue(Graphics g, string label, string value, Font labelFont,
        Font valueFont, Brush brush, RectangleF bounds, int maxValueLines = 1)
    {
        float labelHeight = Math.Min(50, bounds.Height * 0.32f);
        DrawCenteredText(g, label, labelFont, brush, new RectangleF(bounds.X, bounds.Y + 8, bounds.Width, labelHeight), 1);
        DrawCenteredText(g, value ?? "", valueFont, brush,
            new RectangleF(bounds.X + 10, bounds.Y + labelHeight + 12, bounds.Width - 20, bounds.Height - labelHeight - 18),
            maxValueLines);
    }

    /// <summary>
    /// Centres text both ways in bounds. Null or whitespace is treated as empty, and other text is
    /// trimmed first. FitFont picks a size that fits within maxLines. If even that size is too
    /// large, EllipsisCharacter trimming cuts the text with an ellipsis instead of letting it spill
    /// out of the box.
    /// </summary>
    private static void DrawCenteredText(Graphics g, string text, Font baseFont, Brush brush, RectangleF bounds, int maxLines)
    {
        string safeText = string.IsNullOrWhiteSpace(text) ? "" : text.Trim();
        using (StringFormat format = new StringFormat())
        {
            format.Alignment = StringAlignment.Center;
            format.LineAlignment = StringAlignment.Center;
            format.Trimming = StringTrimming.EllipsisCharacter;
            Font fittedFont = FitFont(g, safeText, baseFont, bounds, maxLines);
            try
            {
                g.DrawString(safeText, fittedFont, brush, bounds, format);
            }
            finally
            {
                // The font from FitFont belongs to this method and is disposed here. baseFont
                // belongs to the caller and is left alone.
                if (!ReferenceEquals(fittedFont, baseFont))
                    fittedFont.Dispose();
            }
        }
    }

    /// <summary>
    /// Draws a tick as one rounded polyline, 18 px wide, through three points placed as fractions
    /// of bounds. For bounds (110, 1280, 120, 80), the points are (124.4, 1324), (155.6, 1345.6)
    /// and (215.6, 1294.4): down to the lowest point, then up to the right.
    /// </summary>
    private static void DrawOkCheck(Graphics g, RectangleF bounds, Brush brush)
    {
        using (Pen pen = new Pen(((SolidBrush)brush).Color, 18))
        {
            pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
            pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
            pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
            PointF[] points = new[]
            {
                new PointF(bounds.Left + bounds.Width * 0.12f, bounds.Top + bounds.Height * 0.55f),
                new PointF(bounds.Left + bounds.Width * 0.38f, bounds.Top + bounds.Height * 0.82f),
                new PointF(bounds.Left + bounds.Width * 0.88f, bounds.Top + bounds.Height * 0.18f)
            };
            g.DrawLines(pen, points);
        }
    }

    /// <summary>
    /// Tries sizes from baseFont.Size downward in 2 pt steps while the size is above 12, measuring
    /// the text wrapped at the box width. A size passes when width and height fit with 8 px of
    /// slack and the wrapped line count is within maxLines. From 78 pt it tries 78, 76 and so on
    /// down to 14. If none passes, or the base is 12 or less, a 12 pt font is returned. The result
    /// is always a new font the caller must dispose.
    /// </summary>
    private static Font FitFont(Graphics g, string text, Font baseFont, RectangleF bounds, int maxLines)
    {
        float size = baseFont.Size;
        while (size > 12)
        {
            Font candidate = new Font(baseFont.FontFamily, size, baseFont.Style);
            SizeF measured = g.MeasureString(text ?? "", candidate, (int)Math.Max(1, bounds.Width));
            float availableHeight = Math.Max(1, bounds.Height);
            float lineHeight = g.MeasureString("A", candidate).Height;
            // Lines are the wrapped height divided by the height of a capital A, rounded up. A
            // height of 190 with a line height of 92 gives 3 lines, which fails a two-line limit
            // even when the height fits.
            int lines = Math.Max(1, (int)Math.Ceiling(measured.Height / Math.Max(1, lineHeight)));
            if (measured.Width <= bounds.Width + 8 && measured.Height <= availableHeight + 8 && lines <= maxLines)
                return candidate;
            candidate.Dispose();
            size -= 2;
        }
        return new Font(baseFont.FontFamily, 12, baseFont.Style);
    }

    /// <summary>
    /// Fixed-coordinate layout close to the legacy one. It draws a description at 60 pt with no
    /// shrinking, a barcode for lotNumber as given, a logo file and a text mark at the lower right.
    /// description must not be null here, because it is split directly.
    /// </summary>
    public static Bitmap GenerateLabell(string workOrder, string description, string partNumber, string date, string operatorName, string lotNumber, string snp)
    {
        Bitmap label = new Bitmap(1600, 1600);

        using (Graphics g = Graphics.FromImage(label))
        {
            g.Clear(Color.White);

            // Fuentes
            Font fontTitle = new Font("Arial", 45, FontStyle.Bold);
            Font fontData = new Font("Arial", 49, FontStyle.Bold);
            Font fontValor = new Font("Arial", 60, FontStyle.Bold);
            Brush brush = new SolidBrush(Color.Black);
            Pen pen = new Pen(Color.Black, 5);

            // Fecha y hora
            DateTime now = DateTime.Now;
            string fecha = now.Date.ToString("yyyy-MM-dd");
            string hora = now.TimeOfDay.ToString(@"hh\:mm\:ss"); // Mostrar solo la parte del tiempo

            // Dibujar textos e imágenes

            g.DrawString("WORK ORDER:", fontTitle, brush, new PointF(25, 50));
            g.DrawString(workOrder, fontData, brush, new PointF(600, 60));

            g.DrawImage(GenerateBarcode(workOrder), new Point(450, 150));
            g.DrawLine(pen, new Point(5, 350), new Point(1595, 350));

            g.DrawString("DESCRIPTION:", fontTitle, brush, new PointF(25, 370));

            // Parámetros para el bloque de la descripción:
            //  - ancho máximo de texto (800 px)
            //  - eje X inicial (470)
            float desiredWidth = 800;
            PointF posDes = new PointF(470, 375);   // mantén la misma X y tu Y inicial

            // 1) Construimos la lista de líneas "wrappeadas"
            List<string> lines = new List<string>();
            string[] words = description.Split(' ');
            string currentLine = words[0];

            for (int i = 1; i < words.Length; i++)
            {
                // Probar combinación de la línea actual + la siguiente palabra
                string testPhrase = currentLine + " " + words[i];
                if (g.MeasureString(testPhrase, fontValor).Width > desiredWidth)
                {
                    // Si al sumar esa palabra superamos el ancho máximo, guardamos la línea anterior
                    lines.Add(currentLine);
                    // Y ahora empezamos una nueva línea con la palabra actual
                    currentLine = words[i];
                }
                else
                {
                    // Si cabe en el mismo renglón, simplemente acumulamos
                    currentLine = testPhrase;
                }
            }

            // Al salir del bucle, aún queda una línea pendiente (si hubo al menos una palabra)
            if (!string.IsNullOrEmpty(currentLine))
                lines.Add(currentLine);

            // 2) Dibujamos cada renglón con un incremento de Y igual a la altura de la fuente
            float lineHeight = g.MeasureString("A", fontValor).Height;
            for (int i = 0; i < lines.Count; i++)
            {
                g.DrawString(lines[i], fontValor, brush, posDes);
                posDes.Y += lineHeight;
            }

            g.DrawLine(pen, new Point(5, 600), new Point(1595, 600));
            g.DrawString("PART NUMBER:", fontTitle, brush, new PointF(25, 600));
            g.DrawString(partNumber, fontData, brush, new PointF(600, 605));
            g.DrawImage(GenerateBarcode(partNumber), new Point(450, 700));

            g.DrawLine(pen, new Point(5, 900), new Point(1595, 900));
            g.DrawString("QUANTITY:", fontTitle, brush, new PointF(25, 910));
            g.DrawString(snp, fontValor, brush, new PointF(450, 910));
            g.DrawString("SNP:", fontTitle, brush, new PointF(700, 910));
            g.DrawString(snp, fontValor, brush, new PointF(850, 910));

            g.DrawString("DATE:", fontTitle, brush, new PointF(25, 1010));
            g.DrawString(fecha, fontValor, brush, new PointF(225, 1005));
            g.DrawString("HOUR:", fontTitle, brush, new PointF(25, 1100));
            g.DrawString(hora, fontData, brush, new PointF(225, 1100));

            g.DrawString("OPERATOR:", fontTitle, brush, new PointF(700, 1010));
            g.DrawString(operatorName, fontData, brush, new PointF(1100, 1010));
            g.DrawLine(pen, new Point(5, 1190), new Point(1595, 1190));

            g.DrawString("LOTE NUMBER:", fontTitle, brush, new PointF(25, 1200));
            g.DrawString(lotNumber, fontData, brush, new PointF(600, 1205));

            g.DrawImage(GenerateBarcode(lotNumber), new Point(450, 1300));

            // The logo is read from companylogo.png at the root of the drive that holds the system
            // folder. When the file is absent, the label is built without it. The logo is resized
            // to 400×100 regardless of its proportions.
            string drive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
            string Foreimg = Path.Combine(drive, "companylogo.png");

            if (File.Exists(Foreimg))
            {
                using (Bitmap originalImage = new Bitmap(Foreimg))
                {
                    Bitmap image = new Bitmap(originalImage, new Size(400, 100));
                    g.DrawImage(image, new Point(50, 1325)); // Ajusta la posición de la imagen según tus necesidades
                }
            }

            g.DrawString("OLS", fontTitle, Brushes.Black, new PointF(1350, 1350));
        }

        return label;
    }


    /// <summary>
    /// Encodes data as Code 128 with no quiet zone and no human-readable line, requested at
    /// 800×150. The layouts print the value as separate text beside it.
    /// </summary>
    private static Bitmap GenerateBarcode(string data)
    {
        var barcodeWriter = new BarcodeWriter
        {
            Format = BarcodeFormat.CODE_128,
            Options = new EncodingOptions
            {
                Width = 800,
                Height = 150,
                Margin = 0, // Eliminar márgenes en blanco externos
                PureBarcode = true // Generar solo el código de barras, sin texto adicional
            }
        };
        return barcodeWriter.Write(data);
    }

    /// <summary>
    /// Same Code 128 settings as GenerateBarcode, with a smaller 600×80 request.
    /// </summary>
    private static Bitmap GenerateBarcodech(string data)
    {
        var barcodeWriter = new BarcodeWriter
        {
            Format = BarcodeFormat.CODE_128,
            Options = new EncodingOptions
            {
                Width = 600,
                Height = 80,
                Margin = 0, // Eliminar márgenes en blanco externos
                PureBarcode = true // Generar solo el código de barras, sin texto adicional
            }
        };
        return barcodeWriter.Write(data);
    }

    /// <summary>
    /// Attached to EndPrint by both dynamic print paths. It warns only when the print event was
    /// marked cancelled and otherwise stays silent.
    /// </summary>
    private static void PrintDocument_EndPrint(object sender, PrintEventArgs e)
    {
        if (e.Cancel)
        {
            MessageBox.Show("La impresión fue cancelada.", "Impresión cancelada", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }


    public static void MostrarMensajeTemporal(string texto)
    {
        // The text is handed to ToastNotifier.Mostrar together with the value 2.
        BelreVex.Ventanas_Disyuntivas.Dialogs.ToastNotifier.Mostrar(texto, 2);
    }


    // Método para imprimir la etiqueta dinámica
    public static void PrintDynamicLabel(
        string printerName, string workOrder, string description, string partNumber, string date,
        string operatorName, string lotNumber, string snp, string quantity, string uom, string extra
        )
    {
        // Checks the printer, renders the label and prints it once. If the check fails, an error
        // box is shown and nothing is rendered. uom and extra go to GenerateLabel as loteWO and
        // typeLabel, so a SERIAL_OVERRIDE: value must come in through extra, the eleventh
        // argument.
        if(CheckPrinter(printerName)==false)
        {
            MessageBox.Show("La impresora no está disponible 1.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        Bitmap labelImage = GenerateLabel(
            workOrder, description, partNumber, date, operatorName, lotNumber, snp,
            quantity, uom, extra
        );

        Console.WriteLine("ENTRANDO A IMPRIMIR");
        using (PrintDocument printDocument = new PrintDocument())
        {
            printDocument.PrinterSettings.PrinterName = printerName;
            // PaperSize is in hundredths of an inch, so 400×400 is a 4-inch square. With zero
            // margins, MarginBounds covers the whole page, and the 1600 px bitmap is scaled into
            // it at about 400 pixels per inch.
            printDocument.DefaultPageSettings.PaperSize = new PaperSize("Custom Label Size", 400, 400);
            printDocument.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
            // StandardPrintController prints without the progress dialog that a PrintDocument
            // shows by default.
            printDocument.PrintController = new StandardPrintController();

            // The handler draws the single image and leaves HasMorePages at its default of false,
            // so each call prints exactly one page.
            printDocument.PrintPage += (sender, e) =>
            {
                RectangleF destRectF = e.MarginBounds;
                e.Graphics.DrawImage(labelImage, destRectF);
            };

            printDocument.EndPrint += new PrintEventHandler(PrintDocument_EndPrint);

            try
            {
                // Exceptions raised while printing, for example when the printer fails after the
                // check passed, are shown in a message box instead of reaching the caller.
                printDocument.Print();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al intentar imprimir la etiqueta: " + ex.Message, "Error de impresión", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }


    // Método para imprimir la etiqueta dinámica
    public static void PrintDynamicLabelPIVA(
        string printerName, string workOrder, string description, string partNumber, string date,
        string operatorName, string lotNumber, string snp, string quantity,  string extra, string uom
        )
    {
        // Same flow as PrintDynamicLabel, but the last two parameters are declared extra then uom.
        // They are still forwarded as uom then extra, so here the serial override must also travel
        // in extra, which is now the tenth argument.
        if (CheckPrinter(printerName) == false)
        {
            MessageBox.Show("La impresora no está disponible 2.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);            return;
        }

        Bitmap labelImage = GenerateLabel(
            workOrder, description, partNumber, date, operatorName, lotNumber, snp,
            quantity, uom, extra
        );

        Console.WriteLine("ENTRANDO A IMPRIMIR");
        using (PrintDocument printDocument = new PrintDocument())
        {
            printDocument.PrinterSettings.PrinterName = printerName;
            printDocument.DefaultPageSettings.PaperSize = new PaperSize("Custom Label Size", 400, 400);
            printDocument.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
            printDocument.PrintController = new StandardPrintController();

            printDocument.PrintPage += (sender, e) =>
            {
                RectangleF destRectF = e.MarginBounds;
                e.Graphics.DrawImage(labelImage, destRectF);
            };

            printDocument.EndPrint += new PrintEventHandler(PrintDocument_EndPrint);

            try
            {
                printDocument.Print();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al intentar imprimir la etiqueta: " + ex.Message, "Error de impresión", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    // Método para imprimir la etiqueta para Customer Release.
    public static void PrintLabelCutomerRealese(
        string printerName, string workOrder, string description, string partNumber, string date,
        string operatorName, string lotNumber, string snp, string quantity, string ran, string po, string poLine, string serialNumber,
        string qrCode, string shippingDate, string cardcode = "", int master = 0, int snppallet = 0
        )
        {
            // Prints a customer release label on a 4×6-inch page (400×600 hundredths) turned
            // landscape. master equal to 1 selects the master layout, the only one that receives
            // snppallet; any other value selects GenerateLabelCustomerRealese. Unlike the dynamic
            // paths, an exception from Print is not caught, and no EndPrint handler is attached.
            if (CheckPrinter(printerName) == false)
            {
                MessageBox.Show("La impresora no está disponible 3.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            Bitmap labelImage = null;
        if (master == 1)
            labelImage = GenerateLabelCustomerMASTER(
                workOrder, description, partNumber, date, operatorName, lotNumber, snp, quantity,
                ran, po, poLine, serialNumber, qrCode, shippingDate, cardcode, snppallet
            );
        else
            labelImage = GenerateLabelCustomerRealese(
                workOrder, description, partNumber, date, operatorName, lotNumber, snp, quantity,
                ran, po, poLine, serialNumber, qrCode, shippingDate, cardcode
            );

        using (PrintDocument printDocument = new PrintDocument())
            {
                printDocument.PrinterSettings.PrinterName = printerName;
                printDocument.DefaultPageSettings.PaperSize = new PaperSize("Custom Label Size", 400, 600);
                printDocument.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                //No eliminar estas 2 líneas, es para manejar la inversisón en su plotter
                printDocument.DefaultPageSettings.Landscape = true;

                printDocument.PrintPage += (sender, e) =>
                {
                    // Drawing into a rectangle stretches the square bitmap to the page's landscape
                    // proportions.
                    e.Graphics.DrawImage(labelImage, e.MarginBounds);
                };

                printDocument.Print();
            }
        }

        /// <summary>
        /// Code 128 with no margin or text and no requested width or height. Callers set the
        /// printed size through the destination rectangle they draw into.
        /// </summary>
        private static Bitmap GenerateCode128(string data)
        {
            var barcodeWriter = new BarcodeWriter
            {
                Format = BarcodeFormat.CODE_128,
                Options = new EncodingOptions
                {
                    Margin = 0,
                    PureBarcode = true
                }
            };
            return barcodeWriter.Write(data);

        }
        // Método para imprimir la etiqueta para Customer Release
        public static Bitmap GenerateLabelCustomerMASTER(
        string workOrder, string description, string partNumber, string date,
        string operatorName, string lotNumber, string snp, string quantity, string ran,
        string po, string poLine, string serialNumber, string qrCode, string shippingDate, string cardcode = "", int snppallet = 0
        )
        {
            // Crear una nueva imagen en blanco (1600x1600 píxeles)
            Bitmap label = new Bitmap(1600, 1600);

            // Master layout: sender and recipient blocks, part number, supplier code, serial, a
            // PDF417 of qrCode, and pack counts derived from snppallet and snp. Interpolation and
            // smoothing are set before any drawing, so every barcode below is scaled without blur.
            using (Graphics g = Graphics.FromImage(label))
            {
                g.Clear(Color.White);  // Fondo blanco

                // Definir fuentes
                Font fontTitle = new Font("Arial", 18, FontStyle.Bold);
                Font fontText = new Font("Arial", 20, FontStyle.Bold);
                Font fontHeader = new Font("Arial", 25, FontStyle.Bold);
                Font fonttotal = new Font("Arial", 30, FontStyle.Bold);
                Font fonttitles = new Font("Arial", 35, FontStyle.Bold);
                Font fontreprint = new Font("Arial", 50, FontStyle.Bold);
                Font fontData = new Font("Arial", 60, FontStyle.Bold);
                Font fontPlant = new Font("Arial", 70, FontStyle.Bold);
                Font fontserial = new Font("Arial", 75, FontStyle.Bold);
                Font fontSerial = new Font("Arial", 110, FontStyle.Bold);
                Font fontValue = new Font("Arial", 120, FontStyle.Bold);
                Font fontWords = new Font("Arial", 140, FontStyle.Bold);
                Font fontsupplier = new Font("Arial", 37, FontStyle.Regular);
                Font fontAddress = new Font("Arial", 30, FontStyle.Regular);
                Brush brush = new SolidBrush(Color.Black);
                Pen pen = new Pen(Color.Black, 5);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;

                // Fecha y hora
                DateTime now = DateTime.Now;
                string fecha = now.Date.ToString("yyyy-MM-dd");
                string hora = now.TimeOfDay.ToString(@"hh\:mm\:ss");

                // ENCABEZADOS
                g.DrawString("PART NUMBER (P)", fontAddress, brush, new PointF(5, 460));
                g.DrawString("MASTER", fontserial, brush, new PointF(1135, 15));
                g.DrawString("LABEL", fontserial, brush, new PointF(1200, 220));

                Console.WriteLine("CLIENTE AL Q VA: " + cardcode);

                // PART NUMBER
                g.DrawString(partNumber, fontValue, brush, new PointF(10, 610));

                // QUANTITY
                g.DrawString("GROSS WEIGHT KG:", fontHeader, brush, new PointF(820, 950));
                g.DrawString("TOTAL QTY (Q):", fontHeader, brush, new PointF(820, 1050));
                // TOTAL QTY prints snppallet, which is 0 when the caller leaves it out.
                g.DrawString(snppallet.ToString(), fontAddress, brush, new PointF(1200, 1050));

                g.DrawString("# PACKS:", fontHeader, brush, new PointF(820, 1200));
                // # PACKS is snppallet divided by snp with integer division, so 250 and 40 give 6
                // and the remainder is dropped. A blank, non-numeric or non-positive SNP gives 0
                // instead of a division by zero.
                int snpInt = 0; int.TryParse((snp ?? "").Trim(), out snpInt);
                int numPacks = snpInt > 0 ? (snppallet / snpInt) : 0;
                g.DrawString(numPacks.ToString(), fontAddress, brush, new PointF(1200, 1200));

                g.DrawString("QTY/PACK:", fontHeader, brush, new PointF(820, 1360));
                g.DrawString(snp, fontAddress, brush, new PointF(1200, 1360));

                // Render pixel-perfect
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;

                //SUPPLIER
                g.DrawString("SUPPLIER (V)", fontAddress, brush, new PointF(820, 420));
                g.DrawString("586881", fontWords, brush, new PointF(830, 490));

                //SERIAL
                g.DrawString("SERIAL # (1S)", fontAddress, brush, new PointF(30, 820));
                g.DrawString(serialNumber, fontSerial, brush, new PointF(4, 950));

                // REMITENTE
                g.DrawString("FROM:", fontAddress, brush, new PointF(10, 10));
                g.DrawString("Av. Ejemplo 100", fontHeader, brush, new PointF(10, 150));
                g.DrawString("Parque Industrial Ejemplo", fontHeader, brush, new PointF(10, 190));
                g.DrawString("Ciudad Ejemplo CP 00000", fontHeader, brush, new PointF(10, 240));

                // DESTINATARIO
                g.DrawString("TO:", fontAddress, brush, new PointF(540, 10));
                g.DrawString("Calle Muestra 200", fontHeader, brush, new PointF(550, 150));
                g.DrawString("Col. Centro Muestra", fontHeader, brush, new PointF(550, 190));
                g.DrawString("Ciudad Muestra, Estado.   CP 00000", fontHeader, brush, new PointF(550, 240));

                // PLANT ID Q8
                g.DrawString("PLANT: Q8", fonttitles, brush, new PointF(550, 300));

                //QR
                Bitmap qrByte = GenerateBarcodePDF417(qrCode);
                // The PDF417 is stretched into 450×380 under the serial, inside the left half
                // bounded by the rules at y 1130 and x 800.
                Rectangle qrPdf417Rectangle = new Rectangle(200, 1150, 450, 380);
                g.DrawImage(qrByte, qrPdf417Rectangle);

                // Líneas
                g.DrawLine(pen, new Point(0, 410), new Point(1600, 410));
                g.DrawLine(pen, new Point(0, 800), new Point(1600, 800));
                g.DrawLine(pen, new Point(0, 1130), new Point(800, 1130));
                g.DrawLine(pen, new Point(530, 0), new Point(530, 410));
                g.DrawLine(pen, new Point(1150, 0), new Point(1150, 410));

                // vertical central
                g.DrawLine(pen, new Point(800, 410), new Point(800, 1600));
            }
        
            return label;
        }
        public static Bitmap GenerateLabelCustomerRealese(
        string workOrder, string description, string partNumber, string date,
        string operatorName, string lotNumber, string snp, string quantity, string ran,
        string po, string poLine, string serialNumber, string qrCode, string shippingDate, string cardcode = ""
        )
        {
            // Crear una nueva imagen en blanco (1600x1600 píxeles)
            Bitmap label = new Bitmap(1600, 1600);

            // Chooses one of three layouts. The first is used when Program.modo equals either of
            // the two values tested here. The second is used for the card code compared in the
            // else-if, under any other mode, and the third for everything else. The first and
            // third put a Code 128 barcode beside each field, each payload starting with the
            // identifier letter shown in parentheses, so part ABC is encoded as PABC.
            if (Program.modo == "VENTILAS" || Program.modo == "FRONTIER")
            {
                using (Graphics g = Graphics.FromImage(label))
                {
                    g.Clear(Color.White);  // Fondo blanco

                    // Definir fuentes
                    Font fontTitle = new Font("Arial", 18, FontStyle.Bold);
                    Font fontText = new Font("Arial", 20, FontStyle.Bold);
                    Font fontHeader = new Font("Arial", 25, FontStyle.Bold);
                    Font fonttitles = new Font("Arial", 35, FontStyle.Bold);
                    Font fontreprint = new Font("Arial", 50, FontStyle.Bold);
                    Font fontData = new Font("Arial", 60, FontStyle.Bold);
                    Font fontPlant = new Font("Arial", 70, FontStyle.Bold);
                    Font fontSerial = new Font("Arial", 50, FontStyle.Regular);
                    Font fontAddress = new Font("Arial", 28, FontStyle.Regular);
                    Brush brush = new SolidBrush(Color.Black);
                    Pen pen = new Pen(Color.Black, 5);

                    // Fecha y hora
                    DateTime now = DateTime.Now;
                    string fecha = now.Date.ToString("yyyy-MM-dd");
                    string hora = now.TimeOfDay.ToString(@"hh\:mm\:ss");

                    // PART NUMBER
                    g.DrawString("PART NO:", fontHeader, brush, new PointF(50, 80));
                    g.DrawString("(P)", fontHeader, brush, new PointF(50, 110));
                    Console.WriteLine("CLIENTE AL Q VA: " + cardcode);

                    g.DrawString(partNumber, fontPlant, brush, new PointF(250, 50));
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                    g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
                    // The scanned text differs from the displayed part number by the leading P;
                    // the barcode is stretched into 1000×200.
                    Bitmap part = GenerateCode128("P" + partNumber);
                    Rectangle partRect = new Rectangle(150, 160, 1000, 200);
                    g.DrawImage(part, partRect);

                    // QUANTITY
                    g.DrawString("QUANTITY:", fontHeader, brush, new PointF(50, 420));
                    g.DrawString("(Q)", fontHeader, brush, new PointF(50, 450));
                    g.DrawString(quantity, fontPlant, brush, new PointF(250, 450));
                    Bitmap quant = GenerateCode128("Q" + quantity);
                    Rectangle quantRect = new Rectangle(150, 550, 500, 200);
                    g.DrawImage(quant, quantRect);

                    // SUPPLIER
                    g.DrawString("SUPPLIER:", fontHeader, brush, new PointF(50, 820));
                    g.DrawString("(V)", fontHeader, brush, new PointF(50, 850));
                    g.DrawString("1433500", fontPlant, brush, new PointF(180, 850));
                    Bitmap sup = GenerateCode128("V1433500");
                    Rectangle supRect = new Rectangle(100, 950, 800, 200);
                    g.DrawImage(sup, supRect);

                    // SERIAL
                    g.DrawString("SERIAL:", fontHeader, brush, new PointF(50, 1220));
                    g.DrawString("(S)", fontHeader, brush, new PointF(50, 1250));
                    g.DrawString("S" + serialNumber, fontPlant, brush, new PointF(250, 1250));
                    Bitmap serialNUM = GenerateCode128("S" + serialNumber);
                    Rectangle serialRectangle = new Rectangle(150, 1350, 900, 200);
                    g.DrawImage(serialNUM, serialRectangle);

                    g.DrawString("EXAMPLE MANUFACTURING S. de R.L. de C.V.", fontHeader, brush, new PointF(100, 1540));
                    

                    // DESCRIPTION
                    g.DrawString("DESC:", fontHeader, brush, new PointF(750, 450));
                    g.DrawString(description, fontHeader, brush, new PointF(860, 460));
                    // RAN PO y Linea
                    g.DrawString("RAN", fontHeader, brush, new PointF(750, 580));
                    g.DrawString("(A)", fontHeader, brush, new PointF(750, 630));
                    // The RAN field in this layout shows and encodes po, a dash and poLine, not
                    // the ran argument.
                    g.DrawString(po + "-" + poLine, fonttitles, brush, new PointF(920, 560));

                    Bitmap run = GenerateCode128(po + "-" + poLine);
                    Rectangle runRectangle = new Rectangle(860, 630, 600, 160);
                    g.DrawImage(run, runRectangle);

                    g.DrawString("EXAMPLE CUSTOMER, INC", fontAddress, brush, new PointF(1000, 850));
                    g.DrawString("PLANT             AGS", fontAddress, brush, new PointF(1040, 1000));

                    g.DrawString("MFG DATE", fontAddress, brush, new PointF(1020, 1150));

                    // Parseo flexible a fecha y normalización a (dd/MM/yy)
                    string raw = shippingDate;
                    DateTime parsedDate;
                    // Normalises shippingDate. It is parsed with the current culture, then the
                    // invariant culture, then the exact patterns listed, and the first success
                    // wins. An eight-digit yyyyMMdd string is caught only by the exact list. The
                    // current culture goes first, so an ambiguous day/month order resolves the
                    // local way.
                    if (!DateTime.TryParse(raw, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out parsedDate) &&
                        !DateTime.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsedDate))
                    {
                        // intenta formatos comunes si el input viene en otros patrones
                        string[] fmts = { "yyyyMMdd", "yyyy-MM-dd", "dd/MM/yyyy", "MM/dd/yyyy", "dd-MM-yyyy", "yyyy/MM/dd" };
                        DateTime.TryParseExact(raw, fmts, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsedDate);
                    }
                    // A failed parse leaves parsedDate at its default, so the raw text is printed
                    // unchanged. The slashes are quoted, so they print as / in any culture.
                    string output = (parsedDate != default(DateTime)) ? parsedDate.ToString("dd'/'MM'/'yy") : raw;

                    // Dibuja la fecha normalizada
                    g.DrawString(output, fontAddress, brush, new PointF(1260, 1150));

                // QR
                Bitmap qr = GenerateBarcodeQR(qrCode);

                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                    g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;

                    // The QR, made with no requested size and no logo, is stretched into 320×330,
                    // slightly taller than wide; nearest-neighbour keeps its modules solid.
                    Rectangle qrPdf417Rectangle = new Rectangle(1240, 50, 320, 330);
                    g.DrawImage(qr, qrPdf417Rectangle);

                    // Líneas
                    g.DrawLine(pen, new Point(0, 400), new Point(1600, 400));
                    g.DrawLine(pen, new Point(0, 800), new Point(1600, 800));
                    g.DrawLine(pen, new Point(0, 1200), new Point(1600, 1200));

                    // horizontales der
                    g.DrawLine(pen, new Point(750, 550), new Point(1600, 550));
                    g.DrawLine(pen, new Point(750, 400), new Point(750, 800));
                    g.DrawLine(pen, new Point(1000, 800), new Point(1000, 1200));
                }
            }
            else if (cardcode == "DRX")
            {
                // This layout uses PDF417 for qrCode, prints a FIFO date and time from the clock,
                // and draws its own sender and recipient blocks on the right half.
                using (Graphics g = Graphics.FromImage(label))
                {
                    g.Clear(Color.White);  // Fondo blanco

                    // Definir fuentes
                    Font fontTitle = new Font("Arial", 18, FontStyle.Bold);
                    Font fontText = new Font("Arial", 20, FontStyle.Bold);
                    Font fontHeader = new Font("Arial", 25, FontStyle.Bold);
                    Font fontheader2 = new Font("Arial", 30, FontStyle.Bold);
                    Font fontheader3 = new Font("Arial", 35, FontStyle.Bold);
                    Font fontreprint = new Font("Arial", 50, FontStyle.Bold);
                    Font fontData = new Font("Arial", 60, FontStyle.Bold);
                    Font fontPlant = new Font("Arial", 70, FontStyle.Bold);
                    Font fontcalendar = new Font("Arial", 37, FontStyle.Regular);
                    Font fontAddress = new Font("Arial", 30, FontStyle.Regular);
                    Brush brush = new SolidBrush(Color.Black);
                    Pen pen = new Pen(Color.Black, 5);
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                    g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;



                    // Fecha y hora
                    DateTime now = DateTime.Now;
                    string fecha = now.Date.ToString("yyyy-MM-dd");
                    string hora = now.TimeOfDay.ToString(@"hh\:mm\:ss");

                    // PART NUMBER
                    g.DrawString("PART NUMBER (P)", fontreprint, brush, new PointF(50, 80));
                    Console.WriteLine("CLIENTE AL Q VA: " + cardcode);


                    g.DrawString(partNumber, fontreprint, brush, new PointF(100, 170 ));
                    Bitmap part = GenerateCode128("P" + partNumber);
                    Rectangle partRect = new Rectangle(100, 240, 450, 200);
                    g.DrawImage(part, partRect);

                    // QUANTITY
                    g.DrawString("QUANTITY(Q)", fontheader2, brush, new PointF(5, 500));
                    g.DrawString(quantity, fontPlant, brush, new PointF(80, 610));

                    //fecha fifo
                    g.DrawString("FIFO DATE", fontheader2, brush, new PointF(325, 500));
                    //Fecha y hora FIFO
                    DateTime fifo = DateTime.Now;            // usa la misma zona horaria que ya usas
                    string fifoDate = fifo.ToString("MM/dd/yyyy");   // 08/14/2025
                    string fifoTime = fifo.ToString("h:mm tt");      // 12:45 AM

                    // Layout para FIFO (debajo de "FIFO DATE")
                    float RX = 320f;
                    float RY = 580f;            // debajo de "FIFO DATE"

                    // Render fiel de caracteres
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
                    // GenericTypographic drops the padding GDI+ normally adds around text, and
                    // MeasureTrailingSpaces is added to it. Only the FIFO date uses this format,
                    // so it sits tighter to RX than the time below it.
                    var sf = System.Drawing.StringFormat.GenericTypographic;
                    sf.FormatFlags |= System.Drawing.StringFormatFlags.MeasureTrailingSpaces;

                    // FIFO FECHA
                    g.DrawString(fifoDate, fontAddress, brush, new PointF(RX, RY), sf);

                    // FIFO HORA (una línea debajo)
                    g.DrawString(fifoTime, fontcalendar, brush, new PointF(RX, RY + 100));


                    g.DrawString("PO NUMBER", fontHeader, brush, new PointF(570, 500));
                    g.DrawString("000000341508", fontHeader, brush, new PointF(565, 610));

                    // SUPPLIER
                    g.DrawString("SUPPLIER (V)", fontHeader, brush, new PointF(50, 900));
                    g.DrawString("586881", fontPlant, brush, new PointF(150, 1000));

                    // SERIAL
                    g.DrawString("SERIAL NUMBER (1S):", fontHeader, brush, new PointF(50, 1220));
                    g.DrawString(serialNumber, fontData, brush, new PointF(200, 1450));

                    // LOT NUMBER
                    g.DrawString("LOT NUMBER:", fontHeader, brush, new PointF(840, 650));
                    g.DrawString(shippingDate, fontreprint, brush, new PointF(900, 770));

                    Bitmap run = GenerateCode128("P" + partNumber);
                    Rectangle runRectangle = new Rectangle(840, 840, 600, 160);
                    g.DrawImage(run, runRectangle);

                    g.DrawString("FROM:", fontheader3, brush, new PointF(815, 1030));
                    g.DrawString("Av. Ejemplo 100", fontHeader, brush, new PointF(970, 1040));
                    g.DrawString("Parque Industrial Ejemplo", fontHeader, brush, new PointF(970, 1100));
                    g.DrawString("Ciudad Ejemplo CP 00000", fontHeader, brush, new PointF(970, 1150));

                    g.DrawString("TO:", fontheader3, brush, new PointF(815, 1230));
                    g.DrawString("Calle Muestra 200", fontHeader, brush, new PointF(900, 1240));
                    g.DrawString("Col. Centro Muestra", fontHeader, brush, new PointF(900, 1300));
                    g.DrawString("Ciudad Muestra, Estado.   CP 00000", fontHeader, brush, new PointF(900, 1360));

                    g.DrawString("PLANT: Q8", fontheader3, brush, new PointF(815, 1490));

                    // QR
                    Bitmap QR = GenerateBarcodePDF417(qrCode);
                    // The PDF417 is forced into a 500×500 square in the upper right, above the
                    // rule at y 640.
                    Rectangle qrPdf417Rectangle = new Rectangle(1000, 100, 500, 500);
                    g.DrawImage(QR, qrPdf417Rectangle);

                    // Líneas
                    g.DrawLine(pen, new Point(0, 485), new Point(800, 485));
                    g.DrawLine(pen, new Point(0, 880), new Point(800, 880));
                    g.DrawLine(pen, new Point(0, 1220), new Point(1600, 1220));

                    // horizontales der
                    g.DrawLine(pen, new Point(800, 640), new Point(1600, 640));
                    g.DrawLine(pen, new Point(800, 1020), new Point(1600, 1020));

                    // Verticales 
                    g.DrawLine(pen, new Point(320, 480), new Point(320, 880));
                    g.DrawLine(pen, new Point(550, 480), new Point(550, 880));
                    g.DrawLine(pen, new Point(800, 0), new Point(800, 1600));
                }
            }
            else
            {
                // Default customer layout. It uses the same P/Q/V/S barcodes as the first branch
                // with a different supplier code, an INDIVIDUAL LABEL heading and a RAN built from
                // ran. It also adds delivery fields and the Jaldavan resource image.
                using (Graphics g = Graphics.FromImage(label))
                {
                    g.Clear(Color.White);  // Fondo blanco

                    // Definir fuentes
                    Font fontTitle = new Font("Arial", 18, FontStyle.Bold);
                    Font fontText = new Font("Arial", 20, FontStyle.Bold);
                    Font fontHeader = new Font("Arial", 25, FontStyle.Bold);
                    Font fonttitles = new Font("Arial", 35, FontStyle.Bold);
                    Font fontreprint = new Font("Arial", 50, FontStyle.Bold);
                    Font fontData = new Font("Arial", 60, FontStyle.Bold);
                    Font fontPlant = new Font("Arial", 70, FontStyle.Bold);
                    Brush brush = new SolidBrush(Color.Black);
                    Pen pen = new Pen(Color.Black, 5);
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                    g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;

                    // Fecha y hora
                    DateTime now = DateTime.Now;
                    string fecha = now.Date.ToString("yyyy-MM-dd");
                    string hora = now.TimeOfDay.ToString(@"hh\:mm\:ss");

                    // PART NUMBER
                    g.DrawString("PART NO:", fontHeader, brush, new PointF(50, 80));
                    g.DrawString("(P)", fontHeader, brush, new PointF(50, 110));
                    Console.WriteLine("CLIENTE AL Q VA: " + cardcode);

                    // Only this card code adds a bracketed tag beside the part number heading.
                    if (cardcode == "C026")
                    {
                        g.DrawString("[BRASIL]", fontHeader, brush, new PointF(950, 80));
                    }

                    g.DrawString(partNumber, fontPlant, brush, new PointF(250, 50));
                Bitmap part = GenerateCode128("P" + partNumber);
                    Rectangle partRect = new Rectangle(150, 160, 800, 200);
                    g.DrawImage(part, partRect);

                    // QUANTITY
                    g.DrawString("QUANTITY:", fontHeader, brush, new PointF(50, 420));
                    g.DrawString("(Q)", fontHeader, brush, new PointF(50, 450));
                    g.DrawString(quantity, fontPlant, brush, new PointF(250, 450));
                    Bitmap quant = GenerateCode128("Q" + quantity);
                    Rectangle quantRect = new Rectangle(150, 550, 500, 200);
                    g.DrawImage(quant, quantRect);

                    // SUPPLIER
                    g.DrawString("SUPPLIER:", fontHeader, brush, new PointF(50, 820));
                    g.DrawString("(V)", fontHeader, brush, new PointF(50, 850));
                    g.DrawString("40131", fontPlant, brush, new PointF(250, 850));
                    Bitmap sup = GenerateCode128("V40131");
                    Rectangle supRect = new Rectangle(100, 950, 500, 200);
                    g.DrawImage(sup, supRect);

                    // SERIAL
                    g.DrawString("SERIAL:", fontHeader, brush, new PointF(50, 1220));
                    g.DrawString("(S)", fontHeader, brush, new PointF(50, 1250));
                    g.DrawString("S" + serialNumber, fonttitles, brush, new PointF(250, 1250));
                    Bitmap serialNUM = GenerateCode128("S" + serialNumber);
                    Rectangle serialRectangle = new Rectangle(150, 1350, 900, 200);
                    g.DrawImage(serialNUM, serialRectangle);

                    // INDIVIDUAL LABEL
                    g.DrawString("INDIVIDUAL", fontData, brush, new PointF(1100, 100));
                    g.DrawString("LABEL", fontData, brush, new PointF(1220, 200));

                    // DESCRIPTION
                    g.DrawString("DESC", fontHeader, brush, new PointF(900, 450));
                    g.DrawString(description, fontHeader, brush, new PointF(1000, 460));

                    // RAN PO y Linea
                    g.DrawString("RAN", fontHeader, brush, new PointF(920, 580));
                    g.DrawString("(A)", fontHeader, brush, new PointF(920, 630));
                    // The text and its barcode both put A00 before ran, so ran 1234 gives A001234.
                    g.DrawString("A00" + ran, fonttitles, brush, new PointF(1050, 560));

                    Bitmap run = GenerateCode128("A00" + ran);
                    Rectangle runRectangle = new Rectangle(1040, 630, 400, 160);
                    g.DrawImage(run, runRectangle);
                    // DELIVERY PLAN

                    g.DrawString("PLAN", fontText, brush, new PointF(830, 900));
                    g.DrawString("DELIVERY", fontText, brush, new PointF(830, 950));
                    g.DrawString("DATE", fontText, brush, new PointF(830, 1000));

                    g.DrawString("KM", fontText, brush, new PointF(990, 900));
                    // shippingDate is printed raw here, without the normalisation applied in the
                    // first layout.
                    g.DrawString(shippingDate, fontText, brush, new PointF(990, 950));

                    // QR
                    Bitmap qr = GenerateBarcodeQR(qrCode);

                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                    g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;

                    // This QR is stretched into 360×500, much taller than wide, in the lower-right
                    // cell right of the x=1150 rule.
                    Rectangle qrPdf417Rectangle = new Rectangle(1200, 1000, 360, 500);
                    g.DrawImage(qr, qrPdf417Rectangle);

                    // Líneas
                    g.DrawLine(pen, new Point(0, 400), new Point(1600, 400));
                    g.DrawLine(pen, new Point(0, 800), new Point(1600, 800));
                    g.DrawLine(pen, new Point(0, 1200), new Point(1150, 1200));

                    // horizontales der
                    g.DrawLine(pen, new Point(900, 550), new Point(1600, 550));
                    g.DrawLine(pen, new Point(900, 400), new Point(900, 800));
                    g.DrawLine(pen, new Point(600, 800), new Point(600, 1200));

                    // Verticales 
                    g.DrawLine(pen, new Point(1150, 800), new Point(1150, 1600));

                    // Jaldavan is copied into a new bitmap resized to 200×200 and drawn at (620,
                    // 850), between the rules at x 600 and x 1150.
                    Image Jaldavanimage = Resources.Jaldavan;

                    using (Bitmap originalImage = new Bitmap(Jaldavanimage))
                    {
                        Bitmap image = new Bitmap(originalImage, new Size(200, 200));
                        g.DrawImage(image, new Point(620, 850));
                    }

                }
            }
            return label;
        }

        /// <summary>
        /// The shorter overloads fill in defaults: no centre logo, then a size of 0, which leaves
        /// the pixel size to the writer. Callers set the printed size through DrawImage.
        /// </summary>
        private static Bitmap GenerateBarcodeQR(string data)
        {
            return GenerateBarcodeQR(data, false);
        }

        private static Bitmap GenerateBarcodeQR(string data, bool includeCenterLogo)
        {
            return GenerateBarcodeQR(data, includeCenterLogo, 0);
        }

        /// <summary>
        /// Every QR here uses error correction level H, the highest QR level, which tolerates about
        /// 30% of the symbol being damaged. That margin is what lets DrawCenterQrLogo cover the
        /// middle and still leave the code readable. The logo is painted onto the returned bitmap
        /// itself.
        /// </summary>
        private static Bitmap GenerateBarcodeQR(string data, bool includeCenterLogo, int qrSize)
        {
            BarcodeWriter barcodeWriter = new BarcodeWriter
            {
                Format = BarcodeFormat.QR_CODE,
                Options = new QrCodeEncodingOptions
                {
                    Margin = 0, // Eliminar márgenes en blanco externos

                    PureBarcode = true, // Generar solo el código de barras, sin texto adicional
                    ErrorCorrection = ErrorCorrectionLevel.H,
                    Width = qrSize,
                    Height = qrSize
                }

            };
            Bitmap qr = barcodeWriter.Write(data);
            if (includeCenterLogo)
            {
                DrawCenterQrLogo(qr);
            }
            return qr;
        }

        private static void DrawCenterQrLogo(Bitmap qr)
        {
            // Paints the LO2 resource, cropped to its visible pixels, on a white badge in the
            // centre of qr. Nothing happens when qr or LO2 is null.
            if (qr == null || Resources.LO2 == null) return;

            using (Graphics g = Graphics.FromImage(qr))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                Rectangle sourceBounds = GetVisibleImageBounds(Resources.LO2);
                float sourceRatio = sourceBounds.Width / (float)Math.Max(1, sourceBounds.Height);

                // Mantiene la media lectura: el logo queda centrado y pequeno,
                // pero permite que los logos cuadrados usen un poco mas de espacio.
                int maxWidth = Math.Max(1, Math.Min(qr.Width, qr.Height) / 4);
                int maxHeight = Math.Max(1, Math.Min(qr.Width, qr.Height) / 4);
                // Both limits are a quarter of the shorter QR side, 107 for a 430 px QR. A cropped
                // 300×150 logo (ratio 2) becomes 107×53. A 150×300 logo (ratio 0.5) first gives
                // 107×214, which exceeds the height limit, so it becomes 53×107.
                int logoWidth = maxWidth;
                int logoHeight = (int)(logoWidth / sourceRatio);
                if (logoHeight > maxHeight)
                {
                    logoHeight = maxHeight;
                    logoWidth = (int)(logoHeight * sourceRatio);
                }
                // Padding is logoWidth divided by 18, clamped to 2 to 5. For a 107×53 logo on 430
                // px, the padding is 5 and the badge is (156, 183, 117, 63).
                int padding = Math.Max(2, Math.Min(5, logoWidth / 18));

                Rectangle badge = new Rectangle(
                    (qr.Width - logoWidth) / 2 - padding,
                    (qr.Height - logoHeight) / 2 - padding,
                    logoWidth + padding * 2,
                    logoHeight + padding * 2);

                using (Brush background = new SolidBrush(Color.White))
                {
                    // The badge is filled first, so QR modules do not show through transparent or
                    // pale parts of the logo.
                    g.FillRectangle(background, badge);
                }

                Rectangle logoDestination = new Rectangle(
                    (qr.Width - logoWidth) / 2,
                    (qr.Height - logoHeight) / 2,
                    logoWidth,
                    logoHeight);
                // Drawing from sourceBounds crops away the empty margin, so the visible part of
                // the logo, not its whole canvas, fills the destination.
                g.DrawImage(Resources.LO2, logoDestination, sourceBounds, GraphicsUnit.Pixel);
            }
        }

        /// <summary>
        /// Returns the smallest rectangle holding every visible pixel: alpha above 10 and not near
        /// white, meaning not all of R, G and B are 245 or more. Every pixel is read with GetPixel,
        /// so the cost grows with image area and is paid on each logo draw. With no visible pixel,
        /// the whole image is returned so the caller still gets a usable source; a null image gives
        /// Rectangle.Empty.
        /// </summary>
        private static Rectangle GetVisibleImageBounds(Bitmap image)
        {
            if (image == null) return Rectangle.Empty;

            int minX = image.Width;
            int minY = image.Height;
            int maxX = -1;
            int maxY = -1;

            for (int y = 0; y < image.Height; y++)
            {
                for (int x = 0; x < image.Width; x++)
                {
                    Color pixel = image.GetPixel(x, y);
                    bool visible = pixel.A > 10 && !(pixel.R >= 245 && pixel.G >= 245 && pixel.B >= 245);
                    if (!visible) continue;

                    if (x < minX) minX = x;
                    if (y < minY) minY = y;
                    if (x > maxX) maxX = x;
                    if (y > maxY) maxY = y;
                }
            }

            if (maxX < minX || maxY < minY) return new Rectangle(0, 0, image.Width, image.Height);
            // FromLTRB takes exclusive right and bottom edges, hence the +1: visible pixels from x
            // 20 to 179 give a width of 160.
            return Rectangle.FromLTRB(minX, minY, maxX + 1, maxY + 1);
        }

        /// <summary>
        /// PDF417 with no margin or text and automatic compaction, which lets the encoder choose
        /// text, byte or numeric modes for each part of the data. The printed size comes from the
        /// caller's destination rectangle.
        /// </summary>
        private static Bitmap GenerateBarcodePDF417(string data)
        {
            var barcodeWriter = new BarcodeWriter
            {
                Format = BarcodeFormat.PDF_417,
                Options = new PDF417EncodingOptions
                {
                    Margin =  0, // Eliminar márgenes en blanco externos

                    PureBarcode = true, // Generar solo el código de barras, sin texto adicional

                    Compaction = ZXing.PDF417.Internal.Compaction.AUTO
                }
            };
            return barcodeWriter.Write(data);
        }
}
