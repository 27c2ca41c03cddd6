/*
 * Creates a new, unopened MySQL connection from the WMSConnection entry of the application
 * configuration, and a missing entry makes the call throw.
 */
using Generico;
using MySql.Data.MySqlClient;

namespace BelreVex
{
    public class ConexionWMS
    {
        public static MySqlConnection ObtenerConexionWMS()
        {
            MySqlConnection conn = new MySqlConnection
            {
                // P O O L I N G
                ConnectionString = System.Configuration.ConfigurationManager.ConnectionStrings["WMSConnection"].ConnectionString
            };
            return conn;
        }
    }
}
