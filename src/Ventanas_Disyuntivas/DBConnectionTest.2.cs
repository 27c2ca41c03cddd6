/*
 * Declares an empty internal class with only a parameterless constructor.
 */
using MySql.Data.MySqlClient;

namespace BelreVex.Ventanas_Disyuntivas
{
    internal class DbConnectionTest
    {
        public DbConnectionTest()
        {
        }
    }
}
