/*
 * The constructor builds every control in code at fixed positions and wires each button to a
 * handler. The printer list is loaded once through ZenlanixRenderPipeline when the form loads, and
 * again from Refrescar, with the query running on a worker thread. The printer actions read the
 * name selected in the combo box and hand the work to PrinterAdminTools. The name preset buttons
 * only fill in the new-name text box. The elevated actions only send a request, so the form tells
 * the user to refresh afterwards. Exceptions from the admin helpers are caught and shown in
 * message boxes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using BelreVex.Classes_Modelo_labels;

namespace BelreVex.Forms
{
    // *******************************************************************************
    // * Clase: FrmConfiguracionImpresora
    // *******************************************************************************
    /// <summary>
    /// Herramienta de diagnostico de impresora. Permite listar las impresoras,
    /// mandar una etiqueta de prueba a la impresora seleccionada, renombrarla,
    /// abrir sus preferencias/propiedades con permisos de administrador e instalar
    /// el servicio FixSpooler.
    /// </summary>
    public class FrmConfiguracionImpresora : Form
    {
        /// <summary>
        /// Holds printer names as strings; while loading it holds only a placeholder item and is
        /// disabled.
        /// </summary>
        private readonly ComboBox cboImpresoras;
        /// <summary>
        /// Target name for Renombrar, filled in with PRINTERWO; the preset buttons overwrite it.
        /// </summary>
        private readonly TextBox txtNuevoNombre;

        public FrmConfiguracionImpresora()
        {
            this.Text = "Configuracion de impresora";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(560, 620);
            this.MinimumSize = new Size(560, 620);
            this.BackColor = Color.FromArgb(45, 45, 45);
            this.ForeColor = Color.White;
            this.Font = new Font("Segoe UI", 10f);

            var title = CrearLabel("Configuracion de impresora", 24, 18, 620, 34, 18f, FontStyle.Bold);
            this.Controls.Add(title);

            this.Controls.Add(CrearLabel("Impresora", 24, 72, 260, 24, 11f, FontStyle.Bold));
            // DropDownList allows only listed names to be picked, with no free typing.
            cboImpresoras = new ComboBox
            {
                Location = new Point(24, 100),
                Size = new Size(488, 28),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // The argument is always the current selection, so SeleccionarImpresora finds it
            // already selected and does not set it again.
            cboImpresoras.SelectedIndexChanged += (s, e) => SeleccionarImpresora(cboImpresoras.SelectedItem as string);
            this.Controls.Add(cboImpresoras);

            this.Controls.Add(CrearLabel("Nombre nuevo", 24, 142, 260, 24, 11f, FontStyle.Bold));
            txtNuevoNombre = new TextBox
            {
                Location = new Point(24, 170),
                Size = new Size(488, 28),
                Text = "PRINTERWO"
            };
            this.Controls.Add(txtNuevoNombre);

            var btnPrinterwo = CrearBoton("PRINTERWO", 24, 210, 235, 38);
            // The preset buttons only change the text; nothing is renamed until Renombrar is
            // clicked.
            btnPrinterwo.Click += (s, e) => txtNuevoNombre.Text = "PRINTERWO";
            this.Controls.Add(btnPrinterwo);

            var btnPrintersingle = CrearBoton("PRINTERSINGLE", 277, 210, 235, 38);
            btnPrintersingle.Click += (s, e) => txtNuevoNombre.Text = "PRINTERSINGLE";
            this.Controls.Add(btnPrintersingle);

            var btnPrintersingle1 = CrearBoton("PRINTERSINGLE1", 24, 256, 152, 38);
            btnPrintersingle1.Click += (s, e) => txtNuevoNombre.Text = "PRINTERSINGLE1";
            this.Controls.Add(btnPrintersingle1);

            var btnPrintersingle2 = CrearBoton("PRINTERSINGLE2", 192, 256, 152, 38);
            btnPrintersingle2.Click += (s, e) => txtNuevoNombre.Text = "PRINTERSINGLE2";
            this.Controls.Add(btnPrintersingle2);

            var btnPrintersingle3 = CrearBoton("PRINTERSINGLE3", 360, 256, 152, 38);
            btnPrintersingle3.Click += (s, e) => txtNuevoNombre.Text = "PRINTERSINGLE3";
            this.Controls.Add(btnPrintersingle3);

            var btnPreferencias = CrearBoton("Preferencias Zebra (Admin)", 24, 314, 488, 44);
            btnPreferencias.BackColor = Color.FromArgb(255, 193, 7);
            btnPreferencias.ForeColor = Color.FromArgb(35, 35, 35);
            btnPreferencias.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            btnPreferencias.Click += btnPreferencias_Click;
            this.Controls.Add(btnPreferencias);

            var btnPropiedades = CrearBoton("Generales / Avanzado (Admin)", 24, 374, 235, 40);
            btnPropiedades.Click += btnPropiedades_Click;
            this.Controls.Add(btnPropiedades);

            var btnPrueba = CrearBoton("Imprimir etiqueta prueba", 277, 374, 235, 40);
            btnPrueba.BackColor = Color.FromArgb(46, 125, 50);
            btnPrueba.Click += btnPrueba_Click;
            this.Controls.Add(btnPrueba);

            var btnFixSpooler = CrearBoton("Instalar servicio FixSpooler (Admin)", 24, 430, 235, 40);
            btnFixSpooler.Click += btnCrearFixSpooler_Click;
            this.Controls.Add(btnFixSpooler);

            var btnRenombrar = CrearBoton("Renombrar impresora (Admin)", 277, 430, 235, 40);
            btnRenombrar.Click += btnRenombrar_Click;
            this.Controls.Add(btnRenombrar);

            var btnRefrescar = CrearBoton("Refrescar", 277, 486, 112, 40);
            // Refresh re-runs the same loader, which disables the combo while it works.
            btnRefrescar.Click += async (s, e) => await CargarImpresorasAsync();
            this.Controls.Add(btnRefrescar);

            var btnCerrar = CrearBoton("Cerrar", 400, 486, 112, 40);
            btnCerrar.Click += (s, e) => Close();
            this.Controls.Add(btnCerrar);

            BelreVex.UI.ZenlanixRenderPipeline.PrepareStartup(this, false);
            // The loader is handed to RunAfterFirstPaintAsync as a delegate rather than awaited in
            // the Load handler.
            Load += (s, e) => BelreVex.UI.ZenlanixRenderPipeline
                .RunAfterFirstPaintAsync(this, CargarImpresorasAsync);
        }

        private async Task CargarImpresorasAsync()
        {
            // The current selection is remembered so a refresh keeps it if that printer is still
            // listed.
            var actual = cboImpresoras.SelectedItem as string;
            cboImpresoras.Enabled = false;
            cboImpresoras.Items.Clear();
            cboImpresoras.Items.Add("Cargando impresoras...");
            cboImpresoras.SelectedIndex = 0;

            // ToArray forces the enumeration inside Task.Run, so the UI thread does not run the
            // query.
            var impresoras = await Task.Run(() => PrinterAdminTools.ObtenerImpresorasActivas().ToArray());
            // The form can be closed while the query runs; the continuation resumes on the UI
            // thread and must not touch disposed controls.
            if (IsDisposed) return;

            cboImpresoras.Items.Clear();
            cboImpresoras.Items.AddRange(impresoras);

            // The previous printer is restored if it is still present, otherwise the first one is
            // selected; with no printers the combo is left empty with no selection.
            if (!string.IsNullOrWhiteSpace(actual) && cboImpresoras.Items.Contains(actual))
                cboImpresoras.SelectedItem = actual;
            else if (cboImpresoras.Items.Count > 0)
                cboImpresoras.SelectedIndex = 0;

            cboImpresoras.Enabled = true;
        }

        private void SeleccionarImpresora(string printerName)
        {
            // Null or blank names are ignored.
            if (string.IsNullOrWhiteSpace(printerName)) return;
            // Set only when the name differs and exists, which avoids raising SelectedIndexChanged
            // again for the same item.
            if (cboImpresoras.SelectedItem as string != printerName && cboImpresoras.Items.Contains(printerName))
                cboImpresoras.SelectedItem = printerName;
        }

        private void btnPrueba_Click(object sender, EventArgs e)
        {
            var printerName = cboImpresoras.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(printerName))
            {
                MessageBox.Show("Selecciona una impresora.", "Impresora", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            var confirm = MessageBox.Show(
                "Se mandara una etiqueta de prueba a:\n\n" + printerName,
                "Etiqueta prueba",
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Information);
            // Cancel returns before anything is sent to the printer.
            if (confirm != DialogResult.OK) return;

            string diagnostico;
            // Returns success and fills diagnostico, which is shown only on failure.
            if (PrinterAdminTools.ImprimirEtiquetaPrueba(printerName, out diagnostico))
                MessageBox.Show("Etiqueta de prueba enviada a " + printerName + ".", "Etiqueta prueba", MessageBoxButtons.OK, MessageBoxIcon.Information);
            else
                MessageBox.Show("No se pudo imprimir la etiqueta de prueba.\n\n" + diagnostico, "Etiqueta prueba", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private void btnRenombrar_Click(object sender, EventArgs e)
        {
            string selected = cboImpresoras.SelectedItem as string;
            // Trimmed so surrounding spaces are not part of the name; a blank result is rejected
            // next.
            string newName = txtNuevoNombre.Text.Trim();
            if (string.IsNullOrWhiteSpace(selected) || string.IsNullOrWhiteSpace(newName))
            {
                MessageBox.Show("Selecciona impresora y nombre nuevo.", "Impresora", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Only other printers are checked, so keeping the same name is not reported as a
            // duplicate.
            if (PrinterAdminTools.ExisteOtraImpresoraConNombre(newName, selected))
            {
                MessageBox.Show(
                    "Ya existe otra impresora con el nombre '" + newName + "'.\n\nElige otro nombre o renombra primero la impresora existente.",
                    "Impresora duplicada",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            var confirm = MessageBox.Show(
                "Windows pedira permisos de administrador para renombrar la impresora.\n\n" + selected + " -> " + newName,
                "Confirmar",
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Warning);
            if (confirm != DialogResult.OK) return;

            try
            {
                // The rename runs after the elevation prompt, so the list is not refreshed here.
                PrinterAdminTools.RenombrarImpresoraConAdmin(selected, newName);
                MessageBox.Show("Se envio la solicitud. Refresca la lista despues de aceptar permisos.", "Impresora", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo solicitar permisos de administrador.\n\n" + ex.Message, "Impresora", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void btnPropiedades_Click(object sender, EventArgs e)
        {
            // Unlike Renombrar, there is no empty check; the selection is passed on as it is, even
            // when null.
            string selected = cboImpresoras.SelectedItem as string;
            try
            {
                PrinterAdminTools.AbrirPropiedadesImpresoraConAdmin(selected);
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo abrir propiedades con admin.\n\n" + ex.Message, "Impresora", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void btnPreferencias_Click(object sender, EventArgs e)
        {
            string selected = cboImpresoras.SelectedItem as string;
            try
            {
                PrinterAdminTools.AbrirPreferenciasImpresoraConAdmin(selected);
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo abrir preferencias con admin.\n\n" + ex.Message, "Impresora", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void btnCrearFixSpooler_Click(object sender, EventArgs e)
        {
            // Cancel returns before the elevation request is made.
            var confirm = MessageBox.Show(
                "Se instalara/actualizara el servicio FixSpooler como LocalSystem.\n\nWindows pedira permisos de administrador una sola vez.",
                "FixSpooler",
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Warning);
            if (confirm != DialogResult.OK) return;

            try
            {
                PrinterAdminTools.InstalarFixSpoolerServiceConAdmin();
                MessageBox.Show("Solicitud enviada. Acepta permisos de administrador para instalar el servicio FixSpooler.", "FixSpooler", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo instalar el servicio FixSpooler.\n\n" + ex.Message, "FixSpooler", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// All labels are white Segoe UI; size and style come from the caller.
        /// </summary>
        private static Label CrearLabel(string text, int x, int y, int w, int h, float size, FontStyle style)
        {
            return new Label
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(w, h),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", size, style)
            };
        }

        /// <summary>
        /// Shared flat style; callers override BackColor, ForeColor or Font for the highlighted
        /// buttons.
        /// </summary>
        private static Button CrearBoton(string text, int x, int y, int w, int h)
        {
            var btn = new Button
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(w, h),
                BackColor = Color.SteelBlue,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            // The border and the hover and pressed shades are variants of the steel-blue base
            // colour.
            btn.FlatAppearance.BorderColor = Color.FromArgb(75, 112, 150);
            btn.FlatAppearance.BorderSize = 1;
            btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(70, 130, 180);
            btn.FlatAppearance.MouseDownBackColor = Color.FromArgb(32, 72, 105);
            return btn;
        }
    }
}
