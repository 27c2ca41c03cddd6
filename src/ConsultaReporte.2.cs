/*
 * Provides static data access for production records in two stores: a MySQL server reached through
 * the inherited ObtenerConexion, and a local SQLite file at Program.dbPath. MySQL writes cover box
 * events, scanned parts, paint reports and defect rows. Multi-row inserts run inside a
 * transaction. The SQLite side mirrors processed parts and defects and keeps one pending release
 * record per work order and part. Only InsertarProcesadaAsync and ObtenerProcesadasCaja take the
 * shared LocalSqliteSync lock and use the busy-timeout connection; the other SQLite methods open
 * plain connections. Most methods catch errors, write them to the console and return -1, false,
 * null or an empty list rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;


namespace BelreVex
{
    /// <summary>
    /// Holds only static members. Inheriting Conexion is what gives every MySQL method here its
    /// ObtenerConexion call, which returns a new connection that each caller opens and disposes.
    /// </summary>
    public class ConsultaReporte : Conexion
    {
        /// <summary>
        /// Process-wide lock around the local SQLite file. It is held for the whole
        /// open/execute/dispose sequence of the Procesada insert and read, so those two never touch
        /// the file at the same moment from different threads in this process.
        /// </summary>
        private static readonly object LocalSqliteSync = new object();

        private static System.Data.SQLite.SQLiteConnection AbrirConexionSqliteLocal()
        {
            var conn = new System.Data.SQLite.SQLiteConnection($"Data Source={Program.dbPath};Version=3;Default Timeout=10;");
            conn.Open();
            using (var cmd = new System.Data.SQLite.SQLiteCommand("PRAGMA busy_timeout = 10000;", conn))
            {
                cmd.ExecuteNonQuery();
            }
            return conn;
        }

        /// <summary>
        /// One row of the CajaLog table as built by callers. AltaCajaLogAsync trims and truncates
        /// its text fields. A FechaHora left at default(DateTime) means "use the current time".
        /// </summary>
        public class CajaLogEntry
        {
            public string Evento { get; set; }
            public DateTime FechaHora { get; set; }
            public string NominaOperador { get; set; }
            public string NombreOperador { get; set; }
            public string Estacion { get; set; }
            public string Area { get; set; }
            public string NumeroParte { get; set; }
            public string WorkOrder { get; set; }
            public string Ran { get; set; }
            public int Snp { get; set; }
            public int CantidadCaja { get; set; }
            public int NoLugarEnCaja { get; set; }
            public string TipoEtiqueta { get; set; }
            public string EtiquetaValor { get; set; }
            public string SerialInterno { get; set; }
            public string SerialJaldavan { get; set; }
            public string Resultado { get; set; }
            public string Mensaje { get; set; }
        }

        /// <summary>
        /// Inserts one CajaLog row and returns the new auto-increment id. It returns -1 for a null
        /// entry, when no id comes back, or on any exception, which is only written to the console.
        /// </summary>
        public static async Task<int> AltaCajaLogAsync(CajaLogEntry entry)
        {
            if (entry == null) return -1;

            try
            {
                // An unset FechaHora (0001-01-01 00:00) becomes local now. The same instant then
                // feeds Fecha (date part), Hora (TimeOfDay) and FechaHora, so the three columns
                // always agree within one row.
                DateTime fechaHora = entry.FechaHora == default(DateTime) ? DateTime.Now : entry.FechaHora;

                using (var conn = ObtenerConexion())
                {
                    await conn.OpenAsync();

                    string sql = @"
INSERT INTO CajaLog
    (Evento, Fecha, Hora, FechaHora, NominaOperador, NombreOperador, Estacion, Area,
     NumeroParte, WorkOrder, Ran, Snp, CantidadCaja, NoLugarEnCaja, TipoEtiqueta,
     EtiquetaValor, SerialInterno, SerialJaldavan, Resultado, Mensaje)
VALUES
    (@Evento, @Fecha, @Hora, @FechaHora, @NominaOperador, @NombreOperador, @Estacion, @Area,
     @NumeroParte, @WorkOrder, @Ran, @Snp, @CantidadCaja, @NoLugarEnCaja, @TipoEtiqueta,
     @EtiquetaValor, @SerialInterno, @SerialJaldavan, @Resultado, @Mensaje);";

                    using (var cmd = new MySql.Data.MySqlClient.MySqlCommand(sql, conn))
                    {
                        // Evento and Resultado fall back to literal defaults instead of NULL. A
                        // blank Evento stores "EVENTO" and a blank Resultado stores "EXITO". Every
                        // other text column goes through DbLogText, where blank becomes NULL.
                        cmd.Parameters.AddWithValue("@Evento", SafeLogText(entry.Evento, 40) ?? "EVENTO");
                        cmd.Parameters.AddWithValue("@Fecha", fechaHora.Date);
                        cmd.Parameters.AddWithValue("@Hora", fechaHora.TimeOfDay);
                        cmd.Parameters.AddWithValue("@FechaHora", fechaHora);
                        // Each length cap is applied after trimming. For example, a 60-character
                        // operator number is cut to its first 50 characters.
                        cmd.Parameters.AddWithValue("@NominaOperador", DbLogText(entry.NominaOperador, 50));
                        cmd.Parameters.AddWithValue("@NombreOperador", DbLogText(entry.NombreOperador, 150));
                        cmd.Parameters.AddWithValue("@Estacion", DbLogText(entry.Estacion, 80));
                        cmd.Parameters.AddWithValue("@Area", DbLogText(entry.Area, 80));
                        cmd.Parameters.AddWithValue("@NumeroParte", DbLogText(entry.NumeroParte, 120));
                        cmd.Parameters.AddWithValue("@WorkOrder", DbLogText(entry.WorkOrder, 80));
                        cmd.Parameters.AddWithValue("@Ran", DbLogText(entry.Ran, 120));
                        // Integer fields are passed unchanged, so an entry that never set Snp,
                        // CantidadCaja or NoLugarEnCaja stores 0, not NULL.
                        cmd.Parameters.AddWithValue("@Snp", entry.Snp);
                        cmd.Parameters.AddWithValue("@CantidadCaja", entry.CantidadCaja);
                        cmd.Parameters.AddWithValue("@NoLugarEnCaja", entry.NoLugarEnCaja);
                        cmd.Parameters.AddWithValue("@TipoEtiqueta", DbLogText(entry.TipoEtiqueta, 40));
                        cmd.Parameters.AddWithValue("@EtiquetaValor", DbLogText(entry.EtiquetaValor, 255));
                        cmd.Parameters.AddWithValue("@SerialInterno", DbLogText(entry.SerialInterno, 120));
                        cmd.Parameters.AddWithValue("@SerialJaldavan", DbLogText(entry.SerialJaldavan, 120));
                        cmd.Parameters.AddWithValue("@Resultado", SafeLogText(entry.Resultado, 30) ?? "EXITO");
                        cmd.Parameters.AddWithValue("@Mensaje", DbLogText(entry.Mensaje, 255));

                        await cmd.ExecuteNonQueryAsync();
                        // LastInsertedId is the auto-increment value produced by this command's
                        // insert. Zero or negative is folded into -1, so callers test a single
                        // failure value.
                        long lastId = cmd.LastInsertedId;
                        return lastId > 0 ? (int)lastId : -1;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error guardando CajaLog: " + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Database-facing wrapper over SafeLogText. Null, empty or whitespace-only input becomes
        /// DBNull.Value so the column stores NULL; anything else is the trimmed, truncated string.
        /// </summary>
        private static object DbLogText(string value, int maxLength)
        {
            string text = SafeLogText(value, maxLength);
            return string.IsNullOrWhiteSpace(text) ? (object)DBNull.Value : text;
        }

        /// <summary>
        /// Returns null for null or whitespace-only input. Otherwise it trims first and then keeps
        /// at most maxLength characters. With maxLength 30, "  EXITO  " gives "EXITO", and a
        /// 45-character message gives its first 30 characters.
        /// </summary>
        private static string SafeLogText(string value, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            string text = value.Trim();
            return text.Length <= maxLength ? text : text.Substring(0, maxLength);
        }

        /// <summary>
        /// Inserts one Reporte row and returns its auto-increment id, or -1 on any caught failure.
        /// The column mapping is not by name: numSerie goes to CodigoQR, estacion to numestacion
        /// and parametro to numidpart. fecha and hora are stored as the caller-formatted strings.
        /// </summary>
        public static async Task<int> AltaAsync(string numSerie, string fecha, string hora, string workOrder, int noLugarEnCaja, string area, string estacion, string parametro, string nominaOperador = null, string nominaCalidad = null)
        {
            string query = @"
    INSERT INTO Reporte (CodigoQR, Fecha, Hora, WorkOrder, NoLugarEnCaja, Area, numestacion, numidpart, nomina_operador, nomina_calidad)
 
    VALUES (@NumSerie, @Fecha, @Hora, @WorkOrder, @NoLugarEnCaja, @Area, @estacion, @parametro, @nomina_operador, @nomina_calidad);";

            Console.WriteLine("PARAMETRO : " + parametro);

            try
            {
                // The connection and command are created together, and the command is bound to the
                // connection before it is opened. Both are disposed on every path, including the
                // catch returns.
                using (MySql.Data.MySqlClient.MySqlConnection conn = ObtenerConexion())
                using (MySql.Data.MySqlClient.MySqlCommand cmd = new MySql.Data.MySqlClient.MySqlCommand(query, conn))
                {
                    await conn.OpenAsync();

                    cmd.Parameters.AddWithValue("@NumSerie", numSerie);
                    cmd.Parameters.AddWithValue("@Fecha", fecha);
                    cmd.Parameters.AddWithValue("@Hora", hora);
                    // Only a null workOrder or parametro becomes NULL; an empty or blank string is
                    // stored as given. The two nomina fields also map whitespace-only values to
                    // NULL. Area and estacion are passed with no null handling.
                    cmd.Parameters.AddWithValue("@WorkOrder", workOrder ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@NoLugarEnCaja", noLugarEnCaja);
                    cmd.Parameters.AddWithValue("@Area", area);
                    cmd.Parameters.AddWithValue("@estacion", estacion);
                    cmd.Parameters.AddWithValue("@parametro", parametro ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@nomina_operador", string.IsNullOrWhiteSpace(nominaOperador) ? (object)DBNull.Value : nominaOperador);
                    cmd.Parameters.AddWithValue("@nomina_calidad", string.IsNullOrWhiteSpace(nominaCalidad) ? (object)DBNull.Value : nominaCalidad);

                    await cmd.ExecuteNonQueryAsync();
                    // The same id convention as AltaCajaLogAsync applies: a positive id is
                    // returned, anything else becomes -1.
                    long lastId = cmd.LastInsertedId;
                    return lastId > 0 ? (int)lastId : -1;
                }
            }
            catch (TimeoutException tex)
            {
                Console.WriteLine("[Timeout] " + tex.Message);
                return -1;
            }
            catch (InvalidOperationException ioex)
            {
                Console.WriteLine("[InvalidOp] " + ioex.Message);
                return -1;
            }
            catch (MySql.Data.MySqlClient.MySqlException ex)
            {
                Console.WriteLine("MySQL ERROR: " + ex.Message);
                // ex.Number is the numeric MySQL server error code, printed next to the message.
                Console.WriteLine("Código de error: " + ex.Number);
                return -1;
            }
            catch (Exception ex)
            {
                Console.WriteLine("EXCEPCIÓN GENERAL: " + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Consulta directa a MySQL para validar si la etiqueta ya existe en
        /// movimientos previos.
        /// </summary>
        public static bool ExisteParametroRegistrado(string parametro, string numeroParte = null, string estacion = null)
        {
            // A blank parametro answers false without touching the database.
            if (string.IsNullOrWhiteSpace(parametro))
                return false;

            try
            {
                // The "@x IS NULL OR column = @x" form makes each optional filter switch off when
                // DBNull is passed. For example, ("123", null, "5") counts rows with numidpart
                // '123' and numestacion '5', whatever their CodigoQR. Note that numeroParte is
                // matched against the CodigoQR column.
                using (var conexion = Conexion.ObtenerConexion())
                using (var comando = new MySql.Data.MySqlClient.MySqlCommand(@"
SELECT COUNT(*)
FROM Reporte
WHERE numidpart = @parametro
  AND (@numeroParte IS NULL OR CodigoQR = @numeroParte)
  AND (@estacion IS NULL OR numestacion = @estacion);", conexion))
                {
                    conexion.Open();
                    // parametro and numeroParte are trimmed before matching, but estacion is sent
                    // untrimmed.
                    comando.Parameters.AddWithValue("@parametro", parametro.Trim());
                    comando.Parameters.AddWithValue("@numeroParte", string.IsNullOrWhiteSpace(numeroParte) ? (object)DBNull.Value : numeroParte.Trim());
                    comando.Parameters.AddWithValue("@estacion", string.IsNullOrWhiteSpace(estacion) ? (object)DBNull.Value : estacion);
                    var resultado = comando.ExecuteScalar();

                    // COUNT(*) returns a single number; only a count above zero means the value is
                    // already registered.
                    if (resultado != null && resultado != DBNull.Value && Convert.ToInt32(resultado) > 0)
                        return true;
                }
            }
            catch (Exception ex)
            {
                // A connection or query error is logged and falls through to the final false, the
                // same answer as "not found".
                Console.WriteLine("Error validando parametro en MySQL: " + ex.Message);
            }


            return false;
        }

        /// <summary>
        /// Valida si la etiqueta L21C de la pieza con el mismo consecutivo
        /// ya fue registrada en la fecha actual.
        /// </summary>
        public static bool ExisteEtiquetaL21cRegistradaHoy(string numeroParte, string consecutivo)
        {
            // Both the part number and the consecutive are required. If either is blank the method
            // answers false immediately.
            if (string.IsNullOrWhiteSpace(numeroParte) || string.IsNullOrWhiteSpace(consecutivo))
                return false;

            try
            {
                // The area is fixed to 'L21C', and the consecutive is matched against numidpart.
                // DATE(Fecha) = CURDATE() compares against the MySQL server's current date, not
                // the client clock, and only counts rows written that calendar day.
                using (var conexion = Conexion.ObtenerConexion())
                using (var comando = new MySql.Data.MySqlClient.MySqlCommand(@"
SELECT COUNT(*)
FROM Reporte
WHERE Area = 'L21C'
  AND CodigoQR = @numeroParte
  AND numidpart = @consecutivo
  AND DATE(Fecha) = CURDATE();", conexion))
                {
                    conexion.Open();
                    comando.Parameters.AddWithValue("@numeroParte", numeroParte.Trim());
                    comando.Parameters.AddWithValue("@consecutivo", consecutivo.Trim());
                    var resultado = comando.ExecuteScalar();
                    // The method returns true when at least one matching row exists today. Any
                    // exception is logged and answered as false.
                    return resultado != null && resultado != DBNull.Value && Convert.ToInt32(resultado) > 0;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error validando etiqueta L21C diaria en MySQL: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes a local copy of a processed part into the SQLite Procesada table on a thread-pool
        /// thread. idInsertado is stored exactly as passed. The whole body is wrapped in try/catch,
        /// so the returned Task never faults; failures appear only in the console line with the
        /// full exception.
        /// </summary>
        public static Task InsertarProcesadaAsync(int idInsertado, string numParte, string fecha, string hora, string workOrder, int noLugarEnCaja, string area, string estacion, string parametro)
        {
            return Task.Run(() =>
            {
                Console.WriteLine($"[SQLITE Procesada] Intentando guardar DB={Program.dbPath} | IdInsertado={idInsertado} | NumParte={numParte} | WO={workOrder} | Lugar={noLugarEnCaja} | Estacion={estacion} | Parametro={parametro}");
                try
                {
                    // The lock is taken inside Task.Run, so waiting for ObtenerProcesadasCaja
                    // blocks a pool thread, not the caller.
                    lock (LocalSqliteSync)
                    {
                        using (var conn = AbrirConexionSqliteLocal())
                        using (var command = new System.Data.SQLite.SQLiteCommand(@"
                    INSERT INTO Procesada
                        (IdInsertado, NumParte, Fecha, Hora, WorkOrder, NoLugarEnCaja, Area, Estacion, Parametro)
                    VALUES
                        (@idInsertado, @numparte, @fecha, @hora, @workOrder, @noLugar, @area, @estacion, @parametro);
                ", conn))
                        {
                            command.Parameters.AddWithValue("@idInsertado", idInsertado);
                            command.Parameters.AddWithValue("@numparte", numParte);
                            command.Parameters.AddWithValue("@fecha", fecha);
                            command.Parameters.AddWithValue("@hora", hora);
                            // As in AltaAsync, only a null workOrder or parametro becomes NULL;
                            // empty strings are kept.
                            command.Parameters.AddWithValue("@workOrder", workOrder ?? (object)DBNull.Value);
                            command.Parameters.AddWithValue("@noLugar", noLugarEnCaja);
                            command.Parameters.AddWithValue("@area", area);
                            command.Parameters.AddWithValue("@estacion", estacion);
                            command.Parameters.AddWithValue("@parametro", parametro ?? (object)DBNull.Value);
                            int rows = command.ExecuteNonQuery();
                            // LastInsertRowId reads the row id of this connection's last insert.
                            // Here it is used only in the log line and is not returned.
                            long localId = conn.LastInsertRowId;
                            Console.WriteLine($"SQLITE REGISTRO A LOCAL INSERT  IdLocal={localId} | Rows={rows} | IdInsertado={idInsertado} | NumParte={numParte} | WO={workOrder} | Lugar={noLugarEnCaja} | Parametro={parametro}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"ERROR SQLITE REGISTRO A LOCAL  IdInsertado={idInsertado} | NumParte={numParte} | WO={workOrder} | Lugar={noLugarEnCaja} | Estacion={estacion} | Parametro={parametro} | DB={Program.dbPath} | Error={ex}");
                }
            });
        }

        /// <summary>
        /// Shape of one row read back from the local Procesada table. Id is the local SQLite row
        /// id, separate from IdInsertado.
        /// </summary>
        public class Procesada
        {
            public int Id { get; set; }
            public int IdInsertado { get; set; }
            public string NumParte { get; set; }
            public string Fecha { get; set; }
            public string Hora { get; set; }
            public string WorkOrder { get; set; }
            public int NoLugarEnCaja { get; set; }
            public string Area { get; set; }
            public string Estacion { get; set; }
            public string Parametro { get; set; }
        }

        /// <summary>
        /// Returns at most limite rows for one work order, newest first. Optional filters apply on
        /// part number and station, where a blank value disables the filter. A blank workOrder or a
        /// limite of 0 or less returns an empty list without opening the file. For example, with
        /// limite 3 and matching Ids 10 to 13, the result is 13, 12, 11.
        /// </summary>
        public static List<Procesada> ObtenerProcesadasCaja(string workOrder, string numParte, string estacion, int limite)
        {
            List<Procesada> lista = new List<Procesada>();
            if (string.IsNullOrWhiteSpace(workOrder) || limite <= 0) return lista;

            try
            {
                // This shares LocalSqliteSync with InsertarProcesadaAsync, so a read never
                // overlaps an in-process insert.
                lock (LocalSqliteSync)
                {
                    using (var conn = AbrirConexionSqliteLocal())
                    using (var command = new System.Data.SQLite.SQLiteCommand(@"
                SELECT Id, IdInsertado, NumParte, Fecha, Hora, WorkOrder, NoLugarEnCaja, Area, Estacion, Parametro
                FROM Procesada
                WHERE WorkOrder = @workOrder
                  AND (@numParte IS NULL OR NumParte = @numParte)
                  AND (@estacion IS NULL OR Estacion = @estacion)
                ORDER BY Id DESC
                LIMIT @limite;", conn))
                    {
                        command.Parameters.AddWithValue("@workOrder", workOrder);
                        command.Parameters.AddWithValue("@numParte", string.IsNullOrWhiteSpace(numParte) ? (object)DBNull.Value : numParte);
                        command.Parameters.AddWithValue("@estacion", string.IsNullOrWhiteSpace(estacion) ? (object)DBNull.Value : estacion);
                        command.Parameters.AddWithValue("@limite", limite);
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // WorkOrder and Parametro map NULL to null, and NoLugarEnCaja maps
                                // NULL to 0. NumParte, Fecha, Hora, Area and Estacion use
                                // ToString, so a NULL there arrives as an empty string.
                                lista.Add(new Procesada
                                {
                                    Id = Convert.ToInt32(reader["Id"]),
                                    IdInsertado = Convert.ToInt32(reader["IdInsertado"]),
                                    NumParte = reader["NumParte"].ToString(),
                                    Fecha = reader["Fecha"].ToString(),
                                    Hora = reader["Hora"].ToString(),
                                    WorkOrder = reader["WorkOrder"] == DBNull.Value ? null : reader["WorkOrder"].ToString(),
                                    NoLugarEnCaja = reader["NoLugarEnCaja"] == DBNull.Value ? 0 : Convert.ToInt32(reader["NoLugarEnCaja"]),
                                    Area = reader["Area"].ToString(),
                                    Estacion = reader["Estacion"].ToString(),
                                    Parametro = reader["Parametro"] == DBNull.Value ? null : reader["Parametro"].ToString()
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An error is only logged. The rows already added before the failure are still
                // returned, so the list can be partial.
                Console.WriteLine("Error leyendo Procesada SQLite: " + ex.Message);
            }

            return lista;
        }

        /// <summary>
        /// Local marker for a work order and part where SapOk was recorded as done and ReleaseOk as
        /// pending. Both flags are stored as integers 1/0. GuardarOlsReleasePendiente writes it,
        /// ObtenerOlsReleasePendiente reads it and BorrarOlsReleasePendiente removes it.
        /// </summary>
        public class OlsReleasePendiente
        {
            public int Id { get; set; }
            public string WorkOrder { get; set; }
            public string NumParte { get; set; }
            public int Snp { get; set; }
            public bool SapOk { get; set; }
            public bool ReleaseOk { get; set; }
            public string LoteSap { get; set; }
            public string OperationSerial { get; set; }
            public string FechaHora { get; set; }
            public string UltimoError { get; set; }
        }

        /// <summary>
        /// Returns the newest row for the work order with SapOk = 1 and ReleaseOk = 0. It returns
        /// null for a blank work order, when no row matches, or on any error. A null or blank
        /// numParte matches any part, including rows saved with an empty part number.
        /// </summary>
        public static OlsReleasePendiente ObtenerOlsReleasePendiente(string workOrder, string numParte = null)
        {
            if (string.IsNullOrWhiteSpace(workOrder)) return null;
            string connString = $"Data Source={Program.dbPath};Version=3;";
            try
            {
                using (var conn = new System.Data.SQLite.SQLiteConnection(connString))
                using (var command = new System.Data.SQLite.SQLiteCommand(@"
                SELECT Id, WorkOrder, NumParte, Snp, SapOk, ReleaseOk, LoteSap, OperationSerial, FechaHora, UltimoError
                FROM OlsReleasePendiente
                WHERE WorkOrder = @workOrder
                  AND SapOk = 1
                  AND ReleaseOk = 0
                  AND (@numParte IS NULL OR NumParte = @numParte)
                ORDER BY Id DESC
                LIMIT 1;", conn))
                {
                    conn.Open();
                    command.Parameters.AddWithValue("@workOrder", workOrder);
                    command.Parameters.AddWithValue("@numParte", string.IsNullOrWhiteSpace(numParte) ? (object)DBNull.Value : numParte);
                    using (var reader = command.ExecuteReader())
                    {
                        // Only the first row is read; ORDER BY Id DESC with LIMIT 1 already picks
                        // the most recent insert.
                        if (!reader.Read()) return null;
                        return new OlsReleasePendiente
                        {
                            Id = Convert.ToInt32(reader["Id"]),
                            WorkOrder = reader["WorkOrder"].ToString(),
                            NumParte = reader["NumParte"].ToString(),
                            Snp = Convert.ToInt32(reader["Snp"]),
                            SapOk = Convert.ToInt32(reader["SapOk"]) == 1,
                            ReleaseOk = Convert.ToInt32(reader["ReleaseOk"]) == 1,
                            LoteSap = reader["LoteSap"] == DBNull.Value ? null : reader["LoteSap"].ToString(),
                            OperationSerial = reader["OperationSerial"] == DBNull.Value ? null : reader["OperationSerial"].ToString(),
                            FechaHora = reader["FechaHora"].ToString(),
                            UltimoError = reader["UltimoError"] == DBNull.Value ? null : reader["UltimoError"].ToString()
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error leyendo OlsReleasePendiente: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Replaces the pending record for one work order and part by deleting and then inserting
        /// inside one transaction. The new row always has SapOk = 1, ReleaseOk = 0 and the current
        /// time. It returns without writing when workOrder is blank. Errors are logged, not thrown.
        /// </summary>
        public static void GuardarOlsReleasePendiente(string workOrder, string numParte, int snp, string loteSap, string operationSerial, string ultimoError)
        {
            if (string.IsNullOrWhiteSpace(workOrder)) return;
            string connString = $"Data Source={Program.dbPath};Version=3;";
            try
            {
                using (var conn = new System.Data.SQLite.SQLiteConnection(connString))
                {
                    conn.Open();
                    using (var tx = conn.BeginTransaction())
                    {
                        using (var deleteCmd = new System.Data.SQLite.SQLiteCommand(@"DELETE FROM OlsReleasePendiente WHERE WorkOrder = @workOrder AND NumParte = @numParte;", conn, tx))
                        {
                            deleteCmd.Parameters.AddWithValue("@workOrder", workOrder);
                            // A blank numParte is stored and matched as "" rather than NULL, in
                            // both the delete and the insert. That way the delete finds the same
                            // key the insert writes, and repeated saves keep one row per work
                            // order and part.
                            deleteCmd.Parameters.AddWithValue("@numParte", string.IsNullOrWhiteSpace(numParte) ? "" : numParte);
                            deleteCmd.ExecuteNonQuery();
                        }

                        using (var insertCmd = new System.Data.SQLite.SQLiteCommand(@"
                INSERT INTO OlsReleasePendiente
                    (WorkOrder, NumParte, Snp, SapOk, ReleaseOk, LoteSap, OperationSerial, FechaHora, UltimoError)
                VALUES
                    (@workOrder, @numParte, @snp, 1, 0, @loteSap, @operationSerial, @fechaHora, @ultimoError);", conn, tx))
                        {
                            insertCmd.Parameters.AddWithValue("@workOrder", workOrder);
                            insertCmd.Parameters.AddWithValue("@numParte", string.IsNullOrWhiteSpace(numParte) ? "" : numParte);
                            insertCmd.Parameters.AddWithValue("@snp", snp);
                            insertCmd.Parameters.AddWithValue("@loteSap", (object)loteSap ?? DBNull.Value);
                            insertCmd.Parameters.AddWithValue("@operationSerial", (object)operationSerial ?? DBNull.Value);
                            // The timestamp is local time as sortable text, zero-padded to seconds
                            // on a 24-hour clock.
                            insertCmd.Parameters.AddWithValue("@fechaHora", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                            insertCmd.Parameters.AddWithValue("@ultimoError", (object)ultimoError ?? DBNull.Value);
                            insertCmd.ExecuteNonQuery();
                        }

                        // If any step before Commit throws, the transaction is disposed without
                        // committing and rolls back. The old row is then kept rather than deleted
                        // without a replacement.
                        tx.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error guardando OlsReleasePendiente: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes pending records for a work order. With a null or blank numParte, every row of
        /// that work order goes, whatever its part. A blank workOrder does nothing. Errors are only
        /// logged.
        /// </summary>
        public static void BorrarOlsReleasePendiente(string workOrder, string numParte = null)
        {
            if (string.IsNullOrWhiteSpace(workOrder)) return;
            string connString = $"Data Source={Program.dbPath};Version=3;";
            try
            {
                using (var conn = new System.Data.SQLite.SQLiteConnection(connString))
                using (var command = new System.Data.SQLite.SQLiteCommand(@"
                DELETE FROM OlsReleasePendiente
                WHERE WorkOrder = @workOrder
                  AND (@numParte IS NULL OR NumParte = @numParte);", conn))
                {
                    conn.Open();
                    command.Parameters.AddWithValue("@workOrder", workOrder);
                    command.Parameters.AddWithValue("@numParte", string.IsNullOrWhiteSpace(numParte) ? (object)DBNull.Value : numParte);
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error borrando OlsReleasePendiente: " + ex.Message);
            }
        }


        /// <summary>
        /// Empties both local tables, Procesada and ProcesadaDefectos. There is no try/catch, so a
        /// failure surfaces as an exception from the awaited Task. It does not take
        /// LocalSqliteSync.
        /// </summary>
        public static async Task BorrarProcesadaAsync()
        {
            string connString = $"Data Source={Program.dbPath};Version=3;";

            await Task.Run(() =>
            {
                Console.WriteLine("BORRANDOLOS BORANDLO");
                using (var conn = new System.Data.SQLite.SQLiteConnection(connString))
                {
                    conn.Open();
                    // Both deletes share one transaction, so the two tables are cleared together
                    // or, if either delete fails, neither is.
                    using (var tx = conn.BeginTransaction())
                    {
                        using (var command = new System.Data.SQLite.SQLiteCommand(
                            "DELETE FROM Procesada;", conn, tx))
                        {
                            command.ExecuteNonQuery();
                        }

                        using (var command = new System.Data.SQLite.SQLiteCommand(
                            "DELETE FROM ProcesadaDefectos;", conn, tx))
                        {
                            command.ExecuteNonQuery();
                        }

                        tx.Commit();
                    }
                }
            });
        }

        /// <summary>
        /// Saves one paint report: a ReportePaint row, then one Reporte_DefectoPaint row per defect
        /// with a positive count, all in a single MySQL transaction. It returns true only after
        /// commit. Opening the connection and starting the transaction happen outside the try, so
        /// failures there throw to the caller instead of returning false.
        /// </summary>
        public static bool Altagp12(
            string codPieza,
            string fecha,
            string hora,
            int ng,
            int ok,
            string lineaPintura,
            int total,
            Dictionary<string, int> defectos,
            string nomina)
        {
            bool result = false;
            string insertReporteQuery =
                "INSERT INTO ReportePaint (CodPieza, Fecha, Hora, NG, OK, Linea, Total, nomina) " +
                "VALUES (@CodPieza, @Fecha, @Hora, @NG, @OK, @LineaPintura, @Total, @nomina);";

            string insertDefectoQuery =
                "INSERT INTO Reporte_DefectoPaint (reporte_id, TipoDefecto, CantidadDefecto) " +
                "VALUES (@reporte_id, @TipoDefecto, @CantidadDefecto);";

            using (MySql.Data.MySqlClient.MySqlConnection conn = Conexion.ObtenerConexion())
            {
                conn.Open();

                using (MySql.Data.MySqlClient.MySqlTransaction transaction = conn.BeginTransaction())
                {
                    try
                    {
                        int reporteId;

                        using (MySql.Data.MySqlClient.MySqlCommand cmd = new MySql.Data.MySqlClient.MySqlCommand(insertReporteQuery, conn, transaction))
                        {
                            cmd.Parameters.AddWithValue("@CodPieza", codPieza);
                            cmd.Parameters.AddWithValue("@Fecha", fecha);
                            cmd.Parameters.AddWithValue("@Hora", hora);
                            cmd.Parameters.AddWithValue("@NG", ng);
                            cmd.Parameters.AddWithValue("@OK", ok);
                            cmd.Parameters.AddWithValue("@LineaPintura", lineaPintura);
                            cmd.Parameters.AddWithValue("@Total", total);
                            cmd.Parameters.AddWithValue("@nomina", nomina);

                            cmd.ExecuteNonQuery();

                            // The new report id becomes reporte_id on every defect row. An id that
                            // is not positive throws, and the general catch then rolls back the
                            // report insert.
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

                        using (MySql.Data.MySqlClient.MySqlCommand cmd2 = new MySql.Data.MySqlClient.MySqlCommand(insertDefectoQuery, conn, transaction))
                        {
                            // The parameters are declared once with fixed types, and only their
                            // values change per defect, so one command object serves the whole
                            // loop.
                            cmd2.Parameters.Add("@reporte_id", MySql.Data.MySqlClient.MySqlDbType.Int32);
                            cmd2.Parameters.Add("@TipoDefecto", MySql.Data.MySqlClient.MySqlDbType.VarChar);
                            cmd2.Parameters.Add("@CantidadDefecto", MySql.Data.MySqlClient.MySqlDbType.Int32);

                            foreach (KeyValuePair<string, int> defecto in defectos)
                            {
                                // Counts of zero or less are skipped. For example, {"Rayado": 2,
                                // "Burbuja": 0} writes one defect row. A null defectos throws
                                // inside the try, rolls back and yields false.
                                if (defecto.Value > 0)
                                {
                                    cmd2.Parameters["@reporte_id"].Value = reporteId;
                                    cmd2.Parameters["@TipoDefecto"].Value = defecto.Key;
                                    cmd2.Parameters["@CantidadDefecto"].Value = defecto.Value;
                                    cmd2.ExecuteNonQuery();
                                }
                            }
                        }

                        // result becomes true only after Commit succeeds; both catch paths roll
                        // back and leave it false.
                        transaction.Commit();
                        result = true;
                    }
                    catch (MySql.Data.MySqlClient.MySqlException ex)
                    {
                        Console.WriteLine($"SQL Error Number: {ex.Number}");
                        Console.WriteLine($"SQL Error Message: {ex.Message}");
                        Console.WriteLine($"Stack Trace: {ex.StackTrace}");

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

            return result;
        }
        /// <summary>
        /// Inserta en MySQL uno o más registros de defectos asociados a la etiqueta,
        /// opcionalmente con nóminas de operador y calidad.
        /// </summary>
        public static bool AltaRegistroDefecto(
            string codPieza,
            string fecha,
            string hora,
            Dictionary<string, int> defectos,
            string nominaOperador = null,
            string nominaCalidad = null)
        {
            // Inserts one Registro_Defecto row per defect with a positive count, all in one MySQL
            // transaction. If no entry has a positive count, nothing is written but the empty
            // transaction still commits and the method returns true.
            bool result = false;
            string query = @"INSERT INTO Registro_Defecto 
                           (NoParte, TipoDefecto, CantidadDefecto, Fecha, Hora, numestacion, nomina_operador, nomina_calidad) 
                           VALUES (@NoParte, @TipoDefecto, @CantidadDefecto, @Fecha, @Hora, @estacion, @nomina_operador, @nomina_calidad);";
            Console.WriteLine("CODIGOS defectos insertando ");
            // As in Altagp12, opening the connection and beginning the transaction sit outside the
            // try, so errors there propagate to the caller.
            using (MySql.Data.MySqlClient.MySqlConnection conn = Conexion.ObtenerConexion())
            {
                conn.Open();
                using (MySql.Data.MySqlClient.MySqlTransaction transaction = conn.BeginTransaction())
                {
                    try
                    {
                        using (MySql.Data.MySqlClient.MySqlCommand cmd = new MySql.Data.MySqlClient.MySqlCommand(query, conn, transaction))
                        {
                            cmd.Parameters.Add("@NoParte", MySql.Data.MySqlClient.MySqlDbType.VarChar);
                            cmd.Parameters.Add("@TipoDefecto", MySql.Data.MySqlClient.MySqlDbType.VarChar);
                            cmd.Parameters.Add("@CantidadDefecto", MySql.Data.MySqlClient.MySqlDbType.Int32);
                            cmd.Parameters.Add("@Fecha", MySql.Data.MySqlClient.MySqlDbType.VarChar);
                            cmd.Parameters.Add("@Hora", MySql.Data.MySqlClient.MySqlDbType.VarChar);
                            cmd.Parameters.Add("@estacion", MySql.Data.MySqlClient.MySqlDbType.VarChar);
                            cmd.Parameters.Add("@nomina_operador", MySql.Data.MySqlClient.MySqlDbType.VarChar);
                            cmd.Parameters.Add("@nomina_calidad", MySql.Data.MySqlClient.MySqlDbType.VarChar);

                            foreach (var defecto in defectos)
                            {
                                if (defecto.Value > 0)
                                {
                                    // Every row repeats the same part, date, time and operator
                                    // fields; only TipoDefecto and CantidadDefecto change between
                                    // iterations.
                                    cmd.Parameters["@NoParte"].Value = codPieza;
                                    cmd.Parameters["@TipoDefecto"].Value = defecto.Key;
                                    cmd.Parameters["@CantidadDefecto"].Value = defecto.Value;
                                    cmd.Parameters["@Fecha"].Value = fecha;
                                    cmd.Parameters["@Hora"].Value = hora;
                                    // The station comes from the global Program.estacion at the
                                    // moment of each insert, not from a parameter.
                                    cmd.Parameters["@estacion"].Value = Program.estacion;
                                    // Blank operator or quality numbers are stored as NULL,
                                    // matching the handling in AltaAsync.
                                    cmd.Parameters["@nomina_operador"].Value = string.IsNullOrWhiteSpace(nominaOperador) ? (object)DBNull.Value : nominaOperador;
                                    cmd.Parameters["@nomina_calidad"].Value = string.IsNullOrWhiteSpace(nominaCalidad) ? (object)DBNull.Value : nominaCalidad;

                                    cmd.ExecuteNonQuery();
                                }
                            }
                        }

                        transaction.Commit();
                        result = true;
                    }
                    catch (MySql.Data.MySqlClient.MySqlException ex)
                    {
                        Console.WriteLine("SQL Error: " + ex.Message);
                        transaction.Rollback();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error: " + ex.Message);
                        transaction.Rollback();
                    }
                }

                // The method returns false whenever either catch rolled back the transaction.
                return result;
            }
        }

        /// <summary>
        /// Appends the exception message, prefixed with the local time, and its stack trace to a
        /// fixed log file. The directory is created first when it does not exist.
        /// </summary>
        private static async Task EscribirLogErrorAsync(Exception ex)
        {
            try
            {
                string logPath = @"C:\logs\error.log";
                string directoryPath = Path.GetDirectoryName(logPath);
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                // The true argument opens the file for appending, so earlier entries are kept.
                using (StreamWriter writer = new StreamWriter(logPath, true))
                {
                    await writer.WriteLineAsync($"{DateTime.Now}: {ex.Message}");
                    await writer.WriteLineAsync(ex.StackTrace);
                }
            }
            catch
            {
                // Any failure while writing the log is answered with a modal error box instead of
                // an exception.
                System.Windows.Forms.MessageBox.Show("No se pudo escribir en el log de errores.", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Guarda en SQLite local los defectos relacionados a la etiqueta actual.
        /// </summary>
        public static Task InsertarProcesadaDefectosAsync(
            string numSerie,
            string fecha,
            string hora,
            string defecto)
        {
            // Inserts one local ProcesadaDefectos row on a thread-pool thread. There is no
            // try/catch, so errors fault the returned Task, and the method does not take
            // LocalSqliteSync.
            return Task.Run(() =>
            {
                string connString = $"Data Source={Program.dbPath};Version=3;";

                using (var conn = new System.Data.SQLite.SQLiteConnection(connString))
                {
                    conn.Open();
                    using (var command = new System.Data.SQLite.SQLiteCommand(@"
                INSERT INTO ProcesadaDefectos
                    (NumSerie, Fecha, Hora, Defecto)
                VALUES
                    (@numserie, @fecha, @hora, @defecto);
            ", conn))
                    {
                        command.Parameters.AddWithValue("@numserie", numSerie);
                        command.Parameters.AddWithValue("@fecha", fecha);
                        command.Parameters.AddWithValue("@hora", hora);
                        command.Parameters.AddWithValue("@defecto", defecto);
                        command.ExecuteNonQuery();
                    }
                }
            });
        }

        /// <summary>
        /// Reads every ProcesadaDefectos row, with no filter and no ORDER BY, into
        /// MenuOperador.RegistroDefecto objects on a thread-pool thread. Errors fault the returned
        /// Task.
        /// </summary>
        public static Task<List<MenuOperador.RegistroDefecto>> ObtenerDefectosProcesadosAsync()
        {
            return Task.Run(() =>
            {
                var lista = new List<MenuOperador.RegistroDefecto>();
                string connString = $"Data Source={Program.dbPath};Version=3;";

                using (var conn = new System.Data.SQLite.SQLiteConnection(connString))
                {
                    conn.Open();
                    using (var command = new System.Data.SQLite.SQLiteCommand(@"
                SELECT Id, NumSerie, Fecha, Hora, Defecto
                  FROM ProcesadaDefectos;
            ", conn))
                    {
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                lista.Add(new MenuOperador.RegistroDefecto
                                {
                                    Id = Convert.ToInt32(reader["Id"]),
                                    NumSerie = reader["NumSerie"].ToString(),
                                    Fecha = reader["Fecha"].ToString(),
                                    Hora = reader["Hora"].ToString(),
                                    Defecto = reader["Defecto"].ToString()
                                });
                            }
                        }
                    }
                }
                return lista;
            });
        }




        /// <summary>
        /// Returns the Modelo rows whose NombreModelo equals the given text exactly. An empty list
        /// means the model was not found, so Count &gt; 0 serves as an existence test. Exceptions
        /// are not caught.
        /// </summary>
        public static List<Modelos.Mod> buscar(string Modelo)
        {
            List<Modelos.Mod> modelos = new List<Modelos.Mod>();
            string query = "Select NombreModelo from Modelo where NombreModelo=@id";

            using (MySql.Data.MySqlClient.MySqlConnection conn = Conexion.ObtenerConexion())
            {
                conn.Open();
                MySql.Data.MySqlClient.MySqlCommand cmd = new MySql.Data.MySqlClient.MySqlCommand(query, conn);
                cmd.Parameters.AddWithValue("@id", Modelo);
                MySql.Data.MySqlClient.MySqlDataReader reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    Modelos.Mod modelo = new Modelos.Mod
                    {
                        NomModelo = reader["NombreModelo"].ToString()
                    };

                    modelos.Add(modelo);
                }

                // The reader and command are not in using blocks, so they are closed here
                // explicitly. The connection's using block still disposes it.
                reader.Close();
                conn.Close();
                return modelos;
            }
        }

        /// <summary>
        /// Deletes every row of the MySQL Reporte table. It returns true when at least one row was
        /// removed and false when the table was already empty. Exceptions propagate to the caller.
        /// </summary>
        public static bool Eliminar()
        {
            string query = "Delete from Reporte";
            using (MySql.Data.MySqlClient.MySqlConnection conn = Conexion.ObtenerConexion())
            {
                conn.Open();
                MySql.Data.MySqlClient.MySqlCommand cmd = new MySql.Data.MySqlClient.MySqlCommand(query, conn);

                int count = cmd.ExecuteNonQuery();

                if (count == 0)
                {
                    return false;
                }

                return true;
            }
        }

    }
}
