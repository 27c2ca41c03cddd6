/*
 * Handles two jobs for the operator menu: re-laying out its controls after a scale or window-size
 * change, and loading a scanned model into production. The layout helpers work on fields the form
 * shares: StoreOriginalLayout must record each control's baseline bounds and font size before
 * ApplyScale reads them back, and the window-size helpers act only when Program.windowsize is
 * "SI". iniciarmodelos cleans up the scanned model text and applies any MultiRun profile. It then
 * checks visual-aid and selection rules and confirms that the model exists. In SAP mode it also
 * loads the work order, JPH and box traceability. After that it clears per-model counters, starts
 * the serial, PLC and vision listeners chosen by Program flags, and hands focus to txtCodigo. The
 * _modelLoadInProgress flag blocks a second scan while one is being processed, and rejection
 * branches such as the MultiRun and visual-aid checks clear it before returning.
 */
using BelreVex.Classes_Modelo_labels;
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using System.Windows.Forms;
using Cursor = System.Windows.Forms.Cursor;
using DataRow = System.Data.DataRow;
using Font = System.Drawing.Font;
using Label = System.Windows.Forms.Label;
using MySql.Data.MySqlClient;

using System.Collections.Concurrent;
using System.Windows.Forms.DataVisualization.Charting;

using System.Management;
using NModbus;
using System.IO.Ports;


using BelreVex.Operador;
using BelreVex.UI;
using File = System.IO.File;
using S7.Net;

namespace BelreVex
{
    public partial class MenuOperador : BaseScaledForm
    {
        /// <summary>
        /// In single-input mode, makes txtCodigo the only visible entry field by placing it exactly
        /// where txtModelo sits. It then rebuilds the elements that hang off that box: label2 above
        /// it, the low-material panel below it, the DPR alert, the QA panel and the version label.
        /// </summary>
        private void AlignSingleInputLayoutAfterScale()
        {
            // Multi-part mode keeps its separate model, WO and code inputs, so nothing here
            // applies to it.
            if (IsMultiPartMode)
            {
                return;
            }

            if (txtCodigo != null && txtModelo != null)
            {
                // The code box takes the model box's position and size and is brought to the
                // front, so every scan lands in one field.
                txtCodigo.SetBounds(txtModelo.Left, txtModelo.Top, txtModelo.Width, txtModelo.Height);
                txtCodigo.Visible = true;
                txtCodigo.BringToFront();
            }

            if (txtModelo != null)
            {
                txtModelo.Visible = false;
                // The model box is hidden but left enabled, whereas both WO inputs below are
                // hidden and also disabled.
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
            if (label2 != null && txtCodigo != null)
            {
                // Puts label2 4 px above the code box, but never closer than 6 px to the top.
                // Example: code box Top 20 and label height 18 give 20 - 18 - 4 = -2, which is
                // clamped to 6.
                label2.Location = new Point(label2.Left, Math.Max(6, txtCodigo.Top - label2.Height - 4));
            }
            if (_lowMaterialAlertPanel != null && txtCodigo != null)
            {
                // The low-material alert sits 6 px under the code box and is stretched to its
                // width so the two stay aligned after scaling.
                _lowMaterialAlertPanel.Location = new Point(txtCodigo.Left, txtCodigo.Bottom + 6);
                _lowMaterialAlertPanel.Width = txtCodigo.Width;
            }
            PositionDprPanelAlert();

            // The QA panel is moved only when it exists and either the QA single-part flow or the
            // Fina integration is active.
            if (panelcamaraIA != null && (IsQaSinglePartFlow() || IsFinaIntegrationActive()))
            {
                PositionQaPanelForCurrentMode();
            }
            EnlargeVersionLabelForWindowSize();
        }

        /// <summary>
        /// Grows the JPH panel downward to use free vertical space, only in window-size mode and
        /// only while the panel is alive. Its bottom edge stops at whichever comes first: the
        /// client bottom minus a margin, the top of chart1, or 8 px above a visible footer.
        /// </summary>
        private void ExpandWindowSizeJphPanelHeight()
        {
            if (!string.Equals(Program.windowsize, "SI", StringComparison.OrdinalIgnoreCase)
                || PanelEnsJPH == null || PanelEnsJPH.IsDisposed)
            {
                return;
            }

            // Example: client height 800, chart1.Top 700 and a visible footer at 760 give min(790,
            // 700, 752, 792) = 700.
            int targetBottom = ClientSize.Height - 10;
            if (chart1 != null && !chart1.IsDisposed)
            {
                targetBottom = Math.Min(targetBottom, chart1.Top);
            }
            if (tlstrpFooter != null && !tlstrpFooter.IsDisposed && tlstrpFooter.Visible)
            {
                targetBottom = Math.Min(targetBottom, tlstrpFooter.Top - 8);
            }

            targetBottom = Math.Min(targetBottom, ClientSize.Height - 8);
            // Math.Max with the current height means this only ever enlarges the panel. With Top
            // 400 and height 200 it grows to 300; a panel already 350 tall keeps 350.
            int targetHeight = Math.Max(PanelEnsJPH.Height, targetBottom - PanelEnsJPH.Top);
            if (targetHeight > PanelEnsJPH.Height)
            {
                PanelEnsJPH.Height = targetHeight;
            }
        }

        /// <summary>
        /// In window-size mode, makes the version label bold and larger, resizes it to fit the new
        /// font, and pins it to the bottom-right corner of the client area.
        /// </summary>
        private void EnlargeVersionLabelForWindowSize()
        {
            if (label4 == null || !string.Equals(Program.windowsize, "SI", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The new size is the current size plus 1.5 pt, with 9.5 pt as the floor. Example: an
            // 8 pt font becomes 9.5 pt, and a 9 pt font becomes 10.5 pt.
            label4.Font = new Font(
                label4.Font.FontFamily,
                Math.Max(9.5f, label4.Font.Size + 1.5f),
                FontStyle.Bold,
                GraphicsUnit.Point);
            // Height is set to the rendered font height rounded up plus 6 px, but it never shrinks
            // below the current height. Width never drops below 126.
            label4.Height = Math.Max(label4.Height, (int)Math.Ceiling(label4.Font.GetHeight()) + 6);
            label4.Width = Math.Max(label4.Width, 126);
            // Right and bottom margins of 6 px and 4 px anchor the label to the corner. The
            // Math.Max keeps it at least 4 px inside the left and top edges on very small windows.
            label4.Left = Math.Max(4, ClientSize.Width - label4.Width - 6);
            label4.Top = Math.Max(4, ClientSize.Height - label4.Height - 4);
            label4.BringToFront();
        }

        /// <summary>
        /// Narrows a combo box to at most maxWidth and clamps its font and item height into a
        /// compact range. Does nothing for a null combo.
        /// </summary>
        private void CompactComboForWindowSize(ComboBox combo, int maxWidth)
        {
            if (combo == null)
            {
                return;
            }

            // Math.Min only reduces the width; a combo already narrower than maxWidth keeps its
            // size.
            combo.Width = Math.Min(combo.Width, maxWidth);
            combo.Font = new Font(
                combo.Font.FontFamily,
                Math.Max(8.5f, Math.Min(10f, combo.Font.Size)),
                combo.Font.Style,
                GraphicsUnit.Point);
            // The font is clamped to 8.5–10 pt and ItemHeight to 18–22, then Height is derived
            // from ItemHeight. Example: a 12 pt font becomes 10 pt, and ItemHeight 15 becomes 18,
            // giving Height 24.
            combo.ItemHeight = Math.Max(18, Math.Min(22, combo.ItemHeight));
            combo.Height = combo.ItemHeight + 6;
            combo.Invalidate();
        }

        /// <summary>
        /// Makes list-view rows follow the current font: each item gets the list's font, and rows
        /// are forced taller through the small image list, whose image height sets the row height
        /// in Details view.
        /// </summary>
        private void FixListViewScaling(ListView lv)
        {
            if (lv == null) return;

            // Evita parpadeo/cálculos repetidos
            lv.BeginUpdate();
            try
            {
                // 1) Forzar alto de fila con un ImageList Small (solo afecta a vistas Detalle)
                foreach (ListViewItem item in lv.Items)
                {
                    // Items can carry their own font, so they are reset here to lv.Font so that
                    // scaled text matches the row height computed next.
                    item.Font = lv.Font;
                }

                // Row height is the font's line height times 1.6, rounded, with 18 px as the
                // minimum. Example: a 15 px line height gives 24 px rows.
                int rowHeight = Math.Max(18, (int)Math.Round(lv.Font.GetHeight() * 1.6f));

                var small = lv.SmallImageList;
                if (small == null)
                {
                    // If the list has no small image list, one is created and attached, so the
                    // row-height setting on the next line always has an ImageList to act on.
                    small = new ImageList();
                    lv.SmallImageList = small;
                }
                small.ImageSize = new Size(1, rowHeight); // ancho 1px => fila de alto "rowHeight"

                // 2) En Detalle, autoajustar ancho de columnas al contenido y no dejar sobrante
                if (lv.View == View.Details && lv.Columns.Count > 0)
                {
                    // -2 = ajustar al mayor entre contenido y encabezado
                    foreach (ColumnHeader col in lv.Columns)
                        col.Width = -2;
                }

                lv.Refresh();
            }
            finally
            {
                // EndUpdate sits in finally so the list always resumes painting, even if resizing
                // items or columns throws.
                lv.EndUpdate();
            }
        }

        /// <summary>
        /// Walks the whole control tree under parent and records each control's first-seen bounds
        /// and font size as the baseline that ApplyScale scales from.
        /// </summary>
        private void StoreOriginalLayout(Control parent)
        {
            foreach (Control control in parent.Controls)
            {
                // The ContainsKey checks keep the first recorded values, so calling this again
                // after scaling does not replace the baseline with already-scaled numbers.
                if (!originalBounds.ContainsKey(control))
                    originalBounds[control] = new Rectangle(control.Left, control.Top, control.Width, control.Height);

                if (!originalFontSizes.ContainsKey(control))
                    originalFontSizes[control] = control.Font.Size;

                // Recursion reaches nested containers such as panels and group boxes, so their
                // children also get a baseline.
                if (control.Controls.Count > 0)
                    StoreOriginalLayout(control);
            }
        }
        /// <summary>
        /// Resizes every control in the tree from its recorded baseline using scaleX and scaleY.
        /// Every control must already have been recorded by StoreOriginalLayout, because both
        /// dictionaries are read by indexer.
        /// </summary>
        private void ApplyScale(Control parent)
        {
            foreach (Control control in parent.Controls)
            {
                // Scaling always starts from the stored original rather than the current bounds,
                // so repeated resizes do not compound.
                Rectangle original = originalBounds[control];

                // The int casts truncate. Example: Left 100 at scaleX 1.25 becomes 125, and Width
                // 75 at scaleX 0.9 becomes 67, not 67.5.
                control.Left = (int)(original.Left * scaleX);
                control.Top = (int)(original.Top * scaleY);
                control.Width = (int)(original.Width * scaleX);
                control.Height = (int)(original.Height * scaleY);

                float originalFontSize = originalFontSizes[control];
                // Fonts use the smaller of the two axis factors, so text does not outgrow the
                // narrower stretch of its control.
                float factor = Math.Min(scaleX, scaleY);

                float scaleFactor;
                // Buttons, text boxes and combos never drop below 85% of their original font.
                // Example: with scaleX 0.7 and scaleY 0.8, a 12 pt button becomes 10.2 pt, while a
                // 12 pt label becomes 8.4 pt.
                if (control is Button || control is TextBox || control is ComboBox)
                {
                    scaleFactor = factor;
                    if (scaleFactor < 0.85f) scaleFactor = 0.85f;
                }
                else
                {
                    scaleFactor = factor;
                }

                // The new font is always built from the original size times the factor, never from
                // the current font, for the same no-compounding reason as the bounds.
                float newFontSize = originalFontSize * scaleFactor;
                control.Font = new Font(control.Font.FontFamily, newFontSize, control.Font.Style, GraphicsUnit.Point);

                if (control.Controls.Count > 0)
                    ApplyScale(control);
            }
        }


        /// <summary>
        /// On every resize, reflows the parts that depend on the client size: the JPH panel height,
        /// the footer menu button and the box-color legend.
        /// </summary>
        private void MenuOperador_Resize(object sender, EventArgs e)
        {
            ExpandWindowSizeJphPanelHeight();
            PositionFooterMenuButton();
            UpdateCajaColorLegendPanel();
        }

        /// <summary>
        /// Applies the MultiRun profile for a model before loading it. Returns true to let loading
        /// continue and false to make iniciarmodelos clear the input and stop.
        /// </summary>
        private bool AplicarPerfilMultiRun(string modelo)
        {
            // When MultiRun is off, there is nothing to apply and loading proceeds.
            if (Program.NormalizeSiNo(Program.multirun) != "SI")
            {
                return true;
            }

            // With MultiRun on, a blank model cannot select a profile and is rejected.
            if (string.IsNullOrWhiteSpace(modelo))
            {
                return false;
            }

            try
            {
                // Takes the general defaults first, if needed. Then it loads the profile saved for
                // this model, or builds one from the current settings when none is stored, and
                // applies it.
                MultiRunProfileStore.CaptureGeneralDefaultsIfNeeded();
                MultiRunProfile profile;
                if (!MultiRunProfileStore.TryLoad(modelo, out profile))
                {
                    profile = MultiRunProfileStore.FromCurrent(modelo);
                }

                MultiRunProfileStore.Apply(profile);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception is logged and shown briefly, and false is returned so the failed
                // profile does not lead into a half-configured run.
                Console.WriteLine("Error al aplicar perfil MultiRun: " + ex.Message);
                MostrarMensajeTemporal("No se pudo cargar la configuración MultiRun.", 6);
                return false;
            }
        }

        /// <summary>
        /// Handles a scanned model. It rewrites the text into the form used for lookup, runs the
        /// gating checks, and then either starts the run or resets the input. The method is async
        /// void, so the _modelLoadInProgress flag is what stops a scan arriving during an await
        /// from starting a second load.
        /// </summary>
        private async void iniciarmodelos()
        {
            // A scan during an unfinished load is rejected and focus goes back to the input.
            if (_modelLoadInProgress)
            {
                MostrarMensajeTemporal("Carga de modelo en proceso, espere un momento.", 2);
                FocusSingleInput();
                return;
            }

            // This return happens before the flag is set, so a blocked scan leaves no in-progress
            // state behind.
            if (IsProductionModelActive())
            {
                ShowBlockedModelScan(txtModelo.Text);
                return;
            }

            // Set before the first await so that re-entrant calls hit the guard above.
            _modelLoadInProgress = true;

            // Verificar si la cadena comienza con "P"
            if (txtModelo.Text.StartsWith("P", StringComparison.OrdinalIgnoreCase) && txtModelo.Text.Split('-').Length >= 3)
            {
                // Dividir por '-' y tomar la primera parte
                string[] partes = txtModelo.Text.Split('-');
                // Keeps the first three dash segments and drops the leading P. Example:
                // "P123-45-67-8" becomes "123-45-67".
                txtModelo.Text = partes[0];  // Toma la primera parte
                partes[0] = partes[0].Substring(1);  // Eliminar la "P" de esa parte
                txtModelo.Text = partes[0] + '-' + partes[1] + '-' + partes[2];
            }
            // In SLIDING mode only the first space-separated token is used, cut to its first two
            // dash segments. Example: "AB-12-3 X" becomes "AB-12".
            if (Program.modo == "SLIDING" && txtModelo.Text.Split(' ')[0].Split('-').Length >= 2)
            {
                string[] cod = txtModelo.Text.Split(' ');
                string[] codp = cod[0].Split('-');
                txtModelo.Text = codp[0] + '-' + codp[1];

            }

            // A trailing "$" marks a visual-aid scan. It is stripped, so "ABC-1$" becomes "ABC-1",
            // and the QR display is cleared.
            bool escaneoAyudaVisual = txtModelo.Text.EndsWith("$");
            if (escaneoAyudaVisual)
            {
                txtModelo.Text = txtModelo.Text.Substring(0, txtModelo.Text.Length - 1);
                LimpiarQR();
            }

            // A MultiRun failure clears the input and releases the flag so the operator can scan
            // again.
            if (!AplicarPerfilMultiRun(txtModelo.Text))
            {
                txtModelo.Text = "";
                _modelLoadInProgress = false;
                FocusSingleInput();
                return;
            }

            // In label-single mode for FINES, HIGH or FRONTIER without automatic input, a plain
            // model scan is refused; only the visual-aid form with "$" is accepted.
            if (!escaneoAyudaVisual &&
                Program.labelsingle == "SI" &&
                (Program.modo == "FINES" || Program.modo == "HIGH" || Program.modo == "FRONTIER") &&
                !HasAutomaticInputConfigured())
            {
                MostrarMensajeTemporal("ESCANE PRIMERO LA AYUDA VISUAL", 3);
                UiFX.ErrorScan(txtModelo);
                txtModelo.Text = ""; FocusSingleInput();
                txtModelo.Enabled = true; // ✅ asegurar que pueda escribir el nuevo modelo
                _modelLoadInProgress = false;

                picModelo.Image = null;
                return;
            }

            // In FINES without COM, the visual aid is also required. The only exemption is
            // MultiRun on together with label-single off.
            if (!escaneoAyudaVisual && Program.modo == "FINES" && Program.COM == "NO" && (Program.NormalizeSiNo(Program.multirun) != "SI" || Program.labelsingle == "SI"))
            {
                MostrarMensajeTemporal("ESCANE PRIMERO LA AYUDA VISUAL PARA EMPEZAR", 3);
                UiFX.ErrorScan(txtModelo);
                txtModelo.Text = ""; FocusSingleInput();
                txtModelo.Enabled = true; // ✅ asegurar que pueda escribir el nuevo modelo
                _modelLoadInProgress = false;

                picModelo.Image = null;


                return;
            }

            // While the loading form is visible, the scan is rejected without clearing the text.
            if (loadingForm != null && loadingForm.Visible)
            {
                UiFX.ErrorScan(txtModelo);
                _modelLoadInProgress = false;
                return;
            }
            // The input is locked and upper-cased before lookup, so the existence check and
            // everything after it see the upper-case model.
            txtModelo.Enabled = false;

            txtModelo.Text = txtModelo.Text.ToUpper();

            // Returns whether the model exists and gives its image. A missing model goes to the
            // else branch at the end, which ends the session.
            if (ConsultaModelo.ExisteYObtenerImg(txtModelo.Text, out Image imagen))
            {
                UiFX.AcceptScan(txtModelo);

                // The SAP branch loads the work order through EjecutarProceso and sets up JPH, and
                // with olsdos also box and pallet traceability, before production starts.
                if (Program.sap == 1)//BANDERA PARA MODO 1, SAP
                {
                    if (Program.modo == "FINES")
                    {
                        // FINES under SAP needs a BR or MEX choice first; without one the scan is
                        // rejected and the input reset.
                        if (ensamble_ins.SelectedIndex == -1)
                        {
                            MostrarMensajeTemporal("Debes seleccionar una opción si es Brazil o Mexico", 2);
                            UiFX.ErrorScan(txtModelo);
                            txtModelo.Text = "";
                            txtModelo.Enabled = true;
                            FocusSingleInput();

                            _modelLoadInProgress = false;

                            _modelLoadInProgress = false;
                            return;
                        }


                        // The assembly and combo selectors are locked for the length of the run.
                        // The failure and traceability-reject paths unlock them again.
                        ensamble_ins.Enabled = false;
                        comboBox1.Enabled = false;


                        // ✅ Actualizar el modelo en base a la selección del usuario
                        if (ensamble_ins.SelectedItem.ToString() == "BR")
                        {
                            // BR appends a "BR" suffix, so "ABC-1" becomes "ABC-1BR" for the
                            // work-order steps. The suffix is stripped again before Program.modelo
                            // is used later on.
                            txtModelo.Text = txtModelo.Text + "BR";
                            // Código para Brasil
                        }
                        else if (ensamble_ins.SelectedItem.ToString() == "MEX")
                        {
                            // Código para México
                        }

                        Console.WriteLine("DOS " + codigoEnsamble);

                    }

                    // The progress bar and JPH panel are filled only when EjecutarProceso
                    // succeeds. The JPH load is awaited with the possibly suffixed model text.
                    bool resultado = await EjecutarProceso();
                    if (resultado)
                    {
                        ZenlanixFillBar.UpdateFromWorkOrder(panelProgreso, dtWorkOrder);
                        IniciarPanelJPH();
                        PanelEnsJPH.Visible = true;

                        _cargandoJPH = false;
                        await CargarJPHDesdeWorkOrderAsync(Program.jph, txtModelo.Text);
                        // Obtenemos WO y Parte directamente del DataRow
                        if (dtWorkOrder == null || dtWorkOrder.Rows.Count == 0)
                        {
                            Console.WriteLine("❌ dtWorkOrder vacío, no puedo obtener WO/Parte.");
                            UiFX.ErrorScan(txtModelo);
                            _modelLoadInProgress = false;
                            return; // no seguimos sin datos válidos
                        }
                        // Program.WO is taken from the first work-order row; later rows are not
                        // read here.
                        Program.WO = dtWorkOrder.Rows[0]["Work Order"].ToString().Trim();
                    }
                    else
                    {
                        // On failure, the JPH panel is emptied and the selectors, input, lot, WO
                        // and snp_ele are restored so a new model can be scanned.
                        PanelEnsJPH.Controls.Clear();
                        _jphPanel = null;
                        UiFX.ErrorScan(txtModelo);
                        ensamble_ins.Enabled = true;
                        comboBox1.Enabled = true;
                        txtModelo.Text = "";
                        txtModelo.Enabled = true; // ✅ asegurar que pueda escribir el nuevo modelo
                        FocusSingleInput();
                        Program.lote = "";
                        Program.WO = ""; // ✅ Limpiar inmediatamente
                        snp_ele.Enabled = true;
                        CerrarLoading();
                        _modelLoadInProgress = false;


                        return;
                    }
                    // Box and pallet traceability: reads the planned quantity and the last box
                    // recorded for this WO and part. It may demand the previous box's QR, then
                    // shows the pallet and next-box counters.
                    if (Program.olsdos == 1)
                    {
                        var rawValue = dtWorkOrder.Rows[0]["FGCantPlan"];
                        int fgCantPlan = 0;

                        // Null or DBNull leaves the plan at 0. Otherwise the text is parsed as an
                        // integer first, then as a decimal truncated toward zero (so "1200.75"
                        // gives 1200), and it falls back to 0 if neither parse works.
                        if (rawValue != null && rawValue != DBNull.Value)
                        {
                            string raw = rawValue.ToString().Trim();

                            // 1) Intento parsear como Int
                            if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out fgCantPlan))
                            {
                                // 2) Si no era int, quizá es decimal
                                if (decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var d))
                                {
                                    fgCantPlan = (int)Math.Truncate(d);
                                }
                                else
                                {
                                    // 3) Si no fue numérico, cae a 0
                                    fgCantPlan = 0;
                                }
                            }
                        }
                        // Integer division drops partial boxes. Example: 1210 planned pieces at
                        // snp 50 gives 24 boxes.
                        int cajasPlan = fgCantPlan / Program.snp;
                        // Obtenemos WO y Parte directamente del DataRow
                        if (dtWorkOrder == null || dtWorkOrder.Rows.Count == 0)
                        {
                            Console.WriteLine("❌ dtWorkOrder vacío, no puedo obtener WO/Parte.");
                            UiFX.ErrorScan(txtModelo);
                            return; // no seguimos sin datos válidos
                        }

                        string wo = dtWorkOrder.Rows[0]["Work Order"].ToString().Trim();
                        string part = dtWorkOrder.Rows[0]["Número Parte"].ToString().Trim();

                        Console.WriteLine($"[DEBUG] obtenidos de dtWorkOrder → WO='{wo}', Parte='{part}'");
                        // Datos desde DataTable
                        string ran = dtWorkOrder.Rows[0]["U_OPTM_RAN"].ToString().Trim();
                        string np = dtWorkOrder.Rows[0]["Número Parte"].ToString().Trim();
                        // If QuantityRealese does not parse, it stays 0 before truncation.
                        decimal.TryParse(Convert.ToString(dtWorkOrder.Rows[0]["QuantityRealese"]), NumberStyles.Number, CultureInfo.InvariantCulture, out var qtyReleasedRaw);
                        int qtyReleased = (int)Math.Truncate(qtyReleasedRaw);
                        int qtyPlanned = fgCantPlan;
                        int snp = Program.snp;
                        int UPP = Convert.ToInt32(dtWorkOrder.Rows[0]["Unid por Pallet"]);

                        // The latest box is the one with the newest updated value for this work
                        // order and part. A missing or non-integer value leaves lastBox at 0.
                        int lastBox = 0;
                        // 1) Obtener último box en BD para validar palletIncompleto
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
                            var raw = cmd.ExecuteScalar();
                            Console.WriteLine($"[DEBUG] raw último box para WO='{wo}', pieza='{part}' = {raw ?? "NULL"}");

                            if (raw != null && raw != DBNull.Value && int.TryParse(raw.ToString(), out var b))
                                lastBox = b;

                            Console.WriteLine($"[DEBUG] últimoBox parsed = {lastBox}");


                        }

                        // 2) Determinar condiciones para la VENTANA DE INPUT
                        // Pallet incompleto si el total producido (lastBox * snp) no es múltiplo de UPP
                        bool palletIncompleto = UPP > 0 && ((lastBox * snp) % UPP != 0);
                        // Example for the previous line: lastBox 7, snp 50 and UPP 200 give 350 %
                        // 200 = 150, so the pallet is incomplete; lastBox 8 gives 400 % 200 = 0,
                        // so it is complete. With UPP 0 the pallet is never treated as incomplete.
                        bool esPrimerCaja = lastBox <= 1;
                        // A model change counts only when a previous run model is recorded and
                        // differs from this part number. It is compared with Program.modelorun,
                        // which is set further down.
                        bool cambioModelo = !string.IsNullOrEmpty(Program.modelorun) && np != Program.modelorun;
                        bool nuncaHabiaCorrido = Program.run == 0;

                        Console.WriteLine($"[DEBUG] Pallet incompleto: {palletIncompleto} (lastBox={lastBox}, snp={snp}, UPP={UPP})");

                        // The previous box's QR is demanded only past the first box, with an
                        // incomplete pallet, and when the model changed or nothing has run yet.
                        if (!esPrimerCaja && palletIncompleto && (cambioModelo || nuncaHabiaCorrido))
                        {
                            string mensajeCajaAnterior =
                                "Por favor, escanee el código QR de la caja anterior\r\n\r\n" +
                                $"WO: {wo}\r\n" +
                                $"RAN: {ran}\r\n" +
                                $"CAJA NUMERO: {lastBox}";

                            // The operator must rescan the previous box's label. Cancelling or
                            // mismatching aborts the load.
                            using (var inputForm = new Input("Trazabilidad", mensajeCajaAnterior, dtWorkOrder, 1))
                            {
                                if (inputForm.ShowDialog() == DialogResult.OK)
                                {
                                    string scannedCode = inputForm.Result;
                                    string lastQrCode = GetLastQrCodeFromDatabase(wo, np);

                                    if (!string.Equals(scannedCode, lastQrCode, StringComparison.OrdinalIgnoreCase))
                                    {
                                        // A mismatch is checked case-insensitively against the
                                        // last QR stored for this WO and part. On mismatch, the
                                        // selectors, input, lot, WO and work-order table are
                                        // cleared before the warning is shown.
                                        ensamble_ins.Enabled = true;
                                        comboBox1.Enabled = true;
                                        txtModelo.Text = "";
                                        txtModelo.Enabled = true; // ✅ asegurar que pueda escribir el nuevo modelo
                                        FocusSingleInput();
                                        Program.lote = "";
                                        Program.WO = ""; // ✅ Limpiar inmediatamente
                                        snp_ele.Enabled = true;
                                        Console.WriteLine("SALIO DE INPUT INCORRECTO");
                                        CerrarLoading();
                                        dtWorkOrder?.Clear();
                                        MessageBox.Show(
                                            $"El código escaneado ({scannedCode}) no coincide con el último registrado ({lastQrCode}).",
                                            "Código Incorrecto",
                                            MessageBoxButtons.OK,
                                            MessageBoxIcon.Warning);
                                        UiFX.ErrorScan(txtModelo);
                                        _modelLoadInProgress = false;
                                        return;
                                    }

                                    // Si pasa, seguimos normal (no abrimos nada extra)
                                }
                                else
                                {
                                    // Closing the dialog without OK undoes the load the same way,
                                    // but without a message box.
                                    ensamble_ins.Enabled = true;
                                    comboBox1.Enabled = true;
                                    txtModelo.Text = "";
                                    txtModelo.Enabled = true; // ✅ asegurar que pueda escribir el nuevo modelo
                                    FocusSingleInput();
                                    Program.lote = "";
                                    Program.WO = ""; // ✅ Limpiar inmediatamente
                                    snp_ele.Enabled = true;
                                    CerrarLoading();
                                    Console.WriteLine("SALIO DE INPUT bien");
                                    dtWorkOrder?.Clear();
                                    UiFX.ErrorScan(txtModelo);
                                    _modelLoadInProgress = false;
                                    return;


                                }
                            }
                        }

                        // 3) Indicador de pallet actual/total
                        int piezasActuales = Math.Max(0, ((lastBox - 1) * snp));
                        // Pieces so far are (lastBox - 1) × snp, never below 0. The current pallet
                        // is the ceiling of that over UPP, at least 1. Example: lastBox 9, snp 50
                        // and UPP 200 give 400 pieces, so pallet 2; with 1200 planned, the label
                        // reads 2/6.
                        int currentPallet = UPP > 0
                            ? Math.Max(1, (int)Math.Ceiling((double)piezasActuales / UPP))
                            : 1;
                        int totalPallets = UPP > 0
                            ? (int)Math.Ceiling((double)qtyPlanned / UPP)
                            : 1;

                        label22.Text = $"Pallet actual del total: {currentPallet}/{totalPallets}";
                        label22.Visible = true;

                        // The next load's model-change check compares against this value.
                        Program.modelorun = txtModelo.Text;
                        Console.WriteLine(Program.modelo);

                        // 4) Siempre actualizar el label de la siguiente caja
                        int nextBox = lastBox + 1;
                        // The next box is the last recorded box plus one, so a work order with no
                        // boxes starts at 1. Program.box holds it for the rest of the run.
                        Program.box = nextBox;
                        Console.WriteLine($"[DEBUG] nextBox = {nextBox}");

                        // label16 shows the planned box count and label18 the next box number.
                        label16.Text = $"{cajasPlan}";
                        label15.Text = "Total:";
                        label18.Text = $"{nextBox}";
                        AplicarLayoutInfoOls();

                        label15.Visible = true;
                        label16.Visible = true;
                        label18.Visible = true;
                    }

                    Console.WriteLine("🚀 Procediendo con la producción.");

                    // ✅ Inicia timer para actualizar sequence cada 2 min
                    updateTimer = new System.Windows.Forms.Timer();
                    // A new timer is created and started on each successful SAP load, calling
                    // UpdateTimer_Tick at that interval.
                    updateTimer.Interval = 120000; // 2 min
                    snp_ele.Enabled = false;
                    updateTimer.Tick += UpdateTimer_Tick;
                    updateTimer.Start();

                    // ✅ habilita el botón Refresh
                    refreshbtn.Enabled = true;

                    this.wo.Enabled = true; // ✅ habilitar el label WO
                    // run = 1 makes the "never ran" condition false for later loads.
                    Program.run = 1;
                    UpdateImpresionManualAvailability();


                    Program.modelo = txtModelo.Text;
                    CerrarLoading();
                }
                // Every existing model must pass the FX3G permit check. A refusal rolls back WO
                // and run, disables the code box and reopens model entry.
                if (!await ActivateFx3gPermitForCurrentRunAsync())
                {
                    Program.WO = "";
                    Program.run = 0;
                    txtModelo.Text = "";
                    txtModelo.Enabled = true;
                    txtCodigo.Enabled = false;
                    snp_ele.Enabled = true;
                    _modelLoadInProgress = false;
                    UiFX.ErrorScan(txtModelo);
                    FocusSingleInput();
                    return;
                }
                // Counters, temporary records and the cell index restart at zero for the new
                // model.
                con = 0;
                registrosTemporales.Clear(); // ⬅️ Borra registros previos al nuevo modelo
                celdaActual = 0;             //BORRAMOS CONTADOR DE CELDAS RESPECTO AL NUEVO MODELO
                def = 0;
                Program.modelo = txtModelo.Text;
                Console.WriteLine(Program.modelo);
                // Removes the "BR" suffix added for Brazil, so Program.modelo holds the plain
                // model.
                if (Program.modelo.EndsWith("BR"))
                {
                    Program.modelo = Program.modelo.Substring(0, Program.modelo.Length - 2);
                }
                Console.WriteLine(Program.modelo);

                // ✅ Escucha serial solo si el operador tiene COM habilitado.
                ResetPrinterSingleFlowState();
                // Printer-single and Fina integration states are reset before any listener starts,
                // so nothing carries over from the previous model.
                ResetFinaIntegrationState();
                // The serial listener starts only when COM is "SI".
                bool shouldListenCom = Program.COM == "SI";
                if (shouldListenCom)
                {
                    Console.WriteLine("COM activado en configuracion. Intentando iniciar escucha serial.");
                    ArduinoListen();
                }

                // In label-single mode, the label data for the model is loaded and the first label
                // is prepared. Which path runs depends on automatic input, INYECCION traceability
                // and unoporunosinqr.
                if (Program.labelsingle == "SI")
                {
                    imp.Enabled = true;
                    Console.WriteLine("IF DEL LABEL SINGLE  " + Program.area);
                    datosEtiqueta = CargarDatosEtiquetaModelo(Program.modelo);

                    if (HasAutomaticInputConfigured())
                    {
                        // The photoeye/PLC signal owns the next cajero print. Generating or
                        // printing here can consume the label before the signal arrives.
                        Console.WriteLine("Entrada automatica activa. PrinterSingle espera senal fisica.");
                    }
                    // ✅ Para INYECCIÓN + Trazabilidad SI: generar QR al cargar el modelo
                    // El operador verá el QR → engomará → Hall+EPICSS → etiqueta ya lista con LOTE
                    else if (Program.modo == "INYECCION" && Program.trazabilidad == "SI")
                    {
                        // For INYECCION with traceability, the QR is generated as soon as the
                        // model loads.
                        GenerarQR();
                        UiFX.Pop(qrsinglelabel);
                    }
                    else if (Program.unoporunosinqr != "SI")
                    {
                        // When unoporunosinqr is not "SI", the QR is generated right away as well.
                        GenerarQR();       // ✅ Llamado directo, sin banderines ni condiciones extra
                        UiFX.Pop(qrsinglelabel);

                    }
                    else if (!HasAutomaticInputConfigured())
                    {
                        // Otherwise, with unoporunosinqr "SI", a label is printed directly with
                        // Imprimir(false).
                        Imprimir(false);
                    }

                    ban = false;

                }
                else
                {
                    ban = false;
                }


                // From here scanning moves to the code box: the model input, start button and
                // model combo are locked, and timerCodigo starts.
                txtModelo.Enabled = false; // ya no necesitas escanear modelo hasta cambiar

                UiFX.AcceptScan(txtModelo);   // flash azul+verde
                picModelo.Image = imagen; UiFX.Pop(picModelo);
                btnIniciar.Enabled = false;
                comboBoxModelos.Enabled = false;

                txtCodigo.Enabled = true;
                UiFX.FocusHint(txtCodigo);    // resalta dónde va el código
                timerCodigo.Start();
                txtCodigo.Focus();
                txtCodigo.Select();

                // mostrar SNP actual
                labelSNP.Text = "SNP: " + Program.snp.ToString();
                InitializeReadQrM28Integration();
                // The box grid is derived from snp. estadoCeldas gets one zero per cell, so a 4 ×
                // 5 grid gives 20 zeros.
                CalcularFilasColumnas(Program.snp, out Filas, out Columnas);
                estadoCeldas = Enumerable.Repeat(0, Filas * Columnas).ToList();
                debeDibujar = true;
                panelCaja.Visible = true;
                // The handler is removed before it is added, so repeated model loads leave exactly
                // one panelCaja_Paint subscription.
                panelCaja.Paint -= panelCaja_Paint;
                panelCaja.Paint += panelCaja_Paint;
                InvalidarCaja();

                // Only the first matching condition starts a PLC reader: Fina integration, then
                // tcp alone, then tcpM alone, then ReadQrM28 mode. If tcp and tcpM are both "SI"
                // and neither Fina nor M28 applies, none of these starts.
                if (IsFinaIntegrationActive())
                {
                    ResetFinaM20Baseline();
                    plcrs7();
                }
                else if (Program.tcp == "SI" && Program.tcpM != "SI")
                {
                    // FX5U: PLC web flow owns the PLC FINB socket.
                    plcr();
                }
                else if (Program.tcpM == "SI" && Program.tcp != "SI")
                {
                    plcrs7();

                }
                else if (IsReadQrM28Mode())
                {
                    plcrs7();
                }

                // The S7-200 Smart reader is independent of the chain above and can run alongside
                // it.
                if (Program.plc_tcps7net == "SI")
                {
                    IniciarPLC_S7200Smart();
                }

                // The native Modbus reader runs only when tcp is not "SI".
                if (Program.plc_tcpModbuschida == "SI" && Program.tcp != "SI")
                {
                    // Inicia la lectura en segundo plano con el metodo nativo sin NModbus.
                    plcDif();

                }
                // The double Modbus reader is skipped when the native Modbus reader or FX3G serial
                // is configured.
                if (Program.plc_modbusdouble == "SI" && Program.plc_tcpModbuschida != "SI" && Program.NormalizeSiNo(Program.plc_fx3g_serial) != "SI")
                {
                    // Inicia la lectura en segundo plano
                    PLCMODBUSDOUBLE();
                }

                /************************************************* INPSECCION DE DEFECTOS****************************************/
                if (Program.inspeccion == "SI" && Program.ensam_inspeccion == "NO")
                {
                    // Cargar todos los datos de reporterepack (defectos y causas)
                    cargar();

                    // Obtener modelo, línea y nombre del modelo basado en el número de modelo
                    ConsultaModeloPintura.ModeloPaintInfo modelo = ConsultaModeloPintura.ObtenerModeloPorNumPartEns(Program.modelo, Program.clientem);

                    // When no paint-model record matches, Program.descripcion, linea and modelopin
                    // keep their values from before, and the image search below uses that
                    // description.
                    if (modelo != null)
                    {
                        Console.WriteLine(modelo.NombreModelo);                        // Nombre del modelo
                        Console.WriteLine(modelo.Linea);                   // Línea asociada
                        Console.WriteLine(modelo.NumPart);                                // Número del modelo
                        Program.descripcion = modelo.NombreModelo;
                        Program.linea = modelo.Linea;
                        Program.modelopin = modelo.NumPart;
                    }
                    else
                    {

                    }

                    // Mostrar paneles y gráfico en el menú operador
                    label3.Visible = true;      // Label de estatus "OK"
                    chart1.Visible = true;      // Gráfica en tiempo real
                    panelDefectos.Visible = !IsQaSinglePartFlow();   // Panel de defectos registrados
                    if (!IsQaSinglePartFlow()) UiFX.ShowPanel(panelDefectos);
                    UiFX.ShowPanel(chart1);
                    UiFX.Pulse(label3);


                    // Limpiar la gráfica y los registros de defectos
                    label10.Visible = false;
                    chart1.Series.Clear();           // Limpia la serie anterior en la gráfica
                    registrosDefectos.Clear();       // Limpia los registros almacenados

                    Console.WriteLine("DESCRIPCION  " + Program.descripcion);

                    // Busca en 'Numimg' si el modelo está en la lista y muestra la imagen correspondiente
                    foreach (DataRow filaNumImg in Numimg.Rows)
                    {
                        // The first Numimg row whose NumParteClave appears in the description,
                        // ignoring case, decides the image, and the loop stops there. A null image
                        // clears the picture.
                        if (Program.descripcion.IndexOf(filaNumImg["NumParteClave"].ToString(), StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            if (filaNumImg["IMG"] != DBNull.Value)
                            {
                                byte[] imagenBytes = (byte[])filaNumImg["IMG"];
                                MemoryStream ms = new MemoryStream(imagenBytes);
                                {
                                    Image img = Image.FromStream(ms);
                                    picModelo.Image = img;

                                    // Evaluar si la imagen es más pequeña que el PictureBox
                                    if (img.Width < picModelo.Width || img.Height < picModelo.Height)
                                    {
                                        // Agrandar la imagen
                                        int nuevoAncho = 621;
                                        // A small image is shown 621 px wide with its height
                                        // scaled in proportion and then multiplied by 2.5, and the
                                        // box is moved 110 px down. Example: a 300 × 200 image
                                        // gives a height of 414 × 2.5 = 1035.
                                        int nuevoAlto = (int)(img.Height * ((float)nuevoAncho / img.Width));

                                        // Multiplicar por un factor adicional
                                        nuevoAlto = (int)(nuevoAlto * 2.5);
                                        picModelo.Location = new System.Drawing.Point(picModelo.Location.X, picModelo.Location.Y + 110);
                                        picModelo.Size = new System.Drawing.Size(nuevoAncho, nuevoAlto);
                                    }
                                }
                            }
                            else
                            {
                                picModelo.Image = null;
                            }
                            break;
                        }
                    }
                }

                // Assembly-only inspection shows the same panels and also starts the label11
                // updater, but looks up no model info or image.
                if (Program.ensam_inspeccion == "SI" && Program.inspeccion == "NO")
                {
                    cargar();
                    label3.Visible = true;      // Label de estatus "OK"
                    chart1.Visible = true;      // Gráfica en tiempo real
                    panelDefectos.Visible = !IsQaSinglePartFlow();   // Panel de defectos registrados
                    label10.Visible = false;

                    chart1.Series.Clear();           // Limpia la serie anterior en la gráfica
                    registrosDefectos.Clear();       // Limpia los registros almacenados

                    InicializarActualizadorLabel11();
                    if (!IsQaSinglePartFlow()) UiFX.ShowPanel(panelDefectos);
                    UiFX.ShowPanel(chart1);
                    UiFX.Pulse(label3);
                }
                if (Program.ensam_inspeccion == "NO" && Program.inspeccion == "SI")
                {

                    // For inspection without assembly inspection, the label11 updater starts as
                    // well, after the defect branch above.
                    InicializarActualizadorLabel11();
                }


                LimpiarYOcultarPanelQR();
                /*************************************************************** Solo para LED para areas FinA y FinB **********************************/
                if (Program.modo == "FINES" && (Program.area == "FinB" || Program.area == "FinA"))
                {

                    if (Program.led == "SI")
                    {
                        label9.Visible = true;
                        label9.Text = "LED y Corte:\r\n✔-SI-✔\r\n";
                        label9.ForeColor = Color.Chartreuse;
                        label9.Invalidate();
                    }
                    else
                    {

                        label9.Visible = true;
                        label9.Text = "LED:\nNO Tiene\r\n";
                        label9.ForeColor = Color.Red;
                        label9.Invalidate();
                    }

                }

                /*************************************************************** Trazabilidad en FINES cuando se escanea nuevo modelo **********************************/
                if (Program.trazabilidad == "SI" && Program.modo == "FINES")
                {
                    // The connection is opened only to load the injection part numbers and is
                    // disposed by the using block afterwards.
                    using (var traceConn = Conexion.ObtenerConexion())
                    {
                        traceConn.Open();
                        CargarNumpartIny(traceConn);
                    }
                    label19.Visible = true;
                    estaEncendida = true; // Estado inicial
                }
                /********************************** QUALAZA ***********************************/
                if (Program.sistemavision == "SI" && Program.modo == "FRONTIER")
                {
                    // FRONTIER vision adds a VFControl to the camera panel and starts it with the
                    // model and 0.
                    _vfControl = new VFControl();
                    panelcamaraIA.Controls.Add(_vfControl);
                    _vfControl.Iniciar(Program.modelo, 0);
                    panelcamaraIA.Visible = true;
                    panelcamaraIA.BringToFront();
                    _vfControl.OnResultado += r =>
                        Console.WriteLine($"OK:{r.OK} — bloqueando scan hasta M2");
                    _vfControl.OnM2Liberado += () =>
                    {
                        // The M2 release runs on a control-owned event, so the print queueing is
                        // marshalled to the UI thread with Invoke. ScanPendiente stays true while
                        // live printer-single labels remain, and exceptions from Invoke are
                        // swallowed so the event source is not interrupted.
                        _visionBloqueada = true;
                        try
                        {
                            Invoke(new Action(() =>
                            {
                                if (TryQueuePrinterSinglePrintFromSignal("QualaZa M2.0"))
                                    _vfControl.ScanPendiente = CountPrinterSingleLiveLabels() > 0;
                            }));
                        }
                        catch { }
                        Console.WriteLine("M2 recibido — scan habilitado");
                    };
                }

                /********************************** VISION INYECCION   ***********************************/
                if (Program.sistemavision == "SI" && Program.modo == "INYECCION")
                {
                    // INYECCION vision clears the camera panel before adding its control, so only
                    // one ROI control is shown.
                    _vfControlROI = new VFControlROI();
                    panelcamaraIA.Controls.Clear();
                    panelcamaraIA.Controls.Add(_vfControlROI);
                    panelcamaraIA.Visible = true;
                    panelcamaraIA.BringToFront();

                    // Cuando PLC mande señal v1=1, trigger manual
                    _vfControlROI.OnPlcFlanco += () =>
                    {
                        // A PLC edge acts like an operator scan: it puts the model into the code
                        // box and sends an Enter key press to its KeyPress handler on the UI
                        // thread.
                        try
                        {
                            this.Invoke((MethodInvoker)(() =>
                            {
                                txtCodigo.Text = Program.modelo;
                                txtCodigo.Focus();
                                txtCodigo_KeyPress(txtCodigo,
                                     new System.Windows.Forms.KeyPressEventArgs((char)Keys.Return));
                            }));
                        }
                        catch { }
                    };

                    _vfControlROI.OnResultadoConteo += (ok, count, img) =>
                        Console.WriteLine($"[VISION] Conteo: {count} piezas — {(ok ? "OK" : "NG")}");
                    _vfControlROI.OnCicloCompleto += () =>
                    {
                        // When a counting cycle completes, vision is marked inactive and the ROI
                        // block flag is set.
                        Console.WriteLine("[VISION] Ciclo completo — 30 piezas registradas");
                        _visionActiva = false;
                        _bloqueadoPorROI = true;
                    };

                    _vfControlROI.Iniciar(Program.modelo, 1, Program.iptcp);
                    _visionActiva = true;
                }
                // Zona WIP por color de caja (SAP).
                if (Program.sap == 1) CargarEstadoCajaDesdeDB();
                // In SAP mode the WIP box colors are loaded from the database first, and then the
                // single input is marked as having a loaded model.
                MarkModelLoadedForSingleInput();
            }
            else
            {
                // Unknown model: the session is ended, the lot and input are cleared, the picture
                // is removed, and the single input returns to its no-model state.
                MostrarMensajeTemporal("El modelo no existe o no esta dado de alta en la estacion",2);
                UiFX.ErrorScan(txtModelo);  // flash rojo+naranja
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
