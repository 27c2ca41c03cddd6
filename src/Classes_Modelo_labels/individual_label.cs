using System;
using System.Data;

namespace BelreVex.Classes_Modelo_labels
{
    /// <summary>
    /// The work-order label printed when a model starts in the standalone PIVAET screen
    /// (MenuOperadorPIVA). It uses the PIVAET layout of LabelPrinter.
    /// </summary>
    public class individual_label
    {
        /// <summary>
        /// Prints one label for the first row of the work order on PRINTERWO. Nothing is printed
        /// when the table is empty; a missing column prints empty.
        /// </summary>
        public void Imprimir_ClickLabelSimple(DataTable dtWorkOrder)
        {
            if (dtWorkOrder == null || dtWorkOrder.Rows.Count == 0)
            {
                Console.WriteLine("❌ No hay datos en dtWorkOrder para imprimir la etiqueta.");
                return;
            }

            DataRow row = dtWorkOrder.Rows[0];
            string workOrder = Valor(row, "Work Order");
            string numeroParte = Valor(row, "Número Parte", "ItemCode");
            string descripcion = Valor(row, "Descripción", "Dscription");
            string unidad = Valor(row, "UoM", "UM", "InvntryUom");
            string snp = Program.snp.ToString();
            string qty = Program.snp > 0 ? snp : "1";
            string qr = workOrder + "|" + numeroParte + "|" + Program.lote + "|SNP:" + snp + "|QTY:" + qty;

            LabelPrinter.PrintDynamicLabelPIVA("PRINTERWO", workOrder, descripcion, numeroParte,
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Program.nombre, Program.lote, snp, qty,
                qr, string.IsNullOrWhiteSpace(unidad) ? "PCS" : unidad);
        }

        private static string Valor(DataRow row, params string[] columnas)
        {
            foreach (string columna in columnas)
            {
                if (row.Table.Columns.Contains(columna) && row[columna] != DBNull.Value)
                    return row[columna].ToString();
            }
            return string.Empty;
        }
    }
}
