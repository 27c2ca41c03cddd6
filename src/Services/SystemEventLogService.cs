/*
 * Records application events and errors in a SystemEventLog table of the local SQLite database and
 * reads them back for diagnosis. EnsureSchemaAndRetention creates the table and indexes and prunes
 * rows older than 90 days. Info, Error and Fatal all pass into Write, which snapshots process
 * resources through CaptureRuntime, binds each column through AddParameters and returns the new
 * row id. Schema work and inserts share one static lock, and a database failure in either goes to
 * a text fallback file instead of throwing. Query builds a filtered, newest-first select and maps
 * its rows with ReadEntry.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace BelreVex.Services
{
    /// <summary>
    /// Registro histórico propio de la aplicación: conserva eventos operativos y errores
    /// con suficiente contexto para diagnóstico posterior.
    /// </summary>
    public sealed class SystemEventLogEntry
    {
        /// <summary>
        /// Row id assigned by SQLite. Write returns it but does not set it on the entry, so it is
        /// only filled when rows are read back by Query.
        /// </summary>
        public long Id { get; set; }
        /// <summary>
        /// Local time, stored as text in a fixed-width format so that string comparison follows
        /// time order.
        /// </summary>
        public DateTime FechaHora { get; set; }
        public string Nivel { get; set; }
        public string Categoria { get; set; }
        public string Formulario { get; set; }
        public string Paso { get; set; }
        public string Mensaje { get; set; }
        public string ExceptionType { get; set; }
        public string StackTrace { get; set; }
        public string InnerException { get; set; }
        public string WorkOrder { get; set; }
        public string NumeroParte { get; set; }
        /// <summary>
        /// Null when not applicable. Fatal leaves it null unless the global value is positive.
        /// </summary>
        public int? Snp { get; set; }
        public string Serial { get; set; }
        public string Impresora { get; set; }
        public string Estacion { get; set; }
        public string Area { get; set; }
        public string Operador { get; set; }
        public string Version { get; set; }
        /// <summary>
        /// Process and GUI-resource figures captured at write time. They are zero when capture
        /// fails or the stored value is NULL.
        /// </summary>
        public long MemoriaPrivada { get; set; }
        public long MemoriaAdministrada { get; set; }
        public int Handles { get; set; }
        public int ObjetosGdi { get; set; }
        public int ObjetosUser { get; set; }
        public int ThreadId { get; set; }
        /// <summary>
        /// Free text that the Query search also matches.
        /// </summary>
        public string DatosExtra { get; set; }
    }

    public static class SystemEventLogService
    {
        /// <summary>
        /// Serializes schema maintenance and inserts across threads. Query does not take this lock.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Selector values passed to GetGuiResources to count the process's GDI objects and USER
        /// objects.
        /// </summary>
        private const int GrGdiObjects = 0;
        private const int GrUserObjects = 1;

        [DllImport("user32.dll")]
        private static extern int GetGuiResources(IntPtr hProcess, int uiFlags);

        /// <summary>
        /// Can run on every start because each CREATE uses IF NOT EXISTS. The trailing DELETE
        /// applies 90-day retention by comparing formatted timestamp strings.
        /// </summary>
        public static void EnsureSchemaAndRetention()
        {
            lock (SyncRoot)
            {
                try
                {
                    using (var connection = OpenConnection())
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = @"
CREATE TABLE IF NOT EXISTS SystemEventLog (
  Id INTEGER PRIMARY KEY AUTOINCREMENT,
  FechaHora TEXT NOT NULL,
  Nivel TEXT NOT NULL,
  Categoria TEXT,
  Formulario TEXT,
  Paso TEXT,
  Mensaje TEXT,
  ExceptionType TEXT,
  StackTrace TEXT,
  InnerException TEXT,
  WorkOrder TEXT,
  NumeroParte TEXT,
  Snp INTEGER,
  Serial TEXT,
  Impresora TEXT,
  Estacion TEXT,
  Area TEXT,
  Operador TEXT,
  Version TEXT,
  MemoriaPrivada INTEGER,
  MemoriaAdministrada INTEGER,
  Handles INTEGER,
  ObjetosGdi INTEGER,
  ObjetosUser INTEGER,
  ThreadId INTEGER,
  DatosExtra TEXT
);
CREATE INDEX IF NOT EXISTS IX_SystemEventLog_FechaHora ON SystemEventLog(FechaHora);
CREATE INDEX IF NOT EXISTS IX_SystemEventLog_Nivel ON SystemEventLog(Nivel);
CREATE INDEX IF NOT EXISTS IX_SystemEventLog_Categoria ON SystemEventLog(Categoria);
CREATE INDEX IF NOT EXISTS IX_SystemEventLog_Formulario ON SystemEventLog(Formulario);
CREATE INDEX IF NOT EXISTS IX_SystemEventLog_WorkOrder ON SystemEventLog(WorkOrder);
DELETE FROM SystemEventLog WHERE FechaHora < @cutoff;";
                        // The cutoff uses the same format and local clock as FechaHora. A row
                        // written 91 days ago sorts below it and is deleted, while one from 89
                        // days ago is kept.
                        command.Parameters.AddWithValue("@cutoff", DateTime.Now.AddDays(-90).ToString("yyyy-MM-ddTHH:mm:ss.fff"));
                        command.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    // A schema or retention failure is written to the fallback file and not
                    // rethrown, so the caller continues.
                    WriteFallback("SCHEMA", ex.ToString());
                }
            }
        }

        /// <summary>
        /// INFO level with no exception. Returns Write's row id, or -1 if the insert failed.
        /// </summary>
        public static long Info(string categoria, string formulario, string paso, string mensaje,
                                string workOrder = null, string numeroParte = null, int? snp = null,
                                string serial = null, string impresora = null, string datosExtra = null)
        {
            return Write("INFO", categoria, formulario, paso, mensaje, null, workOrder, numeroParte, snp, serial, impresora, datosExtra);
        }

        /// <summary>
        /// Differs from Info only in level and in carrying an exception, whose type, stack trace
        /// and inner exception text fill their own columns.
        /// </summary>
        public static long Error(string categoria, string formulario, string paso, string mensaje, Exception exception,
                                 string workOrder = null, string numeroParte = null, int? snp = null,
                                 string serial = null, string impresora = null, string datosExtra = null)
        {
            return Write("ERROR", categoria, formulario, paso, mensaje, exception, workOrder, numeroParte, snp, serial, impresora, datosExtra);
        }

        /// <summary>
        /// Takes work order, model, serial and SNP from the Program globals instead of parameters.
        /// An SNP of zero or less is stored as NULL, and a null message falls back to the exception
        /// message or "Error fatal".
        /// </summary>
        public static long Fatal(string categoria, string formulario, string paso, Exception exception, string mensaje = null)
        {
            return Write("FATAL", categoria, formulario, paso, mensaje ?? (exception == null ? "Error fatal" : exception.Message),
                         exception, Program.WO, Program.modelo, Program.snp > 0 ? (int?)Program.snp : null,
                         Program.operationSerial, null, null);
        }

        private static long Write(string nivel, string categoria, string formulario, string paso, string mensaje,
                                  Exception exception, string workOrder, string numeroParte, int? snp,
                                  string serial, string impresora, string datosExtra)
        {
            // The entry, including the resource counters, is built before the lock is taken.
            // Station, area, operator and version always come from the Program globals.
            var e = CaptureRuntime(new SystemEventLogEntry
            {
                FechaHora = DateTime.Now,
                Nivel = nivel ?? "INFO",
                Categoria = categoria,
                Formulario = formulario,
                Paso = paso,
                Mensaje = mensaje,
                ExceptionType = exception == null ? null : exception.GetType().FullName,
                StackTrace = exception == null ? null : exception.StackTrace,
                InnerException = exception != null && exception.InnerException != null ? exception.InnerException.ToString() : null,
                WorkOrder = workOrder,
                NumeroParte = numeroParte,
                Snp = snp,
                Serial = serial,
                Impresora = impresora,
                Estacion = Program.estacion,
                Area = Program.area,
                Operador = Program.nomina,
                Version = Program.version,
                ThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId,
                DatosExtra = datosExtra
            });

            lock (SyncRoot)
            {
                try
                {
                    using (var connection = OpenConnection())
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = @"
INSERT INTO SystemEventLog
(FechaHora,Nivel,Categoria,Formulario,Paso,Mensaje,ExceptionType,StackTrace,InnerException,
 WorkOrder,NumeroParte,Snp,Serial,Impresora,Estacion,Area,Operador,Version,
 MemoriaPrivada,MemoriaAdministrada,Handles,ObjetosGdi,ObjetosUser,ThreadId,DatosExtra)
VALUES
(@FechaHora,@Nivel,@Categoria,@Formulario,@Paso,@Mensaje,@ExceptionType,@StackTrace,@InnerException,
 @WorkOrder,@NumeroParte,@Snp,@Serial,@Impresora,@Estacion,@Area,@Operador,@Version,
 @MemoriaPrivada,@MemoriaAdministrada,@Handles,@ObjetosGdi,@ObjetosUser,@ThreadId,@DatosExtra);
SELECT last_insert_rowid();";
                        AddParameters(command, e);
                        // last_insert_rowid runs on the same connection as the insert, so it
                        // returns this row's id.
                        return Convert.ToInt64(command.ExecuteScalar());
                    }
                }
                catch (Exception ex)
                {
                    // On a database error the event is kept in the fallback file: the full
                    // exception text if there is one, otherwise the message, followed by the
                    // logger's own error. The -1 return signals the failure.
                    WriteFallback(paso, (exception == null ? mensaje : exception.ToString()) + Environment.NewLine + "LOGGER: " + ex);
                    return -1;
                }
            }
        }

        /// <summary>
        /// Returns rows whose FechaHora lies in the inclusive range from..to, newest id first.
        /// Database exceptions are not caught here and reach the caller.
        /// </summary>
        public static List<SystemEventLogEntry> Query(DateTime from, DateTime to, string nivel, string categoria,
                                                      string formulario, string paso, string search, int maxRows = 2000)
        {
            var result = new List<SystemEventLogEntry>();
            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand())
            {
                var sql = new StringBuilder("SELECT * FROM SystemEventLog WHERE FechaHora >= @from AND FechaHora <= @to");
                command.Parameters.AddWithValue("@from", from.ToString("yyyy-MM-ddTHH:mm:ss.fff"));
                command.Parameters.AddWithValue("@to", to.ToString("yyyy-MM-ddTHH:mm:ss.fff"));
                AddFilter(sql, command, "Nivel", nivel);
                AddFilter(sql, command, "Categoria", categoria);
                AddFilter(sql, command, "Formulario", formulario);
                AddFilter(sql, command, "Paso", paso);
                // Search is a substring match across five columns, so % and _ in the search text
                // act as LIKE wildcards.
                if (!string.IsNullOrWhiteSpace(search))
                {
                    sql.Append(" AND (WorkOrder LIKE @search OR NumeroParte LIKE @search OR Estacion LIKE @search OR Mensaje LIKE @search OR DatosExtra LIKE @search)");
                    command.Parameters.AddWithValue("@search", "%" + search.Trim() + "%");
                }
                sql.Append(" ORDER BY Id DESC LIMIT @limit");
                // The limit is clamped to 1..10000. For example, maxRows 0 gives 1 row and 50000
                // gives 10000.
                command.Parameters.AddWithValue("@limit", Math.Max(1, Math.Min(maxRows, 10000)));
                command.CommandText = sql.ToString();
                using (var reader = command.ExecuteReader())
                    while (reader.Read()) result.Add(ReadEntry(reader));
            }
            return result;
        }

        /// <summary>
        /// Each call opens a new connection that the caller must dispose. Busy Timeout 3000 makes a
        /// locked database wait about 3 s before the command fails.
        /// </summary>
        private static SQLiteConnection OpenConnection()
        {
            var connection = new SQLiteConnection("Data Source=" + Program.dbPath + ";Version=3;Busy Timeout=3000;");
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Capture is best effort: any failure leaves the counters at zero and the entry is still
        /// written. GC.GetTotalMemory(false) reads the managed heap size without forcing a
        /// collection.
        /// </summary>
        private static SystemEventLogEntry CaptureRuntime(SystemEventLogEntry entry)
        {
            try
            {
                using (var process = Process.GetCurrentProcess())
                {
                    entry.MemoriaPrivada = process.PrivateMemorySize64;
                    entry.MemoriaAdministrada = GC.GetTotalMemory(false);
                    entry.Handles = process.HandleCount;
                    entry.ObjetosGdi = GetGuiResources(process.Handle, GrGdiObjects);
                    entry.ObjetosUser = GetGuiResources(process.Handle, GrUserObjects);
                }
            }
            catch { }
            return entry;
        }

        /// <summary>
        /// Null or empty strings are bound as NULL through Db, so they read back as empty strings.
        /// An SNP without a value is also bound as NULL.
        /// </summary>
        private static void AddParameters(SQLiteCommand command, SystemEventLogEntry e)
        {
            command.Parameters.AddWithValue("@FechaHora", e.FechaHora.ToString("yyyy-MM-ddTHH:mm:ss.fff"));
            command.Parameters.AddWithValue("@Nivel", Db(e.Nivel));
            command.Parameters.AddWithValue("@Categoria", Db(e.Categoria));
            command.Parameters.AddWithValue("@Formulario", Db(e.Formulario));
            command.Parameters.AddWithValue("@Paso", Db(e.Paso));
            command.Parameters.AddWithValue("@Mensaje", Db(e.Mensaje));
            command.Parameters.AddWithValue("@ExceptionType", Db(e.ExceptionType));
            command.Parameters.AddWithValue("@StackTrace", Db(e.StackTrace));
            command.Parameters.AddWithValue("@InnerException", Db(e.InnerException));
            command.Parameters.AddWithValue("@WorkOrder", Db(e.WorkOrder));
            command.Parameters.AddWithValue("@NumeroParte", Db(e.NumeroParte));
            command.Parameters.AddWithValue("@Snp", e.Snp.HasValue ? (object)e.Snp.Value : DBNull.Value);
            command.Parameters.AddWithValue("@Serial", Db(e.Serial));
            command.Parameters.AddWithValue("@Impresora", Db(e.Impresora));
            command.Parameters.AddWithValue("@Estacion", Db(e.Estacion));
            command.Parameters.AddWithValue("@Area", Db(e.Area));
            command.Parameters.AddWithValue("@Operador", Db(e.Operador));
            command.Parameters.AddWithValue("@Version", Db(e.Version));
            command.Parameters.AddWithValue("@MemoriaPrivada", e.MemoriaPrivada);
            command.Parameters.AddWithValue("@MemoriaAdministrada", e.MemoriaAdministrada);
            command.Parameters.AddWithValue("@Handles", e.Handles);
            command.Parameters.AddWithValue("@ObjetosGdi", e.ObjetosGdi);
            command.Parameters.AddWithValue("@ObjetosUser", e.ObjetosUser);
            command.Parameters.AddWithValue("@ThreadId", e.ThreadId);
            command.Parameters.AddWithValue("@DatosExtra", Db(e.DatosExtra));
        }

        private static void AddFilter(StringBuilder sql, SQLiteCommand command, string column, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            sql.Append(" AND ").Append(column).Append(" = @").Append(column);
            command.Parameters.AddWithValue("@" + column, value.Trim());
        }

        /// <summary>
        /// An unparseable date leaves FechaHora at DateTime.MinValue. NULL text columns come back
        /// as empty strings and NULL counters as 0.
        /// </summary>
        private static SystemEventLogEntry ReadEntry(SQLiteDataReader r)
        {
            DateTime fecha;
            DateTime.TryParse(Convert.ToString(r["FechaHora"]), out fecha);
            return new SystemEventLogEntry
            {
                Id = Convert.ToInt64(r["Id"]),
                FechaHora = fecha,
                Nivel = Convert.ToString(r["Nivel"]),
                Categoria = Convert.ToString(r["Categoria"]),
                Formulario = Convert.ToString(r["Formulario"]),
                Paso = Convert.ToString(r["Paso"]),
                Mensaje = Convert.ToString(r["Mensaje"]),
                ExceptionType = Convert.ToString(r["ExceptionType"]),
                StackTrace = Convert.ToString(r["StackTrace"]),
                InnerException = Convert.ToString(r["InnerException"]),
                WorkOrder = Convert.ToString(r["WorkOrder"]),
                NumeroParte = Convert.ToString(r["NumeroParte"]),
                Snp = r["Snp"] == DBNull.Value ? (int?)null : Convert.ToInt32(r["Snp"]),
                Serial = Convert.ToString(r["Serial"]),
                Impresora = Convert.ToString(r["Impresora"]),
                Estacion = Convert.ToString(r["Estacion"]),
                Area = Convert.ToString(r["Area"]),
                Operador = Convert.ToString(r["Operador"]),
                Version = Convert.ToString(r["Version"]),
                MemoriaPrivada = ToInt64(r["MemoriaPrivada"]),
                MemoriaAdministrada = ToInt64(r["MemoriaAdministrada"]),
                Handles = ToInt32(r["Handles"]),
                ObjetosGdi = ToInt32(r["ObjetosGdi"]),
                ObjetosUser = ToInt32(r["ObjetosUser"]),
                ThreadId = ToInt32(r["ThreadId"]),
                DatosExtra = Convert.ToString(r["DatosExtra"])
            };
        }

        /// <summary>
        /// Maps null or empty strings to DBNull so optional columns store NULL instead of an empty
        /// string. The two helpers below map NULL numbers back to 0 when reading.
        /// </summary>
        private static object Db(string value) { return string.IsNullOrEmpty(value) ? (object)DBNull.Value : value; }
        private static int ToInt32(object value) { return value == DBNull.Value ? 0 : Convert.ToInt32(value); }
        private static long ToInt64(object value) { return value == DBNull.Value ? 0 : Convert.ToInt64(value); }

        /// <summary>
        /// Appends a timestamped block with the step name and an 80-dash separator line to a file
        /// under the user's local application data. Any failure is swallowed, so this method never
        /// throws.
        /// </summary>
        private static void WriteFallback(string paso, string text)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Contoso", "BelreVex", "Logs");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "system-events-fallback.log"), DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fff") + " [" + paso + "] " + text + Environment.NewLine + new string('-', 80) + Environment.NewLine);
            }
            catch { }
        }
    }
}
