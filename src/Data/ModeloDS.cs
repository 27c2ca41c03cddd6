using System.ComponentModel;
using System.Data;
using MySql.Data.MySqlClient;

namespace BelreVex.Classes_Modelo_labels
{
    /// <summary>
    /// DataSet the operator forms bind through modeloDSBindingSource; it holds no tables of its own.
    /// </summary>
    public class ModeloDS : DataSet
    {
        public ModeloDS()
        {
            DataSetName = "ModeloDS";
        }
    }

    /// <summary>
    /// DataSet holding the MySQL Modelo table, bound by the forms' modeloBindingSource (DataMember
    /// "Modelo"). The columns are those of the table, set when ModeloTableAdapter fills it.
    /// </summary>
    public class Modelo : DataSet
    {
        public Modelo()
        {
            DataSetName = "Modelo";
            Tables.Add(new ModeloDataTable());
        }

        public ModeloDataTable _Modelo
        {
            get { return (ModeloDataTable)Tables["Modelo"]; }
        }

        public class ModeloDataTable : DataTable
        {
            public ModeloDataTable() : base("Modelo") { }
        }
    }

    /// <summary>
    /// DataSet of the statistics screen; the screen adds its own report table to it.
    /// </summary>
    public class ReporteDS : DataSet
    {
        public ReporteDS()
        {
            DataSetName = "ReporteDS";
        }
    }
}

namespace BelreVex.Classes_Modelo_labels.ModeloTableAdapters
{
    /// <summary>
    /// Fills a Modelo table from the MySQL Modelo table over Conexion.ObtenerConexion.
    /// </summary>
    public class ModeloTableAdapter : Component
    {
        public bool ClearBeforeFill { get; set; } = true;

        public int Fill(Modelo.ModeloDataTable dataTable)
        {
            if (ClearBeforeFill) dataTable.Clear();
            using (MySqlConnection conn = Conexion.ObtenerConexion())
            using (MySqlDataAdapter adapter = new MySqlDataAdapter("SELECT * FROM Modelo", conn))
            {
                return adapter.Fill(dataTable);
            }
        }
    }
}
