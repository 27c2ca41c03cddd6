/*
 * Sets up the station's start-up and holds its configuration as process-wide static fields. Main
 * first checks for three command-line switches that hand off to printer and spooler helpers and
 * then return. Otherwise it takes the single-instance lock, creates or extends the local SQLite
 * schema, loads the one `modo` row with LeerModo and the station's multi-part input map, and then
 * runs the Img and/or Login forms. The Normalize* helpers keep stored values within fixed sets:
 * "SI"/"NO" flags, a part count from 1 to 4, printer names with defaults, and a bounded scan
 * delay. Other helpers cover the window icon, WMI input-device discovery, vision source settings,
 * offline BOM rows, version lookup, spooler cleanup, e-mail alerts and error logging.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Net.Mail;
using System.Net;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing;
using System.Drawing.Text;
using System.Drawing.Imaging;
using System.Reflection;
using System.Runtime.CompilerServices;
using ZXing;
using ZXing.Common;
using System.Management;
using System.Windows.Forms;
using System.Timers;
using Timer = System.Timers.Timer;
using Newtonsoft.Json;
using BelreVex.Classes_Modelo_labels;
using BelreVex.Vision;
using BelreVex.Services;
using BelreVex.UI;
using BelreVex.ZebraMonitor;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;
using System.Deployment.Application;
using System.Diagnostics;
using System.Xml.Linq;
using static System.Windows.Forms.VisualStyles.VisualStyleElement.TrackBar;

namespace BelreVex
{
    /// <summary>
    /// Every member is static, so each field exists once per process and is shared by all forms and
    /// threads; no member of this class takes a lock around them.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The mutex is created asking for initial ownership. The first process gets it, and the
        /// zero-timeout WaitOne in Main then succeeds recursively on the same thread. On Windows any
        /// later process does not get ownership, so its WaitOne fails at once.
        /// </summary>
        public static System.Threading.Mutex mutex = new System.Threading.Mutex(true, "MyUniqueAppMutexx");
        public static double ancho, alto;
        public static int muertotime = 2;
        /// <summary>
        /// Evaluated once when the type initializes; every connection string built in this class
        /// (Main, SaveMultiPartInputAssignments, GuardarBomOffline) and the single-instance lock
        /// file derive from it.
        /// </summary>
        public static string dbPath = DBPaths.GetRespaldoPath();
        public static Image imagenModelo = null;
        /// <summary>
        /// In a multi-variable declaration each initializer applies only to its own variable, so
        /// only multirun and the last four strings start with a value; modo, estacion and the rest
        /// stay null until LeerModo assigns them. Main relies on modo being null or empty to decide
        /// that the Img form must run before Login.
        /// </summary>
        public static string modo, estacion, lote, operationSerial, clientem, proyectoarea, workOrderSiNo, inspeccion, ensam_inspeccion, labelsingle, multirun = "NO", bo, cancelar, nomina, nominasup, nombre, modelo, modeloNamepin, COM, cambio, sistemavision, alerta, modeloiny, modelopin, led, modEscaneado, nominaCalidad = "", linea = "", qrEsperado = "", version = "";
        public static int snp, correostat, snppallet, packsPorPallet, packPorRelease, jph, ngtotal, oktotal;
        public static string descripcion, area, trazabilidad, WO, windowsize, carga, iptcp = "", ipcamaraqr = "", QAIN = "", plc_tcps7net, plcS7Alarmado = "NO", unoporunosinqr, espacio, modelorun, tcp, tcpM, plc_tcpModbuschida, plc_modbusdouble, plc_fx3g_serial = "NO", readqrm28 = "NO", finaIntegration = "NO";
        private static List<string> connectedDeviceIDs = new List<string>();
        public static int chequeo = 0, box = 0, testing = 0, unoporuno = 0;
        /// <summary>
        /// sap and olsdos are 0/1 flags that LeerModo derives from the WorkOrderSiNo and shiping
        /// columns; olsdosGeneral receives the same value at load as a separate copy.
        /// modo_activocontador starts at 1, matching the schema's CHECK that it is never 0.
        /// </summary>
        public static int run = 0, sap = 0, olsdos = 0, olsdosGeneral = 0, sapbasededatos = 0, modo_activocontador = 1;
        public static string EtiquetaJaldavan = "NO";
        private static string modoes;
        /// <summary>
        /// Planta stays empty until LeerModo normalizes the stored value; if it is still empty,
        /// Main fills it from the machine's IPv4 address and writes it back.
        /// </summary>
        public static string snpDifferent = "NO", sinBackflush = "NO", newBackflush = "NO", Planta = "";
        /// <summary>
        /// Starts at 1 and is reloaded through NormalizePartesSimultaneas, so it stays within 1..4
        /// however the column is filled.
        /// </summary>
        public static int PartesSimultaneas = 1;
        public static string MultiPartSideMode = "NO";
        public static string MultiPartSignalMode = "NINGUNA";
        /// <summary>
        /// These defaults equal the column defaults in the `modo` schema and the fallback names
        /// that GetPrinterForSlot and GetSinglePrinterForSlot pass to NormalizePrinterSlot. A
        /// missing row, a NULL and a blank cell therefore all resolve to the same printer name.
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
        /// Same default as the printer_single_scan_delay_seconds column and as
        /// NormalizePrinterSingleScanDelay's fallback.
        /// </summary>
        public static double PrinterSingleScanDelaySeconds = 0.5;
        public static string PrinterSingleBuffer2SinQa = "NO";
        public static string ZebraMonitorEnabled = "NO";
        public static string ZebraMonitorIp = "";
        public static string OperatorScannerDeviceId = "";
        public static string QaScannerDeviceId = "";
        /// <summary>
        /// Holds only "USB" or "MJPEG" once it has passed through NormalizeVisionSourceType in
        /// LeerModo or ApplyVisionSourceSettings.
        /// </summary>
        public static string visionSourceType = "USB";
        public static string visionUsbMoniker = "";
        public static string visionUsbName = "";
        public static string visionStreamUrl = "";
        /// <summary>
        /// Maps the plant code to a WIP name by case-insensitive comparison: "p3" gives "WIP03",
        /// "P1" gives "WIP01", and anything else, including an empty Planta, gives "WIP02".
        /// NormalizePlanta accepts these WIP names back as input.
        /// </summary>
        public static string WipPlanta => string.Equals(Planta, "P3", StringComparison.OrdinalIgnoreCase) ? "WIP03" : string.Equals(Planta, "P1", StringComparison.OrdinalIgnoreCase) ? "WIP01" : "WIP02";

        public static bool ModoNewBackflushActivo()
        {
            // Goes through NormalizeSiNo, so a stored " si " counts as active while "YES" does
            // not.
            return NormalizeSiNo(newBackflush) == "SI";
        }

        public static int NormalizePartesSimultaneas(object value)
        {
            int parsed;
            // Parses the value's text as an integer. A null, a DBNull or text such as "2.5" or
            // "abc" becomes 1 before clamping.
            if (value == null || value == DBNull.Value || !int.TryParse(value.ToString(), out parsed))
                parsed = 1;
            // Clamps to the 1..4 range that the four printer slots support: "0" or "-3" give 1,
            // "7" gives 4, and "3" stays 3.
            if (parsed < 1) return 1;
            if (parsed > 4) return 4;
            return parsed;
        }

        public static string NormalizePrinterSlot(object value, string defaultName)
        {
            // The name is trimmed, and a blank or whitespace-only name falls back to the slot's
            // default, so the result is never empty unless defaultName is.
            string printer = (value == null || value == DBNull.Value) ? "" : value.ToString().Trim();
            return string.IsNullOrWhiteSpace(printer) ? defaultName : printer;
        }

        public static double NormalizePrinterSingleScanDelay(object value)
        {
            string raw = (value == null || value == DBNull.Value) ? "" : value.ToString().Trim();
            double parsed;
            // The invariant culture is tried first, with "." as the decimal point. If that fails,
            // the current culture is tried, so "1,5" can still parse as 1.5 on a machine whose
            // culture uses a comma. Blank text fails both and gets 0.5.
            if (string.IsNullOrWhiteSpace(raw) ||
                !double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
            {
                if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.CurrentCulture, out parsed))
                    parsed = 0.5;
            }

            // Zero or negative values become 0.5, and values of 60 or more become 59.999. For
            // example "75" gives 59.999, "-1" gives 0.5 and "2.25" stays 2.25.
            if (parsed <= 0) return 0.5;
            if (parsed >= 60) return 59.999;
            return parsed;
        }

        public static string NormalizeSiNo(object value)
        {
            string normalized = (value == null || value == DBNull.Value)
                ? ""
                : value.ToString().Trim().ToUpperInvariant();
            // The value is trimmed and upper-cased, then compared exactly: "si" and " Si " give
            // "SI", while "YES", "S", an empty string, null and DBNull all give "NO".
            return normalized == "SI" ? "SI" : "NO";
        }

        public static bool ModoSinBackflushActivo()
        {
            return NormalizeSiNo(sinBackflush) == "SI";
        }

        public static string NormalizeVisionSourceType(object value)
        {
            string normalized = (value == null || value == DBNull.Value) ? "" : value.ToString().Trim().ToUpperInvariant();
            // "RTSP" is folded into "MJPEG", so both stream kinds share one setting value. Any
            // other text, including blank, selects "USB".
            return normalized == "MJPEG" || normalized == "RTSP"
                ? "MJPEG"
                : "USB";
        }

        /// <summary>
        /// Only "ALVITOR" (any case, trimmed) is kept. Every other value becomes "NINGUNA".
        /// </summary>
        public static string NormalizeMultiPartSignalMode(object value)
        {
            string normalized = (value == null || value == DBNull.Value) ? string.Empty : value.ToString().Trim().ToUpperInvariant();
            return normalized == "ALVITOR" ? "ALVITOR" : "NINGUNA";
        }

        /// <summary>
        /// The list is private and is replaced only by SetMultiPartInputAssignments,
        /// LoadMultiPartInputAssignments and, for the current station,
        /// SaveMultiPartInputAssignments.
        /// </summary>
        private static readonly List<MultiPartInputAssignment> multiPartInputAssignments = new List<MultiPartInputAssignment>();

        public static IReadOnlyList<MultiPartInputAssignment> MultiPartInputAssignments
        {
            // AsReadOnly wraps the live list without copying it, so a caller holding the wrapper
            // sees later reloads but cannot add or remove items.
            get { return multiPartInputAssignments.AsReadOnly(); }
        }

        public static MultiPartInputAssignment GetMultiPartInputAssignment(int slotIndex)
        {
            // Returns null when no entry has that slot. If two entries share a slot, the first in
            // list order wins; Load reads rows ordered by slot_index.
            return multiPartInputAssignments.FirstOrDefault(x => x.SlotIndex == slotIndex);
        }

        public static void SetMultiPartInputAssignments(IEnumerable<MultiPartInputAssignment> assignments)
        {
            // The list is cleared before the null check, so passing null leaves the station with
            // no assignments.
            multiPartInputAssignments.Clear();
            if (assignments == null) return;

            foreach (MultiPartInputAssignment assignment in assignments)
            {
                // Null entries and slot indexes of 0 or below are dropped. Each kept entry is
                // copied with null strings turned into empty ones and device ids normalized, so
                // later changes to the caller's objects do not reach the stored list.
                if (assignment == null || assignment.SlotIndex <= 0) continue;
                multiPartInputAssignments.Add(new MultiPartInputAssignment
                {
                    SlotIndex = assignment.SlotIndex,
                    RoleCode = assignment.RoleCode == null ? string.Empty : assignment.RoleCode,
                    KeyboardDeviceId = MultiPartRoleCatalog.NormalizeDeviceId(assignment.KeyboardDeviceId),
                    ScannerDeviceId = MultiPartRoleCatalog.NormalizeDeviceId(assignment.ScannerDeviceId),
                    PlayerAlias = assignment.PlayerAlias == null ? string.Empty : assignment.PlayerAlias
                });
            }
        }

        /// <summary>
        /// Lists the input devices that look like barcode scanners or keyboards, for assigning
        /// devices to multi-part slots. Classification is delegated to MultiPartRoleCatalog's
        /// heuristics on name, description, PnP id and class.
        /// </summary>
        public static List<ConnectedInputDeviceInfo> GetConnectedInputDevices()
        {
            List<ConnectedInputDeviceInfo> devices = new List<ConnectedInputDeviceInfo>();
            // Deduplicates on the normalized id, ignoring case, so a device that WMI reports more
            // than once appears once.
            HashSet<string> usedStableIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // Queries WMI's Win32_PnPEntity, which lists every Plug and Play device known to
                // Windows, not only input devices; the loop below does the filtering.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Name, Description, PNPDeviceID, PNPClass FROM Win32_PnPEntity"))
                {
                    foreach (ManagementObject device in searcher.Get())
                    {
                        string pnpDeviceId = device["PNPDeviceID"] == null ? string.Empty : device["PNPDeviceID"].ToString();
                        if (string.IsNullOrWhiteSpace(pnpDeviceId)) continue;

                        string normalizedPnp = pnpDeviceId.ToUpperInvariant();
                        string name = device["Name"] == null ? string.Empty : device["Name"].ToString();
                        string description = device["Description"] == null ? string.Empty : device["Description"].ToString();
                        string pnpClass = device["PNPClass"] == null ? string.Empty : device["PNPClass"].ToString();

                        // The upper-cased PnP id is matched on plain substrings, so "USB" or "HID"
                        // anywhere in it marks a device as a USB candidate.
                        bool isUsb = normalizedPnp.Contains("USB") || normalizedPnp.Contains("HID");
                        bool isKeyboard = MultiPartRoleCatalog.IsLikelyKeyboard(name, description, pnpDeviceId, pnpClass);
                        bool isMouse = MultiPartRoleCatalog.IsLikelyMouse(name, description, pnpDeviceId, pnpClass);
                        bool isScanner = MultiPartRoleCatalog.IsLikelyScanner(name, description, pnpDeviceId, pnpClass);

                        // Only USB or HID devices, ACPI devices (typically built-in keyboards) and
                        // anything the catalog already recognises as a keyboard are considered
                        // further.
                        if (!isUsb && !normalizedPnp.Contains("ACPI") && !isKeyboard)
                            continue;

                        // A device that matches none of the three heuristics but looks like HID is
                        // treated as a scanner. This lets unrecognised HID barcode readers still
                        // be offered for assignment.
                        if (!isKeyboard && !isMouse && !isScanner)
                        {
                            bool hidLike = normalizedPnp.Contains("HID") ||
                                           string.Equals(pnpClass, "HIDClass", StringComparison.OrdinalIgnoreCase);
                            if (hidLike)
                                isScanner = true;
                        }

                        // Mice are dropped here unless the catalog also flags them as a scanner or
                        // a keyboard.
                        if (!isScanner && !isKeyboard)
                            continue;

                        string stableId = MultiPartRoleCatalog.NormalizeDeviceId(pnpDeviceId);
                        if (string.IsNullOrWhiteSpace(stableId) || !usedStableIds.Add(stableId))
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
                // A WMI failure is written to the console only; devices already gathered before
                // the failure are still returned.
                Console.WriteLine("Error obteniendo dispositivos de entrada: " + ex.Message);
            }

            // Scanners are listed first, then devices are ordered by DisplayLabel, ignoring case.
            return devices
                .OrderByDescending(x => x.IsScanner)
                .ThenBy(x => x.DisplayLabel, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static Icon appIcon;
        /// <summary>
        /// The table holds its form keys weakly, so entries for closed and collected forms
        /// disappear without explicit removal.
        /// </summary>
        private static readonly ConditionalWeakTable<Form, object> formsWithIcon = new ConditionalWeakTable<Form, object>();

        /// <summary>
        /// Each form gets its own clone, so disposing one form's icon does not touch the cached
        /// shared one, and gets it once: under Mono setting Icon raises Idle again. Any failure is swallowed.
        /// </summary>
        public static void ApplyAppIcon(Form form)
        {
            // Null or disposed forms are skipped, and so are forms already in the table, which
            // makes repeated Idle calls cheap.
            if (form == null || form.IsDisposed || formsWithIcon.TryGetValue(form, out _)) return;
            try
            {
                Icon icon = GetAppIcon();
                if (icon != null)
                {
                    form.Icon = (Icon)icon.Clone();
                    // The form is recorded only after an icon was actually set, so a form seen
                    // while no icon could be loaded is tried again on the next Idle.
                    formsWithIcon.Add(form, null);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Hooked to Application.Idle in Main so that every form, including ones opened later, gets
        /// the icon. Its empty catch keeps the Idle handler from throwing.
        /// </summary>
        private static void ApplyAppIconToOpenForms()
        {
            try
            {
                foreach (Form form in Application.OpenForms)
                    ApplyAppIcon(form);
            }
            catch
            {
            }
        }

        private static Icon GetAppIcon()
        {
            // The first icon successfully loaded is cached for the process. While loading fails
            // and appIcon stays null, each call tries again.
            if (appIcon != null) return appIcon;

            try
            {
                // The executable's associated icon is tried first; if that throws, the exception
                // is swallowed and the .ico file in the base directory is tried instead.
                appIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch
            {
            }

            // If neither source yields an icon, the method returns null, and ApplyAppIcon then
            // leaves the form's icon unchanged.
            if (appIcon == null)
            {
                string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logoZenlanix_chico.ico");
                if (File.Exists(iconPath))
                    appIcon = new Icon(iconPath);
            }

            return appIcon;
        }

        /// <summary>
        /// Loads the slot-to-device map for the current station. It filters on estacion, so it must
        /// run after LeerModo has set that field, as Main does.
        /// </summary>
        public static void LoadMultiPartInputAssignments(SQLiteConnection conn)
        {
            // The list is cleared first, so a null connection or a station with no rows leaves the
            // list empty rather than stale.
            multiPartInputAssignments.Clear();
            if (conn == null) return;

            // Ensures the table exists before the SELECT, so a database that predates the table
            // reads as an empty map instead of failing.
            EnsureMultiPartInputMapTable(conn);

            string sql =
                "SELECT slot_index, role_code, keyboard_device_id, scanner_device_id, player_alias " +
                "FROM MultiPartInputMap WHERE numestacion = @numestacion ORDER BY slot_index;";
            using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
            {
                // A null station is sent as an empty string, which matches only rows saved under
                // an empty station key.
                cmd.Parameters.AddWithValue("@numestacion", estacion ?? string.Empty);
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Unlike SetMultiPartInputAssignments, no slot filter is applied here; a
                        // NULL slot_index is read as 0, and other NULL text columns become empty
                        // strings.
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
        /// Replaces the stored map for one station. stationKey is trimmed, and null or blank means
        /// the current station.
        /// </summary>
        public static void SaveMultiPartInputAssignments(IEnumerable<MultiPartInputAssignment> assignments, string stationKey = null)
        {
            string targetStation = string.IsNullOrWhiteSpace(stationKey)
                ? (estacion ?? string.Empty)
                : stationKey.Trim();

            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + dbPath + ";Version=3;"))
            {
                conn.Open();
                EnsureMultiPartInputMapTable(conn);

                // All existing rows for the station are deleted before the inserts, so the saved
                // map is exactly the given set. A null assignments argument therefore clears the
                // station.
                using (SQLiteCommand deleteCmd = new SQLiteCommand(
                    "DELETE FROM MultiPartInputMap WHERE numestacion = @numestacion;", conn))
                {
                    deleteCmd.Parameters.AddWithValue("@numestacion", targetStation);
                    deleteCmd.ExecuteNonQuery();
                }

                if (assignments != null)
                {
                    foreach (MultiPartInputAssignment assignment in assignments)
                    {
                        // Applies the same skip rule as SetMultiPartInputAssignments (null entries
                        // or slot 0 and below), so the database and the in-memory list hold the
                        // same entries.
                        if (assignment == null || assignment.SlotIndex <= 0) continue;
                        using (SQLiteCommand insertCmd = new SQLiteCommand(
                            @"
INSERT INTO MultiPartInputMap
    (numestacion, slot_index, role_code, keyboard_device_id, scanner_device_id, player_alias)
VALUES
    (@numestacion, @slot_index, @role_code, @keyboard_device_id, @scanner_device_id, @player_alias);", conn))
                        {
                            insertCmd.Parameters.AddWithValue("@numestacion", targetStation);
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

            // The in-memory list is refreshed only when saving for the station this process runs
            // as, compared ignoring case. Saving another station's map changes only the database.
            if (string.Equals(targetStation, estacion ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                SetMultiPartInputAssignments(assignments);
        }

        private static void EnsureMultiPartInputMapTable(SQLiteConnection conn)
        {
            if (conn == null) return;
            // CREATE TABLE IF NOT EXISTS makes this idempotent, so the load and save paths can
            // call it before every access.
            using (SQLiteCommand cmd = new SQLiteCommand(
                @"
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

        public static VisionSourceSettings GetVisionSourceSettings(int fallbackCameraIndex = 0)
        {
            // Builds a settings snapshot from the static fields; the type and stream URL pass
            // through the same normalizers used by ApplyVisionSourceSettings, so a get followed by
            // an apply keeps them unchanged.
            return new VisionSourceSettings
            {
                SourceType = NormalizeVisionSourceType(visionSourceType),
                UsbMoniker = visionUsbMoniker ?? string.Empty,
                UsbName = visionUsbName ?? string.Empty,
                StreamUrl = VisionSourceSettings.NormalizeRtspStreamInput(visionStreamUrl),
                FallbackCameraIndex = fallbackCameraIndex
            };
        }

        public static void ApplyVisionSourceSettings(VisionSourceSettings settings)
        {
            // A null argument is ignored and the current settings are kept. Otherwise the type is
            // reduced to "USB" or "MJPEG" and null names become empty strings.
            if (settings == null) return;
            visionSourceType = NormalizeVisionSourceType(settings.SourceType);
            visionUsbMoniker = settings.UsbMoniker ?? string.Empty;
            visionUsbName = settings.UsbName ?? string.Empty;
            visionStreamUrl = VisionSourceSettings.NormalizeRtspStreamInput(settings.StreamUrl);
        }

        public static string GetPrinterForSlot(int slotIndex)
        {
            // Slots 1 to 4 map to their own configured printer. Any other index, such as 0 or 5,
            // falls back to slot 1's printer.
            switch (slotIndex)
            {
                case 1: return NormalizePrinterSlot(PrinterSlot1, "PRINTERWO");
                case 2: return NormalizePrinterSlot(PrinterSlot2, "PRINTERWO1");
                case 3: return NormalizePrinterSlot(PrinterSlot3, "PRINTERWO2");
                case 4: return NormalizePrinterSlot(PrinterSlot4, "PRINTERWO3");
                default: return NormalizePrinterSlot(PrinterSlot1, "PRINTERWO");
            }
        }

        public static string GetSinglePrinterForSlot(int slotIndex)
        {
            // Same slot rule as GetPrinterForSlot, but for the single-label printers.
            switch (slotIndex)
            {
                case 1: return NormalizePrinterSlot(PrinterSingleSlot1, "PRINTERSINGLE");
                case 2: return NormalizePrinterSlot(PrinterSingleSlot2, "PRINTERSINGLE1");
                case 3: return NormalizePrinterSlot(PrinterSingleSlot3, "PRINTERSINGLE2");
                case 4: return NormalizePrinterSlot(PrinterSingleSlot4, "PRINTERSINGLE3");
                default: return NormalizePrinterSlot(PrinterSingleSlot1, "PRINTERSINGLE");
            }
        }

        private static void EjecutarConfiguracionImpresoraElevada(string[] args)
        {
            try
            {
                // Expects the layout checked in Main: args[1] is the switch, args[2] is the
                // printer name as Base64-encoded UTF-8, and args[3] and args[4] are integers in
                // invariant format. A malformed value throws and is reported by the catch below.
                string impresora = Encoding.UTF8.GetString(Convert.FromBase64String(args[2]));
                int valor1 = int.Parse(args[3], CultureInfo.InvariantCulture);
                int valor2 = int.Parse(args[4], CultureInfo.InvariantCulture);
                string error;
                // Any failure is shown in a message box, and Main then returns, so this mode never
                // reaches the main UI.
                if (!PrinterAdminTools.EnviarConfiguracionZpl(impresora, valor1, valor2, out error))
                    MessageBox.Show(error, "Impresora", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo aplicar configuracion de impresora.\n\n" + ex.Message, "Impresora",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Kept in a static field for the life of the process, because the file lock lasts only as
        /// long as the stream stays open.
        /// </summary>
        private static FileStream instanciaUnica;

        /// <summary>
        /// Outside Windows (Mono) a named mutex is local to its process and never sees another
        /// instance, so there an exclusive lock on a file beside respaldo.db, held until the
        /// process ends, does. On Windows the mutex alone decides.
        /// </summary>
        private static bool BloquearInstanciaUnica()
        {
            // On Windows the method returns true immediately and creates no file.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) return true;
            try
            {
                // The file is opened with shared read/write access, so a second instance can open
                // it too; it is the byte-range lock below that the second instance fails to take.
                instanciaUnica = new FileStream(Path.Combine(Path.GetDirectoryName(dbPath), "respaldo.db.instancia"),
                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                // Locks byte 0 only. A second process trying the same range gets an IOException,
                // which the catch turns into false.
                instanciaUnica.Lock(0, 1);
                return true;
            }
            catch (IOException)
            {
                // On failure the stream is released so this process keeps no handle to the file.
                // Only IOException is caught; other exceptions propagate to Main.
                instanciaUnica?.Dispose();
                return false;
            }
        }

        /// <summary>
        /// WinForms and its COM-based dialogs need the main thread in a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Element 0 is the program path, so switches are read from index 1 onward.
            string[] startupArgs = Environment.GetCommandLineArgs();
            // Under Mono a service runs in mono-service, which lists itself and its options
            // before this program's path.
            if (Path.GetFileName(startupArgs[0]).Equals("mono-service.exe", StringComparison.OrdinalIgnoreCase))
                startupArgs = startupArgs.Skip(1).SkipWhile(a => a.StartsWith("-")).ToArray();
            // The three switch checks run before the single-instance check, so these helper modes
            // can run while the UI instance is open. Each returns without starting the UI.
            if (startupArgs.Length >= 5 &&
                string.Equals(startupArgs[1], "--apply-printer-config", StringComparison.OrdinalIgnoreCase))
            {
                EjecutarConfiguracionImpresoraElevada(startupArgs);
                return;
            }
            if (startupArgs.Length >= 2 &&
                string.Equals(startupArgs[1], "--create-fixspooler-task", StringComparison.OrdinalIgnoreCase))
            {
                PrinterAdminTools.InstalarFixSpoolerServiceElevado();
                return;
            }
            if (startupArgs.Length >= 2 &&
                string.Equals(startupArgs[1], "--run-fixspooler-service", StringComparison.OrdinalIgnoreCase))
            {
                ServiceBase.Run(new SpoolerFixService());
                return;
            }

            // Both checks must pass: the zero-timeout mutex wait described on the mutex field, and
            // the lock file outside Windows. The first failure stops start-up with a warning.
            if (!mutex.WaitOne(TimeSpan.Zero, true) || !BloquearInstanciaUnica())
            {
                MessageBox.Show("El programa ya está en ejecución.", "Advertencia",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Read before any form opens, so the version is available to every later form.
            version = GetClickOnceVersion();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Attached before any form runs, so every form, including those opened later, receives
            // the icon on the next idle cycle.
            Application.Idle += (s, e) => ApplyAppIconToOpenForms();
            string dllDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "x64");
            string dllPath = Path.Combine(dllDir, "SQLite.Interop.dll");
            string rootPath = System.IO.Path.GetFullPath(
                System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\..\.."));
            // The same database as dbPath; this connection serves only the schema and settings
            // step below.
            string sqliteConnString = "Data Source=" + dbPath + ";Version=3;";
            // Extracts the embedded vision scripts before the database step, so they are in place
            // regardless of what that step loads.
            InicializarVision();


            // Leer la tabla 'modo' y configurar la estación
            try
            {
                // An error while opening the database is shown in a message box and start-up
                // continues with whatever fields are set. If modo is still empty, the Img form
                // runs first.
                using (SQLiteConnection conn = new SQLiteConnection(sqliteConnString))
                {
                    conn.Open();
                    // Any failure in schema creation, migration or LeerModo lands in the inner
                    // catch, and the statements after the failing one are skipped.
                    try
                    {
                        // Crear tabla modo si no existe (esquema con columnas del INSERT INTO modo)
                        string queryCreateModo = @"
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
ipcamaraqr TEXT DEFAULT '',
QAIN TEXT DEFAULT 'NO',
plc_tcps7net TEXT DEFAULT 'NO',
plc_s7_alarmado TEXT DEFAULT 'NO',
areaproyecto TEXT DEFAULT 'ENSAMBLE',
windowsize TEXT DEFAULT 'NO',
  modo_activocontador INT NOT NULL DEFAULT 1 CHECK (modo_activocontador <> 0),
  snp_diferent TEXT DEFAULT 'NO',
sistemavision TEXT DEFAULT 'NO',
sin_backflush TEXT DEFAULT 'NO',
new_backflush TEXT DEFAULT 'NO',
planta TEXT DEFAULT '',
testing TEXT DEFAULT 'NO',
plc_tcpModbuschida TEXT DEFAULT 'NO',
plc_modbusdouble TEXT DEFAULT 'NO',
plc_fx3g_serial TEXT DEFAULT 'NO',
readqrm28 TEXT DEFAULT 'NO',
fina_integration TEXT DEFAULT 'NO',
partes_simultaneas INT NOT NULL DEFAULT 1,
multipart_side_mode TEXT DEFAULT 'NO',
multipart_signal_mode TEXT DEFAULT 'NINGUNA',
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
etiqueta_jaldavan TEXT DEFAULT 'NO',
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

CREATE TABLE IF NOT EXISTS VisionColorProfile (
  modelo TEXT PRIMARY KEY,
  color_letras_esperado TEXT NOT NULL,
  color_pieza_esperado TEXT NOT NULL,
  letras_l_min REAL NOT NULL,
  letras_l_max REAL NOT NULL,
  letras_a_min REAL NOT NULL,
  letras_a_max REAL NOT NULL,
  letras_b_min REAL NOT NULL,
  letras_b_max REAL NOT NULL,
  pieza_l_min REAL NOT NULL,
  pieza_l_max REAL NOT NULL,
  pieza_a_min REAL NOT NULL,
  pieza_a_max REAL NOT NULL,
  pieza_b_min REAL NOT NULL,
  pieza_b_max REAL NOT NULL,
  porcentaje_letras_utiles REAL NOT NULL DEFAULT 0,
  porcentaje_pieza_util REAL NOT NULL DEFAULT 0,
  muestras_validas INTEGER NOT NULL DEFAULT 0,
  fecha_calibracion TEXT NOT NULL,
  activo INTEGER NOT NULL DEFAULT 1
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

CREATE TABLE IF NOT EXISTS LinePaintPendienteSync (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    lote_guid TEXT NOT NULL,
    estado_destino TEXT NOT NULL,
    cantidad_ok INTEGER NOT NULL DEFAULT 0,
    supervisor_nomina TEXT,
    supervisor_nombre TEXT,
    motivo TEXT NOT NULL,
    creado_en TEXT NOT NULL,
    reintentos INTEGER NOT NULL DEFAULT 0,
    ultimo_error TEXT,
    sincronizado_en TEXT
);

";

                        // Every statement uses IF NOT EXISTS, so running the batch on each start
                        // creates missing tables and leaves existing ones and their data as they
                        // are.
                        using (SQLiteCommand cmdCreateModo = new SQLiteCommand(queryCreateModo, conn))
                            cmdCreateModo.ExecuteNonQuery();
                        // Schema creation for the multi-run profile store is delegated to
                        // MultiRunProfileStore and runs on the same open connection.
                        MultiRunProfileStore.EnsureSchema(conn);

                        // Si la tabla 'modo' ya existía pero sin algunas columnas esperadas, agregarlas con defaults.
                        var columnasRequeridas = new[]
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
                            ("ipcamaraqr", "TEXT DEFAULT ''"),
                            ("QAIN", "TEXT DEFAULT 'NO'"),
                            ("plc_tcps7net", "TEXT DEFAULT 'NO'"),
                            ("plc_s7_alarmado", "TEXT DEFAULT 'NO'"),
                            ("areaproyecto", "TEXT DEFAULT 'ENSAMBLE'"),
                            ("windowsize", "TEXT DEFAULT 'NO'"),
                            ("modo_activocontador", "INT NOT NULL DEFAULT 1 CHECK (modo_activocontador <> 0)"),
                            ("snp_diferent", "TEXT DEFAULT 'NO'"),
                            ("sistemavision", "TEXT DEFAULT 'NO'"),
                            ("sin_backflush", "TEXT DEFAULT 'NO'"),
                            ("new_backflush", "TEXT DEFAULT 'NO'"),
                            ("planta", "TEXT DEFAULT ''"),
                            ("testing", "TEXT DEFAULT 'NO'"),
                            ("plc_tcpModbuschida", "TEXT DEFAULT 'NO'"),
                            ("plc_modbusdouble", "TEXT DEFAULT 'NO'"),
                            ("plc_fx3g_serial", "TEXT DEFAULT 'NO'"),
                            ("readqrm28", "TEXT DEFAULT 'NO'"),
                            ("fina_integration", "TEXT DEFAULT 'NO'"),
                            ("partes_simultaneas", "INT NOT NULL DEFAULT 1"),
                            ("multipart_side_mode", "TEXT DEFAULT 'NO'"),
                            ("multipart_signal_mode", "TEXT DEFAULT 'NINGUNA'"),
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
                            ("etiqueta_jaldavan", "TEXT DEFAULT 'NO'"),
                            ("vision_source_type", "TEXT DEFAULT 'USB'"),
                            ("vision_usb_moniker", "TEXT DEFAULT ''"),
                            ("vision_usb_name", "TEXT DEFAULT ''"),
                            ("vision_stream_url", "TEXT DEFAULT ''")
                        };

                        // CREATE TABLE IF NOT EXISTS does nothing for an existing `modo` table, so
                        // columns added to the schema later are added here. The required-column
                        // list above must therefore repeat every column of the CREATE statement.
                        var columnasExistentesModo = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        using (SQLiteCommand cmdInfoModo = new SQLiteCommand("PRAGMA table_info(modo);", conn))
                        using (SQLiteDataReader rdrInfoModo = cmdInfoModo.ExecuteReader())
                        {
                            while (rdrInfoModo.Read())
                                columnasExistentesModo.Add(rdrInfoModo["name"].ToString());
                        }

                        // Column names are compared ignoring case, as SQLite does. Each missing
                        // column is added with the same type and default as in the CREATE
                        // statement, so older rows read those defaults.
                        foreach (var col in columnasRequeridas)
                        {
                            string nombre = col.Item1;
                            string tipo = col.Item2;
                            if (!columnasExistentesModo.Contains(nombre))
                            {
                                // The column name and type come from the fixed list above, not
                                // from input, and are joined into the ALTER statement as text.
                                string alterSql = "ALTER TABLE modo ADD COLUMN " + nombre + " " + tipo + ";";
                                using (SQLiteCommand cmdAlterModo = new SQLiteCommand(alterSql, conn))
                                    cmdAlterModo.ExecuteNonQuery();
                            }
                        }

                        var columnasExistentesModelo = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        using (SQLiteCommand cmdInfoModelo = new SQLiteCommand("PRAGMA table_info(ModeloEstacion);", conn))
                        using (SQLiteDataReader rdrInfoModelo = cmdInfoModelo.ExecuteReader())
                        {
                            while (rdrInfoModelo.Read())
                                columnasExistentesModelo.Add(rdrInfoModelo["name"].ToString());
                        }

                        if (!columnasExistentesModelo.Contains("labelsingle"))
                        {
                            using (SQLiteCommand cmdAlterLabelSingle = new SQLiteCommand(
                                "ALTER TABLE ModeloEstacion ADD COLUMN labelsingle TEXT NOT NULL DEFAULT 'NO';", conn))
                                cmdAlterLabelSingle.ExecuteNonQuery();
                        }

                        if (!columnasExistentesModelo.Contains("multi_slot"))
                        {
                            using (SQLiteCommand cmdAlterMultiSlot = new SQLiteCommand(
                                "ALTER TABLE ModeloEstacion ADD COLUMN multi_slot INTEGER NOT NULL DEFAULT 0;", conn))
                                cmdAlterMultiSlot.ExecuteNonQuery();
                        }

                        if (!columnasExistentesModelo.Contains("espacio_pareado"))
                        {
                            using (SQLiteCommand cmdAlterEspacioPareado = new SQLiteCommand(
                                "ALTER TABLE ModeloEstacion ADD COLUMN espacio_pareado TEXT NOT NULL DEFAULT 'NO';", conn))
                                cmdAlterEspacioPareado.ExecuteNonQuery();
                        }

                        // The color-profile columns of ModeloEstacion share one loop because they
                        // all have the same empty-text default.
                        var columnasColorModelo = new[]
                        {
                            ("color_letras_esperado", "TEXT DEFAULT ''"),
                            ("color_pieza_esperado", "TEXT DEFAULT ''"),
                            ("color_letras_calibrado", "TEXT DEFAULT ''"),
                            ("color_pieza_calibrado", "TEXT DEFAULT ''"),
                            ("color_letras_lab", "TEXT DEFAULT ''"),
                            ("color_pieza_lab", "TEXT DEFAULT ''")
                        };
                        foreach (var col in columnasColorModelo)
                        {
                            if (!columnasExistentesModelo.Contains(col.Item1))
                            {
                                string alterSql = "ALTER TABLE ModeloEstacion ADD COLUMN " + col.Item1 + " " + col.Item2 + ";";
                                using (SQLiteCommand cmdAlterColor = new SQLiteCommand(alterSql, conn))
                                    cmdAlterColor.ExecuteNonQuery();
                            }
                        }

                        // Runs only after every migration has finished, because LeerModo indexes
                        // each column by name and a missing column would throw.
                        LeerModo(conn);
                        // Must follow LeerModo, since the map is filtered by the estacion value
                        // that LeerModo has just set.
                        LoadMultiPartInputAssignments(conn);
                        // A stored value that NormalizePlanta does not recognise also leaves
                        // Planta empty. Detection then runs on each start, while the UPDATE, which
                        // matches only blank cells, leaves that stored text unchanged.
                        if (string.IsNullOrWhiteSpace(Planta))
                        {
                            Planta = DetectarPlantaPorIpv4();
                            // The detected plant is written to every row whose planta is NULL or
                            // blank, so later starts skip detection.
                            using (SQLiteCommand updPlanta = new SQLiteCommand("UPDATE modo SET planta = @planta WHERE COALESCE(TRIM(planta), '') = '';", conn))
                            {
                                updPlanta.Parameters.AddWithValue("@planta", Planta);
                                updPlanta.ExecuteNonQuery();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The error is shown but not rethrown, so start-up continues to the theme,
                        // logging and form launch with the settings read so far.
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

            if (modo == "PIVAET")
            {
          
            }
            else
            {
                string fecha = DateTime.Now.ToString("yyyyMMdd");
                string l = "10";
                Console.WriteLine(l);
                if (version != "6.9.0.0")
                {
                }
                else
                {
                }
            }
            try
            {
                // Runs inside the outer try, so a failure here or while a form runs is logged by
                // the final catch below.
                ZenlanixTheme.InstallGlobal();
                // Starts or stops the ribbon monitor according to the setting that LeerModo has
                // just read.
                StartZebraRibbonMonitorIfEnabled();
                // Sets up the event-log store before the first Info call and before any handler
                // below can log a fatal event.
                SystemEventLogService.EnsureSchemaAndRetention();
                SystemEventLogService.Info("SISTEMA", "Program", "APPLICATION_START", "Aplicación iniciada");
                // With a ThreadException handler attached, WinForms passes UI-thread exceptions
                // here instead of showing its own dialog. The PLC permit is cleared before the
                // event is logged.
                Application.ThreadException += (s, e) =>
                {
                    TryResetFx3gPermit("Excepción controlada de interfaz");
                    SystemEventLogService.Fatal("SISTEMA", "Program", "THREAD_EXCEPTION", e.Exception);
                };
                // This handler is for exceptions from any thread that nothing caught.
                // ExceptionObject need not be an Exception, so its text or a placeholder is logged
                // as detail.
                AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                {
                    TryResetFx3gPermit("Excepción no controlada de aplicación");
                    SystemEventLogService.Fatal("SISTEMA", "Program", "UNHANDLED_EXCEPTION", e.ExceptionObject as Exception, e.ExceptionObject == null ? "Excepción no controlada sin objeto" : e.ExceptionObject.ToString());
                };
                // SetObserved marks the faulted task's exception as handled, so the runtime's
                // escalation policy for unobserved exceptions does not apply.
                TaskScheduler.UnobservedTaskException += (s, e) =>
                {
                    SystemEventLogService.Fatal("SISTEMA", "Program", "UNOBSERVED_TASK_EXCEPTION", e.Exception);
                    e.SetObserved();
                };
                // On a normal exit the permit is also cleared, so the PLC is not left permitted
                // after the app closes.
                Application.ApplicationExit += (s, e) =>
                {
                    TryResetFx3gPermit("ApplicationExit");
                    SystemEventLogService.Info("SISTEMA", "Program", "APPLICATION_EXIT", "ApplicationExit recibido");
                };
                // An empty modo means the database had no settings row or could not be read. The
                // Img form runs first so the station can be configured, and Login opens after it
                // closes.
                if (string.IsNullOrEmpty(modo))
                {
                    Application.Run(new Img());
                    // Re-evaluated after Img closes, because Img reloads the settings through
                    // LeerModo and the monitor flag may have changed.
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
                // The final catch receives any exception that escapes the forms or the start-up
                // calls above. The permit is cleared first, then the error is logged to the event
                // store and to the text log.
                TryResetFx3gPermit("Excepción final de aplicación");
                SystemEventLogService.Fatal("SISTEMA", "Program", "MAIN_CATCH", ex);
                // Main is synchronous, so it blocks until the log file is written, before the
                // process ends.
                EscribirLogErrorAsync(ex).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Reads the station settings of the `modo` row into these fields. Main calls it at start-up
        /// and Img after writing the row.
        /// </summary>
        public static void LeerModo(SQLiteConnection conn)
        {
            // Takes the first row SQLite returns. With no ORDER BY, a table holding several rows
            // gives no guarantee which one that is.
            string querys = "SELECT * FROM modo LIMIT 1;";
            using (SQLiteCommand cmd = new SQLiteCommand(querys, conn))
            using (SQLiteDataReader reader = cmd.ExecuteReader())
            {
                // With no row, nothing is assigned and the fields keep their previous values. At
                // start-up modo then stays null, which sends Main down the Img path.
                if (reader.Read())
                {
                    // Asignar modos
                    modo = reader["valor"].ToString();
                    workOrderSiNo = reader["WorkOrderSiNo"].ToString();
                    // Compared exactly without NormalizeSiNo: a stored "si" gives sap 0, while
                    // flags such as labelsingle accept it. The same applies to shiping for olsdos
                    // below.
                    sap = (workOrderSiNo == "SI") ? 1 : 0;
                    inspeccion = reader["Inspeccion"].ToString();
                    ensam_inspeccion = reader["ensamble_inspeccion"].ToString();
                    // Flags read through NormalizeSiNo hold only "SI" or "NO". Fields read with
                    // plain ToString, such as inspeccion or COM, keep the stored text as it is.
                    labelsingle = NormalizeSiNo(reader["labelsingle"]);
                    multirun = NormalizeSiNo(reader["multirun"]);
                    COM = reader["com"].ToString();
                    estacion = reader["numestacion"].ToString();
                    trazabilidad = reader["trazabilidad"].ToString();
                    carga = reader["carga"].ToString();
                    espacio = reader["espacio"].ToString();
                    string s = reader["shiping"].ToString();
                    tcp = reader["plc_tcp"].ToString();
                    tcpM = reader["plc_tcpM"].ToString();
                    olsdos = (s == "SI") ? 1 : 0 ;
                    olsdosGeneral = olsdos;
                    unoporunosinqr = reader["unoporunoqr"].ToString();
                    iptcp = reader["iptcp"].ToString();
                    ipcamaraqr = reader["ipcamaraqr"].ToString();
                    QAIN = reader["QAIN"].ToString();
                    plc_tcps7net = reader["plc_tcps7net"].ToString();
                    plcS7Alarmado = NormalizeSiNo(reader["plc_s7_alarmado"]);
                    proyectoarea = reader["areaproyecto"].ToString();
                    windowsize = reader["windowsize"].ToString();
                    // Read with Convert.ToInt32, unlike the other columns, which pass through
                    // ToString or a normalizer.
                    modo_activocontador = Convert.ToInt32(reader["modo_activocontador"]);
                    snpDifferent = NormalizeSiNo(reader["snp_diferent"]);
                    sistemavision = reader["sistemavision"].ToString();
                    sinBackflush = NormalizeSiNo(reader["sin_backflush"]);
                    newBackflush = NormalizeSiNo(reader["new_backflush"]);
                    // Accepts plant codes, plant names and WIP names, and reduces them to "P1",
                    // "P2", "P3" or an empty string; Main fills an empty result by IPv4 detection.
                    Planta = NormalizePlanta(reader["planta"] == DBNull.Value ? "" : reader["planta"].ToString());
                    // testing is an int flag derived from the normalized text: "SI" gives 1 and
                    // everything else gives 0.
                    testing = NormalizeSiNo(reader["testing"]) == "SI" ? 1 : 0;
                    plc_tcpModbuschida = reader["plc_tcpModbuschida"].ToString();
                    plc_modbusdouble = reader["plc_modbusdouble"].ToString();
                    plc_fx3g_serial = NormalizeSiNo(reader["plc_fx3g_serial"]);
                    readqrm28 = NormalizeSiNo(reader["readqrm28"]);
                    finaIntegration = NormalizeSiNo(reader["fina_integration"]);
                    // The printer values below fall back to the same defaults as the field
                    // declarations, so a blank cell never clears a printer name.
                    PartesSimultaneas = NormalizePartesSimultaneas(reader["partes_simultaneas"]);
                    MultiPartSideMode = NormalizeSiNo(reader["multipart_side_mode"]);
                    MultiPartSignalMode = NormalizeMultiPartSignalMode(reader["multipart_signal_mode"]);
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
                    // Device ids go through the same normalizer as the multi-part map, so they
                    // compare equal to the StableId values that GetConnectedInputDevices produces.
                    OperatorScannerDeviceId = MultiPartRoleCatalog.NormalizeDeviceId(reader["operator_scanner_device_id"] == DBNull.Value ? "" : reader["operator_scanner_device_id"].ToString());
                    QaScannerDeviceId = MultiPartRoleCatalog.NormalizeDeviceId(reader["qa_scanner_device_id"] == DBNull.Value ? "" : reader["qa_scanner_device_id"].ToString());
                    EtiquetaJaldavan = NormalizeSiNo(reader["etiqueta_jaldavan"]);
                    visionSourceType = NormalizeVisionSourceType(reader["vision_source_type"]);
                    visionUsbMoniker = reader["vision_usb_moniker"] == DBNull.Value ? "" : reader["vision_usb_moniker"].ToString();
                    visionUsbName = reader["vision_usb_name"] == DBNull.Value ? "" : reader["vision_usb_name"].ToString();
                    visionStreamUrl = VisionSourceSettings.NormalizeRtspStreamInput(reader["vision_stream_url"] == DBNull.Value ? "" : reader["vision_stream_url"].ToString());
                }
                else
                {
                    Console.WriteLine("No hay datos en la tabla 'modo'.");
                }
            }
        }

        public static string NormalizePlanta(object value)
        {
            // Trims and upper-cases before matching: " planta 3 " and "wip03" both give "P3".
            // Unrecognised text, including "P4", gives an empty string. This is the inverse of
            // WipPlanta.
            string raw = (value ?? string.Empty).ToString().Trim().ToUpperInvariant();
            if (raw == "P1" || raw == "PLANTA 1" || raw == "WIP01") return "P1";
            if (raw == "P3" || raw == "PLANTA 3" || raw == "WIP03") return "P3";
            if (raw == "P2" || raw == "PLANTA 2" || raw == "WIP02") return "P2";
            return string.Empty;
        }

        /// <summary>
        /// Guesses the plant from the machine's network addresses; it returns "P3" or "P2" and
        /// never "P1".
        /// </summary>
        public static string DetectarPlantaPorIpv4()
        {
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Interfaces that are not up are skipped, so a disconnected adapter with a
                    // cached address does not decide the result.
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    foreach (UnicastIPAddressInformation ua in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        byte[] b = ua.Address.GetAddressBytes();
                        if (b.Length != 4) continue;
                        if (b[0] == 10 && b[1] == 8 && b[2] >= 2 && b[2] <= 6) return "P3";
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("No se pudo detectar planta por IPv4: " + ex.Message);
            }
            // Reached when no address matched or enumeration threw, so "P2" is the default plant.
            return "P2";
        }

        public static void TryResetFx3gPermit(string reason)
        {
            // Does nothing unless the serial PLC mode is enabled, so stations without that PLC
            // never touch the serial service.
            if (NormalizeSiNo(plc_fx3g_serial) != "SI") return;
            try
            {
                // Start is called before the write, because this can run from exception and exit
                // handlers before the service was started elsewhere.
                Fx3gSerialService.Instance.Start();
                string error;
                // Requests the permit off through TrySetPermit(false, true, ...) and writes
                // whether it was confirmed. The method catches everything because its callers are
                // exception and exit handlers that must not throw again.
                bool ok = Fx3gSerialService.Instance.TrySetPermit(false, true, out error);
                Console.WriteLine(ok ? "[FX3G] M20=0 confirmado. " + reason : "[FX3G] No se pudo confirmar M20=0. " + reason + " | " + error);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[FX3G] Error final asegurando M20=0: " + ex.Message);
            }
        }

        public static void StartZebraRibbonMonitorIfEnabled()
        {
            // Either starts or stops the service, so calling it after the setting changes brings
            // the monitor in line with ZebraMonitorEnabled.
            if (NormalizeSiNo(ZebraMonitorEnabled) == "SI")
                ZebraRibbonMonitorService.Start();
            else
                ZebraRibbonMonitorService.Stop();
        }
        static void InicializarVision()
        {
            // The scripts are placed under the directory of the respaldo database path, in a
            // Vision\python subfolder.
            string exeDir = Path.GetDirectoryName(DBPaths.GetRespaldoPath());

            // Carpetas destino
            string pyDir = Path.Combine(exeDir, "Vision", "python");

            // Rutas destino de cada .py
            string scanLabelPath = Path.Combine(pyDir, "scan_label.py");
            string labelPresencePath = Path.Combine(pyDir, "detect_label_presence.py");
            string orangeMaskPath = Path.Combine(pyDir, "VisionOrange.py");

            // Extraer desde los Embedded Resources
            EmbeddedResources.Extract("BelreVex.Vision.python.scan_label.py", scanLabelPath);
            // Each resource is copied under its fixed embedded name to its own file in that
            // folder.
            EmbeddedResources.Extract("BelreVex.Vision.python.detect_label_presence.py", labelPresencePath);
            EmbeddedResources.Extract("BelreVex.Vision.python.VisionOrange.py", orangeMaskPath);
        }

        /// <summary>
        /// Appends BOM rows from a DataTable to BomOffline; it does not delete earlier rows, so
        /// saving the same BOM twice stores it twice.
        /// </summary>
        public static void GuardarBomOffline(DataTable dt)
        {
            // A null or empty table returns before any connection is opened.
            if (dt == null || dt.Rows.Count == 0) return;

            try
            {
                string conn = "Data Source=" + dbPath + ";Version=3;";
                using (SQLiteConnection c = new SQLiteConnection(conn))
                {
                    c.Open();

                    foreach (DataRow r in dt.Rows)
                    {
                        string insert = @"
                INSERT INTO BomOffline
                (Parent, Component1, Description1, Quantity1, UOM1, Issue_Method1, Whs1, U_O_BOM_SEQ)
                VALUES
                (@parent, @comp, @desc, @qty, @uom, @issue, @whs, @seq);
                ";

                        using (SQLiteCommand cmd = new SQLiteCommand(insert, c))
                        {
                            // ToString on a DBNull cell yields an empty string, so NULL text in
                            // the source becomes '' and still satisfies the NOT NULL columns.
                            cmd.Parameters.AddWithValue("@parent", r["Parent"]?.ToString());
                            cmd.Parameters.AddWithValue("@comp", r["Component1"]?.ToString());
                            cmd.Parameters.AddWithValue("@desc", r["Description1"]?.ToString());
                            cmd.Parameters.AddWithValue("@qty", Convert.ToDouble(r["Quantity1"]));
                            cmd.Parameters.AddWithValue("@uom", r["UOM1"]?.ToString());
                            cmd.Parameters.AddWithValue("@issue", r["Issue_Method1"]?.ToString());
                            cmd.Parameters.AddWithValue("@whs", r["Whs1"]?.ToString());
                            cmd.Parameters.AddWithValue("@seq", Convert.ToInt32(r["U_O_BOM_SEQ"]));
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

        // Método para leer la versión (ClickOnce o reserva)
        public static string GetClickOnceVersion()
        {
            if (ApplicationDeployment.IsNetworkDeployed)
            {
                Version v = ApplicationDeployment.CurrentDeployment.CurrentVersion;
                return $"{v.Major}.{v.Minor}.{v.Build}.{v.Revision}";
            }
            else
            {
                // Outside a deployment, a manifest in the app.publish folder beside the executable
                // is tried next, and only the top level of that folder is searched.
                var manifestDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.publish");
                var manifestPath = Directory.Exists(manifestDir)
                    ? Directory.GetFiles(manifestDir, "*.manifest", SearchOption.TopDirectoryOnly)
                    : new string[0];

                if (manifestPath.Length > 0)
                {
                    // The first manifest in the list GetFiles returns is read, and its
                    // assemblyIdentity version attribute in the asm.v1 namespace is used if
                    // present.
                    XDocument doc = XDocument.Load(manifestPath[0]);
                    var ai = doc.Root?
                        .Element(XName.Get("{urn:schemas-microsoft-com:asm.v1}assemblyIdentity"));
                    var vs = ai?.Attribute("version")?.Value;
                    if (!string.IsNullOrEmpty(vs))
                        return vs;
                }

                // The last fallback is the executing assembly's own version.
                return Assembly.GetExecutingAssembly()
                               .GetName()
                               .Version
                               .ToString();
            }
        }

        /// <summary>
        /// Stops the print spooler, empties its queue folder and starts it again, reporting success
        /// or the first error in a message box.
        /// </summary>
        public static void LimpiarSpoolerComoAdmin()
        {
            try
            {
                // Esta va directa, no requiere admin
                string a = "Spooler reiniciado y cola limpiada correctamente.";
                Console.WriteLine(a);

                // Correr comandos elevados en segundo plano
                Task.Run(() => EjecutarCMDAdmin("net stop spooler")).GetAwaiter().GetResult();
                // These commands run one after another, each waiting for the previous one to
                // finish. The queue files are removed while the service is stopped, and it is
                // started again after. A command that exits with a non-zero code, or a declined
                // elevation prompt, throws and skips the later steps.
                Task.Run(() => EjecutarCMDAdmin("del %systemroot%\\System32\\spool\\printers\\* /Q")).GetAwaiter().GetResult();
                Task.Run(() => EjecutarCMDAdmin("net start spooler")).GetAwaiter().GetResult();

                MessageBox.Show("✔️ Spooler reiniciado y cola limpiada correctamente.", "Éxito",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("❌ Error al limpiar el spooler:\n" + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // Función para ejecutar comandos en segundo plano con admin
        private static async Task EjecutarCMDAdmin(string comando)
        {
            // Runs the command through cmd.exe /c with the "runas" verb, which asks Windows for
            // elevation. That verb is honoured only with UseShellExecute set to true.
            await Task.Run(() =>
            {
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = $"/c {comando}",
                    Verb = "runas", // 🔥 Admin
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true
                };

                // Blocks until the command exits, so the caller's sequence only moves on after
                // each step is done.
                using (Process proc = Process.Start(psi))
                {
                    proc.WaitForExit();
                    // A non-zero exit code becomes an exception, and LimpiarSpoolerComoAdmin's
                    // catch reports it.
                    if (proc.ExitCode != 0)
                        throw new Exception($"El comando falló: {comando} (ExitCode: {proc.ExitCode})");
                }
            });
        }

        /// <summary>
        /// Prints one customer-release label with fixed sample values on the printer named in the
        /// code, and only if LabelPrinter.CheckPrinter reports it active.
        /// </summary>
        public static void TestPrintLabel()
        {
            string printer = "PRINTERWO"; // Cambia al nombre de tu impresora
            string idOrden_value = "WO00048856";
            string designacion_value = "Clip Part";
            string numeroParte_value = "/0101132556/";
            string fechaFab_value = "2025-09-23";
            string operador_value = "Juan Pérez";
            string fecha_referencia_value = "0021";
            string serial_value = "Q000000028125083277A125083277";
            string cantidadT_value = "500";
            string tt = "B1000399-7";
            string customerReleaseNote_value = "B1000399-23";
            string bin_value = "74";
            string lote_value = "1433500001";
            string barcodeLine_value = "!CKSTR?V40131 WO00048856 KM WH 20250923P684137LF0A Q000000028125083277A125083277 S125083277IIQ016 20250926 !CKEND?";
            string barcode_value = "2025-09-26";
            string barcode_value1 = "C026";
            bool printerActive = LabelPrinter.CheckPrinter(printer);

            if (printerActive)
            {
                LabelPrinter.PrintLabelCutomerRealese(
                    printer,
                    idOrden_value,
                    designacion_value,
                    numeroParte_value,
                    fechaFab_value,
                    operador_value,
                    fecha_referencia_value,
                    serial_value,
                    cantidadT_value,
                    tt,
                    customerReleaseNote_value,
                    bin_value,
                    lote_value,
                    barcodeLine_value,
                    barcode_value, barcode_value1,0,0
                );
            }
        }

        /// <summary>
        /// Sends a GP12 preventive-quality HTML e-mail to one recipient, with the signature image
        /// embedded inline. Send is synchronous, and failures propagate to the caller.
        /// </summary>
        public static void EnviarAlertaGp12(
            string numeroParte,
            int ng, int ok,
            string linea, string area, int estacion,
            DateTime fechaPintado, string hora,
            string operador,
            string destinatario,
            string rutaFirma)

        {
            string smtpServer = "smtp.exmail.qq.com";
            int smtpPort = 587;
            bool enableSSL = true;

            string from = "gp12.pintura@mail.example"; // <-- pon el correo emisor

            string password = "YOUR_SMTP_PASSWORD";     // <-- tu contraseña o contraseña de aplicación

            int total = ng + ok;
            // The rate is OK over total, guarded against division by zero. For example ng 5 and ok
            // 95 give 95 / 100 = 0.95, shown as "95.00%", and ng 0 with ok 0 gives "0.00%".
            double dpr = total > 0 ? (double)ok / total : 0;
            // The invariant culture fixes "." as the decimal separator whatever the machine's
            // locale.
            string dprPercent = (dpr * 100).ToString("0.00", CultureInfo.InvariantCulture) + "%";

            string subject = $"⚠️ PREVENTIVO GP12 — {area} — {numeroParte} | L{linea} Est.{estacion}";
            const string contentId = "firma_id";

            // Built as an interpolated verbatim string, so every CSS brace is doubled; any new
            // style rule must double its braces too, or it will be read as a placeholder.
            string body = $@"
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
          <div class='num' style='color:#d32f2f'>{dprPercent}</div>
        </div>
      </div>
    </div>
    <div class='footer'>
      <p>Best regards,<br>The Quality Team</p>
      <div class='firma'>
          <img src='cid:{contentId}' class='signature-img' alt='Firma' />
      </div>
    </div>
  </div>
</body>
</html>";

            using (MailMessage message = new MailMessage())
            {
                message.From = new MailAddress(from, "GP12 PINTURA");
                message.To.Add(destinatario);
                message.Subject = subject;
                message.Body = body;
                message.IsBodyHtml = true;

                // Creamos un Attachment y le asignamos el Content-ID
                Attachment inlineLogo = new Attachment(rutaFirma);
                // The Content-ID must match the cid: reference in the img tag, so the client shows
                // the signature inside the body rather than as a separate file.
                inlineLogo.ContentId = contentId;
                inlineLogo.ContentDisposition.Inline = true;
                inlineLogo.ContentDisposition.DispositionType = "inline";

                message.Attachments.Add(inlineLogo);
                // Disposing the MailMessage at the end of the outer using also disposes its
                // attachments, which releases the signature file.
                using (SmtpClient client = new SmtpClient(smtpServer, smtpPort))
                {
                    client.EnableSsl = enableSSL;
                    client.Credentials = new NetworkCredential(from, password);
                    client.Send(message);
                }
            }
        }
       

        /// <summary>
        /// If the app was deployed through ClickOnce and an update is available, it installs the
        /// update, restarts the application and exits this process. Any failure is swallowed and
        /// the current version keeps running.
        /// </summary>
        private static void TryUpdate()
        {
            if (ApplicationDeployment.IsNetworkDeployed)
            {
                try
                {
                    ApplicationDeployment deploy = ApplicationDeployment.CurrentDeployment;
                    if (deploy.CheckForUpdate())
                    {
                        deploy.Update();
                        // Restart starts a new instance, and Environment.Exit ends this one at
                        // once so the two do not run together.
                        Application.Restart();
                        Environment.Exit(0);
                    }
                }
                catch (Exception) { /* Si falla, sigues sin actualizar */ }
            }
        }

        /// <summary>
        /// Polls another SQLite database for the newest Result row and writes to the console
        /// whenever its RowID changes.
        /// </summary>
        private static void IniciarMonitoreoResult()
        {
            // Variable para almacenar el último RowID detectado.
            long lastRowID = 0;

            // Crear un temporizador que se dispare cada 100 ms.
            System.Timers.Timer timer = new System.Timers.Timer(100);
            // lastRowID is captured by this lambda and persists between ticks. It starts at 0, so
            // the first successful read reports the existing latest row as new.
            timer.Elapsed += (sender, e) =>
            {
                System.Console.WriteLine("leyendo...");
                try
                {
                    // A new connection is opened on every tick, and the WAL journal mode is set in
                    // the connection string.
                    string connStr = "Data Source=C:\\HighlandPaintedParts\\DB\\DB.db;Version=3;Journal Mode=WAL;";
                    
                    using (SQLiteConnection conn = new SQLiteConnection(connStr))
                    {
                        conn.Open();

                        // Seleccionamos el último registro (aquel de mayor RowID)
                        string query = "SELECT RowID, PLPartNo FROM Result ORDER BY RowID DESC LIMIT 1";
                        using (SQLiteCommand cmd = new SQLiteCommand(query, conn))
                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                // Only the row with the highest RowID is compared, so several rows
                                // added between two ticks are reported as one.
                                long currentRowID = reader.GetInt64(0);
                                string plPartNo = reader.IsDBNull(1) ? "(null)" : reader.GetString(1);

                                // Si el RowID es distinto del último leído, significa que hay un nuevo registro
                                if (currentRowID != lastRowID)
                                {
                                    lastRowID = currentRowID;
                                    System.Console.WriteLine($"Nuevo registro detectado. RowID: {currentRowID}, PLPartNo: {plPartNo}");
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine($"[ERROR] {DateTime.Now}: {ex.Message}");
                }
            };
            // With AutoReset on, the timer keeps firing every 100 ms on thread-pool threads, and a
            // tick can start while a slow query from the previous tick is still running.
            timer.AutoReset = true;
            timer.Enabled = true;

            System.Console.WriteLine("Monitoreo iniciado.");
        }

        /// <summary>
        /// Inserts one test row into the Result table, building PLPartNo from the fixed
        /// alphanumeric prefix followed by the counter.
        /// </summary>
        private static void InsertarRegistroPrueba()
        {
            try
            {
                using (SQLiteConnection conn = new SQLiteConnection(@"Data Source=C:\HighlandPaintedParts\DB\DB.db;Version=3;"))
                {
                    conn.Open();

                    // Formatear contador numérico como 5 dígitos con ceros a la izquierda
                    string noIncrementalStr = contadorNumerico.ToString("D5");

                    // Concatenar la parte alfanumérica con el contador numérico
                    string plPartNo = parteAlfanumerica + noIncrementalStr;

                    // Insertar nuevo registro en la base de datos
                    string insertQuery = @"
                INSERT INTO Result (PLCID, BatchID, Name, CreaterDT, PLPartNo)
                VALUES (1, 'BATCH_TEST', 'TestName', datetime('now'), @plPartNo)";
                    // "D5" pads only shorter numbers: a counter of 42 gives "00042", while the
                    // starting 122057 gives "122057". The counter advances only after a successful
                    // insert and resets on each start.
                    using (SQLiteCommand insertCmd = new SQLiteCommand(insertQuery, conn))
                    {
                        insertCmd.Parameters.AddWithValue("@plPartNo", plPartNo);
                        insertCmd.ExecuteNonQuery();
                        Console.WriteLine("Registro de prueba insertado: " + plPartNo);
                    }

                    // Incrementar contador para siguiente inserción
                    contadorNumerico++;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ERROR INSERTANDO]: " + ex.Message);
            }
        }






        private static List<string> currentDeviceIDs = new List<string>();
        private static List<string> previousDeviceIDs = new List<string>();

        /// <summary>
        /// Handles a WMI device event by rescanning the device list and then comparing it with the
        /// previous scan, in that order.
        /// </summary>
        private static void Watcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            GetConnectedUSBDeviceDetails();
            CompareDevices();
        }

        private static void GetConnectedUSBDeviceDetails()
        {
            // The current list is rebuilt from scratch on every event.
            currentDeviceIDs.Clear();
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity");

            foreach (ManagementObject device in searcher.Get())
            {
                try
                {
                    string deviceId = device["DeviceID"]?.ToString();
                    string description = device["Description"]?.ToString();
                    string pnpDeviceId = device["PNPDeviceID"]?.ToString();

                    // Only entries whose DeviceID contains "USB" (case-sensitive) are recorded.
                    if (deviceId != null && deviceId.Contains("USB"))
                    {
                        Console.WriteLine($"Dispositivo USB encontrado: {description}");
                        Console.WriteLine($"Device ID: {deviceId}");

                        // Guarda el dispositivo actual
                        currentDeviceIDs.Add(deviceId);

                        // Verifica si es el lector específico (Zebra DS2208)
                        if (pnpDeviceId != null && pnpDeviceId.Contains("VID_05E0") && pnpDeviceId.Contains("PID_1200"))
                        {
                            Console.WriteLine("Dispositivo Zebra detectado: " + pnpDeviceId);

                            // Extrae el número de serie del PNPDeviceID
                            if (pnpDeviceId.Contains("S/N:"))
                            {
                                // The serial is everything after the first "S/N:" marker in the
                                // PnP id, and is passed on to TriggerScannerAction.
                                string serialNumber = pnpDeviceId.Split(new string[] { "S/N:" }, StringSplitOptions.None)[1];
                                Console.WriteLine($"Número de serie del dispositivo Zebra: {serialNumber}");

                                // Aquí pongo el evento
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

            // On the first scan the previous list is seeded with the current one, so devices
            // already present are not reported as newly connected.
            if (previousDeviceIDs.Count == 0)
            {
                previousDeviceIDs.AddRange(currentDeviceIDs);
            }
        }

        /// <summary>
        /// Reports only additions. A removed device is not reported; it simply drops out when the
        /// previous list is replaced.
        /// </summary>
        private static void CompareDevices()
        {
            foreach (string deviceId in currentDeviceIDs)
            {
                if (!previousDeviceIDs.Contains(deviceId))
                {
                    Console.WriteLine($"Dispositivo nuevo conectado: {deviceId}");

                    Console.WriteLine($"Dispositivo nuevo detectado: {deviceId}");
                }
            }

            // A copy is stored, so the next Clear of currentDeviceIDs does not empty the baseline.
            previousDeviceIDs = new List<string>(currentDeviceIDs);
        }

        /// <summary>
        /// Writes the serial to the console and then calls StartScan, which writes that scanning is
        /// starting.
        /// </summary>
        private static void TriggerScannerAction(string serialNumber)
        {
            // Mostrar mensaje en la consola
            Console.WriteLine($"Acción disparada para el escáner Zebra con S/N: {serialNumber}");

            StartScan();
          
        }

        private static void StartScan()
        {
            Console.WriteLine("Iniciando escaneo...");
          
        }

        // Parte alfanumérica fija
        private static string parteAlfanumerica = "P1820650-20-B-1TEX";
        // Variable de contador incremental
        private static int contadorNumerico = 122057;

        /// <summary>
        /// Appends the exception's message, stack trace and a separator line to a fixed text log,
        /// creating the folder if needed.
        /// </summary>
        static async Task EscribirLogErrorAsync(Exception ex)
        {
            // Ruta donde guardaremos el archivo log
            string logPath = @"C:\logs\errormain.txt";

            // Obtenemos la ruta de la carpeta donde queremos guardar el archivo
            string directoryPath = Path.GetDirectoryName(logPath);

            try
            {
                // Si la carpeta no existe, la creamos
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                // Imprimir en consola
                Console.WriteLine("Guardando Archivo");

                // Up to three attempts are made; an IOException, such as the file being held by
                // another writer, waits 100 ms before the next try.
                const int reintentos = 3;
                int intento = 0;

                while (intento < reintentos)
                {
                    try
                    {
                        // Abrir el archivo con un FileStream para control de acceso
                        using (FileStream fileStream = new FileStream(logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                        using (StreamWriter writer = new StreamWriter(fileStream))
                        {
                            // Escribimos la excepción y la traza de pila directamente en el archivo
                            await writer.WriteLineAsync($"{DateTime.Now}: {ex.Message}");
                            // A null StackTrace writes an empty line.
                            await writer.WriteLineAsync(ex.StackTrace);
                            await writer.WriteLineAsync(new string('-', 80));
                            // The break sits inside the using blocks, so the writer is flushed and
                            // closed as the loop ends after a successful write.
                            break;
                        }
                    }
                    catch (IOException)
                    {
                        await Task.Delay(100); // Esperar antes de reintentar
                    }
                    // Reached only after a failed attempt. After three IOExceptions the entry is
                    // dropped silently, and any other exception is caught by the outer handler and
                    // written to the console.
                    intento++;
                }
            }
            catch (Exception logEx)
            {
                // Imprimir en consola si hay un error al escribir el log
                Console.WriteLine("Error en la escritura del log: " + logEx.Message);
            }
        }
    }
}
