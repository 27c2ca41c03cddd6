/*
 * Wraps the user and painter queries of the application over two stores: a MySQL server, reached
 * through the inherited ObtenerConexion, and a local SQLite file at Program.dbPath. Alta,
 * Modificar, Baja, Encontrar and the painter methods read and write MySQL directly, while Existe
 * and buscar only read the SQLite copy of Usuarios. SincronizarUsuarios is the only code that
 * fills that copy, so a user added, changed or removed in MySQL is seen by Existe and buscar only
 * after it runs. Each method opens its own connection and closes it before returning.
 */
using MySql.Data.MySqlClient;
using System;
using System.Data;
using System.Data.SQLite;
using System.Linq;

namespace BelreVex
{
    public class ConsultaUsuarios : Conexion
    {

        /// <summary>
        /// Checks the local SQLite copy, not MySQL, so a user just added with Alta reads as missing
        /// until SincronizarUsuarios has run. COUNT(*) always yields one row, so the scalar is
        /// never null and any count above zero means true.
        /// </summary>
        public static bool Existe(string nomina)
        {
            string connectionString = $"Data Source={Program.dbPath};Version=3;";
            string query = "SELECT COUNT(*) FROM Usuarios WHERE Nomina = @id";

            using (var connection = new SQLiteConnection(connectionString))
            {
                connection.Open();
                using (var comand = new SQLiteCommand(query, connection))
                {
                    comand.Parameters.AddWithValue("@id", nomina);
                    int ex = Convert.ToInt32(comand.ExecuteScalar());
                    return ex > 0;
                }
            }
        }
        /// <summary>
        /// Unlike Existe, this asks the MySQL server. An exception from the driver is not caught
        /// here and reaches the caller.
        /// </summary>
        public static bool ExistePintor(string nombre)
        {
            string query = "SELECT COUNT(*) FROM Pintores WHERE Nombre = @nombre";
            using (MySqlConnection con = ObtenerConexion())
            {
                con.Open();
                using (MySqlCommand cmd = new MySqlCommand(query, con))
                {
                    cmd.Parameters.AddWithValue("@nombre",nombre);
                    int ex = Convert.ToInt32(cmd.ExecuteScalar());
                    return ex > 0;
                }
            }
        }


        /// <summary>
        /// ExecuteScalar returns null when no row matches, which becomes a null result. If several
        /// rows share the Nomina, the Nombre of the first row returned is used.
        /// </summary>
        public static string Encontrar(string nomina)
        {
            string query = "SELECT Nombre FROM Usuarios WHERE Nomina = @id";
            using (MySqlConnection con =  ObtenerConexion())
            {
                con.Open();
                using(MySqlCommand comand = new MySqlCommand(query,con))
                {
                    comand.Parameters.AddWithValue("@id",nomina);
                    object result = comand.ExecuteScalar();
                    if (result == null) return null;
                    // A NULL Nombre column arrives as DBNull, whose ToString gives an empty
                    // string, so a found user with no name returns "" rather than null.
                    return result.ToString();
                }
            }
        }

        /// <summary>
        /// Inserts into MySQL only, and the local copy is not touched. There is no catch, so a
        /// duplicate key or a connection failure surfaces as a MySqlException to the caller rather
        /// than as false.
        /// </summary>
        public static bool Alta(string Nomina, string Nombre, string tipoUsuario)
        {
            string query = @"INSERT INTO Usuarios (Nomina, Nombre, TipoUsuario)
                   VALUES (@id, @nombre, @TipoUsuario);";

            using (MySqlConnection con = ObtenerConexion())
            {
                con.Open();
                using (MySqlCommand comand = new MySqlCommand(query, con))
                {

                    comand.Parameters.AddWithValue("@id", Nomina);
                    comand.Parameters.AddWithValue("@nombre", Nombre);
                    comand.Parameters.AddWithValue("@TipoUsuario", tipoUsuario);

                    int rows = comand.ExecuteNonQuery();
                    if (rows > 0) return true;
                    return false;
                }
            }

        }

        /// <summary>
        /// Load copies every row into the DataTable before the using block disposes the connection,
        /// so the returned table stays readable after the method ends. Its columns are whatever
        /// SELECT * returns for Pintores.
        /// </summary>
        public static DataTable GetPintores()
        {
            MySqlConnection con = ObtenerConexion();
            MySqlCommand comand = new MySqlCommand();
            comand.Connection = con;
            comand.CommandType = CommandType.Text;
            comand.CommandText = "Select * from Pintores";
            using (con)
            {
                con.Open();
                MySqlDataReader reader = comand.ExecuteReader();
                DataTable table = new DataTable();
                table.Load(reader);
                return table;
            }
        }
        /// <summary>
        /// Any exception is turned into a message box and false, so a caller cannot tell a failed
        /// insert from a connection error by the return value alone.
        /// </summary>
        public static bool Altapintor(string Nombre)
        {
            string query = "INSERT INTO Pintores (Nombre) VALUES (@nombre)";
            MySqlConnection con = ObtenerConexion();
            try
            {
                using (con)
                {
                    con.Open();
                    using (MySqlCommand comand = new MySqlCommand(query, con))
                    {
                        comand.Parameters.AddWithValue("@nombre", Nombre);
                        int rows = comand.ExecuteNonQuery();
                        if (rows > 0) return true;
                        return false;
                    }
                }
            }
            catch (MySqlException ex)
            {
                System.Windows.Forms.MessageBox.Show(
                        "Hubo un problema al conectar con la base de datos. Por favor, verifique que el servidor esté disponible y las credenciales sean correctas.\n\nDetalles técnicos: " + ex.Message,
                        "Error de Conexión",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Error
                    );
                return false;
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(
                 "Ocurrió un error inesperado:\n" + ex.Message,
                 "Error",
                 System.Windows.Forms.MessageBoxButtons.OK,
                 System.Windows.Forms.MessageBoxIcon.Error
             );
                return false;
            }
        }

        /// <summary>
        /// Rows are matched by the old name, so every painter with that exact Nombre is renamed.
        /// When none match, the update affects zero rows and the method returns false without
        /// showing a message.
        /// </summary>
        public static bool EditarPintor(string Nombre, string NuevoNombre)
        {
            string query = "UPDATE Pintores SET Nombre = @nombreNuevo WHERE Nombre = @nombre";
            MySqlConnection con = ObtenerConexion();
            try
            {
                using (con)
                {
                    con.Open();
                    using (MySqlCommand comand = new MySqlCommand(query, con))
                    {
                        comand.Parameters.AddWithValue("@nombreNuevo", NuevoNombre);
                        comand.Parameters.AddWithValue("@nombre", Nombre);
                        int rows = comand.ExecuteNonQuery();
                        if (rows > 0) return true;
                        return false;
                    }
                }
            }
            catch (MySqlException ex)
            {
                System.Windows.Forms.MessageBox.Show(
                        "Hubo un problema al conectar con la base de datos. Por favor, verifique que el servidor esté disponible y las credenciales sean correctas.\n\nDetalles técnicos: " + ex.Message,
                        "Error de Conexión",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Error
                    );
                return false;
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(
                 "Ocurrió un error inesperado:\n" + ex.Message,
                 "Error",
                 System.Windows.Forms.MessageBoxButtons.OK,
                 System.Windows.Forms.MessageBoxIcon.Error
             );
                return false;
            }
        }

        /// <summary>
        /// Makes the SQLite Usuarios table mirror the MySQL one. It upserts every MySQL row, then
        /// deletes local rows whose Nomina was not seen. Failures are only written to the console,
        /// and nothing is returned, so callers get no signal either way.
        /// </summary>
        public static void SincronizarUsuarios()
        {
            string sqlitePath = $"Data Source={Program.dbPath};Version=3;";

            try
            {
                using (var mysqlCon = ObtenerConexion())
                {
                    mysqlCon.Open();

                    string selectUsuarios = "SELECT Nomina, Nombre, TipoUsuario FROM Usuarios";

                    // The MySQL reader stays open while writes go to the separate SQLite
                    // connection. The rows are streamed one at a time, not loaded into memory
                    // first.
                    using (var cmdMySQL = new MySqlCommand(selectUsuarios, mysqlCon))
                    using (var reader = cmdMySQL.ExecuteReader())
                    using (var sqliteConnection = new SQLiteConnection(sqlitePath))
                    {
                        sqliteConnection.Open();

                        // Upserts and the delete share one transaction. If any step throws, the
                        // transaction is disposed without Commit and rolled back, so the local
                        // table is never left half synchronized.
                        using (var transaction = sqliteConnection.BeginTransaction())
                        {
                            // Collects each Nomina read from MySQL so that the delete below can
                            // keep exactly those rows.
                            var nominasSincronizadas = new System.Collections.Generic.List<string>();

                            while (reader.Read())
                            {
                                string nomina = reader["Nomina"].ToString();
                                string nombre = reader["Nombre"].ToString();
                                string tipoUsuario = reader["TipoUsuario"].ToString();

                                nominasSincronizadas.Add(nomina);

                                // ON CONFLICT(Nomina) needs a unique or primary key constraint on
                                // Nomina in the SQLite table, or SQLite rejects the statement. An
                                // existing row keeps its Nomina and takes the new Nombre and
                                // TipoUsuario.
                                string insertUpdateUsuario = @"
                            INSERT INTO Usuarios (Nomina, Nombre, TipoUsuario) 
                            VALUES (@Nomina, @Nombre, @TipoUsuario)
                            ON CONFLICT(Nomina) DO UPDATE SET 
                                Nombre = excluded.Nombre,
                                TipoUsuario = excluded.TipoUsuario;";

                                using (var cmdSQLite = new SQLiteCommand(insertUpdateUsuario, sqliteConnection))
                                {
                                    cmdSQLite.Parameters.AddWithValue("@Nomina", nomina);
                                    cmdSQLite.Parameters.AddWithValue("@Nombre", nombre);
                                    cmdSQLite.Parameters.AddWithValue("@TipoUsuario", tipoUsuario);
                                    cmdSQLite.ExecuteNonQuery();
                                }
                            }

                            // Values are inlined as quoted literals with single quotes doubled.
                            // For example, O'Neil becomes 'O''Neil'. When MySQL returns no rows,
                            // the list is empty and the clause becomes NOT IN (), which SQLite
                            // accepts and which matches every row, so all local users are deleted.
                            string deleteStaleUsers = "DELETE FROM Usuarios WHERE Nomina NOT IN (" +
                                string.Join(",", nominasSincronizadas.Select(n => $"'{n.Replace("'", "''")}'")) + ")";

                            using (var cmdDelete = new SQLiteCommand(deleteStaleUsers, sqliteConnection))
                            {
                                cmdDelete.ExecuteNonQuery();
                            }

                            transaction.Commit();
                        }
                    }
                }

                Console.WriteLine("Usuarios sincronizados correctamente.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error al sincronizar usuarios: " + ex.Message);
            }
        }


        /// <summary>
        /// Reads from the local SQLite copy. No match gives an empty list, while a SQLite or other
        /// error shows a message box and gives null, so callers must check for null before using
        /// the result.
        /// </summary>
        public static System.Collections.Generic.List<Usuarios.Us> buscar(string Nomina)
        {
            System.Collections.Generic.List<Usuarios.Us> usuarios = new System.Collections.Generic.List<Usuarios.Us>();
            string connectionString = $"Data Source={Program.dbPath};Version=3;";
            string query = "SELECT Nomina, Nombre, TipoUsuario FROM Usuarios WHERE Nomina = @id";

            try
            {
                using (var connection = new System.Data.SQLite.SQLiteConnection(connectionString))
                {
                    connection.Open();
                    using (var command = new System.Data.SQLite.SQLiteCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@id", Nomina);
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                Usuarios.Us user = new Usuarios.Us
                                {
                                    Nomina = reader["Nomina"].ToString(),
                                    Nombre = reader["Nombre"].ToString(),
                                    tipoUsuario = reader["TipoUsuario"].ToString()
                                };
                                usuarios.Add(user);
                            }
                        }
                    }
                }
            }
            catch (System.Data.SQLite.SQLiteException ex)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Error en la consulta SQLite: " + ex.Message,
                    "Error de Base de Datos",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error
                );
                return null;
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Error inesperado: " + ex.Message,
                    "Error",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error
                );
                return null;
            }
            return usuarios;
        }

        /// <summary>
        /// Updates MySQL only. Returns false when no row has that Nomina, and any driver exception
        /// reaches the caller.
        /// </summary>
        public static bool Modificar(string Nomina, string Nombre, string tipoUsuario)
        {
            string query = "Update Usuarios set Nombre=@nombre,TipoUsuario=@tipo where Nomina=@id";
            MySqlConnection con = ObtenerConexion();
            using (con)
            {
                con.Open();
                MySqlCommand comand = new MySqlCommand(query, con);
                comand.Parameters.AddWithValue("@id", Nomina);
                comand.Parameters.AddWithValue("@nombre", Nombre);
                comand.Parameters.AddWithValue("@tipo", tipoUsuario);

                int rowsAf = Convert.ToInt32(comand.ExecuteNonQuery());
                if (rowsAf == 0) return false;
                return true;
            }

        }
        /// <summary>
        /// Deletes from MySQL only. The local SQLite row stays until SincronizarUsuarios removes
        /// it, so Existe and buscar still find the user meanwhile.
        /// </summary>
        public static bool Baja(string nomina)
        {
            string query = "delete from Usuarios where Nomina = @nomina";
            MySqlConnection con = ObtenerConexion();
            using (con)
            {
                con.Open();
                MySqlCommand comand = new MySqlCommand(query, con);
                comand.Parameters.AddWithValue("@nomina", nomina);
                int rowsAf = Convert.ToInt32(comand.ExecuteNonQuery());
                if (rowsAf == 0) return false;
                return true;
            }

        }
        /// <summary>
        /// Same pattern as GetPintores. All Usuarios rows from MySQL are loaded into a DataTable
        /// that outlives the connection.
        /// </summary>
        public static DataTable GetUsuarios()
        {
            MySqlConnection con = ObtenerConexion();
            MySqlCommand comand = new MySqlCommand();
            comand.Connection = con;
            comand.CommandType = CommandType.Text;
            comand.CommandText = "Select * from Usuarios";
            using (con)
            {
                con.Open();
                MySqlDataReader reader = comand.ExecuteReader();
                DataTable table = new DataTable();
                table.Load(reader);
                return table;
            }
        }
        /// <summary>
        /// Deletes every painter whose Nombre matches exactly. Returns false when none does, and
        /// exceptions are not caught.
        /// </summary>
        public static bool Bajapintor(string nombre)
        {
            string query = "delete from Pintores where Nombre = @Nombre";
            MySqlConnection con = ObtenerConexion();
            using (con)
            {
                con.Open();
                MySqlCommand comand = new MySqlCommand(query, con);
                comand.Parameters.AddWithValue("@Nombre", nombre);
                int rowsAf = Convert.ToInt32(comand.ExecuteNonQuery());
                if (rowsAf == 0) return false;
                return true;
            }

        }
    }


}
