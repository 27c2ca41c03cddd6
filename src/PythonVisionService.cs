/*
 * Runs Python scripts with an image path and returns their trimmed standard output: a QR reading
 * or a label-presence result. Both methods block until the process exits. Each falls back to a
 * fixed value, "0" or "NO_ETIQUETA", when the script is absent or prints nothing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

public static class PythonVisionService
{
    public static string LeerQRDesdeImagen(string imagePath)
    {
        // Ruta base: carpeta Respaldo
        string baseFolder = Path.GetDirectoryName(DBPaths.GetRespaldoPath());
        // Scripts sit in Vision\python under the directory holding the backup path, and that
        // folder is also the process working directory.
        string folder = Path.Combine(baseFolder, "Vision", "python");
        string script = Path.Combine(folder, "scan_label.py");

        if (!File.Exists(script))
        {
            Console.WriteLine("No existe scan_label.py:\n" + script);
            return "0";
        }

        // Embedded double quotes are backslash-escaped so that the path stays a single quoted
        // argument.
        string imagenArg = (imagePath ?? "").Replace("\"", "\\\"");

        ProcessStartInfo start = new ProcessStartInfo()
        {
            FileName = "python",
            Arguments = $"\"{script}\" \"{imagenArg}\"",
            WorkingDirectory = folder,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        // The interpreter is looked up as python on the PATH. If it cannot be started,
        // Process.Start throws and the exception reaches the caller.
        using (Process p = Process.Start(start))
        {
            // Stderr is read in the background while stdout is read to the end, so neither pipe
            // can fill and block.
            Task<string> errorTask = p.StandardError.ReadToEndAsync();
            string result = p.StandardOutput.ReadToEnd().Trim();
            string error = errorTask.Result;
            p.WaitForExit();

            // Any text on stderr, even a warning, discards whatever stdout produced, and the
            // method returns "0".
            if (!string.IsNullOrEmpty(error))
            {
                return "0";
            }

            return string.IsNullOrEmpty(result) ? "0" : result;
        }
    }
    /// <summary>
    /// Same launch as the QR reader, but stderr is redirected, read and discarded, and every failure or
    /// empty output maps to "NO_ETIQUETA".
    /// </summary>
    public static string DetectarPresenciaEtiqueta(string roiImagePath)
    {
        string baseFolder = Path.GetDirectoryName(DBPaths.GetRespaldoPath());
        string folder = Path.Combine(baseFolder, "Vision", "python");
        string script = Path.Combine(folder, "detect_label_presence.py");
        if (!File.Exists(script)) return "NO_ETIQUETA";

        string imagenArg = (roiImagePath ?? "").Replace("\"", "\\\"");

        ProcessStartInfo start = new ProcessStartInfo()
        {
            FileName = "python",
            Arguments = $"\"{script}\" \"{imagenArg}\"",
            WorkingDirectory = folder,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using (Process p = Process.Start(start))
        {
            // Stderr is read asynchronously with no handler attached, so its lines are dropped and
            // the pipe cannot fill up.
            p.BeginErrorReadLine();
            string outp = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit();

            return string.IsNullOrWhiteSpace(outp) ? "NO_ETIQUETA" : outp;
        }
    }
}
