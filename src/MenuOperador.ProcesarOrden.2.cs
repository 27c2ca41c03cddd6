/*
 * Validates the work order for the part being produced and decides whether the operator may keep
 * scanning. ProcesarOrden runs on a worker thread, started with Task.Run from EjecutarProceso,
 * UpdateTimer_Tick and actu_click. It fills the shared dtWorkOrder and dtMaterials tables, updates
 * Program.snp and Program.jph, and returns true to continue, false to block, or null when the
 * work-order lookup itself gave no table. Each caller then reacts on the UI thread by enabling or
 * disabling txtCodigo, opening the dgvWO material detail form, or showing a connection message. A
 * blinking low-material panel, built by InitLowMaterialAlert and filled by ShowLowMaterialAlert,
 * reports components with stock for five boxes or fewer.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AForge.Video;
using AForge.Video.DirectShow;
using MySql.Data.MySqlClient;
using BelreVex.Consulta_Altas.SAP;
using BelreVex.Rutas.Escaneo_OIT;
using BelreVex.Scan_InternalLabels;
using BelreVex.Ldap;
namespace BelreVex
{
    public partial class MenuOperador : BelreVex.Classes_Modelo_labels.BaseScaledForm
    {
        
/// <summary>
/// Lookup, quota and material checks in a fixed order; the first failing check shows a timed
/// message and returns false. Null is returned only when the lookup returned no DataTable at all
/// and no client-part retry was made. Because this runs off the UI thread, control changes go
/// through Invoke or through helpers such as MostrarMensajeTemporal and CerrarLoading.
/// </summary>
public bool? ProcesarOrden(string numeroParte, string numeroParteCliente)
        {

            // codigoEnsamble is a shared field, so the default written here stays in place for
            // later calls.
            if (string.IsNullOrEmpty(codigoEnsamble))
            {
                codigoEnsamble = "C001";
            }
            // The alternate flag is 1 only when _tipoCaja equals "SNP ALTERNO", ignoring case;
            // every other box type, including null, sends 0 to the lookup.
            int cajaAlterna = string.Equals(_tipoCaja, "SNP ALTERNO", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            Console.WriteLine(numeroParte+"  /   " + numeroParteCliente + "  /  "+ _tipoCaja);
            // The lookup depends on Program.ModoNewBackflushActivo(), and both queries take the
            // same arguments. The result is stored in the dtWorkOrder field, which the callers and
            // EjecutarFormYMensaje read afterwards.
            dtWorkOrder = Program.ModoNewBackflushActivo()
                ? WorkS.ObtenerDatosIxnedorNewBackflushPorNumeroParte(numeroParte, codigoEnsamble, cajaAlterna, true)
                : WorkS.ObtenerDatosFiltradosPorNumeroParte(numeroParte, codigoEnsamble, cajaAlterna, true);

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
            // Only the first row is used. When there are no rows, control goes to the else branch,
            // which can retry with the customer part number.
            if (dtWorkOrder != null && dtWorkOrder.Rows.Count > 0)
            {
                DataRow workOrder = dtWorkOrder.Rows[0];
                string workOrderValue = workOrder["Work Order"].ToString().Trim();

                // FGCantPlan is read before the Program.olsdos block because the release quota
                // check below compares against it.
                double planificado = Convert.ToDouble(workOrder["FGCantPlan"]);

                if (Program.olsdos == 1)
                {
                    string ranActual = workOrder["U_OPTM_RAN"]?.ToString().Trim();
                    string poActual = workOrder["U_PO"]?.ToString().Trim();
                    string poLineActual = workOrder["U_PO_Line"]?.ToString().Trim();

                    // In new backflush mode the RAN column is rebuilt from PO and PO Line, and the
                    // row is updated in place. Example: PO "4500" with PO Line "7" gives PO Line
                    // "007" and RAN "4500007". A non-numeric line such as "A1" is left-padded to
                    // "0A1".
                    if (Program.ModoNewBackflushActivo() &&
                        !string.IsNullOrWhiteSpace(poActual) &&
                        !string.IsNullOrWhiteSpace(poLineActual))
                    {
                        if (int.TryParse(poLineActual, out int poLineNormalized))
                            poLineActual = poLineNormalized.ToString("D3");
                        else
                            poLineActual = poLineActual.PadLeft(3, '0');

                        workOrder["U_PO_Line"] = poLineActual;
                        workOrder["U_OPTM_RAN"] = poActual + poLineActual;
                        ranActual = workOrder["U_OPTM_RAN"].ToString();
                    }

                    // Invoke is needed because this method runs on a worker thread while these
                    // labels belong to the form. The call blocks until the UI thread applies the
                    // layout.
                    this.Invoke((MethodInvoker)(() =>
                    {
                        label21.Text = "95%";
                        AplicarLayoutInfoOls();
                        labelMuestraWO2.Visible = false;
                        labelMuestraRAN2.Visible = false;
                    }));

                    // RAN is only required outside new backflush mode, because in that mode it was
                    // just derived from PO and PO Line. PO and PO Line are always required here.
                    var faltantes = new List<string>();
                    if (!Program.ModoNewBackflushActivo() && string.IsNullOrWhiteSpace(ranActual)) faltantes.Add("RAN");
                    if (string.IsNullOrWhiteSpace(poActual)) faltantes.Add("PO");
                    if (string.IsNullOrWhiteSpace(poLineActual)) faltantes.Add("PO Line");

                    if (faltantes.Any())
                    {
                        MostrarMensajeTemporal("❌ Faltan campos obligatorios: " + string.Join(", ", faltantes) + ".", 5);
                        return false;
                    }

                    Console.WriteLine("✅ Todos los parámetros obligatorios encontrados: RAN, PO y PO Line.");

                    // ✅ Usar solo el número de parte que se pasó a ProcesarOrden
                    string numeroParteActual = numeroParte.Trim();

                    // 🟡 1) SOLO tomar el serial del registro más reciente para esta parte
                    string ultimoSerial = null;
                    int unidadesReportadas = 0;
                    // Any database or other exception during these lookups returns false with a
                    // message, so a failed connection stops scanning instead of passing the quota
                    // check.
                    try
                    {
                        using (MySqlConnection conn = Conexion.ObtenerConexion())
                        {
                            conn.Open();

                            // — Último serial histórico
                            string sqlUltimoSerial = @"SELECT serial_number
                    FROM report_realease
                   WHERE number_part = @part
                ORDER BY updated DESC
                   LIMIT 1;";
                            using (MySqlCommand cmdUlt = new MySqlCommand(sqlUltimoSerial, conn))
                            {
                                cmdUlt.Parameters.AddWithValue("@part", numeroParteActual);
                                object resultUlt = cmdUlt.ExecuteScalar();
                                if (resultUlt != null && resultUlt != DBNull.Value)
                                {
                                    ultimoSerial = resultUlt.ToString();
                                }
                            }

                            if (ultimoSerial != null)
                                Console.WriteLine($"[DEBUG] Último serial para '{numeroParteActual}' → {ultimoSerial}");
                            else
                                Console.WriteLine($"[DEBUG] No hay registro previo de serial para '{numeroParteActual}'.");

                            // — Releases guardados de esta WO
                            string sqlReleases =
                                @"SELECT COUNT(*) 
                      FROM report_realease
                     WHERE work_order = @wo;";
                            // Each row in report_realease with this work order counts as one
                            // released unit. That count is the only input to the quota check
                            // below.
                            using (MySqlCommand cmdCount = new MySqlCommand(sqlReleases, conn))
                            {
                                cmdCount.Parameters.AddWithValue("@wo", workOrderValue);
                                object resultCount = cmdCount.ExecuteScalar();
                                unidadesReportadas = Convert.ToInt32(resultCount);
                            }
                        }
                    }
                    catch (MySqlException ex)
                    {
                        MostrarMensajeTemporal("❌ Error MySQL: " + ex.Message, 5);
                        return false;
                    }
                    catch (Exception ex)
                    {
                        MostrarMensajeTemporal("❌ Error interno al validar la orden: " + ex.Message, 5);
                        return false;
                    }

                    Console.WriteLine("[DEBUG] Releases para WO " + workOrderValue + " = " + unidadesReportadas + " / Planificado = " + planificado);

                    // The count is compared directly with the planned quantity. Example: 50 rows
                    // with FGCantPlan 50 blocks any further scan, and 49 rows lets it continue.
                    if (unidadesReportadas >= planificado)
                    {
                        MostrarMensajeTemporal(
                            "❌ Ya se han liberado " + unidadesReportadas + " unidades de la Work Order " + workOrderValue + ",\n" +
                            "   que es igual o superior al planificado (" + planificado + ").\n" +
                            "   No se permiten más escaneos.",
                            6
                        );

                        return false;
                    }

                }




                planificado = Convert.ToDouble(workOrder["FGCantPlan"]); // ya existe arriba, podemos reutilizar
                // The remaining quantity is plan minus good plus scrap, and it is checked in every
                // mode, not only when Program.olsdos is 1.
                double cantOK = Convert.ToDouble(workOrder["FGCantOK"]);
                double cantScr = Convert.ToDouble(workOrder["FGCantScr"]);

                // ------------------------------
                // Lectura de SNP como double
                // ------------------------------
                object snpRaw = workOrder["SNP"];                // puede venir null o DBNull
                // SNP from the row is used only if it parses as a double greater than zero;
                // otherwise Program.snp is used. Example: plan 100, OK 90 and scrap 4 leave 6.
                // With an SNP of 10, 6 is less than 10, so the order counts as complete because a
                // full box no longer fits.
                double workOrderSnp;

                // Si snpRaw != null, != DBNull, se intenta parsear a double
                if (snpRaw != null && snpRaw != DBNull.Value
                    && double.TryParse(snpRaw.ToString(), out workOrderSnp)
                    && workOrderSnp > 0)
                {
                    // SNP válido en la fila, leído con éxito
                }
                else
                {
                    // Fallback a Program.snp (también double)
                    workOrderSnp = Program.snp;
                }

                // Work Order (string)
                string workOrderNumber = workOrder["Work Order"].ToString().Trim();

                // ------------------------------
                // Cálculo de faltante (double)
                // ------------------------------
                double faltante = planificado - (cantOK + cantScr);

                // ------------------------------
                // Comparación double vs double
                // ------------------------------
                if (faltante < workOrderSnp) // <== compara dos doubles
                {
                    // The loading overlay is closed before the message so the message is not
                    // hidden behind the top-most loading window.
                    CerrarLoading();
                    MostrarMensajeTemporal("❌ El Plan Ok de la WorkOrder se completo. \nArea Correspondiente : Control de Produccion(Planeadores)", 6);
                    return false;
                }

            }
            else
            {
                // Only HIGH and POKAYOKE modes retry the lookup with the customer part number; all
                // other modes stop here.
                if (Program.modo == "HIGH" || Program.modo == "POKAYOKE")
                {
                    
                    Console.WriteLine("LOG EN MODOALTERNO CLIENTE" + numeroParteCliente);
                    // The retry passes 0 as the alternate box flag, whatever _tipoCaja holds.
                    if (!string.IsNullOrWhiteSpace(numeroParteCliente))
                    {
                        // Ejecutar la consulta normalmente
                        dtWorkOrder = Program.ModoNewBackflushActivo()
                            ? WorkS.ObtenerDatosIxnedorNewBackflushPorNumeroParte(numeroParteCliente, codigoEnsamble, 0, true)
                            : WorkS.ObtenerDatosFiltradosPorNumeroParte(numeroParteCliente, codigoEnsamble, 0, true);
                    }
                    else
                    {
                        CerrarLoading(); // <- Oculta el Loading si estaba activo
                        // With no customer part to retry, a null table returns null so the caller
                        // can show its connection error, and an empty table returns false.
                        if (dtWorkOrder == null)
                        {
                            Console.WriteLine("dtWorkOrder es NULL");
                            return null;
                        }
                        MostrarMensajeTemporal("❌ No se encontraron registros de WorkOrder para el numero de parte. \n Verifique con \nArea Correspondiente : Control de Produccion(Planeadores)", 6);
                        return false;
                    }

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

                    // Si ahora trae datos, evaluar faltante
                    if (dtWorkOrder != null && dtWorkOrder.Rows.Count > 0)
                    {
                        // Same remaining-quantity rule as the main branch. The difference is that
                        // a missing SNP column is tolerated here and treated like an empty value.
                        DataRow workOrder = dtWorkOrder.Rows[0];

                        double planificado = Convert.ToDouble(workOrder["FGCantPlan"]);
                        double cantOK = Convert.ToDouble(workOrder["FGCantOK"]);
                        double cantScr = Convert.ToDouble(workOrder["FGCantScr"]);

                        // Lectura de SNP como double
                        object snpRaw = workOrder.Table.Columns.Contains("SNP") ? workOrder["SNP"] : null;
                        double workOrderSnp;
                        if (snpRaw != null && snpRaw != DBNull.Value
                            && double.TryParse(snpRaw.ToString(), out workOrderSnp)
                            && workOrderSnp > 0)
                        {
                            // OK
                        }
                        else
                        {
                            workOrderSnp = Program.snp;
                        }

                        // Calcular faltante y comparar double vs double
                        double faltante = planificado - (cantOK + cantScr);
                        // Same comparison as before: remaining quantity below one SNP box blocks
                        // further scans.
                        if (faltante < workOrderSnp)
                        {
                            CerrarLoading();
                            MostrarMensajeTemporal("❌ El Plan Ok de la WorkOrder se completo. \nArea Correspondiente : Control de Produccion(Planeadores)", 6);
                            return false;
                        }

                    }
                    else
                    {
                        // A null or empty result from the retry returns false, never null.
                        CerrarLoading(); 
                        MostrarMensajeTemporal("❌ No se encontraron registros de WorkOrder para el numero de parte. \n Verifique con \nArea Correspondiente : Control de Produccion(Planeadores)", 6);
                        return false;
                    }
                }
                else
                {
                    CerrarLoading(); // <- Oculta el Loading si estaba activo
                    // Outside HIGH and POKAYOKE, a null table returns null and an empty one
                    // returns false with the planners message.
                    if (dtWorkOrder == null)
                    {
                        Console.WriteLine("dtWorkOrder es NULL");
                        return null;
                    }
                    MostrarMensajeTemporal("❌ No se encontraron registros de WorkOrder para el numero de parte. \n Verifique con \nArea Correspondiente : Control de Produccion(Planeadores)", 6);
                    return false;
                }

            }


            // ✅ Continuar con el resto del procesamiento

            Console.WriteLine("\n--- Datos de la Work Order ---");
            // Reaching this point means every branch above left dtWorkOrder with at least one row.
            string workOrder_ = dtWorkOrder.Rows[0]["Work Order"].ToString();

            // 1) Leer SNP cruda desde la primera fila
            object snp_Raw = dtWorkOrder.Rows[0]["SNP"];

            // 2) Parsear a un entero positivo, con fallback a Program.snp
            if (Program.ModoNewBackflushActivo() &&
                snp_Raw != null && snp_Raw != DBNull.Value &&
                int.TryParse(snp_Raw.ToString(), out int snpValor) &&
                snpValor > 0)
            {
                // Only new backflush mode overwrites the global Program.snp from the row, and only
                // with a positive integer. A value such as "12.5" fails int.TryParse, so
                // Program.snp keeps its earlier value.
                Program.snp = snpValor;
            }

            // From here on every calculation uses this integer snp, which may differ from the
            // double workOrderSnp used for the remaining-quantity check.
            int snp = Program.snp;
            int cantidadPlanificada = Convert.ToInt32(dtWorkOrder.Rows[0]["FGCantPlan"]);
            int unid_Pallet = Convert.ToInt32(dtWorkOrder.Rows[0]["Unid por Pallet"]);

            // Llamar al método para obtener materiales de la Work Order
            if (Program.modo == "FRONTIER" || Program.modo == "VENTILAS" || Program.modo == "FINES")
            {
                // In FRONTIER, VENTILAS and FINES modes snp is passed for both trailing arguments;
                // other modes pass the row's "Unid por Pallet" as the third.
                dtMaterials = WorkS.ObtenerDatosPorWorkOrder(workOrder_, snp, snp);
            }
            else
            {
                dtMaterials = WorkS.ObtenerDatosPorWorkOrder(workOrder_, snp, unid_Pallet);
            }

            // Buscar y mostrar los datos relevantes en dtMaterials
            List<string> alertComponents = new List<string>();  // Componentes para advertencia

            // A null or empty materials table hides the low-material panel and returns false. The
            // IT message appears only for an empty table, not for null.
            if (dtMaterials == null || dtMaterials.Rows.Count == 0)
            {
                CleanupLowMaterialAlert();
                CerrarLoading();
                if (dtMaterials != null && dtMaterials.Rows.Count == 0)
                {
                    MostrarMensajeTemporal("❌ No se encontraron datos para la Work Order.\nArea Correspondiente: IT(SISTEMAS)", 6);

                }
                return false;

            }
            else

            {
                foreach (DataRow row in dtMaterials.Rows)
                {

                    // Rows rejected by WorkS.EsMaterialValidable are skipped, so they never add a
                    // low-material alert.
                    if (!WorkS.EsMaterialValidable(row))
                    {
                        Console.WriteLine("Linea no inventariable, no genera alerta de bajo material: " + WorkS.ObtenerValorTexto(row, "Componente"));
                        continue;
                    }

                    string? componente = row["Componente"].ToString();
                    string? descrip = row["Descripcion"].ToString();
                    double cantidadDisponible = Convert.ToDouble(row["CantDisAlm"]);
                    // The need per box is BOM units times snp, and the number of boxes is the
                    // floor of stock divided by that need. Example: BOM 2 and snp 10 need 20. A
                    // stock of 110 gives 5 boxes, which raises an alert. A need of 0 gives 0
                    // boxes, which also raises an alert.
                    double unidadesBOM = Convert.ToDouble(row["MatUndBOM"]);

                    // Calcular el consumo requerido para un proceso
                    double consumoRequerido = unidadesBOM * snp;

                    // Calcular las Cajas posibles con el material disponible
                    int Cajas_posibles = consumoRequerido > 0 ? (int)Math.Floor(cantidadDisponible / consumoRequerido) : 0;

                    double faltanteConsumo = Math.Max(0, consumoRequerido - cantidadDisponible);

                    Console.WriteLine($"Componente: {componente}, Descripción: {descrip}, " +
                                     $"En Stock: {cantidadDisponible}");

                    // ------------------------------------- VALIDACION BAJO MATERIAL ----------------------
                    if (Cajas_posibles <= 5)
                    {
                        Console.WriteLine($"ENTRO CAJAS POSIBLES ");
                        // Each alert line names the component, its description and the whole boxes
                        // its stock covers.
                        string alertLine = $"{componente} - {descrip}: solo material para {Cajas_posibles} cajas";

                        alertComponents.Add(alertLine);
                    }
                }

                // The panel is refreshed on each run. Any alert shows it, and no alerts hide it,
                // so the panel tracks the latest stock reading.
                if (alertComponents.Count > 0)
                {
                    ShowLowMaterialAlert(alertComponents);
                    alertComponents.Clear();
                }
                else
                {
                    CleanupLowMaterialAlert();
                }

                if (alertComponents.Count > 0)
                {
                    var sb = new StringBuilder();
                    sb.AppendLine("⚠️ Material próximo a agotarse:");

                    foreach (var alerta in alertComponents)
                    {
                        sb.AppendLine(alerta);
                    }

                    MostrarMensajeTemporal(sb.ToString(), 7);
                }

                // Verificar faltantes en tiempo real
                bool materialSuficiente = WorkS.CheckMaterialsAvailability(dtMaterials);

                // When WorkS.CheckMaterialsAvailability reports a shortage, the detail form is
                // opened on the UI thread of the form registered as "MenuOperador".
                // _abriendoFormulario stays true while that happens.
                if (!materialSuficiente)
                {
                    _abriendoFormulario = true;
                    CerrarLoading();
                    var owner = Application.OpenForms["MenuOperador"];

                    if (owner.InvokeRequired)
                    {
                        owner.Invoke((MethodInvoker)(() =>
                        {
                            EjecutarFormYMensaje(owner);
                        }));
                    }
                    else
                    {
                        EjecutarFormYMensaje(owner);
                    }
                    _abriendoFormulario = false;
                    return false;
                }
            }

            Console.WriteLine("\n--- Detalle de Materiales ---");

            // JPH stays 0 when the column is null or does not parse. Math.Round rounds halves to
            // even, so "37.5" becomes 38 and "36.5" becomes 36.
            int jph = 0;

            if (!dtWorkOrder.Rows[0].IsNull("JPH")) // SOLO SE CARGA EL JPH SI LA COLUMNA ESTA COMPLETA
            {
                double valorRaw;
                if (double.TryParse(dtWorkOrder.Rows[0]["JPH"].ToString(), out valorRaw))
                    jph = Convert.ToInt32(Math.Round(valorRaw));
            }


            CerrarLoading();
            // Program.jph is only written on this success path, so failed runs leave the previous
            // value for CargarJPHDesdeWorkOrderAsync.
            Program.jph = jph;
            Console.WriteLine("✅ Hay suficiente material para continuar.");
            return true;
        }




        /// <summary>
        /// Opens at most one dgvWO detail window. If one is already open, it is brought forward
        /// instead of creating a duplicate, and the shortage message is shown in both cases.
        /// </summary>
        private void EjecutarFormYMensaje(Form owner)
        {
            Form formAbierto = Application.OpenForms["dgvWO"];
            if (formAbierto == null)
            {
                // The form receives the current dtMaterials and dtWorkOrder, so it shows the data
                // from the run that found the shortage.
                dgvWO formWO = new dgvWO(dtMaterials, dtWorkOrder);

                // The timer closes the form after 30 seconds. SetTimer hands it to the form, which
                // can restart it on a click.
                System.Windows.Forms.Timer timerDGVWO = new System.Windows.Forms.Timer();
                timerDGVWO.Interval = 30000;  // 30 segundos
                timerDGVWO.Tick += (tSender, tEventArgs) =>
                {
                    formWO.Close();
                    timerDGVWO.Stop();
                };

                // Pasar el timer al formulario para que pueda reiniciarlo si se hace clic
                formWO.SetTimer(timerDGVWO);

                // Asegurar que el formulario aparece en primer plano

                formWO.TopMost = true;
                formWO.ShowInTaskbar = false;
                formWO.StartPosition = FormStartPosition.CenterScreen;
                // The form is shown modeless and owned by the main form, so the worker that called
                // Invoke is not blocked waiting for it to close.
                formWO.Show(owner);
                formWO.BringToFront();
                formWO.Focus();
                MostrarMensajeTemporal("❌ No hay suficiente material para continuar.\nArea Correspondiente : Manufactura(Ensamble/Inyeccion/Pintura/Wrapping/Almacen)", 6);
            }
            else
            {
                // Si el formulario ya está abierto, traerlo al frente y mostrar el mensaje
                formAbierto.TopMost = true;
                formAbierto.BringToFront();
                formAbierto.Focus();
                MostrarMensajeTemporal("❌ No hay suficiente material para continuar.\nArea Correspondiente : Manufactura(Ensamble/Inyeccion/Pintura/Wrapping/Almacen)", 6);
            }
        }

        /// <summary>
        /// Shows a loading overlay, runs ProcesarOrden in the background and turns its three-state
        /// result into true or false. Any result other than true clears dtWorkOrder.
        /// </summary>
        private async Task<bool> EjecutarProceso()
        {
            // Black is both the background and the transparency key, so only the non-black pixels
            // of the image show on screen.
            loadingForm = new Form()
            {
                FormBorderStyle = FormBorderStyle.None,
                BackColor = Color.Black,
                TransparencyKey = Color.Black,
                StartPosition = FormStartPosition.CenterScreen,
                TopMost = true,
                Size = new Size(700, 154),
                ShowInTaskbar = false,
                Tag = "FS_NO_THEME"
            };

            PictureBox loadingGif = new PictureBox()
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.StretchImage,
                Image = BelreVex.Properties.Resources.loge,
                BackColor = Color.Transparent,
                Tag = "FS_NO_THEME"
            };

            loadingForm.Controls.Add(loadingGif);
            loadingForm.Show();
            // DoEvents lets the overlay paint before this method reaches its first await.
            Application.DoEvents();

            // Forzar repintado de toda la ventana base
            this.Refresh();

            // The box type is synchronised before ProcesarOrden reads _tipoCaja. txtModelo.Text is
            // copied on the UI thread because the worker must not read controls.
            SincronizarTipoCajaDesdeComboSnp();

            // Procesar la orden en segundo plano
            string textoModelo = txtModelo.Text;
            bool? puedeContinuar = await Task.Run(() =>
                ProcesarOrden(textoModelo, Program.clientem)
            );

            // Cerrar el GIF al terminar
            if (loadingForm != null && loadingForm.Visible)
            {

                // The Visible check skips this when the overlay was already hidden during
                // processing. The field is cleared after closing so it is not closed again.
                loadingForm.Invoke((Action)(() =>
                {
                    loadingForm.Close();
                    loadingForm = null;
                }));
            }

            // Verificar resultado
            if (puedeContinuar == false)
            {
                // Clearing the table after a failure keeps stale rows from being used by later
                // readers of dtWorkOrder.
                dtWorkOrder?.Clear(); // Libera caché anterior
                return false;
            }
            else if (puedeContinuar == true)
            {
                return true;
            }
            else
            {
                // The connection message is shown only when Program.chequeo is 1, and the flag is
                // reset so the message appears once.
                if (Program.chequeo == 1 && puedeContinuar == null)
                {
                    MostrarMensajeTemporal("ERROR DE CONEXION INTERNET O CONEXION A BASE DE DATOS SAP", 2);
                    Program.chequeo = 0;
                    dtWorkOrder?.Clear();
                    Console.WriteLine("⚠️ No se procesó (null)");
                    return false;
                }

                dtWorkOrder?.Clear();
                return false;
            }
        }
        /// <summary>
        /// Timer handler that re-validates the order, updates the next box number and reacts to the
        /// result. Being async void, an exception thrown after the await goes to the UI thread
        /// instead of back to a caller.
        /// </summary>
        private async void UpdateTimer_Tick(object sender, EventArgs e)
        {
            Console.WriteLine("ENTRANDO A CHECAR MACHIN MATERIAL");
            SincronizarTipoCajaDesdeComboSnp();

            string textoModelo = txtModelo.Text;
            bool? resultado = await Task.Run(() => ProcesarOrden(textoModelo, Program.clientem));

            // The box lookup runs only when Program.olsdos is 1 and a work order row exists,
            // whatever the validation result was.
            if (dtWorkOrder != null && dtWorkOrder.Rows.Count > 0 && Program.olsdos == 1)
            {
                DataRow firstOrder = dtWorkOrder.Rows[0];
                string workOrderValue = firstOrder["Work Order"].ToString().Trim();

                // --- Consulta SQL para recuperar el último BOX
                int lastBox = 0;
                try
                {
                // The box is taken from the most recently updated row for this work order and
                // Program.modelo, which may differ from the txtModelo text passed to
                // ProcesarOrden.
                using (MySqlConnection conn = Conexion.ObtenerConexion())
                using (MySqlCommand cmd = new MySqlCommand(@"
                                SELECT box
                                  FROM report_realease
                                 WHERE work_order  = @wo
                                   AND number_part = @part
                              ORDER BY updated DESC
                                 LIMIT 1;", conn))
                {
                    cmd.Parameters.AddWithValue("@wo", workOrderValue);
                    cmd.Parameters.AddWithValue("@part", Program.modelo);
                    conn.Open();
                    var raw = cmd.ExecuteScalar();
                    Console.WriteLine($"[DEBUG] raw último box para WO='{workOrderValue}', pieza='{Program.modelo}' = {raw ?? "NULL"}");
                    // A missing row or a non-numeric box leaves lastBox at 0, so the next box is
                    // 1. Example: a last box of 12 gives 13.
                    if (raw != null && raw != DBNull.Value && int.TryParse(raw.ToString(), out int b))
                        lastBox = b;
                    Console.WriteLine($"[DEBUG] últimoBox parsed = {lastBox}");
                }

                // Siguiente BOX disponible = siguiente al último guardado
                int nextBox = lastBox + 1;
                // Program.box is shared with the rest of the program as the next box to fill. The
                // labels below run on the UI thread because execution resumes there after the
                // await.
                Program.box = nextBox;

                Console.WriteLine($"[DEBUG] nextBox = {nextBox}");
                // Mostrar en el panel (lo dejas en "+1" respecto del último guardado)
                label18.Text = nextBox.ToString();
                label18.Visible = true;
                label17.Visible = true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[DEBUG] Error al obtener último box: " + ex.Message);
                    MostrarMensajeTemporal("ERROR DE CONEXION INTERNET O CONEXION A BASE DE DATOS SAP", 2);
                }
            }

            // The JPH load is started without being awaited, so the handler goes on to the result
            // checks right away.
            CargarJPHDesdeWorkOrderAsync(Program.jph, Program.modelo);

            Console.WriteLine("SALIENDO DE CHACAR ");

            if (resultado == false)
            {

                // A false result disables scanning until a later run returns true.
                txtCodigo.Enabled = false; // Apaga el textbox en lugar del evento
                                           // Verificar el estado del formulario hijo
                Form? formAbierto = Application.OpenForms["dgvWO"];  // Verifica si el formulario hijo está abierto
                // If ProcesarOrden already opened dgvWO for a material shortage, that window is
                // brought to the front instead of opening a second one.
                if (formAbierto == null)
                {

                    dgvWO formWO = new dgvWO(dtMaterials, dtWorkOrder);  // Pasa datos de materiales y la orden de trabajo
                                                                         // Crear y configurar el Timer
                    System.Windows.Forms.Timer timerDGVWO = new System.Windows.Forms.Timer();
                    timerDGVWO.Interval = 25000;  // 25 segundos
                    timerDGVWO.Tick += (tSender, tEventArgs) =>
                    {
                        formWO.Close();
                        timerDGVWO.Stop();
                    };

                    // Pasar el timer al formulario para que pueda reiniciarlo si se hace clic
                    formWO.SetTimer(timerDGVWO);
                    // ShowDialog blocks this handler until the form closes, either by the user or
                    // by the 25-second timer.
                    formWO.ShowDialog();
                }
                else
                {
                    // Si el formulario ya está abierto, traerlo al frente
                    formAbierto.BringToFront();
                }
            }

            else if (resultado == true)
            {

                // On success the field is left alone if it is already enabled. If txtCodigoWO is
                // visible it gets focus and txtCodigo stays disabled; otherwise scanning is
                // re-enabled.
                if (txtCodigo.Enabled)
                {
                    // El textbox ya está activo, no hacemos nada
                }
                else
                {

                    if (txtCodigoWO.Visible)
                    {
                        txtCodigoWO.Focus();
                        txtCodigoWO.Select();

                    }
                    else
                    {

                        txtCodigo.Enabled = true; // Habilita el textbox
                        MostrarMensajeTemporal("✅ Procediendo con la producción.", 2);
                        txtCodigo.Focus();
                    }

                }
            }
            else
            {
                if (Program.chequeo == 1 && resultado == null)
                {
                    MostrarMensajeTemporal("ERROR DE CONEXION INTERNET O CONEXION A BASE DE DATOS SAP", 2);
                    Program.chequeo = 0;
                    Console.WriteLine("⚠️ No se procesó (null)");
                }
            }
        }
        private void actual_Click(object sender, EventArgs e)
        {

            actu_click();
        }
        /// <summary>
        /// Manual refresh with two guards: a flag against re-entry while a run is in progress, and
        /// a minimum of 60 seconds since the last completed run.
        /// </summary>
        private async void actu_click()
        {
            if (_procesandoOrden)
            {
                Console.WriteLine("ACTUAIZADNO ");
                // Ya se está procesando una orden, salir
                return;
            }

            // Comprobar el límite de 60 segundos entre clics
            if ((DateTime.Now - _ultimoProceso).TotalSeconds < 60)
            {
                // Example: a click 45 seconds after the last completed run is rejected.
                // _ultimoProceso is only set once ProcesarOrden returns, so a run that throws does
                // not start the wait.
                MostrarMensajeTemporal("⚠ Ya se está procesando una orden. Espera a que termine o 1 minuto.", 2);
                return;
            }

            // Set before the first await and cleared in finally, so clicks during the background
            // run return at the first check.
            _procesandoOrden = true; // Bandera para evitar múltiples clics

            try
            {
                SincronizarTipoCajaDesdeComboSnp();

                string textoModelo = txtModelo.Text;
                bool? resultado = await Task.Run(() => ProcesarOrden(textoModelo, Program.clientem));
                _ultimoProceso = DateTime.Now;

                // JPH is reloaded only for a successful run when the JPH panel exists and is
                // visible, and it is awaited before the rest of the handling.
                if (resultado == true && _jphPanel != null && PanelEnsJPH.Visible)
                {
                    await CargarJPHDesdeWorkOrderAsync(Program.jph, Program.modelo);
                }

                if (resultado == false)
                {
                    // The false branch behaves like the timer handler: it disables scanning and
                    // shows or raises the dgvWO detail form.
                    txtCodigo.Enabled = false; // Apaga el textbox en lugar del evento

                    // Verificar el estado del formulario hijo
                    Form ?formAbierto = Application.OpenForms["dgvWO"];  // Verifica si el formulario hijo está abierto

                    if (formAbierto == null)
                    {
                        dgvWO formWO = new dgvWO(dtMaterials, dtWorkOrder);  // Pasa los datos de materiales
                        System.Windows.Forms.Timer timerDGVWO = new System.Windows.Forms.Timer();
                        timerDGVWO.Interval = 25000;  // 25 segundos
                        timerDGVWO.Tick += (tSender, tEventArgs) =>
                        {
                            formWO.Close();
                            timerDGVWO.Stop();
                        };

                        // Pasar el timer al formulario para que pueda reiniciarlo si se hace clic
                        formWO.SetTimer(timerDGVWO);
                        formWO.ShowDialog();

                    }
                    else
                    {
                        // Si el formulario ya está abierto, traerlo al frente
                        formAbierto.BringToFront();
                    }
                }

                else if (resultado == true)
                {

                    if (txtCodigo.Enabled)
                    {
                        // El textbox ya está activo, no hacemos nada
                    }
                    else
                    {

                        if (txtCodigoWO.Visible)
                        {
                            txtCodigoWO.Focus();
                            txtCodigoWO.Select();

                        }
                        else
                        {

                            txtCodigo.Enabled = true; // Habilita el textbox
                            MostrarMensajeTemporal("✅ Procediendo con la producción.", 2);
                            // Only this manual path refreshes the progress bar from dtWorkOrder
                            // when scanning is re-enabled.
                            BelreVex.UI.ZenlanixFillBar.UpdateFromWorkOrder(panelProgreso, dtWorkOrder);
                            txtCodigo.Focus();
                        }

                    }
                }
                else
                {
                    if (Program.chequeo == 1 && resultado == null)
                    {
                        MostrarMensajeTemporal("ERROR DE CONEXION INTERNET O CONEXION A BASE DE DATOS SAP", 2);
                        Program.chequeo = 0;
                        Console.WriteLine("⚠️ No se procesó (null)");
                    }
                }

            }
            finally
            {
                // Resetting in finally keeps the button usable even if processing or the form
                // handling throws.
                _procesandoOrden = false; // Reactivar la opción de hacer clic
            }


        }

        /// <summary>
        /// Hides the NG/DPR info labels and labels 15 to 18, then rebuilds the model info panel.
        /// Multi-part mode keeps its own layout and is skipped.
        /// </summary>
        private void AplicarLayoutInfoOls()
        {
            if (IsMultiPartMode) return;

            // The NG/DPR labels are null-checked because they may not exist; labels 15 to 18 are
            // used directly.
            if (_lblInfoNgCaja != null) _lblInfoNgCaja.Visible = false;
            if (_lblInfoMetaDpr != null) _lblInfoMetaDpr.Visible = false;
            if (_lblInfoDprReal != null) _lblInfoDprReal.Visible = false;
            label15.Visible = false;
            label16.Visible = false;
            label17.Visible = false;
            label18.Visible = false;

            UpdateOperatorModelInfoPanel();
        }

        /// <summary>
        /// Refreshes the model info panel, except in multi-part mode.
        /// </summary>
        internal void ActualizarNgDprInfoOls()
        {
            if (IsMultiPartMode) return;

            UpdateOperatorModelInfoPanel();
        }

        /// <summary>
        /// Builds the low-material panel once, hidden, under txtCodigo. It sets up the 420 ms blink
        /// timer and the rule that hides the panel when txtCodigoWO appears.
        /// </summary>
        private void InitLowMaterialAlert()
        {
            _lowMaterialAlertPanel = new Panel
            {
                Name = "lowMaterialAlertPanel",
                Size = new Size(txtCodigo.Width, 128),
                Location = new Point(txtCodigo.Left, txtCodigo.Bottom + 6),
                BackColor = Color.FromArgb(168, 37, 37),
                BorderStyle = BorderStyle.FixedSingle,
                Visible = false,
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };

            _lowMaterialAlertTitle = new Label
            {
                Dock = DockStyle.Top,
                Height = 36,
                Text = "MATERIAL BAJO",
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 14f, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(120, 20, 20)
            };

            _lowMaterialAlertBody = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.TopLeft,
                Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Padding = new Padding(QrScrollBarWidth, 10, QrScrollBarWidth, 10),
                AutoEllipsis = true
            };

            // The Fill body is added before the Top title so that WinForms docking gives the title
            // its 36-pixel strip first and the body takes the rest.
            _lowMaterialAlertPanel.Controls.Add(_lowMaterialAlertBody);
            _lowMaterialAlertPanel.Controls.Add(_lowMaterialAlertTitle);

            _lowMaterialAlertPanel.Cursor = Cursors.Hand;
            _lowMaterialAlertTitle.Cursor = Cursors.Hand;
            _lowMaterialAlertBody.Cursor = Cursors.Hand;

            // The same handler is attached to the panel and both labels, so a click anywhere on
            // the alert opens the detail.
            _lowMaterialAlertPanel.Click += LowMaterialAlert_Click;
            _lowMaterialAlertTitle.Click += LowMaterialAlert_Click;
            _lowMaterialAlertBody.Click += LowMaterialAlert_Click;

            this.Controls.Add(_lowMaterialAlertPanel);
            _lowMaterialAlertPanel.BringToFront();

            // Each tick swaps the panel and title between the red and orange pairs. The timer is
            // only started by ShowLowMaterialAlert.
            _lowMaterialAlertBlinkTimer = new System.Windows.Forms.Timer { Interval = 420 };
            _lowMaterialAlertBlinkTimer.Tick += (s, e) =>
            {
                _lowMaterialAlertBlinkState = !_lowMaterialAlertBlinkState;
                if (_lowMaterialAlertPanel != null)
                {
                    _lowMaterialAlertPanel.BackColor = _lowMaterialAlertBlinkState
                        ? Color.FromArgb(168, 37, 37)  // rojo principal
                        : Color.FromArgb(214, 104, 35); // naranja intenso de respaldo
                }

                if (_lowMaterialAlertTitle != null)
                {
                    _lowMaterialAlertTitle.BackColor = _lowMaterialAlertBlinkState
                        ? Color.FromArgb(120, 20, 20)  // rojo principal
                        : Color.FromArgb(143, 61, 13); // naranja intenso de respaldo
                }
            };

            // When txtCodigoWO becomes visible the alert is removed so it does not overlap the
            // work-order entry.
            txtCodigoWO.VisibleChanged += (s, e) =>
            {
                if (txtCodigoWO.Visible) CleanupLowMaterialAlert();
            };
        }

        /// <summary>
        /// Shows up to three alert lines below txtCodigo and starts the blink. An empty list, or a
        /// visible txtCodigoWO, removes the alert instead.
        /// </summary>
        private void ShowLowMaterialAlert(IReadOnlyList<string> alertas)
        {
            if (this.IsDisposed || this.Disposing) return;

            if (this.InvokeRequired)
            {
                // Calls from a worker thread are re-posted to the UI thread with a copy of the
                // list, because ProcesarOrden clears its own list right after this call returns.
                List<string> snapshot = alertas != null ? alertas.ToList() : null;
                this.BeginInvoke((MethodInvoker)(() => ShowLowMaterialAlert(snapshot)));
                return;
            }

            if (alertas == null || alertas.Count == 0)
            {
                CleanupLowMaterialAlert();
                return;
            }

            if (txtCodigoWO.Visible)
            {
                CleanupLowMaterialAlert();
                return;
            }

            // Example: five alerts show the first three plus "... y 2 componente(s) mas", followed
            // by the click hint.
            var visibles = alertas.Take(3).ToList();
            var texto = string.Join(Environment.NewLine, visibles);
            if (alertas.Count > visibles.Count)
                texto += $"{Environment.NewLine}... y {alertas.Count - visibles.Count} componente(s) mas";

            texto += Environment.NewLine + "Presione para ver detalle de materiales";

            _lowMaterialAlertBody.Text = texto;

            // The position and width are recomputed on each call so the panel follows txtCodigo if
            // it has moved or been resized since it was built.
            _lowMaterialAlertPanel.Location = new Point(txtCodigo.Left, txtCodigo.Bottom + 6);
            _lowMaterialAlertPanel.Width = txtCodigo.Width;
            _lowMaterialAlertPanel.Height = 132;
            // Blinking starts only if the timer is not already running, so repeated calls do not
            // restart it.
            _lowMaterialAlertPanel.Visible = true;
            _lowMaterialAlertPanel.BringToFront();

            //LAMPARIEO DE BAJO MATERIAL = ALERTA
            if (_lowMaterialAlertBlinkTimer != null && !_lowMaterialAlertBlinkTimer.Enabled)
                _lowMaterialAlertBlinkTimer.Start();
        }
    }
}
