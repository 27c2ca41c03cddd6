/*
 * Static MySQL data-access methods for paint models in ModeloPaint, part-number images in NoPaIMG,
 * PDF and cost columns of ModeloPaint, and read-only listings of Lineas and DefectoPaint. Each
 * method gets its own connection from the inherited ObtenerConexion, opens it, runs one SQL
 * command and disposes the connection before returning, so the methods share no state and need no
 * call order. Existence checks turn a COUNT(*) into a bool, write methods report success from the
 * affected-row count, and listings hand back a DataTable holding the whole result. ModeloPaintInfo
 * carries the first row found by the prefix lookup on part numbers.
 */
using Modelos;
using MySql.Data.MySqlClient;
using MySqlX.XDevAPI.Relational;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace BelreVex
{
    /// <summary>
    /// Every member is static; the only thing taken from Conexion is ObtenerConexion, called fresh
    /// in each method.
    /// </summary>
    public class ConsultaModeloPintura : Conexion
    {
        /// <summary>
        /// Matches NombreModelo exactly through a parameter, so the name is never spliced into the
        /// SQL text.
        /// </summary>
        public static bool Existe(string modelo)
        {
            string cadenaComando = "Select COUNT(*) from ModeloPaint where NombreModelo=@id";

            using (MySqlConnection conexion = ObtenerConexion())
            {
                conexion.Open();

                MySqlCommand comando = new MySqlCommand(cadenaComando, conexion);

                comando.Parameters.AddWithValue("@id", modelo);

                int count = Convert.ToInt32(comando.ExecuteScalar());

                // Any count other than zero returns true, so two rows with the same name also
                // count as existing.
                if (count == 0)
                {
                    return false;
                }
                else
                {
                    return true;
                }

            }
        }

        /// <summary>
        /// Holds the three text columns of the matched row; NumPart comes from numpart, not from
        /// numpartens, even when the match was made on numpartens.
        /// </summary>
        public class ModeloPaintInfo
        {
            public string NombreModelo { get; set; }
            public string Linea { get; set; }
            public string NumPart { get; set; }
        }

        /// <summary>
        /// Returns null at once when modeloInterno is blank, even if modeloCliente is filled, so a
        /// client number alone never starts a search. Otherwise it returns the first row whose
        /// numpartens or numpart starts with either value; for example modeloCliente "AB12" matches
        /// numpart "AB12-7". A '%' or '_' inside either value acts as a LIKE wildcard. With LIMIT 1
        /// and no ORDER BY, the query does not fix which row is returned when several match.
        /// </summary>
        public static ModeloPaintInfo ObtenerModeloPorNumPartEns(string modeloInterno, string modeloCliente)
        {
            if (string.IsNullOrWhiteSpace(modeloInterno))
                return null;

            using (MySqlConnection conexion = ObtenerConexion())
            {
                conexion.Open();

                string cadenaComando = @"
            SELECT 
                NombreModelo,
                Linea,
                numpart
            FROM ModeloPaint
            WHERE
            (
                (
                    @modeloCliente IS NOT NULL
                    AND (
                        numpartens LIKE CONCAT(@modeloCliente, '%')
                        OR numpart LIKE CONCAT(@modeloCliente, '%')
                    )
                )
                OR
                (
                    @modeloInterno IS NOT NULL
                    AND (
                        numpartens LIKE CONCAT(@modeloInterno, '%')
                        OR numpart LIKE CONCAT(@modeloInterno, '%')
                    )
                )
            )
            LIMIT 1;
        ";

                using (MySqlCommand comando = new MySqlCommand(cadenaComando, conexion))
                {
                    // A blank value becomes SQL NULL so its branch is switched off by the IS NOT
                    // NULL guard; passed as "" it would turn into LIKE '%' and match the first row
                    // of the table.
                    comando.Parameters.AddWithValue("@modeloCliente",
                        string.IsNullOrWhiteSpace(modeloCliente) ? null : modeloCliente);

                    // The guard at the top has already rejected a blank modeloInterno, so here the
                    // value is always passed through unchanged.
                    comando.Parameters.AddWithValue("@modeloInterno",
                        string.IsNullOrWhiteSpace(modeloInterno) ? null : modeloInterno);

                    using (MySqlDataReader leer = comando.ExecuteReader())
                    {
                        if (leer.Read())
                        {
                            return new ModeloPaintInfo
                            {
                                NombreModelo = leer["NombreModelo"]?.ToString(),
                                Linea = leer["Linea"]?.ToString(),
                                NumPart = leer["numpart"]?.ToString()
                            };
                        }
                    }
                }
            }

            // Reached only when no row matches either prefix.
            return null;
        }

        /// <summary>
        /// Exact match on NumParteClave in NoPaIMG; true for one or more rows.
        /// </summary>
        public static bool ExisteNum(string numParteClave)
        {
            string cadenaComando = "SELECT COUNT(*) FROM NoPaIMG WHERE NumParteClave = @numParteClave";

            using (MySqlConnection conexion = ObtenerConexion())
            {
                conexion.Open();

                MySqlCommand comando = new MySqlCommand(cadenaComando, conexion);
                comando.Parameters.AddWithValue("@numParteClave", numParteClave);

                int count = Convert.ToInt32(comando.ExecuteScalar());

                return count > 0;
            }
        }

        /// <summary>
        /// Writes only name, image and line; other ModeloPaint columns such as numpart and the PDF
        /// columns are left to their table defaults.
        /// </summary>
        public static bool Alta(string Modelo, byte[] imagen, string linea)
        {
            string cadenacomando = "INSERT INTO ModeloPaint (NombreModelo, Imagen, Linea) VALUES (@nombre, @imagen, @linea)";

            using (MySqlConnection conexion = ObtenerConexion())
            {
                conexion.Open();

                MySqlCommand comando = new MySqlCommand(cadenacomando, conexion);

                comando.Parameters.AddWithValue("@nombre", Modelo);

                // An empty array is handled like null and stored as SQL NULL, so this path never
                // saves a zero-length image.
                if (imagen == null || imagen.Length == 0)
                {
                    comando.Parameters.Add("@imagen", MySqlDbType.VarBinary).Value = DBNull.Value;
                }
                else
                {
                    comando.Parameters.AddWithValue("@imagen", imagen);
                }

                comando.Parameters.AddWithValue("@linea", linea);

                int r = comando.ExecuteNonQuery();
                if (r == 0)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Same lookup as the defect version: it selects only NombreModelo; ModeloPaint has no
        /// NumEtiquetas column.
        /// </summary>
        public static List<Mod> buscar(string Modelo)
        {
            // Returns one Mod per row whose NombreModelo equals the argument exactly, and an empty
            // list when none match.
            List<Mod> lista = new List<Mod>();
            string cadenacomando = "Select NombreModelo from ModeloPaint where NombreModelo=@id";

            using (MySqlConnection conexion = ObtenerConexion())
            {
                conexion.Open();

                MySqlCommand comando = new MySqlCommand(cadenacomando, conexion);

                comando.Parameters.AddWithValue("@id", Modelo);

                MySqlDataReader leer = comando.ExecuteReader();

                while (leer.Read())
                {
                    Mod modelito = new Mod();

                    // Only NomModelo is set, since the query selects no other column.
                    modelito.NomModelo = leer["NombreModelo"].ToString();

                    lista.Add(modelito);
                }
                leer.Close();
                conexion.Close();

                return lista;
            }
        }

        /// <summary>
        /// Modelo2 is the current name used to find the rows and Modelo the new name; Linea and the
        /// image are overwritten on every matched row. For example Modificar("A", "B", null, "L1")
        /// renames A to B and sets its image to NULL, so passing no image clears the stored one.
        /// </summary>
        public static bool Modificar(string Modelo2, string Modelo, byte[] imagen, string linea)
        {
            string cadenacomando = "Update ModeloPaint set NombreModelo=@nombre, imagen=@imagen, Linea=@linea where NombreModelo = @nombre2";

            using (MySqlConnection conexion = ObtenerConexion())
            {
                conexion.Open();

                MySqlCommand comando = new MySqlCommand(cadenacomando, conexion);

                comando.Parameters.AddWithValue("@nombre", Modelo);

                comando.Parameters.AddWithValue("@nombre2", Modelo2);

                if (imagen == null || imagen.Length == 0)
                {
                    comando.Parameters.Add("@imagen", MySqlDbType.VarBinary).Value = DBNull.Value;
                }
                else
                {
                    comando.Parameters.AddWithValue("@imagen", imagen);
                }

                comando.Parameters.AddWithValue("@linea", linea);

                int r = comando.ExecuteNonQuery();
                if (r == 0)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Deletes every row with that exact name and returns false when none existed.
        /// </summary>
        public static bool Baja(string Modelo)
        {
            string cadenacomando = "delete from ModeloPaint where NombreModelo = @nombre";

            using (MySqlConnection conexion = ObtenerConexion())
            {
                conexion.Open();

                MySqlCommand comando = new MySqlCommand(cadenacomando, conexion);

                comando.Parameters.AddWithValue("@nombre", Modelo);

                int r = comando.ExecuteNonQuery();
                if (r == 0)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Removes all NoPaIMG rows for the key; false means no row had it.
        /// </summary>
        public static bool BajaNum(string numParteClave)
        {
            string cadenaComando = "DELETE FROM NoPaIMG WHERE NumParteClave = @numParteClave";

            using (MySqlConnection conexion = ObtenerConexion())
            {
                conexion.Open();
                using (MySqlCommand comando = new MySqlCommand(cadenaComando, conexion))
                {
                    comando.Parameters.AddWithValue("@numParteClave", numParteClave);

                    int filasAfectadas = comando.ExecuteNonQuery();
                    return filasAfectadas > 0;
                }
            }
        }

        /// <summary>
        /// Unlike Alta, only null becomes SQL NULL here; an empty array is stored as a zero-length
        /// value.
        /// </summary>
        public static bool AltaNum(string numParteClave, byte[] imagen)
        {
            string cadenaComando = @"INSERT INTO NoPaIMG (NumParteClave, IMG) 
                   VALUES (@numParteClave, @img)";

            using (MySqlConnection conexion = ObtenerConexion())
            {
                conexion.Open();

                using (MySqlCommand comando = new MySqlCommand(cadenaComando, conexion))
                {
                    comando.Parameters.AddWithValue("@numParteClave", numParteClave);
                    comando.Parameters.AddWithValue("@img", imagen ?? (object)DBNull.Value);

                    int filasAfectadas = comando.ExecuteNonQuery();
                    return filasAfectadas > 0;
                }
            }
        }

        /// <summary>
        /// Changes only IMG on an existing key and returns false when the key is absent; it never
        /// inserts a row.
        /// </summary>
        public static bool ModificarNum(string numParteClave, byte[] imagen)
        {
            string cadenaComando = @"UPDATE NoPaIMG
                   SET IMG = @img
                   WHERE NumParteClave = @numParteClave";

            using (MySqlConnection conexion = ObtenerConexion())
            {
                conexion.Open();

                using (MySqlCommand comando = new MySqlCommand(cadenaComando, conexion))
                {
                    comando.Parameters.AddWithValue("@numParteClave", numParteClave);
                    comando.Parameters.AddWithValue("@img", imagen ?? (object)DBNull.Value);

                    int filasAfectadas = comando.ExecuteNonQuery();
                    return filasAfectadas > 0;
                }
            }
        }

        /// <summary>
        /// Loads every key together with its image blob into one table.
        /// </summary>
        public static DataTable GetNumPart()
        {
            string cadenaComando = "SELECT NumParteClave, IMG FROM NoPaIMG";
            DataTable dt = new DataTable();
            using (MySqlConnection conexion = ObtenerConexion())
            {
                conexion.Open();
                using (MySqlCommand comando = new MySqlCommand(cadenaComando, conexion))
                {
                    MySqlDataAdapter adapter = new MySqlDataAdapter(comando);
                    adapter.Fill(dt);
                }
            }
            return dt;
        }

        /// <summary>
        /// Returns numpart with the three document columns that AgregarPDF fills.
        /// </summary>
        public static DataTable GetDoc()
        {
            string cadenaComando = @"SELECT  numpart, TRES_Z  ,hoi , hoe  FROM ModeloPaint";

            DataTable dt = new DataTable();
            using (MySqlConnection conexion = ObtenerConexion())
            {
                conexion.Open();
                using (MySqlCommand comando = new MySqlCommand(cadenaComando, conexion))
                {
                    MySqlDataAdapter adapter = new MySqlDataAdapter(comando);
                    adapter.Fill(dt);
                }
            }
            return dt;
        }

        /// <summary>
        /// Writes the PDF bytes into one of the three document columns on every row with that
        /// numpart, returning false when no row has it.
        /// </summary>
        public static bool AgregarPDF(string numpart, string columna, byte[] pdfBytes)
        {
            // Columnas permitidas
            string[] columnasPermitidas = { "TRES_Z", "hoe", "hoi" };
            // A column name cannot be sent as a parameter, so it is checked against the fixed list
            // before going into the SQL text; the check is case-sensitive, so "HOE" throws
            // ArgumentException.
            if (!columnasPermitidas.Contains(columna))
                throw new ArgumentException("Columna no permitida");

            // Interpolation is reached only with one of the three listed names.
            string cadenaComando = $"UPDATE ModeloPaint SET {columna} = @pdf WHERE numpart = @numpart";

            using (MySqlConnection conexion = ObtenerConexion())
            {
                conexion.Open();
                using (MySqlCommand comando = new MySqlCommand(cadenaComando, conexion))
                {
                    comando.Parameters.Add("@pdf", MySqlDbType.Blob).Value = pdfBytes;
                    comando.Parameters.Add("@numpart", MySqlDbType.VarChar).Value = numpart;

                    int filasAfectadas = comando.ExecuteNonQuery();
                    return filasAfectadas > 0;
                }
            }
        }

        /// <summary>
        /// Lists cost with model name and part number for every ModeloPaint row.
        /// </summary>
        public static DataTable GetCosto()
        {
            string cadenaComando = "SELECT Costo, NombreModelo, numpart FROM ModeloPaint";
            DataTable dt = new DataTable();
            using (MySqlConnection conexion = ObtenerConexion())
            {
                conexion.Open();
                using (MySqlCommand comando = new MySqlCommand(cadenaComando, conexion))
                {
                    MySqlDataAdapter adapter = new MySqlDataAdapter(comando);
                    adapter.Fill(dt);
                }
            }
            return dt;
        }

        /// <summary>
        /// Selects every column, including the image blob, for all models.
        /// </summary>
        public static DataTable GetModelos()
        {
            MySqlConnection conn = ObtenerConexion();
            MySqlCommand cmd = new MySqlCommand();
            cmd.Connection = conn;
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.CommandText = "Select * from ModeloPaint";
            using (conn)
            {
                conn.Open();
                MySqlDataReader reader = cmd.ExecuteReader();
                DataTable dtbl = new DataTable();
                dtbl.Load(reader);
                return dtbl;
            }
        }

        /// <summary>
        /// Reads the Linea column of the separate Lineas table.
        /// </summary>
        public static DataTable GetLineas()
        {
            MySqlConnection conn = ObtenerConexion();
            MySqlCommand cmd = new MySqlCommand();
            cmd.Connection = conn;
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.CommandText = "SELECT Linea FROM Lineas";
            using (conn)
            {
                conn.Open();
                MySqlDataReader reader = cmd.ExecuteReader();
                DataTable dtbl = new DataTable();
                dtbl.Load(reader);
                return dtbl;
            }
        }

        /// <summary>
        /// Runs the same query as Consultadefectos.GetDefectos.
        /// </summary>
        public static DataTable GetDefectos()
        {
            MySqlConnection conn = ObtenerConexion();
            MySqlCommand cmd = new MySqlCommand();
            cmd.Connection = conn;
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.CommandText = "Select * from DefectoPaint";
            using (conn)
            {
                conn.Open();
                MySqlDataReader reader = cmd.ExecuteReader();
                DataTable dtbl = new DataTable();
                dtbl.Load(reader);
                return dtbl;
            }
        }
    }
}
