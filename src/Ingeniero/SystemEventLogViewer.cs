/*
 * Shows system event log entries filtered by time range, level and free-text fields, with full
 * details and CSV export. LoadRows sends the filters to SystemEventLogService.Query with a
 * 2000-row cap and binds the result to the grid. It runs when the form is first shown and on the
 * refresh button. Selecting a row writes every field of that entry into the detail box. Export
 * writes the rows from the last load, not a fresh query. The form logs its own opening and closing
 * through the same service.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using BelreVex.Services;

namespace BelreVex.Ingeniero
{
    public sealed class SystemEventLogViewer : Form
    {
        private readonly DateTimePicker _from = new DateTimePicker();
        private readonly DateTimePicker _to = new DateTimePicker();
        private readonly ComboBox _level = new ComboBox();
        private readonly TextBox _category = new TextBox();
        private readonly TextBox _form = new TextBox();
        private readonly TextBox _step = new TextBox();
        private readonly TextBox _search = new TextBox();
        private readonly DataGridView _grid = new DataGridView();
        private readonly TextBox _detail = new TextBox();
        /// <summary>
        /// Result of the last successful query, shared by the grid binding and the CSV export.
        /// </summary>
        private List<SystemEventLogEntry> _rows = new List<SystemEventLogEntry>();

        public SystemEventLogViewer()
        {
            this.Text = "Logs del sistema";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(1380, 820);
            this.MinimumSize = new Size(1050, 650);
            this.BackColor = Color.FromArgb(30, 35, 42);
            this.ForeColor = Color.White;

            var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 76, Padding = new Padding(8), WrapContents = true, AutoScroll = true };
            // The default window runs from midnight seven days ago to the moment the form is
            // built, at minute precision.
            _from.Value = DateTime.Today.AddDays(-7); _from.Width = 145; _from.Format = DateTimePickerFormat.Custom; _from.CustomFormat = "yyyy-MM-dd HH:mm";
            _to.Value = DateTime.Now; _to.Width = 145; _to.Format = DateTimePickerFormat.Custom; _to.CustomFormat = "yyyy-MM-dd HH:mm";
            // The empty first item means no level filter; Convert.ToString passes it as an empty
            // string.
            _level.DropDownStyle = ComboBoxStyle.DropDownList; _level.Width = 90; _level.Items.AddRange(new object[] { "", "INFO", "WARNING", "ERROR", "FATAL" }); _level.SelectedIndex = 0;
            // The hint text only goes into Tag, which a TextBox does not display by itself.
            ConfigureFilter(_category, "Categoria", 110); ConfigureFilter(_form, "Formulario", 110); ConfigureFilter(_step, "Paso", 140); ConfigureFilter(_search, "WO / parte / estacion / texto", 220);
            var refresh = CreateButton("Actualizar", (s, e) => LoadRows());
            // Clipboard.SetText throws on an empty string, so empty or whitespace detail is not
            // copied.
            var copy = CreateButton("Copiar detalle", (s, e) => { if (!string.IsNullOrWhiteSpace(_detail.Text)) Clipboard.SetText(_detail.Text); });
            var export = CreateButton("Exportar CSV", ExportCsv);
            top.Controls.AddRange(new Control[] { LabelFor("Desde"), _from, LabelFor("Hasta"), _to, LabelFor("Nivel"), _level, _category, _form, _step, _search, refresh, copy, export });

            // With AutoGenerateColumns off, only the columns added below appear, each bound by its
            // DataPropertyName.
            _grid.Dock = DockStyle.Fill; _grid.ReadOnly = true; _grid.AllowUserToAddRows = false; _grid.AllowUserToDeleteRows = false; _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; _grid.MultiSelect = false; _grid.AutoGenerateColumns = false;
            _grid.BackgroundColor = Color.FromArgb(25, 29, 35); _grid.ForeColor = Color.Black;
            AddColumn("FechaHora", "Fecha / hora", 150); AddColumn("Nivel", "Nivel", 65); AddColumn("Categoria", "Categoria", 100); AddColumn("Formulario", "Formulario", 110); AddColumn("Paso", "Paso", 180);
            AddColumn("WorkOrder", "WO", 105); AddColumn("NumeroParte", "Parte", 115); AddColumn("Estacion", "Estacion", 85); AddColumn("Mensaje", "Mensaje", 360);
            _grid.SelectionChanged += (s, e) => ShowDetail();
            _detail.Dock = DockStyle.Fill; _detail.Multiline = true; _detail.ScrollBars = ScrollBars.Both; _detail.ReadOnly = true; _detail.BackColor = Color.FromArgb(18, 22, 28); _detail.ForeColor = Color.Gainsboro;
            _detail.Font = new Font("Consolas", 9f); _detail.WordWrap = false;
            var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 455 };
            // The Fill split is added before the Top panel so the panel takes its strip first and
            // does not cover the grid.
            split.Panel1.Controls.Add(_grid); split.Panel2.Controls.Add(_detail); Controls.Add(split); Controls.Add(top);
            // Loading on Shown lets the window appear before the query runs.
            Shown += (s, e) => LoadRows();
            SystemEventLogService.Info("NAVEGACION", nameof(SystemEventLogViewer), "FORM_OPEN", "Visor de logs abierto");
            FormClosed += (s, e) => SystemEventLogService.Info("NAVEGACION", nameof(SystemEventLogViewer), "FORM_CLOSED", "Visor de logs cerrado");
        }

        private void LoadRows()
        {
            try
            {
                // At most 2000 entries are returned for any filter set.
                _rows = SystemEventLogService.Query(_from.Value, _to.Value, Convert.ToString(_level.SelectedItem), _category.Text, _form.Text, _step.Text, _search.Text, 2000);
                _grid.DataSource = _rows;
                if (_rows.Count == 0) _detail.Text = "Sin registros para los filtros seleccionados.";
            }
            catch (Exception ex) { _detail.Text = ex.ToString(); SystemEventLogService.Error("SISTEMA", nameof(SystemEventLogViewer), "QUERY_ERROR", ex.Message, ex); }
        }

        private void ShowDetail()
        {
            // A missing current row or a bound item of another type leaves the detail box
            // unchanged.
            var row = _grid.CurrentRow == null ? null : _grid.CurrentRow.DataBoundItem as SystemEventLogEntry;
            if (row == null) return;
            // Empty strings in the array become blank separator lines, and null fields join as
            // nothing.
            _detail.Text = string.Join(Environment.NewLine, new[]
            {
                "Id: " + row.Id, "Fecha: " + row.FechaHora.ToString("yyyy-MM-dd HH:mm:ss.fff"), "Nivel: " + row.Nivel, "Categoria: " + row.Categoria, "Formulario: " + row.Formulario, "Paso: " + row.Paso,
                "WO: " + row.WorkOrder, "Parte: " + row.NumeroParte, "SNP: " + row.Snp, "Serial: " + row.Serial, "Impresora: " + row.Impresora, "Estacion: " + row.Estacion, "Area: " + row.Area,
                "Operador: " + row.Operador, "Version: " + row.Version, "Memoria privada: " + row.MemoriaPrivada, "Memoria .NET: " + row.MemoriaAdministrada, "Handles: " + row.Handles, "GDI: " + row.ObjetosGdi,
                "USER: " + row.ObjetosUser, "Thread: " + row.ThreadId, "", "Mensaje:", row.Mensaje, "", "Excepcion:", row.ExceptionType, "", "Stack trace:", row.StackTrace, "", "Inner exception:", row.InnerException,
                "", "Datos extra:", row.DatosExtra
            });
        }

        private void ExportCsv(object sender, EventArgs args)
        {
            if (_rows.Count == 0) { MessageBox.Show("No hay registros para exportar."); return; }
            using (var dialog = new SaveFileDialog { Filter = "CSV UTF-8 (*.csv)|*.csv", FileName = "system-event-log-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".csv" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                var builder = new StringBuilder();
                builder.AppendLine("Id,FechaHora,Nivel,Categoria,Formulario,Paso,Mensaje,WorkOrder,NumeroParte,Snp,Serial,Impresora,Estacion,Area,Operador,Version,MemoriaPrivada,MemoriaAdministrada,Handles,GDI,USER,ThreadId,ExceptionType,StackTrace,InnerException,DatosExtra");
                // Numeric fields are written bare and every text field goes through Csv. Snp
                // passes through Convert.ToString first.
                foreach (SystemEventLogEntry item in _rows) builder.AppendLine(string.Join(",", new[] { item.Id.ToString(), Csv(item.FechaHora.ToString("yyyy-MM-dd HH:mm:ss.fff")), Csv(item.Nivel), Csv(item.Categoria), Csv(item.Formulario), Csv(item.Paso), Csv(item.Mensaje), Csv(item.WorkOrder), Csv(item.NumeroParte), Csv(Convert.ToString(item.Snp)), Csv(item.Serial), Csv(item.Impresora), Csv(item.Estacion), Csv(item.Area), Csv(item.Operador), Csv(item.Version), item.MemoriaPrivada.ToString(), item.MemoriaAdministrada.ToString(), item.Handles.ToString(), item.ObjetosGdi.ToString(), item.ObjetosUser.ToString(), item.ThreadId.ToString(), Csv(item.ExceptionType), Csv(item.StackTrace), Csv(item.InnerException), Csv(item.DatosExtra) }));
                // UTF8Encoding(true) writes a byte order mark at the start of the file.
                File.WriteAllText(dialog.FileName, builder.ToString(), new UTF8Encoding(true));
            }
        }

        private void AddColumn(string property, string header, int width) { _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = property, HeaderText = header, Width = width }); }
        private static Label LabelFor(string text) { return new Label { Text = text, AutoSize = true, ForeColor = Color.White, Padding = new Padding(0, 7, 0, 0) }; }
        private static void ConfigureFilter(TextBox box, string placeholder, int width) { box.Width = width; box.Tag = placeholder; }
        private static Button CreateButton(string text, EventHandler click) { var button = new Button { Text = text, AutoSize = true, Height = 28, BackColor = Color.SteelBlue, ForeColor = Color.White }; button.Click += click; return button; }
        /// <summary>
        /// Always quotes the value and doubles any inner quote, so ab"c becomes "ab""c". Commas and
        /// line breaks stay inside the quotes, and null becomes "".
        /// </summary>
        private static string Csv(string value) { return "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\""; }
    }
}
