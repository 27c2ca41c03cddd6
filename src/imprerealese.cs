/*
 * Runs a borderless dialog that reprints box or work-order labels, choosing one of three data
 * paths from Program.modo. In PASSTRUEALMACEN and PASSTRUE the part combo is filled from a model
 * table; picking a part loads its RANs from Traspaleos into ranCombo, and picking a RAN loads that
 * RAN's serials into cBSerial. In other modes the part combo holds either local OLS work orders,
 * when the no-backflush mode is active, or SAP work orders, and the second combo gets either
 * reprintable OLS batches or serials from report_realease. The combos must be filled in that order
 * because each SelectedIndexChanged handler reads the selection above it. The print button reads
 * the chosen record, checks the required fields, sends the label to the PRINTERWO printer and
 * writes a reprint log entry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Printing;
using MySql.Data.MySqlClient;
using System.Data;
using BelreVex.Classes_Modelo_labels;
using BelreVex.Consulta_Altas.SAP;
using BelreVex.Ventanas_Disyuntivas.Dialogs;

namespace BelreVex
{
    /// <summary>
    /// Form whose combos form a cascade: cbBoxWo feeds ranCombo or cBSerial, and ranCombo feeds
    /// cBSerial. Setting SelectedIndex in code raises the same handlers as a user click, so every
    /// automatic selection below also reloads the next level.
    /// </summary>
    public class imprerealese : Form
    {
        // Propiedad para almacenar el resultado de la entrada (si va a ser usado).
        // Define the result property
        public string Result { get; private set; }

        private bool ban = false;
        private DataTable dtWorkOrder;
        private ToolStrip tlstrpFooter;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripSeparator toolStripSeparator3;
        private PictureBox a;
        private Label lblPrompt;
        private ToolStripButton btnAccept;
        private ToolStripButton impresionbtn;
        private Label label8;
        private ComboBox cBSerial;
        private ComboBox cbBoxWo;
        private Label label5;
        private Label ran;
        private ComboBox ranCombo;

        int repr = 0;
        private string loteWO = "";
        /// <summary>
        /// Serial of the label being reprinted, set by the print handler. In the PassTrue branches
        /// a trailing "-M" is stripped before it is used in queries, on the label and in the
        /// reprint log.
        /// </summary>
        private string serialNumber = "";
        private System.ComponentModel.IContainer components = null;

        // ——— Ahora admitimos un parámetro numberpart y rep ———  
        public imprerealese(string numberpart = "", int rep = 0)
        {
            // Controls and their event handlers must exist before the loaders below fill the
            // combos.
            InitializeComponent();
            repr = rep;

            // Mode strings are compared exactly and case-sensitively here. EsModoPassTrue, further
            // down, ignores case.
            if(Program.modo == "PASSTRUEALMACEN"){
                LoadModelosAlmacen();
                label5.Text = "Numero de Parte";
                ranCombo.Visible = true;     
                ran.Visible = true;     
                // The model list has to be loaded first, because the part lookup searches the
                // items already in cbBoxWo. A match selects the item, which triggers LoadSerials
                // and so fills the RAN combo before the form is shown.
                AutoSelectAndLockByPart(cbBoxWo, numberpart);
            }else if(Program.modo == "PASSTRUE"){
                LoadModelosAt();
                label5.Text = "Numero de Parte";
                ranCombo.Visible = true;    
                ran.Visible = true;     
                AutoSelectAndLockByPart(cbBoxWo, numberpart);
            }
            else  LoadWorkOrders();
        }

        /// <summary>
        /// True only for PASSTRUE, not for PASSTRUEALMACEN. It controls the SNP filter, the
        /// complete-box check and the RAN filter in the print query.
        /// </summary>
        private bool EsModoPassTrue => string.Equals(Program.modo, "PASSTRUE", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Clears both the item list and the typed text, so a serial from a previously selected RAN
        /// cannot remain selectable for printing.
        /// </summary>
        private void LimpiarSerialesReimpresion()
        {
            cBSerial.Items.Clear();
            cBSerial.Text = string.Empty;
        }

        /// <summary>
        /// Copies Program.snp into the out value and accepts it only when it is greater than zero.
        /// Zero or a negative value shows a warning and returns false, and the caller then stops
        /// the reprint.
        /// </summary>
        private bool TryObtenerSnpPassTrue(out int snpObjetivo)
        {
            snpObjetivo = Program.snp;

            if (snpObjetivo > 0)
                return true;

            MessageBox.Show(
                "⚠️ No hay SNP activo para esta corrida PassTrue.\nNo se puede reimprimir hasta cargar un modelo con SNP válido.",
                "SNP no disponible",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);

            return false;
        }

        /// <summary>
        /// Checks that a non-master box is full before it is reprinted. It takes the largest
        /// cantidad among the non-master Traspaleos rows for the part, RAN and serial, and compares
        /// it with Program.snp. The caller owns the open connection and passes it in.
        /// </summary>
        private bool TryValidarCajaPassTrueCompleta(
            MySqlConnection connection,
            string numeroParte,
            string ran,
            string serialReal,
            out int cantidadMaxima,
            out string error)
        {
            cantidadMaxima = 0;
            error = null;

            // MAX returns NULL when no rows match. That arrives as DBNull, so a missing box and an
            // empty result are both reported as "not found".
            const string query = @"
SELECT MAX(COALESCE(cantidad, 0))
FROM Traspaleos
WHERE numero_parte = @number_part
  AND ran = @ran
  AND serial_number = @serial_number
  AND (MASTER IS NULL OR MASTER = '');";

            using (MySqlCommand command = new MySqlCommand(query, connection))
            {
                command.Parameters.AddWithValue("@number_part", numeroParte);
                command.Parameters.AddWithValue("@ran", ran);
                command.Parameters.AddWithValue("@serial_number", serialReal);

                object resultado = command.ExecuteScalar();
                if (resultado == null || resultado == DBNull.Value)
                {
                    error = "No se encontró información de la caja seleccionada.";
                    return false;
                }

                cantidadMaxima = Convert.ToInt32(resultado);
            }

            // Example: with SNP 24 and a maximum cantidad of 20, the error reads "La caja tiene
            // 20/24 piezas" and the method returns false. Only an exact match passes, so a count
            // above SNP is rejected too.
            if (cantidadMaxima != Program.snp)
            {
                error =
                    $"No se puede reimprimir.\n" +
                    $"La caja tiene {cantidadMaxima}/{Program.snp} piezas.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Selects and freezes the combo item whose part text equals numberpart. It returns false,
        /// leaving the combo editable, when the combo is null or empty, when the part is blank, or
        /// when nothing matches.
        /// </summary>
        private bool AutoSelectAndLockByPart(ComboBox cb, string numberpart)
        {
            if (cb == null || cb.Items.Count == 0 || string.IsNullOrWhiteSpace(numberpart))
                return false;

            string target = numberpart.Trim();
            int idx = -1;

            // Buscar coincidencia exacta de la parte (antes del primer ' -- ')
            for (int i = 0; i < cb.Items.Count; i++)
            {
                string item = cb.Items[i]?.ToString() ?? string.Empty;
                int pos = item.IndexOf(" -- ", StringComparison.OrdinalIgnoreCase);
                // The part is the text before the first " -- ". Example: "A100 -- Tapa" gives
                // "A100", which matches "a100" because the comparison ignores case. An item with
                // no separator, or one that starts with it (pos 0), is compared as a whole.
                string partOnly = (pos > 0 ? item.Substring(0, pos) : item).Trim();

                if (string.Equals(partOnly, target, StringComparison.OrdinalIgnoreCase))
                {
                    idx = i;
                    break;
                }
            }

            // Si no existe, no bloquear el combo
            if (idx < 0) return false;

            // Setting the index fires cbBoxWo_SelectedIndexChanged before the combo is locked, so
            // the RAN list is loaded for the chosen part.
            cb.SelectedIndex = idx;
            // A DropDownList combo cannot be typed in, and disabling it keeps the operator from
            // switching parts during this reprint.
            cb.DropDownStyle = ComboBoxStyle.DropDownList; // no editable
            cb.Enabled = false;                            // deshabilitado visualmente
            cb.TabStop = false;                            // no recibe foco por tab

            return true;
        }

        private void cbBoxWo_SelectedIndexChanged(object sender, EventArgs e)
        {
            // LoadSerials decides by mode whether this fills RANs, OLS batches or SAP serials.
            LoadSerials();
        }
        private void ranCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Each ranCombo item is a bare RAN string, as loaded by LoadRansForNumberPart, so the
            // selected text is used directly as the RAN filter.
            string numeroParte = ranCombo.SelectedItem?.ToString();
            string ran = numeroParte; // Si tu RAN es este mismo número, mantenlo así
            Console.WriteLine(ran);

            // The serial list is cleared before any early return. A PASSTRUE run without a valid
            // SNP therefore leaves cBSerial empty, and the print button then reports that there
            // are no complete labels.
            LimpiarSerialesReimpresion();

            if (EsModoPassTrue && Program.snp <= 0)
                return;

            if (!string.IsNullOrEmpty(ran))
            {
                // Both queries return one row per serial of the RAN. A serial gets the "-M" suffix
                // when any of its rows has MASTER = '1'. The PASSTRUE variant also keeps only
                // serials whose largest cantidad equals the current SNP, which limits the list to
                // complete boxes.
                string query = EsModoPassTrue ?
                    @"
SELECT
  t.serial_number,
  CASE 
    WHEN MAX(CASE WHEN t.MASTER = '1' THEN 1 ELSE 0 END) = 1
      THEN CONCAT(t.serial_number, '-M')
    ELSE t.serial_number
  END AS serial_display
FROM Traspaleos t
WHERE t.ran = @numero_parte
GROUP BY t.serial_number
HAVING MAX(COALESCE(t.cantidad, 0)) = @snp
ORDER BY t.serial_number;" :
                    @"
SELECT
  t.serial_number,
  CASE 
    WHEN MAX(CASE WHEN t.MASTER = '1' THEN 1 ELSE 0 END) = 1
      THEN CONCAT(t.serial_number, '-M')
    ELSE t.serial_number
  END AS serial_display
FROM Traspaleos t
WHERE t.ran = @numero_parte
GROUP BY t.serial_number
ORDER BY t.serial_number;";

                using (MySqlConnection conn = Conexion.ObtenerConexion())
                {
                    try
                    {
                        conn.Open();

                        using (var cmd = new MySqlCommand(query, conn))
                        {
                            cmd.Parameters.AddWithValue("@numero_parte", ran);
                            if (EsModoPassTrue)
                                cmd.Parameters.AddWithValue("@snp", Program.snp);

                            using (var reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    string serial = reader["serial_display"].ToString();
                                    // The display value, which may carry the "-M" suffix, is what
                                    // the print handler later reads and parses.
                                    cBSerial.Items.Add(serial);

                                }
                                // The first serial is preselected so the operator can print
                                // straight after choosing a RAN.
                                if (cBSerial.Items.Count > 0)
                                    cBSerial.SelectedIndex = 0;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Error al buscar seriales: {ex.Message}",
                                "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }

            }
        }



        /// <summary>
        /// Fills cbBoxWo for the modes that are not PassTrue. The item format chosen here is what
        /// LoadSerials, GetSelectedOlsWorkOrder and the print handler later parse.
        /// </summary>
        private void LoadWorkOrders()
        {
            try
            {
                cbBoxWo.Items.Clear();
                Console.WriteLine("[OLS REPRINT] Sin backflush SAP: " + (Program.ModoSinBackflushActivo() ? "ACTIVO" : "INACTIVO"));

                // In no-backflush mode the items are OlsReprintWorkOrder objects rather than
                // strings. The combo shows their ToString text, and GetSelectedOlsWorkOrder casts
                // them back. The labels are renamed because cBSerial then holds batches.
                if (Program.ModoSinBackflushActivo())
                {
                    label5.Text = "Work Order local";
                    label8.Text = "Batch";
                    foreach (
                        Classes_Modelo_labels.OlsReprintWorkOrder localWorkOrder
                        in Classes_Modelo_labels.OlsReprintService.ListWorkOrders())
                    {
                        cbBoxWo.Items.Add(localWorkOrder);
                    }

                    return;
                }

                // Obtener los datos desde SAP
                DataTable dtWorkOrders = Consulta_Altas.SAP.WorkS.ObtenerWorkOrdersProgramadas();

                if (dtWorkOrders != null)
                {
                    // Recorrer los resultados
                    foreach (DataRow row in dtWorkOrders.Rows)
                    {
                        string workOrder = row["WorkOrder"]?.ToString() ?? "";
                        string numeroParte = row["NumeroParte"]?.ToString() ?? "";
                        string descripcion = row["Descripción"]?.ToString() ?? "";
                        string cardCode = row["CardCode"]?.ToString() ?? "";

                        // The item format is "workOrder -- part -- description -- cardCode".
                        // Example: "WO55 -- A100 -- Tapa -- C01". Splitting on "--" in the print
                        // handler puts the work order at index 0, the part at 1 and the card code
                        // at 3.
                        cbBoxWo.Items.Add($"{workOrder} -- {numeroParte} -- {descripcion} -- {cardCode}");
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"❌ Error al cargar Work Orders: {ex.Message}",
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Loads warehouse models as "numpart -- descripcion" strings, the format that
        /// AutoSelectAndLockByPart and LoadRansForNumberPart split on " -- ". Errors are shown to
        /// the operator and leave the combo as far as it was filled.
        /// </summary>
        private void LoadModelosAlmacen()
        {
            using (MySqlConnection conn = Conexion.ObtenerConexion())
            {
                
                    try
                    {
                        conn.Open();

                        string query = "SELECT id, numpart, descripcion FROM ModelosAlmacenPass";

                        using (MySqlCommand cmd = new MySqlCommand(query, conn))
                        using (MySqlDataReader reader = cmd.ExecuteReader())
                        {
                            cbBoxWo.Items.Clear();

                            while (reader.Read())
                            {
                                int id = Convert.ToInt32(reader["id"]);
                                string numpart = reader["numpart"].ToString();
                                string description = reader["descripcion"].ToString();

                                cbBoxWo.Items.Add($"{numpart} -- {description}");
                            }
                        }


                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("❌ Error al cargar los modelos de almacén: " + ex.Message,
                                        "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    finally
                    {
                        // The close in finally runs even when the query fails. The using block
                        // also disposes the connection.
                        if (conn.State == ConnectionState.Open)
                        {
                            conn.Close();
                        }
                    }
            }
        }
        /// <summary>
        /// Same as LoadModelosAlmacen but reads the ModelosL21C table, used in PASSTRUE mode. The
        /// item format is identical, so the part parsing downstream works for both modes.
        /// </summary>
        private void LoadModelosAt()
        {
            using (MySqlConnection conn = Conexion.ObtenerConexion())
            {
                
                    try
                    {
                        conn.Open();

                        string query = "SELECT id, numpart, descripcion FROM ModelosL21C";

                        using (MySqlCommand cmd = new MySqlCommand(query, conn))
                        using (MySqlDataReader reader = cmd.ExecuteReader())
                        {
                            cbBoxWo.Items.Clear();

                            while (reader.Read())
                            {
                                int id = Convert.ToInt32(reader["id"]);
                                string numpart = reader["numpart"].ToString();
                                string description = reader["descripcion"].ToString();

                                cbBoxWo.Items.Add($"{numpart} -- {description}");
                            }
                        }


                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("❌ Error al cargar los modelos de almacén: " + ex.Message,
                                        "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    finally
                    {
                        if (conn.State == ConnectionState.Open)
                        {
                            conn.Close();
                        }
                    }
            }
        }

        /// <summary>
        /// The mode checks run in the same order as in the print handler: the PassTrue modes win
        /// over the no-backflush mode, which wins over the SAP path.
        /// </summary>
        private void LoadSerials()
        {
            if (Program.modo == "PASSTRUEALMACEN" || Program.modo == "PASSTRUE")
            {
                LoadRansForNumberPart();
                return;
            }

            if (Program.ModoSinBackflushActivo())
            {
                LoadOlsBatches();
                return;
            }

            string selectedOrder = cbBoxWo.SelectedItem?.ToString();
            // Splits on a single dash and keeps the first piece. For "WO55 -- A100 -- Tapa -- C01"
            // that is "WO55", the work order, which is bound as @work_order despite the variable
            // name.
            string numeroParte = selectedOrder?.Split('-')[0].Trim();

            if (!string.IsNullOrEmpty(numeroParte))
            {
                using (MySqlConnection conn = Conexion.ObtenerConexion())
                {
                    try
                    {
                        conn.Open();

                        string query = @"
    SELECT DISTINCT serial_number
FROM report_realease
WHERE work_order =  @work_order";

                        using (var cmd = new MySqlCommand(query, conn))
                        {
                            cmd.Parameters.AddWithValue("@work_order", numeroParte);

                            using (var reader = cmd.ExecuteReader())
                            {
                                // The list is cleared only after the reader opened successfully,
                                // so a query error leaves the previous serials in place.
                                cBSerial.Items.Clear();

                                while (reader.Read())
                                {
                                    string serial = reader["serial_number"].ToString();
                                    cBSerial.Items.Add(serial);

                                }
                                if (cBSerial.Items.Count > 0)
                                    cBSerial.SelectedIndex = 0;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Error al buscar seriales: {ex.Message}",
                                "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }

            }
        }

        /// <summary>
        /// Fills cBSerial with OlsReprintBatch objects for the selected local work order. Batches
        /// with CanReprint false are left out, and an empty result is reported to the operator. The
        /// list is cleared first, so a blank work order or a failed lookup leaves it empty.
        /// </summary>
        private void LoadOlsBatches()
        {
            cBSerial.Items.Clear();

            string workOrder = GetSelectedOlsWorkOrder();
            if (string.IsNullOrWhiteSpace(workOrder))
                return;

            try
            {
                Classes_Modelo_labels.OlsReprintDetails details =
                    Classes_Modelo_labels.OlsReprintService.SearchWorkOrderDetails(workOrder);

                if (details == null)
                {
                    MessageBox.Show("WO local no encontrada.", "Reimpresion",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                foreach (
                    Classes_Modelo_labels.OlsReprintBatch batch
                    in details.Batches)
                {
                    if (!batch.CanReprint)
                        continue;

                    cBSerial.Items.Add(batch);
                }

                if (cBSerial.Items.Count > 0)
                    cBSerial.SelectedIndex = 0;
                else
                    MessageBox.Show(
                        "Esta WO no tiene batches pendientes para reimprimir.",
                        "Reimpresion",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al buscar batches OLS: " + ex.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Returns the work order number for the OLS path. It uses the typed item when the combo
        /// holds an OlsReprintWorkOrder, and otherwise takes the text before the first "--", so
        /// "WO55 -- A100" gives "WO55". A null or blank selection gives an empty string.
        /// </summary>
        private string GetSelectedOlsWorkOrder()
        {
            Classes_Modelo_labels.OlsReprintWorkOrder selectedWorkOrder =
                cbBoxWo.SelectedItem as Classes_Modelo_labels.OlsReprintWorkOrder;

            if (selectedWorkOrder != null)
                return selectedWorkOrder.WorkOrder;

            string selectedText = cbBoxWo.SelectedItem == null
                ? string.Empty
                : cbBoxWo.SelectedItem.ToString();

            if (string.IsNullOrWhiteSpace(selectedText))
                return string.Empty;

            string[] parts = selectedText.Split(new[] { "--" }, StringSplitOptions.None);
            return parts.Length > 0 ? parts[0].Trim() : selectedText.Trim();
        }

        /// <summary>
        /// Fills ranCombo with the distinct, sorted RANs that Traspaleos holds for the selected
        /// part. Selecting the first RAN fires ranCombo_SelectedIndexChanged, which then loads the
        /// serials.
        /// </summary>
        private void LoadRansForNumberPart()
        {
            string selectedOrder = cbBoxWo.SelectedItem?.ToString();
            // The part is the text before the first " -- " of "numpart -- description", so "A100
            // -- Tapa" gives "A100".
            string numeroParte = selectedOrder?.Split(new[] { " -- " }, StringSplitOptions.None)[0].Trim();

            if (!string.IsNullOrEmpty(numeroParte))
            {
                using (MySqlConnection conn = Conexion.ObtenerConexion())
                {
                    try
                    {
                        conn.Open();

                        string query = @"
SELECT DISTINCT t.ran
FROM Traspaleos t
WHERE t.numero_parte = @numero_parte
ORDER BY t.ran;";

                        using (var cmd = new MySqlCommand(query, conn))
                        {
                            cmd.Parameters.AddWithValue("@numero_parte", numeroParte);

                            using (var reader = cmd.ExecuteReader())
                            {
                                // ranCombo is cleared here but cBSerial is not. It is cleared only
                                // when a RAN selection event fires, so a part with no RANs can
                                // leave the previous serials visible.
                                ranCombo.Items.Clear();

                                while (reader.Read())
                                {
                                    string ranValue = reader["ran"].ToString();
                                    ranCombo.Items.Add(ranValue);                 // ¡en ranCombo, no en cBSerial!
                                }

                                if (ranCombo.Items.Count > 0)
                                    ranCombo.SelectedIndex = 0;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Error al buscar RANs: {ex.Message}",
                                        "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }
        /// <summary>
        /// Thin static wrapper over ToastNotifier.Mostrar, with a default duration of 2 seconds.
        /// </summary>
        public static void MostrarMensajeTemporal(string texto, int tiempoEnSegundos = 2)
        {
            Ventanas_Disyuntivas.Dialogs.ToastNotifier.Mostrar(texto, tiempoEnSegundos);
        }


        private void btnAccept_Click(object sender, EventArgs e)
        {
            // Clears the shared supervisor id, which the print handler writes into the reprint
            // log. Hide keeps this form instance alive instead of disposing it.
            Program.nominasup="";
            this.Hide();
        }
        private void imprerealese_FormClosing(object sender, FormClosingEventArgs e)
        {

        }
        private void txtInput_KeyPress(object sender, KeyPressEventArgs e)
        {

        }
        private void toolStripSeparator3_Click(object sender, EventArgs e)
        {

        }
        private void btnCerrar_Click(object sender, EventArgs e)
        {
            Close();
        }
        private void btnCancelar_Click(object sender, EventArgs e)
        {
            // Setting DialogResult before Close lets a caller that used ShowDialog see Cancel.
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// Print handler wired to impresionbtn. It checks the selections, then fills the local
        /// label fields from Traspaleos (PassTrue modes) or from report_realease (SAP path); the
        /// OLS path is delegated to ImprimirReimpresionOls. Any failed check shows a message and
        /// returns before printing. Fields a branch does not read stay empty.
        /// </summary>
        private void toolStripButton1_Click(object sender, EventArgs e)
        {
            string workOrder = "";
            string numpart = "";
            string descripcionTexto = "";
            string fechaimpre = "";
            string operadorTexto = "";
            string snp = "";
            string sn = "";
            string po = "";
            string poLine = "";
            string qrString = "";
            string cliente = "";
            int isMaster   = 0;
            int  snpPallet = 0;
            int snpObjetivo = 0;


            if (cbBoxWo.SelectedItem == null)
            {
                MessageBox.Show("⚠️ Por Favor Selecciona una Work Order antes de Continuar.",
                                "Selección requerida", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // In PASSTRUE an empty serial list means no box reached the SNP, so the message says
            // so instead of asking for a selection.
            if (cBSerial.SelectedItem == null)
            {
                MessageBox.Show(
                    EsModoPassTrue
                        ? "⚠️ No hay etiquetas completas para reimprimir con el SNP actual."
                        : "⚠️ Por Favor Selecciona un Serial antes de Continuar.",
                    "Selección requerida",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }
            // The OLS path applies only outside the PassTrue modes, the same priority LoadSerials
            // uses. It has its own printing and logging.
            if (Program.ModoSinBackflushActivo() && Program.modo != "PASSTRUEALMACEN" && Program.modo != "PASSTRUE")
            {
                ImprimirReimpresionOls();
                return;
            }

       
            if (Program.modo == "PASSTRUEALMACEN"
                || Program.modo == "PASSTRUE"
            )
            {
                // Only PASSTRUE needs an active SNP. PASSTRUEALMACEN goes on with snpObjetivo at 0
                // and later takes the quantity from the row.
                if (EsModoPassTrue && !TryObtenerSnpPassTrue(out snpObjetivo))
                    return;

                string selectedOrder = cbBoxWo.SelectedItem?.ToString();
                string rawRanSelection = ranCombo.SelectedItem?.ToString()?.Trim() ?? string.Empty;

                // Model items look like "numpart -- description", so index 0 is the part and index
                // 1 the description. Text with no "--" leaves numpart empty, and the lookup below
                // then finds nothing.
                if (selectedOrder.Contains("--"))
                {
                    var parts = selectedOrder.Split(new[] { "--" }, StringSplitOptions.None);
                    if (parts.Length >= 2)
                    {
                        numpart = parts[0].Trim();
                        descripcionTexto = parts[1].Trim();
                    }
                    else
                    {
                        MessageBox.Show("El formato de la Work Order no es válido.", "Advertencia",
                                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }
                    //ahora serial_number
                if (EsModoPassTrue && string.IsNullOrWhiteSpace(rawRanSelection))
                {
                    MessageBox.Show(
                        "⚠️ No hay cajas completas disponibles para reimprimir con el SNP actual.",
                        "Caja incompleta",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }

                // Re-reading the selection here picks up the display text with its possible "-M"
                // suffix before it is normalized.
                serialNumber = cBSerial.SelectedItem?.ToString();

                if (string.IsNullOrWhiteSpace(serialNumber))
                {
                    MessageBox.Show("Por favor, seleccione la serial.", "Advertencia",
                                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Example: "SN100-M" gives esMaster true and the serial "SN100". The master flag
                // selects between the master row and the non-master rows in the query below.
                bool esMaster = serialNumber.Trim().EndsWith("M", StringComparison.OrdinalIgnoreCase);
                string normalizedSerial = serialNumber.Trim();
                if (normalizedSerial.EndsWith("-M", StringComparison.OrdinalIgnoreCase))
                    normalizedSerial = normalizedSerial.Substring(0, normalizedSerial.Length - 2).Trim();

                serialNumber = normalizedSerial;

                using (MySqlConnection conn = Conexion.ObtenerConexion())
                {
                    try
                    {
                        conn.Open();

                        if (EsModoPassTrue)
                        {
                            // Runs before the label data is read, so an incomplete box is refused
                            // even though it was listed.
                            if (!TryValidarCajaPassTrueCompleta(
                                conn,
                                numpart,
                                rawRanSelection,
                                normalizedSerial,
                                out int cantidadMaxima,
                                out string validacionError))
                            {
                                MessageBox.Show(
                                    validacionError,
                                    "Caja incompleta",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Warning);
                                return;
                            }
                        }

                        // Only fixed SQL fragments are interpolated: the RAN filter for PASSTRUE
                        // and the master or non-master condition. All values go through
                        // parameters. With several matching rows, the one with the highest id is
                        // used.
                        string query = $@"
SELECT 
  t.numero_parte, t.descripcion, t.cantidad, t.ran, t.usuario, t.fecha, t.hora,
  t.serial_number, t.qr_code,
  m.CLIENTE,
  t.MASTER,
  t.snppallet
FROM Traspaleos t
LEFT JOIN ModelosAlmacenPass m
  ON m.numpart = t.numero_parte
WHERE t.serial_number = @serial_number 
  AND t.numero_parte = @number_part
  {(EsModoPassTrue ? "AND t.ran = @ran" : "")}
  AND {(esMaster ? "t.MASTER = '1'" : "(t.MASTER IS NULL OR t.MASTER = '')")}
ORDER BY t.id DESC
LIMIT 1;";

                        using (MySqlCommand command = new MySqlCommand(query, conn))
                        {
                            command.Parameters.AddWithValue("@serial_number", normalizedSerial);
                            command.Parameters.AddWithValue("@number_part", numpart);
                            if (EsModoPassTrue)
                                command.Parameters.AddWithValue("@ran", rawRanSelection);


                            using (MySqlDataReader reader = command.ExecuteReader())
                            {
                                if (reader.Read())
                                {
                                    // Carga campos
                                    numpart = reader["numero_parte"]?.ToString() ?? "";
                                    descripcionTexto = reader["descripcion"]?.ToString() ?? "";
                                    // PASSTRUE prints the target SNP instead of the row's
                                    // cantidad. The completeness check above has already confirmed
                                    // that the two are equal.
                                    snp = EsModoPassTrue ? snpObjetivo.ToString() : reader["cantidad"]?.ToString() ?? "";
                                    sn = reader["ran"]?.ToString() ?? "";
                                    operadorTexto = reader["usuario"]?.ToString() ?? "";
                                    qrString = reader["qr_code"]?.ToString() ?? "";
                                    cliente = reader["CLIENTE"]?.ToString() ?? "";
                                    var s = reader["MASTER"]?.ToString();
                                    // Any MASTER value other than "1", including NULL and empty,
                                    // prints as a non-master label.
                                    isMaster = (s == "1") ? 1 : 0;

                                    // A NULL pallet SNP is passed to the printer as 0.
                                    snpPallet = reader["snppallet"] == DBNull.Value ? 0
                                    : Convert.ToInt32(reader["snppallet"]);


                                    // This branch does not require po, poLine or a date. Those
                                    // stay empty, so the formatted date below is empty as well.
                                    if (string.IsNullOrWhiteSpace(numpart) ||
                                        string.IsNullOrWhiteSpace(descripcionTexto) ||
                                        string.IsNullOrWhiteSpace(snp) ||
                                        string.IsNullOrWhiteSpace(sn) ||
                                        string.IsNullOrWhiteSpace(operadorTexto) ||
                                        string.IsNullOrWhiteSpace(qrString))
                                    {
                                        MessageBox.Show("Faltan datos de la Work Order.", "Datos incompletos",
                                                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                        return;
                                    }

                                    MessageBox.Show($"Datos cargados correctamente: {numpart} -- {descripcionTexto}",
                                                    "Éxito", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                }
                                else
                                {
                                    MessageBox.Show("No se encontró información para el número de serie o parte especificado.",
                                                    "Orden no encontrada", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                    return;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Error al consultar la base de datos: " + ex.Message,
                                        "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    finally
                    {
                        // Closing in finally also runs on the early returns inside the try.
                        conn.Close();
                    }
                }
            }
            else
            {
                // The SAP path expects the "workOrder -- part -- description -- cardCode" item
                // format built by LoadWorkOrders. The card code becomes the customer printed on
                // the label.
                string selectedOrder = cbBoxWo.SelectedItem.ToString();
                if (selectedOrder.Contains("-"))
                {
                    var parts = selectedOrder.Split(new[] { "--" }, StringSplitOptions.None);
                    if (parts.Length >= 2)
                    {
                        workOrder = parts[0].Trim();
                        numpart = parts[1].Trim();
                        cliente = parts[3].Trim();
                    }
                    else
                    {
                        MessageBox.Show("El formato de la Work Order no es válido.", "Advertencia",
                                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }

                serialNumber = cBSerial.SelectedItem?.ToString();

                using (MySqlConnection conn = Conexion.ObtenerConexion())
                {
                    try
                    {
                    conn.Open();

                    // The row is found by serial and work order together, and the first row
                    // returned is used.
                    string query = @"SELECT work_order, number_part, description, snp, sn, po, po_line, serial_number, qr_code, operator, shipping_date FROM report_realease WHERE serial_number = @serial_number and work_order = @work_order";

                    using (MySqlCommand command = new MySqlCommand(query, conn))
                    {
                        command.Parameters.AddWithValue("@serial_number", serialNumber);
                        command.Parameters.AddWithValue("@work_order", workOrder);

                        using (MySqlDataReader reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                workOrder = reader["work_order"]?.ToString() ?? "";
                                numpart = reader["number_part"]?.ToString() ?? "";
                                descripcionTexto = reader["description"]?.ToString() ?? "";
                                snp = reader["snp"]?.ToString() ?? "";
                                sn = reader["sn"]?.ToString() ?? "";
                                po = reader["po"]?.ToString() ?? "";
                                poLine = reader["po_line"]?.ToString() ?? "";
                                fechaimpre = reader["shipping_date"]?.ToString() ?? "";
                                operadorTexto = reader["operator"]?.ToString() ?? "";
                                qrString = reader["qr_code"]?.ToString() ?? "";


                                // All ten fields are required on this path, so a record without PO
                                // data or a shipping date is never printed.
                                if (string.IsNullOrWhiteSpace(workOrder) ||
                                    string.IsNullOrWhiteSpace(numpart) ||
                                    string.IsNullOrWhiteSpace(descripcionTexto) ||
                                    string.IsNullOrWhiteSpace(snp) ||
                                    string.IsNullOrWhiteSpace(sn) ||
                                    string.IsNullOrWhiteSpace(po) ||
                                    string.IsNullOrWhiteSpace(poLine) ||
                                    string.IsNullOrWhiteSpace(fechaimpre) ||
                                    string.IsNullOrWhiteSpace(operadorTexto) ||
                                    string.IsNullOrWhiteSpace(qrString))
                                {
                                    MessageBox.Show("Faltan datos de la Work Order.", "Datos incompletos",
                                                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                    return;
                                }
                            }
                            else
                            {
                                MessageBox.Show("No se encontró información para la orden de trabajo especificada.",
                                                "Orden no encontrada", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                return;
                            }
                        }
                    }

                    // This close runs only on success. Early returns and exceptions leave the
                    // connection to the using block.
                    conn.Close();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Error al consultar la base de datos: " + ex.Message,
                                        "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                }

                
            }


            // ========
            //   Impresión
            // ========
            
                string printerName = "PRINTERWO";      // Nombre de la impresora

                // A shipping date that parses becomes eight digits, year then month then day. An
                // empty or unparsable date leaves the label's date fields empty.
                string fechaFormateada = "";
                if (DateTime.TryParse(fechaimpre, out DateTime fecha))
                {
                    fechaFormateada = fecha.ToString("yyyyMMdd"); // 👈 Formato deseado
                }

                // Verifica que la impresora esté lista
                if (LabelPrinter.CheckPrinter(printerName))
                {
                // snp is passed for two parameters, and fechaFormateada is passed both as the
                // print date and as the later date argument.
                LabelPrinter.PrintLabelCutomerRealese(printerName, workOrder, descripcionTexto, numpart, fechaFormateada, operadorTexto, loteWO, snp, snp, sn, po, poLine, serialNumber, qrString, fechaFormateada, cliente,isMaster, snpPallet);
                    // Generar el registro de la impresión
                    DateTime now = DateTime.Now;

                    // The log records the part, the RAN or sn, the normalized serial, the current
                    // date and time as separate strings, the station and the supervisor id in
                    // Program.nominasup. The returned status is not checked here.
                    var (ok, id, error) =
                        Classes_Modelo_labels.Reprint.InsertReimpresion(
                            numpart,
                            sn,
                            serialNumber,
                            now.ToString("yyyy-MM-dd"),
                            now.ToString("HH:mm:ss"),
                            Program.estacion,
                            Program.nominasup
                        );
                }
                else
                {
                    MessageBox.Show("La impresora no está lista o no está disponible.");
                    return;
                }
            
            
        }

        /// <summary>
        /// Reprints one OLS batch. It checks the batch and the printer, builds the next reprint
        /// serial, draws the label bitmap, prints it and records a log entry. The in-memory batch
        /// is updated and the list reloaded only after the log write succeeds.
        /// </summary>
        private void ImprimirReimpresionOls()
        {
            Classes_Modelo_labels.OlsReprintBatch selectedBatch =
                cBSerial.SelectedItem as Classes_Modelo_labels.OlsReprintBatch;

            if (selectedBatch == null)
            {
                MessageBox.Show("Selecciona un batch valido para reimprimir.",
                    "Reimpresion", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The list is filtered to reprintable batches, but the flag is checked again because
            // the item object could have been changed since the list was loaded.
            if (!selectedBatch.CanReprint)
            {
                MessageBox.Show("Este batch ya fue escaneado y no se puede reimprimir.",
                    "Reimpresion", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string printerName = "PRINTERWO";
            if (!LabelPrinter.CheckPrinter(printerName))
            {
                MessageBox.Show("La impresora " + printerName + " no esta lista o no esta disponible.",
                    "Impresora", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            Classes_Modelo_labels.OlsReprintDetails details =
                Classes_Modelo_labels.OlsReprintService.SearchWorkOrderDetails(selectedBatch.WorkOrder);

            if (details == null || details.WorkOrderInfo == null)
            {
                MessageBox.Show("No se encontro informacion local de la WO.", "Reimpresion",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The next serial is derived from the batch's last reprint serial. It is not saved
            // until the log insert below succeeds.
            string nextSerial = Classes_Modelo_labels.OlsReprintService.NextReprintSerial(
                selectedBatch.ReprintSerial);
            // The quantity falls back to the rejected count when the OK count is zero or negative.
            // The SNP falls back to the work order's SNP when the batch has none.
            string qty = selectedBatch.OkQty > 0
                ? selectedBatch.OkQty.ToString()
                : selectedBatch.RejectQty.ToString();
            string snp = selectedBatch.Snp > 0
                ? selectedBatch.Snp.ToString()
                : details.Snp.ToString();
            // Nombre del operador que reimprime (sesion actual), igual que en PASSTRUEALMACEN.
            string operatorName = string.IsNullOrWhiteSpace(Program.nombre)
                ? selectedBatch.PrintedBy
                : Program.nombre;
            string reason = "Reimpresion autorizada";
            string cleanBatch = Classes_Modelo_labels.OlsReprintService.FormatBatchForPrint(
                selectedBatch.Batch);
            // Example: if FormatBatchForPrint returns "B7" and NextReprintSerial returns "R2", the
            // label serial is "B7-R2".
            string reprintSerialNumber = cleanBatch + "-" + nextSerial;
            string labelBatch = !string.IsNullOrWhiteSpace(selectedBatch.LabelBatch)
                ? selectedBatch.LabelBatch
                : cleanBatch;

            try
            {
                // El serial de la reimpresion va en el QR como "SERIAL_OVERRIDE:...".
                System.Drawing.Bitmap labelImage = LabelPrinter.GenerateLabel(
                    details.WorkOrderInfo.WorkOrder, details.WorkOrderInfo.Description,
                    details.WorkOrderInfo.NumberPart, DateTime.Now.ToString("yyyy-MM-dd"), operatorName, labelBatch,
                    snp, /* po */ qty, /* poLine */ labelBatch, "SERIAL_OVERRIDE:" + reprintSerialNumber);

                try
                {
                    using (PrintDocument pd = new PrintDocument())
                    {
                        pd.PrinterSettings.PrinterName = printerName;
                        // PaperSize is measured in hundredths of an inch, so 400 by 400 is a
                        // 4-by-4 inch label. With zero margins, MarginBounds covers the whole page
                        // and the bitmap is stretched to fill it.
                        pd.DefaultPageSettings.PaperSize = new PaperSize("Custom Label Size", 400, 400);
                        pd.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                        // StandardPrintController sends the job without the printing progress
                        // dialog.
                        pd.PrintController = new StandardPrintController();
                        pd.PrintPage += (sender, e) =>
                        {
                            RectangleF bounds = e.MarginBounds;
                            e.Graphics.DrawImage(labelImage, bounds);
                        };
                        pd.Print();
                    }
                }
                finally
                {
                    // The bitmap is released in finally, even when printing throws.
                    if (labelImage != null)
                        labelImage.Dispose();
                }

                string logError;
                if (!Classes_Modelo_labels.OlsReprintService.InsertReprintLog(
                    selectedBatch.WorkOrder,
                    selectedBatch.Batch,
                    nextSerial,
                    operatorName,
                    reason,
                    printerName,
                    out logError))
                {
                    // The label may already be printed at this point, but returning here keeps the
                    // old ReprintSerial, so the same serial is generated again on the next
                    // reprint.
                    MessageBox.Show("La etiqueta se mando a imprimir, pero no se pudo registrar el log de reimpresion.\n\n" + logError,
                        "Reimpresion", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }

                // The in-memory batch is updated before the reload. LoadOlsBatches then replaces
                // the items with fresh data from the service.
                selectedBatch.ReprintSerial = nextSerial;
                MessageBox.Show("Reimpresion enviada y registrada: " + reprintSerialNumber,
                    "Reimpresion", MessageBoxButtons.OK, MessageBoxIcon.Information);
                LoadOlsBatches();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al reimprimir etiqueta OLS: " + ex.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Disposes the designer component container before the base Form cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the controls, the layout and the event wiring. ran and ranCombo start hidden and
        /// are shown by the constructor only in the PassTrue modes. impresionbtn is wired to
        /// toolStripButton1_Click, btnAccept to btnAccept_Click, and both combo selection events to
        /// their loaders.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(imprerealese));
            tlstrpFooter = new ToolStrip();
            toolStripSeparator1 = new ToolStripSeparator();
            btnAccept = new ToolStripButton();
            toolStripSeparator3 = new ToolStripSeparator();
            impresionbtn = new ToolStripButton();
            lblPrompt = new Label();
            a = new PictureBox();
            label8 = new Label();
            cBSerial = new ComboBox();
            cbBoxWo = new ComboBox();
            label5 = new Label();
            ran = new Label();
            ranCombo = new ComboBox();
            tlstrpFooter.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)a).BeginInit();
            SuspendLayout();
            // 
            // tlstrpFooter
            // 
            tlstrpFooter.AutoSize = false;
            tlstrpFooter.BackColor = Color.SteelBlue;
            tlstrpFooter.Dock = DockStyle.Bottom;
            tlstrpFooter.ImageScalingSize = new Size(95, 95);
            tlstrpFooter.Items.AddRange(new ToolStripItem[] { toolStripSeparator1, btnAccept, toolStripSeparator3, impresionbtn });
            tlstrpFooter.Location = new Point(0, 359);
            tlstrpFooter.Name = "tlstrpFooter";
            tlstrpFooter.Size = new Size(725, 100);
            tlstrpFooter.TabIndex = 28;
            tlstrpFooter.Text = "tlstrpFooter";
            // 
            // toolStripSeparator1
            // 
            toolStripSeparator1.AutoSize = false;
            toolStripSeparator1.Name = "toolStripSeparator1";
            toolStripSeparator1.Size = new Size(60, 85);
            // 
            // btnAccept
            // 
            btnAccept.AutoSize = false;
            btnAccept.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            btnAccept.ForeColor = SystemColors.ButtonHighlight;
            btnAccept.Image = (Image)resources.GetObject("btnAccept.Image");
            btnAccept.ImageTransparentColor = Color.Magenta;
            btnAccept.Name = "btnAccept";
            btnAccept.Size = new Size(97, 97);
            btnAccept.Text = "Aceptarl";
            btnAccept.TextAlign = ContentAlignment.BottomCenter;
            btnAccept.TextImageRelation = TextImageRelation.Overlay;
            btnAccept.Click += btnAccept_Click;
            // 
            // toolStripSeparator3
            // 
            toolStripSeparator3.AutoSize = false;
            toolStripSeparator3.Name = "toolStripSeparator3";
            toolStripSeparator3.Size = new Size(70, 85);
            toolStripSeparator3.Click += toolStripSeparator3_Click;
            // 
            // impresionbtn
            // 
            impresionbtn.AutoSize = false;
            impresionbtn.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            impresionbtn.ForeColor = SystemColors.ButtonHighlight;
            impresionbtn.Image = Properties.Resources.impre;
            impresionbtn.ImageTransparentColor = Color.Magenta;
            impresionbtn.Name = "impresionbtn";
            impresionbtn.Size = new Size(97, 97);
            impresionbtn.Text = "Impresion";
            impresionbtn.TextAlign = ContentAlignment.BottomCenter;
            impresionbtn.TextImageRelation = TextImageRelation.Overlay;
            impresionbtn.Click += toolStripButton1_Click;
            // 
            // lblPrompt
            // 
            lblPrompt.Font = new Font("Microsoft Sans Serif", 36F, FontStyle.Regular, GraphicsUnit.Point, 0);
            lblPrompt.ForeColor = SystemColors.Control;
            lblPrompt.Location = new Point(12, 99);
            lblPrompt.Name = "lblPrompt";
            lblPrompt.Size = new Size(608, 65);
            lblPrompt.TabIndex = 33;
            lblPrompt.Text = "Modelo:";
            // 
            // a
            // 
            a.BackColor = Color.SteelBlue;
            a.BackgroundImage = (Image)resources.GetObject("a.BackgroundImage");
            a.BackgroundImageLayout = ImageLayout.Zoom;
            a.Location = new Point(-572, 0);
            a.Name = "a";
            a.Size = new Size(1614, 96);
            a.SizeMode = PictureBoxSizeMode.Zoom;
            a.TabIndex = 32;
            a.TabStop = false;
            // 
            // label8
            // 
            label8.AutoSize = true;
            label8.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
            label8.ForeColor = SystemColors.Control;
            label8.Location = new Point(46, 274);
            label8.Name = "label8";
            label8.Size = new Size(145, 20);
            label8.TabIndex = 70;
            label8.Text = "Serial Número Caja";
            // 
            // cBSerial
            // 
            cBSerial.Font = new Font("Microsoft Sans Serif", 12F);
            cBSerial.FormattingEnabled = true;
            cBSerial.Location = new Point(246, 266);
            cBSerial.Margin = new Padding(2);
            cBSerial.Name = "cBSerial";
            cBSerial.Size = new Size(308, 28);
            cBSerial.TabIndex = 69;
            // 
            // cbBoxWo
            // 
            cbBoxWo.Font = new Font("Microsoft Sans Serif", 12F);
            cbBoxWo.FormattingEnabled = true;
            cbBoxWo.Location = new Point(210, 166);
            cbBoxWo.Margin = new Padding(2);
            cbBoxWo.Name = "cbBoxWo";
            cbBoxWo.Size = new Size(492, 28);
            cbBoxWo.TabIndex = 68;
            cbBoxWo.SelectedIndexChanged += cbBoxWo_SelectedIndexChanged;
            // 
            // label5
            // 
            label5.AutoSize = true;
            label5.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
            label5.ForeColor = SystemColors.Control;
            label5.Location = new Point(46, 173);
            label5.Name = "label5";
            label5.Size = new Size(90, 20);
            label5.TabIndex = 67;
            label5.Text = "Work Order";
            // 
            // ran
            // 
            ran.AutoSize = true;
            ran.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
            ran.ForeColor = SystemColors.Control;
            ran.Location = new Point(89, 219);
            ran.Name = "ran";
            ran.Size = new Size(47, 20);
            ran.TabIndex = 71;
            ran.Text = "RAN:";
            ran.Visible = false;
            // 
            // ranCombo
            // 
            ranCombo.Font = new Font("Microsoft Sans Serif", 12F);
            ranCombo.FormattingEnabled = true;
            ranCombo.Location = new Point(246, 211);
            ranCombo.Margin = new Padding(2);
            ranCombo.Name = "ranCombo";
            ranCombo.Size = new Size(308, 28);
            ranCombo.TabIndex = 72;
            ranCombo.Visible = false;
            ranCombo.SelectedIndexChanged += ranCombo_SelectedIndexChanged;
            // 
            // imprerealese
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.FromArgb(60, 60, 60);
            ClientSize = new Size(725, 459);
            Controls.Add(ranCombo);
            Controls.Add(ran);
            Controls.Add(label8);
            Controls.Add(cBSerial);
            Controls.Add(cbBoxWo);
            Controls.Add(label5);
            Controls.Add(lblPrompt);
            Controls.Add(a);
            Controls.Add(tlstrpFooter);
            FormBorderStyle = FormBorderStyle.None;
            Location = new Point(2900, 143);
            Name = "imprerealese";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Cancelar";
            tlstrpFooter.ResumeLayout(false);
            tlstrpFooter.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)a).EndInit();
            ResumeLayout(false);
            PerformLayout();

        }
    }
}
