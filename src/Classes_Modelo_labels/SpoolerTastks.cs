using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using BelreVex.Ventanas_Disyuntivas.Dialogs;

namespace BelreVex.Classes_Modelo_labels
{
    /// <summary>
    /// "Reiniciar cola" of the box-scan Input: empties the print queue so the labels that follow
    /// print. On Windows it asks the FixSpooler service (LocalSystem) to restart the spooler and
    /// clear its jobs, falling back to Program.LimpiarSpoolerComoAdmin when the service is not
    /// installed. Under Mono the queues are CUPS queues and there is no spooler service: the
    /// pending jobs are cancelled and every queue is enabled and accepting again.
    /// </summary>
    internal static class SpoolerTastks
    {
        public static async Task ReiniciarColaConRecuperacionAsync()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                if (!await Task.Run(() => SolicitarLimpiezaAlServicio()))
                {
                    Program.LimpiarSpoolerComoAdmin();
                    return;
                }
                ToastNotifier.Mostrar("Spooler reiniciado y cola limpiada.", 3);
                return;
            }

            string resultado = await Task.Run(() => RecuperarColasCups());
            ToastNotifier.Mostrar(resultado, 4);
        }

        private static bool SolicitarLimpiezaAlServicio()
        {
            try
            {
                using (var servicio = new ServiceController(PrinterAdminTools.FixSpoolerServiceName))
                {
                    if (servicio.Status != ServiceControllerStatus.Running)
                        return false;
                    servicio.ExecuteCommand(SpoolerFixService.ComandoLimpiarCola);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[SPOOLER] FixSpooler no disponible: " + ex.Message);
                return false;
            }
        }

        private static string RecuperarColasCups()
        {
            try
            {
                Ejecutar("cancel", "-a");
                foreach (string cola in PrinterAdminTools.ObtenerImpresorasActivas().ToList())
                {
                    Ejecutar("cupsenable", "\"" + cola + "\"");
                    Ejecutar("cupsaccept", "\"" + cola + "\"");
                }
                return "Cola de impresion limpiada.";
            }
            catch (Exception ex)
            {
                return "No se pudo limpiar la cola de impresion: " + ex.Message;
            }
        }

        private static void Ejecutar(string programa, string argumentos)
        {
            var psi = new ProcessStartInfo(programa, argumentos)
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                CreateNoWindow = true
            };
            using (Process proceso = Process.Start(psi))
            {
                string error = proceso.StandardError.ReadToEnd();
                proceso.WaitForExit();
                if (proceso.ExitCode != 0)
                    throw new InvalidOperationException(programa + " " + argumentos + ": " + error.Trim());
            }
        }
    }
}
