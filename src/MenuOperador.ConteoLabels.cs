/*
 * Keeps an operator form focused on barcode scanning and shows its shift counters. It draws the
 * model combo and outlined labels, and sends focus back to the scan box unless the operator is
 * using one of the manual combos. It numbers each produced piece in ProduccionZenlanix with a
 * serial and box, and stamps the assembly time on pieces that already passed PIN. A 60-second
 * timer recounts OK, NG and DPR for the 07:00–07:00 shift window, and a blinking panel appears
 * when DPR falls below 95%. A one-second watcher re-enables scanning once the database answers
 * again.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.IO.Ports;
using System.Threading;
using ZXing;
using Timer = System.Windows.Forms.Timer;
using System.Drawing.Drawing2D;
using Application = System.Windows.Forms.Application;
using System.Drawing.Text;
using System.Data;
using System.Media;
using System.Threading.Tasks;
using System.Net.Http;
using System.Text;
using S7.Net;

namespace BelreVex
{
    public partial class MenuOperador : BelreVex.Classes_Modelo_labels.BaseScaledForm
    {
        /// <summary>
        /// Owner-draw handler that paints one combo row: a blue fill when selected, a dark fill
        /// otherwise, then the item text on one line, cut with an ellipsis if it is too long.
        /// ModeloComboItem entries show their DisplayText, and any other item falls back to the
        /// combo's own text conversion.
        /// </summary>
        private void comboBoxModelos_DrawItemCompact(object sender, DrawItemEventArgs e)
        {
            // Index is -1 when there is no item to draw, and cb.Items[-1] would throw.
            if (e.Index < 0) return;
            var cb = sender as ComboBox;
            var raw = cb?.Items[e.Index];
            var item = raw as ConsultaModelo.ModeloComboItem;
            string txt = item != null ? item.DisplayText : (cb?.GetItemText(raw) ?? string.Empty);
            bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            Color back = selected ? Color.FromArgb(50, 150, 255) : Color.FromArgb(36, 36, 36);
            Color fore = selected ? Color.White : Color.Gainsboro;

            // The background is filled first so the text drawn next sits on top of it.
            using (var bb = new SolidBrush(back))
                e.Graphics.FillRectangle(bb, e.Bounds);

            // Padding horizontal para el texto
            var rect = new Rectangle(e.Bounds.X + 8, e.Bounds.Y, e.Bounds.Width - 16, e.Bounds.Height);
            // Horizontal padding takes 8 px from each side, so a 200 px row leaves 184 px for
            // text. TextRenderer uses GDI, so the ellipsis and vertical centering are applied
            // inside that rectangle.
            TextRenderer.DrawText(e.Graphics, txt,
                cb?.Font ?? this.Font, rect, fore,
                TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);

            // Draws the focus cue that owner-draw mode would otherwise leave out.
            e.DrawFocusRectangle();
        }

        /// <summary>
        /// Sends focus back to the scan box every time it loses it, so a scanner acting as a
        /// keyboard always types into txtCodigo. The only exception is when
        /// ShouldAllowManualControlFocus says the operator is working a manual combo.
        /// </summary>
        private void txtCodigo_Leave(object sender, EventArgs e)
        {
            // Without this check, clicking a manual combo would pull focus straight back and the
            // dropdown could not be used.
            if (ShouldAllowManualControlFocus()) return;
            if (txtCodigo.Enabled && txtCodigo.CanFocus)
                txtCodigo.Focus(); // Regresa el foco a txtCodigo
        }

        /// <summary>
        /// Decides whether focus may stay away from the scan box. It returns true when the active
        /// control is one of the four manual combos, or when the mouse is over one of them. The
        /// second check covers the moment of a click, before ActiveControl has changed. In FINES
        /// mode any focused ComboBox also counts.
        /// </summary>
        private bool ShouldAllowManualControlFocus()
        {
            var focused = ActiveControl;
            if (IsManualOperatorCombo(focused)) return true;
            if (IsMouseOverManualOperatorCombo(snp_ele) ||
                IsMouseOverManualOperatorCombo(ensamble_ins) ||
                IsMouseOverManualOperatorCombo(comboBox1) ||
                IsMouseOverManualOperatorCombo(comboBoxModelos)) return true;
            // The comparison ignores case, so "fines" and "Fines" also select this mode.
            if (!string.Equals(Program.modo, "FINES", StringComparison.OrdinalIgnoreCase))
                return false;
            // Outside FINES mode, any other combo does not keep focus.
            return focused is ComboBox;
        }

        /// <summary>
        /// A control qualifies only if it is alive, enabled and visible, and is one of
        /// ensamble_ins, comboBox1, comboBoxModelos or snp_ele. The null and IsDisposed checks also
        /// guard the mouse test that follows.
        /// </summary>
        private bool IsManualOperatorCombo(Control control)
        {
            if (!(control != null && !control.IsDisposed && control.Enabled && control.Visible))
                return false;
            return control == ensamble_ins ||
                   control == comboBox1 ||
                   control == comboBoxModelos ||
                   control == snp_ele;
        }

        /// <summary>
        /// Cursor.Position is in screen coordinates. PointToClient turns it into the control's own
        /// coordinates so that it can be tested against ClientRectangle.
        /// </summary>
        private bool IsMouseOverManualOperatorCombo(Control control)
        {
            if (!IsManualOperatorCombo(control)) return false;
            Point cursor = control.PointToClient(Cursor.Position);
            return control.ClientRectangle.Contains(cursor);
        }

        /// <summary>
        /// Chooses where focus goes after the model box loses it. In single-part mode focus goes to
        /// the scan input. In multi-part mode it goes to txtCodigo only while neither code box is
        /// enabled and no combo is focused. Both branches stand back while the tool strip or footer
        /// menu is in use.
        /// </summary>
        private void txtModelo_Leave(object sender, EventArgs e)
        {
            if (!IsMultiPartMode)
            {
                // ---- MODO SIMPLE (single part) ----
                // No regreses foco al txtModelo; dale foco al txtCodigo (QR)
                if (_toolStripActive) return;
                // While the footer menu is open or its button has focus, focus must not be taken,
                // or the menu could not be operated.
                if (_footerMenu != null && _footerMenu.Visible) return;
                if (_btnFooterMenu != null && _btnFooterMenu.Focused) return;
                if (ShouldAllowManualControlFocus()) return;
                // BeginInvoke posts the refocus so that it runs after the current focus change has
                // finished. Calling Focus directly inside Leave would compete with the control
                // that is receiving focus.
                BeginInvoke(new MethodInvoker(() =>
                {
                    // The same guards are checked again because the menu or combo state can change
                    // between posting the delegate and running it.
                    if (_toolStripActive) { return; }
                    if (_footerMenu != null && _footerMenu.Visible) return;
                    if (_btnFooterMenu != null && _btnFooterMenu.Focused) return;
                    if (ShouldAllowManualControlFocus()) { return; }
                    FocusSingleInput(); // mantiene el foco en el TextBox usado para escaneo
                }));
            }
            else
            {
                // ---- COMPATIBILIDAD: tu lógica original (multi-part) ----
                if (txtCodigo.Enabled || txtCodigoWO.Enabled) return;
                if (_toolStripActive) return;
                if (_footerMenu != null && _footerMenu.Visible) return;
                if (_btnFooterMenu != null && _btnFooterMenu.Focused) return;
                // Deferred for the same reason as the single-part branch. The focus checks on the
                // four combos stop it from taking focus away from a combo the operator just
                // selected.
                BeginInvoke(new MethodInvoker(() =>
                {
                    if (_toolStripActive) { return; }
                    if (_footerMenu != null && _footerMenu.Visible) return;
                    if (_btnFooterMenu != null && _btnFooterMenu.Focused) return;
                    if (!ensamble_ins.Focused &&
                        !comboBoxModelos.Focused &&
                        !comboBox1.Focused &&
                        !snp_ele.Focused &&
                        txtCodigo.CanFocus)
                        txtCodigo.Focus();
                }));

                if (txtCodigo.Enabled && txtModelo.Enabled)
                {
                    txtCodigo.Select();
                    txtCodigo.Focus();
                }
            }
        }

        /// <summary>
        /// Polls the database once a second until a connection opens, then stops, re-enables
        /// txtCodigo and shows a confirmation. The timer and its handler are created only on the
        /// first call. Later calls just restart it, so the handler is never attached twice.
        /// </summary>
        private void StartReconnectWatcher()
        {
            if (_reconnectTimer == null)
            {
                _reconnectTimer = new Timer { Interval = 1000 };
                _reconnectTimer.Tick += (s, e) =>
                {
                    try
                    {
                        // Opening and closing a fresh connection is the whole health check. Any
                        // exception is swallowed, so the timer keeps ticking until a connection
                        // opens.
                        using (var conn = Conexion.ObtenerConexion())
                        {
                            conn.Open();
                            conn.Close();
                        }
                        // The timer is stopped before the UI is re-enabled, so the confirmation
                        // message appears once per recovery.
                        _reconnectTimer.Stop();
                        txtCodigo.Enabled = true; // Permite volver a escanear
                        MostrarMensajeTemporal("✅ Conexión restablecida. Puede seguir escaneando.", 3);
                    }
                    catch { }
                };
            }
            _reconnectTimer.Start();
        }

        /// <summary>
        /// Ends the session by revoking the FX3G permit with a reason text.
        /// </summary>
        private void FinalizarSesion()
        {
            DeactivateFx3gPermit("Fin de sesión/corrida.");
        }

        /// <summary>
        /// Clears the cached serial and boxCache, so the next InsertarConsecutivo starts over from
        /// the database.
        /// </summary>
        private void ReiniciarConsecutivo()
        {
            // Setting this to 0 makes the next InsertarConsecutivo read the last serial again from
            // ProduccionZenlanix.
            ultimoSerial = 0;
            boxCache = null;
        }

        /// <summary>
        /// Inserts the next piece for the current model, WO and lot inside a transaction and
        /// returns true on commit. The first call, or the first after a reset, reads the latest
        /// SERIALPART for that combination. Later calls keep adding one to the cached ultimoSerial
        /// without querying again.
        /// </summary>
        private bool InsertarConsecutivo(MySqlConnection conn)
        {
            using (var transaction = conn.BeginTransaction())
            {
                try
                {
                    // Si el serial aún es 0, consultamos el último registro para la combinación:
                    // numerPart, workOrderIny, loteIny
                    if (ultimoSerial == 0)
                    {
                        // Sorting on created and then SERIALPART picks the newest row. If two rows
                        // share a timestamp, the higher serial wins.
                        string query = @"
                    SELECT SERIALPART
                    FROM ProduccionZenlanix
                    WHERE NUMBERPART = @numberPart
                      AND WORKORDERINY = @workOrderIny
                      AND LOTEINY = @loteIny
                    ORDER BY created DESC, SERIALPART DESC
                    LIMIT 1;
                ";
                        using (MySqlCommand cmdGetSerial = new MySqlCommand(query, conn, transaction))
                        {
                            // Estos valores deben venir de tu captura o variables definidas en Program:
                            cmdGetSerial.Parameters.AddWithValue("@numberPart", Program.modelo);
                            // Sin WO o lote se usa "", lo mismo que lleva la etiqueta impresa
                            // (NULL no se igualaría nunca y el serial volvería a 1).
                            cmdGetSerial.Parameters.AddWithValue("@workOrderIny", Program.WO ?? "");
                            cmdGetSerial.Parameters.AddWithValue("@loteIny", Program.lote ?? "");

                            object result = cmdGetSerial.ExecuteScalar();
                            // When no row exists, the serial stays 0, so the increment below makes
                            // the first piece serial 1.
                            ultimoSerial = (result != null && result != DBNull.Value) ? Convert.ToInt32(result) : 0;
                        }
                    }

                    // Incrementamos el serial para el nuevo registro
                    ultimoSerial++;

                    // Calculamos el número de caja en base al snp y el serial generado en caliente
                    int serialesPorCaja = Program.snp;
                    // Box number from the serial and the pieces per box (snp). With snp 50,
                    // serials 1–50 go to box 1 and serial 51 goes to box 2: (51-1)/50+1 = 2. If
                    // snp is 0 this division throws, and the catch below handles it.
                    int boxVal = ((ultimoSerial - 1) / serialesPorCaja) + 1;

                    string queryInsert = @"
                INSERT INTO ProduccionZenlanix 
                (NUMBERPART, SERIALPART, BOX, WORKORDERINY, LOTEINY, created)
                VALUES (@numberPart, @serialPart, @box, @workOrderIny, @loteIny, @created);
            ";
                    using (MySqlCommand cmdInsert = new MySqlCommand(queryInsert, conn, transaction))
                    {
                        cmdInsert.Parameters.AddWithValue("@numberPart", Program.modelo);
                        cmdInsert.Parameters.AddWithValue("@serialPart", ultimoSerial);
                        cmdInsert.Parameters.AddWithValue("@box", boxVal);
                        cmdInsert.Parameters.AddWithValue("@workOrderIny", Program.WO ?? "");
                        cmdInsert.Parameters.AddWithValue("@loteIny", Program.lote ?? "");
                        // The timestamp is sent as a formatted string. This is the created column
                        // the serial query orders by.
                        cmdInsert.Parameters.AddWithValue("@created", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                        cmdInsert.ExecuteNonQuery();
                    }

                    // The serial read and the insert are committed together. If either fails,
                    // neither is kept.
                    transaction.Commit();
                    return true;
                }
                catch (Exception ex)
                {
                    // Resetting the cache makes the next attempt read the serial from the table
                    // again, so the failed number is not skipped or reused blindly.
                    ultimoSerial = 0;
                    transaction.Rollback();
                    MessageBox.Show("Error al insertar: " + ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Stamps UPDATEENS with the current time for one piece, identified by part, WO, lot and
        /// serial. This happens only if the piece already has UPDATEPIN and has no UPDATEENS yet.
        /// In each rejection case it shows a short message, clears txtCodigo and returns false, so
        /// the operator can scan again.
        /// </summary>
        private bool MarcarUpdateEnsSiPinOK(MySqlConnection conn, string numberPart, string workOrderIny, string loteIny, int serialPart)
        {
            DateTime? updatePin = null;
            object updateEns;

            // 1) Leo UPDATEPIN + UPDATEENS
            using (var cmd = new MySqlCommand(@"
        SELECT UPDATEPIN, UPDATEENS
        FROM ProduccionZenlanix
        WHERE NUMBERPART   = @numberPart
          AND WORKORDERINY = @workOrderIny
          AND LOTEINY      = @loteIny
          AND SERIALPART   = @serialPart
        LIMIT 1;
    ", conn))
            {
                cmd.Parameters.AddWithValue("@numberPart", numberPart);
                cmd.Parameters.AddWithValue("@workOrderIny", workOrderIny);
                cmd.Parameters.AddWithValue("@loteIny", loteIny);
                cmd.Parameters.AddWithValue("@serialPart", serialPart);

                // The reader is disposed before the UPDATE runs, because MySql.Data allows only
                // one open reader per connection.
                using (var r = cmd.ExecuteReader())
                {
                    if (!r.Read())
                    {
                        MostrarMensajeTemporal("❌ No existe esa pieza en la BD.", 2);
                        txtCodigo.Text = "";
                        return false;
                    }

                    if (!r.IsDBNull(r.GetOrdinal("UPDATEPIN")))
                        updatePin = r.GetDateTime(r.GetOrdinal("UPDATEPIN"));

                    // UPDATEENS is kept as a raw object, so DBNull can be told apart from a set
                    // value without reading it as a date.
                    updateEns = r.GetValue(r.GetOrdinal("UPDATEENS"));
                }
            }

            // 2) Verificaciones
            if (updatePin == null)
            {
                MostrarMensajeTemporal("⚠️ Aún no pasó por PIN.", 2);
                txtCodigo.Text = "";
                return false;
            }
            // A piece that already has an assembly time is rejected, so its first timestamp is
            // never overwritten.
            if (updateEns != DBNull.Value)
            {
                MostrarMensajeTemporal("⚠️ Ya pasó por ENSAMBLE.", 2);
                txtCodigo.Text = "";
                return false;
            }

            // 3) Grabo UPDATEENS = Now
            using (var cmd = new MySqlCommand(@"
        UPDATE ProduccionZenlanix
        SET UPDATEENS = @now
        WHERE NUMBERPART   = @numberPart
          AND WORKORDERINY = @workOrderIny
          AND LOTEINY      = @loteIny
          AND SERIALPART   = @serialPart;
    ", conn))
            {
                cmd.Parameters.AddWithValue("@now", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                cmd.Parameters.AddWithValue("@numberPart", numberPart);
                cmd.Parameters.AddWithValue("@workOrderIny", workOrderIny);
                cmd.Parameters.AddWithValue("@loteIny", loteIny);
                cmd.Parameters.AddWithValue("@serialPart", serialPart);
                // This UPDATE runs outside any transaction, with the same four-column key as the
                // read above.
                cmd.ExecuteNonQuery();
            }

            return true;
        }


        /// <summary>
        /// True when the active control is a ComboBox, or when its parent is one. The parent check
        /// covers a child control inside a combo holding focus.
        /// </summary>
        private bool AnyComboHasFocus()
        {
            var c = this.ActiveControl;
            if (c == null) return false;
            if (c is ComboBox) return true;
            return c.Parent is ComboBox;
        }



        /// <summary>
        /// Draws a label's text at its top-left corner using GDI+ DrawString. The background fill
        /// is optional. An optional white outline is made by drawing the text four times, shifted
        /// one pixel left, right, up and down. The main color is drawn last so it covers the centre
        /// of those copies.
        /// </summary>
        private void DrawFancyLabel(PaintEventArgs e, Label lbl, Color? backgroundFill, Color textColor, bool drawBorder)
        {
            // Anti-aliasing smooths the edges where the outline copies and the main text overlap.
            e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            if (backgroundFill.HasValue)
            {
                using (Brush bgBrush = new SolidBrush(backgroundFill.Value))
                {
                    e.Graphics.FillRectangle(bgBrush, lbl.ClientRectangle);
                }
            }

            string text = lbl.Text;
            Font font = lbl.Font;

            if (drawBorder)
            {
                // Ajusta los offsets para hacer el borde más fino o más grueso.
                using (Brush borderBrush = new SolidBrush(Color.White))
                {
                    e.Graphics.DrawString(text, font, borderBrush, -1, 0);
                    e.Graphics.DrawString(text, font, borderBrush, 1, 0);
                    e.Graphics.DrawString(text, font, borderBrush, 0, -1);
                    e.Graphics.DrawString(text, font, borderBrush, 0, 1);
                }
            }

            using (Brush mainBrush = new SolidBrush(textColor))
            {
                e.Graphics.DrawString(text, font, mainBrush, 0, 0);
            }
        }

        // --- Versión con alineación centrada usando TextRenderer (GDI) ---
        private void DrawFancyLabelAligned(
    PaintEventArgs e,
    Label lbl,
    Color? backgroundFill,
    Color textColor,
    bool drawBorder
)
        {
            // When the fill is null, the label's own BackColor is used. A transparent (alpha 0) or
            // empty color skips the fill, so the parent's background shows through.
            if (lbl == null) return;

            // Rectángulo disponible para dibujar
            Rectangle r = lbl.ClientRectangle;

            // 1) Fondo sólido (opcional)
            Color fill = backgroundFill ?? lbl.BackColor;
            // Color.Empty and alpha 0 both mean there is nothing to paint.
            if (!fill.IsEmpty && fill.A > 0)
            {
                using (var bg = new SolidBrush(fill))
                    e.Graphics.FillRectangle(bg, r);
            }

            // 2) Formato de texto centrado sin padding de GDI
            TextFormatFlags flags =
                TextFormatFlags.HorizontalCenter |
                TextFormatFlags.SingleLine |
                TextFormatFlags.VerticalCenter |
                TextFormatFlags.NoPadding;
            
            // Borde blanco opcional
            if (drawBorder)
            {

                // 4 offsets alrededor para simular borde
                TextRenderer.DrawText(e.Graphics, lbl.Text, lbl.Font, OffsetRect(r, -1, 0), Color.White, flags);
                // The outline copies use the same centering flags as the main text, so they line
                // up with it one pixel off in each direction.
                TextRenderer.DrawText(e.Graphics, lbl.Text, lbl.Font, OffsetRect(r, 1, 0), Color.White, flags);
                TextRenderer.DrawText(e.Graphics, lbl.Text, lbl.Font, OffsetRect(r, 0, -1), Color.White, flags);
                TextRenderer.DrawText(e.Graphics, lbl.Text, lbl.Font, OffsetRect(r, 0, 1), Color.White, flags);
            }

            // Texto principal centrado
            TextRenderer.DrawText(e.Graphics, lbl.Text, lbl.Font, r, textColor, flags);
        }

        // Pequeño helper para desplazar un rect
        private Rectangle OffsetRect(Rectangle rect, int dx, int dy)
        {
            // Rectangle is a struct, so Offset changes only this copy. The caller's rectangle
            // stays where it was.
            rect.Offset(dx, dy);
            return rect;
        }




        /// <summary>
        /// Starts the 60-second refresh of the OK, NG and DPR labels and runs one refresh straight
        /// away. The _actualizandoLabels flag is shared with SafeActualizarConteoLabelsOnce, so
        /// only one refresh runs at a time. A tick that arrives while a query is still awaiting is
        /// skipped.
        /// </summary>
        private void InicializarActualizadorLabel11()
        {

            
            // 1) Timer periódico cada 60 segundos
            timerPiece = new Timer { Interval = 60000 };
            // An async lambda is used for the Tick event. The flag is set before the first await,
            // so a second tick during the database wait returns at once.
            timerPiece.Tick += async (s, e) =>
            {
                if (_actualizandoLabels) return;
                _actualizandoLabels = true;
                try { await ActualizarConteoLabels(); }
                catch (Exception ex) { Console.WriteLine($"[Timer Tick] Error: {ex}"); }
                finally { _actualizandoLabels = false; }
            };
            // The first timer refresh comes 60 s after start. The call below covers the time until
            // then. Its task is not awaited, so this method returns as soon as that refresh
            // reaches its first await.
            timerPiece.Start();

            // 2) Primera ejecución inmediata
            SafeActualizarConteoLabelsOnce();
        }

        /// <summary>
        /// The same single-run guard as the timer tick, for the immediate first refresh. Errors are
        /// only written to the console.
        /// </summary>
        private async Task SafeActualizarConteoLabelsOnce()
        {
            if (_actualizandoLabels) return;
            _actualizandoLabels = true;
            try { await ActualizarConteoLabels(); }
            catch (Exception ex) { Console.WriteLine($"[Inicial] Error: {ex}"); }
            finally { _actualizandoLabels = false; }
        }


        /// <summary>
        /// Recounts production for the current model and station in the 07:00–07:00 shift window
        /// and updates label11 (passes), label12 (defects) and label14 (DPR %). Which data is read
        /// depends on ensam_inspeccion and inspeccion. If neither is "SI", no label changes.
        /// Timeouts, invalid connection states and other errors are logged to the console and leave
        /// the labels as they were.
        /// </summary>
        private async Task ActualizarConteoLabels()
        {
            try
            {
                string codigoQR = Program.modelo;
                string estacion = Program.estacion;
                
                // Calculamos ventana de 07:00:00→07:00:00 en DateTimes puros
                DateTime ahora = DateTime.Now;
                // Shift window: at 05:30 on day D, 05:30 is before D 07:00, so the window is D-1
                // 07:00 to D 07:00. At 14:00 it is D 07:00 to D+1 07:00. SQL BETWEEN includes both
                // ends.
                DateTime hoy7 = ahora.Date.AddHours(7);
                DateTime inicio = (ahora < hoy7)
                    ? hoy7.AddDays(-1)
                    : hoy7;
                DateTime fin = inicio.AddDays(1);
                int totalOK = 0;
                int totalNG = 0;

                // ========== CASO 1: Program.ensam_inspeccion == "SI" ==========
                if (Program.ensam_inspeccion == "SI")
                {
                    using (var conn = Conexion.ObtenerConexion())
                    {
                        await conn.OpenAsync();

                        // 1.A) Contar pasos en Reporte
                        int totalReport;
                        // The date and time are stored in separate columns. They are joined and
                        // parsed with STR_TO_DATE so they can be compared to the window.
                        using (var cmd1 = conn.CreateCommand())
                        {
                            cmd1.CommandText = @"
                        SELECT COUNT(*) 
                          FROM Reporte
                         WHERE CodigoQR    = @codigo
                           AND numestacion = @estacion
                           AND STR_TO_DATE(CONCAT(Fecha,' ',Hora), '%Y-%m-%d %H:%i:%s')
                               BETWEEN @inicio AND @fin;
                    ";
                            cmd1.Parameters.AddWithValue("@codigo", codigoQR);
                            cmd1.Parameters.AddWithValue("@estacion", estacion);
                            cmd1.Parameters.AddWithValue("@inicio", inicio);
                            cmd1.Parameters.AddWithValue("@fin", fin);

                            totalReport = Convert.ToInt32(await cmd1.ExecuteScalarAsync() ?? 0);
                            label11.Text = totalReport.ToString();
                        }
                       
                        // 1.B) Sumar defectos en Registro_Defecto (estos NO sumarán a ng del bloque final)
                        int totalDefects;
                        using (var cmd2 = conn.CreateCommand())
                        {
                            cmd2.CommandText = @"
                        SELECT IFNULL(SUM(CantidadDefecto),0)
                          FROM Registro_Defecto
                         WHERE NoParte      = @codigo
                           AND numestacion = @estacion
                           AND STR_TO_DATE(CONCAT(Fecha,' ',Hora), '%Y-%m-%d %H:%i:%s')
                               BETWEEN @inicio AND @fin;
                    ";
                            cmd2.Parameters.AddWithValue("@codigo", codigoQR);
                            cmd2.Parameters.AddWithValue("@estacion", estacion);
                            cmd2.Parameters.AddWithValue("@inicio", inicio);
                            cmd2.Parameters.AddWithValue("@fin", fin);

                            // IFNULL makes SUM return 0 when the window has no defect rows.
                            totalDefects = Convert.ToInt32(await cmd2.ExecuteScalarAsync() ?? 0);
                        }
                        var conteoDefectos = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                       
                        totalOK = 0;
                        totalNG = 0;



                        int colapsadoRetrabajo = 0;


                        // Classifies registrosDefectos by their Defecto text. Blank entries are
                        // skipped and "OK" raises totalOK. Entries starting with "Retrabajo" or
                        // "Pulido" add to NG without a per-defect count. Every other text is
                        // counted per name, ignoring case, and also adds to NG.
                        foreach (var r in registrosDefectos ?? Enumerable.Empty<dynamic>())
                        {
                            string defecto = null;
                            // A record without a readable Defecto property throws a runtime binder
                            // error here. It is caught, and the entry is skipped by the blank
                            // check below.
                            try { defecto = (string)r.Defecto; } catch { /* dynamic a veces falla */ }

                            if (string.IsNullOrWhiteSpace(defecto))
                            {
                                continue;
                            }
                            if (defecto.Equals("OK", StringComparison.OrdinalIgnoreCase))
                            {
                                totalOK++;
                            }
                            else
                            {
                                if (defecto.StartsWith("Retrabajo", StringComparison.OrdinalIgnoreCase) || defecto.StartsWith("Pulido", StringComparison.OrdinalIgnoreCase))
                                {
                                    colapsadoRetrabajo++;
                                    totalNG++; // no se suma en conteoDefectos
                                }
                                else
                                {
                                    // Conteo “manual” para CUALQUIER defecto
                                    if (!conteoDefectos.ContainsKey(defecto))
                                        conteoDefectos[defecto] = 0;
                                    conteoDefectos[defecto]++;

                                    totalNG++;

                                    // Borra referencia al defecto para liberar memoria
                                    defecto = null;
                                }

                            }
                        }


                        // Defects from the database and NG entries from the list are combined into
                        // one defect total.
                        totalDefects += totalNG;


                        // 1.C) Calcular DPR
                        label12.Text = totalDefects.ToString();
                        // DPR = passes / (passes + defects). For example, 190 passes, 5 database
                        // defects and 5 list NG give 190/200 = 0.95. That shows 95.00% in green,
                        // and no alert, because the alert needs a value below 0.95.
                        int okCount = totalReport + totalDefects;
                        double dpr = okCount > 0
                            ? (double)totalReport / okCount
                            : 0.0;

                        // **Ajusta el color antes de asignar el texto**:
                        if ((dpr * 100) >= 95)
                        {
                            label14.ForeColor = System.Drawing.Color.Chartreuse;
                        }
                        else
                        {
                            label14.ForeColor = System.Drawing.Color.FromArgb(255, 0, 0);
                        }

                        // Y ahora pinta el texto:
                        label14.Invalidate();
                        label14.Text = (dpr * 100).ToString("0.00") + "%";
                        ActualizarNgDprInfoOls();

                        // A zero DPR, including the case of no activity at all, leaves the alert
                        // panel as it is.
                        if (dpr == 0.0)
                            return;  // Salta la actualización del panel si es igual a cero
                        ShowPanelAlertIfNeeded(dpr);
                    }
           
                }
                // ========== CASO 2: Program.inspeccion == "SI" ==========
                else if (Program.inspeccion == "SI")
                {
                    using (var conn = Conexion.ObtenerConexion())
                    {
                        await conn.OpenAsync();

                        // 2.1) Obtener el modelo con base en el QR o el cliente
                        string sqlModelo = @"
                    SELECT NombreModelo
FROM ModeloPaint
WHERE numpart     LIKE @filtro
   OR numpart     LIKE @filtro2
   OR numpartens  LIKE @filtro
   OR numpartens  LIKE @filtro2
LIMIT 1;

                ";
                        string nombreModelo;
                        using (var cmdM = new MySqlCommand(sqlModelo, conn))
                        {
                            cmdM.Parameters.AddWithValue("@filtro", "%" + Program.modelo + "%");
                            cmdM.Parameters.AddWithValue("@filtro2", "%" + Program.clientem + "%");
                            using (var reader = await cmdM.ExecuteReaderAsync())
                            {
                                if (!await reader.ReadAsync())
                                {
                                    // Without a matching model, all three counters show N/A and
                                    // nothing else is queried.
                                    label11.Text = label12.Text = label14.Text = "N/A";
                                    return;
                                }
                                nombreModelo = reader.GetString(0);
                            }
                        }

                        // 2.2) Recalcular la ventana de turno 07:00→07:00
                        DateTime now = DateTime.Now;
                        // Gives the same 07:00–07:00 window as at the top of the method, worked
                        // out here from TimeOfDay.
                        if (now.TimeOfDay < TimeSpan.FromHours(7))
                        {
                            inicio = now.Date.AddDays(-1).AddHours(7);
                            fin = now.Date.AddHours(7);
                        }
                        else
                        {
                            inicio = now.Date.AddHours(7);
                            fin = inicio.AddDays(1);
                        }

                        // 2.3) Contar en ReportePaintTR filtrando por rango
                        string sqlReporte = @"
                    SELECT
  SUM(CASE WHEN Tipo = 'OK' THEN 1 ELSE 0 END) AS TotalOK,
  SUM(CASE WHEN Tipo <> 'OK' OR Tipo IS NULL THEN 1 ELSE 0 END) AS TotalNG
FROM ReportePaintTR
WHERE CodPieza = @modelo
  AND TIMESTAMP(Fecha, Hora) BETWEEN @inicio AND @fin;

                ";
                        totalOK = 0;
                        totalNG = 0;
                        using (var cmdR = new MySqlCommand(sqlReporte, conn))
                        {
                            cmdR.Parameters.AddWithValue("@modelo", nombreModelo);
                            cmdR.Parameters.AddWithValue("@inicio", inicio.ToString("yyyy-MM-dd HH:mm:ss"));
                            cmdR.Parameters.AddWithValue("@fin", fin.ToString("yyyy-MM-dd HH:mm:ss"));

                            using (var r = await cmdR.ExecuteReaderAsync())
                            {
                                if (await r.ReadAsync())
                                {
                                    totalOK = r.IsDBNull(0) ? 0 : r.GetInt32(0);
                                    totalNG = r.IsDBNull(1) ? 0 : r.GetInt32(1);
                                }
                            }
                        }
                        int totalNGl = 0;

                        label11.Text = totalOK.ToString();
                        label12.Text = totalNG.ToString();

                        System.Console.WriteLine("[DEBUGG] NG NG" + totalNG.ToString() + " EL OTRO NGL: " + totalNGl.ToString());

                        // 2.4) Calcular DPR 
                        int suma = totalOK + totalNG;
                        // Yield = OK / (OK + NG). For example, 97 OK and 3 NG give 0.97, which
                        // shows 97.00% in green and hides the alert.
                        double rendimiento = suma > 0 ? (double)totalOK / suma : 0.0;

                        // **Ajusta el color antes de asignar el texto**:
                        label14.ForeColor = (rendimiento * 100) >= 95
                            ? System.Drawing.Color.Chartreuse
                            : System.Drawing.Color.FromArgb(255, 0, 0);

                        // Ahora sí pinta el texto (el color ya fue establecido):
                        
                        label14.Text = (rendimiento * 100).ToString("0.00") + "%";
                        ActualizarNgDprInfoOls();
                        // As in the first case, a zero result does not touch the alert panel.
                        if (rendimiento == 0.0)
                            return;  // Salta la actualización del panel si es igual a cero
                        ShowPanelAlertIfNeeded(rendimiento);

                    }
               
                }

            } // fin try principal
            catch (TimeoutException tex)
            {
                // 3) Timeout al abrir conexión o al ejecutar SQL
                Console.WriteLine($"[Timeout] {tex.Message}");
            }
            catch (InvalidOperationException ioex)
            {
                // 4) Por si la conexión se cerró o quedó en mal estado
                Console.WriteLine($"[InvalidOp] {ioex.Message}");
            }
            catch (Exception ex)
            {
                // 5) Cualquier otro error genérico
                Console.WriteLine("Error actualizando labels: " + ex.Message);
            }
        }



        /// <summary>
        /// Sets up the hidden red alert panel and its centred white label, places it next to
        /// labelMuestraWO2, and hooks the 350 ms blink that switches between red and orange. The
        /// font and text given at creation are replaced right after positioning.
        /// </summary>
        private void InitPanelAlert()
        {
            // Estado inicial oculto
            PanelAlert.Visible = false;
            PanelAlert.BackColor = Color.Red;

            // Label dentro del panel
            labelAlert = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Arial", 14, FontStyle.Bold),
                ForeColor = Color.White,
                Text = "DPR below target! Please take action."
            };
            // The label is added before positioning so that PositionDprPanelAlert can size its
            // font.
            PanelAlert.Controls.Add(labelAlert);
            PositionDprPanelAlert();
            labelAlert.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            labelAlert.Padding = new Padding(4, 0, 4, 0);
            labelAlert.Text = "DPR bajo target";

            // Timer de parpadeo
            _dprBlinkTimer.Interval = 350;
            // Each tick flips _blinkState and the panel color. The blink stops only when
            // ShowPanelAlertIfNeeded stops the timer.
            _dprBlinkTimer.Tick += (s, e) =>
            {
                _blinkState = !_blinkState;
                PanelAlert.BackColor = _blinkState ? Color.Red : Color.Orange;
            };
        }

        /// <summary>
        /// Places the alert panel over labelMuestraWO2, at its left and top, or near the top right
        /// if that label is missing. Width is at most 180 and at most the space left before label13
        /// minus the QR scroll bar, but never less than 120. Height is kept between 28 and 38.
        /// </summary>
        private void PositionDprPanelAlert()
        {
            if (PanelAlert == null || PanelAlert.IsDisposed) return;

            Rectangle ownerRect = Rectangle.Empty;
            if (labelMuestraWO2 != null && !labelMuestraWO2.IsDisposed)
                ownerRect = labelMuestraWO2.Bounds;

            int x = ownerRect.IsEmpty ? Math.Max(8, ClientSize.Width - 320) : ownerRect.Left;
            int y = ownerRect.IsEmpty ? 8 : ownerRect.Top;
            int width = ownerRect.IsEmpty ? 180 : Math.Min(180, ownerRect.Width);

            // With label13 at x=300, QrScrollBarWidth 17 and the panel at x=100, the space is
            // 300-17-100 = 183, so a 180 width is kept.
            int barRight = label13 != null && !label13.IsDisposed
                ? label13.Left - QrScrollBarWidth
                : ClientSize.Width - 8;

            width = Math.Min(width, barRight - x);
            // The 120 minimum takes priority over the space limit, so in a narrow layout the panel
            // may reach past barRight.
            width = Math.Max(width, 120);

            // For example, an owner 40 px tall gives min(38, 40) = 38. With no owner, the height
            // is 34.
            int height = Math.Max(28, Math.Min(38, ownerRect.IsEmpty ? 34 : ownerRect.Height));
            PanelAlert.SetBounds(x, y, width, height);
            if (labelAlert != null && !labelAlert.IsDisposed)
                labelAlert.Font = new Font("Segoe UI", width < 260 ? 8.2f : 9.5f, FontStyle.Bold);
        }

        /// <summary>
        /// Shows and blinks the alert while DPR is below 0.95 and hides it when DPR is at or above
        /// 0.95. A DPR of exactly 0 changes nothing.
        /// </summary>
        private void ShowPanelAlertIfNeeded(double dpr)
        {
            const double threshold = 0.95;

            // Si es 0, no hacer absolutamente nada
            if (dpr == 0.0)
                return;

            // Si está por debajo del target, activamos parpadeo
            if (dpr < threshold)
            {
                // Repositioning and showing happen only when the blink starts, so repeated low
                // readings do not move or re-raise a panel that is already blinking.
                if (!_dprBlinkTimer.Enabled)
                {
                    PositionDprPanelAlert();
                    PanelAlert.Visible = true;
                    PanelAlert.BringToFront();
                    _dprBlinkTimer.Start();
                    labelAlert.Text = "DPR bajo target";
                }
            }
            // En target o arriba, dejamos el panel oculto y apagamos el timer
            else
            {
                if (_dprBlinkTimer.Enabled)
                { 
                _dprBlinkTimer.Stop();
            }
            // Hiding and clearing run for every reading at or above target, even when the timer
            // was already stopped.
            PanelAlert.Visible = false;
            labelAlert.Text = "";
        }
    }
}
}
