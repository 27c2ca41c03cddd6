/*
 * Sizes and shows the QA camera panel for the single-part and integration flows, and tracks which
 * box cell the current piece occupies. Layout starts from the panel's recorded default bounds and
 * is then clamped against the history list, the box panel and the QR label, with a separate layout
 * when Program.windowsize is "SI". Reserving sets an estadoCeldas entry to 2; restoring sets the
 * previous cell back to 0 and redraws the box.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BelreVex.Classes_Modelo_labels;

namespace BelreVex
{
    public partial class MenuOperador : BaseScaledForm
    {
        private void PositionQaPanelForCurrentMode()
        {
            if (panelcamaraIA == null ||
                (!IsQaSinglePartFlow() && !IsFinaIntegrationActive()))
                return;

            // Fallback bounds for when originalBounds has no entry for the panel; top is never
            // taken from the recorded defaults.
            int left = 337;
            int top = 425;
            int width = 624;
            int height = 279;

            Rectangle defaultQaBounds;
            if (originalBounds != null &&
                originalBounds.TryGetValue(panelcamaraIA, out defaultQaBounds))
            {
                left = defaultQaBounds.Left;
                width = defaultQaBounds.Width;
                height = defaultQaBounds.Height;
            }

            // This layout puts the panel 8px right of the visible history list and aligns it with
            // the list's top, but never above 8. It stretches the panel to the box panel's right
            // edge and down to 8px above it, or to the client area minus the scrollbar width. The
            // minimum size is 360 by 116.
            if (string.Equals(
                Program.windowsize,
                "SI",
                StringComparison.OrdinalIgnoreCase))
            {
                int leftLimit = listHistorial != null && listHistorial.Visible
                    ? listHistorial.Right + 8
                    : left;
                left = Math.Max(left, leftLimit);

                int topLimit = listHistorial != null && listHistorial.Visible
                    ? listHistorial.Top
                    : top;
                top = Math.Max(8, topLimit);

                int rightLimit = panelCaja != null && panelCaja.Visible
                    ? panelCaja.Right
                    : ClientSize.Width - QrScrollBarWidth;
                // Example: panelCaja.Right 900 and left 337 give a width of 563.
                width = Math.Max(360, rightLimit - left);

                int bottomLimit = panelCaja != null && panelCaja.Visible
                    ? panelCaja.Top - 8
                    : ClientSize.Height - QrScrollBarWidth;
                height = Math.Max(116, bottomLimit - top);

                panelcamaraIA.SetBounds(left, top, width, height);
                return;
            }

            // Otherwise the panel widens to the box panel's right edge, then is pulled back to end
            // 14px before the QR label, with a minimum width of 420.
            if (panelCaja != null &&
                panelCaja.Visible &&
                panelCaja.Right > left)
                width = panelCaja.Right - left;

            int rightEnd = qrsinglelabel != null && qrsinglelabel.Visible
                ? qrsinglelabel.Left - 14
                : ClientSize.Width - 16;
            if (left + width > rightEnd)
                width = Math.Max(420, rightEnd - left);

            if (listHistorial != null && listHistorial.Visible)
            {
                // The top follows the QR label when it exists, so the panel lines up with it, and
                // the height reaches the history list's bottom.
                int targetTop = qrsinglelabel != null
                    ? qrsinglelabel.Top
                    : listHistorial.Top;
                top = Math.Max(0, targetTop);
                height = Math.Max(116, listHistorial.Bottom - top);
            }

            // Keeps an 8px gap above the box panel, but never below a height of 116.
            if (panelCaja != null && panelCaja.Visible &&
                top + height > panelCaja.Top - 8)
                height = Math.Max(116, panelCaja.Top - top - 8);

            panelcamaraIA.SetBounds(left, top, width, height);
        }

        private void HideQaPanelForPrinterSingle()
        {
            if (panelcamaraIA == null)
                return;

            // In the single-part flow the panel stays visible, is re-laid out and is brought on
            // top, instead of being hidden.
            if (IsQaSinglePartFlow())
            {
                PositionQaPanelForCurrentMode();
                panelcamaraIA.BringToFront();
                return;
            }

            panelcamaraIA.Controls.Clear();
            panelcamaraIA.Visible = false;
        }

        /// <summary>
        /// Returns 1 unless SNP-different is "SI", integration is inactive and snp is positive. It
        /// returns 0 when nothing remains. Otherwise it returns the remaining count, capped by
        /// modo_activocontador (at least 1). Example: snp 10, con 8, modo 5 gives min(5, 2) = 2.
        /// </summary>
        private int GetSnpDifferentCountForCurrentOk()
        {
            if (!string.Equals(
                    Program.NormalizeSiNo(Program.snpDifferent),
                    "SI",
                    StringComparison.OrdinalIgnoreCase) ||
                IsFinaIntegrationActive() ||
                Program.snp <= 0)
                return 1;

            int remaining = Math.Max(0, Program.snp - con);
            if (remaining <= 0)
                return 0;

            return Math.Min(
                Math.Max(1, Program.modo_activocontador),
                remaining);
        }

        private bool TryReserveCurrentBoxCell(int finaCompletingCell)
        {
            if (estadoCeldas == null || estadoCeldas.Count == 0)
            {
                MostrarMensajeTemporal(
                    "No hay una caja activa para registrar la pieza.", 4);
                txtCodigo.Text = string.Empty;
                txtCodigo.Focus();
                return false;
            }

            // An explicit cell wins; otherwise QAIN "SI" uses the blinking cell and any other
            // value uses the current cell.
            int cellIndex = finaCompletingCell >= 0
                ? finaCompletingCell
                : (Program.QAIN == "SI" ? celdaParpadeante : celdaActual);
            // An index past the end means every cell is taken, so the operator must scan the final
            // QR.
            if (cellIndex < 0 || cellIndex >= estadoCeldas.Count)
            {
                MostrarMensajeTemporal(
                    "La caja ya esta completa. Espere y escanee el QR final antes de registrar otra pieza.",
                    5);
                txtCodigo.Text = string.Empty;
                txtCodigo.Enabled = true;
                txtCodigo.Focus();
                return false;
            }

            estadoCeldas[cellIndex] = 2;
            // Only an explicit cell moves celdaActual here.
            if (finaCompletingCell >= 0)
                celdaActual = cellIndex;
            return true;
        }

        private void RestoreLastReservedBoxCell()
        {
            if (estadoCeldas == null || estadoCeldas.Count == 0)
                return;

            // Steps back one cell, clamped to the last index; for example, celdaActual 5 with 4
            // cells restores cell 3. A celdaActual of 0 gives -1 and nothing changes.
            int restoredCell = Math.Min(celdaActual - 1,
                estadoCeldas.Count - 1);
            if (restoredCell < 0)
                return;

            celdaActual = restoredCell;
            estadoCeldas[restoredCell] = 0;
            InvalidarCaja();
        }
    }
}
