// Designer part of MenuOperadorAlvitor (the original was lost): builds the controls the form's
// code declares and uses, wired to the handlers that exist, laid out plainly.
namespace BelreVex
{
    partial class MenuOperadorAlvitor
    {
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.toolStripSeparator5 = new System.Windows.Forms.ToolStripSeparator();
            this.btnIniciar = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.btnIngeniero = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.btnCancelar = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.wo = new System.Windows.Forms.ToolStripButton();
            this.wo1 = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
            this.operador = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator6 = new System.Windows.Forms.ToolStripSeparator();
            this.imp = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator7 = new System.Windows.Forms.ToolStripSeparator();
            this.impresionbtn = new System.Windows.Forms.ToolStripButton();
            this.btnimp2 = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator8 = new System.Windows.Forms.ToolStripSeparator();
            this.refreshbtn = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator9 = new System.Windows.Forms.ToolStripSeparator();
            this.btnEliminar = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator10 = new System.Windows.Forms.ToolStripSeparator();
            this.btnWOP = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator11 = new System.Windows.Forms.ToolStripSeparator();
            this.btnW = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator12 = new System.Windows.Forms.ToolStripSeparator();
            this.tlstrpFooter = new System.Windows.Forms.ToolStrip();
            this.label4 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.txtModelo = new System.Windows.Forms.TextBox();
            this.comboBoxModelos = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label8 = new System.Windows.Forms.Label();
            this.txtCodigo = new System.Windows.Forms.TextBox();
            this.labelWO = new System.Windows.Forms.Label();
            this.txtWO = new System.Windows.Forms.TextBox();
            this.txtCodigoWO = new System.Windows.Forms.TextBox();
            this.lblContador = new System.Windows.Forms.Label();
            this.labelSNP = new System.Windows.Forms.Label();
            this.label15 = new System.Windows.Forms.Label();
            this.label16 = new System.Windows.Forms.Label();
            this.label17 = new System.Windows.Forms.Label();
            this.label18 = new System.Windows.Forms.Label();
            this.picModelo = new System.Windows.Forms.PictureBox();
            this.panelCaja = new System.Windows.Forms.Panel();
            this.label5 = new System.Windows.Forms.Label();
            this.txtContadorM20 = new System.Windows.Forms.Label();
            this.label19 = new System.Windows.Forms.Label();
            this.txtContadorM21 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.txtContadorAmbos = new System.Windows.Forms.Label();
            this.label9 = new System.Windows.Forms.Label();
            this.labelMuestraWO2 = new System.Windows.Forms.Label();
            this.labelMuestraRAN2 = new System.Windows.Forms.Label();
            this.label13 = new System.Windows.Forms.Label();
            this.label11 = new System.Windows.Forms.Label();
            this.label10 = new System.Windows.Forms.Label();
            this.label12 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label14 = new System.Windows.Forms.Label();
            this.listHistorial = new System.Windows.Forms.ListView();
            this.chart1 = new System.Windows.Forms.DataVisualization.Charting.Chart();
            this.panelDefectos = new System.Windows.Forms.Panel();
            this.panelQR = new System.Windows.Forms.Panel();
            this.qrsinglelabel = new System.Windows.Forms.PictureBox();
            this.timerFoto = new System.Windows.Forms.Timer(this.components);
            this.timerCodigo = new System.Windows.Forms.Timer(this.components);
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
            this.toolStripSeparator5.Size = new System.Drawing.Size(20, 85);
            // 
            // btnIniciar
            // 
            this.btnIniciar.Name = "btnIniciar";
            this.btnIniciar.AutoSize = false;
            this.btnIniciar.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular);
            this.btnIniciar.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.btnIniciar.Size = new System.Drawing.Size(90, 85);
            this.btnIniciar.Text = "Iniciar";
            this.btnIniciar.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnIniciar.Click += new System.EventHandler(this.btnIniciar_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.AutoSize = false;
            this.toolStripSeparator1.Size = new System.Drawing.Size(20, 85);
            // 
            // btnIngeniero
            // 
            this.btnIngeniero.Name = "btnIngeniero";
            this.btnIngeniero.AutoSize = false;
            this.btnIngeniero.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular);
            this.btnIngeniero.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.btnIngeniero.Size = new System.Drawing.Size(90, 85);
            this.btnIngeniero.Text = "Ingeniero";
            this.btnIngeniero.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnIngeniero.Click += new System.EventHandler(this.btnIngeniero_Click);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.AutoSize = false;
            this.toolStripSeparator3.Size = new System.Drawing.Size(20, 85);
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
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.AutoSize = false;
            this.toolStripSeparator2.Size = new System.Drawing.Size(20, 85);
            // 
            // wo
            // 
            this.wo.Name = "wo";
            this.wo.AutoSize = false;
            this.wo.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular);
            this.wo.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.wo.Size = new System.Drawing.Size(90, 85);
            this.wo.Text = "WO LH";
            this.wo.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.wo.Click += new System.EventHandler(this.wo_Click);
            // 
            // wo1
            // 
            this.wo1.Name = "wo1";
            this.wo1.AutoSize = false;
            this.wo1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular);
            this.wo1.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.wo1.Size = new System.Drawing.Size(90, 85);
            this.wo1.Text = "WO RH";
            this.wo1.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.wo1.Click += new System.EventHandler(this.wo1_Click);
            // 
            // toolStripSeparator4
            // 
            this.toolStripSeparator4.Name = "toolStripSeparator4";
            this.toolStripSeparator4.AutoSize = false;
            this.toolStripSeparator4.Size = new System.Drawing.Size(20, 85);
            // 
            // operador
            // 
            this.operador.Name = "operador";
            this.operador.AutoSize = false;
            this.operador.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular);
            this.operador.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.operador.Size = new System.Drawing.Size(90, 85);
            this.operador.Text = "Resumen";
            this.operador.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.operador.Click += new System.EventHandler(this.btnRep_Click);
            // 
            // toolStripSeparator6
            // 
            this.toolStripSeparator6.Name = "toolStripSeparator6";
            this.toolStripSeparator6.AutoSize = false;
            this.toolStripSeparator6.Size = new System.Drawing.Size(20, 85);
            // 
            // imp
            // 
            this.imp.Name = "imp";
            this.imp.AutoSize = false;
            this.imp.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular);
            this.imp.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.imp.Size = new System.Drawing.Size(90, 85);
            this.imp.Text = "Imprimir";
            this.imp.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.imp.Click += new System.EventHandler(this.imp_Click);
            // 
            // toolStripSeparator7
            // 
            this.toolStripSeparator7.Name = "toolStripSeparator7";
            this.toolStripSeparator7.AutoSize = false;
            this.toolStripSeparator7.Size = new System.Drawing.Size(20, 85);
            // 
            // impresionbtn
            // 
            this.impresionbtn.Name = "impresionbtn";
            this.impresionbtn.AutoSize = false;
            this.impresionbtn.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular);
            this.impresionbtn.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.impresionbtn.Size = new System.Drawing.Size(90, 85);
            this.impresionbtn.Text = "Imprimir WO LH";
            this.impresionbtn.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.impresionbtn.Click += new System.EventHandler(this.toolStripButton1_Click);
            // 
            // btnimp2
            // 
            this.btnimp2.Name = "btnimp2";
            this.btnimp2.AutoSize = false;
            this.btnimp2.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular);
            this.btnimp2.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.btnimp2.Size = new System.Drawing.Size(90, 85);
            this.btnimp2.Text = "Imprimir WO RH";
            this.btnimp2.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnimp2.Click += new System.EventHandler(this.toolStripButton2_Click);
            // 
            // toolStripSeparator8
            // 
            this.toolStripSeparator8.Name = "toolStripSeparator8";
            this.toolStripSeparator8.AutoSize = false;
            this.toolStripSeparator8.Size = new System.Drawing.Size(20, 85);
            // 
            // refreshbtn
            // 
            this.refreshbtn.Name = "refreshbtn";
            this.refreshbtn.AutoSize = false;
            this.refreshbtn.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular);
            this.refreshbtn.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.refreshbtn.Size = new System.Drawing.Size(90, 85);
            this.refreshbtn.Text = "Actualizar";
            this.refreshbtn.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.refreshbtn.Click += new System.EventHandler(this.actual_Click);
            // 
            // toolStripSeparator9
            // 
            this.toolStripSeparator9.Name = "toolStripSeparator9";
            this.toolStripSeparator9.AutoSize = false;
            this.toolStripSeparator9.Size = new System.Drawing.Size(20, 85);
            // 
            // btnEliminar
            // 
            this.btnEliminar.Name = "btnEliminar";
            this.btnEliminar.AutoSize = false;
            this.btnEliminar.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular);
            this.btnEliminar.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.btnEliminar.Size = new System.Drawing.Size(90, 85);
            this.btnEliminar.Text = "Eliminar";
            this.btnEliminar.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnEliminar.Click += new System.EventHandler(this.tooleliminar_Click);
            // 
            // toolStripSeparator10
            // 
            this.toolStripSeparator10.Name = "toolStripSeparator10";
            this.toolStripSeparator10.AutoSize = false;
            this.toolStripSeparator10.Size = new System.Drawing.Size(20, 85);
            // 
            // btnWOP
            // 
            this.btnWOP.Name = "btnWOP";
            this.btnWOP.AutoSize = false;
            this.btnWOP.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular);
            this.btnWOP.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.btnWOP.Size = new System.Drawing.Size(90, 85);
            this.btnWOP.Text = "WO Abiertas";
            this.btnWOP.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnWOP.Click += new System.EventHandler(this.btnWOP_Click);
            // 
            // toolStripSeparator11
            // 
            this.toolStripSeparator11.Name = "toolStripSeparator11";
            this.toolStripSeparator11.AutoSize = false;
            this.toolStripSeparator11.Size = new System.Drawing.Size(20, 85);
            // 
            // btnW
            // 
            this.btnW.Name = "btnW";
            this.btnW.AutoSize = false;
            this.btnW.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular);
            this.btnW.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.btnW.Size = new System.Drawing.Size(90, 85);
            this.btnW.Text = "WO Abiertas LO";
            this.btnW.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnW.Click += new System.EventHandler(this.btnWOPLO_Click);
            // 
            // toolStripSeparator12
            // 
            this.toolStripSeparator12.Name = "toolStripSeparator12";
            this.toolStripSeparator12.AutoSize = false;
            this.toolStripSeparator12.Size = new System.Drawing.Size(20, 85);
            // 
            // tlstrpFooter
            // 
            this.tlstrpFooter.Name = "tlstrpFooter";
            this.tlstrpFooter.AutoSize = false;
            this.tlstrpFooter.BackColor = System.Drawing.Color.SteelBlue;
            this.tlstrpFooter.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.tlstrpFooter.Size = new System.Drawing.Size(1043, 95);
            this.tlstrpFooter.Text = "tlstrpFooter";
            // 
            // label4
            // 
            this.label4.Name = "label4";
            this.label4.Location = new System.Drawing.Point(5, 5);
            this.label4.Size = new System.Drawing.Size(200, 20);
            this.label4.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular);
            this.label4.ForeColor = System.Drawing.Color.White;
            this.label4.Text = "";
            // 
            // label6
            // 
            this.label6.Name = "label6";
            this.label6.Location = new System.Drawing.Point(210, 5);
            this.label6.Size = new System.Drawing.Size(400, 20);
            this.label6.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular);
            this.label6.ForeColor = System.Drawing.Color.White;
            this.label6.Text = "";
            // 
            // label2
            // 
            this.label2.Name = "label2";
            this.label2.Location = new System.Drawing.Point(10, 35);
            this.label2.Size = new System.Drawing.Size(200, 30);
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 16F, System.Drawing.FontStyle.Bold);
            this.label2.ForeColor = System.Drawing.Color.White;
            this.label2.Text = "Modelo:";
            // 
            // txtModelo
            // 
            this.txtModelo.Name = "txtModelo";
            this.txtModelo.Location = new System.Drawing.Point(215, 35);
            this.txtModelo.Size = new System.Drawing.Size(250, 30);
            this.txtModelo.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Regular);
            this.txtModelo.TextChanged += new System.EventHandler(this.txtModelo_TextChanged);
            this.txtModelo.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtModelo_KeyPress);
            this.txtModelo.Leave += new System.EventHandler(this.txtModelo_Leave);
            // 
            // comboBoxModelos
            // 
            this.comboBoxModelos.Name = "comboBoxModelos";
            this.comboBoxModelos.Location = new System.Drawing.Point(475, 35);
            this.comboBoxModelos.Size = new System.Drawing.Size(250, 30);
            this.comboBoxModelos.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Regular);
            this.comboBoxModelos.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxModelos.SelectedIndexChanged += new System.EventHandler(this.comboBoxModelos_SelectedIndexChanged);
            // 
            // label1
            // 
            this.label1.Name = "label1";
            this.label1.Location = new System.Drawing.Point(10, 75);
            this.label1.Size = new System.Drawing.Size(340, 30);
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 16F, System.Drawing.FontStyle.Bold);
            this.label1.ForeColor = System.Drawing.Color.Chartreuse;
            this.label1.Text = "";
            // 
            // label8
            // 
            this.label8.Name = "label8";
            this.label8.Location = new System.Drawing.Point(360, 75);
            this.label8.Size = new System.Drawing.Size(340, 30);
            this.label8.Font = new System.Drawing.Font("Microsoft Sans Serif", 16F, System.Drawing.FontStyle.Bold);
            this.label8.ForeColor = System.Drawing.Color.Chartreuse;
            this.label8.Text = "";
            // 
            // txtCodigo
            // 
            this.txtCodigo.Name = "txtCodigo";
            this.txtCodigo.Location = new System.Drawing.Point(10, 115);
            this.txtCodigo.Size = new System.Drawing.Size(455, 30);
            this.txtCodigo.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Regular);
            this.txtCodigo.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtCodigo_KeyPress);
            this.txtCodigo.Leave += new System.EventHandler(this.txtCodigo_Leave);
            // 
            // labelWO
            // 
            this.labelWO.Name = "labelWO";
            this.labelWO.Location = new System.Drawing.Point(475, 115);
            this.labelWO.Size = new System.Drawing.Size(200, 30);
            this.labelWO.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular);
            this.labelWO.ForeColor = System.Drawing.Color.White;
            this.labelWO.Text = "Numero de Parte:";
            this.labelWO.Visible = false;
            // 
            // txtWO
            // 
            this.txtWO.Name = "txtWO";
            this.txtWO.Location = new System.Drawing.Point(680, 115);
            this.txtWO.Size = new System.Drawing.Size(160, 30);
            this.txtWO.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular);
            this.txtWO.Visible = false;
            this.txtWO.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtWO_KeyPress);
            // 
            // txtCodigoWO
            // 
            this.txtCodigoWO.Name = "txtCodigoWO";
            this.txtCodigoWO.Location = new System.Drawing.Point(845, 115);
            this.txtCodigoWO.Size = new System.Drawing.Size(180, 30);
            this.txtCodigoWO.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular);
            this.txtCodigoWO.Visible = false;
            this.txtCodigoWO.TextChanged += new System.EventHandler(this.txtCodigoWO_TextChanged);
            this.txtCodigoWO.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtCodigoWO_KeyPress);
            // 
            // lblContador
            // 
            this.lblContador.Name = "lblContador";
            this.lblContador.Location = new System.Drawing.Point(10, 155);
            this.lblContador.Size = new System.Drawing.Size(220, 30);
            this.lblContador.Font = new System.Drawing.Font("Microsoft Sans Serif", 16F, System.Drawing.FontStyle.Bold);
            this.lblContador.ForeColor = System.Drawing.Color.White;
            this.lblContador.Text = "Contador: 0";
            // 
            // labelSNP
            // 
            this.labelSNP.Name = "labelSNP";
            this.labelSNP.Location = new System.Drawing.Point(240, 155);
            this.labelSNP.Size = new System.Drawing.Size(200, 30);
            this.labelSNP.Font = new System.Drawing.Font("Microsoft Sans Serif", 16F, System.Drawing.FontStyle.Bold);
            this.labelSNP.ForeColor = System.Drawing.Color.White;
            this.labelSNP.Text = "SNP: 0";
            // 
            // label15
            // 
            this.label15.Name = "label15";
            this.label15.Location = new System.Drawing.Point(450, 155);
            this.label15.Size = new System.Drawing.Size(120, 30);
            this.label15.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Regular);
            this.label15.ForeColor = System.Drawing.Color.White;
            this.label15.Text = "Caja LH:";
            this.label15.Visible = false;
            this.label15.Click += new System.EventHandler(this.label15_Click);
            // 
            // label16
            // 
            this.label16.Name = "label16";
            this.label16.Location = new System.Drawing.Point(575, 155);
            this.label16.Size = new System.Drawing.Size(80, 30);
            this.label16.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold);
            this.label16.ForeColor = System.Drawing.Color.White;
            this.label16.Text = "0";
            this.label16.Visible = false;
            // 
            // label17
            // 
            this.label17.Name = "label17";
            this.label17.Location = new System.Drawing.Point(660, 155);
            this.label17.Size = new System.Drawing.Size(120, 30);
            this.label17.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Regular);
            this.label17.ForeColor = System.Drawing.Color.White;
            this.label17.Text = "Caja RH:";
            this.label17.Visible = false;
            // 
            // label18
            // 
            this.label18.Name = "label18";
            this.label18.Location = new System.Drawing.Point(785, 155);
            this.label18.Size = new System.Drawing.Size(80, 30);
            this.label18.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Bold);
            this.label18.ForeColor = System.Drawing.Color.White;
            this.label18.Text = "0";
            this.label18.Visible = false;
            // 
            // picModelo
            // 
            this.picModelo.Name = "picModelo";
            this.picModelo.Location = new System.Drawing.Point(10, 195);
            this.picModelo.Size = new System.Drawing.Size(621, 337);
            this.picModelo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            // 
            // panelCaja
            // 
            this.panelCaja.Name = "panelCaja";
            this.panelCaja.Location = new System.Drawing.Point(640, 195);
            this.panelCaja.Size = new System.Drawing.Size(390, 220);
            this.panelCaja.BackColor = System.Drawing.Color.FromArgb(45, 45, 45);
            // 
            // label5
            // 
            this.label5.Name = "label5";
            this.label5.Location = new System.Drawing.Point(640, 420);
            this.label5.Size = new System.Drawing.Size(130, 25);
            this.label5.Font = new System.Drawing.Font("Microsoft Sans Serif", 11F, System.Drawing.FontStyle.Regular);
            this.label5.ForeColor = System.Drawing.Color.White;
            this.label5.Text = "Contador M20:";
            this.label5.Visible = false;
            // 
            // txtContadorM20
            // 
            this.txtContadorM20.Name = "txtContadorM20";
            this.txtContadorM20.Location = new System.Drawing.Point(770, 420);
            this.txtContadorM20.Size = new System.Drawing.Size(60, 25);
            this.txtContadorM20.Font = new System.Drawing.Font("Microsoft Sans Serif", 11F, System.Drawing.FontStyle.Bold);
            this.txtContadorM20.ForeColor = System.Drawing.Color.White;
            this.txtContadorM20.Text = "0";
            // 
            // label19
            // 
            this.label19.Name = "label19";
            this.label19.Location = new System.Drawing.Point(835, 420);
            this.label19.Size = new System.Drawing.Size(130, 25);
            this.label19.Font = new System.Drawing.Font("Microsoft Sans Serif", 11F, System.Drawing.FontStyle.Regular);
            this.label19.ForeColor = System.Drawing.Color.White;
            this.label19.Text = "Contador M21:";
            this.label19.Visible = false;
            // 
            // txtContadorM21
            // 
            this.txtContadorM21.Name = "txtContadorM21";
            this.txtContadorM21.Location = new System.Drawing.Point(965, 420);
            this.txtContadorM21.Size = new System.Drawing.Size(60, 25);
            this.txtContadorM21.Font = new System.Drawing.Font("Microsoft Sans Serif", 11F, System.Drawing.FontStyle.Bold);
            this.txtContadorM21.ForeColor = System.Drawing.Color.White;
            this.txtContadorM21.Text = "0";
            // 
            // label7
            // 
            this.label7.Name = "label7";
            this.label7.Location = new System.Drawing.Point(640, 450);
            this.label7.Size = new System.Drawing.Size(130, 25);
            this.label7.Font = new System.Drawing.Font("Microsoft Sans Serif", 11F, System.Drawing.FontStyle.Regular);
            this.label7.ForeColor = System.Drawing.Color.White;
            this.label7.Text = "Ambos:";
            // 
            // txtContadorAmbos
            // 
            this.txtContadorAmbos.Name = "txtContadorAmbos";
            this.txtContadorAmbos.Location = new System.Drawing.Point(770, 450);
            this.txtContadorAmbos.Size = new System.Drawing.Size(60, 25);
            this.txtContadorAmbos.Font = new System.Drawing.Font("Microsoft Sans Serif", 11F, System.Drawing.FontStyle.Bold);
            this.txtContadorAmbos.ForeColor = System.Drawing.Color.White;
            this.txtContadorAmbos.Text = "0";
            // 
            // label9
            // 
            this.label9.Name = "label9";
            this.label9.Location = new System.Drawing.Point(835, 450);
            this.label9.Size = new System.Drawing.Size(190, 80);
            this.label9.Font = new System.Drawing.Font("Microsoft Sans Serif", 11F, System.Drawing.FontStyle.Bold);
            this.label9.ForeColor = System.Drawing.Color.White;
            this.label9.Text = "";
            this.label9.Visible = false;
            // 
            // labelMuestraWO2
            // 
            this.labelMuestraWO2.Name = "labelMuestraWO2";
            this.labelMuestraWO2.Location = new System.Drawing.Point(640, 480);
            this.labelMuestraWO2.Size = new System.Drawing.Size(190, 25);
            this.labelMuestraWO2.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular);
            this.labelMuestraWO2.ForeColor = System.Drawing.Color.White;
            this.labelMuestraWO2.Text = "";
            // 
            // labelMuestraRAN2
            // 
            this.labelMuestraRAN2.Name = "labelMuestraRAN2";
            this.labelMuestraRAN2.Location = new System.Drawing.Point(640, 505);
            this.labelMuestraRAN2.Size = new System.Drawing.Size(190, 25);
            this.labelMuestraRAN2.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular);
            this.labelMuestraRAN2.ForeColor = System.Drawing.Color.White;
            this.labelMuestraRAN2.Text = "";
            // 
            // label13
            // 
            this.label13.Name = "label13";
            this.label13.Location = new System.Drawing.Point(10, 540);
            this.label13.Size = new System.Drawing.Size(80, 25);
            this.label13.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular);
            this.label13.ForeColor = System.Drawing.Color.White;
            this.label13.Text = "OK:";
            // 
            // label11
            // 
            this.label11.Name = "label11";
            this.label11.Location = new System.Drawing.Point(90, 540);
            this.label11.Size = new System.Drawing.Size(80, 25);
            this.label11.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold);
            this.label11.ForeColor = System.Drawing.Color.White;
            this.label11.Text = "0";
            // 
            // label10
            // 
            this.label10.Name = "label10";
            this.label10.Location = new System.Drawing.Point(170, 540);
            this.label10.Size = new System.Drawing.Size(130, 25);
            this.label10.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular);
            this.label10.ForeColor = System.Drawing.Color.White;
            this.label10.Text = "|Total NG: ";
            this.label10.Visible = false;
            // 
            // label12
            // 
            this.label12.Name = "label12";
            this.label12.Location = new System.Drawing.Point(300, 540);
            this.label12.Size = new System.Drawing.Size(80, 25);
            this.label12.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold);
            this.label12.ForeColor = System.Drawing.Color.White;
            this.label12.Text = "0";
            // 
            // label3
            // 
            this.label3.Name = "label3";
            this.label3.Location = new System.Drawing.Point(380, 540);
            this.label3.Size = new System.Drawing.Size(80, 25);
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold);
            this.label3.ForeColor = System.Drawing.Color.White;
            this.label3.Text = "0";
            this.label3.Visible = false;
            // 
            // label14
            // 
            this.label14.Name = "label14";
            this.label14.Location = new System.Drawing.Point(460, 540);
            this.label14.Size = new System.Drawing.Size(120, 25);
            this.label14.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold);
            this.label14.ForeColor = System.Drawing.Color.White;
            this.label14.Text = "0%";
            // 
            // listHistorial
            // 
            this.listHistorial.Name = "listHistorial";
            this.listHistorial.Location = new System.Drawing.Point(10, 570);
            this.listHistorial.Size = new System.Drawing.Size(620, 100);
            this.listHistorial.View = System.Windows.Forms.View.Details;
            this.listHistorial.FullRowSelect = true;
            this.listHistorial.GridLines = true;
            this.listHistorial.SelectedIndexChanged += new System.EventHandler(this.listHistorial_SelectedIndexChanged);
            // 
            // chart1
            // 
            this.chart1.Name = "chart1";
            this.chart1.Location = new System.Drawing.Point(640, 540);
            this.chart1.Size = new System.Drawing.Size(390, 130);
            this.chart1.Visible = false;
            // 
            // panelDefectos
            // 
            this.panelDefectos.Name = "panelDefectos";
            this.panelDefectos.Location = new System.Drawing.Point(10, 195);
            this.panelDefectos.Size = new System.Drawing.Size(621, 337);
            this.panelDefectos.Visible = false;
            this.panelDefectos.AutoScroll = true;
            // 
            // panelQR
            // 
            this.panelQR.Name = "panelQR";
            this.panelQR.Location = new System.Drawing.Point(640, 195);
            this.panelQR.Size = new System.Drawing.Size(390, 220);
            this.panelQR.Visible = false;
            this.panelQR.AutoScroll = true;
            // 
            // qrsinglelabel
            // 
            this.qrsinglelabel.Name = "qrsinglelabel";
            this.qrsinglelabel.Location = new System.Drawing.Point(5, 5);
            this.qrsinglelabel.Size = new System.Drawing.Size(150, 150);
            this.qrsinglelabel.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.qrsinglelabel.Visible = false;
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
            // MenuOperadorAlvitor
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.Color.FromArgb(60, 60, 60);
            this.ClientSize = new System.Drawing.Size(1043, 774);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Name = "MenuOperadorAlvitor";
            this.Text = "MenuOperador";
            this.tlstrpFooter.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripSeparator5,
            this.btnIniciar,
            this.toolStripSeparator1,
            this.btnIngeniero,
            this.toolStripSeparator3,
            this.btnCancelar,
            this.toolStripSeparator2,
            this.wo,
            this.wo1,
            this.toolStripSeparator4,
            this.operador,
            this.toolStripSeparator6,
            this.imp,
            this.toolStripSeparator7,
            this.impresionbtn,
            this.btnimp2,
            this.toolStripSeparator8,
            this.refreshbtn,
            this.toolStripSeparator9,
            this.btnEliminar,
            this.toolStripSeparator10,
            this.btnWOP,
            this.toolStripSeparator11,
            this.btnW,
            this.toolStripSeparator12});
            this.panelQR.Controls.Add(this.qrsinglelabel);
            this.Controls.Add(this.panelQR);
            this.Controls.Add(this.panelDefectos);
            this.Controls.Add(this.chart1);
            this.Controls.Add(this.listHistorial);
            this.Controls.Add(this.label14);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label12);
            this.Controls.Add(this.label10);
            this.Controls.Add(this.label11);
            this.Controls.Add(this.label13);
            this.Controls.Add(this.labelMuestraRAN2);
            this.Controls.Add(this.labelMuestraWO2);
            this.Controls.Add(this.label9);
            this.Controls.Add(this.txtContadorAmbos);
            this.Controls.Add(this.label7);
            this.Controls.Add(this.txtContadorM21);
            this.Controls.Add(this.label19);
            this.Controls.Add(this.txtContadorM20);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.panelCaja);
            this.Controls.Add(this.picModelo);
            this.Controls.Add(this.label18);
            this.Controls.Add(this.label17);
            this.Controls.Add(this.label16);
            this.Controls.Add(this.label15);
            this.Controls.Add(this.labelSNP);
            this.Controls.Add(this.lblContador);
            this.Controls.Add(this.txtCodigoWO);
            this.Controls.Add(this.txtWO);
            this.Controls.Add(this.labelWO);
            this.Controls.Add(this.txtCodigo);
            this.Controls.Add(this.label8);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.comboBoxModelos);
            this.Controls.Add(this.txtModelo);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.tlstrpFooter);
            this.Load += new System.EventHandler(this.MenuOperador_Load);
            this.Resize += new System.EventHandler(this.MenuOperador_Resize);
        }
    }
}
