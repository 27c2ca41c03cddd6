/*
 * Modal dialog that prints a run of labels one at a time and has the operator scan each one before
 * the next is printed. The constructor prints label 1 through the reprint callback; each Enter in
 * QRlector splits the scan, checks its leading InfoQR against the expected text and its SEC number
 * against the last printed sequence, and on a match either prints the next label or closes with OK
 * once the count reaches the limit. Reprint and Cancel both need a supervisor to confirm through
 * ModeloCambio, which answers through Program.cambio. A camera path keeps the latest frame under
 * _frameLock and, on capture, saves a fixed region for PythonVisionService to check.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using BelreVex.Ventanas_Disyuntivas.Dialogs;
using AForge.Video;
using AForge.Video.DirectShow;

namespace BelreVex.Ventanas_Disyuntivas
{
    public class ConfirmEtiquetaMini : Form
    {
        private readonly string _infoQREsperado;
        private readonly Func<string, string> _extractCodigoInferior;

        /// <summary>
        /// Receives the 1-based sequence number of the label to print or reprint; exceptions from
        /// it are caught and shown as toasts.
        /// </summary>
        private readonly Action<int> _reprintConSecuencial;
        /// <summary>
        /// Total labels N: the count that ends the dialog and the denominator in every message.
        /// With the default 0 the first accepted scan already closes the dialog, since 1 &gt;= 0.
        /// </summary>
        private int _limiteReimpresionesr;

        /// <summary>
        /// Labels accepted so far, compared with the limit after each good scan.
        /// </summary>
        private int _reimpresionesActuales = 0;
        private VideoCaptureDevice videoSource;
        private Bitmap lastFrame;
        /// <summary>
        /// Guards lastFrame between the camera thread that replaces it and the capture handler on
        /// the UI thread.
        /// </summary>
        private readonly object _frameLock = new object();
        // ROI fija (sin OpenCV): X=1100, Y=450, W=250, H=120
        private Rectangle etiquetaROI = new Rectangle(1100, 450, 250, 120);
        private bool _etiquetaDetectada = false;

        // ======= CONTROL DE SECUENCIA =======
        private int _ultimoSecuencialImpreso = 0;   // última etiqueta impresa (1..N)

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
        private IContainer components = null;

        public ConfirmEtiquetaMini(
            string etiquetaSupEsperada,
            Func<string, string> extractCodigoInferior,
            Action<int> reprintConSecuencial,
            int _limiteReimpresiones =0)
        {
            InitializeComponent();
            StartPosition = FormStartPosition.CenterScreen;

            // A null expected text becomes empty, which no scan can match, because an empty InfoQR
            // is rejected before the comparison.
            _infoQREsperado = (etiquetaSupEsperada ?? "").Trim();
            _extractCodigoInferior = extractCodigoInferior;
            _reprintConSecuencial = reprintConSecuencial;
            _limiteReimpresionesr = _limiteReimpresiones;

            // Focus calls made in the constructor happen before the window exists, so they are
            // repeated once it is shown.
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
            // Label 1 is printed during construction, so the first scan must carry SEC:1.
            ImprimirSiguienteEtiqueta();
        }
        
        /// <summary>
        /// Runs on the UI thread and blocks it until DetectarPresenciaEtiqueta returns.
        /// </summary>
        private void btnCapturar_Click(object sender, EventArgs e)
        {
            Bitmap roi;
            lock (_frameLock)
            {
                // The crop is taken under the lock so the camera thread cannot dispose lastFrame
                // mid-clone; etiquetaROI spans x 1100 to 1350 and y 450 to 570, so the clone fails
                // unless the frame is at least that large.
                if (lastFrame == null) return;

                // 1. Recortar ROI fija del frame actual
                roi = lastFrame.Clone(etiquetaROI, lastFrame.PixelFormat);
            }

            // 2. Asegurar carpeta de archivos temporales
            string basePath = System.IO.Path.GetDirectoryName(DBPaths.GetRespaldoPath());
            // The image lands in Vision/python beside the backup path's folder, and every capture
            // overwrites the same etiqueta_roi.jpg.
            string tempFolder = System.IO.Path.Combine(basePath, "Vision", "python");

            if (!System.IO.Directory.Exists(tempFolder))
                System.IO.Directory.CreateDirectory(tempFolder);

            // 3. Guardar imagen temporal
            string roiPath = System.IO.Path.Combine(tempFolder, "etiqueta_roi.jpg");
            roi.Save(roiPath);
            // The crop is released once written, since the Python side reads the file rather than
            // the bitmap.
            roi.Dispose();

            // 4. Llamar a Python
            string resultado = PythonVisionService.DetectarPresenciaEtiqueta(roiPath);

            // 5. Validar resultado Python
            if (resultado == "NO_ETIQUETA")
            {
                // Only the exact string NO_ETIQUETA counts as missing; any other result, whatever
                // its text, is taken as a detection.
                MostrarMensajeTemporal("❌ Coloque correctamente la pieza.\nEtiqueta no detectada.");
            }
            else
            {
                // ✅ ÉXITO
                _etiquetaDetectada = true;
                MostrarMensajeTemporal("✅ Etiqueta detectada.\nEscanee el QR.");

                // Habilitar lector QR
                QRlector.Visible = true;
                QRlector.Enabled = true;
                QRlector.Focus();
                QRlector.SelectAll();
            }
            
        }
        /// <summary>
        /// Runs on the capture thread for every frame; it keeps its own copy, disposing the
        /// previous one under the lock, and draws the ROI outline onto that copy.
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

                // Invoke runs the update on the UI thread and waits for it; the PictureBox gets a
                // separate clone so disposing its old image never touches lastFrame.
                pictureBox1.Invoke((Action)(() =>
                {
                    pictureBox1.Image?.Dispose();
                    pictureBox1.Image = (Bitmap)lastFrame.Clone();
                }));
            }
            catch
            {
                // Ignorar errores de frame para no afectar UI
            }
        }
        private void StartCamera()
        {
            FilterInfoCollection videoDevices =
                new FilterInfoCollection(FilterCategory.VideoInputDevice);

            if (videoDevices.Count == 0)
            {
                MessageBox.Show("No se detectó cámara");
                return;
            }

            // Uses the second video device when more than one exists, otherwise the first; frames
            // then arrive through VideoSource_NewFrame.
            videoSource = new VideoCaptureDevice(videoDevices[videoDevices.Count > 1 ? 1 : 0].MonikerString);
            videoSource.NewFrame += VideoSource_NewFrame;
            videoSource.Start();
        }
        /// <summary>
        /// Waits for the capture thread to finish before releasing lastFrame, so no frame handler
        /// is still writing it.
        /// </summary>
        private void StopCamera()
        {
            if (videoSource != null && videoSource.IsRunning)
            {
                videoSource.SignalToStop();
                videoSource.WaitForStop();
                videoSource = null;
            }

            lastFrame?.Dispose();
            lastFrame = null;
        }
        // =========================
        // ENTER: valida etiqueta (SUP infoQR) y avanza/termina
        // =========================
        private void QRlector_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter) return;
            e.Handled = true;
            // Suppressing the key press keeps Enter from reaching the TextBox.
            e.SuppressKeyPress = true;

            string raw = (QRlector.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(raw))
            {
                MostrarMensajeTemporal("Escanea la etiqueta.");
                return;
            }

            //  NUEVO: extraer InfoQR + Secuencial
            string supQR = "";
            int secuencial = 0;

            try
            {
                // aquí asumo que el QR RAW viene en formato:
                //   {InfoQR}-*...-*SEC:15/30
                //  o al menos que InfoQR sea lo primero y SEC:15/30 sea lo último.

                // separar por -*
                string[] partes = raw.Split(new string[] { "-*" }, StringSplitOptions.None);
                // Example: "ABC-*X-*SEC:2/3" splits into ABC, X and SEC:2/3, giving supQR ABC and
                // secuencial 2. Without any "-*" the single part serves as both InfoQR and SEC
                // block, so secuencial usually stays 0.
                if (partes.Length >= 1)
                    supQR = partes[0];

                if (partes.Length >= 1)
                {
                    string bloqueSEC = partes[partes.Length - 1]; // "SEC:15/30"
                    if (bloqueSEC.StartsWith("SEC:", StringComparison.OrdinalIgnoreCase))
                    {
                        string valor = bloqueSEC.Substring(4); // "15/30"
                        string[] numSec = valor.Split('/');
                        if (numSec.Length >= 1)
                        {
                            // A non-numeric value leaves secuencial at 0, because TryParse writes
                            // 0 when it fails.
                            int.TryParse(numSec[0], out secuencial);
                        }
                    }
                }
            }
            catch
            {
                // si falla algo, dejamos secuencial=0 y se manejará más abajo
            }

            supQR = (supQR ?? "").Trim();

            if (string.IsNullOrWhiteSpace(supQR))
            {
                MostrarMensajeTemporal("No pude leer el InfoQR.\nVuelve a escanear.");
                QRlector.SelectAll();
                return;
            }

            // InfoQR is compared case-insensitively, so "abc" matches an expected "ABC".
            if (!string.Equals(supQR, _infoQREsperado, StringComparison.OrdinalIgnoreCase))
            {
                MostrarMensajeTemporal("Etiqueta NO corresponde.\n\nEsperado: " + _infoQREsperado + "\nEscaneado: " + supQR);
                QRlector.SelectAll();
                return;
            }

            //  AHORA: validar secuencial
            if (!(secuencial == _ultimoSecuencialImpreso))
            {
                // The expected number is at least 1 after the constructor, so a scan without a
                // readable SEC (0) is rejected here.
                MostrarMensajeTemporal(
                    $"❌ Etiqueta incorrecta.\n\n" +
                    $"Debe escanear la etiqueta {_ultimoSecuencialImpreso}/{_limiteReimpresionesr}\n" +
                    $"Escaneaste: {secuencial}/{_limiteReimpresionesr}"
                );
                QRlector.SelectAll();
                return;
            }


          


            // OK: esta es la etiqueta que se llevó => éxito
            _reimpresionesActuales++;
            // Clearing the box lets the next scan start from empty text instead of appending to
            // this one.
            QRlector.Clear();

            // ==========================
            //  DECIDIR SI TERMINA O IMPRIME LA SIGUIENTE
            // ==========================
            if (_reimpresionesActuales >= _limiteReimpresionesr)
            {
                // Ya se validaron todas las etiquetas (1..N)
                MostrarMensajeTemporal(
                    $"✅ Proceso completado.\n{_reimpresionesActuales}/{_limiteReimpresionesr} etiquetas validadas.");
                // With N = 3, the first two accepted scans each print the next label and the third
                // reaches 3 >= 3, so the dialog closes with OK.
                this.DialogResult = System.Windows.Forms.DialogResult.OK;
                this.Close();
                return;
            }
            else
            {
                // Todavía faltan etiquetas → imprimimos la siguiente automáticamente
                ImprimirSiguienteEtiqueta();
            }


        }


        // =========================
        //  IMPRIMIR SIGUIENTE ETIQUETA
        // =========================

        private void ImprimirSiguienteEtiqueta()
        {
            // siguiente número esperado
            _ultimoSecuencialImpreso++;

           
            // The number is advanced before printing, so even when the callback throws the dialog
            // now expects that label, and Reimprimir can print it again.
            try
            {
                // usa el secuencial para poner SEC:X/TOTAL en el QR
                _reprintConSecuencial?.Invoke(_ultimoSecuencialImpreso);
                MostrarMensajeTemporal(
                    $"Etiqueta {_ultimoSecuencialImpreso}/{_limiteReimpresionesr} impresa.\n\n" +
                    "Escanee la etiqueta para continuar.");
            }
            catch (Exception ex)
            {
                MostrarMensajeTemporal(
                    $"Error al imprimir etiqueta {_ultimoSecuencialImpreso}:\n{ex.Message}");
            }

            // limpiar lector para que acepte la próxima etiqueta
            QRlector.Focus();
            QRlector.SelectAll();
        }
        // =========================
        // REIMPRIMIR (requiere supervisor)
        // =========================
        private void btnReimprimir_Click(object sender, EventArgs e)
        {
            // Siempre que se reimprime debe volver a escanear la ÚLTIMA etiqueta
            if (_ultimoSecuencialImpreso == 0)
            {
                MostrarMensajeTemporal("No hay etiqueta para reimprimir.");
                return;
            }

            // Cleared first so a value left by an earlier authorisation cannot pass; only "SI" set
            // during ModeloCambio's modal run allows the reprint.
            Program.cambio = "";
            var modelo = new ModeloCambio("No. de nómina del SUPERVISOR para reimprimir", 0);
            modelo.ShowDialog();

            if (Program.cambio != "SI")
            {
                MostrarMensajeTemporal("Reimpresión cancelada. Se requiere autorización de supervisor.");
                return;
            }

            try
            {
                // reimprimir la última etiqueta impresa con su SEC correcto
                _reprintConSecuencial?.Invoke(_ultimoSecuencialImpreso);
                // The sequence number is not advanced, so the operator must scan that same label
                // again.
                MostrarMensajeTemporal($"Etiqueta {_ultimoSecuencialImpreso}/{_limiteReimpresionesr} reimpresa.");
            }
            catch
            {
                MostrarMensajeTemporal("Error al reimprimir");
            }

            QRlector.Focus();
            QRlector.SelectAll();
        }

        /// <summary>
        /// Without supervisor approval the dialog stays open; with it the dialog closes with
        /// Cancel.
        /// </summary>
        private void btnCancelar_Click(object sender, EventArgs e)
        {
            Program.cambio = "";
            var modelo = new ModeloCambio("No de Nomina de supervisor para cerrar", 0);
            modelo.ShowDialog();
            if (Program.cambio != "SI") return;

            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        /// <summary>
        /// Static, so it needs no form instance; every message in this dialog goes through this
        /// 2-second toast.
        /// </summary>
        public static void MostrarMensajeTemporal(string texto)
        {
            ToastNotifier.Mostrar(texto, 2); // 👈 2 segundos

        }

        /// <summary>
        /// Only the designer components are released here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. Only btnCapturar's Click is wired here; the other handlers are attached
        /// in the constructor, so adding them here as well would run them twice.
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
            this.SuspendLayout();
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
            tlstrpFooter.Items.AddRange(new ToolStripItem[] { toolStripSeparator1, btnReimprimir, toolStripSeparator3, btnCancelar, toolStripSeparator2, btnCapturar });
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
            btnReimprimir.Font = new Font("Microsoft Sans Serif", 9.75f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            btnReimprimir.ForeColor = SystemColors.ButtonHighlight;
            btnReimprimir.Image = BelreVex.Properties.Resources.impre;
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
            btnCancelar.Font = new Font("Microsoft Sans Serif", 9.75f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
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
            btnCapturar.Image = BelreVex.Properties.Resources.pngwing_com;
            btnCapturar.ImageTransparentColor = Color.Magenta;
            btnCapturar.Name = "btnCapturar";
            btnCapturar.Size = new Size(99, 97);
            btnCapturar.Text = "toolStripButton1";
            btnCapturar.Visible = false;
            btnCapturar.Click += new EventHandler(btnCapturar_Click);
            // 
            // QRlector
            // 
            QRlector.Font = new Font("Microsoft Sans Serif", 27.75f);
            QRlector.Location = new Point(321, 240);
            QRlector.Name = "QRlector";
            QRlector.Size = new Size(390, 49);
            QRlector.TabIndex = 47;
            // 
            // lblPrompt
            // 
            lblPrompt.Font = new Font("Microsoft Sans Serif", 32f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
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
            this.AutoScaleDimensions = new SizeF(6f, 13f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.FromArgb(60, 60, 60);
            this.ClientSize = new Size(1039, 558);
            this.Controls.Add(pictureBox1);
            this.Controls.Add(lblPrompt);
            this.Controls.Add(QRlector);
            this.Controls.Add(tlstrpFooter);
            this.Controls.Add(picEncabezado);
            this.FormBorderStyle = FormBorderStyle.None;
            this.Name = "ConfirmEtiquetaMini";
            this.Text = "ConfirmEtiquetaMini";
            ((ISupportInitialize)picEncabezado).EndInit();
            tlstrpFooter.ResumeLayout(false);
            tlstrpFooter.PerformLayout();
            ((ISupportInitialize)pictureBox1).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
