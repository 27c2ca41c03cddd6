/*
 * Reads and writes per-model color settings in the ModeloEstacion table of the SQLite database at
 * Program.dbPath. VisionModelProfile is the in-memory row: string columns plus helpers that turn
 * the two Lab columns into OpenCvSharp Scalars and back. VisionModelProfileStore opens a new
 * connection for each Get or Save. ParseExpectedColors splits a combined expected-color string
 * into its two labelled parts.
 */
using OpenCvSharp;
using System;
using System.Data.SQLite;

namespace BelreVex.Vision
{
    public sealed class VisionModelProfile
    {
        public string Modelo { get; set; } = string.Empty;
        public string ColorLetrasEsperado { get; set; } = string.Empty;
        public string ColorPiezaEsperado { get; set; } = string.Empty;
        public string ColorLetrasCalibrado { get; set; } = string.Empty;
        public string ColorPiezaCalibrado { get; set; } = string.Empty;
        public string ColorLetrasLab { get; set; } = string.Empty;
        public string ColorPiezaLab { get; set; } = string.Empty;

        /// <summary>
        /// Null when the stored text is empty or malformed, so callers must handle a profile with
        /// no usable value.
        /// </summary>
        public Scalar? LetrasLabScalar => ParseScalar(ColorLetrasLab);
        public Scalar? PiezaLabScalar => ParseScalar(ColorPiezaLab);

        /// <summary>
        /// Expects exactly three comma-separated numbers parsed with the invariant culture;
        /// "52.35,-3.10,10.00" gives Scalar(52.35, -3.10, 10.00). A wrong count or any non-number
        /// yields null. The invariant culture matters because the comma is the field separator, so
        /// a decimal comma cannot be accepted.
        /// </summary>
        public static Scalar? ParseScalar(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            string[] parts = text.Split(',');
            if (parts.Length != 3) return null;
            if (double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double l) &&
                double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double a) &&
                double.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double b))
            {
                return new Scalar(l, a, b);
            }
            return null;
        }

        /// <summary>
        /// Inverse of ParseScalar, rounding each component to two decimals: Scalar(52.3456, -3.1,
        /// 10) becomes "52.35,-3.10,10.00", so a round trip keeps only two decimals. Null gives an
        /// empty string, and the fourth component is not stored.
        /// </summary>
        public static string FormatScalar(Scalar? scalar)
        {
            if (!scalar.HasValue) return string.Empty;
            Scalar s = scalar.Value;
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F2},{1:F2},{2:F2}", s.Val0, s.Val1, s.Val2);
        }
    }

    public static class VisionModelProfileStore
    {
        /// <summary>
        /// Returns null for a blank model name or when no row matches. NULL columns come back as
        /// empty strings because DBNull converts to an empty string.
        /// </summary>
        public static VisionModelProfile Get(string modelo)
        {
            if (string.IsNullOrWhiteSpace(modelo)) return null;
            var connectionString = "Data Source=" + Program.dbPath + ";Version=3;";
            using (var cn = new SQLiteConnection(connectionString))
            {
                cn.Open();
                using (var cmd = new SQLiteCommand(@"
SELECT modelo,
       color_letras_esperado,
       color_pieza_esperado,
       color_letras_calibrado,
       color_pieza_calibrado,
       color_letras_lab,
       color_pieza_lab
FROM ModeloEstacion
WHERE modelo = @modelo
LIMIT 1;", cn))
                {
                    // The model name is passed as a parameter, not spliced into the SQL text.
                    cmd.Parameters.AddWithValue("@modelo", modelo);
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (!reader.Read()) return null;
                        return new VisionModelProfile
                        {
                            Modelo = reader["modelo"]?.ToString() ?? string.Empty,
                            ColorLetrasEsperado = reader["color_letras_esperado"]?.ToString() ?? string.Empty,
                            ColorPiezaEsperado = reader["color_pieza_esperado"]?.ToString() ?? string.Empty,
                            ColorLetrasCalibrado = reader["color_letras_calibrado"]?.ToString() ?? string.Empty,
                            ColorPiezaCalibrado = reader["color_pieza_calibrado"]?.ToString() ?? string.Empty,
                            ColorLetrasLab = reader["color_letras_lab"]?.ToString() ?? string.Empty,
                            ColorPiezaLab = reader["color_pieza_lab"]?.ToString() ?? string.Empty
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Updates an existing row only: if no row has this model, nothing is written and no error
        /// is raised. Null properties are stored as empty strings.
        /// </summary>
        public static void Save(VisionModelProfile profile)
        {
            if (profile == null) throw new ArgumentNullException(nameof(profile));
            var connectionString = "Data Source=" + Program.dbPath + ";Version=3;";
            using (var cn = new SQLiteConnection(connectionString))
            {
                cn.Open();
                using (var cmd = new SQLiteCommand(@"
UPDATE ModeloEstacion
SET color_letras_esperado = @cle,
    color_pieza_esperado = @cpe,
    color_letras_calibrado = @clc,
    color_pieza_calibrado = @cpc,
    color_letras_lab = @cll,
    color_pieza_lab = @cpl
WHERE modelo = @modelo;", cn))
                {
                    cmd.Parameters.AddWithValue("@modelo", profile.Modelo ?? string.Empty);
                    cmd.Parameters.AddWithValue("@cle", profile.ColorLetrasEsperado ?? string.Empty);
                    cmd.Parameters.AddWithValue("@cpe", profile.ColorPiezaEsperado ?? string.Empty);
                    cmd.Parameters.AddWithValue("@clc", profile.ColorLetrasCalibrado ?? string.Empty);
                    cmd.Parameters.AddWithValue("@cpc", profile.ColorPiezaCalibrado ?? string.Empty);
                    cmd.Parameters.AddWithValue("@cll", profile.ColorLetrasLab ?? string.Empty);
                    cmd.Parameters.AddWithValue("@cpl", profile.ColorPiezaLab ?? string.Empty);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Splits on '/' and keeps tokens that start with L: or P: (case-insensitive), trimming the
        /// rest; "L:A / P:B" gives ("A", "B"). If a prefix repeats, the last one wins; a missing
        /// part stays empty, and other tokens are ignored.
        /// </summary>
        public static (string L, string P) ParseExpectedColors(string raw)
        {
            string L = string.Empty;
            string P = string.Empty;
            if (string.IsNullOrWhiteSpace(raw)) return (L, P);
            var parts = raw.Split('/');
            foreach (var part in parts)
            {
                var token = (part ?? string.Empty).Trim();
                if (token.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
                    L = token.Substring(2).Trim();
                else if (token.StartsWith("P:", StringComparison.OrdinalIgnoreCase))
                    P = token.Substring(2).Trim();
            }
            return (L, P);
        }
    }
}
