using System;
using System.Data;
using System.Windows.Forms;

namespace BelreVex.Consulta_Altas.SAP
{
    /// <summary>
    /// Holds the releases grid of the timed releases popup (WorkS.MostrarReleasesTemporalEstilo)
    /// and the column order it shows, for its DataBindingComplete handler.
    /// </summary>
    internal sealed class ReleasesGridContext
    {
        public DataGridView grid;
        public string[] desiredOrder;

        /// <summary>
        /// Shows the columns of desiredOrder in that order and hides the rest. An empty Progreso
        /// cell is filled as "captured/release" from the box columns when both are present.
        /// </summary>
        public void OnDataBindingComplete(object sender, DataGridViewBindingCompleteEventArgs e)
        {
            if (grid == null || desiredOrder == null) return;

            foreach (DataGridViewColumn column in grid.Columns)
                column.Visible = Array.IndexOf(desiredOrder, column.Name) >= 0;

            int displayIndex = 0;
            foreach (string name in desiredOrder)
            {
                if (grid.Columns.Contains(name))
                    grid.Columns[name].DisplayIndex = displayIndex++;
            }

            DataTable table = grid.DataSource as DataTable;
            if (table == null || !table.Columns.Contains("Progreso")
                || !table.Columns.Contains("Cajas Release") || !table.Columns.Contains("Cajas Capturadas"))
                return;

            foreach (DataRow row in table.Rows)
            {
                if (!string.IsNullOrWhiteSpace(Convert.ToString(row["Progreso"]))) continue;
                string release = Convert.ToString(row["Cajas Release"]);
                if (string.IsNullOrWhiteSpace(release)) continue;
                row["Progreso"] = Convert.ToString(row["Cajas Capturadas"]) + "/" + release;
            }
        }
    }
}
