/*
 * Reads a completed scan in txtCodigo and acts on it. It first refuses scans that break mode,
 * scanner, vision or timing rules. It then rewrites the text into a model code plus an optional
 * serial parameter, and either counts a piece, holds it for QA, records a defect, or raises a
 * mismatch alert. Counting updates the box grid (celdaActual, estadoCeldas), the counter con,
 * registrosTemporales, the history list and a local processed-record insert; when con reaches
 * Program.snp the box is closed through a work-order send and quality scan or through a local
 * reset. Form fields such as ban, estaEncendida, qaTemp, _bloqueadoPorROI, _visionBloqueada and
 * lastRegisterTime carry state from one scan to the next, and an IndexOutOfRangeException from the
 * positional splits is caught and turned into a defect-number attempt or a format warning.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Data;
using MySql.Data.MySqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using BelreVex.Consulta_Altas.SAP;
using BelreVex.PantallasDeConfi;
using BelreVex.Consulta_Altas;
namespace BelreVex
{
    public partial class MenuOperador : Classes_Modelo_labels.BaseScaledForm
    {
        /// <summary>
        /// Handles one key press or injected scan. A non-null scanText replaces whatever the box
        /// holds, so serial input goes through the same text checks as typed input; null keeps the
        /// typed text. fromSerial only decides whether multi-part handling gets the first look.
        /// Most of the work happens only when the key is Enter, or a space with Program.espacio set
        /// to SI. e.Handled is set on some exits only.
        /// </summary>
        private void ProcessCodigoInput(KeyPressEventArgs e, string scanText, bool fromSerial)
        {
            if (scanText != null)
                txtCodigo.Text = scanText;

            try
            {
                // TryHandleMultiPartScan sees keyboard input before anything else and ends the
                // method when it returns true; scans that arrive from the serial port skip it.
                if (!fromSerial && TryHandleMultiPartScan(e))
                    return;

                // Verifica si se ha presionado la tecla Enter
                if (e.KeyChar == Convert.ToChar(Keys.Return) || (Program.espacio == "SI" && e.KeyChar == ' '))
                {
                    // txt is a trimmed snapshot used by the early gates. Later steps read and
                    // rewrite txtCodigo.Text directly, so they still see the untrimmed text until
                    // a step trims it.
                    string txt = txtCodigo.Text.Trim();
                    if (TryHandleSingleInputCommand(txt))
                    {
                        e.Handled = true;
                        return;
                    }

                    if (IsPrinterSinglePrintCommand(txt) && HasAutomaticInputConfigured())
                    {
                        // The operator message depends on whether the Cydario/PLC flow
                        // prints the individual label. Either way, a '$' print QR is refused
                        // whenever automatic input is configured.
                        string msgPrinterSinglePrintScan = IsCydaRioPlcFlow()
                            ? "No escanee el QR con $. Espere el ciclo de vision y despues escanee la etiqueta impresa."
                            : "No escanee el QR con $. La etiqueta individual se imprime con la senal PLC/COM.";
                        // The print QR is refused for 4 seconds of message time, and the box is
                        // cleared so the operator can scan the printed label instead.
                        MostrarMensajeTemporal(msgPrinterSinglePrintScan, 4);
                        SetCajaFlowAlert(msgPrinterSinglePrintScan);
                        txtCodigo.Text = "";
                        txtCodigo.Focus();
                        e.Handled = true;
                        return;
                    }

                    // With no production model loaded, outside multi-part mode, the scan is handed
                    // to TryStartModelFromSingleInput and nothing else runs.
                    if (!IsMultiPartMode && !IsProductionModelActive())
                    {
                        e.Handled = true;
                        TryStartModelFromSingleInput(txt);
                        return;
                    }

                    // Once a model is running, LooksLikeDifferentModelScan decides whether the
                    // scan belongs to another model; such scans are blocked before any parsing or
                    // counting.
                    if (!IsMultiPartMode && IsProductionModelActive() && LooksLikeDifferentModelScan(txt))
                    {
                        e.Handled = true;
                        ShowBlockedModelScan(txt);
                        return;
                    }

                    // The QA gates run in a fixed order. A QA code from a non-QA scanner is
                    // refused first, then legacy defect numbers, then piece labels from a
                    // non-operator scanner, then a new piece while qaTemp still holds one. A QA
                    // code that passes the first test skips the other three and reaches the QAIN
                    // handling further down.
                    if (IsQaSinglePartFlow())
                    {
                        bool txtIsQaCode = IsQaProcessCode(txt);
                        if (txtIsQaCode && !CurrentInputIsQaScanner())
                        {
                            MostrarMensajeTemporal("QAPROCESSOK/NG solo se acepta desde scanner de calidad.", 2);
                            SetCajaFlowAlert("QAOK/QANG solo desde scanner de calidad.");
                            txtCodigo.Text = "";
                            txtCodigo.Focus();
                            return;
                        }

                        if (!txtIsQaCode && IsLegacyDefectNumberScan(txt))
                        {
                            MostrarMensajeTemporal("Defectos QA se registran desde el modal de calidad.", 2);
                            SetCajaFlowAlert("Defectos QA se registran en calidad.");
                            txtCodigo.Text = "";
                            txtCodigo.Focus();
                            return;
                        }

                        if (!txtIsQaCode && !CurrentInputIsOperatorScanner())
                        {
                            MostrarMensajeTemporal("La pieza debe escanearse con el scanner de operador.", 2);
                            SetCajaFlowAlert("Escanee etiqueta individual con scanner operador.");
                            txtCodigo.Text = "";
                            txtCodigo.Focus();
                            return;
                        }

                        if (!txtIsQaCode && qaTemp != null)
                        {
                            // qaTemp is the piece waiting for a QAPROCESSOK or QAPROCESSNG
                            // decision; it is set in the QAIN branch below and cleared when either
                            // decision is processed. A blank Parametro is shown as "sin seriado"
                            // in the prompt.
                            string pendingSerial = string.IsNullOrWhiteSpace(qaTemp.Parametro) ? "sin seriado" : qaTemp.Parametro;
                            MostrarMensajeTemporal($"Termina QA de la pieza pendiente: {pendingSerial} antes de escanear otra etiqueta.", 5);
                            SetCajaFlowAlert($"Termina QA pendiente: {pendingSerial}. Escanee QAOK/QANG.");
                            ShowQaStatus("QA pendiente", "Calidad debe escanear QAPROCESSOK o QAPROCESSNG.");
                            txtCodigo.Text = "";
                            txtCodigo.Focus();
                            return;
                        }
                    }

                    // BlockPrinterSingleScanIfNeeded ends the method when it returns true. Scans
                    // already refused by the QA gates never reach it.
                    if (BlockPrinterSingleScanIfNeeded(txt))
                        return;

                    // 🔹 Conteo por ROI contra SensorPin (prioridad al primer scan)
                    if (txt.Equals("QRVISION", StringComparison.OrdinalIgnoreCase)
                        && Program.sistemavision == "SI"
                        && Program.modo == "INYECCION")
                    {
                        // QRVISION is a control code, not a piece, and is handled this way only
                        // with vision SI in INYECCION mode. The box is cleared and the key
                        // consumed first, so the code never reaches the counting logic.
                        txtCodigo.Text = "";
                        e.Handled = true;

                        // Without an ROI controller the QRVISION scan is dropped silently.
                        if (_vfControlROI == null)
                            return;

                        // While a previous count is approved and fewer than 30 pieces have been
                        // registered against it, another QRVISION is refused and TomarFotoYContar
                        // is not called again.
                        if (_vfControlROI.ConteoAprobado && _vfControlROI.PiezasRegistradas < 30)
                        {
                            MostrarMensajeTemporal("Ya se detectaron 30 piezas. Espera a que se completen los registros.", 2);
                            SetCajaFlowAlert("Vision: termine piezas detectadas.");
                            return;
                        }

                        // TomarFotoYContar decides _bloqueadoPorROI. True lets the next piece
                        // scans pass the check just below; false keeps them refused until another
                        // QRVISION succeeds.
                        bool okROI = _vfControlROI.TomarFotoYContar();
                        if (okROI)
                        {
                            _bloqueadoPorROI = false; // permitir registrar
                        }
                        else
                        {
                            _bloqueadoPorROI = true; // seguir bloqueado hasta nuevo QR
                        }
                        return;
                    }

                    // This gate applies whenever an ROI controller exists, whatever the mode.
                    // While _bloqueadoPorROI is true, every piece scan is refused with a prompt to
                    // scan QRVISION.
                    if (_vfControlROI != null && _bloqueadoPorROI)
                    {
                        txtCodigo.Clear();
                        e.Handled = true;
                        MostrarMensajeTemporal("Escanea QRVISION primero para contar piezas.", 2);
                        SetCajaFlowAlert("Escanee QRVISION para contar piezas.");
                        return;
                    }

                    // In Cydario mode a manual scan is refused while _visionBloqueada is
                    // false. The flag is reset to false after each registration, so the next piece
                    // waits again for the vision cycle.
                    if (Program.sistemavision == "SI" && !_visionBloqueada && Program.modo == "FRONTIER")
                    {
                        // The message depends on whether the vision controller is waiting for its
                        // M2 confirmation; either way the scan is discarded and the box cleared.
                        string msg = (_vfControl != null && _vfControl.EsperandoM2)
                             ? "Esperando confirmacion de vision (M2.0)."
                             : "Primero presione ciclo o espere la senal M20.0 para imprimir etiqueta.";

                        MostrarMensajeTemporal(msg, 2);
                        SetCajaFlowAlert(msg);
                        txtCodigo.Text = "";
                        txtCodigo.Focus();
                        return;
                    }


                    // Verifica el delay del tiempo de espera entre registros REGISTROS ====*
                    double delaySegundos = Program.NormalizePrinterSingleScanDelay(Program.PrinterSingleScanDelaySeconds);
                    // Minimum spacing between counted pieces. With a delay of 2 s, a scan 1.4 s
                    // after lastRegisterTime gives 1.4 < 2 and is refused. lastRegisterTime is
                    // stamped only when a piece is counted, so refused scans do not restart the
                    // wait.
                    if ((DateTime.Now - lastRegisterTime).TotalSeconds < delaySegundos)
                    {
                        // 🔹 Rearmar bandera de espera solo en el flujo ROI+QR
                        if (_vfControlROI != null && _vfControlROI.ConteoAprobado
                            && Program.sistemavision == "SI" && Program.modo == "INYECCION")
                        {
                            // ReanudarEsperaPlc is called only when the ROI count is approved in
                            // vision INYECCION mode; in every other mode the too-early scan just
                            // gets the delay message.
                            _vfControlROI.ReanudarEsperaPlc();
                        }

                        MostrarMensajeTemporal($"Debes esperar al menos {delaySegundos:0.###} segundo(s) antes de registrar nuevamente.", 2);
                        SetCajaFlowAlert("Espere " + delaySegundos.ToString("0.###") + "s antes de escanear.");
                        txtCodigo.Enabled = true;
                        txtCodigo.Focus();
                        txtCodigo.Text = "";
                        return;
                    }
                    else
                    {
                        // Captura del valor del parámetro solo si no se queda en QANG o QAOK
                        string parametroActual = "";
                        // parametroActual and modeloActual start empty and are filled by whichever
                        // parser below recognises the scan. modeloActual is used later only
                        // through its "P" prefix, which selects the record shape that keeps
                        // Parametro.
                        string modeloActual = "";

                        // With QAIN set to SI, the two QA decision codes skip the whole parsing
                        // block so they reach the QA handling unchanged.
                        if (Program.QAIN == "SI" && (txtCodigo.Text.Equals("QAPROCESSNG", StringComparison.OrdinalIgnoreCase) || txtCodigo.Text.Equals("QAPROCESSOK", StringComparison.OrdinalIgnoreCase)))
                        {
                        }
                        else
                        {

                            if (estaEncendida && Program.modo != "INYECCION")
                            {
                                if(Program.trazabilidad == "SI")
                                {
                                    // Traceability step, used while estaEncendida is true outside
                                    // INYECCION. The scan must be the internal label
                                    // "model+revision+part+sequence"; for example,
                                    // "M100+R2+S7+0015" splits into four parts. This block always
                                    // ends the method, whatever the outcome.
                                    string[] trozos = txtCodigo.Text.Trim().Split('+');
                                    if (trozos.Length != 4) //caso de la etiqueta interna de cliente
                                    {
                                        // A scan without four '+' parts whose first segment is the
                                        // loaded model is the customer label scanned out of turn.
                                        // Anything else, including text with no '+' at all, is
                                        // reported as a malformed QR.
                                        if(trozos[0] == Program.modelo)
                                        {
                                            MostrarMensajeTemporal("Escanie la etiqueta Interna.", 2);
                                            txtCodigo.Text = "";
                                            return; // 🔹 Salimos sin procesar
                                        }
                                           
                                        else
                                        {
                                            MostrarMensajeTemporal($"QR inválido. Debe tener 4 partes separadas por '+'.", 2);
                                            txtCodigo.Text = "";
                                            return; // 🔹 Salimos sin procesar
                                        }
                                    }
                                        

                                    var modelo = trozos[0];
                                    // The part number is compared with Program.modeloiny, not
                                    // Program.modelo, ignoring case.
                                    if (!string.Equals(Program.modeloiny, modelo, StringComparison.OrdinalIgnoreCase))
                                    {
                                        MostrarMensajeTemporal("Numero De Parte escaneado No Coincide con el seleccionado.", 2);
                                        txtCodigo.Text = "";
                                        return;
                                    }

                                    var revProv = trozos[1];
                                    var partSec = trozos[2];
                                    // A non-numeric sequence ends the method with no message and
                                    // leaves the text in the box.
                                    if (!int.TryParse(trozos[3], out int seqMoldeo))
                                        return;

                                    // AsegurarConexion runs before the shared conn is used. When
                                    // MarcarUpdateEnsSiPinOK returns true, estaEncendida drops to
                                    // false, so the next scan skips this block and the prompt asks
                                    // for the customer label. On false the text stays in the box.
                                    AsegurarConexion();
                                    bool ok_PIN = MarcarUpdateEnsSiPinOK(conn, modelo, revProv, partSec, seqMoldeo);

                                    if (ok_PIN)
                                    {
                                        estaEncendida = false;
                                        txtCodigo.Text = "";
                                        MostrarMensajeTemporal("Ahora Escanie la etiqueta de Cliente", 2);
                                        label19.Text = "Ahora Escanie la etiqueta de Cliente";
                                    }

                                    return;
                                }
                            }

                            // Si el modo es frontier se quita el espacio que se encuentre en la posición n°6
                            if (Program.modo == "FRONTIER")
                            {
                                // Only the text before the first '+' is kept, and a space at index
                                // 5 is removed. For example, "12345 6789+LOT" gives first part
                                // "12345 6789", whose index-5 character is a space, so the result
                                // is "123456789".
                                string qr = txtCodigo.Text;
                                string[] partesQr = qr.Split(new[] { '+' }, 2);

                                if (partesQr[0].Length > 5 && partesQr[0][5] == ' ')
                                {
                                    string codigoSinSegundoEspacio = partesQr[0].Remove(5, 1);
                                    txtCodigo.Text = codigoSinSegundoEspacio;
                                }
                                else
                                {
                                    txtCodigo.Text = partesQr[0];
                                }
                            }

                            if (string.Equals(Program.area, "L21C", StringComparison.OrdinalIgnoreCase) &&
                                TryParseL21cLabel(txtCodigo.Text, out string modeloL21c, out string consecutivoL21c))
                            {
                                // An L21C label counts as a duplicate when a record in the current
                                // box has the same NumSerie and Parametro (trimmed, case ignored),
                                // or when ConsultaReporte finds it registered today. Both checks
                                // happen before the box text is rewritten.
                                bool duplicadoHoy = registrosTemporales.Any(registro =>
                                        string.Equals(registro.NumSerie?.Trim(), modeloL21c, StringComparison.OrdinalIgnoreCase)
                                        && string.Equals(registro.Parametro?.Trim(), consecutivoL21c, StringComparison.OrdinalIgnoreCase))
                                    || ConsultaReporte.ExisteEtiquetaL21cRegistradaHoy(modeloL21c, consecutivoL21c);

                                if (duplicadoHoy)
                                {
                                    MostrarMensajeTemporal("Etiqueta L21C ya registrada hoy.", 2);
                                    txtCodigo.Text = "";
                                    txtCodigo.Enabled = true;
                                    txtCodigo.Focus();
                                    return;
                                }

                                // The box becomes the bare model and the consecutive becomes the
                                // parameter. The "P" prefix on modeloActual makes the record below
                                // keep Parametro.
                                txtCodigo.Text = modeloL21c;
                                modeloActual = "P" + modeloL21c;
                                parametroActual = consecutivoL21c;
                            }

                            if (string.Equals(Program.modo, "VENTILAS", StringComparison.OrdinalIgnoreCase) &&
                                TryParseVentilasPartWithSerialScan(txtCodigo.Text, out string modeloVNT, out string parametroVNT))
                            {
                                // VENTILAS follows the same pattern as L21C, but the duplicate
                                // check runs after the text has been rewritten, through the
                                // two-argument EsParametroDuplicado with parameter and model.
                                txtCodigo.Text = modeloVNT;
                                modeloActual = "P" + modeloVNT;
                                parametroActual = parametroVNT;

                                if (EsParametroDuplicado(parametroActual, modeloVNT))
                                {
                                    MostrarMensajeTemporal("Conteo de la etiqueta repetido cheque la etiqueta", 2);
                                    txtCodigo.Focus();
                                    txtCodigo.Text = "";
                                    return;
                                }
                            }

                            //si el modelo comienza con "P" [EJM P0000000] separa el parametro del modelo separa
                            if (txtCodigo.Text.StartsWith("P", StringComparison.OrdinalIgnoreCase) && TryParsePartWithSerialScan(txtCodigo.Text,out string modeloProcesado, out string parametroProcesado))
                            {
                                txtCodigo.Text = modeloProcesado;      // "Px"
                                modeloActual = "P" + modeloProcesado;  // ej. "P60000298811"
                                parametroActual = parametroProcesado;         // ej. "003"

                                // Only scans starting with "P" are tried here. The model and
                                // serial come from TryParsePartWithSerialScan, and a repeat is
                                // refused before anything is counted.
                                if (EsParametroDuplicado(parametroActual, modeloProcesado))
                                {
                                    MostrarMensajeTemporal("Conteo de la etiqueta repetido cheque la etiqueta", 2);
                                    txtCodigo.Focus();
                                    txtCodigo.Text = "";
                                    return;
                                }
                            }

                            // partes2 stays null outside SLIDING, so the SLIDING rebuild of the
                            // box text further down does not run in other modes.
                            string[] partes2 = null;

                            // Variables para el modo SLIDING
                            if (Program.modo == "SLIDING")
                            {
                                // 2) Segmenta el string usando espacios como delimitador
                                string[] tokens = txtCodigo.Text.Split(' ');
                                // — token[0] tiene al final dos valores de PWM separados por “-”,
                                partes2 = tokens[0].Split('-');

                                // — token[2] es algo como "SPE:000__00"
                                string[] spe = tokens[2].Split(':');

                                // — token[3] es "CON:0001"
                                string[] con = tokens[3].Split(':');

                                // — token[4] es "SDR:1234"
                                string[] sdr = tokens[4].Split(':');

                                // 3) Divide cada token en sub-segmentos según el delimitador “:”
                                string[] bin = tokens[5].Split(':');

                                // SLIDING needs at least six space-separated tokens; a shorter
                                // scan throws IndexOutOfRangeException on tokens[2]..tokens[5] and
                                // lands in the catch at the end of the method. The parameter is
                                // tokens[1], checked for repeats with the one-argument
                                // EsParametroDuplicado.
                                if (EsParametroDuplicado(tokens[1]))
                                {
                                    MostrarMensajeTemporal("El numero de parte ya esta registrado", 2);
                                    txtCodigo.Text = "";
                                    txtCodigo.Enabled = true;
                                    txtCodigo.Focus();
                                    return;
                                }
                                parametroActual = tokens[1];

                                Console.WriteLine("Parametro " + parametroActual);
                            }

                            // El texto se coloca despues por que hay que evaluar el qr que vendria
                            string[] partes = txtCodigo.Text.Split('-');
                            // partes is split here, before the '/', space and INYECCION rewrites
                            // below. numserie therefore holds the first '-' segment of the text as
                            // it stands at this point, and it is read again by the space-removal
                            // step at the end of this block.
                            string numserie = partes[0];


                            Console.WriteLine(txtCodigo.Text);

                            // 🔹 Teniendo en cuenta el tamaño del lote a registrar
                            if (Program.modo == "SLIDING" && partes2 != null)
                            {
                                // For SLIDING the box is rebuilt from the first two '-' pieces of
                                // token 0. For example, token 0 "AB12-34-56" gives "AB12-34"; a
                                // token 0 with no '-' throws on partes2[1].
                                txtCodigo.Text = partes2[0] + "-" + partes2[1];
                            }

                            // finalString is used only to compare against Program.modelo.
                            // txtCodigo keeps its '$', so the EndsWith("$") test below still sees
                            // it; for example, "MOD1$" gives finalString "MOD1".
                            string finalString = txtCodigo.Text;

                            // 🔹 Eliminar $ si es que viene en el codigo
                            if (finalString.Contains("$"))
                            {
                                finalString = finalString.Replace("$", "");
                            }


                            // Uno por uno
                            if ((
                                    (txtCodigo.Text.EndsWith("$") && Program.labelsingle == "SI" && string.Equals(Program.modelo, finalString, StringComparison.OrdinalIgnoreCase) && Program.unoporunosinqr == "NO") ||
                                    (ban && Program.unoporuno == 1)                  // detonado por botón
                                ) &&
                                !HasAutomaticInputConfigured())
                            {
                                // The print path runs for a '$' scan of the loaded model
                                // (labelsingle SI, unoporunosinqr NO) or for the button trigger
                                // (ban with unoporuno 1), and never when automatic input is
                                // configured. Every exit from this path returns before any piece
                                // is counted.
                                try
                                {
                                    // When TryQueuePrinterSingleManualPrint returns true, Imprimir
                                    // is not called here and ban is left as it is.
                                    if (TryQueuePrinterSingleManualPrint())
                                    {
                                        txtCodigo.Text = "";
                                        txtCodigo.Focus();
                                        return;
                                    }

                                    if (Program.trazabilidad == "SI" && Program.modo == "INYECCION")
                                    {
                                        AsegurarConexion();
                                        // In INYECCION traceability the label prints only if
                                        // InsertarConsecutivo returns true. A false result still
                                        // resets ban and clears the box, without a message.
                                        bool trzResultado = InsertarConsecutivo(conn);
                                        if (trzResultado)
                                        {
                                            Imprimir();
                                        }
                                    }
                                    else
                                    {
                                        Imprimir();
                                    }
                                    // Resetting ban lets the next model scan be counted. Counting
                                    // sets ban back to true, so with unoporuno 1 counted pieces
                                    // and prints alternate.
                                    ban = false; // reset
                                    txtCodigo.Text = "";
                                    txtCodigo.Focus();
                                    return;
                                }
                                catch (Exception)
                                {
                                    // Any exception on the print path is dropped: the box is
                                    // cleared, ban keeps its value, and no message is shown.
                                    txtCodigo.Text = "";
                                    txtCodigo.Focus();
                                    return;
                                }
                            }


                            if (Program.trazabilidad == "SI" && Program.modo == "INYECCION")
                            {
                                // INYECCION traceability expects four '+' parts again. The box
                                // keeps part 0 and part 3 becomes parametroActual; with fewer
                                // parts, partesInyeccion[3] throws IndexOutOfRangeException and
                                // the scan ends in the catch below.
                                string input = txtCodigo.Text.Trim();

                                string[] partesInyeccion = input.Split('+');

                                // Toma solo la izquierda para trabajar como antes
                                txtCodigo.Text = partesInyeccion[0];

                                // Guarda la cuarta parte en parametroActual
                                parametroActual = partesInyeccion[3];

                                if (EsParametroDuplicado(parametroActual))
                                {
                                    MostrarMensajeTemporal("Conteo de la etiqueta repetido cheque la etiqueta", 2);
                                    txtCodigo.Focus();
                                    txtCodigo.Text = "";
                                    return;
                                }
                            }
                            // Log para saber que se entra al if y si el primer lugar no entra
                            Console.WriteLine("antes de entrarr " + txtCodigo.Text);
                            if (!string.IsNullOrWhiteSpace(txtCodigo.Text) && txtCodigo.Text.Contains("/"))
                            {
                                // The text is split on every '/'. For example, "8580513-04-0/0001"
                                // becomes code "8580513-04-0" with parameter "0001", and "A/B/C"
                                // keeps "A" with parameter "B".
                                string[] partes3 = txtCodigo.Text.Split('/');

                                // partes[0] => "8580513-04-0"
                                // partes[1] => "0001"
                                txtCodigo.Text = partes3[0];
                                if (EsParametroDuplicado(partes3[1]))
                                {
                                    MostrarMensajeTemporal("El numero de parte ya esta registrado", 2);
                                    txtCodigo.Text = "";
                                    txtCodigo.Enabled = true;
                                    txtCodigo.Focus();
                                    return;
                                }
                                parametroActual = partes3[1];
                            }
                            int primerEspacio = txtCodigo.Text.IndexOf(' ');
                            // This applies only when the text has exactly one space, not at index
                            // 0, and the left side has at least two dashes with the first not at
                            // index 0. For example, "8580513-04-0 0001" becomes code
                            // "8580513-04-0" with parameter "0001"; "8580513-04 0001" (one dash)
                            // is left unchanged.
                            if (primerEspacio > 0 && primerEspacio == txtCodigo.Text.LastIndexOf(' '))
                            {
                                string parteIzquierda = txtCodigo.Text.Substring(0, primerEspacio);
                                string parteDerecha = txtCodigo.Text.Substring(primerEspacio + 1);
                                Console.WriteLine("NUEVO REVISION OPAL 0");
                                int dash1 = parteIzquierda.IndexOf('-');
                                int dash2 = parteIzquierda.LastIndexOf('-');
                                if (dash1 > 0 && dash2 > dash1 &&
                                    parteIzquierda.IndexOf('-', dash2 + 1) == -1 &&
                                    !parteIzquierda.Contains(" ") &&
                                    !string.IsNullOrWhiteSpace(parteDerecha) &&
                                    !parteDerecha.Contains(" "))
                                {
                                    if (EsParametroDuplicado(parteDerecha))
                                    {
                                        MostrarMensajeTemporal("El número de parte ya está registrado",2);
                                        txtCodigo.Text = "";
                                        txtCodigo.Enabled = true;
                                        txtCodigo.Focus();
                                        return;
                                    }

                                    parametroActual = parteDerecha;
                                    txtCodigo.Text = parteIzquierda;
                                }
                            }

                            // Caso específico INYECCIÓN: QR con 2 guiones, el tercer segmento es el ID seriado
                            if (!string.IsNullOrWhiteSpace(txtCodigo.Text) && string.Equals(Program.modo, "INYECCION", StringComparison.OrdinalIgnoreCase))
                            {
                                // INYECCION with exactly two dashes: "ABC-01-778" keeps "ABC" and
                                // takes "778" as the serial ID, replacing any parameter found
                                // earlier. The duplicate search covers only registrosTemporales,
                                // the current box. An empty third segment leaves parametroActual
                                // as "".
                                int dobleGuion = txtCodigo.Text.Count(c => c == '-');
                                if (dobleGuion == 2)
                                {
                                    string[] trozos = txtCodigo.Text.Split('-');
                                    txtCodigo.Text = trozos[0];
                                    string idSeriado = trozos.Length > 2 ? trozos[2]?.Trim() : null;
                                    if (!string.IsNullOrWhiteSpace(idSeriado))
                                    {
                                        foreach (Registro reg in registrosTemporales)
                                        {
                                            if (!string.IsNullOrWhiteSpace(reg.Parametro) &&
                                                string.Equals(reg.Parametro.Trim(), idSeriado, StringComparison.OrdinalIgnoreCase))
                                            {
                                                MostrarMensajeTemporal("El ID seriado ya está registrado (caja actual)", 2);
                                                txtCodigo.Text = "";
                                                txtCodigo.Enabled = true;
                                                txtCodigo.Focus();
                                                return;
                                            }
                                        }
                                    }
                                    parametroActual = idSeriado ?? "";
                                }
                            }

                            // If the first '-' segment captured earlier contains spaces, the box
                            // is replaced by that segment with every space removed. This overrides
                            // any rewrite made after that capture; for example, partes[0] "AB 12"
                            // gives "AB12".
                            if (numserie.Contains(" "))
                            {
                                numserie = partes[0].Replace(" ", string.Empty);
                                txtCodigo.Text = numserie;
                            }
                        }
                        if (Program.QAIN == "SI")
                        {
                            // Evaluar si es QAPROCESSOK o QAPROCESSNG y modificar modelo
                            string scanActual = txtCodigo.Text.Trim();
                            // QAPROCESSOK restores the held label and parameter and clears qaTemp,
                            // then falls through to the counting code below. The piece is
                            // therefore counted only when it is released.
                            if (scanActual.Equals("QAPROCESSOK", StringComparison.OrdinalIgnoreCase))
                            {
                                if (qaTemp == null)
                                {
                                    MostrarMensajeTemporal("⚠ Primero debe escanear una etiqueta.", 2);
                                    SetCajaFlowAlert("Primero escanee etiqueta individual.");
                                    txtCodigo.Text = "";
                                    txtCodigo.Focus();
                                    return;
                                }
                                txtCodigo.Text = qaTemp.Etiqueta;
                                parametroActual = qaTemp.Parametro;
                                qaTemp = null;
                                ClearCajaFlowAlert();
                                ShowQaStatus("QA OK", "Pieza liberada por calidad.");
                            }
                            else if (scanActual.Equals("QAPROCESSNG", StringComparison.OrdinalIgnoreCase))
                            {
                                if (qaTemp == null)
                                {
                                    MostrarMensajeTemporal("⚠ Primero debe escanear una etiqueta.", 2);
                                    SetCajaFlowAlert("Primero escanee etiqueta individual.");
                                    txtCodigo.Text = "";
                                    txtCodigo.Focus();
                                    return;
                                }
                                else
                                {
                                    // _ultimoCodPiezaEscaneado takes the pending serial before the
                                    // defect dialog opens.
                                    _ultimoCodPiezaEscaneado = qaTemp.Parametro;
                                }
                                string defectoSeleccionado;
                                // The defect list comes from ConsultaModelo.GetDefectos when
                                // Program.inspeccion is SI (null treated as empty), otherwise from
                                // GetDefectosensa(""). Cancelling leaves qaTemp in place, so the
                                // piece stays pending and QAPROCESSNG can be scanned again.
                                using (var defectForm = new QaDefectScanForm(
                                    (Program.inspeccion ?? "").Equals("SI", StringComparison.OrdinalIgnoreCase)
                                        ? ConsultaModelo.GetDefectos()
                                        : ConsultaModelo.GetDefectosensa(""),
                                    Program.QaScannerDeviceId))
                                {
                                    if (defectForm.ShowDialog(this) != DialogResult.OK)
                                    {
                                        MostrarMensajeTemporal("Seleccione defecto para cerrar NG.", 2);
                                        SetCajaFlowAlert("Seleccione defecto para cerrar NG.");
                                        txtCodigo.Text = "";
                                        txtCodigo.Focus();
                                        return;
                                    }

                                    defectoSeleccionado = defectForm.SelectedDefect;
                                }

                                // The pending cell goes back to state 0, against 1 while in QA and
                                // 2 once counted. The chosen defect text replaces the box content
                                // so Next works on it.
                                estadoCeldas[qaTemp.CeldaIndex] = 0;
                                InvalidarCaja();
                                txtCodigo.Text = defectoSeleccionado;
                                ShowQaStatus("QA NG", "Defecto registrado: " + defectoSeleccionado);
                                ClosePrinterSingleLabel(qaTemp.Parametro);

                                qaTemp = null;
                                // _qaClosingNg is raised only for the Next call, and try/finally
                                // lowers it even if Next throws. qaTemp is cleared first, and the
                                // NG piece is never added to registrosTemporales.
                                _qaClosingNg = true;
                                try { Next(); }
                                finally { _qaClosingNg = false; }

                                txtCodigo.Text = "";
                                txtCodigo.Focus();
                                return;
                            }


                            else
                            {
                                // With espacio SI any scan here is replaced by the loaded model,
                                // so the model check below always passes in that mode.
                                if (Program.espacio == "SI")
                                {
                                    txtCodigo.Text = Program.modelo;
                                }

                                // Primero validar modelo
                                if (!string.Equals(txtCodigo.Text, Program.modelo, StringComparison.OrdinalIgnoreCase))
                                {
                                    MostrarMensajeTemporal("⚠ Modelo no coincide.", 2);
                                    SetCajaFlowAlert("Etiqueta individual no coincide.");
                                    txtCodigo.Text = "";
                                    txtCodigo.Focus();
                                    return;
                                }

                                // Luego validar parámetro repetido
                                foreach (Registro r in registrosTemporales)
                                {
                                    // A blank parametroActual skips this test, so labels without a
                                    // serial can be held for QA repeatedly.
                                    if (!string.IsNullOrWhiteSpace(parametroActual) &&
                                        !string.IsNullOrWhiteSpace(r.Parametro) &&
                                        r.Parametro.Trim() == parametroActual.Trim())
                                    {
                                        MostrarMensajeTemporal("Conteo repetido.", 2);
                                        SetCajaFlowAlert("Etiqueta repetida. Escanee otra.");
                                        txtCodigo.Text = "";
                                        txtCodigo.Focus();
                                        return;
                                    }
                                }

                                // No dejar pasar si hay pendiente de otra etiqueta
                                if (qaTemp != null && qaTemp.Parametro != parametroActual)
                                {
                                    MostrarMensajeTemporal($"⚠ Termina QA del contador {qaTemp.Parametro} antes de continuar.", 2);
                                    SetCajaFlowAlert("Termina QA pendiente: " + qaTemp.Parametro + ".");
                                    txtCodigo.Text = "";
                                    txtCodigo.Focus();
                                    return;
                                }

                                PrinterSingleLiveLabel qaLabel = GetOldestPrinterSinglePrintedLabel();
                                // The QA cell is the cell of the label returned by
                                // GetOldestPrinterSinglePrintedLabel when there is one, otherwise
                                // celdaActual.
                                int celdaQa = qaLabel != null ? qaLabel.CeldaIndex : celdaActual;

                                qaTemp = new QAFlowTemp
                                {
                                    Etiqueta = txtCodigo.Text,
                                    Parametro = parametroActual,
                                    CeldaIndex = celdaQa
                                };
                                MarkPrinterSingleLabelScannedForQa(parametroActual);

                                // State 1 marks the pending piece. celdaParpadeante and
                                // parpadeosRestantes 10 drive the blink through timerlayout, and
                                // celdaParpadeante is also the cell that counting marks as 2 under
                                // QAIN. The method returns here, so counting waits for
                                // QAPROCESSOK.
                                estadoCeldas[celdaQa] = 1;
                                celdaParpadeante = celdaQa;
                                parpadeosRestantes = 10;
                                timerlayout.Start();
                                InvalidarCaja();
                                MostrarMensajeTemporal($"Etiqueta {parametroActual} en QA. Ahora escanee QAPROCESSOK o QAPROCESSNG.", 2);
                                SetCajaFlowAlert("QA pendiente: " + parametroActual + ". Escanee QAOK/QANG.");
                                ShowQaDecisionPanel(parametroActual);
                                txtCodigo.Text = "";
                                txtCodigo.Focus();
                                return;
                            }
                        }




                        // Any earlier alert is cleared before the decision between counting and
                        // rejecting.
                        ClearCajaFlowAlert();

                        int modo_activo = Program.modo_activocontador;

                        // The scan counts as a piece when the parsed box equals Program.modelo,
                        // case ignored, or when espacio is SI and the key was a space. Every other
                        // text goes to the else branch for defect numbers or the mismatch alert.
                        if (string.Equals(Program.modelo, txtCodigo.Text, StringComparison.OrdinalIgnoreCase) || (Program.espacio == "SI" && e.KeyChar == ' '))
                        {

                            if (Program.espacio == "SI")
                            {
                                txtCodigo.Text = Program.modelo;
                            }


                            // With labelsingle SI and the button trigger armed (ban with unoporuno
                            // 1), a model scan is refused until the visual aid has been scanned.
                            if (Program.labelsingle == "SI" && (ban && Program.unoporuno == 1))
                            {
                                MostrarMensajeTemporal("Escane la ayuda visual", 2);
                                txtCodigo.Focus();
                                txtCodigo.Text = "";
                                return;
                            }

                            ban = true;

                            if (_vfControlROI != null && _vfControlROI.ConteoAprobado &&
                                (Program.sistemavision == "SI" && Program.modo == "INYECCION")
                                )
                            {
                                // In the vision INYECCION flow, an approved ROI count also gets
                                // the piece through RegistrarPieza; its result is not checked
                                // here.
                                bool pinOk = _vfControlROI.RegistrarPieza();
                            }

                            // Detener los temporizadores mientras se registra
                            timerCodigo.Stop();
                            timerFoto.Stop();

                            // Convertir a mayúsculas para normalizar el código
                            txtCodigo.Text = txtCodigo.Text.ToUpper();
                            // The text is uppercased and becomes numserie, replacing any value set
                            // earlier.
                            numserie = txtCodigo.Text;

                            // Mantener habilitada la caja de entrada
                            txtCodigo.Enabled = true;

                            // Obtener la fecha y hora actual
                            fecha = DateTime.Now.ToString("yyyy-MM-dd");
                            hora = DateTime.Now.ToString("HH:mm:ss");

                            // Actualizar el estado de la celda
                            if (Program.QAIN == "SI")
                                estadoCeldas[celdaParpadeante] = 2;
                            else
                                estadoCeldas[celdaActual] = 2;
                            Console.WriteLine("CELDA ACTUAL ANTES DE TRONAR"+celdaActual.ToString());

                            // Under QAIN the finished piece's state 2 goes to celdaParpadeante,
                            // the cell picked when QA started; otherwise it goes to celdaActual.
                            // In both cases celdaActual is the animated cell and then advances by
                            // one.
                            celdaAnimada = celdaActual;
                            animScale = 1.25f;
                            celdaActual++;

                            IniciarAnimacionPop();

                            InvalidarCaja();


                            // Actualizar UI
                            con++;


                            // ────────── TEST-MODE: cap a SNP-1 (no completa la caja) ──────────
                            if (Program.testing == 1 && con == 1 && Program.snp > 1)
                            {
                                // Testing shortcut: on the first piece con jumps to snp-1. For
                                // example, snp 24 gives 23, so the next counted piece reaches 24
                                // and triggers the full-box logic; with snp 1 nothing changes.
                                con = Program.snp - 1;
                            }

                            UpdateOperatorModelInfoPanel();

                            //Escanear-Imprimir
                            if (Program.unoporunosinqr == "SI" && Program.labelsingle == "SI" && con < Program.snp && !HasAutomaticInputConfigured())
                            {
                                // Scan-then-print mode prints after each counted piece except the
                                // one that fills the box (con < snp), and never with automatic
                                // input configured.
                                Imprimir();
                            }

                            Console.WriteLine(con);

                            // Si no comienza con "P", no es SLIDING, INYECCION ni OPAL (y no es HIGH), se registra sin Parametro
                            if (!(!modeloActual.StartsWith("P", StringComparison.OrdinalIgnoreCase) &&
                                !(Program.modo == "SLIDING") &&
                                !(Program.modo == "INYECCION") &&
                                !(Program.area == "OPAL")) ||
                                Program.modo == "HIGH")
                            {
                                // Records keep Parametro when modeloActual starts with "P", when
                                // the mode is SLIDING, INYECCION or HIGH, or when the area is
                                // OPAL. For example, a plain model scan in FINES mode is stored
                                // without Parametro. NoLugarEnCaja is the counter after the
                                // increment.
                                registrosTemporales.Add(new Registro
                                {
                                    NumSerie = numserie,
                                    Fecha = fecha,
                                    Hora = hora,
                                    Parametro = parametroActual,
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


                            // 🔹 Registrar también en tabla procesada
                            var ultimoGP12 = registrosTemporales.LastOrDefault();
                            if (ultimoGP12 != null)
                            {
                                Console.WriteLine($"SQLITE REGISTRO A LOCAL PENDIENTE  {Program.modelo}, {ultimoGP12.Fecha}, {ultimoGP12.Hora}, {Program.WO}, {ultimoGP12.NoLugarEnCaja}, {Program.area}, {ultimoGP12.Parametro}");
                                // The record just added is also passed to
                                // ConsultaReporte.InsertarProcesadaAsync, with -1 as the first
                                // argument and the current model, WO, area and station; the call
                                // is not awaited.
                                ConsultaReporte.InsertarProcesadaAsync(-1, Program.modelo, ultimoGP12.Fecha, ultimoGP12.Hora, Program.WO, ultimoGP12.NoLugarEnCaja, Program.area,Program.estacion, ultimoGP12.Parametro);
                            }

                            // Añadir al historial
                            ListViewItem listViewItem = new ListViewItem(fecha);
                            listViewItem.SubItems.Add(hora);
                            listHistorial.Items.Add(listViewItem);

                            // The new history row is selected, focused and scrolled into view.
                            if (listHistorial.Items.Count > 0)
                            {
                                int ultimaFila = listHistorial.Items.Count - 1;

                                listHistorial.SelectedItems.Clear();
                                listHistorial.Items[ultimaFila].Selected = true;
                                listHistorial.Items[ultimaFila].Focused = true;

                                listHistorial.EnsureVisible(ultimaFila);
                            }

                            // Limpiar y preparar la caja para el siguiente registro
                            numserie = "";
                            txtCodigo.Enabled = true;
                            txtCodigo.Text = "";
                            fecha = "";
                            hora = "";

                            lblContador.Text = $"Contador: {con}";
                            labelSNP.Text = $"SNP: {Program.snp}";

                            // lastRegisterTime is stamped here and drives the minimum-delay gate
                            // near the top. ClosePrinterSingleLabel receives the parameter of the
                            // piece just counted.
                            lastRegisterTime = DateTime.Now;
                            ClosePrinterSingleLabel(parametroActual);

                            // Completar el ciclo si es necesario
                            if (Program.inspeccion == "SI" || Program.ensam_inspeccion == "SI")
                            {
                                // In inspection modes every counted piece is also closed as "OK"
                                // through Next.
                                txtCodigo.Text = "OK";
                                Next();
                            }

                            // Clearing _visionBloqueada makes the FRONTIER vision gate near the
                            // top refuse the next manual scan until the flag is set to true again;
                            // the vision controller's ScanPendiente is cleared too.
                            _visionBloqueada = false;
                            if (_vfControl != null) _vfControl.ScanPendiente = false;

                            // Full-box handling; con equals snp only on the piece that fills the
                            // box.
                            if (con == Program.snp)
                            {
                                // While _procesandoOrden is set, the piece that filled the box is
                                // undone: con, the last history row, the last record, the last
                                // defect and the cell position all go back one, and the operator
                                // is told to wait. The same rollback runs below when sending the
                                // box fails.
                                if (_procesandoOrden)
                                {
                                    // rollback inmediato del último registro y sigue esperando segundo eval
                                    Program.ngtotal = 0;
                                    Program.oktotal = 0;
                                    txtCodigoWO.Visible = false;
                                    labelWO.Visible = false;
                                    txtCodigo.Enabled = true;
                                    con--;
                                    lblContador.Text = $"Contador: {con}";
                                    labelSNP.Text = $"SNP: {Program.snp}";

                                    if (listHistorial.Items.Count > 0)
                                    {
                                        int ultimaFila = listHistorial.Items.Count - 1;
                                        listHistorial.Items.RemoveAt(ultimaFila);

                                        if (listHistorial.Items.Count > 0)
                                        {
                                            // After the removal, the former last index minus one
                                            // is the new last row; for example, 5 rows means index
                                            // 4 is removed and row 3 is selected.
                                            listHistorial.Items[ultimaFila - 1].Selected = true;
                                            listHistorial.Items[ultimaFila - 1].Focused = true;

                                            listHistorial.EnsureVisible(ultimaFila - 1);
                                        }
                                    }

                                    if (registrosTemporales.Count > 0)
                                    {
                                        int ultimoIndice = registrosTemporales.Count - 1;
                                        registrosTemporales.RemoveAt(ultimoIndice);
                                    }

                                    if (Program.ensam_inspeccion == "SI" || Program.inspeccion == "SI")
                                    {
                                        if (registrosDefectos.Count > 0)
                                        {
                                            registrosDefectos.RemoveAt(registrosDefectos.Count - 1);
                                        }

                                        defectoManager.GraficarDefectos(chart1, registrosDefectos.Select(x => (object)x).ToList(), null, null, label3, null, null);
                                    }


                                    // celdaActual was advanced when the piece was counted, so
                                    // decrementing it points back at that piece's cell, which is
                                    // reset to 0.
                                    celdaActual--;
                                    estadoCeldas[celdaActual] = 0;

                                    txtCodigo.Focus();
                                    Console.WriteLine("celda actuañ" + celdaActual.ToString());
                                    MostrarMensajeTemporal("Espere a que se cargue la informacion del SAP", 2);

                                    return;
                                }

                                txtCodigo.Enabled = true;
                                txtCodigoWO.Visible = false;
                                txtCodigoWO.Enabled = false;
                                Console.WriteLine("TXTCODIGO: " + txtCodigo.Enabled);



                                if (Program.ensam_inspeccion == "SI")
                                {
                                    GuardarRegistrosEnBaseDeDatoAsyncgp12(Program.modelo);

                                }

                                if (Program.workOrderSiNo == "SI")
                                {
                                    if (Program.sap == 1)
                                    {
                                        // With sap 1 the whole box, dtWorkOrder plus
                                        // registrosTemporales, goes to WorkS.SendData. Only on
                                        // success are the records saved and the full-box log
                                        // written.
                                        bool success = WorkS.SendData(dtWorkOrder, registrosTemporales, 0);
                                        if (success)
                                        {
                                            GuardarRegistrosEnBaseDeDatosAsync();
                                            RegistrarLogCajaCompletaAsync("Caja completa; pendiente escaneo QR final");
                                        }
                                        else
                                        {
                                            // rollback inmediato del último registro y sigue esperando segundo eval
                                            Program.ngtotal = 0;
                                            Program.oktotal = 0;
                                            txtCodigoWO.Visible = false;
                                            labelWO.Visible = false;
                                            txtCodigo.Enabled = true;
                                            con--;
                                            lblContador.Text = $"Contador: {con}";
                                            labelSNP.Text = $"SNP: {Program.snp}";

                                            if (listHistorial.Items.Count > 0)
                                            {
                                                int ultimaFila = listHistorial.Items.Count - 1;
                                                listHistorial.Items.RemoveAt(ultimaFila);

                                                if (listHistorial.Items.Count > 0)
                                                {
                                                    listHistorial.Items[ultimaFila - 1].Selected = true;
                                                    listHistorial.Items[ultimaFila - 1].Focused = true;

                                                    listHistorial.EnsureVisible(ultimaFila - 1);
                                                }
                                            }

                                            if (registrosTemporales.Count > 0)
                                            {
                                                int ultimoIndice = registrosTemporales.Count - 1;
                                                registrosTemporales.RemoveAt(ultimoIndice);
                                            }

                                            if (Program.ensam_inspeccion == "SI" || Program.inspeccion == "SI")
                                            {
                                                if (registrosDefectos.Count > 0)
                                                {
                                                    registrosDefectos.RemoveAt(registrosDefectos.Count - 1);
                                                }

                                                defectoManager.GraficarDefectos(chart1, registrosDefectos.Select(x => (object)x).ToList(), null, null, label3, null, null);
                                            }


                                            txtCodigo.Focus();
                                            celdaActual--;
                                            estadoCeldas[celdaActual] = 0;
                                            Console.WriteLine("celda actuañ" + celdaActual.ToString());

                                            return;
                                        }
                                    }

                                    // Reached with sap 0 or after a successful send. PLC reading
                                    // and updateTimer stop before the quality scan dialog opens.
                                    DetenerPlcr();
                                    if (updateTimer == null)
                                    {
                                    }
                                    else
                                    {
                                        updateTimer.Stop();
                                    }

                                    if (Program.olsdos == 1)
                                    {
                                        using (Input inputForm = new Input("Trazabilidad", "Calidad: escanee QR de release/caja", dtWorkOrder, 0, true, string.Equals(Program.NormalizeSiNo(Program.QAIN), "SI", StringComparison.OrdinalIgnoreCase), Program.QaScannerDeviceId))
                                        {
                                            if (inputForm.ShowDialog() == DialogResult.OK)
                                            {
                                                string userInput = inputForm.Result;


                                                // With olsdos 1 the quality scan must equal,
                                                // ignoring case, the last QR stored for this work
                                                // order and part number, both read from the first
                                                // row of dtWorkOrder. A mismatch or a cancel only
                                                // shows a message; the full box is not reset here.
                                                string ultimoQr = GetLastQrCodeFromDatabase(dtWorkOrder.Rows[0]["Work Order"].ToString(), dtWorkOrder.Rows[0]["Número Parte"].ToString());
                                                if (string.Equals(userInput, ultimoQr, StringComparison.OrdinalIgnoreCase))
                                                {
                                                    CompletarValidacionFinalWorkOrder(userInput);
                                                }
                                                else
                                                {
                                                    MessageBox.Show($"El código escaneado ({userInput}) no coincide con el último registrado ({ultimoQr}).", "Código Incorrecto", MessageBoxButtons.OK, MessageBoxIcon.Warning);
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
                                        using (Input inputForm = new Input("Trazabilidad", "Calidad: escanee QR de WorkOrder", dtWorkOrder, 0, true, string.Equals(Program.NormalizeSiNo(Program.QAIN), "SI", StringComparison.OrdinalIgnoreCase), Program.QaScannerDeviceId))
                                        {
                                            if (inputForm.ShowDialog() == DialogResult.OK)
                                            {
                                                // The SinBackflushQrValidado path hands off to
                                                // CompletarValidacionCajaSinBackflush and returns at
                                                // once. The estaEncendida update and the timer
                                                // restart further down therefore do not run for it.
                                                if (inputForm.SinBackflushQrValidado)
                                                {
                                                    CompletarValidacionCajaSinBackflush(inputForm);
                                                    return;
                                                }

                                                string userInput = inputForm.Result;

                                                // A code is accepted when it is non-empty and starts
                                                // with "WO0" or "S" (case ignored), or when EsSapQr
                                                // recognises it with sap 1 and olsdos not 1. The
                                                // accepted code is stored in valorWOGlobal before
                                                // CompletarValidacionFinalWorkOrder runs.
                                                bool isSapQr = Program.sap == 1 && Program.olsdos != 1 && EsSapQr(userInput);

                                                // Validación: debe comenzar con "WO0" o "S", o ser QR de SAP
                                                if (!string.IsNullOrEmpty(userInput) && ((userInput.StartsWith("WO0", StringComparison.OrdinalIgnoreCase) || userInput.StartsWith("S", StringComparison.OrdinalIgnoreCase)) | isSapQr))
                                                {
                                                    valorWOGlobal = userInput;
                                                    CompletarValidacionFinalWorkOrder(userInput);
                                                }
                                                else
                                                {
                                                    MessageBox.Show("El código ingresado no es válido. Debe comenzar con 'WO0'.", "Error de Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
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

                                    if (Program.modo == "PIVAET")
                                    {
                                        // PIVAET prints a dynamic label on "PRINTERWO" with the
                                        // model from txtModelo, the description, the current time,
                                        // the operator name, and snp as both quantity and pack
                                        // size. zplDynamicFields carries PN and USER, with SNP and
                                        // QTY left empty.
                                        string unitOfMeasure = "PCS";
                                        string zplDynamicFields = "PN:" + txtModelo.Text + "|SNP:|QTY:|USER:" + Program.nombre;
                                        LabelPrinter.PrintDynamicLabel(
                                                                 "PRINTERWO",
                                                         "0",
                                                         Program.descripcion,
                                                         txtModelo.Text,
                                                         System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                                                         Program.nombre,
                                                         "", //po
                                                         Program.snp.ToString(),  // cantidad
                                                         Program.snp.ToString(),  // piezas por paquete   
                                                         unitOfMeasure,
                                                         zplDynamicFields
                                                     );
                                    }

                                    DetenerPlcr();
                                    // Area SLIDING keeps the loaded model for the next box and
                                    // only clears the defect display. Every other area unloads the
                                    // model, stops the timers and the serial port, and returns the
                                    // screen to model selection.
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
                                        // Program-wide model state is cleared (model, snp, area,
                                        // size, lot, WO). Program.snp becomes 0, so once con is
                                        // reset below, the con == snp tests later in this method
                                        // compare 0 with 0.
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

                                        if (updateTimer == null)
                                        {
                                        }
                                        else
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

                                        // Cerrar el puerto si está abierto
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
                                        // If the combo still has a model selected, its name is put
                                        // back in the box.
                                        if (!(comboBoxModelos.SelectedIndex == -1))
                                        {
                                            var modeloComboItem = comboBoxModelos.SelectedItem as ConsultaModelo.ModeloComboItem;
                                            txtCodigo.Text = modeloComboItem != null ? modeloComboItem.Modelo : comboBoxModelos.SelectedItem.ToString();
                                        }
                                        if (Program.labelsingle == "SI" || Program.modo == "FINES")
                                        {
                                            panelQR.Visible = true;
                                            panelQR.BringToFront();
                                        }

                                        FocusSingleInput();
                                    }
                                    MostrarMensajeTemporal($"Ya se llenó la caja", 2);
                                    RegistrarLogCajaCompletaAsync("Caja completa sin WorkOrder");
                                    txtCodigoWO.Visible = false;
                                    txtCodigoWO.Enabled = false;
                                    lblContador.Text = $"Contador: {con}";
                                    txtCodigoWO.Text = "";
                                    ensamble_ins.Enabled = true;
                                    comboBox1.Enabled = true;
                                    // This reset is shared by both no-work-order paths: history,
                                    // counter, cell position, ids and def go back to zero and ban
                                    // becomes true before ReiniciarCaja(1).
                                    listHistorial.Items.Clear();
                                    hora = "";
                                    id = "";
                                    fecha = "";
                                    con = 0;
                                    celdaActual = 0;
                                    lblContador.Text = $"Contador: {con}";
                                    labelSNP.Text = $"SNP: {Program.snp}";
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
                            // 🔹 No contaminar la hipotética WO
                            if (Program.testing == 1)
                            {
                                // Testing → no se crea hipotética ni se hace pop-up
                            }
                            else
                            {
                                // Outside testing, estaEncendida becomes true after each counted
                                // piece. With traceability SI outside INYECCION, the next scan is
                                // therefore read as an internal label by the block near the top.
                                estaEncendida = true;
                                label19.Text = "Ahora Escanie la etiqueta Interna";
                                // The save is skipped when con equals snp with sap 1. Because the
                                // no-work-order path has reset con, and outside area SLIDING also
                                // Program.snp, to 0, that 0 == 0 case skips the save there too
                                // when sap is 1.
                                if (con == Program.snp && Program.sap == 1)
                                {
                                }
                                else
                                    GuardarRegistrosEnBaseDeDatosAsync();
                            }

                            if (con == Program.snp && Program.workOrderSiNo == "NO")
                            {
                                // Without work orders the records are cleared when con equals snp.
                                // After the non-SLIDING reset that is again the 0 == 0 case; area
                                // SLIDING keeps snp, so con 0 does not match it.
                                registrosTemporales.Clear();
                            }

                            // Reactivar temporizadores
                            if (txtCodigo.Enabled)
                            {
                                // The timers restart only while the box is enabled; the Alerta
                                // path below restarts them on its own.
                                timerFoto.Start();
                                timerCodigo.Start();
                                txtCodigo.Focus();
                                txtCodigo.Select();
                            }
                        }
                        else
                        {
                            string input;

                            if (Program.inspeccion == "SI" || Program.ensam_inspeccion == "SI")
                            {
                                // Defect-number entry in inspection modes. The key character is
                                // appended before parsing, and int.TryParse allows trailing white
                                // space, so "12" ended by Enter ("\r") or a space parses as 12.
                                // The length of at least 2 includes that key, so a single digit
                                // qualifies.
                                input = txtCodigo.Text + e.KeyChar.ToString();

                                if (input.Length >= 2 && int.TryParse(input, out int numero))
                                {
                                    // A known number replaces the box with the defect name, is
                                    // logged through InsertarProcesadaDefectosAsync with date and
                                    // time, and closes the piece with Next. An unknown number only
                                    // shows a message and clears the box.
                                    if (mapaDefectos.ContainsKey(numero))
                                    {
                                        string defecto = mapaDefectos.ContainsKey(numero) ? mapaDefectos[numero] : "";

                                        // Si se escanea modelo y el valor buscado es "Daño" por que hay que seleccionar la zona
                                        if (esModelo && defecto.Equals("Daño", StringComparison.OrdinalIgnoreCase))
                                        {
                                            if (formZona != null)
                                            {
                                                // For "Daño" on a model scan a zone must be chosen.
                                                // An open formZona blinks three times (opacity 0.5
                                                // then 1.0, 100 ms each) from a background task,
                                                // each change marshalled through Invoke; otherwise
                                                // MostrarSeleccionZona opens the selector. No defect
                                                // is recorded on this path.
                                                Task.Run(() =>
                                                {
                                                    for (int i = 0; i < 3; i++)
                                                    {
                                                        formZona.Invoke(new Action(() => formZona.Opacity = 0.5));
                                                        Thread.Sleep(100);
                                                        formZona.Invoke(new Action(() => formZona.Opacity = 1.0));
                                                        Thread.Sleep(100);
                                                    }
                                                });
                                            }
                                            else
                                                MostrarSeleccionZona(null, txtCodigo, mapaDefectos);


                                            txtCodigo.Clear();
                                            txtCodigo.Focus();
                                            return;
                                        }

                                        txtCodigo.Text = defecto;
                                        txtCodigo.SelectionStart = txtCodigo.Text.Length;

                                        string descripcion = Program.descripcion;
                                        string trzFecha = DateTime.Now.ToString("yyyy-MM-dd");
                                        string trzHora = DateTime.Now.ToString("HH:mm:ss");
                                        string trzIdentificador = txtCodigo.Text;
                                        ConsultaReporte.InsertarProcesadaDefectosAsync(descripcion, trzFecha, trzHora, trzIdentificador);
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



                            // A "$" visual-aid scan while ban is false in labelsingle mode is
                            // refused with a prompt for the QR first.
                            if (txtCodigo.Text.EndsWith("$") && !ban && Program.labelsingle=="SI")
                            {
                                MostrarMensajeTemporal("Escanie el codigo QR y luego la ayuda visual", 2);
                                txtCodigo.Text = "";
                                txtCodigo.Focus();

                                return;
                            }


                            if (txtCodigo.Text == "") //caso en el que no se escanea nada vuelve a hacer focus
                            {
                                txtCodigo.Text = "";
                                txtCodigo.Focus();
                                return;
                            }
                            // The exact text "F0" gets its own prompt asking for the barcode.
                            if (txtCodigo.Text == "F0") //caso en el que solo se escanee la etiqueta interna de cliente (no se ifno)
                            {
                                MostrarMensajeTemporal("Escaneo el QR, Escanie el Codigo de Barras", 2);
                                txtCodigo.Text = "";
                                txtCodigo.Focus();
                                return;
                            }
                            else if (estaEncendida==false && Program.trazabilidad == "SI") //caso en el que detecte etiqueta interna de cliente (no de parte)
                            {
                                // With traceability SI and estaEncendida false, any scan that did
                                // not count as a piece is refused with the customer-label prompt.
                                MostrarMensajeTemporal("Escaneo la Etiqueta Interna, Escanie la etiqueta de Cliente", 2);
                                txtCodigo.Text = "";
                                txtCodigo.Focus();
                                return;
                            }
                            else if (Program.modelo == txtCodigo.Text && ban && Program.labelsingle == "SI") //debe de recibir la ayuda visual cuando se imprime la etiqueta outbond
                            {

                                MostrarMensajeTemporal("Primero escanie la ayuda visual y luego el codigo QR", 2);
                                txtCodigo.Text = "";
                                txtCodigo.Focus();
                                return;
                            }



                            // Any other text is treated as a mismatched part. Its value goes to
                            // Program.modEscaneado, both timers stop, and the Alerta dialog is
                            // shown modally.
                            Program.modEscaneado = (txtCodigo.Text);
                            // Parar los temporizadores del escáner y la cámara
                            timerCodigo.Stop();
                            timerFoto.Stop();

                            Alerta alerta = new Alerta();
                            alerta.ShowDialog();

                            // Only when the dialog leaves Program.alerta as "SI" are the scan
                            // fields cleared and the timers restarted; otherwise the timers stay
                            // stopped and the text remains in the box.
                            if (Program.alerta == "SI")
                            {
                                numserie = "";
                                Program.alerta = "";
                                Program.modEscaneado = "";
                                fecha = "";
                                hora = "";
                                txtCodigo.Enabled = true;
                                txtCodigo.Text = "";

                                // Reanudar los temporizadores
                                timerFoto.Start();
                                timerCodigo.Start();

                                txtCodigo.Focus();
                                txtCodigo.Select();
                            }
                        }

                    }

                }
            }
            catch (IndexOutOfRangeException ex)
            {
                // IndexOutOfRangeException comes from the positional splits above, such as SLIDING
                // tokens, INYECCION '+' parts or partes2[1]. In inspection modes the text is then
                // tried as a defect number, here with a length of at least 1, using the same
                // lookup as the else branch.
                if (Program.inspeccion == "SI" || Program.ensam_inspeccion == "SI")
                {
                    string input = txtCodigo.Text + e.KeyChar.ToString();

                    if ((input.Length >= 1) && int.TryParse(input, out int numero))
                    {
                        if (mapaDefectos.ContainsKey(numero))
                        {
                            string defecto = mapaDefectos.ContainsKey(numero) ? mapaDefectos[numero] : "";

                            // Si se escanea modelo y el valor buscado es "Daño" por que hay que seleccionar la zona
                            if (esModelo && defecto.Equals("Daño", StringComparison.OrdinalIgnoreCase))
                            {

                                if (formZona != null)
                                {
                                    Task.Run(() =>
                                    {
                                        for (int i = 0; i < 3; i++)
                                        {
                                            formZona.Invoke(new Action(() => formZona.Opacity = 0.5));
                                            Thread.Sleep(100);
                                            formZona.Invoke(new Action(() => formZona.Opacity = 1.0));
                                            Thread.Sleep(100);
                                        }
                                    });
                                }
                                else
                                    MostrarSeleccionZona(null, txtCodigo, mapaDefectos);

                                txtCodigo.Clear();
                                txtCodigo.Focus();
                                e.Handled = true;
                                return;
                            }

                            txtCodigo.Text = defecto;
                            txtCodigo.SelectionStart = txtCodigo.Text.Length;


                            string descripcion = Program.descripcion;
                            string trzFecha = DateTime.Now.ToString("yyyy-MM-dd");
                            string trzHora = DateTime.Now.ToString("HH:mm:ss");
                            string trzIdentificador = txtCodigo.Text;
                            ConsultaReporte.InsertarProcesadaDefectosAsync(descripcion, trzFecha, trzHora, trzIdentificador);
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
                // Outside inspection modes, or when the text is not a number, a format warning is
                // shown and the box is reset for the next scan.
                MostrarMensajeTemporal("⚠\uFE0F Formato incorrecto en el código escaneado. Verifica e intenta nuevamente.", 2);

                Console.WriteLine("Error de índice: " + ex.Message);
                txtCodigo.Text = "";
                txtCodigo.Enabled = true;
                txtCodigo.Focus();
            }
            catch (Exception ex)
            {
                // Any other exception is shown in full in a message box, and the box is cleared
                // and re-enabled, so the scan is discarded.
                MessageBox.Show("Error: " + ex);
                Console.WriteLine("Error de índice: " + ex.Message);
                txtCodigo.Text = "";
                txtCodigo.Enabled = true;
                txtCodigo.Focus();
            }
        }
    }
}
