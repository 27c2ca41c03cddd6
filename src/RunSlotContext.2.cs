/*
 * Defines the per-slot data used when several parts run at once. A role catalog turns a
 * simultaneous-part count into slot roles with a left or right side and a role code. It also
 * resolves a model code into a role plus base model by matching the role code as a suffix. Helpers
 * normalize model codes and device identifiers, compare device ids, and classify input devices by
 * keywords in their text. RunSlotContext holds one slot's model, work order, box counters and cell
 * grid, and ResetBox clears the per-box part of that state between boxes.
 */
using Newtonsoft.Json;
using PdfiumViewer;
using S7.Net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows.Forms;

namespace BelreVex
{
    public sealed class MultiPartRoleDefinition
    {
        public int SlotIndex { get; set; }
        public string RoleCode { get; set; }
        public string SideCode { get; set; }
        public int SideIndex { get; set; }
        /// <summary>
        /// A SideCode of "D" in any case gives "Derecho"; every other value, including null, gives
        /// "Izquierdo".
        /// </summary>
        public string SideDisplayName =>
            string.Equals(SideCode, "D", StringComparison.OrdinalIgnoreCase) ? "Derecho" : "Izquierdo";
        /// <summary>
        /// For slot 3 with side "D" and index 0 this yields "Slot 3 | Derecho 0".
        /// </summary>
        public string DisplayName => $"Slot {SlotIndex} | {SideDisplayName} {SideIndex}";
        public string ShortDisplayName => $"{SideDisplayName} {SideIndex}";
    }

    public sealed class MultiPartInputAssignment
    {
        public int SlotIndex { get; set; }
        public string RoleCode { get; set; }
        public string KeyboardDeviceId { get; set; }
        public string ScannerDeviceId { get; set; }
        public string PlayerAlias { get; set; }
    }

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
                // Scanner takes precedence over keyboard when both flags are set.
                string typeTag = IsScanner ? "SCN" : (IsKeyboard ? "KBD" : "DEV");
                // The label falls back from Name to Description, and then to StableId.
                string label = string.IsNullOrWhiteSpace(Name) ? Description : Name;
                if (string.IsNullOrWhiteSpace(label))
                    label = StableId;
                string shortId = StableId ?? string.Empty;
                // Only the last 8 characters of the id are shown, so "USB#ABCD12345678" becomes
                // "12345678"; a null id shows as empty.
                if (shortId.Length > 8)
                    shortId = shortId.Substring(shortId.Length - 8);
                return $"{typeTag} | {label} | {shortId}";
            }
        }

        public override string ToString()
        {
            return DisplayLabel;
        }
    }

    public static class MultiPartRoleCatalog
    {
        /// <summary>
        /// The count is normalized first, and a result of 1 or less yields no roles. A count of 2
        /// gives I0 in slot 1 and D0 in slot 2. A count of 3 gives I0, I1 and D0 in slots 1 to 3,
        /// and 4 or more adds D1 in slot 4. Slot 2 therefore changes side between a count of 2 and
        /// a count of 3 or more.
        /// </summary>
        public static List<MultiPartRoleDefinition> Build(int partesSimultaneas)
        {
            int normalized = Program.NormalizePartesSimultaneas(partesSimultaneas);
            var roles = new List<MultiPartRoleDefinition>();
            if (normalized <= 1) return roles;

            roles.Add(new MultiPartRoleDefinition
            {
                SlotIndex = 1,
                RoleCode = "NPLI0",
                SideCode = "I",
                SideIndex = 0
            });

            if (normalized == 2)
            {
                roles.Add(new MultiPartRoleDefinition
                {
                    SlotIndex = 2,
                    RoleCode = "NPLD0",
                    SideCode = "D",
                    SideIndex = 0
                });
                return roles;
            }

            roles.Add(new MultiPartRoleDefinition
            {
                SlotIndex = 2,
                RoleCode = "NPLI1",
                SideCode = "I",
                SideIndex = 1
            });
            roles.Add(new MultiPartRoleDefinition
            {
                SlotIndex = 3,
                RoleCode = "NPLD0",
                SideCode = "D",
                SideIndex = 0
            });
            if (normalized >= 4)
            {
                roles.Add(new MultiPartRoleDefinition
                {
                    SlotIndex = 4,
                    RoleCode = "NPLD1",
                    SideCode = "D",
                    SideIndex = 1
                });
            }

            return roles;
        }

        public static MultiPartRoleDefinition GetBySlot(int partesSimultaneas, int slotIndex)
        {
            // The list is rebuilt on every call, and List.Find returns null when no role has that
            // slot.
            return Build(partesSimultaneas).Find(role => role.SlotIndex == slotIndex);
        }

        /// <summary>
        /// The model is normalized first, so "abc123NPLD0$" becomes "ABC123NPLD0". With two parts
        /// this matches NPLD0 and returns base model "ABC123". All role codes are five distinct
        /// characters, so at most one candidate can be a suffix.
        /// </summary>
        public static bool TryResolveRoleFromModel(
            string model,
            int partesSimultaneas,
            out MultiPartRoleDefinition role,
            out string baseModel)
        {
            role = null;
            baseModel = string.Empty;
            string normalized = NormalizeModelCode(model);
            if (string.IsNullOrWhiteSpace(normalized)) return false;

            foreach (var candidate in Build(partesSimultaneas))
            {
                if (!normalized.EndsWith(candidate.RoleCode, StringComparison.OrdinalIgnoreCase))
                    continue;

                string prefix = normalized.Substring(0, normalized.Length - candidate.RoleCode.Length).Trim();
                // A code that is only a role code, with nothing before it, does not resolve.
                if (string.IsNullOrWhiteSpace(prefix))
                    continue;

                role = candidate;
                baseModel = prefix;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Trims, upper-cases and removes one trailing "$", the marker StartupQrPayload appends, so
        /// " abc$ " becomes "ABC".
        /// </summary>
        public static string NormalizeModelCode(string model)
        {
            if (string.IsNullOrWhiteSpace(model)) return string.Empty;
            string normalized = model.Trim().ToUpperInvariant();
            if (normalized.EndsWith("$", StringComparison.Ordinal))
                normalized = normalized.Substring(0, normalized.Length - 1);
            return normalized.Trim();
        }

        public static string NormalizeDeviceId(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            // Backslashes become '#' so that both path styles split the same way.
            string normalized = value.Trim().ToUpperInvariant().Replace('\\', '#');
            string[] compact = normalized.Split(new[] { '#' });
            // With three or more segments only the second and third are kept.
            // "HID\VID_1234&PID_5678\7&ABC" becomes "VID_1234&PID_5678#7&ABC", dropping the bus
            // prefix and any trailing segments.
            if (compact.Length >= 3)
                return compact[1].Trim() + "#" + compact[2].Trim();
            // Two segments are kept together only when the first holds a VID_ part; otherwise the
            // whole normalized string is returned.
            if (compact.Length == 2 && compact[0].Contains("VID_"))
                return compact[0].Trim() + "#" + compact[1].Trim();
            return normalized.Trim();
        }

        /// <summary>
        /// Both ids are normalized, and an empty side never matches.
        /// </summary>
        public static bool DeviceIdsMatch(string left, string right)
        {
            string normalizedLeft = NormalizeDeviceId(left);
            string normalizedRight = NormalizeDeviceId(right);
            if (string.IsNullOrWhiteSpace(normalizedLeft) || string.IsNullOrWhiteSpace(normalizedRight))
                return false;
            if (string.Equals(normalizedLeft, normalizedRight, StringComparison.OrdinalIgnoreCase))
                return true;

            bool leftHavePath = normalizedLeft.IndexOf("VID_", StringComparison.OrdinalIgnoreCase) >= 0;
            bool rightHavePath = normalizedRight.IndexOf("VID_", StringComparison.OrdinalIgnoreCase) >= 0;
            // A suffix match is allowed only when at least one id lacks a VID_ part, and the
            // shorter id must be at least 8 characters. "7&ABC12345" matches
            // "VID_1234&PID_5678#7&ABC12345". Two differing ids that both contain VID_ never
            // match.
            if (!leftHavePath || !rightHavePath)
            {
                return (normalizedLeft.Length >= 8 && normalizedRight.EndsWith(normalizedLeft, StringComparison.OrdinalIgnoreCase))
                    || (normalizedRight.Length >= 8 && normalizedLeft.EndsWith(normalizedRight, StringComparison.OrdinalIgnoreCase));
            }
            return false;
        }

        public static bool IsLikelyScanner(string name, string description, string pnpDeviceId, string pnpClass)
        {
            // Null parts interpolate as empty text. The checks are plain substring tests on the
            // combined upper-cased text, so a keyword anywhere in name, description, id or class
            // counts.
            string haystack = $"{name} {description} {pnpDeviceId} {pnpClass}".ToUpperInvariant();
            return haystack.Contains("ZEBRA")
                || haystack.Contains("SCANNER")
                || haystack.Contains("SCAN")
                || haystack.Contains("BARCODE")
                || haystack.Contains("LECTOR")
                || haystack.Contains("IMAGER")
                || haystack.Contains("VID_05E0");
        }

        public static bool IsLikelyKeyboard(string name, string description, string pnpDeviceId, string pnpClass)
        {
            string haystack = $"{name} {description} {pnpDeviceId} {pnpClass}".ToUpperInvariant();
            // A device can test true both here and as a scanner, and DisplayLabel then shows it as
            // a scanner.
            return haystack.Contains("KEYBOARD")
                || haystack.Contains("TECLADO")
                || string.Equals((pnpClass ?? string.Empty).Trim(), "KEYBOARD", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsLikelyMouse(string name, string description, string pnpDeviceId, string pnpClass)
        {
            // Uses the same combined-text test as the scanner and keyboard checks, with mouse and
            // touchpad keywords.
            string haystack = $"{name} {description} {pnpDeviceId} {pnpClass}".ToUpperInvariant();
            return haystack.Contains("MOUSE")
                || haystack.Contains("RATON")
                || haystack.Contains("TOUCHPAD")
                || string.Equals((pnpClass ?? string.Empty).Trim(), "MOUSE", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Contexto de ejecución por línea/estación (multi-equipo).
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
        public Image Imagen { get; set; }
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
        /// <summary>
        /// Prefers ConfiguredModel and falls back to Modelo. The result is trimmed, upper-cased and
        /// ends with "$", so " abc1 " yields "ABC1$". NormalizeModelCode strips that marker again.
        /// </summary>
        public string StartupQrPayload
        {
            get
            {
                string code = string.IsNullOrWhiteSpace(ConfiguredModel) ? Modelo : ConfiguredModel;
                if (string.IsNullOrWhiteSpace(code)) return string.Empty;
                return $"{code.Trim().ToUpperInvariant()}$";
            }
        }
        public DataTable DtWorkOrder { get; set; }
        public DataTable DtMaterials { get; set; }
        public DataTable DefectosDisponibles { get; set; }
        public Dictionary<int, string> MapaDefectos { get; set; }

        /// <summary>
        /// These lists have private setters and are created once in the constructor. ResetBox
        /// clears them in place, so any outside reference sees the cleared contents.
        /// </summary>
        public List<Registro> RegistrosTemporales { get; private set; }
        public List<MenuOperador.RegistroDefecto> RegistrosDefectos { get; private set; }
        public string LineaPintura { get; set; }
        public string ModeloPintura { get; set; }

        public int Conteo { get; set; }
        public int Filas { get; set; }
        public int Columnas { get; set; }
        /// <summary>
        /// One entry per grid cell, rebuilt by ResetBox to Filas times Columnas zeros.
        /// </summary>
        public List<int> EstadoCeldas { get; set; }

        public int CeldaActual { get; set; }
        public bool Finalizado { get; set; }
        public bool SendDataOk { get; set; }

        /// <summary>
        /// Only the collections are created here; the DataTable properties and Imagen stay null
        /// until assigned.
        /// </summary>
        public RunSlotContext()
        {
            RegistrosTemporales = new List<Registro>();
            RegistrosDefectos = new List<MenuOperador.RegistroDefecto>();
            EstadoCeldas = new List<int>();
            MapaDefectos = new Dictionary<int, string>();
        }

        /// <summary>
        /// The argument is compared as given against four model fields, without case, and null
        /// fields simply do not match.
        /// </summary>
        public bool Matches(string normalizedCode)
        {
            if (string.IsNullOrWhiteSpace(normalizedCode)) return false;
            return string.Equals(Modelo, normalizedCode, StringComparison.OrdinalIgnoreCase)
                || string.Equals(ConfiguredModel, normalizedCode, StringComparison.OrdinalIgnoreCase)
                || string.Equals(ModeloCliente, normalizedCode, StringComparison.OrdinalIgnoreCase)
                || string.Equals(BaseModelo, normalizedCode, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Clears the per-box counters, flags, records and defect map. Model, work order, material
        /// data, CurrentBox and PlannedBoxes are left unchanged.
        /// </summary>
        public void ResetBox()
        {
            Conteo = 0;
            CeldaActual = 0;
            Finalizado = false;
            SendDataOk = false;
            WaitingForBoxScan = false;
            ExpectedBoxScanNumber = 0;
            // The status message survives only while material is blocked, so the blocking reason
            // stays visible across boxes.
            MaterialStatusMessage = MaterialBlocked ? MaterialStatusMessage : string.Empty;
            // Startup validation is cleared too, so each new box starts unvalidated.
            StartupValidated = false;
            RegistrosTemporales.Clear();
            RegistrosDefectos.Clear();
            MapaDefectos.Clear();
            // A new list replaces the old one rather than clearing it, so a caller still holding
            // the previous list keeps its old cell states.
            EstadoCeldas = new List<int>();
            int totalCeldas = Filas * Columnas;
            // A 3 by 4 grid yields 12 zeros, and a zero or negative product leaves the list empty.
            for (int i = 0; i < totalCeldas; i++) EstadoCeldas.Add(0);
        }
    }
}
