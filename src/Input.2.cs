/*
 * Shows a borderless modal dialog that reads one scanned QR or work-order code, checks it
 * according to the mode flags in Program (sap, olsdos, ModoSinBackflushActivo), and on success
 * stores it in Result and closes with DialogResult.OK. The Accept button and the Enter key both go
 * through TryFinalizeQrInput when the seven-argument constructor set final mode; otherwise they
 * try TryValidateBoxQr first, then the report_realease lookup or a prefix or SAP-format check. In
 * final mode Raw Input is registered so WndProc records which keyboard device typed last, and
 * CurrentInputIsQaScanner compares that device with the configured QA scanner. A user close is
 * held back until a supervisor authorizes it through ModeloCambio, and the same authorization
 * gates the reprint button.
 */
using MySql.Data.MySqlClient;
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using BelreVex.Classes_Modelo_labels;
using BelreVex.Consulta_Altas.SAP;

namespace BelreVex
{
    public partial class Input : Form
    {
        /// <summary>
        /// Set to true on every accepting path, just before DialogResult.OK is assigned.
        /// </summary>
        bool ban;
        /// <summary>
        /// Only the first row is read. When olsdos is 1, the release checks read Rows[0] directly,
        /// so the table must have at least one row with "Número Parte" and "Work Order" columns.
        /// </summary>
        DataTable dtWorkOrder;
        /// <summary>
        /// Set only by the seven-argument constructor. When true, both Accept and Enter go only to
        /// TryFinalizeQrInput and skip the box-QR and release paths below.
        /// </summary>
        private bool _finalQrMode;
        /// <summary>
        /// When false, CurrentInputIsQaScanner accepts input from any device.
        /// </summary>
        private bool _requireQaScanner;
        /// <summary>
        /// Command for GetRawInputData that asks for the whole RAWINPUT block: header plus device
        /// data.
        /// </summary>
        private const int RID_INPUT = 0x10000003;
        private const int RIDI_DEVICENAME = 0x20000007;
        /// <summary>
        /// Null after an authorized cancel. On the box-QR path it holds the work order taken from
        /// the lote, not the scanned text. On the Accept WO0 path it keeps the text untrimmed.
        /// </summary>
        public string Result { get; private set; }
        /// <summary>
        /// Set to true only by TryValidateBoxQr on success, together with the three values below,
        /// so a caller can tell that Result is a derived work order.
        /// </summary>
        public bool SinBackflushQrValidado { get; private set; }
        public string SinBackflushWorkOrder { get; private set; }
        public string SinBackflushNumberPart { get; private set; }
        public string SinBackflushLoteNumber { get; private set; }
        /// <summary>
        /// Normalized with the same NormalizeDeviceId as _lastRawInputDeviceId so the two compare
        /// equal. An empty value turns the scanner check off.
        /// </summary>
        private string _qaScannerDeviceId = "";
        /// <summary>
        /// Written by WndProc on each WM_INPUT message. The timestamp lets CurrentInputIsQaScanner
        /// ignore a device that has not typed recently.
        /// </summary>
        private string _lastRawInputDeviceId = "";
        private DateTime _lastRawInputSeenUtc = DateTime.MinValue;

        /// <summary>
        /// With sap set to 1, im equal to 1 selects the enlarged box-scan layout. Any other im
        /// shows the reprint button and hides the close button. With sap not set, the reprint
        /// button stays hidden.
        /// </summary>
        public Input(string title, string prompt, DataTable dtworkorder, int im = 0)
        {
            InitializeComponent();

            // dtWorkOrder is stored in every mode, because the olsdos release checks index it
            // directly.
            dtWorkOrder = dtworkorder;
            if (Program.sap == 1)
            {
                if (im == 1)
                {
                    AplicarLayoutEscaneoCajaAnterior();
                }
                else
                {
                    impresionbtn.Visible = true;
                    btnCancelar.Visible = false;
                }

                dtWorkOrder = dtworkorder;
            }
            else
            {
                impresionbtn.Visible = false;
            }

            this.Text = title;
            this.FormClosing += Form1_FormClosing;
            // Example: sap 1, sin-backflush active, olsdos 2 and a prompt of "Escanee la WORK
            // ORDER" (matched case-insensitively) show the box-QR request. Any other combination
            // shows the caller's prompt unchanged.
            lblPrompt.Text = Program.sap == 1
                && Program.ModoSinBackflushActivo()
                && Program.olsdos != 1
                && !string.IsNullOrWhiteSpace(prompt)
                && prompt.IndexOf("WORK ORDER", StringComparison.OrdinalIgnoreCase) >= 0
                ? "Por favor, escanee el QR de la caja:"
                : prompt;
        }

        /// <summary>
        /// The four-argument constructor runs first, so layout, buttons and prompt are already set
        /// when final mode is switched on here.
        /// </summary>
        public Input(string title, string prompt, DataTable dtworkorder, int im, bool finalQrMode, bool requireQaScanner, string qaScannerDeviceId)
            : this(title, prompt, dtworkorder, im)
        {
            _finalQrMode = finalQrMode;
            _requireQaScanner = requireQaScanner;
            _qaScannerDeviceId = MultiPartRoleCatalog.NormalizeDeviceId(qaScannerDeviceId);
            // Hidden in final mode whatever the base constructor chose.
            btnCancelar.Visible = false;
            txtInput.Focus();
            txtInput.Select();
            // A registration failure is only logged. In that case no WM_INPUT arrives,
            // _lastRawInputDeviceId stays empty, and every scan is rejected when a QA scanner id
            // is configured. Focus is requested again because the calls made before the form is
            // visible do not take effect.
            Shown += (s, e) =>
            {
                try { RegisterKeyboardDevices(); }
                catch (Exception ex) { Console.WriteLine("No se pudo registrar Raw Input en Input final: " + ex.Message); }
                txtInput.Focus();
                txtInput.Select();
            };
        }

        /// <summary>
        /// Enlarges the form to 920x610 and stacks the controls without overlap: the prompt runs
        /// from y 115 to 445, the text box from 455 to 508, and the footer from 510 to 610, filling
        /// the bottom edge exactly.
        /// </summary>
        private void AplicarLayoutEscaneoCajaAnterior()
        {
            ClientSize = new Size(920, 610);

            a.Location = new Point(-(200 + 147), 0);
            a.Size = new Size(1614, 96);

            lblPrompt.Font     = new Font("Microsoft Sans Serif", 36f, FontStyle.Bold);
            lblPrompt.Location = new Point(24, 115);
            lblPrompt.Size     = new Size(872, 330);
            lblPrompt.TextAlign = ContentAlignment.MiddleCenter;

            txtInput.Font     = new Font("Microsoft Sans Serif", 30f);
            txtInput.Location = new Point(92, 455);
            txtInput.Size     = new Size(736, 53);
            tlstrpFooter.Location = new Point(0, 510);
            tlstrpFooter.Size     = new Size(920, 100);
        }

        public static void MostrarMensajeTemporal(string texto, int tiempoEnSegundos = 2)
        {
            BelreVex.Ventanas_Disyuntivas.Dialogs.ToastNotifier.Mostrar(texto, tiempoEnSegundos);
        }

        /// <summary>
        /// 0x00FF is WM_INPUT. It prefers the serial segment of the device path and falls back to
        /// the full path when there is none. Every message, including this one, is still passed to
        /// the base handler, so normal key handling continues.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x00FF)
            {
                IntPtr hDevice = GetDeviceHandleFromRawInput(m.LParam);
                if (hDevice != IntPtr.Zero)
                {
                    string devicePath = GetDeviceName(hDevice);
                    string serial = GetSerialFromDevicePath(devicePath);
                    _lastRawInputDeviceId = MultiPartRoleCatalog.NormalizeDeviceId(
                        string.IsNullOrWhiteSpace(serial) ? devicePath : serial);
                    _lastRawInputSeenUtc = DateTime.UtcNow;
                }
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Example: with QA id "X" and the last device "x" seen 3 seconds ago the result is true,
        /// because the comparison ignores case. Seen 6 seconds ago, or with no device recorded, the
        /// result is false. The check only applies when both the requirement flag and an id are
        /// set.
        /// </summary>
        private bool CurrentInputIsQaScanner()
        {
            if (!_requireQaScanner) return true;
            if (string.IsNullOrWhiteSpace(_qaScannerDeviceId)) return true;
            if (string.IsNullOrWhiteSpace(_lastRawInputDeviceId)) return false;
            if ((DateTime.UtcNow - _lastRawInputSeenUtc).TotalSeconds > 5) return false;
            return string.Equals(_lastRawInputDeviceId, _qaScannerDeviceId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Needs at least five "-*" fields, and the fifth must contain a dash that is neither its
        /// first nor its last character. Example: "P-*10-*5-*L1-*WO12-4" gives p[4] "WO12-4" with
        /// lastDash 4, so true. "…-*WO12" has no dash, so false. Extra fields are allowed.
        /// </summary>
        private static bool EsSapQr(string qr)
        {
            var p = qr.Split(new[] { "-*" }, StringSplitOptions.None);
            if (p.Length < 5) return false;
            int lastDash = p[4].LastIndexOf('-');
            return lastDash > 0 && lastDash < p[4].Length - 1;
        }

        /// <summary>
        /// Checks in a fixed order: empty text, then the source device, then the mode-specific
        /// format. Each rejection clears and refocuses the box and returns false. Only success
        /// closes the dialog with the trimmed text.
        /// </summary>
        private bool TryFinalizeQrInput()
        {
            string scannedQr = txtInput.Text.Trim();
            if (string.IsNullOrWhiteSpace(scannedQr))
            {
                MostrarMensajeTemporal("Por favor, escanee un QR valido.", 2);
                txtInput.Text = "";
                txtInput.Focus();
                return false;
            }

            if (!CurrentInputIsQaScanner())
            {
                MostrarMensajeTemporal("QR bloqueado: use el scanner de calidad.", 4);
                txtInput.Text = "";
                txtInput.Focus();
                return false;
            }

            if (Program.olsdos == 1)
            {
                // The release QR must be exactly 261 or 196 characters long before the database is
                // queried.
                if (scannedQr.Length != 261 && scannedQr.Length != 196)
                {
                    MostrarMensajeTemporal($"❌ Código QR inválido: debe tener 261 caracteres para MEXICO o 196 SI ES DE USA, pero tiene {scannedQr.Length}.", 5);
                    txtInput.Text = "";
                    txtInput.Focus();
                    return false;
                }
                // The release row must match this part number, work order and exact QR text.
                var modeloReleaseFinal = dtWorkOrder.Rows[0]["Número Parte"].ToString();
                var workOrderValueFinal = dtWorkOrder.Rows[0]["Work Order"].ToString();
                if (!ReleaseQrExists(modeloReleaseFinal, workOrderValueFinal, scannedQr))
                {
                    MostrarMensajeTemporal("❌ QR no coincide. Intente de nuevo.", 5);
                    txtInput.Text = "";
                    txtInput.Focus();
                    return false;
                }
            }
            else if (Program.sap == 1 && Program.olsdos != 1)
            {
                // In SAP mode only the dash-star layout checked by EsSapQr is accepted.
                if (!EsSapQr(scannedQr))
                {
                    MostrarMensajeTemporal("QR SAP inválido. Formato: PARTE-*SNP-*QTY-*LOTE-*WO-CAJA", 4);
                    txtInput.Text = "";
                    txtInput.Focus();
                    return false;
                }
            }
            else if (!scannedQr.StartsWith("WO0", StringComparison.OrdinalIgnoreCase) &&
                    !scannedQr.StartsWith("S", StringComparison.OrdinalIgnoreCase))
            {
                MostrarMensajeTemporal("Por favor, escanee un QR valido de WorkOrder.", 2);
                txtInput.Text = "";
                txtInput.Focus();
                return false;
            }

            Result = scannedQr;
            ban = true;
            // DialogResult is set before Close, so Form1_FormClosing returns early without asking
            // for authorization.
            DialogResult = DialogResult.OK;
            Close();
            return true;
        }

        /// <summary>
        /// Opens its own connection for each call and disposes it afterwards. SELECT EXISTS yields
        /// 0 or 1, and only 1 counts as found. A failed connection or query throws to the caller.
        /// </summary>
        private bool ReleaseQrExists(string numeroParte, string workOrderValue, string scannedQr)
        {
            using (MySqlConnection conn = Conexion.ObtenerConexion())
            {
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand(@"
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
                    return result != null
                        && result != DBNull.Value
                        && Convert.ToInt32(result) == 1;
                }
            }
        }

        /// <summary>
        /// Differs from the Enter path: the release branch has no length check, the prefix test is
        /// case-sensitive "WO0" only with no "S", and Result keeps the untrimmed text.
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
                // TryValidateBoxQr returns false only when sin-backflush is off or olsdos is 1. In
                // sin-backflush mode it has already accepted or rejected the scan, so nothing
                // below runs.
                if (TryValidateBoxQr(txtInput.Text.Trim()))
                    return;

                if (Program.olsdos == 1)
                {
                    var scanReleaseQr = txtInput.Text.Trim();
                    var modeloReleaseFinal = dtWorkOrder.Rows[0]["Número Parte"].ToString();
                    var workOrderValueFinal = dtWorkOrder.Rows[0]["Work Order"].ToString();
                    if (!ReleaseQrExists(modeloReleaseFinal, workOrderValueFinal, scanReleaseQr))
                    {
                        MostrarMensajeTemporal("❌ QR no coincide. Intente de nuevo.", 5);
                        txtInput.Text = "";
                        return;
                    }

                    Result = scanReleaseQr;
                    ban = true;
                    DialogResult = DialogResult.OK;
                    Close();
                    return;
                }
                // Outside SAP mode only the literal "WO0" prefix passes here.
                if (txtInput.Text.StartsWith("WO0") || (Program.sap == 1 && Program.olsdos != 1 && EsSapQr(txtInput.Text)))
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
        /// Set only by TryCancelAll after authorization, so its own Close passes Form1_FormClosing.
        /// </summary>
        private bool canClose = false;
        /// <summary>
        /// Closes that follow a set DialogResult or an authorized cancel pass through. A user close
        /// is cancelled and turned into an authorization request, and a close for any other reason
        /// is cancelled without a prompt.
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (canClose || DialogResult != DialogResult.None) return;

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
        /// Acts only on Enter ('\r'). Any exception, for example from the database query, is
        /// swallowed, so the dialog stays open with no message.
        /// </summary>
        private void txtInput_KeyPress(object sender, KeyPressEventArgs e)
        {
            try
            {
                if (e.KeyChar == Convert.ToChar(Keys.Return)) // Verifica si se presiona Enter
                {
                    if (_finalQrMode)
                    {
                        TryFinalizeQrInput();
                        return;
                    }

                    // Same early exit as in btnAccept_Click: in sin-backflush mode the box-QR
                    // check owns the scan.
                    if (TryValidateBoxQr(txtInput.Text.Trim()))
                        return;

                    // Validates length first, then existence in report_realease, and refocuses on
                    // length errors only.
                    if (Program.olsdos == 1)
                    {
                        var scanReleaseQr = txtInput.Text.Trim();
                        if (scanReleaseQr.Length != 261 && scanReleaseQr.Length != 196)
                        {
                            MostrarMensajeTemporal($"❌ Código QR inválido: debe tener 261 caracteres para MEXICO o 196 SI ES DE USA, pero tiene {scanReleaseQr.Length}.", 5);
                            txtInput.Text = "";
                            txtInput.Focus();
                            return;
                        }
                        var modeloReleaseFinal = dtWorkOrder.Rows[0]["Número Parte"].ToString();
                        var workOrderValueFinal = dtWorkOrder.Rows[0]["Work Order"].ToString();
                        if (!ReleaseQrExists(modeloReleaseFinal, workOrderValueFinal, scanReleaseQr))
                        {
                            MostrarMensajeTemporal("❌ QR no coincide. Intente de nuevo.", 5);
                            txtInput.Text = "";
                            return;
                        }

                        Result = scanReleaseQr;
                        ban = true;
                        DialogResult = DialogResult.OK;
                        Close();
                    }
                    else if (!string.IsNullOrWhiteSpace(txtInput.Text))
                    {
                        // Accepts the "WO0" or "S" prefix, ignoring case, or, in SAP mode, a QR
                        // that passes EsSapQr.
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
                            return;
                        }
                    }
                    else
                    {
                        MostrarMensajeTemporal("Por favor, ingrese un texto válido.", 2);
                        txtInput.Text = "";
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns false only when sin-backflush is off or olsdos is 1, letting the caller
        /// continue. In every other case it returns true: either the scan was rejected with a
        /// message, or it was accepted and the dialog closed.
        /// </summary>
        private bool TryValidateBoxQr(string scannedQr)
        {
            if (!Program.ModoSinBackflushActivo() || Program.olsdos == 1)
                return false;

            string error;
            OlsQrData qrData;
            if (!TryParseOlsQr(scannedQr, out qrData, out error))
            {
                MostrarMensajeTemporal(error, 4);
                txtInput.Text = "";
                txtInput.Focus();
                return true;
            }

            // Uses the "ItemCode" column when "Número Parte" is missing or blank.
            var expectedNumberPart = GetWorkOrderColumnValue("Número Parte");
            if (string.IsNullOrWhiteSpace(expectedNumberPart))
                expectedNumberPart = GetWorkOrderColumnValue("ItemCode");
            var expectedLote = GetWorkOrderColumnValue("Work Order");

            if (!string.Equals(NormalizeForCompare(qrData.NumberPart), NormalizeForCompare(expectedNumberPart), StringComparison.OrdinalIgnoreCase))
            {
                MostrarMensajeTemporal("❌ Numero de parte incorrecto.\nEsperado: " + expectedNumberPart + "\nEscaneado: " + qrData.NumberPart, 5);
                txtInput.Text = "";
                txtInput.Focus();
                return true;
            }

            // Example: lote "WO123-7" yields work order "WO123", which must equal the table's
            // "Work Order" value after trimming, ignoring case.
            if (!string.Equals(NormalizeForCompare(qrData.WorkOrder), NormalizeForCompare(expectedLote), StringComparison.OrdinalIgnoreCase))
            {
                MostrarMensajeTemporal("❌ Lote incorrecto.\nEsperado WO: " + expectedLote + "\nEscaneado: " + qrData.LoteNumber, 5);
                txtInput.Text = "";
                txtInput.Focus();
                return true;
            }

            if (Program.ModoSinBackflushActivo())
            {
                // Takes the batch that OlsReprintService.GetLastBatch returns for this work order.
                // The scan is rejected when there is none or when its lote differs after
                // NormalizeBatchForCompare.
                var lastBatch = OlsReprintService.GetLastBatch(qrData.WorkOrder);
                if (lastBatch == null)
                {
                    MostrarMensajeTemporal("❌ No hay etiqueta registrada para el lote " + qrData.LoteNumber + ".", 5);
                    txtInput.Text = "";
                    txtInput.Focus();
                    return true;
                }

                if (!string.Equals(NormalizeLoteForCompare(lastBatch.Batch), NormalizeLoteForCompare(qrData.LoteNumber), StringComparison.OrdinalIgnoreCase))
                {
                    MostrarMensajeTemporal("❌ Lote incorrecto.\nEsperado: " + OlsReprintService.FormatBatchForPrint(lastBatch.Batch) + "\nEscaneado: " + OlsReprintService.FormatBatchForPrint(qrData.LoteNumber), 5);
                    txtInput.Text = "";
                    txtInput.Focus();
                    return true;
                }
            }

            // Result receives the derived work order, not the raw scan.
            SinBackflushQrValidado = true;
            SinBackflushWorkOrder = qrData.WorkOrder;
            SinBackflushNumberPart = qrData.NumberPart;
            SinBackflushLoteNumber = qrData.LoteNumber;
            Result = qrData.WorkOrder;
            ban = true;
            DialogResult = DialogResult.OK;
            Close();
            return true;
        }

        /// <summary>
        /// Returns an empty string for a null table, zero rows or a missing column.
        /// Convert.ToString turns DBNull into an empty string.
        /// </summary>
        private string GetWorkOrderColumnValue(string columnName)
        {
            if (dtWorkOrder == null || dtWorkOrder.Rows.Count == 0 || !dtWorkOrder.Columns.Contains(columnName))
                return string.Empty;

            return Convert.ToString(dtWorkOrder.Rows[0][columnName]);
        }

        private static string NormalizeForCompare(string value)
        {
            return (value ?? string.Empty).Trim();
        }

        private static string NormalizeLoteForCompare(string value)
        {
            return OlsReprintService.NormalizeBatchForCompare(value);
        }

        /// <summary>
        /// Expects at least six "-*" fields: 0 part number, 1 quantity, 2 SNP, 3 batch, 4 lote, 5
        /// serial. Example: "P1-*10-*5-*B7-*WO12-3-*S9" gives part P1, batch B7, lote WO12-3,
        /// serial S9 and work order WO12.
        /// </summary>
        private static bool TryParseOlsQr(string scannedQr, out OlsQrData qrData, out string error)
        {
            qrData = null;
            error = null;

            string[] partes = (scannedQr ?? string.Empty).Split(new[] { "-*" }, StringSplitOptions.None);
            if (partes.Length < 6)
            {
                error = "❌ QR invalido. Debe contener numero de parte, cantidad, SNP, batch, serial y serial print.";
                return false;
            }

            string batch = partes[3].Trim();
            string lote = partes[4].Trim();
            string serial = partes[5].Trim();

            // PROTECCIÓN CONTRA SHIFT DEL SCANNER:
            // DETECCIÓN ROBUSTA: buscar el índice del campo que es literalmente "serial".
            // "serial" más allá del índice 4 → shift → LoteNumber está justo antes de "serial".
            if (partes.Length > 6)
            {
                // Example: fields P1, 10, 5, B7, X, WO12-3, serial, S9 put "serial" at index 6, so
                // lote becomes WO12-3 and serial S9. With no following field, serial is empty.
                int serialIdx = -1;
                for (int si = 0; si < partes.Length; si++)
                {
                    if (string.Equals(partes[si].Trim(), "serial", StringComparison.OrdinalIgnoreCase))
                    { serialIdx = si; break; }
                }

                // When "serial" is absent or sits at index 4 or below, the fixed positions read
                // above are kept.
                if (serialIdx > 4) // "serial" está más allá de índice 4 → hay shift
                {
                    batch = partes[3].Trim();
                    lote  = partes[serialIdx - 1].Trim();
                    serial = (serialIdx + 1 < partes.Length) ? partes[serialIdx + 1].Trim() : string.Empty;
                }
            }

            string workOrder = ExtractWorkOrderFromLote(lote);

            // Rejects the scan when the part number, batch or lote is blank, or when no work order
            // can be derived.
            if (!(!string.IsNullOrWhiteSpace(partes[0]) &&
                  !string.IsNullOrWhiteSpace(batch) &&
                  !string.IsNullOrWhiteSpace(lote)) ||
                string.IsNullOrWhiteSpace(workOrder))
            {
                error = "❌ QR invalido. No se pudo obtener numero de parte, batch o serial.";
                return false;
            }

            qrData = new OlsQrData
            {
                NumberPart = partes[0].Trim(),
                Quantity = partes[1].Trim(),
                Snp = partes[2].Trim(),
                Description = string.Empty,
                Batch = batch,
                LoteNumber = lote,
                SerialPrint = serial,
                WorkOrder = workOrder
            };
            return true;
        }

        /// <summary>
        /// Removes the text after the last dash. "WO123-7" gives "WO123", "WO123" stays unchanged,
        /// and "-7" also stays unchanged because a dash at index 0 is not used.
        /// </summary>
        private static string ExtractWorkOrderFromLote(string loteNumber)
        {
            if (string.IsNullOrWhiteSpace(loteNumber))
                return string.Empty;

            string lote = loteNumber.Trim();
            int lastDash = lote.LastIndexOf('-');
            return lastDash > 0 ? lote.Substring(0, lastDash) : lote;
        }
        /// <summary>
        /// Program.cambio is cleared first so that a "SI" left by an earlier authorization cannot
        /// pass. Only "SI" after ModeloCambio closes counts, and it is cleared again before the
        /// dialog closes with Cancel and a null Result.
        /// </summary>
        private void TryCancelAll()
        {
            Program.cambio = "";

            using (ModeloCambio modeloCambio = new ModeloCambio("No de Nomina de supervisor para cerrar", 0))
            {
                modeloCambio.ShowDialog();
            }

            if (Program.cambio == "SI")
            {
                Program.cambio = "";
                canClose = true;
                Result = null;
                DialogResult = DialogResult.Cancel;
                Close();
            }
            else
            {
                MostrarMensajeTemporal("Operación cancelada: autorización inválida.", 4);
            }
        }

        /// <summary>
        /// Wired to the footer's "Cerrar" button, so it also requires authorization.
        /// </summary>
        private void btnCerrar_Click(object sender, EventArgs e)
        {
            TryCancelAll();
        }

        private void toolStripSeparator3_Click(object sender, EventArgs e)
        {
        }

        private void btnCancelar_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// Wired to impresionbtn, which is visible only in SAP mode when im is not 1. After
        /// authorization it picks the sin-backflush reprint, the release label or the SNP label, in
        /// that order of precedence.
        /// </summary>
        private void toolStripButton1_Click(object sender, EventArgs e)
        {
            ModeloCambio modeloCambio = new ModeloCambio("Nomina de Supervisor para imprimir WorkOrder", 0);
            modeloCambio.ShowDialog();

            if (Program.cambio == "SI")
            {
                if (Program.ModoSinBackflushActivo() && Program.olsdos != 1)
                {
                    string reprintError;
                    // On failure the service's error text is shown and nothing further happens.
                    if (!WorkS.ReimprimirUltimaEtiquetaOlsSinBackflush(dtWorkOrder, Program.nominasup, out reprintError))
                    {
                        MessageBox.Show(reprintError, "Reimpresion",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    MostrarMensajeTemporal("Reimpresion enviada y registrada.", 3);
                }
                else if (Program.olsdos == 1)
                {
                    WorkS.Imprimir_ClickLabelSNPRELEASE(dtWorkOrder, Program.nombre, Program.lote);
                }
                else
                {
                    WorkS.Imprimir_ClickLabelSNP(dtWorkOrder, Program.nombre, Program.lote);
                }
            }
        }

        #region Raw Input Helpers

        [DllImport("User32.dll")]
        private static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] pRawInputDevices, uint uiNumDevices, uint cbSize);

        /// <summary>
        /// Called twice by GetDeviceHandleFromRawInput: first with a null buffer to learn the size,
        /// then to copy the data.
        /// </summary>
        [DllImport("User32.dll")]
        private static extern uint GetRawInputData(IntPtr hRawInput, uint uiCommand,
            IntPtr pData, ref uint pcbSize, int cbSizeHeader);
        [DllImport("User32.dll")]
        private static extern uint GetRawInputDeviceInfo(
            IntPtr hDevice,
            uint uiCommand,
            StringBuilder pData,
            ref uint pcbSize);

        /// <summary>
        /// Field order and types must match the Win32 structure, because arrays of it are passed to
        /// RegisterRawInputDevices.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RAWINPUTDEVICE
        {
            public ushort usUsagePage;
            public ushort usUsage;
            public uint dwFlags;
            public IntPtr hwndTarget;

        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RAWINPUTHEADER
        {
            public uint dwType;
            public uint dwSize;
            public IntPtr hDevice;
            public IntPtr wParam;

        }

        /// <summary>
        /// Only the header is read; the keyboard block follows it in memory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RAWINPUT
        {
            public RAWINPUTHEADER header;
            public RAWKEYBOARD keyboard;

        }


        [StructLayout(LayoutKind.Sequential)]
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

        /// <summary>
        /// Registers one entry for all keyboard-class devices and targets this window, so WM_INPUT
        /// reaches WndProc. It throws on failure, and the Shown handler catches and logs that.
        /// </summary>
        private void RegisterKeyboardDevices()
        {
            // Se registran todos los dispositivos tipo teclado
            RAWINPUTDEVICE[] rid = new RAWINPUTDEVICE[1];
            rid[0].usUsagePage = 0x01; // HID_USAGE_PAGE_GENERIC
            rid[0].usUsage = 0x06;     // HID_USAGE_GENERIC_KEYBOARD
            rid[0].dwFlags = 0;        // Solo datos cuando enfocada (RIDEV_INPUTSINK = 0x100 para background)
            rid[0].hwndTarget = this.Handle;

            if (!RegisterRawInputDevices(rid, (uint)rid.Length, (uint)Marshal.SizeOf(typeof(RAWINPUTDEVICE))))
            {
                throw new Exception("No se pudo registrar Raw Input");
            }
        }

        // Convierte el lParam de mensaje WM_INPUT en el handle del dispositivo
        private IntPtr GetDeviceHandleFromRawInput(IntPtr lParam)
        {
            // The first call with a null buffer only fills size with the bytes required.
            uint size = 0;
            GetRawInputData(lParam, RID_INPUT, IntPtr.Zero, ref size, Marshal.SizeOf(typeof(RAWINPUTHEADER)));

            IntPtr buffer = Marshal.AllocHGlobal((int)size);
            try
            {
                // Returns a zero handle unless exactly size bytes were copied, and WndProc then
                // keeps the previous device.
                if (GetRawInputData(lParam, RID_INPUT, buffer, ref size,
                    Marshal.SizeOf(typeof(RAWINPUTHEADER))) != size)
                    return IntPtr.Zero;

                RAWINPUT raw = Marshal.PtrToStructure<RAWINPUT>(buffer);
                return raw.header.hDevice; // ← ESTE es el handle del teclado
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        /// <summary>
        /// Reads the device path into a 256-character buffer using the device-name query.
        /// </summary>
        private string GetDeviceName(IntPtr deviceHandle)
        {
            const uint RIDI_DEVICENAME = 0x20000007;
            StringBuilder sb = new StringBuilder(256);
            uint size = (uint)sb.Capacity;

            GetRawInputDeviceInfo(deviceHandle, RIDI_DEVICENAME, sb, ref size);
            return sb.ToString();
        }

        /// <summary>
        /// Example: "\\?\HID#VID_0001&amp;PID_0002#7&amp;ab&amp;0&amp;0000#{…}" gives
        /// "VID_0001&amp;PID_0002#7&amp;ab&amp;0&amp;0000". A path with fewer than three '#'
        /// segments gives an empty string, and WndProc then uses the full path.
        /// </summary>
        private string GetSerialFromDevicePath(string devicePath)
        {
            string[] parts = (devicePath ?? string.Empty).Split('#');
            if (parts.Length >= 3)
                return parts[1] + "#" + parts[2];

            return string.Empty;
        }

        /// <summary>
        /// Filled only by TryParseOlsQr. Description is always empty there, and WorkOrder is
        /// derived from LoteNumber.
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
    }
}
