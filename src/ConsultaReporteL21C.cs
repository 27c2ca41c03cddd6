/*
 * Saves one Traspaleo row with part, description, date, time, operator and OK total inside a MySQL
 * transaction, returning whether it committed. Any exception after the transaction starts is
 * written to the console and rolled back instead of rethrown.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;

namespace BelreVex
{
    public class ConsultaReporteL21C : Conexion
    {
        /// <summary>
        /// Returns true only after Commit; a failure while opening the connection happens outside
        /// the try and propagates, while later errors become false.
        /// </summary>
        public static bool Alta(string numParte, string descripcion, string fecha, string hora, string operador,
                              int totalOk, Dictionary<string, int> defectos)
        {
            bool exito = false;

            string sqlReporte = @"INSERT INTO Traspaleo (Descripcion, numpart, fecha, hora, operador, TotalOK)
                            VALUES (@Descripcion, @NumPart, @Fecha, @Hora, @Operador, @TotalOK);";

            using (var conn = Conexion.ObtenerConexion())
            {
                conn.Open();
                using (var transaction = conn.BeginTransaction())
                {
                    try
                    {
                        int reporteId;
                        using (var cmd = new MySqlCommand(sqlReporte, conn, transaction))
                        {
                            cmd.Parameters.AddWithValue("@Descripcion", descripcion);
                            cmd.Parameters.AddWithValue("@NumPart", numParte);
                            cmd.Parameters.AddWithValue("@Fecha", fecha);
                            cmd.Parameters.AddWithValue("@Hora", hora);
                            cmd.Parameters.AddWithValue("@Operador", operador);
                            cmd.Parameters.AddWithValue("@TotalOK", totalOk);
                            cmd.ExecuteNonQuery();
                            // LastInsertedId holds the new row's auto-increment key as a long and
                            // is narrowed to int here.
                            reporteId = (int)cmd.LastInsertedId;
                        }

                        transaction.Commit();
                        exito = true;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error en QA Alta: " + ex.Message);
                        // Rollback discards the insert, so a failed call leaves no row behind.
                        transaction.Rollback();
                    }
                }
            }

            return exito;
        }
    }
}
