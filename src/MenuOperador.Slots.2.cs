/*
 * Runs the operator form's multi-slot production mode. A scanned model code is matched to a
 * selected slot that has no model loaded yet, and a run context is built for that slot. After
 * that, each production scan is routed to a slot, counted, and the box is closed when its count
 * reaches SNP. Routing uses the last raw-input device id: when a fresh device is known, only slots
 * whose keyboard or scanner id matches it take the scan. The methods share `_multiSlots`,
 * `_multiSideCandidates`, the `_multiPartPrepared` flag and the retry button.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ZXing;
using ZXing.Common;
using BelreVex.Ventanas_Disyuntivas;
using BelreVex.Classes_Modelo_labels;
using BelreVex.Classes_Evento;
using BelreVex.Classes_Modelo_Laser;
using BelreVex.Clases_Modelo;

namespace BelreVex
{
    public partial class MenuOperador : BaseScaledForm
    {
        /// <summary>
        /// Closes every other top-most borderless form so that no overlay sits above the dialogs
        /// opened next. The scanner configuration dialog only opens if the `ModeloCambio` dialog
        /// leaves `Program.cambio` set to "SI". Afterwards, multi-part input assignments are
        /// reloaded from the SQLite database and side-driven preparation runs again.
        /// </summary>
        private void AbrirScannerConfigConNomina(string motivo)
        {
            // Cerrar overlays fullscreen abiertos
            foreach (var open in Application.OpenForms.Cast<Form>().ToArray())
            {
                // The form itself is never closed here, even if it is top-most and borderless.
                if (open == this) continue;
                if (open.TopMost && open.FormBorderStyle == FormBorderStyle.None)
                {
                    // A form that throws while closing is ignored so the remaining overlays still
                    // get closed.
                    try { open.Close(); } catch { }
                }
            }

            // Cleared before the dialog so that only a "SI" written during this dialog passes the
            // gate below.
            Program.cambio = "";
            var dlgNomina = new ModeloCambio(motivo, 0);
            dlgNomina.ShowDialog(this);

            if (Program.cambio != "SI") return;

            // Cleared again so a later gate does not see this run's "SI".
            Program.cambio = "";
            using (var dlgScanner = new FrmScannerConfig())
            {
                dlgScanner.ShowDialog(this);
            }

            // Reloaded after the configuration dialog so later device matching
            // (`GetRequiredAssignmentForSlot`) reads the assignments as they are now stored.
            using (var conn = new System.Data.SQLite.SQLiteConnection("Data Source=" + Program.dbPath + ";Version=3;"))
            {
                conn.Open();
                Program.LoadMultiPartInputAssignments(conn);
            }

            // Refrescar validacion sin reiniciar corridas en curso
            _ = IniciarMultiPartePorLadoAsync();
        }

        /// <summary>
        /// Returns the side candidates whose slot index is in the selection, skipping null entries
        /// and entries without `Info`. They are ordered by slot, then by normalized model, so ties
        /// resolve the same way on every scan. A null or empty selection gives an empty list.
        /// </summary>
        private List<ConsultaModelo.MultiSlotConfig> GetCandidateConfigsForSelectedSlots(List<int> selectedSlots)
        {
            if (selectedSlots == null || selectedSlots.Count == 0)
                return new List<ConsultaModelo.MultiSlotConfig>();

            var selected = new HashSet<int>(selectedSlots);
            return _multiSideCandidates
                .Where(x => x != null && x.Info != null && selected.Contains(x.SlotIndex))
                .OrderBy(x => x.SlotIndex)
                .ThenBy(x => NormalizeMultiCode(x.Info.Modelo))
                .ToList();
        }

        /// <summary>
        /// Returns the slots whose required assignment has a keyboard or scanner id matching the
        /// last raw-input device. The list is empty when side-driven mode is off, no fresh device
        /// is known, or the device id is blank, and callers treat empty as "no device restriction".
        /// Slots without an assignment are dropped, and duplicate indexes in the input come out
        /// once, in ascending order.
        /// </summary>
        private List<int> GetSlotsAssignedToCurrentDevice(IEnumerable<int> slotIndexes)
        {
            if (!UseSideDrivenMultiPartMode || !HasFreshRawInputDevice())
                return new List<int>();

            var currentDeviceId = MultiPartRoleCatalog.NormalizeDeviceId(_lastRawInputDeviceId);
            if (string.IsNullOrWhiteSpace(currentDeviceId))
                return new List<int>();

            return (slotIndexes ?? Enumerable.Empty<int>())
                .Where(slotIndex =>
                {
                    var assignment = GetRequiredAssignmentForSlot(slotIndex);
                    if (assignment == null) return false;

                    var keyboardId = MultiPartRoleCatalog.NormalizeDeviceId(assignment.KeyboardDeviceId);
                    var scannerId = MultiPartRoleCatalog.NormalizeDeviceId(assignment.ScannerDeviceId);
                    return MultiPartRoleCatalog.DeviceIdsMatch(currentDeviceId, keyboardId)
                        || MultiPartRoleCatalog.DeviceIdsMatch(currentDeviceId, scannerId);
                })
                .Distinct()
                .OrderBy(x => x)
                .ToList();
        }

        /// <summary>
        /// Chooses which configuration a startup scan loads. Slots already in `_multiSlots` are
        /// excluded first. The remaining candidates must match the normalized code on `Modelo`,
        /// `ModeloCliente` or `BaseModelo`, ignoring case. Each failure shows a timed message and
        /// returns null.
        /// </summary>
        private ConsultaModelo.MultiSlotConfig ResolveStartupCandidate(string raw, string normalized, List<int> selectedSlots)
        {
            var loadedSlots = new HashSet<int>(_multiSlots.Select(x => x.SlotIndex));
            var candidates = GetCandidateConfigsForSelectedSlots(selectedSlots)
                .Where(x => !loadedSlots.Contains(x.SlotIndex))
                .ToList();
            // Example: slots 1 and 2 are selected and both already have a model loaded, so nothing
            // is left to start.
            if (candidates.Count == 0)
            {
                MostrarMensajeTemporal("Todos los slots seleccionados ya tienen modelo cargado.", 4);
                return null;
            }

            var matches = candidates
                .Where(config =>
                {
                    var modeloCodigo = NormalizeMultiCode(config.Info.Modelo);
                    var clienteCodigo = NormalizeMultiCode(config.Info.ModeloCliente);
                    var baseCodigo = NormalizeMultiCode(config.Info.BaseModelo);
                    return string.Equals(modeloCodigo, normalized, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(clienteCodigo, normalized, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(baseCodigo, normalized, StringComparison.OrdinalIgnoreCase);
                })
                .ToList();

            if (matches.Count == 0)
            {
                MostrarMensajeTemporal("El modelo escaneado no esta dado de alta para los slots activos: " + normalized, 6);
                return null;
            }

            // The device filter applies only when the current device is assigned to at least one
            // selected slot. An unassigned or unknown device skips this narrowing.
            var deviceSlots = GetSlotsAssignedToCurrentDevice(selectedSlots);
            if (deviceSlots.Count > 0)
            {
                var slotFiltered = matches
                    .Where(x => deviceSlots.Contains(x.SlotIndex))
                    .ToList();
                if (slotFiltered.Count == 0)
                {
                    MostrarMensajeTemporal("Ese teclado/escaner no esta asignado al lado del modelo escaneado.", 6);
                    return null;
                }
                matches = slotFiltered;
            }

            // A single match is taken directly. With several matches, the tie-breaks below run in
            // order.
            if (matches.Count == 1) return matches[0];

            // Prefers a match on the `Modelo` code itself over matches reached through the client
            // or base code. Example: on slot 2, one config matches by `Modelo` and another by
            // `BaseModelo`, so the first wins.
            var exactByTicket = matches
                .Where(x => string.Equals(NormalizeMultiCode(x.Info.Modelo), normalized, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (exactByTicket.Count == 1) return exactByTicket[0];

            // If every remaining match is on the same slot, the first one is used. It keeps the
            // slot-then-model order from `GetCandidateConfigsForSelectedSlots`.
            if (matches.Select(x => x.SlotIndex).Distinct().Count() == 1)
                return matches.OrderBy(x => x.SlotIndex).First();

            // Matches spread over different slots cannot be separated, so nothing is loaded.
            MostrarMensajeTemporal("El escaneo coincide con varios lados activos. Usa el dispositivo asignado del slot correcto o revisa la configuracion.", 7);
            return null;
        }

        /// <summary>
        /// Builds a run context from a side candidate. The base model is the normalized
        /// `BaseModelo`, or `Modelo` when that is blank. The configured model is the normalized
        /// base followed by `RoleCode`, for example base "ABC" with role "I" normalized together.
        /// When the base comes out blank, `Modelo` and `BaseModelo` fall back to the configured
        /// model. A missing assignment leaves both device ids and the alias empty. Printers and the
        /// station come from the slot index.
        /// </summary>
        private RunSlotContext BuildSideDrivenContext(ConsultaModelo.MultiSlotConfig config)
        {
            var info = config == null ? null : config.Info;
            if (info == null) return null;
            var assignment = GetRequiredAssignmentForSlot(config.SlotIndex);

            var baseModel = NormalizeMultiCode(string.IsNullOrWhiteSpace(info.BaseModelo) ? info.Modelo : info.BaseModelo);
            var configuredModel = NormalizeMultiCode((string.IsNullOrWhiteSpace(baseModel) ? info.Modelo : baseModel) + (info.RoleCode ?? string.Empty));

            return new RunSlotContext
            {
                SlotIndex = config.SlotIndex,
                MultiSlot = config.SlotIndex,
                Modelo = string.IsNullOrWhiteSpace(baseModel) ? configuredModel : baseModel,
                ConfiguredModel = configuredModel,
                BaseModelo = string.IsNullOrWhiteSpace(baseModel) ? configuredModel : baseModel,
                ModeloCliente = string.IsNullOrWhiteSpace(info.ModeloCliente) ? null : NormalizeMultiCode(info.ModeloCliente),
                Area = info.Area,
                Descripcion = info.Descripcion,
                Snp = info.Snp,
                PrinterName = Program.GetPrinterForSlot(config.SlotIndex),
                SinglePrinterName = Program.GetSinglePrinterForSlot(config.SlotIndex),
                LabelSingle = Program.NormalizeSiNo(info.LabelSingle),
                EspacioPareado = Program.NormalizeSiNo(info.EspacioPareado),
                Imagen = info.Imagen,
                RoleCode = info.RoleCode,
                LogicalSide = info.SideCode,
                LogicalIndex = info.SideIndex,
                KeyboardDeviceId = MultiPartRoleCatalog.NormalizeDeviceId(assignment == null ? string.Empty : assignment.KeyboardDeviceId),
                ScannerDeviceId = MultiPartRoleCatalog.NormalizeDeviceId(assignment == null ? string.Empty : assignment.ScannerDeviceId),
                PlayerAlias = assignment == null ? string.Empty : (assignment.PlayerAlias ?? string.Empty),
                EstacionLogica = GetLogicalStationForSlot(config.SlotIndex)
            };
        }

        /// <summary>
        /// Same context as the other overload, but slot index, role code, side and side index come
        /// from the role definition. The model fields keep the base model even when it is blank.
        /// </summary>
        private RunSlotContext BuildSideDrivenContext(ConsultaModelo.ModeloEstacionInfo info, MultiPartRoleDefinition role)
        {
            if (info == null || role == null) return null;
            var assignment = GetRequiredAssignmentForSlot(role.SlotIndex);

            var baseModel = NormalizeMultiCode(string.IsNullOrWhiteSpace(info.BaseModelo) ? info.Modelo : info.BaseModelo);
            var configuredModel = NormalizeMultiCode(baseModel + role.RoleCode);
            return new RunSlotContext
            {
                SlotIndex = role.SlotIndex,
                MultiSlot = role.SlotIndex,
                Modelo = baseModel,
                ConfiguredModel = configuredModel,
                BaseModelo = baseModel,
                ModeloCliente = string.IsNullOrWhiteSpace(info.ModeloCliente) ? null : NormalizeMultiCode(info.ModeloCliente),
                Area = info.Area,
                Descripcion = info.Descripcion,
                Snp = info.Snp,
                PrinterName = Program.GetPrinterForSlot(role.SlotIndex),
                SinglePrinterName = Program.GetSinglePrinterForSlot(role.SlotIndex),
                LabelSingle = Program.NormalizeSiNo(info.LabelSingle),
                EspacioPareado = Program.NormalizeSiNo(info.EspacioPareado),
                Imagen = info.Imagen,
                RoleCode = role.RoleCode,
                LogicalSide = role.SideCode,
                LogicalIndex = role.SideIndex,
                KeyboardDeviceId = MultiPartRoleCatalog.NormalizeDeviceId(assignment == null ? string.Empty : assignment.KeyboardDeviceId),
                ScannerDeviceId = MultiPartRoleCatalog.NormalizeDeviceId(assignment == null ? string.Empty : assignment.ScannerDeviceId),
                PlayerAlias = assignment == null ? string.Empty : (assignment.PlayerAlias ?? string.Empty),
                EstacionLogica = GetLogicalStationForSlot(role.SlotIndex)
            };
        }

        /// <summary>
        /// A numeric station is offset by the slot number minus one. Example: station "10" gives
        /// "10" for slot 1 and "12" for slot 3. Slot 0 or below is clamped to no offset. A
        /// non-numeric station is returned trimmed, and a null station returns an empty string.
        /// </summary>
        private string GetLogicalStationForSlot(int slotIndex)
        {
            var raw = (Program.estacion ?? string.Empty).Trim();
            int baseStation;
            if (int.TryParse(raw, out baseStation))
                return (baseStation + Math.Max(0, slotIndex - 1)).ToString();
            return raw;
        }

        /// <summary>
        /// With no slot, the global station is returned as stored. Otherwise the logical station is
        /// computed once and cached on the slot, so later calls reuse it.
        /// </summary>
        private string GetSlotStation(RunSlotContext slot)
        {
            if (slot == null) return Program.estacion;
            if (string.IsNullOrWhiteSpace(slot.EstacionLogica))
                slot.EstacionLogica = GetLogicalStationForSlot(slot.SlotIndex);
            return slot.EstacionLogica;
        }

        /// <summary>
        /// Accepts by default: a null slot, no fresh raw-input device, or a blank device id all
        /// return true. Otherwise the device must match the slot's keyboard or its scanner id.
        /// </summary>
        private bool SlotAcceptsCurrentDevice(RunSlotContext slot)
        {
            if (slot == null) return true;
            if (!HasFreshRawInputDevice()) return true;

            var deviceId = MultiPartRoleCatalog.NormalizeDeviceId(_lastRawInputDeviceId);
            if (string.IsNullOrWhiteSpace(deviceId)) return true;

            var slotKeyboard = MultiPartRoleCatalog.NormalizeDeviceId(slot.KeyboardDeviceId);
            var slotScanner = MultiPartRoleCatalog.NormalizeDeviceId(slot.ScannerDeviceId);
            return
                MultiPartRoleCatalog.DeviceIdsMatch(deviceId, slotKeyboard)
                || MultiPartRoleCatalog.DeviceIdsMatch(deviceId, slotScanner);
        }

        /// <summary>
        /// Without a fresh device every loaded slot is eligible; with one, only slots accepting
        /// that device are. Both cases are ordered by slot index.
        /// </summary>
        private List<RunSlotContext> GetDeviceEligibleSlots()
        {
            if (!HasFreshRawInputDevice())
                return _multiSlots.OrderBy(x => x.SlotIndex).ToList();

            return _multiSlots
                .Where(SlotAcceptsCurrentDevice)
                .OrderBy(x => x.SlotIndex)
                .ToList();
        }

        /// <summary>
        /// Routes a production scan to a slot that is eligible for the device, available, and
        /// matches the code. The slot with the lowest count wins, then the lowest index. Example:
        /// slots 1 (count 5) and 2 (count 3) both match, so slot 2 gets the piece.
        /// </summary>
        private RunSlotContext ResolveProductionSlot(string normalized)
        {
            var activeSlots = GetDeviceEligibleSlots();
            var activeCandidates = activeSlots
                .Where(IsSlotAvailableForProduction)
                .Where(slot => slot.Matches(normalized))
                .OrderBy(slot => slot.Conteo)
                .ThenBy(slot => slot.SlotIndex)
                .ToList();
            if (activeCandidates.Count > 0)
                return activeCandidates[0];

            // In side-driven mode with a known device, a scan from that device never falls back to
            // slots assigned to other devices. Outside that case, every loaded slot is searched
            // with the same ordering.
            if (UseSideDrivenMultiPartMode && HasFreshRawInputDevice())
                return null;

            return _multiSlots
                .Where(IsSlotAvailableForProduction)
                .Where(slot => slot.Matches(normalized))
                .OrderBy(slot => slot.Conteo)
                .ThenBy(slot => slot.SlotIndex)
                .FirstOrDefault();
        }

        /// <summary>
        /// Marks a slot as able to take pieces. It must be startup-validated, not finalized, not
        /// waiting for its box scan and not material-blocked. Its box must also either be below SNP
        /// or already have its data sent. Example: SNP 15, count 15 and data not sent makes it
        /// unavailable, so no sixteenth piece enters a full box.
        /// </summary>
        private bool IsSlotAvailableForProduction(RunSlotContext slot)
        {
            return slot != null
                && slot.StartupValidated
                && !slot.Finalizado
                && !slot.WaitingForBoxScan
                && !slot.MaterialBlocked
                && (!(slot.Snp > 0 && slot.Conteo >= slot.Snp) || slot.SendDataOk);
        }

        /// <summary>
        /// Picks the slot for a space-key production. The result is the first device-eligible,
        /// available slot, taken by lowest count and then lowest index, or null when none
        /// qualifies.
        /// </summary>
        private RunSlotContext ResolveSpaceProductionSlot()
        {
            var candidates = GetDeviceEligibleSlots()
                .Where(IsSlotAvailableForProduction)
                .OrderBy(slot => slot.Conteo)
                .ThenBy(slot => slot.SlotIndex)
                .ToList();
            if (candidates.Count == 0) return null;

            if (UseSideDrivenMultiPartMode && HasFreshRawInputDevice())
            {
                var distinctSlots = candidates
                    .Select(slot => slot.SlotIndex)
                    .Distinct()
                    .Count();
                if (distinctSlots == 1)
                    return candidates[0];
            }

            return candidates[0];
        }

        /// <summary>
        /// Returns a left/right pair that produces together on one space press, or an empty list.
        /// Both sides must be available, flagged for paired space, and share the same logical
        /// index, the same count and a positive SNP that neither has reached. Example: left 9/15
        /// and right 9/15 form a pair, but 9/15 and 8/15 do not. The search covers every loaded
        /// slot, not only device-eligible ones.
        /// </summary>
        private List<RunSlotContext> ResolvePairedSpaceProductionSlots()
        {
            var activeSlots = _multiSlots
                .Where(IsSlotAvailableForProduction)
                .OrderBy(slot => slot.SlotIndex)
                .ToList();
            // A pair needs at least two available slots.
            if (activeSlots.Count < 2)
                return new List<RunSlotContext>();

            // If several slots qualify for a side, the one with the lowest slot index is used.
            var leftSide = activeSlots.FirstOrDefault(slot =>
                string.Equals(slot.LogicalSide, "I", StringComparison.OrdinalIgnoreCase)
                && string.Equals(slot.EspacioPareado, "SI", StringComparison.OrdinalIgnoreCase));
            var rightSide = activeSlots.FirstOrDefault(slot =>
                string.Equals(slot.LogicalSide, "D", StringComparison.OrdinalIgnoreCase)
                && string.Equals(slot.EspacioPareado, "SI", StringComparison.OrdinalIgnoreCase));

            if (leftSide == null || rightSide == null)
                return new List<RunSlotContext>();

            if (leftSide.LogicalIndex != rightSide.LogicalIndex)
                return new List<RunSlotContext>();

            // Mantener el par silla con silla activo: si A te lleva 9/15,
            // B no puede facturar su espacio 1/15 por adelantado.
            if (leftSide.Conteo != rightSide.Conteo)
                return new List<RunSlotContext>();

            // Ambos lados necesitan un SNP valido para formar par.
            if (leftSide.Snp <= 0 || rightSide.Snp <= 0)
                return new List<RunSlotContext>();

            // Si una ya completo el equipo, no mezclar campanas.
            // La otra silla del mismo par debe terminar su propio ciclo primero.
            if (leftSide.Conteo >= leftSide.Snp || rightSide.Conteo >= rightSide.Snp)
                return new List<RunSlotContext>();

            // If at least one physical device is registered, the pair must contain
            // that device. If this is not a raw-input scan, keep legacy simultaneous behavior.
            if (HasFreshRawInputDevice()
                && !SlotAcceptsCurrentDevice(leftSide)
                && !SlotAcceptsCurrentDevice(rightSide))
                return new List<RunSlotContext>();

            // Left slot first, then right.
            return new List<RunSlotContext> { leftSide, rightSide };
        }

        /// <summary>
        /// Counts one good piece on the slot. The count is raised first, so the box position is
        /// 1-based. Example: count 4 becomes 5, cell 4 of `EstadoCeldas` is set to state 2 when
        /// that index exists, and the record carries `NoLugarEnCaja` 5. The piece is also added to
        /// the slot's defect list as "OK", with `Id` equal to the new count.
        /// </summary>
        private void RegisterProductionForSlot(RunSlotContext slot, string normalized, string parametro)
        {
            var fecha = DateTime.Now.ToString("yyyy-MM-dd");
            var hora = DateTime.Now.ToString("HH:mm:ss");
            slot.Conteo++;
            slot.CeldaActual = slot.Conteo;
            if (slot.EstadoCeldas != null && slot.Conteo - 1 < slot.EstadoCeldas.Count)
                slot.EstadoCeldas[slot.Conteo - 1] = 2;

            var registro = new Registro
            {
                NumSerie = normalized,
                Fecha = fecha,
                Hora = hora,
                WorkOrder = slot.WO,
                Parametro = parametro,
                Area = slot.Area,
                NoLugarEnCaja = slot.Conteo
            };
            // Kept in memory for the current box, then saved without awaiting, so the scan handler
            // returns before the save finishes.
            slot.RegistrosTemporales.Add(registro);
            _ = GuardarRegistroMultiAsync(slot, registro);

            slot.RegistrosDefectos.Add(new RegistroDefecto
            {
                Id = slot.Conteo,
                NumSerie = normalized,
                Fecha = fecha,
                Hora = hora,
                Defecto = "OK",
                LineaPintura = slot.Area
            });
        }

        /// <summary>
        /// Does nothing until the slot has a positive SNP and a full box. If data was already sent,
        /// printing is skipped. The slot is reset only when sending or printing succeeded;
        /// otherwise it stays full and blocked for a retry.
        /// </summary>
        private async Task FinalizarSlotCycleAsync(RunSlotContext slot)
        {
            if (slot == null || slot.Snp <= 0 || slot.Conteo < slot.Snp)
                return;

            bool ok = slot.SendDataOk;
            if (!ok)
                ok = await PrintSlotBoxLabelAsync(slot);

            if (!ok)
                return;

            ResetSlotAfterBoxConfirmation(slot);
        }

        /// <summary>
        /// Returns false for a slot without a full box and true at once if data was already sent. A
        /// missing printer or a failed print shows the retry button and sets `WaitingForBoxScan`.
        /// That flag takes the slot out of production until the box is handled.
        /// </summary>
        private async Task<bool> PrintSlotBoxLabelAsync(RunSlotContext slot)
        {
            if (slot == null || slot.Snp <= 0 || slot.Conteo < slot.Snp)
                return false;

            if (slot.SendDataOk)
                return true;

            if (!LabelPrinter.CheckPrinter(slot.PrinterName))
            {
                MostrarMensajeTemporal("La impresora no esta disponible para " + BuildMultiSlotRoleName(slot.SlotIndex) + ": " + slot.PrinterName, 6);
                _multiRetryButton.Visible = true;
                slot.WaitingForBoxScan = true;
                RefreshMultiSlot(slot);
                return false;
            }

            // The label work runs on the thread pool. The code after the await updates form
            // controls, which works because WinForms resumes the awaited method on the UI thread.
            bool ok = await Task.Run(() => FinalizarSlotMultiParte(slot));
            if (!ok)
            {
                MostrarMensajeTemporal("No se pudo imprimir/generar la etiqueta de " + BuildMultiSlotRoleName(slot.SlotIndex) + ".", 6);
                _multiRetryButton.Visible = true;
                slot.WaitingForBoxScan = true;
                RefreshMultiSlot(slot);
                return false;
            }

            // Set on success too, so the slot takes no pieces until
            // `ResetSlotAfterBoxConfirmation` clears it.
            slot.WaitingForBoxScan = true;
            RefreshMultiSlot(slot);
            _multiRetryButton.Visible = false;
            MostrarMensajeTemporal("Etiqueta de caja enviada para " + BuildMultiSlotRoleName(slot.SlotIndex) + ". Escaneala para reiniciar.", 5);
            return true;
        }

        /// <summary>
        /// Clears the waiting flag and the box, then marks the slot startup-validated so it can
        /// take pieces again without another startup QR. Counters, the slot view and manual
        /// printing are then refreshed.
        /// </summary>
        private void ResetSlotAfterBoxConfirmation(RunSlotContext slot)
        {
            if (slot == null) return;

            slot.WaitingForBoxScan = false;
            slot.ResetBox();
            slot.StartupValidated = true;
            RefreshSlotBoxCounters(slot);
            RefreshMultiSlot(slot);
            UpdateImpresionManualAvailability();
            // The retry button stays visible while any loaded slot is full and has not sent its
            // data.
            _multiRetryButton.Visible = _multiSlots.Any(x => x.Conteo >= x.Snp && !x.SendDataOk);
            MostrarMensajeTemporal("Caja completada para " + BuildMultiSlotRoleName(slot.SlotIndex) + ".", 3);
        }

        private async Task IniciarMultiPartePorLadoAsync()
        {
            await PrepareSideDrivenMultiPartAsync();
        }

        /// <summary>
        /// A second call only re-enables the code box, because `_multiPartPrepared` is already set.
        /// The first call needs a selected slot with assignments. It clears loaded slots and their
        /// controls, marks the run as prepared but not started, and renders the per-side
        /// placeholders.
        /// </summary>
        private async Task PrepareSideDrivenMultiPartAsync()
        {
            if (_multiPartPrepared)
            {
                txtCodigo.Enabled = true;
                txtCodigo.Focus();
                UpdateMultiStatus("Escanea el QR generado para cada lado activo y con eso se habilita su corrida.");
                return;
            }

            var selectedSlots = GetSelectedMultiSlotIndexes();
            if (selectedSlots.Count == 0)
            {
                MostrarMensajeTemporal("Selecciona al menos un slot activo.", 5);
                UpdateMultiStatus("Sin slots activos seleccionados.");
                return;
            }

            if (!EnsureSelectedSlotsHaveAssignments(selectedSlots))
                return;

            _multiRetryButton.Visible = false;
            btnIniciar.Enabled = false;
            _multiSlots.Clear();
            _multiSlotControls.Clear();
            // Set before `RenderMultiSlots`, because `CreateMultiSlotPlaceholder` reads this flag
            // to choose between the waiting text and the QR gallery.
            _multiPartPrepared = true;
            _multiPartStarted = false;
            SetMultiSlotSelectionEnabled(true);
            txtCodigo.Enabled = true;
            txtCodigo.Text = string.Empty;
            txtCodigo.Focus();
            UpdateImpresionManualAvailability();
            UpdateMultiStatus("Escanea el QR con sufijo del lado. El sistema toma la base del modelo y el lado desde el QR.");
            RenderMultiSlots();

            await Task.CompletedTask;
        }

        /// <summary>
        /// Hides the single-part controls so only the multi-slot surface shows; null entries are
        /// skipped.
        /// </summary>
        private void HideSinglePartSurface()
        {
            var controls = new Control[]
            {
                txtModelo, comboBoxModelos, picModelo, listHistorial, panelCaja, qrsinglelabel,
                panelQR, PanelEnsJPH, panelProgreso, txtCodigoWO, txtWO, labelWO, chart1,
                panelDefectos, label1, label2, lblContador, labelSNP,
                label19, labelMuestraWO2, labelMuestraRAN2, label15, label16, label17, label18, label21,
                PanelAlert, _lblInfoNgCaja, _lblInfoMetaDpr, _lblInfoDprReal
            };

            foreach (var control in controls)
                if (control != null) control.Visible = false;
        }

        private void MultiInputPanel_Paint(object sender, PaintEventArgs e)
        {
            using (var pen = new Pen(Color.FromArgb(80, 80, 80), 1f))
            {
                // Width and height are reduced by one because a 1-pixel-pen rectangle covers one
                // extra pixel on the right and bottom, and would otherwise be clipped.
                e.Graphics.DrawRectangle(pen, 0, 0, _multiInputPanel.Width - 1, _multiInputPanel.Height - 1);
            }
        }

        /// <summary>
        /// Lays out at most two columns: one or two parts use one row, more parts use two rows, and
        /// cells are split evenly. Example: 3 parts give a 2x2 grid with 50% columns and rows, and
        /// 1 part gives a single cell at 100%.
        /// </summary>
        private void ConfigureMultiGrid(int parts)
        {
            _multiGrid.Controls.Clear();
            _multiGrid.ColumnStyles.Clear();
            _multiGrid.RowStyles.Clear();

            int columns = parts <= 2 ? parts : 2;
            int rows = parts <= 2 ? 1 : 2;

            _multiGrid.ColumnCount = columns;
            _multiGrid.RowCount = rows;

            for (int i = 0; i < columns; i++)
                _multiGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / columns));
            for (int i = 0; i < rows; i++)
                _multiGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / rows));
        }

        /// <summary>
        /// Placeholders are drawn by the same path as loaded slots.
        /// </summary>
        private void RenderMultiPartPlaceholders()
        {
            RenderMultiSlots();
        }

        /// <summary>
        /// Builds a slot's panel with a title bar and an instruction text. The text depends on
        /// whether side-driven mode is on and whether preparation has finished. All parts are
        /// tagged so theme recoloring leaves them alone.
        /// </summary>
        private Control CreateMultiSlotPlaceholder(int slotIndex)
        {
            var title = BuildMultiSlotRoleName(slotIndex);
            var body = UseSideDrivenMultiPartMode
                ? (_multiPartPrepared
                    ? "Escanea el QR de este lado para habilitarlo. El QR lo genera el sistema con su sufijo."
                    : "Preparando QR por lado...")
                : "Presiona Iniciar para cargar el modelo de este slot y mostrar su QR de arranque.";

            var panel = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(6),
                BackColor = Color.FromArgb(52, 52, 52),
                BorderStyle = BorderStyle.FixedSingle,
                Tag = "FS_NO_THEME"   // excluido del recoloreo del tema del menú
            };

            var titleLabel = new Label
            {
                Text = title,
                Dock = DockStyle.Top,
                Height = 34,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 13F, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(28, 76, 112),
                Tag = "FS_NO_THEME"
            };

            var bodyLabel = new Label
            {
                Text = body,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                ForeColor = Color.Gainsboro,
                Padding = new Padding(20),
                BackColor = Color.Transparent,
                Tag = "FS_NO_THEME"
            };

            // In WinForms the control added last is docked first. Adding the title last puts it on
            // top, the body text below it, and the gallery fills what remains.
            if (UseSideDrivenMultiPartMode && _multiPartPrepared)
            {
                bodyLabel.Dock = DockStyle.Top;
                bodyLabel.Height = 58;

                var gallery = CreateMultiSideQrGallery(slotIndex);
                if (gallery != null)
                {
                    gallery.Dock = DockStyle.Fill;
                    panel.Controls.Add(gallery);
                }

                panel.Controls.Add(bodyLabel);
                panel.Controls.Add(titleLabel);
            }
            else
            {
                panel.Controls.Add(bodyLabel);
                panel.Controls.Add(titleLabel);
            }

            return panel;
        }
    }
}
