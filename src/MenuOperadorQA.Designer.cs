namespace BelreVex
{
    partial class MenuOperadorQA
    {
        private System.ComponentModel.IContainer components = null;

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MenuOperadorQA));
            System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea1 = new System.Windows.Forms.DataVisualization.Charting.ChartArea();
            System.Windows.Forms.DataVisualization.Charting.Legend legend1 = new System.Windows.Forms.DataVisualization.Charting.Legend();
            System.Windows.Forms.DataVisualization.Charting.Series series1 = new System.Windows.Forms.DataVisualization.Charting.Series();
            this.tlstrpFooter = new System.Windows.Forms.ToolStrip();
            this.toolStripSeparator5 = new System.Windows.Forms.ToolStripSeparator();
            this.btnIniciar = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripSeparator14 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripSeparator15 = new System.Windows.Forms.ToolStripSeparator();
            this.btnAgregar = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripSeparator11 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripSeparator7 = new System.Windows.Forms.ToolStripSeparator();
            this.btnRep = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.btngraficar = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.btnEditar = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator6 = new System.Windows.Forms.ToolStripSeparator();
            this.btnEliminarr = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator13 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripSeparator8 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripSeparator12 = new System.Windows.Forms.ToolStripSeparator();
            this.btnIngeniero = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator9 = new System.Windows.Forms.ToolStripSeparator();
            this.btnCancelar = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator10 = new System.Windows.Forms.ToolStripSeparator();
            this.btnTurnos = new System.Windows.Forms.ToolStripButton();
            this.listHistorial = new System.Windows.Forms.ListBox();
            this.timerFoto = new System.Windows.Forms.Timer(this.components);
            this.timerCodigo = new System.Windows.Forms.Timer(this.components);
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.lblContador = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.txtModelo = new System.Windows.Forms.TextBox();
            this.comboBoxModelos = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.txtDefectos = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.panelDefectos = new System.Windows.Forms.Panel();
            this.label6 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.label8 = new System.Windows.Forms.Label();
            this.label9 = new System.Windows.Forms.Label();
            this.chart1 = new System.Windows.Forms.DataVisualization.Charting.Chart();
            this.label10 = new System.Windows.Forms.Label();
            this.label11 = new System.Windows.Forms.Label();
            this.label12 = new System.Windows.Forms.Label();
            this.label13 = new System.Windows.Forms.Label();
            this.label14 = new System.Windows.Forms.Label();
            this.modeloBindingSource = new System.Windows.Forms.BindingSource(this.components);
            this.modelo = new BelreVex.Classes_Modelo_labels.Modelo();
            this.modeloDS = new BelreVex.Classes_Modelo_labels.ModeloDS();
            this.modeloDSBindingSource = new System.Windows.Forms.BindingSource(this.components);
            this.modeloTableAdapter = new BelreVex.Classes_Modelo_labels.ModeloTableAdapters.ModeloTableAdapter();
            this.label16 = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.pictureBoxModelo = new System.Windows.Forms.PictureBox();
            this.btnsi = new System.Windows.Forms.PictureBox();
            this.picModelo = new System.Windows.Forms.PictureBox();
            this.picLogo = new System.Windows.Forms.PictureBox();
            this.tlstrpFooter.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.chart1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.modeloBindingSource)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.modelo)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.modeloDS)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.modeloDSBindingSource)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxModelo)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.btnsi)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picModelo)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picLogo)).BeginInit();
            this.SuspendLayout();
            // 
            // tlstrpFooter
            // 
            this.tlstrpFooter.AutoSize = false;
            this.tlstrpFooter.BackColor = System.Drawing.Color.SteelBlue;
            this.tlstrpFooter.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.tlstrpFooter.ImageScalingSize = new System.Drawing.Size(95, 95);
            this.tlstrpFooter.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripSeparator5,
            this.btnIniciar,
            this.toolStripSeparator1,
            this.toolStripSeparator14,
            this.toolStripSeparator15,
            this.btnAgregar,
            this.toolStripSeparator4,
            this.toolStripSeparator11,
            this.toolStripSeparator7,
            this.btnRep,
            this.toolStripSeparator2,
            this.btngraficar,
            this.toolStripSeparator3,
            this.btnEditar,
            this.toolStripSeparator6,
            this.btnEliminarr,
            this.toolStripSeparator13,
            this.toolStripSeparator8,
            this.toolStripSeparator12,
            this.btnIngeniero,
            this.toolStripSeparator9,
            this.btnCancelar,
            this.toolStripSeparator10,
            this.btnTurnos});
            this.tlstrpFooter.Location = new System.Drawing.Point(0, 941);
            this.tlstrpFooter.Name = "tlstrpFooter";
            this.tlstrpFooter.Size = new System.Drawing.Size(1920, 91);
            this.tlstrpFooter.TabIndex = 29;
            this.tlstrpFooter.Text = "tlstrpFooter";
            // 
            // toolStripSeparator5
            // 
            this.toolStripSeparator5.AutoSize = false;
            this.toolStripSeparator5.Name = "toolStripSeparator5";
            this.toolStripSeparator5.Size = new System.Drawing.Size(70, 85);
            // 
            // btnIniciar
            // 
            this.btnIniciar.AutoSize = false;
            this.btnIniciar.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnIniciar.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.btnIniciar.Image = ((System.Drawing.Image)(resources.GetObject("btnIniciar.Image")));
            this.btnIniciar.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnIniciar.Name = "btnIniciar";
            this.btnIniciar.Size = new System.Drawing.Size(97, 97);
            this.btnIniciar.Text = "Iniciar";
            this.btnIniciar.TextImageRelation = System.Windows.Forms.TextImageRelation.Overlay;
            this.btnIniciar.Click += new System.EventHandler(this.btnIniciar_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.AutoSize = false;
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(60, 85);
            // 
            // toolStripSeparator14
            // 
            this.toolStripSeparator14.AutoSize = false;
            this.toolStripSeparator14.Name = "toolStripSeparator14";
            this.toolStripSeparator14.Size = new System.Drawing.Size(60, 99);
            // 
            // toolStripSeparator15
            // 
            this.toolStripSeparator15.AutoSize = false;
            this.toolStripSeparator15.Name = "toolStripSeparator15";
            this.toolStripSeparator15.Size = new System.Drawing.Size(60, 85);
            // 
            // btnAgregar
            // 
            this.btnAgregar.AutoSize = false;
            this.btnAgregar.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnAgregar.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.btnAgregar.Image = ((System.Drawing.Image)(resources.GetObject("btnAgregar.Image")));
            this.btnAgregar.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnAgregar.Name = "btnAgregar";
            this.btnAgregar.Size = new System.Drawing.Size(97, 97);
            this.btnAgregar.Text = "Guardar";
            this.btnAgregar.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnAgregar.TextImageRelation = System.Windows.Forms.TextImageRelation.Overlay;
            this.btnAgregar.Click += new System.EventHandler(this.btnAgregar_Click);
            // 
            // toolStripSeparator4
            // 
            this.toolStripSeparator4.AutoSize = false;
            this.toolStripSeparator4.Name = "toolStripSeparator4";
            this.toolStripSeparator4.Size = new System.Drawing.Size(60, 85);
            // 
            // toolStripSeparator11
            // 
            this.toolStripSeparator11.AutoSize = false;
            this.toolStripSeparator11.Name = "toolStripSeparator11";
            this.toolStripSeparator11.Size = new System.Drawing.Size(50, 99);
            // 
            // toolStripSeparator7
            // 
            this.toolStripSeparator7.AutoSize = false;
            this.toolStripSeparator7.Name = "toolStripSeparator7";
            this.toolStripSeparator7.Size = new System.Drawing.Size(60, 85);
            // 
            // btnRep
            // 
            this.btnRep.AutoSize = false;
            this.btnRep.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnRep.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.btnRep.Image = global::BelreVex.Properties.Resources.repo__1_;
            this.btnRep.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnRep.Name = "btnRep";
            this.btnRep.Size = new System.Drawing.Size(97, 97);
            this.btnRep.Text = "Historial Usuario";
            this.btnRep.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnRep.TextImageRelation = System.Windows.Forms.TextImageRelation.Overlay;
            this.btnRep.ToolTipText = "Reporte";
            this.btnRep.Visible = false;
            this.btnRep.Click += new System.EventHandler(this.btnRep_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.AutoSize = false;
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(60, 20);
            this.toolStripSeparator2.Visible = false;
            // 
            // btngraficar
            // 
            this.btngraficar.AutoSize = false;
            this.btngraficar.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.btngraficar.ForeColor = System.Drawing.SystemColors.GradientInactiveCaption;
            this.btngraficar.Image = global::BelreVex.Properties.Resources.defg;
            this.btngraficar.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btngraficar.Name = "btngraficar";
            this.btngraficar.Size = new System.Drawing.Size(97, 97);
            this.btngraficar.Text = "Hora X Hora";
            this.btngraficar.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.btngraficar.TextImageRelation = System.Windows.Forms.TextImageRelation.Overlay;
            this.btngraficar.Visible = false;
            this.btngraficar.Click += new System.EventHandler(this.btngraficar_Click);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.AutoSize = false;
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(60, 20);
            this.toolStripSeparator3.Visible = false;
            // 
            // btnEditar
            // 
            this.btnEditar.AutoSize = false;
            this.btnEditar.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnEditar.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.btnEditar.Image = ((System.Drawing.Image)(resources.GetObject("btnEditar.Image")));
            this.btnEditar.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnEditar.Name = "btnEditar";
            this.btnEditar.Size = new System.Drawing.Size(97, 97);
            this.btnEditar.Text = "Resuemen Reg";
            this.btnEditar.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnEditar.TextImageRelation = System.Windows.Forms.TextImageRelation.Overlay;
            this.btnEditar.Visible = false;
            this.btnEditar.Click += new System.EventHandler(this.btnEditar_Click);
            // 
            // toolStripSeparator6
            // 
            this.toolStripSeparator6.AutoSize = false;
            this.toolStripSeparator6.Name = "toolStripSeparator6";
            this.toolStripSeparator6.Size = new System.Drawing.Size(60, 85);
            // 
            // btnEliminarr
            // 
            this.btnEliminarr.AutoSize = false;
            this.btnEliminarr.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnEliminarr.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.btnEliminarr.Image = ((System.Drawing.Image)(resources.GetObject("btnEliminarr.Image")));
            this.btnEliminarr.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnEliminarr.Name = "btnEliminarr";
            this.btnEliminarr.Size = new System.Drawing.Size(97, 97);
            this.btnEliminarr.Text = "Eliminar";
            this.btnEliminarr.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnEliminarr.TextImageRelation = System.Windows.Forms.TextImageRelation.Overlay;
            this.btnEliminarr.Click += new System.EventHandler(this.btnEliminar_Click);
            // 
            // toolStripSeparator13
            // 
            this.toolStripSeparator13.AutoSize = false;
            this.toolStripSeparator13.Name = "toolStripSeparator13";
            this.toolStripSeparator13.Size = new System.Drawing.Size(60, 85);
            // 
            // toolStripSeparator8
            // 
            this.toolStripSeparator8.AutoSize = false;
            this.toolStripSeparator8.Name = "toolStripSeparator8";
            this.toolStripSeparator8.Size = new System.Drawing.Size(60, 99);
            // 
            // toolStripSeparator12
            // 
            this.toolStripSeparator12.AutoSize = false;
            this.toolStripSeparator12.Name = "toolStripSeparator12";
            this.toolStripSeparator12.Size = new System.Drawing.Size(60, 85);
            // 
            // btnIngeniero
            // 
            this.btnIngeniero.AutoSize = false;
            this.btnIngeniero.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnIngeniero.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.btnIngeniero.Image = ((System.Drawing.Image)(resources.GetObject("btnIngeniero.Image")));
            this.btnIngeniero.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            this.btnIngeniero.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnIngeniero.Name = "btnIngeniero";
            this.btnIngeniero.Size = new System.Drawing.Size(97, 97);
            this.btnIngeniero.Text = "Reiniciar";
            this.btnIngeniero.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnIngeniero.TextImageRelation = System.Windows.Forms.TextImageRelation.Overlay;
            this.btnIngeniero.Click += new System.EventHandler(this.btnIngeniero_Click);
            // 
            // toolStripSeparator9
            // 
            this.toolStripSeparator9.AutoSize = false;
            this.toolStripSeparator9.Name = "toolStripSeparator9";
            this.toolStripSeparator9.Size = new System.Drawing.Size(60, 85);
            // 
            // btnCancelar
            // 
            this.btnCancelar.AutoSize = false;
            this.btnCancelar.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnCancelar.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.btnCancelar.Image = ((System.Drawing.Image)(resources.GetObject("btnCancelar.Image")));
            this.btnCancelar.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnCancelar.Name = "btnCancelar";
            this.btnCancelar.Size = new System.Drawing.Size(97, 97);
            this.btnCancelar.Text = "Cerrar";
            this.btnCancelar.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnCancelar.TextImageRelation = System.Windows.Forms.TextImageRelation.Overlay;
            this.btnCancelar.Click += new System.EventHandler(this.btnCancelar_Click);
            // 
            // toolStripSeparator10
            // 
            this.toolStripSeparator10.AutoSize = false;
            this.toolStripSeparator10.Name = "toolStripSeparator10";
            this.toolStripSeparator10.Size = new System.Drawing.Size(60, 91);
            // 
            // btnTurnos
            // 
            this.btnTurnos.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.btnTurnos.Image = global::BelreVex.Properties.Resources.grafoca;
            this.btnTurnos.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnTurnos.Name = "btnTurnos";
            this.btnTurnos.Size = new System.Drawing.Size(99, 88);
            this.btnTurnos.Text = "toolStripButton1";
            this.btnTurnos.Click += new System.EventHandler(this.btnTurnos_Click);
            // 
            // listHistorial
            // 
            this.listHistorial.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.listHistorial.Font = new System.Drawing.Font("Microsoft Sans Serif", 20F);
            this.listHistorial.FormattingEnabled = true;
            this.listHistorial.ItemHeight = 31;
            this.listHistorial.Location = new System.Drawing.Point(2, 717);
            this.listHistorial.Name = "listHistorial";
            this.listHistorial.Size = new System.Drawing.Size(789, 221);
            this.listHistorial.TabIndex = 32;
            this.listHistorial.SelectedIndexChanged += new System.EventHandler(this.listHistorial_SelectedIndexChanged);
            // 
            // timerFoto
            // 
            this.timerFoto.Interval = 90000;
            this.timerFoto.Tick += new System.EventHandler(this.timerFoto_Tick);
            // 
            // timerCodigo
            // 
            this.timerCodigo.Interval = 500;
            this.timerCodigo.Tick += new System.EventHandler(this.timerCodigo_Tick);
            // 
            // lblContador
            // 
            this.lblContador.AutoSize = true;
            this.lblContador.BackColor = System.Drawing.Color.SteelBlue;
            this.lblContador.Font = new System.Drawing.Font("Microsoft Sans Serif", 32F);
            this.lblContador.Location = new System.Drawing.Point(454, 41);
            this.lblContador.Name = "lblContador";
            this.lblContador.Size = new System.Drawing.Size(222, 51);
            this.lblContador.TabIndex = 46;
            this.lblContador.Text = "Contador: ";
            // 
            // label1
            // 
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 24F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.ForeColor = System.Drawing.SystemColors.Control;
            this.label1.Location = new System.Drawing.Point(21, 138);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(140, 29);
            this.label1.TabIndex = 30;
            this.label1.Text = "Modelo:";
            // 
            // txtModelo
            // 
            this.txtModelo.Font = new System.Drawing.Font("Microsoft Sans Serif", 27.75F);
            this.txtModelo.Location = new System.Drawing.Point(12, 206);
            this.txtModelo.Name = "txtModelo";
            this.txtModelo.ReadOnly = true;
            this.txtModelo.Size = new System.Drawing.Size(558, 49);
            this.txtModelo.TabIndex = 45;
            this.txtModelo.TextChanged += new System.EventHandler(this.txtModelo_TextChanged);
            this.txtModelo.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtModelo_KeyPress);
            // 
            // comboBoxModelos
            // 
            this.comboBoxModelos.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.comboBoxModelos.DropDownHeight = 200;
            this.comboBoxModelos.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxModelos.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.comboBoxModelos.FormattingEnabled = true;
            this.comboBoxModelos.IntegralHeight = false;
            this.comboBoxModelos.Location = new System.Drawing.Point(156, 146);
            this.comboBoxModelos.Name = "comboBoxModelos";
            this.comboBoxModelos.Size = new System.Drawing.Size(300, 21);
            this.comboBoxModelos.TabIndex = 47;
            this.comboBoxModelos.SelectedIndexChanged += new System.EventHandler(this.comboBoxModelos_SelectedIndexChanged_1);
            this.comboBoxModelos.MouseDown += new System.Windows.Forms.MouseEventHandler(this.ComboBox_MouseDown);
            // 
            // label2
            // 
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 24F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.ForeColor = System.Drawing.Color.DarkOrange;
            this.label2.Location = new System.Drawing.Point(-3, 568);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(380, 32);
            this.label2.TabIndex = 49;
            this.label2.Text = "No. de                a Indicar";
            this.label2.Visible = false;
            // 
            // txtDefectos
            // 
            this.txtDefectos.Font = new System.Drawing.Font("Microsoft Sans Serif", 27.75F);
            this.txtDefectos.Location = new System.Drawing.Point(4, 662);
            this.txtDefectos.Name = "txtDefectos";
            this.txtDefectos.Size = new System.Drawing.Size(352, 49);
            this.txtDefectos.TabIndex = 50;
            this.txtDefectos.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.txtDefectos.Visible = false;
            // 
            // label5
            // 
            this.label5.Font = new System.Drawing.Font("Microsoft Sans Serif", 20F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label5.ForeColor = System.Drawing.SystemColors.Control;
            this.label5.Location = new System.Drawing.Point(633, 686);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(172, 28);
            this.label5.TabIndex = 58;
            this.label5.Text = "Buen Estado\r\n";
            this.label5.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.label5.Visible = false;
            // 
            // panelDefectos
            // 
            this.panelDefectos.Location = new System.Drawing.Point(639, 97);
            this.panelDefectos.Name = "panelDefectos";
            this.panelDefectos.Size = new System.Drawing.Size(1271, 521);
            this.panelDefectos.TabIndex = 0;
            this.panelDefectos.Visible = false;
            // 
            // label6
            // 
            this.label6.Font = new System.Drawing.Font("Microsoft Sans Serif", 20F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label6.ForeColor = System.Drawing.SystemColors.Control;
            this.label6.Location = new System.Drawing.Point(475, 568);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(158, 27);
            this.label6.TabIndex = 59;
            this.label6.Text = "Mal Estado:";
            this.label6.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.label6.Visible = false;
            // 
            // label7
            // 
            this.label7.Font = new System.Drawing.Font("Microsoft Sans Serif", 24F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label7.ForeColor = System.Drawing.SystemColors.MenuHighlight;
            this.label7.Location = new System.Drawing.Point(-3, 613);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(322, 44);
            this.label7.TabIndex = 61;
            this.label7.Text = "o Tecla Espacio para\r\n";
            this.label7.Visible = false;
            // 
            // label8
            // 
            this.label8.Font = new System.Drawing.Font("Microsoft Sans Serif", 24F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label8.ForeColor = System.Drawing.Color.IndianRed;
            this.label8.Location = new System.Drawing.Point(108, 568);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(128, 32);
            this.label8.TabIndex = 62;
            this.label8.Text = "Defecto";
            this.label8.Visible = false;
            // 
            // label9
            // 
            this.label9.Font = new System.Drawing.Font("Microsoft Sans Serif", 24F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label9.ForeColor = System.Drawing.Color.Chartreuse;
            this.label9.Location = new System.Drawing.Point(310, 613);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(84, 44);
            this.label9.TabIndex = 63;
            this.label9.Text = "OK:";
            this.label9.Visible = false;
            // 
            // chart1
            // 
            chartArea1.Name = "ChartArea1";
            this.chart1.ChartAreas.Add(chartArea1);
            legend1.Name = "Legend1";
            this.chart1.Legends.Add(legend1);
            this.chart1.Location = new System.Drawing.Point(811, 624);
            this.chart1.Name = "chart1";
            series1.ChartArea = "ChartArea1";
            series1.Legend = "Legend1";
            series1.Name = "Series1";
            this.chart1.Series.Add(series1);
            this.chart1.Size = new System.Drawing.Size(1097, 310);
            this.chart1.TabIndex = 64;
            this.chart1.Text = "chart1";
            // 
            // label10
            // 
            this.label10.BackColor = System.Drawing.Color.SteelBlue;
            this.label10.Font = new System.Drawing.Font("Microsoft Sans Serif", 32F);
            this.label10.Location = new System.Drawing.Point(830, 34);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(629, 55);
            this.label10.TabIndex = 65;
            this.label10.Text = "|Total OK:            |Total NG:\r\n";
            // 
            // label11
            // 
            this.label11.BackColor = System.Drawing.Color.SteelBlue;
            this.label11.Font = new System.Drawing.Font("Segoe UI", 32.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label11.ForeColor = System.Drawing.Color.Chartreuse;
            this.label11.Location = new System.Drawing.Point(1026, 28);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(135, 55);
            this.label11.TabIndex = 66;
            this.label11.Text = "0";
            // 
            // label12
            // 
            this.label12.BackColor = System.Drawing.Color.SteelBlue;
            this.label12.Font = new System.Drawing.Font("Segoe UI", 32.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label12.ForeColor = System.Drawing.Color.Red;
            this.label12.Location = new System.Drawing.Point(1363, 28);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(140, 55);
            this.label12.TabIndex = 67;
            this.label12.Text = "0\r\n";
            // 
            // label13
            // 
            this.label13.BackColor = System.Drawing.Color.SteelBlue;
            this.label13.Font = new System.Drawing.Font("Microsoft Sans Serif", 32F);
            this.label13.Location = new System.Drawing.Point(1500, 34);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(136, 55);
            this.label13.TabIndex = 68;
            this.label13.Text = "|DPR:\r\n";
            // 
            // label14
            // 
            this.label14.BackColor = System.Drawing.Color.SteelBlue;
            this.label14.Font = new System.Drawing.Font("Segoe UI", 32F);
            this.label14.ForeColor = System.Drawing.Color.Red;
            this.label14.Location = new System.Drawing.Point(1629, 28);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(207, 55);
            this.label14.TabIndex = 69;
            this.label14.Text = "0.00%";
            // 
            // modeloBindingSource
            // 
            this.modeloBindingSource.DataMember = "Modelo";
            this.modeloBindingSource.DataSource = this.modelo;
            // 
            // modelo
            // 
            this.modelo.DataSetName = "Modelo";
            this.modelo.SchemaSerializationMode = System.Data.SchemaSerializationMode.IncludeSchema;
            // 
            // modeloDS
            // 
            this.modeloDS.DataSetName = "ModeloDS";
            this.modeloDS.SchemaSerializationMode = System.Data.SchemaSerializationMode.IncludeSchema;
            // 
            // modeloDSBindingSource
            // 
            this.modeloDSBindingSource.DataSource = this.modeloDS;
            this.modeloDSBindingSource.Position = 0;
            // 
            // modeloTableAdapter
            // 
            this.modeloTableAdapter.ClearBeforeFill = true;
            // 
            // label16
            // 
            this.label16.BackColor = System.Drawing.Color.SteelBlue;
            this.label16.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Bold);
            this.label16.ForeColor = System.Drawing.Color.White;
            this.label16.Location = new System.Drawing.Point(1788, 1015);
            this.label16.Name = "label16";
            this.label16.Size = new System.Drawing.Size(130, 14);
            this.label16.TabIndex = 77;
            this.label16.Text = "Revision 5.0  GP12";
            this.label16.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = global::BelreVex.Properties.Resources.corre;
            this.pictureBox1.Location = new System.Drawing.Point(370, 546);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(109, 63);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBox1.TabIndex = 71;
            this.pictureBox1.TabStop = false;
            this.pictureBox1.Visible = false;
            // 
            // pictureBoxModelo
            // 
            this.pictureBoxModelo.Location = new System.Drawing.Point(12, 261);
            this.pictureBoxModelo.Name = "pictureBoxModelo";
            this.pictureBoxModelo.Size = new System.Drawing.Size(621, 279);
            this.pictureBoxModelo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBoxModelo.TabIndex = 70;
            this.pictureBoxModelo.TabStop = false;
            this.pictureBoxModelo.Visible = false;
            // 
            // btnsi
            // 
            this.btnsi.Image = global::BelreVex.Properties.Resources.corre;
            this.btnsi.Location = new System.Drawing.Point(662, 635);
            this.btnsi.Name = "btnsi";
            this.btnsi.Size = new System.Drawing.Size(110, 48);
            this.btnsi.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.btnsi.TabIndex = 54;
            this.btnsi.TabStop = false;
            this.btnsi.Visible = false;
            this.btnsi.Click += new System.EventHandler(this.btnsi_Click);
            this.btnsi.Paint += new System.Windows.Forms.PaintEventHandler(this.Btnsi_Paint);
            this.btnsi.MouseEnter += new System.EventHandler(this.Btnsi_MouseEnter);
            this.btnsi.MouseLeave += new System.EventHandler(this.Btnsi_MouseLeave);
            // 
            // picModelo
            // 
            this.picModelo.Location = new System.Drawing.Point(639, 120);
            this.picModelo.Name = "picModelo";
            this.picModelo.Size = new System.Drawing.Size(467, 509);
            this.picModelo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.picModelo.TabIndex = 44;
            this.picModelo.TabStop = false;
            // 
            // picLogo
            // 
            this.picLogo.BackColor = System.Drawing.Color.SteelBlue;
            this.picLogo.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.picLogo.Image = global::BelreVex.Properties.Resources.logo;
            this.picLogo.Location = new System.Drawing.Point(-1435, 0);
            this.picLogo.Name = "picLogo";
            this.picLogo.Size = new System.Drawing.Size(3355, 96);
            this.picLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.picLogo.TabIndex = 28;
            this.picLogo.TabStop = false;
            // 
            // MenuOperadorQA
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            // None: Mono's default font measures larger than the 6x13 it was laid out with and
            // would rescale (and push the footer off the 1920x1080 screen).
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(60)))), ((int)(((byte)(60)))), ((int)(((byte)(60)))));
            this.ClientSize = new System.Drawing.Size(1920, 1032);
            this.Controls.Add(this.label16);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.pictureBoxModelo);
            this.Controls.Add(this.label14);
            this.Controls.Add(this.label13);
            this.Controls.Add(this.label12);
            this.Controls.Add(this.label11);
            this.Controls.Add(this.label10);
            this.Controls.Add(this.chart1);
            this.Controls.Add(this.label9);
            this.Controls.Add(this.label8);
            this.Controls.Add(this.label7);
            this.Controls.Add(this.panelDefectos);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.btnsi);
            this.Controls.Add(this.txtDefectos);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.comboBoxModelos);
            this.Controls.Add(this.listHistorial);
            this.Controls.Add(this.lblContador);
            this.Controls.Add(this.txtModelo);
            this.Controls.Add(this.picModelo);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.tlstrpFooter);
            this.Controls.Add(this.picLogo);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "MenuOperadorQA";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "MenuOperador";
            this.Load += new System.EventHandler(this.MenuOperador_Load);
            this.tlstrpFooter.ResumeLayout(false);
            this.tlstrpFooter.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.chart1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.modeloBindingSource)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.modelo)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.modeloDS)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.modeloDSBindingSource)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxModelo)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.btnsi)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picModelo)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picLogo)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.PictureBox picLogo;
        private System.Windows.Forms.ToolStrip tlstrpFooter;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator5;
        private System.Windows.Forms.ToolStripButton btnIniciar;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripButton btnCancelar;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ListBox listHistorial;
        private System.Windows.Forms.BindingSource modeloDSBindingSource;
        private BelreVex.Classes_Modelo_labels.ModeloDS modeloDS;
        private BelreVex.Classes_Modelo_labels.Modelo modelo;
        private System.Windows.Forms.BindingSource modeloBindingSource;
        private BelreVex.Classes_Modelo_labels.ModeloTableAdapters.ModeloTableAdapter modeloTableAdapter;
        private System.Windows.Forms.PictureBox picModelo;
        private System.Windows.Forms.Timer timerFoto;
        private System.Windows.Forms.Timer timerCodigo;
        private System.Windows.Forms.ToolStripButton btnIngeniero;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.Label lblContador;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox txtModelo;
        private System.Windows.Forms.ComboBox comboBoxModelos;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox txtDefectos;
        private System.Windows.Forms.PictureBox btnsi;
        private System.Windows.Forms.ToolStripButton btnAgregar;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator4;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Panel panelDefectos;
        private System.Windows.Forms.ToolStripButton btngraficar;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator6;
        private System.Windows.Forms.ToolStripButton btnEliminarr;
        private System.Windows.Forms.DataVisualization.Charting.Chart chart1;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.Label label12;
        private System.Windows.Forms.Label label13;
        private System.Windows.Forms.Label label14;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator7;
        private System.Windows.Forms.ToolStripButton btnEditar;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator8;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator9;
        private System.Windows.Forms.ToolStripButton btnRep;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator11;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator10;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator13;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator12;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator14;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator15;
        private System.Windows.Forms.PictureBox pictureBoxModelo;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Label label16;
        private System.Windows.Forms.ToolStripButton btnTurnos;
    }
}
