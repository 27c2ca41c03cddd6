/*
 * Implements a Windows Forms operator screen that shows a history list and several large outlined
 * labels, configures its controls from the Program flags, sends data to SAP with a queued retry,
 * and can tell which keyboard device sent input. The constructor starts the record synchronizer,
 * turns on double buffering, creates the defect manager when inspection is on, and calls
 * InitializeComponent. It then hooks the custom paint handlers and runs the setup for the current
 * Program.modo. SAP sends run on the thread pool; a failed send is copied into a static queue that
 * a 30-second timer retries. For Raw Input, RegisterKeyboardDevices routes WM_INPUT to this
 * window, and WndProc turns each message into a device path and serial part that it logs, then
 * passes the message on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using AForge;
using Microsoft.Win32;
using QRCoder;
using S7.Net;
using BelreVex.Consulta_Altas;
using BelreVex.Consulta_Altas.SAP;
using static System.Windows.Forms.VisualStyles.VisualStyleElement;
using Font = System.Drawing.Font;

namespace BelreVex
{
    public partial class MenuOperadorAlvitor : BelreVex.Classes_Modelo_labels.BaseScaledForm
    {


        /// <summary>
        /// Held as a field but not created or started in this code.
        /// </summary>
        private System.Windows.Forms.Timer _reconnectTimer;


        public string id;
        public int con;
        private int Filas; // Número de filas
        private int Columnas;
        public int def;
        #region Botones FINES
        #endregion
        /// <summary>
        /// These three are static, so every instance of the form reads and writes the same values.
        /// </summary>
        public static string fecha;
        public static string hora;
        public static string numserie;
        private System.Windows.Forms.Timer updateTimer;
        private string contador;
        private System.Windows.Forms.Timer reprocessTimer;
        public DataTable datosEtiqueta;
        private DateTime lastRegisterTime;
        /// <summary>
        /// Stays null unless Program.inspeccion or Program.ensam_inspeccion is "SI", or the mode is
        /// FRONTIER; code that uses it must allow for null in other setups.
        /// </summary>
        private BelreVex.Operador.DefectoManager defectoManager;
        #region Material de las labels individuales



        private BelreVex.Classes_Modelo_labels.individual_label individual;

        #endregion

        #region
        private bool esModelo;
        #endregion



        #region Diseño Flujo Proceso
        private System.Windows.Forms.Timer timerPiece;
        private System.Windows.Forms.Timer timerlayout;
        /// <summary>
        /// Filled from ConsultaModelo.GetNumPart() only when Program.inspeccion is "SI"; otherwise
        /// it stays null.
        /// </summary>
        private DataTable Numimg;

        private bool debeDibujar = false; // Variable para controlar el dibujado

        private bool ban = true;
        #endregion

        #region Configuracion Picktolight
        private static System.Windows.Forms.Form formZona;

        /// <summary>
        /// Win32 command values for the Raw Input calls below: the first asks GetRawInputData for
        /// the whole input record, the second asks GetRawInputDeviceInfo for the device's name
        /// path.
        /// </summary>
        const int RID_INPUT = 0x10000003;
        const int RIDI_DEVICENAME = 0x20000007;

        private List<RegistroDefecto> _defectos;

        private System.Windows.Forms.Timer _timerReintento;

        #endregion
        /// <summary>
        /// Tells Windows which input devices should send WM_INPUT messages, and to which window;
        /// returns false if the registration is refused.
        /// </summary>
        [DllImport("User32.dll")]
        private static extern bool RegisterRawInputDevices(
    RAWINPUTDEVICE[] pRawInputDevices,
    uint uiNumDevices, uint cbSize);

        /// <summary>
        /// Called with a null buffer, it only writes the needed size into pcbSize; called with a
        /// buffer, it returns the number of bytes copied.
        /// </summary>
        [DllImport("User32.dll")]
        private static extern uint GetRawInputData(
            IntPtr hRawInput, uint uiCommand,
            IntPtr pData, ref uint pcbSize, int cbSizeHeader);

        /// <summary>
        /// Writes the device name into pData, with the capacity passed in pcbSize as a character
        /// count.
        /// </summary>
        [DllImport("User32.dll")]
        private static extern uint GetRawInputDeviceInfo(
            IntPtr hDevice, uint uiCommand,
            System.Text.StringBuilder pData, ref uint pcbSize);

        /// <summary>
        /// Sequential layout so that the fields marshal in the same order and size as the native
        /// registration record.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RAWINPUTDEVICE
        {
            public ushort usUsagePage;
            public ushort usUsage;
            public uint dwFlags;
            public IntPtr hwndTarget;
        }

        /// <summary>
        /// Matches the native header at the start of every Raw Input record; hDevice identifies the
        /// device that produced the event.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RAWINPUTHEADER
        {
            public uint dwType;
            public uint dwSize;
            public IntPtr hDevice;
            public IntPtr wParam;
        }

        /// <summary>
        /// Only the header is declared, so PtrToStructure reads just the header and ignores the
        /// device-specific data after it in the buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RAWINPUT
        {
            public RAWINPUTHEADER header;
        }
        private void RegisterKeyboardDevices()
        {
            // Usage page 0x01 with usage 0x06 is the HID generic-desktop keyboard. Flags 0 with
            // this window as the target sends WM_INPUT here while the form has focus. Reading
            // this.Handle creates the window handle if it does not exist yet.
            RAWINPUTDEVICE[] Rid = new RAWINPUTDEVICE[] {
        new RAWINPUTDEVICE() {
            usUsagePage = 0x01, usUsage = 0x06,
            dwFlags = 0x0, hwndTarget = this.Handle}};
            // A failed registration throws, so a caller has to catch it or the form's setup is
            // aborted.
            if (!RegisterRawInputDevices(Rid, (uint)Rid.Length,
                  (uint)Marshal.SizeOf(typeof(RAWINPUTDEVICE))))
                throw new Exception("No se pudo registrar Raw Input");
        }

        /// <summary>
        /// Obtiene el handle de dispositivo de un mensaje WM_INPUT
        /// </summary>
        private IntPtr GetDeviceHandleFromRawInput(IntPtr lParam)
        {
            // Two-call pattern: the first call only asks for the size of the record, and the
            // second copies the record into a buffer of that size.
            uint dwSize = 0;
            GetRawInputData(lParam, RID_INPUT,
                IntPtr.Zero, ref dwSize, Marshal.SizeOf(
                    typeof(RAWINPUTHEADER)));
            // Unmanaged memory that the finally block frees on every path, including the early
            // return of IntPtr.Zero.
            IntPtr pRawInput = Marshal.AllocHGlobal((int)dwSize);
            try
            {
                // A copied size that differs from the size reported earlier counts as a failure,
                // and the caller gets IntPtr.Zero, which WndProc skips.
                if (GetRawInputData(lParam, RID_INPUT, pRawInput,
                        ref dwSize, Marshal.SizeOf(
                            typeof(RAWINPUTHEADER))) != dwSize)
                    return IntPtr.Zero;

                RAWINPUT raw = (RAWINPUT)Marshal.PtrToStructure(
                    pRawInput, typeof(RAWINPUT));
                // Retorna el handle del dispositivo emisor
                return raw.header.hDevice;
            }
            finally
            {
                Marshal.FreeHGlobal(pRawInput);
            }
        }

        /// <summary>
        /// Obtiene el identificador unico (ruta) de un dispositivo
        /// </summary>
        private String GetDeviceName(IntPtr deviceHandle)
        {
            // The builder's 256-char capacity is passed as the buffer size. The return value is
            // not checked, so the method returns whatever the builder holds after the call.
            System.Text.StringBuilder pData = new System.Text.StringBuilder(256);
            uint pSize = (uint)pData.Capacity;
            GetRawInputDeviceInfo(deviceHandle, RIDI_DEVICENAME, pData, ref pSize);
            return pData.ToString();
        }
        /// <summary>
        /// Extrae el serial del escáner desde el path del dispositivo HID
        /// </summary>
        private String GetSerialFromDevicePath(String devicePath)
        {
            // Null becomes empty text, which splits into a single part, so the result is an empty
            // string. Example: "a#b#c#d" splits into four parts and returns "b#c", the second and
            // third segments joined again by '#'.
            string[] partes = (devicePath ?? string.Empty).Split('#');
            if (partes.Length >= 3)
                return partes[1] + "#" + partes[2];
            return string.Empty;
        }

        protected override void WndProc(ref Message m)
        {
            // WM_INPUT
            if (m.Msg == 0xFF)
            {
                // A zero handle means the record could not be read. In that case nothing is
                // logged, but the message still reaches base.WndProc.
                IntPtr hDevice = GetDeviceHandleFromRawInput(m.LParam);
                if (hDevice != IntPtr.Zero)
                {
                    String devName = GetDeviceName(hDevice);
                    String serial = GetSerialFromDevicePath(devName);
                    Console.WriteLine("Entrada desde: " + devName);
                    Console.WriteLine("Serial del escáner: " + serial);
                }
            }
            // Called for every message, WM_INPUT included, so the normal keyboard and window
            // handling continues after the device is logged.
            base.WndProc(ref m);
        }



        #region variables para picktolight
        public DataTable dtWorkOrder { get; private set; }
        public DataTable dtWorkOrderun { get; private set; }
        public DataTable dtMaterials { get; private set; }
        public DataTable dtMaterialsun { get; private set; }
        private bool impresionExitosa = false;
        public Dictionary<int, string> mapaDefectos = new Dictionary<int, string>();
        private List<Registro> registrosTemporales = new List<Registro>();
        private List<RegistroDefecto> registrosDefectos = new List<RegistroDefecto>();
        /// <summary>
        /// Starts at -1, which does not match any zero-based cell index.
        /// </summary>
        private int celdaParpadeante = -1;
        private bool mostrarColorAlternativo = false;
        private int celdaActual = 0;
        private int parpadeosRestantes = 10;

        public DataTable defecto { get; private set; }


        #endregion

        #region Impresion DTBT

        private int totalRegistros;
        private Form loadingForm = null;
        private bool _abriendoFormulario = false;
        private string codigoEnsamble = "";
        private bool _procesandoOrden = false;
        private DateTime _ultimoProceso = DateTime.MinValue;
        private bool modeloListo;
        #endregion

        #region Impresion directa de etiquetas individuales
        private float scaleX;
        private float scaleY;
        #endregion

        #region Conexion con PLC
        private System.Windows.Forms.Timer timerplcr;
        private int pend20 = 0;
        private int pend21 = 0;
        /// <summary>
        /// The S7 client object is created with the form; creating it does not open a connection.
        /// </summary>
        private Sharp7.S7Client plc = new Sharp7.S7Client();
        private int contadorM20 = 0;
        private int contadorM21 = 0;
        private bool m20Anterior = false;
        private bool m21Anterior = false;
        private bool plcConnected = false;
        private bool intentandoConexion = false;
        private int contadorAmbos = 0;
        /// <summary>
        /// MinValue makes the time elapsed since this value very large until it is first set.
        /// _ultimoProceso starts the same way.
        /// </summary>
        private DateTime ultimaImpresion = DateTime.MinValue;
        #endregion

        #region Conexion Arduino
        private System.Windows.Forms.Timer timerArduino;
        private SerialPort puerto;
        private System.Windows.Forms.PictureBox a;
        #endregion

        private string valorWOGlobal = "";

        /// <summary>
        /// Static and shared by every instance. Each entry holds its own copy of the table, the
        /// list of records, and the side (1 for LH, 2 for RH). It is only changed on the UI thread,
        /// by EnviarASAPConReintento and ReintentarEnviosSAP.
        /// </summary>
        private static readonly List<(DataTable dt, List<Registro> registros, int lado)> _colaPendientesSAP = new();

        /// <summary>
        /// Static flag that keeps two passes over the queue from running at once. A WinForms timer
        /// fires on the UI thread, so checking and setting it do not race.
        /// </summary>
        private static bool _reintentandoSAP = false;

        private void IniciarTimerReintento()
        {
            // Calling this again is harmless: once the timer exists, further calls return without
            // adding another Tick handler.
            if (_timerReintento != null) return;
            _timerReintento = new System.Windows.Forms.Timer { Interval = 30000 }; // cada 30 segundos
            // The async lambda is void-returning, so a tick does not wait for the previous run to
            // finish. A tick that arrives while a pass over the queue is still running is skipped.
            _timerReintento.Tick += async (s, e) =>
            {
                if (_reintentandoSAP) return;
                _reintentandoSAP = true;
                try { await ReintentarEnviosSAP(); }
                finally { _reintentandoSAP = false; }
            };
            _timerReintento.Start();
            Console.WriteLine("[Reintento SAP] Timer iniciado.");
        }

        private async Task ReintentarEnviosSAP()
        {
            // An empty queue returns at once, so idle ticks do no work.
            if (_colaPendientesSAP.Count == 0) return;

            Console.WriteLine($"[Reintento SAP] Intentando {_colaPendientesSAP.Count} pendiente(s)...");
            var enviados = new List<(DataTable dt, List<Registro> registros, int lado)>();

            // Iterates over a snapshot, because EnviarASAPConReintento can add items while this
            // loop awaits. Those new items are not touched in this pass and wait for the next
            // tick.
            foreach (var item in _colaPendientesSAP.ToList())
            {
                try
                {
                    // Items are sent one at a time. Each waits for the previous one, so a queue of
                    // three items that each take 5 seconds holds the busy flag for about 15
                    // seconds.
                    bool ok = await Task.Run(() => WorkS.SendData(item.dt, item.registros, item.lado));
                    if (ok)
                    {
                        enviados.Add(item);
                        Console.WriteLine($"[Reintento SAP] ✅ Lado {item.lado} enviado.");
                        // Side 1 shows LH, side 2 shows RH, and any other side shows an empty
                        // label in this message.
                        MostrarMensajeTemporal($"✅ Datos SAP {(item.lado == 1 ? "LH" : item.lado == 2 ? "RH" : "")} enviados correctamente.", 3);
                    }
                    else
                    {
                        // Failed items stay in the queue with no attempt limit and are tried again
                        // on every pass until a send returns true.
                        Console.WriteLine($"[Reintento SAP] ❌ Lado {item.lado} aún falla, se reintentará.");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[Reintento SAP] Excepción lado {item.lado}: {ex.Message}");
                }
            }

            // Removal happens after the loop, so the list being enumerated is never changed. Tuple
            // equality compares the same table and list references, so the snapshot items match
            // the queued entries.
            foreach (var item in enviados)
                _colaPendientesSAP.Remove(item);
        }

        private async Task EnviarASAPConReintento(DataTable dt, int lado, List<Registro> registros = null)
        {
            // A null or empty table is neither sent nor queued.
            if (dt == null || dt.Rows.Count == 0)
            {
                Console.WriteLine($"[SAP] DataTable lado {lado} vacío, omitiendo.");
                return;
            }

            // Example: side 3 is labelled "3".
            string ladoNombre = lado == 1 ? "LH" : lado == 2 ? "RH" : lado.ToString();

            try
            {
                // SendData runs on a thread pool thread so the UI stays responsive. The
                // continuation returns to the UI thread, which is where the queue is modified.
                bool ok = await Task.Run(() => WorkS.SendData(dt, registros, lado));
                if (ok)
                {
                    Console.WriteLine($"[SAP] ✅ Lado {ladoNombre} enviado al primer intento.");
                }
                else
                {
                    Console.WriteLine($"[SAP] ❌ Lado {ladoNombre} falló, agregando a cola.");
                    MostrarMensajeTemporal($"⚠️ SAP {ladoNombre} no respondió. Se reintentará cada 30 seg automáticamente.", 5);
                    // Copy() duplicates the table's schema and rows, so later changes to the
                    // caller's table do not alter the retry. ToList() copies the list but not the
                    // Registro objects, and keeps null as null. The queue is drained by
                    // ReintentarEnviosSAP on the IniciarTimerReintento timer.
                    _colaPendientesSAP.Add((dt.Copy(), registros?.ToList(), lado));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SAP] Excepción lado {ladoNombre}: {ex.Message}. Agregando a cola.");
                MostrarMensajeTemporal($"⚠️ Error enviando a SAP {ladoNombre}. Se reintentará automáticamente.", 5);
                // A thrown exception is queued in the same way as a false result, so both kinds of
                // failure get retried.
                _colaPendientesSAP.Add((dt.Copy(), registros?.ToList(), lado));
            }
        }


        public MenuOperadorAlvitor()
        {
            // Started before any controls exist, so it does not depend on the form being built.
            SincronizadorRegistros.IniciarTimer();
            // —————————————
            // 1) Primero, antes de inicializar nada de los controles:
            this.DoubleBuffered = true;
            // These paint styles must be set before InitializeComponent creates the child
            // controls, so the form paints through one off-screen buffer.
            this.SetStyle(ControlStyles.UserPaint
                        | ControlStyles.AllPaintingInWmPaint
                        | ControlStyles.OptimizedDoubleBuffer, true);
            this.UpdateStyles();
            // Creates the defect manager when either inspection flag is "SI"; the FRONTIER branch
            // below creates it if it is still null.
            if (Program.inspeccion == "SI" || Program.ensam_inspeccion == "SI")
            {
                defectoManager = new Operador.DefectoManager();
            }

            individual = new BelreVex.Classes_Modelo_labels.individual_label();
            this.Deactivate += MenuOperador_Deactivate;
            // Inicializar componentes básicos
            InitializeComponent();

            this.FormClosing += new FormClosingEventHandler(this.MenuOperadorAlvitor_FormClosing);
            #region Configuraciones listHistorial (primera)

            // OwnerDraw hands all painting of this list to the DrawColumnHeader, DrawItem and
            // DrawSubItem handlers attached below. Without those handlers the rows would not be
            // drawn.
            listHistorial.View = View.Details;
            listHistorial.FullRowSelect = true;
            listHistorial.GridLines = true;
            listHistorial.OwnerDraw = true; // habilita pintado custom

            // Columnas con ancho definido
            listHistorial.Columns.Add(new ColumnHeader { Text = "Número de Serie", Width = 150, TextAlign = HorizontalAlignment.Center });
            listHistorial.Columns.Add(new ColumnHeader { Text = "Fecha", Width = 100, TextAlign = HorizontalAlignment.Center });
            listHistorial.Columns.Add(new ColumnHeader { Text = "Hora", Width = 105, TextAlign = HorizontalAlignment.Center });

            // Fuente más grande para los items de la lista
            listHistorial.Font = new System.Drawing.Font("Arial", 13, System.Drawing.FontStyle.Bold);

            // Evento para pintar las celdas (DrawSubItem)
            this.listHistorial.DrawSubItem += (s, e) =>
            {
                // Hover is worked out from the cursor position at the moment of painting, so the
                // gray highlight only changes when the list repaints.
                bool isSelected = e.Item.Selected;
                bool isHover = e.Item.Bounds.Contains(this.listHistorial.PointToClient(System.Windows.Forms.Cursor.Position));

                // Priority is selected (steel blue, white text), then hover (light gray), then
                // white.
                Color bgColor = isSelected ? Color.FromArgb(70, 130, 180) :
                                isHover ? Color.LightGray :
                                Color.White;

                Color textColor = isSelected ? Color.White : Color.Black;

                using (Brush bgBrush = new SolidBrush(bgColor))
                using (StringFormat sf = new StringFormat
                {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center // 🔹 centrado vertical
                })
                using (Brush textBrush = new SolidBrush(textColor))
                {
                    e.Graphics.FillRectangle(bgBrush, e.Bounds);
                    e.Graphics.DrawString(e.SubItem.Text, listHistorial.Font, textBrush, e.Bounds, sf);
                }
            };

            #endregion



            timerlayout = new System.Windows.Forms.Timer();
            timerlayout.Interval = 500; // Cambiar cada 500 ms (0.5 segundos)
            timerlayout.Tick += Timerlayout_Tick;

            label4.Text = Program.version;

            #region Q TRY
            // Fills the whole row in steel blue when it is selected and light blue otherwise, then
            // draws the item text centered.
            this.listHistorial.DrawItem += (s, e) =>
            {
                e.DrawBackground();

                if (e.Item.Selected)
                {
                    using (Brush selectedBrush = new SolidBrush(Color.FromArgb(70, 130, 180))) // SteelBlue
                    {
                        e.Graphics.FillRectangle(selectedBrush, e.Bounds);
                    }
                }
                else
                {
                    Color rowColor = Color.FromArgb(210, 230, 255); // azul muy claro
                    using (Brush altRowBrush = new SolidBrush(rowColor))
                    {
                        e.Graphics.FillRectangle(altRowBrush, e.Bounds);
                    }

                }

                e.DrawText(TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            };
            #endregion

            // Draws an outline by painting the text in white shifted one pixel left, right, up and
            // down, then the main text on top at the origin. It always uses Segoe UI 32 bold,
            // whatever font the label has.
            label14.Paint += (s, e) =>
            {
                // Aplicar suavizado de texto
                e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

                // Pintar el fondo del label
                using (Brush bgBrush = new SolidBrush(Color.SteelBlue))
                {
                    // Fills the full client area in steel blue before the text, so nothing from
                    // the label's own background shows through.
                    e.Graphics.FillRectangle(bgBrush, label14.ClientRectangle);
                }

                string text = label14.Text;
                Font font = new Font("Segoe UI", 32, FontStyle.Bold);
                Color textColor = label14.ForeColor;

                // Sombra blanca (para contorno)
                using (Brush shadowBrush = new SolidBrush(Color.White))
                {
                    e.Graphics.DrawString(text, font, shadowBrush, -1, 0);
                    e.Graphics.DrawString(text, font, shadowBrush, 1, 0);
                    e.Graphics.DrawString(text, font, shadowBrush, 0, -1);
                    e.Graphics.DrawString(text, font, shadowBrush, 0, 1);
                }

                // Texto principal
                using (Brush textBrush = new SolidBrush(textColor))
                {
                    e.Graphics.DrawString(text, font, textBrush, 0, 0);
                }
            };

            // Fills no background and draws chartreuse text with a white outline, in the same
            // one-pixel pattern.
            label11.Paint += (s, e) =>
            {
                // Solo dibujar el texto con contorno blanco
                e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                string text = label11.Text;
                Font font = new Font("Segoe UI", 32, FontStyle.Bold);

                // Sombra blanca (contorno)
                using (Brush shadowBrush = new SolidBrush(Color.White))
                {
                    e.Graphics.DrawString(text, font, shadowBrush, -1, 0);
                    e.Graphics.DrawString(text, font, shadowBrush, 1, 0);
                    e.Graphics.DrawString(text, font, shadowBrush, 0, -1);
                    e.Graphics.DrawString(text, font, shadowBrush, 0, 1);
                }

                // Texto principal
                using (Brush textBrush = new SolidBrush(Color.Chartreuse))
                {
                    e.Graphics.DrawString(text, font, textBrush, 0, 0);
                }
            };
            // Attached in addition to the earlier label14 handler. Handlers run in the order they
            // were added, so this one paints over the first on each repaint.
            label14.Paint += (s, e) =>
            {
                // Aplicar suavizado de texto
                e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                // Pintar el fondo del label
                using (Brush bgBrush = new SolidBrush(Color.SteelBlue))
                {
                    e.Graphics.FillRectangle(bgBrush, label14.ClientRectangle);
                }

                string text = label14.Text;
                Font font = new Font("Segoe UI", 32, FontStyle.Bold);
                Color textColor = label14.ForeColor;

                // Sombra blanca (para contorno)
                using (Brush shadowBrush = new SolidBrush(Color.White))
                {
                    e.Graphics.DrawString(text, font, shadowBrush, -1, 0);
                    e.Graphics.DrawString(text, font, shadowBrush, 1, 0);
                    e.Graphics.DrawString(text, font, shadowBrush, 0, -1);
                    e.Graphics.DrawString(text, font, shadowBrush, 0, 1);
                }

                // Texto principal
                using (Brush textBrush = new SolidBrush(textColor))
                {
                    e.Graphics.DrawString(text, font, textBrush, 0, 0);
                }
            };


            // Same outline technique as the other labels, on a dark gray (60,60,60) background,
            // using the label's ForeColor for the main text.
            label9.Paint += (s, e) =>
            {
                // Mantener suavizado de texto
                e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

                // Dibujar fondo gris oscuro
                using (Brush bgBrush = new SolidBrush(Color.FromArgb(60, 60, 60))) // gris oscuro
                {
                    e.Graphics.FillRectangle(bgBrush, label9.ClientRectangle);
                }

                string text = label9.Text;
                Font font = new Font("Segoe UI", 32, FontStyle.Bold);
                Color textColor = label9.ForeColor;

                // Sombra blanca (para contorno)
                using (Brush shadowBrush = new SolidBrush(Color.White))
                {
                    e.Graphics.DrawString(text, font, shadowBrush, -1, 0);
                    e.Graphics.DrawString(text, font, shadowBrush, 1, 0);
                    e.Graphics.DrawString(text, font, shadowBrush, 0, -1);
                    e.Graphics.DrawString(text, font, shadowBrush, 0, 1);
                }

                // Texto principal
                using (Brush textBrush = new SolidBrush(textColor))
                {
                    e.Graphics.DrawString(text, font, textBrush, 0, 0);
                }
            };
            // A second chartreuse-outline handler on label11; it runs after the first and draws
            // over it.
            label11.Paint += (s, e) =>
            {
                // Solo dibujar el texto con contorno blanco
                e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                string text = label11.Text;
                Font font = new Font("Segoe UI", 32, FontStyle.Bold);

                // Sombra blanca (contorno)
                using (Brush shadowBrush = new SolidBrush(Color.White))
                {
                    e.Graphics.DrawString(text, font, shadowBrush, -1, 0);
                    e.Graphics.DrawString(text, font, shadowBrush, 1, 0);
                    e.Graphics.DrawString(text, font, shadowBrush, 0, -1);
                    e.Graphics.DrawString(text, font, shadowBrush, 0, 1);
                }

                // Texto principal
                using (Brush textBrush = new SolidBrush(Color.Chartreuse))
                {
                    e.Graphics.DrawString(text, font, textBrush, 0, 0);
                }
            };

            // No background fill; the main text is pure red with the white one-pixel outline.
            label12.Paint += (s, e) =>
            {
                // Solo dibujar el texto con contorno blanco
                e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                string text = label12.Text;
                Font font = new Font("Segoe UI", 32, FontStyle.Bold);
                Color textColor = Color.FromArgb(255, 0, 0); // solo una vez


                // Sombra blanca (contorno)
                using (Brush shadowBrush = new SolidBrush(Color.White))
                {
                    e.Graphics.DrawString(text, font, shadowBrush, -1, 0);
                    e.Graphics.DrawString(text, font, shadowBrush, 1, 0);
                    e.Graphics.DrawString(text, font, shadowBrush, 0, -1);
                    e.Graphics.DrawString(text, font, shadowBrush, 0, 1);

                }

                // Texto principal
                using (Brush textBrush = new SolidBrush(textColor))
                {
                    e.Graphics.DrawString(text, font, textBrush, 0, 0);
                }
            };

            // Header cells get a steel blue fill, a gray border, and white text centered both ways
            // in the list's bold Arial font.
            this.listHistorial.DrawColumnHeader += (s, e) =>
            {
                e.DrawBackground();

                using (Brush headerBrush = new SolidBrush(Color.SteelBlue))
                using (Pen borderPen = new Pen(Color.Gray))
                using (StringFormat sf = new StringFormat
                {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center // centrado vertical
                })
                {
                    e.Graphics.FillRectangle(headerBrush, e.Bounds);
                    e.Graphics.DrawRectangle(borderPen, e.Bounds);
                    e.Graphics.DrawString(e.Header.Text, this.listHistorial.Font, Brushes.White, e.Bounds, sf);
                }
            };

            // Only inspection mode enables the operador button and loads Numimg.
            if (Program.inspeccion == "SI")
            {
                operador.Enabled = true;
                Numimg = ConsultaModelo.GetNumPart();
            }

            #region Program.modo plantas
            // FRONTIER clears registrosDefectos right before graphing, so GraficarDefectos gets an
            // empty list, and the chart and its labels are hidden anyway.
            if (Program.modo == "FRONTIER")
            {
                // Inicializar el motor SQLite si no existe
                if (defectoManager == null) defectoManager = new Operador.DefectoManager();

                LoadDefectos();

                // Ocultar controles relacionados con el gráfico
                chart1.Visible = false;
                panelDefectos.Visible = false;
                label3.Visible = false;     // "Pareto Defectos×Hora"
                label10.Visible = false;    // "Partes acumuladas"

                // Limpiar gráfico anterior
                chart1.Series.Clear();

                // Limpiar la lista del gráfico
                registrosDefectos.Clear();

                // Graficar usando tu método existente
                defectoManager.GraficarDefectos(
                    chart1,
                    registrosDefectos.Select(x => (object)x).ToList(),
                    labelNG: label3
                );




            }

            // WRAPPING shows the model combo box with no selection and owner-drawn items, and
            // fills it from ConsultaModelo.
            if (Program.modo == "WRAPPING")
            {
                comboBoxModelos.Visible = true;
                comboBoxModelos.SelectedIndex = -1;

                comboBoxModelos.DrawMode = DrawMode.OwnerDrawFixed;
                comboBoxModelos.DrawItem += Stylos.comboBoxModelos_DrawItem;
                comboBoxModelos.Paint += Stylos.comboBoxModelos_Paint;

                ConsultaModelo.LlenarComboBoxModelos(comboBoxModelos);
            }

            // && binds tighter than ||, so this reads as (labelsingle "SI" and COM "NO") or modo
            // "FINES". Example: with modo "FINES" and labelsingle "NO", the QR codes are still
            // shown.
            if (Program.labelsingle == "SI" && Program.COM == "NO" || Program.modo == "FINES")
            {
                MostrarQRCodigosDeModelos();
            }


            #endregion
            label6.Text = "|Linea: " + Program.estacion;


        }
        private void InicializarActualizadorLabel11()
        {
            try
            {
                // Inicializar el timer para estación (60s refresco)
                timerPiece = new System.Windows.Forms.Timer();
                // Refreshes every 60 seconds. The async tick returns void, so a run that takes
                // longer than 60 seconds overlaps the next one.
                timerPiece.Interval = 60000; // cada 60 segundos
                timerPiece.Tick += async (s, e) =>
                {
                    try
                    {
                        await ActualizarConteoLabels();
                    }
                    catch (Exception ex)
                    {
                        // Errors are logged to the console and the timer keeps running.
                        Console.WriteLine($"[Timer Tick] Error en ActualizarConteoLabels: {ex}");
                    }
                };
                timerPiece.Start(); // Iniciar el timer

                // Primera ejecución inmediata, no bloquea la UI
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        await ActualizarConteoLabels();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[Inicial] Error en ActualizarConteoLabels: {ex}");
                    }
                });
            }
            catch (Exception ex)
            {
                // Only catches errors from creating and starting the timer; errors inside the
                // counts are caught by their own handlers.
                Console.WriteLine($"Error inicializando timerPiece: {ex}");
            }
        }

        /// <summary>
        /// The control fields below are assigned by InitializeComponent. The constructor reads
        /// listHistorial and the labels only after that call.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ToolStrip tlstrpFooter;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator5;
        private System.Windows.Forms.ToolStripButton btnIniciar;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripButton btnCancelar;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox txtCodigo;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.BindingSource modeloDSBindingSource;
        private BelreVex.Classes_Modelo_labels.ModeloDS modeloDS;
        private BelreVex.Classes_Modelo_labels.Modelo modelo;
        private System.Windows.Forms.BindingSource modeloBindingSource;
        private BelreVex.Classes_Modelo_labels.ModeloTableAdapters.ModeloTableAdapter modeloTableAdapter;
        private System.Windows.Forms.PictureBox picModelo;
        private System.Windows.Forms.Timer timerFoto;
        private System.Windows.Forms.Timer timerCodigo;
        private System.Windows.Forms.TextBox txtModelo;
        private System.Windows.Forms.ToolStripButton btnIngeniero;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
        private System.Windows.Forms.Label lblContador;
        private System.Windows.Forms.Label labelSNP;
        private System.Windows.Forms.TextBox txtWO;
        private System.Windows.Forms.Label labelWO;
        private System.Windows.Forms.TextBox txtCodigoWO;
        private System.Windows.Forms.ListView listHistorial;
        private System.Windows.Forms.ToolStripButton wo;
        private System.Windows.Forms.Panel panelDefectos;
        private System.Windows.Forms.DataVisualization.Charting.Chart chart1;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Panel panelCaja;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator4;
        private System.Windows.Forms.ToolStripButton operador;
        private System.Windows.Forms.ToolStripButton imp;
        private System.Windows.Forms.ComboBox comboBoxModelos;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.ToolStripButton impresionbtn;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator6;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator7;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator8;
        private System.Windows.Forms.ToolStripButton refreshbtn;
        private System.Windows.Forms.PictureBox qrsinglelabel;
        private System.Windows.Forms.Panel panelQR;
        private System.Windows.Forms.Label label14;
        private System.Windows.Forms.Label label13;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Label label12;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.Label label15;
        private System.Windows.Forms.Label label16;
        private System.Windows.Forms.ToolStripButton btnEliminar;
        private System.Windows.Forms.ToolStripButton btnW;
        private System.Windows.Forms.Label labelMuestraWO2;
        private System.Windows.Forms.Label labelMuestraRAN2;
        private System.Windows.Forms.ToolStripButton btnWOP;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator9;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator10;
        private System.Windows.Forms.Label label17;
        private System.Windows.Forms.Label label18;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator11;
        private System.Windows.Forms.ToolStripButton wo1;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.Label txtContadorM20;
        private System.Windows.Forms.Label txtContadorM21;
        private System.Windows.Forms.Label txtContadorAmbos;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label label19;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator12;
        private System.Windows.Forms.ToolStripButton btnimp2;
    }
}
