/*
 * Builds a new MySQL connection from the "MySQLConnection" configuration entry. The connection is
 * not opened here, and the caller owns opening and disposing it.
 */
using System.Configuration;
using MySql.Data.MySqlClient;

namespace BelreVex {
    public class Conexion {
        public static MySqlConnection ObtenerConexion()
        {
            string conexion = ConfigurationManager.ConnectionStrings["MySQLConnection"].ConnectionString;
            return new MySqlConnection(conexion);
        }

    }
}
