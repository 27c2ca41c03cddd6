// Designer part of MenuOperadorPintura (the original was lost): builds the controls the form's
// code declares and uses, wired to the handlers that exist, laid out plainly.
namespace BelreVex
{
    partial class MenuOperadorPintura
    {
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.toolStripSeparator5 = new System.Windows.Forms.ToolStripSeparator();
            this.btnIniciar = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripSeparator14 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripSeparator15 = new System.Windows.Forms.ToolStripSeparator();
            this.btnAgregar = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator11 = new System.Windows.Forms.ToolStripSeparator();
            this.btnRep = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.btngraficar = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.btnEditar = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator6 = new System.Windows.Forms.ToolStripSeparator();
            this.btnEliminarr = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator13 = new System.Windows.Forms.ToolStripSeparator();
            this.impresionbtn = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator8 = new System.Windows.Forms.ToolStripSeparator();
            this.refreshbtn = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator12 = new System.Windows.Forms.ToolStripSeparator();
            this.wo = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator9 = new System.Windows.Forms.ToolStripSeparator();
            this.btnIngeniero = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator16 = new System.Windows.Forms.ToolStripSeparator();
            this.btnCancelar = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator10 = new System.Windows.Forms.ToolStripSeparator();
            this.btnTurnosGP12 = new System.Windows.Forms.ToolStripButton();
            this.tlstrpFooter = new System.Windows.Forms.ToolStrip();
            this.lblHoraActual = new System.Windows.Forms.Label();
            this.lblFechaActual = new System.Windows.Forms.Label();
            this.label16 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.txtModelo = new System.Windows.Forms.TextBox();
            this.comboBoxModelos = new BelreVex.UI.Controls.ZenlanixComboBox();
            this.label4 = new System.Windows.Forms.Label();
            this.comboBoxpintura = new BelreVex.UI.Controls.ZenlanixComboBox();
            this.label3 = new System.Windows.Forms.Label();
            this.comboBoxPintores = new BelreVex.UI.Controls.ZenlanixComboBox();
            this.label13 = new System.Windows.Forms.Label();
            this.dateTimeA = new System.Windows.Forms.DateTimePicker();
            this.label2 = new System.Windows.Forms.Label();
            this.txtDefectos = new System.Windows.Forms.TextBox();
            this.btnsi = new System.Windows.Forms.PictureBox();
            this.label5 = new System.Windows.Forms.Label();
            this.lblContador = new System.Windows.Forms.Label();
            this.pictureBoxModelo = new System.Windows.Forms.PictureBox();
            this.picModelo = new System.Windows.Forms.PictureBox();
            this.a = new System.Windows.Forms.PictureBox();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.panelCaja = new System.Windows.Forms.Panel();
            this.panelDefectos = new System.Windows.Forms.Panel();
            this.PanelJPH = new System.Windows.Forms.Panel();
            this.chart1 = new System.Windows.Forms.DataVisualization.Charting.Chart();
            this.label6 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.label14 = new System.Windows.Forms.Label();
            this.label20 = new System.Windows.Forms.Label();
            this.label10 = new System.Windows.Forms.Label();
            this.label8 = new System.Windows.Forms.Label();
            this.label11 = new System.Windows.Forms.Label();
            this.label9 = new System.Windows.Forms.Label();
            this.label12 = new System.Windows.Forms.Label();
            this.label15 = new System.Windows.Forms.Label();
            this.label17 = new System.Windows.Forms.Label();
            this.label18 = new System.Windows.Forms.Label();
            this.label19 = new System.Windows.Forms.Label();
            this.listHistorial = new System.Windows.Forms.ListBox();
            this.timerFoto = new System.Windows.Forms.Timer(this.components);
            this.timerCodigo = new System.Windows.Forms.Timer(this.components);
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.modeloDSBindingSource = new System.Windows.Forms.BindingSource(this.components);
            this.modeloDS = new BelreVex.Classes_Modelo_labels.ModeloDS();
            this.modelo = new BelreVex.Classes_Modelo_labels.Modelo();
            this.modeloBindingSource = new System.Windows.Forms.BindingSource(this.components);
            this.modeloTableAdapter = new BelreVex.Classes_Modelo_labels.ModeloTableAdapters.ModeloTableAdapter();

            // 
            // toolStripSeparator5
            // 
            this.toolStripSeparator5.Name = "toolStripSeparator5";
            this.toolStripSeparator5.AutoSize = false;
            this.toolStripSeparator5.Size = new System.Drawing.Size(6, 85);
            // 
            // btnIniciar
            // 
            this.btnIniciar.Name = "btnIniciar";
            this.btnIniciar.AutoSize = false;
            this.btnIniciar.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular);
            this.btnIniciar.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.btnIniciar.Size = new System.Drawing.Size(88, 85);
            this.btnIniciar.Text = "Iniciar";
            this.btnIniciar.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnIniciar.Click += new System.EventHandler(this.btnIniciar_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.AutoSize = false;
            this.toolStripSeparator1.Size = new System.Drawing.Size(6, 85);
            // 
            // toolStripSeparator14
            // 
            this.toolStripSeparator14.Name = "toolStripSeparator14";
            this.toolStripSeparator14.AutoSize = false;
            this.toolStripSeparator14.Size = new System.Drawing.Size(6, 85);
            // 
            // toolStripSeparator15
            // 
            this.toolStripSeparator15.Name = "toolStripSeparator15";
            this.toolStripSeparator15.AutoSize = false;
            this.toolStripSeparator15.Size = new System.Drawing.Size(6, 85);
            // 
            // btnAgregar
            // 
            this.btnAgregar.Name = "btnAgregar";
            this.btnAgregar.AutoSize = false;
            this.btnAgregar.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular);
            this.btnAgregar.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.btnAgregar.Size = new System.Drawing.Size(88, 85);
            this.btnAgregar.Text = "Agregar";
            this.btnAgregar.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnAgregar.Click += new System.EventHandler(this.btnAgregar_Click);
            // 
            // toolStripSeparator11
            // 
            this.toolStripSeparator11.Name = "toolStripSeparator11";
            this.toolStripSeparator11.AutoSize = false;
            this.toolStripSeparator11.Size = new System.Drawing.Size(6, 85);
            // 
            // btnRep
            // 
            this.btnRep.Name = "btnRep";
            this.btnRep.AutoSize = false;
            this.btnRep.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular);
            this.btnRep.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.btnRep.Size = new System.Drawing.Size(88, 85);
            this.btnRep.Text = "Resumen";
            this.btnRep.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnRep.Click += new System.EventHandler(this.btnRep_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.AutoSize = false;
            this.toolStripSeparator2.Size = new System.Drawing.Size(6, 85);
            // 
            // btngraficar
            // 
            this.btngraficar.Name = "btngraficar";
            this.btngraficar.AutoSize = false;
            this.btngraficar.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular);
            this.btngraficar.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.btngraficar.Size = new System.Drawing.Size(88, 85);
            this.btngraficar.Text = "Graficar";
            this.btngraficar.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btngraficar.Click += new System.EventHandler(this.btngraficar_Click);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.AutoSize = false;
            this.toolStripSeparator3.Size = new System.Drawing.Size(6, 85);
            // 
            // btnEditar
            // 
            this.btnEditar.Name = "btnEditar";
            this.btnEditar.AutoSize = false;
            this.btnEditar.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular);
            this.btnEditar.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.btnEditar.Size = new System.Drawing.Size(88, 85);
            this.btnEditar.Text = "Editar";
            this.btnEditar.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnEditar.Click += new System.EventHandler(this.btnEditar_Click);
            // 
            // toolStripSeparator6
            // 
            this.toolStripSeparator6.Name = "toolStripSeparator6";
            this.toolStripSeparator6.AutoSize = false;
            this.toolStripSeparator6.Size = new System.Drawing.Size(6, 85);
            // 
            // btnEliminarr
            // 
            this.btnEliminarr.Name = "btnEliminarr";
            this.btnEliminarr.AutoSize = false;
            this.btnEliminarr.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular);
            this.btnEliminarr.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.btnEliminarr.Size = new System.Drawing.Size(88, 85);
            this.btnEliminarr.Text = "Eliminar";
            this.btnEliminarr.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnEliminarr.Click += new System.EventHandler(this.btnEliminar_Click);
            // 
            // toolStripSeparator13
            // 
            this.toolStripSeparator13.Name = "toolStripSeparator13";
            this.toolStripSeparator13.AutoSize = false;
            this.toolStripSeparator13.Size = new System.Drawing.Size(6, 85);
            // 
            // impresionbtn
            // 
            this.impresionbtn.Name = "impresionbtn";
            this.impresionbtn.AutoSize = false;
            this.impresionbtn.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular);
            this.impresionbtn.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.impresionbtn.Size = new System.Drawing.Size(88, 85);
            this.impresionbtn.Text = "Imprimir WO";
            this.impresionbtn.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.impresionbtn.Click += new System.EventHandler(this.toolStripButton1_Click);
            // 
            // toolStripSeparator8
            // 
            this.toolStripSeparator8.Name = "toolStripSeparator8";
            this.toolStripSeparator8.AutoSize = false;
            this.toolStripSeparator8.Size = new System.Drawing.Size(6, 85);
            // 
            // refreshbtn
            // 
            this.refreshbtn.Name = "refreshbtn";
            this.refreshbtn.AutoSize = false;
            this.refreshbtn.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular);
            this.refreshbtn.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.refreshbtn.Size = new System.Drawing.Size(88, 85);
            this.refreshbtn.Text = "Actualizar";
            this.refreshbtn.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.refreshbtn.Click += new System.EventHandler(this.actual_Click);
            // 
            // toolStripSeparator12
            // 
            this.toolStripSeparator12.Name = "toolStripSeparator12";
            this.toolStripSeparator12.AutoSize = false;
            this.toolStripSeparator12.Size = new System.Drawing.Size(6, 85);
            // 
            // wo
            // 
            this.wo.Name = "wo";
            this.wo.AutoSize = false;
            this.wo.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular);
            this.wo.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.wo.Size = new System.Drawing.Size(88, 85);
            this.wo.Text = "WO";
            this.wo.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.wo.Click += new System.EventHandler(this.wo_Click);
            // 
            // toolStripSeparator9
            // 
            this.toolStripSeparator9.Name = "toolStripSeparator9";
            this.toolStripSeparator9.AutoSize = false;
            this.toolStripSeparator9.Size = new System.Drawing.Size(6, 85);
            // 
            // btnIngeniero
            // 
            this.btnIngeniero.Name = "btnIngeniero";
            this.btnIngeniero.AutoSize = false;
            this.btnIngeniero.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular);
            this.btnIngeniero.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.btnIngeniero.Size = new System.Drawing.Size(88, 85);
            this.btnIngeniero.Text = "Ingeniero";
            this.btnIngeniero.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnIngeniero.Click += new System.EventHandler(this.btnIngeniero_Click);
            // 
            // toolStripSeparator16
            // 
            this.toolStripSeparator16.Name = "toolStripSeparator16";
            this.toolStripSeparator16.AutoSize = false;
            this.toolStripSeparator16.Size = new System.Drawing.Size(6, 85);
            // 
            // btnCancelar
            // 
            this.btnCancelar.Name = "btnCancelar";
            this.btnCancelar.AutoSize = false;
            this.btnCancelar.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular);
            this.btnCancelar.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.btnCancelar.Size = new System.Drawing.Size(88, 85);
            this.btnCancelar.Text = "Cerrar";
            this.btnCancelar.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnCancelar.Click += new System.EventHandler(this.btnCancelar_Click);
            // 
            // toolStripSeparator10
            // 
            this.toolStripSeparator10.Name = "toolStripSeparator10";
            this.toolStripSeparator10.AutoSize = false;
            this.toolStripSeparator10.Size = new System.Drawing.Size(6, 85);
            // 
            // btnTurnosGP12
            // 
            this.btnTurnosGP12.Name = "btnTurnosGP12";
            this.btnTurnosGP12.AutoSize = false;
            this.btnTurnosGP12.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular);
            this.btnTurnosGP12.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.btnTurnosGP12.Size = new System.Drawing.Size(88, 85);
            this.btnTurnosGP12.Text = "Turnos";
            this.btnTurnosGP12.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnTurnosGP12.Click += new System.EventHandler(this.btnTurnosGP12_Click);
            // 
            // tlstrpFooter
            // 
            this.tlstrpFooter.Name = "tlstrpFooter";
            this.tlstrpFooter.AutoSize = false;
            this.tlstrpFooter.BackColor = System.Drawing.Color.SteelBlue;
            this.tlstrpFooter.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.tlstrpFooter.Size = new System.Drawing.Size(1280, 95);
            this.tlstrpFooter.Text = "tlstrpFooter";
            // 
            // lblHoraActual
            // 
            this.lblHoraActual.Name = "lblHoraActual";
            this.lblHoraActual.Location = new System.Drawing.Point(1000, 5);
            this.lblHoraActual.Size = new System.Drawing.Size(270, 40);
            this.lblHoraActual.Font = new System.Drawing.Font("Microsoft Sans Serif", 20F, System.Drawing.FontStyle.Bold);
            this.lblHoraActual.ForeColor = System.Drawing.Color.White;
            this.lblHoraActual.Text = "";
            // 
            // lblFechaActual
            // 
            this.lblFechaActual.Name = "lblFechaActual";
            this.lblFechaActual.Location = new System.Drawing.Point(1000, 45);
            this.lblFechaActual.Size = new System.Drawing.Size(270, 25);
            this.lblFechaActual.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold);
            this.lblFechaActual.ForeColor = System.Drawing.Color.White;
            this.lblFechaActual.Text = "";
            // 
            // label16
            // 
            this.label16.Name = "label16";
            this.label16.Location = new System.Drawing.Point(1000, 72);
            this.label16.Size = new System.Drawing.Size(270, 20);
            this.label16.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular);
            this.label16.ForeColor = System.Drawing.Color.White;
            this.label16.Text = "";
            // 
            // label1
            // 
            this.label1.Name = "label1";
            this.label1.Location = new System.Drawing.Point(12, 15);
            this.label1.Size = new System.Drawing.Size(105, 35);
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 16F, System.Drawing.FontStyle.Bold);
            this.label1.ForeColor = System.Drawing.Color.White;
            this.label1.Text = "Modelo:";
            // 
            // txtModelo
            // 
            this.txtModelo.Name = "txtModelo";
            this.txtModelo.Location = new System.Drawing.Point(120, 10);
            this.txtModelo.Size = new System.Drawing.Size(500, 50);
            this.txtModelo.Font = new System.Drawing.Font("Microsoft Sans Serif", 20F, System.Drawing.FontStyle.Regular);
            this.txtModelo.TextChanged += new System.EventHandler(this.txtModelo_TextChanged);
            this.txtModelo.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtModelo_KeyPress);
            // 
            // comboBoxModelos
            // 
            this.comboBoxModelos.Name = "comboBoxModelos";
            this.comboBoxModelos.Location = new System.Drawing.Point(630, 15);
            this.comboBoxModelos.Size = new System.Drawing.Size(330, 40);
            this.comboBoxModelos.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Regular);
            this.comboBoxModelos.SelectedIndexChanged += new System.EventHandler(this.comboBoxModelos_SelectedIndexChanged_1);
            this.comboBoxModelos.MouseDown += new System.Windows.Forms.MouseEventHandler(this.ComboBox_MouseDown);
            // 
            // label4
            // 
            this.label4.Name = "label4";
            this.label4.Location = new System.Drawing.Point(12, 75);
            this.label4.Size = new System.Drawing.Size(105, 30);
            this.label4.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold);
            this.label4.ForeColor = System.Drawing.Color.White;
            this.label4.Text = "Línea:";
            // 
            // comboBoxpintura
            // 
            this.comboBoxpintura.Name = "comboBoxpintura";
            this.comboBoxpintura.Location = new System.Drawing.Point(120, 70);
            this.comboBoxpintura.Size = new System.Drawing.Size(250, 40);
            this.comboBoxpintura.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Regular);
            this.comboBoxpintura.MouseDown += new System.Windows.Forms.MouseEventHandler(this.ComboBox_MouseDown);
            // 
            // label3
            // 
            this.label3.Name = "label3";
            this.label3.Location = new System.Drawing.Point(390, 75);
            this.label3.Size = new System.Drawing.Size(90, 30);
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold);
            this.label3.ForeColor = System.Drawing.Color.White;
            this.label3.Text = "Pintor:";
            this.label3.Click += new System.EventHandler(this.label3_Click);
            // 
            // comboBoxPintores
            // 
            this.comboBoxPintores.Name = "comboBoxPintores";
            this.comboBoxPintores.Location = new System.Drawing.Point(480, 70);
            this.comboBoxPintores.Size = new System.Drawing.Size(300, 40);
            this.comboBoxPintores.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Regular);
            this.comboBoxPintores.MouseDown += new System.Windows.Forms.MouseEventHandler(this.ComboBox_MouseDown);
            // 
            // label13
            // 
            this.label13.Name = "label13";
            this.label13.Location = new System.Drawing.Point(790, 75);
            this.label13.Size = new System.Drawing.Size(70, 30);
            this.label13.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular);
            this.label13.ForeColor = System.Drawing.Color.White;
            this.label13.Text = "Fecha:";
            // 
            // dateTimeA
            // 
            this.dateTimeA.Name = "dateTimeA";
            this.dateTimeA.Location = new System.Drawing.Point(860, 75);
            this.dateTimeA.Size = new System.Drawing.Size(130, 30);
            this.dateTimeA.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            // 
            // label2
            // 
            this.label2.Name = "label2";
            this.label2.Location = new System.Drawing.Point(12, 125);
            this.label2.Size = new System.Drawing.Size(105, 30);
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold);
            this.label2.ForeColor = System.Drawing.Color.White;
            this.label2.Text = "Defecto:";
            this.label2.Visible = false;
            // 
            // txtDefectos
            // 
            this.txtDefectos.Name = "txtDefectos";
            this.txtDefectos.Location = new System.Drawing.Point(120, 120);
            this.txtDefectos.Size = new System.Drawing.Size(300, 35);
            this.txtDefectos.Font = new System.Drawing.Font("Microsoft Sans Serif", 16F, System.Drawing.FontStyle.Regular);
            this.txtDefectos.Visible = false;
            // 
            // btnsi
            // 
            this.btnsi.Name = "btnsi";
            this.btnsi.Location = new System.Drawing.Point(430, 115);
            this.btnsi.Size = new System.Drawing.Size(120, 50);
            this.btnsi.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.btnsi.Visible = false;
            this.btnsi.BackColor = System.Drawing.Color.ForestGreen;
            this.btnsi.Click += new System.EventHandler(this.btnsi_Click);
            this.btnsi.Paint += new System.Windows.Forms.PaintEventHandler(this.Btnsi_Paint);
            this.btnsi.MouseEnter += new System.EventHandler(this.Btnsi_MouseEnter);
            this.btnsi.MouseLeave += new System.EventHandler(this.Btnsi_MouseLeave);
            // 
            // label5
            // 
            this.label5.Name = "label5";
            this.label5.Location = new System.Drawing.Point(555, 125);
            this.label5.Size = new System.Drawing.Size(110, 30);
            this.label5.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold);
            this.label5.ForeColor = System.Drawing.Color.White;
            this.label5.Text = "OK";
            this.label5.Visible = false;
            // 
            // lblContador
            // 
            this.lblContador.Name = "lblContador";
            this.lblContador.Location = new System.Drawing.Point(670, 125);
            this.lblContador.Size = new System.Drawing.Size(250, 30);
            this.lblContador.Font = new System.Drawing.Font("Microsoft Sans Serif", 16F, System.Drawing.FontStyle.Bold);
            this.lblContador.ForeColor = System.Drawing.Color.White;
            this.lblContador.Text = "Contador: 0";
            // 
            // pictureBoxModelo
            // 
            this.pictureBoxModelo.Name = "pictureBoxModelo";
            this.pictureBoxModelo.Location = new System.Drawing.Point(12, 205);
            this.pictureBoxModelo.Size = new System.Drawing.Size(600, 220);
            this.pictureBoxModelo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBoxModelo.Visible = false;
            // 
            // picModelo
            // 
            this.picModelo.Name = "picModelo";
            this.picModelo.Location = new System.Drawing.Point(12, 205);
            this.picModelo.Size = new System.Drawing.Size(600, 220);
            this.picModelo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.picModelo.Visible = false;
            // 
            // a
            // 
            this.a.Name = "a";
            this.a.Location = new System.Drawing.Point(12, 430);
            this.a.Size = new System.Drawing.Size(10, 10);
            this.a.Visible = false;
            // 
            // pictureBox1
            // 
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Location = new System.Drawing.Point(25, 430);
            this.pictureBox1.Size = new System.Drawing.Size(10, 10);
            this.pictureBox1.Visible = false;
            // 
            // panelCaja
            // 
            this.panelCaja.Name = "panelCaja";
            this.panelCaja.Location = new System.Drawing.Point(620, 205);
            this.panelCaja.Size = new System.Drawing.Size(330, 220);
            this.panelCaja.BackColor = System.Drawing.Color.FromArgb(45, 45, 45);
            // 
            // panelDefectos
            // 
            this.panelDefectos.Name = "panelDefectos";
            this.panelDefectos.Location = new System.Drawing.Point(12, 432);
            this.panelDefectos.Size = new System.Drawing.Size(938, 238);
            this.panelDefectos.Visible = false;
            this.panelDefectos.AutoScroll = true;
            // 
            // PanelJPH
            // 
            this.PanelJPH.Name = "PanelJPH";
            this.PanelJPH.Location = new System.Drawing.Point(1280, 10);
            this.PanelJPH.Size = new System.Drawing.Size(630, 660);
            this.PanelJPH.Visible = false;
            // 
            // chart1
            // 
            this.chart1.Name = "chart1";
            this.chart1.Location = new System.Drawing.Point(960, 205);
            this.chart1.Size = new System.Drawing.Size(310, 220);
            // 
            // label6
            // 
            this.label6.Name = "label6";
            this.label6.Location = new System.Drawing.Point(960, 428);
            this.label6.Size = new System.Drawing.Size(150, 25);
            this.label6.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold);
            this.label6.ForeColor = System.Drawing.Color.White;
            this.label6.Text = "DPR:";
            this.label6.Visible = false;
            // 
            // label7
            // 
            this.label7.Name = "label7";
            this.label7.Location = new System.Drawing.Point(1115, 428);
            this.label7.Size = new System.Drawing.Size(155, 25);
            this.label7.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold);
            this.label7.ForeColor = System.Drawing.Color.White;
            this.label7.Text = "Objetivo:";
            this.label7.Visible = false;
            // 
            // label14
            // 
            this.label14.Name = "label14";
            this.label14.Location = new System.Drawing.Point(960, 452);
            this.label14.Size = new System.Drawing.Size(150, 50);
            this.label14.Font = new System.Drawing.Font("Microsoft Sans Serif", 20F, System.Drawing.FontStyle.Bold);
            this.label14.ForeColor = System.Drawing.Color.White;
            this.label14.Text = "0.00%";
            // 
            // label20
            // 
            this.label20.Name = "label20";
            this.label20.Location = new System.Drawing.Point(1115, 452);
            this.label20.Size = new System.Drawing.Size(155, 50);
            this.label20.Font = new System.Drawing.Font("Microsoft Sans Serif", 20F, System.Drawing.FontStyle.Bold);
            this.label20.ForeColor = System.Drawing.Color.White;
            this.label20.Text = "";
            // 
            // label10
            // 
            this.label10.Name = "label10";
            this.label10.Location = new System.Drawing.Point(960, 503);
            this.label10.Size = new System.Drawing.Size(310, 25);
            this.label10.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular);
            this.label10.ForeColor = System.Drawing.Color.White;
            this.label10.Text = "|Total OK: |Total NG:";
            // 
            // label8
            // 
            this.label8.Name = "label8";
            this.label8.Location = new System.Drawing.Point(960, 528);
            this.label8.Size = new System.Drawing.Size(60, 25);
            this.label8.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular);
            this.label8.ForeColor = System.Drawing.Color.White;
            this.label8.Text = "OK:";
            this.label8.Visible = false;
            // 
            // label11
            // 
            this.label11.Name = "label11";
            this.label11.Location = new System.Drawing.Point(1020, 523);
            this.label11.Size = new System.Drawing.Size(90, 40);
            this.label11.Font = new System.Drawing.Font("Microsoft Sans Serif", 20F, System.Drawing.FontStyle.Bold);
            this.label11.ForeColor = System.Drawing.Color.White;
            this.label11.Text = "0";
            // 
            // label9
            // 
            this.label9.Name = "label9";
            this.label9.Location = new System.Drawing.Point(1115, 528);
            this.label9.Size = new System.Drawing.Size(60, 25);
            this.label9.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular);
            this.label9.ForeColor = System.Drawing.Color.White;
            this.label9.Text = "NG:";
            this.label9.Visible = false;
            // 
            // label12
            // 
            this.label12.Name = "label12";
            this.label12.Location = new System.Drawing.Point(1175, 523);
            this.label12.Size = new System.Drawing.Size(95, 40);
            this.label12.Font = new System.Drawing.Font("Microsoft Sans Serif", 20F, System.Drawing.FontStyle.Bold);
            this.label12.ForeColor = System.Drawing.Color.White;
            this.label12.Text = "0";
            // 
            // label15
            // 
            this.label15.Name = "label15";
            this.label15.Location = new System.Drawing.Point(960, 565);
            this.label15.Size = new System.Drawing.Size(310, 20);
            this.label15.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular);
            this.label15.ForeColor = System.Drawing.Color.White;
            this.label15.Text = "Historial";
            this.label15.Visible = false;
            // 
            // label17
            // 
            this.label17.Name = "label17";
            this.label17.Location = new System.Drawing.Point(960, 655);
            this.label17.Size = new System.Drawing.Size(100, 15);
            this.label17.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular);
            this.label17.ForeColor = System.Drawing.Color.White;
            this.label17.Text = "";
            // 
            // label18
            // 
            this.label18.Name = "label18";
            this.label18.Location = new System.Drawing.Point(1060, 655);
            this.label18.Size = new System.Drawing.Size(100, 15);
            this.label18.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular);
            this.label18.ForeColor = System.Drawing.Color.White;
            this.label18.Text = "";
            // 
            // label19
            // 
            this.label19.Name = "label19";
            this.label19.Location = new System.Drawing.Point(1160, 655);
            this.label19.Size = new System.Drawing.Size(100, 15);
            this.label19.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular);
            this.label19.ForeColor = System.Drawing.Color.White;
            this.label19.Text = "";
            // 
            // listHistorial
            // 
            this.listHistorial.Name = "listHistorial";
            this.listHistorial.Location = new System.Drawing.Point(960, 587);
            this.listHistorial.Size = new System.Drawing.Size(310, 80);
            this.listHistorial.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.listHistorial.ItemHeight = 20;
            this.listHistorial.SelectedIndexChanged += new System.EventHandler(this.listHistorial_SelectedIndexChanged);
            // 
            // timerFoto
            // 
            this.timerFoto.Tick += new System.EventHandler(this.timerFoto_Tick);
            // 
            // timerCodigo
            // 
            this.timerCodigo.Tick += new System.EventHandler(this.timerCodigo_Tick);
            // 
            // timer1
            // 
            this.timer1.Interval = 1000;
            // 
            // modeloDSBindingSource
            // 
            // 
            // modeloDS
            // 
            // 
            // modelo
            // 
            // 
            // modeloBindingSource
            // 
            // 
            // modeloTableAdapter
            // 
            // 
            // MenuOperadorPintura
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.Color.FromArgb(60, 60, 60);
            this.ClientSize = new System.Drawing.Size(1920, 768);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Name = "MenuOperadorPintura";
            this.Text = "MenuOperadorPintura";
            this.tlstrpFooter.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripSeparator5,
            this.btnIniciar,
            this.toolStripSeparator1,
            this.toolStripSeparator14,
            this.toolStripSeparator15,
            this.btnAgregar,
            this.toolStripSeparator11,
            this.btnRep,
            this.toolStripSeparator2,
            this.btngraficar,
            this.toolStripSeparator3,
            this.btnEditar,
            this.toolStripSeparator6,
            this.btnEliminarr,
            this.toolStripSeparator13,
            this.impresionbtn,
            this.toolStripSeparator8,
            this.refreshbtn,
            this.toolStripSeparator12,
            this.wo,
            this.toolStripSeparator9,
            this.btnIngeniero,
            this.toolStripSeparator16,
            this.btnCancelar,
            this.toolStripSeparator10,
            this.btnTurnosGP12});
            this.Controls.Add(this.listHistorial);
            this.Controls.Add(this.label19);
            this.Controls.Add(this.label18);
            this.Controls.Add(this.label17);
            this.Controls.Add(this.label15);
            this.Controls.Add(this.label12);
            this.Controls.Add(this.label9);
            this.Controls.Add(this.label11);
            this.Controls.Add(this.label8);
            this.Controls.Add(this.label10);
            this.Controls.Add(this.label20);
            this.Controls.Add(this.label14);
            this.Controls.Add(this.label7);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.chart1);
            this.Controls.Add(this.PanelJPH);
            this.Controls.Add(this.panelDefectos);
            this.Controls.Add(this.panelCaja);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.a);
            this.Controls.Add(this.picModelo);
            this.Controls.Add(this.pictureBoxModelo);
            this.Controls.Add(this.lblContador);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.btnsi);
            this.Controls.Add(this.txtDefectos);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.dateTimeA);
            this.Controls.Add(this.label13);
            this.Controls.Add(this.comboBoxPintores);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.comboBoxpintura);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.comboBoxModelos);
            this.Controls.Add(this.txtModelo);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.label16);
            this.Controls.Add(this.lblFechaActual);
            this.Controls.Add(this.lblHoraActual);
            this.Controls.Add(this.tlstrpFooter);
            this.Load += new System.EventHandler(this.MenuOperador_Load);
        }
    }
}
