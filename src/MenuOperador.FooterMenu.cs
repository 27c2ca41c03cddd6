using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using BelreVex.Classes_Modelo_labels;
using QRCoder;

namespace BelreVex
{
    /// <summary>
    /// The footer menu's helpers: the QR command panel (one row per command, each with the
    /// "FS:MENU:&lt;command&gt;" QR the scanner reads), its auto-scroll, the menu button's place,
    /// and the commands that have no footer handler of their own.
    /// </summary>
    public partial class MenuOperador
    {
        private int _listHistorialCompactadoPor;

        private void RefreshFooterQrMenuItems()
        {
            if (_footerQrMenuPanel == null) return;
            // Auto-scroll is stopped before rows are cleared, so the timer can't scroll a panel
            // that is being rebuilt.
            StopFooterQrMenuAutoScroll();
            _footerQrMenuPanel.SuspendLayout();
            try
            {
                // AutoScrollPosition must be at zero before adding rows. With a scrolled panel,
                // the y locations would be taken relative to the shifted origin.
                ResetFooterQrMenuScroll();
                _footerQrMenuPanel.AutoScrollMinSize = Size.Empty;
                while (_footerQrMenuPanel.Controls.Count > 0)
                {
                    Control oldRow = _footerQrMenuPanel.Controls[0];
                    // Row images (QR and icon) are the row's own bitmaps.
                    foreach (Control child in oldRow.Controls)
                    {
                        if (!(child is PictureBox pic) || pic.Image == null) continue;
                        Image img = pic.Image;
                        pic.Image = null;
                        img.Dispose();
                    }
                    oldRow.Dispose();
                }

                int y = 8;
                AddFooterQrMenuRow("Iniciar", "INICIAR", btnIniciar, ref y);
                AddFooterQrMenuRow("Reiniciar corrida", "REINICIAR", btnIngeniero, ref y);
                AddFooterQrMenuRow("Detalles WO", "DETALLESWO", wo, ref y);
                AddFooterQrMenuRow("Resumen", "RESUMEN", operador, ref y);
                AddFooterQrMenuRow("IMPRIMIR ETIQ INDIV", "IMPRIMIR", imp, ref y);
                AddFooterQrMenuRow("Reimprimir WO", "REIMPRIMIR", impresionbtn, ref y);
                AddFooterQrMenuRow("Actualizar SAP", "ACTUALIZAR", refreshbtn, ref y);
                AddFooterQrMenuRow("WO abiertas", "WOABIERTAS", btnWOP, ref y);
                AddFooterQrMenuRow("Eficiencia", "EFICIENCIA", btnEnsamble, ref y);
                AddFooterQrMenuRow("Capturar", "CAPTURAR", btnCapturar, ref y);
                // The Zebra row appears only when its button exists.
                if (_btnZebraMonitor != null) AddFooterQrMenuRow("Zebra status", "ZEBRASTATUS", _btnZebraMonitor, ref y);
                // The QA row uses the same condition as FooterMenu_Opening, so the QR panel and
                // the context menu agree.
                if (IsQaSinglePartFlow()) AddFooterQrMenuRow("Cambiar calidad", "CAMBIARCALIDAD", _footerChangeQaItem, ref y);
                AddFooterQrMenuRow("Cerrar operador", "CERRAR", btnCancelar, ref y);
                // A null source item marks the row that only closes the panel.
                AddFooterQrMenuRow("Cerrar menu", "CLOSE", null, ref y);

                // y is the running bottom of the last row. The extra 56 px lets the last row
                // scroll fully into view above the panel edge.
                _footerQrMenuPanel.AutoScrollMinSize = new Size(0, y + 56);
                ResetFooterQrMenuScroll();
            }
            finally
            {
                // false skips an immediate layout pass, because the rows are placed at absolute
                // positions.
                _footerQrMenuPanel.ResumeLayout(false);
            }
        }

        private void ResetFooterQrMenuScroll()
        {
            if (_footerQrMenuPanel == null) return;
            _footerQrMenuPanel.AutoScrollPosition = Point.Empty;
            // The 18-tick pause holds the top rows still before auto-scroll begins. Direction 1
            // starts it scrolling downward.
            _footerQrMenuScrollPauseTicks = 18;
            _footerQrMenuScrollDirection = 1;
        }

        /// <summary>
        /// One row: the command's QR, its text and the footer item's icon. A disabled source
        /// item gives a dimmed row whose click does nothing; the scanned QR then reaches
        /// ExecuteFooterMenuCommand, which refuses it the same way.
        /// </summary>
        private void AddFooterQrMenuRow(string text, string command, ToolStripItem sourceItem, ref int y)
        {
            bool enabled = sourceItem == null || sourceItem.Enabled;
            Color rowColor = enabled ? Color.FromArgb(21, 76, 107) : Color.FromArgb(11, 24, 33);
            int width = Math.Max(200, _footerQrMenuPanel.ClientSize.Width - 16 - SystemInformation.VerticalScrollBarWidth);

            Panel row = new Panel { Location = new Point(8, y), Size = new Size(width, 96), BackColor = rowColor, Cursor = Cursors.Hand };
            PictureBox qr = new PictureBox
            {
                Image = GenerateFooterMenuQr("FS:MENU:" + command, true, rowColor, !enabled),
                Location = new Point(6, 6),
                Size = new Size(84, 84),
                SizeMode = PictureBoxSizeMode.Zoom
            };
            Label label = new Label
            {
                Text = text,
                Location = new Point(98, 6),
                Size = new Size(width - 150, 84),
                ForeColor = enabled ? Color.White : Color.FromArgb(82, 96, 104),
                Font = new Font("Microsoft Sans Serif", 13f, FontStyle.Bold, GraphicsUnit.Point, 0),
                TextAlign = ContentAlignment.MiddleLeft
            };
            row.Controls.Add(qr);
            row.Controls.Add(label);
            if (sourceItem != null && sourceItem.Image != null)
            {
                row.Controls.Add(new PictureBox
                {
                    Image = BuildFooterMenuIcon(sourceItem.Image, enabled),
                    Location = new Point(width - 46, 30),
                    Size = new Size(36, 36),
                    SizeMode = PictureBoxSizeMode.Zoom
                });
            }

            EventHandler click = (s, e) => ExecuteFooterMenuCommand(command);
            row.Click += click;
            foreach (Control child in row.Controls) child.Click += click;
            _footerQrMenuPanel.Controls.Add(row);
            y += row.Height + 8;
        }

        /// <summary>
        /// Runs a footer command by its key (the QR rows and "FS:MENU:&lt;cmd&gt;" scans). "CLOSE"
        /// only hides the panel; any other key clicks the footer item bound to it, unless that item
        /// is disabled.
        /// </summary>
        private void ExecuteFooterMenuCommand(string command)
        {
            string key = (command ?? string.Empty).Trim().ToUpperInvariant();
            if (key == "CLOSE" || key == "CERRARMENU")
            {
                HideFooterQrMenu();
                return;
            }

            ToolStripItem item;
            if (!_footerMenuCommandBindings.TryGetValue(key, out item) || item == null)
            {
                MostrarMensajeTemporal("Comando de menu no reconocido: " + key, 3);
                return;
            }

            // Cambiar calidad has no footer button, so its state is the flow's, as in
            // FooterMenu_Opening.
            bool enabled = ReferenceEquals(item, _footerChangeQaItem) ? IsQaSinglePartFlow() : item.Enabled;
            if (!enabled)
            {
                MostrarMensajeTemporal("Opcion no disponible: " + key, 3);
                return;
            }

            HideFooterQrMenu();
            item.PerformClick();
        }

        /// <summary>
        /// Light modules on the given background (the menu button and the rows are dark), or dark
        /// on it when lightModules is false. A disabled command's QR is drawn dimmed.
        /// </summary>
        private Image GenerateFooterMenuQr(string payload, bool lightModules, Color background, bool disabled)
        {
            Color modules = lightModules ? Color.White : Color.Black;
            if (disabled) modules = Color.FromArgb(82, 96, 104);
            using (QRCodeGenerator generator = new QRCodeGenerator())
            using (QRCodeData data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M))
            using (QRCode code = new QRCode(data))
            {
                return code.GetGraphic(6, modules, background, true);
            }
        }

        /// <summary>
        /// A 32 px copy of the footer item's icon, drawn at a third of its opacity when the item
        /// is disabled.
        /// </summary>
        private Image BuildFooterMenuIcon(Image source, bool enabled)
        {
            if (source == null) return null;
            Bitmap icon = new Bitmap(32, 32);
            using (Graphics g = Graphics.FromImage(icon))
            using (ImageAttributes attributes = new ImageAttributes())
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                if (!enabled)
                    attributes.SetColorMatrix(new ColorMatrix { Matrix33 = 0.35f });
                g.DrawImage(source, new Rectangle(0, 0, 32, 32), 0, 0, source.Width, source.Height, GraphicsUnit.Pixel, attributes);
            }
            return icon;
        }

        private void StartFooterQrMenuAutoScroll()
        {
            if (_footerQrMenuScrollTimer == null)
            {
                _footerQrMenuScrollTimer = new Timer { Interval = 60 };
                _footerQrMenuScrollTimer.Tick += FooterQrMenuScrollTimer_Tick;
            }
            _footerQrMenuScrollTimer.Start();
        }

        private void StopFooterQrMenuAutoScroll()
        {
            if (_footerQrMenuScrollTimer != null) _footerQrMenuScrollTimer.Stop();
        }

        /// <summary>
        /// Scrolls 2 px per tick and turns round at each end after the same 18-tick pause the
        /// reset gives the top.
        /// </summary>
        private void FooterQrMenuScrollTimer_Tick(object sender, EventArgs e)
        {
            if (_footerQrMenuPanel == null || _footerQrMenuPanel.IsDisposed || !_footerQrMenuPanel.Visible)
            {
                StopFooterQrMenuAutoScroll();
                return;
            }
            if (_footerQrMenuScrollPauseTicks > 0)
            {
                _footerQrMenuScrollPauseTicks--;
                return;
            }

            int max = Math.Max(0, _footerQrMenuPanel.DisplayRectangle.Height - _footerQrMenuPanel.ClientSize.Height);
            if (max == 0) return;
            int current = -_footerQrMenuPanel.AutoScrollPosition.Y;
            int next = Math.Max(0, Math.Min(max, current + 2 * _footerQrMenuScrollDirection));
            _footerQrMenuPanel.AutoScrollPosition = new Point(0, next);
            if (next == 0 || next == max)
            {
                _footerQrMenuScrollDirection = -_footerQrMenuScrollDirection;
                _footerQrMenuScrollPauseTicks = 18;
            }
        }

        /// <summary>
        /// Bottom-left corner, 14 px in, above the footer strip when it is shown. An open QR panel
        /// follows the button.
        /// </summary>
        private void PositionFooterMenuButton()
        {
            if (_btnFooterMenu == null || _btnFooterMenu.IsDisposed) return;
            int footerHeight = tlstrpFooter != null && !tlstrpFooter.IsDisposed && tlstrpFooter.Visible ? tlstrpFooter.Height : 0;
            int top = Math.Max(14, ClientSize.Height - footerHeight - _btnFooterMenu.Height - 14);
            _btnFooterMenu.Location = new Point(14, top);
            _btnFooterMenu.BringToFront();

            if (_footerQrMenuPanel != null && !_footerQrMenuPanel.IsDisposed && _footerQrMenuPanel.Visible)
            {
                ResizeFooterQrMenuPanel();
                _footerQrMenuPanel.Location = new Point(Math.Max(8, _btnFooterMenu.Left), Math.Max(8, _btnFooterMenu.Top - _footerQrMenuPanel.Height - 6));
                _footerQrMenuPanel.BringToFront();
            }
        }

        /// <summary>
        /// Hands focus back to the scanner input: the box-closing field while it is waiting,
        /// otherwise the single input.
        /// </summary>
        private void FocusScannerAfterFooterMenu()
        {
            if (IsDisposed) return;
            if (txtCodigoWO != null && txtCodigoWO.Visible && txtCodigoWO.Enabled && txtCodigoWO.CanFocus)
            {
                txtCodigoWO.Focus();
                return;
            }
            FocusSingleInput();
        }

        /// <summary>
        /// Replaces the quality inspector of the running QA flow. The new nómina is asked and
        /// checked as at login (must exist and differ from the operator's).
        /// </summary>
        private void CambiarOperadorCalidad()
        {
            if (!IsQaSinglePartFlow()) return;
            string nominaCalidad, nombreCalidad;
            if (!Login.SolicitarNominaCalidad(this, out nominaCalidad, out nombreCalidad))
            {
                FocusScannerAfterFooterMenu();
                return;
            }

            Program.nominaCalidad = nominaCalidad;
            BelreVex.Services.SystemEventLogService.Info("OPERADOR", "MenuOperador", "CAMBIO_CALIDAD",
                "Calidad cambiada a " + nominaCalidad + " " + (nombreCalidad ?? ""));
            MostrarMensajeTemporal("Calidad: " + (nombreCalidad ?? nominaCalidad), 3);
            FocusScannerAfterFooterMenu();
        }

        private async void btnLimpiarCola_Click(object sender, EventArgs e)
        {
            await SpoolerTastks.ReiniciarColaConRecuperacionAsync();
            FocusScannerAfterFooterMenu();
        }

        /// <summary>
        /// While the single-label QR shows, it takes the bottom of the history column and the
        /// history gives up that height; when the QR hides, the history gets it back.
        /// </summary>
        private void LayoutPrinterSingleQrAndCompactHistory()
        {
            if (listHistorial == null || qrsinglelabel == null) return;
            if (qrsinglelabel.Visible)
            {
                int size = Math.Min(260, listHistorial.Width);
                if (_listHistorialCompactadoPor == 0)
                {
                    _listHistorialCompactadoPor = size + 8;
                    listHistorial.Height = Math.Max(60, listHistorial.Height - _listHistorialCompactadoPor);
                }
                qrsinglelabel.SetBounds(listHistorial.Left + (listHistorial.Width - size) / 2, listHistorial.Bottom + 8, size, size);
            }
            else if (_listHistorialCompactadoPor > 0)
            {
                listHistorial.Height += _listHistorialCompactadoPor;
                _listHistorialCompactadoPor = 0;
            }
        }

        /// <summary>
        /// The history shows one row per piece (date, time): dark rows, full-row selection, and
        /// the two columns sharing the list's width.
        /// </summary>
        private void ApplyListHistorialBusinessStyle()
        {
            if (listHistorial == null) return;
            listHistorial.View = View.Details;
            listHistorial.FullRowSelect = true;
            listHistorial.GridLines = true;
            listHistorial.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            listHistorial.BackColor = Color.FromArgb(18, 52, 74);
            listHistorial.ForeColor = Color.White;
            listHistorial.Font = new Font("Arial", 13, FontStyle.Bold);
            if (listHistorial.Columns.Count == 0)
            {
                listHistorial.Columns.Add("Fecha", 100, HorizontalAlignment.Center);
                listHistorial.Columns.Add("Hora", 100, HorizontalAlignment.Center);
            }
            listHistorial.Resize += (s, e) => AjustarColumnasListHistorial();
            AjustarColumnasListHistorial();
        }

        private void AjustarColumnasListHistorial()
        {
            if (_resizingListHistorialColumns || listHistorial.Columns.Count == 0) return;
            _resizingListHistorialColumns = true;
            try
            {
                int width = (listHistorial.ClientSize.Width - 4) / listHistorial.Columns.Count;
                foreach (ColumnHeader column in listHistorial.Columns)
                    column.Width = Math.Max(60, width);
            }
            finally
            {
                _resizingListHistorialColumns = false;
            }
        }

        /// <summary>
        /// While a flow alert is set, the box status panel blinks (its border and text swap
        /// colour each tick); without one the blink phase is reset once.
        /// </summary>
        private void StartCajaFlowStatusTimer()
        {
            if (_cajaFlowStatusTimer == null)
            {
                _cajaFlowStatusTimer = new Timer { Interval = 600 };
                _cajaFlowStatusTimer.Tick += (s, e) =>
                {
                    if (HasCajaFlowAlert())
                    {
                        _cajaFlowAlertBlinkOn = !_cajaFlowAlertBlinkOn;
                        InvalidarCaja();
                    }
                    else if (_cajaFlowAlertBlinkOn)
                    {
                        _cajaFlowAlertBlinkOn = false;
                        InvalidarCaja();
                    }
                };
                FormClosed += (s, e) => _cajaFlowStatusTimer.Stop();
            }
            _cajaFlowStatusTimer.Start();
        }
    }
}
