// Designer part of Reporte_esta (the original was lost): builds the controls the form's code
// declares and uses, wired to the handlers that exist, laid out plainly.
namespace BelreVex.Ingeniero
{
    partial class Reporte_esta
    {
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.btnCancelar = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator5 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripButton1 = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.btnEliminar = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripButton2 = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
            this.tlstrpFooter = new System.Windows.Forms.ToolStrip();
            this.lblTipo = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.dateTimePickerInicio = new System.Windows.Forms.DateTimePicker();
            this.label2 = new System.Windows.Forms.Label();
            this.comboBoxPeriodo = new System.Windows.Forms.ComboBox();
            this.label3 = new System.Windows.Forms.Label();
            this.comboBoxTurno = new System.Windows.Forms.ComboBox();
            this.comboBoxLinea = new System.Windows.Forms.ComboBox();
            this.label4 = new System.Windows.Forms.Label();
            this.txtCorreo = new System.Windows.Forms.TextBox();
            this.btnGenerarGrafico = new System.Windows.Forms.Button();
            this.chart1 = new System.Windows.Forms.DataVisualization.Charting.Chart();
            this.a = new System.Windows.Forms.PictureBox();

            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.AutoSize = false;
            this.toolStripSeparator1.Size = new System.Drawing.Size(20, 85);
            // 
            // btnCancelar
            // 
            this.btnCancelar.Name = "btnCancelar";
            this.btnCancelar.AutoSize = false;
            this.btnCancelar.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular);
            this.btnCancelar.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.btnCancelar.Size = new System.Drawing.Size(90, 85);
            this.btnCancelar.Text = "Cerrar";
            this.btnCancelar.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnCancelar.Click += new System.EventHandler(this.btnCancelar_Click);
            // 
            // toolStripSeparator5
            // 
            this.toolStripSeparator5.Name = "toolStripSeparator5";
            this.toolStripSeparator5.AutoSize = false;
            this.toolStripSeparator5.Size = new System.Drawing.Size(20, 85);
            // 
            // toolStripButton1
            // 
            this.toolStripButton1.Name = "toolStripButton1";
            this.toolStripButton1.AutoSize = false;
            this.toolStripButton1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular);
            this.toolStripButton1.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.toolStripButton1.Size = new System.Drawing.Size(90, 85);
            this.toolStripButton1.Text = "";
            this.toolStripButton1.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.toolStripButton1.Visible = false;
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.AutoSize = false;
            this.toolStripSeparator2.Size = new System.Drawing.Size(20, 85);
            // 
            // btnEliminar
            // 
            this.btnEliminar.Name = "btnEliminar";
            this.btnEliminar.AutoSize = false;
            this.btnEliminar.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular);
            this.btnEliminar.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.btnEliminar.Size = new System.Drawing.Size(90, 85);
            this.btnEliminar.Text = "";
            this.btnEliminar.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnEliminar.Visible = false;
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.AutoSize = false;
            this.toolStripSeparator3.Size = new System.Drawing.Size(20, 85);
            // 
            // toolStripButton2
            // 
            this.toolStripButton2.Name = "toolStripButton2";
            this.toolStripButton2.AutoSize = false;
            this.toolStripButton2.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular);
            this.toolStripButton2.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.toolStripButton2.Size = new System.Drawing.Size(90, 85);
            this.toolStripButton2.Text = "";
            this.toolStripButton2.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.toolStripButton2.Visible = false;
            // 
            // toolStripSeparator4
            // 
            this.toolStripSeparator4.Name = "toolStripSeparator4";
            this.toolStripSeparator4.AutoSize = false;
            this.toolStripSeparator4.Size = new System.Drawing.Size(20, 85);
            // 
            // tlstrpFooter
            // 
            this.tlstrpFooter.Name = "tlstrpFooter";
            this.tlstrpFooter.AutoSize = false;
            this.tlstrpFooter.BackColor = System.Drawing.Color.SteelBlue;
            this.tlstrpFooter.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.tlstrpFooter.Size = new System.Drawing.Size(851, 100);
            this.tlstrpFooter.Text = "tlstrpFooter";
            // 
            // lblTipo
            // 
            this.lblTipo.Name = "lblTipo";
            this.lblTipo.Location = new System.Drawing.Point(20, 20);
            this.lblTipo.Size = new System.Drawing.Size(810, 40);
            this.lblTipo.Font = new System.Drawing.Font("Microsoft Sans Serif", 20F, System.Drawing.FontStyle.Bold);
            this.lblTipo.ForeColor = System.Drawing.Color.White;
            this.lblTipo.Text = "Estadísticas de Pintura (GP12)";
            // 
            // label1
            // 
            this.label1.Name = "label1";
            this.label1.Location = new System.Drawing.Point(20, 80);
            this.label1.Size = new System.Drawing.Size(200, 30);
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Regular);
            this.label1.ForeColor = System.Drawing.Color.White;
            this.label1.Text = "Fecha de inicio:";
            // 
            // dateTimePickerInicio
            // 
            this.dateTimePickerInicio.Name = "dateTimePickerInicio";
            this.dateTimePickerInicio.Location = new System.Drawing.Point(230, 80);
            this.dateTimePickerInicio.Size = new System.Drawing.Size(250, 30);
            this.dateTimePickerInicio.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Regular);
            this.dateTimePickerInicio.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            // 
            // label2
            // 
            this.label2.Name = "label2";
            this.label2.Location = new System.Drawing.Point(20, 130);
            this.label2.Size = new System.Drawing.Size(200, 30);
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Regular);
            this.label2.ForeColor = System.Drawing.Color.White;
            this.label2.Text = "Periodo:";
            // 
            // comboBoxPeriodo
            // 
            this.comboBoxPeriodo.Name = "comboBoxPeriodo";
            this.comboBoxPeriodo.Location = new System.Drawing.Point(230, 130);
            this.comboBoxPeriodo.Size = new System.Drawing.Size(250, 30);
            this.comboBoxPeriodo.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Regular);
            this.comboBoxPeriodo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            // 
            // label3
            // 
            this.label3.Name = "label3";
            this.label3.Location = new System.Drawing.Point(20, 180);
            this.label3.Size = new System.Drawing.Size(200, 30);
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Regular);
            this.label3.ForeColor = System.Drawing.Color.White;
            this.label3.Text = "Turno:";
            // 
            // comboBoxTurno
            // 
            this.comboBoxTurno.Name = "comboBoxTurno";
            this.comboBoxTurno.Location = new System.Drawing.Point(230, 180);
            this.comboBoxTurno.Size = new System.Drawing.Size(600, 30);
            this.comboBoxTurno.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Regular);
            this.comboBoxTurno.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            // 
            // comboBoxLinea
            // 
            this.comboBoxLinea.Name = "comboBoxLinea";
            this.comboBoxLinea.Location = new System.Drawing.Point(230, 230);
            this.comboBoxLinea.Size = new System.Drawing.Size(250, 30);
            this.comboBoxLinea.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Regular);
            this.comboBoxLinea.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            // 
            // label4
            // 
            this.label4.Name = "label4";
            this.label4.Location = new System.Drawing.Point(20, 280);
            this.label4.Size = new System.Drawing.Size(200, 30);
            this.label4.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Regular);
            this.label4.ForeColor = System.Drawing.Color.White;
            this.label4.Text = "Correo:";
            // 
            // txtCorreo
            // 
            this.txtCorreo.Name = "txtCorreo";
            this.txtCorreo.Location = new System.Drawing.Point(230, 280);
            this.txtCorreo.Size = new System.Drawing.Size(400, 30);
            this.txtCorreo.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Regular);
            this.txtCorreo.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.textBox1_KeyPress);
            // 
            // btnGenerarGrafico
            // 
            this.btnGenerarGrafico.Name = "btnGenerarGrafico";
            this.btnGenerarGrafico.Location = new System.Drawing.Point(650, 275);
            this.btnGenerarGrafico.Size = new System.Drawing.Size(180, 40);
            this.btnGenerarGrafico.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold);
            this.btnGenerarGrafico.Text = "Generar reporte";
            this.btnGenerarGrafico.BackColor = System.Drawing.Color.SteelBlue;
            this.btnGenerarGrafico.ForeColor = System.Drawing.Color.White;
            this.btnGenerarGrafico.Click += new System.EventHandler(this.btnGenerarGrafico_Click);
            // 
            // chart1
            // 
            this.chart1.Name = "chart1";
            this.chart1.Location = new System.Drawing.Point(20, 330);
            this.chart1.Size = new System.Drawing.Size(810, 280);
            // 
            // a
            // 
            this.a.Name = "a";
            this.a.Location = new System.Drawing.Point(20, 330);
            this.a.Size = new System.Drawing.Size(10, 10);
            this.a.Visible = false;
            // 
            // Reporte_esta
            // 
            this.BackColor = System.Drawing.Color.FromArgb(60, 60, 60);
            this.ClientSize = new System.Drawing.Size(851, 720);
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Name = "Reporte_esta";
            this.Text = "Estadísticas";
            this.tlstrpFooter.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripSeparator1,
            this.btnCancelar,
            this.toolStripSeparator5,
            this.toolStripButton1,
            this.toolStripSeparator2,
            this.btnEliminar,
            this.toolStripSeparator3,
            this.toolStripButton2,
            this.toolStripSeparator4});
            this.Controls.Add(this.a);
            this.Controls.Add(this.chart1);
            this.Controls.Add(this.btnGenerarGrafico);
            this.Controls.Add(this.txtCorreo);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.comboBoxLinea);
            this.Controls.Add(this.comboBoxTurno);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.comboBoxPeriodo);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.dateTimePickerInicio);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.lblTipo);
            this.Controls.Add(this.tlstrpFooter);
            this.Load += new System.EventHandler(this.Reporte_Load);
        }
    }
}
