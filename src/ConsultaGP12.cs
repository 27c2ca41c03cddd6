/*
 * Declares ConsultaGP12, a Conexion subclass that adds no members of its own.
 */
using MySql.Data.MySqlClient;

namespace BelreVex
{
    public class ConsultaGP12 : Conexion
    {
    }
}
