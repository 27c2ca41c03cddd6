/*
 * Runs the part of the operator form that tracks boxes, scanners, the camera, the JPH panel and
 * application updates. WndProc uses the raw-input helpers to resolve which keyboard-class device
 * sent each WM_INPUT. TxtCodigoWO_KeyPress checks a scanned part code against Program.modelo or
 * Program.clientem and then resets the box, keeping the model for the listed areas and unloading
 * it for all others. CompletarValidacionFinalWorkOrder and CompletarValidacionCajaSinBackflush
 * feed that handler a synthetic Enter. The update flow checks every ten minutes, lets the operator
 * schedule an install, and applies it only once con is 0 and registrosTemporales is empty.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks; // para async/await
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using NModbus;
using S7.Net;
using BelreVex;
using BelreVex.Classes_Modelo_labels;
using BelreVex.Common;
using BelreVex.Common.Valida_qr;
using BelreVex.Consulta_Altas.SAP;
using BelreVex.Operador;
using BelreVex.UI;
using BelreVex.Ventanas_Disyuntivas;
using BelreVex.Ventanas_Disyuntivas.Dialogs;
using BelreVex.Ventanas_Disyuntivas.Operator;
using BelreVex.Vision;

namespace BelreVex {
    public partial class MenuOperador : BelreVex.Classes_Modelo_labels.BaseScaledForm {

        // Sincroniza la variable de tipo de caja con el combo visible
        private void SincronizarTipoCajaDesdeComboSnp() {
            // The null-conditional chain turns a missing combo or an empty selection into null,
            // which falls to the default branch. For example, "SNP ALTERNO" yields the alternate
            // type, while null or any other text yields "SNP PRIMARIO".
            switch (snp_ele?.SelectedItem?.ToString()) {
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

        private void LimpiarSeleccion() {
            // Index 0 is set directly, so the combo must hold at least one item. The field is also
            // written explicitly rather than left to the combo's selection.
            snp_ele.SelectedIndex = 0;
            _tipoCaja = "SNP PRIMARIO";
        }

        #region Raw Input

        protected override void WndProc(ref Message m) {
            // Solo se procesan entradas de teclado/escáner (WM_INPUT)
            if (m.Msg == 0x00FF) {
                // A zero handle means the buffer read did not return the expected size, and the
                // message is then only passed on.
                IntPtr deviceHandle = GetDeviceHandleFromRawInput(m.LParam);

                if (deviceHandle != IntPtr.Zero) {
                    string devicePath = GetDeviceName(deviceHandle);
                    string serialNumber = GetSerialFromDevicePath(devicePath);

                    // Se registra el escáner que envió el código.
                    TrackRawInputDevice(devicePath, serialNumber);

                    // Console output only; nothing else reads these two values.
                    Console.WriteLine("Entrada desde: " + devicePath);
                    Console.WriteLine("Serial del escáner: " + serialNumber);
                }
            }

            // Runs for every message, WM_INPUT included, so normal window handling still takes
            // place after the device has been tracked.
            base.WndProc(ref m);
        }

        /// <summary>
        /// Registers one entry, usage page 1 and usage 6, so all keyboard-class devices report
        /// here, including scanners that act as keyboards. With dwFlags 0 and a target window,
        /// input arrives only while this window is in the foreground.
        /// </summary>
        private void RegisterKeyboardDevices() {
            RAWINPUTDEVICE[] rid = new RAWINPUTDEVICE[1];

            // Página de uso genérica (1), uso teclado (6)
            rid[0].usUsagePage = 1;
            rid[0].usUsage = 6;
            rid[0].dwFlags = 0;
            // Reading Handle creates the window handle if it does not exist yet, so the target is
            // always a real window.
            rid[0].hwndTarget = this.Handle;

            if (!RegisterRawInputDevices(
                    rid,
                    (uint)rid.Length,
                    (uint)Marshal.SizeOf(typeof(RAWINPUTDEVICE)))) {
                // A failed registration throws, so WM_INPUT messages would never reach WndProc.
                throw new Exception("No se pudo registrar Raw Input");
            }
        }

        /// <summary>
        /// Uses the usual two-call pattern: first a null buffer to get the required size, then the
        /// real read into an unmanaged buffer of that size.
        /// </summary>
        private IntPtr GetDeviceHandleFromRawInput(IntPtr lParam) {
            uint dwSize = 0;

            // Primero se consulta el tamaño necesario (RID_INPUT).
            GetRawInputData(
                lParam,
                0x10000003,
                IntPtr.Zero,
                ref dwSize,
                Marshal.SizeOf(typeof(RAWINPUTHEADER)));

            // dwSize now holds the byte count reported by the first call.
            IntPtr buffer = Marshal.AllocHGlobal((int)dwSize);

            try {
                uint result = GetRawInputData(
                    lParam,
                    0x10000003,
                    buffer,
                    ref dwSize,
                    Marshal.SizeOf(typeof(RAWINPUTHEADER)));

                // The second call must return exactly the size from the first; any other value,
                // including the error return, yields IntPtr.Zero.
                if (result != dwSize)
                    return IntPtr.Zero;

                // Only the header is used; hDevice identifies the physical device that produced
                // the input.
                RAWINPUT raw = Marshal.PtrToStructure<RAWINPUT>(buffer);
                return raw.header.hDevice;
            } finally {
                // Runs on both returns, so the unmanaged buffer is always released.
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Asks for the device name into a 256-character buffer. size is passed by reference and is
        /// given in characters, matching the builder's capacity.
        /// </summary>
        private string GetDeviceName(IntPtr deviceHandle) {
            StringBuilder sb = new StringBuilder(256);
            uint size = (uint)sb.Capacity;

            // RIDI_DEVICENAME
            GetRawInputDeviceInfo(
                deviceHandle,
                0x20000007,
                sb,
                ref size);

            return sb.ToString();
        }

        /// <summary>
        /// Splits the device path on '#' and joins the second and third segments. For example,
        /// "A#B#C#D" gives "B#C". A null path, or one with fewer than three segments, gives an
        /// empty string.
        /// </summary>
        private string GetSerialFromDevicePath(string devicePath) {
            // Ejemplo: \\?\HID#VID_05E0&PID_1200#9&...
            string[] parts = (devicePath ?? string.Empty).Split('#');

            if (parts.Length >= 3)
                return parts[1] + "#" + parts[2];

            return string.Empty;
        }

        #endregion

        private void IniciarVision() {
            // The service is built with null arguments and false; only the frame event and the
            // start call are used here.
            vision = new EtiquetaVisionService(null, null, false);

            // cada frame se muestra en camera mediante BeginInvoke
            vision.OnFrameReady += (Bitmap frame) =>
                camera.BeginInvoke((Action)(() => {
                    // Disposes the previous frame before the new one replaces it, so each bitmap
                    // is released once it is no longer shown.
                    camera.Image?.Dispose();
                    camera.Image = frame;   // ownership = Bitmap nuevo por frame
                }));

            // Opens the camera at index 1.
            vision.IniciarVision(indiceCamara: 1); // adapta el índice a tu equipo
        }
        private void TxtWO_KeyPress(object sender, KeyPressEventArgs e) {
            if (e.KeyChar == (char)Keys.Enter) {
            }
        }
        private void IniciarPanelJPH()
        {
            // Removes whatever the panel held before, so at most one JPH panel is hosted.
            PanelEnsJPH.Controls.Clear();

            _jphPanel = new JphPanelEnsamble();

            PanelEnsJPH.Controls.Add(_jphPanel);
            // The theme is applied after the child is added, so the new panel is styled as well.
            ZenlanixTheme.Apply(PanelEnsJPH);
            PanelEnsJPH.Visible = true;
            // The fresh panel's guard is reset before any load is requested.
            _jphPanel.ResetGuard();
        }

        /// <summary>
        /// Loads JPH data for a part number into the hosted panel. _cargandoJPH drops calls that
        /// arrive while an earlier await is still pending.
        /// </summary>
        private async Task CargarJPHDesdeWorkOrderAsync(int jph, string numeroParte)
        {
            Console.WriteLine($"CARGANDO] {_cargandoJPH} otro {numeroParte}");
            // A blank part number returns before the flag is set, so it never blocks later loads.
            if (string.IsNullOrWhiteSpace(numeroParte))
                return;

            if (_cargandoJPH)
                return;

            _cargandoJPH = true;

            try
            {
                // With no panel hosted, nothing is loaded, but the flag is still cleared in
                // finally.
                if (_jphPanel != null)
                    await _jphPanel.CargarAsync(numeroParte, jph, null);
             
            }
            catch (Exception ex)
            {
                // Errors are only logged and the caller continues; the finally block always
                // releases the flag.
                Console.WriteLine("[CargarJPHDesdeWorkOrderAsync] " + ex.Message);
            }
            finally
            {
                _cargandoJPH = false;
            }
        }

        /// <summary>
        /// Muestra un mensaje temporal.
        /// </summary>
        public static void MostrarMensajeTemporal(string texto, int tiempoEnSegundos = 2) {
            ToastNotifier.Mostrar(texto, tiempoEnSegundos);
        }

        /// <summary>
        /// Saves whether timerCodigo was running when the lock starts and restarts it on unlock
        /// only in that case. Two lock calls in a row record the timer as stopped, so the following
        /// unlock leaves it stopped.
        /// </summary>
        private void BloquearAlerta2(bool bloquear) {
            _bloquearAlerta2 = bloquear;
            if (bloquear) {
                _timerCodigoEstabaCorriendo = timerCodigo.Enabled;
                timerCodigo.Stop();
            } else {
                if (_timerCodigoEstabaCorriendo)
                    timerCodigo.Start();
            }
        }

        private void SlidingStart_Click(object sender, EventArgs e) {
            // Debe haber un modelo seleccionado en Program
            if (string.IsNullOrWhiteSpace(Program.modelo)) {
                Disyun.MostrarMensajeTemporal("⚠ Primero seleccione un modelo de producción", 3);
                return; // Salir si no hay modelo
            }

            try {
                // The code timer stays paused while the Sliding window is open, and FormClosed
                // undoes the lock.
                BloquearAlerta2(true);
                InicioSliding ventanaRegistro = new InicioSliding();
                ventanaRegistro.StartPosition = FormStartPosition.CenterScreen;

                ventanaRegistro.FormClosed += (s, args) => {
                    BloquearAlerta2(false);
                };
                ventanaRegistro.RegistroGuardado += (seleccion) => {
                    MostrarMensajeTemporal("✔ Seleccionaste: " + seleccion, 2);
                };
                ventanaRegistro.MensajeAlMenu += (mensaje) => {
                    MostrarMensajeTemporal(mensaje, 2);
                };

                // Shown modeless, so this handler returns at once. The window is made topmost and
                // focused after it appears.
                ventanaRegistro.Show();
                ventanaRegistro.TopMost = true;
                ventanaRegistro.Focus();
            } catch (Exception ex) {
                // Undoes the lock if building or showing the window throws, because FormClosed
                // would then never fire.
                BloquearAlerta2(false);
                MessageBox.Show("Error al abrir la ventana Sliding: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }


        private void MenuOperador_Deactivate(object sender, EventArgs e) {
            // Takes focus back whenever the form loses it, unless _abriendoFormulario is set; code
            // that opens other forms must set that flag first.
            if (!_abriendoFormulario) {
                this.Activate();
            }
        }

        private void TxtCodigoWO_KeyPress(object sender, KeyPressEventArgs e) {
            if (e.KeyChar == (char)Keys.Enter) {
                string valor = txtCodigoWO.Text;

                // Drops a leading 'p' or 'P' only when the raw text is not already the model or
                // client code. For example, with modelo "ABC1", "PABC1" becomes "ABC1", while a
                // model "P100" scanned as "P100" is kept as it is.
                if (valor.StartsWith("p", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(valor, Program.modelo, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(Program.clientem, valor, StringComparison.OrdinalIgnoreCase)) {
                    valor = valor.Substring(1);
                }

                if (string.Equals(valor, Program.modelo, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(Program.clientem, valor, StringComparison.OrdinalIgnoreCase)) {

                    // These areas keep the model loaded and start the next box. Every other area
                    // unloads the model completely.
                    if (Program.area == "Highland" || Program.area == "HighlandOpal"|| Program.area == "SLIDING"
                        || Program.area == "FRONTIER" || Program.area == "Inyeccion" || Program.area == "L21C") {

                        Program.cambio = "";

                        txtCodigo.Enabled = true;
                        txtCodigo.Select();
                        txtCodigo.Focus();

                        if (Program.inspeccion == "SI" || Program.ensam_inspeccion == "SI") {
                            chart1.Series.Clear();
                            registrosDefectos.Clear();
                            label3.Text = "0";
                        }
                        // In single-label mode without QR and without automatic input, a label is
                        // printed as soon as the box is confirmed.
                        if (Program.unoporunosinqr == "SI" && Program.labelsingle == "SI" && !HasAutomaticInputConfigured()) {
                            Imprimir();
                        }

                        if (updateTimer == null) {
                        } else {
                            // Stopping and then starting the timer restarts its full interval.
                            updateTimer.Stop();
                            updateTimer.Start();
                        }

                        // tcp and tcpM are exclusive: exactly one of them set to "SI" picks plcr
                        // or plcrs7, and both set picks neither.
                        if (Program.tcp == "SI" && Program.tcpM != "SI") {
                            plcr();
                        } else if (Program.tcpM == "SI" && Program.tcp != "SI") {
                            plcrs7();
                        }
                        if (Program.plc_tcps7net == "SI") {
                            IniciarPLC_S7200Smart();
                        }
                        // Each Modbus path is skipped when the flag checked against it is "SI".
                        if (Program.plc_tcpModbuschida == "SI" && Program.tcp != "SI") {
                            plcDif();
                        }
                        if (Program.plc_modbusdouble == "SI" && Program.plc_tcpModbuschida != "SI") {
                            PLCMODBUSDOUBLE();
                        }
                        ReiniciarCaja(1);
                        actu_click();

                    } else {
                       
                        // The unload branch clears model, lot, WO, size, SNP and QR state, stops
                        // the timers and the serial port, and re-enables model selection.
                        ZenlanixFillBar.Clear(panelProgreso, true);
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
                        LimpiarSeleccion();

                        if (updateTimer == null) {

                        } else {
                            updateTimer.Stop();

                        }
                        if (formZona != null) {
                            formZona.Close(); // Cerramos el Form de la imagen(si aplica)
                            formZona = null;
                        }
                        Program.ancho = 0;
                        picModelo.Image = null;
                        refreshbtn.Enabled = false;
                        timerCodigo.Stop();
                        timerFoto.Stop();
                        txtCodigo.Enabled = true; // Restablecemos el valor a true
                        btnIniciar.Enabled = true;
                        DetenerTemporizador(); // Detener el temporizador si existe

                        if (puerto != null && puerto.IsOpen) {
                            puerto.Close();
                            Console.WriteLine("Puerto cerrado correctamente.");
                        }
                        if (Program.inspeccion == "SI" || Program.ensam_inspeccion == "SI") {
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
                        txtModelo.Enabled = true;
                        txtModelo.Text = "";
                        dtWorkOrder?.Clear();
                        dtMaterials?.Clear();
                        wo.Enabled = false;
                        


                        Console.WriteLine(con);
                        comboBoxModelos.Enabled = true;
                        // The selected item may be a ModeloComboItem or anything else, and the
                        // latter falls back to its ToString text.
                        if (comboBoxModelos.SelectedIndex != -1) {
                            var selectedModelo = comboBoxModelos.SelectedItem as ConsultaModelo.ModeloComboItem;
                            txtCodigo.Text = selectedModelo != null ? selectedModelo.Modelo : comboBoxModelos.SelectedItem.ToString();

                        }

                        if (Program.labelsingle == "SI" || Program.modo == "FINES" || Program.sap == 1) {

                            panelQR.Visible = true;
                            panelQR.BringToFront();
                        }

                        PanelEnsJPH.Controls.Clear();
                        _jphPanel = null;

                        // Program.modelo is cleared only after the panels are torn down, just
                        // before the single-input state is marked unloaded.
                        Program.modelo = "";
                        MarkModelUnloadedForSingleInput();
                        FocusSingleInput();
                        CleanupPanelAlert();
                        ReiniciarCaja(0);
                        _btnFooterMenu?.BringToFront();
                    }
                    // Runs for both branches: counters, history and temporary records are reset.
                    // The empty con and registrosTemporales are what
                    // TryRunScheduledUpdateAfterSafeBox requires.
                    MostrarMensajeTemporal("Ya se llenó la caja", 2);
                    Program.box = 0;
                    txtCodigoWO.Visible = false;
                    txtCodigoWO.Enabled = false;
                    lblContador.Text = "Contador: " + con.ToString();
                    txtCodigoWO.Text = "";
                    ensamble_ins.Enabled = true;
                    comboBox1.Enabled = true;
                    listHistorial.Items.Clear();
                    label9.Visible = false;
                    hora = "";
                    id = "";
                    fecha = "";
                    con = 0;
                    lblContador.Text = "Contador: " + con.ToString();
                    // Shows 0 after an unload, because Program.snp was reset there, and the
                    // unchanged value in the continue branch.
                    labelSNP.Text = "SNP: " + Program.snp.ToString();
                    listHistorial.Items.Clear();
                    ban = true;
                    registrosTemporales.Clear();
                    txtCodigo.Text = "";
                    
                    labelWO.Visible = false;
                    label19.Visible = false;
                    txtWO.Visible = false;
                    
                    Program.ngtotal = 0;
                    Program.oktotal = 0;
                    def = 0;

                    chart1.Series.Clear();

                    // && binds before ||, so this reads as (sap 1 and HIGH and labelsingle) or
                    // modo "SLIDING".
                    if (Program.sap == 1 && Program.modo == "HIGH" && Program.labelsingle == "SI" || Program.modo == "SLIDING") {
                        label2.Visible = true;
                    } else {
                    }
                    if (Program.inspeccion == "SI" || Program.ensam_inspeccion == "SI") { defectoManager.LimpiarChart(chart1); }

                    label10.Text = "|Total NG: ";

                    lblContador.Text = "Contador: " + con.ToString();
                } else {
                    // On a mismatch only the text is cleared; the box and its counters stay as
                    // they were.
                    MostrarMensajeTemporal("CODIGO DE PARTE INCORRECTO para esa workOrden", 2);
                    txtCodigoWO.Text = "";
                }
            }
        }
        private void CompletarValidacionFinalWorkOrder(string valorValidado)
        {
            RegistrarLogQrCajaEscaneadoAsync(valorValidado);

            txtCodigoWO.Visible = false;
            txtCodigoWO.Enabled = false;

            // Prefers the loaded model so the match in TxtCodigoWO_KeyPress succeeds. Otherwise it
            // uses the validated value, or an empty string when that is null.
            txtCodigoWO.Text = !string.IsNullOrWhiteSpace(Program.modelo)
                ? Program.modelo
                : valorValidado ?? string.Empty;

            // Sends the text through the same Enter path a scanned code would take.
            TxtCodigoWO_KeyPress(txtCodigoWO, new KeyPressEventArgs((char)Keys.Return));
            // Queued with BeginInvoke so the update attempt runs after the box reset has finished.
            BeginInvoke(new Action(TryRunScheduledUpdateAfterSafeBox));
        }

        private void CompletarValidacionCajaSinBackflush(Input inputForm)
        {
            // Continues only for a form whose no-backflush QR passed validation.
            if (inputForm == null || !inputForm.SinBackflushQrValidado)
                return;

            valorWOGlobal = inputForm.SinBackflushWorkOrder;
            // The part number goes through the normal match, so if it equals neither the model nor
            // the client code, the incorrect-code message is shown instead.
            txtCodigoWO.Text = inputForm.SinBackflushNumberPart;
            txtCodigoWO.Visible = true;
            txtCodigoWO.Enabled = true;
            TxtCodigoWO_KeyPress(txtCodigoWO, new KeyPressEventArgs((char)Keys.Return));
        }

        private void CleanupPanelAlert()
        {
            // A failure while stopping the blink timer is swallowed, so the rest of the cleanup
            // always runs.
            try
            {
                if (_dprBlinkTimer != null)
                {
                    _dprBlinkTimer.Stop();
                  
                }
            }
            catch
            {
            }

            _blinkState = false;

            if (PanelAlert != null)
            {
                PanelAlert.Visible = false;
            }

            CleanupLowMaterialAlert();
        }

        private void InitializeUpdateNotice()
        {
            _updateButton = new System.Windows.Forms.ToolStripButton
            {
                Text = "Actualización", DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text,
                ForeColor = Color.Gold, Visible = false
            };
            _updateButton.Click += async (s,e)=> await ScheduleUpdateAsync();
            tlstrpFooter.Items.Add(new System.Windows.Forms.ToolStripSeparator { AutoSize=false, Size=new Size(12,85) });
            tlstrpFooter.Items.Add(_updateButton);
            // 600000 ms is ten minutes between checks.
            _updateTimer = new System.Windows.Forms.Timer { Interval = 600000 };
            _updateTimer.Tick += async (s,e)=> await CheckOperatorUpdateAsync();
            // Checks once as soon as the form is shown, then starts the periodic timer if the form
            // still exists.
            Shown += async (s,e) => { await CheckOperatorUpdateAsync(); if(!IsDisposed) _updateTimer.Start(); };
            FormClosed += (s,e)=> _updateTimer.Stop();
        }

        private async Task CheckOperatorUpdateAsync()
        {
            // _checkingUpdate stops a tick from starting a second check while one is still
            // pending. finally clears it even if the check throws.
            if (_checkingUpdate || IsDisposed) return;
            _checkingUpdate = true;
            try
            {
                if (await ClickOnceUpdateService.CheckForUpdateAsync())
                {
                    // The button is only ever revealed here; a later negative result does not hide
                    // it.
                    _updateButton.Visible = true;
                    _updateButton.Text = "Actualización v" + ClickOnceUpdateService.AvailableVersion;
                    _updateButton.ToolTipText = "Disponible; no interrumpe producción.";
                }
            }
            finally { _checkingUpdate = false; }
        }

        private async Task ScheduleUpdateAsync()
        {
            if (!ClickOnceUpdateService.HasUpdate) return;
            // In multipart mode the operator is only told, and nothing is scheduled.
            if (Program.NormalizePartesSimultaneas(Program.PartesSimultaneas) > 1)
            {
                ZenlanixDialog.ShowInformation(this, "Actualización disponible", "En multiparte solo se avisa. Termina la producción y actualiza al cerrar sesión.");
                return;
            }
            if (!ZenlanixDialog.Confirm(this, "Actualizar al cierre", "La actualización se instalará después de cerrar correctamente la caja actual. La producción no se interrumpirá.", "Programar"))
                return;
            // Scheduling only sets a flag; the install waits for
            // TryRunScheduledUpdateAfterSafeBox.
            _updateScheduled = true;
            _updateButton.Text = "Actualización programada";
            _updateButton.Enabled = false;
            MostrarMensajeTemporal("Actualización programada para el cierre de caja.", 4);
            await Task.CompletedTask;
        }

        private async void TryRunScheduledUpdateAfterSafeBox()
        {
            // Applies only when an update is scheduled, the form is alive, multipart mode is off,
            // con is 0 and there are no temporary records. Otherwise the schedule stays pending
            // for the next box.
            if (!_updateScheduled || IsDisposed || IsMultiPartMode || con != 0 || (registrosTemporales != null && registrosTemporales.Count != 0)) return;
            // Cleared before the apply starts, so a second call cannot start a second install.
            _updateScheduled = false;
            _updateButton.Visible = false;
            if (await ClickOnceUpdateService.ApplyWithProgressAsync(this))
            {
                // On success the app restarts and then the process exits.
                Application.Restart();
                Environment.Exit(0);
            }
            // On failure the button reappears for a retry, and pressing it goes through
            // ScheduleUpdateAsync again because the flag is already cleared.
            _updateButton.Visible = true;
            _updateButton.Text = "Reintentar actualización";
            _updateButton.Enabled = true;
            MostrarMensajeTemporal("No se pudo descargar la actualización; producción disponible.", 5);
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
