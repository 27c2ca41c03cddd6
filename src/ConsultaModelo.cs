/*
 * Reads and writes product model data in two stores: a MySQL database reached through
 * Conexion.ObtenerConexion, and a local SQLite file at Program.dbPath whose ModeloEstacion table
 * holds the station's own copy of models. Most lookups read the local table and either return
 * ModeloEstacionInfo objects or write Program's static fields such as area, snp, ancho and alto,
 * which then hold whatever the last such call stored. Two sync methods copy matching MySQL rows
 * into SQLite, and the label-counter methods read and append highlandopaletiqueta rows in both
 * stores. Model insert, update and delete go to MySQL and evict entries from a lock-guarded,
 * process-wide image cache that ObtenerImagen fills. Each database method opens and disposes its
 * own connection, so the only state shared between calls is that cache and Program's fields.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace BelreVex
{
    /// <summary>
    /// Every member is static, so the base class Conexion is used only for its static
    /// ObtenerConexion. The nested types at the end carry the results of the SQLite lookups and the
    /// combo box items.
    /// </summary>
    public class ConsultaModelo : Conexion
    {
        /// <summary>
        /// Upper limit, 8 * 1024 * 1024 = 8,388,608 bytes, on the size an image may have before
        /// ObtenerImagen will download it. Larger images are refused and never cached.
        /// </summary>
        private const long ImagenModeloMaxBytes = 8L * 1024L * 1024L;
        /// <summary>
        /// Guards every read and write of ImagenModeloCache, because Dictionary is not safe for
        /// concurrent use and the lookup, insert and evict methods can run on different threads.
        /// </summary>
        private static readonly object ImagenModeloCacheLock = new object();
        /// <summary>
        /// Keyed by trimmed model name, ignoring case, so "a1" and "A1" share one entry. A value
        /// may be null, meaning the model was looked up and had no image; that null is returned
        /// from the cache just like a real image.
        /// </summary>
        private static readonly Dictionary<string, byte[]> ImagenModeloCache = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Evicts cached images after a model changes in MySQL. Alta and Baja call it with the
        /// affected name, and Modificar calls it with both the old and the new name.
        /// </summary>
        private static void LimpiarCacheImagenModelo(string nombreModelo = null)
        {
            lock (ImagenModeloCacheLock)
            {
                // A null, empty or blank name clears the whole cache instead of one entry.
                if (string.IsNullOrWhiteSpace(nombreModelo))
                {
                    ImagenModeloCache.Clear();
                    return;
                }

                // The name is trimmed here because ObtenerImagen stores its keys trimmed; without
                // it " A1" would miss the "A1" entry. Removing a key that is absent does nothing.
                ImagenModeloCache.Remove(nombreModelo.Trim());
            }
        }

        /// <summary>
        /// Sizes the open list of a combo box so the longest item text fits, never narrower than
        /// the box itself and never wider than the screen's working area less 80 pixels. For a 200
        /// px box on a 1920 px screen whose widest text measures 300.4 px: ceil gives 301, plus 40
        /// is 341, and min(341, 1840) sets 341.
        /// </summary>
        private static void AjustarAnchoDesplegableCombo(ComboBox comboBox)
        {
            if (comboBox == null) return;

            int anchoBase = comboBox.Width;
            int anchoMaximoPermitido = Screen.FromControl(comboBox).WorkingArea.Width;
            // The cap is the larger of the box width and the screen width less 80, so on a very
            // narrow screen the list can still be as wide as the box.
            int anchoActual = Math.Max(comboBox.Width, anchoMaximoPermitido - 80);

            using (Graphics g = comboBox.CreateGraphics())
            {
                // Falls back to the default control font when the box has none, so MeasureString
                // always gets a font.
                Font fuente = comboBox.Font ?? Control.DefaultFont;

                foreach (object item in comboBox.Items)
                {
                    string texto = comboBox.GetItemText(item);
                    // GetItemText honours DisplayMember, so the measured text is what the list
                    // shows. The 40 px added leaves room for the scroll bar and margins.
                    int anchoItem = (int)Math.Ceiling(g.MeasureString(texto, fuente).Width) + 40;

                    if (anchoItem > anchoBase)
                        anchoBase = anchoItem;
                }
            }

            // anchoBase starts at the box width, so an empty or short item list leaves the list
            // exactly as wide as the box.
            comboBox.DropDownWidth = Math.Min(anchoBase, anchoActual);
        }
        /// <summary>
        /// Checks in MySQL whether a model exists and, as a side effect, writes its Area into
        /// Program.area, or null when it is not found. A model whose Area is NULL returns false and
        /// clears Program.area, just as if the row were missing.
        /// </summary>
        public static bool Existe(string modelo)
        {
            string query = @"SELECT Area 
                     FROM Modelo 
                     WHERE NombreModelo = @modelo 
                     LIMIT 1;";

            using (MySqlConnection conn = ObtenerConexion())
            {
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@modelo", modelo);
                    object result = cmd.ExecuteScalar();

                    // ExecuteScalar gives null when no row matches and DBNull when the row exists
                    // but Area is NULL; both count as not found.
                    if (result != null && result != DBNull.Value)
                    {
                        Program.area = result.ToString();
                        return true;
                    }
                    else
                    {
                        Program.area = null;
                        return false;
                    }
                }
            }
        }
        /// <summary>
        /// Loads the whole NoPaIMG table from MySQL, part keys with their images, into a new
        /// DataTable. An empty table comes back when there are no rows.
        /// </summary>
        public static DataTable GetNumPart()
        {
            string sql = "SELECT NumParteClave, IMG FROM NoPaIMG";
            DataTable dt = new DataTable();
            using (MySqlConnection conn = ObtenerConexion())
            {
                conn.Open();
                using (MySqlCommand comm = new MySqlCommand(sql, conn))
                {
                    MySqlDataAdapter sda = new MySqlDataAdapter(comm);
                    sda.Fill(dt);
                }
            }
            return dt;
        }
        /// <summary>
        /// Reads the label description of a model from MySQL only. It returns an empty string when
        /// the model is missing or its value is NULL, never null.
        /// </summary>
        public static string ObtenerDescripcionLabelmysql(string modelo)
        {
            string descripcion = string.Empty;

            using (MySqlConnection conn = Conexion.ObtenerConexion())
            {
                conn.Open();
                string query = "SELECT descripcionlabel FROM Modelo WHERE NombreModelo = @modelo LIMIT 1;";
                using (MySqlCommand cmd = new MySqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@modelo", modelo);
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read() && !reader.IsDBNull(0))
                        {
                            descripcion = reader.GetString(0);
                        }
                    }
                }
            }

            return descripcion;
        }
        /// <summary>
        /// Returns a flat list from the local ModeloEstacion table rather than one object per row.
        /// Each row adds modelo, led and Area in that order, and OPAL rows (any case) add a fourth
        /// entry, the image as Base64 or "" when there is none. So rows A (area X) and B (area
        /// OPAL) give [A, ledA, X, B, ledB, OPAL, img64], and readers of the list must check the
        /// area to know the stride.
        /// </summary>
        public static List<string> ObtenerModelosDesdeSQLite()
        {
            List<string> modelos = new List<string>();
            string connectionStringSQLite = $"Data Source={Program.dbPath};Version=3;";

            string query = "SELECT modelo, led, Area, img FROM ModeloEstacion";

            try
            {
                using (SQLiteConnection conn = new SQLiteConnection(connectionStringSQLite))
                {
                    conn.Open();
                    using (SQLiteCommand cmd = new SQLiteCommand(query, conn))
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string modelo = reader["modelo"].ToString();
                            string led = reader["led"].ToString();
                            // A NULL Area reads as DBNull, whose ToString is an empty string, so
                            // the OPAL check below simply fails for it.
                            string area = reader["Area"]?.ToString();

                            modelos.Add(modelo);
                            modelos.Add(led);
                            modelos.Add(area);

                            // Solo si el área es OPAL, agregamos la imagen
                            if (!string.IsNullOrEmpty(area) && area.Equals("OPAL", StringComparison.OrdinalIgnoreCase) )
                            {
                                if (reader["img"] != DBNull.Value)
                                {
                                    // The img column is read as a BLOB; the cast assumes SQLite
                                    // returns it as a byte array.
                                    byte[] imgBytes = (byte[])reader["img"];
                                    string img64 = Convert.ToBase64String(imgBytes);
                                    modelos.Add(img64);
                                }
                                else
                                {
                                    modelos.Add(""); // Si no tiene imagen, agregar string vacío
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On any failure the user sees a message box and the rows read so far are still
                // returned, so the list can end partway through a row.
                MessageBox.Show("Error al cargar los modelos: " + ex.Message);
            }

            return modelos;
        }
        /// <summary>
        /// Pairs each local model with its description, in the order SQLite returns them. There is
        /// no try block, so a missing file or table raises to the caller.
        /// </summary>
        public static List<(string Modelo, string Descripcion)> ObtenerModelosYDescripcion()
        {
            List<(string Modelo, string Descripcion)> lista = new List<(string, string)>();

            using (SQLiteConnection conn = new SQLiteConnection($"Data Source={Program.dbPath};Version=3;"))
            {
                conn.Open();
                string query = "SELECT modelo, descripcion FROM ModeloEstacion";

                using (SQLiteCommand cmd = new SQLiteCommand(query, conn))
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // A NULL column reads as DBNull and ToString turns it into an empty
                        // string, so neither tuple item is null in practice.
                        string modelo = reader["modelo"]?.ToString();
                        string descripcion = reader["descripcion"]?.ToString();
                        lista.Add((modelo, descripcion));
                    }
                }
            }

            return lista;
        }
        /// <summary>
        /// The station's part numbers from the local cache: each model and, when set, its customer
        /// model, without blanks or repeats (case-insensitive). On error it logs and returns what
        /// was read.
        /// </summary>
        public static List<string> ObtenerModelosYModelosClienteDesdeSQLite()
        {
            var partes = new List<string>();
            try
            {
                using (SQLiteConnection conn = new SQLiteConnection($"Data Source={Program.dbPath};Version=3;"))
                {
                    conn.Open();
                    using (SQLiteCommand cmd = new SQLiteCommand("SELECT modelo, modeloCliente FROM ModeloEstacion", conn))
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Both columns of a row are checked the same way. The trimmed value is
                            // stored, and Contains scans the whole list ignoring case, so " a1 "
                            // after "A1" is dropped and the first spelling seen wins.
                            foreach (string parte in new[] { reader["modelo"]?.ToString(), reader["modeloCliente"]?.ToString() })
                            {
                                if (!string.IsNullOrWhiteSpace(parte) && !partes.Contains(parte.Trim(), StringComparer.OrdinalIgnoreCase))
                                    partes.Add(parte.Trim());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors only go to the console; the caller gets the parts gathered before the
                // failure, possibly none.
                Console.WriteLine("Error leyendo modelos y modelos cliente de SQLite: " + ex.Message);
            }
            return partes;
        }

        /// <summary>
        /// Autocomplete entries for the work-order search: the station's models and customer models
        /// followed by the work orders already worked here (local Procesada rows), without blanks
        /// or repeats.
        /// </summary>
        public static List<string> ObtenerSugerenciasBusquedaWoDesdeSQLite()
        {
            // Starts from the model list so models come first and work orders are only appended
            // after them. A failure reading models still leaves an empty list to build on.
            var sugerencias = ObtenerModelosYModelosClienteDesdeSQLite();
            try
            {
                using (SQLiteConnection conn = new SQLiteConnection($"Data Source={Program.dbPath};Version=3;"))
                {
                    conn.Open();
                    // GROUP BY gives one row per work order and ORDER BY MAX(Id) DESC lists the
                    // most recently processed order first.
                    using (SQLiteCommand cmd = new SQLiteCommand("SELECT WorkOrder FROM Procesada WHERE WorkOrder IS NOT NULL GROUP BY WorkOrder ORDER BY MAX(Id) DESC", conn))
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string wo = reader["WorkOrder"]?.ToString();
                            // A work order equal to a model name already in the list, ignoring
                            // case, is not added a second time.
                            if (!string.IsNullOrWhiteSpace(wo) && !sugerencias.Contains(wo.Trim(), StringComparer.OrdinalIgnoreCase))
                                sugerencias.Add(wo.Trim());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error leyendo work orders de SQLite: " + ex.Message);
            }
            return sugerencias;
        }
        /// <summary>
        /// Looks up a local model by exact name and, when found, loads its fields into Program's
        /// static fields (area, descripcion, snp, ancho, alto, clientem, led) and returns the
        /// picture through imagen. On a miss only Program.area is reset to null; the other fields
        /// keep their previous values.
        /// </summary>
        public static bool ExisteYObtenerImg(string modelo, out Image imagen)
        {
            imagen = null;
            string connectionStringSQLite = $"Data Source={Program.dbPath};Version=3;";
            using (SQLiteConnection conn = new SQLiteConnection(connectionStringSQLite))
            {
                conn.Open();
                string query = "SELECT Area, img, snp, modeloCliente, descripcion, dimy, dimx, led  FROM ModeloEstacion WHERE modelo = @modelo";

                using (SQLiteCommand cmd = new SQLiteCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@modelo", modelo);
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            // These writes happen in this order before the image is read, so an
                            // exception from a later conversion leaves the earlier fields already
                            // updated.
                            Program.area = reader["Area"].ToString();
                            Program.descripcion = reader["descripcion"].ToString();
                            // snp has no NULL check, so a NULL snp makes Convert.ToInt32 throw
                            // instead of returning a default.
                            Program.snp = Convert.ToInt32(reader["snp"]);
                            // Missing dimensions become 0, which callers cannot tell apart from a
                            // real zero size.
                            Program.ancho = reader.IsDBNull(reader.GetOrdinal("dimx")) ? 0 : Convert.ToDouble(reader["dimx"]);
                            Program.alto = reader.IsDBNull(reader.GetOrdinal("dimy")) ? 0 : Convert.ToDouble(reader["dimy"]);

                            if (!reader.IsDBNull(reader.GetOrdinal("modeloCliente")))
                            {
                                Program.clientem = reader["modeloCliente"].ToString();
                            }
                            else
                            {
                                Program.clientem = null;
                            }
                            if (!reader.IsDBNull(reader.GetOrdinal("led")))
                            {
                                Program.led = reader["led"].ToString();
                            }
                            else
                            {
                                Program.led = null;
                            }

                            Console.WriteLine(Program.ancho);
                            Console.WriteLine(Program.alto);



                            // imagen stays null when the row has no picture, yet the method still
                            // returns true.
                            if (!reader.IsDBNull(reader.GetOrdinal("img")))
                            {
                                byte[] imgBytes = (byte[])reader["img"];
                                // The stream is left open while the Image is alive. GDI+
                                // images built with Image.FromStream normally need their stream
                                // open for their whole lifetime.
                                MemoryStream ms = new MemoryStream(imgBytes);
                                imagen = Image.FromStream(ms);
                            }

                            // Only the first matching row is used if the name appears more than
                            // once.
                            return true;
                        }
                    }
                }
                // Reached only when no row matched; imagen is already null.
                Program.area = null;
                return false;

            }
        }
        /// <summary>
        /// Like ExisteYObtenerImg, but returns the row as a new ModeloEstacionInfo instead of
        /// touching Program's fields, and also reads labelsingle, multi_slot and espacio_pareado.
        /// info stays null when it returns false.
        /// </summary>
        public static bool TryObtenerModeloEstacion(string modelo, out ModeloEstacionInfo info)
        {
            info = null;
            string connectionStringSQLite = $"Data Source={Program.dbPath};Version=3;";
            using (SQLiteConnection conn = new SQLiteConnection(connectionStringSQLite))
            {
                conn.Open();
                string query = "SELECT Area, img, snp, modeloCliente, descripcion, dimy, dimx, led, labelsingle, multi_slot, espacio_pareado FROM ModeloEstacion WHERE modelo = @modelo";

                using (SQLiteCommand cmd = new SQLiteCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@modelo", modelo);
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        // No row means false with info null; the connection is still disposed by
                        // the using blocks.
                        if (!reader.Read()) return false;

                        // Defaults for NULL columns: dimensions and MultiSlot 0, ModeloCliente and
                        // Led null, EspacioPareado "NO". LabelSingle always goes through
                        // Program.NormalizeSiNo, NULL included. A NULL snp makes Convert.ToInt32
                        // throw.
                        info = new ModeloEstacionInfo
                        {
                            Modelo = modelo,
                            Area = reader["Area"].ToString(),
                            Descripcion = reader["descripcion"].ToString(),
                            Snp = Convert.ToInt32(reader["snp"]),
                            Ancho = reader.IsDBNull(reader.GetOrdinal("dimx")) ? 0 : Convert.ToDouble(reader["dimx"]),
                            Alto = reader.IsDBNull(reader.GetOrdinal("dimy")) ? 0 : Convert.ToDouble(reader["dimy"]),
                            ModeloCliente = reader.IsDBNull(reader.GetOrdinal("modeloCliente")) ? null : reader["modeloCliente"].ToString(),
                            Led = reader.IsDBNull(reader.GetOrdinal("led")) ? null : reader["led"].ToString(),
                            LabelSingle = Program.NormalizeSiNo(reader["labelsingle"]),
                            MultiSlot = reader.IsDBNull(reader.GetOrdinal("multi_slot")) ? 0 : Convert.ToInt32(reader["multi_slot"]),
                            EspacioPareado = reader.IsDBNull(reader.GetOrdinal("espacio_pareado")) ? "NO" : Program.NormalizeSiNo(reader["espacio_pareado"])
                        };

                        // The MemoryStream is left open as in ExisteYObtenerImg, because the Image
                        // keeps reading from it.
                        if (!reader.IsDBNull(reader.GetOrdinal("img")))
                        {
                            byte[] imgBytes = (byte[])reader["img"];
                            MemoryStream ms = new MemoryStream(imgBytes);
                            info.Imagen = Image.FromStream(ms);
                        }

                        return true;
                    }
                }
            }
        }
        /// <summary>
        /// Finds a local model from a base code instead of an exact name: the code is normalized by
        /// MultiPartRoleCatalog.NormalizeModelCode and matched against either the model or the
        /// customer model. Blank input, or input that normalizes to blank, returns false without
        /// opening the database.
        /// </summary>
        public static bool TryObtenerModeloEstacionPorBase(string modeloBase, out ModeloEstacionInfo info)
        {
            info = null;
            string modeloNormalizado = MultiPartRoleCatalog.NormalizeModelCode(modeloBase);
            if (string.IsNullOrWhiteSpace(modeloNormalizado)) return false;

            string connectionStringSQLite = $"Data Source={Program.dbPath};Version=3;";
            using (SQLiteConnection conn = new SQLiteConnection(connectionStringSQLite))
            {
                conn.Open();
                // Stored values are trimmed and uppercased before comparing, and COALESCE turns a
                // NULL customer model into '' so it can never match. When several rows match,
                // ORDER BY modelo with LIMIT 1 picks the alphabetically first.
                string query = @"
SELECT modelo, Area, img, snp, modeloCliente, descripcion, dimy, dimx, led, labelsingle, multi_slot, espacio_pareado
FROM ModeloEstacion
WHERE UPPER(TRIM(modelo)) = @modelo
   OR UPPER(TRIM(COALESCE(modeloCliente, ''))) = @modelo
ORDER BY modelo
LIMIT 1";

                using (SQLiteCommand cmd = new SQLiteCommand(query, conn))
                {
                    // The normalized code is passed as is, so the match depends on it being in the
                    // same trimmed, uppercase form as the stored values.
                    cmd.Parameters.AddWithValue("@modelo", modeloNormalizado);
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        if (!reader.Read()) return false;

                        // Modelo holds the stored name of the matched row, while BaseModelo keeps
                        // the normalized code that was searched for.
                        info = new ModeloEstacionInfo
                        {
                            Modelo = reader["modelo"].ToString(),
                            Area = reader["Area"].ToString(),
                            Descripcion = reader["descripcion"].ToString(),
                            Snp = Convert.ToInt32(reader["snp"]),
                            Ancho = reader.IsDBNull(reader.GetOrdinal("dimx")) ? 0 : Convert.ToDouble(reader["dimx"]),
                            Alto = reader.IsDBNull(reader.GetOrdinal("dimy")) ? 0 : Convert.ToDouble(reader["dimy"]),
                            ModeloCliente = reader.IsDBNull(reader.GetOrdinal("modeloCliente")) ? null : reader["modeloCliente"].ToString(),
                            Led = reader.IsDBNull(reader.GetOrdinal("led")) ? null : reader["led"].ToString(),
                            LabelSingle = Program.NormalizeSiNo(reader["labelsingle"]),
                            MultiSlot = reader.IsDBNull(reader.GetOrdinal("multi_slot")) ? 0 : Convert.ToInt32(reader["multi_slot"]),
                            BaseModelo = modeloNormalizado,
                            EspacioPareado = reader.IsDBNull(reader.GetOrdinal("espacio_pareado")) ? "NO" : Program.NormalizeSiNo(reader["espacio_pareado"])
                        };

                        if (!reader.IsDBNull(reader.GetOrdinal("img")))
                        {
                            byte[] imgBytes = (byte[])reader["img"];
                            MemoryStream ms = new MemoryStream(imgBytes);
                            info.Imagen = Image.FromStream(ms);
                        }

                        return true;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the labelsingle value of a local model after Program.NormalizeSiNo. When no row
        /// matches, ExecuteScalar gives null and that null is what NormalizeSiNo receives.
        /// </summary>
        public static string ObtenerLabelSingleModeloEstacion(string modelo)
        {
            string connectionStringSQLite = $"Data Source={Program.dbPath};Version=3;";
            using (SQLiteConnection conn = new SQLiteConnection(connectionStringSQLite))
            {
                conn.Open();
                string query = "SELECT labelsingle FROM ModeloEstacion WHERE modelo = @modelo LIMIT 1";
                using (SQLiteCommand cmd = new SQLiteCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@modelo", modelo);
                    object result = cmd.ExecuteScalar();
                    return Program.NormalizeSiNo(result);
                }
            }
        }

        /// <summary>
        /// Builds one MultiSlotConfig per local model assigned to a slot from 1 up to the
        /// normalized number of parts worked at once. A count that normalizes to 1 or less returns
        /// an empty list without opening the database.
        /// </summary>
        public static List<MultiSlotConfig> ObtenerConfiguracionMultiSlot(int partesSimultaneas)
        {
            int totalSlots = Program.NormalizePartesSimultaneas(partesSimultaneas);
            var configs = new List<MultiSlotConfig>();
            // Single-part work needs no slot table, so the caller gets an empty list rather than
            // null.
            if (totalSlots <= 1) return configs;

            string connectionStringSQLite = $"Data Source={Program.dbPath};Version=3;";
            using (SQLiteConnection conn = new SQLiteConnection(connectionStringSQLite))
            {
                conn.Open();
                // For 2 slots, rows with multi_slot 0, 1, 2 and 3 return only those with 1 and 2,
                // sorted by slot and then by model. Rows with NULL or 0 are left out, and one slot
                // can hold several models.
                string query = @"
SELECT modelo, Area, img, snp, modeloCliente, descripcion, dimy, dimx, led, labelsingle, multi_slot, espacio_pareado
FROM ModeloEstacion
WHERE multi_slot BETWEEN 1 AND @slots
ORDER BY multi_slot, modelo;";

                using (SQLiteCommand cmd = new SQLiteCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@slots", totalSlots);
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var info = new ModeloEstacionInfo
                            {
                                Modelo = reader["modelo"].ToString(),
                                Area = reader["Area"].ToString(),
                                Descripcion = reader["descripcion"].ToString(),
                                Snp = Convert.ToInt32(reader["snp"]),
                                Ancho = reader.IsDBNull(reader.GetOrdinal("dimx")) ? 0 : Convert.ToDouble(reader["dimx"]),
                                Alto = reader.IsDBNull(reader.GetOrdinal("dimy")) ? 0 : Convert.ToDouble(reader["dimy"]),
                                ModeloCliente = reader.IsDBNull(reader.GetOrdinal("modeloCliente")) ? null : reader["modeloCliente"].ToString(),
                                Led = reader.IsDBNull(reader.GetOrdinal("led")) ? null : reader["led"].ToString(),
                                LabelSingle = Program.NormalizeSiNo(reader["labelsingle"]),
                                MultiSlot = reader.IsDBNull(reader.GetOrdinal("multi_slot")) ? 0 : Convert.ToInt32(reader["multi_slot"]),
                                EspacioPareado = reader.IsDBNull(reader.GetOrdinal("espacio_pareado")) ? "NO" : Program.NormalizeSiNo(reader["espacio_pareado"])
                            };

                            if (!reader.IsDBNull(reader.GetOrdinal("img")))
                            {
                                byte[] imgBytes = (byte[])reader["img"];
                                MemoryStream ms = new MemoryStream(imgBytes);
                                info.Imagen = Image.FromStream(ms);
                            }

                            // SlotIndex copies info.MultiSlot, which is always between 1 and the
                            // slot count here because of the WHERE clause.
                            configs.Add(new MultiSlotConfig
                            {
                                SlotIndex = info.MultiSlot,
                                Info = info
                            });
                        }
                    }
                }
            }

            return configs;
        }

        /// <summary>
        /// Lists the distinct local models, with description and slot, for building QR codes,
        /// sorted by trimmed name. Models that are NULL or blank after trimming are skipped.
        /// </summary>
        public static List<ModeloQrInfo> ObtenerModelosBaseEstacionParaQr()
        {
            var resultados = new List<ModeloQrInfo>();
            string connectionStringSQLite = $"Data Source={Program.dbPath};Version=3;";

            using (SQLiteConnection conn = new SQLiteConnection(connectionStringSQLite))
            {
                conn.Open();
                // DISTINCT covers all three columns, so the same model with two different
                // descriptions or slots appears twice. NULL description and slot become '' and 0
                // in SQL.
                string query = @"
SELECT DISTINCT TRIM(modelo) AS modelo, COALESCE(descripcion, '') AS descripcion, COALESCE(multi_slot, 0) AS multi_slot
FROM ModeloEstacion
WHERE TRIM(COALESCE(modelo, '')) <> ''
ORDER BY TRIM(modelo);";

                using (SQLiteCommand cmd = new SQLiteCommand(query, conn))
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        resultados.Add(new ModeloQrInfo
                        {
                            Modelo = reader["modelo"]?.ToString()?.Trim(),
                            Descripcion = reader["descripcion"]?.ToString()?.Trim(),
                            MultiSlot = reader["multi_slot"] == DBNull.Value ? 0 : Convert.ToInt32(reader["multi_slot"])
                        });
                    }
                }
            }

            return resultados;
        }

        /// <summary>
        /// Builds slot configurations for every local model from MultiPartRoleCatalog roles instead
        /// of only the slot number. A model with a multi_slot value above 0 gets the single role
        /// that GetBySlot gives for that slot; a model without one gets every role Build makes for
        /// the part count. Each role becomes its own MultiSlotConfig holding a copy of the model
        /// data plus the role, side code and side index.
        /// </summary>
        public static List<MultiSlotConfig> ObtenerConfiguracionMultiSlotPorLado(int partesSimultaneas)
        {
            int partesPorSlot = Program.NormalizePartesSimultaneas(partesSimultaneas);
            var configs = new List<MultiSlotConfig>();
            // As in ObtenerConfiguracionMultiSlot, a normalized count of 1 or less returns an
            // empty list without a query.
            if (partesPorSlot <= 1) return configs;

            string connectionStringSQLite = $"Data Source={Program.dbPath};Version=3;";
            using (SQLiteConnection conn = new SQLiteConnection(connectionStringSQLite))
            {
                conn.Open();
                string query = @"
SELECT modelo, Area, img, snp, modeloCliente, descripcion, dimy, dimx, led, labelsingle, multi_slot, espacio_pareado
FROM ModeloEstacion
ORDER BY modelo;";

                using (SQLiteCommand cmd = new SQLiteCommand(query, conn))
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string modeloNombre = reader["modelo"].ToString();
                        string modeloBase = MultiPartRoleCatalog.NormalizeModelCode(modeloNombre);
                        // Rows whose name normalizes to blank are skipped, so they add no
                        // configurations.
                        if (string.IsNullOrWhiteSpace(modeloBase)) continue;
                        int multiSlotLegacy = reader.IsDBNull(reader.GetOrdinal("multi_slot")) ? 0 : Convert.ToInt32(reader["multi_slot"]);
                        // multi_slot is named legacy here: 0 or NULL means no fixed slot, so the
                        // model is expanded into all roles for partesPorSlot.
                        var roles = multiSlotLegacy > 0
                            ? new List<MultiPartRoleDefinition> { MultiPartRoleCatalog.GetBySlot(partesPorSlot, multiSlotLegacy) }
                            : MultiPartRoleCatalog.Build(partesPorSlot);

                        var baseInfo = new ModeloEstacionInfo
                        {
                            Modelo = modeloNombre,
                            Area = reader["Area"].ToString(),
                            Descripcion = reader["descripcion"].ToString(),
                            Snp = Convert.ToInt32(reader["snp"]),
                            Ancho = reader.IsDBNull(reader.GetOrdinal("dimx")) ? 0 : Convert.ToDouble(reader["dimx"]),
                            Alto = reader.IsDBNull(reader.GetOrdinal("dimy")) ? 0 : Convert.ToDouble(reader["dimy"]),
                            ModeloCliente = reader.IsDBNull(reader.GetOrdinal("modeloCliente")) ? null : reader["modeloCliente"].ToString(),
                            Led = reader.IsDBNull(reader.GetOrdinal("led")) ? null : reader["led"].ToString(),
                            LabelSingle = Program.NormalizeSiNo(reader["labelsingle"]),
                            MultiSlot = multiSlotLegacy,
                            BaseModelo = modeloBase,
                            EspacioPareado = reader.IsDBNull(reader.GetOrdinal("espacio_pareado")) ? "NO" : Program.NormalizeSiNo(reader["espacio_pareado"])
                        };

                        // The image is decoded once per row and the same Image object is then
                        // shared by all configurations built from that row.
                        if (!reader.IsDBNull(reader.GetOrdinal("img")))
                        {
                            byte[] imgBytes = (byte[])reader["img"];
                            MemoryStream ms = new MemoryStream(imgBytes);
                            baseInfo.Imagen = Image.FromStream(ms);
                        }

                        // Null roles are skipped, so a model can end up with fewer configurations
                        // than roles, or none.
                        foreach (MultiPartRoleDefinition role in roles.Where(role => role != null))
                        {
                            // A new ModeloEstacionInfo is made per role so that RoleCode, SideCode
                            // and SideIndex differ between entries; only the Image reference is
                            // shared.
                            configs.Add(new MultiSlotConfig
                            {
                                SlotIndex = role.SlotIndex,
                                Info = new ModeloEstacionInfo
                                {
                                    Modelo = baseInfo.Modelo,
                                    Area = baseInfo.Area,
                                    Imagen = baseInfo.Imagen,
                                    Snp = baseInfo.Snp,
                                    ModeloCliente = baseInfo.ModeloCliente,
                                    Descripcion = baseInfo.Descripcion,
                                    Alto = baseInfo.Alto,
                                    Ancho = baseInfo.Ancho,
                                    Led = baseInfo.Led,
                                    LabelSingle = baseInfo.LabelSingle,
                                    MultiSlot = baseInfo.MultiSlot,
                                    BaseModelo = baseInfo.BaseModelo,
                                    RoleCode = role.RoleCode,
                                    SideCode = role.SideCode,
                                    SideIndex = role.SideIndex,
                                    EspacioPareado = baseInfo.EspacioPareado
                                }
                            });
                        }
                    }
                }
            }

            return configs;
        }

        /// <summary>
        /// Gets the label description of a model, trying the local table first and MySQL only when
        /// the local row is missing or its value is NULL. It returns an empty string when neither
        /// store has it. There is no try block, so if MySQL cannot be reached the exception reaches
        /// the caller.
        /// </summary>
        public static string ObtenerDescripcionLabel(string modelo)
        {
            string descripcion = string.Empty;
            string connectionStringSQLite = $"Data Source={Program.dbPath};Version=3;";

            using (SQLiteConnection conn = new SQLiteConnection(connectionStringSQLite))
            {
                conn.Open();
                string query = @"
            SELECT descripcionlabel
            FROM ModeloEstacion
            WHERE modelo = @modelo
            LIMIT 1;
        ";

                using (SQLiteCommand cmd = new SQLiteCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@modelo", modelo);
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        // A local hit returns at once; the MySQL connection is never opened.
                        if (reader.Read() && !reader.IsDBNull(0))
                        {
                            return reader.GetString(0);
                        }
                    }
                }
            }

            // The fallback uses the same query shape, but on the Modelo table and its NombreModelo
            // column.
            using (MySqlConnection conn = Conexion.ObtenerConexion())
            {
                conn.Open();
                string query = @"
            SELECT descripcionlabel
            FROM Modelo
            WHERE NombreModelo = @modelo
            LIMIT 1;
        ";

                using (MySqlCommand cmd = new MySqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@modelo", modelo);
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read() && !reader.IsDBNull(0))
                        {
                            descripcion = reader.GetString(0);
                        }
                    }
                }
            }

            return descripcion;
        }

        /// <summary>
        /// Refreshes the local ModeloEstacion rows from MySQL's Modelo table for the models the
        /// station already has. Models found only in MySQL are not added, and local models missing
        /// in MySQL keep their data. All updates run inside one SQLite transaction committed after
        /// the last MySQL row; any exception is written to the console and nothing is thrown.
        /// </summary>
        public static void SincronizarModeloEstacionDesdeSQLServer()
        {
            string connectionStringSQLite = $"Data Source={Program.dbPath};Version=3;";

            try
            {
                using (SQLiteConnection conn = new SQLiteConnection(connectionStringSQLite))
                {
                    conn.Open();
                    // Consultar los modelos existentes en SQLite
                    string queryModelosSQLite = "SELECT modelo FROM ModeloEstacion";
                    // The local model names are collected first, because they decide which MySQL
                    // rows are requested.
                    List<string> modelosSQLite = new List<string>();
                    using (SQLiteCommand cmd = new SQLiteCommand(queryModelosSQLite, conn))
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            modelosSQLite.Add(reader["modelo"].ToString());
                        }
                    }

                    // Si no hay modelos, no continuar
                    if (modelosSQLite.Count == 0)
                    {
                        // Returning here also avoids building "IN ()", which MySQL rejects as a
                        // syntax error.
                        Console.WriteLine("No hay modelos registrados en SQLite.");
                        return;
                    }

                    // Consultar MySQL para obtener los datos de los modelos existentes en SQLite
                    using (MySqlConnection sqlServerConn = Conexion.ObtenerConexion())
                    {
                        sqlServerConn.Open();
                        // One placeholder per local model, numbered by position. For three models
                        // the clause reads IN (@m0,@m1,@m2) and the loop below binds @m0 to the
                        // first name, @m1 to the second, and so on.
                        string queryModelosSQLServer = @"
                    SELECT NombreModelo, Imagen, snp, Area, modeloCliente, descripcion, dimx, dimy, descripcionlabel, led 
                    FROM Modelo 
                    WHERE NombreModelo IN (" + string.Join(",", modelosSQLite.Select((m, indice) => "@m" + indice)) + ")";

                        using (MySqlCommand cmd = new MySqlCommand(queryModelosSQLServer, sqlServerConn))
                        {
                            for (int indice = 0; indice < modelosSQLite.Count; indice++)
                                cmd.Parameters.AddWithValue("@m" + indice, modelosSQLite[indice]);

                            using (MySqlDataReader reader = cmd.ExecuteReader())
                            {
                                // The SQLite transaction is opened while the MySQL reader is still
                                // streaming, so every local update between here and Commit is
                                // written in one batch.
                                using (SQLiteTransaction transaction = conn.BeginTransaction())
                                {
                                    while (reader.Read())
                                    {
                                        string modelo = reader["NombreModelo"].ToString();
                                        // "as" gives null both for DBNull and for any value that
                                        // is not a byte array, and null is written to SQLite as
                                        // NULL.
                                        byte[] imagen = reader["Imagen"] as byte[];  // Imagen puede ser null en MySQL
                                        int snp = Convert.ToInt32(reader["snp"]);
                                        string area = reader["Area"]?.ToString(); // Puede ser null
                                        string modeloCliente = reader["modeloCliente"]?.ToString();  // Puede ser null
                                        string descripcion = reader["descripcion"]?.ToString();  // Puede ser null
                                        // Only a boxed decimal passes; any other type, DBNull
                                        // included, becomes null and clears the local dimension.
                                        decimal? ancho = reader["dimx"] as decimal?;  // Puede ser null
                                        decimal? alto = reader["dimy"] as decimal?;  // Puede ser null
                                        string label2 = reader["descripcionlabel"]?.ToString();  // Puede ser null
                                        string led = reader["led"]?.ToString();  // Puede ser null

                                        // Verificar si el modelo ya existe en SQLite
                                        string queryExisteModelo = "SELECT COUNT(*) FROM ModeloEstacion WHERE modelo = @modelo";
                                        using (SQLiteCommand cmdExiste = new SQLiteCommand(queryExisteModelo, conn))
                                        {
                                            cmdExiste.Parameters.AddWithValue("@modelo", modelo);
                                            // A model is only updated when it exists locally;
                                            // because the names came from the local table, a miss
                                            // happens only if the name differs from the stored
                                            // one.
                                            int exists = Convert.ToInt32(cmdExiste.ExecuteScalar());

                                            // Si el modelo ya existe, actualizar los datos
                                            if (exists > 0)
                                            {
                                                string updateQuery = @"
                                    UPDATE ModeloEstacion
                                    SET modeloCliente = @modeloCliente,
                                        descripcion = @descripcion,
                                        snp = @snp,
                                        area = @area,
                                        img = @img,
                                        dimx = @dimx,
                                        dimy = @dimy,
                                        descripcionlabel =@descripcionlabel,
                                        led = @led
                                    WHERE modelo = @modelo";

                                                using (SQLiteCommand cmdUpdate = new SQLiteCommand(updateQuery, conn))
                                                {
                                                    cmdUpdate.Parameters.AddWithValue("@modelo", modelo);
                                                    cmdUpdate.Parameters.AddWithValue("@modeloCliente", modeloCliente);
                                                    cmdUpdate.Parameters.AddWithValue("@descripcion", descripcion);
                                                    cmdUpdate.Parameters.AddWithValue("@snp", snp);
                                                    cmdUpdate.Parameters.AddWithValue("@area", area);
                                                    // Null values are replaced with DBNull because a
                                                    // plain null parameter is not reliably written as
                                                    // SQL NULL.
                                                    cmdUpdate.Parameters.AddWithValue("@img", imagen ?? (object)DBNull.Value);
                                                    cmdUpdate.Parameters.AddWithValue("@dimx", ancho ?? (object)DBNull.Value);
                                                    cmdUpdate.Parameters.AddWithValue("@dimy", alto ?? (object)DBNull.Value);
                                                    cmdUpdate.Parameters.AddWithValue("@descripcionlabel", label2 ?? (object)DBNull.Value);
                                                    cmdUpdate.Parameters.AddWithValue("@led", led ?? (object)DBNull.Value);
                                                    cmdUpdate.ExecuteNonQuery();
                                                }
                                            }
                                        }
                                    }

                                    // Commit the transaction
                                    transaction.Commit();
                                }
                            }
                        }
                    }
                }

                // Printed only when the whole block finishes without an exception; the early
                // return for an empty table skips it.
                Console.WriteLine("ModeloEstacion sincronizado correctamente.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error al sincronizar ModeloEstacion: " + ex.Message);
            }
        }
        /// <summary>
        /// Works out the next label counter for a part number on today's date, taking the latest
        /// row by id from the local highlandopaletiqueta table, then from MySQL. The number is
        /// zero-padded: from SQLite to 5 digits when Program.area is "L21C" and 6 otherwise, from
        /// MySQL always to 5. If neither store has a row for today it returns "000001". It only
        /// reads; InsertarEtiquetaAsync records the counter used.
        /// </summary>
        public static async Task<string> ObtenerContadorAsync(string numParte)
        {
            // The date is the local calendar day as yyyy-MM-dd, so counters start again each day.
            string fechaActual = DateTime.Now.ToString("yyyy-MM-dd");
            int contador = 0;

            // Usar SQLite primero
            string sqliteConnString = $"Data Source={Program.dbPath};Version=3;";
            using (SQLiteConnection sqliteConn = new SQLiteConnection(sqliteConnString))
            {
                await sqliteConn.OpenAsync();

                // ORDER BY id DESC with LIMIT 1 takes the last counter written, not the largest
                // one.
                string querySqlite = @"SELECT contador FROM highlandopaletiqueta 
                               WHERE numparte = @numparte AND fecha = @fecha
                               ORDER BY id DESC
                               LIMIT 1";

                using (SQLiteCommand cmd = new SQLiteCommand(querySqlite, sqliteConn))
                {
                    cmd.Parameters.AddWithValue("@numparte", numParte);
                    cmd.Parameters.AddWithValue("@fecha", fechaActual);
                    object result = await cmd.ExecuteScalarAsync();

                    // Example: the last local counter is 41; in area L21C this gives "00042",
                    // elsewhere "000042". A value that does not parse as an int falls through to
                    // the MySQL lookup.
                    if (result != null && int.TryParse(result.ToString(), out contador))
                    {
                        if (Program.area == "L21C")
                        {
                            return (contador + 1).ToString("D5");
                        }
                        return (contador + 1).ToString("D6");
                    }
                }
            }

            // Si no se encontró en SQLite, buscar en MySQL
            using (MySqlConnection sqlConn = Conexion.ObtenerConexion())
            {
                await sqlConn.OpenAsync();

                string querySqlServer = @"SELECT contador FROM highlandopaletiqueta 
WHERE numparte = @numparte AND fecha = @fecha 
ORDER BY id DESC 
LIMIT 1;
";
                using (MySqlCommand cmd = new MySqlCommand(querySqlServer, sqlConn))
                {
                    cmd.Parameters.AddWithValue("@numparte", numParte);
                    cmd.Parameters.AddWithValue("@fecha", fechaActual);
                    object result = await cmd.ExecuteScalarAsync();

                    // The MySQL branch pads to 5 digits whatever the area, so 41 gives "00042".
                    if (result != null && int.TryParse(result.ToString(), out contador))
                    {
                        return (contador + 1).ToString("D5");
                    }
                }
            }

            // Six digits whatever the area when no counter exists yet today.
            return "000001"; // Valor por defecto
        }

        /// <summary>
        /// Records one printed label in the local table and, when subirASqlServer is true, also in
        /// MySQL. The local insert comes first, so a MySQL failure after it leaves the local row in
        /// place and the exception reaches the caller.
        /// </summary>
        public static async Task InsertarEtiquetaAsync(string numParte, int contador, bool subirASqlServer)
        {
            // Date and time are taken once, so the local row and the MySQL row carry the same
            // stamp.
            string fecha = DateTime.Now.ToString("yyyy-MM-dd");
            string hora = DateTime.Now.ToString("HH:mm:ss");

            // Insertar en SQLite
            string sqliteConnString = $"Data Source={Program.dbPath};Version=3;";
            Console.WriteLine("IMPRESION ENTRO");
            // A separate connection for each store; the two inserts are not in a common
            // transaction.
            using (SQLiteConnection sqliteConn = new SQLiteConnection(sqliteConnString))
            {
                await sqliteConn.OpenAsync();

                string insertSqlite = @"INSERT INTO highlandopaletiqueta (fecha, hora, contador, numparte)
                                VALUES (@fecha, @hora, @contador, @numparte)";

                using (SQLiteCommand cmd = new SQLiteCommand(insertSqlite, sqliteConn))
                {
                    cmd.Parameters.AddWithValue("@fecha", fecha);
                    cmd.Parameters.AddWithValue("@hora", hora);
                    cmd.Parameters.AddWithValue("@contador", contador);
                    cmd.Parameters.AddWithValue("@numparte", numParte);

                    await cmd.ExecuteNonQueryAsync();
                }
            }

            // Insertar en MySQL si es necesario
            if (subirASqlServer)
            {
                // Only reached after the local insert has completed.
                using (MySqlConnection sqlConn = Conexion.ObtenerConexion())
                {
                    await sqlConn.OpenAsync();

                    string insertSqlServer = @"INSERT INTO highlandopaletiqueta (fecha, hora, contador, numparte)
                                       VALUES (@fecha, @hora, @contador, @numparte)";

                    using (MySqlCommand cmd = new MySqlCommand(insertSqlServer, sqlConn))
                    {
                        cmd.Parameters.AddWithValue("@fecha", fecha);
                        cmd.Parameters.AddWithValue("@hora", hora);
                        cmd.Parameters.AddWithValue("@contador", contador);
                        cmd.Parameters.AddWithValue("@numparte", numParte);

                        await cmd.ExecuteNonQueryAsync();
                    }
                }
            }
        }

        /// <summary>
        /// Inserta múltiples registros de etiquetas en rango con contadores incrementales
        /// </summary>
        public static async Task InsertarRangoEtiquetasAsync(string numParte, int contadorInicio, int contadorFin, bool subirASqlServer)
        {
            // One timestamp serves every row in the range and both stores.
            string fecha = DateTime.Now.ToString("yyyy-MM-dd");
            string hora = DateTime.Now.ToString("HH:mm:ss");

            // Insertar en SQLite
            string sqliteConnString = $"Data Source={Program.dbPath};Version=3;";
            using (SQLiteConnection sqliteConn = new SQLiteConnection(sqliteConnString))
            {
                await sqliteConn.OpenAsync();

                // Local rows for the whole range are committed together; an exception before
                // Commit disposes the transaction and none of them are kept.
                using (SQLiteTransaction transaction = sqliteConn.BeginTransaction())
                {
                    string insertSqlite = @"INSERT INTO highlandopaletiqueta 
                                    (fecha, hora, contador, numparte)
                                    VALUES (@fecha, @hora, @contador, @numparte)";

                    using (SQLiteCommand cmd = new SQLiteCommand(insertSqlite, sqliteConn))
                    {
                        // Parameters are declared once with a type and only their values change in
                        // the loop, so the same command is reused for each row.
                        cmd.Parameters.Add("@fecha", DbType.String);
                        cmd.Parameters.Add("@hora", DbType.String);
                        cmd.Parameters.Add("@contador", DbType.Int32);
                        cmd.Parameters.Add("@numparte", DbType.String);

                        // Both ends are inclusive: 5 to 7 writes counters 5, 6 and 7. When
                        // contadorInicio is greater than contadorFin nothing is inserted, but both
                        // transactions still commit.
                        for (int i = contadorInicio; i <= contadorFin; i++)
                        {
                            cmd.Parameters["@fecha"].Value = fecha;
                            cmd.Parameters["@hora"].Value = hora;
                            cmd.Parameters["@contador"].Value = i;
                            cmd.Parameters["@numparte"].Value = numParte;

                            await cmd.ExecuteNonQueryAsync();
                        }
                    }

                    // The local batch is committed before MySQL is contacted, so a MySQL failure
                    // leaves the local rows stored.
                    transaction.Commit();
                }
            }

            // Insertar en MySQL si es necesario
            if (subirASqlServer)
            {
                using (MySqlConnection sqlConn = Conexion.ObtenerConexion())
                {
                    await sqlConn.OpenAsync();

                    // The MySQL rows form their own transaction; the command is bound to it
                    // explicitly.
                    using (MySqlTransaction transaction = await sqlConn.BeginTransactionAsync())
                    {
                        string insertSqlServer = @"INSERT INTO highlandopaletiqueta 
                                           (fecha, hora, contador, numparte)
                                           VALUES (@fecha, @hora, @contador, @numparte)";

                        using (MySqlCommand cmd = new MySqlCommand(insertSqlServer, sqlConn, transaction))
                        {
                            cmd.Parameters.Add("@fecha", MySqlDbType.VarChar);
                            cmd.Parameters.Add("@hora", MySqlDbType.VarChar);
                            cmd.Parameters.Add("@contador", MySqlDbType.Int32);
                            cmd.Parameters.Add("@numparte", MySqlDbType.VarChar);

                            for (int i = contadorInicio; i <= contadorFin; i++)
                            {
                                cmd.Parameters["@fecha"].Value = fecha;
                                cmd.Parameters["@hora"].Value = hora;
                                cmd.Parameters["@contador"].Value = i;
                                cmd.Parameters["@numparte"].Value = numParte;

                                await cmd.ExecuteNonQueryAsync();
                            }
                        }

                        // Until this commit none of the MySQL rows are permanent; a failure in the
                        // loop disposes the transaction without committing.
                        transaction.Commit();
                    }
                }
            }
        }
        /// <summary>
        /// Fills a combo box with one ModeloComboItem per local model and sizes its list to the
        /// longest text. Any failure shows a message box; items already added stay in the box.
        /// </summary>
        public static void LlenarComboBoxModelos(ComboBox comboBox)
        {
            string connectionStringSQLite = $"Data Source={Program.dbPath};Version=3;";
            string query = "SELECT modelo, descripcion FROM ModeloEstacion";

            try
            {
                // The list shows "model - description" through DisplayText, and the value member
                // is the bare model name.
                comboBox.DisplayMember = "DisplayText";
                comboBox.ValueMember = "Modelo";
                // Unsubscribing first keeps the handler attached once even when the box is filled
                // many times; removing a handler that is not attached does nothing.
                comboBox.DropDown -= ComboBox_AjustarDropDownWidth;
                comboBox.DropDown += ComboBox_AjustarDropDownWidth;

                using (SQLiteConnection conn = new SQLiteConnection(connectionStringSQLite))
                {
                    conn.Open();

                    using (SQLiteCommand cmd = new SQLiteCommand(query, conn))
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        // Existing items are cleared only once the query has run, so a failure to
                        // open the database leaves the old items in place.
                        comboBox.Items.Clear();

                        while (reader.Read())
                        {
                            comboBox.Items.Add(new ModeloComboItem
                            {
                                Modelo = reader["modelo"].ToString(),
                                Descripcion = reader["descripcion"] == DBNull.Value ? string.Empty : reader["descripcion"].ToString()
                            });
                        }
                    }
                }

                // Sizes the list now as well as on each drop-down, when the items may have
                // changed.
                AjustarAnchoDesplegableCombo(comboBox);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al cargar los modelos: " + ex.Message);
            }
        }

        /// <summary>
        /// sender is cast with "as"; anything other than a ComboBox becomes null, which
        /// AjustarAnchoDesplegableCombo ignores.
        /// </summary>
        private static void ComboBox_AjustarDropDownWidth(object sender, EventArgs e)
        {
            AjustarAnchoDesplegableCombo(sender as ComboBox);
        }

        /// <summary>
        /// Copies label field layouts from MySQL's datosEtiquetaModelo into the local table of the
        /// same name for the models the station has. Unlike the model sync it inserts rows that are
        /// missing as well as updating existing ones. A row is identified by part number, Texto and
        /// Tipo together. All writes share one SQLite transaction, and errors are only logged.
        /// </summary>
        public static void SincronizarDatosEtiquetaModeloDesdeSQLServer()
        {
            string connectionStringSQLite = $"Data Source={Program.dbPath};Version=3;";

            try
            {
                using (SQLiteConnection conn = new SQLiteConnection(connectionStringSQLite))
                {
                    conn.Open();
                    // Consultar los modelos existentes en SQLite
                    string queryModelosSQLite = "SELECT modelo FROM ModeloEstacion";
                    List<string> modelosSQLite = new List<string>();
                    using (SQLiteCommand cmd = new SQLiteCommand(queryModelosSQLite, conn))
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            modelosSQLite.Add(reader["modelo"].ToString());
                        }
                    }

                    // Si no hay modelos, no continuar
                    if (modelosSQLite.Count == 0)
                    {
                        Console.WriteLine("No hay modelos registrados en ModeloEstacion.");
                        return;
                    }

                    // Consultar MySQL para obtener los datos de los modelos existentes en SQLite
                    using (MySqlConnection sqlServerConn = Conexion.ObtenerConexion())
                    {
                        sqlServerConn.Open();
                        // The IN list is built the same way as in
                        // SincronizarModeloEstacionDesdeSQLServer, one @m placeholder per local
                        // model.
                        string queryModelosSQLServer = @"
                    SELECT NumeroParteModelo, Texto, dimXDato, dimYDato, tamXDato, tamYDato, Tipo, Font, FontNumber, angle 
                    FROM datosEtiquetaModelo 
                    WHERE NumeroParteModelo IN (" + string.Join(",", modelosSQLite.Select((m, indice) => "@m" + indice)) + ")";
                        // Hacer la consulta para obtener los datos de MySQL
                        using (MySqlCommand cmd = new MySqlCommand(queryModelosSQLServer, sqlServerConn))
                        {
                            for (int indice = 0; indice < modelosSQLite.Count; indice++)
                                cmd.Parameters.AddWithValue("@m" + indice, modelosSQLite[indice]);

                            using (MySqlDataReader reader = cmd.ExecuteReader())
                            {
                                // Comienza la transacción en SQLite
                                using (SQLiteTransaction transaction = conn.BeginTransaction())
                                {
                                    // Recorre todos los registros obtenidos de MySQL
                                    while (reader.Read())
                                    {
                                        string modelo = reader["NumeroParteModelo"].ToString();
                                        string texto = reader["Texto"]?.ToString();
                                        double dimx = Convert.ToDouble(reader["dimXDato"]);
                                        double dimy = Convert.ToDouble(reader["dimYDato"]);
                                        double tamx = Convert.ToDouble(reader["tamXDato"]);
                                        double tamy = Convert.ToDouble(reader["tamYDato"]);
                                        string tipo = reader["Tipo"].ToString();
                                        string Font = reader["Font"]?.ToString();
                                        // "as double?" keeps only a boxed double; any other type,
                                        // DBNull included, gives null and is written as NULL.
                                        double? fontNumber = reader["FontNumber"] as double?;
                                        double? angle = reader["angle"] as double?;

                                        // Verificar si el modelo ya existe en SQLite
                                        string queryExisteModelo = @"
                            SELECT COUNT(*) FROM datosEtiquetaModelo 
                            WHERE NumeroParteModelo = @NumeroParteModelo 
                            AND Texto = @Texto and Tipo = @Tipo";
                                        // A count above 0 means an update, otherwise an insert, so
                                        // running the sync twice never duplicates a row with the
                                        // same part number, Texto and Tipo.
                                        using (SQLiteCommand cmdExiste = new SQLiteCommand(queryExisteModelo, conn))
                                        {
                                            cmdExiste.Parameters.AddWithValue("@NumeroParteModelo", modelo);
                                            cmdExiste.Parameters.AddWithValue("@Texto", texto);
                                            cmdExiste.Parameters.AddWithValue("@Tipo", tipo);
                                            int exists = Convert.ToInt32(cmdExiste.ExecuteScalar());

                                            // Si el modelo ya existe, actualizar los datos
                                            if (exists > 0)
                                            {
                                                // Tipo appears in both SET and WHERE with the same
                                                // value, so it never actually changes here.
                                                string updateQuery = @"
                                    UPDATE datosEtiquetaModelo 
                                    SET dimXDato = @dimXDato, 
                                        dimYDato = @dimYDato, 
                                        tamXDato = @tamXDato, 
                                        tamYDato = @tamYDato, 
                                        Tipo = @Tipo, 
                                        Font = @Font, 
                                        FontNumber = @FontNumber,
                                        angle = @angle
                                    WHERE NumeroParteModelo = @NumeroParteModelo 
                                    AND Texto = @Texto and Tipo = @Tipo";

                                                using (SQLiteCommand cmdUpdate = new SQLiteCommand(updateQuery, conn))
                                                {
                                                    cmdUpdate.Parameters.AddWithValue("@NumeroParteModelo", modelo);
                                                    cmdUpdate.Parameters.AddWithValue("@Texto", texto);
                                                    cmdUpdate.Parameters.AddWithValue("@dimXDato", dimx);
                                                    cmdUpdate.Parameters.AddWithValue("@dimYDato", dimy);
                                                    cmdUpdate.Parameters.AddWithValue("@tamXDato", tamx);
                                                    cmdUpdate.Parameters.AddWithValue("@tamYDato", tamy);
                                                    cmdUpdate.Parameters.AddWithValue("@Tipo", tipo);
                                                    cmdUpdate.Parameters.AddWithValue("@Font", Font);
                                                    cmdUpdate.Parameters.AddWithValue("@FontNumber", fontNumber.HasValue ? (object)fontNumber.Value : DBNull.Value);
                                                    cmdUpdate.Parameters.AddWithValue("@angle", angle.HasValue ? (object)angle.Value : DBNull.Value);
                                                    cmdUpdate.ExecuteNonQuery();
                                                    Console.WriteLine($"Registro con NumeroParteModelo {modelo} y Texto {texto} actualizado. y fuente {fontNumber} y dimx {dimx}");
                                                }
                                            }
                                            else
                                            {
                                                // Si el modelo no existe, insertarlo
                                                string insertQuery = @"
                                    INSERT INTO datosEtiquetaModelo (NumeroParteModelo, Texto, dimXDato, dimYDato, tamXDato, tamYDato, Tipo, Font, FontNumber, angle) 
                                    VALUES (@NumeroParteModelo, @Texto, @dimXDato, @dimYDato, @tamXDato, @tamYDato, @Tipo, @Font, @FontNumber, @angle)";

                                                // New layout rows take the same values as the
                                                // update, including NULL for missing FontNumber and
                                                // angle.
                                                using (SQLiteCommand cmdInsert = new SQLiteCommand(insertQuery, conn))
                                                {
                                                    cmdInsert.Parameters.AddWithValue("@NumeroParteModelo", modelo);
                                                    cmdInsert.Parameters.AddWithValue("@Texto", texto);
                                                    cmdInsert.Parameters.AddWithValue("@dimXDato", dimx);
                                                    cmdInsert.Parameters.AddWithValue("@dimYDato", dimy);
                                                    cmdInsert.Parameters.AddWithValue("@tamXDato", tamx);
                                                    cmdInsert.Parameters.AddWithValue("@tamYDato", tamy);
                                                    cmdInsert.Parameters.AddWithValue("@Tipo", tipo);
                                                    cmdInsert.Parameters.AddWithValue("@Font", Font);
                                                    cmdInsert.Parameters.AddWithValue("@FontNumber", fontNumber.HasValue ? (object)fontNumber.Value : DBNull.Value);
                                                    cmdInsert.Parameters.AddWithValue("@angle", angle.HasValue ? (object)angle.Value : DBNull.Value);
                                                    cmdInsert.ExecuteNonQuery();
                                                    Console.WriteLine($"Nuevo registro con NumeroParteModelo {modelo} y Texto {texto} insertado.");
                                                }
                                            }
                                        }
                                    }

                                    // Confirmar la transacción
                                    transaction.Commit();
                                }
                            }
                        }
                    }
                }

                Console.WriteLine("Datos sincronizados correctamente.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error al sincronizar datos: " + ex.Message);
            }
        }
        /// <summary>
        /// Inserts a new model in MySQL only; the local table is filled later by the sync methods.
        /// It returns true when a row was written, and a MySQL error, for example a duplicate name
        /// if the table enforces one, is thrown to the caller.
        /// </summary>
        public static bool Alta(string Modelo, byte[] imagen, string snp, string area, string modeloCliente, string descripcion, double? ancho, double? alto)
        {
            // Definir la consulta SQL para insertar el modelo
            string sql = @"INSERT INTO Modelo (NombreModelo, Imagen, SNP, Area, modeloCliente, descripcion, dimx, dimy) 
                   VALUES (@nombre, @imagen, @snp, @area, @modeloCliente, @descripcion, @ancho, @alto)";

            // Establecer la conexión a la base de datos
            using (MySqlConnection conn = Conexion.ObtenerConexion())
            {
                conn.Open();

                using (MySqlCommand comm = new MySqlCommand(sql, conn))
                {
                    // Agregar los parámetros con valores
                    comm.Parameters.AddWithValue("@nombre", Modelo);
                    comm.Parameters.AddWithValue("@snp", snp);
                    comm.Parameters.AddWithValue("@area", area);
                    comm.Parameters.AddWithValue("@modeloCliente", modeloCliente ?? (object)DBNull.Value);
                    comm.Parameters.AddWithValue("@descripcion", descripcion ?? (object)DBNull.Value);
                    // ancho and alto are passed as nullable doubles; a null one is given to the
                    // parameter as null.
                    comm.Parameters.AddWithValue("@ancho", ancho);
                    comm.Parameters.AddWithValue("@alto", alto);

                    // Manejo de imagen null: si imagen es null o vacía, agregamos DBNull.Value
                    if (imagen == null || imagen.Length == 0)
                    {
                        // A null or zero-length array stores NULL rather than an empty BLOB, with
                        // the type given explicitly because DBNull carries none.
                        comm.Parameters.Add("@imagen", MySqlDbType.VarBinary).Value = DBNull.Value;
                    }
                    else
                    {
                        comm.Parameters.AddWithValue("@imagen", imagen);  // Si hay imagen, se agrega normalmente
                    }

                    int res = comm.ExecuteNonQuery();  // Ejecuta el comando SQL

                    // The cache entry for the new name is dropped so ObtenerImagen cannot serve an
                    // earlier cached answer for it, such as a stored "no image".
                    if (res > 0) LimpiarCacheImagenModelo(Modelo);
                    return res > 0;  // Devuelve true si la inserción fue exitosa
                }
            }
        }
        /// <summary>
        /// Returns every column and row of DefectoPaint from MySQL in a DataTable; the using block
        /// disposes the connection once the table is loaded.
        /// </summary>
        public static DataTable GetDefectos()
        {
            MySqlConnection connection = Conexion.ObtenerConexion();
            MySqlCommand command = new MySqlCommand();
            command.Connection = connection;
            command.CommandType = CommandType.Text;
            command.CommandText = "Select * from DefectoPaint";
            using (connection)
            {
                connection.Open();
                MySqlDataReader reader = command.ExecuteReader();
                DataTable dataTable = new DataTable();
                dataTable.Load(reader);
                return dataTable;

            }
        }
        /// <summary>
        /// Returns the MySQL defects whose Area contains Program.area. In PASSTRUE mode
        /// Program.area is first overwritten with "PassT", and that change stays for the rest of
        /// the program.
        /// </summary>
        public static DataTable GetDefectosensa(string area = "")
        {
            if (Program.modo == "PASSTRUE")
                Program.area = "PassT";
            using (MySqlConnection connection = Conexion.ObtenerConexion())
            {
                // Example: with Program.area "PassT" the parameter is "%PassT%", which matches any
                // Area containing that text. A null Program.area gives "%%", which matches every
                // non-NULL Area.
                string query = "SELECT * FROM Defecto WHERE Area LIKE @area";
                using (MySqlCommand command = new MySqlCommand(query, connection))
                {
                    // Agregar el parámetro con LIKE, incluyendo los comodines % en el valor
                    command.Parameters.AddWithValue("@area", "%" + Program.area + "%");

                    connection.Open();
                    using (MySqlDataReader reader = command.ExecuteReader())
                    {
                        DataTable dataTable = new DataTable();
                        dataTable.Load(reader);
                        return dataTable;
                    }
                }
            }
        }
        /// <summary>
        /// Looks up a model by exact name and returns it as Modelos.Mod entries. The query selects
        /// only NombreModelo; Modelo has no NumEtiquetas column, so Etiqueta stays null.
        /// </summary>
        public static List<Modelos.Mod> buscar(string Modelo)
        {
            List<Modelos.Mod> lista = new List<Modelos.Mod>();
            string sql = "Select NombreModelo from Modelo where NombreModelo=@id";
            MySqlConnection conexion = Conexion.ObtenerConexion();
            using (conexion)
            {
                conexion.Open();
                MySqlCommand command = new MySqlCommand(sql, conexion);
                command.Parameters.AddWithValue("@id", Modelo);
                // Each matching row yields one Mod with only NomModelo set; no match gives an
                // empty list.
                MySqlDataReader dr = command.ExecuteReader();
                while (dr.Read())
                {
                    Modelos.Mod o = new Modelos.Mod();
                    o.NomModelo = dr["NombreModelo"].ToString();
                    lista.Add(o);
                }
                dr.Close();
                conexion.Close();
                return lista;
            }
        }
        /// <summary>
        /// Updates a MySQL model found by its current name Modelo2 and can rename it to Modelo. The
        /// image is always replaced: a null or empty array clears the stored picture instead of
        /// keeping it, and descripcion is left untouched. It returns true when at least one row
        /// changed.
        /// </summary>
        public static bool Modificar(string Modelo2, string Modelo, byte[] imagen, string snp, string area, string modeloCliente, double? ancho, double? alto)
        {
            // Definir la consulta SQL para actualizar el modelo
            string sql = @"UPDATE Modelo 
                   SET NombreModelo = @nombre, snp = @snp, imagen = @imagen, Area = @area, modeloCliente=@modeloCliente, dimx=@ancho, dimy=@alto  
                   WHERE NombreModelo = @nombre2";

            // Establecer la conexión a la base de datos
            using (MySqlConnection conn = Conexion.ObtenerConexion())
            {
                conn.Open();

                using (MySqlCommand comm = new MySqlCommand(sql, conn))
                {
                    // Agregar los parámetros con valores
                    comm.Parameters.AddWithValue("@nombre", Modelo);
                    comm.Parameters.AddWithValue("@nombre2", Modelo2);
                    comm.Parameters.AddWithValue("@snp", snp);
                    comm.Parameters.AddWithValue("@area", area);
                    comm.Parameters.AddWithValue("@modeloCliente", modeloCliente);
                    comm.Parameters.AddWithValue("@ancho", ancho);
                    comm.Parameters.AddWithValue("@alto", alto);

                    // The size of the VarBinary parameter is set to the array length so the whole
                    // image is sent.
                    if (imagen != null && imagen.Length > 0)
                    {
                        // Si hay imagen, la incluimos en la actualización
                        comm.Parameters.Add("@imagen", MySqlDbType.VarBinary, imagen.Length).Value = imagen;
                    }
                    else
                    {
                        // Si la imagen es null, actualizamos a DBNull.Value
                        comm.Parameters.Add("@imagen", MySqlDbType.VarBinary).Value = DBNull.Value;
                    }

                    int res = comm.ExecuteNonQuery();  // Ejecuta el comando SQL

                    // Both the old and the new name are evicted, so neither can serve a stale
                    // picture after a rename.
                    if (res > 0)
                    {
                        LimpiarCacheImagenModelo(Modelo2);
                        LimpiarCacheImagenModelo(Modelo);
                    }
                    return res > 0;  // Devuelve true si la actualización fue exitosa
                }
            }
        }
        /// <summary>
        /// Returns the AreaP column of every MySQL Area row in a DataTable.
        /// </summary>
        public static DataTable GetAreas()
        {
            using (MySqlConnection connection = Conexion.ObtenerConexion())
            {
                string query = "SELECT AreaP FROM Area";

                using (MySqlCommand command = new MySqlCommand(query, connection))
                {
                    connection.Open();
                    using (MySqlDataReader reader = command.ExecuteReader())
                    {
                        DataTable dataTable = new DataTable();
                        dataTable.Load(reader);
                        return dataTable;
                    }
                }
            }
        }
        /// <summary>
        /// Deletes a model from MySQL by exact name and evicts its cached image; the local SQLite
        /// copy is not touched. It returns false when no row had that name.
        /// </summary>
        public static bool Baja(string Modelo)
        {
            // Definir la consulta SQL para eliminar el modelo
            string sql = "DELETE FROM Modelo WHERE NombreModelo = @nombre";

            // Establecer la conexión a la base de datos
            using (MySqlConnection conn = Conexion.ObtenerConexion())
            {
                conn.Open();

                using (MySqlCommand comm = new MySqlCommand(sql, conn))
                {
                    // Agregar el parámetro con el nombre del modelo a eliminar
                    comm.Parameters.AddWithValue("@nombre", Modelo);

                    int res = comm.ExecuteNonQuery();  // Ejecuta el comando SQL

                    if (res > 0) LimpiarCacheImagenModelo(Modelo);
                    return res > 0;  // Devuelve true si la eliminación fue exitosa
                }
            }
        }
        /// <summary>
        /// Returns a model's image bytes from MySQL, cached per trimmed name. It asks for the size
        /// first and returns null without downloading when the image is larger than
        /// ImagenModeloMaxBytes. It also returns null for a blank name, a model without image, or a
        /// MySQL error; other exception types reach the caller.
        /// </summary>
        public static byte[] ObtenerImagen(string nombreModelo)
        {
            if (string.IsNullOrWhiteSpace(nombreModelo))
                return null;

            // The trimmed name is both the cache key and the query value, so " A1 " and "A1" share
            // one entry and one lookup.
            string modeloNormalizado = nombreModelo.Trim();
            lock (ImagenModeloCacheLock)
            {
                // A cached null means the model had no image last time, and it is returned without
                // asking MySQL again until an eviction.
                if (ImagenModeloCache.TryGetValue(modeloNormalizado, out byte[] cached))
                    return cached;
            }

            try
            {
                using (MySqlConnection connection = Conexion.ObtenerConexion())
                {
                    connection.Open();

                    // OCTET_LENGTH reads only the size, so a very large BLOB is never transferred
                    // just to be refused. A missing row or NULL image gives DBNull or null and
                    // skips the check.
                    using (MySqlCommand sizeCommand = new MySqlCommand(
                        "SELECT OCTET_LENGTH(imagen) FROM Modelo WHERE NombreModelo = @nombre LIMIT 1",
                        connection))
                    {
                        sizeCommand.CommandTimeout = 30;
                        sizeCommand.Parameters.Add("@nombre", MySqlDbType.VarChar, 255).Value = modeloNormalizado;

                        object sizeObject = sizeCommand.ExecuteScalar();
                        if (sizeObject != null && sizeObject != DBNull.Value)
                        {
                            long bytes = Convert.ToInt64(sizeObject);
                            // Example: 9,000,000 bytes exceeds 8,388,608, so the method logs and
                            // returns null; nothing is cached, so each later call checks again.
                            if (bytes > ImagenModeloMaxBytes)
                            {
                                Console.WriteLine(
                                    "[ObtenerImagen] Imagen demasiado grande para modelo '" + modeloNormalizado + "': " +
                                    bytes + " bytes");
                                return null;
                            }
                        }
                    }

                    // The longer timeout of 120 seconds covers downloading an image of up to 8
                    // MiB.
                    using (MySqlCommand command = new MySqlCommand(
                        "SELECT imagen FROM Modelo WHERE NombreModelo = @nombre LIMIT 1",
                        connection))
                    {
                        command.CommandTimeout = 120;
                        command.Parameters.Add("@nombre", MySqlDbType.VarChar, 255).Value = modeloNormalizado;

                        object resultado = command.ExecuteScalar();
                        // A missing row and a NULL image both give null, and that null is cached
                        // as well.
                        byte[] imagenBytes = (resultado != DBNull.Value && resultado != null) ? (byte[])resultado : null;

                        lock (ImagenModeloCacheLock)
                        {
                            // The indexer overwrites any entry another thread stored meanwhile for
                            // the same name.
                            ImagenModeloCache[modeloNormalizado] = imagenBytes;
                        }

                        return imagenBytes;
                    }
                }
            }
            catch (MySqlException ex)
            {
                // Failures are not cached, so the next call tries MySQL again.
                Console.WriteLine("[ObtenerImagen] Error MySQL al cargar imagen del modelo '" + modeloNormalizado + "': " + ex.Message);
                return null;
            }
        }



        /// <summary>
        /// Returns the main columns of every MySQL model, without images, for listing; the adapter
        /// opens nothing extra because the connection is already open.
        /// </summary>
        public static DataTable GetModelos()
        {
            string query = @"SELECT NombreModelo, snp, modeloCliente, Area, descripcion,dimx, dimy FROM Modelo";

            using (MySqlConnection connection = Conexion.ObtenerConexion())
            {
                connection.Open();
                using (MySqlDataAdapter adapter = new MySqlDataAdapter(query, connection))
                {
                    DataTable tabla = new DataTable();
                    adapter.Fill(tabla);
                    return tabla;
                }
            }
        }




        // Clase para representar los campos en la tabla
        public class ModeloEstacionInfo
        {
            /// <summary>
            /// Filled from a ModeloEstacion row by the TryObtener methods and the multi-slot
            /// builders. Image is decoded from the img BLOB and is null when the row has none.
            /// </summary>
            public string Modelo { get; set; }
            public string Area { get; set; }
            public Image Imagen { get; set; }
            public int Snp { get; set; }
            public string ModeloCliente { get; set; }
            public string Descripcion { get; set; }
            /// <summary>
            /// Alto comes from dimy and Ancho from dimx; both are 0 when the column is NULL.
            /// </summary>
            public double Alto { get; set; }
            public double Ancho { get; set; }
            public string Led { get; set; }
            public string LabelSingle { get; set; }
            /// <summary>
            /// The multi_slot column, 0 when NULL; values from 1 up place the model in that slot.
            /// </summary>
            public int MultiSlot { get; set; }
            /// <summary>
            /// Set only by the base-code lookup and the role-based builder, to the normalized code;
            /// other paths leave it null.
            /// </summary>
            public string BaseModelo { get; set; }
            /// <summary>
            /// RoleCode, SideCode and SideIndex are set only by
            /// ObtenerConfiguracionMultiSlotPorLado, copied from a MultiPartRoleDefinition.
            /// </summary>
            public string RoleCode { get; set; }
            public string SideCode { get; set; }
            public int SideIndex { get; set; }
            /// <summary>
            /// Defaults to "NO" when espacio_pareado is NULL; otherwise the value from
            /// Program.NormalizeSiNo.
            /// </summary>
            public string EspacioPareado { get; set; }
        }

        /// <summary>
        /// Pairs a slot number with the model shown in it; several configs may share one slot.
        /// </summary>
        public class MultiSlotConfig
        {
            /// <summary>
            /// Either the row's multi_slot or the role's SlotIndex, depending on which builder made
            /// it.
            /// </summary>
            public int SlotIndex { get; set; }
            public ModeloEstacionInfo Info { get; set; }
        }

        /// <summary>
        /// Item stored in the model combo box. The list text comes from DisplayText through
        /// DisplayMember, while ToString gives only the model name.
        /// </summary>
        public class ModeloComboItem
        {
            public string Modelo { get; set; }
            public string Descripcion { get; set; }
            /// <summary>
            /// Example: Modelo "A1" with Descripcion "Tapa" shows "A1 - Tapa"; with a blank
            /// description it shows just "A1". A null Modelo is shown as an empty string.
            /// </summary>
            public string DisplayText
            {
                get
                {
                    if (string.IsNullOrWhiteSpace(Descripcion))
                        return Modelo ?? string.Empty;

                    return (Modelo ?? string.Empty) + " - " + Descripcion;
                }
            }

            /// <summary>
            /// Returns just the model name, so code that calls ToString on the item gets the bare
            /// model name without the description.
            /// </summary>
            public override string ToString()
            {
                return Modelo ?? string.Empty;
            }
        }

        /// <summary>
        /// One entry from ObtenerModelosBaseEstacionParaQr, with Modelo and Descripcion trimmed and
        /// MultiSlot 0 when not set.
        /// </summary>
        public class ModeloQrInfo
        {
            public string Modelo { get; set; }
            public string Descripcion { get; set; }
            public int MultiSlot { get; set; }
        }
    }
}
