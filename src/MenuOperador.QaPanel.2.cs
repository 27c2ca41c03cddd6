/*
 * Draws the QA area inside panelcamaraIA in one of two forms: a two-line status message, or a
 * decision view with OK and NG cards that each carry a generated QR code. Both drawing paths first
 * give way to the printer single-QR label, then place the panel, dispose and clear its old
 * controls, and rebuild the content from scratch. Fonts and QR bitmaps created here are owned by
 * their controls and are released by DisposeQaControls on the next rebuild.
 * PositionQaPanelForCurrentMode sizes the panel around listHistorial, panelCaja and qrsinglelabel,
 * and only acts in the single-part QA flow.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BelreVex.Classes_Modelo_labels;

namespace BelreVex
{
    public partial class MenuOperador : BaseScaledForm
    {
        private void ShowQaStatus(string title, string detail)
        {
            if (panelcamaraIA == null) return;
            // The printer single-QR label takes precedence, so the panel is left untouched while
            // that label is showing outside the vision and single-part flows.
            if (ShouldPrioritizePrinterSingleQr()) return;
            // In the single-part flow, a "QA pendiente" status (matched ignoring case) is replaced
            // by the scannable decision panel for the current piece, so the detail text is never
            // drawn in that case.
            if (IsQaSinglePartFlow() && qaTemp != null && string.Equals(title, "QA pendiente", StringComparison.OrdinalIgnoreCase))
            {
                ShowQaDecisionPanel(qaTemp.Parametro);
                return;
            }

            PositionQaPanelForCurrentMode();
            // Disposal runs before Clear because Clear only detaches controls, and the fonts and
            // images created here would otherwise stay allocated.
            DisposeQaControls(panelcamaraIA.Controls);
            panelcamaraIA.Controls.Clear();
            panelcamaraIA.BackColor = Color.FromArgb(22, 40, 56);
            panelcamaraIA.Visible = true;
            panelcamaraIA.BringToFront();

            int panelHeight = panelcamaraIA.Height;
            Label lblTitle = new Label
            {
                Text = title,
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Font = new Font("Microsoft Sans Serif", 15F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                AutoSize = false,
                Location = new Point(10, 8),
                Size = new Size(panelcamaraIA.Width - 20, 32)
            };
            // The detail label fills the rest of the panel below the title, with at least 42 px;
            // for a 279 px panel it is 279 - 52 = 227 px tall.
            Label lblDetail = new Label
            {
                Text = detail,
                ForeColor = Color.WhiteSmoke,
                BackColor = Color.Transparent,
                Font = new Font("Microsoft Sans Serif", 11F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                AutoSize = false,
                Location = new Point(10, 44),
                Size = new Size(panelcamaraIA.Width - 20, Math.Max(42, panelHeight - 52))
            };

            panelcamaraIA.Controls.Add(lblTitle);
            panelcamaraIA.Controls.Add(lblDetail);
        }

        private void ShowQaDecisionPanel(string pieceSerial)
        {
            if (panelcamaraIA == null) return;
            if (ShouldPrioritizePrinterSingleQr()) return;
            PositionQaPanelForCurrentMode();

            DisposeQaControls(panelcamaraIA.Controls);
            panelcamaraIA.Controls.Clear();
            panelcamaraIA.BackColor = Color.FromArgb(18, 28, 38);
            panelcamaraIA.Visible = true;
            panelcamaraIA.BringToFront();

            int width = panelcamaraIA.Width;
            Label title = new Label
            {
                Text = "QA pendiente",
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Font = new Font("Microsoft Sans Serif", 16F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                AutoSize = false,
                Location = new Point(14, 8),
                Size = new Size(190, 30)
            };
            panelcamaraIA.Controls.Add(title);

            Label detail = new Label
            {
                Text = "Calidad escanea OK o NG",
                ForeColor = Color.FromArgb(220, 236, 242),
                BackColor = Color.Transparent,
                Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                AutoSize = false,
                Location = new Point(210, 12),
                Size = new Size(width - 224, 24)
            };
            panelcamaraIA.Controls.Add(detail);

            int top = 40;
            // Cards fill the height under the header row, with at least 96 px; a 279 px panel
            // gives 279 - 40 - 10 = 229.
            int cardHeight = Math.Max(96, panelcamaraIA.Height - top - 10);
            // Three 14 px gaps (left, middle, right) are shared out, so on a 624 px panel each
            // card is (624 - 42) / 2 = 291 wide and the second card starts at 28 + 291 = 319,
            // ending at 610.
            int cardWidth = Math.Max(188, (width - 42) / 2);
            panelcamaraIA.Controls.Add(CreateQaProcessCard("QAPROCESSOK", "OK", Color.FromArgb(34, 150, 86), new Point(14, top), new Size(cardWidth, cardHeight)));
            panelcamaraIA.Controls.Add(CreateQaProcessCard("QAPROCESSNG", "NG", Color.FromArgb(190, 55, 55), new Point(28 + cardWidth, top), new Size(cardWidth, cardHeight)));
        }

        /// <summary>
        /// Each card puts the large title on the left in a 62 px column, the QR in the middle and
        /// the raw payload text on the right, so an operator can check which code they are
        /// scanning.
        /// </summary>
        private Control CreateQaProcessCard(string qrPayload, string title, Color color, Point location, Size size)
        {
            Panel card = new Panel { Location = location, Size = size, BackColor = color };
            Label lbl = new Label
            {
                Text = title,
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Font = new Font("Microsoft Sans Serif", 18F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(8, 8),
                Size = new Size(62, size.Height - 16)
            };
            card.Controls.Add(lbl);

            // The QR is square, limited by the card height and by the width left after the side
            // columns, with at least 62 px; a 291x229 card gives min(211, 165) = 165.
            int qrSize = Math.Max(62, Math.Min(size.Height - 18, size.Width - 126));
            PictureBox qr = new PictureBox
            {
                Image = GenerateQaQr(qrPayload, color),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = color,
                Location = new Point(76, (size.Height - qrSize) / 2),
                Size = new Size(qrSize, qrSize)
            };
            card.Controls.Add(qr);

            // With a 165 px QR on a 291 px card, this label starts at x 249 and gets the 68 px
            // minimum width, since 291 - 165 - 92 is only 34.
            Label qrLabel = new Label
            {
                Text = qrPayload,
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Font = new Font("Microsoft Sans Serif", 8.5F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Location = new Point(84 + qrSize, 10),
                Size = new Size(Math.Max(68, size.Width - qrSize - 92), size.Height - 20)
            };
            card.Controls.Add(qrLabel);
            return card;
        }

        private Image GenerateQaQr(string payload, Color darkColor)
        {
            // The generator, data and renderer are disposed here, but the returned bitmap is not;
            // it belongs to the PictureBox that shows it.
            using (QRCoder.QRCodeGenerator generator = new QRCoder.QRCodeGenerator())
            using (QRCoder.QRCodeData data = generator.CreateQrCode(payload, QRCoder.QRCodeGenerator.ECCLevel.Q))
            using (QRCoder.QRCode qr = new QRCoder.QRCode(data))
            {
                // Eight pixels per module, dark modules in the card colour on a white background,
                // with the quiet zone drawn so scanners can find the code edge.
                return qr.GetGraphic(8, darkColor, Color.White, true);
            }
        }

        private void DisposeQaControls(Control.ControlCollection controls)
        {
            // The loop runs backwards because disposing a child removes it from this collection,
            // which would shift the indexes of the controls still to visit.
            for (int i = controls.Count - 1; i >= 0; i--)
            {
                Control c = controls[i];
                // The camera and video controls and label23 are skipped so they survive a rebuild;
                // the later Controls.Clear still detaches them from the panel without disposing
                // them.
                if (c == camera || c == label23 || c == _vfControl || c == _vfControlROI) continue;
                DisposeQaControls(c.Controls);
                // The font is taken before Dispose because the control has no Parent after
                // disposal. A label that inherits its parent's font returns that same object, so
                // only fonts assigned here are released.
                Font font = c is Label && c.Parent != null && !ReferenceEquals(c.Font, c.Parent.Font) ? c.Font : null;
                Image image = (c as PictureBox)?.Image;
                c.Dispose();
                font?.Dispose();
                image?.Dispose();
            }
        }

        private bool ShouldPrioritizePrinterSingleQr()
        {
            // True only when neither the vision flow nor the single-part flow is active and
            // qrsinglelabel exists and is visible.
            return !IsVisionFlowActiveForStatus()
                && !IsQaSinglePartFlow()
                && qrsinglelabel != null
                && qrsinglelabel.Visible;
        }

        private void PositionQaPanelForCurrentMode()
        {
            // Outside the single-part flow the panel keeps whatever bounds it already has.
            if (panelcamaraIA == null || !IsQaSinglePartFlow()) return;

            int left = 337;
            int top = 425;
            int width = 624;
            int height = 279;
            Rectangle original;
            // Recorded original bounds replace the fixed defaults for left, width and height, but
            // top always starts at 425.
            if (originalBounds != null && originalBounds.TryGetValue(panelcamaraIA, out original))
            {
                left = original.Left;
                width = original.Width;
                height = original.Height;
            }

            // When windowsize is "SI", the panel fills the space to the right of a visible
            // listHistorial (8 px gap) and above a visible panelCaja, falling back to the client
            // edges minus the scroll bar width, with at least 360 by 116 px.
            if (string.Equals(Program.windowsize, "SI", StringComparison.OrdinalIgnoreCase))
            {
                int minLeft = listHistorial != null && listHistorial.Visible ? listHistorial.Right + 8 : left;
                left = Math.Max(left, minLeft);
                int desiredTop = listHistorial != null && listHistorial.Visible ? listHistorial.Top : top;
                top = Math.Max(8, desiredTop);
                int rightBoundary = panelCaja != null && panelCaja.Visible ? panelCaja.Right : ClientSize.Width - QrScrollBarWidth;
                width = Math.Max(360, rightBoundary - left);
                int bottomBoundary = panelCaja != null && panelCaja.Visible ? panelCaja.Top - 8 : ClientSize.Height - QrScrollBarWidth;
                height = Math.Max(116, bottomBoundary - top);
                panelcamaraIA.SetBounds(left, top, width, height);
                return;
            }

            // In normal mode the right edge is first stretched to meet panelCaja, then pulled back
            // to stay 14 px left of a visible qrsinglelabel, with at least 420 px; for example
            // left 337 and width 624 fit inside a 1000 px client limit of 984.
            if (panelCaja != null && panelCaja.Visible && panelCaja.Right > left)
                width = panelCaja.Right - left;

            int rightLimit = qrsinglelabel != null && qrsinglelabel.Visible ? qrsinglelabel.Left - 14 : ClientSize.Width - 16;
            if (left + width > rightLimit)
                width = Math.Max(420, rightLimit - left);

            if (listHistorial != null && listHistorial.Visible)
            {
                // The top follows qrsinglelabel whenever it exists, even if hidden, and the height
                // reaches down to listHistorial's bottom.
                int desiredTop = qrsinglelabel != null ? qrsinglelabel.Top : listHistorial.Top;
                top = Math.Max(0, desiredTop);
                height = Math.Max(116, listHistorial.Bottom - top);
            }

            // This last clamp keeps an 8 px gap above a visible panelCaja, with a height of at
            // least 116 px.
            if (panelCaja != null && panelCaja.Visible && (top + height > panelCaja.Top - 8))
                height = Math.Max(116, panelCaja.Top - top - 8);

            panelcamaraIA.SetBounds(left, top, width, height);
        }

        private void HideQaPanelForPrinterSingle()
        {
            if (panelcamaraIA == null) return;
            // In the single-part flow the panel stays on screen and is only placed again and
            // raised, so the QA decision stays visible next to the printer label.
            if (IsQaSinglePartFlow())
            {
                PositionQaPanelForCurrentMode();
                panelcamaraIA.BringToFront();
                return;
            }

            // Outside that flow the content is detached and the panel hidden; it is rebuilt on the
            // next status call.
            panelcamaraIA.Controls.Clear();
            panelcamaraIA.Visible = false;
        }

    }
}
