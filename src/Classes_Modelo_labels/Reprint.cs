using System;
using MySql.Data.MySqlClient;

namespace BelreVex.Classes_Modelo_labels
{
    /// <summary>
    /// Record of the release/box labels reprinted with a supervisor's authorization (table
    /// Reimpresiones).
    /// </summary>
    internal static class Reprint
    {
        /// <summary>
        /// Inserts one reprint. Returns ok with the new id, or false with the error text; it never
        /// throws.
        /// </summary>
        public static (bool ok, long id, string error) InsertReimpresion(string numeroParte, string ran,
            string serialNumber, string fecha, string hora, string estacion, string nomina)
        {
            try
            {
                using (MySqlConnection connection = Conexion.ObtenerConexion())
                using (MySqlCommand command = new MySqlCommand(@"
INSERT INTO Reimpresiones (numero_parte, ran, serial_number, fecha, hora, estacion, nomina)
VALUES (@numero_parte, @ran, @serial_number, @fecha, @hora, @estacion, @nomina);", connection))
                {
                    command.Parameters.AddWithValue("@numero_parte", numeroParte);
                    command.Parameters.AddWithValue("@ran", ran);
                    command.Parameters.AddWithValue("@serial_number", serialNumber);
                    command.Parameters.AddWithValue("@fecha", fecha);
                    command.Parameters.AddWithValue("@hora", hora);
                    command.Parameters.AddWithValue("@estacion", estacion);
                    command.Parameters.AddWithValue("@nomina", nomina);
                    connection.Open();
                    command.ExecuteNonQuery();
                    return (true, command.LastInsertedId, null);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[REIMPRESION] No se pudo registrar: " + ex.Message);
                return (false, 0, ex.Message);
            }
        }
    }
}
