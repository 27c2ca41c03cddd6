using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace BelreVex
{
    /// <summary>
    /// Work-order detail: the work-order rows above and its materials below. The form is named
    /// "dgvWO" so callers find an open one through Application.OpenForms["dgvWO"]. A timer handed
    /// in through SetTimer (the callers' auto-close) is stopped when the form closes.
    /// </summary>
    public class dgvWO : Form
    {
        private readonly DataGridView dgvWorkOrder;
        private readonly DataGridView dgvMateriales;
        private Timer timerCierre;

        public dgvWO(DataTable dtMaterials, DataTable dtWorkOrder) : this(dtMaterials, dtWorkOrder, null) { }

        public dgvWO(DataTable dtMaterials, DataTable dtWorkOrder, string title)
        {
            Name = "dgvWO";
            Text = string.IsNullOrWhiteSpace(title) ? "Detalles WO" : title;
            ClientSize = new Size(1000, 600);
            StartPosition = FormStartPosition.CenterScreen;

            dgvWorkOrder = CrearGrid(dtWorkOrder);
            dgvMateriales = CrearGrid(dtMaterials);

            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 35));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 65));
            layout.Controls.Add(CrearTitulo("WORK ORDER"), 0, 0);
            layout.Controls.Add(dgvWorkOrder, 0, 1);
            layout.Controls.Add(CrearTitulo("MATERIALES"), 0, 2);
            layout.Controls.Add(dgvMateriales, 0, 3);
            Controls.Add(layout);

            FormClosed += (s, e) => DetenerTimer();
        }

        /// <summary>
        /// Keeps the caller's auto-close timer, so it is stopped when the form closes before it
        /// fires.
        /// </summary>
        public void SetTimer(Timer timer)
        {
            DetenerTimer();
            timerCierre = timer;
        }

        private void DetenerTimer()
        {
            if (timerCierre == null) return;
            timerCierre.Stop();
            timerCierre = null;
        }

        private static Label CrearTitulo(string texto)
        {
            return new Label
            {
                Text = texto,
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };
        }

        private static DataGridView CrearGrid(DataTable source)
        {
            return new DataGridView
            {
                Dock = DockStyle.Fill,
                // A copy: MenuOperador clears its dtWorkOrder as soon as the order is blocked.
                DataSource = source?.Copy(),
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect
            };
        }
    }
}
