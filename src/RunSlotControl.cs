using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace BelreVex
{
    /// <summary>
    /// One multi-part slot on the operator screen: part, work order, count against SNP, box
    /// number, the box cells, the material state, the defects to pick when the slot inspects, and
    /// a reset button. The manual QR (the slot's start payload, model + "$") is shown only while
    /// MenuOperador allows a hand-printed single label. The control only shows the RunSlotContext
    /// bound to it; MenuOperador changes the context and calls RefreshSlot.
    /// </summary>
    public class RunSlotControl : UserControl
    {
        private readonly Label lblTitulo;
        private readonly Label lblModelo;
        private readonly Label lblWo;
        private readonly Label lblConteo;
        private readonly Label lblMaterial;
        private readonly PictureBox picModelo;
        private readonly PictureBox picManualQr;
        private readonly Panel pnlCeldas;
        private readonly FlowLayoutPanel pnlDefectos;
        private readonly Button btnReiniciar;
        private RunSlotContext _slot;
        private DataTable _defectosMostrados;
        private string _manualQrPayload;

        /// <summary>
        /// Sends the slot bound when the button is clicked and the trimmed defect name of that
        /// button.
        /// </summary>
        public event Action<RunSlotContext, string> DefectoSeleccionado;
        public event Action<RunSlotContext> ReiniciarSlotSolicitado;

        public RunSlotControl()
        {
            BackColor = Color.FromArgb(18, 52, 74);
            ForeColor = Color.White;
            BorderStyle = BorderStyle.FixedSingle;

            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 7 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));

            lblTitulo = NuevaEtiqueta(14F);
            lblModelo = NuevaEtiqueta(11F);
            lblWo = NuevaEtiqueta(11F);
            lblConteo = NuevaEtiqueta(18F);
            lblMaterial = NuevaEtiqueta(10F);
            picModelo = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom };
            picManualQr = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Visible = false, BackColor = Color.White };
            pnlCeldas = new Panel { Dock = DockStyle.Fill };
            pnlCeldas.Paint += PnlCeldas_Paint;
            pnlCeldas.Resize += (s, e) => pnlCeldas.Invalidate();
            pnlDefectos = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true };
            btnReiniciar = new Button
            {
                Text = "Reiniciar",
                Dock = DockStyle.Fill,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(21, 76, 107),
                TabStop = false
            };
            // Clicks do nothing while no slot is bound.
            btnReiniciar.Click += (s, e) => { if (_slot != null) ReiniciarSlotSolicitado?.Invoke(_slot); };

            layout.Controls.Add(lblTitulo, 0, 0);
            layout.SetColumnSpan(lblTitulo, 2);
            layout.Controls.Add(lblModelo, 0, 1);
            layout.SetColumnSpan(lblModelo, 2);
            layout.Controls.Add(lblWo, 0, 2);
            layout.SetColumnSpan(lblWo, 2);
            layout.Controls.Add(lblConteo, 0, 3);
            layout.Controls.Add(lblMaterial, 1, 3);
            layout.Controls.Add(pnlCeldas, 0, 4);
            layout.Controls.Add(picModelo, 1, 4);
            layout.Controls.Add(pnlDefectos, 0, 5);
            layout.Controls.Add(picManualQr, 1, 5);
            layout.Controls.Add(btnReiniciar, 0, 6);
            layout.SetColumnSpan(btnReiniciar, 2);
            Controls.Add(layout);
        }

        private static Label NuevaEtiqueta(float size)
        {
            return new Label
            {
                Dock = DockStyle.Fill,
                Font = new Font("Microsoft Sans Serif", size, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true
            };
        }

        public bool ManualQrVisible
        {
            get { return picManualQr.Visible; }
            set
            {
                // The image is built before the box is shown, so it never appears with an outdated
                // code.
                if (value) ActualizarManualQr();
                picManualQr.Visible = value;
            }
        }

        public void Bind(RunSlotContext slot)
        {
            _slot = slot;
            RefreshSlot();
        }

        public void RefreshSlot()
        {
            // RefreshSlot may be called from any thread. Off the UI thread it queues itself and
            // returns before the labels change.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(RefreshSlot));
                return;
            }
            // Nothing is drawn until Bind has given a slot.
            if (_slot == null) return;

            lblTitulo.Text = "SLOT " + _slot.SlotIndex + (string.IsNullOrWhiteSpace(_slot.PlayerAlias) ? "" : " | " + _slot.PlayerAlias);
            lblModelo.Text = (_slot.Modelo ?? "") + (string.IsNullOrWhiteSpace(_slot.Descripcion) ? "" : "  " + _slot.Descripcion);
            // For example, an empty WO at box 3 of 5 reads "WO: -   Caja: 3/5". With PlannedBoxes
            // at 0 it reads only "Caja: 3".
            lblWo.Text = "WO: " + (string.IsNullOrWhiteSpace(_slot.WO) ? "-" : _slot.WO)
                + "   Caja: " + _slot.CurrentBox + (_slot.PlannedBoxes > 0 ? "/" + _slot.PlannedBoxes : "");
            lblConteo.Text = _slot.Conteo + " / " + _slot.Snp;
            lblConteo.ForeColor = _slot.Finalizado ? Color.LightGreen : Color.White;
            // The box-scan prompt takes precedence over the material message.
            lblMaterial.Text = _slot.WaitingForBoxScan ? "Escanee etiqueta de caja" : (_slot.MaterialStatusMessage ?? "");
            lblMaterial.ForeColor = _slot.MaterialBlocked ? Color.OrangeRed : Color.Gold;
            BackColor = _slot.MaterialBlocked ? Color.FromArgb(90, 30, 30) : Color.FromArgb(18, 52, 74);
            // The image is reassigned only when it is a different object, so refreshing with the
            // same image does not repaint it.
            if (!ReferenceEquals(picModelo.Image, _slot.Imagen)) picModelo.Image = _slot.Imagen;

            CargarDefectos();
            // While hidden, the QR is left as it is. Setting ManualQrVisible to true brings it up
            // to date.
            if (picManualQr.Visible) ActualizarManualQr();
            pnlCeldas.Invalidate();
        }

        private void CargarDefectos()
        {
            // Outside the inspection flow the list counts as null, which clears the buttons.
            DataTable defectos = _slot.UsesInspectionFlow ? _slot.DefectosDisponibles : null;
            // Buttons are rebuilt only when the table object changes. Rows changed inside the same
            // DataTable stay unseen until another table is assigned.
            if (ReferenceEquals(defectos, _defectosMostrados)) return;
            _defectosMostrados = defectos;
            pnlDefectos.Controls.Clear();
            // Without a NombreDefecto column the panel stays empty.
            if (defectos == null || !defectos.Columns.Contains("NombreDefecto")) return;

            foreach (DataRow row in defectos.Rows)
            {
                string nombre = Convert.ToString(row["NombreDefecto"]).Trim();
                // Blank names get no button.
                if (nombre.Length == 0) continue;
                Button btn = new Button
                {
                    Text = nombre,
                    Size = new Size(120, 40),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(30, 144, 255),
                    TabStop = false
                };
                // This reads _slot at click time. If a new slot shares the same table, the old
                // buttons report the new slot.
                btn.Click += (s, e) => DefectoSeleccionado?.Invoke(_slot, nombre);
                pnlDefectos.Controls.Add(btn);
            }
        }

        private void ActualizarManualQr()
        {
            string payload = _slot == null ? "" : _slot.StartupQrPayload;
            // Regenerates only when the payload changed or no image is present yet.
            if (payload == _manualQrPayload && picManualQr.Image != null) return;
            _manualQrPayload = payload;
            // The old image is detached before disposal, so the box never paints a disposed image.
            Image anterior = picManualQr.Image;
            picManualQr.Image = null;
            anterior?.Dispose();
            if (string.IsNullOrEmpty(payload)) return;

            // Error correction level M, drawn at 6 pixels per module.
            using (var generator = new QRCoder.QRCodeGenerator())
            using (var data = generator.CreateQrCode(payload, QRCoder.QRCodeGenerator.ECCLevel.M))
            using (var code = new QRCoder.QRCode(data))
                picManualQr.Image = code.GetGraphic(6);
        }

        /// <summary>
        /// One cell per place in the box (Filas x Columnas), filled green once its state is 2 and
        /// outlined in yellow at the current place.
        /// </summary>
        private void PnlCeldas_Paint(object sender, PaintEventArgs e)
        {
            // Zero rows, zero columns or no states draw nothing, which also keeps the division
            // below away from zero.
            if (_slot == null || _slot.Filas <= 0 || _slot.Columnas <= 0 || _slot.EstadoCeldas == null) return;
            float w = (float)pnlCeldas.ClientSize.Width / _slot.Columnas;
            float h = (float)pnlCeldas.ClientSize.Height / _slot.Filas;
            using (Brush lleno = new SolidBrush(Color.FromArgb(46, 160, 67)))
            using (Brush vacio = new SolidBrush(Color.FromArgb(40, 70, 95)))
            using (Pen borde = new Pen(Color.FromArgb(124, 199, 227)))
            using (Pen actual = new Pen(Color.Gold, 3))
            {
                // States beyond Filas x Columnas are ignored. With fewer states, the rest of the
                // grid is left unpainted.
                for (int i = 0; i < _slot.EstadoCeldas.Count && i < _slot.Filas * _slot.Columnas; i++)
                {
                    // Cells run row by row. With 4 columns, index 6 is row 1, column 2. Each cell
                    // is inset 2 px on every side.
                    RectangleF r = new RectangleF((i % _slot.Columnas) * w + 2, (i / _slot.Columnas) * h + 2, w - 4, h - 4);
                    e.Graphics.FillRectangle(_slot.EstadoCeldas[i] == 2 ? lleno : vacio, r);
                    // A CeldaActual outside the drawn range outlines no cell in gold.
                    e.Graphics.DrawRectangle(i == _slot.CeldaActual ? actual : borde, r.X, r.Y, r.Width, r.Height);
                }
            }
        }
    }
}
