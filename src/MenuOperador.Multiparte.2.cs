/*
 * Runs the multi-part mode of the operator menu. Each RunSlotContext carries one part's work
 * order, counters, box state and defect records, and the methods here count parts, record them and
 * record defects per slot. When a slot's box is full it is closed either through the SAP send or a
 * printed label, and the slot then waits until a box-label QR matching its part number, work order
 * and box number is scanned. Many helpers work through static Program fields, so a slot's values
 * are copied into those globals before printing or sending. Reset and close actions need
 * supervisor approval, which the ModeloCambio dialog reports through Program.cambio.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Management;
using System.Threading.Tasks;
using BelreVex.Classes_Modelo.control_cambios;
using System.Data.SQLite;
using BelreVex.Classes_Modelo;
using BelreVex.Classes_Modelo.User_Nomina;
using BelreVex.Classes_Modelo_labels;
using BelreVex.Classes_Modelo.login;
using BelreVex.Classes_Modelo.login.configuracion.ModeloCambio;
using BelreVex.Classes_Modelo.labels;
using BelreVex.Credentials;
using System.Net.NetworkInformation;
using static System.Net.Mime.MediaTypeNames;
using static QRCoder.PayloadGenerator;
using MySql.Data.MySqlClient;
using BelreVex.Classes_Modelo.login.Impresion.Extraslabels;
using ZXing;
using ZXing.Common;
using System.Security.Policy;
using BelreVex.Classes_Modelo.login.Impresion.Impresion_ASOCIACION;
using TrazabilidadEnsamblado.Classes_Modelo;
using TrazabilidadEnsamblado.Classes_Modelo.User_Nomina;
using TrazabilidadEnsamblado.Classes_Modelo.Ensamblado;
using System.Security.Cryptography;
using Image = System.Drawing.Image;
using BelreVex.Security;
using BelreVex.consultas;
using BelreVex.Consulta_reportes.ConsultaWorkOrder;
using Newtonsoft.Json;
using System.Runtime.CompilerServices;
using BelreVex.Data;
using BelreVex.Consulta_Altas.SAP.WorkSDiasJornadSemanal;

namespace BelreVex
{
    public partial class MenuOperador : BaseScaledForm
    {
        /// <summary>
        /// Closes a slot's full box at most once: after one successful send or print, SendDataOk
        /// short-circuits later calls. Returns false only when the SAP send fails, so the caller
        /// can retry.
        /// </summary>
        private bool FinalizarSlotMultiParte(RunSlotContext slot)
        {
            if (slot.SendDataOk)
                return true;

            // Slot values go into the Program globals before either branch, because the same
            // globals serve every slot.
            ApplySlotGlobals(slot);
            bool ok;

            // The SAP path runs only when both switches are on. Otherwise a local label is printed
            // and treated as a success with no printer check.
            if (Program.workOrderSiNo == "SI" && Program.sap == 1)
            {
                int boxNumero;
                ok = BelreVex.Consulta_Altas.SAP.WorkS.SendData(
                    slot.DtWorkOrder, slot.RegistrosTemporales, 0, slot.Snp, slot.PrinterName, out boxNumero);

                // A positive box number from SAP becomes both the expected scan number and the
                // current box, so the later box-label scan is checked against it. A zero or failed
                // result leaves the slot's box numbers as they were.
                if (ok && boxNumero > 0)
                {
                    slot.ExpectedBoxScanNumber = boxNumero;
                    slot.CurrentBox = boxNumero;
                }
            }
            else
            {
                // A blank work order prints as "0", and the standard pack count fills both
                // quantity fields. The last argument builds a payload such as "PN:ABC|SNP:24" for
                // a model ABC packing 24.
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
                    $"PN:{slot.Modelo}|SNP:{slot.Snp}");
                ok = true;
            }

            // The result is stored before returning, so a later call after success returns early.
            slot.SendDataOk = ok;
            return ok;
        }
        /// <summary>
        /// Does nothing when no control is registered for the slot's index, for example after
        /// ResetMultiPartRun has cleared the control map.
        /// </summary>
        private void RefreshMultiSlot(RunSlotContext slot)
        {
            if (_multiSlotControls.TryGetValue(slot.SlotIndex, out var control))
                control.RefreshSlot();
        }
        /// <summary>
        /// Saves one counted part to the report table and, for paint-inspection slots, adds a paint
        /// detail row with result "OK". The paint row is written only after the main insert
        /// succeeds; -1 from AltaAsync marks a failed insert.
        /// </summary>
        private async Task GuardarRegistroMultiAsync(RunSlotContext slot, Registro registro)
        {
            try
            {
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
                    MostrarMensajeTemporal("No se pudo guardar el registro de " + slot.Modelo + ".", duration: 4);

                if (idInsertado != -1 && slot.UsesPaintInspection)
                {
                    var ahora = DateTime.Now;
                    // Uses the paint part number when one was loaded by PrepareMultiSlotDefects,
                    // otherwise the slot's model. The serial comes from the last temporary record
                    // that carries a parameter.
                    ConsultaReportePintura.AltaTR_Detalle(
                        string.IsNullOrWhiteSpace(slot.ModeloPintura) ? slot.Modelo : slot.ModeloPintura,
                        slot.Descripcion,
                        ahora.Date,
                        ahora.TimeOfDay,
                        "OK",
                        slot.LineaPintura,
                        Program.nomina,
                        ahora.Date,
                        "",
                        Program.nomina,
                        Program.nominaCalidad,
                        ObtenerSerialEtiquetaParaPintura(slot));
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and shown to the operator; the part has already been counted
                // in memory either way.
                Console.WriteLine("Error guardando registro multi: " + ex.Message);
                MostrarMensajeTemporal("No se pudo guardar el registro de " + slot.Modelo + ".", duration: 4);
            }
        }

        /// <summary>
        /// Event handler that forwards a defect picked on a slot control to the awaitable
        /// registration path.
        /// </summary>
        private async void HandleMultiSlotDefectoSeleccionado(RunSlotContext slot, string defectoNombre)
        {
            await RegistrarDefectoMultiSlotAsync(slot, defectoNombre);
        }

        /// <summary>
        /// Resets one slot after a supervisor approves in the ModeloCambio dialog, which signals
        /// approval by setting Program.cambio to "SI".
        /// </summary>
        private void HandleReiniciarSlotSolicitado(RunSlotContext slot)
        {
            if (slot == null)
                return;

            var aut = new ModeloCambio("No de Nomina de Supervisor para reiniciar " + BuildMultiSlotRoleName(slot.SlotIndex), 0);
            aut.ShowDialog();

            if (Program.cambio != "SI")
                return;

            // The approval flag is cleared before acting, so one approval cannot authorize a later
            // reset or close.
            Program.cambio = "";
            ResetSingleMultiSlot(slot);
            MostrarMensajeTemporal(BuildMultiSlotRoleName(slot.SlotIndex) + " reiniciado.", duration: 3);
        }

        /// <summary>
        /// Returns one slot to a fresh box while keeping its work order. It marks the slot
        /// validated and clears any material block, so it can count again immediately.
        /// </summary>
        private void ResetSingleMultiSlot(RunSlotContext slot)
        {
            if (slot == null)
                return;

            slot.ResetBox();
            slot.StartupValidated = true;
            slot.MaterialBlocked = false;
            slot.MaterialStatusMessage = string.Empty;

            // Plan and box counters are recomputed from the slot's work-order table rather than
            // zeroed, so totals from earlier boxes remain.
            RefreshSlotPlanCounters(slot, slot.DtWorkOrder);
            RefreshSlotBoxCounters(slot);

            if (_multiSlotControls.TryGetValue(slot.SlotIndex, out var control))
                control.ManualQrVisible = false;

            RefreshMultiSlot(slot);
            // The retry button depends on all slots, not only this one. With Snp 24, Conteo 24 and
            // SendDataOk false on any slot, it stays visible.
            _multiRetryButton.Visible = _multiSlots.Any(x => x.Conteo >= x.Snp && !x.SendDataOk);
            txtCodigo.Enabled = true;
            txtCodigo.Focus();
        }
        /// <summary>
        /// Decides per slot whether defects are captured and which catalog and save path they use.
        /// Missing Program flags count as "NO".
        /// </summary>
        private void PrepareMultiSlotDefects(RunSlotContext ctx)
        {
            if (ctx == null)
                return;

            bool inspeccionSi = string.Equals(Program.inspeccion ?? "NO", "SI", StringComparison.OrdinalIgnoreCase);
            bool usaPintura = string.Equals(Program.ensam_inspeccion ?? "NO", "SI", StringComparison.OrdinalIgnoreCase);

            // Truth table: inspeccion SI and ensam_inspeccion NO gives the inspection flow with
            // paint; both SI gives the inspection flow without paint. Only ensam_inspeccion SI
            // also gives the flow without paint, and both NO skips defects entirely.
            ctx.UsesInspectionFlow = inspeccionSi || usaPintura;
            ctx.UsesPaintInspection = inspeccionSi && !usaPintura;

            if (!ctx.UsesInspectionFlow)
                return;

            // Paint slots use the general defect catalog, and the rest use the assembly catalog
            // queried with an empty filter.
            ctx.DefectosDisponibles = ctx.UsesPaintInspection
                ? ConsultaModelo.GetDefectos()
                : ConsultaModelo.GetDefectosensa("");

            if (ctx.UsesPaintInspection)
            {
                // A paint model found by the part and customer model supplies the line and paint
                // part number. The description is replaced only when the found name is non-blank.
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
        /// Records a defect in memory first and then persists it. The in-memory list keeps the
        /// entry even when the save fails, and the operator is told about the failure.
        /// </summary>
        private async Task RegistrarDefectoMultiSlotAsync(RunSlotContext slot, string defectoNombre)
        {
            if (slot == null || string.IsNullOrWhiteSpace(defectoNombre))
                return;

            string fecha = DateTime.Now.ToString("yyyy-MM-dd");
            string hora = DateTime.Now.ToString("HH:mm:ss");

            // Ids are 1-based positions in the slot's list: the first defect gets 1 and the third
            // gets 3. The slot description is stored as the serial.
            slot.RegistrosDefectos.Add(new RegistroDefecto
            {
                Id = slot.RegistrosDefectos.Count + 1,
                NumSerie = slot.Descripcion,
                Fecha = fecha,
                Hora = hora,
                Defecto = defectoNombre,
                LineaPintura = slot.LineaPintura
            });

            bool guardo = await GuardarDefectoMultiSlotAsync(slot, defectoNombre);
            RefreshMultiSlot(slot);

            if (!guardo)
                MostrarMensajeTemporal("No se pudo guardar el defecto de " + slot.Modelo + ".", duration: 4);

            // Focus returns to the scan box so the next barcode lands there.
            txtCodigo.Focus();
        }

        /// <summary>
        /// Saves a defect on a thread-pool thread so the form stays responsive. Paint slots return
        /// the paint insert's own result, and other slots report true once the defect insert
        /// completes. Any exception becomes false.
        /// </summary>
        private Task<bool> GuardarDefectoMultiSlotAsync(RunSlotContext slot, string defectoNombre)
        {
            return Task.Run(() =>
            {
                try
                {
                    if (slot.UsesPaintInspection)
                    {
                        var ahora = DateTime.Now;
                        return ConsultaReportePintura.AltaTR_Detalle(
                            string.IsNullOrWhiteSpace(slot.ModeloPintura) ? slot.Modelo : slot.ModeloPintura,
                            slot.Descripcion,
                            ahora.Date,
                            ahora.TimeOfDay,
                            defectoNombre,
                            slot.LineaPintura,
                            Program.nomina,
                            ahora.Date,
                            "",
                            Program.nomina,
                            Program.nominaCalidad,
                            ObtenerSerialEtiquetaParaPintura(slot));
                    }

                    // The async insert is waited on synchronously, which is acceptable here
                    // because this code already runs off the UI thread.
                    ConsultaReporte.InsertarProcesadaDefectosAsync(slot.Descripcion, DateTime.Now.ToString("yyyy-MM-dd"), DateTime.Now.ToString("HH:mm:ss"), defectoNombre).GetAwaiter().GetResult();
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
        /// Takes the parameter of the most recent temporary record that has one, trimmed. Returns
        /// null when there is no list or no such record.
        /// </summary>
        private string ObtenerSerialEtiquetaParaPintura(RunSlotContext slot)
        {
            if (slot == null || slot.RegistrosTemporales == null)
                return null;

            var registroEtiqueta = slot.RegistrosTemporales.LastOrDefault(r => !string.IsNullOrWhiteSpace(r.Parametro));
            return registroEtiqueta == null ? null : registroEtiqueta.Parametro.Trim();
        }

        /// <summary>
        /// Tears down the whole multi-part run and redraws the empty layout. Slots are reset and
        /// their controls updated before the collections are cleared, because afterwards
        /// RefreshMultiSlot can no longer find them.
        /// </summary>
        private void ResetMultiPartRun()
        {
            StopMultiPartMaterialTimer();

            foreach (var ctx in _multiSlots)
            {
                ctx.ResetBox();
                RefreshMultiSlot(ctx);

                if (_multiSlotControls.TryGetValue(ctx.SlotIndex, out var control))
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
            // Forgetting the last scanner device makes the next scan establish a new device,
            // instead of being attributed to one seen before the reset.
            _lastRawInputDeviceName = string.Empty;
            _lastRawInputDeviceId = string.Empty;
            _lastRawInputWasScanner = false;
            _lastRawInputSeenUtc = DateTime.MinValue;
            _multiRetryButton.Visible = false;
            SetMultiSlotSelectionEnabled(true);
            ApplyDefaultMultiSlotSelection();
            txtCodigo.Text = "";
            txtCodigo.Enabled = false;
            // In side-driven mode the Start button stays disabled, because runs begin from side QR
            // scans instead.
            btnIniciar.Enabled = !UseSideDrivenMultiPartMode;
            UpdateImpresionManualAvailability();
            UpdateMultiStatus(UseSideDrivenMultiPartMode
                ? "Se generan los QR por lado automaticamente. Escanea el QR del lado que quieras habilitar."
                : "Presiona Iniciar en el toolstrip para cargar los slots configurados.");
            LayoutMultiPartSurface();
            RenderMultiPartPlaceholders();
            if (UseSideDrivenMultiPartMode)
            {
                // BeginInvoke queues the side QR preparation on the message loop, so it runs after
                // this reset and the layout calls have finished.
                BeginInvoke((Action)(async () => await PrepareSideDrivenMultiPartAsync()));
            }
            ActualizarBlockerToolStrip();
        }
        /// <summary>
        /// Decides whether a scan should trigger a printed helper visual for a slot. The slot needs
        /// LabelSingle set to SI and a single-label printer. When Program.espacio is SI, the code
        /// must also normalize to something non-blank.
        /// </summary>
        private bool ShouldPrintMultiSlotHelpVisual(string raw, RunSlotContext slot)
        {
            if (slot == null)
                return false;

            if (!string.Equals(Program.NormalizeSiNo(slot.LabelSingle), "SI", StringComparison.OrdinalIgnoreCase))
                return false;

            if (!HasConfiguredSinglePrinter(slot))
                return false;

            string rawTrim = (raw ?? string.Empty).Trim();

            if (string.Equals(Program.espacio, "SI", StringComparison.OrdinalIgnoreCase))
            {
                string freeCode = NormalizeMultiCode(rawTrim);
                if (string.IsNullOrWhiteSpace(freeCode))
                    return false;
            }

            // A trailing "$" asks for the visual, which is granted only when no automatic print
            // input is configured. Codes without "$" return false on every later branch.
            if (rawTrim.EndsWith("$", StringComparison.Ordinal))
            {
                return !HasAutomaticSinglePrintSignalActive();
            }

            if (!UseSideDrivenMultiPartMode || !slot.StartupValidated)
                return false;

            string normalized = NormalizeMultiCode(rawTrim);
            if (string.IsNullOrWhiteSpace(normalized))
                return false;

            return false;
        }
        /// <summary>
        /// Convenience overload for callers that do not need the box number.
        /// </summary>
        private bool TryParseBoxLabelQr(string raw, out string partNumber, out string workOrder)
        {
            return TryParseBoxLabelQr(raw, out partNumber, out workOrder, out _);
        }

        /// <summary>
        /// Reads part number, work order and optional box number from a box label, after stripping
        /// a trailing "$". Box number stays 0 when the label has none.
        /// </summary>
        private bool TryParseBoxLabelQr(string raw, out string partNumber, out string workOrder, out int boxNumber)
        {
            partNumber = null;
            workOrder = null;
            boxNumber = 0;

            if (string.IsNullOrWhiteSpace(raw))
                return false;

            string rawTrim = raw.Trim().TrimEnd('$');

            // Fixed-width format: needs at least 95 characters. The work order is taken from
            // positions 17 to 41 and the part number from positions 71 to 94, and both must be
            // non-blank.
            if (rawTrim.StartsWith("!CKSTR?", StringComparison.OrdinalIgnoreCase))
            {
                if (rawTrim.Length < 95) return false;
                workOrder = NormalizeBoxWorkOrder(rawTrim.Substring(17, 25));
                partNumber = rawTrim.Substring(71, 24).Trim();
                return !string.IsNullOrWhiteSpace(partNumber) && !string.IsNullOrWhiteSpace(workOrder);
            }

            // Dash-star format: for "ABC-123-*WO456-7" the tokens are "ABC-123" and "WO456-7",
            // which gives part "ABC-123", work order "456" and box 7. Text with no "-*" separator
            // fails.
            string[] tokens = rawTrim.Split(new string[] { "-*" }, StringSplitOptions.None);
            if (tokens.Length < 2) return false;

            partNumber = tokens[0].Trim();
            foreach (var token in tokens)
            {
                var cleanToken = token.Trim();
                if (cleanToken.StartsWith("WO", StringComparison.OrdinalIgnoreCase))
                {
                    int dashIndex = cleanToken.IndexOf('-');
                    workOrder = NormalizeBoxWorkOrder(dashIndex > 0 ? cleanToken.Substring(0, dashIndex) : cleanToken);
                    // Only the leading digits after the dash count, so "WO456-7X" gives box 7. A
                    // token such as "WO456" without a dash still succeeds, with box 0.
                    if (dashIndex > 0 && dashIndex < cleanToken.Length - 1)
                    {
                        string digits = new string(cleanToken.Substring(dashIndex + 1).TakeWhile(char.IsDigit).ToArray());
                        int.TryParse(digits, out boxNumber);
                    }
                    return true;
                }
            }

            // Returns false when no token starts with "WO", even though the part number was
            // already set.
            return false;
        }

        /// <summary>
        /// Lets a work order compare equal with or without its prefix: " WO 456 " and "456" both
        /// become "456". Null becomes an empty string.
        /// </summary>
        private string NormalizeBoxWorkOrder(string value)
        {
            var result = (value ?? string.Empty).Trim();
            if (result.StartsWith("WO", StringComparison.OrdinalIgnoreCase))
                result = result.Substring(2).Trim();
            return result;
        }

        /// <summary>
        /// True means the slot must not take production now; a null slot counts as blocked. It also
        /// shows the operator why, while the other slots keep running.
        /// </summary>
        private bool SlotIsBlockedForProduction(RunSlotContext slot)
        {
            if (slot == null)
                return true;

            // A slot with Snp 24 and Conteo 24 that has not sent its box is blocked even before
            // WaitingForBoxScan is set.
            if (slot.WaitingForBoxScan || (slot.Snp > 0 && slot.Conteo >= slot.Snp && !slot.SendDataOk))
            {
                MostrarMensajeTemporal(
                    BuildMultiSlotRoleName(slot.SlotIndex) + " esta esperando etiqueta de caja. Los demas slots pueden continuar.",
                    duration: 5);
                return true;
            }

            if (slot.MaterialBlocked)
            {
                // Falls back to "Sin material" when no status message was stored.
                string matMsg = string.IsNullOrWhiteSpace(slot.MaterialStatusMessage) ? "Sin material" : slot.MaterialStatusMessage;
                MostrarMensajeTemporal(
                    BuildMultiSlotRoleName(slot.SlotIndex) + " bloqueado por material: " + matMsg + ".",
                    duration: 5);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Picks which waiting slot a scanned box label belongs to, or null when none can be
        /// chosen.
        /// </summary>
        private RunSlotContext ResolveWaitingBoxScanSlot(string raw)
        {
            var waitingSlots = _multiSlots.Where(s => s.WaitingForBoxScan).ToList();
            if (waitingSlots.Count == 0) return null;
            // In side-driven mode the scan must come from a recently seen scanner, and only slots
            // assigned to that scanner stay candidates.
            if (UseSideDrivenMultiPartMode)
            {
                if (!HasFreshRawInputDevice())
                    return null;

                waitingSlots = waitingSlots.Where(SlotAcceptsCurrentDevice).ToList();
                if (waitingSlots.Count == 0)
                    return null;
            }
            // An unreadable label still goes to the single waiting slot when there is exactly one.
            // Otherwise the result is ambiguous and null is returned.
            if (!TryParseBoxLabelQr(raw, out string partNumber, out string workOrder, out int boxNumber))
                return waitingSlots.Count == 1 ? waitingSlots[0] : null;

            var match = waitingSlots.FirstOrDefault(slot =>
            {
                if (HasFreshRawInputDevice() && !SlotAcceptsCurrentDevice(slot))
                    return false;

                // The SAP box number takes priority over the slot's current box when one was
                // returned.
                var expectedBox = slot.ExpectedBoxScanNumber > 0 ? slot.ExpectedBoxScanNumber : slot.CurrentBox;
                bool pn = string.Equals(partNumber, slot.Modelo, StringComparison.OrdinalIgnoreCase)
                       || string.Equals(partNumber, slot.ModeloCliente, StringComparison.OrdinalIgnoreCase)
                       || string.Equals(partNumber, slot.BaseModelo, StringComparison.OrdinalIgnoreCase);
                bool wo = string.Equals(workOrder, NormalizeBoxWorkOrder(slot.WO), StringComparison.OrdinalIgnoreCase);
                // Si la etiqueta trae el número de caja, verificarlo.
                // Si boxNumber==0 la etiqueta no lo trae — se omite la validación de caja.
                bool box = boxNumber <= 0 || expectedBox <= 0 || boxNumber == expectedBox;
                return pn && wo && box;
            });

            // When no candidate matches, a lone waiting slot is returned anyway. With several
            // candidates and no match, the result is null.
            return match != null ? match : (waitingSlots.Count == 1 ? waitingSlots[0] : null);
        }

        /// <summary>
        /// Returns the first waiting slot assigned to the current scanner, without reading the
        /// label. A missing or stale device gives null.
        /// </summary>
        private RunSlotContext FindWaitingBoxScanSlotForDevice()
        {
            var waitingSlots = _multiSlots.Where(s => s.WaitingForBoxScan).ToList();
            if (waitingSlots.Count == 0)
                return null;
            if (!HasFreshRawInputDevice())
                return null;

            return waitingSlots.FirstOrDefault(SlotAcceptsCurrentDevice);
        }
        /// <summary>
        /// Validates a box label for one slot and releases the slot when part, work order and box
        /// all match. The input box is cleared first, so the label text is not processed again as a
        /// part code.
        /// </summary>
        private async Task HandleBoxLabelScanAsync(RunSlotContext slot, string raw)
        {
            txtCodigo.Text = string.Empty;
            txtCodigo.Focus();

            // In side-driven mode a label from an unknown or unassigned scanner is refused, and
            // the slot stays waiting.
            if (UseSideDrivenMultiPartMode && (!HasFreshRawInputDevice() || !SlotAcceptsCurrentDevice(slot)))
            {
                MostrarMensajeTemporal(
                    "Escanea la etiqueta de caja con el scanner asignado a " + BuildMultiSlotRoleName(slot.SlotIndex) + ".",
                    duration: 5);
                slot.WaitingForBoxScan = true;
                RefreshMultiSlot(slot);
                return;
            }

            if (!TryParseBoxLabelQr(raw, out string partNumber, out string workOrder, out int boxNumber))
            {
                MostrarMensajeTemporal("QR de caja no reconocido para " + BuildMultiSlotRoleName(slot.SlotIndex) + ".", duration: 5);
                slot.WaitingForBoxScan = true;
                RefreshMultiSlot(slot);
                return;
            }

            bool partOk = string.Equals(partNumber, slot.Modelo, StringComparison.OrdinalIgnoreCase)
                       || string.Equals(partNumber, slot.ModeloCliente, StringComparison.OrdinalIgnoreCase)
                       || string.Equals(partNumber, slot.BaseModelo, StringComparison.OrdinalIgnoreCase);
            bool woOk = string.Equals(workOrder, NormalizeBoxWorkOrder(slot.WO), StringComparison.OrdinalIgnoreCase);
            var expectedBox = slot.ExpectedBoxScanNumber > 0 ? slot.ExpectedBoxScanNumber : slot.CurrentBox;
            // boxNumber==0 significa que la etiqueta no trae número de caja — se omite la validación.
            var boxOk = boxNumber <= 0 || expectedBox <= 0 || boxNumber == expectedBox;

            // Any mismatch keeps the slot waiting. The checks then report only the first failure,
            // in the order part, work order, box.
            if (!partOk || !woOk || !boxOk)
            {
                slot.WaitingForBoxScan = true;
                RefreshMultiSlot(slot);
            }

            if (!partOk)
            {
                MostrarMensajeTemporal($"Número de parte incorrecto en {BuildMultiSlotRoleName(slot.SlotIndex)}. Esperado: {slot.Modelo}  Escaneado: {partNumber}", duration: 6);
                return;
            }

            if (!woOk)
            {
                MostrarMensajeTemporal($"WO incorrecta en {BuildMultiSlotRoleName(slot.SlotIndex)}. Esperada: {slot.WO}  Escaneada: {workOrder}", duration: 6);
                return;
            }

            if (!boxOk)
            {
                MostrarMensajeTemporal($"Caja incorrecta en {BuildMultiSlotRoleName(slot.SlotIndex)}. Esperada: {expectedBox}  Escaneada: {boxNumber}", duration: 6);
                return;
            }

            // Waiting is cleared before the reset so the slot is free once the next box starts.
            slot.WaitingForBoxScan = false;
            ResetSlotAfterBoxConfirmation(slot);
        }
        /// <summary>
        /// Shows the manual QR control only for a validated slot with LabelSingle SI and a printer.
        /// It also requires that no automatic input is configured, since automatic signals print
        /// instead.
        /// </summary>
        private void UpdateManualQrForSlot(RunSlotContext slot)
        {
            if (slot == null)
                return;

            if (!_multiSlotControls.TryGetValue(slot.SlotIndex, out var control))
                return;

            control.ManualQrVisible =
                slot.StartupValidated &&
                string.Equals(Program.NormalizeSiNo(slot.LabelSingle), "SI", StringComparison.OrdinalIgnoreCase) &&
                HasConfiguredSinglePrinter(slot) &&
                !HasAutomaticSinglePrintSignalActive();
        }
        /// <summary>
        /// Handles a side signal from automatic input. The side is trimmed and upper-cased, so " lh
        /// " and "LH" are treated alike.
        /// </summary>
        private async Task ManejarFlancoMultiPartAsync(string lado)
        {
            lado = (lado ?? string.Empty).Trim().ToUpperInvariant();
            bool hayLabelSingle = _multiSlots.Any(s =>
                s.StartupValidated &&
                string.Equals(Program.NormalizeSiNo(s.LabelSingle), "SI", StringComparison.OrdinalIgnoreCase) &&
                HasConfiguredSinglePrinter(s));

            // With no slot set up for single labels, the signal counts one part on every active
            // slot instead of printing.
            if (!hayLabelSingle)
            {
                await ContarTodosLosSlotsMultiPartAsync();
                return;
            }

            // "LH" or "[A]" selects slots whose description contains either text, and "RH" or
            // "[B]" likewise. Any other side value selects no slots.
            var targetSlots = _multiSlots.Where(s =>
            {
                var desc = (s.Descripcion ?? string.Empty).ToUpperInvariant();
                if (lado == "LH" || lado == "[A]")
                    return desc.Contains("LH") || desc.Contains("[A]");
                if (lado == "RH" || lado == "[B]")
                    return desc.Contains("RH") || desc.Contains("[B]");
                return false;
            }).Where(s => s.StartupValidated &&
                         string.Equals(Program.NormalizeSiNo(s.LabelSingle), "SI", StringComparison.OrdinalIgnoreCase) &&
                         HasConfiguredSinglePrinter(s)).ToList();

            if (targetSlots.Count == 0)
            {
                MostrarMensajeTemporal($"Señal [{lado}] recibida sin slot activo con LabelSingle para ese lado.", duration: 4);
                return;
            }

            // Labels print one slot at a time, because each print temporarily rewrites the shared
            // globals.
            foreach (var slot in targetSlots)
                await PrintSingleLabelForMultiSlotAsync(slot);
        }
        /// <summary>
        /// Counts one part on every slot that is validated, not waiting for a box label and not
        /// blocked by material, then closes the boxes that filled.
        /// </summary>
        private async Task ContarTodosLosSlotsMultiPartAsync()
        {
            var activos = _multiSlots.Where(s => s.StartupValidated && !s.WaitingForBoxScan && !s.MaterialBlocked).ToList();
            if (activos.Count == 0)
            {
                MostrarMensajeTemporal("No hay slots activos disponibles para contar.", duration: 3);
                return;
            }

            foreach (var slot in activos)
            {
                // The slot model doubles as the scanned code, with an empty parameter.
                RegisterProductionForSlot(slot, slot.Modelo, string.Empty);
                RefreshMultiSlot(slot);
            }

            string nombres = string.Join(", ", activos.Select(s => BuildMultiSlotRoleName(s.SlotIndex)));
            MostrarMensajeTemporal($"Conteo PLC: {nombres}", duration: 3);

            // Iterates over a copy of the list. A slot with Snp 24 reaching Conteo 24 prints its
            // box label under SAP, and otherwise finishes its cycle directly.
            foreach (var slot in activos.ToList())
            {
                if (slot.Conteo >= slot.Snp)
                {
                    if (Program.sap == 1)
                        await PrintSlotBoxLabelAsync(slot);
                    else
                        await FinalizarSlotCycleAsync(slot);
                }
            }

            // The reminder appears only when at least one counted slot is now waiting for its box
            // label.
            if (Program.sap == 1 && activos.Any(s => s.WaitingForBoxScan))
            {
                string msgPlc = Program.olsdos == 1
                    ? "Escanea la etiqueta Jaldavan impresa de cada slot completo."
                    : "Escanea la etiqueta impresa de cada slot completo.";
                MostrarMensajeTemporal(msgPlc, duration: 6);
            }
        }
        /// <summary>
        /// Currently true exactly when an automatic input is configured.
        /// </summary>
        private bool HasAutomaticSinglePrintSignalActive()
        {
            return HasAutomaticInputConfigured();
        }
        /// <summary>
        /// A blank or whitespace printer name counts as no printer.
        /// </summary>
        private bool HasConfiguredSinglePrinter(RunSlotContext slot)
        {
            if (slot == null)
                return false;

            var printerName = (slot.SinglePrinterName ?? string.Empty).Trim();
            return !string.IsNullOrWhiteSpace(printerName);
        }
        /// <summary>
        /// Prints one single label using this slot's data. The globals and label table are saved
        /// first and restored in finally, so the rest of the form sees its previous values even
        /// when printing throws.
        /// </summary>
        private async Task PrintSingleLabelForMultiSlotAsync(RunSlotContext slot)
        {
            if (slot == null)
                return;

            string oldModelo = Program.modelo;
            string oldCliente = Program.clientem;
            string oldArea = Program.area;
            string oldDescripcion = Program.descripcion;
            int oldSnp = Program.snp;
            string oldWO = Program.WO;
            string oldLote = Program.lote;
            int oldJph = Program.jph;
            string oldLabelSingle = Program.labelsingle;
            DataTable oldDatosEtiqueta = datosEtiqueta;

            try
            {
                ApplySlotGlobals(slot);
                // LabelSingle is set here because ApplySlotGlobals does not copy it.
                Program.labelsingle = Program.NormalizeSiNo(slot.LabelSingle);
                datosEtiqueta = CargarDatosEtiquetaModelo(slot.Modelo);
                await ImprimirEtiquetaIndividualCoreAsync(slot.SinglePrinterName);
                MostrarMensajeTemporal("Etiqueta individual enviada para " + slot.Modelo, duration: 3);
            }
            finally
            {
                Program.modelo = oldModelo;
                Program.clientem = oldCliente;
                Program.area = oldArea;
                Program.descripcion = oldDescripcion;
                Program.snp = oldSnp;
                Program.WO = oldWO;
                Program.lote = oldLote;
                Program.jph = oldJph;
                Program.labelsingle = oldLabelSingle;
                datosEtiqueta = oldDatosEtiqueta;
            }
        }

        /// <summary>
        /// True while a started multi-part run should not be changed: finalizing, waiting for a
        /// retry, or holding any counted part. False whenever multi-part mode is off or not
        /// started.
        /// </summary>
        private bool HasMultiPartLockedCycle()
        {
            if (!IsMultiPartMode || !_multiPartStarted)
                return false;

            if (_multiPartFinalizing)
                return true;

            if (_multiRetryButton != null && _multiRetryButton.Visible)
                return true;

            return _multiSlots.Any(s => s.Conteo > 0);
        }

        /// <summary>
        /// Clears station state and then the run after supervisor approval. Outside multi-part mode
        /// it does nothing.
        /// </summary>
        private void ResetMultiPartFromEngineer()
        {
            if (!IsMultiPartMode)
                return;

            ModeloCambio aut = new ModeloCambio("No de Nomina de Supervisor para reiniciar multi partes", 0);
            aut.ShowDialog();

            if (Program.cambio != "SI")
                return;

            Program.cambio = "";
            ResetMultiPartStationState();
            ResetMultiPartRun();
        }

        /// <summary>
        /// Returns true when there is nothing to close or a supervisor approved the close. False
        /// means approval was refused and the run stays intact.
        /// </summary>
        private bool TryCloseMultiPartRun()
        {
            if (!IsMultiPartMode || !_multiPartStarted)
                return true;

            ModeloCambio aut = new ModeloCambio("No de Nomina de supervisor para cerrar multi partes", 0);
            aut.ShowDialog();

            if (Program.cambio != "SI")
                return false;

            Program.cambio = "";
            ResetMultiPartStationState();
            ResetMultiPartRun();
            return true;
        }

        /// <summary>
        /// Stops timers, the PLC reader, updaters, the session and the serial port, then blanks the
        /// shared globals and lists. Each stop has its own try so one failure cannot skip the rest.
        /// </summary>
        private void ResetMultiPartStationState()
        {
            try { timerCodigo.Stop(); } catch { }
            try { timerFoto.Stop(); } catch { }
            try { DetenerPlcr(); } catch { }
            try { DetenerActualizador(); } catch { }
            try { DetenerTemporizador(); } catch { }
            try { FinalizarSesion(); } catch { }
            try { CleanupPanelAlert(); } catch { }

            try
            {
                if (puerto != null && puerto.IsOpen)
                    puerto.Close();
            }
            catch { }

            // Production is locked again and the operator identity is cleared, so a new login and
            // setup are needed before counting.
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
            con = 0;
            def = 0;
            dtWorkOrder?.Clear();
            dtMaterials?.Clear();
            registrosTemporales.Clear();
            registrosDefectos.Clear();
        }

        /// <summary>
        /// Copies eight slot fields into the Program globals that the printing and SAP code read. A
        /// null slot leaves them unchanged.
        /// </summary>
        private void ApplySlotGlobals(RunSlotContext slot)
        {
            if (slot == null)
                return;

            Program.modelo = slot.Modelo;
            Program.clientem = slot.ModeloCliente;
            Program.area = slot.Area;
            Program.descripcion = slot.Descripcion;
            Program.snp = slot.Snp;
            Program.WO = slot.WO;
            Program.lote = slot.Lote;
            Program.jph = slot.Jph;
        }
        private void UpdateMultiStatus(string message)
        {
            if (_multiStatusLabel != null)
                _multiStatusLabel.Text = message;
        }

        /// <summary>
        /// Uses the role catalog for the configured number of simultaneous parts. Without a catalog
        /// entry it falls back to a name such as "Slot 3".
        /// </summary>
        private string BuildMultiSlotRoleName(int slotIndex)
        {
            var role = MultiPartRoleCatalog.GetBySlot(Program.PartesSimultaneas, slotIndex);
            return role == null ? $"Slot {slotIndex}" : $"{role.DisplayName} ({role.RoleCode})";
        }
        /// <summary>
        /// Reduces a scanned code to the part number used for matching, applying rules in order and
        /// upper-casing the result. Blank input gives "".
        /// </summary>
        private string NormalizeMultiCode(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return "";

            string cleaned = code.Trim();
            if (cleaned.EndsWith("$"))
                cleaned = cleaned.Substring(0, cleaned.Length - 1);

            // --- Normalizaciones por modo ---
            if (Program.modo == "FRONTIER")
            {
                // FRONTIER: only the text before "+" is kept, with a space at index 5 removed, so
                // "12345 678+X" becomes "12345678".
                var parts = cleaned.Split(new[] { '+' }, 2);
                string left = parts[0];
                if (left.Length > 5 && left[5] == ' ')
                    cleaned = left.Remove(5, 1);
            }
            // A code starting with P that contains a dash has colons turned into dashes and keeps
            // three tokens without the P, so "PAB-12:34-9" becomes "AB-12-34".
            if (cleaned.StartsWith("P", StringComparison.OrdinalIgnoreCase) && cleaned.Contains("-"))
            {
                string swapped = cleaned.Replace(":", "-");
                var tokens = swapped.Split(new[] { '-' });
                if (tokens.Length >= 3 && tokens[0].Length > 1)
                    cleaned = tokens[0].Substring(1) + "-" + tokens[1] + "-" + tokens[2];
            }
            // SLIDING: the first space-separated block keeps two dash parts, so "AB-12-X 99"
            // becomes "AB-12".
            if (Program.modo == "SLIDING" && cleaned.Contains(" "))
            {
                var firstBlockMulti = cleaned.Split(new[] { ' ' });
                var splitMulti = firstBlockMulti[0].Split(new[] { '-' });
                if (splitMulti.Length >= 2)
                    cleaned = splitMulti[0] + "-" + splitMulti[1];
            }
            // Anything after the first slash is dropped, so "AB-12/SER9" becomes "AB-12".
            if (cleaned.Contains("/"))
            {
                var splitSlash = cleaned.Split(new[] { '/' });
                cleaned = splitSlash[0];
            }

            // With exactly one space and a prefix holding exactly two dashes, the suffix is
            // dropped, so "AB-1-2 XYZ" becomes "AB-1-2".
            int spaceIndex = cleaned.IndexOf(' ');
            if (spaceIndex > 0 && spaceIndex == cleaned.LastIndexOf(' '))
            {
                string prefix = cleaned.Substring(0, spaceIndex);
                int firstDash = prefix.IndexOf('-');
                int lastDash = prefix.LastIndexOf('-');
                if (firstDash > 0 && lastDash > firstDash && prefix.IndexOf('-', lastDash + 1) == -1)
                    cleaned = prefix;
            }
            // INYECCION: a code with exactly two dashes keeps only its first piece, so "AB-1-2"
            // becomes "AB".
            if (cleaned.Count(c => c == '-') == 2 && Program.modo == "INYECCION")
            {
                var items = cleaned.Split(new[] { '-' });
                cleaned = items[0];
            }
            return cleaned.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Pulls the serial or parameter part of a scanned code, mirroring the splits in
        /// NormalizeMultiCode. Returns "" when no rule applies. A trailing "$" is not removed here.
        /// </summary>
        private string ExtractMultiParametro(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return "";

            string cleaned = code.Trim();

            // "AB-12/SER9" gives "SER9", the piece right after the first slash.
            if (cleaned.Contains("/"))
            {
                var splitSlash = cleaned.Split(new[] { '/' });
                if (splitSlash.Length > 1) return splitSlash[1];
            }
            // For P codes, the fourth token is returned: "PAB-12:34-9" gives "9".
            if (cleaned.StartsWith("P", StringComparison.OrdinalIgnoreCase) && cleaned.Contains("-"))
            {
                string swapped = cleaned.Replace(":", "-");
                var tokens = swapped.Split(new[] { '-' });
                if (tokens.Length > 3) return tokens[3];
            }
            // With exactly one space, the text after it is returned: "AB-1-2 XYZ" gives "XYZ".
            int spaceIndex = cleaned.IndexOf(' ');
            if (spaceIndex > 0 && spaceIndex == cleaned.LastIndexOf(' '))
                return cleaned.Substring(spaceIndex + 1);
            return "";
        }
    }
}
