/*
 * Runs the per-side slot workflow of the operator screen when several parts are produced at once.
 * It checks that each selected slot has a connected keyboard or scanner, resets the run, maps a
 * scanned model code to the slot it should start, routes later production scans to a slot, and
 * closes a slot's box once its count reaches the SNP. When HasFreshRawInputDevice reports recent
 * input, candidate slots are narrowed to those whose stored keyboard or scanner id matches
 * _lastRawInputDeviceId. _multiSlots holds the running slots and _multiSideCandidates the configs
 * a startup scan may choose from. A filled slot takes no production while WaitingForBoxScan is
 * set, which PrintSlotBoxLabelAsync sets and ResetSlotAfterBoxConfirmation clears.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using BelreVex.Classes_Modelo_labels;
using ZXing;
using ZXing.OneD;

namespace BelreVex
{
    public partial class MenuOperador : BaseScaledForm
    {
        /// <summary>
        /// Checks every selected slot in index order and stops at the first problem. For that
        /// problem it shows a message, updates the status, opens the supervisor-gated device setup
        /// and returns false. It returns true only when each slot has an assignment with at least
        /// one device id, and every non-empty id matches a connected device.
        /// </summary>
        private bool EnsureSelectedSlotsHaveAssignments(List<int> selectedSlots)
        {
            // Outside side-driven mode no device assignment is needed, so every selection passes.
            if (!UseSideDrivenMultiPartMode) return true;

            // Connected ids are normalized the same way as the stored ids and blank ones are
            // dropped, so later matching compares like with like.
            var connectedDevices = Program.GetConnectedInputDevices();
            var connectedIds = new HashSet<string>(
                connectedDevices.Select(x => MultiPartRoleCatalog.NormalizeDeviceId(x.StableId)).Where(x => !string.IsNullOrWhiteSpace(x)),
                StringComparer.OrdinalIgnoreCase);

            foreach (int slotIndex in selectedSlots)
            {
                // The role is looked up only to build a readable label; a slot with no role is
                // still checked and shown as just its number.
                var assignment = GetRequiredAssignmentForSlot(slotIndex);
                var role = MultiPartRoleCatalog.GetBySlot(Program.PartesSimultaneas, slotIndex);
                string slotLabel = role == null ? $"Slot {slotIndex}" : $"Slot {slotIndex} — {role.SideDisplayName}";

                if (assignment == null)
                {
                    MostrarMensajeTemporal($"Falta asignar teclado para {slotLabel}.", 6);
                    UpdateMultiStatus($"Configuracion incompleta de dispositivos para {slotLabel}.");
                    AbrirScannerConfigConNomina($"Configura dispositivos para {slotLabel} — se requiere nomina de supervisor");
                    return false;
                }

                // One of the two ids may be empty: a slot passes with only a keyboard or only a
                // scanner, and only the ids that are present must be connected.
                string keyboardId = MultiPartRoleCatalog.NormalizeDeviceId(assignment.KeyboardDeviceId);
                string scannerId  = MultiPartRoleCatalog.NormalizeDeviceId(assignment.ScannerDeviceId);

                if (string.IsNullOrWhiteSpace(keyboardId) && string.IsNullOrWhiteSpace(scannerId))
                {
                    MostrarMensajeTemporal($"Configura teclado o escaner para {slotLabel} antes de iniciar.", 6);
                    UpdateMultiStatus($"Faltan dispositivos configurados para {slotLabel}.");
                    AbrirScannerConfigConNomina($"Configura teclado/escaner para {slotLabel} — se requiere nomina de supervisor");
                    return false;
                }

                // Connection is tested through DeviceIdsMatch against each connected id rather
                // than by HashSet lookup, so matching follows that method's rules, not plain
                // case-insensitive equality.
                if (!string.IsNullOrWhiteSpace(keyboardId) && !connectedIds.Any(id => MultiPartRoleCatalog.DeviceIdsMatch(id, keyboardId)))
                {
                    MostrarMensajeTemporal($"El teclado asignado a {slotLabel} no esta conectado.", 6);
                    UpdateMultiStatus($"Teclado desconectado para {slotLabel}.");
                    AbrirScannerConfigConNomina($"Teclado de {slotLabel} no detectado — conecta al mismo puerto USB o reconfigura");
                    return false;
                }

                if (!string.IsNullOrWhiteSpace(scannerId) && !connectedIds.Any(id => MultiPartRoleCatalog.DeviceIdsMatch(id, scannerId)))
                {
                    MostrarMensajeTemporal($"El escaner asignado a {slotLabel} no esta conectado.", 6);
                    UpdateMultiStatus($"Escaner desconectado para {slotLabel}.");
                    AbrirScannerConfigConNomina($"Escaner de {slotLabel} no detectado — conecta al mismo puerto USB o reconfigura");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Asks for supervisor confirmation, then opens the device setup window. Afterwards it
        /// reloads the saved input assignments from the SQLite database and starts side-driven
        /// preparation again, which checks the new assignments.
        /// </summary>
        private void AbrirScannerConfigConNomina(string motivo)
        {
            // Cerrar cualquier ventana topmost sin marco
            // para que ModeloCambio no quede oculto detrás de ella.
            foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
            {
                // Only other borderless topmost windows are closed, so this form and normal
                // windows stay open behind the dialog.
                if (!ReferenceEquals(f, this) &&
                    f.TopMost &&
                    f.FormBorderStyle == FormBorderStyle.None)
                {
                    // Closing failures are ignored so that one stubborn window does not stop the
                    // setup dialog from opening.
                    try { f.Close(); } catch { }
                }
            }

            // Program.cambio is cleared before the dialog so an old "SI" from an earlier
            // confirmation cannot count as approval; it is cleared again once used.
            Program.cambio = "";
            var confirm = new ModeloCambio(motivo, 0);
            confirm.ShowDialog(this);
            if (Program.cambio != "SI") return;

            Program.cambio = "";
            using (var cfg = new BelreVex.Ventanas_Disyuntivas.FrmScannerConfig())
            {
                cfg.ShowDialog(this);
            }

            // Assignments are reloaded after the setup window closes so that
            // GetRequiredAssignmentForSlot sees any devices just saved.
            using (var conn = new System.Data.SQLite.SQLiteConnection($"Data Source={Program.dbPath};Version=3;"))
            {
                conn.Open();
                Program.LoadMultiPartInputAssignments(conn);
            }

            // The returned task is not awaited, so this method returns before preparation
            // finishes.
            IniciarMultiPartePorLadoAsync();
        }

        /// <summary>
        /// Returns the startup configs whose slot is selected, skipping null entries or entries
        /// without Info, ordered by slot and then by normalized model code. A null or empty
        /// selection gives an empty list.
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
        /// Returns the distinct, ascending slot indexes whose assigned keyboard or scanner matches
        /// the device that sent the latest raw input. The list is empty outside side-driven mode,
        /// without fresh input, when the current id is blank, or when no assignment matches.
        /// </summary>
        private List<int> GetSlotsAssignedToCurrentDevice(IEnumerable<int> slotIndexes)
        {
            if (!UseSideDrivenMultiPartMode || !HasFreshRawInputDevice())
                return new List<int>();

            string currentDeviceId = MultiPartRoleCatalog.NormalizeDeviceId(_lastRawInputDeviceId);
            if (string.IsNullOrWhiteSpace(currentDeviceId))
                return new List<int>();

            // A null sequence is treated as empty, and duplicate indexes are collapsed before the
            // assignment lookups run.
            return (slotIndexes ?? Enumerable.Empty<int>())
                .Distinct()
                .Where(slotIndex =>
                {
                    var assignment = GetRequiredAssignmentForSlot(slotIndex);
                    if (assignment == null)
                        return false;

                    string keyboardId = MultiPartRoleCatalog.NormalizeDeviceId(assignment.KeyboardDeviceId);
                    string scannerId = MultiPartRoleCatalog.NormalizeDeviceId(assignment.ScannerDeviceId);
                    return MultiPartRoleCatalog.DeviceIdsMatch(currentDeviceId, keyboardId) ||
                           MultiPartRoleCatalog.DeviceIdsMatch(currentDeviceId, scannerId);
                })
                .OrderBy(x => x)
                .ToList();
        }

        /// <summary>
        /// Chooses which selected, not-yet-loaded slot a startup scan starts, or shows a reason and
        /// returns null. The scan can match a candidate's model, customer model or base model.
        /// Matches are then narrowed to the scanning device's slots. If more than one remains, an
        /// exact model match is preferred, then a single shared slot. Any other tie is refused as
        /// ambiguous.
        /// </summary>
        private ConsultaModelo.MultiSlotConfig ResolveStartupCandidate(string raw, string normalized, List<int> selectedSlots)
        {
            // Slots already present in _multiSlots are excluded, so a second startup scan cannot
            // restart a running side.
            var loadedSlots = new HashSet<int>(_multiSlots.Select(x => x.SlotIndex));
            var availableCandidates = GetCandidateConfigsForSelectedSlots(selectedSlots)
                .Where(x => !loadedSlots.Contains(x.SlotIndex))
                .ToList();

            if (availableCandidates.Count == 0)
            {
                MostrarMensajeTemporal("Todos los slots seleccionados ya tienen modelo cargado.", 4);
                return null;
            }

            // Example: if slot 1 has model "A-L" with base "A" and slot 2 has "A-R" with base "A",
            // scanning "A" matches both here, and the tie is later settled by device or refused.
            var matchingCandidates = availableCandidates.Where(config =>
            {
                string configNormalized = NormalizeMultiCode(config.Info.Modelo);
                string clienteNormalized = NormalizeMultiCode(config.Info.ModeloCliente);
                string baseNormalized = NormalizeMultiCode(config.Info.BaseModelo);
                return string.Equals(configNormalized, normalized, StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(clienteNormalized, normalized, StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(baseNormalized, normalized, StringComparison.OrdinalIgnoreCase);
            }).ToList();

            if (matchingCandidates.Count == 0)
            {
                MostrarMensajeTemporal($"El modelo escaneado no esta dado de alta para los slots activos: {normalized}", 6);
                return null;
            }

            // Device narrowing applies only when the scanning device is assigned to at least one
            // selected slot. If it is assigned elsewhere, the match is rejected rather than
            // falling back to all sides.
            var deviceSlots = GetSlotsAssignedToCurrentDevice(selectedSlots);
            if (deviceSlots.Count > 0)
            {
                var deviceMatches = matchingCandidates.Where(x => deviceSlots.Contains(x.SlotIndex)).ToList();
                if (deviceMatches.Count == 0)
                {
                    MostrarMensajeTemporal("Ese teclado/escaner no esta asignado al lado del modelo escaneado.", 6);
                    return null;
                }
                matchingCandidates = deviceMatches;
            }

            if (matchingCandidates.Count == 1)
                return matchingCandidates[0];

            // With several matches, one whose own model code equals the scan wins over matches
            // that came through the customer or base code.
            var exactMatches = matchingCandidates
                .Where(x => string.Equals(NormalizeMultiCode(x.Info.Modelo), normalized, StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (exactMatches.Count == 1)
                return exactMatches[0];

            // Several configs on the same slot are not ambiguous between sides; the first one in
            // the list is taken.
            var distinctSlots = matchingCandidates.Select(x => x.SlotIndex).Distinct().Count();
            if (distinctSlots == 1)
                return matchingCandidates.OrderBy(x => x.SlotIndex).First();

            MostrarMensajeTemporal("El escaneo coincide con varios lados activos. Usa el dispositivo asignado del slot correcto o revisa la configuracion.", 7);
            return null;
        }

        /// <summary>
        /// Builds the runtime context for a side from its startup config, taking printers, the
        /// logical station and device ids from that slot. Returns null when the config or its Info
        /// is null; a missing assignment leaves the device ids and alias empty.
        /// </summary>
        private RunSlotContext BuildSideDrivenContext(ConsultaModelo.MultiSlotConfig config)
        {
            var info = config?.Info;
            if (info == null) return null;

            var assignment = GetRequiredAssignmentForSlot(config.SlotIndex);

            // The base model falls back to Modelo when BaseModelo is blank. The configured model
            // is that base with the role code appended. Example: BaseModelo blank, Modelo "X100",
            // RoleCode "L" gives base Normalize("X100") and configured Normalize(base + "L").
            string baseModel = NormalizeMultiCode(string.IsNullOrWhiteSpace(info.BaseModelo) ? info.Modelo : info.BaseModelo);
            string configuredModel = NormalizeMultiCode((string.IsNullOrWhiteSpace(baseModel) ? info.Modelo : baseModel) + (info.RoleCode ?? string.Empty));

            var slot = new RunSlotContext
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
                PlayerAlias = assignment?.PlayerAlias ?? string.Empty,
                EstacionLogica = GetLogicalStationForSlot(config.SlotIndex)
            };
            return slot;
        }

        /// <summary>
        /// Same context as the config overload, but the slot, role code, side and side index come
        /// from the role definition instead of the model info. Returns null if either argument is
        /// null.
        /// </summary>
        private RunSlotContext BuildSideDrivenContext(ConsultaModelo.ModeloEstacionInfo info, MultiPartRoleDefinition role)
        {
            if (info == null || role == null) return null;

            var assignment = GetRequiredAssignmentForSlot(role.SlotIndex);
            string baseModel = NormalizeMultiCode(string.IsNullOrWhiteSpace(info.BaseModelo) ? info.Modelo : info.BaseModelo);
            // Unlike the config overload, there is no fallback when the base model is blank, so
            // Modelo and BaseModelo may end up empty here.
            string configuredModel = NormalizeMultiCode(baseModel + role.RoleCode);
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
                PlayerAlias = assignment?.PlayerAlias ?? string.Empty,
                EstacionLogica = GetLogicalStationForSlot(role.SlotIndex)
            };
        }

        /// <summary>
        /// Numbers each slot's station from a numeric base station: slot 1 keeps the base and each
        /// higher slot adds one. Example: estacion "12" gives "12" for slot 1 and "14" for slot 3.
        /// Slot 0 or negative also gives "12", because the offset is clamped at zero.
        /// </summary>
        private string GetLogicalStationForSlot(int slotIndex)
        {
            string baseStation = (Program.estacion ?? string.Empty).Trim();
            if (int.TryParse(baseStation, out int baseNumber))
                return (baseNumber + Math.Max(0, slotIndex - 1)).ToString();
            // A non-numeric station, or a null one read as empty and trimmed, is shared unchanged
            // by every slot.
            return baseStation;
        }

        /// <summary>
        /// Returns the slot's logical station, filling it in on the slot the first time it is
        /// blank. A null slot falls back to the global station.
        /// </summary>
        private string GetSlotStation(RunSlotContext slot)
        {
            if (slot == null)
                return Program.estacion;

            if (string.IsNullOrWhiteSpace(slot.EstacionLogica))
                slot.EstacionLogica = GetLogicalStationForSlot(slot.SlotIndex);
            return slot.EstacionLogica;
        }

        /// <summary>
        /// Treats a slot as open to any device when the slot is null, there is no fresh raw input,
        /// or the current device id is blank. Otherwise the current device must match the slot's
        /// keyboard or scanner id.
        /// </summary>
        private bool SlotAcceptsCurrentDevice(RunSlotContext slot)
        {
            if (slot == null) return true;
            if (!HasFreshRawInputDevice()) return true;

            string currentDeviceId = MultiPartRoleCatalog.NormalizeDeviceId(_lastRawInputDeviceId);
            if (string.IsNullOrWhiteSpace(currentDeviceId)) return true;

            string keyboardId = MultiPartRoleCatalog.NormalizeDeviceId(slot.KeyboardDeviceId);
            string scannerId = MultiPartRoleCatalog.NormalizeDeviceId(slot.ScannerDeviceId);
            return MultiPartRoleCatalog.DeviceIdsMatch(currentDeviceId, keyboardId) ||
                   MultiPartRoleCatalog.DeviceIdsMatch(currentDeviceId, scannerId);
        }

        /// <summary>
        /// Without fresh raw input every slot qualifies, sorted by index; otherwise only slots that
        /// accept the current device are kept.
        /// </summary>
        private List<RunSlotContext> GetDeviceEligibleSlots()
        {
            if (!HasFreshRawInputDevice())
                return _multiSlots.OrderBy(x => x.SlotIndex).ToList();

            return _multiSlots.Where(SlotAcceptsCurrentDevice).OrderBy(x => x.SlotIndex).ToList();
        }

        /// <summary>
        /// Picks the slot that takes a production scan. Among device-eligible slots that are
        /// available and match the code, the lowest count wins and the slot index breaks ties,
        /// which spreads parts across equal sides.
        /// </summary>
        private RunSlotContext ResolveProductionSlot(string normalized)
        {
            var deviceSlots = GetDeviceEligibleSlots();
            var healthyCandidates = deviceSlots
                .Where(IsSlotAvailableForProduction)
                .Where(slot => slot.Matches(normalized))
                .OrderBy(slot => slot.Conteo)
                .ThenBy(slot => slot.SlotIndex)
                .ToList();

            if (healthyCandidates.Count > 0)
                return healthyCandidates[0];

            // In side-driven mode with a known device, a scan that matches none of that device's
            // slots is refused instead of going to another side.
            if (UseSideDrivenMultiPartMode && HasFreshRawInputDevice())
                return null;

            // Otherwise the search is repeated over all slots, ignoring the device.
            return _multiSlots
                .Where(IsSlotAvailableForProduction)
                .Where(slot => slot.Matches(normalized))
                .OrderBy(slot => slot.Conteo)
                .ThenBy(slot => slot.SlotIndex)
                .FirstOrDefault();
        }

        /// <summary>
        /// A slot can take production only after startup validation, while not finished, not
        /// waiting for a box scan and not blocked for material. A full box, meaning SNP above zero
        /// and count at or over it, blocks the slot unless SendDataOk is set. Example: SNP 10,
        /// count 10, SendDataOk false means unavailable; with SNP 0 the box never counts as full.
        /// </summary>
        private bool IsSlotAvailableForProduction(RunSlotContext slot)
        {
            return slot != null &&
                   slot.StartupValidated &&
                   !slot.Finalizado &&
                   !slot.WaitingForBoxScan &&
                   !slot.MaterialBlocked &&
                   (!(slot.Snp > 0 && slot.Conteo >= slot.Snp) || slot.SendDataOk);
        }

        /// <summary>
        /// Picks the slot for a space-key production with no scanned code: the available,
        /// device-eligible slot with the lowest count, ties broken by index. Returns null when none
        /// qualifies.
        /// </summary>
        private RunSlotContext ResolveSpaceProductionSlot()
        {
            var candidates = GetDeviceEligibleSlots()
                .Where(IsSlotAvailableForProduction)
                .OrderBy(slot => slot.Conteo)
                .ThenBy(slot => slot.SlotIndex)
                .ToList();

            if (candidates.Count == 0)
                return null;

            if (UseSideDrivenMultiPartMode && HasFreshRawInputDevice())
            {
                int assignedSlots = candidates.Select(slot => slot.SlotIndex).Distinct().Count();
                if (assignedSlots == 1)
                    return candidates[0];
            }

            return candidates[0];
        }

        /// <summary>
        /// Returns a left ("I") and right ("D") slot to take one paired space-key production
        /// together, or an empty list. Both must be available with EspacioPareado "SI" and share a
        /// side index. Their counts must be equal, and both must have a positive SNP they have not
        /// yet reached.
        /// </summary>
        private List<RunSlotContext> ResolvePairedSpaceProductionSlots()
        {
            var candidates = _multiSlots
                .Where(IsSlotAvailableForProduction)
                .OrderBy(slot => slot.SlotIndex)
                .ToList();
            if (candidates.Count < 2)
                return new List<RunSlotContext>();

            // Only the first available slot on each side is tried. If that first pair fails a
            // check, no other pair is looked for.
            var left = candidates.FirstOrDefault(slot => string.Equals(slot.LogicalSide, "I", StringComparison.OrdinalIgnoreCase) &&
                                                         string.Equals(slot.EspacioPareado, "SI", StringComparison.OrdinalIgnoreCase));
            var right = candidates.FirstOrDefault(slot => string.Equals(slot.LogicalSide, "D", StringComparison.OrdinalIgnoreCase) &&
                                                          string.Equals(slot.EspacioPareado, "SI", StringComparison.OrdinalIgnoreCase));
            if (left == null || right == null)
                return new List<RunSlotContext>();

            if (left.LogicalIndex != right.LogicalIndex)
                return new List<RunSlotContext>();

            // Equal counts keep both sides filling the same box position, so a pair that has
            // drifted apart is not advanced together.
            if (left.Conteo != right.Conteo)
                return new List<RunSlotContext>();

            if (left.Snp <= 0 || right.Snp <= 0)
                return new List<RunSlotContext>();

            if (left.Conteo >= left.Snp || right.Conteo >= right.Snp)
                return new List<RunSlotContext>();

            // Si el operador escaneo con un dispositivo (teclado/escaner) reconocido,
            // solo procesar el par si alguno de sus lados acepta ese dispositivo.
            if (HasFreshRawInputDevice())
            {
                // One side accepting the device is enough; both sides are then returned and
                // advanced.
                if (!SlotAcceptsCurrentDevice(left) && !SlotAcceptsCurrentDevice(right))
                    return new List<RunSlotContext>();
            }

            return new List<RunSlotContext> { left, right };
        }

        /// <summary>
        /// Counts one good part on the slot and records it twice: as a production record, saved
        /// through GuardarRegistroMultiAsync, and as an "OK" defect entry. Both use the new count
        /// as the box position and share one date and time.
        /// </summary>
        private void RegisterProductionForSlot(RunSlotContext slot, string normalized, string parametro)
        {
            string fecha = DateTime.Now.ToString("yyyy-MM-dd");
            string hora = DateTime.Now.ToString("HH:mm:ss");

            // The count is raised first, so the first part of a box gets position 1 and cell index
            // 0.
            slot.Conteo++;
            slot.CeldaActual = slot.Conteo;
            // The cell state is updated only while the new position fits in EstadoCeldas; past the
            // end, the record is still written without a cell update.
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
            slot.RegistrosTemporales.Add(registro);
            GuardarRegistroMultiAsync(slot, registro);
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
        /// Acts only when the slot's box is full. If data was already sent, it resets the box
        /// straight away. Otherwise it prints the box label first and resets only if printing
        /// succeeded; on failure the slot stays waiting for a retry.
        /// </summary>
        private async Task FinalizarSlotCycleAsync(RunSlotContext slot)
        {
            if (!(slot != null && slot.Snp > 0 && slot.Conteo >= slot.Snp))
                return;

            bool preclosed = slot.SendDataOk;
            if (!preclosed)
            {
                preclosed = await PrintSlotBoxLabelAsync(slot);
            }

            bool ok = preclosed;
            if (!ok)
                return;

            ResetSlotAfterBoxConfirmation(slot);
        }

        /// <summary>
        /// Prints the label for a full box and marks the slot as waiting for the box scan. It
        /// returns true without printing when SendDataOk is already set. Every other outcome sets
        /// WaitingForBoxScan. A missing printer or failed print also shows the retry button and
        /// returns false.
        /// </summary>
        private async Task<bool> PrintSlotBoxLabelAsync(RunSlotContext slot)
        {
            if (!(slot != null && slot.Snp > 0 && slot.Conteo >= slot.Snp))
                return false;

            if (slot.SendDataOk)
                return true;

            // The printer is checked before any work is done, so an offline printer leaves the
            // slot unchanged apart from the waiting flag.
            if (!LabelPrinter.CheckPrinter(slot.PrinterName))
            {
                MostrarMensajeTemporal($"La impresora no esta disponible para {BuildMultiSlotRoleName(slot.SlotIndex)}: {slot.PrinterName}", 6);
                _multiRetryButton.Visible = true;
                slot.WaitingForBoxScan = true;
                RefreshMultiSlot(slot);
                return false;
            }

            // FinalizarSlotMultiParte runs on a worker thread; the UI updates after it resume on
            // the calling context once the await completes.
            bool ok = await Task.Run(() => FinalizarSlotMultiParte(slot));
            if (!ok)
            {
                MostrarMensajeTemporal($"No se pudo imprimir/generar la etiqueta de {BuildMultiSlotRoleName(slot.SlotIndex)}.", 6);
                _multiRetryButton.Visible = true;
                slot.WaitingForBoxScan = true;
                RefreshMultiSlot(slot);
                return false;
            }

            slot.WaitingForBoxScan = true;
            RefreshMultiSlot(slot);
            _multiRetryButton.Visible = false;
            MostrarMensajeTemporal($"Etiqueta de caja enviada para {BuildMultiSlotRoleName(slot.SlotIndex)}. Escaneala para reiniciar.", 5);
            return true;
        }

        /// <summary>
        /// Reopens a slot once its box is confirmed: clears the waiting flag, empties the box and
        /// keeps the slot validated so it takes production again without a new startup scan.
        /// </summary>
        private void ResetSlotAfterBoxConfirmation(RunSlotContext slot)
        {
            if (slot == null)
                return;

            slot.WaitingForBoxScan = false;
            slot.ResetBox();
            slot.StartupValidated = true;
            RefreshSlotBoxCounters(slot);
            RefreshMultiSlot(slot);
            UpdateImpresionManualAvailability();
            // The retry button stays visible while any other slot has reached its SNP without
            // SendDataOk; a slot with SNP 0 also satisfies this test.
            _multiRetryButton.Visible = _multiSlots.Any(x => x.Conteo >= x.Snp && !x.SendDataOk);
            MostrarMensajeTemporal($"Caja completada para {BuildMultiSlotRoleName(slot.SlotIndex)}.", 3);
        }

        private async Task IniciarMultiPartePorLadoAsync()
        {
            await PrepareSideDrivenMultiPartAsync();
        }

        /// <summary>
        /// Prepares a fresh side-driven run in which each side is started by scanning its QR. If a
        /// run is already prepared, it only re-enables code input and repeats the instruction,
        /// leaving existing slots untouched.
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

            // Device checks come before any state is cleared, so a failed check leaves the current
            // slots and controls as they were.
            if (!EnsureSelectedSlotsHaveAssignments(selectedSlots))
                return;

            _multiRetryButton.Visible = false;
            btnIniciar.Enabled = false;
            // Running slots and their controls are discarded, so every side must be started again
            // by a startup scan.
            _multiSlots.Clear();
            _multiSlotControls.Clear();
            // Marking the run prepared but not started lets a second call take the early-return
            // path above.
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
        /// Hides the single-part widgets so only the multi-slot layout shows; null entries in the
        /// list are skipped.
        /// </summary>
        private void HideSinglePartSurface()
        {
            var controls = new Control[]
            {
                txtModelo, comboBoxModelos, picModelo, listHistorial, panelCaja, qrsinglelabel, panelQR,
                PanelEnsJPH, panelProgreso, txtCodigoWO, txtWO, labelWO, chart1, panelDefectos,
                label1, label2, lblContador, labelSNP, label19, labelMuestraWO2, labelMuestraRAN2,
                label15, label16, label17, label18, label21, PanelAlert,
                _lblInfoNgCaja, _lblInfoMetaDpr, _lblInfoDprReal
            };

            foreach (var control in controls)
            {
                if (control != null)
                    control.Visible = false;
            }
        }
    }
}
