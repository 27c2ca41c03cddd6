using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;

namespace BelreVex.Classes_Modelo_labels
{
    /// <summary>
    /// The Windows service FixSpooler (Main's --run-fixspooler-service, installed by
    /// PrinterAdminTools as LocalSystem). It keeps the Windows print spooler running and, on the
    /// custom command ComandoLimpiarCola sent by SpoolerTastks, stops the spooler, deletes the
    /// queued jobs and starts it again. Under Mono (started by mono-service) the print spooler is
    /// the CUPS scheduler: a stopped cupsd is started again.
    /// </summary>
    internal class SpoolerFixService : ServiceBase
    {
        public const int ComandoLimpiarCola = 128;
        private const string SpoolerServiceName = "Spooler";
        private Timer vigilancia;

        public SpoolerFixService()
        {
            ServiceName = PrinterAdminTools.FixSpoolerServiceName;
            CanStop = true;
        }

        protected override void OnStart(string[] args)
        {
            // Every 30 s a stopped spooler is started again.
            vigilancia = new Timer(_ => AsegurarSpoolerIniciado(), null, TimeSpan.Zero, TimeSpan.FromSeconds(30));
        }

        protected override void OnStop()
        {
            vigilancia?.Dispose();
            vigilancia = null;
        }

        protected override void OnCustomCommand(int command)
        {
            if (command == ComandoLimpiarCola)
                LimpiarCola();
        }

        private void AsegurarSpoolerIniciado()
        {
            try
            {
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                {
                    AsegurarCupsIniciado();
                    return;
                }
                using (var spooler = new ServiceController(SpoolerServiceName))
                {
                    if (spooler.Status == ServiceControllerStatus.Stopped)
                    {
                        spooler.Start();
                        spooler.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                    }
                }
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("No se pudo iniciar el spooler: " + ex.Message);
            }
        }

        private static void AsegurarCupsIniciado()
        {
            if (Ejecutar("lpstat", "-r").Contains("is running"))
                return;
            Console.WriteLine("[FixSpooler] El programador CUPS no responde; se inicia cupsd.");
            Ejecutar("cupsd", "");
        }

        private static string Ejecutar(string programa, string argumentos)
        {
            var psi = new ProcessStartInfo(programa, argumentos) { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
            using (Process proceso = Process.Start(psi))
            {
                string salida = proceso.StandardOutput.ReadToEnd();
                proceso.WaitForExit();
                return salida;
            }
        }

        private void LimpiarCola()
        {
            try
            {
                using (var spooler = new ServiceController(SpoolerServiceName))
                {
                    if (spooler.Status != ServiceControllerStatus.Stopped)
                    {
                        spooler.Stop();
                        spooler.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    }

                    string cola = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "spool", "PRINTERS");
                    foreach (string archivo in Directory.GetFiles(cola))
                        File.Delete(archivo);

                    spooler.Start();
                    spooler.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                }
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("No se pudo limpiar la cola de impresion: " + ex.Message);
            }
        }
    }
}
