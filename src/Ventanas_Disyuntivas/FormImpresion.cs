/*
 * Shows a borderless dialog with a combo that holds one entry per run from the context. It
 * displays the selected run's work order, part, description, lot and printer, and prints that
 * run's label on request. The general constructor fills the combo, and the side constructor builds
 * a one-slot context from a single work-order table, then sets bo. Every table value is read from
 * the first row through Valor, which tries alternative column names in turn. Printing takes one of
 * two routes: a reprint of the last OLS label under the supervisor's payroll number, or an SNP
 * label print with the operator, lot, bo and slot printer.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using BelreVex.Consulta_Altas.SAP;
using BelreVex.Ventanas_Disyuntivas.Dialogs;

namespace BelreVex.Ventanas_Disyuntivas
{
    /// <summary>
    /// Supervisor-authorized print of the SAP work-order box label, opened from the operator
    /// footer ("Reimprimir WO"). The operator picks the run (slot) whose work order is printed on
    /// that run's printer. In sin-backflush mode outside OLSDOS the last OLS label is reprinted
    /// instead, as the Input screen does.
    /// </summary>
    public class FormImpresion : Form
    {
        /// <summary>What MenuOperador hands over: the operator and one option per run.</summary>
        public sealed class MenuOperadorPrintContext
        {
            public string UserOperation { get; set; }
            public List<MenuOperadorPrintSlotOption> Slots { get; } = new List<MenuOperadorPrintSlotOption>();
        }

        /// <summary>One run that can be printed: its work order table and its printer.</summary>
        public sealed class MenuOperadorPrintSlotOption
        {
            public int SlotIndex { get; set; }
            public string DisplayName { get; set; }
            public string Modelo { get; set; }
            public string ModeloCliente { get; set; }
            public string PrinterName { get; set; }
            public string CurrentWorkOrder { get; set; }
            public DataTable WorkOrderTable { get; set; }

            public override string ToString()
            {
                // This text is what the combo displays for each run, for example "LH -- 123 -- WO
                // 456".
                return DisplayName + " -- " + Modelo + " -- WO " + CurrentWorkOrder;
            }
        }

        private readonly MenuOperadorPrintContext context;
        // BOOKERON line of the side (LH 1, RH 2); 0 outside BOOKERON, where the slot printer is used.
        private readonly int bo;
        private ComboBox cboCorrida;
        private Label lblDetalle;

        public FormImpresion(MenuOperadorPrintContext context)
        {
            // A null context becomes an empty one, so the combo stays empty and the detail label
            // is blank.
            this.context = context ?? new MenuOperadorPrintContext();
            InitializeComponent();
            foreach (var slot in this.context.Slots)
                cboCorrida.Items.Add(slot);
            // Setting the index raises SelectedIndexChanged, which fills lblDetalle for the first
            // run.
            if (cboCorrida.Items.Count > 0)
                cboCorrida.SelectedIndex = 0;
        }

        /// <summary>BOOKERON (MenuOperadorAlvitor): the work order of one side, LH or RH.</summary>
        public FormImpresion(string nombre, DataTable dtWorkOrder, string side)
            : this(CrearContextoLado(nombre, dtWorkOrder, side))
        {
            // Matching ignores case, so "lh" gives 1 and any other side gives 0.
            bo = string.Equals(side, "LH", StringComparison.OrdinalIgnoreCase) ? 1
                : string.Equals(side, "RH", StringComparison.OrdinalIgnoreCase) ? 2 : 0;
            // The chained constructor already filled the detail while bo was still 0, so it is
            // refreshed here to show the side's printer.
            cboCorrida_SelectedIndexChanged(cboCorrida, EventArgs.Empty);
        }

        private static MenuOperadorPrintContext CrearContextoLado(string nombre, DataTable dtWorkOrder, string side)
        {
            var contexto = new MenuOperadorPrintContext { UserOperation = nombre };
            // PrinterName is left unset for a side slot, so the detail falls back to a printer
            // chosen by mode and bo.
            contexto.Slots.Add(new MenuOperadorPrintSlotOption
            {
                DisplayName = side,
                Modelo = Valor(dtWorkOrder, "Número Parte", "ItemCode"),
                CurrentWorkOrder = Valor(dtWorkOrder, "Work Order"),
                WorkOrderTable = dtWorkOrder
            });
            return contexto;
        }

        /// <summary>
        /// Returns the trimmed value of the first listed column that exists and is not DBNull in
        /// row 0. For example, with only ItemCode holding " 123 ", ("Número Parte", "ItemCode")
        /// gives "123". A null table, a table with no rows, or no matching column gives an empty
        /// string.
        /// </summary>
        private static string Valor(DataTable table, params string[] columnas)
        {
            if (table == null || table.Rows.Count == 0) return string.Empty;
            foreach (string columna in columnas)
            {
                if (table.Columns.Contains(columna) && table.Rows[0][columna] != DBNull.Value)
                    return table.Rows[0][columna].ToString().Trim();
            }
            return string.Empty;
        }

        private void cboCorrida_SelectedIndexChanged(object sender, EventArgs e)
        {
            var slot = cboCorrida.SelectedItem as MenuOperadorPrintSlotOption;
            if (slot == null) { lblDetalle.Text = string.Empty; return; }
            lblDetalle.Text =
                "Work Order: " + Valor(slot.WorkOrderTable, "Work Order") + "\n" +
                "Número Parte: " + Valor(slot.WorkOrderTable, "Número Parte", "ItemCode") + "\n" +
                "Descripción: " + Valor(slot.WorkOrderTable, "Descripción", "Dscription") + "\n" +
                "Lote: " + Program.lote + "\n" +
                "Impresora: " + (!string.IsNullOrWhiteSpace(slot.PrinterName) ? slot.PrinterName
                    : Program.modo == "BOOKERON" ? (bo == 1 ? "PRINTERWO1" : "PRINTERWO2") : "PRINTERWO");
        }

        private void btnImprimir_Click(object sender, EventArgs e)
        {
            var slot = cboCorrida.SelectedItem as MenuOperadorPrintSlotOption;
            // A slot with no rows has nothing to print, so it only gets a warning.
            if (slot == null || slot.WorkOrderTable == null || slot.WorkOrderTable.Rows.Count == 0)
            {
                MessageBox.Show("No hay Work Order para imprimir.", "Impresion", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (Program.ModoSinBackflushActivo() && Program.olsdos != 1)
            {
                string error;
                if (!WorkS.ReimprimirUltimaEtiquetaOlsSinBackflush(slot.WorkOrderTable, Program.nominasup, out error))
                {
                    MessageBox.Show(error, "Reimpresion", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                ToastNotifier.Mostrar("Reimpresion enviada y registrada.", 3);
                // Returning here means the reprint path never also sends the SNP print below.
                return;
            }

            // bo is 0 outside the side constructor, and slot.PrinterName may be null for a side
            // slot.
            WorkS.Imprimir_ClickLabelSNP(slot.WorkOrderTable, context.UserOperation, Program.lote, bo, slot.PrinterName);
        }

        private void InitializeComponent()
        {
            var header = new Label
            {
                Dock = DockStyle.Top,
                Height = 60,
                BackColor = Color.SteelBlue,
                ForeColor = Color.White,
                Font = new Font("Microsoft Sans Serif", 20F),
                Text = "Imprimir Work Order",
                TextAlign = ContentAlignment.MiddleCenter
            };
            var lblCorrida = new Label
            {
                AutoSize = true,
                Font = new Font("Microsoft Sans Serif", 12F),
                ForeColor = SystemColors.Control,
                Location = new Point(30, 90),
                Text = "Corrida"
            };
            cboCorrida = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Microsoft Sans Serif", 12F),
                Location = new Point(130, 86),
                Size = new Size(560, 28)
            };
            cboCorrida.SelectedIndexChanged += cboCorrida_SelectedIndexChanged;
            lblDetalle = new Label
            {
                Font = new Font("Microsoft Sans Serif", 12F),
                ForeColor = SystemColors.Control,
                Location = new Point(30, 135),
                Size = new Size(660, 140)
            };

            var footer = new ToolStrip
            {
                AutoSize = false,
                BackColor = Color.SteelBlue,
                Dock = DockStyle.Bottom,
                ImageScalingSize = new Size(95, 95),
                Size = new Size(725, 100),
                GripStyle = ToolStripGripStyle.Hidden
            };
            var btnImprimir = new ToolStripButton
            {
                AutoSize = false,
                Font = new Font("Microsoft Sans Serif", 9.75F),
                ForeColor = SystemColors.ButtonHighlight,
                Image = Properties.Resources.impre,
                ImageTransparentColor = Color.Magenta,
                Size = new Size(97, 97),
                Text = "Imprimir",
                TextAlign = ContentAlignment.BottomCenter,
                TextImageRelation = TextImageRelation.Overlay
            };
            btnImprimir.Click += btnImprimir_Click;
            var btnSalir = new ToolStripButton
            {
                AutoSize = false,
                Font = new Font("Microsoft Sans Serif", 9.75F),
                ForeColor = SystemColors.ButtonHighlight,
                Size = new Size(97, 97),
                Text = "Salir",
                TextAlign = ContentAlignment.BottomCenter
            };
            btnSalir.Click += (s, e) => Close();
            footer.Items.AddRange(new ToolStripItem[]
            {
                new ToolStripSeparator { AutoSize = false, Size = new Size(60, 85) }, btnImprimir,
                new ToolStripSeparator { AutoSize = false, Size = new Size(70, 85) }, btnSalir
            });

            BackColor = Color.FromArgb(60, 60, 60);
            ClientSize = new Size(725, 400);
            Controls.Add(lblDetalle);
            Controls.Add(cboCorrida);
            Controls.Add(lblCorrida);
            Controls.Add(header);
            Controls.Add(footer);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            Name = "FormImpresion";
            Text = "Imprimir Work Order";
        }
    }
}
