/*
 * Loads SAP work-order and material data for each slot of a multi-part production run, records
 * whether each slot is blocked for material, and drives the startup QR scans that enable the
 * slots. LoadMultiSlotSapDataAsync saves several Program globals, calls ApplySlotGlobals and the
 * WorkS queries to fill a RunSlotContext, and restores the saved globals in its finally block.
 * HandleMultiPartStartupValidation calls it when a side-driven slot is first scanned. Once every
 * slot is validated, a 120-second WinForms timer re-runs it for each validated slot through
 * RefreshMultiPartMaterialsAsync, with a flag that stops refreshes from overlapping.
 * TryHandleMultiPartScan sends Enter (or space) presses to startup validation before production
 * starts and to scan handling afterwards, and RenderMultiSlots rebuilds the slot grid from
 * _multiSlots.
 */
using AForge.Video;
using AForge.Video.DirectShow;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Media;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BelreVex.Classes_Modelo_labels;
using BelreVex.Consulta_Altas.SAP;

using System.Data.SQLite;
using ZXing;
using ZXing.Common;

using System.Drawing.Imaging;

using Newtonsoft.Json;
using Microsoft.Win32;
using System.Security.AccessControl;

namespace BelreVex
{
    public partial class MenuOperador : BaseScaledForm
    {
        /// <summary>
        /// Returns false only when no work order is found. An empty material list or a shortage
        /// still returns true with the slot marked blocked, so callers read false as a load
        /// failure, not a material problem. Exceptions from the queries are not caught here; the
        /// finally block still restores the globals.
        /// </summary>
        private async Task<bool> LoadMultiSlotSapDataAsync(RunSlotContext ctx, bool showLoading = false)
        {
            // When Program.sap is not 1, no lookup is made: the slot is marked available and
            // treated as loaded.
            if (Program.sap != 1)
            {
                ApplyMultiSlotMaterialState(ctx, true, string.Empty);
                return true;
            }

            // These values are written back in the finally block, so whatever ApplySlotGlobals or
            // the queries change in these Program fields does not outlive this call.
            bool openedLoading = false;
            string oldModelo = Program.modelo;
            string oldCliente = Program.clientem;
            string oldArea = Program.area;
            string oldDescripcion = Program.descripcion;
            int oldSnp = Program.snp;
            string oldWO = Program.WO;
            string oldLote = Program.lote;

            try
            {
                // openedLoading is true only if this call created the overlay, and only then does
                // the finally block close it. ShowMultiPartSapLoading returns false when a loading
                // form is already visible.
                if (showLoading)
                    openedLoading = ShowMultiPartSapLoading(ctx);

                ApplySlotGlobals(ctx);
                // codigoEnsamble is a form field, so this default stays set for later calls as
                // well.
                if (string.IsNullOrEmpty(codigoEnsamble))
                    codigoEnsamble = "C001";

                // tipoc is 1 only for the box type "SNP ALTERNO", compared case-insensitively, and
                // 0 otherwise. Both query variants receive it.
                int tipoc = 0;
                if (string.Equals(_tipoCaja, "SNP ALTERNO", StringComparison.OrdinalIgnoreCase))
                    tipoc = 1;

                // The query runs on the thread pool so the UI thread stays free. New-backflush
                // mode uses a different WorkS query with two extra empty arguments.
                DataTable workOrder = await Task.Run(() => Program.ModoNewBackflushActivo()
                    ? WorkS.ObtenerDatosIxnedorNewBackflushPorNumeroParte(ctx.Modelo, codigoEnsamble, tipoc, true, "", "")
                    : WorkS.ObtenerDatosFiltradosPorNumeroParte(ctx.Modelo, codigoEnsamble, tipoc, true));

                // A second lookup by the client part number happens only when the first one found
                // nothing, a client model exists, and the mode is HIGH, POKAYOKE or new backflush.
                if ((workOrder == null || workOrder.Rows.Count == 0)
                    && !string.IsNullOrWhiteSpace(ctx.ModeloCliente)
                    && (Program.modo == "HIGH" || Program.modo == "POKAYOKE" || Program.ModoNewBackflushActivo()))
                {
                    workOrder = await Task.Run(() => Program.ModoNewBackflushActivo()
                        ? WorkS.ObtenerDatosIxnedorNewBackflushPorNumeroParte(ctx.ModeloCliente, codigoEnsamble, tipoc, true, "", "")
                        : WorkS.ObtenerDatosFiltradosPorNumeroParte(ctx.ModeloCliente, codigoEnsamble, tipoc, true));
                }

                if (workOrder == null || workOrder.Rows.Count == 0)
                {
                    MostrarMensajeTemporal("No se encontraron registros de WorkOrder para " + ctx.Modelo, 6);
                    // In new-backflush mode a WO diagnostic is also shown for both part numbers
                    // before the slot is blocked with "Sin WO".
                    if (Program.ModoNewBackflushActivo())
                        MostrarDiagnosticoWos(ctx.Modelo, ctx.ModeloCliente);
                    ApplyMultiSlotMaterialState(ctx, false, "Sin WO");
                    return false;
                }

                ctx.DtWorkOrder = workOrder;
                // Only the first row is used. In new-backflush mode the "SNP Caja" column wins
                // when the table has it; otherwise the "SNP" column is read.
                object snpSeleccionado = (Program.ModoNewBackflushActivo() && workOrder.Columns.Contains("SNP Caja"))
                    ? workOrder.Rows[0]["SNP Caja"]
                    : workOrder.Rows[0]["SNP"];
                int snpCaja;
                // The SNP must parse to a positive int, or Program.snp is kept. For example, "24"
                // gives 24, while "0", "" or null fall back to Program.snp.
                ctx.Snp = (int.TryParse(snpSeleccionado == null ? string.Empty : snpSeleccionado.ToString(), out snpCaja) && snpCaja > 0)
                    ? snpCaja
                    : Program.snp;
                ctx.WO = workOrder.Rows[0]["Work Order"].ToString().Trim();
                // RAN is read from U_OPTM_RAN only when that column exists and is not null, in
                // new-backflush mode or when olsdos is 1. Otherwise ctx.Ran keeps its previous
                // value.
                if (Program.ModoNewBackflushActivo() && workOrder.Columns.Contains("U_OPTM_RAN") && !workOrder.Rows[0].IsNull("U_OPTM_RAN"))
                    ctx.Ran = workOrder.Rows[0]["U_OPTM_RAN"].ToString().Trim();
                if (Program.olsdos == 1 && workOrder.Columns.Contains("U_OPTM_RAN") && !workOrder.Rows[0].IsNull("U_OPTM_RAN"))
                    ctx.Ran = workOrder.Rows[0]["U_OPTM_RAN"].ToString().Trim();
                if (!workOrder.Rows[0].IsNull("JPH"))
                {
                    double jphValue;
                    // Math.Round uses banker's rounding here: 37.6 gives 38, 37.5 gives 38, and
                    // 36.5 gives 36. A value that does not parse leaves ctx.Jph unchanged.
                    if (double.TryParse(workOrder.Rows[0]["JPH"].ToString(), out jphValue))
                        ctx.Jph = Convert.ToInt32(Math.Round(jphValue));
                }
                // This must run after ctx.Snp is set, because the plan counter divides by it. The
                // box counters need ctx.WO, which is set above.
                RefreshSlotPlanCounters(ctx, workOrder);
                RefreshSlotBoxCounters(ctx);

                // Pallet units from the first row become the third query argument. In the
                // FRONTIER, VENTILAS and FINES modes the SNP is passed there instead.
                int snppallet = Convert.ToInt32(workOrder.Rows[0]["Unid por Pallet"]);
                ctx.DtMaterials = await Task.Run(() =>
                    (Program.modo == "FRONTIER" || Program.modo == "VENTILAS" || Program.modo == "FINES")
                        ? WorkS.ObtenerDatosPorWorkOrder(ctx.WO, ctx.Snp, ctx.Snp)
                        : WorkS.ObtenerDatosPorWorkOrder(ctx.WO, ctx.Snp, snppallet));

                // Finding the WO but no materials still counts as loaded: the slot is blocked and
                // the method returns true.
                if (ctx.DtMaterials == null || ctx.DtMaterials.Rows.Count == 0)
                {
                    ApplyMultiSlotMaterialState(ctx, false, "Sin materiales");
                    MostrarMensajeTemporal("No se encontraron materiales para " + ctx.Modelo + " / " + ctx.WO + ".", 6);
                    return true;
                }

                // The blocked message names at most three short components, built by
                // BuildMultiSlotMaterialShortage.
                if (!WorkS.CheckMaterialsAvailability(ctx.DtMaterials))
                {
                    string shortage = BuildMultiSlotMaterialShortage(ctx.DtMaterials);
                    ApplyMultiSlotMaterialState(ctx, false, shortage);
                    MostrarMensajeTemporal("No hay suficiente material para " + ctx.Modelo + " / " + ctx.WO + ". Abre Detalles WO para revisar componente y BIN.", 7);
                    return true;
                }

                ApplyMultiSlotMaterialState(ctx, true, string.Empty);
                return true;
            }
            finally
            {
                // The restore runs on success, on early return and on exception alike.
                Program.modelo = oldModelo;
                Program.clientem = oldCliente;
                Program.area = oldArea;
                Program.descripcion = oldDescripcion;
                Program.snp = oldSnp;
                Program.WO = oldWO;
                Program.lote = oldLote;
                if (openedLoading)
                    CerrarLoading();
            }
        }

        /// <summary>
        /// Builds a borderless, topmost overlay that shows the logo image. Black is the
        /// transparency key, so black pixels show through. Returns true only when this call created
        /// and showed the form, and false if one is already visible or creation throws.
        /// </summary>
        private bool ShowMultiPartSapLoading(RunSlotContext ctx)
        {
            try
            {
                if (loadingForm != null && loadingForm.Visible)
                    return false;

                loadingForm = new Form
                {
                    FormBorderStyle = FormBorderStyle.None,
                    BackColor = Color.Black,
                    TransparencyKey = Color.Black,
                    StartPosition = FormStartPosition.CenterScreen,
                    TopMost = true,
                    Size = new Size(700, 154),
                    ShowInTaskbar = false,
                    Tag = "FS_NO_THEME"
                };

                PictureBox img = new PictureBox
                {
                    Dock = DockStyle.Fill,
                    SizeMode = PictureBoxSizeMode.StretchImage,
                    Image = BelreVex.Properties.Resources.loge,
                    BackColor = Color.Transparent,
                    Tag = "FS_NO_THEME"
                };

                loadingForm.Controls.Add(img);
                loadingForm.Show();
                // DoEvents lets the new form paint before the caller reaches its first await.
                Application.DoEvents();
                // A null context is shown with the role name for slot index 0.
                UpdateMultiStatus("Buscando SAP/material para " + BuildMultiSlotRoleName(ctx == null ? 0 : ctx.SlotIndex) + "...");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("No se pudo mostrar loading multipart: " + ex.Message);
                return false;
            }
        }

        private void ApplyMultiSlotMaterialState(RunSlotContext slot, bool available, string message)
        {
            // A null slot is ignored. A blocked slot always gets a non-empty message: an empty or
            // whitespace message becomes "Sin material". An available slot has its message
            // cleared.
            if (slot == null)
                return;

            slot.MaterialBlocked = !available;
            slot.MaterialStatusMessage = available
                ? string.Empty
                : (string.IsNullOrWhiteSpace(message) ? "Sin material" : message);
            // The timestamp is updated on every check, blocked or not.
            slot.LastMaterialCheck = DateTime.Now;
        }

        private void UpdateAlvitorPlcVisual(bool connected, bool m20, bool m21, string detail = null)
        {
            // Does nothing outside ALVITOR multi-part mode or after the form is disposed. The
            // pending counters are read when the delegate runs, not when this method is called.
            if (!IsAlvitorMultiPartMode || this.IsDisposed)
                return;

            Action update = delegate
            {
                if (_alvitorPlcStatusLabel == null || _alvitorPlcStatusLabel.IsDisposed)
                    return;

                _alvitorPlcStatusLabel.ForeColor = connected ? Color.LimeGreen : Color.OrangeRed;
                _alvitorPlcStatusLabel.Text = connected
                    ? string.Format("PLC ACTIVO | M2.0 {0} | M2.1 {1} | Pendientes {2}/{3}", m20 ? "ON" : "OFF", m21 ? "ON" : "OFF", pendientesM20Alvitor, pendientesM21Alvitor)
                    : "PLC ALVITOR DESCONECTADO" + (string.IsNullOrWhiteSpace(detail) ? string.Empty : " | " + detail);
            };

            // A caller off the UI thread queues the update with BeginInvoke and does not wait for
            // it.
            if (this.InvokeRequired)
                this.BeginInvoke(update);
            else
                update();
        }
        /// <summary>
        /// A row counts as short when WorkS.EsMaterialValidable accepts it and its DifCantd parses
        /// to a negative number. For example, DifCantd -5 with Componente A1 and Ubicacion B-03
        /// gives "Falta: A1 BIN B-03". A missing or empty location drops the BIN part.
        /// </summary>
        private string BuildMultiSlotMaterialShortage(DataTable materials)
        {
            if (materials == null || materials.Rows.Count == 0)
                return "Sin materiales devueltos por SAP";

            var faltantes = materials.AsEnumerable()
                .Where(row => WorkS.EsMaterialValidable(row) && row.Table.Columns.Contains("DifCantd") && row["DifCantd"] != DBNull.Value)
                .Select(row =>
                {
                    double diff;
                    if (!double.TryParse(row["DifCantd"].ToString(), out diff) || diff >= 0)
                        return null;
                    string componente = WorkS.ObtenerValorTexto(row, "Componente");
                    string bin = row.Table.Columns.Contains("Ubicacion") ? WorkS.ObtenerValorTexto(row, "Ubicacion") : string.Empty;
                    return string.IsNullOrWhiteSpace(bin) ? componente : componente + " BIN " + bin;
                })
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Take(3)
                .ToList();

            return faltantes.Count == 0 ? "Sin material" : "Falta: " + string.Join(", ", faltantes);
        }

        private void ShowMultiPartMaterialDetails()
        {
            // The dialog opens only in multi-part mode, only when at least one slot is blocked,
            // and shows only the blocked slots.
            if (!IsMultiPartMode || !_multiSlots.Any(slot => slot.MaterialBlocked))
                return;

            ShowMultiPartWorkOrderDetails(true);
        }

        /// <summary>
        /// In ALVITOR mode the two slots produce as a pair. One blocked slot blocks both.
        /// </summary>
        private void UpdateAlvitorDependentMaterialStatus()
        {
            if (!IsAlvitorMultiPartMode)
                return;

            List<RunSlotContext> blocked = _multiSlots.Where(slot => slot.MaterialBlocked).ToList();
            // Each blocked slot is listed as model / WO in both the status line and the temporary
            // message. With no blocked slot, the status says the pair waits for the PLC signals.
            if (blocked.Count > 0)
            {
                string affectedSlots = string.Join(", ", blocked.Select(slot => slot.Modelo + " / " + slot.WO));
                UpdateMultiStatus("PAREJA ALVITOR BLOQUEADA: falta material en " + affectedSlots + ". Ninguno de los dos slots puede producir.");
                MostrarMensajeTemporal("Pareja ALVITOR bloqueada por material. Revisa el detalle del modelo afectado.", 6);
            }
            else
            {
                UpdateMultiStatus("ALVITOR listo. Esperando pareja PLC M2.0 + M2.1; no se requiere escaneo.");
            }
        }

        private void ShowMultiPartWorkOrderDetails(bool onlyBlocked)
        {
            // Slots are shown in SlotIndex order. Each ShowDialog is modal, so the next slot's
            // dialog opens only after the previous one closes, and the using block disposes each
            // dialog.
            var slotsToShow = _multiSlots
                .Where(slot => slot != null && (!onlyBlocked || slot.MaterialBlocked))
                .OrderBy(slot => slot.SlotIndex);

            foreach (RunSlotContext slot in slotsToShow)
            {
                string title = string.Format(
                    "SLOT {0} | {1} | {2}",
                    slot.SlotIndex,
                    string.IsNullOrWhiteSpace(slot.Modelo) ? "SIN NÚMERO DE PARTE" : slot.Modelo,
                    string.IsNullOrWhiteSpace(slot.WO) ? "SIN WO" : slot.WO);

                using (dgvWO frm = new dgvWO(slot.DtMaterials, slot.DtWorkOrder, title))
                {
                    frm.TopMost = true;
                    frm.ShowInTaskbar = false;
                    frm.StartPosition = FormStartPosition.CenterScreen;
                    frm.ShowDialog(this);
                }
            }
        }
        private DataTable FilterWorkOrdersForActiveMultiPartModels(DataTable source)
        {
            // Returns the source unchanged when it is null, the form is not in multi-part mode, or
            // the table has no "Número Parte" column.
            if (source == null || !IsMultiPartMode || !source.Columns.Contains("Número Parte"))
                return source;

            // The allowed set holds each slot's Modelo and ModeloCliente, trimmed and compared
            // case-insensitively. For example, a slot model "abc-1 " keeps a row whose part number
            // is "ABC-1". With no slots, the result is an empty table with the same schema.
            HashSet<string> allowedModels = new HashSet<string>(
                _multiSlots
                    .Where(slot => slot != null)
                    .SelectMany(slot => new[] { slot.Modelo, slot.ModeloCliente })
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Select(value => value.Trim()),
                StringComparer.OrdinalIgnoreCase);

            // Clone copies the schema only, and ImportRow copies each kept row in, so the source
            // table is left as it was.
            DataTable filtered = source.Clone();
            foreach (DataRow row in source.Rows)
            {
                string model = Convert.ToString(row["Número Parte"]).Trim();
                if (allowedModels.Contains(model))
                    filtered.ImportRow(row);
            }

            return filtered;
        }

        private void RefreshSlotPlanCounters(RunSlotContext slot, DataTable workOrder)
        {
            // Skipped when Snp is 0 or less, which avoids a division by zero below.
            if (slot == null || workOrder == null || workOrder.Rows.Count == 0 || slot.Snp <= 0)
                return;

            try
            {
                if (workOrder.Columns.Contains("FGCantPlan") && !workOrder.Rows[0].IsNull("FGCantPlan"))
                {
                    double qty = Convert.ToDouble(workOrder.Rows[0]["FGCantPlan"]);
                    // PlannedBoxes is the planned quantity divided by SNP, rounded up, and at
                    // least 1. For example, 250 / 24 = 10.42 gives 11, and a plan of 0 gives 1. A
                    // conversion error is logged and leaves PlannedBoxes unchanged.
                    slot.PlannedBoxes = Math.Max(1, (int)Math.Ceiling(qty / slot.Snp));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error calculando plan de cajas multi slot: " + ex.Message);
            }
        }

        private void RefreshSlotBoxCounters(RunSlotContext slot)
        {
            if (slot == null || string.IsNullOrWhiteSpace(slot.WO))
                return;

            // The box number comes from one source, checked in this order: a positive
            // ExpectedBoxScanNumber, then WorkS.ObtenerSiguienteCajaSap when SAP is on without
            // olsdos, then the last released box plus one.
            if (slot.ExpectedBoxScanNumber > 0)
            {
                slot.CurrentBox = slot.ExpectedBoxScanNumber;
            }
            else if (Program.sap == 1 && Program.olsdos != 1)
            {
                slot.CurrentBox = WorkS.ObtenerSiguienteCajaSap(slot.WO);
            }
            else
            {
                int lastBox = 0;
                if (Program.sap == 1 && Program.olsdos == 1)
                {
                    try
                    {
                        // Finds the newest release row for this WO that matches any of three part
                        // numbers. An empty client or base part falls back to Modelo, so no
                        // parameter is ever null.
                        using (var conn = Conexion.ObtenerConexion())
                        using (var cmdBox = new MySql.Data.MySqlClient.MySqlCommand(@"
                                SELECT box
                                  FROM report_realease
                                 WHERE work_order  = @wo
                                   AND (number_part = @part OR number_part = @clientPart OR number_part = @basePart)
                              ORDER BY id DESC, box DESC
                                 LIMIT 1;", conn))
                        {
                            cmdBox.Parameters.AddWithValue("@wo", slot.WO);
                            cmdBox.Parameters.AddWithValue("@part", slot.Modelo ?? string.Empty);
                            cmdBox.Parameters.AddWithValue("@clientPart",
                                !string.IsNullOrWhiteSpace(slot.ModeloCliente) ? slot.ModeloCliente : (slot.Modelo ?? string.Empty));
                            cmdBox.Parameters.AddWithValue("@basePart",
                                !string.IsNullOrWhiteSpace(slot.BaseModelo) ? slot.BaseModelo : (slot.Modelo ?? string.Empty));
                            conn.Open();
                            object result = cmdBox.ExecuteScalar();
                            int parsed;
                            if (result != null && result != DBNull.Value && int.TryParse(result.ToString(), out parsed))
                                lastBox = parsed;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error calculando caja release multi slot: " + ex.Message);
                    }
                }

                // For example, a last box of 7 gives 8. No row, a query error, or the non-SAP case
                // leaves lastBox at 0 and gives 1. Math.Max keeps the result at 1 or more.
                slot.CurrentBox = Math.Max(1, lastBox + 1);
            }
        }

        private void StartMultiPartMaterialTimer()
        {
            if (!IsMultiPartMode)
                return;

            // The timer is created once and reused. Start is called only when it is not already
            // running, so repeated calls do not stack handlers.
            if (_multiMaterialTimer == null)
            {
                _multiMaterialTimer = new System.Windows.Forms.Timer();
                _multiMaterialTimer.Interval = 120000;
                // The tick handler is an async lambda. Its exceptions are caught and logged here
                // because nothing else would observe them.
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
                _multiMaterialTimer.Start();
        }

        /// <summary>
        /// Clearing the flag lets the next refresh start. A refresh already in progress still
        /// finishes and clears the flag again in its finally block.
        /// </summary>
        private void StopMultiPartMaterialTimer()
        {
            if (_multiMaterialTimer != null)
                _multiMaterialTimer.Stop();

            _multiMaterialRefreshRunning = false;
        }

        private async Task RefreshMultiPartMaterialsAsync()
        {
            // Returns early while a refresh is still running, so timer ticks during a slow SAP
            // call do not overlap. It also returns when multi-part mode is off or production has
            // not started.
            if (_multiMaterialRefreshRunning || !IsMultiPartMode || !_multiPartStarted)
                return;

            var slots = _multiSlots
                .Where(slot => slot != null && slot.StartupValidated)
                .OrderBy(slot => slot.SlotIndex)
                .ToList();
            if (slots.Count == 0)
                return;

            _multiMaterialRefreshRunning = true;
            try
            {
                // Slots are reloaded one after another. Each load changes and restores the shared
                // Program globals, so loads must not run in parallel.
                foreach (RunSlotContext slot in slots)
                {
                    bool wasBlocked = slot.MaterialBlocked;
                    bool loaded = await LoadMultiSlotSapDataAsync(slot, false);
                    if (!loaded)
                    {
                        // A load that finds no WO replaces the "Sin WO" message with "Error SAP".
                        ApplyMultiSlotMaterialState(slot, false, "Error SAP");
                    }

                    RefreshMultiSlot(slot);
                    // A slot that becomes free gets a short OK message. A slot that becomes
                    // blocked opens the modal details dialog inside the loop, so the remaining
                    // slots wait until that dialog is closed.
                    if (wasBlocked && !slot.MaterialBlocked)
                        MostrarMensajeTemporal("OK material recuperado para " + BuildMultiSlotRoleName(slot.SlotIndex) + ".", 3);
                    else if (!wasBlocked && slot.MaterialBlocked)
                        ShowMultiPartMaterialDetails();
                }

                UpdateAlvitorDependentMaterialStatus();
            }
            finally
            {
                _multiMaterialRefreshRunning = false;
                // In ALVITOR mode the pair is driven by the PLC, so the scan box stays disabled.
                if (IsAlvitorMultiPartMode || (!_multiPartFinalizing && !_multiRetryButton.Visible))
                    txtCodigo.Enabled = !IsAlvitorMultiPartMode;
                if (txtCodigo.Enabled)
                    txtCodigo.Focus();
            }
        }
        /// <summary>
        /// Rebuilds the grid from scratch on each call. Existing controls and the
        /// _multiSlotControls map are cleared, and each displayed index gets a new bound
        /// RunSlotControl, or a placeholder when no context exists for it.
        /// </summary>
        private void RenderMultiSlots()
        {
            if (_multiGrid == null)
                return;

            List<int> displayedSlots = GetDisplaySlotIndexes();
            // The grid is asked for one column per displayed slot, and at least one column.
            int columnCount = Math.Max(1, displayedSlots.Count);
            ConfigureMultiGrid(columnCount);

            _multiGrid.SuspendLayout();
            try
            {
                _multiGrid.Controls.Clear();
                _multiSlotControls.Clear();

                for (int i = 0; i < displayedSlots.Count; i++)
                {
                    int slotIndex = displayedSlots[i];
                    RunSlotContext ctx = _multiSlots.FirstOrDefault(slot => slot.SlotIndex == slotIndex);
                    Control display;
                    if (ctx == null)
                    {
                        display = CreateMultiSlotPlaceholder(slotIndex);
                    }
                    else
                    {
                        RunSlotControl slotControl = new RunSlotControl
                        {
                            Dock = DockStyle.Fill,
                            Margin = new Padding(6)
                        };
                        slotControl.DefectoSeleccionado += HandleMultiSlotDefectoSeleccionado;
                        slotControl.ReiniciarSlotSolicitado += HandleReiniciarSlotSolicitado;
                        slotControl.Bind(ctx);
                        _multiSlotControls[ctx.SlotIndex] = slotControl;
                        display = slotControl;
                    }
                    // With a single column, each item gets its own row. Otherwise item i goes to
                    // column i % N and row i / N; with 2 columns, the third item lands at column
                    // 0, row 1.
                    int col = _multiGrid.ColumnCount == 1 ? 0 : i % _multiGrid.ColumnCount;
                    int row = _multiGrid.ColumnCount == 1 ? i : i / _multiGrid.ColumnCount;
                    _multiGrid.Controls.Add(display, col, row);
                }
            }
            finally
            {
                // The finally block resumes layout and shows the grid even if building a control
                // throws.
                _multiGrid.ResumeLayout(true);
                _multiGrid.Visible = true;
                _multiGrid.BringToFront();
                PositionFooterMenuButton();
                _multiGrid.Refresh();
            }
        }
        /// <summary>
        /// Returns true when the key was used by multi-part handling. Only Enter, or space when
        /// Program.espacio is "SI", is a submit key; any other key returns false and is passed on.
        /// </summary>
        private bool TryHandleMultiPartScan(KeyPressEventArgs e)
        {
            if (!IsMultiPartMode || _multiPartFinalizing)
                return false;

            bool isSubmitKey = e.KeyChar == Convert.ToChar(Keys.Return) || (Program.espacio == "SI" && e.KeyChar == ' ');
            if (!isSubmitKey)
                return false;

            e.Handled = true;
            // The footer menu QRs (FS:MENU…) are commands in this mode too, not slot codes.
            if (TryHandleSingleInputCommand(txtCodigo.Text.Trim()))
                return true;
            // A submit press that is neither in startup nor in production is still marked handled
            // and does nothing. HandleMultiPartScanAsync is not awaited, so this method returns
            // before the scan finishes.
            if (_multiPartPrepared && !_multiPartStarted)
                HandleMultiPartStartupValidation();
            else if (_multiPartStarted)
                HandleMultiPartScanAsync();
            return true;
        }

        /// <summary>
        /// Side-driven mode creates each side's context when that side's QR is first scanned.
        /// Otherwise the slots already exist, and the QR validates the first matching slot the
        /// current device may use. Every rejected scan clears the input and refocuses it.
        /// </summary>
        private async void HandleMultiPartStartupValidation()
        {
            if (UseSideDrivenMultiPartMode)
            {
                // Preparation happens on the first scan. If it fails, the scan is dropped and
                // nothing else changes.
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
                MultiPartRoleDefinition scannedRole;
                string scannedBaseModel;
                // The role (side) and base model are resolved from the normalized code among the
                // Program.PartesSimultaneas sides.
                if (!MultiPartRoleCatalog.TryResolveRoleFromModel(normalizedStartup, Program.PartesSimultaneas, out scannedRole, out scannedBaseModel))
                {
                    MostrarMensajeTemporal("El QR no corresponde a un lado activo: " + normalizedStartup, 5);
                    txtCodigo.Text = string.Empty;
                    txtCodigo.Focus();
                    return;
                }

                List<int> selectedSlots = GetSelectedMultiSlotIndexes();
                if (!selectedSlots.Contains(scannedRole.SlotIndex))
                {
                    MostrarMensajeTemporal("Ese QR corresponde a un lado no activo: " + scannedRole.RoleCode, 5);
                    txtCodigo.Text = string.Empty;
                    txtCodigo.Focus();
                    return;
                }

                // The device check applies only when a recent raw input device is known. Otherwise
                // input from any device is accepted.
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
                // Scanning a side that is already validated again is rejected.
                if (ctx != null && ctx.StartupValidated)
                {
                    MostrarMensajeTemporal("Ese lado ya fue habilitado: " + BuildMultiSlotRoleName(ctx.SlotIndex) + ".", 4);
                    txtCodigo.Text = string.Empty;
                    txtCodigo.Focus();
                    return;
                }

                // A side seen for the first time is built from its ModeloEstacion entry and loaded
                // from SAP with the overlay. If no WO is found, the context is dropped. A slot
                // blocked for material is still added, because the load returns true.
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

                    bool loadedDynamic = await LoadMultiSlotSapDataAsync(ctx, true);
                    if (!loadedDynamic)
                    {
                        txtCodigo.Text = string.Empty;
                        txtCodigo.Focus();
                        return;
                    }

                    PrepareMultiSlotDefects(ctx);
                    int dfil;
                    int dcol;
                    // ResetBox runs before LoadMultiSlotBoxStateFromDb, so the box state saved in
                    // the database is applied last.
                    CalcularFilasColumnas(ctx.Snp, out dfil, out dcol);
                    ctx.Filas = dfil;
                    ctx.Columnas = dcol;
                    ctx.ResetBox();
                    LoadMultiSlotBoxStateFromDb(ctx);
                    _multiSlots.Add(ctx);
                    // _multiSlots is kept sorted by SlotIndex after each insert.
                    _multiSlots.Sort((left, right) => left.SlotIndex.CompareTo(right.SlotIndex));
                }

                ctx.StartupValidated = true;
                // Side selection is locked as soon as the first side is validated.
                SetMultiSlotSelectionEnabled(false);
                ApplySlotGlobals(ctx);
                RenderMultiSlots();
                UpdateManualQrForSlot(ctx);
                UpdateImpresionManualAvailability();
                txtCodigo.Text = string.Empty;

                // Counts selected sides that have no context yet or are not validated. For
                // example, with sides 1 and 2 selected and only 1 validated, pending is 1.
                int pending = selectedSlots.Count(slotIndex =>
                {
                    RunSlotContext candidate = _multiSlots.FirstOrDefault(slot => slot.SlotIndex == slotIndex);
                    return candidate == null || !candidate.StartupValidated;
                });

                if (pending == 0)
                {
                    // The material timer starts only here, once every selected side is validated.
                    _multiPartStarted = true;
                    StartMultiPartMaterialTimer();
                    btnIniciar.Enabled = false;
                    txtCodigo.Enabled = true;
                    UpdateMultiStatus("Todos los lados activos quedaron habilitados. Produccion lista.");
                    MostrarMensajeTemporal("Todos los QR por lado ya fueron validados.", 3);
                }
                else
                {
                    UpdateMultiStatus("QR validado para " + BuildMultiSlotRoleName(ctx.SlotIndex) + ". Faltan " + pending + " lado(s) por validar.");
                    MostrarMensajeTemporal("QR validado: " + BuildMultiSlotRoleName(ctx.SlotIndex) + ".", 3);
                }

                txtCodigo.Focus();
                return;
            }

            string raw = txtCodigo.Text.Trim();
            string normalized = NormalizeMultiCode(raw);
            // In this mode the slots already exist. A code may match several slots, and the
            // unvalidated one with the lowest SlotIndex that the current device may use is taken.
            List<RunSlotContext> startupMatches = GetDeviceEligibleSlots()
                .Where(s => s.Matches(normalized))
                .Where(s => !s.StartupValidated)
                .OrderBy(s => s.SlotIndex)
                .ToList();
            RunSlotContext slot = startupMatches.FirstOrDefault();

            if (slot == null)
            {
                // The messages tell apart a code that matches a slot already validated or tied to
                // another device from a code that matches no slot at all.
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

            // A single help label is printed only when ShouldPrintMultiSlotHelpVisual accepts the
            // raw scan for this slot.
            if (ShouldPrintMultiSlotHelpVisual(raw, slot))
                await PrintSingleLabelForMultiSlotAsync(slot);

            // Here pending counts every slot in _multiSlots, not a selection, and production
            // starts when none is left.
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
    }
}
