/*
 * Shows a borderless, top-most Windows Forms alert while database calls fail, and retries the
 * failing call on a UI timer. DbSafe.TryConAlerta runs an action once. When a filter accepts the
 * exception, it stores the action, the filter and the alert text in static fields, shows the alert
 * through AlertaConexionMgr, and starts a timer. Each tick calls EjecutarReintento until the
 * action succeeds or throws something the filter rejects, and either outcome clears the state and
 * hides the alert. AlertaConexionMgr keeps one form instance, and the form's setters marshal to
 * the UI thread with BeginInvoke. Only one pending action is held, so a later failing call
 * replaces the earlier one.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BelreVex.Operador
{
    // ─────────────────────────── FORM ────────────────────────────
    public class AlertaConexion : Form
    {
        private Label _lblMensaje;
        private Label _lblTitulo;
        /// <summary>
        /// Hidden by default and toggled only through ApplyEscHintVisibility, which copies
        /// AllowEscClose into its Visible flag.
        /// </summary>
        private Label _lblEscHint;

        /// <summary>
        /// Setting this alone does not update the hint label, so callers must follow it with
        /// ApplyEscHintVisibility, as AlertaConexionMgr does in both Show and Update.
        /// </summary>
        public bool AllowEscClose { get; set; } = false;

        private System.ComponentModel.IContainer components = null;

        public AlertaConexion()
        {
            // InitializeComponent sets an 800x450 client size and BuildUI then sets 510x310, so
            // BuildUI must run second for the smaller alert size to take effect.
            InitializeComponent();
            BuildUI();
        }

        private void BuildUI()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Color.White;
            Size = new Size(510, 310);
            // The 5-pixel padding keeps panelBorde off the form edges, so a strip of the white
            // form background shows around the dark panel as the window's outline.
            Padding = new Padding(5);
            // KeyPreview makes the form receive key presses before its child controls, so the
            // Escape handler fires whichever control has focus.
            KeyPreview = true;
            KeyDown += AlertaConexion_KeyDown;

            // Borde
            var panelBorde = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(60, 60, 60)
            };
            Controls.Add(panelBorde);

            // Encabezado
            var panelHeader = new Panel
            {
                Dock = DockStyle.Top,
                Height = 54,
                BackColor = Color.Firebrick
            };
            _lblTitulo = new Label
            {
                Text = "SIN CONEXIÓN A BASE DE DATOS",
                Dock = DockStyle.Fill,
                ForeColor = Color.White,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Arial", 16.0f, FontStyle.Bold)
            };
            panelHeader.Controls.Add(_lblTitulo);
            panelBorde.Controls.Add(panelHeader);

            // Mensaje
            _lblMensaje = new Label
            {
                Text = "Intentando reconectar automáticamente…",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Arial", 18.0f, FontStyle.Bold),
                ForeColor = Color.White,
                Padding = new Padding(16)
            };
            panelBorde.Controls.Add(_lblMensaje);

            // Nota inferior
            var lblNota = new Label
            {
                Text = "La aplicación reintentará y cerrará este aviso al corregirse.",
                Dock = DockStyle.Bottom,
                Height = 28,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.Gainsboro
            };
            panelBorde.Controls.Add(lblNota);

            // Starts hidden; it appears only when AllowEscClose is true and ApplyEscHintVisibility
            // has run.
            _lblEscHint = new Label
            {
                Text = "Pulsa ESC para cerrar este aviso y, después, cierra y vuelve a abrir el programa.",
                Dock = DockStyle.Bottom,
                Height = 36,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.WhiteSmoke,
                Font = new Font("Arial", 10.0f, FontStyle.Bold),
                Visible = false
            };
            panelBorde.Controls.Add(_lblEscHint);
        }

        public void SetTitle(string titulo)
        {
            // Each setter can be called from any thread: off the UI thread it queues the change
            // with BeginInvoke and returns without waiting, so the label may change slightly after
            // the call returns.
            if (InvokeRequired) BeginInvoke((Action)(() => _lblTitulo.Text = titulo));
            else _lblTitulo.Text = titulo;
        }

        public void SetMessage(string texto)
        {
            if (InvokeRequired) BeginInvoke((Action)(() => _lblMensaje.Text = texto));
            else _lblMensaje.Text = texto;
        }

        /// <summary>
        /// AllowEscClose is read when the queued delegate runs, not at the time of the call, so the
        /// last value set wins.
        /// </summary>
        public void ApplyEscHintVisibility()
        {
            if (InvokeRequired) BeginInvoke((Action)(() => _lblEscHint.Visible = AllowEscClose));
            else _lblEscHint.Visible = AllowEscClose;
        }

        /// <summary>
        /// Hides instead of closing, so the instance stays undisposed and AlertaConexionMgr can
        /// show it again without rebuilding the controls.
        /// </summary>
        public void CerrarSuave()
        {
            if (InvokeRequired) BeginInvoke((Action)Hide);
            else Hide();
        }

        private void AlertaConexion_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape does nothing unless AllowEscClose is true, so alerts shown with allowEsc
            // false can only be hidden by code, for example when a retry succeeds.
            if (e.KeyCode == Keys.Escape && AllowEscClose)
            {
                CerrarSuave();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Only the designer container is disposed here; the panels and labels are disposed with
        /// the form's control collection by the base class.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(800, 450);
            Text = "AlertaConexion";
        }
    }

    // ────────────────────────── MANAGER ──────────────────────────
    public static class AlertaConexionMgr
    {
        /// <summary>
        /// Single shared alert; stays null until the first Show and is replaced by Ensure once the
        /// previous instance has been disposed.
        /// </summary>
        private static AlertaConexion _form;

        private static void Ensure()
        {
            if (_form == null || _form.IsDisposed)
                _form = new AlertaConexion();
        }

        /// <summary>
        /// Reports false when no form was ever created, so callers can test it without forcing
        /// creation.
        /// </summary>
        public static bool Visible => _form != null && _form.Visible;

        /// <summary>
        /// The escape flag is set before the hint is refreshed so that the two match. Show is
        /// called only on a hidden form. A null or blank title keeps whatever title the form
        /// already has, while the message is always replaced. Any failure from Activate is
        /// swallowed.
        /// </summary>
        public static void Show(string mensaje, string titulo = null, bool allowEsc = false)
        {
            Ensure();
            _form.AllowEscClose = allowEsc;
            _form.ApplyEscHintVisibility();
            if (!_form.Visible) _form.Show();
            if (!string.IsNullOrWhiteSpace(titulo)) _form.SetTitle(titulo);
            _form.SetMessage(mensaje);
            try { _form.Activate(); } catch { /* ignore */ }
        }

        /// <summary>
        /// Never creates or shows a form: with no live instance it returns at once. A null or blank
        /// message or title keeps the current text, and a null allowEsc leaves the escape behaviour
        /// unchanged.
        /// </summary>
        public static void Update(string mensaje = null, string titulo = null, bool? allowEsc = null)
        {
            if (_form == null || _form.IsDisposed) return;
            if (allowEsc.HasValue)
            {
                _form.AllowEscClose = allowEsc.Value;
                _form.ApplyEscHintVisibility();
            }
            if (!string.IsNullOrWhiteSpace(titulo)) _form.SetTitle(titulo);
            if (!string.IsNullOrWhiteSpace(mensaje)) _form.SetMessage(mensaje);
        }

        public static void Hide()
        {
            // Null-safe: it hides the form but keeps the instance for reuse, and swallows any
            // exception from the hide.
            try { _form?.CerrarSuave(); } catch { /* ignore */ }
        }
    }

    // ──────────────────────── HELPER RETRIES ─────────────────────
    public static class DbSafe
    {
        /// <summary>
        /// A Windows Forms timer, so ticks and therefore retries run on the UI thread; it is
        /// created lazily once and reused by every later failure.
        /// </summary>
        private static System.Windows.Forms.Timer _retryTimer;
        /// <summary>
        /// The action to retry; null means nothing is pending, and a tick that finds it null only
        /// stops the timer.
        /// </summary>
        private static Action _pendingAction;
        private static Func<Exception, bool> _shouldRetry;
        /// <summary>
        /// The last title and message are kept here so that every retry can repaint the alert with
        /// the same text through AlertaConexionMgr.Update.
        /// </summary>
        private static string _tituloActual = "Alerta";
        private static string _mensajeActual = "Reintentando…";
        private static int _retryMs = 5000;
        private static bool _allowEsc = false;

        /// <summary>
        /// Runs accion synchronously. On success it hides any visible alert, even one raised by an
        /// earlier call, and clears pending state. When shouldRetry accepts the exception, the
        /// exception is swallowed and the caller returns normally while retries continue on the
        /// timer. Exceptions the filter rejects propagate to the caller unchanged.
        /// </summary>
        public static void TryConAlerta(
            Action accion,
            Func<Exception, bool> shouldRetry,
            string titulo,
            string mensaje,
            int retryMillis,
            bool allowEsc = false)
        {
            try
            {
                accion();
                if (AlertaConexionMgr.Visible)
                    AlertaConexionMgr.Hide();

                Limpiar();
            }
            catch (Exception ex) when (shouldRetry(ex))
            {
                _shouldRetry = shouldRetry;
                _tituloActual = titulo ?? "Alerta";
                _mensajeActual = mensaje ?? "Reintentando…";
                // Non-positive intervals fall back to the default: retryMillis 0 or -1 gives 5000
                // ms, while 3000 stays 3000.
                _retryMs = retryMillis > 0 ? retryMillis : 5000;
                _allowEsc = allowEsc;
                _pendingAction = accion;

                AlertaConexionMgr.Show(_mensajeActual, _tituloActual, _allowEsc);

                // The Tick handler is attached only when the timer is first created, so repeated
                // failures do not stack extra handlers.
                if (_retryTimer == null)
                {
                    _retryTimer = new System.Windows.Forms.Timer();
                    _retryTimer.Tick += (s, e2) => EjecutarReintento();
                }
                _retryTimer.Interval = _retryMs;
                // The interval is updated even when the timer is already running, but Start is
                // called only if it is stopped.
                if (!_retryTimer.Enabled) _retryTimer.Start();
            }
        }

        /// <summary>
        /// Called on every timer tick. Success clears the state and hides the alert. A retryable
        /// exception leaves the timer running and refreshes the alert. Any other exception clears
        /// the state, hides the alert and is logged instead of rethrown.
        /// </summary>
        private static void EjecutarReintento()
        {
            if (_pendingAction == null)
            {
                // Detener el Timer si quedó vivo por algún motivo
                Limpiar();
                return;
            }

            try
            {
                _pendingAction();
                // Éxito → apagar frame, detener timer
                Limpiar();
                AlertaConexionMgr.Hide();
            }
            catch (Exception ex) when (_shouldRetry != null && _shouldRetry(ex))
            {
                // Reintento de nuevo
                AlertaConexionMgr.Update(_mensajeActual, _tituloActual, _allowEsc);
            }
            catch (Exception ex)
            {
                // Error inesperado → también apagar frame para no “quedarse negro”
                Limpiar();
                AlertaConexionMgr.Hide();
                // The original caller already returned when the first failure was swallowed, so
                // this trace entry is the only record of the exception.
                System.Diagnostics.Trace.TraceError(ex.ToString());
            }
        }

        /// <summary>
        /// Stops the timer without disposing it and keeps the last title, message and interval.
        /// Only the action and the filter are cleared, which is what makes a stray tick stop
        /// itself.
        /// </summary>
        private static void Limpiar()
        {
            _retryTimer?.Stop();
            _pendingAction = null;   // ← clave
            _shouldRetry = null;
        }

        // --- Detectors reutilizables ---

        private static bool EsConexion(Exception ex)
        {
            // Non-MySQL exceptions never count. Listed error numbers count at once, and any other
            // MySqlException is matched on its lowercased message text.
            if (!(ex is MySql.Data.MySqlClient.MySqlException myEx)) return false;
            if (myEx.Number == 1153) return false; // packet too large: retrying cannot succeed
            switch (myEx.Number)
            {
                case 2003: // unable to connect / any error connecting
                case 2002: // can't connect via socket
                case 2006: // server has gone away
                case 1042: // cannot establish connection
                case 1152:
                case 1153:
                case 0:    // Connector/.NET: errores de protocolo/IO
                case 2013: // Lost connection to MySQL server (during query)
                    return true;
            }
            // Por texto
            var msg = (myEx.Message ?? "").ToLowerInvariant();
            // The substring tests are loose: "connect" also matches words such as "connection" or
            // "disconnected" anywhere in the message.
            return msg.Contains("timeout") ||
                   msg.Contains("reading communication packet") ||
                   msg.Contains("connect") || msg.Contains("handshake");
        }

        /// <summary>
        /// Accepts only the two lock-related MySQL error numbers noted below; everything else
        /// propagates from TryConAlerta.
        /// </summary>
        private static bool EsDeadlockOLockWait(Exception ex)
        {
            if (!(ex is MySql.Data.MySqlClient.MySqlException myEx)) return false;
            return myEx.Number == 1213 ||  // Deadlock found
                   myEx.Number == 1205;    // Lock wait timeout
        }

        private static bool EsTooManyConnections(Exception ex)
        {
            if (!(ex is MySql.Data.MySqlClient.MySqlException myEx)) return false;
            return myEx.Number == 1040;    // Too many connections
        }

        /// <summary>
        /// Used only by ThrowIfEsquema; these errors are never passed to a retry helper.
        /// </summary>
        private static bool EsErrorEsquema(Exception ex)
        {
            if (!(ex is MySql.Data.MySqlClient.MySqlException myEx)) return false;
            return myEx.Number == 1054 || // Unknown column
                   myEx.Number == 1146 || // Table doesn't exist
                   myEx.Number == 1064;   // Syntax error
        }

        // Helpers “paquete”

        public static void TryConexion(Action accion, string mensaje = "Sin conexión a BD. Reintentando en 5s…")
            => TryConAlerta(accion, EsConexion, "SIN CONEXIÓN A BASE DE DATOS", mensaje, retryMillis: 5000, allowEsc: false);

        /// <summary>
        /// Same flow as TryConexion, but it filters on lock errors and retries every 3000 ms.
        /// </summary>
        public static void TryDeadlockOLockWait(Action accion, string mensaje = "Reintentando por bloqueo (deadlock/lock wait)…")
            => TryConAlerta(accion, EsDeadlockOLockWait, "BLOQUEO DE BD DETECTADO", mensaje, retryMillis: 3000, allowEsc: false);

        /// <summary>
        /// Retries every 10000 ms when the server reports error 1040.
        /// </summary>
        public static void TryTooManyConnections(Action accion, string mensaje = "Demasiadas conexiones al servidor. Reintentando cada 10s…")
            => TryConAlerta(accion, EsTooManyConnections, "SERVIDOR SATURADO", mensaje, retryMillis: 10000, allowEsc: false);

        // Para errores de esquema: no reintentar, pero sí mostrar alerta y propagar
        public static void ThrowIfEsquema(Exception ex)
        {
            // Any other exception makes this return silently, so the caller continues with its own
            // handling. Schema errors show the alert with Escape enabled before rethrowing.
            if (EsErrorEsquema(ex))
            {
                AlertaConexionMgr.Show(
                    "Error de esquema (columna/tabla/SQL). Contacta a sistemas.\n\nPulsa ESC para cerrar este aviso y, después, cierra y vuelve a abrir el programa.",
                    "ERROR DE ESQUEMA",
                    allowEsc: true);
                throw ex; // relanza para que lo atrape el caller
            }
        }
    }
}
