/*
 * Static MySQL data-access methods for the DefectoPaint table, all keyed by the NombreDefecto text
 * column: existence check, insert, exact-name search, rename, delete and full listing. Each method
 * gets its own connection from the inherited ObtenerConexion, opens it, runs one SQL command and
 * disposes it, so no state is shared and calls may come in any order. Names are always compared
 * exactly through parameters, and write methods report success from the affected-row count.
 */
using Modelos;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;

namespace BelreVex
{
    /// <summary>
    /// All members are static and use only ObtenerConexion from the base class.
    /// </summary>
    public class Consultadefectos : Conexion
    {
        /// <summary>
        /// The argument is compared to NombreDefecto; any count above zero, duplicates included,
        /// returns true.
        /// </summary>
        public static bool Existe(string modelo)
        {
            string cadenaComando = "SELECT COUNT(*) FROM DefectoPaint WHERE NombreDefecto = @id";
            using (MySqlConnection conexion = ObtenerConexion())
            {
                conexion.Open();

                using (MySqlCommand comando = new MySqlCommand(cadenaComando, conexion))
                {
                    comando.Parameters.AddWithValue("@id", modelo);
                    int count = Convert.ToInt32(comando.ExecuteScalar());
                    return count > 0;
                }
            }
        }

        /// <summary>
        /// Inserts only the name column.
        /// </summary>
        public static bool Alta(string Modelo)
        {
            string cadenacomando = "INSERT INTO DefectoPaint (NombreDefecto) VALUES (@nombre)";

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
        /// Reuses Mod for defect names: NomModelo receives NombreDefecto, and the list is empty
        /// when no name matches.
        /// </summary>
        public static List<Mod> buscar(string Modelo)
        {
            List<Mod> lista = new List<Mod>();
            string cadenacomando = "Select NombreDefecto from DefectoPaint where NombreDefecto=@id";

            using (MySqlConnection conexion = ObtenerConexion())
            {
                conexion.Open();

                MySqlCommand comando = new MySqlCommand(cadenacomando, conexion);

                comando.Parameters.AddWithValue("@id", Modelo);

                MySqlDataReader leer = comando.ExecuteReader();

                while (leer.Read())
                {
                    Mod modelito = new Mod();

                    modelito.NomModelo = leer["NombreDefecto"].ToString();

                    // The query selects only NombreDefecto, so Etiqueta stays null.

                    lista.Add(modelito);
                }
                leer.Close();
                conexion.Close();

                return lista;
            }
        }

        /// <summary>
        /// Modelo2 is the current defect name and Modelo the new one; Modificar("Raya", "Rayon")
        /// renames every row named "Raya" and returns false if none existed.
        /// </summary>
        public static bool Modificar(string Modelo2, string Modelo)
        {
            string cadenacomando = "Update DefectoPaint set NombreDefecto=@nombre where NombreDefecto = @nombre2";

            using (MySqlConnection conexion = ObtenerConexion())
            {
                conexion.Open();

                MySqlCommand comando = new MySqlCommand(cadenacomando, conexion);

                comando.Parameters.AddWithValue("@nombre", Modelo);

                comando.Parameters.AddWithValue("@nombre2", Modelo2);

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
        /// Deletes all rows with that exact name; false when none were found.
        /// </summary>
        public static bool Baja(string Modelo)
        {
            string cadenacomando = "delete from DefectoPaint where NombreDefecto = @nombre";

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
        /// Reader, command and connection are each disposed by their using blocks once Load has
        /// copied the rows.
        /// </summary>
        public static DataTable GetDefectos()
        {
            using (MySqlConnection conn = ObtenerConexion())
            {
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand("SELECT * FROM DefectoPaint", conn))
                using (MySqlDataReader reader = cmd.ExecuteReader())
                {
                    DataTable dt = new DataTable();
                    dt.Load(reader);
                    return dt;
                }
            }
        }
    }
}
