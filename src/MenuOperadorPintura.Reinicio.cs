/*
 * Handles the end-of-run side of the painting operator screen: deciding whether a reset is
 * allowed, resetting or closing the session, recording each defect or OK part, deleting and
 * renumbering captured entries, and stamping checkpoint columns in MySQL. Next is the main path:
 * it saves one entry through ConsultaReportePintura.AltaTR_Detalle with up to three attempts, then
 * adds a Registro to registrosTemporales and a matching listHistorial line, increments con and
 * redraws the chart. registrosTemporales, listHistorial and con must stay in step;
 * btnEliminar_Click parses the Id back out of the list text, renumbers the entries and rebuilds
 * the list. ValidarReinicio reads the percentage text of label14, which is the label passed to the
 * charting call in Next, together with con. Operator messages go through ShowToast, an overlay
 * panel built on first use whose timer and panel are disposed in OnFormClosed.
 */
using OpenCvSharp.Extensions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using QRCoder;
using BelreVex.Classes_Modelo_labels;
using BelreVex.Operador;
using BelreVex.Ventanas_Disyuntivas;
using ZXing;
using OpenCvSharp.Extensions;
using BelreVex.UI.Controls;

namespace BelreVex
{
    public partial class MenuOperadorPintura : BaseScaledForm
    {
        /// <summary>
        /// Decides whether a reset may go ahead, using the percentage in label14 and the entry
        /// count passed as con. Both must be at least 50 to pass freely. For example, "62.50%" with
        /// con 80 returns true at once. "45.30%", or any percentage with con 30, needs the Alt key
        /// held and a password dialog that returns OK with the expected password. If Alt is not
        /// held, the operator sees a message and the method returns false.
        /// </summary>
        private bool ValidarReinicio(int con)
        {
            // Only the percent sign is removed. Text that still does not parse as a decimal, such
            // as an empty label, makes the method return false, so no reset is allowed.
            string porcentajeTexto = label14.Text.Replace("%", "");
            if (!decimal.TryParse(porcentajeTexto, out decimal porcentaje))
            {
                return false;
            }
            Console.WriteLine("LABEL PORCENTAJE " + porcentaje + " Y " + con);
            if (porcentaje < 50 || con < 50)
            {
                // Alt is read at the moment this method runs, so it must be held down while the
                // action that calls this method is triggered.
                if ((Control.ModifierKeys & Keys.Alt) == Keys.Alt)
                {
                    using (FrmPassword passwordForm = new FrmPassword())
                    {
                        // Cancelling or closing the dialog counts as a refusal and returns false.
                        // Only an OK with a matching password reaches the true at the end of this
                        // block.
                        if (passwordForm.ShowDialog() == DialogResult.OK)
                        {
                            string passwordIngresada = passwordForm.Password;

                            if (passwordIngresada != "iNGReset$")
                            {
                                MessageBox.Show("Contraseña incorrecta. No se eliminará el modelo.", "Error de autenticación", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                return false;
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }

                    return true;
                }
                else
                {
                    MostrarMensajeTemporal("No se Permite Reiniciar con poco registro y menor dpr al 50%");
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Does nothing while registrosTemporales is empty. When Program.carga is "SI" it clears
        /// the captured entries and the model, chart, counters and labels so a new model can be
        /// chosen, and nothing is saved first. Any other value of Program.carga zeroes the global
        /// OK/NG totals and calls GuardarRegistrosEnBaseDeDatos, and the screen is left as it is.
        /// </summary>
        private void btnAgregar_Click(object sender, EventArgs e)
        {
            if (registrosTemporales.Count != 0)
            {
                if (Program.carga == "SI")
                {
                    panelDefectos.Visible = false;
                    PanelJPH.Visible = false;

                    if (formZona != null)
                    {
                        formZona.Close();
                        formZona = null;
                    }
                    // The model combo is cleared and enabled while the paint combo is disabled, so
                    // the operator has to pick a model again before anything else.
                    comboBoxModelos.SelectedIndex = -1;
                    comboBoxpintura.SelectedIndex = -1;
                    comboBoxModelos.Enabled = true;
                    comboBoxpintura.Enabled = false;
                    btnsi.Visible = false;
                    comboBoxPintores.SelectedIndex = -1;
                    comboBoxPintores.Visible = false;
                    label15.Visible = false;
                    btnIniciar.Enabled = true;
                    chart1.Series.Clear();
                    LimpiarChart();
                    if (datePicker != null)
                    {
                        datePicker.ClearDate();
                    }
                    listHistorial.Items.Clear();
                    txtDefectos.Visible = false;
                    label2.Visible = false;
                    label5.Visible = false;
                    label6.Visible = false;
                    label7.Visible = false;
                    label8.Visible = false;
                    label9.Visible = false;
                    panelCaja.Visible = false;
                    Program.modelo = "";
                    Program.correostat = 0;
                    Program.modeloiny = "";
                    label10.Text = "|Total OK:           |Total NG:";
                    label11.Text = "0";
                    label12.Text = "0";
                    label14.Text = "0.00%";
                    btnsi.Visible = false;
                    // Clearing registrosTemporales and then setting con to 0 keeps the next Id
                    // that Next assigns at 1, matching the now-empty listHistorial.
                    registrosTemporales.Clear();

                    txtModelo.Text = "";
                    txtModelo.Enabled = true;
                    con = 0;
                    pictureBoxModelo.Image = null;
                    pictureBoxModelo.Visible = false;
                    lblContador.Text = "Contador: " + con.ToString();
                    btnEditar.Enabled = true;
                }
                else
                {
                    Program.ngtotal = 0;
                    Program.oktotal = 0;
                    GuardarRegistrosEnBaseDeDatos();
                }
            }
        }

        /// <summary>
        /// Handles two cases, checked in sequence. If btnIniciar is disabled, a session is running:
        /// the timers are paused and a supervisor's payroll number is requested through
        /// ModeloCambio, which reports its result in Program.cambio. If the answer is "SI", the
        /// session state is wiped, FinalizarSesion runs and the form closes. Otherwise the timers
        /// resume. If btnIniciar is enabled, the same cleanup and close happen without asking
        /// anyone. After a refused supervisor check, btnIniciar is still disabled, so the second
        /// block is skipped.
        /// </summary>
        private void ResetearPrograma()
        {
            try
            {
                if (!btnIniciar.Enabled)
                {
                    // The running state of each timer is saved before stopping them, so a refused
                    // check restarts only the timers that were running before.
                    bool codigoActivo = timerCodigo.Enabled;
                    bool fotoActivo = timerFoto.Enabled;
                    timerCodigo.Stop();
                    timerFoto.Stop();
                    ModeloCambio ventanaCambio = new ModeloCambio("Numero de Nomina de supervisor para cerrar", 0);
                    ventanaCambio.ShowDialog();

                    // Program.cambio is reset to an empty string in this branch, so a "SI" left
                    // over from this check cannot authorize a later action.
                    if (Program.cambio == "SI")
                    {
                        _preventiveEmailSent = false;

                        pictureBoxModelo.Image = null;
                        hora = "";
                        id = "";
                        fecha = "";

                        if (formZona != null)
                        {
                            formZona.Close();
                            formZona = null;
                        }

                        Program.nombre = "";
                        Program.modelo = "";
                        Program.nomina = "";
                        Program.snp = 0;
                        Program.cambio = "";
                        FinalizarSesion();
                        label11.Text = "0";
                        label12.Text = "0";
                        label14.Text = "0.00%";
                        timerCodigo.Stop();
                        timerFoto.Stop();
                        wo.Enabled = false;
                        if (datePicker != null)
                        {
                            datePicker.ClearDate();
                        }
                        comboBoxPintores.SelectedIndex = -1;
                        comboBoxPintores.Visible = false;
                        label15.Visible = false;
                        btnIniciar.Enabled = true;
                        System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcesses();
                        foreach (System.Diagnostics.Process process in processes)
                        {
                            process.Close();
                        }
                        // The return keeps execution out of the second block. btnIniciar was just
                        // set to true, so that block would otherwise run the cleanup and Close a
                        // second time.
                        Close();
                        return;
                    }
                    else
                    {
                        if (codigoActivo) timerCodigo.Start();
                        if (fotoActivo) timerFoto.Start();
                    }
                }

                if (btnIniciar.Enabled)
                {
                    _preventiveEmailSent = false;

                    hora = "";
                    id = "";
                    fecha = "";
                    Program.nombre = "";
                    Program.modelo = "";
                    Program.nomina = "";
                    comboBoxPintores.SelectedIndex = -1;
                    comboBoxPintores.Visible = false;
                    FinalizarSesion();
                    label15.Visible = false;
                    wo.Enabled = false;
                    if (formZona != null)
                    {
                        formZona.Close();
                        formZona = null;
                    }
                    if (datePicker != null)
                    {
                        datePicker.ClearDate();
                    }
                    Program.snp = 0;
                    label11.Text = "0";
                    label12.Text = "0";
                    label14.Text = "0.00%";
                    timerCodigo.Stop();
                    timerFoto.Stop();
                    pictureBoxModelo.Visible = false;
                    pictureBoxModelo.Image = null;
                    btnIniciar.Enabled = true;
                    System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcesses();
                    foreach (System.Diagnostics.Process process in processes)
                    {
                        process.Close();
                    }
                    Close();
                }
            }
            catch (SqlException sqlEx)
            {
                MessageBox.Show("Hubo un problema al conectar con la base de datos para la nomina. Por favor, verifique que el servidor esté disponible y las credenciales sean correctas.\n\nDetalles técnicos: " + sqlEx.Message, "Error de Conexión", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ocurrió un error inesperado:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Marks the first scan of a part by setting UPDATECARGA to the current local time, keyed
        /// on part number, work order, lot and serial. A missing row (ExecuteScalar returns null)
        /// and a row whose UPDATECARGA is already filled both show a message and return false. Only
        /// a row with a DB NULL there is updated. The connection is not opened here, so the caller
        /// must pass one that is already open.
        /// </summary>
        private bool MarcarUpdatePinSiNoEscaneado(MySqlConnection conn, string numberPart, string workOrderIny, string loteIny, int serialPart)
        {
            const string sqlSel = @"
        SELECT UPDATECARGA
        FROM ProduccionZenlanix
        WHERE NUMBERPART    = @numberPart
          AND WORKORDERINY  = @workOrderIny
          AND LOTEINY       = @loteIny
          AND SERIALPART    = @serialPart
        LIMIT 1;
    ";

            object cargaVal;
            using (var selCmd = new MySqlCommand(sqlSel, conn))
            {
                selCmd.Parameters.AddWithValue("@numberPart", numberPart);
                selCmd.Parameters.AddWithValue("@workOrderIny", workOrderIny);
                selCmd.Parameters.AddWithValue("@loteIny", loteIny);
                selCmd.Parameters.AddWithValue("@serialPart", serialPart);

                cargaVal = selCmd.ExecuteScalar();
            }

            // A null result means no row matched. DBNull.Value means the row exists but the column
            // is empty, and that is the only case that continues to the update.
            if (cargaVal == null)
            {
                // No existe ese registro
                MostrarMensajeTemporal("❌ No existe esa pieza en la BD.");
                return false;
            }
            else if (cargaVal != DBNull.Value)
            {
                // Ya tiene fecha en UPDATECARGA  →  ya escanearon
                MostrarMensajeTemporal("⚠️ Esa pieza ya la habían escaneado.");
                return false;
            }

            // Todavía no tiene fecha de escaneo → actualizamos
            const string sqlUpd = @"
        UPDATE ProduccionZenlanix
        SET UPDATECARGA = @now
        WHERE NUMBERPART    = @numberPart
          AND WORKORDERINY  = @workOrderIny
          AND LOTEINY       = @loteIny
          AND SERIALPART    = @serialPart;
    ";
            using (var updCmd = new MySqlCommand(sqlUpd, conn))
            {
                // The timestamp is sent as a "yyyy-MM-dd HH:mm:ss" string built from the machine's
                // local clock, not the database server's clock.
                updCmd.Parameters.AddWithValue("@now", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                updCmd.Parameters.AddWithValue("@numberPart", numberPart);
                updCmd.Parameters.AddWithValue("@workOrderIny", workOrderIny);
                updCmd.Parameters.AddWithValue("@loteIny", loteIny);
                updCmd.Parameters.AddWithValue("@serialPart", serialPart);
                updCmd.ExecuteNonQuery();
            }

            return true;
        }

        /// <summary>
        /// Second checkpoint: sets UPDATEPIN only for a part that already has UPDATECARGA and does
        /// not yet have UPDATEPIN. Unlike the method above, it opens the connection itself if it is
        /// not already open. Each failed rule shows its own message and returns false. True means
        /// the update statement was executed.
        /// </summary>
        private bool MarcarUpdatePinDespuesCarga(MySqlConnection conn, string numberPart, string workOrderIny, string loteIny, int serialPart)
        {
            // Aseguramos conexión abierta (si la usas en varios sitios)
            if (conn.State != ConnectionState.Open)
                conn.Open();

            object ucVal, upVal;

            // 1) Leemos los campos actuales
            const string sqlSel = @"
        SELECT UPDATECARGA, UPDATEPIN
        FROM ProduccionZenlanix
        WHERE NUMBERPART   = @numberPart
          AND WORKORDERINY = @workOrderIny
          AND LOTEINY      = @loteIny
          AND SERIALPART   = @serialPart
        LIMIT 1;
    ";
            using (var selCmd = new MySqlCommand(sqlSel, conn))
            {
                selCmd.Parameters.AddWithValue("@numberPart", numberPart);
                selCmd.Parameters.AddWithValue("@workOrderIny", workOrderIny);
                selCmd.Parameters.AddWithValue("@loteIny", loteIny);
                selCmd.Parameters.AddWithValue("@serialPart", serialPart);

                // The reader must be disposed before the update runs, because a MySqlConnection
                // cannot run another command while one of its readers is still open.
                using (var rd = selCmd.ExecuteReader())
                {
                    if (!rd.Read())
                    {
                        MostrarMensajeTemporal("❌ No existe esa pieza en la BD.");
                        return false;
                    }

                    // Leemos las columnas usando NOMBRE, no índice
                    ucVal = rd.GetValue(rd.GetOrdinal("UPDATECARGA"));
                    upVal = rd.GetValue(rd.GetOrdinal("UPDATEPIN"));
                }
            } // <- el lector se cierra aquí

            // 2) Reglas de validación
            if (ucVal == DBNull.Value)
            {
                MostrarMensajeTemporal("⚠️ Aún no pasó por CARGA.");
                return false;
            }
            if (upVal != DBNull.Value)
            {
                MostrarMensajeTemporal("⚠️ Esa pieza ya estaba marcada en PIN.");
                return false;
            }

            // 3) Hacemos el update sólo si venía vacío
            const string sqlUpd = @"
        UPDATE ProduccionZenlanix
        SET UPDATEPIN = @now
        WHERE NUMBERPART   = @numberPart
          AND WORKORDERINY = @workOrderIny
          AND LOTEINY      = @loteIny
          AND SERIALPART   = @serialPart;
    ";
            using (var updCmd = new MySqlCommand(sqlUpd, conn))
            {
                updCmd.Parameters.AddWithValue("@now", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                updCmd.Parameters.AddWithValue("@numberPart", numberPart);
                updCmd.Parameters.AddWithValue("@workOrderIny", workOrderIny);
                updCmd.Parameters.AddWithValue("@loteIny", loteIny);
                updCmd.Parameters.AddWithValue("@serialPart", serialPart);
                updCmd.ExecuteNonQuery();
            }

            return true;
        }

        private void txtModelo_TextChanged(object sender, EventArgs e)
        {


        }

        private void txtCodigoWO_TextChanged(object sender, EventArgs e)
        {

        }

        private void label3_Click(object sender, EventArgs e)
        {

        }


        private void comboBoxModelos_SelectedIndexChanged_1(object sender, EventArgs e)
        {

        }
        /// <summary>
        /// Shows a centered message overlay that hides itself after the given number of
        /// milliseconds (3000 by default). The panel, label, shadow panel, Resize handler and timer
        /// are created on the first call only. Later calls reuse them, change the text and
        /// interval, and start the timer again.
        /// </summary>
        private void ShowToast(string message, int milliseconds = 3000)
        {
            if (_toastPanel == null)
            {
                _toastPanel = new Panel
                {
                    BackColor = Color.FromArgb(245, 245, 245), // light gray
                    BorderStyle = BorderStyle.FixedSingle,
                    Visible = false,
                    Padding = new Padding(16)
                };

                // The shadow is added straight to the form's Controls under the name "toastShadow"
                // and is not kept in a field. Every later lookup depends on this exact name.
                var shadow = new Panel
                {
                    BackColor = Color.FromArgb(60, 0, 0, 0), // semi-transparent shadow
                    Size = new Size(0, 0),
                    Visible = false,
                    Name = "toastShadow"
                };
                Controls.Add(shadow);
                shadow.SendToBack();

                _toastLabel = new Label
                {
                    AutoSize = false,
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = new Font("Segoe UI", 14, FontStyle.Bold),
                    ForeColor = Color.FromArgb(200, 0, 0)
                };
                _toastPanel.Controls.Add(_toastLabel);
                Controls.Add(_toastPanel);

                // Center on resize
                Resize += (s, e) => CenterToast();
            }

            _toastLabel.Text = message;

            // Width is 70% of the client width, limited to 500..900. For example, a client width
            // of 1000 gives 700, 600 gives 420 and is raised to 500, and 1500 gives 1050 and is
            // capped at 900.
            int width = Math.Max(500, Math.Min((int)(ClientSize.Width * 0.7), 900));
            int height = 120;
            _toastPanel.Size = new Size(width, height);

            var shadowRef = this.Controls["toastShadow"] as Panel;
            if (shadowRef != null)
            {
                shadowRef.Size = new Size(width, height);
                shadowRef.Visible = true;
            }

            CenterToast();
            _toastPanel.Visible = true;
            // The panel is brought to the front, then the shadow, then the panel again. This
            // leaves the panel on top, the shadow just below it, and both above every other
            // control.
            _toastPanel.BringToFront();
            shadowRef?.BringToFront();
            _toastPanel.BringToFront();

            if (_toastTimer == null)
            {
                _toastTimer = new System.Windows.Forms.Timer();
                // The timer is created once. Its Tick handler hides both panels and stops the
                // timer, so each toast closes after a single interval.
                _toastTimer.Tick += (s, e) => {
                    _toastTimer.Stop();
                    _toastTimer.Enabled = false;
                    if (_toastPanel != null) _toastPanel.Visible = false;
                    var sh = this.Controls["toastShadow"] as Panel;
                    if (sh != null) sh.Visible = false;
                };
            }

            _toastTimer.Interval = milliseconds;
            _toastTimer.Start();
        }

        /// <summary>
        /// Centers the toast in the client area, with coordinates clamped at 0 so a window smaller
        /// than the panel keeps the panel at the top-left. For example, a client area of 1000x600
        /// with a 700x120 panel gives (150, 240), and the shadow is placed 6 pixels lower and to
        /// the right, at (156, 246).
        /// </summary>
        private void CenterToast()
        {
            if (_toastPanel == null) return;
            int x = (ClientSize.Width - _toastPanel.Width) / 2;
            int y = (ClientSize.Height - _toastPanel.Height) / 2;
            _toastPanel.Location = new Point(Math.Max(0, x), Math.Max(0, y));

            var shadow = this.Controls["toastShadow"] as Panel;
            if (shadow != null) shadow.Location = new Point(_toastPanel.Left + 6, _toastPanel.Top + 6);

        }


        /// <summary>
        /// Disposes the toast timer and panel that ShowToast created. The finally block makes sure
        /// the base handler runs even if disposal throws.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            try
            {
                if (_toastTimer != null)
                {
                    _toastTimer.Stop();
                    _toastTimer.Dispose();
                }
                if (_toastPanel != null) _toastPanel.Dispose();
            }
            finally
            {
                base.OnFormClosed(e);
            }
        }



        /// <summary>
        /// Turns txtDefectos MistyRose for 800 ms, then restores the colour it had when this call
        /// started. Each call makes its own one-shot timer, which stops and disposes itself on its
        /// first tick.
        /// </summary>
        private void FlashInputError()
        {
            // Brief red flash so operator knows something failed
            var orig = txtDefectos.BackColor;
            txtDefectos.BackColor = System.Drawing.Color.MistyRose;
            var t = new System.Windows.Forms.Timer { Interval = 800 };
            t.Tick += (s, e) => { t.Stop(); t.Dispose(); txtDefectos.BackColor = orig; };
            t.Start();
        }
        /// <summary>
        /// Records one entry, either a defect or "OK", for the current model. Blank input only
        /// gives focus back to the field. The entry is written to the database first. The local
        /// list, counter and chart change only after a successful save, so a failed save leaves
        /// registrosTemporales, listHistorial and con as they were.
        /// </summary>
        private void Next() //Agregar Defecto
        {

            if (string.IsNullOrWhiteSpace(txtDefectos.Text))
            {
                txtDefectos.Focus();
                return;
            }

            // The single value captured in now supplies the date and time sent to the database,
            // the display strings and lastRegisterTime, so all three match.
            DateTime now = DateTime.Now;
            // === Tiempos consistentes con TR_BD1 === //
            DateTime dateReal = now.Date;                 // FechaS
            TimeSpan tiempoReal = now.TimeOfDay;           // Horas (punto correcto)
            // These locals hide the form's fields of the same names, which ResetearPrograma
            // clears. Only the local values are used in this method.
            string fecha = dateReal.ToString("yyyy-MM-dd");
            string hora = now.ToString("HH:mm");      // solo display local

            // Tomamos modelo, descripción, nómina, etc.
            string numSerie = Program.modelo;
            string descrip = Program.descripcion;
            string defecto01 = txtDefectos.Text;
            string lineaLey01 = comboBoxpintura.Text;
            string nomina = Program.nomina;
            // The end date is sent only when a date has been chosen. The painter is sent only
            // while the painter combo is visible and has text. In every other case null is passed.
            DateTime? terminofechahora = (datePicker != null && datePicker.SelectedDate != null) ? datePicker.SelectedDate.Value : (DateTime?)null;
            string pintor = (comboBoxPintores.Visible && !string.IsNullOrWhiteSpace(comboBoxPintores.Text)) ? comboBoxPintores.Text : null;

            bool wasEnabled = txtDefectos.Enabled;
            // The field is disabled for the whole save loop and then set back to the state it had
            // before, not simply enabled.
            txtDefectos.Enabled = false; // bloquea selección

            bool saved = false;
            int intentos = 0;
            // At most three attempts are made, one right after another with no delay. Only the
            // connection-loss, server-busy and lock-conflict codes below use continue to try
            // again. Any other outcome, including AltaTR_Detalle returning false, leaves the loop
            // at once. If all three retryable attempts fail, saved is still false.
            while (intentos < 3 && !saved)
            {
                intentos++;
                try
                {
                    saved = ConsultaReportePintura.AltaTR_Detalle(
                       numSerie, descrip, dateReal, tiempoReal,
                       defecto01, lineaLey01, nomina, terminofechahora, pintor, null, null, null);

                    if (!saved)
                    {
                        ShowToast("⚠️ No se pudo guardar el registro. Intenta de nuevo.", 3000);
                        break;
                    }
                }
                catch (MySqlException mysqlEx)
                {
                    // A duplicate-key error is taken as proof that the row was already stored, so
                    // it counts as a success and the local entry is still added.
                    if (mysqlEx.Number == 1062)
                    {
                        ShowToast("ℹ️ Registro ya estaba guardado (idempotente).", 3000);
                        saved = true;
                        break;
                    }
                    if (mysqlEx.Number == 1042 || mysqlEx.Number == 2003 || mysqlEx.Number == 2013 || mysqlEx.Number == 2006 || mysqlEx.Number == 0)
                    {
                        ShowToast("📶 Sin conexión / servidor no disponible. Reintentando...", 3000);
                        continue;
                    }
                    if (mysqlEx.Number == 1040)
                    {
                        ShowToast("⛔ Servidor saturado. Reintentando...", 3000);
                        continue;
                    }
                    if (mysqlEx.Number == 1205 || mysqlEx.Number == 1213)
                    {
                        ShowToast("🔄 Conflicto de concurrencia. Reintentando...", 3000);
                        continue;
                    }
                    if (mysqlEx.Number == 1292)
                    {
                        ShowToast("❌ Fecha/Hora inválidas al guardar. Reporta a sistemas.", 3000);
                        break;
                    }
                    if (mysqlEx.Number == 1366)
                    {
                        ShowToast("❌ Caracteres inválidos (codificación). Evita símbolos no soportados.", 3000);
                        break;
                    }
                    ShowToast("❌ Error de BD: " + mysqlEx.Message, 3000);
                    break;
                }
                catch (Exception ex)
                {
                    ShowToast("❌ Error inesperado: " + ex.Message, 3000);
                    break;
                }
            }
            txtDefectos.Enabled = wasEnabled;
            // After a failure, the text is discarded, not kept for another try, so the operator
            // has to enter the defect again.
            if (!saved)
            {
                // Limpia el campo e indica al operador que reinicie la captura
                txtDefectos.Clear();
                FlashInputError();
                txtDefectos.Focus();
                return;
            }


            // UI local (solo si el guardado fue exitoso)
            con++;
            var nuevoRegistro = new Registro
            {
                Id = con,
                NumSerie = comboBoxModelos.Text,
                Fecha = fecha,
                Hora = hora,
                Defecto = defecto01,
                LineaPintura = lineaLey01
            };
            registrosTemporales.Add(nuevoRegistro);
            // The list line starts with the Id followed by " / ". btnEliminar_Click splits on that
            // separator and parses the first part, so the format has to stay the same in both
            // places.
            listHistorial.Items.Add($"{con} / {defecto01} / {comboBoxModelos.Text} / {fecha} / {hora}");
            listHistorial.SelectedIndex = listHistorial.Items.Count - 1;
            listHistorial.Focus();
            lblContador.Text = "Contador: " + con;

            // ⏱️ marca último registro para enfriar botones
            lastRegisterTime = now;

            txtDefectos.Clear();
            // The chart and the OK, NG and percentage labels are recalculated from the whole of
            // registrosTemporales, including label14, which ValidarReinicio later parses.
            defectoManager.GraficarDefectos(chart1, registrosTemporales, label14, label11, label12, MOSTRARPANELWARNING, OCULTARPANELWARNING);
            txtDefectos.Focus();
        }
        /// <summary>
        /// A good part is recorded by putting "OK" in the defect field and going through Next, so
        /// it uses the same save, retry and counting path as a defect.
        /// </summary>
        private void btnsi_Click(object sender, EventArgs e) //Registrar Buenas
        {
            txtDefectos.Text = "OK";
            Next();
            txtDefectos.Focus();
        }
        private void btngraficar_Click(object sender, EventArgs e)
        {

        }
        private void listHistorial_SelectedIndexChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Opens the report window modally and returns focus to the defect field after it closes.
        /// </summary>
        private void btnRep_Click(object sender, EventArgs e)
        {
            OperadorRes repo = new OperadorRes();
            repo.ShowDialog();
            txtDefectos.Focus();
        }

        /// <summary>
        /// Removes the selected entry after a payroll number is confirmed through ModeloCambio. The
        /// entry is removed from both registrosTemporales and listHistorial. Ids are then
        /// renumbered from 1 in list order, con is set to the new count, and the list text is
        /// rebuilt. For example, deleting #3 out of 5 leaves Ids 1 to 4 with con = 4, so the next
        /// entry gets Id 5.
        /// </summary>
        private void btnEliminar_Click(object sender, EventArgs e)
        {
            if (listHistorial.SelectedIndex < 0)
            {
                MostrarMensajeTemporal("No hay ningún elemento seleccionado para eliminar.");
                lblContador.Text = "Contador: " + con;
                return;
            }
            ModeloCambio ventanaCambio = new ModeloCambio("Numero de Nomina para Eliminar", 0);
            ventanaCambio.ShowDialog();
            if (Program.cambio == "SI")
            {
                // Program.cambio is cleared right after it is checked, so this confirmation cannot
                // authorize a later action.
                Program.cambio = "";
                // 1) Obtén el índice a eliminar antes de cualquier cambio
                int selectedIndex = listHistorial.SelectedIndex;
                string selectedItem = listHistorial.SelectedItem.ToString();
                string[] itemParts = selectedItem.Split(new[] { " / " }, StringSplitOptions.None);
                // int.Parse will throw if the first part is not a number. This cannot happen while
                // Next and this method are the only code that writes list lines in the "Id / ..."
                // format.
                int idToDelete = int.Parse(itemParts[0]); // El primer elemento es siempre el Id del registro.

                // 3) Encuentra el registro a eliminar en la lista maestra y elimínalo
                var registroAEliminar = registrosTemporales.FirstOrDefault(r => r.Id == idToDelete);
                // If no entry has that Id, only the list row is removed, and the renumbering below
                // still runs over the remaining entries.
                if (registroAEliminar != null)
                {
                    registrosTemporales.Remove(registroAEliminar);
                }

                // Elimina el renglón del listbox
                listHistorial.Items.RemoveAt(selectedIndex);

                // Reasigna los ID (si el usuario eliminó el #5, el que estaba en el #6 pasa a ser el #5)
                int newId = 1;
                foreach (var reg in registrosTemporales)
                {
                    reg.Id = newId++;
                }
                // (b) Ajustar la variable "con" para que el siguiente registro empiece de "con+1"
                //     Por ejemplo, si había 5 registros y ahora quedaron 4, con = 4
                con = newId - 1;

                // 2) Determina a qué row vamos a seleccionar después de eliminar.
                if (listHistorial.Items.Count > 0)
                {
                    // Si el renglón borrado era el último, seleccionamos el anterior
                    if (selectedIndex == listHistorial.Items.Count)
                        listHistorial.SelectedIndex = selectedIndex - 1;

                    // En caso contrario (si hay otra fila debajo), seleccionamos la fila en la misma posición
                    else
                        listHistorial.SelectedIndex = selectedIndex;
                }
                else
                {
                    // Si ya no quedan renglones, desselecciona
                    listHistorial.SelectedIndex = -1;
                }

                // Reconstruye el texto de cada row para que refleje el Id nuevo
                listHistorial.Items.Clear();
                // The lines are rebuilt from registrosTemporales so that each one shows its new
                // Id. Here NumSerie, not the combo's current text, fills the model part of the
                // line.
                foreach (var reg in registrosTemporales)
                {
                    listHistorial.Items.Add($"{reg.Id} / {reg.Defecto} / {reg.NumSerie} / {reg.Fecha} / {reg.Hora}");
                }


                listHistorial.Focus();
                txtDefectos.Focus();
            }
            // The counter label is refreshed on every path, including when the confirmation was
            // refused, which leaves con unchanged.
            lblContador.Text = "Contador: " + con;
        }

        /// <summary>
        /// Opens the Resumen window only while btnIniciar is enabled, which is the state
        /// ResetearPrograma treats as having no running session. Focus returns to the defect field
        /// in both cases.
        /// </summary>
        private void btnEditar_Click(object sender, EventArgs e)
        {
            if (btnIniciar.Enabled)
            {
                Resumen resumen = new Resumen();
                resumen.ShowDialog();
            }
            txtDefectos.Focus();
        }

        /// <summary>
        /// Opens the GP12 shift window for the selected model, using the combo's SelectedValue
        /// rather than its displayed text. If no model is selected, a message is shown instead.
        /// </summary>
        private void btnTurnosGP12_Click(object sender, EventArgs e)
        {
            if (comboBoxModelos.SelectedIndex != -1)
            {
                string modeloSeleccionado = comboBoxModelos.SelectedValue.ToString();
                BelreVex.Ventanas_Disyuntivas.TurnosGP12 formTurnosGP12 = new BelreVex.Ventanas_Disyuntivas.TurnosGP12(modeloSeleccionado);
                formTurnosGP12.ShowDialog();
                txtDefectos.Focus();
            }
            else
            {
                MostrarMensajeTemporal("Por favor selecciona un modelo primero.");
            }
        }


        #region Designer
        /// <summary>
        /// Disposes the components container, if there is one, when disposing is true, and always
        /// calls the base Dispose afterwards.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        #endregion
    }
}
