/*
 * Processes each code scanned into txtCodigo while several run slots each count parts toward their
 * own box. A scan is first offered as a box label to any slot waiting for one. Otherwise it
 * follows one of two paths: the side-driven path picks one slot, or a paired LH/RH couple, from
 * the scanned model or from the side's active run. The classic path requires every slot to advance
 * in lockstep. A full box either prints a box label and waits for it to be scanned back (when
 * Program.sap is 1) or is finalized per slot, and slots reset only after success. The _multiSlots
 * list, the _multiSlotControls dictionary keyed by SlotIndex, and the _multiPartFinalizing flag
 * and retry button gate input while boxes close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using BelreVex.Classes_Modelo_labels;
using BelreVex.Consulta_Altas.SAP;

namespace BelreVex
{
    public partial class MenuOperador : BaseScaledForm
    {
        /// <summary>
        /// Handles one scan. Most exits clear txtCodigo and return focus to it, so a rejected scan
        /// never lingers into the next one.
        /// </summary>
        private async void HandleMultiPartScanAsync()
        {
            string raw = txtCodigo.Text.Trim();
            string normalized = NormalizeMultiCode(raw);
            string parametro = ExtractMultiParametro(raw);
            // A scan whose normalized model code is blank counts as a space count only when
            // Program.espacio is SI. The slot then comes from the side's active run instead of
            // from the code.
            bool isSpaceCount = string.Equals(Program.espacio, "SI", StringComparison.OrdinalIgnoreCase)
                                && string.IsNullOrWhiteSpace(normalized);

            // Box-label scans take priority: if a waiting slot claims this scan, it is handled as
            // that slot's box label and nothing is counted.
            RunSlotContext waitingSlot = ResolveWaitingBoxScanSlot(raw);
            if (waitingSlot != null)
            {
                await HandleBoxLabelScanAsync(waitingSlot, raw);
                return;
            }

            if (UseSideDrivenMultiPartMode)
            {
                // The paired list is built only for space counts. For a normal scan it stays
                // empty, so later steps target sideSlot alone.
                List<RunSlotContext> pairedSlots = isSpaceCount
                    ? ResolvePairedSpaceProductionSlots()
                    : new List<RunSlotContext>();
                // Precedence: first slot of a pair, then the side's space-count slot, then the
                // slot whose model matches the normalized code.
                RunSlotContext sideSlot = pairedSlots.Count > 0
                    ? pairedSlots[0]
                    : isSpaceCount
                        ? ResolveSpaceProductionSlot()
                        : ResolveProductionSlot(normalized);
                // Also rejects a space count that resolved a single slot flagged EspacioPareado SI
                // without its partner, so one half of a pair can never count alone.
                if (sideSlot == null
                    || (isSpaceCount
                        && pairedSlots.Count == 0
                        && string.Equals(sideSlot.EspacioPareado, "SI", StringComparison.OrdinalIgnoreCase)))
                {
                    // The message is chosen in order: unassigned input device, then the
                    // paired-space rule, then no active run for the side, and only then an unknown
                    // model.
                    if (HasFreshRawInputDevice()
                        && !_multiSlots.Any(SlotAcceptsCurrentDevice))
                    {
                        MostrarMensajeTemporal("Ese teclado/escaner no esta asignado a ningun slot activo.", 5);
                    }
                    else if (isSpaceCount
                             && _multiSlots.Any(candidate => string.Equals(candidate.EspacioPareado, "SI", StringComparison.OrdinalIgnoreCase)))
                    {
                        MostrarMensajeTemporal("La pareja LH/RH con espacio pareado debe correr junta y avanzar al mismo conteo.", 5);
                    }
                    else if (isSpaceCount)
                    {
                        MostrarMensajeTemporal("Ese lado no tiene una corrida activa para contar con espacio.", 5);
                    }
                    else
                    {
                        MostrarMensajeTemporal("El codigo no corresponde a un modelo cargado en los slots activos: " + normalized, 5);
                    }
                    txtCodigo.Text = string.Empty;
                    txtCodigo.Focus();
                    return;
                }

                // A space count carries no model, so the slot's own model stands in for the
                // scanned code from here on.
                if (isSpaceCount)
                    normalized = sideSlot.Modelo;

                // SlotIsBlockedForProduction shows its own message, so this branch only clears the
                // input.
                if (SlotIsBlockedForProduction(sideSlot))
                {
                    txtCodigo.Text = string.Empty;
                    txtCodigo.Focus();
                    return;
                }

                ApplySlotGlobals(sideSlot);

                if (ShouldPrintMultiSlotHelpVisual(raw, sideSlot))
                {
                    txtCodigo.Text = string.Empty;
                    await PrintSingleLabelForMultiSlotAsync(sideSlot);
                    txtCodigo.Focus();
                    return;
                }

                // A trailing "$" that did not trigger the help label is dropped here without
                // counting.
                if (raw.TrimEnd().EndsWith("$", StringComparison.Ordinal))
                {
                    txtCodigo.Text = string.Empty;
                    txtCodigo.Focus();
                    return;
                }

                // Rejects a repeated non-blank parametro already held in this slot's temporary
                // records. A blank parametro is never treated as a repeat.
                foreach (var registro in sideSlot.RegistrosTemporales)
                {
                    if (!string.IsNullOrWhiteSpace(parametro) && registro.Parametro == parametro)
                    {
                        MostrarMensajeTemporal("Conteo repetido en " + BuildMultiSlotRoleName(sideSlot.SlotIndex) + ".", 4);
                        txtCodigo.Text = string.Empty;
                        txtCodigo.Focus();
                        return;
                    }
                }

                // Every target is checked before any is registered, so a blocked partner stops
                // both sides and the pair cannot drift apart.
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
                    // Paired registrations store an empty parametro, so they never trip the repeat
                    // check on later scans.
                    string slotParametro = pairedSlots.Count > 0 ? string.Empty : parametro;
                    RegisterProductionForSlot(targetSlot, targetSlot.Modelo, slotParametro);
                    RefreshMultiSlot(targetSlot);
                }
                txtCodigo.Text = string.Empty;

                if (pairedSlots.Count > 0)
                {
                    // The status text reads indices 0 and 1, so this branch expects the paired
                    // list to hold two slots.
                    UpdateMultiStatus("Registrado en pareja " + BuildMultiSlotRoleName(pairedSlots[0].SlotIndex)
                                      + " + " + BuildMultiSlotRoleName(pairedSlots[1].SlotIndex)
                                      + ": " + pairedSlots[0].Conteo + "/" + pairedSlots[0].Snp + ".");

                    // Neither side closes until both reach Snp. For example, with Snp 10, counts
                    // 10 and 10 complete the pair, but 10 and 9 do not.
                    bool pairedAllComplete = pairedSlots.All(candidate => candidate.Conteo >= candidate.Snp);
                    if (pairedAllComplete)
                    {
                        // With Program.sap at 1, each slot prints its box label and waits for it
                        // to be scanned back through the waiting-slot path. Otherwise each slot
                        // finalizes directly.
                        if (Program.sap == 1)
                        {
                            foreach (RunSlotContext pairedSlot in pairedSlots)
                            {
                                await PrintSlotBoxLabelAsync(pairedSlot);
                            }
                            MostrarMensajeTemporal("Caja completa en pareja. Escanea las etiquetas impresas de cada slot.", 6);
                        }
                        else
                        {
                            foreach (RunSlotContext pairedSlot in pairedSlots)
                                await FinalizarSlotCycleAsync(pairedSlot);
                        }
                    }
                    txtCodigo.Focus();
                    return;
                }

                UpdateMultiStatus("Registrado en " + BuildMultiSlotRoleName(sideSlot.SlotIndex) + ": " + sideSlot.Conteo + "/" + sideSlot.Snp + ".");

                // Uses >=, so a count that somehow passed Snp still closes the box.
                if (sideSlot.Conteo >= sideSlot.Snp)
                {
                    if (Program.sap == 1)
                    {
                        await PrintSlotBoxLabelAsync(sideSlot);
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

            // Classic path: the slot is chosen only by the scanned model.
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

            if (raw.TrimEnd().EndsWith("$", StringComparison.Ordinal))
            {
                txtCodigo.Text = "";
                txtCodigo.Focus();
                return;
            }

            // Lockstep rule. For example, with counts 3, 2 and 2, the minimum is 2: a scan for the
            // slot at 3 is rejected, and scans for either slot at 2 are accepted.
            int minConteo = _multiSlots.Min(s => s.Conteo);
            if (slot.Conteo > minConteo)
            {
                MostrarMensajeTemporal("Ese modelo ya va adelante. Escanea primero los modelos faltantes.", 4);
                txtCodigo.Text = "";
                txtCodigo.Focus();
                return;
            }

            foreach (var registro in slot.RegistrosTemporales)
            {
                if (!string.IsNullOrWhiteSpace(parametro) && registro.Parametro == parametro)
                {
                    MostrarMensajeTemporal("Conteo repetido en " + slot.Modelo, 4);
                    txtCodigo.Text = "";
                    txtCodigo.Focus();
                    return;
                }
            }

            string fechaLocal = DateTime.Now.ToString("yyyy-MM-dd");
            string horaLocal = DateTime.Now.ToString("HH:mm:ss");
            // CeldaActual mirrors the new count. The cell for this part is marked 2 at the
            // zero-based index Conteo-1, so the fifth part sets index 4. The mark is skipped when
            // the list is null or too short.
            slot.Conteo++;
            slot.CeldaActual = slot.Conteo;
            if (slot.EstadoCeldas != null && (slot.Conteo - 1) < slot.EstadoCeldas.Count)
                slot.EstadoCeldas[slot.Conteo - 1] = 2;

            // NoLugarEnCaja is the 1-based place in the box, taken from the count just
            // incremented.
            var nuevo = new Registro
            {
                NumSerie = normalized,
                Fecha = fechaLocal,
                Hora = horaLocal,
                WorkOrder = slot.WO,
                Parametro = parametro,
                Area = slot.Area,
                NoLugarEnCaja = slot.Conteo
            };

            // The record joins memory first. The save is then started without waiting for it, and
            // that method reports its own failures.
            slot.RegistrosTemporales.Add(nuevo);
            GuardarRegistroMultiAsync(slot, nuevo);

            RefreshMultiSlot(slot);
            txtCodigo.Text = "";

            // Requires exact equality with Snp for every slot, for example all at 12 when Snp is
            // 12. The printing loop below selects slots with >=.
            bool allComplete = _multiSlots.All(s => s.Conteo == s.Snp);
            if (allComplete)
            {
                if (Program.sap == 1)
                {
                    foreach (RunSlotContext completedSlot in _multiSlots.Where(s => s.Conteo >= s.Snp))
                    {
                        await PrintSlotBoxLabelAsync(completedSlot);
                    }
                    string msgAll = Program.olsdos == 1
                        ? "Todas las cajas completas. Escanea las etiquetas Jaldavan impresas por slot."
                        : "Todas las cajas completas. Escanea las etiquetas impresas por slot.";
                    MostrarMensajeTemporal(msgAll, 6);
                }
                else
                {
                    // Without SAP, all slots are closed together by the classic finalization.
                    await FinalizarMultiParteAsync();
                }
            }
            else
                txtCodigo.Focus();
        }

        /// <summary>
        /// Guard against re-entry: returns at once while a finalization is running or before the
        /// run has started.
        /// </summary>
        private async Task FinalizarMultiParteAsync()
        {
            if (_multiPartFinalizing || !_multiPartStarted)
                return;

            if (UseSideDrivenMultiPartMode)
            {
                // Side-driven closing handles only slots at or over Snp that have not been sent,
                // in SlotIndex order. The finally block runs even on the early return and
                // recomputes the retry button from the slots still pending.
                _multiPartFinalizing = true;
                txtCodigo.Enabled = false;
                try
                {
                    List<RunSlotContext> pendingSlots = _multiSlots.Where(slot => slot.Conteo >= slot.Snp && !slot.SendDataOk).OrderBy(slot => slot.SlotIndex).ToList();
                    if (pendingSlots.Count == 0)
                    {
                        _multiRetryButton.Visible = false;
                        return;
                    }

                    foreach (RunSlotContext pendingSlot in pendingSlots)
                        await FinalizarSlotCycleAsync(pendingSlot);
                }
                finally
                {
                    _multiPartFinalizing = false;
                    _multiRetryButton.Visible = _multiSlots.Any(slot => slot.Conteo >= slot.Snp && !slot.SendDataOk);
                    txtCodigo.Enabled = true;
                    txtCodigo.Focus();
                }
                return;
            }

            // Classic closing disables scanning and hides retry until the outcome is known.
            _multiPartFinalizing = true;
            _multiRetryButton.Visible = false;
            txtCodigo.Enabled = false;

            try
            {
                // Every unsent slot's printer is checked before anything is sent. One unavailable
                // printer aborts the whole close with retry shown, and the finally then leaves
                // txtCodigo disabled.
                foreach (var slot in _multiSlots.Where(s => !s.SendDataOk))
                {
                    if (!LabelPrinter.CheckPrinter(slot.PrinterName))
                    {
                        MostrarMensajeTemporal("La impresora no esta disponible: " + slot.PrinterName, 6);
                        _multiRetryButton.Visible = true;
                        return;
                    }
                }

                RunSlotContext[] slotsPendientes = _multiSlots.Where(s => !s.SendDataOk)
                                                              .OrderBy(s => s.SlotIndex)
                                                              .ToArray();
                bool[] results;

                // The slots are sent one after another on the thread pool.
                var resultadosSecuenciales = new List<bool>();
                foreach (RunSlotContext slot in slotsPendientes)
                {
                    // Results are collected in the same order as slotsPendientes. Each Task.Run is
                    // awaited, so the UI thread stays responsive between slots.
                    resultadosSecuenciales.Add(await Task.Run(() => FinalizarSlotMultiParte(slot)));
                }
                results = resultadosSecuenciales.ToArray();

                // If every slot was already sent, results is empty, All returns true, and all
                // slots reset.
                if (results.All(result => result))
                {
                    MostrarMensajeTemporal("Cajas multi parte completadas.", 4);

                    foreach (var slot in _multiSlots)
                    {
                        slot.ResetBox();
                        RefreshMultiSlot(slot);
                    }

                    txtCodigo.Enabled = true;
                    txtCodigo.Focus();
                }
                else
                {
                    // Slots that succeeded keep SendDataOk true, so a retry resends only the
                    // failed ones.
                    MostrarMensajeTemporal("Uno o mas slots fallaron. Reintenta cierre antes de seguir.", 6);
                    _multiRetryButton.Visible = true;
                }
            }
            finally
            {
                // Scanning is re-enabled only when no retry is pending.
                _multiPartFinalizing = false;
                if (!_multiRetryButton.Visible)
                    txtCodigo.Enabled = true;
            }
        }

        /// <summary>
        /// Runs on the thread pool from the classic close. A slot already marked sent returns true
        /// without sending again, which is what makes retries skip it.
        /// </summary>
        private bool FinalizarSlotMultiParte(RunSlotContext slot)
        {
            if (slot.SendDataOk)
                return true;

            ApplySlotGlobals(slot);

            bool ok;
            // The WorkS path needs workOrderSiNo to be exactly "SI" (case-sensitive) together with
            // Program.sap at 1. Every other combination prints a dynamic label instead.
            if (Program.workOrderSiNo == "SI" && Program.sap == 1)
            {
                int currentBox;
                ok = WorkS.SendData(slot.DtWorkOrder, slot.RegistrosTemporales, 0, slot.Snp, slot.PrinterName, out currentBox);
                // The box number is stored only on success with a positive value.
                // ResolveWaitingBoxScanSlot compares incoming box labels against it.
                if (ok && currentBox > 0)
                {
                    slot.ExpectedBoxScanNumber = currentBox;
                    slot.CurrentBox = currentBox;
                }
            }
            else
            {
                // A blank WO prints as "0", and Snp is passed in two positions. The last argument
                // for model ABC with Snp 24 becomes "PN:ABC|SNP:24".
                LabelPrinter.PrintDynamicLabel(
                    slot.PrinterName,
                    string.IsNullOrWhiteSpace(slot.WO) ? "0" : slot.WO,
                    slot.Descripcion ?? "",
                    slot.Modelo,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    Program.nombre ?? "",
                    slot.Lote ?? "",
                    slot.Snp.ToString(),
                    slot.Snp.ToString(),
                    "PCS",
                    "PN:" + slot.Modelo + "|SNP:" + slot.Snp);
                ok = true;
            }

            // The outcome is recorded on the slot, so later closes and the retry button can tell
            // which slots still need sending.
            slot.SendDataOk = ok;
            return ok;
        }

        /// <summary>
        /// Controls are looked up by SlotIndex. A slot without a control is simply not redrawn.
        /// </summary>
        private void RefreshMultiSlot(RunSlotContext slot)
        {
            RunSlotControl control;
            if (_multiSlotControls.TryGetValue(slot.SlotIndex, out control))
                control.RefreshSlot();
        }

        /// <summary>
        /// Save failures are written to the console and shown. The record already added to
        /// RegistrosTemporales stays in memory either way.
        /// </summary>
        private async Task GuardarRegistroMultiAsync(RunSlotContext slot, Registro registro)
        {
            try
            {
                // Inserts the scan with the slot's WO, area and station. A return of -1 is treated
                // as a failed insert.
                int idInsertado = await ConsultaReporte.AltaAsync(
                    registro.NumSerie,
                    registro.Fecha,
                    registro.Hora,
                    slot.WO,
                    registro.NoLugarEnCaja,
                    slot.Area,
                    GetSlotStation(slot),
                    registro.Parametro,
                    Program.nomina,
                    Program.nominaCalidad);

                if (idInsertado == -1)
                    MostrarMensajeTemporal("No se pudo guardar el registro de " + slot.Modelo + ".", 4);

                // The paint detail is written only after a successful insert on paint-inspection
                // slots. It uses ModeloPintura when set and otherwise Modelo, with result "OK" and
                // the serial from the latest scan with a parametro.
                if (idInsertado != -1 && slot.UsesPaintInspection)
                {
                    DateTime now = DateTime.Now;
                    ConsultaReportePintura.AltaTR_Detalle(
                        string.IsNullOrWhiteSpace(slot.ModeloPintura) ? slot.Modelo : slot.ModeloPintura,
                        slot.Descripcion,
                        now.Date,
                        now.TimeOfDay,
                        "OK",
                        slot.LineaPintura,
                        Program.nomina,
                        now.Date,
                        "",
                        Program.nomina,
                        Program.nominaCalidad,
                        ObtenerSerialEtiquetaParaPintura(slot));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error guardando registro multi: " + ex.Message);
                MostrarMensajeTemporal("No se pudo guardar el registro de " + slot.Modelo + ".", 4);
            }
        }

        /// <summary>
        /// Event handler wrapper: awaits the defect registration so its exceptions surface on the
        /// UI context.
        /// </summary>
        private async void HandleMultiSlotDefectoSeleccionado(RunSlotContext slot, string defectoNombre)
        {
            await RegistrarDefectoMultiSlotAsync(slot, defectoNombre);
        }

        /// <summary>
        /// A reset needs supervisor approval. The dialog must leave Program.cambio at "SI", which
        /// is cleared again so the next prompt starts fresh.
        /// </summary>
        private void HandleReiniciarSlotSolicitado(RunSlotContext slot)
        {
            if (slot == null) return;
            var popup = new ModeloCambio(
                "No de Nomina de Supervisor para reiniciar " + BuildMultiSlotRoleName(slot.SlotIndex), 0);
            popup.ShowDialog();
            if (Program.cambio != "SI") return;
            Program.cambio = "";
            ResetSingleMultiSlot(slot);
            MostrarMensajeTemporal(BuildMultiSlotRoleName(slot.SlotIndex) + " reiniciado.", 3);
        }

        /// <summary>
        /// Besides emptying the box, this re-marks the slot as validated and clears its material
        /// block. Plan and box counters are rebuilt from the slot's work order, and retry
        /// visibility is recomputed across all slots.
        /// </summary>
        private void ResetSingleMultiSlot(RunSlotContext slot)
        {
            if (slot == null) return;
            slot.ResetBox();
            slot.StartupValidated = true;
            slot.MaterialBlocked = false;
            slot.MaterialStatusMessage = string.Empty;
            RefreshSlotPlanCounters(slot, slot.DtWorkOrder);
            RefreshSlotBoxCounters(slot);
            RunSlotControl control;
            if (_multiSlotControls.TryGetValue(slot.SlotIndex, out control))
                control.ManualQrVisible = false;
            RefreshMultiSlot(slot);
            _multiRetryButton.Visible = _multiSlots.Any(x => x.Conteo >= x.Snp && !x.SendDataOk);
            txtCodigo.Enabled = true;
            txtCodigo.Focus();
        }

        /// <summary>
        /// Sets the inspection flags from the global settings, treating null as "NO". inspeccion SI
        /// alone gives paint inspection, and ensam_inspeccion SI gives inspection without paint.
        /// With neither, the method returns before loading defects.
        /// </summary>
        private void PrepareMultiSlotDefects(RunSlotContext ctx)
        {
            if (ctx == null)
                return;

            bool inspeccionLocal = string.Equals(Program.inspeccion ?? "NO", "SI", StringComparison.OrdinalIgnoreCase);
            bool ensambleInspeccion = string.Equals(Program.ensam_inspeccion ?? "NO", "SI", StringComparison.OrdinalIgnoreCase);

            ctx.UsesInspectionFlow = inspeccionLocal || ensambleInspeccion;
            ctx.UsesPaintInspection = inspeccionLocal && !ensambleInspeccion;

            if (!ctx.UsesInspectionFlow)
                return;

            ctx.DefectosDisponibles = ctx.UsesPaintInspection
                ? ConsultaModelo.GetDefectos()
                : ConsultaModelo.GetDefectosensa("");

            if (ctx.UsesPaintInspection)
            {
                // Paint model data overrides the slot only when found. The description is kept if
                // the paint model name is blank.
                var paintInfo = ConsultaModeloPintura.ObtenerModeloPorNumPartEns(ctx.Modelo, ctx.ModeloCliente);
                if (paintInfo != null)
                {
                    ctx.Descripcion = string.IsNullOrWhiteSpace(paintInfo.NombreModelo) ? ctx.Descripcion : paintInfo.NombreModelo;
                    ctx.LineaPintura = paintInfo.Linea;
                    ctx.ModeloPintura = paintInfo.NumPart;
                }
            }
        }

        /// <summary>
        /// The defect is listed locally before saving, with Id equal to the count plus one, so the
        /// third defect gets Id 3. NumSerie takes the slot's Descripcion.
        /// </summary>
        private async Task RegistrarDefectoMultiSlotAsync(RunSlotContext slot, string defectoNombre)
        {
            if (slot == null || string.IsNullOrWhiteSpace(defectoNombre))
                return;

            string fecha = DateTime.Now.ToString("yyyy-MM-dd");
            string hora = DateTime.Now.ToString("HH:mm:ss");
            slot.RegistrosDefectos.Add(new RegistroDefecto
            {
                Id = slot.RegistrosDefectos.Count + 1,
                NumSerie = slot.Descripcion,
                Fecha = fecha,
                Hora = hora,
                Defecto = defectoNombre,
                LineaPintura = slot.LineaPintura
            });

            // The slot is redrawn whether or not the save worked, so a failed save still shows the
            // local defect.
            bool guardo = await GuardarDefectoMultiSlotAsync(slot, defectoNombre);
            RefreshMultiSlot(slot);
            if (!guardo)
                MostrarMensajeTemporal("No se pudo guardar el defecto de " + slot.Modelo + ".", 4);
            txtCodigo.Focus();
        }

        /// <summary>
        /// Runs on the thread pool. Paint slots return AltaTR_Detalle's own result. Other slots
        /// block on the async insert and return true once it finishes. Any exception yields false.
        /// </summary>
        private Task<bool> GuardarDefectoMultiSlotAsync(RunSlotContext slot, string defectoNombre)
        {
            return Task.Run(() =>
            {
                try
                {
                    if (slot.UsesPaintInspection)
                    {
                        DateTime now = DateTime.Now;
                        return ConsultaReportePintura.AltaTR_Detalle(
                            string.IsNullOrWhiteSpace(slot.ModeloPintura) ? slot.Modelo : slot.ModeloPintura,
                            slot.Descripcion,
                            now.Date,
                            now.TimeOfDay,
                            defectoNombre,
                            slot.LineaPintura,
                            Program.nomina,
                            now.Date,
                            "",
                            Program.nomina,
                            Program.nominaCalidad,
                            ObtenerSerialEtiquetaParaPintura(slot));
                    }

                    ConsultaReporte.InsertarProcesadaDefectosAsync(
                        slot.Descripcion,
                        DateTime.Now.ToString("yyyy-MM-dd"),
                        DateTime.Now.ToString("HH:mm:ss"),
                        defectoNombre).GetAwaiter().GetResult();
                    return true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error guardando defecto multi slot: " + ex.Message);
                    return false;
                }
            });
        }

        /// <summary>
        /// Returns the trimmed parametro of the last record that has one, or null when there is
        /// none or no record list.
        /// </summary>
        private string ObtenerSerialEtiquetaParaPintura(RunSlotContext slot)
        {
            if (slot == null || slot.RegistrosTemporales == null)
                return null;

            Registro ultimoScan = slot.RegistrosTemporales.LastOrDefault(r => !string.IsNullOrWhiteSpace(r.Parametro));
            return ultimoScan == null ? null : ultimoScan.Parametro.Trim();
        }

        /// <summary>
        /// Tears down the whole run. Boxes are reset and controls refreshed before the collections
        /// are cleared, and all pairing and raw-input device tracking goes back to initial values.
        /// </summary>
        private void ResetMultiPartRun()
        {
            StopMultiPartMaterialTimer();
            foreach (var slot in _multiSlots)
            {
                slot.ResetBox();
                RefreshMultiSlot(slot);
                RunSlotControl control;
                if (_multiSlotControls.TryGetValue(slot.SlotIndex, out control))
                    control.ManualQrVisible = false;
            }

            _multiSlots.Clear();
            _multiSlotControls.Clear();
            _multiSideCandidates.Clear();
            if (_multiGrid != null)
                _multiGrid.Controls.Clear();
            _multiPartStarted = false;
            _multiPartPrepared = false;
            _multiPartFinalizing = false;
            _alvitorPairsQueued = 0;
            _alvitorPairProcessing = false;
            pendientesM20Alvitor = 0;
            pendientesM21Alvitor = 0;
            m20Anterior = false;
            m21AnteriorAlvitor = false;
            _lastRawInputDeviceName = string.Empty;
            _lastRawInputDeviceId = string.Empty;
            _lastRawInputWasScanner = false;
            _lastRawInputSeenUtc = DateTime.MinValue;
            _multiRetryButton.Visible = false;
            SetMultiSlotSelectionEnabled(true);
            ApplyDefaultMultiSlotSelection();
            txtCodigo.Text = "";
            txtCodigo.Enabled = false;
            // Iniciar is enabled only in classic mode, because the side-driven mode prepares
            // itself below.
            btnIniciar.Enabled = !UseSideDrivenMultiPartMode;
            UpdateImpresionManualAvailability();
            UpdateMultiStatus(IsAlvitorMultiPartMode
                ? "Presiona Iniciar para cargar los dos modelos ALVITOR."
                : UseSideDrivenMultiPartMode
                ? "Se generan los QR por lado automaticamente. Escanea el QR del lado que quieras habilitar."
                : "Presiona Iniciar en el toolstrip para cargar los slots configurados.");
            LayoutMultiPartSurface();
            RenderMultiPartPlaceholders();

            if (UseSideDrivenMultiPartMode)
            {
                // BeginInvoke defers the side preparation until the current handler finishes,
                // after layout and placeholders are in place.
                BeginInvoke(new Action(async () => await PrepareSideDrivenMultiPartAsync()));
            }
            ActualizarBlockerToolStrip();
        }

        /// <summary>
        /// Decides whether a scan should print the single help label. It requires LabelSingle SI, a
        /// configured single printer and a scan that is not a space count.
        /// </summary>
        private bool ShouldPrintMultiSlotHelpVisual(string raw, RunSlotContext slot)
        {
            if (slot == null)
                return false;

            if (!string.Equals(Program.NormalizeSiNo(slot.LabelSingle), "SI", StringComparison.OrdinalIgnoreCase))
                return false;

            if (!HasConfiguredSinglePrinter(slot))
                return false;

            string trimmed = (raw ?? string.Empty).Trim();
            if (string.Equals(Program.espacio, "SI", StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrWhiteSpace(NormalizeMultiCode(trimmed)))
            {
                return false;
            }

            // Beyond this check, every remaining path in the method returns false.
            if (trimmed.EndsWith("$", StringComparison.Ordinal))
            {
                // Un "$" suelto solo dispara la etiqueta individual si no hay
                // una senal de impresion automatica activa.
                return !HasAutomaticSinglePrintSignalActive();
            }

            if (!UseSideDrivenMultiPartMode || !slot.StartupValidated)
                return false;

            string normalized = NormalizeMultiCode(trimmed);

            // En modo Multipart el QR del lado no se usa como activador visual de ayuda,
            // por eso aqui no se manda a imprimir desde el modelo del lado.
            if (string.IsNullOrWhiteSpace(normalized))
                return false;

            return false;
        }

        /// <summary>
        /// Convenience overload that drops the box number.
        /// </summary>
        private bool TryParseBoxLabelQr(string raw, out string partNumber, out string workOrder)
        {
            int boxNumber;
            return TryParseBoxLabelQr(raw, out partNumber, out workOrder, out boxNumber);
        }

        /// <summary>
        /// Two formats are accepted. With the "!CKSTR?" prefix, the text must be at least 95
        /// characters, because the part number is read from indices 71 to 94 and the work order
        /// from 17 to 41. Otherwise the text is split on "-*". For example, "P123-*WO456-7X" gives
        /// part "P123", work order "456" and box 7.
        /// </summary>
        private bool TryParseBoxLabelQr(string raw, out string partNumber, out string workOrder, out int boxNumber)
        {
            partNumber = null;
            workOrder = null;
            boxNumber = 0;
            if (string.IsNullOrWhiteSpace(raw))
                return false;

            // A trailing "$" is removed so a box label scanned with it parses the same way.
            string rawUpper = raw.Trim().TrimEnd('$');
            if (rawUpper.StartsWith("!CKSTR?", StringComparison.OrdinalIgnoreCase))
            {
                if (rawUpper.Length < 95)
                    return false;
                workOrder = NormalizeBoxWorkOrder(rawUpper.Substring(17, 25));
                partNumber = rawUpper.Substring(71, 24).Trim();
                return !string.IsNullOrWhiteSpace(partNumber) && !string.IsNullOrWhiteSpace(workOrder);
            }
            string[] partes = rawUpper.Split(new[] { "-*" }, StringSplitOptions.None);
            if (partes.Length < 2)
                return false;
            partNumber = partes[0].Trim();
            foreach (string parteTmp in partes)
            {
                string parte = parteTmp.Trim();
                if (parte.StartsWith("WO", StringComparison.OrdinalIgnoreCase))
                {
                    int dash = parte.IndexOf('-');
                    workOrder = NormalizeBoxWorkOrder(dash > 0 ? parte.Substring(0, dash) : parte);
                    if (dash > 0 && dash < parte.Length - 1)
                    {
                        string digits = new string(parte.Substring(dash + 1).TakeWhile(char.IsDigit).ToArray());
                        int.TryParse(digits, out boxNumber);
                    }
                    // Returns true even when no box number follows the dash, leaving boxNumber at
                    // 0.
                    return true;
                }
            }
            // Without a WO segment the parse fails, though partNumber has already been assigned.
            return false;
        }

        /// <summary>
        /// Strips a leading "WO" of either case and trims, so " wo 456 " becomes "456". Null
        /// becomes empty.
        /// </summary>
        private string NormalizeBoxWorkOrder(string value)
        {
            string resultado = (value ?? string.Empty).Trim();
            if (resultado.StartsWith("WO", StringComparison.OrdinalIgnoreCase))
                resultado = resultado.Substring(2).Trim();
            return resultado;
        }

        /// <summary>
        /// A null slot is blocked silently. A full box counts as blocked only when Snp is positive,
        /// so a slot with Snp 0 never stops for a box label.
        /// </summary>
        private bool SlotIsBlockedForProduction(RunSlotContext slot)
        {
            if (slot == null)
                return true;

            if (slot.WaitingForBoxScan
                || (slot.Snp > 0 && slot.Conteo >= slot.Snp && !slot.SendDataOk))
            {
                MostrarMensajeTemporal(BuildMultiSlotRoleName(slot.SlotIndex) + " esta esperando etiqueta de caja. Los demas slots pueden continuar.", 5);
                return true;
            }

            if (slot.MaterialBlocked)
            {
                string detalle = string.IsNullOrWhiteSpace(slot.MaterialStatusMessage)
                    ? "Sin material"
                    : slot.MaterialStatusMessage;
                MostrarMensajeTemporal(BuildMultiSlotRoleName(slot.SlotIndex) + " bloqueado por material: " + detalle + ".", 5);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns null when no slot waits. In side-driven mode, only slots that accept a freshly
        /// seen input device are considered.
        /// </summary>
        private RunSlotContext ResolveWaitingBoxScanSlot(string raw)
        {
            string partNumber;
            string workOrder;
            int boxNumber;
            List<RunSlotContext> waitingSlots = _multiSlots.Where(s => s.WaitingForBoxScan).ToList();
            if (waitingSlots.Count == 0)
                return null;

            if (UseSideDrivenMultiPartMode)
            {
                if (!HasFreshRawInputDevice())
                {
                    return null;
                }

                waitingSlots = waitingSlots.Where(SlotAcceptsCurrentDevice).ToList();
                if (waitingSlots.Count == 0)
                    return null;
            }

            // An unreadable label still goes to the only waiting slot when exactly one remains.
            if (!TryParseBoxLabelQr(raw, out partNumber, out workOrder, out boxNumber))
                return waitingSlots.Count == 1 ? waitingSlots[0] : null;

            RunSlotContext matched = waitingSlots.FirstOrDefault(slot =>
            {
                // In classic mode this device filter applies only when a fresh input device was
                // seen.
                if (HasFreshRawInputDevice() && !SlotAcceptsCurrentDevice(slot))
                    return false;

                bool samePart = string.Equals(partNumber, slot.Modelo, StringComparison.OrdinalIgnoreCase)
                                || string.Equals(partNumber, slot.ModeloCliente, StringComparison.OrdinalIgnoreCase)
                                || string.Equals(partNumber, slot.BaseModelo, StringComparison.OrdinalIgnoreCase);
                bool sameWorkOrder = string.Equals(workOrder, NormalizeBoxWorkOrder(slot.WO), StringComparison.OrdinalIgnoreCase);
                // Falls back to CurrentBox when no expected number is set. A box number of 0 on
                // either side skips the box comparison.
                int expectedBox = slot.ExpectedBoxScanNumber > 0 ? slot.ExpectedBoxScanNumber : slot.CurrentBox;
                bool sameBox = boxNumber <= 0 || expectedBox <= 0 || boxNumber == expectedBox;
                return samePart && sameWorkOrder && sameBox;
            });

            if (matched != null)
                return matched;

            return waitingSlots.Count == 1 ? waitingSlots[0] : null;
        }
    }
}
