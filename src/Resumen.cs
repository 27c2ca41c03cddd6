using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace BelreVex
{
    /// <summary>
    /// GP12 summary: the paint inspections saved to MySQL ReportePaint on the chosen day, added
    /// up per piece, and their defects from Reporte_DefectoPaint.
    /// </summary>
    public class Resumen : Form
    {
        private readonly DateTimePicker dtpFecha;
        private readonly DataGridView dgvPiezas;
        private readonly DataGridView dgvDefectos;

        public Resumen()
        {
            Text = "Resumen GP12";
            ClientSize = new Size(900, 600);
            StartPosition = FormStartPosition.CenterScreen;

            dtpFecha = new DateTimePicker { Format = DateTimePickerFormat.Short, Location = new Point(12, 12), Width = 140 };
            Button btnConsultar = new Button { Text = "Consultar", Location = new Point(165, 10), Size = new Size(100, 28) };
            dgvPiezas = OperadorRes.CrearGrid(new Rectangle(12, 50, 876, 300));
            dgvDefectos = OperadorRes.CrearGrid(new Rectangle(12, 360, 876, 228));
            dgvDefectos.Anchor |= AnchorStyles.Bottom;

            btnConsultar.Click += (s, e) => Cargar();
            // Loading runs the query once, so the form opens already showing the picker's initial
            // date.
            Load += (s, e) => Cargar();
            Controls.AddRange(new Control[] { dtpFecha, btnConsultar, dgvPiezas, dgvDefectos });
        }

        private void Cargar()
        {
            // Only the day part of the picker is used, so any time of day on the same date gives
            // the same summary.
            string fecha = dtpFecha.Value.ToString("yyyy-MM-dd");
            try
            {
                using (MySqlConnection conn = Conexion.ObtenerConexion())
                {
                    conn.Open();
                    // Both grids come from one open connection, each filtered to the same date
                    // string.
                    dgvPiezas.DataSource = OperadorRes.Consultar(conn,
                        "SELECT CodPieza, Linea, SUM(OK) AS OK, SUM(NG) AS NG, SUM(Total) AS Total FROM ReportePaint " +
                        "WHERE Fecha = @fecha GROUP BY CodPieza, Linea ORDER BY CodPieza;", fecha);
                    // Defects are counted only when their report row has the chosen date, through
                    // the join on reporte_id.
                    dgvDefectos.DataSource = OperadorRes.Consultar(conn,
                        "SELECT d.TipoDefecto, SUM(d.CantidadDefecto) AS Cantidad FROM Reporte_DefectoPaint d " +
                        "JOIN ReportePaint r ON r.id = d.reporte_id WHERE r.Fecha = @fecha " +
                        "GROUP BY d.TipoDefecto ORDER BY Cantidad DESC;", fecha);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including opening the connection, ends here, and the grids keep
                // what they showed before.
                MessageBox.Show("Error al consultar el resumen: " + ex.Message, "Resumen", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
