/*
 * Builds the path of "respaldo.db" in the ClickOnce data directory when network-deployed,
 * otherwise in the AppDomain "DataDirectory" folder, creating a Data folder under the output
 * directory if that is unset.
 */
using System;
using System.Deployment.Application;
using System.IO;

public static class DBPaths
{
    public static string GetRespaldoPath()
    {
        if (ApplicationDeployment.IsNetworkDeployed)
        {
            // Raíz de datos por versión instalada (ClickOnce)
            var dataDir = ApplicationDeployment.CurrentDeployment.DataDirectory;
            return Path.Combine(dataDir, "respaldo.db");
        }
        else
        {
            // Desarrollo local: usa un directorio estable para |DataDirectory|
            var dataDir = System.AppDomain.CurrentDomain.GetData("DataDirectory") as string;
            if (string.IsNullOrWhiteSpace(dataDir))
            {
                var baseDir = AppDomain.CurrentDomain.BaseDirectory; // carpeta de salida (bin/...)
                dataDir = Path.Combine(baseDir, "Data");
                // CreateDirectory does nothing if the folder already exists.
                Directory.CreateDirectory(dataDir);
                // Storing the folder makes later calls return the same path without repeating this
                // fallback.
                AppDomain.CurrentDomain.SetData("DataDirectory", dataDir);
            }
            return Path.Combine(dataDir, "respaldo.db");
        }
    }
}
