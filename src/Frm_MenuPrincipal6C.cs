/*
 * Defines the nested helper types of the operator menu form, a full-screen QA defect picker and a
 * profile of run settings. The picker shows one tile per defect, each with a QR code of "DEF:"
 * plus the defect name, and closes only when a scan matches a tile. A scan counts only if Windows
 * Raw Input shows it came from the configured QA scanner device within the last five seconds; the
 * device identity is recorded in WndProc and checked when Enter is pressed. The run profile is a
 * plain settings holder whose constructor sets every switch to "NO" and a few fixed defaults.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using NModbus;
using S7.Net;
using BelreVex.Classes_Modelo_labels;
using ZXing;
using ZXing.Common;
using System.Windows.Forms.DataVisualization.Charting;

namespace BelreVex
{
    public partial class MenuOperador : BaseScaledForm
    {
        // ====== PLC ======
        private static readonly TimeSpan VentanaOkModbusDouble = TimeSpan.FromSeconds(20);
        private static System.Timers.Timer _timer = new System.Timers.Timer(180000); // 3 min
        private static List<int> idsInsertados = new List<int>(); // guarda los IDs creados
        private static string ultimoEstado = "";
        private static int ultimoSerial = 0;
        /// <summary>
        /// Nullable so that "no value yet" can be told apart from zero; it starts as null.
        /// </summary>
        private static int? boxCache = null;

        /// <summary>
        /// Colour table for a ToolStrip renderer; each gradient's begin, middle and end get the
        /// same colour, so menus show flat fills instead of gradients.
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
        /// Per-piece record of a cell index and the two confirmations, operator and quality,
        /// tracked for that piece.
        /// </summary>
        private sealed class FinaPendingPiece
        {
            public int CellIndex { get; set; }
            public bool OperatorConfirmed { get; set; }
            public bool QualityScanned { get; set; }
        }

        /// <summary>
        /// Panel that draws a busy spinner: a grey circular track with a green 105-degree arc
        /// starting at Angulo. Changing Angulo and repainting moves the arc.
        /// </summary>
        private sealed class DiagnosticoWoSpinner : Panel
        {
            public int Angulo { get; set; }

            public DiagnosticoWoSpinner()
            {
                // Double buffering and user painting prevent flicker when the panel is redrawn
                // often.
                DoubleBuffered = true;
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Square bounds inset 6 px from the top-left and sized from the smaller side of
                // the panel, so the circle stays round when the panel is not square.
                Rectangle bounds = new Rectangle(6, 6, Math.Min(Width, Height) - QrScrollBarWidth, Math.Min(Width, Height) - QrScrollBarWidth);
                using (Pen baseTrack = new Pen(Color.FromArgb(50, 50, 65), 8f))
                    e.Graphics.DrawEllipse(baseTrack, bounds);
                using (Pen spinner = new Pen(Color.FromArgb(0, 200, 120), 8f))
                {
                    spinner.StartCap = LineCap.Round;
                    spinner.EndCap = LineCap.Round;
                    // Arc starts at Angulo degrees and sweeps 105 degrees clockwise over the
                    // track.
                    e.Graphics.DrawArc(spinner, bounds, Angulo, 105);
                }
            }
        }

        private class QAFlowTemp
        {
            public string Etiqueta { get; set; }
            public string Parametro { get; set; }
            public int CeldaIndex { get; set; }
        }
        private sealed class PrinterSingleLiveLabel
        {
            public string State { get; set; }
            public DateTime ScanEnabledAt { get; set; }
            public string Parametro { get; set; }
            public int CeldaIndex { get; set; }
        }
        /// <summary>
        /// Stages of a run: normal production, closing a box, and waiting for revalidation.
        /// </summary>
        private enum FinaRunState
        {
            Production,
            ClosingBox,
            WaitingRevalidation
        }
        /// <summary>
        /// Result of identifying which scanner a device is; DuplicateConfiguration covers one
        /// device being set up for more than one role.
        /// </summary>
        private enum FinaScannerRole
        {
            Unknown,
            Operator,
            Quality,
            DuplicateConfiguration
        }

        private struct RAWINPUT
        {
            public RAWINPUTHEADER header;
            public RAWKEYBOARD keyboard;
        }

        private struct RAWINPUTDEVICE
        {
            public ushort usUsagePage;
            public ushort usUsage;
            public uint dwFlags;
            public nint hwndTarget;
        }

        private struct RAWINPUTHEADER
        {
            public uint dwType;
            public uint dwSize;
            public nint hDevice;
            public nint wParam;
        }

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
    /// Modal dialog that makes the operator scan one defect QR before it closes. Escape, Alt+F4 and
    /// every close request are refused until TrySelect accepts a scan.
    /// </summary>
    public sealed class QaDefectScanForm : Form
    {
        private readonly FlowLayoutPanel _list;
        private readonly TextBox _scanBox;
        private readonly Label _status;
        private readonly System.Windows.Forms.Timer _scrollTimer;
        /// <summary>
        /// Normalized device id of the allowed scanner; when empty, input from any keyboard is
        /// accepted.
        /// </summary>
        private readonly string _qaScannerDeviceId;
        /// <summary>
        /// Only TrySelect sets this flag; OnFormClosing reads it to decide whether closing is
        /// allowed.
        /// </summary>
        private bool _defectAccepted;

        public string SelectedDefect { get; private set; }

        // Raw Input
        [DllImport("User32.dll")] private static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] pRawInputDevices, uint uiNumDevices, uint cbSize);
        [DllImport("User32.dll")] private static extern uint GetRawInputData(nint hRawInput, uint uiCommand, nint pData, ref uint pcbSize, int cbSizeHeader);
        [DllImport("User32.dll")] private static extern uint GetRawInputDeviceInfo(nint hDevice, uint uiCommand, System.Text.StringBuilder pData, ref uint pcbSize);
        /// <summary>
        /// GetRawInputData command that requests the whole RAWINPUT record.
        /// </summary>
        private const int RID_INPUT = 0x10000003;
        /// <summary>
        /// GetRawInputDeviceInfo command that returns the device interface path as a string.
        /// </summary>
        private const int RIDI_DEVICENAME = 0x20000007;
        /// <summary>
        /// Device id and UTC time of the most recent WM_INPUT, written by WndProc and read by
        /// CurrentInputIsQaScanner.
        /// </summary>
        private string _lastRawInputDeviceId = string.Empty;
        private DateTime _lastRawInputSeenUtc = DateTime.MinValue;
        /// <summary>
        /// +1 scrolls down and -1 scrolls up; ScrollTimer_Tick flips it at each end.
        /// </summary>
        private int _scrollDirection = 1;
        /// <summary>
        /// Sequential layout makes these structs match the Win32 Raw Input layouts that the
        /// P/Invoke calls marshal.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RAWINPUTDEVICE
        {
            [MarshalAs(UnmanagedType.U2)] public ushort usUsagePage;
            [MarshalAs(UnmanagedType.U2)] public ushort usUsage;
            [MarshalAs(UnmanagedType.U4)] public uint dwFlags;
            public nint hwndTarget;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RAWINPUT
        {
            public RAWINPUTHEADER header;
            public RAWKEYBOARD keyboard;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RAWINPUTHEADER
        {
            public uint dwType;
            public uint dwSize;
            public nint hDevice;
            public nint wParam;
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

            Rectangle workArea = Screen.FromControl(this).WorkingArea;
            // 86% of the screen's working area, with a floor of 980x680. On 1920x1080 this gives
            // 1651x928; on 1024x768 the floors apply and give 980x680.
            Size = new Size(Math.Max(980, (int)(workArea.Width * 0.86)), Math.Max(680, (int)(workArea.Height * 0.86)));

            Panel statusBar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 112,
                BackColor = Color.FromArgb(15, 70, 96)
            };
            Controls.Add(statusBar);

            Label title = new Label
            {
                Text = "QA NG - Escanee el defecto",
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Font = new System.Drawing.Font("Microsoft Sans Serif", 28F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Location = new Point(28, 14),
                Size = new Size(Width - 56, 44),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            statusBar.Controls.Add(title);

            Label hint = new Label
            {
                Text = "Este paso es obligatorio. El modal se cierra solo al escanear un defecto valido.",
                ForeColor = Color.FromArgb(220, 240, 246),
                BackColor = Color.Transparent,
                Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Location = new Point(30, 64),
                Size = new Size(Width - 60, 28),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            statusBar.Controls.Add(hint);

            Panel inputRow = new Panel
            {
                Dock = DockStyle.Top,
                Height = 84,
                BackColor = Color.FromArgb(22, 40, 56)
            };
            Controls.Add(inputRow);
            // Docked controls lay out from the back of the z-order to the front. Bringing inputRow
            // and then _list forward puts the status bar at the very top, the input row under it,
            // and lets the list fill the rest.
            inputRow.BringToFront();

            Label scanerLabel = new Label
            {
                Text = "Scanner QA",
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, FontStyle.Bold),
                Location = new Point(30, 23),
                Size = new Size(150, 34)
            };
            inputRow.Controls.Add(scanerLabel);

            _scanBox = new TextBox
            {
                Location = new Point(186, 20),
                Size = new Size(430, 40),
                Font = new System.Drawing.Font("Microsoft Sans Serif", 20F, FontStyle.Bold),
                BorderStyle = BorderStyle.FixedSingle
            };
            _scanBox.KeyDown += ScanBox_KeyDown;
            inputRow.Controls.Add(_scanBox);

            _status = new Label
            {
                Text = "Escanee el QR mostrado en la tarjeta del defecto.",
                ForeColor = Color.FromArgb(255, 232, 155),
                BackColor = Color.Transparent,
                Font = new System.Drawing.Font("Microsoft Sans Serif", 13F, FontStyle.Bold),
                Location = new Point(636, 22),
                Size = new Size(Width - 666, 36),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            inputRow.Controls.Add(_status);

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
            LoadDefects(defects);

            _scrollTimer = new System.Windows.Forms.Timer { Interval = 90 };
            _scrollTimer.Tick += ScrollTimer_Tick;
            // Raw Input registration needs the window handle, so it runs once the form is shown.
            // If registration fails, the error is only logged and no device id is ever recorded,
            // so with a configured QA scanner every scan will be rejected.
            Shown += (s, e) =>
            {
                try
                {
                    RegisterKeyboardDevices();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("No se pudo registrar Raw Input en modal QA: " + ex.Message);
                }
                _scanBox.Focus();
                // Auto-scroll starts only when the tiles are taller than the visible area.
                if (_list.DisplayRectangle.Height > _list.ClientSize.Height)
                    _scrollTimer.Start();
            };
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Any close not preceded by an accepted scan is cancelled, whatever its source, and
            // the operator is prompted again.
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

        protected override void OnClosed(EventArgs e)
        {
            // Stops the timer before disposing it so no Tick fires against a closed form.
            _scrollTimer.Stop();
            _scrollTimer.Dispose();
            base.OnClosed(e);
        }

        protected override void WndProc(ref Message m)
        {
            const int WM_INPUT = 0x00FF;

            // On each raw keyboard message, records which device sent it and when. The Enter
            // handler uses this to check the source of the scan. The id is the serial part of the
            // device path when it has one, and the whole path otherwise.
            if (m.Msg == WM_INPUT)
            {
                nint hDevice = GetDeviceHandleFromRawInput(m.LParam);
                if (hDevice != IntPtr.Zero)
                {
                    string rawDevicePath = GetDeviceName(hDevice);
                    string serial = GetSerialFromDevicePath(rawDevicePath);
                    _lastRawInputDeviceId = MultiPartRoleCatalog.NormalizeDeviceId(string.IsNullOrWhiteSpace(serial) ? rawDevicePath : serial);
                    _lastRawInputSeenUtc = DateTime.UtcNow;
                }
            }

            // The message is always passed on, so normal keyboard handling and default processing
            // still happen.
            base.WndProc(ref m);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Returning true swallows Escape and Alt+F4, so these keys cannot dismiss the dialog.
            if (keyData == Keys.Escape || keyData == (Keys.F4 | Keys.Alt))
            {
                _status.Text = "No se puede cerrar sin defecto. Escanee un QR valido.";
                _status.ForeColor = Color.FromArgb(255, 180, 120);
                _scanBox.Focus();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void LoadDefects(DataTable defects)
        {
            // A null table yields an empty list. With no tiles, no scan can match, and the dialog
            // cannot close.
            if (defects == null) return;

            foreach (DataRow row in defects.Rows)
            {
                // Uses the NombreDefecto column when it exists; otherwise all column values are
                // joined with spaces, e.g. a row ("A","B") becomes "A B".
                string defectName = defects.Columns.Contains("NombreDefecto")
                    ? Convert.ToString(row["NombreDefecto"])
                    : string.Join(" ", row.ItemArray.Select(x => Convert.ToString(x)));

                // Blank names are skipped. Duplicate names produce duplicate tiles, and TrySelect
                // accepts the first of them.
                if (string.IsNullOrWhiteSpace(defectName)) continue;
                _list.Controls.Add(CreateDefectTile(defectName.Trim()));
            }
        }

        private Control CreateDefectTile(string defectName)
        {
            Panel tile = new Panel
            {
                Size = new Size(230, 286),
                Margin = new Padding(12),
                BackColor = Color.FromArgb(34, 52, 66),
                Tag = defectName
            };

            Panel head = new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(tile.Width, 46),
                BackColor = Color.FromArgb(11, 118, 156)
            };
            tile.Controls.Add(head);

            Label name = new Label
            {
                Text = defectName,
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new System.Drawing.Font("Microsoft Sans Serif", 11F, FontStyle.Bold),
                Location = new Point(8, 5),
                Size = new Size(tile.Width - 16, 36)
            };
            head.Controls.Add(name);

            PictureBox qr = new PictureBox
            {
                Image = GenerateQr("DEF:" + defectName, tile.BackColor),
                SizeMode = PictureBoxSizeMode.Zoom,
                Location = new Point(32, 60),
                Size = new Size(166, 166),
                BackColor = tile.BackColor
            };
            tile.Controls.Add(qr);

            Label payload = new Label
            {
                Text = "DEF:" + defectName,
                ForeColor = Color.FromArgb(218, 236, 242),
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, FontStyle.Bold),
                Location = new Point(10, 236),
                Size = new Size(tile.Width - 20, 40)
            };
            tile.Controls.Add(payload);

            return tile;
        }

        private Image GenerateQr(string payload, Color backgroundColor)
        {
            using (var generator = new QRCoder.QRCodeGenerator())
            using (var data = generator.CreateQrCode(payload, QRCoder.QRCodeGenerator.ECCLevel.M))
            using (var code = new QRCoder.QRCode(data))
            {
                // 8 pixels per module with quiet zones. The dark modules are drawn white and the
                // light modules in the tile colour, so the code shows inverted on the dark tile.
                return code.GetGraphic(8, Color.White, backgroundColor, drawQuietZones: true);
            }
        }

        private void ScanBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Scanners are expected to end each code with Enter; other keys just type into the
            // box.
            if (e.KeyCode != Keys.Enter) return;
            // Suppressing the key press keeps Enter from reaching the single-line box as a
            // character.
            e.SuppressKeyPress = true;
            if (!CurrentInputIsQaScanner())
            {
                _status.Text = "Defecto bloqueado: use el scanner QA configurado.";
                _status.ForeColor = Color.FromArgb(255, 180, 120);
                // Selecting the text lets the next scan replace the rejected one instead of
                // appending to it.
                _scanBox.SelectAll();
                return;
            }
            TrySelect(_scanBox.Text);
        }

        private bool CurrentInputIsQaScanner()
        {
            // Without a configured scanner, any keyboard passes. With one, the last raw input must
            // come from that device and be no more than 5 seconds old; a match seen 6 seconds ago
            // is rejected.
            if (string.IsNullOrWhiteSpace(_qaScannerDeviceId)) return true;
            if (string.IsNullOrWhiteSpace(_lastRawInputDeviceId)) return false;
            if ((DateTime.UtcNow - _lastRawInputSeenUtc).TotalSeconds > 5) return false;
            return string.Equals(_lastRawInputDeviceId, _qaScannerDeviceId, StringComparison.OrdinalIgnoreCase);
        }

        private void ScrollTimer_Tick(object sender, EventArgs e)
        {
            // Does nothing while the content fits, e.g. after a resize makes the view tall enough.
            if (_list.DisplayRectangle.Height <= _list.ClientSize.Height) return;
            int maxScroll = Math.Max(0, _list.DisplayRectangle.Height - _list.ClientSize.Height);
            // AutoScrollPosition reads back negative, so it is negated to get the current offset.
            int current = -_list.AutoScrollPosition.Y;
            // Moves 3 px per 90 ms tick, about 33 px per second. Example: content 1200 px in an
            // 800 px view gives maxScroll 400; from 399 the next step is 402, which is clamped to
            // 400, and the direction reverses.
            int next = current + (_scrollDirection * 3);
            if (next >= maxScroll)
            {
                next = maxScroll;
                _scrollDirection = -1;
            }
            else if (next <= 0)
            {
                next = 0;
                _scrollDirection = 1;
            }
            _list.AutoScrollPosition = new Point(0, next);
        }

        private void RegisterKeyboardDevices()
        {
            RAWINPUTDEVICE[] rid = new RAWINPUTDEVICE[1];
            // Usage page 1 with usage 6 is the HID generic-desktop keyboard, so every keyboard,
            // including scanners that act as keyboards, sends WM_INPUT to this window.
            rid[0].usUsagePage = 0x01;
            rid[0].usUsage = 0x06;
            // With no RIDEV_INPUTSINK flag, input is delivered only while this window is in the
            // foreground.
            rid[0].dwFlags = 0;
            rid[0].hwndTarget = this.Handle;

            // Throws on failure; the Shown handler catches and logs the exception.
            if (!RegisterRawInputDevices(rid, (uint)rid.Length, (uint)Marshal.SizeOf(typeof(RAWINPUTDEVICE))))
                throw new Exception("No se pudo registrar Raw Input");
        }

        private nint GetDeviceHandleFromRawInput(nint lParam)
        {
            // Two-call pattern: the first call with a null buffer only writes the required size
            // into dwSize, and the second fills a buffer of that size.
            uint dwSize = 0;
            GetRawInputData(lParam, RID_INPUT, IntPtr.Zero, ref dwSize, Marshal.SizeOf(typeof(RAWINPUTHEADER)));

            nint buffer = Marshal.AllocHGlobal((int)dwSize);
            try
            {
                // A byte count that differs from the expected size is treated as a failure, and
                // the zero handle tells WndProc to record nothing.
                if (GetRawInputData(lParam, RID_INPUT, buffer, ref dwSize, Marshal.SizeOf(typeof(RAWINPUTHEADER))) != dwSize)
                    return IntPtr.Zero;

                RAWINPUT raw = Marshal.PtrToStructure<RAWINPUT>(buffer);
                // Only the header's device handle is used; the keyboard part of the record is
                // ignored.
                return raw.header.hDevice;
            }
            finally
            {
                // The unmanaged buffer is freed on every path, including the early return.
                Marshal.FreeHGlobal(buffer);
            }
        }

        private string GetDeviceName(nint deviceHandle)
        {
            // Reads the device interface path into a 256-character buffer; the size argument is
            // counted in characters for this command.
            System.Text.StringBuilder sb = new System.Text.StringBuilder(256);
            uint size = (uint)sb.Capacity;

            GetRawInputDeviceInfo(deviceHandle, RIDI_DEVICENAME, sb, ref size);
            return sb.ToString();
        }

        /// <summary>
        /// Splits the device path on '#' and keeps the second and third segments joined, e.g.
        /// "\\?\HID#A#B#C" gives "A#B". With fewer than three segments it returns empty, and the
        /// caller falls back to the full path.
        /// </summary>
        private string GetSerialFromDevicePath(string devicePath)
        {
            string[] parts = (devicePath ?? string.Empty).Split('#');
            if (parts.Length >= 3)
                return parts[1] + "#" + parts[2];
            return string.Empty;
        }

        private void TrySelect(string raw)
        {
            // Trims first, then removes a case-insensitive "DEF:" prefix and trims again, so "def:
            // Rayado " becomes "Rayado". A bare name without the prefix is accepted too.
            string normalized = (raw ?? string.Empty).Trim();
            if (normalized.StartsWith("DEF:", StringComparison.OrdinalIgnoreCase))
                normalized = normalized.Substring(4).Trim();

            foreach (Control tileControl in _list.Controls)
            {
                string defectName = Convert.ToString(tileControl.Tag);
                // Case-insensitive match against each tile's Tag; the stored tile name, not the
                // scanned text, becomes SelectedDefect.
                if (string.Equals(defectName, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    SelectedDefect = defectName;
                    // The flag must be set before Close, or OnFormClosing would cancel this close.
                    _defectAccepted = true;
                    DialogResult = DialogResult.OK;
                    Close();
                    return;
                }
            }

            // No tile matched: the dialog stays open and the text is selected for the next scan.
            _status.Text = "Defecto no reconocido. Escanee uno de los QRs en pantalla.";
            _status.ForeColor = Color.FromArgb(255, 180, 120);
            _scanBox.SelectAll();
        }
    }

    /// <summary>
    /// Settings for one run, most of them "SI"/"NO" switches held as strings. Conteo is an integer
    /// count, and MultiSlot keeps the int default of 0.
    /// </summary>
    public sealed class MultiRunProfile
    {
        public string Modelo { get; set; }
        public string Inspeccion { get; set; }
        public string EnsambleInspeccion { get; set; }
        public string LabelSingle { get; set; }
        public string Com { get; set; }
        public string Trazabilidad { get; set; }
        public string Carga { get; set; }
        public string Espacio { get; set; }
        public string UnoPorUno { get; set; }
        public string Qain { get; set; }
        public string WindowSize { get; set; }
        public string AreaProyecto { get; set; }
        public string SistemaVision { get; set; }
        public int Conteo { get; set; }
        public string SnpDifferent { get; set; }
        public string Testing { get; set; }
        public string Tcp { get; set; }
        public string TcpM { get; set; }
        public string IpTcp { get; set; }
        public string IpCamaraQr { get; set; }
        public string PlcS7Net { get; set; }
        public string PlcModbusChida { get; set; }
        public string PlcModbusDouble { get; set; }
        public string PlcFx3gSerial { get; set; }
        public string ReadQrM28 { get; set; }
        public string FinaIntegration { get; set; }
        public int MultiSlot { get; set; }
        public string EspacioPareado { get; set; }
        public string OlsDos { get; set; }

        public MultiRunProfile()
        {
            // Chained assignment gives every listed switch the same "NO" value, starting from the
            // rightmost one.
            UnoPorUno = Espacio = Carga = Trazabilidad = Com = LabelSingle = EnsambleInspeccion = Inspeccion = "NO";
            Testing = SnpDifferent = SistemaVision = WindowSize = Qain = "NO";
            AreaProyecto = "ENSAMBLE";
            // The count starts at 1, not 0.
            Conteo = 1;
            FinaIntegration = ReadQrM28 = PlcFx3gSerial = PlcModbusDouble = PlcModbusChida = PlcS7Net = TcpM = Tcp = "NO";
            // Address fields start as empty strings rather than null.
            IpCamaraQr = IpTcp = "";
            EspacioPareado = "NO";
            // The only default taken from outside: "SI" when Program.olsdosGeneral equals 1,
            // otherwise "NO".
            OlsDos = Program.olsdosGeneral == 1 ? "SI" : "NO";
        }
    }
}
