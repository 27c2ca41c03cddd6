/*
 * Builds a Windows Forms screen for report charts and exports. The constructor ends running EXCEL
 * processes and picks a default start date that falls back to the previous day before 7:00. It
 * also fills the period, shift and line combo boxes, with the lines loaded from
 * ConsultaModeloPintura and an all-lines entry appended last. On load, every row of the MySQL
 * Reporte table goes into MiTabla inside a ReporteDS dataset, whose first table's view the
 * work-order text box filters on Enter. The generate button turns the chosen period into an
 * inclusive end date, then calls ExportarCSV.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using MySql.Data.MySqlClient;
using BelreVex.Classes_Modelo_labels;
using System.Net.Mail;
using BelreVex.Services;
using System.Linq;
using System.Windows.Forms.DataVisualization.Charting;

namespace BelreVex.Ingeniero
{
    public partial class Reporte_esta : Form
    {
        /**
        * Atributos
        **/
        private ReporteDS reporte1;
        /// <summary>
        /// Holds the Reporte rows read in Reporte_Load; it is the table added to reporte1.
        /// </summary>
        private DataTable MiTabla;
        private PictureBox a;

        private string rutaArchivo, opc;
        private bool ban = true;
        private string rutaImagen = string.Empty;

        private System.ComponentModel.IContainer components = null;
        private ToolStrip tlstrpFooter;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripButton btnCancelar;
        private ToolStripSeparator toolStripSeparator5;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripButton toolStripButton1;
        private ToolStripButton btnEliminar;
        private ToolStripSeparator toolStripSeparator3;
        private ToolStripButton toolStripButton2;
        private ToolStripSeparator toolStripSeparator4;
        private Chart chart1;
        private ComboBox comboBoxPeriodo;
        private DateTimePicker dateTimePickerInicio;
        private Button btnGenerarGrafico;
        private Label lblTipo;
        private Label label1;
        private ComboBox comboBoxTurno;
        private Label label2;
        private Label label3;
        private ComboBox comboBoxLinea;
        private TextBox txtCorreo;
        private Label label4;

        /**
        * Constructor
        **/
        public Reporte_esta()
        {
            InitializeComponent();




            // Mata el proceso Excel cuyo nombre es "Excel"
            foreach (Process process in Process.GetProcessesByName("EXCEL"))
            {
                process.Kill();
                // Waiting after Kill keeps the constructor from going on while the process is
                // still exiting.
                process.WaitForExit();
            }

            DateTime now;
            DateTime today;
            DateTime sevenAM;




            now = DateTime.Now;




            // Read before the 7:00 check, so this logs the picker's starting value, not the
            // adjusted one.
            today = (dateTimePickerInicio.Value).Date;

            Console.WriteLine(today.ToString());

            // Verificar si la fecha y hora actual es menor que las 7:00 AM del mismo día
            sevenAM = now.Date.AddHours(7);
            // At 05:30 on the 10th the picker becomes the 9th. At 07:00 or later it keeps its
            // value. This is the same 7:00 boundary that ends the third shift listed below.
            if (now < sevenAM)
            {
                Console.WriteLine("La hora es menor que las 7:00 AM.");
                Console.WriteLine(now.ToString());

                dateTimePickerInicio.Value = System.DateTime.Now.AddDays(-1).Date;

                Console.WriteLine(dateTimePickerInicio.Value.ToString());
            }
            else
            {
                Console.WriteLine(now.ToString());
                Console.WriteLine("La hora es mayor o igual a las 7:00 AM.");
            }


            comboBoxPeriodo.Items.Add("1 Día");
            comboBoxPeriodo.Items.Add("7 Días");
            comboBoxPeriodo.Items.Add("Quincenal");
            comboBoxPeriodo.Items.Add("Mensual");
            // Index 0 selects "1 Día", so the period combo has a selection from the start.
            comboBoxPeriodo.SelectedIndex = 0;

            comboBoxTurno.Items.Add("1er Turno (7:00AM A 3:00PM)");
            comboBoxTurno.Items.Add("2do Turno (3:00PM A 10:30PM)");
            comboBoxTurno.Items.Add("3er Turno (10:30PM A 7:00AM Del siguiente dia)");
            comboBoxTurno.Items.Add("TODOS LOS TURNOS");
            comboBoxTurno.SelectedIndex = 3;

            // CargarLineas clears the combo, so the all-lines entry must be added after this call
            // or it would be wiped.
            CargarLineas();

            comboBoxLinea.Items.Add("Todas Las Lineas");
            // Count - 1 selects the entry just appended, "Todas Las Lineas".
            comboBoxLinea.SelectedIndex = comboBoxLinea.Items.Count - 1;

        }

        private void btnGenerarGrafico_Click(object sender, EventArgs e)
        {
            String tipoFechaSeleccionado = comboBoxPeriodo.SelectedItem.ToString();

            // Obtener la fecha de inicio seleccionada 
            DateTime fechaInicio = dateTimePickerInicio.Value.Date;


            // Calcular la fecha final en base al periodo
            DateTime fechaFinal;
            switch (tipoFechaSeleccionado)
            {
                case "1 Día":
                    // Para la opción "1 Día", la fecha final es igual a la fecha de inicio
                    fechaFinal = fechaInicio;
                    break;
                case "7 Días":
                    // Both ends count, so starting on the 1st gives the 1st through the 7th, seven
                    // days.
                    fechaFinal = fechaInicio.AddDays(6);
                    break;
                case "Quincenal":
                    // Inclusive again: the 1st plus 14 ends on the 15th, fifteen days.
                    fechaFinal = fechaInicio.AddDays(14);
                    break;
                case "Mensual":
                    // Calcular el último día del mes: se avanza un mes y se retrocede un día
                    fechaFinal = fechaInicio.AddMonths(1).AddDays(-1);
                    break;
                default:
                    // Any other period text keeps a single-day range.
                    fechaFinal = fechaInicio;
                    break;
            }

            ExportarCSV();
        }





        /// <summary>
        /// Select * takes whatever columns Reporte has; the KeyPress filter needs one named
        /// WorkOrder.
        /// </summary>
        public static DataTable GetReportes()
        {
            using (MySqlConnection mySqlConnection = Conexion.ObtenerConexion())
            {
                MySqlCommand mySqlCommand = new MySqlCommand()
                {
                    Connection = mySqlConnection,
                    CommandType = CommandType.Text,
                    CommandText = "Select * from Reporte"
                };

                mySqlConnection.Open();
                MySqlDataReader mySqlDataReader = mySqlCommand.ExecuteReader();

                DataTable dt = new DataTable();
                // Load pulls all rows into memory here, so the table keeps its data after the
                // using block closes the connection.
                dt.Load(mySqlDataReader);

                return dt;


            }

        }


        private void Reporte_Load(object sender, EventArgs e)
        {
            MiTabla = GetReportes();
            reporte1 = new ReporteDS();
            // The KeyPress filter reads Tables[0] of this dataset.
            reporte1.Tables.Add(MiTabla);
        }

        private void btnCancelar_Click(object sender, EventArgs e)
        {

            Process[] prs = Process.GetProcesses();

            foreach (Process pr in prs)
            {
                // Close only releases each Process object's resources; unlike Kill in matarpr, it
                // does not end the processes.
                pr.Close();
            }

            this.Close();
        }

        private void textBox1_KeyPress(object sender, KeyPressEventArgs e)
        {

            try
            {
                // Filtering needs reporte1, which Reporte_Load sets, and runs only on Enter.
                if (e.KeyChar == Convert.ToChar(Keys.Enter))
                {
                    // Quotes are doubled for the string literal, while [, * and % are wrapped in
                    // brackets to match literally. [ is replaced first so the brackets added later
                    // are not escaped again. The trailing % makes a prefix match: A'1* becomes
                    // WorkOrder like 'A''1[*]%'.
                    reporte1.Tables[0].DefaultView.RowFilter = "WorkOrder like '" + ((TextBox)sender).Text.Replace("'", "''").Replace("[", "[[]").Replace("*", "[*]").Replace("%", "[%]") + "%'";
                }

            }
            catch (IOException ex)
            {
                MessageBox.Show("[textBox1_KeyPress]..." + ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void CargarLineas()
        {

            // Each row supplies its "Linea" column as one combo entry.
            DataTable modelos = ConsultaModeloPintura.GetLineas();

            // Clearing first lets a repeat call rebuild the list without duplicates.
            comboBoxLinea.Items.Clear();


            foreach (DataRow registro in modelos.Rows)
            {

                comboBoxLinea.Items.Add(registro["Linea"].ToString());

            }
        }

        /// <summary>
        /// Ends the spreadsheet processes left behind by an export, as the constructor does at
        /// start, so a half-released workbook never keeps its file locked.
        /// </summary>
        private void matarpr()
        {
            foreach (Process process in Process.GetProcessesByName("EXCEL"))
            {
                process.Kill();
                process.WaitForExit();
            }
        }

        private bool ValidarCorreo(string correo)
        {
            // Verificar si el correo contiene "@"
            return correo.Contains("@");
        }

    }
}
