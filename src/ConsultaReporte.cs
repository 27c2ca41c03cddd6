/*
 * Records production data in two stores: piece reports, box log events and defect counts go to a
 * MySQL server through Conexion.ObtenerConexion, and processed pieces, their defects and pending
 * release entries go to a local SQLite file at Program.dbPath. The MySQL insert methods return the
 * generated id, or -1 when nothing usable came back. The Procesada methods store such an id in
 * IdInsertado, where -1 marks a local row that is not yet linked. Most methods open and dispose
 * their own connection on each call. Most of them catch errors, log them to the console and return
 * -1, false, null or an empty list. Only the three Procesada methods that use
 * AbrirConexionSqliteLocal take the LocalSqliteSync lock.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using MySql.Data.MySqlClient;
using System.Windows.Forms;

namespace BelreVex
{
    /// <summary>
    /// Every member is static, and every MySQL call gets its connection from the static
    /// Conexion.ObtenerConexion rather than from an instance, even though the class inherits
    /// Conexion.
    /// </summary>
    public class ConsultaReporte:Conexion
    {
        /// <summary>
        /// Serializes use of the local SQLite file within this process, but only for
        /// InsertarProcesadaAsync, ActualizarProcesadaIdInsertadoAsync and ObtenerProcesadasCaja.
        /// The OlsReleasePendiente, ProcesadaDefectos and BorrarProcesadaAsync methods open their
        /// own connections without it.
        /// </summary>
        private static readonly object LocalSqliteSync = new object();
        /// <summary>
        /// Returns an already open connection that the caller must dispose. Default Timeout=10 sets
        /// the command timeout in seconds, and busy_timeout=10000 makes SQLite wait up to 10
        /// seconds for a lock held by another connection before it fails with a busy error.
        /// </summary>
        private static SQLiteConnection AbrirConexionSqliteLocal()
        {
            var conn = new SQLiteConnection($"Data Source={Program.dbPath};Version=3;Default Timeout=10;");
            conn.Open();
            // busy_timeout applies only to the connection it runs on, so it has to be set on every
            // new connection. That is why the locked Procesada methods open their connections
            // through this helper.
            using (var pragma = new SQLiteCommand("PRAGMA busy_timeout = 10000;", conn))
            {
                pragma.ExecuteNonQuery();
            }
            return conn;
        }

        /// <summary>
        /// Carries one CajaLog row. At insert time its text fields are trimmed and cut to each
        /// column's length, and a FechaHora left at its default value is replaced by the current
        /// time.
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
        /// Inserts one CajaLog row and returns its new id. It returns -1 for a null entry, for a
        /// non-positive id and for any exception, because the catch takes every error, so this
        /// method does not throw.
        /// </summary>
        public static async Task<int> AltaCajaLogAsync(CajaLogEntry entry)
        {
            if (entry == null) return -1;

            try
            {
                // default(DateTime) is 0001-01-01 00:00, which is taken to mean "not set". The
                // chosen instant is then split into Fecha, Hora and FechaHora, so the three
                // columns always describe the same moment.
                DateTime fechaHora = entry.FechaHora == default(DateTime) ? DateTime.Now : entry.FechaHora;
                const string sql = @"
INSERT INTO CajaLog
    (Evento, Fecha, Hora, FechaHora, NominaOperador, NombreOperador, Estacion, Area,
     NumeroParte, WorkOrder, Ran, Snp, CantidadCaja, NoLugarEnCaja, TipoEtiqueta,
     EtiquetaValor, SerialInterno, SerialJaldavan, Resultado, Mensaje)
VALUES
    (@Evento, @Fecha, @Hora, @FechaHora, @NominaOperador, @NombreOperador, @Estacion, @Area,
     @NumeroParte, @WorkOrder, @Ran, @Snp, @CantidadCaja, @NoLugarEnCaja, @TipoEtiqueta,
     @EtiquetaValor, @SerialInterno, @SerialJaldavan, @Resultado, @Mensaje);";

                using (MySqlConnection conn = Conexion.ObtenerConexion())
                {
                    await conn.OpenAsync();
                    using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                    {
                        // Evento and Resultado are never NULL: a blank value falls back to
                        // "EVENTO" or "EXITO". For example, "   " becomes null in SafeLogText and
                        // then becomes "EVENTO", while "  OK  " is stored as "OK". Every other
                        // text column goes through DbLogText and becomes NULL when blank.
                        cmd.Parameters.AddWithValue("@Evento", SafeLogText(entry.Evento, 40) ?? "EVENTO");
                        // Fecha receives the date with a midnight time, and Hora receives the time
                        // of day as a TimeSpan. Both come from the same fechaHora value.
                        cmd.Parameters.AddWithValue("@Fecha", fechaHora.Date);
                        cmd.Parameters.AddWithValue("@Hora", fechaHora.TimeOfDay);
                        cmd.Parameters.AddWithValue("@FechaHora", fechaHora);
                        cmd.Parameters.AddWithValue("@NominaOperador", DbLogText(entry.NominaOperador, 50));
                        cmd.Parameters.AddWithValue("@NombreOperador", DbLogText(entry.NombreOperador, 150));
                        cmd.Parameters.AddWithValue("@Estacion", DbLogText(entry.Estacion, 80));
                        cmd.Parameters.AddWithValue("@Area", DbLogText(entry.Area, 80));
                        cmd.Parameters.AddWithValue("@NumeroParte", DbLogText(entry.NumeroParte, 120));
                        cmd.Parameters.AddWithValue("@WorkOrder", DbLogText(entry.WorkOrder, 80));
                        cmd.Parameters.AddWithValue("@Ran", DbLogText(entry.Ran, 120));
                        // The integer fields are sent as they are, so 0 is stored as 0 and never
                        // becomes NULL.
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
                        // LastInsertedId is read from the same command right after it runs. A
                        // value of 0 or less is reported as -1, so callers only ever see a
                        // positive id or -1.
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
        /// Turns a blank value into DBNull so the column is stored as NULL. Otherwise it returns
        /// the trimmed, truncated text from SafeLogText.
        /// </summary>
        private static object DbLogText(string value, int maxLength)
        {
            string safe = SafeLogText(value, maxLength);
            return string.IsNullOrWhiteSpace(safe) ? (object)DBNull.Value : safe;
        }

        /// <summary>
        /// Returns null for null, empty or whitespace-only input. Otherwise it trims and then cuts
        /// to maxLength characters. Example: "  ABC123  " with maxLength 4 trims to "ABC123" and
        /// returns "ABC1". Truncation happens after trimming, so leading spaces never use up the
        /// length.
        /// </summary>
        private static string SafeLogText(string value, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            string text = value.Trim();
            return text.Length <= maxLength ? text : text.Substring(0, maxLength);
        }

        /// <summary>
        /// Inserts one Reporte row and returns its id, or -1 on any error or a non-positive id. The
        /// argument names do not match the columns: numSerie goes to CodigoQR, estacion to
        /// numestacion and parametro to numidpart. fecha and hora are stored exactly as the strings
        /// passed in.
        /// </summary>
        public static async Task<int> AltaAsync(string numSerie, string fecha, string hora, string workOrder, int noLugarEnCaja, string area, string estacion, string parametro, string nominaOperador = null, string nominaCalidad = null)
        {
            string sql = @"
    INSERT INTO Reporte (CodigoQR, Fecha, Hora, WorkOrder, NoLugarEnCaja, Area, numestacion, numidpart, nomina_operador, nomina_calidad)
 
    VALUES (@NumSerie, @Fecha, @Hora, @WorkOrder, @NoLugarEnCaja, @Area, @estacion, @parametro, @nomina_operador, @nomina_calidad);";
            Console.WriteLine("PARAMETRO : " + parametro);
            try
            {
                using (MySqlConnection conn = Conexion.ObtenerConexion())
                {
                    using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                    {
                         
                        await conn.OpenAsync();

                        cmd.Parameters.AddWithValue("@NumSerie", numSerie);
                        cmd.Parameters.AddWithValue("@Fecha", fecha);
                        cmd.Parameters.AddWithValue("@Hora", hora);
                        // Only null WorkOrder and parametro become NULL, so an empty string is
                        // stored as empty. The two nomina values also become NULL when they are
                        // blank or whitespace. numSerie, area and estacion are sent as given.
                        cmd.Parameters.AddWithValue("@WorkOrder", workOrder ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@NoLugarEnCaja", noLugarEnCaja);
                        cmd.Parameters.AddWithValue("@Area", area);
                        cmd.Parameters.AddWithValue("@estacion", estacion);
                        cmd.Parameters.AddWithValue("@parametro", parametro ?? (object)DBNull.Value);
                        cmd.Parameters.AddWithValue("@nomina_operador", string.IsNullOrWhiteSpace(nominaOperador) ? (object)DBNull.Value : nominaOperador);
                        cmd.Parameters.AddWithValue("@nomina_calidad", string.IsNullOrWhiteSpace(nominaCalidad) ? (object)DBNull.Value : nominaCalidad);
                        // The id is taken from this command's LastInsertedId, the same way as in
                        // AltaCajaLogAsync.
                        await cmd.ExecuteNonQueryAsync();
                        long lastId = cmd.LastInsertedId;
                        return lastId > 0 ? (int)lastId : -1;
                    }
                }
            }
            catch (System.TimeoutException tex)
            {
                Console.WriteLine("[Timeout] " + tex.Message);
                return -1;
            }
            catch (System.InvalidOperationException ioex)
            {
                Console.WriteLine("[InvalidOp] " + ioex.Message);
                return -1;
            }
            catch (MySqlException ex)
            {
                Console.WriteLine("MySQL ERROR: " + ex.Message);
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
        /// One Reporte row for AltaLoteAsync. Its fields match the arguments of AltaAsync, and it
        /// uses the same column mapping.
        /// </summary>
        public sealed class ReporteLoteItem
        {
            public string NumSerie { get; set; }
            public string Fecha { get; set; }
            public string Hora { get; set; }
            public string WorkOrder { get; set; }
            public int NoLugarEnCaja { get; set; }
            public string Area { get; set; }
            public string Estacion { get; set; }
            public string Parametro { get; set; }
            public string NominaOperador { get; set; }
            public string NominaCalidad { get; set; }
        }

        /// <summary>
        /// Inserts the whole batch as a single multi-row INSERT inside a transaction. It returns
        /// the id reported for the first row, or -1. A null or empty list returns -1 before any
        /// connection is opened, and any error is logged and returns -1.
        /// </summary>
        public static async Task<int> AltaLoteAsync(IList<ReporteLoteItem> lote)
        {
            if (lote == null || lote.Count == 0) return -1;

            StringBuilder values = new StringBuilder();
            // Builds one placeholder tuple per item, with the item's index added to each name to
            // keep the names unique. For two items the text is
            // "(@NumSerie0,...,@NominaCalidad0),(@NumSerie1,...,@NominaCalidad1)". The binding
            // loop below must use the same names and index.
            for (int i = 0; i < lote.Count; i++)
            {
                if (i > 0) values.Append(",");
                values.Append("(@NumSerie").Append(i)
                      .Append(",@Fecha").Append(i)
                      .Append(",@Hora").Append(i)
                      .Append(",@WorkOrder").Append(i)
                      .Append(",@NoLugarEnCaja").Append(i)
                      .Append(",@Area").Append(i)
                      .Append(",@Estacion").Append(i)
                      .Append(",@Parametro").Append(i)
                      .Append(",@NominaOperador").Append(i)
                      .Append(",@NominaCalidad").Append(i)
                      .Append(")");
            }

            // The column list is fixed, so the order of placeholders inside each tuple must follow
            // it: CodigoQR, Fecha, Hora, WorkOrder, NoLugarEnCaja, Area, numestacion, numidpart,
            // nomina_operador, nomina_calidad.
            string sql = "INSERT INTO Reporte (CodigoQR, Fecha, Hora, WorkOrder, NoLugarEnCaja, Area, numestacion, numidpart, nomina_operador, nomina_calidad) VALUES " + values + ";";

            try
            {
                using (MySqlConnection conn = Conexion.ObtenerConexion())
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    await conn.OpenAsync();
                    // Commit runs only after the INSERT succeeds. If the INSERT throws, the using
                    // block disposes the transaction without committing it, and the catch below
                    // returns -1.
                    using (MySqlTransaction tx = conn.BeginTransaction())
                    {
                        // The command was created before the transaction began, so the transaction
                        // has to be attached here before the command runs.
                        cmd.Transaction = tx;

                        // Null handling matches AltaAsync: WorkOrder and Parametro become NULL
                        // only when null, and the nominas become NULL when blank.
                        for (int i = 0; i < lote.Count; i++)
                        {
                            var item = lote[i];
                            cmd.Parameters.AddWithValue("@NumSerie" + i, item.NumSerie);
                            cmd.Parameters.AddWithValue("@Fecha" + i, item.Fecha);
                            cmd.Parameters.AddWithValue("@Hora" + i, item.Hora);
                            cmd.Parameters.AddWithValue("@WorkOrder" + i, item.WorkOrder ?? (object)DBNull.Value);
                            cmd.Parameters.AddWithValue("@NoLugarEnCaja" + i, item.NoLugarEnCaja);
                            cmd.Parameters.AddWithValue("@Area" + i, item.Area);
                            cmd.Parameters.AddWithValue("@Estacion" + i, item.Estacion);
                            cmd.Parameters.AddWithValue("@Parametro" + i, item.Parametro ?? (object)DBNull.Value);
                            cmd.Parameters.AddWithValue("@NominaOperador" + i, string.IsNullOrWhiteSpace(item.NominaOperador) ? (object)DBNull.Value : item.NominaOperador);
                            cmd.Parameters.AddWithValue("@NominaCalidad" + i, string.IsNullOrWhiteSpace(item.NominaCalidad) ? (object)DBNull.Value : item.NominaCalidad);
                        }

                        await cmd.ExecuteNonQueryAsync();

                        // Con AUTO_INCREMENT e InnoDB, LAST_INSERT_ID() al inicio de un insert multiple
                        // regresa el primer ID generado por ese INSERT. Esto sí sirve cuando se
                        // inserta en una sola instrucción multiple de golpe.
                        int firstId = (int)cmd.LastInsertedId;
                        // The id is read before Commit, while the command's result is still
                        // current, and it is returned only after the commit succeeds.
                        tx.Commit();
                        return firstId > 0 ? firstId : -1;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("MySQL ERROR lote Reporte: " + ex.Message);
                return -1;
            }
        }

       
        /// <summary>
        /// Returns true when at least one Reporte row has numidpart equal to the trimmed parametro.
        /// Non-blank numeroParte and estacion narrow the match to CodigoQR and numestacion. A blank
        /// parametro returns false without a query. A database error also returns false, so the
        /// caller sees a failure the same way as "not registered".
        /// </summary>
        public static bool ExisteParametroRegistrado(string parametro, string numeroParte = null, string estacion = null)
        {
            if (string.IsNullOrWhiteSpace(parametro)) return false;

            try
            {
                using (MySqlConnection c = Conexion.ObtenerConexion())
                using (MySqlCommand cmd = new MySqlCommand(@"
SELECT COUNT(*)
FROM Reporte
WHERE numidpart = @parametro
  AND (@numeroParte IS NULL OR CodigoQR = @numeroParte)
  AND (@estacion IS NULL OR numestacion = @estacion);", c))
                {
                    c.Open();
                    cmd.Parameters.AddWithValue("@parametro", parametro.Trim());
                    // A blank filter is sent as NULL, which makes its "@x IS NULL OR ..." clause
                    // true for every row and turns the filter off. numeroParte is trimmed, but
                    // estacion is compared exactly as passed.
                    cmd.Parameters.AddWithValue("@numeroParte", string.IsNullOrWhiteSpace(numeroParte) ? (object)DBNull.Value : numeroParte.Trim());
                    cmd.Parameters.AddWithValue("@estacion", string.IsNullOrWhiteSpace(estacion) ? (object)DBNull.Value : estacion);

                    object result = cmd.ExecuteScalar();
                    // COUNT(*) always yields one row. The null and DBNull checks only guard the
                    // conversion, and any count above zero means the value exists.
                    if (result != null && result != DBNull.Value && Convert.ToInt32(result) > 0) return true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error validando parametro en MySQL: " + ex.Message);
            }

            return false;
        }

        /// <param name="restringirAreaL21c">false = se compara sin importar el Area.</param>
        public static bool ExisteEtiquetaL21cRegistradaHoy(string numeroParte, string consecutivo, bool restringirAreaL21c = true)
        {
            if (string.IsNullOrWhiteSpace(numeroParte) || string.IsNullOrWhiteSpace(consecutivo)) return false;

            try
            {
                using (MySqlConnection c = Conexion.ObtenerConexion())
                using (MySqlCommand cmd = new MySqlCommand(@"
SELECT COUNT(*)
FROM Reporte
WHERE (@restringirAreaL21c = 0 OR Area = 'L21C')
  AND CodigoQR = @numeroParte
  AND numidpart = @consecutivo
  AND DATE(Fecha) = CURDATE();", c))
                {
                    c.Open();
                    cmd.Parameters.AddWithValue("@numeroParte", numeroParte.Trim());
                    cmd.Parameters.AddWithValue("@consecutivo", consecutivo.Trim());
                    // The flag is sent as 1 or 0 because the SQL tests "= 0". With false the first
                    // clause is true for every row, so rows from every Area count. With true only
                    // Area 'L21C' counts.
                    cmd.Parameters.AddWithValue("@restringirAreaL21c", restringirAreaL21c ? 1 : 0);

                    object result = cmd.ExecuteScalar();
                    return result != null && result != DBNull.Value && Convert.ToInt32(result) > 0;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error validando etiqueta L21C diaria en MySQL: " + ex.Message);
                return false;
            }
        }



        /// <summary>
        /// Runs synchronously on the caller's thread and then returns an already completed Task.
        /// Errors are only logged, so the task never faults. When idInsertado is positive, it first
        /// tries to link an existing unlinked row, and it inserts a new row only if no such row is
        /// updated. The new row stores idInsertado as given, including -1 or 0.
        /// </summary>
        public static Task InsertarProcesadaAsync(int idInsertado, string numParte, string fecha, string hora, string workOrder, int noLugarEnCaja, string area, string estacion, string parametro)
        {
            Console.WriteLine($"[SQLITE Procesada] Intentando guardar DB={Program.dbPath} | IdInsertado={idInsertado} | NumParte={numParte} | WO={workOrder} | Lugar={noLugarEnCaja} | Estacion={estacion} | Parametro={parametro}");
            try
            {
                // The connection is opened inside the lock and disposed before the lock is
                // released. The lock covers both the UPDATE and the INSERT, so two calls in this
                // process cannot both claim the same -1 row.
                lock (LocalSqliteSync)
                using (var conn = AbrirConexionSqliteLocal())
                {
                    // Si la busqueda online encontro el IdInsertado, intentamos enlazar
                    // primero el registro "asumido" para que no se cree doble consumo o
                    // doble fila local de la misma pieza/caja.
                    if (idInsertado > 0)
                    {
                        // The WorkOrder and Parametro tests are written to handle NULL because a
                        // plain "=" against NULL is never true. A null argument matches only a
                        // NULL column. ORDER BY Id DESC LIMIT 1 picks the newest matching row, so
                        // one call links at most one row.
                        using (var upd = new SQLiteCommand(@"
UPDATE Procesada
   SET IdInsertado = @idInsertado
 WHERE Id = (
    SELECT Id
      FROM Procesada
     WHERE IdInsertado = -1
       AND NumParte = @numparte
       AND Fecha = @fecha
       AND Hora = @hora
       AND ((WorkOrder = @workOrder) OR (WorkOrder IS NULL AND @workOrder IS NULL))
       AND NoLugarEnCaja = @noLugar
       AND Area = @area
       AND Estacion = @estacion
       AND ((Parametro = @parametro) OR (Parametro IS NULL AND @parametro IS NULL))
     ORDER BY Id DESC
     LIMIT 1
 );", conn))
                        {
                            // The same helper binds all nine parameters for both statements. Here
                            // @idInsertado is the new value in SET, and the other eight identify
                            // the row.
                            AddProcesadaParameters(upd, idInsertado, numParte, fecha, hora, workOrder, noLugarEnCaja, area, estacion, parametro);
                            int rows = upd.ExecuteNonQuery();
                            if (rows > 0)
                            {
                                Console.WriteLine($"SQLITE REGISTRO LOCAL ACTUALIZADO IdInsertado={idInsertado} | NumParte={numParte} | WO={workOrder} | Lugar={noLugarEnCaja}");
                                // A linked row means the piece is already stored locally, so the
                                // method returns without reaching the INSERT.
                                return Task.CompletedTask;
                            }
                        }
                    }

                    // Reached when idInsertado is 0 or less, or when the UPDATE found no unlinked
                    // row with exactly the same values.
                    using (var cmd = new SQLiteCommand(@"
                    INSERT INTO Procesada
                        (IdInsertado, NumParte, Fecha, Hora, WorkOrder, NoLugarEnCaja, Area, Estacion, Parametro)
                    VALUES
                        (@idInsertado, @numparte, @fecha, @hora, @workOrder, @noLugar, @area, @estacion, @parametro);
                ", conn))
                    {
                        AddProcesadaParameters(cmd, idInsertado, numParte, fecha, hora, workOrder, noLugarEnCaja, area, estacion, parametro);

                        int rows = cmd.ExecuteNonQuery();
                        // The new local row id is only written to the log. It is not returned to
                        // the caller.
                        long localId = conn.LastInsertRowId;
                        Console.WriteLine($"SQLITE REGISTRO A LOCAL INSERT  IdLocal={localId} | Rows={rows} | IdInsertado={idInsertado} | NumParte={numParte} | WO={workOrder} | Lugar={noLugarEnCaja} | Parametro={parametro}");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"ERROR SQLITE REGISTRO A LOCAL  IdInsertado={idInsertado} | NumParte={numParte} | WO={workOrder} | Lugar={noLugarEnCaja} | Estacion={estacion} | Parametro={parametro} | DB={Program.dbPath} | Error={ex}");
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs on the thread pool. It sets IdInsertado only on the row with this local Id, and
        /// only while that row is still -1, so an id that is already linked is never overwritten.
        /// If either id is 0 or less, it does nothing. Errors are logged and the task completes
        /// normally.
        /// </summary>
        public static Task ActualizarProcesadaIdInsertadoAsync(int idLocal, int idInsertado)
        {
            return Task.Run(() =>
            {
                if (idLocal <= 0 || idInsertado <= 0) return;

                try
                {
                    lock (LocalSqliteSync)
                    using (var conn = AbrirConexionSqliteLocal())
                    using (var cmd = new SQLiteCommand("UPDATE Procesada SET IdInsertado = @idInsertado WHERE Id = @idLocal AND IdInsertado = -1;", conn))
                    {
                        cmd.Parameters.AddWithValue("@idInsertado", idInsertado);
                        cmd.Parameters.AddWithValue("@idLocal", idLocal);
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error actualizando Procesada local Id={idLocal}: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Binds the nine names used by both Procesada statements. A null workOrder or parametro
        /// becomes DBNull, and the other strings are passed as they are, including null.
        /// </summary>
        private static void AddProcesadaParameters(SQLiteCommand cmd, int idInsertado, string numParte, string fecha, string hora, string workOrder, int noLugarEnCaja, string area, string estacion, string parametro)
        {
            cmd.Parameters.AddWithValue("@idInsertado", idInsertado);
            cmd.Parameters.AddWithValue("@numparte", numParte);
            cmd.Parameters.AddWithValue("@fecha", fecha);
            cmd.Parameters.AddWithValue("@hora", hora);
            cmd.Parameters.AddWithValue("@workOrder", (object)workOrder ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@noLugar", noLugarEnCaja);
            cmd.Parameters.AddWithValue("@area", area);
            cmd.Parameters.AddWithValue("@estacion", estacion);
            cmd.Parameters.AddWithValue("@parametro", (object)parametro ?? DBNull.Value);
        }

        /// <summary>
        /// One local Procesada row. Id is the SQLite row id, and IdInsertado holds the linked MySQL
        /// Reporte id or -1.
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
        /// Lee hasta <paramref name="limite"/> piezas ya procesadas de la caja actual (mismo WorkOrder,
        /// y NumParte/Estacion si se mandan) en SQLite, ordenadas de la mas reciente a la mas antigua.
        /// </summary>
        public static List<Procesada> ObtenerProcesadasCaja(string workOrder, string numParte, string estacion, int limite)
        {
            var lista = new List<Procesada>();
            // A blank workOrder or a non-positive limite returns an empty list without opening the
            // database. Non-blank numParte and estacion narrow the result, and blank ones are sent
            // as NULL, which turns their filter off.
            if (string.IsNullOrWhiteSpace(workOrder) || limite <= 0) return lista;

            try
            {
                lock (LocalSqliteSync)
                using (var conn = AbrirConexionSqliteLocal())
                using (var cmd = new SQLiteCommand(@"
                SELECT Id, IdInsertado, NumParte, Fecha, Hora, WorkOrder, NoLugarEnCaja, Area, Estacion, Parametro
                FROM Procesada
                WHERE WorkOrder = @workOrder
                  AND (@numParte IS NULL OR NumParte = @numParte)
                  AND (@estacion IS NULL OR Estacion = @estacion)
                ORDER BY Id DESC
                LIMIT @limite;", conn))
                {
                    cmd.Parameters.AddWithValue("@workOrder", workOrder);
                    cmd.Parameters.AddWithValue("@numParte", string.IsNullOrWhiteSpace(numParte) ? (object)DBNull.Value : numParte);
                    cmd.Parameters.AddWithValue("@estacion", string.IsNullOrWhiteSpace(estacion) ? (object)DBNull.Value : estacion);
                    cmd.Parameters.AddWithValue("@limite", limite);

                    using (var rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            // NumParte, Fecha, Hora, Area and Estacion use ToString, so a NULL
                            // column becomes "". WorkOrder and Parametro become null, and a NULL
                            // NoLugarEnCaja becomes 0. An exception while reading returns the rows
                            // added so far.
                            lista.Add(new Procesada
                            {
                                Id = Convert.ToInt32(rd["Id"]),
                                IdInsertado = Convert.ToInt32(rd["IdInsertado"]),
                                NumParte = rd["NumParte"].ToString(),
                                Fecha = rd["Fecha"].ToString(),
                                Hora = rd["Hora"].ToString(),
                                WorkOrder = rd["WorkOrder"] == DBNull.Value ? null : rd["WorkOrder"].ToString(),
                                NoLugarEnCaja = rd["NoLugarEnCaja"] == DBNull.Value ? 0 : Convert.ToInt32(rd["NoLugarEnCaja"]),
                                Area = rd["Area"].ToString(),
                                Estacion = rd["Estacion"].ToString(),
                                Parametro = rd["Parametro"] == DBNull.Value ? null : rd["Parametro"].ToString()
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error leyendo Procesada SQLite: " + ex.Message);
            }
            return lista;
        }

        /// <summary>
        /// One local OlsReleasePendiente row. SapOk and ReleaseOk are stored as integers, and only
        /// the value 1 reads back as true.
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
        /// Returns the newest row for workOrder that has SapOk=1 and ReleaseOk=0. A non-blank
        /// numParte also narrows by NumParte. It returns null when nothing matches, when workOrder
        /// is blank, or on any error.
        /// </summary>
        public static OlsReleasePendiente ObtenerOlsReleasePendiente(string workOrder, string numParte = null)
        {
            if (string.IsNullOrWhiteSpace(workOrder)) return null;
            // This plain connection string has neither the Default Timeout nor the busy_timeout
            // setting used by AbrirConexionSqliteLocal.
            string connString = "Data Source=" + Program.dbPath + ";Version=3;";
            try
            {
                using (var conn = new SQLiteConnection(connString))
                using (var cmd = new SQLiteCommand(@"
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
                    cmd.Parameters.AddWithValue("@workOrder", workOrder);
                    cmd.Parameters.AddWithValue("@numParte", string.IsNullOrWhiteSpace(numParte) ? (object)DBNull.Value : numParte);
                    using (var rd = cmd.ExecuteReader())
                    {
                        // LIMIT 1 means only one row is read, and no row returns null.
                        if (!rd.Read()) return null;
                        return new OlsReleasePendiente
                        {
                            Id = Convert.ToInt32(rd["Id"]),
                            WorkOrder = rd["WorkOrder"].ToString(),
                            NumParte = rd["NumParte"].ToString(),
                            Snp = Convert.ToInt32(rd["Snp"]),
                            SapOk = Convert.ToInt32(rd["SapOk"]) == 1,
                            ReleaseOk = Convert.ToInt32(rd["ReleaseOk"]) == 1,
                            LoteSap = rd["LoteSap"] == DBNull.Value ? null : rd["LoteSap"].ToString(),
                            OperationSerial = rd["OperationSerial"] == DBNull.Value ? null : rd["OperationSerial"].ToString(),
                            FechaHora = rd["FechaHora"].ToString(),
                            UltimoError = rd["UltimoError"] == DBNull.Value ? null : rd["UltimoError"].ToString()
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
        /// In one transaction, deletes any row with the same WorkOrder and NumParte and inserts a
        /// new one, so the pair ends with a single fresh row. That row always has SapOk=1 and
        /// ReleaseOk=0, plus the current local time as "yyyy-MM-dd HH:mm:ss". A blank workOrder
        /// does nothing, and errors are only logged.
        /// </summary>
        public static void GuardarOlsReleasePendiente(string workOrder, string numParte, int snp, string loteSap, string operationSerial, string ultimoError = null)
        {
            if (string.IsNullOrWhiteSpace(workOrder)) return;
            string connString = "Data Source=" + Program.dbPath + ";Version=3;";
            try
            {
                using (var conn = new SQLiteConnection(connString))
                {
                    conn.Open();
                    using (var tx = conn.BeginTransaction())
                    {
                        using (var sel = new SQLiteCommand(@"DELETE FROM OlsReleasePendiente WHERE WorkOrder = @workOrder AND NumParte = @numParte;", conn, tx))
                        {
                            sel.Parameters.AddWithValue("@workOrder", workOrder);
                            // A blank numParte is stored and matched as "", not NULL. The read and
                            // delete methods treat a blank numParte as "any NumParte", so they
                            // still find this row.
                            sel.Parameters.AddWithValue("@numParte", string.IsNullOrWhiteSpace(numParte) ? "" : numParte);
                            sel.ExecuteNonQuery();
                        }
                        using (var ins = new SQLiteCommand(@"
                INSERT INTO OlsReleasePendiente
                    (WorkOrder, NumParte, Snp, SapOk, ReleaseOk, LoteSap, OperationSerial, FechaHora, UltimoError)
                VALUES
                    (@workOrder, @numParte, @snp, 1, 0, @loteSap, @operationSerial, @fechaHora, @ultimoError);", conn, tx))
                        {
                            ins.Parameters.AddWithValue("@workOrder", workOrder);
                            ins.Parameters.AddWithValue("@numParte", string.IsNullOrWhiteSpace(numParte) ? "" : numParte);
                            ins.Parameters.AddWithValue("@snp", snp);
                            ins.Parameters.AddWithValue("@loteSap", (object)loteSap ?? DBNull.Value);
                            ins.Parameters.AddWithValue("@operationSerial", (object)operationSerial ?? DBNull.Value);
                            ins.Parameters.AddWithValue("@fechaHora", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                            ins.Parameters.AddWithValue("@ultimoError", (object)ultimoError ?? DBNull.Value);
                            ins.ExecuteNonQuery();
                        }
                        // Commit runs only after both statements succeed. If one throws, the using
                        // block disposes the transaction without committing, so the earlier delete
                        // does not stay on its own.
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
        /// Deletes the OlsReleasePendiente rows for workOrder. A blank numParte is sent as NULL and
        /// removes every row of that work order whatever its NumParte. A blank workOrder does
        /// nothing, and errors are only logged.
        /// </summary>
        public static void BorrarOlsReleasePendiente(string workOrder, string numParte = null)
        {
            if (string.IsNullOrWhiteSpace(workOrder)) return;
            string connString = "Data Source=" + Program.dbPath + ";Version=3;";
            try
            {
                using (var conn = new SQLiteConnection(connString))
                using (var cmd = new SQLiteCommand(@"
                DELETE FROM OlsReleasePendiente
                WHERE WorkOrder = @workOrder
                  AND (@numParte IS NULL OR NumParte = @numParte);", conn))
                {
                    conn.Open();
                    cmd.Parameters.AddWithValue("@workOrder", workOrder);
                    cmd.Parameters.AddWithValue("@numParte", string.IsNullOrWhiteSpace(numParte) ? (object)DBNull.Value : numParte);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error borrando OlsReleasePendiente: " + ex.Message);
            }
        }

        /// <summary>
        /// Empties Procesada and ProcesadaDefectos on the thread pool in one transaction, so both
        /// tables are cleared together or neither is. There is no catch: an error faults the
        /// returned task and reaches whoever awaits it.
        /// </summary>
        public static async Task BorrarProcesadaAsync()
        {
            string connString = $"Data Source={Program.dbPath};Version=3;";
            await Task.Run(() =>
            {
                Console.WriteLine("BORRANDOLOS BORANDLO");
                using (var conn = new SQLiteConnection(connString))
                {
                    conn.Open();
                    using (var tx = conn.BeginTransaction())
                    {
                        using (var cmd = new SQLiteCommand("DELETE FROM Procesada;", conn, tx))
                        {
                            cmd.ExecuteNonQuery();
                        }
                        using (var cmd = new SQLiteCommand("DELETE FROM ProcesadaDefectos;", conn, tx))
                        {
                            cmd.ExecuteNonQuery();
                        }
                        tx.Commit();
                    }
                }
            });
        }


        /// <summary>
        /// Inserts one ReportePaint row and then, for each defect with a count above zero, one
        /// Reporte_DefectoPaint row that points to it through reporte_id. All inserts share one
        /// transaction. It returns true only after the commit, including when no defect has a
        /// positive count. An error in Open happens before the try and reaches the caller.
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
            bool exito = false;

            string sqlInsert = "INSERT INTO ReportePaint (CodPieza, Fecha, Hora, NG, OK, Linea, Total, nomina) " +
                               "VALUES (@CodPieza, @Fecha, @Hora, @NG, @OK, @LineaPintura, @Total, @nomina);";

            string sqlInsertDefecto = "INSERT INTO Reporte_DefectoPaint (reporte_id, TipoDefecto, CantidadDefecto) " +
                                      "VALUES (@reporte_id, @TipoDefecto, @CantidadDefecto);";

            using (MySqlConnection conn = Conexion.ObtenerConexion())
            {
                conn.Open();
                using (MySqlTransaction transaction = conn.BeginTransaction())
                {
                    try
                    {
                        int reporteId;

                        // Insertar el reporte principal
                        using (MySqlCommand cmd = new MySqlCommand(sqlInsert, conn, transaction))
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
                            // The defect rows need the header's id. A non-positive id throws,
                            // which sends control to the catch and rolls back the header insert.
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

                        // Insertar cada defecto individualmente
                        using (MySqlCommand cmd = new MySqlCommand(sqlInsertDefecto, conn, transaction))
                        {
                            // The parameters are declared once with their types and reused for
                            // every defect. Only their values change on each pass.
                            cmd.Parameters.Add("@reporte_id", MySqlDbType.Int32);
                            cmd.Parameters.Add("@TipoDefecto", MySqlDbType.VarChar);
                            cmd.Parameters.Add("@CantidadDefecto", MySqlDbType.Int32);

                            // Example: {"A": 2, "B": 0} writes one defect row, with TipoDefecto
                            // "A" and CantidadDefecto 2. "B" is skipped. A null dictionary throws
                            // here and rolls back the header insert.
                            foreach (var defecto in defectos)
                            {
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
                        // Capturar detalles de la excepción MySQL
                        Console.WriteLine($"SQL Error Number: {sqlEx.Number}");
                        Console.WriteLine($"SQL Error Message: {sqlEx.Message}");
                        Console.WriteLine($"Stack Trace: {sqlEx.StackTrace}");
                        transaction.Rollback();
                    }
                    catch (Exception ex)
                    {
                        // Capturar detalles de otras excepciones generales
                        Console.WriteLine($"General Error: {ex.Message}");
                        Console.WriteLine($"Stack Trace: {ex.StackTrace}");
                        transaction.Rollback();
                    }
                }
            }

            return exito;
        }


        /// <summary>
        /// Writes one Registro_Defecto row for each defect with a count above zero. Every row
        /// shares codPieza, fecha, hora, the nominas and the station. All inserts are in one
        /// transaction. An empty dictionary or all-zero counts commits nothing and still returns
        /// true. An error in Open happens before the try and reaches the caller.
        /// </summary>
        public static bool AltaRegistroDefecto(
      string codPieza,
      string fecha,
      string hora,
      Dictionary<string, int> defectos,
      string nominaOperador = null,
      string nominaCalidad = null)
        {
            bool exito = false;

            string sqlInsertDefecto = @"INSERT INTO Registro_Defecto 
                           (NoParte, TipoDefecto, CantidadDefecto, Fecha, Hora, numestacion, nomina_operador, nomina_calidad) 
                           VALUES (@NoParte, @TipoDefecto, @CantidadDefecto, @Fecha, @Hora, @estacion, @nomina_operador, @nomina_calidad);";

            Console.WriteLine("CODIGOS defectos insertando ");

            using (MySqlConnection conn = Conexion.ObtenerConexion())
            {
                conn.Open();
                using (MySqlTransaction transaction = conn.BeginTransaction())
                {
                    try
                    {
                        using (MySqlCommand cmd = new MySqlCommand(sqlInsertDefecto, conn, transaction))
                        {
                            cmd.Parameters.Add("@NoParte", MySqlDbType.VarChar);
                            cmd.Parameters.Add("@TipoDefecto", MySqlDbType.VarChar);
                            cmd.Parameters.Add("@CantidadDefecto", MySqlDbType.Int32);
                            cmd.Parameters.Add("@Fecha", MySqlDbType.VarChar);
                            cmd.Parameters.Add("@Hora", MySqlDbType.VarChar);
                            cmd.Parameters.Add("@estacion", MySqlDbType.VarChar);
                            cmd.Parameters.Add("@nomina_operador", MySqlDbType.VarChar);
                            cmd.Parameters.Add("@nomina_calidad", MySqlDbType.VarChar);

                            foreach (var defecto in defectos)
                            {
                                if (defecto.Value > 0)
                                {
                                    cmd.Parameters["@NoParte"].Value = codPieza;
                                    cmd.Parameters["@TipoDefecto"].Value = defecto.Key;
                                    cmd.Parameters["@CantidadDefecto"].Value = defecto.Value;
                                    cmd.Parameters["@Fecha"].Value = fecha;
                                    cmd.Parameters["@Hora"].Value = hora;
                                    // The station comes from the static Program.estacion, not from
                                    // an argument, and is read again on each pass. Blank nominas
                                    // become NULL.
                                    cmd.Parameters["@estacion"].Value = Program.estacion;
                                    cmd.Parameters["@nomina_operador"].Value = string.IsNullOrWhiteSpace(nominaOperador) ? (object)DBNull.Value : nominaOperador;
                                    cmd.Parameters["@nomina_calidad"].Value = string.IsNullOrWhiteSpace(nominaCalidad) ? (object)DBNull.Value : nominaCalidad;

                                    cmd.ExecuteNonQuery();
                                }
                            }
                        }

                        // Reached only when every insert succeeded. Any exception in the loop
                        // rolls back all rows written so far in this call.
                        transaction.Commit();
                        exito = true;
                    }
                    catch (MySqlException ex)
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
            }

            return exito;
        }

        /// <summary>
        /// Appends the time, message and stack trace to a fixed log file, creating the folder first
        /// if needed. If the write fails, it shows a modal MessageBox on the calling thread, so it
        /// should run where a UI message can be shown.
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

                using (StreamWriter writer = new StreamWriter(logPath, true))
                {
                    await writer.WriteLineAsync($"{DateTime.Now}: {ex.Message}");
                    await writer.WriteLineAsync(ex.StackTrace);
                }
            }
            catch
            {
                MessageBox.Show("No se pudo escribir en el log de errores.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }





        /// <summary>
        /// Inserts one ProcesadaDefectos row on the thread pool. It takes no lock and has no catch,
        /// so an error faults the returned task.
        /// </summary>
        public static Task InsertarProcesadaDefectosAsync(string numSerie, string fecha, string hora, string defecto)
        {
            return Task.Run(() =>
            {
                string connString = "Data Source=" + Program.dbPath + ";Version=3;";
                using (var conn = new SQLiteConnection(connString))
                {
                    conn.Open();
                    using (var cmd = new SQLiteCommand(@"
                INSERT INTO ProcesadaDefectos
                    (NumSerie, Fecha, Hora, Defecto)
                VALUES
                    (@numserie, @fecha, @hora, @defecto);
            ", conn))
                    {
                        cmd.Parameters.AddWithValue("@numserie", numSerie);
                        cmd.Parameters.AddWithValue("@fecha", fecha);
                        cmd.Parameters.AddWithValue("@hora", hora);
                        cmd.Parameters.AddWithValue("@defecto", defecto);
                        cmd.ExecuteNonQuery();
                    }
                }
            });
        }



        /// <summary>
        /// Reads every ProcesadaDefectos row on the thread pool, with no filter and no ORDER BY, so
        /// the row order is whatever SQLite returns. NULL text columns become "". Errors fault the
        /// returned task.
        /// </summary>
        public static Task<List<RegistroDefecto>> ObtenerDefectosProcesadosAsync()
        {
            return Task.Run(() =>
            {
                var lista = new List<RegistroDefecto>();
                string connString = "Data Source=" + Program.dbPath + ";Version=3;";

                using (var conn = new SQLiteConnection(connString))
                {
                    conn.Open();
                    using (var cmd = new SQLiteCommand(@"
                SELECT Id, NumSerie, Fecha, Hora, Defecto
                  FROM ProcesadaDefectos;
            ", conn))
                    using (var rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            lista.Add(new RegistroDefecto
                            {
                                Id = Convert.ToInt32(rd["Id"]),
                                NumSerie = rd["NumSerie"].ToString(),
                                Fecha = rd["Fecha"].ToString(),
                                Hora = rd["Hora"].ToString(),
                                Defecto = rd["Defecto"].ToString()
                            });
                        }
                    }
                }
                return lista;
            });
        }



        /// <summary>
        /// Returns one entry per Modelo row whose NombreModelo equals the argument. Each entry
        /// holds the name as stored. It returns an empty list when nothing matches, and errors
        /// reach the caller because there is no catch.
        /// </summary>
        public static List<Modelos.Mod> buscar(string  Modelo)
        {
            List<Modelos.Mod> Lista = new List<Modelos.Mod>();
            string sql = "Select NombreModelo from Modelo where NombreModelo=@id";
            var conn = Conexion.ObtenerConexion();
            using (conn)
            {
                conn.Open();
                MySqlCommand cmd = new MySqlCommand(sql, conn);
                cmd.Parameters.AddWithValue("@id", Modelo);
                MySqlDataReader reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    var registro = new Modelos.Mod
                    {
                        NomModelo = reader["NombreModelo"].ToString()
                    };
                    Lista.Add(registro);
                }

                // The reader is closed before the connection. The using block would also dispose
                // the connection after the early return.
                reader.Close();
                conn.Close();
                return Lista;
            }
        }

        /// <summary>
        /// Deletes every row of the MySQL Reporte table, with no filter. It returns false only when
        /// no row was affected, which means the table was already empty. Errors reach the caller.
        /// </summary>
        public static bool Eliminar()
        {
            string sql = "Delete from Reporte";
            var conn = Conexion.ObtenerConexion();
            using (conn)
            {
                conn.Open();
                MySqlCommand cmd = new MySqlCommand(sql, conn);
                
                int resultado = cmd.ExecuteNonQuery();
                if (resultado == 0)
                    return false;
               
                return true;
            }
        }

    }
}
