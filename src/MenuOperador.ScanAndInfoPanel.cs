/*
 * Turns raw scanner text into model and serial values, decides whether a scanned label was already
 * recorded, and drives the single-input flow in which one text box first starts a model and then
 * takes part labels. The label formats accepted depend on Program.area. The same Program fields
 * (modelo, clientem, snp, WO, area) that the parsers and duplicate check read also feed a runtime
 * info panel, which is built once on top of panelinfo and refreshed on demand. A 750 ms timer
 * keeps the panel's connection indicators current. Two flags, _modelLoadedFromCodigo and
 * _modelLoadInProgress, set whether a new model scan is accepted or blocked.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using BelreVex.Classes_Modelo_labels;
using BelreVex.Forms;
using BelreVex.Services;

namespace BelreVex
{
    public partial class MenuOperador : BaseScaledForm
    {
        /// <summary>
        /// Splits on the two-character separator "-*" and needs at least five segments; the fifth
        /// must contain a '-' that is neither its first nor its last character. Example:
        /// "A-*B-*C-*D-*X-Y" gives parts[4] "X-Y" with lastDash 1, so it returns true, while a
        /// fifth segment "XY-" has lastDash equal to Length-1 and returns false. Segments after the
        /// fifth are not checked.
        /// </summary>
        private static bool EsSapQr(string qr)
        {
            var parts = qr.Split(new[] { "-*" }, StringSplitOptions.None);
            if (parts.Length < 5)
                return false;

            int lastDash = parts[4].LastIndexOf('-');
            if (lastDash > 0 && lastDash < parts[4].Length - 1)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// With open 0 it does a full reset: it pauses the ReadQrM28 integration, clears the grid
        /// size and hides the box. In single-input mode it also clears the loaded model. Any other
        /// value keeps Filas and Columnas and only rebuilds the cell states as zeros, so the same
        /// box starts over empty.
        /// </summary>
        private void ReiniciarCaja(int open = 0)
        {
            if (open == 0)
            {
                PauseReadQrM28Integration("Reinicio total de corrida.");
            }

            celdaActual = 0;
            celdaParpadeante = -1;
            qaTemp = null;
            parpadeosRestantes = 0;
            mostrarColorAlternativo = false;
            // Together with the counters reset just above, stopping this timer ends any blink
            // still running on a cell.
            timerlayout.Stop();

            // Assigns a new list rather than clearing the old one, so code still holding the
            // previous list keeps its old contents.
            estadoCeldas = new List<int>();

            if (open == 0)
            {
                debeDibujar = false;
                Filas = 0;
                Columnas = 0; // ✅ Entero, no array

                panelCaja.Visible = false;
                InvalidarCaja();

                // Multi-part mode keeps the Program model fields and the load flags, so only the
                // box layout is reset there.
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
                // One zero per cell, built from the current layout: Filas 3 and Columnas 4 give a
                // list of 12 zeros. If a full reset ran earlier, the product is 0 and the list
                // stays empty.
                estadoCeldas = Enumerable.Repeat(0, Filas * Columnas).ToList();
                InvalidarCaja();
            }
        }

        /// <summary>
        /// Returns the qr_code of the newest report_realease row for this work order and part. When
        /// there is no row, ExecuteScalar gives null and the method returns an empty string; a
        /// DBNull value also becomes empty through ToString. The using blocks dispose the command
        /// and the connection even when the query throws.
        /// </summary>
        private string GetLastQrCodeFromDatabase(string workOrder, string numberPart)
        {
            using (var conn = Conexion.ObtenerConexion())
            {
                using (var cmd = new MySqlCommand(
                    @"
        SELECT qr_code
        FROM trazabilidad.report_realease
        WHERE work_order = @wo AND number_part = @part
        ORDER BY created DESC
        LIMIT 1;", conn))
                {
                    cmd.Parameters.AddWithValue("@wo", workOrder);
                    cmd.Parameters.AddWithValue("@part", numberPart);
                    conn.Open();

                    var result = cmd.ExecuteScalar(); // para una sola columna
                    return result == null ? string.Empty : result.ToString();
                }
            }
        }

        /// <summary>
        /// The scan must start with P, case-insensitive. When the area has a label marker, only the
        /// marker format is tried and a mismatch returns false. Otherwise a ':' split is tried, and
        /// then a '-' split. Model and serial come back trimmed and upper-cased, and both are empty
        /// on failure.
        /// </summary>
        private bool TryParsePartWithSerialScan(string rawScan, out string modelo, out string serial)
        {
            modelo = "";
            serial = "";

            if (string.IsNullOrWhiteSpace(rawScan))
                return false;

            string qr = rawScan.Trim();
            if (!qr.StartsWith("P", StringComparison.OrdinalIgnoreCase))
                return false;

            string labelMarker = ObtenerMarcadorEtiquetaEsperado();
            if (!string.IsNullOrWhiteSpace(labelMarker))
            {
                int markerIndex = qr.IndexOf(labelMarker, StringComparison.OrdinalIgnoreCase);
                // A markerIndex of -1 (no marker) or 1 (marker right after the P) leaves no model,
                // and a marker that ends the text leaves no lot, so all three are rejected.
                // Example with ":1T": "PABC-123:1T456" finds the marker at 8, giving model
                // "ABC-123" and serial "1T456".
                if (markerIndex <= 1 || markerIndex + labelMarker.Length >= qr.Length)
                    return false;

                modelo = qr.Substring(1, markerIndex - 1).Trim().ToUpperInvariant();
                serial = ("1T" + qr.Substring(markerIndex + labelMarker.Length).Trim().ToUpperInvariant()).ToUpperInvariant();
                // The serial always gets the "1T" prefix back, so a lot that was blank after
                // trimming leaves exactly "1T", and that case fails.
                return !string.IsNullOrWhiteSpace(modelo) && !string.Equals(serial, "1T", StringComparison.OrdinalIgnoreCase);
            }

            // Formatos separados por ":" deben conservar el numero de parte completo.
            int colonIndex = qr.IndexOf(':');
            // The colon must come after at least one model character and must not be last. The
            // model must have at least three dash pieces and is kept whole. Example:
            // "PA-B-C-D:XYZ" gives model "A-B-C-D" and serial "XYZ", while "PA-B:XYZ" is rejected.
            if (colonIndex > 1 && colonIndex < qr.Length - 1)
            {
                string modelTag = qr.Substring(1, colonIndex - 1).Trim();
                string serialTag = qr.Substring(colonIndex + 1).Trim();
                if (string.IsNullOrWhiteSpace(modelTag) || string.IsNullOrWhiteSpace(serialTag))
                    return false;

                string[] modelParts = modelTag.Split('-');
                if (modelParts.Length < 3)
                    return false;

                modelo = modelTag.ToUpperInvariant();
                serial = serialTag.ToUpperInvariant();
                return true;
            }

            // Formatos separados por "-" pueden llevar partes extra hasta el serial.
            string[] parts = qr.Substring(1).Split('-');
            if (parts.Length < 4)
                return false;

            modelo = string.Join("-", parts.Take(3)).Trim().ToUpperInvariant();
            serial = string.Join("-", parts.Skip(3)).Trim().ToUpperInvariant();
            return !string.IsNullOrWhiteSpace(modelo) && !string.IsNullOrWhiteSpace(serial);
        }

        private bool RequiereFormatoEtiquetaPorArea()
        {
            return !string.IsNullOrWhiteSpace(ObtenerMarcadorEtiquetaEsperado());
        }

        /// <summary>
        /// Compares the area without regard to case. XQ, OPAL and OPALV2 use ":1T"; Highland and
        /// HighlandOpal use "-1T". Any other area, including a null one, gets null, and the parser
        /// then falls back to the generic formats.
        /// </summary>
        private string ObtenerMarcadorEtiquetaEsperado()
        {
            if (string.Equals(Program.area, "XQ", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(Program.area, "OPAL", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(Program.area, "OPALV2", StringComparison.OrdinalIgnoreCase))
                return ":1T";

            if (string.Equals(Program.area, "Highland", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(Program.area, "HighlandOpal", StringComparison.OrdinalIgnoreCase))
                return "-1T";

            return null;
        }

        /// <summary>
        /// Produces a display pattern rather than a parser. With area XQ and Program.modelo "ABC"
        /// it returns "PABC:1T{lote}". Without a marker it returns the generic pattern with
        /// placeholders.
        /// </summary>
        private string ObtenerFormatoEtiquetaEsperado()
        {
            string marker = ObtenerMarcadorEtiquetaEsperado();
            return string.IsNullOrWhiteSpace(marker) ? "P{modelo}{separador}1T{lote}" : "P" + Program.modelo + marker + "{lote}";
        }

        /// <summary>
        /// Needs exactly three non-blank dash pieces. The model is the first piece with all inner
        /// whitespace removed, and the consecutive is the third piece. The middle piece is only
        /// checked for content. Example: "AB C-X-0012" gives model "ABC" and consecutive "0012".
        /// </summary>
        private static bool TryParseL21cLabel(string rawScan, out string modelo, out string consecutivo)
        {
            modelo = "";
            consecutivo = "";
            if (string.IsNullOrWhiteSpace(rawScan))
                return false;

            string[] parts = rawScan.Trim().Split('-');
            if (parts.Length != 3 || string.IsNullOrWhiteSpace(parts[0]) || string.IsNullOrWhiteSpace(parts[1]) || string.IsNullOrWhiteSpace(parts[2]))
                return false;

            modelo = new string(parts[0].Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
            consecutivo = parts[2].Trim().ToUpperInvariant();
            return true;
        }

        /// <summary>
        /// First tries an exact yyyy-MM-dd parse with the invariant culture, then a free parse in
        /// the current culture. Only the date part is compared with the local DateTime.Today. Blank
        /// or unparseable text counts as not today.
        /// </summary>
        private static bool EsRegistroDelDiaActual(string fechaRegistro)
        {
            if (string.IsNullOrWhiteSpace(fechaRegistro))
                return false;

            if (DateTime.TryParseExact(
                fechaRegistro.Trim(),
                "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out DateTime fechaExacta))
            {
                return fechaExacta.Date == DateTime.Today;
            }

            return DateTime.TryParse(
                       fechaRegistro,
                       System.Globalization.CultureInfo.CurrentCulture,
                       System.Globalization.DateTimeStyles.None,
                       out DateTime fecha) &&
                   fecha.Date == DateTime.Today;
        }

        /// <summary>
        /// Needs at least five dash pieces. The model is the first piece without a leading P and
        /// without spaces. The serial joins the text after the first '+' of the second piece and
        /// the text before the first '+' of the fourth piece. Example: "P12 34-L+S01-X-D5+Z-E"
        /// gives model "1234" and serial "S01-D5". The third and fifth pieces are ignored.
        /// </summary>
        private bool TryParseVentilasPartWithSerialScan(string rawScan, out string modelo, out string serial)
        {
            modelo = "";
            serial = "";

            if (string.IsNullOrWhiteSpace(rawScan))
                return false;

            string qr = rawScan.Trim();
            string[] parts = qr.Split('-');

            if (parts.Length < 5)
                return false;

            string parteBase = parts[0].Trim();
            if (parteBase.StartsWith("P", StringComparison.OrdinalIgnoreCase))
                parteBase = parteBase.Substring(1);
            parteBase = parteBase.Replace(" ", "");

            string[] lineaSerie = parts[1].Split('+');
            string[] fechaSerie = parts[3].Split('+');

            if (lineaSerie.Length < 2 || fechaSerie.Length < 1)
                return false;

            string lineaSerieSuffix = lineaSerie[1].Trim();
            string fechaSerieClave = fechaSerie[0].Trim();

            if (string.IsNullOrWhiteSpace(parteBase) || string.IsNullOrWhiteSpace(lineaSerieSuffix) || string.IsNullOrWhiteSpace(fechaSerieClave))
                return false;

            modelo = parteBase.ToUpperInvariant();
            serial = (lineaSerieSuffix + "-" + fechaSerieClave).ToUpperInvariant();
            return true;
        }

        /// <summary>
        /// A blank label is never a duplicate and triggers no query. First the in-memory
        /// registrosTemporales are searched with a trimmed, case-insensitive match. If nothing
        /// there decides it, the database is asked. In L21C area or ReadQrM28 mode ("daily" mode)
        /// the check only looks at today's records. In every other mode a match on the current
        /// station counts whatever its date.
        /// </summary>
        private bool EsParametroDuplicado(string parametro, string numeroParte = null)
        {
            if (string.IsNullOrWhiteSpace(parametro))
                return false;

            string etiquetaNormalizada = parametro.Trim();
            bool esL21cDiario = string.Equals(Program.area, "L21C", StringComparison.OrdinalIgnoreCase) || IsReadQrM28Mode();

            foreach (Registro reg in registrosTemporales)
            {
                if (!string.IsNullOrWhiteSpace(reg.Parametro) &&
                    string.Equals(reg.Parametro.Trim(), etiquetaNormalizada, StringComparison.OrdinalIgnoreCase))
                {
                    // In daily mode a matching record from another day does not return here; the
                    // loop goes on, and the database query below makes the final decision.
                    if (!esL21cDiario || EsRegistroDelDiaActual(reg.Fecha))
                        return true;
                }
            }

            // With no explicit part number, the current txtCodigo text is used, trimmed and
            // null-safe.
            string numeroParteRef = string.IsNullOrWhiteSpace(numeroParte) ? txtCodigo.Text?.Trim() : numeroParte.Trim();

            if (esL21cDiario)
            {
                // The daily lookup uses the part number without its leading P, so "PABC" is sent
                // as "ABC".
                if (!string.IsNullOrWhiteSpace(numeroParteRef) && numeroParteRef.StartsWith("P", StringComparison.OrdinalIgnoreCase))
                {
                    numeroParteRef = numeroParteRef.Substring(1);
                }

                return ConsultaReporte.ExisteEtiquetaL21cRegistradaHoy(numeroParteRef, etiquetaNormalizada, !IsReadQrM28Mode());
            }

            return ConsultaReporte.ExisteParametroRegistrado(etiquetaNormalizada, numeroParteRef, Program.estacion);
        }

        /// <summary>
        /// Single-input mode shows one visible scan box. The WO fields and label1 are hidden,
        /// label2 is relabelled and moved 6 px above txtModelo (but never higher than y 8), and
        /// txtCodigo takes txtModelo's place and size. Focus ends in txtCodigo and the info panel
        /// is built or refreshed. Multi-part mode leaves the layout alone.
        /// </summary>
        private void PrepareSingleInputUi()
        {
            if (IsMultiPartMode)
                return;

            if (txtModelo != null)
            {
                txtModelo.Visible = false;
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
                label2.Location = new Point(label2.Location.X, Math.Max(8, txtModelo.Location.Y - label2.Height - 6));
            }

            if (txtCodigo != null && txtModelo != null)
            {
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
        /// A model counts as active while it is loaded from the scan box, while a load is running,
        /// or while the scan box is enabled with a non-blank Program.modelo.
        /// </summary>
        private bool IsProductionModelActive()
        {
            if (_modelLoadedFromCodigo)
                return true;

            if (_modelLoadInProgress)
                return true;

            if (txtCodigo != null && txtCodigo.Enabled && !string.IsNullOrWhiteSpace(Program.modelo))
                return true;

            return false;
        }

        /// <summary>
        /// A new model can start only in single-input mode, with no load running, no active model
        /// and an empty Program.modelo.
        /// </summary>
        private bool CanStartModelFromSingleInput()
        {
            return !IsMultiPartMode &&
                   !_modelLoadInProgress &&
                   !IsProductionModelActive() &&
                   string.IsNullOrWhiteSpace(Program.modelo);
        }

        /// <summary>
        /// Returning true means the scan was handled here: either an empty scan got a prompt or a
        /// model load started. Returning false means a model is already active; in that case a scan
        /// that looks like another model also shows the blocked-model message.
        /// </summary>
        private bool TryStartModelFromSingleInput(string scan)
        {
            string normalized = NormalizeModelStartScan(scan);

            if (string.IsNullOrWhiteSpace(normalized))
            {
                MostrarMensajeTemporal("Escanee un modelo para iniciar.", 2);
                FocusSingleInput();
                return true;
            }

            if (!CanStartModelFromSingleInput())
            {
                if (LooksLikeDifferentModelScan(normalized))
                    ShowBlockedModelScan(normalized);
                return false;
            }

            // txtModelo gets the trimmed raw scan, not the normalized one, so "ABC-1$" is checked
            // as "ABC-1" but stored with its trailing '$'. The scan box is cleared before
            // iniciarmodelos runs.
            txtModelo.Text = (scan ?? string.Empty).Trim();
            txtCodigo.Text = string.Empty;

            iniciarmodelos();
            return true;
        }

        /// <summary>
        /// Handles scans that begin with "FS:MENU", in any case. A bare "FS:MENU" toggles the
        /// footer menu. Any suffix, with one optional leading ':' removed, runs as a command, so
        /// "FS:MENU:RESET" and "FS:MENU RESET" both run "RESET". Any other text returns false and
        /// is left untouched.
        /// </summary>
        private bool TryHandleSingleInputCommand(string scan)
        {
            string command = (scan ?? string.Empty).Trim();
            if (!command.StartsWith("FS:MENU", StringComparison.OrdinalIgnoreCase))
                return false;

            string menuCommand = "";
            if (command.Length > "FS:MENU".Length)
            {
                menuCommand = command.Substring("FS:MENU".Length).Trim();
                if (menuCommand.StartsWith(":", StringComparison.Ordinal))
                    menuCommand = menuCommand.Substring(1).Trim();
            }

            if (string.IsNullOrWhiteSpace(menuCommand))
            {
                ToggleFooterQrMenu();
            }
            else
            {
                ExecuteFooterMenuCommand(menuCommand);
            }

            txtCodigo.Text = string.Empty;
            FocusScannerAfterFooterMenu();
            return true;
        }

        /// <summary>
        /// Null becomes empty. The text is trimmed, and one trailing '$' is dropped and the rest
        /// trimmed again, so " ABC $ " becomes "ABC".
        /// </summary>
        private string NormalizeModelStartScan(string scan)
        {
            string normalized = (scan ?? string.Empty).Trim();
            if (normalized.EndsWith("$", StringComparison.Ordinal))
                normalized = normalized.Substring(0, normalized.Length - 1).Trim();
            return normalized;
        }

        /// <summary>
        /// A scan equal to the current model or client is not treated as a different model.
        /// Otherwise the base-model lookup decides and its info is discarded. If the lookup throws,
        /// any text containing '-' or '.' is assumed to be a model.
        /// </summary>
        private bool LooksLikeDifferentModelScan(string scan)
        {
            string normalized = NormalizeModelStartScan(scan);
            if (string.IsNullOrWhiteSpace(normalized))
                return false;

            string currentModel = NormalizeModelStartScan(Program.modelo);
            if (!string.IsNullOrWhiteSpace(currentModel) && string.Equals(normalized, currentModel, StringComparison.OrdinalIgnoreCase))
                return false;

            string currentClient = NormalizeModelStartScan(Program.clientem);
            if (!string.IsNullOrWhiteSpace(currentClient) && string.Equals(normalized, currentClient, StringComparison.OrdinalIgnoreCase))
                return false;

            try
            {
                ConsultaModelo.ModeloEstacionInfo dummyInfo;
                return ConsultaModelo.TryObtenerModeloEstacionPorBase(normalized, out dummyInfo);
            }
            catch
            {
                return normalized.Contains("-") || normalized.Contains(".");
            }
        }

        /// <summary>
        /// Clears the scan and returns focus, so the blocked scan cannot be sent again by accident.
        /// The message tells the operator that a reset is needed to change model.
        /// </summary>
        private void ShowBlockedModelScan(string scan)
        {
            string current = string.IsNullOrWhiteSpace(Program.modelo) ? "modelo actual" : Program.modelo;
            MostrarMensajeTemporal("Modelo bloqueado: ya esta corriendo " + current + ". Use MENU/Reinicio para cambiar.", 4);
            txtCodigo.Text = string.Empty;
            FocusSingleInput();
        }

        /// <summary>
        /// Re-enables a disabled scan box before focusing it. If the control still cannot take
        /// focus (for example while it is hidden), the method returns quietly.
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
        /// Marking the model loaded also clears the in-progress flag, so the two flags never stay
        /// set together. After that, IsProductionModelActive blocks any new model scan.
        /// </summary>
        private void MarkModelLoadedForSingleInput()
        {
            _modelLoadedFromCodigo = true;
            _modelLoadInProgress = false;
            UpdateOperatorModelInfoPanel();
            FocusSingleInput();
        }

        /// <summary>
        /// Clears both flags without moving focus. ReiniciarCaja calls this on a full reset after
        /// emptying Program.modelo.
        /// </summary>
        private void MarkModelUnloadedForSingleInput()
        {
            _modelLoadedFromCodigo = false;
            _modelLoadInProgress = false;
            UpdateOperatorModelInfoPanel();
        }

        /// <summary>
        /// Runs only in single-input mode. It hides the designer's counter and WO labels and fills
        /// the runtime labels from Program fields and the counter con. The RAN comes from the first
        /// work-order row: U_OPTM_RAN first, then RAN, and only when sap and olsdos are both 1. It
        /// finishes by refreshing the layout, the connection status and the OLS pending dot.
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

            string model = string.IsNullOrWhiteSpace(Program.modelo) ? "SIN MODELO" : Program.modelo;
            string client = string.IsNullOrWhiteSpace(Program.clientem) ? "" : "  Cliente: " + Program.clientem;
            _lblInfoParteRuntime.Text = "No. Parte: " + model + client;

            string ranOperador = "";
            if (Program.sap == 1 && Program.olsdos == 1 && dtWorkOrder != null && dtWorkOrder.Rows.Count > 0)
            {
                if (dtWorkOrder.Columns.Contains("U_OPTM_RAN"))
                    ranOperador = Convert.ToString(dtWorkOrder.Rows[0]["U_OPTM_RAN"]);
                else if (dtWorkOrder.Columns.Contains("RAN"))
                    ranOperador = Convert.ToString(dtWorkOrder.Rows[0]["RAN"]);
            }

            if (Program.sap == 1 || IsFinaIntegrationActive())
            {
                string wo = string.IsNullOrWhiteSpace(Program.WO) ? "-" : Program.WO;
                _lblInfoSapRuntime.Text = (Program.olsdos == 1
                    ? "WO: " + wo + "  RAN: " + (string.IsNullOrWhiteSpace(ranOperador) ? "-" : ranOperador)
                    : "WO: " + wo);
                // With the Fina integration alone (sap not 1), the WO text is still built but
                // hidden, and only the box line is shown.
                _lblInfoSapRuntime.Visible = Program.sap == 1;

                _lblInfoCajaRuntime.Text = "Caja: " + GetCurrentInfoBoxText() +
                    (IsFinaIntegrationActive() ? "   |   Pend. sig. caja: " + GetFinaNextBoxStatusText() : string.Empty);
                _lblInfoCajaRuntime.ForeColor = IsFinaIntegrationActive()
                    ? GetFinaNextBoxStatusColor()
                    : Color.FromArgb(124, 199, 227);
                _lblInfoCajaRuntime.Visible = true;
            }
            else
            {
                _lblInfoSapRuntime.Visible = false;
                _lblInfoCajaRuntime.Visible = false;
            }

            // Remaining count is SNP minus con, never below zero, and 0 when SNP is not set.
            // Example: SNP 50 with con 12 shows 38; con 55 shows 0.
            int faltan = Program.snp > 0 ? Math.Max(0, Program.snp - con) : 0;
            _lblInfoConteoRuntime.Text = "SNP: " + Program.snp + "  Contador: " + con + "  Faltan: " + faltan;
            _lblInfoNgRuntime.Text = "NG corrida: " + GetCurrentNgText() + "  Estado: " + GetCurrentRunStatusText();
            _lblInfoNgRuntime.ForeColor = Color.FromArgb(255, 198, 88);
            ApplyRuntimeInfoPanelLayout();
            UpdateSignalConnectionIndicator();
            UpdateOlsReleasePendienteIndicator();

            _panelInfoRuntime.Visible = true;
            _panelInfoRuntime.BringToFront();
        }

        /// <summary>
        /// Builds the runtime labels once, inside the designer's panelinfo. It builds them again if
        /// the panel was disposed, and does nothing if panelinfo is null. Existing children are
        /// removed first. _panelInfoRuntime must be assigned before the label helpers run, because
        /// they add their labels to it. The signal and camera labels start at Point.Empty, and the
        /// layout code places them.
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
                _lblInfoCajaRuntime = CreateInfoLabel(new Point(750, 4), new Size(330, 24), 10f, Color.FromArgb(124, 199, 227));
                _lblInfoConteoRuntime = CreateInfoLabel(new Point(10, 33), new Size(470, 24), 10f, Color.White);
                _lblInfoNgRuntime = CreateInfoLabel(new Point(500, 33), new Size(390, 24), 10f, Color.FromArgb(255, 198, 88));
                _lblSignalStatusRuntime = CreateInfoLabel(Point.Empty, new Size(190, 24), 9.5f, Color.FromArgb(255, 103, 112));
                _lblSignalStatusRuntime.TextAlign = ContentAlignment.MiddleRight;
                _lblCameraStatusRuntime = CreateInfoLabel(Point.Empty, new Size(190, 24), 9.5f, Color.FromArgb(255, 103, 112));
                _lblCameraStatusRuntime.TextAlign = ContentAlignment.MiddleRight;
                _lblCameraStatusRuntime.Visible = false;
                _lblOlsReleasePendienteRuntime = CreateOlsReleasePendienteIndicator();
                _olsReleasePendienteTooltip = new ToolTip();
                _olsReleasePendienteTooltip.SetToolTip(_lblOlsReleasePendienteRuntime, "OLS Release pendiente local");
                // The timer starts here, but StartSignalStatusTimer returns at once if it already
                // exists, so rebuilding the panel never adds a second timer.
                StartSignalStatusTimer();
            }

            ApplyRuntimeInfoPanelLayout();
            _panelInfoRuntime.Visible = true;
            _panelInfoRuntime.BringToFront();
        }

        /// <summary>
        /// The compact layout is used when Program.windowsize is "SI" (any case) or when the panel
        /// is narrower than 760 px.
        /// </summary>
        private bool IsCompactRuntimeInfoPanel()
        {
            return _panelInfoRuntime != null &&
                   (string.Equals(Program.windowsize, "SI", StringComparison.OrdinalIgnoreCase) ||
                    _panelInfoRuntime.ClientSize.Width < 760);
        }

        /// <summary>
        /// The wide layout restores the fixed two-row positions from creation; the status labels
        /// are then placed by UpdateSignalConnectionIndicator. The compact layout makes a three-row
        /// left column and a right status column. Example: a 600 px panel gives statusWidth
        /// min(210, max(155, 264)) = 210, statusLeft max(126, 384) = 384, and usableWidth 384 minus
        /// QrScrollBarWidth. Panels under 320 px are sized as 320.
        /// </summary>
        private void ApplyRuntimeInfoPanelLayout()
        {
            if (_panelInfoRuntime == null || _panelInfoRuntime.IsDisposed)
                return;

            if (!IsCompactRuntimeInfoPanel())
            {
                _lblInfoParteRuntime.SetBounds(10, 4, 360, 24);
                _lblInfoSapRuntime.SetBounds(380, 4, 360, 24);
                _lblInfoCajaRuntime.SetBounds(750, 4, 330, 24);
                _lblInfoConteoRuntime.SetBounds(10, 33, 470, 24);
                _lblInfoNgRuntime.SetBounds(500, 33, 390, 24);
                return;
            }

            int panelWidth = Math.Max(320, _panelInfoRuntime.ClientSize.Width);
            int statusWidth = Math.Min(210, Math.Max(155, (int)(panelWidth * 0.44f)));
            int statusLeft = Math.Max(126, panelWidth - statusWidth - 6);
            int usableWidth = Math.Max(110, statusLeft - QrScrollBarWidth);

            _panelInfoRuntime.Height = Math.Max(_panelInfoRuntime.Height, 65);
            _lblInfoParteRuntime.SetBounds(6, 1, usableWidth, 20);
            _lblInfoSapRuntime.SetBounds(6, 22, usableWidth, 20);
            _lblInfoConteoRuntime.SetBounds(6, 43, usableWidth, 20);

            bool isReadQr = IsReadQrM28Mode();
            // In ReadQrM28 mode the right column shows the camera, then the PLC, then the box, and
            // the NG line is hidden. In other modes it shows the signal, then the box, then NG.
            _lblSignalStatusRuntime.SetBounds(statusLeft, isReadQr ? 22 : 1, statusWidth, 20);
            _lblCameraStatusRuntime.SetBounds(statusLeft, 1, statusWidth, 20);
            _lblInfoCajaRuntime.SetBounds(statusLeft, isReadQr ? 43 : 22, statusWidth, 20);
            _lblInfoNgRuntime.SetBounds(statusLeft, 43, statusWidth, 20);
            _lblInfoNgRuntime.Visible = !isReadQr;

            float fontSize = panelWidth < 500 ? 8f : 8.5f;
            foreach (Label label in new[] { _lblInfoParteRuntime, _lblInfoSapRuntime, _lblInfoCajaRuntime, _lblInfoConteoRuntime, _lblInfoNgRuntime, _lblSignalStatusRuntime, _lblCameraStatusRuntime })
            {
                // A new Font is made only when the size or the bold style differs. This layout
                // runs on every timer tick, so a font is not allocated each time.
                if (label != null && !label.IsDisposed && (label.Font.Size != fontSize || !label.Font.Bold))
                    label.Font = new Font("Segoe UI", fontSize, FontStyle.Bold);
            }
        }

        /// <summary>
        /// Creates a single 750 ms WinForms timer that refreshes the connection label. Stopping and
        /// disposing it is tied to the form's Disposed event, so it does not tick on a disposed
        /// form.
        /// </summary>
        private void StartSignalStatusTimer()
        {
            if (_signalStatusTimer != null)
                return;

            _signalStatusTimer = new System.Windows.Forms.Timer();
            _signalStatusTimer.Interval = 750;
            _signalStatusTimer.Tick += (s, e) => UpdateSignalConnectionIndicator();
            _signalStatusTimer.Start();

            this.Disposed += (s, e) =>
            {
                if (_signalStatusTimer == null)
                    return;

                _signalStatusTimer.Stop();
                _signalStatusTimer.Dispose();
                _signalStatusTimer = null;
            };
        }

        /// <summary>
        /// Called by the timer and by the panel refresh, and returns early while the panel or
        /// signal label is missing or disposed. In the wide layout it sets the signal label on the
        /// second row at the right and shrinks the NG label to fit. Example: a 1000 px panel gives
        /// width min(190, max(150, 200)) = 190 and left max(500, 1000-190-34) = 776, and the NG
        /// label becomes max(120, 776-500-10) = 266 px wide.
        /// </summary>
        private void UpdateSignalConnectionIndicator()
        {
            if (_panelInfoRuntime == null || _panelInfoRuntime.IsDisposed ||
                _lblSignalStatusRuntime == null || _lblSignalStatusRuntime.IsDisposed)
                return;

            string signalName;
            bool configured;
            bool connected;
            GetConfiguredSignalConnection(out signalName, out configured, out connected);

            bool compact = IsCompactRuntimeInfoPanel();
            ApplyRuntimeInfoPanelLayout();

            int statusWidth = _lblSignalStatusRuntime.Width;
            int statusLeft = _lblSignalStatusRuntime.Left;

            if (!compact)
            {
                statusWidth = Math.Min(190, Math.Max(150, _panelInfoRuntime.Width / 5));
                statusLeft = Math.Max(500, _panelInfoRuntime.ClientSize.Width - statusWidth - 34);
                _lblSignalStatusRuntime.Location = new Point(statusLeft, 33);
                _lblSignalStatusRuntime.Size = new Size(statusWidth, 24);
                _lblInfoNgRuntime.Size = new Size(Math.Max(120, statusLeft - _lblInfoNgRuntime.Left - 10), 24);
            }

            // ReadQrM28 mode ignores the configured-signal result. It shows the S7 PLC and the BVS
            // camera as two separate indicators and narrows the box label to fit beside them.
            if (IsReadQrM28Mode())
            {
                bool plcConnected = (plc != null && plc.Connected);
                bool bvsConnected = (_readQrM28Bvs != null && _readQrM28Bvs.IsConnected);

                SetConnectionStatusText(_lblSignalStatusRuntime, "PLC", plcConnected);

                if (!compact)
                {
                    _lblCameraStatusRuntime.Location = new Point(statusLeft, 4);
                    _lblCameraStatusRuntime.Size = new Size(statusWidth, 24);
                }

                _lblCameraStatusRuntime.Visible = true;
                SetConnectionStatusText(_lblCameraStatusRuntime, "CÁMARA BVS", bvsConnected);
                if (!compact && _lblInfoCajaRuntime != null)
                    _lblInfoCajaRuntime.Size = new Size(Math.Max(0, statusLeft - _lblInfoCajaRuntime.Left - 10), 24);
                _panelInfoRuntime.BringToFront();
                return;
            }

            // Outside ReadQrM28 mode the camera label is hidden, and one signal label shows the
            // configured connection or a grey not-configured text.
            _lblCameraStatusRuntime.Visible = false;

            if (!configured)
            {
                _lblSignalStatusRuntime.Text = "● SIN SEÑAL CONFIGURADA";
                _lblSignalStatusRuntime.ForeColor = Color.FromArgb(145, 174, 188);
                return;
            }

            _lblSignalStatusRuntime.Text = "● " + signalName + (connected ? " CONECTADO" : " DESCONECTADO");
            _lblSignalStatusRuntime.ForeColor = connected
                ? Color.FromArgb(72, 224, 151)
                : Color.FromArgb(255, 103, 112);
            _lblSignalStatusRuntime.BringToFront();
            _panelInfoRuntime.BringToFront();
        }

        private static void SetConnectionStatusText(Label label, string name, bool connected)
        {
            label.Text = "● " + name + (connected ? " CONECTADO" : " DESCONECTADO");
            label.ForeColor = connected
                ? Color.FromArgb(72, 224, 151)
                : Color.FromArgb(255, 103, 112);
            label.BringToFront();
        }

        /// <summary>
        /// The first matching setting wins, in this order: S7 (ReadQrM28, Fina or tcpM), SMART,
        /// chida Modbus, double Modbus, plain Modbus TCP, FX3G serial, then COM. Connected is true
        /// only when that branch's client object exists and reports a live connection. With none of
        /// these settings, configured is false.
        /// </summary>
        private void GetConfiguredSignalConnection(out string signalName, out bool configured, out bool connected)
        {
            configured = true;

            if (IsReadQrM28Mode() || IsFinaIntegrationActive() || string.Equals(Program.tcpM, "SI", StringComparison.OrdinalIgnoreCase))
            {
                signalName = "PLC S7";
                connected = (plc != null && plc.Connected);
            }
            else if (string.Equals(Program.plc_tcps7net, "SI", StringComparison.OrdinalIgnoreCase))
            {
                signalName = "PLC SMART";
                connected = (smartPlc != null && smartPlc.IsConnected);
            }
            else if (string.Equals(Program.plc_tcpModbuschida, "SI", StringComparison.OrdinalIgnoreCase))
            {
                signalName = "PLC MODBUS";
                connected = (tcpDif != null && tcpDif.Connected);
            }
            else if (string.Equals(Program.plc_modbusdouble, "SI", StringComparison.OrdinalIgnoreCase))
            {
                signalName = "PLC DOBLE";
                connected = (tcpModbusDouble != null && tcpModbusDouble.Connected);
            }
            else if (string.Equals(Program.tcp, "SI", StringComparison.OrdinalIgnoreCase))
            {
                signalName = "PLC MODBUS";
                // Plain Modbus needs the plcConnected flag, a connected tcp client and a non-null
                // master all at once.
                connected = (plcConnected && tcp != null && tcp.Connected && master != null);
            }
            else if (Program.NormalizeSiNo(Program.plc_fx3g_serial) == "SI")
            {
                signalName = "PLC FX3G";
                connected = Fx3gSerialService.Instance.IsConnected;
            }
            else if (Program.NormalizeSiNo(Program.COM) == "SI")
            {
                signalName = "ARDUINO/COM";
                connected = (puerto != null && puerto.IsOpen);
            }
            else
            {
                signalName = "SEÑAL";
                configured = false;
                connected = false;
            }
        }

        /// <summary>
        /// Builds the OLS pending dot: a square label QrScrollBarWidth wide, placed 26 px from the
        /// panel's right edge and hidden by default. Its Paint handler draws a filled amber ellipse
        /// with a lighter outline. It is added to the panel, so the panel must already exist.
        /// </summary>
        private Label CreateOlsReleasePendienteIndicator()
        {
            Label label = new Label();
            label.AutoSize = false;
            label.Location = new Point(Math.Max(8, _panelInfoRuntime.Width - 26), 8);
            label.Size = new Size(QrScrollBarWidth, QrScrollBarWidth);
            label.BackColor = Color.FromArgb(255, 176, 0);
            label.ForeColor = Color.Transparent;
            label.Text = "";
            label.Visible = false;
            label.Tag = "FS_NO_THEME";
            label.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (SolidBrush brush = new SolidBrush(label.BackColor))
                {
                    e.Graphics.FillEllipse(brush, 0, 0, label.Width - 1, label.Height - 1);
                }
                using (Pen pen = new Pen(Color.FromArgb(255, 235, 140), 1f))
                {
                    e.Graphics.DrawEllipse(pen, 0, 0, label.Width - 1, label.Height - 1);
                }
            };
            _panelInfoRuntime.Controls.Add(label);
            label.BringToFront();
            return label;
        }

        /// <summary>
        /// The dot shows only when olsdos is 1, WO and model are both set, and the lookup finds a
        /// pending release. A failed lookup is written to the console and treated as not pending.
        /// The dot is moved on each call so it follows the panel's current width.
        /// </summary>
        private void UpdateOlsReleasePendienteIndicator()
        {
            if (_lblOlsReleasePendienteRuntime == null || _lblOlsReleasePendienteRuntime.IsDisposed)
                return;

            bool pendiente = false;

            try
            {
                pendiente = Program.olsdos == 1 &&
                            !string.IsNullOrWhiteSpace(Program.WO) &&
                            !string.IsNullOrWhiteSpace(Program.modelo) &&
                            ConsultaReporte.ObtenerOlsReleasePendiente(Program.WO, Program.modelo) != null;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error revisando foco OLS release pendiente: " + ex.Message);
            }

            _lblOlsReleasePendienteRuntime.Location = new Point(Math.Max(8, _panelInfoRuntime.Width - 26), 8);
            _lblOlsReleasePendienteRuntime.Visible = pendiente;
            if (pendiente)
                _lblOlsReleasePendienteRuntime.BringToFront();
        }

        /// <summary>
        /// Every info label gets a fixed size, a transparent background, bold Segoe UI and ellipsis
        /// for text that does not fit. Each is added straight to _panelInfoRuntime.
        /// </summary>
        private Label CreateInfoLabel(Point location, Size size, float fontSize, Color color)
        {
            Label label = new Label();
            label.AutoSize = false;
            label.Location = location;
            label.Size = size;
            label.BackColor = Color.Transparent;
            label.ForeColor = color;
            label.Font = new Font("Segoe UI", fontSize, FontStyle.Bold);
            label.TextAlign = ContentAlignment.MiddleLeft;
            label.AutoEllipsis = true;
            _panelInfoRuntime.Controls.Add(label);
            return label;
        }

        /// <summary>
        /// Counts every defect record whose trimmed Defecto is not "OK" (any case) and skips null
        /// entries. A record with a null or empty Defecto counts as NG. A null list gives "0".
        /// </summary>
        private string GetCurrentNgText()
        {
            int ngCount = 0;
            if (registrosDefectos != null)
            {
                foreach (RegistroDefecto item in registrosDefectos)
                {
                    if (item == null)
                        continue;

                    string defecto = (item.Defecto ?? string.Empty).Trim();
                    if (!string.Equals(defecto, "OK", StringComparison.OrdinalIgnoreCase))
                        ngCount++;
                }
            }

            return ngCount.ToString();
        }

        /// <summary>
        /// Checked in priority order: pending QA in the single-part QA flow, then final validation
        /// while txtCodigoWO is enabled, then OK while the scan box is enabled, then loading, and
        /// otherwise waiting.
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

    }
}
