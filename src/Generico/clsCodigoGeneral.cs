/*
 * Offers two process-wide helpers: one appends timestamped lines to a daily log file under the
 * temp folder, and the other asks Windows to trim the process working set. Both swallow every
 * exception, so neither can fail its caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Generico
{
    public static class clsCodigoGeneral
    {
        public static void logMensajes(string mensaje)
        {
            try
            {
                // GetCurrentMethod here always names this method, so every message goes into a
                // logMensajes subfolder under the console title.
                string Folder = Path.GetTempPath() +
                                "IL" + Path.DirectorySeparatorChar +
                                System.Console.Title + Path.DirectorySeparatorChar +
                                System.Reflection.MethodBase.GetCurrentMethod().Name + Path.DirectorySeparatorChar;
                string nombreArchivo = Folder +
                                       System.DateTime.Now.ToString("yyyyMMdd") + ".txt";
                System.IO.Directory.CreateDirectory(Folder);
                mensaje = DateTime.Now.ToString("HH:mm:ss.fff") + "\t" + mensaje + Environment.NewLine;
                System.IO.File.AppendAllText(nombreArchivo, mensaje);
            }
            catch { }
        }

        [DllImport("kernel32.dll")]
        static extern bool SetProcessWorkingSetSize(IntPtr procHandle, int min, int max);

        public static void ClearMemory()
        {
            try
            {
                Process proc = Process.GetCurrentProcess();
                // Passing -1 for both sizes asks Windows to trim the working set, paging memory
                // out rather than releasing it.
                SetProcessWorkingSetSize(proc.Handle, -1, -1);
            }
            catch (Exception)
            {
            }
        }
    }
}
