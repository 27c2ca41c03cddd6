/*
 * Keeps run settings per station and model in a local SQLite table and swaps them in and out of
 * the static settings on Program. A profile is a snapshot of those settings:
 * BuildFromEffectiveCurrent reads them and Apply writes them back. Save and TryLoad store one
 * snapshot per station and model as text made of base64-encoded name=value lines. The first
 * snapshot taken is cached as the general defaults, so CaptureGeneralDefaultsIfNeeded must run
 * before any model profile is applied, or the defaults will hold that model's values. FromCurrent
 * starts new profiles from a copy of those defaults.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace BelreVex
{
    public static class MultiRunProfileStore
    {
        /// <summary>
        /// Settings captured with an empty model. CaptureGeneralDefaultsIfNeeded sets them once,
        /// and only RefreshGeneralDefaults replaces them.
        /// </summary>
        private static MultiRunProfile _generalDefaults;

        /// <summary>
        /// IF NOT EXISTS lets every load and save call this before touching the table. The primary
        /// key allows one row per exact station and model text.
        /// </summary>
        public static void EnsureSchema(SQLiteConnection conn)
        {
            using (var cmd = new SQLiteCommand(
                @"
CREATE TABLE IF NOT EXISTS MultiRunProfile (
    estacion TEXT NOT NULL,
    modelo TEXT NOT NULL,
    configuracion TEXT NOT NULL,
    actualizado_en TEXT NOT NULL,
    PRIMARY KEY (estacion, modelo)
);", conn))
            {
                cmd.ExecuteNonQuery();
            }
        }

        public static bool TryLoad(string modelo, out MultiRunProfile profile)
        {
            profile = null;
            // A blank model or an unconfigured station yields false without opening the database.
            if (string.IsNullOrWhiteSpace(modelo) || string.IsNullOrWhiteSpace(Program.estacion)) return false;
            using (var conn = new SQLiteConnection("Data Source=" + Program.dbPath + ";Version=3;"))
            {
                conn.Open();
                EnsureSchema(conn);
                // The model is compared without regard to case while the key is case-sensitive, so
                // rows that differ only in case can coexist. Ordering by the sortable timestamp
                // and then by rowid returns the newest of them.
                using (var cmd = new SQLiteCommand(
                    "SELECT configuracion FROM MultiRunProfile WHERE estacion=@e AND modelo=@m COLLATE NOCASE ORDER BY actualizado_en DESC, rowid DESC LIMIT 1;", conn))
                {
                    cmd.Parameters.AddWithValue("@e", Program.estacion.Trim());
                    cmd.Parameters.AddWithValue("@m", modelo.Trim());
                    var raw = cmd.ExecuteScalar();
                    // No row exists for this station and model, so the caller's current settings
                    // stay as they are.
                    if (raw == null || raw == DBNull.Value) return false;
                    profile = Deserialize(raw.ToString());
                    // The caller's trimmed spelling replaces the stored one, which may differ in
                    // case.
                    profile.Modelo = modelo.Trim();
                    return true;
                }
            }
        }

        public static void Save(MultiRunProfile profile)
        {
            if (profile == null || string.IsNullOrWhiteSpace(profile.Modelo)) throw new ArgumentException("Seleccione un número de parte.");
            if (string.IsNullOrWhiteSpace(Program.estacion)) throw new InvalidOperationException("La estación no está configurada.");
            using (var conn = new SQLiteConnection("Data Source=" + Program.dbPath + ";Version=3;"))
            {
                conn.Open();
                EnsureSchema(conn);
                using (var cmd = new SQLiteCommand(
                    @"INSERT OR REPLACE INTO MultiRunProfile(estacion,modelo,configuracion,actualizado_en)
VALUES(@e,@m,@c,@u);", conn))
                {
                    cmd.Parameters.AddWithValue("@e", Program.estacion.Trim());
                    cmd.Parameters.AddWithValue("@m", profile.Modelo.Trim());
                    cmd.Parameters.AddWithValue("@c", Serialize(profile));
                    // The "s" format (yyyy-MM-ddTHH:mm:ss, local time) sorts as text in time
                    // order, which the ordering in TryLoad relies on.
                    cmd.Parameters.AddWithValue("@u", DateTime.Now.ToString("s", CultureInfo.InvariantCulture));
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public static void CaptureGeneralDefaultsIfNeeded()
        {
            if (_generalDefaults == null) _generalDefaults = BuildFromEffectiveCurrent(string.Empty);
        }

        public static void RefreshGeneralDefaults()
        {
            // Overwrites the cached defaults with whatever Program holds now, including any model
            // profile applied earlier.
            _generalDefaults = BuildFromEffectiveCurrent(string.Empty);
        }

        public static void RestoreGeneralDefaults()
        {
            // Captures the defaults if needed first; when that is the first capture, it snapshots
            // the current values, so restoring leaves them unchanged.
            CaptureGeneralDefaultsIfNeeded();
            Apply(_generalDefaults);
        }

        public static MultiRunProfile FromCurrent(string modelo)
        {
            // The serialize/deserialize round trip yields a separate object, so setting Modelo or
            // other fields on the result never changes the cached defaults.
            CaptureGeneralDefaultsIfNeeded(); var p = Deserialize(Serialize(_generalDefaults)); 
            p.Modelo = modelo; return p;
        }

        private static MultiRunProfile BuildFromEffectiveCurrent(string modelo)
        {
            return new MultiRunProfile {
                Modelo = modelo,
                Inspeccion = Program.inspeccion, EnsambleInspeccion = Program.ensam_inspeccion,
                LabelSingle = Program.labelsingle, Com = Program.COM, Trazabilidad = Program.trazabilidad,
                Carga = Program.carga, Espacio = Program.espacio, UnoPorUno = Program.unoporunosinqr, Qain = Program.QAIN,
                WindowSize = Program.windowsize, AreaProyecto = Program.proyectoarea, SistemaVision = Program.sistemavision,
                Conteo = Program.modo_activocontador, SnpDifferent = Program.snpDifferent,
                Testing = Program.testing == 1 ? "SI" : "NO", Tcp = Program.tcp, TcpM = Program.tcpM,
                IpTcp = Program.iptcp, IpCamaraQr = Program.ipcamaraqr,
                PlcS7Net = Program.plc_tcps7net, PlcModbusChida = Program.plc_tcpModbuschida,
                PlcModbusDouble = Program.plc_modbusdouble, PlcFx3gSerial = Program.plc_fx3g_serial,
                ReadQrM28 = Program.readqrm28, FinaIntegration = Program.finaIntegration, OlsDos = Program.olsdosGeneral == 1 ? "SI" : "NO"
            };
        }

        public static void Apply(MultiRunProfile p)
        {
            Program.inspeccion = N(p.Inspeccion); Program.ensam_inspeccion = N(p.EnsambleInspeccion);
            Program.labelsingle = N(p.LabelSingle); Program.COM = N(p.Com); Program.trazabilidad = N(p.Trazabilidad);
            Program.carga = N(p.Carga); Program.espacio = N(p.Espacio); Program.unoporunosinqr = N(p.UnoPorUno); Program.QAIN = N(p.Qain);
            // A blank area falls back to "ENSAMBLE". The count mode is raised to at least 1, so a
            // profile saved with 0 applies as 1.
            Program.proyectoarea = string.IsNullOrWhiteSpace(p.AreaProyecto) ? "ENSAMBLE" : p.AreaProyecto;
            Program.sistemavision = N(p.SistemaVision); Program.modo_activocontador = Math.Max(1, p.Conteo);
            Program.snpDifferent = N(p.SnpDifferent); Program.tcp = N(p.Tcp); Program.tcpM = N(p.TcpM);
            // Missing IP addresses become empty strings rather than null.
            Program.iptcp = p.IpTcp ?? ""; Program.ipcamaraqr = p.IpCamaraQr ?? "";
            Program.plc_tcps7net = N(p.PlcS7Net); Program.plc_tcpModbuschida = N(p.PlcModbusChida);
            Program.plc_modbusdouble = N(p.PlcModbusDouble); Program.plc_fx3g_serial = N(p.PlcFx3gSerial);
            Program.readqrm28 = N(p.ReadQrM28); Program.finaIntegration = N(p.FinaIntegration);
            // Only a normalized "SI" turns this flag on; anything else sets 0.
            Program.olsdos = N(p.OlsDos) == "SI" ? 1 : 0;
        }
        private static string N(string v) { return Program.NormalizeSiNo(v); }

        private static string Serialize(MultiRunProfile p)
        {
            var values = new Dictionary<string,string>();
            // Each public property is written as its invariant-culture text, with null becoming
            // empty.
            foreach (var prop in typeof(MultiRunProfile).GetProperties()) values[prop.Name] = Convert.ToString(prop.GetValue(p, null), CultureInfo.InvariantCulture) ?? "";
            var lines = new List<string>();
            // Base64 keeps values that contain '=' or newlines from breaking the name=value line
            // format.
            foreach (var kv in values) lines.Add(kv.Key + "=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(kv.Value)));
            return string.Join("\n", lines);
        }

        private static MultiRunProfile Deserialize(string text)
        {
            var p = new MultiRunProfile(); var props = typeof(MultiRunProfile).GetProperties();
            foreach (var line in (text ?? "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Splits at the first '=' because base64 padding can add more. Lines with no '=',
                // an empty name, or a name that matches no property are skipped.
                int i = line.IndexOf('='); if (i < 1) continue;
                var prop = Array.Find(props, x => x.Name == line.Substring(0, i)); if (prop == null) continue;
                try
                {
                    string val = Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring(i + 1)));
                    // Int properties take the parsed number, or 0 if the text isn't a number; all
                    // others receive the decoded string. The empty catch skips a bad base64 value
                    // or a property that rejects a string, leaving that property at its default.
                    prop.SetValue(p, prop.PropertyType == typeof(int) ? (int.TryParse(val, out int n) ? n : 0) : (object)val, null);
                }
                catch { }
            }
            return p;
        }
    }
}
