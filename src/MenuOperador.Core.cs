/*
 * Restores the operator's current box after a restart by merging box records from MySQL and from
 * local SQLite, keeping only a gap-free run of positions that starts at 1, then redrawing the box
 * cells, counter and defect chart. Local records missing from MySQL are pushed there by a call
 * that is not awaited. It also builds the multi-part surface: a top input panel with status
 * labels, one toggle per slot role, the shared txtCodigo scanner box, and a slot grid. Slot
 * selection flows from the toggles' Tag values into GetSelectedMultiSlotIndexes,
 * GetDisplaySlotIndexes and GetSelectedRoles. Raw input tracking records the last keyboard device
 * so HasFreshRawInputDevice can tell whether input arrived within the last five seconds.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using QRCoder;
using System.Management; 
using System.Linq;
using System.IO.Ports;
using System.Text;
using System.Threading.Tasks; 
using BelreVex.Services;
using BelreVex.UI;
using MySql.Data.MySqlClient;



namespace BelreVex
{
    public partial class MenuOperador : BelreVex.Classes_Modelo_labels.BaseScaledForm
    {
    /// <summary>
    /// Works on registrosTemporales, estadoCeldas, celdaActual and con, which the rest of the form
    /// reads as the live box state. A failure in the MySQL read only switches to SQLite-only
    /// loading. Any other exception is written to the console and nothing is shown to the operator.
    /// </summary>
    public void CargarEstadoCajaDesdeDB()
    {
        try
        {
            registrosTemporales.Clear();
            List<Registro> cajaMysql = new List<Registro>();
            bool mysqlLeido = true;

            try
            {
            using (MySqlConnection conn = Conexion.ObtenerConexion())
            {
                conn.Open();

                // Rows come newest first and are capped at snp, which is one box's worth of
                // positions for this model, work order and station.
                string query = @"SELECT Id, NoLugarEnCaja, numidpart, Fecha, Hora, WorkOrder
                 FROM Reporte 
                 WHERE CodigoQR = @modelo 
                   AND WorkOrder = @wo 
                   AND numestacion = @estacion 
                 ORDER BY Id DESC 
                 LIMIT @limite";

                using (MySqlCommand cmd = new MySqlCommand(query, conn))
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
                            int lugar = reader.GetInt32("NoLugarEnCaja");
                            string parametro = reader.IsDBNull(reader.GetOrdinal("numidpart")) ? "" : reader.GetString("numidpart");
                            string fecha = reader.IsDBNull(reader.GetOrdinal("Fecha")) ? "" : reader.GetString("Fecha");
                            string hora = reader.IsDBNull(reader.GetOrdinal("Hora")) ? "" : reader.GetString("Hora");
                            string workOrder = reader.IsDBNull(reader.GetOrdinal("WorkOrder")) ? "" : reader.GetString("WorkOrder");

                            // Reading newest first, box positions go down, so a position larger
                            // than the previous one marks the previous box. Example with snp 10:
                            // positions 4, 3, 2, 1, 10 stop at 10, which keeps 4..1.
                            if (cajaMysql.Count > 0 && lugar > cajaMysql.Last().NoLugarEnCaja)
                            {
                                break;
                            }

                            // Blank or whitespace values are stored as null, matching the SQLite
                            // branch below, so both sources compare the same way.
                            string parametroNormalizado = string.IsNullOrWhiteSpace(parametro) ? null : parametro;
                            cajaMysql.Add(new Registro
                            {
                                Id = id,
                                IdInsertado = id,
                                NumSerie = Program.modelo,
                                NoLugarEnCaja = lugar,
                                Parametro = parametroNormalizado,
                                Fecha = fecha,
                                Hora = hora,
                                WorkOrder = workOrder
                            });
                            Console.WriteLine($"[CARGA DB] Lugar: {lugar} | Parametro: {parametro}");
                        }

                    }
                }
            }
            }
            catch (Exception exMysql)
            {
                // With mysqlLeido false the gap sync is skipped, and cajaMysql stays empty, so
                // only SQLite positions reach the merge.
                mysqlLeido = false;
                Console.WriteLine("Error al leer caja desde MySQL, se usa solo SQLite: " + exMysql.Message);
            }

            // Fetches up to four boxes of local rows so the current box can still be found when
            // there are extra rows. The loop walks them newest first.
            List<ConsultaReporte.Procesada> filasProcesadasCaja = ConsultaReporte.ObtenerProcesadasCaja(Program.WO, Program.modelo, Program.estacion, Program.snp * 4);
            List<Registro> cajaSqlite = new List<Registro>();
            HashSet<int> lugaresSqlite = new HashSet<int>();
            foreach (ConsultaReporte.Procesada fila in filasProcesadasCaja.OrderByDescending(p => p.Id))
            {
                int lugar = fila.NoLugarEnCaja;
                // Positions outside 1..snp are dropped. A repeated position keeps only its newest
                // row because older duplicates are skipped.
                if (lugar <= 0 || lugar > Program.snp)
                {
                    continue;
                }

                if (lugaresSqlite.Contains(lugar))
                {
                    continue;
                }

                cajaSqlite.Add(new Registro
                {
                    Id = fila.Id,
                    IdInsertado = fila.IdInsertado,
                    NumSerie = fila.NumParte,
                    NoLugarEnCaja = lugar,
                    Parametro = string.IsNullOrWhiteSpace(fila.Parametro) ? null : fila.Parametro,
                    Fecha = fila.Fecha,
                    Hora = fila.Hora,
                    WorkOrder = fila.WorkOrder,
                    Area = fila.Area
                });

                lugaresSqlite.Add(lugar);

                // Position 1 is the first piece of the current box, so older rows belong to
                // earlier boxes and the walk ends here.
                if (lugar == 1)
                {
                    break;
                }
            }

            cajaSqlite = cajaSqlite.OrderBy(r => r.NoLugarEnCaja).ToList();

            // Only when olsdos is 1 and an OLS release is still pending for this work order and
            // model. It decides below whether a full recovered box is trimmed or discarded.
            bool ultimaCajaCompleta = Program.olsdos == 1 && ConsultaReporte.ObtenerOlsReleasePendiente(Program.WO, Program.modelo) != null;

            // The call is not awaited, so the merge below goes ahead with the lists as read. Each
            // insert's failure is caught and logged inside the method.
            if (mysqlLeido)
            SincronizarHuecosMysqlCajaActualAsync(
                cajaSqlite,
                cajaMysql,
                Program.WO,
                Program.area,
                Program.estacion,
                Program.snp,
                Program.nomina,
                Program.nominaCalidad);

            // SQLite entries go in first and MySQL entries overwrite them, so when both sources
            // hold a position the MySQL record wins.
            Dictionary<int, Registro> combinadosPorLugar = new Dictionary<int, Registro>();
            foreach (Registro r in cajaSqlite)
            {
                if (r.NoLugarEnCaja <= 0 || r.NoLugarEnCaja > Program.snp) continue;

                combinadosPorLugar[r.NoLugarEnCaja] = r;
            }

            foreach (Registro r in cajaMysql)
            {
                if (r.NoLugarEnCaja <= 0 || r.NoLugarEnCaja > Program.snp) continue;

                combinadosPorLugar[r.NoLugarEnCaja] = r;
            }

            registrosTemporales.Clear();
            registrosTemporales.AddRange(
                combinadosPorLugar.Values.OrderBy(r => r.NoLugarEnCaja));

            // Keeps only the unbroken run from position 1. Example: merged positions 1, 2, 4 give
            // a prefix of 1, 2; the count of 2 differs from 3, so the list is replaced.
            List<Registro> cajaCompletaActual = new List<Registro>();
            for (int lugar = 1; lugar <= Program.snp; lugar++)
            {
                Registro actual = registrosTemporales.FirstOrDefault(r => r.NoLugarEnCaja == lugar);
                if (actual == null)
                {
                    break;
                }

                cajaCompletaActual.Add(actual);
            }

            if (cajaCompletaActual.Count != registrosTemporales.Count)
            {
                Console.WriteLine($"[CARGA DB] Conteo combinado tenia huecos. Se conserva prefijo valido 1..{cajaCompletaActual.Count}.");
                registrosTemporales.Clear();
                registrosTemporales.AddRange(cajaCompletaActual);
            }

            // If the recovered sequence fails this check, the box restarts empty and the operator
            // sees a four-second message.
            if (!TryValidateRecoveredBoxSequence(registrosTemporales, Program.snp, "single"))
            {
                registrosTemporales.Clear();
                MostrarMensajeTemporal("Conteo previo incompleto detectado; se inicia caja nueva.", 4);
            }

            int cantidadCargada = registrosTemporales.Count;

            // Example with snp 10 and a pending OLS release: the record at position 10 is removed,
            // so 9 records load and the counter resumes at 9. Without a pending release the full
            // box is cleared and counting starts from 0.
            if (cantidadCargada >= Program.snp)
            {
                if (ultimaCajaCompleta)
                {
                    registrosTemporales.RemoveAll(r => r.NoLugarEnCaja >= Program.snp);
                    cantidadCargada = registrosTemporales.Count;
                }
                else
                {
                    cantidadCargada = 0;
                    registrosTemporales.Clear();
                }
            }

            // Cargar defectos en la gráfica al recuperar sesión
            if (registrosDefectos != null && defectoManager != null && chart1 != null && label3 != null)
            {
                // Rebuilds the chart with one "OK" entry per recovered record. Ids continue from
                // the form's def counter, and each entry is stamped with the current date and
                // time, not the record's own.
                registrosDefectos.Clear();
                
                foreach (var registro in registrosTemporales)
                {
                    def++;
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

                defectoManager.GraficarDefectos(chart1, registrosDefectos.Select(x => (object)x).ToList(), null, null, label3, null, null);
                BelreVex.UI.UiFX.Pop(chart1);
            }

            // ✅ CRÍTICO: Actualizar estado de celdas del panel visual
            if (estadoCeldas != null)
            {
                // Marcar celdas como "almacenadas" (estado 2)
                for (int i = 0; i < cantidadCargada; i++)
                {
                    // State 2 marks a cell as stored. The first cantidadCargada cells get it, and
                    // celdaActual and con point at the next free cell.
                    estadoCeldas[i] = 2;
                }

                // Actualizar índice de celda actual (siguiente libre)
                celdaActual = cantidadCargada;
                // The counter label and the info panel both read con, so it must be set before
                // they are updated.
                con = cantidadCargada;

              // El panel debe redibujarse para mostrar las celdas verdes
              debeDibujar = true;

              // Actualizar contador en UI
                lblContador.Text = "Contador: " + con.ToString();
                UpdateOperatorModelInfoPanel();

                // Forzar actualización del panel visual
                panelCaja?.Invalidate();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error al cargar estado de caja: " + ex.Message);
        }
    }

    /// <summary>
    /// Inserts into MySQL each local record of the current box that has a local Id, an IdInsertado
    /// of -1, and a position in 1..snp that MySQL does not already hold. Records are handled one at
    /// a time, and a failure on one does not stop the rest.
    /// </summary>
    private async Task SincronizarHuecosMysqlCajaActualAsync(
        List<Registro> sqliteCajaActual,
        List<Registro> mysqlCajaActual,
        string workOrder,
        string area,
        string estacion,
        int snp,
        string nomina,
        string nominaCalidad)
    {
        // With no local records there is nothing to compare, so it returns without touching MySQL.
        if (sqliteCajaActual == null || sqliteCajaActual.Count == 0)
        {
            return;
        }

        // A null MySQL list counts as empty, so every eligible local record is treated as missing.
        HashSet<int> lugaresEnMysql = new HashSet<int>(
            (mysqlCajaActual ?? new List<Registro>())
                .Where(r => r.NoLugarEnCaja > 0 && r.NoLugarEnCaja <= snp)
                .Select(r => r.NoLugarEnCaja));

        List<Registro> pendientes = sqliteCajaActual
            .Where(r => r.Id > 0
                && r.IdInsertado == -1
                && r.NoLugarEnCaja > 0
                && r.NoLugarEnCaja <= snp
                && !lugaresEnMysql.Contains(r.NoLugarEnCaja))
            .ToList();

        foreach (Registro pendiente in pendientes)
        {
            try
            {
                // Serial, date, time, position and parameter come from the local record. Work
                // order, area, station and both nomina values come from the arguments, which the
                // caller takes from Program at call time.
                int idInsertado = await ConsultaReporte.AltaAsync(
                    pendiente.NumSerie,
                    pendiente.Fecha,
                    pendiente.Hora,
                    workOrder,
                    pendiente.NoLugarEnCaja,
                    area,
                    estacion,
                    pendiente.Parametro,
                    nomina,
                    nominaCalidad);

                // Only a positive id is written back to the local row. Once that row's IdInsertado
                // is no longer -1, later loads do not select it again. Otherwise it stays pending
                // for the next load.
                if (idInsertado > 0)
                {
                    await ConsultaReporte.ActualizarProcesadaIdInsertadoAsync(pendiente.Id, idInsertado);
                    Console.WriteLine($"[CARGA DB] Hueco sincronizado desde SQLite. IdLocal={pendiente.Id} | IdMySql={idInsertado} | WO={workOrder} | Lugar={pendiente.NoLugarEnCaja}");
                }
                else
                {
                    Console.WriteLine($"[CARGA DB] Sigue pendiente sincronizar SQLite. IdLocal={pendiente.Id} | WO={workOrder} | Lugar={pendiente.NoLugarEnCaja}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CARGA DB] Error sincronizando hueco SQLite. IdLocal={pendiente.Id} | WO={workOrder} | Lugar={pendiente.NoLugarEnCaja} | Error={ex.Message}");
            }
        }
    }



        // ==================== FIN FUNCIÓN CARGAR ====================





private void cargar()
{
    // In the QA single-part flow the defect list is still loaded into defecto, but the defect
    // panel is emptied and hidden, so no defect buttons are rendered.
    if (IsQaSinglePartFlow())
    {
        // The full defect list is used only when inspeccion is "SI", ignoring case. A null value
        // counts as empty and selects the other list.
        defecto = string.Equals(Program.inspeccion ?? "", "SI", StringComparison.OrdinalIgnoreCase)
            ? ConsultaModelo.GetDefectos()
            : ConsultaModelo.GetDefectosensa("");

        panelDefectos.Controls.Clear();
        panelDefectos.Visible = false;
        return;
    }

    defecto = string.Equals(Program.inspeccion ?? "", "SI", StringComparison.OrdinalIgnoreCase)
        ? ConsultaModelo.GetDefectos()
        : ConsultaModelo.GetDefectosensa(""); 

    // The config hands the loader the panel, target controls and callbacks it uses to draw defect
    // buttons and react to them.
    var cfg = new DefectosConfig
    {
        PanelDefectos   = panelDefectos,
        Numimg          = Numimg,
        TxtCodigo       = txtCodigo,
        MapaDefectos    = mapaDefectos,
        FormZona        = formZona,
        MostrarSeleccionZona = MostrarSeleccionZona,
        Next            = Next
    };

    DefectosLoader.Render(cfg);
}

/// <summary>
/// Multi-part mode has its own start path. Otherwise the model text box is preferred, and the scan
/// box is the fallback when it is blank.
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
        // With no model typed or scanned, the model box is enabled and the operator gets a
        // two-second prompt.
        txtModelo.Enabled = true;
        MostrarMensajeTemporal("Introduzca un modelo para iniciar", 2);
        FocusSingleInput();
    }
}

/// <summary>
/// Keeps ticking until Program.imagenModelo is set. It then moves focus to the scan box once and
/// stops itself.
/// </summary>
private void timerFoto_Tick(object sender, EventArgs e)
{
    if (Program.imagenModelo == null)
        return;

    txtCodigo.Focus();
    txtCodigo.Select();
    timerFoto.Stop();
}

    /// <summary>
    /// Timers are stopped before the modal opens so they cannot fire while it is shown. They
    /// restart only if the alert sets Program.alerta to "SI"; otherwise they stay stopped.
    /// </summary>
    private void timerCodigo_Tick(object sender, EventArgs e)
    {
        if (_bloquearAlerta2) return;  // por si se activa algun modal o alerta2
        timerCodigo.Stop();
        timerFoto.Stop();
        updateTimer?.Stop();

        
        Alerta2 mensajeModelo = new Alerta2();
        mensajeModelo.ShowDialog();
        
        if (Program.alerta == "SI")
        {
            // Cleared so the next alert does not see a stale "SI".
            Program.alerta = ""; // Reset
            txtCodigo.Enabled = true;
            txtCodigo.Text = "";
            // fecha and hora are emptied together with the scan box so the next scan starts
            // without a timestamp.
            fecha = "";
            hora = "";
            timerCodigo.Start();
            updateTimer?.Start();
            txtCodigo.Focus();
            txtCodigo.Select();
        }
    }

    /// <summary>
    /// Both the local flag and a configured count above one are required. The flag is only set by
    /// SetupMultiPartMode.
    /// </summary>
    private bool IsMultiPartMode => _multiPartMode && Program.PartesSimultaneas > 1;

    /// <summary>
    /// Any multi-part setup that is not ALVITOR counts as side-driven.
    /// </summary>
    private bool UseSideDrivenMultiPartMode => IsMultiPartMode && !IsAlvitorMultiPartMode;

    /// <summary>
    /// ALVITOR applies only with exactly two parts and the normalized signal mode "ALVITOR". Any
    /// other multi-part setup counts as side-driven.
    /// </summary>
    private bool IsAlvitorMultiPartMode =>
        IsMultiPartMode &&
        Program.PartesSimultaneas == 2 &&
        string.Equals(Program.NormalizeMultiPartSignalMode(Program.MultiPartSignalMode), "ALVITOR", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Does nothing when the normalized part count is one or less. Otherwise it hides the
    /// single-part controls and adds the panel, title, status, PLC, selector, retry and scanner
    /// controls, then adds the grid. For side-driven mode it ends by starting preparation.
    /// </summary>
    private void SetupMultiPartMode()
    {
        int partesConfiguradas = Program.NormalizePartesSimultaneas(Program.PartesSimultaneas);
        if (partesConfiguradas <= 1)
        {
            return;
        }

        ActualizarBlockerToolStrip();

        // Set before the IsAlvitorMultiPartMode and UseSideDrivenMultiPartMode reads below, because
        // both depend on this flag.
        _multiPartMode = true;
        // Starts with no per-slot model inputs.
        _multiModelInputs = new TextBox[0];

        HideSinglePartSurface();

        // The panel is at least 900 wide and 108 high. It re-runs the layout whenever it is
        // resized.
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
            Text = IsAlvitorMultiPartMode
                ? "Multi partes — señal ALVITOR"
                : (UseSideDrivenMultiPartMode ? "Multi partes por lado" : "Multi partes configurado por estacion"),
            Location = new Point(10, 8),
            Size = new Size(340, 28),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 13, FontStyle.Bold)
        };
        _multiInputPanel.Controls.Add(_multiTitleLabel);

        _multiStatusLabel = new Label
        {
            Text = IsAlvitorMultiPartMode
                ? "Carga los dos modelos configurados. La producción avanza al recibir la pareja PLC M2.0 + M2.1."
                : (UseSideDrivenMultiPartMode ? "Se generan los QR por lado automaticamente. Escanea el QR del lado que quieras habilitar." : "Presiona Iniciar en el toolstrip para cargar los slots configurados."),
            Location = new Point(16, 38),
            Size = new Size(1160, 42),
            ForeColor = Color.Gainsboro,
            Font = new Font("Segoe UI", 10, FontStyle.Regular)
        };
        _multiInputPanel.Controls.Add(_multiStatusLabel);

        // The PLC status label is shown only in ALVITOR mode. It starts in a connecting state.
        _alvitorPlcStatusLabel = new Label
        {
            Text = "PLC ALVITOR: CONECTANDO...",
            Location = new Point(430, 8),
            Size = new Size(560, 28),
            ForeColor = Color.Gold,
            Font = new Font("Segoe UI", 10, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft,
            Visible = IsAlvitorMultiPartMode
        };
        _multiInputPanel.Controls.Add(_alvitorPlcStatusLabel);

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
        // Retry is hidden at first, and clicking it runs the multi-part finish routine again.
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
            Text = UseSideDrivenMultiPartMode ? "El lector cae aqui. Escanea el QR generado con sufijo del lado correspondiente." : "El lector cae aqui. Escanea el QR visible de cada slot para iniciar.",
            Location = new Point(1310, 82),
            Size = new Size(420, 20),
            ForeColor = Color.FromArgb(0, 220, 255),
            Font = new Font("Segoe UI", 8.75f, FontStyle.Bold)
        };
        _multiInputPanel.Controls.Add(_multiScanHintLabel);

        // The existing scan box is reparented into the panel, not copied. It is disabled until
        // later multi-part code enables it.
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

        // The grid is at least 900 by 400 pixels and anchored on all sides, so it grows with the
        // form.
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

        ConfigureMultiGrid(partesConfiguradas);
        Controls.Add(_multiGrid);
        // The grid is raised first and the input panel second, so the panel stays on top where
        // they overlap.
        _multiGrid.BringToFront();
        _multiInputPanel.BringToFront();
        LayoutMultiPartSurface();
        PositionFooterMenuButton();
        RenderMultiPartPlaceholders();

        // Side-driven mode disables Iniciar and queues preparation with BeginInvoke, so it runs
        // after the current message finishes rather than inside the setup call.
        if (UseSideDrivenMultiPartMode)
        {
            btnIniciar.Enabled = false;
            BeginInvoke(new Action(async () => await PrepareSideDrivenMultiPartAsync()));
        }
    }

    /// <summary>
    /// Creates one toggle button per role from the catalog for the current part count. Each
    /// toggle's Tag holds its SlotIndex, which GetSelectedMultiSlotIndexes reads back.
    /// </summary>
    private void BuildMultiSlotSelectors()
    {
        if (_multiSelectionPanel == null)
        {
            return;
        }

        _multiSelectionPanel.Controls.Clear();

        var roles = MultiPartRoleCatalog.Build(Program.PartesSimultaneas);
        // The array is rebuilt each time, so it always matches the number of roles just built.
        _multiSlotSelectors = new CheckBox[roles.Count];
        for (int i = 0; i < roles.Count; i++)
        {
            MultiPartRoleDefinition role = roles[i];
            var selector = new CheckBox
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
            // Every change recolors the toggle. The slot surface is rebuilt only while multi-part
            // preparation has not yet completed.
            selector.CheckedChanged += (s, e) =>
            {
                UpdateMultiSlotSelectorVisual(selector);
                if (!_multiPartPrepared)
                {
                    RefreshMultiSlotSelectionSurface();
                }
            };

            _multiSlotSelectors[i] = selector;
            _multiSelectionPanel.Controls.Add(selector);
            UpdateMultiSlotSelectorVisual(selector);
        }

        // All toggles are already created checked. Setting Checked to true again raises no
        // CheckedChanged, so this call only repaints.
        ApplyDefaultMultiSlotSelection();
    }

    private void UpdateMultiSlotSelectorVisual(CheckBox selector)
    {
        if (selector == null)
        {
            return;
        }

        // Checked toggles are blue with a sky-blue border, and unchecked ones are gray.
        selector.BackColor = selector.Checked
            ? Color.FromArgb(28, 96, 148)
            : Color.FromArgb(70, 70, 70);
        selector.FlatAppearance.BorderColor = selector.Checked
            ? Color.DeepSkyBlue
            : Color.FromArgb(90, 90, 90);
    }

    /// <summary>
    /// The device id uses the serial number, or the device name when the serial is blank,
    /// normalized by the catalog. The time is stored in UTC for the freshness check. The sequence
    /// counter increases on every call.
    /// </summary>
    private void TrackRawInputDevice(string deviceName, string serialNumber)
    {
        _lastRawInputDeviceName = deviceName ?? string.Empty;
        _lastRawInputDeviceId = MultiPartRoleCatalog.NormalizeDeviceId(
            string.IsNullOrWhiteSpace(serialNumber) ? deviceName : serialNumber);

        string nombre = ((_lastRawInputDeviceName ?? string.Empty) + " " + (serialNumber ?? string.Empty))
            .ToUpperInvariant();
        // A device counts as a scanner if its uppercased name plus serial contains any of these
        // three markers.
        _lastRawInputWasScanner =
            nombre.Contains("VID_05E0") ||
            nombre.Contains("ZEBRA") ||
            nombre.Contains("SCANNER");
        _lastRawInputSeenUtc = DateTime.UtcNow;
        _rawInputSequence++;
    }

    /// <summary>
    /// Example: seen at 10:00:00 and checked at 10:00:04 gives true, while 10:00:06 gives false.
    /// After a clear, the empty id makes it false.
    /// </summary>
    private bool HasFreshRawInputDevice()
    {
        return !string.IsNullOrWhiteSpace(_lastRawInputDeviceId) &&
               (DateTime.UtcNow - _lastRawInputSeenUtc).TotalSeconds <= 5;
    }

    /// <summary>
    /// Reactiva el receptor de teclado real después de un modal QA, sin cerrar el HID del scanner.
    /// </summary>
    private void RestoreRawInputAfterScannerModal()
    {
        // Clearing first stops a device seen before the modal from counting as fresh afterwards.
        ClearTrackedRawInputDevice();

        // Registration happens only with a live window handle. A failure is logged and does not
        // stop the form.
        if (IsHandleCreated && !IsDisposed)
        {
            try
            {
                RegisterKeyboardDevices();
                Console.WriteLine("Raw Input restaurado en MenuOperador después del modal QA.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("No se pudo restaurar Raw Input después del modal QA: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// _rawInputSequence is not reset, so it keeps counting across clears.
    /// </summary>
    private void ClearTrackedRawInputDevice()
    {
        _lastRawInputDeviceName = string.Empty;
        _lastRawInputDeviceId = string.Empty;
        _lastRawInputWasScanner = false;
        _lastRawInputSeenUtc = DateTime.MinValue;
    }

    /// <summary>
    /// Outside side-driven mode, and before the toggles exist, every catalog slot counts as
    /// selected. Otherwise the result is the checked toggles' Tags, without duplicates and in
    /// ascending order. It is empty when nothing is checked.
    /// </summary>
    private List<int> GetSelectedMultiSlotIndexes()
    {
        if (!UseSideDrivenMultiPartMode)
        {
            return MultiPartRoleCatalog.Build(Program.PartesSimultaneas).Select(x => x.SlotIndex).ToList();
        }

        if (_multiSlotSelectors == null || _multiSlotSelectors.Length == 0)
        {
            return MultiPartRoleCatalog.Build(Program.PartesSimultaneas).Select(x => x.SlotIndex).ToList();
        }

        return _multiSlotSelectors
            .Where(x => x != null && x.Checked)
            .Select(x => Convert.ToInt32(x.Tag))
            .Distinct()
            .OrderBy(x => x)
            .ToList();
    }

    /// <summary>
    /// Falls back step by step: checked slots first, then slots already in _multiSlots, then every
    /// catalog slot. This way the grid always has slots to draw in side-driven mode.
    /// </summary>
    private List<int> GetDisplaySlotIndexes()
    {
        if (!UseSideDrivenMultiPartMode)
        {
            return MultiPartRoleCatalog.Build(Program.PartesSimultaneas).Select(x => x.SlotIndex).ToList();
        }

        List<int> selected = GetSelectedMultiSlotIndexes();
        if (selected.Count > 0)
        {
            return selected;
        }

        if (_multiSlots.Count > 0)
        {
            return _multiSlots.Select(x => x.SlotIndex)
                .Distinct()
                .OrderBy(x => x)
                .ToList();
        }

        return MultiPartRoleCatalog.Build(Program.PartesSimultaneas).Select(x => x.SlotIndex).ToList();
    }

    /// <summary>
    /// Puts every toggle back to checked and repaints it. Null entries in the array are skipped.
    /// </summary>
    private void ApplyDefaultMultiSlotSelection()
    {
        if (_multiSlotSelectors == null)
        {
            return;
        }

        foreach (CheckBox selector in _multiSlotSelectors)
        {
            if (selector == null)
            {
                continue;
            }

            selector.Checked = true;
            UpdateMultiSlotSelectorVisual(selector);
        }
    }

    /// <summary>
    /// Enables or disables every toggle but leaves their checked state as it is.
    /// </summary>
    private void SetMultiSlotSelectionEnabled(bool enabled)
    {
        if (_multiSlotSelectors == null)
        {
            return;
        }

        foreach (CheckBox selector in _multiSlotSelectors)
        {
            if (selector != null)
            {
                selector.Enabled = enabled;
            }
        }
    }

    /// <summary>
    /// Outside side-driven mode there are no toggles to react to, so nothing is redrawn.
    /// </summary>
    private void RefreshMultiSlotSelectionSurface()
    {
        if (!UseSideDrivenMultiPartMode)
        {
            return;
        }

        LayoutMultiPartSurface();
        RenderMultiSlots();
    }

    /// <summary>
    /// The selection is captured when this is called. The catalog filtering and ordering run only
    /// when the result is enumerated.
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

    }
} 
