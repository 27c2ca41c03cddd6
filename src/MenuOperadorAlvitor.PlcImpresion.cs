/*
 * Coordinates two production lines (the left order in label1 and the right order in label8) from
 * order check to PLC counting to label printing. actu_click and UpdateTimer_Tick run ProcesarOrden
 * and ProcesarOrdenun off the UI thread and act on the three-state result. On success they start
 * plcr polling. Each 500 ms poll reads one marker byte and counts paired rising edges. Those
 * counts drive the box layout and inspection, and at Program.snp pieces they send both work orders
 * and re-run the check. Imprimir sets the paper size and prints; PrintLabel draws from
 * datosEtiqueta, either building it itself or using the rows it already holds.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using BelreVex.Forms;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Security.Cryptography;
using System.Drawing;
using System.Data;
using System.Data.SQLite;
using System.IO.Ports;
using System.Data.SqlClient;
using System.Management;
using MySql.Data.MySqlClient;
using ZXing;
using QRCoder;
using System.Threading.Tasks;
using BelreVex.Classes_Modelo_labels;
using System.Windows.Forms.DataVisualization.Charting;
using Sharp7;
using System.Drawing.Printing;
using Newtonsoft.Json;
using BelreVex.Properties;


namespace BelreVex
{
    public partial class MenuOperadorAlvitor : BaseScaledForm
    {
        /// <summary>
        /// Shows a borderless topmost loading window, then checks the two orders one after the
        /// other off the UI thread. label1's text goes to ProcesarOrden and, two seconds later,
        /// label8's text goes to ProcesarOrdenun, both with Program.clientem. It returns true only
        /// when both checks return true; every other combination returns false.
        /// </summary>
        private async Task<bool> EjecutarProceso(int baer = 0)
        {
            // 1. Cargar GIF
            loadingForm = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                BackColor = Color.Black,
                TransparencyKey = Color.Black,
                StartPosition = FormStartPosition.CenterScreen,
                TopMost = true,
                Size = new Size(700, 154),
                ShowInTaskbar = false
            };

            var loadingGif = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.StretchImage,
                Image = Properties.Resources.loge, // 🔥 Tu GIF local

                BackColor = Color.Transparent
            };

            loadingForm.Controls.Add(loadingGif);
            loadingForm.Show();
            // Pumps pending messages so the window and its first GIF frame paint before the long
            // awaits begin.
            Application.DoEvents();  // Forzar que se cargue


            this.Refresh();

            // 2. Ejecutar proceso pesado en segundo plano
            string parteIzquierda = label1.Text;
            // Label text is read into a local on the UI thread before Task.Run, because the lambda
            // runs on a pool thread and controls belong to the UI thread.
            bool? puedeContinuar = await Task.Run(() => ProcesarOrden(parteIzquierda, Program.clientem));
            this.Refresh();
            await Task.Delay(2000);

            // 3. Ejecutar proceso pesado en segundo plano
            string parteDerecha = label8.Text;
            bool? puedeContinuarun = await Task.Run(() => ProcesarOrdenun(parteDerecha, Program.clientem));


            // 4. Detener GIF al terminar
            if (loadingForm != null && loadingForm.Visible)
            {
                // After the awaits the method is back on the UI thread, so Invoke runs the close
                // directly. The field is cleared so a later check sees no window.
                loadingForm.Invoke(new Action(() =>
                {
                    loadingForm.Close();
                    loadingForm = null;
                }));
            }

            // 5. Procesar resultado
            if (puedeContinuar == false && puedeContinuarun == false)
            {   // Si ambos fallan retorna false
                return false;
            }
            if (puedeContinuar == true && puedeContinuarun == true) // Si ambos carritos estan en true 
            {
                return true;
            }
            else
            {
                // Reached when either check returns null and also when one passes and the other
                // fails, for example true with false.
                Console.WriteLine("⚠️ No se procesó (null)");
                return false;
            }
        }

        private async void UpdateTimer_Tick(object sender, EventArgs e)
        {

            Console.WriteLine("ENTRANDO A CHECAR MACHIN MATERIAL");
            string parteIzquierda = label1.Text;
            bool? resultado = await Task.Run(() => ProcesarOrden(parteIzquierda, Program.clientem));
            await Task.Delay(4000);

            // 3. Ejecutar proceso pesado en segundo plano
            string parteDerecha = label8.Text;
            bool? puedeContinuarun = await Task.Run(() => ProcesarOrdenun(parteDerecha, Program.clientem));
            Console.WriteLine("SALIENDO DE CHACAR ");
            if (resultado == false)
            {
                DetenerPlcr();
                // OpenForms finds the form by its Name, so an already open work-order window is
                // raised instead of a second one being created.
                var formAbierto = Application.OpenForms["dgvWO"];

                if (formAbierto == null)
                {
                    // The timer's Tick closes this dialog and stops the timer, so the dialog
                    // closes itself 25 seconds after the timer starts running. The timer is handed
                    // to the dialog through SetTimer.
                    dgvWO formWO = new dgvWO(dtMaterials, dtWorkOrder);
                    System.Windows.Forms.Timer timerDGVWO = new System.Windows.Forms.Timer();
                    timerDGVWO.Interval = 25000; // 25 segundos
                    timerDGVWO.Tick += (tSender, tEventArgs) =>
                    {
                        formWO.Close();
                        timerDGVWO.Stop();
                    };
                    formWO.SetTimer(timerDGVWO); // Método personalizado en dgvWO

                    formWO.ShowDialog();
                }
                else
                {
                    formAbierto.BringToFront();
                }
            }
            else if (resultado == true)
            {
                // When txtCodigo is enabled no message appears, but polling starts either way.
                if (txtCodigo.Enabled == true)
                {

                }
                else
                {
                    MostrarMensajeTemporal("✅ Procediendo con la producción.", 2);
                }
                //iniciar plc
                plcr();
            }
            else
            {
                MostrarMensajeTemporal("ERROR DE CONEXION A INTERNET", 2);
                Console.WriteLine("⚠️ No se procesó (null)");
            }

            if (puedeContinuarun == false)
            {
                DetenerPlcr();
                var formAbierto = Application.OpenForms["dgvWO"];

                if (formAbierto == null)
                {
                    dgvWO formWO = new dgvWO(dtMaterialsun, dtWorkOrderun);
                    System.Windows.Forms.Timer timerDGVWO = new System.Windows.Forms.Timer();
                    timerDGVWO.Interval = 25000; // 25 segundos
                    timerDGVWO.Tick += (tSender, tEventArgs) =>
                    {
                        formWO.Close();
                        timerDGVWO.Stop();
                    };
                    formWO.SetTimer(timerDGVWO); // Método personalizado en dgvWO

                    formWO.ShowDialog();
                }
                else
                {
                    formAbierto.BringToFront();
                }
            }
            else if (puedeContinuarun == true)
            {
                if (txtCodigo.Enabled == true)
                {

                }
                else
                {
                    MostrarMensajeTemporal("✅ Procediendo con la producción.", 2);
                }
                //iniciar plc
                if (resultado != false) plcr();
            }
            else
            {
                MostrarMensajeTemporal("ERROR DE CONEXION A INTERNET", 2);
                Console.WriteLine("⚠️ No se procesó (null)");
            }

        }


        /// <summary>
        /// Forwards to actu_click, so the button shares that method's reentry guard and cooldown.
        /// </summary>
        private void actual_Click(object sender, EventArgs e)
        {
            actu_click();
        }

        /// <summary>
        /// Creates the 500 ms polling timer on the first call and starts it whenever it is stopped.
        /// Later calls reuse the same timer and handler, so repeated calls add nothing. Each tick
        /// does one of three things: drops a stale connection, makes one connection attempt, or
        /// reads the marker byte. Connection state is kept in the plc, plcConnected and
        /// intentandoConexion fields.
        /// </summary>
        private void plcr()
        {
            if (timerplcr == null)
            {
                timerplcr = new System.Windows.Forms.Timer();
                timerplcr.Interval = 500;

                timerplcr.Tick += async (s, e) =>
                {
                    // 🔹 Verificar si el PLC está conectado
                    if (plcConnected)
                    {
                        try
                        {
                            // A flag that says connected but a null or disconnected client is
                            // reset here, so the reconnect branch below runs on this same tick.
                            if (plc == null || !plc.Connected)
                            {
                                plcConnected = false;
                                try { plc?.Disconnect(); } catch { }
                                plc = null;
                            }
                        }
                        catch { }
                    }


                    // 🔹 Intentar reconectar si no está conectado
                    if (!plcConnected)
                    {
                        // Ticks keep arriving every 500 ms while the connect task is awaited. This
                        // flag makes those ticks return instead of starting a second attempt.
                        if (intentandoConexion) return;

                        intentandoConexion = true;
                        await Task.Run(() =>
                        {
                            try
                            {
                                if (plc == null) plc = new Sharp7.S7Client();
                                // Sharp7 returns 0 on success. The 0 and 1 are the rack and slot
                                // passed with the address from Program.iptcp.
                                int result = plc.ConnectTo(Program.iptcp, 0, 1);

                                if (result == 0)
                                {
                                    plcConnected = true;
                                    Console.WriteLine("🟢 PLC conectado");
                                }
                                else
                                {
                                    // A client that failed to connect is discarded, so the next
                                    // attempt builds a new S7Client.
                                    try { plc.Disconnect(); } catch { }
                                    plc = null;
                                }
                            }
                            catch
                            {
                                plcConnected = false;
                                plc = null;
                            }
                        });

                        // Returning here means the first read happens on the tick after a
                        // successful connect.
                        intentandoConexion = false;
                        return;
                    }

                    // 🔹 Leer datos si está conectado
                    try
                    {
                        // Any exception while reading drops the connection, so the next tick tries
                        // to reconnect.
                        LeerDatosPLC(s, e);
                    }
                    catch
                    {
                        plcConnected = false;
                        try { plc?.Disconnect(); } catch { }
                        plc = null;
                    }
                };
            }

            if (!timerplcr.Enabled)
                timerplcr.Start();
        }



        /// <summary>
        /// Reads marker byte 2 and treats bit 0 and bit 1 as two counted signals and bit 7 as a
        /// reset request. A rising edge on either signal adds to that signal's counter and to its
        /// pending count. Matched pairs of pending counts become pieces that advance the box
        /// layout, can auto-confirm inspection, and at Program.snp pieces close the batch. Previous
        /// bit states persist in m20Anterior and m21Anterior between ticks.
        /// </summary>
        private void LeerDatosPLC(object sender, EventArgs e)
        {
            if (plc == null) return;

            byte[] buffer = new byte[1];
            // The arguments are area MK, DB number 0 (used only for DB areas), start byte 2,
            // amount 1 and byte word length, so buffer[0] holds bits M2.0 to M2.7.
            int leer = plc.ReadArea(S7Consts.S7AreaMK, 0, 2, 1, S7Consts.S7WLByte, buffer);

            // A nonzero code is a Sharp7 error, so the connection is dropped and the next tick
            // reconnects. This return also skips saving the previous bit states.
            if (leer != 0)
            {
                Console.WriteLine("Error lectura PLC: " + leer);
                plcConnected = false;
                try { plc.Disconnect(); } catch { }
                plc = null;
                return;
            }

            // The masks pick bit 0 (M2.0), bit 1 (M2.1) and bit 7 (M2.7); for example, a byte of
            // 0b10000011 sets all three.
            bool m20Actual = (buffer[0] & 0b00000001) != 0;
            bool m21Actual = (buffer[0] & 0b00000010) != 0;
            bool reset = (buffer[0] & 0b10000000) != 0;

            // 🔹 Reset físico del bit en PLC
            if (reset)
            {
                // Only bit 7 is cleared, but the whole byte is written back, carrying bits 0 to 6
                // as they were just read.
                buffer[0] &= 0b01111111;
                int escrito = plc.WriteArea(S7Consts.S7AreaMK, 0, 2, 1, S7Consts.S7WLByte, buffer);
                if (escrito != 0) MessageBox.Show("Error al resetear M2.7 desde C#");
            }

            // 🔹 Detección de flancos
            bool flanco20 = m20Actual && !m20Anterior;
            // An edge is a bit that is set now and was clear on the previous read, so a bit held
            // high across many 500 ms ticks counts once.
            bool flanco21 = m21Actual && !m21Anterior;

            if (flanco20)
            {
                contadorM20++;
                txtContadorM20.Text = contadorM20.ToString();
                // pend20 and pend21 hold edges not yet matched with the other signal, so the two
                // signals may arrive on different ticks.
                pend20++;
            }
            if (flanco21)
            {
                contadorM21++;
                txtContadorM21.Text = contadorM21.ToString();
                pend21++;
            }

            // 🔹 Procesar eventos pendientes
            int eventos = Math.Min(pend20, pend21);
            // Pieces are counted as matched pairs. With pend20 = 2 and pend21 = 1, eventos is 1
            // and contadorAmbos grows by 1. After the subtraction below, pend20 = 1 and pend21 = 0
            // wait for the next edge of the second signal.
            if (eventos > 0)
            {
                contadorAmbos += eventos;
                txtContadorAmbos.Text = contadorAmbos.ToString();

                // Layout
                if (celdaActual < Filas * Columnas)
                {
                    // The cell just filled becomes the blinking one and celdaActual moves on by
                    // one. With Filas 3 and Columnas 4 the indices run 0 to 11, and at 12 the
                    // layout stops advancing until the batch reset sets it back to 0.
                    celdaParpadeante = celdaActual;
                    celdaActual++;
                    if (celdaParpadeante >= 0 && celdaParpadeante < Filas * Columnas)
                    {
                        // parpadeosRestantes and timerlayout drive the blink, and Invalidate
                        // repaints panelCaja with the new cell.
                        parpadeosRestantes = 10;
                        timerlayout.Start();
                    }
                    panelCaja.Invalidate();
                }

                if (Program.inspeccion == "SI" || Program.ensam_inspeccion == "SI")
                {
                    // With either inspection flag set to "SI", each counted pair fills txtCodigo
                    // with "OK" and calls Next as if a code had been entered.
                    txtCodigo.Text = "OK";
                    Next();
                }

                if (Program.snp == contadorAmbos)
                {
                    EnviarASAPConReintento(dtWorkOrder, 1, null);
                    EnviarASAPConReintento(dtWorkOrderun, 2, null);
                    contadorAmbos = 0;
                    contadorM20 = 0;
                    contadorM21 = 0;
                    txtContadorM21.Text = contadorM21.ToString();
                    txtContadorM20.Text = contadorM20.ToString();
                    txtContadorAmbos.Text = contadorAmbos.ToString();
                    celdaActual = 0;
                    chart1.Series.Clear();
                    actu_click();
                }

                // Pending counts are reduced after the batch check; the matched pairs were already
                // added to contadorAmbos above.
                pend20 -= eventos;
                pend21 -= eventos;
            }

            // Previous states are saved after every successful read, whether or not a piece was
            // counted.
            m20Anterior = m20Actual;
            m21Anterior = m21Actual;
        }
        /// <summary>
        /// Only stops the polling timer; the client and the counters stay as they are. When plcr
        /// starts it again, the next tick checks the existing connection before reading.
        /// </summary>
        private void DetenerPlcr()
        {
            if (timerplcr != null)
            {
                timerplcr.Stop();
            }
        }


        /// <summary>
        /// Runs the same two-line check as UpdateTimer_Tick behind two guards. _procesandoOrden
        /// ignores calls while a run is in progress, and _ultimoProceso enforces 60 seconds between
        /// starts. For example, a run that started 45 s ago is refused with a message, while one
        /// that started 61 s ago lets this call proceed.
        /// </summary>
        private async void actu_click()
        {
            // While a run is active the call returns silently, logging only the time since the
            // last start. The cooldown message appears only after the flag is clear.
            if (_procesandoOrden)
            {
                Console.WriteLine(DateTime.Now - _ultimoProceso);
                return; // 🚨 Ya se está ejecutando
            }

            if ((DateTime.Now - _ultimoProceso).TotalSeconds < 60)
            {
                MostrarMensajeTemporal("⚠ Ya se está procesando una orden. Espera a que termine o 1 minuto.", 2);
                return;
            }
            

            // Set before the first await, so a second click during the checks hits the guard
            // above. The finally block clears it even when a check or a dialog throws.
            _procesandoOrden = true; // Bloquear

            try
            {
                // Stamped at the start, so the 60-second count runs from the start of the checks
                // and dialogs, not from their end.
                _ultimoProceso = DateTime.Now; // Actualiza al iniciar


                string parteIzquierda = label1.Text;
                bool? resultado = await Task.Run(() => ProcesarOrden(parteIzquierda, Program.clientem));

                await Task.Delay(4000);

                // 3. Ejecutar proceso pesado en segundo plano
                string parteDerecha = label8.Text;
                bool? puedeContinuarun = await Task.Run(() => ProcesarOrdenun(parteDerecha, Program.clientem));
                Console.WriteLine("SALIENDO DE CHACAR ");
                if (resultado == false)
                {
                    DetenerPlcr();
                    var formAbierto = Application.OpenForms["dgvWO"];

                    if (formAbierto == null)
                    {
                        dgvWO formWO = new dgvWO(dtMaterials, dtWorkOrder);
                        System.Windows.Forms.Timer timerDGVWO = new System.Windows.Forms.Timer();
                        timerDGVWO.Interval = 25000; // 25 segundos
                        timerDGVWO.Tick += (tSender, tEventArgs) =>
                        {
                            formWO.Close();
                            timerDGVWO.Stop();
                        };
                        formWO.SetTimer(timerDGVWO); // Método personalizado en dgvWO

                        formWO.ShowDialog();
                    }
                    else
                    {
                        formAbierto.BringToFront();
                    }
                }
                else if (resultado == true)
                {
                    if (txtCodigo.Enabled == true)
                    {

                    }
                    else
                    {
                        MostrarMensajeTemporal("✅ Procediendo con la producción.", 2);
                    }

                    //iniciar plc
                    plcr();
                }
                else
                {
                    MostrarMensajeTemporal("ERROR DE CONEXION A INTERNET", 2);
                    Console.WriteLine("⚠️ No se procesó (null)");
                }

                // The second line is judged on its own, but a pass here restarts the controller
                // reading only when line 1 did not fail.
                if (puedeContinuarun == false)
                {
                    DetenerPlcr();
                    var formAbierto = Application.OpenForms["dgvWO"];

                    if (formAbierto == null)
                    {
                        dgvWO formWO = new dgvWO(dtMaterialsun, dtWorkOrderun);
                        System.Windows.Forms.Timer timerDGVWO = new System.Windows.Forms.Timer();
                        timerDGVWO.Interval = 25000; // 25 segundos
                        timerDGVWO.Tick += (tSender, tEventArgs) =>
                        {
                            formWO.Close();
                            timerDGVWO.Stop();
                        };
                        formWO.SetTimer(timerDGVWO); // Método personalizado en dgvWO

                        formWO.ShowDialog();
                    }
                    else
                    {
                        formAbierto.BringToFront();
                    }
                }
                else if (puedeContinuarun == true)
                {
                    if (txtCodigo.Enabled == true)
                    {

                    }
                    else
                    {
                        MostrarMensajeTemporal("✅ Procediendo con la producción.", 2);
                    }

                    //iniciar plc
                    if (resultado != false) plcr();
                }
                else
                {
                    MostrarMensajeTemporal("ERROR DE CONEXION A INTERNET", 2);
                    Console.WriteLine("⚠️ No se procesó (null)");
                }
            }
            finally
            {
                _procesandoOrden = false; // Liberar
            }
        }

        /// <summary>
        /// After the OperadorRes dialog closes, focus returns to an input. txtModelo gets it when
        /// neither txtCodigo nor txtCodigoWO is enabled, then txtCodigo when neither txtModelo nor
        /// txtCodigoWO is enabled. When both conditions hold, the second Focus call wins and
        /// txtCodigo ends up focused.
        /// </summary>
        private void btnRep_Click(object sender, EventArgs e)
        {
            OperadorRes op = new OperadorRes();
            op.ShowDialog();

            if (txtCodigo.Enabled == true || txtCodigoWO.Enabled == true)
            {

            }
            else
            {
                txtModelo.Focus();
            }

            if (txtModelo.Enabled == true || txtCodigoWO.Enabled == true)
            {

            }
            else
            {
                txtCodigo.Focus();
            }
        }

        private void wo_Click(object sender, EventArgs e)
        {
            dgvWO op = new dgvWO(dtMaterials, dtWorkOrder);
            op.ShowDialog();
        }

        private void wo1_Click(object sender, EventArgs e)
        {
            dgvWO op = new dgvWO(dtMaterialsun, dtWorkOrderun);
            op.ShowDialog();
        }



        /// <summary>
        /// Reads the label layout for one part number from the program database (Program.dbPath).
        /// Returns an empty table when nothing matches, or null after showing the error when the
        /// database cannot be read.
        /// </summary>
        private DataTable CargarDatosEtiquetaModelo(string nombreModelo)
        {
            // Opens the SQLite file at Program.dbPath. The part number is bound as a parameter
            // below, so its text never becomes part of the SQL.
            string connectionString = $"Data Source={Program.dbPath};Version=3;";

            string query = @"
    SELECT Id, Texto, dimXDato, dimYDato, tamXDato, tamYDato, Tipo, Font, FontNumber
    FROM datosEtiquetaModelo
    WHERE NumeroParteModelo = @NumeroParteModelo";
            Console.WriteLine("NUMERO RECIBIDO PARA ETIQUETA " + nombreModelo);
            using (SQLiteConnection conn = new SQLiteConnection(connectionString))
            {
                try
                {
                    conn.Open();
                    using (SQLiteCommand cmd = new SQLiteCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@NumeroParteModelo", nombreModelo);
                        SQLiteDataAdapter adapter = new SQLiteDataAdapter(cmd);
                        DataTable dt = new DataTable();
                        adapter.Fill(dt);


                        // Each returned row is echoed to the console tab-separated. A model with
                        // no rows still returns an empty DataTable.
                        foreach (DataRow row in dt.Rows)
                        {
                            foreach (DataColumn col in dt.Columns)
                            {
                                Console.Write(row[col]?.ToString() + "\t");
                            }
                            Console.WriteLine();
                        }
                        return dt;
                    }
                }
                catch (Exception ex)
                {
                    // After the error is shown, control leaves the using block and the method
                    // returns null.
                    MessageBox.Show("Error al cargar los datos de la etiqueta: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

                }
            }
            return null;
        }


        /// <summary>
        /// Prints one label on the printer named PRINTERSINGLE without a progress dialog. The page
        /// size comes from Program.ancho and Program.alto in millimetres, overridden to 40 × 15 for
        /// the two Highland areas and 30 × 15 for FRONTIER mode; FRONTIER wins when both apply
        /// because it is checked last. For the Highland areas it fetches the counter before
        /// printing and records the label with that counter afterwards.
        /// </summary>
        private async void Imprimir()
        {
            PrintDocument printDocument = new PrintDocument();
            // Cleared first so each print starts without the counter from a previous one.
            contador = "";
            printDocument.PrinterSettings.PrinterName = "PRINTERSINGLE";  // Cambia al nombre de tu impresora
            double anchoMm = 0;
            double altoMm = 0;

            anchoMm = Convert.ToDouble(Program.ancho);
            altoMm = Convert.ToDouble(Program.alto);

            if (Program.area == "HighlandOpal" || Program.area == "Highland")
            {
                anchoMm = 40;
                altoMm = 15;

                datosEtiqueta?.Rows.Clear();
                // Awaited before Print so the counter is already set when PrintLabel builds the
                // batch number from contador.
                contador = await ConsultaModelo.ObtenerContadorAsync(Program.modelo);

            }
            if (Program.modo == "FRONTIER")
            {
                datosEtiqueta?.Rows.Clear();

                anchoMm = 30;
                altoMm = 15;
            }

            // Convertir mm a unidades de 1/100 de pulgada para PaperSize
            int anchoIn = (int)(anchoMm / 25.4 * 100);
            // PaperSize takes hundredths of an inch. 40 mm gives 40 / 25.4 × 100 = 157.48,
            // truncated to 157, and 15 mm gives 59.
            int altoIn = (int)(altoMm / 25.4 * 100);

            printDocument.DefaultPageSettings.PaperSize = new PaperSize("Etiqueta", anchoIn, altoIn);
            printDocument.EndPrint += new System.Drawing.Printing.PrintEventHandler(PrintDocument_EndPrint);
            printDocument.PrintPage += new PrintPageEventHandler(PrintLabel);
            // StandardPrintController sends the job without the status dialog that the default
            // controller shows.
            printDocument.PrintController = new StandardPrintController();
            try
            {
                // Print runs synchronously, so PrintLabel and PrintDocument_EndPrint both fire
                // before it returns.
                printDocument.Print();

                if (Program.area == "HighlandOpal" || Program.area == "Highland")
                {
                    // The counter string from ObtenerContadorAsync is parsed only after the print
                    // call returns, then stored through InsertarEtiquetaAsync.
                    int contadors = int.Parse(contador);
                    await ConsultaModelo.InsertarEtiquetaAsync(Program.modelo, contadors, false);
                }

                MostrarMensajeTemporal("Etiqueta enviada correctamente a la impresora.", 2);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al imprimir la etiqueta: " + ex.Message, "Error de impresión", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Sets impresionExitosa from e.Cancel. A cancelled job shows a warning and sets false;
        /// otherwise it sets true and shows a short confirmation.
        /// </summary>
        private void PrintDocument_EndPrint(object sender, PrintEventArgs e)
        {
            if (e.Cancel)
            {
                MessageBox.Show("La impresión fue cancelada.", "Impresión cancelada", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                impresionExitosa = false;
            }
            else
            {
                // Evento de confirmación cuando la página ha sido enviada
                impresionExitosa = true;
                MostrarMensajeTemporal("La impresión se completó exitosamente.", 2);
            }
        }

        /// <summary>
        /// Draws one label page in inch units. For the Highland areas and for FRONTIER mode it
        /// rebuilds datosEtiqueta with a fixed layout in millimetres; otherwise it draws the rows
        /// datosEtiqueta already holds. Each row's position and size are converted from millimetres
        /// to inches and drawn by its Tipo as text, the current date, a QR code or a Code 128
        /// barcode.
        /// </summary>
        private void PrintLabel(object sender, PrintPageEventArgs e)
        {
            // Resolución de la impresora en puntos por milímetro
            float puntosPorMm = 8f;
            // Factor de conversión de pulgadas a milimetros
            double mmParaConversion = 25.4;


            // Puntos por pulgada
            float pointsPerInch = puntosPorMm * (float)mmParaConversion;

            // Tamaño de la etiqueta en milímetros
            double ancho = 0;
            double alto = 0;

            // Label size in millimetres from the program settings, replaced below by the fixed
            // layouts' sizes when one applies.
            ancho = Convert.ToDouble(Program.ancho);
            alto = Convert.ToDouble(Program.alto);

            if (Program.area == "HighlandOpal" || Program.area == "Highland")
            {
                ancho = 40;
                alto = 15;
                Console.WriteLine(alto);
                // A new table replaces the current one, so rows loaded for the model are not drawn
                // for this area.
                datosEtiqueta = new DataTable();


                // Calcular batchNumber (ejemplo static)
                string batchNumber = "EX1";
                DateTime now = DateTime.Now;
                // The batch is the fixed prefix, the two-digit year, the three-digit day of year,
                // the model's last character and contador. For example, day 36, a model ending in
                // 7 and counter 12 give the prefix, the year digits and then 036712.
                string yearLastTwoDigits = now.Year.ToString().Substring(2, 2);
                string dayOfYearZeros = now.DayOfYear.ToString("D3");
                string string333 = string.Empty;

                if (!string.IsNullOrEmpty(Program.modelo))
                {
                    string333 = Program.modelo.Substring(Program.modelo.Length - 1, 1);
                }

                string bath = batchNumber + yearLastTwoDigits + dayOfYearZeros + string333 + contador;
                // The QR payload joins the part number and the batch with the P and 1T markers
                // that the printed captions show.
                string su = "P" + Program.modelo + "-1T" + bath;

                // 🔹 DataTable para la nueva etiqueta de 40x15 mm


                datosEtiqueta.Columns.Add("Texto", typeof(string));
                // Values are millimetres: DimX/DimY are the top-left position, TamX/TamY the size,
                // and FontNumber the size in points. The reads below use names such as dimXDato,
                // which DataRow resolves case-insensitively when only one column matches.
                datosEtiqueta.Columns.Add("DimXDato", typeof(float));
                datosEtiqueta.Columns.Add("DimYDato", typeof(float));
                datosEtiqueta.Columns.Add("TamXDato", typeof(float));
                datosEtiqueta.Columns.Add("TamYDato", typeof(float));
                datosEtiqueta.Columns.Add("Tipo", typeof(string));
                datosEtiqueta.Columns.Add("Font", typeof(string));
                datosEtiqueta.Columns.Add("FontNumber", typeof(float));

                // Agregar QR
                datosEtiqueta.Rows.Add(su, 1.5, 3.5, 10, 10, "QR", "Arial Narrow", 5.3);

                // Agregar textos
                datosEtiqueta.Rows.Add("Part Number (P):", 13.2, 1.4, 9.4, 1.9, "TEXTO", "Arial Narrow", 4.2);
                datosEtiqueta.Rows.Add(Program.modelo, 13.2, 3.1, 4.2, 2.2, "TEXTO", "Arial Narrow", 5.3);

                datosEtiqueta.Rows.Add("Batch Number (1T):", 13.2, 5.5, 10.8, 1.9, "TEXTO", "Arial Narrow", 4.2);
                datosEtiqueta.Rows.Add(bath, 13.2, 7.6, 4.2, 2.2, "TEXTO", "Arial Narrow", 5.3);

                datosEtiqueta.Rows.Add("Part Description:", 13.2, 9.9, 8.9, 1.9, "TEXTO", "Arial Narrow", 4.2);

                float xx = 13.1f;
                float ff = 40;
                float ss = 5.3f;
                float s4 = 3.8f;
                float s5 = 3.73f;

                string description333 = ConsultaModelo.ObtenerDescripcionLabel(Program.modelo);
                
                float ss1 = ss;

                // Long descriptions shrink and shift left. Over 27 characters the size becomes 3.8
                // and x becomes 12.8; over 38 both rules apply, giving size 3.73 and x 12.6.
                if (description333.Length > 27) { ss1 = s4; xx = xx - 0.3f; }
                if (description333.Length > 38) { ss1 = s5; xx = xx - 0.2f; }
                

                datosEtiqueta.Rows.Add(description333, xx, 12, ff, 2.2, "TEXTO", "Arial Narrow", ss1);

            }




            // Checked after the area layout, so FRONTIER replaces that table and size when both
            // match.
            if (Program.modo == "FRONTIER")
            {

                ancho = 30;
                alto = 15;
                datosEtiqueta = new DataTable();


                // The model is split after its fifth character, so it needs at least five
                // characters. For example, ABCDE123 prints as ABCDE 123, and the QR appends + and
                // today's date as MM/dd/yyyy.
                datosEtiqueta.Columns.Add("Texto", typeof(string));
                datosEtiqueta.Columns.Add("DimXDato", typeof(float));
                datosEtiqueta.Columns.Add("DimYDato", typeof(float));
                datosEtiqueta.Columns.Add("TamXDato", typeof(float));
                datosEtiqueta.Columns.Add("TamYDato", typeof(float));
                datosEtiqueta.Columns.Add("Tipo", typeof(string));
                datosEtiqueta.Columns.Add("Font", typeof(string));
                datosEtiqueta.Columns.Add("FontNumber", typeof(float));

                // Obtener modelo
                string modeloo = Program.modelo;


                // Obtener fecha actual en formato MM/dd/yyyy
                string fechaActual = DateTime.Now.ToString("MM/dd/yyyy");
                // Texto para QR: Modelo (primeros 5) + espacio + resto de letras + fecha
                string textoQR = modeloo.Substring(0, 5) + " " + modeloo.Substring(5) + "+" + fechaActual;

                // Texto principal: modelo con espacio
                string textoPrincipal = modeloo.Substring(0, 5) + " " + modeloo.Substring(5);

                // Agregar QR (ajusta posición y tamaño como quieras)
                datosEtiqueta.Rows.Add(textoQR, 20.4, 6.6, 7.1, 7.1, "QR", "Arial", 0.34);

                // Agregar texto principal centrado y en negrita (ajusta font y tamaño en renderizado)
                datosEtiqueta.Rows.Add("FIN INST-D ASSY", 2.1, 2.7, 20.1, 3.9, "TEXTO", "ZEBRA Swiss Unicode", 7.1);

                // Agregar texto principal centrado y en negrita (ajusta font y tamaño en renderizado)
                datosEtiqueta.Rows.Add(textoPrincipal, 2.1, 5.8, 15.9, 4.1, "TEXTO", "ZEBRA Swiss Unicode", 7.6);

                // Agregar fecha debajo (ajusta posición y estilo)
                datosEtiqueta.Rows.Add(fechaActual, 2.1, 8.5, 11.6, 4.1, "TEXTO", "ZEBRA Swiss Unicode", 7.6);


            }


            // Label size in inches to match the Inch page unit; 40 × 15 mm is about 1.575 × 0.591.
            float anchuraEtiquetaPuntos = (float)(ancho / mmParaConversion);
            float alturaEtiquetaPuntos = (float)(alto / mmParaConversion);
            Graphics graphics = e.Graphics;
            graphics.PageUnit = GraphicsUnit.Inch;

            graphics.FillRectangle(Brushes.White, 0, 0, anchuraEtiquetaPuntos, alturaEtiquetaPuntos);
            graphics.DrawRectangle(Pens.White, 0, 0, anchuraEtiquetaPuntos, alturaEtiquetaPuntos);

            // Millimetre-to-inch factor applied to every coordinate below.
            float je = 1.0f / (float)25.4;

            if (Program.area == "HighlandOpal" || Program.area == "Highland")
            {
                //POSISIONAR IMAGEN
                float xecenter = 27.8f;
                float yecenter = 1.8f;
                float wpr = 10.5f;
                float hpr = 10.4f;
                Image imagen = Properties.Resources.PRIVIBEX;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                // The logo box is 27.8, 1.8 mm at the top-left and 10.5 × 10.4 mm in size,
                // converted to inches. It is drawn with high-quality scaling before the rows.
                graphics.DrawImage(imagen, (xecenter * je), (yecenter * je), (wpr * je), (hpr * je));

            }


            //Recorrer los datos de la etiqueta y agregarlos
            foreach (System.Data.DataRow row in datosEtiqueta.Rows)
            {
                string texto = row["Texto"] as string;

                float dimX = Convert.ToSingle(row["dimXDato"]) * je;
                float dimY = Convert.ToSingle(row["dimYDato"]) * je;
                float tamX = Convert.ToSingle(row["tamXDato"]) * je;
                float tamY = Convert.ToSingle(row["tamYDato"]) * je;

                string Tipo = row["Tipo"].ToString();
                string fuente = row["Font"] as string;
                float? tama = row["FontNumber"] == DBNull.Value ? (float?)null : Convert.ToSingle(row["FontNumber"]);


                // Obtener y normalizar ángulo
                float angle = 0f;
                // Rotation applies only when the table has an angle column. Negative angles are
                // normalised; for example, -90 % 360 is -90, which becomes 270.
                if (row.Table.Columns.Contains("angle") && row["angle"] != DBNull.Value)
                {
                    angle = Convert.ToSingle(row["angle"]) % 360;
                    if (angle < 0) angle += 360;
                }


                // --- Aplicar rotación y traslación ---
                var state = graphics.Save();

                // Rotation is about the element's top-left corner. The Save and Restore around
                // each row keep one row's transform from carrying into the next.
                if (angle != 0)
                {
                    float originX = dimX;
                    float originY = dimY;
                    graphics.TranslateTransform(originX, originY);
                    graphics.RotateTransform(angle);
                    graphics.TranslateTransform(-originX, -originY);
                }


                switch (Tipo)
                {

                    case "TEXTO":
                        // Font size is in points regardless of the inch page unit. A missing font
                        // name or size falls back to Arial or 8, and text is always bold.
                        using (Font font = new Font(fuente ?? "Arial", tama ?? 8, FontStyle.Bold, GraphicsUnit.Point))
                        {
                            graphics.DrawString(texto, font, Brushes.Black, dimX, dimY);
                        }

                        break;

                    case "FECHA":
                        // FECHA ignores the row's text and prints today's date as yyyyMMdd.
                        string textofecha = DateTime.Now.ToString("yyyyMMdd");
                        using (Font fuentefecha = new Font(fuente ?? "Arial", tama ?? 8, FontStyle.Bold, GraphicsUnit.Point))
                        {
                            graphics.DrawString(textofecha, fuentefecha, Brushes.Black, dimX, dimY);
                        }
                        break;

                    case "QR":
                        // The bitmap from GenerateQRCode is scaled to tamX × tamY inches and
                        // disposed after drawing. A Tipo other than the four cases draws nothing.
                        using (Bitmap qrImage = GenerateQRCode(texto))
                        {
                            graphics.DrawImage(qrImage, dimX, dimY, tamX, tamY);
                        }
                        break;


                    // Bitmap size uses 8 dots per mm, or 203.2 per inch. A 25.4 mm wide element is
                    // 1 inch after conversion, so it becomes a 203-pixel-wide barcode before
                    // DrawImage scales it.
                    case "BARCODE":
                        BarcodeWriter barcodeWriter = new BarcodeWriter
                        {
                            Format = BarcodeFormat.CODE_128,
                            Options = new ZXing.Common.EncodingOptions
                            {
                                Width = (int)(tamX * pointsPerInch),
                                Height = (int)(tamY * pointsPerInch),
                                Margin = 0,
                                PureBarcode = true
                            }
                        };
                        using (Bitmap barcodeImage = barcodeWriter.Write(texto))
                        {
                            graphics.DrawImage(barcodeImage, dimX, dimY, tamX, tamY);
                        }
                        break;
                }
                graphics.Restore(state);


            }
        }



        /// <summary>
        /// Renders the QR code at 300 × 300 pixels with no quiet zone, error correction level H and
        /// UTF-8 text. It then resamples the code to a 131-pixel square and disposes the large one.
        /// The caller owns the returned bitmap, and DrawImage sets the final printed size.
        /// </summary>
        private static Bitmap GenerateQRCode(string data)
        {
            ZXing.Common.EncodingOptions options = new ZXing.Common.EncodingOptions
            {
                Width = 300,         // 💡 2. Render grande (antes de redimensionar)
                Height = 300,
                Margin = 0,
                PureBarcode = true
            };
            options.Hints.Add(ZXing.EncodeHintType.ERROR_CORRECTION, ZXing.QrCode.Internal.ErrorCorrectionLevel.H);
            options.Hints.Add(ZXing.EncodeHintType.CHARACTER_SET, "UTF-8");

            ZXing.BarcodeWriter writer = new ZXing.BarcodeWriter
            {
                Format = BarcodeFormat.QR_CODE,
                Options = options
            };

            Bitmap qrImage = writer.Write(data);

            int tamañoReducido = 131; // 👈 ajustalo a gusto
            Bitmap mini = new Bitmap(qrImage, new Size(tamañoReducido, tamañoReducido));

            // Limpieza
            qrImage.Dispose();

            return mini;


        }

        /// <summary>
        /// Stops timerArduino when it exists; a null timer is skipped with no message.
        /// </summary>
        public void DetenerTemporizador()
        {
            if (timerArduino != null)
            {
                timerArduino.Stop(); // Detiene el temporizador
                Console.WriteLine("Temporizador detenido.");
            }
        }
        /// <summary>
        /// Queries WMI Win32_PnPEntity for a device whose name contains either of two fixed
        /// substrings and returns the COM port from inside the name's parentheses. The first
        /// matching device with a port wins, and the method returns null when none matches.
        /// </summary>
        public static string GetCH340PortName()
        {
            string deviceNameToFind = "USB-SERIAL CH340";
            string deviceNameToFindS = "Arduino Uno"; // Este es el nombre del dispositivo que estás buscando

            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity"))
            {
                foreach (ManagementBaseObject device in searcher.Get())
                {
                    string deviceName = device["Name"]?.ToString();

                    // Si alguno de los dispositivos coincide (ya sea "USB-SERIAL CH340" o "Arduino Uno")
                    if (!string.IsNullOrEmpty(deviceName) && (deviceName.Contains(deviceNameToFind) || deviceName.Contains(deviceNameToFindS)))
                    {
                        // For "X (COM12)" the start index is 2 and the closing parenthesis is at
                        // 8. Substring then starts at 3 with length 8 - 2 - 1 = 5, giving COM12.
                        int comPortStartIndex = deviceName.IndexOf("(COM");
                        if (comPortStartIndex >= 0)
                        {
                            int comPortEndIndex = deviceName.IndexOf(")", comPortStartIndex);
                            return deviceName.Substring(comPortStartIndex + 1, comPortEndIndex - comPortStartIndex - 1);
                        }
                    }
                }
            }

            return null; // Si no encuentra el puerto, retorna null
        }

        private void tooleliminar_Click(object sender, EventArgs e)
        {
            // The supervisor dialog sets Program.cambio, and only "SI" leads to the password
            // prompt.
            ModeloCambio logInd = new ModeloCambio("Nomina de Supervisor para eliminar registros wor", 0);
            logInd.ShowDialog();
            if (Program.cambio == "SI")
            {
                using (var passForm = new FrmPassword())
                {
                    if (passForm.ShowDialog() == DialogResult.OK)
                    { // Verificar la contraseña
                        // The password is compared with RecordDeletePassword from AppSettings. A
                        // mismatch shows an error and returns, and cancelling the prompt returns
                        // as well.
                        if (passForm.Password != System.Configuration.ConfigurationManager.AppSettings["RecordDeletePassword"]) { MessageBox.Show("Contraseña incorrecta. No se agregará el modelo.", "Error de autenticación", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
                    }
                    else { return; }
                }
            }
        }


    }
}
