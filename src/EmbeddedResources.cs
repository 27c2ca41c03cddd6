/*
 * Copies a resource embedded in the running assembly to a file on disk, creating the target
 * directory first. An existing file is left alone, and a missing resource throws
 * FileNotFoundException.
 */
using System;
using System.IO;
using System.Reflection;

public static class EmbeddedResources
{
    public static void Extract(string resourceName, string outputPath)
    {
        if (string.IsNullOrWhiteSpace(outputPath))
            throw new ArgumentException("outputPath es null o vacío");

        // Only existence is checked, so a stale or partial file already at outputPath is never
        // replaced.
        if (File.Exists(outputPath))
            return;

        string outputDirectory = Path.GetDirectoryName(outputPath);

        if (string.IsNullOrWhiteSpace(outputDirectory))
            throw new ArgumentException("outputPath no contiene un directorio válido: " + outputPath);

        // A bare file name has no directory part and is rejected above before this point.
        Directory.CreateDirectory(outputDirectory);

        var assembly = Assembly.GetExecutingAssembly();

        using (Stream stream = assembly.GetManifestResourceStream(resourceName))
        {
            if (stream == null)
                throw new FileNotFoundException("Recurso embebido no encontrado: " + resourceName);

            using (FileStream fileStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write))
            {
                stream.CopyTo(fileStream);
            }
        }
    }
}
