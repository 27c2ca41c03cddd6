/*
 * Refreshes this shift's production figures from MySQL into label11, label12 and label14. It also
 * builds the grid of defect buttons and, for "Daño (...)" zones, a floating selection form, and it
 * steers keyboard focus between the entry boxes. The mode flags on Program decide which tables are
 * read and which defects are shown. LoadDefectos fills mapaDefectos and the esModelo field, and
 * the button click handlers later read both. MostrarSeleccionZona stores its form in formZona so a
 * later click can reuse it. StartReconnectWatcher polls the database until a connection opens,
 * then re-enables txtCodigo.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BelreVex.Classes_Modelo_labels;
using ZXing;
using System.Drawing.Imaging;
using System.Data.SqlClient;
using System.Drawing.Printing;
using System.Management;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using MySql.Data.MySqlClient;
using static BelreVex.MenuOperadorAlvitor;

namespace BelreVex
{
    public partial class MenuOperadorAlvitor
    {
        /// <summary>
        /// Fills label11 and label12 with two counts and label14 with a percentage for the current
        /// 07:00-to-07:00 shift. Which tables it reads depends on Program.ensam_inspeccion, then
        /// Program.inspeccion. If neither flag is "SI", nothing is queried and the labels keep
        /// their values.
        /// </summary>
        private async Task ActualizarConteoLabels()
        {
            try
            {
                var codigoQR = Program.modelo;
                var estacion = Program.estacion;    // estación pasada por Program

                // ──────────────────────────────────────────────
                // Calculamos el rango "hoy" –> [hoy 07:00 , mañana 07:00)
                var ahora = DateTime.Now;
                var hoy7 = ahora.Date.AddHours(7);
                // Before 07:00 the shift started yesterday at 07:00. For example, at 05:30 on the
                // 10th the range is the 9th 07:00 to the 10th 07:00, and at 08:00 on the 10th it
                // is the 10th 07:00 to the 11th 07:00.
                var inicio = ahora < hoy7 ? hoy7.AddDays(-1) : hoy7;
                var fin = inicio.AddDays(1);
                // ──────────────────────────────────────────────

                if (Program.ensam_inspeccion == "SI")
                {
                    using (var conn = Conexion.ObtenerConexion())
                    {
                        await conn.OpenAsync();

                        // 1) Obtener el total de Reporte en el turno
                        int totalReport;
                        using (var cmd1 = conn.CreateCommand())
                        {
                            // Fecha and Hora are stored separately and joined into one datetime
                            // before comparing. BETWEEN includes both ends, so a row stamped
                            // exactly at fin is counted.
                            cmd1.CommandText = @"
                    SELECT COUNT(*) 
                      FROM Reporte
                     WHERE CodigoQR    = @codigo
                       AND numestacion = @estacion
                       AND STR_TO_DATE(CONCAT(Fecha,' ',Hora), '%Y-%m-%d %H:%i:%s')
                           BETWEEN @inicio AND @fin;
                ";
                            cmd1.Parameters.AddWithValue("@codigo", codigoQR);
                            cmd1.Parameters.AddWithValue("@estacion", estacion);
                            cmd1.Parameters.AddWithValue("@inicio", inicio);
                            cmd1.Parameters.AddWithValue("@fin", fin);

                            // The ?? 0 covers a null scalar. Convert.ToInt32 accepts the 64-bit
                            // COUNT result.
                            totalReport = Convert.ToInt32(await cmd1.ExecuteScalarAsync() ?? 0);
                            label11.Text = totalReport.ToString();
                        }

                        // 2) Obtener el total de Registro_Defecto en el turno
                        int totalDefects;
                        using (var cmd2 = conn.CreateCommand())
                        {
                            // IFNULL turns the SUM of no rows into 0, so the conversion below
                            // never sees DBNull.
                            cmd2.CommandText = @"
                    SELECT IFNULL(SUM(CantidadDefecto),0)
                      FROM Registro_Defecto
                     WHERE NoParte      = @codigo
                       AND numestacion = @estacion
                       AND STR_TO_DATE(CONCAT(Fecha,' ',Hora), '%Y-%m-%d %H:%i:%s')
                           BETWEEN @inicio AND @fin;
                ";
                            cmd2.Parameters.AddWithValue("@codigo", codigoQR);
                            cmd2.Parameters.AddWithValue("@estacion", estacion);
                            cmd2.Parameters.AddWithValue("@inicio", inicio);
                            cmd2.Parameters.AddWithValue("@fin", fin);

                            totalDefects = Convert.ToInt32(await cmd2.ExecuteScalarAsync() ?? 0);
                            label12.Text = totalDefects.ToString();
                        }

                        // The divisor is reports plus defect quantity. With 40 reports and 10
                        // defects, dpr = 40 / 50 = 0.8, which shows as 80.00% in Chartreuse.
                        int okCount = totalReport + totalDefects;
                        double dpr = okCount > 0 ? (double)totalReport / okCount : 0.0;

                        // At 80% or above the text is green; below it is red. When both totals are
                        // 0, dpr is 0.0 and shows 0.00% in red.
                        if ((dpr * 100) >= 80)
                        {
                            label14.ForeColor = Color.Chartreuse;
                        }
                        else
                        {
                            label14.ForeColor = Color.FromArgb(255, 0, 0);
                        }

                        label14.Invalidate();
                        label14.Text = (dpr * 100).ToString("0.00") + "%";
                    }
                }
                else if (Program.inspeccion == "SI")
                {
                    // Abrimos conexión
                    using (var conn = Conexion.ObtenerConexion())
                    {
                        await conn.OpenAsync();

                        // 1) Obtenemos NombreModelo para albergar en ReportePaint
                        string sqlModelo = @"
    SELECT NombreModelo
      FROM ModeloPaint
     WHERE numpart LIKE @filtro
        OR numpart LIKE @filtro2
     LIMIT 1;
";


                        string nombreModelo;
                        // Finds the model name for the part by matching either Program.modelo or
                        // Program.clientem anywhere inside numpart. Only the first match is used.
                        using (var cmdM = new MySqlCommand(sqlModelo, conn))
                        {


                            cmdM.Parameters.AddWithValue("@filtro", "%" + Program.modelo + "%");
                            cmdM.Parameters.AddWithValue("@filtro2", "%" + Program.clientem + "%");
                            using (var reader = await cmdM.ExecuteReaderAsync())
                            {
                                // With no matching model, all three labels show "N/A" and the
                                // method returns. The using blocks still close the reader and the
                                // connection.
                                if (!await reader.ReadAsync())
                                {
                                    // No lo encontró: limpiamos los LABELS y salimos
                                    label11.Text = label12.Text = label14.Text = "N/A";
                                    return;
                                }
                                nombreModelo = reader.GetString(0);
                            }
                        }

                        // 2) Sacamos conteos OK/NG de ReportePaint en rango ·07:00–07:00·
                        DateTime now = DateTime.Now;
                        // Si la hora actual es antes de las 07:00, tomamos ayer 07:00→hoy 07:00
                        if (now.TimeOfDay < TimeSpan.FromHours(7))
                        {
                            // Recomputes the same shift window as at the top of the method, using
                            // the same before-07:00 rule.
                            inicio = now.Date.AddDays(-1).AddHours(7);
                            fin = now.Date.AddHours(7);
                        }
                        else
                        {
                            // Si ya pasó las 07:00, tomamos hoy 07:00→mañana 07:00
                            inicio = now.Date.AddHours(7);
                            fin = inicio.AddDays(1);
                        }

                        string sqlReporte = @"
            SELECT
              IFNULL(SUM(OK),0) AS TotalOK,
              IFNULL(SUM(NG),0) AS TotalNG
            FROM ReportePaint
            WHERE CodPieza = @modelo
              AND STR_TO_DATE(CONCAT(Fecha, ' ', Hora), '%Y-%m-%d %H:%i:%s')
                  BETWEEN @inicio AND @fin;
        ";

                        int totalOK = 0;
                        int totalNG = 0;

                        using (var cmdR = new MySqlCommand(sqlReporte, conn))
                        {
                            cmdR.Parameters.AddWithValue("@modelo", nombreModelo);
                            // Here the bounds are sent as "yyyy-MM-dd HH:mm:ss" strings, which is
                            // the same format STR_TO_DATE produces on the column side.
                            cmdR.Parameters.AddWithValue("@inicio", inicio.ToString("yyyy-MM-dd HH:mm:ss"));
                            cmdR.Parameters.AddWithValue("@fin", fin.ToString("yyyy-MM-dd HH:mm:ss"));

                            using (var r = await cmdR.ExecuteReaderAsync())
                            {
                                if (await r.ReadAsync())
                                {
                                    // A missing row or a NULL column leaves the count at 0.
                                    totalOK = r.IsDBNull(0) ? 0 : r.GetInt32(0);
                                    totalNG = r.IsDBNull(1) ? 0 : r.GetInt32(1);
                                }
                            }
                        }

                        // 3) Actualizamos labels de OK y NG
                        label11.Text = totalOK.ToString();
                        label12.Text = totalNG.ToString();

                        // 4) Calculamos Rendimiento = OK / (OK + NG)
                        int suma = totalOK + totalNG;
                        // Yield is OK / (OK + NG). For example, 45 OK and 5 NG give 0.9, which
                        // shows as 90.00% in green. With no rows the yield is 0.0.
                        double rendimiento = suma > 0
                                             ? (double)totalOK / suma
                                             : 0.0;

                        // 5) Aplicamos color según umbral 80%
                        if ((rendimiento * 100) >= 80)
                            label14.ForeColor = Color.Chartreuse;
                        else
                            label14.ForeColor = Color.FromArgb(255, 0, 0);

                        // 6) Mostramos porcentaje con 2 decimales
                        label14.Text = (rendimiento * 100).ToString("0.00") + "%";
                    }
                }
            }
            catch (TimeoutException tex)
            {
                // Failures are only written to the console. The labels keep whatever they last
                // showed.
                Console.WriteLine("[Timeout] " + tex.Message);
            }
            catch (InvalidOperationException ioex)
            {
                Console.WriteLine("[InvalidOp] " + ioex.Message);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error actualizando labels: " + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds panelDefectos with one button per defect from the defecto table, records the
        /// number-to-name mapping in mapaDefectos and wires each button's hover and click
        /// behaviour. In inspection mode, "Daño (...)" zone defects are either dropped or kept only
        /// in the map, depending on esModelo.
        /// </summary>
        private void LoadDefectos()
        {
            // Verificar si el inspeccion esta en SI
            if (Program.inspeccion == "SI")
            {
                defecto = ConsultaModelo.GetDefectos();

            }
            else
            {
                defecto = ConsultaModelo.GetDefectosensa("");

            }
            // When the query returns no rows, the panel and its existing buttons are left
            // untouched.
            if (defecto.Rows.Count > 0)
            {
                panelDefectos.Controls.Clear();
                panelDefectos.AutoScroll = true;
                panelDefectos.Padding = new Padding(10);
                int panelWidth = panelDefectos.ClientSize.Width;
                int padding = 15;
                int buttonsPerRow;
                if (Program.inspeccion == "SI")
                {
                    buttonsPerRow = 6;
                }
                else
                {
                    buttonsPerRow = 3;
                }
                // Divides the usable width between the buttons after subtracting the gaps and the
                // panel padding. For an 800-pixel panel with 6 per row: (800 - 75 - 20) / 6 = 117.
                // With 3 per row: (800 - 30 - 20) / 3 = 250.
                int buttonWidth = (panelWidth - (padding * (buttonsPerRow - 1)) - panelDefectos.Padding.Left - panelDefectos.Padding.Right) / buttonsPerRow;
                int buttonHeight = 60;
                int startY = 10;

                int visibleIndex = 0;
                // i is the number shown on a button and used as the map key. visibleIndex counts
                // only the buttons actually placed in the panel, so the two can differ.
                int i = 1;

                foreach (DataRow row in defecto.Rows)
                {
                    Button btnDefecto = new Button();
                    btnDefecto.Text = string.Format("{0}-{1}", i, row["NombreDefecto"].ToString());
                    btnDefecto.Width = buttonWidth;
                    btnDefecto.Height = buttonHeight;
                    // The text always contains the hyphen added by the format, so partes has at
                    // least two items. partes[1] holds only the name up to any further hyphen
                    // inside it.
                    string[] partes = btnDefecto.Text.Split('-');
                    if (partes[1] == "Retrabajo" || partes[1].StartsWith("Pulido", StringComparison.OrdinalIgnoreCase))
                    {
                        btnDefecto.BackColor = Color.Orange;
                    }
                    else
                        btnDefecto.BackColor = Color.FromArgb(30, 144, 255);
                    // filtro por clave:
                    string desc = Program.descripcion; // descripción con el número de parte
                    bool coincide = true;
                    if (Program.inspeccion == "SI")
                    {

                        // Sets the shared esModelo field to true when the part description
                        // contains any NumParteClave from Numimg, ignoring case. This method never
                        // sets it back to false.
                        foreach (DataRow rowIMg in Numimg.Rows)
                        {
                            if (desc != null && desc.IndexOf(rowIMg["NumParteClave"].ToString(), StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                esModelo = true;
                                break;
                            }
                        }
                        // Matches zone defects written as "Daño (" ... ")". Outside inspection
                        // mode coincide stays true, but it is never used there.
                        coincide = partes.Length > 1
                             && partes[1].StartsWith("Daño (", StringComparison.OrdinalIgnoreCase)
                             && partes[1].EndsWith(")");

                        // Without a matching model, zone defects are skipped before i is
                        // incremented. They get no map entry, and the next defect reuses their
                        // number.
                        if (!esModelo && coincide)
                        {
                            continue;
                        }
                    }
                    // The indexer overwrites an existing key. The map is not cleared here, so keys
                    // above the new highest number keep entries from earlier loads.
                    mapaDefectos[i] = row["NombreDefecto"].ToString(); // Guarda el mapeo
                    i++;
                    btnDefecto.ForeColor = Color.White;
                    btnDefecto.FlatStyle = FlatStyle.Flat;
                    btnDefecto.FlatAppearance.BorderSize = 0;
                    btnDefecto.Font = new Font("Arial", 10, FontStyle.Bold);
                    btnDefecto.Padding = new Padding(5);
                    btnDefecto.FlatAppearance.BorderSize = 0;

                    // --- 3) EVENTOS DE EFECTO VISUAL ---
                    btnDefecto.MouseEnter += (sender, e) =>
                    {
                        btnDefecto.BackColor = Color.FromArgb(70, 130, 180);
                        btnDefecto.ForeColor = Color.Yellow;
                    };
                    // partes, btnDefecto and defectoc are declared inside the loop body, so each
                    // button's handlers capture their own row's values.
                    btnDefecto.MouseLeave += (sender, e) =>
                    {
                        if (partes[1] == "Retrabajo" || partes[1].StartsWith("Pulido", StringComparison.OrdinalIgnoreCase))
                        {
                            btnDefecto.BackColor = Color.Orange;
                        }
                        else
                            btnDefecto.BackColor = Color.FromArgb(30, 144, 255);
                        btnDefecto.ForeColor = Color.White;
                    };
                    string defectoc = partes[1].Trim();
                    // A click on the plain "Daño" defect of a matching model opens or highlights
                    // the zone form instead of recording anything. Every other click records the
                    // defect and advances.
                    btnDefecto.Click += async (sender, e) =>
                    {
                        if (Program.inspeccion == "SI")
                        {


                            // Si estamos en un modelo, y el defecto es "Daño" exacto
                            if (esModelo && defectoc.Equals("Daño", StringComparison.OrdinalIgnoreCase))
                            {
                                // reutilizamos si ya está abierto
                                if (formZona != null)
                                {
                                    // parpadeo en segundo plano
                                    Task.Run(() =>
                                    {
                                        // Flashes the existing zone form three times, 100 ms at
                                        // half opacity and then 100 ms full, for about 600 ms.
                                        // Invoke marshals each opacity change onto the form's UI
                                        // thread.
                                        for (int b = 0; b < 3; b++)
                                        {
                                            formZona.Invoke((MethodInvoker)(() => formZona.Opacity = 0.5));
                                            Thread.Sleep(100);
                                            formZona.Invoke((MethodInvoker)(() => formZona.Opacity = 1));
                                            Thread.Sleep(100);
                                        }
                                    });
                                }
                                else
                                    MostrarSeleccionZona(btnDefecto, txtCodigo, mapaDefectos);


                                // preparar para la siguiente zona
                                txtCodigo.Clear();
                                // The zone path returns here, so no defect is inserted and Next()
                                // is not called. The zone form's buttons fill in the text instead.
                                txtCodigo.Focus();

                                return;
                            }
                        }



                        // The trimmed defect name becomes the code that is recorded, with the part
                        // description and the current date and time taken as separate strings.
                        if (partes.Length > 1)
                        {
                            txtCodigo.Text = partes[1].Trim();
                        }
                        string pn = Program.descripcion;          // número de parte
                        string f = DateTime.Now.ToString("yyyy-MM-dd"); // fecha actual
                        string h = DateTime.Now.ToString("HH:mm:ss");  // hora actual
                        string codigo = txtCodigo.Text;               // defecto seleccionado

                        // registrar el defecto en segundo plano
                        try { await ConsultaReporte.InsertarProcesadaDefectosAsync(pn, f, h, codigo); }
                        catch (Exception ex) { MessageBox.Show("No se pudo registrar el defecto: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                        // Next() runs whether or not the insert succeeded. A failure is only
                        // reported in the message box.
                        Next();
                        txtCodigo.Focus();
                    };
                    if (Program.inspeccion == "SI")
                    {
                        // With a matching model, zone defects keep their map entry and number but
                        // get no panel button. They appear only in the floating zone form.
                        if (esModelo && coincide)
                        {
                            continue;
                        }
                    }
                    // Places buttons row by row. With 3 per row, visibleIndex 4 gives col 1 and
                    // row 1, so x = buttonWidth + 15 and y = 10 + 75 = 85.
                    int col = visibleIndex % buttonsPerRow;
                    int row1 = visibleIndex / buttonsPerRow;
                    int x = col * (buttonWidth + padding);
                    int y = startY + row1 * (buttonHeight + padding);
                    btnDefecto.Location = new Point(x, y);
                    panelDefectos.Controls.Add(btnDefecto);
                    visibleIndex++;
                }
            }
        }

        /// <summary>
        /// Muestra un formulario flotante con los botones de zona de daño en dos columnas.
        /// </summary>
        public void MostrarSeleccionZona(
        Button btnDefecto,
        TextBox txtDefectos,
        Dictionary<int, string> mapaDefectos)
        {
            // Parámetros de layout
            int btnW = 120, btnH = 40;
            // Two 120-pixel buttons with 2-pixel margins take 248 pixels. Adding the 10 pixels of
            // flow padding and 10 of panel padding gives 268, which fits the 270-pixel form.
            int margin = 2;
            int cols = 2;
            int formWidth = 270;

            // ── FILTRAR SÓLO LOS DEFECTOS CON PATRÓN "Daño (...)" ──
            var defAfilt = mapaDefectos
                .Where(d => d.Value.StartsWith("Daño (", StringComparison.OrdinalIgnoreCase)
                         && d.Value.EndsWith(")"))
                .ToList();

            int totalZonas = defAfilt.Count;
            // For example, 5 zones in 2 columns need Math.Ceiling(2.5) = 3 rows.
            int rows = (int)Math.Ceiling(totalZonas / (double)cols);

            // The panel scrolls only when the rows exceed 170 / 40 = 4 by integer division, that
            // is, from 9 zones upward.
            int formHeight = 170;

            // Crear el formulario flotante
            formZona = new Form()
            {
                Text = "Seleccionar Daño",
                Size = new Size(formWidth, formHeight),
                StartPosition = FormStartPosition.Manual,
                FormBorderStyle = FormBorderStyle.None,
                ShowInTaskbar = false,
                TopMost = true,
                BackColor = Color.FromArgb(40, 40, 40)
            };

            // Panel con scroll para meter los botones
            var panel = new Panel()
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(60, 60, 60),
                Padding = new Padding(5),
                AutoScroll = rows > (formHeight / btnH)  // ajusta conforme a cuántas filas caben
            };

            // FlowLayoutPanel para auto-acomodar botones en columnas
            var flow = new FlowLayoutPanel()
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Padding = new Padding(5),
                BackColor = Color.Transparent
            };


            // Each button shows the shared map number and the zone name, for example "7 - Daño
            // (Z3)".
            foreach (var defecto in defAfilt)
            {
                var btnZona = new Button()
                {
                    Text = $"{defecto.Key} - {defecto.Value}",
                    Width = btnW,
                    Height = btnH,
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("Arial", 10, FontStyle.Bold),
                    Padding = new Padding(2),
                    Margin = new Padding(margin, margin, margin, margin),

                    BackColor = Color.FromArgb(50, 150, 255), // Azul base
                    FlatAppearance =
            {
                BorderSize = 1,
                BorderColor = Color.White
            }
                };

                // ———> Agregar resaltado suave al pasar el mouse
                btnZona.MouseEnter += (sender, e) =>
                {
                    btnZona.BackColor = Color.FromArgb(70, 180, 255); // Azul cian al pasar
                    btnZona.ForeColor = Color.Yellow;                 // Letra amarilla para destacar
                };
                btnZona.MouseLeave += (sender, e) =>
                {
                    btnZona.BackColor = Color.FromArgb(50, 150, 255); // Regresar al azul original
                    btnZona.ForeColor = Color.White;
                };
                btnZona.Click += (sender, e) =>
                {
                    // Choosing a zone puts its full name into the text box that was passed in and
                    // gives that box focus. Nothing is inserted here.
                    txtDefectos.Text = defecto.Value;  // ejemplo: "Daño (Z3)"
                    string pn = Program.descripcion;
                    string f = DateTime.Now.ToString("yyyy-MM-dd");
                    string h = DateTime.Now.ToString("HH:mm:ss");
                    string i = txtCodigo.Text;
                    txtDefectos.Focus();
                };

                // Finalmente, agregas el botón al FlowLayoutPanel en lugar del Panel normal
                flow.Controls.Add(btnZona);
            }


            // Ensamblar todo
            panel.Controls.Add(flow);
            formZona.Controls.Add(panel);

            // StartPosition is Manual, so this fixed point is where the borderless, topmost form
            // appears.
            formZona.Location = new Point(530, 530);
            // The form is kept in formZona, which the "Daño" click handler checks before opening
            // another one.
            formZona.Show();
        }

        private void ensamble_ins_SelectedIndexChanged(object sender, EventArgs e)
        {

        }

        private void ensamble_inse_SelectedIndexChanged(object sender, EventArgs e)
        {

        }

        private void comboBoxModelos_SelectedIndexChanged(object sender, EventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected, and SelectedItem would then be null.
            if (comboBoxModelos.SelectedIndex != -1)
            {
                txtModelo.Text = comboBoxModelos.SelectedItem.ToString();
            }
        }

        private void txtCodigo_Leave(object sender, EventArgs e)
        {
            // Keeps focus in txtCodigo while both txtModelo and txtCodigoWO are disabled.
            if (!txtModelo.Enabled && !txtCodigoWO.Enabled)
            {
                txtCodigo.Focus();
            }
            // When both txtCodigo and txtModelo are enabled, focus moves on to txtModelo. This
            // check runs independently of the one above.
            if (txtCodigo.Enabled && txtModelo.Enabled)
            {
                txtModelo.Select();
                txtModelo.Focus();
            }
        }

        private void txtModelo_Leave(object sender, EventArgs e)
        {
            if (txtCodigo.Enabled || txtCodigoWO.Enabled)
            {
            }
            else
            {
                if (txtCodigo.Enabled && txtModelo.Enabled)
                {
                    txtModelo.Select();
                    txtModelo.Focus();
                }
            }
        }

        /// <summary>
        /// Polls the database once a second until a connection opens, then re-enables txtCodigo.
        /// Because the handler is attached only when the timer is first created, repeated calls do
        /// not stack handlers.
        /// </summary>
        private void StartReconnectWatcher()
        {
            // Si ya estaba creado, solo reinicia; si no, lo crea.
            if (_reconnectTimer == null)
            {
                _reconnectTimer = new System.Windows.Forms.Timer { Interval = 1000 };
                _reconnectTimer.Tick += (s, e) =>
                {
                    try
                    {
                        // A WinForms timer ticks on the UI thread, so each open attempt blocks the
                        // interface while it runs.
                        using (var conn = Conexion.ObtenerConexion())
                        {
                            conn.Open();
                            conn.Close();
                        }
                        // The timer stops only after a successful open. Every failure is swallowed
                        // and the next tick tries again.
                        _reconnectTimer.Stop();
                        txtCodigo.Enabled = true;
                        MostrarMensajeTemporal("✅ Conexión restablecida. Puede seguir escaneando.", 3);
                    }
                    catch
                    {
                        // sigue fallando...
                    }
                };
            }
            // Also restarts a timer that an earlier success had stopped.
            _reconnectTimer.Start();
        }


    }
}
