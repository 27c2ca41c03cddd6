/*
 * Shows a work-order diagnostic, drives a blinking low-material alert, resets the operator session
 * and saves scan records. In the diagnostic, a loading form is built, candidate work orders are
 * looked up by part number and by client part number, the results are merged and sorted, and they
 * open in a WOPForm modal. The low-material alert is a hidden panel under txtCodigo; it is filled
 * and started by ShowLowMaterialAlert, stopped and reset by CleanupLowMaterialAlert, and a click
 * on it opens wo_Click. The two reset routines clear the shared Program statics, timers, serial
 * port, charts and UI, behind a supervisor prompt while a run is active. Scan records are inserted
 * into Reporte in one MySQL transaction, and their new ids are added to idsInsertados only after
 * commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.IO.Ports;
using MySql.Data.MySqlClient;
using System.Threading.Tasks;
using ZXing;
using ZXing.Aztec;
using ZXing.Aztec.Internal;
using ZXing.OneD;
using Timer = System.Windows.Forms.Timer;
using static BelreVex.MenuOperador;
using Modelo = BelreVex.Classes_Modelo_labels.Modelo;
using BelreVex.Classes_Modelo_labels;
using BelreVex.Consulta_Altas;
using BelreVex.Consulta_Altas.SAP;
using BelreVex.Operador;
using BelreVex.UI;

namespace BelreVex
{
    public partial class MenuOperador : Classes_Modelo_labels.BaseScaledForm
    {
        /// <summary>
        /// Flow: marshal to the UI thread, optionally stop on a station block message, show the
        /// loading form, query and merge candidates, show a notice for 8 s, fall back to an
        /// empty-term query, sort, then open the modal. async void means callers cannot await it,
        /// and exceptions that escape the try surface on the UI context.
        /// </summary>
        private async void MostrarDiagnosticoWos(string numeroParte, string numeroParteCliente)
        {
            // When called from a worker thread, the same call is posted to the UI thread and this
            // invocation returns at once without waiting for it.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => MostrarDiagnosticoWos(numeroParte, numeroParteCliente)));
                return;
            }

            if (Program.ModoNewBackflushActivo())
            {
                // The station check runs on a pool thread so the UI keeps painting. A non-blank
                // message ends the flow before any loading form is created.
                string bloqueoEstacion = await Task.Run(() => WorkS.ObtenerMensajeEstacionNoOlsNewBackflush(numeroParte, numeroParteCliente));
                if (!string.IsNullOrWhiteSpace(bloqueoEstacion))
                {
                    MostrarMensajeTemporal(bloqueoEstacion, 8);
                    return;
                }
            }

            // Task.Yield lets the message loop paint the freshly shown loading form before the
            // first query is started.
            Form carga = CrearCargaDiagnosticoWo();
            carga.Show(this);
            await Task.Yield();

            try
            {
                // The mode is re-checked on every call of the delegate, not once. The same
                // delegate is handed to WOPForm, so searches made inside the modal use the same
                // source, the olsdos flag and the fixed argument 20.
                Func<string, DataTable> buscarDiagnostico = termino => Program.ModoNewBackflushActivo()
                    ? WorkS.BuscarWOsNewBackflushParaDiagnostico(termino, Program.olsdos == 1, 20)
                    : WorkS.BuscarWOsParaDiagnostico(termino, Program.olsdos == 1, 20);

                // The part-number query always runs first; its rows are the base that client-part
                // rows are merged into.
                DataTable resultados = await Task.Run(() => buscarDiagnostico(numeroParte));
                // The second query runs only when a client part is given and differs from the part
                // number ignoring case, so the same search is never run twice.
                if (!string.IsNullOrWhiteSpace(numeroParteCliente) &&
                    !string.Equals(numeroParteCliente, numeroParte, StringComparison.OrdinalIgnoreCase))
                {
                    DataTable porCliente = await Task.Run(() => buscarDiagnostico(numeroParteCliente));
                    foreach (DataRow fila in porCliente.Rows)
                    {
                        string wo = fila["Work Order"].ToString();
                        // Duplicates are matched on Work Order ignoring case. For example, if the
                        // part search returns "A1" and the client search returns "a1", only the
                        // first row is kept. The check scans all current rows for each incoming
                        // row.
                        bool yaExiste = resultados.AsEnumerable().Any(x => string.Equals(x["Work Order"].ToString(), wo, StringComparison.OrdinalIgnoreCase));
                        if (!yaExiste) resultados.ImportRow(fila);
                    }
                }
                // The label is found by the name set in CrearCargaDiagnosticoWo. If that name
                // changes, the lookup returns null and the notice is skipped without error.
                Label mensajeCarga = carga.Controls.Find("lblMensajeCargaWo", true).FirstOrDefault() as Label;
                if (mensajeCarga != null)
                {
                    // Replacing the text removes the "CONSULTANDO" prefix, and that stops the
                    // animation timer from overwriting this notice on its next tick.
                    mensajeCarga.Text = "No hay Work Order disponible.\r\nMostrando las posibles WO y sus condiciones…";
                    mensajeCarga.ForeColor = Color.FromArgb(255, 190, 105);
                    mensajeCarga.Size = new Size(420, 48);
                    mensajeCarga.Location = new Point(20, 274);
                    carga.Refresh();
                }
                // The fixed 8000 ms pause keeps the notice readable before the modal opens. It
                // happens even when rows were found.
                await Task.Delay(8000);

                // With nothing found for either part number, the list is re-queried with an empty
                // term, so the modal still receives rows when the source returns any.
                if (resultados.Rows.Count == 0)
                {
                    resultados = await Task.Run(() => buscarDiagnostico(string.Empty));
                }

                // The guard is needed because CopyToDataTable throws on an empty sequence. Sort
                // keys in order: exact part match 0, client part 1, other 2; then "Disponible para
                // flujo" before any other state; then oldest CreateDate, with nulls last via
                // MaxValue. A non-available row for numeroParte still sorts before an available
                // row for numeroParteCliente, because the first key decides.
                if (resultados.Rows.Count > 0)
                    resultados = resultados
                        .AsEnumerable()
                        .OrderBy(fila => string.Equals(fila["Número Parte"].ToString(), numeroParte, StringComparison.OrdinalIgnoreCase) ? 0 :
                                         string.Equals(fila["Número Parte"].ToString(), numeroParteCliente, StringComparison.OrdinalIgnoreCase) ? 1 : 2)
                        .ThenBy(fila => string.Equals(fila["Estado filtro"].ToString(), "Disponible para flujo", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                        .ThenBy(fila => fila["CreateDate"] == DBNull.Value ? DateTime.MaxValue : Convert.ToDateTime(fila["CreateDate"]))
                        .CopyToDataTable();

                // The TopMost loading form is closed just before ShowDialog so it does not sit
                // over the modal. The using block disposes the modal once it is dismissed.
                using (WOPForm modal = new WOPForm(resultados, buscarDiagnostico, null, true))
                {
                    carga.Close();
                    modal.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                // The full exception is written to the console, while the operator only sees a
                // short temporary message.
                Console.WriteLine("Error al abrir diagnóstico de WO: " + ex);
                MostrarMensajeTemporal("❌ No se pudo abrir el diagnóstico de Work Orders.", 5);
            }
            finally
            {
                if (!carga.IsDisposed) carga.Close();
            }
        }

        /// <summary>
        /// Builds the loading form without showing it; the caller owns Show and Close. It holds a
        /// rounded 460x330 borderless TopMost window with title, logo, spinner and a named message
        /// label, plus an animation timer that runs until the form closes.
        /// </summary>
        private Form CrearCargaDiagnosticoWo()
        {
            Form carga = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                StartPosition = FormStartPosition.CenterScreen,
                Size = new Size(460, 330),
                BackColor = Color.FromArgb(20, 20, 28),
                ShowInTaskbar = false,
                ControlBox = false,
                TopMost = true,
                Tag = "FS_NO_THEME"
            };
            // Four 20 px arcs at the corners, joined by CloseFigure, clip the window to rounded
            // corners. The region uses the current size, so resizing the form later would not
            // reshape it.
            using (System.Drawing.Drawing2D.GraphicsPath ruta = new System.Drawing.Drawing2D.GraphicsPath())
            {
                int radio = 20;
                ruta.AddArc(0, 0, radio, radio, 180, 90);
                ruta.AddArc(carga.Width - radio, 0, radio, radio, 270, 90);
                ruta.AddArc(carga.Width - radio, carga.Height - radio, radio, radio, 0, 90);
                ruta.AddArc(0, carga.Height - radio, radio, radio, 90, 90);
                ruta.CloseFigure();
                carga.Region = new Region(ruta);
            }

            Label titulo = new Label
            {
                Text = "Consultando Work Orders",
                AutoSize = false,
                Size = new Size(420, 28),
                Location = new Point(20, 15),
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI Semibold", 13F),
                TextAlign = ContentAlignment.MiddleCenter,
                Tag = "FS_NO_THEME"
            };

            PictureBox logo = new PictureBox
            {
                Size = new Size(160, 120),
                Location = new Point(150, 47),
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = Properties.Resources.lo,
                BackColor = Color.Transparent,
                Tag = "FS_NO_THEME"
            };

            // Each tick advances the spinner's Angulo and repaints it.
            DiagnosticoWoSpinner rueda = new DiagnosticoWoSpinner
            {
                Size = new Size(100, 100),
                Location = new Point(180, 169),
                BackColor = Color.Transparent,
                Tag = "FS_NO_THEME"
            };

            // Other code finds this control by its Name, so renaming it breaks that lookup.
            Label mensaje = new Label
            {
                Name = "lblMensajeCargaWo",
                Text = "CONSULTANDO DISPONIBILIDAD\r\nValidando información en SAP…",
                AutoSize = false,
                Size = new Size(420, 48),
                Location = new Point(20, 274),
                ForeColor = Color.FromArgb(82, 222, 231),
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI Semibold", 10.5F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                Tag = "FS_NO_THEME"
            };

            // A 16 ms interval gives about 60 ticks per second. At 5 degrees per tick, the spinner
            // turns once every 72 ticks, about 1.15 s.
            Timer animacion = new Timer { Interval = 16 };
            int cuadroAnimacion = 0;
            animacion.Tick += (s, e) =>
            {
                // Once the spinner is disposed the timer stops itself instead of touching a dead
                // control.
                if (rueda.IsDisposed)
                {
                    animacion.Stop();
                    return;
                }
                // The modulo keeps Angulo within 0 to 359.
                rueda.Angulo = (rueda.Angulo + 5) % 360;
                rueda.Invalidate();

                cuadroAnimacion++;
                // The message animates only while its text starts with "CONSULTANDO". Any other
                // text stops the animation.
                if (!mensaje.IsDisposed && mensaje.Text.StartsWith("CONSULTANDO", StringComparison.Ordinal))
                {
                    // The dot count cycles 0 to 3, changing every 24 ticks (about 0.4 s). At tick
                    // 50, 50/24 = 2, so two dots show. The sine term (sin+1)/2 lies in 0..1, so
                    // brillo pulses between 185 and 220, and blue is brillo+12 capped at 240.
                    int puntos = (cuadroAnimacion / 24) % 4;
                    int brillo = 185 + (int)(35 * (Math.Sin(cuadroAnimacion * 0.08) + 1) / 2);
                    mensaje.Text = "CONSULTANDO DISPONIBILIDAD" + new string('.', puntos) + "\r\nValidando información en SAP…";
                    mensaje.ForeColor = Color.FromArgb(72, brillo, Math.Min(240, brillo + 12));
                }
            };
            // The timer is stopped and disposed on close, because it is not a child control and
            // the form's disposal would not release it.
            carga.FormClosed += (s, e) =>
            {
                animacion.Stop();
                animacion.Dispose();
            };

            carga.Controls.Add(titulo);
            carga.Controls.Add(logo);
            carga.Controls.Add(rueda);
            carga.Controls.Add(mensaje);
            animacion.Start();
            return carga;
        }
        /// <summary>
        /// Builds the low-material alert once: a hidden red panel just below txtCodigo with a title
        /// and a body, a shared click handler and a blink timer that is created but not started.
        /// </summary>
        private void InitLowMaterialAlert()
        {
            _lowMaterialAlertPanel = new Panel
            {
                Name = "lowMaterialAlertPanel",
                Size = new Size(txtCodigo.Width, 128),
                Location = new Point(txtCodigo.Left, txtCodigo.Bottom + 6),
                BackColor = Color.FromArgb(168, 37, 37),
                BorderStyle = BorderStyle.FixedSingle,
                Visible = false,
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };

            _lowMaterialAlertTitle = new Label
            {
                Dock = DockStyle.Top,
                Height = 36,
                Text = "MATERIAL BAJO",
                TextAlign = ContentAlignment.MiddleCenter,
              
                Font = new Font("Segoe UI", 14F, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(120, 20, 20)
            };

            _lowMaterialAlertBody = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.TopLeft,
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Padding = new Padding(QrScrollBarWidth, 10, QrScrollBarWidth, 10),
                AutoEllipsis = true
            };

            // The body is added before the title. The control added last is docked first, so the
            // title takes the top 36 px and the Fill body takes what remains below it.
            _lowMaterialAlertPanel.Controls.Add(_lowMaterialAlertBody);
            _lowMaterialAlertPanel.Controls.Add(_lowMaterialAlertTitle);

            _lowMaterialAlertPanel.Cursor = Cursors.Hand;
            _lowMaterialAlertTitle.Cursor = Cursors.Hand;
            _lowMaterialAlertBody.Cursor = Cursors.Hand;
            // All three controls get the handler, because clicks on a child label do not reach the
            // panel.
            _lowMaterialAlertPanel.Click += LowMaterialAlert_Click;
            _lowMaterialAlertTitle.Click += LowMaterialAlert_Click;
            _lowMaterialAlertBody.Click += LowMaterialAlert_Click;

            Controls.Add(_lowMaterialAlertPanel);
            _lowMaterialAlertPanel.BringToFront();

            // Every 420 ms the panel and title toggle between red and orange tones.
            // ShowLowMaterialAlert starts the timer and CleanupLowMaterialAlert stops it.
            _lowMaterialAlertBlinkTimer = new Timer { Interval = 420 };
            _lowMaterialAlertBlinkTimer.Tick += delegate {
                _lowMaterialAlertBlinkState = !_lowMaterialAlertBlinkState;
                if (_lowMaterialAlertPanel != null)
                {
                    _lowMaterialAlertPanel.BackColor = _lowMaterialAlertBlinkState
                        ? Color.FromArgb(168, 37, 37)
                        : Color.FromArgb(214, 104, 35);
                }

                if (_lowMaterialAlertTitle != null)
                {
                    _lowMaterialAlertTitle.BackColor = _lowMaterialAlertBlinkState
                        ? Color.FromArgb(120, 20, 20)
                        : Color.FromArgb(143, 61, 13);
                }
            };

            // The alert is hidden whenever the work-order input is shown, because the two must not
            // be on screen together.
            txtCodigoWO.VisibleChanged += delegate { if (txtCodigoWO.Visible) CleanupLowMaterialAlert(); };
        }

        /// <summary>
        /// Shows at most three alert lines plus a hint, or hides the alert when the list is null or
        /// empty or the work-order input is visible. With 5 alerts it shows 3 lines, then "... y 2
        /// componente(s) mas", then the hint line.
        /// </summary>
        private void ShowLowMaterialAlert(IReadOnlyList<string> alertas)
        {
            // Checked before InvokeRequired so nothing is posted to a form that is already torn
            // down.
            if (IsDisposed || Disposing) return;
            if (InvokeRequired)
            {
                // The list is copied before marshaling, so later changes by the caller do not
                // affect what is shown.
                List<string> snapshot = alertas == null ? null : alertas.ToList();
                BeginInvoke(new MethodInvoker(() => ShowLowMaterialAlert(snapshot)));
                return;
            }

            if (alertas == null || alertas.Count == 0)
            {
                CleanupLowMaterialAlert();
                return;
            }

            if (txtCodigoWO.Visible)
            {
                CleanupLowMaterialAlert();
                return;
            }

            List<string> visibles = alertas.Take(3).ToList();
            string detalle = string.Join(Environment.NewLine, visibles);
            if (alertas.Count > visibles.Count)
                detalle += string.Format("{0}... y {1} componente(s) mas", Environment.NewLine, alertas.Count - visibles.Count);
            detalle += Environment.NewLine + "Presione para ver detalle de materiales";

            _lowMaterialAlertBody.Text = detalle;
            // Position and width are read again from txtCodigo on every show, so layout changes
            // made after init are followed. Height 132 replaces the 128 set at init.
            _lowMaterialAlertPanel.Location = new Point(txtCodigo.Left, txtCodigo.Bottom + 6);
            _lowMaterialAlertPanel.Width = txtCodigo.Width;
            _lowMaterialAlertPanel.Height = 132;
            _lowMaterialAlertPanel.Visible = true;
            _lowMaterialAlertPanel.BringToFront();
            // Starting the timer only when it is stopped keeps the blink phase steady across
            // repeated calls.
            if (_lowMaterialAlertBlinkTimer != null && !_lowMaterialAlertBlinkTimer.Enabled) _lowMaterialAlertBlinkTimer.Start();
        }

        /// <summary>
        /// Opens the work-order flow. The finally block puts focus back on the unified input even
        /// when wo_Click throws; the exception still propagates.
        /// </summary>
        private void LowMaterialAlert_Click(object sender, EventArgs e)
        {
            try
            {
                wo_Click(sender, e);
            }
            finally
            {
                FocusSingleInput();
            }
        }

        /// <summary>
        /// Hides the alert and restores its resting state, so the next show starts red and blinks
        /// from a known phase. It can be called from any thread and more than once.
        /// </summary>
        private void CleanupLowMaterialAlert()
        {
            if (IsDisposed || Disposing) return;
            if (InvokeRequired) { BeginInvoke(new MethodInvoker(CleanupLowMaterialAlert)); return; }

            // A failure to stop the timer is swallowed so the rest of the reset still runs.
            try { if (_lowMaterialAlertBlinkTimer != null) _lowMaterialAlertBlinkTimer.Stop(); } catch { }
            _lowMaterialAlertBlinkState = false;
            if (_lowMaterialAlertBody != null) _lowMaterialAlertBody.Text = string.Empty;
            if (_lowMaterialAlertTitle != null)
                _lowMaterialAlertTitle.BackColor = Color.FromArgb(120, 20, 20);
            if (_lowMaterialAlertPanel != null)
            {
                _lowMaterialAlertPanel.BackColor = Color.FromArgb(168, 37, 37);
                _lowMaterialAlertPanel.Visible = false;
            }
        }
        /// <summary>
        /// In multi-part mode the reset is delegated. Otherwise it acts only while a model is
        /// loaded, and only after a supervisor authorizes it through ModeloCambio, which reports
        /// back through Program.cambio.
        /// </summary>
        private void btnIngeniero_Click(object sender, EventArgs e)
        {
            if (IsMultiPartMode)
            {
                ResetMultiPartFromEngineer();
            }
            else
            {
                if (txtModelo.Text != "")
                {
                    // The timers stop before the blocking dialog so they do not fire while it
                    // waits. If authorization is refused they stay stopped.
                    timerCodigo.Stop();
                    timerFoto.Stop();
                    ModeloCambio modeloCambio = new ModeloCambio("No de Nomina de Supervisor para reiniciar", 0);
                    modeloCambio.ShowDialog();
                    if (Program.cambio == "SI")
                    {
                        ResetFinaIntegrationState();
                        hora = "";
                        id = "";
                        fecha = "";
                        con = 0;
                        if (formZona != null) { formZona.Close(); formZona = null; }
                        ReiniciarConsecutivo();
                        Program.box = 0;
                        DetenerPlcr();
                        snp_ele.Enabled = true;
                        LimpiarSeleccion();
                        Program.clientem = "";
                        lblContador.Text = "Contador: " + con.ToString();

                        picModelo.Image = null;
                        Program.imagenModelo = null;
                        label19.Visible = false; estaEncendida = false;
                        CleanupPanelAlert();
                        _bloqueadoPorROI = true;
                        Program.modelo = "";
                        Program.snp = 0;
                        Program.lote = "";
                        Program.WO = "";
                        LimpiarQR();
                        Program.cambio = "";
                        Program.area = Program.descripcion = "";
                        Program.ngtotal = Program.oktotal = 0;
                        Program.modeloNamepin = "";
                        Program.linea = "";
                        Program.modelopin = "";
                        // ban is set before FinalizarSesion runs.
                        ban = true; FinalizarSesion();
                        datosEtiqueta?.Clear();
                        Program.alto = Program.ancho = 0;
                        PanelEnsJPH.Visible = false;
                        PanelEnsJPH.Controls.Clear();
                        _jphPanel = null;
                        labelAlert.Text = "";
                        label9.Visible = false;
                        labelSNP.Text = "SNP: " + Program.snp.ToString();
                        timerCodigo.Stop();
                        timerFoto.Stop();
                        listHistorial.Items.Clear();
                        FocusSingleInput(); // 👈 pone el foco unificado
                        registrosTemporales.Clear();
                        txtCodigo.Text = "";
                        txtCodigo.Enabled = true;
                        btnIniciar.Enabled = true;
                        txtModelo.Enabled = true;
                        ZenlanixFillBar.Clear(panelProgreso, true);
                        txtModelo.Text = "";
                        labelWO.Visible = false;
                        FocusSingleInput(); // 👈 pone el foco unificado

                        // The screen returns to the QR entry panel and the work-order inputs are
                        // hidden.
                        panelQR.Visible = true; panelQR.BringToFront();
                        txtCodigoWO.Visible = false;
                        txtWO.Visible = false;
                        txtCodigo.Select();

                        if (Program.inspeccion == "SI" || Program.ensam_inspeccion == "SI")
                        {
                            defectoManager.LimpiarChart(chart1);
                        }
                        refreshbtn.Enabled = false;
                        comboBoxModelos.Enabled = true;
                        DetenerTemporizador();
                        // The serial port is closed only if it was open, so a reset without an
                        // active port does not throw.
                        if (puerto != null && puerto.IsOpen)
                        {
                            puerto.Close();
                            Console.WriteLine("Puerto cerrado correctamente.");
                        }

                        if (updateTimer != null) { updateTimer.Stop(); }
                        // Inspection modes also reset the defect counters, chart, records and
                        // manual printing.
                        if (Program.inspeccion == "SI" || Program.ensam_inspeccion == "SI")
                        { ensamble_ins.Enabled = true; comboBox1.Enabled = true; chart1.Visible = false; panelDefectos.Visible = false; label3.Text = "0"; label16.Text = "0"; label18.Text = "0"; chart1.Series.Clear(); registrosDefectos.Clear(); imp.Enabled = false; UpdateImpresionManualAvailability(); }

                        def = 0;
                        Console.WriteLine(con);
                        dtWorkOrder?.Clear();
                        dtMaterials?.Clear();
                        DetenerActualizador();
                        ReiniciarCaja(0);
                        InvalidarCaja();
                        // The general profile defaults are restored last, after all session state
                        // is cleared.
                        MultiRunProfileStore.RestoreGeneralDefaults();
                        FocusSingleInput(); // 👈 pone el foco unificado

                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the session was cleared and false when a supervisor refuses.
        /// Multi-part mode returns TryCloseMultiPartRun's result. A run in progress (btnIniciar
        /// disabled) needs supervisor approval; with no run started the reset goes ahead without a
        /// prompt.
        /// </summary>
        private bool ResetearPrograma()
        {
            if (IsMultiPartMode)
                return TryCloseMultiPartRun();

            if (!btnIniciar.Enabled)
            {
                timerCodigo.Stop();
                timerFoto.Stop();
                ModeloCambio ModeloCambio = new ModeloCambio("No de Nomina de supervisor para cerrar", 0);
                ModeloCambio.ShowDialog();
                // Program.cambio is cleared at once so the approval cannot be reused by a later
                // check.
                if (Program.cambio == "SI")
                {
                    ResetFinaIntegrationState();
                    Program.cambio = "";
                    Program.descripcion = "";
                    if (formZona != null)
                    {
                        formZona.Close();
                        formZona = null;
                    }
                    con = 0;
                    dtWorkOrder?.Clear();
                    dtMaterials?.Clear();
                    FinalizarSesion();
                    hora = "";
                    estaEncendida = true;
                    label19.Visible = false;
                    refreshbtn.Enabled = false;
                    Program.box = 0;
                    DetenerPlcr();
                    Program.ngtotal = 0;
                    Program.oktotal = 0;
                    DetenerActualizador();
                    ReiniciarConsecutivo();
                    if (updateTimer != null) { updateTimer.Stop(); }
                    _bloqueadoPorROI = true;
                    Program.modeloNamepin = "";
                    Program.linea = "";
                    Program.modelopin = "";
                    defectoManager?.LimpiarChart(chart1);
                    LimpiarQR();
                    ZenlanixFillBar.Clear(panelProgreso, true);
                    Program.lote = "";
                    Program.WO = "";
                    comboBoxModelos.Enabled = false;
                    DetenerTemporizador();
                    if (puerto != null && puerto.IsOpen)
                    {
                        puerto.Close();
                        Console.WriteLine("Puerto cerrado correctamente.");
                    }
                    id = "";
                    fecha = "";
                    CleanupPanelAlert();
               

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
                        imp.Enabled = false; UpdateImpresionManualAvailability();
                    }

                    ban = true;

                    datosEtiqueta?.Clear();
                    // Chained assignment zeroes all four dimensions in one statement.
                    Program.alto = Program.ancho = Filas = Columnas = 0;
                    chart1.Series.Clear();
                    registrosDefectos.Clear();
                    def = 0;
                    Program.nombre = Program.modelo = Program.nomina = "";
                    Program.snp = 0;
                    Program.clientem = "";
                    MarkModelUnloadedForSingleInput();
                    Program.area = "";
                    picModelo.Image = null;
                    Program.imagenModelo = null;
                    timerCodigo.Stop();
                    // The wo button stays disabled until a new model is loaded.
                    wo.Enabled = false;
                    timerFoto.Stop();
                    ReiniciarCaja(0);
                    listHistorial.Items.Clear();
                    defectoManager?.LimpiarChart(chart1);
                    LimpiarQR();
                    btnIniciar.Enabled = true; PanelEnsJPH.Visible = false; PanelEnsJPH.Controls.Clear(); _jphPanel = null;
                    MultiRunProfileStore.RestoreGeneralDefaults();
                    return true;

                }
                else
                {
                    return false;
                }
            }
            // Path with no run started: the same state is cleared without a supervisor prompt, and
            // focus is restored at the end.
            if (btnIniciar.Enabled)
            {
                if (formZona != null)
                {
                    formZona.Close();
                    formZona = null;
                }
                estaEncendida = true;
                ZenlanixFillBar.Clear(panelProgreso, true);
                ReiniciarConsecutivo();
                Program.ngtotal = 0;
                Program.oktotal = 0;
                DetenerTemporizador();
                FinalizarSesion();
                Program.box = 0;
                DetenerActualizador();
                DetenerPlcr();
                label19.Visible = false;
                if (puerto != null && puerto.IsOpen)
                {
                    puerto.Close();
                    Console.WriteLine("Puerto cerrado correctamente.");
                }
                CleanupPanelAlert();
                Filas = Columnas = 0;
                Program.modeloNamepin = "";
                Program.linea = "";
                Program.modelopin = "";

                ReiniciarCaja(0);
                comboBoxModelos.Enabled = false;
                con = 0;
                hora = "";
                id = "";
                fecha = "";
                Program.lote = "";
                Program.WO = "";
                refreshbtn.Enabled = false;
                Program.nombre = "";
                Program.modelo = "";
                Program.nomina = "";
                Program.clientem = "";
                Program.snp = 0;
                Program.area = "";
                MarkModelUnloadedForSingleInput();
                ban = true;
                datosEtiqueta?.Clear();
                Program.alto = Program.ancho = 0;
                Program.descripcion = "";
                picModelo.Image = null;
                defectoManager?.LimpiarChart(chart1);
                if (updateTimer != null) { updateTimer.Stop(); }

                if (Program.inspeccion == "SI" || Program.ensam_inspeccion == "SI")
                {
                    chart1.Visible = false;
                    panelDefectos.Visible = false;
                    label3.Text = "0";
                    label16.Text = "0";
                    label18.Text = "0";
                    chart1.Series.Clear();
                    registrosDefectos.Clear();
                    label10.Visible = false; imp.Enabled = false; UpdateImpresionManualAvailability();
                }
                def = 0;
                wo.Enabled = false;
                Program.imagenModelo = null;
                timerCodigo.Stop();
                dtWorkOrder?.Clear();
                dtMaterials?.Clear();
                timerFoto.Stop();
                listHistorial.Items.Clear();
                btnIniciar.Enabled = true;
                MultiRunProfileStore.RestoreGeneralDefaults();
                FocusSingleInput(); // 👈 pone el foco unificado
                return true;
            }
            else
            {
                return false;
            }
        }

        private void txtModelo_TextChanged(object sender, EventArgs e)
        {

        }

        private void txtCodigoWO_TextChanged(object sender, EventArgs e)
        {

        }

        private void listHistorial_SelectedIndexChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Inserts every record into Reporte inside one MySQL transaction, so either all rows are
        /// written or none. It returns true after commit and false after logging any error. An
        /// empty list commits an empty transaction and returns true.
        /// </summary>
        private static async Task<bool> InsertarRegistrosEnSQLServerAsync(List<Registro> registros)
        {
            string query = @"
    INSERT INTO Reporte (CodigoQR, Fecha, Hora, WorkOrder, NoLugarEnCaja, Area,numestacion,numidpart)
   
    VALUES (@NumSerie, @Fecha, @Hora, @WorkOrder, @NoLugarEnCaja, @Area, @numestacion,@numidpart);";

            try
            {
                // A failure to get or open the connection skips the inner block and is handled by
                // the outer catch.
                using (MySqlConnection conexion = Conexion.ObtenerConexion())
                {
                    await conexion.OpenAsync();

                    using (MySqlTransaction transaccion = conexion.BeginTransaction())
                    {
                        try
                        {
                            var idsInsertadosTemp = new List<int>();
                            foreach (var registro in registros)
                            {
                                // A fresh command is built for each record, so parameters are
                                // never added twice.
                                using (MySqlCommand cmd = new MySqlCommand(query, conexion, transaccion))
                                {
                                    cmd.Parameters.AddWithValue("@NumSerie", registro.NumSerie);
                                    cmd.Parameters.AddWithValue("@Fecha", registro.Fecha);
                                    cmd.Parameters.AddWithValue("@Hora", registro.Hora);
                                    // A null WorkOrder or Parametro is stored as SQL NULL through
                                    // DBNull.
                                    cmd.Parameters.AddWithValue("@WorkOrder", (object)registro.WorkOrder ?? DBNull.Value);
                                    cmd.Parameters.AddWithValue("@NoLugarEnCaja", registro.NoLugarEnCaja);
                                    // Area and station come from the shared Program statics, not
                                    // from the record, so every row in a batch gets the same
                                    // values.
                                    cmd.Parameters.AddWithValue("@Area", Program.area);
                                    cmd.Parameters.AddWithValue("@numestacion", Program.estacion);
                                    cmd.Parameters.AddWithValue("@numidpart", (object)registro.Parametro ?? DBNull.Value);
                                    await cmd.ExecuteNonQueryAsync();
                                    // LastInsertedId is a long, narrowed to int here. Only
                                    // positive ids are kept.
                                    int idInsertado = (int)cmd.LastInsertedId;
                                    if (idInsertado > 0)
                                    {
                                        idsInsertadosTemp.Add(idInsertado);
                                    }
                                }
                            }

                            transaccion.Commit();  // ✅ Confirmar cambios
                            // Ids reach the shared idsInsertados list only after commit, so a
                            // rolled-back batch leaves no ids behind.
                            idsInsertados.AddRange(idsInsertadosTemp); // ✅ Guardar IDs después del commit

                            return true;
                        }
                        catch (Exception ex)
                        {
                            // Any failure during the loop, including a null list, rolls back the
                            // whole batch before the error is logged.
                            transaccion.Rollback();  // 🔄 Deshacer cambios si hay error
                            await EscribirLogErrorAsync(ex);
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                await EscribirLogErrorAsync(ex);
                return false;
            }
        }
    }
}
