/*
 * Each Enter in the scan box runs one recovery. The scanned upper label is split on "-*" into
 * InfoQR and a lower code, and the quantity is read from nudCantidad. A ConfirmEtiquetaMini dialog
 * then gets a callback that prints sequence n of that total through ImprimirEtiqueta. A row is
 * inserted into Recuperacion, and the last-recovery line updated, only when that dialog returns
 * OK. Whatever the result, the scan box is cleared and focused for the next piece, and no state is
 * kept between scans beyond the controls.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using QRCoder;
using BelreVex.Classes_Modelo_labels;
using BelreVex.Ventanas_Disyuntivas;
using BelreVex.Ventanas_Disyuntivas.Dialogs;

namespace BelreVex
{
    /// <summary>
    /// Label recovery station (mode RECUPERACIONOPAL). The operator scans the upper label of a
    /// piece; the station prints the recovered labels one by one on PRINTERSINGLE with the QR
    /// "{InfoQR}-*{lower code}-*SEC:n/N", and ConfirmEtiquetaMini asks for each to be scanned back
    /// before the next one prints. A completed recovery is written to MySQL Recuperacion, which
    /// "Historial" shows in RecuperacionViewerForm.
    /// </summary>
    public class MenuOperadorRe : BaseScaledForm
    {
        /// <summary>
        /// Queue name given to every PrintDocument, so it must match the name of an installed
        /// printer for the recovered labels to print.
        /// </summary>
        private const string Impresora = "PRINTERSINGLE";

        private Label lblTitulo;
        private Label lblOperador;
        private Label lblEtiqueta;
        private TextBox txtEtiquetaSup;
        private Label lblCantidad;
        /// <summary>
        /// The 1–99 range bounds the total N written into every "SEC:n/N" of one recovery.
        /// </summary>
        private NumericUpDown nudCantidad;
        private Label lblUltima;
        private ToolStrip tlstrpFooter;
        private ToolStripButton btnHistorial;
        private ToolStripButton btnCancelar;

        public MenuOperadorRe()
        {
            InitializeComponent();
            // Program.nombre and Program.estacion are read once, so the header shows their values
            // as they were when the form was built.
            lblOperador.Text = "Operador: " + Program.nombre + "   |   Estación: " + Program.estacion;
            // Focus is set after Shown so scanner input goes straight into the box without a
            // click.
            Shown += (s, e) => txtEtiquetaSup.Focus();
        }

        private void InitializeComponent()
        {
            Font grande = new Font("Microsoft Sans Serif", 18F, FontStyle.Bold);
            Font normal = new Font("Microsoft Sans Serif", 14F);
            lblTitulo = new Label { Text = "RECUPERACIÓN DE ETIQUETAS", Location = new Point(20, 20), Size = new Size(900, 40), ForeColor = Color.White, Font = grande };
            lblOperador = new Label { Location = new Point(20, 65), Size = new Size(900, 30), ForeColor = Color.Gainsboro, Font = normal };
            lblEtiqueta = new Label { Text = "Escanee la etiqueta superior:", Location = new Point(20, 130), AutoSize = true, ForeColor = Color.White, Font = normal };
            txtEtiquetaSup = new TextBox { Location = new Point(20, 165), Size = new Size(900, 35), Font = grande };
            txtEtiquetaSup.KeyDown += txtEtiquetaSup_KeyDown;
            lblCantidad = new Label { Text = "Etiquetas a recuperar:", Location = new Point(20, 230), AutoSize = true, ForeColor = Color.White, Font = normal };
            nudCantidad = new NumericUpDown { Location = new Point(260, 226), Size = new Size(100, 35), Minimum = 1, Maximum = 99, Value = 1, Font = normal };
            lblUltima = new Label { Location = new Point(20, 290), Size = new Size(900, 60), ForeColor = Color.Chartreuse, Font = normal };

            btnHistorial = new ToolStripButton { Text = "Historial", ForeColor = Color.White, Font = new Font("Microsoft Sans Serif", 12F) };
            btnCancelar = new ToolStripButton { Text = "Cerrar", ForeColor = Color.White, Font = new Font("Microsoft Sans Serif", 12F) };
            btnHistorial.Click += btnHistorial_Click;
            btnCancelar.Click += (s, e) => Close();
            tlstrpFooter = new ToolStrip { Dock = DockStyle.Bottom, AutoSize = false, Height = 70, BackColor = Color.SteelBlue, GripStyle = ToolStripGripStyle.Hidden };
            tlstrpFooter.Items.AddRange(new ToolStripItem[] { btnHistorial, new ToolStripSeparator(), btnCancelar });

            Controls.AddRange(new Control[] { lblTitulo, lblOperador, lblEtiqueta, txtEtiquetaSup, lblCantidad, nudCantidad, lblUltima, tlstrpFooter });
            BackColor = Color.FromArgb(60, 60, 60);
            ClientSize = new Size(960, 480);
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Recuperación de etiquetas";
        }

        /// <summary>InfoQR is the first "-*" field of the upper label.</summary>
        private static string ExtraerInfoQR(string etiquetaSup)
        {
            // Example: "ABC-*X1-*SEC:1/2" splits to ["ABC","X1","SEC:1/2"] and gives "ABC". Split
            // always returns at least one element, so [0] cannot go out of range, and null or
            // blank input gives "".
            return (etiquetaSup ?? "").Split(new[] { "-*" }, StringSplitOptions.None)[0].Trim();
        }

        /// <summary>The lower label's code is the second "-*" field, or the whole label without one.</summary>
        private static string ExtraerCodigoInferior(string etiquetaSup)
        {
            string[] partes = (etiquetaSup ?? "").Split(new[] { "-*" }, StringSplitOptions.None);
            // "ABC-*X1" gives "X1"; for "ABC", with no separator, the result equals InfoQR.
            return (partes.Length > 1 ? partes[1] : partes[0]).Trim();
        }

        private void txtEtiquetaSup_KeyDown(object sender, KeyEventArgs e)
        {
            // Other keys fall through and type into the box normally.
            if (e.KeyCode != Keys.Enter) return;
            e.Handled = true;
            // SuppressKeyPress keeps the Enter from reaching the TextBox as a keystroke.
            e.SuppressKeyPress = true;

            string etiquetaSup = txtEtiquetaSup.Text.Trim();
            string infoQR = ExtraerInfoQR(etiquetaSup);
            // A blank scan stops here, before any dialog opens or label prints.
            if (infoQR == "")
            {
                ToastNotifier.Mostrar("Escanee la etiqueta superior.", 2);
                return;
            }
            string codigoInferior = ExtraerCodigoInferior(etiquetaSup);
            // The total is captured once, so changing nudCantidad while the dialog is open does
            // not change the labels of this recovery.
            int total = (int)nudCantidad.Value;

            // The parser is passed as a method group so the dialog can split scanned labels the
            // same way. The lambda captures infoQR, codigoInferior and total, so every printed
            // sequence shares the same N.
            using (var confirmar = new ConfirmEtiquetaMini(infoQR, ExtraerCodigoInferior,
                secuencial => ImprimirEtiqueta(infoQR, codigoInferior, secuencial, total), total))
            {
                // Cancel or close stores nothing, though labels already printed by then remain
                // printed.
                if (confirmar.ShowDialog(this) == DialogResult.OK)
                {
                    // The lower code is stored as EtiquetaInf, with the fixed operation type
                    // "RECUPERACION".
                    GuardarRecuperacion(etiquetaSup, infoQR, codigoInferior, "RECUPERACION");
                    lblUltima.Text = "Última recuperación: " + infoQR + " (" + total + " etiqueta(s))";
                }
            }
            txtEtiquetaSup.Clear();
            txtEtiquetaSup.Focus();
        }

        /// <summary>
        /// Prints one recovered label: the QR ConfirmEtiquetaMini validates, with the code and
        /// sequence written beside it.
        /// </summary>
        private void ImprimirEtiqueta(string infoQR, string codigoInferior, int secuencial, int total)
        {
            // Example: "ABC", "X1", sequence 2 of 3 give "ABC-*X1-*SEC:2/3". Its first two fields
            // parse back to the same InfoQR and lower code.
            string contenido = infoQR + "-*" + codigoInferior + "-*SEC:" + secuencial + "/" + total;
            // Print runs PrintPage before returning, so the bitmap is still alive when drawn and
            // is disposed afterwards.
            using (QRCodeGenerator generador = new QRCodeGenerator())
            using (QRCodeData datos = generador.CreateQrCode(contenido, QRCodeGenerator.ECCLevel.Q))
            using (QRCode qr = new QRCode(datos))
            using (Bitmap imagen = qr.GetGraphic(4))
            using (PrintDocument doc = new PrintDocument())
            {
                doc.PrinterSettings.PrinterName = Impresora;
                doc.DocumentName = "Recuperacion " + infoQR + " " + secuencial + "/" + total;
                doc.PrintPage += (s, ev) =>
                {
                    // Printer page units default to hundredths of an inch, so the QR prints about
                    // 1.1 in square, with the text column starting at 1.2 in.
                    ev.Graphics.DrawImage(imagen, 5, 5, 110, 110);
                    using (Font f = new Font("Arial", 8F, FontStyle.Bold))
                    {
                        ev.Graphics.DrawString(infoQR, f, Brushes.Black, 120, 10);
                        ev.Graphics.DrawString(codigoInferior, f, Brushes.Black, 120, 35);
                        ev.Graphics.DrawString("SEC: " + secuencial + "/" + total, f, Brushes.Black, 120, 60);
                        // This is the print time; the stored timestamp is taken separately when
                        // the recovery is saved.
                        ev.Graphics.DrawString(DateTime.Now.ToString("yyyy-MM-dd HH:mm"), f, Brushes.Black, 120, 85);
                    }
                };
                doc.Print();
            }
        }

        private void GuardarRecuperacion(string etiquetaSup, string infoQR, string etiquetaInf, string tipoOperacion)
        {
            const string sql = @"INSERT INTO Recuperacion (Fecha, Hora, NombreOperador, EtiquetaSup, InfoQR, EtiquetaInf, TipoOperacion)
                                 VALUES (@fecha, @hora, @operador, @sup, @info, @inf, @tipo)";
            try
            {
                // Any open or insert failure is shown as a message and not rethrown, so the caller
                // still updates lblUltima.
                using (MySqlConnection conn = Conexion.ObtenerConexion())
                {
                    conn.Open();
                    using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                    {
                        // A single DateTime.Now feeds both columns, so date and time cannot
                        // straddle midnight.
                        DateTime ahora = DateTime.Now;
                        cmd.Parameters.AddWithValue("@fecha", ahora.Date);
                        cmd.Parameters.AddWithValue("@hora", ahora.TimeOfDay);
                        // A null operator name is stored as an empty string.
                        cmd.Parameters.AddWithValue("@operador", Program.nombre ?? "");
                        cmd.Parameters.AddWithValue("@sup", etiquetaSup);
                        cmd.Parameters.AddWithValue("@info", infoQR);
                        cmd.Parameters.AddWithValue("@inf", etiquetaInf);
                        cmd.Parameters.AddWithValue("@tipo", tipoOperacion);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo guardar la recuperación: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void btnHistorial_Click(object sender, EventArgs e)
        {
            using (var viewer = new RecuperacionViewerForm())
                viewer.ShowDialog(this);
            // Focus returns to the scan box once the history viewer closes.
            txtEtiquetaSup.Focus();
        }
    }
}
