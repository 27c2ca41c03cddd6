/*
 * Holds shared state, small data types and Win32 Raw Input layouts for MenuOperador, together with
 * QaDefectScanForm, a blocking modal for recording a QA defect. The modal builds one QR tile per
 * defect name from a DataTable and accepts only a scan whose text matches a tile. Once shown, it
 * registers for keyboard Raw Input, and WndProc notes which device sent the latest keystrokes and
 * when. On Enter, the scan box first checks that this device is the configured QA scanner and was
 * seen within 5 s, then TrySelect matches the text against the tiles' Tags. The form refuses to
 * close until a match has been accepted, and it scrolls its tile list back and forth when the list
 * overflows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;
using System.Timers;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using Timer = System.Windows.Forms.Timer;
using System.Linq;
using QRCoder;
using System.Security.Cryptography;
using AForge.Video.DirectShow;
using AForge.Video;
using static BelreVex.Classes_Conexion.ClsUtilidadesCierre;
using static BelreVex.Classes_Conexion.ClsConexion1;
using static BelreVex.Classes_Conexion.ClsPantallaConexion;
using static BelreVex.Classes_Conexion.ClsTurnoAlarma;
using System.ServiceProcess;
using static BelreVex.Classes_Conexion.ClsConexion2;
using System.Management;
using Microsoft.Win32;
using static BelreVex.Classes_Conexion.ClsProductividad;
using System.Diagnostics.Eventing.Reader;
using BelreVex.Classes_Conexion;
using BelreVex.Forms_Menu_Sistema;
using BelreVex.Class_ProcessCode;
using BelreVex.Forms_Centrales_Modales;
using BelreVex.Class_Mysql;
using BelreVex.Classes_Modelo_labels;
using BelreVex.Classes_Conexion_labels;

namespace BelreVex
{
    public partial class MenuOperador : BaseScaledForm
    {
        /// <summary>
        /// Static, so this timer and the fields below are shared by every MenuOperador instance.
        /// </summary>
        private static System.Timers.Timer _timer = new System.Timers.Timer(180000); // 180s = 3 min
        private static List<int> idsInsertados = new List<int>();
        private static string ultimoEstado = "";
        private static int ultimoSerial = 0;

        private static int? boxCache = null;
        private sealed class PrinterSingleLiveLabel
        {
            public string State { get; set; }
            public DateTime ScanEnabledAt { get; set; }
            public string Parametro { get; set; }
            public int CeldaIndex { get; set; }
        }
        private class QAFlowTemp
        {
            public string Etiqueta { get; set; }
            public string Parametro { get; set; }
            public int CeldaIndex { get; set; }
        }


        /// <summary>
        /// Date and time are held as separate strings, not as DateTime values.
        /// </summary>
        public class RegistroDefecto
        {
            public int Id { get; set; }
            public string NumSerie { get; set; }
            public string Fecha { get; set; }
            public string Hora { get; set; }
            public string Defecto { get; set; }
            public string LineaPintura { get; set; }
        }
        /// <summary>
        /// Colours for dropdown menus drawn by a professional renderer. Selected and pressed items
        /// use one colour for every gradient stop, so they render flat, and borders and separators
        /// share a single colour.
        /// </summary>
        private sealed class FooterMenuColorTable : ProfessionalColorTable
        {
            public override Color ToolStripDropDownBackground => Color.FromArgb(18, 52, 74);
            public override Color ImageMarginGradientBegin => Color.FromArgb(13, 43, 61);
            public override Color ImageMarginGradientMiddle => Color.FromArgb(13, 43, 61);
            public override Color ImageMarginGradientEnd => Color.FromArgb(13, 43, 61);
            public override Color MenuBorder => Color.FromArgb(124, 199, 227);
            public override Color MenuItemBorder => Color.FromArgb(124, 199, 227);
            public override Color MenuItemSelected => Color.FromArgb(31, 108, 149);
            public override Color MenuItemSelectedGradientBegin => Color.FromArgb(31, 108, 149);
            public override Color MenuItemSelectedGradientEnd => Color.FromArgb(31, 108, 149);
            public override Color MenuItemPressedGradientBegin => Color.FromArgb(13, 43, 61);
            public override Color MenuItemPressedGradientMiddle => Color.FromArgb(13, 43, 61);
            public override Color MenuItemPressedGradientEnd => Color.FromArgb(13, 43, 61);
            public override Color SeparatorDark => Color.FromArgb(124, 199, 227);
            public override Color SeparatorLight => Color.FromArgb(124, 199, 227);
        }

        /// <summary>
        /// This RAWINPUT declares only the keyboard member of the Win32 union; the sequential
        /// layout and IntPtr fields make its size follow the process bitness.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RAWINPUT
        {
            public RAWINPUTHEADER header;
            public RAWKEYBOARD keyboard;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RAWINPUTDEVICE
        {
            public ushort usUsagePage;
            public ushort usUsage;
            public uint dwFlags;
            public IntPtr hwndTarget;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RAWINPUTHEADER
        {
            public uint dwType;
            public uint dwSize;
            public IntPtr hDevice;
            public IntPtr wParam;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RAWKEYBOARD
        {
            public ushort MakeCode;
            public ushort Flags;
            public ushort Reserved;
            public ushort VKey;
            public uint Message;
            public uint ExtraInformation;
        }
    }
    /// <summary>
    /// Full-size borderless modal that closes only when a scan from the allowed scanner matches a
    /// listed defect; the chosen name is then read from SelectedDefect.
    /// </summary>
    public sealed class QaDefectScanForm : Form
    {
        private readonly FlowLayoutPanel _list;
        private readonly TextBox _scanBox;
        private readonly Label _status;
        private readonly Timer _scrollTimer;
        private int _scrollDirection = 1;
        /// <summary>
        /// Normalized the same way as device ids read from Raw Input so the two compare directly;
        /// blank disables the device check.
        /// </summary>
        private readonly string _qaScannerDeviceId;
        /// <summary>
        /// Device id and UTC time of the most recent WM_INPUT, read by CurrentInputIsQaScanner.
        /// </summary>
        private string _lastRawInputDeviceId = string.Empty;
        private DateTime _lastRawInputSeenUtc = DateTime.MinValue;
        private const int RID_INPUT = 0x10000003;
        private const uint RIDI_DEVICENAME = 0x20000007;

        [StructLayout(LayoutKind.Sequential)]
        private struct RAWINPUTDEVICE
        {
            public ushort usUsagePage;
            public ushort usUsage;
            public uint dwFlags;
            public IntPtr hwndTarget;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RAWINPUTHEADER
        {
            public uint dwType;
            public uint dwSize;
            public IntPtr hDevice;
            public IntPtr wParam;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RAWKEYBOARD
        {
            public ushort MakeCode;
            public ushort Flags;
            public ushort Reserved;
            public ushort VKey;
            public uint Message;
            public uint ExtraInformation;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RAWINPUT
        {
            public RAWINPUTHEADER header;
            public RAWKEYBOARD keyboard;
        }

        [DllImport("User32.dll")]
        private static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] pRawInputDevices, uint uiNumDevices, uint cbSize);

        [DllImport("User32.dll")]
        private static extern uint GetRawInputData(IntPtr hRawInput, uint uiCommand, IntPtr pData, ref uint pcbSize, int cbSizeHeader);

        [DllImport("User32.dll")]
        private static extern uint GetRawInputDeviceInfo(IntPtr hDevice, uint uiCommand, System.Text.StringBuilder pData, ref uint pcbSize);

        /// <summary>
        /// Set to the matching tile's Tag, so the text and casing come from the defect table, not
        /// from the scan.
        /// </summary>
        public string SelectedDefect { get; private set; }
        /// <summary>
        /// Read by OnFormClosing; until TrySelect sets it, every close request is cancelled.
        /// </summary>
        private bool _defectAccepted;

        public QaDefectScanForm(DataTable defects, string qaScannerDeviceId)
        {
            _qaScannerDeviceId = MultiPartRoleCatalog.NormalizeDeviceId(qaScannerDeviceId);
            Text = "Defecto QA";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.None;
            MinimizeBox = false;
            MaximizeBox = false;
            ControlBox = false;
            ShowInTaskbar = false;
            KeyPreview = true;
            BackColor = Color.FromArgb(14, 24, 34);
            // The form takes 86% of the screen's working area with a floor of 980×680; a 1920×1040
            // area gives 1651×894.
            var work = Screen.FromControl(this).WorkingArea;
            Size = new Size(Math.Max(980, (int)(work.Width * 0.86)), Math.Max(680, (int)(work.Height * 0.86)));

            var header = new Panel { Dock = DockStyle.Top, Height = 112, BackColor = Color.FromArgb(15, 70, 96) };
            Controls.Add(header);
            // Width already holds the size set above, so the label widths below depend on that
            // order.
            var title = new Label
            {
                Text = "QA NG - Escanee el defecto",
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Font = new Font("Microsoft Sans Serif", 28f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Location = new Point(28, 14),
                Size = new Size(Width - 56, 44),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            header.Controls.Add(title);
            var subtitle = new Label
            {
                Text = "Este paso es obligatorio. El modal se cierra solo al escanear un defecto valido.",
                ForeColor = Color.FromArgb(220, 240, 246),
                BackColor = Color.Transparent,
                Font = new Font("Microsoft Sans Serif", 14f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Location = new Point(30, 64),
                Size = new Size(Width - 60, 28),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            header.Controls.Add(subtitle);

            var scanPanel = new Panel { Dock = DockStyle.Top, Height = 84, BackColor = Color.FromArgb(22, 40, 56) };
            Controls.Add(scanPanel);
            // Docking is laid out from the back of the z-order to the front, so bringing this
            // panel forward places it under the header; _list is brought forward last and fills
            // what remains.
            scanPanel.BringToFront();
            var scannerLabel = new Label
            {
                Text = "Scanner QA",
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Font = new Font("Microsoft Sans Serif", 14f, FontStyle.Bold),
                Location = new Point(30, 23),
                Size = new Size(150, 34)
            };
            scanPanel.Controls.Add(scannerLabel);
            _scanBox = new TextBox
            {
                Location = new Point(186, 20),
                Size = new Size(430, 40),
                Font = new Font("Microsoft Sans Serif", 20f, FontStyle.Bold),
                BorderStyle = BorderStyle.FixedSingle
            };
            _scanBox.KeyDown += ScanBox_KeyDown;
            scanPanel.Controls.Add(_scanBox);
            _status = new Label
            {
                Text = "Escanee el QR mostrado en la tarjeta del defecto.",
                ForeColor = Color.FromArgb(255, 232, 155),
                BackColor = Color.Transparent,
                Font = new Font("Microsoft Sans Serif", 13f, FontStyle.Bold),
                Location = new Point(636, 22),
                Size = new Size(Width - 666, 36),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            scanPanel.Controls.Add(_status);

            _list = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                WrapContents = true,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(24),
                BackColor = Color.FromArgb(18, 28, 38)
            };
            Controls.Add(_list);
            _list.BringToFront();

            // Tiles are added before the form is shown; whether to auto-scroll is decided in
            // Shown, once the layout sizes are real.
            LoadDefects(defects);
            _scrollTimer = new Timer { Interval = 90 };
            _scrollTimer.Tick += ScrollTimer_Tick;
            // Registration needs the window handle, so it waits for Shown. If it fails the modal
            // still opens, but with a scanner configured no device id is ever recorded and every
            // scan is refused.
            Shown += (s, e) =>
            {
                try { RegisterKeyboardDevices(); }
                catch (Exception ex) { Console.WriteLine("No se pudo registrar Raw Input en modal QA: " + ex.Message); }
                _scanBox.Focus();
                if (_list.DisplayRectangle.Height > _list.ClientSize.Height)
                    _scrollTimer.Start();
            };
        }
        /// <summary>
        /// This catches every close that reaches the form, including Close() from code, until a
        /// defect has been accepted.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!_defectAccepted)
            {
                e.Cancel = true;
                _status.Text = "Debe escanear un defecto valido para continuar.";
                _status.ForeColor = Color.FromArgb(255, 180, 120);
                _scanBox.Focus();
                _scanBox.SelectAll();
                return;
            }
            base.OnFormClosing(e);
        }
        /// <summary>
        /// The scroll timer is stopped and disposed here because the form owns it.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _scrollTimer.Stop();
            _scrollTimer.Dispose();
            base.OnClosed(e);
        }
        /// <summary>
        /// The device id is the serial part of the device path when one is found, otherwise the
        /// whole path. Both are normalized like the configured id. Calling base.WndProc afterwards
        /// lets the keystrokes still reach the scan box.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            const int WM_INPUT = 0x00FF;
            if (m.Msg == WM_INPUT)
            {
                IntPtr hDevice = GetDeviceHandleFromRawInput(m.LParam);
                if (hDevice != IntPtr.Zero)
                {
                    string devicePath = GetDeviceName(hDevice);
                    string serial = GetSerialFromDevicePath(devicePath);
                    _lastRawInputDeviceId = MultiPartRoleCatalog.NormalizeDeviceId(string.IsNullOrWhiteSpace(serial) ? devicePath : serial);
                    _lastRawInputSeenUtc = DateTime.UtcNow;
                }
            }
            base.WndProc(ref m);
        }
        /// <summary>
        /// Escape and Alt+F4 are swallowed; returning true marks the keys handled, so no close is
        /// attempted.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape || keyData == (Keys.F4 | Keys.Alt))
            {
                _status.Text = "No se puede cerrar sin defecto. Escanee un QR valido.";
                _status.ForeColor = Color.FromArgb(255, 180, 120);
                _scanBox.Focus();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Uses the NombreDefecto column when present, otherwise joins every cell of the row with
        /// spaces. Blank names are skipped; duplicate names give duplicate tiles, and TrySelect
        /// accepts the first one.
        /// </summary>
        private void LoadDefects(DataTable defects)
        {
            if (defects == null) return;
            foreach (DataRow row in defects.Rows)
            {
                var name = defects.Columns.Contains("NombreDefecto")
                    ? Convert.ToString(row["NombreDefecto"])
                    : string.Join(" ", row.ItemArray.Select(x => Convert.ToString(x)));
                if (string.IsNullOrWhiteSpace(name)) continue;
                _list.Controls.Add(CreateDefectTile(name.Trim()));
            }
        }

        /// <summary>
        /// The tile's Tag holds the bare name that TrySelect compares; the QR and footer carry it
        /// with the "DEF:" prefix that TrySelect strips.
        /// </summary>
        private Control CreateDefectTile(string defectName)
        {
            var tile = new Panel
            {
                Size = new Size(230, 286),
                Margin = new Padding(12),
                BackColor = Color.FromArgb(34, 52, 66),
                Tag = defectName
            };
            var header = new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(tile.Width, 46),
                BackColor = Color.FromArgb(11, 118, 156)
            };
            tile.Controls.Add(header);
            var title = new Label
            {
                Text = defectName,
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Microsoft Sans Serif", 11f, FontStyle.Bold),
                Location = new Point(8, 5),
                Size = new Size(tile.Width - 16, 36)
            };
            header.Controls.Add(title);
            var qr = new PictureBox
            {
                Image = GenerateQr("DEF:" + defectName, tile.BackColor),
                SizeMode = PictureBoxSizeMode.Zoom,
                Location = new Point(32, 60),
                Size = new Size(166, 166),
                BackColor = tile.BackColor
            };
            tile.Controls.Add(qr);
            var footer = new Label
            {
                Text = "DEF:" + defectName,
                ForeColor = Color.FromArgb(218, 236, 242),
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Microsoft Sans Serif", 9f, FontStyle.Bold),
                Location = new Point(10, 236),
                Size = new Size(tile.Width - 20, 40)
            };
            tile.Controls.Add(footer);
            return tile;
        }

        /// <summary>
        /// QR at error-correction level Q, 8 pixels per module and with a quiet zone. The modules
        /// are drawn white on the tile colour, the inverse of the usual dark-on-light.
        /// </summary>
        private Image GenerateQr(string payload, Color backgroundColor)
        {
            using (var generator = new QRCoder.QRCodeGenerator())
            using (var data = generator.CreateQrCode(payload, QRCoder.QRCodeGenerator.ECCLevel.Q))
            using (var qr = new QRCoder.QRCode(data))
            {
                return qr.GetGraphic(8, Color.White, backgroundColor, true);
            }
        }

        private void ScanBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter triggers a check; suppressing the key press keeps it from reaching the
            // text box.
            if (e.KeyCode != Keys.Return) return;
            e.SuppressKeyPress = true;
            // A scan from the wrong device is refused with the text left selected, so the next
            // scan replaces it.
            if (!CurrentInputIsQaScanner())
            {
                _status.Text = "Defecto bloqueado: use el scanner QA configurado.";
                _status.ForeColor = Color.FromArgb(255, 180, 120);
                _scanBox.SelectAll();
                return;
            }
            TrySelect(_scanBox.Text);
        }

        /// <summary>
        /// Any device is accepted when no scanner is configured. Otherwise the last Raw Input must
        /// match the configured id, ignoring case, and be at most 5 s old; input seen 6 s earlier
        /// is refused.
        /// </summary>
        private bool CurrentInputIsQaScanner()
        {
            if (string.IsNullOrWhiteSpace(_qaScannerDeviceId)) return true;
            if (string.IsNullOrWhiteSpace(_lastRawInputDeviceId)) return false;
            if ((DateTime.UtcNow - _lastRawInputSeenUtc).TotalSeconds > 5) return false;
            return string.Equals(_lastRawInputDeviceId, _qaScannerDeviceId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Moves 3 px per 90 ms tick and reverses at each end. With a 1200 px display and an 800 px
        /// client area, maxOffset is 400; from 399 the next step is clamped to 400 and the
        /// direction flips to up. AutoScrollPosition reads back negative, hence the negation.
        /// </summary>
        private void ScrollTimer_Tick(object sender, EventArgs e)
        {
            if (_list.DisplayRectangle.Height <= _list.ClientSize.Height) return;
            int maxOffset = Math.Max(0, _list.DisplayRectangle.Height - _list.ClientSize.Height);
            int current = -_list.AutoScrollPosition.Y;
            int next = current + (_scrollDirection * 3);
            if (next >= maxOffset) { next = maxOffset; _scrollDirection = -1; }
            else if (next <= 0) { next = 0; _scrollDirection = 1; }
            _list.AutoScrollPosition = new Point(0, next);
        }
        /// <summary>
        /// Usage page 1 with usage 6 is the HID generic keyboard. With no flags set, input arrives
        /// only while this window is in the foreground.
        /// </summary>
        private void RegisterKeyboardDevices()
        {
            var devices = new[]
            {
                new RAWINPUTDEVICE
                {
                    usUsagePage = 0x01,
                    usUsage = 0x06,
                    dwFlags = 0,
                    hwndTarget = this.Handle
                }
            };
            if (!RegisterRawInputDevices(devices, (uint)devices.Length, (uint)Marshal.SizeOf(typeof(RAWINPUTDEVICE))))
                throw new Exception("No se pudo registrar Raw Input");
        }
        /// <summary>
        /// Uses the two-call pattern: the first call with a null buffer reports the size, and the
        /// second fills the buffer. A size mismatch returns zero, which WndProc skips. Only the
        /// header's device handle is read, and the buffer is freed in every case.
        /// </summary>
        private IntPtr GetDeviceHandleFromRawInput(IntPtr lParam)
        {
            uint dwSize = 0;
            GetRawInputData(lParam, RID_INPUT, IntPtr.Zero, ref dwSize, Marshal.SizeOf(typeof(RAWINPUTHEADER)));
            IntPtr buffer = Marshal.AllocHGlobal((int)dwSize);
            try
            {
                if (GetRawInputData(lParam, RID_INPUT, buffer, ref dwSize, Marshal.SizeOf(typeof(RAWINPUTHEADER))) != dwSize)
                    return IntPtr.Zero;
                RAWINPUT raw = Marshal.PtrToStructure<RAWINPUT>(buffer);
                return raw.header.hDevice;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        /// <summary>
        /// The buffer holds 256 characters, and the size is passed in characters for
        /// RIDI_DEVICENAME.
        /// </summary>
        private string GetDeviceName(IntPtr deviceHandle)
        {
            var nameBuilder = new System.Text.StringBuilder(256);
            uint size = (uint)nameBuilder.Capacity;
            GetRawInputDeviceInfo(deviceHandle, RIDI_DEVICENAME, nameBuilder, ref size);
            return nameBuilder.ToString();
        }
        /// <summary>
        /// Returns the second and third '#'-separated segments rejoined. For
        /// "\\?\HID#VID_1234&amp;PID_5678#7&amp;ab&amp;0&amp;0000#{guid}" this gives
        /// "VID_1234&amp;PID_5678#7&amp;ab&amp;0&amp;0000"; with fewer than three segments it
        /// returns empty, and the caller falls back to the full path.
        /// </summary>
        private string GetSerialFromDevicePath(string devicePath)
        {
            var parts = (devicePath ?? string.Empty).Split('#');
            if (parts.Length >= 3) return parts[1] + "#" + parts[2];
            return string.Empty;
        }

        /// <summary>
        /// Trims the input, strips an optional "DEF:" prefix in any case, trims again and compares
        /// the rest with each tile's Tag, ignoring case. For example, " def: Scratch " becomes
        /// "Scratch" and matches a tile tagged "SCRATCH".
        /// </summary>
        private void TrySelect(string raw)
        {
            string normalized = (raw ?? string.Empty).Trim();
            if (normalized.StartsWith("DEF:", StringComparison.OrdinalIgnoreCase))
                normalized = normalized.Substring(4).Trim();
            foreach (Control ctrl in _list.Controls)
            {
                string defect = Convert.ToString(ctrl.Tag);
                if (!string.Equals(defect, normalized, StringComparison.OrdinalIgnoreCase)) continue;
                SelectedDefect = defect;
                // The flag must be set before Close, or OnFormClosing cancels the close.
                _defectAccepted = true;
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            // No tile matched: the modal stays open and selects the text so the next scan
            // overwrites it.
            _status.Text = "Defecto no reconocido. Escanee uno de los QRs en pantalla.";
            _status.ForeColor = Color.FromArgb(255, 180, 120);
            _scanBox.SelectAll();
        }
    }
}
