/*
 * Tracks FINA pieces through a box, handles the FX3G serial PLC link, and prints single labels
 * from layouts stored in SQLite. Each FINA scan is attributed to the Operator or Quality scanner
 * by its raw-input device ID. A piece in _finaPendingPieces moves from operator confirmation to a
 * quality scan and then to a QA OK or NG decision, and estadoCeldas mirrors each step for drawing.
 * A box closes in order StartFinaBoxClosing, then CompleteFinaBoxAfterClosingQrAsync or
 * TryOpenFinaBoxAfterScheduledValidation, then OpenNextFinaBox, which carries next-box signals
 * into the new box. FX3G tray signals only reach ManejarFlanco while both _fx3gPermitConfirmed and
 * _fx3gRunValidated are set. Those flags are set by writing the M20 permit through
 * Fx3gSerialService.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Data.SQLite;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using S7.Net;
using BelreVex.Classes_Modelo_labels;
using static BelreVex.Program;
using static BelreVex.ConsultaModelo;
using System.Collections.Concurrent;
using DirectShowLib;
using System.Drawing.Imaging;
using AForge.Video.DirectShow;
using OpenCvSharp.Extensions;
using OpenCvSharp;
using Newtonsoft.Json.Linq;
 
namespace BelreVex
{
    public partial class MenuOperador : Classes_Modelo_labels.BaseScaledForm
    {
        /// <summary>
        /// Normalizes both configured IDs and the last raw-input device ID, then compares them
        /// without regard to case. A blank configured ID never matches a device, so an unconfigured
        /// role can't be resolved.
        /// </summary>
        private FinaScannerRole ResolveFinaScannerRole()
        {
            // The duplicate check runs before any device is looked at, so a shared ID is reported
            // even when no fresh input has arrived.
            string opId = MultiPartRoleCatalog.NormalizeDeviceId(Program.OperatorScannerDeviceId);
            string qaId = MultiPartRoleCatalog.NormalizeDeviceId(Program.QaScannerDeviceId);
            if (!string.IsNullOrWhiteSpace(opId)
                && !string.IsNullOrWhiteSpace(qaId)
                && string.Equals(opId, qaId, StringComparison.OrdinalIgnoreCase))
            {
                return FinaScannerRole.DuplicateConfiguration;
            }

            // Without a fresh device report the scan can't be attributed, even if
            // _lastRawInputDeviceId still holds an earlier device.
            if (!HasNewFinaRawInputDevice())
                return FinaScannerRole.Unknown;

            string deviceId = MultiPartRoleCatalog.NormalizeDeviceId(_lastRawInputDeviceId);
            // Duplicates already returned above, so at most one of these two comparisons can
            // succeed.
            if (!string.IsNullOrWhiteSpace(opId) && string.Equals(deviceId, opId, StringComparison.OrdinalIgnoreCase))
                return FinaScannerRole.Operator;
            if (!string.IsNullOrWhiteSpace(qaId) && string.Equals(deviceId, qaId, StringComparison.OrdinalIgnoreCase))
                return FinaScannerRole.Quality;

            return FinaScannerRole.Unknown;
        }

        /// <summary>
        /// Returns true when the scan must stop here, after showing why. DuplicateConfiguration and
        /// Unknown are rejected, and Operator and Quality return false. For Unknown it tells a
        /// missing configuration apart from an unrecognized device.
        /// </summary>
        private bool RejectInvalidFinaScannerRole(FinaScannerRole role)
        {
            if (role == FinaScannerRole.DuplicateConfiguration)
            {
                MostrarMensajeTemporal("FINA: Operador y Calidad tienen el mismo scanner configurado. Configure dos dispositivos diferentes.", 6);
                SetCajaFlowAlert("FINA: configuración duplicada de scanners.");
                return true;
            }

            if (role != FinaScannerRole.Unknown)
                return false;

            bool needsOperatorId = string.IsNullOrWhiteSpace(MultiPartRoleCatalog.NormalizeDeviceId(Program.OperatorScannerDeviceId));
            bool needsQualityId = string.IsNullOrWhiteSpace(MultiPartRoleCatalog.NormalizeDeviceId(Program.QaScannerDeviceId));
            if (needsOperatorId || needsQualityId)
            {
                MostrarMensajeTemporal("FINA: configure los scanners de Operador y Calidad antes de continuar.", 6);
                SetCajaFlowAlert("FINA: falta configurar scanner de Operador o Calidad.");
            }
            else
            {
                MostrarMensajeTemporal("FINA: scanner no reconocido. Use el scanner configurado para Operador o Calidad.", 6);
                SetCajaFlowAlert("FINA: scanner no autorizado o lectura sin identificación.");
            }

            return true;
        }

        /// <summary>
        /// Trims the scan, drops one leading "P" in any case, and trims again. For example, " p123
        /// " becomes "123", which must equal Program.modelo, or Program.clientem when that is not
        /// blank.
        /// </summary>
        private bool IsFinaModelScan(string value)
        {
            var normalized = (value ?? string.Empty).Trim();
            if (normalized.StartsWith("P", StringComparison.OrdinalIgnoreCase))
                normalized = normalized.Substring(1).Trim();

            return string.Equals(normalized, Program.modelo, StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrWhiteSpace(Program.clientem)
                    && string.Equals(normalized, Program.clientem, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns false only when FINA integration is off, so the caller goes on with normal
        /// processing. Every other path returns true, meaning the scan was consumed. processOk is
        /// set to true only on a QA OK decision. The order of checks is QA decision codes first,
        /// then closing or waiting, then model match, then the operator or quality step.
        /// </summary>
        private bool TryHandleFinaPieceScan(string codigo, out bool processOk)
        {
            processOk = false;
            if (!IsFinaIntegrationActive()) return false;

            var scannerRole = ResolveFinaScannerRole();
            // Only recognized roles consume the device report, so the next scan needs its own
            // fresh device information.
            if (scannerRole == FinaScannerRole.Operator
                || scannerRole == FinaScannerRole.Quality)
                ConsumeFinaRawInputDevice();

            // QA decision codes are tested before the model match, so they never need to look like
            // a part number.
            var isQaDecision = IsQaProcessCode(codigo);
            if (isQaDecision)
            {
                if (RejectInvalidFinaScannerRole(scannerRole)) return true;
                if (scannerRole != FinaScannerRole.Quality)
                {
                    MostrarMensajeTemporal("FINA: QAPROCESSOK/NG solo se acepta desde scanner de calidad.", 4);
                    SetCajaFlowAlert("FINA: decisión QA solo desde scanner de calidad.");
                    return true;
                }

                // The quality branch below allows only one piece at a time to have QualityScanned
                // set, so this finds the piece awaiting a decision.
                var qaPending = _finaPendingPieces.FirstOrDefault(x => x.QualityScanned);
                if (qaPending == null)
                {
                    MostrarMensajeTemporal("FINA: Calidad debe escanear primero la pieza.", 4);
                    SetCajaFlowAlert("FINA: escanee pieza antes de QAOK/QANG.");
                    return true;
                }

                // Any QA process code other than QAPROCESSNG is taken as OK.
                if (string.Equals(codigo, "QAPROCESSNG", StringComparison.OrdinalIgnoreCase))
                {
                    CloseFinaPendingAsNg(qaPending);
                    return true;
                }

                // The accepted piece and its cell are handed to the caller through these fields
                // together with processOk. The piece stays in _finaPendingPieces until
                // CompleteFinaAcceptedPiece removes it.
                _finaCompletingPiece = qaPending;
                _finaCompletingCellIndex = qaPending.CellIndex;
                processOk = true;
                ClearCajaFlowAlert();
                ShowQaStatus("QA OK", "Pieza aprobada por Calidad y registrada como OK.");
                return true;
            }

            // While the box is closing or awaiting revalidation, only operator scans of the
            // current model are accepted, and they count toward the next box. Quality scans are
            // refused. The model check comes before the role check, so a wrong code gets the
            // part-number message even from an unrecognized scanner.
            if (IsFinaClosingOrWaiting())
            {
                if (!IsFinaModelScan(codigo))
                {
                    MostrarMensajeTemporal("FINA: durante el cierre, Operador debe escanear la pieza del modelo actual.", 4);
                    SetCajaFlowAlert("FINA: escaneo no válido durante cierre.");
                    return true;
                }

                if (RejectInvalidFinaScannerRole(scannerRole)) return true;
                if (scannerRole == FinaScannerRole.Operator)
                {
                    TryConfirmFinaNextBoxOperatorScan();
                    return true;
                }

                MostrarMensajeTemporal("FINA: Calidad está cerrando la caja actual. Las piezas futuras esperan la nueva caja.", 4);
                SetCajaFlowAlert("FINA: Calidad debe terminar cierre de caja actual.");
                return true;
            }

            if (!IsFinaModelScan(codigo))
            {
                MostrarMensajeTemporal("FINA: escanee el número de parte actual.", 4);
                SetCajaFlowAlert("FINA: número de parte no coincide.");
                return true;
            }

            if (RejectInvalidFinaScannerRole(scannerRole)) return true;

            if (scannerRole == FinaScannerRole.Operator)
            {
                // The operator confirms pieces in list order. With no unconfirmed piece, the scan
                // counts toward the next box while confirmations trail signals. For example, 3
                // signals and 1 confirmation sends the scan to TryConfirmFinaNextBoxOperatorScan.
                var pending = _finaPendingPieces.FirstOrDefault(x => !x.OperatorConfirmed);
                if (pending == null)
                {
                    if (_finaNextBoxOperatorConfirmed < _finaNextBoxSignals)
                    {
                        TryConfirmFinaNextBoxOperatorScan();
                        return true;
                    }

                    MostrarMensajeTemporal("FINA: no hay pieza pendiente del PLC para Operador.", 5);
                    SetCajaFlowAlert("FINA: Operador debe esperar una señal PLC.");
                    return true;
                }

                pending.OperatorConfirmed = true;
                // Cell state 1 means confirmed by the operator. OpenNextFinaBox uses 3 for
                // signaled but unconfirmed, and an NG close resets the cell to 0.
                estadoCeldas[pending.CellIndex] = 1;
                ClearCajaFlowAlert();
                UpdateOperatorModelInfoPanel();
                InvalidarCaja();
                FocusSingleInput();
                return true;
            }

            if (scannerRole == FinaScannerRole.Quality)
            {
                // Quality may hold only one piece awaiting QAOK or QANG at a time.
                if (_finaPendingPieces.Any(x => x.QualityScanned))
                {
                    MostrarMensajeTemporal("FINA: termine la decisión QA pendiente antes de escanear otra pieza.", 4);
                    SetCajaFlowAlert("FINA: Calidad debe escanear QAOK o QANG.");
                    return true;
                }

                // Takes the first operator-confirmed piece that quality has not scanned yet, in
                // list order.
                var pending = _finaPendingPieces.FirstOrDefault(x => x.OperatorConfirmed && !x.QualityScanned);
                if (pending == null)
                {
                    MostrarMensajeTemporal("FINA: no hay pieza pendiente para Calidad. Espere que Operador confirme una pieza.", 5);
                    SetCajaFlowAlert("FINA: no hay pieza para Calidad; falta confirmación de Operador.");
                    return true;
                }

                pending.QualityScanned = true;
                // Records the piece's cell in celdaParpadeante before the box is redrawn.
                celdaParpadeante = pending.CellIndex;
                SetCajaFlowAlert("FINA: decisión de Calidad pendiente; escanee QR OK o QR NG.");
                // The panel label is 1-based, so CellIndex 4 shows "Celda 5".
                ShowQaDecisionPanel("Celda " + (pending.CellIndex + 1));
                InvalidarCaja();
                FocusSingleInput();
                return true;
            }

            MostrarMensajeTemporal("FINA: scanner no reconocido. Use Operador o Calidad configurado.", 5);
            SetCajaFlowAlert("FINA: scanner no autorizado.");
            return true;
        }
        /// <summary>
        /// Opens the defect dialog, which lists ConsultaModelo.GetDefectos() when
        /// Program.inspeccion is "SI" and GetDefectosensa("") otherwise. A result other than OK
        /// leaves the piece pending with QualityScanned still set, so a later QAPROCESSNG opens the
        /// dialog again. On OK the piece is removed, its cell goes back to 0, and Next() runs with
        /// the defect text in txtCodigo.
        /// </summary>
        private void CloseFinaPendingAsNg(FinaPendingPiece pending)
        {
            if (pending == null) return;

            // The current model is recorded as the last scanned piece code before the dialog
            // opens.
            _ultimoCodPiezaEscaneado = Program.modelo;
            string ngReason;
            DialogResult ngResult;
            using (var qaScan = new QaDefectScanForm(
                (Program.inspeccion ?? string.Empty).Equals("SI", StringComparison.OrdinalIgnoreCase)
                    ? ConsultaModelo.GetDefectos()
                    : ConsultaModelo.GetDefectosensa(""),
                Program.QaScannerDeviceId))
            {
                ngResult = qaScan.ShowDialog(this);
                ngReason = qaScan.SelectedDefect;
            }
            // Runs on both the OK and the cancel paths, right after the modal dialog has closed.
            RestoreRawInputAfterScannerModal();
            if (ngResult != DialogResult.OK)
            {
                MostrarMensajeTemporal("Seleccione defecto para cerrar NG.", 4);
                SetCajaFlowAlert("FINA: seleccione defecto para cerrar NG.");
                return;
            }

            _finaPendingPieces.Remove(pending);
            // The bounds check skips the cell reset when the index lies outside estadoCeldas or
            // the list is null.
            if (estadoCeldas != null && pending.CellIndex >= 0 && pending.CellIndex < estadoCeldas.Count)
                estadoCeldas[pending.CellIndex] = 0;

            txtCodigo.Text = ngReason;
            ShowQaStatus("QA NG", "Pieza FINA descartada: " + ngReason);
            // _qaClosingNg is true only while Next() runs. The finally block clears it even if
            // Next() throws.
            _qaClosingNg = true;
            try
            {
                Next();
            }
            finally
            {
                _qaClosingNg = false;
            }
            txtCodigo.Text = string.Empty;
            txtCodigo.Focus();
            ClearCajaFlowAlert();
            UpdateOperatorModelInfoPanel();
            InvalidarCaja();
        }
        /// <summary>
        /// Reads the cell and resets the field in one step. A second call, or a call with no
        /// accepted piece, returns -1.
        /// </summary>
        private int ConsumeFinaCompletingCell()
        {
            var idx = _finaCompletingCellIndex;
            _finaCompletingCellIndex = -1;
            return idx;
        }
        /// <summary>
        /// Removes the piece stored on QA OK, if any, and clears both completion fields so the same
        /// piece can't be completed twice.
        /// </summary>
        private void CompleteFinaAcceptedPiece()
        {
            if (_finaCompletingPiece != null)
                _finaPendingPieces.Remove(_finaCompletingPiece);
            _finaCompletingPiece = null;
            _finaCompletingCellIndex = -1;
            UpdateOperatorModelInfoPanel();
        }
        /// <summary>
        /// Returns a cell to the "confirmed by operator, not yet scanned by quality" state. It
        /// re-creates the pending entry if it was already removed. The run is forced back to
        /// Production and close validation is reset, but _finaNextBoxSignals and the operator count
        /// are kept. It does nothing when integration is off or the index is out of range.
        /// </summary>
        private void RestoreFinaFinalPieceAfterBackflushFailure(int cellIndex, string reason)
        {
            if (!IsFinaIntegrationActive()
                || estadoCeldas == null
                || cellIndex < 0
                || cellIndex >= estadoCeldas.Count)
                return;

            var pending = _finaPendingPieces.FirstOrDefault(x => x.CellIndex == cellIndex);
            if (pending == null)
            {
                pending = new FinaPendingPiece { CellIndex = cellIndex };
                _finaPendingPieces.Add(pending);
            }

            pending.OperatorConfirmed = true;
            pending.QualityScanned = false;
            estadoCeldas[cellIndex] = 1;
            _finaCompletingPiece = null;
            _finaCompletingCellIndex = -1;
            _finaRunState = FinaRunState.Production;
            _finaCloseValidationStarted = false;

            // Example log: cellIndex 2, with 3 signals and a capacity of 10, prints "celda 3 …
            // futuros conservados 3/10 (reason)".
            Console.WriteLine(
                "FINA backflush revertido: celda " + (cellIndex + 1).ToString() +
                " pendiente para Calidad; futuros conservados " +
                _finaNextBoxSignals.ToString() + "/" + GetFinaNextBoxCapacity().ToString() +
                " (" + reason + ").");
            SetCajaFlowAlert("FINA: pieza final pendiente para Calidad. Pendientes de siguiente caja conservados.");
            UpdateOperatorModelInfoPanel();
            InvalidarCaja();
            FocusSingleInput();
        }
        private void StartFinaBoxClosing()
        {
            // The state moves only from Production, so repeated calls while closing or waiting do
            // nothing.
            if (!IsFinaIntegrationActive() || _finaRunState != FinaRunState.Production) return;
            _finaRunState = FinaRunState.ClosingBox;
            _finaCloseValidationStarted = false;
            // La pieza que cerró la caja ya se atendió; las siguientes se esperan frescas.
            RequireNewFinaRawInput("inicio de cierre de caja");
            UpdateOperatorModelInfoPanel();
        }
        /// <summary>
        /// The _finaCloseValidationStarted guard keeps two validations from overlapping. The model
        /// text is read on the UI thread before ProcesarOrden runs on a thread-pool thread. A
        /// result of true opens the next box. A result of false or null clears the guard so a later
        /// attempt can run, leaves the state at WaitingRevalidation, and restarts updateTimer.
        /// </summary>
        private async void CompleteFinaBoxAfterClosingQrAsync()
        {
            if (!IsFinaIntegrationActive() || _finaCloseValidationStarted) return;
            _finaCloseValidationStarted = true;
            _finaRunState = FinaRunState.WaitingRevalidation;
            UpdateOperatorModelInfoPanel();

            string textoModelo = txtModelo.Text;
            bool? valid = await Task.Run(() => ProcesarOrden(textoModelo, Program.clientem));
            if (valid == true)
            {
                OpenNextFinaBox();
                return;
            }

            _finaCloseValidationStarted = false;
            SetCajaFlowAlert("FINA: SAP/material no validó. Pendientes conservados; PLC pausado.");
            if (updateTimer != null) updateTimer.Start();
            UpdateOperatorModelInfoPanel();
        }
        /// <summary>
        /// Opens the box from a validation result produced elsewhere, but only while waiting for
        /// revalidation and only when the result is true. False or null is ignored.
        /// </summary>
        private void TryOpenFinaBoxAfterScheduledValidation(bool? valid)
        {
            if (IsFinaIntegrationActive()
                && _finaRunState == FinaRunState.WaitingRevalidation
                && valid == true)
            {
                OpenNextFinaBox();
            }
        }
        /// <summary>
        /// Snapshots the next-box counts, clamps confirmations to the signal count, resets all FINA
        /// and box state, and then replays the signals into free cells. The first "confirmed"
        /// pieces are ready for Quality with state 1, and the rest wait for the Operator with state
        /// 3. For example, 4 signals and 1 confirmation gives one cell at 1 and three at 3. The log
        /// then reads "para Calidad=1; para Operador=3".
        /// </summary>
        private void OpenNextFinaBox()
        {
            var signals = _finaNextBoxSignals;
            var confirmed = Math.Min(signals, _finaNextBoxOperatorConfirmed);
            _finaNextBoxSignals = 0;
            _finaNextBoxOperatorConfirmed = 0;
            _finaPendingPieces.Clear();
            _finaCompletingCellIndex = -1;
            _finaCompletingPiece = null;
            _finaCloseValidationStarted = false;
            _finaRunState = FinaRunState.Production;

            // Las señales futuras preexistentes no deben usarse en la nueva caja.
            RequireNewFinaRawInput("apertura de nueva caja");
            // Counters, temporary records and history are cleared before ReiniciarCaja(1) rebuilds
            // the box, and the signals are placed after that.
            con = 0;
            celdaActual = 0;
            registrosTemporales.Clear();
            listHistorial.Items.Clear();
            ReiniciarCaja(1);

            for (int i = 0; i < signals; i++)
            {
                var cell = FindFinaFreeCell();
                // When FindFinaFreeCell finds no free cell, the remaining signals are dropped.
                if (cell < 0) break;
                var operatorReady = i < confirmed;
                _finaPendingPieces.Add(new FinaPendingPiece
                {
                    CellIndex = cell,
                    OperatorConfirmed = operatorReady
                });
                estadoCeldas[cell] = operatorReady ? 1 : 3;
            }

            lblContador.Text = "Contador: 0";
            ClearCajaFlowAlert();
            UpdateOperatorModelInfoPanel();
            InvalidarCaja();
            FocusSingleInput();
            Console.WriteLine("FINA nueva caja: para Calidad=" + confirmed.ToString() +
                              "; para Operador=" + Math.Max(0, signals - confirmed).ToString());
        }
        /// <summary>
        /// Formats next-box signals over capacity, for example "2/12".
        /// </summary>
        internal string GetFinaNextBoxStatusText()
        {
            return _finaNextBoxSignals.ToString() + "/" + GetFinaNextBoxCapacity().ToString();
        }
        /// <summary>
        /// The first color applies when signals reach a capacity above zero, the second when some
        /// signals exist, and the third when there are none. With a capacity of 0 and signals
        /// present, the second color is returned.
        /// </summary>
        internal System.Drawing.Color GetFinaNextBoxStatusColor()
        {
            if (_finaNextBoxSignals >= GetFinaNextBoxCapacity() && GetFinaNextBoxCapacity() > 0)
                return System.Drawing.Color.FromArgb(255, 103, 112);
            if (_finaNextBoxSignals > 0)
                return System.Drawing.Color.FromArgb(255, 198, 88);
            return System.Drawing.Color.FromArgb(145, 174, 188);
        }
        private bool IsFx3gSerialEnabled()
        {
            // FX3G serial is active only when plc_fx3g_serial normalizes to "SI" and multi-part
            // mode is off.
            return Program.NormalizeSiNo(Program.plc_fx3g_serial) == "SI" && !IsMultiPartMode;
        }

        private void InitializeFx3gIntegration()
        {
            // When Modbus Double is also configured, FX3G takes priority and the global is set to
            // "NO" in Program.
            if (!IsFx3gSerialEnabled()) return;
            if (Program.NormalizeSiNo(Program.plc_modbusdouble) == "SI")
            {
                Program.plc_modbusdouble = "NO";
                Console.WriteLine("[FX3G] Configuración duplicada detectada. FX3G tiene prioridad y Modbus Double no iniciará.");
            }

            // The same four handlers are detached in DisposeFx3gIntegration.
            var fxService = BelreVex.Services.Fx3gSerialService.Instance;
            fxService.TrayA += Fx3gTrayA;
            fxService.TrayB += Fx3gTrayB;
            fxService.ConnectionLost += Fx3gConnectionLost;
            fxService.ConnectionRestored += Fx3gConnectionRestored;
            fxService.Start();

            // Both flags start false and the permit is written as false, so no tray signal is
            // dispatched until a run is activated.
            _fx3gPermitConfirmed = false;
            _fx3gRunValidated = false;
            if (!fxService.TrySetPermit(false, true, out var error))
                ShowFx3gAlert("FX3G SIN CONEXIÓN · " + error, true);
            else
                HideFx3gAlert();
        }

        private async Task<bool> ActivateFx3gPermitForCurrentRunAsync()
        {
            // When FX3G is disabled, it returns true so starting a run is not blocked.
            if (!IsFx3gSerialEnabled()) return true;
            // A run needs SAP enabled, work orders set to "SI", a WO number, and at least one row
            // in both the work-order and the materials tables.
            bool baseRunValid = Program.sap == 1
                && Program.NormalizeSiNo(Program.workOrderSiNo) == "SI"
                && !string.IsNullOrWhiteSpace(Program.WO)
                && dtWorkOrder != null && dtWorkOrder.Rows.Count > 0
                && dtMaterials != null && dtMaterials.Rows.Count > 0;
            if (!baseRunValid)
            {
                DeactivateFx3gPermit("WO o materiales no válidos.");
                ShowFx3gAlert("FX3G BLOQUEADO · Se requiere WO válida y material disponible.", true);
                return false;
            }

            string error = string.Empty;
            // The serial write runs off the UI thread. The error string is assigned inside the
            // lambda and read after the await.
            bool ok = await Task.Run(() => BelreVex.Services.Fx3gSerialService.Instance.TrySetPermit(true, true, out error));
            _fx3gRunValidated = ok;
            _fx3gPermitConfirmed = ok;
            if (!ok)
            {
                ShowFx3gAlert("NO SE PUEDE INICIAR · FX3G/M20 sin confirmar. " + error + " Revise USB Serial Port o active MQTT de respaldo.", true);
                return false;
            }
            HideFx3gAlert();
            Console.WriteLine("[FX3G] M20=1 confirmado para WO " + Program.WO);
            return true;
        }

        private void DeactivateFx3gPermit(string reason)
        {
            // Both flags are cleared before the write, so tray signals are refused even if M20=0
            // can't be confirmed. The write's result is only logged.
            if (!IsFx3gSerialEnabled()) return;
            _fx3gRunValidated = false;
            _fx3gPermitConfirmed = false;
            string error;
            Console.WriteLine(BelreVex.Services.Fx3gSerialService.Instance.TrySetPermit(false, true, out error)
                ? "[FX3G] M20=0 confirmado. Motivo: " + reason
                : "[FX3G] No se pudo confirmar M20=0. Motivo: " + reason + " | " + error);
        }

        private void DisposeFx3gIntegration()
        {
            if (!IsFx3gSerialEnabled()) return;
            // The permit is dropped while the handlers are still attached, and the handlers are
            // detached afterwards.
            DeactivateFx3gPermit("Cierre de MenuOperador.");
            var fxService = BelreVex.Services.Fx3gSerialService.Instance;
            fxService.TrayA -= Fx3gTrayA;
            fxService.TrayB -= Fx3gTrayB;
            fxService.ConnectionLost -= Fx3gConnectionLost;
            fxService.ConnectionRestored -= Fx3gConnectionRestored;
        }

        private void Fx3gTrayA()
        {
            DispatchFx3gTray("[A]");
        }

        private void Fx3gTrayB()
        {
            DispatchFx3gTray("[B]");
        }

        /// <summary>
        /// Tray events can arrive off the UI thread. The flags are checked once before marshaling
        /// and again inside the posted action, because they can change in between. Errors from
        /// BeginInvoke, for example while the handle is closing, are swallowed.
        /// </summary>
        private void DispatchFx3gTray(string tray)
        {
            if (!_fx3gPermitConfirmed || !_fx3gRunValidated)
            {
                Console.WriteLine("[FX3G] Señal " + tray + " ignorada: M20/corrida no confirmados.");
                return;
            }
            if (IsDisposed || Disposing) return;
            try
            {
                BeginInvoke(new Action(() =>
                {
                    if (!_fx3gPermitConfirmed || !_fx3gRunValidated) return;
                    ManejarFlanco(tray, true, "FX3G Serial");
                }));
            }
            catch { }
        }

        private void Fx3gConnectionLost(string error)
        {
            // Only the permit flag is cleared. _fx3gRunValidated stays set so that a reconnect can
            // restore the permit.
            _fx3gPermitConfirmed = false;
            if (IsDisposed || Disposing) return;
            try { BeginInvoke(new Action(() => ShowFx3gAlert("CONEXIÓN FX3G PERDIDA · " + error + " · Reconectando…", true))); } catch { }
        }

        /// <summary>
        /// On a worker thread, it writes the permit as true only if the run had been validated and
        /// the WO and tables still hold data, and as false otherwise. _fx3gPermitConfirmed is true
        /// only when the write succeeded for a valid run. The alert is shown only when the write
        /// itself failed.
        /// </summary>
        private void Fx3gConnectionRestored(string port)
        {
            if (IsDisposed || Disposing) return;
            Task.Run(() =>
            {
                string error;
                bool baseRunValid = _fx3gRunValidated
                    && !string.IsNullOrWhiteSpace(Program.WO)
                    && dtWorkOrder != null && dtWorkOrder.Rows.Count > 0
                    && dtMaterials != null && dtMaterials.Rows.Count > 0;
                bool permit = BelreVex.Services.Fx3gSerialService.Instance.TrySetPermit(baseRunValid, true, out error);
                _fx3gPermitConfirmed = permit && baseRunValid;
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        if (_fx3gPermitConfirmed) HideFx3gAlert();
                        else if (!permit) ShowFx3gAlert("FX3G RECONECTADO, PERO M20 NO CONFIRMÓ · " + error, true);
                        else HideFx3gAlert();
                    }));
                }
                catch { }
            });
        }

        private void EnsureFx3gAlert()
        {
            // Creates the panel lazily, and again if it was disposed. It is docked at the top and
            // hidden until ShowFx3gAlert is called.
            if (_fx3gAlertPanel != null && !_fx3gAlertPanel.IsDisposed) return;
            _fx3gAlertPanel = new Panel
            {
                Height = 42,
                Dock = DockStyle.Top,
                BackColor = Color.FromArgb(139, 43, 48),
                Visible = false,
                Tag = "FS_NO_THEME"
            };
            _fx3gAlertLabel = new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                Tag = "FS_NO_THEME"
            };
            _fx3gAlertPanel.Controls.Add(_fx3gAlertLabel);
            Controls.Add(_fx3gAlertPanel);
            // BringToFront puts the panel first in docking order so it takes the top strip above
            // other docked controls.
            _fx3gAlertPanel.BringToFront();
        }

        private void ShowFx3gAlert(string message, bool danger)
        {
            // Calls from other threads are re-posted to the UI thread, and the method then runs
            // there.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => ShowFx3gAlert(message, danger)));
                return;
            }
            EnsureFx3gAlert();
            // danger selects the first color, and false selects the second.
            _fx3gAlertPanel.BackColor = danger ? Color.FromArgb(139, 43, 48) : Color.FromArgb(13, 112, 90);
            _fx3gAlertLabel.Text = message;
            _fx3gAlertPanel.Visible = true;
            _fx3gAlertPanel.BringToFront();
        }

        private void HideFx3gAlert()
        {
            // Marshals to the UI thread like ShowFx3gAlert. It does nothing if the panel was never
            // created.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(HideFx3gAlert));
                return;
            }
            if (_fx3gAlertPanel != null && !_fx3gAlertPanel.IsDisposed)
                _fx3gAlertPanel.Visible = false;
        }
        private void btnRep_Click(object sender, EventArgs e)
        {
            // OperadorRes is modal, so focus is restored only after it closes.
            OperadorRes operadorRes = new OperadorRes();
            operadorRes.ShowDialog();
            // FocusSingleInput runs only when txtCodigo and txtCodigoWO are both disabled.
            // txtCodigo gets focus only when txtModelo and txtCodigoWO are both disabled.
            if (txtCodigo.Enabled || txtCodigoWO.Enabled) { }
            else { FocusSingleInput();}
            if (txtModelo.Enabled || txtCodigoWO.Enabled) { }
            else { txtCodigo.Focus(); }
        }

        private void wo_Click(object sender, EventArgs e)
        {
            // With multi-part slots loaded, the per-slot details replace the single-order grid.
            if (IsMultiPartMode && _multiSlots.Count > 0)
            {
                ShowMultiPartWorkOrderDetails(false);
                return;
            }

            dgvWO dgvWO = new dgvWO(dtMaterials, dtWorkOrder);
            dgvWO.ShowDialog();
        }
        /// <summary>
        /// Loads the label layout rows for one part number from the SQLite file at Program.dbPath,
        /// using a bound parameter. Each row is written to the console as tab-separated values. The
        /// result is an empty table when nothing matches, and null after an error, which is shown
        /// in a message box.
        /// </summary>
        private DataTable CargarDatosEtiquetaModelo(string nombreModelo)
        {

        
            string connectionString = "Data Source=" + Program.dbPath + ";Version=3;";
            string query = @"
    SELECT Id, Texto, dimXDato, dimYDato, tamXDato, tamYDato, Tipo, Font, FontNumber, angle
    FROM datosEtiquetaModelo
    WHERE NumeroParteModelo = @NumeroParteModelo";

            Console.WriteLine("NUMERO RECIBIDO PARA ETIQUETA " + nombreModelo + "");
            using (SQLiteConnection connection = new SQLiteConnection(connectionString))
            {
                try
                {
                    connection.Open();
                    using (SQLiteCommand command = new SQLiteCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@NumeroParteModelo", nombreModelo);

                        // Ejecutar la consulta y obtener los datos
                        SQLiteDataAdapter adapter = new SQLiteDataAdapter(command);
                        DataTable dataTable = new DataTable();
                        adapter.Fill(dataTable);
                        foreach (DataRow row in dataTable.Rows)
                        {
                            foreach (DataColumn column in dataTable.Columns)
                            {
                                Console.Write(row[column]?.ToString() + "\t");
                            }
                            Console.WriteLine();
                        }
                        return dataTable;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error al cargar los datos de la etiqueta: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            return null;
        }

        private async void Imprimir(bool registrarBotonManual = false)
        {


            // Per-slot printing is used only after a multi-part run has started. Otherwise slot
            // 1's single printer is used.
            if (IsMultiPartMode && _multiPartStarted)
            {
                await ImprimirEtiquetasIndividualesMultiParteAsync(registrarBotonManual);
                return;
            }

            await ImprimirEtiquetaIndividualCoreAsync(Program.GetSinglePrinterForSlot(1), registrarBotonManual);
        }

        /// <summary>
        /// Prints one label for each slot whose LabelSingle normalizes to "SI". Before each print
        /// it swaps the slot's values into the Program globals and loads that slot's layout. The
        /// finally block restores every saved global and datosEtiqueta even if a print throws.
        /// _suppressSinglePrintToast is set during the loop and one summary is shown afterwards,
        /// for example "A -&gt; P1 | B -&gt; P2".
        /// </summary>
        private async Task ImprimirEtiquetasIndividualesMultiParteAsync(bool registrarBotonManual = false)
        {
            var elegibles = _multiSlots
                .Where(s => string.Equals(Program.NormalizeSiNo(s.LabelSingle), "SI", StringComparison.OrdinalIgnoreCase))
                .ToList();

            // With no eligible slot, nothing is changed or printed.
            if (elegibles.Count == 0)
            {
                MostrarMensajeTemporal("No hay slots con LabelSingle activo para imprimir.", 4);
                return;
            }

            var oldModelo = Program.modelo;
            var oldCliente = Program.clientem;
            var oldArea = Program.area;
            var oldDescripcion = Program.descripcion;
            var oldSnp = Program.snp;
            var oldWO = Program.WO;
            var oldLote = Program.lote;
            var oldJph = Program.jph;
            var oldLabelSingle = Program.labelsingle;
            var oldDatosEtiqueta = datosEtiqueta;

            _suppressSinglePrintToast = true;
            var impresas = new List<string>();
            try
            {
                foreach (var slot in elegibles)
                {
                    ApplySlotGlobals(slot);
                    Program.labelsingle = Program.NormalizeSiNo(slot.LabelSingle);
                    datosEtiqueta = CargarDatosEtiquetaModelo(slot.Modelo);
                    await ImprimirEtiquetaIndividualCoreAsync(slot.SinglePrinterName, registrarBotonManual);
                    impresas.Add(slot.Modelo + " -> " + slot.SinglePrinterName);
                }
            }
            finally
            {
                Program.modelo = oldModelo;
                Program.clientem = oldCliente;
                Program.area = oldArea;
                Program.descripcion = oldDescripcion;
                Program.snp = oldSnp;
                Program.WO = oldWO;
                Program.lote = oldLote;
                Program.jph = oldJph;
                Program.labelsingle = oldLabelSingle;
                datosEtiqueta = oldDatosEtiqueta;
                _suppressSinglePrintToast = false;
            }

            // The summary is skipped when an exception ends the loop, because the finally block
            // runs and the exception then propagates.
            if (impresas.Count > 0)
            {
                MostrarMensajeTemporal("Etiquetas individuales enviadas: " + string.Join(" | ", impresas), 4);
            }
        }

    }
}
