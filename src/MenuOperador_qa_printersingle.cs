/*
 * Handles the operator screen's save-and-label work: a short repaint animation, saving captured
 * records, a later work-order update, a retry-based error log, and the single-label printing flow
 * with its quality panel. Saving takes one of two paths. Either the last entry of
 * registrosTemporales goes out alone, or every unconfirmed entry goes out as one batch under the
 * _syncReporteSnpDifferent gate. Returned ids collect in idsInsertados until
 * ActualizarWorkOrderSQLAsync rewrites their WorkOrder. Single-label printing keeps
 * _printerSingleLiveLabels, whose entries move from printed to scanned-pending-QA to closed. Each
 * printed label is painted into estadoCeldas, and the limits and scan delay decide whether a
 * signal or scan is accepted.
 */
using BelreVex.Classes_Modelo_labels;
using QRCoder;
using Newtonsoft.Json;
using ZXing;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Timers;
using System.Media;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BelreVex;
using System.Drawing.Text;
using System.Diagnostics;
using System.Drawing.Imaging;
using AForge.Video;
using AForge.Video.DirectShow;
using Image = System.Drawing.Image;
using Rectangle = System.Drawing.Rectangle;
using Font = System.Drawing.Font;

using Point = System.Drawing.Point;
using System.Collections.Concurrent;
using BelreVex.Services;
using Timer = System.Windows.Forms.Timer;

using MySql.Data.MySqlClient;
using System.Data;

namespace BelreVex
{
    public partial class MenuOperador : Classes_Modelo_labels.BaseScaledForm
    {
        /// <summary>
        /// Starts or restarts the pop repaint. Each tick lowers animScale by 0.05; once it reaches
        /// 1 it is clamped, celdaAnimada is reset to -1 and the timer stops. For example, a scale
        /// of 1.3 takes roughly six ticks, about 100 ms, to settle.
        /// </summary>
        private void IniciarAnimacionPop()
        {
            // The timer and its Tick handler are created only once, so repeated calls restart the
            // same timer instead of stacking extra handlers that would each shrink the scale.
            if (timerPop == null)
            {
                timerPop = new Timer();
                // 16 ms is about 60 frames per second. A Windows Forms timer ticks on the UI
                // thread, so the handler can touch form state and repaint directly.
                timerPop.Interval = 16; // frame rápido
                timerPop.Tick += (s, e) =>
                {
                    // efecto pop: crece y se estabiliza
                    animScale -= 0.05f;

                    // The clamp keeps the final frame at exactly normal size even when the last
                    // subtraction overshoots below 1.
                    if (animScale <= 1f)
                    {
                        animScale = 1f;
                        celdaAnimada = -1;
                        timerPop.Stop();
                    }

                    // Runs on every tick, including the final one, so the settled scale of 1 is
                    // also drawn.
                    InvalidarCaja(); // redibuja solo
                };
            }

            timerPop.Start();
        }        // ✅ GUARDAR EN BASE DE DATOS
        /// <summary>
        /// Returns at once when there is nothing to save. All failures are caught and written to
        /// the event log and never rethrown, so callers cannot tell whether the save succeeded. In
        /// the non-batch path, -1 from AltaAsync means no remote row. That case only writes to the
        /// console; a real id gets stored for the work-order update and mirrored locally.
        /// </summary>
        private async Task GuardarRegistrosEnBaseDeDatosAsync()
        {
            if (registrosTemporales == null || registrosTemporales.Count == 0) return;
            try
            {
                // When the batch path is chosen it returns before the OLS start and end log
                // entries, so those entries belong only to the single-record path.
                if (Program.NormalizeSiNo(Program.snpDifferent) == "SI" && Program.modo_activocontador > 1)
                {
                    await GuardarLoteSnpDifferentEnMySqlAsync();
                    return;
                }

                // Start and end entries are logged only when olsdos is 1. A non-positive snp is
                // sent as null rather than as the number.
                if (Program.olsdos == 1)
                    Services.SystemEventLogService.Info(
                        "OLS_CIERRE",
                        nameof(MenuOperador),
                        "GUARDAR_REGISTROS_START",
                        "Iniciando guardado posterior al cierre",
                        Program.WO,
                        Program.modelo,
                        Program.snp <= 0 ? (int?)null : Program.snp,
                        Program.operationSerial);

                // Only the last temporary record is sent on this path; earlier entries in the list
                // are not uploaded here.
                Registro registro = registrosTemporales.Last();

                int idInsertado = await ConsultaReporte.AltaAsync(
                    registro.NumSerie,
                    registro.Fecha,
                    registro.Hora,
                    Program.WO,
                    registro.NoLugarEnCaja,
                    Program.area,
                    Program.estacion,
                    registro.Parametro,
                    Program.nomina,
                    Program.nominaCalidad
                );
                // -1 is the failure value from AltaAsync; any other id is treated as a successful
                // remote insert.
                if (idInsertado != -1)
                {
                    Console.WriteLine($"ORIGINAL REGISTRO A SQL SERVER  {registro.NumSerie}, {registro.Fecha}, {registro.Hora}, {null}, {registro.NoLugarEnCaja}, {Program.area}, {registro.Parametro}");
                    // ✅ Agregar el Id a la lista
                    idsInsertados.Add(idInsertado);

                    Console.WriteLine($"SQLITE REGISTRO A LOCAL CONFIRMADO  {Program.modelo}, {registro.Fecha}, {registro.Hora}, {Program.WO}, {registro.NoLugarEnCaja}, {Program.area}, {registro.Parametro}, IdInsertado={idInsertado}");
                    await ConsultaReporte.InsertarProcesadaAsync(
                        idInsertado,
                        Program.modelo,
                        registro.Fecha,
                        registro.Hora,
                        Program.WO,
                        registro.NoLugarEnCaja,
                        Program.area,
                        Program.estacion,
                        registro.Parametro
                    );
                    // Program.inspeccion is compared directly with "SI" without NormalizeSiNo, so
                    // only that exact spelling enables the quality detail row.
                    if (Program.inspeccion == "SI" && IsQaSinglePartFlow())
                    {
                        // A single DateTime.Now snapshot is taken so the date and time columns of
                        // the detail row describe the same instant.
                        var qaNow = DateTime.Now;
                        ConsultaReportePintura.AltaTR_Detalle(
                            Program.modelopin,
                            Program.descripcion,
                            qaNow.Date,
                            qaNow.TimeOfDay,
                            "OK",
                            Program.linea,
                            Program.nomina,
                            qaNow.Date,
                            "",
                            Program.nomina,
                            Program.nominaCalidad,
                            registro.Parametro
                        );
                    }

                }
                else
                {
                    // A failed remote insert leaves nothing in idsInsertados, so a later
                    // work-order update cannot reach this record.
                    Console.WriteLine($"local REGISTRO A SQL lite{registro.NumSerie}, {registro.Fecha}, {registro.Hora}, {null}, {registro.NoLugarEnCaja}, {Program.area}");
                }

                if (Program.olsdos == 1)
                    Services.SystemEventLogService.Info(
                        "OLS_CIERRE",
                        nameof(MenuOperador),
                        "GUARDAR_REGISTROS_END",
                        "Guardado posterior al cierre terminó",
                        Program.WO,
                        Program.modelo,
                        Program.snp <= 0 ? (int?)null : Program.snp,
                        Program.operationSerial);
            }
            catch (Exception ex)
            {
                // Catches failures from any step above, including the local and quality inserts
                // that follow a successful remote insert.
                Services.SystemEventLogService.Error(
                    "OLS_CIERRE",
                    nameof(MenuOperador),
                    "GUARDAR_REGISTROS_ERROR",
                    "Falló el guardado posterior al cierre",
                    ex,
                    Program.WO,
                    Program.modelo,
                    Program.snp <= 0 ? (int?)null : Program.snp,
                    Program.operationSerial);
            }
        }

        /// <summary>
        /// Builds the key that marks a record as already uploaded. Null text fields become empty
        /// strings. The current Program.WO and estacion are part of the key, so the same record
        /// under another work order or station counts as not yet sent. Example: fields F, H, 3, S,
        /// P with WO W and station E give "F|H|3|S|P|W|E".
        /// </summary>
        private static string ClaveReporteSnpDifferent(Registro registro)
        {
            return string.Join("|",
                registro.Fecha ?? "",
                registro.Hora ?? "",
                registro.NoLugarEnCaja,
                registro.NumSerie ?? "",
                registro.Parametro ?? "",
                Program.WO ?? "",
                Program.estacion ?? "");
        }

        /// <summary>
        /// Sends every not-yet-confirmed temporary record in one MySQL call while holding the gate,
        /// which is released in the finally block even on early return or error. A result of zero
        /// or less leaves all keys unconfirmed, so the next call offers the same records again. On
        /// success, ids are derived as consecutive numbers after the first one returned.
        /// </summary>
        private async Task GuardarLoteSnpDifferentEnMySqlAsync()
        {
            await _syncReporteSnpDifferent.WaitAsync();
            try
            {
                // Keys are recomputed from the current WO and station on every call, which matters
                // if those values change between saves.
                var pendientes = registrosTemporales
                    .Where(r => !_reportesSnpDifferentConfirmados.Contains(ClaveReporteSnpDifferent(r)))
                    .ToList();

                // Nothing pending means no database call; the finally block still releases the
                // gate.
                if (pendientes.Count == 0)
                {
                    return;
                }

                var lote = pendientes
                    .Select(r => new ConsultaReporte.ReporteLoteItem
                    {
                        NumSerie = r.NumSerie,
                        Fecha = r.Fecha,
                        Hora = r.Hora,
                        WorkOrder = Program.WO,
                        NoLugarEnCaja = r.NoLugarEnCaja,
                        Area = Program.area,
                        Estacion = Program.estacion,
                        Parametro = r.Parametro,
                        NominaOperador = Program.nomina,
                        NominaCalidad = Program.nominaCalidad
                    })
                    .ToList();

                int firstId = await ConsultaReporte.AltaLoteAsync(lote);
                // On this return no key was marked confirmed, so the whole batch is retried on the
                // next save.
                if (firstId <= 0)
                {
                    Console.WriteLine("[SNP_DIFERENT] El lote no pudo subirse a MySQL; queda respaldado en SQLite para reintento.");
                    return;
                }

                for (int i = 0; i < pendientes.Count; i++)
                {
                    var registro = pendientes[i];
                    // Ids are assumed consecutive: with firstId 500 and three pending records, the
                    // code assigns 500, 501 and 502.
                    int idInsertado = firstId + i;
                    // The key is marked confirmed before the local insert. If
                    // InsertarProcesadaAsync throws, the error is logged and the loop goes on, so
                    // no record of this batch is resent.
                    _reportesSnpDifferentConfirmados.Add(ClaveReporteSnpDifferent(registro));
                    idsInsertados.Add(idInsertado);

                    // A failed local insert is confined to its own record, so the loop goes on
                    // with the rest of the batch.
                    try
                    {
                        await ConsultaReporte.InsertarProcesadaAsync(
                            idInsertado,
                            Program.modelo,
                            registro.Fecha,
                            registro.Hora,
                            Program.WO,
                            registro.NoLugarEnCaja,
                            Program.area,
                            Program.estacion,
                            registro.Parametro);
                    }
                    catch (Exception exLocal)
                    {
                        Console.WriteLine("[SNP_DIFERENT] Falló el registro local de IdInsertado=" + idInsertado + ": " + exLocal.Message);
                    }
                }

                Services.SystemEventLogService.Info(
                    "REPORTE",
                    nameof(MenuOperador),
                    "SNP_DIFERENT_LOTE_MYSQL_OK",
                    "Lote SNP_DIFERENT insertado en una sola operación MySQL. Piezas=" + pendientes.Count,
                    Program.WO,
                    Program.modelo,
                    Program.snp <= 0 ? (int?)null : Program.snp,
                    Program.operationSerial);
            }
            catch (Exception ex)
            {
                // An exception partway through the loop leaves the keys marked so far confirmed,
                // and the records after it stay pending.
                Services.SystemEventLogService.Error(
                    "REPORTE",
                    nameof(MenuOperador),
                    "SNP_DIFERENT_LOTE_MYSQL_ERROR",
                    "Falló la inserción de lote SNP_DIFERENT; SQLite conserva los registros.",
                    ex,
                    Program.WO,
                    Program.modelo,
                    Program.snp <= 0 ? (int?)null : Program.snp,
                    Program.operationSerial);
            }
            finally
            {
                // Releasing in finally keeps the gate from staying held after an error, which
                // would block every later batch save.
                _syncReporteSnpDifferent.Release();
            }
        }

        /// <summary>
        /// Public entry point for setting the WorkOrder on every remote row collected in
        /// idsInsertados since the last successful update.
        /// </summary>
        public static async Task<bool> ActualizarWorkOrderAsync(string workOrder)
        {
            return await ActualizarWorkOrderSQLAsync(workOrder);
        }

        /// <summary>
        /// Returns false when no ids are stored, when no row changes, or on any error. The id list
        /// is joined straight into the IN clause because it holds only integers, while the work
        /// order is passed as a parameter. Example: ids 12 and 15 give "WHERE Id IN (12,15)". The
        /// list is cleared only after at least one row is affected, so a failed update can be
        /// retried with the same ids.
        /// </summary>
        private static async Task<bool> ActualizarWorkOrderSQLAsync(string workOrder)
        {
            if (idsInsertados.Count == 0) return false;

            string sql = $"UPDATE Reporte SET WorkOrder = @workOrder WHERE Id IN ({string.Join(",", idsInsertados)})";

            try
            {
                // Both the connection and the command are disposed at the end of the block,
                // whether the update succeeds or throws.
                using (var conn = Conexion.ObtenerConexion()) // Usa tu conexión global
                using (var cmd = new MySqlCommand(sql, conn))
                {
                    await conn.OpenAsync();

                    cmd.Parameters.AddWithValue("@workOrder", workOrder);

                    int rowsAffected = await cmd.ExecuteNonQueryAsync();

                    // A single matching row is enough to clear the whole list, including any ids
                    // that did not match.
                    if (rowsAffected > 0)
                    {
                        idsInsertados.Clear();  // Limpia la lista si todo sale bien
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are written to the log file instead of being rethrown, and the method
                // then returns false.
                await EscribirLogErrorAsync(ex);
            }

            return false;
        }

        // 🔹 Método para escribir en el log con manejo de acceso a archivo
        // Define una ruta compartida para el log
        private static async Task EscribirLogErrorAsync(Exception ex)
        {
            string logPath = @"C:\logs\error.log"; // Modifica esta ruta según tu infraestructura

            // Asegúrate de que el directorio exista
            string directoryPath = Path.GetDirectoryName(logPath);

            try
            {
                // Verifica si el directorio existe, si no, lo crea
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                Console.WriteLine("Guardando Archivo");
                const int reintentos = 3;
                int intento = 0;

                while (intento < reintentos)
                {
                    try
                    {
                        // FileShare.ReadWrite lets other processes or threads keep the same log
                        // open while this entry is appended.
                        using (FileStream fileStream = new FileStream(logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                        using (StreamWriter writer = new StreamWriter(fileStream))
                        {
                            await writer.WriteLineAsync($"{DateTime.Now}: {ex.Message}");
                            await writer.WriteLineAsync(ex.StackTrace);
                            await writer.WriteLineAsync(new string('-', 80));
                            // Breaking inside the using blocks still disposes the writer, which
                            // flushes the three lines before leaving the loop.
                            break; // Si tiene éxito, sale del ciclo
                        }
                    }
                    catch (IOException)
                    {
                        // The delay also runs after the third failure, just before the loop ends.
                        await Task.Delay(100); // Espera antes de reintentar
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
        /// Closes the loading form through Invoke so the close and the reset to null run on that
        /// form's UI thread. A form that exists but is hidden is left open and referenced.
        /// </summary>
        private void CerrarLoading()
        {
            if (loadingForm != null && loadingForm.Visible)
            {
                loadingForm.Invoke(new Action(() =>
                {
                    loadingForm.Close();
                    loadingForm = null;
                }));
            }
        }

        /// <summary>
        /// Forgets every live label, including printed ones that were never scanned.
        /// </summary>
        private void ResetPrinterSingleFlowState()
        {
            _printerSingleLiveLabels.Clear();
        }
        /// <summary>
        /// Single-label printing applies only outside the Fina integration and multi-part mode, and
        /// only when automatic-signal single printing is enabled.
        /// </summary>
        private bool IsPrinterSingleFlowActive()
        {
            return !IsFinaIntegrationActive() &&
                   !IsMultiPartMode &&
                   ShouldPrintSingleOnAutomaticSignal();
        }

        /// <summary>
        /// The automatic variant also needs an input source configured, since labels are then
        /// triggered by PLC or COM signals.
        /// </summary>
        private bool IsPrinterSingleAutomaticFlowActive()
        {
            return IsPrinterSingleFlowActive() && HasAutomaticInputConfigured();
        }

        /// <summary>
        /// One-by-one without QR needs both settings normalized to SI and no automatic input; this
        /// flow bypasses the scan gating in BlockPrinterSingleScanIfNeeded.
        /// </summary>
        private bool IsOneByOneWithoutQrFlowActive()
        {
            return string.Equals(Program.NormalizeSiNo(Program.unoporunosinqr), "SI", StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(Program.NormalizeSiNo(Program.labelsingle), "SI", StringComparison.OrdinalIgnoreCase) &&
                   !HasAutomaticInputConfigured();
        }

        /// <summary>
        /// A print command is trimmed text ending in '$' whose remaining text, trimmed again,
        /// equals the current model ignoring case. Example: " ABC1 $" with modelo "abc1" is a
        /// command, but "ABC1" without '$' is not. Null input is treated as empty.
        /// </summary>
        private bool IsPrinterSinglePrintCommand(string codigo)
        {
            string clean = (codigo ?? "").Trim();
            if (!clean.EndsWith("$", StringComparison.Ordinal))
                return false;

            string emittedModel = clean.Substring(0, clean.Length - 1).Trim();
            return string.Equals(emittedModel, Program.modelo, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Counts every label that is not closed, so both printed and scanned-pending-QA labels
        /// count toward the limit.
        /// </summary>
        private int CountPrinterSingleLiveLabels()
        {
            return _printerSingleLiveLabels.Count(x => !string.Equals(x.State, PrinterSingleClosed, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Labels are appended in print order, so the first printed one found is the oldest still
        /// waiting for its scan.
        /// </summary>
        private PrinterSingleLiveLabel GetOldestPrinterSinglePrintedLabel()
        {
            return _printerSingleLiveLabels.FirstOrDefault(x => string.Equals(x.State, PrinterSinglePrinted, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Picks the cell where a new printed label is shown. With no cells it returns celdaActual,
        /// floored at 0. Otherwise it searches forward from celdaActual, clamped into range, for
        /// the first cell with state 0; cells before that start are not searched. If none is free
        /// the clamped start is reused. Example: four cells [0,1,1,1] with celdaActual 6 give start
        /// 3, which is occupied, so 3 is returned.
        /// </summary>
        private int AllocatePrinterSinglePrintedCell()
        {
            if (estadoCeldas == null || estadoCeldas.Count == 0)
                return Math.Max(0, celdaActual);

            int start = Math.Max(0, Math.Min(celdaActual, estadoCeldas.Count - 1));
            for (int i = start; i < estadoCeldas.Count; i++)
            {
                if (estadoCeldas[i] == 0)
                    return i;
            }

            return Math.Max(0, Math.Min(start, estadoCeldas.Count - 1));
        }

        /// <summary>
        /// Marks a cell as a pending printed piece only while the single-label flow is active.
        /// Out-of-range indexes are ignored, and cells already in another state keep it.
        /// </summary>
        private void PaintPrinterSinglePrintedCell(int cellIndex)
        {
            if (!IsPrinterSingleFlowActive() || estadoCeldas == null)
                return;

            if (cellIndex < 0 || cellIndex >= estadoCeldas.Count)
                return;

            if (estadoCeldas[cellIndex] == 0)
            {
                // En QA unitario la impresión ya está convertida en una pieza pendiente.
                // Usar el color naranja de "actual" confunde con el cuadro suspendido de captura.
                estadoCeldas[cellIndex] = 3;
                InvalidarCaja();
            }
        }

        /// <summary>
        /// Pruning closed labels first keeps the live count and the oldest-printed lookup from
        /// seeing finished labels.
        /// </summary>
        private void RemoveClosedPrinterSingleLabels()
        {
            _printerSingleLiveLabels.RemoveAll(x =>
                string.Equals(x.State, PrinterSingleClosed, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The single-part QA flow always allows two live labels. Other flows allow two only when
        /// PrinterSingleBuffer2SinQa normalizes to SI, otherwise one.
        /// </summary>
        private int GetPrinterSingleMaxLiveLabels()
        {
            if (IsQaSinglePartFlow())
                return 2; // mantenimiento: este candado aplica solo al QA de 1 parte

            return string.Equals(Program.NormalizeSiNo(Program.PrinterSingleBuffer2SinQa),
                                 "SI",
                                 StringComparison.OrdinalIgnoreCase)
                ? 2
                : 1;
        }

        /// <summary>
        /// Returns false only when the automatic flow is inactive, leaving the signal to other
        /// handling; true means the signal was consumed, either blocked by the limit or printed.
        /// The order is prune, check the limit, print, then record the label and paint its cell.
        /// The scan window opens only after the normalized delay from now.
        /// </summary>
        private bool TryQueuePrinterSinglePrintFromSignal(string source)
        {
            if (!IsPrinterSingleAutomaticFlowActive())
                return false;

            RemoveClosedPrinterSingleLabels();

            int maxLive = GetPrinterSingleMaxLiveLabels();
            if (CountPrinterSingleLiveLabels() >= maxLive)
            {
                string message = IsQaSinglePartFlow()
                    ? "Maximo 2 etiquetas vivas. Termine QA antes de imprimir otra."
                    : "Maximo " + maxLive + " etiqueta(s) vivas. Escanee una antes de imprimir otra.";

                MostrarMensajeTemporal(message, 4);
                SetCajaFlowAlert(message);
                Console.WriteLine("Senal " + source + " bloqueada por PrinterSingle pendiente.");
                return true;
            }

            ClearCajaFlowAlert();
            Console.WriteLine("Senal " + source + " -> impresion unitaria");
            // Printing happens before the label is recorded, so an exception from Imprimir leaves
            // no live label behind.
            Imprimir(false);

            int printedCell = AllocatePrinterSinglePrintedCell();
            _printerSingleLiveLabels.Add(new PrinterSingleLiveLabel
            {
                State = PrinterSinglePrinted,
                ScanEnabledAt = DateTime.Now.AddSeconds(
                    Program.NormalizePrinterSingleScanDelay(Program.PrinterSingleScanDelaySeconds)),
                Parametro = "",
                CeldaIndex = printedCell
            });

            PaintPrinterSinglePrintedCell(printedCell);
            return true;
        }

        /// <summary>
        /// Records a live label for a manual print without printing anything itself. It returns
        /// true only when the limit blocks the request. False is returned both when the flow is
        /// inactive and after the label is recorded, so the caller carries on in those cases.
        /// </summary>
        private bool TryQueuePrinterSingleManualPrint()
        {
            if (!IsPrinterSingleFlowActive())
                return false;

            RemoveClosedPrinterSingleLabels();

            int maxLive = GetPrinterSingleMaxLiveLabels();
            if (CountPrinterSingleLiveLabels() >= maxLive)
            {
                string message = IsQaSinglePartFlow()
                    ? "Maximo 2 etiquetas vivas. Termine QA antes de imprimir otra."
                    : "Maximo " + maxLive + " etiqueta(s) vivas. Escanee una antes de imprimir otra.";

                MostrarMensajeTemporal(message, 4);
                SetCajaFlowAlert(message);
                return true;
            }

            ClearCajaFlowAlert();
            int printedCell = AllocatePrinterSinglePrintedCell();
            _printerSingleLiveLabels.Add(new PrinterSingleLiveLabel
            {
                State = PrinterSinglePrinted,
                ScanEnabledAt = DateTime.Now.AddSeconds(
                    Program.NormalizePrinterSingleScanDelay(Program.PrinterSingleScanDelaySeconds)),
                Parametro = "",
                CeldaIndex = printedCell
            });

            PaintPrinterSinglePrintedCell(printedCell);
            return false;
        }

        /// <summary>
        /// Returns true when a scanned code must be discarded, clearing and refocusing the input
        /// box with an explanatory alert. QA codes, print commands and the one-by-one-without-QR
        /// flow are never blocked. Otherwise a scan needs no pending QA piece in the single-part
        /// flow, an existing printed label, and an elapsed scan delay. Example: with 1.5 s
        /// remaining the message reads "Espere 1.5 segundo(s)".
        /// </summary>
        private bool BlockPrinterSingleScanIfNeeded(string codigo)
        {
            if (!(IsPrinterSingleFlowActive() &&
                  !IsQaProcessCode(codigo) &&
                  !IsPrinterSinglePrintCommand(codigo)))
                return false;

            if (IsOneByOneWithoutQrFlowActive())
                return false;

            // In the single-part QA flow a non-null qaTemp is a piece still awaiting its OK or NG
            // decision, so no new label may be scanned until it is resolved.
            if (IsQaSinglePartFlow() && qaTemp != null)
            {
                string pending = string.IsNullOrWhiteSpace(qaTemp.Parametro) ? "sin seriado" : qaTemp.Parametro;
                MostrarMensajeTemporal("Termina QA de la pieza pendiente: " + pending + " antes de escanear otra etiqueta.", 5);
                SetCajaFlowAlert("Termina QA pendiente: " + pending + ". Escanee QAOK/QANG.");
                ShowQaStatus("QA pendiente", "Calidad debe escanear QAPROCESSOK o QAPROCESSNG.");
                txtCodigo.Text = "";
                txtCodigo.Focus();
                return true;
            }

            RemoveClosedPrinterSingleLabels();
            PrinterSingleLiveLabel printedLabel = GetOldestPrinterSinglePrintedLabel();
            if (printedLabel == null)
            {
                // The hint depends on the setup: vision with FRONTIER waits for the cycle or M20.0
                // signal, automatic input waits for PLC or COM, and anything else asks for the QR
                // scan.
                string msg = (Program.sistemavision == "SI" && Program.modo == "FRONTIER")
                    ? "Primero presione ciclo o espere la senal M20.0 para imprimir etiqueta."
                    : (HasAutomaticInputConfigured()
                        ? "Espere senal PLC/COM para imprimir etiqueta."
                        : "Primero escanee el QR para imprimir etiqueta.");

                MostrarMensajeTemporal(msg, 4);
                SetCajaFlowAlert(msg);
                txtCodigo.Text = "";
                txtCodigo.Focus();
                return true;
            }

            if (DateTime.Now < printedLabel.ScanEnabledAt)
            {
                // The 0.1 floor keeps the message from showing zero or a negative wait, and
                // "0.###" shows at most three decimals.
                double remaining = Math.Max(0.1, (printedLabel.ScanEnabledAt - DateTime.Now).TotalSeconds);
                MostrarMensajeTemporal("Espere " + remaining.ToString("0.###") + " segundo(s) antes de escanear.", 3);
                SetCajaFlowAlert("Espere " + remaining.ToString("0.###") + "s para escanear etiqueta.");
                txtCodigo.Text = "";
                txtCodigo.Focus();
                return true;
            }

            // Clearing the alert here removes any earlier block message once a scan is accepted.
            ClearCajaFlowAlert();
            return false;
        }
        /// <summary>
        /// Moves the oldest printed label to scanned-pending-QA and stores its serial; it does
        /// nothing when no printed label exists. It does not check the scan delay itself.
        /// </summary>
        private void MarkPrinterSingleLabelScannedForQa(string parametro)
        {
            if (!IsPrinterSingleFlowActive())
                return;

            PrinterSingleLiveLabel printedLabel = GetOldestPrinterSinglePrintedLabel();
            if (printedLabel == null)
                return;

            printedLabel.State = PrinterSingleScannedPendingQa;
            printedLabel.Parametro = parametro ?? "";
            ClearCajaFlowAlert();
        }

        /// <summary>
        /// Closes the pending label whose serial matches, or the first pending one when the serial
        /// is blank. If none matches it falls back to the oldest printed label, then prunes closed
        /// entries. When neither exists, only the alert is cleared.
        /// </summary>
        private void ClosePrinterSingleLabel(string parametro)
        {
            if (!IsPrinterSingleFlowActive())
                return;

            PrinterSingleLiveLabel label =
                _printerSingleLiveLabels.FirstOrDefault(x =>
                    string.Equals(x.State, PrinterSingleScannedPendingQa, StringComparison.OrdinalIgnoreCase) &&
                    (string.IsNullOrWhiteSpace(parametro) || string.Equals(x.Parametro, parametro, StringComparison.OrdinalIgnoreCase)));

            PrinterSingleLiveLabel target = label ?? GetOldestPrinterSinglePrintedLabel();
            if (target != null)
                target.State = PrinterSingleClosed;

            RemoveClosedPrinterSingleLabels();
            ClearCajaFlowAlert();
        }
        /// <summary>
        /// Every key press is handed to the shared input routine with the current box text and
        /// false as the last argument.
        /// </summary>
        private void txtCodigo_KeyPress(object sender, KeyPressEventArgs e)
        {
            ProcessCodigoInput(e, txtCodigo.Text, false);
        }
        /// <summary>
        /// The single-part QA flow requires no Fina integration, QAIN normalized to SI and exactly
        /// one simultaneous part after normalization.
        /// </summary>
        private bool IsQaSinglePartFlow()
        {
            return !IsFinaIntegrationActive() &&
                   string.Equals(Program.NormalizeSiNo(Program.QAIN), "SI", StringComparison.OrdinalIgnoreCase) &&
                   Program.NormalizePartesSimultaneas(Program.PartesSimultaneas) == 1;
        }

        /// <summary>
        /// Only the two exact QA process codes match, ignoring case; null never matches.
        /// </summary>
        private bool IsQaProcessCode(string value)
        {
            return string.Equals(value, "QAPROCESSOK", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value, "QAPROCESSNG", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts input when no device is configured or no fresh raw-input device is known, so an
        /// unidentified source counts as a match. Only when both sides are known are the normalized
        /// ids compared.
        /// </summary>
        private bool CurrentInputMatchesDevice(string configuredDeviceId)
        {
            string configured = MultiPartRoleCatalog.NormalizeDeviceId(configuredDeviceId);
            if (string.IsNullOrWhiteSpace(configured))
                return true;

            if (!HasFreshRawInputDevice())
                return true;

            string current = MultiPartRoleCatalog.NormalizeDeviceId(_lastRawInputDeviceId);
            return MultiPartRoleCatalog.DeviceIdsMatch(current, configured);
        }

        private bool CurrentInputIsQaScanner()
        {
            return CurrentInputMatchesDevice(Program.QaScannerDeviceId);
        }

        private bool CurrentInputIsOperatorScanner()
        {
            return CurrentInputMatchesDevice(Program.OperatorScannerDeviceId);
        }

        /// <summary>
        /// Shows a title and detail message in the camera panel. Nothing is shown when the panel is
        /// missing or the single-label QR has priority. A "QA pendiente" title with a pending
        /// single-part piece switches to the OK/NG decision panel instead. Old children are
        /// disposed before the panel is cleared so their fonts and images are released.
        /// </summary>
        private void ShowQaStatus(string title, string detail)
        {
            if (panelcamaraIA == null)
                return;

            if (ShouldPrioritizePrinterSingleQr())
                return;

            if (IsQaSinglePartFlow() && qaTemp != null && string.Equals(title, "QA pendiente", StringComparison.OrdinalIgnoreCase))
            {
                ShowQaDecisionPanel(qaTemp.Parametro);
                return;
            }

            PositionQaPanelForCurrentMode();
            if (IsFinaIntegrationActive() && panelDefectos != null && !panelDefectos.IsDisposed)
            {
                panelDefectos.Visible = false;
                panelDefectos.SendToBack();
            }

            DisposeChildControls(panelcamaraIA);
            panelcamaraIA.Controls.Clear();
            panelcamaraIA.BackColor = Color.FromArgb(22, 40, 56);
            panelcamaraIA.Visible = true;
            panelcamaraIA.BringToFront();

            int width = panelcamaraIA.Width;
            int height = panelcamaraIA.Height;

            Label lblTitle = new Label
            {
                Text = title,
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Font = new Font("Microsoft Sans Serif", 15F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                AutoSize = false,
                Location = new Point(10, 8),
                Size = new Size(width - 20, 32)
            };

            // The detail label fills the rest of the panel height below the title, but never less
            // than 42 pixels.
            Label lblDetail = new Label
            {
                Text = detail,
                ForeColor = Color.WhiteSmoke,
                BackColor = Color.Transparent,
                Font = new Font("Microsoft Sans Serif", 11F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                AutoSize = false,
                Location = new Point(10, 44),
                Size = new Size(width - 20, Math.Max(42, height - 52))
            };

            panelcamaraIA.Controls.Add(lblTitle);
            panelcamaraIA.Controls.Add(lblDetail);
        }

        /// <summary>
        /// Rebuilds the camera panel with a header and two scannable cards, OK on the left and NG
        /// on the right. Layout example: a 400-pixel-wide panel gives cards max(140, 358/2) = 179
        /// wide. OK sits at x 14 and NG at 28 + 179 = 207, leaving a 14-pixel margin on the right.
        /// Cards are at least 96 pixels tall.
        /// </summary>
        private void ShowQaDecisionPanel(string pieceSerial)
        {
            if (panelcamaraIA == null)
                return;

            if (ShouldPrioritizePrinterSingleQr())
                return;

            PositionQaPanelForCurrentMode();

            if (IsFinaIntegrationActive() && panelDefectos != null && !panelDefectos.IsDisposed)
            {
                panelDefectos.Visible = false;
                panelDefectos.SendToBack();
            }

            DisposeChildControls(panelcamaraIA);
            panelcamaraIA.Controls.Clear();
            panelcamaraIA.BackColor = Color.FromArgb(18, 28, 38);
            panelcamaraIA.Visible = true;
            panelcamaraIA.BringToFront();

            int width = panelcamaraIA.Width;
            Label lblTitle = new Label
            {
                Text = IsFinaIntegrationActive() ? "FINA - Calidad" : "QA pendiente",
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Font = new Font("Microsoft Sans Serif", 16F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                AutoSize = false,
                Location = new Point(14, 8),
                Size = new Size(190, 30)
            };
            panelcamaraIA.Controls.Add(lblTitle);

            Label lblInfo = new Label
            {
                Text = "Escanee el QR OK o el QR NG",
                ForeColor = Color.FromArgb(220, 236, 242),
                BackColor = Color.Transparent,
                Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                AutoSize = false,
                Location = new Point(210, 12),
                Size = new Size(width - 224, 24)
            };
            panelcamaraIA.Controls.Add(lblInfo);

            int top = 40;
            int cardHeight = Math.Max(96, panelcamaraIA.Height - top - 10);
            int cardWidth = Math.Max(140, (width - 42) / 2);

            panelcamaraIA.Controls.Add(CreateQaProcessCard("QAPROCESSOK", "OK", Color.FromArgb(34, 150, 86), new Point(14, top), new Size(cardWidth, cardHeight)));
            panelcamaraIA.Controls.Add(CreateQaProcessCard("QAPROCESSNG", "NG", Color.FromArgb(190, 55, 55), new Point(28 + cardWidth, top), new Size(cardWidth, cardHeight)));
        }

        /// <summary>
        /// Recursively disposes every child except the camera, label23 and the two video controls,
        /// which keep running along with their own children. The children are copied to an array
        /// first because disposing a control removes it from the live collection. The image is
        /// taken before Dispose and freed after it. A font is freed only when it is not the same
        /// object as the parent's font, since an inherited font belongs to the parent.
        /// </summary>
        private void DisposeChildControls(Control parent)
        {
            foreach (Control child in parent.Controls.Cast<Control>().ToArray())
            {
                if (child == camera || child == label23 || child == _vfControl || child == _vfControlROI) continue;
                DisposeChildControls(child);
                Font font = child.Font;
                bool ownFont = !ReferenceEquals(font, parent.Font);
                Image image = (child as PictureBox)?.Image;
                child.Dispose();
                image?.Dispose();
                if (ownFont)
                    font.Dispose();
            }
        }

        /// <summary>
        /// Builds one card: the title in a 62-pixel column, the QR code vertically centered at x
        /// 76, and the payload text to its right. QR size is max(62, min(height - 18, width -
        /// 126)). Example: a 300×150 card gives a 132-pixel QR, with the text starting at x 216 and
        /// 76 pixels wide.
        /// </summary>
        private Control CreateQaProcessCard(string qrPayload, string title, Color color, Point location, Size size)
        {
            Panel card = new Panel
            {
                Location = location,
                Size = size,
                BackColor = color
            };

            Label lbl = new Label
            {
                Text = title,
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Font = new Font("Microsoft Sans Serif", 18F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(8, 8),
                Size = new Size(62, size.Height - 16)
            };
            card.Controls.Add(lbl);

            int qrSize = Math.Max(62, Math.Min(size.Height - 18, size.Width - 126));
            PictureBox qr = new PictureBox
            {
                Image = GenerateQaQr(qrPayload, color),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = color,
                Location = new Point(76, (size.Height - qrSize) / 2),
                Size = new Size(qrSize, qrSize)
            };
            card.Controls.Add(qr);

            Label payload = new Label
            {
                Text = qrPayload,
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Font = new Font("Microsoft Sans Serif", 8.5F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Location = new Point(84 + qrSize, 10),
                Size = new Size(Math.Max(68, size.Width - qrSize - 92), size.Height - 20)
            };
            card.Controls.Add(payload);

            return card;
        }

        /// <summary>
        /// Renders the payload at error-correction level Q, 8 pixels per module, with dark modules
        /// in the card color on white and a quiet zone included. The generator objects are disposed
        /// here; the returned image belongs to the PictureBox and is freed later by
        /// DisposeChildControls.
        /// </summary>
        private Image GenerateQaQr(string payload, Color darkColor)
        {
            using (QRCoder.QRCodeGenerator generator = new QRCoder.QRCodeGenerator())
            using (QRCoder.QRCodeData data = generator.CreateQrCode(payload, QRCoder.QRCodeGenerator.ECCLevel.Q))
            using (QRCoder.QRCode qr = new QRCoder.QRCode(data))
            {
                return qr.GetGraphic(8, darkColor, Color.White, true);
            }
        }

        /// <summary>
        /// The single-label QR keeps the screen only when no vision status flow is active, the
        /// single-part QA flow is off and that QR label is visible; in that case the QA panels stay
        /// hidden.
        /// </summary>
        private bool ShouldPrioritizePrinterSingleQr()
        {
            return !IsVisionFlowActiveForStatus() &&
                   !IsQaSinglePartFlow() &&
                   qrsinglelabel != null &&
                   qrsinglelabel.Visible;
        }
    }
}
