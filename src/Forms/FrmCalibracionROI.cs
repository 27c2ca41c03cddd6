/*
 * Lets the user drag a rectangle over a live camera feed and crop the matching area out of the
 * current full-resolution frame. Each frame from OnFrameReady is brought onto the UI thread and
 * kept in _frameActual. A second copy gets the rectangle drawn on it and becomes the picture box
 * image. The mouse handlers only update _dibujando and _roiTemp in picture-box coordinates, so a
 * drag appears on screen with the next frame. The Guardar button scales _roiTemp back to frame
 * pixels, clips it and opens a preview window with the crop, and closing the form stops the
 * camera.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BelreVex.Forms
{
    public class FrmCalibracionROI : Form
    {
        /// <summary>
        /// Created on Load rather than in the constructor, and stopped in FormClosing.
        /// </summary>
        private EtiquetaVisionService _vision;

        private Point _inicio;
        /// <summary>
        /// Normalised drag rectangle in picture-box client coordinates, Empty until the first drag
        /// and again after Limpiar.
        /// </summary>
        private Rectangle _roiTemp;
        /// <summary>
        /// True between MouseDown and MouseUp; it picks the red or the lime overlay.
        /// </summary>
        private bool _dibujando = false;

        /// <summary>
        /// Clean copy of the latest frame, replaced on every frame and read by the crop and by
        /// Limpiar.
        /// </summary>
        private Bitmap _frameActual;

        private PictureBox pictureBox1;
        private Button btnGuardar;
        private Button btnLimpiar;
        private System.ComponentModel.IContainer components = null;

        public FrmCalibracionROI()
        {
            InitializeComponent();

            Load += FrmCalibracionROI_Load;
            FormClosing += FrmCalibracionROI_FormClosing;

            pictureBox1.MouseDown += pictureBox1_MouseDown;
            pictureBox1.MouseMove += pictureBox1_MouseMove;
            pictureBox1.MouseUp += pictureBox1_MouseUp;
        }

        private void FrmCalibracionROI_Load(object sender, EventArgs e)
        {
            _vision = new EtiquetaVisionService(null, "", false);
            _vision.OnFrameReady += Vision_OnFrameReady;

            _vision.StartCamera(1);
        }

        private void Vision_OnFrameReady(Bitmap bmp)
        {
            // The camera can raise the event on another thread; Invoke re-enters this method
            // synchronously on the UI thread.
            if (pictureBox1.InvokeRequired)
            {
                pictureBox1.Invoke(new Action(() => Vision_OnFrameReady(bmp)));
                return;
            }

            _frameActual?.Dispose();
            // Cloned so the stored frame does not depend on the caller's bitmap after the event
            // returns.
            _frameActual = (Bitmap)bmp.Clone();

            // The overlay is drawn on a separate clone so _frameActual stays free of the rectangle
            // for cropping.
            var frame = (Bitmap)_frameActual.Clone();

            using (Graphics g = Graphics.FromImage(frame))
            {
                // _roiTemp is in picture box coordinates: scaled to the frame, so that once
                // StretchImage draws the frame the rectangle lies where it was dragged.
                g.ScaleTransform((float)frame.Width / pictureBox1.Width, (float)frame.Height / pictureBox1.Height);
                // Red 2px while dragging, lime 3px after release, and nothing when the rectangle
                // is Empty.
                if (_dibujando)
                {
                    using (Pen pen = new Pen(Color.Red, 2))
                    {
                        g.DrawRectangle(pen, _roiTemp);
                    }
                }
                else if (_roiTemp.Width > 0)
                {
                    using (Pen pen = new Pen(Color.Lime, 3))
                    {
                        g.DrawRectangle(pen, _roiTemp);
                    }
                }
            }

            // The old image is disposed only after the new one is assigned, so the control never
            // shows a disposed bitmap.
            var anterior = pictureBox1.Image;
            pictureBox1.Image = frame;
            anterior?.Dispose();
        }

        private void pictureBox1_MouseDown(object sender, MouseEventArgs e)
        {
            // The previous rectangle stays until the first MouseMove replaces it.
            _dibujando = true;
            _inicio = e.Location;
        }

        private void pictureBox1_MouseMove(object sender, MouseEventArgs e)
        {
            // Moves with no drag in progress, or before any frame has arrived, are ignored.
            if (!_dibujando || _frameActual == null) return;

            // Normalised so a drag in any direction gives a positive size, e.g. start (200,150)
            // and pointer (120,90) give (120,90,80,60).
            int x = Math.Min(_inicio.X, e.X);
            int y = Math.Min(_inicio.Y, e.Y);
            int w = Math.Abs(_inicio.X - e.X);
            int h = Math.Abs(_inicio.Y - e.Y);

            _roiTemp = new Rectangle(x, y, w, h);
        }

        private void pictureBox1_MouseUp(object sender, MouseEventArgs e)
        {
            _dibujando = false;
        }

        private void btnMostrarROI_Click(object sender, EventArgs e)
        {
            // A zero height passes this check and is caught by the clip check below.
            if (_frameActual == null || _roiTemp.Width <= 0)
            {
                MessageBox.Show("ROI no válido");
                return;
            }

            // Example: a 1280x720 frame in an 800x450 box gives a scale of 1.6, so
            // (100,50,200,100) becomes (160,80,320,160).
            float scaleX = (float)_frameActual.Width / pictureBox1.Width;
            float scaleY = (float)_frameActual.Height / pictureBox1.Height;

            int newX = (int)(_roiTemp.X * scaleX);
            int newY = (int)(_roiTemp.Y * scaleY);
            int newW = (int)(_roiTemp.Width * scaleX);
            int newH = (int)(_roiTemp.Height * scaleY);

            Rectangle realRoi = new Rectangle(
                newX,
                newY,
                newW,
                newH
            );
            // A drag past the control edge can reach beyond the frame, and Bitmap.Clone needs a
            // rectangle inside the bitmap.
            realRoi.Intersect(new Rectangle(0, 0, _frameActual.Width, _frameActual.Height));
            if (realRoi.Width <= 0 || realRoi.Height <= 0)
            {
                MessageBox.Show("ROI no válido");
                return;
            }

            Bitmap roi = _frameActual.Clone(realRoi, _frameActual.PixelFormat);

            // Modeless window, so each click opens another preview.
            Form preview = new Form();
            preview.Text = "ROI REAL";
            preview.Size = new Size(400, 300);

            PictureBox pb = new PictureBox();
            pb.Dock = DockStyle.Fill;
            pb.SizeMode = PictureBoxSizeMode.Zoom;
            pb.Image = roi;

            preview.Controls.Add(pb);
            preview.Show();
        }

        private void btnLimpiar_Click(object sender, EventArgs e)
        {
            // Empty has zero width, so frames stop drawing the lime overlay.
            _roiTemp = Rectangle.Empty;

            // Shows the clean frame at once instead of waiting for the next camera frame.
            if (_frameActual != null)
                pictureBox1.Image = (Bitmap)_frameActual.Clone();
        }

        private void FrmCalibracionROI_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Capture is stopped before the stored frame is disposed.
            _vision?.StopCamera();
            _frameActual?.Dispose();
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
        /// The buttons are added before the docked picture box, so they sit in front of it in the
        /// z-order.
        /// </summary>
        private void InitializeComponent()
        {
            btnGuardar = new Button();
            btnLimpiar = new Button();
            pictureBox1 = new PictureBox();
            ((System.ComponentModel.ISupportInitialize)pictureBox1).BeginInit();
            this.SuspendLayout();

            btnGuardar.Location = new Point(706, 415);
            btnGuardar.Name = "btnGuardar";
            btnGuardar.Size = new Size(75, 23);
            btnGuardar.TabIndex = 1;
            btnGuardar.Text = "Guardar ROI";
            btnGuardar.UseVisualStyleBackColor = true;
            btnGuardar.Click += btnMostrarROI_Click;

            btnLimpiar.Location = new Point(611, 415);
            btnLimpiar.Name = "btnLimpiar";
            btnLimpiar.Size = new Size(75, 23);
            btnLimpiar.TabIndex = 2;
            btnLimpiar.Text = "Limpiar";
            btnLimpiar.UseVisualStyleBackColor = true;
            btnLimpiar.Click += btnLimpiar_Click;

            pictureBox1.Dock = DockStyle.Fill;
            pictureBox1.Location = new Point(0, 0);
            pictureBox1.Name = "pictureBox1";
            pictureBox1.Size = new Size(800, 450);
            pictureBox1.SizeMode = PictureBoxSizeMode.StretchImage;
            pictureBox1.TabIndex = 0;
            pictureBox1.TabStop = false;

            this.AutoScaleDimensions = new SizeF(6f, 13f);
            this.AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(800, 450);
            this.Controls.Add(btnLimpiar);
            this.Controls.Add(btnGuardar);
            this.Controls.Add(pictureBox1);
            this.Name = "FrmCalibracionROI";
            this.Text = "FrmCalibracionROI";
            ((System.ComponentModel.ISupportInitialize)pictureBox1).EndInit();
            this.ResumeLayout(false);
        }
    }
}
