/*
 * Draws the owner-drawn list and combo items, loads paint models into a type-to-filter combo box,
 * and on each selection copies the chosen row into static Program fields, the percentage label,
 * the painter controls and the model picture. EjecutarProceso shows a borderless loading window
 * and runs ProcesarOrden on a pool thread. ProcesarOrden finds the work order for the selected
 * part number, falling back to the customer part number in HIGH or POKAYOKE mode. It then rejects
 * plans with less than one SNP left and checks materials, storing both tables in dtWorkOrder and
 * dtMaterials. txtDefectos_KeyDown registers defect numbers, QR scans or a Space-bar OK; each
 * registration closes the puedeRegistrarOK gate until TimerOK_Tick reopens it. The remaining
 * helpers manage the shared conn field, the cell-blink timer and click wiring.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Button = System.Windows.Forms.Button;
using Control = System.Windows.Forms.Control;
using Size = System.Drawing.Size;
using Timer = System.Windows.Forms.Timer;
using BelreVex.Classes_Modelo_labels;
using BelreVex.Consulta_Altas.SAP;

namespace BelreVex
{
    public partial class MenuOperadorPintura : BaseScaledForm

    

    {
        /// <summary>
        /// Owner-draw handler for the history ListBox. Even indexes get LightGray and odd indexes
        /// White, so rows alternate. A selected row overrides this with a blue background and white
        /// text. For example, an unselected item at index 4 gets a LightGray background and black
        /// text, while the same item when selected gets blue with white text.
        /// </summary>
        private void ListHistorial_DrawItem(object sender, DrawItemEventArgs e)
        {
            // DrawItem can be raised with index -1, for example when the list is empty, and
            // reading Items[-1] would throw.
            if (e.Index < 0) return;

            // The cast assumes this handler is attached only to ListBox controls.
            ListBox lb = (ListBox)sender;

            // Color de fondo
            Color colorFondo = e.Index % 2 == 0 ? Color.LightGray : Color.White;

            // Si está seleccionado
            if ((e.State & DrawItemState.Selected) == DrawItemState.Selected)
            {
                colorFondo = Color.FromArgb(50, 150, 255); // Azul
            }

            // Color del texto
            Color colorTexto = (e.State & DrawItemState.Selected) == DrawItemState.Selected
                ? Color.White
                : Color.Black;

            // Dibujar fondo
            using (SolidBrush brushFondo = new SolidBrush(colorFondo))
            {
                // The background is filled before the text is drawn so the text ends up on top of
                // it.
                e.Graphics.FillRectangle(brushFondo, e.Bounds);
            }

            // Dibujar texto
            string text = lb.Items[e.Index].ToString();
            using (SolidBrush brushTexto = new SolidBrush(colorTexto))
            {
                // Drawing into the bounds rectangle with the control's font wraps and clips long
                // text to the item's area.
                e.Graphics.DrawString(text, e.Font, brushTexto, e.Bounds);
            }

            // Draws the dotted focus rectangle only when the item's state includes focus.
            e.DrawFocusRectangle();
        }
        /// <summary>
        /// Owner-draw handler for comboBoxpintura. A selected item is drawn SteelBlue with white
        /// text, and the others LightSteelBlue with black text. The text always uses bold Arial 12
        /// rather than e.Font. DrawString with a rectangle and no StringFormat starts the text at
        /// the rectangle's top-left corner.
        /// </summary>
        private void comboBoxpintura_DrawItem(object sender, DrawItemEventArgs e)
        {
            // An index of -1 would make Items[e.Index] throw.
            if (e.Index < 0) return; // Saltar si no hay elemento en el índice

            // Verificar si el elemento está seleccionado
            bool isSelected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;

            // Configurar colores: fondo gris azulado y texto blanco
            Color backgroundColor = isSelected ? Color.SteelBlue : Color.LightSteelBlue;
            Color textColor = isSelected ? Color.White : Color.Black;

            // Dibujar el fondo
            e.Graphics.FillRectangle(new SolidBrush(backgroundColor), e.Bounds);

            // Obtener el texto y centrarlo
            string text = comboBoxpintura.GetItemText(comboBoxpintura.Items[e.Index]);
            // The font and brush are created per item and disposed by the using blocks once the
            // text is drawn.
            using (Font font = new Font("Arial", 12, FontStyle.Bold))
            using (SolidBrush textBrush = new SolidBrush(textColor))
                e.Graphics.DrawString(text, font, textBrush, e.Bounds);

            // Dibujar el borde del ítem
            e.DrawFocusRectangle();
        }

        /// <summary>
        /// Paints a solid gray line around the combo's client rectangle each time the control
        /// paints.
        /// </summary>
        private void comboBoxpintura_Paint(object sender, PaintEventArgs e)
        {
            // Dibuja un borde gris alrededor del ComboBox
            ControlPaint.DrawBorder(e.Graphics, comboBoxpintura.ClientRectangle, Color.Gray, ButtonBorderStyle.Solid);
        }

        /// <summary>
        /// Applies the chosen model. It finds the model's row by name, publishes its part numbers,
        /// description, SNP and correo flag to Program, selects the line and sets label20, and
        /// shows or hides the painter controls. It then updates the model image. Clearing the
        /// selection (index -1) resets the Program part numbers and the picture instead.
        /// </summary>
        private void comboBoxModelos_SelectedIndexChanged(object sender, EventArgs e)
        {
            // SelectedIndex becomes -1 when the combo is cleared, including the explicit reset at
            // the end of CargarModelos binding.
            if (comboBoxModelos.SelectedIndex != -1) // Verificar si se ha seleccionado un índice
            {
                // SelectedValue is the model name because ValueMember is NombreModelo. The lookup
                // runs against the full modelos table, not the filtered view, and compares names
                // ignoring case. If several rows share a name, only the first is used.
                string modeloSeleccionado = comboBoxModelos.SelectedValue.ToString();
                // Obtener los datos del modelo seleccionado desde la DataTable modelos
                var resultadoModelo = modelos.Select()
                                              .Where(row => row["NombreModelo"].ToString().Equals(modeloSeleccionado, StringComparison.OrdinalIgnoreCase)) // Comparar ignorando mayúsculas/minúsculas
                                              .ToArray(); // Convertir a un array para acceder a las filas
                // Console output only; nothing below depends on it.
                Console.WriteLine("Modelo seleccionado: " + modeloSeleccionado);
                Console.WriteLine($"Filas encontradas: {resultadoModelo.Length}");

                foreach (var fila in resultadoModelo)
                {
                    Console.WriteLine("----- Fila encontrada -----");
                    Console.WriteLine("NombreModelo: " + fila["NombreModelo"]?.ToString());
                    Console.WriteLine("Linea: " + fila["Linea"]?.ToString());
                    Console.WriteLine("Proceso: " + fila["Proceso"]?.ToString());
                    Console.WriteLine("Numero de parte: " + fila["numpart"]?.ToString());
                    Console.WriteLine("---------------------------");
                }
                // When no row matches the name, nothing is changed: the Program fields, labels and
                // picture keep their previous values.
                if (resultadoModelo.Length > 0)
                {

                    txtModelo.Text = string.Format("{0}", modeloSeleccionado);

                    //modelotrabajo 
                    DataRow dt = resultadoModelo[0];
                    // DBNull becomes null. In that case the QR checks in txtDefectos_KeyDown never
                    // match, because a split QR part is never null.
                    string modeloiny = dt["numpartiny"] != DBNull.Value ? dt["numpartiny"].ToString() : null;
                    Program.modeloiny = modeloiny;

                    string modelo = dt["numpart"] != DBNull.Value ? dt["numpart"].ToString() : null;
                    Program.modelo = modelo;

                    string descripcion = dt["NombreModelo"] != DBNull.Value ? dt["NombreModelo"].ToString() : null;
                    Program.descripcion = descripcion;

                    // Field<int?> yields null for DBNull, so a missing SNP or correo value is
                    // published as 0.
                    int snp = dt.Field<int?>("SNP") ?? 0;
                    Program.snp = snp;

                    int correostt = dt.Field<int?>("correo") ?? 0;
                    Program.correostat = correostt;

                    //linea
                    string linea = resultadoModelo[0]["Linea"].ToString();
                    comboBoxpintura.SelectedItem = linea;

                    // Maps the line to label20's percentage: Linea 1 gives 90.00%, Linea 2 gives
                    // 95.00%, and Linea 3 or Linea 4 give 98.00%. Any other line text leaves the
                    // previous value. The MANUAL/polish branch below can overwrite this with
                    // 90.00%.
                    if (linea == "Linea 1")
                    {
                        label20.Text = "90.00%";
                    }
                    if (linea == "Linea 2")
                    {
                        label20.Text = "95.00%";
                    }
                    if (linea == "Linea 3")
                    {
                        label20.Text = "98.00%";
                    }
                    if (linea == "Linea 4")
                    {
                        label20.Text = "98.00%";
                    }

                   
                    // Trimmed because it is compared exactly, and case-sensitively, with MANUAL.
                    // The model-name checks after it ignore case.
                    string proceso = resultadoModelo[0]["Proceso"].ToString().Trim();
                    Console.WriteLine(proceso);

                    // The painter controls appear for MANUAL processes or for any model name
                    // containing polish or pulido. For example, a model named "Cover Pulido X"
                    // with process AUTO still takes this branch.
                    if (proceso == "MANUAL" ||
                        (!string.IsNullOrEmpty(modeloSeleccionado) &&
                         (modeloSeleccionado.IndexOf("polish", StringComparison.OrdinalIgnoreCase) >= 0 ||
                          modeloSeleccionado.IndexOf("pulido", StringComparison.OrdinalIgnoreCase) >= 0)))
                    {
                        label15.Visible = true;
                        label20.Text = "90.00%";
                        // Receives the trimmed process and the selected model name before the
                        // painter combo is made visible.
                        MostrarPintoresSegunProceso(proceso, modeloSeleccionado);
                        comboBoxPintores.Visible = true;
                    }
                    else
                    {
                        // Any other process hides both painter controls again, so they never stay
                        // visible from an earlier manual selection.
                        label15.Visible = false;
                        comboBoxPintores.Visible = false;
                    }


                    //Actualiza la imagen del modelo seleccionado
                    _jphControl?.SetModelo(modeloSeleccionado);
                    // Takes the first Numimg row whose NumParteClave appears anywhere inside the
                    // selected name, so row order decides between overlapping keys. For example,
                    // keys AB1 and AB12 both match "AB12-X", and whichever row comes first wins.
                    // With no match the picture keeps the previous model's image.
                    foreach (DataRow row in Numimg.Rows)
                    {
                        if (modeloSeleccionado.IndexOf(row["NumParteClave"].ToString(), StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            // Verificar si la columna "IMG" contiene datos
                            if (row["IMG"] != DBNull.Value)
                            {
                                // The cast requires the IMG column to hold a byte array.
                                byte[] imgBytes = (byte[])row["IMG"];
                                // The old image is held so it can be disposed only after the
                                // PictureBox has been given the new one.
                                Image imagenAnterior = pictureBoxModelo.Image;
                                using (MemoryStream ms = new MemoryStream(imgBytes))
                                using (Image imgTemp = Image.FromStream(ms))
                                {
                                    // Image.FromStream needs its stream to stay open for the
                                    // image's lifetime. Copying into a new Bitmap lets both the
                                    // stream and the temporary image be disposed here.
                                    pictureBoxModelo.Image = new Bitmap(imgTemp);
                                }
                                // Disposing after the assignment means the PictureBox never
                                // displays a disposed image.
                                imagenAnterior?.Dispose();
                            }
                            else
                            {
                                // Si la columna "IMG" está vacía, limpiar la imagen del PictureBox
                                pictureBoxModelo.Image = null;
                            }

                            // Stops at the first matching key, so later rows are never considered.
                            break;  // Salir del bucle si se encuentra la coincidencia
                        }
                    }
                }
            }
            else
            {
                //asignacion de variable modelotrab
                Program.modeloiny = "";
                // Only these values are reset. Program.descripcion, Program.snp, label20 and the
                // painter controls keep whatever the last selected model set.
                Program.modelo = "";
                Program.correostat = 0;
                txtModelo.Text = string.Empty;
                pictureBoxModelo.Image = null;
                _jphControl?.SetModelo(""); // Limpiar imagen designada 
            }
        }
            /// <summary>
            /// Loads models from ConsultaModeloPintura.GetModelos into the modelos field. It binds
            /// a name-sorted DataView that uses NombreModelo as both display text and value, and
            /// styles the combo. The index is then set to -1 so no model starts applied: the
            /// selection handler's reset branch runs and clears the Program part numbers.
            /// </summary>
            void CargarModelos()// Función para cargar los modelos en el ComboBox comboBoxModelos
        {


            
            modelos = ConsultaModeloPintura.GetModelos();

            // With no rows nothing is bound, but the combo is still made editable and the KeyUp
            // filter is still attached below.
            if (modelos.Rows.Count > 0)
            {
                // Sorting is done in a DataView, so the modelos table itself keeps its query
                // order.
                DataView dv = new DataView(modelos);
                dv.Sort = "NombreModelo ASC"; // Ordena alfabéticamente
                comboBoxModelos.DataSource = dv;
                comboBoxModelos.DisplayMember = "NombreModelo";
                comboBoxModelos.ValueMember = "NombreModelo";


                // Cambiar el tamaño de la fuente del ComboBox
                comboBoxModelos.Font = new System.Drawing.Font("Arial", 28, System.Drawing.FontStyle.Bold);

                // Aumentar el tamaño del ComboBox y la altura de los ítems
                comboBoxModelos.BackColor = Color.SteelBlue; // Color de fondo
                comboBoxModelos.ForeColor = Color.Black;   // Texto negro

                comboBoxModelos.DropDownHeight = 200; // Aumentar altura del Dropdown
                comboBoxModelos.FlatStyle = FlatStyle.Flat; // Aplanar combo
                // Setting -1 raises SelectedIndexChanged, whose else branch clears Program.modelo,
                // Program.modeloiny, the text box and the picture.
                comboBoxModelos.SelectedIndex = -1; // Deseleccionar cualquier selección predeterminada
                // Imprimir los datos del DataTable modelos
                foreach (DataRow row in modelos.Rows)
                {
                    object nombreMod = row["NombreModelo"];
                    object proceso = row["Proceso"];
                    object linea = row["Linea"];

                    // Imprimir cada dato en la consola
                    Console.WriteLine("NombreModelo: " + (nombreMod != null ? nombreMod.ToString() : null));
                    Console.WriteLine("Proceso: " + (proceso != null ? proceso.ToString() : null));
                    Console.WriteLine("Línea: " + (linea != null ? linea.ToString() : null));
                    Console.WriteLine(); // Línea en blanco para separar las filas
                }
            }

            // Permitir edición en el ComboBox
            comboBoxModelos.DropDownStyle = ComboBoxStyle.DropDown;


            // Permitir filtrado dinámico
            comboBoxModelos.KeyUp += ComboBoxModelos_KeyUp;
            

            

        }

        /// <summary>
        /// Filters the model list as the operator types. The text is split on spaces, and a row is
        /// kept only if its NombreModelo contains every word, in any order. For example, "tapa neg"
        /// becomes "NombreModelo LIKE '%tapa%' AND NombreModelo LIKE '%neg%'". The filtered view
        /// has no Sort set, so it follows modelosOriginal's row order rather than alphabetical
        /// order.
        /// </summary>
        private void ComboBoxModelos_KeyUp(object sender, KeyEventArgs e)
        {
            // Evita trigger cuando solo navegas o usas Escape
            if (e.KeyCode == Keys.Down || e.KeyCode == Keys.Up ||
                e.KeyCode == Keys.Return || e.KeyCode == Keys.Escape) return;

            // Filtering only works from modelosOriginal; while that field is null, typing changes
            // nothing in the list.
            if (modelosOriginal == null) return;

            string texto = comboBoxModelos.Text.Trim();

            // Empty or blank text restores every row and opens the list.
            if (string.IsNullOrWhiteSpace(texto))
            {
                // Si no hay texto, restaurar todo
                var dvAll = new DataView(modelosOriginal);
                comboBoxModelos.DataSource = dvAll;
                comboBoxModelos.DisplayMember = "NombreModelo";
                comboBoxModelos.ValueMember = "NombreModelo";
                comboBoxModelos.DroppedDown = true;
            }
            else
            {
                string[] palabras = texto.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                var condiciones = new List<string>();
                foreach (var palabra in palabras)
                {
                    // Escape single quotes
                    string p = palabra.Replace("'", "''");
                    condiciones.Add($"NombreModelo LIKE '%{p}%'");
                }

                var dv = new DataView(modelosOriginal);
                dv.RowFilter = string.Join(" AND ", condiciones);

                // Backup cursor
                int pos = comboBoxModelos.SelectionStart;

                comboBoxModelos.DataSource = dv;
                comboBoxModelos.DisplayMember = "NombreModelo";
                comboBoxModelos.ValueMember = "NombreModelo";

                comboBoxModelos.Text = texto;
                comboBoxModelos.SelectionStart = pos;
                comboBoxModelos.SelectionLength = 0;

                // The list is opened only when at least one model matches, so a search with no
                // matches leaves it closed.
                if (dv.Count > 0)
                {
                    comboBoxModelos.DroppedDown = true;
                }
            }
        }
        /// <summary>
        /// Checks whether production can start for a part number. It returns true when a work order
        /// row exists, its remaining plan covers one SNP and all materials pass. It returns false
        /// after showing a message for a blocked case. It returns null only when a work-order query
        /// returned null and no fallback applied. It runs on a pool thread from EjecutarProceso and
        /// leaves its results in dtWorkOrder and dtMaterials for EjecutarFormYMensaje and the dgvWO
        /// window.
        /// </summary>
        public bool? ProcesarOrden(string numeroParte,string numeroParteCliente)
        {
            Console.WriteLine(numeroParte + "  /   " + numeroParteCliente );
            // ✅ Obtener datos filtrados
            dtWorkOrder = Consulta_Altas.SAP.WorkS.ObtenerDatosFiltradosPorNumeroParte(numeroParte, "C001", 0, true);

            // Verificación de si el DataTable es NULL
            if (dtWorkOrder == null)
            {
                Console.WriteLine("dtWorkOrder es NULL");
            }
            else if (dtWorkOrder.Rows.Count == 0)
            {
                Console.WriteLine("dtWorkOrder está vacío");
            }
            else
            {
                Console.WriteLine("dtWorkOrder tiene datos");
            }

            // Remaining quantity = plan − (OK + scrap). For example, plan 1000, OK 950 and scrap
            // 30 leave 20; with SNP 24, 20 < 24 blocks the order because less than one full SNP is
            // left.
            if (dtWorkOrder != null && dtWorkOrder.Rows.Count > 0)
            {
                DataRow dr = dtWorkOrder.Rows[0];
                string workOrderFila = dr["Work Order"].ToString().Trim();
                double fgCantPlan = Convert.ToDouble(dr["FGCantPlan"]);
                double fgPorProducir1 = Convert.ToDouble(dr["FGCantPlan"]);
                double fgCantOK = Convert.ToDouble(dr["FGCantOK"]);
                double fgCantScr = Convert.ToDouble(dr["FGCantScr"]);
                object snpValue = dr["SNP"];
                // A null SNP counts as 0, so the order is then blocked only when OK plus scrap
                // exceed the plan.
                double snp = snpValue != DBNull.Value ? Convert.ToDouble(snpValue) : 0;
                string wo = dr["Work Order"].ToString().Trim();
                // ✅ Validación del valor en relación con 'snp'
                double check = fgPorProducir1 - (fgCantOK + fgCantScr);
                
                if (check < snp)
                {

                    CerrarLoading();
                    MostrarMensajeTemporal(
                    $"❌ El Plan Ok de la WorkOrder se completo. \n" +
                    $"Area Correspondiente : Control de Produccion(Planeadores)");

                    return false; // 🚨 No continúa porque el check es menor a snp
                }

                // This extra WorkS.PuedeRegistrar gate applies only when Program.olsdos is 1. Its
                // false result returns without a message or closing the loader here;
                // EjecutarProceso closes the loader afterwards.
                if (Program.olsdos == 1)
                {
                    bool isValid = WorkS.PuedeRegistrar(wo, fgPorProducir1);

                    if (!isValid)
                        return false; // Resta negativa → no permitir
                }
            }
            // Reached when the part-number query gave no rows. Only HIGH and POKAYOKE modes retry
            // with the customer part number. In other modes a null table returns null and an empty
            // table returns false with a message.
            if (dtWorkOrder == null || dtWorkOrder.Rows.Count == 0)
            {
                if (Program.modo == "HIGH" || Program.modo == "POKAYOKE")
                {
                    // The customer-number query replaces dtWorkOrder, so all later steps use its
                    // result.
                    if (!string.IsNullOrWhiteSpace(numeroParteCliente))
                    {
                        dtWorkOrder = Consulta_Altas.SAP.WorkS.ObtenerDatosFiltradosPorNumeroParte(numeroParteCliente, "C001", 0, true);
                    }
                    else {
                        // With no customer part number to retry, the outcome depends on the first
                        // query: null returns null, and an empty table returns false with a
                        // message.
                        CerrarLoading();
                        if (dtWorkOrder == null)
                        {
                            Console.WriteLine("dtWorkOrder es NULL");
                            return null;
                        }
                        else
                        {
                            MostrarMensajeTemporal(
                            $"❌ No se encontraron registros de WorkOrder para el numero de parte. \n" +
                            $" Verifique con \nArea Correspondiente : Control de Produccion(Planeadores)");
                            return false;
                        }  

                    }
                    

                    // Verificación de si el DataTable es NULL
                    if (dtWorkOrder == null)
                    {
                        Console.WriteLine("dtWorkOrder es NULL");
                    }
                    else if (dtWorkOrder.Rows.Count == 0)
                    {
                        Console.WriteLine("dtWorkOrder está vacío");
                    }
                    else
                    {
                        Console.WriteLine("dtWorkOrder tiene datos");
                    }

                    // The fallback row gets the same remaining-plan versus SNP check, but not the
                    // PuedeRegistrar gate used for the first query.
                    if (dtWorkOrder != null && dtWorkOrder.Rows.Count > 0)
                    {
                        DataRow dr = dtWorkOrder.Rows[0];
                        double fgCantPlan = Convert.ToDouble(dr["FGCantPlan"]);
                        double fgCantOK = Convert.ToDouble(dr["FGCantOK"]);
                        double fgCantScr = Convert.ToDouble(dr["FGCantScr"]);
                        double snp = dr["SNP"] != DBNull.Value ? Convert.ToDouble(dr["SNP"]) : 0;

                        // ✅ Validación del valor en relación con 'snp'
                        double check = fgCantPlan - (fgCantOK + fgCantScr);
                        if (check < snp)
                        {

                            CerrarLoading();
                            MostrarMensajeTemporal(
                            $"❌ El Plan Ok de la WorkOrder se completo. \n" +
                            $"Area Correspondiente : Control de Produccion(Planeadores)");

                            return false; // 🚨 No continúa porque el check es menor a snp
                        }
                    }
                    else
                    {
                        CerrarLoading();
                        MostrarMensajeTemporal(
                         $"❌ No se encontraron registros de WorkOrder para el numero de parte. \n" +
                         $" Verifique con \nArea Correspondiente : Control de Produccion(Planeadores)");
                        return false;
                    }
                }
                else
                {
                    CerrarLoading();
                    if (dtWorkOrder == null)
                    {
                        Console.WriteLine("dtWorkOrder es NULL");
                        return null;
                    }
                    else
                    {
                        MostrarMensajeTemporal(
                        $"❌ No se encontraron registros de WorkOrder para el numero de parte. \n" +
                        $" Verifique con \nArea Correspondiente : Control de Produccion(Planeadores)");
                        return false;
                    }
                }
            }

            // Impresión de la información de la WorkOrder en la consola
            Console.WriteLine("\n--- Datos de la Work Order ---");
            // Every exit above returns, so from here dtWorkOrder is non-null and has at least one
            // row.
            foreach (DataRow row in dtWorkOrder.Rows)
            {
                Console.WriteLine($"Work Order: {row["Work Order"]}, " +
                                  $"Número Parte: {row["Número Parte"]}, " +
                                  $"Descripción: {row["Descripción"]}, " +
                                  $"SNP: {row["SNP"]}, " +
                                  $"Unid por Pallet: {row["Unid por Pallet"]}, " +
                                  $"FGAlm: {row["FGAlm"]}, " +
                                  $"FGCantPlan: {row["FGCantPlan"]}, " +
                                  $"FGCantOK: {row["FGCantOK"]}, " +
                                  $"FGCantScr: {row["FGCantScr"]}, " +
                                  $"Etiqueta Indivual: {row["EtiquetaIndividual"]}");
            }

            // ✅ Obtener materiales de la WO usando los datos

            string workOrder = dtWorkOrder.Rows[0]["Work Order"].ToString();
            // SNP and plan are converted to int for the materials query; a null SNP becomes 0.
            object snpValue2 = dtWorkOrder.Rows[0]["SNP"];
            int snp2 = snpValue2 != DBNull.Value ? Convert.ToInt32(snpValue2) : 0;
            int fgCantPlan2 = Convert.ToInt32(dtWorkOrder.Rows[0]["FGCantPlan"]);


            // Materials are fetched by the first row's work order number.
            dtMaterials = Consulta_Altas.SAP.WorkS.ObtenerDatosPorWorkOrder(workOrder, snp2, fgCantPlan2);




            // Collects one line per component with low stock, so all warnings appear in a single
            // message.
            List<string> alertas = new List<string>();

            // A null materials table skips the loop; the emptiness check below then returns false.
            if (dtMaterials != null)
            foreach (DataRow row in dtMaterials.Rows)
            {
                string componente = row["Componente"].ToString();
                string descripcion = row["Descripcion"].ToString();
                double hayEnAlm = Convert.ToDouble(row["CantDisAlm"]);   // En stock
                double matUndBom = Convert.ToDouble(row["MatUndBOM"]);   // Por unidad
                // Per-box need = BOM quantity per unit × SNP. For example, 2 per unit × 24 = 48;
                // with 130 in stock, floor(130 / 48) = 2 boxes. If the need is 0 (SNP or BOM 0),
                // cajasCubiertas is 0.
                double totalBuscado = matUndBom * snp2; // Para una caja (SNP)
                int cajasCubiertas = totalBuscado > 0 ? (int)Math.Floor(hayEnAlm / totalBuscado) : 0;
                double materialFaltante = Math.Max(0, totalBuscado - hayEnAlm);

                Console.WriteLine("Componente: " + componente +
                                  ", Descripción: " + descripcion +
                                  $", En Stock: {hayEnAlm}");
                               

                // ⚠️ Si no alcanza para las próximas 3 cajas, agregar al mensaje
                if (Program.olsdos == 1 && cajasCubiertas < 3)
                {
                    string alerta = $"{componente} - {descripcion}: solo material para {cajasCubiertas} cajas";
                    alertas.Add(alerta);
                }
            }

            // 👇 Mostrar en pantalla todas juntas
            if (alertas.Count > 0)
            {
                StringBuilder mensaje = new StringBuilder();
                mensaje.AppendLine("⚠️ Material próximo a agotarse:");
                foreach (var a in alertas) mensaje.AppendLine(a);

                // The low-stock warning is shown before the availability check, so the operator
                // can see it and then a blocking message as well.
                MostrarMensajeTemporal(mensaje.ToString());
            }








            // ✅ Verificación de si el DataTable de materiales está vacío
            if (dtMaterials == null || dtMaterials.Rows.Count == 0)
            {

                // No material rows is treated as a data problem: the loader is closed and the
                // order is rejected.
                CerrarLoading();
                MostrarMensajeTemporal(
                "❌ No se encontraron datos para la Work Order. \n" +
                $"Area Correspondiente : IT(Soporte)");
                return false; // 🔴 No continúa porque no hay materiales disponibles
            }
            else
            {
                // ✅ Verificación de la disponibilidad de materiales
                bool allMaterialsValid = Consulta_Altas.SAP.WorkS.CheckMaterialsAvailability(dtMaterials);

                // The pass/fail decision comes from WorkS.CheckMaterialsAvailability, not from the
                // box counts computed above.
                if (!allMaterialsValid)
                {
                    // The flag is raised only while the materials window is being opened, and
                    // cleared before returning.
                    _abriendoFormulario = true;

                    CerrarLoading();
                    // Requires an open form whose Name is MenuOperador; it becomes the owner of
                    // the materials window.
                    var parentForm = Application.OpenForms["MenuOperador"];

                    // Usando Invoke para asegurarse de que la ejecución de las actualizaciones se realice en el hilo principal de UI
                    if (parentForm.InvokeRequired)
                    {
                        // ProcesarOrden normally runs inside Task.Run, so InvokeRequired is true.
                        // Invoke then creates the window on the owner's UI thread and blocks this
                        // worker until that finishes.
                        parentForm.Invoke(new MethodInvoker(() =>
                        {
                           
                            EjecutarFormYMensaje(parentForm);
                        }));
                    }
                    else
                    {
                        EjecutarFormYMensaje(parentForm);
                    }

                    _abriendoFormulario = false;
                    return false;
                }
                else
                {
                    // **IMPRIMIR TODOS LOS DATOS SI ES VÁLIDO**
                    Console.WriteLine("\n--- Detalle de Materiales ---");
                    // Console detail is printed only when every material passes.
                    foreach (DataRow row in dtMaterials.Rows)
                    {
                        Console.WriteLine($"Work Order: {row["WO"]}, " +
                                          $"Componente: {row["Componente"]}, " +
                                          $"Descripción: {row["Descripcion"]}, " +
                                          $"CantPln: {row["CantPln"]}, " +
                                          $"CantAct: {row["CantAct"]}, " +
                                          $"CantBal: {row["CantBal"]}, " +
                                          $"Almacén: {row["Almacen"]}, " +
                                          $"Ubicación: {row["Ubicacion"]}, " +
                                          $"MatUndBOM: {row["MatUndBOM"]}, " +
                                          $"Cantidad Almacen: {row["CantDisAlm"]}, " +
                                          $"Cantidad Dif: {row["DifCantd"]}");
                    }

                    // The loader is closed here, before returning true.
                    CerrarLoading();
                    Console.WriteLine("✅ Hay suficiente material para continuar.");
                    return true; // ✅ Retorna `true` si todos los materiales son válidos
                }
            }

            
        }

        /// <summary>
        /// Shows at most one dgvWO window holding the current materials and work-order tables. A
        /// new window is topmost and centered over its owner, and a 30-second timer is handed to it
        /// through SetTimer. An already open window is only brought forward, and the shortage
        /// message is shown in both cases. It creates forms, so callers marshal it onto the UI
        /// thread.
        /// </summary>
        private void EjecutarFormYMensaje(Form owner)
        {
            // The lookup is by form Name, so an open window is found only if its Name is dgvWO.
            Form existing = Application.OpenForms["dgvWO"];
            if (existing == null)
            {
                dgvWO formWO = new dgvWO(dtMaterials, dtWorkOrder);

                // A Windows Forms Timer ticks on the UI thread, so closing the form from Tick runs
                // on the thread that owns it. The timer is not started here; it is passed to
                // SetTimer.
                Timer timerDGVWO = new Timer();
                timerDGVWO.Interval = 30000; // 30 segundos
                timerDGVWO.Tick += (tSender, tEventArgs) =>
                {
                    // Aquí cierras el formulario
                    formWO.Close();
                    timerDGVWO.Stop();
                };


                formWO.SetTimer(timerDGVWO);

                formWO.TopMost = true;
                formWO.ShowInTaskbar = false;
                formWO.StartPosition = FormStartPosition.CenterScreen;
                // Showing with an owner keeps the window tied to the MenuOperador form.
                formWO.Show(owner);
                formWO.BringToFront();
                formWO.Focus();
                // Muestra tu mensaje temporal:
                MostrarMensajeTemporal(
                    "❌ No hay suficiente material para continuar.\n" +
                    "Area Correspondiente : Manufactura(Ensamble/Inyeccion/Pintura/Wrapping/Almacen)"
                );
            }
            else
            {
                // Si ya está abierto, simplemente lo traemos al frente y lo enfocamos
                existing.TopMost = true;
                existing.BringToFront();
                existing.Focus();

                // Se vuelve a mostrar el mensaje temporal
                MostrarMensajeTemporal(
                    "❌ No hay suficiente material para continuar.\n" +
                    "Area Correspondiente : Manufactura(Ensamble/Inyeccion/Pintura/Wrapping/Almacen)"
                );
            }
        }
        /// <summary>
        /// Closes the loading window through Invoke on its own thread and clears the field. Later
        /// calls do nothing because the field is then null.
        /// </summary>
        private void CerrarLoading()
        {
            if (loadingForm != null && loadingForm.Visible)
            {
                // Invoke is synchronous, so loadingForm is already null when this method returns.
                loadingForm.Invoke((Action)(() =>
                {
                    loadingForm.Close();
                    loadingForm = null;
                }));
            }
        }
        /// <summary>
        /// Shows a transparent loading window with an animated image, runs ProcesarOrden on a pool
        /// thread with Program.modelo and Program.clientem, then closes the window. The nullable
        /// result is turned into a bool: only a true result returns true, and both false and null
        /// return false.
        /// </summary>
        private async Task<bool> EjecutarProceso()
        {
            // 1️⃣ Mostrar un indicador de carga

             loadingForm = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                BackColor = Color.Black,
                TransparencyKey = Color.Black,
                StartPosition = FormStartPosition.CenterScreen,
                TopMost = true,
                Size = new Size(700, 154),
                ShowInTaskbar = false
            };

            // Black is the form's TransparencyKey, so only the stretched image is visible.
            PictureBox loadingGif = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.StretchImage,
                Image = BelreVex.Properties.Resources.loge,
                BackColor = Color.Transparent
            };

            loadingForm.Controls.Add(loadingGif);
            // The loader is shown and painted on the UI thread before the background work starts.
            loadingForm.Show();
            // DoEvents handles the pending paint messages so the loader is visible before the work
            // begins.
            Application.DoEvents(); // fuerza a que se renderice antes de comenzar la lógica pesada
            this.Refresh();
            
                // 2️⃣ Ejecutar el proceso en segundo plano
                bool? puedeContinuar = await Task.Run(() =>
                {
                // The await resumes on the UI thread, so the closing code below runs where the
                // form was created.
                return ProcesarOrden(Program.modelo, Program.clientem);
                });

           // 3️⃣ Cerrar el indicador de carga sin afectar al form principal
           if (loadingForm != null && loadingForm.Visible)
            {
                loadingForm.Invoke((Action)(() =>
                {
                    loadingForm.Close();
                    loadingForm = null;
                }));
            }


            // 4️⃣ Manejar la respuesta
            if (puedeContinuar == false)
            {
                return false;
            }
            else if (puedeContinuar == true)
            {
                return true;
            }
            else
            {
                // A null result means no work-order table came back, and it is reported to the
                // caller as false.
                Console.WriteLine("⚠️ No se procesó (null)");
                return false;
            }
        }


        /// <summary>
        /// Handles operator input. Enter with a number registers that defect, Enter with other text
        /// is treated as a QR scan when trazabilidad is SI, and Space registers an OK when
        /// trazabilidad is NO. Every successful registration calls Next, then closes the
        /// puedeRegistrarOK gate and starts timerOK. Input arriving before TimerOK_Tick reopens the
        /// gate is ignored.
        /// </summary>
        private void txtDefectos_KeyDown(object sender, KeyEventArgs e)
        {
            
            if(e.KeyCode == Keys.Return)
            {
                
                // Any text that parses as an integer takes the defect path; for example, "7" looks
                // up mapaDefectos[7].
                if (int.TryParse(txtDefectos.Text, out int numDefec))
                {
                    // Verificar si el número de defecto existe en el diccionario
                    if (mapaDefectos.ContainsKey(numDefec))
                    {
                        // While the gate is closed, a valid defect number is silently dropped; the
                        // text is still cleared below.
                        if (puedeRegistrarOK) // Verifica si se puede registrar
                        {
                            // Toma la descripción del defecto
                            string defecDescripcion = mapaDefectos.ContainsKey(numDefec) ? mapaDefectos[numDefec] : "";

                            // For a model with a Daño defect nothing is registered. If formZona is
                            // open, it blinks to draw attention; otherwise a zone-selection form
                            // is opened. The gate stays open in both cases.
                            if (esModelo && defecDescripcion.Equals("Daño", StringComparison.OrdinalIgnoreCase))
                            {
                                if (formZona != null)
                                {
                                    // Parpadeo únicamente si el formulario no es nulo
                                    Task.Run(() =>
                                    {
                                        // Three half-opacity blinks at 100 ms per step take about
                                        // 600 ms. Each change goes through Invoke because the loop
                                        // runs on a pool thread.
                                        for (int i = 0; i < 3; i++)
                                        {
                                            formZona.Invoke((MethodInvoker)(() => formZona.Opacity = 0.5));
                                            Thread.Sleep(100);
                                            formZona.Invoke((MethodInvoker)(() => formZona.Opacity = 1.0));
                                            Thread.Sleep(100);
                                        }
                                    });
                                }
                                else
                                {
                                    // Passes null, the text box and the defect map to
                                    // MostrarSeleccionZona.
                                    MostrarSeleccionZona(null, txtDefectos, mapaDefectos); // Si es null, se crea un nuevo formulario
                                }

                                
                                txtDefectos.Clear();
                                txtDefectos.Focus();
                                return; // ⛔️ NO registrar si es modelo y es Daño
                            }

                            // Insertar el texto en el TextBox
                            txtDefectos.Text = defecDescripcion;
                            txtDefectos.SelectionStart = txtDefectos.Text.Length;

                            Next(); // Ejecutar acción para avanzar

                            // **DESACTIVAR la posibilidad de registrar OK**
                            puedeRegistrarOK = false;
                            timerOK.Start(); // Iniciar temporizador para reactivar
                        }
                    }
                    else
                    {
                        MostrarMensajeTemporal("No existe un defecto con ese número.");
                    }
                }
                // 📌 Verificar si el input es un código QR
                else
                {
                    // Non-numeric text is handled as a QR only when trazabilidad is SI and the
                    // gate is open. Otherwise it falls through to the invalid-number message; for
                    // example, "ABC" with trazabilidad NO shows that message.
                    if (Program.trazabilidad == "SI")
                    {
                        if (puedeRegistrarOK) // Verifica si se puede registrar
                        {
                            // With carga SI, a scan uses MarcarUpdatePinSiNoEscaneado and also
                            // advances the panelCaja cell animation. Without it, a scan uses
                            // MarcarUpdatePinDespuesCarga and has no animation. Both expect the
                            // same four-part QR.
                            if (Program.carga == "SI")
                            {
                                // 1️⃣  Lee y limpia el texto escaneado
                                string scanned = txtDefectos.Text.Trim();

                                // 2️⃣  Separa las 4 partes (Modelo+Sec+…+Id)
                                string[] parts = scanned.Split('+');
                                // For example, "P123+15+88+90" splits into 4 parts and passes,
                                // while "P123+15+88" is rejected. Empty parts still count, so
                                // "A+B++C" has 4 parts.
                                if (parts.Length != 4)
                                {
                                    MostrarMensajeTemporal("QR inválido. Debe tener 4 partes separadas por '+'.");
                                    txtDefectos.Text = "";
                                    return;   // no continúa si el formato está mal
                                }

                                // 3️⃣  Extrae los datos
                                string modelo = parts[0];
                                // The first QR part must equal the selected model's numpartiny
                                // (Program.modeloiny), ignoring case.
                                if (!string.Equals(Program.modeloiny, modelo, StringComparison.OrdinalIgnoreCase))
                                {
                                    MostrarMensajeTemporal("Numero De Parte escaneado No Coincide con el seleccionado.");
                                    e.Handled = true; e.SuppressKeyPress = true;
                                    txtDefectos.Text = "";
                                    return;   // no continúa si el número de parte no coincide
                                }

                                string seqNo = parts[1];
                                string prevId = parts[2];
                                // A fourth part that is not an integer returns at once, without
                                // clearing the text or closing the gate.
                                if (!int.TryParse(parts[3], out int newIdd)) return;

                                // 4️⃣  Actualiza la BD
                                bool ok;
                                // Each scan opens and disposes its own connection rather than
                                // using the shared conn field.
                                using (var conn = Conexion.ObtenerConexion())
                                {
                                    conn.Open();
                                    ok = MarcarUpdatePinSiNoEscaneado(conn, modelo, seqNo, prevId, newIdd);
                                }

                                // When the update fails there is no Next and no animation, but the
                                // gate still closes and timerOK still starts below.
                                if (ok)              // solo si el UPDATE tuvo éxito
                                {
                                    txtDefectos.Text = "OK";

                                    // animar el parpadeo
                                    if (celdaActual < Filas * Columnas)
                                    {
                                        celdaParpadeante = celdaActual;
                                        celdaActual++;
                                        if (celdaParpadeante >= 0 && celdaParpadeante < Filas * Columnas)
                                        {
                                            parpadeosRestantes = 10;
                                            timerlayout.Start();
                                        }
                                        panelCaja.Invalidate();
                                    }

                                    Next();
                                }

                                // reset UI y salir del flujo de QR 2.0

            
                                puedeRegistrarOK = false;
                                timerOK.Start();
                                e.Handled = true; e.SuppressKeyPress = true;
                                txtDefectos.Text = "";
                                return;
                            }
                            // This path runs when carga is not SI and repeats the same format and
                            // model checks.
                            string scanned2 = txtDefectos.Text.Trim();

                            // 2️⃣  Separa las 4 partes (Modelo+Sec+…+Id)
                            string[] parts2 = scanned2.Split('+');
                            if (parts2.Length != 4)
                            {
                                MostrarMensajeTemporal("QR inválido. Debe tener 4 partes separadas por '+'.");
                                txtDefectos.Text = "";
                                return;   // no continúa si el formato está mal
                            }

                            // 3️⃣  Extrae los datos
                            string modelo2 = parts2[0];
                            if (!string.Equals(Program.modeloiny, modelo2, StringComparison.OrdinalIgnoreCase))
                            {
                                MostrarMensajeTemporal("Numero De Parte escaneado No Coincide con el seleccionado.");
                                e.Handled = true;
                                e.SuppressKeyPress = true;
                                txtDefectos.Text = "";
                                return;   // no continúa si el número de parte no coincide
                            }

                            string seqNo2 = parts2[1];
                            string prevId2 = parts2[2];
                            if (!int.TryParse(parts2[3], out int newIdd2)) return;

                            // 4️⃣  Actualiza la BD
                            bool ok2;
                            using (var conn = Conexion.ObtenerConexion())
                            {
                                conn.Open();
                                ok2 = MarcarUpdatePinDespuesCarga(conn, modelo2, seqNo2, prevId2, newIdd2);
                            }

                            // As above, Next runs only when the update reports success, while the
                            // gate always closes.
                            if (ok2)              // solo si el UPDATE tuvo éxito
                            {
                                txtDefectos.Text = "OK";
                                Next();
                            }
                            puedeRegistrarOK = false;
                            timerOK.Start();
                            e.Handled = true; e.SuppressKeyPress = true;
                            txtDefectos.Text = "";
                            return;
                        }   
                    }
                    // Reached when trazabilidad is not SI or the gate is closed.
                    MostrarMensajeTemporal("Por favor, introduce un número válido.");
                }
                // **Evitar que quede seleccionado todo el contenido**
                e.Handled = true;
                e.SuppressKeyPress = true;
                txtDefectos.Text = "";
            }

            // This check is separate from the Enter branch and applies only when trazabilidad is
            // NO; it uses the same gate.
            if (e.KeyCode == Keys.Space && Program.trazabilidad == "NO")
            {
                if (puedeRegistrarOK) // Verifica si se puede registrar
                {
                    txtDefectos.Text = "OK"; // Escribe OK en el TextBox

                    Next(); // Ejecutar acción

                    // **DESACTIVAR la posibilidad de registrar OK**
                    puedeRegistrarOK = false;
                    timerOK.Start(); // Iniciar temporizador para reactivar
                }
            }
        }



        /// <summary>
        /// Each tick flips mostrarColorAlternativo and counts down, and panelCaja repaints.
        /// Starting from 10, there are 10 color flips, and the eleventh tick stops the timer and
        /// restores the normal color.
        /// </summary>
        private void Timerlayout_Tick(object sender, EventArgs e)
        {
            if (parpadeosRestantes > 0)
            {
                // Alternar el color entre la celda activa y la celda parpadeante
                mostrarColorAlternativo = !mostrarColorAlternativo;
                parpadeosRestantes--;
                panelCaja.Invalidate(); // Redibujar con el nuevo color
            }
            else
            {
                // Terminar el parpadeo y revertir al color normal
                timerlayout.Stop();
                mostrarColorAlternativo = false;
                panelCaja.Invalidate();
            }
        }

        /// <summary>
        /// Closes and disposes the shared connection only when it is open. The field keeps
        /// referring to the disposed object.
        /// </summary>
        void FinalizarSesion()
        {
            if (conn != null && conn.State == ConnectionState.Open)
            {
                conn.Close();
                conn.Dispose();
            }
        }

        /// <summary>
        /// Replaces conn with a newly opened connection; any previous connection in the field is
        /// not closed here.
        /// </summary>
        void IniciarSesion()
        {
            conn = Conexion.ObtenerConexion(); // Conexión al servidor remoto
            conn.Open();
        }

        /// <summary>
        /// Makes sure conn is usable: it is created when null, and reopened when Closed or Broken.
        /// </summary>
        void AsegurarConexion()
        {
            if (conn == null)
            {
                conn = Conexion.ObtenerConexion(); ; // Conexión al servidor remoto
            }
            // Verificar si la conexión está cerrada o rota, y reabrir si es necesario
            if (conn.State == ConnectionState.Broken || conn.State == ConnectionState.Closed)
            { 
                // A Broken connection has to be closed before Open can be called again.
                conn.Close();
                conn.Open(); // Reabrir conexión
            }
        }

        /// <summary>
        /// Acts as a one-shot delay: it stops itself and reopens the puedeRegistrarOK gate closed
        /// after each registration.
        /// </summary>
        private void TimerOK_Tick(object sender, EventArgs e)
        {
            timerOK.Stop();
            puedeRegistrarOK = true;
            Console.WriteLine("Timer ejecutado.");
        }

        /// <summary>
        /// Attaches Form1_Click to the control and, recursively, to every descendant existing at
        /// call time. Controls added later are not wired, and calling this twice on the same
        /// control attaches the handler twice.
        /// </summary>
        private void SetGlobalClickFocus(Control control)
        {
            control.Click += Form1_Click;
            foreach (Control child in control.Controls)
            {
                SetGlobalClickFocus(child);
            }
        }
    }
}
