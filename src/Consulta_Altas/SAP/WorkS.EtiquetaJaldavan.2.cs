/*
 * Adds bin stock to release tables, shows those tables in a timed popup, prints box labels from
 * the newest MySQL record for a RAN, and reads and writes work-order data over a HANA ODBC
 * connection. CompletarStockBinReleases adds stock and shortage columns to a release DataTable
 * with one scalar query per row, using ToDecimal for the required quantity;
 * MostrarReleasesTemporalEstilo lists those same columns in its display order. insertHannaData
 * writes passed-quantity rows into OPTM_SFES_MO, and ObtenerWOsAbiertasPorModelos sums those rows
 * per work order to drop orders whose passed quantity has reached the plan. The HANA methods get
 * their connection from HanaConnectionManager, and most of them hand it back with CloseConnection;
 * CompletarStockBinReleases instead works on a connection its caller has already opened.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BelreVex;

namespace BelreVex.Consulta_Altas.SAP
{


    public partial class WorkS
    {


        /// <summary>
        /// Adds six result columns to each release row and fills them from the stock of a single
        /// bin. The table is changed in place, so the caller sees the new columns in dt. Each row
        /// must have a "Número Parte" column. "QuantityRealese" is read through ToDecimal, so if
        /// that column is missing the required quantity is 0.
        /// </summary>
        private static void CompletarStockBinReleases(OdbcConnection oCon, DataTable dt)
        {
            // A closed or missing connection, or an empty table, leaves dt untouched, and no
            // columns are added.
            if (oCon == null || oCon.State != ConnectionState.Open || dt == null || dt.Rows.Count == 0)
                return;

            // Each column is added only when it is absent, so calling this twice on the same table
            // refills the columns and does not fail on duplicate names.
            if (!dt.Columns.Contains("BIN"))
                dt.Columns.Add("BIN", typeof(int));

            if (!dt.Columns.Contains("Stock BIN"))
                dt.Columns.Add("Stock BIN", typeof(decimal));

            if (!dt.Columns.Contains("Material Requerido"))
                dt.Columns.Add("Material Requerido", typeof(decimal));

            if (!dt.Columns.Contains("Faltante BIN"))
                dt.Columns.Add("Faltante BIN", typeof(decimal));

            if (!dt.Columns.Contains("Estado"))
                dt.Columns.Add("Estado", typeof(string));

            if (!dt.Columns.Contains("Detalle"))
                dt.Columns.Add("Detalle", typeof(string));

            // The bin entry depends only on Program.sapbasededatos: 1 selects one value and any
            // other value selects the other. The same bin is used for every row.
            int binAbsEntry = Program.sapbasededatos == 1 ? 5036 : 242;

            foreach (DataRow row in dt.Rows)
            {
                // Convert.ToString turns DBNull into an empty string, so a row without a part
                // number skips the query and keeps a stock of 0.
                string numeroParte = Convert.ToString(row["Número Parte"])?.Trim();
                decimal requerido = ToDecimal(row, "QuantityRealese");
                decimal stockBin = 0;

                if (!string.IsNullOrWhiteSpace(numeroParte))
                {
                    // COALESCE makes the sum 0 when the item has no quantity in that bin, so the
                    // scalar is a number and not NULL.
                    const string sqlStock = @"
SELECT COALESCE(SUM(""OnHandQty""), 0)
FROM ""OBBQ""
WHERE ""ItemCode"" = ?
  AND ""BinAbs"" = ?;";

                    using (OdbcCommand cmd = new OdbcCommand(sqlStock, oCon))
                    {
                        // ODBC binds "?" markers by position, so the item code has to be added
                        // before the bin entry to match the order in the SQL.
                        cmd.Parameters.AddWithValue("?", numeroParte);
                        cmd.Parameters.AddWithValue("?", binAbsEntry);

                        object value = cmd.ExecuteScalar();
                        if (value != null && value != DBNull.Value)
                            stockBin = Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture);
                    }
                }

                // The shortage never drops below zero. With 500 required and 320 in the bin it is
                // 180. With 200 required and 320 in the bin it is 0.
                decimal faltante = Math.Max(0m, requerido - stockBin);
                row["BIN"] = binAbsEntry;
                row["Stock BIN"] = stockBin;
                row["Material Requerido"] = requerido;
                row["Faltante BIN"] = faltante;

                // Any positive shortage marks the row as lacking material, and the Detalle text
                // then adds the missing amount.
                if (faltante > 0)
                {
                    row["Estado"] = "Sin material en BIN";
                    // The #,0.### format shows a thousands separator and up to three decimals from
                    // the current culture, so 1234.5 appears as 1,234.5 under a culture that
                    // groups with commas.
                    row["Detalle"] = $"BIN AbsEntry={binAbsEntry}: disponible {stockBin:#,0.###}, requerido {requerido:#,0.###}, faltante {faltante:#,0.###}.";
                }
                else
                {
                    row["Estado"] = "Disponible";
                    row["Detalle"] = $"BIN AbsEntry={binAbsEntry}: disponible {stockBin:#,0.###}, requerido {requerido:#,0.###}.";
                }
            }
        }

        /// <summary>
        /// Reads a cell as a decimal and returns 0 for a null row, a missing column, a null or
        /// DBNull value, or text that cannot be parsed. A missing quantity therefore becomes a
        /// requirement of 0 and never raises an exception.
        /// </summary>
        private static decimal ToDecimal(DataRow row, string columnName)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(columnName))
                return 0m;

            object value = row[columnName];
            if (value == null || value == DBNull.Value)
                return 0m;

            decimal parsed;
            // The value goes to text first and is then parsed with the invariant culture and
            // NumberStyles.Any. This lets a string like "1,250.5" read as 1250.5.
            return decimal.TryParse(Convert.ToString(value), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out parsed) ? parsed : 0m;
        }

        /// <summary>
        /// Shows a borderless popup on top of other windows and closes it after a set time. If the
        /// table has rows it shows them in a read-only grid; if not, it shows a centred message. It
        /// does nothing when the application has no open form.
        /// </summary>
        private static void MostrarReleasesTemporalEstilo(DataTable dt, string numberPart, string motivo, int segundos = 10)
        {
            if (System.Windows.Forms.Application.OpenForms.Count == 0)
                return;

            // The first open form is used both to marshal the work onto the UI thread and to find
            // the screen. Invoke waits until the popup has been built and shown, but it does not
            // wait for the timer to close it.
            var mainForm = System.Windows.Forms.Application.OpenForms[0];
            mainForm.Invoke(new Action(() =>
            {
                bool hayDatos = dt != null && dt.Rows.Count > 0;
                string titulo = "ZENLANIX";
                string subtitulo = hayDatos ? $"Releases de {numberPart}" : motivo;
                // Anything under 1 second is raised to 1 second, so 0 or a negative value still
                // closes the popup after 1000 ms.
                int milisegundos = Math.Max(1, segundos) * 1000;

                // Two forms are stacked: this white form is 10 pixels larger than the dark one
                // centred above it, so a white frame shows around the dark message.
                var borde = new System.Windows.Forms.Form
                {
                    StartPosition = FormStartPosition.CenterScreen,
                    FormBorderStyle = FormBorderStyle.None,
                    BackColor = Color.White,
                    TopMost = true
                };

                var mensaje = new System.Windows.Forms.Form
                {
                    StartPosition = FormStartPosition.CenterScreen,
                    FormBorderStyle = FormBorderStyle.None,
                    BackColor = Color.FromArgb(60, 60, 60),
                    TopMost = true
                };

                var screen = Screen.FromControl(mainForm).WorkingArea;
                // When there is data, the size follows the working area and is clamped. A
                // 1920x1040 area gives min(1680, max(1300, 1840)) = 1680 wide and min(700,
                // max(560, 920)) = 700 high. A 1366x728 area gives 1300 by 608. With no data the
                // size is a fixed 1100 by 300.
                int ancho = hayDatos ? Math.Min(1680, Math.Max(1300, screen.Width - 80)) : 1100;
                int alto = hayDatos ? Math.Min(700, Math.Max(560, screen.Height - 120)) : 300;
                borde.Size = new Size(ancho + 10, alto + 10);
                mensaje.Size = new Size(ancho, alto);

                System.Windows.Forms.Panel header = new System.Windows.Forms.Panel
                {
                    Dock = DockStyle.Top,
                    Height = 50,
                    BackColor = Color.SteelBlue
                };

                System.Windows.Forms.Label lblTitulo = new System.Windows.Forms.Label
                {
                    Text = titulo,
                    Dock = DockStyle.Fill,
                    ForeColor = Color.White,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = new Font("Arial", 16, FontStyle.Bold)
                };

                header.Controls.Add(lblTitulo);

                System.Windows.Forms.Label lblSubtitulo = new System.Windows.Forms.Label
                {
                    Text = subtitulo,
                    Dock = DockStyle.Top,
                    Height = 38,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = new Font("Arial", 12, FontStyle.Bold),
                    ForeColor = Color.White
                };

                var cuerpo = new System.Windows.Forms.Panel
                {
                    Dock = DockStyle.Fill,
                    Padding = new System.Windows.Forms.Padding(14),
                    BackColor = Color.FromArgb(60, 60, 60)
                };

                if (hayDatos)
                {
                    // The grid binds to a copy, so adding Progreso and binding never change the
                    // caller's table. Progreso is added empty when the source table does not have
                    // it.
                    DataTable datos = dt.Copy();
                    if (!datos.Columns.Contains("Progreso"))
                        datos.Columns.Add("Progreso", typeof(string));

                    // The column order handed to the formatter covers the release, box-count and
                    // bin-stock columns. The last six are the ones CompletarStockBinReleases adds.
                    string[] desiredOrder = new string[]
                    {
                        "Modelo Estacion", "PO", "PO_Line", "Número Parte", "QuantityRealese", "SHIPDATE", "SNP",
                        "UnidPorPallet", "RAN", "Cajas Release", "Cajas Capturadas", "Cajas Restantes", "Progreso",
                        "BIN", "Stock BIN", "Material Requerido", "Faltante BIN", "Estado", "Detalle"
                    };

                    DataGridView grid = new DataGridView
                    {
                        Dock = DockStyle.Fill,
                        DataSource = datos,
                        ReadOnly = true,
                        AllowUserToAddRows = false,
                        AllowUserToDeleteRows = false,
                        RowHeadersVisible = false,
                        AutoGenerateColumns = true,
                        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                        ScrollBars = ScrollBars.Vertical,
                        EnableHeadersVisualStyles = false,
                        BackgroundColor = Color.FromArgb(50, 50, 50),
                        BorderStyle = BorderStyle.None,
                        CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                        GridColor = Color.FromArgb(80, 80, 80)
                    };

                    grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
                    grid.ColumnHeadersDefaultCellStyle.BackColor = Color.SteelBlue;
                    grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
                    grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 10, FontStyle.Bold);
                    grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
                    grid.ColumnHeadersHeight = 36;

                    grid.DefaultCellStyle.BackColor = Color.FromArgb(36, 36, 36);
                    grid.DefaultCellStyle.ForeColor = Color.WhiteSmoke;
                    grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(70, 130, 180);
                    grid.DefaultCellStyle.SelectionForeColor = Color.White;
                    grid.DefaultCellStyle.Font = new Font("Segoe UI", 10);
                    grid.DefaultCellStyle.Padding = new System.Windows.Forms.Padding(6);
                    grid.DefaultCellStyle.WrapMode = DataGridViewTriState.False;
                    grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(46, 46, 46);
                    grid.RowTemplate.Height = 30;

                    grid.DataBindingComplete += (s, e) =>
                    {
                        FormatearColumnasReleasesTemporales(grid, desiredOrder);
                    };

                    cuerpo.Controls.Add(grid);
                }
                else
                {
                    System.Windows.Forms.Label lblMensaje = new System.Windows.Forms.Label
                    {
                        Dock = DockStyle.Fill,
                        TextAlign = ContentAlignment.MiddleCenter,
                        Font = new Font("Arial", 14, FontStyle.Bold),
                        ForeColor = Color.White,
                        Text = string.IsNullOrWhiteSpace(motivo)
                            ? "No hay releases disponibles: ya llenos o sin stock suficiente."
                            : motivo
                    };

                    cuerpo.Controls.Add(lblMensaje);
                }

                // WinForms docks the last-added control first. Adding the header last puts it at
                // the very top, with the subtitle under it, and the body fills the space that is
                // left. Changing this order moves the bars.
                mensaje.Controls.Add(cuerpo);
                mensaje.Controls.Add(lblSubtitulo);
                mensaje.Controls.Add(header);

                borde.Show();
                // Making the dark form owned by the frame keeps it drawn above the frame while
                // both are shown.
                mensaje.Owner = borde;

                System.Windows.Forms.Timer temporizador = new System.Windows.Forms.Timer
                {
                    Interval = milisegundos
                };

                // The timer is stopped first so the tick runs only once. Each close and dispose
                // sits in its own try block, so one failure does not leave the other form or the
                // timer behind.
                temporizador.Tick += (s, i) =>
                {
                    temporizador.Stop();

                    try
                    {
                        mensaje.Close();
                        mensaje.Dispose();
                    }
                    catch
                    {
                    }

                    try
                    {
                        borde.Close();
                        borde.Dispose();
                    }
                    catch
                    {
                    }

                    try
                    {
                        temporizador.Dispose();
                    }
                    catch
                    {
                    }
                };

                mensaje.Show();
                // The timer starts only after the popup is shown, so the countdown covers the time
                // it is visible.
                temporizador.Start();
                mensaje.BringToFront();
                borde.BringToFront();
                mensaje.Activate();
            }));

        }

        /// <summary>
        /// Prints one box label from the newest Traspaleos row for ranActual. When master is 1 it
        /// prints a master label with a pallet SNP, and for any other value it prints a plain label
        /// with both trailing arguments set to 0. If no row matches, nothing is printed and no
        /// message is shown. Any exception is written to the console and shown as a temporary
        /// message.
        /// </summary>
        public static void ImprimirCajaMexico(string ranActual, string clin = "", int master = 0)

        {
            // Configurar impresora
            string selectedPrinterName = "PRINTERWO";

            Console.WriteLine("IMPRIMIENDO ETIQUETA MÉXICO");

            try
            {
                using (var conn = Conexion.ObtenerConexion())
                {
                    conn.Open();

                    // ORDER BY id DESC with LIMIT 1 picks the record inserted last for that RAN,
                    // so earlier boxes for the same RAN are ignored.
                    string consulta = @"
    SELECT numero_parte, descripcion, cantidad, snppallet, usuario, fecha, hora, serial_number, ran, qr_code
    FROM Traspaleos
    WHERE ran = @ran
    ORDER BY id DESC
    LIMIT 1;";

                    using (var cmd = new MySqlCommand(consulta, conn))
                    {
                        cmd.Parameters.AddWithValue("@ran", ranActual);

                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                // Extraer datos del registro más reciente
                                string numeroParte = reader["numero_parte"].ToString();
                                string descripcion = reader["descripcion"].ToString();
                                string usuario = reader["usuario"].ToString();
                                string cantidad = reader["cantidad"].ToString();
                                // Only snppallet is checked for DBNull, and a null value becomes
                                // an empty string so the fallback chain below can take over.
                                string snppallet = reader["snppallet"] == DBNull.Value ? "" : reader["snppallet"].ToString();
                                string serie = reader["serial_number"].ToString();
                                string ran = reader["ran"].ToString();
                                string qr_code = reader["qr_code"].ToString();



                                // The box id is the serial number with a MEX- prefix, and safeDate
                                // holds today's date as yyyyMMdd.
                                string caja_id = "MEX-" + serie;
                                string safeDate = DateTime.Now.ToString("yyyyMMdd");
                                if (master == 1)
                                {
                                    // The master SNP comes from the record's snppallet. If that is
                                    // blank it comes from Program.snppallet when that is positive,
                                    // and otherwise from the box quantity. For example, an empty
                                    // snppallet with Program.snppallet at 0 and a quantity of "48"
                                    // gives "48".
                                    string masterSnpRaw = !string.IsNullOrWhiteSpace(snppallet)
                                        ? snppallet
                                        : (Program.snppallet > 0 ? Program.snppallet.ToString() : cantidad);
                                    // The printer is checked before each print, and a printer that
                                    // is not ready only produces a temporary message with no
                                    // retry.
                                    bool isPrinterReady = LabelPrinter.CheckPrinter(selectedPrinterName);

                                    if (isPrinterReady)
                                    {
                                        int masterSnp;
                                        // The final argument is the parsed master SNP. If the
                                        // chosen text is not an integer, for example "48.0",
                                        // Program.snppallet is used instead.
                                        LabelPrinter.PrintLabelCutomerRealese(
                                                       selectedPrinterName,
                                                       "RELEASE-MEXICO",    // Nombre del cliente hardcodeado
                                                       descripcion,
                                                       numeroParte,
                                                       DateTime.Now.ToString(),
                                                       usuario,
                                                       caja_id,
                                                       cantidad,
                                                       cantidad,
                                                       ran,
                                                       "",
                                                       "",
                                                       serie,
                                                       qr_code,
                                                       safeDate,
                                                       clin,
                                                       1,
                                                       int.TryParse(masterSnpRaw, out masterSnp) ? masterSnp : Program.snppallet);
                                    }
                                    else
                                    {
                                        MostrarMensajeTemporal("❌ La impresora no está lista o no está disponible.", 2);

                                    }
                                }

                                else
                                {
                                    bool isPrinterReady = LabelPrinter.CheckPrinter(selectedPrinterName);

                                    if (isPrinterReady)
                                    {
                                        LabelPrinter.PrintLabelCutomerRealese(
                                           selectedPrinterName,
                                           "RELEASE-MEXICO",    // Nombre del cliente hardcodeado
                                           descripcion,
                                           numeroParte,
                                           DateTime.Now.ToString(),
                                           usuario,
                                           caja_id,
                                           cantidad,
                                           cantidad,
                                           ran,
                                           "",
                                           "",
                                           serie,
                                           qr_code,
                                           safeDate,
                                           clin,
                                           0,
                                           0);
                                    }
                                    else
                                    {
                                        MostrarMensajeTemporal("❌ La impresora no está lista o no está disponible.", 2);

                                    }
                                }
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("❌ Error en ImprimirCajaMexico: " + ex.Message);
                MostrarMensajeTemporal("❌ Error al imprimir la Caja México.", 2);

            }
        }

        /// <summary>
        /// Records one passed-quantity row for a work order operation in OPTM_SFES_MO. It returns
        /// true once the insert is committed or when backflush-free mode skips the insert, and
        /// false after three failed attempts. ObtenerWOsAbiertasPorModelos sums OPTM_PASSEDQTY per
        /// work order, so each successful call moves that work order closer to its planned
        /// quantity.
        /// </summary>
        private static bool insertHannaData(int RefEntryHanna, string workOrder, string numeroParte, string snp, string loteWO, string operacion)
        {
            // In backflush-free mode the method reports success without touching the database, so
            // callers go on exactly as if the row had been written.
            if (Program.ModoSinBackflushActivo())
            {
                Console.WriteLine($"Modo sin backflush activo: se omite INSERT en SAP HANA para WO {workOrder}.");
                return true;
            }

            const int maxRetries = 3;

            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                Console.WriteLine($"🔄 Intento {attempt} de {maxRetries} para insertar en SAP HANA...");
                Console.WriteLine("INSERTHANNA ANTES DE hana conecction:");
                var conn = HanaConnectionManager.OpenConnection();
                // A connection that fails to open uses up an attempt and goes straight to the next
                // one, with no 2-second wait. Only the third such failure shows a message and
                // returns false.
                if (conn == null || conn.State != ConnectionState.Open)
                {
                    Console.WriteLine("❌ No se pudo establecer la conexión con SAP HANA.");
                    if (attempt == maxRetries)
                    {
                        MostrarMensajeTemporal("❌ No se pudo establecer la conexión con SAP HANA después de varios intentos.", 2);
                        return false;
                    }
                    continue;
                }
                // One timestamp is taken for each attempt and used for both the start and end
                // fields, so the recorded start and end are the same moment.
                DateTime fechaHoraActual = DateTime.Now;
                // Separar la fecha y la hora en formatos adecuados
                string startDate = fechaHoraActual.ToString("yyyy-MM-dd");  // Solo la fecha en formato yyyy-MM-dd
                string startTime = fechaHoraActual.ToString("HH:mm:ss");    // Solo la hora en formato HH:mm:ss
                // The insert runs inside a transaction, so a failed attempt is rolled back before
                // the retry and cannot leave a partial row.
                using (var transaction = conn.BeginTransaction())
                {
                    try
                    {
                        // The SQL holds 19 positional markers, and the 19 AddWithValue calls below
                        // must stay in the same order as the column list. Adding or reordering a
                        // column without moving its parameter writes values into the wrong fields.
                        string query = @"
                INSERT INTO ""OPTM_SFES_MO""        REJQTY
                (""DocEntry"", ""OPTM_WO"", ""OPTM_FROM_OPR"", ""OPTM_TO_OPR"", 
                ""OPTM_PRODQTY"", ""OPTM_INSPCTQTY"", ""OPTM_PASSEDQTY"", ""OPTM_REJCTDQTY"", 
                ""OPTM_START_DATE"", ""OPTM_START_TIME"", ""OPTM_END_DATE"", ""OPTM_END_TIME"", 
                ""OPTM_REMRKS"", ""OPTM_CREATE_DATETIME"", ""OPTM_CREATED_BY"", 
                ""OPTM_SYNC_STATUS"", ""OPTM_REF_ENTRY"", ""OPTM_ERROR"",""OPTM_TASKREMARK"") 
                VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";

                        using (OdbcCommand cmd = new OdbcCommand(query, conn))
                        {
                            cmd.Transaction = transaction;
                            cmd.Parameters.AddWithValue("?", RefEntryHanna);             // DocEntry
                            cmd.Parameters.AddWithValue("?", workOrder);                 // OPTM_WO
                            cmd.Parameters.AddWithValue("?", operacion);                 // OPTM_FROM_OPR
                            cmd.Parameters.AddWithValue("?", operacion);                 // OPTM_TO_OPR
                            // The same snp value fills the produced, passed and remarks fields,
                            // and the inspected and rejected fields are fixed at 0.
                            cmd.Parameters.AddWithValue("?", snp);                       // OPTM_PRODQTY
                            cmd.Parameters.AddWithValue("?", 0);                         // OPTM_INSPCTQTY
                            cmd.Parameters.AddWithValue("?", snp);                       // OPTM_PASSEDQTY
                            cmd.Parameters.AddWithValue("?", 0);                         // OPTM_REJCTDQTY
                            cmd.Parameters.AddWithValue("?", startDate);                 // <- Fecha en formato VARCHAR(10) solo fecha
                            cmd.Parameters.AddWithValue("?", startTime);                 // <- Hora en formato VARCHAR(8) solo hora
                            cmd.Parameters.AddWithValue("?", startDate);                 // <- Fecha fin en formato VARCHAR(10) solo fecha
                            cmd.Parameters.AddWithValue("?", startTime);                 // <- Hora fin en formato VARCHAR(8) solo hora
                            cmd.Parameters.AddWithValue("?", snp);                       // OPTM_REMRKS
                            cmd.Parameters.AddWithValue("?", "");                        // OPTM_CREATE_DATETIME
                            cmd.Parameters.AddWithValue("?", "manager");                 // OPTM_CREATED_BY
                            cmd.Parameters.AddWithValue("?", 0);                         // OPTM_SYNC_STATUS
                            cmd.Parameters.AddWithValue("?", 0);                         // OPTM_REF_ENTRY
                            cmd.Parameters.AddWithValue("?", "");                    // OPTM_ERROR
                            cmd.Parameters.AddWithValue("?", Program.nombre);       // OPTM_TASKREMARK


                            cmd.ExecuteNonQuery();
                        }

                        transaction.Commit();
                        Console.WriteLine("✅ Registro insertado correctamente en SAP HANA.");

                        return true;
                    }
                    catch (Exception ex)
                    {
                        // After a rollback the method waits 2 seconds before the next attempt. On
                        // the third failure it shows a message and returns false without waiting.
                        transaction.Rollback();
                        Console.WriteLine($"❌ Error en intento {attempt}: {ex.Message}");

                        if (attempt == maxRetries)
                        {
                            MostrarMensajeTemporal("❌ No se pudo insertar el registro en SAP HANA después de 3 intentos.", 7);
                            return false;
                        }

                        Thread.Sleep(2000); // Esperar 2 segundos antes de reintentar
                    }
                    finally
                    {
                        // The finally block runs on every path, including the successful return,
                        // so the connection is handed back after each attempt and the next attempt
                        // opens a fresh one.
                        HanaConnectionManager.CloseConnection();
                    }
                }
            }

            return false; // Seguridad adicional (nunca debería llegar aquí)
        }

        /// <summary>
        /// Returns the RAN on the sales order line for this item that belongs to the order with the
        /// newest DocDate. It returns an empty string when the connection cannot be opened or no
        /// line matches. When several orders share the newest DocDate, the query does not fix which
        /// one wins.
        /// </summary>
        public static string ObtenerUltimoRANParaParte(string numeroParte)
        {
            using (var conn = HanaConnectionManager.OpenConnection())
            {
                if (conn == null || conn.State != ConnectionState.Open) return "";

                string query = @"
            SELECT TOP 1 R1.""U_OPTM_RAN""
            FROM RDR1 R1
            INNER JOIN ORDR T2 ON R1.""DocEntry"" = T2.""DocEntry""
            WHERE R1.""ItemCode"" = ?
            ORDER BY T2.""DocDate"" DESC";

                using (OdbcCommand cmd = new OdbcCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("?", numeroParte);
                    object result = cmd.ExecuteScalar();
                    // ExecuteScalar gives null when there are no rows, and a DBNull RAN prints as
                    // an empty string, so both cases return "".
                    return result == null ? "" : result.ToString();
                }
            }
        }

        /// <summary>
        /// Builds the fixed-width start of a QR text by joining eight fields in a fixed order. The
        /// shipping date is today's date as yyyyMMdd. PadRight and PadLeft only widen a value and
        /// never cut it, so a part number longer than 24 characters pushes the quantity field to
        /// the right.
        /// </summary>
        public static string ConstruirQrPrefix(string numeroParte, int snpUnitsPerPallet)
        {
            // Parte fija del QR
            string fixedPart = "!CKSTR?";

            // Partes variables
            string supplierCode = "V40131".PadRight(6, ' ');
            // The blank field is 15 spaces, and the two padded codes below are 10 characters each,
            // so later fields land at fixed offsets.
            string internalSP = new string(' ', 15);
            string vanNo = "KM".PadRight(10, ' ');
            string vendorName = "WH".PadRight(10, ' ');
            // The part field is "P" plus the part number padded to 24, so "ABC123" gives "PABC123"
            // followed by 18 spaces. The quantity field is "Q" plus the count zero-padded to 9, so
            // 48 gives "Q000000048".
            string shipDate = DateTime.Now.ToString("yyyyMMdd"); // Formato yyyyMMdd (8 caracteres sin espacios)

            // Número de parte con padding de 25 caracteres ('P')
            string partNumberPadded = "P" + numeroParte.PadRight(24, ' ');  // 25 caracteres en total

            // Cantidad con padding de 10 caracteres ('Q')
            string pcsCount = "Q" + snpUnitsPerPallet.ToString().PadLeft(9, '0');  // 10 caracteres en total

            // Mostrar el QR en la depuración
            Console.WriteLine("DEPURA QR FORMADO: " + fixedPart + supplierCode + internalSP + vanNo + vendorName + shipDate + partNumberPadded + pcsCount);

            // Devuelve el QR completo como prefijo
            return fixedPart + supplierCode + internalSP + vanNo + vendorName + shipDate + partNumberPadded + pcsCount;
        }

        /// <summary>
        /// Lists distinct scheduled work orders created in the last six months, each with its part,
        /// description and customer code. The list can be narrowed to the given part numbers. It
        /// returns null when there is no connection or the query fails, and otherwise a table that
        /// may be empty.
        /// </summary>
        public static DataTable ObtenerWorkOrdersProgramadas(IEnumerable<string> numerosParte = null)
        {
            // The filter drops blank entries, trims the rest and removes case-insensitive
            // duplicates. For example, " A1 ", "a1", "" and null reduce to the single entry "A1".
            // An empty result adds no IN clause, so every part is returned.
            var partsFiltro = (numerosParte ?? Enumerable.Empty<string>())
                .Where(part => !string.IsNullOrWhiteSpace(part))
                .Select(part => part.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            using (var conn = HanaConnectionManager.OpenConnection())
            {
                try
                {
                    if (conn == null || conn.State != ConnectionState.Open)
                    {
                        MostrarMensajeTemporal("❌ No se pudo conectar con SAP HANA.", 3);
                        return null;
                    }

                    var sqlBuilder = new System.Text.StringBuilder();
                    // The join requires the sales order line item to equal the work order's
                    // product, and the filter keeps only scheduled orders created within the last
                    // six months from CURRENT_DATE.
                    sqlBuilder.Append("SELECT DISTINCT PH.\"U_O_ORDRNO\" AS \"WorkOrder\", PH.\"U_O_PRODID\" AS \"NumeroParte\", PH.\"U_O_PRODDESC\" AS \"Descripción\", T2.\"CardCode\" AS \"CardCode\" FROM \"@OPTM_PRODORDR\" PH INNER JOIN \"ORDR\" T2 ON TO_VARCHAR(T2.\"DocNum\") = PH.\"U_O_SODOCNUM\" INNER JOIN \"RDR1\" R1 ON R1.\"DocEntry\" = T2.\"DocEntry\" INNER JOIN \"OITM\" T4 ON T4.\"ItemCode\" = R1.\"ItemCode\" WHERE PH.\"U_OPTM_SCHEDULED\" = '1' AND R1.\"ItemCode\" = PH.\"U_O_PRODID\" AND PH.\"CreateDate\" >= ADD_MONTHS(CURRENT_DATE, -6) ");

                    if (partsFiltro.Count > 0)
                    {
                        sqlBuilder.Append("AND PH.\"U_O_PRODID\" IN (");
                        // One "?" is written for each filter entry, and the loop below adds the
                        // parameters in the same order, so the markers and the values always match
                        // in count and position.
                        sqlBuilder.Append(string.Join(",", Enumerable.Repeat("?", partsFiltro.Count)));
                        sqlBuilder.Append(") ");
                    }

                    sqlBuilder.Append(@"ORDER BY PH.""U_O_ORDRNO"" ASC;");

                    var dt = new DataTable();
                    using (var cmd = new OdbcCommand(sqlBuilder.ToString(), conn))
                    {
                        foreach (string part in partsFiltro)
                            cmd.Parameters.AddWithValue("?", part);

                        using (var da = new OdbcDataAdapter(cmd))
                        {
                            da.Fill(dt);
                        }
                    }
                    return dt;
                }
                catch (Exception ex)
                {
                    // Query errors appear in a modal message box rather than a temporary message,
                    // and the caller gets null.
                    System.Windows.Forms.MessageBox.Show("❌ Error al cargar Work Orders: " + ex.Message, "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);

                    return null;
                }
                finally
                {
                    // The finally block returns the connection on every path, including the early
                    // return when the connection could not be opened.
                    HanaConnectionManager.CloseConnection();
                }
            }
        }


        /// <summary>
        /// Returns the open scheduled work orders for the active models and one customer code. They
        /// are ordered by creation date and time, PO line and work order number, and each row
        /// carries its position in that order as rn. A work order is left out once its summed
        /// OPTM_SFES_MO passed quantity, or its own passed quantity, reaches the planned quantity.
        /// The method returns null when there are no models or no connection.
        /// </summary>
        public static DataTable ObtenerWOsAbiertasPorModelos(string olsCardCode = "C001")
        {
            // Tomar modelos activos en SQLite (tu misma lógica de las "par" para no cambiar el flujo)
            var modelos = ConsultaModelo.ObtenerModelosDesdeSQLite()
                          .Where((item, index) => index % 3 == 0)
                          .Distinct()
                          .ToList();

            if (modelos.Count == 0)
            {
                MostrarMensajeTemporal("❌ No hay modelos en SQLite para buscar.", 3);

                return null;
            }
            using (var conn = HanaConnectionManager.OpenConnection())
            {
                if (conn == null || conn.State != ConnectionState.Open)
                {
                    MostrarMensajeTemporal("❌ No se pudo conectar a SAP HANA.", 3);
                    return null;
                }

                // Placeholders posicionales "?"; los parámetros se nombran @p0,@p1,... y el CardCode como @ols
                string ph = string.Join(",", Enumerable.Repeat("?", modelos.Count));

                // WorkOrderNumeric drops the first two characters of the work order, strips
                // leading zeros and converts the rest, so "0012" there becomes 12. An all-zero
                // remainder becomes an empty string, then NULL, then 0. CreateTime is padded to
                // four digits, so 930 becomes "0930" and then 09:30:00.
                string sql = $@"
WITH cte AS (
  SELECT
    PH.""U_O_ORDRNO""                 AS ""Work Order"",
    COALESCE(TO_INTEGER(NULLIF(LTRIM(SUBSTR(PH.""U_O_ORDRNO"", 3), '0'), '')), 0) AS ""WorkOrderNumeric"",
    PH.""U_O_PRODID""                 AS ""Número Parte"",
    PH.""U_O_PRODDESC""               AS ""Descripción"",
    T4.""U_SNP_ALTERNATIVE""          AS ""SNP ALTER"",
    T4.""U_MINIPACK""                 AS ""SNP"",
    T4.""U_OPTM_PCSBYPALLET""         AS ""Unid por Pallet"",
    PH.""U_O_FGWHSEID""               AS ""FGAlm"",
    PH.""U_O_ORDRQTY""                AS ""FGCantPlan"",
    PH.""U_O_PASSEDQTY""              AS ""FGCantOK"",
    PH.""U_O_REJQTY""                 AS ""FGCantScr"",
   
    R1.""U_OPTM_RAN""                 AS ""U_OPTM_RAN"",
    R1.""U_PO""                       AS ""U_PO"",
    R1.""U_PO_Line""                  AS ""U_PO_Line"",
    R1.""Quantity""                   AS ""QuantityRealese"",
    R1.""U_OPTM_SHIPDATE""            AS ""SHIPDATE"",
    T2.""CardCode""                   AS ""CardCode"",
    PH.""CreateDate""                 AS ""CreateDate"",
    PH.""CreateTime""                 AS ""CreateTimeRaw"",
    LPAD(REPLACE(TO_VARCHAR(COALESCE(PH.""CreateTime"", 0)), ',', ''), 4, '0') AS ""CreateTime4"",
    CAST(
      SUBSTR(LPAD(REPLACE(TO_VARCHAR(COALESCE(PH.""CreateTime"", 0)), ',', ''), 4, '0'),1,2) || ':' ||
      SUBSTR(LPAD(REPLACE(TO_VARCHAR(COALESCE(PH.""CreateTime"", 0)), ',', ''), 4, '0'),3,2) || ':00'
      AS TIME
    ) AS ""CreateTime"",
    T2.""DocNum""                     AS ""DocNum"",
    R1.""ItemCode""                   AS ""ItemCode""
  FROM ""@OPTM_PRODORDR"" PH
  INNER JOIN ""ORDR""  T2 ON TO_VARCHAR(T2.""DocNum"") = PH.""U_O_SODOCNUM""
 INNER JOIN ""RDR1"" R1 
  ON R1.""DocEntry"" = T2.""DocEntry""
 AND TO_VARCHAR(R1.""LineNum"") = TO_VARCHAR(PH.""U_O_SOLNNO"")
 AND R1.""ItemCode"" = PH.""U_O_PRODID""
  INNER JOIN ""OITM""  T4 ON T4.""ItemCode"" = R1.""ItemCode""
  WHERE
    -- Cambio release compartido: mostrar WOs aunque la linea de release no este en estatus abierto.
    -- R1.""LineStatus"" = 'O'
    -- AND
    PH.""U_OPTM_SCHEDULED"" = '1'
    AND PH.""U_O_STATUS"" IN ('2','6')
    AND PH.""U_O_PRODID"" IN ({ph})

    -- Cambio release compartido: antes se forzaba a una sola SHIPDATE maxima.
 AND R1.""U_OPTM_SHIPDATE"" = (
      SELECT MAX(R2.""U_OPTM_SHIPDATE"")
      FROM ""RDR1"" R2
      WHERE R2.""DocEntry"" = R1.""DocEntry""
        AND R2.""ItemCode"" = R1.""ItemCode""
        AND TO_VARCHAR(R2.""LineNum"") = TO_VARCHAR(PH.""U_O_SOLNNO"")
)

    AND T2.""CardCode"" = ?
),
sfes AS (
  SELECT ""OPTM_WO"" AS ""WO"", SUM(""OPTM_PASSEDQTY"") AS ""PassedQtySum""
  FROM ""OPTM_SFES_MO""
  GROUP BY ""OPTM_WO""
),
eligibles AS (
  SELECT
    c.*,
    COALESCE(s.""PassedQtySum"", 0) AS ""PassedQtySum"",
    ROW_NUMBER() OVER (
      ORDER BY  c.""CreateDate"" ASC,
                CAST(c.""CreateTime4"" AS INTEGER) ASC,
                COALESCE(TO_INTEGER(NULLIF(TO_VARCHAR(c.""U_PO_Line""), '')), 0) ASC,
                c.""WorkOrderNumeric"" ASC
    ) AS rn
  FROM cte c
  LEFT JOIN sfes s ON s.""WO"" = c.""Work Order""
  WHERE COALESCE(s.""PassedQtySum"", 0) < c.""FGCantPlan""
    AND c.""FGCantOK"" < c.""FGCantPlan""
)
SELECT
  ""Work Order"", ""Número Parte"", ""Descripción"", ""SNP ALTER"", ""SNP"", ""Unid por Pallet"",
  ""FGAlm"", ""FGCantPlan"", ""FGCantOK"", ""FGCantScr"", 
  ""U_OPTM_RAN"", ""U_PO"", ""U_PO_Line"", ""QuantityRealese"",
  TO_VARCHAR(""SHIPDATE"") AS ""SHIPDATE"",
   ""CreateDate"",  ""CreateTime"",
  ""DocNum"", ""PassedQtySum"", rn
FROM eligibles
ORDER BY rn;";

                // The model markers come before the CardCode marker in the SQL, so the models must
                // be added first and the CardCode last.
                var dt = new DataTable();
                using (var cmd = new OdbcCommand(sql, conn))
                {
                    // ⚠️ en ODBC los nombres de parámetro son posicionales;
                    for (int i = 0; i < modelos.Count; i++)
                    {
                        // The @p and @ols names are ignored by ODBC, and only the order in which
                        // the parameters are added decides which "?" each value fills.
                        cmd.Parameters.AddWithValue("@p" + i, modelos[i]);
                    }
                    cmd.Parameters.AddWithValue("@ols", olsCardCode);

                    using (var da = new OdbcDataAdapter(cmd))
                    {
                        da.Fill(dt);
                    }
                }
                // The connection goes back to HanaConnectionManager after the table is filled, and
                // the rows are returned in the rn order set by the query.
                HanaConnectionManager.CloseConnection();
                return dt;
            }
        }
    }
}
