/*
 * Stores regions of interest per part number in MySQL, keyed by part number plus the frame
 * resolution they were drawn at, with named sub-regions in a second table. Each method that
 * touches the database first calls EnsureSchema. Once per process, it adds the resolution columns
 * and replaces a unique index on numero_parte alone with composite ones, so the ON DUPLICATE KEY
 * clauses in the upserts match on part plus resolution. Load tries the exact resolution, then the
 * 0x0 rows, and loads the sub-regions of whichever row matched. Each call opens its own connection
 * from Conexion.ObtenerConexion.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using MySql.Data.MySqlClient;

namespace BelreVex.Vision
{
    public static class VisionRoiStore
    {
        private static readonly object SchemaLock = new object();
        /// <summary>
        /// Becomes true only after every schema step completes; if a step throws, it stays false
        /// and the next call retries the whole check.
        /// </summary>
        private static bool _schemaChecked;

        /// <summary>
        /// EnsureSchema runs even for a blank modelo, which then gets an empty result. Negative
        /// sizes are clamped to 0. Example: for a 1280x720 frame with only a 0x0 row stored, the
        /// first query misses, the second matches, and IsLegacyFallback is set to true.
        /// </summary>
        public static VisionRoiLoadResult Load(string modelo, int frameWidth, int frameHeight)
        {
            EnsureSchema();

            var result = new VisionRoiLoadResult();
            if (string.IsNullOrWhiteSpace(modelo))
                return result;

            int fw = Math.Max(0, frameWidth);
            int fh = Math.Max(0, frameHeight);

            using (MySqlConnection conn = Conexion.ObtenerConexion())
            {
                conn.Open();

                // 1) match exacto de resolución
                if (TryLoadRoi(conn, modelo, fw, fh, result, false) ||
                    // 2) legado
                    TryLoadRoi(conn, modelo, 0, 0, result, fw > 0 && fh > 0))
                {
                    // Uses the resolution stored in the matched row rather than the requested one,
                    // so the sub-regions always belong to the ROI that was found.
                    LoadSubRois(conn, modelo, result.FrameWidth, result.FrameHeight, result);
                }
            }

            return result;
        }

        /// <summary>
        /// Ignored for a blank modelo or a non-positive width or height. The frame size is part of
        /// the unique key, so saving again at the same resolution updates the coordinates in place.
        /// A negative frame size is stored as 0, which is the legacy row.
        /// </summary>
        public static void SaveRoi(string modelo, Rectangle roi, int frameWidth, int frameHeight)
        {
            EnsureSchema();

            if (string.IsNullOrWhiteSpace(modelo) || roi.Width <= 0 || roi.Height <= 0)
                return;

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
        /// Deletes only the row for that exact resolution, and sub-regions remain until
        /// DeleteSubRois is called. A null modelo is matched as an empty string.
        /// </summary>
        public static void DeleteRoi(string modelo, int frameWidth, int frameHeight)
        {
            EnsureSchema();

            using (MySqlConnection conn = Conexion.ObtenerConexion())
            {
                conn.Open();

                using (MySqlCommand cmd = new MySqlCommand("DELETE FROM roi_numero_parte WHERE numero_parte=@np AND frame_width=@fw AND frame_height=@fh", conn))
                {
                    cmd.Parameters.AddWithValue("@np", modelo ?? string.Empty);
                    cmd.Parameters.AddWithValue("@fw", Math.Max(0, frameWidth));
                    cmd.Parameters.AddWithValue("@fh", Math.Max(0, frameHeight));
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Unlike SaveRoi, this does not check the rectangle's size. The key includes nombre, so
        /// saving the same name at the same resolution overwrites its coordinates.
        /// </summary>
        public static void SaveSubRoi(string modelo, string nombre, Rectangle subRoi, int frameWidth, int frameHeight)
        {
            EnsureSchema();

            if (string.IsNullOrWhiteSpace(modelo) || string.IsNullOrWhiteSpace(nombre))
                return;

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
        /// Removes every named sub-region of the part at that resolution.
        /// </summary>
        public static void DeleteSubRois(string modelo, int frameWidth, int frameHeight)
        {
            EnsureSchema();

            using (MySqlConnection conn = Conexion.ObtenerConexion())
            {
                conn.Open();

                using (MySqlCommand cmd = new MySqlCommand("DELETE FROM roi_sub_numero_parte WHERE numero_parte=@np AND frame_width=@fw AND frame_height=@fh", conn))
                {
                    cmd.Parameters.AddWithValue("@np", modelo ?? string.Empty);
                    cmd.Parameters.AddWithValue("@fw", Math.Max(0, frameWidth));
                    cmd.Parameters.AddWithValue("@fh", Math.Max(0, frameHeight));
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// A null frame yields 0x0, the same key that Load and the savers use for legacy rows.
        /// </summary>
        public static void GetCurrentFrameResolution(Bitmap frame, out int width, out int height)
        {
            width = frame != null ? frame.Width : 0;
            height = frame != null ? frame.Height : 0;
        }

        public static void EnsureSchema()
        {
            // Fast path without the lock; the second check inside the lock stops two threads from
            // both running the DDL.
            if (_schemaChecked)
                return;

            lock (SchemaLock)
            {
                if (_schemaChecked)
                    return;

                using (MySqlConnection conn = Conexion.ObtenerConexion())
                {
                    conn.Open();

                    EnsureColumn(conn, "roi_numero_parte", "frame_width", "INT NOT NULL DEFAULT 0");
                    EnsureColumn(conn, "roi_numero_parte", "frame_height", "INT NOT NULL DEFAULT 0");
                    EnsureColumn(conn, "roi_sub_numero_parte", "frame_width", "INT NOT NULL DEFAULT 0");
                    EnsureColumn(conn, "roi_sub_numero_parte", "frame_height", "INT NOT NULL DEFAULT 0");

                    // This drop must come before the composite index. While a unique index on
                    // numero_parte alone exists, saving a second resolution would collide with it,
                    // and ON DUPLICATE KEY UPDATE would overwrite the first row instead.
                    TryDropSingleColumnUnique(conn, "roi_numero_parte", "numero_parte");
                    // Errors are swallowed, which covers the index already existing on later runs.
                    TryCreateIndex(conn, "CREATE UNIQUE INDEX ux_roi_numero_parte_res ON roi_numero_parte (numero_parte, frame_width, frame_height)");
                    TryCreateIndex(conn, "CREATE UNIQUE INDEX ux_roi_sub_numero_parte_res_nombre ON roi_sub_numero_parte (numero_parte, frame_width, frame_height, nombre)");
                }

                _schemaChecked = true;
            }
        }

        // ── HELPERS ───────────────────────────────────────────────────────────

        private static bool TryLoadRoi(MySqlConnection conn, string modelo, int fw, int fh, VisionRoiLoadResult result, bool isFallback)
        {
            // Reads at most one row. A missing row or a stored width of 0 or less returns false
            // and leaves result untouched, so the fallback attempt can still fill it.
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
                    if (!r.Read() || r.GetInt32(2) <= 0)
                        return false;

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
        /// Appends to two parallel lists in id order, so SubRoiNames[i] names SubRois[i]. Nothing
        /// is cleared first.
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

        private static void AddRoiParams(MySqlCommand cmd, string modelo, Rectangle roi, int frameWidth, int frameHeight)
        {
            cmd.Parameters.AddWithValue("@np", modelo);
            cmd.Parameters.AddWithValue("@x", roi.X);
            cmd.Parameters.AddWithValue("@y", roi.Y);
            cmd.Parameters.AddWithValue("@w", roi.Width);
            cmd.Parameters.AddWithValue("@h", roi.Height);
            // Negative frame sizes are stored as 0, matching the clamping that Load and the delete
            // methods use.
            cmd.Parameters.AddWithValue("@fw", Math.Max(0, frameWidth));
            cmd.Parameters.AddWithValue("@fh", Math.Max(0, frameHeight));
        }

        /// <summary>
        /// Checks INFORMATION_SCHEMA for the current database before altering, so repeated runs add
        /// nothing. Table and column names are concatenated into the DDL, and they come only from
        /// literals in EnsureSchema. ALTER failures are not caught and abort EnsureSchema.
        /// </summary>
        private static void EnsureColumn(MySqlConnection conn, string table, string column, string definition)
        {
            using (MySqlCommand chk = new MySqlCommand(@"
SELECT COUNT(*)
FROM INFORMATION_SCHEMA.COLUMNS
WHERE TABLE_SCHEMA = DATABASE()
  AND TABLE_NAME = @table
  AND COLUMN_NAME = @column;", conn))
            {
                chk.Parameters.AddWithValue("@table", table);
                chk.Parameters.AddWithValue("@column", column);

                if (Convert.ToInt32(chk.ExecuteScalar()) > 0)
                    return;
            }

            using (MySqlCommand add = new MySqlCommand("ALTER TABLE " + table + " ADD COLUMN " + column + " " + definition + ";", conn))
            {
                add.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Groups the non-primary unique indexes by name with their columns, then drops only those
        /// whose single column is the given one; composite indexes that contain it are kept.
        /// </summary>
        private static void TryDropSingleColumnUnique(MySqlConnection conn, string table, string column)
        {
            Dictionary<string, List<string>> indices = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            using (MySqlCommand cmd = new MySqlCommand("SHOW INDEX FROM " + table + " WHERE Non_unique = 0;", conn))
            using (MySqlDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    string key = r["Key_name"].ToString();
                    if (string.Equals(key, "PRIMARY", StringComparison.OrdinalIgnoreCase))
                        continue;

                    if (!indices.ContainsKey(key))
                        indices[key] = new List<string>();
                    indices[key].Add(r["Column_name"].ToString());
                }
            }

            // The drops run after the reader is disposed, because the connection cannot execute
            // another command while a reader is open. A failed drop is ignored and the loop moves
            // on.
            foreach (KeyValuePair<string, List<string>> kv in indices)
            {
                if (kv.Value.Count == 1 && string.Equals(kv.Value[0], column, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        using (MySqlCommand drop = new MySqlCommand("ALTER TABLE " + table + " DROP INDEX " + kv.Key + ";", conn))
                        {
                            drop.ExecuteNonQuery();
                        }
                    }
                    catch { }
                }
            }
        }

        private static void TryCreateIndex(MySqlConnection conn, string sql)
        {
            try
            {
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    cmd.ExecuteNonQuery();
                }
            }
            catch { }
        }
    }
}
