/*
 * A System.Timers.Timer tick runs SincronizarAsync. It reads every pending row from the local
 * Reportes table through LeerPendientes, sends the batch to MySQL through SubirAsync and, only
 * when that returns true, removes exactly those ids through BorrarLocales. Apart from the timer,
 * the _enCurso flag is the only state shared between ticks; Sync guards only the creation of the
 * timer. The local columns numestacion and numidpart reach the same-named MySQL columns through
 * the Estacion and Parametro fields of Pendiente. Errors are only written to the console, so
 * nothing reaches the operator screens.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;

namespace BelreVex
{
    /// <summary>
    /// Uploads the pieces kept offline in the local SQLite Reportes table (respaldo.db) to the
    /// MySQL Reporte table every 3 minutes. One timer serves the whole process: IniciarTimer
    /// ignores repeated calls. A cycle uploads every local row in one transaction and deletes the
    /// local rows only after the commit; a failed cycle leaves them for the next one.
    /// </summary>
    public static class SincronizadorRegistros
    {
        /// <summary>
        /// Locks only the check and creation of _timer, so two threads calling IniciarTimer at the
        /// same moment still start a single timer.
        /// </summary>
        private static readonly object Sync = new object();
        private static System.Timers.Timer _timer;
        /// <summary>
        /// 1 while a cycle runs and 0 otherwise; it is read and set only through Interlocked.
        /// </summary>
        private static int _enCurso;

        public static void IniciarTimer()
        {
            lock (Sync)
            {
                if (_timer != null) return;
                // 180 * 1000 ms is 180 000 ms, or three minutes. AutoReset keeps the timer firing,
                // and the first cycle runs one interval after Start, not at once.
                _timer = new System.Timers.Timer(180 * 1000) { AutoReset = true };
                // Elapsed runs on a pool thread, so a slow upload can overlap the next tick; the
                // guard at the top of SincronizarAsync covers that case.
                _timer.Elapsed += async (sender, e) => await SincronizarAsync();
                _timer.Start();
            }
        }

        /// <summary>
        /// One local row as LeerPendientes reads it; Id is the SQLite key used later to delete it.
        /// </summary>
        private sealed class Pendiente
        {
            public long Id;
            public string CodigoQR, Fecha, Hora, WorkOrder, Area, Estacion, Parametro;
            public int NoLugarEnCaja;
        }

        private static async Task SincronizarAsync()
        {
            // A cycle that is still running makes the next tick return at once.
            if (Interlocked.Exchange(ref _enCurso, 1) == 1) return;
            try
            {
                List<Pendiente> pendientes = LeerPendientes();
                if (pendientes.Count == 0) return;

                if (await SubirAsync(pendientes))
                {
                    BorrarLocales(pendientes.Select(p => p.Id).ToList());
                    Console.WriteLine($"[SYNC] {pendientes.Count} registros locales subidos a Reporte.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[SYNC] Error sincronizando registros locales: " + ex.Message);
            }
            finally
            {
                // Reset in finally so that an exception or an early return never leaves the flag
                // set and blocks every later cycle.
                Interlocked.Exchange(ref _enCurso, 0);
            }
        }

        private static List<Pendiente> LeerPendientes()
        {
            var lista = new List<Pendiente>();
            using (var conn = new SQLiteConnection("Data Source=" + Program.dbPath + ";Version=3;"))
            {
                conn.Open();
                using (var existe = new SQLiteCommand("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'Reportes'", conn))
                {
                    // A database with no Reportes table yet gives an empty list, which ends the
                    // cycle without contacting MySQL.
                    if (Convert.ToInt32(existe.ExecuteScalar()) == 0) return lista;
                }
                // ORDER BY Id uploads the rows in the order they were stored locally.
                using (var cmd = new SQLiteCommand("SELECT Id, CodigoQR, Fecha, Hora, WorkOrder, NoLugarEnCaja, Area, numestacion, numidpart FROM Reportes ORDER BY Id", conn))
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        lista.Add(new Pendiente
                        {
                            Id = Convert.ToInt64(rd["Id"]),
                            CodigoQR = rd["CodigoQR"]?.ToString(),
                            Fecha = rd["Fecha"]?.ToString(),
                            Hora = rd["Hora"]?.ToString(),
                            WorkOrder = rd["WorkOrder"] == DBNull.Value ? null : rd["WorkOrder"].ToString(),
                            NoLugarEnCaja = rd["NoLugarEnCaja"] == DBNull.Value ? 0 : Convert.ToInt32(rd["NoLugarEnCaja"]),
                            Area = rd["Area"]?.ToString(),
                            Estacion = rd["numestacion"] == DBNull.Value ? null : rd["numestacion"].ToString(),
                            Parametro = rd["numidpart"] == DBNull.Value ? null : rd["numidpart"].ToString()
                        });
                    }
                }
            }
            return lista;
        }

        /// <summary>
        /// Returns true only after the commit. Any failure, including no connection, returns false.
        /// Disposing the uncommitted transaction rolls back the rows already inserted in this
        /// cycle, so MySQL gets the whole batch or none of it.
        /// </summary>
        private static async Task<bool> SubirAsync(List<Pendiente> pendientes)
        {
            const string sql = "INSERT INTO Reporte (CodigoQR, Fecha, Hora, WorkOrder, NoLugarEnCaja, Area, numestacion, numidpart) VALUES (@CodigoQR, @Fecha, @Hora, @WorkOrder, @NoLugarEnCaja, @Area, @numestacion, @numidpart);";
            try
            {
                using (MySqlConnection conn = Conexion.ObtenerConexion())
                {
                    await conn.OpenAsync();
                    using (MySqlTransaction tx = conn.BeginTransaction())
                    {
                        foreach (Pendiente p in pendientes)
                        {
                            // Each row gets its own command, but all of them run on the same
                            // connection and transaction.
                            using (var cmd = new MySqlCommand(sql, conn, tx))
                            {
                                cmd.Parameters.AddWithValue("@CodigoQR", p.CodigoQR);
                                cmd.Parameters.AddWithValue("@Fecha", p.Fecha);
                                cmd.Parameters.AddWithValue("@Hora", p.Hora);
                                // Optional fields that were NULL locally are sent as SQL NULL
                                // rather than as empty text.
                                cmd.Parameters.AddWithValue("@WorkOrder", (object)p.WorkOrder ?? DBNull.Value);
                                cmd.Parameters.AddWithValue("@NoLugarEnCaja", p.NoLugarEnCaja);
                                cmd.Parameters.AddWithValue("@Area", p.Area);
                                cmd.Parameters.AddWithValue("@numestacion", (object)p.Estacion ?? DBNull.Value);
                                cmd.Parameters.AddWithValue("@numidpart", (object)p.Parametro ?? DBNull.Value);
                                await cmd.ExecuteNonQueryAsync();
                            }
                        }
                        tx.Commit();
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[SYNC] Sin conexión a MySQL o error al subir; se reintenta en 3 minutos: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Deletes by the ids read at the start of the cycle, so rows stored locally while the
        /// upload ran stay for the next cycle.
        /// </summary>
        private static void BorrarLocales(List<long> ids)
        {
            using (var conn = new SQLiteConnection("Data Source=" + Program.dbPath + ";Version=3;"))
            {
                conn.Open();
                using (var tx = conn.BeginTransaction())
                using (var cmd = new SQLiteCommand("DELETE FROM Reportes WHERE Id = @id", conn, tx))
                {
                    // The parameter is created once and only its value changes per id; the single
                    // transaction turns all the deletes into one write.
                    var id = cmd.Parameters.Add("@id", System.Data.DbType.Int64);
                    foreach (long valor in ids)
                    {
                        id.Value = valor;
                        cmd.ExecuteNonQuery();
                    }
                    tx.Commit();
                }
            }
        }
    }
}
