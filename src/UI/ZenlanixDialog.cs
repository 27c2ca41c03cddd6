using System;
using System.Drawing;
using System.Windows.Forms;

namespace BelreVex.UI
{
    /// <summary>
    /// Diálogos modales con la paleta del tema (ZenlanixColors): aviso, confirmación y contraseña.
    /// </summary>
    public static class ZenlanixDialog
    {
        /// <summary>Aviso con un solo botón "Aceptar".</summary>
        public static DialogResult ShowInformation(IWin32Window owner, string title, string message)
        {
            using (Form dlg = Build(title, message, "Aceptar", null, null))
                return dlg.ShowDialog(owner);
        }

        /// <summary>Pregunta con acceptText / "Cancelar"; true solo si se acepta.</summary>
        public static bool Confirm(IWin32Window owner, string title, string message, string acceptText)
        {
            using (Form dlg = Build(title, message, acceptText, "Cancelar", null))
                return dlg.ShowDialog(owner) == DialogResult.OK;
        }

        /// <summary>Pide una contraseña; false si se cancela (password queda vacío).</summary>
        public static bool TryPromptPassword(IWin32Window owner, string title, string message, out string password)
        {
            TextBox txt = new TextBox
            {
                UseSystemPasswordChar = true,
                BackColor = ZenlanixColors.INPUT_BG,
                ForeColor = ZenlanixColors.WHITE,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 12f)
            };
            using (Form dlg = Build(title, message, "Aceptar", "Cancelar", txt))
            {
                dlg.Shown += (s, e) => txt.Focus();
                bool ok = dlg.ShowDialog(owner) == DialogResult.OK;
                password = ok ? txt.Text : string.Empty;
                return ok;
            }
        }

        private static Form Build(string title, string message, string acceptText, string cancelText, TextBox input)
        {
            Form dlg = new Form
            {
                Text = title ?? "",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
                BackColor = ZenlanixColors.APP_BG,
                ForeColor = ZenlanixColors.TEXT,
                ClientSize = new Size(480, input == null ? 210 : 250),
                Font = new Font("Segoe UI", 10f)
            };

            Label lblTitle = new Label
            {
                Text = title ?? "",
                Dock = DockStyle.Top,
                Height = 44,
                Padding = new Padding(14, 0, 14, 0),
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = ZenlanixColors.HEADER,
                ForeColor = ZenlanixColors.WHITE,
                Font = new Font("Segoe UI", 12f, FontStyle.Bold)
            };
            Label lblMsg = new Label
            {
                Text = message ?? "",
                Location = new Point(16, 56),
                Size = new Size(448, input == null ? 90 : 80),
                ForeColor = ZenlanixColors.TEXT
            };
            dlg.Controls.Add(lblMsg);
            dlg.Controls.Add(lblTitle);

            if (input != null)
            {
                input.Location = new Point(16, 142);
                input.Width = 448;
                dlg.Controls.Add(input);
            }

            int right = dlg.ClientSize.Width - 16;
            int top = dlg.ClientSize.Height - 52;
            Button btnOk = MakeButton(acceptText, ZenlanixColors.HEADER_MID, DialogResult.OK);
            dlg.AcceptButton = btnOk;
            if (cancelText != null)
            {
                Button btnCancel = MakeButton(cancelText, ZenlanixColors.PANEL_RAISED, DialogResult.Cancel);
                btnCancel.Location = new Point(right - btnCancel.Width, top);
                btnOk.Location = new Point(btnCancel.Left - 10 - btnOk.Width, top);
                dlg.CancelButton = btnCancel;
                dlg.Controls.Add(btnCancel);
            }
            else
            {
                btnOk.Location = new Point(right - btnOk.Width, top);
                dlg.CancelButton = btnOk;
            }
            dlg.Controls.Add(btnOk);
            return dlg;
        }

        private static Button MakeButton(string text, Color back, DialogResult result)
        {
            Button b = new Button
            {
                Text = text ?? "",
                DialogResult = result,
                FlatStyle = FlatStyle.Flat,
                BackColor = back,
                ForeColor = ZenlanixColors.WHITE,
                Size = new Size(130, 38),
                Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderColor = ZenlanixColors.CYAN;
            return b;
        }
    }
}
