/*
 * Checks that the part number typed on the operator menu has a work order with at least one full
 * box of quantity left and enough BOM material, and returns true to continue, false to reject, or
 * null when the first lookup yields no table and no customer part number is given. ProcesarOrden
 * runs on a worker thread via Task.Run from three UI entry points: the initial process with its
 * loading overlay, the periodic timer tick, and the manual refresh button. Each caller then
 * enables or disables code entry and the FX3G permit from that result. ProcesarOrden leaves its
 * results in the shared dtWorkOrder and dtMaterials fields and in Program.snp and Program.jph,
 * which the callers and the dgvWO material grid read afterwards. When Program.olsdos is 1 it also
 * requires PO data and checks release counts in the MySQL report_realease table, and the timer
 * tick uses that table to show the next box number.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using BelreVex.Classes_Modelo_labels;
using BelreVex.Consulta_Altas.SAP;
using BelreVex.UI;
using BelreVex.Ventanas_Disyuntivas;
using MySql.Data.MySqlClient;

using Application = System.Windows.Forms.Application;

namespace BelreVex
{


    public partial class MenuOperador : BelreVex.Classes_Modelo_labels.BaseScaledForm
    {
        /// <summary>
        /// Uses only the first row returned by the work-order lookup, and falls back to the
        /// customer part number when that lookup finds nothing. The remaining-quantity test is
        /// repeated on both paths. Material rows are then loaded for that work order, and true is
        /// returned only after CheckMaterialsAvailability passes. The method must run off the UI
        /// thread: it marshals its own label changes through Invoke and opens the shortage grid
        /// through the owner form's Invoke.
        /// </summary>
        public bool? ProcesarOrden(string numeroParte, string numeroParteCliente)
        {
            // 1) Asumir el proceso de ensamble
            if (string.IsNullOrEmpty(codigoEnsamble))
                codigoEnsamble = "C001";


            // Case-insensitive match, so "snp alterno" also gives 1; the flag is passed to both
            // lookup variants as the alternate-box mode.
            int modoAlterno = string.Equals(_tipoCaja, "SNP ALTERNO", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            // 2) Llamada al método filtrado

            Console.WriteLine($"{numeroParte}  /   {numeroParteCliente}  /  {_tipoCaja}");

            // The backflush variant takes two extra empty-string arguments. The result replaces
            // the shared dtWorkOrder field, so a table from an earlier run is dropped even when
            // this lookup returns null or no rows.
            dtWorkOrder = Program.ModoNewBackflushActivo()
                ? WorkS.ObtenerDatosIxnedorNewBackflushPorNumeroParte(
                    numeroParte,
                    codigoEnsamble,
                    modoAlterno,
                    true,
                    "",
                    ""
                )
                : WorkS.ObtenerDatosFiltradosPorNumeroParte(
                    numeroParte,
                    codigoEnsamble,
                    modoAlterno,
                    true
                );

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

            // Only row 0 is read below; any further rows returned for the part number are ignored.
            if (dtWorkOrder != null && dtWorkOrder.Rows.Count > 0)
            {
                var firstOrder = dtWorkOrder.Rows[0];

                // The trimmed work order is used as the key for the release count in
                // report_realease.
                string workOrderValue = firstOrder["Work Order"].ToString().Trim();

                // Planned quantity, compared further down against how many releases already exist
                // for this work order.
                double total_planificado = Convert.ToDouble(firstOrder["FGCantPlan"]);

                // PO/RAN validation and the release-count check only apply in this mode; other
                // modes go straight to the remaining-quantity test.
                if (Program.olsdos == 1)
                {
                    // A DBNull cell converts to an empty string, so a null column counts as a
                    // missing field in the checks below.
                    string ranValue = firstOrder["U_OPTM_RAN"]?.ToString().Trim();
                    string poValue = firstOrder["U_PO"]?.ToString().Trim();
                    string poLineValue = firstOrder["U_PO_Line"]?.ToString().Trim();

                    // Normalises the PO line to three characters and rebuilds RAN as PO plus line.
                    // Example: PO "4500123", line "7" becomes "007" and RAN "4500123007"; a
                    // non-numeric line "A" is left-padded to "00A". The values are written back
                    // into the row, so dgvWO and later readers of dtWorkOrder see the normalised
                    // values.
                    if (Program.ModoNewBackflushActivo() && !string.IsNullOrWhiteSpace(poValue) && !string.IsNullOrWhiteSpace(poLineValue))
                    {
                        if (int.TryParse(poLineValue, out var linePo))
                            poLineValue = linePo.ToString("D3");
                        else
                            poLineValue = poLineValue.PadLeft(3, '0');

                        firstOrder["U_PO_Line"] = poLineValue;
                        firstOrder["U_OPTM_RAN"] = poValue + poLineValue;
                        ranValue = firstOrder["U_OPTM_RAN"].ToString();
                    }

                    // ProcesarOrden runs on a worker thread, so the labels must be touched on the
                    // UI thread; Invoke blocks this thread until the lambda has run.
                    this.Invoke((MethodInvoker)(() =>
                    {
                        label21.Text = "95%";
                        AplicarLayoutInfoOls();
                        labelMuestraWO2.Visible = false;
                        labelMuestraRAN2.Visible = false;
                    }));

                    // Outside backflush mode RAN comes straight from the row, so it is checked
                    // here. In backflush mode it is built from PO and line above, so only those
                    // two are required. Example: blank PO and line give "Faltan campos
                    // obligatorios: PO, PO Line."
                    List<string> camposFaltantes = new List<string>();

                    if (!Program.ModoNewBackflushActivo() && string.IsNullOrWhiteSpace(ranValue))
                        camposFaltantes.Add("RAN");

                    if (string.IsNullOrWhiteSpace(poValue))
                        camposFaltantes.Add("PO");

                    if (string.IsNullOrWhiteSpace(poLineValue))
                        camposFaltantes.Add("PO Line");

                    if (camposFaltantes.Any())
                    {
                        MostrarMensajeTemporal("❌ Faltan campos obligatorios: " + string.Join(", ", camposFaltantes) + ".", 5);
                        CerrarLoading();
                        return false;
                    }

                    Console.WriteLine("✅ Todos los parámetros obligatorios encontrados: RAN, PO y PO Line.");


                    // ———————————————————— Comprobar número de serie ————————————————————

                    string partNumber = numeroParte.Trim();
                    // Only written to the debug log; the result does not depend on it.
                    string lastSerial = null;
                    int releasedCount = 0;

                    try
                    {
                        // The using block disposes the connection after both queries, including
                        // when one of them throws.
                        using (MySqlConnection conexionDB = Conexion.ObtenerConexion())
                        {
                            conexionDB.Open();

                            // --- 1) Obtener el último serial para este número de parte ---
                            const string lastSql = @"SELECT serial_number
                    FROM report_realease
                   WHERE number_part = @part
                ORDER BY updated DESC
                   LIMIT 1;";
                            using (var cmd = new MySqlCommand(lastSql, conexionDB))
                            {
                                cmd.Parameters.AddWithValue("@part", partNumber);
                                object result = cmd.ExecuteScalar();
                                // ExecuteScalar returns null when no row matches and DBNull when
                                // serial_number is NULL; both leave lastSerial null.
                                if (result != null && result != DBNull.Value)
                                {
                                    lastSerial = result.ToString();
                                }
                            }

                            if (lastSerial != null)
                            {
                                Console.WriteLine($"[DEBUG] Último serial para '{partNumber}' → {lastSerial}");
                            }
                            else
                            {
                                Console.WriteLine($"[DEBUG] No hay registro previo de serial para '{partNumber}'.");
                            }

                            // --- 2) Contar cuántas veces se ha escaneado esta WO ---
                            const string wo = @"SELECT COUNT(*) 
                      FROM report_realease
                     WHERE work_order = @wo;";
                            using (var cmd = new MySqlCommand(wo, conexionDB))
                            {
                                cmd.Parameters.AddWithValue("@wo", workOrderValue);
                                object got = cmd.ExecuteScalar();
                                // COUNT(*) always returns exactly one row, so got is never null;
                                // zero means this work order has no releases yet.
                                releasedCount = Convert.ToInt32(got);
                            }
                        }
                    }
                    catch (MySqlException ex)
                    {
                        // Any database failure rejects the order with false rather than null, so
                        // callers treat it as a validation failure and not as the connection-error
                        // case.
                        MostrarMensajeTemporal("❌ Error MySQL: " + ex.Message, 5);
                        return false;
                    }
                    catch (Exception ex)
                    {
                        MostrarMensajeTemporal("❌ Error interno al validar la orden: " + ex.Message, 5);
                        return false;
                    }


                    Console.WriteLine("[DEBUG] Releases para WO " + workOrderValue + " = " + releasedCount + " / Planificado = " + total_planificado);

                    // Si ya se liberó la misma cantidad o más que lo planificado, no se permite más:
                    if (releasedCount >= total_planificado)
                    {
                        // The comparison uses >=, so reaching the plan exactly also blocks.
                        // Example: planned 120 with 120 releases is rejected; 119 passes.
                        MostrarMensajeTemporal($"❌ Ya se han liberado {releasedCount} unidades de la Work Order {workOrderValue},\n   que es igual o superior al planificado (" + total_planificado + ").\n   No se permiten más escaneos.", 6);
                        return false;
                    }
                }


                double cantidad = Convert.ToDouble(firstOrder["FGCantPlan"]);

                double general = Convert.ToDouble(firstOrder["FGCantOK"]);
                double scrap = Convert.ToDouble(firstOrder["FGCantScr"]);

                // In backflush mode the box SNP comes from "SNP Caja" when that column exists;
                // otherwise "SNP" is read, and this path expects that column to be present.
                object snpPorCajaValue = Program.ModoNewBackflushActivo() && firstOrder.Table.Columns.Contains("SNP Caja")
                    ? firstOrder["SNP Caja"]
                    : firstOrder["SNP"];
                // Falls back to the global Program.snp when the cell is null, DBNull, non-numeric
                // or not positive. The snpPorCaja <= 0 test is only reached once TryParse has
                // succeeded, which keeps the out variable definitely assigned.
                if ((snpPorCajaValue == null || snpPorCajaValue == DBNull.Value || !double.TryParse(snpPorCajaValue.ToString(), out var snpPorCaja)) || snpPorCaja <= 0)
                    snpPorCaja = Program.snp;

                string workOrder = firstOrder["Work Order"].ToString().Trim();

                // Quantity still to produce. Example: plan 500, OK 420, scrap 30 leaves 50; with
                // an SNP of 60, 50 < 60, so the order is rejected because there is not room for a
                // full box.
                double cantidadfaltante = cantidad - (general + scrap);

                if (cantidadfaltante < snpPorCaja)
                {
                    CerrarLoading();
                    // Shows the diagnostic for both the internal and the customer part number,
                    // then returns false.
                    MostrarDiagnosticoWos(numeroParte, numeroParteCliente);
                    return false;
                }
            }
            else
            {
                // Si dtWorkOrder está vacío, busque en modo alterno con numeroParteCliente
                if (!string.IsNullOrWhiteSpace(numeroParteCliente))
                {
                    // Second lookup by customer part number. The non-backflush variant always
                    // passes 0 as the alternate-box mode here, while the backflush variant keeps
                    // modoAlterno.
                    Console.WriteLine("LOG EN MODOALTERNO CLIENTE" + numeroParteCliente);
                    // Llamada para obtener el registro alterno
                    dtWorkOrder = Program.ModoNewBackflushActivo()
                        ? WorkS.ObtenerDatosIxnedorNewBackflushPorNumeroParte(
                            numeroParteCliente,
                            codigoEnsamble,
                            modoAlterno,
                            true,
                            "",
                            ""
                        )
                        : WorkS.ObtenerDatosFiltradosPorNumeroParte(
                            numeroParteCliente,
                            codigoEnsamble,
                            0,
                            true
                        );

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

                    // The customer-number path skips the PO/RAN and release-count checks and
                    // applies only the remaining-quantity test.
                    if (dtWorkOrder != null && dtWorkOrder.Rows.Count > 0)
                    {
                        DataRow firstOrder = dtWorkOrder.Rows[0];

                        double cantidad = Convert.ToDouble(firstOrder["FGCantPlan"]);

                        double general = Convert.ToDouble(firstOrder["FGCantOK"]);
                        double scrap = Convert.ToDouble(firstOrder["FGCantScr"]);

                        // Unlike the first path, a missing "SNP" column yields null here, which
                        // then falls back to Program.snp.
                        object snpPorCajaValue = Program.ModoNewBackflushActivo() && firstOrder.Table.Columns.Contains("SNP Caja")
                            ? firstOrder["SNP Caja"]
                            : firstOrder.Table.Columns.Contains("SNP") ? firstOrder["SNP"] : null;
                        if ((snpPorCajaValue == null || snpPorCajaValue == DBNull.Value || !double.TryParse(snpPorCajaValue.ToString(), out var snpPorCaja)) || snpPorCaja <= 0)
                            snpPorCaja = Program.snp;

                        double cantidadfaltante = cantidad - (general + scrap);

                        if (cantidadfaltante < snpPorCaja)
                        {
                            CerrarLoading();
                            MostrarDiagnosticoWos(numeroParte, numeroParteCliente);
                            return false;
                        }
                    }
                    else
                    {
                        // The customer-number lookup found nothing usable, so the order is
                        // rejected.
                        CerrarLoading();
                        MostrarDiagnosticoWos(numeroParte, numeroParteCliente);
                        return false;
                    }
                }
                else
                {
                    CerrarLoading();
                    // Null is returned only when the first lookup gave no table and there is no
                    // customer number. Callers combine it with Program.chequeo to tell a
                    // connection error apart from a plain rejection; an empty table gives false
                    // instead.
                    if (dtWorkOrder == null)
                    {
                        Console.WriteLine("dtWorkOrder es NULL");
                        return null;
                    }
                    else
                    {
                        MostrarDiagnosticoWos(numeroParte, numeroParteCliente);
                        return false;
                    }
                }

            }


            // Acceder a las propiedades de la Work Order
            Console.WriteLine("\n--- Datos de la Work Order ---");
            // Every earlier branch without at least one row has returned, so Rows[0] exists here
            // on both paths.
            string workOrderB = dtWorkOrder.Rows[0]["Work Order"].ToString();


            object snpPorCajaPrueba = Program.ModoNewBackflushActivo() && dtWorkOrder.Columns.Contains("SNP Caja")
                ? dtWorkOrder.Rows[0]["SNP Caja"]
                : dtWorkOrder.Rows[0]["SNP"];
            // In backflush mode a positive integer box SNP replaces the global Program.snp used
            // for material sizing below. int.TryParse rejects decimals, so a cell of "60.0" leaves
            // the global unchanged.
            if (Program.ModoNewBackflushActivo() && snpPorCajaPrueba != null && snpPorCajaPrueba != DBNull.Value && int.TryParse(snpPorCajaPrueba.ToString(), out var snpPorCajaActualizado) && snpPorCajaActualizado > 0)
            {
                Program.snp = snpPorCajaActualizado;
            }

            int snp = Program.snp;


            int planificado = Convert.ToInt32(dtWorkOrder.Rows[0]["FGCantPlan"]);

            // Pallet units are read unconditionally, although they are only passed in the
            // non-FRONTIER/VENTILAS/FINES branch.
            int unidadporpallet = Convert.ToInt32(dtWorkOrder.Rows[0]["Unid por Pallet"]);


            // Con la Work Order se obtienen los materiales requeridos.
            if ((Program.modo == "FRONTIER") || (Program.modo == "VENTILAS") || (Program.modo == "FINES")) // SE SUMAN LAS PZS
            {
                // For these three modes the SNP is passed as the third argument as well, in place
                // of the pallet units used by the other modes.
                dtMaterials = WorkS.ObtenerDatosPorWorkOrder(workOrderB, snp, snp);
            }
            else
            {
                dtMaterials = WorkS.ObtenerDatosPorWorkOrder(workOrderB, snp, unidadporpallet);
            }


            List<string> lowMaterialAlerts = new List<string>();
            // A null and an empty material table both reject the order, but the IT message is
            // shown only for an empty table. Any earlier low-material alert is removed first.
            if (dtMaterials == null || dtMaterials.Rows.Count == 0)
            {
                CleanupLowMaterialAlert();
                CerrarLoading();
                if (dtMaterials != null && dtMaterials.Rows.Count == 0)
                    MostrarMensajeTemporal("❌ No se encontraron datos para la Work Order.\nArea Correspondiente: IT(SISTEMAS)", 6);

                return false;
            }
            else
            {
                foreach (DataRow row in dtMaterials.Rows)
                {
                    // Rows that EsMaterialValidable rejects are skipped; the code logs them as
                    // non-inventory lines, and they raise no low-stock alert.
                    if (!WorkS.EsMaterialValidable(row))
                    {
                        Console.WriteLine("Linea no inventariable, no genera alerta de bajo material: " + WorkS.ObtenerValorTexto(row, "Componente"));
                        continue;
                    }

                    string componente = row["Componente"].ToString();
                    string descripcion = row["Descripcion"].ToString();
                    double cantidadDisponible = Convert.ToDouble(row["CantDisAlm"]);
                    double matUndBOM = Convert.ToDouble(row["MatUndBOM"]);

                    // Estimates whole boxes from stock. Example: MatUndBOM 2 and SNP 50 need 100
                    // per box; with 250 in stock, Floor(2.5) gives 2 boxes. A zero requirement
                    // gives 0 boxes, so such a line is counted against the threshold as if it had
                    // no material.
                    double requerido = matUndBOM * snp; // material requerido por caja
                    int cajasPosiblesEstimadas = requerido > 0 ? (int)Math.Floor(cantidadDisponible / requerido) : 0;
                    double faltanteParaMasCaja = Math.Max(0, requerido - cantidadDisponible);

                    Console.WriteLine($"Componente: {componente}, Descripción: {descripcion}, " +
                                      $"En Stock: {cantidadDisponible}");

                    // The comparison uses <=, so a component with exactly
                    // LowMaterialBoxesThreshold boxes left is also reported.
                    if (cajasPosiblesEstimadas <= LowMaterialBoxesThreshold)
                    {

                        Console.WriteLine("ENTRO CAJAS POSIBLES ");
                        string alerta = $"{componente} - {descripcion}: solo material para {cajasPosiblesEstimadas} cajas";
                        lowMaterialAlerts.Add(alerta);
                    }
                }

                if (lowMaterialAlerts.Count > 0)
                {
                    // Shows all low-stock lines together; when none qualify,
                    // CleanupLowMaterialAlert removes any alert left from an earlier run, so it
                    // does not stay up after stock recovers.
                    ShowLowMaterialAlert(lowMaterialAlerts);
                    lowMaterialAlerts.Clear();
                }
                else
                {
                    CleanupLowMaterialAlert();
                }

                if (lowMaterialAlerts.Count > 0)
                {
                    StringBuilder alerta = new StringBuilder();
                    alerta.AppendLine("⚠️ Material próximo a agotarse:");
                    foreach (var item in lowMaterialAlerts)
                        alerta.AppendLine(item);

                    MostrarMensajeTemporal(alerta.ToString(), 7);
                }

                // Verificar disponibilidad de materiales
                bool suficienteMaterial = WorkS.CheckMaterialsAvailability(dtMaterials);
                // On a shortage the material grid is opened on the owner's UI thread. Because this
                // method runs inside Task.Run, InvokeRequired is expected to be true.
                // _abriendoFormulario is raised only for the time the grid is being opened.
                if (!suficienteMaterial)
                {
                    _abriendoFormulario = true;
                    CerrarLoading();
                    Form owner = Application.OpenForms["MenuOperador"];
                    if (owner.InvokeRequired)
                    {
                        owner.Invoke(new MethodInvoker(() =>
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

                Console.WriteLine("\n--- Detalle de Materiales ---");

                // Leer el valor de JPH
                int jph = 0;


                // JPH is rounded to the nearest whole number, so "103.86591603" becomes 104. A
                // null or unparsable value leaves 0, and that value is stored in Program.jph for
                // the JPH panel loaded by the callers.
                if (!dtWorkOrder.Rows[0].IsNull("JPH"))
                {
                    string jphStr = dtWorkOrder.Rows[0]["JPH"].ToString();  // Ej. "103.86591603"
                    if (double.TryParse(jphStr, out double jphExact))
                    {
                        // Redondear al entero más cercano
                        jph = Convert.ToInt32(Math.Round(jphExact));
                    }
                }


                // Closes the loading overlay before the success result is returned.
                CerrarLoading();

                Program.jph = jph;
                Console.WriteLine("✅ Hay suficiente material para continuar.");
                return true;
            }
        }

        /// <summary>
        /// Must run on the UI thread. If a dgvWO grid is already open it is brought to the front
        /// instead of opening a second one; either way the same shortage message is shown.
        /// </summary>
        void EjecutarFormYMensaje(Form owner)
        {
            Form formWOOpen = Application.OpenForms["dgvWO"];

            if (formWOOpen == null)
            {
                dgvWO formWO = new dgvWO(dtMaterials, dtWorkOrder);
                // A Windows Forms timer, so its Tick runs on the UI thread and can close the grid
                // directly. Nothing here starts it; it is handed to the grid through SetTimer, and
                // its handler closes the grid 30 seconds after the first tick.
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
                // Shown non-modal with the menu as owner, so this call returns at once and the
                // grid stays above the menu.
                formWO.Show(owner);
                formWO.BringToFront();
                formWO.Focus();

                MostrarMensajeTemporal("❌ No hay suficiente material para continuar.\nArea Correspondiente : Manufactura(Ensamble/Inyeccion/Pintura/Wrapping/Almacen)", 6);
            }
            else
            {
                formWOOpen.TopMost = true;
                formWOOpen.BringToFront();
                formWOOpen.Focus();

                MostrarMensajeTemporal("❌ No hay suficiente material para continuar.\nArea Correspondiente : Manufactura(Ensamble/Inyeccion/Pintura/Wrapping/Almacen)", 6);
            }
        }


        /// <summary>
        /// Shows a borderless overlay whose black background is made see-through by
        /// TransparencyKey, so only the GIF is visible. DoEvents and Refresh let it paint before
        /// the validation starts. The tri-state result is then collapsed to a bool for the caller.
        /// </summary>
        private async Task<bool> EjecutarProceso()
        {
            loadingForm = new Form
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

            PictureBox loadingGif = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.StretchImage,
                Image = Properties.Resources.loge,
                BackColor = Color.Transparent,
                Tag = "FS_NO_THEME"
            };

            loadingForm.Controls.Add(loadingGif);
            loadingForm.Show();
            Application.DoEvents();
            this.Refresh();

            // Must run before ProcesarOrden, which reads _tipoCaja to choose the alternate-box
            // mode.
            SincronizarTipoCajaDesdeComboSnp();

            // The textbox is read here on the UI thread, because the worker started by Task.Run
            // cannot touch controls.
            string textoModelo = txtModelo.Text;
            bool? puedeContinuar = await Task.Run(() => ProcesarOrden(textoModelo, Program.clientem));

            // Cerrar formulario de carga si sigue visible
            if (loadingForm != null && loadingForm.Visible)
            {
                loadingForm.Invoke((MethodInvoker)(() =>
                {
                    loadingForm.Close();
                    loadingForm = null;
                }));
            }

            // On a rejection the FX3G permit is revoked and the rows in dtWorkOrder are cleared,
            // so later readers see an empty table instead of stale data.
            if (puedeContinuar == false)
            {
                DeactivateFx3gPermit("Validación de WO/material fallida.");
                dtWorkOrder?.Clear();
                return false;
            }

            if (puedeContinuar == true)
            {
                return true;
            }
            else if (Program.chequeo == 1)
            {
                DeactivateFx3gPermit("Error de conexión durante validación.");
                MostrarMensajeTemporal("ERROR DE CONEXION INTERNET O CONEXION A BASE DE DATOS SAP", 2);
                Program.chequeo = 0;
                dtWorkOrder?.Clear();
                Console.WriteLine("⚠️ No se procesó (null)");
                return false;
            }
            else
            {
                // Limpiar si no hay datos válidos
                dtWorkOrder?.Clear();
                return false;
            }
        }

        /// <summary>
        /// Revalidates the same order in the background. After the await it is back on the UI
        /// thread, where it sets the next box number and the entry controls from the result. Unlike
        /// the manual refresh it has no re-entry guard.
        /// </summary>
        private async void UpdateTimer_Tick(object sender, EventArgs e)
        {
            Console.WriteLine("ENTRANDO A CHECAR MACHIN MATERIAL");

            SincronizarTipoCajaDesdeComboSnp();

            string textoModelo = txtModelo.Text;
            bool? resultado = await Task.Run(() => ProcesarOrden(textoModelo, Program.clientem));
            int lastBox = 0;

            // Checks whatever ProcesarOrden left in dtWorkOrder, so the box lookup also runs after
            // a false result as long as the table still has rows.
            if (dtWorkOrder != null && dtWorkOrder.Rows.Count > 0)
            {


                if (Program.olsdos == 1)
                {
                    DataRow firstOrder = dtWorkOrder.Rows[0];
                    string workOrderValue = firstOrder["Work Order"].ToString().Trim();

                    try
                    {
                    // This query runs synchronously on the UI thread after the await.
                    using (MySqlConnection conn = Conexion.ObtenerConexion())
                    {
                        const string sql = @"
                                SELECT box
                                  FROM report_realease
                                 WHERE work_order  = @wo
                                   AND number_part = @part
                              ORDER BY updated DESC
                                 LIMIT 1;";

                        using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                        {
                            cmd.Parameters.AddWithValue("@wo", workOrderValue);
                            // The part filter uses Program.modelo rather than the textbox text
                            // that was validated above.
                            cmd.Parameters.AddWithValue("@part", Program.modelo);

                            conn.Open();
                            object raw = cmd.ExecuteScalar();
                            Console.WriteLine($"[DEBUG] raw último box para WO='{workOrderValue}', pieza='{Program.modelo}' = {raw ?? "NULL"}");

                            // Without a previous release, or with a value that does not parse,
                            // lastBox stays 0 and the next box is 1; a previous box 7 gives 8.
                            if (raw != null && raw != DBNull.Value && int.TryParse(raw.ToString(), out int b))
                                lastBox = b;

                            Console.WriteLine($"[DEBUG] últimoBox parsed = {lastBox}");
                        }
                    }

                    int nextBox = lastBox + 1;
                    Program.box = nextBox;
                    Console.WriteLine($"[DEBUG] nextBox = {nextBox}");

                    // Makes the box labels visible again after AplicarLayoutInfoOls hid them
                    // during validation.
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

            }


            // Not awaited, so the JPH load runs alongside the code below, and a failure in it is
            // not seen by this handler. It uses Program.jph, which ProcesarOrden updates only when
            // it returns true.
            _ = CargarJPHDesdeWorkOrderAsync(Program.jph, Program.modelo);

            // Receives the raw tri-state result, including null.
            TryOpenFinaBoxAfterScheduledValidation(resultado);

            Console.WriteLine("SALIENDO DE CHACAR ");

            // On failure code entry is locked and the material grid is opened modally. ShowDialog
            // holds this handler until the grid closes, by hand or 25 seconds after the timer
            // first ticks.
            if (resultado == false)
            {
                DeactivateFx3gPermit("Revalidación de WO/material fallida.");
                txtCodigo.Enabled = false;

                // Verifica si ya está abierto un formulario
                Form formAbierto = Application.OpenForms["dgvWO"];

                if (formAbierto == null)
                {
                    dgvWO formWO = new dgvWO(dtMaterials, dtWorkOrder);
                    Timer timerDGVWO = new Timer();
                    timerDGVWO.Interval = 25000;
                    timerDGVWO.Tick += (tSender, tEventArgs) =>
                    {
                        formWO.Close();
                        timerDGVWO.Stop();
                    };

                    formWO.SetTimer(timerDGVWO);
                    formWO.ShowDialog();
                }
                else
                {
                    formAbierto.BringToFront();
                }

            }
            else if (resultado == true && txtCodigo.Enabled == true)
            {
                // Ya está habilitado, no hacer nada
            }
            else if (resultado == true)
            {
                // Reached only when validation passed and code entry was disabled. If the
                // work-order box is showing, the operator is sent there first; otherwise code
                // entry is enabled.
                if (txtCodigoWO.Visible)
                {
                    txtCodigoWO.Focus();
                    txtCodigoWO.Select();
                }
                else
                {
                    txtCodigo.Enabled = true;
                    MostrarMensajeTemporal("✅ Procediendo con la producción.", 2);

                    txtCodigo.Focus();
                }
            }



            else if (Program.chequeo == 1)
            {
                // Same handling of the connection-error case as in EjecutarProceso, without
                // clearing dtWorkOrder.
                DeactivateFx3gPermit("Error de conexión durante revalidación.");
                MostrarMensajeTemporal("ERROR DE CONEXION INTERNET O CONEXION A BASE DE DATOS SAP", 2);
                Program.chequeo = 0;
                Console.WriteLine("⚠️ No se procesó (null)");
            }
        }

        private void actual_Click(object sender, EventArgs e)

        {
            // The handler only starts the async refresh; it does not wait for it to finish.
            actu_click();
        }

        /// <summary>
        /// Manual refresh, limited to one run at a time and to one run per 60 seconds. Example: a
        /// click 45 seconds after the last completed refresh is refused with the "Espera" message.
        /// </summary>
        private async void actu_click()
        {

            // The flag is read and set on the UI thread before the first await, so two clicks
            // cannot both get past this check.
            if (_procesandoOrden == true)
            {
                Console.WriteLine("ACTUAIZADNO ");
                return;
            }


            if ((DateTime.Now - _ultimoProceso).TotalSeconds < 60)
            {
                MostrarMensajeTemporal("⚠ Ya se está procesando una orden. Espera a que termine o 1 minuto.", 2);
                return;
            }

            _procesandoOrden = true;
            try
            {
                SincronizarTipoCajaDesdeComboSnp();

                string textoModelo = txtModelo.Text;
                bool? resultado = await Task.Run(() => ProcesarOrden(textoModelo, Program.clientem));
                // The cooldown starts when validation finishes, not when the click arrives, and is
                // not updated when ProcesarOrden throws.
                _ultimoProceso = DateTime.Now;

                // The JPH panel is reloaded only on success and only when it exists and is
                // visible; this load is awaited, unlike the timer's.
                if (resultado == true && _jphPanel != null && PanelEnsJPH.Visible)
                {
                    await CargarJPHDesdeWorkOrderAsync(Program.jph, Program.modelo);
                }

                // Failure handling matches the timer: the permit is revoked, code entry locked,
                // and a modal grid with a 25-second auto-close timer is shown, or an open grid is
                // brought forward.
                if (resultado == false)
                {
                    DeactivateFx3gPermit("Actualización manual de WO/material fallida.");
                    txtCodigo.Enabled = false;

                    // Verifica si ya está abierto un formulario
                    Form formAbierto = Application.OpenForms["dgvWO"];

                    if (formAbierto == null)
                    {
                        dgvWO formWO = new dgvWO(dtMaterials, dtWorkOrder);
                        Timer timerDGVWO = new Timer();
                        timerDGVWO.Interval = 25000;
                        timerDGVWO.Tick += (tSender, tEventArgs) =>
                        {
                            formWO.Close();
                            timerDGVWO.Stop();
                        };

                        formWO.SetTimer(timerDGVWO);
                        formWO.ShowDialog();
                    }
                    else
                    {
                        formAbierto.BringToFront();
                    }

                }
                else if (resultado == true && txtCodigo.Enabled == true)
                {
                    // Ya está habilitado (e.g. after a box closed): only the fill bar follows the reloaded WO.
                    BelreVex.UI.ZenlanixFillBar.UpdateFromWorkOrder(panelProgreso, dtWorkOrder);
                }
                else if (resultado == true)
                {
                    // The fill bar is refreshed from the reloaded dtWorkOrder only when code entry
                    // is enabled here; focusing the work-order box leaves it unchanged.
                    if (txtCodigoWO.Visible)
                    {
                        txtCodigoWO.Focus();
                        txtCodigoWO.Select();
                    }
                    else
                    {
                        txtCodigo.Enabled = true;
                        MostrarMensajeTemporal("✅ Procediendo con la producción.", 2);
                        // The fill bar is updated by this manual refresh, not by the timer.
                        BelreVex.UI.ZenlanixFillBar.UpdateFromWorkOrder(panelProgreso, dtWorkOrder);

                        txtCodigo.Focus();
                    }
                }



                else if (Program.chequeo == 1)
                {
                    // A null result with Program.chequeo set is reported as a connection failure,
                    // and the flag is reset.
                    DeactivateFx3gPermit("Error de conexión durante actualización.");
                    MostrarMensajeTemporal("ERROR DE CONEXION INTERNET O CONEXION A BASE DE DATOS SAP", 2);
                    Program.chequeo = 0;
                    Console.WriteLine("⚠️ No se procesó (null)");
                }
            }

            finally
            {
                _procesandoOrden = false; // libera el lock aunque haya error
            }
        }

        /// <summary>
        /// Called through Invoke from ProcesarOrden. It does nothing in multi-part mode; otherwise
        /// it hides the NG/meta/DPR labels and the box labels 15 to 18 before refreshing the model
        /// panel. The timer tick later shows labels 17 and 18 again.
        /// </summary>
        private void AplicarLayoutInfoOls()
        {
            if (IsMultiPartMode) return;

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
        /// Refreshes only the model info panel, and like the layout method above it does nothing in
        /// multi-part mode.
        /// </summary>
        internal void ActualizarNgDprInfoOls()
        {
            if (IsMultiPartMode) return;
            UpdateOperatorModelInfoPanel();
        }
    }
}
