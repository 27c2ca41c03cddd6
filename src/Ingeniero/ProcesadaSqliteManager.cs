/*
 * A Windows Forms window for browsing, filtering, editing and deleting rows of the Procesada table
 * in the local SQLite database at Program.dbPath. Rows are read into a DataTable when the form is
 * first shown or on reload, bound to the grid through a BindingSource, and filtered in memory as
 * the search text changes. Saving collects the edited rows, validates each one and writes them
 * with parameterized UPDATEs inside one transaction. Deleting removes the selected Ids inside one
 * transaction and then reloads. Each operation opens its own connection, and failures are shown in
 * the status label and written to the event log.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace BelreVex.Ingeniero
{
    public sealed class ProcesadaSqliteManager : Form
    {
        private readonly DataGridView grid = new DataGridView();
        private readonly TextBox search = new TextBox();
        private readonly Label status = new Label();
        /// <summary>
        /// Sits between the DataTable and the grid so that its Filter can hide rows in memory
        /// without querying the database again.
        /// </summary>
        private readonly BindingSource source = new BindingSource();
        /// <summary>
        /// Stays null until the first successful load, and ApplyFilter and SaveChanges return early
        /// until then. Each load replaces it with a new table, so any unsaved edits are dropped on
        /// reload.
        /// </summary>
        private DataTable table;

        public ProcesadaSqliteManager()
        {
            Text = "Gestor SQLite - Procesada";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(1320, 760);
            MinimumSize = new Size(980, 600);
            BackColor = Color.FromArgb(11, 35, 64);
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 10);

            Panel header = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = Color.FromArgb(18, 49, 82), Padding = new Padding(18, 12, 18, 8) };
            header.Controls.Add(new Label
            {
                Text = "Gestor local · tabla Procesada",
                Font = new Font("Segoe UI Semibold", 18, FontStyle.Bold),
                ForeColor = Color.White,
                Location = new Point(18, 10),
                Size = new Size(430, 32)
            });
            header.Controls.Add(new Label
            {
                Text = "Base: " + Program.dbPath,
                ForeColor = Color.FromArgb(180, 210, 230),
                Location = new Point(20, 48),
                Size = new Size(850, 24),
                AutoEllipsis = true
            });

            FlowLayoutPanel toolbar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 55,
                BackColor = Color.FromArgb(14, 42, 72),
                Padding = new Padding(12, 10, 12, 7),
                WrapContents = false
            };
            search.Width = 310;
            search.Font = new Font("Segoe UI", 11);
            // Runs on every keystroke, so the filter always matches the current text.
            search.TextChanged += (s, e) => ApplyFilter();
            toolbar.Controls.Add(new Label { Text = "Buscar:", AutoSize = true, ForeColor = Color.White, Padding = new Padding(0, 7, 4, 0) });
            toolbar.Controls.Add(search);
            toolbar.Controls.Add(CreateButton("Recargar", Color.SteelBlue, (s, e) => LoadRows()));
            toolbar.Controls.Add(CreateButton("Guardar cambios", Color.FromArgb(0, 190, 220), (s, e) => SaveChanges()));
            toolbar.Controls.Add(CreateButton("Eliminar seleccionados", Color.FromArgb(190, 55, 55), (s, e) => DeleteSelected()));

            ConfigureGrid();
            status.Dock = DockStyle.Bottom;
            status.Height = 34;
            status.Padding = new Padding(12, 7, 12, 0);
            status.BackColor = Color.FromArgb(18, 49, 82);
            status.ForeColor = Color.FromArgb(210, 226, 238);

            // The grid is added first and so is docked last, which lets its Fill take whatever
            // space the header, toolbar and status bar leave.
            Controls.Add(grid);
            Controls.Add(status);
            Controls.Add(toolbar);
            Controls.Add(header);

            // Loads when the form is first displayed, so a load error appears in the visible
            // status label. Recargar repeats the same load.
            Shown += (s, e) => LoadRows();
            FormClosed += (s, e) => Services.SystemEventLogService.Info("SQLITE", nameof(ProcesadaSqliteManager), "FORM_CLOSED", "Gestor de Procesada cerrado");
            Services.SystemEventLogService.Info("SQLITE", nameof(ProcesadaSqliteManager), "FORM_OPEN", "Gestor de Procesada abierto");
        }

        private void ConfigureGrid()
        {
            grid.Dock = DockStyle.Fill;
            grid.BackgroundColor = Color.FromArgb(25, 29, 35);
            grid.BorderStyle = BorderStyle.None;
            grid.AutoGenerateColumns = true;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.MultiSelect = true;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.RowHeadersVisible = false;
            grid.DefaultCellStyle.BackColor = Color.White;
            grid.DefaultCellStyle.ForeColor = Color.Black;
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(232, 240, 246);
            grid.AlternatingRowsDefaultCellStyle.ForeColor = Color.Black;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(0, 122, 153);
            grid.DefaultCellStyle.SelectionForeColor = Color.White;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(18, 49, 82);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            grid.EnableHeadersVisualStyles = false;
            // Stops the grid's default exception dialog when a cell value can't be stored in its
            // typed column, such as text typed into an integer column, and reports the problem in
            // the status bar.
            grid.DataError += (s, e) =>
            {
                e.ThrowException = false;
                status.Text = "Valor inválido: " + e.Exception.Message;
            };
            grid.DataBindingComplete += (s, e) =>
            {
                if (grid.Columns.Contains("Id")) grid.Columns["Id"].ReadOnly = true;
                if (grid.Columns.Contains("Id")) grid.Columns["Id"].FillWeight = 45;
                if (grid.Columns.Contains("NoLugarEnCaja")) grid.Columns["NoLugarEnCaja"].FillWeight = 70;
            };
        }

        private void LoadRows()
        {
            try
            {
                // The column list matches the UPDATE statement and AddParameters. Rows are sorted
                // newest Id first.
                string sql = "SELECT Id, IdInsertado, NumParte, Fecha, Hora, WorkOrder, NoLugarEnCaja, Area, Estacion, Parametro FROM Procesada ORDER BY Id DESC;";
                using (System.Data.SQLite.SQLiteConnection connection = OpenConnection())
                using (System.Data.SQLite.SQLiteDataAdapter adapter = new System.Data.SQLite.SQLiteDataAdapter(sql, connection))
                {
                    table = new DataTable("Procesada");
                    adapter.Fill(table);
                }
                source.DataSource = table;
                grid.DataSource = source;
                // Reapplies the current search text to the fresh table. The status text set there
                // is then replaced by the load count below.
                ApplyFilter();
                status.Text = table.Rows.Count + " registros cargados. Id es de solo lectura.";
            }
            catch (Exception ex)
            {
                status.Text = "No se pudo cargar Procesada: " + ex.Message;
                Services.SystemEventLogService.Error("SQLITE", nameof(ProcesadaSqliteManager), "LOAD_ERROR", ex.Message, ex);
            }
        }

        private void ApplyFilter()
        {
            if (table == null) return;
            // Escapes the text for a DataColumn expression LIKE. A single quote is doubled so it
            // can't end the string literal, and [, * and % are wrapped in brackets so they match
            // literally instead of acting as wildcards. For example, "50%" becomes "50[%]".
            string text = (search.Text ?? string.Empty).Trim().Replace("'", "''").Replace("[", "[[]").Replace("*", "[*]").Replace("%", "[%]");
            // Id and IdInsertado are converted to strings so LIKE can match digits inside them.
            // Empty or whitespace-only text clears the filter. Hora and NoLugarEnCaja are not
            // searched.
            source.Filter = string.IsNullOrWhiteSpace(text)
                ? string.Empty
                : $"Convert(Id, 'System.String') LIKE '%{text}%' OR Convert(IdInsertado, 'System.String') LIKE '%{text}%' OR NumParte LIKE '%{text}%' OR WorkOrder LIKE '%{text}%' OR Fecha LIKE '%{text}%' OR Area LIKE '%{text}%' OR Estacion LIKE '%{text}%' OR Parametro LIKE '%{text}%'";
            // source.Count counts only the rows that pass the filter.
            status.Text = $"{source.Count} de {table.Rows.Count} registros visibles.";
        }

        private void SaveChanges()
        {
            if (table == null) return;
            // Commits any cell still being edited into the DataRow first; without this, the last
            // typed value would not be counted as modified.
            grid.EndEdit();
            source.EndEdit();
            // ModifiedCurrent returns only rows changed since the last load or AcceptChanges.
            // Added or deleted rows can't arise here because the grid disallows both.
            DataRow[] modified = table.Select(null, null, DataViewRowState.ModifiedCurrent);
            if (modified.Length == 0)
            {
                status.Text = "No hay cambios pendientes.";
                return;
            }

            // If the user cancels, the edits stay pending in the table and can be saved later.
            if (!UI.ZenlanixDialog.Confirm(this, "Guardar cambios", $"Se modificarán {modified.Length} registros del respaldo local Procesada. Esto puede cambiar la recuperación de una caja.", "Guardar")) return;
            try
            {
                using (System.Data.SQLite.SQLiteConnection connection = OpenConnection())
                using (System.Data.SQLite.SQLiteTransaction transaction = connection.BeginTransaction())
                using (System.Data.SQLite.SQLiteCommand command = new System.Data.SQLite.SQLiteCommand("UPDATE Procesada SET IdInsertado=@IdInsertado, NumParte=@NumParte, Fecha=@Fecha, Hora=@Hora, WorkOrder=@WorkOrder, NoLugarEnCaja=@NoLugarEnCaja, Area=@Area, Estacion=@Estacion, Parametro=@Parametro WHERE Id=@Id;", connection, transaction))
                {
                    // One command is reused for every row, and AddParameters clears its parameters
                    // each time.
                    foreach (DataRow row in modified)
                    {
                        // A validation or update failure throws out of the using block before
                        // Commit. The uncommitted transaction is then disposed, which rolls back
                        // the rows already updated in this batch.
                        ValidateRow(row);
                        AddParameters(command, row);
                        // Each UPDATE must affect exactly one row. Zero means that Id no longer
                        // exists in the database.
                        if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException($"No se encontró el registro Id {row["Id"]}.");
                    }
                    transaction.Commit();
                }
                // Runs only after the commit succeeds, so the saved rows stop counting as
                // modified. If saving fails, the edits stay pending and can be retried.
                table.AcceptChanges();
                status.Text = $"{modified.Length} registros actualizados correctamente.";
                Services.SystemEventLogService.Info("SQLITE_AUDIT", nameof(ProcesadaSqliteManager), "ROWS_UPDATED", $"Registros Procesada modificados: {modified.Length}");
            }
            catch (Exception ex)
            {
                status.Text = "No se guardaron los cambios: " + ex.Message;
                Services.SystemEventLogService.Error("SQLITE", nameof(ProcesadaSqliteManager), "UPDATE_ERROR", ex.Message, ex);
            }
        }

        private void DeleteSelected()
        {
            // Reads the Id cell of each selected row. Distinct keeps the count in the confirmation
            // text equal to the number of DELETEs run.
            int[] ids = grid.SelectedRows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Select(r => Convert.ToInt32(r.Cells["Id"].Value)).Distinct().ToArray();
            if (ids.Length == 0) { status.Text = "Seleccione al menos un registro para eliminar."; return; }
            if (!UI.ZenlanixDialog.Confirm(this, "Eliminar registros", $"Se eliminarán definitivamente {ids.Length} registros de Procesada. La recuperación local de cajas puede cambiar.", "Eliminar")) return;
            try
            {
                using (System.Data.SQLite.SQLiteConnection connection = OpenConnection())
                using (System.Data.SQLite.SQLiteTransaction transaction = connection.BeginTransaction())
                using (System.Data.SQLite.SQLiteCommand command = new System.Data.SQLite.SQLiteCommand("DELETE FROM Procesada WHERE Id=@Id;", connection, transaction))
                {
                    foreach (int id in ids)
                    {
                        // Replaces the single @Id parameter on each pass so the reused command
                        // targets the current Id.
                        command.Parameters.Clear();
                        command.Parameters.AddWithValue("@Id", id);
                        command.ExecuteNonQuery();
                    }
                    transaction.Commit();
                }
                Services.SystemEventLogService.Info("SQLITE_AUDIT", nameof(ProcesadaSqliteManager), "ROWS_DELETED", $"Registros Procesada eliminados: {ids.Length} | Ids={string.Join(",", ids)}");
                // Reloads so the grid no longer shows the deleted rows. This discards any unsaved
                // edits, and the status set by the load is replaced just below.
                LoadRows();
                status.Text = $"{ids.Length} registros eliminados.";
            }
            catch (Exception ex)
            {
                status.Text = "No se eliminaron los registros: " + ex.Message;
                Services.SystemEventLogService.Error("SQLITE", nameof(ProcesadaSqliteManager), "DELETE_ERROR", ex.Message, ex);
            }
        }

        private static System.Data.SQLite.SQLiteConnection OpenConnection()
        {
            // Opens a new connection on every call. The caller owns it and disposes it through a
            // using block.
            System.Data.SQLite.SQLiteConnection connection = new System.Data.SQLite.SQLiteConnection("Data Source=" + Program.dbPath + ";Version=3;");
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Each required column must be non-null and not whitespace-only, or an exception names the
        /// column and Id. The two integer columns are converted only to force a failure, such as a
        /// FormatException for "abc" or an InvalidCastException for DBNull, before any UPDATE is
        /// sent. The converted values are discarded.
        /// </summary>
        private static void ValidateRow(DataRow row)
        {
            string[] required = { "NumParte", "Fecha", "Hora", "Area", "Estacion" };
            foreach (string column in required)
                if (row.IsNull(column) || string.IsNullOrWhiteSpace(Convert.ToString(row[column])))
                    throw new InvalidOperationException($"{column} es obligatorio para Id {row["Id"]}.");
            Convert.ToInt32(row["IdInsertado"]);
            Convert.ToInt32(row["NoLugarEnCaja"]);
        }

        /// <summary>
        /// Parameter names are "@" plus the column name, matching the UPDATE placeholders. Null
        /// cells are sent as DBNull.
        /// </summary>
        private static void AddParameters(System.Data.SQLite.SQLiteCommand command, DataRow row)
        {
            command.Parameters.Clear();
            foreach (string column in new[] { "Id", "IdInsertado", "NumParte", "Fecha", "Hora", "WorkOrder", "NoLugarEnCaja", "Area", "Estacion", "Parametro" })
                command.Parameters.AddWithValue("@" + column, row.IsNull(column) ? DBNull.Value : row[column]);
        }

        private static Button CreateButton(string text, Color backColor, EventHandler click)
        {
            // Text is dark only on light backgrounds with brightness above 0.65. SteelBlue
            // (70,130,180) has a brightness of (180+70)/2/255 ≈ 0.49, so its button gets white
            // text.
            Button button = new Button { Text = text, AutoSize = true, Height = 31, Margin = new Padding(8, 0, 0, 0), BackColor = backColor, ForeColor = backColor.GetBrightness() > 0.65f ? Color.FromArgb(11, 35, 64) : Color.White, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            button.FlatAppearance.BorderColor = Color.FromArgb(91, 132, 165);
            button.Click += click;
            return button;
        }
    }
}
