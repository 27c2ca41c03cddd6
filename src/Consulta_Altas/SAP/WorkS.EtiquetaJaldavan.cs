/*
 * Reads and writes SAP HANA over ODBC and a MySQL table to support pallet labels and work-order
 * selection. It builds a fixed-width pallet QR string, looks up the newest RAN for a part, and
 * prints a Mexico box label from the latest Traspaleos row for a RAN. It also records a production
 * quantity in HANA with retries, loads scheduled or native released work orders, and shows a timed
 * releases popup. A progress window lives in shared static fields. MostrarProgresoEtiquetaJaldavan
 * creates it, ActualizarProgresoEtiquetaJaldavan changes it in place, and
 * CerrarProgresoEtiquetaJaldavan disposes it and clears every field.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace BelreVex.Consulta_Altas.SAP
{
    public partial class WorkS
    {
        // ObtenerUltimoRANParaParte: devuelve el último RAN (RDR1."U_OPTM_RAN") de la orden de venta
        // más reciente para el número de parte indicado en SAP HANA.
        public static string ObtenerUltimoRANParaParte(string numeroParte)
        {
            // The using block disposes the connection on every exit path, including the early
            // empty-string return.
            using (var conn = HanaConnectionManager.OpenConnection())
            {
                // If the connection is missing or not open, the method returns an empty string
                // instead of throwing, so callers cannot tell a failed connection from a part with
                // no orders.
                if (conn == null || conn.State != System.Data.ConnectionState.Open) return "";
                // The join to ORDR sorts by the order document date, so TOP 1 picks the RAN from
                // the most recent sales order line for this item code.
                using (var cmd = new System.Data.Odbc.OdbcCommand(@"
            SELECT TOP 1 R1.""U_OPTM_RAN""
            FROM RDR1 R1
            INNER JOIN ORDR T2 ON R1.""DocEntry"" = T2.""DocEntry""
            WHERE R1.""ItemCode"" = ?
            ORDER BY T2.""DocDate"" DESC", conn))
                {
                    // ODBC parameters are positional, so the name "?" is ignored and only the
                    // order of the values matters.
                    cmd.Parameters.AddWithValue("?", numeroParte);
                    // ExecuteScalar returns null when no row matches, and that case becomes an
                    // empty string below. A DBNull RAN also becomes empty, because DBNull.ToString
                    // returns an empty string.
                    object val = cmd.ExecuteScalar();
                    return val == null ? "" : val.ToString();
                }
            }
        }

        // ConstruirQrPrefix: arma el código QR con formato de pallet Jaldavan.
        // Composición: "!CKSTR?"(7) + cliente 10 chars + WO 25 chars + "KM"(10) + "WH"(10)
        //              + fecha 8 chars + "P"+PartNum 24 chars + "Q"+SNP STR 9 chars
        // WO se rellena/trunca a 25 chars. Cliente siempre es "V40131" (10 chars con espacios).
        public static string ConstruirQrPrefix(string numeroParte, int snpUnitsPerPallet, string workOrder = "")
        {
            // The fields are concatenated with no separators, so every field must keep its fixed
            // width for a reader to split the string by position.
            string headerChar = "!CKSTR?";
            string cliente = "V40131".PadRight(10, ' ');        // Cliente en 10 chars
            // A null work order is treated as empty, which becomes 25 spaces after padding.
            string wo = (workOrder ?? "").Trim();
            // Truncation must happen before padding, because PadRight never shortens a string. For
            // example, a 30-character WO keeps its first 25 characters.
            if (wo.Length > 25) wo = wo.Substring(0, 25);       // Truncar a 25 fijos
            wo = wo.PadRight(25, ' ');                          // Relleno a 25 fijos
            string km = "KM".PadRight(10, ' ');                 // KM en 10 chars
            string wh = "WH".PadRight(10, ' ');                 // Warehouse en 10 chars
            // The date comes from the local clock at call time, so labels built just before and
            // after midnight carry different dates.
            string dateString = DateTime.Now.ToString("yyyyMMdd"); // Fecha Planta (tamaño fijo 8)

            // The part number is padded but never truncated, so a part longer than 24 characters
            // lengthens the whole string, and a null part number throws here. Part "ABC" becomes
            // "P" plus "ABC" plus 21 spaces, 25 characters in all.
            string partFmt = "P" + numeroParte.PadRight(24, ' ');
            // The quantity is zero-filled on the left to 9 digits, for example 48 becomes
            // "Q000000048". With a part of at most 24 characters the full string is
            // 7+10+25+10+10+8+25+10 = 105 characters.
            string snpFmt = "Q" + snpUnitsPerPallet.ToString().PadLeft(9, '0');

            // The debug line repeats the exact concatenation that is returned, so console output
            // matches the encoded value.
            Console.WriteLine("DEPURA QR FORMADO: " + headerChar + cliente + wo + km + wh + dateString + partFmt + snpFmt);

            return headerChar + cliente + wo + km + wh + dateString + partFmt + snpFmt;
        }

        /// <summary>
        /// Shows a borderless, always-on-top popup that lists release rows in a styled grid, or
        /// shows a reason text when there are none, and closes it after the given number of
        /// seconds.
        /// </summary>
        private static void MostrarReleasesTemporalEstilo(DataTable dt, string numberPart, string motivo, int segundos = 10)
        {
            // With no open forms there is nothing to marshal to, so the popup is silently skipped.
            if (Application.OpenForms.Count == 0) return;

            // The first open form is used as the UI-thread anchor and as the reference for
            // choosing which screen's working area sizes the popup.
            Form mainForm = Application.OpenForms[0];

            // Invoke runs the builder synchronously on the UI thread. The caller waits until the
            // popup is built and shown, not until it closes.
            mainForm.Invoke((MethodInvoker)(() =>
            {
                // A null table and an empty table are treated the same way and both show the
                // reason text.
                bool hayReleases = dt != null && dt.Rows.Count > 0;

                string titulo = "ZENLANIX";
                string header = hayReleases ? $"Releases de {numberPart}" : motivo;
                // The delay is clamped to at least one second, so 0 or a negative value gives 1000
                // ms and the default 10 gives 10000 ms.
                int duracion = Math.Max(1, segundos) * 1000;

                // Two centered forms are stacked. The white one is 10 pixels larger in each
                // dimension, which leaves a 5-pixel white frame around the dark form in front of
                // it.
                Form bordeFormulario = new Form
                {
                    StartPosition = FormStartPosition.CenterScreen,
                    FormBorderStyle = FormBorderStyle.None,
                    BackColor = System.Drawing.Color.White,
                    TopMost = true
                };
                Form mensajeTemporal = new Form
                {
                    StartPosition = FormStartPosition.CenterScreen,
                    FormBorderStyle = FormBorderStyle.None,
                    BackColor = System.Drawing.Color.FromArgb(60, 60, 60),
                    TopMost = true
                };

                // The working area excludes the taskbar of the screen that holds the main form.
                var areaTrabajo = Screen.FromControl(mainForm).WorkingArea;
                // The grid popup width is the working width minus 80, kept within 1300 to 1680. A
                // 1920-pixel area gives 1680, and a 1366-pixel area gives 1286, which is raised to
                // 1300.
                int width = hayReleases ? Math.Min(1680, Math.Max(1300, areaTrabajo.Width - 80)) : 1100;
                // The height is the working height minus 120, kept within 560 to 700. A 1080-pixel
                // area gives 700, and a 768-pixel area gives 648.
                int height = hayReleases ? Math.Min(700, Math.Max(560, areaTrabajo.Height - 120)) : 300;

                bordeFormulario.Size = new Size(width + 10, height + 10);
                mensajeTemporal.Size = new Size(width, height);

                Panel barraTitulo = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = System.Drawing.Color.SteelBlue };
                Label lblTitulo = new Label
                {
                    Text = titulo,
                    Dock = DockStyle.Fill,
                    ForeColor = System.Drawing.Color.White,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = new System.Drawing.Font("Arial", 16, System.Drawing.FontStyle.Bold)
                };
                barraTitulo.Controls.Add(lblTitulo);

                Label lblHeader = new Label
                {
                    Text = header,
                    Dock = DockStyle.Top,
                    Height = 38,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = new System.Drawing.Font("Arial", 12, System.Drawing.FontStyle.Bold),
                    ForeColor = System.Drawing.Color.White
                };

                Panel contenido = new Panel
                {
                    Dock = DockStyle.Fill,
                    Padding = new Padding(14),
                    BackColor = System.Drawing.Color.FromArgb(60, 60, 60)
                };

                if (hayReleases)
                {
                    var ctx = new ReleasesGridContext();
                    // The grid binds to a copy, so adding the Progreso column never changes the
                    // caller's table.
                    var dtDisplay = dt.Copy();
                    if (!dtDisplay.Columns.Contains("Progreso")) dtDisplay.Columns.Add("Progreso", typeof(string));
                    // This list of column names is stored on the context next to the grid. The
                    // grid's DataBindingComplete event is routed to that same context object
                    // below.
                    ctx.desiredOrder = new[]
                    {
                        "Modelo Estacion","PO","PO_Line","Número Parte","QuantityRealese","SHIPDATE",
                        "SNP","UnidPorPallet","RAN","Cajas Release","Cajas Capturadas","Cajas Restantes","Progreso","BIN","Stock BIN","Material Requerido","Faltante BIN","Estado","Detalle"
                    };

                    // The columns are generated automatically from the copied table, and Fill
                    // sizing spreads them across the popup width, so only a vertical scrollbar is
                    // enabled.
                    ctx.grid = new DataGridView
                    {
                        Dock = DockStyle.Fill,
                        DataSource = dtDisplay,
                        ReadOnly = true,
                        AllowUserToAddRows = false,
                        AllowUserToDeleteRows = false,
                        RowHeadersVisible = false,
                        AutoGenerateColumns = true,
                        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                        ScrollBars = ScrollBars.Vertical,
                        EnableHeadersVisualStyles = false,
                        BackgroundColor = System.Drawing.Color.FromArgb(50, 50, 50),
                        BorderStyle = BorderStyle.None,
                        CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                        GridColor = System.Drawing.Color.FromArgb(80, 80, 80)
                    };
                    // Header visual styles are disabled above, which makes these header colors
                    // take effect instead of the system theme.
                    ctx.grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
                    ctx.grid.ColumnHeadersDefaultCellStyle.BackColor = System.Drawing.Color.SteelBlue;
                    ctx.grid.ColumnHeadersDefaultCellStyle.ForeColor = System.Drawing.Color.White;
                    ctx.grid.ColumnHeadersDefaultCellStyle.Font = new System.Drawing.Font("Segoe UI", 10, FontStyle.Bold);
                    ctx.grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
                    ctx.grid.ColumnHeadersHeight = 36;

                    ctx.grid.DefaultCellStyle.BackColor = System.Drawing.Color.FromArgb(36, 36, 36);
                    ctx.grid.DefaultCellStyle.ForeColor = System.Drawing.Color.WhiteSmoke;
                    ctx.grid.DefaultCellStyle.SelectionBackColor = System.Drawing.Color.FromArgb(70, 130, 180);
                    ctx.grid.DefaultCellStyle.SelectionForeColor = System.Drawing.Color.White;
                    ctx.grid.DefaultCellStyle.Font = new System.Drawing.Font("Segoe UI", 10);
                    ctx.grid.DefaultCellStyle.Padding = new Padding(6);
                    ctx.grid.DefaultCellStyle.WrapMode = DataGridViewTriState.False;
                    ctx.grid.AlternatingRowsDefaultCellStyle.BackColor = System.Drawing.Color.FromArgb(46, 46, 46);
                    ctx.grid.RowTemplate.Height = 30;
                    // The handler is attached to the context, so any per-binding column handling
                    // has access to both the grid and the stored order.
                    ctx.grid.DataBindingComplete += ctx.OnDataBindingComplete;

                    contenido.Controls.Add(ctx.grid);
                }
                else
                {
                    // An empty or whitespace reason falls back to a fixed text about releases
                    // being full or lacking stock.
                    Label lblInfo = new Label
                    {
                        Dock = DockStyle.Fill,
                        TextAlign = ContentAlignment.MiddleCenter,
                        Font = new System.Drawing.Font("Arial", 14, System.Drawing.FontStyle.Bold),
                        ForeColor = System.Drawing.Color.White,
                        Text = string.IsNullOrWhiteSpace(motivo) ? "No hay releases disponibles: ya llenos o sin stock suficiente." : motivo
                    };
                    contenido.Controls.Add(lblInfo);
                }

                // Docked controls lay out from the last added to the first. The title bar, added
                // last, therefore takes the top edge, the header sits under it, and the content
                // fills the remaining space.
                mensajeTemporal.Controls.Add(contenido);
                mensajeTemporal.Controls.Add(lblHeader);
                mensajeTemporal.Controls.Add(barraTitulo);

                // The frame is shown first and then made the owner, so the dark message form stays
                // above its white frame.
                bordeFormulario.Show();
                mensajeTemporal.Owner = bordeFormulario;

                // This is the Windows Forms timer, so Tick runs on the UI thread and can close the
                // forms directly.
                Timer temporizador = new Timer { Interval = duracion };
                temporizador.Tick += (s, i) =>
                {
                    // The timer is stopped first so Tick cannot fire again while the forms are
                    // being disposed.
                    temporizador.Stop();

                    // Each close is wrapped on its own so a failure on one form still lets the
                    // frame and the timer be released.
                    try { mensajeTemporal.Close(); mensajeTemporal.Dispose(); } catch { }
                    try { bordeFormulario.Close(); bordeFormulario.Dispose(); } catch { }
                    try { temporizador.Dispose(); } catch { }
                };

                // The timer starts only after the message form is shown, so the full duration
                // counts from the moment it is visible.
                mensajeTemporal.Show();
                temporizador.Start();
                mensajeTemporal.BringToFront();
                bordeFormulario.BringToFront();
                mensajeTemporal.Activate();
            }));
        }


        /// <summary>
        /// Prints a Mexico release label from the newest Traspaleos row whose ran matches
        /// ranActual. master selects between two print calls.
        /// </summary>
        public static void ImprimirCajaMexico(string ranActual, string clin = "", int master = 0)
        {
            // Both print branches use this fixed printer name and check it before sending
            // anything.
            string printerName = "PRINTERWO"; // impresora por defecto

            Console.WriteLine("IMPRIMIENDO ETIQUETA MÉXICO");

            try
            {
                using (var conn = Conexion.ObtenerConexion())
                {
                    // The connection is opened explicitly, and the using block disposes it when
                    // printing finishes or fails.
                    conn.Open();

                    // Ordering by id descending with LIMIT 1 takes the most recently inserted row
                    // for the RAN when several share it.
                    string query = @"
    SELECT numero_parte, descripcion, cantidad, snppallet, usuario, fecha, hora, serial_number, ran, qr_code
    FROM Traspaleos
    WHERE ran = @ran
    ORDER BY id DESC
    LIMIT 1;";

                    using (MySqlCommand cmd = new MySqlCommand(query, conn))
                    {
                        // ⚡ solo filtrar por el último RAN insertado
                        cmd.Parameters.AddWithValue("@ran", ranActual);

                        using (MySqlDataReader reader = cmd.ExecuteReader())
                        {
                            // When no row matches, nothing is printed and no message is shown.
                            if (reader.Read())
                            {
                                string partNumber = reader["numero_parte"].ToString();
                                string description = reader["descripcion"].ToString();
                                string user = reader["usuario"].ToString();
                                string qtySAP = reader["cantidad"].ToString();
                                // Only snppallet is checked for DBNull. The other columns are
                                // converted with ToString, which gives an empty string for DBNull.
                                string snp = reader["snppallet"] == DBNull.Value ? "" : reader["snppallet"].ToString();
                                string serialNumber = reader["serial_number"].ToString();
                                string ran = reader["ran"].ToString();
                                string qrCode = reader["qr_code"].ToString();

                                // The lot code prefixes the serial, so serial 123 gives "MEX-123".
                                string lotCode = "MEX-" + serialNumber;
                                // The import key is the current local date as yyyyMMdd.
                                string ImportKey = DateTime.Now.ToString("yyyyMMdd");
                                if (master== 1)
                                {
                                    // The pallet quantity falls back in order: the row's snppallet
                                    // if not blank, else Program.snppallet if above zero, else the
                                    // row quantity. For example, an empty snppallet, a
                                    // Program.snppallet of 0 and a cantidad of "40" give "40".
                                    string varableEn = !string.IsNullOrWhiteSpace(snp) ? snp : (Program.snppallet > 0 ? Program.snppallet.ToString() : qtySAP);
                                    if (LabelPrinter.CheckPrinter(printerName))
                                    {
                                        // The master path passes flag 1 with the quantity parsed
                                        // from the fallback value. If the text does not parse as
                                        // an int, Program.snppallet is passed instead. The same
                                        // quantity text fills both quantity arguments.
                                        LabelPrinter.PrintLabelCutomerRealese(
                                printerName,
                                "RELEASE-MEXICO",
                                description,
                                partNumber,
                                DateTime.Now.ToString(),
                                user,
                                lotCode,
                                qtySAP,
                                qtySAP,
                                ran,
                                "",
                                "",
                                serialNumber,
                                qrCode, ImportKey, clin, 1,
                                int.TryParse(varableEn, out int sn) ? sn : Program.snppallet

                                );
                                    }
                                    else
                                    {
                                        // A printer that fails the check only produces a message.
                                        // The row is still read and nothing is retried.
                                        MostrarMensajeTemporal("❌ La impresora no está lista o no está disponible.", 2);
                                    }
 
                                }
                                else
                                {
                                    // 🔹 Enviar a impresión directamente

                                    if (LabelPrinter.CheckPrinter(printerName))
                                    {
                                        // The non-master path uses the same arguments except for
                                        // the final flag and quantity, which are both 0.
                                        LabelPrinter.PrintLabelCutomerRealese(
                                    printerName,
                                    "RELEASE-MEXICO",
                                    description,
                                    partNumber,
                                    DateTime.Now.ToString(),
                                    user,
                                    lotCode,
                                    qtySAP,
                                    qtySAP,
                                    ran,
                                    "",
                                    "",
                                    serialNumber,
                                    qrCode, ImportKey, clin, 0, 0
                                    
                                    );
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
        
                // Any failure in connecting, reading or printing ends here, is written to the
                // console and shown as a short message, and is not rethrown.
                Console.WriteLine("❌ Error en ImprimirCajaMexico: " + ex.Message);
                MostrarMensajeTemporal("❌ Error al imprimir la Caja México.", 2);
            }
        }

        /// <summary>
        /// Inserts one production movement for a work order into OPTM_SFES_MO inside a transaction
        /// and returns true on success. It makes up to three attempts before returning false.
        /// </summary>
        private static bool insertHannaData(int RefEntryHanna, string workOrder, string numeroParte, string snp, string loteWO, string operacion)
        {
            // In no-backflush mode HANA is never touched and true is returned, so callers proceed
            // as if the insert succeeded.
            if (Program.ModoSinBackflushActivo())
            {
                Console.WriteLine($"Modo sin backflush activo: se omite INSERT en SAP HANA para WO {workOrder}.");
                return true;
            }

            int maxRetries = 3;
            int attempt = 0;

            // Each pass opens a fresh connection. A failed connection moves straight to the next
            // attempt with no delay; only insert errors wait two seconds.
            while (attempt < maxRetries)
            {
                attempt++;
                Console.WriteLine($"🔄 Intento {attempt} de {maxRetries} para insertar en SAP HANA...");
                Console.WriteLine($"INSERTHANNA ANTES DE hana conecction:");
                var hanaConn = HanaConnectionManager.OpenConnection();
                // A connection failure happens before the try block, so the finally close below
                // does not run for that attempt.
                if (hanaConn == null || hanaConn.State != ConnectionState.Open)
                {
                    Console.WriteLine("❌ No se pudo establecer la conexión con SAP HANA.");

                    // Si llega al último intento y no se pudo conectar, mostramos error final
                    if (attempt == maxRetries)
                    {
                        MostrarMensajeTemporal("❌ No se pudo establecer la conexión con SAP HANA después de varios intentos.", 2);
                        return false;
                    }

                    // Si aún quedan intentos, continuar al siguiente
                    continue;
                }

                // Date and time are captured once per attempt, so the start and end columns get
                // identical values.
                DateTime now = DateTime.Now;
                string formattedDate = now.ToString("yyyy-MM-dd");
                string formattedTime = now.ToString("HH:mm:ss");

                // The transaction wraps a single insert, so a failure rolls back before the next
                // attempt and no partial row is left.
                OdbcTransaction transaction = hanaConn.BeginTransaction();

                try
                {
                    string query = @"
                INSERT INTO ""OPTM_SFES_MO""        REJQTY
                (""DocEntry"", ""OPTM_WO"", ""OPTM_FROM_OPR"", ""OPTM_TO_OPR"", 
                ""OPTM_PRODQTY"", ""OPTM_INSPCTQTY"", ""OPTM_PASSEDQTY"", ""OPTM_REJCTDQTY"", 
                ""OPTM_START_DATE"", ""OPTM_START_TIME"", ""OPTM_END_DATE"", ""OPTM_END_TIME"", 
                ""OPTM_REMRKS"", ""OPTM_CREATE_DATETIME"", ""OPTM_CREATED_BY"", 
                ""OPTM_SYNC_STATUS"", ""OPTM_REF_ENTRY"", ""OPTM_ERROR"",""OPTM_TASKREMARK"") 
                VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";

                    using (OdbcCommand command = new OdbcCommand(query, hanaConn))
                    {
                        command.Transaction = transaction;

                        // The 19 positional parameters must stay in the same order as the 19
                        // columns in the list. Moving one line shifts every later value into the
                        // wrong column.
                        command.Parameters.AddWithValue("?", RefEntryHanna);// DocEntry
                        command.Parameters.AddWithValue("?", workOrder);    // OPTM_WO
                        command.Parameters.AddWithValue("?", operacion);    // OPTM_FROM_OPR
                        command.Parameters.AddWithValue("?", operacion);    // OPTM_TO_OPR
                        // snp fills the produced quantity, the passed quantity and the remarks
                        // column, while inspected and rejected are fixed at zero.
                        command.Parameters.AddWithValue("?", snp);          // OPTM_PRODQTY
                        command.Parameters.AddWithValue("?", 0);            // OPTM_INSPCTQTY
                        command.Parameters.AddWithValue("?", snp);          // OPTM_PASSEDQTY
                        command.Parameters.AddWithValue("?", 0);            // OPTM_REJCTDQTY
                        command.Parameters.AddWithValue("?", formattedDate);              // OPTM_START_DATE
                        command.Parameters.AddWithValue("?", formattedTime);              // OPTM_START_TIME
                        command.Parameters.AddWithValue("?", formattedDate);              // OPTM_END_DATE
                        command.Parameters.AddWithValue("?", formattedTime);              // OPTM_END_TIME
                        command.Parameters.AddWithValue("?", snp);            // OPTM_REMRKS
                        command.Parameters.AddWithValue("?", "");             // OPTM_CREATE_DATETIME (se deja vacío)
                        command.Parameters.AddWithValue("?", "manager");                // OPTM_CREATED_BY
                        command.Parameters.AddWithValue("?", 0);                 // OPTM_SYNC_STATUS
                        command.Parameters.AddWithValue("?", 0);                    // OPTM_REF_ENTRY
                        command.Parameters.AddWithValue("?", "");                    // OPTM_ERROR
                        // The last placeholder, OPTM_TASKREMARK, receives Program.nombre.
                        command.Parameters.AddWithValue("?", Program.nombre);         

                        command.ExecuteNonQuery();
                    }

                    transaction.Commit();
                    Console.WriteLine("✅ Registro insertado correctamente en SAP HANA.");
                    return true; // éxito 
                }
                catch (Exception ex)
                {
                    // The rollback runs before the retry check, so even the final failed attempt
                    // leaves nothing committed.
                    transaction.Rollback();
                    Console.WriteLine($"❌ Error en intento {attempt}: {ex.Message}");

                    if (attempt == maxRetries)
                    {
                        MostrarMensajeTemporal("❌ No se pudo insertar el registro en SAP HANA después de 3 intentos.", 7);
                        return false; // fallo definitivo
                    }

                    // Esperamos un pequeño tiempo antes de reintentar
                    System.Threading.Thread.Sleep(2000); //2 seg de delay en intentos fallidos
                }
                finally
                {
                    // finally also runs on the success and final-failure returns, so the manager
                    // closes the connection after every attempt that reached the insert.
                    HanaConnectionManager.CloseConnection();
                }
            }

            return false;
        }



        /// <summary>
        /// Muestra una ventana circular de progreso estilo marca de agua para Etiqueta Jaldavan.
        /// Se mantiene abierta mientras se valida/arma la etiqueta 4×6 y se cierra desde el caller.
        /// </summary>
        public static void MostrarProgresoEtiquetaJaldavan(int porcentaje, string mensaje)
        {
            // Every exception while building the window is written to the console and swallowed,
            // so a failed progress display never stops the caller.
            try
            {
                // Without an open form there is no UI thread to use, and the method returns
                // without showing anything.
                Form mainForm = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
                if (mainForm == null) return;

                Action create = () =>
                {
                    // Any earlier window is closed and its fields are cleared first, so only one
                    // progress window exists at a time.
                    CerrarProgresoEtiquetaJaldavan();
                    // The percentage is clamped to 0 to 100, so 130 shows as 100 and -5 as 0.
                    int pct = Math.Max(0, Math.Min(100, porcentaje));

                    _etiquetaJaldavanLoadingForm = new Form
                    {
                        FormBorderStyle = FormBorderStyle.None,
                        BackColor = System.Drawing.Color.FromArgb(20, 20, 28),
                        StartPosition = FormStartPosition.CenterScreen,
                        TopMost = true,
                        Size = new Size(460, 350),
                        ShowInTaskbar = false,
                        Tag = "FS_NO_THEME"
                    };

                    // Bordes redondeados de la ventana circular.
                    _etiquetaJaldavanLoadingForm.Region = Region.FromHrgn(CreateRoundRectRgn(0, 0, 460, 350, 20, 20));

                    Label lblTitulo = new Label
                    {
                        Text = "Etiqueta Jaldavan",
                        AutoSize = false,
                        Size = new Size(420, 28),
                        Location = new Point(20, 18),
                        ForeColor = System.Drawing.Color.White,
                        BackColor = System.Drawing.Color.Transparent,
                        Font = new System.Drawing.Font("Segoe UI Semibold", 15f),
                        TextAlign = ContentAlignment.MiddleCenter,
                        Tag = "FS_NO_THEME"
                    };

                    // Each control is centered with (460 - width) / 2, so the 130-pixel logo
                    // starts at x = 165.
                    PictureBox logoJaldavan = new PictureBox
                    {
                        Size = new Size(130, 92),
                        Location = new Point((460 - 130) / 2, 50),
                        SizeMode = PictureBoxSizeMode.Zoom,
                        Image = BelreVex.Properties.Resources.lo,
                        BackColor = System.Drawing.Color.Transparent,
                        Tag = "FS_NO_THEME"
                    };


                    // The circle spans y 142 to 246 with its center at 194. The 32-pixel
                    // percentage label at y = 178 is also centered at 194, so the number sits
                    // inside the ring.
                    CircleProgressPanel circle = new CircleProgressPanel
                    {
                        Size = new Size(104, 104),
                        Location = new Point((460 - 104) / 2, 142),
                        BackColor = System.Drawing.Color.Transparent,
                        Progress = pct / 100.0,
                        ArcColor = System.Drawing.Color.FromArgb(0, 200, 120),
                        Tag = "FS_NO_THEME"
                    };
                    // The circle and the two labels are kept in static fields so
                    // ActualizarProgresoEtiquetaJaldavan can change them later without rebuilding
                    // the window.
                    _etiquetaJaldavanCircle = circle;

                    _etiquetaJaldavanPctLabel = new Label
                    {
                        Text = $"{pct}%",
                        AutoSize = false,
                        Size = new Size(84, 32),
                        Location = new Point((460 - 84) / 2, 178),
                        ForeColor = System.Drawing.Color.FromArgb(0, 220, 120),
                        BackColor = System.Drawing.Color.Transparent,
                        Font = new System.Drawing.Font("Segoe UI Bold", 15f),
                        TextAlign = ContentAlignment.MiddleCenter,
                        Tag = "FS_NO_THEME"
                    };

                    // A null message falls back to the same default text that the update method
                    // uses.
                    _etiquetaJaldavanMessageLabel = new Label
                    {
                        Text = mensaje ?? "Procesando etiqueta...",
                        AutoSize = false,
                        Size = new Size(390, 42),
                        Location = new Point((460 - 390) / 2, 260),
                        ForeColor = System.Drawing.Color.FromArgb(210, 215, 225),
                        BackColor = System.Drawing.Color.Transparent,
                        Font = new System.Drawing.Font("Segoe UI Semibold", 11f),
                        TextAlign = ContentAlignment.MiddleCenter,
                        Tag = "FS_NO_THEME"
                    };

                    Label lblNota = new Label
                    {
                        Text = "La etiqueta 4×6 se imprimirá al terminar la validación",
                        AutoSize = false,
                        Size = new Size(390, 22),
                        Location = new Point((460 - 390) / 2, 307),
                        ForeColor = System.Drawing.Color.FromArgb(130, 140, 155),
                        BackColor = System.Drawing.Color.Transparent,
                        Font = new System.Drawing.Font("Segoe UI", 9f, FontStyle.Regular),
                        TextAlign = ContentAlignment.MiddleCenter,
                        Tag = "FS_NO_THEME"
                    };

                    _etiquetaJaldavanLoadingForm.Controls.Add(lblTitulo);
                    _etiquetaJaldavanLoadingForm.Controls.Add(logoJaldavan);
                    _etiquetaJaldavanLoadingForm.Controls.Add(circle);
                    _etiquetaJaldavanLoadingForm.Controls.Add(_etiquetaJaldavanPctLabel);
                    _etiquetaJaldavanLoadingForm.Controls.Add(_etiquetaJaldavanMessageLabel);
                    _etiquetaJaldavanLoadingForm.Controls.Add(lblNota);
                    // The percentage label overlaps the circle and was added after it. Bringing it
                    // to the front keeps it drawn above the ring.
                    _etiquetaJaldavanPctLabel.BringToFront();

                    // Refresh and DoEvents paint the window at once, so it appears even if the
                    // caller keeps the UI thread busy right after this returns.
                    _etiquetaJaldavanLoadingForm.Show();
                    _etiquetaJaldavanLoadingForm.Refresh();
                    Application.DoEvents();
                };

                // Calls from a worker thread are marshalled with a synchronous Invoke, so the
                // fields are set by the time this method returns.
                if (mainForm.InvokeRequired) mainForm.Invoke(create);
                else create();
            }
            catch (Exception ex)
            {
                Console.WriteLine("[MostrarProgresoEtiquetaJaldavan] " + ex.Message);
            }
        }

        /// <summary>
        /// Changes the circle, percentage and message of the open progress window in place. It does
        /// not marshal to the UI thread, so it must be called from the thread that created the
        /// window.
        /// </summary>
        public static void ActualizarProgresoEtiquetaJaldavan(int porcentaje, string mensaje)
        {
            // The value is clamped the same way as at creation, so 75 draws three quarters of the
            // arc and shows "75%".
            int pct = Math.Max(0, Math.Min(100, porcentaje));

            // Each control is checked for null and disposal, so calling this before the window
            // exists or after it closes does nothing.
            if (_etiquetaJaldavanCircle != null && !_etiquetaJaldavanCircle.IsDisposed)
            {
                if (_etiquetaJaldavanCircle is CircleProgressPanel customCircle)
                {
                    customCircle.Progress = pct / 100.0;
                    // Setting Progress is followed by Invalidate so the ring repaints with the new
                    // value.
                    customCircle.Invalidate();
                }
            }

            if (_etiquetaJaldavanPctLabel != null && !_etiquetaJaldavanPctLabel.IsDisposed)
                _etiquetaJaldavanPctLabel.Text = pct + "%";

            if (_etiquetaJaldavanMessageLabel != null && !_etiquetaJaldavanMessageLabel.IsDisposed)
                _etiquetaJaldavanMessageLabel.Text = mensaje ?? "Procesando etiqueta...";

            // Refresh and DoEvents push the new values to the screen while the caller keeps
            // running on the UI thread.
            if (_etiquetaJaldavanLoadingForm != null && !_etiquetaJaldavanLoadingForm.IsDisposed)
            {
                _etiquetaJaldavanLoadingForm.Refresh();
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Closes and disposes the progress window if it is still open. It also runs at the start
        /// of every new MostrarProgresoEtiquetaJaldavan call.
        /// </summary>
        public static void CerrarProgresoEtiquetaJaldavan()
        {
            try
            {
                if (_etiquetaJaldavanLoadingForm != null && !_etiquetaJaldavanLoadingForm.IsDisposed)
                {
                    _etiquetaJaldavanLoadingForm.Close();
                    _etiquetaJaldavanLoadingForm.Dispose();
                }
            }
            catch { }
            finally
            {
                // Every field is nulled even when closing threw. That turns later update calls
                // into no-ops and lets the next show start from a clean state.
                _etiquetaJaldavanLoadingForm = null;
                _etiquetaJaldavanCircle = null;
                _etiquetaJaldavanPctLabel = null;
                _etiquetaJaldavanMessageLabel = null;
            }
        }

        /// <summary>
        /// Returns scheduled production orders from the last six months, optionally limited to some
        /// part numbers. It returns null when the connection or the query fails.
        /// </summary>
        public static DataTable ObtenerWorkOrdersProgramadas(IEnumerable<string> numerosParte = null)
        {
            DataTable dt = new DataTable();

            // Normalizar lista: solo strings no vacíos y sin espacios extremos.
            List<string> filtros = (numerosParte ?? Enumerable.Empty<string>())
                .Where(part => !string.IsNullOrWhiteSpace(part))
                .Select(part => part.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            using (var conn = HanaConnectionManager.OpenConnection())
            {
                try
                {
                    // A failed connection returns null here, while the native work-order loader
                    // below returns an empty table in the same case.
                    if (conn == null || conn.State != ConnectionState.Open)
                    {
                        MostrarMensajeTemporal("❌ No se pudo conectar con SAP HANA.", 3);
                        return null;
                    }

                    StringBuilder queryBuilder = new StringBuilder();
                    // Rows need the scheduled flag '1', a sales order found through the document
                    // number stored as text, and a line whose item equals the produced item.
                    // DISTINCT collapses the repeats caused when several such lines join.
                    queryBuilder.Append(@"SELECT DISTINCT
                                           PH.""U_O_ORDRNO"" AS ""WorkOrder"",
                                           PH.""U_O_PRODID"" AS ""NumeroParte"",
                                           PH.""U_O_PRODDESC"" AS ""Descripción"",
                                           T2.""CardCode"" AS ""CardCode""
                                         FROM ""@OPTM_PRODORDR"" PH
                                         INNER JOIN ""ORDR"" T2 ON TO_VARCHAR(T2.""DocNum"") = PH.""U_O_SODOCNUM""
                                         INNER JOIN ""RDR1"" R1 ON R1.""DocEntry"" = T2.""DocEntry""
                                         INNER JOIN ""OITM"" T4 ON T4.""ItemCode"" = R1.""ItemCode""
                                         WHERE PH.""U_OPTM_SCHEDULED"" = '1'
                                         AND R1.""ItemCode"" = PH.""U_O_PRODID""
                                         AND PH.""CreateDate"" >= ADD_MONTHS(CURRENT_DATE, -6) ");

                    // 🔹 Si se especifican números de parte, filtramos dinámicamente
                    if (filtros.Count > 0)
                    {
                        // This block runs only when filters remain after cleanup, so a null or
                        // all-blank input returns every scheduled order in the window.
                        queryBuilder.Append(@"AND PH.""U_O_PRODID"" IN (");
                        // One placeholder is emitted per filter, so three part numbers give
                        // "?,?,?".
                        queryBuilder.Append(string.Join(",", Enumerable.Repeat("?", filtros.Count)));
                        queryBuilder.Append(") ");
                    }

                    queryBuilder.Append("ORDER BY PH.\"U_O_ORDRNO\" ASC;");

                    using (OdbcCommand command = new OdbcCommand(queryBuilder.ToString(), conn))
                    {
                        // 🔹 Agregamos parámetros de forma segura
                        foreach (string filtro in filtros)
                            command.Parameters.AddWithValue("?", filtro);

                        using (OdbcDataAdapter adapter = new OdbcDataAdapter(command))
                        {
                            adapter.Fill(dt);
                        }
                    }

                    return dt;
                }
                catch (Exception ex)
                {
                    // Query errors show a blocking message box and return null, so callers have to
                    // handle both null cases.
                    MessageBox.Show("❌ Error al cargar Work Orders: " + ex.Message, "Error",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return null;
                }
                finally
                {
                    // The finally close runs before either return takes effect, and the using
                    // block also disposes the same connection.
                    HanaConnectionManager.CloseConnection();
                }
            }
        }

        // Carga únicamente las WO nativas liberadas de New Backflush.
        // Se usan las mismas columnas que ObtenerWorkOrdersProgramadas() para no tocar
        // el resto del flujo que ya consume la tabla de WO de Jaldavan.
        public static DataTable ObtenerWorkOrdersNativasNewBackflushConPo()
        {
            DataTable dt = new DataTable();

            using (var conn = HanaConnectionManager.OpenConnection())
            {
                try
                {
                    if (conn == null || conn.State != ConnectionState.Open)
                    {
                        MostrarMensajeTemporal("❌ No se pudo conectar con SAP HANA.", 3);
                        // A connection failure returns an empty table with no columns after
                        // showing a message.
                        return dt;
                    }

                    // Each row is kept when status is 'R', U_BOM_VERCODE is 1, and completed plus
                    // rejected is below planned. With 100 planned, 60 completed and 5 rejected, 65
                    // is below 100 and the order is listed. DocNum 1234 is shown as "WO1234".
                    string sql = @"
SELECT
  'WO' || TO_VARCHAR(W.""DocNum"") AS ""WorkOrder"",
  W.""ItemCode"" AS ""NumeroParte"",
  COALESCE(W.""ProdName"", I.""ItemName"", W.""ItemCode"") AS ""Descripción"",
  COALESCE(O.""CardCode"", '') AS ""CardCode""
FROM ""OWOR"" W
INNER JOIN ""OITM"" I ON I.""ItemCode"" = W.""ItemCode""
LEFT JOIN ""ORDR"" O ON O.""DocEntry"" = W.""OriginAbs""
WHERE W.""Status"" = 'R'
  AND W.""U_BOM_VERCODE"" = 1
  AND COALESCE(W.""CmpltQty"", 0) + COALESCE(W.""RjctQty"", 0) < W.""PlannedQty""
  AND NULLIF(TRIM(TO_VARCHAR(W.""U_PO"")), '') IS NOT NULL
  AND NULLIF(TRIM(TO_VARCHAR(W.""U_PO_LINE"")), '') IS NOT NULL
ORDER BY W.""DocNum"" ASC;";

                    using (var command = new OdbcCommand(sql, conn))
                    using (var adapter = new OdbcDataAdapter(command))
                    {
                        adapter.Fill(dt);
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and shown but not rethrown, and the partly filled or empty
                    // table is still returned after the finally block.
                    Console.WriteLine("❌ Error al cargar WO nativas NEWBACKFLUSH: " + ex.Message);
                    MostrarMensajeTemporal("❌ No se pudieron cargar las WO nativas NEWBACKFLUSH.", 3);
                }
                finally
                {
                    HanaConnectionManager.CloseConnection();
                }
            }

            return dt;
        }

    }
}
