/*
 * Lazy singleton over the executable's configuration file that reads and writes appSettings keys.
 * The Configuration object and its settings collection are loaded on first use and then cached,
 * and CerrarArchivoConfig drops both so the next access reloads from disk. Changes made through
 * ActualizarLlave stay in memory until GuardarConfiguracion saves them, refreshes the section for
 * ConfigurationManager readers and clears the cache. Every method logs a failure and rethrows it.
 */
using System;
using System.Configuration;
using System.Reflection;

namespace Generico
{
    public sealed class clsConfigApp
    {
        private static clsConfigApp instancia;

        private Configuration ArchivoConfig;
        private KeyValueConfigurationCollection Configuracion;

        public static clsConfigApp oInstancia
        {
            get
            {
                if (instancia == null)
                {
                    instancia = new clsConfigApp();
                }

                return instancia;
            }
        }

        /// <summary>
        /// The private constructor forces all access through oInstancia.
        /// </summary>
        private clsConfigApp() { }

        private void CargarArchivoConfig()
        {
            try
            {
                ArchivoConfig = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            }
            catch (Exception excepcion)
            {
                excepcion.logExcepciones(MethodBase.GetCurrentMethod());
                throw;
            }
        }

        private void CargarConfiguracion()
        {
            try
            {
                // Loads the file only when it is not cached, so the settings always come from the
                // cached file object.
                if (ArchivoConfig == null) CargarArchivoConfig();

                Configuracion = ArchivoConfig.AppSettings.Settings;
            }
            catch (Exception excepcion)
            {
                excepcion.logExcepciones(MethodBase.GetCurrentMethod());
                throw;
            }
        }

        public void CerrarArchivoConfig()
        {
            try
            {
                Configuracion = null;
                ArchivoConfig = null;
            }
            catch (Exception excepcion)
            {
                excepcion.logExcepciones(MethodBase.GetCurrentMethod());
                throw;
            }
        }

        public void ActualizarLlave(string Llave, string Valor, bool guardar = false)
        {
            try
            {
                if (Configuracion == null) CargarConfiguracion();

                // The indexer gives null for an absent key, so a new key is added and an existing
                // one has its value replaced.
                if (Configuracion[Llave] == null) Configuracion.Add(Llave, Valor);
                else Configuracion[Llave].Value = Valor;

                // Without guardar, the change lives only in the cached collection and is lost if
                // CerrarArchivoConfig runs before a save.
                if (guardar) GuardarConfiguracion();
            }
            catch (Exception excepcion)
            {
                excepcion.logExcepciones(MethodBase.GetCurrentMethod());
                throw;
            }
        }

        public string LeerLlave(string Llave, bool validacion = false)
        {
            try
            {
                if (Configuracion == null) CargarConfiguracion();

                if (Configuracion[Llave] != null) return Configuracion[Llave].Value;

                // A missing key returns an empty string unless validacion is set, in which case
                // the exception is logged and rethrown.
                if (validacion)
                {
                    throw new Exception("No se pudo leer la llave '" + Llave + "' en el archivo de configuración.");
                }

                return string.Empty;
            }
            catch (Exception excepcion)
            {
                excepcion.logExcepciones(MethodBase.GetCurrentMethod());
                throw;
            }
        }

        public void GuardarConfiguracion()
        {
            try
            {
                if (ArchivoConfig == null) CargarArchivoConfig();
                // Modified mode writes only the settings that changed.
                ArchivoConfig.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection(ArchivoConfig.AppSettings.SectionInformation.Name);
                // Clearing the cache makes the next read reload the saved file.
                CerrarArchivoConfig();
            }
            catch (Exception excepcion)
            {
                excepcion.logExcepciones(MethodBase.GetCurrentMethod());
                throw;
            }
        }
    }
}
