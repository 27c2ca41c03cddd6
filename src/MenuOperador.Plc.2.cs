/*
 * Polls several kinds of network PLC on WinForms timers, turns changes in their signals into edge
 * events, and hands those events to the form's automatic-input handling on the UI thread; it also
 * prints single labels. Each poller keeps shared state in form fields: a busy flag that makes
 * ticks skip while earlier work is still running, a connected flag with its client objects, often
 * a reconnect throttle timestamp, and a last-value field for edge detection. On a read failure
 * each poller clears its client objects, so a later tick reconnects. DetenerPlcr stops every
 * timer, closes every connection and resets most of the edge memory. On the printing side,
 * Imprimir either prints one label with the current globals, or prints one label per eligible
 * multi-part slot, swapping the Program globals for each slot and restoring them afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Linq;
using System.IO.Ports;
using System.Management;
using System.Media;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ZXing;

using Timer = System.Windows.Forms.Timer;
using BelreVex.Operador;
using Modbus.Device;

namespace BelreVex
{
    public partial class MenuOperador : BelreVex.Classes_Modelo_labels.BaseScaledForm
    {
//=============================================
//ICPROGRAMADORTIPO PLC S7-200 SMART SERIES
//=============================================

private bool leyendoSmart;

/// <summary>
/// The timer and its handler are created only once; later calls only restart the timer. Each 300 ms
/// tick on the UI thread sets leyendoSmart, runs the connect and read on the thread pool through
/// Task.Run, and clears the flag in finally after the await.
/// </summary>
public void IniciarPLC_S7200Smart()
{
    if (timerSmart == null)
    {
        timerSmart = new Timer();
        timerSmart.Interval = 300;
        // Ticks that arrive while the previous connect or read is still running are skipped.
        timerSmart.Tick += async (s, e) =>
        {
            if (leyendoSmart) return;
            leyendoSmart = true;
            try
            {
            await Task.Run(() =>
            {
                try
                {
                    if (!plcConnectedSmart)
                    {
                        try
                        {
                            // A new Plc object is built for each connect attempt, with rack 0 and
                            // slot 1. If Open throws, the lambda returns with no read on this
                            // tick, and the next tick tries again with no throttle.
                            smartPlc = new S7.Net.Plc(
                                S7.Net.CpuType.S7200Smart, // CPU correcto
                                Program.iptcp,
                                0,
                                1);
                            smartPlc.Open();
                            // If Open returns without throwing but IsConnected is false, the flag
                            // stays false and the read below is skipped; the next tick builds
                            // another Plc.
                            if (smartPlc.IsConnected)
                                plcConnectedSmart = true;
                        }
                        catch
                        {
                            plcConnectedSmart = false;
                            return;
                        }
                    }

                    if (plcConnectedSmart)
                    {
                        try
                        {
                            LeerDatosSmartPLC();
                        }
                        catch
                        {
                            // Any exception from the read, including the one rethrown by
                            // LeerDatosSmartPLC, marks the link down and closes it, so the next
                            // tick reconnects.
                            plcConnectedSmart = false;
                            try { smartPlc.Close(); } catch { }
                        }
                    }
                }
                catch { }
            });
            }
            finally
            {
                leyendoSmart = false;
            }
        };
    }

    if (!timerSmart.Enabled)
        timerSmart.Start();
}

/// <summary>
/// Reads two double words from the PLC and compares each with its last value in prevLH and prevRH,
/// where -1 means no value is stored yet. Any change in either direction counts as an edge. Both
/// sides are checked on every read, so one read can raise both LH and RH.
/// </summary>
private void LeerDatosSmartPLC()
{
    uint lh=0;
    uint rh=0;
    // 🔹 Leer como UInt32 (DWORD)
    try
    {
    // Read returns a boxed value; the cast assumes MD addresses come back as uint. A failed read
    // is rethrown so the caller drops the connection.
    lh = (uint)smartPlc.Read("MD10");
    rh = (uint)smartPlc.Read("MD20");
    }
    catch
    {
        throw;
    }


    
    // 🔥 DETECCIÓN POR FLANCO CAMBIO (igual que LS)
    int lh3 = Convert.ToInt32(lh);
    // Convert.ToInt32 throws OverflowException for a uint above int.MaxValue. That exception
    // reaches the Task.Run lambda in IniciarPLC_S7200Smart, which closes the connection.
    int rh3 = Convert.ToInt32(rh);
    // The first read after start, or after DetenerPlcr resets the fields to -1, only stores the
    // value, so a value already present at connect raises nothing. Example: prevLH is -1, the read
    // gives 5, and prevLH becomes 5 with no event; the next read gives 6 and ManejarFlanco("LH")
    // runs; a further 6 raises nothing.
    if (prevLH == -1)
        prevLH = lh3;
    else if (lh3 != prevLH)
    {
        prevLH = lh3;
        ManejarFlanco("LH");
    }

    if (prevRH == -1)
        prevRH = rh3;
    else if (rh3 != prevRH)
    {
        prevRH = rh3;
        ManejarFlanco("RH");
    }
}

/// <summary>
/// Posts the work to the UI thread with BeginInvoke and returns at once. This holds whether the
/// caller is on the thread pool (Smart path) or already on the UI thread (Modbus double path). Once
/// a multi-part run has started, the side is passed unchanged to ManejarFlancoMultiPartAsync;
/// otherwise it is matched against the current description.
/// </summary>
private void ManejarFlanco(string lado)
{
    this.BeginInvoke(new Action(async () =>
    {
        if (IsMultiPartMode && _multiPartStarted)
        {
            await ManejarFlancoMultiPartAsync(lado);
            return;
        }

        // Normalizar la descripción y el lado a mayúsculas
        string desc = Program.descripcion?.ToUpper() ?? "";
        lado = lado.ToUpper();

        bool corresponde = false;

        // LH and [A] count as one side, and RH and [B] as the other. The match is a substring test
        // on the upper-cased description, so a description that contains both LH and RH accepts
        // either side. Example: the description "Bracket rh [B]" becomes "BRACKET RH [B]"; side
        // "LH" gives false and shows the message, while side "[B]" gives true. Any other side
        // string leaves corresponde false.
        if (lado == "LH" || lado == "[A]")
            corresponde = desc.Contains("LH") || desc.Contains("[A]");
        else if (lado == "RH" || lado == "[B]")
            corresponde = desc.Contains("RH") || desc.Contains("[B]");

        if (corresponde)
        {
            // The source label always says "PLC S7Smart", even when the edge comes from the Modbus
            // double path through [A] or [B].
            HandleAutomaticInputSignal("PLC S7Smart " + lado);
        }
        else
        {
            MostrarMensajeTemporal("La señal recibida es [" + lado + "], pero la descripción actual es [" + Program.descripcion + "].",2);
        }
    }));
}

//=============================================
//ICPROGRAMADORTIPO LS Electric (Siemens+XG5k)
//=============================================

private void plcrs7()
{
            // plcr uses the same timerplcr field. Whichever of the two methods creates the timer
            // first fixes the tick handler, and a later call to the other only restarts the timer.
            // Here ticks come every 100 ms, with the busy flag leyendoPLC.
            if (timerplcr == null)
                    {
                        timerplcr = new System.Windows.Forms.Timer();
                        timerplcr.Interval = 100; // ajustar
                        timerplcr.Tick += async (s, e) =>
                        {
                            Console.WriteLine("TIMERTICKTICK");
                            if (leyendoPLC) return;
                            leyendoPLC = true;

                            try
                            {
                                await Task.Run(() =>
                                {
                                    try
                                    {
                                        // -----------------------------------------
                                        // 1) Verificar conexión existente
                                        // -----------------------------------------
                                        if (plcConnected)
                                        {
                                            // If the client reports the link lost, the flag is
                                            // cleared, so the reconnect branch below runs on this
                                            // same tick.
                                            if (!plc.Connected)
                                            {
                                                plcConnected = false;
                                                try { plc.Disconnect(); } catch { }
                                            }
                                        }

                                        // -----------------------------------------
                                        // 2) Reconectar
                                        // -----------------------------------------
                                        if (!plcConnected)
                                        {
                                            // Allows at most one connect attempt per
                                            // intervaloReconexionMs. The timestamp is stored
                                            // before the attempt, so failed attempts count too.
                                            // Example with an interval of 2000 ms: a failed
                                            // attempt at t=0 makes the ticks at 100 to 1900 return
                                            // here, and the next attempt is at the first tick from
                                            // 2000.
                                            if ((DateTime.Now - ultimoIntentoConexion).TotalMilliseconds < intervaloReconexionMs)
                                                return;

                                            ultimoIntentoConexion = DateTime.Now;

                                            // The client is built only when none exists. A failed
                                            // connect sets it to null, so the next attempt builds
                                            // it again and sets the timeouts again.
                                            if (plc == null)
                                            {
                                                    plc = new Sharp7.S7Client();

                                                    // SetParam takes the value by ref, so timeout is set
                                                    // again before each call.
                                                    int timeout = 2000;
                                                    plc.SetParam(3, ref timeout); // tiempo de conexión
                                                    timeout = 2000;
                                                    plc.SetParam(5, ref timeout); // tiempo de recepción
                                                    timeout = 2000;
                                                    plc.SetParam(4, ref timeout); // tiempo de envío
                                                    timeout = 100;
                                                    plc.SetParam(6, ref timeout);
                                            }

                                            // Connects with rack 0 and slot 1. The code treats a
                                            // return of 0 as success and any other code as
                                            // failure.
                                            int rc = plc.ConnectTo(Program.iptcp, 0, 1);
                                            Console.WriteLine("Resultado conexión: " + rc);

                                            if (rc == 0)
                                            {
                                                plcConnected = true;
                                                Console.WriteLine("🟢 PLC Reconectado");
                                            }
                                            else
                                            {
                                                try { plc.Disconnect(); } catch { }
                                                plc = null;
                                                return;
                                            }
                                        }

                                        // -----------------------------------------
                                        // 3) Llamar al método existente de lectura
                                        // -----------------------------------------
                                        LeerDatosPLCs7(s, e);
                                    }
                                    catch
                                    {
                                        // Falla en escritura/lectura
                                        plcConnected = false;
                                        try { plc?.Disconnect(); } catch { }
                                        plc = null;
                                    }
                                });
                            }
                            finally
                            {
                                leyendoPLC = false;
                            }
                        };
                    }

                    if (!timerplcr.Enabled)
                        timerplcr.Start();
}

/// <summary>
/// Reads one byte at offset 2 of the marker area and uses bit 0 for rising-edge detection against
/// m20Anterior. It runs on the thread pool. A failed read is reported by a return code, not an
/// exception, so this method drops the connection itself.
/// </summary>
private void LeerDatosPLCs7(object sender, EventArgs e)
{
    byte[] buffer = new byte[1];

    int result = plc.ReadArea(
        0x83,   // área de marcas (M)
        0,      // no aplica fuera de DB
        2,      // byte offset
        1,      // 1 byte
        2,      // WordLen: Byte
        buffer  // destino
    );


    // On a failed read m20Anterior is left as it was, and DetenerPlcr does not reset it. A level
    // that was high before the drop does not fire again after reconnecting until it first reads
    // low.
    if (result != 0)
    {
        Console.WriteLine("Error lectura: " + result);
        plcConnected = false;
        try { plc.Disconnect(); } catch { }
        plc = null;
        return;
    }

    // Only bit 0 counts. Example: a buffer value of 0x03 gives true and 0x02 gives false.
    bool actual = (buffer[0] & 0x01) != 0;
    Console.WriteLine("AFUER PLCR");
    // Detección de flanco de subida
    if (actual && !m20Anterior)
    {
        Console.WriteLine("ENTRO PLCERR");
        m20Anterior = true;
        // With the code box disabled and no multi-part run started, the edge only warns and is
        // used up, so a level that stays high warns once and prints nothing when the box opens.
        if (!txtCodigo.Enabled && (!IsMultiPartMode || !_multiPartStarted))
        {
            this.BeginInvoke((Action)(() =>
            {
                MostrarMensajeTemporal("⚠️ Cheque su WORKORDER o Producción", 3);
            }));
            return;
        }

        // An accepted edge is handled on the UI thread through BeginInvoke, and polling goes on
        // without waiting for it.
        this.BeginInvoke((Action)(() =>
        {
            HandleAutomaticInputSignal("PLC S7");
        }));
    }

    // The level is stored on every good read, so a low reading re-arms detection. Example: reads
    // 0, 1, 1, 0, 1 raise events on the second and fifth reads only.
    m20Anterior = actual;
}


/// <summary>
/// Stops both vision controllers and drops them so they are not stopped twice. The panel is then
/// cleared through Invoke, which blocks the caller until the UI thread has run the lambda. Any
/// exception from that step is swallowed.
/// </summary>
private void DetenerVision()
{
    if (_vfControl != null)
    {
        _vfControl.ScanPendiente = false; // detener intentos repetidos
        _vfControl.Detener();
        _vfControl = null;
    }

    if (_vfControlROI != null)
    {
        _vfControlROI.Detener();
        _vfControlROI = null;
    }

    // Limpiar UI
    try
    {
        this.Invoke(new Action(() =>
        {
            panelcamaraIA.Controls.Clear();
            panelcamaraIA.Visible = false;
            _visionBloqueada = false;
        }));
    }
    catch
    {
        // Si la forma ya se cerró, ignorar
    }
}

/// <summary>
/// Shuts down every poller family in turn. Each step sits in its own try, so a failure in one does
/// not stop the others. The timers stay created with their handlers attached, so the start methods
/// only restart them. The edge fields reset here make the next start begin from a clean state.
/// Among them, the -1 values make the first Smart read only store a value.
/// </summary>
public void DetenerPlcr()
{
    // --------------------- PLCS7 ---------------------
    try
    {
        if (timerplcr != null)
            timerplcr.Stop();
    }
    catch { }

    try
    {
        if (plc != null)
        {
            try { plc.Disconnect(); } catch { }
            plc = null;
        }
    }
    catch { }

    // tcp and master belong to the Modbus poller in plcr. They are closed here with the Sharp7
    // client because both pollers share timerplcr, plcConnected and leyendoPLC.
    try { tcp?.Close(); } catch { }
    tcp = null;
    master = null;

    plcConnected = false;
    leyendoPLC = false;

    // --------------------- Smart PLC S7200Smart ---------------------
    try
    {
        if (timerSmart != null)
            timerSmart.Stop();
    }
    catch { }

    try
    {
        if (smartPlc != null && smartPlc.IsConnected)
            smartPlc.Close();
    }
    catch { }

    smartPlc = null;
    plcConnectedSmart = false;
    prevLH = -1;
    prevRH = -1;
    try
    {
        if (timerDif != null)
            timerDif.Stop();
    }
    catch { }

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

    // --------------------- PLC MODBUS DOUBLE ---------------------
    try
    {
        if (timerModbusDouble != null)
            timerModbusDouble.Stop();
    }
    catch { }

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

    // --------------------- VISIÓN ---------------------
    DetenerVision();

    // --------------------- LOG ---------------------
    Console.WriteLine("🚫 PLC MODBUS DOUBLE detenido correctamente.");
    Console.WriteLine("🚫 PLC DIF detenido correctamente.");
    Console.WriteLine("🚫 PLCs detenidos correctamente.");
}



//=====================timertodoslosPLCcons=================

private void plcr()
{
    // Modbus TCP poller on a 500 ms tick. Unlike the other pollers it uses no Task.Run. The
    // connect is awaited, and LeerDatosPLCAsync contains no await, so its register read runs on
    // the UI thread, bounded by the 1000 ms read timeout set at connect.
    if (timerplcr == null)
    {
        timerplcr = new System.Windows.Forms.Timer();
        timerplcr.Interval = 500; // ajustable
        timerplcr.Tick += async (s, e) =>
        {
            // --- comprobación de conexión existente ---
            if (plcConnected)
            {
                // The link counts as lost when either object is missing or the socket is not
                // connected.
                if (!(tcp != null && master != null) || !tcp.Connected)
                {
                    // conexión caída
                    plcConnected = false;
                    try { tcp?.Close(); } catch {}
                    tcp = null;
                    master = null;
                }
            }

            if (!plcConnected)
            {
                // The busy flag covers only the awaited connect. While it runs, later ticks return
                // here instead of opening a second socket.
                if (leyendoPLC) return;
                leyendoPLC = true;
                int conn;
                try { conn = await ConectarPLCAsync(); }
                finally { leyendoPLC = false; }
                // ConectarPLCAsync has already set plcConnected on success. This handler returns
                // in both cases, so the first read happens on the next tick.
                if (conn == 0)
                {
                    plcConnected = true;
                }
                return;
            }

            // Si estamos conectados intentamos leer de forma segura
            try
            {
                await LeerDatosPLCAsync();
            }
            catch
            {
                // Si falla la lectura, forzar reconexión el siguiente tick
                plcConnected = false;
                try { tcp?.Close(); } catch {}
                tcp = null;
                master = null;
            }
        };
    }

    if (!timerplcr.Enabled)
        timerplcr.Start();
}


/// <summary>
/// Intenta conectar el master Modbus TCP al IP guardado en Program.iptcp.
/// Devuelve 0 si OK, -1 si falló.
/// </summary>
private async Task<int> ConectarPLCAsync()
{
    // A blank address fails at once with -1 and opens no socket.
    if (string.IsNullOrWhiteSpace(Program.iptcp))
    {
        plcConnected = false;
        return -1;
    }
    try
    {
        // cerrar recurso anterior si existe
        try
        {
            if (tcp != null)
            {
                tcp.Close();
                tcp = null;
            }
        }
        catch { }

        // Crear nueva conexión TCP
        tcp = new TcpClient();
        // 502 is the standard Modbus TCP port. Any failure to connect is caught below and yields
        // -1.
        await tcp.ConnectAsync(Program.iptcp, 502);

        // Crear master Modbus IP (NModbus)
        master = ModbusIpMaster.CreateIp(tcp);
        // Puedes ajustar timeouts si lo deseas:
        master.Transport.ReadTimeout = 1000; // ms
        // A reply slower than 1000 ms throws from the read, and the tick handler in plcr catches
        // it and forces a reconnect.
        master.Transport.WriteTimeout = 1000;

        plcConnected = true;
        return 0;
    }
    catch (Exception ex)
    {
        // log simple en consola; opcional usar un logger
        Console.WriteLine("Error conectando PLC: " + ex.Message);

        // limpiar restos
        master = null;
        try { tcp?.Close(); } catch { }
        tcp = null;
        plcConnected = false;
        return -1;
    }
}

/// <summary>
/// Lee los datos del PLC usando master (NModbus). Solo llama UI cuando HandleAutomaticInputSignal()
/// </summary>
private async Task LeerDatosPLCAsync()
{
    if (master == null) return;

    // leer holding registers: dirección 10, 1 registro
    ushort[] regs = master.ReadHoldingRegisters((byte)UNIT_ID, (ushort)10, (ushort)1);

    // Bit 0 of holding register 10 is used for falling-edge detection, the reverse of the S7
    // pollers. Example: reads 1, 1, 0 raise one event, on the third read.
    bool x0 = (regs[0] & 0x0001) != 0;
    Console.WriteLine("AFUERA PLCR (X0=" + (x0 ? "ON" : "OFF") + ")");

    if (!x0 && x0Anterior)
    {
        Console.WriteLine("ENTRO PLCERR (flanco OFF)");
        // This path has no work-order check; the signal goes straight to
        // HandleAutomaticInputSignal.
        this.BeginInvoke((Action)(() => HandleAutomaticInputSignal("PLC Modbus")));
    }

    x0Anterior = x0;
}

//=============================================
//ICPROGRAMADORTIPO MODBUS DOBLE SALIDAS
//=============================================

        private void PLCMODBUSDOUBLE()
        {
             // Modbus poller that maps two bits of one register to the two sides, with its own
             // client, master, busy flag and reconnect throttle. Task.Run is given an async
             // lambda, so the awaited connect and the blocking read both run off the UI thread.
             if (timerModbusDouble == null)
            {
                timerModbusDouble = new System.Windows.Forms.Timer();
                timerModbusDouble.Interval = 300; // ajustable
                timerModbusDouble.Tick += async (s, e) =>
                {
                    if (leyendoModbusDouble) return;
                    leyendoModbusDouble = true;

                    try
                    {
                        await Task.Run(async () =>
                        {
                            try
                            {
                                // ---------------------------
                                // 1) Reconexión si es necesario
                                // ---------------------------
                                if (plcConnectedModbusDouble)
                                {
                                    // Si la TCP cae, forzar reconexión
                                    if (tcpModbusDouble == null || !tcpModbusDouble.Connected)
                                    {
                                        plcConnectedModbusDouble = false;
                                        try { tcpModbusDouble?.Close(); } catch { }
                                        tcpModbusDouble = null;
                                        masterModbusDouble = null;
                                    }
                                }

                                // intentar reconectar (usa intervalo para no saturar)
                                if (!plcConnectedModbusDouble)
                                {
                                    // Same throttle rule as the S7 poller: the timestamp is stored
                                    // before each attempt, so a failed connect waits at least
                                    // intervaloReconexionModbusDouble before the next try.
                                    if ((DateTime.Now - ultimoIntentoConexionModbusDouble).TotalMilliseconds < intervaloReconexionModbusDouble)
                                    {
                                        // esperar próximo tick
                                        return;
                                    }

                                    ultimoIntentoConexionModbusDouble = DateTime.Now;
                                    try
                                    {
                                        // Closes any earlier client before replacing it. On
                                        // failure the fields are cleared and the tick ends, with
                                        // no read.
                                        tcpModbusDouble?.Close();
                                        tcpModbusDouble = new TcpClient();
                                        await tcpModbusDouble.ConnectAsync(Program.iptcp, 502);
                                        masterModbusDouble = ModbusIpMaster.CreateIp(tcpModbusDouble);
                                        masterModbusDouble.Transport.ReadTimeout = 1000;
                                        masterModbusDouble.Transport.WriteTimeout = 1000;
                                        plcConnectedModbusDouble = true;
                                        Console.WriteLine("🟢 MODBUS DOUBLE Conectado");
                                    }
                                    catch
                                    {
                                        plcConnectedModbusDouble = false;
                                        tcpModbusDouble = null;
                                        masterModbusDouble = null;
                                        // no hacer más hasta el próximo tick
                                        return;
                                    }
                                }

                                // ---------------------------
                                // 2) Leer datos
                                // ---------------------------
                                LeerDatosPlcsModbus();
                            }
                            catch
                            {
                                // error general de conexión / lectura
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
        /// Exige que masterModbusDouble != null y protege con try/catch.
        /// Marca plcConnectedModbusDouble=false ante fallo de lectura.
        /// </summary>
        private void LeerDatosPlcsModbus()
        {
            if (masterModbusDouble == null) return;

            bool X0_actual, X1_actual;

            try
            {
                // Reads one register at address 10 from UNIT_ID_DOUBLE. Bit 0 drives side [A] and
                // bit 1 drives side [B]. Example: a value of 3 sets both bits; if the next read
                // gives 1, only X1 falls, and ManejarFlanco("[B]") runs.
                ushort[] regs = masterModbusDouble.ReadHoldingRegisters(UNIT_ID_DOUBLE, 10, 1);
                X0_actual = (regs[0] & 0x0001) != 0;
                X1_actual = (regs[0] & 0x02) != 0;
            }
            catch
            {
                plcConnectedModbusDouble = false;
                try { tcpModbusDouble?.Close(); } catch { }
                tcpModbusDouble = null;
                masterModbusDouble = null;
                return;
            }

            // Falling edges; each side is checked on its own, so both can fire on the same read.
            if (!X0_actual && lastX0)
            {
                // Goes to the UI thread here, and ManejarFlanco posts again with its own
                // BeginInvoke, so the side check runs one message later.
                this.BeginInvoke(new Action(() =>
                {
                    ManejarFlanco("[A]");
                }));
            }
            if (!X1_actual && lastX1)
            {
                this.BeginInvoke(new Action(() =>
                {
                    ManejarFlanco("[B]");
                }));
            }

            // The levels are stored only after a good read. A failed read returns above and keeps
            // the old values, so an edge across a reconnect is judged against the last good
            // reading.
            lastX0 = X0_actual;
            lastX1 = X1_actual;
        }



        /// <summary>
        /// Coil poller on a 100 ms tick. It builds its master through NModbus.ModbusFactory and
        /// uses a blocking Connect inside Task.Run, with its own busy flag and reconnect throttle.
        /// </summary>
        private void plcDif()
        {
            if (timerDif == null)
            {
                timerDif = new System.Windows.Forms.Timer();
                timerDif.Interval = 100; // ajustar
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
                                // ------------------------------------------------------
                                // 1) Comprobación de conexión existente
                                // ------------------------------------------------------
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

                                // ------------------------------------------------------
                                // 2) Reconexión
                                // ------------------------------------------------------
                                if (!plcConnectedDif)
                                {
                                    // A connect attempt is allowed only after
                                    // intervaloReconexionMsDif has passed since the last one,
                                    // whether that attempt succeeded or failed.
                                    if ((DateTime.Now - ultimoIntentoConexionDif).TotalMilliseconds < intervaloReconexionMsDif)
                                        return;

                                    ultimoIntentoConexionDif = DateTime.Now;

                                    try
                                    {
                                        // Cerrar anterior
                                        try { tcpDif?.Close(); } catch { }

                                        // Crear nueva TCP
                                        tcpDif = new TcpClient();
                                        // These socket timeouts bound the blocking connect and the
                                        // coil read that use this client.
                                        tcpDif.ReceiveTimeout = 2000;
                                        tcpDif.SendTimeout = 2000;
                                        tcpDif.Connect(Program.iptcp, 502);

                                        // crear master NModbus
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

                                // ------------------------------------------------------
                                // 3) Llamar al método existente de lectura de bobinas
                                // ------------------------------------------------------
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


        private void LeerDatosPlcDif()
        {
            // Verificar conexión
            if (masterDif == null) return;

            bool actual;

            try
            {
                // NModbus: ReadCoils
                var regs = masterDif.ReadCoils(1, 2049, 1); // bobina 2049
                // ReadCoils takes the slave address 1, the start coil and a count of 1, and
                // returns one bool per coil.
                actual = regs[0];              // bit 0
            }
            catch
            {
                plcConnectedDif = false;
                try { tcpDif?.Close(); } catch { }
                tcpDif = null;
                masterDif = null;
                return;
            }

            // Detección de flanco de subida
            if (actual && !mDifAnterior)
            {
                // Rising edge. When the UI lambda runs, it either warns about the work order or
                // passes the signal on.
                Console.WriteLine("ENTRO DIF");

                this.BeginInvoke((Action)(() =>
                {
                    // The mode check runs on the UI thread at the time of the edge; as on the S7
                    // path the edge memory is still updated, so a held signal warns only once.
                    if (!txtCodigo.Enabled && (!IsMultiPartMode || !_multiPartStarted))
                        MostrarMensajeTemporal("⚠️ Cheque su WORKORDER o Producción", 3);
                    else HandleAutomaticInputSignal("PLC DIF");
                }));
            }

            // The level is stored only after a good read, so a low reading re-arms detection.
            // DetenerPlcr also resets mDifAnterior to false.
            mDifAnterior = actual;
        }

        //==============================================================
        //ICPROGRAMADORTIPO PRINT INICIA EVENTOS ETQUIETAS
        //==============================================================
        private void btnRep_Click(object sender, EventArgs e)
        {
            // ShowDialog blocks until the dialog closes, and focus is set afterwards.
            OperadorRes reps = new OperadorRes();
            reps.ShowDialog();
            // The two checks run one after the other. When neither txtCodigo nor txtCodigoWO is
            // enabled, FocusSingleInput runs. When neither txtModelo nor txtCodigoWO is enabled,
            // txtCodigo.Focus is also called after it.
            if (txtCodigo.Enabled || txtCodigoWO.Enabled) { }
            else
            {
                FocusSingleInput();
            }
            if (txtModelo.Enabled || txtCodigoWO.Enabled)
            { }
            else
            {
                txtCodigo.Focus();
            }
        }
        private void wo_Click(object sender, EventArgs e)
        {
            // The dialog gets the form's material and work-order tables to show.
            dgvWO materiales = new dgvWO(dtMaterials, dtWorkOrder);
            materiales.ShowDialog();
        }

        /// <summary>
        /// Loads the label layout rows for one part number from the SQLite database, using a bound
        /// parameter, and writes every row to the console. A part with no rows gives an empty
        /// table. Any error shows a message box and returns null.
        /// ImprimirEtiquetaIndividualCoreAsync reaches the table only through the ?. operator, so a
        /// null table passes through it.
        /// </summary>
        private DataTable CargarDatosEtiquetaModelo(string nombreModelo)
        {
            string connectionString = "Data Source=" + Program.dbPath + ";Version=3;";

            string query = @"
    SELECT Id, Texto, dimXDato, dimYDato, tamXDato, tamYDato, Tipo, Font, FontNumber, angle
    FROM datosEtiquetaModelo
    WHERE NumeroParteModelo = @NumeroParteModelo";

            Console.WriteLine("NUMERO RECIBIDO PARA ETIQUETA " + nombreModelo);
            using (var connection = new System.Data.SQLite.SQLiteConnection(connectionString))
            {
                try
                {
                    connection.Open();

                    using (var command = new System.Data.SQLite.SQLiteCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@NumeroParteModelo", nombreModelo);

                        var sqlAdapter = new System.Data.SQLite.SQLiteDataAdapter(command);
                        DataTable dt = new DataTable();
                        sqlAdapter.Fill(dt);

                        // Después de cargar, imprime los datos de dt
                        foreach (DataRow row in dt.Rows)
                        {
                            foreach (DataColumn column in dt.Columns)
                            {
                                Console.Write(row[column] + "\t");  // Imprime los valores
                            }
                            Console.WriteLine();
                        }
                        return dt;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error al cargar los datos de la etiqueta: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            return null;
        }

        /// <summary>
        /// async void, so callers cannot await it. The single path prints with the printer for slot
        /// 1 and the current globals and datosEtiqueta.
        /// </summary>
        private async void Imprimir()
        {
            if (IsMultiPartMode && _multiPartStarted)
            {
                await ImprimirEtiquetasIndividualesMultiParteAsync();
                return;
            }

            await ImprimirEtiquetaIndividualCoreAsync(Program.GetSinglePrinterForSlot(1));
        }

        private async Task ImprimirEtiquetasIndividualesMultiParteAsync()
        {
            // A slot is eligible when its LabelSingle normalizes to "SI", compared without case.
            var elegibles = _multiSlots
                .Where(s => string.Equals(Program.NormalizeSiNo(s.LabelSingle), "SI", StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (elegibles.Count == 0)
            {
                MostrarMensajeTemporal("No hay slots con LabelSingle activo para imprimir.", 4);
                return;
            }

            // The print code reads the Program globals directly, and ApplySlotGlobals overwrites
            // them for each slot. They are saved here and restored in finally, even if a slot
            // throws, together with datosEtiqueta and the toast flag.
            string oldModelo = Program.modelo;
            string oldCliente = Program.clientem;
            string oldArea = Program.area;
            string oldDescripcion = Program.descripcion;
            int oldSnp = Program.snp;
            string oldWO = Program.WO;
            string oldLote = Program.lote;
            int oldJph = Program.jph;
            string oldLabelSingle = Program.labelsingle;
            DataTable oldDatosEtiqueta = datosEtiqueta;

            // Turns off the per-label toasts, so only the summary below is shown.
            _suppressSinglePrintToast = true;
            List<string> impresas = new List<string>();

            try
            {
                foreach (var slot in elegibles)
                {
                    ApplySlotGlobals(slot);
                    Program.labelsingle = Program.NormalizeSiNo(slot.LabelSingle);

                    datosEtiqueta = CargarDatosEtiquetaModelo(slot.Modelo);
                    // Slots print one after another, each awaited. If one throws, the loop stops,
                    // later slots are not printed, and the exception leaves the method after the
                    // finally, so the summary is not shown.
                    await ImprimirEtiquetaIndividualCoreAsync(slot.SinglePrinterName);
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

            // Example with two slots: "Etiquetas individuales enviadas: A -> P1 | B -> P2".
            if (impresas.Count > 0)
                MostrarMensajeTemporal("Etiquetas individuales enviadas: " + string.Join(" | ", impresas), 4);
        }

        /// <summary>
        /// Picks the printer, falling back to the slot 1 printer when the name is blank. The page
        /// size starts from Program.ancho and Program.alto, and some areas and modes change it. For
        /// the counter areas, the loaded layout rows are cleared and the next counter is fetched.
        /// After a good print, those same areas record the counter.
        /// </summary>
        private async Task ImprimirEtiquetaIndividualCoreAsync(string printerName)
        {
            PrintDocument printDocument = new PrintDocument();
            // The counter is cleared on each call, and it is parsed after printing only for the
            // areas that fetch it.
            contador = "";

            _activeSinglePrinterName = string.IsNullOrWhiteSpace(printerName)
                ? Program.GetSinglePrinterForSlot(1)
                : printerName;
            printDocument.PrinterSettings.PrinterName = _activeSinglePrinterName;

            double anchoMm = 0;
            double altoMm = 0;

            anchoMm = Convert.ToDouble(Program.ancho);
            altoMm = Convert.ToDouble(Program.alto);
            // The checks run in order, and a later match overrides the size set by an earlier one.
            // Example: area L21C with mode FRONTIER ends at 20 x 22 mm, because L21C is checked
            // last. INYECCION with trazabilidad SI only changes the size; it keeps the layout rows
            // and fetches no counter.
            if ((Program.area == "HighlandOpal") ||
                (Program.area == "Highland") ||
                (Program.area == "XQ")
                )

            {
                anchoMm = 40;
                altoMm = 15;
                datosEtiqueta?.Rows.Clear();
                contador = await ConsultaModelo.ObtenerContadorAsync(Program.modelo);
            }
            if (Program.area == "OPAL")
            {
                anchoMm = 30;
                altoMm = 10;
                datosEtiqueta?.Rows.Clear();
                contador = await ConsultaModelo.ObtenerContadorAsync(Program.modelo);
            }
            if (Program.area == "OPALV2")
            {
                anchoMm = 40;
                altoMm = 15;
                datosEtiqueta?.Rows.Clear();
                contador = await ConsultaModelo.ObtenerContadorAsync(Program.modelo);
            }
            if (Program.modo == "FRONTIER")
            {
                datosEtiqueta?.Rows.Clear();
                anchoMm = 30;
                altoMm = 15;
            }
            if (Program.modo == "INYECCION" && Program.trazabilidad == "SI")
            {
                anchoMm = 15;
                altoMm = 15;
            }
            if (Program.area == "L21C")
            {
                anchoMm = 20;
                altoMm = 22;
                datosEtiqueta?.Rows.Clear();
                contador = await ConsultaModelo.ObtenerContadorAsync(Program.modelo);
            }

            // Calcular tamaño de papel
            int anchoIn = (int)((anchoMm / 25.4) * 100);
            int altoIn = (int)((altoMm / 25.4) * 100);

            // PaperSize takes hundredths of an inch, and the conversion truncates. Example: 40 x
            // 15 mm gives 157.48 and 59.05, stored as 157 x 59.
            printDocument.DefaultPageSettings.PaperSize = new PaperSize(
                "Etiqueta",
                anchoIn,
                altoIn
            );
            // A new PrintDocument is made on each call, so each handler is attached once per
            // print. EndPrint records impresionExitosa.
            printDocument.EndPrint += PrintDocument_EndPrint;
            printDocument.PrintPage += PrintLabel;
            // StandardPrintController prints without showing the printing status dialog.
            printDocument.PrintController = new StandardPrintController();

            try
            {
                // Print runs synchronously and raises EndPrint before it returns. So when toasts
                // are on, the EndPrint toast comes first and the toast below follows it.
                printDocument.Print();

                if ((Program.area == "HighlandOpal") ||
                    (Program.area == "Highland") ||
                    (Program.area == "XQ") ||
                    (Program.area == "OPAL") ||
                    (Program.area == "OPALV2") ||
                    (Program.area == "L21C"))
                {
                    // A counter that is not numeric makes int.Parse throw. The catch below then
                    // reports a print error, although the page has already been sent.
                    int contadors = int.Parse(contador);
                    await ConsultaModelo.InsertarEtiquetaAsync(Program.modelo, contadors, false);
                }
                if (!_suppressSinglePrintToast)
                    MostrarMensajeTemporal("Etiqueta enviada correctamente a la impresora.", 2);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al imprimir la etiqueta: " + ex.Message, "Error de impresión", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// A cancelled job shows a warning and sets impresionExitosa to false. Otherwise the flag
        /// is set to true, and a completion toast is shown unless toasts are suppressed.
        /// </summary>
        private void PrintDocument_EndPrint(object sender, PrintEventArgs e)
        {
            // Verificamos si el proceso de impresión fue cancelado
            if (e.Cancel)
            {
                MessageBox.Show("La impresión fue cancelada.", "Impresión cancelada", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                impresionExitosa = false;
            }
            else
            {
                impresionExitosa = true;
                if (!_suppressSinglePrintToast)
                    MostrarMensajeTemporal("La impresión se completó exitosamente.", 2);
            }
        }

    }
}
