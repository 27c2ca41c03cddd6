/*
 * Creates a new, unopened SQL Server connection to the PiezasTrazabilidad catalog on each call,
 * and the caller must open and dispose it.
 */
using System.Data.SqlClient;

namespace BelreVex
{
    public class ConexionPiezas
    {
        public static SqlConnection ObtenerConexionPiezas()
        {
            SqlConnection conn = new SqlConnection
            {
                ConnectionString = "Data Source= 172.22.10.97\\SQLEXPRESS; Initial Catalog=PiezasTrazabilidad; User ID=user; Password=DB_PASSWORD_PLACEHOLDER;Pooling=true;Max Pool Size=100; Connect Timeout=4;"
            };
            return conn;
        }
    }
}
