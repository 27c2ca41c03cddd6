/*
 * Drives a paint-line operator form through one production session: starting it, tallying the
 * inspected parts, saving the totals and resetting everything for the next run. btnIniciar_Click
 * checks the inputs and, when Program.sap is 1, awaits EjecutarProceso; on success it starts a
 * two-minute timer whose UpdateTimer_Tick locks or unlocks defect entry based on ProcesarOrden.
 * GuardarRegistrosEnBaseDeDatos turns registrosTemporales into OK/NG and per-defect counts in the
 * static Program counters and sends them to ConsultaReportePintura.Alta. panelCaja_Paint draws a
 * grid of Program.snp cells, sized by CalcularFilasColumnas and coloured from celdaActual and
 * celdaParpadeante. Closing, restarting and printing need a supervisor dialog that reports
 * approval by setting Program.cambio to "SI".
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;
using BelreVex.Classes_Modelo_labels;
using BelreVex.Consulta_Altas.SAP;
using BelreVex.Ventanas_Disyuntivas.Dialogs;
using static BelreVex.Consulta_Altas.SAP.WorkS;

namespace BelreVex
{
    public partial class MenuOperadorPintura : BaseScaledForm
    {
        /// <summary>
        /// Builds an HTML alert from the PreventiveInfo and sends it over SMTP to every address
        /// GetEmailsFromDb returns. A null info or an empty recipient list only logs to the console
        /// and returns. Every exception is caught and logged, so the caller never sees a failure.
        /// The method contains no await, so the whole send runs synchronously on the caller's
        /// thread.
        /// </summary>
        private async Task SendPreventiveEmail(PreventiveInfo i)
        {
            try
            {
                if (i == null) { Console.WriteLine("❌ PreventiveInfo es null. Abortando envío."); return; }

                // Local time, used both in the subject and in the body header.
                string fechaActual = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                // With no active addresses nothing is built or sent, not even the signature
                // attachment.
                List<string> destinatarios = GetEmailsFromDb();
                if (destinatarios.Count == 0)
                {
                    Console.WriteLine("⚠️ No hay correos activos para enviar el preventivo.");
                    return;
                }

                using (MailMessage mail = new MailMessage())
                {
                    mail.From = new MailAddress("gp12.pintura@plant.example", "NORTHWIND MEXICO — GP12 Pintura");
                    foreach (var d in destinatarios) mail.To.Add(d);

                    mail.Subject = $"⚠️ PREVENTIVE — GP12 Paint | {i.Linea} | {i.NumeroParte} | {fechaActual}";
                    // The body below is HTML. Text fields go through WebUtility.HtmlEncode so
                    // characters such as < or & cannot break the markup. NG, OK, Total and DPR are
                    // inserted as they are, with DPR formatted "0.##": 87.5 shows as 87.5% and 90
                    // as 90%. CSS braces are doubled because the body is an interpolated verbatim
                    // string.
                    mail.IsBodyHtml = true;

                    // Construimos el cuerpo con los datos reales
                    mail.Body = $@"
<!DOCTYPE html>
<html lang='en'>
<head>
<meta charset='UTF-8'>
<meta name='viewport' content='width=device-width, initial-scale=1.0'>
<title>GP12 Paint — Preventive</title>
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
  p  {{ font-size: 15px; text-align: center; line-height: 1.6; }}
  .grid {{ width:100%; border-collapse: collapse; margin: 8px 0 16px; }}
  .grid td {{
    border: 1px solid #e0e0e0; padding: 8px 10px; font-size: 14px;
  }}
  .grid td.lbl {{ background:#f6fbff; color:#1976D2; font-weight:700; width: 35%; }}
  .kpis {{ display:flex; gap:12px; justify-content:center; flex-wrap:wrap; margin: 10px 0 6px; }}
  .kpi  {{ background:#FFF8E1; border:1px solid #FFECB3; border-radius:10px; padding:10px 14px; min-width:100px; text-align:center }}
  .kpi .v {{ font-size:22px; font-weight:800 }}
  .kpi .t {{ font-size:11px; color:#6B4F00 }}
  .dpr {{ text-align:center; margin-top:6px }}
  .dpr .v {{ font-size:28px; color:#D32F2F; font-weight:800 }}
  .footer {{ margin-top: 20px; text-align: center; font-size: 14px; color: #777; }}
  .signature-img {{ max-width: 180px; width: 100%; height:auto; margin-top: 6px; }}
  .banner {{
    background:#FFF3CD; color:#856404; padding:10px 14px; border-left:6px solid #FFB300;
    margin:16px 0; border-radius:6px; text-align:center; font-weight:600;
  }}
  @media screen and (max-width: 600px) {{
    .container {{ padding: 15px; width: 90%; }}
    h1 {{ font-size: 20px; }}
    p  {{ font-size: 14px; }}
    .kpi .v {{ font-size: 20px; }}
  }}
</style>
</head>
<body>
  <div class='container'>
    <h1>PREVENTIVE — GP12 Paint</h1>
    <h2>{WebUtility.HtmlEncode(i.Linea)} — {WebUtility.HtmlEncode(i.Estacion)} — {fechaActual}</h2>

    <div class='banner'>A quality preventive alert was detected (DPR below target).</div>

    <table class='grid'>
      <tr><td class='lbl'>Part Number</td><td>{WebUtility.HtmlEncode(i.NumeroParte)}</td></tr>
      <tr><td class='lbl'>Operator</td><td>{WebUtility.HtmlEncode(i.Operador)}</td></tr>
      <tr><td class='lbl'>Date</td><td>{WebUtility.HtmlEncode(i.Fecha)}</td></tr>
      <tr><td class='lbl'>Hour</td><td>{WebUtility.HtmlEncode(i.Hora)}</td></tr>
      <tr><td class='lbl'>Line / Station</td><td>{WebUtility.HtmlEncode(i.Linea)} / {WebUtility.HtmlEncode(i.Estacion)}</td></tr>
    </table>

    <div class='kpis'>
      <div class='kpi'><div class='v'>{i.NG}</div><div class='t'>NG</div></div>
      <div class='kpi'><div class='v'>{i.OK}</div><div class='t'>OK</div></div>
      <div class='kpi'><div class='v'>{i.Total}</div><div class='t'>TOTAL</div></div>
    </div>

    <div class='dpr'>
      <div style='font-size:12px;color:#B71C1C;font-weight:700'>DPR (OK / TOTAL)</div>
      <div class='v'>{i.DPR:0.##}%</div>
    </div>

    <div class='footer'>
      <div>Best regards,<br/>The Northwind Team</div>
      <img src='cid:{cidFirma}' class='signature-img' alt='Signature'/>
    </div>
  </div>
</body>
</html>";
                    // Firma inline
                    if (File.Exists(rutaImagenFirma))
                    {
                        // The ContentId must equal cidFirma so that the body's img src 'cid:...'
                        // resolves to this attachment. If the file is missing, the mail still goes
                        // out, just without the picture.
                        Attachment firmaAdjunta = new Attachment(rutaImagenFirma);
                        firmaAdjunta.ContentId = cidFirma;
                        // Inline disposition makes clients show the image inside the body rather
                        // than as a separate attachment.
                        firmaAdjunta.ContentDisposition.Inline = true;
                        mail.Attachments.Add(firmaAdjunta);
                    }
                    else
                    {
                        Console.WriteLine($"⚠️ No se encontró la firma en: {rutaImagenFirma}");
                    }

                    // Host and port come from AppSettings. A missing host falls back to the
                    // built-in name. A port that is missing or not an integer falls back to 587.
                    using (SmtpClient smtp = new SmtpClient(System.Configuration.ConfigurationManager.AppSettings["SmtpHost"] ?? "smtp.exmail.qq.com", int.TryParse(System.Configuration.ConfigurationManager.AppSettings["SmtpPort"], out int puertoSmtp) ? puertoSmtp : 587))
                    {
                        // The password is read from the SmtpPassword app setting. SSL is required,
                        // and the 300000 ms timeout allows up to five minutes for the send.
                        smtp.Credentials = new NetworkCredential("gp12.pintura@plant.example", System.Configuration.ConfigurationManager.AppSettings["SmtpPassword"]);
                        smtp.EnableSsl = true;
                        smtp.Timeout = 300000;
                        smtp.Send(mail);
                    }

                    Console.WriteLine("✅ Preventivo enviado OK.");
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; the stack trace and inner exceptions are
                // dropped.
                Console.WriteLine("❌ Error al enviar preventivo: " + ex.Message);
            }
        }


        string GetOperadorActual()
        {
            if (!string.IsNullOrWhiteSpace(Program.nombre))
                return Program.nombre.Trim();

            return WindowsIdentity.GetCurrent()?.Name
                   ?? Environment.UserName
                   ?? "Operador";
        }

        /// <summary>
        /// Counts registrosTemporales into per-defect totals and into Program.ngtotal/oktotal, then
        /// saves them through ConsultaReportePintura.Alta using the first record's NumSerie and
        /// LineaPintura. On success it resets the whole session UI; on failure the records are
        /// kept. The toast and the counter reset at the end happen either way. SqlException gets
        /// its own connection message box; anything else gets a generic one.
        /// </summary>
        private void GuardarRegistrosEnBaseDeDatos()
        {
            try
            {
                // Coloca en cero la celda y desactiva el parpadeo
                celdaActual = 0;
                // -1 never matches a cell index in panelCaja_Paint, so no cell blinks after this.
                celdaParpadeante = -1;

                // Obtiene la lista de defectos desde tu modelo de la BD
                DataTable listaDefectos = ConsultaModeloPintura.GetDefectos();

                // Diccionario para contabilizar defectos
                Dictionary<string, int> conteoDefectos = new Dictionary<string, int>();
                // Every catalog defect starts at 0, so Alta receives an entry even for defects
                // never seen. A name that appears twice in the table collapses into a single key.
                foreach (DataRow fila in listaDefectos.Rows)
                {
                    string nombreDefecto = fila["NombreDefecto"].ToString();
                    conteoDefectos[nombreDefecto] = 0;
                }

                // Recorre el historial y cuenta los NG y OK
                foreach (Registro reg in registrosTemporales)
                {
                    // Anything other than exactly "OK" counts as NG. NG names missing from the
                    // catalog still raise ngtotal but get no per-defect entry. Example: records
                    // OK, A, OK, Z with only A in the catalog give oktotal +2, ngtotal +2 and
                    // conteoDefectos["A"] = 1. The counters are incremented, not assigned, so they
                    // add to whatever Program already held.
                    if (reg.Defecto != "OK")
                    {
                        if (conteoDefectos.ContainsKey(reg.Defecto))
                        {
                            conteoDefectos[reg.Defecto]++;
                        }
                        Program.ngtotal++;
                    }
                    else
                    {
                        Program.oktotal++;
                    }
                }

                // Construye un mensaje para mostrar luego
                System.Text.StringBuilder mensajeTotales = new System.Text.StringBuilder();
                mensajeTotales.AppendLine("Totales de defectos:");

                // Cálculo de la hora y la fecha en formato adecuado
                int totalRegistros = Program.ngtotal + Program.oktotal;
                string horaActual = DateTime.Now.ToString("HH:mm:ss");
                string fechaFormateada = DateTime.Now.ToString("yyyy-MM-dd");
                Console.WriteLine(fechaFormateada);

                // Toma un registro de tu historial para extraer datos como NumSerie, LineaPintura, etc.
                Registro primerRegistro = registrosTemporales.FirstOrDefault();
                // With an empty history nothing is saved, and the toast shows only the header
                // line.
                if (primerRegistro != null)
                {
                    // Calcular oktotal2 si hay datos en Program.oktotal
                    int oktotal2 = (Program.oktotal > 0) ? Program.oktotal : 0;

                    //fecha para el reporte de produccion
                    DateTime fechaSeleccionada = DateTime.MinValue;
                    // datePicker is created in MenuOperador_Load, hence the null check.
                    // SelectedDate is nullable when no date has been picked.
                    if (datePicker != null && datePicker.SelectedDate.HasValue)
                    {
                        fechaSeleccionada = datePicker.SelectedDate.Value;
                        Console.WriteLine("Fecha seleccionada: " + fechaSeleccionada.ToString("yyyy/MM/dd"));
                    }
                    else
                    {
                        Console.WriteLine("No se ha seleccionado ninguna fecha.");
                    }

                    // DateTime.MinValue marks "no date chosen". The Program counters are zeroed,
                    // but Alta is still called with fechar set to MinValue.
                    if (fechaSeleccionada == DateTime.MinValue)
                    {
                        Console.WriteLine("Todavía no se ha asignado una fecha.");
                        Program.ngtotal = 0;
                        Program.oktotal = 0;
                    }

                    //op seleccionada en comboBoxPintores
                    string operador = string.IsNullOrWhiteSpace(comboBoxPintores.Text) ? null : comboBoxPintores.Text;
                    Console.WriteLine("opcion selecccionada del pintores " + operador + ":");

                    // Llama a ConsultaReportePintura con los valores correctos
                    bool exito = ConsultaReportePintura.Alta(
                        codPieza: primerRegistro.NumSerie,
                        fecha: fechaFormateada,
                        hora: horaActual,
                        ng: Program.ngtotal,                // Cantidad real de NG
                        ok: oktotal2,                
                        lineaPintura: primerRegistro.LineaPintura,
                        total: totalRegistros,
                        defectos: conteoDefectos,
                        nomina: Program.nomina,
                        fechar: fechaSeleccionada,
                        PINTOR: operador 
                    );
                    Console.WriteLine(fechaFormateada);
                    // This success reset mirrors the failure reset in btnIniciar_Click and the
                    // restart in btnIngeniero_Click, so a new control or state field has to be
                    // cleared in all three places.
                    if (exito)
                    {
                        mensajeTotales.AppendLine($"Datos de producción registrados para {primerRegistro.NumSerie}.\n TOTAL DE OK:  {Program.oktotal}  TOTAL DE NG: {Program.ngtotal}");
                        panelDefectos.Visible = false;
                        PanelJPH.Visible = false;
                        // Nulling formZona after Close lets every later "formZona != null" check
                        // treat it as gone.
                        if (formZona != null)
                        {
                            formZona.Close();
                            formZona = null;
                        }

                        // Restablecer valores en combos y lista
                        comboBoxModelos.SelectedIndex = -1;
                        comboBoxpintura.SelectedIndex = -1;
                        comboBoxModelos.Enabled = true;
                        comboBoxpintura.Enabled = false;
                        btnsi.Visible = false;
                        comboBoxPintores.SelectedIndex = -1;
                        comboBoxPintores.Visible = false;
                        label15.Visible = false;
                        btnIniciar.Enabled = true;

                        // LimpiarChart also clears chart areas, legends, annotations and titles,
                        // so the chart has to be rebuilt from scratch before it can plot again.
                        chart1.Series.Clear();
                        LimpiarChart();
                        if (datePicker != null)
                        {
                            datePicker.ClearDate();  // Limpiar solo la selección interna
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
                        // These static Program fields are shared across forms, so they are reset
                        // here rather than left with the finished session's model.
                        Program.modelo = "";
                        Program.correostat = 0;
                        Program.modeloiny = "";
                        Program.snp = 0;

                        label10.Text = "|Total OK:           |Total NG:";
                        label11.Text = "0";
                        label12.Text = "0";
                        label14.Text = "0.00%";
                        btnsi.Visible = false;
                        // The records are cleared only on success. After a failed Alta they stay
                        // in the list and are counted again on the next call, from counters zeroed
                        // below.
                        registrosTemporales.Clear();
                        txtModelo.Text = "";
                        txtModelo.Enabled = true;
                        con = 0;
                        refreshbtn.Enabled = false;
                       
                        pictureBoxModelo.Image = null;
                        pictureBoxModelo.Visible = false;
                        lblContador.Text = "Contador: " + con.ToString();
                        btnEditar.Enabled = true;
                        exito = false;

                        // Returned to false, the same value the close and restart paths give it.
                        _preventiveEmailSent = false;

                        // The null-conditional calls cover sessions where the work-order tables
                        // were never loaded.
                        dtWorkOrder?.Clear();
                        dtMaterials?.Clear();

                        // Stops the two-minute material check that btnIniciar_Click starts.
                        if (updateTimer != null)
                        {
                            updateTimer.Stop();
                        }
                    }
                    else
                    {
                        // On failure the form keeps its session state; only this line goes into
                        // the toast.
                        mensajeTotales.AppendLine("Error al registrar datos de producción.");
                    }
                }

                // Muestra el mensaje temporal con los totales
                MostrarMensajeTemporal(mensajeTotales.ToString() + "Conteo de Defectos");

                // Reinicia contadores para el siguiente ciclo
                Program.ngtotal = 0;
                // Both counters end at zero on every path that reaches here, success or failure.
                // An exception thrown earlier skips this reset and leaves them incremented.
                Program.oktotal = 0;
            }
            catch (SqlException ex)
            {
                MessageBox.Show(
                    "Hubo un problema al conectar con la base de datos para guardar. Por favor, verifique que el servidor esté disponible y las credenciales sean correctas.\n\nDetalles técnicos: " + ex.Message,
                    "Error de Conexión",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Ocurrió un error inesperado:\n" + ex.Message,
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
            }
        }


        /// <summary>
        /// Clears every chart collection, not just the series. Anything that later plots must add a
        /// ChartArea again first.
        /// </summary>
        private void LimpiarChart()
        {
            // 1) Eliminar todas las series
            chart1.Series.Clear();
            // 2) Eliminar todas las áreas de gráfico
            chart1.ChartAreas.Clear();
            // 3) Eliminar leyendas
            chart1.Legends.Clear();
            // 4) Eliminar anotaciones
            chart1.Annotations.Clear();
            // 5) Eliminar los títulos del gráfico
            chart1.Titles.Clear();
        }


        /// <summary>
        /// Static, so it can be used without a form instance. Every status toast in this form goes
        /// through here with the fixed argument 2.
        /// </summary>
        public static void MostrarMensajeTemporal(string texto)
        {
            ToastNotifier.Mostrar(texto, 2);
        }


        /// <summary>
        /// Only user-initiated closes are handled. While a session runs (btnIniciar disabled),
        /// closing needs supervisor approval. Approval resets the state and re-enables btnIniciar;
        /// refusal sets e.Cancel so the form stays open. Because approval re-enables btnIniciar,
        /// the second block below then runs as well.
        /// </summary>
        private void MenuOperadorPintura_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                if (btnIniciar.Enabled == false)
                {
                    // Both timers are stopped before the modal dialog so they cannot fire while it
                    // is open.
                    timerCodigo.Stop();
                    timerFoto.Stop();
                    // Mostrar la ventana de cambio modelo
                    ModeloCambio cambio = new ModeloCambio("Numero de Nomina de Supervisor para cerrar", 0);
                    // ShowDialog blocks. The dialog reports its result only through
                    // Program.cambio.
                    cambio.ShowDialog();
                    // Si el cambio se realizó, reinicia el estado (igual que en el botón de cerrar)
                    if (Program.cambio == "SI")
                    {
                        _preventiveEmailSent = false;
                        pictureBoxModelo.Image = null;

                        hora = "";
                        id = "";
                        fecha = "";
                        Program.nombre = "";
                        Program.modelo = "";
                        Program.nomina = "";
                        Program.snp = 0;
                        // Cleared so a later supervisor check does not see a stale "SI".
                        Program.cambio = "";

                        // Cerrar formZona si está abierto
                        if (formZona != null)
                        {
                            formZona.Close();
                            formZona = null;
                        }

                        // Detener timers si es que siguen corriendo
                        timerCodigo.Stop();
                        timerFoto.Stop();

                        btnIniciar.Enabled = true;
                    }
                    else
                    {
                        // Si se canceló el cambio, cancelar el cierre del formulario
                        e.Cancel = true;
                    }
                }
                // Si el botón de cerrar fue posible, limpiar y resetear de forma automática
                if (btnIniciar.Enabled == true)
                {
                    // Runs whenever no session is active, including right after an approved close
                    // above. The form is then allowed to close with its state cleared.
                    _preventiveEmailSent = false;

                    // Reiniciar variables y controles (igual que en el botón de cerrar)
                    hora = "";
                    id = "";
                    fecha = "";
                    Program.nombre = "";
                    Program.modelo = "";
                    Program.nomina = "";
                    Program.snp = 0;
                    pictureBoxModelo.Image = null;
                    // Detener los timers si aún están activos
                    timerCodigo.Stop();
                    timerFoto.Stop();

                    // Cerrar formZona si está abierto
                    if (formZona != null)
                    {
                        formZona.Close();
                        formZona = null;
                    }

                    btnIniciar.Enabled = true;
                }
            }
        }

        /// <summary>
        /// The cancel button delegates the entire reset to ResetearPrograma.
        /// </summary>
        private void btnCancelar_Click(object sender, System.EventArgs e)
        {
            ResetearPrograma();
        }

        private void MenuOperador_Load(object sender, EventArgs e)
        {
            lblContador.Text = "Contador: " + con.ToString();
            // The date picker is created here at runtime, so any code that runs before Load sees
            // datePicker as null.
            datePicker = new ModernDatePicker();
            // Ajustar su posición y tamaño
            datePicker.Location = new Point(12, 170);
            // Agregar al formulario
            this.Controls.Add(datePicker);

            // Dimensiones de la pantalla
            int ancho = Screen.PrimaryScreen.Bounds.Width;
            int alto = Screen.PrimaryScreen.Bounds.Height;

            // The JPH panel is given a 60-second refresh interval and is hosted inside PanelJPH,
            // which the session methods show and hide.
            _jphControl = new JphPanelControl
            {
                RefreshIntervalSeconds = 60
            };
            PanelJPH.Controls.Add(_jphControl);
            timer1.Start();

            BelreVex.UI.ZenlanixTheme.Apply(this);
            // The screen dimensions are passed in with a fraction of 0.5, and only when
            // Program.windowsize is "SI".
            if (Program.windowsize == "SI")
            {
                // Ajuste ÚNICO y GLOBAL según la resolución real
                BelreVex.UI.ZenlanixFormScaler.ScaleToScreenFraction(this, ancho, alto, 0.5f, true);
            }
        }

        /// <summary>
        /// Printing sits behind two gates: supervisor approval through ModeloCambio, then a
        /// password compared with the SupervisorPassword app setting. Cancelling or failing either
        /// one returns without printing. When Program.olsdos is 1, the imprerealese form handles
        /// printing. Otherwise a loaded dtWorkOrder with a "Work Order" column and at least one row
        /// is required.
        /// </summary>
        private void toolStripButton1_Click(object sender, EventArgs e)
        {
            ModeloCambio cambio = new ModeloCambio("Nomina de Supervisor para imprimir WorkOrder", 0);
            cambio.ShowDialog();
            if (Program.cambio == "SI")
            {
                // Abrimos un formulario a modo de diálogo para capturar la contraseña
                using (var passwordForm = new FrmPassword())
                {
                    if (passwordForm.ShowDialog() == DialogResult.OK)
                    {
                        // Verificar la contraseña capturada
                        if (passwordForm.Password != System.Configuration.ConfigurationManager.AppSettings["SupervisorPassword"])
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
                        // Si se cancela el diálogo de contraseña, se aborta la operación
                        return;
                    }
                }

                if (Program.olsdos == 1)
                {
                    imprerealese formPrint = new imprerealese("", 0);
                    formPrint.ShowDialog();
                }
                else
                {
                    // Verificar que las tablas DataTable existan y contengan datos
                    if (dtWorkOrder == null || dtWorkOrder.Rows.Count == 0 || !dtWorkOrder.Columns.Contains("Work Order"))
                    {
                        Console.WriteLine("❌ No se puede continuar: dtWorkOrder vacío o nulo.");
                        return;
                    }


                    // Only the first row's order number is used.
                    string ordenSAP = dtWorkOrder.Rows[0]["Work Order"].ToString();

                    // Called before the label print, which then reads Program.lote.
                    WorkS.GetDocEntryAndLote(ordenSAP);

                    WorkS.Imprimir_ClickLabelSNP(dtWorkOrder, Program.nombre, Program.lote, 0, null, null);
                }
            }
        }

        /// <summary>
        /// Needs a model text, a paint selection and a picked date. When the painter combo is
        /// visible it must also have a selection, otherwise the method returns without any message.
        /// With Program.sap set to 1, a false result from EjecutarProceso resets the session and
        /// stops. The path then continues by locking the setup controls and opening defect capture.
        /// </summary>
        private async void btnIniciar_Click(object sender, EventArgs e)
        {
            if (txtModelo.Text != "" && comboBoxpintura.SelectedIndex != -1)
            {
                Console.WriteLine("COLOCAR " + comboBoxPintores.Visible.ToString());
                if (comboBoxPintores.SelectedIndex == -1 && comboBoxPintores.Visible == true)
                {
                    return;
                }
                //fecha para el reporte de produccion
                DateTime fecha = DateTime.MinValue;
                if (datePicker != null && datePicker.SelectedDate.HasValue)
                {
                    // Asigna el valor a tu propia variable
                    fecha = datePicker.SelectedDate.Value;
                    Console.WriteLine("Fecha seleccionada: " + fecha.ToString("yyyy/MM/dd"));
                }
                else
                {
                    Console.WriteLine("No se ha seleccionado ninguna fecha.");
                }
                if (fecha == DateTime.MinValue)  // 👈 Si fecha tiene el valor inicial
                {
                    MostrarMensajeTemporal("Todavía no se ha asignado una fecha.");
                    return;
                }
                // When Program.sap is not 1, this block is skipped. No material timer starts, and
                // Filas/Columnas keep whatever values they already had.
                if (Program.sap == 1)
                {
                   
                    bool resultado = await EjecutarProceso(); // ✅ Capturar resultado

                    if (resultado == false)
                    {
                        // ❌ El proceso falló, detener ejecución
                        panelDefectos.Visible = false;
                        PanelJPH.Visible = false;
                        panelCaja.Paint += panelCaja_Paint;

                        if (formZona != null)
                        {
                            formZona.Close();
                            formZona = null;
                        }
                      

                        // Restablecer valores en combos y lista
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
                            datePicker.ClearDate();  // Limpiar solo la selección interna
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
                        registrosTemporales.Clear();
                        txtModelo.Text = "";
                        txtModelo.Enabled = true;
                        con = 0;
                        pictureBoxModelo.Image = null;
                        pictureBoxModelo.Visible = false;
                        lblContador.Text = "Contador: " + con.ToString();
                        btnEditar.Enabled = true;

                        //ESTO CIERRA EL LOADING FORM
                        CerrarLoading();
                        return;
                    }

                    // Si el resultado es TRUE, continuar con la producción
                    Console.WriteLine("🚀 Procediendo con la producción.");
                    // 120000 ms gives one UpdateTimer_Tick material check every two minutes.
                    updateTimer = new System.Windows.Forms.Timer();
                    updateTimer.Interval = 120000;
                    updateTimer.Tick += UpdateTimer_Tick;
                    updateTimer.Start();
                    wo.Enabled = true;
                    impresionbtn.Enabled = true;
                    refreshbtn.Enabled = true;
                    // The grid dimensions come from Program.snp. debeDibujar lets panelCaja_Paint
                    // start drawing.
                    CalcularFilasColumnas(Program.snp, out Filas, out Columnas);
                    debeDibujar = true;
                    //ESTO CIERRA EL LOADING FORM
                    CerrarLoading();

                }
                // Cerrar formZona si está abierto
                if (formZona != null)
                {
                    formZona.Close();
                    formZona = null;
                }

                pictureBoxModelo.Visible = true;
                btnIniciar.Enabled = false;
                txtModelo.Enabled = false;
                comboBoxModelos.Enabled = false;
                txtDefectos.Enabled = true;
                txtDefectos.Visible = true;
                // Y hacemos un Pop al TextBox de defectos
                BelreVex.UI.UiFX.Pop(txtDefectos);
                // btnsi and label5 are shown only when Program.trazabilidad is "NO".
                if (Program.trazabilidad == "NO")
                {
                    btnsi.Visible = true;
                    label5.Visible = true;
                }
                Console.WriteLine(Program.modeloiny);
                label6.Visible = true;

                // When Program.carga is "SI", the defect list is not loaded and the defect and JPH
                // panels stay as they are.
                if (Program.carga == "SI")
                {

                }
                else
                {
                    // Loads the defect list before panelDefectos and PanelJPH are shown.
                    LoadDefectos();
                    panelDefectos.Visible = true;
                    PanelJPH.Visible = true;

                    BelreVex.UI.UiFX.Pop(panelDefectos);


                }

                // The search is recursive through nested containers. If no Button is named
                // "rewokr", nothing happens.
                Button foundButton = this.Controls.Find("rewokr", true).FirstOrDefault() as Button;
                if (foundButton != null)
                {
                    foundButton.Visible = true;
                }
                label2.Visible = true;
                label7.Visible = true;
                label8.Visible = true;
                label9.Visible = true;
                label11.Text = "0";
                label12.Text = "0";
                label14.Text = "0.00%";
                con = 0;
                txtDefectos.Focus();
                comboBoxpintura.Enabled = false;
                btnEditar.Enabled = false;
                SetGlobalClickFocus(this);
            }
            else
            {
                MostrarMensajeTemporal("Introduzca un modelo para iniciar");
            }
        }

        /// <summary>
        /// Picks the divisor pair of snp closest to a square, with filas &lt;= columnas. Example
        /// snp=12: i=1 gives 1x12, i=2 gives 2x6, i=3 gives 3x4, then the loop stops because i=4
        /// exceeds √12≈3.46, so the result is 3 rows by 4 columns. A prime such as 7 stays 1x7.
        /// snp=0 never enters the loop and leaves 1 row and 0 columns.
        /// </summary>
        private void CalcularFilasColumnas(int snp, out int filas, out int columnas)
        {
            filas = 1;          // Valor por defecto 
            columnas = snp;     // Si no hay divisor “ideal”, quedará en una sola fila

            // Solo probamos divisores hasta la raíz de snp
            for (int i = 1; i <= Math.Sqrt(snp); i++)
            {
                // Si snp se divide entre i sin sobrar, es un posible divisor
                if (snp % i == 0)
                {
                    // i es un divisor. Su “pareja” será snp / i
                    int divisor1 = i;
                    // The pair is always at least as large as i because i never exceeds √snp. The
                    // check below therefore always holds, and the last pair found wins.
                    int divisor2 = snp / i;

                    // De entre esos divisores, seleccionamos como filas el menor
                    // y como columnas el mayor, de modo que filas <= columnas
                    if (divisor2 >= divisor1)
                    {
                        filas = divisor1;
                        columnas = divisor2;
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing until debeDibujar is set. Cells are numbered row by row from 0. A cell is
        /// gold when it is celdaParpadeante and mostrarColorAlternativo is true, green when its
        /// index is below celdaActual, and Gainsboro otherwise. Example: a 3x4 grid with
        /// celdaActual=5 shows cells 1–5 green.
        /// </summary>
        private void panelCaja_Paint(object sender, PaintEventArgs e)
        {
            if (!debeDibujar) return;

            Graphics g = e.Graphics;
            // The surface is cleared first because every cell is fully redrawn on each paint.
            g.Clear(panelCaja.BackColor);

            // Activar el doble búfer para reducir flicker
            typeof(Panel).InvokeMember("DoubleBuffered",
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.SetProperty,
                null,
                panelCaja,
                new object[] { true });

            // Columnas y filas calculadas previamente
            int filas = Filas;
            // These are the values CalcularFilasColumnas produced in btnIniciar_Click.
            int columnas = Columnas;

            float anchoCelda = (float)panelCaja.Width / columnas;
            float altoCelda = (float)panelCaja.Height / filas;

            for (int fila = 0; fila < filas; fila++)
            {
                for (int col = 0; col < columnas; col++)
                {
                    float x = col * anchoCelda;
                    float y = fila * altoCelda;

                    // 1) Sombra
                    using (Brush brushSombra = new SolidBrush(Color.FromArgb(50, Color.Black)))
                    {
                        // The translucent shadow is shifted 5 px right and down. The fill below is
                        // inset 5 px on every side (size minus 10), which leaves a shadow rim
                        // visible.
                        g.FillRectangle(brushSombra, x + 5, y + 5, anchoCelda, altoCelda);
                    }

                    // 2) Relleno principal
                    Color colorRelleno = Color.Gainsboro; // Por defecto
                    int indiceCelda = fila * columnas + col;

                    if (indiceCelda == celdaParpadeante && mostrarColorAlternativo)
                    {
                        colorRelleno = Color.Gold;
                    }
                    else if (indiceCelda < celdaActual)
                    {
                        colorRelleno = Color.MediumSeaGreen;
                    }

                    using (Brush brushRelleno = new SolidBrush(colorRelleno))
                    {
                        g.FillRectangle(brushRelleno, x + 5, y + 5, anchoCelda - 10, altoCelda - 10);
                    }

                    // 3) Borde redondeado
                    using (System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath())
                    {
                        // Four 10-px arcs, going clockwise from the top-left corner, form the
                        // rounded cell border once CloseFigure joins them.
                        path.AddArc(x, y, 10, 10, 180, 90);
                        path.AddArc(x + anchoCelda - 10, y, 10, 10, 270, 90);
                        path.AddArc(x + anchoCelda - 10, y + altoCelda - 10, 10, 10, 0, 90);
                        path.AddArc(x, y + altoCelda - 10, 10, 10, 90, 90);
                        path.CloseFigure();
                        g.DrawPath(new Pen(Color.DarkGray, 2), path);
                    }

                    // 4) Texto
                    int numeroCelda = indiceCelda + 1;
                    using (Font font = new Font(this.Font.FontFamily, Math.Min(anchoCelda, altoCelda) / 3))
                    using (Brush brushTexto = new SolidBrush(Color.Black))
                    {
                        SizeF tam = g.MeasureString(numeroCelda.ToString(), font);
                        float xTexto = x + (anchoCelda - tam.Width) / 2;
                        float yTexto = y + (altoCelda - tam.Height) / 2;
                        g.DrawString(numeroCelda.ToString(), font, brushTexto, xTexto, yTexto);
                    }
                }
            }
        }




        private void wo_Click(object sender, EventArgs e)
        {
            // Opens the work-order view modally with the current materials and work-order tables.
            dgvWO formWO = new dgvWO(dtMaterials, dtWorkOrder);
            formWO.ShowDialog();
        }

        /// <summary>
        /// Runs ProcesarOrden for Program.modelo and Program.clientem on a worker thread, then acts
        /// on its three-state result back on the UI thread. False disables defect entry and shows
        /// dgvWO, or brings an already open dgvWO forward. True re-enables entry if it was
        /// disabled. Null is reported as a connection error.
        /// </summary>
        private async void UpdateTimer_Tick(object sender, EventArgs e)
        {
            Console.WriteLine("ENTRANDO A CHECAR MACHIN MATERIAL");
            bool? resultado = await Task.Run(() => ProcesarOrden(Program.modelo, Program.clientem));
            Console.WriteLine("SALIENDO DE CHACAR ");
            // primero comparamos contra false
            if (resultado == false)
            {
                txtDefectos.Enabled = false;
                // Application.OpenForms is looked up by the form's Name, so this finds an open
                // dgvWO only if its Name is "dgvWO".
                Form formAbierto = Application.OpenForms["dgvWO"];

                if (formAbierto == null)
                {
                    dgvWO formWO = new dgvWO(dtMaterials, dtWorkOrder);
                    System.Windows.Forms.Timer timerDGVWO = new System.Windows.Forms.Timer();
                    timerDGVWO.Interval = 25000;
                    // The handler closes the dialog and stops its timer after 25000 ms, which is
                    // 25 seconds.
                    timerDGVWO.Tick += (tSender, tEventArgs) =>
                    {
                        formWO.Close();
                        timerDGVWO.Stop();
                    };
                    formWO.SetTimer(timerDGVWO);
                    formWO.ShowDialog();
                }
                else
                {
                    formAbierto.BringToFront();
                }
            }
            // luego true
            else if (resultado == true)
            {
                // When entry is already enabled, nothing is shown, so the toast appears only on
                // the transition from locked to unlocked.
                if (txtDefectos.Enabled)
                {
                }
                else
                {
                    txtDefectos.Enabled = true;
                    MostrarMensajeTemporal("✅ Procediendo con la producción.");
                    txtDefectos.Focus();
                }
            }
            // y null siempre va al final
            else
            {
                MostrarMensajeTemporal("ERROR DE CONEXION A INTERNET");
                Console.WriteLine("⚠️ No se procesó (null)");
            }
        }

        /// <summary>
        /// One-shot timer: it clears picModelo's image and stops itself.
        /// </summary>
        private void timerFoto_Tick(object sender, EventArgs e)
        {
            picModelo.Image = null;
            timerFoto.Stop();

        }

        /// <summary>
        /// Stops both timers and shows Alerta2 modally. Only when that dialog leaves Program.alerta
        /// at "SI" are fecha and hora cleared and timerCodigo restarted. Otherwise both timers stay
        /// stopped.
        /// </summary>
        private void timerCodigo_Tick(object sender, EventArgs e)
        {
            timerCodigo.Stop();
            timerFoto.Stop();
            Alerta2 alerta = new Alerta2();
            alerta.ShowDialog();
            if (Program.alerta == "SI")
            {
                Program.alerta = "";
                fecha = "";
                hora = "";
                timerCodigo.Start();
            }
        }

        private void txtModelo_KeyPress(object sender, KeyPressEventArgs e)
        {
            try
            {
                if (e.KeyChar == Convert.ToChar(Keys.Return))
                {
                }
            }
            catch (Exception)
            {
                MostrarMensajeTemporal("El modelo no existe");
                txtModelo.Text = "";
                txtModelo.Focus();
                txtModelo.Select();
            }
        }

        /// <summary>
        /// Acts only during a running session, meaning a model text is present and btnIniciar is
        /// disabled. After supervisor approval it performs a full reset, including FinalizarSesion,
        /// the work-order tables, the material timer and the date picker. Nothing is saved first:
        /// registrosTemporales is discarded.
        /// </summary>
        private void btnIngeniero_Click(object sender, EventArgs e)
        {

            if (txtModelo.Text != "" && btnIniciar.Enabled == false)
            {
                //Ruta con contraseña
                ModeloCambio cambio = new ModeloCambio("Numero de Nomina de supervisor para reiniciar", 0);
                cambio.ShowDialog();
                if (Program.cambio == "SI")
                {
                    celdaActual = 0;
                    celdaParpadeante = -1;
                    timerCodigo.Stop();
                    timerFoto.Stop();
                    hora = "";
                    id = "";
                    fecha = "";
                    con = 0;
                    picModelo.Visible = false;
                    lblContador.Text = "Contador: " + con.ToString();
                    Program.modelo = "";
                    Program.snp = 0;
                    Program.cambio = "";
                    // Called after the Program model fields are cleared and before the labels are
                    // reset.
                    FinalizarSesion();
                    label11.Text = "0";
                    label12.Text = "0";
                    refreshbtn.Enabled = false;
                    label14.Text = "0.00%";
                    comboBoxModelos.SelectedIndex = -1;
                    comboBoxpintura.SelectedIndex = -1;
                    comboBoxPintores.SelectedIndex = -1;
                    comboBoxpintura.Enabled = false;
                    comboBoxModelos.Enabled = true;
                    _preventiveEmailSent = false;
                    comboBoxPintores.Visible = false;
                    label15.Visible = false;
                    panelDefectos.Visible = false;
                    PanelJPH.Visible = false;
                    if (formZona != null)
                    {
                        formZona.Close();
                        formZona = null;
                    }

                    if (datePicker != null)
                    {
                        datePicker.ClearDate();  // Limpiar solo la selección interna
                    }

                    pictureBoxModelo.Visible = false;
                    pictureBoxModelo.Image = null;
                    timerCodigo.Stop();
                    timerFoto.Stop();
                    listHistorial.Items.Clear();
                    txtDefectos.Visible = false;

                    label2.Visible = false;
                    label5.Visible = false;
                    label6.Visible = false;
                    label7.Visible = false;
                    label8.Visible = false;
                    label9.Visible = false;
                    panelCaja.Visible = false;
                    wo.Enabled = false;
                    btnsi.Visible = false;
                    LimpiarChart();
                    btnIniciar.Enabled = true;
                    txtModelo.Enabled = true;
                    btnEditar.Enabled = true;
                    txtModelo.Text = "";
                    txtModelo.Focus();
                    txtModelo.Select();

                    dtWorkOrder?.Clear();
                    dtMaterials?.Clear();

                    if (updateTimer != null)
                    {
                        updateTimer.Stop();
                    }
                    // The history is dropped without being counted or written, unlike in
                    // GuardarRegistrosEnBaseDeDatos.
                    registrosTemporales.Clear();
                }
            }
        }
    }
}
