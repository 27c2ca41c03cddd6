/*
 * Runs the operator screen's reset paths, saves scanned records to the database, and drives the
 * single-label printer flow. The engineer and close-program buttons both stop timers and ask for a
 * supervisor's payroll number through ModeloCambio. They reset only when that dialog leaves
 * Program.cambio at "SI", and then clear the Program globals, tables, charts, the serial port and
 * the box grid. Insert methods put new row ids into the shared static idsInsertados list, and
 * ActualizarWorkOrderSQLAsync later stamps a work order on those rows and empties the list.
 * Printed labels are tracked in _printerSingleLiveLabels in insertion order, moving from printed
 * to scanned-pending-QA to closed, with 1 or 2 non-closed labels allowed at a time. Each new label
 * also marks one box cell with state 3.
 */
using AForge.Video.DirectShow;
using LiveCharts;
using LiveCharts.Wpf;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BelreVex.Classes_Modelo_labels;
using BelreVex.UI;
using Bitmap = System.Drawing.Bitmap;
using Brush = System.Drawing.Brush;
using Brushes = System.Drawing.Brushes;
using Button = System.Windows.Forms.Button;
using Color = System.Drawing.Color;
using Control = System.Windows.Forms.Control;
using Font = System.Drawing.Font;
using Graphics = System.Drawing.Graphics;
using HorizontalAlignment = System.Windows.Forms.HorizontalAlignment;
using HScrollBar = System.Windows.Forms.HScrollBar;
using Image = System.Drawing.Image;
using ImageFormat = System.Drawing.Imaging.ImageFormat;
using Label = System.Windows.Forms.Label;
using Path = System.IO.Path;
using Pen = System.Drawing.Pen;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using Registro = BelreVex.ConsultaReporte.Registro;
using Timer = System.Windows.Forms.Timer;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using Size = System.Drawing.Size;
using TabControl = System.Windows.Forms.TabControl;
using TextBox = System.Windows.Forms.TextBox;
using PdfiumViewer;

namespace BelreVex
{
    public partial class MenuOperador : BaseScaledForm
    {
      

        /// <summary>
        /// Runs the same handler as the work-order button. The finally block puts focus back on the
        /// single input even when wo_Click throws.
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
        /// Hides the low-material alert and restores its default look. It may be called from any
        /// thread, and it does nothing once the form is disposing or disposed, because touching
        /// controls or invoking at that point would fail.
        /// </summary>
        private void CleanupLowMaterialAlert()
        {
            if (IsDisposed || Disposing) return;

            if (InvokeRequired)
            {
                // BeginInvoke queues the call on the UI thread without blocking the caller. The
                // queued call runs the disposal check again before touching any control.
                BeginInvoke((MethodInvoker)CleanupLowMaterialAlert);
                return;
            }

            // A failure while stopping the blink timer is swallowed so the rest of the reset still
            // runs.
            try
            {
                if (_lowMaterialAlertBlinkTimer != null)
                    _lowMaterialAlertBlinkTimer.Stop();
            }
            catch
            {
            }

            // The blink flag is set back to false so a later blink cycle starts from the same
            // phase.
            _lowMaterialAlertBlinkState = false;

            if (_lowMaterialAlertBody != null)
                _lowMaterialAlertBody.Text = string.Empty;

            // Each control is null-checked because the alert parts may not have been built yet.
            if (_lowMaterialAlertTitle != null)
                _lowMaterialAlertTitle.BackColor = Color.FromArgb(120, 20, 20);

            if (_lowMaterialAlertPanel != null)
            {
                _lowMaterialAlertPanel.BackColor = Color.FromArgb(168, 37, 37);
                _lowMaterialAlertPanel.Visible = false;
            }
        }

        /// <summary>
        /// Engineer reset. Multi-part mode has its own reset. Otherwise nothing happens unless a
        /// model is loaded (txtModelo not empty). Even then the reset runs only after the
        /// supervisor dialog sets Program.cambio to "SI".
        /// </summary>
        private void btnIngeniero_Click(object sender, EventArgs e)
        {
            if (IsMultiPartMode)
            {
                ResetMultiPartFromEngineer();
                return;
            }

            if (txtModelo.Text != "")
            {
                // Both timers are stopped before the modal dialog opens so they cannot fire while
                // it waits for input.
                timerCodigo.Stop();
                timerFoto.Stop();
                ModeloCambio frm = new ModeloCambio("No de Nomina de Supervisor para reiniciar", 0);
                frm.ShowDialog();
                // Program.cambio carries the dialog's answer. It is cleared a few steps later so a
                // later dialog cannot read a stale "SI".
                if (Program.cambio == "SI")
                {
                    hora = "";
                    id = "";
                    fecha = "";
                    con = 0;
                    // The zone form is closed and its reference dropped so the next run creates a
                    // new one.
                    if (formZona != null)
                    {
                        formZona.Close();
                        formZona = null;
                    }
                    ReiniciarConsecutivo();
                    Program.box = 0;
                    DetenerPlcr();
                    snp_ele.Enabled = true;
                    LimpiarSeleccion();
                    Program.clientem = "";
                    lblContador.Text = "Contador: " + con;
                    picModelo.Image = null;
                    Program.imagenModelo = null;
                    label19.Visible = false;
                    estaEncendida = false;
                    CleanupPanelAlert();
                    _bloqueadoPorROI = true;
                    Program.modelo = "";
                    Program.snp = 0;
                    Program.lote = "";
                    Program.WO = "";
                    LimpiarQR();
                    Program.cambio = "";
                    Program.area = "";
                    Program.descripcion = "";
                    Program.ngtotal = 0;
                    Program.oktotal = 0;
                    Program.modeloNamepin = "";
                    Program.linea = "";
                    Program.modelopin = "";
                    ban = true;
                    FinalizarSesion();

                    // vaciar DataTable en memoria si existe
                    if (datosEtiqueta != null)
                    {
                        datosEtiqueta.Clear();
                    }
                    Program.alto = 0;
                    // The JPH panel's children are removed and _jphPanel is set to null, so the
                    // old panel object cannot be reused.
                    PanelEnsJPH.Visible = false;
                    PanelEnsJPH.Controls.Clear();
                    _jphPanel = null;

                    labelAlert.Text = "";
                    Program.ancho = 0;
                    label9.Visible = false;
                    labelSNP.Text = "SNP: " + Program.snp;
                    timerCodigo.Stop();
                    timerFoto.Stop();
                    listHistorial.Items.Clear();
                    FocusSingleInput();
                    registrosTemporales.Clear();
                    txtCodigo.Text = "";
                    txtCodigo.Enabled = true;
                    btnIniciar.Enabled = true;
                    txtModelo.Enabled = true;
                    // The second argument passed to ZenlanixFillBar.Clear is true.
                    ZenlanixFillBar.Clear(panelProgreso, true);
                    txtModelo.Text = "";
                    labelWO.Visible = false;
                    FocusSingleInput();
                    // These steps bring back the QR panel and hide the work-order inputs, which
                    // returns the screen to scanning a new model.
                    panelQR.Visible = true;
                    panelQR.BringToFront();
                    txtCodigoWO.Visible = false;
                    txtWO.Visible = false;
                    txtCodigo.Select();
                    // The defect chart is cleared only when inspection or assembly-inspection mode
                    // is "SI".
                    if (Program.inspeccion == "SI" || Program.ensam_inspeccion == "SI")
                    {
                        defectoManager.LimpiarChart(chart1);
                    }

                    refreshbtn.Enabled = false;
                    comboBoxModelos.Enabled = true;

DetenerTemporizador();

// The serial port is closed only if it exists and is open.
if (puerto != null && puerto.IsOpen)
{
    puerto.Close();
    Console.WriteLine("Puerto cerrado correctamente.");
}
// updateTimer can still be null if it was never created, so it is stopped only when present.
if (updateTimer == null)
{
}
else
{
    updateTimer.Stop();
}
                    // The inspection-only counters, chart series and defect records are reset, and
                    // manual printing is disabled and its availability recomputed.
                    if (Program.inspeccion == "SI" || Program.ensam_inspeccion == "SI")
                    {
                        ensamble_ins.Enabled = true;
                        comboBox1.Enabled = true;
                        chart1.Visible = false;
                        panelDefectos.Visible = false;
                        label3.Text = "0";
                        label16.Text = "0";
                        label18.Text = "0";
                        chart1.Series.Clear();
                        registrosDefectos.Clear();
                        imp.Enabled = false;
                        UpdateImpresionManualAvailability();
                    }

                    def = 0;

                    Console.WriteLine(con);

                    // VACIAR DATATABLE DE WO Y MATERIALS
                    if (dtWorkOrder != null)
                    {
                        dtWorkOrder.Clear();
                    }
                    if (dtMaterials != null)
                    {
                        dtMaterials.Clear();
                    }

// Stops the updater, refills the box at position 0 and repaints the grid, so the drawn box matches
// the cleared state.
DetenerActualizador();
ReiniciarCaja(0);
InvalidarCaja();

FocusSingleInput();
                }
            }
        }

       

        /// <summary>
        /// Closes the current program and returns whether it was reset. Multi-part mode uses its
        /// own close. A disabled btnIniciar means a run is active, so a supervisor must confirm
        /// first, and the method returns false if they decline. With btnIniciar enabled the reset
        /// runs at once and returns true.
        /// </summary>
        private bool ResetearPrograma()
        {
            if (IsMultiPartMode)
                return TryCloseMultiPartRun();

            // Timers are stopped before the confirmation dialog. On the decline path nothing else
            // is undone.
            if (!btnIniciar.Enabled)
            {
                timerCodigo.Stop();
                timerFoto.Stop();
                ModeloCambio frm = new ModeloCambio("No de Nomina de supervisor para cerrar", 0);
                frm.ShowDialog();
                if (Program.cambio == "SI")
                {
                    // The answer is consumed right away so it counts for one confirmation only.
                    Program.cambio = "";
                    Program.descripcion = "";
                    if (formZona != null)
                    {
                        formZona.Close();
                        formZona = null;
                    }
                    con = 0;

                    // vaciar DataTable en memoria si existe
                    if (dtWorkOrder != null)
                    {
                        dtWorkOrder.Clear();
                    }
                    if (dtMaterials != null)
                    {
                        dtMaterials.Clear();
                    }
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
                    if (updateTimer == null)
                    {
                    }
                    else
                    {
                        updateTimer.Stop();
                    }
                    _bloqueadoPorROI = true;
                    Program.modeloNamepin = "";
                    Program.linea = "";
                    Program.modelopin = "";
                    // defectoManager is null-checked before its chart is cleared.
                    if (defectoManager == null) { } else { defectoManager.LimpiarChart(chart1); }
                    LimpiarQR();
                   ZenlanixFillBar.Clear(panelProgreso, true);
                    Program.lote = "";
                    Program.WO = "";
                    // The model combo box is disabled on this path.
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
                    // The inspection widgets reset only when inspection or assembly-inspection is
                    // "SI".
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
                        UpdateImpresionManualAvailability();
                    }
                    ban = true;
                    // vaciar DataTable en memoria si existe
                    if (datosEtiqueta != null)
                    {
                        datosEtiqueta.Clear();
                    }
                    Program.alto = 0;

                    Program.ancho = 0;
                    Filas = 0;
                    Columnas = 0;
                    chart1.Series.Clear();

                    registrosDefectos.Clear();
                    def = 0;

                    Program.nombre = "";
                    Program.modelo = "";
                    Program.nomina = "";
                    Program.snp = 0;
                    Program.clientem = "";
                    // Runs after Program.modelo has been cleared, so single-input handling sees no
                    // model loaded.
                    MarkModelUnloadedForSingleInput();
                    Program.area = "";
                    picModelo.Image = null;
                    Program.imagenModelo = null;
                    timerCodigo.Stop();
                    // The work-order button is disabled because no work order applies once the
                    // model is unloaded.
                    wo.Enabled = false;
                    timerFoto.Stop();
                    // Resets the box grid to position 0.
                    ReiniciarCaja(0);
                    listHistorial.Items.Clear();
                    if (defectoManager == null) { } else { defectoManager.LimpiarChart(chart1); }
                    LimpiarQR();

                    btnIniciar.Enabled = true;
                    PanelEnsJPH.Visible = false;
                    PanelEnsJPH.Controls.Clear();
                    _jphPanel = null;

                    return true;
                }
                else {
                    return false;
                }
            }
            else if (btnIniciar.Enabled)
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
                // The port is closed only if it is open.
                if (puerto != null && puerto.IsOpen)
                {
                    puerto.Close();
                    Console.WriteLine("Puerto cerrado correctamente.");
                }
                CleanupPanelAlert();
                Filas = 0;
                Program.modeloNamepin = "";
                Program.linea = "";
                Program.modelopin = "";
                Columnas = 0;
            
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
                // Marks the model as unloaded for single input after Program.modelo is cleared.
                MarkModelUnloadedForSingleInput();
                ban = true;
                // vaciar DataTable en memoria si existe
                if (datosEtiqueta != null)
                {
                    datosEtiqueta.Clear();
                }
                Program.alto = 0;
                Program.descripcion = "";
                Program.ancho = 0;

                picModelo.Image = null;

                if (defectoManager == null) { } else { defectoManager.LimpiarChart(chart1); }
                if (updateTimer == null)
                {
                }
                else
                {
                    updateTimer.Stop();
                }

                // The inspection widgets reset only when an inspection mode is "SI".
                if (Program.inspeccion == "SI" || Program.ensam_inspeccion == "SI")
                {
                    chart1.Visible = false;
                    panelDefectos.Visible = false;
                    label3.Text = "0";
                    label16.Text = "0";
                    label18.Text = "0";
                    chart1.Series.Clear();
                    registrosDefectos.Clear();
                    label10.Visible = false;
                    imp.Enabled = false;
                    UpdateImpresionManualAvailability();
                }

                def = 0;


                wo.Enabled = false;

                Program.imagenModelo = null;
                timerCodigo.Stop();
                // VACIAR DATATABLE DE WO Y MATERIALS
                if (dtWorkOrder != null)
                {
                    dtWorkOrder.Clear();
                }
                if (dtMaterials != null)
                {
                    dtMaterials.Clear();
                }
                timerFoto.Stop();

                listHistorial.Items.Clear();
                btnIniciar.Enabled = true;
                FocusSingleInput();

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
        /// Inserts a batch of records into the Reporte table in one MySQL transaction and returns
        /// true only if all of them commit. Area and station come from the Program globals, not
        /// from each record. New ids are gathered in a local list and added to idsInsertados only
        /// after the commit, so a rolled-back batch leaves no ids for the later work-order update.
        /// </summary>
        private static async Task<bool> InsertarRegistrosEnSQLServerAsync(List<Registro> registros)
        {
            string sql = @"
    INSERT INTO Reporte (CodigoQR, Fecha, Hora, WorkOrder, NoLugarEnCaja, Area,numestacion,numidpart)
   
    VALUES (@NumSerie, @Fecha, @Hora, @WorkOrder, @NoLugarEnCaja, @Area, @numestacion,@numidpart);";

            try
            {
                // The connection from Conexion.ObtenerConexion is passed to MySqlCommand. It is
                // opened through the DbConnection base type so OpenAsync can be awaited.
                using (var conn = Conexion.ObtenerConexion())
                {
                    await ((DbConnection)conn).OpenAsync();

                    using (var transaction = conn.BeginTransaction()) // Usar transacción
                    {
                        try
                        {
                            var idsInsertadosTemp = new List<int>(); // Guardar los IDs en una lista temporal

                            foreach (var registro in registros)
                            {
                                // Each record gets a new command with a fresh parameter set, and
                                // all of them join the same transaction.
                                using (var cmd = new MySqlCommand(sql, conn, transaction))
                                {
                                    cmd.Parameters.AddWithValue("@NumSerie", registro.NumSerie);
                                    cmd.Parameters.AddWithValue("@Fecha", registro.Fecha);
                                    cmd.Parameters.AddWithValue("@Hora", registro.Hora);
                                    // A null WorkOrder or Parametro is sent as DBNull so the
                                    // column stores NULL and not an empty value.
                                    cmd.Parameters.AddWithValue("@WorkOrder", (object)registro.WorkOrder ?? DBNull.Value);
                                    cmd.Parameters.AddWithValue("@NoLugarEnCaja", registro.NoLugarEnCaja);
                                    cmd.Parameters.AddWithValue("@Area", Program.area);
                                    cmd.Parameters.AddWithValue("@numestacion", Program.estacion);
                                    cmd.Parameters.AddWithValue("@numidpart", (object)registro.Parametro ?? DBNull.Value);


                                    await ((DbCommand)cmd).ExecuteNonQueryAsync(); // Ejecutar la inserción

                                    // Obtener el ID insertado (MySQL no permite retornar ID directamente en la inserción)
                                    int idInsertado = (int)cmd.LastInsertedId;
                                    // Only positive ids are kept, so zero or negative values never
                                    // reach the IN list built later.
                                    if (idInsertado > 0) {
                                        idsInsertadosTemp.Add(idInsertado);
                                    }
                                }
                            }

                            // The commit comes before idsInsertados changes, so ids are published
                            // only for rows that were saved.
                            transaction.Commit(); // Confirmar la transacción

                            idsInsertados.AddRange(idsInsertadosTemp); // Agregar IDs al arreglo global

                            return true;
                        }
                        catch (Exception ex)
                        {
                            // Any failure during the inserts rolls back the whole batch, then the
                            // error is logged and the method returns false.
                            transaction.Rollback(); // Revertir en caso de error

                            await EscribirLogErrorAsync(ex);
                            return false;
                        }
                    }
                }
                

            }
            catch (Exception ex)
            {
                // This catch covers failures to obtain or open the connection, or to begin the
                // transaction.
                await EscribirLogErrorAsync(ex);
                return false;
            }
        }

        /// <summary>
        /// Saves only the last entry in registrosTemporales through ConsultaReporte.AltaAsync. It
        /// uses Program.WO and the operator and quality payroll numbers, not the record's own work
        /// order. A result of -1 means the insert failed. On success the id goes into idsInsertados
        /// and the row is mirrored locally. When inspection is "SI" in the QA single-part flow, an
        /// "OK" detail row is also written. Exceptions are logged and not rethrown.
        /// </summary>
        private async Task GuardarRegistrosEnBaseDeDatosAsync()
        {
            // A null or empty list means there is nothing to save.
            if (registrosTemporales == null || registrosTemporales.Count == 0)
                return;

            try
            {
                // 🔹 Usar método asíncrono para insertar en BD con parámetros (conexión automática)
                Registro registro = registrosTemporales.Last();
                int idInsertado = await ConsultaReporte.AltaAsync(
                    registro.NumSerie,
                    registro.Fecha,
                    registro.Hora,
                    Program.WO,
                    registro.NoLugarEnCaja,
                    Program.area,
                    Program.estacion,
                    registro.Parametro,
                    Program.nomina,      // 🔹 Número de nómina del usuario
                    Program.nominaCalidad // 🔹 Nómina de supervisor de calidad
                );
                if (idInsertado != -1)
                {
                    // The fourth value printed here is always empty, because the interpolated null
                    // formats as nothing.
                    Console.WriteLine($"ORIGINAL REGISTRO A SQL SERVER  {registro.NumSerie}, {registro.Fecha}, {registro.Hora}, {null}, {registro.NoLugarEnCaja}, {Program.area}, {registro.Parametro}");
                    idsInsertados.Add(idInsertado);
                    //INSERTAR A SQLITE
                    Console.WriteLine($"SQLITE REGISTRO A LOCAL CONFIRMADO  {Program.modelo}, {registro.Fecha}, {registro.Hora}, {Program.WO}, {registro.NoLugarEnCaja}, {Program.area}, {registro.Parametro}, IdInsertado={idInsertado}");
                  // The local copy is keyed by the same id that AltaAsync returned.
                  await ConsultaReporte.InsertarProcesadaAsync(
                    idInsertado,
                    Program.modelo,
                    registro.Fecha,
                    registro.Hora,
                    Program.WO,
                    registro.NoLugarEnCaja,
                    Program.area,
                    Program.estacion,
                    registro.Parametro
                );

                    // The "OK" detail row is written only when inspection is "SI" and the QA
                    // single-part flow is active. It takes its date and time from the clock when
                    // it is written, not from the record.
                    if (Program.inspeccion == "SI" && IsQaSinglePartFlow())
                    {
                        DateTime fechaActual = DateTime.Now;
                        ConsultaReportePintura.AltaTR_Detalle(
                            Program.modelopin,
                            Program.descripcion,
                            fechaActual.Date,
                            fechaActual.TimeOfDay,
                            "OK",
                            Program.linea,
                            Program.nomina,
                            fechaActual.Date,
                            "",
                            Program.nomina,
                            Program.nominaCalidad,
                            registro.Parametro);
                    }
                }
                else {
                    // With no id returned, the record is only written to the console.
                    Console.WriteLine($"local REGISTRO A SQL lite{registro.NumSerie}, {registro.Fecha}, {registro.Hora}, {null}, {registro.NoLugarEnCaja}, {Program.area}");

                }
                }

                catch (Exception ex)
            {
                await EscribirLogErrorAsync(ex);
            }

        }
        /// <summary>
        /// Public entry point that applies a work order to every row id collected so far. It
        /// returns the SQL update's result.
        /// </summary>
        public static async Task<bool> ActualizarWorkOrderAsync(string workOrder)
        {
          

            // Actualizar en SQL Server

            bool actualizadoSQL = await ActualizarWorkOrderSQLAsync(workOrder);

             return actualizadoSQL;
        }
        /// <summary>
        /// Sets WorkOrder on every id in idsInsertados. It returns false at once when the list is
        /// empty. The ids are integers joined with commas, so ids 12 and 15 become "WHERE Id IN
        /// (12,15)", and only the work order is passed as a parameter.
        /// </summary>
        private static async Task<bool> ActualizarWorkOrderSQLAsync(string workOrder)
        {
            if (idsInsertados.Count == 0)
                return false;

            // Construir la consulta dinámicamente con el número de IDs
            string sql = @"UPDATE Reporte SET WorkOrder = @workOrder WHERE Id IN (" + string.Join(",", idsInsertados) + ")";

            try
            {
                using (var conn = Conexion.ObtenerConexion())
                {
                    using (var cmd = new MySqlCommand(sql, conn))
                    {
                        await ((DbConnection)conn).OpenAsync();
                        cmd.Parameters.AddWithValue("@workOrder", workOrder);
                        

                        int rowsAffected = await ((DbCommand)cmd).ExecuteNonQueryAsync();
                        // The list is cleared only when at least one row changed. With zero rows
                        // or an error the ids stay, so a later call can try again.
                        if (rowsAffected > 0)
                        {
                            idsInsertados.Clear(); // Limpiar lista de IDs después de la actualización
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                await EscribirLogErrorAsync(ex);

            }

            return false;
        }

        /// <summary>
        /// Appends a timestamp with the message, the stack trace and an 80-dash separator to a
        /// fixed log file, creating its folder if needed. An IOException gets up to 3 tries, 100 ms
        /// apart, after which the entry is dropped. Other errors are caught by the outer handler
        /// and written to the console, so callers in catch blocks are not hit by a second
        /// exception.
        /// </summary>
        private static async Task EscribirLogErrorAsync(Exception ex)
        {
            string logPath = @"C:\logs\error.log";
            string directoryPath = Path.GetDirectoryName(logPath);

            try
            {
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                Console.WriteLine("Guardando Archivo");

                int reintentos = 3;
                int intento = 0;

                while (intento < reintentos)
                {
                    try
                    {
                        // FileShare.ReadWrite lets other handles keep the file open for reading or
                        // writing while this append runs.
                        using (FileStream fileStream = new FileStream(logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                        {
                            using (StreamWriter writer = new StreamWriter(fileStream))
                            {
                                await writer.WriteLineAsync($"{DateTime.Now}: {ex.Message}");
                                await writer.WriteLineAsync(ex.StackTrace);
                                await writer.WriteLineAsync(new string('-', 80));
                                // Leaving through break disposes the writer and stream, which
                                // flushes the three lines before the loop ends.
                                break; // Si se escribe exitosamente, sale del bucle
                            }
                        }
                    }
                    catch (IOException)
                    {
                        // Si está bloqueado, espera y reintenta
                        await Task.Delay(100);
                    }
                    // This is reached only after an IOException, so three locked attempts use up
                    // the retries.
                    intento++;
                }
            }
            catch (Exception logEx)
            {
                Console.WriteLine("Error en la escritura del log: " + logEx.Message);
            }
        }

       


        /// <summary>
        /// Closes the loading form only if it exists and is visible, doing so through Invoke on
        /// that form's thread. If it is hidden, the reference is kept as it is.
        /// </summary>
        private void CerrarLoading()
        {
            if (loadingForm != null && loadingForm.Visible)
            {
                // Ejecutar en el hilo principal de la UI
                loadingForm.Invoke(new Action(() =>
                {
                    loadingForm.Close();
                    loadingForm = null;
                }));
            }
        }





        /// <summary>
        /// Plays the shrink animation for the highlighted box cell. The timer and its handler are
        /// created once and reused, so repeated calls do not stack handlers. Each tick about 16 ms
        /// apart lowers animScale by 0.05 and repaints. Once it reaches 1, the scale is clamped,
        /// celdaAnimada is set to -1 and the timer stops. Starting from 1.25 this takes about 5
        /// ticks, roughly 80 ms.
        /// </summary>
        private void IniciarAnimacionPop()
        {
            if (timerPop == null)
            {
                timerPop = new System.Windows.Forms.Timer();
                timerPop.Interval = 16; // suave ~60fps
                timerPop.Tick += (s, e) =>
                {
                    // Reducir escala progresivamente
                    animScale -= 0.05f;

                    if (animScale <= 1f)
                    {
                        animScale = 1f;
                        celdaAnimada = -1;
                        timerPop.Stop();
                    }

                    // Fuerza repintado
                    InvalidarCaja();
                };
            }

            // Si ya estaba corriendo, se reinicia
            timerPop.Start();
        }

        /// <summary>
        /// Forgets all tracked single-print labels, including any still waiting for a scan or QA.
        /// </summary>
        private void ResetPrinterSingleFlowState()
        {
            _printerSingleLiveLabels.Clear();
        }

        /// <summary>
        /// The single-print flow applies only outside multi-part mode and only when single printing
        /// on the automatic signal is enabled.
        /// </summary>
        private bool IsPrinterSingleFlowActive()
        {
            return !IsMultiPartMode && ShouldPrintSingleOnAutomaticSignal();
        }

        /// <summary>
        /// The automatic variant also needs an automatic input (PLC or COM) to be configured.
        /// </summary>
        private bool IsPrinterSingleAutomaticFlowActive()
        {
            return IsPrinterSingleFlowActive() && HasAutomaticInputConfigured();
        }

        /// <summary>
        /// One-by-one-without-QR applies when both settings normalize to "SI" and no automatic
        /// input is configured. BlockPrinterSingleScanIfNeeded lets scans through in this case.
        /// </summary>
        private bool IsOneByOneWithoutQrFlowActive()
        {
            return string.Equals(Program.NormalizeSiNo(Program.unoporunosinqr), "SI", StringComparison.OrdinalIgnoreCase)
                && string.Equals(Program.NormalizeSiNo(Program.labelsingle), "SI", StringComparison.OrdinalIgnoreCase)
                && !HasAutomaticInputConfigured();
        }

        /// <summary>
        /// A print command is the current model name followed by "$". The text is trimmed before
        /// and after the "$" is removed, and the comparison ignores case. For example, " abc123$ "
        /// matches the model "ABC123", while "ABC123" without "$" does not.
        /// </summary>
        private bool IsPrinterSinglePrintCommand(string codigo)
        {
            string command = (codigo ?? "").Trim();

            if (!command.EndsWith("$", StringComparison.Ordinal))
                return false;

            string modelo = command.Substring(0, command.Length - 1).Trim();

            return string.Equals(
                modelo,
                Program.modelo,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Counts the labels still live, meaning printed or scanned and waiting for QA.
        /// </summary>
        private int CountPrinterSingleLiveLabels()
        {
            return _printerSingleLiveLabels.Count(x =>
                !string.Equals(x.State, PrinterSingleClosed, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The list keeps insertion order, so this returns the earliest label that is printed but
        /// not yet scanned.
        /// </summary>
        private PrinterSingleLiveLabel GetOldestPrinterSinglePrintedLabel()
        {
            return _printerSingleLiveLabels.FirstOrDefault(x =>
                string.Equals(x.State, PrinterSinglePrinted, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Chooses the box cell for a new printed label: the first cell with state 0 at or after
        /// the current cell, clamped into range. For example, states [1,1,3,0,0] with celdaActual 1
        /// give cell 3. If no cell is free it returns the clamped start cell. With no grid it
        /// returns celdaActual, floored at 0.
        /// </summary>
        private int AllocatePrinterSinglePrintedCell()
        {
            if (estadoCeldas == null || estadoCeldas.Count == 0)
                return Math.Max(0, celdaActual);

            int start = Math.Max(0, Math.Min(celdaActual, estadoCeldas.Count - 1));

            for (int i = start; i < estadoCeldas.Count; i++)
            {
                if (estadoCeldas[i] == 0)
                    return i;
            }

            return Math.Max(0, Math.Min(start, estadoCeldas.Count - 1));
        }

        /// <summary>
        /// Marks the cell as printed (state 3) and repaints, but only if the cell is free. Indexes
        /// out of range are ignored.
        /// </summary>
        private void PaintPrinterSinglePrintedCell(int cellIndex)
        {
            if (!IsPrinterSingleFlowActive() || estadoCeldas == null)
                return;

            if (cellIndex < 0 || cellIndex >= estadoCeldas.Count)
                return;

            if (estadoCeldas[cellIndex] == 0)
            {
                estadoCeldas[cellIndex] = 3;
                InvalidarCaja();
            }
        }

        /// <summary>
        /// Removes closed labels so they no longer count toward the limit or affect later lookups.
        /// </summary>
        private void RemoveClosedPrinterSingleLabels()
        {
            _printerSingleLiveLabels.RemoveAll(x =>
                string.Equals(x.State, PrinterSingleClosed, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The live-label limit is 2 in the QA single-part flow. Otherwise it is 2 when
        /// PrinterSingleBuffer2SinQa is "SI", and 1 when it is not.
        /// </summary>
        private int GetPrinterSingleMaxLiveLabels()
        {
            if (IsQaSinglePartFlow())
                return 2;

            return string.Equals(Program.NormalizeSiNo(Program.PrinterSingleBuffer2SinQa), "SI", StringComparison.OrdinalIgnoreCase)
                ? 2
                : 1;
        }

        /// <summary>
        /// Handles a PLC or COM signal in the automatic single-print flow. It returns false only
        /// when that flow is inactive, leaving the signal to other handling. It returns true both
        /// when the limit blocks printing and when a label is printed, registered and painted.
        /// </summary>
        private bool TryQueuePrinterSinglePrintFromSignal(string source)
        {
            if (!IsPrinterSingleAutomaticFlowActive())
                return false;

            RemoveClosedPrinterSingleLabels();
            int maxLabels = GetPrinterSingleMaxLiveLabels();

            // At the limit the signal is consumed without printing, and the operator sees why.
            if (CountPrinterSingleLiveLabels() >= maxLabels)
            {
                string message = IsQaSinglePartFlow()
                    ? "Maximo 2 etiquetas vivas. Termine QA antes de imprimir otra."
                    : "Maximo " + maxLabels + " etiqueta(s) vivas. Escanee una antes de imprimir otra.";

                MostrarMensajeTemporal(message, 4);
                SetCajaFlowAlert(message);
                Console.WriteLine("Senal " + source + " bloqueada por PrinterSingle pendiente.");
                return true;
            }

            ClearCajaFlowAlert();
            Console.WriteLine("Senal " + source + " -> impresion unitaria");
            // The label is printed before it is registered and its cell is allocated.
            Imprimir();

            int printedCellIndex = AllocatePrinterSinglePrintedCell();

            _printerSingleLiveLabels.Add(new PrinterSingleLiveLabel
            {
                State = PrinterSinglePrinted,
                ScanEnabledAt = DateTime.Now.AddSeconds(Program.NormalizePrinterSingleScanDelay(Program.PrinterSingleScanDelaySeconds)),
                Parametro = "",
                CeldaIndex = printedCellIndex
            });

            PaintPrinterSinglePrintedCell(printedCellIndex);

            return true;
        }

        /// <summary>
        /// Registers a manually requested single-print label under the same limit, but does not
        /// print. It returns true only when the limit blocks the request. It returns false after
        /// registering a label, and also when the flow is inactive.
        /// </summary>
        private bool TryQueuePrinterSingleManualPrint()
        {
            if (!IsPrinterSingleFlowActive())
                return false;

            RemoveClosedPrinterSingleLabels();
            int maxLabels = GetPrinterSingleMaxLiveLabels();

            if (CountPrinterSingleLiveLabels() >= maxLabels)
            {
                string message = IsQaSinglePartFlow()
                    ? "Maximo 2 etiquetas vivas. Termine QA antes de imprimir otra."
                    : "Maximo " + maxLabels + " etiqueta(s) vivas. Escanee una antes de imprimir otra.";

                MostrarMensajeTemporal(message, 4);
                SetCajaFlowAlert(message);
                return true;
            }

            ClearCajaFlowAlert();

            int printedCellIndex = AllocatePrinterSinglePrintedCell();

            _printerSingleLiveLabels.Add(new PrinterSingleLiveLabel
            {
                State = PrinterSinglePrinted,
                ScanEnabledAt = DateTime.Now.AddSeconds(Program.NormalizePrinterSingleScanDelay(Program.PrinterSingleScanDelaySeconds)),
                Parametro = "",
                CeldaIndex = printedCellIndex
            });

            PaintPrinterSinglePrintedCell(printedCellIndex);

            return false;
        }

        /// <summary>
        /// Returns true when a scanned code must be rejected, after showing why and clearing the
        /// input. QA process codes, model print commands and the one-by-one-without-QR flow always
        /// pass. Otherwise the scan is rejected while a QA single-part piece is pending, when no
        /// printed label is waiting, or while the oldest label's scan delay is still running.
        /// </summary>
        private bool BlockPrinterSingleScanIfNeeded(string codigo)
        {
            if (!(IsPrinterSingleFlowActive() && !IsQaProcessCode(codigo)))
                return false;

            if (IsPrinterSinglePrintCommand(codigo))
                return false;

            if (IsOneByOneWithoutQrFlowActive())
                return false;

            // In the QA single-part flow, any pending QA piece blocks new label scans until
            // quality scans an OK or NG code.
            if (IsQaSinglePartFlow() && qaTemp != null)
            {
                string pendingBarcode = string.IsNullOrWhiteSpace(qaTemp.Parametro)
                    ? "sin seriado"
                    : qaTemp.Parametro;

                MostrarMensajeTemporal("Termina QA de la pieza pendiente: " + pendingBarcode + " antes de escanear otra etiqueta.", 5);
                SetCajaFlowAlert("Termina QA pendiente: " + pendingBarcode + ". Escanee QAOK/QANG.");
                ShowQaStatus("QA pendiente", "Calidad debe escanear QAPROCESSOK o QAPROCESSNG.");
                txtCodigo.Text = "";
                txtCodigo.Focus();
                return true;
            }

            RemoveClosedPrinterSingleLabels();
            var oldest = GetOldestPrinterSinglePrintedLabel();

            if (oldest == null)
            {
                // The message depends on the trigger: Frontier vision mode waits for the cycle
                // button or M20.0, automatic input waits for the PLC or COM signal, and otherwise
                // the QR must be scanned first.
                string message = Program.sistemavision == "SI" && Program.modo == "FRONTIER"
                    ? "Primero presione ciclo o espere la senal M20.0 para imprimir etiqueta."
                    : HasAutomaticInputConfigured()
                        ? "Espere senal PLC/COM para imprimir etiqueta."
                        : "Primero escanee el QR para imprimir etiqueta.";

                MostrarMensajeTemporal(message, 4);
                SetCajaFlowAlert(message);
                txtCodigo.Text = "";
                txtCodigo.Focus();
                return true;
            }

            if (DateTime.Now < oldest.ScanEnabledAt)
            {
                // The remaining wait is never shown as less than 0.1 s and has at most three
                // decimals. For example, 1.25 s left shows "Espere 1.25 segundo(s)".
                double seconds = Math.Max(0.1, (oldest.ScanEnabledAt - DateTime.Now).TotalSeconds);
                MostrarMensajeTemporal("Espere " + seconds.ToString("0.###") + " segundo(s) antes de escanear.", 3);
                SetCajaFlowAlert("Espere " + seconds.ToString("0.###") + "s para escanear etiqueta.");
                txtCodigo.Text = "";
                txtCodigo.Focus();
                return true;
            }

            ClearCajaFlowAlert();
            return false;
        }

        /// <summary>
        /// Moves the oldest printed label into the scanned-pending-QA state and stores its serial.
        /// A null serial is stored as an empty string so later comparisons do not fail.
        /// </summary>
        private void MarkPrinterSingleLabelScannedForQa(string parametro)
        {
            if (!IsPrinterSingleFlowActive())
                return;

            var label = GetOldestPrinterSinglePrintedLabel();
            if (label == null)
                return;

            label.State = PrinterSingleScannedPendingQa;
            label.Parametro = parametro ?? "";
            ClearCajaFlowAlert();
        }

        /// <summary>
        /// Closes one label and then removes closed labels. It looks first for a label pending QA
        /// whose serial matches the parametro (a blank parametro matches any pending label).
        /// Failing that, it takes the oldest printed label. If nothing is found, only the cleanup
        /// and the alert reset run.
        /// </summary>
        private void ClosePrinterSingleLabel(string parametro)
        {
            if (!IsPrinterSingleFlowActive())
                return;

            var label = _printerSingleLiveLabels.FirstOrDefault(x =>
                string.Equals(x.State, PrinterSingleScannedPendingQa, StringComparison.OrdinalIgnoreCase) &&
                (string.IsNullOrWhiteSpace(parametro) || string.Equals(x.Parametro, parametro, StringComparison.OrdinalIgnoreCase)));

            if (label == null)
            {
                label = GetOldestPrinterSinglePrintedLabel();
            }

            if (label != null)
                label.State = PrinterSingleClosed;

            RemoveClosedPrinterSingleLabels();
            ClearCajaFlowAlert();
        }

        /// <summary>
        /// Each keypress passes the whole current textbox text to the shared input processor, with
        /// the flag set to false.
        /// </summary>
        private void txtCodigo_KeyPress(object sender, KeyPressEventArgs e)
        {
            ProcessCodigoInput(e, txtCodigo.Text, false);
        }

        /// <summary>
        /// The QA single-part flow needs QAIN to be "SI" and the normalized number of simultaneous
        /// parts to be exactly 1.
        /// </summary>
        private bool IsQaSinglePartFlow()
        {
            return string.Equals(Program.NormalizeSiNo(Program.QAIN), "SI", StringComparison.OrdinalIgnoreCase)
                && Program.NormalizePartesSimultaneas(Program.PartesSimultaneas) == 1;
        }

        /// <summary>
        /// Matches the two QA process codes exactly, ignoring case. Surrounding spaces are not
        /// trimmed.
        /// </summary>
        private bool IsQaProcessCode(string value)
        {
            return string.Equals(value, "QAPROCESSOK", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value, "QAPROCESSNG", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true when no device is configured or when no recent raw-input device is known,
        /// so input from an unknown source is accepted. Only a known recent device is compared with
        /// the configured id, after both ids are normalized.
        /// </summary>
        private bool CurrentInputMatchesDevice(string configuredDeviceId)
        {
            string expected = MultiPartRoleCatalog.NormalizeDeviceId(configuredDeviceId);
            if (string.IsNullOrWhiteSpace(expected))
                return true;

            if (!HasFreshRawInputDevice())
                return true;

            string current = MultiPartRoleCatalog.NormalizeDeviceId(_lastRawInputDeviceId);
            return MultiPartRoleCatalog.DeviceIdsMatch(current, expected);
        }

        private bool CurrentInputIsQaScanner()
        {
            // Accepts the input when it came from the configured QA scanner, or when no scanner or
            // source can be identified.
            return CurrentInputMatchesDevice(Program.QaScannerDeviceId);
        }

        private bool CurrentInputIsOperatorScanner()
        {
            // Accepts the input when it came from the configured operator scanner, or when no
            // scanner or source can be identified.
            return CurrentInputMatchesDevice(Program.OperatorScannerDeviceId);
        }
    }
}
