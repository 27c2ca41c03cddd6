/*
 * Persists paint-line inspection reports to MySQL and manages a local SQLite backup file. Alta
 * writes one ReportePaint row, takes its auto-increment id and, in the same transaction, writes
 * one Reporte_DefectoPaint row per defect with a positive count, so a report and its defects are
 * stored together or not at all. AltaTR_Detalle writes a single ReportePaintTR row without a
 * transaction, and Eliminar empties both paint tables and resets their counters. CrearBDLocal and
 * ObtenerConexionSQLite both point at the file path built by ObtenerRutaBD.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using System.Data.SQLite;
using System.IO;
using System.Windows.Forms;


namespace BelreVex
{
    public class ConsultaReportePintura : Conexion
    {

        /// <summary>
        /// Returns true only once the commit succeeds; failures after the transaction starts are
        /// caught, logged to the console and turned into false, while an error opening the
        /// connection propagates. Example: defectos {A:2, B:0, C:1} with a new report id 15 yields
        /// one ReportePaint row and two defect rows, (15,A,2) and (15,C,1).
        /// </summary>
        public static bool Alta(string codPieza, string fecha, string hora, int ng, int ok,
                         string lineaPintura, int total, Dictionary<string, int> defectos,
                         string nomina, DateTime fechar, string PINTOR)
        {
            bool exito = false;

            string sqlReporte = "INSERT INTO ReportePaint (CodPieza, Fecha, Hora, NG, OK, Linea, Total, nomina, fechapintado, NombrePintor) VALUES (@CodPieza, @Fecha, @Hora, @NG, @OK, @LineaPintura, @Total, @nomina, @fecharevi, @pintor);";

            // reporte_id ties each defect row to the ReportePaint row inserted first in this
            // method.
            string sqlDefecto = "INSERT INTO Reporte_DefectoPaint (reporte_id, TipoDefecto, CantidadDefecto) VALUES (@reporte_id, @TipoDefecto, @CantidadDefecto);";

            using (var conn = ObtenerConexion())
            {
                conn.Open();
                using (var transaction = conn.BeginTransaction())
                {
                    try
                    {
                        int reporteId;

                        // Insertar reporte principal
                        using (var cmd = new MySqlCommand(sqlReporte, conn, transaction))
                        {
                            cmd.Parameters.AddWithValue("@CodPieza", codPieza);
                            cmd.Parameters.AddWithValue("@Fecha", fecha);
                            cmd.Parameters.AddWithValue("@Hora", hora);
                            cmd.Parameters.AddWithValue("@NG", ng);
                            cmd.Parameters.AddWithValue("@OK", ok);
                            cmd.Parameters.AddWithValue("@LineaPintura", lineaPintura);
                            cmd.Parameters.AddWithValue("@Total", total);
                            cmd.Parameters.AddWithValue("@nomina", nomina);
                            // ✅ fecha trazabilidad
                            cmd.Parameters.AddWithValue("@fecharevi", fechar);
                            // A null painter name is stored as SQL NULL; an empty string is stored
                            // as is.
                            cmd.Parameters.AddWithValue("@pintor", PINTOR != null ? (object)PINTOR : DBNull.Value);
                            cmd.ExecuteNonQuery();
                            // LastInsertedId is the auto-increment key of the row just inserted,
                            // read as a long and narrowed to int; defect rows need it, so a
                            // non-positive value aborts the whole transaction by throwing into the
                            // catch below.
                            reporteId = (int)cmd.LastInsertedId;

                            if (reporteId > 0)
                            {
                                Console.WriteLine($"Reporte insertado con ID: {reporteId}");
                            }
                            else
                            {
                                throw new Exception("No se pudo obtener el ID insertado.");
                            }
                        }

                        // Insertar defectos
                        using (var cmd = new MySqlCommand(sqlDefecto, conn, transaction))
                        {
                            // Parameters are declared once with fixed types and only their values
                            // change per loop pass, so one command serves every defect row.
                            cmd.Parameters.Add("@reporte_id", MySqlDbType.Int32);
                            cmd.Parameters.Add("@TipoDefecto", MySqlDbType.VarString);
                            cmd.Parameters.Add("@CantidadDefecto", MySqlDbType.Int32);

                            foreach (var defecto in defectos)
                            {
                                // Defects with zero or negative counts are skipped; if none
                                // remain, only the report row is committed.
                                if (defecto.Value > 0)
                                {
                                    cmd.Parameters["@reporte_id"].Value = reporteId;
                                    cmd.Parameters["@TipoDefecto"].Value = defecto.Key;
                                    cmd.Parameters["@CantidadDefecto"].Value = defecto.Value;
                                    cmd.ExecuteNonQuery();
                                }
                            }
                        }

                        transaction.Commit();
                        exito = true;
                    }
                    catch (MySqlException sqlEx)
                    {
                        Console.WriteLine($"SQL Error Number: {sqlEx.Number}");
                        Console.WriteLine($"SQL Error Message: {sqlEx.Message}");
                        Console.WriteLine($"Stack Trace: {sqlEx.StackTrace}");
                        transaction.Rollback();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"General Error: {ex.Message}");
                        Console.WriteLine($"Stack Trace: {ex.StackTrace}");
                        transaction.Rollback();
                    }
                }
            }

            return exito;
        }

        // Nuevo método: inserta en la tabla ReportePaintTR
        public static bool AltaTR_Detalle(
            string numParte,
            string codPieza,
            DateTime fecha,
            TimeSpan hora,
            string tipo,
            string linea,
            string nomina,
            DateTime? fechaPintado,
            string pintor,
            string nominaOperador = null,
            string nominaCalidad = null,
            string numIdPart = null)
        {
            // Unlike Alta, runs one insert with no explicit transaction and no catch, so database
            // errors reach the caller; it returns true only when exactly one row was written. The
            // first text fields map null to SQL NULL but keep empty strings, whereas the painter,
            // operator, quality and part-id fields also turn empty or whitespace-only text into
            // NULL.
            using (var conn = ObtenerConexion())
            using (var cmd = new MySqlCommand(@"
            INSERT INTO ReportePaintTR
            (NumParte, CodPieza, Fecha, Hora, Tipo, Linea, nomina, FechaPintado, NombrePintor, nomina_operador, nomina_calidad, numidpart)
            VALUES
            (@NumParte, @CodPieza, @Fecha, @Hora, @Tipo, @Linea, @Nomina, @FechaPintado, @NombrePintor, @NominaOperador, @NominaCalidad, @NumIdPart);", conn))
            {
                // Asignar parámetros evitando NULLs de .NET
                cmd.Parameters.Add("@NumParte", MySqlDbType.VarChar).Value = (object)numParte ?? DBNull.Value;
                cmd.Parameters.Add("@CodPieza", MySqlDbType.VarChar).Value = (object)codPieza ?? DBNull.Value;
                cmd.Parameters.Add("@Fecha", MySqlDbType.Date).Value = fecha;
                // The TimeSpan is sent as a TIME value, so 7.5 hours becomes 07:30:00.
                cmd.Parameters.Add("@Hora", MySqlDbType.Time).Value = hora;
                cmd.Parameters.Add("@Tipo", MySqlDbType.VarChar).Value = (object)tipo ?? DBNull.Value;
                cmd.Parameters.Add("@Linea", MySqlDbType.VarChar).Value = (object)linea ?? DBNull.Value;
                cmd.Parameters.Add("@Nomina", MySqlDbType.VarChar).Value = (object)nomina ?? DBNull.Value;
                if (fechaPintado.HasValue) cmd.Parameters.Add("@FechaPintado", MySqlDbType.Date).Value = fechaPintado.Value; else cmd.Parameters.Add("@FechaPintado", MySqlDbType.Date).Value = DBNull.Value;
                cmd.Parameters.Add("@NombrePintor", MySqlDbType.VarChar).Value = string.IsNullOrWhiteSpace(pintor) ? (object)DBNull.Value : pintor;
                cmd.Parameters.Add("@NominaOperador", MySqlDbType.VarChar).Value = string.IsNullOrWhiteSpace(nominaOperador) ? (object)DBNull.Value : nominaOperador;
                cmd.Parameters.Add("@NominaCalidad", MySqlDbType.VarChar).Value = string.IsNullOrWhiteSpace(nominaCalidad) ? (object)DBNull.Value : nominaCalidad;
                cmd.Parameters.Add("@NumIdPart", MySqlDbType.VarChar).Value = string.IsNullOrWhiteSpace(numIdPart) ? (object)DBNull.Value : numIdPart;

                // The connection opens only after all parameters are set; disposing conn at the
                // end of the using block closes it.
                conn.Open();
                int rows = cmd.ExecuteNonQuery();
                return rows == 1;
            }
        }

        /// <summary>
        /// Puts RespaldoLocal.db in the application's base directory, so the backup follows the
        /// install folder rather than the current working directory.
        /// </summary>
        private static string ObtenerRutaBD()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            return Path.Combine(baseDir, "RespaldoLocal.db");
        }

        /// <summary>
        /// Can be called repeatedly: the file is created only when missing and both CREATE TABLE
        /// statements use IF NOT EXISTS, so existing data is left in place.
        /// </summary>
        public static void CrearBDLocal()
        {
            string dbPath = ObtenerRutaBD();

            // Crear el archivo de base de datos si no existe
            if (!File.Exists(dbPath))
            {
                SQLiteConnection.CreateFile(dbPath);
            }

            using (var conn = new SQLiteConnection($"Data Source={dbPath};Version=3;"))
            {
                conn.Open();
                // Reporte_Defecto_Local rows reference Reporte_Local by reporte_id; ON DELETE
                // CASCADE applies only on connections where SQLite foreign key enforcement has
                // been switched on. Timestamp columns default to the current UTC time as text.
                string sqlCreateTables = @"
            CREATE TABLE IF NOT EXISTS Reporte_Local (
                reporte_id INTEGER PRIMARY KEY AUTOINCREMENT,
                CodPieza TEXT NOT NULL,
                Fecha TEXT NOT NULL,
                Hora TEXT NOT NULL,
                NG INTEGER DEFAULT 0,
                OK INTEGER DEFAULT 0,
                Linea TEXT NOT NULL,
                Total INTEGER DEFAULT 0,
                Nomina TEXT NOT NULL,
                Timestamp TEXT DEFAULT (datetime('now'))
            );

            CREATE TABLE IF NOT EXISTS Reporte_Defecto_Local (
                defecto_id INTEGER PRIMARY KEY AUTOINCREMENT,
                reporte_id INTEGER NOT NULL,
                TipoDefecto TEXT NOT NULL,
                CantidadDefecto INTEGER NOT NULL,
                Timestamp TEXT DEFAULT (datetime('now')),
                FOREIGN KEY (reporte_id) REFERENCES Reporte_Local(reporte_id) ON DELETE CASCADE
            );";

                // One command text carries both CREATE statements and runs them in order.
                using (SQLiteCommand command = new SQLiteCommand(sqlCreateTables, conn))
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns an unopened connection to the same file that CrearBDLocal prepares; the caller
        /// opens and disposes it.
        /// </summary>
        private SQLiteConnection ObtenerConexionSQLite()
        {
            string cs = $"Data Source={ObtenerRutaBD()};Version=3;";
            return new SQLiteConnection(cs);
        }

        /// <summary>
        /// Runs four statements in one command with no transaction: defect rows are deleted before
        /// the report rows they point to, then each table's AUTO_INCREMENT is reset so new ids
        /// start from 1 again.
        /// </summary>
        public static bool Eliminar()
        {
            string sqlEliminar = @"
        DELETE FROM Reporte_DefectoPaint;
        ALTER TABLE Reporte_DefectoPaint AUTO_INCREMENT = 1;
        DELETE FROM ReportePaint;
        ALTER TABLE ReportePaint AUTO_INCREMENT = 1;";

            using (var conn = Conexion.ObtenerConexion())
            {
                using (var cmd = new MySqlCommand(sqlEliminar, conn))
                {
                    conn.Open();
                    // Ejecuta los comandos y obtiene las filas afectadas
                    int affectedRows = cmd.ExecuteNonQuery();

                    // Verifica si se eliminaron filas
                    if (affectedRows == 0) return false;
                    // Zero affected rows, as when both tables are already empty, makes the method
                    // return false even though the statements ran.
                    return true;
                }
            }
        }

    }
}
