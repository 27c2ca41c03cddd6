/*
 * Prints labels one at a time through a caller-supplied callback and makes the operator scan each
 * printed label's QR before the next one is printed. The constructor stores the expected code and
 * the label limit, wires the handlers, and sends label 1 right away. Pressing Enter in the text
 * box parses the scan. The part before "-*" must match the expected code, ignoring case, and the
 * number after "SEC:" must equal the last printed number. Then either the next label is printed or
 * the form closes with OK. Reprint and close run only when Program.cambio reads "SI" after the
 * ModeloCambio dialog. A camera path keeps the newest frame under a lock and crops a fixed region
 * for a Python presence check.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using AForge.Video;
using AForge.Video.DirectShow;

namespace BelreVex.Ventanas_Disyuntivas
{
    public class ConfirmEtiquetaMini : Form
    {
        private readonly string _infoQREsperado;
        private readonly Func<string, string> _extractCodigoInferior;
        /// <summary>
        /// Called with the sequence number for both the first print and reprints; exceptions it
        /// throws are caught and shown as a toast.
        /// </summary>
        private readonly Action<int> _reprintConSecuencial;
        /// <summary>
        /// Number of labels to validate, also shown as the denominator in messages; with the
        /// default 0, the first accepted scan gives 1 &gt;= 0 and closes the form.
        /// </summary>
        private int _limiteReimpresionesr;
        private VideoCaptureDevice videoSource;
        private Bitmap lastFrame;
        /// <summary>
        /// Guards lastFrame, which the camera thread replaces while the UI thread crops it.
        /// </summary>
        private readonly object _frameLock = new object();
        private PictureBox picEncabezado;
        private ToolStrip tlstrpFooter;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripSeparator toolStripSeparator3;
        private ToolStripButton btnReimprimir;
        private TextBox QRlector;
        private Label lblPrompt;
        private ToolStripButton btnCancelar;
        private PictureBox pictureBox1;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripButton btnCapturar;
        /// <summary>
        /// Pixel region of the camera frame, outlined on every frame and cropped on capture; it
        /// must lie inside the frame size for Clone to succeed.
        /// </summary>
        private Rectangle etiquetaROI = new Rectangle(1100, 450, 250, 120);
        private int _reimpresionesActuales = 0;
        private bool _etiquetaDetectada = false;
        /// <summary>
        /// Starts at 0 and is incremented before each print, so the first label sent is number 1.
        /// </summary>
        private int _ultimoSecuencialImpreso = 0;
        private IContainer components = null;
     /// <summary>
     /// InitializeComponent must run first because the handlers and focus calls below use its
     /// controls.
     /// </summary>
     public ConfirmEtiquetaMini(string etiquetaSupEsperada,Func<string, string> extractCodigoInferior,Action<int> reprintConSecuencial,int _limiteReimpresiones = 0)
        {
          InitializeComponent();
             StartPosition = FormStartPosition.CenterScreen;
            _infoQREsperado = (etiquetaSupEsperada ?? "").Trim();
            _extractCodigoInferior = extractCodigoInferior;
            _reprintConSecuencial = reprintConSecuencial;
            _limiteReimpresionesr = _limiteReimpresiones;
            // Focus set in the constructor happens before the window is visible, so it is repeated
            // once the form is shown.
            Shown += (s, e) =>
            {
                QRlector.Focus();
                QRlector.SelectAll();
            };

            QRlector.KeyDown += QRlector_KeyDown;
            btnReimprimir.Click += btnReimprimir_Click;
            btnCancelar.Click += btnCancelar_Click;
            QRlector.Visible = true;
            QRlector.Enabled = true;
            QRlector.Focus();
            QRlector.SelectAll();
            // The dialog opens with label 1 already sent, so the first scan must carry SEC:1.
            ImprimirSiguienteEtiqueta();
            }
        /// <summary>
        /// Copies the region under the lock, then saves and checks it outside the lock so the
        /// camera thread is not blocked by disk or Python work.
        /// </summary>
        private void btnCapturar_Click(object sender, EventArgs e)
        {
            Bitmap roi;
            lock (_frameLock)
            {
                if (lastFrame == null)
                    return;

                roi = lastFrame.Clone(etiquetaROI, lastFrame.PixelFormat);
            }

            string ruta = Path.Combine(Path.GetDirectoryName(DBPaths.GetRespaldoPath()),
                              "Vision",
                              "python",
                              "etiqueta_roi.jpg");

            Directory.CreateDirectory(Path.GetDirectoryName(ruta));
            roi.Save(ruta);
            roi.Dispose();

            // ===== VALIDAR ETIQUETA =====
            string resultado = PythonVisionService.DetectarPresenciaEtiqueta(ruta);

            // Only the exact string "NO_ETIQUETA" is a failure; any other result enables the QR
            // box.
            if (resultado == "NO_ETIQUETA")
            {
                MostrarMensajeTemporal("❌ Coloque correctamente la pieza.\nEtiqueta no detectada.");

                // NO pasar a QR
                // NO permitir escanear
                return;
            }

            // ETIQUETA DETECTADA
            _etiquetaDetectada = true;

            MostrarMensajeTemporal("✅ Etiqueta detectada.\nEscanee el QR.");

            // ahora sí permitir QR
            QRlector.Visible = true;
            QRlector.Enabled = true;
            QRlector.Focus();
            QRlector.SelectAll();
        }
        /// <summary>
        /// Runs on the camera thread; the frame is cloned so it outlives the event, and the outline
        /// is drawn on the copy.
        /// </summary>
        private void VideoSource_NewFrame(object sender, NewFrameEventArgs eventArgs)
        {
            try
            {
                lock (_frameLock)
                {
                    lastFrame?.Dispose();
                    lastFrame = (Bitmap)eventArgs.Frame.Clone();

                    using (Graphics g = Graphics.FromImage(lastFrame))
                    {
                        using (Pen pen = new Pen(Color.Lime, 3))
                        {
                            g.DrawRectangle(pen, etiquetaROI);
                        }
                    }
                }

                // Invoke marshals to the UI thread; the picture box gets its own clone, so
                // disposing lastFrame on the next frame does not affect the displayed image.
                pictureBox1.Invoke(new Action(() =>
                {
                    pictureBox1.Image?.Dispose();
                    pictureBox1.Image = (Bitmap)lastFrame.Clone();
                }));
            }
            catch { }
        }

        private void StartCamera()
        {
            FilterInfoCollection cams =
                new FilterInfoCollection(FilterCategory.VideoInputDevice);
             
            if (cams.Count == 0)
            {
                MessageBox.Show("No se detectó cámara");
                return;
            }

            // Uses the second device when two or more exist, otherwise the first: 1 camera gives
            // index 0, 3 cameras give index 1.
            videoSource =
                new VideoCaptureDevice(cams[Math.Min(1, cams.Count - 1)].MonikerString);

            videoSource.NewFrame +=
                VideoSource_NewFrame;

            videoSource.Start();
        }
        /// <summary>
        /// WaitForStop blocks until the capture thread ends, so no frame handler can touch
        /// lastFrame after it is released.
        /// </summary>
        private void StopCamera()
        {
            if (videoSource != null &&
                videoSource.IsRunning)
            {
                videoSource.SignalToStop();
                videoSource.WaitForStop();
                videoSource = null;
            }

            lastFrame?.Dispose();
            lastFrame = null;
        }
        /// <summary>
        /// Example: "ABC-*X-*SEC:2/5" splits into ["ABC","X","SEC:2/5"], giving code "ABC" and
        /// sequence 2; without a SEC block the sequence stays 0, which never matches because at
        /// least label 1 has been printed.
        /// </summary>
        private void QRlector_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Return)
                return;

            // Stops Enter from reaching the text box as a keystroke.
            e.Handled = true;
            e.SuppressKeyPress = true;

            string qrLeidoCompleto = (QRlector.Text ?? "").Trim();

            if (string.IsNullOrWhiteSpace(qrLeidoCompleto))
            {
                MostrarMensajeTemporal("Escanea la etiqueta.");
                return;
            }

            // tomar la parte antes de -*
            string codigoLeido = "";

            int secuencialLeido = 0;

            try
            {
                // separar partes
                string[] partes = qrLeidoCompleto.Split(new string[] { "-*" }, StringSplitOptions.None);

                if (partes.Length > 0)
                    codigoLeido = partes[0];

                // buscar SEC:
                if (partes.Length > 0)
                {
                    string ultimoBloque = partes[partes.Length - 1];

                    if (ultimoBloque.StartsWith("SEC:", StringComparison.OrdinalIgnoreCase))
                    {
                        string secPart = ultimoBloque.Substring(4);

                        string[] datosSec = secPart.Split('/');

                        if (datosSec.Length > 0)
                        {
                            // A non-numeric value leaves the sequence at 0.
                            int.TryParse(datosSec[0], out secuencialLeido);
                        }
                    }
                }
            }
            catch
            {
            }

            codigoLeido = (codigoLeido ?? "").Trim();

            if (string.IsNullOrWhiteSpace(codigoLeido))
            {
                MostrarMensajeTemporal("No pude leer el InfoQR.\nVuelve a escanear.");
                QRlector.SelectAll();
                return;
            }

            // ===== VALIDACIÓN INFOQR =====

            if (!string.Equals(codigoLeido,
                               _infoQREsperado,
                               StringComparison.OrdinalIgnoreCase))
            {
                MostrarMensajeTemporal(
                    "Etiqueta NO corresponde.\n\n" +
                    "Esperado: " + _infoQREsperado + "\n" +
                    "Escaneado: " + codigoLeido);

                QRlector.SelectAll();
                return;
            }

            // ===== VALIDACIÓN SECUENCIAL =====

            if (secuencialLeido != _ultimoSecuencialImpreso)
            {
                MostrarMensajeTemporal(
                    $"❌ Etiqueta incorrecta.\n\n" +
                    $"Debe escanear la etiqueta {_ultimoSecuencialImpreso}/{_limiteReimpresionesr}\n" +
                    $"Escaneaste: {secuencialLeido}/{_limiteReimpresionesr}");

                QRlector.SelectAll();
                return;
            }

            // ===== VALIDACIÓN CORRECTA =====

            _reimpresionesActuales++;

            // Cleared before printing so the next scan starts from an empty box.
            QRlector.Clear();

            if (_reimpresionesActuales >= _limiteReimpresionesr)
            {
                MostrarMensajeTemporal(
                    $"✅ Proceso completado.\n" +
                    $"{_reimpresionesActuales}/{_limiteReimpresionesr} etiquetas validadas.");

                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                ImprimirSiguienteEtiqueta();
            }
        }
        /// <summary>
        /// The number advances before the callback runs, so even when printing fails the next scan
        /// must carry the new number, and Reimprimir resends that same number.
        /// </summary>
        private void ImprimirSiguienteEtiqueta()
        {
            _ultimoSecuencialImpreso++;

            try
            {
                _reprintConSecuencial?.Invoke(_ultimoSecuencialImpreso);

                MostrarMensajeTemporal(
                    $"Etiqueta {_ultimoSecuencialImpreso}/{_limiteReimpresionesr} impresa.\n\nEscanee la etiqueta para continuar.");
            }
            catch (Exception ex)
            {
                MostrarMensajeTemporal($"Error al imprimir etiqueta {_ultimoSecuencialImpreso}:\n{ex.Message}");
            }

            QRlector.Focus();
            QRlector.SelectAll();
        }
        /// <summary>
        /// Resends the current number without advancing it, so the expected scan stays the same.
        /// </summary>
        private void btnReimprimir_Click(object sender, EventArgs e)
        {
            if (_ultimoSecuencialImpreso == 0)
            {
                MostrarMensajeTemporal("No hay etiqueta para reimprimir.");
                return;
            }

            // Reset before the dialog so a leftover "SI" from an earlier authorization cannot
            // approve this one.
            Program.cambio = "";

            ModeloCambio f = new ModeloCambio(
                "No. de nómina del SUPERVISOR para reimprimir",
                0);

            f.ShowDialog();

            if (Program.cambio != "SI")
            {
                MostrarMensajeTemporal("Reimpresión cancelada. Se requiere autorización de supervisor.");
                return;
            }

            try
            {
                _reprintConSecuencial?.Invoke(_ultimoSecuencialImpreso);

                MostrarMensajeTemporal(
                    $"Etiqueta {_ultimoSecuencialImpreso}/{_limiteReimpresionesr} reimpresa.");
            }
            catch
            {
                MostrarMensajeTemporal("Error al reimprimir");
            }

            QRlector.Focus();
            QRlector.SelectAll();
        }
        /// <summary>
        /// Closing with Cancel also requires supervisor authorization; without "SI" the form stays
        /// open.
        /// </summary>
        private void btnCancelar_Click(object sender, EventArgs e)
        {
            Program.cambio = "";
            ModeloCambio f = new ModeloCambio(
                                   "No de Nomina de supervisor para cerrar",
                                   0);

            f.ShowDialog();

            if (Program.cambio != "SI")
                return;
            DialogResult = DialogResult.Cancel;
            Close();
        }
        /// <summary>
        /// All operator feedback in this form goes through this toast; lblPrompt keeps its fixed
        /// text.
        /// </summary>
        public static void MostrarMensajeTemporal(string texto)
        {
            Dialogs.ToastNotifier.Mostrar(texto, 2);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout; btnCapturar and pictureBox1 start hidden, so the camera controls are
        /// not shown by default.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(ConfirmEtiquetaMini));
            picEncabezado = new PictureBox();
            tlstrpFooter = new ToolStrip();
            toolStripSeparator1 = new ToolStripSeparator();
            btnReimprimir = new ToolStripButton();
            toolStripSeparator3 = new ToolStripSeparator();
            btnCancelar = new ToolStripButton();
            toolStripSeparator2 = new ToolStripSeparator();
            btnCapturar = new ToolStripButton();
            QRlector = new TextBox();
            lblPrompt = new Label();
            pictureBox1 = new PictureBox();
            ((ISupportInitialize)picEncabezado).BeginInit();
            tlstrpFooter.SuspendLayout();
            ((ISupportInitialize)pictureBox1).BeginInit();
            SuspendLayout();
            // 
            // picEncabezado
            // 
            picEncabezado.BackColor = Color.SteelBlue;
            picEncabezado.BackgroundImage = (Image)resources.GetObject("a.BackgroundImage");
            picEncabezado.BackgroundImageLayout = ImageLayout.Zoom;
            picEncabezado.Location = new Point(-405, -4);
            picEncabezado.Name = "picEncabezado";
            picEncabezado.Size = new Size(1614, 96);
            picEncabezado.SizeMode = PictureBoxSizeMode.Zoom;
            picEncabezado.TabIndex = 33;
            picEncabezado.TabStop = false;
            // 
            // tlstrpFooter
            // 
            tlstrpFooter.AutoSize = false;
            tlstrpFooter.BackColor = Color.SteelBlue;
            tlstrpFooter.Dock = DockStyle.Bottom;
            tlstrpFooter.ImageScalingSize = new Size(95, 95);
            tlstrpFooter.Items.AddRange(new ToolStripItem[] {
                toolStripSeparator1,
                btnReimprimir,
                toolStripSeparator3,
                btnCancelar,
                toolStripSeparator2,
                btnCapturar});
            tlstrpFooter.Location = new Point(0, 458);
            tlstrpFooter.Name = "tlstrpFooter";
            tlstrpFooter.Size = new Size(1039, 100);
            tlstrpFooter.TabIndex = 34;
            tlstrpFooter.Text = "tlstrpFooter";
            // 
            // toolStripSeparator1
            // 
            toolStripSeparator1.AutoSize = false;
            toolStripSeparator1.Name = "toolStripSeparator1";
            toolStripSeparator1.Size = new Size(60, 85);
            // 
            // btnReimprimir
            // 
            btnReimprimir.AutoSize = false;
            btnReimprimir.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            btnReimprimir.ForeColor = SystemColors.ButtonHighlight;
            btnReimprimir.Image = Properties.Resources.impre;
            btnReimprimir.ImageTransparentColor = Color.Magenta;
            btnReimprimir.Name = "btnReimprimir";
            btnReimprimir.Size = new Size(97, 97);
            btnReimprimir.Text = "Impresion";
            btnReimprimir.TextAlign = ContentAlignment.BottomCenter;
            btnReimprimir.TextImageRelation = TextImageRelation.Overlay;
            // 
            // toolStripSeparator3
            // 
            toolStripSeparator3.AutoSize = false;
            toolStripSeparator3.Name = "toolStripSeparator3";
            toolStripSeparator3.Size = new Size(70, 85);
            // 
            // btnCancelar
            // 
            btnCancelar.AutoSize = false;
            btnCancelar.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            btnCancelar.ForeColor = SystemColors.ButtonHighlight;
            btnCancelar.Image = (Image)resources.GetObject("btnCancelar.Image");
            btnCancelar.ImageTransparentColor = Color.Magenta;
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new Size(97, 97);
            btnCancelar.Text = "Cerrar";
            btnCancelar.TextAlign = ContentAlignment.BottomCenter;
            btnCancelar.TextImageRelation = TextImageRelation.Overlay;
            // 
            // toolStripSeparator2
            // 
            toolStripSeparator2.Name = "toolStripSeparator2";
            toolStripSeparator2.Size = new Size(6, 100);
            // 
            // btnCapturar
            // 
            btnCapturar.DisplayStyle = ToolStripItemDisplayStyle.Image;
            btnCapturar.Image = Properties.Resources.pngwing_com;
            btnCapturar.ImageTransparentColor = Color.Magenta;
            btnCapturar.Name = "btnCapturar";
            btnCapturar.Size = new Size(99, 97);
            btnCapturar.Text = "toolStripButton1";
            btnCapturar.Visible = false;
            btnCapturar.Click += new EventHandler(btnCapturar_Click);
            // 
            // QRlector
            // 
            QRlector.Font = new Font("Microsoft Sans Serif", 27.75F);
            QRlector.Location = new Point(321, 240);
            QRlector.Name = "QRlector";
            QRlector.Size = new Size(390, 49);
            QRlector.TabIndex = 47;
            // 
            // lblPrompt
            // 
            lblPrompt.Font = new Font("Microsoft Sans Serif", 32F, FontStyle.Regular, GraphicsUnit.Point, 0);
            lblPrompt.ForeColor = SystemColors.Control;
            lblPrompt.Location = new Point(37, 237);
            lblPrompt.Name = "lblPrompt";
            lblPrompt.Size = new Size(301, 69);
            lblPrompt.TabIndex = 48;
            lblPrompt.Text = "QR Etiqueta:";
            // 
            // pictureBox1
            // 
            pictureBox1.Location = new Point(691, 344);
            pictureBox1.Name = "pictureBox1";
            pictureBox1.Size = new Size(238, 89);
            pictureBox1.SizeMode = PictureBoxSizeMode.Zoom;
            pictureBox1.TabIndex = 57;
            pictureBox1.TabStop = false;
            pictureBox1.Visible = false;
            // 
            // ConfirmEtiquetaMini
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.FromArgb(60, 60, 60);
            ClientSize = new Size(1039, 558);
            Controls.Add(pictureBox1);
            Controls.Add(lblPrompt);
            Controls.Add(QRlector);
            Controls.Add(tlstrpFooter);
            Controls.Add(picEncabezado);
            FormBorderStyle = FormBorderStyle.None;
            Name = "ConfirmEtiquetaMini";
            Text = "ConfirmEtiquetaMini";
            ((ISupportInitialize)picEncabezado).EndInit();
            tlstrpFooter.ResumeLayout(false);
            tlstrpFooter.PerformLayout();
            ((ISupportInitialize)pictureBox1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
