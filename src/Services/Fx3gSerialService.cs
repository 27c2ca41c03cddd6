/*
 * Watches two output bits of a PLC on a single USB serial port and writes one permit bit, all
 * through one shared instance and HslCommunication's MelsecFxSerial client. Start creates a
 * thread-pool timer whose Poll callback reconnects when needed, reads Y6 and Y7, and turns each
 * rising edge into a TrayA or TrayB event; TrySetPermit writes M20 on the caller's own thread. All
 * connection state (the client, connected, the last bit values, the reconnect deadline) is changed
 * only while holding sync, and the helpers ending in Locked are called only with it held. Events
 * are picked under the lock but raised after it is released, and Stop or Dispose clears the
 * permit, stops the timer and closes the port.
 */
using HslCommunication;
using HslCommunication.Profinet.Melsec;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.IO.Ports;
using System.Threading;

namespace BelreVex.Services
{
    internal sealed class Fx3gSerialService : IDisposable
    {
        /// <summary>
        /// Lazy's default thread-safe mode builds exactly one instance even when Instance is first
        /// read from several threads at once; the private constructor keeps it the only one.
        /// </summary>
        private static readonly Lazy<Fx3gSerialService> LazyInstance = new Lazy<Fx3gSerialService>(() => new Fx3gSerialService());
        /// <summary>
        /// Matched case-insensitively as a substring of WMI device names to find the adapter's COM
        /// port, and also quoted in the detection error messages.
        /// </summary>
        private const string DeviceFriendlyName = "USB Serial Port";
        /// <summary>
        /// Addresses passed as-is to the client: Y6 and Y7 are read as tray signals, M20 is written
        /// as the permit.
        /// </summary>
        private const string AddressTrayA = "Y6";
        private const string AddressTrayB = "Y7";
        private const string AddressPermit = "M20";
        /// <summary>
        /// Timer period; a poll can take longer than this (each read may wait up to the 1000 ms
        /// timeout), so callbacks can overlap and the polling flag turns the extra ones away.
        /// </summary>
        private const int PollIntervalMs = 300;
        /// <summary>
        /// Minimum gap between connection attempts, counted from the start of an attempt or from a
        /// disconnect.
        /// </summary>
        private const int ReconnectIntervalMs = 1500;

        private Timer pollTimer;
        private MelsecFxSerial plc;
        private bool running;
        private bool connected;
        /// <summary>
        /// True while a Poll callback is working, so a second timer callback that arrives meanwhile
        /// returns at once instead of using the port concurrently.
        /// </summary>
        private bool polling;
        /// <summary>
        /// False until the first good read after each connect; that read only seeds lastY6 and
        /// lastY7, so a bit that is already on when the port opens raises no event.
        /// </summary>
        private bool stateInitialized;
        private bool lastY6;
        private bool lastY7;
        private bool disposed;
        /// <summary>
        /// MinValue lets the very first connection attempt go ahead without waiting.
        /// </summary>
        private DateTime nextReconnectUtc = DateTime.MinValue;

        public static Fx3gSerialService Instance => LazyInstance.Value;

        public event Action TrayA;

        public event Action TrayB;

        public event Action<string> ConnectionLost;

        public event Action<string> ConnectionRestored;

        /// <summary>
        /// Null whenever no port is open, because ClosePlcLocked clears it.
        /// </summary>
        public string PortName { get; private set; }

        /// <summary>
        /// Set on every failure path and cleared on success; the getter reads it without taking the
        /// lock.
        /// </summary>
        public string LastError { get; private set; }

        public bool IsConnected
        {
            get
            {
                lock (sync)
                    return connected;
            }
        }

        /// <summary>
        /// Guards every field above; C# lock is reentrant, which Stop and Dispose rely on when they
        /// call TrySetPermit and Stop while already holding it.
        /// </summary>
        private readonly object sync = new object();

        private Fx3gSerialService()
        {
        }

        /// <summary>
        /// Returns candidate port names: the configured Fx3gSerialPort value alone when present,
        /// otherwise COM names parsed from matching Plug and Play devices, without duplicates and
        /// sorted.
        /// </summary>
        public static IReadOnlyList<string> DetectPorts()
        {
            var ports = new List<string>();
            // WMI exists only on Windows: where appSettings Fx3gSerialPort names the port (e.g.
            // /dev/ttyUSB0 under Mono), that port is the one found.
            var configured = System.Configuration.ConfigurationManager.AppSettings["Fx3gSerialPort"];
            if (!string.IsNullOrWhiteSpace(configured))
                return new List<string> { configured.Trim() };
            try
            {
                // Queries every Plug and Play device that has a name; the adapter filter is
                // applied in code below.
                using (var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_PnPEntity WHERE Name IS NOT NULL"))
                {
                    foreach (ManagementObject device in searcher.Get())
                    {
                        var name = device["Name"] == null ? string.Empty : device["Name"].ToString();
                        if (name.IndexOf(DeviceFriendlyName, StringComparison.OrdinalIgnoreCase) < 0)
                            continue;

                        // For "USB Serial Port (COM3)" the '(' is at 16 and ')' at 21, so
                        // Substring(17, 4) yields COM3; a name without "(COM" and a closing
                        // parenthesis is skipped.
                        var comStart = name.LastIndexOf("(COM", StringComparison.OrdinalIgnoreCase);
                        var comEnd = comStart >= 0 ? name.IndexOf(')', comStart) : -1;
                        if (comStart < 0 || comEnd <= comStart)
                            continue;

                        var comPort = name.Substring(comStart + 1, comEnd - comStart - 1).Trim();
                        // The same port listed by two devices is kept once, compared
                        // case-insensitively.
                        if (!string.IsNullOrWhiteSpace(comPort) && !ports.Contains(comPort, StringComparer.OrdinalIgnoreCase))
                            ports.Add(comPort);
                    }
                }
            }
            catch
            {
                // Windows Management can be temporarily unavailable while the machine is starting.
            }

            // Ordinal sort puts COM10 before COM3; after a WMI failure the names found so far are
            // returned, possibly none, which EnsureConnectedLocked reports as not detected.
            return ports.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Does nothing if already running; the first callback fires at once (due time 0) and then
        /// every 300 ms. It can be called again after Stop, but throws after Dispose.
        /// </summary>
        public void Start()
        {
            lock (sync)
            {
                ThrowIfDisposed();
                if (running) return;
                running = true;
                pollTimer = new Timer(Poll, null, 0, PollIntervalMs);
            }
        }

        /// <summary>
        /// Writes M20 and, when verify is set, reads it back; if no link is up it opens one itself,
        /// subject to the same reconnect throttle as polling. A failed write or read closes the
        /// link, while a read-back showing the other value only fails the call and leaves the link
        /// open.
        /// </summary>
        public bool TrySetPermit(bool enabled, bool verify, out string error)
        {
            lock (sync)
            {
                error = string.Empty;
                if (disposed)
                {
                    // Unlike Start, a disposed service reports the failure through error instead
                    // of throwing.
                    error = "Servicio FX3G cerrado.";
                    return false;
                }
                if (!EnsureConnectedLocked(out error))
                    return false;

                try
                {
                    var write = plc.Write(AddressPermit, enabled);
                    if (!write.IsSuccess)
                    {
                        error = "No se pudo escribir " + AddressPermit + ": " + write.Message;
                        DisconnectLocked(error);
                        return false;
                    }

                    if (verify)
                    {
                        var read = plc.ReadBool(AddressPermit);
                        if (!read.IsSuccess)
                        {
                            error = "No se pudo verificar " + AddressPermit + ": " + read.Message;
                            DisconnectLocked(error);
                            return false;
                        }
                        // A mismatch neither disconnects nor updates LastError; only error tells
                        // the caller.
                        if (read.Content != enabled)
                        {
                            error = AddressPermit + " no confirmó el valor " + (enabled ? "1" : "0") + ".";
                            return false;
                        }
                    }

                    // A successful write clears any error left by an earlier failed attempt.
                    LastError = string.Empty;
                    return true;
                }
                catch (Exception ex)
                {
                    error = "Error escribiendo " + AddressPermit + ": " + ex.Message;
                    DisconnectLocked(error);
                    return false;
                }
            }
        }

        /// <summary>
        /// With resetPermit it first writes M20 = 0 with read-back and ignores the result, which
        /// may itself open the port; then the timer is disposed and the port closed. Setting
        /// running to false makes any later timer callback return at once.
        /// </summary>
        public void Stop(bool resetPermit)
        {
            lock (sync)
            {
                if (disposed) return;

                if (resetPermit)
                {
                    string ignored;
                    TrySetPermit(false, true, out ignored);
                }

                running = false;
                if (pollTimer != null)
                {
                    pollTimer.Dispose();
                    pollTimer = null;
                }
                ClosePlcLocked();
            }
        }

        /// <summary>
        /// Timer callback, run on a thread-pool thread, so the events it raises arrive there and
        /// not on a UI thread.
        /// </summary>
        private void Poll(object state)
        {
            Action trayA = null;
            Action trayB = null;
            Action<string> lost = null;
            Action<string> restored = null;
            string endpoint = null;
            string message = null;

            lock (sync)
            {
                // Each check happens under the lock so only one callback at a time can pass and
                // set polling.
                if (!running || disposed || polling) return;
                polling = true;
            }

            // The finally block resets polling even after the early returns inside this try, so a
            // failed connect does not stop later polls.
            try
            {
                lock (sync)
                {
                    // Comparing connected before and after EnsureConnectedLocked detects a fresh
                    // link, including the first one after Start since connected starts false.
                    var wasConnected = connected;
                    string connectError;
                    // A failed connection attempt raises no ConnectionLost; only a failed read or
                    // an exception on an open link does, so a run of failed reconnects is reported
                    // once.
                    if (!EnsureConnectedLocked(out connectError))
                        return;

                    if (!wasConnected && connected)
                    {
                        restored = ConnectionRestored;
                        endpoint = PortName;
                    }

                    var a = plc.ReadBool(AddressTrayA);
                    var b = plc.ReadBool(AddressTrayB);
                    if (!a.IsSuccess || !b.IsSuccess)
                    {
                        // When both reads fail, the Y6 read's message is the one reported.
                        message = a.IsSuccess ? b.Message : a.Message;
                        DisconnectLocked(message);
                        lost = ConnectionLost;
                        return;
                    }

                    var y6 = a.Content;
                    var y7 = b.Content;
                    // The first good read after a connect only records the values and raises
                    // nothing.
                    if (!stateInitialized)
                    {
                        lastY6 = y6;
                        lastY7 = y7;
                        stateInitialized = true;
                        return;
                    }

                    // Only a false-to-true change raises; e.g. Y6 read as false, true, true gives
                    // one TrayA, and true to false gives none.
                    if (y6 && !lastY6) trayA = TrayA;
                    if (y7 && !lastY7) trayB = TrayB;
                    lastY6 = y6;
                    lastY7 = y7;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the client is treated like a failed read: the link is closed
                // and ConnectionLost is raised.
                lock (sync)
                {
                    message = ex.Message;
                    DisconnectLocked(message);
                    lost = ConnectionLost;
                }
            }
            finally
            {
                lock (sync)
                {
                    polling = false;
                }

                // Handlers run outside the lock so a slow handler does not block TrySetPermit on
                // other threads. The order is restored, lost, then tray events, and restored and
                // lost can both fire in one pass when a new link fails its first read.
                if (restored != null) restored(endpoint ?? string.Empty);
                if (lost != null) lost(message ?? "Conexión FX3G perdida.");
                if (trayA != null) trayA();
                if (trayB != null) trayB();
            }
        }

        /// <summary>
        /// Caller must hold sync. Returns at once when a link is up; otherwise it makes at most one
        /// attempt per 1500 ms and returns LastError while waiting. The deadline moves before
        /// detection, so every failure below, exceptions included, waits out the interval.
        /// </summary>
        private bool EnsureConnectedLocked(out string error)
        {
            error = string.Empty;
            if (connected && plc != null)
                return true;

            if (DateTime.UtcNow < nextReconnectUtc)
            {
                error = LastError;
                return false;
            }

            nextReconnectUtc = DateTime.UtcNow.AddMilliseconds(ReconnectIntervalMs);
            IReadOnlyList<string> ports = DetectPorts();
            if (ports.Count == 0)
            {
                error = "No se detectó " + DeviceFriendlyName + ".";
                LastError = error;
                return false;
            }
            // Several matching adapters are refused rather than guessed between; setting
            // Fx3gSerialPort narrows detection to one name.
            if (ports.Count > 1)
            {
                error = "Se detectaron varios " + DeviceFriendlyName + ": " + string.Join(", ", ports) + ".";
                LastError = error;
                return false;
            }

            try
            {
                // Drops any leftover client first; this also clears PortName, which is why
                // PortName is assigned afterwards.
                ClosePlcLocked();
                PortName = ports[0];
                plc = new MelsecFxSerial();
                // Serial settings are 9600 baud, 7 data bits, even parity, one stop bit and 1 s
                // read and write timeouts; the lambda reads PortName set just above.
                plc.SerialPortInni(sp =>
                {
                    sp.PortName = PortName;
                    sp.BaudRate = 9600;
                    sp.DataBits = 7;
                    sp.Parity = Parity.Even;
                    sp.StopBits = StopBits.One;
                    sp.ReadTimeout = 1000;
                    sp.WriteTimeout = 1000;
                });

                var result = plc.Open();
                if (!result.IsSuccess)
                {
                    error = "No se pudo abrir " + PortName + ": " + result.Message;
                    LastError = error;
                    ClosePlcLocked();
                    return false;
                }

                // Clearing stateInitialized makes the next poll seed the bit values instead of
                // comparing against values from the old link.
                connected = true;
                stateInitialized = false;
                LastError = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                error = "No se pudo conectar al FX3G: " + ex.Message;
                LastError = error;
                ClosePlcLocked();
                return false;
            }
        }

        /// <summary>
        /// Records the reason, closes the port and pushes the next attempt 1500 ms out, so a link
        /// that just failed is not reopened on the very next poll.
        /// </summary>
        private void DisconnectLocked(string error)
        {
            LastError = error ?? string.Empty;
            ClosePlcLocked();
            nextReconnectUtc = DateTime.UtcNow.AddMilliseconds(ReconnectIntervalMs);
        }

        /// <summary>
        /// Resets connected and stateInitialized together with the client, so any later connection
        /// starts with a seeding read; the reconnect deadline is left as it is.
        /// </summary>
        private void ClosePlcLocked()
        {
            connected = false;
            stateInitialized = false;
            try
            {
                if (plc != null) plc.Close();
            }
            catch
            {
                // Closing is best-effort while recovering from serial disconnects.
            }
            plc = null;
            PortName = null;
        }

        private void ThrowIfDisposed()
        {
            if (disposed) throw new ObjectDisposedException(nameof(Fx3gSerialService));
        }

        /// <summary>
        /// Stop(true) must come before disposed is set, because once disposed is true Stop returns
        /// early and TrySetPermit refuses to write the permit.
        /// </summary>
        public void Dispose()
        {
            lock (sync)
            {
                if (disposed) return;
                Stop(true);
                disposed = true;
            }
        }
    }
}
