using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BelreVex
{
    /// <summary>
    /// Members of MenuOperadorPintura whose bodies were lost; written from their callers and from
    /// the same members of the sibling operator forms (MenuOperadorQA, MenuOperador).
    /// </summary>
    public partial class MenuOperadorPintura
    {
        // Parpadeo. The timer it runs on also drives the clock (Timer_Tick2), so it is left running
        // when the blink ends.
        private void Timer_Tick(object sender, EventArgs e)
        {
            if (parpadeosRestantes > 0)
            {
                mostrarColorAlternativo = !mostrarColorAlternativo;
                parpadeosRestantes--;
            }
            else
            {
                mostrarColorAlternativo = false;
            }
        }

        /// <summary>
        /// Runs from KeyDown and so sees the pre-key text. It only acts when the box already holds
        /// exactly two digits. Unlike the KeyPress path, it does not check or set puedeRegistrarOK.
        /// </summary>
        private void txtDefectos_TextChanged(object sender, EventArgs e)
        {
            if (txtDefectos.Text.Length == 2 && int.TryParse(txtDefectos.Text, out int codigo))
            {
                if (mapaDefectos.ContainsKey(codigo))
                {
                    string defecto = mapaDefectos[codigo];
                    if (esModelo && defecto.Equals("Daño", StringComparison.OrdinalIgnoreCase))
                    {
                        if (formZona != null)
                        {
                            _ = Task.Run(async () =>
                            {
                                for (int i = 0; i < 3; i++)
                                {
                                    formZona.Invoke((MethodInvoker)(() => formZona.Opacity = 0.5));
                                    await Task.Delay(100);
                                    formZona.Invoke((MethodInvoker)(() => formZona.Opacity = 1.0));
                                    await Task.Delay(100);
                                }
                            });
                        }
                        else
                            MostrarSeleccionZona(null, txtDefectos, mapaDefectos);

                        txtDefectos.Clear();
                        txtDefectos.Focus();
                        return;
                    }
                    txtDefectos.Text = defecto;
                    txtDefectos.SelectionStart = txtDefectos.Text.Length;
                    Next();
                }
                else
                {
                    MostrarMensajeTemporal("No existe un defecto con ese número.");
                    txtDefectos.Clear();
                }
            }
        }

        /// <summary>
        /// Fills panelDefectos with one numbered button per DefectoPaint row. The number typed in
        /// txtDefectos and the button caption both come from the same counter (mapaDefectos).
        /// "Daño (zona)" rows are skipped without a zoned model; with one they get a number but
        /// no button, and are reached through MostrarSeleccionZona.
        /// </summary>
        private void LoadDefectos()
        {
            DataTable dt = ConsultaModeloPintura.GetDefectos();
            if (dt.Rows.Count == 0) return;

            panelDefectos.Controls.Clear();
            mapaDefectos.Clear();
            panelDefectos.AutoScroll = true;
            panelDefectos.Padding = new Padding(10);

            int spacing = 15;
            int columns = 6;
            int buttonWidth = (panelDefectos.ClientSize.Width - (spacing * (columns - 1)) - panelDefectos.Padding.Left - panelDefectos.Padding.Right) / columns;
            int buttonHeight = 60;
            int marginY = 10;
            int index = 0;
            int defectoContador = 1;

            foreach (DataRow row in dt.Rows)
            {
                string nombre = row["NombreDefecto"].ToString();
                bool esRetrabajo = nombre == "Retrabajo" || nombre.StartsWith("Pulido", StringComparison.OrdinalIgnoreCase);
                bool isZonaDano = nombre.StartsWith("Daño (", StringComparison.OrdinalIgnoreCase) && nombre.EndsWith(")");
                if (!esModelo && isZonaDano) continue;

                mapaDefectos[defectoContador] = nombre;
                Button btnDefecto = new Button
                {
                    Text = $"{defectoContador}-{nombre}",
                    Width = buttonWidth,
                    Height = buttonHeight,
                    BackColor = esRetrabajo ? Color.Orange : Color.FromArgb(30, 144, 255),
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("Arial", 10, FontStyle.Bold),
                    Padding = new Padding(5)
                };
                btnDefecto.FlatAppearance.BorderSize = 0;
                defectoContador++;

                btnDefecto.Click += (s, e) =>
                {
                    if (esModelo && nombre.Equals("Daño", StringComparison.OrdinalIgnoreCase))
                    {
                        if (formZona == null)
                            MostrarSeleccionZona(btnDefecto, txtDefectos, mapaDefectos);
                        txtDefectos.Clear();
                        txtDefectos.Focus();
                        return;
                    }
                    txtDefectos.Text = nombre;
                    Next();
                    txtDefectos.Focus();
                };

                if (esModelo && isZonaDano) continue;

                btnDefecto.Location = new Point((index % columns) * (buttonWidth + spacing), marginY + (index / columns) * (buttonHeight + spacing));
                panelDefectos.Controls.Add(btnDefecto);
                index++;
            }
        }

        /// <summary>
        /// Active alert addresses (Correos.activo = 1). Any database error returns an empty list,
        /// which SendPreventiveEmail treats as no recipients.
        /// </summary>
        private List<string> GetEmailsFromDb()
        {
            var emails = new List<string>();
            try
            {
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
            return emails;
        }

        /// <summary>
        /// Called by DefectoManager.GraficarDefectos when the GP12 pass rate is under the line's
        /// target after at least 100 parts: shows the blinking warning panel and, for a model with
        /// mail enabled (Program.correostat = 1), sends the preventive mail once per part, operator
        /// and line within the cooldown.
        /// </summary>
        private void MOSTRARPANELWARNING(PreventiveInfo info)
        {
            if (_warningPanel == null)
            {
                // Over the top of the model picture, so the model, line and defect inputs stay usable.
                _warningPanel = new Panel { Bounds = new Rectangle(pictureBoxModelo.Left, pictureBoxModelo.Top, panelCaja.Right - pictureBoxModelo.Left, 70), BackColor = Color.Red, Visible = false };
                _warningLabel = new Label
                {
                    Dock = DockStyle.Fill,
                    ForeColor = Color.White,
                    Font = new Font("Segoe UI", 13, FontStyle.Bold),
                    TextAlign = ContentAlignment.MiddleCenter
                };
                _warningPanel.Controls.Add(_warningLabel);
                Controls.Add(_warningPanel);
                _warningTimer = new Timer { Interval = 500 };
                _warningTimer.Tick += (s, e) =>
                {
                    _warningToggle = !_warningToggle;
                    _warningPanel.BackColor = _warningToggle ? Color.DarkRed : Color.Red;
                };
            }

            _warningLabel.Text = $"⚠ DPR {info.DPR:F2}% BAJO OBJETIVO — {info.NumeroParte} / {info.Linea} (OK {info.OK}, NG {info.NG})";
            _warningPanel.Visible = true;
            _warningPanel.BringToFront();
            if (!_warningTimer.Enabled) _warningTimer.Start();

            string key = $"{info.NumeroParte}|{info.Operador}|{info.Linea}";
            bool enfriando = key == _lastWarnKey && DateTime.Now - _lastWarnEmailAt < _warnCooldown;
            if (Program.correostat == 1 && !_preventiveEmailSent && !enfriando)
            {
                _preventiveEmailSent = true;
                _lastWarnKey = key;
                _lastWarnEmailAt = DateTime.Now;
                _ = SendPreventiveEmail(info);
            }
        }

        /// <summary>
        /// Hides the warning panel once the pass rate is back on target (or the data is too few).
        /// </summary>
        private void OCULTARPANELWARNING()
        {
            if (_warningTimer != null) _warningTimer.Stop();
            if (_warningPanel != null) _warningPanel.Visible = false;
            _warningToggle = false;
        }
    }
}
