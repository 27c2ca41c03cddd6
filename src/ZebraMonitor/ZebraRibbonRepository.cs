/*
 * Records ribbon-change events, either a scanned ribbon code or an admin override, together with
 * the user, station, mode, area and a timestamp taken from Program globals. Save builds one record
 * and tries MySQL first. If that fails, it appends the MySQL error to the detail and writes the
 * row to a local SQLite table instead. RibbonSaveResult tells the caller which store accepted the
 * row. EnsureTable creates the SQLite table when missing and runs at monitor start and before
 * every local write. Before each MySQL insert, the MySQL table name is looked up
 * case-insensitively in the current schema.
 */
using System;
using MySql.Data.MySqlClient;

namespace BelreVex.ZebraMonitor
{
    public static class ZebraRibbonRepository
    {
        /// <summary>
        /// Every property is a non-null string after Save builds the record. Both parameter methods
        /// map these properties to the same thirteen columns.
        /// </summary>
        private sealed class RibbonChangeRecord
        {
            public string RibbonCode { get; set; }
            public string UserName { get; set; }
            public string UserNomina { get; set; }
            public string DateText { get; set; }
            public string TimeText { get; set; }
            public string DateTimeText { get; set; }
            public string PrinterName { get; set; }
            public string Station { get; set; }
            public string Model { get; set; }
            public string Mode { get; set; }
            public string Area { get; set; }
            public string EventName { get; set; }
            public string Detail { get; set; }
        }

        /// <summary>
        /// The constructor is private and only the three factories create instances. The
        /// combinations are therefore MySQL-only, local-only, or neither; both flags are never
        /// true. Message always carries readable text, never null.
        /// </summary>
        public sealed class RibbonSaveResult
        {
            private RibbonSaveResult(bool mySqlSaved, bool localSaved, string message)
            {
                MySqlSaved = mySqlSaved;
                LocalSaved = localSaved;
                Message = message ?? string.Empty;
            }

            public bool MySqlSaved { get; private set; }
            public bool LocalSaved { get; private set; }
            public string Message { get; private set; }

            public static RibbonSaveResult MySqlOk()
            {
                return new RibbonSaveResult(true, false, "Guardado en MySQL correctamente.");
            }

            public static RibbonSaveResult LocalOnly(string mysqlError)
            {
                return new RibbonSaveResult(false, true,
                    "No se guardo en MySQL. Respaldo local generado. Error: " + (mysqlError ?? string.Empty));
            }

            public static RibbonSaveResult Failed(string error)
            {
                return new RibbonSaveResult(false, false,
                    "No se pudo guardar el cambio de ribbon. Error: " + (error ?? string.Empty));
            }
        }

        /// <summary>
        /// Opens a short-lived connection on Program.dbPath and delegates to the overload below, so
        /// callers without a connection can still ensure the table exists.
        /// </summary>
        public static void EnsureTable()
        {
            using (System.Data.SQLite.SQLiteConnection conn = new System.Data.SQLite.SQLiteConnection("Data Source=" + Program.dbPath + ";Version=3;"))
            {
                conn.Open();
                EnsureTable(conn);
            }
        }

        /// <summary>
        /// CREATE TABLE IF NOT EXISTS makes repeated calls harmless. In SQLite the id comes from
        /// AUTOINCREMENT, while the MySQL insert supplies id itself.
        /// </summary>
        public static void EnsureTable(System.Data.SQLite.SQLiteConnection conn)
        {
            using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(@"
CREATE TABLE IF NOT EXISTS ZebraRibbonCambios (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  ribbon_codigo TEXT,
  usuario_nombre TEXT,
  usuario_nomina TEXT,
  fecha TEXT NOT NULL,
  hora TEXT NOT NULL,
  fecha_hora TEXT NOT NULL,
  impresora TEXT,
  estacion TEXT,
  modelo TEXT,
  modo TEXT,
  area TEXT,
  evento TEXT NOT NULL,
  detalle TEXT
);", conn))
            {
                cmd.ExecuteNonQuery();
            }
        }

        public static RibbonSaveResult SaveRibbonScan(string ribbonCode, string printerName, string detail)
        {
            return Save(ribbonCode, printerName, "RIBBON_SCAN", detail);
        }

        public static RibbonSaveResult SaveAdminOverride(string printerName, string detail)
        {
            return Save(string.Empty, printerName, "ADMIN_OVERRIDE", detail);
        }

        /// <summary>
        /// If MySQL succeeds, nothing is written locally. If MySQL fails, the row goes to SQLite
        /// with the error noted. If SQLite also throws, both errors are combined into a Failed
        /// result. Example: MySQL fails with "timeout" and detail is "X". The local row's detail
        /// becomes "X | Pendiente MySQL: timeout" and the result is LocalOnly. Each failing call
        /// writes its own local row.
        /// </summary>
        private static RibbonSaveResult Save(string ribbonCode, string printerName, string eventName, string detail)
        {
            // One captured instant feeds all three text fields so they agree. Example: the same
            // moment yields "2024-03-05", "14:05:09" and "2024-03-05 14:05:09".
            DateTime now = DateTime.Now;
            RibbonChangeRecord record = new RibbonChangeRecord
            {
                RibbonCode = ribbonCode ?? string.Empty,
                PrinterName = printerName ?? string.Empty,
                EventName = eventName ?? string.Empty,
                Detail = detail ?? string.Empty,
                UserName = Program.nombre ?? string.Empty,
                UserNomina = Program.nomina ?? string.Empty,
                Station = Program.estacion ?? string.Empty,
                Model = Program.modelo ?? string.Empty,
                Mode = Program.modo ?? string.Empty,
                Area = Program.area ?? string.Empty,
                DateText = now.ToString("yyyy-MM-dd"),
                TimeText = now.ToString("HH:mm:ss"),
                DateTimeText = now.ToString("yyyy-MM-dd HH:mm:ss")
            };

            string mySqlError;
            if (TrySaveMySql(record, out mySqlError))
                return RibbonSaveResult.MySqlOk();

            // Only the local fallback copy carries this note. The whitespace check avoids adding
            // an empty suffix.
            record.Detail = string.IsNullOrWhiteSpace(mySqlError)
                ? record.Detail
                : record.Detail + " | Pendiente MySQL: " + mySqlError;

            try
            {
                SaveLocal(record);
                return RibbonSaveResult.LocalOnly(mySqlError);
            }
            catch (Exception localEx)
            {
                // The combined message keeps the MySQL error first, then the SQLite error, so the
                // caller sees why each store failed.
                string fullError = string.IsNullOrWhiteSpace(mySqlError)
                    ? localEx.Message
                    : mySqlError + " | SQLite: " + localEx.Message;
                return RibbonSaveResult.Failed(fullError);
            }
        }

        /// <summary>
        /// This never throws. Any exception from connecting, opening or inserting is turned into
        /// false plus the exception message in error. Table-name lookup failures are handled inside
        /// ResolveMySqlTableName and do not reach this catch.
        /// </summary>
        private static bool TrySaveMySql(RibbonChangeRecord record, out string error)
        {
            error = string.Empty;
            try
            {
                using (MySqlConnection conn = Conexion.ObtenerConexion())
                {
                    conn.Open();
                    // The name is resolved on every insert and comes back already wrapped in
                    // backticks, ready to splice into the SQL text. Row values still travel as
                    // parameters.
                    string mySqlTable = ResolveMySqlTableName(conn);
                    // The id is computed inside the same statement as the largest existing id plus
                    // one. An empty table gives COALESCE(NULL, 0) + 1 = 1; a table whose largest
                    // id is 41 gets 42.
                    string sql = @"
INSERT INTO " + mySqlTable + @"
    (id, ribbon_codigo, usuario_nombre, usuario_nomina, fecha, hora, fecha_hora, impresora, estacion, modelo, modo, area, evento, detalle)
SELECT
    COALESCE(MAX(z.id), 0) + 1,
    @ribbon_codigo, @usuario_nombre, @usuario_nomina, @fecha, @hora, @fecha_hora, @impresora, @estacion, @modelo, @modo, @area, @evento, @detalle
FROM " + mySqlTable + @" z;";
                    Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " [ZebraRibbonRepository] Insert MySQL en " + mySqlTable);
                    System.Diagnostics.Debug.WriteLine("[ZebraRibbonRepository] Insert MySQL en " + mySqlTable);
                    using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                    {
                        AddMySqlParameters(cmd, record);
                        cmd.ExecuteNonQuery();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " [ZebraRibbonRepository] MySQL fallo: " + ex.Message);
                System.Diagnostics.Debug.WriteLine("[ZebraRibbonRepository] MySQL fallo: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the table's name exactly as the current schema stores it, wrapped in backticks,
        /// with any backtick inside doubled. If the lookup finds nothing or throws, it falls back
        /// to the default spelling. Example: a schema storing zebraribboncambios yields
        /// `zebraribboncambios`.
        /// </summary>
        private static string ResolveMySqlTableName(MySqlConnection conn)
        {
            try
            {
                using (MySqlCommand cmd = new MySqlCommand(@"
SELECT table_name
FROM information_schema.tables
WHERE table_schema = DATABASE()
  AND LOWER(table_name) = LOWER('ZebraRibbonCambios')
LIMIT 1;", conn))
                {
                    object result = cmd.ExecuteScalar();
                    // A missing row (null) or a DBNull becomes an empty string, which sends
                    // control to the fallback below.
                    string tableName = result == null || result == DBNull.Value ? string.Empty : Convert.ToString(result);
                    if (!string.IsNullOrWhiteSpace(tableName))
                        return "`" + tableName.Replace("`", "``") + "`";
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " [ZebraRibbonRepository] No se pudo resolver tabla MySQL: " + ex.Message);
                System.Diagnostics.Debug.WriteLine("[ZebraRibbonRepository] No se pudo resolver tabla MySQL: " + ex.Message);
            }
            return "`ZebraRibbonCambios`";
        }

        /// <summary>
        /// EnsureTable opens and closes its own connection before this insert's connection is
        /// opened. Exceptions are not caught here; Save turns them into a Failed result.
        /// </summary>
        private static void SaveLocal(RibbonChangeRecord record)
        {
            EnsureTable();
            using (System.Data.SQLite.SQLiteConnection conn = new System.Data.SQLite.SQLiteConnection("Data Source=" + Program.dbPath + ";Version=3;"))
            {
                conn.Open();
                using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(@"
INSERT INTO ZebraRibbonCambios
    (ribbon_codigo, usuario_nombre, usuario_nomina, fecha, hora, fecha_hora, impresora, estacion, modelo, modo, area, evento, detalle)
VALUES
    (@ribbon_codigo, @usuario_nombre, @usuario_nomina, @fecha, @hora, @fecha_hora, @impresora, @estacion, @modelo, @modo, @area, @evento, @detalle);", conn))
                {
                    AddSqliteParameters(cmd, record);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Parameter names must match the placeholders in the MySQL insert. AddSqliteParameters
        /// binds the same names, so keep both lists in step when adding a column.
        /// </summary>
        private static void AddMySqlParameters(MySqlCommand cmd, RibbonChangeRecord record)
        {
            cmd.Parameters.AddWithValue("@ribbon_codigo", record.RibbonCode);
            cmd.Parameters.AddWithValue("@usuario_nombre", record.UserName);
            cmd.Parameters.AddWithValue("@usuario_nomina", record.UserNomina);
            cmd.Parameters.AddWithValue("@fecha", record.DateText);
            cmd.Parameters.AddWithValue("@hora", record.TimeText);
            cmd.Parameters.AddWithValue("@fecha_hora", record.DateTimeText);
            cmd.Parameters.AddWithValue("@impresora", record.PrinterName);
            cmd.Parameters.AddWithValue("@estacion", record.Station);
            cmd.Parameters.AddWithValue("@modelo", record.Model);
            cmd.Parameters.AddWithValue("@modo", record.Mode);
            cmd.Parameters.AddWithValue("@area", record.Area);
            cmd.Parameters.AddWithValue("@evento", record.EventName);
            cmd.Parameters.AddWithValue("@detalle", record.Detail);
        }

        private static void AddSqliteParameters(System.Data.SQLite.SQLiteCommand cmd, RibbonChangeRecord record)
        {
            cmd.Parameters.AddWithValue("@ribbon_codigo", record.RibbonCode);
            cmd.Parameters.AddWithValue("@usuario_nombre", record.UserName);
            cmd.Parameters.AddWithValue("@usuario_nomina", record.UserNomina);
            cmd.Parameters.AddWithValue("@fecha", record.DateText);
            cmd.Parameters.AddWithValue("@hora", record.TimeText);
            cmd.Parameters.AddWithValue("@fecha_hora", record.DateTimeText);
            cmd.Parameters.AddWithValue("@impresora", record.PrinterName);
            cmd.Parameters.AddWithValue("@estacion", record.Station);
            cmd.Parameters.AddWithValue("@modelo", record.Model);
            cmd.Parameters.AddWithValue("@modo", record.Mode);
            cmd.Parameters.AddWithValue("@area", record.Area);
            cmd.Parameters.AddWithValue("@evento", record.EventName);
            cmd.Parameters.AddWithValue("@detalle", record.Detail);
        }
    }
}
