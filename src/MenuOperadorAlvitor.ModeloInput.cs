/*
 * Starts a production run on the operator form and keeps its box and defect display current. A
 * model is taken either as a left/right pair from the start button or as one scanned entry on
 * Enter, and must exist with an image at the station. Optional SAP and OLS steps then run, and the
 * per-box counters are reset. Label output starts, code scanning opens and a grid sized from
 * Program.snp is drawn. Two timers force a safety dialog and blink one grid cell, and a save
 * method turns the collected defect records into OK/NG totals and per-defect counts for the
 * database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BelreVex.Classes_Modelo_labels;
using BelreVex.Operador;
using ZXing;
using System.Threading.Tasks;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using System.Collections.Concurrent;
using MySql.Data.MySqlClient;
using QRCoder;
namespace BelreVex
{
    public partial class MenuOperadorAlvitor : BaseScaledForm
    {
        /// <summary>
        /// Starts a run for a left/right pair: each model whose description contains LH goes to
        /// label1 and each with RH goes to label8, later matches overwriting earlier ones and LH
        /// winning when a description holds both. The run goes on only if both labels name models
        /// that ExisteYObtenerImg finds, and the left model's image is shown. Program.modelo is
        /// still taken from txtModelo, not from the two labels.
        /// </summary>
        private async void btnIniciar_Click(object sender, EventArgs e)
        {
            // Returns while the loading form is visible, so a second click during a SAP step does
            // not start another run.
            if (loadingForm != null && loadingForm.Visible) return;
            
            List<(string Modelo, string Descripcion)> lista = ConsultaModelo.ObtenerModelosYDescripcion();
            // Iterar sobre la lista de tuplas
            foreach ((string Modelo, string Descripcion) in lista)
            {
                // Verificar si la descripción contiene "LH" o "RH" (ignorando mayúsculas/minúsculas)
                if (!string.IsNullOrEmpty(Descripcion))
                {
                    // IndexOf with OrdinalIgnoreCase finds the text anywhere in the description,
                    // in any case, so a description such as ASSY lh-RR also counts as LH.
                    if (Descripcion.IndexOf("LH", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        label1.Text = Modelo ;
                    }
                    else if (Descripcion.IndexOf("RH", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        label8.Text = Modelo ;
                    }
                }
            }
            // Both lookups must succeed; a label the loop did not set keeps its previous text and
            // that text is what gets looked up.
            if (ConsultaModelo.ExisteYObtenerImg(label1.Text, out Image imagen ) && ConsultaModelo.ExisteYObtenerImg(label8.Text, out Image imagenun))
            {
                //SAP
                if (Program.sap == 1)
                {
                    // EjecutarProceso(0) is awaited before any run state changes; a false result
                    // clears the model box and both labels, reopens entry, closes the loading form
                    // and stops here.
                    bool resultado = await EjecutarProceso(0);
                    if (resultado)
                    {
                    }
                    else
                    {
                        // Manejar el error
                        txtModelo.Text = "";
                        label1.Text = "";
                        label8.Text = "";
                        txtModelo.Focus();
                        txtModelo.Enabled = true;
                        CerrarLoading();
                        return; // Detenemos la ejecución
                    }

                    // Continuar con el proceso si todo fue exitoso
                    Console.WriteLine("🚀 Procediendo con la producción.");
                    // A new two-minute timer drives UpdateTimer_Tick and replaces the reference
                    // held in updateTimer; it only exists after a SAP start.
                    updateTimer = new System.Windows.Forms.Timer();
                    updateTimer.Interval = 120000; // equivalente a 2 minutos
                    updateTimer.Tick += UpdateTimer_Tick;
                    updateTimer.Start();
                    wo.Enabled = true;
                    wo1.Enabled = true;
                    impresionbtn.Enabled = true;
                    refreshbtn.Enabled = true;
                    label5.Visible = true;
                    label19.Visible = true;
                    plcr();
                    IniciarTimerReintento();
                    CerrarLoading();
                }
                //FIN SAP
                con = 0;  // contador de partes
                registrosTemporales.Clear(); // limpiar la lista de registros con cada modelo
                celdaActual = 0; // indicador de que celda pintar de verde
                def = 0; // contador de defectos en caja
                Program.modelo = txtModelo.Text; // asignar del form al program para no perder el modelo
                Console.WriteLine(Program.modelo);
                // A trailing BR is removed before the label data is loaded by model; e.g.
                // 1234-ABBR becomes 1234-AB.
                if (Program.modelo.EndsWith("BR"))
                {
                    Program.modelo = Program.modelo.Substring(0, Program.modelo.Length - 2);
                }
                Console.WriteLine(Program.modelo);

                //Label true es que esta impresora manual de packing
                if (Program.labelsingle == "SI")
                {

                    // With a single-label packing printer, Highland areas only listen on the
                    // serial device when COM is SI and load no label data here; other areas load
                    // label data by model first, then either listen on the device or print at
                    // once.
                    imp.Enabled = true;
                    if (Program.area == "Highland" || Program.area == "HighlandOpal")
                    {
                        if (Program.COM == "SI")
                        {
                            ArduinoListen();
                        }
                    }
                    else
                    {
                        if (Program.COM == "SI")
                        {
                            datosEtiqueta = CargarDatosEtiquetaModelo(Program.modelo); // carga datos desde la bd segun el modelo
                            //Mandar a imprimir la etiqueta
                            ArduinoListen();
                        }
                        else
                        {
                            datosEtiqueta = CargarDatosEtiquetaModelo(Program.modelo); // carga datos desde la bd segun el modelo

                            Imprimir();
                        }
                    }
                    ban = false;
                }
                else { ban = false; }
                // Model entry is locked and code scanning opened; timerCodigo starts counting
                // toward its safety alert from this point.
                txtModelo.Enabled = false;
                picModelo.Image = imagen;
                btnIniciar.Enabled = false;
                comboBoxModelos.Enabled = false;
                txtCodigo.Enabled = true;
                timerCodigo.Start(); // habilitar y empezar contador
                txtCodigo.Focus();
                txtCodigo.Select();
                // The same SNP value sets the number of cells in the box grid below.
                labelSNP.Text = "SNP: " + Program.snp.ToString();

                // The grid is sized from SNP, the Paint handler is attached and debeDibujar lets
                // it draw.
                CalcularFilasColumnas(Program.snp, out Filas, out Columnas);
                debeDibujar = true;
                panelCaja.Paint += panelCaja_Paint;

                // Inspection-only stations load the defect list, show the chart and panel, clear
                // the previous series and records, then look for a part-specific image.
                if (Program.inspeccion == "SI" && Program.ensam_inspeccion == "NO")
                {
                    LoadDefectos();
                    label3.Visible = true;
                    chart1.Visible = true;
                    panelDefectos.Visible = true;
                    label10.Visible = true;
                    chart1.Series.Clear();
                    
                    registrosDefectos.Clear();
                    Console.WriteLine("DESCRIPCION  " + Program.descripcion);
                    
                    // Rows are scanned in order and the loop stops at the first NumParteClave
                    // found inside Program.descripcion, in any case; each non-matching row before
                    // it puts picModelo back to its standard position and size.
                    foreach (DataRow filaNumImg in Numimg.Rows)
                    {
                        
                        if (Program.descripcion.IndexOf(filaNumImg["NumParteClave"].ToString(), StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            
                            // A matching row with an IMG value replaces the model image; a
                            // matching row without one clears the picture.
                            if (filaNumImg["IMG"] != DBNull.Value)
                            {
                                byte[] imagenBytes = (byte[])filaNumImg["IMG"];

                                MemoryStream ms = new MemoryStream(imagenBytes);
                                {
                                    Image img = Image.FromStream(ms);
                                    picModelo.Image = img;
                                    // Height is scaled to a 621-pixel width and then multiplied by
                                    // 2.5; e.g. a 1242x400 image gives 400*0.5 = 200, then 500.
                                    int nuevoAncho = 621;
                                    int nuevoAlto = (int)(img.Height * ((float)nuevoAncho / img.Width));

                                    nuevoAlto = (int)(nuevoAlto * 2.5f);

                                    // The box is moved down 110 pixels from where it is now and
                                    // resized only when the image is narrower or shorter than the
                                    // current box.
                                    if (img.Width < picModelo.Width || img.Height < picModelo.Height)
                                    {
                                        picModelo.Location = new Point(picModelo.Location.X, picModelo.Location.Y + 110);
                                        picModelo.Size = new Size(nuevoAncho, nuevoAlto);
                                    }
                                }
                                break;
                            }
                            else
                            {
                                picModelo.Image = null;
                                break;
                            }
                        }
                        else
                        {
                            picModelo.Location = new Point(341, 197);
                            picModelo.Size = new Size(621, 337);
                        }
                    }
                }
                // Assembly-inspection stations show and reset the defect chart but leave the model
                // image as it is.
                if (Program.ensam_inspeccion == "SI" && Program.inspeccion == "NO")
                {
                    LoadDefectos();
                    label3.Visible = true;
                    chart1.Visible = true;
                    panelDefectos.Visible = true;
                    label10.Visible = true;
                    chart1.Series.Clear();
                    
                    registrosDefectos.Clear();
                }
            }
            else
            {
                // A missing image for either model reopens model entry and clears the picture; no
                // SAP step runs.
                MostrarMensajeTemporal("El modelo no existe o no esta dado de alta en la estacion", 2);
                txtModelo.Text = "";
                txtModelo.Focus();
                txtModelo.Select();
                txtModelo.Enabled = true;
                picModelo.Image = null;
            }
        }
        /// <summary>
        /// Waits until Program.imagenModelo is set, then gives focus back to the code box and stops
        /// itself; while it is null each tick does nothing.
        /// </summary>
        private void timerFoto_Tick(object sender, EventArgs e)
        {
            if (Program.imagenModelo == null)
            {
            }
            else
            {
                txtCodigo.Focus();
                txtCodigo.Select();
                timerFoto.Stop();
            }
        }
        /// <summary>
        /// Runs when timerCodigo elapses: it stops itself, timerFoto and the SAP update timer, then
        /// blocks on the Alerta2 dialog. Only when the dialog leaves Program.alerta as SI are the
        /// flag, the code box, fecha and hora cleared and timerCodigo and updateTimer restarted;
        /// otherwise all of them stay stopped.
        /// </summary>
        private void timerCodigo_Tick(object sender, EventArgs e)
        {
            timerCodigo.Stop();
            timerFoto.Stop();
            if (updateTimer == null)
            {
            }
            else
            {
                updateTimer.Stop();
            }
            Alerta2 alerta2 = new Alerta2(); // mensaje de seguridad para el error humano
            alerta2.ShowDialog();
            if (Program.alerta == "SI")
            {
                Program.alerta = "";
                txtCodigo.Enabled = true; // devolver foco para escribir codigo
                txtCodigo.Text = ""; // limpiar textbox1
                fecha = "";
                hora = "";
                timerCodigo.Start();
                // updateTimer exists only after a SAP start, hence the null-conditional.
                updateTimer?.Start();
                txtCodigo.Focus();
                txtCodigo.Select();
            }
        }
        /// <summary>
        /// Draws a Filas by Columnas grid of numbered cells, counted left to right then top to
        /// bottom from 1. Cells below celdaActual are green, the celdaParpadeante cell is gold
        /// while mostrarColorAlternativo is true, and the rest are gray; the blink test comes
        /// first, so it wins over green.
        /// </summary>
        private void panelCaja_Paint(object sender, PaintEventArgs e)
        {
            if (!debeDibujar) return;
            Graphics g = e.Graphics;
        
            g.Clear(panelCaja.BackColor);
        
            // DoubleBuffered is protected on Panel, so it is set through reflection to cut flicker
            // during the repeated invalidations.
            typeof(Panel).InvokeMember(
                "DoubleBuffered",
                BindingFlags.SetProperty | BindingFlags.Instance | BindingFlags.NonPublic,
                null,
                panelCaja,
                new object[] { true });
        
            int filas = Filas;
            int columnas = Columnas;
            // The panel is split evenly; e.g. a 600x400 panel with 2 rows and 5 columns gives
            // 120x200 cells.
            float cellWidth = (float)panelCaja.Width / columnas;
            float cellHeight = (float)panelCaja.Height / filas;
        
            for (int fila = 0; fila < filas; fila++)
            {
                for (int columna = 0; columna < columnas; columna++)
                {
                    float x = columna * cellWidth;
                    float y = fila * cellHeight;
        
                    // A translucent black rectangle offset by 5 pixels serves as a shadow; the
                    // colored fill drawn next is inset 5 pixels and 10 pixels smaller in each
                    // direction.
                    using(Brush sombraBrush = new SolidBrush(Color.FromArgb(50, Color.Black)))
                    {
                        g.FillRectangle(sombraBrush, x + 5, y + 5, cellWidth, cellHeight);
                    }
        
                    Color colorFondo = Color.Gainsboro;
                    // The cell index is row-major; in a 2x5 grid, row 1 column 2 is index 7 and
                    // shows the label 8.
                    int numeroCelda = fila * columnas + columna;
        
                    if (numeroCelda == celdaParpadeante && mostrarColorAlternativo)
                        colorFondo = Color.Gold;
                    else if (numeroCelda < celdaActual)
                        colorFondo = Color.MediumSeaGreen;
        
                    using (Brush fondoBrush = new SolidBrush(colorFondo))
                    {
                        g.FillRectangle(fondoBrush, x + 5, y + 5, cellWidth - 10, cellHeight - 10);
                    }
        
                    // The rounded outline is built from four 10-pixel corner arcs, clockwise from
                    // the top-left.
                    using (System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath())
                    {
                        path.AddArc(x, y, 10, 10, 180, 90);
                        path.AddArc(x + cellWidth - 10, y, 10, 10, 270, 90);
                        path.AddArc(x + cellWidth - 10, y + cellHeight - 10, 10, 10, 0, 90);
                        path.AddArc(x, y + cellHeight - 10, 10, 10, 90, 90);
                        path.CloseFigure();
                        g.DrawPath(new Pen(Color.DarkGray, 2), path);
                    }
        
                    string texto = (numeroCelda + 1).ToString();
                    // The font size is a third of the smaller cell side, and the number is
                    // centered using its measured size.
                    using (Font font = new Font(this.Font.FontFamily, Math.Min(cellWidth, cellHeight) / 3))
                    using (Brush textoBrush = new SolidBrush(Color.Black))
                    {
                        SizeF textoSize = g.MeasureString(texto, font);
                        float tx = x + (cellWidth - textoSize.Width) / 2;
                        float ty = y + (cellHeight - textoSize.Height) / 2;
                        g.DrawString(texto, font, textoBrush, tx, ty);
                    }
                }
            }
        }
        /// <summary>
        /// Toggles the blink flag and counts down parpadeosRestantes on each tick, repainting the
        /// box; at zero it stops the timer and sets the flag false, so the cell returns to its
        /// normal color.
        /// </summary>
        private void Timerlayout_Tick(object sender, EventArgs e)
        {
            if (parpadeosRestantes > 0)
            {
                mostrarColorAlternativo = !mostrarColorAlternativo;
                parpadeosRestantes--;
                panelCaja.Invalidate();
            }
            else
            {
                timerlayout.Stop();
                mostrarColorAlternativo = false;
                panelCaja.Invalidate();
            }

        }//tick del panel caja de LAYOUT desde panel caja
        /// <summary>
        /// Disposes the QR image before dropping the reference, which frees its GDI resources, then
        /// hides the box.
        /// </summary>
        private void LimpiarQR()
        {
            if (qrsinglelabel.Image != null)
            {
                qrsinglelabel.Image.Dispose();
                qrsinglelabel.Image = null;

            }

            qrsinglelabel.Visible = false;
        }

        /// <summary>
        /// Acts only on Enter. It normalizes the scanned text, checks that the model exists, runs
        /// the SAP and OLS steps when enabled, resets per-box state, starts label output and the
        /// grid, and restores defects already recorded when totalRegistros is positive. Any
        /// exception reopens the model box and shows the error.
        /// </summary>
        private async void txtModelo_KeyPress(object sender, KeyPressEventArgs e)
        {
            try
            {
                if (e.KeyChar == Convert.ToChar(Keys.Return))
                {

                    // A P-prefixed scan loses the P and keeps its first three dash-separated
                    // fields; e.g. P123-AB-01-X becomes 123-AB-01. Text with fewer than three
                    // fields throws, and the catch reports it.
                    if (txtModelo.Text.StartsWith("P", StringComparison.OrdinalIgnoreCase))
                    {
                        string[] partes = txtModelo.Text.Split('-');
                        txtModelo.Text = partes[0];
                        partes[0] = partes[0].Substring(1);
                        txtModelo.Text = partes[0] + "-" + partes[1] + "-" + partes[2];
                    }
                    // In SLIDING mode only the first two dash fields of the first space-separated
                    // token remain; e.g. 123-AB-01 X gives 123-AB.
                    if (Program.modo == "SLIDING")
                    {
                        string[] cod = txtModelo.Text.Split(' ');
                        string[] codp = cod[0].Split('-');
                        txtModelo.Text = codp[0] + "-" + codp[1];
                    }

                    // Only text ending in $ skips the visual-aid checks below: the $ is removed
                    // and any QR shown is cleared.
                    if (txtModelo.Text.EndsWith("$"))
                    {
                        txtModelo.Text = txtModelo.Text.Substring(0, txtModelo.Text.Length - 1);
                        LimpiarQR();
                    }
                    else
                    {
                        // Single-label FINES, HIGH or FRONTIER stations with COM off reject the
                        // entry, reopen the box and ask for the visual aid first.
                        if (Program.labelsingle == "SI" && (Program.modo == "FINES" || Program.modo == "HIGH" || Program.modo == "FRONTIER") && Program.COM == "NO")
                        {
                            MostrarMensajeTemporal("ESCANE PRIMERO LA AYUDA VISUAL", 3);
                            txtModelo.Text = "";
                            txtModelo.Select();
                            txtModelo.Focus();
                            txtModelo.Enabled = true;
                            picModelo.Image = null;
                            return;
                        }
                        // FINES with COM off is rejected even when labelsingle is not SI.
                        if (Program.modo == "FINES" && Program.COM == "NO")
                        {
                            MostrarMensajeTemporal("ESCANE PRIMERO LA AYUDA VISUAL PARA EMPEZAR", 3);
                            txtModelo.Text = "";
                            txtModelo.Select();
                            txtModelo.Focus();
                            txtModelo.Enabled = true;
                            picModelo.Image = null;
                            return; // Salir sin actualizar la fecha ni contar
                        }
                    }

                    // Verificar si el loading está visible antes de continuar (esto evita llamadas duplicadas)
                    if (loadingForm != null && loadingForm.Visible)
                    {
                        return; // El loading ya está activo, no iniciar otra autenticación
                    }

                    // The box is locked before the lookup, and the text is uppercased so the
                    // existence check and Program.modelo use the same text.
                    txtModelo.Enabled = false;
                    txtModelo.Text = txtModelo.Text.ToUpper();
                    if (ConsultaModelo.ExisteYObtenerImg(txtModelo.Text, out Image imagen))
                    {
                        //SAP
                       
                            
                            if (Program.sap == 1)
                        {
                            if (Program.modo == "FINES")
                            {
                                Console.WriteLine("DOS "+ codigoEnsamble);
                                
                            }
                            // A failed SAP process clears and reopens the model box and closes the
                            // loading form; nothing below runs.
                            bool resultado = await EjecutarProceso(0);
                            if (resultado)
                            {
                            }
                            else
                            {
                                // Manejar el error
                                txtModelo.Text = "";
                                txtModelo.Enabled = true;
                                txtModelo.Focus();
                                
                                CerrarLoading();
                                return; // Detenemos la ejecución
                            }
                            // With OLS on, the planned quantity from the first work-order row
                            // gives the number of boxes, and the last box recorded for the work
                            // order and part gives the next box number.
                            if (Program.olsdos == 1)
                            {
                                //OLS

                                object rawValue = dtWorkOrder.Rows[0]["FGCantPlan"]; // p.ej. "17.0000000" o "17"
                                int fgCantPlan = 0;

                                // FGCantPlan is read as an integer, then as a decimal truncated
                                // toward zero, and otherwise left at 0; e.g. 17.0000000 fails the
                                // integer parse and becomes 17.
                                if (rawValue != null && rawValue != DBNull.Value)
                                {
                                    string s = rawValue.ToString().Trim();

                                    // Primero intentamos parsear directamente con invariante
                                    if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out fgCantPlan))
                                    {
                                        // Si tiene decimales, parseamos como decimal y truncamos
                                        if (decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal d))
                                        {
                                            fgCantPlan = (int)Math.Truncate(d);
                                        }
                                        else
                                        {
                                            fgCantPlan = 0;
                                        }
                                    }
                                }

                                // Integer division drops a partial box; e.g. 17 planned with an
                                // SNP of 5 shows 3.
                                int dore = fgCantPlan / Program.snp;
                                label16.Text = dore.ToString();
                                label15.Visible = true;
                                label16.Visible = true;
                                // Returning here skips the timer setup, CerrarLoading and the
                                // per-box reset below.
                                if (dtWorkOrder == null || dtWorkOrder.Rows.Count == 0)
                                {
                                    Console.WriteLine("❌ dtWorkOrder vacío, no puedo obtener WO/Parte.");
                                    return;
                                }


                                string wo = dtWorkOrder.Rows[0]["Work Order"].ToString().Trim(); // p.ej. "000090000019"
                                string part = dtWorkOrder.Rows[0]["Número Parte"].ToString().Trim(); // p.ej. "996100GR0B"
                                Console.WriteLine($"[DEBUG] obtenidos de dtWorkOrder → WO='{wo}', Parte='{part}'");

                                // Consulta “última Box”
                                int lastBox = 0;
                                // The newest report_realease row for this work order and part,
                                // ordered by updated, gives the last box. No row or a non-integer
                                // value leaves 0, so numbering starts at 1; e.g. a last box of 4
                                // shows 5.
                                using (var conn = Conexion.ObtenerConexion())
                                using (var cmd = new MySqlCommand(@"
                                SELECT box
                                  FROM report_realease
                                 WHERE work_order  = @wo
                                   AND number_part = @part
                              ORDER BY updated DESC
                                 LIMIT 1;", conn))
                                {
                                    cmd.Parameters.AddWithValue("@wo", wo);
                                    cmd.Parameters.AddWithValue("@part", part);
                                    conn.Open();
                                    object raw = cmd.ExecuteScalar();
                                    Console.WriteLine($"[DEBUG] raw último box para WO='{wo}', pieza='{part}' = {raw ?? "NULL"}");
                                    if (raw != null && raw != DBNull.Value
                                        && int.TryParse(raw.ToString(), out int b))
                                        lastBox = b;
                                    Console.WriteLine($"[DEBUG] últimoBox parsed = {lastBox}");
                                }

                                int nextBox = lastBox + 1;
                                Console.WriteLine($"[DEBUG] nextBox = {nextBox}");
                                label18.Text = nextBox.ToString();
                                label18.Visible = true;
                                label17.Visible = true;
                                //FIN OLS
                            }
                            else { }
                            // Continuar con el proceso si todo fue exitoso
                            Console.WriteLine("🚀 Procediendo con la producción.");
                            // This is the same two-minute refresh timer as the start button,
                            // created only on the SAP path.
                            updateTimer = new System.Windows.Forms.Timer();
                            updateTimer.Interval = 120000; // equivalente a 2 minutos
                            updateTimer.Tick += UpdateTimer_Tick;
                            updateTimer.Start();
                            refreshbtn.Enabled = true;
                            wo.Enabled = true;
                            wo1.Enabled = true;
                            impresionbtn.Enabled = true;
                            //FIN SAP
                            CerrarLoading();
                        }
                        // Same reset as the start button; it runs whether or not SAP is on.
                        con = 0;  // contador de partes
                        registrosTemporales.Clear(); // limpiar la lista de registros con cada modelo
                        celdaActual = 0; // indicador de que celda pintar de verde
                        def = 0; // contador de defectos en caja
                        Program.modelo = txtModelo.Text; // asignar del form al program para no perder el modelo
                        Console.WriteLine(Program.modelo);
                        if (Program.modelo.EndsWith("BR"))
                        {
                            Program.modelo = Program.modelo.Substring(0, Program.modelo.Length - 2);
                        }
                        Console.WriteLine(Program.modelo);

                        //Label true es que esta impresora manual de packing
                        if (Program.labelsingle == "SI")
                        {

                            // With a single-label printer, the Highland area goes straight to
                            // listening on the serial device, and HighlandOpal does so when COM is
                            // SI. Other cases load label data by model: FINES with COM on listens,
                            // while FINES with COM off and other modes print and generate a QR, in
                            // opposite orders.
                            imp.Enabled = true;
                            Console.WriteLine("IF DEL LABEL SINGLE  " + Program.area);
                            if (Program.area == "Highland" || Program.area == "HighlandOpal" && Program.COM == "SI")
                            {
                                Console.WriteLine("ARDUIINO ENTRO");
                                ArduinoListen();
                            }
                            else
                            {
                                if (Program.modo == "FINES")
                                {
                                    if (Program.COM == "SI")
                                    {
                                        datosEtiqueta = CargarDatosEtiquetaModelo(Program.modelo); // carga datos desde la bd segun el modelo
                                        ArduinoListen();
                                    }
                                    else
                                    {
                                        datosEtiqueta = CargarDatosEtiquetaModelo(Program.modelo); // carga datos desde la bd segun el modelo
                                        Imprimir();
                                        GenerarQR();
                                    }
                                }
                                else
                                {
                                    datosEtiqueta = CargarDatosEtiquetaModelo(Program.modelo); // carga datos desde la bd segun el modelo
                                    GenerarQR();
                                    Imprimir();
                                }

                            }
                            ban = false;
                        }
                        else { ban = false; }
                        // Same handoff to code scanning as the start button: entry locked,
                        // timerCodigo running, grid sized from SNP.
                        txtModelo.Enabled = false;
                        picModelo.Image = imagen;
                        btnIniciar.Enabled = false;
                        comboBoxModelos.Enabled = false;
                        txtCodigo.Enabled = true;
                        timerCodigo.Start(); // habilitar y empezar contador
                        txtCodigo.Focus();
                        txtCodigo.Select();
                        labelSNP.Text = "SNP: " + Program.snp.ToString();

                        CalcularFilasColumnas(Program.snp, out Filas, out Columnas);
                        debeDibujar = true;
                        panelCaja.Paint += panelCaja_Paint;

                        // Inspection-only, as in the start button: the first Numimg row whose
                        // NumParteClave occurs in the description picks the model image.
                        if (Program.inspeccion == "SI" && Program.ensam_inspeccion == "NO")
                        {
                            LoadDefectos();
                            label3.Visible = true;
                            chart1.Visible = true;
                            panelDefectos.Visible = true;
                            label10.Visible = true;
                            chart1.Series.Clear();
                            
                            registrosDefectos.Clear();
                            Console.WriteLine("DESCRIPCION  " + Program.descripcion);
                            
                            foreach (DataRow filaNumImg in Numimg.Rows)
                            {
                                
                                if (Program.descripcion.IndexOf(filaNumImg["NumParteClave"].ToString(), StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    
                                    if (filaNumImg["IMG"] != DBNull.Value)
                                    {
                                        byte[] imagenBytes = (byte[])filaNumImg["IMG"];

                                        MemoryStream ms = new MemoryStream(imagenBytes);
                                        {
                                            Image img = Image.FromStream(ms);
                                            picModelo.Image = img;
                                            int nuevoAncho = 621;
                                            // A 621x200 image keeps a height of 200, which becomes
                                            // 500 after the 2.5 factor.
                                            int nuevoAlto = (int)(img.Height * ((float)nuevoAncho / img.Width));

                                            nuevoAlto = (int)(nuevoAlto * 2.5f);

                                            if (img.Width < picModelo.Width || img.Height < picModelo.Height)
                                            {
                                                picModelo.Location = new Point(picModelo.Location.X, picModelo.Location.Y + 110);
                                                picModelo.Size = new Size(nuevoAncho, nuevoAlto);
                                            }
                                        }
                                        break;
                                    }
                                    else
                                    {
                                        picModelo.Image = null;
                                        break;
                                    }
                                }
                                else
                                {
                                    picModelo.Location = new Point(341, 197);
                                    picModelo.Size = new Size(621, 337);
                                }
                            }
                        }
                        // Assembly inspection only resets the chart and records; the model image
                        // found above is kept.
                        if (Program.ensam_inspeccion == "SI" && Program.inspeccion == "NO")
                        {
                            LoadDefectos();
                            label3.Visible = true;
                            chart1.Visible = true;
                            panelDefectos.Visible = true;
                            label10.Visible = true;
                            chart1.Series.Clear();
                           
                            registrosDefectos.Clear();


                        }
                        if (Program.ensam_inspeccion == "NO" && Program.inspeccion == "SI")
                        {

                        }
                        // Hides the QR panel for single-label stations without COM and for every
                        // FINES station.
                        if ((Program.labelsingle == "SI" && Program.COM == "NO") || Program.modo == "FINES")
                        {
                            LimpiarYOcultarPanelQR();
                        }

                        // FinA and FinB in FINES mode show whether the model carries LED, in green
                        // for SI and in red otherwise.
                        if (Program.modo == "FINES" &&
                        (Program.area == "FinB" || Program.area == "FinA"))
                        {
                            if (Program.led == "SI")
                            {
                                label9.Visible = true;
                                label9.Text = "LED y Corte:\r\n✔-SI-✔\r\n";
                                label9.ForeColor = Color.Chartreuse;
                                label9.Invalidate();
                                
                            }
                            else
                            {
                                label9.Visible = true;
                                label9.Text = "LED:" + "\n" + "NO Tiene" + "\r\n";
                                label9.ForeColor = Color.Red;
                                label9.Invalidate();
                            }
                        }
                        // The model box was disabled above, so modeloListo is true at this point
                        // and the restore depends on totalRegistros.
                        modeloListo = (!txtModelo.Enabled) || (!string.IsNullOrWhiteSpace(txtModelo.Text));
                        if (modeloListo && totalRegistros > 0)
                        {
                          
                            // Pieces already recorded are copied from _defectos into
                            // registrosDefectos with LineaPintura set to Linea 2, and the counter
                            // and green cells resume at totalRegistros; e.g. 7 stored pieces show
                            // Contador: 7 and cells 1 to 7 green.
                            foreach (RegistroDefecto d in _defectos)
                            {
                                registrosDefectos.Add(new RegistroDefecto
                                {
                                    Id = d.Id,
                                    NumSerie = d.NumSerie,
                                    Fecha = d.Fecha,
                                    Hora = d.Hora,
                                    Defecto = d.Defecto,
                                    LineaPintura = "Linea 2",

                                });
                            }
                            
                            con = totalRegistros;
                            celdaActual = totalRegistros;
                           
                            lblContador.Text = "Contador: " + con.ToString();
                            Console.WriteLine($"INVALIDANDO CAJA EY ");
                            // The chart is redrawn from the restored records, with label3 passed
                            // as the NG label.
                            defectoManager.GraficarDefectos(chart1, registrosDefectos.Select(x => (object)x).ToList(), labelNG: label3);
                           
                            panelCaja.Invalidate();
                        }
                    }
                    else
                    {
                        // Unknown model: entry is reopened and the picture cleared; no SAP step
                        // runs.
                        MostrarMensajeTemporal("El modelo no existe o no esta dado de alta en la estacion", 2);
                        txtModelo.Text = "";
                        txtModelo.Enabled = true;
                        txtModelo.Focus();
                        txtModelo.Select();
                        picModelo.Image = null;
                    }
                }
            }
            catch (Exception ex)
            {
                // Reopening model entry lets the operator retry after any failure, including a
                // split scan with too few fields.
                txtModelo.Enabled = true;
                MessageBox.Show("Error: " + ex);
            }
        }

        /// <summary>
        /// Stops timerPiece only when it exists and is running; errors are written to the console
        /// instead of thrown.
        /// </summary>
        private void DetenerActualizador()
        {
            try
            {
                if (timerPiece != null && timerPiece.Enabled)
                {
                    timerPiece.Stop();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error deteniendo timerPiece: " + ex.Message);
            }
        }
        private void LimpiarYOcultarPanelQR()
        {
            panelQR.Visible = false;
        }
        /// <summary>
        /// Picks the factor pair of snp closest to a square, with rows the smaller factor: divisors
        /// up to the square root are tried and the last one found wins. E.g. 24 gives 4x6, 12 gives
        /// 3x4 and a prime 7 gives 1x7. For snp of 0 or less the loop does not run and the result
        /// is 1 row of snp columns.
        /// </summary>
        private void CalcularFilasColumnas(int snp, out int filas, out int columnas)
        {
            filas = 1;
            columnas = snp;
            for (int i = 1; i <= Math.Sqrt(snp); i++)
            {
                if (snp % i == 0)
                {
                    int factor1 = i;
                    int factor2 = snp / i;

                    if (factor2 >= factor1)
                    {
                        filas = factor1;
                        columnas = factor2;
                    }
                }
            }
        }
        /// <summary>
        /// Sums up registrosDefectos for one box and writes it. Each record not marked OK adds to
        /// Program.ngtotal, and to its defect's count when that name is in the defecto table; each
        /// OK adds to Program.oktotal. Inspection-only stations save the first record's serial, the
        /// totals and nomina through Altagp12; others save per-defect counts under modinser through
        /// AltaRegistroDefecto. The result is shown as a temporary message.
        /// </summary>
        private async Task GuardarRegistrosEnBaseDeDatoAsyncgp12(string modinser)
        {
            try
            {
                // Every defect name from the defecto table starts at 0, so each is sent even when
                // absent; names not in the table count toward NG only.
                Dictionary<string, int> contadorDefectos = new Dictionary<string, int>();

                // Inicializar contadores
                foreach (DataRow row in defecto.Rows)
                {
                    string nombreDefecto = row["NombreDefecto"].ToString();
                    contadorDefectos[nombreDefecto] = 0;
                }
                // Contar defectos por número de serie y actualizar totales
                foreach (var registro in registrosDefectos)
                {
                    System.Console.WriteLine(registro.Defecto);
                    if (registro.Defecto != "OK")
                    {
                        if (contadorDefectos.ContainsKey(registro.Defecto))
                        {
                            contadorDefectos[registro.Defecto]++;

                        }
                        Program.ngtotal++;
                    }
                    else
                    {
                        Program.oktotal++;
                    }
                }
                System.Console.WriteLine(Program.ngtotal);
                System.Console.WriteLine(Program.oktotal);
                StringBuilder mensajeTotales = new StringBuilder();
                mensajeTotales.AppendLine("Totales de defectos:");
                // The global totals are added to per record here and set back to zero after the
                // message or after an error, so each save reports only this batch.
                int piezastotal = Program.ngtotal + Program.oktotal;
                // Date and time strings for the insert come from two separate DateTime.Now reads,
                // formatted as yyyy-MM-dd and HH:mm:ss.
                System.DateTime horaActual = DateTime.Now;

                string horaFormato = horaActual.ToString("HH:mm:ss");
                System.DateTime fechaHoy = DateTime.Now;
                string fechaFormateada = fechaHoy.ToString("yyyy-MM-dd");

                // Utilizar el mismo número de serie para las operaciones

                var registroUnico = registrosDefectos.FirstOrDefault();
                // Nothing is written when registrosDefectos is empty, but the message is still
                // shown and the totals reset.
                if (registroUnico != null)
                {
                    bool registroExitoso = true;
                    int totalOk = Program.oktotal > 0 ? Program.oktotal : 0;
                    System.Console.WriteLine("entrando a gp12 insert");
                    if (Program.inspeccion == "SI" && Program.ensam_inspeccion == "NO")
                    {
                        // The database call runs through Task.Run so the calling thread is not
                        // blocked while it executes.
                        registroExitoso = await Task.Run(() => ConsultaReporte.Altagp12(registroUnico.NumSerie, fechaFormateada, horaFormato, Program.ngtotal, totalOk, "Linea 2", piezastotal, contadorDefectos, Program.nomina));
                    }
                    else
                    {
                        // Stations other than inspection-only pass modinser and the per-defect
                        // counts, with the two trailing arguments null.
                        registroExitoso = await Task.Run(() => ConsultaReporte.AltaRegistroDefecto(modinser, fechaFormateada, horaFormato, contadorDefectos,null,null));
                    }

                    if (registroExitoso)
                    {
                        mensajeTotales.AppendLine($"Datos de producción registrados para {registroUnico.NumSerie}.\n TOTAL DE OK:  {Program.oktotal}  TOTAL DE NG: {Program.ngtotal}");

                        chart1.Series.Clear(); // Limpia series del gráfico
                        // On success the chart is cleared. SAP HIGH single-label or SLIDING
                        // stations show label2 and leave the defect panel as it is; all others
                        // hide both.
                        if ((Program.sap == 1 && Program.modo == "HIGH" && Program.labelsingle == "SI") || Program.modo == "SLIDING")
                        {
                            // Trazabilidad de pintura con áreas específicas
                            label2.Visible = true;
                        }
                        else
                        {
                            panelDefectos.Visible = false;
                            label2.Visible = false;
                        }
                        defectoManager.LimpiarChart(chart1);
                        label10.Text = "|Total NG: ";

                        // Actualizar labels en la interfaz y variables del programa
                        
                        lblContador.Text = "Contador: " + con.ToString();
                        registroExitoso = false;
                    }
                    else
                    {
                        mensajeTotales.AppendLine("Error al registrar datos de producción.");

                    }
                }


                // Mostrar los resultados finales
                MostrarMensajeTemporal(mensajeTotales.ToString() + "Conteo de Defectos", 2);

                // Reiniciar contadores
                Program.ngtotal = 0;
                Program.oktotal = 0;
            }
            catch (MySql.Data.MySqlClient.MySqlException ex)
            {
                // Database errors get a connection message; the finally block still resets the
                // totals.
                MessageBox.Show("Hubo un problema al conectar con la base de datos para guardar. Por favor, verifique que el servidor esté disponible y las credenciales sean correctas.\n\nDetalles técnicos: " + ex.Message, "Error de Conexión", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ocurrió un error inesperado:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Program.ngtotal = 0;
                Program.oktotal = 0;
            }

        }
    }
}
