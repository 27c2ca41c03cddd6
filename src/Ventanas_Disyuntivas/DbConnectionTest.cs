/*
 * Declares an internal class whose only member is an empty parameterless constructor.
 */
using MySql.Data.MySqlClient;

namespace BelreVex.Ventanas_Disyuntivas
{
    internal class DbConnectionTest
    {
        public DbConnectionTest() { }
    }
}
