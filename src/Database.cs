/*
 * Shares one MySQL connection, built from the "MySQLConnection" config string, until
 * CloseConnection disposes it and drops the reference.
 */
using System.Configuration;
using MySql.Data.MySqlClient;

public static class Database
{
    private static MySqlConnection _connection;

    public static MySqlConnection GetConnection()
    {
        // Only a missing or Closed connection is replaced. An Open or Broken one is returned as
        // is, and nothing here opens it.
        if (_connection == null || _connection.State == System.Data.ConnectionState.Closed)
        {
            string connectionString = ConfigurationManager.ConnectionStrings["MySQLConnection"].ConnectionString;
            _connection = new MySqlConnection(connectionString);
        }
        return _connection;
    }

    public static void CloseConnection()
    {
        if (_connection != null && _connection.State == System.Data.ConnectionState.Open)
        {
            _connection.Close();
            _connection.Dispose();
            _connection = null;
        }
    }
}
