/*
 * Handles the painting operator screen's model selection and entry capture: owner-drawn list and
 * combo boxes, a typed filter over the model list, and defect, OK and QR entry in txtDefectos.
 * Choosing a model copies its part numbers, SNP and mail flag into Program's static fields.
 * ProcesarOrden later reads those fields, on a background thread started by EjecutarProceso, to
 * check the work order's remaining plan and its materials before work may continue. Each accepted
 * entry clears puedeRegistrarOK and starts timerOK, and TimerOK_Tick sets it back, so entries are
 * spaced by that timer. In traceability mode a four-part QR is checked against Program.modeloiny
 * and recorded through the shared connection that AsegurarConexion keeps usable.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json;
using KeyEventArgs = System.Windows.Forms.KeyEventArgs;
using MySql.Data.MySqlClient;
using Timer = System.Windows.Forms.Timer;
using BelreVex.Classes_Modelo_labels;
using System.Data.SQLite;
using System.Drawing.Drawing2D;
using BelreVex.Consulta_Altas;
using BelreVex.Consulta_Altas.SAP;
using System.Threading.Tasks;

namespace BelreVex
{
    public partial class MenuOperadorPintura : BaseScaledForm
    {
        /// <summary>
        /// Owner-draw handler that paints striped rows with a selection highlight; WinForms raises
        /// it only when the ListBox uses an owner-draw DrawMode.
        /// </summary>
        private void ListHistorial_DrawItem(object sender, DrawItemEventArgs e)
        {
            // Windows can raise DrawItem with Index -1, for example on an empty list that gets
            // focus, and indexing Items with it would throw.
            if (e.Index < 0) return; // Verifica que el índice sea válido

            ListBox listBox = (ListBox)sender;

            // Alterna los colores de las filas
            Color backgroundColor = (e.Index % 2 == 0) ? Color.LightGray : Color.White;

            // Si el elemento está seleccionado, resalta con un color diferente
            if ((e.State & DrawItemState.Selected) == DrawItemState.Selected)
            {
                // Selection overrides the stripe. Row 3 would be White as an odd index, but when
                // selected it is drawn in this blue with white text.
                backgroundColor = Color.FromArgb(50, 150, 255); // Color de selección personalizado
            }

            // Color del texto
            Color textColor = (e.State & DrawItemState.Selected) == DrawItemState.Selected ? Color.White : Color.Black;

            // Pinta el fondo
            using (SolidBrush backgroundBrush = new SolidBrush(backgroundColor))
            {
                // The background is filled before the text because anything painted later covers
                // what is already there.
                e.Graphics.FillRectangle(backgroundBrush, e.Bounds);
            }

            // Obtiene el texto del ListBox
            string itemText = listBox.Items[e.Index].ToString();

            // Dibuja el texto
            using (SolidBrush textBrush = new SolidBrush(textColor))
            {
                // Drawing into the e.Bounds rectangle wraps or clips long entries at the row's
                // edges instead of widening the row.
                e.Graphics.DrawString(itemText, e.Font, textBrush, e.Bounds);
            }

            // Dibuja el borde de enfoque si es necesario
            e.DrawFocusRectangle();
        }
        /// <summary>
        /// Paints each dropdown entry of comboBoxpintura in a fixed bold 12-point Arial and ignores
        /// e.Font, so the list's look does not follow the control's Font property.
        /// </summary>
        private void comboBoxpintura_DrawItem(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0) return;

            bool isSelected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;

            // Definir colores
            Color backgroundColor = isSelected ? Color.SteelBlue : Color.LightSteelBlue;
            Color textColor = isSelected ? Color.White : Color.Black;

            // Dibujar fondo
            e.Graphics.FillRectangle(new SolidBrush(backgroundColor), e.Bounds);

            // Dibujar texto
            string itemText = comboBoxpintura.GetItemText(comboBoxpintura.Items[e.Index]);
            // A new font and text brush are created and released for every item drawn.
            using (Font font = new Font("Arial", 12, FontStyle.Bold))
            using (SolidBrush textBrush = new SolidBrush(textColor))
                e.Graphics.DrawString(itemText, font, textBrush, e.Bounds);

            // Dibujar un anillo alrededor
            e.DrawFocusRectangle();
        }

        /// <summary>
        /// Outlines the whole client area of comboBoxpintura in gray.
        /// </summary>
        private void comboBoxpintura_Paint(object sender, PaintEventArgs e)
        {
            // Dibuja un borde alrededor de todo el ComboBox
            ControlPaint.DrawBorder(e.Graphics, comboBoxpintura.ClientRectangle, Color.Gray, ButtonBorderStyle.Solid);
        }


        /// <summary>
        /// Reacts to a model pick. It finds the model's rows in modelos, copies part numbers, SNP
        /// and the mail flag into Program, sets the line and goal labels, shows painter selection
        /// for manual or polish models, tells _jphControl, and loads the model image. Clearing the
        /// selection resets most of these.
        /// </summary>
        private void comboBoxModelos_SelectedIndexChanged(object sender, EventArgs e)
        {


            // SelectedIndex is -1 when nothing is chosen, including right after CargarModelos
            // clears the selection, and that case goes to the reset branch.
            if (comboBoxModelos.SelectedIndex != -1)
            {
                // SelectedValue holds the NombreModelo text because both CargarModelos and the
                // typed filter set ValueMember to that column.
                string modeloSeleccionado = comboBoxModelos.SelectedValue.ToString();
                // Matching ignores case and searches the full modelos table, so several rows can
                // match; only the first one feeds the fields below.
                DataRow[] modeloRows = modelos.Select()
                            .Where(row => row["NombreModelo"].ToString().Equals(modeloSeleccionado, StringComparison.OrdinalIgnoreCase))
                            .ToArray();

                Console.WriteLine($"Modelo seleccionado: {modeloSeleccionado}");
                Console.WriteLine($"Filas encontradas: {modeloRows.Length}");

                foreach (DataRow row in modeloRows)
                {
                    Console.WriteLine("----- Fila encontrada -----");
                    Console.WriteLine("NombreModelo: " + row["NombreModelo"]?.ToString());
                    Console.WriteLine("Linea: " + row["Linea"]?.ToString());
                    Console.WriteLine("Proceso: " + row["Proceso"]?.ToString());
                    Console.WriteLine("Numero de parte: " + row["numpart"]?.ToString());
                    Console.WriteLine("---------------------------");
                }
                // Si se encontró al menos una coincidencia
                if (modeloRows.Length > 0)
                {


                    // 👉 Actualiza el texto del TextBox
                    txtModelo.Text = modeloSeleccionado;

                    //INICIO BUSQUEDA DEL IMG

                    DataRow row = modeloRows[0]; // O cualquier fila específica
                    // DBNull text columns become null here. SNP and correo are read as nullable
                    // ints and fall back to 0.
                    Program.modeloiny = row["numpartiny"] != DBNull.Value ? row["numpartiny"].ToString() : null;
                    Program.modelo = row["numpart"] != DBNull.Value ? row["numpart"].ToString() : null;
                    Program.descripcion = row["NombreModelo"] != DBNull.Value ? row["NombreModelo"].ToString() : null;
                    Program.snp = row.Field<int?>("SNP") ?? 0;
                    Program.correostat = row.Field<int?>("correo") ?? 0;
                    // MOSTRAR LINEA EN NUESTRO COMBOBOX
                    string linea = modeloRows[0]["Linea"].ToString();
                    // Assigning a string to SelectedItem selects an entry only when
                    // comboBoxpintura already holds one equal to this text.
                    comboBoxpintura.SelectedItem = linea;

                    // Each known line sets the goal shown in label20; for example "Linea 2" shows
                    // 95.00%. Any other line text leaves the label as it was.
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

                    // MOSTRAR EL PROCESO Y USAR PINTORES SEGUN SEA EL CASO
                    string proceso = modeloRows[0]["Proceso"].ToString().Trim();
                    Console.WriteLine(proceso);
                    // The painter picker appears when Proceso is MANUAL, or when the model name
                    // contains "polish" or "pulido" in any case, whatever Proceso says. This
                    // branch also replaces the line's percentage with 90.00%.
                    if (proceso == "MANUAL" || (!string.IsNullOrEmpty(modeloSeleccionado) &&
                        (modeloSeleccionado.IndexOf("polish", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        modeloSeleccionado.IndexOf("pulido", StringComparison.OrdinalIgnoreCase) >= 0)))
                    {
                        label15.Visible = true;
                        label20.Text = "90.00%";
                        MostrarPintoresSegunProceso(proceso, modeloSeleccionado);
                        comboBoxPintores.Visible = true;
                    }
                    else
                    {
                        label15.Visible = false;
                        comboBoxPintores.Visible = false;
                    }

                    // _jphControl may be null, so it is told about the model only when present.
                    if (_jphControl != null) _jphControl.SetModelo(modeloSeleccionado);


                    // Uses the image of the first Numimg row whose NumParteClave occurs inside the
                    // selected name. If no row matches, the previous image stays on screen.
                    foreach (DataRow fila in Numimg.Rows)
                    {
                        // Comparar si el modelo seleccionado contiene el NumParteClave
                        if (modeloSeleccionado.IndexOf(fila["NumParteClave"].ToString(), StringComparison.OrdinalIgnoreCase) < 0)
                            continue; // Si no contiene, ir a la siguiente fila

                        object imgField = fila["IMG"];

                        if (imgField == DBNull.Value)
                        {
                            pictureBoxModelo.Image = null; // No hay imagen
                        }
                        else
                        {
                            byte[] imagenBytes = (byte[])imgField;
                            System.Drawing.Image imagenAnterior = pictureBoxModelo.Image;
                            // The decoded image is copied into a new Bitmap so the stream and
                            // temporary image can be disposed at once; an Image from FromStream
                            // needs its stream open for as long as it lives.
                            using (MemoryStream ms = new MemoryStream(imagenBytes))
                            using (System.Drawing.Image imgTemp = System.Drawing.Image.FromStream(ms))
                            {
                                pictureBoxModelo.Image = new System.Drawing.Bitmap(imgTemp);
                            }
                            // The old image is disposed only after the PictureBox points to the
                            // new one, so the control never shows a disposed image.
                            imagenAnterior?.Dispose();
                        }

                        break; // Salir después de procesar la fila correcta
                    }
                    //FIN

                }
            }
            else
            {
                // Deselecting stores empty strings, not null, in the part number fields and tells
                // _jphControl there is no model.
                Program.modeloiny = "";
                Program.modelo = "";
                Program.correostat = 0;
                txtModelo.Text = string.Empty; // Limpiar el TextBox si no hay selección
                pictureBoxModelo.Image = null; // Limpia la imagen al deseleccionar
                if (_jphControl != null) _jphControl.SetModelo("");
            }
        }
        /// <summary>
        /// Loads modelos from ConsultaModeloPintura, binds a view sorted by name to
        /// comboBoxModelos, makes the box typeable and attaches the typed filter.
        /// </summary>
        private void CargarModelos()
        {

            // modelos is the table that SelectedIndexChanged searches; the typed filter reads
            // modelosOriginal instead.
            modelos = ConsultaModeloPintura.GetModelos();
            if (modelos.Rows.Count > 0)
            {
                // Sorting happens on the view, so modelos itself keeps its query order.
                DataView dv = new DataView(modelos);
                dv.Sort = "NombreModelo ASC";

                // Binding a DataSource selects its first row and raises SelectedIndexChanged,
                // which is why the index is set back to -1 below.
                comboBoxModelos.DataSource = dv;
                comboBoxModelos.DisplayMember = "NombreModelo";
                comboBoxModelos.ValueMember = "NombreModelo";
                comboBoxModelos.Font = new Font("Arial", 28, FontStyle.Bold);
                comboBoxModelos.BackColor = Color.SteelBlue;
                comboBoxModelos.ForeColor = Color.Black;
                comboBoxModelos.DropDownHeight = 200;
                comboBoxModelos.FlatStyle = FlatStyle.Flat;


                // With -1, SelectedIndexChanged takes its reset branch and clears Program.modelo
                // and the image.
                comboBoxModelos.SelectedIndex = -1; // Opcional: Para evitar selección inicial

                foreach (DataRow fila in modelos.Rows)
                {
                    var modeloValue = fila["NombreModelo"];
                    var proceso = fila["Proceso"];
                    var linea = fila["Linea"];

                    Console.WriteLine($"NombreModelo: {modeloValue?.ToString()}");
                    Console.WriteLine($"Proceso: {proceso?.ToString()}");
                    Console.WriteLine($"Línea: {linea?.ToString()}");
                    Console.WriteLine();
                }

            }
            // DropDown style lets the operator type into the box, and ComboBoxModelos_KeyUp uses
            // that text as the filter. It is applied even when no models were loaded.
            comboBoxModelos.DropDownStyle = ComboBoxStyle.DropDown;

            // The handler is attached again on every call to this method.
            comboBoxModelos.KeyUp += ComboBoxModelos_KeyUp;
        }

        /// <summary>
        /// Narrows the model list while the operator types: every space-separated word must appear
        /// somewhere in NombreModelo.
        /// </summary>
        private void ComboBoxModelos_KeyUp(object sender, KeyEventArgs e)
        {
            // Evitar ejecutar el filtrado si la tecla es de navegación
            if (e.KeyCode == Keys.Down || e.KeyCode == Keys.Up || e.KeyCode == Keys.Enter || e.KeyCode == Keys.Escape)
                return;

            // Without a source table there is nothing to filter, so typing has no effect.
            if (modelosOriginal == null) return; // Evita error si no hay datos

            string textoIngresado = comboBoxModelos.Text.Trim();

            // Empty or blank text restores the unfiltered view and keeps the list open.
            if (string.IsNullOrWhiteSpace(textoIngresado))
            {
                // Si el campo está vacío, mostrar todos los modelos
                DataView todosModelos = new DataView(modelosOriginal);
                comboBoxModelos.DataSource = todosModelos;
                comboBoxModelos.DisplayMember = "NombreModelo";
                comboBoxModelos.ValueMember = "NombreModelo";
                comboBoxModelos.DroppedDown = true; // Asegurar que el dropdown siga abierto
                return;
            }

            // Divide el texto en palabras
            string[] palabras = textoIngresado.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            // Construye el filtro: cada palabra debe estar en NombreModelo
            List<string> condiciones = new List<string>();
            // For "tapa 12" the filter becomes NombreModelo LIKE '%tapa%' AND NombreModelo LIKE
            // '%12%', so word order does not matter.
            foreach (var palabra in palabras)
            {
                // Escapar apóstrofes por si acaso
                string palabraEscapada = palabra.Replace("'", "''");
                // RowFilter string literals are single-quoted, so an apostrophe inside a word is
                // doubled to stay part of the literal.
                condiciones.Add($"NombreModelo LIKE '%{palabraEscapada}%'");
            }

            string filtro = string.Join(" AND ", condiciones);

            // Aplica el filtro
            DataView dvFiltrado = new DataView(modelosOriginal);
            // The filter goes on a new view, and modelosOriginal itself is never changed.
            dvFiltrado.RowFilter = filtro;

            // Guarda temporalmente el texto ingresado y posición del cursor
            int cursorPos = comboBoxModelos.SelectionStart;

            // Reasigna DataSource
            comboBoxModelos.DataSource = dvFiltrado;
            comboBoxModelos.DisplayMember = "NombreModelo";
            comboBoxModelos.ValueMember = "NombreModelo";

            // Devuelve lo que el usuario había escrito y restaura cursor
            comboBoxModelos.Text = textoIngresado;
            // Rebinding the DataSource can change the edit text, so the typed text and caret
            // position are put back, or the operator's input would be replaced mid-word.
            comboBoxModelos.SelectionStart = cursorPos;
            comboBoxModelos.SelectionLength = 0;

            // Forzar apertura del dropdown si hay resultados
            if (dvFiltrado.Count > 0)
            {
                // The list opens only when something matches; with zero matches it is left as it
                // is.
                comboBoxModelos.DroppedDown = true;
            }
        }

        /// <summary>
        /// Checks that the selected model can be produced now. It returns true when the work order
        /// and materials pass, false when blocked (usually with a message), and null when no work
        /// order table came back. It runs on a thread-pool thread started by EjecutarProceso.
        /// </summary>
        public bool? ProcesarOrden(string numeroParte, string numeroParteCliente)
        {
            Console.WriteLine(numeroParte + "  /   " + numeroParteCliente);
            // Obtener los datos del Work Order
             dtWorkOrder = WorkS.ObtenerDatosFiltradosPorNumeroParte(numeroParte, "C001", 0, true);
            // Depuración: Verificar si dtWorkOrder es null o vacío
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

            // The first lookup uses the internal part number; the else branch handles an empty or
            // missing result.
            if (dtWorkOrder != null && dtWorkOrder.Rows.Count > 0)
            {
                DataRow row = dtWorkOrder.Rows[0];

                string workorder = row["Work Order"].ToString().Trim();

                double planOK = Convert.ToDouble(row["FGCantPlan"]);
                double fgCantPlan = Convert.ToDouble(row["FGCantPlan"]);
                double fgCantOK = Convert.ToDouble(row["FGCantOK"]);
                double fgCantScr = Convert.ToDouble(row["FGCantScr"]);
                object snpValue = row["SNP"];
                double fgSNP = snpValue != DBNull.Value ? Convert.ToDouble(snpValue) : 0;
                string fgWO = row["Work Order"].ToString().Trim();

                // Remaining = plan - (OK + scrap). With plan 1000, OK 950 and scrap 30, 20 remain;
                // with SNP 24 a full box no longer fits, so the order counts as complete.
                double diferencia = fgCantPlan - (fgCantOK + fgCantScr);

                if (diferencia < fgSNP)
                {
                    CerrarLoading();
                    MostrarMensajeTemporal("❌ El Plan Ok de la WorkOrder se completo. \nArea Correspondiente : Control de Produccion(Planeadores)");
                    return false;
                }
                //SKU
                if (Program.olsdos == 1)
                {
                    // In SKU mode (olsdos == 1) WorkS.PuedeRegistrar decides. A false result
                    // returns here without closing the loading form or showing a message;
                    // EjecutarProceso's own close handles the form.
                    bool Resultado = WorkS.PuedeRegistrar(fgWO, fgCantPlan);
                    if (Resultado == false)
                    {
                        return false;
                    }
                }

            }
            else
            {
                //CONDICIONAL PARA LINEA HIGH Y POKAYOKE EN CASO DE QUERER OBTENER INFORMACIÓN CON UN NUMERO DE CLIENTE
                if (Program.modo == "HIGH" || Program.modo == "POKAYOKE")
                {
                    // Only HIGH and POKAYOKE modes retry the lookup with the customer part number.
                    if (!string.IsNullOrWhiteSpace(numeroParteCliente))
                    {
                        dtWorkOrder = WorkS.ObtenerDatosFiltradosPorNumeroParte(numeroParteCliente, "C001", 0, true);

                    }
                    else
                    {
                        // Without a customer part number, a null first result gives null with no
                        // message, while an empty table gives false with a message.
                        CerrarLoading();
                        if (dtWorkOrder == null)
                        {
                            Console.WriteLine("dtWorkOrder es NULL");
                            return null;
                        }
                        else
                        {
                            MostrarMensajeTemporal("❌ No se encontraron registros de WorkOrder para el numero de parte. \n Verifique con \nArea Correspondiente : Control de Produccion(Planeadores)");
                            return false;

                        }
                    }
                    // Depuración: Verificar si dtWorkOrder es null o vacío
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

                    //CONDICIONAL PARA LINEA HIGH Y POKAYOKE
                    if (dtWorkOrder != null && dtWorkOrder.Rows.Count > 0)
                    {
                        DataRow row = dtWorkOrder.Rows[0];

                        double planOK = Convert.ToDouble(row["FGCantPlan"]);
                        double fgCantOK = Convert.ToDouble(row["FGCantOK"]);
                        double fgCantScr = Convert.ToDouble(row["FGCantScr"]);
                        object snpValue = row["SNP"];
                        double fgSNP = snpValue != DBNull.Value ? Convert.ToDouble(snpValue) : 0;



                        // Same remaining-quantity rule as above. A null SNP counts as 0, so any
                        // remainder of 0 or more passes.
                        double diferencia = planOK - (fgCantOK + fgCantScr);

                        if (diferencia < fgSNP)
                        {
                            CerrarLoading();
                            MostrarMensajeTemporal("❌ El Plan Ok de la WorkOrder se completo. \nArea Correspondiente : Control de Produccion(Planeadores)");
                            return false;
                        }

                    }
                    else
                    {
                        CerrarLoading();
                        MostrarMensajeTemporal("❌ No se encontraron registros de WorkOrder para el numero de parte. \n Verifique con \nArea Correspondiente : Control de Produccion(Planeadores)");
                        return false;

                    }
                }
                else
                {
                    // Other modes have no fallback: null gives null, and an empty table gives
                    // false with a message.
                    CerrarLoading();
                    if (dtWorkOrder == null)
                    {
                        Console.WriteLine("dtWorkOrder es NULL");
                        return null;
                    }
                    else
                    {
                            MostrarMensajeTemporal("❌ No se encontraron registros de WorkOrder para el numero de parte. \n Verifique con \nArea Correspondiente : Control de Produccion(Planeadores)");
                            return false;

                    }
                }

            }

            Console.WriteLine("\n--- Datos de la Work Order ---");
            // Every path that found no rows has already returned, so dtWorkOrder has at least one
            // row here.
            foreach (DataRow CCWO in dtWorkOrder.Rows)
            {
                Console.WriteLine($"Work Order: {CCWO["Work Order"]}, " +
                                  $"Número Parte: {CCWO["Número Parte"]}, " +
                                  $"Descripción: {CCWO["Descripción"]}, " +
                                  $"SNP: {CCWO["SNP"]}, " +
                                  $"Unid por Pallet: {CCWO["Unid por Pallet"]}, " +
                                  $"FGAlm: {CCWO["FGAlm"]}, " +
                                  $"FGCantPlan: {CCWO["FGCantPlan"]}, " +
                                  $"FGCantOK: {CCWO["FGCantOK"]}, " +
                                  $"FGCantScr: {CCWO["FGCantScr"]}, " +
                                  $"Etiqueta Indivual: {CCWO["EtiquetaIndividual"]}");
            }


            // Only the first row's order, SNP and planned quantity drive the material query.
            string workOrder = dtWorkOrder.Rows[0]["Work Order"].ToString();


            object snpValue1 = dtWorkOrder.Rows[0]["SNP"];
            // A null SNP becomes 0, which makes each material's per-box requirement 0 below.
            int SNP = snpValue1 != DBNull.Value ? Convert.ToInt32(snpValue1) : 0;
            int CantProducir = Convert.ToInt32(dtWorkOrder.Rows[0]["FGCantPlan"]);

            // Obtener los materiales relacionados con esa Work Order
            dtMaterials = WorkS.ObtenerDatosPorWorkOrder(workOrder, SNP, CantProducir);

            // Collects low-stock notes that are shown together in one message.
            List<string> advertenciasMaterial = new List<string>();

            if (dtMaterials != null)
            foreach (DataRow rowMat in dtMaterials.Rows)
            {
                string componente = rowMat["Componente"].ToString();
                string descripcion = rowMat["Descripcion"].ToString();
                double cantAlm = Convert.ToDouble(rowMat["CantDisAlm"]);
                double matundbom = Convert.ToDouble(rowMat["MatUndBOM"]);

                // Per-box requirement = units per BOM × SNP, and cajasPosibles is the number of
                // whole boxes the stock covers. With MatUndBOM 2 and SNP 24 a box needs 48; stock
                // 120 gives floor(2.5) = 2 boxes, which triggers a warning in SKU mode. A zero
                // requirement gives 0 boxes.
                double cantReqTotal = matundbom * SNP;

                int cajasPosibles = (cantReqTotal > 0)
                    ? (int)Math.Floor(cantAlm / cantReqTotal)
                    : 0;

                double diferencia = Math.Max(0, cantReqTotal - cantAlm);

                Console.WriteLine($"Componente: {componente}, Descripción: {descripcion}, " +
                    $"En Stock: {cantAlm}"
                );

                // ✅ Si la línea es SKU y el material permite menos de 3 cajas → advertencia
                if (Program.olsdos == 1 && cajasPosibles < 3)
                {
                    string mensaje = $"{componente} - {descripcion}: solo material para {cajasPosibles} cajas";

                    advertenciasMaterial.Add(mensaje);
                }
            }

            // Warnings appear before the availability check, so one can show even when the order
            // then passes.
            if (advertenciasMaterial.Count > 0)
            {
                StringBuilder mensaje = new StringBuilder();
                mensaje.AppendLine("⚠️ Material próximo a agotarse:");
                foreach (string advertencia in advertenciasMaterial)
                    mensaje.AppendLine(advertencia);

                MostrarMensajeTemporal(mensaje.ToString());
            }

            // Validar si se obtuvieron materiales
            if (dtMaterials == null || dtMaterials.Rows.Count == 0)
            {
                CerrarLoading();
                MostrarMensajeTemporal($"❌ No se encontraron datos para la Work Order. \nArea Correspondiente : IT(Soporte)");
                return false; // Salir si no hay datos
            }

            // Verificar si hay material suficiente
            bool tieneSuficienteMaterial = WorkS.CheckMaterialsAvailability(dtMaterials);
            // The shortage decision comes from WorkS.CheckMaterialsAvailability; cajasPosibles
            // only feeds the warnings.
            if (!tieneSuficienteMaterial)
            {
                // _abriendoFormulario stays true while the shortage window is being opened and
                // goes back to false before returning.
                _abriendoFormulario = true; 
                CerrarLoading(); 

                // The shortage window's owner is the open form named "MenuOperador". Invoke is
                // used when needed because this method runs on a worker thread, and WinForms
                // controls must be touched on the thread that created them.
                Form menuOperador = Application.OpenForms["MenuOperador"];

                if (menuOperador.InvokeRequired)
                {
                    menuOperador.Invoke((MethodInvoker)(() =>
                    {
                        EjecutarFormYMensaje(menuOperador);
                    }));
                }
                else
                {
                    EjecutarFormYMensaje(menuOperador);
                }
                _abriendoFormulario = false; // 🔹 Al terminar
                return false;
            }

            Console.WriteLine("\n--- Detalle de Materiales ---");
            foreach (DataRow rowDetalle in dtMaterials.Rows)
            {
                Console.WriteLine($"Work Order: {rowDetalle["WO"]}, " +
                                  $"Componente: {rowDetalle["Componente"]}, " +
                                  $"Descripción: {rowDetalle["Descripcion"]}, " +
                                  $"CantPln: {rowDetalle["CantPln"]}, " +
                                  $"CantAct: {rowDetalle["CantAct"]}, " +
                                  $"CantBal: {rowDetalle["CantBal"]}, " +
                                  $"Almacén: {rowDetalle["Almacen"]}, " +
                                  $"Ubicación: {rowDetalle["Ubicacion"]}, " +
                                  $"MatUndBOM: {rowDetalle["MatUndBOM"]}, " +
                                  $"Cantidad Almacen: {rowDetalle["CantDisAlm"]}, " +
                                  $"Cantidad Dif: {rowDetalle["DifCantd"]}");
            }

            CerrarLoading();
            Console.WriteLine("✅ Hay suficiente material para continuar.");
            return true;
        }
        /// <summary>
        /// Shows the dgvWO material detail window owned by owner, or brings an existing one to the
        /// front. The shortage message appears in both cases.
        /// </summary>
        private void EjecutarFormYMensaje(Form owner)
        {
            // The OpenForms indexer matches on the form's Name, so only one dgvWO window is
            // created at a time.
            Form dgvWOForm = Application.OpenForms["dgvWO"];
            if (dgvWOForm == null)
            {
                dgvWO formWO = new dgvWO(dtMaterials, dtWorkOrder);

                // A 30-second WinForms timer closes the new window and stops itself; it is also
                // passed to formWO through SetTimer.
                Timer timerDGVWO = new Timer();
                timerDGVWO.Interval = 30000;
                timerDGVWO.Tick += (tSender, tEventArgs) =>
                {
                    formWO.Close();
                    timerDGVWO.Stop();
                };
                formWO.SetTimer(timerDGVWO);

                formWO.TopMost = true;
                formWO.ShowInTaskbar = false;
                formWO.StartPosition = FormStartPosition.CenterScreen;

                // Show(owner) makes the window owned, so it stays above its owner and minimizes
                // with it.
                formWO.Show(owner);
                formWO.BringToFront();
                formWO.Focus();
                MostrarMensajeTemporal("❌ No hay suficiente material para continuar.\nArea Correspondiente : Manufactura(Ensamble/Inyeccion/Pintura/Wrapping/Almacen)");
            }
            else
            {
                // An existing window is made TopMost and focused instead of opening a second one.
                dgvWOForm.TopMost = true;
                dgvWOForm.BringToFront();
                dgvWOForm.Focus();
                MostrarMensajeTemporal("❌ No hay suficiente material para continuar.\nArea Correspondiente : Manufactura(Ensamble/Inyeccion/Pintura/Wrapping/Almacen)");
            }
        }
        /// <summary>
        /// Closes loadingForm on its own UI thread, so the worker thread running ProcesarOrden can
        /// call it. The field is cleared inside the Invoke, which returns only after the delegate
        /// has run, so callers see null afterwards.
        /// </summary>
        private void CerrarLoading()
        {
            if (loadingForm != null && loadingForm.Visible)
            {
                loadingForm.Invoke((Action)(() =>
                {
                    loadingForm.Close();
                    loadingForm = null;
                }));
            }
        }
        /// <summary>
        /// Shows a borderless loading animation, runs ProcesarOrden off the UI thread with
        /// Program.modelo and Program.clientem, then closes the loading form and maps the result;
        /// only true lets work continue.
        /// </summary>
        private async Task<bool> EjecutarProceso()
        {
            // ⏳ Crear loading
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

            // The GIF fills the borderless window, whose black background is keyed transparent so
            // only the image shows.
            PictureBox loadingGif = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.StretchImage,
                Image = Properties.Resources.loge, // tu gif
                BackColor = Color.Transparent
            };

            loadingForm.Controls.Add(loadingGif);
            loadingForm.Show();
            // DoEvents lets the loading window paint before the UI thread starts waiting on the
            // background work.
            Application.DoEvents();

            // 🟢 Refrescar formulario
            this.Refresh();

            // 🔥 Lanzar tarea en hilo de fondo
            bool? puedeContinuar = await Task.Run(() =>
                    ProcesarOrden(Program.modelo, Program.clientem));

            // 🔥 Siempre cerrar loading aquí después del await
            if (loadingForm != null && loadingForm.Visible)
            {
                // This second close covers paths where ProcesarOrden returned without calling
                // CerrarLoading, such as a refusal from PuedeRegistrar.
                loadingForm.Invoke((Action)(() =>
                {
                    loadingForm.Close();
                    loadingForm = null;
                }));
            }

            // 🔥 Manejar null explícito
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
                // null: tipo excepción, no autorizado, etc. → no hacer nada
                Console.WriteLine("⚠️ No se procesó (null)");
                // null is treated like false for the caller but is logged, which separates it from
                // an ordinary refusal.
                return false;
            }
        }
        //PROCESO EN LINEAS DE INYECCION
        private void txtDefectos_KeyDown(object sender, KeyEventArgs e)
        {
            // Si el usuario presiona Enter
            if (e.KeyCode == Keys.Enter)
            {
                // Verificar si el número ingresado está en el mapa
                if (int.TryParse(txtDefectos.Text, out int numero))
                {
                    // On Enter with a numeric code, a known code registers its mapped defect and
                    // an unknown one shows a message.
                    if (mapaDefectos.ContainsKey(numero))
                    {
                        // While the cooldown runs, a valid code is ignored, and the box is cleared
                        // at the end of the Enter handling.
                        if (puedeRegistrarOK)
                        {


                            string resultado = mapaDefectos.ContainsKey(numero) ? mapaDefectos[numero] : "";

                            // For model parts (esModelo), a "Daño" code needs a zone. If the zone
                            // window is open it blinks three times (opacity 0.5 and 1.0, 100 ms
                            // each); otherwise it is opened. No defect is registered here and the
                            // cooldown is not started.
                            if (esModelo && resultado.Equals("Daño", StringComparison.OrdinalIgnoreCase))
                            {
                                if (formZona != null)
                                {
                                    // The blink runs on a thread-pool thread so Sleep does not
                                    // freeze the UI, and each opacity change is invoked on
                                    // formZona's thread.
                                    Task.Run(() =>
                                    {
                                        for (int i = 0; i < 3; i++)
                                        {
                                            formZona.Invoke((MethodInvoker)(() => formZona.Opacity = 0.5));
                                            System.Threading.Thread.Sleep(100);
                                            formZona.Invoke((MethodInvoker)(() => formZona.Opacity = 1.0));
                                            System.Threading.Thread.Sleep(100);
                                        }
                                    });
                                }
                                else
                                {
                                    MostrarSeleccionZona(null, txtDefectos, mapaDefectos);
                                }

                                txtDefectos.Clear();
                                txtDefectos.Focus();
                                return;
                            }
                            // Next() runs with the defect name in txtDefectos, not the numeric
                            // code.
                            txtDefectos.Text = resultado;
                            txtDefectos.SelectionStart = txtDefectos.Text.Length;

                            Next();
                            // Starts the cooldown; TimerOK_Tick enables registration again.
                            puedeRegistrarOK = false;
                            timerOK.Start();
                        }
                    }
                    else
                    {
                        MostrarMensajeTemporal("No existe un defecto con ese número.");

                    }
                }
                else
                {
                    // Non-numeric text on Enter is treated as a traceability QR only when
                    // trazabilidad is "SI" and the cooldown allows. Otherwise it falls through to
                    // the invalid-number message.
                    if (Program.trazabilidad == "SI")
                    {
                        if (puedeRegistrarOK)
                        {
                            // With carga "SI" the scan goes through MarcarUpdatePinSiNoEscaneado
                            // and advances the box layout. Otherwise MarcarUpdatePinDespuesCarga
                            // is used and the layout does not change.
                            if (Program.carga == "SI")
                            {
                                string rawQR = txtDefectos.Text.Trim(); // ejemplo "128904199-A+W152633D11FFF   +1754915121863+1"
                                // Splitting on '+' must give exactly four parts. For example
                                // "P+A+B+7" gives the part number "P", two text fields and the
                                // integer 7.
                                string[] partes = rawQR.Split('+');

                                if (partes.Length != 4)
                                {
                                    MostrarMensajeTemporal("QR inválido. Debe tener 4 partes separadas por '+'.");
                                    txtDefectos.Text = "";
                                    return;
                                }

                                // The first part must equal Program.modeloiny, ignoring case. That
                                // field is set when a model is selected.
                                string modelo = partes[0];

                                // 🔹 Comparar con Program.modeloiny
                                if (!string.Equals(Program.modeloiny, modelo, StringComparison.OrdinalIgnoreCase))
                                {
                                    MostrarMensajeTemporal("Numero De Parte escaneado No Coincide con el seleccionado.");
                                    e.Handled = true;
                                    e.SuppressKeyPress = true;
                                    txtDefectos.Text = "";
                                    return;
                                }
                                string campo1 = partes[1];
                                string campo2 = partes[2];
                                // A fourth part that is not an integer returns with no message,
                                // keeps the text and does not start the cooldown.
                                if (!int.TryParse(partes[3], out int campo3))
                                    return;

                                // 👉 Ejecutar UPDATE
                                AsegurarConexion();


                                // AsegurarConexion must run first because it creates or reopens
                                // the shared conn used by the update.
                                bool updateOK = MarcarUpdatePinSiNoEscaneado(conn, modelo, campo1, campo2, campo3);

                                if (updateOK)
                                {
                                    this.txtDefectos.Text = "OK";

                                    // Fills the next cell of the Filas × Columnas layout. With 3 ×
                                    // 4 = 12 cells and celdaActual 11, cell 11 blinks and
                                    // celdaActual becomes 12. Later scans still register, but no
                                    // further cell advances.
                                    if (celdaActual < Filas * Columnas)
                                    {
                                        celdaParpadeante = celdaActual;
                                        celdaActual++;

                                        if (celdaParpadeante >= 0 && celdaParpadeante < Filas * Columnas)
                                        {
                                            // Ten ticks of Timerlayout_Tick give five on/off color
                                            // cycles before the timer stops.
                                            parpadeosRestantes = 10;
                                            timerlayout.Start();
                                        }

                                        panelCaja.Invalidate();
                                    }

                                    Next();
                                }

                                // The cooldown starts after every processed scan, whether or not
                                // the update succeeded.
                                puedeRegistrarOK = false;
                                timerOK.Start();

                                e.Handled = true;
                                e.SuppressKeyPress = true;
                                txtDefectos.Text = "";
                                return;
                            }

                            // Same four-part check and part number match as the carga branch, with
                            // a different update call.
                            string rawQR2 = txtDefectos.Text.Trim(); // ejemplo "128904199-A+W152633D11FFF   +1754915121863+1"
                            string[] partes2 = rawQR2.Split('+');

                            if (partes2.Length != 4)
                            {
                                MostrarMensajeTemporal("QR inválido. Debe tener 4 partes separadas por '+'.");
                                txtDefectos.Text = "";
                                return;
                            }

                            string modelo2 = partes2[0];

                            // 🔹 Comparar con Program.modeloiny
                            if (!string.Equals(Program.modeloiny, modelo2, StringComparison.OrdinalIgnoreCase))
                            {
                                MostrarMensajeTemporal("Numero De Parte escaneado No Coincide con el seleccionado.");
                                e.Handled = true;
                                e.SuppressKeyPress = true;
                                txtDefectos.Text = "";
                                return;
                            }
                            string campo12 = partes2[1];
                            string campo22 = partes2[2];
                            if (!int.TryParse(partes2[3], out int campo32))
                                return;

                            // 👉 Ejecutar UPDATE
                            AsegurarConexion();

                            bool updateOK2 = MarcarUpdatePinDespuesCarga(conn, modelo2, campo12, campo22, campo32);

                            if (updateOK2)
                            {
                                this.txtDefectos.Text = "OK";

                                Next();
                            }

                            puedeRegistrarOK = false;
                            timerOK.Start();

                            e.Handled = true;
                            e.SuppressKeyPress = true;
                            txtDefectos.Text = "";
                            return;
                        }
                    }
                    // Reached for non-numeric text outside traceability mode, and in traceability
                    // mode while the cooldown blocks registration.
                    MostrarMensajeTemporal("Por favor, introduce un número válido.");
                }


                // Handled and SuppressKeyPress stop the Enter key from reaching the TextBox, and
                // the box is emptied for the next entry.
                e.Handled = true; // Evitar el sonido del Enter
                e.SuppressKeyPress = true; // Suprimir el evento en el TextBox
                txtDefectos.Text = "";
            }
            // Space registers a plain OK only without traceability; in traceability mode OKs come
            // only from QR scans.
            if (e.KeyCode == Keys.Space)
            {
                if (Program.trazabilidad == "NO")
                {
                    if (puedeRegistrarOK)
                    {
                        txtDefectos.Text = "OK";
                        Next();
                        puedeRegistrarOK = false;
                        timerOK.Start();
                    }
                }
                
            }
        }
        //PARPADEO
        private void Timerlayout_Tick(object sender, EventArgs e)
        {
            // Each tick flips mostrarColorAlternativo and repaints panelCaja. Starting from 10,
            // there are ten flips, then one more tick stops the timer and restores the normal
            // color.
            if (parpadeosRestantes > 0)
            {
                mostrarColorAlternativo = !mostrarColorAlternativo;
                parpadeosRestantes--;
                panelCaja.Invalidate();
            }
            else
            {
                timerlayout.Stop();
                mostrarColorAlternativo = false;
                panelCaja.Invalidate();
            }
        }
        /// <summary>
        /// Closes and disposes conn only when it is Open; the field still refers to the same object
        /// afterwards.
        /// </summary>
        private void FinalizarSesion()
        {
            // Verificar si la conexión no es nula y está abierta
            if (conn != null && conn.State == ConnectionState.Open)
            {
                // Cerrar la conexión de forma segura
                conn.Close();
                conn.Dispose(); // Liberar recursos de la conexión
            }
        }

        private void IniciarSesion()
        {
            // The connection opens at once, so any failure to open shows up from this call.
            conn = Conexion.ObtenerConexion();  // Aquí usas tu conexión personalizada
            conn.Open();                     // Abre inmediatamente la conexión
        }
        /// <summary>
        /// Makes sure conn exists and is open before scan updates, creating it on first use.
        /// </summary>
        private void AsegurarConexion()
        {
            if (conn == null)
            {
                conn = Conexion.ObtenerConexion();
            }

            // Close comes before Open so a Broken connection returns to Closed, because ADO.NET
            // connections open only from the Closed state. Other states, such as Connecting, are
            // left alone.
            if (conn.State == ConnectionState.Broken || conn.State == ConnectionState.Closed)
            {
                conn.Close();
                conn.Open();
            }
        }
        /// <summary>
        /// One-shot end of the registration cooldown: it stops itself and allows the next entry.
        /// </summary>
        private void TimerOK_Tick(object sender, EventArgs e)
        {
            timerOK.Stop();
            puedeRegistrarOK = true;
            Console.WriteLine("Timer ejecutado.");
        }
        /// <summary>
        /// Recursively hooks MenuOperadorPintura_Click on the control and all its descendants. Controls added
        /// later are not included.
        /// </summary>
        private void SetGlobalClickFocus(Control control)
        {
            // Asignar el evento Click a cualquier control
            control.Click += MenuOperadorPintura_Click;

            // Si el control tiene hijos (ej. Panel, GroupBox), recorrerlos también
            foreach (Control child in control.Controls)
            {
                SetGlobalClickFocus(child);
            }
        }

        /// <summary>
        /// Defect codes typed without traceability are submitted automatically at two digits, with
        /// no Enter needed. Non-digits other than Backspace are blocked only when trazabilidad is
        /// "NO", so QR text can still be typed.
        /// </summary>
        private void txtDefectos_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Validar si es número
            if (!char.IsDigit(e.KeyChar) && e.KeyChar != (char)Keys.Back)
            {
                if (Program.trazabilidad == "NO")
                {
                    e.Handled = true;
                }
            }

            // KeyPress runs before the character is added, so the expected text is built by
            // appending it: "1" followed by '7' gives "17", which is code 17.
            string textoTemporal = txtDefectos.Text + e.KeyChar;

            // Only two-character numeric text is handled here; codes of other lengths wait for
            // Enter in txtDefectos_KeyDown.
            if (textoTemporal.Length == 2 && int.TryParse(textoTemporal, out int numero))
            {
                if (Program.trazabilidad == "NO")
                {


                    if (mapaDefectos.ContainsKey(numero))
                    {
                        if (puedeRegistrarOK)
                        {
                            string resultado = mapaDefectos.ContainsKey(numero) ? mapaDefectos[numero] : "";

                            if (esModelo && resultado.Equals("Daño", StringComparison.OrdinalIgnoreCase))
                            {
                                if (formZona != null)
                                {
                                    // Same three-blink attention cue as in the Enter handler, but
                                    // awaiting Task.Delay instead of sleeping.
                                    Task.Run(async () =>
                                    {
                                        for (int i = 0; i < 3; i++)
                                        {
                                            formZona.Invoke((MethodInvoker)(() => formZona.Opacity = 0.5));
                                            await Task.Delay(100);
                                            formZona.Invoke((MethodInvoker)(() => formZona.Opacity = 1.0));
                                            await Task.Delay(100);
                                        }
                                    });
                                }
                                else
                                {
                                    MostrarSeleccionZona(null, txtDefectos, mapaDefectos);
                                }

                                txtDefectos.Clear();
                                txtDefectos.Focus();
                                return;
                            }
                            txtDefectos.Text = resultado;
                            txtDefectos.SelectionStart = txtDefectos.Text.Length;

                            Next();
                            puedeRegistrarOK = false;
                            timerOK.Start();
                        }

                    }
                    else
                    {
                        // An unknown two-digit code clears the box so the next code starts fresh.
                        MostrarMensajeTemporal("No existe un defecto con ese número.");
                        txtDefectos.Clear();
                    }

                    // Handled keeps the second digit from being added, since the text has already
                    // been replaced or cleared above.
                    e.Handled = true;
                }
            }
        }
    }

}
