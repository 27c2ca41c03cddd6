/*
 * Gates work-order reprinting behind a supervisor check, listens to a serial device that triggers
 * label printing, draws a captioned QR code into a PictureBox, and lists open work orders.
 * ArduinoListen opens the port and starts a timer whose CheckConnection reopens it whenever it is
 * closed. DataReceivedHandler reads lines on the port's own thread and posts Imprimir to the UI
 * thread with BeginInvoke. The serial members share puerto, ultimoEstado and ultimaImpresion. The
 * print buttons rely on ModeloCambio leaving Program.cambio set to "SI" before going any further.
 */
using Newtonsoft.Json;
using MySql.Data.MySqlClient;
using System;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using BelreVex.Consulta_Altas.SAP;
using BelreVex.Ventanas_Disyuntivas;
using System.Data;
using QRCoder;
using BelreVex.Classes_Modelo_labels;

namespace BelreVex
{
    public partial class MenuOperadorAlvitor : BaseScaledForm
    {

        /// <summary>
        /// Two gates run in order: ModeloCambio must leave Program.cambio equal to "SI", then
        /// FrmPassword must close with OK and a password equal to the SupervisorPassword app
        /// setting. Passing both opens the left-hand print form over dtWorkOrder.
        /// </summary>
        private void toolStripButton1_Click(object sender, EventArgs e)
        {

            ModeloCambio autorizacion = new ModeloCambio("Nomina de Supervisor para imprimir WorkOrder", 0);
            autorizacion.ShowDialog();
            if (Program.cambio == "SI")
            {



                using (var frmPassword = new FrmPassword())


                {
                    DialogResult res = frmPassword.ShowDialog();
                    if (res == DialogResult.OK)
                    {
                        // AppSettings returns null for a missing key, so an absent setting only
                        // matches a null password.
                        if (frmPassword.Password != System.Configuration.ConfigurationManager.AppSettings["SupervisorPassword"])
                        {
                            MessageBox.Show("Contraseña incorrecta.", "Error de autenticación",
                                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return; // Detenemos la ejecución si la contraseña es inválida.
                        }
                    }
                    else
                    {
                        return; // Si el usuario canceló, no continuamos.
                    }

                }
                // Program.olsdos equal to 1 opens the reprint dialog instead of FormImpresion, and
                // the work-order table is not used on that path.
                if (Program.olsdos == 1)
                {
                    imprerealese reimpresion = new imprerealese("", 0);
                    reimpresion.ShowDialog();
                }
                else
                {
                    using (FormImpresion formImpresion = new FormImpresion(Program.nombre, dtWorkOrder, "LH"))
                    {

                        formImpresion.ShowDialog();
                    }
                }
            }
        }

        /// <summary>
        /// Same two gates as toolStripButton1_Click, but FormImpresion gets dtWorkOrderun and "RH".
        /// </summary>
        private void toolStripButton2_Click(object sender, EventArgs e)
        {
            ModeloCambio autorizacion = new ModeloCambio("Nomina de Supervisor para imprimir WorkOrder", 0);
            autorizacion.ShowDialog();
            if (Program.cambio == "SI")
            {


                using (var frmPassword = new FrmPassword())


                {
                    DialogResult res = frmPassword.ShowDialog();
                    if (res == DialogResult.OK)
                    {
                        if (frmPassword.Password != System.Configuration.ConfigurationManager.AppSettings["SupervisorPassword"])
                        {
                            MessageBox.Show("Contraseña incorrecta.", "Error de autenticación",
                                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return; // Detenemos la ejecución si la contraseña es inválida.
                        }
                    }
                    else
                    {
                        return; // Si el usuario canceló, no continuamos.
                    }

                }

                if (Program.olsdos == 1)
                {
                    imprerealese reimpresion = new imprerealese("", 0);
                    reimpresion.ShowDialog();
                }
                else
                {
                    using (FormImpresion formImpresion = new FormImpresion(Program.nombre, dtWorkOrderun, "RH"))
                    {

                        formImpresion.ShowDialog();
                    }
                }
            }
        }

        /// <summary>
        /// The handler is attached before Open so no incoming line is missed. The timer is only
        /// created once Open succeeds, so if the first open throws, nothing retries the connection
        /// later.
        /// </summary>
        public  void ArduinoListen()
        {


            try
            {

                string portName = GetCH340PortName();
                puerto = new SerialPort(portName, 9600);
                puerto.DataReceived += new SerialDataReceivedEventHandler(DataReceivedHandler);
               

                puerto.Open();
                Console.WriteLine("Conectado al puerto [" + portName + "]");

                // This is the Windows Forms timer, so CheckConnection runs on the UI thread every
                // 5000 ms.
                timerArduino = new Timer();
                timerArduino.Interval = 5000;
                timerArduino.Tick += CheckConnection;
                timerArduino.Start();
            }
            catch (UnauthorizedAccessException ex)
            {
                MessageBox.Show("No se pudo acceder al puerto COM5. Puede estar en uso o no disponible.\n" + ex.Message,
                    "Advertencia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (System.IO.IOException ex)
            {
                MessageBox.Show("El puerto COM5 no está disponible.\n" + ex.Message,
                    "Advertencia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al abrir el puerto: " + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }


        /// <summary>
        /// The QR text is Program.modelo followed by "$", encoded at error-correction level Q. The
        /// QR is drawn into a bitmap the size of the PictureBox, with 20 px below it kept for a
        /// caption.
        /// </summary>
        private void GenerarQR()
        {
            string contenidoQr = Program.modelo + "$";

            QRCodeGenerator qrGenerator = new QRCodeGenerator();
            QRCodeData qrCodeData = qrGenerator.CreateQrCode(contenidoQr, QRCodeGenerator.ECCLevel.Q);
            QRCode qrCode = new QRCode(qrCodeData);

            // GetGraphic(20) renders 20 pixels per QR module. The bitmap is disposed after being
            // scaled into combined, while combined itself stays on as the PictureBox image.
            using (Bitmap qrBitmap = qrCode.GetGraphic(20))
            {
                int w = qrsinglelabel.Width;
                int h = qrsinglelabel.Height;
                Bitmap combined = new Bitmap(w, h);

                using (Graphics g = Graphics.FromImage(combined))
                {
                    g.Clear(Color.White);

                    // Example: a 200x240 box gives qrSize 200, x 0 and caption at y 202, while
                    // 300x200 gives qrSize 180 centred at x 60. A box 20 px tall or less makes
                    // qrSize zero or negative, and the Bitmap constructor then throws.
                    int qrSize = Math.Min(w, h - 20);  // Tamaño del QR, dejando 20 px para el texto
                    Bitmap qrResized = new Bitmap(qrBitmap, qrSize, qrSize);
                    int x = (w - qrSize) / 2;
                    int y = 0;
                    g.DrawImage(qrResized, x, y);

                    // Texto debajo del QR
                    string texto = "QR Para imprimir Etiqueta";
                    Font font = new Font("Arial", 10, FontStyle.Bold);
                    SizeF textSize = g.MeasureString(texto, font);
                    float textX = (w - textSize.Width) / 2;
                    float textY = qrSize + 2; // Texto debajo del QR
                    g.DrawString(texto, font, Brushes.Black, textX, textY);
                }

                qrsinglelabel.Image = combined;
            }

            // combined already matches the control's size, so stretching only changes the picture
            // if the control is resized later.
            qrsinglelabel.SizeMode = PictureBoxSizeMode.StretchImage;
            qrsinglelabel.Visible = true; // Asegura que el PictureBox sea visible
        }



        /// <summary>
        /// Does nothing while the port is open. Otherwise each tick builds a new SerialPort on
        /// whatever GetCH340PortName returns and wires the handler again. A failure is only logged,
        /// and the next tick tries again.
        /// </summary>
        private void CheckConnection(Object sender, EventArgs e)
        {
            if (puerto == null || !puerto.IsOpen)
            {
                try
                {
                    Console.WriteLine("Intentando reconectar...");
                    if (puerto != null && puerto.IsOpen)
                    {
                        puerto.Close();
                    }
                    string portName = GetCH340PortName();
                    puerto = new SerialPort(portName, 9600);
                    puerto.DataReceived += new SerialDataReceivedEventHandler(DataReceivedHandler);

                    

                    puerto.Open();
                    Console.WriteLine("Reconectado al puerto [" + portName + "]");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error al reconectar: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// SerialPort raises this on a worker thread, which is why printing is posted to the UI
        /// thread rather than called directly.
        /// </summary>
        private void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                SerialPort sp = (SerialPort)sender;
                // ReadLine blocks until the port's newline arrives, and Trim strips a trailing
                // carriage return and spaces.
                string estado = sp.ReadLine().Trim();

                // Procesar solo si el estado es diferente al último procesado
                if (estado != ultimoEstado)
                {
                    // Actualizar el estado
                    ultimoEstado = estado;

                    Console.WriteLine("Nuevo estado detectado: " + estado);

                    // Si el estado es "encendido", o "aceptado" tras 15 segundos, ejecutar la acción
                    if (estado == "encendido" || (estado == "aceptado" && (DateTime.Now - ultimaImpresion).TotalSeconds >= 15))
                    {
                        // "encendido" always prints, while "aceptado" prints only 15 s or more
                        // after the last print. Example: a print at 10:00:00 makes "aceptado" at
                        // 10:00:10 ignored and at 10:00:16 accepted.
                        ultimaImpresion = DateTime.Now;
                        Console.WriteLine(ultimaImpresion);

                        // BeginInvoke queues Imprimir and returns at once, so the handler can go
                        // back to reading the port.
                        this.BeginInvoke(new MethodInvoker(() =>
                        {

                            Imprimir(); // Función que envía señal a impresora
                        }));
                        if (con == Program.snp)
                        {
                            this.BeginInvoke(new MethodInvoker(() =>
                            {
                            }));
                        }
                    }


                }
                // ultimoEstado is cleared after every line, so the next line is compared against
                // an empty string and a repeated state is handled again; only an empty line is
                // skipped.
                ultimoEstado = "";
            }
            catch (Exception ex)
            {
                // Clearing here too means a read error does not leave a stale state behind.
                ultimoEstado = "";
                Console.WriteLine("Error al leer datos: " + ex.Message);
            }
        }

        /// <summary>
        /// Only the ModeloCambio gate applies here, with no password. Program.cambio is cleared
        /// after printing so the next gated action has to be approved again.
        /// </summary>
        private void imp_Click(object sender, EventArgs e)
        {
            ModeloCambio autorizacion = new ModeloCambio("No de Nomina de supervisor para cerrar", 0);
            autorizacion.ShowDialog();

            if (Program.cambio == "SI")
            {
                Imprimir();
                Program.cambio = "";
            }
            
        }

        /// <summary>
        /// The query depends on whether NewBackflush mode is active, and both branches use "C001".
        /// A null or empty result returns silently without opening a window.
        /// </summary>
        private void btnWOP_Click(object sender, EventArgs e)
        {
            DataTable dtwo = Program.ModoNewBackflushActivo()
            ? WorkS.ObtenerWOsAbiertasNewBackflush("C001")  // Llama a tu función para NewBackflush
            : WorkS.ObtenerWOsAbiertasPorModelos("C001");   // Si no, consulta abiertas
            if (dtwo == null || dtwo.Rows.Count == 0)
            {
                return;
            }
            // 2) Mostrar la ventana modal
            using (var frm = new WOPForm(dtwo))
            {
                // The modal WOPForm is owned by this form and disposed when the using block ends.
                frm.ShowDialog(this);
            }
        }

        private void label15_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Identical to btnWOP_Click: same query choice, same silent return on no rows, same modal
        /// WOPForm.
        /// </summary>
        private void btnWOPLO_Click(object sender, EventArgs e)
        {
            DataTable dtwo = Program.ModoNewBackflushActivo()
          ? WorkS.ObtenerWOsAbiertasNewBackflush("C001")  // Llama a tu función para NewBackflush
          : WorkS.ObtenerWOsAbiertasPorModelos("C001");   // Si no, consulta abiertas
            if (dtwo == null || dtwo.Rows.Count == 0)
            {
                return;
            }
            // 2) Mostrar la ventana modal
            using (var frm = new WOPForm(dtwo))
            {
                frm.ShowDialog(this);
            }
        }

        /// <summary>
        /// Disposes the designer components container before the base form releases its own
        /// resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
    }
