/*
 * Drives the operator screen's automatic-input side and several of its helpers. A CH340 serial
 * device sends text lines, and the lines "encendido" or "aceptado" become print or count actions,
 * with at most one accepted every 15 seconds. A 5-second timer reopens the serial port if it
 * closes. GenerarQR draws the single-label QR into qrsinglelabel. Focus handlers keep the cursor
 * in txtCodigo unless a manual combo is in use. MySQL helpers number pieces per model, work order
 * and lot, and stamp the ensemble step on a piece that has already passed the PIN step.
 */
using AForge.Video;
using AForge.Video.DirectShow;
using DirectShowLib;
using Google.Protobuf.Reflection;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using OpenCvSharp.Extensions;
using QRCoder;
using System;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using BelreVex;
using BelreVex.Classes_Modelo_labels;
using BelreVex.Consulta_Altas.SAP;
using BelreVex.UI.Controls;
using ZXing;
using ZXing.Common;

namespace BelreVex
{
    public partial class MenuOperador : BaseScaledForm
    {
        #region Multi-part (3 labels) - ModoOperador multipart

        // ====== Helper: safer DataRow value lookup ======
        private static string TryGetRowValue(DataRow row, params string[] columnNames)
        {
            // A null row or a null name array returns an empty string instead of throwing.
            if (row == null || columnNames == null) return string.Empty;

            // Names are tried in the order given, and the first non-blank value wins. For example,
            // TryGetRowValue(row, "Número Parte", "LOTE") matches a column named "numero_parte"
            // first, because both reduce to "NUMEROPARTE".
            foreach (string col in columnNames)
            {
                string targetKey = NormalizeColumnKey(col);
                foreach (DataColumn dataColumn in row.Table.Columns)
                {
                    // Names are compared by normalized key, so case, accents, spaces and
                    // punctuation don't matter. Scanning goes on past a match, so when two columns
                    // share a key the later one can still supply the value.
                    if (NormalizeColumnKey(dataColumn.ColumnName) != targetKey) continue;
                    // A DBNull or whitespace-only cell doesn't end the search. It falls through to
                    // the next matching column and then to the next requested name.
                    if (row[dataColumn] == DBNull.Value) continue;

                    string v = row[dataColumn].ToString();
                    if (!string.IsNullOrWhiteSpace(v))
                        return v.Trim();
                }
            }

            return string.Empty;
        }

        private static string NormalizeColumnKey(string value)
        {
            // Null or blank input gives an empty key. A name made only of punctuation also reduces
            // to empty, so the two match each other.
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;

            // FormD splits an accented letter such as "é" into "e" plus a combining mark, which
            // lets the loop drop the mark and keep the base letter.
            string normalized = value.Trim().Normalize(NormalizationForm.FormD);
            var builder = new StringBuilder(normalized.Length);
            foreach (char ch in normalized)
            {
                UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(ch);
                // Combining marks are skipped, and every other character that isn't a letter or
                // digit is dropped too. For example, " Lote_Iny " becomes "LOTEINY".
                if (category == UnicodeCategory.NonSpacingMark) continue;
                if (char.IsLetterOrDigit(ch))
                    builder.Append(char.ToUpperInvariant(ch));
            }

            return builder.ToString();
        }

        // ====== B) Desactivar botón manual con flujo automático ======
        private void UpdateImpresionManualAvailability()
        {
            // The method does nothing until the button exists.
            if (impresionbtn == null) return;

            // Si alguna línea requiere manual print -> habilitar
            if (Program.olsdos == 1) { impresionbtn.Enabled = true; return; }
            // A value of 1 in either flag enables the button. Every other combination leaves it
            // disabled.
            if (Program.sap == 1) { impresionbtn.Enabled = true; return; }

            // Si siempre hay automático por señales -> deshabilitar
            impresionbtn.Enabled = false;
        }
        #endregion
        /// <summary>
        /// Opens the serial link only when no open port is already held, so a repeated call neither
        /// opens a second port nor starts a second timer.
        /// </summary>
        public void ArduinoListen()
        {
            try
            {
                // Evitar intentos repetidos mientras COM ya está abierto.
                if (puerto != null && puerto.IsOpen)
                {
                    Console.WriteLine("Puerto serial ya estaba abierto: " + puerto.PortName);
                    return;
                }

                // An empty name means no matching device was found. In that case nothing is opened
                // and no reconnect timer starts, so no retry happens until this method is called
                // again.
                string com = GetCH340PortName();
                if (string.IsNullOrWhiteSpace(com))
                {
                    Console.WriteLine("No se encontro un puerto CH340 para COM.");
                    return;
                }

                // The port runs at 9600 baud with SerialPort's defaults for the other settings: 8
                // data bits, no parity and one stop bit. The handler is attached before Open so
                // the first line sent is not missed.
                puerto = new SerialPort(com, 9600);
                puerto.DataReceived += new SerialDataReceivedEventHandler(DataReceivedHandler);
                puerto.Open();


                Console.WriteLine("Conectado al puerto [" + com + "]");


                // Iniciar el Timer
                timerArduino = new System.Windows.Forms.Timer();
                // This is a WinForms timer, so CheckConnection runs on the UI thread every 5
                // seconds for as long as the form lives.
                timerArduino.Interval = 5000; // 5000 ms = 5 segundos
                timerArduino.Tick += new EventHandler(CheckConnection);
                timerArduino.Start();
            }
            catch (UnauthorizedAccessException ex)
            {
                // Para errores de acceso no autorizado
                MessageBox.Show("No se pudo acceder al puerto COM5. Puede estar en uso o no disponible.\n" + ex.Message,
                    "Advertencia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (IOException ex)
            {
                // Para errores relacionados con la entrada/salida (I/O)
                MessageBox.Show("El puerto COM5 no está disponible.\n" + ex.Message,
                    "Advertencia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                // Para otros errores inesperados
                MessageBox.Show("Error al abrir el puerto: " + ex.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// When the vision flow owns the status area, the QR is removed and the layout recomputed.
        /// Otherwise the QR is rebuilt from the current model and shown with a caption underneath.
        /// </summary>
        private void GenerarQR()
        {
            HideQaPanelForPrinterSingle();
            if (IsVisionFlowActiveForStatus())
            {
                if (qrsinglelabel != null)
                {
                    Image oldImage = qrsinglelabel.Image;
                    qrsinglelabel.Image = null;
                    // The image is detached before it is disposed, so the PictureBox never paints
                    // a disposed bitmap.
                    oldImage?.Dispose();
                    qrsinglelabel.Visible = false;
                }

                LayoutPrinterSingleQrAndCompactHistory();
                return;
            }

            // The payload is the model followed by "$". For example, model ABC123 encodes
            // "ABC123$".
            string qrContent = Program.modelo + "$";
            QRCodeGenerator qrGenerator = new QRCodeGenerator();
            // Error-correction level Q lets a reader recover the code with roughly a quarter of it
            // damaged.
            QRCodeData qrCodeData = qrGenerator.CreateQrCode(qrContent, QRCodeGenerator.ECCLevel.Q);
            QRCode qrCode = new QRCode(qrCodeData);

            // Obtenemos el color de fondo y lo corregimos para GDI+
            Color fondoColor = ObtenerFondoQrSingleLabel();
            Color fgColor = Color.White;
            Color bgColor = fondoColor;

            // The rendering uses 20 pixels per module and a quiet zone. The dark modules are drawn
            // white on the computed background, so the code appears inverted against the panel.
            using (Bitmap toolStripInternalImage = qrCode.GetGraphic(20, fgColor, bgColor, true))
            {
                // Creamos el contenedor con las mismas dimensiones de qrsinglelabel
                int contenedorWidth = qrsinglelabel.Width;
                int contenedorHeight = qrsinglelabel.Height;
                // This bitmap is not disposed here. Ownership passes to qrsinglelabel, and it is
                // released when the next call replaces or clears the image.
                Bitmap imagenFinal = new Bitmap(contenedorWidth, contenedorHeight);

                using (Graphics g = Graphics.FromImage(imagenFinal))
                {
                    // Rellenar el fondo con el color calculado
                    g.Clear(fondoColor);

                    // Ajustar el QR para que sea cuadrado y deje espacio para el texto
                    int espacioSuperior = 20;
                    // Twenty pixels at the bottom are kept for the caption. For a 200×180 box,
                    // qrSize = min(200, 160) = 160, so the QR sits at x = 20 and the caption
                    // starts at y = 162. The box must be taller than 20 pixels for the size to be
                    // positive.
                    int qrSize = Math.Min(contenedorWidth, contenedorHeight - espacioSuperior);

                    using (Bitmap toolStripImage = new Bitmap(toolStripInternalImage, qrSize, qrSize))
                    {
                        int qrX = (contenedorWidth - qrSize) / 2;
                        int qrY = 0;
                        g.DrawImage(toolStripImage, qrX, qrY);
                    }

                    // Dibujar el texto centrado y ajustado al ancho del contenedor
                    string textoQR = "QR Para imprimir Etiqueta";
                    using (Font f = new Font("Arial", 10, FontStyle.Bold))
                    {
                        SizeF tamTexto = g.MeasureString(textoQR, f);
                        float xText = (contenedorWidth - tamTexto.Width) / 2;
                        // The caption is centred horizontally using its measured width, and it
                        // starts 2 pixels below the QR.
                        float yText = qrSize + 2;

                        using (Brush texoBrocha = new SolidBrush(Color.White))
                        {
                            g.DrawString(textoQR, f, texoBrocha, xText, yText);
                        }
                    }
                }

                var oldImage = qrsinglelabel.Image;
                qrsinglelabel.Image = imagenFinal;
                oldImage?.Dispose();
            }

            // Forzar que el PictureBox tenga el mismo color de fondo calculado (sin canal alfa)
            qrsinglelabel.BackColor = fondoColor;

            // Mostrar el QR
            qrsinglelabel.SizeMode = PictureBoxSizeMode.Zoom;
            qrsinglelabel.Visible = true;
            LayoutPrinterSingleQrAndCompactHistory();
            qrsinglelabel.BringToFront();
        }

        /// <summary>
        /// Picks the first background that isn't fully transparent: the label's parent, then the
        /// form, then the theme's form colour. An alpha of 0 would paint the QR background
        /// invisible.
        /// </summary>
        private Color ObtenerFondoQrSingleLabel()
        {
            if (qrsinglelabel != null &&
                qrsinglelabel.Parent != null &&
                qrsinglelabel.Parent.BackColor.A > 0)
            {
                return qrsinglelabel.Parent.BackColor;
            }

            if (BackColor.A > 0)
                return BackColor;

            return BelreVex.UI.ZenlanixTheme.C_FormBg;
        }

        /// <summary>
        /// Acts only while the port is missing or closed. Each attempt builds a new SerialPort from
        /// the port name found at that moment, so a device that comes back under another COM name
        /// is still picked up.
        /// </summary>
        private void CheckConnection(object sender, EventArgs e)
        {
            // Comprobar si el puerto está cerrado
            if (puerto == null || !puerto.IsOpen)
            {
                try
                {
                    Console.WriteLine("Intentando reconectar...");
                    if (puerto != null && puerto.IsOpen)
                    {
                        puerto.Close();
                    }
                    string com = GetCH340PortName();
                    puerto = new SerialPort(com, 9600);
                    puerto.DataReceived += new SerialDataReceivedEventHandler(DataReceivedHandler);
                    puerto.Open();
                    Console.WriteLine("Reconectado al puerto [" + com + "]");
                }
                catch (Exception ex)
                {
                    // A failed attempt is only logged. The next tick, 5 seconds later, tries
                    // again.
                    Console.WriteLine("Error al reconectar: " + ex.Message);
                }
            }
        }

        private bool IsCydaRioPlcFlow()
        {
            // Both conditions must hold: the vision setting must normalize to "SI" and the mode
            // must be FRONTIER, compared without regard to case.
            return string.Equals(Program.NormalizeSiNo(Program.sistemavision), "SI", StringComparison.OrdinalIgnoreCase)
                && string.Equals(Program.modo, "FRONTIER", StringComparison.OrdinalIgnoreCase);
        }

        private bool HasAutomaticInputConfigured()
        {
            // Any one source set to "SI" counts, compared without regard to case. These raw values
            // are compared directly, unlike labelsingle and sistemavision, which pass through
            // NormalizeSiNo first.
            return string.Equals(Program.COM, "SI", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(Program.tcp, "SI", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(Program.tcpM, "SI", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(Program.plc_tcps7net, "SI", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(Program.plc_tcpModbuschida, "SI", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(Program.plc_modbusdouble, "SI", StringComparison.OrdinalIgnoreCase) ||
                   IsCydaRioPlcFlow();
        }

        private bool ShouldPrintSingleOnAutomaticSignal()
        {
            // Requires the single-label setting to be "SI" and a non-blank printer name for slot
            // 1.
            return string.Equals(Program.NormalizeSiNo(Program.labelsingle), "SI", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(Program.GetSinglePrinterForSlot(1));
        }

        private bool IsMenuOperadorReadyForSerialSignal()
        {
            // A signal arriving while the form is closing is refused.
            if (IsDisposed || Disposing) return false;

            // A started multi-part run skips the single-model checks below.
            if (IsMultiPartMode && _multiPartStarted)
                return true;

            if (string.IsNullOrWhiteSpace(Program.modelo)) return false;
            if (txtModelo == null || txtCodigo == null || txtCodigoWO == null) return false;
            // For single-part mode the model field must already be disabled and the work-order
            // field hidden. While either is still open for input, signals are refused.
            if (txtModelo.Enabled) return false;
            if (txtCodigoWO.Visible) return false;

            return true;
        }

        private void HandleAutomaticInputSignal(string source)
        {
            // Signals that arrive before the screen is ready are logged and dropped, not queued.
            if (!IsMenuOperadorReadyForSerialSignal())
            {
                Console.WriteLine("Señal " + source + " ignorada: MenuOperador no esta listo para imprimir/contar.");
                return;
            }

            // In a started multi-part run, printing happens only if at least one slot has passed
            // startup validation, has single label set to "SI" and has a configured single
            // printer. Otherwise every slot is counted directly.
            if (IsMultiPartMode && _multiPartStarted)
            {
                bool hasSinglePrintSlot = _multiSlots.Any(s =>
                    s.StartupValidated &&
                    string.Equals(Program.NormalizeSiNo(s.LabelSingle), "SI", StringComparison.OrdinalIgnoreCase) &&
                    HasConfiguredSinglePrinter(s));

                if (hasSinglePrintSlot)
                {
                    Console.WriteLine("Señal " + source + " -> impresion multipart");
                    Imprimir();
                }
                else
                {
                    Console.WriteLine("Señal " + source + " -> conteo directo multipart");
                    // The counting call is started without being awaited, so this handler returns
                    // before counting finishes.
                    ContarTodosLosSlotsMultiPartAsync();
                }

                return;
            }

            // Precedence is fixed: a queued printer-single print comes first, then a direct single
            // print, and only then a plain count.
            if (TryQueuePrinterSinglePrintFromSignal(source))
                return;

            if (ShouldPrintSingleOnAutomaticSignal())
            {
                Console.WriteLine("Señal " + source + " -> impresion unitaria");
                Imprimir();
                return;
            }

            Console.WriteLine("Señal " + source + " -> contar OKAY con modelo actual: " + Program.modelo);
            // A synthetic Return key press makes ProcessCodigoInput treat the current model as if
            // it had been scanned.
            ProcessCodigoInput(new KeyPressEventArgs((char)Keys.Return), Program.modelo, true);
        }

        private void HandleSerialOkaySignal()
        {
            // "COM" only labels the source in the log messages.
            HandleAutomaticInputSignal("COM");
        }

        private void ShowSerialCooldownWarning(double remainingSeconds)
        {
            // The remaining time is rounded up with a floor of 1. For example, 0.2 s shows 1 and
            // 3.4 s shows 4.
            int shownSeconds = Math.Max(1, (int)Math.Ceiling(remainingSeconds));
            string mensajeAviso = "⚠ CICLO DEMASIADO RAPIDO\n\n" +
                                  "Espere " + shownSeconds + " segundo(s) antes de volver a activar el ciclo.";

            Console.WriteLine("Señal COM bloqueada por cooldown. Restan " + shownSeconds + " segundos.");
            MostrarMensajeTemporal(mensajeAviso, 5);
        }

        /// <summary>
        /// SerialPort raises this event on a worker thread, so every UI action below is marshalled
        /// with BeginInvoke. ReadLine blocks until a newline arrives, and Trim removes a trailing
        /// "\r".
        /// </summary>
        private void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                SerialPort sp = (SerialPort)sender;
                string estado = sp.ReadLine().Trim();

                // An empty line equals the empty ultimoEstado and is skipped.
                if (estado != ultimoEstado)
                {
                    ultimoEstado = estado;
                    Console.WriteLine("Nuevo estado detectado: " + estado);

                    // 🔒 ANTIREBOTE global por tiempo
                    double elapsed = (DateTime.Now - ultimaImpresion).TotalSeconds;

                    // Only these two exact lowercase texts are active. Any other line is logged
                    // and otherwise ignored.
                    bool activeSignal =
                        estado == "encendido" ||
                        estado == "aceptado";

                    // For example, if the last accepted line came at 10:00:00, a line at 10:00:09
                    // has elapsed = 9 and shows a warning with 6 seconds left, while a line at
                    // 10:00:16 is accepted. The timestamp is set on this worker thread before
                    // dispatch, so a second line right behind is blocked even before the UI has
                    // run the first.
                    if (activeSignal && elapsed >= 15)
                    {
                        ultimaImpresion = DateTime.Now;

                        Console.WriteLine(ultimaImpresion);

                        // UI-safe
                        this.BeginInvoke((MethodInvoker)(() =>
                        {
                            HandleSerialOkaySignal();
                        }));

                        // ⚠️ ojo: este "con" debe ser thread-safe si está ligado con UI
                        if (con == Program.snp)
                        {
                            this.BeginInvoke((MethodInvoker)(() =>
                            {

                            }));
                        }
                    }
                    else if (activeSignal)
                    {
                        // The remaining time is computed here so the captured value reflects the
                        // moment the line was read, not the moment the UI runs.
                        double remainingSeconds = 15 - elapsed;

                        this.BeginInvoke((MethodInvoker)(() =>
                        {
                            ShowSerialCooldownWarning(remainingSeconds);
                        }));
                    }
                }

                // Because ultimoEstado is cleared after every line, the next line is always
                // compared with an empty string. Repeated identical lines therefore reach the time
                // check, and only the 15-second window limits them.
                ultimoEstado = "";
            }
            catch (Exception ex)
            {
                // After a read error the state is cleared the same way, and the event simply fires
                // again on the next data.
                ultimoEstado = "";
                Console.WriteLine("Error al leer datos: " + ex.Message);
            }
        }

        private void imp_Click(object sender, EventArgs e)
        {
            // The dialog is modal. Printing proceeds only if it left Program.cambio set to "SI",
            // and resetting the flag makes the next click ask again.
            new ModeloCambio("No de Nomina de supervisor para cerrar", 0).ShowDialog();
            if (Program.cambio == "SI")

            {
                Imprimir();
                Program.cambio = "";
            }
        }

        private void btnWOP_Click(object sender, EventArgs e)
        {
            // The backflush mode decides which query supplies the open work orders. Both queries
            // use the code "C001".
            DataTable dtWOsModelo = Program.ModoNewBackflushActivo()
                ? WorkS.ObtenerWOsAbiertasNewBackflush("C001")
                : WorkS.ObtenerWOsAbiertasPorModelos("C001");

            // When there is nothing to list, no dialog opens.
            if (dtWOsModelo == null || dtWOsModelo.Rows.Count == 0)
            {
                return;
            }

            // The dialog is shown modally with this form as owner, and the using block disposes it
            // when it closes.
            using (WOPForm wopForm = new WOPForm(dtWOsModelo))
            {
                wopForm.ShowDialog(this);
            }
        }
        private void btnWOPLO_Click(object sender, EventArgs e)
        {
            // Same lookup and dialog as btnWOP_Click.
            DataTable dtWOsModelo = Program.ModoNewBackflushActivo()
                ? WorkS.ObtenerWOsAbiertasNewBackflush("C001")
                : WorkS.ObtenerWOsAbiertasPorModelos("C001");

            if (dtWOsModelo == null || dtWOsModelo.Rows.Count == 0)
            {
                return;
            }

            using (WOPForm wopForm = new WOPForm(dtWOsModelo))
            {
                wopForm.ShowDialog(this);
            }
        }

        private void btnEnsamble_Click(object sender, EventArgs e)
        {
            // Without a current model the button does nothing.
            if (!string.IsNullOrWhiteSpace(Program.modelo))
            {
                if (Program.ensam_inspeccion == "SI")
                {
                    // A single non-modal EnsambleJPH window is kept. It is recreated only when
                    // missing or disposed. Otherwise the existing one gets the current model
                    // through SetCodPieza and is restored and brought forward.
                    if (_ensambleForm == null || _ensambleForm.IsDisposed)
                    {
                        _ensambleForm = new BelreVex.Ventanas_Disyuntivas.EnsambleJPH(Program.modelo);
                        _ensambleForm.StartPosition = FormStartPosition.CenterScreen;
                        _ensambleForm.Show();
                    }
                    else
                    {
                        _ensambleForm.SetCodPieza(Program.modelo);
                        _ensambleForm.WindowState = FormWindowState.Normal;
                        _ensambleForm.BringToFront();
                        _ensambleForm.Focus();
                    }
                }
                else
                {
                    if (Program.inspeccion == "SI")
                    {
                        // The inspection window is modal, so focus returns to txtCodigo only after
                        // it closes.
                        var EI =
                        new BelreVex.Ventanas_Disyuntivas.TurnosGP12(Program.modelo);
                        EI.ShowDialog();
                        txtCodigo.Focus();
                    }
                }

            }
        }

        private void label22_Click(object sender, EventArgs e)
        {
            // Evento que se ejecuta cuando se hace clic en el Label22
        }

        private void ensamble_ins_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Focus is moved only when the user changed the combo while it had focus, so a
            // programmatic selection change doesn't steal focus. BeginInvoke waits until the
            // selection event has finished.
            if (ensamble_ins.Focused)
            {
                BeginInvoke((MethodInvoker)FocusSingleInput);
            }
        }

        private void ensamble_inse_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (comboBox1.Focused)
            {
                BeginInvoke((MethodInvoker)FocusSingleInput);
            }
            // An item that isn't a string gives null and falls to the default case.
            string selectedValue = comboBox1.SelectedItem as string;

            switch (selectedValue)
            {
                // MEX maps to C001 and BR to C026. Any other value clears codigoEnsamble to null.
                case "MEX":
                    codigoEnsamble = "C001";
                    Console.WriteLine(codigoEnsamble);
                    break;
                case "BR":
                    codigoEnsamble = "C026";
                    Console.WriteLine(codigoEnsamble);
                    break;
                default:
                    codigoEnsamble = null;
                    break;
            }
        }

        private void comboBoxModelos_SelectedIndexChanged(object sender, EventArgs e)
        {
            // An index of -1 means nothing is selected.
            if (comboBoxModelos.SelectedIndex != -1)
            {
                ConsultaModelo.ModeloComboItem selectedModeloItem = comboBoxModelos.SelectedItem as ConsultaModelo.ModeloComboItem;
                // Typed items supply their Modelo; plain items fall back to ToString. The caret is
                // then placed at the end of the text.
                string modeloSeleccionado = selectedModeloItem != null ? selectedModeloItem.Modelo : comboBoxModelos.SelectedItem.ToString();
                txtCodigo.Text = modeloSeleccionado;

                txtCodigo.SelectionStart = txtCodigo.Text.Length;
                txtCodigo.Focus();
            }
        }

        #region Combobox Modelos

        private void comboBoxModelos_DrawItemCompact(object sender, DrawItemEventArgs e)
        {
            // An index of -1 occurs when the list is empty and is skipped.
            if (e.Index < 0) return;
            ComboBox combo = sender as ComboBox;
            object item = combo?.Items[e.Index];
            ConsultaModelo.ModeloComboItem modeloItem = item as ConsultaModelo.ModeloComboItem;
            string itemText = modeloItem != null ? modeloItem.DisplayText : (combo?.GetItemText(item) ?? string.Empty);
            bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;

            // Fondos y textos que rinden en tu UI
            Color bg = selected ? Color.FromArgb(50, 150, 255) : Color.FromArgb(36, 36, 36);
            Color fg = selected ? Color.White : Color.Gainsboro;

            using (var bgBrush = new SolidBrush(bg))
                e.Graphics.FillRectangle(bgBrush, e.Bounds);

            // The text is inset 8 pixels on each side, kept to one line and cut with an ellipsis
            // when it is too long.
            var textRect = new Rectangle(e.Bounds.X + 8, e.Bounds.Y, e.Bounds.Width - 16, e.Bounds.Height);
            TextRenderer.DrawText(
                e.Graphics,
                itemText,
                combo?.Font ?? this.Font,
                textRect,
                fg,
                TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);

            // This draws the focus rectangle only when the item state includes focus.
            e.DrawFocusRectangle();
        }

        #endregion

        private void txtCodigo_Leave(object sender, EventArgs e)
        {
            // txtCodigo pulls focus back to itself unless a manual combo is active or under the
            // mouse.
            if (ShouldAllowManualControlFocus()) return;
            if (txtCodigo.Enabled && txtCodigo.CanFocus) txtCodigo.Focus();
        }

        private bool ShouldAllowManualControlFocus()
        {
            Control active = ActiveControl;
            // The checks run in order: the active control is one of the four manual combos; the
            // mouse is over one of them, so a click into a combo isn't undone as focus leaves; in
            // FINES mode any active ComboBox is also allowed.
            if (IsManualOperatorCombo(active)) return true;
            if (IsMouseOverManualOperatorCombo(snp_ele) ||
                IsMouseOverManualOperatorCombo(ensamble_ins) ||
                IsMouseOverManualOperatorCombo(comboBox1) ||
                IsMouseOverManualOperatorCombo(comboBoxModelos)) return true;

            if (!string.Equals(Program.modo, "FINES", StringComparison.OrdinalIgnoreCase)) return false;
            return active is ComboBox;
        }

        private bool IsManualOperatorCombo(Control control)
        {
            // Disposed, disabled or hidden controls never count, and neither does any control
            // outside the four manual combos.
            if (control == null || control.IsDisposed || !control.Enabled || !control.Visible) return false;
            return control == ensamble_ins ||
                   control == comboBox1 ||
                   control == comboBoxModelos ||
                   control == snp_ele;
        }

        private bool IsMouseOverManualOperatorCombo(Control control)
        {
            if (!IsManualOperatorCombo(control)) return false;

            // The screen cursor position is converted into the control's client coordinates before
            // the bounds test.
            Point local = control.PointToClient(Cursor.Position);
            return control.ClientRectangle.Contains(local);
        }

        private void txtModelo_Leave(object sender, EventArgs e)
        {
            // In single mode the same checks run twice: once now, and once after BeginInvoke, when
            // the focus change has completed and the tool strip or footer menu may have opened.
            if (!IsMultiPartMode)
            {
                if (_toolStripActive) return;
                if (_footerMenu != null && _footerMenu.Visible) return;
                if (_btnFooterMenu != null && _btnFooterMenu.Focused) return;
                if (ShouldAllowManualControlFocus()) return;

                BeginInvoke((MethodInvoker)(() =>
                {
                    if (_toolStripActive) { return; }
                    if (_footerMenu != null && _footerMenu.Visible) return;
                    if (_btnFooterMenu != null && _btnFooterMenu.Focused) return;
                    if (ShouldAllowManualControlFocus()) { return; }
                    FocusSingleInput();
                }));
            }
            else
            {


                // In multi-part mode focus is only reclaimed while both code fields are disabled.
                // The deferred step also leaves focus alone if any manual combo has it.
                if (txtCodigo.Enabled || txtCodigoWO.Enabled) return;
                if (_toolStripActive) return;
                if (_footerMenu != null && _footerMenu.Visible) return;
                if (_btnFooterMenu != null && _btnFooterMenu.Focused) return;

                BeginInvoke((MethodInvoker)(() =>
                {
                    if (_toolStripActive) { return; }
                    if (_footerMenu != null && _footerMenu.Visible) return;
                    if (_btnFooterMenu != null && _btnFooterMenu.Focused) return;
                    if (!ensamble_ins.Focused && !comboBoxModelos.Focused && !comboBox1.Focused && !snp_ele.Focused && txtCodigo.CanFocus) txtCodigo.Focus();
                }));

                if (txtCodigo.Enabled && txtModelo.Enabled == true)
                {
                    txtCodigo.Select();
                    txtCodigo.Focus();
                }
            }

        }

        private void StartReconnectWatcher()
        {
            // The timer is created once and then only restarted, so repeated calls don't stack
            // handlers.
            if (_reconnectTimer == null)
            {
                _reconnectTimer = new System.Windows.Forms.Timer { Interval = 1000 };
                _reconnectTimer.Tick += (s, e) =>
                {
                    try
                    {
                        // Every second a test connection is opened and closed. If this succeeds
                        // the timer stops, txtCodigo is re-enabled and a 3-second message is
                        // shown. If it throws, the catch ignores it and the timer keeps polling.
                        using (var tempConn = Conexion.ObtenerConexion())
                        {
                            tempConn.Open();
                            tempConn.Close();
                        }

                        // Si entra aquí, ya hay red
                        _reconnectTimer.Stop();
                        txtCodigo.Enabled = true;
                        MostrarMensajeTemporal("✅ Conexión restablecida. Puede seguir escaneando.",3);
                    }
                    catch
                    {
                        // Aún no hay red, no hacemos nada
                    }
                };
            }
            _reconnectTimer.Start();
        }


        private void IniciarSesion()
        {
            // Stores a freshly opened connection in conn for later commands.
            conn = Conexion.ObtenerConexion();
            conn.Open();
        }

        private void AsegurarConexion()
        {
            // Creates the connection if conn is null.
            if (conn == null)
            {
                conn = Conexion.ObtenerConexion();
            }

            // Verificar el estado de la conexión
            if (conn.State == System.Data.ConnectionState.Broken || conn.State == System.Data.ConnectionState.Closed)
            {
                conn.Close(); // Asegurarse de cerrar la conexión
                conn.Open(); // Reabrir la conexión
            }
        }

        private void FinalizarSesion()
        {
            // Only an open connection is closed and disposed.
            if (conn != null && conn.State == System.Data.ConnectionState.Open)
            {
                conn.Close();
                conn.Dispose();
            }
        }

        private void ReiniciarConsecutivo()
        {
            // Zeroing ultimoSerial makes the next InsertarConsecutivo read the last stored serial
            // from the database again.
            ultimoSerial = 0; // se reinicia cada día
            boxCache = null;  // limpiar caché del box
        }

        /// <summary>
        /// The caller must pass an open connection. The cached ultimoSerial isn't tied to the
        /// model, work order or lot, so ReiniciarConsecutivo must run when those change; otherwise
        /// numbering continues from the previous value.
        /// </summary>
        private bool InsertarConsecutivo(MySqlConnection conn)
        {
            using (MySqlTransaction trans = conn.BeginTransaction())
            {
                try
                {
                    // The database is queried only when no serial is cached, which means the first
                    // insert after a reset or after a failure.
                    if (ultimoSerial == 0)
                    {
                        // Takes the most recently created row for this model, work order and lot,
                        // and breaks ties by the higher serial.
                        string queryUltimo = @"
                    SELECT SERIALPART
                    FROM ProduccionZenlanix
                    WHERE NUMBERPART = @numberPart
                      AND WORKORDERINY = @workOrderIny
                      AND LOTEINY = @loteIny
                    ORDER BY created DESC, SERIALPART DESC
                    LIMIT 1;
                ";
                        using (MySqlCommand cmdU = new MySqlCommand(queryUltimo, conn, trans))
                        {
                            cmdU.Parameters.AddWithValue("@numberPart", Program.modelo);
                            cmdU.Parameters.AddWithValue("@workOrderIny", Program.WO);
                            cmdU.Parameters.AddWithValue("@loteIny", Program.lote);
                            object result = cmdU.ExecuteScalar();
                            // No earlier row gives 0, so the first piece gets serial 1. A
                            // non-numeric value throws and the transaction rolls back.
                            ultimoSerial = (result != null && result != DBNull.Value) ? Convert.ToInt32(result) : 0;
                        }
                    }

                    ultimoSerial++;
                    int snp = Program.snp;
                    // Pieces fill boxes of snp each. With snp = 50, serials 1–50 go in box 1 and
                    // serial 51 in box 2, since (51 − 1) / 50 + 1 = 2. An snp of 0 throws
                    // DivideByZeroException, which ends in the rollback below.
                    int currentBox = ((ultimoSerial - 1) / snp) + 1;

                    string query = @"
                INSERT INTO ProduccionZenlanix 
                (NUMBERPART, SERIALPART, BOX, WORKORDERINY, LOTEINY, created)
                VALUES (@numberPart, @serialPart, @box, @workOrderIny, @loteIny, @created);
            ";

                    using (MySqlCommand cmd = new MySqlCommand(query, conn, trans))
                    {
                        cmd.Parameters.AddWithValue("@numberPart", Program.modelo);
                        cmd.Parameters.AddWithValue("@serialPart", ultimoSerial);
                        cmd.Parameters.AddWithValue("@box", currentBox);
                        cmd.Parameters.AddWithValue("@workOrderIny", Program.WO);
                        cmd.Parameters.AddWithValue("@loteIny", Program.lote);
                        // The creation time is stored as a local-time string formatted as
                        // yyyy-MM-dd HH:mm:ss.
                        cmd.Parameters.AddWithValue("@created", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        cmd.ExecuteNonQuery();
                    }

                    trans.Commit();
                    return true;
                }
                catch (Exception ex)
                {
                    // On failure the cached serial is cleared, so the next insert reads the last
                    // stored serial from the database again.
                    ultimoSerial = 0;
                    trans.Rollback();
                    // The user sees the error, and the caller gets false.
                    MessageBox.Show("Error al insertar: " + ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Marks the ensemble step for one piece identified by model, work order, lot and serial.
        /// It returns false, shows a 2-second message and clears txtCodigo when the piece is
        /// missing, has no PIN time, or already has an ensemble time. Otherwise it stamps UPDATEENS
        /// with the current time.
        /// </summary>
        private bool MarcarUpdateEnsSiPinOK(
            MySqlConnection conn,
            string numberPart,
            string workOrderIny,
            string loteIny,
            int serialPart)
        {
            DateTime? updatePin = null;
            object updateEnsValue;

            using (MySqlCommand selectCmd = new MySqlCommand(@"
        SELECT UPDATEPIN, UPDATEENS
        FROM ProduccionZenlanix
        WHERE NUMBERPART   = @numberPart
          AND WORKORDERINY = @workOrderIny
          AND LOTEINY      = @loteIny
          AND SERIALPART   = @serialPart
        LIMIT 1;
    ", conn))
            {
                selectCmd.Parameters.AddWithValue("@numberPart", numberPart);
                selectCmd.Parameters.AddWithValue("@workOrderIny", workOrderIny);
                selectCmd.Parameters.AddWithValue("@loteIny", loteIny);
                selectCmd.Parameters.AddWithValue("@serialPart", serialPart);

                // The reader is closed before the UPDATE runs, because a MySQL connection allows
                // only one open reader at a time.
                using (MySqlDataReader dr = selectCmd.ExecuteReader())
                {
                    if (!dr.Read())
                    {
                        MostrarMensajeTemporal("❌ No existe esa pieza en la BD.", 2);
                        txtCodigo.Text = "";
                        return false;
                    }

                    if (!dr.IsDBNull(dr.GetOrdinal("UPDATEPIN")))
                        updatePin = dr.GetDateTime(dr.GetOrdinal("UPDATEPIN"));

                    // UPDATEENS is kept as a raw value, because only its DBNull state matters: any
                    // stored value counts as already assembled.
                    updateEnsValue = dr.GetValue(dr.GetOrdinal("UPDATEENS"));
                }
            }

            if (!updatePin.HasValue)
            {
                MostrarMensajeTemporal("⚠️ Aún no pasó por PIN.", 2);
                txtCodigo.Text = "";
                return false;
            }

            if (updateEnsValue != DBNull.Value)
            {
                MostrarMensajeTemporal("⚠️ Ya pasó por ENSAMBLE.", 2);
                txtCodigo.Text = "";
                return false;
            }

            using (MySqlCommand updateCmd = new MySqlCommand(@"
        UPDATE ProduccionZenlanix
        SET UPDATEENS = @now
        WHERE NUMBERPART   = @numberPart
          AND WORKORDERINY = @workOrderIny
          AND LOTEINY      = @loteIny
          AND SERIALPART   = @serialPart;
    ", conn))
            {
                updateCmd.Parameters.AddWithValue("@now", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                updateCmd.Parameters.AddWithValue("@numberPart", numberPart);
                updateCmd.Parameters.AddWithValue("@workOrderIny", workOrderIny);
                updateCmd.Parameters.AddWithValue("@loteIny", loteIny);
                updateCmd.Parameters.AddWithValue("@serialPart", serialPart);
                updateCmd.ExecuteNonQuery();
            }

            return true;
        }


        // Helper method to check if any combobox has focus.
        private bool AnyComboHasFocus()
        {
            // Counts a ComboBox that is itself the active control, or whose direct child is the
            // active control.
            Control focused = this.ActiveControl;
            if (focused == null) return false;
            if (focused is ComboBox) return true;
            if (focused.Parent is ComboBox) return true;
            return false;
        }


        // Función auxiliar para dibujar un Label “fancy” con la estética ZenlanixHMI
        private void DrawFancyLabel(PaintEventArgs e, Label lbl, Color? backgroundFill, Color textColor, bool drawBorder)
        {
            // Text is drawn at the label's origin, ignoring its TextAlign, so this belongs in the
            // label's own Paint handler. A null backgroundFill leaves the existing background
            // untouched.
            Graphics g = e.Graphics;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

            // 1) Opcional: relleno de fondo (backgroundFill)
            if (backgroundFill.HasValue)
            {
                using (Brush bgBrush = new SolidBrush(backgroundFill.Value))
                {
                    g.FillRectangle(bgBrush, lbl.ClientRectangle);
                }
            }

            // Variables para texto
            string text = lbl.Text;
            Font font = lbl.Font;

            // 2) Si quieres borde blanco alrededor del texto (estilo común en valores alarm).
            if (drawBorder)
            {
                // The outline comes from four white copies offset by one pixel left, right, up and
                // down. The main text drawn last covers their centres.
                using (Brush whiteBrush = new SolidBrush(Color.White))
                {
                    g.DrawString(text, font, whiteBrush, -1f, 0f);
                    g.DrawString(text, font, whiteBrush, 1f, 0f);
                    g.DrawString(text, font, whiteBrush, 0f, -1f);
                    g.DrawString(text, font, whiteBrush, 0f, 1f);
                }
            }

            // 3) Dibujar el texto principal encima del borde y/o fondo
            using (Brush textBrush = new SolidBrush(textColor))
            {
                g.DrawString(text, font, textBrush, 0f, 0f);
            }
        }

    }
}
