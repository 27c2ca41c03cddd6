/*
 * Stores one region of interest per part number and camera frame resolution in MySQL, along with
 * named sub-regions under the same key. Every public method that touches the tables first calls
 * EnsureSchema. Once per process, it adds frame_width and frame_height columns that default to 0
 * and replaces a unique key on numero_parte alone with keys that include the resolution. Load
 * looks for the ROI at the exact resolution first, then for a row saved at 0x0, and reads the
 * sub-regions stored at whichever resolution it found. Saves are upserts on the composite keys,
 * and deletes remove one resolution at a time.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;

namespace BelreVex.Vision
{
    /// <summary>
    /// Result of Load. Found stays false and Roi stays empty when nothing matched. FrameWidth and
    /// FrameHeight come from the matched row, so after a fallback they are 0 rather than the
    /// requested size; IsLegacyFallback marks that case.
    /// </summary>
    public sealed class VisionRoiLoadResult
    {
        public Rectangle Roi { get; set; }
        public List<Rectangle> SubRois { get; set; } = new List<Rectangle>();
        public List<string> SubRoiNames { get; set; } = new List<string>();
        public int FrameWidth { get; set; }
        public int FrameHeight { get; set; }
        public bool Found { get; set; }
        public bool IsLegacyFallback { get; set; }
    }

    public static class VisionRoiStore
    {
        private static readonly object SchemaLock = new object();
        private static bool _schemaChecked;

        /// <summary>
        /// Negative sizes are clamped to 0. For Load("A", 1280, 720), the first query asks for
        /// 1280x720. If that misses, the second asks for 0x0 and flags the result as a fallback,
        /// because both requested sizes were positive. Called with 0x0, both queries ask for the
        /// same key and the flag stays false. Sub-regions are loaded only when an ROI was found,
        /// using its stored resolution, so a fallback ROI is paired with the 0x0 sub-regions. The
        /// schema check runs even for a blank model.
        /// </summary>
        public static VisionRoiLoadResult Load(string modelo, int frameWidth, int frameHeight)
        {
            EnsureSchema();
            VisionRoiLoadResult result = new VisionRoiLoadResult();
            if (string.IsNullOrWhiteSpace(modelo)) return result;

            int fw = Math.Max(0, frameWidth);
            int fh = Math.Max(0, frameHeight);

            using (MySqlConnection conn = Conexion.ObtenerConexion())
            {
                conn.Open();

                if (TryLoadRoi(conn, modelo, fw, fh, result, false) ||
                    TryLoadRoi(conn, modelo, 0, 0, result, fw > 0 && fh > 0))
                {
                    LoadSubRois(conn, modelo, result.FrameWidth, result.FrameHeight, result);
                }
            }

            return result;
        }

        /// <summary>
        /// Does nothing for a blank model or a non-positive width or height. The ON DUPLICATE KEY
        /// clause relies on the unique index over part number and resolution that EnsureSchema
        /// creates. An existing row for the same key has only its rectangle replaced, while a new
        /// resolution adds a separate row. Negative frame sizes are stored as 0, the key Load uses
        /// as its fallback.
        /// </summary>
        public static void SaveRoi(string modelo, Rectangle roi, int frameWidth, int frameHeight)
        {
            EnsureSchema();
            if (string.IsNullOrWhiteSpace(modelo) || roi.Width <= 0 || roi.Height <= 0) return;

            using (MySqlConnection conn = Conexion.ObtenerConexion())
            {
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand(@"
INSERT INTO roi_numero_parte
    (numero_parte, roi_x, roi_y, roi_width, roi_height, frame_width, frame_height)
VALUES
    (@np, @x, @y, @w, @h, @fw, @fh)
ON DUPLICATE KEY UPDATE
    roi_x = @x,
    roi_y = @y,
    roi_width = @w,
    roi_height = @h;", conn))
                {
                    AddRoiParams(cmd, modelo, roi, frameWidth, frameHeight);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Removes only the row for this exact resolution, so ROIs at other resolutions, including
        /// the 0x0 row Load falls back to, are kept. A null model is matched as an empty string.
        /// </summary>
        public static void DeleteRoi(string modelo, int frameWidth, int frameHeight)
        {
            EnsureSchema();
            using (MySqlConnection conn = Conexion.ObtenerConexion())
            {
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand(
                    "DELETE FROM roi_numero_parte WHERE numero_parte=@np AND frame_width=@fw AND frame_height=@fh", conn))
                {
                    cmd.Parameters.AddWithValue("@np", modelo ?? string.Empty);
                    cmd.Parameters.AddWithValue("@fw", Math.Max(0, frameWidth));
                    cmd.Parameters.AddWithValue("@fh", Math.Max(0, frameHeight));
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Upserts one named sub-region keyed by part number, resolution and name, through the
        /// unique index built in EnsureSchema. Unlike SaveRoi, this method does not check the
        /// rectangle size. Updating an existing name changes its row in place, so its position in
        /// Load's id ordering stays the same.
        /// </summary>
        public static void SaveSubRoi(string modelo, string nombre, Rectangle subRoi, int frameWidth, int frameHeight)
        {
            EnsureSchema();
            if (string.IsNullOrWhiteSpace(modelo) || string.IsNullOrWhiteSpace(nombre)) return;

            using (MySqlConnection conn = Conexion.ObtenerConexion())
            {
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand(@"
INSERT INTO roi_sub_numero_parte
    (numero_parte, nombre, sub_x, sub_y, sub_w, sub_h, frame_width, frame_height)
VALUES
    (@np, @n, @x, @y, @w, @h, @fw, @fh)
ON DUPLICATE KEY UPDATE
    sub_x = @x,
    sub_y = @y,
    sub_w = @w,
    sub_h = @h;", conn))
                {
                    cmd.Parameters.AddWithValue("@np", modelo);
                    cmd.Parameters.AddWithValue("@n", nombre);
                    cmd.Parameters.AddWithValue("@x", subRoi.X);
                    cmd.Parameters.AddWithValue("@y", subRoi.Y);
                    cmd.Parameters.AddWithValue("@w", subRoi.Width);
                    cmd.Parameters.AddWithValue("@h", subRoi.Height);
                    cmd.Parameters.AddWithValue("@fw", Math.Max(0, frameWidth));
                    cmd.Parameters.AddWithValue("@fh", Math.Max(0, frameHeight));
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Deletes every named sub-region at this resolution for the part; the main ROI row is left
        /// alone.
        /// </summary>
        public static void DeleteSubRois(string modelo, int frameWidth, int frameHeight)
        {
            EnsureSchema();
            using (MySqlConnection conn = Conexion.ObtenerConexion())
            {
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand(
                    "DELETE FROM roi_sub_numero_parte WHERE numero_parte=@np AND frame_width=@fw AND frame_height=@fh", conn))
                {
                    cmd.Parameters.AddWithValue("@np", modelo ?? string.Empty);
                    cmd.Parameters.AddWithValue("@fw", Math.Max(0, frameWidth));
                    cmd.Parameters.AddWithValue("@fh", Math.Max(0, frameHeight));
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// A null frame gives 0x0, the same size Load treats as the legacy key.
        /// </summary>
        public static void GetCurrentFrameResolution(Bitmap frame, out int width, out int height)
        {
            width = frame != null ? frame.Width : 0;
            height = frame != null ? frame.Height : 0;
        }

        /// <summary>
        /// Uses a double-checked lock. The first test skips the lock once the check has passed, and
        /// the second stops a thread that waited on the lock from repeating the work. The flag is
        /// set only after every step returns, so an exception such as a failed connection leaves it
        /// false and the next call tries again.
        /// </summary>
        public static void EnsureSchema()
        {
            if (_schemaChecked) return;
            lock (SchemaLock)
            {
                if (_schemaChecked) return;
                using (MySqlConnection conn = Conexion.ObtenerConexion())
                {
                    conn.Open();
                    // Adding the resolution columns with a default of 0 turns rows that predate
                    // them into 0x0 rows, which Load reaches through its fallback.
                    EnsureColumn(conn, "roi_numero_parte", "frame_width", "INT NOT NULL DEFAULT 0");
                    EnsureColumn(conn, "roi_numero_parte", "frame_height", "INT NOT NULL DEFAULT 0");
                    EnsureColumn(conn, "roi_sub_numero_parte", "frame_width", "INT NOT NULL DEFAULT 0");
                    EnsureColumn(conn, "roi_sub_numero_parte", "frame_height", "INT NOT NULL DEFAULT 0");
                    // The old unique key on numero_parte alone has to go. While it exists, an
                    // upsert for a second resolution of the same part collides on it and
                    // overwrites the first row instead of adding a new one.
                    TryDropSingleColumnUnique(conn, "roi_numero_parte", "numero_parte");
                    // Failures are ignored, so a run where the index already exists still
                    // completes and sets the flag.
                    TryCreateIndex(conn, "CREATE UNIQUE INDEX ux_roi_numero_parte_res ON roi_numero_parte (numero_parte, frame_width, frame_height)");
                    TryCreateIndex(conn, "CREATE UNIQUE INDEX ux_roi_sub_numero_parte_res_nombre ON roi_sub_numero_parte (numero_parte, frame_width, frame_height, nombre)");
                }
                _schemaChecked = true;
            }
        }

        /// <summary>
        /// Fills result and returns true only when a row matches and its stored width is positive.
        /// Otherwise result is left untouched, so the caller can try the next key.
        /// </summary>
        private static bool TryLoadRoi(MySqlConnection conn, string modelo, int fw, int fh, VisionRoiLoadResult result, bool isFallback)
        {
            using (MySqlCommand cmd = new MySqlCommand(@"
SELECT roi_x, roi_y, roi_width, roi_height, frame_width, frame_height
FROM roi_numero_parte
WHERE numero_parte = @np
  AND frame_width = @fw
  AND frame_height = @fh
LIMIT 1;", conn))
            {
                cmd.Parameters.AddWithValue("@np", modelo);
                cmd.Parameters.AddWithValue("@fw", fw);
                cmd.Parameters.AddWithValue("@fh", fh);
                using (MySqlDataReader r = cmd.ExecuteReader())
                {
                    if (!r.Read() || r.GetInt32(2) <= 0) return false;
                    result.Roi = new Rectangle(r.GetInt32(0), r.GetInt32(1), r.GetInt32(2), r.GetInt32(3));
                    result.FrameWidth = r.GetInt32(4);
                    result.FrameHeight = r.GetInt32(5);
                    result.Found = true;
                    result.IsLegacyFallback = isFallback;
                    return true;
                }
            }
        }

        /// <summary>
        /// Names and rectangles go into two parallel lists in id order, so SubRoiNames[i] names
        /// SubRois[i]. When no rows match, both lists stay empty.
        /// </summary>
        private static void LoadSubRois(MySqlConnection conn, string modelo, int fw, int fh, VisionRoiLoadResult result)
        {
            using (MySqlCommand cmd = new MySqlCommand(@"
SELECT nombre, sub_x, sub_y, sub_w, sub_h
FROM roi_sub_numero_parte
WHERE numero_parte = @np
  AND frame_width = @fw
  AND frame_height = @fh
ORDER BY id;", conn))
            {
                cmd.Parameters.AddWithValue("@np", modelo);
                cmd.Parameters.AddWithValue("@fw", fw);
                cmd.Parameters.AddWithValue("@fh", fh);
                using (MySqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        result.SubRoiNames.Add(r.GetString(0));
                        result.SubRois.Add(new Rectangle(r.GetInt32(1), r.GetInt32(2), r.GetInt32(3), r.GetInt32(4)));
                    }
                }
            }
        }

        /// <summary>
        /// Clamps negative frame sizes to 0 so they match the key that Load and the delete methods
        /// use.
        /// </summary>
        private static void AddRoiParams(MySqlCommand cmd, string modelo, Rectangle roi, int frameWidth, int frameHeight)
        {
            cmd.Parameters.AddWithValue("@np", modelo);
            cmd.Parameters.AddWithValue("@x", roi.X);
            cmd.Parameters.AddWithValue("@y", roi.Y);
            cmd.Parameters.AddWithValue("@w", roi.Width);
            cmd.Parameters.AddWithValue("@h", roi.Height);
            cmd.Parameters.AddWithValue("@fw", Math.Max(0, frameWidth));
            cmd.Parameters.AddWithValue("@fh", Math.Max(0, frameHeight));
        }

        /// <summary>
        /// Checks INFORMATION_SCHEMA for the column in the connection's current database and adds
        /// it only when absent, so repeated runs change nothing. The table, column and definition
        /// are concatenated into the ALTER text rather than bound as parameters; EnsureSchema
        /// passes only fixed names.
        /// </summary>
        private static void EnsureColumn(MySqlConnection conn, string table, string column, string definition)
        {
            using (MySqlCommand exists = new MySqlCommand(@"
SELECT COUNT(*)
FROM INFORMATION_SCHEMA.COLUMNS
WHERE TABLE_SCHEMA = DATABASE()
  AND TABLE_NAME = @table
  AND COLUMN_NAME = @column;", conn))
            {
                exists.Parameters.AddWithValue("@table", table);
                exists.Parameters.AddWithValue("@column", column);
                if (Convert.ToInt32(exists.ExecuteScalar()) > 0) return;
            }

            using (MySqlCommand add = new MySqlCommand(
                "ALTER TABLE " + table + " ADD COLUMN " + column + " " + definition + ";", conn))
            {
                add.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// SHOW INDEX with Non_unique = 0 returns one row per column of each unique index. Columns
        /// are grouped by key name, skipping the primary key. Only indexes whose single column is
        /// the given one are dropped, so a composite unique key that includes it stays. Backticks
        /// in the key name are doubled for quoting, and a failed drop is ignored so the rest of the
        /// schema check continues.
        /// </summary>
        private static void TryDropSingleColumnUnique(MySqlConnection conn, string table, string column)
        {
            Dictionary<string, List<string>> indexes = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            using (MySqlCommand cmd = new MySqlCommand("SHOW INDEX FROM " + table + " WHERE Non_unique = 0;", conn))
            using (MySqlDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    string keyName = r["Key_name"].ToString();
                    if (string.Equals(keyName, "PRIMARY", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!indexes.ContainsKey(keyName)) indexes[keyName] = new List<string>();
                    indexes[keyName].Add(r["Column_name"].ToString());
                }
            }

            // The drops run only after the reader is disposed, since the connection cannot run
            // another command while a reader is open on it.
            foreach (KeyValuePair<string, List<string>> idx in indexes)
            {
                if (idx.Value.Count == 1 && string.Equals(idx.Value[0], column, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        using (MySqlCommand drop = new MySqlCommand(
                            "ALTER TABLE " + table + " DROP INDEX `" + idx.Key.Replace("`", "``") + "`;", conn))
                        {
                            drop.ExecuteNonQuery();
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Runs the statement and swallows any exception, such as the index name already existing
        /// on a later start.
        /// </summary>
        private static void TryCreateIndex(MySqlConnection conn, string sql)
        {
            try
            {
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                    cmd.ExecuteNonQuery();
            }
            catch
            {
            }
        }
    }
}
