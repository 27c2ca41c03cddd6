/*
 * Polls the printer's ribbon state every five seconds on a Windows Forms timer. When the printer
 * is offline or reports ribbon out, it shows a modal dialog. Start creates the timer; if the timer
 * already exists, Start only drops the cached status provider so the next tick rebuilds it. Stop
 * disposes the timer and clears every flag. Each tick in CheckRibbonAsync checks three conditions,
 * reads status on a worker thread through a provider cached per printer name and monitor IP, and
 * then uses latch flags so one offline or ribbon-out episode raises its dialog once. isChecking
 * and dialogOpen stop ticks and dialogs from overlapping.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace BelreVex.ZebraMonitor
{
    public static class ZebraRibbonMonitorService
    {
        /// <summary>
        /// A value of 5000 ms gives one tick every five seconds while the timer runs.
        /// </summary>
        private const int MonitorIntervalMs = 5000;

        /// <summary>
        /// This is a Windows Forms timer, so Tick and the continuation after the await in
        /// CheckRibbonAsync run on the UI thread, where the dialogs must be created.
        /// </summary>
        private static Timer timer;
        /// <summary>
        /// This is rebuilt by GetProvider when the printer name or monitor IP changes. Start and
        /// Stop set it to null to force a rebuild on the next tick.
        /// </summary>
        private static ZebraStatusProvider provider;
        /// <summary>
        /// The tick handler awaits, so a new tick can fire before the previous check ends. This
        /// flag makes that tick skip. It also stays true while a dialog opened by the check is
        /// showing.
        /// </summary>
        private static bool isChecking;
        /// <summary>
        /// This is true while either dialog is shown. ShowDialog keeps pumping messages, so timer
        /// ticks keep arriving during it.
        /// </summary>
        private static bool dialogOpen;
        /// <summary>
        /// This is true once the ribbon-out dialog has been raised for the current episode. It is
        /// cleared when a read shows the ribbon present or the printer offline.
        /// </summary>
        private static bool alertLatched;
        /// <summary>
        /// This is true once the offline dialog has been raised. It is cleared when a read shows
        /// the printer online, or when the dialog reports WasRecovered.
        /// </summary>
        private static bool offlineAlertLatched;
        /// <summary>
        /// These hold the printer name and monitor IP the cached provider was built for.
        /// GetProvider compares them ignoring case.
        /// </summary>
        private static string providerPrinterName = string.Empty;
        private static string providerMonitorIp = string.Empty;

        public static void Start()
        {
            // A repeated Start does not add a second timer or a second Tick handler. It only
            // clears the cache so a changed monitor IP takes effect on the next tick.
            if (timer != null)
            {
                provider = null;
                providerPrinterName = string.Empty;
                providerMonitorIp = string.Empty;
                Log("Monitor global ya iniciado. Provider reiniciado por posible cambio de IP.");
                return;
            }

            try
            {
                // A failure here is only logged and the monitor still starts. SaveLocal calls
                // EnsureTable again before each local write.
                ZebraRibbonRepository.EnsureTable();
            }
            catch (Exception ex)
            {
                Log("No se pudo asegurar tabla ZebraRibbonCambios: " + ex.Message);
            }

            timer = new Timer { Interval = MonitorIntervalMs };
            // The lambda is async void, so nothing awaits it. CheckRibbonAsync catches its own
            // exceptions so none escape from the handler.
            timer.Tick += async (s, e) => await CheckRibbonAsync();
            timer.Start();
            Log("Monitor global iniciado.");
        }

        /// <summary>
        /// Stop does nothing if the monitor was never started. Otherwise it resets every field so a
        /// later Start begins with no latches or cached provider.
        /// </summary>
        public static void Stop()
        {
            if (timer == null) return;
            timer.Stop();
            timer.Dispose();
            timer = null;
            provider = null;
            providerPrinterName = string.Empty;
            providerMonitorIp = string.Empty;
            isChecking = false;
            dialogOpen = false;
            alertLatched = false;
            offlineAlertLatched = false;
            Log("Monitor global detenido.");
        }

        /// <summary>
        /// The checks run in order: not already checking and monitor enabled, an operator menu
        /// visible, a printer name configured. Only then does the method read status and choose a
        /// branch. Offline takes precedence over ribbon out, so a status that is both offline and
        /// ribbon out shows only the offline dialog.
        /// </summary>
        private static async System.Threading.Tasks.Task CheckRibbonAsync()
        {
            if (isChecking || !IsRibbonMonitorEnabled())
            {
                Log("Skip monitor. checking=" + isChecking + " dialogOpen=" + dialogOpen + " modo=" + Program.modo + " area=" + Program.area);
                return;
            }
            if (!IsProductionActive())
            {
                Log("Skip monitor. Produccion aun no activa.");
                return;
            }

            string printerName = GetPrinterName();
            if (string.IsNullOrWhiteSpace(printerName))
            {
                Log("Skip monitor. No hay printerName configurado.");
                return;
            }

            // This is set only after the early returns, so skipped ticks never leave it set. The
            // finally block clears it on every path, including exceptions.
            isChecking = true;
            try
            {
                ZebraStatusProvider activeProvider = GetProvider(printerName);
                // Task.Run keeps the blocking status read off the UI thread. The await resumes on
                // the UI thread, so the dialogs below are created there.
                ZebraPrinterStatus status = await System.Threading.Tasks.Task.Run(() => activeProvider.ReadRibbonStatus());
                if (status == null) return;

                Log("Status " + (status.Endpoint ?? string.Empty) + " online=" + status.IsOnline + " ribbonOut=" + status.IsRibbonOut + " msg=" + status.Message);

                if (!status.IsOnline)
                {
                    // This clears the ribbon latch so a ribbon out seen after reconnection raises
                    // a new alert.
                    alertLatched = false;
                    if (offlineAlertLatched) return;

                    offlineAlertLatched = true;
                    // If the dialog reports recovery, the latch is released at once. Otherwise it
                    // stays set until a later read shows the printer online.
                    bool recovered = ShowPrinterOfflineDialog(printerName, status);
                    if (recovered) offlineAlertLatched = false;
                    return;
                }

                // Any online reading re-arms the offline alert for the next disconnection.
                offlineAlertLatched = false;

                if (!status.IsRibbonOut)
                {
                    alertLatched = false;
                    return;
                }
                // Example for consecutive online reads "out, out, ok, out": the dialog appears on
                // the first and fourth reads only.
                if (alertLatched) return;

                alertLatched = true;
                // ShowDialog blocks this continuation until the form closes. isChecking stays true
                // meanwhile, so ticks skip until the operator resolves the alert.
                ShowRibbonValidationDialog(printerName, status);
            }
            catch (Exception ex)
            {
                Log("Error leyendo status: " + ex.Message);
            }
            finally
            {
                isChecking = false;
            }
        }

        /// <summary>
        /// The provider is reused unless none exists or the printer name or trimmed monitor IP
        /// differs from the cached pair. A null IP counts as empty. The IP is only a cache key
        /// here; the provider is constructed from the printer name alone.
        /// </summary>
        private static ZebraStatusProvider GetProvider(string printerName)
        {
            string monitorIp = (Program.ZebraMonitorIp ?? string.Empty).Trim();
            if (provider == null ||
                !string.Equals(providerPrinterName, printerName, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(providerMonitorIp, monitorIp, StringComparison.OrdinalIgnoreCase))
            {
                providerPrinterName = printerName;
                providerMonitorIp = monitorIp;
                provider = new ZebraStatusProvider(printerName);
                Log("Provider actualizado. PrinterName=" + printerName + " ZebraMonitorIp=" + monitorIp);
            }

            return provider;
        }

        private static void ShowRibbonValidationDialog(string printerName, ZebraPrinterStatus status)
        {
            // If another dialog is already open, this returns without showing anything.
            // alertLatched stays set, so no new ribbon dialog appears until the latch is cleared.
            if (dialogOpen) return;
            dialogOpen = true;
            try
            {
                // The active form becomes the owner only if it is visible and not disposed.
                // Otherwise the dialog is shown unowned and relies on TopMost.
                Form owner = Form.ActiveForm;
                using (ZebraRibbonValidationForm dlg = new ZebraRibbonValidationForm(printerName, status))
                {
                    dlg.TopMost = true;
                    if (owner != null && !owner.IsDisposed && owner.Visible)
                        dlg.ShowDialog(owner);
                    else
                        dlg.ShowDialog();
                }
            }
            finally
            {
                // The finally block resets the flag even if constructing or showing the form
                // throws.
                dialogOpen = false;
            }
        }

        /// <summary>
        /// Returns the form's WasRecovered value, or false without showing anything when another
        /// dialog is already open.
        /// </summary>
        private static bool ShowPrinterOfflineDialog(string printerName, ZebraPrinterStatus status)
        {
            if (dialogOpen) return false;
            dialogOpen = true;
            try
            {
                Form owner = Form.ActiveForm;
                using (ZebraPrinterOfflineForm dlg = new ZebraPrinterOfflineForm(printerName, status))
                {
                    dlg.TopMost = true;
                    if (owner != null && !owner.IsDisposed && owner.Visible)
                        dlg.ShowDialog(owner);
                    else
                        dlg.ShowDialog();
                    return dlg.WasRecovered;
                }
            }
            finally
            {
                dialogOpen = false;
            }
        }

        private static bool IsRibbonMonitorEnabled()
        {
            // The monitor is enabled only when the normalized setting equals "SI", ignoring case.
            return string.Equals(Program.NormalizeSiNo(Program.ZebraMonitorEnabled), "SI", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Production counts as active when any open form that is visible and not disposed has a
        /// type name starting with "MenuOperador". With no such form, every tick is skipped.
        /// </summary>
        private static bool IsProductionActive()
        {
            foreach (Form form in Application.OpenForms)
            {
                if (form == null || form.IsDisposed || !form.Visible) continue;
                string typeName = form.GetType().Name;
                if (typeName.StartsWith("MenuOperador", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private static string GetPrinterName()
        {
            // Only the single printer assigned to slot 1 is monitored.
            return Program.GetSinglePrinterForSlot(1);
        }

        private static void Log(string message)
        {
            // Each line carries a millisecond timestamp and goes to both the console and the debug
            // output.
            string line = DateTime.Now.ToString("HH:mm:ss.fff") + " [ZebraRibbonMonitor] " + message;
            Console.WriteLine(line);
            Debug.WriteLine(line);
        }
    }
}
