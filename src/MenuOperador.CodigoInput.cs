using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.IO.Ports;
using System.IO.Pipes;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using Sharp7;
using BelreVex.Classes_Modelo_labels;
using BelreVex.Consulta_Altas.SAP;
using BelreVex.Services;
using ZXing;
using ZXing.QrCode;

namespace BelreVex
{
    public partial class MenuOperador : BaseScaledForm
    {
        private void ProcessCodigoInput(KeyPressEventArgs e, string scanText, bool fromSerial)
        {
            // With READQRM28 reading active, keyboard input is cleared on every key, so only
            // serial scans get through. The message is shown only for the committing key.
            if (IsReadQrM28ReadingActive() && IsMenuOperadorReadyForSerialSignal() && !fromSerial)
            {
                if (e != null && (e.KeyChar == Convert.ToChar(Keys.Return) || e.KeyChar == ' '))
                {
                    e.Handled = true;
                    MostrarMensajeTemporal("READQRM28 activo: el QR solo se acepta desde BVS.", 4);
                }

                txtCodigo.Text = "";
                return;
            }

            // The flag is written with Interlocked and read with Volatile, because it can be
            // touched from outside this event. While it is 1, every key press is swallowed and the
            // box is cleared, so no piece can be counted during a backflush.
            if (Volatile.Read(ref _newBackflushEnProceso) == 1)
            {
                if (e != null && (e.KeyChar == Convert.ToChar(Keys.Return) || e.KeyChar == ' '))
                {
                    e.Handled = true;
                    MostrarMensajeTemporal("Backflush en proceso. Espere antes de escanear otra pieza.", 3);
                }

                txtCodigo.Text = "";
                return;
            }

            // Serial text is copied into the box so both sources are read from txtCodigo.Text
            // below.
            if (scanText != null)
                txtCodigo.Text = scanText;
            try
            {
                // Keyboard input goes through multi-part handling before Enter is interpreted.
                // Serial input skips it.
                if (!fromSerial && TryHandleMultiPartScan(e))
                    return;

                // Only Enter, or a space when Program.espacio is "SI", commits a scan. Other keys
                // do nothing here.
                if (e.KeyChar == Convert.ToChar(Keys.Return) || (Program.espacio == "SI" && e.KeyChar == ' '))
                {
                    string modeloL21c;
                    string consecutivoL21c;
                    string txt = txtCodigo.Text.Trim();
                    if (TryHandleSingleInputCommand(txt))
                    {
                        e.Handled = true;
                        return;
                    }

                    if (IsPrinterSinglePrintCommand(txt) && HasAutomaticInputConfigured())
                    {
                        string msg = IsCydaRioPlcFlow()
                            ? "No escanee el QR con $. Espere el ciclo de vision y despues escanee la etiqueta impresa."
                            : "No escanee el QR con $. La etiqueta individual se imprime con la senal PLC/COM.";
                        MostrarMensajeTemporal(msg, 4);
                        SetCajaFlowAlert(msg);
                        txtCodigo.Text = "";
                        txtCodigo.Focus();
                        e.Handled = true;
                        return;
                    }
                    if (!IsMultiPartMode && !IsProductionModelActive())
                    {
                        e.Handled = true;
                        TryStartModelFromSingleInput(txt);
                        return;
                    }

                    if (!IsMultiPartMode && IsProductionModelActive() && LooksLikeDifferentModelScan(txt))
                    {
                        e.Handled = true;
                        ShowBlockedModelScan(txt);
                        return;
                    }

                    // When the FINA handler takes the scan, handledFina false means it was
                    // rejected. On acceptance, the box is set to the model so the model comparison
                    // below succeeds.
                    if (IsFinaIntegrationActive())
                    {
                        bool handledFina;
                        if (TryHandleFinaPieceScan(txt, out handledFina))
                        {
                            e.Handled = true;
                            if (!handledFina)
                            {
                                txtCodigo.Text = "";
                                txtCodigo.Focus();
                                return;
                            }

                            txtCodigo.Text = Program.modelo;
                            txt = txtCodigo.Text;
                        }
                    }

                    // In the single-part QA flow, QA codes are accepted only from the quality
                    // scanner and labels only from the operator scanner. A new label is refused
                    // while a piece is pending QA.
                    if (IsQaSinglePartFlow())
                    {
                        bool isQaDecision = IsQaProcessCode(txt);
                        if (isQaDecision && !CurrentInputIsQaScanner())
                        {
                            MostrarMensajeTemporal("QAPROCESSOK/NG solo se acepta desde scanner de calidad.", 2);
                            SetCajaFlowAlert("QAOK/QANG solo desde scanner de calidad.");
                            txtCodigo.Text = "";
                            txtCodigo.Focus();
                            return;
                        }

                        if (!isQaDecision && IsLegacyDefectNumberScan(txt))
                        {
                            MostrarMensajeTemporal("Defectos QA se registran desde el modal de calidad.", 2);
                            SetCajaFlowAlert("Defectos QA se registran en calidad.");
                            txtCodigo.Text = "";
                            txtCodigo.Focus();
                            return;
                        }

                        if (!isQaDecision && !CurrentInputIsOperatorScanner())
                        {
                            MostrarMensajeTemporal("La pieza debe escanearse con el scanner de operador.", 2);
                            SetCajaFlowAlert("Escanee etiqueta individual con scanner operador.");
                            txtCodigo.Text = "";
                            txtCodigo.Focus();
                            return;
                        }
                        if (!isQaDecision && qaTemp != null)
                        {
                            string pending = string.IsNullOrWhiteSpace(qaTemp.Parametro) ? "sin seriado" : qaTemp.Parametro;
                            MostrarMensajeTemporal("Termina QA de la pieza pendiente: " + pending + " antes de escanear otra etiqueta.", 5);
                            SetCajaFlowAlert("Termina QA pendiente: " + pending + ". Escanee QAOK/QANG.");
                            ShowQaStatus("QA pendiente", "Calidad debe escanear QAPROCESSOK o QAPROCESSNG.");
                            txtCodigo.Text = "";
                            txtCodigo.Focus();
                            return;
                        }
                    }

                    if (BlockPrinterSingleScanIfNeeded(txt))
                        return;

                    // When a QRVISION scan arrives and the previous count was approved with fewer
                    // than 30 pieces registered, no new photo is taken. Otherwise, the photo
                    // result decides whether other scans are blocked.
                    if (txt.Equals("QRVISION", StringComparison.OrdinalIgnoreCase) && Program.sistemavision == "SI" && Program.modo == "INYECCION")
                    {
                        txtCodigo.Text = "";
                        e.Handled = true;
                        if (_vfControlROI == null) return;

                        if (_vfControlROI.ConteoAprobado && _vfControlROI.PiezasRegistradas < 30)
                        {
                            MostrarMensajeTemporal("Ya se detectaron 30 piezas. Espera a que se completen los registros.", 2);
                            SetCajaFlowAlert("Vision: termine piezas detectadas.");
                        }
                        else
                        {
                            bool success = _vfControlROI.TomarFotoYContar();
                            if (success)
                            {
                                _bloqueadoPorROI = false;
                            }
                            else
                            {
                                _bloqueadoPorROI = true;
                            }
                        }
                        return;
                    }

                    // While the last photo failed, every scan except QRVISION is refused.
                    if (_vfControlROI != null && _bloqueadoPorROI)
                    {
                        txtCodigo.Clear();
                        e.Handled = true;
                        MostrarMensajeTemporal("Escanea QRVISION primero para contar piezas.", 2);
                        SetCajaFlowAlert("Escanee QRVISION para contar piezas.");
                        return;
                    }

                    // In FRONTIER with vision, a scan is refused until _visionBloqueada is true.
                    // Each registration sets it back to false, so every piece needs its own vision
                    // cycle.
                    if (Program.sistemavision == "SI" && !_visionBloqueada && Program.modo == "FRONTIER")
                    {
                        string waitMessage = _vfControl != null && _vfControl.EsperandoM2
                            ? "Esperando confirmacion de vision (M2.0)."
                            : "Primero presione ciclo o espere la senal M20.0 para imprimir etiqueta.";
                        MostrarMensajeTemporal(waitMessage, 2);
                        SetCajaFlowAlert(waitMessage);
                        txtCodigo.Text = "";
                        txtCodigo.Focus();
                        return;
                    }

                    // lastRegisterTime is set after each registration. For example, with a 1.5 s
                    // delay, a scan 0.8 s later is refused. For an approved vision count, the PLC
                    // wait is resumed so the count is not stalled.
                    double scanDelaySeconds = Program.NormalizePrinterSingleScanDelay(Program.PrinterSingleScanDelaySeconds);
                    if ((DateTime.Now - lastRegisterTime).TotalSeconds < scanDelaySeconds)
                    {
                        if (_vfControlROI != null && _vfControlROI.ConteoAprobado && Program.sistemavision == "SI" && Program.modo == "INYECCION")
                        {
                            _vfControlROI.ReanudarEsperaPlc();
                        }
                        MostrarMensajeTemporal(
                            "Debes esperar al menos " + scanDelaySeconds.ToString("0.###") + " segundo(s) antes de registrar nuevamente.", 2);
                        SetCajaFlowAlert("Espere " + scanDelaySeconds.ToString("0.###") + "s antes de escanear.");
                        txtCodigo.Enabled = true;
                        txtCodigo.Focus();
                        txtCodigo.Text = "";
                        return;
                    }

                    string parametro = "";
                    string numeroParte = "";
                    // QAPROCESSOK/NG skip all label parsing, so they reach the QA branch below as
                    // raw text.
                    if (Program.QAIN == "SI" && (string.Equals(txtCodigo.Text, "QAPROCESSNG", StringComparison.OrdinalIgnoreCase) || string.Equals(txtCodigo.Text, "QAPROCESSOK", StringComparison.OrdinalIgnoreCase)))
                    {
                        // Calidad: no continuar por todo el flujo normal.
                    }
                    else { 
                    // This is the two-label sequence. While estaEncendida is true, an internal
                    // label of the form PN+barcode+id+piece is expected. After
                    // MarcarUpdateEnsSiPinOK succeeds, the customer label is expected next
                    // (estaEncendida false). Registration sets the flag back to true.
                    if (estaEncendida == true && Program.modo != "INYECCION" && Program.trazabilidad == "SI")
                    {
                        string textoCompleto1 = txtCodigo.Text.Trim();
                        string[] partes = textoCompleto1.Split('+');
                        if (partes.Length != 4)
                        {
                            // A scan without exactly four parts whose first part is the model is
                            // the customer label, arriving when the internal one was due.
                            if (partes[0] == Program.modelo)
                            {
                                MostrarMensajeTemporal("Escanie la etiqueta Interna.", 2);
                                txtCodigo.Text = "";
                                return;
                            }
                            else
                            {
                                MostrarMensajeTemporal("QR inválido. Debe tener 4 partes separadas por '+'.", 2);
                                txtCodigo.Text = "";
                                return;
                            }
                        }
                        string przPN = partes[0];
                        if (!string.Equals(Program.modeloiny, przPN, StringComparison.OrdinalIgnoreCase))
                        {
                            MostrarMensajeTemporal("Numero De Parte escaneado No Coincide con el seleccionado.", 2);
                            txtCodigo.Text = "";
                            return;
                        }
                        string codigoBarra = partes[1];
                        string idd = partes[2];

                        int piezaQR;
                        if (!int.TryParse(partes[3], out piezaQR)) return;

                        bool ok;
                        using (MySqlConnection conn = Conexion.ObtenerConexion())
                        {
                            conn.Open();
                            ok = MarcarUpdateEnsSiPinOK(conn, przPN, codigoBarra, idd, piezaQR);
                        }

                        if (ok)
                        {
                            estaEncendida = false;
                            txtCodigo.Text = "";
                            MostrarMensajeTemporal("Ahora Escanie la etiqueta de Cliente", 2);
                            label19.Text = "Ahora Escanie la etiqueta de Cliente";
                        }
                        return;
                    }

                    // Only the text before the first '+' is kept, and a space at index 5 is
                    // removed. For example, "ABCDE 123+X" becomes "ABCDE123".
                    if (Program.modo == "FRONTIER")
                    {
                        string textoOriginal = txtCodigo.Text;
                        string[] parte = textoOriginal.Split(new[] { '+' }, 2);
                        string textoIzquierdo = parte[0];
                        string modificado = textoIzquierdo.Length > 5 && textoIzquierdo[5] == ' '
                            ? textoIzquierdo.Remove(5, 1)
                            : textoIzquierdo;
                        txtCodigo.Text = modificado;
                    }

                    // A repeat is rejected if it is in the current box from today or already
                    // stored today. Prefixing numeroParte with "P" makes the record keep its
                    // parameter.
                    if ((string.Equals(Program.area, "L21C", StringComparison.OrdinalIgnoreCase) || IsReadQrM28Mode())
                        && TryParseL21cLabel(txtCodigo.Text, out modeloL21c, out consecutivoL21c))
                    {
                        if (registrosTemporales.Any(registro =>
                                string.Equals(registro.NumSerie?.Trim(), modeloL21c, StringComparison.OrdinalIgnoreCase) &&
                                string.Equals(registro.Parametro?.Trim(), consecutivoL21c, StringComparison.OrdinalIgnoreCase) &&
                                EsRegistroDelDiaActual(registro.Fecha)) ||
                            ConsultaReporte.ExisteEtiquetaL21cRegistradaHoy(modeloL21c, consecutivoL21c, !IsReadQrM28Mode()))
                        {
                            MostrarMensajeTemporal("Etiqueta L21C ya registrada hoy.", 2);
                            txtCodigo.Text = "";
                            txtCodigo.Enabled = true;
                            txtCodigo.Focus();
                            return;
                        }

                        txtCodigo.Text = modeloL21c;
                        numeroParte = "P" + modeloL21c;
                        parametro = consecutivoL21c;
                    }

                    if (string.Equals(Program.modo, "VENTILAS", StringComparison.OrdinalIgnoreCase))
                    {
                        string modeloVentilas;
                        string parametroVentilas;
                        if (TryParseVentilasPartWithSerialScan(txtCodigo.Text, out modeloVentilas, out parametroVentilas))
                        {
                            txtCodigo.Text = modeloVentilas;
                            numeroParte = "P" + modeloVentilas;
                            parametro = parametroVentilas;

                            // Duplicate counters are rejected against both the model and the
                            // parameter.
                            if (EsParametroDuplicado(parametro, modeloVentilas))
                            {
                                MostrarMensajeTemporal("Conteo de la etiqueta repetido cheque la etiqueta", 2);
                                txtCodigo.Focus();
                                txtCodigo.Text = "";
                                return;
                            }
                        }
                    }

                    if (txtCodigo.Text.StartsWith("P", StringComparison.OrdinalIgnoreCase))
                    {
                        string modeloParte;
                        string parametroScanner;
                        if (TryParsePartWithSerialScan(txtCodigo.Text, out modeloParte, out parametroScanner))
                        {
                            txtCodigo.Text = modeloParte;
                            numeroParte = "P" + modeloParte;
                            parametro = parametroScanner;

                            if (EsParametroDuplicado(parametro, modeloParte))
                            {
                                MostrarMensajeTemporal("Conteo de la etiqueta repetido cheque la etiqueta", 2);
                                txtCodigo.Focus();
                                txtCodigo.Text = "";
                                return;
                            }
                        }
                        else if (RequiereFormatoEtiquetaPorArea())
                        {
                            MostrarMensajeTemporal("Etiqueta no corresponde al formato de " + Program.area + ". Use: " + ObtenerFormatoEtiquetaEsperado(), 2);
                            SetCajaFlowAlert("Formato de etiqueta " + Program.area + " incorrecto.");
                            txtCodigo.Text = "";
                            txtCodigo.Enabled = true;
                            txtCodigo.Focus();
                            return;
                        }
                    }


                    string[] datoscam = null;
                    // SLIDING labels have at least six space-separated fields. Field 0 is the dash
                    // model, field 1 is the serial parameter, and fields 2–5 are colon lists. A
                    // shorter label throws and is handled by the IndexOutOfRangeException catch.
                    if (Program.modo == "SLIDING")
                    {
                        string[] primero = txtCodigo.Text.Split(' ');
                        datoscam = primero[0].Split('-');
                        string[] camara = primero[2].Split(':');
                        string[] configuraciones = primero[3].Split(':');
                        string[] comandos = primero[4].Split(':');
                        string[] codigosRechazo = primero[5].Split(':');


                        if (EsParametroDuplicado(primero[1], null))
                        {
                            MostrarMensajeTemporal("El numero de parte ya esta registrado", 2);
                            txtCodigo.Text = "";
                            txtCodigo.Enabled = true;
                            txtCodigo.Focus();
                            return;
                        }

                        parametro = primero[1];
                        Console.WriteLine("Parametro " + parametro);


                    }
                    // parte1 is taken from the text as it stands here, before the SLIDING, '/',
                    // space and INYECCION rewrites. The space strip at the end of this block
                    // writes this earlier value back into the box.
                    string[] partit = txtCodigo.Text.Split('-');
                    string parte1 = partit[0];
                    Console.WriteLine(txtCodigo.Text);
                    if (Program.modo == "SLIDING" && datoscam != null)
                    {
                        // The box is rebuilt from the first two dash parts of field 0. For
                        // example, "AB-12-X SER …" becomes "AB-12".
                        txtCodigo.Text = datoscam[0] + '-' + datoscam[1];
                    }
                    // All '$' characters are stripped so that "MODEL$" can be compared with
                    // Program.modelo.
                    string modeloEscaneado = txtCodigo.Text;
                    if (modeloEscaneado.Contains("$"))
                    {
                        modeloEscaneado = modeloEscaneado.Replace("$", "");
                    }

                    // This is the manual single-label print path. It fires on "MODEL$" when
                    // unoporunosinqr is "NO", or on any committed scan while ban is true with
                    // unoporuno 1; the second alternative does not look at the text. It never
                    // fires when PLC/COM input is configured. ban is set back to true at each
                    // registration.
                    if (((((txtCodigo.Text.EndsWith("$") && Program.labelsingle == "SI") &&
                          string.Equals(Program.modelo, modeloEscaneado, StringComparison.OrdinalIgnoreCase))
                         && Program.unoporunosinqr == "NO") || (ban == true && Program.unoporuno == 1)
                        ) && !HasAutomaticInputConfigured())
                    {

                        try
                        {
                            if (TryQueuePrinterSingleManualPrint())
                            {
                                txtCodigo.Text = "";
                                txtCodigo.Focus();
                                return;
                            }

                            // In INYECCION with traceability, the label is printed only when
                            // InsertarConsecutivo returns true.
                            if (Program.trazabilidad == "SI" && Program.modo == "INYECCION")
                            {
                                bool err;
                                using (MySqlConnection conn = Conexion.ObtenerConexion())
                                {
                                    conn.Open();
                                    err = InsertarConsecutivo(conn);
                                }
                                if (err)
                                {
                                    Imprimir(false);
                                }
                            }
                            else
                            {
                                Imprimir(false);
                            }

                            ban = false;
                            txtCodigo.Text = "";
                            txtCodigo.Focus();
                            return;
                        }
                        catch (Exception)
                        {
                            txtCodigo.Text = "";
                            txtCodigo.Focus();
                            return;
                        }
                    }

                    // The fourth '+' field is the counter. For example, "PN+BAR+ID+17" leaves "PN"
                    // in the box and "17" as the parameter. Labels with fewer than four parts go
                    // to the index catch.
                    if (Program.trazabilidad == "SI" && Program.modo == "INYECCION")
                    {
                        string textoCompleto = txtCodigo.Text.Trim();
                        string[] partes = textoCompleto.Split('+');
                        txtCodigo.Text = partes[0];
                        parametro = partes[3];  
                        if (EsParametroDuplicado(parametro, null))
                        {
                            MostrarMensajeTemporal("Conteo de la etiqueta repetido cheque la etiqueta", 2);
                            txtCodigo.Focus();
                            txtCodigo.Text = "";
                            return;
                        }
                    }

                    Console.WriteLine("antes de entrarr " + txtCodigo.Text);
                    // "MODEL/SERIAL" becomes "MODEL" with parameter "SERIAL". Anything after a
                    // second '/' is ignored.
                    if (!string.IsNullOrWhiteSpace(txtCodigo.Text) && txtCodigo.Text.Contains("/"))
                    {

                        string[] split = txtCodigo.Text.Split('/');
                        txtCodigo.Text = split[0];

                        if (EsParametroDuplicado(split[1], null))
                        {
                            MostrarMensajeTemporal("El numero de parte ya esta registrado", 2);
                            txtCodigo.Text = "";
                            txtCodigo.Enabled = true;
                            txtCodigo.Focus();
                            return;
                        }

                        parametro = split[1];
                    }


                

                    // This applies only with exactly one space, not at position 0. The part before
                    // it must contain at least two dashes with the first not at the start. For
                    // example, "AB-12-C 000345" becomes "AB-12-C" with parameter "000345".
                    int firstSpace = txtCodigo.Text.IndexOf(' ');
                    if (firstSpace > 0 && firstSpace == txtCodigo.Text.LastIndexOf(' '))
                    {
                        string antes = txtCodigo.Text.Substring(0, firstSpace);
                        string despues = txtCodigo.Text.Substring(firstSpace + 1);

                        Console.WriteLine("NUEVO REVISION OPAL 0");


                        int firstDash = antes.IndexOf('-');
                        int lastDash = antes.LastIndexOf('-');

                        bool tieneFormatoAntes =
                            firstDash > 0 &&
                            lastDash > firstDash &&
                            antes.IndexOf('-', lastDash + 1) == -1 &&
                            !antes.Contains(" ");

                        bool despuesValido =
                            !string.IsNullOrWhiteSpace(despues) &&
                            !despues.Contains(" ");

                        if (tieneFormatoAntes && despuesValido)
                        {
                            if (EsParametroDuplicado(despues, null))
                            {
                                MostrarMensajeTemporal("El número de parte ya está registrado", 2);
                                txtCodigo.Text = "";
                                txtCodigo.Enabled = true;
                                txtCodigo.Focus();
                                return;
                            }

                            parametro = despues; 
                            txtCodigo.Text = antes;
                        }
                    }

                    // This step runs after the single-space split. A label already reduced there
                    // is split again here when it has two dashes, and its third dash field
                    // replaces the parameter. Duplicates are checked only against the current box.
                    if (!string.IsNullOrWhiteSpace(txtCodigo.Text) &&
                        string.Equals(Program.modo, "INYECCION", StringComparison.OrdinalIgnoreCase) &&
                        txtCodigo.Text.Count(c => c == '-') == 2)
                    {
                        string[] split2 = txtCodigo.Text.Split('-');
                        txtCodigo.Text = split2[0];

                        string idSeriado = split2.Length > 2 ? split2[2]?.Trim() : null;

                        if (!string.IsNullOrWhiteSpace(idSeriado))
                        {
                            foreach (var registro in registrosTemporales)
                            {
                                if (!string.IsNullOrWhiteSpace(registro.Parametro) &&
                                    string.Equals(registro.Parametro.Trim(), idSeriado, StringComparison.OrdinalIgnoreCase))
                                {
                                    MostrarMensajeTemporal("El ID seriado ya está registrado (caja actual)", 2);
                                    txtCodigo.Text = "";
                                    txtCodigo.Enabled = true;
                                    txtCodigo.Focus();
                                    return;
                                }
                            }
                        }

                        // A blank third field leaves the parameter empty rather than null.
                        parametro = idSeriado ?? "";
                    }


                    if (parte1.Contains(" "))
                    {
                        parte1 = partit[0].Replace(" ", string.Empty);
                        txtCodigo.Text = parte1;
                    }
                    }
                    // In QA mode, a piece scan only reserves a cell and waits. QAPROCESSOK
                    // restores the held label and parameter, then falls through to the normal
                    // registration below. QAPROCESSNG records a defect and frees the cell instead.
                    if (Program.QAIN == "SI" && !IsFinaIntegrationActive())
                    {
                    string check = txtCodigo.Text.Trim();

                    if (check.Equals("QAPROCESSOK", StringComparison.OrdinalIgnoreCase))
                    {
                        if (qaTemp == null)
                        {
                            MostrarMensajeTemporal("⚠ Primero debe escanear una etiqueta.", 2);
                            SetCajaFlowAlert("Primero escanee etiqueta individual.");
                            txtCodigo.Text = "";
                            txtCodigo.Focus();
                            return;
                        }

                        // These values come from qaTemp, not from the current scan, so the piece
                        // counted is the one that went through QA.
                        txtCodigo.Text = qaTemp.Etiqueta;
                        parametro = qaTemp.Parametro;
                        qaTemp = null;
                        ClearCajaFlowAlert();
                        ShowQaStatus("QA OK", "Pieza liberada por calidad.");
                    }
                    else if (check.Equals("QAPROCESSNG", StringComparison.OrdinalIgnoreCase))
                    {
                        if (qaTemp == null)
                        {
                            MostrarMensajeTemporal("⚠ Primero debe escanear una etiqueta.", 2);
                            SetCajaFlowAlert("Primero escanee etiqueta individual.");
                            txtCodigo.Text = "";
                            txtCodigo.Focus();
                            return;
                        }

                        _ultimoCodPiezaEscaneado = qaTemp.Parametro;
                        string defecto;
                        DialogResult dr;
                        using (QaDefectScanForm ventanaDefectos = new QaDefectScanForm((Program.inspeccion ?? "").Equals("SI", StringComparison.OrdinalIgnoreCase)
                            ? ConsultaModelo.GetDefectos()
                            : ConsultaModelo.GetDefectosensa(""), Program.QaScannerDeviceId))
                        {
                            dr = ventanaDefectos.ShowDialog(this);
                            defecto = ventanaDefectos.SelectedDefect;
                        }
                        RestoreRawInputAfterScannerModal();

                        // If the defect dialog is cancelled, qaTemp is kept, and the piece stays
                        // pending until a defect is chosen.
                        if (dr != DialogResult.OK)
                        {
                            MostrarMensajeTemporal("Seleccione defecto para cerrar NG.", 2);
                            SetCajaFlowAlert("Seleccione defecto para cerrar NG.");
                            txtCodigo.Text = "";
                            txtCodigo.Focus();
                            return;
                        }

                        // The reserved cell goes back to empty (0) because an NG piece does not
                        // occupy a box slot.
                        estadoCeldas[qaTemp.CeldaIndex] = 0;
                        InvalidarCaja();
                        txtCodigo.Text = defecto;
                        ShowQaStatus("QA NG", "Defecto registrado: " + defecto);
                        ClosePrinterSingleLabel(qaTemp.Parametro);
                        qaTemp = null;
                        // _qaClosingNg is set only for the duration of Next(), and the finally
                        // block clears it even if Next throws.
                        _qaClosingNg = true;
                        try
                        {
                            Next();
                        }
                        finally
                        {
                            _qaClosingNg = false;
                        }
                        txtCodigo.Text = "";
                        txtCodigo.Focus();
                        return;
                    }
                    else
                    {
                        // In space mode, any committed text is treated as the model.
                        if (Program.espacio == "SI") txtCodigo.Text = Program.modelo;

                        if (!string.Equals(txtCodigo.Text, Program.modelo, StringComparison.OrdinalIgnoreCase))
                        {
                            MostrarMensajeTemporal("⚠ Modelo no coincide.", 2);
                            SetCajaFlowAlert("Etiqueta individual no coincide.");
                            txtCodigo.Text = "";
                            txtCodigo.Focus();
                            return;
                        }

                        foreach (var registro in registrosTemporales)
                        {
                            if (!string.IsNullOrWhiteSpace(parametro)
                                && !string.IsNullOrWhiteSpace(registro.Parametro)
                                && registro.Parametro.Trim() == parametro.Trim())
                            {
                                MostrarMensajeTemporal("Conteo repetido.", 2);
                                SetCajaFlowAlert("Etiqueta repetida. Escanee otra.");
                                txtCodigo.Text = "";
                                txtCodigo.Focus();
                                return;
                            }
                        }

                        if (qaTemp != null && qaTemp.Parametro != parametro)
                        {
                            MostrarMensajeTemporal("⚠ Termina QA del contador " + qaTemp.Parametro + " antes de continuar.", 2);
                            SetCajaFlowAlert("Termina QA pendiente: " + qaTemp.Parametro + ".");
                            txtCodigo.Text = "";
                            txtCodigo.Focus();
                            return;
                        }

                        // The oldest printed single label decides the cell, when one exists;
                        // otherwise the next free position is used. State 1 marks the cell as held
                        // for QA.
                        var liveLabel = GetOldestPrinterSinglePrintedLabel();
                        int reservedCell = liveLabel != null ? liveLabel.CeldaIndex : celdaActual;
                        qaTemp = new QAFlowTemp { Etiqueta = txtCodigo.Text, Parametro = parametro, CeldaIndex = reservedCell };
                        MarkPrinterSingleLabelScannedForQa(parametro);
                        estadoCeldas[reservedCell] = 1;
                        celdaParpadeante = reservedCell;
                        parpadeosRestantes = 10;
                        timerlayout.Start();
                        InvalidarCaja();
                        MostrarMensajeTemporal("Etiqueta " + parametro + " en QA. Ahora escanee QAPROCESSOK o QAPROCESSNG.", 2);
                        SetCajaFlowAlert("QA pendiente: " + parametro + ". Escanee QAOK/QANG.");
                        ShowQaDecisionPanel(parametro);
                        txtCodigo.Text = "";
                        txtCodigo.Focus();
                        return;
                    }
                    }
                    ClearCajaFlowAlert();
                    int id_mod = Program.modo_activocontador;
                    // This is the registration branch. It is reached by a model match, or by a
                    // space in space mode.
                    if (string.Equals(Program.modelo, txtCodigo.Text, StringComparison.OrdinalIgnoreCase) || (Program.espacio == "SI" && e.KeyChar == ' '))
                    {

                        if (Program.espacio == "SI") txtCodigo.Text = Program.modelo;

                        if (Program.labelsingle == "SI" && (ban == true && Program.unoporuno == 1))
                        {
                            MostrarMensajeTemporal("Escane la ayuda visual", 2);
                            txtCodigo.Focus();
                            txtCodigo.Text = "";
                            return;
                        }
                        ban = true;
                        if (_vfControlROI != null && _vfControlROI.ConteoAprobado && (Program.sistemavision == "SI" && Program.modo == "INYECCION"))
                        {
                            bool result = _vfControlROI.RegistrarPieza();
                        }

                        timerCodigo.Stop();
                        timerFoto.Stop();
                        txtCodigo.Text = txtCodigo.Text.ToUpper();
                        numserie = txtCodigo.Text;
                        txtCodigo.Enabled = true;
                        fecha = DateTime.Now.ToString("yyyy-MM-dd");
                        hora = DateTime.Now.ToString("HH:mm:ss");

                        // With snp at 0 there is no limit, here and in the clamp below. Otherwise,
                        // once con has reached snp, nothing more is counted until the box is
                        // closed.
                        if (Program.snp > 0 && con >= Program.snp)
                        {
                            MostrarMensajeTemporal(
                                "La caja ya esta completa. Espere y escanee el QR final antes de registrar otra pieza.",
                                5);
                            txtCodigo.Text = string.Empty;
                            txtCodigo.Enabled = true;
                            txtCodigo.Focus();
                            return;
                        }

                        int amountL02 = GetSnpDifferentCountForCurrentOk();

                        // A non-positive amount returns without a message and without clearing the
                        // box.
                        if (amountL02 <= 0)
                            return;

                        int finaCompletingCell = IsFinaIntegrationActive() ? ConsumeFinaCompletingCell() : -1;
                        if (!TryReserveCurrentBoxCell(finaCompletingCell))
                            return;
                        Console.WriteLine("CELDA ACTUAL ANTES DE TRONAR" + celdaActual.ToString());

                        celdaAnimada = celdaActual;
                        animScale = 1.25f;
                        // TryReserveCurrentBoxCell has already taken the first cell. The loop
                        // below only runs for multi-slot scans and marks each extra free cell with
                        // state 2, skipping occupied ones. If the end of the box is reached, it
                        // stops with fewer cells marked than amountL02.
                        celdaActual++;

                        // solo si es multi-parte, o sea, si amount > 1
                        for (int i = 1; i < amountL02; i++)
                        {
                            // avanzar hasta la siguiente celda vacía
                            while (celdaActual < estadoCeldas.Count && estadoCeldas[celdaActual] != 0)
                                celdaActual++;

                            if (celdaActual >= estadoCeldas.Count)
                                break; // salir si no hay más celdas libres

                            estadoCeldas[celdaActual] = 2;
                            celdaActual++;
                        }

                        IniciarAnimacionPop();
                        InvalidarCaja();
                        // con is capped at Program.snp when snp is positive, and amountL02 is then
                        // reset to the number of slots actually added. For example, with snp 10,
                        // con 9 and amountL02 3, con becomes 10 and amountL02 becomes 1, so only
                        // one record is written.
                        int conold = con;
                        con = Program.snp > 0 ? Math.Min(Program.snp, con + amountL02) : con + amountL02;
                        amountL02 = con - conold;

                        if (IsFinaIntegrationActive())
                        {
                            CompleteFinaAcceptedPiece();
                            if (con >= Program.snp)
                                StartFinaBoxClosing();
                        }

                        // In testing mode, the first piece jumps the counter to one below SNP. For
                        // example, with snp 24 the counter goes 1 → 23, so the next scan completes
                        // the box.
                        if (Program.testing == 1 && con == 1 && Program.snp > 1)
                        {
                            con = Program.snp - 1;
                        }
                        UpdateOperatorModelInfoPanel();

                        if (Program.unoporunosinqr == "SI" && Program.labelsingle == "SI" && con < Program.snp && !HasAutomaticInputConfigured())
                        {
                            Imprimir(false);
                        }

                        Console.WriteLine(con);

                        // This is the box position of the first slot added by this scan.
                        // Continuing the example, 10 - 1 + 1 = 10, so slot 10 is the only record.
                        int baseIndex = con - amountL02 + 1;

                        for (int i = 0; i < amountL02; i++)
                        {
                            int nolugar = baseIndex + i;

                            Registro registroTemp = new Registro
                            {
                                NumSerie = numserie,
                                Fecha = fecha,
                                Hora = hora,
                                NoLugarEnCaja = nolugar,
                                Parametro = (
                                    (
                                        numeroParte.StartsWith("P", StringComparison.OrdinalIgnoreCase) ||
                                        Program.modo == "SLIDING" ||
                                        Program.modo == "INYECCION" ||
                                        Program.area == "OPAL" ||
                                        Program.modo == "HIGH" ||
                                        IsReadQrM28Mode()
                                    ) ? parametro : null
                                )
                            };
                            registrosTemporales.Add(registroTemp);

                            Console.WriteLine(string.Format(
                                    "SQLITE REGISTRO A LOCAL PENDIENTE  {0}, {1}, {2}, {3}, {4}, {5}, {6}",
                                    Program.modelo,
                                    registroTemp.Fecha,
                                    registroTemp.Hora,
                                    Program.WO,
                                    registroTemp.NoLugarEnCaja,
                                    Program.area,
                                    registroTemp.Parametro
                                    ));
                            ConsultaReporte.InsertarProcesadaAsync(
                                -1,
                                Program.modelo,
                                registroTemp.Fecha,
                                registroTemp.Hora,
                                Program.WO,
                                registroTemp.NoLugarEnCaja,
                                Program.area,
                                Program.estacion,
                                registroTemp.Parametro
                            );
                            ListViewItem item = new ListViewItem(fecha);
                            item.SubItems.Add(hora);
                            listHistorial.Items.Add(item);
                        }

                        if (listHistorial.Items.Count > 0)
                        {
                            int lastIndex = listHistorial.Items.Count - 1;
                            listHistorial.SelectedItems.Clear();
                            listHistorial.Items[lastIndex].Selected = true;
                            listHistorial.Items[lastIndex].Focused = true;
                            listHistorial.EnsureVisible(lastIndex);
                        }

                        numserie = "";
                        txtCodigo.Enabled = true;
                        txtCodigo.Text = "";
                        fecha = "";
                        hora = "";
                        lblContador.Text = "Contador: " + con.ToString();
                        labelSNP.Text = "SNP: " + Program.snp.ToString();
                        lastRegisterTime = DateTime.Now;
                        ClosePrinterSingleLabel(parametro);
                        // In inspection modes, an "OK" result is recorded through Next() once per
                        // slot added.
                        if (Program.inspeccion == "SI" || Program.ensam_inspeccion == "SI")
                        {
                            for (int j = 0; j < amountL02; j++)
                            {
                                txtCodigo.Text = "OK";

                                Next();
                            }
                        }
                        // This re-arms the CydaRio gate for the next piece.
                        _visionBloqueada = false;
                        if (_vfControl != null) _vfControl.ScanPendiente = false;
                        if (con == Program.snp)
                        {

                            // An order is still loading, so the piece that just filled the box is
                            // rolled back. The counter, the history rows, pending records and
                            // defects of this scan and the reserved cell are all undone, so the
                            // same piece can be scanned again later.
                            if (_procesandoOrden)
                            {
                                Program.ngtotal = 0;
                                Program.oktotal = 0;
                                txtCodigoWO.Visible = false;
                                labelWO.Visible = false;
                                txtCodigo.Enabled = true;

                                con -= amountL02;
                                lblContador.Text = "Contador: " + con.ToString();
                                labelSNP.Text = "SNP: " + Program.snp.ToString();
                                for (int k = 0; k < amountL02 && listHistorial.Items.Count > 0; k++)
                                {
                                    int lastIndex = listHistorial.Items.Count - 1;
                                    listHistorial.Items.RemoveAt(lastIndex);
                                    if (listHistorial.Items.Count > 0)
                                    {
                                        listHistorial.Items[lastIndex - 1].Selected = true;  // marcar el anterior como seleccionado
                                        listHistorial.Items[lastIndex - 1].Focused = true;
                                        listHistorial.EnsureVisible(lastIndex - 1);
                                    }

                                }
                                for (int k = 0; k < amountL02 && registrosTemporales.Count > 0; k++)
                                {
                                    int lastIndex = registrosTemporales.Count - 1;
                                    registrosTemporales.RemoveAt(lastIndex);
                                }

                                if (Program.ensam_inspeccion == "SI" || Program.inspeccion == "SI")
                                {
                                    for (int k = 0; k < amountL02 && registrosDefectos.Count > 0; k++)
                                    {
                                        registrosDefectos.RemoveAt(registrosDefectos.Count - 1);
                                    }
                                    defectoManager.GraficarDefectos(
                                    chart1,
                                    registrosDefectos.Select(x => (object)x).ToList(),
                                    null,
                                    null,
                                    label3,
                                    null,
                                    null
        );

                                }

                                RestoreLastReservedBoxCell();
                                RestoreFinaFinalPieceAfterBackflushFailure(celdaActual, "orden todavia en proceso");

                                txtCodigo.Focus();
                                Console.WriteLine("celda actuañ" + celdaActual.ToString());
                                MostrarMensajeTemporal("Espere a que se cargue la informacion del SAP", 2);
                                return;
                            }

                            txtCodigo.Enabled = true;
                            txtCodigoWO.Visible = false;
                            txtCodigoWO.Enabled = false;
                            Console.WriteLine("TXTCODIGO: " + txtCodigo.Enabled.ToString());
                            if (Program.ensam_inspeccion == "SI")
                            {
                                GuardarRegistrosEnBaseDeDatoAsyncgp12(Program.modelo);

                            }
                            if (Program.workOrderSiNo == "SI")
                            {
                                if (Program.sap == 1)
                                {
                                    bool backflushPendiente = false;
                                    bool sendDataOk;
                                    try
                                    {
                                        if (Program.ModoNewBackflushActivo())
                                        {
                                            // CompareExchange claims the flag only when it is 0. A
                                            // second entry that arrives while SendData is still
                                            // running is dropped here, and the ProcessCodigoInput
                                            // gate at the top rejects later scans while the flag
                                            // is 1.
                                            if (Interlocked.CompareExchange(ref _newBackflushEnProceso, 1, 0) != 0)
                                            {
                                                MostrarMensajeTemporal("Backflush en proceso. El escaneo adicional fue ignorado.", 3);
                                                txtCodigo.Text = "";
                                                return;
                                            }

                                            backflushPendiente = true;
                                            txtCodigo.Enabled = false;
                                        }

                                        sendDataOk = WorkS.SendData(dtWorkOrder, registrosTemporales, 0);
                                    }
                                    finally
                                    {
                                        // The flag is released and input re-enabled in finally.
                                        // This still happens if SendData throws, so the station
                                        // never stays locked after a failed backflush.
                                        if (backflushPendiente)
                                        {
                                            Interlocked.Exchange(ref _newBackflushEnProceso, 0);
                                            txtCodigo.Enabled = true;
                                        }
                                    }

                                    if (sendDataOk)
                                    {
                                        if (Program.olsdos == 1)
                                        {
                                            SystemEventLogService.Info(
                                                "OLS_CIERRE",
                                                "MenuOperador",
                                                "SENDDATA_RETURN_TRUE",
                                                "WorkS.SendData retornó true después de impresión/release",
                                                Program.WO,
                                                Program.modelo,
                                                Program.snp > 0 ? (int?)Program.snp : null,
                                                Program.operationSerial);
                                        }

                                        GuardarRegistrosEnBaseDeDatosAsync();
                                        RegistrarLogCajaCompletaAsync("Caja completa; pendiente escaneo QR final");
                                        if (Program.olsdos == 1)
                                        {
                                            SystemEventLogService.Info(
                                                "OLS_CIERRE",
                                                "MenuOperador",
                                                "POST_PRINT_TASKS_STARTED",
                                                "Guardado de registros y log de caja iniciados",
                                                Program.WO,
                                                Program.modelo,
                                                Program.snp > 0 ? (int?)Program.snp : null,
                                                Program.operationSerial);
                                        }
                                    }
                                    else
                                    {
                                        // SendData failed, so the same rollback as the
                                        // pending-order case runs. The box drops back by the slots
                                        // of this scan and the last piece must be rescanned.
                                        Program.ngtotal = 0;
                                        Program.oktotal = 0;
                                        txtCodigoWO.Visible = false;
                                        labelWO.Visible = false;
                                        txtCodigo.Enabled = true;

                                        con -= amountL02;
                                        lblContador.Text = "Contador: " + con.ToString();
                                        labelSNP.Text = "SNP: " + Program.snp.ToString();
                                        for (int k = 0; k < amountL02 && listHistorial.Items.Count > 0; k++)
                                        {
                                            int lastIndex = listHistorial.Items.Count - 1;
                                            listHistorial.Items.RemoveAt(lastIndex);
                                            if (listHistorial.Items.Count > 0)
                                            {
                                                listHistorial.Items[lastIndex - 1].Selected = true;  // marcar el anterior como seleccionado
                                                listHistorial.Items[lastIndex - 1].Focused = true;
                                                listHistorial.EnsureVisible(lastIndex - 1);
                                            }

                                        }
                                        for (int k = 0; k < amountL02 && registrosTemporales.Count > 0; k++)
                                        {
                                            int lastIndex = registrosTemporales.Count - 1;
                                            registrosTemporales.RemoveAt(lastIndex);
                                        }

                                        if (Program.ensam_inspeccion == "SI" || Program.inspeccion == "SI")
                                        {
                                            for (int k = 0; k < amountL02 && registrosDefectos.Count > 0; k++)
                                            {
                                                registrosDefectos.RemoveAt(registrosDefectos.Count - 1);
                                            }
                                            defectoManager.GraficarDefectos(
                                            chart1,
                                            registrosDefectos.Select(x => (object)x).ToList(),
                                            null,
                                            null,
                                            label3,
                                            null,
                                            null
                );
                                        }

                                        txtCodigo.Focus();
                                        RestoreLastReservedBoxCell();
                                        RestoreFinaFinalPieceAfterBackflushFailure(celdaActual, "SendData retorno false");
                                        Console.WriteLine("celda actuañ" + celdaActual.ToString());
                                        return;
                                    }
                                }
                                // The PLC reader is left running in READQRM28 and FINA, because
                                // their scans still arrive through it.
                                if (!IsReadQrM28Mode() && !IsFinaIntegrationActive()) DetenerPlcr();

                                if (updateTimer != null)
                                {
                                    updateTimer.Stop();
                                }
                                if (Program.olsdos == 1)
                                {
                                    using (Input frmInput = new Input("Trazabilidad", "Calidad: escanee QR de release/caja", dtWorkOrder, 0, true, string.Equals(Program.NormalizeSiNo(Program.QAIN), "SI", StringComparison.OrdinalIgnoreCase), Program.QaScannerDeviceId))
                                    {
                                        if (frmInput.ShowDialog(this) == DialogResult.OK)
                                        {
                                            string valor = frmInput.Result;
                                            MostrarMensajeTemporal(
                                                "✅ QR de release validado.\n" +
                                                "WO: " + Program.WO + " | Parte: " + Program.modelo + "\n" +
                                                "QR escaneado: " + (valor ?? string.Empty).Length.ToString() + " caracteres.",
                                                3);

                                            string ultimoQr = GetLastQrCodeFromDatabase(dtWorkOrder.Rows[0]["Work Order"].ToString(), dtWorkOrder.Rows[0]["Número Parte"].ToString());
                                            if (string.Equals(valor, ultimoQr, StringComparison.OrdinalIgnoreCase))
                                            {
                                                CompletarValidacionFinalWorkOrder(valor);
                                            }
                                            else
                                            {
                                                MessageBox.Show($"El código escaneado ({valor}) no coincide con el último registrado ({ultimoQr}).",
                                                                "Código Incorrecto", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                            }
                                        }
                                        else
                                        {
                                            MessageBox.Show("No se ingresó un código válido.", "Acción Cancelada", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                        }
                                    }
                                }
                                else
                                {
                                    using (Input frmInput = new Input("Trazabilidad", "Calidad: escanee QR de WorkOrder", dtWorkOrder, 0, true, string.Equals(Program.NormalizeSiNo(Program.QAIN), "SI", StringComparison.OrdinalIgnoreCase), Program.QaScannerDeviceId))
                                    {
                                        if (frmInput.ShowDialog(this) == DialogResult.OK)
                                        {
                                            if (frmInput.SinBackflushQrValidado)
                                            {
                                                // A validated no-backflush QR closes the box on its
                                                // own path and returns before the post-registration
                                                // steps below.
                                                CompletarValidacionCajaSinBackflush(frmInput);
                                                return;
                                            }

                                            string valor = frmInput.Result;
                                            bool sapOrderValido = Program.sap == 1 &&
                                                                  Program.olsdos != 1 &&
                                                                  EsSapQr(valor);
                                            // The && binds tighter than ||, so a valid SAP QR is
                                            // accepted even when it does not start with "WO0" or
                                            // "S".
                                            if (!string.IsNullOrEmpty(valor) && (valor.StartsWith("WO0", StringComparison.OrdinalIgnoreCase) || (valor.StartsWith("S", StringComparison.OrdinalIgnoreCase))) || sapOrderValido)
                                            {
                                                valorWOGlobal = valor;
                                                MostrarMensajeTemporal("✅ QR de WorkOrder validado:\n" + valor, 3);
                                                CompletarValidacionFinalWorkOrder(valor);
                                            }
                                            else
                                            {
                                                MessageBox.Show("El código ingresado no es válido. Debe comenzar con 'WO0'.",
                                                                "Error de Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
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

                                // This handles a full box without a work order. SLIDING keeps the
                                // model loaded, while every other area unloads the model, clears
                                // order data and closes the serial port before the box is reset.
                                if (Program.modo == "PIVAET")
                                {

                                    string uPDH_QTY = "PCS";
                                    string uPDH_DESC = $"PN:{txtModelo.Text}|SNP:|QTY:|USER:{Program.nombre}";
                                    LabelPrinter.PrintDynamicLabel("PRINTERWO", "0", Program.descripcion, txtModelo.Text, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                                    Program.nombre, "", Program.snp.ToString(), Program.snp.ToString(), uPDH_QTY, uPDH_DESC
                                     );


                                }
                                if (!IsReadQrM28Mode() && !IsFinaIntegrationActive()) DetenerPlcr();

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
                                    Program.imagenModelo = null;
                                    Program.modelo = "";
                                    MarkModelUnloadedForSingleInput();
                                    Program.snp = 0;
                                    Program.cambio = "";
                                    Program.clientem = "";
                                    Program.area = "";
                                    Program.alto = 0;
                                    LimpiarQR();
                                    Program.lote = "";
                                    Program.WO = "";

                                    if (updateTimer != null)
                                    {
                                        updateTimer.Stop();
                                    }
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
                                    txtCodigo.Enabled = true;
                                    btnIniciar.Enabled = true;


                                    DetenerTemporizador();
                                    if (puerto != null && puerto.IsOpen)
                                    {
                                        puerto.Close();
                                        Console.WriteLine("Puerto cerrado correctamente.");
                                    }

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

                                    UpdateImpresionManualAvailability();
                                    txtModelo.Enabled = true;
                                    txtModelo.Text = "";

                                    dtWorkOrder?.Clear();
                                    dtMaterials?.Clear();
                                    wo.Enabled = false;

                                    Console.WriteLine(con);
                                    comboBoxModelos.Enabled = true;
                                    if (comboBoxModelos.SelectedIndex != -1)
                                    {
                                        ConsultaModelo.ModeloComboItem selectedItem = comboBoxModelos.SelectedItem as ConsultaModelo.ModeloComboItem;
                                        txtCodigo.Text = selectedItem != null ? selectedItem.Modelo : comboBoxModelos.SelectedItem.ToString();
                                    }

                                    if (Program.labelsingle == "SI" || Program.modo == "FINES")
                                    {
                                        panelQR.Visible = true;
                                        panelQR.BringToFront();
                                    }
                                    FocusSingleInput();
                                }

                                MostrarMensajeTemporal("Ya se llenó la caja", 2);
                                RegistrarLogCajaCompletaAsync("Caja completa sin WorkOrder");
                                txtCodigoWO.Visible = false;
                                txtCodigoWO.Enabled = false;
                                lblContador.Text = "Contador: " + con.ToString();
                                txtCodigoWO.Text = "";
                                ensamble_ins.Enabled = true;
                                comboBox1.Enabled = true;

                                listHistorial.Items.Clear();

                                hora = "";
                                id = "";
                                fecha = "";
                                con = 0;
                                celdaActual = 0;
                                lblContador.Text = "Contador: " + con.ToString();
                                labelSNP.Text = "SNP: " + Program.snp.ToString();
                                ban = true;
                                txtCodigo.Text = "";
                                labelWO.Visible = false;
                                txtWO.Visible = false;
                                def = 0;
                                ban = true;

                                ReiniciarCaja(1);
                                FocusSingleInput();
                            }
                        }

                        if (Program.testing != 1)
                        {
                            estaEncendida = true; //variable para la segunda etiqueta
                            label19.Text = "Ahora Escanie la etiqueta Interna";
                            // When a SAP box has just been completed, the records were already
                            // saved after SendData, so they are not saved again here.
                            if (con != Program.snp || Program.sap != 1)
                            {
                                GuardarRegistrosEnBaseDeDatosAsync();
                            }
                        }

                        // Without a work order, the full box's records are dropped here so they do
                        // not carry into the next box.
                        if (con == Program.snp && Program.workOrderSiNo == "NO")
                        {
                            registrosTemporales.Clear(); //limpio los registros para que no me afectan los demas 
                        }
                        MarkReadQrM28Accepted();
                        // The timers restart only when input is enabled, because a backflush or
                        // dialog above may have left it disabled.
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
                        if (Program.inspeccion == "SI" || Program.ensam_inspeccion == "SI")
                        {
                            string textoComparar = txtCodigo.Text + e.KeyChar.ToString();
                            int codigoNumerico;
                            // The committing key is appended before parsing. int.TryParse with
                            // default styles accepts trailing white space, including '\r' and ' ',
                            // so a single digit followed by Enter ("7\r") has length 2 and parses
                            // as 7.
                            if (textoComparar.Length >= 2 && int.TryParse(textoComparar, out codigoNumerico))
                            {
                                if (mapaDefectos.ContainsKey(codigoNumerico))
                                {
                                    string valorDefecto = mapaDefectos.ContainsKey(codigoNumerico) ? mapaDefectos[codigoNumerico] : "";

                                    if (esModelo && valorDefecto.Equals("Daño", StringComparison.OrdinalIgnoreCase))
                                    {
                                        if (formZona != null)
                                        {
                                            // If the zone form is already open, it flashes three
                                            // times (about 600 ms) instead of opening another.
                                            // Invoke runs each opacity change on the UI thread.
                                            Task.Run(() =>
                                            {
                                                for (int i = 0; i < 3; i++)
                                                {
                                                    formZona.Invoke(new MethodInvoker(() => formZona.Opacity = 0.5));
                                                    Thread.Sleep(100);
                                                    formZona.Invoke(new MethodInvoker(() => formZona.Opacity = 1));
                                                    Thread.Sleep(100);
                                                }
                                            });
                                        }
                                        else
                                        {
                                            MostrarSeleccionZona(null, txtCodigo, mapaDefectos);
                                        }



                                        txtCodigo.Clear();
                                        txtCodigo.Focus();
                                        return;
                                    }

                                    txtCodigo.Text = valorDefecto;
                                    txtCodigo.SelectionStart = txtCodigo.Text.Length;
                                    string descr = Program.descripcion;
                                    string fecha1 = DateTime.Now.ToString("yyyy-MM-dd");
                                    string hora = DateTime.Now.ToString("HH:mm:ss");
                                    string numero_defecto = txtCodigo.Text;
                                    ConsultaReporte.InsertarProcesadaDefectosAsync(descr, fecha1, hora, numero_defecto);

                                    Next();
                                }
                                else
                                {
                                    MostrarMensajeTemporal("No existe un defecto con ese número .", 2);
                                    txtCodigo.Clear();
                                }
                                e.Handled = true;
                                return;
                            }

                        }
                        if (txtCodigo.Text.EndsWith("$") && ban == false && Program.labelsingle == "SI")
                        {
                            MostrarMensajeTemporal("Escanie el codigo QR y luego la ayuda visual", 2);
                            txtCodigo.Text = "";
                            txtCodigo.Focus();
                            return;
                        }
                        if (txtCodigo.Text == "")
                        {
                            txtCodigo.Text = "";
                            txtCodigo.Focus();
                            return;
                        }

                        if (txtCodigo.Text == "F0")
                        {
                            MostrarMensajeTemporal("Escaneo el QR, Escanie el Codigo de Barras", 2);
                            txtCodigo.Text = "";
                            txtCodigo.Focus();
                            return;
                        }


                        // While the customer label is expected, any non-model scan is refused.
                        if (estaEncendida == false && Program.trazabilidad == "SI")
                        {
                            MostrarMensajeTemporal("Escaneo la Etiqueta Interna, Escanie la etiqueta de Cliente", 2);
                            txtCodigo.Text = "";
                            txtCodigo.Focus();
                            return;
                        }
                        if (Program.modelo == txtCodigo.Text && ban == true && Program.labelsingle == "SI")
                        {
                            MostrarMensajeTemporal("Primero escanie la ayuda visual y luego el codigo QR", 2);
                            txtCodigo.Text = "";
                            txtCodigo.Focus();
                            return;
                        }
                        // Any other text is shown as a wrong-part alert. The timers are stopped
                        // while the modal is open and restarted only if the alert sets
                        // Program.alerta to "SI".
                        Program.modEscaneado = txtCodigo.Text;
                        timerCodigo.Stop();
                        timerFoto.Stop();
                        Alerta alerta = new Alerta();
                        alerta.ShowDialog();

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
                // Verificar si el contenido acumulado + tecla actual corresponde a un número de defecto válido
                if (Program.inspeccion == "SI" || Program.ensam_inspeccion == "SI")
                {
                    string textoComparar = txtCodigo.Text + e.KeyChar.ToString();
                    int codigoNumerico;

                    // This check accepts a length of 1, unlike the one in the main path. A defect
                    // number typed into this handler is still recognised here.
                    if (textoComparar.Length >= 1 && int.TryParse(textoComparar, out codigoNumerico))
                    {
                        if (mapaDefectos.ContainsKey(codigoNumerico))
                        {
                            string valorDefecto = mapaDefectos.ContainsKey(codigoNumerico) ? mapaDefectos[codigoNumerico] : "";

                            if (esModelo && valorDefecto.Equals("Daño", StringComparison.OrdinalIgnoreCase))
                            {
                                if (formZona != null)
                                {
                                    Task.Run(() =>
                                    {
                                        for (int i = 0; i < 3; i++)
                                        {
                                            formZona.Invoke(new MethodInvoker(() => formZona.Opacity = 0.5));
                                            Thread.Sleep(100);
                                            formZona.Invoke(new MethodInvoker(() => formZona.Opacity = 1));
                                            Thread.Sleep(100);
                                        }
                                    });
                                }
                                else
                                {
                                    MostrarSeleccionZona(null, txtCodigo, mapaDefectos);

                                }

                                txtCodigo.Clear();
                                txtCodigo.Focus();
                                e.Handled = true;
                                return;
                            }

                            txtCodigo.Text = valorDefecto;
                            txtCodigo.SelectionStart = txtCodigo.Text.Length;
                            string descr = Program.descripcion;
                            string fecha1 = DateTime.Now.ToString("yyyy-MM-dd");
                            string hora = DateTime.Now.ToString("HH:mm:ss");
                            string numero_defecto = txtCodigo.Text;
                            ConsultaReporte.InsertarProcesadaDefectosAsync(descr, fecha1, hora, numero_defecto);
                            Next();
                            e.Handled = true;
                            return;
                        }
                        else
                        {
                            MostrarMensajeTemporal("No existe un defecto con ese número.", 2);
                            txtCodigo.Clear();
                            e.Handled = true;
                            return;
                        }
                    }
                }

                // Si no era número de defecto válido, continúa con el flujo normal
                MostrarMensajeTemporal("⚠\uFE0F Formato incorrecto en el código escaneado. Verifica e intenta nuevamente.", 2);
                Console.WriteLine("Error de índice: " + ex.Message);
                txtCodigo.Text = "";
                txtCodigo.Enabled = true;
                txtCodigo.Focus();
            }
            catch (Exception ex)
            {
                // Any other exception shows the full exception text and clears the box.
                MessageBox.Show("Error: " + ex.ToString());
                Console.WriteLine("Error de índice: " + ex.Message);
                txtCodigo.Text = "";
                txtCodigo.Enabled = true;
                txtCodigo.Focus();
            }
        }
    }
}
