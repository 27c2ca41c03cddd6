/*
 * Carries the result of one Zebra printer check: name, endpoint, the online, ribbon, paper and
 * pause flags, raw and readable status text, a debug log and the check time.
 */
using System;
using System.Windows.Forms;

namespace BelreVex.ZebraMonitor
{
    public sealed class ZebraPrinterStatus
    {
        public string PrinterName { get; set; }
        public string Endpoint { get; set; }
        public bool IsOnline { get; set; }
        public bool IsRibbonOut { get; set; }
        public bool IsPaperOut { get; set; }
        public bool IsPaused { get; set; }
        public string RawStatus { get; set; }
        public string Message { get; set; }
        public string DebugLog { get; set; }
        public DateTime CheckedAt { get; set; }

        /// <summary>
        /// A null name becomes empty and a null message becomes "Sin conexion". CheckedAt is set to
        /// local time, and every other field keeps its default.
        /// </summary>
        public static ZebraPrinterStatus Offline(string printerName, string message)
        {
            return new ZebraPrinterStatus
            {
                PrinterName = printerName ?? string.Empty,
                IsOnline = false,
                Message = message ?? "Sin conexion",
                CheckedAt = DateTime.Now
            };
        }
    }
}
