/*
 * Builds the multi-part operator surface. It renders per-slot QR galleries, lays out the scan
 * panel and slot grid for the current window width, and prepares every configured slot before
 * production starts. IniciarMultiParteAsync checks the slot configuration, then loads work-order
 * and material data for each slot through LoadMultiSlotSapDataAsync. That method temporarily
 * overwrites Program statics and restores them afterwards. Partially filled boxes are then
 * recovered from the Reporte table. Preparation sets _multiPartPrepared; once it is set, a later
 * start call only re-prompts for the initial QR scans instead of reloading. _multiSlots,
 * _multiSlotControls, _multiGrid and the Program statics are the state shared across these
 * methods.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using BelreVex.Classes_Modelo_labels;
using BelreVex.Consulta_Altas.SAP;

namespace BelreVex
{
    public partial class MenuOperador
    {
        /// <summary>
        /// Returns null when the catalog has no role for this slot at the current simultaneous-part
        /// count, so callers must be ready for a missing gallery.
        /// </summary>
        private Control CreateMultiSideQrGallery(int slotIndex)
        {
            MultiPartRoleDefinition role = MultiPartRoleCatalog.GetBySlot(Program.PartesSimultaneas, slotIndex);
            if (role == null)
                return null;

            // Each model returned here can become one tile. Slot filtering and blank-code
            // filtering happen in the loop below, so the tile count can be lower than
            // models.Count.
            List<ConsultaModelo.ModeloQrInfo> models = ConsultaModelo.ObtenerModelosBaseEstacionParaQr();
            FlowLayoutPanel gallery = new FlowLayoutPanel
            {
                AutoScroll = true,
                WrapContents = true,
                FlowDirection = FlowDirection.LeftToRight,
                BackColor = Color.FromArgb(48, 48, 48),
                Padding = new Padding(10),
                Tag = "FS_NO_THEME"
            };

            // With no models at all, a single explanatory label is returned in place of an empty
            // gallery. If every model is filtered out later, the gallery is simply left empty.
            if (models.Count == 0)
            {
                gallery.Controls.Add(new Label
                {
                    AutoSize = false,
                    Width = 520,
                    Height = 80,
                    Text = "No hay numeros de parte dados de alta en ModeloEstacion para generar QR.",
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                    ForeColor = Color.Gainsboro,
                    BackColor = Color.Transparent,
                    Margin = new Padding(8),
                    Tag = "FS_NO_THEME"
                });
                return gallery;
            }

            foreach (ConsultaModelo.ModeloQrInfo model in models)
            {
                // Null entries and entries whose normalized code is blank are skipped instead of
                // producing a tile with an empty QR.
                string baseModel = NormalizeMultiCode(model == null ? string.Empty : model.Modelo);
                if (string.IsNullOrWhiteSpace(baseModel))
                    continue;

                // A MultiSlot of 0, or a null model, makes the model appear in every slot's
                // gallery. A positive value restricts it to that slot: a model with MultiSlot 2 is
                // listed only when slotIndex is 2.
                int configuredSlot = model == null ? 0 : model.MultiSlot;
                if (configuredSlot > 0 && configuredSlot != slotIndex)
                    continue;

                // The payload is base model, then role code, then a trailing '$'. For base "ABC"
                // and role code "L" the QR encodes "ABCL$". The '$' is kept in the QR but trimmed
                // wherever the payload is shown as text.
                string payload = baseModel + role.RoleCode + "$";
                gallery.Controls.Add(CreateMultiSideQrTile(
                    baseModel,
                    model == null ? string.Empty : model.Descripcion,
                    payload,
                    role));
            }

            return gallery;
        }

        /// <summary>
        /// Builds one fixed 210x352 tile. Controls sit at absolute positions stacked top to bottom:
        /// the QR image, base model, role code, description and readable payload. Every control is
        /// tagged FS_NO_THEME, like the gallery.
        /// </summary>
        private Control CreateMultiSideQrTile(string baseModel, string descripcion, string payload, MultiPartRoleDefinition role)
        {
            Panel tile = new Panel
            {
                Width = 210,
                Height = 352,
                BackColor = Color.FromArgb(60, 60, 60),
                Margin = new Padding(8),
                Padding = new Padding(8),
                BorderStyle = BorderStyle.FixedSingle,
                Tag = "FS_NO_THEME"
            };

            // The bitmap is generated at 180 pixels to match the box, so Zoom mode does no further
            // scaling. If CreateQrBitmap returns null for a blank payload, the box stays empty.
            PictureBox pictureBox = new PictureBox
            {
                Width = 180,
                Height = 180,
                Location = new Point(QrScrollBarWidth, 10),
                BackColor = tile.BackColor,
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = CreateQrBitmap(payload, 180)
            };

            Label lblBase = new Label
            {
                Text = baseModel,
                Location = new Point(8, 196),
                Size = new Size(192, 28),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Tag = "FS_NO_THEME"
            };

            Label lblRole = new Label
            {
                Text = role.RoleCode,
                Location = new Point(8, 226),
                Size = new Size(192, 24),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                ForeColor = Color.DeepSkyBlue,
                BackColor = Color.Transparent,
                Tag = "FS_NO_THEME"
            };

            // A blank description is replaced by a fixed placeholder so the tile never shows an
            // empty area.
            Label lblDescripcion = new Label
            {
                Text = string.IsNullOrWhiteSpace(descripcion) ? "Sin descripcion" : descripcion.Trim(),
                Location = new Point(8, 252),
                Size = new Size(192, 42),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 9F, FontStyle.Regular),
                ForeColor = Color.WhiteSmoke,
                BackColor = Color.Transparent,
                AutoEllipsis = false,
                Tag = "FS_NO_THEME"
            };

            // Shows the payload without its '$' terminator, matching the picture-box tooltip.
            Label lblPayload = new Label
            {
                Text = payload.TrimEnd('$'),
                Location = new Point(8, 296),
                Size = new Size(192, 40),
                TextAlign = ContentAlignment.TopCenter,
                Font = new Font("Segoe UI", 8.5F, FontStyle.Regular),
                ForeColor = Color.Gainsboro,
                BackColor = Color.Transparent,
                Tag = "FS_NO_THEME"
            };

            // Fitting has to run after each label has its final Size, because AutoFitLabelFont
            // measures against label.Width and label.Height. Each call passes the label's starting
            // size as the maximum and a readable floor as the minimum.
            AutoFitLabelFont(lblBase, 11F, 8F);
            AutoFitLabelFont(lblDescripcion, 9F, 7F);
            AutoFitLabelFont(lblPayload, 8.5F, 7F);

            // The tile tooltip is set only when a real description exists. The description label
            // always gets one, even when it shows the placeholder.
            ToolTip toolTip = new ToolTip();
            if (!string.IsNullOrWhiteSpace(descripcion))
                toolTip.SetToolTip(tile, descripcion);
            toolTip.SetToolTip(pictureBox, payload.TrimEnd('$'));
            toolTip.SetToolTip(lblDescripcion, lblDescripcion.Text);

            // Controls are added only after sizing and tooltips are configured, so the tile is
            // fully built before it is returned.
            tile.Controls.Add(pictureBox);
            tile.Controls.Add(lblBase);
            tile.Controls.Add(lblRole);
            tile.Controls.Add(lblDescripcion);
            tile.Controls.Add(lblPayload);

            return tile;
        }

        /// <summary>
        /// Tries font sizes from maxSize down to minSize in 0.5-point steps and keeps the first
        /// size whose word-wrapped text fits inside the label. For 11 down to 8 that is up to seven
        /// attempts: 11, 10.5, 10, 9.5, 9, 8.5, 8. If none fits, minSize is applied anyway and the
        /// text may overflow. Null or blank labels are left untouched.
        /// </summary>
        private void AutoFitLabelFont(Label label, float maxSize, float minSize)
        {
            if (label == null || string.IsNullOrWhiteSpace(label.Text))
                return;

            float size = maxSize;
            // The label's current style, such as Bold, is kept at every size.
            FontStyle style = label.Font.Style;
            while (size >= minSize)
            {
                // A test font and a Graphics object are created and disposed on each attempt.
                using (Font testFont = new Font(label.Font.FontFamily, size, style))
                using (Graphics graphics = label.CreateGraphics())
                {
                    // Height is unbounded so the measurement reports the full wrapped height,
                    // which is then compared with the label's real height.
                    Size available = new Size(label.Width, int.MaxValue);
                    TextFormatFlags flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak;
                    Size measured = TextRenderer.MeasureText(graphics, label.Text, testFont, available, flags);
                    if (measured.Height <= label.Height && measured.Width <= label.Width)
                    {
                        // A fresh Font is built instead of assigning testFont, because testFont is
                        // disposed when its using block ends.
                        label.Font = new Font(label.Font.FontFamily, size, style);
                        return;
                    }
                }

                size -= 0.5F;
            }

            label.Font = new Font(label.Font.FontFamily, minSize, style);
        }

        /// <summary>
        /// Returns null for a blank payload. Otherwise it returns a square bitmap of the requested
        /// side, generated with error-correction level Q.
        /// </summary>
        private Bitmap CreateQrBitmap(string payload, int pixels)
        {
            if (string.IsNullOrWhiteSpace(payload))
                return null;

            using (QRCoder.QRCodeGenerator qrGenerator = new QRCoder.QRCodeGenerator())
            using (QRCoder.QRCodeData qrCodeData = qrGenerator.CreateQrCode(payload, QRCoder.QRCodeGenerator.ECCLevel.Q))
            using (QRCoder.QRCode qrCode = new QRCoder.QRCode(qrCodeData))
            {
                // Draws 8 pixels per module, with white modules over the background color chosen
                // for _multiInputPanel and the quiet-zone border included. The result is then
                // resampled to exactly pixels by pixels.
                Bitmap baseQr = qrCode.GetGraphic(8, Color.White, GetMenuOperatorQrBackground(_multiInputPanel), true);
                return new Bitmap(baseQr, new Size(pixels, pixels));
            }
        }

        /// <summary>
        /// Does nothing until the panel, the status label and txtCodigo exist. Panels narrower than
        /// 1480 pixels use a compact layout with the scan box on the left. Wider panels put the
        /// scan label, box and hint in a right-hand column.
        /// </summary>
        private void LayoutMultiPartSurface()
        {
            if (_multiInputPanel == null || _multiStatusLabel == null || txtCodigo == null)
                return;

            _multiInputPanel.Left = 8;
            _multiInputPanel.Top = GetMultiPartTop();
            // The panel spans the client width less 8 pixels on each side, but is never narrower
            // than 400.
            _multiInputPanel.Width = Math.Max(400, ClientSize.Width - 16);

            const int panelMargin = 16;
            bool compactLayout = _multiInputPanel.Width < 1480;
            // The selection row appears only in side-driven mode, and only when both of its
            // controls exist. Both controls are hidden otherwise.
            bool showSelectionRow = UseSideDrivenMultiPartMode && _multiSelectionLabel != null && _multiSelectionPanel != null;
            // Compact example: a 1000-pixel panel gives max(280, 720) = 720, capped to 420. Wide
            // example: a 1600-pixel panel gives 1600/4 = 400, which lies inside the 320 to 440
            // range and is kept.
            int inputWidth = compactLayout
                ? Math.Min(420, Math.Max(280, _multiInputPanel.Width - 280))
                : Math.Min(440, Math.Max(320, _multiInputPanel.Width / 4));

            if (_multiSelectionLabel != null)
                _multiSelectionLabel.Visible = showSelectionRow;
            if (_multiSelectionPanel != null)
                _multiSelectionPanel.Visible = showSelectionRow;

            if (compactLayout)
            {
                // The selection row adds 50 pixels of height. The scan label and box below are
                // shifted down by the same 50.
                _multiInputPanel.Height = showSelectionRow ? 188 : 138;
                _multiTitleLabel.SetBounds(10, 8, Math.Max(320, _multiInputPanel.Width - 140), 28);
                _multiRetryButton.SetBounds(Math.Max(10, _multiInputPanel.Width - 110), 8, 95, 34);
                _multiStatusLabel.SetBounds(16, 38, Math.Max(260, _multiInputPanel.Width - 32), 26);
                if (showSelectionRow)
                {
                    _multiSelectionLabel.SetBounds(16, 66, 180, 22);
                    _multiSelectionPanel.SetBounds(16, 88, Math.Max(240, _multiInputPanel.Width - 32), 30);
                }

                int scanLabelTop = showSelectionRow ? 122 : 72;
                int inputTop = showSelectionRow ? 116 : 66;
                _multiScanLabel.SetBounds(16, scanLabelTop, 180, 22);
                txtCodigo.SetBounds(200, inputTop, inputWidth, 49);

                // The hint goes to the right of the scan box when at least 150 pixels remain.
                // Example: a 600-pixel panel gives inputWidth 320, so txtCodigo.Right is 520 and
                // hintWidth is 600 - 530 - 10 = 60. That is too narrow, so the panel grows 20
                // pixels and the hint moves under the box.
                int hintLeft = txtCodigo.Right + 10;
                int hintWidth = _multiInputPanel.Width - hintLeft - 10;
                if (hintWidth >= 150)
                {
                    _multiScanHintLabel.SetBounds(hintLeft, scanLabelTop - 2, hintWidth, 44);
                }
                else
                {
                    _multiInputPanel.Height = showSelectionRow ? 208 : 158;
                    _multiScanHintLabel.SetBounds(200, inputTop + 52, Math.Max(220, _multiInputPanel.Width - 216), 24);
                }
            }
            else
            {
                _multiInputPanel.Height = showSelectionRow ? 146 : 108;
                // Left edge of the right-hand column. For a 1600-pixel panel with inputWidth 400
                // it is 1600 - 400 - 16 = 1184. The status label and retry button are sized to
                // stay left of it.
                int rightX = _multiInputPanel.Width - inputWidth - panelMargin;
                _multiTitleLabel.SetBounds(10, 8, 420, 28);
                _multiStatusLabel.SetBounds(16, 38, Math.Max(360, rightX - 150), 42);
                _multiRetryButton.SetBounds(Math.Max(16, rightX - 112), 34, 95, 34);
                if (showSelectionRow)
                {
                    _multiSelectionLabel.SetBounds(16, 68, 180, 22);
                    _multiSelectionPanel.SetBounds(16, 90, Math.Max(320, rightX - 34), 30);
                }
                _multiScanLabel.SetBounds(rightX, 8, inputWidth, 22);
                txtCodigo.SetBounds(rightX, 30, inputWidth, 49);
                _multiScanHintLabel.SetBounds(rightX, 82, inputWidth, 18);
            }

            // The grid starts 10 pixels below the panel and fills the remaining height, less the
            // footer strip when it is visible. It is never shorter than 260 pixels.
            if (_multiGrid != null)
            {
                int top = _multiInputPanel.Bottom + 10;
                int footerHeight = tlstrpFooter != null && tlstrpFooter.Visible ? tlstrpFooter.Height : 0;
                _multiGrid.SetBounds(8, top, Math.Max(400, ClientSize.Width - 16), Math.Max(260, ClientSize.Height - top - footerHeight - 16));
            }

            // The generic footer placement runs first, and the multi-part version runs last so its
            // position wins. The multi-part version returns early outside multi-part mode.
            PositionFooterMenuButton();
            PositionFooterMenuButtonForMultiPart();
        }

        /// <summary>
        /// Anchors the footer menu button 14 pixels from the left edge, 20 pixels above the footer
        /// strip or the client bottom. Its top is never allowed above y = 8. The button is then
        /// brought to the front so the grid cannot cover it.
        /// </summary>
        private void PositionFooterMenuButtonForMultiPart()
        {
            if (_btnFooterMenu == null || _btnFooterMenu.IsDisposed || !IsMultiPartMode)
                return;

            const int left = 14;
            int footerHeight = tlstrpFooter != null && !tlstrpFooter.IsDisposed ? tlstrpFooter.Height : 0;
            int bottomLimit = ClientSize.Height - footerHeight - 20;
            // When the footer exists, the limit is the smaller of the client-height calculation
            // and the footer's actual Top, each less 20 pixels.
            if (tlstrpFooter != null && !tlstrpFooter.IsDisposed)
                bottomLimit = Math.Min(bottomLimit, tlstrpFooter.Top - 20);

            int top = bottomLimit - _btnFooterMenu.Height;
            _btnFooterMenu.Location = new Point(left, Math.Max(8, top));
            _btnFooterMenu.BringToFront();
        }

        /// <summary>
        /// Places the multi-part panel 8 pixels below the first visible control among
        /// panelProgreso, label21 and a, checked in that order. The result is never less than 48.
        /// </summary>
        private int GetMultiPartTop()
        {
            int minTop = 48;
            if (panelProgreso != null && panelProgreso.Visible)
                return Math.Max(minTop, panelProgreso.Bottom + 8);

            if (label21 != null && label21.Visible)
                return Math.Max(minTop, label21.Bottom + 8);

            if (a != null && a.Visible)
                return Math.Max(minTop, a.Bottom + 8);

            return minTop;
        }

        /// <summary>
        /// Runs only in multi-part mode and only before production has started. Side-driven mode
        /// has its own startup path and returns right after it.
        /// </summary>
        private async Task IniciarMultiParteAsync()
        {
            if (!IsMultiPartMode || _multiPartStarted)
                return;

            if (UseSideDrivenMultiPartMode)
            {
                await IniciarMultiPartePorLadoAsync();
                return;
            }

            // Once preparation has finished, a repeat call does not reload anything. It only
            // re-enables scanning and reminds the operator to scan the initial QRs.
            if (_multiPartPrepared)
            {
                txtCodigo.Enabled = true;
                txtCodigo.Focus();
                UpdateMultiStatus("Aun no inicia produccion. Escanea el QR visible de cada slot para validar el arranque.");
                MostrarMensajeTemporal("Faltan QR iniciales por validar.", 3);
                return;
            }

            // The start button is disabled while loading. The finally block re-enables it whenever
            // preparation did not complete, including early returns and exceptions, so the
            // operator can retry.
            _multiRetryButton.Visible = false;
            btnIniciar.Enabled = false;
            UpdateMultiStatus("Cargando configuracion multi parte...");

            try
            {
                List<RunSlotContext> contexts = new List<RunSlotContext>();
                List<ConsultaModelo.MultiSlotConfig> configs = ConsultaModelo.ObtenerConfiguracionMultiSlot(Program.PartesSimultaneas);
                // The number of configured slots must equal the normalized simultaneous-part count
                // exactly.
                int expectedSlots = Program.NormalizePartesSimultaneas(Program.PartesSimultaneas);
                if (configs.Count != expectedSlots)
                {
                    MostrarMensajeTemporal("Faltan slots configurados en ModeloEstacion para multipart.", 6);
                    UpdateMultiStatus("Configuracion incompleta: faltan slots definidos en ModeloEstacion.");
                    return;
                }

                // Duplicate slot indexes are rejected even when the count matches. For example,
                // two rows both for slot 1 with two slots expected fail here.
                IGrouping<int, ConsultaModelo.MultiSlotConfig> duplicateSlot = configs
                    .GroupBy(c => c.SlotIndex)
                    .FirstOrDefault(g => g.Count() > 1);
                if (duplicateSlot != null)
                {
                    MostrarMensajeTemporal("Hay modelos repetidos en el multi slot " + duplicateSlot.Key + ".", 6);
                    UpdateMultiStatus("Configuracion invalida: slots duplicados.");
                    return;
                }

                // Slots are processed in ascending index order, so contexts, _multiSlots and
                // _multiSlots[0] all begin with the lowest slot.
                foreach (ConsultaModelo.MultiSlotConfig config in configs.OrderBy(c => c.SlotIndex))
                {
                    ConsultaModelo.ModeloEstacionInfo info = config.Info;
                    string modelo = NormalizeMultiCode(info.Modelo);
                    RunSlotContext ctx = new RunSlotContext
                    {
                        SlotIndex = config.SlotIndex,
                        MultiSlot = config.SlotIndex,
                        Modelo = modelo,
                        ModeloCliente = string.IsNullOrWhiteSpace(info.ModeloCliente) ? null : NormalizeMultiCode(info.ModeloCliente),
                        Area = info.Area,
                        Descripcion = info.Descripcion,
                        Snp = info.Snp,
                        PrinterName = Program.GetPrinterForSlot(config.SlotIndex),
                        SinglePrinterName = Program.GetSinglePrinterForSlot(config.SlotIndex),
                        LabelSingle = Program.NormalizeSiNo(info.LabelSingle),
                        Imagen = info.Imagen,
                        EstacionLogica = GetLogicalStationForSlot(config.SlotIndex)
                    };

                    // If any slot has no work order, preparation stops: scanning is disabled and
                    // all slot state and grid controls are cleared. A material shortage does not
                    // stop it; that slot is returned as loaded but blocked.
                    bool loaded = await LoadMultiSlotSapDataAsync(ctx, true);
                    if (!loaded)
                    {
                        txtCodigo.Enabled = false;
                        _multiSlots.Clear();
                        _multiSlotControls.Clear();
                        if (_multiGrid != null)
                            _multiGrid.Controls.Clear();
                        return;
                    }

                    PrepareMultiSlotDefects(ctx);
                    contexts.Add(ctx);
                }

                // All slots must share one SNP, because box rows, columns and counts are kept in
                // lockstep across slots.
                if (contexts.Select(c => c.Snp).Distinct().Count() > 1)
                {
                    MostrarMensajeTemporal("Los SNP no coinciden. Multi partes requiere el mismo SNP en todos los modelos.", 6);
                    return;
                }

                // Each slot gets its grid dimensions from the SNP and an emptied box. Its partial
                // box, if any, is then restored from the database.
                foreach (RunSlotContext ctx in contexts)
                {
                    int f;
                    int c;
                    CalcularFilasColumnas(ctx.Snp, out f, out c);
                    ctx.Filas = f;
                    ctx.Columnas = c;
                    ctx.ResetBox();
                    LoadMultiSlotBoxStateFromDb(ctx);
                }

                // When recovered counts differ between slots, the slots are rendered so the
                // operator can inspect them. Scanning stays disabled and _multiPartPrepared stays
                // false.
                if (contexts.Select(c => c.Conteo).Distinct().Count() > 1)
                {
                    _multiSlots.Clear();
                    _multiSlots.AddRange(contexts);
                    RenderMultiSlots();
                    UpdateImpresionManualAvailability();
                    txtCodigo.Enabled = false;
                    MostrarMensajeTemporal("Los conteos recuperados no coinciden entre modelos. Revisa Reporte/WO antes de escanear.", 7);
                    return;
                }

                // On success the Program-level state comes from the first (lowest) slot. Setting
                // _multiPartPrepared makes the next start call follow the re-prompt branch.
                _multiSlots.Clear();
                _multiSlots.AddRange(contexts);
                RenderMultiSlots();
                ApplySlotGlobals(_multiSlots[0]);
                _multiPartPrepared = true;
                UpdateImpresionManualAvailability();
                btnIniciar.Enabled = true;
                txtCodigo.Enabled = true;
                txtCodigo.Text = "";
                txtCodigo.Focus();
                UpdateMultiStatus("Escanea el QR visible de cada slot para validar el arranque.");
                MostrarMensajeTemporal("Escanea el QR visible de cada slot antes de producir.", 4);
            }
            finally
            {
                if (!_multiPartPrepared)
                    btnIniciar.Enabled = true;
            }
        }

        /// <summary>
        /// Restores a partially filled box for one slot from Reporte. It is skipped without a work
        /// order or a positive SNP. The query reads the newest rows first, at most SNP of them,
        /// whose CodigoQR matches any of four model variants; a missing variant falls back to
        /// Modelo.
        /// </summary>
        private void LoadMultiSlotBoxStateFromDb(RunSlotContext ctx)
        {
            if (ctx == null || string.IsNullOrWhiteSpace(ctx.WO) || ctx.Snp <= 0)
                return;

            try
            {
                List<Registro> registros = new List<Registro>();
                using (MySqlConnection conn = Conexion.ObtenerConexion())
                {
                    conn.Open();
                    string query = @"SELECT CodigoQR, NoLugarEnCaja, numidpart, Fecha, Hora, WorkOrder
                 FROM Reporte
                 WHERE (CodigoQR = @modelo OR CodigoQR = @modeloCliente OR CodigoQR = @baseModelo OR CodigoQR = @configuredModel)
                   AND WorkOrder = @wo
                   AND numestacion = @estacion
                 ORDER BY Id DESC
                 LIMIT @limite";
                    using (MySqlCommand cmd = new MySqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@modelo", ctx.Modelo);
                        cmd.Parameters.AddWithValue("@modeloCliente", string.IsNullOrWhiteSpace(ctx.ModeloCliente) ? ctx.Modelo : ctx.ModeloCliente);
                        cmd.Parameters.AddWithValue("@baseModelo", string.IsNullOrWhiteSpace(ctx.BaseModelo) ? ctx.Modelo : ctx.BaseModelo);
                        cmd.Parameters.AddWithValue("@configuredModel", string.IsNullOrWhiteSpace(ctx.ConfiguredModel) ? ctx.Modelo : ctx.ConfiguredModel);
                        cmd.Parameters.AddWithValue("@wo", ctx.WO);
                        cmd.Parameters.AddWithValue("@estacion", GetSlotStation(ctx));
                        cmd.Parameters.AddWithValue("@limite", ctx.Snp);
                        using (MySqlDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Rows arrive newest first, so box positions should decrease. A
                                // position larger than the previous row's belongs to an earlier
                                // box, so reading stops. Positions 3, 2, 1, 5 keep only 3, 2, 1.
                                int noLugar = reader.GetInt32("NoLugarEnCaja");
                                if (registros.Count > 0 && noLugar > registros.Last().NoLugarEnCaja)
                                    break;

                                registros.Add(new Registro
                                {
                                    NumSerie = reader.IsDBNull(reader.GetOrdinal("CodigoQR")) ? ctx.Modelo : reader.GetString("CodigoQR"),
                                    NoLugarEnCaja = noLugar,
                                    Parametro = reader.IsDBNull(reader.GetOrdinal("numidpart")) ? "" : reader.GetString("numidpart"),
                                    Fecha = reader.IsDBNull(reader.GetOrdinal("Fecha")) ? "" : reader.GetString("Fecha"),
                                    Hora = reader.IsDBNull(reader.GetOrdinal("Hora")) ? "" : reader.GetString("Hora"),
                                    WorkOrder = reader.IsDBNull(reader.GetOrdinal("WorkOrder")) ? "" : reader.GetString("WorkOrder"),
                                    Area = ctx.Area
                                });
                            }
                        }
                    }
                }

                // Reversed into ascending position order, which the sequence check requires.
                registros.Reverse();
                // A gap or wrong start in the recovered positions discards them and starts a new
                // box for the slot.
                if (!TryValidateRecoveredBoxSequence(registros, ctx.Snp, BuildMultiSlotRoleName(ctx.SlotIndex)))
                {
                    ctx.ResetBox();
                    MostrarMensajeTemporal("Conteo previo incompleto detectado en " + BuildMultiSlotRoleName(ctx.SlotIndex) + "; se inicia caja nueva.", 4);
                    return;
                }

                // A partial box restores its rows, its count and the next cell index, and marks
                // the first Conteo cells with state 2. A box that already holds SNP rows is
                // complete, so a new one starts.
                if (registros.Count < ctx.Snp)
                {
                    ctx.RegistrosTemporales.Clear();
                    ctx.RegistrosTemporales.AddRange(registros);
                    ctx.Conteo = registros.Count;
                    ctx.CeldaActual = registros.Count;
                    if (ctx.EstadoCeldas != null)
                    {
                        for (int i = 0; i < ctx.Conteo && i < ctx.EstadoCeldas.Count; i++)
                            ctx.EstadoCeldas[i] = 2;
                    }
                }
                else
                {
                    ctx.ResetBox();
                }
            }
            catch (Exception ex)
            {
                // Any failure while loading is logged and the slot starts with an empty box, not a
                // half-restored one.
                Console.WriteLine("Error al cargar estado multi de caja: " + ex.Message);
                ctx.ResetBox();
            }
        }

        /// <summary>
        /// Accepts an empty list. Otherwise positions must run exactly 1, 2, ... n with n no larger
        /// than snp. Example: [1, 2, 4] fails at index 2, where 3 is expected. A non-positive snp
        /// with rows present also fails.
        /// </summary>
        private bool TryValidateRecoveredBoxSequence(IList<Registro> registros, int snp, string source)
        {
            if (registros == null || registros.Count == 0)
                return true;
            if (snp <= 0)
                return false;
            if (registros.Count > snp)
                return false;

            for (int index = 0; index < registros.Count; index++)
            {
                int expectedNoLugar = index + 1;
                int actualNoLugar = registros[index].NoLugarEnCaja;
                if (actualNoLugar != expectedNoLugar)
                {
                    Console.WriteLine("Conteo recuperado invalido (" + source + "): esperado " + expectedNoLugar + ", recibido " + actualNoLugar + ".");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// With Program.sap other than 1, the slot is marked material-ready without any query.
        /// Otherwise the Program statics are snapshotted, the slot's values are applied for the
        /// duration of the lookups, and the snapshot is restored in finally. Returns false only
        /// when no work order is found; missing or insufficient materials return true with the slot
        /// blocked.
        /// </summary>
        private async Task<bool> LoadMultiSlotSapDataAsync(RunSlotContext ctx, bool showLoading = false)
        {
            if (Program.sap != 1)
            {
                ApplyMultiSlotMaterialState(ctx, true, string.Empty);
                return true;
            }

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
                if (showLoading)
                    openedLoading = ShowMultiPartSapLoading(ctx);

                ApplySlotGlobals(ctx);
                // An empty assembly code is defaulted on the field itself, so later calls see
                // "C001" too.
                if (string.IsNullOrEmpty(codigoEnsamble))
                    codigoEnsamble = "C001";
                // tipoc is 1 when the box type is "SNP ALTERNO", compared case-insensitively, and
                // 0 otherwise.
                int tipoc = string.Equals(_tipoCaja, "SNP ALTERNO", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                // The work-order lookup runs on the thread pool so the UI thread stays responsive.
                // The backflush mode decides which query is used.
                DataTable workOrder = await Task.Run(() => Program.ModoNewBackflushActivo()
                    ? WorkS.ObtenerDatosIxnedorNewBackflushPorNumeroParte(ctx.Modelo, codigoEnsamble, tipoc, true, "", "")
                    : WorkS.ObtenerDatosFiltradosPorNumeroParte(ctx.Modelo, codigoEnsamble, tipoc, true));

                // Only in HIGH or POKAYOKE mode, an empty result is retried once using the client
                // model number.
                if ((workOrder == null || workOrder.Rows.Count == 0) &&
                    !string.IsNullOrWhiteSpace(ctx.ModeloCliente) &&
                    (Program.modo == "HIGH" || Program.modo == "POKAYOKE"))
                {
                    workOrder = await Task.Run(() => Program.ModoNewBackflushActivo()
                        ? WorkS.ObtenerDatosIxnedorNewBackflushPorNumeroParte(ctx.ModeloCliente, codigoEnsamble, tipoc, true, "", "")
                        : WorkS.ObtenerDatosFiltradosPorNumeroParte(ctx.ModeloCliente, codigoEnsamble, tipoc, true));
                }

                if (workOrder == null || workOrder.Rows.Count == 0)
                {
                    MostrarMensajeTemporal("No se encontraron registros de WorkOrder para " + ctx.Modelo, 6);
                    ApplyMultiSlotMaterialState(ctx, false, "Sin WO");
                    return false;
                }

                ctx.DtWorkOrder = workOrder;
                // Program.snp is read here, before the finally block puts the saved value back.
                ctx.Snp = Program.snp;
                ctx.WO = workOrder.Rows[0]["Work Order"].ToString().Trim();
                // RAN is read when backflush mode or olsdos = 1 is active, and only if the column
                // exists and the first row's value is not null.
                if (Program.ModoNewBackflushActivo() && workOrder.Columns.Contains("U_OPTM_RAN") && !workOrder.Rows[0].IsNull("U_OPTM_RAN"))
                    ctx.Ran = workOrder.Rows[0]["U_OPTM_RAN"].ToString().Trim();
                if (Program.olsdos == 1 && workOrder.Columns.Contains("U_OPTM_RAN") && !workOrder.Rows[0].IsNull("U_OPTM_RAN"))
                    ctx.Ran = workOrder.Rows[0]["U_OPTM_RAN"].ToString().Trim();
                // JPH is parsed as a double and rounded to the nearest integer. Unparseable values
                // leave Jph unchanged.
                if (!workOrder.Rows[0].IsNull("JPH"))
                {
                    double jphValue;
                    if (double.TryParse(workOrder.Rows[0]["JPH"].ToString(), out jphValue))
                        ctx.Jph = Convert.ToInt32(Math.Round(jphValue));
                }
                RefreshSlotPlanCounters(ctx, workOrder);
                RefreshSlotBoxCounters(ctx);

                // In FRONTIER, VENTILAS and FINES modes the pallet quantity from the work order is
                // ignored and the SNP is passed in its place.
                int snppallet = Convert.ToInt32(workOrder.Rows[0]["Unid por Pallet"]);
                ctx.DtMaterials = await Task.Run(() =>
                {
                    if (Program.modo == "FRONTIER" || Program.modo == "VENTILAS" ||
                        Program.modo == "FINES")
                        return WorkS.ObtenerDatosPorWorkOrder(ctx.WO, ctx.Snp, ctx.Snp);

                    return WorkS.ObtenerDatosPorWorkOrder(ctx.WO, ctx.Snp, snppallet);
                });

                // Both material failures block only this slot and still return true, so
                // preparation continues for the other slots.
                if (ctx.DtMaterials == null || ctx.DtMaterials.Rows.Count == 0)
                {
                    ApplyMultiSlotMaterialState(ctx, false, "Sin materiales");
                    MostrarMensajeTemporal("No se encontraron materiales para " + ctx.Modelo + ". Solo se bloquea ese slot.", 6);
                    return true;
                }

                if (!WorkS.CheckMaterialsAvailability(ctx.DtMaterials))
                {
                    ApplyMultiSlotMaterialState(ctx, false, "Sin material");
                    MostrarMensajeTemporal("No hay suficiente material para " + ctx.Modelo + ". Solo se bloquea ese slot.", 6);
                    return true;
                }

                ApplyMultiSlotMaterialState(ctx, true, string.Empty);
                return true;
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
                if (openedLoading)
                    CerrarLoading();
            }
        }

        /// <summary>
        /// Returns true only when this call created and showed the loading form, so the caller
        /// closes only a form it opened. An already visible loading form is left as is and false is
        /// returned.
        /// </summary>
        private bool ShowMultiPartSapLoading(RunSlotContext ctx)
        {
            try
            {
                if (loadingForm != null && loadingForm.Visible)
                    return false;

                // The black background combined with a black TransparencyKey makes black areas
                // see-through, leaving only the image visible.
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

                PictureBox loadingPicture = new PictureBox
                {
                    Dock = DockStyle.Fill,
                    SizeMode = PictureBoxSizeMode.StretchImage,
                    Image = BelreVex.Properties.Resources.loge,
                    BackColor = Color.Transparent,
                    Tag = "FS_NO_THEME"
                };

                loadingForm.Controls.Add(loadingPicture);
                loadingForm.Show();
                // DoEvents lets the form paint before the long asynchronous lookups begin.
                Application.DoEvents();
                UpdateMultiStatus("Buscando SAP/material para " + BuildMultiSlotRoleName(ctx == null ? 0 : ctx.SlotIndex) + "...");
                return true;
            }
            catch (Exception ex)
            {
                // A failure to show the form is logged and treated as "not opened", so the load
                // continues without it.
                Console.WriteLine("No se pudo mostrar loading multipart: " + ex.Message);
                return false;
            }
        }
    }
}
