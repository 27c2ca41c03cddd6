namespace BelreVex
{
    partial class MenuOperadorPOKAYOKES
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MenuOperadorPOKAYOKES));
            System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea1 = new System.Windows.Forms.DataVisualization.Charting.ChartArea();
            System.Windows.Forms.DataVisualization.Charting.Legend legend1 = new System.Windows.Forms.DataVisualization.Charting.Legend();
            System.Windows.Forms.DataVisualization.Charting.Series series1 = new System.Windows.Forms.DataVisualization.Charting.Series();
            this.tlstrpFooter = new System.Windows.Forms.ToolStrip();
            this.toolStripSeparator5 = new System.Windows.Forms.ToolStripSeparator();
            this.btnIniciar = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.btnIngeniero = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.btnCancelar = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.wo = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
            this.operador = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator6 = new System.Windows.Forms.ToolStripSeparator();
            this.imp = new System.Windows.Forms.ToolStripButton();
            this.label1 = new System.Windows.Forms.Label();
            this.txtCodigo = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.timerFoto = new System.Windows.Forms.Timer(this.components);
            this.timerCodigo = new System.Windows.Forms.Timer(this.components);
            this.txtModelo = new System.Windows.Forms.TextBox();
            this.lblContador = new System.Windows.Forms.Label();
            this.labelSNP = new System.Windows.Forms.Label();
            this.txtWO = new System.Windows.Forms.TextBox();
            this.labelWO = new System.Windows.Forms.Label();
            this.txtCodigoWO = new System.Windows.Forms.TextBox();
            this.listHistorial = new System.Windows.Forms.ListView();
            this.modeloBindingSource = new System.Windows.Forms.BindingSource(this.components);
            this.modelo = new BelreVex.Classes_Modelo_labels.Modelo();
            this.modeloDS = new BelreVex.Classes_Modelo_labels.ModeloDS();
            this.modeloDSBindingSource = new System.Windows.Forms.BindingSource(this.components);
            this.modeloTableAdapter = new BelreVex.Classes_Modelo_labels.ModeloTableAdapters.ModeloTableAdapter();
            this.panelDefectos = new System.Windows.Forms.Panel();
            this.picModelo = new System.Windows.Forms.PictureBox();
            this.chart1 = new System.Windows.Forms.DataVisualization.Charting.Chart();
            this.label10 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.panelCaja = new System.Windows.Forms.Panel();
            this.picEncabezado = new System.Windows.Forms.PictureBox();
            this.snp_ele = new System.Windows.Forms.ComboBox();
            this.impresionbtn = new System.Windows.Forms.ToolStripButton();
            this.tlstrpFooter.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.modeloBindingSource)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.modelo)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.modeloDS)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.modeloDSBindingSource)).BeginInit();
            this.panelDefectos.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picModelo)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chart1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picEncabezado)).BeginInit();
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
            this.btnIngeniero,
            this.toolStripSeparator3,
            this.btnCancelar,
            this.toolStripSeparator2,
            this.wo,
            this.toolStripSeparator4,
            this.operador,
            this.toolStripSeparator6,
            this.imp,
            this.impresionbtn});
            this.tlstrpFooter.Location = new System.Drawing.Point(0, 727);
            this.tlstrpFooter.Name = "tlstrpFooter";
            this.tlstrpFooter.Size = new System.Drawing.Size(1043, 47);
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
            this.btnIniciar.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnIniciar.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.btnIniciar.Image = ((System.Drawing.Image)(resources.GetObject("btnIniciar.Image")));
            this.btnIniciar.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnIniciar.Name = "btnIniciar";
            this.btnIniciar.Size = new System.Drawing.Size(40, 40);
            this.btnIniciar.Text = "Iniciar";
            this.btnIniciar.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnIniciar.TextImageRelation = System.Windows.Forms.TextImageRelation.Overlay;
            this.btnIniciar.Click += new System.EventHandler(this.btnIniciar_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.AutoSize = false;
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(60, 85);
            // 
            // btnIngeniero
            // 
            this.btnIngeniero.AutoSize = false;
            this.btnIngeniero.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnIngeniero.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.btnIngeniero.Image = ((System.Drawing.Image)(resources.GetObject("btnIngeniero.Image")));
            this.btnIngeniero.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            this.btnIngeniero.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnIngeniero.Name = "btnIngeniero";
            this.btnIngeniero.Size = new System.Drawing.Size(40, 40);
            this.btnIngeniero.Text = "Modelo";
            this.btnIngeniero.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnIngeniero.TextImageRelation = System.Windows.Forms.TextImageRelation.Overlay;
            this.btnIngeniero.Click += new System.EventHandler(this.btnIngeniero_Click);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.AutoSize = false;
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(70, 85);
            // 
            // btnCancelar
            // 
            this.btnCancelar.AutoSize = false;
            this.btnCancelar.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnCancelar.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.btnCancelar.Image = ((System.Drawing.Image)(resources.GetObject("btnCancelar.Image")));
            this.btnCancelar.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnCancelar.Name = "btnCancelar";
            this.btnCancelar.Size = new System.Drawing.Size(40, 40);
            this.btnCancelar.Text = "Cerrar";
            this.btnCancelar.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnCancelar.TextImageRelation = System.Windows.Forms.TextImageRelation.Overlay;
            this.btnCancelar.Click += new System.EventHandler(this.btnCancelar_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.AutoSize = false;
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(70, 85);
            // 
            // wo
            // 
            this.wo.AutoSize = false;
            this.wo.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.wo.Enabled = false;
            this.wo.Image = ((System.Drawing.Image)(resources.GetObject("wo.Image")));
            this.wo.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.wo.Name = "wo";
            this.wo.Size = new System.Drawing.Size(55, 55);
            this.wo.Text = "WorOrderDetails";
            this.wo.Click += new System.EventHandler(this.wo_Click);
            // 
            // toolStripSeparator4
            // 
            this.toolStripSeparator4.Name = "toolStripSeparator4";
            this.toolStripSeparator4.Size = new System.Drawing.Size(6, 47);
            // 
            // operador
            // 
            this.operador.AutoSize = false;
            this.operador.Enabled = false;
            this.operador.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.operador.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.operador.Image = global::BelreVex.Properties.Resources.repo__1_;
            this.operador.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.operador.Name = "operador";
            this.operador.Size = new System.Drawing.Size(40, 40);
            this.operador.Text = "Operador Rec";
            this.operador.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.operador.TextImageRelation = System.Windows.Forms.TextImageRelation.Overlay;
            this.operador.Click += new System.EventHandler(this.btnRep_Click);
            // 
            // toolStripSeparator6
            // 
            this.toolStripSeparator6.Name = "toolStripSeparator6";
            this.toolStripSeparator6.Size = new System.Drawing.Size(6, 47);
            // 
            // imp
            // 
            this.imp.AutoSize = false;
            this.imp.Enabled = false;
            this.imp.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.imp.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.imp.Image = ((System.Drawing.Image)(resources.GetObject("imp.Image")));
            this.imp.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.imp.Name = "imp";
            this.imp.Size = new System.Drawing.Size(40, 40);
            this.imp.Text = "Imprimir E";
            this.imp.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.imp.TextImageRelation = System.Windows.Forms.TextImageRelation.Overlay;
            this.imp.Click += new System.EventHandler(this.imp_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 22F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.ForeColor = System.Drawing.SystemColors.Control;
            this.label1.Location = new System.Drawing.Point(63, 37);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(122, 36);
            this.label1.TabIndex = 30;
            this.label1.Text = "Modelo:";
            // 
            // txtCodigo
            // 
            this.txtCodigo.Enabled = false;
            this.txtCodigo.Font = new System.Drawing.Font("Microsoft Sans Serif", 26F);
            this.txtCodigo.Location = new System.Drawing.Point(0, 168);
            this.txtCodigo.Name = "txtCodigo";
            this.txtCodigo.Size = new System.Drawing.Size(283, 47);
            this.txtCodigo.TabIndex = 43;
            this.txtCodigo.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtCodigo_KeyPress);
            this.txtCodigo.Leave += new System.EventHandler(this.txtCodigo_Leave);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 22F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.ForeColor = System.Drawing.SystemColors.Control;
            this.label2.Location = new System.Drawing.Point(63, 129);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(119, 36);
            this.label2.TabIndex = 42;
            this.label2.Text = "Codigo:";
            // 
            // timerFoto
            // 
            this.timerFoto.Interval = 5000;
            this.timerFoto.Tick += new System.EventHandler(this.timerFoto_Tick);
            // 
            // timerCodigo
            // 
            this.timerCodigo.Interval = 7200000;
            this.timerCodigo.Tick += new System.EventHandler(this.timerCodigo_Tick);
            // 
            // txtModelo
            // 
            this.txtModelo.Font = new System.Drawing.Font("Microsoft Sans Serif", 26F);
            this.txtModelo.Location = new System.Drawing.Point(0, 77);
            this.txtModelo.Name = "txtModelo";
            this.txtModelo.Size = new System.Drawing.Size(283, 47);
            this.txtModelo.TabIndex = 45;
            this.txtModelo.TextChanged += new System.EventHandler(this.txtModelo_TextChanged);
            this.txtModelo.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtModelo_KeyPress);
            this.txtModelo.Leave += new System.EventHandler(this.txtModelo_Leave);
            // 
            // lblContador
            // 
            this.lblContador.AutoSize = true;
            this.lblContador.BackColor = System.Drawing.Color.SteelBlue;
            this.lblContador.Font = new System.Drawing.Font("Microsoft Sans Serif", 15F);
            this.lblContador.Location = new System.Drawing.Point(533, 1);
            this.lblContador.Name = "lblContador";
            this.lblContador.Size = new System.Drawing.Size(99, 25);
            this.lblContador.TabIndex = 46;
            this.lblContador.Text = "Contador:";
            // 
            // labelSNP
            // 
            this.labelSNP.AutoSize = true;
            this.labelSNP.BackColor = System.Drawing.Color.SteelBlue;
            this.labelSNP.Font = new System.Drawing.Font("Microsoft Sans Serif", 16F);
            this.labelSNP.Location = new System.Drawing.Point(7, 0);
            this.labelSNP.Name = "labelSNP";
            this.labelSNP.Size = new System.Drawing.Size(70, 26);
            this.labelSNP.TabIndex = 47;
            this.labelSNP.Text = "SNP: ";
            // 
            // txtWO
            // 
            this.txtWO.Font = new System.Drawing.Font("Microsoft Sans Serif", 26F);
            this.txtWO.Location = new System.Drawing.Point(0, 259);
            this.txtWO.Name = "txtWO";
            this.txtWO.Size = new System.Drawing.Size(283, 47);
            this.txtWO.TabIndex = 48;
            this.txtWO.Visible = false;
            this.txtWO.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtWO_KeyPress);
            // 
            // labelWO
            // 
            this.labelWO.AutoSize = true;
            this.labelWO.Font = new System.Drawing.Font("Microsoft Sans Serif", 22F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelWO.ForeColor = System.Drawing.SystemColors.Control;
            this.labelWO.Location = new System.Drawing.Point(12, 220);
            this.labelWO.Name = "labelWO";
            this.labelWO.Size = new System.Drawing.Size(247, 36);
            this.labelWO.TabIndex = 49;
            this.labelWO.Text = "Numero de Parte:";
            this.labelWO.Visible = false;
            // 
            // txtCodigoWO
            // 
            this.txtCodigoWO.Enabled = false;
            this.txtCodigoWO.Font = new System.Drawing.Font("Microsoft Sans Serif", 26F);
            this.txtCodigoWO.Location = new System.Drawing.Point(0, 259);
            this.txtCodigoWO.Name = "txtCodigoWO";
            this.txtCodigoWO.Size = new System.Drawing.Size(283, 47);
            this.txtCodigoWO.TabIndex = 50;
            this.txtCodigoWO.Visible = false;
            this.txtCodigoWO.TextChanged += new System.EventHandler(this.txtCodigoWO_TextChanged);
            this.txtCodigoWO.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtCodigoWO_KeyPress);
            // 
            // listHistorial
            // 
            this.listHistorial.HideSelection = false;
            this.listHistorial.Location = new System.Drawing.Point(0, 314);
            this.listHistorial.Name = "listHistorial";
            this.listHistorial.Size = new System.Drawing.Size(294, 158);
            this.listHistorial.TabIndex = 53;
            this.listHistorial.UseCompatibleStateImageBehavior = false;
            this.listHistorial.View = System.Windows.Forms.View.Details;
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
            // panelDefectos
            // 
            this.panelDefectos.Controls.Add(this.picModelo);
            this.panelDefectos.Location = new System.Drawing.Point(295, 33);
            this.panelDefectos.Name = "panelDefectos";
            this.panelDefectos.Size = new System.Drawing.Size(742, 509);
            this.panelDefectos.TabIndex = 54;
            this.panelDefectos.Visible = false;
            // 
            // picModelo
            // 
            this.picModelo.Location = new System.Drawing.Point(67, 27);
            this.picModelo.Name = "picModelo";
            this.picModelo.Size = new System.Drawing.Size(268, 213);
            this.picModelo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.picModelo.TabIndex = 44;
            this.picModelo.TabStop = false;
            this.picModelo.Visible = false;
            // 
            // chart1
            // 
            chartArea1.Name = "ChartArea1";
            this.chart1.ChartAreas.Add(chartArea1);
            legend1.Name = "Legend1";
            this.chart1.Legends.Add(legend1);
            this.chart1.Location = new System.Drawing.Point(295, 541);
            this.chart1.Name = "chart1";
            series1.ChartArea = "ChartArea1";
            series1.Legend = "Legend1";
            series1.Name = "Series1";
            this.chart1.Series.Add(series1);
            this.chart1.Size = new System.Drawing.Size(738, 183);
            this.chart1.TabIndex = 0;
            this.chart1.Text = "chart1";
            this.chart1.Visible = false;
            // 
            // label10
            // 
            this.label10.BackColor = System.Drawing.Color.SteelBlue;
            this.label10.Font = new System.Drawing.Font("Microsoft Sans Serif", 16F);
            this.label10.Location = new System.Drawing.Point(777, -1);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(369, 27);
            this.label10.TabIndex = 66;
            this.label10.Text = "|Total NG:\r\n";
            this.label10.Visible = false;
            // 
            // label3
            // 
            this.label3.BackColor = System.Drawing.Color.SteelBlue;
            this.label3.Font = new System.Drawing.Font("Segoe UI", 16F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.ForeColor = System.Drawing.Color.Red;
            this.label3.Location = new System.Drawing.Point(938, -3);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(94, 27);
            this.label3.TabIndex = 68;
            this.label3.Text = "0\r\n";
            this.label3.Visible = false;
            // 
            // panelCaja
            // 
            this.panelCaja.Location = new System.Drawing.Point(0, 478);
            this.panelCaja.Name = "panelCaja";
            this.panelCaja.Size = new System.Drawing.Size(294, 246);
            this.panelCaja.TabIndex = 69;
            // 
            // picEncabezado
            // 
            this.picEncabezado.BackColor = System.Drawing.Color.SteelBlue;
            this.picEncabezado.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("a.BackgroundImage")));
            this.picEncabezado.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.picEncabezado.Location = new System.Drawing.Point(-1000, 0);
            this.picEncabezado.Name = "picEncabezado";
            this.picEncabezado.Size = new System.Drawing.Size(2920, 27);
            this.picEncabezado.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.picEncabezado.TabIndex = 28;
            this.picEncabezado.TabStop = false;
            // 
            // snp_ele
            // 
            this.snp_ele.DisplayMember = "NombreTipo";
            this.snp_ele.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.snp_ele.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F);
            this.snp_ele.FormattingEnabled = true;
            this.snp_ele.Location = new System.Drawing.Point(198, 3);
            this.snp_ele.Name = "snp_ele";
            this.snp_ele.Size = new System.Drawing.Size(156, 24);
            this.snp_ele.TabIndex = 71;
            this.snp_ele.ValueMember = "NombreTipo";
            this.snp_ele.SelectedIndexChanged += new System.EventHandler(this.snp_ele_SelectedIndexChanged);
            this.snp_ele.SelectionChangeCommitted += new System.EventHandler(this.snp_ele_SelectionChangeCommitted);
            // 
            // impresionbtn
            // 
            this.impresionbtn.AutoSize = false;
            this.impresionbtn.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.impresionbtn.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.impresionbtn.Image = global::BelreVex.Properties.Resources.impre;
            this.impresionbtn.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.impresionbtn.Name = "impresionbtn";
            this.impresionbtn.Size = new System.Drawing.Size(50, 50);
            this.impresionbtn.Text = "Impresion";
            this.impresionbtn.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.impresionbtn.TextImageRelation = System.Windows.Forms.TextImageRelation.Overlay;
            this.impresionbtn.Click += new System.EventHandler(this.toolStripButton1_Click);
            // 
            // MenuOperadorPOKAYOKES
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(60)))), ((int)(((byte)(60)))), ((int)(((byte)(60)))));
            this.ClientSize = new System.Drawing.Size(1043, 774);
            this.Controls.Add(this.snp_ele);
            this.Controls.Add(this.panelCaja);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label10);
            this.Controls.Add(this.chart1);
            this.Controls.Add(this.panelDefectos);
            this.Controls.Add(this.listHistorial);
            this.Controls.Add(this.txtCodigoWO);
            this.Controls.Add(this.labelWO);
            this.Controls.Add(this.txtWO);
            this.Controls.Add(this.labelSNP);
            this.Controls.Add(this.lblContador);
            this.Controls.Add(this.txtModelo);
            this.Controls.Add(this.txtCodigo);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.tlstrpFooter);
            this.Controls.Add(this.picEncabezado);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "MenuOperadorPOKAYOKES";
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "MenuOperador";
            this.Load += new System.EventHandler(this.MenuOperador_Load);
            this.tlstrpFooter.ResumeLayout(false);
            this.tlstrpFooter.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.modeloBindingSource)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.modelo)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.modeloDS)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.modeloDSBindingSource)).EndInit();
            this.panelDefectos.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.picModelo)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chart1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picEncabezado)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.PictureBox picEncabezado;
        private System.Windows.Forms.ToolStrip tlstrpFooter;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator5;
        private System.Windows.Forms.ToolStripButton btnIniciar;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripButton btnCancelar;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox txtCodigo;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.BindingSource modeloDSBindingSource;
        private BelreVex.Classes_Modelo_labels.ModeloDS modeloDS;
        private BelreVex.Classes_Modelo_labels.Modelo modelo;
        private System.Windows.Forms.BindingSource modeloBindingSource;
        private BelreVex.Classes_Modelo_labels.ModeloTableAdapters.ModeloTableAdapter modeloTableAdapter;
        private System.Windows.Forms.PictureBox picModelo;
        private System.Windows.Forms.Timer timerFoto;
        private System.Windows.Forms.Timer timerCodigo;
        private System.Windows.Forms.TextBox txtModelo;
        private System.Windows.Forms.ToolStripButton btnIngeniero;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
        private System.Windows.Forms.Label lblContador;
        private System.Windows.Forms.Label labelSNP;
        private System.Windows.Forms.TextBox txtWO;
        private System.Windows.Forms.Label labelWO;
        private System.Windows.Forms.TextBox txtCodigoWO;
        private System.Windows.Forms.ListView listHistorial;
        private System.Windows.Forms.ToolStripButton wo;
        private System.Windows.Forms.Panel panelDefectos;
        private System.Windows.Forms.DataVisualization.Charting.Chart chart1;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Panel panelCaja;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator4;
        private System.Windows.Forms.ToolStripButton operador;
        private System.Windows.Forms.ToolStripButton imp;
        private System.Windows.Forms.ComboBox snp_ele;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator6;
        private System.Windows.Forms.ToolStripButton impresionbtn;
    }
}
