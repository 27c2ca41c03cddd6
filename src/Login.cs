/*
 * Runs a full-screen WinForms login where a scanned or typed payroll number is looked up, shown,
 * and then used to open the operator or engineer menu that fits Program.modo. Enter in the number
 * box goes through ProcesarEnterNomina, which fills the labels and posts a click on Ingresar;
 * btnIngresar_Click then opens the chosen menu modally, asking first for a second quality number
 * when the config calls for it. The login stores who signed in in the static Program and Usuarios
 * fields, and the reset methods clear them again when a menu closes or input is cancelled. On
 * first show it checks for a ClickOnce update and then syncs users and models in the background; a
 * small refresh button repeats the update check on demand. Footer buttons open printer, scanner
 * and vision windows, some of them behind a password.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Deployment.Application;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using AForge.Video.DirectShow;

using BelreVex.Forms;
using BelreVex.Ventanas_Disyuntivas;
using BelreVex.Ingeniero;
using BelreVex.Operador;

namespace BelreVex {
    public class Login : Form {
        /// <summary>
        /// Set by the first Shown event so the update check and data sync are scheduled only once,
        /// even if the form is shown again after a menu closes.
        /// </summary>
        bool _startupWorkScheduled = false;
        /// <summary>
        /// Guards btnIngresar_Click against running twice, because it can be started by the posted
        /// auto-click and by a manual click or Enter on the same login; it is cleared by
        /// ResetLoginAfterFormClosed, by a cancelled quality login, or by an exception.
        /// </summary>
        bool _openingMainForm = false;
        private Button _btnActualizarLogin;
        private ToolTip _updateToolTip;
        /// <summary>
        /// True while a manual update check is in progress, so repeated clicks on the refresh
        /// button return at once.
        /// </summary>
        private bool _checkingManualUpdate;
        private VideoCaptureDevice videoSource;
        private Bitmap lastFrame;
        private PictureBox picLogo;
        private ToolStrip tlstrpFooter;
        private ToolStripSeparator tlstrpSeparator1;
        private ToolStripButton btnIngresar;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripButton btnCancelar;
        private ToolStripSeparator tlstrpSeparator2;
        private ToolStripButton btnSalir;
        private ToolStripSeparator toolStripSeparator5;
        private Label lblTipo;
        private Label lblNomina;
        private Label lblNombre;
        private TextBox tbNomina;
        private Label label1;
        private Label label4;
        private Label label2;
        private Label lblVersion;
        private ToolStripButton impresionbtn;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripButton vision;
        private ToolStripButton toolStripButton1;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// InitializeComponent must run first, since the update button is placed relative to label4
        /// and the extra footer buttons are added after the designer items, which puts them at the
        /// right end of the toolbar.
        /// </summary>
        public Login() {
            InitializeComponent();
            InitializeLoginUpdateButton();
            tbNomina.KeyDown += tbNomina_KeyDown;
            CrearBotonConfiguracionImpresora();
            BelreVex.UI.ZenlanixRenderPipeline.PrepareStartup(this, false);
            // Double buffering with user paint cuts flicker on this large form when it redraws.
            this.SetStyle(
    ControlStyles.UserPaint |
    ControlStyles.AllPaintingInWmPaint |
    ControlStyles.OptimizedDoubleBuffer,
    true);

            this.UpdateStyles();

            this.Shown += Login_Shown;

            // The designer creates impresionbtn disabled, and only this mode turns it on.
            if (Program.modo == "KIOSKOPRINTER") {
                this.impresionbtn.Enabled = true;
            }

            // Replaces the placeholder version text set in InitializeComponent.
            this.lblVersion.Text = "Versión " + Program.version + " ";
            this.label4.Text = "MODO: "+Program.modo;
        }

        /// <summary>
        /// Adds two 80x80 buttons, each after its own 20-pixel separator, to the footer built in
        /// InitializeComponent; the printer one opens its dialog directly and the scanner one goes
        /// through BtnConfigScanner_Click's password prompt.
        /// </summary>
        private void CrearBotonConfiguracionImpresora() {
            var btnConfig = new ToolStripButton {
                AutoSize = false,
                Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0),
                ForeColor = SystemColors.ButtonHighlight,
                Image = Properties.Resources.impre,
                ImageTransparentColor = Color.Magenta,
                Name = "btnConfigPrinter",
                Size = new Size(80, 80),
                Text = "CONFIG\nIMP",
                TextAlign = ContentAlignment.BottomCenter,
                TextImageRelation = TextImageRelation.Overlay
            };
            btnConfig.Click += btnConfigPrinter_Click;
            tlstrpFooter.Items.Add(new ToolStripSeparator { AutoSize = false, Size = new Size(20, 85) });
            tlstrpFooter.Items.Add(btnConfig);

            var btnConfigScanner = new ToolStripButton {
                AutoSize = false,
                Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0),
                ForeColor = SystemColors.ButtonHighlight,
                Name = "btnConfigScanner",
                Size = new Size(80, 80),
                Text = "CONFIG\nSCANNER",
                TextAlign = ContentAlignment.MiddleCenter
            };
            btnConfigScanner.Click += BtnConfigScanner_Click;
            tlstrpFooter.Items.Add(new ToolStripSeparator { AutoSize = false, Size = new Size(20, 85) });
            tlstrpFooter.Items.Add(btnConfigScanner);
        }

        private void btnConfigPrinter_Click(object sender, EventArgs e) {
            using (FrmConfiguracionImpresora frm = new FrmConfiguracionImpresora())
                frm.ShowDialog(this);
        }

        /// <summary>
        /// The typed text is compared with the EngineeringConfigPassword app setting; the scanner
        /// form opens only on OK plus an exact match.
        /// </summary>
        private void BtnConfigScanner_Click(object sender, EventArgs e) {
            // Pedir contraseña antes de abrir la ventana de parámetros del scanner
            using (Form formPassword = new Form {
                Text = "Contraseña requerida",
                Size = new Size(340, 140),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                ShowInTaskbar = false
            }) {
                Label lblPwd = new Label { Text = "Contraseña:", Location = new Point(20, 20), AutoSize = true };
                TextBox txtPwd = new TextBox { Location = new Point(20, 44), Width = 280, PasswordChar = '*' };
                Button btnOk = new Button { Text = "Aceptar", DialogResult = DialogResult.OK, Location = new Point(140, 72), Width = 80 };
                formPassword.Controls.AddRange(new Control[] { lblPwd, txtPwd, btnOk });
                formPassword.AcceptButton = btnOk;
                if (formPassword.ShowDialog(this) == DialogResult.OK && txtPwd.Text == System.Configuration.ConfigurationManager.AppSettings["EngineeringConfigPassword"]) {
                    using (FrmScannerConfig frm = new FrmScannerConfig())
                        frm.ShowDialog(this);
                } else if (formPassword.DialogResult == DialogResult.OK) {
                    MessageBox.Show("Contraseña incorrecta.", "Acceso denegado", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }
        /// <summary>
        /// Calls Close on every Process object returned for the machine, which frees those Process
        /// components, then releases Program.mutex and ends the app with exit code -1.
        /// </summary>
        private void btnSalir_Click(object sender, EventArgs e) {
            System.Diagnostics.Process[] App = System.Diagnostics.Process.GetProcesses();
            foreach (Process p in App) {
                p.Close();
            }
            Program.mutex.ReleaseMutex();
            System.Environment.Exit(-1);
        }

        /// <summary>
        /// Resets the entry state so a new number can be scanned; unlike ResetUI it leaves
        /// Program.nomina and Program.nombre as they are.
        /// </summary>
        public void btnCancelar_Click(object sender, EventArgs e) {
            tbNomina.Focus();
            btnIngresar.Enabled = false;
            tbNomina.Enabled = true;
            lblNomina.Visible = false;
            lblNombre.Visible = false;
            lblTipo.Visible = false;
            Usuarios.Nomina = "";
            tbNomina.Text = "";
            lblNombre.Text = "";
            lblNomina.Text = "";
            lblTipo.Text = "";
        }

        /// <summary>
        /// Builds, but does not show, a borderless topmost 600x320 splash with the logo, a title,
        /// the current and new version, and a spinner; the caller owns showing and closing it.
        /// </summary>
        private static Form CrearLoadingForm(string versionActual, string versionNueva) {
            var loading = new UI.SmoothForm {
                FormBorderStyle = FormBorderStyle.None,
                StartPosition = FormStartPosition.CenterScreen,
                Size = new Size(600, 320),
                BackColor = UI.ZenlanixColors.BLUE_DARK,
                TopMost = true,
                ShowInTaskbar = false
            };

            var panel = new UI.SmoothPanel {
                Dock = DockStyle.Fill,
                BackColor = UI.ZenlanixColors.BLUE_DARK
            };

            var logo = new PictureBox {
                Image = Properties.Resources.loge,
                SizeMode = PictureBoxSizeMode.Zoom,
                Size = new Size(280, 90),
                Location = new Point(160, 25),
                BackColor = Color.Transparent
            };

            var lblTitle = new Label {
                Text = "ACTUALIZANDO SISTEMA",
                Width = 600,
                Height = 50,
                Location = new Point(0, 120),
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = UI.ZenlanixColors.WHITE,
                Font = new Font("Segoe UI", 18, FontStyle.Bold),
                BackColor = Color.Transparent
            };

            var lblVersions = new Label {
                Text = $"Versión actual {versionActual}   →   Nueva versión {versionNueva}",
                Width = 600,
                Height = 30,
                Location = new Point(0, 160),
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = UI.ZenlanixColors.CYAN,
                Font = new Font("Segoe UI", 11),
                BackColor = Color.Transparent
            };

            UI.SmoothPanel spinner = new UI.SmoothPanel {
                Size = new Size(70, 70),
                Location = new Point(265, 210),
                BackColor = UI.ZenlanixColors.BLUE_DARK
            };

            // Captured by both lambdas below, so the Tick handler moves the arc and the Paint
            // handler draws it from the same variable.
            int angle = 0;

            spinner.Paint += (s, e) => {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                e.Graphics.Clear(UI.ZenlanixColors.BLUE_DARK);

                using (var pen = new Pen(UI.ZenlanixColors.CYAN, 6))
                    e.Graphics.DrawArc(pen, 5, 5, 60, 60, angle, 300);
            };

            var timer = new Timer();
            timer.Interval = 16;

            // At 16 ms per tick and 6 degrees per step the arc turns once every 60 ticks, about
            // 0.96 s; at 360 the angle wraps back to 0.
            timer.Tick += (s, e) => {
                angle += 6;
                if (angle >= 360) angle = 0;
                spinner.Invalidate();
            };

            timer.Start();

            panel.Controls.Add(logo);
            panel.Controls.Add(lblTitle);
            panel.Controls.Add(lblVersions);
            panel.Controls.Add(spinner);

            loading.Controls.Add(panel);

            return loading;
        }

        /// <summary>
        /// Runs only in a ClickOnce network deployment. If an update exists, the login hides while
        /// ClickOnceUpdateService downloads it with progress; success restarts the app and ends
        /// this process, while failure or any exception shows the login again.
        /// </summary>
        private async Task TryUpdateAsync() {
            if (!ApplicationDeployment.IsNetworkDeployed) return;
            try {
                var ad = ApplicationDeployment.CurrentDeployment;
                // CheckForDetailedUpdate is a blocking call and runs here on the UI thread.
                var info = ad.CheckForDetailedUpdate();

                if (info.UpdateAvailable) {
                    await ClickOnceUpdateService.CheckForUpdateAsync();
                    this.Hide();
                    bool updated = await ClickOnceUpdateService.ApplyWithProgressAsync(this);
                    if (updated) {
                        // Application.Restart starts a new instance; Environment.Exit(0) then ends
                        // this one at once so no more login code runs.
                        Application.Restart();
                        Environment.Exit(0);
                    } else {
                        this.Show();
                    }
                }
            } catch (Exception) {
                this.Show();
            }
        }
        /// <summary>
        /// Posting the work with BeginInvoke lets the Shown handler return first, so the login is
        /// painted before the update check starts.
        /// </summary>
        private async void Login_Shown(object sender, EventArgs e) {
            if (_startupWorkScheduled) return;
            _startupWorkScheduled = true;

            BeginInvoke(new Action(async () => {
                await TryUpdateAsync();
                try {
                    // The three sync calls are skipped when the version string equals exactly this
                    // value; otherwise they run on a thread-pool thread so the UI stays
                    // responsive.
                    if (Program.version != "6.9.0.0") {
                        await Task.Run(() => {
                            ConsultaUsuarios.SincronizarUsuarios();
                            ConsultaModelo.SincronizarDatosEtiquetaModeloDesdeSQLServer();
                            ConsultaModelo.SincronizarModeloEstacionDesdeSQLServer();
                        });
                    }
                } catch (Exception ex) {
                    Console.WriteLine("Sincronizacion inicial diferida fallo: " + ex.Message);
                }
            }));
        }

        /// <summary>
        /// Creates a 24x24 refresh button at the lower-right corner of label4: with label4 at x
        /// 533, width 318 and height 18 it lands at (823, 20), and the Top|Right anchor keeps it
        /// there on resize.
        /// </summary>
        private void InitializeLoginUpdateButton() {
            _updateToolTip = new ToolTip {
                AutoPopDelay = 5000,
                InitialDelay = 300,
                ReshowDelay = 100
            };

            _btnActualizarLogin = new Button {
                Text = "",
                Size = new Size(24, 24),
                Location = new Point(label4.Right - 28, label4.Bottom + 2),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(24, 74, 119),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                Image = new Bitmap(Properties.Resources.refresh, new Size(16, 16)),
                ImageAlign = ContentAlignment.MiddleCenter,
                Tag = "FS_NO_THEME"
            };
            _btnActualizarLogin.FlatAppearance.BorderSize = 1;
            _btnActualizarLogin.FlatAppearance.BorderColor = Color.FromArgb(61, 144, 202);
            _btnActualizarLogin.FlatAppearance.MouseOverBackColor = Color.FromArgb(0, 126, 172);
            _btnActualizarLogin.FlatAppearance.MouseDownBackColor = Color.FromArgb(0, 92, 132);
            // Awaited inside an async lambda, so the click handler returns while the check runs.
            _btnActualizarLogin.Click += async (s, e) => await CheckUpdateFromLoginButtonAsync();
            _btnActualizarLogin.MouseEnter += (s, e) => _btnActualizarLogin.FlatAppearance.BorderColor = Color.FromArgb(0, 225, 245);
            // On mouse leave the border goes back to green when an update has been found and to
            // the default blue otherwise, matching the colours set in
            // CheckUpdateFromLoginButtonAsync.
            _btnActualizarLogin.MouseLeave += (s, e) => _btnActualizarLogin.FlatAppearance.BorderColor =
                ClickOnceUpdateService.HasUpdate ? Color.FromArgb(0, 210, 150) : Color.FromArgb(61, 144, 202);

            _updateToolTip.SetToolTip(_btnActualizarLogin, "Buscar actualización");
            Controls.Add(_btnActualizarLogin);
            _btnActualizarLogin.BringToFront();
        }

        /// <summary>
        /// The not-ClickOnce message is shown only when the app is not network deployed; a click
        /// during a running check returns silently.
        /// </summary>
        private async Task CheckUpdateFromLoginButtonAsync() {
            if (_checkingManualUpdate || !ApplicationDeployment.IsNetworkDeployed) {
                if (!ApplicationDeployment.IsNetworkDeployed)
                    UI.ZenlanixDialog.ShowInformation(this, "Actualización", "La búsqueda de actualización está disponible solo en una instalación ClickOnce.");
                return;
            }

            _checkingManualUpdate = true;
            _btnActualizarLogin.Enabled = false;
            _updateToolTip.SetToolTip(_btnActualizarLogin, "Buscando actualización...");

            try {
                // With no update, the tooltip and a dialog say so, and the early return still runs
                // the finally block below.
                bool hasUpdate = await ClickOnceUpdateService.CheckForUpdateAsync();
                if (!hasUpdate) {
                    _updateToolTip.SetToolTip(_btnActualizarLogin, "Sistema actualizado");
                    UI.ZenlanixDialog.ShowInformation(this, "Sistema actualizado", "Ya tienes la versión más reciente.");
                    return;
                }

                // Turns the button green and puts the available version in the tooltip, so the
                // finding stays visible even if the user declines.
                _btnActualizarLogin.BackColor = Color.FromArgb(0, 132, 105);
                _btnActualizarLogin.FlatAppearance.BorderColor = Color.FromArgb(0, 210, 150);
                _updateToolTip.SetToolTip(_btnActualizarLogin, "Actualización v" + ClickOnceUpdateService.AvailableVersion + " disponible");

                bool confirmar = UI.ZenlanixDialog.Confirm(
                    this,
                    "Actualización disponible",
                    "Hay una nueva versión disponible. Se descargará ahora y la aplicación se reiniciará al terminar.",
                    "Actualizar");

                if (!confirmar) return;

                this.Hide();
                bool updated = await ClickOnceUpdateService.ApplyWithProgressAsync(this);

                if (updated) {
                    Application.Restart();
                    Environment.Exit(0);
                } else {
                    this.Show();
                }
            } finally {
                if (!IsDisposed) {
                    _btnActualizarLogin.Enabled = true;
                    if (!ClickOnceUpdateService.HasUpdate)
                        _updateToolTip.SetToolTip(_btnActualizarLogin, "Buscar actualización");
                }
                _checkingManualUpdate = false;
            }
        }



        /// <summary>
        /// Ingresar stays disabled until ProcesarEnterNomina finds the number.
        /// </summary>
        private void Login_Load(object sender, EventArgs e) {
            btnIngresar.Enabled = false;
            tbNomina.Focus();
        }

        /// <summary>
        /// Proceeds only with a non-empty number: it stores the number and shown name in Program,
        /// then opens MenuIngeniero for engineers or the operator menu that matches Program.modo.
        /// The mode checks are exact and case-sensitive, except the VENTILAS test.
        /// </summary>
        private async void btnIngresar_Click(object sender, EventArgs e) {
            if (_openingMainForm) return;

            try {
                if (tbNomina.Text != "") {
                    _openingMainForm = true;
                    btnIngresar.Enabled = false;
                    tbNomina.Enabled = false;
                    Program.nomina = tbNomina.Text.Trim();
                    Program.nombre = lblNombre.Text;

                    // Keeps the found name on screen briefly before the login is hidden.
                    await Task.Delay(300);

                    if (lblTipo.Text == "Ingeniero") {
                        AbrirFormularioOperador(new MenuIngeniero());
                        this.label4.Text =  "MODO " + Program.modo;
                    } else {


                        // Clears the user and quality numbers from any earlier login before the
                        // quality step may set a new one.
                        Usuarios.Nomina = "";
                        Program.nominaCalidad = "";
                        if (DebePedirLoginCalidad()) {
                            // If the quality prompt is cancelled, this undoes only the disabling
                            // done above so the same operator can try again without rescanning.
                            if (!SolicitarNominaCalidad(this, out string nominaCalidad, out string nombreCalidad)) {
                                _openingMainForm = false;
                                btnIngresar.Enabled = true;
                                tbNomina.Enabled = true;
                                return;
                            }
                            Program.nominaCalidad = nominaCalidad;
                            Console.WriteLine("Calidad " + nombreCalidad);
                        }

                        Console.WriteLine("Nombre " + Program.nombre);

                        // VENTILAS matches in any case, for example "ventilas", and only sets
                        // Program.windowsize; the mode chain below then falls through to
                        // MenuOperador.
                        if (string.Equals(Program.modo, "VENTILAS", StringComparison.OrdinalIgnoreCase))
                            Program.windowsize = "SI";

                        if (Program.modo == "RECUPERACIONOPAL") {
                            AbrirFormularioOperador(new MenuOperadorRe());
                        } else if (Program.modo == "POKAYOKE") {
                            AbrirFormularioOperador(new MenuOperadorPOKAYOKES());
                        } else if (Program.modo == "GP12") {
                            AbrirFormularioOperador(new MenuOperadorPintura());
                        } else if (Program.modo == "PASSTRUE") {
                            AbrirFormularioOperador(new MenuOperadorPassTrue());
                        } else if (Program.modo == "PASSTRUEALMACEN") {
                            AbrirFormularioOperador(new MenuOperadorPassTrueAlmacen());
                        } else if (Program.modo == "QA") {
                            AbrirFormularioOperador(new MenuOperadorQA());
                        } else if (Program.modo == "BOOKERON") {
                            AbrirFormularioOperador(new MenuOperadorAlvitor());
                        } else if (Program.modo == "LinePaint") {
                            AbrirFormularioOperador(new MenuOperadorLineasPintura());
                        } else if (Program.modo == "KIOSKOPRINTER") {
                            ResetLoginAfterFormClosed();
                            return;
                        } else {
                            AbrirFormularioOperador(new MenuOperador());
                        }
                    }
                } else if (tbNomina.Text == "") {
                    MessageBox.Show("Porfavor ingrese un número de nomina para continuar");
                    tbNomina.Text = "";
                    tbNomina.Focus();
                    btnIngresar.Enabled = false;
                    tbNomina.Enabled = true;
                    lblNomina.Visible = false;
                    lblNombre.Visible = false;
                    lblTipo.Visible = false;
                    Program.nombre = "";
                    Program.nomina = "";
                    Usuarios.Nomina = "";
                    tbNomina.Text = "";
                    lblNombre.Text = "";
                    lblNomina.Text = "";
                    lblTipo.Text = "";
                }
            } catch (Exception ex) {
                _openingMainForm = false;
                MessageBox.Show("Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Takes ownership of form and disposes it when the modal dialog closes; the login is
        /// hidden while the menu is open, shown again afterwards, then reset for the next user.
        /// </summary>
        private void AbrirFormularioOperador(Form form) {
            using (form) {
                this.Hide();
                form.ShowDialog(this);
                this.Show();
            }
            ResetLoginAfterFormClosed();
        }

        /// <summary>
        /// Clears the re-entry flag, the labels and Usuarios.Nomina, and refocuses the box;
        /// Program.nomina and Program.nombre are not cleared here.
        /// </summary>
        private void ResetLoginAfterFormClosed() {
            _openingMainForm = false;
            btnIngresar.Enabled = false;
            tbNomina.Enabled = true;
            lblNomina.Visible = false;
            lblNombre.Visible = false;
            lblTipo.Visible = false;
            Usuarios.Nomina = "";
            tbNomina.Text = "";
            lblNombre.Text = "";
            lblNomina.Text = "";
            lblTipo.Text = "";
            tbNomina.Focus();
        }

        /// <summary>
        /// A second quality login is needed only when the normalized QAIN value is "SI" in any case
        /// and exactly one part is processed at a time; for example QAIN "si" with
        /// PartesSimultaneas 2 returns false.
        /// </summary>
        private bool DebePedirLoginCalidad() {
            string qaIn = Program.NormalizeSiNo(Program.QAIN);
            int partesSimultaneas = Program.NormalizePartesSimultaneas(Program.PartesSimultaneas);
            return string.Equals(qaIn, "SI", StringComparison.OrdinalIgnoreCase) && partesSimultaneas == 1;
        }

        /// <summary>
        /// Keeps prompting until it gets a number that is non-blank after trimming, exists in the
        /// user data, and differs from Program.nomina ignoring case; for example operator "A12" and
        /// input " a12 " is rejected. Cancel returns false with both outputs empty.
        /// </summary>
        internal static bool SolicitarNominaCalidad(IWin32Window owner, out string nominaCalidad, out string nombreCalidad) {
            nominaCalidad = "";
            nombreCalidad = "";

            while (true) {
                string n = MostrarInputNominaCalidad(owner);
                if (n == null) return false;

                n = n.Trim();
                if (string.IsNullOrWhiteSpace(n)) {
                    MessageBox.Show("Ingrese nomina de calidad para continuar.", "Calidad", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    continue;
                }

                if (!ConsultaUsuarios.Existe(n)) {
                    MessageBox.Show("Nomina de calidad no encontrada.", "Calidad", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    continue;
                }

                if (string.Equals(n, Program.nomina, StringComparison.OrdinalIgnoreCase)) {
                    MessageBox.Show("La nomina de calidad debe ser diferente a la del operador.", "Calidad", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    continue;
                }

                nominaCalidad = n;
                // The name is read only after the checks pass, and is returned beside the trimmed
                // number.
                nombreCalidad = ConsultaUsuarios.Encontrar(n);
                return true;
            }
        }

        /// <summary>
        /// Returns the raw text on Aceptar or Enter and null on Cancelar, Esc or closing the
        /// window; the null is how SolicitarNominaCalidad tells cancel apart from blank input.
        /// </summary>
        private static string MostrarInputNominaCalidad(IWin32Window owner) {
            using (Form prompt = new Form()) {
            using (Label textLabel = new Label())
            using (TextBox textBox = new TextBox())
            using (Button confirmation = new Button())
            using (Button cancel = new Button()) {
                prompt.Text = "Login Calidad";
                prompt.StartPosition = FormStartPosition.CenterParent;
                prompt.FormBorderStyle = FormBorderStyle.FixedDialog;
                prompt.MinimizeBox = false;
                prompt.MaximizeBox = false;
                prompt.ClientSize = new Size(420, 150);

                textLabel.Text = "Escanee nomina de calidad";
                textLabel.Font = new Font("Microsoft Sans Serif", 14F, FontStyle.Bold);
                textLabel.TextAlign = ContentAlignment.MiddleCenter;
                textLabel.SetBounds(10, 12, 400, 34);

                textBox.Font = new Font("Microsoft Sans Serif", 18F, FontStyle.Bold);
                // Masks the scanned quality number, as tbNomina does for the operator.
                textBox.PasswordChar = '*';
                textBox.SetBounds(50, 54, 320, 36);

                confirmation.Text = "Aceptar";
                confirmation.DialogResult = DialogResult.OK;
                confirmation.SetBounds(110, 104, 90, 32);

                cancel.Text = "Cancelar";
                cancel.DialogResult = DialogResult.Cancel;
                cancel.SetBounds(220, 104, 90, 32);

                prompt.Controls.Add(textLabel);
                prompt.Controls.Add(textBox);
                prompt.Controls.Add(confirmation);
                prompt.Controls.Add(cancel);
                prompt.AcceptButton = confirmation;
                prompt.CancelButton = cancel;

                return prompt.ShowDialog(owner) == DialogResult.OK ? textBox.Text : null;
            }
            }
        }

        /// <summary>
        /// Handles Enter coming as a key press. Since tbNomina_KeyDown suppresses the key press for
        /// Return, a normal Enter is processed there instead, and it is not processed twice.
        /// </summary>
        private void tbNomina_KeyPress(object sender, KeyPressEventArgs e) {
            try {
                if (e.KeyChar == (char)Keys.Enter) {
                    e.Handled = true; // bloquea el pito
                    ProcesarEnterNomina();
                }
            } catch (Exception ex) {
                MessageBox.Show(
                    "Error inesperado: " + ex.Message,
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
            }
        }

        private void tbNomina_KeyDown(object sender, KeyEventArgs e) {
            if (e.KeyCode != Keys.Return)
                return;

            // Suppressing the key press stops the beep and stops tbNomina_KeyPress from handling
            // the same Enter again.
            e.SuppressKeyPress = true;
            ProcesarEnterNomina();
        }

        /// <summary>
        /// While the box is enabled it looks up the trimmed number: no match resets the UI with a
        /// warning; a match fills and shows the labels, locks the box, and posts a click on
        /// Ingresar so login continues after this key event ends. Blank input or a null result does
        /// nothing.
        /// </summary>
        private void ProcesarEnterNomina() {
            if (tbNomina.Enabled) {
                string nominaActual = tbNomina.Text.Trim();
                if (string.IsNullOrWhiteSpace(nominaActual))
                    return;

                Console.WriteLine("ENTRO");
                // Usuarios.Nomina is set before the query and holds the number used for the
                // lookup.
                Usuarios.Nomina = nominaActual;
                List<Usuarios.Us> resultado;
                resultado = ConsultaUsuarios.buscar(Usuarios.Nomina);
                if (resultado == null) return;
                if (resultado.Count == 0) {
                    MessageBox.Show("El Número de Nómina ingresado no existe", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    ResetUI();
                } else {
                    // Only the first match is used when the number returns several users.
                    var usuario = resultado.First();

                    lblNomina.Text = usuario.Nomina;
                    lblNombre.Text = usuario.Nombre;
                    lblTipo.Text = usuario.tipoUsuario;

                    btnIngresar.Enabled = true;
                    tbNomina.Enabled = false;
                    lblNombre.Visible = true;
                    lblTipo.Visible = true;

                    // BeginInvoke delays the click until the current key handler returns, so
                    // btnIngresar_Click starts with the UI already updated.
                    BeginInvoke(new Action(() =>
                        btnIngresar_Click(btnIngresar, EventArgs.Empty)
                    ));
                }
                return;
            }

            // With the box locked after a match, Enter acts as a press of Ingresar while it is
            // enabled.
            if (btnIngresar.Enabled) {
                btnIngresar_Click(btnIngresar, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Full reset after an unknown number: clears the box and labels and also the Program and
        /// Usuarios values.
        /// </summary>
        private void ResetUI() {
            tbNomina.Clear();
            tbNomina.Focus();
            btnIngresar.Enabled = false;
            tbNomina.Enabled = true;
            lblNomina.Visible = false;
            lblNombre.Visible = false;
            lblTipo.Visible = false;
            Program.nombre = "";
            Program.nomina = "";
            Usuarios.Nomina = "";
            lblNombre.Text = "";
            lblNomina.Text = "";
            lblTipo.Text = "";
        }

        /// <summary>
        /// Disposes the designer components container along with the form.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: an 851x720 borderless form with a 100-pixel footer toolbar docked at
        /// the bottom. The wide labels have negative X so their centred text sits mid-form, and the
        /// number box masks input with a 20-character limit.
        /// </summary>
        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Login));
            this.picLogo = new System.Windows.Forms.PictureBox();
            this.tlstrpFooter = new System.Windows.Forms.ToolStrip();
            this.tlstrpSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.btnIngresar = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.btnCancelar = new System.Windows.Forms.ToolStripButton();
            this.tlstrpSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.btnSalir = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator5 = new System.Windows.Forms.ToolStripSeparator();
            this.impresionbtn = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripButton1 = new System.Windows.Forms.ToolStripButton();
            this.vision = new System.Windows.Forms.ToolStripButton();
            this.lblTipo = new System.Windows.Forms.Label();
            this.lblNomina = new System.Windows.Forms.Label();
            this.lblNombre = new System.Windows.Forms.Label();
            this.tbNomina = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.lblVersion = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.picLogo)).BeginInit();
            this.tlstrpFooter.SuspendLayout();
            this.SuspendLayout();
            // 
            // picLogo
            // 
            this.picLogo.BackColor = System.Drawing.Color.SteelBlue;
            this.picLogo.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.picLogo.Image = global::BelreVex.Properties.Resources.logo;
            this.picLogo.Location = new System.Drawing.Point(-572, 0);
            this.picLogo.Name = "picLogo";
            this.picLogo.Size = new System.Drawing.Size(1545, 96);
            this.picLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.picLogo.TabIndex = 27;
            this.picLogo.TabStop = false;
            // 
            // tlstrpFooter
            // 
            this.tlstrpFooter.AutoSize = false;
            this.tlstrpFooter.BackColor = System.Drawing.Color.SteelBlue;
            this.tlstrpFooter.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.tlstrpFooter.ImageScalingSize = new System.Drawing.Size(95, 95);
            this.tlstrpFooter.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tlstrpSeparator1,
            this.btnIngresar,
            this.toolStripSeparator2,
            this.btnCancelar,
            this.tlstrpSeparator2,
            this.btnSalir,
            this.toolStripSeparator5,
            this.impresionbtn,
            this.toolStripSeparator1,
            this.toolStripButton1,
            this.vision});
            this.tlstrpFooter.Location = new System.Drawing.Point(0, 620);
            this.tlstrpFooter.Name = "tlstrpFooter";
            this.tlstrpFooter.Size = new System.Drawing.Size(851, 100);
            this.tlstrpFooter.TabIndex = 28;
            this.tlstrpFooter.Text = "tlstrpFooter";
            // 
            // tlstrpSeparator1
            // 
            this.tlstrpSeparator1.AutoSize = false;
            this.tlstrpSeparator1.Name = "tlstrpSeparator1";
            this.tlstrpSeparator1.Size = new System.Drawing.Size(70, 85);
            // 
            // btnIngresar
            // 
            this.btnIngresar.AutoSize = false;
            this.btnIngresar.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnIngresar.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.btnIngresar.Image = ((System.Drawing.Image)(resources.GetObject("btnIngresar.Image")));
            this.btnIngresar.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnIngresar.Name = "btnIngresar";
            this.btnIngresar.Size = new System.Drawing.Size(97, 97);
            this.btnIngresar.Text = "Ingresar";
            this.btnIngresar.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnIngresar.TextImageRelation = System.Windows.Forms.TextImageRelation.Overlay;
            this.btnIngresar.Click += new System.EventHandler(this.btnIngresar_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.AutoSize = false;
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(60, 85);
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
            this.btnCancelar.Text = "Cancelar";
            this.btnCancelar.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnCancelar.TextImageRelation = System.Windows.Forms.TextImageRelation.Overlay;
            this.btnCancelar.Click += new System.EventHandler(this.btnCancelar_Click);
            // 
            // tlstrpSeparator2
            // 
            this.tlstrpSeparator2.AutoSize = false;
            this.tlstrpSeparator2.Name = "tlstrpSeparator2";
            this.tlstrpSeparator2.Size = new System.Drawing.Size(60, 85);
            // 
            // btnSalir
            // 
            this.btnSalir.AutoSize = false;
            this.btnSalir.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnSalir.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.btnSalir.Image = ((System.Drawing.Image)(resources.GetObject("btnSalir.Image")));
            this.btnSalir.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnSalir.Name = "btnSalir";
            this.btnSalir.Size = new System.Drawing.Size(97, 97);
            this.btnSalir.Text = "Salir";
            this.btnSalir.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnSalir.TextImageRelation = System.Windows.Forms.TextImageRelation.Overlay;
            this.btnSalir.Click += new System.EventHandler(this.btnSalir_Click);
            // 
            // toolStripSeparator5
            // 
            this.toolStripSeparator5.AutoSize = false;
            this.toolStripSeparator5.Name = "toolStripSeparator5";
            this.toolStripSeparator5.Size = new System.Drawing.Size(70, 85);
            // 
            // impresionbtn
            // 
            this.impresionbtn.AutoSize = false;
            this.impresionbtn.Enabled = false;
            this.impresionbtn.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.impresionbtn.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.impresionbtn.Image = global::BelreVex.Properties.Resources.impre;
            this.impresionbtn.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.impresionbtn.Name = "impresionbtn";
            this.impresionbtn.Size = new System.Drawing.Size(50, 50);
            this.impresionbtn.Text = "Impresion";
            this.impresionbtn.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.impresionbtn.TextImageRelation = System.Windows.Forms.TextImageRelation.Overlay;
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(6, 100);
            // 
            // toolStripButton1
            // 
            this.toolStripButton1.AutoSize = false;
            this.toolStripButton1.Enabled = false;
            this.toolStripButton1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.toolStripButton1.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.toolStripButton1.Image = global::BelreVex.Properties.Resources.impre;
            this.toolStripButton1.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButton1.Name = "toolStripButton1";
            this.toolStripButton1.Size = new System.Drawing.Size(50, 50);
            this.toolStripButton1.Text = "CAL";
            this.toolStripButton1.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.toolStripButton1.TextImageRelation = System.Windows.Forms.TextImageRelation.Overlay;
            this.toolStripButton1.Visible = false;
            this.toolStripButton1.Click += new System.EventHandler(this.btnCalibrarROI_Click);
            // 
            // vision
            // 
            this.vision.AutoSize = false;
            this.vision.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.vision.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.vision.Image = global::BelreVex.Properties.Resources.red;
            this.vision.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.vision.Name = "vision";
            this.vision.Size = new System.Drawing.Size(50, 50);
            this.vision.Text = "Vision";
            this.vision.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.vision.TextImageRelation = System.Windows.Forms.TextImageRelation.Overlay;
            this.vision.Click += new System.EventHandler(this.btnAnalizar_Click);
            // 
            // lblTipo
            // 
            this.lblTipo.Font = new System.Drawing.Font("Microsoft Sans Serif", 33F, System.Drawing.FontStyle.Bold);
            this.lblTipo.ForeColor = System.Drawing.Color.DodgerBlue;
            this.lblTipo.Location = new System.Drawing.Point(-524, 263);
            this.lblTipo.Name = "lblTipo";
            this.lblTipo.Size = new System.Drawing.Size(1889, 76);
            this.lblTipo.TabIndex = 34;
            this.lblTipo.Text = "Tipo:";
            this.lblTipo.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lblTipo.Visible = false;
            // 
            // lblNomina
            // 
            this.lblNomina.Font = new System.Drawing.Font("Microsoft Sans Serif", 30F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblNomina.ForeColor = System.Drawing.Color.DarkBlue;
            this.lblNomina.Location = new System.Drawing.Point(-525, 262);
            this.lblNomina.Name = "lblNomina";
            this.lblNomina.Size = new System.Drawing.Size(1889, 61);
            this.lblNomina.TabIndex = 33;
            this.lblNomina.Text = "Nomina:";
            this.lblNomina.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lblNomina.Visible = false;
            // 
            // lblNombre
            // 
            this.lblNombre.Font = new System.Drawing.Font("Microsoft Sans Serif", 33F, System.Drawing.FontStyle.Bold);
            this.lblNombre.ForeColor = System.Drawing.Color.DodgerBlue;
            this.lblNombre.Location = new System.Drawing.Point(-522, 341);
            this.lblNombre.Name = "lblNombre";
            this.lblNombre.Size = new System.Drawing.Size(1889, 76);
            this.lblNombre.TabIndex = 32;
            this.lblNombre.Text = "Nombre:";
            this.lblNombre.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lblNombre.Visible = false;
            // 
            // tbNomina
            // 
            this.tbNomina.Font = new System.Drawing.Font("Microsoft Sans Serif", 40F);
            this.tbNomina.Location = new System.Drawing.Point(213, 191);
            this.tbNomina.MaxLength = 20;
            this.tbNomina.Name = "tbNomina";
            this.tbNomina.PasswordChar = '*';
            this.tbNomina.Size = new System.Drawing.Size(420, 68);
            this.tbNomina.TabIndex = 31;
            this.tbNomina.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.tbNomina.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.tbNomina_KeyPress);
            // 
            // label1
            // 
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 45F, System.Drawing.FontStyle.Bold);
            this.label1.ForeColor = System.Drawing.Color.White;
            this.label1.Location = new System.Drawing.Point(-511, 97);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(1889, 91);
            this.label1.TabIndex = 30;
            this.label1.Text = "Número de Nómina:";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // label4
            // 
            this.label4.BackColor = System.Drawing.Color.SteelBlue;
            this.label4.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Bold);
            this.label4.ForeColor = System.Drawing.Color.White;
            this.label4.Location = new System.Drawing.Point(533, 0);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(318, 18);
            this.label4.TabIndex = 52;
            this.label4.Text = "MODO:";
            this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // label2
            // 
            this.label2.BackColor = System.Drawing.Color.SteelBlue;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Bold);
            this.label2.ForeColor = System.Drawing.Color.White;
            this.label2.Location = new System.Drawing.Point(473, 66);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(198, 14);
            this.label2.TabIndex = 53;
            this.label2.Text = "CORRECTO";
            this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.label2.Visible = false;
            // 
            // lblVersion
            // 
            this.lblVersion.BackColor = System.Drawing.Color.SteelBlue;
            this.lblVersion.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Bold);
            this.lblVersion.ForeColor = System.Drawing.Color.White;
            this.lblVersion.Location = new System.Drawing.Point(533, 697);
            this.lblVersion.Name = "lblVersion";
            this.lblVersion.Size = new System.Drawing.Size(306, 14);
            this.lblVersion.TabIndex = 54;
            this.lblVersion.Text = "VERSION: 5.5";
            this.lblVersion.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // Login
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(60)))), ((int)(((byte)(60)))), ((int)(((byte)(60)))));
            this.ClientSize = new System.Drawing.Size(851, 720);
            this.Controls.Add(this.lblVersion);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.lblTipo);
            this.Controls.Add(this.lblNomina);
            this.Controls.Add(this.lblNombre);
            this.Controls.Add(this.tbNomina);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.tlstrpFooter);
            this.Controls.Add(this.picLogo);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Login";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Load += new System.EventHandler(this.Login_Load);
            ((System.ComponentModel.ISupportInitialize)(this.picLogo)).EndInit();
            this.tlstrpFooter.ResumeLayout(false);
            this.tlstrpFooter.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private void vision_Click(object sender, EventArgs e) {

        }

        /// <summary>
        /// Opens the vision form without a modal dialog only after FrmPassword returns OK with a
        /// password equal to the OperatorSupervisorPassword app setting; cancel returns silently
        /// and a mismatch shows an error.
        /// </summary>
        private void btnAnalizar_Click(object sender, EventArgs e) {
            using (var frmPassword = new FrmPassword()) {
                if (frmPassword.ShowDialog() == DialogResult.OK) {
                    if (frmPassword.Password != System.Configuration.ConfigurationManager.AppSettings["OperatorSupervisorPassword"]) {
                        MessageBox.Show(
                            "Contraseña incorrecta. No se agregará el modelo.",
                            "Error de autenticación",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error
                        );
                        return;
                    }
                } else {
                    return;
                }
            }
            FrmVisionProduccion formVision = new FrmVisionProduccion();
            formVision.Show();
        }

        /// <summary>
        /// Opens the ROI calibration form without a modal dialog; its footer button is created
        /// hidden and disabled in InitializeComponent.
        /// </summary>
        private void btnCalibrarROI_Click(object sender, EventArgs e) {
            var calibracion = new FrmCalibracionROI();
            calibracion.Show();
        }
    }
}
