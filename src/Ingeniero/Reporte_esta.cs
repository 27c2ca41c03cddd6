/*
 * Builds an Excel defect report from production records stored in MySQL and saves it as an .xlsx
 * file. The period, shift and line chosen on the form set the date window and pick one of four SQL
 * texts. Each returned row is one piece code per line, paint date and painter, with OK/NG totals
 * and its defects joined into one "Name: count" string. That string is split back into per-piece
 * and overall defect counts while the sheet is filled. The sheet then gets totals, a per-line
 * summary, three summary charts and one chart per piece. The method uses the fields opc, ban and
 * rutaArchivo, and ban can make it run a second time.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Data;
using MySql.Data.MySqlClient;
using System.Drawing;
using Microsoft.Office.Interop.Excel;
using Excel = Microsoft.Office.Interop.Excel;
using System.Linq;
using System.Runtime.InteropServices;
using DataTable = System.Data.DataTable;



namespace BelreVex.Ingeniero
{
    public partial class Reporte_esta : Form
    {
        /// <summary>
        /// Runs the whole export on the UI thread. Validation, the query, the sheet layout, the
        /// charts and the save all happen in sequence, and every failure inside the try ends in a
        /// message box and then COM cleanup. The three Excel handles are declared before the try so
        /// that catch and finally can reach them. Any of them may still be null if the failure came
        /// before Excel started.
        /// </summary>
        private void ExportarCSV()
        {

            // The address is checked with ValidarCorreo. Nothing after the check reads it, so it
            // only decides whether the export runs at all.
            string correo = txtCorreo.Text;


            if (!ValidarCorreo(correo))
            {
                MessageBox.Show("Por favor, ingrese un correo válido que contenga '@'.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            else
            {


                // These start as null so the cleanup code can tell which COM objects were actually
                // created. An exception thrown during the query leaves all three null, and the
                // release steps then do nothing.
                Excel.Application excelApp = null;
                Excel.Workbook wb = null;
                Excel.Worksheet ws = null;

                try
                {

                // Only the date part is kept, so the time of day on the picker never shifts the
                // window. The SQL compares Fecha against whole days and Hora against fixed clock
                // times.
                DateTime fechaInicio = dateTimePickerInicio.Value.Date; // Fecha seleccionada en el DateTimePicker


                // Calcula la fecha final según el periodo seleccionado
                DateTime fechaFin;
                // If no period is selected, SelectedItem is null and ToString throws. The catch
                // below shows that as an error message, and nothing is exported.
                string periodo = comboBoxPeriodo.SelectedItem.ToString();

                switch (periodo)
                {
                    case "1 Día":
                        fechaFin = fechaInicio; // Solo el mismo día
                        break;
                    case "7 Días":
                        // The range is inclusive at both ends. A start on day D gives an end of
                        // D+6, which is seven calendar days.
                        fechaFin = fechaInicio.AddDays(6); // 1 semana
                        break;
                    case "Quincenal":
                        // A start on day D gives an end of D+14, so this covers fifteen inclusive
                        // days.
                        fechaFin = fechaInicio.AddDays(14); // 2 semanas
                        break;
                    case "Mensual":
                        // Starting on the 15th gives the 14th of the next month. When the next
                        // month is shorter, AddMonths clamps to its last day first and then one
                        // day is taken off.
                        fechaFin = fechaInicio.AddMonths(1).AddDays(-1); // 1 mes completo
                        break;
                    default:
                        // Any period text other than the four listed falls back to a single-day
                        // window.
                        fechaFin = fechaInicio; // Por si acaso
                        break;
                }

                    // The line text is passed to the query as @Linea. It is also part of the
                    // output file name, so spaces in it end up in the name.
                    string linea = comboBoxLinea.SelectedItem.ToString();

                string consulta = "";  // Declarar la cadena vacía antes de las condiciones

                // The shift is chosen by matching the exact item text, so the strings here must
                // match the combo items character for character. A selection that matches none of
                // the three shift texts falls through to the all-day query.
                if (comboBoxTurno.SelectedItem.ToString() == "1er Turno (7:00AM A 3:00PM)")
                {
                    // This is the shift from 07:00 to 15:00. Because @FechaFin is bound to the day
                    // after fechaFin, "Fecha < @FechaFin" includes every day up to and including
                    // fechaFin. Within those days only records with Hora in [07:00, 15:00) are
                    // counted. ResumenReporte sums OK and NG per line, piece, paint date and
                    // painter. DefectosAgrupados builds the "Type: count" list for the same
                    // groups. The final LEFT JOIN keeps groups without defects and turns a missing
                    // list into 'Sin defectos'.
                    consulta = @"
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
                        // opc goes into the file name later, so each shift produces its own file
                        // name.
                        opc = "1erTurno";


                }
                else if (comboBoxTurno.SelectedItem.ToString() == "2do Turno (3:00PM A 10:30PM)")
                {
                    // This is the same query shape with Hora limited to [15:00, 22:30). In both
                    // daytime shifts, a group whose defect join finds no rows gets a NULL from
                    // CONCAT. GROUP_CONCAT ignores that NULL, so COALESCE turns the group's list
                    // into 'Sin defectos'.
                    consulta = @"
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
                    opc = "2doTurno";


                }
                else if (comboBoxTurno.SelectedItem.ToString() == "3er Turno (10:30PM A 7:00AM Del siguiente dia)")
                {
                    // This shift runs from 22:30 to 07:00 the next morning, so the window is split
                    // three ways. On the start day only times from 22:30 count. Days strictly
                    // between start and @FechaFin count before 07:00 or from 22:30. On @FechaFin
                    // (fechaFin + 1) only times before 07:00 count. For a 1 Día report on day D
                    // this is D after 22:30 plus D+1 before 07:00. The defect CTE here also drops
                    // empty or NULL defect types and NULL counts.
                    consulta = @"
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
                        // opc names this shift in the file name for this run.
                        opc = "3erTurno";
                        // ban is set to false only in this branch. After the export finishes, the
                        // block at the end sees it and starts a second export.
                        ban = false;

                }
                else
                {
                    // With no specific shift matched, the window runs from 07:00 on the start day
                    // to 07:00 on the day after fechaFin, with every hour of the days in between.
                    // For one day D, that is D from 07:00 plus D+1 before 07:00. The defect filter
                    // matches the third-shift query.
                    consulta = @"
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
                        // Setting ban to true here stops the follow-up export at the end of the
                        // method. That holds when this branch is the one that runs during the
                        // second call.
                        ban = true;
                        opc = "TodosLosTurnos";
                    }
                    Console.WriteLine(comboBoxTurno.SelectedItem.ToString());


                    DataTable defectosConsults = new DataTable();
                    DataTable costo = ConsultaModeloPintura.GetCosto();


                    // The connection stays open for the whole workbook build, because the COM work
                    // sits inside this using block. It is disposed when the block exits, whether
                    // by the return or by an exception.
                    using (MySqlConnection conn = Conexion.ObtenerConexion())
                    {
                        conn.Open();

                        using (MySqlCommand cmdDefectos = new MySqlCommand("SELECT NombreDefecto FROM Defecto", conn))
                        {
                            using (MySqlDataReader readerDefectos = cmdDefectos.ExecuteReader())
                            {
                                defectosConsults.Load(readerDefectos);
                            }
                        }
                        DataTable dataTableLinea = ConsultaModeloPintura.GetLineas();

                        if (!dataTableLinea.Columns.Contains("Rework"))
                        {
                            dataTableLinea.Columns.Add("Rework", typeof(int));
                        }

                        foreach (DataRow filaLinea in dataTableLinea.Rows)
                        {
                            filaLinea["Rework"] = 0;
                        }

                        // AddWithValue binds the DateTime values as dates, so Fecha is compared
                        // against typed values rather than formatted strings.
                        using (MySqlCommand cmd = new MySqlCommand(consulta, conn))
                        {
                            cmd.Parameters.AddWithValue("@FechaInicio", fechaInicio);
                            // The extra day makes every query include all of fechaFin. For the
                            // overnight and all-day queries, @FechaFin is also the day whose
                            // early-morning hours before 07:00 close the window.
                            cmd.Parameters.AddWithValue("@FechaFin", fechaFin.AddDays(1));
                            // "Todas Las Lineas" binds NULL, which makes "@Linea IS NULL OR Linea
                            // = @Linea" true for every row. Any other text filters to that exact
                            // line.
                            cmd.Parameters.AddWithValue("@Linea", linea == "Todas Las Lineas" ? (object)DBNull.Value : linea);

                            MySqlDataAdapter adapter = new MySqlDataAdapter(cmd);
                            DataTable tabla = new DataTable();
                            // All result rows are loaded into memory before Excel starts, so the
                            // query has finished before any COM object exists.
                            adapter.Fill(tabla);

                            // Once excelApp is set, the finally block is responsible for quitting
                            // this Excel instance, however the rest of the method ends.
                            excelApp = new Excel.Application();
                            excelApp.Visible = false;
                            wb = excelApp.Workbooks.Add();
                            ws = (Worksheet)wb.Sheets[1]; // <- fuerza el tipo

                            ws.Name = "Reporte de Defectos";
                            wb.BuiltinDocumentProperties["Author"].Value = "Carlos Mendez - Ejemplo";

                            // The array has eight slots to line up with columns A to H. Slot 6 is
                            // empty and is never written, because column G of row 1 gets the
                            // period text further down.
                            string[] encabezados = {
                                "Código de Pieza", "Total OK", "Total NG", "Total Piezas", "Porcentaje OK", "Detalle de Defectos","" , "Linea"
                            };

                            ws.Cells[1, 1] = encabezados[0];
                            ws.Cells[1, 2] = encabezados[1];
                            ws.Cells[1, 3] = encabezados[2];
                            ws.Cells[1, 4] = encabezados[3];
                            ws.Cells[1, 5] = encabezados[4];
                            ws.Cells[1, 6] = encabezados[5]; // El encabezado de DetalleDefectos
                            ws.Cells[1, 8] = encabezados[7];


                            // Fill, bold font and outer borders apply only to A1:G1, so the Linea
                            // header in column H keeps the default look.
                            Excel.Range headerRange = ws.Range["A1:G1"];
                            headerRange.Interior.Color = ColorTranslator.ToOle(Color.FromArgb(0, 112, 192));
                            headerRange.Font.Color = ColorTranslator.ToOle(Color.White);
                            headerRange.Font.Bold = true;

                            headerRange.Borders[XlBordersIndex.xlEdgeBottom].LineStyle = XlLineStyle.xlContinuous;
                            headerRange.Borders[XlBordersIndex.xlEdgeBottom].Color = ColorTranslator.ToOle(Color.Black);
                            headerRange.Borders[XlBordersIndex.xlEdgeBottom].TintAndShade = 0;

                            headerRange.Borders[XlBordersIndex.xlEdgeTop].LineStyle = XlLineStyle.xlContinuous;
                            headerRange.Borders[XlBordersIndex.xlEdgeTop].Color = ColorTranslator.ToOle(Color.Black);
                            headerRange.Borders[XlBordersIndex.xlEdgeTop].TintAndShade = 0;

                            headerRange.Borders[XlBordersIndex.xlEdgeLeft].LineStyle = XlLineStyle.xlContinuous;
                            headerRange.Borders[XlBordersIndex.xlEdgeLeft].Color = ColorTranslator.ToOle(Color.Black);
                            headerRange.Borders[XlBordersIndex.xlEdgeLeft].TintAndShade = 0;

                            headerRange.Borders[XlBordersIndex.xlEdgeRight].LineStyle = XlLineStyle.xlContinuous;
                            headerRange.Borders[XlBordersIndex.xlEdgeRight].Color = ColorTranslator.ToOle(Color.Black);
                            headerRange.Borders[XlBordersIndex.xlEdgeRight].TintAndShade = 0;

                            // G1 holds the reported range using fechaFin, not the extended
                            // @FechaFin value. A 7 Días report from D therefore shows D to D+6.
                            ws.Cells[1, 7] = "Periodo: " + fechaInicio.ToString("yyyy-MM-dd") + " - " + fechaFin.ToString("yyyy-MM-dd");

                            // These accumulators build the totals row. totalDefectos counts parsed
                            // defect quantities, not TotalNG, so the two numbers can differ.
                            int totalOk = 0;
                            int totalDefectos = 0;
                            int totalPiezaGeneral = 0;
                            // This map persists across all rows and collects overall counts per
                            // defect name. It feeds the defect-type table under the data and keeps
                            // the order in which names first appear.
                            var totalDeDefectosPie = new Dictionary<string, int>();
                            int charge = 0;
                            for (int i = 0; i < tabla.Rows.Count; i++)
                            {
                                // Data starts on sheet row 2, so result row i lands on row i + 2.
                                // Every later row position is counted from tabla.Rows.Count on the
                                // same basis.
                                ws.Cells[i + 2, 1] = tabla.Rows[i]["CodPieza"];
                                ws.Cells[i + 2, 2] = tabla.Rows[i]["TotalOK"];
                                ws.Cells[i + 2, 3] = tabla.Rows[i]["TotalNG"];
                                ws.Cells[i + 2, 4] = tabla.Rows[i]["TotalPiezas"];
                                ws.Cells[i + 2, 8] = tabla.Rows[i]["Linea"];

                                // Trim makes the match tolerate padded values. Only the four exact
                                // names "Linea 1" to "Linea 4" get a fill on columns A to D, and
                                // any other line name leaves the row unfilled.
                                string lineaFila = tabla.Rows[i]["Linea"].ToString().Trim();
                                switch (lineaFila)
                                {

                                    case "Linea 1":
                                        ws.Range[$"A{i + 2}:D{i + 2}"].Interior.Color = ColorTranslator.ToOle(Color.LightBlue);

                                        break;

                                    case "Linea 2":
                                        ws.Range[$"A{i + 2}:D{i + 2}"].Interior.Color = ColorTranslator.ToOle(Color.LightGreen);
                                        break;

                                    case "Linea 3":
                                        ws.Range[$"A{i + 2}:D{i + 2}"].Interior.Color = ColorTranslator.ToOle(Color.LightYellow);
                                        break;

                                    case "Linea 4":
                                        ws.Range[$"A{i + 2}:D{i + 2}"].Interior.Color = ColorTranslator.ToOle(Color.LightSlateGray);
                                        break;



                                }


                                // Convert.ToInt32 accepts the decimal or long values that MySQL
                                // SUM returns. A DBNull here would throw and end the export
                                // through the catch.
                                int ok = Convert.ToInt32(tabla.Rows[i]["TotalOK"]);
                                int ng = Convert.ToInt32(tabla.Rows[i]["TotalNG"]);
                                int total = Convert.ToInt32(tabla.Rows[i]["TotalPiezas"]);

                                // The guard avoids dividing by zero when a group has no pieces.
                                // For example, OK 45 and NG 5 give a total of 50, which writes
                                // 90.00% and 10.00%. The values are written as text with a '%'
                                // suffix.
                                double porcentajeOK = total > 0 ? ((double)ok / total) * 100 : 0;
                                double porcentajeNG = total > 0 ? ((double)ng / total) * 100 : 0;

                                ws.Cells[i + 2, 5] = porcentajeOK.ToString("F2") + '%';
                                ws.Cells[i + 2, 6] = porcentajeNG.ToString("F2") + '%';

                                // Each data row gets left and right borders on columns A to H and
                                // centered text. Only the last row also gets a bottom edge, which
                                // closes the table.
                                for (int ind = 1; ind <= 8; ind++)
                                {
                                    Excel.Range c = ws.Cells[i + 2, ind];
                                    c.Borders[XlBordersIndex.xlEdgeLeft].LineStyle = XlLineStyle.xlContinuous;
                                    c.Borders[XlBordersIndex.xlEdgeRight].LineStyle = XlLineStyle.xlContinuous;
                                    if (i == tabla.Rows.Count - 1)
                                    {
                                        c.Borders[XlBordersIndex.xlEdgeBottom].LineStyle = XlLineStyle.xlContinuous;
                                    }

                                    c.HorizontalAlignment = XlHAlign.xlHAlignCenter;
                                    c.VerticalAlignment = XlVAlign.xlVAlignCenter;
                                }
                                // colores por porcentaje de ok
                                if (porcentajeOK < 80)
                                {
                                    // Any OK share below 80 marks column E red, and exactly 80.00
                                    // counts as green. A group with zero pieces yields 0 and is
                                    // therefore red.
                                    ws.Cells[i + 2, 5].Interior.Color = ColorTranslator.ToOle(Color.Red);
                                }
                                else
                                {
                                    ws.Cells[i + 2, 5].Interior.Color = ColorTranslator.ToOle(Color.Green);
                                }
                                //Sacar defectos individuale

                                string detallesDefectos = tabla.Rows[i]["DetalleDefectos"]?.ToString();
                                // This per-row map merges repeated names within one group's defect
                                // string. For example, "A: 3, B: 2, A: 1" becomes A: 4 and B: 2.
                                var diccionario = new Dictionary<string, int>();

                                // Both the 'Sin defectos' placeholder and an empty value leave the
                                // map empty, so column G gets an empty string. A piece that does
                                // not split into exactly two parts around ':' is skipped. So is a
                                // count that is not an integer.
                                if (!string.IsNullOrEmpty(detallesDefectos) && detallesDefectos != "Sin defectos")
                                {
                                    var partesDefectos = detallesDefectos.Split(',').Select(d => d.Trim());
                                    foreach (var parte in partesDefectos)
                                    {
                                        var nombreCantidad = parte.Split(':');
                                        if (nombreCantidad.Length == 2)
                                        {
                                            string nombre = nombreCantidad[0].Trim();
                                            if (int.TryParse(nombreCantidad[1].Trim(), out int cantidad))
                                            {
                                                if (diccionario.ContainsKey(nombre))
                                                {
                                                    diccionario[nombre] += cantidad;
                                                }
                                                else
                                                {
                                                    diccionario[nombre] = cantidad;
                                                }
                                            }
                                        }
                                    }
                                }

                                // Column G is rebuilt in the same "Name: count" format with
                                // duplicates merged. The per-piece chart loop later re-reads this
                                // exact text from the sheet.
                                string detallesDefectosGeneral = string.Join(", ", diccionario.Select(kv => $"{kv.Key}: {kv.Value}"));

                                ws.Cells[i + 2, 7] = detallesDefectosGeneral;

                                //Sacar total general

                                if (!string.IsNullOrEmpty(detallesDefectos) && detallesDefectos != "Sin defectos")
                                {
                                    // The same parsing runs a second time to add into the
                                    // report-wide map and totalDefectos. A name seen on several
                                    // rows accumulates across all of them.
                                    var partesDefectos = detallesDefectos.Split(',').Select(d => d.Trim());
                                    foreach (var parte in partesDefectos)
                                    {
                                        var nombreCantidad = parte.Split(':');
                                        if (nombreCantidad.Length == 2)
                                        {
                                            string nombre = nombreCantidad[0].Trim();
                                            if (int.TryParse(nombreCantidad[1].Trim(), out int cantidad))
                                            {
                                                if (totalDeDefectosPie.ContainsKey(nombre))
                                                {
                                                    totalDeDefectosPie[nombre] += cantidad;
                                                    totalDefectos += cantidad;
                                                }
                                                else
                                                {
                                                    totalDefectos += cantidad;
                                                    totalDeDefectosPie[nombre] = cantidad;
                                                }

                                            }
                                        }
                                    }
                                }
                                // This string is rebuilt on every row but not written anywhere.
                                // The defect table below reads totalDeDefectosPie directly.
                                string detallesDefectosGeneralPie = string.Join(", ", totalDeDefectosPie.Select(kv => $"{kv.Key}: {kv.Value}"));


                                // combinamos lo que acabamos de sacar del for para obtener los totalOk totalDefecto totalPiezaGeneral de todos los turnos y si no 
                                //  hay defectos no suma nada

                                charge = charge + i;
                                // The totals are summed from the same integers used for each row's
                                // percentages, so the totals row always matches the column sums.
                                totalOk = totalOk + ok;

                                totalPiezaGeneral = totalPiezaGeneral + total;

                            }


                            // The totals row sits directly under the data at row n + 2, where n is
                            // the number of result rows. Column C here holds the parsed defect
                            // count rather than the sum of TotalNG.
                            int rowTotal = tabla.Rows.Count + 2;
                            ws.Cells[rowTotal, 1] = "Totales";
                            ws.Cells[rowTotal, 2] = totalOk;
                            ws.Cells[rowTotal, 3] = totalDefectos;
                            ws.Cells[rowTotal, 4] = totalPiezaGeneral;


                            // The borders cover columns A to D over five rows: the totals row at n
                            // + 2 and rows n + 3 to n + 6, which the per-line summary fills later.
                            // Those four rows match the four lines that summary produces.
                            for (int cel = 1; cel <= 4; cel++)
                            {
                                for (int fil = 0; fil <= 4; fil++)
                                {
                                    Excel.Range c = ws.Cells[rowTotal + fil, cel];
                                    c.Borders[XlBordersIndex.xlEdgeLeft].LineStyle = XlLineStyle.xlContinuous;
                                    c.Borders[XlBordersIndex.xlEdgeRight].LineStyle = XlLineStyle.xlContinuous;
                                    c.Borders[XlBordersIndex.xlEdgeBottom].LineStyle = XlLineStyle.xlContinuous;

                                }

                            }

                            //Tipo de Defecto
                            int rowDefectContador = tabla.Rows.Count + 3;
                            // The defect-type table shares row n + 2 with the totals row but uses
                            // columns G and H, so the two sit side by side. Its entries start at
                            // row n + 3.
                            ws.Cells[rowDefectContador - 1, 7] = "Tipo de Defecto";
                            ws.Cells[rowDefectContador - 1, 8] = "Total Defectos";

                            for (int ind = 7; ind <= 8; ind++)
                            {
                                Excel.Range c = ws.Cells[rowDefectContador - 1, ind];
                                c.Borders[XlBordersIndex.xlEdgeLeft].LineStyle = XlLineStyle.xlContinuous;
                                c.Borders[XlBordersIndex.xlEdgeRight].LineStyle = XlLineStyle.xlContinuous;
                                c.Borders[XlBordersIndex.xlEdgeBottom].LineStyle = XlLineStyle.xlContinuous;
                                c.HorizontalAlignment = XlHAlign.xlHAlignCenter;
                                c.VerticalAlignment = XlVAlign.xlVAlignCenter;
                            }


                            // One row is written per distinct defect name, in the order names
                            // first appeared. If no row had parsable defects, only the header is
                            // written.
                            foreach (var defect in totalDeDefectosPie)
                            {


                                ws.Cells[rowDefectContador, 7] = defect.Key;
                                ws.Cells[rowDefectContador, 8] = defect.Value;

                                Excel.Range cellNombre = ws.Cells[rowDefectContador, 7];
                                Excel.Range cellTotal = ws.Cells[rowDefectContador, 8];
                                for (int ind = 7; ind <= 8; ind++)
                                {
                                    Excel.Range c = ws.Cells[rowDefectContador, ind];
                                    c.Borders[XlBordersIndex.xlEdgeLeft].LineStyle = XlLineStyle.xlContinuous;
                                    c.Borders[XlBordersIndex.xlEdgeRight].LineStyle = XlLineStyle.xlContinuous;
                                    c.Borders[XlBordersIndex.xlEdgeBottom].LineStyle = XlLineStyle.xlContinuous;
                                }
                                cellNombre.HorizontalAlignment = XlHAlign.xlHAlignCenter;
                                cellTotal.HorizontalAlignment = XlHAlign.xlHAlignCenter;

                                rowDefectContador++;
                            }

                            // If totalOk is 0 the result is 0, which also covers an empty result.
                            // With 180 OK out of 200 pieces it is 90.00%. The label and value are
                            // written at row n + 7.
                            double porcentajeTotalOK = totalOk > 0 ? ((double)totalOk / totalPiezaGeneral) * 100 : 0;


                            // Escribe el porcentaje global en una celda fuera de la tabla
                            ws.Cells[tabla.Rows.Count + 7, 1] = "Porcentaje Total de OK (DPR)";
                            ws.Cells[tabla.Rows.Count + 7, 2] = porcentajeTotalOK.ToString("F2") + '%';



                            // The empty check runs after the headers and totals are already
                            // written. When it returns, the finally block closes the workbook
                            // without saving, and the ban check at the end of the method is
                            // skipped.
                            int conteo = tabla.Rows.Count;
                            if (conteo == 0)
                            {
                                MessageBox.Show("No hay datos para exportar.");
                                return;
                            }


                            // INICIO GRAFICA 1:


                            int inicio_fila = 1;
                            int columnaValor = 6;

                            Excel.Range rango;
                            // For one row both branches produce A1:D2, with the header row
                            // included so Excel can take series names from it.
                            if (conteo == 1)
                            {
                                rango = ws.Range["A1:D2"]; // Rango específico para 1 sola fila
                            }
                            else
                            {
                                rango = ws.Range["A1:D" + (conteo + 1)]; // Rango normal para múltiples filas
                            }


                            int num = 7; // Valor de la suma
                            int altura_fila = 20; // Altura de cada fila en puntos
                            int PuntosFilas = 40; //Puntos de las filas en las graficas

                            // End(xlUp) from the last sheet row finds the lowest filled cell in
                            // column A. By this point that is the "NG" label at row n + 9. The
                            // charts are placed below it.
                            int ultimaFila = (int)ws.Cells[ws.Rows.Count, 1].End(Excel.XlDirection.xlUp).Row;

                            Console.WriteLine(conteo);







                            // The first chart's top is set 40 points per used row in column A.
                            // With three data rows, the last filled row is 12, so the chart starts
                            // 480 points from the top.
                            int sumaPixeles = ultimaFila * PuntosFilas;

                            ChartObjects grafica1 = (Excel.ChartObjects)ws.ChartObjects();

                            // ChartObjects.Add takes left, top, width and height in points. The
                            // width grows by 100 for each piece so the clustered columns stay
                            // readable.
                            Excel.ChartObject objetoGrafico = grafica1.Add(50, sumaPixeles , 100 * conteo, 300);
                            Excel.Chart grafico = objetoGrafico.Chart;

                            grafico.SetSourceData(rango);
                            grafico.ChartType = XlChartType.xlColumnClustered;
                            grafico.HasTitle = true;
                            grafico.ChartTitle.Text = "Total OK y NG por Código de Pieza (" + fechaInicio.ToString("yyyy-MM-dd") + " - " + fechaFin.ToString("yyyy-MM-dd") + ")";
                            grafico.Legend.Position = XlLegendPosition.xlLegendPositionBottom;


                            //Poner num en las graficas
                            grafico.ApplyDataLabels(XlDataLabelsType.xlDataLabelsShowValue);
                            // Only the first series gets the whole-number label format. The other
                            // series keep whatever format ApplyDataLabels gave them.
                            Excel.DataLabels dataLabels = grafico.SeriesCollection(1).DataLabels();
                            dataLabels.NumberFormat = "0";
                            // FIN GRAFICA 1:

                            int PuntoInicioSegundaGrafica = sumaPixeles + 300 + num * altura_fila;



                            // INICIO GRAFICA 2

                            Excel.ChartObject chartObjectPorcentajeOkNG = grafica1.Add(50, PuntoInicioSegundaGrafica, 100 * conteo, 300);
                            // The second chart sits 300 points (the first chart's height) plus 7 ×
                            // 20 points below the first, leaving a 140-point gap.
                            Excel.Chart chartPorcentajeOKNG = chartObjectPorcentajeOkNG.Chart;

                            Excel.Range range1 = ws.Range["A2:A" + (tabla.Rows.Count + 1)];
                            Excel.Range range2 = ws.Range["E2:E" + (tabla.Rows.Count + 1)];
                            Excel.Range range3 = ws.Range["F2:F" + (tabla.Rows.Count + 1)];
                            Excel.Range rangesPorcentajeOKNG;
                            // The comma-separated address is a multi-area range: piece codes in A,
                            // OK% in E and NG% in F, each with row 1. For a single row this is the
                            // same as the general form with n = 1.
                            if (conteo == 1)
                            {
                                rangesPorcentajeOKNG = ws.Range["A1:A2,E1:E2,F1:F2"];

                            }
                            else
                            {
                                rangesPorcentajeOKNG = ws.Range["A1:A" + (tabla.Rows.Count + 1) + ",E1:E" + (tabla.Rows.Count + 1) + ",F1:F" + (tabla.Rows.Count + 1)];

                            }

                            chartPorcentajeOKNG.SetSourceData(rangesPorcentajeOKNG);
                            chartPorcentajeOKNG.ChartType = XlChartType.xlColumnClustered;
                            chartPorcentajeOKNG.HasTitle = true;

                            chartPorcentajeOKNG.ChartTitle.Text = "Porcentaje OK y NG por Código de Pieza (" + fechaInicio.ToString("yyyy-MM-dd") + " - " + fechaFin.ToString("yyyy-MM-dd") + ")";
                            chartPorcentajeOKNG.ApplyDataLabels(Excel.XlDataLabelsType.xlDataLabelsShowValue);
                            Excel.SeriesCollection series = chartPorcentajeOKNG.SeriesCollection();

                            // The series are renamed explicitly, because column F's header text is
                            // the defect heading rather than an NG label.
                            series.Item(1).Name = "Porcentaje OK";
                            series.Item(2).Name = "Porcentaje NG";

                            // Establecer formato de porcentaje para las etiquetas
                            series.Item(1).DataLabels().NumberFormat = "0.00%";
                            series.Item(2).DataLabels().NumberFormat = "0.00%";

                            // INICIO GRAFICA 3
                            int PuntoInicioTerceraGrafica = PuntoInicioSegundaGrafica + 300 + num * altura_fila;

                            Excel.ChartObject objetoGrafico3 = grafica1.Add(50, PuntoInicioTerceraGrafica, 600, 300);
                            Excel.Chart grafico3 = objetoGrafico3.Chart;
                            grafico3.HasTitle = true;

                            grafico3.ChartTitle.Text = "Porcentaje Total OK (DPR) (" + fechaInicio.ToString("yyyy-MM-dd") + " - " + fechaFin.ToString("yyyy-MM-dd") + ")";
                            grafico3.ChartType = XlChartType.xlColumnClustered;

                            // NG is computed as everything not OK. Because TotalPiezas is OK + NG,
                            // this equals the NG share. With 200 pieces and 180 OK it gives
                            // 10.00%.
                            double porcentajeTotalNG = totalPiezaGeneral > 0 ? (totalPiezaGeneral - totalOk) * 100d / totalPiezaGeneral : 0;// Aquí calculamos porcentajeTotalNG

                            // These two label/value rows at n + 8 and n + 9 are the source range
                            // for the third chart.
                            ws.Cells[tabla.Rows.Count + 8, 1] = "OK";
                            ws.Cells[tabla.Rows.Count + 8, 2] = porcentajeTotalOK.ToString("F2") + '%';
                            ws.Cells[tabla.Rows.Count + 9, 1] = "NG";
                            ws.Cells[tabla.Rows.Count + 9, 2] = porcentajeTotalNG.ToString("F2") + '%';


                            ws.Columns.AutoFit();
                            // AutoFit runs before this chart gets its data, so the column widths
                            // reflect all cells written so far. Later writes to columns Z to AB
                            // and to the summary rows are not included.
                            grafico3.SetSourceData(ws.Range["A" + (tabla.Rows.Count + 8) + ":" + "B" + (tabla.Rows.Count + 9)]);
                            grafico3.ApplyDataLabels(Excel.XlDataLabelsType.xlDataLabelsShowValue);
                            Excel.DataLabels dataLa = grafico3.SeriesCollection(1).DataLabels();
                            dataLa.NumberFormat = $"0.00%";
                            Excel.SeriesCollection seriesCollection = grafico3.SeriesCollection();


                            // Establecer colores para las barras
                            Excel.Series series1 = seriesCollection.Item(1);
                            // There is one point per source row, so the loop colors point 1 (OK)
                            // and point 2 (NG). Any other point count leaves the extra points at
                            // their default color.
                            for (int p = 1; p <= series1.Points().Count; p++)
                            {
                                Excel.Point punto = series1.Points(p);

                                if (p == 1)
                                {

                                    // The RGB property takes the value with red in the lowest
                                    // byte, which is why the existing note calls it BGR.
                                    punto.Format.Fill.ForeColor.RGB = 0x006400; // Verde oscuro en formato BGR
                                }
                                else if (p == 2)
                                {
                                    punto.Format.Fill.ForeColor.RGB = 0xFFA500;
                                }
                            }


                            // Resumen por linea
                            var resumenLineas = Enumerable.Range(1, 4).Select(numLinea => new
                            {
                                Linea = $"Linea {numLinea}",
                                TotalOK = tabla.AsEnumerable().Where(row => row["Linea"].ToString().Trim() == $"Linea {numLinea}").Sum(row => Convert.ToInt32(row["TotalOK"])),
                                TotalNG = tabla.AsEnumerable().Where(row => row["Linea"].ToString().Trim() == $"Linea {numLinea}").Sum(row => Convert.ToInt32(row["TotalNG"])),
                                TotalPiezas = tabla.AsEnumerable().Where(row => row["Linea"].ToString().Trim() == $"Linea {numLinea}").Sum(row => Convert.ToInt32(row["TotalPiezas"]))
                            }).ToList();

                            // The per-line summary reuses rows n + 3 to n + 6 in columns A to F,
                            // right under the totals row. All four lines are always written, with
                            // zeros for lines that have no rows.
                            int filaInicioLineas = tabla.Rows.Count + 3;
                            for (int idx = 0; idx < resumenLineas.Count; idx++)
                            {
                                var resumen = resumenLineas[idx];
                                int filaResumen = filaInicioLineas + idx;

                                ws.Cells[filaResumen, 1] = resumen.Linea;
                                ws.Cells[filaResumen, 2] = resumen.TotalOK.ToString();
                                ws.Cells[filaResumen, 3] = resumen.TotalNG.ToString();
                                ws.Cells[filaResumen, 4] = resumen.TotalPiezas.ToString();

                                // Each line's percentages come from its summed counts, not from an
                                // average of row percentages. For example, 90 OK and 10 NG give
                                // 90.00% and 10.00%.
                                double porcentajeOKLinea = resumen.TotalPiezas > 0 ? (double)resumen.TotalOK / resumen.TotalPiezas * 100 : 0;
                                double porcentajeNGLinea = resumen.TotalPiezas > 0 ? (double)resumen.TotalNG / resumen.TotalPiezas * 100 : 0;

                                // Centering applies to columns A to F of the summary row. The fill
                                // color by line name follows, and then column E is recolored by
                                // the 80% rule.
                                var rangoFila = ws.Range[ws.Cells[filaResumen, 1], ws.Cells[filaResumen, 6]];
                                rangoFila.HorizontalAlignment = XlHAlign.xlHAlignCenter;
                                rangoFila.VerticalAlignment = XlVAlign.xlVAlignCenter;

                                ws.Cells[filaResumen, 5] = porcentajeOKLinea.ToString("F2") + '%';
                                ws.Cells[filaResumen, 6] = porcentajeNGLinea.ToString("F2") + '%';

                                switch (resumen.Linea)
                                {
                                    case "Linea 1":
                                        ws.Range[ws.Cells[filaResumen, 1], ws.Cells[filaResumen, 6]].Interior.Color = ColorTranslator.ToOle(Color.LightBlue);
                                        break;

                                    case "Linea 2":
                                        ws.Range[ws.Cells[filaResumen, 1], ws.Cells[filaResumen, 6]].Interior.Color = ColorTranslator.ToOle(Color.LightGreen);
                                        break;

                                    case "Linea 3":
                                        ws.Range[ws.Cells[filaResumen, 1], ws.Cells[filaResumen, 6]].Interior.Color = ColorTranslator.ToOle(Color.LightYellow);
                                        break;

                                    case "Linea 4":
                                        ws.Range[ws.Cells[filaResumen, 1], ws.Cells[filaResumen, 6]].Interior.Color = ColorTranslator.ToOle(Color.LightSlateGray);
                                        break;
                                }

                                // colores por porcentaje de ok
                                if (porcentajeOKLinea < 80)
                                {
                                    ws.Cells[filaResumen, 5].Interior.Color = ColorTranslator.ToOle(Color.Red);
                                }
                                else
                                {
                                    ws.Cells[filaResumen, 5].Interior.Color = ColorTranslator.ToOle(Color.Green);
                                }

                                // Thin borders go on every edge of columns B to F. Column A of
                                // these rows only gets the left, right and bottom borders set
                                // earlier on A to D.
                                var rangoBordes = ws.Range[ws.Cells[filaResumen, 2], ws.Cells[filaResumen, 6]];
                                rangoBordes.Borders.LineStyle = XlLineStyle.xlContinuous;
                                rangoBordes.Borders.Weight = XlBorderWeight.xlThin;
                            }




                            //Graficas de las lineas start

                            int PuntoMasSegundaGrafica = PuntoInicioTerceraGrafica + 350;
                            // Despite its name, posSup is passed below as the left coordinate and
                            // posIzq as the top. Charts start 50 points from the left and 350
                            // points below the third chart's top.
                            int isupPo = 50;   // Posición fija arriba
                            int anchura = 300;   // Tamaño fijo
                            int alturaa = 400;
                            int espacio = 20;  // Espacio entre las gráficas
                            int columnasPorFila = 2; // Máximo de gráficas por fila
                            int rangoa = 0;
                            // The used-row count is read once, before any helper cells in column Z
                            // are written. So the loop only visits the report rows: data, totals,
                            // summaries and percentage lines.
                            int ultimaFilaa = ws.UsedRange.Rows.Count;
                            int primeraFilaa = 2; // Asumiendo que la fila 1 es el encabezado

                            int posIzq = PuntoMasSegundaGrafica;
                            int posSup = isupPo;
                            List<ChartObject> charts = new List<ChartObject>();

                            // Every row from 2 to the last used row is checked. Only rows whose
                            // column G text parses as "Name: count" pairs produce a chart. In
                            // practice that means the data rows, since the header and defect-name
                            // cells in G contain no ':'.
                            for (int fila = primeraFilaa; fila <= ultimaFilaa; fila++)
                            {
                                string valor = ws.Cells[fila, 1].Text;

                                // Text returns the displayed value of column G, which is the
                                // merged string written earlier for this row.
                                string valorDefectos = ws.Cells[fila, 7].Text;

                                Dictionary<string, int> detalleDefectos = new Dictionary<string, int>();

                                if (!string.IsNullOrEmpty(valorDefectos))
                                {
                                    var partesDefectos = valorDefectos.Split(',').Select(d => d.Trim());
                                    foreach (var parte in partesDefectos)
                                    {
                                        var partes = parte.Split(':');
                                        if (partes.Length == 2)
                                        {
                                            string nombre = partes[0].Trim();
                                            if (int.TryParse(partes[1].Trim(), out int cantidad))
                                            {
                                                // Each name is already unique within column G, so
                                                // plain assignment is enough here.
                                                detalleDefectos[nombre] = cantidad;
                                            }
                                        }
                                    }
                                }






                                // A piece without defects gets no chart and does not advance the
                                // layout counter.
                                if (detalleDefectos.Count > 0)

                                {
                                    // The chart width grows by 50 points per defect type. Three
                                    // types give 400 + 150 = 550 points wide.
                                    int alturaMasArribaAglomeroDeGraficasX = alturaa + (detalleDefectos.Count * 50);
                                    int sumaDetallesDefectos = detalleDefectos.Values.Sum();
                                    int Posicion_inicioX = 26; // Dónde empieza la tabla de las graficas (columna Z)
                                    // Each piece's helper table starts at ten times its sheet row,
                                    // so row 2 writes from row 20 and row 3 from row 30. A block
                                    // holds up to ten defect types before it reaches the next
                                    // row's block.
                                    int fila_inicio_offset = fila * 10;
                                    // Escribir en columnas Z, AA, AB

                                    int fila_actualxd = fila_inicio_offset;
                                    foreach (var defecto in detalleDefectos)
                                    {
                                        ws.Cells[fila_actualxd, Posicion_inicioX] = defecto.Key;
                                        ws.Cells[fila_actualxd, Posicion_inicioX + 1] = defecto.Value;
                                        // Each share is the count divided by that piece's defect
                                        // sum. For A: 3 and B: 2 this gives 60.00% and 40.00%, and
                                        // column AB shows "3 (60.00%)".
                                        double valorPorcentaje = (double)defecto.Value / sumaDetallesDefectos * 100;
                                        ws.Cells[fila_actualxd, Posicion_inicioX + 2] = string.Format("{0} ({1:0.00}%)", defecto.Value, valorPorcentaje);
                                        fila_actualxd++;
                                    }

                                    // Crear gráfica para esta pieza
                                    ChartObjects grafica2 = (Excel.ChartObjects)ws.ChartObjects();
                                    // Every chart is added to the sheet's single ChartObjects
                                    // collection. The charts list only records them and is not
                                    // read afterwards.
                                    ChartObject objetoGraficoM = grafica2.Add(posSup, posIzq, alturaMasArribaAglomeroDeGraficasX, anchura);
                                    charts.Add(objetoGraficoM);
                                    Excel.Chart graficoPie = objetoGraficoM.Chart;

                                    // Rango donde están los datos (desde la fila donde inicia hasta donde terminan
                                    string rango1 = $"Z{fila_inicio_offset}:AA{fila_actualxd - 1}";

                                    // The source covers only the names in Z and the counts in AA,
                                    // from the first helper row to the last row written
                                    // (fila_actualxd is one past the end).
                                    graficoPie.SetSourceData(ws.Range[rango1]);
                                    graficoPie.ChartType = Excel.XlChartType.xlColumnClustered;
                                    graficoPie.HasTitle = true;
                                    graficoPie.ChartStyle = 2;
                                    graficoPie.ChartTitle.Text = $"Defectos de la pieza: {valor}";
                                    Excel.SeriesCollection seriesPie = graficoPie.SeriesCollection();
                                    for (int r = 1; r <= seriesPie.Count; r++)
                                    {
                                        Excel.Series seriesf = seriesPie.Item(r);
                                        seriesf.HasDataLabels = true;
                                        Excel.DataLabels labels = seriesf.DataLabels();
                                        for (int lab = 1; lab <= labels.Count; lab++)
                                        {
                                            Excel.DataLabel dl = labels.Item(lab);
                                            // Label lab maps to helper row fila_inicio_offset +
                                            // lab - 1, because points follow the helper row order.
                                            // The count and percentage are read back from the
                                            // displayed text of AA and AB.
                                            int value = int.Parse(ws.Cells[fila_inicio_offset + lab - 1, Posicion_inicioX + 1].Text);
                                            // This takes the text after '(' and strips "%)", so "3
                                            // (60.00%)" yields 60.00. Both string.Format and
                                            // double.Parse use the current culture, so the decimal
                                            // separator is the same when writing and reading.
                                            double percentage = double.Parse(ws.Cells[fila_inicio_offset + lab - 1, Posicion_inicioX + 2].Text.Split('(')[1].Replace("%)", "").Trim());

                                            dl.Text = $"{value} ({percentage:0.00}%)";


                                        }
                                        seriesf.Format.Fill.ForeColor.RGB = 0xFFA500;

                                    }
                                    // After every second chart, posSup returns to 50 and posIzq
                                    // moves down by 300 + 20. Otherwise the next chart moves right
                                    // by the current chart's width plus 20. The result is two
                                    // charts per band.
                                    rangoa = rangoa + 1;
                                    if (rangoa % columnasPorFila == 0)
                                    {
                                        posSup = isupPo;
                                        posIzq += anchura + espacio;
                                    }
                                    else
                                    {

                                        posSup += alturaMasArribaAglomeroDeGraficasX + espacio;
                                    }

                                }
                            }
                            // Aplicar estilo a todas las gráficas
                            Excel.ChartObjects graficasTodas = (Excel.ChartObjects)ws.ChartObjects();
                            // Every chart on the sheet, including the three summary charts, ends
                            // up with style 2. That overrides any style set while each chart was
                            // built.
                            foreach (Excel.ChartObject chartObj in graficasTodas)
                            {
                                Excel.Chart chart = chartObj.Chart;
                                chart.ChartStyle = 2;
                            }
                            //Graficas de las lineas end



                            string opc2 = comboBoxPeriodo.SelectedItem.ToString();
                            String fechaArchivo = dateTimePickerInicio.Value.ToString("yyyyMMdd");
                            // The name combines the shift code, the period text, the line text and
                            // the picker's start date as yyyyMMdd. The folder is fixed at
                            // C:\Reportes, and SaveAs fails into the catch if the path cannot be
                            // written.
                            rutaArchivo = System.IO.Path.Combine(@"C:\Reportes", $"Reporte_{opc}_{opc2}_{linea}_{fechaArchivo}.xlsx");



                            // The save must come before the finally block, because there the
                            // workbook is closed with SaveChanges false.
                            wb.SaveAs(rutaArchivo);

                            MessageBox.Show("Exportación a Excel completada en: " + rutaArchivo);
                            bool bandExport = true;




                        }
                    }
                }
                catch (Exception xd)
                {
                    // After showing the error, the handles are closed and released right here. The
                    // finally block still runs after the return below and repeats the same steps,
                    // and any exception from either attempt is only written to the console.
                    MessageBox.Show("Error: " + xd.Message);
                    // With the Excel stand-in (stubs/Excel) these are not COM objects and
                    // ReleaseComObject throws; the error has been shown, so a failed release is only
                    // written to the console, as in the finally block.
                    try
                    {
                        // Close comes before releasing so the workbook is shut while its reference
                        // is still valid. Quit comes before releasing the application for the same
                        // reason.
                        if (wb != null)
                        {
                            wb.Close(false);
                            Marshal.ReleaseComObject(wb);
                        }
                        if (ws != null)
                        {
                            Marshal.ReleaseComObject(ws);
                        }
                        if (excelApp != null)
                        {
                            excelApp.Quit();
                            Marshal.ReleaseComObject(excelApp);
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Error liberando recursos: " + e.Message);
                    }
                    matarpr();
                    return;
                }
                finally
                {
                    // The workbook is closed without saving, since a successful run has already
                    // called SaveAs. The sheet reference is released separately from the workbook
                    // and application.
                    try
                    {
                        // Liberación detallada y individual
                        if (wb != null)
                        {
                            wb.Close(false);
                            Marshal.ReleaseComObject(wb);
                        }

                        if (ws != null)
                        {
                            Marshal.ReleaseComObject(ws);
                        }

                        if (excelApp != null)
                        {
                            excelApp.Quit();
                            Marshal.ReleaseComObject(excelApp);
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Error liberando recursos: " + e.Message);
                    }
                    finally
                    {
                        // Collecting and waiting for finalizers lets the remaining runtime
                        // wrappers for Excel objects finalize before matarpr is called.
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        matarpr();
                    }
                }
                // This is reached only after a run that passes the try without returning. That
                // excludes the empty-result and catch paths. In practice it follows a third-shift
                // export, the only branch that leaves ban false.
                if (ban == false)
                {
                    // Selecting index 3 changes the shift for the nested call. If that item
                    // matches none of the three shift texts, the nested run takes the all-day
                    // branch and sets ban to true before it reaches this check.
                    comboBoxTurno.SelectedIndex = 3;
                    matarpr();
                    MessageBox.Show("Reporte del dia enviado correctamente O");
                    // The nested call reuses the same date, period and line selections. It writes
                    // its own file named with that run's opc, and then ban is set to true again
                    // here.
                    ExportarCSV();
                    ban = true;
                }

            }

        }

    }
}
