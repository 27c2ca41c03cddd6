/*
 * Builds one product label as a table of positioned elements and prints it on a page. PrintLabel
 * is a PrintPage handler. It picks the label size and fills the shared datosEtiqueta table from
 * Program.area, Program.modo and Program.trazabilidad, and draws a logo for some areas. It then
 * walks the table row by row, converting millimetres to inches and drawing text, QR, Data Matrix
 * or Code 128 elements. GenerateQRCode and GenerateDataMatrix turn a row's text into bitmaps that
 * the loop scales into the row's box. Several serials embed the contador field, so it must hold
 * the intended value before printing starts.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using ZXing;
using ZXing.Common;
using ZXing.QrCode.Internal;
using BelreVex.Classes_Modelo_labels;
using System.Data.SQLite;
using static BelreVex.ServidorVision;



namespace BelreVex
{
    public partial class MenuOperador : BaseScaledForm
    {
        /// <summary>
        /// The layout blocks below run in sequence and are not exclusive, so when several match,
        /// the last one wins and replaces both the size and datosEtiqueta. When none match, the
        /// size comes from Program.ancho and Program.alto, and the loop draws whatever
        /// datosEtiqueta already held.
        /// </summary>
        private void PrintLabel(object sender, PrintPageEventArgs e)
        {
            // Resolución de la impresora para códigos de barras
            float puntosPorMm = 8f;
            // 8 dots per millimetre times 25.4 gives 203.2 dots per inch. Only the BARCODE case
            // uses it, to size the Code 128 bitmap in printer dots.
            float puntosPorPulgada = puntosPorMm * 25.4f;

            // Configuración de impresión
            double etiquetaAncho = 0;
            double etiquetaAlto = 0;
            // These millimetre defaults survive only when no block below sets its own size.
            etiquetaAncho = Convert.ToDouble(Program.ancho);
            etiquetaAlto = Convert.ToDouble(Program.alto);
            if (Program.area == "HighlandOpal" || Program.area == "Highland" || Program.area == "XQ")
            {

                etiquetaAncho = 40;
                etiquetaAlto = 15;

                Console.WriteLine(etiquetaAlto);
                datosEtiqueta = new DataTable();

                string modeloDato = "EX1";
                DateTime fechaActual = DateTime.Now;
                // Substring(2, 2) keeps the last two digits of the four-digit year.
                string anio = fechaActual.Year.ToString().Substring(2, 2);
                // The day of the year is padded to three digits, so day 5 becomes "005" and this
                // part of the serial keeps a fixed width.
                string diaJuliano = fechaActual.DayOfYear.ToString("D3");

                // Determinar el último dígito del modelo
                string ultimoDigitoModelo = string.Empty;
                if (!string.IsNullOrEmpty(Program.modelo))
                {
                    // The last character of modelo, for example "7" for a modelo ending in 7. It
                    // stays empty when modelo is null or empty, and the serial is then one
                    // character shorter.
                    ultimoDigitoModelo = Program.modelo.Substring(Program.modelo.Length - 1, 1);
                }

                // Construir el serial final
                string serial = modeloDato + anio + diaJuliano + ultimoDigitoModelo + contador;

                // Serial trace for day 45, a modelo ending in 7 and contador 12: EX1, two year
                // digits, 045, 7, 12. XQ joins the part and batch fields with a colon, while
                // Highland and HighlandOpal use a hyphen.
                string PNtexto = "";
                if (Program.area == "XQ") PNtexto = "P" + Program.modelo + ":1T" + serial;
                else PNtexto = "P" + Program.modelo + "-1T" + serial;

                // Column order must match the positional values in each Rows.Add below. The values
                // are the text, X and Y in millimetres, the box width and height in millimetres,
                // the element type, the font name and the font size in points.
                datosEtiqueta.Columns.Add("Texto", typeof(string));
                datosEtiqueta.Columns.Add("DimXDato", typeof(float));
                datosEtiqueta.Columns.Add("DimYDato", typeof(float));
                datosEtiqueta.Columns.Add("TamXDato", typeof(float));
                datosEtiqueta.Columns.Add("TamYDato", typeof(float));
                datosEtiqueta.Columns.Add("Tipo", typeof(string));
                datosEtiqueta.Columns.Add("Font", typeof(string));
                datosEtiqueta.Columns.Add("FontNumber", typeof(float));

                // The QR box takes 10 by 10 mm at the left edge, and every text row starts at
                // about 13 mm, to its right.
                datosEtiqueta.Rows.Add(PNtexto, 1.5f, 3.5f, 10f, 10f, "QR", "Arial Narrow", 5.3f);

                datosEtiqueta.Rows.Add("Part Number (P):", 13.2f, 1.4f, 9.4f, 1.9f, "TEXTO", "Arial Narrow", 4.2f);
                datosEtiqueta.Rows.Add(Program.modelo, 13.2f, 3.1f, 4.2f, 2.2f, "TEXTO", "Arial Narrow", 5.3f);

                datosEtiqueta.Rows.Add("Batch Number (1T):", 13.2f, 5.5f, 10.8f, 1.9f, "TEXTO", "Arial Narrow", 4.2f);
                datosEtiqueta.Rows.Add(serial, 13.2f, 7.6f, 4.2f, 2.2f, "TEXTO", "Arial Narrow", 5.3f);

                datosEtiqueta.Rows.Add("Part Description:", 13.2f, 9.9f, 8.9f, 1.9f, "TEXTO", "Arial Narrow", 4.2f);

                float offsetX = 13.1f;                           // Offset en X
                float amplitudX = 40f;                          // Ancho del texto
                float fontDefault = 5.3f;                       // Font para la mayoría
                float fontRana = 3.8f;                          // Font para textos largos
                float fontMuyLarga = 3.73f;                       // Font para textos MUY largos
                string letranarrow = "Arial Naroow";

                // The description must not be null, because its Length drives the font choice
                // below.
                string descripcion = ConsultaModelo.ObtenerDescripcionLabel(Program.modelo);

                float fontDinamico = fontDefault;

                // The two thresholds stack. A 30-character description gets 3.8 pt at X 12.8 mm. A
                // 40-character one passes both checks and ends at 3.73 pt at X 12.6 mm (13.1 − 0.3
                // − 0.2), so longer text shrinks and shifts slightly left.
                if (descripcion.Length > 27)
                {
                    fontDinamico = fontRana;
                    offsetX -= 0.3f;
                }

                if (descripcion.Length > 38)
                {
                    fontDinamico = fontMuyLarga;
                    offsetX -= 0.2f;
                }

                // En tu datosEtiqueta.Rows.Add se usan los campos definidos:
                datosEtiqueta.Rows.Add(descripcion, offsetX, 12f, amplitudX, 2.2f, "TEXTO", "Arial Narrow", fontDinamico);

            }

            if (Program.area == "OPAL" || Program.area == "OPALV2")
            {
                // OPALV2 uses a 40 by 15 mm label with larger elements, and plain OPAL uses a 30
                // by 10 mm label.
                bool esV2 = Program.area == "OPALV2";

                etiquetaAncho  = esV2 ? 40d : 30d;
                etiquetaAlto   = esV2 ? 15d : 10d;

                datosEtiqueta = new DataTable();

                string modeloK50 = "EX1";
                DateTime fechaActualK50 = DateTime.Now;
                string anio = fechaActualK50.Year.ToString().Substring(2, 2);
                string diaJuliano = fechaActualK50.DayOfYear.ToString("D3");
                string UltimoDigitoModelo = string.Empty;
                if (!string.IsNullOrEmpty(Program.modelo))
                {
                    UltimoDigitoModelo = Program.modelo.Substring(Program.modelo.Length - 1, 1);
                }
                string serial = modeloK50 + anio + diaJuliano + UltimoDigitoModelo + contador;

                // Both OPAL variants separate the part and batch fields with a colon.
                string texto = "P" + Program.modelo + ":1T" + serial;

                datosEtiqueta.Columns.Add("Texto"     , typeof(string));
                datosEtiqueta.Columns.Add("DimXDato"  , typeof(float));
                datosEtiqueta.Columns.Add("DimYDato"  , typeof(float));
                datosEtiqueta.Columns.Add("TamXDato"  , typeof(float));
                datosEtiqueta.Columns.Add("TamYDato"  , typeof(float));
                datosEtiqueta.Columns.Add("Tipo"      , typeof(string));
                datosEtiqueta.Columns.Add("Font"      , typeof(string));
                datosEtiqueta.Columns.Add("FontNumber", typeof(float));

                if (esV2)
                {
                    //              Texto                       DimX  DimY   QR size  QRSizeX FQRSizeY  tipo    font           fontsize
                    datosEtiqueta.Rows.Add(texto, 1.4f, 2.5f, 10f, 10f, "QRDM", "Arial Narrow", 4.8f);
                    datosEtiqueta.Rows.Add("(P)" + Program.modelo, 12.3f, 3.0f,  17.0f, 2.8f, "TEXTO",  "Arial Narrow", 5.0f);
                    datosEtiqueta.Rows.Add("(1T)" + serial, 12.3f, 7.2f,  17.0f, 2.8f, "TEXTO",  "Arial Narrow", 5.0f);
                }
                else
                {
                    datosEtiqueta.Rows.Add(texto, 1.2f,  1.5f,  7.0f, 7.0f, "QRDM", "Arial Narrow", 4.2f);
                    datosEtiqueta.Rows.Add("(P)" + Program.modelo, 9.3f, 1.3f, 13.0f, 2.2f, "TEXTO",  "Arial Narrow", 4.2f);
                    datosEtiqueta.Rows.Add("(1T)" + serial, 9.3f, 4.5f, 13.0f, 2.2f, "TEXTO",  "Arial Narrow", 4.2f);
                }
            }
        
            // This block tests Program.modo rather than area, so it can replace an area layout
            // chosen above.
            if (Program.modo == "FRONTIER")
            {
                etiquetaAncho = 30;
                etiquetaAlto = 15;

                datosEtiqueta = new DataTable();
                datosEtiqueta.Columns.Add("Texto", typeof(string));
                datosEtiqueta.Columns.Add("DimXDato", typeof(float));
                datosEtiqueta.Columns.Add("DimYDato", typeof(float));
                datosEtiqueta.Columns.Add("TamXDato", typeof(float));
                datosEtiqueta.Columns.Add("TamYDato", typeof(float));
                datosEtiqueta.Columns.Add("Tipo", typeof(string));
                datosEtiqueta.Columns.Add("Font", typeof(string));
                datosEtiqueta.Columns.Add("FontNumber", typeof(float));

                // --- Datos de texto para impresión ---
                string modeloLimpio = Program.modelo;
                string fechaHoy = DateTime.Now.ToString("MM/dd/yyyy");

                // modelo needs at least five characters, or Substring throws. For example,
                // ABCDE123 gives the text "ABCDE 123+" followed by today's date in MM/dd/yyyy
                // form.
                string QRdata = $"{modeloLimpio.Substring(0,5)} {modeloLimpio.Substring(5)}+{fechaHoy}";


                string PN = $"{modeloLimpio.Substring(0, 5)} {modeloLimpio.Substring(5)}";

                // The QR case ignores the font fields, so only position and box size matter for
                // this row.
                datosEtiqueta.Rows.Add(QRdata,      20.4f, 6.6f, 7.1f, 7.1f, "QR",    "Arial", 0.34f);
                datosEtiqueta.Rows.Add("FIN INST-D ASSY", 2.1f, 2.7f, 20.1f, 3.9f, "TEXTO", "ZEBRA Swiss Unicode", 7.1f);
                datosEtiqueta.Rows.Add(PN,   2.1f, 5.8f, 15.9f, 4.1f, "TEXTO", "ZEBRA Swiss Unicode",         7.6f);
                datosEtiqueta.Rows.Add(fechaHoy, 2.1f,  8.5f, 11.6f, 4.1f, "TEXTO", "ZEBRA Swiss Unicode", 7.6f);
            }

            // This layout holds a single 9.4 mm QR on a 15 mm square label and needs both
            // conditions to be true.
            if(Program.modo == "INYECCION" && Program.trazabilidad == "SI")
            {
                etiquetaAncho = 15;
                etiquetaAlto = 15;

                datosEtiqueta = new DataTable();
                datosEtiqueta.Columns.Add("Texto", typeof(string));
                datosEtiqueta.Columns.Add("DimXDato", typeof(float));
                datosEtiqueta.Columns.Add("DimYDato", typeof(float));
                datosEtiqueta.Columns.Add("TamXDato", typeof(float));
                datosEtiqueta.Columns.Add("TamYDato", typeof(float));
                datosEtiqueta.Columns.Add("Tipo", typeof(string));
                datosEtiqueta.Columns.Add("Font", typeof(string));
                datosEtiqueta.Columns.Add("FontNumber", typeof(float));

                // ultimoSerial is padded to four digits, so 7 becomes 0007. The four fields are
                // joined with plus signs.
                string QRdata = Program.modelo + "+" + Program.WO + "+" + Program.lote + "+" + ultimoSerial.ToString("D4");

                //     Dat  dimx   dimy    taX     taY     QR  arial   10
                datosEtiqueta.Rows.Add(QRdata, 3.3f, 4.2f, 9.4f, 9.4f, "QR","Arial", 0.34f);
            }

            if(Program.area == "L21C")
            {
                etiquetaAncho = 20;
                etiquetaAlto = 22;

                datosEtiqueta = new DataTable();
                datosEtiqueta.Columns.Add("Texto", typeof(string));
                datosEtiqueta.Columns.Add("DimXDato", typeof(float));
                datosEtiqueta.Columns.Add("DimYDato", typeof(float));
                datosEtiqueta.Columns.Add("TamXDato", typeof(float));
                datosEtiqueta.Columns.Add("TamYDato", typeof(float));
                datosEtiqueta.Columns.Add("Tipo", typeof(string));
                datosEtiqueta.Columns.Add("Font", typeof(string));
                datosEtiqueta.Columns.Add("FontNumber", typeof(float));
                // Only this layout adds an angle column. The drawing loop checks that the column
                // exists and treats a missing or null angle as 0.
                datosEtiqueta.Columns.Add("angle", typeof(float));

                string descripcion = ConsultaModelo.ObtenerDescripcionLabel(Program.modelo);
                // The text is rotated 270 degrees about its own anchor at (3.7, 21) mm, so the
                // model text runs upward along the left edge.
                datosEtiqueta.Rows.Add(Program.modelo, 3.7f, 21f, 4.2f, 2.2f, "TEXTO", "Arial Narrow", 9f, 270f);
                string QRdata = Program.modelo + "-" + descripcion +"-" +contador;
                Console.WriteLine("MASK "+ QRdata);
                datosEtiqueta.Rows.Add(QRdata, 8f, 12f, 7f, 7f, "QR", "Arial Narrow", 5.3f,0);
                // The 45 pt glyph is drawn from Y −4 mm, so its layout box starts above the
                // label's top edge.
                datosEtiqueta.Rows.Add("□", 4.1f, -4f, 11f, 11f, "TEXTO", "Arial Narrow", 45f, 0);
                datosEtiqueta.Rows.Add(descripcion, 8.5f, 4.2f, 4.2f, 2.2f, "TEXTO", "Arial Narrow", 10f, 0f);
            }

            // Calcular tamaño en pulgadas
            float etiquetaAnchoPuilgadas = (float)(etiquetaAncho / 25.4);
            // For example, 40 mm / 25.4 ≈ 1.575 in and 15 mm ≈ 0.591 in. The white fill below
            // covers exactly this area.
            float etiquetaAltoPuilgadas = (float)(etiquetaAlto / 25.4);

            // After PageUnit is set to Inch, every coordinate passed to g is in inches. Font sizes
            // stay in points because each Font is created with GraphicsUnit.Point.
            Graphics g = e.Graphics;

            // Configurar impresora en pulgadas
            g.PageUnit = GraphicsUnit.Inch;

            // Dibujar el fondo
            g.FillRectangle(Brushes.White, 0, 0, etiquetaAnchoPuilgadas, etiquetaAltoPuilgadas);
            g.DrawRectangle(Pens.White, 0, 0, etiquetaAnchoPuilgadas, etiquetaAltoPuilgadas);

            // Factor de conversión de mm a pulgadas
           float mmToInch = 1 / 25.4f;

            // === Agregar logo a la derecha según el área ===

            if (Program.area == "OPALV2")
            {
                // The logo sits to the right of the texts. It starts at 29.4 mm and is 9.6 mm
                // wide, so it ends at 39 mm, inside the 40 mm label.
                float imgWidth = 9.6f;
                float imgHeight = 10.5f;
                float posX = 29.4f; // lado derecho
                float posY = 2f;

                Image logoPrivibex = BelreVex.Properties.Resources.PRIVIBEX;
                g.DrawImage(logoPrivibex, posX * mmToInch, posY * mmToInch, imgWidth * mmToInch, imgHeight * mmToInch);
            }
            else if (Program.area == "OPAL") 
            {
                // It ends at 29.5 mm (22.8 + 6.7), just inside the 30 mm OPAL label.
                float imgWidth = 6.7f;
                float imgHeight = 7.5f;
                float posX = 22.8f; // posición absoluta fija en X
                float posY = 1;

                Image logoPrivibex = BelreVex.Properties.Resources.PRIVIBEX;
            
                g.DrawImage(logoPrivibex, posX * mmToInch, posY * mmToInch, imgWidth * mmToInch, imgHeight * mmToInch);
            }

            else if (Program.area == "HighlandOpal" || Program.area == "Highland" || Program.area == "XQ")
            {
                float imgWidth = 10.5f;
                float imgHeight = 10.4f;
                float posX = 27.8f; // posición absoluta fija en X
                float posY = 1.8f;

                Image logoPrivibex = BelreVex.Properties.Resources.PRIVIBEX;

                // These quality settings are set before any per-row Save, so they also stay in
                // force for every row drawn afterwards.
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;

                // Dibujar escalado manteniendo absoluto en X
                g.DrawImage(logoPrivibex, posX * mmToInch, posY * mmToInch, imgWidth * mmToInch, imgHeight * mmToInch);
            }



            // === Agregar texto y QR ===
            foreach (DataRow row in datosEtiqueta.Rows)
            {
                string texto = row["Texto"] as string;
                // The lookup by "dimXDato" finds "DimXDato" because DataRow name lookup falls back
                // to a case-insensitive match. Each millimetre value becomes inches, for example
                // 13.2 mm becomes 0.52 in.
                float dimX = Convert.ToSingle(row["dimXDato"]) * mmToInch;
                float dimY = Convert.ToSingle(row["dimYDato"]) * mmToInch;
                float tamX = Convert.ToSingle(row["tamXDato"]) * mmToInch;
                float tamY = Convert.ToSingle(row["tamYDato"]) * mmToInch;
                string tipo = row["Tipo"].ToString();
                string fontern = row["Font"] as string;
                // A null FontNumber falls back to 8 pt in the text cases.
                float? fontSize = row["FontNumber"] == DBNull.Value ? (float?)null : Convert.ToSingle(row["FontNumber"]);

                // Tables without an angle column draw every row unrotated.
                float angle = row.Table.Columns.Contains("angle") && row["angle"] != DBNull.Value? Convert.ToSingle(row["angle"]) : 0f;
                // Guardar el estado original del dibujo

                var oldState = g.Save();

                Console.WriteLine("ANGULO DEL INDICE  " +angle);

                // Rotation pivots on the element's anchor: translate to it, rotate, then translate
                // back. The Save before this step and the Restore at the end of the iteration keep
                // one row's rotation from affecting the next row.
                if (angle != 0f)
                {
                    // Usar las dimensiones en pulgadas (dimX, dimY) para trasladar
                    float centroX = dimX;
                    float centroY = dimY;

                    g.TranslateTransform(centroX, centroY);
                    g.RotateTransform(angle);
                    g.TranslateTransform(-centroX, -centroY);
                }

                switch (tipo)
                {
                    // Text is always bold. If the named font is not installed, GDI+ substitutes a
                    // default family.
                    case "TEXTO":

                        // Cargar la fuente personalizada

                        Font customFont = new Font(fontern ?? "Arial", fontSize ?? 8f, FontStyle.Bold ,GraphicsUnit.Point);

                        // Dibujar el texto
                        g.DrawString(texto, customFont, Brushes.Black,


                            dimX, dimY);
                        break;
                    // This case ignores the row text and prints the current date as yyyyMMdd. No
                    // layout built in this method uses this type.
                    case "FECHA":

                        string fecha = DateTime.Now.ToString("yyyyMMdd");
                        Font fuente = new Font(fontern ?? "Arial", fontSize ?? 8f, FontStyle.Bold, GraphicsUnit.Point);


                        g.DrawString(fecha, fuente, Brushes.Black, dimX, dimY);
                        break;
                    // The 131-pixel bitmap is scaled into the row's box, so 10 mm becomes about
                    // 0.394 in square. The using block disposes the bitmap after drawing.
                    case "QR":
                        using (var qrImage = GenerateQRCode(texto))
                        {
                            g.DrawImage(qrImage, dimX , dimY , tamX, tamY);
                        }
                        break;
                    case "QRDM":
                        using (var qrImage = GenerateDataMatrix(texto))
                        {
                            g.DrawImage(qrImage, dimX , dimY , tamX , tamY );
                        }
                        break;

                    // Code 128 is rendered at printer resolution. A 10 mm width is 0.394 in ×
                    // 203.2 ≈ 80 dots, and that bitmap is then drawn back into the same box.
                    case "BARCODE":
                        var barcodeWriter = new ZXing.BarcodeWriter
                        {
                            Format = ZXing.BarcodeFormat.CODE_128,
                            Options = new ZXing.Common.EncodingOptions
                            {
                                Width = (int)(tamX * puntosPorPulgada),
                                Height = (int)(tamY * puntosPorPulgada),
                                Margin = 0,
                                PureBarcode = true
                            }
                        };
                        using (var barcodeImage = barcodeWriter.Write(texto))
                        {
                            g.DrawImage(barcodeImage, dimX, dimY, tamX , tamY );
                        }
                        break;
                }

                // Restoring here undoes this row's rotation. It does not undo settings made before
                // the loop.
                g.Restore(oldState);
            }
        }

        /// <summary>
        /// Encodes data as a QR code with error correction level H and UTF-8 text and renders it at
        /// 300×300 with no quiet zone. It then resamples the image to 131×131 and disposes the
        /// large bitmap. The caller owns the returned bitmap and must dispose it.
        /// </summary>
        private static Bitmap GenerateQRCode(string data)
        {
            // 1) Configurar EncodingOptions igual que en VB (Margin 0, PureBarcode)
            var options = new EncodingOptions
            {
                Width = 300,
                Height = 300,
                Margin = 0,
                PureBarcode = true
            };
            // Error Correction H
            options.Hints.Add(
                ZXing.EncodeHintType.ERROR_CORRECTION,
                ErrorCorrectionLevel.H
            );
            // CharacterSet UTF-8
            options.Hints.Add(
                ZXing.EncodeHintType.CHARACTER_SET,
                "UTF-8"
            );

            // 2) Crear BarcodeWriter con formato QR_CODE
            var writer = new ZXing.BarcodeWriter
            {
                Format = ZXing.BarcodeFormat.QR_CODE,
                Options = options
            };

            // 3) Generar el bitmap original
            Bitmap rawImage = writer.Write(data);

            // 4) Redimensionar a 131×131
            int newSize = 131;
            // The Bitmap(Image, Size) constructor draws a new scaled copy, which is why the source
            // can be disposed right after.
            var resizedImage = new Bitmap(rawImage, new Size(newSize, newSize));

            // Liberar el bitmap original
            rawImage.Dispose();

            return resizedImage;
        }

        /// <summary>
        /// Uses the same pipeline as GenerateQRCode, but produces a Data Matrix symbol with the
        /// ISO-8859-1 character set and adds no error-correction hint.
        /// </summary>
        private static Bitmap GenerateDataMatrix(string data)
        {
            // 1) Configurar EncodingOptions igual que el QR, pero con charset ISO-8859-1
            var options = new EncodingOptions
            {
                Width = 300,
                Height = 300,
                Margin = 0,
                PureBarcode = true
            };
            options.Hints.Add(
                ZXing.EncodeHintType.CHARACTER_SET,
                "ISO-8859-1"
            );

            // 2) Crear BarcodeWriter con formato DATA_MATRIX
            var writer = new ZXing.BarcodeWriter
            {
                Format = ZXing.BarcodeFormat.DATA_MATRIX,
                Options = options
            };

            // 3) Generar el bitmap original
            Bitmap rawImage = writer.Write(data);

            // 4) Redimensionar a 131×131
            int newSize = 131;
            // The output has the same fixed 131-pixel size as the QR path, so both symbol types
            // are scaled the same way when drawn.
            var resizedImage = new Bitmap(rawImage, new Size(newSize, newSize));

            // Liberar el bitmap original si ya no se necesita
            rawImage.Dispose();

            return resizedImage;
        }
    }
}
