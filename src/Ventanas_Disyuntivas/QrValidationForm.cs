/*
 * A borderless dialog that makes the operator rescan the QR code last recorded for a work order
 * before continuing. On load it takes the work order and part number from the first row of the
 * supplied table. It then queries the most recently updated report_realease row for that pair and
 * keeps its QR code and box number. If that row has no QR, it shows a toast and closes with
 * Cancel. Enter in the text box and the accept button run the same trimmed, case-insensitive
 * comparison, and a match stores Result and closes with OK. The FormClosing handler refuses any
 * close whose DialogResult is neither OK nor Cancel.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using BelreVex.Ventanas_Disyuntivas.Dialogs;

namespace BelreVex.Ventanas_Disyuntivas {
    public class QrValidationForm : Form {
        /// <summary>
        /// Holds the scanned QR only after it matched lastQr; it stays null when the dialog ends
        /// any other way.
        /// </summary>
        public string Result { get; private set; }

        /// <summary>
        /// Only row 0 is read, using its "Work Order" and "Número Parte" columns, so the table must
        /// have at least one row before Load runs.
        /// </summary>
        private readonly DataTable _dtWorkOrder;
        /// <summary>
        /// Null when the query returns no row or a DBNull qr_code, which sends Load down the cancel
        /// path.
        /// </summary>
        private string lastQr;
        private string lastBox;
        private bool permitirCerrar = false;
        private System.ComponentModel.IContainer components = null;
        private ToolStrip tlstrpFooter;
        private ToolStripSeparator toolStripSeparator1;
        private TextBox txtQr;
        private PictureBox picHeader;
        private Label lblPrompt2;
        private ToolStripButton btnAceptar;
        private ToolStripSeparator toolStripSeparator3;

        /// <summary>
        /// The title is assigned after InitializeComponent set "Form1" and after the line that
        /// blanks Text, so the caller's title is the one that stays.
        /// </summary>
        public QrValidationForm(string title, string prompt, DataTable dtworkorder) {
            this.InitializeComponent();

            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.None;
            this.ControlBox = false;
            this.Text = "";
            _dtWorkOrder = dtworkorder;

            Text = title;

            // Eventos Enter
            txtQr.KeyDown += TxtQr_KeyDown;
            btnAceptar.Click += BtnAceptar2_Click;
            Load += QrValidationForm_Load;
        }

        private void QrValidationForm_Load(object sender,EventArgs e)
        {
            // valores de la OT
            string wo=_dtWorkOrder.Rows[0]["Work Order"].ToString().Trim();
            string pn=_dtWorkOrder.Rows[0]["Número Parte"].ToString().Trim();
            int lastBoxNumber=0;

            // 1) Seleccionamos QR + BOX del mismo row
            using(var conn=Conexion.ObtenerConexion())
            {
                // ORDER BY updated DESC with LIMIT 1 keeps only the newest row for this part and
                // work order.
                using(var cmd=new MySqlCommand(@"
            SELECT box, qr_code
              FROM report_realease
             WHERE number_part = @part
               AND work_order  = @wo
          ORDER BY updated DESC
             LIMIT 1;",conn)) {
                    cmd.Parameters.AddWithValue("@part",pn);
                    cmd.Parameters.AddWithValue("@wo",wo);
                    conn.Open();
                    // leemos ambos del mismo registro
                    using(var rdr=cmd.ExecuteReader()) {
                        if(rdr.Read()) {
                            // QR puede venir como DBNull
                            object  o1=rdr["qr_code"];
                            lastQr=(o1==null||o1==DBNull.Value) ? null:o1.ToString();

                            // BOX puede venir como DBNull
                            object  o2=rdr["box"];
                            lastBoxNumber=(o2==null||o2==DBNull.Value) ? 0:Convert.ToInt32(o2);
                        }
                    }

                    // 2) debug del valor bruto de box
                    object raw=cmd.ExecuteScalar();
                    System.Console.WriteLine($"[DEBUG] raw último box para WO='{wo}', pieza='{pn}' = {raw ?? "NULL"}");

                    if(raw!=null&&raw!=DBNull.Value&&int.TryParse(raw.ToString(),out var parsed))
                        lastBoxNumber=parsed;
                    System.Console.WriteLine($"[DEBUG] últimoBox parsed = {lastBoxNumber}");
                }

                // 3) Mostrar siguiente caja
                lblPrompt2.Text=$"WO con RAN incompleto escanea el QR de la caja {lastBoxNumber} para continuar";
            }

            // Closing from inside Load is allowed because DialogResult is set to Cancel first,
            // which FormClosing accepts.
            if(string.IsNullOrEmpty(lastQr)) {
                MostrarMensajeTemporal("❌ No existe un QR previo para validar.",3);
                permitirCerrar=true;
                this.DialogResult=DialogResult.Cancel;
                this.Close();
            }
        }

        private void TxtQr_KeyDown(object sender,KeyEventArgs e) {
            if(e.KeyCode==Keys.Return) {
                // SuppressKeyPress keeps the Enter key from also being handled by the text box
                // once the comparison has run.
                e.SuppressKeyPress=true;
                BtnAceptar2_Click(sender,EventArgs.Empty);
            }
        }

        private void BtnAceptar2_Click(object sender,EventArgs e) {
            string inputQr=txtQr.Text.Trim();
            if(inputQr.Length==0) {
                MostrarMensajeTemporal("❌ Debes escanear un QR.",2);
            } else if(!inputQr.Equals(lastQr,StringComparison.OrdinalIgnoreCase)) {
                MostrarMensajeTemporal("❌ QR no coincide con el último registrado",2);
                txtQr.Clear();
                txtQr.Focus();
            } else {
                Result=inputQr;
                permitirCerrar=true;
                DialogResult=DialogResult.OK;
                Close();
            }
        }
        public static void MostrarMensajeTemporal(string texto,int tiempoEnSegundos=2) {
            ToastNotifier.Mostrar(texto,tiempoEnSegundos);
        }
        private void QrValidationForm_FormClosing(object sender,FormClosingEventArgs e) {
            // The window has no control box, so this check is the only gate. A close attempt
            // without a match or a load-time cancel is vetoed with a toast.
            if(DialogResult!=DialogResult.OK&&DialogResult!=DialogResult.Cancel) {
                e.Cancel=true;
                MostrarMensajeTemporal("⚠️ No puedes cerrar este formulario hasta validar el QR.",3);
            }
        }

        protected override void Dispose(bool disposing) {
            if(disposing&&(components!=null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Designer layout: a header picture, the QR text box and prompt label, and a bottom strip
        /// holding the accept button between two separators. It also wires FormClosing.
        /// </summary>
        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources=new System.ComponentModel.ComponentResourceManager(typeof(QrValidationForm));
            this.tlstrpFooter=new System.Windows.Forms.ToolStrip();
            this.toolStripSeparator1=new System.Windows.Forms.ToolStripSeparator();

            this.btnAceptar=new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator3=new System.Windows.Forms.ToolStripSeparator();
            this.txtQr=new System.Windows.Forms.TextBox();
            this.picHeader=new System.Windows.Forms.PictureBox();
            this.lblPrompt2=new System.Windows.Forms.Label();
            this.tlstrpFooter.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize) (this.picHeader)).BeginInit();
            this.SuspendLayout();
            // 
            // tlstrpFooter
            // 
            this.tlstrpFooter.AutoSize=false;
            this.tlstrpFooter.BackColor=System.Drawing.Color.SteelBlue;
            this.tlstrpFooter.Dock=System.Windows.Forms.DockStyle.Bottom;
            this.tlstrpFooter.ImageScalingSize=new System.Drawing.Size(95,95);
            this.tlstrpFooter.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripSeparator1,
            this.btnAceptar,
            this.toolStripSeparator3});
            this.tlstrpFooter.Location=new System.Drawing.Point(0,350);
            this.tlstrpFooter.Name="tlstrpFooter";
            this.tlstrpFooter.Size=new System.Drawing.Size(800,100);
            this.tlstrpFooter.TabIndex=29;
            this.tlstrpFooter.Text="tlstrpFooter";
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.AutoSize=false;
            this.toolStripSeparator1.Name="toolStripSeparator1";
            this.toolStripSeparator1.Size=new System.Drawing.Size(60,85);
            // 
            // btnAceptar
            // 
            this.btnAceptar.AutoSize=false;
            this.btnAceptar.Font=new System.Drawing.Font("Microsoft Sans Serif",9.75F,System.Drawing.FontStyle.Regular,System.Drawing.GraphicsUnit.Point,((byte) (0)));
            this.btnAceptar.ForeColor=System.Drawing.SystemColors.ButtonHighlight;
            this.btnAceptar.Image=((System.Drawing.Image) (resources.GetObject("btnAceptar.Image")));
            this.btnAceptar.ImageTransparentColor=System.Drawing.Color.Magenta;
            this.btnAceptar.Name="btnAceptar";
            this.btnAceptar.Size=new System.Drawing.Size(97,97);
            this.btnAceptar.Text="Aceptarl";
            this.btnAceptar.TextAlign=System.Drawing.ContentAlignment.BottomCenter;
            this.btnAceptar.TextImageRelation=System.Windows.Forms.TextImageRelation.Overlay;
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.AutoSize=false;
            this.toolStripSeparator3.Name="toolStripSeparator3";
            this.toolStripSeparator3.Size=new System.Drawing.Size(70,85);
            // 
            // txtQr
            // 
            this.txtQr.Font=new System.Drawing.Font("Microsoft Sans Serif",27.75F);
            this.txtQr.Location=new System.Drawing.Point(206,283);
            this.txtQr.Name="txtQr";
            this.txtQr.Size=new System.Drawing.Size(390,49);
            this.txtQr.TabIndex=47;
            // 
            // picHeader
            // 
            this.picHeader.BackColor=System.Drawing.Color.SteelBlue;
            this.picHeader.BackgroundImage=((System.Drawing.Image) (resources.GetObject("a.BackgroundImage")));
            this.picHeader.BackgroundImageLayout=System.Windows.Forms.ImageLayout.Zoom;
            this.picHeader.Location=new System.Drawing.Point(-403,-6);
            this.picHeader.Name="a";
            this.picHeader.Size=new System.Drawing.Size(1614,96);
            this.picHeader.SizeMode=System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.picHeader.TabIndex=48;
            this.picHeader.TabStop=false;
            // 
            // lblPrompt2
            // 
            this.lblPrompt2.Font=new System.Drawing.Font("Microsoft Sans Serif",36F,System.Drawing.FontStyle.Regular,System.Drawing.GraphicsUnit.Point,((byte) (0)));
            this.lblPrompt2.ForeColor=System.Drawing.SystemColors.Control;
            this.lblPrompt2.Location=new System.Drawing.Point(12,102);
            this.lblPrompt2.Name="lblPrompt2";
            this.lblPrompt2.Size=new System.Drawing.Size(776,178);
            this.lblPrompt2.TabIndex=49;
            this.lblPrompt2.Text="QR Code:\r\n";
            // 
            // QrValidationForm
            // 
            this.AutoScaleDimensions=new System.Drawing.SizeF(6F,13F);
            this.AutoScaleMode=System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor=System.Drawing.SystemColors.WindowFrame;
            this.ClientSize=new System.Drawing.Size(800,450);
            this.Controls.Add(this.lblPrompt2);
            this.Controls.Add(this.picHeader);
            this.Controls.Add(this.txtQr);
            this.Controls.Add(this.tlstrpFooter);
            this.Name="QrValidationForm";
            this.Text="Form1";
            this.FormClosing+=new System.Windows.Forms.FormClosingEventHandler(this.QrValidationForm_FormClosing);
            this.tlstrpFooter.ResumeLayout(false);
            this.tlstrpFooter.PerformLayout();
            ((System.ComponentModel.ISupportInitialize) (this.picHeader)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }

}
