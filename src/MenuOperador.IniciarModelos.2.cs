/*
 * Turns a scanned model code into a running production session on the operator screen, and keeps
 * the screen's layout in step with scaling and window-size mode. StoreOriginalLayout records each
 * control's first bounds and font size, and ApplyScale always recomputes from those stored values,
 * so repeated scaling never compounds. The resize handler and AlignSingleInputLayoutAfterScale
 * reposition the panels that depend on the scaled controls. iniciarmodelos normalizes the scanned
 * text and rejects scans that lack the visual-aid suffix in certain modes. It then checks that the
 * model exists and, with SAP enabled, loads the work order, the JPH panel and the partial-label
 * box numbering before starting timers, label printing, the box grid, PLC readers, inspection
 * charts and vision controls. The shared flag _modelLoadInProgress is set before the first await
 * and cleared on the rejection paths so a later scan is accepted.
 */
using System;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using BelreVex.Classes_Modelo_labels;
using BelreVex.Classes_SQL;
using BelreVex.UI;

using Point = System.Drawing.Point;
using Font = System.Drawing.Font;

namespace BelreVex
{

    public partial class MenuOperador : BaseScaledForm
    {

        /// <summary>
        /// In single-input mode, places txtCodigo over txtModelo's already-scaled bounds and hides
        /// the model and WO boxes, so one visible textbox takes every scan. Multi-part mode returns
        /// at once and keeps its separate boxes.
        /// </summary>
        private void AlignSingleInputLayoutAfterScale()
        {
            if (IsMultiPartMode) return;

            if (txtCodigo != null && txtModelo != null)
            {
                // Copying txtModelo's bounds after scaling puts txtCodigo exactly where the model
                // box was. BringToFront keeps it above the hidden box.
                txtCodigo.SetBounds(txtModelo.Left, txtModelo.Top, txtModelo.Width, txtModelo.Height);
                txtCodigo.Visible = true;
                txtCodigo.BringToFront();
            }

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

            // Puts label2 4 px above txtCodigo, clamped to 6 px from the top. Example:
            // txtCodigo.Top 20 and label height 18 give Max(6, -2) = 6.
            if (label2 != null && txtCodigo != null)
                label2.Location = new System.Drawing.Point(label2.Left, Math.Max(6, txtCodigo.Top - label2.Height - 4));

            // The low-material alert sits 6 px under txtCodigo and matches its width, so it
            // follows the moved box.
            if (_lowMaterialAlertPanel != null && txtCodigo != null)
            {
                _lowMaterialAlertPanel.Location = new System.Drawing.Point(txtCodigo.Left, txtCodigo.Bottom + 6);
                _lowMaterialAlertPanel.Width = txtCodigo.Width;
            }

            // These panels are placed relative to txtCodigo, so they are repositioned only after
            // it has moved. The QA panel moves only when the camera panel exists and the QA
            // single-part flow is active.
            PositionDprPanelAlert();
            if (panelcamaraIA != null && IsQaSinglePartFlow()) PositionQaPanelForCurrentMode();
            EnlargeVersionLabelForWindowSize();
        }

        /// <summary>
        /// In window-size mode "SI", grows the JPH panel downward to the nearest obstacle: the top
        /// of chart1, 8 px above a visible footer, or 8 px above the client bottom. Example: client
        /// height 700, chart1.Top 500 and footer Top 680 give bottom = 500. A panel with Top 300
        /// and Height 150 then grows to 200.
        /// </summary>
        private void ExpandWindowSizeJphPanelHeight()
        {
            if (!string.Equals(Program.windowsize, "SI", StringComparison.OrdinalIgnoreCase)
                || PanelEnsJPH == null
                || PanelEnsJPH.IsDisposed)
            {
                return;
            }

            // Starts 10 px above the client bottom, and each check below can only lower the limit.
            var bottom = ClientSize.Height - 10;
            if (chart1 != null && !chart1.IsDisposed)
                bottom = Math.Min(bottom, chart1.Top);
            if (tlstrpFooter != null && !tlstrpFooter.IsDisposed && tlstrpFooter.Visible)
                bottom = Math.Min(bottom, tlstrpFooter.Top - 8);
            bottom = Math.Min(bottom, ClientSize.Height - 8);

            // Max keeps the current height whenever the limit is above the panel's bottom, so the
            // panel only grows and never shrinks.
            var targetHeight = Math.Max(PanelEnsJPH.Height, bottom - PanelEnsJPH.Top);
            if (targetHeight > PanelEnsJPH.Height)
                PanelEnsJPH.Height = targetHeight;
        }

        /// <summary>
        /// In window-size mode, makes label4 bold and 1.5 pt larger (at least 9.5 pt). It fits the
        /// height to the font plus 6 px, enforces a 126 px minimum width and pins the label to the
        /// bottom-right corner with 6 px right and 4 px bottom margins.
        /// </summary>
        private void EnlargeVersionLabelForWindowSize()
        {
            if (label4 == null || !string.Equals(Program.windowsize, "SI", StringComparison.OrdinalIgnoreCase))
                return;

            // Reads the label's current size, so 8 pt becomes 9.5 and 10 pt becomes 11.5. Each
            // call adds another 1.5 pt to whatever size is current.
            label4.Font = new Font(label4.Font.FontFamily, Math.Max(9.5f, label4.Font.Size + 1.5f), FontStyle.Bold);
            label4.Height = Math.Max(label4.Height, (int)Math.Ceiling(label4.Font.GetHeight()) + 6);
            label4.Width = Math.Max(label4.Width, 126);
            // Left and Top are clamped to 4, so on a very small client area the label stays at the
            // top-left instead of going off-screen.
            label4.Left = Math.Max(4, ClientSize.Width - label4.Width - 6);
            label4.Top = Math.Max(4, ClientSize.Height - label4.Height - 4);
            label4.BringToFront();
        }

        /// <summary>
        /// Caps the combo width at maxWidth and keeps its font style. It clamps the font to 8.5–10
        /// pt and the item height to 18–22, then sets Height to item height plus 6. Example: a 12
        /// pt font becomes 10 pt and a 7 pt font becomes 8.5 pt.
        /// </summary>
        private void CompactComboForWindowSize(ComboBox combo, int maxWidth)
        {
            if (combo == null) return;
            combo.Width = Math.Min(combo.Width, maxWidth);
            combo.Font = new Font(combo.Font.FontFamily, Math.Max(8.5f, Math.Min(10f, combo.Font.Size)), combo.Font.Style);
            combo.ItemHeight = Math.Max(18, Math.Min(22, combo.ItemHeight));
            combo.Height = combo.ItemHeight + 6;
            combo.Invalidate();
        }

        /// <summary>
        /// Reapplies the ListView font to every item and sets the row height through a 1-pixel-wide
        /// image list. In WinForms the small image height drives the row height. Example: a font
        /// height of 15 gives Max(18, round(24)) = 24 px rows.
        /// </summary>
        private void FixListViewScaling(ListView lv)
        {
            if (lv == null) return;
            // BeginUpdate stops redraws while items change. The finally block makes sure EndUpdate
            // runs even if a step throws.
            lv.BeginUpdate();
            try
            {
                foreach (ListViewItem it in lv.Items)
                {
                    it.Font = lv.Font;
                }

                var rowHeight = Math.Max(18, (int)Math.Round(lv.Font.GetHeight() * 1.6f));
                var images = lv.SmallImageList;
                if (images == null)
                {
                    // When no small image list is assigned, one is created and attached, because
                    // the row height is driven only through it.
                    images = new ImageList();
                    lv.SmallImageList = images;
                }

                images.ImageSize = new System.Drawing.Size(1, rowHeight);
                // In Details view, a width of -2 makes WinForms size each column to fit its
                // header.
                if (lv.View == View.Details && lv.Columns.Count > 0)
                {
                    foreach (ColumnHeader column in lv.Columns)
                        column.Width = -2;
                }
                lv.Refresh();
            }
            finally
            {
                lv.EndUpdate();
            }
        }

        /// <summary>
        /// Walks the whole control tree and records each control's bounds and font size only the
        /// first time it is seen. Later calls therefore never replace the baseline with
        /// already-scaled values. ApplyScale reads these entries for every child, so this must run
        /// over the same tree first.
        /// </summary>
        private void StoreOriginalLayout(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                if (!originalBounds.ContainsKey(c))
                    originalBounds[c] = new Rectangle(c.Left, c.Top, c.Width, c.Height);

                if (!originalFontSizes.ContainsKey(c))
                    originalFontSizes[c] = c.Font.Size;

                if (c.Controls.Count > 0)
                    StoreOriginalLayout(c);
            }
        }


        /// <summary>
        /// Sets each control's position and size from its stored original times scaleX/scaleY,
        /// truncated to int, and sets its font from the stored size times the smaller factor.
        /// Example: original Left 100 and Width 200 at scaleX 1.25 become 125 and 250. With scaleY
        /// 0.8, a 10 pt label gets 8 pt, while a Button is floored to 0.85 and gets 8.5 pt.
        /// </summary>
        private void ApplyScale(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                var original = originalBounds[c];

                // Escalar posición y tamaño
                c.Left = (int)(original.Left * scaleX);
                c.Top = (int)(original.Top * scaleY);
                c.Width = (int)(original.Width * scaleX);
                c.Height = (int)(original.Height * scaleY);

                // Escalar la fuente (usamos el tamaño guardado)
                var baseSize = originalFontSizes[c];
                // Using the smaller factor keeps text from outgrowing the dimension that shrank
                // most.
                float fontFactor = Math.Min(scaleX, scaleY);

                // Para botones y textboxes, no dejes que reduzca demasiado
                float finalSize;
                // Only buttons, text boxes and combo boxes get the 0.85 floor. Every other control
                // takes the factor as-is, even a very small one.
                if (c is Button || c is TextBox || c is ComboBox)
                {
                    finalSize = fontFactor;

                    // Limita el tamaño mínimo de la letra (mínimo 85% del original)
                    if (finalSize < 0.85f)
                        finalSize = 0.85f;
                }
                else
                {
                    finalSize = fontFactor;
                }

                float newFontSize = baseSize * finalSize;
                // The new Font is built from the stored base size, not the current one, so
                // applying the scale twice gives the same result as applying it once.
                c.Font = new Font(c.Font.FontFamily, newFontSize, c.Font.Style);

                // Aplicar escala a los controles hijos si tiene
                if (c.Controls.Count > 0)
                    ApplyScale(c);
            }
        }


        /// <summary>
        /// On every resize, grows the JPH panel again and repositions the footer menu button and
        /// the box-color legend, because all three depend on ClientSize.
        /// </summary>
        private void MenuOperador_Resize(object sender, EventArgs e)
        {
            ExpandWindowSizeJphPanelHeight();
            PositionFooterMenuButton();
            UpdateCajaColorLegendPanel();
        }

        /// <summary>
        /// Only in multirun mode, sets Program.labelsingle from the model's station record. It
        /// falls back to "NO" when the model is blank, the lookup finds nothing, or the lookup
        /// throws. Outside multirun, labelsingle is left untouched.
        /// </summary>
        private void AplicarLabelSingleMultiRun(string modelo)
        {
            if (Program.NormalizeSiNo(Program.multirun) != "SI")
                return;

            // Reset before the lookup so a previous model's setting never carries over to this
            // one.
            Program.labelsingle = "NO";
            if (string.IsNullOrWhiteSpace(modelo))
                return;

            try
            {
                if (ConsultaModelo.TryObtenerModeloEstacion(modelo, out var modeloInfo))
                    Program.labelsingle = Program.NormalizeSiNo(modeloInfo.LabelSingle);
            }
            catch (Exception ex)
            {
                // A failed lookup is treated as "NO" and only logged, so loading continues without
                // single-label printing.
                Program.labelsingle = "NO";
                Console.WriteLine("Error al aplicar LabelSingle MultiRun: " + ex.Message);
            }
        }




        /// <summary>
        /// Loads the model in txtModelo and starts the production session for it. Because it is
        /// async void, the caller regains control at the first await while the form stays
        /// responsive. The _modelLoadInProgress flag turns away scans that arrive in the meantime.
        /// </summary>
        private async void iniciarmodelos()
        {
            // A scan during an unfinished load only shows a notice and refocuses the input.
            if (_modelLoadInProgress)
            {
                MostrarMensajeTemporal("Carga de modelo en proceso, espere un momento.", 2);
                FocusSingleInput();
                return;
            }

            // While a production model is active, a new model scan is refused with the
            // blocked-scan message.
            if (IsProductionModelActive())
            {
                ShowBlockedModelScan(txtModelo.Text);
                return;
            }

            // Set before any await, so a second scan cannot start a parallel load.
            _modelLoadInProgress = true;

            // Codes that start with P and have at least three dash segments lose the P and keep
            // only the first three segments. Example: "PAB-12-3-X" becomes "AB-12-3". The
            // assignment on the next line is overwritten right after it.
            if (txtModelo.Text.StartsWith("P", StringComparison.OrdinalIgnoreCase) && txtModelo.Text.Split('-').Length >= 3)
            {
                var partes = txtModelo.Text.Split('-');
                txtModelo.Text = partes[0];
                partes[0] = partes[0].Substring(1);
                txtModelo.Text = partes[0] + "-" + partes[1] + "-" + partes[2];
            }

            // In SLIDING mode, keeps the text before the first space and only its first two dash
            // segments. Example: "AB-12-7 LOT" becomes "AB-12".
            if (Program.modo == "SLIDING" && txtModelo.Text.Split(' ')[0].Split('-').Length >= 2)
            {
                var cod = txtModelo.Text.Split(' ');
                var codp = cod[0].Split('-');
                txtModelo.Text = codp[0] + "-" + codp[1];
            }

            // Detectar código $ (activa ayuda visual)
            bool escaneoAyudaVisual = txtModelo.Text.EndsWith("$");

            // A trailing $ marks a scan of the visual-aid sheet. It is removed before lookup, so
            // "AB-12$" is looked up as "AB-12", and the previous QR is cleared.
            if (escaneoAyudaVisual)
            {
                // Eliminar el $ y procesar normalmente
                txtModelo.Text = txtModelo.Text.Substring(0, txtModelo.Text.Length - 1);

                // Limpiar QR anterior
                LimpiarQR();
            }

            // labelsingle must be resolved here because both rejection checks below read it.
            AplicarLabelSingleMultiRun(txtModelo.Text);

            // ✅ VALIDACIÓN: Bloquear código SIN $ si requiere ayuda visual
            if (!escaneoAyudaVisual)
            {
                // Caso 1: Inyección con trazabilidad (FINES/HIGH/FRONTIER)
                if (Program.labelsingle == "SI" &&
                    (Program.modo == "FINES" || Program.modo == "HIGH" || Program.modo == "FRONTIER") &&
                    !HasAutomaticInputConfigured())
                {
                    // Reached when labelsingle is "SI" in FINES, HIGH or FRONTIER with no
                    // automatic input. The scan is refused and the field, flag and picture are
                    // reset so the operator scans the visual aid with its $ first.
                    MostrarMensajeTemporal("ESCANE PRIMERO LA AYUDA VISUAL", 3);
                    BelreVex.UI.UiFX.ErrorScan(txtModelo);
                    txtModelo.Text = "";
                    FocusSingleInput();
                    txtModelo.Enabled = true;
                    _modelLoadInProgress = false;
                    picModelo.Image = null;
                    return;
                }

                // Caso 2: Inyección sin trazabilidad (FINES con COM=NO y multirun=NO)
                if (Program.modo == "FINES" &&
                    Program.COM == "NO" && (Program.NormalizeSiNo(Program.multirun) != "SI" || Program.labelsingle == "SI"))
                {
                    // FINES without COM also refuses a plain code, unless multirun is on and
                    // labelsingle is not "SI".
                    MostrarMensajeTemporal("ESCANE PRIMERO LA AYUDA VISUAL PARA EMPEZAR", 3);
                    BelreVex.UI.UiFX.ErrorScan(txtModelo);
                    txtModelo.Text = "";
                    FocusSingleInput();
                    txtModelo.Enabled = true;
                    _modelLoadInProgress = false;
                    picModelo.Image = null;
                    return;
                }
            }


            // A scan while the loading form is visible is refused and the flag cleared.
            if (loadingForm != null && loadingForm.Visible)
            {
                BelreVex.UI.UiFX.ErrorScan(txtModelo);
                _modelLoadInProgress = false; return;
            }
            // The box is locked during the load, and the text is uppercased before the lookup, so
            // "ab-12" and "AB-12" resolve to the same model.
            txtModelo.Enabled = false;
            txtModelo.Text = txtModelo.Text.ToUpper();
            // One call both confirms the model exists for this station and returns its image. A
            // missing model goes to the else branch at the end.
            if (ConsultaModelo.ExisteYObtenerImg(txtModelo.Text, out Image imagen))
            {
                BelreVex.UI.UiFX.AcceptScan(txtModelo);
               

                // 1. Procesar ensamble y SAP con await
                if (Program.sap == 1)
                {

                    // With SAP enabled, FINES needs the Brazil/Mexico choice before the work order
                    // is processed.
                    if (Program.modo == "FINES")
                    {
                        // No choice selected refuses the scan and restores the input.
                        if (ensamble_ins.SelectedIndex == -1)
                        {
                            MostrarMensajeTemporal("Debes seleccionar una opción si es Brazil o Mexico", 2);
                            BelreVex.UI.UiFX.ErrorScan(txtModelo);
                            txtModelo.Text = "";
                            txtModelo.Enabled = true;
                            FocusSingleInput();
                            _modelLoadInProgress = false;
                            _modelLoadInProgress = false; return;
                        }
                        else
                        {

                            // The selectors stay locked for the run. The SAP failure and QR
                            // failure paths below re-enable them.
                            ensamble_ins.Enabled = false;
                            comboBox1.Enabled = false;

                            if (ensamble_ins.SelectedItem.ToString() == "BR")
                            {
                                // BR appends "BR" to the model text. txtModelo and
                                // Program.modelorun keep the suffix, while Program.modelo has it
                                // stripped further down.
                                txtModelo.Text = txtModelo.Text + "BR";

                            }
                            else if (ensamble_ins.SelectedItem.ToString() == "MEX")
                            {

                            }
                            Console.WriteLine("DOS " + codigoEnsamble);
                        }


                    }


                    // EjecutarProceso's result decides the path. True continues with the work
                    // order in dtWorkOrder, and false resets the screen and aborts.
                    var resultado = await EjecutarProceso();
                    if (resultado)
                    {
                        // The progress bar and JPH panel are filled from the loaded work order.
                        // _cargandoJPH is cleared before the JPH load is awaited.
                        BelreVex.UI.ZenlanixFillBar.UpdateFromWorkOrder(panelProgreso, dtWorkOrder);

                        IniciarPanelJPH();

                        PanelEnsJPH.Visible = true;
                        _cargandoJPH = false;
                        await CargarJPHDesdeWorkOrderAsync(Program.jph, txtModelo.Text);





                        // sólo si sí se cargó la WO
                        if (dtWorkOrder == null || dtWorkOrder.Rows.Count == 0)
                        {
                            Console.WriteLine("❌ dtWorkOrder vacío, no puedo obtener WO/Parte.");
                            BelreVex.UI.UiFX.ErrorScan(txtModelo);
                            _modelLoadInProgress = false; return;
                        }
                        // Program.WO takes the first row's "Work Order", trimmed.
                        Program.WO = dtWorkOrder.Rows[0]["Work Order"].ToString().Trim();

                    }
                    else
                    {
                        // Failure reset: empties the JPH panel, re-enables selectors and the SNP
                        // control, clears lot and WO, and closes the loading form so a new scan
                        // can start.
                        PanelEnsJPH.Controls.Clear();
                        _jphPanel = null;
                        BelreVex.UI.UiFX.ErrorScan(txtModelo);
                        ensamble_ins.Enabled = true;
                        comboBox1.Enabled = true;
                        txtModelo.Text = "";
                        txtModelo.Enabled = true;
                        FocusSingleInput();
                        Program.lote = "";
                        Program.WO = "";
                        snp_ele.Enabled = true;
                        CerrarLoading();
                        _modelLoadInProgress = false; return;
                    }

                    // Partial labels (olsdos == 1) number the boxes of this work order and part,
                    // continuing from the last box stored in the database.
                    if (Program.olsdos == 1)
                    {

                        //INICIO LABELS PARCIALES
                        object rawValue = dtWorkOrder.Rows[0]["FGCantPlan"];
                        int fgCantPlan = 0;

                        // Parsing falls back from an invariant integer to an invariant decimal
                        // truncated to int, and then to 0. Example: "12.9" gives 12, and a null or
                        // DBNull value gives 0.
                        if (rawValue != null && rawValue != DBNull.Value)
                        {
                            // 1) Convertir todo a string y quitar espacios
                            string s = rawValue.ToString().Trim();

                            // 2) Intentar parsear como entero usando InvariantCulture
                            if (!int.TryParse(
                                    s,
                                    NumberStyles.Integer,
                                    CultureInfo.InvariantCulture,
                                    out fgCantPlan))
                            {
                                // 3) Si no es un entero literal, probamos convertir desde decimal:
                                //    (por ejemplo: "50.0" o "1,000.00")
                                if (decimal.TryParse(
                                        s,
                                        NumberStyles.Number,
                                        CultureInfo.InvariantCulture,
                                        out decimal dec))
                                {
                                    // Tomamos la parte entera
                                    fgCantPlan = (int)Math.Truncate(dec);
                                }
                                else
                                {
                                    // Fallback a 0
                                    fgCantPlan = 0;
                                }
                            }
                        }
                        // Integer division drops any partial box. Example: 1000 planned pieces at
                        // SNP 48 gives 20, which label16 shows as the total.
                        int dore = fgCantPlan / Program.snp;




                        /* ────────── 1. Datos base de la WO + cálculo de último BOX ────────── */
                        if (dtWorkOrder == null || dtWorkOrder.Rows.Count == 0)
                        {
                            // Without work-order rows this path logs and returns before any box
                            // numbering.
                            Console.WriteLine("❌ dtWorkOrder vacío, no puedo obtener WO/Parte.");
                            BelreVex.UI.UiFX.ErrorScan(txtModelo);
                            return;
                        }

                        /* 1.  Datos base ---------------------------------------------------------*/
                        string wo = dtWorkOrder.Rows[0]["Work Order"].ToString().Trim();
                        string part = dtWorkOrder.Rows[0]["Número Parte"].ToString().Trim();

                        Console.WriteLine($"[DEBUG] obtenidos de dtWorkOrder → WO='{wo}', Parte='{part}'");
                        string ran = dtWorkOrder.Rows[0]["U_OPTM_RAN"].ToString().Trim();
                        string np = dtWorkOrder.Rows[0]["Número Parte"].ToString().Trim();
                        // QuantityRealese is parsed with the invariant culture and truncated, and
                        // becomes 0 if it does not parse.
                        decimal.TryParse(Convert.ToString(dtWorkOrder.Rows[0]["QuantityRealese"]), NumberStyles.Number, CultureInfo.InvariantCulture, out var qtyReleasedRaw);
                        int qtyReleased = (int)Math.Truncate(qtyReleasedRaw);
                        int qtyPlanned = fgCantPlan;
                        int snp = Program.snp;                                  // piezas por caja
                        // Units per pallet; a value of 0 disables the pallet checks and counts
                        // below.
                        int UPP = Convert.ToInt32(dtWorkOrder.Rows[0]["Unid por Pallet"]);    // unidades por pallet

                        /* 2.  ÚLTIMA CAJA impresa (correspondiente)  -----------------------------*/
                        int lastBox = 0;
                        // Reads the most recently updated box for this work order and part.
                        // lastBox stays 0 when there is no row or the value is not an integer.
                        using (var conn = Conexion.ObtenerConexion())
                        using (var cmd = new MySqlCommand(@"
                                SELECT box
                                  FROM report_realease
                                 WHERE work_order  = @wo
                                   AND number_part = @part
                              ORDER BY updated DESC
                                 LIMIT 1;", conn))
                        {
                            cmd.Parameters.AddWithValue("@wo", wo);
                            cmd.Parameters.AddWithValue("@part", part);
                            conn.Open();

                            object raw = cmd.ExecuteScalar();
                            Console.WriteLine($"[DEBUG] raw último box para WO='{wo}', pieza='{part}' = {raw ?? "NULL"}");
                            if (raw != null && raw != DBNull.Value && int.TryParse(raw.ToString(), out int b))
                                lastBox = b;
                            Console.WriteLine($"[DEBUG] últimoBox parsed = {lastBox}");
                        }

                        /* 3.  ¿El último pallet quedó incompleto ? -------------------------------*/
                        bool palletIncompleto = UPP > 0 && (lastBox * snp % UPP) != 0;
                        // A pallet counts as incomplete when lastBox*snp is not a multiple of UPP.
                        // Example: 5 boxes of 48 with UPP 480 gives 240 % 480 = 240, so it is
                        // incomplete. lastBox 0 or 1 counts as the first box.
                        bool esPrimerCaja = lastBox <= 1;          // sin cajas previas
                        // A model change means modelorun is set and differs from the work order's
                        // part number. run == 0 means no run has started in this session.
                        bool cambioModelo = !string.IsNullOrEmpty(Program.modelorun)
                                             && np != Program.modelorun;   // Program.modelorun guarda el modelo original

                        bool nuncaHabiaCorrido = Program.run == 0;  // 0 → nunca hubo run
                        Console.WriteLine($"[DEBUG] Pallet incompleto: {palletIncompleto} (lastBox={lastBox}, snp={snp}, UPP={UPP})");

                        /* 4.  Validar código QR de la caja anterior si hay cambio de modelo ------*/
                        if (!esPrimerCaja && palletIncompleto && (cambioModelo || nuncaHabiaCorrido))
                        {
                            /* QR esperado = WO+RAN+CAJA */

                            string mensajeCajaAnterior = $"Por favor, escanee el código QR de la caja anterior\r\n\r\n" +
                                                         $"WO: {wo}\r\n" +
                                                         $"RAN: {ran}\r\n" +
                                                         $"CAJA NUMERO: " + lastBox;

                            // When an incomplete pallet is resumed after a model change or on the
                            // first run, the operator must scan the previous box's QR. It is
                            // compared case-insensitively with the last QR stored for the work
                            // order and part. A mismatch or any result other than OK resets the
                            // screen and aborts.
                            using (var inputForm = new Input("Trazabilidad", mensajeCajaAnterior, dtWorkOrder, 1))
                            {
                                if (inputForm.ShowDialog() == DialogResult.OK)
                                {
                                    string scannedCode = inputForm.Result;
                                    string lastQrCode = GetLastQrCodeFromDatabase(wo, np);

                                    if (!String.Equals(scannedCode, lastQrCode, StringComparison.OrdinalIgnoreCase))
                                    {
                                        // QR no coincide → libera UI y restablece estado
                                        ensamble_ins.Enabled = true;
                                        comboBox1.Enabled = true;
                                        txtModelo.Text = "";
                                        txtModelo.Enabled = true;
                                        FocusSingleInput();
                                        Program.lote = "";
                                        Program.WO = "";
                                        snp_ele.Enabled = true;
                                        Console.WriteLine("SALIO DE INPUT INCORRECTO");

                                        CerrarLoading();
                                        dtWorkOrder?.Clear();

                                        MessageBox.Show(
                                            $"El código escaneado ({scannedCode}) no coincide con el último registrado ({lastQrCode}).",
                                            "Código Incorrecto",
                                            MessageBoxButtons.OK,
                                            MessageBoxIcon.Warning);
                                        BelreVex.UI.UiFX.ErrorScan(txtModelo);
                                        _modelLoadInProgress = false; return;
                                    }
                                }
                                else
                                {
                                    // Closing or cancelling the dialog aborts the same way as a
                                    // mismatch, only without the warning box.
                                    ensamble_ins.Enabled = true;
                                    comboBox1.Enabled = true;
                                    txtModelo.Text = "";
                                    txtModelo.Enabled = true;
                                    FocusSingleInput();
                                    Program.lote = "";
                                    Program.WO = "";
                                    snp_ele.Enabled = true;
                                    CerrarLoading();
                                    Console.WriteLine("SALIO DE INPUT bien");
                                    dtWorkOrder?.Clear();
                                    BelreVex.UI.UiFX.ErrorScan(txtModelo);
                                    _modelLoadInProgress = false; return;


                                }
                            }


                        }

                        /* 5.  Cálculo progreso y mostrar en UI -----------------------------------*/
                        int piezasActuales = Math.Max(0, (lastBox - 1) * snp);
                        // Pieces done are (lastBox-1)*snp, floored at 0. Example: lastBox 11, snp
                        // 48 and UPP 480 give 480 pieces and pallet 1, and 1000 planned gives
                        // Ceiling(2.08) = 3 pallets, shown as "1/3". UPP 0 shows 1/1.
                        int currentPallet = UPP > 0 ? Math.Max(1, (int)Math.Ceiling(piezasActuales / (double)UPP)) : 1;
                        int totalPallets = UPP > 0 ? (int)Math.Ceiling(qtyPlanned / (double)UPP) : 1;

                        label22.Text = $"Pallet actual del total: {currentPallet}/{totalPallets}";
                        label22.Visible = true;

                        /* 6.  Detección de cambio de parte numérica  -----------------------------*/
                        Program.modelorun = txtModelo.Text;
                        Console.WriteLine(Program.modelo);

                        /* 7.  Preparar estado de labels parciales --------------------------------*/
                        int nextBox = lastBox + 1;
                        // The next box to print is one past the last stored box, so a work order
                        // with no rows in the report table starts at box 1.
                        Program.box = nextBox;
                        Console.WriteLine($"[DEBUG] nextBox = {nextBox}");

                        // Mostrar en los labels parciales

                        label16.Text = dore.ToString();
                        label15.Text = "Total:";
                        label18.Text = nextBox.ToString();
                        // The layout is applied to the partial-label labels before they are made
                        // visible.
                        AplicarLayoutInfoOls();
                        label15.Visible = true;
                        label16.Visible = true;
                        label18.Visible = true;
                    }
                    Console.WriteLine("🚀 Procediendo con la producción.");
                    // A new timer is created and started on each successful SAP load and calls
                    // UpdateTimer_Tick every 120000 ms.
                    updateTimer = new System.Windows.Forms.Timer();
                    updateTimer.Interval = 120000; // 2 minutos
                    snp_ele.Enabled = false;
                    updateTimer.Tick += UpdateTimer_Tick;
                    updateTimer.Start();
                    refreshbtn.Enabled = true;
                    this.wo.Enabled = true;
                    // run = 1 is what later loads read as "has run before" in the previous-box QR
                    // check.
                    Program.run = 1;
                    UpdateImpresionManualAvailability();
                    Program.modelo = txtModelo.Text;
                    CerrarLoading();

                }


                //Aqui termina selección de ensamble
                con = 0;
                // Per-run counters, temporary records, the current cell and the defect count are
                // reset on every successful model load, with or without SAP.
                registrosTemporales.Clear();
                celdaActual = 0;
                def = 0;
                Program.modelo = txtModelo.Text;


                Console.WriteLine(Program.modelo);
                // Any model ending in "BR" loses those two characters. Example: "AB-12BR" becomes
                // "AB-12" for Program.modelo.
                if (Program.modelo.EndsWith("BR")) // Si el modelo termina en "BR"
                {
                    Program.modelo = Program.modelo.Substring(0, Program.modelo.Length - 2); // Elimina los últimos 2 caracteres
                }
                Console.WriteLine(Program.modelo);
                ResetPrinterSingleFlowState();

                // Serial listening starts only when COM is "SI" in the configuration.
                bool shouldListenCom = Program.COM == "SI";
                if (shouldListenCom)
                {
                    Console.WriteLine("COM activado en configuracion. Intentando iniciar escucha serial.");
                    ArduinoListen();
                }

                //Aqui empieza el if LabelSingle == SI
                if (Program.labelsingle == "SI")
                {
                    // With single labels, printing is enabled and the label data is loaded for the
                    // stripped model. The branches run in order: automatic input waits for its
                    // signal; injection with traceability shows a QR; unoporunosinqr other than
                    // "SI" shows a QR; otherwise the label prints immediately.
                    imp.Enabled = true;
                    Console.WriteLine("IF DEL LABEL SINGLE  " + Program.area);

                    datosEtiqueta = CargarDatosEtiquetaModelo(Program.modelo);

                    if (HasAutomaticInputConfigured())
                    {
                        Console.WriteLine("Entrada automatica activa. PrinterSingle espera senal fisica.");
                    }
                    else if (Program.modo == "INYECCION" && Program.trazabilidad == "SI")
                    {

                        // 1. Genera el QR AQUÍ
                        GenerarQR();

                        // 2. Muéstralo
                        BelreVex.UI.UiFX.Pop(qrsinglelabel);

                    }
                    else if (Program.unoporunosinqr != "SI")
                    {
                        /* QR del modelo -------------------------------------------------- */
                        GenerarQR();
                        BelreVex.UI.UiFX.Pop(qrsinglelabel);
                    }
                    else if (!HasAutomaticInputConfigured())
                    {
                        // The first branch already excluded automatic input, so this condition is
                        // always true when reached.
                        Imprimir();
                    }
                    ban = false;
                }
                else
                {
                    ban = false;
                }


                //Aqui termina el if LabelSingle == SI

                txtModelo.Enabled = false;
                BelreVex.UI.UiFX.AcceptScan(txtModelo);
                // The looked-up model image is shown. Input then moves to txtCodigo, and
                // timerCodigo starts polling it.
                picModelo.Image = imagen;
                BelreVex.UI.UiFX.Pop(picModelo);
                btnIniciar.Enabled = false;
                comboBoxModelos.Enabled = false;
                txtCodigo.Enabled = true;
                BelreVex.UI.UiFX.FocusHint(txtCodigo);
                timerCodigo.Start();
                txtCodigo.Focus();
                txtCodigo.Select();
                labelSNP.Text = "SNP: " + Program.snp.ToString();
                // The box grid is sized from the SNP, with every one of the Filas*Columnas cells
                // starting at 0. Removing the Paint handler before adding it keeps repeated loads
                // from attaching it twice.
                CalcularFilasColumnas(Program.snp, out Filas, out Columnas);
                estadoCeldas = Enumerable.Repeat(0, Filas * Columnas).ToList();
                debeDibujar = true;
                panelCaja.Visible = true;
                panelCaja.Paint -= panelCaja_Paint;
                panelCaja.Paint += panelCaja_Paint;
                InvalidarCaja();

                // Verificar si TCP está activado y luego llamar a la función correspondiente
                if (Program.tcp == "SI" && Program.tcpM != "SI")
                {
                    // Only one of the two TCP readers starts, and only when exactly one of tcp and
                    // tcpM is "SI". When both are "SI", neither starts.
                    plcr(); // Función para leer TCP 
                }
                else if (Program.tcpM == "SI" && Program.tcp != "SI")
                {

                    plcrs7();
                }


              
                // S7-200 Smart via S7.Net
                if (Program.plc_tcps7net == "SI")
                {
                    // The S7-200 Smart connection does not depend on the other PLC flags.
                    IniciarPLC_S7200Smart();
                } 

                // Modbus TCP
                if (Program.plc_tcpModbuschida == "SI" && Program.tcp != "SI")
                {
                    // Modbus TCP starts only when the plain TCP reader is off.
                    plcDif();
                }


                // Modbus doble
                if (Program.plc_modbusdouble == "SI" && Program.plc_tcpModbuschida != "SI")
                {
                    // The double Modbus reader starts only when the single Modbus TCP reader is
                    // off.
                    PLCMODBUSDOUBLE();
                }




                // Inspection without assembly inspection loads defect data and looks up the paint
                // model by part and client. When no model is found, Program.descripcion, linea and
                // modelopin keep their previous values.
                if (Program.inspeccion == "SI" && Program.ensam_inspeccion == "NO")
                {
                    cargar();

                    var modelo = ConsultaModeloPintura.ObtenerModeloPorNumPartEns(
                        Program.modelo, Program.clientem);
                    if (modelo != null)
                    {
                        Console.WriteLine(modelo.NombreModelo);
                        Console.WriteLine(modelo.Linea);
                        Console.WriteLine(modelo.NumPart);
                        Program.descripcion = modelo.NombreModelo;
                        Program.linea = modelo.Linea;
                        Program.modelopin = modelo.NumPart;
                    }
                    else
                    {
                        // No se encontró, no hacemos nada
                    }
                    label3.Visible = true;
                    chart1.Visible = true;
                    panelDefectos.Visible = !IsQaSinglePartFlow();
                    if (!IsQaSinglePartFlow()) BelreVex.UI.UiFX.ShowPanel(panelDefectos);
                    BelreVex.UI.UiFX.ShowPanel(chart1);
                    BelreVex.UI.UiFX.Pulse(label3);
                    label10.Visible = false;
                    chart1.Series.Clear();
                    registrosDefectos.Clear();

                    Console.WriteLine("DESCRIPCION  " + Program.descripcion);
                    // Uses the first Numimg row whose NumParteClave appears anywhere in the
                    // description, ignoring case. A null IMG clears the picture, and the loop
                    // stops at the first match either way.
                    foreach (DataRow filaNumImg in Numimg.Rows)
                    {
                        if (Program.descripcion.IndexOf(filaNumImg["NumParteClave"].ToString(), StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            if (filaNumImg["IMG"] != DBNull.Value)
                            {
                                // Convertir el campo BLOB en una imagen
                                byte[] imagenBytes = (byte[])filaNumImg["IMG"];
                                var ms = new MemoryStream(imagenBytes);
                                {
                                    var img = Image.FromStream(ms); // Crear objeto Image desde el flujo
                                    picModelo.Image = img;

                                    // Redimensionar la imagen si es necesario
                                    int nuevoAncho = 621;
                                    // The new size uses width 621 and a proportional height times
                                    // 2.5. Example: a 310×200 image gives 400, then 1000. The
                                    // picture box is resized and moved 110 px down only when the
                                    // image is smaller than it in width or height.
                                    int nuevoAlto = (int)(img.Height * ((float)nuevoAncho / img.Width)); // Ajustar proporcionalmente
                                    nuevoAlto = (int)(nuevoAlto * 2.5f); // Valor agregado basado en la medida inicial

                                    if (img.Width < picModelo.Width || img.Height < picModelo.Height)
                                    {
                                        picModelo.Location = new Point(picModelo.Location.X, picModelo.Location.Y + 110);
                                        picModelo.Size = new Size(nuevoAncho, nuevoAlto);
                                    }
                                }
                                break;
                            }
                            else
                            {
                                picModelo.Image = null;
                                break;
                            }
                        }
                    }

                }



                // Assembly inspection alone sets up the same chart and defect panel, without the
                // image lookup, and starts the label11 updater.
                if (Program.ensam_inspeccion == "SI" && Program.inspeccion == "NO")
                {
                    cargar();
                    label3.Visible = true;
                    chart1.Visible = true;
                    panelDefectos.Visible = !IsQaSinglePartFlow();
                    label10.Visible = false;
                    chart1.Series.Clear();
                    registrosDefectos.Clear();

                    InicializarActualizadorLabel11();

                    if (!IsQaSinglePartFlow()) BelreVex.UI.UiFX.ShowPanel(panelDefectos);
                    BelreVex.UI.UiFX.ShowPanel(chart1);
                    BelreVex.UI.UiFX.Pulse(label3);
                }
                // This is the same condition as the first inspection block, so that case also gets
                // the label11 updater.
                if (Program.ensam_inspeccion == "NO" && Program.inspeccion == "SI")
                {

                    InicializarActualizadorLabel11();
                }

                // Limpiar QR y panel anterior antes de mostrar nuevo QR
                LimpiarYOcultarPanelQR();

                // FINES in FinA or FinB shows the LED status in label9: green when led is "SI",
                // red otherwise.
                if (Program.modo == "FINES" && (Program.area == "FinB" || Program.area == "FinA"))
                {
                    if (Program.led == "SI")
                    {
                        label9.Visible = true;
                        label9.Text = "LED y Corte:\r\n✔-SI-✔\r\n";
                        label9.ForeColor = System.Drawing.Color.Chartreuse;
                        label9.Invalidate();
                    }
                    else if (Program.led != "SI")
                    {
                        label9.Visible = true;
                        label9.Text = "LED:\nNO Tiene\r\n";
                        label9.ForeColor = System.Drawing.Color.Red;
                        label9.Invalidate();
                    }

                }


                if (Program.trazabilidad == "SI")
                {
                    // Any traceability mode opens a session. FINES additionally loads the
                    // injection part numbers and turns the luminescent indicator on.
                    IniciarSesion();
                }

                if (Program.trazabilidad == "SI" && Program.modo == "FINES")
                {
                    // — Numpart —
                    CargarNumpartIny(this.conn);                // llena Variables

                    // — Luminiscente —
                    label19.Visible = true;
                    estaEncendida = true;
                }



                if (Program.sistemavision == "SI" && Program.modo == "FRONTIER")
                {
                    // FRONTIER vision adds a VFControl to the camera panel without clearing it and
                    // starts it with the stripped model.
                    _vfControl = new BelreVex.Operador.VFControl();
                    panelcamaraIA.Controls.Add(_vfControl);
                    _vfControl.Iniciar(Program.modelo, 0);
                    panelcamaraIA.Visible = true;
                    panelcamaraIA.BringToFront();

                    // The result event is only logged. Scanning waits for the M2 release.
                    _vfControl.OnResultado += r =>
                    {
                        Console.WriteLine($"OK:{r.OK} — bloqueando scan hasta M2");
                    };

                    _vfControl.OnM2Liberado += () =>
                            {
                                // M2 release sets _visionBloqueada. On the UI thread it then
                                // queues a single-label print, and ScanPendiente stays true while
                                // live labels remain. Exceptions from Invoke are discarded.
                                _visionBloqueada = true;

                                    try
                                    {
                                        this.Invoke(new Action(() =>
                                        {
                                        if (TryQueuePrinterSinglePrintFromSignal("QualaZa M2.0"))
                                            _vfControl.ScanPendiente = CountPrinterSingleLiveLabels() > 0;
                                    }));
                                    }
                                    catch { }

                                Console.WriteLine("M2 recibido — scan habilitado");
                            };


                }


                if (Program.sistemavision == "SI" && Program.modo == "INYECCION")
                {
                    // INYECCION vision replaces the camera panel's contents with a ROI control.
                    // Its handlers are attached before Iniciar, so events raised once it runs
                    // reach them.
                    _vfControlROI = new BelreVex.Operador.VFControlROI();
                    panelcamaraIA.Controls.Clear();
                    panelcamaraIA.Controls.Add(_vfControlROI);
                    panelcamaraIA.Visible = true;
                    panelcamaraIA.BringToFront();

                    // El flanco PLC entró y pasó ROI → disparar el flujo normal de scan
                    _vfControlROI.OnPlcFlanco += () =>
                    {
                        try
                        {
                            // A PLC edge that passes the ROI puts the model in txtCodigo and sends
                            // Enter to its KeyPress handler, running the normal scan path on the
                            // UI thread.
                            this.Invoke(new Action(() =>
                            {
                                txtCodigo.Text = Program.modelo;
                                txtCodigo.Focus();
                                txtCodigo_KeyPress(txtCodigo, new KeyPressEventArgs('\r'));
                            }));
                        }
                        catch { }
                    };

                    _vfControlROI.OnResultadoConteo += (ok, count, img) =>
                    {
                        Console.WriteLine($"[VISION] Conteo: {count} piezas — {(ok ? "OK" : "NG")}");
                    };

                    // A completed cycle turns vision capture off and sets the ROI block flag,
                    // which holds further capture until the next cycle.
                    _vfControlROI.OnCicloCompleto += () =>
                    {
                        Console.WriteLine("[VISION] Ciclo completo — 30 piezas registradas");
                        // detiene captura hasta el siguiente ciclo
                        _visionActiva = false;
                        _bloqueadoPorROI = true;
                    };

                    _vfControlROI.Iniciar(Program.modelo, tipoPlcConteo: 1, ipplc: Program.iptcp);
                    _visionActiva = true;
                }


                // With SAP, the box fill state is restored from the database after the grid was
                // reset above.
                if (Program.sap == 1)
                    CargarEstadoCajaDesdeDB();



                // The model is now marked loaded for the single-input layout.
                MarkModelLoadedForSingleInput();

            }
            else
            {
                // Unknown model: the lot is cleared, the session ended, the model marked unloaded,
                // and the input re-enabled and refocused for a new scan.
                MostrarMensajeTemporal("El modelo no existe o no esta dado de alta en la estacion", 2);

                BelreVex.UI.UiFX.ErrorScan(txtModelo);
                Program.lote = "";
                FinalizarSesion();
                txtModelo.Text = "";
                txtModelo.Enabled = true;
                MarkModelUnloadedForSingleInput();
                FocusSingleInput();
                picModelo.Image = null;
            }

        }
    }
}
