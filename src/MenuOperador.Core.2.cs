/*
 * Rebuilds the operator's box state when a station starts, and sets up the multi-part surface
 * where several slots run side by side. CargarEstadoCajaDesdeDB merges recent Reporte rows from
 * MySQL with processed records from ConsultaReporte into registrosTemporales. It keeps only an
 * unbroken run of positions from 1 and decides whether a full box stays open or restarts. It then
 * redraws the chart, cells and counter. SetupMultiPartMode builds the input panel, slot selectors
 * and grid, and moves txtCodigo into that panel. The checked selectors feed GetSelectedRoles and
 * EnsureSelectedSlotsHaveAssignments, which blocks start until every selected slot has a connected
 * keyboard or scanner.
 */
#region Using
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using BelreVex.Classes_Modelo_labels;
using MySql.Data.MySqlClient; // Para la conexión a la base de datos
using System.Data.SqlClient;
using BelreVex.Operador;

using System.Collections.Concurrent;

using Sharp7;
using BelreVex.Supervision;



using BelreVex.ad;
using BelreVex.OF;
using BelreVex.Inspeccion;
using BelreVex.ConfigTFT;


using BelreVex.Drain;
using BelreVex.Relabel;
using BelreVex.reimpresion;
using BelreVex.Core.PLC;
#endregion
namespace BelreVex
{
    public partial class MenuOperador : BaseScaledForm
    {
        /// <summary>
        /// Restores how many positions of the current box are already filled for Program.modelo,
        /// Program.WO and Program.estacion. It sets registrosTemporales, estadoCeldas, celdaActual,
        /// con and the chart from that result. Any exception is only logged and swallowed, so the
        /// state stays as far as it got before the failure.
        /// </summary>
        public void CargarEstadoCajaDesdeDB()
        {
            try
            {
                // Cleared first, so an exception raised before the final list is built leaves an
                // empty box instead of entries from a previous model.
                registrosTemporales.Clear();
                var registrosDb = new List<Registro>();
                // Stays true only if the whole MySQL read finishes. It gates the full-box rule
                // further down, so a release seen only in processed records counts just when
                // Reporte was really checked.
                bool mysqlLeido = true;

                // Inner try so a MySQL failure does not stop the merge. Rows already added to
                // registrosDb before the failure are kept and still used.
                try
                {
                using (MySqlConnection conexion = Conexion.ObtenerConexion())
                {
                    conexion.Open();

                    // Newest rows come first, and LIMIT is bound to Program.snp, so at most one
                    // box's worth of Reporte rows is read.
                    string query = @"SELECT Id, NoLugarEnCaja, numidpart, Fecha, Hora, WorkOrder
                 FROM Reporte 
                 WHERE CodigoQR = @modelo 
                   AND WorkOrder = @wo 
                   AND numestacion = @estacion 
                 ORDER BY Id DESC 
                 LIMIT @limite";

                    using (MySqlCommand cmd = new MySqlCommand(query, conexion))
                    {
                        cmd.Parameters.AddWithValue("@modelo", Program.modelo);
                        cmd.Parameters.AddWithValue("@wo", Program.WO);
                        cmd.Parameters.AddWithValue("@estacion", Program.estacion);
                        cmd.Parameters.AddWithValue("@limite", Program.snp);

                        using (MySqlDataReader reader = cmd.ExecuteReader())
                        {

                            while (reader.Read())
                            {
                                int id = reader.GetInt32("Id");
                                int posicion = reader.GetInt32("NoLugarEnCaja");
                                // Nullable text columns become empty strings, so later code never
                                // sees DBNull.
                                string numSerie = reader.IsDBNull(reader.GetOrdinal("numidpart")) ? "" : reader.GetString("numidpart");
                                string fecha = reader.IsDBNull(reader.GetOrdinal("Fecha")) ? "" : reader.GetString("Fecha");
                                string hora = reader.IsDBNull(reader.GetOrdinal("Hora")) ? "" : reader.GetString("Hora");
                                string wo = reader.IsDBNull(reader.GetOrdinal("WorkOrder")) ? "" : reader.GetString("WorkOrder");

                                // Si ya tenemos registros y vemos que la posición no incrementa continua, paramos
                                // (Como lees DESC invertido pero esperamos ver una continuación descendente en posición 
                                // a partir de la ultima posición)
                                if (registrosDb.Count > 0 && posicion > registrosDb.Last().NoLugarEnCaja)
                                {
                                    break;
                                }

                                // A blank serial is kept as a null Parametro rather than an empty
                                // string, matching what is done for processed records below.
                                string parametro = string.IsNullOrWhiteSpace(numSerie) ? null : numSerie;

                                // NumSerie receives the model code and the numidpart value goes
                                // into Parametro. Id and IdInsertado both take the Reporte Id.
                                registrosDb.Add(new Registro
                                {
                                    Id = id,
                                    IdInsertado = id,
                                    NumSerie = Program.modelo,
                                    NoLugarEnCaja = posicion,
                                    Parametro = parametro,
                                    Fecha = fecha,
                                    Hora = hora,
                                    WorkOrder = wo
                                });
                                Console.WriteLine($"[CARGA DB] Lugar: {posicion} | Parametro: {numSerie}");
                            }
                        }
                    }
                }
                }
                catch (Exception exMysql)
                {
                    mysqlLeido = false;
                    Console.WriteLine("Error al leer caja desde MySQL, se usa solo SQLite: " + exMysql.Message);
                }
                // Second source: processed records for the same work order, model and station, up
                // to four boxes' worth (snp * 4), so the current box can still be found behind
                // older entries.
                var registrosProcesadas = ConsultaReporte.ObtenerProcesadasCaja(
                    Program.WO,
                    Program.modelo,
                    Program.estacion,
                    Program.snp * 4);
                var registrosProcesadasCaja = new List<Registro>();
                var posicionesProcesadasVistas = new HashSet<int>();

                // Walks newest first and takes each position once, so the newest record wins.
                // Positions outside 1..snp are skipped, and the walk ends once position 1 is
                // taken. Example with snp 10 and positions 3,2,1,10,9 by descending Id: it keeps
                // 3,2,1 and stops.
                foreach (var procesada in registrosProcesadas.OrderByDescending(p => p.Id))
                {
                    int posicion = procesada.NoLugarEnCaja;
                    if (posicion <= 0 || posicion > Program.snp)
                    {
                        continue;
                    }

                    if (posicionesProcesadasVistas.Contains(posicion))
                    {
                        continue;
                    }

                    registrosProcesadasCaja.Add(new Registro
                    {
                        Id = procesada.Id,
                        IdInsertado = procesada.IdInsertado,
                        NumSerie = procesada.NumParte,
                        NoLugarEnCaja = posicion,
                        Parametro = string.IsNullOrWhiteSpace(procesada.Parametro) ? null : procesada.Parametro,
                        Fecha = procesada.Fecha,
                        Hora = procesada.Hora,
                        WorkOrder = procesada.WorkOrder,
                        Area = procesada.Area
                    });
                    posicionesProcesadasVistas.Add(posicion);

                    if (posicion == 1)
                    {
                        break;
                    }
                }

                // Sorted ascending so the merge below adds processed records in position order.
                registrosProcesadasCaja = registrosProcesadasCaja.OrderBy(r => r.NoLugarEnCaja).ToList();
                // A record at position Program.snp means the last slot of the box is filled. These
                // flags are computed before any gaps are trimmed.
                bool tieneReleaseDb = registrosDb.Any(r => r.NoLugarEnCaja == Program.snp);
                bool tieneReleaseProcesada = registrosProcesadasCaja.Any(r => r.NoLugarEnCaja == Program.snp);
                // The pending-release lookup runs only when Program.olsdos is 1. Otherwise the
                // flag is false without querying.
                bool tieneOlsReleasePendiente = Program.olsdos == 1 &&
                    ConsultaReporte.ObtenerOlsReleasePendiente(Program.WO, Program.modelo) != null;

                // Processed records are written first and Reporte rows second, so Reporte wins
                // wherever both have the same position. Processed records only fill positions
                // Reporte lacks. For a position repeated in registrosDb, the later and older row
                // overwrites the newer one.
                var mapaPosiciones = new Dictionary<int, Registro>();
                foreach (var procesada in registrosProcesadasCaja)
                {
                    if (procesada.NoLugarEnCaja <= 0 || procesada.NoLugarEnCaja > Program.snp)
                    {
                        continue;
                    }

                    mapaPosiciones[procesada.NoLugarEnCaja] = procesada;
                }

                // Si tenemos huecos entre Reporte y Procesada, cerramos esos huecos desde memoria sin tocar BD.
                foreach (var reporte in registrosDb)
                {
                    if (reporte.NoLugarEnCaja <= 0 || reporte.NoLugarEnCaja > Program.snp)
                    {
                        continue;
                    }

                    mapaPosiciones[reporte.NoLugarEnCaja] = reporte;
                }

                registrosTemporales.Clear();
                registrosTemporales.AddRange(mapaPosiciones.Values.OrderBy(r => r.NoLugarEnCaja));

                // Keeps the run of positions counting up from 1 without a gap. Example: merged
                // positions 1,2,3,5 give a prefix 1..3, and position 5 is dropped with the log
                // message below.
                var prefijoCombinado = new List<Registro>();
                for (int posicionEsperada = 1; posicionEsperada <= Program.snp; posicionEsperada++)
                {
                    Registro reg = registrosTemporales.FirstOrDefault(r => r.NoLugarEnCaja == posicionEsperada);
                    if (reg == null)
                    {
                        break;
                    }

                    prefijoCombinado.Add(reg);
                }

                if (prefijoCombinado.Count != registrosTemporales.Count)
                {
                    Console.WriteLine(
                        $"[CARGA DB] Conteo combinado tenia huecos. Se conserva prefijo valido 1..{prefijoCombinado.Count}.");
                    registrosTemporales.Clear();
                    registrosTemporales.AddRange(prefijoCombinado);
                }

                // A sequence that fails this check is discarded completely, and the operator is
                // told a new box is starting.
                if (!TryValidateRecoveredBoxSequence(registrosTemporales, Program.snp, "single"))
                {
                    registrosTemporales.Clear();
                    MostrarMensajeTemporal("Conteo previo incompleto detectado; se inicia caja nueva.", 4);
                }

                int totalCaja = registrosTemporales.Count;
                // A box that looks full is handled so it never restores as complete. If a release
                // is pending, it drops position snp and stays open one short of full. If processed
                // records show the last slot while a successful Reporte read does not, the same
                // happens. Otherwise the count goes to zero for a new box. Example with snp 10:
                // ten positions, position 10 only in processed records and MySQL read, leaves
                // nine.
                if (totalCaja >= Program.snp)
                {
                    if (tieneOlsReleasePendiente || (tieneReleaseProcesada && !tieneReleaseDb && mysqlLeido))
                    {
                        // Positions above snp were already excluded, so this removes just the
                        // record at position snp.
                        registrosTemporales.RemoveAll(r => r.NoLugarEnCaja >= Program.snp);
                        totalCaja = registrosTemporales.Count;
                    }
                    else
                    {
                        totalCaja = 0;
                        registrosTemporales.Clear();
                    }
                }

                // ---- RESTAURAR GRÁFICA Y LOG ----
                if (registrosDefectos != null && defectoManager != null && chart1 != null && label3 != null)
                {
                    registrosDefectos.Clear();
                    
                    // Registrar los registros en la lista global de defectos
                    foreach (var reg in registrosTemporales)
                    {
                        // def is a running id shared with other defect entries, so it keeps
                        // increasing across calls rather than restarting at 1.
                        def++;
                        // Each restored position becomes one "OK" entry stamped with the current
                        // date and time, not the stored Fecha and Hora.
                        registrosDefectos.Add(new RegistroDefecto
                        {
                            Id = def,
                            NumSerie = Program.descripcion,
                            Fecha = DateTime.Now.ToString("yyyy-MM-dd"),
                            Hora = DateTime.Now.ToString("HH:mm"),
                            Defecto = "OK",
                            LineaPintura = Program.linea
                        });
                    }

                    // Actualizar la gráfica
                    defectoManager.GraficarDefectos(
                        chart1,
                        registrosDefectos.Select(x => (object)x).ToList(),
                        null, null, label3, null, null);

                    BelreVex.UI.UiFX.Pop(chart1);
                }

                // ---- RESTAURAR UI Y CONTADORES ----
                if (estadoCeldas != null)
                {
                    // After the full-box rule, totalCaja is always below snp, so only the filled
                    // positions are painted and the next free cell stays open.
                    for (int i = 0; i < totalCaja; i++)
                    {
                        estadoCeldas[i] = 2; // 2 = Color de "Con Serie"
                    }

                    celdaActual = totalCaja;       // El próximo registro va aquí
                    con = totalCaja;               // Cálculo global

                    // Raises the redraw flag and invalidates panelCaja, so the box is repainted
                    // with the restored cell states.
                    debeDibujar = true;
                    lblContador.Text = "Contador: " + con.ToString();
                    UpdateOperatorModelInfoPanel();
                    panelCaja?.Invalidate();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error al cargar estado de caja: " + ex.Message);
            }
        }
        /// <summary>
        /// Loads the defect list in both branches, using GetDefectos when Program.inspeccion is
        /// "SI" in any letter case and GetDefectosensa("") otherwise. The QA single-part flow
        /// empties and hides the defect panel instead of rendering buttons.
        /// </summary>
        private void cargar()
        {
            if (IsQaSinglePartFlow())
            {
                defecto = (Program.inspeccion ?? "").Equals("SI", StringComparison.OrdinalIgnoreCase)
                    ? ConsultaModelo.GetDefectos()
                    : ConsultaModelo.GetDefectosensa("");

                panelDefectos.Controls.Clear();
                panelDefectos.Visible = false;
                return;
            }

            defecto = (Program.inspeccion ?? "").Equals("SI", StringComparison.OrdinalIgnoreCase)
                ? ConsultaModelo.GetDefectos()
                : ConsultaModelo.GetDefectosensa("");

            // The config passes the panel, the code box, the defect map, the zone form and two
            // delegates. DefectosLoader.Render builds the defect controls from these and wires
            // selection to MostrarSeleccionZona and Next.
            var cfg = new BelreVex.Operador.DefectosConfig
            {
                PanelDefectos = panelDefectos,
                Numimg = Numimg,
                TxtCodigo = txtCodigo,
                MapaDefectos = mapaDefectos,
                FormZona = formZona,
                MostrarSeleccionZona = MostrarSeleccionZona,
                Next = Next
            };

            BelreVex.Operador.DefectosLoader.Render(cfg);
        }
        /// <summary>
        /// In multi-part mode, start is fully handed to IniciarMultiParteAsync. Otherwise txtModelo
        /// is preferred over txtCodigo as the model source.
        /// </summary>
        private async void btnIniciar_Click(object sender, EventArgs e)
        {
            if (IsMultiPartMode)
            {
                await IniciarMultiParteAsync();
                return;
            }

            string modeloInicio = !string.IsNullOrWhiteSpace(txtModelo.Text) ? txtModelo.Text : txtCodigo.Text;
            if (!string.IsNullOrWhiteSpace(modeloInicio))
            {
                TryStartModelFromSingleInput(modeloInicio);
            }
            else
            {
                // With no model in either box, txtModelo is enabled so the operator can type one
                // before trying again.
                txtModelo.Enabled = true;
                MostrarMensajeTemporal("Introduzca un modelo para iniciar", 2);
                FocusSingleInput();
            }
        }
        /// <summary>
        /// Ticks until Program.imagenModelo is set, then moves focus to the code box once and stops
        /// itself.
        /// </summary>
        private void timerFoto_Tick(object sender, EventArgs e)
        {
            if (Program.imagenModelo == null) return;

            txtCodigo.Focus();
            txtCodigo.Select();
            timerFoto.Stop();

            return;
        }

        private void timerCodigo_Tick(object sender, EventArgs e)
        {
            // Por operador sin parte en linea: esperar en silencio hasta que
            // supervision libere (RecalcSimultaneousModelLock vuelve a habilitar).
            if (_bloquearAlerta2) return;

            // All timers are stopped before the modal alert, so no further ticks stack up while it
            // is open.
            timerCodigo.Stop();
            timerFoto.Stop();

            if (updateTimer != null) updateTimer.Stop();

            Alerta2 frm = new Alerta2();
            frm.ShowDialog();

            // Scanning resumes only when the alert sets Program.alerta to "SI". The flag is reset
            // to "" so the next alert starts clean. With any other answer the timers stay stopped.
            if (Program.alerta == "SI")
            {
                Program.alerta = "";
                txtCodigo.Enabled = true;
                txtCodigo.Text = "";
                
                fecha = "";
                hora = "";
                timerCodigo.Start();
                updateTimer?.Start();
                txtCodigo.Focus();
                txtCodigo.Select();
            }
        }

        /// <summary>
        /// Multi-part mode needs both the internal flag and more than one simultaneous part
        /// configured.
        /// </summary>
        private bool IsMultiPartMode => _multiPartMode && Program.PartesSimultaneas > 1;
        /// <summary>
        /// Always equals IsMultiPartMode. Texts and branches for the non-side-driven case apply
        /// only while multi-part mode is off.
        /// </summary>
        private bool UseSideDrivenMultiPartMode => IsMultiPartMode;
        /// <summary>
        /// Does nothing when the normalized part count is 1 or less. Otherwise it sets the mode
        /// flag and hides the single-part surface. It then builds the input panel, with labels,
        /// selectors, the retry button and the relocated code box, and the slot grid below it.
        /// </summary>
        private void SetupMultiPartMode()
        {
            int partesSimultaneas = Program.NormalizePartesSimultaneas(Program.PartesSimultaneas);
            if (partesSimultaneas <= 1) return;

            ActualizarBlockerToolStrip();

            _multiPartMode = true;
            _multiModelInputs = new TextBox[0];
            HideSinglePartSurface();

            // Width is at least 900 pixels, so a small window still gets the full panel. The panel
            // re-lays the whole surface whenever it is resized.
            _multiInputPanel = new Panel
            {
                Name = "multiInputPanel",
                Location = new Point(8, GetMultiPartTop()),
                Size = new Size(Math.Max(900, ClientSize.Width - 16), 108),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                BackColor = Color.FromArgb(60, 60, 60),
                Tag = "FS_NO_THEME"
            };
            _multiInputPanel.Paint += MultiInputPanel_Paint;
            _multiInputPanel.Resize += (s, e) => LayoutMultiPartSurface();

            _multiTitleLabel = new Label
            {
                Text = UseSideDrivenMultiPartMode
                    ? "Multi partes por lado"
                    : "Multi partes configurado por estacion",
                Location = new Point(10, 8),
                Size = new Size(340, 28),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 13, FontStyle.Bold)
            };
            _multiInputPanel.Controls.Add(_multiTitleLabel);

            _multiStatusLabel = new Label
            {
                Text = UseSideDrivenMultiPartMode
                    ? "Se generan los QR por lado automaticamente. Escanea el QR del lado que quieras habilitar."
                    : "Presiona Iniciar en el toolstrip para cargar los slots configurados.",
                Location = new Point(16, 38),
                Size = new Size(1160, 42),
                ForeColor = Color.Gainsboro,
                Font = new Font("Segoe UI", 10, FontStyle.Regular)
            };
            _multiInputPanel.Controls.Add(_multiStatusLabel);

            _multiSelectionLabel = new Label
            {
                Text = "Slots activos",
                Location = new Point(16, 68),
                Size = new Size(180, 22),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Visible = UseSideDrivenMultiPartMode
            };
            _multiInputPanel.Controls.Add(_multiSelectionLabel);

            _multiSelectionPanel = new FlowLayoutPanel
            {
                Location = new Point(16, 90),
                Size = new Size(840, 34),
                AutoSize = false,
                WrapContents = true,
                FlowDirection = FlowDirection.LeftToRight,
                BackColor = Color.Transparent,
                Visible = UseSideDrivenMultiPartMode,
                Tag = "FS_NO_THEME"
            };
            _multiInputPanel.Controls.Add(_multiSelectionPanel);

            // Selectors are built only after _multiSelectionPanel exists, because
            // BuildMultiSlotSelectors returns early when that panel is null.
            BuildMultiSlotSelectors();

            _multiRetryButton = new Button
            {
                Text = "Reintentar",
                Location = new Point(1188, 30),
                Size = new Size(95, 34),
                BackColor = Color.DarkOrange,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Visible = false
            };
            // Hidden at first. Clicking it runs FinalizarMultiParteAsync again.
            _multiRetryButton.Click += async (s, e) => await FinalizarMultiParteAsync();
            _multiInputPanel.Controls.Add(_multiRetryButton);

            _multiScanLabel = new Label
            {
                Text = "Escaner QR",
                Location = new Point(1310, 8),
                Size = new Size(140, 22),
                ForeColor = Color.White
            };
            _multiInputPanel.Controls.Add(_multiScanLabel);

            _multiScanHintLabel = new Label
            {
                Text = UseSideDrivenMultiPartMode
                    ? "El lector cae aqui. Escanea el QR generado con sufijo del lado correspondiente."
                    : "El lector cae aqui. Escanea el QR visible de cada slot para iniciar.",
                Location = new Point(1310, 82),
                Size = new Size(420, 20),
                ForeColor = Color.FromArgb(0, 220, 255),
                Font = new Font("Segoe UI", 8.75f, FontStyle.Bold)
            };
            _multiInputPanel.Controls.Add(_multiScanHintLabel);

            // txtCodigo is moved into the multi-part panel so scanner input arrives there, and it
            // stays disabled at this point.
            txtCodigo.Parent = _multiInputPanel;
            txtCodigo.Location = new Point(1310, 32);
            txtCodigo.Size = new Size(420, 49);
            txtCodigo.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            txtCodigo.Enabled = false;
            txtCodigo.Visible = true;
            txtCodigo.BorderStyle = BorderStyle.FixedSingle;
            txtCodigo.TextAlign = HorizontalAlignment.Center;
            txtCodigo.BringToFront();
            Controls.Add(_multiInputPanel);
            _multiInputPanel.BringToFront();

            // Placed 10 pixels below the input panel. Its height is client height minus 240, with
            // a minimum of 400.
            _multiGrid = new TableLayoutPanel
            {
                Name = "multiSlotGrid",
                Location = new Point(8, _multiInputPanel.Bottom + 10),
                Size = new Size(Math.Max(900, ClientSize.Width - 16), Math.Max(400, ClientSize.Height - 240)),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                BackColor = Color.FromArgb(60, 60, 60),
                CellBorderStyle = TableLayoutPanelCellBorderStyle.None,
                Padding = new Padding(0),
                Tag = "FS_NO_THEME",
                Visible = true
            };
            ConfigureMultiGrid(partesSimultaneas);
            Controls.Add(_multiGrid);
            _multiGrid.BringToFront();
            // Brought to front again after the grid so the input panel stays above it.
            _multiInputPanel.BringToFront();
            LayoutMultiPartSurface();
            PositionFooterMenuButton();
            RenderMultiPartPlaceholders();

            // In side-driven mode the Iniciar button is disabled. Slot preparation is queued on
            // the UI message loop through BeginInvoke and is not awaited here.
            if (UseSideDrivenMultiPartMode)
            {
                btnIniciar.Enabled = false;
                BeginInvoke(new Action(async () => await PrepareSideDrivenMultiPartAsync()));
            }
        }

        /// <summary>
        /// Creates one toggle-style checkbox per catalog role, all checked by default. Each Tag
        /// holds the role's SlotIndex, which GetSelectedMultiSlotIndexes reads back.
        /// </summary>
        private void BuildMultiSlotSelectors()
        {
            if (_multiSelectionPanel == null) return;
            _multiSelectionPanel.Controls.Clear();

            var roles = MultiPartRoleCatalog.Build(Program.PartesSimultaneas);
            _multiSlotSelectors = new CheckBox[roles.Count];

            for (int i = 0; i < roles.Count; i++)
            {
                MultiPartRoleDefinition role = roles[i];
                CheckBox selector = new CheckBox
                {
                    Appearance = Appearance.Button,
                    AutoSize = false,
                    Size = new Size(150, 28),
                    Margin = new Padding(0, 0, 8, 0),
                    TextAlign = ContentAlignment.MiddleCenter,
                    Text = role.ShortDisplayName + " (" + role.RoleCode + ")",
                    Tag = role.SlotIndex,
                    FlatStyle = FlatStyle.Flat,
                    ForeColor = Color.White,
                    BackColor = Color.FromArgb(70, 70, 70),
                    Checked = true,
                    Visible = UseSideDrivenMultiPartMode
                };
                selector.FlatAppearance.BorderColor = Color.FromArgb(90, 90, 90);
                selector.CheckedChanged += (s, e) =>
                {
                    UpdateMultiSlotSelectorVisual(selector);

                    // The surface is re-rendered on toggle only while slots are not yet prepared.
                    // After that a change just updates the button colors.
                    if (!_multiPartPrepared)
                    {
                        RefreshMultiSlotSelectionSurface();
                    }
                };

                _multiSlotSelectors[i] = selector;
                _multiSelectionPanel.Controls.Add(selector);
                UpdateMultiSlotSelectorVisual(selector);
            }

            ApplyDefaultMultiSlotSelection();
        }

        /// <summary>
        /// Checked selectors turn blue with a DeepSkyBlue border. Unchecked ones turn back to gray.
        /// </summary>
        private void UpdateMultiSlotSelectorVisual(CheckBox selector)
        {
            if (selector == null) return;

            selector.BackColor = selector.Checked
                ? Color.FromArgb(28, 96, 148)
                : Color.FromArgb(70, 70, 70);
            selector.FlatAppearance.BorderColor = selector.Checked
                ? Color.DeepSkyBlue
                : Color.FromArgb(90, 90, 90);
        }

        /// <summary>
        /// Records the last raw input device for later checks. The id is normalized from the serial
        /// number when present, otherwise from the device name.
        /// </summary>
        private void TrackRawInputDevice(string deviceName, string serialNumber)
        {
            _lastRawInputDeviceName = deviceName ?? string.Empty;
            _lastRawInputDeviceId = MultiPartRoleCatalog.NormalizeDeviceId(
                string.IsNullOrWhiteSpace(serialNumber) ? deviceName : serialNumber);

            // Upper-cased before matching, so a device name containing "vid_05e0" or "Zebra" is
            // still flagged as a scanner.
            string combined = ((_lastRawInputDeviceName ?? string.Empty) + " " + (serialNumber ?? string.Empty))
                .ToUpperInvariant();

            // Zebra (VID_05E0) o cualquier device marcado como scanner en su devname.
            _lastRawInputWasScanner = combined.Contains("VID_05E0") ||
                                      combined.Contains("ZEBRA") ||
                                      combined.Contains("SCANNER");
            _lastRawInputSeenUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// True only when an id was recorded and it was seen within the last 5 seconds. Example:
        /// 4.9 seconds ago counts, 5.1 does not.
        /// </summary>
        private bool HasFreshRawInputDevice()
        {
            if (string.IsNullOrWhiteSpace(_lastRawInputDeviceId))
                return false;

            return (DateTime.UtcNow - _lastRawInputSeenUtc).TotalSeconds <= 5.0d;
        }

        /// <summary>
        /// Returns every catalog slot when not side-driven or when no selectors exist. Otherwise it
        /// returns the checked slots, distinct and ascending, which can be an empty list.
        /// </summary>
        private List<int> GetSelectedMultiSlotIndexes()
        {
            if (!UseSideDrivenMultiPartMode)
                return MultiPartRoleCatalog.Build(Program.PartesSimultaneas).Select(x => x.SlotIndex).ToList();

            if (_multiSlotSelectors == null || _multiSlotSelectors.Length == 0)
                return MultiPartRoleCatalog.Build(Program.PartesSimultaneas).Select(x => x.SlotIndex).ToList();

            return _multiSlotSelectors
                .Where(x => x != null && x.Checked)
                .Select(x => Convert.ToInt32(x.Tag))
                .Distinct()
                .OrderBy(x => x)
                .ToList();
        }

        /// <summary>
        /// Fallback order: checked slots, then slots already in _multiSlots, then the whole
        /// catalog. Unchecking every selector therefore still leaves slots to display.
        /// </summary>
        private List<int> GetDisplaySlotIndexes()
        {
            if (!UseSideDrivenMultiPartMode)
                return MultiPartRoleCatalog.Build(Program.PartesSimultaneas).Select(x => x.SlotIndex).ToList();

            List<int> selected = GetSelectedMultiSlotIndexes();
            if (selected.Count > 0) return selected;

            if (_multiSlots.Count > 0)
                return _multiSlots.Select(x => x.SlotIndex).Distinct().OrderBy(x => x).ToList();

            return MultiPartRoleCatalog.Build(Program.PartesSimultaneas).Select(x => x.SlotIndex).ToList();
        }

        /// <summary>
        /// Re-checks every selector and refreshes its colors. Null entries in the array are
        /// skipped.
        /// </summary>
        private void ApplyDefaultMultiSlotSelection()
        {
            if (_multiSlotSelectors == null) return;

            foreach (CheckBox selector in _multiSlotSelectors)
            {
                if (selector == null) continue;
                selector.Checked = true;
                UpdateMultiSlotSelectorVisual(selector);
            }
        }

        /// <summary>
        /// Locks or unlocks the selectors without changing their checked state.
        /// </summary>
        private void SetMultiSlotSelectionEnabled(bool enabled)
        {
            if (_multiSlotSelectors == null) return;
            foreach (CheckBox selector in _multiSlotSelectors)
            {
                if (selector == null) continue;
                selector.Enabled = enabled;
            }
        }

        /// <summary>
        /// Lays out and redraws the slots only in side-driven mode.
        /// </summary>
        private void RefreshMultiSlotSelectionSurface()
        {
            if (!UseSideDrivenMultiPartMode) return;

            LayoutMultiPartSurface();
            RenderMultiSlots();
        }

        /// <summary>
        /// Roles are filtered to the selected slot indexes and returned in slot order.
        /// </summary>
        private IEnumerable<MultiPartRoleDefinition> GetSelectedRoles()
        {
            var selected = new HashSet<int>(GetSelectedMultiSlotIndexes());
            return MultiPartRoleCatalog.Build(Program.PartesSimultaneas)
                .Where(role => selected.Contains(role.SlotIndex))
                .OrderBy(role => role.SlotIndex);
        }

        private MultiPartInputAssignment GetRequiredAssignmentForSlot(int slotIndex)
        {
            return Program.GetMultiPartInputAssignment(slotIndex);
        }

        /// <summary>
        /// Always passes outside side-driven mode. Otherwise slots are checked in order and the
        /// first problem ends the check with a message, a status line and the device setup screen.
        /// The problems are: no assignment, neither device set, or an assigned keyboard or scanner
        /// missing. Either device alone is enough.
        /// </summary>
        private bool EnsureSelectedSlotsHaveAssignments(List<int> selectedSlots)
        {
            if (!UseSideDrivenMultiPartMode) return true;

            List<ConnectedInputDeviceInfo> connected = Program.GetConnectedInputDevices();
            // Connected ids are normalized, blank ones dropped, and compared without regard to
            // case.
            HashSet<string> connectedIds = new HashSet<string>(
                connected
                    .Select(x => MultiPartRoleCatalog.NormalizeDeviceId(x.StableId))
                    .Where(x => !string.IsNullOrWhiteSpace(x)),
                StringComparer.OrdinalIgnoreCase);

            foreach (int slot in selectedSlots)
            {
                MultiPartInputAssignment assignment = GetRequiredAssignmentForSlot(slot);
                MultiPartRoleDefinition role = MultiPartRoleCatalog.GetBySlot(Program.PartesSimultaneas, slot);
                string roleLabel = role == null ? "Slot " + slot : "Slot " + slot + " — " + role.SideDisplayName;

                if (assignment == null)
                {
                    MostrarMensajeTemporal("Falta asignar teclado para " + roleLabel + ".", 6);
                    UpdateMultiStatus("Configuracion incompleta de dispositivos para " + roleLabel + ".");
                    AbrirScannerConfigConNomina("Configura dispositivos para " + roleLabel + " — se requiere nomina de supervisor");
                    return false;
                }

                string keyboardId = MultiPartRoleCatalog.NormalizeDeviceId(assignment.KeyboardDeviceId);
                string scannerId = MultiPartRoleCatalog.NormalizeDeviceId(assignment.ScannerDeviceId);

                if (string.IsNullOrWhiteSpace(keyboardId) && string.IsNullOrWhiteSpace(scannerId))
                {
                    MostrarMensajeTemporal("Configura teclado o escaner para " + roleLabel + " antes de iniciar.", 6);
                    UpdateMultiStatus("Faltan dispositivos configurados para " + roleLabel + ".");
                    AbrirScannerConfigConNomina("Configura teclado/escaner para " + roleLabel + " — se requiere nomina de supervisor");
                    return false;
                }

                // Compared through DeviceIdsMatch against every connected id, not by set lookup,
                // so the catalog decides which ids count as the same device.
                if (!string.IsNullOrWhiteSpace(keyboardId) && !connectedIds.Any(id => MultiPartRoleCatalog.DeviceIdsMatch(id, keyboardId)))
                {
                    MostrarMensajeTemporal("El teclado asignado a " + roleLabel + " no esta conectado.", 6);
                    UpdateMultiStatus("Teclado desconectado para " + roleLabel + ".");
                    AbrirScannerConfigConNomina("Teclado de " + roleLabel + " no detectado — conecta al mismo puerto USB o reconfigura");
                    return false;
                }

                if (!string.IsNullOrWhiteSpace(scannerId) && !connectedIds.Any(id => MultiPartRoleCatalog.DeviceIdsMatch(id, scannerId)))
                {
                    MostrarMensajeTemporal("El escaner asignado a " + roleLabel + " no esta conectado.", 6);
                    UpdateMultiStatus("Escaner desconectado para " + roleLabel + ".");
                    AbrirScannerConfigConNomina("Escaner de " + roleLabel + " no detectado — conecta al mismo puerto USB o reconfigura");
                    return false;
                }
            }

            return true;
        }
    }
}
