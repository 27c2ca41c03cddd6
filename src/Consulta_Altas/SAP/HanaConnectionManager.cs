using System;
using System.Configuration;
using System.Data;
using System.Data.Odbc;

namespace BelreVex
{
    /// <summary>
    /// ODBC connection to SAP Business One on HANA. The connection string is the appSetting
    /// HanaConnectionString and the company database name the appSetting HanaDataBase.
    /// OpenConnection hands out one shared connection per thread (closed by CloseConnection on that
    /// thread), so work running at once on several threads (BOOKERON's two sides at SNP) does not
    /// share one ODBC connection; OpenNewConnection a connection of the caller's own. Both return
    /// null when HANA cannot be reached.
    /// </summary>
    public static class HanaConnectionManager
    {
        private static readonly object _lock = new object();
        [ThreadStatic]
        private static OdbcConnection _connection;

        public static string dataBaseString
        {
            get { return (ConfigurationManager.AppSettings["HanaDataBase"] ?? string.Empty).Trim(); }
        }

        private static string ConnectionString
        {
            get { return (ConfigurationManager.AppSettings["HanaConnectionString"] ?? string.Empty).Trim(); }
        }

        public static OdbcConnection OpenConnection()
        {
            lock (_lock)
            {
                if (_connection != null && _connection.State == ConnectionState.Open)
                    return _connection;

                if (_connection != null)
                    _connection.Dispose();
                _connection = OpenNewConnection();
                return _connection;
            }
        }

        public static OdbcConnection OpenNewConnection()
        {
            OdbcConnection connection = null;
            try
            {
                connection = new OdbcConnection(ConnectionString);
                connection.Open();
                return connection;
            }
            catch (Exception ex)
            {
                Console.WriteLine("❌ Error al conectar a SAP HANA: " + ex.Message);
                if (connection != null)
                    connection.Dispose();
                return null;
            }
        }

        public static void CloseConnection()
        {
            lock (_lock)
            {
                if (_connection == null) return;
                try
                {
                    _connection.Close();
                    _connection.Dispose();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("⚠️ Error al cerrar la conexión SAP HANA: " + ex.Message);
                }
                _connection = null;
            }
        }
    }
}
