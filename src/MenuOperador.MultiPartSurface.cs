/*
 * Builds and lays out the multi-part operator surface and starts a multi-part run.
 * ConfigureMultiGrid sizes the slot grid. CreateMultiSlotPlaceholder fills each cell, and in
 * side-driven mode each cell gets a gallery of QR tiles, one per base model with the slot's role
 * code appended. LayoutMultiPartSurface places the input panel, scan box and grid to fit the
 * window width. IniciarMultiParteAsync loads the per-slot configuration and builds a
 * RunSlotContext per slot. It checks that slot count, SNP and recovered counts agree, and restores
 * any partly filled box from the Reporte table before scanning or PLC-driven production begins.
 */
using Sharp7;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using QRCoder;

namespace BelreVex
{
    public partial class MenuOperador : Classes_Modelo_labels.BaseScaledForm
    {
        #region Handlers varios visuales / manuales
        /// <summary>
        /// Draws a 1-pixel dark gray frame. Width and height are reduced by one because
        /// DrawRectangle extends one pixel past them, which would push the right and bottom edges
        /// outside the panel.
        /// </summary>
        void MultiInputPanel_Paint(object sender, PaintEventArgs e)
        {
            using (var pen = new Pen(Color.FromArgb(80, 80, 80), 1))
            {
                e.Graphics.DrawRectangle(pen, 0, 0, _multiInputPanel.Width - 1, _multiInputPanel.Height - 1);
            }
        }

        /// <summary>
        /// Uses at most two columns and two rows. For example, 1 part gives 1x1, 2 parts give 2x1
        /// side by side, and 3 or 4 parts give 2x2. Each column and row gets an equal percentage
        /// share.
        /// </summary>
        void ConfigureMultiGrid(int parts)
        {
            // Children and styles are cleared first so repeated calls rebuild the layout instead
            // of stacking extra columns and rows.
            _multiGrid.Controls.Clear();
            _multiGrid.ColumnStyles.Clear();
            _multiGrid.RowStyles.Clear();

            int columns = parts <= 2 ? parts : 2;
            int rows = parts <= 2 ? 1 : 2;
            _multiGrid.ColumnCount = columns;
            _multiGrid.RowCount = rows;

            for (int c = 0; c < columns; c++)
                _multiGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / columns));
            for (int r = 0; r < rows; r++)
                _multiGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / rows));
        }

        /// <summary>
        /// Only delegates to RenderMultiSlots, which does the actual slot rendering.
        /// </summary>
        void RenderMultiPartPlaceholders()
        {
            RenderMultiSlots();
        }

        /// <summary>
        /// Returns a framed panel with a title header and a status body. The body text depends on
        /// the mode: side-driven prepared, side-driven still preparing, or slot mode waiting for
        /// Iniciar.
        /// </summary>
        Control CreateMultiSlotPlaceholder(int slotIndex)
        {
            string title = BuildMultiSlotRoleName(slotIndex);
            string subtitle = UseSideDrivenMultiPartMode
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
                Tag = "FS_NO_THEME"
            };

            var header = new Label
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

            var body = new Label
            {
                Text = subtitle,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                ForeColor = Color.Gainsboro,
                Padding = new Padding(20),
                BackColor = Color.Transparent,
                Tag = "FS_NO_THEME"
            };

            // Only after side-driven preparation does the body shrink to a fixed strip so that the
            // QR gallery can fill the remaining space.
            if (UseSideDrivenMultiPartMode && _multiPartPrepared)
            {
                body.Dock = DockStyle.Top;
                body.Height = 58;

                var qrGallery = CreateMultiSideQrGallery(slotIndex);
                if (qrGallery != null)
                {
                    qrGallery.Dock = DockStyle.Fill;
                    // WinForms docks controls in reverse order of addition, so the Fill gallery is
                    // added first and the header last. The header then takes the top edge, the
                    // body sits under it, and the gallery gets what is left.
                    panel.Controls.Add(qrGallery);
                }

                panel.Controls.Add(body);
                panel.Controls.Add(header);
            }
            else
            {
                panel.Controls.Add(body);
                panel.Controls.Add(header);
            }

            return panel;
        }

        /// <summary>
        /// Returns null when the catalog has no role for this slot under the current
        /// PartesSimultaneas, and the placeholder then shows no gallery. Otherwise it returns a
        /// scrollable, wrapping flow of one tile per eligible base model.
        /// </summary>
        Control CreateMultiSideQrGallery(int slotIndex)
        {
            var role = MultiPartRoleCatalog.GetBySlot(Program.PartesSimultaneas, slotIndex);
            if (role == null) return null;

            var models = ConsultaModelo.ObtenerModelosBaseEstacionParaQr();
            var gallery = new FlowLayoutPanel
            {
                AutoScroll = true,
                WrapContents = true,
                FlowDirection = FlowDirection.LeftToRight,
                BackColor = Color.FromArgb(48, 48, 48),
                Padding = new Padding(10),
                Tag = "FS_NO_THEME"
            };

            // With an empty model list the gallery still returns, holding one explanatory label,
            // so the slot is never left blank.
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

            foreach (var model in models)
            {
                string baseModel = NormalizeMultiCode(model == null ? string.Empty : model.Modelo);
                // Rows whose normalized model code is blank produce no tile.
                if (string.IsNullOrWhiteSpace(baseModel)) continue;
                int rowMultiSlot = model == null ? 0 : model.MultiSlot;
                // A MultiSlot of 0 (or a null row) shows the model in every slot. A positive value
                // restricts it to the matching slot; for example, MultiSlot 2 appears only when
                // slotIndex is 2.
                if (rowMultiSlot > 0 && rowMultiSlot != slotIndex) continue;

                // The scanned payload is the base model, then the role code, then a trailing '$'.
                // For example, base model "ABC" with role code "X" encodes "ABCX$".
                string payload = baseModel + role.RoleCode + "$";
                gallery.Controls.Add(CreateMultiSideQrTile(
                    baseModel,
                    model == null ? string.Empty : model.Descripcion,
                    payload,
                    role
                ));
            }

            return gallery;
        }

        /// <summary>
        /// Builds a fixed 210x352 tile with absolutely positioned children stacked top to bottom:
        /// QR image at 10–190, model at 196, role code at 226, description at 252, and payload text
        /// at 296–336. The 192-pixel label width fits inside the 8-pixel padding.
        /// </summary>
        Control CreateMultiSideQrTile(string baseModel, string descripcion, string payload, MultiPartRoleDefinition role)
        {
            var tile = new Panel
            {
                Width = 210,
                Height = 352,
                BackColor = Color.FromArgb(60, 60, 60),
                Margin = new Padding(8),
                Padding = new Padding(8),
                BorderStyle = BorderStyle.FixedSingle,
                Tag = "FS_NO_THEME"
            };

            var qr = new PictureBox
            {
                Width = 180,
                Height = 180,
                Location = new Point(12, 10),
                BackColor = tile.BackColor,
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = CreateQrBitmap(payload, 180)
            };

            var lblModel = new Label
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

            var lblType = new Label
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

            var lblDescripcion = new Label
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

            var lblPayload = new Label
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

            // Auto-fit runs after the labels have their final size, because fitting measures
            // against label.Width and label.Height. The role label keeps its fixed 10pt font.
            AutoFitLabelFont(lblModel, 11F, 8F);
            AutoFitLabelFont(lblDescripcion, 9F, 7F);
            AutoFitLabelFont(lblPayload, 8.5F, 7F);

            var tooltip = new ToolTip();
            // The whole-tile tooltip is only set when a real description exists. The description
            // label always gets one, showing the fallback if needed.
            if (!string.IsNullOrWhiteSpace(descripcion))
                tooltip.SetToolTip(tile, descripcion);
            tooltip.SetToolTip(qr, payload.TrimEnd('$'));
            tooltip.SetToolTip(lblDescripcion, lblDescripcion.Text);

            tile.Controls.Add(qr);
            tile.Controls.Add(lblModel);
            tile.Controls.Add(lblType);
            tile.Controls.Add(lblDescripcion);
            tile.Controls.Add(lblPayload);
            return tile;
        }

        /// <summary>
        /// Steps the font down in 0.5pt increments from maxSize until the text, word-wrapped at the
        /// label's width, fits both its width and height. If no size fits, minSize is used. For
        /// example, 11 to 8 tries 11, 10.5, 10, 9.5, 9, 8.5 and 8. Since 0.5 is exact in binary,
        /// minSize itself is always tried. Null or blank labels are left unchanged.
        /// </summary>
        void AutoFitLabelFont(Label label, float maxSize, float minSize)
        {
            if (label == null || string.IsNullOrWhiteSpace(label.Text)) return;
            float size = maxSize;
            // The original style is captured once, so bold or regular is kept at every trial size.
            var style = label.Font.Style;

            while (size >= minSize)
            {
                using (var font = new Font(label.Font.FontFamily, size, style))
                using (var graphics = label.CreateGraphics())
                {
                    // An unbounded height lets MeasureText report the full height of the wrapped
                    // text, which is then compared with the label's real height.
                    var bounds = new Size(label.Width, int.MaxValue);
                    var flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak;
                    var measured = TextRenderer.MeasureText(graphics, label.Text, font, bounds, flags);
                    if (measured.Height <= label.Height && measured.Width <= label.Width)
                    {
                        label.Font = new Font(label.Font.FontFamily, size, style);
                        return;
                    }
                }
                size -= 0.5f;
            }

            label.Font = new Font(label.Font.FontFamily, minSize, style);
        }

        /// <summary>
        /// Returns null for a blank payload. Otherwise it encodes with error-correction level Q and
        /// draws 8 pixels per module with quiet zones. Dark modules are drawn in white and light
        /// modules in the background color from GetMenuOperatorQrBackground, so the code appears
        /// light on a darker field.
        /// </summary>
        Bitmap CreateQrBitmap(string payload, int pixels)
        {
            if (string.IsNullOrWhiteSpace(payload)) return null;

            using (var generator = new QRCoder.QRCodeGenerator())
            using (var data = generator.CreateQrCode(payload, QRCoder.QRCodeGenerator.ECCLevel.Q))
            using (var qr = new QRCoder.QRCode(data))
            {
                var bmp = qr.GetGraphic(8, Color.White, GetMenuOperatorQrBackground(_multiInputPanel), true);
                // The module-sized bitmap is rescaled to a pixels-by-pixels square, so every tile
                // image has the same size whatever the QR version.
                return new Bitmap(bmp, new Size(pixels, pixels));
            }
        }

        /// <summary>
        /// Does nothing until the input panel, status label and scan box exist. The panel spans the
        /// client width less 8 pixels on each side, with a minimum of 400, and switches to a
        /// compact layout below 1480 pixels.
        /// </summary>
        void LayoutMultiPartSurface()
        {
            if (_multiInputPanel == null || _multiStatusLabel == null || txtCodigo == null) return;

            _multiInputPanel.Left = 8;
            _multiInputPanel.Top = GetMultiPartTop();
            _multiInputPanel.Width = Math.Max(400, ClientSize.Width - 16);
            int rightMargin = 16;
            bool compactLayout = _multiInputPanel.Width < 1480;
            // The material summary row only appears in side-driven mode and only when both of its
            // controls exist. Each layout reserves extra height for it.
            bool showMaterialSummary = UseSideDrivenMultiPartMode && _multiSelectionLabel != null && _multiSelectionPanel != null;
            // Compact width is the panel width minus 280, clamped to 280–420. Wide width is a
            // quarter of the panel width, clamped to 320–440. For example, a 1200-pixel panel
            // gives 420 and a 1600-pixel panel gives 400.
            int inputWidth = compactLayout
                ? Math.Min(420, Math.Max(280, _multiInputPanel.Width - 280))
                : Math.Min(440, Math.Max(320, _multiInputPanel.Width / 4));

            if (_multiSelectionLabel != null)
                _multiSelectionLabel.Visible = showMaterialSummary;
            if (_multiSelectionPanel != null)
                _multiSelectionPanel.Visible = showMaterialSummary;

            // Compact layout puts the title and retry button on one line with the status below it,
            // then a scan row with the label at x=16 and the input at x=200.
            if (compactLayout)
            {
                _multiInputPanel.Height = showMaterialSummary ? 188 : 138;
                _multiTitleLabel.SetBounds(10, 8, Math.Max(320, _multiInputPanel.Width - 140), 28);
                _multiRetryButton.SetBounds(Math.Max(10, _multiInputPanel.Width - 110), 8, 95, 34);
                _multiStatusLabel.SetBounds(16, 38, Math.Max(260, _multiInputPanel.Width - 32), 26);
                if (showMaterialSummary)
                {
                    _multiSelectionLabel.SetBounds(16, 66, 180, 22);
                    _multiSelectionPanel.SetBounds(16, 88, Math.Max(240, _multiInputPanel.Width - 32), 30);
                }

                int scanLabelTop = showMaterialSummary ? 122 : 72;
                int inputTop = showMaterialSummary ? 116 : 66;
                _multiScanLabel.SetBounds(16, scanLabelTop, 180, 22);
                txtCodigo.SetBounds(200, inputTop, inputWidth, 49);

                int hintLeft = txtCodigo.Right + 10;
                int hintWidth = _multiInputPanel.Width - hintLeft - 10;
                // The hint goes right of the input when at least 150 pixels remain. For example,
                // at an 800-pixel width the input ends at 620, which leaves 160. At 700 only 60
                // remain, so the hint moves under the input and the panel grows 20 pixels taller.
                if (hintWidth >= 150)
                {
                    _multiScanHintLabel.SetBounds(hintLeft, scanLabelTop - 2, hintWidth, 44);
                }
                else
                {
                    _multiInputPanel.Height = showMaterialSummary ? 208 : 158;
                    _multiScanHintLabel.SetBounds(200, inputTop + 52, Math.Max(220, _multiInputPanel.Width - 216), 24);
                }
            }
            else
            {
                // Wide layout right-aligns the scan column 16 pixels from the edge, with status
                // and retry to its left. At a 1600-pixel width, inputLeft is 1184, the status is
                // 1034 pixels wide and retry sits at x=1072.
                _multiInputPanel.Height = showMaterialSummary ? 146 : 108;
                int inputLeft = _multiInputPanel.Width - inputWidth - rightMargin;
                _multiTitleLabel.SetBounds(10, 8, 420, 28);
                _multiStatusLabel.SetBounds(16, 38, Math.Max(360, inputLeft - 150), 42);
                _multiRetryButton.SetBounds(Math.Max(16, inputLeft - 112), 34, 95, 34);
                if (showMaterialSummary)
                {
                    _multiSelectionLabel.SetBounds(16, 68, 180, 22);
                    _multiSelectionPanel.SetBounds(16, 90, Math.Max(320, inputLeft - 34), 30);
                }

                _multiScanLabel.SetBounds(inputLeft, 8, inputWidth, 22);
                txtCodigo.SetBounds(inputLeft, 30, inputWidth, 49);
                _multiScanHintLabel.SetBounds(inputLeft, 82, inputWidth, 18);
            }

            if (_multiGrid != null)
            {
                // The grid starts 10 pixels below the input panel. Its height leaves room for the
                // footer when visible plus a 16-pixel margin, with a minimum of 260.
                int gridTop = _multiInputPanel.Bottom + 10;
                int footerHeight = tlstrpFooter != null && tlstrpFooter.Visible ? tlstrpFooter.Height : 0;
                _multiGrid.SetBounds(8, gridTop, Math.Max(400, ClientSize.Width - 16), Math.Max(260, ClientSize.Height - gridTop - footerHeight - 16));
            }

            // The generic footer placement runs first. The multi-part version then overrides it,
            // but only in multi-part mode, because it returns immediately otherwise.
            PositionFooterMenuButton();
            PositionFooterMenuButtonForMultiPart();
        }

        /// <summary>
        /// Puts the footer menu button at x=14 with its bottom edge 20 pixels above the footer's
        /// top, or 20 pixels above the client bottom less the footer height, whichever is higher.
        /// Its top never goes above y=8, and it is brought to the front so the slot grid cannot
        /// cover it.
        /// </summary>
        void PositionFooterMenuButtonForMultiPart()
        {
            if (_btnFooterMenu == null || _btnFooterMenu.IsDisposed) return;
            if (!IsMultiPartMode) return;

            int left = 14;
            int footerHeight = tlstrpFooter == null || tlstrpFooter.IsDisposed ? 0 : tlstrpFooter.Height;
            int top = ClientSize.Height - footerHeight - 20;
            if (tlstrpFooter != null && !tlstrpFooter.IsDisposed)
                top = Math.Min(top, tlstrpFooter.Top - 20);
            int centeredTop = top - _btnFooterMenu.Height;
            _btnFooterMenu.Location = new Point(left, Math.Max(8, centeredTop));
            _btnFooterMenu.BringToFront();
        }

        /// <summary>
        /// Takes the bottom of the first visible control in the order panelProgreso, label21, a,
        /// and adds an 8-pixel gap. The result is never less than 48, so the default of 40
        /// effectively becomes 48.
        /// </summary>
        int GetMultiPartTop()
        {
            int top = 40;
            if (panelProgreso != null && panelProgreso.Visible)
                top = panelProgreso.Bottom + 8;
            else if (label21 != null && label21.Visible)
                top = label21.Bottom + 8;
            else if (a != null && a.Visible)
                top = a.Bottom + 8;

            return Math.Max(48, top);
        }

        /// <summary>
        /// Does nothing outside multi-part mode or once started, and side-driven mode has its own
        /// start path. A second press after preparation in slot mode only reminds the operator to
        /// scan the startup QR codes.
        /// </summary>
        async System.Threading.Tasks.Task IniciarMultiParteAsync()
        {
            if (!IsMultiPartMode || _multiPartStarted) return;

            if (UseSideDrivenMultiPartMode)
            {
                await IniciarMultiPartePorLadoAsync();
                return;
            }

            if (_multiPartPrepared)
            {
                txtCodigo.Enabled = true;
                txtCodigo.Focus();
                UpdateMultiStatus("Aun no inicia produccion. Escanea el QR visible de cada slot para validar el arranque.");
                MostrarMensajeTemporal("Faltan QR iniciales por validar.", 3);
                return;
            }

            // Start stays disabled while loading. The finally block re-enables it on any early
            // return or exception that leaves the run unprepared.
            _multiRetryButton.Visible = false;
            btnIniciar.Enabled = false;
            UpdateMultiStatus("Cargando configuracion multi parte...");

            try
            {
                var contexts = new System.Collections.Generic.List<RunSlotContext>();
                var configs = ConsultaModelo.ObtenerConfiguracionMultiSlot(Program.PartesSimultaneas);
                int expectedSlots = Program.NormalizePartesSimultaneas(Program.PartesSimultaneas);
                // There must be exactly one configuration row per expected slot. For example, with
                // 2 simultaneous parts, 1 or 3 rows abort the start.
                if (configs.Count != expectedSlots)
                {
                    MostrarMensajeTemporal($"Faltan slots configurados en ModeloEstacion para multipart.", 6);
                    UpdateMultiStatus("Configuracion incompleta: faltan slots definidos en ModeloEstacion.");
                    return;
                }

                // Even when the count matches, two rows can share a slot index, which would leave
                // another slot without a model. The start is rejected in that case.
                var duplicateSlot = configs.GroupBy(c => c.SlotIndex).FirstOrDefault(g => g.Count() > 1);
                if (duplicateSlot != null)
                {
                    MostrarMensajeTemporal($"Hay modelos repetidos en el multi slot {duplicateSlot.Key}.", 6);
                    UpdateMultiStatus("Configuracion invalida: slots duplicados.");
                    return;
                }

                // Slots are built in ascending SlotIndex, so contexts and later _multiSlots are
                // ordered by slot.
                foreach (var config in configs.OrderBy(c => c.SlotIndex))
                {
                    var info = config.Info;
                    string modelo = NormalizeMultiCode(info.Modelo);
                    var ctx = new RunSlotContext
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

                    // If SAP data fails to load for any slot, all slot state and grid children are
                    // cleared and scanning is disabled. No partial run is kept.
                    bool loaded = await LoadMultiSlotSapDataAsync(ctx, true);
                    if (!loaded)
                    {
                        txtCodigo.Enabled = false;
                        _multiSlots.Clear();
                        _multiSlotControls.Clear();
                        if (_multiGrid != null) _multiGrid.Controls.Clear();
                        return;
                    }

                    PrepareMultiSlotDefects(ctx);
                    contexts.Add(ctx);
                }

                // Every slot must share the same SNP, because the box grids and counts are
                // compared slot against slot. If they differ, the start stops before any slot is
                // stored.
                if (contexts.Select(c => c.Snp).Distinct().Count() > 1)
                {
                    MostrarMensajeTemporal("Los SNP no coinciden. Multi partes requiere el mismo SNP en todos los modelos.", 6);
                    return;
                }

                foreach (var ctx in contexts)
                {
                    int filas;
                    int columnas;
                    // Grid dimensions are derived from SNP. The box is reset before the database
                    // recovery so that recovery starts from empty cells.
                    CalcularFilasColumnas(ctx.Snp, out filas, out columnas);
                    ctx.Filas = filas;
                    ctx.Columnas = columnas;
                    ctx.ResetBox();
                    LoadMultiSlotBoxStateFromDb(ctx);
                }

                // If the recovered counts differ between slots, the slots are still rendered so
                // the operator can inspect them, but scanning stays off. Because
                // _multiPartPrepared is not set, the finally block re-enables Iniciar.
                if (contexts.Select(c => c.Conteo).Distinct().Count() > 1)
                {
                    _multiSlots.Clear();
                    _multiSlots.AddRange(contexts);
                    RenderMultiSlots();
                    wo.Enabled = true;
                    ShowMultiPartMaterialDetails();
                    UpdateImpresionManualAvailability();
                    txtCodigo.Enabled = false;
                    MostrarMensajeTemporal("Los conteos recuperados no coinciden entre modelos. Revisa Reporte/WO antes de escanear.", 7);
                    return;
                }

                _multiSlots.Clear();
                _multiSlots.AddRange(contexts);
                RenderMultiSlots();
                wo.Enabled = true;
                ShowMultiPartMaterialDetails();
                // Form-wide values are taken from the first context, which has the lowest slot
                // index.
                ApplySlotGlobals(_multiSlots[0]);
                _multiPartPrepared = true;
                UpdateImpresionManualAvailability();

                // In Alvitor mode no startup QR scan is needed: every slot is marked validated,
                // the pair counters and previous M20/M21 flags are cleared, the material timer
                // starts and plcrs7 is called. Manual scan input and Iniciar are left disabled.
                if (IsAlvitorMultiPartMode)
                {
                    foreach (var slot in _multiSlots)
                        slot.StartupValidated = true;
                    _multiPartStarted = true;
                    _alvitorPairsQueued = 0;
                    _alvitorPairProcessing = false;
                    pendientesM20Alvitor = 0;
                    pendientesM21Alvitor = 0;
                    m20Anterior = false;
                    m21AnteriorAlvitor = false;
                    StartMultiPartMaterialTimer();
                    btnIniciar.Enabled = false;
                    txtCodigo.Enabled = false;
                    txtCodigo.Text = string.Empty;
                    plcrs7();
                    RenderMultiSlots();
                    UpdateAlvitorDependentMaterialStatus();
                }
                else
                {
                    // In other modes the run is only prepared. Scanning is enabled so that each
                    // slot's startup QR can be validated before production.
                    btnIniciar.Enabled = true;
                    txtCodigo.Enabled = true;
                    txtCodigo.Text = "";
                    txtCodigo.Focus();
                    UpdateMultiStatus("Escanea el QR visible de cada slot para validar el arranque.");
                    MostrarMensajeTemporal("Escanea el QR visible de cada slot antes de producir.", 4);
                }
            }
            finally
            {
                if (!_multiPartPrepared)
                    btnIniciar.Enabled = true;
            }
        }

        /// <summary>
        /// Restores a partly filled box for one slot from the Reporte table. It needs a work order
        /// and a positive SNP. It reads at most SNP rows for this work order and station, newest
        /// first, matching any of the slot's model codes.
        /// </summary>
        void LoadMultiSlotBoxStateFromDb(RunSlotContext ctx)
        {
            if (ctx == null || string.IsNullOrWhiteSpace(ctx.WO) || ctx.Snp <= 0) return;

            try
            {
                var registros = new List<Registro>();
                using (MySqlConnection conexion = Conexion.ObtenerConexion())
                {
                    conexion.Open();
                    string consulta = @"SELECT CodigoQR, NoLugarEnCaja, numidpart, Fecha, Hora, WorkOrder
                 FROM Reporte
                 WHERE (CodigoQR = @modelo OR CodigoQR = @modeloCliente OR CodigoQR = @baseModelo OR CodigoQR = @configuredModel)
                   AND WorkOrder = @wo
                   AND numestacion = @estacion
                 ORDER BY Id DESC
                 LIMIT @limite";
                    using (var cmd = new MySqlCommand(consulta, conexion))
                    {
                        cmd.Parameters.AddWithValue("@modelo", ctx.Modelo);
                        // Blank alternate codes fall back to Modelo, so every OR branch of the
                        // query gets a real value.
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
                                int noLugar = reader.GetInt32("NoLugarEnCaja");
                                // Going from newest to oldest, the box positions should keep
                                // falling. A larger position means the row belongs to an earlier
                                // box, so reading stops. For example, with SNP 10 the positions 3,
                                // 2, 1, 10, 9 keep only 3, 2 and 1.
                                if (registros.Count > 0 && noLugar > registros.Last().NoLugarEnCaja)
                                {
                                    break;
                                }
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

                // Reversing puts the kept rows oldest first, so position i+1 should sit at index
                // i, which the validation checks.
                registros.Reverse();
                if (!TryValidateRecoveredBoxSequence(registros, ctx.Snp, BuildMultiSlotRoleName(ctx.SlotIndex)))
                {
                    ctx.ResetBox();
                    MostrarMensajeTemporal($"Conteo previo incompleto detectado en {BuildMultiSlotRoleName(ctx.SlotIndex)}; se inicia caja nueva.", 4);
                    return;
                }
                // A recovered run that already reaches SNP is a finished box, so the slot starts a
                // new empty box instead.
                if (registros.Count >= ctx.Snp)
                {
                    ctx.ResetBox();
                    return;
                }

                ctx.RegistrosTemporales.Clear();
                ctx.RegistrosTemporales.AddRange(registros);
                // Count and current cell both equal the number of recovered rows. For example, 3
                // rows mark cells 0–2 with state 2 and the next scan goes to cell 3.
                ctx.Conteo = registros.Count;
                ctx.CeldaActual = registros.Count;
                if (ctx.EstadoCeldas != null)
                {
                    for (int i = 0; i < ctx.Conteo && i < ctx.EstadoCeldas.Count; i++)
                        ctx.EstadoCeldas[i] = 2;
                }
            }
            catch (Exception ex)
            {
                // Any database or read error is logged to the console and the slot falls back to
                // an empty box rather than aborting the start.
                Console.WriteLine("Error al cargar estado multi de caja: " + ex.Message);
                ctx.ResetBox();
            }
        }

        /// <summary>
        /// An empty or null list is valid. Otherwise SNP must be positive, the list cannot exceed
        /// SNP, and positions must run 1, 2, 3 and so on with no gap. For example, 1, 2, 4 fails at
        /// index 2 because 3 was expected.
        /// </summary>
        bool TryValidateRecoveredBoxSequence(IList<Registro> registros, int snp, string source)
        {
            if (registros == null || registros.Count == 0) return true;
            if (snp <= 0) return false;
            if (registros.Count > snp) return false;
            for (int i = 0; i < registros.Count; i++)
            {
                int expected = i + 1;
                int actual = registros[i].NoLugarEnCaja;
                if (actual != expected)
                {
                    Console.WriteLine($"Conteo recuperado invalido ({source}): esperado {expected}, recibido {actual}.");
                    return false;
                }
            }
            return true;
        }

        #endregion

    }   // ← class
}
