/*
 * Turns barcode scans on an operator packing screen into counted pieces per box. Each Enter in
 * txtCodigo is normalized according to Program.modo and compared with Program.modelo: a match is
 * counted into the box grid, the history list and registrosTemporales, and a mismatch goes to a
 * defect-number lookup or an Alerta dialog. When the count con reaches Program.snp, the box is
 * closed in one of two ways: a work-order prompt followed by the part-number check in
 * TxtCodigoWO_KeyPress, or an immediate reset. Form fields such as con, celdaActual, numserie,
 * fecha, hora, registrosTemporales and the two scan timers carry state between these handlers, and
 * both closing paths reset them for the next box. Closing, load-time scaling and small helpers
 * fill out the rest.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BelreVex.Consulta_Altas.SAP;
using BelreVex.Classes_Modelo_labels;
using BelreVex.Ventanas_Disyuntivas.Dialogs;
using System.Windows.Forms.DataVisualization.Charting;

namespace BelreVex

{
    public partial class MenuOperadorAlvitor : BaseScaledForm
    {
        /// <summary>
        /// Acts only on Enter, or on Space when modo is "WRAPPING". Any other key skips the outer
        /// if and is typed into the box normally. Because the method is async void, the awaited SAP
        /// sends further down hand control back to the message loop mid-handler. Scans too short
        /// for the splits below throw IndexOutOfRangeException, which the first catch turns into a
        /// defect lookup or a format warning.
        /// </summary>
        private async void txtCodigo_KeyPress(object sender, KeyPressEventArgs e)
        {
            try
            {
                if (e.KeyChar == Convert.ToChar(Keys.Return) || (Program.modo == "WRAPPING" && e.KeyChar == (char)32))
                {

                    if ((DateTime.Now - lastRegisterTime).TotalSeconds < 0.5)
                    {

                        MostrarMensajeTemporal("Debes esperar al menos 1/2 segundo antes de registrar nuevamente.");
                        txtCodigo.Enabled = true;
                        txtCodigo.Focus();
                        txtCodigo.Text = "";
                        return;
                    }
                    if (Program.modo == "FRONTIER")
                    {
                        // Separa el segundo dato cuando llega el '+'
                        string input = txtCodigo.Text;
                        // A count of 2 keeps everything after the first '+' in parts[1], which is
                        // never used, so only the text before the '+' survives. Example: "ABCDE
                        // 123+X" gives "ABCDE 123", and the space at index 5 is then removed to
                        // give "ABCDE123".
                        string[] parts = input.Split(new char[] { '+' }, 2);
                        string modeloConEspacio = parts[0];
                        string modeloOriginal;
                        // Si el carácter en la posición 5 es un espacio, lo removemos
                        if (modeloConEspacio.Length > 5 && modeloConEspacio[5] == ' ')
                        {
                            // Se utiliza Remove para eliminar el carácter en el índice 5
                            modeloOriginal = modeloConEspacio.Remove(5, 1);
                        }
                        else
                        {
                            modeloOriginal = modeloConEspacio;
                        }
                        // Writing the normalized model back into the field makes every later check
                        // in this method see it instead of the raw scan.
                        txtCodigo.Text = modeloOriginal;
                    }
                    string parametro = "";

                    string ini = "";
                    // A code starting with P (either case) must have at least four dash-separated
                    // fields. The P is stripped from the first field, the first three fields are
                    // rejoined for the model comparison, and the fourth becomes parametro.
                    // Example: "PAB-12-34-X9" leaves "AB-12-34" in the field, "PAB" in ini and
                    // "X9" in parametro. Fewer fields throw IndexOutOfRangeException.
                    if (txtCodigo.Text.StartsWith("P", StringComparison.OrdinalIgnoreCase))
                    {
                        string[] partes = txtCodigo.Text.Split('-');
                        txtCodigo.Text = partes[0];
                        ini = partes[0];
                        partes[0] = partes[0].Substring(1);
                        txtCodigo.Text = partes[0] + "-" + partes[1] + "-" + partes[2];

                        Console.WriteLine(partes[0] + partes[1] + partes[2] + partes[3]);
                        parametro = partes[3];

                    }
                    string[] codp = null;
                    if (Program.modo == "SLIDING")
                    {
                        // A SLIDING scan is space-separated and needs at least six fields. Field 0
                        // is a dash-separated code and field 1 is the part number kept as
                        // parametro. Fields 2 to 5 must exist and are each split on ':'. A shorter
                        // scan throws IndexOutOfRangeException at the first missing index.
                        string[] cod = txtCodigo.Text.Split(' ');

                        codp = cod[0].Split('-');

                        string[] FT = cod[2].Split(':');
                        string[] RT = cod[3].Split(':');
                        string[] FF = cod[4].Split(':');
                        string[] RF = cod[5].Split(':');

                        // Refuses a part number already registered in the current box by comparing
                        // field 1 with the Parametro of every temporary record. The scan is
                        // cleared and nothing is counted.
                        foreach (var registro in registrosTemporales)
                        {
                            if (registro.Parametro == cod[1])
                            {
                                MostrarMensajeTemporal("El numero de parte ya esta registrado", 2);
                                txtCodigo.Text = "";
                                txtCodigo.Enabled = true;
                                txtCodigo.Focus();
                                return;
                            }
                        }

                        parametro = cod[1];
                        Console.WriteLine("Parametro " + parametro);
                    }
                    // When the first dash segment contains spaces, the field is cut down to that
                    // segment with the spaces removed. Example: "AB 12-34" becomes "AB12". Text
                    // without spaces in that segment is left as it was.
                    string[] partesr = txtCodigo.Text.Split('-');
                    string primeraParte = partesr[0];

                    // Reemplazar espacios si existen
                    if (primeraParte.Contains(" "))
                    {
                        primeraParte = partesr[0].Replace(" ", string.Empty);
                        txtCodigo.Text = primeraParte;

                    }
                    Console.WriteLine(txtCodigo.Text);
                    // SLIDING mode overrides the step above and compares only the first two dash
                    // segments of field 0. A field 0 with a single segment throws
                    // IndexOutOfRangeException here.
                    if (Program.modo == "SLIDING" && codp != null)
                    {
                        txtCodigo.Text = codp[0] + "-" + codp[1];
                    }
                    // vali is the code with every '$' removed, so that a '$'-suffixed scan of the
                    // current model can be recognized as a reprint request.
                    string vali = txtCodigo.Text;
                    if (vali.Contains("$"))
                    {
                        vali = vali.Replace("$", "");

                    }
                    // A model scan ending in '$' reprints a single label instead of counting a
                    // piece. This needs labelsingle "SI" and COM "NO". The field is cleared and
                    // the handler returns whether or not Imprimir throws, so the count never
                    // changes on this path.
                    if (txtCodigo.Text.EndsWith("$") && Program.labelsingle == "SI" && string.Equals(Program.modelo, vali, StringComparison.OrdinalIgnoreCase) && Program.COM == "NO")
                    {
                        try
                        {
                            Imprimir();
                            txtCodigo.Text = "";
                            txtCodigo.Focus();
                            return;
                        }
                        catch (Exception ex)
                        {
                            txtCodigo.Text = "";
                            txtCodigo.Focus();
                            return;
                        }
                    }

                    if (string.Equals(Program.modelo, txtCodigo.Text, StringComparison.OrdinalIgnoreCase) || (Program.modo == "WRAPPING" && e.KeyChar == (char)32))
                    {
                        if (Program.modo == "WRAPPING")
                        {
                            txtCodigo.Text = Program.modelo;
                        }
                        timerCodigo.Stop();
                        timerFoto.Stop();
                        // ban simply mirrors whether labelsingle is "SI" at the moment of the
                        // scan.
                        if (Program.labelsingle == "SI")
                        {
                            ban = true;
                        }
                        else
                        {
                            ban = false;
                        }
                        txtCodigo.Text = txtCodigo.Text.ToUpper();

                        numserie = txtCodigo.Text;
                        txtCodigo.Enabled = false;
                        fecha = DateTime.Now.ToString("yyyy-MM-dd");
                        hora = DateTime.Now.ToString("HH:mm:ss");

                        // celdaActual counts the filled cells of the Filas × Columnas box layout,
                        // and the cell just filled is handed to timerlayout to blink. Once every
                        // cell is filled, celdaActual stops advancing while con keeps counting.
                        // Example: a 2×3 grid with celdaActual 5 blinks cell 5 and then stops at
                        // 6.
                        if (celdaActual < Filas * Columnas)
                        {
                            celdaParpadeante = celdaActual;
                            celdaActual++;

                            // Asegurarse de que la nueva celda esté dentro del rango permitido
                            if (celdaParpadeante >= 0 && celdaParpadeante < Filas * Columnas)
                            {
                                parpadeosRestantes = 10; // 5 parpadeos
                                timerlayout.Start();
                            }
                            // Invalidate asks panelCaja to repaint, so the newly filled cell shows
                            // up.
                            panelCaja.Invalidate();
                        }

                        // con is the 1-based position of this piece in the box and is stored as
                        // NoLugarEnCaja. Example: the third accepted scan gets con 3.
                        con++;
                        Console.WriteLine(con);
                        // parametro is set only by the P-prefix and SLIDING branches, so only
                        // those scans keep it in the record.
                        if(ini.StartsWith("P", StringComparison.OrdinalIgnoreCase) || Program.modo == "SLIDING")
                        {
                            registrosTemporales.Add(new Registro
                                {
                                    NumSerie = numserie,
                                    Fecha = fecha,
                                    Hora = hora,
                                    Parametro = parametro,
                                    NoLugarEnCaja = con
                                });
                        }
                        else
                        {
                            registrosTemporales.Add(new Registro
                            {
                                NumSerie = numserie,
                                Fecha = fecha,
                                Hora = hora,
                                NoLugarEnCaja = con
                            });
                        }

                        // The history list mirrors each registration with serial, date and time.
                        // The newest row is selected, focused and scrolled into view.
                        ListViewItem item = new ListViewItem(numserie);
                        item.SubItems.Add(fecha);
                        item.SubItems.Add(hora);
                        listHistorial.Items.Add(item);
                        if (listHistorial.Items.Count > 0)
                        {
                            // Seleccionar el último ítem
                            int lastIndex = listHistorial.Items.Count - 1;

                            // Deseleccionar otros ítems
                            listHistorial.SelectedItems.Clear();

                            // Seleccionar el último ítem
                            listHistorial.Items[lastIndex].Selected = true;
                            listHistorial.Items[lastIndex].Focused = true;

                            // Asegurarse de que el último ítem sea visible
                            listHistorial.EnsureVisible(lastIndex);
                        }
                        // The Registro and the list row already hold these values, so the shared
                        // fields are cleared for the next scan.
                        numserie = "";
                        txtCodigo.Enabled = true;
                        txtCodigo.Text = "";
                        fecha = "";
                        hora = "";

                        lblContador.Text = "Contador: " + con;
                        labelSNP.Text = "SNP: " + Program.snp;
                        if (Program.olsdos == 1)
                        {
                            Task.Run(async () =>
                            {
                                try
                                {
                                    Invoke(new Action(() =>
                                    {
                                    }));

                                }
                                catch (Exception ex)
                                {
                                    Invoke(new Action(() =>
                                    {
                                    }));

                                }
                                finally { Invoke(new Action(() =>
                                {
                                })); }
                            });
                        }
                        // Marks the moment of the last counted piece for the half-second throttle
                        // at the top of the handler.
                        lastRegisterTime = DateTime.Now;

                        // In inspection modes the counted piece is passed on as "OK" through
                        // Next().
                        if (Program.inspeccion == "SI" || Program.ensam_inspeccion == "SI")
                        {
                            txtCodigo.Text = "OK";
                            Next();
                        }

                        // The box is full when con equals Program.snp. txtCodigo is disabled so
                        // that no more pieces can be scanned until the box is closed.
                        if (con == Program.snp)
                        {
                            txtWO.Visible = true;
                            labelWO.Visible = true;

                            txtCodigo.Enabled = false;
                            txtCodigoWO.Visible = true;
                            Console.WriteLine("TXTCODIGO: " + txtCodigo.Enabled);


                            // With workOrderSiNo "SI" the box is closed through a work-order
                            // prompt. Otherwise the else branch closes it at once.
                            if (Program.workOrderSiNo == "SI")
                            {

                                // Both SAP sends run on the thread pool so the form keeps
                                // painting. A failed send queues a Copy() of its table in
                                // _colaPendientesSAP, tagged 1 for LH or 2 for RH. The snapshot
                                // stays intact even when dtWorkOrder or dtWorkOrderun is cleared
                                // later.
                                if (Program.sap == 1)
                                {
                                    
                                    bool result = await Task.Run(() => WorkS.SendData(dtWorkOrder));
                                    bool resultr = await Task.Run(() => WorkS.SendData(dtWorkOrderun));
                                    if (!result)
                                    {
                                        _colaPendientesSAP.Add((dtWorkOrder.Copy(), null, 1));
                                        MostrarMensajeTemporal("⚠️ SAP LH no disponible, se reintentará automáticamente.", 4);
                                    }
                                    if (!resultr)
                                    {
                                        _colaPendientesSAP.Add((dtWorkOrderun.Copy(), null, 2));
                                        MostrarMensajeTemporal("⚠️ SAP RH no disponible, se reintentará automáticamente.", 4);
                                    }

                                    // Si ambos fallaron, no avanzamos con el scan de WO
                                    if (!result && !resultr)
                                    {
                                        txtCodigoWO.Visible = false;
                                        labelWO.Visible = false;
                                        txtCodigo.Enabled = true;
                                        con--;
                                        lblContador.Text = "Contador: " + con;
                                        labelSNP.Text = "SNP: " + Program.snp;
                                        if (listHistorial.Items.Count > 0)
                                        {
                                            int lastIndex = listHistorial.Items.Count - 1;
                                            listHistorial.Items.RemoveAt(lastIndex);

                                            if (listHistorial.Items.Count > 0)
                                            {
                                                // After RemoveAt, lastIndex - 1 is the new last row.
                                                // Example: with 5 rows, lastIndex is 4; after the
                                                // removal 4 rows remain and row 3 is selected.
                                                listHistorial.Items[lastIndex - 1].Selected = true;
                                                listHistorial.Items[lastIndex - 1].Focused = true;
                                                listHistorial.EnsureVisible(lastIndex - 1);
                                            }
                                        }
                                        if (registrosTemporales.Count > 0)
                                            registrosTemporales.RemoveAt(registrosTemporales.Count - 1);
                                        txtCodigo.Focus();
                                        return;
                                    }
                                }
                                // olsdos 1 asks for a release QR code, and any other value asks
                                // for a work-order code. Both dialogs receive dtWorkOrder.
                                if (Program.olsdos == 1)
                                {
                                    using (var inputForm = new Input("Trazabilidad", "Por favor, escanee el código QR del Realease:", dtWorkOrder))
                                    {
                                        if (inputForm.ShowDialog() == DialogResult.OK)
                                        {
                                            string scannedCode = inputForm.Result;

                                            if (string.Equals(scannedCode, scannedCode, StringComparison.OrdinalIgnoreCase))
                                            {
                                                // WORK ORDER correcta: habilitar siguiente scan o lógica:
                                                txtWO.Text = scannedCode;
                                                // valorWOGlobal keeps the accepted code until
                                                // TxtCodigoWO_KeyPress passes it to
                                                // ActualizarWorkOrderAsync. txtCodigoWO is then
                                                // focused for the part-number confirmation.
                                                valorWOGlobal = scannedCode;
                                                labelWO.Text = "Numero de Parte:";
                                                // Limpiar and prepare for next scan
                                                txtWO.Text = "";
                                                txtWO.Visible = false;
                                                txtCodigoWO.Visible = true;
                                                txtCodigoWO.Enabled = true;
                                                txtCodigoWO.Focus();
                                            }
                                            else
                                            {
                                                MessageBox.Show($"El código escaneado ({scannedCode}) no coincide con el último registrado ({scannedCode}).", "Código Incorrecto", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                            }
                                        }
                                        else
                                        {
                                            // After a cancelled dialog nothing is reset: con stays
                                            // at snp and txtCodigo stays disabled, so the box
                                            // remains full and the timers are not restarted below.
                                            MessageBox.Show("No se ingresó un código válido.", "Acción Cancelada", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                        }
                                    }
                                }
                                else
                                {
                                    using (var inputForm = new Input("Trazabilidad", "Por favor, ingrese el código de WORK ORDER:", dtWorkOrder))
                                    {
                                        if (inputForm.ShowDialog() == DialogResult.OK)
                                        {
                                            string userInput = inputForm.Result;

                                            // A code is accepted when it is non-empty and starts
                                            // with "WO0" or "S", ignoring case.
                                            if (!string.IsNullOrEmpty(userInput) && (userInput.StartsWith("WO0", StringComparison.OrdinalIgnoreCase) || userInput.StartsWith("S", StringComparison.OrdinalIgnoreCase)))
                                            {
                                                // WORK ORDER correcta: habilitar siguiente scan o lógica:
                                                txtWO.Text = userInput;
                                                string valorWO = txtWO.Text;
                                                valorWOGlobal = valorWO;
                                                labelWO.Text = "Numero de Parte:";

                                                // Limpiar y preparar para el próximo escaneo
                                                txtWO.Text = "";
                                                txtWO.Visible = false;
                                                txtCodigoWO.Visible = true;
                                                txtCodigoWO.Enabled = true;
                                                txtCodigoWO.Focus();
                                                txtCodigoWO.Select();
                                            }
                                            else
                                            {
                                                MessageBox.Show("El código ingresado no es válido. Debe comenzar con 'WO0'.",
                                                                "Error de Validación",
                                                                MessageBoxButtons.OK,
                                                                MessageBoxIcon.Warning);
                                            }
                                        }
                                        else
                                        {
                                            MessageBox.Show("No se ingresó un código válido.", "Acción Cancelada", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                if (Program.inspeccion == "SI" || Program.ensam_inspeccion == "SI")
                                {
                                    // In inspection modes the box's records are saved for the
                                    // current model before any of the session values are cleared.
                                    GuardarRegistrosEnBaseDeDatoAsyncgp12(Program.modelo);

                                }

                                // In the SLIDING area the model and session stay loaded and
                                // scanning resumes for the next box. Every other area tears down
                                // the whole session, so a new model must be chosen.
                                if (Program.area == "SLIDING")
                                {
                                    Program.cambio = "";


                                    txtCodigo.Enabled = true;


                                    txtCodigo.Select();
                                    txtCodigo.Focus();
                                    if (Program.inspeccion == "SI" || Program.ensam_inspeccion == "SI")
                                    {
                                        chart1.Series.Clear();
                                        registrosDefectos.Clear();
                                        label3.Text = "0";
                                        label16.Text = "0";
                                        label18.Text = "0";

                                    }
                                }
                                else
                                {
                                    // Clears the loaded model, its image, the box size and the QR
                                    // data, closes the zone window, and stops the timers so that
                                    // only model selection (txtModelo, comboBoxModelos,
                                    // btnIniciar) stays usable.
                                    Program.imagenModelo = null;
                                    Program.modelo = "";
                                    Program.snp = 0;
                                    Program.cambio = "";
                                    Program.clientem = "";
                                    Program.area = "";
                                    Program.alto = 0;
                                    LimpiarQR();
                                    Program.lote = "";

                                    if (updateTimer is null)
                                    {

                                    }
                                    else { updateTimer.Stop(); }
                                    if (formZona != null)
                                    {
                                        formZona.Close();
                                        formZona = null;
                                    }

                                    Program.ancho = 0;
                                    picModelo.Image = null;
                                    refreshbtn.Enabled = false;
                                    timerCodigo.Stop();
                                    timerFoto.Stop();
                                    txtCodigo.Enabled = false;
                                    btnIniciar.Enabled = true;

                                    DetenerTemporizador();


                                    // The serial port is closed only if it exists and is open, so
                                    // ending a session without an open port does nothing here.
                                    if (puerto != null && puerto.IsOpen)
                                    {
                                        puerto.Close();
                                        Console.WriteLine("Puerto cerrado correctamente.");
                                    }
                                    debeDibujar = false;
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
                                    }
                                    impresionbtn.Enabled = false;
                                    txtModelo.Enabled = true;
                                    txtModelo.Text = "";
                                    dtWorkOrder?.Clear();
                                    dtMaterials?.Clear();
                                    wo.Enabled = false;
                                    wo1.Enabled = false;
                                    Console.WriteLine(con);
                                    comboBoxModelos.Enabled = true;
                                    // Pre-fills txtModelo with the model still selected in the
                                    // combo box so the operator can start again quickly.
                                    if (comboBoxModelos.SelectedIndex != -1)
                                    {
                                        txtModelo.Text = comboBoxModelos.SelectedItem.ToString();
                                    }
                                    if ((Program.labelsingle == "SI" && Program.COM == "NO") || Program.modo == "FINES")
                                    {
                                        panelQR.Visible = true;
                                    }
                                    txtModelo.Select();
                                    txtModelo.Focus();
                                }
                                MostrarMensajeTemporal("Ya se llenó la caja");

                                txtCodigoWO.Visible = false;
                                txtCodigoWO.Enabled = false;
                                lblContador.Text = "Contador: " + con;
                                txtCodigoWO.Text = "";
                                listHistorial.Items.Clear();
                                hora = "";
                                id = "";
                                fecha = "";
                                con = 0;
                                celdaActual = 0;
                                lblContador.Text = "Contador: " + con;
                                labelSNP.Text = "SNP: " + Program.snp;
                                ban = true;
                                txtCodigo.Text = "";
                                labelWO.Visible = false;
                                txtWO.Visible = false;
                                def = 0;
                                ban = true;

                                txtModelo.Select();
                                txtModelo.Focus();

                            }

                        }
                        if (Program.testing == 1)
                        {
                        }
                        else
                        {
                            GuardarRegistrosEnBaseDeDatosAsync();
                        }
                        // Records are cleared here only when workOrderSiNo is not "SI" and the box
                        // was just reset. With "SI" they stay until the work order is confirmed.
                        if (con == 0 && Program.workOrderSiNo != "SI")
                        {
                            registrosTemporales.Clear();
                        }

                        // The timers restart only when the field is usable again. On the
                        // work-order path it is still disabled, so the timers stay stopped until
                        // the box is closed.
                        if (txtCodigo.Enabled)
                        {
                            timerFoto.Start();
                            timerCodigo.Start();
                            txtCodigo.Focus();

                            txtCodigo.Select();
                        }

                    }
                    else
                    {
                        // In inspection modes an entry of two or more digits is read as a defect
                        // number. The typed key is appended, and Enter adds '\r'. int.TryParse's
                        // default integer style allows trailing white space, so "12\r" still
                        // parses as 12.
                        if (Program.inspeccion == "SI" || Program.ensam_inspeccion == "SI")
                        {
                            string textoActual = txtCodigo.Text + e.KeyChar;

                            if (textoActual.Length >= 2 && int.TryParse(textoActual, out int numero))
                            {
                                if (mapaDefectos.ContainsKey(numero))
                                {
                                    // Antes de aceptar el defecto "Daño", lo preguntamos si esModelo==true
                                    string defectoc = mapaDefectos.ContainsKey(numero) ? mapaDefectos[numero] : "";

                                    // A "Daño" defect on a model with esModelo set is not counted.
                                    // Instead the zone window is shown, or blinked if it is
                                    // already open: three rounds of 0.5 and 1.0 opacity, 100 ms
                                    // each, about 600 ms in all. The blink runs on a pool thread
                                    // and marshals each change through Invoke.
                                    if (esModelo && defectoc.Equals("Daño", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Muestro/actualizo la ventana DefectoZona
                                        if (formZona != null)
                                        {
                                            // Ya existe: ahora la traemos al frente y hacemos BLINK 3 veces
                                            Task.Run(() =>
                                            {
                                                for (int i = 0; i < 3; i++)
                                                {
                                                    // parpadeo: sube y baja la opacidad
                                                    formZona.Invoke((MethodInvoker)(() => formZona.Opacity = 0.5));
                                                    Thread.Sleep(100);
                                                    formZona.Invoke((MethodInvoker)(() => formZona.Opacity = 1.0));
                                                    Thread.Sleep(100);
                                                }
                                            });
                                        }
                                        else
                                        {
                                            // Crear nueva ventana
                                            MostrarSeleccionZona(null, txtCodigo, mapaDefectos);
                                        }

                                        // Limpiamos lo que el usuario metió y le devolvemos el foco
                                        txtCodigo.Clear();
                                        txtCodigo.Focus();
                                        return; // no contabilizamos “Daño”
                                    }
                                    // Mapea el defecto visible en el ListBox
                                    txtCodigo.Text = defectoc;
                                    txtCodigo.SelectionStart = txtCodigo.Text.Length;

                                    string numSerie = Program.descripcion;

                                    string fecha = DateTime.Now.ToString("yyyy-MM-dd");
                                    string hora = DateTime.Now.ToString("HH:mm:ss");
                                    string defecto = txtCodigo.Text;
                                }
                                else
                                {
                                    MostrarMensajeTemporal("No existe un defecto con ese número.");
                                    txtCodigo.Clear();
                                }

                                // Handled keeps the Enter key from being processed further after
                                // the defect lookup.
                                e.Handled = true;
                                return;
                            }
                        }

                        // An empty Enter does nothing apart from returning focus to the field.
                        if (txtCodigo.Text == "")
                        {
                            txtCodigo.Text = "";
                            txtCodigo.Focus();
                            return;
                        }

                        // "F0" is rejected with a prompt telling the operator to scan the barcode.
                        if (txtCodigo.Text == "F0")
                        {

                            MostrarMensajeTemporal("Escaneo el QR, Escanie el Codigo de Barras");
                            txtCodigo.Text = "";
                            txtCodigo.Focus();
                            return;
                        }

                        // The mismatched code is published through Program.modEscaneado for the
                        // modal Alerta, and the timers stop while it is open. Only when the dialog
                        // leaves Program.alerta at "SI" are the fields cleared and scanning
                        // resumed. Otherwise the field and timers stay as they were.
                        Program.modEscaneado = txtCodigo.Text;
                        timerCodigo.Stop();
                        timerFoto.Stop();
                        Alerta al = new Alerta();
                        al.ShowDialog();

                        if (Program.alerta == "SI")
                        {
                            numserie = "";
                            Program.alerta = "";
                            Program.modEscaneado = "";
                            fecha = "";
                            hora = "";
                            txtCodigo.Enabled = true;
                            txtCodigo.Text = "";
                            timerFoto.Start();
                            timerCodigo.Start();
                            txtCodigo.Focus();

                            txtCodigo.Select();

                        }
                    }



                }
            }
            catch (IndexOutOfRangeException ex)
            {
                // Short numeric entries end up here because they lack the fields the mode splits
                // expect. Example: in SLIDING mode "12" splits into one field, and reading cod[2]
                // throws. In inspection modes such input therefore gets the same defect-number
                // lookup as the normal path.
                if (Program.inspeccion == "SI" || Program.ensam_inspeccion == "SI")
                {
                    string textoActual = txtCodigo.Text + e.KeyChar;

                    if (textoActual.Length >= 2 && int.TryParse(textoActual, out int numero))
                    {
                        if (mapaDefectos.ContainsKey(numero))
                        {
                            // Antes de aceptar el defecto "Daño", lo preguntamos si esModelo==true
                            string defectoc = mapaDefectos.ContainsKey(numero) ? mapaDefectos[numero] : "";

                            if (esModelo && defectoc.Equals("Daño", StringComparison.OrdinalIgnoreCase))
                            {
                                // Muestro/actualizo la ventana DefectoZona
                                if (formZona != null)
                                {
                                    // Ya existe: ahora la traemos al frente y hacemos BLINK 3 veces
                                    Task.Run(() =>
                                    {
                                        for (int i = 0; i < 3; i++)
                                        {
                                            // parpadeo: sube y baja la opacidad
                                            formZona.Invoke((MethodInvoker)(() => formZona.Opacity = 0.5));
                                            Thread.Sleep(100);
                                            formZona.Invoke((MethodInvoker)(() => formZona.Opacity = 1.0));
                                            Thread.Sleep(100);
                                        }
                                    });
                                }
                                else
                                {
                                    // Crear nueva ventana
                                    MostrarSeleccionZona(null, txtCodigo, mapaDefectos);
                                }

                                // Limpiamos lo que el usuario metió y le devolvemos el foco
                                txtCodigo.Clear();
                                txtCodigo.Focus();
                                e.Handled = true;
                                return; // no contabilizamos “Daño”
                            }
                            // Mapea el defecto visible en el ListBox
                            txtCodigo.Text = defectoc;
                            txtCodigo.SelectionStart = txtCodigo.Text.Length;

                            string numSerie = Program.descripcion;

                            string fecha = DateTime.Now.ToString("yyyy-MM-dd");
                            string hora = DateTime.Now.ToString("HH:mm:ss");
                            string defecto = txtCodigo.Text;

                            e.Handled = true;
                            return;
                        }
                        else
                        {
                            MostrarMensajeTemporal("No existe un defecto con ese número.");
                            txtCodigo.Clear();
                            e.Handled = true;
                            return;
                        }
                    }
                }

                // Any other index failure is reported as a badly formatted scan. The field is
                // cleared and re-enabled for another try.
                MostrarMensajeTemporal("⚠️ Formato incorrecto en el código escaneado. Verifica e intenta nuevamente.");
                Console.WriteLine("Error de índice: " + ex.Message);
                txtCodigo.Text = "";
                txtCodigo.Enabled = true;
                txtCodigo.Focus();
            }
            catch (Exception ex)
            {
                // Opcional: mostrar el detalle del error
                MessageBox.Show("Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Returns the qr_code of the newest report_realease row ordered by created, or an empty
        /// string when the table has no rows. A NULL qr_code also gives an empty string, because
        /// DBNull.ToString() returns "".
        /// </summary>
        private string GetLastQrCodeFromDatabase()
        {
            // Query: last record in report_realease table based on a 'created' column
            const string query = @"
        SELECT qr_code
        FROM trazabilidad.report_realease
        ORDER BY created DESC
        LIMIT 1;";

            // The using blocks dispose the command and the connection even if Open or
            // ExecuteScalar throws.
            using (MySqlConnection connection = Conexion.ObtenerConexion())
            using (MySqlCommand command = new MySqlCommand(query, connection))
            {
                connection.Open();
                object result = command.ExecuteScalar();
                return result == null ? string.Empty : result.ToString();
            }
        }
        private void TxtWO_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == (char)Keys.Return)
            {
            }
        }
        /// <summary>
        /// Shared, static entry point for the toast messages used throughout the form. The message
        /// is shown for 2 seconds unless a duration is given.
        /// </summary>
        public static void MostrarMensajeTemporal(string texto, int tiempoEnSegundos = 2)
        {
            ToastNotifier.Mostrar(texto, tiempoEnSegundos);
        }
        /// <summary>
        /// Pulls focus back whenever the form loses activation, unless _abriendoFormulario says
        /// another window is being opened on purpose.
        /// </summary>
        private void MenuOperador_Deactivate(object sender, EventArgs e)
        {
            // Si no estamos en el proceso de abrir otra ventana,
            // obligamos a que siga activa.
            if (!_abriendoFormulario)
            {
                Activate();
            }
        }

        /// <summary>
        /// Confirms the filled box's part number after the work order. A leading "p" is dropped
        /// unless the code matches as it is, and the result must equal the model or Program.clientem before the work order is updated
        /// and the box reset.
        /// </summary>
        private void TxtCodigoWO_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == (char)Keys.Return)
            {
                string modeloval = txtCodigoWO.Text;
                // The P is stripped only when the raw code matches neither the model nor
                // Program.clientem. Example: with model "12345", the scan "P12345" becomes "12345"
                // and passes. A model that itself begins with P, such as "P100", still matches
                // "P100" unchanged.
                if (modeloval.StartsWith("p", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(modeloval, Program.modelo, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(Program.clientem, modeloval, StringComparison.OrdinalIgnoreCase))
                    {
                        modeloval = modeloval.Substring(1);
                    }

                    if (string.Equals(modeloval, Program.modelo, StringComparison.OrdinalIgnoreCase)
               ||
               string.Equals(Program.clientem, modeloval, StringComparison.OrdinalIgnoreCase))
                {

                    try
                    {
                        // valorWOGlobal is the work order or release code accepted in
                        // txtCodigo_KeyPress.
                        ActualizarWorkOrderAsync(valorWOGlobal);
                    }

                    catch (Exception ex)
                    {
                        return;
                    }

                    if (Program.inspeccion == "SI" || Program.ensam_inspeccion == "SI")
                    {
                        GuardarRegistrosEnBaseDeDatoAsyncgp12(Program.modelo);


                    }

                    // Single-label HIGH mode in the listed areas keeps the model loaded and
                    // resumes scanning. Every other setup tears down the session as in
                    // txtCodigo_KeyPress.
                    if (Program.labelsingle == "SI" && Program.modo == "HIGH" && (Program.area == "Highland" || Program.area == "HighlandOpal" || Program.area == "SLIDING" || Program.area == "FRONTIER"))
                    {
                        Program.cambio = "";


                        txtCodigo.Enabled = true;


                        txtCodigo.Select();
                        txtCodigo.Focus();
                        if (Program.inspeccion == "SI" || Program.ensam_inspeccion == "SI")
                        {
                            chart1.Series.Clear();
                            registrosDefectos.Clear();
                            label3.Text = "0";
                            label16.Text = "0";
                            label18.Text = "0";

                        }
                    }
                    else
                    {
                        Program.imagenModelo = null;
                        Program.snp = 0;
                        Program.cambio = "";
                        Program.clientem = "";
                        Program.area = "";
                        Program.alto = 0;
                        LimpiarQR();
                        Program.lote = "";

                        if (updateTimer is null)
                        {

                        }
                        else { updateTimer.Stop(); }
                        if (formZona != null)
                        {
                            formZona.Close();
                            formZona = null;
                        }

                        Program.ancho = 0;
                        picModelo.Image = null;
                        refreshbtn.Enabled = false;
                        timerCodigo.Stop();
                        timerFoto.Stop();
                        txtCodigo.Enabled = false;
                        btnIniciar.Enabled = true;

                        DetenerTemporizador();


                        if (puerto != null && puerto.IsOpen)
                        {
                            puerto.Close();
                            Console.WriteLine("Puerto cerrado correctamente.");
                        }
                        debeDibujar = false;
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
                        }
                        impresionbtn.Enabled = false;
                        txtModelo.Enabled = true;
                        txtModelo.Text = "";
                        dtWorkOrder?.Clear();
                        dtMaterials?.Clear();
                        wo.Enabled = false;
                        wo1.Enabled = false;
                        Console.WriteLine(con);
                        comboBoxModelos.Enabled = true;
                        if (comboBoxModelos.SelectedIndex != -1)
                        {
                            txtModelo.Text = comboBoxModelos.SelectedItem.ToString();
                        }
                        if ((Program.labelsingle == "SI" && Program.COM == "NO") || Program.modo == "FINES")
                        {
                            panelQR.Visible = true;
                        }
                    // Unlike the SLIDING branch of txtCodigo_KeyPress, the model is cleared here
                    // only in the teardown branch.
                    Program.modelo = "";
                        txtModelo.Select();
                    txtModelo.Focus();
                    }

                    MostrarMensajeTemporal("Ya se llenó la caja");

                    txtCodigoWO.Visible = false;
                    txtCodigoWO.Enabled = false;
                    lblContador.Text = "Contador: " + con;
                    txtCodigoWO.Text = "";
                    listHistorial.Items.Clear();
                    label9.Visible = false;
                    hora = "";
                    id = "";
                    fecha = "";
                    con = 0;
                    celdaActual = 0;
                    lblContador.Text = "Contador: " + con;
                    labelSNP.Text = "SNP: " + Program.snp;
                    listHistorial.Items.Clear();
                    ban = true;
                    registrosTemporales.Clear();
                    txtCodigo.Text = "";
                    labelWO.Visible = false;
                    txtWO.Visible = false;
                    def = 0;
                }
                else
                {

                    // A wrong part number only clears txtCodigoWO. The box stays full and waiting
                    // for a correct code.
                    MostrarMensajeTemporal("CODIGO DE PARTE INCORRECTO para esa workOrden");
                    txtCodigoWO.Text = "";
                }




            }

        }
        /// <summary>
        /// Only a close started by the user is intercepted. While a session is running (btnIniciar
        /// disabled), leaving requires a supervisor number entered through ModeloCambio, which must
        /// set Program.cambio to "SI"; otherwise the close is cancelled.
        /// </summary>
        private void MenuOperadorAlvitor_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                if (btnIniciar.Enabled == false)
                {
                    timerCodigo.Stop();
                    timerFoto.Stop();
                    var form = new ModeloCambio("No de nomina de supervisor para salir");
                    form.ShowDialog();
                    if (Program.cambio == "SI")
                    {
                        hora = "";
                        id = "";
                        fecha = "";
                        Program.clientem = "";
                        Program.nombre = "";
                        Program.modelo = "";
                        Program.nomina = "";
                        Program.snp = 0;

                        celdaActual = 0;
                        Program.lote = "";

                        // cambio is cleared so that an earlier "SI" cannot approve the next
                        // prompt.
                        Program.cambio = "";

                        if (updateTimer is null)
                        {

                        }
                        else { updateTimer.Stop(); }
                        timerCodigo.Stop();
                        timerFoto.Stop();
                        wo.Enabled = false;
                        wo1.Enabled = false;
                        operador.Enabled = false;
                        btnIniciar.Enabled = true;
                        debeDibujar = false;
                        Console.WriteLine(con);
                        if (formZona != null)
                        {
                            formZona.Close();
                            formZona = null;
                        }
                        defectoManager?.Dispose();
                        defectoManager = null;
                    }
                    else
                    {
                        e.Cancel = true;
                    }
                }
                // This is a separate if, not an else. It runs both when no session was active and
                // right after a supervisor-approved exit.
                if (btnIniciar.Enabled == true)
                {
                    if (formZona != null)
                    {
                        formZona.Close();
                        formZona = null;
                    }
                    hora = "";
                    id = "";
                    fecha = "";
                    Program.nombre = "";
                    Program.modelo = "";
                     Program.nomina = "";
                    Program.snp = 0;
                    Program.clientem = "";
                    
                    
                    timerCodigo.Stop();
                    timerFoto.Stop();
                    wo.Enabled = false;
                    wo1.Enabled = false;
                    operador.Enabled = false;
                    debeDibujar = false;

                    if (updateTimer is null)
                    {

                    }
                    else { updateTimer.Stop(); }
                    // defectoManager is disposed and set to null so that a later close does not
                    // use it again.
                    defectoManager?.Dispose();
                    defectoManager = null;
                    btnIniciar.Enabled = true;
                    Console.WriteLine(con);
                }
            }
        }
        /// <summary>
        /// Cancel delegates the whole teardown to ResetearPrograma.
        /// </summary>
        private void btnCancelar_Click(object sender, EventArgs e)
        {
            ResetearPrograma();
        }

        /// <summary>
        /// The layout is scaled from a 1920×1080 design to the primary screen, and the form is
        /// resized to fill it. Example: a 1366×768 screen gives scaleX 0.7115 and scaleY 0.7111.
        /// </summary>
        private void MenuOperador_Load(object sender, EventArgs e)
        {
            // Inicialización específica de MenuOperadorAlvitor
            lblContador.Text = "Contador: " + con;
            labelSNP.Text = "SNP: " + Program.snp;
            txtModelo.Focus();
            txtModelo.Select();
            txtCodigo.Enabled = false;

            // Calculamos la escala y redimensionamos
            int formWidth = 1920;
            int formHeight = 1080;
            int screenWidth = Screen.PrimaryScreen.Bounds.Width;
            int screenHeight = Screen.PrimaryScreen.Bounds.Height;
            scaleX = (float)screenWidth / formWidth;
            scaleY = (float)screenHeight / formHeight;
            this.Width = screenWidth;
            this.Height = screenHeight;
            ResizeAllControls(this);
        }

        /// <summary>
        /// Walks the control tree recursively, scaling each control's position and size. The int
        /// casts truncate, so 100 px at 0.7115 becomes 71.
        /// </summary>
        private void ResizeAllControls(Control parent)
        {
            foreach (Control ctrl in parent.Controls)
            {
                // Ajustamos la posición y dimensiones del control con base en la escala calculada
                ctrl.Left = (int)(ctrl.Left * scaleX);
                ctrl.Top = (int)(ctrl.Top * scaleY);
                ctrl.Width = (int)(ctrl.Width * scaleX);
                ctrl.Height = (int)(ctrl.Height * scaleY);

                // Ajustamos la fuente si el control la tiene definida
                if (ctrl.Font != null && (parent == this || !ReferenceEquals(ctrl.Font, parent.Font)))
                {
                    ctrl.Font = new Font(
                        ctrl.Font.FontFamily,
                        ctrl.Font.Size * scaleX,
                        ctrl.Font.Style
                    );
                }

                // Recursivamente ajustamos todos los controles hijos
                if (ctrl.Controls.Count > 0)
                    ResizeAllControls(ctrl);
            }
        }
        private void MenuOperador_Resize(object sender, EventArgs e)
        {

        }
    }
}
