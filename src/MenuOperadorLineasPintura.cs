/*
 * A paint-line batch screen keeps one open batch in memory, counts scanned good pieces against it,
 * and queues each open, close or cancel as a row in local SQLite. Each queued row is then upserted
 * into MySQL. Sync passes run right after each queued row, once when the form is shown, and every
 * minute from timerSync. A pass sends unsynced rows in id order and stops at the first failure.
 * _loteGuid being null means no batch is open, and MostrarLote enables or disables the input and
 * buttons from it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using BelreVex.Classes_Modelo_labels;
using BelreVex.Ventanas_Disyuntivas.Dialogs;

namespace BelreVex
{
    /// <summary>
    /// Paint-line station (mode LinePaint). The operator opens a batch, scans each good piece into
    /// it and closes it; a supervisor may cancel it with a reason. Every state change of a batch
    /// is queued in the SQLite table LinePaintPendienteSync and pushed in order to MySQL
    /// LinePaintLote, so the station keeps working while MySQL is unreachable; a row that fails
    /// keeps its place, counts a retry and records the error.
    /// </summary>
    public class MenuOperadorLineasPintura : BaseScaledForm
    {
        /// <summary>
        /// These values go into estado_destino in the queue and from there into estado in MySQL.
        /// </summary>
        private const string EstadoAbierto = "ABIERTO";
        private const string EstadoCerrado = "CERRADO";
        private const string EstadoCancelado = "CANCELADO";

        private Label lblTitulo;
        private Label lblOperador;
        private Label lblLote;
        private Label lblCantidad;
        private Label lblPieza;
        private TextBox txtPieza;
        private Label lblPendientes;
        private ToolStrip tlstrpFooter;
        private ToolStripButton btnNuevoLote;
        private ToolStripButton btnCerrarLote;
        private ToolStripButton btnCancelarLote;
        private ToolStripButton btnCancelar;
        private Timer timerSync;

        /// <summary>
        /// The batch id is null while no batch is open. The count lives only here, and each queued
        /// row takes a snapshot of it at the moment it is queued.
        /// </summary>
        private string _loteGuid;
        private int _cantidadOk;
        /// <summary>
        /// Stops a second sync pass from starting while one is still running. A row queued
        /// meanwhile is simply picked up by the next pass.
        /// </summary>
        private bool _sincronizando;

        /// <summary>
        /// The local queue database at Program.dbPath, reopened for every query.
        /// </summary>
        private static string SqliteConn => "Data Source=" + Program.dbPath + ";Version=3;";

        public MenuOperadorLineasPintura()
        {
            InitializeComponent();
            lblOperador.Text = "Operador: " + Program.nombre + "   |   Estación: " + Program.estacion + "   |   " + Program.linea;
            MostrarLote();
            ActualizarPendientes();
            timerSync.Start();
            // Focus is set once the window is visible, and this first pass pushes rows left
            // unsynced from earlier runs.
            Shown += (s, e) => { txtPieza.Focus(); SincronizarPendientes(); };
            FormClosing += (s, e) => timerSync.Stop();
        }

        private void InitializeComponent()
        {
            Font normal = new Font("Microsoft Sans Serif", 14F);
            lblTitulo = new Label { Text = "LÍNEA DE PINTURA — LOTES", Location = new Point(20, 20), Size = new Size(900, 40), ForeColor = Color.White, Font = new Font("Microsoft Sans Serif", 18F, FontStyle.Bold) };
            lblOperador = new Label { Location = new Point(20, 65), Size = new Size(900, 30), ForeColor = Color.Gainsboro, Font = normal };
            lblLote = new Label { Location = new Point(20, 110), Size = new Size(900, 30), ForeColor = Color.White, Font = normal };
            lblCantidad = new Label { Location = new Point(20, 150), Size = new Size(900, 80), ForeColor = Color.Chartreuse, Font = new Font("Microsoft Sans Serif", 40F, FontStyle.Bold) };
            lblPieza = new Label { Text = "Escanee la pieza OK:", Location = new Point(20, 250), AutoSize = true, ForeColor = Color.White, Font = normal };
            txtPieza = new TextBox { Location = new Point(260, 246), Size = new Size(660, 35), Font = normal };
            txtPieza.KeyDown += txtPieza_KeyDown;
            lblPendientes = new Label { Location = new Point(20, 310), Size = new Size(900, 30), ForeColor = Color.Gainsboro, Font = new Font("Microsoft Sans Serif", 11F) };

            btnNuevoLote = new ToolStripButton { Text = "Nuevo lote", ForeColor = Color.White, Font = new Font("Microsoft Sans Serif", 12F) };
            btnCerrarLote = new ToolStripButton { Text = "Cerrar lote", ForeColor = Color.White, Font = new Font("Microsoft Sans Serif", 12F) };
            btnCancelarLote = new ToolStripButton { Text = "Cancelar lote", ForeColor = Color.White, Font = new Font("Microsoft Sans Serif", 12F) };
            btnCancelar = new ToolStripButton { Text = "Cerrar", ForeColor = Color.White, Font = new Font("Microsoft Sans Serif", 12F) };
            btnNuevoLote.Click += btnNuevoLote_Click;
            btnCerrarLote.Click += btnCerrarLote_Click;
            btnCancelarLote.Click += btnCancelarLote_Click;
            btnCancelar.Click += (s, e) => Close();
            tlstrpFooter = new ToolStrip { Dock = DockStyle.Bottom, AutoSize = false, Height = 70, BackColor = Color.SteelBlue, GripStyle = ToolStripGripStyle.Hidden };
            tlstrpFooter.Items.AddRange(new ToolStripItem[] { btnNuevoLote, new ToolStripSeparator(), btnCerrarLote, new ToolStripSeparator(), btnCancelarLote, new ToolStripSeparator(), btnCancelar });

            timerSync = new Timer { Interval = 60000 };
            timerSync.Tick += (s, e) => SincronizarPendientes();

            Controls.AddRange(new Control[] { lblTitulo, lblOperador, lblLote, lblCantidad, lblPieza, txtPieza, lblPendientes, tlstrpFooter });
            BackColor = Color.FromArgb(60, 60, 60);
            ClientSize = new Size(960, 460);
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Línea de pintura";
        }

        /// <summary>
        /// For example, with an open batch and 3 scans this shows "Lote: &lt;guid&gt;   (ABIERTO)"
        /// and "OK: 3", enables the scan box, Close and Cancel, and disables New.
        /// </summary>
        private void MostrarLote()
        {
            bool abierto = _loteGuid != null;
            lblLote.Text = abierto ? "Lote: " + _loteGuid + "   (" + EstadoAbierto + ")" : "Sin lote abierto";
            lblCantidad.Text = "OK: " + _cantidadOk;
            txtPieza.Enabled = abierto;
            btnNuevoLote.Enabled = !abierto;
            btnCerrarLote.Enabled = abierto;
            btnCancelarLote.Enabled = abierto;
        }

        private void txtPieza_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter counts a scan. Suppressing the key press keeps the Enter from reaching
            // the text box.
            if (e.KeyCode != Keys.Enter) return;
            e.Handled = true;
            e.SuppressKeyPress = true;
            // Blank scans and scans with no open batch are ignored. The scanned text itself is not
            // kept, only counted.
            if (_loteGuid == null || txtPieza.Text.Trim() == "") return;
            _cantidadOk++;
            txtPieza.Clear();
            MostrarLote();
        }

        private void btnNuevoLote_Click(object sender, EventArgs e)
        {
            // The id must be set before Encolar, which reads _loteGuid and _cantidadOk. The
            // ABIERTO row is queued with a count of 0.
            _loteGuid = Guid.NewGuid().ToString();
            _cantidadOk = 0;
            Encolar(EstadoAbierto, null, null, "Apertura de lote");
            MostrarLote();
            txtPieza.Focus();
        }

        private void btnCerrarLote_Click(object sender, EventArgs e)
        {
            if (_loteGuid == null) return;
            if (MessageBox.Show("¿Cerrar el lote con " + _cantidadOk + " piezas OK?", "Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            // This is queued before the fields are cleared, because Encolar reads them. Clearing
            // first would queue a null batch id with a count of 0.
            Encolar(EstadoCerrado, null, null, "Cierre de lote");
            _loteGuid = null;
            _cantidadOk = 0;
            MostrarLote();
        }

        /// <summary>Cancelling a batch needs a supervisor's payroll number and a reason.</summary>
        private void btnCancelarLote_Click(object sender, EventArgs e)
        {
            if (_loteGuid == null) return;
            using (ModeloCambio aut = new ModeloCambio("Nomina de Supervisor para cancelar el lote", 0))
                aut.ShowDialog();
            // Cancellation goes ahead only when Program.cambio reads "SI" after the authorization
            // dialog closes.
            if (Program.cambio != "SI") return;

            // InputBox gives an empty string when cancelled, and after Trim a reason of only
            // spaces is also rejected.
            string motivo = Microsoft.VisualBasic.Interaction.InputBox("Motivo de la cancelación:", "Cancelar lote", "").Trim();
            if (motivo == "")
            {
                ToastNotifier.Mostrar("Se requiere el motivo.", 2);
                return;
            }
            string nominaSup = Program.nominasup;
            string nombreSup = null;
            // If the lookup fails or finds nothing, the name stays null and is stored as NULL, but
            // the cancellation is still queued.
            try { nombreSup = ConsultaUsuarios.buscar(nominaSup)?.FirstOrDefault()?.Nombre; }
            catch (Exception ex) { Console.WriteLine("Supervisor sin nombre: " + ex.Message); }

            Encolar(EstadoCancelado, nominaSup, nombreSup, motivo);
            _loteGuid = null;
            _cantidadOk = 0;
            MostrarLote();
        }

        /// <summary>
        /// Writes one queue row with the current batch id and count, stamped with local time. It
        /// then tries to push it straight away.
        /// </summary>
        private void Encolar(string estado, string nominaSup, string nombreSup, string motivo)
        {
            const string sql = @"INSERT INTO LinePaintPendienteSync
                (lote_guid, estado_destino, cantidad_ok, supervisor_nomina, supervisor_nombre, motivo, creado_en)
                VALUES (@lote, @estado, @cantidad, @supNomina, @supNombre, @motivo, @creado)";
            using (var conn = new SQLiteConnection(SqliteConn))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@lote", _loteGuid);
                    cmd.Parameters.AddWithValue("@estado", estado);
                    cmd.Parameters.AddWithValue("@cantidad", _cantidadOk);
                    cmd.Parameters.AddWithValue("@supNomina", (object)nominaSup ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@supNombre", (object)nombreSup ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@motivo", motivo);
                    cmd.Parameters.AddWithValue("@creado", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.ExecuteNonQuery();
                }
            }
            SincronizarPendientes();
        }

        /// <summary>
        /// Pushes the unsynced queue rows to MySQL in insertion order and stops at the first
        /// failure, so a later state never overtakes an earlier one of the same batch.
        /// </summary>
        private void SincronizarPendientes()
        {
            if (_sincronizando) return;
            _sincronizando = true;
            try
            {
                // The whole queue is read into memory first, so the SQLite connection is closed
                // before any MySQL work starts.
                var pendientes = new DataTable();
                using (var conn = new SQLiteConnection(SqliteConn))
                using (var adapter = new SQLiteDataAdapter(
                    "SELECT id, lote_guid, estado_destino, cantidad_ok, supervisor_nomina, supervisor_nombre, motivo, creado_en FROM LinePaintPendienteSync WHERE sincronizado_en IS NULL ORDER BY id", conn))
                    adapter.Fill(pendientes);

                // Example: rows 5 (ABIERTO) and 6 (CERRADO) of one batch are pending. If row 5
                // fails, the loop breaks, row 6 waits, and the next pass retries row 5 first.
                foreach (DataRow r in pendientes.Rows)
                {
                    long id = Convert.ToInt64(r["id"]);
                    try
                    {
                        using (MySqlConnection my = Conexion.ObtenerConexion())
                        {
                            my.Open();
                            // On a duplicate key the state, count, supervisor fields, reason and
                            // time are overwritten. estacion and linea keep their first values
                            // because the UPDATE list leaves them out.
                            const string sql = @"INSERT INTO LinePaintLote
                                (lote_guid, estado, cantidad_ok, supervisor_nomina, supervisor_nombre, motivo, estacion, linea, actualizado_en)
                                VALUES (@lote, @estado, @cantidad, @supNomina, @supNombre, @motivo, @estacion, @linea, @fecha)
                                ON DUPLICATE KEY UPDATE estado = VALUES(estado), cantidad_ok = VALUES(cantidad_ok),
                                    supervisor_nomina = VALUES(supervisor_nomina), supervisor_nombre = VALUES(supervisor_nombre),
                                    motivo = VALUES(motivo), actualizado_en = VALUES(actualizado_en)";
                            using (var cmd = new MySqlCommand(sql, my))
                            {
                                cmd.Parameters.AddWithValue("@lote", r["lote_guid"]);
                                cmd.Parameters.AddWithValue("@estado", r["estado_destino"]);
                                cmd.Parameters.AddWithValue("@cantidad", r["cantidad_ok"]);
                                cmd.Parameters.AddWithValue("@supNomina", r["supervisor_nomina"]);
                                cmd.Parameters.AddWithValue("@supNombre", r["supervisor_nombre"]);
                                cmd.Parameters.AddWithValue("@motivo", r["motivo"]);
                                cmd.Parameters.AddWithValue("@estacion", Program.estacion ?? "");
                                cmd.Parameters.AddWithValue("@linea", Program.linea ?? "");
                                // The MySQL time is when the change was queued, not when it was
                                // pushed. This works by parsing back the text format written in
                                // Encolar.
                                cmd.Parameters.AddWithValue("@fecha", DateTime.Parse(r["creado_en"].ToString()));
                                cmd.ExecuteNonQuery();
                            }
                        }
                        // A row is marked only after its upsert succeeds. If marking throws, the
                        // catch below counts a retry on a row that reached MySQL, and the next
                        // pass upserts it again with the same values.
                        MarcarPendiente(id, "UPDATE LinePaintPendienteSync SET sincronizado_en = @valor, ultimo_error = NULL WHERE id = @id",
                            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    }
                    catch (Exception ex)
                    {
                        // The break keeps later rows from overtaking this one. The failure text is
                        // kept in ultimo_error.
                        MarcarPendiente(id, "UPDATE LinePaintPendienteSync SET reintentos = reintentos + 1, ultimo_error = @valor WHERE id = @id", ex.Message);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only a failure to read the queue lands here, and it is just logged. Any
                // row-level failure has already been recorded.
                Console.WriteLine("LinePaint: error al leer la cola: " + ex.Message);
            }
            finally
            {
                // Runs on success and error alike, so the guard is always released and the pending
                // count refreshed.
                _sincronizando = false;
                ActualizarPendientes();
            }
        }

        private static void MarcarPendiente(long id, string sql, string valor)
        {
            using (var conn = new SQLiteConnection(SqliteConn))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@valor", valor);
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        private void ActualizarPendientes()
        {
            try
            {
                using (var conn = new SQLiteConnection(SqliteConn))
                {
                    conn.Open();
                    // Uses the same filter as the sync query, so the label counts exactly the rows
                    // still to be pushed.
                    using (var cmd = new SQLiteCommand("SELECT COUNT(*) FROM LinePaintPendienteSync WHERE sincronizado_en IS NULL", conn))
                        lblPendientes.Text = "Pendientes de sincronizar: " + Convert.ToInt32(cmd.ExecuteScalar());
                }
            }
            catch (Exception ex)
            {
                // If the local database can't be opened, the error text replaces the count.
                lblPendientes.Text = "Cola local no disponible: " + ex.Message;
            }
        }
    }
}
