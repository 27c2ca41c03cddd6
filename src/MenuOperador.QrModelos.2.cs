/*
 * Builds the operator screen's help board of scannable model QR codes, and holds the
 * defect-registration step, form closing and startup layout code. MostrarQRCodigosDeModelos tears
 * down the previous board, parses the flat model list and lays the entries out in a grid inside an
 * inner panel that can be taller than panelQR. A custom scrollbar, the mouse wheel and a
 * timer-driven auto-scroll then share that panel through _qrAutoScrollContent and all move it by
 * setting a negative Top. Next records a scanned defect locally, saves it to the database with
 * retries when inspection is on, and redraws the chart.
 */
namespace BelreVex
{
    using MySql.Data.MySqlClient;
    using QRCoder;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Windows.Forms;
    using BelreVex.Classes_Modelo_labels;

    public partial class MenuOperador : BaseScaledForm
    {
        /// <summary>
        /// Rebuilds panelQR from a flat list read three items at a time. With 1200 px available in
        /// normal size, four columns of 220 px boards with a 160 px QR are laid out, wrapping when
        /// the next board would cross the container's right edge. The inner container is made as
        /// tall as the rows need, so the scrollbar and auto-scroll only activate when it is taller
        /// than the panel.
        /// </summary>
        private void MostrarQRCodigosDeModelos(List<string> modelos)
        {
            // Auto-scroll is stopped first so the timer and wheel handler no longer hold the
            // container that is about to be disposed.
            StopQrAutoScroll();
            // The children are copied before Clear empties the collection so they can still be
            // disposed afterwards. This includes the old scroll track and its thumb, which
            // EnsureQrCustomScrollbar then finds disposed and recreates.
            List<Control> anteriores = panelQR.Controls.Cast<Control>().ToList();
            // Images and label fonts created by the previous build are released explicitly,
            // walking nested boards recursively, before the controls themselves are disposed.
            DisposeQrBoardResources(panelQR);
            panelQR.Controls.Clear();
            foreach (Control anterior in anteriores) anterior.Dispose();
            // A null list yields a board with only the heading label.
            if (modelos == null) modelos = new List<string>();

            Console.WriteLine("GENERANDO QR AYUDA");

            // Cada modelo llega como trío [clave, num_parte, tipo]; un OPAL trae además su QR lateral
            // como elemento extra, que se guarda junto al tipo separado por '|'.
            List<(string key, string num, string info)> items = new List<(string, string, string)>();
            // Steps by three, plus one more for each OPAL entry whose extra element is consumed
            // below. For example, [K1, P1, OPAL, img, K2, P2, X] yields two entries: K1 with the
            // image and K2 of type X.
            for (int m = 0; m < modelos.Count; m += 3)
            {
                string key = modelos[m];
                string num = modelos[m + 1];
                string clave = modelos[m + 2];
                string extra = null;
                if (!string.IsNullOrEmpty(clave) && clave.Equals("OPAL", StringComparison.OrdinalIgnoreCase))
                {
                    // The extra element is taken only if one exists after the triple. Otherwise
                    // the OPAL entry ends up with nothing after the separator and gets no side
                    // image.
                    if (m + 3 < modelos.Count)
                    {
                        extra = modelos[m + 3];
                        m++;
                    }
                }
                // Type and OPAL image travel in one string so the tuple keeps three fields. A
                // non-OPAL entry becomes "type|", and the layout loop splits it again.
                items.Add((key, num, clave + "|" + extra));
            }

            // Primero los que traen número de parte.
            List<(string key, string num, string info)> ordenados = items
                .OrderByDescending(p => !string.IsNullOrEmpty(p.num))
                .ToList();

            // Descripciones del catálogo por módulo (si el mismo key viene repetido, se toma la primera).
            Dictionary<string, string> catalogoDesc = ConsultaModelo.ObtenerModelosYDescripcion()
                .GroupBy(item => item.Item1 ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key,
                              group => group.First().Item2 ?? string.Empty,
                              StringComparer.OrdinalIgnoreCase);

            // The first time this runs, panelQR is moved out of panelDefectos onto the form
            // itself, so the board is positioned relative to the form.
            if (!ReferenceEquals(panelQR.Parent, this))
            {
                panelDefectos.Controls.Remove(panelQR);
                Controls.Add(panelQR);
                panelQR.BringToFront();
            }

            int panelHeight = panelQR.Height; // altura nominal del panel, antes de crecer
            // Built-in scrolling is switched off because the inner container is scrolled by moving
            // its Top instead.
            panelQR.AutoScroll = false;

            // Contenedor interno que crece hacia abajo y se recorre con el scrollbar propio de la derecha.
            EnsureQrCustomScrollbar();
            // The width leaves room for the custom scrollbar plus 8 px so boards do not sit under
            // the track.
            int imageContainerWidth = Math.Max(1, panelQR.ClientSize.Width - QrScrollBarWidth - 8);
            Panel imageContainer = new Panel
            {
                Location = new Point(0, 0),
                Width = imageContainerWidth,
                Height = Math.Max(1, panelHeight),
                BackColor = Color.Transparent,
                Tag = "FS_NO_THEME"
            };
            panelQR.Controls.Add(imageContainer);
            // The track is raised again above the newly added container so it is drawn on top of
            // the boards.
            if (_qrScrollTrack != null) _qrScrollTrack.BringToFront();
            // This shared reference is what the wheel handler, the scrollbar and the auto-scroll
            // timer all move.
            _qrAutoScrollContent = imageContainer;

            // The heading is part of the scrolled content, so it scrolls away together with the
            // boards.
            Label existingCountLabel = new Label
            {
                Text = "Escanea el QR del número de parte a producir para empezar",
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI", string.Equals(Program.windowsize, "SI", StringComparison.OrdinalIgnoreCase) ? 16 : 26, FontStyle.Bold),
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Size = new Size(imageContainer.Width, string.Equals(Program.windowsize, "SI", StringComparison.OrdinalIgnoreCase) ? 42 : 60),
                Location = new Point(0, 0)
            };
            imageContainer.Controls.Add(existingCountLabel);

            // win1080/SI: 3 cuadros por fila.
            int availableWidth = Math.Max(1, imageContainer.Width);
            bool compactQrBoards = string.Equals(Program.windowsize, "SI", StringComparison.OrdinalIgnoreCase);
            // Normal mode fits one column per 290 px after adding 70. For example, 1200 px gives
            // (1200 + 70) / 290 = 4, and anything under 220 px still gives 1.
            int columns = compactQrBoards
                ? 3
                : Math.Max(1, (availableWidth + 70) / 290);
            int cellGapX = compactQrBoards ? 8 : (availableWidth >= 900 ? 46 : 22);
            int cellGapY = compactQrBoards ? 20 : (availableWidth >= 900 ? 44 : 28);
            // The horizontal budget, minus a margin and the gaps, is split per column. The margin
            // is the scrollbar width in compact mode and 40 otherwise. For example, 1200 px with 4
            // columns and 46 px gaps gives (1200 − 40 − 138) / 4 = 255.
            int cellWidth = Math.Max(120, (availableWidth - (compactQrBoards ? QrScrollBarWidth : 40) - ((columns - 1) * cellGapX)) / columns);
            // Board width is clamped to 150–190 in compact mode or 128–220 in normal mode, so 255
            // becomes 220.
            int boardWidth = Math.Max(compactQrBoards ? 150 : 128, Math.Min(compactQrBoards ? 190 : 220, cellWidth));
            // The QR side is the board width less a margin, then clamped. A 220 px board gives
            // min(160, 192) = 160 and a centering offset of (220 − 160) / 2 = 30.
            int maxQrDiameter = compactQrBoards
                ? Math.Max(128, Math.Min(146, boardWidth - 18))
                : Math.Max(112, Math.Min(160, boardWidth - 28));
            int qrImageSize = maxQrDiameter;
            int qrCenterOffset = Math.Max(0, (boardWidth - qrImageSize) / 2);
            // Centers the whole row: (1200 − (4 × 220 + 3 × 46)) / 2 = 91, never less than 4.
            int sideOffset = Math.Max(4, (availableWidth - ((boardWidth * columns) + (cellGapX * (columns - 1)))) / 2);

            // The first row starts below the heading; compact mode reuses the scrollbar width as
            // this gap.
            int startY = existingCountLabel.Bottom + (compactQrBoards ? QrScrollBarWidth : 20);
            int qrTopPadding = compactQrBoards ? 2 : 0;
            // Fixed vertical slices for the QR, key label, description and LED line. Every board
            // is sized from their sum, so rows line up even when a board has no LED label.
            int qrSurfaceReserve = qrImageSize + qrTopPadding;
            int labelReserve = compactQrBoards ? 34 : (availableWidth < 430 ? 22 : 24);
            int modelReserve = compactQrBoards ? 52 : (availableWidth < 430 ? 30 : 32);
            int extraReserve = compactQrBoards ? 28 : (availableWidth < 430 ? 24 : 26);
            int currentX = sideOffset;

            // White modules are drawn on the background taken from the panel's helper, and the
            // PictureBox uses the same color behind the image.
            Color qrBackground = GetMenuOperatorQrBackground(panelQR);
            Color qrDots = Color.White;

            foreach (var item in ordenados)
            {
                // Recovers the type and optional OPAL image packed earlier. The separator is
                // always added, so the split gives at least two parts.
                string[] info = item.info.Split('|');
                string clave = info[0];
                string extraOpal = info.Length > 1 ? info[1] : null;
                string moduleKey = item.key;
                bool hasDetailDescription = !string.IsNullOrEmpty(item.num);
                // A missing key leaves moduleDescription null, which is later shown as "Sin
                // descripcion".
                catalogoDesc.TryGetValue(moduleKey ?? string.Empty, out string moduleDescription);
                // The scanned payload is the module key followed by '$'.
                string qrText = moduleKey + "$";

                Bitmap qrImage;
                // Renders at 20 pixels per module with error-correction level Q, then resamples
                // into a new bitmap of the cell size. That copy outlives the using blocks and
                // stays on the PictureBox until DisposeQrBoardResources releases it.
                using (QRCodeGenerator generator = new QRCodeGenerator())
                using (QRCodeData qrData = generator.CreateQrCode(qrText, QRCodeGenerator.ECCLevel.Q))
                using (QRCode qrBoard = new QRCode(qrData))
                using (Bitmap baseQrImage = qrBoard.GetGraphic(20, qrDots, qrBackground, true))
                {
                    qrImage = new Bitmap(baseQrImage, new Size(qrImageSize, qrImageSize));
                }

                Panel board = new Panel
                {
                    Size = new Size(boardWidth, qrSurfaceReserve + qrTopPadding + labelReserve + modelReserve + extraReserve),
                    Location = new Point(currentX, startY),
                    BackColor = Color.Transparent,
                    Tag = "FS_NO_THEME"
                };

                PictureBox pb = new PictureBox
                {
                    Image = qrImage,
                    Size = new Size(qrImageSize, qrImageSize),
                    SizeMode = PictureBoxSizeMode.StretchImage,
                    Location = new Point(qrCenterOffset, 0),
                    BackColor = qrBackground,
                    Tag = "FS_NO_THEME"
                };
                board.Controls.Add(pb);

                // En módulos OPAL agregamos el QR visual interno
                if (!string.IsNullOrEmpty(clave) && clave.Equals("OPAL", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(extraOpal))
                {
                    // Any failure while decoding the Base64 text or reading the image is
                    // swallowed, leaving the board with only its own QR.
                    try
                    {
                        byte[] qrBytes = Convert.FromBase64String(extraOpal);
                        using (System.IO.MemoryStream ms = new System.IO.MemoryStream(qrBytes))
                        {
                            Image imgQr;
                            // The image is copied into a new Bitmap because an image loaded with
                            // Image.FromStream needs its stream kept open, and this stream is
                            // closed at the end of the using block.
                            using (Image fuente = Image.FromStream(ms))
                                imgQr = new Bitmap(fuente);
                            int opalQrSize = 1000;
                            // Placed to the right of the main QR and raised 230 px. The board then
                            // widens by the image size plus 40 and grows to at least 1000 px tall,
                            // which also changes where the next board goes and the row step.
                            PictureBox picOpal = new PictureBox
                            {
                                Image = imgQr,
                                Size = new Size(opalQrSize, opalQrSize),
                                SizeMode = PictureBoxSizeMode.Zoom,
                                BackColor = Color.Transparent,
                                Tag = "FS_NO_THEME",
                                Location = new Point(qrCenterOffset + qrImageSize + 20, -230)
                            };
                            board.Controls.Add(picOpal);
                            board.Width += opalQrSize + 40;
                            board.Height = Math.Max(board.Height, opalQrSize);
                        }
                    }
                    catch { }
                }

                // Clave del módulo (número de parte). Negritas para identificarla de un vistazo.
                Label num = new Label
                {
                    Text = moduleKey,
                    ForeColor = Color.White,
                    BackColor = Color.Transparent,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = new Font("Segoe UI", 14f, FontStyle.Bold),
                    Size = new Size(boardWidth, labelReserve),
                    Location = new Point(0, qrSurfaceReserve + qrTopPadding),
                    AutoSize = false,
                    Tag = "FS_NO_THEME"
                };
                // Added to the board before its font is fitted, with font limits that depend on
                // compact mode.
                board.Controls.Add(num);
                AutoFitLabelFont(num, compactQrBoards ? 16f : 14f, compactQrBoards ? 11f : 9f);

                // Descripción del catálogo bajo la clave; si no hay, 'Sin descripcion'.
                string mostrada = string.IsNullOrWhiteSpace(moduleDescription)
                    ? "Sin descripcion"
                    : moduleDescription.Trim();
                // Sits 4 px up into the key label's slice so the two lines read as one block.
                Label desc = new Label
                {
                    Text = mostrada,
                    ForeColor = Color.WhiteSmoke,
                    BackColor = Color.Transparent,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = new Font("Segoe UI", 9f, FontStyle.Regular),
                    Size = new Size(boardWidth, modelReserve),
                    Location = new Point(0, qrSurfaceReserve + qrTopPadding + labelReserve - 4),
                    AutoSize = false,
                    AutoEllipsis = false,
                    Tag = "FS_NO_THEME"
                };
                board.Controls.Add(desc);
                AutoFitLabelFont(desc, compactQrBoards ? 11.5f : 9f, compactQrBoards ? 9f : 7f);

                // One ToolTip per board: hovering the QR shows the key, while the board and
                // description show the description text.
                ToolTip boardToolTip = new ToolTip();
                boardToolTip.SetToolTip(board, mostrada);
                boardToolTip.SetToolTip(pb, moduleKey);
                boardToolTip.SetToolTip(desc, mostrada);

                // Indicador de LED, solo en FINES para FinB/FinA.
                if (Program.modo == "FINES" && (clave == "FinB" || clave == "FinA"))
                {
                    // Text and color depend only on whether the entry came with a part number. The
                    // label is shifted 8 px up into the description slice.
                    Label laser = new Label
                    {
                        Text = hasDetailDescription ? "SI tiene LED" : "No LED/No corte Laser",
                        ForeColor = hasDetailDescription ? Color.Chartreuse : Color.Red,
                        BackColor = Color.Transparent,
                        TextAlign = ContentAlignment.MiddleCenter,
                        Font = new Font("Segoe UI", 16f, FontStyle.Italic),
                        Size = new Size(boardWidth, extraReserve),
                        Location = new Point(0, qrSurfaceReserve + qrTopPadding + labelReserve + modelReserve - 8),
                        AutoSize = false,
                        Tag = "FS_NO_THEME"
                    };
                    board.Controls.Add(laser);
                }

                imageContainer.Controls.Add(board);

                // Advances by this board's own width, so a widened OPAL board pushes later boards
                // further right.
                currentX += board.Width + cellGapX;

                // Salto de fila si ya no cabe
                if (currentX + board.Width > imageContainer.Width)
                {
                    // The wrap check uses the current board's width as the estimate for the next
                    // one. With 1200 px, currentX is 1155 after the fourth board, and 1155 + 220
                    // exceeds 1200.
                    currentX = sideOffset;
                    // The row step uses the height of the board that triggered the wrap.
                    startY += board.Height + cellGapY;
                }
            }

            // Alto final del contenedor scrollable.
            imageContainer.Height = Math.Max(panelHeight, startY + qrSurfaceReserve + qrTopPadding + labelReserve + modelReserve + extraReserve);

            // The scrollbar is sized only after the container's final height is set, and
            // auto-scroll then starts only if the content overflows.
            panelQR.Visible = true;
            panelQR.BringToFront();
            UpdateQrCustomScrollbar();
            StartQrAutoScrollIfNeeded();
        }

        /// <summary>
        /// Depth-first: boards nested in the container are handled before their parent. Each
        /// PictureBox image is detached from the control before being disposed, and each Label's
        /// font is disposed.
        /// </summary>
        private static void DisposeQrBoardResources(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                DisposeQrBoardResources(child);
                if (child is PictureBox pic && pic.Image != null)
                {
                    Image img = pic.Image;
                    pic.Image = null;
                    img.Dispose();
                }
                if (child is Label lbl) lbl.Font.Dispose();
            }
        }

        // Scrollbar ultra minimalista propia para el QR de ayuda. No usamos la ScrollBar WinForms ni
        // los botones de flechas: esta es una pista delgada con un pulgar de color azul hielo. Las
        // ruedas/pistas sí respetan la visibilidad total: si el contenedor cabe completo, no se muestra.
        private void EnsureQrCustomScrollbar()
        {
            // Creates the track and thumb only when they are missing or disposed, so after a board
            // rebuild both are recreated inside panelQR.
            if (panelQR == null) return;

            if (_qrScrollTrack == null || _qrScrollTrack.IsDisposed)
            {
                _qrScrollTrack = new Panel
                {
                    Width = QrScrollBarWidth,
                    BackColor = Color.FromArgb(11, 26, 36),
                    Visible = false,
                    Tag = "FS_NO_THEME"
                };
                panelQR.Controls.Add(_qrScrollTrack);
                // Clicking the track centers the thumb on the click point and scrolls to match;
                // the click is ignored while the thumb is hidden.
                _qrScrollTrack.MouseDown += (s, e) =>
                {
                    if (_qrScrollThumb == null || !_qrScrollThumb.Visible) return;
                    int thumbTop = Math.Max(0, e.Y - (_qrScrollThumb.Height / 2));
                    SetQrScrollFromThumbTop(thumbTop);
                };
            }

            if (_qrScrollThumb == null || _qrScrollThumb.IsDisposed)
            {
                _qrScrollThumb = new Panel
                {
                    Width = 8,
                    BackColor = Color.FromArgb(74, 149, 183),
                    Cursor = Cursors.Hand,
                    Tag = "FS_NO_THEME"
                };
                _qrScrollTrack.Controls.Add(_qrScrollThumb);

                _qrScrollThumb.MouseEnter += (s, e) => _qrScrollThumb.BackColor = Color.FromArgb(124, 199, 227);
                _qrScrollThumb.MouseLeave += (s, e) =>
                {
                    // Keeps the highlight during a drag even if the pointer leaves the thumb.
                    if (!_qrScrollDragging) _qrScrollThumb.BackColor = Color.FromArgb(74, 149, 183);
                };
                _qrScrollThumb.MouseDown += (s, e) =>
                {
                    _qrScrollDragging = true;
                    _qrScrollDragOffset = e.Y;
                    // Capture keeps MouseMove and MouseUp arriving at the thumb while the pointer
                    // is outside it during a drag.
                    _qrScrollThumb.Capture = true;
                    _qrScrollThumb.BackColor = Color.FromArgb(124, 199, 227);
                };
                _qrScrollThumb.MouseMove += (s, e) =>
                {
                    if (!_qrScrollDragging) return;
                    // e.Y is relative to the thumb, so adding the thumb's Top and subtracting the
                    // grab point gives the new top in track coordinates. For example, a thumb at
                    // 100 grabbed at 10 with the pointer now at 25 gives 115.
                    int thumbTop = _qrScrollThumb.Top + e.Y - _qrScrollDragOffset;
                    SetQrScrollFromThumbTop(thumbTop);
                };
                _qrScrollThumb.MouseUp += (s, e) =>
                {
                    _qrScrollDragging = false;
                    _qrScrollThumb.Capture = false;
                    _qrScrollThumb.BackColor = Color.FromArgb(74, 149, 183);
                };
            }

            // Removing the handler before adding it leaves exactly one subscription however often
            // this method runs.
            panelQR.MouseWheel -= PanelQr_MouseWheel;
            panelQR.MouseWheel += PanelQr_MouseWheel;
        }

        private void PanelQr_MouseWheel(object sender, MouseEventArgs e)
        {
            if (_qrAutoScrollContent == null) return;
            int currentScroll = -_qrAutoScrollContent.Top;
            // Each wheel event moves 48 px whatever the delta size. A positive delta (wheel up)
            // reduces the offset, and SetQrScroll clamps the result.
            int nextScroll = currentScroll - (Math.Sign(e.Delta) * 48);
            SetQrScroll(nextScroll);
        }

        private void UpdateQrCustomScrollbar()
        {
            // Returns without changes if any of the four pieces is missing; after StopQrAutoScroll
            // the shared content reference is null, so this does nothing.
            if (panelQR == null || _qrAutoScrollContent == null || _qrScrollTrack == null || _qrScrollThumb == null) return;

            int maxScroll = GetQrMaxScroll();
            bool canScroll = maxScroll > 0;
            _qrScrollTrack.Visible = canScroll;
            // When nothing overflows, the track is hidden and the container is reset to the top.
            if (!canScroll)
            {
                _qrAutoScrollContent.Top = 0;
                return;
            }

            _qrScrollTrack.SetBounds(panelQR.ClientSize.Width - QrScrollBarWidth - 2, 6, QrScrollBarWidth, Math.Max(20, panelQR.ClientSize.Height - QrScrollBarWidth));
            // Thumb height is proportional to the visible fraction, with a minimum of 38 px. For
            // example, a 500 px track, a 520 px panel and 1300 px of content give 500 × 0.4 = 200.
            int thumbHeight = Math.Max(38, (int)Math.Round(_qrScrollTrack.Height * (panelQR.ClientSize.Height / (double)_qrAutoScrollContent.Height)));
            thumbHeight = Math.Min(_qrScrollTrack.Height, thumbHeight);
            _qrScrollThumb.Width = 8;
            _qrScrollThumb.Height = thumbHeight;
            _qrScrollThumb.Left = 2;

            int currentScroll = -_qrAutoScrollContent.Top;
            int thumbTravel = Math.Max(1, _qrScrollTrack.Height - _qrScrollThumb.Height);
            // Maps the scroll offset onto the free travel. With 780 px of maximum scroll and 300
            // px of travel, an offset of 390 puts the thumb at 150.
            _qrScrollThumb.Top = maxScroll <= 0 ? 0 : (int)Math.Round((currentScroll / (double)maxScroll) * thumbTravel);
            _qrScrollTrack.BringToFront();
        }

        private int GetQrMaxScroll()
        {
            if (panelQR == null || _qrAutoScrollContent == null) return 0;
            // Never negative, so zero means the content fits.
            return Math.Max(0, _qrAutoScrollContent.Height - panelQR.ClientSize.Height);
        }

        private void SetQrScrollFromThumbTop(int thumbTop)
        {
            if (_qrScrollTrack == null || _qrScrollThumb == null) return;
            int thumbTravel = Math.Max(1, _qrScrollTrack.Height - _qrScrollThumb.Height);
            // Clamps into the travel and maps back, the inverse of UpdateQrCustomScrollbar. A
            // thumb top of 150 out of 300 with a maximum of 780 gives 390.
            int clampedTop = Math.Max(0, Math.Min(thumbTravel, thumbTop));
            int maxScroll = GetQrMaxScroll();
            int nextScroll = (int)Math.Round((clampedTop / (double)thumbTravel) * maxScroll);
            SetQrScroll(nextScroll);
        }

        private void SetQrScroll(int scroll)
        {
            if (_qrAutoScrollContent == null) return;
            int maxScroll = GetQrMaxScroll();
            // Every scroll path ends here: the offset is clamped to [0, max], stored as a negative
            // Top, and the thumb is repositioned.
            int nextScroll = Math.Max(0, Math.Min(maxScroll, scroll));
            _qrAutoScrollContent.Top = -nextScroll;
            UpdateQrCustomScrollbar();
        }

        private void StartQrAutoScrollIfNeeded()
        {
            if (panelQR == null || _qrAutoScrollContent == null) return;
            // The 4 px tolerance keeps content that barely overflows from auto-scrolling.
            if (_qrAutoScrollContent.Height <= panelQR.ClientSize.Height + 4) return;

            if (_qrAutoScrollTimer == null)
            {
                // Created once and reused across rebuilds; each 85 ms tick moves the content 1 px.
                _qrAutoScrollTimer = new Timer { Interval = 85 };
                _qrAutoScrollTimer.Tick += QrAutoScrollTimer_Tick;
            }

            // An 18-tick pause, about 1.5 s, before movement starts on each new board.
            _qrAutoScrollPauseTicks = 18;
            _qrAutoScrollTimer.Start();
        }

        private void StopQrAutoScroll()
        {
            if (_qrAutoScrollTimer != null)
                _qrAutoScrollTimer.Stop();
            // Clearing the shared reference makes the wheel handler and scrollbar updates return
            // early until a new board is built.
            _qrAutoScrollContent = null;
            _qrAutoScrollPauseTicks = 0;
            if (_qrScrollTrack != null) _qrScrollTrack.Visible = false;
        }

        private void QrAutoScrollTimer_Tick(object sender, EventArgs e)
        {
            // Stops itself when the board is hidden or has been cleared.
            if (panelQR == null || !panelQR.Visible || _qrAutoScrollContent == null)
            {
                StopQrAutoScroll();
                return;
            }

            int maxScroll = GetQrMaxScroll();
            // If the content no longer overflows, the tick does nothing and the timer keeps
            // running.
            if (maxScroll <= 0) return;

            if (_qrAutoScrollPauseTicks > 0)
            {
                _qrAutoScrollPauseTicks--;
                return;
            }

            int currentScroll = -_qrAutoScrollContent.Top;
            int nextScroll = currentScroll + 1;
            // At the end, the content jumps back to the top and waits 24 ticks, about 2 s, before
            // moving again.
            if (nextScroll >= maxScroll)
            {
                nextScroll = 0;
                _qrAutoScrollPauseTicks = 24;
            }
            SetQrScroll(nextScroll);
        }

        /// <summary>
        /// Handles a scanned defect code. An empty box only gets focus back. Otherwise the code is
        /// appended to registrosDefectos with the next def id, saved to the database when
        /// Program.inspeccion is "SI", and the chart and info panel are refreshed.
        /// </summary>
        private void Next()
        {
            if (txtCodigo.Text != "")
            {
                // In the QA single-part flow, only "OK" passes until _qaClosingNg is set; any
                // other code is discarded with a message.
                if (IsQaSinglePartFlow() && !_qaClosingNg && !string.Equals(txtCodigo.Text.Trim(), "OK", StringComparison.OrdinalIgnoreCase))
                {
                    MostrarMensajeTemporal("Primero escanee una pieza y libere QA antes de registrar defectos.", 2);
                    txtCodigo.Text = "";
                    txtCodigo.Focus();
                    return;
                }

                fecha = DateTime.Now.ToString("yyyy-MM-dd");
                hora = DateTime.Now.ToString("HH:mm");
                // def increases once per accepted code, before and independently of the database
                // save.
                def++;

                registrosDefectos.Add(new RegistroDefecto
                {
                    Id = def,
                    NumSerie = Program.descripcion,
                    Fecha = fecha,
                    Hora = hora,
                    Defecto = txtCodigo.Text,
                    LineaPintura = Program.linea
                });

                numserie = "";
                fecha = "";
                hora = "";

                lblContador.Text = "Contador: " + con.ToString();
                lastRegisterTime = DateTime.Now;

                // Up to three attempts. Only the connection, saturation and concurrency branches
                // go round again via continue; every other outcome leaves the loop at once.
                bool registrado = false;
                int intentos = 0;

                // Date and time of day are split from one DateTime so both fields describe the
                // same instant.
                DateTime ahora = DateTime.Now;
                DateTime fechaAuto = ahora.Date;           // 2025-09-30 (sin hora)
                TimeSpan horaAuto = ahora.TimeOfDay;       // 14:35:22

                // 👉 Consigue el serial confiablemente
                string serialNumPieza = ObtenerSerialEtiquetaParaPintura();

                // Outside inspection mode, the defect is kept only in the local list and the
                // chart.
                if (Program.inspeccion == "SI")
                {
                    while (intentos < 3 && !registrado)
                    {
                        intentos++;
                        try
                        {
                            registrado = ConsultaReportePintura.AltaTR_Detalle(
                                Program.modelopin,       // p_cod_mod
                                Program.descripcion,     // p_cod_pieza  <-- serial
                                fechaAuto,               // p_fecha
                                horaAuto,                // p_hora
                                txtCodigo.Text,          // p_cod
                                Program.linea,           // p_linea
                                Program.nomina,          // p_cod_ope
                                fechaAuto,               // p_fecha_registro (mismo día)
                                "",                      // p_cod_tec
                                Program.nomina,          // p_num_ope
                                Program.nominaCalidad,    // p_num_tec
                                serialNumPieza);         // p_SerialNumPieza

                            // A false return from the save is reported and not retried.
                            if (!registrado)
                            {
                                MostrarMensajeTemporal("⚠️ No se pudo guardar el registro. Intenta de nuevo.", 2);
                                break;
                            }
                        }
                        catch (MySqlException ex)
                        {
                            // 1062: duplicado (idempotente)
                            if (ex.Number == 1062)
                            {
                                MostrarMensajeTemporal("ℹ️ Registro ya estaba guardado (idempotente).", 2);
                                registrado = true;
                                break;
                            }
                            else if (ex.Number == 1042 || ex.Number == 2003 || ex.Number == 2013 || ex.Number == 2006 || ex.Number == 0)
                            {
                                MostrarMensajeTemporal("📶 Sin conexión / servidor no disponible. Reintentando...", 2);
                                // After the third failed attempt the while condition ends the loop
                                // with registrado still false.
                                continue; // reintenta
                            }
                            else if (ex.Number == 1040)
                            {
                                MostrarMensajeTemporal("⛔ Servidor saturado. Reintentando...", 2);
                                continue;
                            }
                            else if (ex.Number == 1205 || ex.Number == 1213)
                            {
                                MostrarMensajeTemporal("🔄 Conflicto de concurrencia. Reintentando...", 2);
                                continue;
                            }
                            else if (ex.Number == 1292)
                            {
                                MostrarMensajeTemporal("❌ Fecha/Hora inválidas al guardar. Reporta a sistemas.", 2);
                                break;
                            }
                            else if (ex.Number == 1366)
                            {
                                MostrarMensajeTemporal("❌ Caracteres inválidos (codificación). Evita símbolos no soportados.", 2);
                                break;
                            }
                            else
                            {
                                MostrarMensajeTemporal("❌ Error de BD: " + ex.Message, 2);
                                break;
                            }
                        }
                        catch (Exception inesperado)
                        {
                            MostrarMensajeTemporal("❌ Error inesperado: " + inesperado.Message, 2);
                            break;
                        }
                    }
                }

                txtCodigo.Text = "";
                // The chart is redrawn from the whole local list, not from the database.
                this.defectoManager.GraficarDefectos(
                    this.chart1,
                    registrosDefectos.Select(x => (object)x).ToList(),
                    null,
                    null,
                    this.label3, null, null);
                UpdateOperatorModelInfoPanel();

                txtCodigo.Clear();
            }
            txtCodigo.Focus();
        }

        /// <summary>
        /// Returns a trimmed serial or null, in the priority order below; the value is passed as
        /// the last argument of AltaTR_Detalle.
        /// </summary>
        private string ObtenerSerialEtiquetaParaPintura()
        {
            // 1) Prioridad: último escaneado (caso ESPECIALES y flujos inmediatos)
            if (!string.IsNullOrWhiteSpace(_ultimoCodPiezaEscaneado))
                return _ultimoCodPiezaEscaneado.Trim();

            // 2) Fallback: último con parámetro no vacío (limpieza + último llenado)
            if (registrosTemporales != null)
            {
                // LastOrDefault picks the most recent entry whose Parametro has text.
                var ultimo = registrosTemporales.LastOrDefault(r => !string.IsNullOrWhiteSpace(r.Parametro));
                if (ultimo != null)
                    return ultimo.Parametro.Trim();
            }

            // 3) Si no hubo ninguno => NULL es válido
            return null;
        }

        /// <summary>
        /// Visibility comes from the local flag, which is false here, so each call leaves the
        /// blocker hidden.
        /// </summary>
        private void ActualizarBlockerToolStrip()
        {
            if (_toolStripBlocker == null) return;
            bool show = false;
            _toolStripBlocker.Visible = show;
            if (show) _toolStripBlocker.BringToFront();
        }

        /// <summary>
        /// _allowClose lets the second close through after confirmation. Only user-initiated closes
        /// ask ResetearPrograma, and a false answer cancels; other close reasons pass unchanged.
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (_allowClose) return;

            if (e.CloseReason == CloseReason.UserClosing)
            {
                bool confirmar = ResetearPrograma();
                if (!confirmar)
                {
                    e.Cancel = true;
                    return;
                }
                else _allowClose = true;

            }
        }

        private void btnCancelar_Click(object sender, EventArgs e)
        {
            // Raises FormClosing, where the confirmation applies when the reason is UserClosing.
            Close();
        }

        /// <summary>
        /// Order matters: the progress panel is enlarged and content shifted first, handlers are
        /// wired, window mode rescales and compacts, and the top band is aligned last against the
        /// final panel position.
        /// </summary>
        private void MenuOperador_Load(object sender, EventArgs e)
        {
            BelreVex.UI.ZenlanixFillBar.Attach(panelProgreso);
            ExpandWorkOrderProgressPanel();

            lblContador.Text = "Contador: " + con.ToString();
            labelSNP.Text = "SNP: " + Program.snp.ToString();
            PrepareSingleInputUi();

            // Panel transparente que bloquea clics en el menú inferior
            _toolStripBlocker = new Panel
            {
                Bounds = tlstrpFooter.Bounds,
                BackColor = Color.Transparent,
                Cursor = Cursors.No,
                Visible = false,
                Tag = "FS_NO_THEME"
            };
            // The blocker covers the footer's bounds, and clicking it sends focus back to the code
            // box.
            _toolStripBlocker.MouseDown += (s, e2) =>
            {
                if (txtCodigo.CanFocus)
                    txtCodigo.Select();
            };

            this.Controls.Add(_toolStripBlocker);
            _toolStripBlocker.BringToFront();

            // Lo ponemos visible/oculto en sincronía con txtModelo
            txtModelo.EnabledChanged += (s, e2) => ActualizarBlockerToolStrip();

            // Permite usar el menú inferior sin quedarse atorado; al salir de él, el foco vuelve a txtCodigo.
            tlstrpFooter.MouseDown += (s, e2) => { _toolStripActive = true; };
            tlstrpFooter.Leave += (s, e2) =>
            {
                if (!_toolStripActive) return;
                _toolStripActive = false;
                // BeginInvoke defers the refocus until the focus change that raised Leave has
                // finished.
                this.BeginInvoke(new Action(() =>
                {
                    if (this.IsDisposed) return;
                    // In multi-part mode, focus returns only once the session has started;
                    // otherwise it always returns.
                    if (IsMultiPartMode && _multiPartStarted && txtCodigo != null && txtCodigo.CanFocus)
                        txtCodigo.Select();
                    else if (!IsMultiPartMode && txtCodigo != null && txtCodigo.CanFocus)
                        txtCodigo.Select();
                }));
            };

            // Si txtCodigo pierde el foco durante una sesión multi-parte activa, se reintenta
            // re-enfocarlo una vez tras 80ms.
            txtCodigo.Leave += (leaveS, leaveE) =>
            {
                if (!IsMultiPartMode || !_multiPartStarted) return;
                // Creates a new one-shot timer for each Leave; it stops and disposes itself on its
                // first tick.
                var t = new System.Windows.Forms.Timer { Interval = 80 };
                t.Tick += (tickS, tickE) =>
                {
                    var self = (System.Windows.Forms.Timer)tickS;
                    self.Stop();
                    self.Dispose();
                    if (!this.IsDisposed && IsMultiPartMode && _multiPartStarted && txtCodigo != null && txtCodigo.CanFocus)
                        txtCodigo.Select();
                };
                t.Start();
            };

            SetupMultiPartMode();

            // Tamaño base del diseñador del formulario
            int baseWidth = 1920;
            int baseHeight = 1080;

            // Tamaño real del monitor principal
            int screenWidth = Screen.PrimaryScreen.Bounds.Width;
            int screenHeight = Screen.PrimaryScreen.Bounds.Height;

            // Calcular factores de escalado
            scaleX = (float)screenWidth / (float)baseWidth;
            scaleY = (float)screenHeight / (float)baseHeight;

            // Window mode scales the form with a 0.5 fraction, then adds height, re-aligns and
            // compacts the inputs, and enlarges the JPH panel and history list.
            if (Program.windowsize == "SI")
            {
                UI.ZenlanixFormScaler.ScaleToScreenFraction(
                    this, screenWidth, screenHeight, 0.5f, true);
                ExpandWindowSizeHeight(screenHeight);
                AlignSingleInputLayoutAfterScale();
                CompactWindowSizeOperatorInputs();
                ExpandWindowSizeJphPanelHeight();
                FixListViewScaling(listHistorial);
            }
            AlignTopBandBelowProgress();
        }

        private void ExpandWorkOrderProgressPanel()
        {
            // Makes the progress panel at least 46 px tall. It then finds the highest control
            // starting 20 px or more below the panel's top and above the footer band. Every
            // control from that height down to the footer band moves so the first one starts 8 px
            // under the panel. For example, a panel bottom of 50 and content at 40 give a shift of
            // 18.
            if (panelProgreso == null || panelProgreso.IsDisposed) return;

            if (panelProgreso.Height < 46) panelProgreso.Height = 46;

            int nextContentTop = int.MaxValue;
            foreach (Control ctrl in this.Controls)
            {
                if (ctrl == null || ctrl == panelProgreso || ctrl == BtnMenu || ctrl == tlstrpFooter)
                    continue;
                bool rightZone = ctrl.Top >= panelProgreso.Top + 20;
                bool notFooter = tlstrpFooter == null || ctrl.Top < tlstrpFooter.Top - 10;
                if (rightZone && notFooter)
                    nextContentTop = Math.Min(nextContentTop, ctrl.Top);
            }
            if (nextContentTop == int.MaxValue) return;

            int desiredTop = panelProgreso.Bottom + 8;
            int shift = desiredTop - nextContentTop;
            // Content is only ever moved down here; if it already clears the panel, nothing
            // changes.
            if (shift <= 0) return;

            foreach (Control ctrl in this.Controls)
            {
                if (ctrl == null || ctrl == panelProgreso || ctrl == BtnMenu || ctrl == tlstrpFooter)
                    continue;
                bool tocandoLaFranja = ctrl.Top >= nextContentTop
                    && (tlstrpFooter == null || ctrl.Top < tlstrpFooter.Top - 10);
                if (tocandoLaFranja)
                    ctrl.Top += shift;
            }
        }

        private void AlignTopBandBelowProgress()
        {
            // Moves a fixed set of controls by one shift, up or down, so the highest one starts 8
            // px under the progress panel and their relative spacing is kept.
            if (panelProgreso == null || panelProgreso.IsDisposed) return;

            Control[] contents = new Control[]
            {
                label5, label8, labelSNP, lblContador, label10, label3,
                label15, label16, label17, label18, label22,
                ensamble_ins, comboBox1, picModelo, panelinfo
            };

            int currentTop = int.MaxValue;
            foreach (Control ctrl in contents)
            {
                if (ctrl == null || ctrl.IsDisposed) continue;
                currentTop = Math.Min(currentTop, ctrl.Top);
            }
            if (currentTop == int.MaxValue) return;

            int desiredTop = panelProgreso.Bottom + 8;
            int shift = desiredTop - currentTop;
            if (shift == 0) return;

            foreach (Control ctrl in contents)
            {
                if (ctrl == null || ctrl.IsDisposed) continue;
                ctrl.Top += shift;
            }
        }
        private void ExpandWindowSizeHeight(int screenHeight)
        {
            Rectangle workingArea = Screen.PrimaryScreen.WorkingArea;
            // Extra height is a sixth of the screen height clamped to 90–180, so 1080 gives 180.
            // The total is limited to the working area height minus 20.
            int extraHeight = Math.Max(90, Math.Min(180, screenHeight / 6));
            int nextHeight = Math.Min(workingArea.Height - 20, this.Height + extraHeight);
            if (nextHeight <= this.Height) return;

            int previousBottom = this.Bottom;
            this.Height = nextHeight;
            // Keeps the bottom edge where it was by moving Top up, but not above 10 px below the
            // working area's top.
            this.Top = Math.Max(workingArea.Top + 10, previousBottom - this.Height);

            // The footer menu button is repositioned because the form's height changed.
            PositionFooterMenuButton();
        }

        /// <summary>
        /// Reduce los campos de operador seleccionables sin perder legibilidad en 1080p.
        /// </summary>
        private void CompactWindowSizeOperatorInputs()
        {
            // Outside window mode this method does nothing.
            if (!string.Equals(Program.windowsize, "SI", StringComparison.OrdinalIgnoreCase))
                return;

            CompactComboForWindowSize(ensamble_ins, 86);
            CompactComboForWindowSize(comboBox1, 62);
            CompactComboForWindowSize(snp_ele, 116);

            // comboBox1 is placed on the same row, 6 px right of ensamble_ins, after both have
            // been narrowed.
            if (ensamble_ins != null && comboBox1 != null)
            {
                comboBox1.Left = ensamble_ins.Right + 6;
                comboBox1.Top = ensamble_ins.Top;
            }

            if (txtCodigo != null)
            {
                // Font size is clamped to 11–13 pt, so 16 becomes 13 and 10 becomes 11. The height
                // then shrinks by 2 px, to no less than 26.
                float tamaño = Math.Max(11f, Math.Min(13f, txtCodigo.Font.Size));
                txtCodigo.Font = new Font(txtCodigo.Font.FontFamily, tamaño,
                    txtCodigo.Font.Style, GraphicsUnit.Point);
                txtCodigo.Height = Math.Max(26, txtCodigo.Height - 2);
            }

            // Re-aligns the single-input layout because the input sizes just changed.
            AlignSingleInputLayoutAfterScale();
        }
    }
}
