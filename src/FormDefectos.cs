/*
 * Builds a two-layer borderless pop-up for picking a defect and places it over a caller's form.
 * The constructor first builds the window tree with CrearVentanaEstilo and then hands the
 * scrolling panel to DefectosLoader through the config, so that order must hold. A 710×610 white
 * form sits behind a 700×600 dark form that it owns, and the white form shows as a 5-pixel frame.
 * Mostrar and Ocultar show and hide the two forms as a pair.
 */
using System.Drawing;
using System.Windows.Forms;

namespace BelreVex
{
    public class FormDefectos : Form
    {
        private Panel panelDefectos;
        private DefectosConfig cfg;
        /// <summary>
        /// White backing form, 10 pixels larger each way than the inner one, so it frames it.
        /// </summary>
        private Form bordeFormulario;
        /// <summary>
        /// Holds all visible content; owned by bordeFormulario so it stays above the frame.
        /// </summary>
        private Form ventanaInterna;

        public FormDefectos(DefectosConfig config)
        {
            cfg = config;
            CrearVentanaEstilo();
            CargarPanelDefectos();
        }

        private void CrearVentanaEstilo()
        {
            bordeFormulario = new Form
            {
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.None,
                BackColor = Color.White,
                Size = new Size(710, 610),
                TopMost = true
            };

            ventanaInterna = new Form
            {
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.None,
                BackColor = Color.FromArgb(60, 60, 60),
                Size = new Size(700, 600),
                TopMost = true,
                Owner = bordeFormulario
            };

            Panel titleBar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 50,
                BackColor = Color.SteelBlue
            };

            Label lblTitulo = new Label
            {
                Text = "SELECCIÓN DE DEFECTO",
                Dock = DockStyle.Fill,
                ForeColor = Color.White,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Arial", 16, FontStyle.Bold)
            };
            titleBar.Controls.Add(lblTitulo);

            Label lblSubtitulo = new Label
            {
                Text = "Elija el defecto detectado",
                Dock = DockStyle.Top,
                Height = 38,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Arial", 12, FontStyle.Bold),
                ForeColor = Color.White
            };

            Panel mainPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(60, 60, 60),
                Padding = new Padding(14)
            };

            // Target for the defect buttons; AutoScroll lets a long list scroll inside the fixed
            // window.
            panelDefectos = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(50, 50, 50),
                AutoScroll = true
            };

            // Docked controls added later are laid out first, so titleBar is placed at the very
            // top, the subtitle under it, and mainPanel fills what is left.
            mainPanel.Controls.Add(panelDefectos);
            ventanaInterna.Controls.Add(mainPanel);
            ventanaInterna.Controls.Add(lblSubtitulo);
            ventanaInterna.Controls.Add(titleBar);
        }

        private void CargarPanelDefectos()
        {
            // Stores the panel in the shared config before Render, which reads it from there;
            // panelDefectos must already exist.
            cfg.PanelDefectos = panelDefectos;
            DefectosLoader.Render(cfg);
        }

        public void Mostrar(Form parent)
        {
            PosicionarSobre(parent);
            // The frame is shown before the inner form so the inner form ends up on top and takes
            // focus.
            bordeFormulario.Show();
            ventanaInterna.Show();
            ventanaInterna.BringToFront();
            ventanaInterna.Focus();
        }

        public void PosicionarSobre(Form parent)
        {
            // With no parent the forms keep their CenterScreen placement.
            if (parent == null) return;
            Point abs = parent.PointToScreen(Point.Empty);
            // Centers the inner form on the parent's screen rectangle; e.g. parent at screen
            // (100,100) sized 900×800 gives x = 100 + (900−700)/2 = 200, y = 200, and the frame
            // goes to (195,195).
            int x = abs.X + (parent.Width - ventanaInterna.Width) / 2;
            int y = abs.Y + (parent.Height - ventanaInterna.Height) / 2;

            bordeFormulario.Location = new Point(x - 5, y - 5);
            ventanaInterna.Location = new Point(x, y);
        }

        public void Ocultar()
        {
            ventanaInterna.Hide();
            bordeFormulario.Hide();
        }
    }
}
