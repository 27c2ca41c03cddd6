/*
 * Prints one product label on a chosen or slot-1 printer and records the result.
 * ImprimirEtiquetaIndividualCoreAsync sets the page size from Program.area and Program.modo,
 * fetches a counter for counter-based areas, and calls PrintDocument.Print. During that call
 * PrintLabel rebuilds the layout DataTable and draws it, and PrintDocument_EndPrint records
 * whether the job was cancelled. Once Print returns, the counter is stored, and when requested
 * RegistrarLogImpresionIndividualAsync writes a log entry from the fields the print left behind.
 * The fields contador, datosEtiqueta, _lastSingleLabelQr and _activeSinglePrinterName carry state
 * between these steps, so the core method must fill contador before Print, and both methods' area
 * checks must agree on the label size.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using System.Drawing.Printing;
using System.Data;
using BelreVex.Classes_Modelo_labels;
using System.Resources;
using System.Drawing;
using ZXing.Common;
using ZXing;
using System.Drawing.Drawing2D;
using BelreVex.Classes_Modelo_labels.Printing;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace BelreVex
{
    public partial class MenuOperador : BelreVex.Classes_Modelo_labels.BaseScaledForm
    {
        /// <summary>
        /// When registrarBotonManual is true, both the success and the failure path write an entry
        /// to the print log. When it is false, only the counter insert and the toast happen.
        /// </summary>
        private async Task ImprimirEtiquetaIndividualCoreAsync(string printerName, bool registrarBotonManual = false)
        {
            PrintDocument printDocument = new PrintDocument();
            // Resetting contador and the last QR first stops a previous label's counter or QR text
            // from reaching this print or its log entry when the current branch fetches no
            // counter, as in FRONTIER or INYECCION.
            contador = "";
            _lastSingleLabelQr = null;

            // Si no se indica impresora, se usa la asignada al slot 1.
            _activeSinglePrinterName = string.IsNullOrWhiteSpace(printerName)
                ? Program.GetSinglePrinterForSlot(1)
                : printerName;
            // The chosen printer is kept in a field so that the log entry names the printer
            // actually used, including the slot-1 fallback.
            printDocument.PrinterSettings.PrinterName = _activeSinglePrinterName;

            double anchoMm = 0;
            double altoMm = 0;
            // These are the default width and height in millimetres. They apply only when none of
            // the area or mode branches below overrides them.
            anchoMm = Convert.ToDouble(Program.ancho);
            altoMm = Convert.ToDouble(Program.alto);



            // The branches below are independent ifs, not else-ifs, so when more than one matches,
            // the last one sets the size. For example, modo FRONTIER combined with area L21C ends
            // at 20×22 mm.
            if (Program.area == "HighlandOpal" || Program.area == "Highland" || Program.area == "XQ")
            {
                anchoMm = 40;
                altoMm = 15;
                if (datosEtiqueta != null)
                {
                    // Rows from the previous label are dropped. PrintLabel builds a new table for
                    // these areas in any case.
                    datosEtiqueta.Rows.Clear();
                }
                // The counter is fetched before printing because PrintLabel embeds it in the batch
                // number and the QR text. It is stored only after Print returns without an
                // exception.
                contador = await ConsultaModelo.ObtenerContadorAsync(Program.modelo);
            }
            
            if (Program.area == "OPAL")
            {
                anchoMm = 30;
                altoMm = 10;
                if (datosEtiqueta != null)
                {
                    datosEtiqueta.Rows.Clear();
                }
                contador = await ConsultaModelo.ObtenerContadorAsync(Program.modelo);
            }

            if (Program.area == "OPALV2")
            {
                anchoMm = 40;
                altoMm = 15;
                if (datosEtiqueta != null)
                {
                    datosEtiqueta.Rows.Clear();
                }
                contador = await ConsultaModelo.ObtenerContadorAsync(Program.modelo);
            }
            
            // FRONTIER is keyed on Program.modo, not the area, and fetches no counter. contador
            // therefore stays empty, and nothing is inserted after printing unless an area branch
            // also matched.
            if (Program.modo == "FRONTIER")
            {
                if (datosEtiqueta != null)
                {
                    datosEtiqueta.Rows.Clear();
                }
                anchoMm = 30;
                altoMm = 15;
            }
            // Injection labels with traceability are 15×15 mm. The table is not cleared here
            // because PrintLabel replaces it.
            if (Program.modo == "INYECCION" && Program.trazabilidad == "SI")
            {
                anchoMm = 15;
                altoMm = 15;
            }
            if (Program.area == "L21C")
            {
                anchoMm = 20;
                altoMm = 22;
                if (datosEtiqueta != null)
                {
                    datosEtiqueta.Rows.Clear();
                }
                contador = await ConsultaModelo.ObtenerContadorAsync(Program.modelo);
            }
            
            // Área CPK: etiqueta 20x22 mm.
            if (string.Equals(Program.area, "CPK", StringComparison.OrdinalIgnoreCase))
            {
                anchoMm = 20;
                altoMm = 22;
                if (datosEtiqueta != null)
                {
                    datosEtiqueta.Rows.Clear();
                }
                contador = await ConsultaModelo.ObtenerContadorAsync(Program.modelo);
            }

            // PaperSize takes hundredths of an inch, truncated to int. For example, 40 mm gives 40
            // / 25.4 × 100 = 157.48, which becomes 157, and 15 mm gives 59.05, which becomes 59.
            int anchoIn = (int)((anchoMm / 25.4) * 100);
            int altoIn = (int)((altoMm / 25.4) * 100);

            printDocument.DefaultPageSettings.PaperSize = new System.Drawing.Printing.PaperSize("Etiqueta", anchoIn, altoIn);

            // Both handlers attach to a new PrintDocument on each call, so repeated prints never
            // stack duplicate subscriptions.
            printDocument.EndPrint += new PrintEventHandler(PrintDocument_EndPrint);

            printDocument.PrintPage += new PrintPageEventHandler(PrintLabel);

            // StandardPrintController prints without the status dialog that the default controller
            // shows. Print then raises PrintPage and EndPrint on this thread before it returns.
            printDocument.PrintController = new StandardPrintController();

            try
            {
                // An exception from the spooler or from the drawing in PrintLabel goes straight to
                // the catch and skips the counter insert and the success log.
                printDocument.Print();

                // El contador se registra solo cuando el spooler acepta la orden de impresión.
                if (Program.area == "HighlandOpal" || Program.area == "Highland" ||
                    Program.area == "OPAL" || Program.area == "OPALV2" ||
                    Program.area == "L21C" || Program.area == "XQ" ||
                    string.Equals(Program.area, "CPK", StringComparison.OrdinalIgnoreCase))
                {
                    // int.Parse throws on an empty or non-numeric counter. That exception is
                    // caught below and shown as a print error, even though the page has already
                    // been sent.
                    int contadors = int.Parse(contador);
                    await ConsultaModelo.InsertarEtiquetaAsync(Program.modelo, contadors, false);
                }

                if (registrarBotonManual)
                    await RegistrarLogImpresionIndividualAsync("CONTADOR_REGISTRADO", "Etiqueta aceptada por spooler y contador registrado.");

                // _suppressSinglePrintToast silences this toast and the one in
                // PrintDocument_EndPrint, but not the error dialog.
                if (!_suppressSinglePrintToast)
                    MostrarMensajeTemporal("Etiqueta enviada correctamente a la impresora.", 2);
            }
            catch (Exception ex)
            {
                if (registrarBotonManual)
                    await RegistrarLogImpresionIndividualAsync("ERROR", "Error de impresión: " + ex.Message);
                MessageBox.Show("Error al imprimir la etiqueta: " + ex.Message, "Error de impresión", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds one log entry from the session values in Program and from what the last print
        /// stored: the QR text, the counter and the printer. A blank counter is logged as null. Ran
        /// is always null, the copy counts are fixed at 1 of 1, and each entry gets its own new
        /// GUID as the print lot.
        /// </summary>
        private async Task RegistrarLogImpresionIndividualAsync(string resultado, string mensaje)
        {
            // The authoriser's name is looked up only when a supervisor number is present. In that
            // case the level is also set to the fixed "Ingeniero", and otherwise both are null.
            string nombreAutorizador = string.IsNullOrWhiteSpace(Program.nominasup) ? null : ConsultaUsuarios.Encontrar(Program.nominasup);
            await ImpresionEtiquetaLogService.RegistrarAsync(new ImpresionEtiquetaLogEntry
            {
                Evento = "IMPRESION_ETIQUETA_INDIVIDUAL",
                Resultado = resultado,
                Mensaje = mensaje,
                OrigenForm = "MENUOPERADOR",
                OrigenAccion = "BOTON_IMPRIMIR_ETIQ_INDIV",
                SeleccionOrigen = "BOTON_MENUOPERADOR",
                EsExcepcion = false,
                NominaOperador = Program.nomina,
                NombreOperador = Program.nombre,
                NominaAutorizador = Program.nominasup,
                NombreAutorizador = nombreAutorizador,
                NivelAutorizador = string.IsNullOrWhiteSpace(Program.nominasup) ? null : "Ingeniero",
                Modelo = Program.modelo,
                ModeloCliente = Program.clientem,
                Area = Program.area,
                Estacion = Program.estacion,
                WorkOrder = Program.WO,
                Ran = null,
                Snp = Program.snp,
                QrGenerado = _lastSingleLabelQr,
                Contador = string.IsNullOrWhiteSpace(contador) ? null : contador,
                LoteImpresion = Guid.NewGuid().ToString(),
                CopiaNumero = 1,
                CopiasSolicitadas = 1,
                Impresora = _activeSinglePrinterName
            });
        }
        
        // Event handler for PrintDocument EndPrint event
        private void PrintDocument_EndPrint(object sender, PrintEventArgs e)
        {
            // Verificar si el evento de impresión fue cancelado
            if (e.Cancel)
            {
                // A cancelled job shows a warning and sets impresionExitosa to false. That flag is
                // the only result this handler keeps.
                MessageBox.Show("La impresión fue cancelada.", "Impresión cancelada", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                impresionExitosa = false;
            }
            else
            {
                // A completed job sets the flag to true. Unless suppressed, this toast can appear
                // together with the one from the core method.
                impresionExitosa = true;
                if (!_suppressSinglePrintToast)
                    MostrarMensajeTemporal("La impresión se completó exitosamente.", 2);
            }
        }

        /// <summary>
        /// Handles PrintPage. It rebuilds datosEtiqueta for the current area or mode and then draws
        /// every row. Each row holds text, a position (DimX, DimY) and a size (TamX, TamY) in
        /// millimetres, a Tipo that selects the renderer, a font with its size in points, and, for
        /// L21C only, an angle.
        /// </summary>
        private void PrintLabel(object sender, PrintPageEventArgs e)
        {
            float scaleFactor = 8.0f;
            // renderScale works out to 203.2 pixels per inch and is used only to size BARCODE
            // bitmaps. A 10 mm bar width is 0.3937 in × 203.2, which gives 80 pixels.
            float renderScale = scaleFactor * 25.4f;

            // Convertir mm a pulgadas
            double anchoMm = 0;
            double altoMm = 0;

            // This size must match the page size the core method computed. Here the CPK check runs
            // first, but the later branches still override it when more than one matches.
            anchoMm = Convert.ToDouble(Program.ancho);
            altoMm = Convert.ToDouble(Program.alto);



            if (string.Equals(Program.area, "CPK", StringComparison.OrdinalIgnoreCase))
            {
                anchoMm = 20;
                altoMm = 22;
                // The CPK layout comes from LabelPrinter. The "0001" fallback applies only when
                // contador is null, so an empty counter is passed through unchanged.
                datosEtiqueta = LabelPrinter.BuildCpkLabelData(Program.modelo, contador ?? "0001");
            }

            if (Program.area == "HighlandOpal" || Program.area == "Highland" || Program.area == "XQ")
            {
                anchoMm = 40;
                altoMm = 15;
                Console.WriteLine(altoMm);
                datosEtiqueta = new DataTable();

                string prefijo = "EX1";
                DateTime fechaActual = DateTime.Now;
                // The batch number is "EX1" + the last two digits of the year + the day of the
                // year padded to three digits + the model's last character + the counter. For day
                // 45, a model ending in "A" and counter "0012", the tail reads "045A0012".
                string seccionPrefijo = fechaActual.Year.ToString().Substring(2, 2);
                string seccionPrefijo2 = fechaActual.DayOfYear.ToString("D3");
                string lineaProduccion = string.Empty;
                if (!string.IsNullOrEmpty(Program.modelo))
                {
                    // An empty model leaves the line code empty instead of calling Substring with
                    // -1.
                    lineaProduccion = Program.modelo.Substring(Program.modelo.Length - 1, 1);
                }
                string prefijoContador = prefijo + seccionPrefijo + seccionPrefijo2 + lineaProduccion + contador;

                string formulaQR = "";
                // XQ separates the model from the batch in the QR text with ':'. HighlandOpal and
                // Highland use '-'.
                if (Program.area == "XQ")
                    formulaQR = "P" + Program.modelo + ":1T" + prefijoContador;
                else
                    formulaQR = "P" + Program.modelo + "-1T" + prefijoContador;

                datosEtiqueta.Columns.Add("Texto", typeof(string));
                datosEtiqueta.Columns.Add("DimXDato", typeof(float));
                datosEtiqueta.Columns.Add("DimYDato", typeof(float));
                datosEtiqueta.Columns.Add("TamXDato", typeof(float));
                datosEtiqueta.Columns.Add("TamYDato", typeof(float));
                datosEtiqueta.Columns.Add("Tipo", typeof(string));
                datosEtiqueta.Columns.Add("Font", typeof(string));
                datosEtiqueta.Columns.Add("FontNumber", typeof(float));

                // Positions and sizes are in millimetres. For example, the QR is 10×10 mm placed
                // 1.5 mm from the left and 3.5 mm from the top.
                datosEtiqueta.Rows.Add(formulaQR, 1.5f, 3.5f, 10f, 10f, "QR", "Arial Narrow", 5.3f);
                datosEtiqueta.Rows.Add("Part Number (P):", 13.2f, 1.4f, 9.4f, 1.9f, "TEXTO", "Arial Narrow", 4.2f);
                datosEtiqueta.Rows.Add(Program.modelo, 13.2f, 3.1f, 4.2f, 2.2f, "TEXTO", "Arial Narrow", 5.3f);
                datosEtiqueta.Rows.Add("Batch Number (1T):", 13.2f, 5.5f, 10.8f, 1.9f, "TEXTO", "Arial Narrow", 4.2f);
                datosEtiqueta.Rows.Add(prefijoContador, 13.2f, 7.6f, 4.2f, 2.2f, "TEXTO", "Arial Narrow", 5.3f);

                datosEtiqueta.Rows.Add("Part Description:", 13.2f, 9.9f, 8.9f, 1.9f, "TEXTO", "Arial Narrow", 4.2f);

                // ps is the description's X position, db its width, and df, di and dl its three
                // font sizes in points.
                float ps = 13.1f;
                float db = 40f;
                float df = 5.3f;
                float di = 3.8f;
                float dl = 3.73f;

                string dq = ConsultaModelo.ObtenerDescripcionLabel(Program.modelo);
                float psz = df;

                // Both thresholds can apply. A 40-character description ends at 3.73 pt and X =
                // 13.1 − 0.3 − 0.2 = 12.6 mm, while a 30-character one gets 3.8 pt at 12.8 mm.
                if (dq.Length > 27)
                {
                    psz = di;
                    ps -= 0.3f;
                }
                if (dq.Length > 38)
                {
                    psz = dl;
                    ps -= 0.2f;
                }
                datosEtiqueta.Rows.Add(dq, ps, 12f, db, 2.2f, "TEXTO", "Arial Narrow", psz);
            }

            if (Program.area == "OPAL" || Program.area == "OPALV2")
            {
                // OPALV2 uses a 40×15 mm layout and OPAL a 30×10 mm one. Both build the same batch
                // number as Highland.
                bool omniRetail = Program.area == "OPALV2";

                anchoMm = omniRetail ? 40 : 30;
                altoMm = omniRetail ? 15 : 10;

                datosEtiqueta = new DataTable();

                string prefijo = "EX1";
                DateTime fechaActual = DateTime.Now;
                string seccionPrefijo = fechaActual.Year.ToString().Substring(2, 2);
                string seccionPrefijo2 = fechaActual.DayOfYear.ToString("D3");
                string lineaProduccion = string.Empty;
                if (!string.IsNullOrEmpty(Program.modelo))
                {
                    lineaProduccion = Program.modelo.Substring(Program.modelo.Length - 1, 1);
                }
                string prefijoContador = prefijo + seccionPrefijo + seccionPrefijo2 + lineaProduccion + contador;

                // OPAL and OPALV2 always join the model and the batch with ':'.
                string formulaQR = "P" + Program.modelo + ":1T" + prefijoContador;

                datosEtiqueta.Columns.Add("Texto", typeof(string));
                datosEtiqueta.Columns.Add("DimXDato", typeof(float));
                datosEtiqueta.Columns.Add("DimYDato", typeof(float));
                datosEtiqueta.Columns.Add("TamXDato", typeof(float));
                datosEtiqueta.Columns.Add("TamYDato", typeof(float));
                datosEtiqueta.Columns.Add("Tipo", typeof(string));
                datosEtiqueta.Columns.Add("Font", typeof(string));
                datosEtiqueta.Columns.Add("FontNumber", typeof(float));

                if (omniRetail)
                {
                    // Tipo "QRDM" makes the draw loop render this text as a Data Matrix, not a QR
                    // code.
                    datosEtiqueta.Rows.Add(formulaQR, 1.4f, 2.5f, 10f, 10f, "QRDM", "Arial Narrow", 4.8f);
                    datosEtiqueta.Rows.Add("(P)" + Program.modelo, 12.3f, 3.0f, 17.0f, 2.8f, "TEXTO", "Arial Narrow", 5.0f);
                    datosEtiqueta.Rows.Add("(1T)" + prefijoContador, 12.3f, 7.2f, 17.0f, 2.8f, "TEXTO", "Arial Narrow", 5.0f);
                }
                else
                {
                    datosEtiqueta.Rows.Add(formulaQR, 1.2f, 1.5f, 7f, 7f, "QRDM", "Arial Narrow", 4.2f);
                    datosEtiqueta.Rows.Add("(P)" + Program.modelo, 9.3f, 1.3f, 13f, 2.2f, "TEXTO", "Arial Narrow", 4.2f);
                    datosEtiqueta.Rows.Add("(1T)" + prefijoContador, 9.3f, 4.5f, 13, 2.2f, "TEXTO", "Arial Narrow", 4.2f);
                }
            }

            // Área Frontier: etiqueta 3cm x 1.5cm
            // - QR: Modelo con espacio tras los primeros 5 caracteres + "+" + fecha actual en formato MM/dd/yyyy
            // - Texto 1: Modelo con espacio tras los primeros 5 caracteres
            // - Texto 2: Fecha actual en formato MM/dd/yyyy
            if (Program.modo == "FRONTIER")
            {
                anchoMm = 30;
                altoMm = 15;

                datosEtiqueta = new DataTable();
                datosEtiqueta.Columns.Add("Texto", typeof(string));
                datosEtiqueta.Columns.Add("DimXDato", typeof(float));
                datosEtiqueta.Columns.Add("DimYDato", typeof(float));
                datosEtiqueta.Columns.Add("TamXDato", typeof(float));
                datosEtiqueta.Columns.Add("TamYDato", typeof(float));
                datosEtiqueta.Columns.Add("Tipo", typeof(string));
                datosEtiqueta.Columns.Add("Font", typeof(string));
                datosEtiqueta.Columns.Add("FontNumber", typeof(float));

                string modeloCompleto = Program.modelo;
                string fechaFormateada = DateTime.Now.ToString("MM/dd/yyyy");

                // QR: modelo + fecha actual en formato MM/dd/yyyy
                string qrData = modeloCompleto.Substring(0, 5) + " " + modeloCompleto.Substring(5) + "+" + fechaFormateada;

                // Texto 2: Primeros 5 caracteres + espacio + resto del modelo
                string texto2 = modeloCompleto.Substring(0, 5) + " " + modeloCompleto.Substring(5);

                // Texto 3: Fecha actual en formato MM/dd/yyyy
                string texto3 = fechaFormateada;

                // QR principal
                datosEtiqueta.Rows.Add(qrData, 20.4f, 6.6f, 7.1f, 7.1f, "QR", "Arial", 10f * 0.034f);

                // FIN INST-D ASSY
                datosEtiqueta.Rows.Add("FIN INST-D ASSY", 2.1f, 2.7f, 20.1f, 3.9f, "TEXTO", "ZEBRA Swiss Unicode", 7.1f);

                // Modelo: Primeros 5 caracteres + espacio + resto
                datosEtiqueta.Rows.Add(texto2, 2.1f, 5.8f, 15.9f, 4.1f, "TEXTO", "ZEBRA Swiss Unicode", 10f * 0.76f);

                // Fecha actual en formato MM/dd/yyyy
                datosEtiqueta.Rows.Add(texto3, 2.1f, 8.5f, 11.6f, 4.1f, "TEXTO", "ZEBRA Swiss Unicode", 10f * 0.76f);
            }

            // Área INYECCION: etiqueta 1.5cm x 1.5cm
            // - QR: Concatenación de Modelo + Trazabilidad + Lote + serialInyeccion
            if (Program.modo == "INYECCION" && Program.trazabilidad == "SI")
            {
                anchoMm = 15;
                altoMm = 15;

                datosEtiqueta = new DataTable();
                datosEtiqueta.Columns.Add("Texto", typeof(string));
                datosEtiqueta.Columns.Add("DimXDato", typeof(float));
                datosEtiqueta.Columns.Add("DimYDato", typeof(float));
                datosEtiqueta.Columns.Add("TamXDato", typeof(float));
                datosEtiqueta.Columns.Add("TamYDato", typeof(float));
                datosEtiqueta.Columns.Add("Tipo", typeof(string));
                datosEtiqueta.Columns.Add("Font", typeof(string));
                datosEtiqueta.Columns.Add("FontNumber", typeof(float));

                // QR: Modelo + Trazabilidad + Lote + serialInyeccion
                string qrData = Program.modelo + "+" + Program.WO + "+" + Program.lote + "+" + ultimoSerial.ToString("D4");

                // QR principal
                datosEtiqueta.Rows.Add(qrData, 3.3f, 4.2f, 9.4f, 9.4f, "QR", "Arial", 10f * 0.034f);
            }

            // Área L21C: etiqueta 20mm x 22mm
            if (Program.area == "L21C")
            {
                anchoMm = 20;
                altoMm = 22;

                datosEtiqueta = new DataTable();
                datosEtiqueta.Columns.Add("Texto", typeof(string));
                datosEtiqueta.Columns.Add("DimXDato", typeof(float));
                datosEtiqueta.Columns.Add("DimYDato", typeof(float));
                datosEtiqueta.Columns.Add("TamXDato", typeof(float));
                datosEtiqueta.Columns.Add("TamYDato", typeof(float));
                datosEtiqueta.Columns.Add("Tipo", typeof(string));
                datosEtiqueta.Columns.Add("Font", typeof(string));
                datosEtiqueta.Columns.Add("FontNumber", typeof(float));
                // Only the L21C table has an angle column. The draw loop treats a missing column
                // as 0 degrees.
                datosEtiqueta.Columns.Add("angle", typeof(float));

                string descripcionModelo = ConsultaModelo.ObtenerDescripcionLabel(Program.modelo);

                // Modelo rotado 270 grados (P-XXXX-XXX)
                datosEtiqueta.Rows.Add(Program.modelo, 3.7f, 21f, 4.2f, 2.2f, "TEXTO", "Arial Narrow", 9f, 270);

                // QR con formato: modelo-descripcion-contador
                string qrDataL21C = Program.modelo + "-" + descripcionModelo + "-" + contador;
                Console.WriteLine("MASK " + qrDataL21C);
                datosEtiqueta.Rows.Add(qrDataL21C, 8f, 12f, 7f, 7f, "QR", "Arial Narrow", 5.3f, 0);

                // Marca registrada
                datosEtiqueta.Rows.Add("□", 4.1f, -4f, 11f, 11f, "TEXTO", "Arial Narrow", 45f, 0);

                // Descripción del modelo
                datosEtiqueta.Rows.Add(descripcionModelo, 8.5f, 4.2f, 4.2f, 2.2f, "TEXTO", "Arial Narrow", 10f, 0f);
            }

            // Convertir mm a pulgadas
            float anchoPulgadas = (float)(anchoMm / 25.4);
            float altoPulgadas = (float)(altoMm / 25.4);

            Graphics g = e.Graphics;
            // With the page unit set to inches, every coordinate below is in inches. That is why
            // each millimetre value is multiplied by 0.03937008, which is 1/25.4.
            g.PageUnit = GraphicsUnit.Inch;

            // Rellenar todo el fondo de blanco
            g.FillRectangle(Brushes.White, 0, 0, anchoPulgadas, altoPulgadas);
            // Dibujar el borde
            g.DrawRectangle(Pens.White, 0f, 0f, anchoPulgadas, altoPulgadas);


            // Cargar logo desde Recursos usando el namespace explícito
            if (Program.area == "OPALV2")
            {
                Image img = Properties.Resources.PRIVIBEX;
                // The logo box is given in millimetres and converted. For example, 29.4 mm becomes
                // about 1.157 in from the left edge.
                g.DrawImage(img, 29.4f * 0.03937008f, 2f * 0.03937008f, 9.6f * 0.03937008f, 10.5f * 0.03937008f);
            }

            else if (Program.area == "OPAL")
            {
                Image img = Properties.Resources.PRIVIBEX;
                g.DrawImage(img, 22.8f * 0.03937008f, 1f * 0.03937008f, 6.7f * 0.03937008f, 7.5f * 0.03937008f);
            }

            else if ((Program.area == "HighlandOpal" || Program.area == "Highland" || Program.area == "XQ"))
            {
                float distanciaX = 27.8f;
                float distanciaY = 1.8f;
                float xows = 10.5f;
                float yows = 10.4f;
                Image img = Properties.Resources.PRIVIBEX;
                // The high-quality rendering modes are set only in this branch and stay on for the
                // rows drawn afterwards, because each row's saved state already includes them.
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.CompositingQuality = CompositingQuality.HighQuality;
                g.DrawImage(img, distanciaX * 0.03937008f, distanciaY * 0.03937008f, xows * 0.03937008f, yows * 0.03937008f);
            }
            // The text of the first QR or Data Matrix row is kept for the log entry. It is null
            // when the layout has no such row.
            _lastSingleLabelQr = ObtenerQrGenerado(datosEtiqueta);

            // Each row saves the graphics state, applies any rotation, draws and then restores the
            // state, so one row's rotation never carries over to the next.
            foreach (DataRow row in datosEtiqueta.Rows)
            {
                string texto = row["Texto"] as string;
                // DataTable falls back to a case-insensitive column match, so "dimXDato" finds the
                // "DimXDato" column.
                float dimX = Convert.ToSingle(row["dimXDato"]) * 0.03937008f;
                float dimY = Convert.ToSingle(row["dimYDato"]) * 0.03937008f;
                float tamX = Convert.ToSingle(row["tamXDato"]) * 0.03937008f;
                float tamY = Convert.ToSingle(row["tamYDato"]) * 0.03937008f;
                string tipo = row["Tipo"].ToString();
                string fuente = row["Font"] as string;
                // A null font size is kept as null here and becomes 8 pt when the font is created.
                float? fontNumber = row["FontNumber"] == DBNull.Value ? (float?)null : Convert.ToSingle(row["FontNumber"]);

                float anguloRotacion = 0;
                if (row.Table.Columns.Contains("angle") && row["angle"] != DBNull.Value)
                {
                    anguloRotacion = Convert.ToSingle(row["angle"]);
                }
                System.Drawing.Drawing2D.GraphicsState state = g.Save();
                Console.WriteLine("ANGULO DEL INDICE  " + anguloRotacion.ToString());
                // Preparar rotación del propio texto/QR/código de barras
                if (anguloRotacion != 0f)
                {
                    // The row rotates about its own top-left anchor. The translate, rotate and
                    // translate-back sequence turns the row about that point instead of the page
                    // origin.
                    float centerX = dimX;
                    float centerY = dimY;

                    g.TranslateTransform(centerX, centerY);
                    g.RotateTransform(anguloRotacion);
                    g.TranslateTransform(-centerX, -centerY);
                }

                switch (tipo)
                {
                    case "TEXTO":
                        // A missing font name falls back to Arial. The size stays in points
                        // whatever the page unit is, so text size does not depend on TamX or TamY.
                        Font fuenteTexto = new Font(fuente ?? "Arial", fontNumber.GetValueOrDefault(8), FontStyle.Bold, GraphicsUnit.Point);
                        g.DrawString(texto, fuenteTexto, Brushes.Black, dimX, dimY);
                        break;


                    case "QR":
                        // The 131-pixel bitmap is stretched to TamX×TamY inches and disposed right
                        // after drawing.
                        using (Bitmap qrImage = GenerateQRCode(texto))
                        {
                            g.DrawImage(qrImage, dimX, dimY, tamX, tamY);
                        }
                        break;

                    case "QRDM":
                        using (Bitmap qrDmImage = GenerateDataMatrix(texto))
                        {
                            g.DrawImage(qrDmImage, dimX, dimY, tamX, tamY);
                        }
                        break;

                    // Code 128 is rendered at about 203 pixels per inch of its target box, with no
                    // margin and no human-readable text.
                    case "BARCODE":
                        var barcodeWriter = new BarcodeWriter
                        {
                            Format = BarcodeFormat.CODE_128,
                            Options = new EncodingOptions
                            {
                                Width = (int)(tamX * renderScale),
                                Height = (int)(tamY * renderScale),
                                Margin = 0,
                                PureBarcode = true
                            }
                        };
                        using (Bitmap barcodeImage = barcodeWriter.Write(texto))
                        {
                            g.DrawImage(barcodeImage, dimX, dimY, tamX, tamY);
                        }
                        break;

                    case "FECHA":
                        // FECHA ignores the row's text and prints the current date as yyyyMMdd.
                        string fechaActual = DateTime.Now.ToString("yyyyMMdd");
                        Font fuenteFecha = new Font(fuente ?? "Arial", fontNumber.GetValueOrDefault(8), FontStyle.Bold, GraphicsUnit.Point);
                        g.DrawString(fechaActual, fuenteFecha, Brushes.Black, dimX, dimY);
                        break;
                }
                g.Restore(state);
            }
        }

        /// <summary>
        /// Returns the text of the first row whose Tipo is QR or QRDM, ignoring case. It returns
        /// null for a null table, for a table missing either column, or when no row matches.
        /// </summary>
        private static string ObtenerQrGenerado(DataTable etiqueta)
        {
            if (etiqueta == null || !etiqueta.Columns.Contains("Tipo") || !etiqueta.Columns.Contains("Texto"))
                return null;

            DataRow qrRow = etiqueta.AsEnumerable()
                .FirstOrDefault(row => string.Equals(Convert.ToString(row["Tipo"]), "QR", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(Convert.ToString(row["Tipo"]), "QRDM", StringComparison.OrdinalIgnoreCase));

            return qrRow == null ? null : Convert.ToString(qrRow["Texto"]);
        }


        /// <summary>
        /// Encodes at 300×300 with the highest error-correction level and UTF-8, then resamples to
        /// 131×131. The temporary bitmap is disposed here, and the caller owns the returned one.
        /// </summary>
        private static Bitmap GenerateQRCode(string data)
        {
            var encodingOptions = new EncodingOptions
            {
                Width = 300,
                Height = 300,
                Margin = 0,
                PureBarcode = true
            };
            encodingOptions.Hints.Add(EncodeHintType.ERROR_CORRECTION, ZXing.QrCode.Internal.ErrorCorrectionLevel.H);
            encodingOptions.Hints.Add(EncodeHintType.CHARACTER_SET, "UTF-8");
            var barcodeWriter = new BarcodeWriter
            {
                Format = BarcodeFormat.QR_CODE,
                Options = encodingOptions
            };
            Bitmap qrImageTemp = barcodeWriter.Write(data);
            int qrSize = 131;
            Bitmap qrImage = new Bitmap(qrImageTemp, new System.Drawing.Size(qrSize, qrSize));
            qrImageTemp.Dispose();
            return qrImage;
        }
        /// <summary>
        /// Follows the same 300-to-131 pipeline as GenerateQRCode, but as a Data Matrix with the
        /// ISO-8859-1 character set and no error-correction hint. The caller disposes the result.
        /// </summary>
        private static Bitmap GenerateDataMatrix(string data)
        {
            // Configurar opciones de codificación
            var encodingOptions = new EncodingOptions
            {
                Width = 300,
                Height = 300,
                Margin = 0,
                PureBarcode = true
            };

            // Configurar charset
            encodingOptions.Hints.Add(EncodeHintType.CHARACTER_SET, "ISO-8859-1");

            var barcodeWriter = new BarcodeWriter
            {
                Format = BarcodeFormat.DATA_MATRIX,
                Options = encodingOptions
            };

            // Generar el DataMatrix en la máxima resolución posible
            Bitmap qrImageTemp = barcodeWriter.Write(data);

            // Escalar la imagen a 131x131 píxeles
            int dimX = 131; // Dimensiones de la imagen
            Bitmap dmImage = new Bitmap(qrImageTemp, new System.Drawing.Size(dimX, dimX));

            // Liberar la memoria del objeto temporal
            qrImageTemp.Dispose();

            return dmImage;
        }
    }
}
