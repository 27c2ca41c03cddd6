/*
 * Fills a panel with a grid of defect buttons built from a table of defect names. The names come
 * from DefectosConfig or, if it has none, are fetched according to Program.inspeccion. Render
 * clears the panel, sizes the buttons from the panel width and a per-row count, and attaches
 * paint, wheel, hover and click handlers to each button. During inspection, a click on "Daño" for
 * a model part flashes a zone form or calls a delegate. Any other click writes the name to
 * TxtCodigo, optionally inserts a record, then runs the callbacks. Each button is painted with its
 * row number and with a font shrunk until the name fits.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Linq;
using System.Drawing;
using BelreVex;
using static BelreVex.ConsultaModelo;
using static BelreVex.ConsultaReporte;
using static BelreVex.Program;

/// <summary>
/// Settings read by DefectosLoader.Render. Only PanelDefectos is required; every other member
/// changes behaviour only when it is set.
/// </summary>
public sealed class DefectosConfig
{
    // Destino (un panel visible para todos los formularios)
    public Panel PanelDefectos { get; set; }

    // Fuente de datos: si pasas DefectosTable úsalo; si no, se llama a GetDefectos() o GetDefectosensa()
    public DataTable DefectosTable { get; set; }   // columna: NombreDefecto

    // Lógica de inspección (todo opcional)
    public bool InsertOnClick { get; set; } = true;              // insertar en DB al hacer click
    /// <summary>
    /// During inspection, each NumParteClave is searched for as a case-insensitive substring of
    /// Program.descripcion. One match marks the part as a model for every button of that render.
    /// </summary>
    public DataTable Numimg { get; set; }                        // modelos (columna NumParteClave) para saber si es modelo
    public TextBox TxtCodigo { get; set; }                       // campo donde se escribe el defecto elegido
    /// <summary>
    /// Receives row number to untrimmed name for each button created. Skipped rows get no entry.
    /// </summary>
    public Dictionary<int, string> MapaDefectos { get; set; }    // guarda Nº->nombre (opcional)

    // Navegación / flujo específico del inspección (opcional)
    public Form FormZona { get; set; }                           // si existe, se hace parpadear
    /// <summary>
    /// Called only for the model "Daño" click, and only when FormZona is null.
    /// </summary>
    public Action<Button, TextBox, Dictionary<int, string>> MostrarSeleccionZona { get; set; } // alternativa a FormZona
    public Action<string> OnDefectoSeleccionado { get; set; }    // callback al elegir un defecto (opcional)
    public Action Next { get; set; }                             // ej: Show_Button_Imagen_Boton (opcional)

    // Layout
    public int? FixedButtonWidth { get; set; } = null;           // null => se auto-ajusta
    /// <summary>
    /// Used in inspection mode unless Program.windowsize is SI, which forces 3 columns. A null
    /// value falls back to 6.
    /// </summary>
    public int? ButtonsPerRowInspeccion { get; set; } = 4;       // para inspección
    public int? ButtonsPerRowNormal { get; set; } = 3;           // para el resto
    public int ButtonHeight { get; set; } = 60;
    public int Spacing { get; set; } = 15;
    public Padding PanelPadding { get; set; } = new Padding(10);
}

public static class DefectosLoader
{
    /// <summary>
    /// Rebuilds the panel content on each call: existing controls are removed, then buttons,
    /// handlers and the scroll size are created again. Throws if cfg or its panel is null.
    /// </summary>
    public static void Render(DefectosConfig cfg)
    {
        if (cfg == null) throw new ArgumentNullException(nameof(cfg));
        if (cfg.PanelDefectos == null) throw new ArgumentNullException(nameof(cfg.PanelDefectos));

        // 1) fuente
        DataTable dtDefectos = cfg.DefectosTable ?? (
            (Program.inspeccion ?? "").Equals("SI", StringComparison.OrdinalIgnoreCase)
            ? GetDefectos()
            : GetDefectosensa("")
        );
        // A null source becomes an empty table with the expected column, which leads to the
        // empty-panel exit below.
        if (dtDefectos == null)
        {
            dtDefectos = new DataTable();
            dtDefectos.Columns.Add("NombreDefecto", typeof(string));
        }

        // 2) Numimg para “es modelo”
        bool esModelo = false;

        // 3) layout + scroll SIEMPRE
        var panel = cfg.PanelDefectos;
        // Layout stays suspended while buttons are added. The finally block resumes it even on the
        // early return or an exception.
        panel.SuspendLayout();
        try
        {
            panel.Controls.Clear();
            panel.AutoScrollMinSize = Size.Empty;

            // With no rows the panel stays cleared, and the scrolling, padding and focus settings
            // below are not applied.
            if (dtDefectos.Rows.Count == 0)
            {
                return;
            }

            panel.AutoScroll = true;
            panel.Padding = cfg.PanelPadding;
            panel.TabStop = true;
            // Removing before adding keeps a single wheel-focus handler on the panel however many
            // times Render runs.
            panel.MouseEnter -= FocusPanelDefectosForWheel;
            panel.MouseEnter += FocusPanelDefectosForWheel;
            int clientW = panel.ClientSize.Width;
            int spacing = cfg.Spacing;

            bool inspMode = (Program.inspeccion ?? "").Trim().Equals("SI", StringComparison.OrdinalIgnoreCase);
            bool isWindowSizeMode = (Program.windowsize ?? "").Trim().Equals("SI", StringComparison.OrdinalIgnoreCase);
            int itemsPerRow;

            if (inspMode && isWindowSizeMode)
                itemsPerRow = 3; // Fuerza 3 columnas
            else if (inspMode)
                itemsPerRow = cfg.ButtonsPerRowInspeccion ?? 6;
            else
                itemsPerRow = cfg.ButtonsPerRowNormal ?? 3;
            // Room for a vertical scroll bar plus 4 px is always reserved, so the buttons fit
            // whether or not the bar appears. Usable width never drops below 80.
            int scrollBarWidth = SystemInformation.VerticalScrollBarWidth + 4;
            int usableW = Math.Max(80, clientW -
                                       panel.Padding.Left - panel.Padding.Right -
                                       0 -
                                       scrollBarWidth);

            // Example: client width 500, padding 10 per side and a 17 px scroll bar give
            // 500-20-21=459 usable; with 4 per row and spacing 15, (459-45)/4=103 px. A computed
            // width is never under 60, and FixedButtonWidth replaces it entirely.
            int btnW = cfg.FixedButtonWidth ?? Math.Max(60, (usableW - spacing * (itemsPerRow - 1)) / Math.Max(1, itemsPerRow));
            int btnH = cfg.ButtonHeight;

            string descripcion = Program.descripcion;

            // esModelo is decided here, before any button exists, and every click handler reads
            // this single value.
            if ((Program.inspeccion ?? "").Equals("SI", StringComparison.OrdinalIgnoreCase) && cfg.Numimg != null && cfg.Numimg.Rows.Count > 0 && !string.IsNullOrWhiteSpace(descripcion))
            {
                foreach (DataRow row in cfg.Numimg.Rows)
                {
                    string num = Convert.ToString(row["NumParteClave"]);
                    if (!string.IsNullOrEmpty(num) && descripcion.IndexOf(num, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        esModelo = true;
                        break;
                    }
                }
            }

            int index = 0; // para layout
            int contadorDefecto = 1;

            foreach (DataRow row in dtDefectos.Rows)
            {
                string nombreDefecto = Convert.ToString(row["NombreDefecto"]) ?? "";
                string nombreSolo = nombreDefecto.Trim();
                // Numbers follow row position and count skipped rows too, so a button's number and
                // map key match its row in the table.
                int numeroDefecto = contadorDefecto;

                bool esDanoConParentesis = nombreSolo.StartsWith("Daño (", StringComparison.OrdinalIgnoreCase)
                                        && nombreSolo.EndsWith(")");
                // In inspection of a non-model part, names shaped like "Daño (...)" get no button
                // but still use up a number. For example, rows A, "Daño (x)", B show as 1 and 3.
                if (((Program.inspeccion ?? "").Equals("SI", StringComparison.OrdinalIgnoreCase)
                      && !esModelo)
                    && esDanoConParentesis)
                {
                    contadorDefecto++;
                    continue;
                }

                // Crea botón
                Button btn = new Button
                {
                    Text = nombreSolo,
                    Tag = numeroDefecto,                    // mantiene nº original
                    Width = btnW,
                    Height = btnH,
                    FlatStyle = FlatStyle.Flat,
                    BackColor = (nombreSolo.IndexOf("Retrabajo", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                 nombreSolo.IndexOf("Pulido", StringComparison.OrdinalIgnoreCase) >= 0)
                                 ? Color.Orange : Color.FromArgb(30, 144, 255),
                    ForeColor = Color.White,
                    Font = new Font("Arial", 10, FontStyle.Bold),
                    Padding = new Padding(5)
                };
                btn.FlatAppearance.BorderSize = 0;

               
                // The custom paint draws the number and the fitted name over the whole button
                // face.
                btn.Paint += (s, e) =>
                {
                    PaintDefectoButton(btn, e, nombreSolo, numeroDefecto);
                };
                // Wheel events on a button scroll the parent panel.
                btn.MouseWheel += (s, e) =>
                {
                    ScrollPanelDefectosWithWheel(cfg.PanelDefectos, e);
                };

                // ---- Efectos al poner el mouse encima
                btn.MouseEnter += (s, e) =>
                {
                    // Focusing the panel on hover lets the wheel reach it. MouseLeave undoes the
                    // hover colors by recomputing the same orange or blue rule used at creation.
                    cfg.PanelDefectos.Focus();
                    // Cambio de color temporal al pasar el mouse
                    btn.BackColor = Color.FromArgb(70, 130, 180); // SteelBlue claro
                    btn.ForeColor = Color.Yellow; // Cambia color del texto
                };

                btn.MouseLeave += (s, e) =>
                {
                    // Restaurar color original
                    btn.BackColor = (nombreSolo.IndexOf("Retrabajo", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                     nombreSolo.IndexOf("Pulido", StringComparison.OrdinalIgnoreCase) >= 0)
                                     ? Color.Orange : Color.FromArgb(30, 144, 255);

                    btn.ForeColor = Color.White;
                };


                // Guarda en mapa si existe
                if (cfg.MapaDefectos != null) cfg.MapaDefectos[numeroDefecto] = nombreDefecto;

                // Handler de click
                btn.Click += async (s, e) =>
                {
                    // Caso 1: es modelo e inspección && el botón es "Daño" -> resalta la Zona (si hay FormZona o delegate)
                    if ((Program.inspeccion ?? "").Equals("SI", StringComparison.OrdinalIgnoreCase) && esModelo && nombreSolo.Equals("Daño", StringComparison.OrdinalIgnoreCase))
                    {
                        // FormZona takes priority over MostrarSeleccionZona. With neither set,
                        // only the callback and Next run.
                        if (cfg.FormZona != null)
                        {
                            // Three cycles of 100 ms at half opacity and 100 ms opaque run off the
                            // UI thread, with each change marshalled through Invoke. Awaiting
                            // holds back OnDefectoSeleccionado and Next until the flashing ends,
                            // about 600 ms.
                            await Task.Run(() =>
                            {
                                for (int i = 0; i < 3; i++)
                                {
                                    cfg.FormZona.Invoke((MethodInvoker)(() => cfg.FormZona.Opacity = 0.5));
                                    System.Threading.Thread.Sleep(100);
                                    cfg.FormZona.Invoke((MethodInvoker)(() => cfg.FormZona.Opacity = 1));
                                    System.Threading.Thread.Sleep(100);
                                }
                            });
                        }
                        else if (cfg.MostrarSeleccionZona != null)
                        {
                            cfg.MostrarSeleccionZona(btn, cfg.TxtCodigo, cfg.MapaDefectos);
                        }
                        // Notificación opcional
                        cfg.OnDefectoSeleccionado?.Invoke(nombreSolo);

                        // Navegación opcional (p.ej. Show_Button_Imagen_Boton)
                        cfg.Next?.Invoke();
                        return;
                    }

                    // Caso 2: resto -> insertar en DB (si está habilitado) y poner en TxtCodigo.Text
                    if (cfg.TxtCodigo != null) cfg.TxtCodigo.Text = nombreSolo;

                    // Serial, date and time are read when the button is clicked, not when it was
                    // rendered.
                    string numSerie = Program.descripcion;
                    string fecha = DateTime.Now.ToString("yyyy-MM-dd");
                    string hora = DateTime.Now.ToString("HH:mm:ss");

                    if (cfg.InsertOnClick)
                    {
                        try
                        {
                            // A database failure is reported to the operator; the callback and
                            // navigation still run.
                            await InsertarProcesadaDefectosAsync(numSerie, fecha, hora, nombreSolo);
                        }
                        catch (Exception ex)
                        {
                            // si falla DB, se continúa igual
                            MessageBox.Show("No se pudo registrar el defecto: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }

                    // Notificación opcional
                    cfg.OnDefectoSeleccionado?.Invoke(nombreSolo);

                    // Navegación opcional (p.ej. Show_Button_Imagen_Boton)
                    cfg.Next?.Invoke();

                    // Devuelve el foco al campo de código
                    if (cfg.TxtCodigo != null) cfg.TxtCodigo.Focus();
                };

                // Position counts only created buttons. For example, index 5 with 4 per row, width
                // 103, height 60, spacing 15 and padding 10 lands at column 1, row 1, point (128,
                // 85).
                int posX = cfg.PanelDefectos.Padding.Left + (index % itemsPerRow) * (btnW + spacing);
                int posY = cfg.PanelDefectos.Padding.Top + (index / itemsPerRow) * (btnH + spacing);

                btn.Location = new Point(posX, posY);
                cfg.PanelDefectos.Controls.Add(btn);

                index++;
                contadorDefecto++;
            }

            // Example: 9 buttons at 4 per row give 3 rows; with padding 10, height 60 and spacing
            // 15 the height is 20+180+30=230.
            int rows = (int)Math.Ceiling(index / (double)Math.Max(1, itemsPerRow));
            int desiredHeight = cfg.PanelDefectos.Padding.Top +
                                cfg.PanelDefectos.Padding.Bottom +
                                rows * btnH + Math.Max(0, rows - 1) * spacing;

            // A width of 0 asks only for vertical scrolling.
            cfg.PanelDefectos.AutoScrollMinSize = cfg.PanelDefectos.AutoScroll
                ? new Size(0, desiredHeight)
                : Size.Empty;

        }
        finally
        {
            cfg.PanelDefectos.ResumeLayout();
        }
    }
    /// <summary>
    /// Replaces the default rendering: it fills the background, puts a small row number in the
    /// top-left corner, then centers and wraps the name in the remaining area.
    /// </summary>
    private static void PaintDefectoButton(Button btn, PaintEventArgs e, string nombreDefecto, int numero)
    {
        e.Graphics.Clear(btn.BackColor);

        // Número arriba a la izquierda (discreto)
        using (Font numberFont = new Font(btn.Font.FontFamily, 8, FontStyle.Bold))
        {
            TextRenderer.DrawText(
                e.Graphics,
                numero.ToString(),
                numberFont,
                new Rectangle(5, 3, 28, 16),
                Color.White,
                TextFormatFlags.NoPrefix
            );
        }

        // The name area starts below the number line and keeps 8 px on each side and 4 px at the
        // bottom.
        Rectangle textBounds = new Rectangle(
            8,
            16,
            btn.ClientSize.Width - 16,
            btn.ClientSize.Height - 20
        );

        // The returned font belongs to the caller and is disposed after drawing.
        using (Font bestFont = CreateFitFont(e.Graphics, btn.Font, nombreDefecto, textBounds))
        {
            TextRenderer.DrawText(
                e.Graphics,
                nombreDefecto ?? "",
                bestFont,
                textBounds,
                btn.ForeColor,
                TextFormatFlags.HorizontalCenter |
                TextFormatFlags.NoPrefix |
                TextFormatFlags.VerticalCenter |
                TextFormatFlags.WordBreak
            );
        }
    }

    /// <summary>
    /// Tries sizes from the base size down to 6.5 in steps of 0.5, wrapping at the bounds width. It
    /// returns the first font whose wrapped height fits and whose width exceeds the bounds by at
    /// most 6 px; a base size of 10 gives up to 8 tries. If none fits, a 6.5 font is returned
    /// anyway.
    /// </summary>
    private static Font CreateFitFont(Graphics g, Font baseFont, string text, Rectangle bounds)
    {
        string value = text ?? "";

        for (float size = baseFont.Size; size >= 6.5f; size -= 0.5f)
        {
            Font candidate = new Font(baseFont.FontFamily, size, baseFont.Style);

            Size measured = TextRenderer.MeasureText(
                g,
                value,
                candidate,
                new Size(bounds.Width, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak
            );

            if (measured.Height <= bounds.Height && measured.Width <= bounds.Width + 6)
                return candidate;

            // Rejected candidates are disposed here; only the returned font leaves the method.
            candidate.Dispose();
        }

        return new Font(baseFont.FontFamily, 6.5f, baseFont.Style);
    }
    /// <summary>
    /// Gives the panel focus on mouse entry, when it can take focus, so that it receives wheel
    /// input.
    /// </summary>
    private static void FocusPanelDefectosForWheel(object sender, EventArgs e)
    {
        Panel panel = sender as Panel;
        if (panel != null && panel.CanFocus)
            panel.Focus();
    }
    /// <summary>
    /// Does nothing when the panel does not auto-scroll.
    /// </summary>
    private static void ScrollPanelDefectosWithWheel(Panel panel, MouseEventArgs e)
    {
        if (panel == null || !panel.AutoScroll)
            return;

        // Delta is positive when the wheel turns away from the user, so subtracting it scrolls up;
        // for example, value 300 and delta 120 give 180. The result is clamped to 0..Maximum and
        // set as a positive position, as AutoScrollPosition expects.
        int newY = Math.Max(
            0,
            Math.Min(
                panel.VerticalScroll.Maximum,
                panel.VerticalScroll.Value - e.Delta
            )
        );

        panel.AutoScrollPosition = new Point(0, newY);
    }
}
