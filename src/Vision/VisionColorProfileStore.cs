/*
 * Keeps one color calibration profile per model in the local SQLite database at Program.dbPath. A
 * profile holds the expected letter and part colors, two Lab ranges, usable percentages, a sample
 * count, a date and an active flag. Each call opens and disposes its own connection. Save deletes
 * the model's existing row and inserts the new one in a single transaction, and Get reads the
 * first matching row back into a VisionColorProfile. ReadRange and AddRange map each Lab range to
 * six columns or six parameters by building the names from a prefix.
 */
using System;
using System.Data.SQLite;
using System.Globalization;

namespace BelreVex.Vision
{
    public static class VisionColorProfileStore
    {
        /// <summary>
        /// Returns null for a blank model or when no row matches. Numeric columns are converted
        /// with the invariant culture. The calibration date is parsed with the current culture and
        /// becomes DateTime.MinValue when it cannot be parsed. Activo is true only when the stored
        /// value is exactly 1.
        /// </summary>
        public static VisionColorProfile Get(string modelo)
        {
            if (string.IsNullOrWhiteSpace(modelo)) return null;

            using (var conn = new SQLiteConnection("Data Source=" + Program.dbPath + ";Version=3;"))
            using (var cmd = new SQLiteCommand(@"
SELECT * FROM VisionColorProfile WHERE modelo=@modelo LIMIT 1;", conn))
            {
                conn.Open();
                cmd.Parameters.AddWithValue("@modelo", modelo);
                using (var r = cmd.ExecuteReader())
                {
                    if (!r.Read()) return null;
                    DateTime fecha;
                    return new VisionColorProfile
                    {
                        Modelo = Convert.ToString(r["modelo"]),
                        ColorLetrasEsperado = Convert.ToString(r["color_letras_esperado"]),
                        ColorPiezaEsperado = Convert.ToString(r["color_pieza_esperado"]),
                        Letras = ReadRange(r, "letras"),
                        Pieza = ReadRange(r, "pieza"),
                        PorcentajeLetrasUtiles = Convert.ToDouble(r["porcentaje_letras_utiles"], CultureInfo.InvariantCulture),
                        PorcentajePiezaUtil = Convert.ToDouble(r["porcentaje_pieza_util"], CultureInfo.InvariantCulture),
                        MuestrasValidas = Convert.ToInt32(r["muestras_validas"], CultureInfo.InvariantCulture),
                        FechaCalibracion = DateTime.TryParse(Convert.ToString(r["fecha_calibracion"]), out fecha) ? fecha : DateTime.MinValue,
                        Activo = Convert.ToInt32(r["activo"], CultureInfo.InvariantCulture) == 1
                    };
                }
            }
        }

        /// <summary>
        /// The delete and the insert share one transaction, so a failure before Commit rolls both
        /// back and leaves the previous profile in place. After Commit, the model has only the row
        /// just written, even if duplicates existed before.
        /// </summary>
        public static void Save(VisionColorProfile p)
        {
            if (p == null) throw new ArgumentNullException("p");
            using (var conn = new SQLiteConnection("Data Source=" + Program.dbPath + ";Version=3;"))
            {
                conn.Open();
                using (var tx = conn.BeginTransaction())
                {
                    using (var del = new SQLiteCommand("DELETE FROM VisionColorProfile WHERE modelo=@modelo;", conn, tx))
                    {
                        del.Parameters.AddWithValue("@modelo", p.Modelo);
                        del.ExecuteNonQuery();
                    }

                    using (var cmd = new SQLiteCommand(@"
INSERT INTO VisionColorProfile
(modelo,color_letras_esperado,color_pieza_esperado,
 letras_l_min,letras_l_max,letras_a_min,letras_a_max,letras_b_min,letras_b_max,
 pieza_l_min,pieza_l_max,pieza_a_min,pieza_a_max,pieza_b_min,pieza_b_max,
 porcentaje_letras_utiles,porcentaje_pieza_util,muestras_validas,fecha_calibracion,activo)
VALUES
(@modelo,@cle,@cpe,@llmin,@llmax,@lamin,@lamax,@lbmin,@lbmax,
 @plmin,@plmax,@pamin,@pamax,@pbmin,@pbmax,@plu,@ppu,@muestras,@fecha,@activo);", conn, tx))
                    {
                        cmd.Parameters.AddWithValue("@modelo", p.Modelo);
                        cmd.Parameters.AddWithValue("@cle", p.ColorLetrasEsperado);
                        cmd.Parameters.AddWithValue("@cpe", p.ColorPiezaEsperado);
                        AddRange(cmd, "l", p.Letras);
                        AddRange(cmd, "p", p.Pieza);
                        cmd.Parameters.AddWithValue("@plu", p.PorcentajeLetrasUtiles);
                        cmd.Parameters.AddWithValue("@ppu", p.PorcentajePiezaUtil);
                        cmd.Parameters.AddWithValue("@muestras", p.MuestrasValidas);
                        // Stored as invariant text in year-month-day hour:minute:second form,
                        // which Get reads back with DateTime.TryParse.
                        cmd.Parameters.AddWithValue("@fecha", p.FechaCalibracion.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                        cmd.Parameters.AddWithValue("@activo", p.Activo ? 1 : 0);
                        cmd.ExecuteNonQuery();
                    }
                    tx.Commit();
                }
            }
        }

        /// <summary>
        /// Returns true when at least one row was removed, and false for a blank model or when
        /// nothing matched.
        /// </summary>
        public static bool Delete(string modelo)
        {
            if (string.IsNullOrWhiteSpace(modelo)) return false;
            using (var conn = new SQLiteConnection("Data Source=" + Program.dbPath + ";Version=3;"))
            using (var cmd = new SQLiteCommand("DELETE FROM VisionColorProfile WHERE modelo=@modelo;", conn))
            {
                conn.Open();
                cmd.Parameters.AddWithValue("@modelo", modelo);
                return cmd.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// The prefix is the column stem, so "letras" reads letras_l_min through letras_b_max,
        /// matching the column list Save inserts.
        /// </summary>
        private static VisionLabRange ReadRange(SQLiteDataReader r, string p)
        {
            return new VisionLabRange
            {
                LMin = Convert.ToDouble(r[p + "_l_min"], CultureInfo.InvariantCulture),
                LMax = Convert.ToDouble(r[p + "_l_max"], CultureInfo.InvariantCulture),
                AMin = Convert.ToDouble(r[p + "_a_min"], CultureInfo.InvariantCulture),
                AMax = Convert.ToDouble(r[p + "_a_max"], CultureInfo.InvariantCulture),
                BMin = Convert.ToDouble(r[p + "_b_min"], CultureInfo.InvariantCulture),
                BMax = Convert.ToDouble(r[p + "_b_max"], CultureInfo.InvariantCulture)
            };
        }
        private static void AddRange(SQLiteCommand cmd, string p, VisionLabRange r)
        {
            cmd.Parameters.AddWithValue("@" + p + "lmin", r.LMin);
            cmd.Parameters.AddWithValue("@" + p + "lmax", r.LMax);
            cmd.Parameters.AddWithValue("@" + p + "amin", r.AMin);
            cmd.Parameters.AddWithValue("@" + p + "amax", r.AMax);
            cmd.Parameters.AddWithValue("@" + p + "bmin", r.BMin);
            cmd.Parameters.AddWithValue("@" + p + "bmax", r.BMax);
        }
    }
}
