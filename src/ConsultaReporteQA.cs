/*
 * Stores one QA report in reporteQA and its defect counts in reporteQA_Defectos as a single MySQL
 * transaction, returning whether it committed. The report row is inserted first, its
 * auto-increment id is read back, and that id is written into every defect row, so both tables
 * succeed or fail together.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;

namespace BelreVex
{
    public class ConsultaReporteQA : Conexion
    {
        /// <summary>
        /// Errors after the transaction starts are logged to the console and rolled back, giving
        /// false; a failure to open the connection is not caught and propagates.
        /// </summary>
        public static bool Alta(string numParte, string descripcion, string fecha, string hora, string operador,
                              int totalOk, Dictionary<string, int> defectos)
        {
            bool exito = false;
            
            string sqlReporte = @"INSERT INTO reporteQA (Descripcion, numpart, fecha, hora, operador, TotalOK)
                            VALUES (@Descripcion, @NumPart, @Fecha, @Hora, @Operador, @TotalOK);";

            string sqlDefecto = @"INSERT INTO reporteQA_Defectos (reporte_id, TipoDefecto, CantidadDefecto)
                            VALUES (@ReporteId, @TipoDefecto, @CantidadDefecto);";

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
                            // LastInsertedId gives the new reporteQA key as a long, narrowed to
                            // int for the defect rows.
                            reporteId = (int)cmd.LastInsertedId;
                        }

                        // The parameters are typed once and only their values change per defect,
                        // reusing the same command for every insert.
                        using (var cmd = new MySqlCommand(sqlDefecto, conn, transaction))
                        {
                            cmd.Parameters.Add("@ReporteId", MySqlDbType.Int32);
                            cmd.Parameters.Add("@TipoDefecto", MySqlDbType.VarChar);
                            cmd.Parameters.Add("@CantidadDefecto", MySqlDbType.Int32);

                            foreach (var defecto in defectos)
                            {
                                // Only positive counts are stored; for {X:3, Y:0} just one defect
                                // row, (id, X, 3), is written.
                                if (defecto.Value > 0)
                                {
                                    cmd.Parameters["@ReporteId"].Value = reporteId;
                                    cmd.Parameters["@TipoDefecto"].Value = defecto.Key;
                                    cmd.Parameters["@CantidadDefecto"].Value = defecto.Value;
                                    cmd.ExecuteNonQuery();
                                }
                            }
                        }

                        transaction.Commit();
                        exito = true;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error en QA Alta: " + ex.Message);
                        // Rollback undoes the report row too, so a failed defect insert leaves no
                        // report without its defects.
                        transaction.Rollback();
                    }
                }
            }

            return exito;
        }
    }
}
