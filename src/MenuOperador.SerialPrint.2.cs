/*
 * Handles the operator menu's single scan box and its supporting work. It parses several label
 * shapes: SAP QR codes, P-prefixed part-with-serial codes, three-piece L21c labels and ventilas
 * codes. It checks parameters for duplicates against in-memory records and the report database,
 * and decides whether a scan may start a new model or is blocked by the running one. A runtime
 * info panel is built once over panelinfo and refreshed from Program's static model, SNP, WO and
 * SAP/OLS flags together with the counter and defect lists. It also adds an optional Zebra status
 * button to the footer and finds the CH340/Arduino serial port through WMI. Reprint and delete
 * actions require a supervisor payroll dialog followed by a password, and print contexts are built
 * per slot for single or multi-part mode.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Data.SQLite;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using BelreVex.Consulta_Altas.SAP;
using BelreVex.Ventanas_Disyuntivas;
using BelreVex.Classes_Modelo_labels;
using BelreVex.ZebraMonitor;
using Timer = System.Windows.Forms.Timer;
using ZXing;

namespace BelreVex
{
    /// <summary>
    /// Formulario principal o de menú del sistema de trazabilidad.
    /// Hereda de <see cref="BaseScaledForm"/> para conservar el escalado dinámico de todos los controles.
    /// </summary>
    /// <remarks>
    /// El formulario se divide en tres secciones principales:
    /// <list type="bullet">
    ///   <item><description><b>Menú de modelos (panelModelos):</b> muestra una lista de botones por número de parte,
    ///     permitiendo al operador seleccionar el modelo a producir.</description></item>
    ///   <item><description><b>Panel de trabajo (panelgenerate):</b> muestra los detalles del modelo activo y
    ///     permite iniciar o reiniciar la producción.</description></item>
    ///   <item><description><b>Panel de caja virtual (panelCaja):</b> cuadrícula visual de celdas que se ilumina
    ///     a medida que se escanean etiquetas completadas.</description></item>
    /// </list>
    ///
    /// Antes de iniciar la producción, se solicita una nómina de supervisor y contraseña para validar acceso.
    /// Durante el proceso, se conecta a una Arduino por puerto serial (CH340) para activar luces y buzzer.
    ///
    /// El operador también puede aplicar marcas o defectos a partes ya escaneadas mediante códigos con prefijos:
    /// - <c>Dxxx</c>: marca un defecto asociado a la última etiqueta leída.
    /// - <c>FDxxx</c>: aplica un defecto retroactivo a una etiqueta específica.
    /// - <c>LASERxxx</c>: aplica un marcado láser específico
    ///
    /// La integración con SAP permite cargar los datos de la orden de trabajo, validar el estado,
    /// controlar los avances de producción y sincronizar cada escaneo con el servidor OLS externo
    /// mediante <see cref="Consulta_Altas.SAP.Credencials.OLS"/>.
    ///
    /// Si la fecha del sistema no coincide con el servidor SAP, se ejecutará una sincronización automática.
    /// </remarks>
    public partial class MenuOperador : BaseScaledForm
    {
        /// <summary>
        /// Treats a code as a SAP QR when splitting on the two-character separator "-*" gives at
        /// least five pieces and the fifth piece has a hyphen that is neither its first nor its
        /// last character; "A-*B-*C-*D-*X-9" passes because the last hyphen in "X-9" is at index 1
        /// of length 3.
        /// </summary>
        private static bool EsSapQr(string qr)
        {
            var partes = qr.Split(new[] { "-*" }, StringSplitOptions.None);
            // With fewer than five pieces there is no fifth field to inspect, so the code is
            // rejected before indexing.
            if (partes.Length < 5) return false;
            int ultimoGuion = partes[4].LastIndexOf('-');
            return ultimoGuion > 0 && ultimoGuion < partes[4].Length - 1;
        }

        /// <summary>
        /// Clears the virtual box progress and blink fields. With open 0 it hides and empties the
        /// grid and, in single-part mode, also forgets the loaded model; any other value keeps the
        /// grid size and refills every cell with 0.
        /// </summary>
        private void ReiniciarCaja(int open = 0)
        {
            celdaActual = 0;
            celdaParpadeante = -1;
            qaTemp = null;
            parpadeosRestantes = 0;
            mostrarColorAlternativo = false;
            timerlayout.Stop();

            // A new list replaces the old one, so in the hidden case estadoCeldas stays empty
            // until a grid size is set again.
            estadoCeldas = new List<int>();

            if (open == 0)
            {
                debeDibujar = false;
                // Zero rows and columns mark that no box layout is loaded.
                Filas = 0; Columnas = 0;
                panelCaja.Visible = false;
                InvalidarCaja();

                // Multi-part mode leaves the static Program model fields untouched; only
                // single-part mode clears model, SNP, description, client and area and flags the
                // model as unloaded, which reopens model-start scans.
                if (!IsMultiPartMode)
                {
                    Program.modelo = "";
                    Program.snp = 0;
                    Program.descripcion = "";
                    Program.clientem = "";
                    Program.area = "";
                    MarkModelUnloadedForSingleInput();
                }
            }
            else
            {
                // Sizes the state list to Filas × Columnas zeros before repainting; a 3×4 box
                // gives 12 cells, all reset to 0.
                estadoCeldas = Enumerable.Repeat(0, Filas * Columnas).ToList();
                InvalidarCaja();
            }
        }

        /// <summary>
        /// Returns the qr_code of the most recently created report_realease row for the work order
        /// and part, or an empty string when no row matches.
        /// </summary>
        private string GetLastQrCodeFromDatabase(string workOrder, string numberPart)
        {
            using (MySqlConnection conexion = Conexion.ObtenerConexion())
            {
                string query = @"
        SELECT qr_code
        FROM trazabilidad.report_realease
        WHERE work_order = @wo AND number_part = @part
        ORDER BY created DESC
        LIMIT 1;";

                using (MySqlCommand comando = new MySqlCommand(query, conexion))
                {
                    comando.Parameters.AddWithValue("@wo", workOrder);
                    comando.Parameters.AddWithValue("@part", numberPart);
                    // The connection opens only after both parameters are bound; the connection
                    // and the command are disposed when the method returns.
                    conexion.Open();
                    object result = comando.ExecuteScalar();
                    // A null scalar means no matching row; a DBNull value becomes an empty string
                    // through ToString.
                    return result == null ? string.Empty : result.ToString();
                }
            }
        }


        /// <summary>
        /// Parses a part-with-serial scan that must start with P, in any case, in one of two
        /// shapes. The first is P&lt;model&gt;:&lt;serial&gt;, where the model needs at least three
        /// hyphen pieces. The second is P followed by hyphen pieces, where the first three form the
        /// model and the rest the serial. Both outputs are upper-cased and are left empty on
        /// failure.
        /// </summary>
        private bool TryParsePartWithSerialScan(string rawScan, out string modelo, out string serial)
        {
            modelo = "";
            serial = "";

            if (string.IsNullOrWhiteSpace(rawScan))
                return false;

            string code = rawScan.Trim();
            if (!code.StartsWith("P", StringComparison.OrdinalIgnoreCase))
                return false;

            int separatorIndex = code.IndexOf(':');
            // The colon form is used only when the colon leaves at least one character of model
            // and of serial; "PAB-1-2:x9" gives model "AB-1-2" and serial "X9".
            if (separatorIndex > 1 && separatorIndex < code.Length - 1)
            {
                string modeloRaw = code.Substring(1, separatorIndex - 1).Trim();
                string serialRaw = code.Substring(separatorIndex + 1).Trim();

                if (string.IsNullOrWhiteSpace(modeloRaw) || string.IsNullOrWhiteSpace(serialRaw))
                    return false;

                string[] partesModelo = modeloRaw.Split('-');
                // A colon model with fewer than three hyphen pieces is rejected outright instead
                // of falling through to the hyphen form.
                if (partesModelo.Length < 3)
                    return false;

                modelo = modeloRaw.ToUpperInvariant();
                serial = serialRaw.ToUpperInvariant();
                return true;
            }

            // Reached when there is no colon, or when the colon sits right after P or at the very
            // end. "PA-B-C-D-E" gives model "A-B-C" and serial "D-E", because Skip(3) rejoins the
            // remaining pieces with hyphens.
            string[] partes = code.Substring(1).Split('-');
            if (partes.Length < 4)
                return false;

            modelo = string.Join("-", partes.Take(3)).Trim().ToUpperInvariant();
            serial = string.Join("-", partes.Skip(3)).Trim().ToUpperInvariant();

            // Pieces made only of spaces can still leave an empty model or serial after trimming,
            // and that case fails here.
            return !string.IsNullOrWhiteSpace(modelo) && !string.IsNullOrWhiteSpace(serial);
        }

        /// <summary>
        /// Accepts only text with exactly three non-blank hyphen pieces. The first becomes the
        /// upper-cased model and the third the consecutive number; the middle piece is checked but
        /// not returned, so "ab-x-07" yields "AB" and "07".
        /// </summary>
        private static bool TryParseL21cLabel(string rawScan, out string modelo, out string consecutivo)
        {
            modelo = "";
            consecutivo = "";

            if (string.IsNullOrWhiteSpace(rawScan))
                return false;

            string[] partes = rawScan.Trim().Split('-');
            if (partes.Length != 3 ||
                string.IsNullOrWhiteSpace(partes[0]) ||
                string.IsNullOrWhiteSpace(partes[1]) ||
                string.IsNullOrWhiteSpace(partes[2]))
            {
                return false;
            }

            modelo = partes[0].Trim().ToUpperInvariant();
            consecutivo = partes[2].Trim().ToUpperInvariant();
            return true;
        }

        /// <summary>
        /// Needs at least five hyphen pieces. The model is piece one without a leading P and
        /// without spaces. The serial joins the second '+' field of piece two with the first '+'
        /// field of piece four, so "P12 3-x+AB-y-CD+z-w" gives model "123" and serial "AB-CD".
        /// </summary>
        private bool TryParseVentilasPartWithSerialScan(string rawScan, out string modelo, out string serial)
        {
            modelo = "";
            serial = "";

            if (string.IsNullOrWhiteSpace(rawScan))
                return false;

            string code = rawScan.Trim();
            string[] partes = code.Split('-');
            if (partes.Length < 5)
                return false;

            string modeloRaw = partes[0].Trim();
            if (modeloRaw.StartsWith("P", StringComparison.OrdinalIgnoreCase))
                modeloRaw = modeloRaw.Substring(1);
            modeloRaw = modeloRaw.Replace(" ", "");

            string[] bloqueB = partes[1].Split('+');
            string[] bloqueD = partes[3].Split('+');
            // Piece two must contain a '+' so that its second field exists; piece four's first
            // field is always present after Split.
            if (bloqueB.Length < 2 || bloqueD.Length < 1)
                return false;

            string b2 = bloqueB[1].Trim();
            string d14 = bloqueD[0].Trim();

            if (string.IsNullOrWhiteSpace(modeloRaw) || string.IsNullOrWhiteSpace(b2) || string.IsNullOrWhiteSpace(d14))
                return false;

            modelo = modeloRaw.ToUpperInvariant();
            serial = (b2 + "-" + d14).ToUpperInvariant();
            return true;
        }

        /// <summary>
        /// Reports whether a parameter was already recorded. It first looks for a trimmed,
        /// case-insensitive match in the unsaved registrosTemporales, then asks ConsultaReporte for
        /// the part and Program.estacion. Blank input is never a duplicate.
        /// </summary>
        private bool EsParametroDuplicado(string parametro, string numeroParte = null)
        {
            if (string.IsNullOrWhiteSpace(parametro))
                return false;

            string parametroNormalizado = parametro.Trim();

            foreach (var registro in registrosTemporales)
            {
                if (!string.IsNullOrWhiteSpace(registro.Parametro) &&
                    string.Equals(registro.Parametro.Trim(), parametroNormalizado, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            // When no part number is passed, the current txtCodigo text is used as the part for
            // the database lookup.
            string numeroParteConsulta = string.IsNullOrWhiteSpace(numeroParte)
                ? txtCodigo.Text?.Trim()
                : numeroParte.Trim();

            return ConsultaReporte.ExisteParametroRegistrado(
                parametroNormalizado,
                numeroParteConsulta,
                Program.estacion
            );
        }

        /// <summary>
        /// Switches the form to the single-input layout, so one box receives every scan. It hides
        /// the model and work-order boxes and their labels, relabels label2 as the scan prompt and
        /// moves txtCodigo into txtModelo's place. It does nothing in multi-part mode.
        /// </summary>
        private void PrepareSingleInputUi()
        {
            if (IsMultiPartMode)
                return;

            if (txtModelo != null)
            {
                txtModelo.Visible = false;
                // txtModelo is hidden but left enabled; TryStartModelFromSingleInput still writes
                // the scanned model into its Text.
                txtModelo.Enabled = true;
            }

            if (txtCodigoWO != null)
            {
                txtCodigoWO.Visible = false;
                txtCodigoWO.Enabled = false;
            }

            if (txtWO != null)
            {
                txtWO.Visible = false;
                txtWO.Enabled = false;
            }

            if (labelWO != null)
                labelWO.Visible = false;

            if (label1 != null)
                label1.Visible = false;

            if (label2 != null)
            {
                label2.Text = "Escaneo:";
                label2.Visible = true;
                // Places the label 6 pixels above txtModelo, but never higher than y = 8.
                label2.Location = new Point(
                    label2.Location.X,
                    Math.Max(8, txtModelo.Location.Y - label2.Height - 6));
            }

            if (txtCodigo != null && txtModelo != null)
            {
                // txtCodigo takes txtModelo's exact position and size, so it visually replaces the
                // hidden model box.
                txtCodigo.Location = txtModelo.Location;
                txtCodigo.Size = txtModelo.Size;
                txtCodigo.Enabled = true;
                txtCodigo.Select();
                txtCodigo.Focus();
            }

            EnsurePanelInfoRuntime();
            UpdateOperatorModelInfoPanel();
        }

        /// <summary>
        /// A model counts as active when it was loaded from the scan box, while a load is in
        /// progress, or when txtCodigo is enabled and Program.modelo is set; any one of these is
        /// enough.
        /// </summary>
        private bool IsProductionModelActive()
        {
            if (_modelLoadedFromCodigo)
                return true;

            if (_modelLoadInProgress)
                return true;

            if (txtCodigo != null &&
                txtCodigo.Enabled &&
                !string.IsNullOrWhiteSpace(Program.modelo))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A new model may start from a scan only in single-part mode, with no load running, no
        /// active model and an empty Program.modelo.
        /// </summary>
        private bool CanStartModelFromSingleInput()
        {
            return !IsMultiPartMode &&
                   !_modelLoadInProgress &&
                   !IsProductionModelActive() &&
                   string.IsNullOrWhiteSpace(Program.modelo);
        }

        /// <summary>
        /// Returns true when the scan was consumed here, either as an empty-scan prompt or as a
        /// model start through iniciarmodelos. A false result tells the caller to treat the scan as
        /// something else, after a blocked-model warning if the scan looked like another model.
        /// </summary>
        private bool TryStartModelFromSingleInput(string scan)
        {
            string modeloEscaneado = NormalizeModelStartScan(scan);

            if (string.IsNullOrWhiteSpace(modeloEscaneado))
            {
                MostrarMensajeTemporal("Escanee un modelo para iniciar.", 2);
                FocusSingleInput();
                // An empty scan is still reported as handled, so the caller does not process it
                // further.
                return true;
            }

            if (!CanStartModelFromSingleInput())
            {
                // The warning appears only when the scan resembles a different model; ordinary
                // part scans during a run pass on silently.
                if (LooksLikeDifferentModelScan(modeloEscaneado))
                    ShowBlockedModelScan(modeloEscaneado);

                return false;
            }

            // The raw trimmed scan, including any trailing $, goes into txtModelo, and the scan
            // box is cleared before iniciarmodelos is called.
            txtModelo.Text = (scan ?? string.Empty).Trim();
            txtCodigo.Text = string.Empty;
            iniciarmodelos();
            return true;
        }

        /// <summary>
        /// Consumes any scan starting with FS:MENU, in any case. The bare command toggles the
        /// footer QR menu, while text after it runs as a footer command; the box is then cleared
        /// and focus returns to the scanner.
        /// </summary>
        private bool TryHandleSingleInputCommand(string scan)
        {
            string raw = (scan ?? string.Empty).Trim();
            if (!raw.StartsWith("FS:MENU", StringComparison.OrdinalIgnoreCase))
                return false;

            string command = "";
            if (raw.Length > "FS:MENU".Length)
            {
                command = raw.Substring("FS:MENU".Length).Trim();
                // A colon right after MENU is dropped, so "FS:MENU: ZEBRASTATUS" and "FS:MENU
                // ZEBRASTATUS" both run "ZEBRASTATUS".
                if (command.StartsWith(":", StringComparison.Ordinal))
                    command = command.Substring(1).Trim();
            }

            if (string.IsNullOrWhiteSpace(command))
            {
                ToggleFooterQrMenu();
            }
            else
            {
                ExecuteFooterMenuCommand(command);
            }
            txtCodigo.Text = string.Empty;
            FocusScannerAfterFooterMenu();
            return true;
        }

        /// <summary>
        /// Trims the scan and removes one trailing $ together with any spaces before it, so "ABC-1
        /// $" becomes "ABC-1"; null becomes an empty string.
        /// </summary>
        private string NormalizeModelStartScan(string scan)
        {
            string value = (scan ?? string.Empty).Trim();

            if (value.EndsWith("$", StringComparison.Ordinal))
                value = value.Substring(0, value.Length - 1).Trim();

            return value;
        }

        /// <summary>
        /// Decides whether a scan made during an active run names another model. A match with the
        /// current model or client number does not. A value for which
        /// ConsultaModelo.TryObtenerModeloEstacionPorBase succeeds does. If that lookup throws, any
        /// value containing a hyphen or a dot is treated as a model.
        /// </summary>
        private bool LooksLikeDifferentModelScan(string scan)
        {
            string value = NormalizeModelStartScan(scan);
            if (string.IsNullOrWhiteSpace(value))
                return false;

            string modeloActual = NormalizeModelStartScan(Program.modelo);
            if (!string.IsNullOrWhiteSpace(modeloActual) &&
                string.Equals(value, modeloActual, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string clienteActual = NormalizeModelStartScan(Program.clientem);
            if (!string.IsNullOrWhiteSpace(clienteActual) &&
                string.Equals(value, clienteActual, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            try
            {
                return ConsultaModelo.TryObtenerModeloEstacionPorBase(value, out _);
            }
            catch
            {
                // Si Base o modelo no estan listos, seguimos con la heuristica liviana.
                return value.Contains("-") || value.Contains(".");
            }
        }

        /// <summary>
        /// Shows a temporary notice naming the running model, or a generic phrase if Program.modelo
        /// is blank, then clears the scan box and refocuses it.
        /// </summary>
        private void ShowBlockedModelScan(string scan)
        {
            string modeloActual = string.IsNullOrWhiteSpace(Program.modelo)
                ? "modelo actual"
                : Program.modelo;

            MostrarMensajeTemporal(
                "Modelo bloqueado: ya esta corriendo " + modeloActual + ". Use MENU/Reinicio para cambiar.",
                4);

            txtCodigo.Text = string.Empty;
            FocusSingleInput();
        }

        /// <summary>
        /// Re-enables the scan box if needed, but focuses it only when the control can take focus,
        /// which is not the case while it is hidden.
        /// </summary>
        private void FocusSingleInput()
        {
            if (txtCodigo == null)
                return;

            if (!txtCodigo.Enabled)
                txtCodigo.Enabled = true;

            if (!txtCodigo.CanFocus)
                return;

            txtCodigo.Focus();
            txtCodigo.Select();
        }

        /// <summary>
        /// Marks a load as finished, which makes IsProductionModelActive true and blocks
        /// model-start scans until the model is unloaded.
        /// </summary>
        private void MarkModelLoadedForSingleInput()
        {
            _modelLoadedFromCodigo = true;
            _modelLoadInProgress = false;
            UpdateOperatorModelInfoPanel();
            FocusSingleInput();
        }

        /// <summary>
        /// Clears both load flags; ReiniciarCaja calls it after emptying the Program model fields,
        /// so CanStartModelFromSingleInput can succeed again.
        /// </summary>
        private void MarkModelUnloadedForSingleInput()
        {
            _modelLoadedFromCodigo = false;
            _modelLoadInProgress = false;
            UpdateOperatorModelInfoPanel();
        }

        /// <summary>
        /// Rewrites the runtime panel from Program's static state: part and client, WO and RAN when
        /// SAP is on, box position, SNP with count and remaining, NG count and run status, and the
        /// pending OLS release dot. The older designer labels are hidden on every refresh.
        /// </summary>
        private void UpdateOperatorModelInfoPanel()
        {
            if (IsMultiPartMode)
                return;

            EnsurePanelInfoRuntime();
            if (_panelInfoRuntime == null)
                return;

            if (labelMuestraWO2 != null) labelMuestraWO2.Visible = false;
            if (labelMuestraRAN2 != null) labelMuestraRAN2.Visible = false;
            if (labelSNP != null) labelSNP.Visible = false;
            if (lblContador != null) lblContador.Visible = false;
            if (label10 != null) label10.Visible = false;
            if (label3 != null) label3.Visible = false;

            string modelo = string.IsNullOrWhiteSpace(Program.modelo) ? "SIN MODELO" : Program.modelo;
            string cliente = string.IsNullOrWhiteSpace(Program.clientem) ? "" : "  Cliente: " + Program.clientem;
            _lblInfoParteRuntime.Text = "No. Parte: " + modelo + cliente;

            string ran = "";
            // RAN is read only when both SAP and OLS are on, preferring the U_OPTM_RAN column over
            // RAN in the first work-order row.
            if (Program.sap == 1 && Program.olsdos == 1 && dtWorkOrder != null && dtWorkOrder.Rows.Count > 0)
            {
                if (dtWorkOrder.Columns.Contains("U_OPTM_RAN"))
                    ran = Convert.ToString(dtWorkOrder.Rows[0]["U_OPTM_RAN"]);
                else if (dtWorkOrder.Columns.Contains("RAN"))
                    ran = Convert.ToString(dtWorkOrder.Rows[0]["RAN"]);
            }

            if (Program.sap == 1)
            {
                string wo = string.IsNullOrWhiteSpace(Program.WO) ? "-" : Program.WO;
                _lblInfoSapRuntime.Text = Program.olsdos == 1
                    ? "WO: " + wo + "  RAN: " + (string.IsNullOrWhiteSpace(ran) ? "-" : ran)
                    : "WO: " + wo;
                _lblInfoSapRuntime.Visible = true;
                _lblInfoCajaRuntime.Text = "Caja: " + GetCurrentInfoBoxText();
                _lblInfoCajaRuntime.Visible = true;
            }
            else
            {
                _lblInfoSapRuntime.Visible = false;
                _lblInfoCajaRuntime.Visible = false;
            }

            // Remaining parts are SNP minus the counter, floored at 0. SNP 24 with con 30 shows 0,
            // and an SNP of 0 also shows 0.
            int faltan = Program.snp > 0
                ? Math.Max(0, Program.snp - con)
                : 0;
            _lblInfoConteoRuntime.Text = "SNP: " + Program.snp + "  Contador: " + con + "  Faltan: " + faltan;
            _lblInfoNgRuntime.Text = "NG corrida: " + GetCurrentNgText() + "  Estado: " + GetCurrentRunStatusText();
            _lblInfoNgRuntime.ForeColor = Color.FromArgb(255, 198, 88);
            UpdateOlsReleasePendienteIndicator();

            _panelInfoRuntime.Visible = true;
            _panelInfoRuntime.BringToFront();
        }

        /// <summary>
        /// Builds the panel contents once, reusing the designer panelinfo: its existing controls
        /// are cleared and replaced by five info labels and the pending indicator. Later calls only
        /// make it visible, unless the panel has been disposed.
        /// </summary>
        private void EnsurePanelInfoRuntime()
        {
            if (_panelInfoRuntime == null || _panelInfoRuntime.IsDisposed)
            {
                _panelInfoRuntime = panelinfo;
                if (_panelInfoRuntime == null)
                    return;

                _panelInfoRuntime.Controls.Clear();
                _panelInfoRuntime.Tag = "FS_NO_THEME";
                _panelInfoRuntime.BackColor = Color.FromArgb(18, 52, 74);

                _lblInfoParteRuntime = CreateInfoLabel(new Point(10, 4), new Size(360, 24), 10.5f, Color.White);
                _lblInfoSapRuntime = CreateInfoLabel(new Point(380, 4), new Size(360, 24), 10f, Color.FromArgb(210, 236, 242));
                _lblInfoCajaRuntime = CreateInfoLabel(new Point(750, 4), new Size(220, 24), 10f, Color.FromArgb(124, 199, 227));
                _lblInfoConteoRuntime = CreateInfoLabel(new Point(10, 33), new Size(470, 24), 10f, Color.White);
                _lblInfoNgRuntime = CreateInfoLabel(new Point(500, 33), new Size(390, 24), 10f, Color.FromArgb(255, 198, 88));
                // The indicator is created after the labels, so it is added last and sits above
                // them near the panel's right edge.
                _lblOlsReleasePendienteRuntime = CreateOlsReleasePendienteIndicator();
                _olsReleasePendienteTooltip = new ToolTip();
                _olsReleasePendienteTooltip.SetToolTip(_lblOlsReleasePendienteRuntime, "OLS Release pendiente local");
            }

            _panelInfoRuntime.Visible = true;
        }

        /// <summary>
        /// Creates a hidden square label sized by QrScrollBarWidth and placed 26 pixels in from the
        /// panel's right edge, at no less than x = 8. It paints itself as an amber filled circle
        /// with a lighter outline.
        /// </summary>
        private Label CreateOlsReleasePendienteIndicator()
        {
            var indicator = new Label
            {
                AutoSize = false,
                Location = new Point(Math.Max(8, _panelInfoRuntime.Width - 26), 8),
                Size = new Size(QrScrollBarWidth, QrScrollBarWidth),
                BackColor = Color.FromArgb(255, 176, 0),
                ForeColor = Color.Transparent,
                Text = "",
                Visible = false,
                Tag = "FS_NO_THEME"
            };
            indicator.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (var brush = new SolidBrush(indicator.BackColor))
                    e.Graphics.FillEllipse(brush, 0, 0, indicator.Width - 1, indicator.Height - 1);
                using (var pen = new Pen(Color.FromArgb(255, 235, 140), 1f))
                    e.Graphics.DrawEllipse(pen, 0, 0, indicator.Width - 1, indicator.Height - 1);
            };

            _panelInfoRuntime.Controls.Add(indicator);
            indicator.BringToFront();
            return indicator;
        }

        /// <summary>
        /// Shows the dot only when OLS mode is on, WO and model are both set and ConsultaReporte
        /// returns a pending release for them. A query exception leaves the dot hidden and is
        /// written to the console.
        /// </summary>
        private void UpdateOlsReleasePendienteIndicator()
        {
            if (_lblOlsReleasePendienteRuntime == null || _lblOlsReleasePendienteRuntime.IsDisposed)
                return;

            bool pending = false;
            try
            {
                pending = Program.olsdos == 1 &&
                          !string.IsNullOrWhiteSpace(Program.WO) &&
                          !string.IsNullOrWhiteSpace(Program.modelo) &&
                          ConsultaReporte.ObtenerOlsReleasePendiente(Program.WO, Program.modelo) != null;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error revisando foco OLS release pendiente: " + ex.Message);
            }

            // The position is recomputed on every refresh so the dot follows the panel's current
            // width.
            _lblOlsReleasePendienteRuntime.Location = new Point(Math.Max(8, _panelInfoRuntime.Width - 26), 8);
            _lblOlsReleasePendienteRuntime.Visible = pending;
            if (pending)
                _lblOlsReleasePendienteRuntime.BringToFront();
        }

        /// <summary>
        /// Creates a fixed-size bold Segoe UI label that trims overflowing text with an ellipsis
        /// and adds it to the runtime panel; _panelInfoRuntime must already be set.
        /// </summary>
        private Label CreateInfoLabel(Point location, Size size, float fontSize, Color color)
        {
            var label = new Label
            {
                AutoSize = false,
                Location = location,
                Size = size,
                BackColor = Color.Transparent,
                ForeColor = color,
                Font = new Font("Segoe UI", fontSize, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true
            };
            _panelInfoRuntime.Controls.Add(label);
            return label;
        }

        /// <summary>
        /// Counts as NG every non-null defect record whose trimmed Defecto is not "OK" in any case,
        /// so a null or blank Defecto is counted too. Records OK, D12 and ok give "1".
        /// </summary>
        private string GetCurrentNgText()
        {
            int ng = 0;
            if (registrosDefectos != null)
            {
                foreach (var r in registrosDefectos)
                {
                    if (r == null)
                        continue;

                    string defecto = (r.Defecto ?? string.Empty).Trim();
                    if (!string.Equals(defecto, "OK", StringComparison.OrdinalIgnoreCase))
                        ng++;
                }
            }

            return ng.ToString();
        }

        /// <summary>
        /// Returns the first status that applies, in this order: QA pending in the QA single-part
        /// flow, final validation while txtCodigoWO is enabled, OK while the scan box is enabled,
        /// loading, and otherwise waiting.
        /// </summary>
        private string GetCurrentRunStatusText()
        {
            if (IsQaSinglePartFlow() && qaTemp != null)
                return "QA pendiente";
            if (txtCodigo != null && txtCodigoWO != null && txtCodigoWO.Enabled)
                return "Validacion final";
            if (txtCodigo != null && txtCodigo.Enabled)
                return "OK";
            if (_modelLoadInProgress)
                return "Cargando";
            return "Espera";
        }

        /// <summary>
        /// Formats the box position as next/total. Next comes from report_realease in OLS mode and
        /// from WorkS otherwise; total is the planned quantity divided by SNP. Missing data and any
        /// exception both yield "-".
        /// </summary>
        private string GetCurrentInfoBoxText()
        {
            try
            {
                if (Program.sap != 1 || string.IsNullOrWhiteSpace(Program.WO))
                    return "-";

                int caja = 0;
                if (Program.olsdos == 1)
                {
                    caja = GetNextOlsBoxFromReportRelease();
                }
                else
                {
                    caja = WorkS.ObtenerSiguienteCajaSap(Program.WO);
                }

                string denominador = "-";
                if (Program.snp > 0 && dtWorkOrder != null && dtWorkOrder.Rows.Count > 0)
                {
                    int planeadas = 0;
                    if (dtWorkOrder.Columns.Contains("FGCantPlan"))
                        planeadas = Convert.ToInt32(dtWorkOrder.Rows[0]["FGCantPlan"]);

                    if (planeadas > 0)
                        denominador = (planeadas / Program.snp).ToString();
                }

                string numerador = caja > 0 ? caja.ToString() : "-";
                return numerador + "/" + denominador;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error actualizando caja panelInfo: " + ex.Message);
                return "-";
            }
        }

        /// <summary>
        /// Returns the box after the latest report_realease row for the WO and part, taking the
        /// part from the work-order table when that column exists. With no row, or a null or
        /// non-numeric box, it returns 1; a stored 0 or negative box still gives at least 1.
        /// </summary>
        private int GetNextOlsBoxFromReportRelease()
        {
            string modelo = Program.modelo;
            if (dtWorkOrder != null && dtWorkOrder.Rows.Count > 0 && dtWorkOrder.Columns.Contains("Número Parte"))
                modelo = Convert.ToString(dtWorkOrder.Rows[0]["Número Parte"]);

            // Rows are ordered by id first, so the newest inserted row decides the box even if an
            // older row holds a higher box number.
            using (var conexion = Conexion.ObtenerConexion())
            using (var comando = new MySqlCommand(@"
                SELECT box
                  FROM report_realease
                 WHERE work_order = @wo
                   AND number_part = @part
              ORDER BY id DESC, box DESC
                 LIMIT 1;", conexion))
            {
                comando.Parameters.AddWithValue("@wo", Program.WO);
                comando.Parameters.AddWithValue("@part", modelo);
                conexion.Open();

                object result = comando.ExecuteScalar();
                if (result != null && result != DBNull.Value && int.TryParse(result.ToString(), out int ultimaCaja))
                    return Math.Max(1, ultimaCaja + 1);
            }

            return 1;
        }

        /// <summary>
        /// A scan is a legacy defect number when it is a plain integer that is a key in
        /// mapaDefectos; a null map or non-numeric text returns false.
        /// </summary>
        private bool IsLegacyDefectNumberScan(string scan)
        {
            int id;
            return int.TryParse((scan ?? string.Empty).Trim(), out id) &&
                   mapaDefectos != null &&
                   mapaDefectos.ContainsKey(id);
        }

        /// <summary>
        /// Zebra monitoring counts as on only when the configured value normalizes to "SI".
        /// </summary>
        private bool IsZebraMonitorEnabled()
        {
            return string.Equals(
                Program.NormalizeSiNo(Program.ZebraMonitorEnabled),
                "SI",
                StringComparison.OrdinalIgnoreCase);
        }

        private string GetZebraPrinterName()
        {
            // Multipart actual usa slot 1 como impresora principal.
            return Program.GetSinglePrinterForSlot(1);
        }

        /// <summary>
        /// Logs the mode. When monitoring is enabled it tries to create the ribbon table, logging
        /// any failure instead of rethrowing, so the footer button is still added.
        /// </summary>
        private void InitializeZebraMonitorIntegration()
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " [ZebraMonitorMenu] Init. modo=" + Program.modo + " enabled=" + Program.ZebraMonitorEnabled);
            Debug.WriteLine("[ZebraMonitorMenu] Init. modo=" + Program.modo + " enabled=" + Program.ZebraMonitorEnabled);
            if (!IsZebraMonitorEnabled())
                return;

            try
            {
                ZebraRibbonRepository.EnsureTable();
            }
            catch (Exception ex)
            {
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " [ZebraMonitorMenu] No se pudo asegurar tabla: " + ex.Message);
                Debug.WriteLine("[ZebraMonitorMenu] No se pudo asegurar tabla: " + ex.Message);
            }

            CreateZebraMonitorFooterButton();
        }

        /// <summary>
        /// Adds the Zebra status button after a spacer in the footer strip. A second call adds
        /// nothing because _btnZebraMonitor is already set, and nothing is added without a footer
        /// strip. The button is also registered as ZEBRASTATUS in the footer menu when that menu
        /// exists.
        /// </summary>
        private void CreateZebraMonitorFooterButton()
        {
            if (tlstrpFooter == null || _btnZebraMonitor != null)
                return;

            _btnZebraMonitor = new ToolStripButton
            {
                AutoSize = false,
                Font = new Font("Microsoft Sans Serif", 9.75f, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0))),
                ForeColor = SystemColors.ButtonHighlight,
                Name = "btnZebraMonitor",
                Size = new Size(80, 60),
                Text = "Zebra\nstatus",
                TextAlign = ContentAlignment.BottomCenter,
                TextImageRelation = TextImageRelation.Overlay,
                ToolTipText = "Ver estado de impresora Zebra"
            };

            _btnZebraMonitor.Click += (s, e) => ShowZebraMonitorFloatingWindow();

            tlstrpFooter.Items.Add(new ToolStripSeparator
            {
                AutoSize = false,
                Size = new Size(20, 85)
            });
            tlstrpFooter.Items.Add(_btnZebraMonitor);

            if (_footerMenu != null)
                AddFooterMenuItem("Zebra status", "ZEBRASTATUS", _btnZebraMonitor);
        }

        /// <summary>
        /// Each click opens a new modeless status window owned by this form for the slot-1 printer,
        /// unless monitoring is disabled.
        /// </summary>
        private void ShowZebraMonitorFloatingWindow()
        {
            if (!IsZebraMonitorEnabled())
            {
                MostrarMensajeTemporal("ZebraMonitor no esta activo en configuracion.", 4);
                return;
            }

            var form = new ZebraStatusFloatingForm(GetZebraPrinterName());
            form.Show(this);
        }

        private void DisposeZebraMonitorIntegration()
        {
        }


        // Método para detener el temporizador
        public void DetenerTemporizador()
        {
            // Stopping is skipped when timerArduino was never created.
            if (timerArduino != null)
            {
                timerArduino.Stop();
                Console.WriteLine("Temporizador detenido.");
            }
        }
        /// <summary>
        /// Queries every Plug and Play device through WMI. It returns the port text of the first
        /// device whose name contains the CH340 description or "Arduino Uno", and returns null when
        /// none matches.
        /// </summary>
        public static string GetCH340PortName()
        {
            string deviceDescription = "USB-SERIAL CH340"; // Descripción del dispositivo a buscar
            string altNameFilter = "Arduino Uno"; // Filtro alternativo basado en la captura del Administrador de Dispositivos
            using (var searcher = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity"))
            {
                foreach (System.Management.ManagementBaseObject device in searcher.Get())
                {
                    string name = device["Name"]?.ToString();
                    // Verificar si la descripción coincide con "USB-SERIAL CH340" o si contiene "Arduino Uno"
                    if (!string.IsNullOrEmpty(name) && (name.Contains(deviceDescription) || name.Contains(altNameFilter)))
                    {
                        // Extraer "COM5" del nombre (por ejemplo, "USB-SERIAL CH340 (COM5)" o "Arduino Uno (COM5)")
                        int comIndex = name.IndexOf("(COM");
                        // A matching device without a "(COM" suffix is skipped and the search
                        // continues.
                        if (comIndex >= 0)
                        {
                            int endIndex = name.IndexOf(")", comIndex);
                            // The substring starts after the opening parenthesis and stops before
                            // the closing one.
                            string portName = name.Substring(comIndex + 1, endIndex - comIndex - 1);
                            return portName;
                        }
                    }
                }
            }
            return null; // No se encontró coincidencia
        }

        /// <summary>
        /// Requires a supervisor payroll check through ModeloCambio; the password is asked only if
        /// Program.cambio is "SI" afterwards. Cancelling the password dialog returns.
        /// </summary>
        private void tooleliminar_Click(object sender, EventArgs e)
        {
            ModeloCambio modcambio = new ModeloCambio("Nomina de Supervisor para eliminar registros wor", 0);
            modcambio.ShowDialog();

            if (Program.cambio == "SI")
            {
                using (var pwdForm = new FrmPassword())
                {
                    if (pwdForm.ShowDialog() == DialogResult.OK)
                    {
                        string contrasenaIngresada = pwdForm.Password;
                        // The entered password is compared with a fixed string; a mismatch shows
                        // an error box and returns.
                        if (contrasenaIngresada != "<DELETE_SUPERVISOR_PASSWORD>") // Comparar con la contraseña
                        {
                            MessageBox.Show("Contraseña incorrecta. No se agregará el modelo.",
                                            "Error de autenticación",
                                            MessageBoxButtons.OK,
                                            MessageBoxIcon.Error);
                            return;
                        }
                    }
                    else
                    {
                        return; // Usuario canceló el FrmPassword
                    }
                }
            }
        }

        /// <summary>
        /// After the same supervisor and password checks, opens the OLS release reprint dialog when
        /// OLS mode is on, and otherwise the SAP print form when SAP is on; OLS wins if both flags
        /// are set.
        /// </summary>
        private void Reprinted_Click(object sender, EventArgs e)
        {
            ModeloCambio modcambio = new ModeloCambio("Nomina de Supervisor para imprimir WorkOrder", 0);
            modcambio.ShowDialog();

            if (Program.cambio == "SI")
            {
                using (var pwdForm = new FrmPassword())
                {
                    if (pwdForm.ShowDialog() == DialogResult.OK)
                    {
                        string contrasenaIngresada = pwdForm.Password;
                        if (contrasenaIngresada != "<REPRINT_SUPERVISOR_PASSWORD>") // Comparar con la contraseña
                        {
                            MessageBox.Show("Contraseña incorrecta. No se agregará el modelo.",
                                            "Error de autenticación",
                                            MessageBoxButtons.OK,
                                            MessageBoxIcon.Error);
                            return;
                        }

                    }
                    else
                    {
                        return; // Usuario canceló el FrmPassword
                    }
                }

                if (Program.olsdos == 1)
                {
                    imprerealese negro = new imprerealese("", 1);
                    negro.ShowDialog();

                }
                else if (Program.sap == 1)
                {
                    // Single-part mode needs a work-order table with a Work Order column.
                    // Multi-part mode builds from its slots instead, so the check does not apply
                    // there.
                    if (!IsMultiPartMode &&
                        (dtWorkOrder == null || dtWorkOrder.Rows.Count == 0 ||
                        !dtWorkOrder.Columns.Contains("Work Order")))
                    {
                        Console.WriteLine("❌ No se puede continuar: dtWorkOrder vacío o nulo.");
                        return;
                    }

                    AbrirFormImpresionSap();
                }

            }
        }

        /// <summary>
        /// Does not open the print form when no context or no slot could be built; the form is
        /// shown modally and disposed when it closes.
        /// </summary>
        private void AbrirFormImpresionSap()
        {
            var print = BuildMenuOperadorPrintContext();
            if (print == null || print.Slots == null || print.Slots.Count == 0)
                return;

            using (var form = new FormImpresion(print))
            {
                form.ShowDialog(this);
            }
        }

        /// <summary>
        /// Chooses the multi-slot or single-slot context builder according to the current mode.
        /// </summary>
        private FormImpresion.MenuOperadorPrintContext BuildMenuOperadorPrintContext()
        {
            if (IsMultiPartMode)
                return BuildMultiPartPrintContext();

            return BuildSinglePartPrintContext();
        }

        /// <summary>
        /// Builds one slot, index 1, from the first work-order row, trying alternative column names
        /// for the part and the order. An empty part falls back to Program.modelo, and an empty
        /// table returns null.
        /// </summary>
        private FormImpresion.MenuOperadorPrintContext BuildSinglePartPrintContext()
        {
            if (dtWorkOrder == null || dtWorkOrder.Rows.Count == 0)
                return null;

            DataRow row = dtWorkOrder.Rows[0];
            string modelo = TryGetRowValue(row, "Número Parte", "NumeroParte", "ItemCode");
            string currentWorkOrder = TryGetRowValue(row, "Work Order", "WorkOrder", "DocNum");

            var print = new FormImpresion.MenuOperadorPrintContext
            {
                UserOperation = Program.nombre
            };

            // The slot receives a DataTable copy of dtWorkOrder, so the print form works on its
            // own rows rather than the form's table.
            print.Slots.Add(new FormImpresion.MenuOperadorPrintSlotOption
            {
                SlotIndex = 1,
                DisplayName = "Corrida actual",
                Modelo = string.IsNullOrWhiteSpace(modelo) ? Program.modelo : modelo,
                ModeloCliente = Program.clientem,
                PrinterName = Program.GetPrinterForSlot(1),
                CurrentWorkOrder = currentWorkOrder,
                WorkOrderTable = dtWorkOrder.Copy()
            });

            return print;
        }

        /// <summary>
        /// Creates one slot option per non-null multi slot in SlotIndex order. Each option uses the
        /// slot's own printer or, if that is blank, the printer configured for that index.
        /// </summary>
        private FormImpresion.MenuOperadorPrintContext BuildMultiPartPrintContext()
        {
            if (_multiSlots == null || _multiSlots.Count == 0)
                return null;

            var print = new FormImpresion.MenuOperadorPrintContext
            {
                UserOperation = Program.nombre
            };

            foreach (var slot in _multiSlots.OrderBy(s => s.SlotIndex))
            {
                if (slot == null)
                    continue;

                print.Slots.Add(new FormImpresion.MenuOperadorPrintSlotOption
                {
                    SlotIndex = slot.SlotIndex,
                    DisplayName = BuildMultiSlotRoleName(slot.SlotIndex),
                    Modelo = slot.Modelo,
                    ModeloCliente = slot.ModeloCliente,
                    PrinterName = string.IsNullOrWhiteSpace(slot.PrinterName)
                        ? Program.GetPrinterForSlot(slot.SlotIndex)
                        : slot.PrinterName,
                    CurrentWorkOrder = slot.WO,
                    WorkOrderTable = slot.DtWorkOrder == null ? null : slot.DtWorkOrder.Copy()
                });
            }

            // Returning null when no slot was added makes AbrirFormImpresionSap skip the form.
            return print.Slots.Count == 0 ? null : print;
        }
    }
}
