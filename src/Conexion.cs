using MySql.Data.MySqlClient;

namespace BelreVex {
    public class Conexion {
        /// <summary>
        /// Returns a new, unopened connection on each call; the caller opens and disposes it. The
        /// pool holds at most 5 connections.
        /// </summary>
        public static MySqlConnection ObtenerConexion()
        {
            string conexion = "Server=10.120.231.31;Port=3306;Database=trazabilidad;Uid=<DB_USER>;Pwd=<DB_PASSWORD>;Pooling=true;Min Pool Size=0;Max Pool Size=5;Connection Lifetime=60;Connect Timeout=30;Default Command Timeout=60;SslMode=Preferred;";
            MySqlConnection Conectar = new MySqlConnection(conexion);

            return Conectar;
        }

    }
}
