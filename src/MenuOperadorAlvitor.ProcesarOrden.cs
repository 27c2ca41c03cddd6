/*
 * Checks whether a scanned part may be processed on one of two sides of a station. Each side loads
 * the work order for the part and runs the order-field and release checks when Program.olsdos is
 * 1. It then checks that the remaining quantity still covers one pack of SNP units, loads the
 * order's materials and asks CheckMaterialsAvailability whether they suffice. ProcesarOrdenun
 * writes dtWorkOrderun and dtMaterialsun, and ProcesarOrden writes dtWorkOrder and dtMaterials.
 * EjecutarFormYMensaje reads one of these pairs, chosen by its lado argument, so the matching
 * method must fill them before it runs. Both return true when every check passes, false after a
 * timed message on a failed check, and null when the lookup returns no table and no client-part
 * retry applies.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using BelreVex.Classes_Modelo_labels;
using static BelreVex.Conexion;
using static BelreVex.Consulta_Altas.SAP.WorkS;

namespace BelreVex
{
    public partial class MenuOperadorAlvitor : BaseScaledForm
    {
        /// <summary>
        /// Right-side check of a scanned part. It returns true only after the work order passes its
        /// quantity checks and CheckMaterialsAvailability accepts the materials. Any failed check
        /// returns false, in most cases after a timed message. Null comes back only when the
        /// work-order lookup gives no table and either the mode is neither HIGH nor POKAYOKE or no
        /// client part number was passed. Unlike ProcesarOrden, it never pauses after a message,
        /// and it closes the loading indicator before returning true.
        /// </summary>
        public bool? ProcesarOrdenun(string numeroParte, string numeroParteCliente)
        {
            // The default assembly code goes into a local copy of the field, so each side keeps
            // its own. This right-side method uses C001, while ProcesarOrden uses C009.
            string codigoEnsamble = this.codigoEnsamble;
            if (string.IsNullOrEmpty(codigoEnsamble))
            {
                codigoEnsamble = "C001";
            }
            Console.WriteLine(numeroParte + "  /   " + numeroParteCliente);
            // The result goes into the field dtWorkOrderun, not a local, because
            // EjecutarFormYMensaje builds its window from this field when lado is 2.
            dtWorkOrderun = ObtenerDatosFiltradosPorNumeroParte(numeroParte,codigoEnsamble, 0, true);
            // These three branches only log. The choice between a null table and an empty one is
            // made further down.
            if (dtWorkOrderun == null)
            {
                Console.WriteLine("dtWorkOrder es NULL");
            }
            else if (dtWorkOrderun.Rows.Count == 0)
            {
                Console.WriteLine("dtWorkOrder está vacío");
            }
            else
            {
                Console.WriteLine("dtWorkOrder tiene datos");
            }

            // Only the first row is used for every check below, even when the lookup returns
            // several. With two rows, for instance, the second is only written to the console.
            if (dtWorkOrderun != null && dtWorkOrderun.Rows.Count > 0)
            {
                DataRow filaWO = dtWorkOrderun.Rows[0];
                string workOrderValue2 = filaWO["Work Order"].ToString().Trim();
                double cantPlanificada = Convert.ToDouble(filaWO["FGCantPlan"]);

                // Everything in this block runs only when Program.olsdos is 1. Otherwise the RAN,
                // PO and PO Line checks, the release count and PuedeRegistrar are all skipped.
                if (Program.olsdos == 1)
                {
                    // The ?. covers a null object from the row. A DBNull value turns into an empty
                    // string, which the whitespace checks below treat as missing.
                    string ran = filaWO["U_OPTM_RAN"]?.ToString().Trim();
                    string po = filaWO["U_PO"]?.ToString().Trim();
                    string poLine = filaWO["U_PO_Line"]?.ToString().Trim();

                    // Invoke runs the label update on the thread that owns the form, so it works
                    // whether this method runs on a worker thread or on the form's own thread. The
                    // labels are set before the field checks, so they show the order even when it
                    // is then rejected.
                    this.Invoke((MethodInvoker)(() =>
                    {
                        labelMuestraWO2.Text = "|WO: " + workOrderValue2;
                        labelMuestraRAN2.Text = "|RAN: " + ran;
                    }));

                    // Every missing field is collected before the decision, so one message names
                    // all of them. For example, it shows "PO, PO Line" when only RAN is filled.
                    List<string> faltantes = new List<string>();
                    if (string.IsNullOrWhiteSpace(ran)) faltantes.Add("RAN");
                    if (string.IsNullOrWhiteSpace(po)) faltantes.Add("PO");
                    if (string.IsNullOrWhiteSpace(poLine)) faltantes.Add("PO Line");
                    if (faltantes.Any())
                    {
                        MostrarMensajeTemporal("❌ Faltan campos obligatorios : " + string.Join(", ", faltantes) + ".", 5);
                        return false;
                    }
                    Console.WriteLine("✅ Todos los parámetros obligatorios encontrados: RAN, PO y PO Line.");

                    // Trimming lets a scanned value with stray spaces match the stored
                    // number_part.
                    string parte = numeroParte.Trim();
                    string ultimoSerial = null;
                    try
                    {
                        // Each query opens its own connection in a using block, so the connection
                        // is disposed even when the command throws. A failure in this serial
                        // lookup rejects the scan.
                        using (MySqlConnection conexion = Conexion.ObtenerConexion())
                        {
                            conexion.Open();
                            using (MySqlCommand comando = new MySqlCommand(@"SELECT serial_number
                  FROM report_realease
                 WHERE number_part = @part
              ORDER BY updated DESC
                 LIMIT 1;", conexion))
                            {
                                comando.Parameters.AddWithValue("@part", parte);
                                // ExecuteScalar gives null when no row matches and DBNull when the
                                // matching serial is null. Both cases leave ultimoSerial as null.
                                object resultado = comando.ExecuteScalar();
                                if (resultado != null && resultado != DBNull.Value)
                                    ultimoSerial = resultado.ToString();
                            }
                        }
                    }
                    catch (MySqlException ex)
                    {
                        // MySqlException derives from Exception, so it has to be caught first. The
                        // two handlers differ only in the label of their message.
                        MostrarMensajeTemporal("❌ Error MySQL (histórico serial): " + ex.Message, 5);
                        return false;
                    }
                    catch (Exception ex)
                    {
                        MostrarMensajeTemporal("❌ Error conexión (histórico serial): " + ex.Message, 5);
                        return false;
                    }

                    if (ultimoSerial != null)
                    {
                        Console.WriteLine("[DEBUG] Último serial para '" + parte + "' → " + ultimoSerial);
                    }
                    else
                    {
                        Console.WriteLine("[DEBUG] No hay registro previo de serial para '" + parte + "'.");
                    }

                    // Counts every report_realease row for this work order. The count is compared
                    // with the full planned quantity, not with what remains.
                    int liberados = 0;
                    try
                    {
                        using (MySqlConnection conexion = Conexion.ObtenerConexion())
                        {
                            conexion.Open();
                            using (MySqlCommand comando = new MySqlCommand(@"SELECT COUNT(*) 
                FROM report_realease
               WHERE work_order = @wo;", conexion))
                            {
                                comando.Parameters.AddWithValue("@wo", workOrderValue2);
                                // COUNT(*) always returns exactly one row, so ExecuteScalar yields
                                // a number here and never null.
                                liberados = Convert.ToInt32(comando.ExecuteScalar());
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MostrarMensajeTemporal("❌ Error al verificar historial de release: " + ex.Message, 5);
                        return false;
                    }

                    Console.WriteLine($"[DEBUG] Releases para WO {workOrderValue2} = {liberados} / Planificado = {cantPlanificada}");
                    // The limit is inclusive. With 50 releases and a plan of 50 the scan is
                    // refused, and with 49 it goes on.
                    if (liberados >= cantPlanificada)
                    {
                        MostrarMensajeTemporal($"❌ Ya se han liberado {liberados} unidades de la Work Order {workOrderValue2},\n" +
                            $"   que es igual o superior al planificado ({cantPlanificada}).\n" +
                            "   No se permiten más escaneos.", 6);
                        return false;
                    }
                }

                // FGCantPlan is read again because this check runs whatever the value of
                // Program.olsdos.
                double cantPlanWO = Convert.ToDouble(filaWO["FGCantPlan"]);
                double cantOkWO = Convert.ToDouble(filaWO["FGCantOK"]);
                double cantScrWO = Convert.ToDouble(filaWO["FGCantScr"]);
                double snpWO = Convert.ToDouble(filaWO["SNP"]);
                string workOrderActual = filaWO["Work Order"].ToString().Trim();
                // Remaining is plan minus good and scrap, and it must cover at least one full pack
                // of SNP units. Plan 100, OK 90 and scrap 5 leave 5. With SNP 10, 5 is below 10,
                // so the order counts as complete.
                double cantRestante = cantPlanWO - (cantOkWO + cantScrWO);
                if (cantRestante < snpWO)
                {
                    CerrarLoading();
                    MostrarMensajeTemporal("❌ El Plan Ok de la WorkOrder se completo del lado derecho. \nArea Correspondiente : Control de Produccion(Planeadores)", 6);
                    return false;
                }

                // PuedeRegistrar gets the trimmed order number and the planned quantity. When it
                // refuses, this method returns false without a message of its own.
                if (Program.olsdos == 1)
                {
                    bool puedeRegistrar = PuedeRegistrar(workOrderActual, cantPlanWO);
                    if (!puedeRegistrar)
                    {
                        return false;
                    }
                }
            }
            else
            {
                // When the part has no row, only HIGH and POKAYOKE modes retry the lookup with the
                // client's part number. Any other mode stops here.
                if (Program.modo == "HIGH" || Program.modo == "POKAYOKE")
                {
                    if (!string.IsNullOrWhiteSpace(numeroParteCliente))
                    {
                        // The retry overwrites dtWorkOrderun, so from here on every table used
                        // below belongs to the client part number.
                        dtWorkOrderun = ObtenerDatosFiltradosPorNumeroParte(numeroParteCliente, codigoEnsamble, 0, true);
                    }
                    else
                    {
                        CerrarLoading();
                        // This check still reads the first lookup. A null table returns null
                        // without a message, and an empty one returns false after the message.
                        if (dtWorkOrderun == null)
                        {
                            Console.WriteLine("dtWorkOrder es NULL");
                            return null;
                        }
                        MostrarMensajeTemporal("❌ No se encontraron registros de WorkOrder para el numero de parte de lado derecho. \n Verifique con \nArea Correspondiente : Control de Produccion(Planeadores)", 6);
                        return false;
                    }

                    if (dtWorkOrderun == null)
                    {
                        Console.WriteLine("dtWorkOrder es NULL");
                    }
                    else if (dtWorkOrderun.Rows.Count == 0)
                    {
                        Console.WriteLine("dtWorkOrder está vacío");
                    }
                    else
                    {
                        Console.WriteLine("dtWorkOrder tiene datos");
                    }

                    // The client row gets the same remaining-versus-SNP check as the main row. The
                    // Program.olsdos checks on RAN, PO, releases and PuedeRegistrar are not run
                    // for it.
                    if (dtWorkOrderun != null && dtWorkOrderun.Rows.Count > 0)
                    {
                        DataRow filaCliente = dtWorkOrderun.Rows[0];
                        double cantPlanCliente = Convert.ToDouble(filaCliente["FGCantPlan"]);
                        double cantOkCliente = Convert.ToDouble(filaCliente["FGCantOK"]);
                        double cantScrCliente = Convert.ToDouble(filaCliente["FGCantScr"]);
                        double snpCliente = Convert.ToDouble(filaCliente["SNP"]);
                        double restanteCliente = cantPlanCliente - (cantOkCliente + cantScrCliente);
                        if (restanteCliente < snpCliente)
                        {
                            CerrarLoading();
                            MostrarMensajeTemporal("❌ El Plan Ok de la WorkOrder se completo de lado derecho.. \nArea Correspondiente : Control de Produccion(Planeadores)", 6);
                            return false;
                        }
                    }
                    else
                    {
                        CerrarLoading();
                        MostrarMensajeTemporal("❌ No se encontraron registros de WorkOrder para el numero de parte de lado derecho.. \n Verifique con \nArea Correspondiente : Control de Produccion(Planeadores)", 6);
                        return false;
                    }
                }
                else
                {
                    // In other modes a null table returns null without a message, and an empty
                    // table returns false with one.
                    CerrarLoading();
                    if (dtWorkOrderun == null)
                    {
                        Console.WriteLine("dtWorkOrder es NULL");
                        return null;
                    }
                    MostrarMensajeTemporal("❌ No se encontraron registros de WorkOrder para el numero de parte de lado derecho.. \n Verifique con \nArea Correspondiente : Control de Produccion(Planeadores)", 6);
                    return false;
                }
            }


            Console.WriteLine("\n--- Datos de la Work Order ---");
            // Reaching this point means dtWorkOrderun has at least one row, because every path
            // with a null or empty table has already returned.
            foreach (DataRow row in dtWorkOrderun.Rows)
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

            // Validar y obtener los datos de materiales
            string workOrder = dtWorkOrderun.Rows[0]["Work Order"].ToString();
            // If the column holds a fractional number, Convert.ToInt32 rounds it to the nearest
            // whole, with halves going to even, so 12.5 becomes 12. These whole numbers are what
            // ObtenerDatosPorWorkOrder receives.
            int snp = Convert.ToInt32(dtWorkOrderun.Rows[0]["SNP"]);
            int cantOrdenPlan = Convert.ToInt32(dtWorkOrderun.Rows[0]["FGCantPlan"]);

            // The materials table also goes into a field, dtMaterialsun, which
            // EjecutarFormYMensaje reads for the right side.
            dtMaterialsun = ObtenerDatosPorWorkOrder(workOrder, snp, cantOrdenPlan);

            List<string> alertas = new List<string>();

            // Low-stock warnings are gathered per component before the sufficiency check. They
            // only warn and never reject the scan.
            foreach (DataRow row in dtMaterialsun.Rows)
            {
                string comp = row["Componente"].ToString();
                string desc = row["Descripcion"].ToString();
                double cantDisAlm = Convert.ToDouble(row["CantDisAlm"]);
                double cantBase = Convert.ToDouble(row["MatUndBOM"]);

                // Boxes possible is stock divided by what one pack of SNP units needs, rounded
                // down. At 2 per unit and SNP 10, one box needs 20. Stock of 50 gives floor(2.5) =
                // 2 boxes, which is below 3 and raises a warning.
                double cantRequeridaPorCaja = cantBase * snp;
                // A zero or negative requirement per box yields 0 boxes, so such a component is
                // also listed as low when Program.olsdos is 1.
                int cajasPosibles = cantRequeridaPorCaja > 0 ? (int)Math.Floor(cantDisAlm / cantRequeridaPorCaja) : 0;
                double cantFaltante = Math.Max(0, cantRequeridaPorCaja - cantDisAlm);

                Console.WriteLine($"Componente: {comp}, Descripción: {desc}, " +
                    $"En Stock: {cantDisAlm}");

                // A warning needs fewer than 3 boxes and Program.olsdos equal to 1.
                if (Program.olsdos == 1 && cajasPosibles < 3)
                {
                    string mensaje = $"{comp} - {desc}: solo material para {cajasPosibles} cajas";
                    alertas.Add(mensaje);
                }
            }

            // The warnings are joined one per line under a single heading, so they appear in one
            // message.
            if (alertas.Count > 0)
            {
                StringBuilder msg = new StringBuilder();
                msg.AppendLine("⚠️ Material próximo a agotarse:");
                foreach (var alerta in alertas)
                    msg.AppendLine(alerta);

                MostrarMensajeTemporal(msg.ToString(), 7);
            }

            // An empty materials table is refused as a data problem before
            // CheckMaterialsAvailability is called.
            if (dtMaterialsun == null || dtMaterialsun.Rows.Count == 0)
            {
                CerrarLoading();
                MostrarMensajeTemporal("❌ No se encontraron datos para la Work Order de lado derecho.. \nArea Correspondiente : IT(Soporte)", 6);
                return false;
            }

            // CheckMaterialsAvailability alone decides this outcome. The per-box warnings above do
            // not feed into it.
            bool tieneMaterialSuficiente = CheckMaterialsAvailability(dtMaterialsun);
            if (!tieneMaterialSuficiente)
            {
                // The flag is up only while the window is being shown. Show does not wait for the
                // window to close, so the flag drops right after the window appears, not when the
                // operator closes it.
                _abriendoFormulario = true;

                CerrarLoading();

                // The owner is this form, looked up by its name among the open forms. The call is
                // marshalled to that form's thread when needed.
                Form Op = System.Windows.Forms.Application.OpenForms["MenuOperadorAlvitor"];
                if (Op.InvokeRequired)
                {
                    Op.Invoke((MethodInvoker)(() =>
                    {
                        // Lado 2 makes EjecutarFormYMensaje build the window from dtMaterialsun
                        // and dtWorkOrderun.
                        EjecutarFormYMensaje(Op, 2);
                    }));
                }
                else
                {
                    EjecutarFormYMensaje(Op, 2);
                }

                _abriendoFormulario = false;

                // A shortage still returns false after showing the window and its message.
                return false;
            }
            // The full material detail is logged only when the materials suffice.
            Console.WriteLine("\n--- Detalle de Materiales ---");
            foreach (DataRow material in dtMaterialsun.Rows)
            {
                Console.WriteLine($"Work Order: {material["WO"]}, " +
                $"Componente: {material["Componente"]}, " +
                $"Descripción: {material["Descripcion"]}, " +
                $"CantPln: {material["CantPln"]}, " +
                $"CantAct: {material["CantAct"]}, " +
                $"CantBal: {material["CantBal"]}, " +
                $"Almacén: {material["Almacen"]}, " +
                $"Ubicación: {material["Ubicacion"]}, " +
                $"MatUndBOM: {material["MatUndBOM"]}, " +
                $"Cantidad Almacen: {material["CantDisAlm"]}, " +
                $"Cantidad Dif: {material["DifCantd"]}");
            }
            CerrarLoading();
            Console.WriteLine("✅ Hay suficiente material para continuar.");
            return true;
        }

        /// <summary>
        /// Left-side counterpart of ProcesarOrdenun. It runs the same checks and gives the same
        /// return values, but works on dtWorkOrder and dtMaterials. Most rejection messages here
        /// are followed by a three-second Thread.Sleep, and the success path does not call
        /// CerrarLoading.
        /// </summary>
        public bool? ProcesarOrden(string numeroParte, string numeroParteCliente)
        {
            string codigoEnsamble = this.codigoEnsamble;
            if (string.IsNullOrEmpty(codigoEnsamble))
            {
                codigoEnsamble = "C009";
            }
            Console.WriteLine(numeroParte + "  /   " + numeroParteCliente);
            // The table goes into dtWorkOrder, which EjecutarFormYMensaje reads when lado is 1.
            dtWorkOrder = ObtenerDatosFiltradosPorNumeroParte(numeroParte, codigoEnsamble, 0, true);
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

            if (dtWorkOrder != null && dtWorkOrder.Rows.Count > 0)
            {
                DataRow filaWO = dtWorkOrder.Rows[0];
                string workOrderValue2 = filaWO["Work Order"].ToString().Trim();
                double cantPlanificada = Convert.ToDouble(filaWO["FGCantPlan"]);

                // As on the right side, these checks run only when Program.olsdos is 1.
                if (Program.olsdos == 1)
                {
                    string ran = filaWO["U_OPTM_RAN"]?.ToString().Trim();
                    string po = filaWO["U_PO"]?.ToString().Trim();
                    string poLine = filaWO["U_PO_Line"]?.ToString().Trim();

                    // These are the same labelMuestraWO2 and labelMuestraRAN2 that the right-side
                    // method writes, so whichever side runs last sets their text.
                    this.Invoke((MethodInvoker)(() =>
                    {
                        labelMuestraWO2.Text = "|WO: " + workOrderValue2;
                        labelMuestraRAN2.Text = "|RAN: " + ran;
                    }));

                    List<string> faltantes = new List<string>();
                    if (string.IsNullOrWhiteSpace(ran)) faltantes.Add("RAN");
                    if (string.IsNullOrWhiteSpace(po)) faltantes.Add("PO");
                    if (string.IsNullOrWhiteSpace(poLine)) faltantes.Add("PO Line");
                    if (faltantes.Any())
                    {
                        MostrarMensajeTemporal("❌ Faltan campos obligatorios : " + string.Join(", ", faltantes) + ".", 5);
                        // Thread.Sleep blocks the calling thread for 3 seconds before returning.
                        // If that is the form's thread, the form does not respond during the
                        // pause.
                        Thread.Sleep(3000);
                        return false;
                    }
                    Console.WriteLine("✅ Todos los parámetros obligatorios encontrados: RAN, PO y PO Line.");

                    string parte = numeroParte.Trim();
                    string ultimoSerial = null;
                    try
                    {
                        // This is the same last-serial lookup as on the right side. A query or
                        // connection failure rejects the scan after the message and the pause.
                        using (MySqlConnection conexion = Conexion.ObtenerConexion())
                        {
                            conexion.Open();
                            using (MySqlCommand comando = new MySqlCommand(@"SELECT serial_number
                  FROM report_realease
                 WHERE number_part = @part
              ORDER BY updated DESC
                 LIMIT 1;", conexion))
                            {
                                comando.Parameters.AddWithValue("@part", parte);
                                object resultado = comando.ExecuteScalar();
                                if (resultado != null && resultado != DBNull.Value)
                                    ultimoSerial = resultado.ToString();
                            }
                        }
                    }
                    catch (MySqlException ex)
                    {
                        MostrarMensajeTemporal("❌ Error MySQL (histórico serial): " + ex.Message, 5);
                        Thread.Sleep(3000);
                        return false;
                    }
                    catch (Exception ex)
                    {
                        MostrarMensajeTemporal("❌ Error conexión (histórico serial): " + ex.Message, 5);
                        Thread.Sleep(3000);
                        return false;
                    }

                    if (ultimoSerial != null)
                    {
                        Console.WriteLine("[DEBUG] Último serial para '" + parte + "' → " + ultimoSerial);
                    }
                    else
                    {
                        Console.WriteLine("[DEBUG] No hay registro previo de serial para '" + parte + "'.");
                    }

                    int liberados = 0;
                    try
                    {
                        using (MySqlConnection conexion = Conexion.ObtenerConexion())
                        {
                            conexion.Open();
                            using (MySqlCommand comando = new MySqlCommand(@"SELECT COUNT(*) 
                FROM report_realease
               WHERE work_order = @wo;", conexion))
                            {
                                comando.Parameters.AddWithValue("@wo", workOrderValue2);
                                liberados = Convert.ToInt32(comando.ExecuteScalar());
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MostrarMensajeTemporal("❌ Error al verificar historial de release: " + ex.Message, 5);
                        Thread.Sleep(3000);
                        return false;
                    }

                    Console.WriteLine($"[DEBUG] Releases para WO {workOrderValue2} = {liberados} / Planificado = {cantPlanificada}");
                    // The limit is inclusive here as well: releases equal to the planned quantity
                    // already refuse the scan.
                    if (liberados >= cantPlanificada)
                    {
                        MostrarMensajeTemporal($"❌ Ya se han liberado {liberados} unidades de la Work Order {workOrderValue2},\n" +
                            $"   que es igual o superior al planificado ({cantPlanificada}).\n" +
                            "   No se permiten más escaneos.", 6);
                        Thread.Sleep(3000);
                        return false;
                    }
                }

                double cantPlanWO = Convert.ToDouble(filaWO["FGCantPlan"]);
                double cantOkWO = Convert.ToDouble(filaWO["FGCantOK"]);
                double cantScrWO = Convert.ToDouble(filaWO["FGCantScr"]);
                double snpWO = Convert.ToDouble(filaWO["SNP"]);
                string workOrderActual = filaWO["Work Order"].ToString().Trim();
                // Same remaining-pack check. Plan 40, OK 30 and scrap 2 leave 8. With SNP 8 the
                // check passes, because 8 is not below 8.
                double cantRestante = cantPlanWO - (cantOkWO + cantScrWO);
                if (cantRestante < snpWO)
                {
                    CerrarLoading();
                    MostrarMensajeTemporal("❌ El Plan Ok de la WorkOrder se completo de lado izquierdo. \nArea Correspondiente : Control de Produccion(Planeadores)", 6);
                    Thread.Sleep(3000);
                    return false;
                }

                if (Program.olsdos == 1)
                {
                    bool puedeRegistrar = PuedeRegistrar(workOrderActual, cantPlanWO);
                    if (!puedeRegistrar)
                    {
                        // A refusal from PuedeRegistrar returns at once, with no message or pause
                        // here.
                        return false;
                    }
                }
            }
            else
            {
                // Only HIGH and POKAYOKE retry with the client part number, and the retry replaces
                // dtWorkOrder.
                if (Program.modo == "HIGH" || Program.modo == "POKAYOKE")
                {
                    if (!string.IsNullOrWhiteSpace(numeroParteCliente))
                    {
                        dtWorkOrder = ObtenerDatosFiltradosPorNumeroParte(numeroParteCliente, codigoEnsamble, 0, true);
                    }
                    else
                    {
                        CerrarLoading();
                        // This still tests the first lookup. A null table returns null with no
                        // message and no pause.
                        if (dtWorkOrder == null)
                        {
                            Console.WriteLine("dtWorkOrder es NULL");
                            return null;
                        }
                        MostrarMensajeTemporal("❌ No se encontraron registros de WorkOrder para el numero de parte de lado izquierdo. \n Verifique con \nArea Correspondiente : Control de Produccion(Planeadores)", 6);
                        Thread.Sleep(3000);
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

                    // The client row must also leave at least one full pack of SNP units.
                    if (dtWorkOrder != null && dtWorkOrder.Rows.Count > 0)
                    {
                        DataRow filaCliente = dtWorkOrder.Rows[0];
                        double cantPlanCliente = Convert.ToDouble(filaCliente["FGCantPlan"]);
                        double cantOkCliente = Convert.ToDouble(filaCliente["FGCantOK"]);
                        double cantScrCliente = Convert.ToDouble(filaCliente["FGCantScr"]);
                        double snpCliente = Convert.ToDouble(filaCliente["SNP"]);
                        double restanteCliente = cantPlanCliente - (cantOkCliente + cantScrCliente);
                        if (restanteCliente < snpCliente)
                        {
                            CerrarLoading();
                            MostrarMensajeTemporal("❌ El Plan Ok de la WorkOrder se completo de lado izquierdo.  \nArea Correspondiente : Control de Produccion(Planeadores)", 6);
                            Thread.Sleep(3000);
                            return false;
                        }
                    }
                    else
                    {
                        CerrarLoading();
                        MostrarMensajeTemporal("❌ No se encontraron registros de WorkOrder para el numero de parte de lado izquierdo. \n Verifique con \nArea Correspondiente : Control de Produccion(Planeadores)", 6);
                        Thread.Sleep(3000);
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
                    MostrarMensajeTemporal("❌ No se encontraron registros de WorkOrder para el numero de parte de lado izquierdo. \n Verifique con \nArea Correspondiente : Control de Produccion(Planeadores)", 6);
                    Thread.Sleep(3000);
                    return false;
                }
            }

            Console.WriteLine("\n--- Datos de la Work Order ---");
            // Every path without a row has returned, so Rows[0] below exists.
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

            // Validar y obtener los datos de materiales
            string workOrder = dtWorkOrder.Rows[0]["Work Order"].ToString();
            int snp = Convert.ToInt32(dtWorkOrder.Rows[0]["SNP"]);
            int cantOrdenPlan = Convert.ToInt32(dtWorkOrder.Rows[0]["FGCantPlan"]);

            // dtMaterials is what EjecutarFormYMensaje reads when lado is 1.
            dtMaterials = ObtenerDatosPorWorkOrder(workOrder, snp, cantOrdenPlan);

            List<string> alertas = new List<string>();

            foreach (DataRow row in dtMaterials.Rows)
            {
                string comp = row["Componente"].ToString();
                string desc = row["Descripcion"].ToString();
                double cantDisAlm = Convert.ToDouble(row["CantDisAlm"]);
                double cantBase = Convert.ToDouble(row["MatUndBOM"]); // cantidad por unidad

                // Same box arithmetic as on the right side. At 0.5 per unit and SNP 24, one box
                // needs 12. Stock of 30 gives 2 boxes, which is below the threshold of 3.
                double cantRequeridaPorCaja = cantBase * snp;
                int cajasPosibles = cantRequeridaPorCaja > 0 ? (int)Math.Floor(cantDisAlm / cantRequeridaPorCaja) : 0;
                double cantFaltante = Math.Max(0, cantRequeridaPorCaja - cantDisAlm);

                Console.WriteLine($"Componente: {comp}, Descripción: {desc}, " +
                    $"En Stock: {cantDisAlm}");

                if (Program.olsdos == 1 && cajasPosibles < 3)
                {
                    string mensaje = $"{comp} - {desc}: solo material para {cajasPosibles} cajas";
                    alertas.Add(mensaje);
                }
            }

            if (alertas.Count > 0)
            {
                StringBuilder msg = new StringBuilder();
                msg.AppendLine("⚠️ Material próximo a agotarse:");
                foreach (var alerta in alertas)
                    msg.AppendLine(alerta);
                MostrarMensajeTemporal(msg.ToString(), 7);
                // After the warning the thread pauses 3 seconds and then carries on, so the
                // warning never rejects the scan.
                Thread.Sleep(3000);
            }

            if (dtMaterials == null || dtMaterials.Rows.Count == 0)
            {
                CerrarLoading();
                MostrarMensajeTemporal("❌ No se encontraron datos para la Work Order de lado izquierdo. \nArea Correspondiente : IT(Soporte)", 6);
                System.Threading.Thread.Sleep(3000);
                return false;
            }

            bool tieneMaterialSuficiente = CheckMaterialsAvailability(dtMaterials);
            if (!tieneMaterialSuficiente)
            {
                _abriendoFormulario = true; // ← BLOQUEA antes de abrir el formulario

                CerrarLoading();

                Form Op = System.Windows.Forms.Application.OpenForms["MenuOperadorAlvitor"];
                if (Op.InvokeRequired)
                {
                    Op.Invoke((MethodInvoker)(() =>
                    {
                        // Lado 1 selects dtMaterials and dtWorkOrder for the window.
                        EjecutarFormYMensaje(Op, 1);
                    }));
                }
                else
                {
                    EjecutarFormYMensaje(Op, 1);
                }

                _abriendoFormulario = false;

                return false;
            }
            Console.WriteLine("\n--- Detalle de Materiales ---");
            foreach (DataRow material in dtMaterials.Rows)
            {
                Console.WriteLine($"Work Order: {material["WO"]}, " +
                               $"Componente: {material["Componente"]}, " +
                               $"Descripción: {material["Descripcion"]}, " +
                               $"CantPln: {material["CantPln"]}, " +
                               $"CantAct: {material["CantAct"]}, " +
                               $"CantBal: {material["CantBal"]}, " +
                               $"Almacén: {material["Almacen"]}, " +
                               $"Ubicación: {material["Ubicacion"]}, " +
                               $"MatUndBOM: {material["MatUndBOM"]}, " +
                               $"Cantidad Almacen: {material["CantDisAlm"]}, " +
                               $"Cantidad Dif: {material["DifCantd"]}");
            }
            Console.WriteLine("✅ Hay suficiente material para continuar.");
            return true;
        }

        /// <summary>
        /// Shows the material window for one side and then the shortage message. Lado 1 uses
        /// dtMaterials and dtWorkOrder, and lado 2 uses dtMaterialsun and dtWorkOrderun. Only one
        /// window named dgvWO is kept. When one is already open it is raised, not rebuilt, so it
        /// keeps the tables it was created with.
        /// </summary>
        private void EjecutarFormYMensaje(Form owner, int lado = 0)
        {
            // Buscamos el dgvWO ya abierto (o lo abrimos de nuevo si no existía)
            var existing = System.Windows.Forms.Application.OpenForms["dgvWO"];
            // OpenForms matches by the form's Name property, so an open window is found only when
            // its Name is dgvWO.
            if (existing == null)
            {
                // Si nunca lo abrimos, lo abrimos igual
                dgvWO formWO = null;
                if (lado == 1)
                {
                    formWO = new dgvWO(dtMaterials, dtWorkOrder);
                }
                if (lado == 2)
                {
                    formWO = new dgvWO(dtMaterialsun, dtWorkOrderun);
                }
                // The timer closes the window after 30000 ms, which is 30 seconds, and then stops
                // itself so that it acts once.
                System.Windows.Forms.Timer timerDGVWO = new System.Windows.Forms.Timer();
                timerDGVWO.Interval = 30000;
                timerDGVWO.Tick += (tSender, tEventArgs) =>
                {
                    formWO.Close();
                    timerDGVWO.Stop();
                };
                // This method never calls Start on the timer; it only hands the timer to the
                // window through SetTimer.
                formWO.SetTimer(timerDGVWO);
                formWO.TopMost = true;
                formWO.ShowInTaskbar = false;
                formWO.StartPosition = FormStartPosition.CenterScreen;
                // Show with an owner is non-modal, so the call returns at once, and the owned
                // window closes when its owner closes.
                formWO.Show(owner);
                formWO.BringToFront();
                formWO.Focus();
            }
            else
            {
                // An already open window is only raised and focused. Its contents are not replaced
                // with the current side's tables.
                existing.TopMost = true;
                existing.BringToFront();
                existing.Focus();
            }

            // Siempre mostramos el mensaje
            MostrarMensajeTemporal("❌ No hay suficiente material para continuar.\nArea Correspondiente : Manufactura(Ensamble/Inyeccion/Pintura/Wrapping/Almacen)", 6);
        }
    }


}
