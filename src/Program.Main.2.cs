/*
 * Starts the station application and holds its configuration as public static fields that the rest
 * of the program reads. Main first handles helper command-line modes and exits, then takes a named
 * mutex so only one interactive copy runs. Next it opens the local SQLite database, creates
 * missing tables, adds missing columns to older databases, copies the single modo row into the
 * static fields and loads the per-station input mapping. Only then does it show the forms. The
 * normalizer helpers turn raw database values into fixed ranges, and the other members cover input
 * devices, printers, vision settings, version lookup, email alerts and error logging.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Data.SQLite;
using BelreVex.Classes_Modelo_labels;
using MySql.Data.MySqlClient;
using Google.Protobuf.WellKnownTypes;
using System.Diagnostics;
using BelreVex.Models;
using System.Drawing;
using System.Net;
using System.Net.Mail;
using System.Reflection;
using System.Deployment.Application;
using System.Xml.Linq;
using System.Linq;            
using System.Xml.XPath;
using System.Management;
using System.Data;
using System.ServiceProcess;

namespace BelreVex
{
    /// <summary>
    /// Every field is public static, so any code in the process can read or overwrite it. Main
    /// assigns most of them once from the modo row, and until then they keep the initializers shown
    /// here.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The mutex asks for ownership when it is created under a fixed machine-wide name. If
        /// another process already holds that name, this process gets the handle without ownership,
        /// and the zero-timeout WaitOne in Main then fails, which is how a second interactive copy
        /// is detected.
        /// </summary>
        public static Mutex mutex = new Mutex(true, "MyUniqueAppMutexx");
        public static double ancho;
        public static double alto;
        public static string modo;
        public static string estacion;
        public static string lote;
        public static string operationSerial;
        public static string clientem;
        public static int muertotime = 2;
        public static string proyectoarea;
        public static string workOrderSiNo;
        public static string inspeccion;
        public static string ensam_inspeccion;
        public static string labelsingle;
        public static string bo;
        public static string cancelar;
        public static string nomina;
        public static string nominasup;
        public static string nombre;
        public static string modelo;
        public static string modeloNamepin;
        public static string COM;
        public static string cambio;
        public static Image imagenModelo = null;
        public static string sistemavision;
        /// <summary>
        /// Holds "SI" or "NO" after NormalizeSiNo runs in Main, and "NO" until then.
        /// </summary>
        public static string multirun = "NO";
        public static string nominaCalidad = "";
        public static string linea = "";
        public static string qrEsperado = "";
        public static string alerta;
        public static string modeloiny;
        public static string modelopin;
        public static string led;
        public static string modEscaneado;
        public static int snp;
        public static int correostat;
        public static int snppallet;
        public static int packsPorPallet;
        public static int packPorRelease;
        public static int jph;
        public static string descripcion;
        public static string area;
        public static string version = "";
        /// <summary>
        /// Running NG and OK totals that start at zero for each process and are not persisted by
        /// this class.
        /// </summary>
        public static int ngtotal = 0;
        public static int oktotal = 0;
        /// <summary>
        /// Computed once from DBPaths when the type initializes. Every connection string built in
        /// this class uses it, except the monitor and test helpers, which open a fixed database
        /// path of their own.
        /// </summary>
        public static string dbPath = DBPaths.GetRespaldoPath();
        public static string iptcp = "";
        public static string QAIN = "";
        public static string trazabilidad;
        public static string WO;
        public static string windowsize;
        public static string carga;
        public static string unoporunosinqr;
        public static string espacio;
        public static string modelorun;
        public static string tcp;
        public static string tcpM;
        private static List<string> connectedDeviceIDs = new List<string>();
        public static string plc_tcps7net;
        public static string plc_tcpModbuschida;
        public static string plc_modbusdouble;
        /// <summary>
        /// Integer 0/1 switches. Main derives sap, olsdos and testing from SI/NO columns; the
        /// others keep their initial values in this class.
        /// </summary>
        public static int chequeo = 0;
        public static int box = 0;
        public static int testing = 0;
        public static int unoporuno = 0;
        public static int run = 0;
        public static int sap = 0;
        public static int olsdos = 0;
        public static int sapbasededatos = 0;
        /// <summary>
        /// Read from a column whose CHECK constraint rejects 0, so a value loaded from the database
        /// is never zero.
        /// </summary>
        public static int modo_activocontador=1;
        /// <summary>
        /// Stored already normalized to "SI" or "NO"; the ModoSinBackflushActivo and
        /// ModoNewBackflushActivo helpers read these fields.
        /// </summary>
        public static string sinBackflush = "NO";
        public static string newBackflush = "NO";
        /// <summary>
        /// Always kept between 1 and 4 by NormalizePartesSimultaneas when loaded from the database.
        /// </summary>
        public static int PartesSimultaneas = 1;
        public static string MultiPartSideMode = "NO";
        /// <summary>
        /// Printer names for slots 1 to 4. The defaults match the DB column defaults, so a fresh
        /// database and an unloaded field resolve to the same printer.
        /// </summary>
        public static string PrinterSlot1 = "PRINTERWO";
        public static string PrinterSlot2 = "PRINTERWO1";
        public static string PrinterSlot3 = "PRINTERWO2";
        public static string PrinterSlot4 = "PRINTERWO3";
        public static string PrinterSingleSlot1 = "PRINTERSINGLE";
        public static string PrinterSingleSlot2 = "PRINTERSINGLE1";
        public static string PrinterSingleSlot3 = "PRINTERSINGLE2";
        public static string PrinterSingleSlot4 = "PRINTERSINGLE3";
        /// <summary>
        /// The database value is clamped by NormalizePrinterSingleScanDelay to more than 0 and less
        /// than 60 seconds.
        /// </summary>
        public static double PrinterSingleScanDelaySeconds = 0.5;
        public static string PrinterSingleBuffer2SinQa = "NO";
        public static string ZebraMonitorEnabled = "NO";
        public static string ZebraMonitorIp = "";
        public static string OperatorScannerDeviceId = "";
        public static string QaScannerDeviceId = "";
        /// <summary>
        /// After normalization this is always "USB" or "MJPEG"; RTSP input is folded into "MJPEG".
        /// </summary>
        public static string visionSourceType = "USB";
        public static string visionUsbMoniker = "";
        public static string visionUsbName = "";
        public static string visionStreamUrl = "";
        private static string modoes;

        /// <summary>
        /// Current and previous snapshots of USB device IDs. The WMI watcher handler uses them to
        /// spot newly attached devices between scans.
        /// </summary>
        private static List<string> currentDeviceIDs = new List<string>(); // Lista actual de dispositivos
        private static List<string> previousDeviceIDs = new List<string>(); // Lista anterior de dispositivos
        /// <summary>
        /// Readonly reference that is cleared and refilled in place, so the wrapper returned by
        /// MultiPartInputAssignments always sees the latest contents.
        /// </summary>
        private static readonly List<MultiPartInputAssignment> multiPartInputAssignments = new List<MultiPartInputAssignment>();

        /// <summary>
        /// Compares through NormalizeSiNo, so values like " si " count as active, while null or any
        /// other text counts as inactive.
        /// </summary>
        public static bool ModoNewBackflushActivo()
        {
            return NormalizeSiNo(newBackflush) == "SI";
        }

        /// <summary>
        /// Null, DBNull and text that int.TryParse rejects all become 1, and the result is then
        /// clamped to 1..4. For example "7" returns 4, "0" returns 1 and "abc" returns 1. A decimal
        /// such as "2.5" fails the integer parse and also gives 1.
        /// </summary>
        public static int NormalizePartesSimultaneas(object value)
        {
            int parsed;
            if (value == null || value == DBNull.Value || !int.TryParse(value.ToString(), out parsed))
                parsed = 1;

            if (parsed < 1) return 1;
            if (parsed > 4) return 4;
            return parsed;
        }

        /// <summary>
        /// Trims the stored name and falls back to defaultName when it is null, DBNull or blank.
        /// For example "  " gives the default, and " PRN " gives "PRN".
        /// </summary>
        public static string NormalizePrinterSlot(object value, string defaultName)
        {
            string raw = value == null || value == DBNull.Value ? "" : value.ToString().Trim();
            return string.IsNullOrWhiteSpace(raw) ? defaultName : raw;
        }
        /// <summary>
        /// Tries the invariant culture first and then the current culture. This way a REAL that
        /// came back as "0,75" under a comma-decimal culture still parses as 0.75. Blank or
        /// unparsable text becomes 0.5. Zero or negative values give 0.5, and anything of 60 or
        /// more gives 59.999, so the result stays inside (0, 60).
        /// </summary>
        public static double NormalizePrinterSingleScanDelay(object value)
        {
            double parsed;
            string raw = value == null || value == DBNull.Value ? "" : value.ToString().Trim();
            if (string.IsNullOrWhiteSpace(raw) || !double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out parsed))
            {
                if (!double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out parsed))
                    parsed = 0.5;
            }

            if (parsed <= 0d)
                return 0.5;
            if (parsed >= 60d)
                return 59.999;
            return parsed;
        }
        /// <summary>
        /// Trims and upper-cases the value, then returns "SI" only for an exact SI match. Every
        /// other input becomes "NO", including null, DBNull, "YES" and "1".
        /// </summary>
        public static string NormalizeSiNo(object value)
        {
            string raw = value == null || value == DBNull.Value ? "" : value.ToString().Trim().ToUpperInvariant();
            return raw == "SI" ? "SI" : "NO";
        }


        public static bool ModoSinBackflushActivo()
        {
            return NormalizeSiNo(sinBackflush) == "SI";
        }


        /// <summary>
        /// Both "RTSP" and "MJPEG", in any case, map to "MJPEG"; every other value, including
        /// empty, maps to "USB".
        /// </summary>
        public static string NormalizeVisionSourceType(object value)
        {
            string raw = value == null || value == DBNull.Value ? "" : value.ToString().Trim().ToUpperInvariant();
            return raw == "RTSP" || raw == "MJPEG" ? "MJPEG" : "USB";
        }
        /// <summary>
        /// AsReadOnly wraps the live list instead of copying it, so later Load or Set calls show
        /// through a wrapper the caller already holds.
        /// </summary>
        public static IReadOnlyList<MultiPartInputAssignment> MultiPartInputAssignments
        {
            get { return multiPartInputAssignments.AsReadOnly(); }
        }

        /// <summary>
        /// Returns the first entry with that SlotIndex, or null when there is none. If slots
        /// repeat, list order decides; Load reads rows ordered by slot_index.
        /// </summary>
        public static MultiPartInputAssignment GetMultiPartInputAssignment(int slotIndex)
        {
            return multiPartInputAssignments.FirstOrDefault(x => x.SlotIndex == slotIndex);
        }

        /// <summary>
        /// Clears first, so passing null leaves an empty list. Null entries and entries with
        /// SlotIndex 0 or below are skipped. The rest are copied into new objects with device IDs
        /// normalized and null role and alias replaced by empty strings. Repeated slot indexes are
        /// kept as separate entries.
        /// </summary>
        public static void SetMultiPartInputAssignments(IEnumerable<MultiPartInputAssignment> assignments)
        {
            multiPartInputAssignments.Clear();
            if (assignments == null)
                return;

            foreach (MultiPartInputAssignment assignment in assignments)
            {
                if (assignment == null || assignment.SlotIndex <= 0)
                    continue;

                multiPartInputAssignments.Add(new MultiPartInputAssignment
                {
                    SlotIndex = assignment.SlotIndex,
                    RoleCode = assignment.RoleCode ?? string.Empty,
                    KeyboardDeviceId = MultiPartRoleCatalog.NormalizeDeviceId(assignment.KeyboardDeviceId),
                    ScannerDeviceId = MultiPartRoleCatalog.NormalizeDeviceId(assignment.ScannerDeviceId),
                    PlayerAlias = assignment.PlayerAlias ?? string.Empty
                });
            }
        }

        /// <summary>
        /// Queries WMI for every Plug and Play entity and keeps the ones that look like keyboards
        /// or scanners, each listed once. If enumeration throws, the error is written to the
        /// console and the devices collected so far are still sorted and returned.
        /// </summary>
        public static List<ConnectedInputDeviceInfo> GetConnectedInputDevices()
        {
            List<ConnectedInputDeviceInfo> devices = new List<ConnectedInputDeviceInfo>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    "SELECT Name, Description, PNPDeviceID, PNPClass FROM Win32_PnPEntity"))
                {
                    foreach (ManagementObject device in searcher.Get())
                    {
                        string pnpDeviceId = device["PNPDeviceID"] == null ? string.Empty : device["PNPDeviceID"].ToString();
                        // Entities without a PNP device ID cannot be matched against stored
                        // assignments, so they are dropped.
                        if (string.IsNullOrWhiteSpace(pnpDeviceId))
                            continue;

                        string upperPnp = pnpDeviceId.ToUpperInvariant();
                        string name = device["Name"] == null ? string.Empty : device["Name"].ToString();
                        string description = device["Description"] == null ? string.Empty : device["Description"].ToString();
                        string pnpClass = device["PNPClass"] == null ? string.Empty : device["PNPClass"].ToString();

                        bool isKeyboard = MultiPartRoleCatalog.IsLikelyKeyboard(name, description, pnpDeviceId, pnpClass);
                        bool isMouse = MultiPartRoleCatalog.IsLikelyMouse(name, description, pnpDeviceId, pnpClass);
                        bool isScanner = MultiPartRoleCatalog.IsLikelyScanner(name, description, pnpDeviceId, pnpClass);
                        // Devices outside the USB, HID or ACPI buses are dropped unless they were
                        // already recognised as keyboards. An ACPI entry still has to be a
                        // keyboard or scanner to survive the later check.
                        if (!upperPnp.Contains("USB") && !upperPnp.Contains("HID") && !upperPnp.Contains("ACPI") && !isKeyboard)
                            continue;

                        // A HID-style device that matches none of the three classifiers is treated
                        // as a scanner. For example, an entity of class HIDCLASS with an unknown
                        // name is kept as IsScanner. A device classified only as a mouse is not
                        // promoted and is dropped by the next check.
                        if (!isKeyboard && !isMouse && !isScanner)
                        {
                            bool hidLike = upperPnp.Contains("HID") || string.Equals(pnpClass, "HIDCLASS", StringComparison.OrdinalIgnoreCase);
                            if (hidLike)
                                isScanner = true;
                        }

                        if (!isScanner && !isKeyboard)
                            continue;

                        string stableId = MultiPartRoleCatalog.NormalizeDeviceId(pnpDeviceId);
                        // The dedupe uses the normalized ID, case-insensitively, so two WMI
                        // entries for one physical device collapse into the first one seen.
                        if (string.IsNullOrWhiteSpace(stableId) || !seen.Add(stableId))
                            continue;

                        devices.Add(new ConnectedInputDeviceInfo
                        {
                            StableId = stableId,
                            Name = name,
                            Description = description,
                            PnpDeviceId = pnpDeviceId,
                            PnpClass = pnpClass,
                            IsScanner = isScanner,
                            IsKeyboard = isKeyboard
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error obteniendo dispositivos de entrada: " + ex.Message);
            }

            // OrderByDescending on the bool puts scanners first; within each group, entries sort
            // by DisplayLabel, ignoring case.
            return devices
                .OrderByDescending(x => x.IsScanner)
                .ThenBy(x => x.DisplayLabel, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        /// <summary>
        /// A null value means no icon has been found yet, so GetAppIcon tries again on every call
        /// until one loads.
        /// </summary>
        private static Icon appIcon;

        /// <summary>
        /// Skips closed forms. The reference check avoids reassigning the same Icon on every Idle
        /// pass, and any exception is ignored so icon problems never interrupt the UI.
        /// </summary>
        public static void ApplyAppIcon(Form form)
        {
            if (form == null || form.IsDisposed) return;
            try
            {
                Icon icon = GetAppIcon();
                if (icon != null && !ReferenceEquals(form.Icon, icon)) form.Icon = icon;
            }
            catch { }
        }

        /// <summary>
        /// Main runs this on each Application.Idle, so forms opened later also receive the icon. An
        /// exception, such as the collection changing while the loop runs, is ignored, and the next
        /// idle pass retries.
        /// </summary>
        private static void ApplyAppIconToOpenForms()
        {
            try
            {
                foreach (Form form in Application.OpenForms) ApplyAppIcon(form);
            }
            catch { }
        }

        /// <summary>
        /// First tries the icon embedded in the running executable, then an .ico file in the base
        /// directory. If both fail it returns null and leaves the cache empty.
        /// </summary>
        private static Icon GetAppIcon()
        {
            if (appIcon != null) return appIcon;

            try { appIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            if (appIcon == null)
            {
                string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logoZenlanix_chico.ico");
                if (File.Exists(iconPath)) appIcon = new Icon(iconPath);
            }

            return appIcon;
        }

        /// <summary>
        /// The connection must already be open. The list is cleared even when conn is null. The
        /// method makes sure the table exists, then loads the rows stored for the current estacion,
        /// where null matches rows saved under an empty station. Unlike Set, rows are not filtered,
        /// so a NULL slot_index loads as SlotIndex 0.
        /// </summary>
        public static void LoadMultiPartInputAssignments(SQLiteConnection conn)
        {
            multiPartInputAssignments.Clear();
            if (conn == null)
                return;

            EnsureMultiPartInputMapTable(conn);
            using (SQLiteCommand cmd = new SQLiteCommand(
                "SELECT slot_index, role_code, keyboard_device_id, scanner_device_id, player_alias " +
                "FROM MultiPartInputMap WHERE numestacion = @numestacion ORDER BY slot_index;",
                conn))
            {
                // Estacion has to be read from the modo row before this call; Main sets it first
                // for that reason.
                cmd.Parameters.AddWithValue("@numestacion", estacion ?? string.Empty);
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        multiPartInputAssignments.Add(new MultiPartInputAssignment
                        {
                            SlotIndex = reader["slot_index"] == DBNull.Value ? 0 : Convert.ToInt32(reader["slot_index"]),
                            RoleCode = reader["role_code"] == DBNull.Value ? string.Empty : reader["role_code"].ToString(),
                            KeyboardDeviceId = MultiPartRoleCatalog.NormalizeDeviceId(reader["keyboard_device_id"] == DBNull.Value ? string.Empty : reader["keyboard_device_id"].ToString()),
                            ScannerDeviceId = MultiPartRoleCatalog.NormalizeDeviceId(reader["scanner_device_id"] == DBNull.Value ? string.Empty : reader["scanner_device_id"].ToString()),
                            PlayerAlias = reader["player_alias"] == DBNull.Value ? string.Empty : reader["player_alias"].ToString()
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Replaces a station's whole mapping: its rows are deleted, then each entry with a
        /// positive SlotIndex is inserted. A blank stationKey means the current station. The
        /// assignments are enumerated twice, once here and once in SetMultiPartInputAssignments, so
        /// pass a collection that can be read more than once.
        /// </summary>
        public static void SaveMultiPartInputAssignments(IEnumerable<MultiPartInputAssignment> assignments, string stationKey = null)
        {
            string stationId = string.IsNullOrWhiteSpace(stationKey) ? (estacion ?? string.Empty) : stationKey.Trim();

            // Opens its own connection from dbPath instead of reusing one, so this can be called
            // at any time after startup.
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + dbPath + ";Version=3;"))
            {
                conn.Open();
                EnsureMultiPartInputMapTable(conn);

                using (SQLiteCommand deleteCmd = new SQLiteCommand("DELETE FROM MultiPartInputMap WHERE numestacion = @numestacion;", conn))
                {
                    deleteCmd.Parameters.AddWithValue("@numestacion", stationId);
                    deleteCmd.ExecuteNonQuery();
                }

                if (assignments != null)
                {
                    foreach (MultiPartInputAssignment assignment in assignments)
                    {
                        if (assignment == null || assignment.SlotIndex <= 0)
                            continue;

                        using (SQLiteCommand insertCmd = new SQLiteCommand(
                            "INSERT INTO MultiPartInputMap " +
                            "(numestacion, slot_index, role_code, keyboard_device_id, scanner_device_id, player_alias) " +
                            "VALUES (@numestacion, @slot_index, @role_code, @keyboard_device_id, @scanner_device_id, @player_alias);",
                            conn))
                        {
                            insertCmd.Parameters.AddWithValue("@numestacion", stationId);
                            insertCmd.Parameters.AddWithValue("@slot_index", assignment.SlotIndex);
                            insertCmd.Parameters.AddWithValue("@role_code", assignment.RoleCode ?? string.Empty);
                            insertCmd.Parameters.AddWithValue("@keyboard_device_id", MultiPartRoleCatalog.NormalizeDeviceId(assignment.KeyboardDeviceId));
                            insertCmd.Parameters.AddWithValue("@scanner_device_id", MultiPartRoleCatalog.NormalizeDeviceId(assignment.ScannerDeviceId));
                            insertCmd.Parameters.AddWithValue("@player_alias", assignment.PlayerAlias ?? string.Empty);
                            insertCmd.ExecuteNonQuery();
                        }
                    }
                }
            }

            // The in-memory list is refreshed only when the saved station is the running one,
            // compared ignoring case. Saving another station's mapping leaves the loaded list
            // untouched.
            if (string.Equals(stationId, estacion ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                SetMultiPartInputAssignments(assignments);
        }

        /// <summary>
        /// CREATE IF NOT EXISTS makes this a no-op on later calls. The table has no unique key on
        /// station and slot, so only Save's delete-then-insert keeps a station's rows from piling
        /// up.
        /// </summary>
        private static void EnsureMultiPartInputMapTable(SQLiteConnection conn)
        {
            if (conn == null)
                return;

            using (SQLiteCommand cmd = new SQLiteCommand(@"
CREATE TABLE IF NOT EXISTS MultiPartInputMap (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  numestacion TEXT NOT NULL,
  slot_index INTEGER NOT NULL,
  role_code TEXT DEFAULT '',
  keyboard_device_id TEXT DEFAULT '',
  scanner_device_id TEXT DEFAULT '',
  player_alias TEXT DEFAULT ''
);", conn))
            {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Builds a new settings object from the static fields and normalizes them again, so values
        /// assigned by hand are brought back into range. FallbackCameraIndex comes only from the
        /// argument.
        /// </summary>
        public static Vision.VisionSourceSettings GetVisionSourceSettings(int fallbackCameraIndex = 0)
        {
            return new Vision.VisionSourceSettings
            {
                SourceType = NormalizeVisionSourceType(visionSourceType),
                UsbMoniker = visionUsbMoniker ?? string.Empty,
                UsbName = visionUsbName ?? string.Empty,
                StreamUrl = Vision.VisionSourceSettings.NormalizeRtspStreamInput(visionStreamUrl),
                FallbackCameraIndex = fallbackCameraIndex
            };
        }

        /// <summary>
        /// A null argument is ignored. Only the in-memory fields change; nothing is written to the
        /// modo table here.
        /// </summary>
        public static void ApplyVisionSourceSettings(Vision.VisionSourceSettings settings)
        {
            if (settings == null)
                return;

            visionSourceType = NormalizeVisionSourceType(settings.SourceType);
            visionUsbMoniker = settings.UsbMoniker ?? string.Empty;
            visionUsbName = settings.UsbName ?? string.Empty;
            visionStreamUrl = Vision.VisionSourceSettings.NormalizeRtspStreamInput(settings.StreamUrl);
        }

        /// <summary>
        /// Slots 1 to 4 map to their own field, and any other index such as 0 or 5 uses slot 1. A
        /// blank stored name gives that slot's default printer.
        /// </summary>
        public static string GetPrinterForSlot(int slotIndex)
        {
            switch (slotIndex)
            {
                case 1:
                    return NormalizePrinterSlot(PrinterSlot1, "PRINTERWO");
                case 2:
                    return NormalizePrinterSlot(PrinterSlot2, "PRINTERWO1");
                case 3:
                    return NormalizePrinterSlot(PrinterSlot3, "PRINTERWO2");
                case 4:
                    return NormalizePrinterSlot(PrinterSlot4, "PRINTERWO3");
                default:
                    return NormalizePrinterSlot(PrinterSlot1, "PRINTERWO");
            }
        }

        /// <summary>
        /// Same mapping as GetPrinterForSlot, applied to the single-label printer fields.
        /// </summary>
        public static string GetSinglePrinterForSlot(int slotIndex)
        {
            switch (slotIndex)
            {
                case 1:
                    return NormalizePrinterSlot(PrinterSingleSlot1, "PRINTERSINGLE");
                case 2:
                    return NormalizePrinterSlot(PrinterSingleSlot2, "PRINTERSINGLE1");
                case 3:
                    return NormalizePrinterSlot(PrinterSingleSlot3, "PRINTERSINGLE2");
                case 4:
                    return NormalizePrinterSlot(PrinterSingleSlot4, "PRINTERSINGLE3");
                default:
                    return NormalizePrinterSlot(PrinterSingleSlot1, "PRINTERSINGLE");
            }
        }

        /// <summary>
        /// Expects args[2] as Base64 of UTF-8 text and args[3] and args[4] as invariant-culture
        /// integers; args[0] is the executable path. Bad Base64 or numbers throw, are caught, and
        /// are shown in a dialog, as is a false result from EnviarConfiguracionZpl.
        /// </summary>
        private static void EjecutarConfiguracionImpresoraElevada(string[] args)
        {
            try
            {
                var contenido = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(args[2]));
                var minLength = int.Parse(args[3], System.Globalization.CultureInfo.InvariantCulture);
                var maxLength = int.Parse(args[4], System.Globalization.CultureInfo.InvariantCulture);
                string result;
                if (!PrinterAdminTools.EnviarConfiguracionZpl(contenido, minLength, maxLength, out result))
                    MessageBox.Show(result, "Impresora", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo aplicar configuracion de impresora.\n\n" + ex.Message, "Impresora", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// STAThread is required for Windows Forms dialogs and controls on this thread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            string[] args = Environment.GetCommandLineArgs();
            // Environment.GetCommandLineArgs puts the executable path in args[0], so five entries
            // means the flag plus three values. These helper modes run before the mutex check, so
            // they work while the main window is open.
            if (args.Length >= 5 && string.Equals(args[1], "--apply-printer-config", StringComparison.OrdinalIgnoreCase))
            {
                EjecutarConfiguracionImpresoraElevada(args);
                return;
            }

            if (args.Length >= 2 && string.Equals(args[1], "--create-fixspooler-task", StringComparison.OrdinalIgnoreCase))
            {
                PrinterAdminTools.InstalarFixSpoolerServiceElevado();
                return;
            }

            if (args.Length >= 2 && string.Equals(args[1], "--run-fixspooler-service", StringComparison.OrdinalIgnoreCase))
            {
                // ServiceBase.Run blocks for as long as the service runs, so the process then acts
                // only as that service.
                ServiceBase.Run(new SpoolerFixService());
                return;
            }

            // A zero timeout means the check never waits: a second interactive copy shows the
            // warning and exits at once.
            if (!mutex.WaitOne(TimeSpan.Zero, true))
            {
                MessageBox.Show("El programa ya está en ejecución.", "Advertencia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The version is resolved before any form is shown, so forms can read it from the
            // start.
            version = GetClickOnceVersion();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Hooks the icon pass into every idle cycle for the life of the application.
            Application.Idle += (s, e) => ApplyAppIconToOpenForms();

            String dbconnection = @"Data Source=" + dbPath + ";Version=3;";
            // Runs before and outside the database try block, so an exception while extracting the
            // scripts is not caught by it.
            InicializarVision();
            // The outer catch handles failures while opening the database, and the inner catch
            // handles schema and query errors. Either way startup continues to the forms with the
            // field defaults.
            try
            {
                using (SQLiteConnection conn = new SQLiteConnection(dbconnection))
                {
                    conn.Open();
                    try
                    {
                        // Holds several statements in one string, and ExecuteNonQuery runs them
                        // all. Because of IF NOT EXISTS, existing tables are left as they are, so
                        // columns added to this text reach only new databases. The migration steps
                        // after it bring older tables up to date.
                        string createTablesQuery = @"
CREATE TABLE IF NOT EXISTS modo (
  valor TEXT NOT NULL,
  WorkOrderSiNo TEXT DEFAULT 'NO',
  Inspeccion TEXT DEFAULT 'NO',
  ensamble_inspeccion TEXT DEFAULT 'NO',
  labelsingle TEXT DEFAULT 'NO',
  multirun TEXT DEFAULT 'NO',
  com TEXT DEFAULT 'NO',
  numestacion TEXT DEFAULT NULL,
  trazabilidad TEXT DEFAULT 'NO',
  carga TEXT DEFAULT 'NO',
  espacio TEXT DEFAULT 'NO',
  shiping TEXT NOT NULL DEFAULT 'NO',
    unoporunoqr TEXT DEFAULT 'NO',
plc_tcp TEXT DEFAULT 'NO',
plc_tcpM TEXT DEFAULT 'NO',
iptcp TEXT DEFAULT '192.168.1.10',
QAIN TEXT DEFAULT 'NO',
plc_tcps7net TEXT DEFAULT 'NO',
areaproyecto TEXT DEFAULT 'ENSAMBLE',
windowsize TEXT DEFAULT 'NO',
modo_activocontador INT NOT NULL DEFAULT 1 CHECK (modo_activocontador <> 0),
sistemavision TEXT DEFAULT 'NO',
sin_backflush TEXT DEFAULT 'NO',
new_backflush TEXT DEFAULT 'NO',
testing TEXT DEFAULT 'NO',
plc_tcpModbuschida TEXT DEFAULT 'NO',
plc_modbusdouble TEXT DEFAULT 'NO',
partes_simultaneas INT NOT NULL DEFAULT 1,
multipart_side_mode TEXT DEFAULT 'NO',
printer_slot_1 TEXT DEFAULT 'PRINTERWO',
printer_slot_2 TEXT DEFAULT 'PRINTERWO1',
printer_slot_3 TEXT DEFAULT 'PRINTERWO2',
printer_slot_4 TEXT DEFAULT 'PRINTERWO3',
printer_single_slot_1 TEXT DEFAULT 'PRINTERSINGLE',
  printer_single_slot_2 TEXT DEFAULT 'PRINTERSINGLE1',
  printer_single_slot_3 TEXT DEFAULT 'PRINTERSINGLE2',
  printer_single_slot_4 TEXT DEFAULT 'PRINTERSINGLE3',
  printer_single_scan_delay_seconds REAL DEFAULT 0.5,
  printer_single_buffer_2_sin_qa TEXT DEFAULT 'NO',
  zebra_monitor_enabled TEXT DEFAULT 'NO',
  zebra_monitor_ip TEXT DEFAULT '',
  operator_scanner_device_id TEXT DEFAULT '',
qa_scanner_device_id TEXT DEFAULT '',
vision_source_type TEXT DEFAULT 'USB',
vision_usb_moniker TEXT DEFAULT '',
vision_usb_name TEXT DEFAULT '',
vision_stream_url TEXT DEFAULT ''
);

CREATE TABLE IF NOT EXISTS highlandopaletiqueta (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  fecha TEXT NOT NULL,
  hora TEXT NOT NULL,
  contador INTEGER NOT NULL,
  numparte TEXT NOT NULL
);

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
);

CREATE TABLE IF NOT EXISTS datosEtiquetaModelo (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  NumeroParteModelo VARCHAR(50) NOT NULL,
  Texto VARCHAR(255) NULL,
  dimXDato FLOAT NOT NULL,
  dimYDato FLOAT NOT NULL,
  tamXDato FLOAT NOT NULL,
  tamYDato FLOAT NOT NULL,
  Tipo NVARCHAR(10) NOT NULL,
  Font VARCHAR(50) NULL,
  FontNumber FLOAT NULL,
  angle FLOAT NULL
);

CREATE TABLE IF NOT EXISTS Usuarios (
  Nomina TEXT PRIMARY KEY,
  Nombre TEXT NOT NULL,
  TipoUsuario TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS ResultLog (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  RodID TEXT,
  PLPartNo TEXT
);

CREATE TABLE IF NOT EXISTS Reportes (
  Id INTEGER PRIMARY KEY AUTOINCREMENT,
  CodigoQR TEXT,
  Fecha TEXT,
  Hora TEXT,
  WorkOrder TEXT,
  NoLugarEnCaja INTEGER,
  Area TEXT,
  numestacion TEXT,
  numidpart TEXT
);

CREATE TABLE IF NOT EXISTS ProcesadaDefectos (
  Id        INTEGER PRIMARY KEY AUTOINCREMENT,
  NumSerie  TEXT NOT NULL,
  Fecha     TEXT NOT NULL,
  Hora      TEXT NOT NULL,
  Defecto   TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS Procesada (
  Id               INTEGER PRIMARY KEY AUTOINCREMENT,
  IdInsertado      INTEGER    NOT NULL,
  NumParte         TEXT       NOT NULL,
  Fecha            TEXT       NOT NULL,
  Hora             TEXT       NOT NULL,
  WorkOrder        TEXT,
  NoLugarEnCaja    INTEGER    NOT NULL,
  Area             TEXT       NOT NULL,
  Estacion         TEXT       NOT NULL,
  Parametro        TEXT
);

CREATE TABLE IF NOT EXISTS OlsReleasePendiente (
  Id               INTEGER PRIMARY KEY AUTOINCREMENT,
  WorkOrder        TEXT       NOT NULL,
  NumParte         TEXT       NOT NULL,
  Snp              INTEGER    NOT NULL,
  SapOk            INTEGER    NOT NULL DEFAULT 0,
  ReleaseOk        INTEGER    NOT NULL DEFAULT 0,
  LoteSap          TEXT,
  OperationSerial  TEXT,
  FechaHora        TEXT       NOT NULL,
  UltimoError      TEXT
);

CREATE TABLE IF NOT EXISTS ModeloEstacion (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  modelo TEXT NOT NULL,
  img BLOB,
  snp INTEGER NOT NULL DEFAULT 0,
  area TEXT,
  modeloCliente TEXT NULL,
  descripcion TEXT NULL,
  dimx DECIMAL(10,6),
  dimy DECIMAL(10,6),
  descripcionlabel TEXT,
  led TEXT,
  labelsingle TEXT NOT NULL DEFAULT 'NO',
  multi_slot INTEGER NOT NULL DEFAULT 0,
  espacio_pareado TEXT NOT NULL DEFAULT 'NO',
  color_letras_esperado TEXT DEFAULT '',
  color_pieza_esperado TEXT DEFAULT '',
  color_letras_calibrado TEXT DEFAULT '',
  color_pieza_calibrado TEXT DEFAULT '',
  color_letras_lab TEXT DEFAULT '',
  color_pieza_lab TEXT DEFAULT ''
);

-- 🔥 NUEVA TABLA PARA GUARDAR EL BOM DE SAP LOCALMENTE
            CREATE TABLE IF NOT EXISTS BomOffline (
              id INTEGER PRIMARY KEY AUTOINCREMENT,
              Parent TEXT NOT NULL,
              Component1 TEXT NOT NULL,
              Description1 TEXT,
              Quantity1 REAL,
              UOM1 TEXT,
              Issue_Method1 TEXT,
              Whs1 TEXT,
              U_O_BOM_SEQ INTEGER
            );
CREATE TABLE IF NOT EXISTS SlidingTraza (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    OpcionSeleccionada TEXT NOT NULL,
    Lote TEXT,
    Linea TEXT,
    FechaCompleta TEXT NOT NULL,
    Hora TEXT NOT NULL
);

";
                        using (SQLiteCommand createTablesCmd = new SQLiteCommand(createTablesQuery, conn))
                        {
                            createTablesCmd.ExecuteNonQuery();
                        }

                        (string Column, string Definition)[] requiredModoColumns =
                        {
                            ("valor", "TEXT NOT NULL"),
                            ("WorkOrderSiNo", "TEXT DEFAULT 'NO'"),
                            ("Inspeccion", "TEXT DEFAULT 'NO'"),
                            ("ensamble_inspeccion", "TEXT DEFAULT 'NO'"),
                            ("labelsingle", "TEXT DEFAULT 'NO'"),
                            ("multirun", "TEXT DEFAULT 'NO'"),
                            ("com", "TEXT DEFAULT 'NO'"),
                            ("numestacion", "TEXT DEFAULT NULL"),
                            ("trazabilidad", "TEXT DEFAULT 'NO'"),
                            ("carga", "TEXT DEFAULT 'NO'"),
                            ("espacio", "TEXT DEFAULT 'NO'"),
                            ("shiping", "TEXT NOT NULL DEFAULT 'NO'"),
                            ("unoporunoqr", "TEXT DEFAULT 'NO'"),
                            ("plc_tcp", "TEXT DEFAULT 'NO'"),
                            ("plc_tcpM", "TEXT DEFAULT 'NO'"),
                            ("iptcp", "TEXT DEFAULT '192.168.1.10'"),
                            ("QAIN", "TEXT DEFAULT 'NO'"),
                            ("plc_tcps7net", "TEXT DEFAULT 'NO'"),
                            ("areaproyecto", "TEXT DEFAULT 'ENSAMBLE'"),
                            ("windowsize", "TEXT DEFAULT 'NO'"),
                            ("modo_activocontador", "INT NOT NULL DEFAULT 1 CHECK (modo_activocontador <> 0)"),
                            ("sistemavision", "TEXT DEFAULT 'NO'"),
                        ("sin_backflush", "TEXT DEFAULT 'NO'"),
                        ("new_backflush", "TEXT DEFAULT 'NO'"),
                        ("testing", "TEXT DEFAULT 'NO'"),
                            ("plc_tcpModbuschida", "TEXT DEFAULT 'NO'"),
                            ("plc_modbusdouble", "TEXT DEFAULT 'NO'"),
                            ("partes_simultaneas", "INT NOT NULL DEFAULT 1"),
                            ("multipart_side_mode", "TEXT DEFAULT 'NO'"),
                            ("printer_slot_1", "TEXT DEFAULT 'PRINTERWO'"),
                            ("printer_slot_2", "TEXT DEFAULT 'PRINTERWO1'"),
                            ("printer_slot_3", "TEXT DEFAULT 'PRINTERWO2'"),
                            ("printer_slot_4", "TEXT DEFAULT 'PRINTERWO3'"),
                            ("printer_single_slot_1", "TEXT DEFAULT 'PRINTERSINGLE'"),
                            ("printer_single_slot_2", "TEXT DEFAULT 'PRINTERSINGLE1'"),
                            ("printer_single_slot_3", "TEXT DEFAULT 'PRINTERSINGLE2'"),
                            ("printer_single_slot_4", "TEXT DEFAULT 'PRINTERSINGLE3'"),
                            ("printer_single_scan_delay_seconds", "REAL DEFAULT 0.5"),
                            ("printer_single_buffer_2_sin_qa", "TEXT DEFAULT 'NO'"),
                            ("zebra_monitor_enabled", "TEXT DEFAULT 'NO'"),
                            ("zebra_monitor_ip", "TEXT DEFAULT ''"),
                            ("operator_scanner_device_id", "TEXT DEFAULT ''"),
                            ("qa_scanner_device_id", "TEXT DEFAULT ''"),
                            ("vision_source_type", "TEXT DEFAULT 'USB'"),
                            ("vision_usb_moniker", "TEXT DEFAULT ''"),
                            ("vision_usb_name", "TEXT DEFAULT ''"),
                            ("vision_stream_url", "TEXT DEFAULT ''")
                        };

                        HashSet<string> modoColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        using (SQLiteCommand pragmaCmd = new SQLiteCommand("PRAGMA table_info(modo);", conn))
                        using (SQLiteDataReader pragmaReader = pragmaCmd.ExecuteReader())
                        {
                            while (pragmaReader.Read())
                                modoColumns.Add(pragmaReader["name"].ToString());
                        }

                        // SQLite only lets ADD COLUMN use NOT NULL when the column has a non-null
                        // default. A failing ALTER jumps to the inner catch and skips the rest of
                        // the migration and the modo read.
                        foreach ((string Column, string Definition) column in requiredModoColumns)
                        {
                            if (modoColumns.Contains(column.Column))
                                continue;

                            using (SQLiteCommand alterCmd = new SQLiteCommand(
                                "ALTER TABLE modo ADD COLUMN " + column.Column + " " + column.Definition + ";",
                                conn))
                            {
                                alterCmd.ExecuteNonQuery();
                            }
                        }

                        // Same migration for ModeloEstacion. The first three columns are checked
                        // one by one, and the colour columns come from the array below.
                        HashSet<string> modeloEstacionColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        using (SQLiteCommand pragmaModeloEstacionCmd = new SQLiteCommand("PRAGMA table_info(ModeloEstacion);", conn))
                        using (SQLiteDataReader pragmaModeloEstacionReader = pragmaModeloEstacionCmd.ExecuteReader())
                        {
                            while (pragmaModeloEstacionReader.Read())
                                modeloEstacionColumns.Add(pragmaModeloEstacionReader["name"].ToString());
                        }

                        // Adds the column with its default, so existing ModeloEstacion rows read
                        // 'NO' and satisfy NOT NULL.
                        if (!modeloEstacionColumns.Contains("labelsingle"))
                        {
                            using (SQLiteCommand alterModeloEstacionCmd = new SQLiteCommand(
                                "ALTER TABLE ModeloEstacion ADD COLUMN labelsingle TEXT NOT NULL DEFAULT 'NO';",
                                conn))
                            {
                                alterModeloEstacionCmd.ExecuteNonQuery();
                            }
                        }

                        if (!modeloEstacionColumns.Contains("multi_slot"))
                        {
                            using (SQLiteCommand alterModeloEstacionCmd = new SQLiteCommand(
                                "ALTER TABLE ModeloEstacion ADD COLUMN multi_slot INTEGER NOT NULL DEFAULT 0;",
                                conn))
                            {
                                alterModeloEstacionCmd.ExecuteNonQuery();
                            }
                        }

                        if (!modeloEstacionColumns.Contains("espacio_pareado"))
                        {
                            using (SQLiteCommand alterModeloEstacionCmd = new SQLiteCommand(
                                "ALTER TABLE ModeloEstacion ADD COLUMN espacio_pareado TEXT NOT NULL DEFAULT 'NO';",
                                conn))
                            {
                                alterModeloEstacionCmd.ExecuteNonQuery();
                            }
                        }

                        (string Column, string Definition)[] requiredModeloEstacionColumnsStrict =
                        {
                            ("color_letras_esperado", "TEXT DEFAULT ''"),
                            ("color_pieza_esperado", "TEXT DEFAULT ''"),
                            ("color_letras_calibrado", "TEXT DEFAULT ''"),
                            ("color_pieza_calibrado", "TEXT DEFAULT ''"),
                            ("color_letras_lab", "TEXT DEFAULT ''"),
                            ("color_pieza_lab", "TEXT DEFAULT ''")
                        };

                        foreach ((string Column, string Definition) column in requiredModeloEstacionColumnsStrict)
                        {
                            if (modeloEstacionColumns.Contains(column.Column))
                                continue;

                            using (SQLiteCommand alterModeloEstacionCmd = new SQLiteCommand(
                                "ALTER TABLE ModeloEstacion ADD COLUMN " + column.Column + " " + column.Definition + ";",
                                conn))
                            {
                                alterModeloEstacionCmd.ExecuteNonQuery();
                            }
                        }

                        
                        // The modo table is treated as a single configuration row. With no ORDER
                        // BY, SQL does not specify which row is returned if there are several.
                        string modoQuery = "SELECT * FROM modo LIMIT 1;";

                        using (SQLiteCommand cmdModo = new SQLiteCommand(modoQuery, conn))
                        {
                            using (SQLiteDataReader reader = cmdModo.ExecuteReader())
                            {
                                // When there is no row, every field keeps its initializer,
                                // including modo staying null. That later sends startup through
                                // the Img form before Login.
                                if (reader.Read())
                                {
                                    // Several fields here keep the raw stored text rather than
                                    // being normalized, so code that compares them sees exactly
                                    // what the row holds.
                                    modo = reader["valor"].ToString();
                                    workOrderSiNo = reader["WorkOrderSiNo"].ToString();
                                    // This is an exact comparison: "si" or " SI" give 0, unlike
                                    // the fields passed through NormalizeSiNo.
                                    sap = (workOrderSiNo == "SI") ? 1 : 0;
                                    inspeccion = reader["Inspeccion"].ToString();
                                    ensam_inspeccion = reader["ensamble_inspeccion"].ToString();
                                    labelsingle = NormalizeSiNo(reader["labelsingle"]);
                                    multirun = NormalizeSiNo(reader["multirun"]);
                                    COM = reader["com"].ToString();
                                    // Estacion is read before LoadMultiPartInputAssignments runs,
                                    // because that method filters on it.
                                    estacion = reader["numestacion"].ToString();
                                    trazabilidad = reader["trazabilidad"].ToString();
                                    carga = reader["carga"].ToString();
                                    espacio = reader["espacio"].ToString();
                                    string shipingValue = reader["shiping"].ToString();
                                    tcp = reader["plc_tcp"].ToString();
                                    tcpM = reader["plc_tcpM"].ToString();
                                    // Olsdos becomes 1 only when the shiping column holds exactly
                                    // "SI".
                                    olsdos = (shipingValue == "SI") ? 1 : 0;
                                    unoporunosinqr = reader["unoporunoqr"].ToString();
                                    iptcp = reader["iptcp"].ToString();
                                    QAIN = reader["QAIN"].ToString();
                                    plc_tcps7net = reader["plc_tcps7net"].ToString();
                                    proyectoarea = reader["areaproyecto"].ToString();
                                    windowsize = reader["windowsize"].ToString();
                                    // Convert.ToInt32 throws on DBNull. The column is NOT NULL, so
                                    // that only happens with a damaged row, and then the fields
                                    // after it keep their defaults.
                                    modo_activocontador = Convert.ToInt32(reader["modo_activocontador"]);
                                    sistemavision = reader["sistemavision"].ToString();
                                    sinBackflush = NormalizeSiNo(reader["sin_backflush"]);
                                    newBackflush = NormalizeSiNo(reader["new_backflush"]);
                                    testing = NormalizeSiNo(reader["testing"]) == "SI" ? 1 : 0;
                                    plc_tcpModbuschida = reader["plc_tcpModbuschida"].ToString();
                                    plc_modbusdouble = reader["plc_modbusdouble"].ToString();
                                    PartesSimultaneas = NormalizePartesSimultaneas(reader["partes_simultaneas"]);
                                    MultiPartSideMode = NormalizeSiNo(reader["multipart_side_mode"]);
                                    PrinterSlot1 = NormalizePrinterSlot(reader["printer_slot_1"], "PRINTERWO");
                                    PrinterSlot2 = NormalizePrinterSlot(reader["printer_slot_2"], "PRINTERWO1");
                                    PrinterSlot3 = NormalizePrinterSlot(reader["printer_slot_3"], "PRINTERWO2");
                                    PrinterSlot4 = NormalizePrinterSlot(reader["printer_slot_4"], "PRINTERWO3");
                                    PrinterSingleSlot1 = NormalizePrinterSlot(reader["printer_single_slot_1"], "PRINTERSINGLE");
                                    PrinterSingleSlot2 = NormalizePrinterSlot(reader["printer_single_slot_2"], "PRINTERSINGLE1");
                                    PrinterSingleSlot3 = NormalizePrinterSlot(reader["printer_single_slot_3"], "PRINTERSINGLE2");
                                    PrinterSingleSlot4 = NormalizePrinterSlot(reader["printer_single_slot_4"], "PRINTERSINGLE3");
                                    PrinterSingleScanDelaySeconds = NormalizePrinterSingleScanDelay(reader["printer_single_scan_delay_seconds"]);
                                    PrinterSingleBuffer2SinQa = NormalizeSiNo(reader["printer_single_buffer_2_sin_qa"]);
                                    ZebraMonitorEnabled = NormalizeSiNo(reader["zebra_monitor_enabled"]);
                                    ZebraMonitorIp = reader["zebra_monitor_ip"] == DBNull.Value ? "" : reader["zebra_monitor_ip"].ToString().Trim();
                                    // The scanner IDs are normalized the same way as StableId in
                                    // GetConnectedInputDevices, so a stored ID can be compared
                                    // directly with a live device.
                                    OperatorScannerDeviceId = MultiPartRoleCatalog.NormalizeDeviceId(reader["operator_scanner_device_id"] == DBNull.Value ? "" : reader["operator_scanner_device_id"].ToString());
                                    QaScannerDeviceId = MultiPartRoleCatalog.NormalizeDeviceId(reader["qa_scanner_device_id"] == DBNull.Value ? "" : reader["qa_scanner_device_id"].ToString());
                                    visionSourceType = NormalizeVisionSourceType(reader["vision_source_type"]);
                                    visionUsbMoniker = reader["vision_usb_moniker"] == DBNull.Value ? "" : reader["vision_usb_moniker"].ToString();
                                    visionUsbName = reader["vision_usb_name"] == DBNull.Value ? "" : reader["vision_usb_name"].ToString();
                                    visionStreamUrl = Vision.VisionSourceSettings.NormalizeRtspStreamInput(reader["vision_stream_url"] == DBNull.Value ? "" : reader["vision_stream_url"].ToString());
                                }
                                else
                                {
                                    Console.WriteLine("No hay datos en la tabla 'modo'.");
                                }
                            }
                        }

                        // Reuses the open connection and runs inside the same try, so a mapping
                        // failure is reported as an SQL error and leaves the list empty.
                        LoadMultiPartInputAssignments(conn);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Error en la consulta SQL: " + ex.Message);
                    }
                    finally
                    {
                        conn.Close();
                    }
                }
            }
                catch (Exception ex)
            {
                MessageBox.Show("Error al abrir la base de datos: " + ex.Message);
            }

            // For any mode other than that literal, including null, this only writes to the
            // console and changes no state.
            if (modo != "PIVAET")
            {
                string archivo = "10";
                Console.WriteLine(archivo);
            }

            try
            {
                // The theme and the ribbon monitor are set up before the first form so that every
                // window is affected.
                BelreVex.UI.ZenlanixTheme.InstallGlobal();
                StartZebraRibbonMonitorIfEnabled();
                // An empty modo comes from a missing row, an empty valor or a failed database
                // read. It runs Img first and then Login. Each Application.Run blocks until its
                // form closes, and the monitor check runs again between them with the flag's
                // current value.
                if (string.IsNullOrEmpty(modo))
                {
                    Application.Run(new Img());
                    StartZebraRibbonMonitorIfEnabled();
                    Application.Run(new Login());
                }
                else
                {
                    Application.Run(new Login());
                }
            }    
            catch (Exception ex)
            {
                // The logging task is discarded; Main returns without waiting for the write to
                // finish.
                _ = EscribirLogErrorAsync(ex);
            }

        }
        /// <summary>
        /// Any value other than SI calls Stop, so this also shuts down a running monitor after the
        /// flag is turned off.
        /// </summary>
        public static void StartZebraRibbonMonitorIfEnabled()
        {
            if (NormalizeSiNo(ZebraMonitorEnabled) == "SI")
                ZebraMonitor.ZebraRibbonMonitorService.Start();
            else
                ZebraMonitor.ZebraRibbonMonitorService.Stop();
        }
        /// <summary>
        /// Writes three embedded script resources into a Vision/python folder beside the backup
        /// database on every startup.
        /// </summary>
        private static void InicializarVision()
        {
            string respaldoDir = Path.GetDirectoryName(DBPaths.GetRespaldoPath());
            string visionDir = Path.Combine(respaldoDir, "Vision", "python");
            string scanLabelPath = Path.Combine(visionDir, "scan_label.py");
            string detectPresencePath = Path.Combine(visionDir, "detect_label_presence.py");
            string visionOrangePath = Path.Combine(visionDir, "VisionOrange.py");

            EmbeddedResources.Extract("BelreVex.Vision.python.scan_label.py", scanLabelPath);
            EmbeddedResources.Extract("BelreVex.Vision.python.detect_label_presence.py", detectPresencePath);
            EmbeddedResources.Extract("BelreVex.Vision.python.VisionOrange.py", visionOrangePath);
        }
        /// <summary>
        /// Appends one INSERT per row with no clearing or dedupe, so saving the same BOM twice
        /// stores it twice. Null or empty tables do nothing. The method needs the BomOffline table
        /// created in Main.
        /// </summary>
        public static void GuardarBomOffline(DataTable dt)
        {
            if (dt == null || dt.Rows.Count == 0)
                return;

            try
            {
                string dbConnection = $"Data Source={dbPath};Version=3;";

                using (SQLiteConnection conn = new SQLiteConnection(dbConnection))
                {
                    conn.Open();

                    foreach (DataRow row in dt.Rows)
                    {
                        string insertQuery = @"
                INSERT INTO BomOffline
                (Parent, Component1, Description1, Quantity1, UOM1, Issue_Method1, Whs1, U_O_BOM_SEQ)
                VALUES
                (@parent, @comp, @desc, @qty, @uom, @issue, @whs, @seq);
                ";

                        using (SQLiteCommand cmd = new SQLiteCommand(insertQuery, conn))
                        {
                            // A missing column or a DBNull in Quantity1 or U_O_BOM_SEQ throws. The
                            // outer catch then logs it, and rows already inserted stay, because
                            // there is no transaction.
                            cmd.Parameters.AddWithValue("@parent", row["Parent"]?.ToString());
                            cmd.Parameters.AddWithValue("@comp", row["Component1"]?.ToString());
                            cmd.Parameters.AddWithValue("@desc", row["Description1"]?.ToString());
                            cmd.Parameters.AddWithValue("@qty", Convert.ToDouble(row["Quantity1"]));
                            cmd.Parameters.AddWithValue("@uom", row["UOM1"]?.ToString());
                            cmd.Parameters.AddWithValue("@issue", row["Issue_Method1"]?.ToString());
                            cmd.Parameters.AddWithValue("@whs", row["Whs1"]?.ToString());
                            cmd.Parameters.AddWithValue("@seq", Convert.ToInt32(row["U_O_BOM_SEQ"]));

                            cmd.ExecuteNonQuery();
                        }
                    }

                    Console.WriteLine("✔ BOM guardado localmente en BomOffline.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("❌ Error al insertar BOM offline: " + ex.Message);
            }
        }




        //  FUNCIONA SIEMPRE QUE ES POR CLICKONCE
        public static string GetClickOnceVersion()
        {
            if (ApplicationDeployment.IsNetworkDeployed)
            {
                var v = ApplicationDeployment.CurrentDeployment.CurrentVersion;
                return $"{v.Major}.{v.Minor}.{v.Build}.{v.Revision}";
            }

            // ---- fallback (vs. con F5 o un .exe a mano) ----
            var pubPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.publish");
            var manifestFile = Directory.Exists(pubPath)
                ? Directory.GetFiles(pubPath, "*.manifest", SearchOption.TopDirectoryOnly)
                : new string[0];

            if (manifestFile.Length > 0)
            {
                // Reads the version attribute of the manifest's assemblyIdentity element in the
                // asm.v1 namespace, from the first *.manifest found directly under app.publish.
                var doc = XDocument.Load(manifestFile[0]);
                var asmId = doc.Root?.Element("{urn:schemas-microsoft-com:asm.v1}assemblyIdentity");
                var ver = asmId?.Attribute("version")?.Value;
                if (!string.IsNullOrEmpty(ver)) return ver;
            }
            // último recurso: lo que diga AssemblyInfo → normalmente 0.0.0.0
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
        /// <summary>
        /// Runs stop, delete and start in order, each as its own elevated cmd process. Each one is
        /// awaited with Wait, which blocks the calling thread. A failing command comes back as an
        /// AggregateException, and the catch shows its message.
        /// </summary>
        public static void LimpiarSpoolerComoAdmin()
        {
            try
            {
                Console.WriteLine("Spooler reiniciado y cola limpiada correctamente.");
                EjecutarCMDAdmin("net stop spooler").Wait();
                EjecutarCMDAdmin("del %systemroot%\\System32\\spool\\printers\\* /Q").Wait();
                EjecutarCMDAdmin("net start spooler").Wait();
                MessageBox.Show("✔️ Spooler reiniciado y cola limpiada correctamente.", "Éxito", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("❌ Error al limpiar el spooler:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The runas verb needs UseShellExecute, so each call may raise its own elevation prompt.
        /// Declining the prompt makes Process.Start throw. A non-zero exit code is turned into an
        /// exception that surfaces through the returned task.
        /// </summary>
        private static Task EjecutarCMDAdmin(string comando)
        {
            return Task.Run(() =>
            {
                var startInfo = new ProcessStartInfo()
                {
                    FileName = "cmd.exe",
                    Arguments = "/c " + comando,
                    Verb = "runas", // fuerza admin
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true
                };

                using (var process = Process.Start(startInfo))
                {
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                        throw new Exception($"El comando falló: {comando} (ExitCode: {process.ExitCode})");

                }
            });
        }

        /// <summary>
        /// Sends one label built from fixed sample values to the literal printer name "PRINTERWO".
        /// It does not use the configured slot, and it prints only when CheckPrinter reports that
        /// printer available.
        /// </summary>
        public static void TestPrintLabel()
        {
            string printerName = "PRINTERWO";
            string WO = "WO00048856";
            string Description = "Clip Part";
            string prod_line_PR2 = "/0101132556/";
            string fechaString = "2025-09-23";
            string operatorName = "Juan Pérez";
            string gp1 = "0021";
            string qrCode = "Q000000028125083277A125083277";
            string Modelo = "500";
            string pr2_1 = "B1000399-7";
            string pr2_2 = "B1000399-23";
            string size_number = "74";
            string Cet15 = "1433500001";
            string zplData = "!CKSTR?V40131 WO00048856 KM WH 20250923P684137LF0A Q000000028125083277A125083277 S125083277IIQ016 20250926 !CKEND?";
            string PrintDate1 = "2025-09-26";
            string ModeloalterzPL = "C026";
            if (LabelPrinter.CheckPrinter(printerName))
            {
                LabelPrinter.PrintLabelCutomerRealese(printerName, WO, Description, prod_line_PR2, fechaString, operatorName, gp1, qrCode, Modelo, pr2_1, pr2_2, size_number, Cet15, zplData, PrintDate1, ModeloalterzPL, 0, 0);
            }
        }



        // ========= ALERTA POR CORREO ==========
        public static void EnviarAlertaGp12(
            string numeroParte,
            int ng, int ok,
            string linea, string area, int estacion,
            DateTime fechaPintado, string hora,
            string operador,
            string destinatario,
            string rutaFirma)
        {
            // ----- Configuración SMTP -----
            string smtp = "smtp.exmail.qq.com";
            // EnableSsl on port 587 makes SmtpClient upgrade the connection with STARTTLS before
            // it logs in.
            int port = 587;
            bool sslEnable = true;
            string remitente = "gp12.alertas@planta.example";
            string pass = "<SMTP_PASSWORD>";

            // ----- Cálculo de DPR -----
            int total = ng + ok;
            // The ratio is ok divided by ng plus ok. For example, ng 3 and ok 97 give 0.97, shown
            // as "97.00%". When both are zero the ratio is 0 and the text reads "0.00%".
            double dprRatio = total > 0 ? (double)ok / total : 0;      // 0–1
            // The invariant culture keeps a period as the decimal separator whatever the machine's
            // regional settings.
            string dprTexto = (dprRatio * 100).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "%";

            // ----- Asunto -----
            string asunto = $"⚠️ PREVENTIVO GP12 — {area} — {numeroParte} | L{linea} Est.{estacion}";

            // ----- Cuerpo HTML persuasivo y profesional -----
            string cidFirma = "firma_id";

            // In this interpolated verbatim string the CSS braces are doubled so they print as
            // literal braces, while single-brace expressions insert the values.
            string mensaje = $@"
<!DOCTYPE html>
<html lang='es'>
<head>
<meta charset='UTF-8' />
<style>
  body {{
    font-family: Arial, sans-serif;
    background: #fff8e1;
    color: #333;
    margin: 0; padding: 20px;
  }}
  .card {{
    max-width: 750px;
    margin: auto;
    background: #ffffff;
    border: 3px solid #ff9800;
    border-radius: 10px;
    box-shadow: 0 5px 15px rgba(0,0,0,.15);
    overflow: hidden;
  }}
  .banner {{
    background: linear-gradient(90deg, #ff5722, #ffc107);
    padding: 15px;
    color: white;
    font-weight: bold;
    font-size: 20px;
    text-align: center;
  }}
  .content {{ padding: 20px; }}
  .highlight {{
    background: #fff3cd;
    border-left: 6px solid #ff9800;
    padding: 10px;
    margin-bottom: 15px;
  }}
  .grid {{
    display: grid; grid-template-columns: 1fr 1fr; gap: 12px;
  }}
  .item {{
    background: #e3f2fd;
    border-radius: 8px;
    padding: 10px;
    border: 1px solid #64b5f6;
  }}
  .label {{ font-size: 12px; color: #0277bd; text-transform: uppercase; }}
  .value {{ font-size: 16px; font-weight: bold; }}
  .kpis {{
    display: flex; justify-content: space-around; margin-top: 20px;
  }}
  .kpi {{
    flex: 1; margin: 0 5px; text-align: center;
    background: #fffde7; border: 1px solid #fbc02d; border-radius: 8px; padding: 12px;
  }}
  .kpi .title {{ font-size: 12px; color: #f57c00; text-transform: uppercase; }}
  .kpi .num {{ font-size: 20px; font-weight: bold; }}
  .footer {{
    padding: 15px; background: #ffe0b2; text-align: left;
    font-size: 12px; color: #444; border-top: 2px solid #ff9800;
  }}
  .signature-img {{ margin-top: 10px; max-width: 200px; }}
</style>
</head>
<body>
  <div class='card'>
    <div class='banner'>⚠️ PREVENTIVO DE CALIDAD — {area}</div>
    <div class='content'>
      <div class='highlight'>
        Se detectó un comportamiento preventivo en la inspección de la Línea {linea}, Estación {estacion}.
      </div>
      <div class='grid'>
        <div class='item'>
          <div class='label'>Número de Parte</div>
          <div class='value'>{numeroParte}</div>
        </div>
        <div class='item'>
          <div class='label'>Operador</div>
          <div class='value'>{operador}</div>
        </div>
        <div class='item'>
          <div class='label'>Fecha Pintado</div>
          <div class='value'>{fechaPintado:yyyy-MM-dd}</div>
        </div>
        <div class='item'>
          <div class='label'>Hora</div>
          <div class='value'>{hora}</div>
        </div>
      </div>

      <div class='kpis'>
        <div class='kpi'><div class='title'>NG</div><div class='num'>{ng}</div></div>
        <div class='kpi'><div class='title'>OK</div><div class='num'>{ok}</div></div>
        <div class='kpi'><div class='title'>TOTAL</div><div class='num'>{total}</div></div>
      </div>

      <div class='kpis' style='margin-top:15px;'>
        <div class='kpi' style='flex:1; border-color:#e53935;'>
          <div class='title'>DPR (OK / Total)</div>
          <div class='num' style='color:#d32f2f'>{dprTexto}</div>
        </div>
      </div>
    </div>
    <div class='footer'>
      <p>Best regards,<br>The Quality Team</p>
      <div class='firma'>
          <img src='cid:{cidFirma}' class='signature-img' alt='Firma' />
      </div>
    </div>
  </div>
</body>
</html>";

            // ----- Envío -----
            using (MailMessage mail = new MailMessage())
            {
                mail.From = new MailAddress(remitente, "GP12 PINTURA");
                // MailAddressCollection.Add also accepts a comma-separated list, so destinatario
                // can hold several recipients.
                mail.To.Add(destinatario);
                mail.Subject = asunto;
                mail.Body = mensaje;
                mail.IsBodyHtml = true;

                // Adjunta la firma como recurso incrustado (CID)
                Attachment firma = new Attachment(rutaFirma);
                // The ContentId must match the cid used in the img tag for the signature to show
                // inside the body. A missing rutaFirma file makes the Attachment constructor throw
                // before anything is sent.
                firma.ContentId = cidFirma;
                firma.ContentDisposition.Inline = true;
                firma.ContentDisposition.DispositionType = "inline";
                mail.Attachments.Add(firma);

                using (SmtpClient smtpClient = new SmtpClient(smtp, port))
                {
                    smtpClient.EnableSsl = sslEnable;
                    smtpClient.Credentials = new NetworkCredential(remitente, pass);
                    // The send is synchronous and has no catch here, so SMTP or attachment errors
                    // reach the caller.
                    smtpClient.Send(mail);
                }
            }
        }




        /// <summary>
        /// Acts only under a ClickOnce network deployment. After a successful update it restarts
        /// the application and then exits this process. Any update error is ignored and the current
        /// version keeps running.
        /// </summary>
        private static void TryUpdate()
        {
            if (ApplicationDeployment.IsNetworkDeployed)
            {
                try
                {
                    var dep = ApplicationDeployment.CurrentDeployment;

                    if (dep.CheckForUpdate())
                    {
                        dep.Update();
                        Application.Restart();
                        Environment.Exit(0);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Every 100 ms this opens a new connection to the fixed database and reads the highest
        /// RowID in Result, reporting when it differs from the last one seen. Elapsed runs on
        /// thread-pool threads. Since lastRowID starts at 0, the first read with any row reports it
        /// as new.
        /// </summary>
        private static void IniciarMonitoreoResult()
        {
            long lastRowID = 0;

            System.Timers.Timer timer = new System.Timers.Timer(100); // Intervalo de 100ms
            timer.Elapsed += (sender, e) =>
            {
                Console.WriteLine("leyendo...");
                try
                {
                    using (var conn = new System.Data.SQLite.SQLiteConnection(
                        "Data Source=C:\\HighlandPaintedParts\\DB\\DB.db;Version=3;Journal Mode=WAL;"))
                    {
                        conn.Open();

                        string query = "SELECT RowID, PLPartNo FROM Result ORDER BY RowID DESC LIMIT 1";
                        using (var comm = new System.Data.SQLite.SQLiteCommand(query, conn))
                        using (var reader = comm.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                long currentRowID = reader.GetInt64(0);
                                string currentPLPartNo = reader.IsDBNull(1) ? "(null)" : reader.GetString(1);

                                if (currentRowID != lastRowID)
                                {
                                    lastRowID = currentRowID;
                                    Console.WriteLine($"Nuevo registro detectado. RowID: {currentRowID}, PLPartNo: {currentPLPartNo}");
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[ERROR] {DateTime.Now}: {ex.Message}");
                }
            };

            timer.AutoReset = true;
            timer.Enabled = true;
            Console.WriteLine("Monitoreo iniciado.");
        }
        /// <summary>
        /// State for InsertarRegistroPrueba: a fixed part prefix and a counter that goes up after
        /// each successful insert.
        /// </summary>
        private static string parteAlfanumerica = "P1820650-20-B-1TEX"; // Puedes cambiar por la parte que desees
        private static int contadorNumerico = 122057;                  // Inicial

        // Función que inserta un registro de prueba, con incremento de en 1
        private static void InsertarRegistroPrueba()
        {
            try
            {
                using (var conn = new SQLiteConnection("Data Source=C:\\HighlandPaintedParts\\DB\\DB.db;Version=3;"))
                {
                    conn.Open();

                    // Formatear el número en 5 dígitos: '01' -> '00001'
                    string numeroFormateado = contadorNumerico.ToString("D5");

                    // Construir la parte final: prefijo + número formateado
                    string plPartNo = parteAlfanumerica + numeroFormateado;

                    // With the counter at 122057, "D5" adds no padding because the number already
                    // has six digits, giving "P1820650-20-B-1TEX122057". If the insert throws, the
                    // counter is not incremented and the same value is tried next time.
                    string insertQuery = @"
                INSERT INTO Result (PLCID, BatchID, Name, CreaterDT, PLPartNo)
                VALUES (1, 'BATCH_TEST', 'TestName', datetime('now'), @plPartNo)";

                    using (var cmd = new SQLiteCommand(insertQuery, conn))
                    {
                        cmd.Parameters.AddWithValue("@plPartNo", plPartNo);
                        cmd.ExecuteNonQuery();
                        Console.WriteLine("Registro de prueba insertado: " + plPartNo);
                    }

                    // Incrementar el contador para la próxima vez
                    contadorNumerico++;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ERROR INSERTANDO]: " + ex.Message);
            }
        }

        /// <summary>
        /// Handler for a WMI event: it rescans the USB devices and then reports any that were not
        /// in the previous scan.
        /// </summary>
        private static void Watcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            GetConnectedUSBDeviceDetails();  // Obtiene los dispositivos conectados
            CompareDevices();          // Compara para ver si hay alguno nuevo
        }

        /// <summary>
        /// Rebuilds currentDeviceIDs from every PnP entity whose DeviceID contains "USB", matched
        /// case-sensitively. For one specific VID/PID pair, the text after the first "S/N:" marker
        /// is passed on as the serial. The first scan seeds previousDeviceIDs, so nothing is
        /// reported as new on that pass.
        /// </summary>
        private static void GetConnectedUSBDeviceDetails()
        {
            currentDeviceIDs.Clear();  // Limpiar la lista de dispositivos antes de agregar los nuevos

            // Consulta para obtener los dispositivos USB conectados
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity");

            foreach (ManagementObject queryObj in searcher.Get())
            {
                try
                {
                    string deviceId = queryObj["DeviceID"]?.ToString();
                    string description = queryObj["Description"]?.ToString();
                    string pnpDeviceId = queryObj["PNPDeviceID"]?.ToString();

                    // Verificar si es un dispositivo USB
                    if (deviceId != null && deviceId.Contains("USB"))
                    {
                        Console.WriteLine("Dispositivo USB encontrado: " + description);
                        Console.WriteLine("Device ID: " + deviceId);

                        // Agregar el dispositivo a la lista de dispositivos conectados
                        currentDeviceIDs.Add(deviceId);

                        // Detectar si es un escáner Zebra (por ejemplo, usando VID/PID específicos)
                        if (pnpDeviceId != null && pnpDeviceId.Contains("VID_05E0") && pnpDeviceId.Contains("PID_1200")) // Ejemplo de VID/PID de Zebra
                        {
                            Console.WriteLine("Dispositivo Zebra detectado: " + pnpDeviceId);

                            // Extraer la información específica, como el número de serie
                            if (pnpDeviceId.Contains("S/N:"))
                            {
                                string serialNumber = pnpDeviceId.Split(new string[] { "S/N:" }, StringSplitOptions.None)[1];
                                Console.WriteLine("Número de serie del dispositivo Zebra: " + serialNumber);

                                TriggerScannerAction(serialNumber);
                            }
                        }
                    }
                }
                catch (ManagementException ex)
                {
                    Console.WriteLine("Error al acceder a la información del dispositivo: " + ex.Message);
                }
            }

            // Inicializamos la lista anterior con los mismos dispositivos en el primer escaneo
            if (previousDeviceIDs.Count == 0)
            {
                previousDeviceIDs.AddRange(currentDeviceIDs);
            }
        }

        /// <summary>
        /// Reports only additions; removed devices are not reported. Previous is then replaced with
        /// a copy of current. If a scan found no USB devices, previous stays empty, and the next
        /// scan seeds it again instead of reporting new devices.
        /// </summary>
        private static void CompareDevices()
        {
            // Compara los dispositivos actuales con los anteriores
            foreach (var device in currentDeviceIDs)
            {
                if (!previousDeviceIDs.Contains(device))
                {
                    Console.WriteLine("Dispositivo nuevo conectado: " + device);
                    Console.WriteLine("Dispositivo nuevo detectado: " + device);
                }
            }

            // Actualizar la lista de dispositivos anteriores para el siguiente ciclo
            previousDeviceIDs = new List<string>(currentDeviceIDs);
        }

        // Función para activar acciones cuando se conecte un escáner Zebra
        private static void TriggerScannerAction(string serialNumber)
        {
            Console.WriteLine("Acción disparada para el escáner Zebra con S/N: " + serialNumber);

            StartScan();
        }
        // Método para iniciar el escaneo cuando se detecta el escáner Zebra
        private static void StartScan()
        {
            Console.WriteLine("Iniciando escaneo...");
        }



        /// <summary>
        /// Appends the message, the stack trace and a separator line to a fixed log path, creating
        /// the folder if needed. Sharing ReadWrite lets other writers keep the file open. Up to
        /// three attempts are made, each IOException waits 100 ms before the next one, and the loop
        /// exits early after a successful write.
        /// </summary>
        private static async Task EscribirLogErrorAsync(Exception ex)
        {
            string logPath = @"C:\logs\errormain.txt";
            string directoryPath = Path.GetDirectoryName(logPath);

            try
            {
                // Asegúrate de que el directorio exista
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }
                Console.WriteLine("Guardando Archivo");

                // Intentar abrir el archivo con FileStream
                int reintentos = 3;
                int intento = 0;

                while (intento < reintentos)
                {
                    try
                    {
                        // The break is inside both using blocks, so disposing the writer flushes
                        // the lines before the loop ends.
                        using (FileStream fileStream = new FileStream(logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                        using (StreamWriter writer = new StreamWriter(fileStream))
                        {
                            // Escribir el mensaje de excepción y la traza de la pila de manera asíncrona
                            await writer.WriteLineAsync($"{DateTime.Now}: {ex.Message}");
                            await writer.WriteLineAsync(ex.StackTrace);
                            await writer.WriteLineAsync(new string('-', 80));
                            break; // Si la operación se realizó exitosamente, salir del bucle
                        }
                    }
                    catch (IOException)
                    {
                        // Si el archivo está bloqueado, espera un poco y reintenta
                        await Task.Delay(100); // Espera asincrónica
                    }

                    // Only reached after a failed attempt. After three locked attempts, about 300
                    // ms of waiting, the entry is dropped without any further message.
                    intento++;
                }
            }
            catch (Exception logEx)
            {
                // En caso de fallar al escribir el log, mostrar o registrar el error
                Console.WriteLine("Error en la escritura del log: " + logEx.Message);
            }
        }
    }
}
