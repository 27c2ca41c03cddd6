/*
 * Runs the multi-part production cycle of the operator screen. PLC signals come from two pollers:
 * one reads an S7-200 Smart counter pair, the other reads marker bytes with a Sharp7 client. Both
 * turn changes into side or edge events and marshal them to the UI thread, where they count
 * pieces, print single labels or form ALVITOR pairs per slot. A slot that reaches its pack
 * quantity is closed directly or, with SAP enabled, gets a box label that the operator scans back
 * and that is checked against part, work order and box number. Label printing borrows the global
 * Program fields, so a slot's values are applied before printing and restored afterwards. Each
 * poller skips overlapping ticks with a flag, and the S7 poller also uses a session counter so
 * work from an earlier start is dropped.
 */
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Sharp7;
using S7.Net;
using System.Threading;
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO.Ports;
using System.Windows.Forms;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Timers;
using BelreVex.Classes_Modelo_labels;
using static System.Net.WebRequestMethods;
using Timer = System.Windows.Forms.Timer;
using System.Security.Cryptography;
namespace BelreVex

{
    public partial class MenuOperador : BaseScaledForm
    {
        /// <summary>
        /// Picks the slot that should receive a box-label scan. It returns null when no slot is
        /// waiting or no fresh raw input device was seen; otherwise it returns the first waiting
        /// slot, in _multiSlots order, that accepts the current device.
        /// </summary>
        RunSlotContext FindWaitingBoxScanSlotForDevice()
        {
            var waitingSlots = _multiSlots.Where(s => s.WaitingForBoxScan).ToList();
            if (waitingSlots.Count == 0) return null;

            if (!HasFreshRawInputDevice()) return null;

            return waitingSlots.FirstOrDefault(SlotAcceptsCurrentDevice);
        }

        /// <summary>
        /// Checks a scanned box-label QR against the slot. When part, work order and box number all
        /// match, it clears the wait and resets the slot for the next box. Every rejection leaves
        /// WaitingForBoxScan true, so the operator can simply scan again.
        /// </summary>
        private async Task HandleBoxLabelScanAsync(RunSlotContext slot, string raw)
        {
            // The input box is cleared and refocused first, so the next scan starts empty even
            // when this one is rejected.
            txtCodigo.Text = string.Empty;
            txtCodigo.Focus();

            // In side-driven mode a scan is accepted only from a fresh device that this slot
            // accepts, so a scan from another slot's scanner is refused before the QR is parsed.
            if (UseSideDrivenMultiPartMode && (!HasFreshRawInputDevice() || !SlotAcceptsCurrentDevice(slot)))
            {
                MostrarMensajeTemporal("Escanea la etiqueta de caja con el scanner asignado a " + BuildMultiSlotRoleName(slot.SlotIndex) + ".", 5);
                slot.WaitingForBoxScan = true;
                RefreshMultiSlot(slot);
                return;
            }

            string partNumber;
            string workOrder;
            int boxNumber;
            if (!TryParseBoxLabelQr(raw, out partNumber, out workOrder, out boxNumber))
            {
                MostrarMensajeTemporal("QR de caja no reconocido para " + BuildMultiSlotRoleName(slot.SlotIndex) + ".", 5);
                slot.WaitingForBoxScan = true;
                RefreshMultiSlot(slot);
                return;
            }

            // The part matches if it equals any of the three model fields, ignoring case, although
            // the message below shows only Modelo as the expected value.
            bool partOk = string.Equals(partNumber, slot.Modelo, StringComparison.OrdinalIgnoreCase)
                || string.Equals(partNumber, slot.ModeloCliente, StringComparison.OrdinalIgnoreCase)
                || string.Equals(partNumber, slot.BaseModelo, StringComparison.OrdinalIgnoreCase);
            // The slot's WO is normalized before the comparison, while the error text shows it
            // unnormalized.
            bool woOk = string.Equals(workOrder, NormalizeBoxWorkOrder(slot.WO), StringComparison.OrdinalIgnoreCase);
            // Example: with ExpectedBoxScanNumber 0 and CurrentBox 4, the expected box is 4. A
            // scanned box of 0 or less, or an expected box of 0 or less, skips the box check
            // entirely.
            int expectedBox = slot.ExpectedBoxScanNumber > 0 ? slot.ExpectedBoxScanNumber : slot.CurrentBox;
            bool boxOk = boxNumber <= 0 || expectedBox <= 0 || boxNumber == expectedBox;

            // The wait flag is set once here for any mismatch. The checks below then report only
            // the first failing field, in the order part, work order, box.
            if (!partOk || !woOk || !boxOk)
            {
                slot.WaitingForBoxScan = true;
                RefreshMultiSlot(slot);
            }

            if (!partOk)
            {
                MostrarMensajeTemporal(
                    "Número de parte incorrecto en " + BuildMultiSlotRoleName(slot.SlotIndex) +
                    ". Esperado: " + slot.Modelo + "  Escaneado: " + partNumber,
                    6);
                return;
            }

            if (!woOk)
            {
                MostrarMensajeTemporal(
                    "WO incorrecta en " + BuildMultiSlotRoleName(slot.SlotIndex) +
                    ". Esperada: " + slot.WO + "  Escaneada: " + workOrder,
                    6);
                return;
            }

            if (!boxOk)
            {
                MostrarMensajeTemporal(
                    "Caja incorrecta en " + BuildMultiSlotRoleName(slot.SlotIndex) +
                    ". Esperada: " + expectedBox + "  Escaneada: " + boxNumber,
                    6);
                return;
            }

            slot.WaitingForBoxScan = false;
            ResetSlotAfterBoxConfirmation(slot);
        }

        /// <summary>
        /// Shows the manual QR button on a slot's panel only for a validated slot with LabelSingle
        /// SI, a single printer name and no automatic input signal configured. A slot that has no
        /// panel is left alone.
        /// </summary>
        private void UpdateManualQrForSlot(RunSlotContext slot)
        {
            if (slot == null) return;
            RunSlotControl panel;
            if (!_multiSlotControls.TryGetValue(slot.SlotIndex, out panel)) return;

            panel.ManualQrVisible = slot.StartupValidated
                && string.Equals(Program.NormalizeSiNo(slot.LabelSingle), "SI", StringComparison.OrdinalIgnoreCase)
                && HasConfiguredSinglePrinter(slot)
                && !HasAutomaticSinglePrintSignalActive();
        }

        /// <summary>
        /// Maneja la senal de conteo/impresion en modo SIDE-DRIVEN:
        /// - Si hay slots con LabelSingle=SI: imprime etiqueta individual para los slots del lado indicado.
        /// - Si no hay ninguno: cuenta piezas en todos los slots activos.
        /// </summary>
        private async Task ManejarFlancoMultiPartAsync(string lado)
        {
            // The side is trimmed and uppercased, so " lh " and "LH" are matched the same way
            // below.
            lado = (lado ?? string.Empty).Trim().ToUpperInvariant();

            // If no validated slot has both LabelSingle SI and a single printer, the signal is
            // treated as a piece count for every active slot instead of a print.
            bool hayLabelSingle = _multiSlots.Any(s =>
                s.StartupValidated &&
                string.Equals(Program.NormalizeSiNo(s.LabelSingle), "SI", StringComparison.OrdinalIgnoreCase) &&
                HasConfiguredSinglePrinter(s));

            if (!hayLabelSingle)
            {
                await ContarTodosLosSlotsMultiPartAsync();
                return;
            }

            // Sides are matched by description text. LH or [A] selects slots whose description
            // contains LH or [A], RH or [B] selects RH or [B], and any other side selects nothing.
            // Example: side [A] matches a slot described as "PANEL LH".
            var targetSlots = _multiSlots
                .Where(s =>
                {
                    string d = (s.Descripcion ?? string.Empty).ToUpperInvariant();
                    if (lado == "LH" || lado == "[A]") return d.Contains("LH") || d.Contains("[A]");
                    if (lado == "RH" || lado == "[B]") return d.Contains("RH") || d.Contains("[B]");
                    return false;
                })
                .Where(s => s.StartupValidated &&
                            string.Equals(Program.NormalizeSiNo(s.LabelSingle), "SI", StringComparison.OrdinalIgnoreCase) &&
                            HasConfiguredSinglePrinter(s))
                .ToList();

            if (targetSlots.Count == 0)
            {
                MostrarMensajeTemporal("Señal [" + lado + "] recibida sin slot activo con LabelSingle para ese lado.", 4);
                return;
            }

            // Each print is awaited before the next one starts, because every print temporarily
            // swaps the shared Program globals.
            foreach (var slot in targetSlots)
                await PrintSingleLabelForMultiSlotAsync(slot);
        }

        private void QueueAlvitorPairs(int pairs)
        {
            // Zero or negative counts and a disposed form are ignored.
            if (pairs <= 0 || IsDisposed) return;

            // The counter and the busy flag are only touched on the UI thread. Pairs that arrive
            // while a pair is being awaited are added to _alvitorPairsQueued and drained by the
            // loop already running, one pair at a time.
            BeginInvoke(new Action(async () =>
            {
                _alvitorPairsQueued += pairs;
                // When a drain loop is already running, the pairs just added are consumed by that
                // loop, so only one pair is processed at a time.
                if (_alvitorPairProcessing) return;

                _alvitorPairProcessing = true;
                try
                {
                    while (_alvitorPairsQueued > 0)
                    {
                        _alvitorPairsQueued--;
                        await ProcesarParejaAlvitorAsync();
                    }
                }
                finally
                {
                    // Clearing the flag in finally lets a later call start a new loop even if
                    // processing a pair throws.
                    _alvitorPairProcessing = false;
                }
            }));
        }

        /// <summary>
        /// Handles one ALVITOR pair. The two validated slots with the lowest SlotIndex are counted
        /// together, and the pair is closed once both reach their pack quantity.
        /// </summary>
        private async Task ProcesarParejaAlvitorAsync()
        {
            if (!IsAlvitorMultiPartMode || !_multiPartStarted) return;

            var slots = _multiSlots
                .Where(slot => slot != null && slot.StartupValidated)
                .OrderBy(slot => slot.SlotIndex)
                .Take(2)
                .ToList();
            // The whole signal is dropped when fewer than two slots are validated or when either
            // slot is waiting for a box scan or blocked by material; neither slot is counted.
            if (slots.Count != 2 || slots.Any(slot => slot.WaitingForBoxScan || slot.MaterialBlocked))
            {
                UpdateAlvitorDependentMaterialStatus();
                MostrarMensajeTemporal("Señal ALVITOR ignorada: la pareja completa está bloqueada.", 5);
                return;
            }

            // Cada pareja representa una caja fisica formada por dos codigos hermanos.
            // Si alguna caja ya esta completa, se intenta cerrar la pareja antes de seguir contando.
            if (slots.Any(slot => slot.Conteo >= slot.Snp))
            {
                // Here the incoming pair is not counted at all. It only triggers the closing
                // attempt, which refuses when the two counts differ.
                await FinalizarParejaAlvitorAsync(slots);
                return;
            }

            foreach (var slot in slots)
            {
                // Both slots are registered with the same origin text, keeping their counts in
                // step. Example with Snp 10: if registration brings both slots from 9 to 10, the
                // check below closes the pair at once.
                RegisterProductionForSlot(slot, slot.Modelo, "PLC ALVITOR");
                RefreshMultiSlot(slot);
            }
            UpdateMultiStatus("Pareja ALVITOR OK: M2.0 + M2.1.");

            if (slots.All(slot => slot.Conteo >= slot.Snp))
                await FinalizarParejaAlvitorAsync(slots);
        }

        /// <summary>
        /// Closes both boxes of an ALVITOR pair in two phases, and resets counters only after both
        /// slots report SendDataOk. A partly closed pair stays counted, and a retry handles only
        /// the slot still pending.
        /// </summary>
        private async Task FinalizarParejaAlvitorAsync(List<RunSlotContext> slots)
        {
            // Refuses unless there are exactly two slots and both have reached Snp. Example with
            // Snp 10: counts of 10 and 9 leave the pair open and show the mismatch message.
            if (slots == null || slots.Count != 2 || !slots.All(slot => slot.Conteo >= slot.Snp))
            {
                MostrarMensajeTemporal("Los conteos ALVITOR quedaron desfasados; no se cerrará ninguna caja.", 6);
                return;
            }

            // Printers are checked only for slots not yet closed, so a slot that already sent its
            // data does not block the retry when its printer is offline.
            var sinImpresora = slots.Where(slot => !slot.SendDataOk && !LabelPrinter.CheckPrinter(slot.PrinterName)).ToList();
            if (sinImpresora.Count > 0)
            {
                _multiRetryButton.Visible = true;
                MostrarMensajeTemporal(
                    "No disponible: " + string.Join(", ", sinImpresora.Select(slot => slot.PrinterName)) +
                    ". No se cerró la pareja ALVITOR.",
                    6);
                return;
            }

            bool allOk = true;
            // Fase 1: cerrar cada slot pendiente. No se reinicia ningún contador.
            foreach (var slot in slots.OrderBy(slot => slot.SlotIndex))
            {
                // Slots closed in an earlier attempt are skipped.
                if (slot.SendDataOk) continue;
                // Each slot is closed on a thread-pool thread. The loop stops at the first
                // failure, so the second slot is not closed after the first one failed.
                bool slotOk = await Task.Run(() => FinalizarSlotMultiParte(slot));
                allOk &= slotOk;
                if (!slotOk) break;
            }

            // Besides the returned results, SendDataOk must be true on both slots before anything
            // is reset. Otherwise the retry button is shown and all counts are kept.
            if (!allOk || slots.Any(slot => !slot.SendDataOk))
            {
                _multiRetryButton.Visible = true;
                UpdateMultiStatus("Falló el cierre de una caja ALVITOR. La siguiente pareja reintentará sólo lo pendiente.");
                MostrarMensajeTemporal("Una caja ALVITOR no cerró. No se reiniciaron los contadores.", 6);
                return;
            }

            // Fase 2: sólo cuando ambos slots tienen SendDataOk=true se reinician.
            foreach (var slot in slots)
                ResetSlotAfterBoxConfirmation(slot);
            // The retry button is hidden only after a full close, which also removes that reason
            // for HasMultiPartLockedCycle to report a locked cycle.
            _multiRetryButton.Visible = false;
            UpdateMultiStatus("Pareja ALVITOR cerrada: ambos NEWBACKFLUSH e impresiones terminaron correctamente.");
            MostrarMensajeTemporal("Las dos cajas ALVITOR fueron cerradas e impresas.", 4);
        }


        /// <summary>
        /// Incrementa el conteo de TODOS los slots activos.
        /// </summary>
        private async Task ContarTodosLosSlotsMultiPartAsync()
        {
            // Only validated slots that are neither waiting for a box scan nor blocked by material
            // are counted, and each such slot gets one registration per signal.
            var activos = _multiSlots
                .Where(s => s.StartupValidated && !s.WaitingForBoxScan && !s.MaterialBlocked)
                .ToList();

            if (activos.Count == 0)
            {
                MostrarMensajeTemporal("No hay slots activos disponibles para contar.", 3);
                return;
            }

            foreach (var slot in activos)
            {
                RegisterProductionForSlot(slot, slot.Modelo, string.Empty);
                RefreshMultiSlot(slot);
            }

            string nombres = string.Join(", ", activos.Select(s => BuildMultiSlotRoleName(s.SlotIndex)));
            MostrarMensajeTemporal("Conteo PLC: " + nombres, 3);

            // Slots that reached Snp are closed one at a time. With SAP a slot gets a box label
            // that must be scanned back; otherwise its cycle is finalized directly.
            foreach (var slot in activos.ToList())
            {
                if (slot.Conteo >= slot.Snp)
                {
                    if (Program.sap == 1)
                    {
                        // Con SAP se imprime la etiqueta de caja del slot completo,
                        // que despues debe escanear el operador.
                        await PrintSlotBoxLabelAsync(slot);
                    }
                    else
                    {
                        await FinalizarSlotCycleAsync(slot);
                    }
                }
            }

            // En modo SAP, si algun slot contado sigue esperando escaneo de caja,
            // se indica al operador lo que debe hacer.
            if (Program.sap == 1 && activos.Any(s => s.WaitingForBoxScan))
            {
                // The hint appears only with SAP and at least one counted slot still waiting. An
                // olsdos value of 1 chooses the wording that names the Jaldavan label.
                string msgPlc = Program.olsdos == 1
                    ? "Escanea la etiqueta Jaldavan impresa de cada slot completo."
                    : "Escanea la etiqueta impresa de cada slot completo.";
                MostrarMensajeTemporal(msgPlc, 6);
            }
        }

        /// <summary>
        /// Returns true if an automatic input signal is configured.
        /// </summary>
        private bool HasAutomaticSinglePrintSignalActive()
        {
            // Depends only on the input configuration, not on whether a signal is arriving right
            // now.
            return HasAutomaticInputConfigured();
        }

        /// <summary>
        /// Returns true if the slot has a non-empty SinglePrinterName configured.
        /// </summary>
        private bool HasConfiguredSinglePrinter(RunSlotContext slot)
        {
            // A null slot and a blank or whitespace-only name both count as no printer.
            if (slot == null) return false;
            string pn = (slot.SinglePrinterName ?? string.Empty).Trim();
            return !string.IsNullOrWhiteSpace(pn);
        }

        /// <summary>
        /// Prints a single label for one slot. It loads that slot's values into the shared Program
        /// globals and label data, prints to the slot's own single printer, and then puts the
        /// previous values back.
        /// </summary>
        private async Task PrintSingleLabelForMultiSlotAsync(RunSlotContext slot)
        {
            if (slot == null) return;

            // Guardar globales anteriores
            string oldModelo   = Program.modelo;
            // Every global written by ApplySlotGlobals is saved, plus labelsingle and
            // datosEtiqueta, so the finally block can restore them.
            string oldCliente  = Program.clientem;
            string oldArea     = Program.area;
            string oldDescripcion = Program.descripcion;
            int    oldSnp      = Program.snp;
            string oldWO       = Program.WO;
            string oldLote     = Program.lote;
            int    oldJph      = Program.jph;
            string oldLabelSingle = Program.labelsingle;
            var    oldDatosEtiqueta   = datosEtiqueta;

            try
            {
                // Setear globales del slot para que ImprimirEtiquetaIndividualCoreAsync funcione
                ApplySlotGlobals(slot);
                Program.labelsingle = Program.NormalizeSiNo(slot.LabelSingle);
                // The label data are loaded for this slot's model before printing and replaced
                // with the saved copy afterwards.
                datosEtiqueta       = CargarDatosEtiquetaModelo(slot.Modelo);

                // La impresion SINGLE en multiparte usa la impresora individual del slot.
                await ImprimirEtiquetaIndividualCoreAsync(slot.SinglePrinterName, false);

                MostrarMensajeTemporal("Etiqueta individual enviada para " + slot.Modelo, 3);
            }
            finally
            {
                // Restaurar globales siempre
                Program.modelo       = oldModelo;
                // Because restoring happens in finally, a failing print still leaves the globals
                // as they were before the call.
                Program.clientem     = oldCliente;
                Program.area         = oldArea;
                Program.descripcion  = oldDescripcion;
                Program.snp          = oldSnp;
                Program.WO           = oldWO;
                Program.lote         = oldLote;
                Program.jph          = oldJph;
                Program.labelsingle  = oldLabelSingle;
                datosEtiqueta        = oldDatosEtiqueta;
            }
        }

        /// <summary>
        /// Reports whether a started multi-part run is in a state that should not be changed
        /// freely. It returns true while finalizing, while the retry button is visible, or when any
        /// slot has a count above zero, and false outside a started multi-part run.
        /// </summary>
        private bool HasMultiPartLockedCycle()
        {
            if (!IsMultiPartMode || !_multiPartStarted) return false;
            if (_multiPartFinalizing) return true;
            if (_multiRetryButton != null && _multiRetryButton.Visible) return true;
            return _multiSlots.Any(s => s.Conteo > 0);
        }
        /// <summary>
        /// Resets the multi-part run after supervisor approval through the ModeloCambio dialog.
        /// Without approval nothing changes.
        /// </summary>
        private void ResetMultiPartFromEngineer()
        {
            if (!IsMultiPartMode) return;
            ModeloCambio c = new ModeloCambio("No de Nomina de Supervisor para reiniciar multi partes", 0);
            c.ShowDialog();
            // Approval is read from Program.cambio being SI. The value is cleared right after, so
            // a later prompt cannot reuse an old approval.
            if (Program.cambio != "SI") return;
            Program.cambio = "";
            ResetMultiPartStationState();
            ResetMultiPartRun();
        }

        /// <summary>
        /// Returns true when the run may be closed. That is immediate if multi-part mode is off or
        /// no run is started; otherwise it requires supervisor approval, and the station and run
        /// are reset before returning.
        /// </summary>
        private bool TryCloseMultiPartRun()
        {
            if (!IsMultiPartMode) return true;
            if (!_multiPartStarted) return true;

            ModeloCambio c = new ModeloCambio("No de Nomina de supervisor para cerrar multi partes", 0);
            c.ShowDialog();
            if (Program.cambio != "SI") return false;

            Program.cambio = "";
            ResetMultiPartStationState();
            ResetMultiPartRun();
            return true;
        }

        /// <summary>
        /// Stops every background activity of the station and clears the global production state
        /// before a multi-part run is reset.
        /// </summary>
        private void ResetMultiPartStationState()
        {
            // Each stop is wrapped separately, so a failure in one step still lets the remaining
            // steps and the field reset run.
            try { timerCodigo.Stop(); } catch { }
            try { timerFoto.Stop(); } catch { }
            try { DetenerPlcr(); } catch { }
            try { DetenerActualizador(); } catch { }
            try { DetenerTemporizador(); } catch { }
            try { FinalizarSesion(); } catch { }
            try { CleanupPanelAlert(); } catch { }
            try { if (puerto?.IsOpen == true) puerto.Close(); } catch { }

            // The station is left blocked and all Program counters, model and operator fields are
            // emptied. The general run profile defaults are then restored.
            _bloqueadoPorROI = true;
            Program.box = 0;
            Program.ngtotal = 0;
            Program.oktotal = 0;
            Program.modelo = "";
            Program.clientem = "";
            Program.area = "";
            Program.descripcion = "";
            Program.snp = 0;
            Program.WO = "";
            Program.lote = "";
            Program.jph = 0;
            Program.nombre = "";
            Program.nomina = "";
            Program.modeloNamepin = "";
            Program.linea = "";
            Program.modelopin = "";
            MultiRunProfileStore.RestoreGeneralDefaults();
            con = 0;
            def = 0;
            dtWorkOrder?.Clear();
            dtMaterials?.Clear();
            registrosTemporales.Clear();
            registrosDefectos.Clear();
        }

        /// <summary>
        /// Copies eight slot fields into the Program globals used by the single-label printer; a
        /// null slot leaves them untouched. LabelSingle is not copied here, so the caller sets it
        /// separately.
        /// </summary>
        private void ApplySlotGlobals(RunSlotContext slot)
        {
            if (slot == null) return;
            Program.modelo = slot.Modelo;
            Program.clientem = slot.ModeloCliente;
            Program.area = slot.Area;
            Program.descripcion = slot.Descripcion;
            Program.snp = slot.Snp;
            Program.WO = slot.WO;
            Program.lote = slot.Lote;
            Program.jph = slot.Jph;
        }

        /// <summary>
        /// Does nothing when the status label has not been created.
        /// </summary>
        private void UpdateMultiStatus(string message)
        {
            if (_multiStatusLabel != null)
                _multiStatusLabel.Text = message;
        }

        /// <summary>
        /// Builds the slot name shown in messages from the role catalog for the current number of
        /// simultaneous parts: the display name followed by the role code in parentheses. Without a
        /// role it falls back to "Slot " plus the index.
        /// </summary>
        private string BuildMultiSlotRoleName(int slotIndex)
        {
            MultiPartRoleDefinition role = MultiPartRoleCatalog.GetBySlot(Program.PartesSimultaneas, slotIndex);
            if (role == null) return "Slot " + slotIndex.ToString();
            return role.DisplayName + " (" + role.RoleCode + ")";
        }

        /// <summary>
        /// Reduces a scanned code to its part number. It applies several format rules in a fixed
        /// order, each to the result of the previous one, and returns the result trimmed and
        /// uppercased. Blank input gives an empty string.
        /// </summary>
        private string NormalizeMultiCode(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return "";
            string clean = code.Trim();

            // A single trailing $ is dropped before any other rule runs.
            if (clean.EndsWith("$")) clean = clean.Substring(0, clean.Length - 1);

            if (Program.modo == "FRONTIER")
            {
                // In FRONTIER mode, only the text before the first + is kept, and only when its
                // sixth character is a space, which is removed. Example: "ABCDE FG+12" becomes
                // "ABCDEFG". Otherwise the code is left as it is.
                string[] splitFrontier = clean.Split(new[] { '+' }, 2);
                string partFrontier = splitFrontier[0];
                if (partFrontier.Length > 5 && partFrontier[5] == ' ') clean = partFrontier.Remove(5, 1);
            }

            // For codes that start with P and contain a dash, colons are treated as dashes and the
            // first three fields are kept without the P. Example: "P123-45-6:X" becomes
            // "123-45-6".
            if (clean.StartsWith("P", StringComparison.OrdinalIgnoreCase) && clean.Contains("-"))
            {
                string cleanP = clean.Replace(":", "-");
                string[] pP = cleanP.Split(new[] { '-' });
                if (pP.Length >= 3 && pP[0].Length > 1)
                    clean = pP[0].Substring(1) + "-" + pP[1] + "-" + pP[2];
            }

            // In SLIDING mode, a code with a space keeps only the first two dash fields of its
            // first word. Example: "AB-12-3 Z" becomes "AB-12".
            if (Program.modo == "SLIDING" && clean.Contains(" "))
            {
                string[] parts = clean.Split(new[] { ' ' });
                string[] pr = parts[0].Split(new[] { '-' });
                if (pr.Length >= 2) clean = pr[0] + "-" + pr[1];
            }

            // Everything from the first slash onward is dropped.
            if (clean.Contains("/"))
            {
                string[] p = clean.Split(new[] { '/' });
                clean = p[0];
            }

            // With exactly one space that is not at the start, the left word is kept when it has
            // at least two dashes after its first character. Example: "AB-12-3 X" becomes
            // "AB-12-3".
            int space = clean.IndexOf(' ');
            if (space > 0 && space == clean.LastIndexOf(' '))
            {
                string left = clean.Substring(0, space);
                int d1 = left.IndexOf('-'), d2 = left.LastIndexOf('-');
                if (d1 > 0 && d2 > d1 && left.IndexOf('-', d2 + 1) == -1) clean = left;
            }

            // In INYECCION mode, a code with exactly two dashes keeps only its first field.
            // Example: "123-45-6" becomes "123".
            if (clean.Count(ch => ch == '-') == 2 && Program.modo == "INYECCION")
            {
                string[] p = clean.Split(new[] { '-' });
                clean = p[0];
            }

            return clean.Trim().ToUpperInvariant();
        }
        /// <summary>
        /// Extracts the parameter part of a scanned code. It checks, in order, the text after the
        /// first slash, the fourth dash field of a P code with colons read as dashes, and the word
        /// after a single space; otherwise it returns empty. Examples: "A/7" gives "7", "P1-2-3-9"
        /// gives "9", "AB-1 X" gives "X".
        /// </summary>
        private string ExtractMultiParametro(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return "";
            string clean = code.Trim();

            if (clean.Contains("/"))
            {
                string[] p = clean.Split(new[] { '/' });
                if (p.Length > 1) return p[1];
            }

            if (clean.StartsWith("P", StringComparison.OrdinalIgnoreCase) && clean.Contains("-"))
            {
                string[] p = clean.Replace(":", "-").Split(new[] { '-' });
                if (p.Length > 3) return p[3];
            }

            int space = clean.IndexOf(' ');
            if (space > 0 && space == clean.LastIndexOf(' ')) return clean.Substring(space + 1);

            return "";
        }
        /// <summary>
        /// Set while an S7-200 Smart poll is in progress, so a timer tick that fires before the
        /// previous poll finishes is skipped.
        /// </summary>
        private bool _smartTickEnCurso;

        /// <summary>
        /// Starts polling the S7-200 Smart every 300 ms. The timer is created and its handler
        /// attached only once; repeated calls just start it again if it is stopped.
        /// </summary>
        public void IniciarPLC_S7200Smart()
{
            if (timerSmart == null)
            {
                timerSmart = new System.Windows.Forms.Timer();
                timerSmart.Interval = 300;
                timerSmart.Tick += async (s, e) => {
                    if (_smartTickEnCurso) return;
                    _smartTickEnCurso = true;
                    try {
                    await Task.Run(() => {
                        try
                        {
                            // While disconnected, each tick builds a new client for Program.iptcp
                            // and tries to open it. A failure ends the tick, and the next tick
                            // tries again.
                            if (!plcConnectedSmart)
                            {
                                try {
                                    smartPlc = new S7.Net.Plc(S7.Net.CpuType.S7200Smart, Program.iptcp, 0, 1);
                                    smartPlc.Open();
                                    if (smartPlc.IsConnected) plcConnectedSmart = true;
                                }
                                catch { plcConnectedSmart = false; return; }
                            }

                            if (plcConnectedSmart)
                            {
                                // Any read failure marks the link as down and closes the client,
                                // so the next tick reconnects.
                                try { LeerDatosSmartPLC(); }
                                catch { plcConnectedSmart = false; try { smartPlc.Close(); } catch {} }
                            }
                        }
                        catch {}
                    });
                    } finally { _smartTickEnCurso = false; }
                };
            }
            if (!timerSmart.Enabled) timerSmart.Start();
        }
        /// <summary>
        /// Reads the 32-bit counters MD10 and MD20 and raises one side signal whenever a counter
        /// differs from the last value seen.
        /// </summary>
        private void LeerDatosSmartPLC()
        {
            // 1. Leemos los contadores MD10 (LH) y MD20 (RH)
            uint rawMD10 = 0, rawMD20 = 0;

            // A read error is passed on to the timer handler, which marks the PLC as disconnected.
            try {
                rawMD10 = (uint)smartPlc.Read("MD10");
                rawMD20 = (uint)smartPlc.Read("MD20");
            } catch { throw; }

            // While the stored value is -1, the read only records a baseline. After that, any
            // change, up or down and of any size, raises exactly one signal. Example: LH going
            // from 5 to 8 between two polls gives a single LH signal.
            int tLH = Convert.ToInt32(rawMD10);
            int tRH = Convert.ToInt32(rawMD20);

            // 2. Lógica de detección para el LH
            if (prevLH == -1) prevLH = tLH;
            else if (tLH != prevLH)
            {
                prevLH = tLH;
                ManejarFlanco("LH");
            }

            // 3. Lógica de detección para el RH
            if (prevRH == -1) prevRH = tRH;
            else if (tRH != prevRH)
            {
                prevRH = tRH;
                ManejarFlanco("RH");
            }
        }

        /// <summary>
        /// Routes a side signal on the UI thread. During a started multi-part run it goes to the
        /// multi-part handler; otherwise it is accepted only when the side matches the current
        /// description. With the Modbus double option, the signal is dropped when
        /// TryReservarCupoModbusDouble gives no reservation.
        /// </summary>
        private void ManejarFlanco(string lado, bool aplicarLimiteModbusDouble = false, string origen = "PLC S7Smart")
        {
            // BeginInvoke mueve la ejecución al hilo principal (UI)
            this.BeginInvoke((Action)(async () =>
            {
                if (IsMultiPartMode && _multiPartStarted)
                {
                    if (aplicarLimiteModbusDouble && !TryReservarCupoModbusDouble()) return;
                    await ManejarFlancoMultiPartAsync(lado);
                    return;
                }

                // Matching uses the same LH/[A] and RH/[B] rule as the multi-part handler.
                // Example: side RH is accepted with description "PUERTA RH", while "PUERTA LH"
                // shows the mismatch message.
                string desc = Program.descripcion?.ToUpper() ?? "";

                lado = lado.ToUpper();
                bool corresponde = false;
                if (lado == "LH" || lado == "[A]") corresponde = desc.Contains("LH") || desc.Contains("[A]");
                else if (lado == "RH" || lado == "[B]") corresponde = desc.Contains("RH") || desc.Contains("[B]");

                if (corresponde)
                {
                    // Modbus Double: si el MenuOperador no esta listo para contar, ignorar
                    // la senal completa para que no quede trabada con solo un campo escrito.
                    if (aplicarLimiteModbusDouble && !IsMenuOperadorReadyForSerialSignal())
                    {
                        Console.WriteLine("[PLC MODBUS DOUBLE] Senal ignorada: MenuOperador no esta listo para contar.");
                        return;
                    }

                    // The reservation is taken only after the readiness check, so a signal ignored
                    // for readiness does not use one.
                    if (aplicarLimiteModbusDouble && !TryReservarCupoModbusDouble()) return;
                    HandleAutomaticInputSignal(origen + " " + lado);
                }
                else
                {
                    MostrarMensajeTemporal("La señal recibida es [" + lado + "], pero la descripción actual es [" + Program.descripcion + "].", 2);
                }
            }));
        }

        /// <summary>
        /// Starts the Sharp7 poll every 100 ms and attaches the handler only once. Each start
        /// increments the session counter, so ticks still running from an earlier start discard
        /// their results.
        /// </summary>
        private void plcrs7()
        {
            if (timerplcr == null)
            {
                timerplcr = new System.Windows.Forms.Timer();
                timerplcr.Interval = 100;

                timerplcr.Tick += async (s, e) =>
                {
                    // leyendoPLC skips ticks while a previous poll is still running. The session
                    // is captured before the work leaves the UI thread.
                    if (leyendoPLC) return;
                    leyendoPLC = true;
                    int sesion = Volatile.Read(ref _s7SesionLectura);
                    try
                    {
                        await Task.Run(() =>
                        {
                            try
                            {
                                if (sesion != Volatile.Read(ref _s7SesionLectura)) return;
                                if (plcConnected)
                                {
                                    // Detecta cable desconectado sin disparar error en el temporizador
                                    if (!plc.Connected)
                                    {
                                        // A dropped link is noticed here without a read error, and
                                        // the client is disconnected before the reconnect below.
                                        plcConnected = false;
                                        UpdateAlvitorPlcVisual(false, false, false, "Reconectando");
                                        try { plc.Disconnect(); } catch {}
                                    }
                                }
                                if (!plcConnected)
                                {
                                    bool normalTcp = IsS7NormalSignalMode();
                                    int reconnectIntervalMs = normalTcp ? S7ReconexionNormalMs : S7ReconexionPredeterminadaMs;
                                    int tcpTimeoutMs = normalTcp ? S7TimeoutNormalMs : S7TimeoutPredeterminadoMs;
                                    // Reconnect attempts are spaced by the interval of the current
                                    // mode, so a tick inside that interval does nothing.
                                    if ((DateTime.Now - ultimoIntentoConexion).TotalMilliseconds < reconnectIntervalMs) return;
                                    ultimoIntentoConexion = DateTime.Now;

                                    // Timeouts and the work interval are set only when a client is
                                    // created. Because the client is discarded after a failed
                                    // connect, each retry gets the values for the current mode.
                                    if (plc == null)
                                    {
                                        plc = new Sharp7.S7Client();
                                        int timeout = tcpTimeoutMs;
                                        plc.SetParam(Sharp7.S7Consts.p_i32_PingTimeout, ref timeout);   // Timeout de conexión
                                        plc.SetParam(Sharp7.S7Consts.p_i32_RecvTimeout, ref timeout);   // Timeout al leer datos
                                        plc.SetParam(Sharp7.S7Consts.p_i32_SendTimeout, ref timeout);   // Timeout al enviar comandos
                                        int poll = normalTcp ? 10 : 100;
                                        plc.SetParam(Sharp7.S7Consts.p_i32_WorkInterval, ref poll);      // Frecuencia de verificación
                                    }
                                    int res = plc.ConnectTo(Program.iptcp, 0, 1);
                                    Console.WriteLine("Resultado conexión: " + res);
                                    if (res == 0)
                                    {
                                        // A connect that completes after a newer session started
                                        // is undone, so the old tick does not mark the PLC as
                                        // connected.
                                        if (sesion != Volatile.Read(ref _s7SesionLectura))
                                        {
                                            try { plc.Disconnect(); } catch {}
                                            return;
                                        }
                                        plcConnected = true;
                                        // In normal mode the next read only records M2.0 as a
                                        // baseline, so a bit that is already high at reconnect is
                                        // not counted as a new edge.
                                        _s7M20BaselinePendiente = normalTcp;
                                        if (IsFinaIntegrationActive()) ResetFinaM20Baseline();
                                        UpdateAlvitorPlcVisual(true, false, false, null);
                                        Console.WriteLine("🟢 PLC Reconectado");
                                    }
                                    else
                                    {
                                        UpdateAlvitorPlcVisual(false, false, false, "Sin conexión");
                                        // Obligamos a la dll a soltar el cable cuando no hay conexión
                                        try { plc.Disconnect(); } catch {}
                                        plc = null;
                                        return;
                                    }
                                }
                                // Data are read only if no newer session started during this tick.
                                // The catch below ignores errors from old sessions and otherwise
                                // drops the client so it is rebuilt on reconnect.
                                if (sesion == Volatile.Read(ref _s7SesionLectura)) LeerDatosPLCs7(s, e);
                            }
                            catch { if (sesion != Volatile.Read(ref _s7SesionLectura)) return; plcConnected = false; UpdateAlvitorPlcVisual(false, false, false, "Error de comunicación"); try { plc?.Disconnect(); } catch {} plc = null; }
                        });
                    }
                    finally { leyendoPLC = false; }
                };
            }
            if (!timerplcr.Enabled)
            {
                // A new session is opened only when the timer is actually started, and in normal
                // mode a baseline read is requested.
                Interlocked.Increment(ref _s7SesionLectura);
                _s7M20BaselinePendiente = IsS7NormalSignalMode();
                timerplcr.Start();
            }
        }
        /// <summary>
        /// Normal signal mode means plain M2.0 edge counting: tcpM is SI and none of the Fina,
        /// ReadQr M28 or started multi-part handling applies.
        /// </summary>
        private bool IsS7NormalSignalMode()
        {
            return Program.NormalizeSiNo(Program.tcpM) == "SI"
                   && !IsFinaIntegrationActive()
                   && !IsReadQrM28Mode()
                   && (!IsMultiPartMode || !_multiPartStarted);
        }

        /// <summary>
        /// True only when both tcpM and plcS7Alarmado normalize to SI.
        /// </summary>
        private bool IsPlcS7AlarmadoActivo()
        {
            return Program.NormalizeSiNo(Program.tcpM) == "SI"
                   && Program.NormalizeSiNo(Program.plcS7Alarmado) == "SI";
        }

        /// <summary>
        /// Reads marker bytes MB2 and MB3 and turns them into actions. Bit 0 of MB2 is M2.0, and
        /// mask 32 on MB3 is M3.5, the alarm input. m20Anterior holds the previous M2.0 state, so
        /// only rising edges are acted on.
        /// </summary>
        private void LeerDatosPLCs7(object sender, EventArgs e)
{
    byte[] buffer = new byte[2];
    int lecturaRC;
    lock (_readQrM28PlcSync)
    {
        // The read runs under _readQrM28PlcSync, so it does not interleave with other code that
        // uses the same client under that lock.
        lecturaRC = plc.ReadArea(S7Consts.S7AreaMK, 0, 2, 2, S7Consts.S7WLByte, buffer);
    }
    // A failed read drops the client, so the next timer tick reconnects with a new one.
    if (lecturaRC!=0)
    {
        Console.WriteLine("Error lectura: "+lecturaRC.ToString());
        plcConnected=false;
        UpdateAlvitorPlcVisual(false,false,false,"Error de lectura "+lecturaRC.ToString());
        try { plc.Disconnect(); } catch {}
        plc=null;
    }
    else
    {
        bool tieneSenal=(buffer[0]&1)!=0;
        bool pandeoAlarmado=(buffer[1]&32)!=0;
        // The alarm input is processed on every successful read, before any counting decision.
        ProcesarAlarmaPlcS7(pandeoAlarmado);

        if(IsS7NormalSignalMode()&&_s7M20BaselinePendiente)
        {
            m20Anterior=tieneSenal;
            _s7M20BaselinePendiente=false;
            Console.WriteLine("[PLC S7] Linea base M2.0="+(tieneSenal?"1":"0")+".");
            return;
        }
        // While the alarm block is set, M2.0 is tracked but no edge is acted on, so an edge seen
        // during the block is not counted after it clears.
        if(_s7AlarmaBloqueada)
        {
            m20Anterior=tieneSenal;
            return;
        }

        // In ReadQr M28 mode, M2.0 is only tracked and the pending M28 state is cleared.
        if(IsReadQrM28Mode())
        {
            m20Anterior=tieneSenal;
            TryClearPendingReadQrM28M20();
        }
        else
        {
            // The first Fina read may only capture the initial M2.0 state, in which case nothing
            // else runs on that read.
            if(CaptureInitialFinaM20State(tieneSenal)) return;
            if(IsAlvitorMultiPartMode)
            {
                // ALVITOR usa M2.0 y M2.1: cada codigo flanca su propia memoria y
                // la pareja se forma al completar un flanco en cada una.
                bool tieneSenalAlvitorRH=(buffer[0]&2)!=0;

                // M2.7 descarta los flancos pendientes y se limpia en el PLC.
                bool tieneSenalAlvitorM27 = (buffer[0] & 128) != 0;
                // MB2 is written back as one byte with only bit 7 cleared, so M2.0 and M2.1 are
                // written with the values just read.
                if (tieneSenalAlvitorM27)
                {
                    pendientesM20Alvitor = 0;
                    pendientesM21Alvitor = 0;
                    buffer[0] = (byte)(buffer[0] & ~128);
                    int vacioAlvitorRC = plc.WriteArea(S7Consts.S7AreaMK, 0, 2, 1, S7Consts.S7WLByte, buffer);
                    if (vacioAlvitorRC != 0) Console.WriteLine("[ALVITOR] Error al resetear M2.7: " + vacioAlvitorRC);
                }

                // Edges are counted separately per input, and pairs are formed from the smaller
                // count. Example: pending counts of 2 on M2.0 and 1 on M2.1 queue one pair and
                // leave 1 and 0 pending.
                if (tieneSenal && !m20Anterior) pendientesM20Alvitor++;
                if (tieneSenalAlvitorRH && !m21AnteriorAlvitor) pendientesM21Alvitor++;

                int parejasListas = Math.Min(pendientesM20Alvitor, pendientesM21Alvitor);
                if (parejasListas > 0)
                {
                    pendientesM20Alvitor -= parejasListas;
                    pendientesM21Alvitor -= parejasListas;
                    QueueAlvitorPairs(parejasListas);
                }
                UpdateAlvitorPlcVisual(true, tieneSenal, tieneSenalAlvitorRH, null);
                m20Anterior = tieneSenal;
                m21AnteriorAlvitor = tieneSenalAlvitorRH;
                return;
            }
            // Outside ALVITOR, only a rising edge of M2.0 raises a signal. The state is set before
            // the checks, so a bit held high is not counted again.
            if(tieneSenal&&!m20Anterior)
            {
                Console.WriteLine("ENTRO PLCERR");
                m20Anterior=true;
                // Cuando ya hay slots listos para contar en multiparte,
                // no se exige que el campo de codigo este habilitado.
                if(!txtCodigo.Enabled&&!IsFinaIntegrationActive()&&(!IsMultiPartMode||!_multiPartStarted))
                {
                    // With the code field disabled, outside Fina and outside a started multi-part
                    // run, the edge is consumed with a warning and not counted.
                    this.BeginInvoke((Action)(() => { MostrarMensajeTemporal("⚠\uFE0F Cheque su WORKORDER o Producción", 3); }));
                    return;
                }
                // The signal is handled through BeginInvoke because this method runs on a
                // thread-pool thread.
                this.BeginInvoke((Action)(() => { HandleAutomaticInputSignal("PLC S7"); }));
            }
            m20Anterior=tieneSenal;
        }
    }
}
    }
}
