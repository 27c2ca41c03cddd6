/*
 * Builds an Excel workbook that summarizes OK and NG piece counts and defect types from the
 * Reporte and Reporte_Defecto tables for a chosen start date, period, shift and line. ExportarCSV
 * validates the email box and turns the period into an inclusive date range. It then picks one of
 * four SQL texts by shift and fills a DataTable over MySQL. Through Excel interop it writes rows,
 * totals, per-line figures and several charts, and saves the result under C:\Reportes. The form
 * fields opc, ban and rutaArchivo carry the shift tag, a re-run flag and the saved path. COM
 * objects are released in finally, and a third-shift run triggers one more run of the method.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using System.Linq;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Reflection;
using Microsoft.Office.Interop.Excel;
using Application = Microsoft.Office.Interop.Excel.Application;
using DataTable = System.Data.DataTable;
using Point = Microsoft.Office.Interop.Excel.Point;

namespace BelreVex.Ingeniero
{
    public partial class Reporte_esta : Form
    {

        /// <summary>
        /// All inputs come from form controls rather than parameters, so each ComboBox must have a
        /// selection. A null SelectedItem throws inside the try and is reported by the catch.
        /// </summary>
        private void ExportarCSV()
        {
            string correo = txtCorreo.Text;

            // Validar que el correo contenga "@"
            if (!ValidarCorreo(correo))
            {
                MessageBox.Show("Por favor, ingrese un correo válido que contenga '@'.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // This return happens before the try, so no Excel object exists yet and nothing
                // needs releasing. It also skips the re-run block at the end of the method.
                return;
            }

            // These are declared outside the try so that both catch and finally can close and
            // release whatever was created before a failure. Each stays null until its own
            // creation step succeeds.
            Application excelApp = null;
            Workbook workbook = null;
            Worksheet worksheet = null;

            try
            {
                // Paso 1: Obtener los filtros seleccionados del ComboBox
                DateTime fechaInicio = dateTimePickerInicio.Value.Date;
                // fechaFin is the last day included in the report. The query later receives
                // fechaFin plus one day as an exclusive bound.
                DateTime fechaFin;

                // Paso 2: Implementación de período largo (Semanal, Quincenal, Mensual)
                string periodo = comboBoxPeriodo.SelectedItem.ToString();
                // Each case yields an inclusive end day that counts the start day itself. '7 Días'
                // from day D ends on D+6 (seven days), and 'Quincenal' ends on D+14 (fifteen
                // days). 'Mensual' ends one day before the same day next month, so starting on the
                // 10th ends on the 9th of the following month. Any other item text falls back to a
                // single day.
                switch (periodo)
                {
                    case "1 Día":
                        fechaFin = fechaInicio;
                        break;
                    case "7 Días":
                        fechaFin = fechaInicio.AddDays(6);
                        break;
                    case "Quincenal":
                        fechaFin = fechaInicio.AddDays(14);
                        break;
                    case "Mensual":
                        // AddMonths clamps to the last day of the target month. A start on the
                        // 31st before a 30-day month first lands on the 30th, then steps back one
                        // day to the 29th.
                        fechaFin = fechaInicio.AddMonths(1).AddDays(-1);
                        break;
                    default:
                        fechaFin = fechaInicio;
                        break;
                }            

                // Obtener los filtros de línea y turno seleccionados en el ComboBox
                string linea = comboBoxLinea.SelectedItem.ToString();
                // Every branch below, including the final else, assigns a query, so the text sent
                // to MySQL always matches one of the four shift choices.
                string query = "";

                // The shift choice compares the exact item text. An item whose text differs in any
                // character, spacing included, falls through to the all-shifts query in the final
                // else.
                if (comboBoxTurno.SelectedItem.ToString() == "1er Turno (7:00AM A 3:00PM)")
                {
                    // All four queries share this shape. ResumenReporte sums OK, NG and OK+NG per
                    // line, part code, paint date and painter. DefectosAgrupados left-joins each
                    // report row to its defects and concatenates 'type: quantity' pairs with ', '.
                    // The final select left-joins the two on those four keys and treats two NULL
                    // paint dates or painters as equal. COALESCE turns a missing list into 'Sin
                    // defectos'. Here rows need Fecha in [@FechaInicio, @FechaFin) and Hora from
                    // 07:00 up to, but not including, 15:00.
                    query = @"
               WITH ResumenReporte AS (
                            SELECT 
                                Linea,
                                CodPieza,
                                FechaPintado,
                                   NombrePintor, 
                                SUM(OK) AS TotalOK,
                                SUM(NG) AS TotalNG,
                                SUM(OK + NG) AS TotalPiezas
                            FROM Reporte
                            WHERE 
                                -- Considerar desde las 7:00 AM de @FechaInicio hasta las 7:00 AM de @FechaFin
                                ((Fecha >= @FechaInicio AND Fecha < @FechaFin AND Hora >= '07:00' AND Hora < '15:00'))
                                AND (@Linea IS NULL OR Linea = @Linea)

                            GROUP BY Linea, CodPieza , FechaPintado  , NombrePintor 
                        ),
                        DefectosAgrupados AS (
                            SELECT 
                                Linea,
                                CodPieza,
                                FechaPintado,
                                NombrePintor,
                                GROUP_CONCAT(CONCAT(TipoDefecto, ': ', CantidadDefecto) SEPARATOR ', ') AS DetalleDefectos
                            FROM Reporte r
                            LEFT JOIN Reporte_Defecto rd ON r.reporte_id = rd.reporte_id
                            WHERE 
                                ((r.Fecha >= @FechaInicio AND r.Fecha <  @FechaFin AND r.Hora >= '07:00' AND r.Hora < '15:00')) AND
                                 (@Linea IS NULL OR r.Linea = @Linea)
                            GROUP BY Linea, CodPieza , FechaPintado , NombrePintor
                        )
                        SELECT 
                            r.Linea,
                            r.CodPieza,
                            r.FechaPintado,
                            r.NombrePintor,
                            r.TotalOK,
                            r.TotalNG,
                            r.TotalPiezas,
                            COALESCE(d.DetalleDefectos, 'Sin defectos') AS DetalleDefectos
                        FROM ResumenReporte r
                        LEFT JOIN DefectosAgrupados d ON r.Linea = d.Linea AND r.CodPieza = d.CodPieza AND ((r.FechaPintado = d.FechaPintado) OR (r.FechaPintado IS NULL AND d.FechaPintado IS NULL)) AND (r.NombrePintor = d.NombrePintor OR (r.NombrePintor IS NULL AND d.NombrePintor IS NULL));





                                    ";
                    // opc tags the shift in the saved file name. ban is not touched in this
                    // branch, so it keeps whatever value an earlier run left.
                    opc = "1erTurno";
                }
                else if (comboBoxTurno.SelectedItem.ToString() == "2do Turno (3:00PM A 10:30PM)")
                {
                    // This has the same shape as the first-shift query, with the hour window moved
                    // to 15:00 up to 22:30. Neither daytime query drops missing defects. In MySQL,
                    // CONCAT over a NULL type or quantity gives NULL and GROUP_CONCAT skips NULLs,
                    // so a group without defects ends up NULL and is shown as 'Sin defectos'.
                    query = @"
                          WITH ResumenReporte AS (
                            SELECT 
                                Linea,
                                CodPieza,
                                FechaPintado,
                                NombrePintor,
                                SUM(OK) AS TotalOK,
                                SUM(NG) AS TotalNG,
                                SUM(OK + NG) AS TotalPiezas
                            FROM Reporte
                            WHERE 
                                -- Considerar desde las 7:00 AM de @FechaInicio hasta las 7:00 AM de @FechaFin
                                ((Fecha >= @FechaInicio AND Fecha < @FechaFin AND Hora >= '15:00' AND Hora < '22:30'))
                                AND (@Linea IS NULL OR Linea = @Linea)

                            GROUP BY Linea, CodPieza , FechaPintado , NombrePintor
                        ),
                        DefectosAgrupados AS (
                            SELECT 
                                Linea,
                                CodPieza,
                                FechaPintado,
                                NombrePintor,
                                GROUP_CONCAT(CONCAT(TipoDefecto, ': ', CantidadDefecto) SEPARATOR ', ') AS DetalleDefectos
                            FROM Reporte r
                            LEFT JOIN Reporte_Defecto rd ON r.reporte_id = rd.reporte_id
                            WHERE 
                                ((r.Fecha >= @FechaInicio AND r.Fecha <  @FechaFin AND r.Hora >= '15:00' AND r.Hora < '22:30')) AND
                                 (@Linea IS NULL OR r.Linea = @Linea)
                            GROUP BY Linea, CodPieza , FechaPintado , NombrePintor
                        )
                        SELECT 
                            r.Linea,
                            r.CodPieza,
                            r.FechaPintado,
                            r.NombrePintor,
                            r.TotalOK,
                            r.TotalNG,
                            r.TotalPiezas,
                            COALESCE(d.DetalleDefectos, 'Sin defectos') AS DetalleDefectos
                        FROM ResumenReporte r
                        LEFT JOIN DefectosAgrupados d ON r.Linea = d.Linea AND r.CodPieza = d.CodPieza AND ((r.FechaPintado = d.FechaPintado) OR (r.FechaPintado IS NULL AND d.FechaPintado IS NULL)) AND (r.NombrePintor = d.NombrePintor OR (r.NombrePintor IS NULL AND d.NombrePintor IS NULL));

                            ";
                    // Shift tag used in the file name for the second shift.
                    opc = "2doTurno";
                }
                else if (comboBoxTurno.SelectedItem.ToString() == "3er Turno (10:30PM A 7:00AM Del siguiente dia)")
                {
                    // The overnight window crosses midnight, so the date and hour tests are split
                    // into three clauses. The start day counts from 22:30. Days strictly between
                    // the bounds count from 22:30 or before 07:00. The bound day counts only
                    // before 07:00. With '1 Día' from day D, @FechaFin is D+1, so the middle
                    // clause matches nothing and the report covers D 22:30 through D+1 06:59.
                    // Empty or NULL defect types and NULL quantities are dropped before
                    // concatenation.
                    query = @"
                           WITH ResumenReporte AS (
                            SELECT 
                                Linea,
                                CodPieza,
                                FechaPintado,
                                NombrePintor,
                                SUM(OK) AS TotalOK,
                                SUM(NG) AS TotalNG,
                                SUM(OK + NG) AS TotalPiezas
                            FROM Reporte
                            WHERE 
                                -- Considerar desde las 7:00 AM de @FechaInicio hasta las 7:00 AM de @FechaFin
                                ((Fecha = @FechaInicio AND Hora >= '22:30') OR
                                (Fecha > @FechaInicio AND Fecha < @FechaFin AND (Hora >= '22:30' OR Hora < '07:00')) OR
                                (Fecha = @FechaFin AND Hora < '07:00'))
                                AND (@Linea IS NULL OR Linea = @Linea)
                            GROUP BY  Linea,CodPieza, FechaPintado, NombrePintor
                        ),
                        DefectosAgrupados AS (
                            SELECT 
                                Linea,
                                CodPieza,
                                FechaPintado,
                                NombrePintor,
                                GROUP_CONCAT(CONCAT(TipoDefecto, ': ', CantidadDefecto) SEPARATOR ', ') AS DetalleDefectos
                            FROM Reporte r
                            LEFT JOIN Reporte_Defecto rd ON r.reporte_id = rd.reporte_id
                            WHERE 
                                -- Considerar desde las 7:00 AM de @FechaInicio hasta las 7:00 AM de @FechaFin
                                ((r.Fecha = @FechaInicio AND r.Hora >= '22:30') OR
                                (r.Fecha > @FechaInicio AND r.Fecha < @FechaFin AND (r.Hora >= '22:30' OR r.Hora < '07:00')) OR
                                (r.Fecha = @FechaFin AND r.Hora < '07:00')) AND
                                 (@Linea IS NULL OR r.Linea = @Linea) AND TipoDefecto IS NOT NULL AND TipoDefecto <> '' -- Filtra valores vacíos o nulos
                                    AND CantidadDefecto IS NOT NULL
                            GROUP BY Linea, CodPieza, FechaPintado, NombrePintor
                        )
                        SELECT 
                            r.Linea,
                            r.CodPieza,
                            r.FechaPintado,
                            r.NombrePintor,
                            r.TotalOK,
                            r.TotalNG,
                            r.TotalPiezas,
                            COALESCE(d.DetalleDefectos, 'Sin defectos') AS DetalleDefectos
                        FROM ResumenReporte r
                        LEFT JOIN DefectosAgrupados d ON r.Linea = d.Linea AND r.CodPieza = d.CodPieza AND ((r.FechaPintado = d.FechaPintado) OR (r.FechaPintado IS NULL AND d.FechaPintado IS NULL)) AND (r.NombrePintor = d.NombrePintor OR (r.NombrePintor IS NULL AND d.NombrePintor IS NULL));

                                    ";
                    // Shift tag for the overnight shift in the file name.
                    opc = "3erTurno";
                    // Clearing ban makes the block after finally select index 3 of the shift list
                    // and call this method once more, after this run's file has been saved.
                    ban = false;
                }
                else
                {
                    // Used for any shift text not matched above. It covers a continuous window
                    // from 07:00 on the start day to 07:00 on the day after fechaFin: the start
                    // day from 07:00, every day strictly between at any hour, and the bound day
                    // only before 07:00. For '7 Días' from day D that is D 07:00 through D+7
                    // 06:59.
                    query = @"
                                     WITH ResumenReporte AS (
                            SELECT 
                                Linea,
                                CodPieza,
                                FechaPintado,
                                NombrePintor,
                                SUM(OK) AS TotalOK,
                                SUM(NG) AS TotalNG,
                                SUM(OK + NG) AS TotalPiezas
                            FROM Reporte
                            WHERE 
                                -- Considerar desde las 7:00 AM de @FechaInicio hasta las 7:00 AM de @FechaFin
                               ( (Fecha = @FechaInicio AND Hora >= '07:00') OR
                                (Fecha > @FechaInicio AND Fecha < @FechaFin) OR
                                (Fecha = @FechaFin AND Hora < '07:00'))
                                AND (@Linea IS NULL OR Linea = @Linea)
                            GROUP BY Linea, CodPieza , FechaPintado, NombrePintor
                        ),
                        DefectosAgrupados AS (
                            SELECT 
                                Linea,
                                CodPieza,
                                FechaPintado,
                                NombrePintor,
                                GROUP_CONCAT(CONCAT(TipoDefecto, ': ', CantidadDefecto) SEPARATOR ', ') AS DetalleDefectos
                            FROM Reporte r
                            LEFT JOIN Reporte_Defecto rd ON r.reporte_id = rd.reporte_id
                            WHERE 
                                -- Considerar desde las 7:00 AM de @FechaInicio hasta las 7:00 AM de @FechaFin
                                ((r.Fecha = @FechaInicio AND r.Hora >= '07:00') OR
                                (r.Fecha > @FechaInicio AND r.Fecha < @FechaFin) OR
                                (r.Fecha = @FechaFin AND r.Hora < '07:00')) AND
                                 (@Linea IS NULL OR r.Linea = @Linea) AND TipoDefecto IS NOT NULL AND TipoDefecto <> '' -- Filtra valores vacíos o nulos
                                    AND CantidadDefecto IS NOT NULL
                            GROUP BY Linea, CodPieza, FechaPintado , NombrePintor
                        )
                        SELECT 
                            r.Linea,
                            r.CodPieza,
                            r.FechaPintado,
                            r.NombrePintor,
                            r.TotalOK,
                            r.TotalNG,
                            r.TotalPiezas,
                            COALESCE(d.DetalleDefectos, 'Sin defectos') AS DetalleDefectos
                        FROM ResumenReporte r
                        LEFT JOIN DefectosAgrupados d ON r.Linea = d.Linea AND r.CodPieza = d.CodPieza AND ((r.FechaPintado = d.FechaPintado) OR (r.FechaPintado IS NULL AND d.FechaPintado IS NULL)) AND (r.NombrePintor = d.NombrePintor OR (r.NombrePintor IS NULL AND d.NombrePintor IS NULL));



                    ";
                    // A run that reaches this branch leaves ban true, so no re-run follows it.
                    ban = true;
                    opc = "TodosLosTurnos";
                }

                // Writes the selected shift text to the console; it has no effect on the report.
                Console.WriteLine(comboBoxTurno.SelectedItem.ToString());
                // Ejecutar la consulta SQL para obtener los datos filtrados
                DataTable dtDefectos = new DataTable();
                DataTable clientesyCostos = ConsultaModeloPintura.GetCosto();


                // One connection serves both the defect-name load and the report query. The using
                // block closes it after the workbook is saved, or when an exception leaves the
                // block.
                using (MySqlConnection connection = Conexion.ObtenerConexion())
                {
                    connection.Open();
                    // The reader is disposed before the same connection runs the report query,
                    // because a MySQL connection allows only one open data reader at a time.
                    using (MySqlCommand cmd = new MySqlCommand("SELECT NombreDefecto FROM Defecto", connection))
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        dtDefectos.Load(reader);
                    }
                    // Obtener los datos de la tabla Linea con la nueva columna "Rework"
                    DataTable lineas = ConsultaModeloPintura.GetLineas();

                    // Verificar si la columna "Rework" no existe en la tabla y agregarla
                    if (!lineas.Columns.Contains("Rework"))
                    {
                        // The column is added only when GetLineas does not already return it.
                        lineas.Columns.Add("Rework", typeof(int)); // Añadir columna "Rework" si no existe
                    }

                    // Establecer un valor predeterminado de 0 para la columna "Rework"
                    foreach (DataRow row in lineas.Rows)
                    {
                        // This overwrites any value GetLineas supplied, so Rework is 0 in every
                        // row afterwards, whether the column was new or not.
                        row["Rework"] = 0;
                    }

                    using (MySqlCommand cmd = new MySqlCommand(query, connection))
                    {
                        // The start day is passed at midnight, since fechaInicio was taken from
                        // .Date.
                        cmd.Parameters.AddWithValue("@FechaInicio", fechaInicio);
                        // Passing the day after fechaFin turns the inclusive last day into the
                        // exclusive upper bound the queries expect. '1 Día' from day D sends D+1,
                        // so Fecha < @FechaFin still includes D.
                        cmd.Parameters.AddWithValue("@FechaFin", fechaFin.AddDays(1));
                        // 'Todas Las Lineas' sends NULL, so the '@Linea IS NULL' test passes every
                        // row. Any other item text must match Linea exactly.
                        cmd.Parameters.AddWithValue("@Linea", linea == "Todas Las Lineas" ? (object)DBNull.Value : linea);
                        

                        MySqlDataAdapter da = new MySqlDataAdapter(cmd);
                        DataTable tabla = new DataTable();
                        // The connection is already open, so Fill uses it as is and leaves it open
                        // for the using block to close.
                        da.Fill(tabla);
                        
                        // Inicializar Excel

                        excelApp = new Application();
                        // Excel starts only after the query has filled tabla, so a query error
                        // happens before any Excel process exists for this run. The instance stays
                        // hidden while the sheet is built.
                        excelApp.Visible = false;
                        workbook = excelApp.Workbooks.Add();
                        // Excel interop collections are 1-based, so index 1 is the first sheet of
                        // the new workbook.
                        worksheet = workbook.Sheets[1];
                        workbook.BuiltinDocumentProperties["Author"].Value = "Departamento de Calidad";
                        worksheet.Name = "Reporte de Defectos";


                        // Agregar encabezados
                        worksheet.Cells[1, 1] = "Código de Pieza";
                        // Data columns are A code, B OK, C NG and D total pieces. E holds the OK
                        // percentage, F the NG percentage, G each row's merged defect list and H
                        // the line.
                        worksheet.Cells[1, 2] = "Total OK";
                        worksheet.Cells[1, 3] = "Total NG";
                        worksheet.Cells[1, 4] = "Total Piezas";
                        worksheet.Cells[1, 5] = "Porcentaje OK";
                        worksheet.Cells[1, 6] = "Detalle de Defectos";
                        // H1 lies outside the A1:G1 range styled below, so it gets no fill or
                        // border.
                        worksheet.Cells[1, 8] = "Linea";


                        // Formato de cabecera
                        Range headerRange = worksheet.Range["A1:G1"];
                        // A1:G1 also covers G1, which receives the period text afterwards, so that
                        // text gets the same blue fill and bold white font.
                        headerRange.Interior.Color = ColorTranslator.ToOle(Color.FromArgb(0, 112, 192)); // Azul
                        headerRange.Font.Color = ColorTranslator.ToOle(Color.White);
                        headerRange.Font.Bold = true;

                        // Aplicar bordes a la cabecera
                        headerRange.Borders[XlBordersIndex.xlEdgeBottom].LineStyle = XlLineStyle.xlContinuous;
                        headerRange.Borders[XlBordersIndex.xlEdgeBottom].Color = ColorTranslator.ToOle(Color.Black);
                        headerRange.Borders[XlBordersIndex.xlEdgeBottom].TintAndShade = 0;

                        // Only the four outer edges of the header range get continuous black
                        // lines. These calls set no inner borders between the header cells.
                        headerRange.Borders[XlBordersIndex.xlEdgeTop].LineStyle = XlLineStyle.xlContinuous;
                        headerRange.Borders[XlBordersIndex.xlEdgeTop].Color = ColorTranslator.ToOle(Color.Black);
                        headerRange.Borders[XlBordersIndex.xlEdgeTop].TintAndShade = 0;

                        headerRange.Borders[XlBordersIndex.xlEdgeLeft].LineStyle = XlLineStyle.xlContinuous;
                        headerRange.Borders[XlBordersIndex.xlEdgeLeft].Color = ColorTranslator.ToOle(Color.Black);
                        headerRange.Borders[XlBordersIndex.xlEdgeLeft].TintAndShade = 0;

                        headerRange.Borders[XlBordersIndex.xlEdgeRight].LineStyle = XlLineStyle.xlContinuous;
                        headerRange.Borders[XlBordersIndex.xlEdgeRight].Color = ColorTranslator.ToOle(Color.Black);
                        headerRange.Borders[XlBordersIndex.xlEdgeRight].TintAndShade = 0;

                        // G1 shows the inclusive period. A '7 Días' run shows the start day and
                        // start+6, not the exclusive bound sent to the query.
                        worksheet.Cells[1, 7] = $"Periodo: {fechaInicio.ToString("yyyy-MM-dd")} - {fechaFin.ToString("yyyy-MM-dd")}";

                        // These are running totals across all rows. sumaOK and sumaTotal come from
                        // TotalOK and TotalPiezas, while sumaNg is built from the parsed defect
                        // quantities rather than from TotalNG.
                        int sumaOK = 0, sumaTotal = 0, sumaNg = 0;
                        // defectos accumulates quantities per defect name across every row and
                        // feeds the 'Tipo de Defecto' summary in columns G and H.
                        Dictionary<string, int> defectos = new Dictionary<string, int>();

                        // Data row i goes to sheet row i+2, leaving row 1 for headers. With N
                        // result rows the data occupies rows 2 to N+1, and every position further
                        // down is computed from N.
                        for (int i = 0; i < tabla.Rows.Count; i++)
                        {
                            worksheet.Cells[i + 2, 1] = tabla.Rows[i]["CodPieza"];
                            worksheet.Cells[i + 2, 2] = tabla.Rows[i]["TotalOK"];
                            worksheet.Cells[i + 2, 3] = tabla.Rows[i]["TotalNG"];
                            worksheet.Cells[i + 2, 4] = tabla.Rows[i]["TotalPiezas"];
                            worksheet.Cells[i + 2, 8] = tabla.Rows[i]["Linea"];

                            // codigoPieza holds the trimmed Linea value, not the part code. It
                            // chooses the fill colour for columns A to D.
                            string codigoPieza = tabla.Rows[i]["Linea"].ToString().Trim();


                            // Only 'Linea 1' to 'Linea 4' get a colour. Any other line text leaves
                            // the row unfilled.
                            if (string.Equals(codigoPieza, "Linea 1"))
                            {
                                worksheet.Range[worksheet.Cells[i + 2, 1], worksheet.Cells[i + 2, 4]].Interior.Color = ColorTranslator.ToOle(Color.LightBlue);

                            }
                            else if (string.Equals(codigoPieza, "Linea 2"))
                            {
                                worksheet.Range[worksheet.Cells[i + 2, 1], worksheet.Cells[i + 2, 4]].Interior.Color = ColorTranslator.ToOle(Color.LightGreen);

                            }
                            else if (string.Equals(codigoPieza, "Linea 3"))
                            {
                                worksheet.Range[worksheet.Cells[i + 2, 1], worksheet.Cells[i + 2, 4]].Interior.Color = ColorTranslator.ToOle(Color.LightYellow);

                            }
                            else if (string.Equals(codigoPieza, "Linea 4"))
                            {
                                worksheet.Range[worksheet.Cells[i + 2, 1], worksheet.Cells[i + 2, 4]].Interior.Color = ColorTranslator.ToOle(Color.LightSlateGray);
                            }



                            // Calcular el porcentaje de OK
                            int totalOK = Convert.ToInt32(tabla.Rows[i]["TotalOK"]);
                            int totalNG = Convert.ToInt32(tabla.Rows[i]["TotalNG"]);
                            int totalPiezas = Convert.ToInt32(tabla.Rows[i]["TotalPiezas"]);
                            // Both percentages divide by TotalPiezas and fall back to 0 when it is
                            // 0, so an empty group shows 0.00% and is later coloured red. With 45
                            // OK and 5 NG out of 50, the cells read 90.00% and 10.00%.
                            double porcentajeOK = totalPiezas > 0 ? (totalOK * 100.0) / totalPiezas : 0;
                            double porcentajeNG = totalPiezas > 0 ? (totalNG * 100.0) / totalPiezas : 0;
                            // The percentages are written as text with two decimals and a '%'
                            // sign, using the current culture's decimal separator.
                            worksheet.Cells[i + 2, 5] = porcentajeOK.ToString("F2") + "%";
                            worksheet.Cells[i + 2, 6] = porcentajeNG.ToString("F2") + "%";


                            // Aplicar bordes en las columnas A a H en las filas de datos
                            for (int col = 1; col <= 8; col++) // Columnas A a H
                            {
                                // Every cell in columns A to H of a data row gets left and right
                                // borders and is centred both ways. Only the last data row adds a
                                // bottom edge, which closes the block.
                                Range cellRange = worksheet.Cells[i + 2, col];
                                cellRange.Borders[XlBordersIndex.xlEdgeLeft].LineStyle = XlLineStyle.xlContinuous; // Bordes izquierdo
                                cellRange.Borders[XlBordersIndex.xlEdgeRight].LineStyle = XlLineStyle.xlContinuous; // Bordes derecho

                                if (i == tabla.Rows.Count - 1) // Última fila
                                {
                                    cellRange.Borders[XlBordersIndex.xlEdgeBottom].LineStyle = XlLineStyle.xlContinuous; // Bordes inferior
                                }
                                cellRange.HorizontalAlignment = XlHAlign.xlHAlignCenter;
                                cellRange.VerticalAlignment = XlVAlign.xlVAlignCenter;
                            }

                            // Aplicar formato al porcentaje si es menor al 80%
                            if (porcentajeOK < 80)
                            {
                                // The 80% threshold is strict: 79.99% turns the OK cell red, while
                                // exactly 80.00% turns it green.
                                worksheet.Cells[i + 2, 5].Interior.Color = ColorTranslator.ToOle(Color.Red);
                            }
                            else
                            {
                                worksheet.Cells[i + 2, 5].Interior.Color = ColorTranslator.ToOle(Color.Green);
                            }



                            // Dividir el detalle de defectos y agregarlo en la columna 7
                            string detalleDefectos = tabla.Rows[i]["DetalleDefectos"]?.ToString();
                            // defectosint merges repeats of a name within one row, so 'A: 2, A: 3'
                            // becomes 'A: 5' in column G.
                            Dictionary<string, int> defectosint = new Dictionary<string, int>();
                            // 'Sin defectos' is the query's COALESCE placeholder and is excluded
                            // here, so such rows leave column G empty.
                            if (!string.IsNullOrEmpty(detalleDefectos) && detalleDefectos != "Sin defectos")
                            {
                                // The SQL text is 'type: quantity' pairs joined by ', '. Splitting
                                // first on commas and then on colons keeps only parts with exactly
                                // one colon and an integer count; any other part is skipped.
                                var listaDefectos = detalleDefectos.Split(',').Select(d => d.Trim());

                                foreach (var defectoParte in listaDefectos)
                                {
                                    string[] partes = defectoParte.Split(':');
                                    if (partes.Length == 2)
                                    {
                                        string nombre = partes[0].Trim();
                                        if (int.TryParse(partes[1].Trim(), out int cantidad))
                                        {
                                            if (defectosint.ContainsKey(nombre))
                                            {
                                                defectosint[nombre] += cantidad; // Sumar a los totales
                                            }
                                            else
                                            {
                                                defectosint[nombre] = cantidad;
                                            }
                                        }
                                    }
                                }
                            }
                            // Column G gets the merged list. The per-piece charts further down
                            // read this cell back rather than the query result.
                            string totalConcatenado = string.Join(", ", defectosint.Select(kv => $"{kv.Key}: {kv.Value}"));
                            worksheet.Cells[i + 2, 7] = totalConcatenado;
                            

                            // Sumar los defectos al diccionario global
                            if (!string.IsNullOrEmpty(detalleDefectos) && detalleDefectos != "Sin defectos")
                            {
                                // A second pass over the same string feeds the sheet-wide totals.
                                // Each parsed quantity is added to defectos under its name and to
                                // sumaNg, whether the name is new or repeated.
                                var listaDefectos = detalleDefectos.Split(',').Select(d => d.Trim());
                                
                                foreach (var defectoParte in listaDefectos)
                                {
                                    string[] partes = defectoParte.Split(':');
                                    if (partes.Length == 2)
                                    {
                                        string nombreDefecto = partes[0].Trim();
                                        if (int.TryParse(partes[1].Trim(), out int cantidadDefecto))
                                        {
                                            if (defectos.ContainsKey(nombreDefecto))
                                            {
                                                defectos[nombreDefecto] += cantidadDefecto; // Sumar a los totales
                                                sumaNg+= cantidadDefecto;
                                            }
                                            else
                                            {
                                                sumaNg += cantidadDefecto;
                                                defectos[nombreDefecto] = cantidadDefecto;
                                            }
                                        }
                                    }
                                }

                                
                            }

                            // Rows whose TotalPiezas is 0 still pass through here and add nothing.
                            sumaOK += totalOK;
                            sumaTotal += totalPiezas;
                        }


                        // The totals go directly under the data, at row N+2; with 3 result rows
                        // that is row 5.
                        int totalRow = tabla.Rows.Count + 2;
                        worksheet.Cells[totalRow, 1] = "Totales";
                        worksheet.Cells[totalRow, 2] = sumaOK;
                        // sumaNg is the sum of parsed defect quantities, so it equals the column C
                        // total only when each row's defect quantities add up to its TotalNG.
                        worksheet.Cells[totalRow, 3] = sumaNg;
                        worksheet.Cells[totalRow, 4] = sumaTotal;

                        // Borders cover columns A to D for five rows starting at the totals row.
                        // That is the totals row itself plus the four per-line rows written at N+3
                        // to N+6 later in the method.
                        for (int col = 1; col <= 4; col++)
                        {
                            for (int row = 0; row <= 4; row++)
                            {
                                Range totalRange = worksheet.Cells[totalRow + row, col];
                                totalRange.Borders[XlBordersIndex.xlEdgeLeft].LineStyle = XlLineStyle.xlContinuous; // Bordes izquierdo
                                totalRange.Borders[XlBordersIndex.xlEdgeRight].LineStyle = XlLineStyle.xlContinuous; // Bordes derecho
                                totalRange.Borders[XlBordersIndex.xlEdgeBottom].LineStyle = XlLineStyle.xlContinuous; // Bordes inferior
                            }
                        }

                        // Escribir resultados de defectos en el Excel

                        int rowIndex = tabla.Rows.Count + 3;
                        // The defect summary header shares the totals row N+2 but sits in columns
                        // G and H. Its entries start at N+3, beside the per-line rows in A to F.
                        worksheet.Cells[rowIndex - 1, 7] = "Tipo de Defecto";
                        worksheet.Cells[rowIndex - 1, 8] = "Total Defectos";

                        for (int col = 7; col <= 8; col++)
                        {
                            Range totalRange = worksheet.Cells[rowIndex - 1, col];
                            totalRange.Borders[XlBordersIndex.xlEdgeLeft].LineStyle = XlLineStyle.xlContinuous; // Bordes izquierdo
                            totalRange.Borders[XlBordersIndex.xlEdgeRight].LineStyle = XlLineStyle.xlContinuous; // Bordes derecho
                            totalRange.Borders[XlBordersIndex.xlEdgeBottom].LineStyle = XlLineStyle.xlContinuous; // Bordes inferior
                            totalRange.HorizontalAlignment = XlHAlign.xlHAlignCenter;
                            totalRange.VerticalAlignment = XlVAlign.xlVAlignCenter;
                        }


                        // One row is written per distinct defect name. With no parsed defects,
                        // only the header is written.
                        foreach (var kvp in defectos)
                        {

                            worksheet.Cells[rowIndex, 7] = kvp.Key; // Nombre del defecto
                            worksheet.Cells[rowIndex, 8] = kvp.Value; // Cantidad del defecto

                            Range defectoNombre = worksheet.Cells[rowIndex, 7];
                            Range defectoCantidad = worksheet.Cells[rowIndex, 8];

                            for (int col = 7; col <= 8; col++)
                            {
                                Range totalRange = worksheet.Cells[rowIndex, col];
                                totalRange.Borders[XlBordersIndex.xlEdgeLeft].LineStyle = XlLineStyle.xlContinuous; // Bordes izquierdo
                                totalRange.Borders[XlBordersIndex.xlEdgeRight].LineStyle = XlLineStyle.xlContinuous; // Bordes derecho
                                totalRange.Borders[XlBordersIndex.xlEdgeBottom].LineStyle = XlLineStyle.xlContinuous; // Bordes inferior
                            }

                            // Centrar horizontalmente ambas celdas
                            defectoNombre.HorizontalAlignment = XlHAlign.xlHAlignCenter;
                            defectoCantidad.HorizontalAlignment = XlHAlign.xlHAlignCenter;

                           

                            // rowIndex moves down one row per defect, so a long list runs past the
                            // OK/NG label rows. Those labels sit in columns A and B, so they never
                            // share cells with this list.
                            rowIndex++;
                        }
                        

                        // Porcentajes totales

                        double porcentajeTotalOK = (sumaTotal > 0) ? (sumaOK * 100.0) / sumaTotal : 0;
                        // The overall OK share is sumaOK over sumaTotal, or 0 when no pieces were
                        // counted. With 90 OK of 100 pieces, row N+7 reads 90.00%.
                        worksheet.Cells[tabla.Rows.Count + 7, 1] = "Porcentaje Total de OK (DPR)";
                        worksheet.Cells[tabla.Rows.Count + 7, 2] = porcentajeTotalOK.ToString("F2") + "%";

                        int rowCount = tabla.Rows.Count;

                        // This check runs after the headers and totals are written. Returning here
                        // passes through finally, which closes the workbook without saving, and it
                        // skips the re-run block after the try.
                        if (rowCount == 0)
                        {
                            MessageBox.Show("No hay datos para exportar.");
                            return;
                        }
                        // The chart source is the header row plus all data rows in columns A to D,
                        // i.e. A1:D{N+1}; with 3 rows that is A1:D4.
                        Range dataRange;
                        // Definir el rango dinámico basado en los datos reales
                        if (rowCount == 1)
                        {
                            // Si solo hay una fila de datos, incluir encabezados y esa única fila
                            dataRange = worksheet.Range["A1:D2"];
                        }
                        else
                        {
                            // Si hay varias filas de datos, utilizar el rango dinámico
                            dataRange = worksheet.Range[$"A1:D{rowCount + 1}"];
                        }

                        // Fixed height in points of each summary chart, used to stack the next
                        // chart below it.
                        int baseDataHeight = 300; // Altura de la gráfica

                        //Grafico por linea
                        int r = 7;
                        // r and rowHeight add a 7 × 20 = 140 point gap between the stacked summary
                        // charts.
                        int rowHeight = 20;
                        // This finds the last non-empty cell in column A by jumping up from the
                        // sheet's bottom row. At this point column A ends with the DPR label at
                        // row N+7, because the per-line labels are written later. With 3 data
                        // rows, LastRow is 10.
                        int LastRow = worksheet.Cells[worksheet.Rows.Count, 1].End(XlDirection.xlUp).Row;


                      
                        // Writes the data row count to the console only.
                        Console.WriteLine( rowCount);

                        // Ajustar la posición Y según la cantidad de filas para evitar superposición
                        int chartTop = LastRow * 40;
                        // The top offset is 40 points per used row, so LastRow 10 places the first
                        // chart 400 points down. ChartObjects(Type.Missing) returns the sheet's
                        // chart collection, which the next two charts reuse.
                        ChartObjects chartObjectsA = (ChartObjects)worksheet.ChartObjects(Type.Missing);
                        // Add takes left, top, width and height in points. The width grows by 100
                        // points per data row, so three rows give a 300-point-wide chart.
                        var chartObjectA = chartObjectsA.Add(50, chartTop, 100 * rowCount, 300);
                        var chartLinea = chartObjectA.Chart;
                        // With a block range like this, Excel chooses the series orientation
                        // itself. The label format below touches only the first series.
                        chartLinea.SetSourceData(dataRange);
                        chartLinea.ChartType = XlChartType.xlColumnClustered;

                        chartLinea.HasTitle = true;
                        chartLinea.ChartTitle.Text = $"Total OK y NG por Código de Pieza ({fechaInicio.ToString("yyyy-MM-dd")} - {fechaFin.ToString("yyyy-MM-dd")})";


                        chartLinea.Legend.Position = XlLegendPosition.xlLegendPositionBottom;
                        chartLinea.ApplyDataLabels(XlDataLabelsType.xlDataLabelsShowValue, Type.Missing);

                        // Shows the first series' labels as whole numbers.
                        chartLinea.SeriesCollection(1).DataLabels().NumberFormat = "0";



                        // GRÁFICO DE PORCENTAJES OK usando columnas E (Porcentaje OK) y F (Porcentaje NG)
                        int chartTopPorcentaje = chartTop + baseDataHeight + r*rowHeight; // Posición debajo de la primera gráfica
                        // This chart is placed 300 + 140 = 440 points below the first chart's top,
                        // so a first chart at 400 puts this one at 840.
                        var chartObjectB = chartObjectsA.Add(50, chartTopPorcentaje, 100 * rowCount, 300);
                        var chartPorcentaje = chartObjectB.Chart;

                        // This is a multi-area range: the part codes from column A plus the OK and
                        // NG percentage columns E and F. It includes the header row and spans rows
                        // 1 to N+1.
                        Range dataRange2;
                        // Definir el rango dinámico basado en los datos reales
                        if (rowCount == 1)
                        {
                            // Si solo hay una fila de datos, incluir encabezados y esa única fila
                            dataRange2 = worksheet.Range["A1:A2,E1:E2,F1:F2"];
                        }
                        else
                        {
                            // Si hay varias filas de datos, utilizar el rango dinámico
                            dataRange2 = worksheet.Range[$"A1:A{tabla.Rows.Count + 1},E1:E{tabla.Rows.Count + 1},F1:F{tabla.Rows.Count + 1}"];
                        }

                            chartPorcentaje.SetSourceData(dataRange2);
                        chartPorcentaje.ChartType = XlChartType.xlColumnClustered;

                        chartPorcentaje.HasTitle = true;
                        chartPorcentaje.ChartTitle.Text = $"Porcentaje OK y NG por Código de Pieza ({fechaInicio.ToString("yyyy-MM-dd")} - {fechaFin.ToString("yyyy-MM-dd")})";
                        chartPorcentaje.ApplyDataLabels(XlDataLabelsType.xlDataLabelsShowValue, Type.Missing);

                        // The two series are renamed and their labels set to a percentage format.
                        // Item(2) requires that the range produced at least two series.
                        SeriesCollection series = chartPorcentaje.SeriesCollection();
                        series.Item(1).Name = "Porcentaje OK"; // Cambia el nombre de la serie 1
                        series.Item(2).Name = "Porcentaje NG"; // Cambia el nombre de la serie 2

                        series.Item(1).DataLabels().NumberFormat = "0.00%";
                        series.Item(2).DataLabels().NumberFormat = "0.00%";
                        // Cálculo del Porcentaje Total de OK (DPU)


                        // Calcular la posición en la hoja para colocar la gráfica
                        int chartTopPorcentajeTotal = chartTopPorcentaje + baseDataHeight + r * rowHeight; // Posición debajo de la gráfica de porcentajes
                        // The third chart sits another 440 points further down and has a fixed
                        // 600-point width, regardless of the row count.
                        var chartObjectPorcentajeTotal = chartObjectsA.Add(50, chartTopPorcentajeTotal, 600, 300);
                        var chartPorcentajeTotal = chartObjectPorcentajeTotal.Chart;
                        chartPorcentajeTotal.HasTitle = true;
                        chartPorcentajeTotal.ChartTitle.Text = $"Porcentaje Total OK (DPR) ({fechaInicio.ToString("yyyy-MM-dd")} - {fechaFin.ToString("yyyy-MM-dd")})";
                        chartPorcentajeTotal.ChartType = XlChartType.xlColumnClustered;
                        //Celdano de Grafica

                        double porcentajeOkTotal = (sumaTotal > 0) ? ((sumaTotal - sumaOK) * 100.0) / sumaTotal : 0;

                        // Rows N+8 and N+9 hold the two-point source for the total chart. They are
                        // the OK share and the remaining share, computed as (sumaTotal − sumaOK)
                        // over sumaTotal. With 90 OK of 100 pieces they read 90.00% and 10.00%.
                        worksheet.Cells[tabla.Rows.Count + 8, 1] = "OK";
                        worksheet.Cells[tabla.Rows.Count + 8, 2] = porcentajeTotalOK.ToString("F2") + "%";

                        worksheet.Cells[tabla.Rows.Count + 9, 1] = "NG";
                        worksheet.Cells[tabla.Rows.Count + 9, 2] = porcentajeOkTotal.ToString("F2") + "%";
                        // AutoFit runs before the per-line rows and the column Z helper data are
                        // written, so those later cells do not affect the column widths.
                        worksheet.Columns.AutoFit();

                        // The chart was created before these cells were filled, and it is bound to
                        // A{N+8}:B{N+9} only now that they hold values.
                        chartPorcentajeTotal.SetSourceData(worksheet.Range[$"A{tabla.Rows.Count + 8}:B{tabla.Rows.Count + 9}"]);
                        chartPorcentajeTotal.ApplyDataLabels(XlDataLabelsType.xlDataLabelsShowValue, Type.Missing);

                        chartPorcentajeTotal.SeriesCollection(1).DataLabels().NumberFormat = "0.00%";
                        // Colorear los puntos de la serie (OK y NG)
                        SeriesCollection seriesTotal = chartPorcentajeTotal.SeriesCollection();
                        Series serie = seriesTotal.Item(1);
                        // Points are 1-based. The first point (OK) and second point (NG) each get
                        // a fixed fill colour value, and any further point keeps the default.
                        for (int p = 1; p <= serie.Points().Count; p++)
                        {
                            Point punto = serie.Points(p);
                            if (p == 1)
                                punto.Format.Fill.ForeColor.RGB = 0x006400;
                            else if (p == 2)
                                punto.Format.Fill.ForeColor.RGB = 0xFFA500;
                        }

                        // Totales por línea
                        var totalesPorLinea = Enumerable.Range(1, 4).Select(numLinea => new
                        {
                            Linea = $"Linea {numLinea}",
                            TotalOK = tabla.AsEnumerable().Where(fila => fila["Linea"].ToString().Trim() == $"Linea {numLinea}").Sum(fila => Convert.ToInt32(fila["TotalOK"])),
                            TotalNG = tabla.AsEnumerable().Where(fila => fila["Linea"].ToString().Trim() == $"Linea {numLinea}").Sum(fila => Convert.ToInt32(fila["TotalNG"])),
                            TotalPiezas = tabla.AsEnumerable().Where(fila => fila["Linea"].ToString().Trim() == $"Linea {numLinea}").Sum(fila => Convert.ToInt32(fila["TotalPiezas"]))
                        }).ToList();

                        // The list always holds four entries, 'Linea 1' to 'Linea 4', each matched
                        // on the trimmed Linea text; a line with no rows gets zeros. They fill
                        // rows N+3 to N+6 of columns A to F, directly below the totals row.
                        int filaInicioLineas = tabla.Rows.Count + 3;
                        for (int k = 0; k < totalesPorLinea.Count; k++)
                        {
                            var totalLinea = totalesPorLinea[k];
                            int filaLinea = filaInicioLineas + k;
                            worksheet.Cells[filaLinea, 1] = totalLinea.Linea;
                            // Line counts are written as strings, whereas the data rows above
                            // write the raw values.
                            worksheet.Cells[filaLinea, 2] = totalLinea.TotalOK.ToString();
                            worksheet.Cells[filaLinea, 3] = totalLinea.TotalNG.ToString();
                            worksheet.Cells[filaLinea, 4] = totalLinea.TotalPiezas.ToString();

                            // Same rule as per row: 0% when a line has no pieces, which then turns
                            // its OK cell red.
                            double porcentajeOKLinea = totalLinea.TotalPiezas > 0 ? (double)totalLinea.TotalOK / totalLinea.TotalPiezas * 100 : 0;
                            double porcentajeNGLinea = totalLinea.TotalPiezas > 0 ? (double)totalLinea.TotalNG / totalLinea.TotalPiezas * 100 : 0;

                            var rangoLinea = worksheet.Range[worksheet.Cells[filaLinea, 1], worksheet.Cells[filaLinea, 6]];
                            rangoLinea.HorizontalAlignment = XlHAlign.xlHAlignCenter;
                            rangoLinea.VerticalAlignment = XlVAlign.xlVAlignCenter;

                            worksheet.Cells[filaLinea, 5] = porcentajeOKLinea.ToString("F2") + "%";
                            worksheet.Cells[filaLinea, 6] = porcentajeNGLinea.ToString("F2") + "%";

                            if (totalLinea.Linea == "Linea 1")
                            {
                                worksheet.Range[worksheet.Cells[filaLinea, 1], worksheet.Cells[filaLinea, 6]].Interior.Color = ColorTranslator.ToOle(Color.LightBlue);
                            }
                            else if (totalLinea.Linea == "Linea 2")
                            {
                                worksheet.Range[worksheet.Cells[filaLinea, 1], worksheet.Cells[filaLinea, 6]].Interior.Color = ColorTranslator.ToOle(Color.LightGreen);
                            }
                            else if (totalLinea.Linea == "Linea 3")
                            {
                                worksheet.Range[worksheet.Cells[filaLinea, 1], worksheet.Cells[filaLinea, 6]].Interior.Color = ColorTranslator.ToOle(Color.LightYellow);
                            }
                            else if (totalLinea.Linea == "Linea 4")
                            {
                                worksheet.Range[worksheet.Cells[filaLinea, 1], worksheet.Cells[filaLinea, 6]].Interior.Color = ColorTranslator.ToOle(Color.LightSlateGray);
                            }

                            if (porcentajeOKLinea < 80)
                            {
                                worksheet.Cells[filaLinea, 5].Interior.Color = ColorTranslator.ToOle(Color.Red); // Rojo si es menor al 80%
                            }
                            else
                            {
                                worksheet.Cells[filaLinea, 5].Interior.Color = ColorTranslator.ToOle(Color.Green); // Verde si es mayor o igual al 80%
                            }

                            // Thin borders go on every edge of B to F. Column A keeps the borders
                            // set by the earlier totals loop.
                            var bordesLinea = worksheet.Range[worksheet.Cells[filaLinea, 2], worksheet.Cells[filaLinea, 6]];
                            bordesLinea.Borders.LineStyle = XlLineStyle.xlContinuous;
                            bordesLinea.Borders.Weight = XlBorderWeight.xlThin;
                        }

                         // The per-piece defect charts start 350 points below the top of the
                         // total-OK chart, i.e. 50 points below its bottom.
                         int defectosOffsetY = chartTopPorcentajeTotal + 350; // Espacio antes de la tabla
                         int defectosLeft = 50;
                         // Because of the argument order of Add below, defectosWidth (300) becomes
                         // each chart's height. defectosHeight (400, plus 50 per defect) becomes
                         // its width.
                         int defectosWidth = 300;
                         int defectosHeight = 400;
                         int spacingY = 20; // Espacio entre tablas
                         // Two charts are placed per row before wrapping to a new row.
                         int chartsPerRow = 2;
                         // This is read once before the loop, so the helper data written into
                         // column Z below does not extend the scan. A1 is filled, so UsedRange
                         // starts there and its row count is the last used row.
                         int usedRange = worksheet.UsedRange.Rows.Count;
                         // Row 1 is the header row and is skipped.
                         int startRow = 2;
 
                         int chartCount = 0;
                         int currentTop = defectosOffsetY;
                         int currentLeft = defectosLeft;

                         List<ChartObject> chartObjs = new List<ChartObject>();


                         // Every used row is scanned, reading column A text as the chart title and
                         // column G text as the defect list. A row without any 'name: count' pair
                         // in G produces no chart.
                         for (int rowNum = startRow; rowNum <= usedRange; rowNum++)
                         {
                             // .Text returns the cell's displayed text, so the title shows the
                             // part code as Excel displays it.
                             string codigoPieza = worksheet.Cells[rowNum, 1].Text;
                             string detalleDefectos = worksheet.Cells[rowNum, 7].Text;

                             // Diccionario para manejar valores únicos
                             Dictionary<string, int> defectosGrafica = new Dictionary<string, int>();

                             if (!string.IsNullOrEmpty(detalleDefectos))
                             {
                                 var partesDefectos = detalleDefectos.Split(',').Select(d => d.Trim());

                                 foreach (var parte in partesDefectos)
                                 {
                                     string[] defectoPartes = parte.Split(':');
                                     if (defectoPartes.Length == 2)
                                     {
                                         string nombreDefecto = defectoPartes[0].Trim();
                                         if (int.TryParse(defectoPartes[1].Trim(), out int cantidadDefecto))
                                         {
                                            // Overwriting is enough here, because column G was
                                            // already merged per name when it was written, so each
                                            // name appears only once.
                                            defectosGrafica[nombreDefecto] = cantidadDefecto; // Sobrescribe en vez de sumar
                                             
                                         }
                                     }
                                 }
                             }

                             if (defectosGrafica.Count > 0)
                             {

                                 // The chart width grows by 50 points per defect type, so three
                                 // types give 400 + 150 = 550.
                                 int defectosHeightO = (defectosHeight + (defectosGrafica.Count * 50));

                                 // Each defect's share is its count divided by this sum; counts 4,
                                 // 4 and 2 give 40.00%, 40.00% and 20.00%.
                                 int sumaDefectosGrafica = defectosGrafica.Values.Sum();
                                 int startCol = 26; // Columna Z
                                 // Helper data for sheet row r starts at row r × 10, in columns Z
                                 // (name), AA (count) and AB ('count (share%)'). Sheet row 3
                                 // therefore uses Z30 onward.
                                 int startRowGrafica = rowNum * 10;

                                 int chartRow = startRowGrafica;

                                 // Escribir los datos del diccionario en las celdas
                                 foreach (var kvp in defectosGrafica)
                                 {
                                     worksheet.Cells[chartRow, startCol] = kvp.Key; // Nombre del defecto
                                     worksheet.Cells[chartRow, startCol + 1] = kvp.Value; // Cantidad

                                     double porcentajeDefecto = ((double)kvp.Value / sumaDefectosGrafica) * 100;
                                     worksheet.Cells[chartRow, startCol + 2] = $"{kvp.Value} ({porcentajeDefecto:0.00}%)";
                                     chartRow++;
                                 }

                                 // Crear la gráfica de columnas
                                 ChartObjects chartPorLineaO = (ChartObjects)worksheet.ChartObjects(Type.Missing);
                                 // The arguments are left, top, width and height, so
                                 // defectosHeightO sets the width and defectosWidth sets the
                                 // 300-point height.
                                 ChartObject chartObjO = chartPorLineaO.Add(currentLeft, currentTop, defectosHeightO, defectosWidth);
                                 chartObjs.Add(chartObjO);
                                 var chartO = chartObjO.Chart;
                                 // The source covers only the names and counts in Z:AA; the AB
                                 // text is used for the labels below. With rows 30 to 32 written,
                                 // chartRow ends at 33 and the range is Z30:AA32.
                                 string rangoDefectos = $"Z{startRowGrafica}:AA{chartRow - 1}";

                                 chartO.SetSourceData(worksheet.Range[rangoDefectos], Type.Missing);
                                 chartO.ChartType = XlChartType.xlColumnClustered;
                                 chartO.HasTitle = true;
                                 chartO.ChartStyle = 2; // Estilo de gráfico
                                 chartO.ChartTitle.Text = $"Defectos de la pieza: {codigoPieza}";

                                 SeriesCollection seriesCollection = chartO.SeriesCollection();
                                 for (int i = 1; i <= seriesCollection.Count; i++)
                                 {
                                     Series serieO = seriesCollection.Item(i);
                                     serieO.HasDataLabels = true;

                                     DataLabels dataLabels = serieO.DataLabels();
                                     for (int j = 1; j <= dataLabels.Count; j++)
                                     {
                                         DataLabel dataLabel = dataLabels.Item(j);
                                         // Label j is rebuilt from helper row startRowGrafica + j
                                         // − 1. The count comes from AA, and the share is parsed
                                         // from the AB text between '(' and '%)'. So '4 (40.00%)'
                                         // yields 40.00, and the label reads '4 (40.00%)'.
                                         int defectCount = int.Parse(worksheet.Cells[startRowGrafica + j - 1, startCol + 1].Text);
                                         double porcentajeDefecto = double.Parse(worksheet.Cells[startRowGrafica + j - 1, startCol + 2].Text.Split('(')[1].Replace("%)", "").Trim());
                                         dataLabel.Text = $"{defectCount} ({porcentajeDefecto:0.00}%)";
                                     }
                                     // Every series on the per-piece chart gets the same fixed
                                     // fill colour value.
                                     serieO.Format.Fill.ForeColor.RGB = 0xFFA500;
                                 }

                                 chartCount++;

                                 // After every second chart, left returns to 50 and top moves down
                                 // by the 300-point chart height plus 20. Otherwise the next chart
                                 // starts 20 points past this one's right edge, e.g. 50 + 550 + 20
                                 // = 620.
                                 if (chartCount % chartsPerRow == 0)
                                 {
                                     currentLeft = defectosLeft;
                                     currentTop += defectosWidth + spacingY;
                                 }
                                 else
                                 {
                                     currentLeft += defectosHeightO + spacingY;
                                 }
                             }
                         }
                        // Aplicar estilo a todas las gráficas
                        ChartObjects chartsAAA = (ChartObjects)worksheet.ChartObjects(Type.Missing);
                        // Applies chart style 2 to every chart on the sheet, including the three
                        // summary charts, once all of them exist.
                        foreach (ChartObject chartObj in chartsAAA)
                        {
                            Chart chart = chartObj.Chart;
                            chart.ChartStyle = 2;
                        }

                        // Guardar el archivo
                        // Obtener los valores seleccionados en los ComboBox y la fecha
                        string periodoT = comboBoxPeriodo.SelectedItem.ToString(); // "Quincenal", "Semanal" o "Mensual"
                       // The file name takes the raw start date from the picker in compact form
                       // with no separators. The period and line texts are inserted exactly as
                       // shown in the ComboBoxes, spaces included.
                       string fechaStr = dateTimePickerInicio.Value.ToString("yyyyMMdd"); // Formato YYYYMMDD

                        // Crear el nombre del archivo
                        rutaArchivo = $@"C:\Reportes\Reporte_{opc}_{periodoT}_{linea}_{fechaStr}.xlsx";

                        // Guardar el archivo
                        workbook.SaveAs(rutaArchivo);
                        // This is reached only after SaveAs returns. rutaArchivo keeps the last
                        // saved path, of the form C:\Reportes\Reporte_{shift
                        // tag}_{period}_{line}_{yyyyMMdd}.xlsx. Any SaveAs failure goes to the
                        // catch instead.
                        MessageBox.Show("Exportación a Excel completada en: " + rutaArchivo);
                    }

                }
            }
            catch (Exception ex)
            {
                // The catch reports the error, closes the workbook without saving, quits Excel and
                // releases the COM objects, then returns. Returning skips the re-run block, but
                // finally still runs afterwards.
                MessageBox.Show("Error: " + ex.Message);
                if (workbook != null)
                {
                    workbook.Close(false);
                    Marshal.ReleaseComObject(workbook);
                }
                if (worksheet != null)
                {
                    Marshal.ReleaseComObject(worksheet);
                }
                if (excelApp != null)
                {
                    excelApp.Quit();
                    Marshal.ReleaseComObject(excelApp);
                }
                matarpr();
                return;
            }
            finally
            {
                // Liberar los objetos COM
                try
                {
                    // This runs on every exit from the try, including the no-data return and after
                    // the catch. Close(false) discards unsaved changes, so a successful run closes
                    // its already-saved workbook and any other exit leaves no file. After the
                    // catch, these variables still point at released objects, and any error from
                    // closing them again is logged to the console by the inner catch.
                    if (workbook != null)
                    {
                        workbook.Close(false);
                        Marshal.ReleaseComObject(workbook);
                    }
                    if (worksheet != null)
                    {
                        Marshal.ReleaseComObject(worksheet);
                    }
                    if (excelApp != null)
                    {
                        excelApp.Quit();
                        Marshal.ReleaseComObject(excelApp);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error liberando recursos: " + ex.Message);
                }
                finally
                {
                    // Forcing a collection and waiting for finalizers lets the remaining
                    // runtime-callable wrappers release their hold on Excel. These include Range
                    // and Chart objects that were never released explicitly.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    matarpr();
                }
            }
            // This is reached only after a run that saved its file, since the email check, the
            // no-data return and the catch all return earlier. With ban false, set by the
            // third-shift branch, the shift selector moves to index 3 and the method runs once
            // more with the same date, period and line. ban is set true only after that nested run
            // returns.
            if (!ban)
            {
                comboBoxTurno.SelectedIndex = 3;
                matarpr();
                // The message appears between the two runs, before the nested export starts.
                MessageBox.Show("Reporte del dia enviado correctamente O");
                ExportarCSV();
                ban = true;
            }
        }

    }
}
