using Generico;
using MySql.Data.MySqlClient;

namespace BelreVex
{
    /// <summary>
    /// Factory for the WMS MySQL connection; the connection is returned unopened.
    /// </summary>
    public class ConexionWMS
    {
        public static MySqlConnection ObtenerConexionWMS()
        {
            MySqlConnection conn = new MySqlConnection
            {
                // P O O L I N G
                ConnectionString = "Server=10.120.231.31" + ";" +
                                    "Port=3306;" +
                                    "Database=WMS;" +
                                    "Uid=DB_USER_PLACEHOLDER;" +
                                    "Pwd=DB_PASSWORD_PLACEHOLDER;" +
                                    "Pooling=true;" +
                                    "Max Pool Size=100;" +
                                    "Connect Timeout=30;" +
                                    "SslMode=None;"
            };
            return conn;
        }
    }
}
