/*
 * Watches several PLC links for the operator menu and turns their signals into station actions.
 * Three links are polled on Windows Forms timers: one Modbus register watched for a falling edge
 * on bit 0, a second Modbus link whose bits 0 and 1 are two lanes, and an NModbus coil watched for
 * a rising edge. A Siemens S7 alarm bit blocks the station until an engineer authorizes it in a
 * modal. Camera QR reads are accepted through the normal code input and then pulse M2.0 on the S7
 * PLC. FINA bookkeeping reserves box cells for each S7 signal. Connection objects, edge-memory
 * flags and re-entrancy flags are shared fields, and DetenerPlcr resets all of them.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ZXing;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using Sharp7;

namespace BelreVex
{
    public partial class MenuOperador : BelreVex.Classes_Modelo_labels.BaseScaledForm
    {
        /// <summary>
        /// Acts only when the stored alarm state changes. A rising m35 sets both the active and
        /// blocked flags, logs the event and opens the modal. A falling m35 clears only the active
        /// flag. Repeating the same value does nothing. Nothing happens unless alarm mode is on and
        /// the menu is ready for serial signals.
        /// </summary>
        private void ProcesarAlarmaPlcS7(bool m35)
        {
            if (!IsPlcS7AlarmadoActivo() || !IsMenuOperadorReadyForSerialSignal()) return;

            if (m35 && !_s7AlarmaActiva)
            {
                _s7AlarmaActiva = true;
                _s7AlarmaBloqueada = true;
                Services.SystemEventLogService.Info("PLC", "MenuOperador", "S7_ALARMA_DETECTADA",
                    "PLC S7 %M3.5 activa; estación bloqueada.",
                    Program.WO, Program.modelo,
                    Program.snp > 0 ? Program.snp : (int?)null,
                    Program.operationSerial, null, null);
                MostrarModalAlarmaPlcS7();
                return;
            }

            if (!m35 && _s7AlarmaActiva)
            {
                _s7AlarmaActiva = false;
                Services.SystemEventLogService.Info("PLC", "MenuOperador", "S7_ALARMA_LIBERADA",
                    "PLC S7 %M3.5 liberada; se requiere autorización de Ingeniero.",
                    Program.WO, Program.modelo,
                    Program.snp > 0 ? Program.snp : (int?)null,
                    Program.operationSerial, null, null);
            }
        }

        /// <summary>
        /// The guard flag allows only one modal at a time. It is set before BeginInvoke, so
        /// repeated calls made before the UI thread runs the dialog do not queue a second one. The
        /// finally block resets it even if the dialog throws.
        /// </summary>
        private void MostrarModalAlarmaPlcS7()
        {
            if (_s7AlarmaModalMostrado || IsDisposed || Disposing) return;
            _s7AlarmaModalMostrado = true;

            BeginInvoke(new Action(() =>
            {
                try
                {
                    // Alerta receives a delegate that reads _s7AlarmaActiva each time it is
                    // called, not a snapshot taken when the dialog opened.
                    using (var alerta = new Alerta(() => _s7AlarmaActiva))
                    {
                        alerta.ShowDialog(this);
                        // Unlocking needs both an accepted authorization and the PLC bit already
                        // released. If the bit is still active when the dialog closes, the station
                        // stays blocked, and a new modal opens only on the next rising edge of
                        // m35.
                        if (alerta.AutorizacionAlarmaAceptada && !_s7AlarmaActiva)
                        {
                            _s7AlarmaBloqueada = false;
                            Services.SystemEventLogService.Info("PLC", "MenuOperador", "S7_ALARMA_DESBLOQUEADA",
                                "PLC S7 desbloqueado por Ingeniero.",
                                Program.WO, Program.modelo,
                                Program.snp > 0 ? Program.snp : (int?)null,
                                Program.operationSerial, null, "Nomina=" + alerta.nomina);
                        }
                    }
                }
                finally
                {
                    _s7AlarmaModalMostrado = false;
                }
            }));
        }


        /// <summary>
        /// Stops both vision engines, drops the references, then on the UI thread empties and hides
        /// the camera panel and clears _visionBloqueada. Any exception from Invoke, such as a
        /// missing window handle, is swallowed.
        /// </summary>
        private void DetenerVision()
        {
            // Detener motor actual
            if (_vfControl != null)
            {
                // ScanPendiente is cleared before Detener is called on the engine.
                _vfControl.ScanPendiente = false;
                _vfControl.Detener();
                _vfControl = null;
            }

            // Detener motor ROI utilizado y ocultar panel de cámara
            if (_vfControlROI != null)
            {
                _vfControlROI.Detener();
                _vfControlROI = null;
            }
            try
            {
                // Invoke waits for the UI thread to run the action. When already on the UI thread,
                // it runs the action inline.
                this.Invoke(new Action(() =>
                {
                    panelcamaraIA.Controls.Clear();
                    panelcamaraIA.Visible = false;
                    _visionBloqueada = false;
                }));
            }
            catch { }
        }


        /// <summary>
        /// Stops every PLC loop and resets edge memory and the alarm state. Each timer is stopped
        /// before its connection is closed, so a tick cannot reconnect during teardown. Every step
        /// has its own try, so one failure does not skip the rest.
        /// </summary>
        public void DetenerPlcr()
        {
            // ================= Stop timers (no crash if null) =================
            try { if (timerplcr != null) timerplcr.Stop(); } catch { }

            // Bumping _s7SesionLectura through Interlocked starts a new read session. Any value
            // saved before this call no longer matches.
            System.Threading.Interlocked.Increment(ref _s7SesionLectura);

            try
            {
                if (plc != null)
                {
                    try { plc.Disconnect(); } catch { }
                    plc = null;
                }
            }
            catch { }

            try { tcp?.Close(); } catch { }
            tcp = null;
            master = null;

            plcConnected = false;
            // _s7M20BaselinePendiente is re-armed only when IsS7NormalSignalMode() is true;
            // otherwise it is cleared.
            _s7M20BaselinePendiente = IsS7NormalSignalMode();
            // All three alarm flags are cleared here, including the block, so stopping the PLCs
            // also unlocks the station.
            _s7AlarmaActiva = false;
            _s7AlarmaBloqueada = false;
            _s7AlarmaModalMostrado = false;
            try { if (timerSmart != null) timerSmart.Stop(); } catch { }
            try { if (smartPlc != null && smartPlc.IsConnected) smartPlc.Close(); } catch { }
            smartPlc = null;
            plcConnectedSmart = false;

            prevLH = -1;
            prevRH = -1;

            try { if (timerDif != null) timerDif.Stop(); } catch { }

            try
            {
                plcConnectedDif = false;
                if (tcpDif != null)
                {
                    try { tcpDif.Close(); } catch { }
                    tcpDif = null;
                }
            }
            catch { }

            masterDif = null;
            leyendoDif = false;
            mDifAnterior = false;

            try { if (timerModbusDouble != null) timerModbusDouble.Stop(); } catch { }

            try
            {
                plcConnectedModbusDouble = false;
                if (tcpModbusDouble != null)
                {
                    try { tcpModbusDouble.Close(); } catch { }
                    tcpModbusDouble = null;
                }
            }
            catch { }

            masterModbusDouble = null;
            leyendoModbusDouble = false;
            lastX0 = false;
            lastX1 = false;
            lastBothOff = false;

            // DetenerVision runs last. Because it uses Invoke, a worker thread calling DetenerPlcr
            // waits here for the UI thread.
            DetenerVision();

            Console.WriteLine("🚫 PLC MODBUS DOUBLE detenido correctamente.");
            Console.WriteLine("🚫 PLC DIF detenido correctamente.");
            Console.WriteLine("🚫 PLCs detenidos correctamente.");
        }


        /// <summary>
        /// Re-entrancy guard for timerplcr. The Windows Forms timer ticks on the UI thread, and the
        /// async handler yields at each await, so a new tick could otherwise start while a connect
        /// or read is still pending.
        /// </summary>
        private bool leyendoPlcr;

        /// <summary>
        /// Creates the timer only once, so repeated calls never attach a second Tick handler; they
        /// only restart the timer if it is stopped. Each tick checks the link and connects if
        /// needed, then returns, so reading starts on the following tick. Otherwise the tick reads,
        /// and any read exception drops the link so the next tick reconnects.
        /// </summary>
        private void plcr()
        {
            if (timerplcr == null)
            {
                timerplcr = new System.Windows.Forms.Timer();
                timerplcr.Interval = 500; // ciclo estable
                timerplcr.Tick += async (s, e) =>
                {
                    if (leyendoPlcr) return;
                    leyendoPlcr = true;
                    try {
                    if (plcConnected)
                    {
                        if (tcp == null || master == null || !tcp.Connected)
                        {
                            plcConnected = false;
                            try { tcp?.Close(); } catch { }
                            tcp = null;
                            master = null;
                        }
                    }

                    // 🔹 Conexión
                    if (!plcConnected)
                    {

                        // A result of 0 means connected. A result of -1 leaves the link down, and
                        // the next tick 500 ms later tries again, with no extra backoff.
                        int result = await ConectarPLCAsync();
                        if (result == 0)
                        {

                            plcConnected = true;
                        }

                        // The tick returns even after a successful connect, so the first read
                        // waits one more interval.
                        return;
                    }

                    // 🔹 Lectura
                    try
                    {
                        await LeerDatosPLCAsync();
                    }
                    catch
                    {
                        plcConnected = false;
                        try { tcp?.Close(); } catch { }
                        tcp = null;
                        master = null;
                    }
                    } finally { leyendoPlcr = false; }
                };
            }

            if (!timerplcr.Enabled)
                timerplcr.Start();
        }

        /// <summary>
        /// Returns -1 without touching any socket when Program.iptcp is blank. Otherwise it closes
        /// the old client, opens a new TcpClient to PLC_PORT and wraps it in a Modbus master with
        /// 1000 ms read and write timeouts. On any failure it clears the client, the master and the
        /// flag, then returns -1.
        /// </summary>
        private async Task<int> ConectarPLCAsync()
        {
            if (string.IsNullOrWhiteSpace(Program.iptcp))
            {
                plcConnected = false; // 🔹 PLC desconectado
                return -1;
            }

            try
            {
                try
                {
                    if (tcp != null)
                    {
                        tcp.Close();
                        tcp = null;
                    }
                }
                catch { }

                tcp = new TcpClient();
                await tcp.ConnectAsync(Program.iptcp, PLC_PORT);
                master = Modbus.Device.ModbusIpMaster.CreateIp(tcp);
                master.Transport.ReadTimeout = 1000;
                master.Transport.WriteTimeout = 1000;

                plcConnected = true; // 🔹 PLC conectado
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error conectando PLC: " + ex.Message);

                master = null;
                try { tcp?.Close(); } catch { }
                tcp = null;

                plcConnected = false; // 🔹 PLC desconectado

                return -1;
            }
        }

        /// <summary>
        /// The register read is synchronous and runs on the UI thread, so it can block for up to
        /// the 1000 ms read timeout. Exceptions propagate to the tick handler's catch, which drops
        /// the link. For X0 readings 1, 1, 0, 0, one signal fires, at the third read.
        /// </summary>
        private async Task LeerDatosPLCAsync()
        {
            if (master == null) return;

            // Leer registro holding 10
            ushort[] regs = master.ReadHoldingRegisters(UNIT_ID, REG_INPUT_STATUS, 1);

            // Extraer los bits que te interesan
            bool x0 = (regs[0] & (1 << 0)) != 0;

            Console.WriteLine("AFUERA PLCR (X0=" + (x0 ? "ON" : "OFF") + ")");

            // Detectar flanco X0 (ON -> OFF)
            if (!x0 && x0Anterior)
            {
                Console.WriteLine("ENTRO PLCERR (flanco OFF)");
                // BeginInvoke queues the handler so the poll does not wait for the input handling
                // to finish.
                BeginInvoke(new Action(() => HandleAutomaticInputSignal("PLC Modbus")));
            }

            // Actualizar último estado
            x0Anterior = x0;


        }

        /// <summary>
        /// Enforces a sliding-window limit on accepted signals. Timestamps older than the window
        /// are dropped first. If the queue is still full, the wait is the time until the oldest
        /// entry expires, rounded up, with a minimum of 1 s. With a limit of 2 and a 20 s window,
        /// as the messages state: accepts at t=0 and t=5, then a request at t=12 waits ceil(8)=8 s.
        /// At t=20 the t=0 entry expires and the request passes.
        /// </summary>
        private bool TryReservarCupoModbusDouble()
        {
            DateTime ahora = DateTime.Now;

            while (senalesOkModbusDouble.Count > 0 && ahora - senalesOkModbusDouble.Peek() >= VentanaOkModbusDouble)
            {
                senalesOkModbusDouble.Dequeue();
            }

            if (senalesOkModbusDouble.Count >= MaximoOkModbusDoubleEnVentana)
            {
                DateTime liberaEn = senalesOkModbusDouble.Peek().Add(VentanaOkModbusDouble);
                int segundos = Math.Max(1, (int)Math.Ceiling((liberaEn - ahora).TotalSeconds));
                Console.WriteLine($"[PLC MODBUS DOUBLE] Senal OK bloqueada: 2 piezas en 20 s. Se libera en {segundos}s.");
                MostrarMensajeTemporal($"Límite PLC: máximo 2 piezas cada 20 s. Espere {segundos} s.", 3);
                return false;
            }

            senalesOkModbusDouble.Enqueue(ahora);
            Console.WriteLine($"[PLC MODBUS DOUBLE] Cupo OK {senalesOkModbusDouble.Count}/{MaximoOkModbusDoubleEnVentana} reservado.");
            return true;
        }


        /// <summary>
        /// Uses the same lazy single-timer pattern at 300 ms, but the connect and read run on a
        /// thread-pool task. Reconnects go to Program.iptcp on PLC_PORT_DOUBLE and are throttled by
        /// intervaloReconexionModbusDouble.
        /// </summary>
        private void PLCMODBUSDOUBLE()
        {
            if (timerModbusDouble == null)
            {
                timerModbusDouble = new System.Windows.Forms.Timer();
                timerModbusDouble.Interval = 300; // ciclo estable
                timerModbusDouble.Tick += async (s, e) =>
                {
                    // The guard works because the flag is checked and set on the UI thread before
                    // the first await.
                    if (leyendoModbusDouble) return;

                    leyendoModbusDouble = true;
                    try
                    {
                        await Task.Run(async () =>
                        {
                            try
                            {
                                if (plcConnectedModbusDouble)
                                {
                                    // REVISAR NUEVO PLC
                                    if (tcpModbusDouble == null || !tcpModbusDouble.Connected)
                                    {
                                        plcConnectedModbusDouble = false;
                                        try { tcpModbusDouble?.Close(); } catch { }
                                        tcpModbusDouble = null;
                                        masterModbusDouble = null;
                                    }
                                }

                                // CONECTAR NUEVO PLC
                                if (!plcConnectedModbusDouble)
                                {
                                    // Throttles reconnects. For example, with a 3000 ms interval
                                    // and a failed attempt at t=0, ticks at 300 to 2700 ms return
                                    // at once, and the next attempt comes at or after 3000 ms.
                                    if ((DateTime.Now - ultimoIntentoConexionModbusDouble).TotalMilliseconds < intervaloReconexionModbusDouble)
                                        return;

                                    // The timestamp is taken before the attempt, so both successes
                                    // and failures restart the throttle window.
                                    ultimoIntentoConexionModbusDouble = DateTime.Now;

                                    try
                                    {
                                        // CERRAR CONEXIÓN PREVIA
                                        tcpModbusDouble?.Close();

                                        // CREAR NUEVO TCP
                                        tcpModbusDouble = new System.Net.Sockets.TcpClient();

                                        // CONECTAR USANDO ASYNC NUEVO PLC DOUBLE
                                        await tcpModbusDouble.ConnectAsync(Program.iptcp, PLC_PORT_DOUBLE);

                                        // CREAR MASTER NUEVO PLC DOUBLE
                                        masterModbusDouble = Modbus.Device.ModbusIpMaster.CreateIp(tcpModbusDouble);

                                        // TIMEOUTS NUEVO PLC DOUBLE
                                        masterModbusDouble.Transport.ReadTimeout = 1000;
                                        masterModbusDouble.Transport.WriteTimeout = 1000;

                                        // CONECTADO
                                        plcConnectedModbusDouble = true;

                                        Console.WriteLine("🟢 MODBUS DOUBLE Conectado");
                                    }
                                    catch
                                    {
                                        // On a failed connect the state is left disconnected, and
                                        // the next attempt waits for the throttle.
                                        plcConnectedModbusDouble = false;
                                        tcpModbusDouble = null;
                                        masterModbusDouble = null;
                                        return;
                                    }
                                }

                                // LECTURA NUEVO PLC
                                LeerDatosPlcsModbus();
                            }
                            catch
                            {
                                plcConnectedModbusDouble = false;
                                try { tcpModbusDouble?.Close(); } catch { }
                                tcpModbusDouble = null;
                                masterModbusDouble = null;
                            }
                        });
                    }
                    finally
                    {
                        leyendoModbusDouble = false;
                    }
                };
            }

            if (!timerModbusDouble.Enabled)
                timerModbusDouble.Start();
        }

        /// <summary>
        /// Reads one holding register and treats bit 0 as lane [A] and bit 1 as lane [B]. Each lane
        /// fires ManejarFlanco on its own falling edge. For values 3 then 1, only [B] fires. A read
        /// failure returns before lastX0 and lastX1 are updated, so an ON reading before a dropout
        /// and an OFF reading after the reconnect still count as an edge.
        /// </summary>
        private void LeerDatosPlcsModbus()
        {
            // NUEVO PLC
            if (masterModbusDouble == null) return;

            bool x0, x1;

            try
            {
                ushort[] regs = masterModbusDouble.ReadHoldingRegisters(UNIT_ID_DOUBLE, REG_INPUT_STATUS_DOUBLE, 1);
                x0 = (regs[0] & (1 << 0)) != 0;
                x1 = (regs[0] & (1 << 1)) != 0;
            }
            catch
            {
                plcConnectedModbusDouble = false;
                try { tcpModbusDouble?.Close(); } catch { }
                tcpModbusDouble = null;
                masterModbusDouble = null;
                return;
            }

            // LECTURA X0 / X1
            if (!x0 && lastX0)
            {
                // BeginInvoke is needed because this code runs on a pool thread, and the handlers
                // touch Windows Forms controls.
                BeginInvoke(new Action(() =>
                        {
                            ManejarFlanco("[A]", true, "PLC S7Smart");
                        }));
            }
            if (!x1 && lastX1)
            {
                BeginInvoke(new Action(() =>
                        {
                            ManejarFlanco("[B]", true, "PLC S7Smart");
                        }));
            }


            lastX0 = x0;
            lastX1 = x1;
        }

        /// <summary>
        /// Polls every 100 ms on a pool thread. Reconnects are throttled by
        /// intervaloReconexionMsDif. It connects synchronously to Program.iptcp on port 502 with
        /// 2000 ms socket timeouts and builds the master from NModbus.ModbusFactory.
        /// </summary>
        private void plcDif()
        {
            if (timerDif == null)
            {
                timerDif = new System.Windows.Forms.Timer();
                timerDif.Interval = 100;
                timerDif.Tick += async (s, e) =>
                {
                    if (leyendoDif) return;

                    leyendoDif = true;

                    try
                    {
                        await Task.Run(() =>
                        {
                            try
                            {
                                // 🔹 Verificar si sigue conectado
                                if (plcConnectedDif)
                                {
                                    if (tcpDif == null || !tcpDif.Connected)
                                    {
                                        plcConnectedDif = false;
                                        try { tcpDif?.Close(); } catch { }
                                        tcpDif = null;
                                        masterDif = null;
                                    }
                                }

                                // 🔹 Intentar reconectar
                                if (!plcConnectedDif)
                                {
                                    if ((DateTime.Now - ultimoIntentoConexionDif).TotalMilliseconds < intervaloReconexionMsDif)
                                        return;

                                    ultimoIntentoConexionDif = DateTime.Now;

                                    try
                                    {
                                        tcpDif?.Close();

                                        tcpDif = new TcpClient();
                                        tcpDif.ReceiveTimeout = 2000;
                                        tcpDif.SendTimeout = 2000;

                                        // The synchronous Connect blocks a pool thread. leyendoDif
                                        // keeps later ticks out until it finishes.
                                        tcpDif.Connect(Program.iptcp, 502);

                                        var factory = new NModbus.ModbusFactory();
                                        masterDif = factory.CreateMaster(tcpDif);

                                        plcConnectedDif = true;

                                        Console.WriteLine("🟢 DIF Reconectado");
                                    }
                                    catch
                                    {
                                        plcConnectedDif = false;
                                        tcpDif = null;
                                        masterDif = null;
                                        return;
                                    }
                                }

                                // 🔹 Leer PLC
                                LeerDatosPlcDif();
                            }
                            catch
                            {
                                plcConnectedDif = false;
                                try { tcpDif?.Close(); } catch { }
                                tcpDif = null;
                                masterDif = null;
                            }
                        });
                    }
                    finally
                    {
                        leyendoDif = false;
                    }
                };
            }

            if (!timerDif.Enabled)
                timerDif.Start();
        }


        /// <summary>
        /// Reads a single coil and reacts to its rising edge (OFF to ON), unlike the two register
        /// loops, which react to falling edges. The edge is handled on the UI thread, either as an
        /// automatic input or as a warning to the operator.
        /// </summary>
        private void LeerDatosPlcDif()
        {
            if (masterDif == null)
                return;

            bool m;

            try
            {
                // Leer bobina 2049 (validación)
                bool[] resultDif = masterDif.ReadCoils(UNIT_ID_DIF, MDifAddress0, 1);
                m = resultDif[0];
            }
            catch
            {
                plcConnectedDif = false;
                try { tcpDif?.Close(); } catch { }
                tcpDif = null;
                masterDif = null;
                return;
            }

            if (m && !mDifAnterior)
            {
                Console.WriteLine("ENTRO DIF");

                // ✅ VALIDACIÓN: SOLO SI NO ESTÁ EN MODO MULTIPARTE
                BeginInvoke(new Action(() =>
                {
                    // The signal is handled when txtCodigo is enabled, or when multi-part mode is
                    // on and has started. Example: txtCodigo disabled, IsMultiPartMode true,
                    // _multiPartStarted false shows the warning.
                    if (!txtCodigo.Enabled && (!IsMultiPartMode || !_multiPartStarted))
                    {
                        MostrarMensajeTemporal(
                            "⚠️ Cheque su WORKORDER o Producción",
                            3
                        );
                    }
                    else
                    {
                        HandleAutomaticInputSignal("PLC DIF");
                    }
                }));
            }

            // The edge memory is updated even when the signal becomes a warning, so a coil held ON
            // gives one warning, not one every 100 ms.
            mDifAnterior = m;
        }


        /// <summary>
        /// The setting is read on every call, so a change in Program.readqrm28 takes effect on the
        /// next check.
        /// </summary>
        private bool IsReadQrM28Mode()
        {
            return Program.NormalizeSiNo(Program.readqrm28) == "SI";
        }

        /// <summary>
        /// Returns early if the mode is off, the menu is not ready, or a client already exists, so
        /// it is idempotent. The pause flag is cleared before the IP check, so a blank IP leaves
        /// the integration unpaused but with no client. The status and error handlers are lambdas;
        /// PauseReadQrM28Integration detaches only the two named handlers before disposing the
        /// client.
        /// </summary>
        private void InitializeReadQrM28Integration()
        {
            if (!IsReadQrM28Mode() || !IsMenuOperadorReadyForSerialSignal() || _readQrM28Bvs != null)
                return;

            _readQrM28Paused = false;
            string bvsIp = (Program.ipcamaraqr ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(bvsIp))
            {
                Console.WriteLine("[READQRM28] No se inicia BVS: Program.ipcamaraqr esta vacio.");
                return;
            }

            _readQrM28Bvs = new BelreVex.Services.BvsProcessClient(bvsIp, ReadQrM28BvsPort);
            _readQrM28Bvs.QrReceived += ReadQrM28Bvs_QrReceived;
            _readQrM28Bvs.DiagnosticOccurred += ReadQrM28Bvs_DiagnosticOccurred;
            _readQrM28Bvs.StatusChanged += status =>
                Console.WriteLine("[READQRM28] " + status);
            _readQrM28Bvs.ErrorOccurred += error =>
                Console.WriteLine("[READQRM28] " + error);
            _readQrM28Bvs.Start();
        }

        /// <summary>
        /// Posts to the UI thread, logs every step, and shows an operator message only for the
        /// no-QR and connection-error steps. The InvalidOperationException that BeginInvoke throws
        /// when the form's handle is unavailable is swallowed.
        /// </summary>
        private void ReadQrM28Bvs_DiagnosticOccurred(string step, string message)
        {
            try
            {
                BeginInvoke(new MethodInvoker(() =>
                {
                    Services.SystemEventLogService.Info("PLC", "MenuOperador", step, message,
                        Program.WO, Program.modelo, Program.snp > 0 ? Program.snp : (int?)null,
                        null, null, null);

                    if (step == "BVS_RESULT_NO_QR")
                    {
                        MostrarMensajeTemporal("Cámara BVS: llegó un resultado, pero no trae un QR L21C válido.", 5);
                    }
                    else if (step == "BVS_CONNECTION_ERROR")
                    {
                        MostrarMensajeTemporal("Cámara BVS desconectada; reintentando conexión.", 4);
                    }
                }));
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Drops QRs once the integration is disposed or the form is going away. Otherwise it posts
        /// the async processing to the UI thread.
        /// </summary>
        private void ReadQrM28Bvs_QrReceived(string qr)
        {
            if (_readQrM28Disposed || IsDisposed || Disposing)
                return;

            try
            {
                BeginInvoke(new MethodInvoker(async () => await ProcessReadQrM28QrAsync(qr)));
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// A QR is processed in this order: mode and pause check, non-blocking gate, menu
        /// readiness, then L21C parsing. The QR is then fed to ProcessCodigoInput as if Enter were
        /// pressed. Acceptance is detected by a change in _readQrM28AcceptedSequence, and only an
        /// accepted QR pulses M2.0.
        /// </summary>
        private async Task ProcessReadQrM28QrAsync(string qr)
        {
            if (!IsReadQrM28Mode() || _readQrM28Disposed || _readQrM28Paused)
                return;

            // WaitAsync(0) returns false at once if the gate is held. A QR that arrives while
            // another is in progress is discarded, not queued.
            if (!await _readQrM28InputGate.WaitAsync(0))
            {
                Console.WriteLine("[READQRM28] QR ignorado porque otro QR sigue en proceso: " + qr);
                RegistrarEventoBvs("BVS_QR_BUSY_DISCARDED", "QR BVS descartado porque otro QR seguía en proceso.", qr);
                return;
            }

            try
            {
                if (!IsMenuOperadorReadyForSerialSignal())
                {
                    MostrarMensajeTemporal("READQRM28: cargue modelo y WorkOrder antes de enviar piezas.", 4);
                    RegistrarEventoBvs("BVS_QR_NOT_READY", "QR BVS recibido con MenuOperador aún no listo.", qr);
                    return;
                }

                string modelo;
                string serial;
                if (!TryParseL21cLabel(qr, out modelo, out serial))
                {
                    MostrarMensajeTemporal("READQRM28: QR BVS con formato invalido.", 4);
                    RegistrarEventoBvs("BVS_QR_FORMAT_INVALID", "QR extraído por BVS no cumple el formato L21C esperado.", qr);
                    return;
                }

                long acceptedBefore = Interlocked.Read(ref _readQrM28AcceptedSequence);
                // The call is not awaited, so the comparison only sees increments made before
                // ProcessCodigoInput returns.
                ProcessCodigoInput(new KeyPressEventArgs(Convert.ToChar(Keys.Return)), qr, true);
                long acceptedAfter = Interlocked.Read(ref _readQrM28AcceptedSequence);

                // Example: before=4 and after=4 means rejected, with no pulse; after=5 means
                // accepted.
                if (acceptedAfter <= acceptedBefore)
                {
                    Console.WriteLine("[READQRM28] QR rechazado; no se envia M2.0. Modelo=" + modelo + " Serial=" + serial);
                    RegistrarEventoBvs("BVS_QR_REJECTED", "QR BVS rechazado por las reglas de producción; no se envió M2.0.", qr);
                    return;
                }

                RegistrarEventoBvs("BVS_QR_ACCEPTED", "QR BVS aceptado; se enviará pulso M2.0.", qr);

                await PulseReadQrM28OkAsync();

                // Example: snp=24 and con=24 pauses the integration, stopping the camera and the
                // PLC loops until ResumeReadQrM28AfterValidation runs.
                if (Program.snp > 0 && con >= Program.snp)
                    PauseReadQrM28Integration("Caja completa; esperando QR final.");
            }
            finally
            {
                _readQrM28InputGate.Release();
            }
        }

        /// <summary>
        /// Logs a QR outcome with the QR text in the serial slot and the source and camera IP in
        /// the detail text.
        /// </summary>
        private void RegistrarEventoBvs(string paso, string mensaje, string qr)
        {
            Services.SystemEventLogService.Info("PLC", "MenuOperador", paso, mensaje,
                Program.WO, Program.modelo, Program.snp > 0 ? Program.snp : (int?)null,
                qr, null, "Fuente=BVS; IP=" + (Program.ipcamaraqr ?? string.Empty).Trim());
        }

        /// <summary>
        /// The counter is incremented only while the mode is on and unpaused.
        /// ProcessReadQrM28QrAsync reads it with Interlocked.Read before and after input to detect
        /// acceptance.
        /// </summary>
        private void MarkReadQrM28Accepted()
        {
            if (IsReadQrM28Mode() && !_readQrM28Paused)
                Interlocked.Increment(ref _readQrM28AcceptedSequence);
        }

        private bool IsReadQrM28ReadingActive()
        {
            return IsReadQrM28Mode() && !_readQrM28Paused && !_readQrM28Disposed;
        }

        private void PauseReadQrM28Integration(string reason)
        {
            if (!IsReadQrM28Mode())
                return;

            _readQrM28Paused = true;
            ForceClearReadQrM28M20OnClose();

            if (_readQrM28Bvs != null)
            {
                _readQrM28Bvs.QrReceived -= ReadQrM28Bvs_QrReceived;
                _readQrM28Bvs.DiagnosticOccurred -= ReadQrM28Bvs_DiagnosticOccurred;
                _readQrM28Bvs.Dispose();
                _readQrM28Bvs = null;
            }

            DetenerPlcr();
            Console.WriteLine("[READQRM28] PAUSADO: " + reason);
        }

        /// <summary>
        /// Refuses to resume after disposal or while the menu is not ready. Initialize can rebuild
        /// the client because Pause left _readQrM28Bvs null. plcrs7 restarts the S7 loop.
        /// </summary>
        private void ResumeReadQrM28AfterValidation()
        {
            if (!IsReadQrM28Mode() || _readQrM28Disposed || !IsMenuOperadorReadyForSerialSignal())
                return;

            _readQrM28Paused = false;
            InitializeReadQrM28Integration();
            plcrs7();
            Console.WriteLine("[READQRM28] REANUDADO despues de validar modelo/QR final.");
        }

        /// <summary>
        /// Pulses are serialized by a gate that waits, unlike the input gate, which discards. The
        /// deadline and pending flag are recorded before the delay, so if the OFF write fails,
        /// TryClearPendingReadQrM28M20 can retry it later. The finally block attempts the OFF write
        /// even if the delay throws.
        /// </summary>
        private async Task PulseReadQrM28OkAsync()
        {
            await _readQrM28PulseGate.WaitAsync();
            try
            {
                if (!TryWriteReadQrM28M20(true))
                {
                    MostrarMensajeTemporal("READQRM28: OK registrado, pero no se pudo activar M2.0.", 5);
                    return;
                }

                // UTC is used so a time-zone or daylight-saving change does not move the clear
                // deadline.
                _readQrM28M20ClearAfterUtc = DateTime.UtcNow.AddMilliseconds(ReadQrM28OkPulseMilliseconds);
                _readQrM28M20ClearPending = true;
                Console.WriteLine("[READQRM28] M2.0=1; pulso OK iniciado.");
                try
                {
                    await Task.Delay(ReadQrM28OkPulseMilliseconds);
                }
                finally
                {
                    if (TryWriteReadQrM28M20(false))
                    {
                        _readQrM28M20ClearPending = false;
                        Console.WriteLine("[READQRM28] M2.0=0; pulso OK terminado.");
                    }
                    else
                    {
                        Console.WriteLine("[READQRM28] M2.0=0 pendiente; se reintentara al reconectar PLC.");
                    }
                }
            }
            finally
            {
                _readQrM28PulseGate.Release();
            }
        }

        /// <summary>
        /// Read-modify-write of marker byte MB2 (area MK, start 2, length 1) that changes only bit
        /// 0, which is M2.0, and keeps M2.1 to M2.7. Example: 0x06 becomes 0x07 when set, and 0x07
        /// becomes 0x06 when cleared. The lock keeps this read and write from interleaving with
        /// other code that locks _readQrM28PlcSync. Any non-zero Sharp7 result returns false.
        /// </summary>
        private bool TryWriteReadQrM28M20(bool enabled)
        {
            if (!IsReadQrM28Mode())
                return false;

            lock (_readQrM28PlcSync)
            {
                if (plc == null || !plc.Connected)
                    return false;

                byte[] buffer = new byte[1];
                int readResult = plc.ReadArea(S7Consts.S7AreaMK, 0, 2, 1, S7Consts.S7WLByte, buffer);
                if (readResult != 0)
                    return false;

                buffer[0] = enabled
                    ? (byte)(buffer[0] | 0x01)
                    : (byte)(buffer[0] & 0xFE);

                return plc.WriteArea(S7Consts.S7AreaMK, 0, 2, 1, S7Consts.S7WLByte, buffer) == 0;
            }
        }

        /// <summary>
        /// Does nothing until a clear is pending and its deadline has passed. A failed write keeps
        /// it pending for the next call.
        /// </summary>
        private void TryClearPendingReadQrM28M20()
        {
            if (!_readQrM28M20ClearPending || DateTime.UtcNow < _readQrM28M20ClearAfterUtc)
                return;

            if (TryWriteReadQrM28M20(false))
            {
                _readQrM28M20ClearPending = false;
                Console.WriteLine("[READQRM28] M2.0=0 confirmado por recuperacion PLC.");
            }
        }

        /// <summary>
        /// Pausing first clears M2.0 and stops the PLCs. The disposed flag is set afterwards, so
        /// later QR, pulse and resume paths refuse to run.
        /// </summary>
        private void DisposeReadQrM28Integration()
        {
            PauseReadQrM28Integration("MenuOperador cerrado.");
            _readQrM28Disposed = true;
        }

        /// <summary>
        /// Best effort: the pending flag is cleared whether or not the write succeeded, so no later
        /// retry happens.
        /// </summary>
        private void ForceClearReadQrM28M20OnClose()
        {
            if (!IsReadQrM28Mode())
                return;

            TryWriteReadQrM28M20(false);
            _readQrM28M20ClearPending = false;
        }

        /// <summary>
        /// Active only when the setting normalizes to "SI" and the menu is not in multi-part mode.
        /// </summary>
        private bool IsFinaIntegrationActive()
        {
            // Pausa central: el borde FINA se ignora antes de tocar cajas o pendientes.
            return string.Equals(Program.NormalizeSiNo(Program.finaIntegration), "SI", StringComparison.OrdinalIgnoreCase)
                && !IsMultiPartMode;
        }

        private bool IsFinaClosingOrWaiting()
        {
            return _finaRunState == FinaRunState.ClosingBox || _finaRunState == FinaRunState.WaitingRevalidation;
        }

        /// <summary>
        /// Empties the pending pieces and next-box counters and returns to the Production state. It
        /// also clears the close-validation bookkeeping and unsets the M2.0 baseline, so the next
        /// reading is captured rather than treated as an edge. Then it demands a fresh scanner read
        /// and refreshes the panel and box drawing.
        /// </summary>
        private void ResetFinaIntegrationState()
        {
            _finaPendingPieces.Clear();
            _finaNextBoxSignals = 0;
            _finaNextBoxOperatorConfirmed = 0;
            _finaRunState = FinaRunState.Production;
            _finaCompletingCellIndex = -1;
            _finaCompletingPiece = null;
            _finaCloseValidationStarted = false;
            m20Anterior = false;
            _finaM20BaselineReady = false;
            RequireNewFinaRawInput("reinicio de flujo");
            UpdateOperatorModelInfoPanel();
            InvalidarCaja();
        }

        /// <summary>
        /// Copies the current raw-input sequence into the consumed marker, so every read so far
        /// counts as used. Keyboard devices are re-registered only when the window handle exists,
        /// and a failure there is only logged.
        /// </summary>
        private void RequireNewFinaRawInput(string reason)
        {
            _finaConsumedRawInputSequence = _rawInputSequence;
            ClearTrackedRawInputDevice();

            if (IsHandleCreated && !IsDisposed && !Disposing)
            {
                try
                {
                    RegisterKeyboardDevices();
                    Console.WriteLine("FINA Raw Input registrado nuevamente en MenuOperador (" + reason + ").");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("FINA no pudo restaurar Raw Input (" + reason + "): " + ex.Message);
                }
            }

            Console.WriteLine("FINA Raw Input invalidado (" + reason + "). Se exige lectura nueva del scanner.");
        }

        /// <summary>
        /// Example: consumed=7 and current=7 gives false; after a new read makes it 8, this is true
        /// if HasFreshRawInputDevice also is.
        /// </summary>
        private bool HasNewFinaRawInputDevice()
        {
            return HasFreshRawInputDevice() && _rawInputSequence > _finaConsumedRawInputSequence;
        }

        private void ConsumeFinaRawInputDevice()
        {
            _finaConsumedRawInputSequence = _rawInputSequence;
        }

        private int GetFinaCurrentReservedCount()
        {
            return _finaPendingPieces.Count;
        }

        private void ResetFinaM20Baseline()
        {
            _finaM20BaselineReady = false;
            m20Anterior = false;
        }

        /// <summary>
        /// The first reading after a reset becomes the stored previous value, and only that
        /// capturing call returns true. If M2.0 is already 1 at that point, no edge is reported
        /// until it goes to 0 and back to 1.
        /// </summary>
        private bool CaptureInitialFinaM20State(bool m20)
        {
            if (!IsFinaIntegrationActive() || _finaM20BaselineReady)
                return false;

            m20Anterior = m20;
            _finaM20BaselineReady = true;
            Console.WriteLine("FINA Siemens M2.0 inicial=" + (m20 ? "1" : "0") + "; esperando flanco real.");
            return true;
        }

        private int GetFinaPendingQualityCount()
        {
            return _finaPendingPieces.Count(x => x.OperatorConfirmed);
        }

        /// <summary>
        /// Negative snp values are clamped to 0, which makes TryRegisterFinaSignal ignore signals.
        /// </summary>
        private int GetFinaNextBoxCapacity()
        {
            return Math.Max(0, Program.snp);
        }

        /// <summary>
        /// Returns the lowest-index cell whose state is 0, or -1 when the list is null or full.
        /// </summary>
        private int FindFinaFreeCell()
        {
            if (estadoCeldas == null) return -1;
            for (int i = 0; i < estadoCeldas.Count; i++)
                if (estadoCeldas[i] == 0) return i;
            return -1;
        }

        /// <summary>
        /// Returns false only when FINA is inactive; every other path returns true, even when the
        /// signal is ignored, so true means FINA owned the signal. Checks run in order: the source
        /// must be "PLC S7"; capacity must be positive; a failed revalidation pauses; a closing or
        /// waiting state queues for the next box; a not-ready menu ignores; a full box queues;
        /// otherwise a free cell is reserved.
        /// </summary>
        private bool TryRegisterFinaSignal(string source)
        {
            if (!IsFinaIntegrationActive())
                return false;

            if (!string.Equals(source, "PLC S7", StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine("FINA " + source + " ignorada: únicamente se acepta el flanco Siemens M2.0.");
                return true;
            }

            int capacity = GetFinaNextBoxCapacity();
            if (capacity <= 0) return true;

            // Seguridad FINA: Si la revalidación falló, pausar flujo y no aceptar nuevos ciclos PLC
            if (_finaRunState == FinaRunState.WaitingRevalidation && !_finaCloseValidationStarted)
            {
                SetCajaFlowAlert("FINA: revalidación fallida. PLC pausado; pendientes conservados.");
                Console.WriteLine("FINA " + source + " ignorada: revalidación fallida.");
                UpdateOperatorModelInfoPanel();
                return true;
            }

            if (_finaRunState == FinaRunState.ClosingBox || _finaRunState == FinaRunState.WaitingRevalidation)
                return QueueFinaNextBoxSignal(source, capacity);

            if (!IsMenuOperadorReadyForSerialSignal()) return true;

            // Example: snp=10 and con=7 with 3 pending gives 10>=10, so the signal is queued for
            // the next box; with 2 pending it gets a cell.
            if (con + GetFinaCurrentReservedCount() >= capacity)
                return QueueFinaNextBoxSignal(source, capacity);

            int cell = FindFinaFreeCell();
            if (cell < 0)
            {
                SetCajaFlowAlert("FINA: no hay celda disponible en caja.");
                return true;
            }

            _finaPendingPieces.Add(new FinaPendingPiece { CellIndex = cell, OperatorConfirmed = false });
            // The non-zero state keeps FindFinaFreeCell from choosing this cell again.
            estadoCeldas[cell] = 3; // Amarillo: ya existe en PLC, pendiente de scan Operador.

            ClearCajaFlowAlert();
            Console.WriteLine("FINA " + source + " -> pendiente operador en celda " + (cell + 1));
            UpdateOperatorModelInfoPanel();
            InvalidarCaja();
            return true;
        }

        /// <summary>
        /// Caps the queued next-box signals at the box capacity. With capacity 10, the eleventh
        /// signal is ignored and an alert is shown.
        /// </summary>
        private bool QueueFinaNextBoxSignal(string source, int capacity)
        {
            if (_finaNextBoxSignals >= capacity)
            {
                SetCajaFlowAlert("FINA: pendientes de siguiente caja llenos (" + _finaNextBoxSignals + "/" + capacity + "). PLC pausado.");
                Console.WriteLine("FINA " + source + " ignorada: buffer siguiente caja lleno.");
                UpdateOperatorModelInfoPanel();
                return true;
            }

            _finaNextBoxSignals++;
            ClearCajaFlowAlert();
            Console.WriteLine("FINA " + source + " -> pendiente siguiente caja " + _finaNextBoxSignals + "/" + capacity);
            UpdateOperatorModelInfoPanel();
            InvalidarCaja();
            return true;
        }

        /// <summary>
        /// Operator confirmations can never exceed PLC signals. Example: 2 signals and 2
        /// confirmations rejects the scan; with 3 signals the confirmation count becomes 3.
        /// </summary>
        private bool TryConfirmFinaNextBoxOperatorScan()
        {
            if (_finaNextBoxOperatorConfirmed >= _finaNextBoxSignals)
            {
                MostrarMensajeTemporal("FINA: no hay señal pendiente de la siguiente caja para Operador.", 4);
                SetCajaFlowAlert("FINA: Operador debe esperar señal PLC para siguiente caja.");
                return false;
            }

            _finaNextBoxOperatorConfirmed++;
            ClearCajaFlowAlert();
            Console.WriteLine("FINA Operador confirmó pendiente siguiente caja " + _finaNextBoxOperatorConfirmed + "/" + _finaNextBoxSignals);
            UpdateOperatorModelInfoPanel();
            InvalidarCaja();
            FocusSingleInput();
            return true;
        }

    }
}
