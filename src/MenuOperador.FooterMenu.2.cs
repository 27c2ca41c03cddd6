/*
 * Replaces the operator form's footer toolbar with two mirrored menus: the ToolStrip is hidden,
 * its buttons are copied into a context menu, and a MENU button with a QR image toggles a
 * scrollable panel of rows built from the same buttons. Entries in both menus keep a reference to
 * their original button, so the original buttons remain the source of behaviour and of enabled
 * state. The context menu copies that state each time it opens, and the panel copies it each time
 * its rows are rebuilt. The file also declares the form's shared state: raw-input interop, PLC and
 * Modbus connections, serial and database handles, timers and designer controls.
 * InitializeFooterMenu has to run before CrearBotonLimpiarColaImpresion, or the clear-queue button
 * is added to the toolbar but gets no menu entry.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO.Ports;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using AForge.Video.DirectShow;
using Modbus.Device;
using MySql.Data.MySqlClient;
using S7.Net;
using BelreVex.Classes;
using BelreVex.Classes.Operador;
using BelreVex.Classes.Utilerias;
using BelreVex.Classes.Historial;
using BelreVex.Classes_Modelo.labels;
using BelreVex.Classes.Vision;
using BelreVex.UI;
using BelreVex.UI.Controls;
using BelreVex.Ventanas_Disyuntivas;
namespace BelreVex
{
    public partial class MenuOperador : Classes_Modelo_labels.BaseScaledForm
    {
        /// <summary>
        /// Video capture source and its reconnect timer; both are assigned and used by other
        /// members of this partial class.
        /// </summary>
        VideoCaptureDevice videoSource;
        private System.Windows.Forms.Timer _reconnectTimer;
        public string id;
        public int con;
        public int escancon;
        private int Filas;
        private int Columnas;
        public DataTable dtWorkOrder { get; private set; }
        public DataTable dtMaterials { get; private set; }
        BelreVex.Ventanas_Disyuntivas.EnsambleJPH _ensambleForm;
        private string _ultimoCodPiezaEscaneado;
        public int def;
        /// <summary>
        /// These three are static, so every MenuOperador instance shares the same date, time and
        /// serial number values.
        /// </summary>
        public static string fecha;
        public static string hora;
        public static string numserie;
        public DataTable defecto { get; private set; }
        private System.Windows.Forms.Timer updateTimer;
        private string contador;
        private System.Windows.Forms.Timer reprocessTimer;
        public DataTable datosEtiqueta;
        private DateTime lastRegisterTime;
        /// <summary>
        /// Defect handling, printing state and footer menu widgets follow; the footer QR panel's
        /// pause counter and timer drive its auto-scroll.
        /// </summary>
        private Operador.DefectoManager defectoManager;
        individual_label individual;
        private Button _btnFooterMenu;
        private ContextMenuStrip _footerMenu;
        private Panel _footerQrMenuPanel;
        private PictureBox _btnFooterMenuQr;
        private Label _btnFooterMenuText;
        private Timer _footerQrMenuScrollTimer;
        /// <summary>
        /// Number of timer ticks to wait before scrolling moves again; ResetFooterQrMenuScroll sets
        /// it to 18 each time the panel returns to the top.
        /// </summary>
        private int _footerQrMenuScrollPauseTicks;
        private Timer _cajaFlowStatusTimer;
        private string _cajaFlowAlertText;
        private Panel _cajaColorLegendPanel;
        /// <summary>
        /// Context menu entry for changing the quality operator; it is also bound as a command and
        /// can appear as a row in the QR panel.
        /// </summary>
        private ToolStripMenuItem _footerChangeQaItem;
        private Timer _qrAutoScrollTimer;
        private Panel _qrAutoScrollContent;
        private int _qrAutoScrollPauseTicks;
        private bool esModelo;
        private System.Windows.Forms.Timer timerPiece;
        private EtiquetaVisionService vision;
        private EtiquetaRoiService roiService;
        private System.Windows.Forms.Timer timerlayout;
        private System.Data.DataTable Numimg;
        private static System.Windows.Forms.Form formZona;
        private bool _startupDataScheduled;
        private bool _modelLoadedFromCodigo;
        private bool _modelLoadInProgress;
        private bool _resizingListHistorialColumns;
        private ConsultaReporte.CajaLogEntry _ultimoContextoCajaLog;
        private bool _logCajaCompletaRegistrado;
        private System.Drawing.Bitmap _cacheCaja;
        private Panel _qrScrollTrack;
        private Panel _qrScrollThumb;
        private bool _qrScrollDragging;
        private int _qrScrollDragOffset;
        /// <summary>
        /// Width of the custom QR scroll bar; menu items reuse the same value as their left
        /// padding.
        /// </summary>
        private const int QrScrollBarWidth = 12;
        private System.Windows.Forms.Timer timerPop;
        private Panel _toolStripBlocker;
        private float scaleX;
        private float scaleY;

        /// <summary>
        /// State for multi-part capture mode, which shows a grid of model input boxes, slot
        /// selector checkboxes and status labels instead of the single-part flow.
        /// </summary>
        private bool _multiPartMode;
        private bool _multiPartStarted;
        private bool _multiPartFinalizing;
        private bool _multiPartPrepared;
        private Panel _multiInputPanel;
        private TableLayoutPanel _multiGrid;
        private TextBox[] _multiModelInputs;
        private Button _multiRetryButton;
        private Label _multiTitleLabel;
        private Label _multiScanLabel;
        private Label _multiScanHintLabel;
        private Label _multiStatusLabel;
        private Label _multiSelectionLabel;
        private FlowLayoutPanel _multiSelectionPanel;
        private CheckBox[] _multiSlotSelectors;
        /// <summary>
        /// Remembers whether the last raw input event came from the scanner device rather than the
        /// keyboard.
        /// </summary>
        private bool _lastRawInputWasScanner;
        private Timer _multiMaterialTimer;
        private bool _multiMaterialRefreshRunning;

        /// <summary>
        /// Adds a "clear print queue" button to the footer strip after a spacer separator. It is
        /// mirrored into the context menu only if that menu already exists, so the call order
        /// matters.
        /// </summary>
        private void CrearBotonLimpiarColaImpresion()
        {
            ToolStripButton btn = new ToolStripButton
            {
                AutoSize = false,
                Font = new Font("Microsoft Sans Serif", 9.75f, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0))),
                ForeColor = SystemColors.ButtonHighlight,
                Image = Properties.Resources.impre,
                ImageTransparentColor = Color.Magenta,
                Name = "btnLimpiarCola",
                Size = new Size(80, 60),
                Text = "Limpiar\ncola",
                TextAlign = ContentAlignment.BottomCenter,
                TextImageRelation = TextImageRelation.Overlay
            };

            // The click handler is attached to the real button, so the menu entry created below
            // reaches it through PerformClick.
            btn.Click += btnLimpiarCola_Click;

            this.tlstrpFooter.Items.Add(new ToolStripSeparator
            {
                AutoSize = false,
                Size = new Size(20, 85)
            });

            this.tlstrpFooter.Items.Add(btn);
            // The button is registered under the command key LIMPIARCOLA; a later entry with the
            // same key would replace this binding.
            if (_footerMenu != null) AddFooterMenuItem("Limpiar cola", "LIMPIARCOLA", btn);
        }

        /// <summary>
        /// Picks an opaque background for QR images: the host control's colour first, then the
        /// form's colour, then the theme form colour. A colour with alpha 0 or equal to Transparent
        /// is skipped, because a QR drawn on it would have no solid backdrop.
        /// </summary>
        private Color GetMenuOperatorQrBackground(Control host = null)
        {
            if (host != null && host.BackColor.A > 0 && host.BackColor != Color.Transparent) return host.BackColor;
            if (this.BackColor.A > 0 && this.BackColor != Color.Transparent) return this.BackColor;
            return UI.ZenlanixTheme.C_FormBg;
        }

        /// <summary>
        /// Builds both footer menus and hides the original toolbar. Does nothing if the toolbar is
        /// null, which leaves every menu field null and makes the other footer methods return
        /// early.
        /// </summary>
        private void InitializeFooterMenu()
        {
            if (tlstrpFooter == null) return;
            // The toolbar stays in the form hidden; its buttons keep their click handlers and
            // enabled state, and every menu entry forwards to them.
            tlstrpFooter.Visible = false;
            wo.Text = "Detalles WO";
            wo.ToolTipText = "Detalles de la Work Order";
            operador.ToolTipText = "Resumen de registros";
            imp.ToolTipText = "Imprimir etiqueta o caja";
            impresionbtn.ToolTipText = "Reimprimir Work Order";
            refreshbtn.ToolTipText = "Actualizar datos SAP";
            btnEliminar.ToolTipText = "Eliminar ultimo registro";
            btnWOP.ToolTipText = "Work Orders abiertas";
            btnEnsamble.ToolTipText = "Eficiencia / Ensamble";
            SlidingStart.ToolTipText = "Sliding";
            btnCapturar.Text = "Capturar";
            btnCapturar.ToolTipText = "Capturar pantalla";

            _footerMenu = new ContextMenuStrip
            {
                BackColor = Color.FromArgb(18, 52, 74),
                ForeColor = Color.White,
                ShowImageMargin = true,
                RenderMode = ToolStripRenderMode.Professional,
                Renderer = new ToolStripProfessionalRenderer(new FooterMenuColorTable()),
                Font = new Font("Microsoft Sans Serif", 13f, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0))),
                Padding = new Padding(6)
            };
            _footerMenu.Opening += FooterMenu_Opening;
            // Focus goes back to the scanner only after the close event has finished. BeginInvoke
            // posts the call to the message queue instead of running it while the menu is still
            // closing.
            _footerMenu.Closed += (s, ev) => BeginInvoke((MethodInvoker)FocusScannerAfterFooterMenu);

            // The order of these calls sets the order of the context menu entries; each one also
            // registers its command key.
            AddFooterMenuItem("Iniciar", "INICIAR", btnIniciar);
            AddFooterMenuItem("Reiniciar corrida", "REINICIAR", btnIngeniero);
            AddFooterMenuItem("Cerrar", "CERRAR", btnCancelar);
            _footerMenu.Items.Add(new ToolStripSeparator());
            AddFooterMenuItem("Detalles WO", "DETALLESWO", wo);
            AddFooterMenuItem("Resumen", "RESUMEN", operador);
            AddFooterMenuItem("Imprimir etiq indiv", "IMPRIMIR", imp);
            AddFooterMenuItem("Reimprimir WO", "REIMPRIMIR", impresionbtn);
            AddFooterMenuItem("Actualizar SAP", "ACTUALIZAR", refreshbtn);
            AddFooterMenuItem("Eliminar ultimo", "ELIMINAR", btnEliminar);
            AddFooterMenuItem("WO abiertas", "WOABIERTAS", btnWOP);
            AddFooterMenuItem("Eficiencia", "EFICIENCIA", btnEnsamble);
            AddFooterMenuItem("Sliding", "SLIDING", SlidingStart);
            AddFooterMenuItem("Capturar", "CAPTURAR", btnCapturar);
            _footerMenu.Items.Add(new ToolStripSeparator());

            // This entry has no toolbar button behind it, so it is added directly and bound as its
            // own command source. Its visibility is decided again in FooterMenu_Opening.
            _footerChangeQaItem = new ToolStripMenuItem("Cambiar calidad")
            {
                BackColor = Color.FromArgb(18, 52, 74),
                ForeColor = Color.White,
                Padding = new Padding(QrScrollBarWidth, 8, 20, 8)
            };
            _footerChangeQaItem.Click += (s, e) => CambiarOperadorCalidad();
            _footerMenu.Items.Add(_footerChangeQaItem);
            _footerMenuCommandBindings["CAMBIARCALIDAD"] = _footerChangeQaItem;

            // The button's top edge sits 58 px above the bottom of the client area and never less
            // than 14 px from the top. With a client height of 600 it is placed at y=542; with a
            // height of 50 it is clamped to 14.
            _btnFooterMenu = new Button
            {
                Name = "_btnFooterMenu",
                Text = "",
                Size = new Size(150, 58),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
                BackColor = Color.FromArgb(21, 76, 107),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft Sans Serif", 11f, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0))),
                TabStop = false,
                Location = new Point(14, Math.Max(14, ClientSize.Height - 58))
            };
            _btnFooterMenu.FlatAppearance.BorderColor = Color.FromArgb(124, 199, 227);
            _btnFooterMenu.FlatAppearance.BorderSize = 2;
            _btnFooterMenu.FlatAppearance.MouseOverBackColor = Color.FromArgb(31, 108, 149);
            _btnFooterMenu.FlatAppearance.MouseDownBackColor = Color.FromArgb(13, 43, 61);
            // The MENU button opens the QR panel, not the context menu. The context menu is built
            // here but this code does not attach it to any control.
            _btnFooterMenu.Click += (s, e) => ToggleFooterQrMenu();
            this.Controls.Add(_btnFooterMenu);

            _btnFooterMenuText = new Label
            {
                Text = "MENU",
                Location = new Point(8, 8),
                Size = new Size(70, 42),
                BackColor = Color.Transparent,
                ForeColor = Color.White,
                Font = new Font("Microsoft Sans Serif", 11f, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0))),
                TextAlign = ContentAlignment.MiddleCenter
            };
            // The button's QR image is generated with the button's own background colour, so it
            // blends in. The hover handler regenerates the image whenever that colour changes.
            _btnFooterMenuQr = new PictureBox
            {
                Image = GenerateFooterMenuQr("FS:MENU", true, Color.FromArgb(21, 76, 107), false),
                Location = new Point(92, 5),
                Size = new Size(48, 48),
                BackColor = Color.FromArgb(21, 76, 107),
                SizeMode = PictureBoxSizeMode.Zoom
            };
            _btnFooterMenu.Controls.Add(_btnFooterMenuText);
            _btnFooterMenu.Controls.Add(_btnFooterMenuQr);
            // The label and picture box cover most of the button and receive clicks and mouse
            // moves themselves. They are wired the same way as the button so that clicking or
            // hovering anywhere on it behaves the same.
            _btnFooterMenuText.Click += (s, e) => ToggleFooterQrMenu();
            _btnFooterMenuQr.Click += (s, e) => ToggleFooterQrMenu();
            _btnFooterMenu.MouseEnter += (s, e) => SetFooterMenuButtonHover(true);
            _btnFooterMenu.MouseLeave += (s, e) => SetFooterMenuButtonHover(false);
            _btnFooterMenuText.MouseEnter += (s, e) => SetFooterMenuButtonHover(true);
            _btnFooterMenuText.MouseLeave += (s, e) => SetFooterMenuButtonHover(false);
            _btnFooterMenuQr.MouseEnter += (s, e) => SetFooterMenuButtonHover(true);
            _btnFooterMenuQr.MouseLeave += (s, e) => SetFooterMenuButtonHover(false);
            _btnFooterMenu.BringToFront();
            PositionFooterMenuButton();
        }

        /// <summary>
        /// Switches the button, and its QR picture box, between the hover colour and the normal
        /// colour. It redraws the QR on the new background so the image does not show a box of the
        /// old colour.
        /// </summary>
        private void SetFooterMenuButtonHover(bool hover)
        {
            if (_btnFooterMenu == null || _btnFooterMenu.IsDisposed) return;
            Color bg = hover
                ? Color.FromArgb(31, 108, 149)
                : Color.FromArgb(21, 76, 107);
            _btnFooterMenu.BackColor = bg;
            if (_btnFooterMenuQr != null && !_btnFooterMenuQr.IsDisposed)
            {
                _btnFooterMenuQr.BackColor = bg;
                _btnFooterMenuQr.Image = GenerateFooterMenuQr("FS:MENU", true, bg, false);
            }
        }

        /// <summary>
        /// Creates a context menu entry that proxies a toolbar item. Its image is copied from the
        /// source item, and a click is forwarded only while the source item is enabled. Nothing is
        /// added when the menu or the source item is null, and a blank command name skips command
        /// registration.
        /// </summary>
        private void AddFooterMenuItem(string text, string command, ToolStripItem sourceItem)
        {
            if (_footerMenu == null || sourceItem == null) return;

            ToolStripMenuItem item = new ToolStripMenuItem(text)
            {
                Image = sourceItem.Image,
                BackColor = Color.FromArgb(18, 52, 74),
                ForeColor = Color.White,
                Padding = new Padding(QrScrollBarWidth, 8, 20, 8)
            };
            item.Click += (s, e) =>
            {
                // The enabled state is read at click time, so an item that was disabled after the
                // menu opened still blocks the click.
                if (!sourceItem.Enabled) return;
                if (sourceItem is ToolStripButton btn)
                {
                    btn.PerformClick();
                    return;
                }
                if (sourceItem is ToolStripMenuItem menuItem)
                {
                    menuItem.PerformClick();
                    return;
                }
                sourceItem.PerformClick();
            };

            // Proxy-to-source pairs are kept so that FooterMenu_Opening can copy each source
            // item's state onto its proxy when the menu opens.
            _footerMenuBindings[item] = sourceItem;
            _footerMenu.Items.Add(item);
            if (!string.IsNullOrWhiteSpace(command)) _footerMenuCommandBindings[command] = sourceItem;
        }

        /// <summary>
        /// Runs each time the context menu opens and copies the current enabled state of every
        /// source item onto its proxy. Disabled proxies stay visible but get a darker background,
        /// grey text and an icon rebuilt for the disabled state.
        /// </summary>
        private void FooterMenu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            _footerMenu.BackColor = Color.FromArgb(18, 52, 74);
            _footerMenu.ForeColor = Color.White;

            foreach (var pair in _footerMenuBindings)
            {
                bool enabled = pair.Value.Enabled;
                pair.Key.Enabled = enabled;
                pair.Key.Visible = true;
                pair.Key.BackColor = enabled ? Color.FromArgb(18, 52, 74) : Color.FromArgb(11, 24, 33);
                pair.Key.ForeColor = enabled ? Color.White : Color.FromArgb(82, 96, 104);
                pair.Key.Image = BuildFooterMenuIcon(pair.Value.Image, enabled);
            }

            if (_footerChangeQaItem != null)
            {
                // The quality-change entry is shown and enabled only while the QA single-part flow
                // applies; otherwise it is hidden completely.
                _footerChangeQaItem.Visible = IsQaSinglePartFlow();
                _footerChangeQaItem.Enabled = IsQaSinglePartFlow();
                _footerChangeQaItem.BackColor = Color.FromArgb(18, 52, 74);
                _footerChangeQaItem.ForeColor = Color.White;
            }
        }

        /// <summary>
        /// The MENU button, its label and its QR image all call this method, so one press opens the
        /// panel and the next press closes it.
        /// </summary>
        private void ToggleFooterQrMenu()
        {
            if (_footerQrMenuPanel != null && _footerQrMenuPanel.Visible)
            {
                HideFooterQrMenu();
                return;
            }

            ShowFooterQrMenu();
        }

        /// <summary>
        /// Rebuilds the panel before showing it, so its rows reflect the current enabled state and
        /// the current QA flow. It then places the panel above the MENU button.
        /// </summary>
        private void ShowFooterQrMenu()
        {
            if (_btnFooterMenu == null || _btnFooterMenu.IsDisposed) return;

            EnsureFooterQrMenuPanel();
            ResizeFooterQrMenuPanel();
            RefreshFooterQrMenuItems();

            int x = Math.Max(8, _btnFooterMenu.Left);
            // The panel's bottom edge is placed 6 px above the button and its top is kept at least
            // 8 px from the top of the form. With the button at top 700 and a panel 680 high, y is
            // 14; with the button at 600, y is clamped to 8, and the panel then overlaps the
            // button.
            int y = Math.Max(8, _btnFooterMenu.Top - _footerQrMenuPanel.Height - 6);
            if (y < 8) y = 8;

            _footerQrMenuPanel.Location = new Point(x, y);
            _footerQrMenuPanel.Visible = true;
            _footerQrMenuPanel.BringToFront();
            // Scrolling restarts at the top after the panel is shown. Auto-scroll is started again
            // here because RefreshFooterQrMenuItems stopped it.
            ResetFooterQrMenuScroll();
            StartFooterQrMenuAutoScroll();
            FocusScannerAfterFooterMenu();
        }

        /// <summary>
        /// Hides the panel and stops its auto-scroll timer, then returns input focus to the scanner
        /// so the next scan is not lost.
        /// </summary>
        private void HideFooterQrMenu()
        {
            if (_footerQrMenuPanel != null) _footerQrMenuPanel.Visible = false;
            StopFooterQrMenuAutoScroll();
            FocusScannerAfterFooterMenu();
        }

        /// <summary>
        /// Creates the panel only once, or again if it has been disposed. The size set here is
        /// provisional, because ResizeFooterQrMenuPanel replaces it before the panel is shown.
        /// </summary>
        private void EnsureFooterQrMenuPanel()
        {
            if (_footerQrMenuPanel != null && !_footerQrMenuPanel.IsDisposed) return;

            _footerQrMenuPanel = new Panel
            {
                Name = "_footerQrMenuPanel",
                BackColor = Color.FromArgb(18, 52, 74),
                BorderStyle = BorderStyle.FixedSingle,
                Visible = false,
                TabStop = false,
                Size = new Size(520, Math.Min(680, Math.Max(500, ClientSize.Height - 120))),
                AutoScroll = true
            };
            this.Controls.Add(_footerQrMenuPanel);
            _footerQrMenuPanel.BringToFront();
        }

        /// <summary>
        /// Fits the panel to the client area: width is client width minus 16, kept between 320 and
        /// 520; height is client height minus 110, kept between 360 and 680. A 1024x768 client
        /// gives 520x658; a 300x400 client gives 320x360, which is wider than the client area.
        /// </summary>
        private void ResizeFooterQrMenuPanel()
        {
            if (_footerQrMenuPanel == null || _footerQrMenuPanel.IsDisposed) return;
            int width = Math.Min(520, Math.Max(320, ClientSize.Width - 16));
            int height = Math.Min(680, Math.Max(360, ClientSize.Height - 110));
            _footerQrMenuPanel.Size = new Size(width, height);
        }

        /// <summary>
        /// Rebuilds every row from scratch. Auto-scroll is stopped and layout suspended first, so
        /// the timer cannot scroll a panel that is half cleared. The finally block resumes layout
        /// even if building a row throws.
        /// </summary>
        private void RefreshFooterQrMenuItems()
        {
            if (_footerQrMenuPanel == null) return;
            StopFooterQrMenuAutoScroll();
            _footerQrMenuPanel.SuspendLayout();
            try
            {
                ResetFooterQrMenuScroll();
                _footerQrMenuPanel.AutoScrollMinSize = Size.Empty;
                // Disposing a WinForms control removes it from its parent's collection, so the
                // loop always takes index 0 until the collection is empty. Each row's images are
                // released before the row itself is disposed.
                while (_footerQrMenuPanel.Controls.Count > 0)
                {
                    Control oldRow = _footerQrMenuPanel.Controls[0];
                    DisposeFooterQrRowImages(oldRow);
                    oldRow.Dispose();
                }

                // y is the top position of the next row; each AddFooterQrMenuRow call places its
                // row there and advances y through the ref parameter.
                int y = 8;
                AddFooterQrMenuRow("Iniciar", "INICIAR", btnIniciar, ref y);
                AddFooterQrMenuRow("Reiniciar corrida", "REINICIAR", btnIngeniero, ref y);
                AddFooterQrMenuRow("Detalles WO", "DETALLESWO", wo, ref y);
                AddFooterQrMenuRow("Resumen", "RESUMEN", operador, ref y);
                AddFooterQrMenuRow("IMPRIMIR ETIQ INDIV", "IMPRIMIR", imp, ref y);
                AddFooterQrMenuRow("Reimprimir WO", "REIMPRIMIR", impresionbtn, ref y);
                AddFooterQrMenuRow("Actualizar SAP", "ACTUALIZAR", refreshbtn, ref y);
                AddFooterQrMenuRow("WO abiertas", "WOABIERTAS", btnWOP, ref y);
                AddFooterQrMenuRow("Eficiencia", "EFICIENCIA", btnEnsamble, ref y);
                AddFooterQrMenuRow("Capturar", "CAPTURAR", btnCapturar, ref y);
                // The Zebra status row appears only if its button exists, and the quality-change
                // row only during the QA single-part flow, so the number of rows varies between
                // calls.
                if (_btnZebraMonitor != null) AddFooterQrMenuRow("Zebra status", "ZEBRASTATUS", _btnZebraMonitor, ref y);
                if (IsQaSinglePartFlow()) AddFooterQrMenuRow("Cambiar calidad", "CAMBIARCALIDAD", _footerChangeQaItem, ref y);
                AddFooterQrMenuRow("Cerrar operador", "CERRAR", btnCancelar, ref y);
                // The close row has no source item; its CLOSE command is handled by the row code
                // itself.
                AddFooterQrMenuRow("Cerrar menu", "CLOSE", null, ref y);

                // The scrollable height is the bottom of the last row plus 56 px, so the last row
                // can be scrolled fully into view above the bottom edge.
                _footerQrMenuPanel.AutoScrollMinSize = new Size(0, y + 56);
                ResetFooterQrMenuScroll();
            }
            finally
            {
                _footerQrMenuPanel.ResumeLayout(false);
            }
        }

        /// <summary>
        /// Scrolls back to the top, sets an 18-tick pause before auto-scroll moves, and sets the
        /// next scroll direction to 1.
        /// </summary>
        private void ResetFooterQrMenuScroll()
        {
            if (_footerQrMenuPanel == null) return;
            _footerQrMenuPanel.AutoScrollPosition = Point.Empty;
            _footerQrMenuScrollPauseTicks = 18;
            _footerQrMenuScrollDirection = 1;
        }

        /// <summary>
        /// Walks the row's controls depth-first and disposes images that belong only to the QR
        /// rows. An image is left alone if it is the same object as a footer toolbar item's image
        /// or the quality item's image, because disposing it would break those items.
        /// </summary>
        private void DisposeFooterQrRowImages(Control control)
        {
            foreach (Control child in control.Controls) DisposeFooterQrRowImages(child);
            if (!(control is PictureBox pic) || pic.Image == null) return;
            Image img = pic.Image;
            if (tlstrpFooter != null)
                foreach (ToolStripItem ti in tlstrpFooter.Items)
                    if (ti.Image == img) return;
            if (_footerChangeQaItem != null && _footerChangeQaItem.Image == img) return;
            // The picture box's image is cleared before the bitmap is disposed, so the control
            // never refers to a disposed image.
            pic.Image = null;
            img.Dispose();
        }


        /// <summary>
        /// Win32 raw input functions: registering for raw input, reading the data of an input
        /// event, and looking up a device's information, such as its name, so that scanner input
        /// can be told apart from keyboard input.
        /// </summary>
        [DllImport("User32.dll")]
        private static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] pRawInputDevices, uint uiNumDevices, uint cbSize);

        [DllImport("User32.dll")]
        private static extern uint GetRawInputData(IntPtr hRawInput, uint uiCommand, IntPtr pData, ref uint pcbSize, int cbSizeHeader);

        [DllImport("User32.dll")]
        private static extern uint GetRawInputDeviceInfo(IntPtr hDevice, uint uiCommand, StringBuilder pData, ref uint pcbSize);

        /// <summary>
        /// Win32 command codes: RID_INPUT asks GetRawInputData for the input data, and
        /// RIDI_DEVICENAME asks GetRawInputDeviceInfo for the device name string.
        /// </summary>
        const int RID_INPUT = 0x10000003;
        const int RIDI_DEVICENAME = 0x20000007;
        /// <summary>
        /// PLC connections: Modbus TCP masters on port 502 polled by timers, plus an S7 PLC handled
        /// by its own timer.
        /// </summary>
        TcpClient tcp;
        IModbusMaster master;
        Timer timerplcr;
        private Timer timerSmart;
        private Plc smartPlc;
        System.Windows.Forms.Timer timerModbusDouble;
        TcpClient tcpModbusDouble;
        IModbusMaster masterModbusDouble;
        private const int PLC_PORT_DOUBLE = 502;
        private const ushort REG_INPUT_STATUS_DOUBLE = 10;
        private System.Windows.Forms.Timer timerDif;
        private TcpClient tcpDif;
        private NModbus.IModbusMaster masterDif;

        /// <summary>
        /// Unit identifier used on the Modbus connection behind masterDif.
        /// </summary>
        private const byte UNIT_ID_DIF = 1;

        private const ushort DeltaMBase0 = 2048;
        private const ushort MIndex = 1;
        /// <summary>
        /// This address is the base address plus the index: 2048 + 1 = 2049.
        /// </summary>
        private const ushort MDifAddress0 = 2049;
        string _activeSinglePrinterName;
        bool _suppressSinglePrintToast;
        private Label _lblInfoNgCaja;
        private Label _lblInfoMetaDpr;
        private Label _lblInfoDprReal;
        /// <summary>
        /// Number of remaining boxes at which the blinking low-material alert panel is shown.
        /// </summary>
        private const int LowMaterialBoxesThreshold = 5;
        private Panel _lowMaterialAlertPanel;
        private Label _lowMaterialAlertTitle;
        private Label _lowMaterialAlertBody;
        private Timer _lowMaterialAlertBlinkTimer;
        private bool _lowMaterialAlertBlinkState;
        /// <summary>
        /// Status strings for single-label printing: a label moves from printed, to scanned and
        /// waiting for QA, to closed.
        /// </summary>
        private const string PrinterSinglePrinted = "Printed";
        private const string PrinterSingleScannedPendingQa = "ScannedPendingQa";
        private const string PrinterSingleClosed = "Closed";

        /// <summary>
        /// Set while QA is closing an NG result.
        /// </summary>
        private bool _qaClosingNg;

        private Panel _panelInfoRuntime;
        private Label _lblInfoParteRuntime;
        private Label _lblInfoSapRuntime;
        private Label _lblInfoCajaRuntime;
        private Label _lblInfoConteoRuntime;
        private Label _lblInfoNgRuntime;
        private Label _lblOlsReleasePendienteRuntime;
        private ToolTip _olsReleasePendienteTooltip;
        /// <summary>
        /// Zebra printer monitor button; when it exists, the QR menu adds a "Zebra status" row for
        /// it.
        /// </summary>
        private ToolStripButton _btnZebraMonitor;

        private System.Windows.Forms.Timer timerArduino;

        private SerialPort puerto;
        /// <summary>
        /// Minimum number of seconds between serial port actions.
        /// </summary>
        private const int SerialCooldownSeconds = 15;

        private MySqlConnection conn;
        private int totalRegistros = 0;
        private bool modeloListo = false;

        Label labelAlert;

        private const int PLC_PORT = 502;
        private const ushort REG_INPUT_STATUS = 10;

        /// <summary>
        /// Recorded defects, plus the state of the update check button and its timer.
        /// </summary>
        private List<RegistroDefecto> _defectos;
        private ToolStripButton _updateButton;
        private System.Windows.Forms.Timer _updateTimer;
        private bool _updateScheduled;
        private bool _checkingUpdate;

        private PictureBox a;
        /// <summary>
        /// Footer toolbar from the designer; InitializeFooterMenu hides it, but its buttons remain
        /// the command sources for both menus.
        /// </summary>
        private ToolStrip tlstrpFooter;
        private ToolStripSeparator toolStripSeparator5;
        private ToolStripButton btnIniciar;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripButton btnCancelar;
        private ToolStripSeparator toolStripSeparator2;
        private Label label1;
        private TextBox txtCodigo;
        private Label label2;
        private BindingSource modeloDSBindingSource;
        private Classes_Modelo_labels.ModeloDS modeloDS;
        private Classes_Modelo_labels.Modelo modelo;
        private BindingSource modeloBindingSource;
        private Classes_Modelo_labels.ModeloTableAdapters.ModeloTableAdapter modeloTableAdapter;
        private PictureBox picModelo;
        private System.Windows.Forms.Timer timerFoto;
        private System.Windows.Forms.Timer timerCodigo;
        private TextBox txtModelo;
        private ToolStripButton btnIngeniero;
        private ToolStripSeparator toolStripSeparator3;
        private Label lblContador;
        private Label labelSNP;
        private TextBox txtWO;
        private Label labelWO;
        private TextBox txtCodigoWO;
        private ListView listHistorial;
        private ToolStripButton wo;
        private Panel panelDefectos;
        private System.Windows.Forms.DataVisualization.Charting.Chart chart1;
        private Label label10;
        private Label label3;
        private Panel panelCaja;
        private ToolStripSeparator toolStripSeparator4;
        private ToolStripButton operador;
        private ToolStripButton imp;
        private UI.Controls.ZenlanixComboBox ensamble_ins;
        private Label label5;
        private UI.Controls.ZenlanixComboBox comboBoxModelos;
        private Label label4;
        private ToolStripButton impresionbtn;
        private ToolStripSeparator toolStripSeparator6;
        private ToolStripSeparator toolStripSeparator7;
        private ToolStripSeparator toolStripSeparator8;
        private ToolStripButton refreshbtn;
        private PictureBox qrsinglelabel;
        private Panel panelQR;
        private Label label14;
        private Label label13;
        private Label label7;
        private Label label12;
        private Label label11;
        private Label label6;
        private UI.Controls.ZenlanixComboBox comboBox1;
        private Label label8;
        private Label label9;
        private Label label15;
        private Label label16;
        private ToolStripButton btnEliminar;
        private ToolStripButton btnW;
        private Label labelMuestraWO2;
        private Label labelMuestraRAN2;
        private ToolStripButton btnWOP;
        private ToolStripSeparator toolStripSeparator9;
        private ToolStripSeparator toolStripSeparator10;
        private Label label17;
        private Label label18;
        private Label label19;
        private ToolStripSeparator toolStripSeparator11;
        private ToolStripButton btnEnsamble;
        private Label label20;
        private Label label21;
        private Panel PanelAlert;
        private UI.Controls.ZenlanixComboBox snp_ele;
        private Label label22;
        private ToolStripSeparator toolStripSeparator12;
        private ToolStripButton SlidingStart;
        private Panel panelProgreso;
        private PictureBox camera;
        private ToolStripButton btnCapturar;
        private Panel panelcamaraIA;
        private Label label23;
        private Panel PanelEnsJPH;
        private Panel panelinfo;
    }
}
