/*
 * Fills a summary grid and a detail grid for the day picked in dtpFecha, when the form loads and
 * again on each Consultar click. Cargar chooses the query pair by Program.modo, runs both on one
 * opened connection through Consultar, and binds the returned DataTables as the grids' data
 * sources. The total counts detail rows, not groups. CrearGrid and Consultar are static and use no
 * form instance.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace BelreVex
{
    /// <summary>
    /// "Resumen de registros": the pieces this station reported to MySQL Reporte on the chosen
    /// day, counted per work order and piece serial, with the rows themselves below. In GP12 the
    /// pieces inspected that day to ReportePaintTR, counted per part and result.
    /// </summary>
    public class OperadorRes : Form
    {
        /// <summary>
        /// Only the date part is used; the time of day is ignored.
        /// </summary>
        private readonly DateTimePicker dtpFecha;
        private readonly Label lblTotal;
        private readonly DataGridView dgvResumen;
        private readonly DataGridView dgvDetalle;

        public OperadorRes()
        {
            Text = "Resumen de registros - Estación " + Program.estacion;
            ClientSize = new Size(900, 600);
            StartPosition = FormStartPosition.CenterScreen;

            dtpFecha = new DateTimePicker { Format = DateTimePickerFormat.Short, Location = new Point(12, 12), Width = 140 };
            Button btnConsultar = new Button { Text = "Consultar", Location = new Point(165, 10), Size = new Size(100, 28) };
            lblTotal = new Label { Location = new Point(285, 14), AutoSize = true, Font = new Font("Segoe UI", 11F, FontStyle.Bold) };
            dgvResumen = CrearGrid(new Rectangle(12, 50, 876, 180));
            dgvDetalle = CrearGrid(new Rectangle(12, 240, 876, 348));
            // The added Bottom anchor lets the detail grid grow on resize while the summary keeps
            // its fixed height.
            dgvDetalle.Anchor |= AnchorStyles.Bottom;

            btnConsultar.Click += (s, e) => Cargar();
            // On load the picker still holds its default, the current date, so the first query
            // shows today.
            Load += (s, e) => Cargar();
            Controls.AddRange(new Control[] { dtpFecha, btnConsultar, lblTotal, dgvResumen, dgvDetalle });
        }

        internal static DataGridView CrearGrid(Rectangle bounds)
        {
            return new DataGridView
            {
                Bounds = bounds,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                ReadOnly = true,
                AllowUserToAddRows = false,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
        }

        private void Cargar()
        {
            // A custom format with literal dashes gives the same text under any culture.
            string fecha = dtpFecha.Value.ToString("yyyy-MM-dd");
            // GP12 writes one ReportePaintTR row per piece (it has no station column), never Reporte.
            bool gp12 = Program.modo == "GP12";
            try
            {
                using (MySqlConnection conn = Conexion.ObtenerConexion())
                {
                    conn.Open();
                    // Example: three Reporte rows for WO1/S1 and one for WO1/S2 at this station
                    // give two summary rows, with Piezas 3 and 1.
                    dgvResumen.DataSource = Consultar(conn, gp12
                        ? "SELECT NumParte, CodPieza, Tipo, COUNT(*) AS Piezas FROM ReportePaintTR " +
                          "WHERE Fecha = @fecha GROUP BY NumParte, CodPieza, Tipo ORDER BY NumParte;"
                        : "SELECT WorkOrder, numidpart AS SeriePieza, COUNT(*) AS Piezas FROM Reporte " +
                          "WHERE Fecha = @fecha AND numestacion = @estacion GROUP BY WorkOrder, numidpart ORDER BY WorkOrder;", fecha);
                    // Detail rows come newest first by Hora.
                    DataTable detalle = Consultar(conn, gp12
                        ? "SELECT NumParte, CodPieza, Fecha, Hora, Tipo, Linea, nomina FROM ReportePaintTR " +
                          "WHERE Fecha = @fecha ORDER BY Hora DESC;"
                        : "SELECT CodigoQR, Fecha, Hora, WorkOrder, NoLugarEnCaja, Area, numidpart AS SeriePieza FROM Reporte " +
                          "WHERE Fecha = @fecha AND numestacion = @estacion ORDER BY Hora DESC;", fecha);
                    dgvDetalle.DataSource = detalle;
                    // In the example above the total reads 4, one per detail row.
                    lblTotal.Text = "Total: " + detalle.Rows.Count;
                }
            }
            catch (Exception ex)
            {
                // On failure the grids keep whatever they last showed.
                MessageBox.Show("Error al consultar registros: " + ex.Message, "Resumen", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>Runs one query of the summary screens with the day (and the station) as parameters.</summary>
        internal static DataTable Consultar(MySqlConnection conn, string sql, string fecha)
        {
            using (MySqlCommand cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@fecha", fecha);
                // Both parameters are set for every query so one helper serves both modes; the SQL
                // text decides which placeholders are used.
                cmd.Parameters.AddWithValue("@estacion", Program.estacion ?? "");
                DataTable dt = new DataTable();
                // The connection is already open, so Fill leaves it open for the next query.
                using (MySqlDataAdapter da = new MySqlDataAdapter(cmd))
                    da.Fill(dt);
                return dt;
            }
        }
    }
}
