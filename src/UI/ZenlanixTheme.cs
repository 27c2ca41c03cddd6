using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace BelreVex.UI
{
    /// <summary>
    /// Tema oscuro de la aplicación. La paleta es ZenlanixColors (los C_* la leen en cada acceso).
    /// Apply recolorea un árbol de controles; InstallGlobal lo aplica a cada formulario que se abra.
    /// Un control (o un ancestro) con "FS_NO_THEME" en Tag queda fuera del recoloreo.
    /// Solo se cambian los colores "de sistema" (claros/grises en fondo, oscuros/grises en texto):
    /// los colores de estado que pone el código (rojo, verde, naranja…) se respetan.
    /// </summary>
    public static class ZenlanixTheme
    {
        public static Color C_FormBg => ZenlanixColors.APP_BG;
        public static Color C_PanelBg => ZenlanixColors.PANEL_BG;
        public static Color C_PanelRaised => ZenlanixColors.PANEL_RAISED;
        public static Color C_HeaderBlue => ZenlanixColors.HEADER;
        public static Color C_InputBg => ZenlanixColors.INPUT_BG;
        public static Color C_InputBg2 => ZenlanixColors.INPUT_BG_ALT;
        public static Color C_GridLine => ZenlanixColors.GRID_LINE;
        public static Color C_SelectBg => ZenlanixColors.SELECT_BG;
        public static Color C_Text => ZenlanixColors.TEXT;
        public static Color C_TextMuted => ZenlanixColors.TEXT_MUTED;
        public static Color C_TextStrong => ZenlanixColors.WHITE;

        private const string NO_THEME = "FS_NO_THEME";

        /// <summary>Formularios ya tematizados (por Apply o por el hook global); débil para no retenerlos.</summary>
        private static readonly ConditionalWeakTable<Form, object> _themedForms = new ConditionalWeakTable<Form, object>();
        /// <summary>Controles cuyo ControlAdded ya tematiza a los hijos que se agreguen después.</summary>
        private static readonly ConditionalWeakTable<Control, object> _hooked = new ConditionalWeakTable<Control, object>();
        private static bool _installed;

        /// <summary>
        /// Instala el tema para toda la aplicación: en cada Idle se tematiza todo formulario abierto que
        /// aún no lo esté, y los controles que se le agreguen después.
        /// </summary>
        public static void InstallGlobal()
        {
            if (_installed) return;
            _installed = true;
            Application.Idle += (s, e) =>
            {
                var forms = new List<Form>();
                foreach (Form f in Application.OpenForms) forms.Add(f);
                foreach (Form f in forms)
                {
                    if (f.IsDisposed || _themedForms.TryGetValue(f, out _)) continue;
                    Apply(f);
                }
            };
        }

        public static void Apply(Control root)
        {
            if (root == null || IsExcluded(root)) return;
            if (root is Form form && !_themedForms.TryGetValue(form, out _))
                _themedForms.Add(form, null);
            ApplyTree(root);
        }

        private static void OnControlAdded(object sender, ControlEventArgs e)
        {
            if (e.Control == null || IsExcluded(e.Control)) return;
            ApplyTree(e.Control);
        }

        private static void ApplyTree(Control c)
        {
            if (c.Tag != null && c.Tag.ToString().IndexOf(NO_THEME, StringComparison.OrdinalIgnoreCase) >= 0) return;
            ApplyOne(c);
            if (!_hooked.TryGetValue(c, out _))
            {
                _hooked.Add(c, null);
                c.ControlAdded += OnControlAdded;
            }
            foreach (Control child in c.Controls)
                ApplyTree(child);
        }

        private static void ApplyOne(Control c)
        {
            if (c is Form)
                SetBack(c, C_FormBg);
            else if (c is TextBoxBase || c is ComboBox || c is ListBox || c is NumericUpDown || c is ListView)
                SetBack(c, C_InputBg);
            else if (c is Button)
                SetBack(c, ZenlanixColors.HEADER_MID);
            else if (c is ToolStrip)
                SetBack(c, C_HeaderBlue);
            else if (c is Panel || c is GroupBox || c is TabPage || c is SplitContainer || c is UserControl)
                SetBack(c, C_PanelBg);
            else if (c is DataGridView grid)
                ApplyGrid(grid);

            if (IsSystemFore(c.ForeColor))
                c.ForeColor = C_Text;
        }

        private static void ApplyGrid(DataGridView grid)
        {
            // A grid that sets its own text colour (JphPanelControl) keeps its own cell styles.
            if (!IsSystemBack(grid.BackgroundColor) || !IsSystemFore(grid.DefaultCellStyle.ForeColor)) return;
            grid.BackgroundColor = ZenlanixColors.GRID_BG;
            grid.GridColor = C_GridLine;
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersDefaultCellStyle.BackColor = C_HeaderBlue;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = C_TextStrong;
            grid.RowHeadersDefaultCellStyle.BackColor = C_HeaderBlue;
            grid.RowHeadersDefaultCellStyle.ForeColor = C_TextStrong;
            grid.DefaultCellStyle.BackColor = C_InputBg;
            grid.DefaultCellStyle.ForeColor = C_Text;
            grid.DefaultCellStyle.SelectionBackColor = C_SelectBg;
            grid.DefaultCellStyle.SelectionForeColor = C_TextStrong;
            grid.AlternatingRowsDefaultCellStyle.BackColor = C_InputBg2;
        }

        private static void SetBack(Control c, Color color)
        {
            if (IsSystemBack(c.BackColor)) c.BackColor = color;
        }

        /// <summary>Fondo claro y casi gris (Control, Window, White…): lo que el tema oscurece.</summary>
        private static bool IsSystemBack(Color color)
        {
            return color.A > 0 && Chroma(color) < 0.12f && color.GetBrightness() > 0.6f;
        }

        /// <summary>Texto oscuro y casi gris (ControlText, Black…): ilegible sobre fondo oscuro.</summary>
        private static bool IsSystemFore(Color color)
        {
            return color.A > 0 && Chroma(color) < 0.12f && color.GetBrightness() < 0.5f;
        }

        /// <summary>Cuánto color tiene (0 = gris puro); el beige de sistema de Mono queda en 0.08.</summary>
        private static float Chroma(Color c)
        {
            return (Math.Max(c.R, Math.Max(c.G, c.B)) - Math.Min(c.R, Math.Min(c.G, c.B))) / 255f;
        }

        private static bool IsExcluded(Control c)
        {
            for (Control x = c; x != null; x = x.Parent)
                if (x.Tag != null && x.Tag.ToString().IndexOf(NO_THEME, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            return false;
        }
    }
}
