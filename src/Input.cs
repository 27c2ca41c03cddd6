/*
 * Modal WinForms prompt that reads one scanned QR or work order text, checks it against the first
 * row of the work order table passed in, and closes with OK and Result set only when a check
 * passes. Enter in the text box and the accept button both send the text to a validator chosen by
 * Program flags: the sin-backflush box QR check, an OLS release QR looked up in the MySQL table
 * report_realease, a SAP QR parsed into its parts, or plain prefixes. Final-QR mode, set by the
 * second constructor, refuses every close until a scan is validated. It can also require that the
 * input came from one QA scanner, by registering for Raw Input and recording the device and time
 * of the latest WM_INPUT. Any other close needs supervisor authorization through ModeloCambio and
 * Program.cambio. Toolbar buttons can reprint a label or restart the print queue.
 */
using System;

using System.Drawing;


using System.ComponentModel;

using System.Windows.Forms;

using System.Data;

using MySql.Data.MySqlClient;

using System.Data.SqlClient;

using System.Text;


using BelreVex;

using System.Data.SQLite;

using BelreVex.Consulta_Altas.SAP;

using BelreVex.Ventanas_Disyuntivas;

using BelreVex.Ventanas_Disyuntivas.Dialogs;

using System.Runtime.InteropServices;



namespace BelreVex
{
    public partial class Input : System.Windows.Forms.Form
    {
        #region Variables
        /// <summary>
        /// Set true only on the success paths, right before DialogResult OK; in final-QR mode
        /// Input_FormClosing lets the form close only when this is true and DialogResult is OK.
        /// </summary>
        bool ban;

        /// <summary>
        /// Work order data: the first row supplies the expected part number (or ItemCode), SNP and
        /// work order that scans are compared to, and the print calls receive the whole table.
        /// </summary>
        private DataTable dtWorkOrder;
        /// <summary>
        /// Set only by the second constructor. When true, Enter and the accept button both go to
        /// TryFinalizeQrInput, and the form cannot close without a validated scan.
        /// </summary>
        private bool _finalQrMode = false;
        /// <summary>
        /// When _qaScannerDeviceId is also non-empty, makes TryFinalizeQrInput reject scans whose
        /// latest raw input did not come from that device.
        /// </summary>
        private bool _requireQaScanner = false;
        /// <summary>
        /// Created at most once by ConfigurarBotonReiniciarCola; null means the restart-queue
        /// button has not been added yet.
        /// </summary>
        private ToolStripButton _btnReiniciarCola;



        #endregion
        #region Propiedades
        /// <summary>
        /// Value handed back to the caller: the scanned text for OLS, SAP or prefixed input, the
        /// work order parsed from the QR in sin-backflush mode, and null after a supervisor cancel.
        /// </summary>
        public string Result { get; private set; }

        /// <summary>
        /// Filled only by TryValidateBoxQr when a sin-backflush box QR passes every check; the next
        /// three properties then hold the work order, part number and lot parsed from that QR.
        /// </summary>
        public bool SinBackflushQrValidado { get; private set; }
        public string SinBackflushWorkOrder { get; private set; }
        public string SinBackflushNumberPart { get; private set; }
        public string SinBackflushLoteNumber { get; private set; }
        #endregion



        #region Entrada
        /// <summary>
        /// im selects the layout. With Program.sap 1, im 1 switches to the enlarged box-scan
        /// layout, and any other value shows the print button and hides the close button. Outside
        /// SAP the print button stays hidden.
        /// </summary>
        public Input(string title, string prompt, System.Data.DataTable dtworkorder, int im = 0)
        {
            // Must run first, because every control used below is created here.
            InitializeComponent();

            dtWorkOrder = dtworkorder;
            //panel y estatus impresora
            if (Program.sap == 1)
            {
                if (im == 1)
                {
                    // WO abierto sin flujo backflush: el QR pide caja, no lote.
                    AplicarLayoutEscaneoCajaAnterior();
                }
                else
                {
                    impresionbtn.Visible = true;
                    btnCancelar.Visible = false;
                }

            }

            else
            {
                impresionbtn.Visible = false;
            }



            this.Text = title;
            // Every close, including one triggered by setting DialogResult, goes through
            // Input_FormClosing.
            FormClosing += Input_FormClosing;
            // The caller's prompt is replaced only when SAP and sin-backflush are on, OLSDOS is
            // off and the prompt contains WORK ORDER in any case. For example "Escanee WORK ORDER"
            // becomes the box QR request, while a prompt without that phrase is kept as given.
            lblPrompt.Text = Program.sap == 1
                && Program.ModoSinBackflushActivo()
                && Program.olsdos != 1
                && !string.IsNullOrWhiteSpace(prompt)
                && prompt.IndexOf("WORK ORDER", StringComparison.OrdinalIgnoreCase) >= 0
                ? "Por favor, escanee el QR de la caja:"
                : prompt;

            // El escaneo de caja al final de la cola tambien debe permitir reiniciar el spooler
            // si Print Server quedo tomado o vacio su buffer.
            if (im == 1 || EsPromptEscaneoCajaRelease(prompt))
                ConfigurarBotonReiniciarCola();
        }

        /// <summary>
        /// Final-QR constructor. Chaining to the first constructor applies its layout and prompt
        /// rules, and this body then overrides them: the close button is hidden in every case, and
        /// final mode adds the restart-queue button, removes the control box and keeps the form on
        /// top. If im was also 1, the guard in ConfigurarBotonReiniciarCola keeps a second button
        /// from being added.
        /// </summary>
        public Input(string title, string prompt, System.Data.DataTable dtworkorder, int im, bool finalQrMode, bool requireQaScanner, string qaScannerDeviceId)
            : this(title, prompt, dtworkorder, im)
        {
            _finalQrMode = finalQrMode;
            _requireQaScanner = requireQaScanner;
            // Stored normalized so CurrentInputIsQaScanner can compare it with the device ids that
            // WndProc normalizes the same way.
            _qaScannerDeviceId = MultiPartRoleCatalog.NormalizeDeviceId(qaScannerDeviceId);
            if (_finalQrMode)
            {
                ConfigurarBotonReiniciarCola();
                this.ControlBox = false;
                this.TopMost = true;
            }
            this.StartPosition = FormStartPosition.CenterParent;
            btnCancelar.Visible = false;
            txtInput.Focus();
            txtInput.Select();
            // Raw Input registration targets the window handle, so it runs once the form is shown.
            // Focusing again here puts the cursor in the text box after the form becomes visible.
            this.Shown += (s, e) =>
            {
                try
                {
                    // Only forms built with this constructor register for raw keyboard input, so
                    // only they receive WM_INPUT and record a device id for the QA scanner check.
                    RegisterKeyboardDevices();
                }
                catch (Exception ex)
                {
                    // A failed registration is logged and the form keeps working. With a required,
                    // configured QA scanner the recorded device id then stays empty, so
                    // CurrentInputIsQaScanner rejects every scan.
                    Console.WriteLine("No se pudo registrar Raw Input en Input final: " + ex.Message);
                }

                txtInput.Focus();
                txtInput.Select();
                this.Activate();
                this.BringToFront();
            };
        }

        /// <summary>
        /// Enlarges the client area to 920x610 and moves the picture box a, the prompt, the text
        /// box and the footer to fit it. The footer at y 510 with height 100 reaches exactly the
        /// new bottom edge at 610.
        /// </summary>
        private void AplicarLayoutEscaneoCajaAnterior()
        {
            ClientSize = new System.Drawing.Size(920, 610);

            a.Location = new System.Drawing.Point(-347, 0);
            a.Size = new System.Drawing.Size(1614, 96);

            lblPrompt.Font = new System.Drawing.Font("Microsoft Sans Serif", 36F, System.Drawing.FontStyle.Bold,
                System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            lblPrompt.Location = new System.Drawing.Point(24, 115);
            lblPrompt.Size = new System.Drawing.Size(872, 330);
            lblPrompt.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;

            txtInput.Font = new System.Drawing.Font("Microsoft Sans Serif", 30F, System.Drawing.FontStyle.Regular,
                System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            txtInput.Location = new System.Drawing.Point(92, 455);
            txtInput.Size = new System.Drawing.Size(736, 53);

            tlstrpFooter.Location = new System.Drawing.Point(0, 510);
            tlstrpFooter.Size = new System.Drawing.Size(920, 100);
        }
        #endregion







        /// <summary>
        /// Public and static, so it needs no Input instance. The duration is in seconds and is
        /// passed to ToastNotifier unchanged.
        /// </summary>
        public static void MostrarMensajeTemporal(string texto, int tiempoEnSegundos = 2)
        {
            ToastNotifier.Mostrar(texto, tiempoEnSegundos);
        }





        /// <summary>
        /// Set only by TryCancelAll after supervisor approval; it lets Input_FormClosing allow the
        /// close in non-final mode.
        /// </summary>
        private bool canClose = false; // NUEVO


        /// <summary>
        /// Runs for every window message. For WM_INPUT it records which keyboard device produced
        /// the latest input and when, using the serial when the device path has one and the full
        /// path otherwise. base.WndProc runs in every case, so normal message handling continues.
        /// </summary>
        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            const int WM_INPUT = 0x00FF;

            if (m.Msg == WM_INPUT)
            {
                try
                {
                    // Zero means the raw data could not be read; the previously recorded device id
                    // and time are kept.
                    IntPtr deviceHandle = GetDeviceHandleFromRawInput(m.LParam);
                    if (deviceHandle != IntPtr.Zero)
                    {
                        string devicePath = GetDeviceName(deviceHandle);
                        string serial = GetSerialFromDevicePath(devicePath);
                        _lastRawInputDeviceId = MultiPartRoleCatalog.NormalizeDeviceId(
                            string.IsNullOrWhiteSpace(serial) ? devicePath : serial);
                        _lastRawInputSeenUtc = DateTime.UtcNow;
                    }
                }
                catch (Exception ex)
                {
                    // A failure while reading raw data is logged, and the message still reaches
                    // base.WndProc, so keyboard text keeps arriving.
                    Console.WriteLine("[INPUT RAW] Mensaje WM_INPUT ignorado: " + ex);
                }
            }

            base.WndProc(ref m);
        }


        #region Configuracion de Scanners

        /// <summary>
        /// Win32 import used by RegisterKeyboardDevices to request WM_INPUT messages for keyboards
        /// on this window.
        /// </summary>
        [DllImport("User32.dll")]
        static extern bool RegisterRawInputDevices(
            [In] RAWINPUTDEVICE[] pRawInputDevices,
            uint uiNumDevices,
            uint cbSize);

        /// <summary>
        /// Win32 import called twice by GetDeviceHandleFromRawInput: once with a null buffer to
        /// learn the size, then again to copy the data.
        /// </summary>
        [DllImport("User32.dll")]
        static extern uint GetRawInputData(
            IntPtr hRawInput,
            uint uiCommand,
            IntPtr pData,
            ref uint pcbSize,
            int cbSizeHeader);

        /// <summary>
        /// Win32 import used by GetDeviceName to read the device path into a StringBuilder.
        /// </summary>
        [DllImport("User32.dll")]
        static extern uint GetRawInputDeviceInfo(
            IntPtr hDevice,
            uint uiCommand,
            System.Text.StringBuilder pData,
            ref uint pcbSize);




        /// <summary>
        /// Command values for the imports: RID_INPUT asks GetRawInputData for the whole RAWINPUT,
        /// and RIDI_DEVICENAME asks GetRawInputDeviceInfo for the device name.
        /// </summary>
        private const int RID_INPUT = 0x10000003;
        private const int RIDI_DEVICENAME = 0x20000007;


        // NUEVO: control de scanners
        private string _qaScannerDeviceId = "";

        /// <summary>
        /// Written by WndProc on each WM_INPUT whose device could be read, and read only by
        /// CurrentInputIsQaScanner together with the timestamp below.
        /// </summary>
        private string _lastRawInputDeviceId = "";
        private DateTime _lastRawInputSeenUtc = DateTime.MinValue;

        /// <summary>
        /// Checks run in this order. No requirement, or no configured device, passes. No device
        /// seen yet, or a last raw input older than 5 seconds, fails. Otherwise the ids must match
        /// ignoring case. For example, a scan accepted 7 seconds after the last raw input is
        /// rejected.
        /// </summary>
        private bool CurrentInputIsQaScanner()
        {
            if (!_requireQaScanner) return true;
            if (string.IsNullOrWhiteSpace(_qaScannerDeviceId)) return true;
            if (string.IsNullOrWhiteSpace(_lastRawInputDeviceId)) return false;
            if ((DateTime.UtcNow - _lastRawInputSeenUtc).TotalSeconds > 5) return false;

            return string.Equals(
                _lastRawInputDeviceId,
                _qaScannerDeviceId,
                StringComparison.OrdinalIgnoreCase);
        }

        #endregion



        /// <summary>
        /// Acts only on Enter; other keys type normally. The order matters: final mode first, then
        /// the sin-backflush box check, which takes over the input whenever that mode is on, then
        /// the OLSDOS release check, and last the prefix or SAP-format acceptance.
        /// </summary>
        private void txtInput_KeyPress(object sender, KeyPressEventArgs e)
        {
            try
            {
                // Verifica si se presionó Enter
                if (e.KeyChar == Convert.ToChar(Keys.Return))
                {
                    if (_finalQrMode)
                    {
                        TryFinalizeQrInput();
                        return;
                    }

                    // True means TryValidateBoxQr handled the input, either accepting and closing
                    // or rejecting with a message, so nothing else may run.
                    if (TryValidateBoxQr(txtInput.Text.Trim()))
                    {
                        return;
                    }

                    // Validar si es OLSDOS
                    if (Program.olsdos == 1)
                    {
                        string qr = txtInput.Text.Trim();

                        // Validar longitud mínima
                        if (qr.Length != 261 && qr.Length != 196 && qr.Length != 268)
                        {
                            MostrarMensajeTemporal($"❌ Código QR inválido: debe tener 268/261 caracteres para MEXICO o 196 SI ES DE USA, pero tiene {qr.Length}.", 5);
                            txtInput.Text = "";
                            txtInput.Focus();
                            return;
                        }

                        // Validar release del PN actual de la orden. No todos los PN terminan en 6K, así que
                        // esto evita aceptar QR del PN anterior de la misma WO.
                        string numeroParte = dtWorkOrder.Rows[0]["Número Parte"].ToString();
                        // Reads row 0 directly, so the table needs at least one row with the
                        // "Número Parte" and "Work Order" columns. An exception from this read or
                        // from the database query ends in the catch below, and the form stays
                        // open.
                        string workOrder = dtWorkOrder.Rows[0]["Work Order"].ToString();
                        if (!ReleaseQrExists(numeroParte, workOrder, qr))
                        {
                            MostrarErrorQrReleaseNoCoincide(numeroParte, workOrder, qr);
                            txtInput.Text = "";
                            return;
                        }

                        // Accepted: the raw QR becomes the result. DialogResult is set before
                        // Close so Input_FormClosing sees a result other than None.
                        Result = qr;
                        ban = true;
                        DialogResult = DialogResult.OK;
                        Close();
                    }
                    else if (!string.IsNullOrWhiteSpace(txtInput.Text))
                    {
                        // Accepted when the text starts with WO0 or S in any case or, in SAP
                        // without OLSDOS, when it parses as a SAP QR. For example "s123" passes,
                        // while "X1" is cleared with a message.
                        if (txtInput.Text.StartsWith("WO0", StringComparison.OrdinalIgnoreCase) ||
                            txtInput.Text.StartsWith("S", StringComparison.OrdinalIgnoreCase) ||
                            (Program.sap == 1 && Program.olsdos != 1 && EsSapQr(txtInput.Text)))
                        {
                            Result = txtInput.Text;
                            ban = true;
                            DialogResult = DialogResult.OK;
                            Close();
                        }
                        else
                        {
                            MostrarMensajeTemporal("Por favor, ingrese un texto válido.", 2);
                            txtInput.Text = "";
                        }
                    }
                    else
                    {
                        MostrarMensajeTemporal("Por favor, ingrese un texto válido.", 2);
                        txtInput.Text = "";
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Fields of an OLS box QR as read by TryParseOlsQr; Description is always empty and
        /// WorkOrder is derived from LoteNumber.
        /// </summary>
        private sealed class OlsQrData
        {
            public string NumberPart { get; set; }
            public string Quantity { get; set; }
            public string Snp { get; set; }
            public string Description { get; set; }
            public string Batch { get; set; }
            public string LoteNumber { get; set; }
            public string SerialPrint { get; set; }
            public string WorkOrder { get; set; }
        }

        /// <summary>
        /// Fields of a SAP box QR as read by TryParseSapQr; WorkOrder and Box both come from the
        /// fifth segment.
        /// </summary>
        private sealed class SapQrData
        {
            public string NumberPart { get; set; }
            public string Snp { get; set; }
            public string Quantity { get; set; }
            public string Lote { get; set; }
            public string WorkOrder { get; set; }
            public string Box { get; set; }
        }





        /// <summary>
        /// Checks the format only: true when TryParseSapQr succeeds, with no comparison against the
        /// work order.
        /// </summary>
        private static bool EsSapQr(string qr)
        {
            SapQrData ignored;
            return TryParseSapQr(qr, out ignored);
        }

        /// <summary>
        /// Final-mode validator shared by Enter and the accept button. It rejects empty text first,
        /// then input that did not come from the QA scanner, then checks by mode. OLSDOS needs an
        /// allowed length and a matching release row, SAP without OLSDOS needs ValidarSapQrFinal,
        /// and any other mode needs a WO0 or S prefix. Each failure clears the box and returns
        /// false with the form still open.
        /// </summary>
        private bool TryFinalizeQrInput()
        {
            string scanned = txtInput.Text.Trim();

            if (string.IsNullOrWhiteSpace(scanned))
            {
                MostrarMensajeTemporal("Por favor, escanee un QR valido.", 2);
                txtInput.Text = "";
                txtInput.Focus();
                return false;
            }

            // Checked before any format validation, so a scan from the wrong device is refused
            // whatever its content.
            if (!CurrentInputIsQaScanner())
            {
                MostrarMensajeTemporal("QR bloqueado: use el scanner de calidad.", 4);
                txtInput.Text = "";
                txtInput.Focus();
                return false;
            }

            if (Program.olsdos == 1)
            {
                if (scanned.Length != 261 && scanned.Length != 196 && scanned.Length != 268)
                {
                    MostrarMensajeTemporal($"❌ Código QR inválido: debe tener /268/261 caracteres para MEXICO o 196 SI ES DE USA, pero tiene {scanned.Length}.", 5);
                    txtInput.Text = "";
                    txtInput.Focus();
                    return false;
                }

                string numeroParte = dtWorkOrder.Rows[0]["Número Parte"].ToString();
                string workOrder = dtWorkOrder.Rows[0]["Work Order"].ToString();
                if (!ReleaseQrExists(numeroParte, workOrder, scanned))
                {
                    MostrarErrorQrReleaseNoCoincide(numeroParte, workOrder, scanned);
                    txtInput.Text = "";
                    txtInput.Focus();
                    return false;
                }
            }
            else if (Program.sap == 1 && Program.olsdos != 1)
            {
                if (!ValidarSapQrFinal(scanned))
                {
                    txtInput.Text = "";
                    txtInput.Focus();
                    return false;
                }
            }
            else if (!scanned.StartsWith("WO0", StringComparison.OrdinalIgnoreCase) &&
                     !scanned.StartsWith("S", StringComparison.OrdinalIgnoreCase))
            {
                MostrarMensajeTemporal("Por favor, escanee un QR valido de WorkOrder.", 2);
                txtInput.Text = "";
                txtInput.Focus();
                return false;
            }

            // Setting ban and DialogResult OK together is what Input_FormClosing requires in final
            // mode; without both, the close would be cancelled.
            Result = scanned;
            ban = true;
            DialogResult = DialogResult.OK;
            Close();
            return true;
        }

        /// <summary>
        /// Case-insensitive phrase match; a null prompt counts as empty and returns false. For
        /// example, "Escanee el qr de la caja" matches "QR DE LA CAJA".
        /// </summary>
        private static bool EsPromptEscaneoCajaRelease(string prompt)
        {
            string normalized = (prompt ?? string.Empty).ToUpperInvariant();
            // Compatibilidad con prompts historicos: el release sin backflush usa QR de la caja.
            return normalized.Contains("QR DE LA CAJA") ||
                   normalized.Contains("ETIQUETA DE CAJA") ||
                   normalized.Contains("QR DEL REALESE") ||
                   normalized.Contains("QR DEL RELEASE") ||
                   normalized.Contains("QR DE RELEASE");
        }

        /// <summary>
        /// Adds the restart-queue button at most once. Later calls return at once because
        /// _btnReiniciarCola is already set, and nothing is added while the footer is null. A
        /// 20-pixel separator goes in first, then the button, after the existing footer items.
        /// </summary>
        private void ConfigurarBotonReiniciarCola()
        {
            if (_btnReiniciarCola != null || tlstrpFooter == null) return;

            _btnReiniciarCola = new ToolStripButton
            {
                AutoSize = false,
                Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F,
                    System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0))),
                ForeColor = SystemColors.ButtonHighlight,
                Image = global::BelreVex.Properties.Resources.impre,
                ImageTransparentColor = System.Drawing.Color.Magenta,
                Name = "btnReiniciarCola",
                Size = new System.Drawing.Size(97, 97),
                Text = "Reiniciar\ncola",
                TextAlign = ContentAlignment.BottomCenter,
                TextImageRelation = TextImageRelation.Overlay,
                ToolTipText = "Reiniciar spooler y limpiar cola de impresion",
            };
            _btnReiniciarCola.Click += btnReiniciarCola_Click;

            // El diseno de la pantalla escaneo-caja-anterior usa separadores como
            // espaciadores. Mantener el mismo patron evita que el nuevo boton quede
            // alineado con los botones originales.
            tlstrpFooter.Items.Add(new ToolStripSeparator { AutoSize = false, Size = new System.Drawing.Size(20, 85) });
            tlstrpFooter.Items.Add(_btnReiniciarCola);
        }

        /// <summary>
        /// async void event handler. The await frees the UI thread while the queue is restarted,
        /// and the form may be closed in the meantime, so disposal and the handle are checked
        /// before the refocus is queued with BeginInvoke.
        /// </summary>
        private async void btnReiniciarCola_Click(object sender, EventArgs e)
        {
            // Este Input sigue modal mientras se recupera la cola.
            await BelreVex.Classes_Modelo_labels.SpoolerTastks.ReiniciarColaConRecuperacionAsync();
            if (IsDisposed || !IsHandleCreated) return;
            BeginInvoke((MethodInvoker)(() =>
            {
                // Checked again inside the queued delegate, because the form can be disposed
                // between BeginInvoke and the delegate running.
                if (!IsDisposed && txtInput.CanFocus)
                {
                    txtInput.Focus();
                    txtInput.Select();
                }
            }));
        }

        /// <summary>
        /// Parses the scan, then compares it with row 0 after trimming and ignoring case: part
        /// number (ItemCode when "Número Parte" is empty), SNP and work order. SNP is skipped when
        /// the table has none; quantity, lot and box only appear in the message. Any mismatch shows
        /// the expected and scanned values for 7 seconds and returns false.
        /// </summary>
        private bool ValidarSapQrFinal(string scanned)
        {
            SapQrData parsed;
            if (!TryParseSapQr(scanned, out parsed))
            {
                MostrarMensajeTemporal(
                    "❌ QR SAP inválido.\n\nFormato esperado: PARTE-*SNP-*QTY-*LOTE-*WO-CAJA\n" +
                    "Escaneado: " + scanned + "\n\n" +
                    "Nota: si ve '* en lugar de -*, revise el idioma del teclado/scanner (ES/EN).",
                    7);
                return false;
            }

            string numberPartEsperado = GetWorkOrderColumnValue("Número Parte");
            if (string.IsNullOrWhiteSpace(numberPartEsperado))
                numberPartEsperado = GetWorkOrderColumnValue("ItemCode");
            string snpEsperado = GetWorkOrderColumnValue("SNP");
            string workOrderEsperado = GetWorkOrderColumnValue("Work Order");

            bool numberPartOk = string.Equals(
                NormalizeForCompare(parsed.NumberPart),
                NormalizeForCompare(numberPartEsperado),
                StringComparison.OrdinalIgnoreCase);
            bool snpOk = string.IsNullOrWhiteSpace(snpEsperado) ||
                         string.Equals(
                             NormalizeForCompare(parsed.Snp),
                             NormalizeForCompare(snpEsperado),
                             StringComparison.OrdinalIgnoreCase);
            bool woOk = string.Equals(
                NormalizeForCompare(parsed.WorkOrder),
                NormalizeForCompare(workOrderEsperado),
                StringComparison.OrdinalIgnoreCase);

            if (numberPartOk && snpOk && woOk)
                return true;

            MostrarMensajeTemporal(
                "❌ QR SAP no corresponde a la caja actual.\n\n" +
                "Esperado:\n" +
                "• Parte: " + numberPartEsperado + "\n" +
                "• SNP: " + snpEsperado + "\n" +
                "• WO: " + workOrderEsperado + "\n\n" +
                "Escaneado:\n" +
                "• Parte: " + parsed.NumberPart + "\n" +
                "• SNP: " + parsed.Snp + "\n" +
                "• QTY: " + parsed.Quantity + "\n" +
                "• Lote: " + parsed.Lote + "\n" +
                "• WO: " + parsed.WorkOrder + " | Caja: " + parsed.Box,
                7);
            return false;
        }

        /// <summary>
        /// Normalizes the separators, splits on "-*" and needs at least five parts; the fifth part
        /// is split at its last '-' into work order and box. For example "P1-*24-*48-*L7-*WO55-3"
        /// gives part P1, SNP 24, quantity 48, lot L7, work order WO55 and box 3. A fifth part like
        /// "WO55" or "WO55-" fails, and parts after the fifth are ignored.
        /// </summary>
        private static bool TryParseSapQr(string qr, out SapQrData qrData)
        {
            qrData = null;

            string normalized = NormalizarSeparadoresSapQr(qr);
            string[] arr = normalized.Split(new[] { "-*" }, StringSplitOptions.None);
            if (arr.Length < 5)
                return false;

            string workOrderAndBox = arr[4];
            int lastDash = workOrderAndBox.LastIndexOf('-');
            if (lastDash <= 0 || lastDash >= workOrderAndBox.Length - 1)
                return false;

            qrData = new SapQrData
            {
                NumberPart = arr[0].Trim(),
                Snp = arr[1].Trim(),
                Quantity = arr[2].Trim(),
                Lote = arr[3].Trim(),
                WorkOrder = workOrderAndBox.Substring(0, lastDash).Trim(),
                Box = workOrderAndBox.Substring(lastDash + 1).Trim()
            };

            // Quantity and lot may be empty; only part, SNP, work order and box are required.
            return !string.IsNullOrWhiteSpace(qrData.NumberPart) &&
                   !string.IsNullOrWhiteSpace(qrData.Snp) &&
                   !string.IsNullOrWhiteSpace(qrData.WorkOrder) &&
                   !string.IsNullOrWhiteSpace(qrData.Box);
        }

        /// <summary>
        /// Turns an apostrophe-like character followed by '*' into "-*", so "P1'*24" becomes
        /// "P1-*24" and still splits correctly. Null becomes an empty string.
        /// </summary>
        private static string NormalizarSeparadoresSapQr(string qr)
        {
            return (qr ?? string.Empty)
                .Replace("'*", "-*")   // algunos scanners europeos emiten ' en lugar de -
                .Replace("’*", "-*")   // acento tipografico
                .Replace("‘*", "-*");  // comilla invertida
        }

        /// <summary>Verifica si un QR de release ya existe en MySQL.</summary>
        private bool ReleaseQrExists(string numeroParte, string workOrderValue, string scannedQr)
        {
            // A connection is opened for each call and disposed on exit; a connection or query
            // error is thrown to the caller.
            using (var conn = Conexion.ObtenerConexion())
            {
                conn.Open();
                using (var cmd = new MySqlCommand(@"
                    SELECT EXISTS(
                        SELECT 1
                          FROM report_realease
                         WHERE number_part = @modelo
                           AND work_order  = @wo
                           AND qr_code     = @qr
                    );", conn))
                {
                    cmd.Parameters.AddWithValue("@modelo", numeroParte);
                    cmd.Parameters.AddWithValue("@wo", workOrderValue);
                    cmd.Parameters.AddWithValue("@qr", scannedQr);
                    object result = cmd.ExecuteScalar();
                    // EXISTS yields 0 or 1, so only an exact 1 counts as found; null or DBNull
                    // return false.
                    return result != null && result != DBNull.Value && Convert.ToInt32(result) == 1;
                }
            }
        }

        /// <summary>
        /// Long QRs are shortened by ResumirQrLargo so the toast stays readable.
        /// </summary>
        private void MostrarErrorQrReleaseNoCoincide(string numeroParte, string workOrderValue, string scannedQr)
        {
            MostrarMensajeTemporal(
                "❌ QR de release incorrecto.\n\n" +
                "Debe escanear una etiqueta de release de:\n" +
                "• WO: " + workOrderValue + "\n" +
                "• Parte: " + numeroParte + "\n\n" +
                "QR escaneado: " + ResumirQrLargo(scannedQr) + "\n\n" +
                "Verifique que sea la etiqueta de la caja actual.",
                7);
        }

        /// <summary>
        /// Text of 42 characters or fewer is returned trimmed. Longer text becomes its length plus
        /// its first 22 and last 12 characters: a 261-character QR shows as "261 caracteres [", 22
        /// characters, "…", 12 characters and "]".
        /// </summary>
        private static string ResumirQrLargo(string value)
        {
            string clean = (value ?? string.Empty).Trim();
            if (clean.Length <= 42) return clean;
            return clean.Length + " caracteres [" + clean.Substring(0, 22) + "…" + clean.Substring(clean.Length - 12) + "]";
        }



        /// <summary>
        /// Follows the same order as Enter in txtInput_KeyPress, with these differences: empty text
        /// is rejected first, the OLSDOS branch goes straight to the release lookup, and besides a
        /// SAP-format QR the prefix check accepts only "WO0", matched case-sensitively.
        /// </summary>
        private void btnAccept_Click(object sender, EventArgs e)
        {
            if (_finalQrMode)
            {
                TryFinalizeQrInput();
                return;
            }

            if (!string.IsNullOrWhiteSpace(txtInput.Text))
            {
                if (TryValidateBoxQr(txtInput.Text.Trim()))
                {
                    return;
                }

                // Validar si es OLSDOS
                if (Program.olsdos == 1)
                {
                    string qr = txtInput.Text.Trim();
                    // Row 0 must exist and have both columns.
                    string numeroParte = dtWorkOrder.Rows[0]["Número Parte"].ToString();
                    string workOrder = dtWorkOrder.Rows[0]["Work Order"].ToString();
                    if (!ReleaseQrExists(numeroParte, workOrder, qr))
                    {
                        MostrarErrorQrReleaseNoCoincide(numeroParte, workOrder, qr);
                        txtInput.Text = "";
                        return;
                    }

                    Result = qr;
                    ban = true;
                    DialogResult = DialogResult.OK;
                    Close();
                    return;
                }

                if (txtInput.Text.StartsWith("WO0") ||
                    (Program.sap == 1 && Program.olsdos != 1 && EsSapQr(txtInput.Text)))
                {
                    Result = txtInput.Text;
                    ban = true;
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                {
                    MostrarMensajeTemporal("Por favor, ingrese un texto válido.", 2);
                    txtInput.Text = "";
                }
            }
            else
            {
                MostrarMensajeTemporal("Por favor, ingrese un texto válido.", 2);
                txtInput.Text = "";
            }
        }



        /// <summary>
        /// In final mode every close is cancelled unless a validated scan set ban and DialogResult
        /// OK, and DialogResult is reset to None so a cancelled close leaves no result behind.
        /// Otherwise a close goes through when canClose is set or a result was already chosen. A
        /// user close starts supervisor authorization, and a close for any other reason is
        /// cancelled.
        /// </summary>
        private void Input_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (_finalQrMode)
            {
                if (!ban || DialogResult != DialogResult.OK)
                {
                    e.Cancel = true;
                    DialogResult = DialogResult.None;
                    MostrarMensajeTemporal("Debe escanear y validar el QR de la caja para terminar.", 5);
                    if (txtInput.CanFocus)
                    {
                        txtInput.Focus();
                        txtInput.Select();
                    }
                }

                return;
            }

            if (canClose || DialogResult != DialogResult.None)
                return;

            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                TryCancelAll();
            }
            else
            {
                e.Cancel = true;
            }
        }




        /// <summary>
        /// Runs only in sin-backflush mode without OLSDOS and returns false otherwise, letting the
        /// caller continue. In that mode it always returns true: either the QR matched and the form
        /// closes with OK, or a message was shown and the box cleared. The QR must parse, its part
        /// must match row 0 (or ItemCode), the work order taken from its lot must match, and its
        /// lot must equal the last batch printed for that work order.
        /// </summary>
        private bool TryValidateBoxQr(string scannedQr)
        {
            // Sin backflush no busca piezas ni escribe episodios: solo confirma que el QR
            // impreso o reimpreso pertenece a la caja pendiente y continúa el release.
            if (!(Program.ModoSinBackflushActivo() && Program.olsdos != 1))
                return false;

            OlsQrData parsed;
            string error;
            if (!TryParseOlsQr(scannedQr, out parsed, out error))
            {
                MostrarMensajeTemporal(error, 4);
                txtInput.Text = "";
                txtInput.Focus();
                return true;
            }

            string numberPartEsperado = GetWorkOrderColumnValue("Número Parte");
            if (string.IsNullOrWhiteSpace(numberPartEsperado))
                numberPartEsperado = GetWorkOrderColumnValue("ItemCode");
            string workOrderEsperada = GetWorkOrderColumnValue("Work Order");

            if (!string.Equals(NormalizeForCompare(parsed.NumberPart), NormalizeForCompare(numberPartEsperado), StringComparison.OrdinalIgnoreCase))
            {
                MostrarMensajeTemporal("❌ Numero de parte incorrecto.\nEsperado: " + numberPartEsperado + "\nEscaneado: " + parsed.NumberPart, 5);
                txtInput.Text = "";
                txtInput.Focus();
                return true;
            }

            if (!string.Equals(NormalizeForCompare(parsed.WorkOrder), NormalizeForCompare(workOrderEsperada), StringComparison.OrdinalIgnoreCase))
            {
                MostrarMensajeTemporal("❌ Lote incorrecto.\nEsperado WO: " + workOrderEsperada + "\nEscaneado: " + parsed.LoteNumber, 5);
                txtInput.Text = "";
                txtInput.Focus();
                return true;
            }

            // En sin backflush el QR enviado a release debe ser la última caja impresa.
            if (Program.ModoSinBackflushActivo())
            {
                // Both lots are compared after OlsReprintService normalization and shown in its
                // print format, so both sides use the same form. A null result means no label was
                // recorded, and the scan is refused.
                var lastBatch = BelreVex.Classes_Modelo_labels.OlsReprintService.GetLastBatch(parsed.WorkOrder);
                if (lastBatch == null)
                {
                    MostrarMensajeTemporal("❌ No hay etiqueta registrada para el lote " + parsed.LoteNumber + ".", 5);
                    txtInput.Text = ""; txtInput.Focus();
                    return true;
                }
                if (!string.Equals(
                    NormalizeLoteForCompare(lastBatch.Batch),
                    NormalizeLoteForCompare(parsed.LoteNumber),
                    StringComparison.OrdinalIgnoreCase))
                {
                    MostrarMensajeTemporal(
                        "❌ Lote incorrecto.\nEsperado: " +
                        BelreVex.Classes_Modelo_labels.OlsReprintService.FormatBatchForPrint(lastBatch.Batch) +
                        "\nEscaneado: " +
                        BelreVex.Classes_Modelo_labels.OlsReprintService.FormatBatchForPrint(parsed.LoteNumber),
                        5);
                    txtInput.Text = ""; txtInput.Focus();
                    return true;
                }
            }

            SinBackflushQrValidado = true;
            SinBackflushWorkOrder = parsed.WorkOrder;
            SinBackflushNumberPart = parsed.NumberPart;
            SinBackflushLoteNumber = parsed.LoteNumber;
            // Result carries the work order parsed from the QR, not the raw text.
            Result = parsed.WorkOrder;
            ban = true;
            DialogResult = DialogResult.OK;
            Close();
            return true;
        }

        /// <summary>
        /// Guarded read of row 0: returns an empty string for a null table, no rows or a missing
        /// column, and a DBNull cell also converts to an empty string.
        /// </summary>
        private string GetWorkOrderColumnValue(string columnName)
        {
            if (dtWorkOrder == null || dtWorkOrder.Rows.Count == 0) return string.Empty;
            if (!dtWorkOrder.Columns.Contains(columnName)) return string.Empty;
            return Convert.ToString(dtWorkOrder.Rows[0][columnName]);
        }

        /// <summary>
        /// Only trims, with null treated as empty; callers do the case-insensitive comparison.
        /// </summary>
        private static string NormalizeForCompare(string value)
        {
            return (value ?? string.Empty).Trim();
        }

        private static string NormalizeLoteForCompare(string value)
        {
            return BelreVex.Classes_Modelo_labels.OlsReprintService.NormalizeBatchForCompare(value);
        }

        /// <summary>
        /// Splits on "-*" and needs at least six parts, read in this order: part, quantity, SNP,
        /// batch, lot and serial print. For example "P1-*10-*5-*B9-*WO8-2-*S4" gives batch B9, lot
        /// WO8-2, serial print S4 and work order WO8. With more than six parts it looks for the
        /// first part equal to "serial". If found past index 4, the lot is the part before it and
        /// the serial print the part after it, or empty at the end.
        /// </summary>
        private static bool TryParseOlsQr(string scannedQr, out OlsQrData qrData, out string error)
        {
            qrData = null;
            error = null;

            string[] arr = (scannedQr ?? string.Empty).Split(new[] { "-*" }, StringSplitOptions.None);
            if (arr.Length < 6)
            {
                error = "❌ QR invalido. Debe contener numero de parte, cantidad, SNP, batch, serial y serial print.";
                return false;
            }

            string batch = arr[3].Trim();
            string loteNumber = arr[4].Trim();
            string serialPrint = arr[5].Trim();

            if (arr.Length > 6)
            {
                int serialIndex = -1;
                for (int i = 0; i < arr.Length; i++)
                {
                    if (string.Equals(arr[i].Trim(), "serial", StringComparison.OrdinalIgnoreCase))
                    {
                        serialIndex = i;
                        break;
                    }
                }

                // A "serial" marker at index 4 or lower, or no marker, keeps the default positions
                // set above. For example, with parts P1, 10, 5, B9, X, WO8-2, serial, S4 the
                // marker is at index 6, so the lot is WO8-2 and the serial print S4.
                if (serialIndex > 4)
                {
                    batch = arr[3].Trim();
                    loteNumber = arr[serialIndex - 1].Trim();
                    serialPrint = serialIndex + 1 < arr.Length ? arr[serialIndex + 1].Trim() : string.Empty;
                }
            }

            string workOrder = ExtractWorkOrderFromLote(loteNumber);

            // Quantity, SNP and serial print may be empty; part, batch, lot and the derived work
            // order are required.
            if (string.IsNullOrWhiteSpace(arr[0])
                || string.IsNullOrWhiteSpace(batch)
                || string.IsNullOrWhiteSpace(loteNumber)
                || string.IsNullOrWhiteSpace(workOrder))
            {
                error = "❌ QR invalido. No se pudo obtener numero de parte, batch o serial.";
                return false;
            }

            qrData = new OlsQrData
            {
                NumberPart = arr[0].Trim(),
                Quantity = arr[1].Trim(),
                Snp = arr[2].Trim(),
                Description = string.Empty,
                Batch = batch,
                LoteNumber = loteNumber,
                SerialPrint = serialPrint,
                WorkOrder = workOrder
            };

            return true;
        }

        /// <summary>
        /// Drops the suffix after the last '-': "WO8-2" gives "WO8", "WO8" stays as it is, and "-2"
        /// (dash at index 0) is returned whole. Empty or blank input gives an empty string.
        /// </summary>
        private static string ExtractWorkOrderFromLote(string loteNumber)
        {
            if (string.IsNullOrWhiteSpace(loteNumber)) return string.Empty;

            string clean = loteNumber.Trim();
            int separator = clean.LastIndexOf('-');
            return separator > 0 ? clean.Substring(0, separator) : clean;
        }

        #region Cancelacion área

        // ========= NUEVO: métodos para cancelar todo el proceso =========
        private void TryCancelAll()
        {
            // Pedir NS + NP + contraseña
            Program.cambio = "";
            // Program.cambio is cleared just before the dialog, so a value left by an earlier
            // dialog cannot authorize this close. Only "SI" after the dialog closes the form; any
            // other value leaves it open with a message.
            using (ModeloCambio db = new ModeloCambio("No de Nomina de supervisor para cerrar", 0))
                db.ShowDialog(this);

            if (Program.cambio == "SI")
            {
                Program.cambio = "";     // reset flag
                canClose = true;         // habilitar cierre
                Result = null;           // sin resultado
                DialogResult = DialogResult.Cancel;
                Close();                  // cerrar Input (deja el flujo funcionando)
            }
            else
            {
                MostrarMensajeTemporal("Operación cancelada: autorización inválida.", 4);
            }
        }

        // Botón cerrar (X del toolstrip)
        private void btnCerrar_Click(object sender, EventArgs e)
        {
            // The toolbar close button, wired in the designer, takes the same supervisor
            // authorization path as a user close.
            TryCancelAll();
        }
        #endregion

        #region Botones Toolstrips
        private void toolStripSeparator3_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Same supervisor cancel path as btnCerrar_Click.
        /// </summary>
        private void btnCancelar_Click(object sender, EventArgs e)
        {
            TryCancelAll();
        }

        /// <summary>
        /// Supervisor-gated print action. After the ModeloCambio dialog, "SI" in Program.cambio
        /// selects one of three paths. Sin-backflush without OLSDOS reprints the last OLS label and
        /// stops on a reported failure; OLSDOS prints a release label and reports a null or failed
        /// result; any other mode prints the SNP label. The form stays open in every case, waiting
        /// for the scan.
        /// </summary>
        private void toolStripButton1_Click(object sender, EventArgs e)// boton impresion
        {
            try
            {
                try
                {
                    using (ModeloCambio db = new ModeloCambio("Nomina de Supervisor para imprimir WorkOrder", 0))
                        db.ShowDialog(this);

                    if (Program.cambio == "SI")
                    {
                        if (Program.ModoSinBackflushActivo() && Program.olsdos != 1)
                        {
                            string resultMessage;
                            if (!WorkS.ReimprimirUltimaEtiquetaOlsSinBackflush(dtWorkOrder, Program.nominasup, out resultMessage))
                            {
                                MessageBox.Show(resultMessage, "Reimpresion", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                return;
                            }

                            MostrarMensajeTemporal("Reimpresion enviada y registrada.", 3);
                        }
                        else if (Program.olsdos == 1)
                        {
                            var printResult = WorkS.Imprimir_ClickLabelSNPRELEASE(dtWorkOrder, Program.nombre, Program.lote, 1);
                            if (printResult == null || !printResult.Success)
                                MostrarMensajeTemporal("No se imprimió la etiqueta. Revise el nombre y estado de la impresora; el QR sigue pendiente.", 7);

                        }
                        else
                        {
                            WorkS.Imprimir_ClickLabelSNP(dtWorkOrder, Program.nombre, Program.lote);
                        }


                    }
                }
                catch (Exception ex)
                {
                    // A print exception is logged and shown as a warning instead of closing the
                    // form, so the pending scan can still be entered.
                    Console.WriteLine("[INPUT PRINT] La reimpresión falló y el Input permanece activo: " + ex);
                    MessageBox.Show(
                        "No se pudo imprimir. Revise que la impresora configurada exista y esté disponible.\n\n" +
                        "El proceso continúa esperando el QR de la caja.",
                        "Impresión no disponible",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            }
            finally
            {
                // Runs on every exit, including the early return, so an "SI" authorization is
                // never left in Program.cambio for the next dialog, and focus goes back to the
                // text box.
                Program.cambio = "";

                if (!IsDisposed && txtInput.CanFocus)
                {
                    txtInput.Focus();
                    txtInput.Select();
                }
            }

        }
        #endregion


        #region Raw Input para identificar cual scanner de QA mandó el lote
        /// <summary>
        /// Registers this window for raw keyboard input. Flags 0 keep the normal keyboard messages,
        /// so txtInput still receives typed text while WndProc also sees WM_INPUT. A failed
        /// registration throws.
        /// </summary>
        private void RegisterKeyboardDevices()
        {
            RAWINPUTDEVICE[] devices = new RAWINPUTDEVICE[1];

            // Teclado/scanner tipo keyboard
            devices[0].usUsagePage = 0x01; // Generic desktop
            devices[0].usUsage = 0x06;     // Keyboard
            devices[0].dwFlags = 0;        // 👈 IMPORTANTE: ya no usamos RIDEV_NOLEGACY
            devices[0].hwndTarget = this.Handle;

            if (!RegisterRawInputDevices(devices, (uint)devices.Length, (uint)Marshal.SizeOf(typeof(RAWINPUTDEVICE))))
            {
                throw new Exception("No se pudo registrar Raw Input");
            }
        }


        /// <summary>
        /// Two-call pattern: the first call, with a null buffer, writes the needed size into
        /// dataSize, and the second copies the data into an unmanaged buffer. A result of
        /// uint.MaxValue, a size smaller than the header or a short copy returns IntPtr.Zero. The
        /// buffer is freed in every case.
        /// </summary>
        private IntPtr GetDeviceHandleFromRawInput(IntPtr lParam)
        {
            if (lParam == IntPtr.Zero) return IntPtr.Zero;

            uint dataSize = 0;
            uint sizeResult = GetRawInputData(
                lParam,
                RID_INPUT,
                IntPtr.Zero,
                ref dataSize,
                Marshal.SizeOf(typeof(RAWINPUTHEADER)));

            if (sizeResult == uint.MaxValue || dataSize < Marshal.SizeOf(typeof(RAWINPUTHEADER)))
                return IntPtr.Zero;

            IntPtr buffer = Marshal.AllocHGlobal((int)dataSize);
            try
            {
                uint copiedSize = GetRawInputData(
                    lParam,
                    RID_INPUT,
                    buffer,
                    ref dataSize,
                    Marshal.SizeOf(typeof(RAWINPUTHEADER)));

                if (copiedSize == uint.MaxValue || copiedSize != dataSize)
                    return IntPtr.Zero;

                // Only header.hDevice is used; the keyboard part is read along with it because
                // only keyboards are registered.
                RAWINPUT raw = Marshal.PtrToStructure<RAWINPUT>(buffer);
                return raw.header.hDevice;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Reads up to 256 characters of the device path into the builder and returns the builder's
        /// contents.
        /// </summary>
        private string GetDeviceName(IntPtr deviceHandle)
        {
            var nameBuilder = new System.Text.StringBuilder(256);
            uint nameSize = (uint)nameBuilder.Capacity;

            GetRawInputDeviceInfo(deviceHandle, RIDI_DEVICENAME, nameBuilder, ref nameSize);

            return nameBuilder.ToString();
        }

        /// <summary>
        /// Joins the second and third '#'-separated segments of the path, so "A#B#C#D" gives "B#C".
        /// A path with fewer than three segments gives an empty string, and WndProc then uses the
        /// whole path.
        /// </summary>
        private string GetSerialFromDevicePath(string devicePath)
        {
            var partes = (devicePath ?? string.Empty).Split('#');
            if (partes.Length >= 3)
                return partes[1] + "#" + partes[2];

            return string.Empty;
        }

        /// <summary>
        /// Managed layout of a keyboard RAWINPUT, header followed by keyboard data, so
        /// PtrToStructure can read header.hDevice from the copied buffer.
        /// </summary>
        private struct RAWINPUT
        {
            public RAWINPUTHEADER header;
            public RAWKEYBOARD keyboard;
        }

        /// <summary>
        /// Registration entry passed in an array to RegisterRawInputDevices; its marshalled size is
        /// the cbSize argument.
        /// </summary>
        private struct RAWINPUTDEVICE
        {
            public ushort usUsagePage;
            public ushort usUsage;
            public uint dwFlags;
            public IntPtr hwndTarget;
        }

        /// <summary>
        /// hDevice identifies the source device and is what GetDeviceHandleFromRawInput returns;
        /// the struct's size is passed as cbSizeHeader to GetRawInputData.
        /// </summary>
        private struct RAWINPUTHEADER
        {
            public uint dwType;
            public uint dwSize;
            public IntPtr hDevice;
            public IntPtr wParam;
        }

        /// <summary>
        /// Keyboard payload; none of its fields is read here.
        /// </summary>
        private struct RAWKEYBOARD
        {
            public ushort MakeCode;
            public ushort Flags;
            public ushort Reserved;
            public ushort VKey;
            public uint Message;
            public uint ExtraInformation;
        }
        #endregion
    }
}
