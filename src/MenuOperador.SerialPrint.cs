/*
 * Serves the operator menu's hardware and print side. It reads a CH340 or Arduino serial line and
 * other automatic signals, then decides whether each signal prints a label, counts every
 * multi-part slot or counts the current model. It also builds the print context handed to
 * FormImpresion for supervised reprints. Serial lines arrive through DataReceived, or through a
 * polling thread under Mono, pass a cooldown check and are posted to the UI thread with
 * BeginInvoke before HandleAutomaticInputSignal runs. ArduinoListen must open the port first; it
 * then starts a five-second timer whose CheckConnection reopens a closed port. Shared state lives
 * in Program fields (modelo, WO, sap, olsdos, snp), dtWorkOrder and _multiSlots.
 */
using Microsoft.SqlServer.Server;
using MySql.Data.MySqlClient;
using System;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Media;
using System.Net.NetworkInformation;
using System.Management;
using System.Net.Sockets;
using System.Security.Policy;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Serialization;
using MySqlX.XDevAPI.Relational;
using BelreVex.Classes_Modelo_labels;
using BelreVex.Consulta_Altas;
using BelreVex.Consulta_Altas.SAP;
using QRCoder;
using BelreVex.Ventanas_Disyuntivas;
using BelreVex.UI;
using BelreVex.UI.Controls;

namespace BelreVex
{
    public partial class MenuOperador : BaseScaledForm
    {
        /// <summary>
        /// Builds the "current/total" box text. Example: with snp 50 and FGCantPlan 1020 the total
        /// is 1020 / 50 = 20 by integer division, and a next box of 7 gives "7/20". Any exception,
        /// including a database failure from the box lookup, yields "-".
        /// </summary>
        private string GetCurrentInfoBoxText()
        {
            try
            {
                // Only SAP mode with a non-blank work order gets a box counter; every other case
                // shows a bare dash.
                if (Program.sap != 1 || string.IsNullOrWhiteSpace(Program.WO))
                    return "-";

                int siguiente = 0;

                // olsdos mode derives the next box from the last released row in report_realease;
                // otherwise WorkS supplies it.
                if (Program.olsdos == 1)
                    siguiente = GetNextOlsBoxFromReportRelease();
                else
                    siguiente = WorkS.ObtenerSiguienteCajaSap(Program.WO);

                string total = "-";

                // The total needs a positive snp and a loaded work-order row. Otherwise it stays
                // "-", so a known next box shows as e.g. "3/-".
                if (Program.snp > 0 && dtWorkOrder != null && dtWorkOrder.Rows.Count > 0)
                {
                    int fgCantPlan = 0;

                    if (dtWorkOrder.Columns.Contains("FGCantPlan"))
                        fgCantPlan = Convert.ToInt32(dtWorkOrder.Rows[0]["FGCantPlan"]);

                    // Integer division drops any partial box, and a missing or zero FGCantPlan
                    // leaves the total as "-".
                    if (fgCantPlan > 0)
                        total = (fgCantPlan / Program.snp).ToString();
                }

                // A next box of 0 or less is shown as "-", so the text can end up "-/-".
                string actual = siguiente > 0 ? siguiente.ToString() : "-";

                // Nueva lógica: Caja actual / Total Cajas
                return actual + "/" + total;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error actualizando caja panelInfo: " + ex.Message);
                return "-";
            }
        }

        /// <summary>
        /// Returns the box after the newest report_realease row for the current WO and part number,
        /// or 1 when there is none. The part number comes from the work-order row when that column
        /// exists, else from Program.modelo. Database exceptions are not caught here;
        /// GetCurrentInfoBoxText catches them.
        /// </summary>
        private int GetNextOlsBoxFromReportRelease()
        {
            string numberPart = Program.modelo;

            if (dtWorkOrder != null && dtWorkOrder.Rows.Count > 0 && dtWorkOrder.Columns.Contains("Número Parte"))
                numberPart = Convert.ToString(dtWorkOrder.Rows[0]["Número Parte"]);

            // The query takes the row with the highest id, with box only as a tiebreak, so it is
            // the latest released box rather than the largest box number.
            using (MySqlConnection cn = Conexion.ObtenerConexion())
            using (MySqlCommand cmd = new MySqlCommand(@"
                SELECT box
                  FROM report_realease
                 WHERE work_order = @wo
                   AND number_part = @part
              ORDER BY id DESC, box DESC
                 LIMIT 1;", cn))
            {
                cmd.Parameters.AddWithValue("@wo", Program.WO);
                cmd.Parameters.AddWithValue("@part", numberPart);

                cn.Open();
                object obj = cmd.ExecuteScalar();

                int lastBox;
                // A stored box of 4 gives 5, and Math.Max keeps the result at least 1 even for a
                // zero or negative stored box. Null, DBNull or non-integer values fall through to
                // 1.
                if (obj != null && obj != DBNull.Value && int.TryParse(obj.ToString(), out lastBox))
                    return Math.Max(1, lastBox + 1);
            }

            return 1;
        }


        /// <summary>
        /// True only when the trimmed scan parses as an integer that is a key of mapaDefectos. A
        /// null scan becomes empty and fails the parse.
        /// </summary>
        private bool IsLegacyDefectNumberScan(string scan)
        {
            int number;
            return int.TryParse((scan ?? string.Empty).Trim(), out number)
                && mapaDefectos != null
                && mapaDefectos.ContainsKey(number);
        }

        /// <summary>
        /// The configured flag goes through Program.NormalizeSiNo and is then compared to "SI"
        /// ignoring case.
        /// </summary>
        private bool IsZebraMonitorEnabled()
        {
            return string.Equals(Program.NormalizeSiNo(Program.ZebraMonitorEnabled), "SI", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The Zebra monitor watches the single-label printer configured for slot 1.
        /// </summary>
        private string GetZebraPrinterName()
        {
            return Program.GetSinglePrinterForSlot(1);
        }

        /// <summary>
        /// Logs the mode, then, only when the monitor is enabled, makes sure the ribbon table
        /// exists and adds the footer button. A failure creating the table is logged and does not
        /// stop the button from being added.
        /// </summary>
        private void InitializeZebraMonitorIntegration()
        {
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [ZebraMonitorMenu] Init. modo={Program.modo} enabled={Program.ZebraMonitorEnabled}");
            Debug.WriteLine($"[ZebraMonitorMenu] Init. modo={Program.modo} enabled={Program.ZebraMonitorEnabled}");
            if (!IsZebraMonitorEnabled()) return;

            try
            {
                ZebraMonitor.ZebraRibbonRepository.EnsureTable();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [ZebraMonitorMenu] No se pudo asegurar tabla: {ex.Message}");
                Debug.WriteLine($"[ZebraMonitorMenu] No se pudo asegurar tabla: {ex.Message}");
            }

            CreateZebraMonitorFooterButton();
        }

        private void CreateZebraMonitorFooterButton()
        {
            // Does nothing when the footer strip is absent, and the _btnZebraMonitor check keeps
            // repeated calls from adding a second button.
            if (tlstrpFooter == null || _btnZebraMonitor != null) return;

            _btnZebraMonitor = new ToolStripButton
            {
                AutoSize = false,
                Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0))),
                ForeColor = SystemColors.ButtonHighlight,
                Name = "btnZebraMonitor",
                Size = new Size(80, 60),
                Text = "Zebra\nstatus",
                TextAlign = ContentAlignment.BottomCenter,
                TextImageRelation = TextImageRelation.Overlay,
                ToolTipText = "Ver estado de impresora Zebra"
            };
            // Each click goes through ShowZebraMonitorFloatingWindow, which checks the enable flag
            // again before opening anything.
            _btnZebraMonitor.Click += (s, e) => ShowZebraMonitorFloatingWindow();

            var sep = new ToolStripSeparator { AutoSize = false, Size = new Size(20, 85) };
            tlstrpFooter.Items.Add(sep);
            tlstrpFooter.Items.Add(_btnZebraMonitor);

            // When the footer menu exists, the same button is also registered as a menu entry
            // under the key ZEBRASTATUS.
            if (_footerMenu != null)
                AddFooterMenuItem("Zebra status", "ZEBRASTATUS", _btnZebraMonitor);
        }

        private void ShowZebraMonitorFloatingWindow()
        {
            if (!IsZebraMonitorEnabled())
            {
                MostrarMensajeTemporal("ZebraMonitor no esta activo en configuracion.", 4);
                return;
            }

            // Each call creates a new non-modal window owned by this form, so several status
            // windows can be open at once.
            var f = new ZebraMonitor.ZebraStatusFloatingForm(GetZebraPrinterName());
            f.Show(this);
        }

        private void DisposeZebraMonitorIntegration()
        {
        }

        /// <summary>
        /// Stops only the reconnection timer; the serial port itself is left as it is.
        /// </summary>
        public void DetenerTemporizador()
        {
            if (timerArduino != null)
            {
                timerArduino.Stop();
                Console.WriteLine("Temporizador detenido.");
            }
        }

        /// <summary>
        /// Returns a non-blank CH340SerialPort appSetting when one is set. Otherwise it scans WMI
        /// Plug and Play entities for a name containing either device string and returns the text
        /// inside the parentheses, e.g. "USB-SERIAL CH340 (COM3)" gives "COM3". Returns null when
        /// nothing matches. It is static and reads no form state.
        /// </summary>
        public static string GetCH340PortName()
        {
            string deviceName = "USB-SERIAL CH340";  // Nombre del dispositivo USB-Serial CH340
            string deviceName1 = "Arduino Uno";     //Nombre del dispositivo Arduino Uno

            // WMI exists only on Windows: where appSettings CH340SerialPort names the port (e.g.
            // /dev/ttyUSB0 under Mono), that port is the one found.
            string configured = System.Configuration.ConfigurationManager.AppSettings["CH340SerialPort"];
            if (!string.IsNullOrWhiteSpace(configured))
                return configured.Trim();

            // The first matching entity that has a "(COM" marker wins; matching names without that
            // marker are skipped.
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity"))
            {
                foreach (var device in searcher.Get())
                {
                    string name = device["Name"]?.ToString();
                    if (!string.IsNullOrEmpty(name) && (name.Contains(deviceName) || name.Contains(deviceName1)))
                    {
                        int startIndex = name.IndexOf("(COM");
                        if (startIndex >= 0)
                        {
                            int endIndex = name.IndexOf(")", startIndex);
                            return name.Substring(startIndex + 1, endIndex - startIndex - 1); // Retorna el puerto ("COM3", "COM4", etc.)
                        }
                    }
                }
            }

            return null; // No se encontró el dispositivo
        }

        /// <summary>
        /// Gated by supervisor approval through ModeloCambio, which sets Program.cambio, and then a
        /// password dialog. A wrong password shows an error box, and cancelling the dialog returns.
        /// </summary>
        private void tooleliminar_Click(object sender, EventArgs e)
        {
            ModeloCambio pass = new ModeloCambio("Nomina de Supervisor para eliminar registros wor", 0);
            pass.ShowDialog();
            if (Program.cambio == "SI")
            {
                using (FrmPassword pwdForm = new FrmPassword())
                {
                    if (pwdForm.ShowDialog() == DialogResult.OK)
                    {
                        if (pwdForm.Password != "<SUPERVISOR_DELETE_PASSWORD>")
                        {

                            MessageBox.Show("Contraseña incorrecta. No se agregará el modelo.",
                                "Error de autenticación",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                            return;
                        }

                    }
                    else
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same two-step supervisor gate as the delete button. Only after it passes does
        /// the reprint branch by mode: olsdos opens imprerealese, otherwise SAP opens
        /// FormImpresion. With neither flag set, nothing is opened.
        /// </summary>
        private void Reprinted_Click(object sender, EventArgs e)
        {
            ModeloCambio pass = new ModeloCambio("Nomina de Supervisor para imprimir WorkOrder", 0);
            pass.ShowDialog();
            if (Program.cambio == "SI")
            {
                using (FrmPassword pwdForm = new FrmPassword())
                {
                    if (pwdForm.ShowDialog() == DialogResult.OK)
                    {
                        if (pwdForm.Password != "<SUPERVISOR_REPRINT_PASSWORD>")
                        {

                            MessageBox.Show("Contraseña incorrecta. No se agregará el modelo.",
                                "Error de autenticación",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                            return;
                        }

                    }
                    else { return; }
                }

                if (Program.olsdos == 1)
                {
                    imprerealese ee = new imprerealese("", 1);
                    ee.ShowDialog();
                }

                else if (Program.sap == 1)
                {
                    // Single-part SAP needs a loaded work order that has a "Work Order" column.
                    // Multi-part skips this check because its context comes from _multiSlots.
                    if (!IsMultiPartMode && (dtWorkOrder == null || dtWorkOrder.Rows.Count == 0 || !dtWorkOrder.Columns.Contains("Work Order")))
                    {
                        Console.WriteLine("❌ No se puede continuar: dtWorkOrder vacío o nulo.");
                        return;
                    }

                    AbrirFormImpresionSap();
                }
            }
        }

        /// <summary>
        /// Opens FormImpresion modally, owned by this form, only when the context has at least one
        /// slot. A null context or an empty slot list returns quietly.
        /// </summary>
        private void AbrirFormImpresionSap()
        {
            var context = BuildMenuOperadorPrintContext();
            if (context?.Slots == null || context.Slots.Count == 0)
                return;

            using (var fImp = new FormImpresion(context))
            {
                fImp.ShowDialog(this);
            }
        }

        private BelreVex.Ventanas_Disyuntivas.FormImpresion.MenuOperadorPrintContext BuildMenuOperadorPrintContext()
        {
            return IsMultiPartMode
                ? BuildMultiPartPrintContext()
                : BuildSinglePartPrintContext();
        }

        /// <summary>
        /// Builds a single slot with index 1 from the first work-order row. Column names are
        /// matched loosely, so "NumeroParte" or "ItemCode" can also supply the part, and an empty
        /// part falls back to Program.modelo. The table is copied so the print form works on its
        /// own DataTable.
        /// </summary>
        private BelreVex.Ventanas_Disyuntivas.FormImpresion.MenuOperadorPrintContext BuildSinglePartPrintContext()
        {
            if (dtWorkOrder == null || dtWorkOrder.Rows.Count == 0)
                return null;

            var row = dtWorkOrder.Rows[0];
            string numeroParte = TryGetRowValue(row,
                "Número Parte",
                "NumeroParte",
                "ItemCode");
            string workOrder = TryGetRowValue(row,
                "Work Order",
                "WorkOrder",
                "DocNum");

            var context = new BelreVex.Ventanas_Disyuntivas.FormImpresion.MenuOperadorPrintContext
            {
                UserOperation = Program.nombre
            };

            context.Slots.Add(new BelreVex.Ventanas_Disyuntivas.FormImpresion.MenuOperadorPrintSlotOption
            {
                SlotIndex = 1,
                DisplayName = "Corrida actual",
                Modelo = string.IsNullOrWhiteSpace(numeroParte) ? Program.modelo : numeroParte,
                ModeloCliente = Program.clientem,
                PrinterName = Program.GetPrinterForSlot(1),
                CurrentWorkOrder = workOrder,
                WorkOrderTable = dtWorkOrder.Copy()
            });

            return context;
        }

        /// <summary>
        /// Adds one slot for each non-null multi-part slot, ordered by SlotIndex. A slot without
        /// its own printer takes the printer configured for its index, and a null table stays null.
        /// Returns null when no slot was added, so the caller skips the dialog.
        /// </summary>
        private BelreVex.Ventanas_Disyuntivas.FormImpresion.MenuOperadorPrintContext BuildMultiPartPrintContext()
        {
            if (_multiSlots == null || _multiSlots.Count == 0)
                return null;

            var context = new BelreVex.Ventanas_Disyuntivas.FormImpresion.MenuOperadorPrintContext
            {
                UserOperation = Program.nombre
            };

            foreach (var slot in _multiSlots.OrderBy(s => s.SlotIndex))
            {
                if (slot == null)
                    continue;

                context.Slots.Add(new BelreVex.Ventanas_Disyuntivas.FormImpresion.MenuOperadorPrintSlotOption
                {
                    SlotIndex = slot.SlotIndex,
                    DisplayName = BuildMultiSlotRoleName(slot.SlotIndex),
                    Modelo = slot.Modelo,
                    ModeloCliente = slot.ModeloCliente,
                    PrinterName = string.IsNullOrWhiteSpace(slot.PrinterName)
                        ? Program.GetPrinterForSlot(slot.SlotIndex)
                        : slot.PrinterName,
                    CurrentWorkOrder = slot.WO,
                    WorkOrderTable = slot.DtWorkOrder == null ? null : slot.DtWorkOrder.Copy()
                });
            }

            return context.Slots.Count == 0 ? null : context;
        }

        /// <summary>
        /// Tries each requested name in order and returns the first non-blank, trimmed value from a
        /// column whose normalized name matches. DBNull and blank cells are skipped so the next
        /// candidate can be tried. Returns an empty string when no candidate gives a value, or when
        /// the row or names are null.
        /// </summary>
        private static string TryGetRowValue(DataRow row, params string[] columnNames)
        {
            if (row == null || columnNames == null)
                return string.Empty;

            foreach (string requestedColumn in columnNames)
            {
                string lookup = NormalizeColumnKey(requestedColumn);

                foreach (DataColumn column in row.Table.Columns)
                {
                    // Both sides are normalized, so "Número Parte" and "NUMERO_PARTE" both become
                    // NUMEROPARTE and match.
                    if (NormalizeColumnKey(column.ColumnName) != lookup)
                        continue;

                    if (row[column] == DBNull.Value)
                        continue;

                    string value = row[column].ToString();
                    if (!string.IsNullOrWhiteSpace(value))
                        return value.Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Decomposes to FormD so an accented letter splits into its base letter and a non-spacing
        /// mark, then drops the marks and keeps only letters and digits, upper-cased invariantly.
        /// Example: " Work Order " becomes "WORKORDER". Blank input gives an empty string.
        /// </summary>
        private static string NormalizeColumnKey(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            var normalized = new StringBuilder();
            string formKD = value.Trim().Normalize(NormalizationForm.FormD);

            foreach (char ch in formKD)
            {
                var unicode = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch);
                if (unicode == System.Globalization.UnicodeCategory.NonSpacingMark)
                    continue;

                if (char.IsLetterOrDigit(ch))
                    normalized.Append(char.ToUpperInvariant(ch));
            }

            return normalized.ToString();
        }

        /// <summary>
        /// Manual printing is enabled only in olsdos or SAP mode; a missing button is ignored.
        /// </summary>
        private void UpdateImpresionManualAvailability()
        {
            if (impresionbtn == null) return;

            if (Program.olsdos == 1 || Program.sap == 1)
                impresionbtn.Enabled = true;
            else
                impresionbtn.Enabled = false;
        }

        /// <summary>
        /// Keeps a port that is already open. Otherwise it looks up the port name, and if none is
        /// found it only logs. After opening at 9600 baud it starts the Mono reader and a 5000 ms
        /// timer that runs CheckConnection. If opening fails, a message box is shown and the timer
        /// is never started.
        /// </summary>
        public void ArduinoListen()
        {
            try
            {
                if (puerto != null && puerto.IsOpen)
                {
                    Console.WriteLine("Puerto serial ya estaba abierto: " + puerto.PortName);
                    return;
                }

                string portName = GetCH340PortName();

                if (string.IsNullOrWhiteSpace(portName))
                {
                    Console.WriteLine("No se encontro un puerto CH340 para COM.");
                    return;
                }

                puerto = new SerialPort(portName)
                {
                    BaudRate = 9600
                };

                // The handler is attached before Open, so it is in place from the moment the port
                // starts receiving.
                puerto.DataReceived += DataReceivedHandler;
                puerto.Open();
                IniciarLecturaSerialMono(puerto);
                Console.WriteLine("Conectado al puerto [" + portName + "]");

                timerArduino = new System.Windows.Forms.Timer
                {
                    Interval = 5000
                };
                timerArduino.Tick += CheckConnection;
                timerArduino.Start();
            }
            catch (UnauthorizedAccessException ex)
            {
                MessageBox.Show($"No se pudo acceder al puerto COM5. Puede estar en uso o no disponible.\n{ex.Message}",
                                "Advertencia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (IOException ex)
            {
                MessageBox.Show($"El puerto COM5 no está disponible.\n{ex.Message}",
                                "Advertencia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al abrir el puerto: " + ex.Message, "Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Chooses the QR background: the label's parent colour if it is not fully transparent,
        /// else the form's colour, else the theme's form background.
        /// </summary>
        private Color ObtenerFondoQrSingleLabel()
        {
            if (qrsinglelabel != null && qrsinglelabel.Parent != null && qrsinglelabel.Parent.BackColor.A > 0)
                return qrsinglelabel.Parent.BackColor;

            if (this.BackColor.A > 0)
                return this.BackColor;

            return ZenlanixTheme.C_FormBg;
        }

        /// <summary>
        /// Draws a QR code of Program.modelo followed by "$", with a caption under it, into a
        /// bitmap the size of qrsinglelabel. When the vision flow is active, the label is hidden
        /// and its image disposed instead. Either way the single-printer layout is recomputed
        /// afterwards.
        /// </summary>
        private void GenerarQR()
        {
            HideQaPanelForPrinterSingle();

            if (IsVisionFlowActiveForStatus())
            {
                if (qrsinglelabel != null)
                {
                    // The image is detached before it is disposed, so the PictureBox never holds a
                    // disposed image.
                    Image oldImage = qrsinglelabel.Image;
                    qrsinglelabel.Image = null;
                    if (oldImage != null)
                        oldImage.Dispose();
                    qrsinglelabel.Visible = false;
                }

                LayoutPrinterSingleQrAndCompactHistory();
                return;
            }

            string datos = Program.modelo + "$";

            QRCodeGenerator qrGenerator = new QRCodeGenerator();
            QRCodeData qrCodeData = qrGenerator.CreateQrCode(datos, QRCodeGenerator.ECCLevel.Q);
            QRCode qrCode = new QRCode(qrCodeData);

            Color backColor = ObtenerFondoQrSingleLabel();
            Color qrColor = Color.White;

            // The generator draws white modules on the chosen background at 20 pixels per module;
            // the result is then scaled down to fit.
            using (Bitmap qrBitmap = qrCode.GetGraphic(20, qrColor, backColor, true))
            {
                int targetWidth = qrsinglelabel.Width;
                int targetHeight = qrsinglelabel.Height;

                Bitmap combined = new Bitmap(targetWidth, targetHeight);
                using (Graphics g = Graphics.FromImage(combined))
                {
                    g.Clear(backColor);

                    // Reserves 20 pixels under the QR for the caption. Example: a 200 x 180 label
                    // gives qrSize min(200, 160) = 160, centred at x = (200 - 160) / 2 = 20.
                    int qrSize = Math.Min(targetWidth, targetHeight - 20);
                    using (Bitmap resizedQr = new Bitmap(qrBitmap, qrSize, qrSize))
                    {
                        int x = (targetWidth - qrSize) / 2;
                        int y = 0;
                        g.DrawImage(resizedQr, x, y);
                    }

                    string texto = "QR Para imprimir Etiqueta";
                    using (Font font = new Font("Arial", 10, FontStyle.Bold))
                    {
                        SizeF textSize = g.MeasureString(texto, font);
                        float textX = (targetWidth - textSize.Width) / 2;
                        // The caption starts 2 pixels below the bottom edge of the QR and is
                        // centred horizontally.
                        float textY = qrSize + 2;

                        using (Brush brush = new SolidBrush(Color.White))
                            g.DrawString(texto, font, brush, textX, textY);
                    }
                }

                // The new bitmap now belongs to the label; the previous image is swapped out first
                // and then disposed.
                Image oldImageLabel = qrsinglelabel.Image;
                qrsinglelabel.Image = combined;
                if (oldImageLabel != null)
                    oldImageLabel.Dispose();
            }

            qrsinglelabel.BackColor = backColor;
            qrsinglelabel.SizeMode = PictureBoxSizeMode.Zoom;
            qrsinglelabel.Visible = true;
            LayoutPrinterSingleQrAndCompactHistory();
            qrsinglelabel.BringToFront();
        }

        // Nuevo método para verificar la conexión
        private void CheckConnection(object sender, EventArgs e)
        {
            // On each timer tick, only a missing or closed port triggers a new lookup and a reopen
            // at 9600 baud with the same handler and Mono reader. Failures are logged and retried
            // on the next tick.
            if (puerto == null || !puerto.IsOpen)
            {
                try
                {
                    Console.WriteLine("Intentando reconectar...");
                    if (puerto != null && puerto.IsOpen) { puerto.Close(); } // Cierra el puerto si estaba mal
                    string portName = GetCH340PortName();

                    puerto = new SerialPort(portName);
                    puerto.BaudRate = 9600;
                    puerto.DataReceived += DataReceivedHandler;
                    puerto.Open();
                    IniciarLecturaSerialMono(puerto);
                    Console.WriteLine("Reconectado al puerto [" + portName + "]");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error al reconectar: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// True when the vision system is enabled and modo is FRONTIER; this flow counts as an
        /// automatic input source.
        /// </summary>
        private bool IsCydaRioPlcFlow()
        {
            return string.Equals(Program.NormalizeSiNo(Program.sistemavision), "SI", StringComparison.OrdinalIgnoreCase)
                   && string.Equals(Program.modo, "FRONTIER", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any of the serial, TCP, Modbus, S7, double-register or FX3 flags equal to "SI" (ignoring
        /// case, without NormalizeSiNo), or the vision PLC flow, counts as configured automatic
        /// input.
        /// </summary>
        private bool HasAutomaticInputConfigured()
        {
            bool hasSerial = string.Equals(Program.COM, "SI", StringComparison.OrdinalIgnoreCase);
            bool hasTcp = string.Equals(Program.tcp, "SI", StringComparison.OrdinalIgnoreCase);
            bool hasTcpModbus = string.Equals(Program.tcpM, "SI", StringComparison.OrdinalIgnoreCase);
            bool hasPlcTcpS7 = string.Equals(Program.plc_tcps7net, "SI", StringComparison.OrdinalIgnoreCase);
            bool hasPlcModbusTcpChida = string.Equals(Program.plc_tcpModbuschida, "SI", StringComparison.OrdinalIgnoreCase);
            bool hasPlcModbusDoubleRegister = string.Equals(Program.plc_modbusdouble, "SI", StringComparison.OrdinalIgnoreCase);
            bool hasPlcFx3Serial = string.Equals(Program.plc_fx3g_serial, "SI", StringComparison.OrdinalIgnoreCase);
            return hasSerial || hasTcp || hasTcpModbus || hasPlcTcpS7 || hasPlcModbusTcpChida || hasPlcModbusDoubleRegister || hasPlcFx3Serial || IsCydaRioPlcFlow();
        }

        /// <summary>
        /// A signal prints a single label only when labelsingle is on and slot 1 has a single-label
        /// printer.
        /// </summary>
        private bool ShouldPrintSingleOnAutomaticSignal()
        {
            return string.Equals(Program.NormalizeSiNo(Program.labelsingle), "SI", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(Program.GetSinglePrinterForSlot(1));
        }

        /// <summary>
        /// Decides whether an external signal may act. A disposed or disposing form refuses, and a
        /// started multi-part run accepts. Single-part needs a model, all three input boxes, a
        /// locked model box and a hidden WO box.
        /// </summary>
        private bool IsMenuOperadorReadyForSerialSignal()
        {
            if (IsDisposed || Disposing)
                return false;

            // Multi-part: con modelos pre-asignados la superficie inicial queda bloqueada.
            // La ventana ya fue finalizada/validada por el operador; la señal externa puede empezar a imprimir.
            if (IsMultiPartMode && _multiPartStarted)
                return true;

            // Single-part: la ventana esta lista cuando el modelo ya fue aceptado y la entrada principal esta desbloqueada.
            if (string.IsNullOrWhiteSpace(Program.modelo))
                return false;
            if (txtModelo == null || txtCodigo == null || txtCodigoWO == null)
                return false;
            // An enabled model box means the model has not been accepted yet.
            if (txtModelo.Enabled)
                return false;
            // A visible WO box means the work order is still being requested.
            if (txtCodigoWO.Visible)
                return false;

            return true;
        }

        /// <summary>
        /// Routes one signal in priority order. READQRM28 ignores it, a FINA registration consumes
        /// it, and a form that is not ready ignores it. A started multi-part run prints when a
        /// validated slot has label single on with a printer, and otherwise counts all slots. Then
        /// come a queued printer-single print, a single-label print, and finally an OKAY count of
        /// the current model.
        /// </summary>
        private void HandleAutomaticInputSignal(string source)
        {
            if (IsReadQrM28Mode())
            {
                Console.WriteLine("Senal " + source + " ignorada: READQRM28 solo acepta QR desde BVS.");
                return;
            }

            // The FINA check runs before the readiness test, so it can consume a signal even while
            // the menu is not ready.
            if (TryRegisterFinaSignal(source))
                return;

            if (!IsMenuOperadorReadyForSerialSignal())
            {
                Console.WriteLine("Señal " + source + " ignorada: MenuOperador no esta listo para imprimir/contar.");
                return;
            }

            if (IsMultiPartMode && _multiPartStarted)
            {
                // Only slots validated at start-up count, and a single qualifying slot is enough
                // to send the whole signal to Imprimir.
                bool hasLabelSingleSlot = _multiSlots.Any(s =>
                    s.StartupValidated
                    && string.Equals(Program.NormalizeSiNo(s.LabelSingle), "SI", StringComparison.OrdinalIgnoreCase)
                    && HasConfiguredSinglePrinter(s));

                if (hasLabelSingleSlot)
                {
                    Console.WriteLine("Señal " + source + " -> impresion multipart");
                    Imprimir(false);
                }
                else
                {
                    Console.WriteLine("Señal " + source + " -> conteo directo multipart");
                    ContarTodosLosSlotsMultiPartAsync();
                }
                return;
            }

            if (TryQueuePrinterSinglePrintFromSignal(source))
                return;

            if (ShouldPrintSingleOnAutomaticSignal())
            {
                Console.WriteLine("Señal " + source + " -> impresion unitaria");
                Imprimir(false);
                return;
            }

            Console.WriteLine("Señal " + source + " -> contar OKAY con modelo actual: " + Program.modelo);
            // Program.modelo is fed through the normal code-entry path as if it had been typed and
            // confirmed with Enter.
            ProcessCodigoInput(new KeyPressEventArgs(Convert.ToChar(Keys.Return)), Program.modelo, true);
        }

        private void HandleSerialOkaySignal()
        {
            HandleAutomaticInputSignal("COM");
        }

        /// <summary>
        /// Rounds the remaining cooldown up to whole seconds, with a minimum of 1: 2.3 s left shows
        /// 3, and 0.2 s shows 1. The warning stays up for 5 seconds.
        /// </summary>
        private void ShowSerialCooldownWarning(double remainingSeconds)
        {
            int seconds = Math.Max(1, (int)Math.Ceiling(remainingSeconds));
            string message = "⚠ CICLO DEMASIADO RAPIDO\n\n" +
                             "Espere " + seconds + " segundo(s) antes de volver a activar el ciclo.";

            Console.WriteLine("Señal COM bloqueada por cooldown. Restan " + seconds + " segundos.");
            MostrarMensajeTemporal(message, 5);
        }

        // Mono's SerialPort never raises DataReceived: there a background loop calls the same
        // handler whenever bytes are waiting, until the port closes.
        private void IniciarLecturaSerialMono(SerialPort sp)
        {
            // The Mono.Runtime type exists only on Mono, so on other runtimes no thread is
            // started.
            if (Type.GetType("Mono.Runtime") == null) return;
            new Thread(() =>
            {
                while (sp.IsOpen)
                {
                    // After handling a line it loops at once to drain any further data. Errors are
                    // swallowed, and it sleeps 20 ms between empty polls. Null event args are
                    // passed because the handler uses only the sender.
                    try { if (sp.BytesToRead > 0) { DataReceivedHandler(sp, null); continue; } }
                    catch { }
                    Thread.Sleep(20);
                }
            }) { IsBackground = true, Name = "CH340 lectura" }.Start();
        }

        // Método de manejo de datos recibidos
        private void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                SerialPort sp = (SerialPort)sender;
                // ReadLine blocks until a newline arrives, so each call consumes exactly one line.
                string data = sp.ReadLine().Trim();

                // Solo actualizar si el estado es diferente al último
                if (data != ultimoEstado)
                {
                    ultimoEstado = data;
                    Console.WriteLine("Nuevo estado detectado: " + data);

                    double segundosDesdeUltimaImpresion = (DateTime.Now - ultimaImpresion).TotalSeconds;

                    // Only "encendido" and "aceptado" act as commands; any other line is only
                    // logged.
                    bool comandoRecibido = (data == "encendido" || data == "aceptado");

                    // Example: if SerialCooldownSeconds were 3 and the last accepted trigger was
                    // 1.2 s ago, the signal is rejected and the warning shows 1.8 rounded up to 2
                    // seconds. The timestamp updates only on accepted signals, so rejected ones do
                    // not extend the wait.
                    if (comandoRecibido && segundosDesdeUltimaImpresion >= SerialCooldownSeconds)
                    {
                        ultimaImpresion = DateTime.Now;
                        Console.WriteLine(ultimaImpresion);
                        // This runs on a serial worker thread, so UI work is posted to the form's
                        // thread with BeginInvoke.
                        this.BeginInvoke(new MethodInvoker(() =>
                        {
                            HandleSerialOkaySignal();
                        }));
                    }
                    else if (comandoRecibido)
                    {
                        double remainingSeconds = SerialCooldownSeconds - segundosDesdeUltimaImpresion;
                        this.BeginInvoke(new MethodInvoker(() =>
                        {
                            ShowSerialCooldownWarning(remainingSeconds);
                        }));
                    }
                }
                // ultimoEstado is cleared after every line, so the same command on the next line
                // is treated as new again.
                ultimoEstado = "";
            }
            catch (Exception ex)
            {
                ultimoEstado = "";
                Console.WriteLine("Error al leer datos: " + ex.Message);
            }
        }

        /// <summary>
        /// Manual printing needs supervisor approval through ModeloCambio. Approval calls
        /// Imprimir(true) and then clears Program.cambio, while a refusal logs a DENEGADA entry.
        /// cambio and nominasup are cleared first so an earlier approval cannot carry over.
        /// </summary>
        private async void imp_Click(object sender, EventArgs e)
        {
            Program.cambio = "";
            Program.nominasup = "";
            ModeloCambio mod = new ModeloCambio("No de Nomina de supervisor para cerrar", 0);
            mod.ShowDialog();
            if (Program.cambio == "SI")
            {
                Imprimir(true);
                Program.cambio = "";
            }
            else
            {
                await RegistrarLogImpresionIndividualAsync(
                    "DENEGADA",
                    "La impresión individual no fue autorizada por un Ingeniero.");
            }
        }

        /// <summary>
        /// Shows a loading window and yields so it can paint, then loads open work orders on a
        /// worker thread from one of three sources: new-backflush, per-model for olsdos, or SAP. In
        /// multi-part mode the list is narrowed to the active models, and an empty result opens
        /// nothing. The search callback uses the same source choice and filter, with a limit of 20.
        /// </summary>
        private async void btnWOP_Click(object sender, EventArgs e)
        {
            var carga = CrearCargaDiagnosticoWo();
            carga.Show(this);
            await Task.Yield();
            var dt = await Task.Run(() => Program.ModoNewBackflushActivo()
                ? WorkS.ObtenerWOsAbiertasNewBackflush("C001")
                : Program.olsdos == 1
                    ? WorkS.ObtenerWOsAbiertasPorModelos("C001")
                    : WorkS.ObtenerWOsAbiertasSap());
            carga.Close();

            if (IsMultiPartMode)
                dt = FilterWorkOrdersForActiveMultiPartModels(dt);

            if (dt == null || dt.Rows.Count == 0) return;

            using (var f = new WOPForm(dt, termino =>
            {
                var results = Program.ModoNewBackflushActivo()
                    ? WorkS.BuscarWOsNewBackflushParaDiagnostico(termino, Program.olsdos == 1, 20)
                    : WorkS.BuscarWOsParaDiagnostico(termino, Program.olsdos == 1, 20);

                return IsMultiPartMode ? FilterWorkOrdersForActiveMultiPartModels(results) : results;
            }))
                f.ShowDialog(this);
        }
        /// <summary>
        /// Same flow as btnWOP_Click, wired to a second button.
        /// </summary>
        private async void btnWOPLO_Click(object sender, EventArgs e)
        {
            var carga = CrearCargaDiagnosticoWo();
            carga.Show(this);
            await Task.Yield();
            var dt = await Task.Run(() => Program.ModoNewBackflushActivo()
                ? WorkS.ObtenerWOsAbiertasNewBackflush("C001")
                : Program.olsdos == 1
                    ? WorkS.ObtenerWOsAbiertasPorModelos("C001")
                    : WorkS.ObtenerWOsAbiertasSap());
            carga.Close();

            if (IsMultiPartMode)
                dt = FilterWorkOrdersForActiveMultiPartModels(dt);

            if (dt == null || dt.Rows.Count == 0) return;

            using (var f = new WOPForm(dt, termino =>
            {
                var results = Program.ModoNewBackflushActivo()
                    ? WorkS.BuscarWOsNewBackflushParaDiagnostico(termino, Program.olsdos == 1, 20)
                    : WorkS.BuscarWOsParaDiagnostico(termino, Program.olsdos == 1, 20);

                return IsMultiPartMode ? FilterWorkOrdersForActiveMultiPartModels(results) : results;
            }))
                f.ShowDialog(this);
        }

        /// <summary>
        /// Needs a model. With ensam_inspeccion on, a single EnsambleJPH window is kept: it is
        /// created if missing or disposed, and otherwise given the new model and brought forward.
        /// When ensam_inspeccion is off, inspeccion decides whether GP12 opens.
        /// </summary>
        private void btnEnsamble_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(Program.modelo))
                return;

            if (Program.ensam_inspeccion == "SI")
            {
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
            else if (Program.inspeccion == "SI")
            {
                // GP12 is modal. Focus returns to the code input afterwards. It is given the
                // CodPieza that Next() writes to ReportePaintTR (the ModeloPaint name).
                TurnosGP12 form = new BelreVex.Ventanas_Disyuntivas.TurnosGP12(Program.descripcion);
                form.ShowDialog();
                txtCodigo.Focus();
            }


        }

        private void label22_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Only a change made while the combo has focus sends focus back to the single input. The
        /// call is posted with BeginInvoke, so the combo's own event handling finishes first.
        /// </summary>
        private void ensamble_ins_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (ensamble_ins.Focused)
            {
                BeginInvoke((MethodInvoker)FocusSingleInput);
            }
        }
        /// <summary>
        /// Maps the selection to codigoEnsamble: MEX sets C001, BR sets C026, and anything else
        /// sets null.
        /// </summary>
        private void ensamble_inse_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (comboBox1.Focused)
            {
                BeginInvoke((MethodInvoker)FocusSingleInput);
            }
            string selectedText = comboBox1.SelectedItem as string;

            switch (selectedText)
            {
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


        /// <summary>
        /// Copies the chosen model into txtCodigo and puts the caret at the end. A ModeloComboItem
        /// supplies its Modelo, and any other item its ToString. A cleared selection (index -1)
        /// does nothing.
        /// </summary>
        private void comboBoxModelos_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (comboBoxModelos.SelectedIndex != -1)
            {
                ConsultaModelo.ModeloComboItem modelo = comboBoxModelos.SelectedItem as ConsultaModelo.ModeloComboItem;
                string modeloSeleccionado = modelo != null ? modelo.Modelo : comboBoxModelos.SelectedItem.ToString();
                txtCodigo.Text = modeloSeleccionado;
                txtCodigo.SelectionStart = txtCodigo.Text.Length;
                txtCodigo.Focus();
            }
        }
    }
}
