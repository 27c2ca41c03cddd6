/*
 * Collects several operator-screen behaviours of the same form: a preventive DPR email to active
 * recipients, a floating picker of "Daño (…)" defects, the label camera, a password gate on the
 * SNP box-type combo, raw keyboard input tracking, the JPH panel, the Sliding window, the
 * box-close check on the work-order code, and an update notice. Box closing runs through
 * TxtCodigoWO_KeyPress. The two CompletarValidacion methods reach it by filling txtCodigoWO and
 * passing a synthetic Enter. Most methods read or reset the static Program fields and the form
 * fields _tipoCaja, formZona, con and the timers, so the same shared state links them.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Threading.Tasks;
using System.Net;
using System.Net.Mail;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using BelreVex.UI;


namespace BelreVex
{
    public partial class MenuOperador
    {
        /// <summary>
        /// Reads the active recipients with a new connection per call. Any failure is written to
        /// the console, not thrown. A failure before the first row gives an empty list; a failure
        /// partway through returns the addresses read so far.
        /// </summary>
        private List<string> GetEmailsFromDb()
        {
            var emails = new List<string>();
            try
            {
                // The using blocks dispose the reader, command and connection in reverse order,
                // even when reading throws.
                using (var connection = Conexion.ObtenerConexion())
                {
                    connection.Open();
                    var query = "SELECT email FROM Correos WHERE activo = 1";
                    using (var cmd = new MySql.Data.MySqlClient.MySqlCommand(query, connection))
                    using (var reader = cmd.ExecuteReader())
                        while (reader.Read()) emails.Add(reader.GetString("email"));
                }
            }
            catch (Exception ex) { Console.WriteLine("❌ Error al obtener correos: " + ex.Message); }
            // Callers treat an empty list as "nobody to notify"; SendPreventiveEmail stops there.
            return emails;
        }

        /// <summary>
        /// Builds and sends one HTML message per call to every address from GetEmailsFromDb. The
        /// method has no await, so the whole build and the blocking Send run on the calling thread
        /// before the returned task completes. All failures are logged, not thrown.
        /// </summary>
        private async Task SendPreventiveEmail(double dpr) // dpr: 0.95 => 95%
        {
            // Recipients are queried on every call, so activating or deactivating an address in
            // Correos takes effect on the next alert without a restart.
            var destinatarios = GetEmailsFromDb();
            if (destinatarios.Count == 0)
            {
                Console.WriteLine("⚠️ No hay correos activos para enviar el preventivo.");
                return;
            }

            try
            {
                // Taken once, so the subject, header and Date row share one timestamp; the Hour
                // row reads the clock again.
                string fechaActual = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // Only shown in the banner text; dpr is never compared against it here, so
                // deciding that an alert is due is the caller's job.
                string target /*lo mostramos como referencia*/ = "95%";
                using (var mail = new MailMessage())
                {
                    mail.From = new MailAddress("alerts@plant.example", "PLANT ALERTS — ASSEMBLY");

                    // Every active address goes into To, so each recipient sees the full list.
                    foreach (var destinatario in destinatarios) mail.To.Add(destinatario);

                    // The subject is plain text, so Program.modelo goes in unencoded; in the HTML
                    // body the same value passes through HtmlEncode.
                    mail.Subject = $"⚠️ PREVENTIVE — Assembly | {Program.modelo} | {fechaActual}";
                    mail.IsBodyHtml = true;
                    // Interpolated verbatim string, so the doubled braces in the CSS come out as
                    // single literal braces and the single-brace holes are filled in. Text fields
                    // are HtmlEncoded; dpr is a number formatted as dpr*100 with "0.##", so 0.9234
                    // shows as 92.34% and 0.95 as 95%.
                    mail.Body = $@"
<!DOCTYPE html>
<html lang='en'>
<head>
<meta charset='UTF-8'>
<meta name='viewport' content='width=device-width, initial-scale=1.0'>
<title>Assembly — Preventive</title>
<style>
  body {{
    font-family: Arial, sans-serif;
    background-color: #f4f4f9;
    margin: 0; padding: 0; color: #333;
  }}
  .container {{
    width: 100%; max-width: 700px; margin: 0 auto; background-color: #fff;
    padding: 20px; border-radius: 10px;
    box-shadow: 0 4px 6px rgba(0,0,0,.1); border: 1px solid #ddd; margin-bottom: 30px;
  }}
  h1 {{ text-align: center; color: #2C3E50; font-size: 24px; margin-bottom: 8px; }}
  h2 {{ text-align: center; color: #3498db; font-size: 18px; margin: 0 0 16px; }}
  .grid {{ width:100%; border-collapse: collapse; margin: 8px 0 16px; }}
  .grid td {{
    border: 1px solid #e0e0e0; padding: 8px 10px; font-size: 14px;
  }}
  .grid td.lbl {{ background:#f6fbff; color:#1976D2; font-weight:700; width: 35%; }}
  .footer {{ margin-top: 20px; text-align: center; font-size: 14px; color: #777; }}
  .banner {{
    background:#FFF3CD; color:#856404; padding:10px 14px; border-left:6px solid #FFB300;
    margin:16px 0; border-radius:6px; text-align:center; font-weight:600;
  }}
</style>
</head>
<body>
  <div class='container'>
    <h1>PREVENTIVE — ASSEMBLY</h1>
    <h2>{WebUtility.HtmlEncode(Program.modelo)} | Date: {fechaActual}</h2>

    <div class='banner'>⚠️ ALERT! DPR is below the target of {target}</div>

    <table class='grid'>
      <tr><td class='lbl'>Part Number</td><td>{WebUtility.HtmlEncode(Program.modelo)}</td></tr>
      <tr><td class='lbl'>Area</td><td>{WebUtility.HtmlEncode(Program.area)}</td></tr>
      <tr><td class='lbl'>Description</td><td>{WebUtility.HtmlEncode(Program.descripcion)}</td></tr>
      <tr><td class='lbl'>Date</td><td>{WebUtility.HtmlEncode(fechaActual)}</td></tr>
      <tr><td class='lbl'>Hour</td><td>{WebUtility.HtmlEncode(DateTime.Now.ToString("HH:mm:ss"))}</td></tr>
    </table>

    <div class='dpr'>
      <div style='font-size:12px;color:#B71C1C;font-weight:700'>DPR (OK / TOTAL)</div>
      <div class='v'>{dpr*100:0.##}%</div>
    </div>

    <div class='footer'>
      <div>Best regards,<br/>The Quality Team</div>
    </div>
  </div>
</body>
</html>";

                    // Port 587 with EnableSsl on gives STARTTLS submission; the credentials must
                    // be set before Send.
                    using (var smtpClient = new SmtpClient("smtp.exmail.qq.com", 587))
                    {
                        smtpClient.Credentials = new NetworkCredential("alerts@plant.example", "<SMTP_PASSWORD>");
                        smtpClient.EnableSsl = true;
                        // Timeout is in milliseconds: 300000 lets a stalled send block the caller
                        // for up to five minutes.
                        smtpClient.Timeout = 300000;
                        smtpClient.Send(mail);
                    }

                    Console.WriteLine("✅ Preventive email sent successfully.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("❌ Error sending preventive email: " + ex.Message);
            }
        }
        /// <summary>
        /// Opens a borderless, topmost floating form listing only the "Daño (…)" entries of
        /// mapaDefectos, one button each. The form goes into the formZona field, which the
        /// box-close path in TxtCodigoWO_KeyPress later closes. btnDefecto is not used in the body.
        /// </summary>
        public void MostrarSeleccionZona(Button btnDefecto, TextBox txtDefectos, Dictionary<int, string> mapaDefectos)
        {
            // Parámetros
            int buttonWidth = 120; // Ancho de cada botón
            int buttonHeight = 40; // Alto de cada botón
            int maxColumns = 2;    // Número máximo de columnas horizontales
            int spacing = 2;       // Separación entre botones
            int formWidth = 270;   // Ancho del formulario flotante
            int formHeight = 170;  // Alto del formulario flotante

            // Filtrar solo los defectos de tipo "Daño (...)"
            var defectosDaño = mapaDefectos.Where(d =>
                d.Value.StartsWith("Daño (", StringComparison.OrdinalIgnoreCase) && d.Value.EndsWith(")")
            ).ToList();

            // Calcular el número de filas necesarias
            int totalButtons = defectosDaño.Count;
            // Ceiling division: 5 damage entries over 2 columns give 3 rows. Space for two per
            // row: each button is 120 wide plus 2+2 margin, and 124+124 = 248 fits the 250 left
            // after the 5 px paddings of the panel and the flow panel.
            int rows = (int)Math.Ceiling((double)totalButtons / maxColumns);

            // Crear formulario flotante
            formZona = new Form
            {
                Text = "Seleccionar Daño",
                Size = new Size(formWidth, formHeight),
                StartPosition = FormStartPosition.Manual,
                FormBorderStyle = FormBorderStyle.None, // Sin bordes
                ShowInTaskbar = false,  // No aparece en la barra de tareas
                TopMost = true,         // Mantenerse arriba de otros formularios
                BackColor = Color.FromArgb(40, 40, 40) // Fondo oscuro uniforme
            };

            // Crear panel para contener el FlowLayoutPanel
            Panel panel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(60, 60, 60),
                Padding = new Padding(5),
                AutoScroll = rows > (formHeight / buttonHeight) // Habilitar AutoScroll si exceden el número máximo de filas
            };

            // Crear FlowLayoutPanel
            FlowLayoutPanel flowLayoutPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true, // Permitir envolver botones en filas
                Padding = new Padding(5),
                BackColor = Color.Transparent
            };

            // Configurar botones dinámicos para cada "Daño"
            foreach (var defecto in defectosDaño)
            {
                // The foreach variable is a new one on each pass, so each button's Click lambda
                // keeps its own defect entry.
                Button btnZona = new Button
                {
                    Text = $"{defecto.Key} - {defecto.Value}", // Mostrar el código y descripción
                    Width = buttonWidth,
                    Height = buttonHeight,
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("Arial", 10, FontStyle.Bold), // Tamaño reducido
                    Padding = new Padding(2), // Reducido
                    Margin = new Padding(spacing, spacing, spacing, spacing), // Márgenes uniformes
                    BackColor = Color.FromArgb(50, 150, 255) // Azul claro uniforme
                };

                // Configurar apariencia de botones
                btnZona.FlatAppearance.BorderSize = 1;
                btnZona.FlatAppearance.BorderColor = Color.White;

                // Efecto al pasar el mouse por encima
                btnZona.MouseEnter += (sender, e) =>
                {
                    // Hover only swaps colours; MouseLeave restores exactly the values set in the
                    // initializer, so the two must be edited together.
                    btnZona.BackColor = Color.FromArgb(70, 180, 255); // Tono más claro
                    btnZona.ForeColor = Color.Yellow;
                };

                // Restaurar apariencia al retirar el mouse
                btnZona.MouseLeave += (sender, e) =>
                {
                    btnZona.BackColor = Color.FromArgb(50, 150, 255);
                    btnZona.ForeColor = Color.White;
                };

                // Evento al hacer clic en el botón
                btnZona.Click += async (sender, e) =>
                {
                    // Puts the chosen defect text in the caller's box first, so it stays visible
                    // even if the insert below fails.
                    txtDefectos.Text = defecto.Value;
                    string modelo = Program.descripcion;
                    string fecha = DateTime.Now.ToString("yyyy-MM-dd");
                    string hora = DateTime.Now.ToString("HH:mm:ss");
                    // The work order passed to the insert is whatever txtCodigo holds at click
                    // time, not a value captured when the form was built.
                    string wo = txtCodigo.Text;

                    // The insert is awaited; if it fails, the handler shows the error and does
                    // not move on to Next.
                    try
                    {
                        // The first argument is Program.descripcion, not Program.modelo, even
                        // though the local is named modelo.
                        await ConsultaReporte.InsertarProcesadaDefectosAsync(modelo, fecha, hora, wo);
                    }
                    catch (Exception ex)
                    {
                        MostrarMensajeTemporal("⚠️ Error al registrar defecto.\n" + ex.Message, 2);
                        return;
                    }
                    // Next() runs only after a successful insert, so a failed insert never
                    // advances the flow.
                    Next();

                    txtDefectos.Focus();


                };


                flowLayoutPanel.Controls.Add(btnZona);
            }

            // Añadir FlowLayoutPanel al panel
            panel.Controls.Add(flowLayoutPanel);

            // Añadir panel al formulario
            formZona.Controls.Add(panel);

            // Posicionar el formulario flotante dentro del área deseada
            formZona.Location = new Point(530, 530);
            // Show, not ShowDialog: the operator can keep working in the main form, and the
            // floating form stays open until closed elsewhere.
            formZona.Show(); // Mostrar como formulario flotante
        }
        /// <summary>
        /// The vision field works as the switch: null means the camera has never been started in
        /// this form.
        /// </summary>
        private void btnCapturar_Click(object sender, EventArgs e)
        {
            // The first press shows the live camera in panelcamaraIA and starts it; the next ones
            // count the label's orange marks in the last frame.
            if (vision == null)
            {
                // The panel is emptied before adding camera and label23, so pressing again after a
                // reset shows no duplicate or stale controls.
                panelcamaraIA.Controls.Clear();
                panelcamaraIA.Controls.Add(camera);
                panelcamaraIA.Controls.Add(label23);
                panelcamaraIA.Visible = true;
                panelcamaraIA.BringToFront();
                // Creates vision, so every later press takes the detection path below; the first
                // press detects nothing.
                IniciarVision();
                return;
            }
            try
            {
                // The count is only logged; the success toast below appears for any count,
                // including zero.
                int naranjas = vision.DetectarNaranjas();
                Console.WriteLine($"Naranjas detectados: {naranjas}");
                MostrarMensajeTemporal("✅ Etiqueta detectada.\nEscanee el QR.");


            }
            catch (Exception ex)
            {
                MostrarMensajeTemporal("⚠️ Error al capturar etiqueta.\n" + ex.Message);
            }
        }
        /// <summary>
        /// Owner-draw handler that always reads its text from snp_ele.Items, whatever control
        /// raised it, so it fits only snp_ele. Brushes and the pen are created per item and
        /// disposed at once.
        /// </summary>
        private void CustomDrawComboBox(object sender, DrawItemEventArgs e)
        {
            // Index is −1 when there is no item to paint (for example an empty combo), and
            // indexing Items with it would throw.
            if (e.Index < 0)
                return;

            e.DrawBackground();

            // Resaltar el elemento seleccionado
            Color backColor = e.State.HasFlag(DrawItemState.Selected) ? Color.SteelBlue : Color.FromArgb(60, 60, 60);
            using (Brush backgroundBrush = new SolidBrush(backColor))
            {
                e.Graphics.FillRectangle(backgroundBrush, e.Bounds);
            }

            // Pintar el texto del elemento
            Color textColor = e.State.HasFlag(DrawItemState.Selected) ? Color.White : Color.LightGray;
            using (Brush textBrush = new SolidBrush(textColor))
            {
                // Drawn over the already filled bounds, so the selected item shows white on steel
                // blue and the others light grey on dark grey.
                e.Graphics.DrawString(
                    snp_ele.Items[e.Index].ToString(),
                    e.Font,
                    textBrush,
                    e.Bounds
                );
            }

            // Dibujar borde sutil alrededor del elemento
            using (Pen borderPen = new Pen(Color.SteelBlue, 2))
            {
                e.Graphics.DrawRectangle(borderPen, e.Bounds);
            }

            // Icono de lista desplegable
            Point[] arrow = new Point[]
            {
        new Point(e.Bounds.Right - 15, e.Bounds.Top + 5),
        new Point(e.Bounds.Right - 10, e.Bounds.Top + 5),
        new Point(e.Bounds.Right - 12, e.Bounds.Top + 8)
            };
            // A tiny white triangle at the top right of every item, about 5 px wide and 3 px tall;
            // Brushes.White is a shared stock brush and must not be disposed.
            e.Graphics.FillPolygon(Brushes.White, arrow);
        }
        /// <summary>
        /// Runs only on user-committed changes. Each change asks for the password; a wrong or
        /// cancelled entry forces "SNP PRIMARIO" back both in _tipoCaja and on screen.
        /// </summary>
        private void snp_ele_SelectionChangeCommitted(object sender, EventArgs e)
        {
            // Verificar si la contraseña ya fue validada previamente
            using (FrmPassword passwordForm = new FrmPassword())
            {
                // Modal: the selection is processed only after the dialog closes.
                DialogResult result = passwordForm.ShowDialog();

                if (result == DialogResult.OK)
                {
                    if (passwordForm.Password != "<SNP_PASSWORD>")
                    {
                        MessageBox.Show("Contraseña incorrecta. No se agregará el modelo.", "Error de autenticación", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        _tipoCaja = "SNP PRIMARIO"; // 🔧 Restablecer a valor seguro
                        // Posted with BeginInvoke so the reset runs after the current selection
                        // event returns. A programmatic SelectedIndex change does not raise
                        // SelectionChangeCommitted, so the password prompt does not reopen.
                        this.BeginInvoke((Action)(() => snp_ele.SelectedIndex = 0)); // 🔧 O forzar selección visual
                        return;
                    }
                }
                else
                {
                    // El usuario canceló o presionó Escape
                    _tipoCaja = "SNP PRIMARIO"; // 🔧 Seguridad extra
                    this.BeginInvoke((Action)(() => snp_ele.SelectedIndex = 0)); // 🔧 Visual también
                    return;
                }
            }

            // Procesar la selección si la clave fue correcta
            switch ((sender as ComboBox).SelectedItem?.ToString())
            {
                case "SNP PRIMARIO":
                    _tipoCaja = "SNP PRIMARIO";
                    break;

                case "SNP ALTERNO":
                    _tipoCaja = "SNP ALTERNO";
                    break;
                // An unknown item becomes "nada" here, while SincronizarTipoCajaDesdeComboSnp maps
                // the same case to "SNP PRIMARIO".
                default:
                    _tipoCaja = "nada";
                    break;
            }
        }
        /// <summary>
        /// Sets _tipoCaja from the combo without a password. A null combo, no selection or an
        /// unknown item all fall back to "SNP PRIMARIO".
        /// </summary>
        private void SincronizarTipoCajaDesdeComboSnp()
        {
            switch (snp_ele?.SelectedItem?.ToString())
            {
                case "SNP PRIMARIO":
                    _tipoCaja = "SNP PRIMARIO";
                    break;
                case "SNP ALTERNO":
                    _tipoCaja = "SNP ALTERNO";
                    break;
                default:
                    _tipoCaja = "SNP PRIMARIO";
                    break;
            }
        }
        /// <summary>
        /// Programmatic reset used when a model is unloaded; because it does not raise
        /// SelectionChangeCommitted, no password is asked.
        /// </summary>
        private void LimpiarSeleccion()
        {
            // Assumes the combo has at least one item; on an empty combo setting index 0 throws.
            snp_ele.SelectedIndex = 0; // Restablecer al primer elemento
            _tipoCaja = "SNP PRIMARIO"; // 🔧 Forzar valor predeterminado sin pedir contraseña
        }
        /// <summary>
        /// Watches every message for WM_INPUT to learn which physical keyboard device sent the
        /// input, then always passes the message on so normal keyboard handling still runs.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // Win32 message number for raw input, delivered only after RegisterKeyboardDevices has
            // registered this window.
            const int WM_INPUT = 0x00FF;
            if (m.Msg == WM_INPUT)
            {
                // Zero means the size check failed or the input carried no device handle, as with
                // input injected by software; such input is not tracked.
                IntPtr deviceHandle = GetDeviceHandleFromRawInput(m.LParam);

                if (deviceHandle != IntPtr.Zero)
                {
                    string devicePath = GetDeviceName(deviceHandle);
                    string serial = GetSerialFromDevicePath(devicePath);

                    TrackRawInputDevice(devicePath, serial);
                    Console.WriteLine($"Entrada desde: {devicePath}");
                    Console.WriteLine($"Serial del escáner: {serial}");
                }
            }
            base.WndProc(ref m);
        }
        /// <summary>
        /// Registers this window for raw keyboard input; it needs the window handle, so it must run
        /// after the handle exists, and it throws if registration fails.
        /// </summary>
        private void RegisterKeyboardDevices()
        {
            RAWINPUTDEVICE[] devices = new RAWINPUTDEVICE[1];
            // HID usage page 1 with usage 6 selects keyboards, which also covers scanners that act
            // as keyboards.
            devices[0].usUsagePage = 1; // Generic desktop
            devices[0].usUsage = 6;     // Teclado
            // With no flags, raw input arrives only while this window is in the foreground.
            devices[0].dwFlags = 0;
            devices[0].hwndTarget = this.Handle;

            if (!RegisterRawInputDevices(devices, (uint)devices.Length, (uint)Marshal.SizeOf(typeof(RAWINPUTDEVICE))))
            {
                throw new Exception("No se pudo registrar Raw Input");
            }
        }
        /// <summary>
        /// Uses the usual two-call pattern: the first call with a null buffer returns the needed
        /// size in dwSize, the second fills an unmanaged buffer of that size.
        /// </summary>
        private IntPtr GetDeviceHandleFromRawInput(IntPtr lParam)
        {
            uint dwSize = 0;
            GetRawInputData(lParam, RID_INPUT, IntPtr.Zero, ref dwSize, Marshal.SizeOf(typeof(RAWINPUTHEADER)));

            IntPtr buffer = Marshal.AllocHGlobal((int)dwSize);
            try
            {
                // The header is read only when the copied byte count equals the requested size;
                // any other result, including the error value, falls through to IntPtr.Zero.
                if (GetRawInputData(lParam, RID_INPUT, buffer, ref dwSize, Marshal.SizeOf(typeof(RAWINPUTHEADER))) == dwSize)
                {
                    RAWINPUT raw = Marshal.PtrToStructure<RAWINPUT>(buffer);
                    return raw.header.hDevice;
                }
            }
            finally
            {
                // Freed in finally, so returning from inside the try does not leak the buffer.
                Marshal.FreeHGlobal(buffer);
            }

            return IntPtr.Zero;
        }
        /// <summary>
        /// Fills a 256-character buffer with the device's interface path. size is in characters,
        /// and the call's return value is not checked, so the result is whatever the builder holds
        /// afterwards.
        /// </summary>
        private string GetDeviceName(IntPtr deviceHandle)
        {
            uint size = 0;
            System.Text.StringBuilder deviceName = new System.Text.StringBuilder(256);
            size = (uint)deviceName.Capacity;

            GetRawInputDeviceInfo(deviceHandle, RIDI_DEVICENAME, deviceName, ref size);
            return deviceName.ToString();
        }
        /// <summary>
        /// Takes the second and third '#'-separated pieces of the device path. For
        /// "\\?\HID#VID_1&amp;PID_2#7&amp;abc&amp;0#{g}" it returns
        /// "VID_1&amp;PID_2#7&amp;abc&amp;0". A null path or one with fewer than three pieces gives
        /// an empty string.
        /// </summary>
        private string GetSerialFromDevicePath(string devicePath)
        {
            var parts = (devicePath ?? string.Empty).Split('#');
            if (parts.Length >= 3)
                return $"{parts[1]}#{parts[2]}";

            return string.Empty;
        }
        private void IniciarVision()
        {
            vision = new EtiquetaVisionService();
            vision.OnFrameReady += (frame) =>
            {
                // Frames come from the vision service, off the UI thread, so the swap is posted to
                // the camera control's thread.
                camera.BeginInvoke((Action)(() =>
                {
                    // The old frame is disposed before the new one takes its place, so bitmaps do
                    // not pile up; the control then holds the only reference to the new frame.
                    camera.Image?.Dispose();
                    camera.Image = frame;
                }));
            };

            vision.IniciarVision(1);
        }
        private void TxtWO_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == (char)Keys.Enter)
            {
            }
        }
        /// <summary>
        /// Replaces any previous JPH panel with a fresh one. The theme is applied after the panel
        /// is added, so it reaches the new control too.
        /// </summary>
        private void IniciarPanelJPH()
        {
            PanelEnsJPH.Controls.Clear();
            _jphPanel = new BelreVex.Ventanas_Disyuntivas.JphPanelEnsamble();
            PanelEnsJPH.Controls.Add(_jphPanel);
            BelreVex.UI.ZenlanixTheme.Apply(PanelEnsJPH);
            PanelEnsJPH.Visible = true;
            // Clears the new panel's guard so its first load is not blocked.
            _jphPanel.ResetGuard();
        }
        /// <summary>
        /// Loads JPH data into the current panel for one part number. Calls that arrive while a
        /// load is still awaiting are dropped, not queued.
        /// </summary>
        private async Task CargarJPHDesdeWorkOrderAsync(int jph, string numeroParte)
        {
            // Logs before the guards, so skipped calls show in the console too.
            Console.WriteLine($"CARGANDO] {_cargandoJPH} otro {numeroParte}");

            if (string.IsNullOrWhiteSpace(numeroParte)) return;

            // _cargandoJPH is set before the await and cleared in finally, so a failed load still
            // allows the next one.
            if (_cargandoJPH) return; // evitar reentrada

            _cargandoJPH = true;
            try
            {
                if (_jphPanel != null)
                    await _jphPanel.CargarAsync(numeroParte, jph);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[CargarJPHDesdeWorkOrderAsync] " + ex.Message);
            }
            finally
            {
                _cargandoJPH = false;
            }
        }

        /// <summary>
        /// Muestra un mensaje temporal en pantalla con un temporizador.
        /// </summary>
        /// <param name="texto">Texto a mostrar</param>
        /// <param name="tiempoEnSegundos">Duración en segundos</param>
        public static void MostrarMensajeTemporal(string texto, int tiempoEnSegundos = 2)
        {
            BelreVex.Ventanas_Disyuntivas.Dialogs.ToastNotifier.Mostrar(texto, tiempoEnSegundos);
        }
        /// <summary>
        /// Pauses timerCodigo while Alerta2 is blocked and, on unblock, restarts it only if it was
        /// running at block time. Blocking twice without an unblock records the already stopped
        /// timer, so the later unblock leaves it stopped.
        /// </summary>
        private void BloquearAlerta2(bool bloquear)
        {
            _bloquearAlerta2 = bloquear;

            if (bloquear)
            {
                // Guardar si estaba corriendo
                _timerCodigoEstabaCorriendo = timerCodigo.Enabled;

                // Detener el timer para que ni empiece a contar durante el bloqueo
                timerCodigo.Stop();
            }
            else
            {
                // Quitar el bloqueo: reanudar solo si estaba corriendo antes
                if (_timerCodigoEstabaCorriendo)
                    timerCodigo.Start();
            }
        }
        /// <summary>
        /// Needs a loaded model. It blocks Alerta2 for as long as the InicioSliding window is open;
        /// the block is lifted when the window closes or when opening it fails.
        /// </summary>
        private void SlidingStart_Click(object sender, EventArgs e)
        {
            // Validar modelo cargado
            if (string.IsNullOrWhiteSpace(Program.modelo))
            {
                MostrarMensajeTemporal("⚠ Primero seleccione un modelo de producción", 3);
                return;
            }
            try
            {
                // 1) Bloquear Alerta2 mientras se usa InicioSliding
                BloquearAlerta2(true);

                // Each click creates a new window; the lambdas below belong to that window only.
                var frmInicioSliding = new Ventanas_Disyuntivas.InicioSliding
                {
                    StartPosition = FormStartPosition.CenterScreen
                };

                // Cuando se cierre, quitar bloqueo (con o sin guardar)
                frmInicioSliding.FormClosed += (s, args) =>
                {
                    // FormClosed fires whether or not a record was saved, so this is the single
                    // unblock path once the window has been shown.
                    BloquearAlerta2(false);
                };

                frmInicioSliding.RegistroGuardado += seleccion =>
                {
                    MostrarMensajeTemporal("✔ Seleccionaste: " + seleccion);
                };

                frmInicioSliding.MensajeAlMenu += mensaje =>
                {
                    MostrarMensajeTemporal(mensaje);
                };

                // Shown non-modally and then made topmost so it stays above this form, which can
                // take focus back in its Deactivate handler.
                frmInicioSliding.Show();
                frmInicioSliding.TopMost = true;
                frmInicioSliding.Focus();
            }
            catch (Exception ex)
            {
                // Si falla, asegúrate de no dejar la alerta bloqueada
                BloquearAlerta2(false);
                MessageBox.Show("Error al abrir la ventana Sliding: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Takes activation back whenever the menu loses it. Other windows keep the focus only
        /// while _abriendoFormulario is true.
        /// </summary>
        private void MenuOperador_Deactivate(object sender, EventArgs e)
        {
            if (!_abriendoFormulario)
            {
                this.Activate();
            }
        }
        /// <summary>
        /// Closes the current box when the scanned code matches the loaded part (Program.modelo) or
        /// the customer code (Program.clientem). The areas listed below keep the model loaded for
        /// the next box; all other areas unload it completely. CompletarValidacion methods also
        /// call this with a synthetic Enter.
        /// </summary>
        private void TxtCodigoWO_KeyPress(object sender, KeyPressEventArgs e)
        {
            // 13 is the Enter key's character code.
            if (e.KeyChar == (char)13)
            {
                // ✅ Validar si el código coincide con `Program.modelo` o `clientem`; Permitir código con "p" al inicio
                string textoIngresado = txtCodigoWO.Text;

                // Si comienza con "p" y no coincide tal cual, eliminar la "p"
                if (textoIngresado.StartsWith("p", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(textoIngresado, Program.modelo, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(Program.clientem, textoIngresado, StringComparison.OrdinalIgnoreCase))
                {
                    // With Program.modelo "ABC1", input "pABC1" becomes "ABC1" and matches; an
                    // input that equals a value as typed keeps its leading p.
                    textoIngresado = textoIngresado.Substring(1); // Eliminar la "p"
                }

                // Both comparisons ignore case. After the optional p-strip, one of the two values
                // must match, or the code is rejected below.
                if (string.Equals(textoIngresado, Program.modelo, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(Program.clientem, textoIngresado, StringComparison.OrdinalIgnoreCase))
                {
                    // In FINA integration the box is finished by that flow; the call is not
                    // awaited, and returning skips every reset below.
                    if (IsFinaIntegrationActive())
                    {
                        CompleteFinaBoxAfterClosingQrAsync();
                        return;
                    }

                    // The area comparisons are exact and case-sensitive. A listed area keeps the
                    // model and restarts counting for the next box.
                    if (Program.area == "Highland" ||
                        Program.area == "HighlandOpal" ||
                        Program.area == "SLIDING" ||
                        Program.area == "FRONTIER" ||
                        Program.area == "Inyeccion" ||
                        Program.area == "L21C")
                    {
                        Program.cambio = "";
                        txtCodigo.Enabled = true;
                        txtCodigo.Select();
                        txtCodigo.Focus();
                        if (Program.inspeccion == "SI" || Program.ensam_inspeccion == "SI")
                        {
                            chart1.Series.Clear();
                            registrosDefectos.Clear();
                            label3.Text = "0";
                        }
                        // The single label is printed here only when no automatic input is
                        // configured.
                        if (Program.unoporunosinqr == "SI" && Program.labelsingle == "SI" && !HasAutomaticInputConfigured())
                        {
                            Imprimir(false);
                        }
                        if (updateTimer != null)
                        {
                            updateTimer.Stop();
                            updateTimer.Start();
                        }

                        // The two flags must differ: if both tcp and tcpM are "SI", neither
                        // connection starts.
                        if (Program.tcp == "SI" && Program.tcpM != "SI")
                        {
                            plcr();
                        }
                        else if (Program.tcpM == "SI" && Program.tcp != "SI")
                        {
                            plcrs7();
                        }
                        if (Program.plc_tcps7net == "SI")
                        {
                            IniciarPLC_S7200Smart();
                        }
                        // plcDif only runs when tcp is not "SI".
                        if (Program.plc_tcpModbuschida == "SI" && Program.tcp != "SI")
                        {
                            plcDif();
                        }

                        if (Program.plc_modbusdouble == "SI" && Program.plc_tcpModbuschida != "SI")
                        {
                            PLCMODBUSDOUBLE();
                        }
                       
                        // Argument 1 on this path and 0 on the unload path below.
                        ReiniciarCaja(1);
                        actu_click();

                    }
                    else
                    {
                        // The unload path: it resets the Program globals, timers, serial port,
                        // inspection controls and work-order tables, so the operator has to choose
                        // a model again.
                        BelreVex.UI.ZenlanixFillBar.Clear(panelProgreso, true);
                        estaEncendida = false;
                        Program.imagenModelo = null;
                        ReiniciarConsecutivo();
                        Program.snp = 0;
                        Program.cambio = "";
                        Program.clientem = "";
                        Program.area = "";
                        Program.alto = 0;
                        LimpiarQR();
                        
                        Program.lote = "";
                        Program.WO = "";
                        snp_ele.Enabled = true;
                        // Resets the SNP combo without the password prompt; SelectedIndex 0 must
                        // exist.
                        LimpiarSeleccion();

                        if (updateTimer != null)
                        {
                            updateTimer.Stop();
                        }
                        // Cerrar y destruir el formulario si está abierto
                        if (formZona != null)
                        {
                            // formZona is also nulled, so a later MostrarSeleccionZona always
                            // builds a fresh form.
                            formZona.Close(); // Cerrar el formulario
                            formZona = null;  // Liberar la referencia
                        }
                        Program.ancho = 0;
                        picModelo.Image = null; // Limpiar la imagen del modelo
                        refreshbtn.Enabled = false; // Deshabilitar el botón de refresh
                        timerCodigo.Stop(); // Detener el temporizador de código
                        timerFoto.Stop();  // Detener el temporizador de foto
                        txtCodigo.Enabled = true; // Habilitar el campo de código
                        btnIniciar.Enabled = true; // Habilitar el botón de iniciar
                        DetenerTemporizador(); // Detener el temporizador personalizado

                        // The serial port is closed only if it was open, so closing an already
                        // closed box is harmless here.
                        if (puerto != null && puerto.IsOpen)
                        {
                            puerto.Close();
                            Console.WriteLine("Puerto cerrado correctamente.");
                        }
                        if (Program.inspeccion == "SI" || Program.ensam_inspeccion == "SI")
                        {
                            chart1.Visible = false;
                            panelDefectos.Visible = false;
                            label3.Text = "0";
                            label16.Text = "0";
                            label18.Text = "0";
                            label10.Visible = false;
                            chart1.Series.Clear();
                            registrosDefectos.Clear();
                            imp.Enabled = false;
                            Program.modeloNamepin = "";
                            Program.linea = "";
                            Program.modelopin = "";
                        }
                        UpdateImpresionManualAvailability();
                        txtModelo.Enabled = true;  // Habilitar el campo para escribir modelo
                        txtModelo.Text = "";       // Limpiar ese campo
                        dtWorkOrder?.Clear();
                        dtMaterials?.Clear();
                        wo.Enabled = false;        // Deshabilitar la lectura de la WO actual
                        Console.WriteLine(con);    // Mostrar el contador en consola
                        comboBoxModelos.Enabled = true; // Volver a habilitar la selección de modelo

                        // The part name in txtCodigo comes from the still-selected model: its
                        // Modelo property when the item is a ModeloComboItem, otherwise its text.
                        if (comboBoxModelos.SelectedIndex != -1)
                        {
                            var selected = comboBoxModelos.SelectedItem as ConsultaModelo.ModeloComboItem;
                            txtCodigo.Text = selected != null ? selected.Modelo : comboBoxModelos.SelectedItem.ToString();
                        }
                        if (Program.labelsingle == "SI" || Program.modo == "FINES" ||
                            Program.sap == 1)
                        {
                            panelQR.Visible = true; // ← Muestra panel QR
                            panelQR.BringToFront();
                        }
                        // The panel reference is dropped too, so CargarJPHDesdeWorkOrderAsync does
                        // nothing until IniciarPanelJPH runs again.
                        PanelEnsJPH.Controls.Clear();
                        _jphPanel = null;
                        Program.modelo = "";
                        MarkModelUnloadedForSingleInput();
                        FocusSingleInput();
                        CleanupPanelAlert();
                        ReiniciarCaja(0);
                        _btnFooterMenu?.BringToFront();
                    }
                    // This and everything below run on both the keep-model and unload paths.
                    MostrarMensajeTemporal("Ya se llenó la caja");
                    Program.box = 0; // Reiniciar el Box a 0
                    txtCodigoWO.Visible = false;
                    txtCodigoWO.Enabled = false;
                    // Shows the count before con is reset; the same handler writes it again after
                    // the reset, so the label ends as "Contador: 0".
                    lblContador.Text = "Contador: " + con.ToString();
                    txtCodigoWO.Text = "";
                    ensamble_ins.Enabled = true;
                    comboBox1.Enabled = true;

                    listHistorial.Items.Clear();
                    label9.Visible = false;
                    // Limpiar variables relacionadas con el registro y operador
                    hora = "";
                    id = "";
                    fecha = "";
                    con = 0;

                    lblContador.Text = "Contador: " + con.ToString();
                    // Program.snp was set to 0 only on the unload path; on the keep-model path the
                    // label shows the current value.
                    labelSNP.Text = "SNP: " + Program.snp.ToString();
                    // Limpiar y resetear controles de visualización                            
                    listHistorial.Items.Clear();

                    ban = true;
                    // Borrar el historial del operador y los registros OK / NG
                    registrosTemporales.Clear();
                    txtCodigo.Text = "";

                    labelWO.Visible = false;
                    label19.Visible = false;
                    txtWO.Visible = false;
                    Program.ngtotal = 0;
                    Program.oktotal = 0;
                    def = 0;
                    chart1.Series.Clear();

                    // && binds tighter than ||, so this reads (sap 1 and modo HIGH and labelsingle
                    // SI) or modo SLIDING.
                    if (Program.sap == 1 && Program.modo == "HIGH" && Program.labelsingle == "SI" ||
                        Program.modo == "SLIDING")
                    {
                        label2.Visible = true;

                    }
                    if (Program.inspeccion == "SI" || Program.ensam_inspeccion == "SI")
                    {
                        defectoManager.LimpiarChart(chart1);
                    }
                    label10.Text = "|Total NG: ";
                    lblContador.Text = $"Contador: {con}";
                }
                else
                {
                    // A wrong code only clears the box; the model, counters and box are left
                    // unchanged.
                    MostrarMensajeTemporal("CODIGO DE PARTE INCORRECTO para esa workOrden");
                    txtCodigoWO.Text = "";
                }
            }
        }
        /// <summary>
        /// Final step of a work-order validation. It logs the scan without awaiting, then closes
        /// the box through TxtCodigoWO_KeyPress.
        /// </summary>
        private void CompletarValidacionFinalWorkOrder(string valorValidado)
        {
            RegistrarLogQrCajaEscaneadoAsync(valorValidado);
            txtCodigoWO.Visible = false;
            txtCodigoWO.Enabled = false;
            // When a model is loaded, the box gets Program.modelo, so the match check in
            // TxtCodigoWO_KeyPress succeeds; otherwise it gets the validated value.
            txtCodigoWO.Text = !string.IsNullOrWhiteSpace(Program.modelo)
                ? Program.modelo
                : (valorValidado ?? string.Empty);

            // The synthetic Enter runs the whole box-close path at once, before the queued actions
            // below.
            TxtCodigoWO_KeyPress(txtCodigoWO, new KeyPressEventArgs((char)Keys.Enter));
            // Posted with BeginInvoke so QR reading resumes and a scheduled update is attempted
            // only after the current handlers return, in this order.
            BeginInvoke((Action)ResumeReadQrM28AfterValidation);
            BeginInvoke((Action)TryRunScheduledUpdateAfterSafeBox);
        }
        /// <summary>
        /// Closes the box for a QR validated without backflush: it stores that work order in
        /// valorWOGlobal and then runs the same Enter path with the part number.
        /// </summary>
        private void CompletarValidacionCajaSinBackflush(Input inputForm)
        {
            // Does nothing unless the input form reports a validated QR.
            if (inputForm == null || !inputForm.SinBackflushQrValidado)
                return;

            valorWOGlobal = inputForm.SinBackflushWorkOrder;
            txtCodigoWO.Text = inputForm.SinBackflushNumberPart;
            txtCodigoWO.Visible = true;
            txtCodigoWO.Enabled = true;
            // The part number must equal Program.modelo or Program.clientem (after the optional
            // p-strip), or the box is rejected as a wrong code.
            TxtCodigoWO_KeyPress(txtCodigoWO, new KeyPressEventArgs((char)Keys.Enter));
        }
        /// <summary>
        /// Hides the DPR alert panel and the low-material alert.
        /// </summary>
        private void CleanupPanelAlert()
        {
            try
            {
                // Errors from stopping the timer are swallowed, so the rest of the cleanup always
                // runs.
                if (_dprBlinkTimer != null)
                {
                    _dprBlinkTimer.Stop();
                }
            }
            catch { }
            // Reset so the next blink cycle starts from the off state.
            _blinkState = false;
            if (PanelAlert != null)
            {
                PanelAlert.Visible = false;
            }
            CleanupLowMaterialAlert();
        }
        /// <summary>
        /// Wires the footer update notice: a button hidden until a check finds an update, a
        /// ten-minute check timer, a first check when the form is shown, and a stop on close. Each
        /// call adds another button and another set of handlers, so it must run once.
        /// </summary>
        private void InitializeUpdateNotice()
        {
            _updateButton = new ToolStripButton
            {
                Text = "Actualización",
                DisplayStyle = ToolStripItemDisplayStyle.Text,
                ForeColor = Color.Gold,
                Visible = false
            };
            _updateButton.Click += async (_, __) => await ScheduleUpdateAsync();
            // A separator with a fixed size of QrScrollBarWidth by 85 spaces the button in the
            // footer strip.
            tlstrpFooter.Items.Add(new ToolStripSeparator { AutoSize = false, Size = new Size(QrScrollBarWidth, 85) });
            tlstrpFooter.Items.Add(_updateButton);

            // 600000 ms is ten minutes between checks.
            _updateTimer = new System.Windows.Forms.Timer { Interval = 600000 };
            _updateTimer.Tick += async (_, __) => await CheckOperatorUpdateAsync();
            // The first check runs when the form is shown. The timer starts only afterwards, and
            // not if the form was disposed during the await.
            Shown += async (_, __) =>
            {
                await CheckOperatorUpdateAsync();
                if (!IsDisposed) _updateTimer.Start();
            };
            FormClosed += (_, __) => _updateTimer.Stop();
        }

        /// <summary>
        /// Runs one update check at a time: a tick that arrives while a check is still awaiting
        /// returns at once. Once shown, the button stays visible; nothing here hides it again.
        /// </summary>
        private async Task CheckOperatorUpdateAsync()
        {
            if (_checkingUpdate || IsDisposed) return;
            _checkingUpdate = true;
            try
            {
                if (await ClickOnceUpdateService.CheckForUpdateAsync())
                {
                    _updateButton.Visible = true;
                    _updateButton.Text = "Actualización v" + ClickOnceUpdateService.AvailableVersion;
                    _updateButton.ToolTipText = "Disponible; no interrumpe producción.";
                }
            }
            finally
            {
                // Cleared in finally, so a failed check does not block later ones.
                _checkingUpdate = false;
            }
        }

        /// <summary>
        /// Only marks the update to install after the current box is closed correctly; nothing is
        /// installed here.
        /// </summary>
        private async Task ScheduleUpdateAsync()
        {
            if (!ClickOnceUpdateService.HasUpdate) return;
            // With more than one simultaneous part, the operator is only told; nothing is
            // scheduled.
            if (Program.NormalizePartesSimultaneas(Program.PartesSimultaneas) > 1)
            {
                // The dialog result is discarded because the method returns regardless.
                _ = UI.ZenlanixDialog.ShowInformation(this, "Actualización disponible",
                    "En multiparte solo se avisa. Termina la producción y actualiza al cerrar sesión.");
                return;
            }
            if (!UI.ZenlanixDialog.Confirm(this, "Actualizar al cierre",
                "La actualización se instalará después de cerrar correctamente la caja actual. La producción no se interrumpirá.", "Programar"))
                return;
            // _updateScheduled is the only state this method changes for the update itself;
            // disabling the button prevents scheduling twice.
            _updateScheduled = true;
            _updateButton.Text = "Actualización programada";
            _updateButton.Enabled = false;
            MostrarMensajeTemporal("Actualización programada para el cierre de caja.", 4);
            // A no-op await on an already completed task; the method still finishes synchronously.
            await Task.CompletedTask;
        }
    }
}
