/*
 * Builds a dialog row by row in code. First come the station's operator and QA scanner boxes.
 * Then, for each role MultiPartRoleCatalog.Build returns for Program.PartesSimultaneas, it adds a
 * bold heading with keyboard, scanner and alias fields. A running y offset, passed by ref to
 * AgregarFila, places each row below the one before. Guardar turns each box back into a device id
 * through IdDe, writes the two station scanners to SQLite, copies them into Program and then hands
 * the slot rows to Program.SaveMultiPartInputAssignments.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace BelreVex.Ventanas_Disyuntivas
{
    /// <summary>
    /// Scanner set-up: the operator and QA scanners of the station (modo columns
    /// operator_scanner_device_id and qa_scanner_device_id) and, in multi-part mode, the keyboard,
    /// scanner and alias of each slot role (MultiPartInputMap through
    /// Program.SaveMultiPartInputAssignments). Each box lists the connected input devices and also
    /// takes a device id typed by hand.
    /// </summary>
    public class FrmScannerConfig : Form
    {
        /// <summary>
        /// Read once when the form opens; a device plugged in later shows up only after the dialog
        /// is reopened.
        /// </summary>
        private readonly List<ConnectedInputDeviceInfo> dispositivos;
        private readonly ComboBox cmbOperador;
        private readonly ComboBox cmbCalidad;
        /// <summary>
        /// One entry per role, keeping the role together with its three input controls so Guardar
        /// can read them back in order.
        /// </summary>
        private readonly List<(MultiPartRoleDefinition Rol, ComboBox Teclado, ComboBox Scanner, TextBox Alias)> filasSlots =
            new List<(MultiPartRoleDefinition, ComboBox, ComboBox, TextBox)>();

        public FrmScannerConfig()
        {
            Text = "Configuración de scanners";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            AutoScroll = true;

            dispositivos = Program.GetConnectedInputDevices();

            int y = 16;
            Controls.Add(new Label { Text = "Dispositivos detectados: " + dispositivos.Count, Location = new Point(16, y), AutoSize = true });
            y += 30;
            cmbOperador = AgregarFila("Scanner Operador:", Program.OperatorScannerDeviceId, ref y);
            cmbCalidad = AgregarFila("Scanner Calidad (QA):", Program.QaScannerDeviceId, ref y);

            List<MultiPartRoleDefinition> roles = MultiPartRoleCatalog.Build(Program.PartesSimultaneas);
            foreach (MultiPartRoleDefinition rol in roles)
            {
                // A slot with no saved assignment gives null, which passes null ids to AgregarFila
                // and an empty alias.
                MultiPartInputAssignment actual = Program.GetMultiPartInputAssignment(rol.SlotIndex);
                y += 10;
                Controls.Add(new Label { Text = rol.DisplayName + " (" + rol.RoleCode + ")", Location = new Point(16, y), AutoSize = true, Font = new Font(Font, FontStyle.Bold) });
                y += 26;
                ComboBox teclado = AgregarFila("Teclado:", actual?.KeyboardDeviceId, ref y);
                ComboBox scanner = AgregarFila("Scanner:", actual?.ScannerDeviceId, ref y);
                Controls.Add(new Label { Text = "Alias:", Location = new Point(16, y + 4), AutoSize = true });
                TextBox alias = new TextBox { Location = new Point(180, y), Width = 420, Text = actual?.PlayerAlias ?? "" };
                Controls.Add(alias);
                y += 34;
                filasSlots.Add((rol, teclado, scanner, alias));
            }

            Button btnGuardar = new Button { Text = "Guardar", Location = new Point(400, y + 10), Size = new Size(95, 32) };
            Button btnCancelar = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Location = new Point(505, y + 10), Size = new Size(95, 32) };
            btnGuardar.Click += (s, e) => Guardar();
            Controls.Add(btnGuardar);
            Controls.Add(btnCancelar);
            CancelButton = btnCancelar;
            // The height follows the rows but stops at 700, and AutoScroll reaches any rows below
            // that.
            ClientSize = new Size(620, Math.Min(y + 60, 700));
        }

        private ComboBox AgregarFila(string texto, string valorActual, ref int y)
        {
            Controls.Add(new Label { Text = texto, Location = new Point(16, y + 4), AutoSize = true });
            // DropDown rather than DropDownList, so the operator can type an id that matches no
            // listed device.
            ComboBox combo = new ComboBox { Location = new Point(180, y), Width = 420, DropDownStyle = ComboBoxStyle.DropDown };
            combo.Items.AddRange(dispositivos.Cast<object>().ToArray());
            // A stored id that matches a connected device selects that entry. Otherwise the
            // normalized id is shown as text, so the id of an unplugged scanner survives a save.
            string id = MultiPartRoleCatalog.NormalizeDeviceId(valorActual);
            ConnectedInputDeviceInfo conectado = dispositivos.FirstOrDefault(d => MultiPartRoleCatalog.DeviceIdsMatch(d.StableId, id));
            if (conectado != null) combo.SelectedItem = conectado;
            else combo.Text = id;
            Controls.Add(combo);
            y += 32;
            return combo;
        }

        /// <summary>
        /// A listed device gives its stable id; typed text is taken as the id itself.
        /// </summary>
        private static string IdDe(ComboBox combo)
        {
            ConnectedInputDeviceInfo device = combo.SelectedItem as ConnectedInputDeviceInfo;
            // Comparing the text with the item's display text catches an entry that was picked and
            // then edited; in that case the edited text wins over the item.
            if (device != null && combo.Text == device.ToString()) return device.StableId;
            return MultiPartRoleCatalog.NormalizeDeviceId(combo.Text);
        }

        private void Guardar()
        {
            string operador = IdDe(cmbOperador);
            string calidad = IdDe(cmbCalidad);
            try
            {
                using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + Program.dbPath + ";Version=3;"))
                {
                    conn.Open();
                    // There is no WHERE clause, so every row of modo gets the two ids.
                    using (SQLiteCommand cmd = new SQLiteCommand(
                        "UPDATE modo SET operator_scanner_device_id = @op, qa_scanner_device_id = @qa;", conn))
                    {
                        cmd.Parameters.AddWithValue("@op", operador);
                        cmd.Parameters.AddWithValue("@qa", calidad);
                        cmd.ExecuteNonQuery();
                    }
                }
                // Program changes only after the SQLite write succeeds; a failure goes to the
                // catch and the dialog stays open.
                Program.OperatorScannerDeviceId = operador;
                Program.QaScannerDeviceId = calidad;

                // With no roles there are no slot rows, and SaveMultiPartInputAssignments is not
                // called.
                if (filasSlots.Count > 0)
                {
                    // This runs after the modo update, so if it throws, the station scanners are
                    // already saved when the error message shows.
                    Program.SaveMultiPartInputAssignments(filasSlots.Select(f => new MultiPartInputAssignment
                    {
                        SlotIndex = f.Rol.SlotIndex,
                        RoleCode = f.Rol.RoleCode,
                        KeyboardDeviceId = IdDe(f.Teclado),
                        ScannerDeviceId = IdDe(f.Scanner),
                        PlayerAlias = f.Alias.Text.Trim()
                    }).ToList());
                }

                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al guardar la configuración de scanners: " + ex.Message, "Scanners", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
