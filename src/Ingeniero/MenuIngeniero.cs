/*
 * Shows the engineering menu as a borderless form of image tiles above a footer tool strip. Each
 * tile or button opens another form as a modal dialog, hiding this menu until that dialog closes.
 * The constructor builds the designer layout first and then adds two entries in code: a system-log
 * viewer tile beside the Sistema tile and a Procesada manager button at the end of the footer.
 * Opening and closing the menu, and refused Procesada passwords, are written to
 * SystemEventLogService. Three entries are gated by passwords read from appSettings. GP12 mode
 * reveals two extra tiles and changes which model editor opens.
 */
using BelreVex.Services;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using BelreVex.UI;
namespace BelreVex.Ingeniero
{
    public class MenuIngeniero : Form
    {
        private PictureBox picEncabezado;
        private ToolStrip tlstrpFooter;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripButton btnCancelar;
        private ToolStripSeparator toolStripSeparator2;
        private Label lblReportes;
        private Label lblModelo;
        private Label lblMenuUsuarios;
        private Label modla;
        private ToolStripButton btnDocument;
        private Label estadisticas;
        private Label defectos;
        private Label label1;
        private Label label2;
        private Label lblAudLabel;
        /// <summary>
        /// Stays null because InitializeComponent does not assign it, so Dispose below skips it.
        /// </summary>
        private IContainer components = null;

        public MenuIngeniero()
        {
            // Must run first, because the next two calls read label2's bounds and add items to
            // tlstrpFooter, and both are null until the designer code creates them.
            InitializeComponent();
            AgregarAccesoLogsSistema();
            AgregarAccesoProcesada();

            SystemEventLogService.Info(
                "NAVEGACION",
                "MenuIngeniero",
                "FORM_OPEN",
                "Menú de Ingeniería abierto");

            // Also raised when btnCancelar_Click calls Close, so leaving through the Cerrar button
            // is logged as FORM_CLOSED.
            FormClosed += (s, e) =>
                SystemEventLogService.Info(
                    "NAVEGACION",
                    "MenuIngeniero",
                    "FORM_CLOSED",
                    "Menú de Ingeniería cerrado");

            // The designer leaves Defectos and Estadisticas hidden, and only this mode shows them;
            // lblReportes is not touched here and stays hidden.
            if (Program.modo == "GP12")
            {
                estadisticas.Visible = true;
                defectos.Visible = true;
            }
        }


        private void lblMenuUsuarios_Click(object sender, EventArgs e)
        {
            MenuUsuarios frm = new MenuUsuarios();
            // Hiding before ShowDialog leaves only the child on screen; ShowDialog blocks until
            // the child closes, then Show brings the menu back. The other tile handlers repeat
            // this pattern.
            this.Hide();
            frm.ShowDialog();
            this.Show();
        }

        private void lblModelo_Click(object sender, EventArgs e)
        {
            // GP12 opens ModeloPaint instead of Modelo; either way the menu stays hidden until the
            // editor closes.
            if (Program.modo == "GP12")
            {
                ModeloPaint frm = new ModeloPaint();
                this.Hide();
                frm.ShowDialog();
                this.Show();
            }
            else
            {
                Modelo frm = new Modelo();
                this.Hide();
                frm.ShowDialog();
                this.Show();
            }
        }


        private void uipro_Click(object sender, EventArgs e)
        {
            UIPRINTER frm = new UIPRINTER();
            this.Hide();
            frm.ShowDialog();
            this.Show();
        }

        private void lblReportes_Click(object sender, EventArgs e)
        {
            Reporte frm = new Reporte();
            this.Hide();
            frm.ShowDialog();
            this.Show();
        }

        private void btnCancelar_Click(object sender, EventArgs e)
        {
            Process[] procesos = Process.GetProcesses();
            foreach (Process proceso in procesos)
            {
                proceso.Close();
            }
            // Closing the menu raises the FormClosed handler set in the constructor.
            this.Close();
        }

        private void defectos_Click(object sender, EventArgs e)
        {
            Defectos frm = new Defectos();
            this.Hide();
            frm.ShowDialog();
            this.Show();
        }

        private void estadisticas_Click(object sender, EventArgs e)
        {
            Reporte_esta frm = new Reporte_esta();
            this.Hide();
            frm.ShowDialog();
            this.Show();
        }

        private void btnDocument_Click(object sender, EventArgs e)
        {
            ModeloDocument frm = new ModeloDocument();
            this.Hide();
            frm.ShowDialog();
            this.Show();
        }

        private void modla_Click(object sender, EventArgs e)
        {
            // Answering No ends the handler with nothing opened; only Yes leads to the password
            // prompt.
            DialogResult res = MessageBox.Show("NECESITAS CONTRASEÑA DE ADMIN", "Confirmar Contraseña", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

            if (res == DialogResult.Yes)
            {
                using (FrmPassword pwd = new FrmPassword())
                {
                    // A cancelled prompt returns without opening Img. An OK prompt continues only
                    // if the typed text equals the AdminPassword app setting.
                    if (pwd.ShowDialog() == DialogResult.OK)
                    {
                        if (pwd.Password != System.Configuration.ConfigurationManager.AppSettings["AdminPassword"])
                        {
                            MessageBox.Show("Contraseña incorrecta. No se eliminará el modelo.",
                                            "Error de autenticación",
                                            MessageBoxButtons.OK,
                                            MessageBoxIcon.Error);
                            return;
                        }
                    }
                    else
                    {
                        return;
                    }
                }

                // Reached only after Yes, an OK prompt and a matching password, since every other
                // path has returned above.
                Img frm = new Img();
                this.Hide();
                frm.ShowDialog();
                this.Show();
            }
        }
        private void label2_Click(object sender, EventArgs e)
        {

            ConfigVision frm = new ConfigVision();
            this.Hide();
            frm.ShowDialog();
            this.Show();
        }

        /// <summary>
        /// Placed just right of the Sistema tile (x 730 beside its end at 587 + 132 = 719), taken
        /// from the tile itself because the designer controls are already scaled by then.
        /// BringToFront moves it to the top of the z-order, above the designer controls.
        /// </summary>
        private void AgregarAccesoLogsSistema()
        {
            Label lblSystemLogs = new Label
            {
                Name = "lblSystemLogs",
                Text = "Logs\ndel sistema",
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Microsoft Sans Serif", 15.0f, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(70, 130, 180),
                BorderStyle = BorderStyle.FixedSingle,
                Cursor = Cursors.Hand,
                Location = new Point(label2.Right + 11, label2.Top - 2),
                Size = new Size(110, 165)
            };

            // ShowDialog(this) makes the menu the viewer's owner, and the using block disposes the
            // viewer once the modal session returns.
            lblSystemLogs.Click += (s, e) =>
            {
                using (var viewer = new SystemEventLogViewer())
                {
                    this.Hide();
                    viewer.ShowDialog(this);
                    this.Show();
                }
            };

            Controls.Add(lblSystemLogs);
            lblSystemLogs.BringToFront();
        }


        private void AgregarAccesoProcesada()
        {
            // Items.Add appends, so this 24-wide separator and the button below land after
            // btnDocument, the last designer item.
            this.tlstrpFooter.Items.Add(new ToolStripSeparator
            {
                AutoSize = false,
                Size = new Size(24, 85)
            });

            ToolStripButton btnProcesada = new ToolStripButton
            {
                Name = "btnProcesadaSqlite",
                Text = "GESTOR\nPROCESADA",
                AutoSize = false,
                Size = new Size(112, 92),
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.White,
                TextAlign = ContentAlignment.MiddleCenter,
                DisplayStyle = ToolStripItemDisplayStyle.Text
            };

            btnProcesada.Click += (s, e) =>
            {
                // A cancelled prompt returns here with no message and no log entry.
                if (!ZenlanixDialog.TryPromptPassword(
                        this,
                        "Acceso protegido",
                        "Ingrese la contraseña para abrir el gestor de Procesada.",
                        out string password))
                    return;

                // Ordinal comparison, so case and culture count: "abc" does not match "ABC".
                if (!string.Equals(password, System.Configuration.ConfigurationManager.AppSettings["ProcesadaManagerPassword"], StringComparison.Ordinal))
                {
                    ZenlanixDialog.ShowInformation(
                        this,
                        "Acceso denegado",
                        "La contraseña no es correcta.");
                    // Only refused attempts are logged; a correct password opens the manager
                    // without a log entry here.
                    SystemEventLogService.Info(
                        "SEGURIDAD",
                        "MenuIngeniero",
                        "PROCESADA_ACCESS_DENIED",
                        "Intento fallido de acceso al gestor Procesada");
                    return;
                }

                // The manager is disposed by using after its modal session, and the menu reappears
                // only after that.
                using (ProcesadaSqliteManager manager = new ProcesadaSqliteManager())
                {
                    Hide();
                    manager.ShowDialog(this);
                    Show();
                }
            };

            this.tlstrpFooter.Items.Add(btnProcesada);
        }


        private void lblAudLabel_Click(object sender, EventArgs e)
        {
            using (FrmPassword pwd = new FrmPassword())
            {
                // Cancelling the prompt opens nothing and shows no message.
                if (pwd.ShowDialog(this) != DialogResult.OK)
                    return;

                // Unlike the Procesada check, a refusal here is shown to the user but not logged.
                if (pwd.Password != System.Configuration.ConfigurationManager.AppSettings["LabelAuditPassword"])
                {
                    ZenlanixDialog.ShowInformation(
                        this,
                        "Acceso denegado",
                        "La contraseña para abrir AudLabel no es correcta.");
                    return;
                }
            }

            // Opened after the password dialog has been disposed; AudLabel itself is disposed when
            // its modal session ends.
            using (AudLabel audLabel = new AudLabel())
            {
                this.Hide();
                audLabel.ShowDialog();
                this.Show();
            }
        }

        /// <summary>
        /// The component container is released only on an explicit dispose, then Form releases its
        /// child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: the tiles sit in two rows at y 278 and 445, and the footer docks to the
        /// bottom 100 pixels of the 720-high client area, hence its y of 620. The header box starts
        /// at x -572, so its 1545 width overhangs the left edge. Layout is suspended while the
        /// controls are configured and resumed at the end.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MenuIngeniero));
            this.tlstrpFooter = new ToolStrip();
            this.toolStripSeparator1 = new ToolStripSeparator();
            this.btnCancelar = new ToolStripButton();
            this.toolStripSeparator2 = new ToolStripSeparator();
            this.btnDocument = new ToolStripButton();
            this.defectos = new Label();
            this.estadisticas = new Label();
            this.modla = new Label();
            this.lblReportes = new Label();
            this.lblModelo = new Label();
            this.lblMenuUsuarios = new Label();
            this.picEncabezado = new PictureBox();
            this.label1 = new Label();
            this.label2 = new Label();
            this.lblAudLabel = new Label();
            this.tlstrpFooter.SuspendLayout();
            ((ISupportInitialize)this.picEncabezado).BeginInit();
            this.SuspendLayout();
            // 
            // tlstrpFooter
            // 
            this.tlstrpFooter.AutoSize = false;
            this.tlstrpFooter.BackColor = Color.SteelBlue;
            this.tlstrpFooter.Dock = DockStyle.Bottom;
            this.tlstrpFooter.ImageScalingSize = new Size(95, 95);
            this.tlstrpFooter.Items.AddRange(new ToolStripItem[] {
                this.toolStripSeparator1,
                this.btnCancelar,
                this.toolStripSeparator2,
                this.btnDocument});
            this.tlstrpFooter.Location = new Point(0, 620);
            this.tlstrpFooter.Name = "tlstrpFooter";
            this.tlstrpFooter.Size = new Size(851, 100);
            this.tlstrpFooter.TabIndex = 30;
            this.tlstrpFooter.Text = "tlstrpFooter";
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.AutoSize = false;
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new Size(60, 85);
            // 
            // btnCancelar
            // 
            this.btnCancelar.AutoSize = false;
            this.btnCancelar.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.btnCancelar.ForeColor = SystemColors.ButtonHighlight;
            this.btnCancelar.Image = (Image)resources.GetObject("btnCancelar.Image");
            this.btnCancelar.ImageTransparentColor = Color.Magenta;
            this.btnCancelar.Name = "btnCancelar";
            this.btnCancelar.Size = new Size(97, 97);
            this.btnCancelar.Text = "Cerrar";
            this.btnCancelar.TextAlign = ContentAlignment.BottomCenter;
            this.btnCancelar.TextImageRelation = TextImageRelation.Overlay;
            this.btnCancelar.Click += new EventHandler(this.btnCancelar_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.AutoSize = false;
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new Size(70, 85);
            // 
            // btnDocument
            // 
            this.btnDocument.AutoSize = false;
            this.btnDocument.Font = new Font("Microsoft Sans Serif", 7F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.btnDocument.ForeColor = SystemColors.ButtonHighlight;
            this.btnDocument.Image = BelreVex.Properties.Resources.documentos;
            this.btnDocument.ImageTransparentColor = Color.Magenta;
            this.btnDocument.Name = "btnDocument";
            this.btnDocument.Size = new Size(97, 97);
            this.btnDocument.Text = "DOCUMENTACION";
            this.btnDocument.TextAlign = ContentAlignment.TopCenter;
            this.btnDocument.TextImageRelation = TextImageRelation.Overlay;
            this.btnDocument.Click += new EventHandler(this.btnDocument_Click);
            // 
            // defectos
            // 
            this.defectos.Font = new Font("Microsoft Sans Serif", 20.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.defectos.ForeColor = SystemColors.Control;
            this.defectos.Image = (Image)resources.GetObject("defectos.Image");
            this.defectos.Location = new Point(479, 278);
            this.defectos.Name = "defectos";
            this.defectos.Size = new Size(133, 165);
            this.defectos.TabIndex = 37;
            this.defectos.Text = "Defectos";
            this.defectos.TextAlign = ContentAlignment.BottomCenter;
            this.defectos.Visible = false;
            this.defectos.Click += new EventHandler(this.defectos_Click);
            // 
            // estadisticas
            // 
            this.estadisticas.Font = new Font("Microsoft Sans Serif", 20.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.estadisticas.ForeColor = SystemColors.Control;
            this.estadisticas.Image = BelreVex.Properties.Resources.defg;
            this.estadisticas.Location = new Point(631, 278);
            this.estadisticas.Name = "estadisticas";
            this.estadisticas.Size = new Size(181, 165);
            this.estadisticas.TabIndex = 36;
            this.estadisticas.Text = "Estadisticas";
            this.estadisticas.TextAlign = ContentAlignment.BottomCenter;
            this.estadisticas.Visible = false;
            this.estadisticas.Click += new EventHandler(this.estadisticas_Click);
            // 
            // modla
            // 
            this.modla.Font = new Font("Microsoft Sans Serif", 20.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.modla.ForeColor = SystemColors.Control;
            this.modla.Image = (Image)resources.GetObject("modla.Image");
            this.modla.Location = new Point(398, 445);
            this.modla.Name = "modla";
            this.modla.Size = new Size(133, 165);
            this.modla.TabIndex = 34;
            this.modla.Text = "Modo";
            this.modla.TextAlign = ContentAlignment.BottomCenter;
            this.modla.Click += new EventHandler(this.modla_Click);
            // 
            // lblReportes
            // 
            this.lblReportes.Font = new Font("Microsoft Sans Serif", 20.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.lblReportes.ForeColor = SystemColors.Control;
            this.lblReportes.Image = (Image)resources.GetObject("lblReportes.Image");
            this.lblReportes.Location = new Point(345, 278);
            this.lblReportes.Name = "lblReportes";
            this.lblReportes.Size = new Size(137, 165);
            this.lblReportes.TabIndex = 33;
            this.lblReportes.Text = "Reportes";
            this.lblReportes.TextAlign = ContentAlignment.BottomCenter;
            this.lblReportes.Visible = false;
            this.lblReportes.Click += new EventHandler(this.lblReportes_Click);
            // 
            // lblModelo
            // 
            this.lblModelo.Font = new Font("Microsoft Sans Serif", 20.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.lblModelo.ForeColor = SystemColors.Control;
            this.lblModelo.Image = (Image)resources.GetObject("lblModelo.Image");
            this.lblModelo.Location = new Point(187, 278);
            this.lblModelo.Name = "lblModelo";
            this.lblModelo.Size = new Size(133, 165);
            this.lblModelo.TabIndex = 32;
            this.lblModelo.Text = "Modelos";
            this.lblModelo.TextAlign = ContentAlignment.BottomCenter;
            this.lblModelo.Click += new EventHandler(this.lblModelo_Click);
            // 
            // lblMenuUsuarios
            // 
            this.lblMenuUsuarios.Font = new Font("Microsoft Sans Serif", 20.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.lblMenuUsuarios.ForeColor = SystemColors.Control;
            this.lblMenuUsuarios.Image = (Image)resources.GetObject("lblMenuUsuarios.Image");
            this.lblMenuUsuarios.Location = new Point(12, 278);
            this.lblMenuUsuarios.Name = "lblMenuUsuarios";
            this.lblMenuUsuarios.Size = new Size(133, 165);
            this.lblMenuUsuarios.TabIndex = 31;
            this.lblMenuUsuarios.Text = "Usuarios";
            this.lblMenuUsuarios.TextAlign = ContentAlignment.BottomCenter;
            this.lblMenuUsuarios.Click += new EventHandler(this.lblMenuUsuarios_Click);
            // 
            // picEncabezado
            // 
            this.picEncabezado.BackColor = Color.SteelBlue;
            this.picEncabezado.BackgroundImage = (Image)resources.GetObject("a.BackgroundImage");
            this.picEncabezado.BackgroundImageLayout = ImageLayout.Zoom;
            this.picEncabezado.Location = new Point(-572, 0);
            this.picEncabezado.Name = "picEncabezado";
            this.picEncabezado.Size = new Size(1545, 96);
            this.picEncabezado.SizeMode = PictureBoxSizeMode.Zoom;
            this.picEncabezado.TabIndex = 29;
            this.picEncabezado.TabStop = false;
            // 
            // label1
            // 
            this.label1.Font = new Font("Microsoft Sans Serif", 20.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.label1.ForeColor = SystemColors.Control;
            this.label1.Image = (Image)resources.GetObject("label1.Image");
            this.label1.Location = new Point(187, 445);
            this.label1.Name = "label1";
            this.label1.Size = new Size(170, 165);
            this.label1.TabIndex = 38;
            this.label1.Text = "UIPRINTER";
            this.label1.TextAlign = ContentAlignment.BottomCenter;
            this.label1.Click += new EventHandler(this.uipro_Click);
            // 
            // label2
            // 
            this.label2.Font = new Font("Microsoft Sans Serif", 20.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.label2.ForeColor = SystemColors.Control;
            this.label2.Image = (Image)resources.GetObject("label2.Image");
            this.label2.Location = new Point(587, 447);
            this.label2.Name = "label2";
            this.label2.Size = new Size(132, 163);
            this.label2.TabIndex = 39;
            this.label2.Text = "Sistema";
            this.label2.TextAlign = ContentAlignment.BottomCenter;
            this.label2.Click += new EventHandler(this.label2_Click);
            // 
            // lblAudLabel
            // 
            this.lblAudLabel.BackColor = Color.FromArgb(70, 130, 180);
            this.lblAudLabel.BorderStyle = BorderStyle.FixedSingle;
            this.lblAudLabel.Cursor = Cursors.Hand;
            this.lblAudLabel.Font = new Font("Microsoft Sans Serif", 16F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.lblAudLabel.ForeColor = SystemColors.Control;
            this.lblAudLabel.Location = new Point(12, 445);
            this.lblAudLabel.Name = "lblAudLabel";
            this.lblAudLabel.Size = new Size(150, 165);
            this.lblAudLabel.TabIndex = 40;
            this.lblAudLabel.Text = "AudLabel\r\nEtiquetas";
            this.lblAudLabel.TextAlign = ContentAlignment.MiddleCenter;
            this.lblAudLabel.Click += new EventHandler(this.lblAudLabel_Click);
            // 
            // MenuIngeniero
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.FromArgb(60, 60, 60);
            this.ClientSize = new Size(851, 720);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.lblAudLabel);
            this.Controls.Add(this.defectos);
            this.Controls.Add(this.estadisticas);
            this.Controls.Add(this.modla);
            this.Controls.Add(this.lblReportes);
            this.Controls.Add(this.lblModelo);
            this.Controls.Add(this.lblMenuUsuarios);
            this.Controls.Add(this.tlstrpFooter);
            this.Controls.Add(this.picEncabezado);
            this.ForeColor = SystemColors.ControlText;
            this.FormBorderStyle = FormBorderStyle.None;
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.Name = "MenuIngeniero";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "MenuIngeniero";
            this.tlstrpFooter.ResumeLayout(false);
            this.tlstrpFooter.PerformLayout();
            ((ISupportInitialize)this.picEncabezado).EndInit();
            this.ResumeLayout(false);
        }
    }
}
