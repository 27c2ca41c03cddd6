/*
 * Defines the per-slot data used when several parts run at once on one station, and the rules that
 * tie slots, model codes and input devices together. MultiPartRoleCatalog lays out numbered slots
 * for a given part count. Each slot has a role code that a model code may carry as a suffix, and
 * the catalog resolves a scanned model to its slot and base model. It also normalizes device
 * identifiers and guesses whether a device is a scanner, keyboard or mouse;
 * ConnectedInputDeviceInfo and MultiPartInputAssignment carry that data for pairing devices with
 * slots. RunSlotContext holds one slot's model, work data, box progress and grid cell states, and
 * ResetBox returns it to the start of a new box.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace BelreVex
{
    /// <summary>
    /// One slot in a multi-part layout: its 1-based slot number, the role code used as a model
    /// suffix, its side, and its position on that side.
    /// </summary>
    public sealed class MultiPartRoleDefinition
    {
        public int SlotIndex { get; set; }
        public string RoleCode { get; set; }
        public string SideCode { get; set; }
        public int SideIndex { get; set; }
        /// <summary>
        /// Only "D", in any case, reads as "Derecho"; every other value, null included, reads as
        /// "Izquierdo". For slot 3 with side D and index 0, DisplayName gives "Slot 3 | Derecho 0".
        /// </summary>
        public string SideDisplayName { get { return string.Equals(SideCode, "D", StringComparison.OrdinalIgnoreCase) ? "Derecho" : "Izquierdo"; } }
        public string DisplayName { get { return "Slot " + SlotIndex + " | " + SideDisplayName + " " + SideIndex; } }
        public string ShortDisplayName { get { return SideDisplayName + " " + SideIndex; } }
    }

    /// <summary>
    /// Pairs a slot and role with the keyboard and scanner identifiers and the alias assigned to
    /// it.
    /// </summary>
    public sealed class MultiPartInputAssignment
    {
        public int SlotIndex { get; set; }
        public string RoleCode { get; set; }
        public string KeyboardDeviceId { get; set; }
        public string ScannerDeviceId { get; set; }
        public string PlayerAlias { get; set; }
    }

    /// <summary>
    /// An input device as listed for pairing. IsScanner and IsKeyboard are independent, so both can
    /// be true.
    /// </summary>
    public sealed class ConnectedInputDeviceInfo
    {
        public string StableId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string PnpDeviceId { get; set; }
        public string PnpClass { get; set; }
        public bool IsScanner { get; set; }
        public bool IsKeyboard { get; set; }

        public string DisplayLabel
        {
            get
            {
                // Scanner wins over keyboard when both flags are set. The name falls back to the
                // description and then to StableId. Only the last 8 characters of StableId are
                // shown, so "ROOT#ABCDEFGHIJ" shows "CDEFGHIJ".
                string flag = IsScanner ? "SCN" : IsKeyboard ? "KBD" : "DEV";
                string preferred = string.IsNullOrWhiteSpace(Name) ? Description : Name;
                if (string.IsNullOrWhiteSpace(preferred)) preferred = StableId;
                string shortId = StableId ?? string.Empty;
                if (shortId.Length > 8) shortId = shortId.Substring(shortId.Length - 8);
                return flag + " | " + preferred + " | " + shortId;
            }
        }

        /// <summary>
        /// Windows Forms list controls show this label as the item text when they fall back to
        /// ToString.
        /// </summary>
        public override string ToString() { return DisplayLabel; }
    }

    public static class MultiPartRoleCatalog
    {
        /// <summary>
        /// Returns an empty list for one part or fewer. Two parts give left 0 and right 0; three
        /// give left 0, left 1 and right 0; four or more add right 1, so there are at most four
        /// roles. Left roles always take the lower slot numbers.
        /// </summary>
        public static List<MultiPartRoleDefinition> Build(int partesSimultaneas)
        {
            int partes = Program.NormalizePartesSimultaneas(partesSimultaneas);
            List<MultiPartRoleDefinition> roles = new List<MultiPartRoleDefinition>();
            if (partes <= 1) return roles;

            roles.Add(new MultiPartRoleDefinition { SlotIndex = 1, RoleCode = "NPLI0", SideCode = "I", SideIndex = 0 });

            if (partes == 2)
            {
                roles.Add(new MultiPartRoleDefinition { SlotIndex = 2, RoleCode = "NPLD0", SideCode = "D", SideIndex = 0 });
                return roles;
            }

            roles.Add(new MultiPartRoleDefinition { SlotIndex = 2, RoleCode = "NPLI1", SideCode = "I", SideIndex = 1 });
            roles.Add(new MultiPartRoleDefinition { SlotIndex = 3, RoleCode = "NPLD0", SideCode = "D", SideIndex = 0 });
            if (partes >= 4)
            {
                roles.Add(new MultiPartRoleDefinition { SlotIndex = 4, RoleCode = "NPLD1", SideCode = "D", SideIndex = 1 });
            }
            return roles;
        }

        public static MultiPartRoleDefinition GetBySlot(int partesSimultaneas, int slotIndex)
        {
            // Rebuilds the catalog on each call and returns null when no role has that slot
            // number, for example slot 3 with two parts.
            return Build(partesSimultaneas).Find(role => role.SlotIndex == slotIndex);
        }

        public static bool TryResolveRoleFromModel(string model, int partesSimultaneas, out MultiPartRoleDefinition role, out string baseModel)
        {
            role = null;
            baseModel = string.Empty;
            string normalizedModel = NormalizeModelCode(model);
            if (string.IsNullOrWhiteSpace(normalizedModel)) return false;

            // Only the roles for the given part count are tried, so with two parts a model ending
            // in NPLI1 resolves to nothing.
            List<MultiPartRoleDefinition> candidates = Build(partesSimultaneas);
            foreach (MultiPartRoleDefinition candidate in candidates)
            {
                // Example with three parts: "abc123NPLD0$" normalizes to "ABC123NPLD0", ends with
                // NPLD0, and resolves to slot 3 with base model "ABC123".
                if (!normalizedModel.EndsWith(candidate.RoleCode, StringComparison.OrdinalIgnoreCase)) continue;
                string candidateBaseModel = normalizedModel.Substring(0, normalizedModel.Length - candidate.RoleCode.Length).Trim();
                // A model that consists only of a role code has no base model, so it is not
                // treated as a match.
                if (string.IsNullOrWhiteSpace(candidateBaseModel)) continue;
                role = candidate;
                baseModel = candidateBaseModel;
                return true;
            }
            return false;
        }

        public static string NormalizeModelCode(string model)
        {
            if (string.IsNullOrWhiteSpace(model)) return string.Empty;
            string normalized = model.Trim().ToUpperInvariant();
            // Removes one trailing "$", the suffix StartupQrPayload appends, so " abc$ " becomes
            // "ABC".
            if (normalized.EndsWith("$", StringComparison.Ordinal))
                normalized = normalized.Substring(0, normalized.Length - 1);
            return normalized.Trim();
        }

        public static string NormalizeDeviceId(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            // Backslash and '#' separators are treated alike. With three or more segments the
            // second and third are kept, so "HID\VID_AAAA&PID_BBBB\7&XYZ&0" becomes
            // "VID_AAAA&PID_BBBB#7&XYZ&0". Two segments are kept only when the first contains
            // VID_; anything else is returned whole after uppercasing.
            string normalized = value.Trim().ToUpperInvariant().Replace('\\', '#');
            string[] parts = normalized.Split('#');
            if (parts.Length >= 3) return parts[1].Trim() + "#" + parts[2].Trim();
            if (parts.Length == 2 && parts[0].Contains("VID_")) return parts[0].Trim() + "#" + parts[1].Trim();
            return normalized.Trim();
        }

        public static bool DeviceIdsMatch(string left, string right)
        {
            string a = NormalizeDeviceId(left);
            string b = NormalizeDeviceId(right);
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
            // Identifiers that are equal after normalization match. Otherwise, when at least one
            // lacks VID_, they match if one ends with the other and that shorter one has at least
            // 8 characters. Two identifiers that both contain VID_ must match exactly.
            if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) return true;

            bool aContainsVidPid = a.IndexOf("VID_", StringComparison.OrdinalIgnoreCase) >= 0;
            bool bContainsVidPid = b.IndexOf("VID_", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!aContainsVidPid || !bContainsVidPid)
            {
                if (a.Length >= 8 && b.EndsWith(a, StringComparison.OrdinalIgnoreCase)) return true;
                if (b.Length >= 8 && a.EndsWith(b, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        public static bool IsLikelyScanner(string name, string description, string pnpDeviceId, string pnpClass)
        {
            // The keyword tests run over the name, description, device id and class joined and
            // uppercased, so a hit in any one of them counts.
            string all = ((name ?? string.Empty) + " " + (description ?? string.Empty) + " " + (pnpDeviceId ?? string.Empty) + " " + (pnpClass ?? string.Empty)).ToUpperInvariant();
            return all.Contains("ZEBRA") || all.Contains("SCANNER") || all.Contains("SCAN") || all.Contains("BARCODE") || all.Contains("LECTOR") || all.Contains("IMAGER") || all.Contains("VID_05E0");
        }

        public static bool IsLikelyKeyboard(string name, string description, string pnpDeviceId, string pnpClass)
        {
            string all = ((name ?? string.Empty) + " " + (description ?? string.Empty) + " " + (pnpDeviceId ?? string.Empty) + " " + (pnpClass ?? string.Empty)).ToUpperInvariant();
            // The keyboard test also accepts a device whose class alone equals Keyboard, ignoring
            // case.
            return all.Contains("KEYBOARD") || all.Contains("TECLADO") || string.Equals((pnpClass ?? string.Empty).Trim(), "KEYBOARD", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsLikelyMouse(string name, string description, string pnpDeviceId, string pnpClass)
        {
            string all = ((name ?? string.Empty) + " " + (description ?? string.Empty) + " " + (pnpDeviceId ?? string.Empty) + " " + (pnpClass ?? string.Empty)).ToUpperInvariant();
            // Uses the same keyword approach for mice and also accepts the Mouse class name on its
            // own.
            return all.Contains("MOUSE") || all.Contains("RATON") || all.Contains("TOUCHPAD") || string.Equals((pnpClass ?? string.Empty).Trim(), "MOUSE", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Run state for one slot: its model identifiers, work order and materials tables, box and
    /// material status, defect data, and the grid of cell states for the current box.
    /// </summary>
    public class RunSlotContext
    {
        public int SlotIndex { get; set; }
        public string Modelo { get; set; }
        public string ConfiguredModel { get; set; }
        public string ModeloCliente { get; set; }
        public string Area { get; set; }
        public string Descripcion { get; set; }
        public int Snp { get; set; }
        public string WO { get; set; }
        public string Lote { get; set; }
        public int Jph { get; set; }
        public string PrinterName { get; set; }
        public string SinglePrinterName { get; set; }
        public System.Drawing.Image Imagen { get; set; }
        public int MultiSlot { get; set; }
        public string BaseModelo { get; set; }
        public string RoleCode { get; set; }
        public string LogicalSide { get; set; }
        public int LogicalIndex { get; set; }
        public string EspacioPareado { get; set; }
        public string KeyboardDeviceId { get; set; }
        public string ScannerDeviceId { get; set; }
        public string PlayerAlias { get; set; }
        public string EstacionLogica { get; set; }
        public bool StartupValidated { get; set; }

        public string LabelSingle { get; set; }

        public string Ran { get; set; }
        public bool WaitingForBoxScan { get; set; }
        public bool MaterialBlocked { get; set; }
        public string MaterialStatusMessage { get; set; }
        public int CurrentBox { get; set; }
        public int PlannedBoxes { get; set; }
        public int ExpectedBoxScanNumber { get; set; }
        public DateTime LastMaterialCheck { get; set; }
        public bool UsesInspectionFlow { get; set; }
        public bool UsesPaintInspection { get; set; }
        public DataTable DefectosDisponibles { get; set; }
        public Dictionary<int, string> MapaDefectos { get; set; }
        public string LineaPintura { get; set; }
        public string ModeloPintura { get; set; }
        public string StartupQrPayload
        {
            get
            {
                // ConfiguredModel takes precedence over Modelo. The payload is the trimmed,
                // uppercased model plus "$", so "abc" gives "ABC$", which NormalizeModelCode turns
                // back into "ABC".
                string model = string.IsNullOrWhiteSpace(ConfiguredModel) ? Modelo : ConfiguredModel;
                if (string.IsNullOrWhiteSpace(model)) return string.Empty;
                return model.Trim().ToUpperInvariant() + "$";
            }
        }

        public DataTable DtWorkOrder { get; set; }
        public DataTable DtMaterials { get; set; }

        public List<Registro> RegistrosTemporales { get; private set; }
        public List<RegistroDefecto> RegistrosDefectos { get; private set; }

        public int Conteo { get; set; }
        public int Filas { get; set; }
        public int Columnas { get; set; }
        public List<int> EstadoCeldas { get; set; }
        public int CeldaActual { get; set; }
        public bool Finalizado { get; set; }
        public bool SendDataOk { get; set; }

        public RunSlotContext()
        {
            // The record lists are created here and afterwards only cleared, since their setters
            // are private.
            RegistrosTemporales = new List<Registro>();
            RegistrosDefectos = new List<RegistroDefecto>();
            EstadoCeldas = new List<int>();
            MapaDefectos = new Dictionary<int, string>();
        }

        public bool Matches(string normalizedCode)
        {
            if (string.IsNullOrWhiteSpace(normalizedCode)) return false;
            // Compares the code with four model identifiers, ignoring case. Identifiers left null
            // simply don't match, and a blank code never matches.
            return string.Equals(Modelo, normalizedCode, StringComparison.OrdinalIgnoreCase)
                || string.Equals(ConfiguredModel, normalizedCode, StringComparison.OrdinalIgnoreCase)
                || string.Equals(ModeloCliente, normalizedCode, StringComparison.OrdinalIgnoreCase)
                || string.Equals(BaseModelo, normalizedCode, StringComparison.OrdinalIgnoreCase);
        }

        public void ResetBox()
        {
            Conteo = 0;
            CeldaActual = 0;
            Finalizado = false;
            SendDataOk = false;
            WaitingForBoxScan = false;
            ExpectedBoxScanNumber = 0;
            // The material message survives a reset only while the slot is blocked, so the reason
            // for the block stays available.
            MaterialStatusMessage = MaterialBlocked ? MaterialStatusMessage : string.Empty;
            StartupValidated = false;
            RegistrosTemporales.Clear();
            RegistrosDefectos.Clear();
            MapaDefectos.Clear();
            // A new list replaces the old one rather than clearing it, so a reference taken before
            // the reset keeps the old states. The new list gets one 0 per cell, Filas times
            // Columnas, so 3 rows by 4 columns give 12 entries. Filas and Columnas must be set
            // first, and a product of zero leaves the list empty.
            EstadoCeldas = new List<int>();
            int totalCells = Filas * Columnas;
            for (int i = 0; i < totalCells; i++)
                EstadoCeldas.Add(0);
        }
    }
}
