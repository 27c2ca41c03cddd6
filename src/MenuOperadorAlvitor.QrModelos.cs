/*
 * Drives the operator screen's model selection, run reset and saving of report rows.
 * MostrarQRCodigosDeModelos lays out one scannable QR tile per model returned by ConsultaModelo,
 * and Next turns the text in txtCodigo into a defect entry and re-charts the defects.
 * btnIngeniero_Click and ResetearPrograma clear form fields, Program-wide globals, timers, the
 * serial port and the charts. The first returns the form to its state before Iniciar once a
 * supervisor approves, and the second ends by closing the form. The insert methods collect
 * inserted report ids in the shared idsInsertados list, which ActualizarWorkOrderSQLAsync
 * consumes, so rows must be inserted before their work order can be set. Database failures are
 * written to a log file by EscribirLogErrorAsync instead of being thrown.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BelreVex.Classes_Modelo_labels;
using BelreVex.Operador;
using ZXing;
using ZXing.Common;


namespace BelreVex
{

    public partial class MenuOperadorAlvitor : Classes_Modelo_labels.BaseScaledForm
    {

        /// <summary>
        /// Rebuilds panelQR on every call. Each model gets one tile with its QR image, its name
        /// and, in FINES mode, an LED line, and tiles flow left to right and wrap into rows. The
        /// method also moves panelQR onto the form itself, sets its height to fit the rows used and
        /// shows it.
        /// </summary>
        private void MostrarQRCodigosDeModelos()
        {
            // Clearing first keeps repeated calls from stacking a new set of tiles on top of the
            // previous ones.
            panelQR.Controls.Clear();

            // The list is flat: each model takes three consecutive entries, read below as model,
            // press and side, so its count must be a multiple of three or the loop indexes past
            // the end of the list.
            List<string> datosModelo = ConsultaModelo.ObtenerModelosDesdeSQLite();

            Console.WriteLine("GENERANDO QR AYUDA");

            // 1) Agrupar los datos en tuplas para ordenar por Prensa
            //    Suponiendo que ObtenerModelosDesdeSQLite() te devuelve
            //    datosModelo en bloques de 3 (Modelo, Prensa, TipoFin),
            //    convertimos a lista de tuplas:
            List<(string Modelo, string Prensa, string Side)> modelosAgrupados = new List<(string, string, string)>();
            // Steps by three; for example six entries give two tuples, built from entries 0-2 and
            // 3-5.
            for (int i = 0; i < datosModelo.Count; i += 3)
            {
                modelosAgrupados.Add((datosModelo[i], datosModelo[i + 1], datosModelo[i + 2]));
            }
            // 2) Separar: primero los que tienen prensa, luego los que no
            var modelosOrdenados = modelosAgrupados
                .OrderByDescending(p => !string.IsNullOrEmpty(p.Prensa))
                .ToList();

            // Asegúrate de que panelQR no esté dentro de panelDefectos
            if (panelQR.Parent != this)
            {
                // Re-parenting panelQR from panelDefectos to the form lets it show even while
                // panelDefectos is hidden, and BringToFront keeps it above the form's other
                // controls.
                panelDefectos.Controls.Remove(panelQR);
                this.Controls.Add(panelQR); // Agrégalo directamente al Form
                panelQR.BringToFront(); // Traer al frente
            }
            // Scrolling is off; instead the panel's own height is set at the end of the method to
            // fit all rows.
            panelQR.AutoScroll = false;

            // Configurar el texto en blanco y centrarlo
            Label instructionLabel = new Label
            {
                Text = "Escanea el QR del número de parte a producir para empezar",
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Font = new System.Drawing.Font("Segoe UI", 26, System.Drawing.FontStyle.Bold),
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Size = new System.Drawing.Size(panelQR.Width, 60),
                Location = new System.Drawing.Point(0, 0)
            };
            // The instruction label spans the panel's current width and ends at y 60, so the first
            // row of tiles starts at y 80.
            panelQR.Controls.Add(instructionLabel);

            // Ajustar las posiciones para que no se encimen:
            // El QR se posiciona debajo del instructionLabel
            int xOffset = 20, yOffset = instructionLabel.Bottom + 20, xSpacing = 70, ySpacing = 60,
                qrWidth = 180, qrHeight = 180, labelHeight = 50, sideLabelHeight = 40, paddingWidth = 40;

            // 3) Recorrer la lista ya ordenada
            foreach (var modeloTuple in modelosOrdenados)
            {
                // OrderByDescending on a bool sorts true before false and LINQ ordering is stable,
                // so models with a press come first and each group keeps the order the list
                // returned.
                string modelo = modeloTuple.Modelo;
                // A non-empty press value is what the FINES side label below reports as having an
                // LED.
                bool tienePrensa = !string.IsNullOrEmpty(modeloTuple.Prensa);
                // For a model ABC the QR encodes ABC$, while the name label below shows ABC, so
                // the scanned text ends in "$".
                string modeloFormatted = modelo + "$"; // Para el QR, mantenemos el "$"

                // Generar el QR
                var writer = new BarcodeWriter
                {
                    Format = BarcodeFormat.QR_CODE,
                    Options = new EncodingOptions
                    {
                        Height = qrHeight,
                        Width = qrWidth,
                        Margin = 1
                    }
                };
                // A new writer per model renders a 180 by 180 bitmap with a margin of 1; the
                // PictureBox stretches it into a box of the same size.
                var qrCode = writer.Write(modeloFormatted);

                // Crear el panel para contener el QR y el texto
                Panel qrPanel = new Panel
                {
                    Size = new System.Drawing.Size(qrWidth + paddingWidth, qrHeight + labelHeight + sideLabelHeight),
                    Location = new System.Drawing.Point(xOffset, yOffset),
                    BackColor = Color.Transparent
                };

                // Agregar el código QR
                PictureBox qrPictureBox = new PictureBox
                {
                    Image = qrCode,
                    Size = new System.Drawing.Size(qrWidth, qrHeight),
                    SizeMode = PictureBoxSizeMode.StretchImage,
                    Location = new System.Drawing.Point(0, 0)
                };
                // Each tile is 220 px wide (180 QR plus 40 padding) and 270 px tall (180 QR, 50
                // name, 40 side label); the 40 px side band is reserved even when no side label is
                // added.
                qrPanel.Controls.Add(qrPictureBox);

                // Crear un Label para el número del modelo
                Label modelLabel = new Label
                {
                    Text = modelo,  // aquí SIN el "$"
                    ForeColor = Color.White,
                    BackColor = Color.Transparent,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = new System.Drawing.Font("Segoe UI", 14, FontStyle.Bold),
                    Size = new System.Drawing.Size(qrWidth + paddingWidth, labelHeight),
                    Location = new System.Drawing.Point(0, qrHeight),
                    AutoSize = false
                };
                // The handler draws over the label's client area: it fills a dark band, draws the
                // text four times shifted by one pixel, then once at the origin. Because drawing
                // starts at fixed coordinates, the text sits at the top-left and TextAlign does
                // not position it.
                modelLabel.Paint += (s, e) =>
                {
                    // Activamos antialiasing de texto (opcional, pero a veces ayuda a render más claro)
                    e.Graphics.TextRenderingHint =
                        System.Drawing.Text.TextRenderingHint.AntiAlias;

                    // 1) Pintar fondo
                    using (SolidBrush bg = new SolidBrush(Color.FromArgb(60, 60, 60)))
                    {
                        // Filling the whole client rectangle with RGB 60,60,60 gives the label its
                        // visible background, since its BackColor is Transparent.
                        e.Graphics.FillRectangle(bg, modelLabel.ClientRectangle);
                    }

                    // 2) Preparar texto y fuente
                    var text = modelLabel.Text;
                    // This font copies the family, size and style of the label's own font, so it
                    // matches the label's 14 pt bold rather than adding weight.
                    using (var whiteBrush = new SolidBrush(Color.White))
                    using (var boldFont = new Font(modelLabel.Font.FontFamily, modelLabel.Font.Size, modelLabel.Font.Style))
                    {
                        // 3a) Dibujar el contorno: lo hacemos pintando el texto en varios offsets
                        //     Ejemplo: ±1 px en X y ±1 px en Y (left, right, top, bottom)
                        e.Graphics.DrawString(text, boldFont, whiteBrush, -1, 0);
                        e.Graphics.DrawString(text, boldFont, whiteBrush, 1, 0);
                        e.Graphics.DrawString(text, boldFont, whiteBrush, 0, -1);
                        e.Graphics.DrawString(text, boldFont, whiteBrush, 0, 1);
                    }

                    // 3b) Por último, pintar el texto con la fuente original
                    using (var textBrush = new SolidBrush(modelLabel.ForeColor))
                    {
                        // ForeColor is white, so the outline passes and this final pass share one
                        // color and read as slightly thicker white text on the grey band.
                        e.Graphics.DrawString(text, modelLabel.Font, textBrush, 0, 0);
                    }
                };
                qrPanel.Controls.Add(modelLabel);


                // Etiqueta para TipoFin (FinB o FinA) si es FINES
                if (Program.modo == "FINES" && (modeloTuple.Side == "FinB" || modeloTuple.Side == "FinA"))
                {
                    // -- Label con "SI/NO tiene LED" --
                    Label sideLabel = new Label
                    {
                        Text = tienePrensa ? "SI tiene LED" : "No LED/No corte Laser",
                        ForeColor = tienePrensa ? Color.Chartreuse : Color.Red,
                        BackColor = Color.Transparent,
                        TextAlign = ContentAlignment.MiddleCenter,
                        Font = new System.Drawing.Font("Segoe UI", 16, System.Drawing.FontStyle.Italic),
                        Size = new System.Drawing.Size(qrWidth + paddingWidth, sideLabelHeight),
                        Location = new System.Drawing.Point(0, qrHeight + labelHeight),
                        AutoSize = false
                    };

                    // Added only in FINES mode for FinB or FinA models: with a press it reads in
                    // chartreuse as having an LED, otherwise in red. It is painted the same way as
                    // the name label.
                    sideLabel.Paint += (s, e) =>
                    {
                        e.Graphics.TextRenderingHint =
                            System.Drawing.Text.TextRenderingHint.AntiAlias;

                        // 1) Pintar fondo
                        using (SolidBrush bg = new SolidBrush(Color.FromArgb(60, 60, 60)))
                        {
                            e.Graphics.FillRectangle(bg, sideLabel.ClientRectangle);
                        }

                        // 2) Dibujar texto con contorno
                        var text = sideLabel.Text;
                        using (var whiteBrush = new SolidBrush(Color.White))
                        using (var boldFont = new Font(sideLabel.Font.FontFamily, sideLabel.Font.Size, sideLabel.Font.Style))
                        {
                            // Contorno ±1px
                            e.Graphics.DrawString(text, boldFont, whiteBrush, -1, 0);
                            e.Graphics.DrawString(text, boldFont, whiteBrush, 1, 0);
                            e.Graphics.DrawString(text, boldFont, whiteBrush, 0, -1);
                            e.Graphics.DrawString(text, boldFont, whiteBrush, 0, 1);
                        }
                        // 3) Texto final con color original (SI tiene => Chartreuse, NO => Red)
                        using (var textBrush = new SolidBrush(sideLabel.ForeColor))
                        {
                            // This colored pass at the origin lands on top of the four white
                            // offset passes, which leaves a white edge around the chartreuse or
                            // red text.
                            e.Graphics.DrawString(text, sideLabel.Font, textBrush, 0, 0);
                        }
                    };

                    qrPanel.Controls.Add(sideLabel);
                }


                // Añadir el panel al panelQR
                panelQR.Controls.Add(qrPanel);

                // Actualiza la posición para el siguiente QR
                xOffset += qrPanel.Width + xSpacing;
                // Checks the already advanced offset. On a 1000 px panel, tiles start at x 20, 310
                // and 600; the next x would be 890, and 890 + 220 exceeds 1000, so x returns to 20
                // and y grows by 330 (270 + 60).
                if (xOffset + qrPanel.Width > panelQR.Width)
                {
                    xOffset = 20; // Reiniciar en la siguiente fila
                    yOffset += qrPanel.Height + ySpacing;
                }
            }

            // Ajuste de altura del panelQR
            panelQR.Height = yOffset + (qrHeight + labelHeight + sideLabelHeight);
            // The height set just above is the top of the last row plus one tile height, for
            // example 80 + 270 = 350 for a single row.
            panelQR.Visible = true;
        }







        /// <summary>
        /// Records the text in txtCodigo as one defect, updates the NG count label and the defect
        /// chart, and always returns focus to txtCodigo; empty text records nothing.
        /// </summary>
        private void Next()
        {

            if (txtCodigo.Text != "")
            {
                // Obtener la fecha y hora actual
                fecha = DateTime.Now.ToString("yyyy-MM-dd");
                hora = DateTime.Now.ToString("HH:mm");

                // Incrementar el contador y agregar registro a la lista de defectos
                def = def + 1;

                // def is incremented before use, so ids run 1, 2, 3 within a run until a reset
                // sets def back to 0. NumSerie is taken from Program.descripcion, and LineaPintura
                // is a fixed value.
                registrosDefectos.Add(new RegistroDefecto
                {
                    Id = def,
                    NumSerie = Program.descripcion,
                    Fecha = fecha,
                    Hora = hora,
                    Defecto = txtCodigo.Text,
                    LineaPintura = "Linea 2",
                });



                // Actualizar la etiqueta del número de defectos
                label3.Text = def.ToString();

                // numserie, fecha and hora are cleared after use, so the next record starts with
                // no scanned code and takes fresh time stamps.
                numserie = ""; // Iniciar sin QR grabado



                fecha = "";
                hora = "";


                // con is only displayed here, not changed.
                lblContador.Text = "Contador: " + con.ToString();
                // Registrar el tiempo actual (cuando ocurre un nuevo registro)
                lastRegisterTime = System.DateTime.Now;

            


                // Limpia el cuadro de texto del código
                txtCodigo.Text = "";


                // GraficarDefectos takes a list of object, so the typed records are cast, and the
                // full list is passed on every call, not just the new entry.
                var reportesDefectos = registrosDefectos.Select(x => (object)x).ToList();

                // Llamar al método para graficar los defectos
                defectoManager.GraficarDefectos(chart1, reportesDefectos, labelNG: label3);
                txtCodigo.Clear();


            }

            // Foco de nuevo en txtCodigo
            txtCodigo.Focus();

        }



        /// <summary>
        /// Acts only while a run is active, which the disabled start button marks. Timers stop
        /// before the modal supervisor dialog so they don't fire while it waits. If the dialog
        /// leaves Program.cambio at "SI", the form, globals, timers, serial port and charts are
        /// cleared back to the state before Iniciar without closing the form.
        /// </summary>
        private void btnIngeniero_Click(object sender, EventArgs e)
        {
            if (!this.btnIniciar.Enabled)
            {


                timerCodigo.Stop();
                timerFoto.Stop();



                ModeloCambio cambio = new ModeloCambio("No de Nomina de Supervisor para reiniciar",0);
                cambio.ShowDialog();

                // ModeloCambio reports approval through the global Program.cambio rather than a
                // dialog result; the value is reset to "" further down so a later check needs a
                // new approval.
                if (Program.cambio == "SI")
                {
                    hora = "";
                    id = "";
                    fecha = "";




                    // Nulling the field after Close means later null checks treat the zone form as
                    // gone.
                    if (formZona != null)
                    {
                        formZona.Close();
                        formZona = null; // Liberar la referencia
                    }

                    Program.clientem = "";

                    con = 0;
                    lblContador.Text = "Contador: " + con.ToString();
                    picModelo.Image = null; // 🔥 Limpia la imagen en PictureBox
                    Program.imagenModelo = null; // 🔥 Borra la imagen en memoria


                    Program.modelo = "";

                    Program.snp = 0;
                    Program.lote = "";
                    LimpiarQR();

                    //Tomamos y limpiamoms valores
                    Program.cambio = "";
                    Program.area = "";

                    Program.descripcion = "";

              
                    ban = true;

                    if (datosEtiqueta != null)
                        datosEtiqueta.Clear();

                    Program.alto = 0;
                    Program.ancho = 0;
                    label9.Visible = false;
                    labelSNP.Text = "SNP: " + Program.snp.ToString();
                    timerCodigo.Stop();
                    timerFoto.Stop();

                    listHistorial.Items.Clear();

                    txtModelo.Focus();
                    txtModelo.Select();

                    registrosTemporales.Clear();



                    txtCodigo.Text = "";
                    // Leaves the screen waiting for a new model: code entry is off, and the start
                    // button and model box are on.
                    txtCodigo.Enabled = false;
                    btnIniciar.Enabled = true;

                    txtModelo.Enabled = true;
                    txtModelo.Text = "";
                    labelWO.Visible = false;

                    txtModelo.Focus();
                    // The QR tile panel comes back only for a single label without COM, or in
                    // FINES mode.
                    if((Program.labelsingle=="SI"&&Program.COM=="NO")|| Program.modo == "FINES")
                    {
                        panelQR.Visible = true;
                    }
                 
                    txtCodigoWO.Visible = false;
                    txtWO.Visible = false;
                    txtModelo.Select();

                    // Limpiar el contenido del chart
                    defectoManager.LimpiarChart(chart1);
                    this.debeDibujar = false;

                    refreshbtn.Enabled = false;
                    celdaActual = 0;
                    comboBoxModelos.Enabled = true;
                    DetenerTemporizador();


                    // 🔹 Cerrar el puerto si está abierto
                    if (puerto != null && puerto.IsOpen)
                    {
                        puerto.Close();
                        Console.WriteLine("Puerto cerrado correctamente.");
                    }
                    //updateTimer停止
                    if (updateTimer != null)
                    {
                        updateTimer.Stop();
                    }

                    // Inspection modes also hide the defect chart and panel, zero the three
                    // counters, clear the defect records and disable both print buttons.
                    if (Program.inspeccion == "SI" || Program.ensam_inspeccion == "SI")
                    {
                        chart1.Visible = false;
                        panelDefectos.Visible = false;
                        label3.Text = "0";
                        label16.Text = "0";
                        label18.Text = "0";
                        chart1.Series.Clear(); ; // Limpia las series
                        registrosDefectos.Clear();

                        imp.Enabled = false;
                        impresionbtn.Enabled = false;
                    }

                    Filas = 0;
                    Columnas = 0;
                    debeDibujar = false;
                    def = 0;
                    Console.WriteLine(con);
                    if (dtWorkOrder != null)
                        dtWorkOrder.Clear();

                    if (dtMaterials != null)
                        dtMaterials.Clear();

                    wo.Enabled = false;
                    wo1.Enabled = false;

                    DetenerPlcr();

                    // The null-conditional Stop tolerates a missing timer, and nulling the field
                    // drops the reference to it.
                    _timerReintento?.Stop();
                    _timerReintento = null;

                 

                    DetenerActualizador();

                    // Invalidate asks panelCaja to repaint now that Filas, Columnas and
                    // debeDibujar have been cleared.
                    panelCaja.Invalidate();



                
                }
          
            
            
            }
        }

        /// <summary>
        /// Ends the program. With a run active it first needs supervisor approval through
        /// ModeloCambio, then clears run data, timers, port, charts and globals and closes the
        /// form. With no run active it does a similar clean-up without asking and closes. If
        /// approval is not given, nothing changes except that the two timers are stopped.
        /// </summary>
        private void ResetearPrograma()
        {
            if (!this.btnIniciar.Enabled)
            {
               // Timers stop before the dialog so they can't fire while it waits for input.
               timerCodigo.Stop();
                timerFoto.Stop();

                ModeloCambio cambio = new ModeloCambio("No de Nomina de supervisor para cerrar",0);
                cambio.ShowDialog();


                if (Program.cambio == "SI")
                {
                    Program.descripcion = "";
                    if (formZona != null)
                    {
                        formZona.Close();
                        formZona = null; // Liberar la referencia
                    }
                    con = 0;
                    if (dtWorkOrder != null)
                        dtWorkOrder.Clear();

                    if (dtMaterials != null)
                        dtMaterials.Clear();
                    hora = "";
                    refreshbtn.Enabled = false;
                    DetenerActualizador();
                    if (updateTimer != null)
                    {
                        updateTimer.Stop();
                    }

                    if (defectoManager != null)
                    {
                        defectoManager.LimpiarChart(chart1);
                    }
                    LimpiarQR();
                    DetenerPlcr();
                    _timerReintento?.Stop();
                    _timerReintento = null;


                    Program.lote = "";
                    comboBoxModelos.Enabled = false;
                    DetenerTemporizador();




                    // 🔹 Cerrar el puerto si está abierto
                    if (puerto != null && puerto.IsOpen)
                    {
                        puerto.Close();
                        Console.WriteLine("Puerto cerrado correctamente.");
                    }


                    id = "";
                    fecha = "";

                    if (Program.inspeccion == "SI" || Program.ensam_inspeccion == "SI")
                    {
                        chart1.Visible = false;
                        panelDefectos.Visible = false;
                        label3.Text = "0";
                        label16.Text = "0";
                        label18.Text = "0";
                        label10.Visible = false;
                        chart1.Series.Clear();
                        registrosDefectos.Clear();
                        
                      imp.Enabled = false;
                    impresionbtn.Enabled = false;
                   }

                    ban = true;

                    if (datosEtiqueta != null)
                        datosEtiqueta.Clear();

                    Program.alto = 0;
                    Program.ancho = 0;
                    Filas = 0;
                    Columnas = 0;
                    debeDibujar = false;
                    chart1.Series.Clear(); // Limpia las series
                    registrosDefectos.Clear();
                    def = 0;
                    Program.nombre = "";
                    Program.modelo = "";
                  
                    Program.nomina = "";
                    Program.snp = 0;
                    Program.cambio = "";
                    Program.clientem = "";
                    Program.area = "";
                    picModelo.Image = null; // 🔥 Limpia la imagen en PictureBox
                    Program.imagenModelo = null; // 🔥 Borra la imagen en memoria
                    timerCodigo.Stop();
                    wo.Enabled = false;
                    wo1.Enabled = false;
                    timerFoto.Stop();
           

                    listHistorial.Items.Clear();

                    if (defectoManager != null)
                    {
                        defectoManager.LimpiarChart(chart1);
                    }


                    LimpiarQR();


                    btnIniciar.Enabled = true;
                    // Process.Close on each entry only releases this program's handles to those
                    // Process objects; it does not end any of the processes.
                    Process[] procesos = Process.GetProcesses();
                    Console.WriteLine(con);
                    foreach (Process proceso in procesos)
                    {
                        // Libera los recursos asociados a cada proceso
                        proceso.Close();
                    }
                    //para cerrar todo
                    Close();
                }
            }

            // Taken when no run is active: the same clean-up runs without asking for approval,
            // followed by closing the form.
            if(btnIniciar.Enabled)
            {
                if (formZona != null)
                {
                    formZona.Close();
                    formZona = null; // Liberar la referencia
                }
                DetenerPlcr();
                _timerReintento?.Stop();
                _timerReintento = null;
                DetenerTemporizador();
                DetenerActualizador();



                // 🔹 Cerrar el puerto si está abierto
                if (puerto != null && puerto.IsOpen)
                {
                    puerto.Close();
                    Console.WriteLine("Puerto cerrado correctamente.");
                }
                Filas = 0;
                Columnas = 0;
                debeDibujar = false;
                comboBoxModelos.Enabled = false;
                con = 0;
             
                hora = "";
                id = "";
                fecha = "";
                Program.lote = "";
                refreshbtn.Enabled = false;

                Program.nombre = "";
                Program.modelo = "";
                Program.nomina = "";
                Program.clientem = "";
                Program.snp = 0;
                Program.area = "";
                
                ban = true;

                if (datosEtiqueta != null)
                    datosEtiqueta.Clear();

                Program.alto = 0;
                Program.descripcion = "";
                Program.ancho = 0;
                picModelo.Image = null; // 🔥 Limpia la imagen en PictureBox

                if (defectoManager != null)
                {
                    defectoManager.LimpiarChart(chart1);
                }

                if (updateTimer != null)
                {
                    updateTimer.Stop();
                }

                if (Program.inspeccion == "SI" || Program.ensam_inspeccion == "SI")
                {
                    
                    chart1.Visible = false;
                    panelDefectos.Visible = false;
                    label3.Text = "0";
                    label16.Text = "0";
                    label18.Text = "0";
                    chart1.Series.Clear(); ; // Limpia las series
                    registrosDefectos.Clear();
                    label10.Visible = false;
                    imp.Enabled = false;
                    impresionbtn.Enabled = false;
                }
                def = 0;
                wo.Enabled = false;
                wo1.Enabled = false;
                Program.imagenModelo = null; // 🔥 Borra la imagen en memoria
                timerCodigo.Stop();
                if (dtWorkOrder != null)
                    dtWorkOrder.Clear();

                if (dtMaterials != null)
                    dtMaterials.Clear();

                timerFoto.Stop();

                listHistorial.Items.Clear();


                btnIniciar.Enabled = true;
                Process[] procesos = Process.GetProcesses();
                Console.WriteLine(con);
                foreach (Process proceso in procesos)
                {
                    // Libera los recursos asociados a cada proceso
                    proceso.Close();
                }
                //para cerrar todo
                Close();
            }
         
       
          
        
        }

        private void txtModelo_TextChanged(object sender, EventArgs e)
        {
            
        }


    

        private void txtCodigoWO_TextChanged(object sender, EventArgs e)
        {
        }
    

        private void listHistorial_SelectedIndexChanged(object sender, EventArgs e)
        {

        }


        /// <summary>
        /// Reports whether a database connection opens within 3 seconds. It returns false instead
        /// of throwing, and logs every failure to the error file except cancellation.
        /// </summary>
        public static async Task<bool> ProbarConexionSQLAsync()
        {
            // If the open is cancelled through this token with an OperationCanceledException, only
            // the console is told; other errors go to the log file.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            try
            {
                // The connection is created inside try, so a failure while building it is also
                // caught, and using disposes it when the method returns.
                using var conn = Conexion.ObtenerConexion();

                // Espera la apertura de la conexión de manera asincrónica
                await conn.OpenAsync(cts.Token);

                // La conexión se cierra automáticamente al salir del bloque using
                return true;
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine("Conexión cancelada por tiempo de espera.");
                return false;
            }
            catch (Exception ex)
            {
                await EscribirLogErrorAsync(ex);
                return false;
            }
        }

        /// <summary>
        /// Intenta insertar los registros en SQL, recuperando el ID insertado en cada operación.
        /// </summary>
        private static async Task<bool> InsertarRegistrosEnSQLServerAsync(List<Registro> registros)
        {
            // All records go in one transaction, so either every row is inserted or none. Area and
            // station come from the Program globals, not from each record, so every row of one
            // call gets the same values. With an empty list nothing is inserted, the empty
            // transaction commits and the result is true.
            string sql = @"
    INSERT INTO Reporte (CodigoQR, Fecha, Hora, WorkOrder, NoLugarEnCaja, Area,numestacion,numidpart)
   
    VALUES (@NumSerie, @Fecha, @Hora, @WorkOrder, @NoLugarEnCaja, @Area, @numestacion,@numidpart);";

            try
            {
                using var conn = Conexion.ObtenerConexion();
                // This open has no timeout token, unlike the one in ProbarConexionSQLAsync.
                await conn.OpenAsync();

                using var transaction = conn.BeginTransaction();
                try
                {
                    // Lista temporal para almacenar IDs antes de confirmar la transacción
                    var idsInsertadosTemp = new List<int>();

                    foreach (var registro in registros)
                    {
                        // A new command per record keeps parameters from piling up across rows;
                        // each command is bound to the shared connection and transaction.
                        using var cmd = new MySqlCommand(sql, conn, transaction);
                        cmd.Parameters.AddWithValue("@NumSerie", registro.NumSerie);
                        cmd.Parameters.AddWithValue("@Fecha", registro.Fecha);
                        cmd.Parameters.AddWithValue("@Hora", registro.Hora);

                        // WorkOrder - Si es nulo o vacío, usar DBNull.Value
                        cmd.Parameters.AddWithValue("@WorkOrder", registro.WorkOrder ?? (object)DBNull.Value);

                        cmd.Parameters.AddWithValue("@NoLugarEnCaja", registro.NoLugarEnCaja);

                        cmd.Parameters.AddWithValue("@Area", Program.area);
                        cmd.Parameters.AddWithValue("@numestacion", Program.estacion);

                        // A null WorkOrder or Parametro is sent as DBNull.Value so the column
                        // stores SQL NULL; the work order can be filled in later by
                        // ActualizarWorkOrderSQLAsync.
                        cmd.Parameters.AddWithValue("@numidpart", registro.Parametro ?? (object)DBNull.Value);

                        await cmd.ExecuteNonQueryAsync();

                        // Obtener el ID insertado y almacenarlo en la lista temporal
                        int idInsertado = (int)cmd.LastInsertedId;
                        // LastInsertedId is a long narrowed to int; only positive ids are kept, so
                        // a statement that yields no id is not tracked.
                        if (idInsertado > 0)
                        {
                            idsInsertadosTemp.Add(idInsertado);
                        }
                    }

                    // Confirmar la transacción
                    transaction.Commit();

                    // Agregar los IDs a la lista global después del commit
                    idsInsertados.AddRange(idsInsertadosTemp);

                    // Ids reach the shared idsInsertados only after Commit, so a rolled-back batch
                    // leaves the list untouched and the work-order update never targets rows that
                    // were undone.
                    return true;
                }
                catch (Exception ex)
                {
                    // Revertir en caso de error
                    transaction.Rollback();
                    // This catch handles failures inside the transaction and rolls it back first;
                    // the outer catch below covers failures before it began, such as opening the
                    // connection.
                    await EscribirLogErrorAsync(ex);
                    return false;
                }
            }
            catch (Exception ex)
            {
                await EscribirLogErrorAsync(ex);
                return false;
            }
        }





        /// <summary>
        /// Guarda el último registro en SQL Server y SQLite según corresponda.
        /// </summary>
        private async Task GuardarRegistrosEnBaseDeDatosAsync()
        {
            // Only the newest entry of registrosTemporales is saved per call, so calling this
            // after several records were added saves only the last one; a null or empty list saves
            // nothing.
            if (registrosTemporales == null || registrosTemporales.Count == 0)
                return;

            try
            {
                var registro = registrosTemporales.Last();

                // WorkOrder and the last two arguments are passed as null; the work order can be
                // set afterwards in bulk through idsInsertados.
                int idInsertado = await ConsultaReporte.AltaAsync(
                    registro.NumSerie,
                    registro.Fecha,
                    registro.Hora,
                    null,
                    registro.NoLugarEnCaja,
                    Program.area,
                    Program.estacion,
                    registro.Parametro,
                    null,
                    null
                );

                // A result of -1 is not added to idsInsertados, so that record is left out of the
                // later work-order update; the else branch only writes to the console.
                if (idInsertado != -1)
                {
                    Console.WriteLine($"ORIGINAL REGISTRO A SQL SERVER  {registro.NumSerie}, {registro.Fecha}, {registro.Hora}, {null}, {registro.NoLugarEnCaja}, {Program.area}, {registro.Parametro}");
                    idsInsertados.Add(idInsertado);
                }
                else
                {
                    Console.WriteLine($"local REGISTRO A SQL lite{registro.NumSerie}, {registro.Fecha}, {registro.Hora}, {null}, {registro.NoLugarEnCaja}, {Program.area}");
                   
                }

            }
            catch (Exception ex)
            {
                // Any exception is logged and swallowed, so the awaiting caller completes normally
                // either way.
                await EscribirLogErrorAsync(ex);
            }
        }



        /// <summary>
        /// Actualiza WorkOrder para los registros insertados.
        /// </summary>
        public static async Task<bool> ActualizarWorkOrderAsync( string workOrder)
        {
   

            // Actualizar en SQL Server
            return await ActualizarWorkOrderSQLAsync(workOrder);
        }


        /// <summary>
        /// Actualiza WorkOrder en SQL Server para registros específicos.
        /// </summary>
        private static async Task<bool> ActualizarWorkOrderSQLAsync( string workOrder)
        {
            // With no tracked ids it returns false at once, without touching the database.
            if (idsInsertados.Count == 0) return false;

            // The ids are integers joined into an IN list, so ids 12, 13 and 14 give WHERE Id IN
            // (12,13,14); the work order itself is bound as a parameter.
            string sql = @"UPDATE Reporte SET WorkOrder = @workOrder WHERE Id IN (" + string.Join(",", idsInsertados) + ")";


            try
            {
                using var conn = Conexion.ObtenerConexion();

                using (var cmd = new MySqlCommand(sql, conn))
                {
                    await conn.OpenAsync();
                    cmd.Parameters.AddWithValue("@workOrder", workOrder);

                    int rowsAffected = await cmd.ExecuteNonQueryAsync();

                    // The ids are cleared only when at least one row changed. With zero rows or an
                    // exception they stay, so the next call targets the same rows again.
                    if (rowsAffected > 0)
                    {
                        idsInsertados.Clear(); // Limpiar la lista después de la actualización exitosa
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                await EscribirLogErrorAsync(ex);
            }

            return false;
        }







        /// <summary>
        /// Escribe un log de errores en caso de falla.
        /// </summary>
        private static async Task EscribirLogErrorAsync(Exception ex)
        {
            // Appends each error to a fixed file, creating the folder if needed. Failures while
            // logging only go to the console, so they are not raised to the database methods that
            // call this from their catch blocks.
            string logPath = Path.Combine(@"C:\logs", "error.log");
            string directoryPath = Path.GetDirectoryName(logPath);

            try
            {
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }


                Console.WriteLine("Guardando Archivo");

                // Up to three attempts. An IOException, for instance when another writer holds the
                // file, waits 100 ms and tries again, and after the third failure the entry is
                // dropped. Other exceptions leave the loop and reach the outer catch.
                int reintentos = 3;
                int intento = 0;

                while (intento < reintentos)
                {
                    try
                    {
                        // 📌 Abrir el archivo en modo Append con FileShare.ReadWrite para permitir acceso simultáneo
                        using (FileStream fileStream = new FileStream(logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                        using (StreamWriter writer = new StreamWriter(fileStream))
                        {
                            // Each entry is the local time and message, then the stack trace, then
                            // a line of 80 dashes as a separator.
                            await writer.WriteLineAsync($"{DateTime.Now}: {ex.Message}");
                            await writer.WriteLineAsync(ex.StackTrace);
                            await writer.WriteLineAsync(new string('-', 80));
                            // break leaves the retry loop after a successful write and skips the
                            // attempt counter.
                            break;
                        }
                    }
                    catch (IOException)
                    {
                        await Task.Delay(100); // Esperar 100ms antes de reintentar
                    }
                    intento++;
                }
            }
            catch (Exception logEx)
            {
                Console.WriteLine("Error en la escritura del log: " + logEx.Message);
            }
        }

        /// <summary>
        /// Closes the loading form if it is shown. Invoke runs the close on the thread that owns
        /// loadingForm and waits for it, and the field is cleared in that same action so later
        /// calls find no form.
        /// </summary>
        private void CerrarLoading()
        {
            // A missing or already hidden form is left alone.
            if (loadingForm != null && loadingForm.Visible)
            {
                loadingForm.Invoke(new Action(() =>
                {
                    loadingForm.Close();
                    loadingForm = null;
                }));
            }
        }

    }
}
