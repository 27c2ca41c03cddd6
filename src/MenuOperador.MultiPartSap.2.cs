/*
 * Runs the operator menu's multi-part mode, where several parts are produced at once and each one
 * has its own RunSlotContext with its work order, counters, material state and box state.
 * TryHandleMultiPartScan takes each Enter key, or each space when Program.espacio is "SI", and
 * sends it to one of two paths: startup validation, which enables each slot when its QR is
 * scanned, or production scanning, which counts pieces into a slot. When a box fills, production
 * either prints box labels and waits for them to be scanned (Program.sap == 1) or closes the box.
 * The flags _multiPartPrepared, _multiPartStarted, _multiPartFinalizing and
 * _multiMaterialRefreshRunning decide which path a scan takes and when txtCodigo accepts input.
 * Once every slot is validated, a two-minute timer reloads SAP material data for the validated
 * slots. Two layouts exist: a side-driven one that builds a slot the first time its role QR is
 * scanned, and a fixed-slot one where the slots already exist and advance in lockstep.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using PdfiumViewer;
namespace BelreVex
{
    public partial class MenuOperador : Classes_Modelo_labels.BaseScaledForm
    {
        /// <summary>
        /// Stores a material check on the slot. MaterialBlocked is the inverse of available. The
        /// message is cleared when material is available; otherwise a blank message becomes "Sin
        /// material". A null slot is ignored.
        /// </summary>
        private void ApplyMultiSlotMaterialState(RunSlotContext slot, bool available, string message)
        {
            if (slot == null)
            {
                return;
            }

            slot.MaterialBlocked = !available;
            slot.MaterialStatusMessage = available ? string.Empty : (string.IsNullOrWhiteSpace(message) ? "Sin material" : message);
            slot.LastMaterialCheck = DateTime.Now;
        }

        /// <summary>
        /// Works out PlannedBoxes from the first row of the work order as the planned quantity
        /// divided by slot.Snp, rounded up, with a minimum of 1. For example, FGCantPlan 250 with
        /// Snp 24 gives 10.42, which rounds up to 11 boxes, and FGCantPlan 0 is raised to 1. The
        /// early return for Snp &lt;= 0 avoids dividing by zero.
        /// </summary>
        private void RefreshSlotPlanCounters(RunSlotContext slot, DataTable workOrder)
        {
            if (slot == null || workOrder == null || workOrder.Rows.Count == 0 || slot.Snp <= 0)
            {
                return;
            }

            try
            {
                // A missing or null FGCantPlan leaves PlannedBoxes at its current value.
                if (workOrder.Columns.Contains("FGCantPlan") && !workOrder.Rows[0].IsNull("FGCantPlan"))
                {
                    double cantidadPlan = Convert.ToDouble(workOrder.Rows[0]["FGCantPlan"]);
                    slot.PlannedBoxes = Math.Max(1, (int)Math.Ceiling(cantidadPlan / slot.Snp));
                }
            }
            catch (Exception ex)
            {
                // A value that cannot be converted to a number is only logged, and PlannedBoxes
                // keeps its current value.
                Console.WriteLine("Error calculando plan de cajas multi slot: " + ex.Message);
            }
        }

        /// <summary>
        /// Picks CurrentBox in order of priority: first the number of a box label still waiting to
        /// be scanned, then the SAP next-box lookup when olsdos is off, and otherwise the last box
        /// recorded in report_realease plus one.
        /// </summary>
        private void RefreshSlotBoxCounters(RunSlotContext slot)
        {
            if (slot == null || string.IsNullOrWhiteSpace(slot.WO))
            {
                return;
            }

            // While a printed label is waiting to be scanned, the box shown must stay the one
            // printed on that label instead of moving on.
            if (slot.ExpectedBoxScanNumber > 0)
            {
                slot.CurrentBox = slot.ExpectedBoxScanNumber;
                return;
            }

            if (Program.sap == 1 && Program.olsdos != 1)
            {
                // With SAP on and olsdos off, SAP supplies the next box number directly and the
                // database is not read.
                slot.CurrentBox = Consulta_Altas.SAP.WorkS.ObtenerSiguienteCajaSap(slot.WO);
                return;
            }

            // caja stays 0 outside SAP with olsdos, and also when the query finds no row or fails,
            // so CurrentBox becomes 1.
            int caja = 0;
            if (Program.sap == 1 && Program.olsdos == 1)
            {
                try
                {
                    // A row matches when it has this work order and any of three part numbers. A
                    // blank client part or base part falls back to Modelo, so each parameter still
                    // holds a value. The newest row by id, then by box, is taken.
                    using (MySqlConnection connection = Conexion.ObtenerConexion())
                    using (MySqlCommand cmd = new MySqlCommand(@"
                                SELECT box
                                  FROM report_realease
                                 WHERE work_order  = @wo
                                   AND (number_part = @part OR number_part = @clientPart OR number_part = @basePart)
                              ORDER BY id DESC, box DESC
                                 LIMIT 1;", connection))
                    {
                        cmd.Parameters.AddWithValue("@wo", slot.WO);
                        cmd.Parameters.AddWithValue("@part", slot.Modelo ?? string.Empty);
                        cmd.Parameters.AddWithValue("@clientPart", string.IsNullOrWhiteSpace(slot.ModeloCliente) ? (slot.Modelo ?? string.Empty) : slot.ModeloCliente);
                        cmd.Parameters.AddWithValue("@basePart", string.IsNullOrWhiteSpace(slot.BaseModelo) ? (slot.Modelo ?? string.Empty) : slot.BaseModelo);
                        connection.Open();
                        object result = cmd.ExecuteScalar();
                        // A DBNull result or one that is not an integer is ignored, which leaves
                        // caja at 0.
                        if (result != null && result != DBNull.Value && int.TryParse(result.ToString(), out int dbBox))
                        {
                            caja = dbBox;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error calculando caja release multi slot: " + ex.Message);
                }
            }

            // For example, a last recorded box of 7 gives CurrentBox 8, and no record gives 1.
            // Math.Max keeps a stored negative box from giving a number below 1.
            slot.CurrentBox = Math.Max(1, caja + 1);
        }

        /// <summary>
        /// Creates the timer only once and attaches its Tick handler only at that point, so calling
        /// this again just restarts a stopped timer and never adds a second handler. It does
        /// nothing outside multi-part mode.
        /// </summary>
        private void StartMultiPartMaterialTimer()
        {
            if (!IsMultiPartMode)
            {
                return;
            }

            if (_multiMaterialTimer == null)
            {
                _multiMaterialTimer = new System.Windows.Forms.Timer();
                // 120000 ms means a tick every two minutes.
                _multiMaterialTimer.Interval = 120000;
                // Exceptions are caught inside the async lambda because an error escaping an async
                // void Tick handler would reach the UI message loop.
                _multiMaterialTimer.Tick += async (s, e) =>
                {
                    try
                    {
                        await RefreshMultiPartMaterialsAsync();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error refrescando materiales multi slot: " + ex.Message);
                    }
                };
            }

            if (!_multiMaterialTimer.Enabled)
            {
                _multiMaterialTimer.Start();
            }
        }

        /// <summary>
        /// Stops the ticks and clears the re-entry guard, so the next start can refresh again.
        /// </summary>
        private void StopMultiPartMaterialTimer()
        {
            _multiMaterialTimer?.Stop();
            _multiMaterialRefreshRunning = false;
        }

        /// <summary>
        /// Reloads SAP data for each validated slot in SlotIndex order, marks a slot "Error SAP"
        /// when its load fails, and repaints each card. It returns at once when a refresh is
        /// already running, outside multi-part mode, or before production has started.
        /// </summary>
        private async Task RefreshMultiPartMaterialsAsync()
        {
            if (_multiMaterialRefreshRunning || !IsMultiPartMode || !_multiPartStarted)
            {
                return;
            }

            // Slots that have not passed startup validation have no run loaded yet, so they are
            // skipped.
            List<RunSlotContext> slots = _multiSlots.Where(slot => slot != null && slot.StartupValidated).OrderBy(slot => slot.SlotIndex).ToList();
            if (slots.Count == 0)
            {
                return;
            }

            // The guard is set before the first await, so a tick that arrives while SAP calls are
            // still pending returns right away.
            _multiMaterialRefreshRunning = true;
            try
            {
                foreach (RunSlotContext slot in slots)
                {
                    // The earlier state is saved before the reload, so the recovery message only
                    // appears when a slot goes from blocked to unblocked.
                    bool wasBlocked = slot.MaterialBlocked;
                    // Passes setupProductionState false, while the startup path passes true for
                    // the same loader.
                    bool loaded = await LoadMultiSlotSapDataAsync(slot, setupProductionState: false);
                    if (!loaded)
                    {
                        ApplyMultiSlotMaterialState(slot, false, "Error SAP");
                    }

                    RefreshMultiSlot(slot);
                    if (wasBlocked && !slot.MaterialBlocked)
                    {
                        MostrarMensajeTemporal("OK material recuperado para " + BuildMultiSlotRoleName(slot.SlotIndex) + ".", 3);
                    }
                }
            }
            finally
            {
                // Input is re-enabled and refocused even if a slot refresh throws, unless a close
                // is running or its retry is still pending.
                _multiMaterialRefreshRunning = false;
                if (!_multiPartFinalizing && !_multiRetryButton.Visible)
                {
                    txtCodigo.Enabled = true;
                }
                txtCodigo.Focus();
            }
        }

        /// <summary>
        /// Rebuilds the whole card grid. Each display slot index gets a RunSlotControl bound to its
        /// context, or a placeholder card when no context exists yet.
        /// </summary>
        private void RenderMultiSlots()
        {
            if (_multiGrid == null)
            {
                return;
            }

            List<int> slotIndexes = GetDisplaySlotIndexes();
            // The grid always has at least one cell, so an empty selection still lays out.
            int gridSlots = Math.Max(1, slotIndexes.Count);
            ConfigureMultiGrid(gridSlots);
            _multiGrid.SuspendLayout();
            try
            {
                // Both the grid and the control map are cleared, so _multiSlotControls only ever
                // points at cards currently on screen, and each new card gets its own event
                // subscriptions.
                _multiGrid.Controls.Clear();
                _multiSlotControls.Clear();

                for (int i = 0; i < slotIndexes.Count; i++)
                {
                    int slotIndex = slotIndexes[i];
                    // A selected index with no context yet, such as a side-driven role not scanned
                    // so far, falls to the placeholder branch.
                    RunSlotContext slot = _multiSlots.FirstOrDefault(s => s.SlotIndex == slotIndex);
                    Control cardControl;
                    if (slot == null)
                    {
                        cardControl = CreateMultiSlotPlaceholder(slotIndex);
                    }
                    else
                    {
                        RunSlotControl control = new RunSlotControl
                        {
                            Dock = DockStyle.Fill,
                            Margin = new Padding(6)
                        };
                        control.DefectoSeleccionado += HandleMultiSlotDefectoSeleccionado;
                        control.ReiniciarSlotSolicitado += HandleReiniciarSlotSolicitado;
                        control.Bind(slot);
                        // The map is keyed by SlotIndex, so later refreshes of a slot reach the
                        // card that is currently shown.
                        _multiSlotControls[slot.SlotIndex] = control;
                        cardControl = control;
                    }

                    // Cards are placed row by row. With 2 columns, i = 3 goes to column 1, row 1;
                    // with a single column, every card gets its own row.
                    int column = _multiGrid.ColumnCount == 1 ? 0 : i % _multiGrid.ColumnCount;
                    int row = _multiGrid.ColumnCount == 1 ? i : i / _multiGrid.ColumnCount;
                    _multiGrid.Controls.Add(cardControl, column, row);
                }
            }
            finally
            {
                // This runs in finally, so layout resumes and the grid is shown even if building a
                // card throws.
                _multiGrid.ResumeLayout(true);
                _multiGrid.Visible = true;
                _multiGrid.BringToFront();
                PositionFooterMenuButton();
                _multiGrid.Refresh();
            }
        }

        /// <summary>
        /// Returns true when the key ends a scan in multi-part mode and has been consumed; false
        /// lets the caller handle the key as usual. Keys are not taken while a close is running.
        /// </summary>
        private bool TryHandleMultiPartScan(KeyPressEventArgs e)
        {
            if (!IsMultiPartMode || _multiPartFinalizing)
            {
                return false;
            }

            bool isPanelScanChar = e.KeyChar == Convert.ToChar(Keys.Return) ||
                                   (Program.espacio == "SI" && e.KeyChar == ' ');
            if (!isPanelScanChar)
            {
                return false;
            }

            // Marcar el evento como manejado ANTES de cualquier operacion async
            // para evitar que KeyPress se dispare varias veces y provoque doble scan.
            e.Handled = true;

            // Prepared but not started goes to startup validation, and started goes to production
            // counting. When neither flag is set, the key is still marked handled and true is
            // returned.
            if (_multiPartPrepared && !_multiPartStarted)
            {
                HandleMultiPartStartupValidation();
            }
            else if (_multiPartStarted)
            {
                HandleMultiPartScanAsync();
            }
            return true;
        }

        /// <summary>
        /// Enables slots one at a time from their startup QR scans, and starts production once none
        /// are left. The side-driven branch returns on its own, so the code after it only runs in
        /// fixed-slot mode.
        /// </summary>
        private async void HandleMultiPartStartupValidation()
        {
            if (UseSideDrivenMultiPartMode)
            {
                // Preparation is tried here if it has not happened yet. If it still fails, the
                // scan is dropped.
                if (!_multiPartPrepared)
                {
                    await PrepareSideDrivenMultiPartAsync();
                    if (!_multiPartPrepared)
                    {
                        txtCodigo.Text = string.Empty;
                        txtCodigo.Focus();
                        return;
                    }
                }

                string rawStartup = txtCodigo.Text.Trim();
                string normalizedStartup = NormalizeMultiCode(rawStartup);
                // The scanned code must resolve to a role in the catalog for
                // Program.PartesSimultaneas, which also gives the base model used to look up the
                // station.
                if (!MultiPartRoleCatalog.TryResolveRoleFromModel(normalizedStartup, Program.PartesSimultaneas, out MultiPartRoleDefinition scannedRole, out string scannedBaseModel))
                {
                    MostrarMensajeTemporal("El QR no corresponde a un lado activo: " + normalizedStartup, 5);
                    txtCodigo.Text = string.Empty;
                    txtCodigo.Focus();
                    return;
                }

                // The resolved role must be one of the sides selected for this run.
                List<int> selectedSlots = GetSelectedMultiSlotIndexes();
                if (!selectedSlots.Contains(scannedRole.SlotIndex))
                {
                    MostrarMensajeTemporal("Ese QR corresponde a un lado no activo: " + scannedRole.RoleCode, 5);
                    txtCodigo.Text = string.Empty;
                    txtCodigo.Focus();
                    return;
                }

                // The device check only applies when a recent raw input device is known. Without
                // that information, any scanner may enable the side.
                if (HasFreshRawInputDevice())
                {
                    List<int> deviceSlots = GetSlotsAssignedToCurrentDevice(new[] { scannedRole.SlotIndex });
                    if (!deviceSlots.Contains(scannedRole.SlotIndex))
                    {
                        MostrarMensajeTemporal("Ese teclado/escaner no esta dado de alta para " + BuildMultiSlotRoleName(scannedRole.SlotIndex) + ".", 6);
                        txtCodigo.Text = string.Empty;
                        txtCodigo.Focus();
                        return;
                    }
                }

                RunSlotContext ctx = _multiSlots.FirstOrDefault(candidate => candidate.SlotIndex == scannedRole.SlotIndex);
                // A second startup scan of a side that is already enabled is rejected and changes
                // nothing.
                if (ctx != null && ctx.StartupValidated)
                {
                    MostrarMensajeTemporal("Ese lado ya fue habilitado: " + BuildMultiSlotRoleName(ctx.SlotIndex) + ".", 4);
                    txtCodigo.Text = string.Empty;
                    txtCodigo.Focus();
                    return;
                }

                // On the first scan of a side, the code looks up the station model, builds the
                // context, loads SAP data, sets up defects, grid size and stored box state, and
                // then adds the context. Any failure returns before _multiSlots is changed.
                if (ctx == null)
                {
                    ConsultaModelo.ModeloEstacionInfo modelInfo;
                    if (!ConsultaModelo.TryObtenerModeloEstacionPorBase(scannedBaseModel, out modelInfo))
                    {
                        MostrarMensajeTemporal("El numero de parte no esta dado de alta en ModeloEstacion: " + scannedBaseModel, 6);
                        txtCodigo.Text = string.Empty;
                        txtCodigo.Focus();
                        return;
                    }

                    ctx = BuildSideDrivenContext(modelInfo, scannedRole);
                    if (ctx == null)
                    {
                        MostrarMensajeTemporal("No se pudo preparar el lado escaneado.", 5);
                        txtCodigo.Text = string.Empty;
                        txtCodigo.Focus();
                        return;
                    }

                    bool loaded = await LoadMultiSlotSapDataAsync(ctx, setupProductionState: true);
                    if (!loaded)
                    {
                        txtCodigo.Text = string.Empty;
                        txtCodigo.Focus();
                        return;
                    }

                    PrepareMultiSlotDefects(ctx);
                    // The card grid's rows and columns are derived from Snp, the box capacity.
                    CalcularFilasColumnas(ctx.Snp, out int filasCtx, out int columnasCtx);
                    ctx.Filas = filasCtx;
                    ctx.Columnas = columnasCtx;
                    // The box is reset before the stored state is loaded, so the database state is
                    // applied to an empty box.
                    ctx.ResetBox();
                    LoadMultiSlotBoxStateFromDb(ctx);
                    _multiSlots.Add(ctx);
                    // The list is sorted again so that later lookups and loops keep SlotIndex
                    // order.
                    _multiSlots.Sort((left, right) => left.SlotIndex.CompareTo(right.SlotIndex));
                }

                ctx.StartupValidated = true;
                // Slot selection is locked once any side has been enabled.
                SetMultiSlotSelectionEnabled(false);
                ApplySlotGlobals(ctx);
                RenderMultiSlots();
                UpdateManualQrForSlot(ctx);
                UpdateImpresionManualAvailability();
                txtCodigo.Text = string.Empty;

                // Counts selected sides that have no context yet or are not validated. For
                // example, 3 selected sides with 2 validated gives pending 1 and the status
                // "Faltan 1 lado(s)".
                int pending = selectedSlots.Count(slotIndex =>
                {
                    RunSlotContext c = _multiSlots.FirstOrDefault(candidate => candidate.SlotIndex == slotIndex);
                    return c == null || !c.StartupValidated;
                });
                if (pending <= 0)
                {
                    _multiPartStarted = true;
                    StartMultiPartMaterialTimer();
                    btnIniciar.Enabled = false;
                    txtCodigo.Enabled = true;
                    UpdateMultiStatus("Todos los lados activos quedaron habilitados. Produccion lista.");
                    MostrarMensajeTemporal("Todos los QR por lado ya fueron validados.", 3);
                }
                else
                {
                    UpdateMultiStatus("QR validado para " + BuildMultiSlotRoleName(ctx.SlotIndex) + ". Faltan " + pending.ToString() + " lado(s) por validar.");
                    MostrarMensajeTemporal("QR validado: " + BuildMultiSlotRoleName(ctx.SlotIndex) + ".", 3);
                }

                txtCodigo.Focus();
                return;
            }

            // In fixed-slot mode the slots already exist. The code must match a slot that accepts
            // the current device and is not yet validated; if several match, the lowest SlotIndex
            // wins.
            string raw = txtCodigo.Text.Trim();
            string normalized = NormalizeMultiCode(raw);
            List<RunSlotContext> startupMatches = GetDeviceEligibleSlots()
                .Where(s => s.Matches(normalized))
                .Where(s => !s.StartupValidated)
                .OrderBy(s => s.SlotIndex)
                .ToList();

            RunSlotContext slot = startupMatches.FirstOrDefault();
            if (slot == null)
            {
                // Tells apart a code that matches some slot (already validated or the wrong
                // device) from one that matches no slot at all.
                if (_multiSlots.Any(s => s.Matches(normalized)))
                    MostrarMensajeTemporal("Ese QR ya fue validado o el dispositivo no corresponde al slot: " + normalized, 4);
                else
                    MostrarMensajeTemporal("El QR no pertenece a ningun slot configurado: " + normalized, 4);
                txtCodigo.Text = "";
                txtCodigo.Focus();
                return;
            }

            slot.StartupValidated = true;
            RefreshMultiSlot(slot);
            UpdateManualQrForSlot(slot);
            txtCodigo.Text = "";

            // A startup scan can also print one help label for the slot it just enabled.
            if (ShouldPrintMultiSlotHelpVisual(raw, slot))
            {
                await PrintSingleLabelForMultiSlotAsync(slot);
            }

            // Unlike the side-driven branch, this counts pending slots across all of _multiSlots,
            // not only the selected indexes.
            int pendientes = _multiSlots.Count(s => !s.StartupValidated);
            if (pendientes == 0)
            {
                _multiPartStarted = true;
                btnIniciar.Enabled = false;
                StartMultiPartMaterialTimer();
                UpdateMultiStatus("Todos los QR iniciales validados. Produccion habilitada.");
                MostrarMensajeTemporal("Multi partes listo para producir.", 3);
            }
            else
            {
                UpdateMultiStatus("QR validado para " + slot.Modelo + ". Escanea el siguiente QR visible. Faltan " + pendientes + " slot(s).");
                MostrarMensajeTemporal("QR validado: " + slot.Modelo, 2);
            }

            txtCodigo.Focus();
        }

        /// <summary>
        /// Handles a scan after production has started. Box-label scans are checked first; then the
        /// code counts a piece in side-driven or fixed-slot mode, and either waits for box labels
        /// or closes the box when it is full.
        /// </summary>
        private async void HandleMultiPartScanAsync()
        {
            string raw = txtCodigo.Text.Trim();
            string normalized = NormalizeMultiCode(raw);
            string parametro = ExtractMultiParametro(raw);

            // With espacio enabled, an empty normalized code is a space count: it registers a
            // piece without a scanned serial.
            bool isSpaceCount = string.Equals(Program.espacio, "SI", StringComparison.OrdinalIgnoreCase) &&
                                string.IsNullOrWhiteSpace(normalized);

            // Codigos de caja Jaldavan tienen prioridad — no deben ser consumidos
            // como espacio cuando una caja anterior queda esperando su escaneo.
            RunSlotContext waitingSlot = ResolveWaitingBoxScanSlot(raw);
            if (waitingSlot != null)
            {
                await HandleBoxLabelScanAsync(waitingSlot, raw);
                return;
            }

            if (UseSideDrivenMultiPartMode)
            {
                // A space count first tries a paired LH/RH set, and then a single slot for space
                // counting. A real code goes to the slot whose model it matches.
                List<RunSlotContext> pairedSlots = isSpaceCount ? ResolvePairedSpaceProductionSlots() : new List<RunSlotContext>();
                RunSlotContext sideSlot = pairedSlots.Count > 0 ? pairedSlots[0] : (isSpaceCount ? ResolveSpaceProductionSlot() : ResolveProductionSlot(normalized));
                // A lone space count that lands on a slot flagged EspacioPareado is rejected,
                // because paired slots must count together. The message names the most specific
                // cause: an unregistered device, pairing, no active run, or an unknown model.
                if (sideSlot == null || (isSpaceCount && pairedSlots.Count == 0 && string.Equals(sideSlot.EspacioPareado, "SI", StringComparison.OrdinalIgnoreCase)))
                {
                    if (HasFreshRawInputDevice() && !_multiSlots.Any(SlotAcceptsCurrentDevice))
                        MostrarMensajeTemporal("Ese teclado/escaner no esta asignado a ningun slot activo.", 5);
                    else if (isSpaceCount && _multiSlots.Any(candidate => string.Equals(candidate.EspacioPareado, "SI", StringComparison.OrdinalIgnoreCase)))
                        MostrarMensajeTemporal("La pareja LH/RH con espacio pareado debe correr junta y avanzar al mismo conteo.", 5);
                    else if (isSpaceCount)
                        MostrarMensajeTemporal("Ese lado no tiene una corrida activa para contar con espacio.", 5);
                    else
                        MostrarMensajeTemporal("El codigo no corresponde a un modelo cargado en los slots activos: " + normalized, 5);
                    txtCodigo.Text = string.Empty;
                    txtCodigo.Focus();
                    return;
                }

                if (isSpaceCount)
                {
                    normalized = sideSlot.Modelo;
                }

                // A blocked slot drops the scan without registering a count.
                if (SlotIsBlockedForProduction(sideSlot))
                {
                    txtCodigo.Text = string.Empty;
                    txtCodigo.Focus();
                    return;
                }

                // The slot's globals are applied before any help print or registration for this
                // slot.
                ApplySlotGlobals(sideSlot);
                if (ShouldPrintMultiSlotHelpVisual(raw, sideSlot))
                {
                    txtCodigo.Text = string.Empty;
                    await PrintSingleLabelForMultiSlotAsync(sideSlot);
                    txtCodigo.Focus();
                    return;
                }
                // A code ending in "$" is consumed without counting; the help-label check above
                // gets the first chance at it.
                if ((raw ?? string.Empty).TrimEnd().EndsWith("$", StringComparison.Ordinal))
                {
                    txtCodigo.Text = string.Empty;
                    txtCodigo.Focus();
                    return;
                }

                // The same parametro already in the current box is rejected as a repeated count.
                // An empty parametro skips this check.
                foreach (Registro registroExistente in sideSlot.RegistrosTemporales)
                {
                    if (!string.IsNullOrWhiteSpace(parametro) && registroExistente.Parametro == parametro)
                    {
                        MostrarMensajeTemporal("Conteo repetido en " + BuildMultiSlotRoleName(sideSlot.SlotIndex) + ".", 4);
                        txtCodigo.Text = string.Empty;
                        txtCodigo.Focus();
                        return;
                    }
                }

                // A paired count goes into both slots. Every target is checked for a block first,
                // so neither slot of a pair advances alone.
                List<RunSlotContext> targetSlots = pairedSlots.Count > 0 ? pairedSlots : new List<RunSlotContext> { sideSlot };
                RunSlotContext blockedTarget = targetSlots.FirstOrDefault(SlotIsBlockedForProduction);
                if (blockedTarget != null)
                {
                    txtCodigo.Text = string.Empty;
                    txtCodigo.Focus();
                    return;
                }

                foreach (RunSlotContext targetSlot in targetSlots)
                {
                    // Paired registrations get an empty parametro, so they never trigger the
                    // repeated-count check.
                    string slotParametro = pairedSlots.Count > 0 ? string.Empty : parametro;
                    RegisterProductionForSlot(targetSlot, targetSlot.Modelo, slotParametro);
                    RefreshMultiSlot(targetSlot);
                }

                txtCodigo.Text = string.Empty;
                if (pairedSlots.Count > 0)
                    UpdateMultiStatus(
                        "Registrado en pareja " + BuildMultiSlotRoleName(pairedSlots[0].SlotIndex) + " + " +
                        BuildMultiSlotRoleName(pairedSlots[1].SlotIndex) + ": " +
                        pairedSlots[0].Conteo + "/" + pairedSlots[0].Snp + ".");
                else
                    UpdateMultiStatus("Registrado en " + BuildMultiSlotRoleName(sideSlot.SlotIndex) + ": " + sideSlot.Conteo + "/" + sideSlot.Snp + ".");

                // A paired box only closes when both slots have reached Snp. SAP mode prints each
                // slot's label and waits for the scans; otherwise each slot is closed in turn.
                if (pairedSlots.Count > 0)
                {
                    if (pairedSlots.All(candidate => candidate.Conteo >= candidate.Snp))
                    {
                        if (Program.sap == 1)
                        {
                            // SAP: NO finaliza hasta que el operario escanee la etiqueta impresa.
                            foreach (RunSlotContext pairedSlot in pairedSlots)
                                await PrintSlotBoxLabelAsync(pairedSlot);
                            MostrarMensajeTemporal("Caja completa en pareja. Escanea las etiquetas impresas de cada slot.", 6);
                        }
                        else
                        {
                            foreach (RunSlotContext pairedSlot in pairedSlots)
                                await FinalizarSlotCycleAsync(pairedSlot);
                        }
                    }
                }
                else if (sideSlot.Conteo >= sideSlot.Snp)
                {
                    if (Program.sap == 1)
                    {
                        // SAP: NO finaliza hasta que el operario escanee la etiqueta impresa.
                        await PrintSlotBoxLabelAsync(sideSlot);
                        // The wording of the prompt depends on Program.olsdos.
                        string msgCaja = Program.olsdos == 1
                            ? "Caja completa en " + BuildMultiSlotRoleName(sideSlot.SlotIndex) + ". Escanea la etiqueta Jaldavan impresa."
                            : "Caja completa en " + BuildMultiSlotRoleName(sideSlot.SlotIndex) + ". Escanea la etiqueta impresa de la caja.";
                        MostrarMensajeTemporal(msgCaja, 6);
                    }
                    else
                    {
                        await FinalizarSlotCycleAsync(sideSlot);
                    }
                }

                txtCodigo.Focus();
                return;
            }

            // In fixed-slot mode the scanned code must match a loaded model.
            RunSlotContext slot = ResolveProductionSlot(normalized);
            if (slot == null)
            {
                MostrarMensajeTemporal("El codigo no pertenece a ningun modelo cargado: " + normalized, 4);
                txtCodigo.Text = "";
                txtCodigo.Focus();
                return;
            }

            if (SlotIsBlockedForProduction(slot))
            {
                txtCodigo.Text = "";
                txtCodigo.Focus();
                return;
            }

            if (ShouldPrintMultiSlotHelpVisual(raw, slot))
            {
                txtCodigo.Text = "";
                await PrintSingleLabelForMultiSlotAsync(slot);
                txtCodigo.Focus();
                return;
            }
            if ((raw ?? string.Empty).TrimEnd().EndsWith("$", StringComparison.Ordinal))
            {
                txtCodigo.Text = "";
                txtCodigo.Focus();
                return;
            }

            // Lockstep rule: a slot can only count while it is at the lowest count. For example,
            // with counts 3, 2 and 2, the slot at 3 is refused until the other two reach 3.
            int minConteo = _multiSlots.Min(s => s.Conteo);
            if (slot.Conteo > minConteo)
            {
                MostrarMensajeTemporal("Ese modelo ya va adelante. Escanea primero los modelos faltantes.", 4);
                txtCodigo.Text = "";
                txtCodigo.Focus();
                return;
            }

            foreach (Registro registro in slot.RegistrosTemporales)
            {
                if (!string.IsNullOrWhiteSpace(parametro) && registro.Parametro == parametro)
                {
                    MostrarMensajeTemporal("Conteo repetido en " + slot.Modelo, 4);
                    txtCodigo.Text = "";
                    txtCodigo.Focus();
                    return;
                }
            }

            // Date and time are formatted as separate strings, yyyy-MM-dd and HH:mm:ss.
            string fechaLocal = DateTime.Now.ToString("yyyy-MM-dd");
            string horaLocal = DateTime.Now.ToString("HH:mm:ss");
            // Conteo is incremented first and is the 1-based place in the box, so its cell is
            // Conteo - 1; the first piece sets EstadoCeldas[0] = 2. The bounds check skips marking
            // a cell when Conteo goes past the cell list.
            slot.Conteo++;
            slot.CeldaActual = slot.Conteo;
            if (slot.EstadoCeldas != null && slot.Conteo - 1 < slot.EstadoCeldas.Count)
                slot.EstadoCeldas[slot.Conteo - 1] = 2;

            Registro nuevo = new Registro
            {
                NumSerie = normalized,
                Fecha = fechaLocal,
                Hora = horaLocal,
                WorkOrder = slot.WO,
                Parametro = parametro,
                Area = slot.Area,
                NoLugarEnCaja = slot.Conteo
            };
            slot.RegistrosTemporales.Add(nuevo);
            // The save is started without being awaited, so the card refresh and the box check run
            // without waiting for it.
            GuardarRegistroMultiAsync(slot, nuevo);
            RefreshMultiSlot(slot);
            txtCodigo.Text = "";

            // Uses exact equality, so every slot must sit exactly at its Snp.
            if (_multiSlots.All(s => s.Conteo == s.Snp))
            {
                if (Program.sap == 1)
                {
                    // SAP: NO finaliza hasta que el operario escanee cada etiqueta impresa.
                    foreach (RunSlotContext completedSlot in _multiSlots.Where(s => s.Conteo >= s.Snp))
                        await PrintSlotBoxLabelAsync(completedSlot);
                    // The wording of the prompt depends on Program.olsdos.
                    string msgAll = Program.olsdos == 1
                        ? "Todas las cajas completas. Escanea las etiquetas Jaldavan impresas por slot."
                        : "Todas las cajas completas. Escanea las etiquetas impresas por slot.";
                    MostrarMensajeTemporal(msgAll, 6);
                }
                else
                {
                    await FinalizarMultiParteAsync();
                }
            }
            else
            {
                txtCodigo.Focus();
            }
        }

        /// <summary>
        /// Closes full boxes. Side-driven mode closes each slot that is at capacity and not yet
        /// sent, in SlotIndex order. Fixed-slot mode checks the printer of every unsent slot,
        /// closes all unsent slots on worker threads, and resets every box only when all of them
        /// succeed; otherwise it shows the retry button.
        /// </summary>
        private async Task FinalizarMultiParteAsync()
        {
            if (_multiPartFinalizing || !_multiPartStarted)
            {
                return;
            }

            if (UseSideDrivenMultiPartMode)
            {
                // Set before any await, so scans are ignored by TryHandleMultiPartScan and a
                // second call returns at once.
                _multiPartFinalizing = true;
                txtCodigo.Enabled = false;
                try
                {
                    List<RunSlotContext> pendingSlots = _multiSlots
                        .Where(slot => slot.Conteo >= slot.Snp && !slot.SendDataOk)
                        .OrderBy(slot => slot.SlotIndex)
                        .ToList();

                    // With nothing pending, the retry button is hidden; the finally block still
                    // re-enables input.
                    if (pendingSlots.Count == 0)
                    {
                        _multiRetryButton.Visible = false;
                        return;
                    }

                    foreach (RunSlotContext pendingSlot in pendingSlots)
                    {
                        await FinalizarSlotCycleAsync(pendingSlot);
                    }
                }
                finally
                {
                    _multiPartFinalizing = false;
                    // The retry button stays visible while any full slot still has SendDataOk
                    // false.
                    _multiRetryButton.Visible = _multiSlots.Any(slot => slot.Conteo >= slot.Snp && !slot.SendDataOk);
                    txtCodigo.Enabled = true;
                    txtCodigo.Focus();
                }
                return;
            }

            _multiPartFinalizing = true;
            _multiRetryButton.Visible = false;
            txtCodigo.Enabled = false;
            try
            {
                foreach (RunSlotContext slot in _multiSlots.Where(s => !s.SendDataOk))
                {
                    // Any unavailable printer stops the close before a slot is finalized. Because
                    // the retry button is then visible, the finally block leaves input disabled.
                    if (!LabelPrinter.CheckPrinter(slot.PrinterName))
                    {
                        MostrarMensajeTemporal("La impresora no esta disponible: " + slot.PrinterName, 6);
                        _multiRetryButton.Visible = true;
                        return;
                    }
                }

                // Each pending slot is finalized on a worker thread, one after another, and all of
                // them are tried even when some return false.
                List<bool> resultados = new List<bool>();
                // A retry runs again only for slots whose SendDataOk is still false.
                foreach (RunSlotContext pendiente in _multiSlots.Where(s => !s.SendDataOk).ToList())
                    resultados.Add(await Task.Run(() => FinalizarSlotMultiParte(pendiente)));
                bool[] results = resultados.ToArray();

                // Boxes are reset only when every slot succeeded; a single failure leaves all
                // boxes as they are and shows the retry button.
                if (results.All(r => r))
                {
                    MostrarMensajeTemporal("Cajas multi parte completadas.", 4);
                    foreach (RunSlotContext slot in _multiSlots)
                    {
                        slot.ResetBox();
                        RefreshMultiSlot(slot);
                    }
                    txtCodigo.Enabled = true;
                    txtCodigo.Focus();
                }
                else
                {
                    MostrarMensajeTemporal("Uno o mas slots fallaron. Reintenta cierre antes de seguir.", 6);
                    _multiRetryButton.Visible = true;
                }
            }
            finally
            {
                _multiPartFinalizing = false;
                // Input stays disabled while the retry button is visible, so the close must be
                // retried before scanning continues.
                if (!_multiRetryButton.Visible)
                {
                    txtCodigo.Enabled = true;
                }
            }
        }
    }
}
