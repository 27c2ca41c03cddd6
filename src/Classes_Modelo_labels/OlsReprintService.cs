/*
 * Stores and reads work-order label print history in MySQL: one header row per work order in
 * list_workorders, one row per printed batch in work_order_trazability, and one audit row per
 * print or reprint in reprint_logs. Every public method that touches the database opens its own
 * connection from Conexion.ObtenerConexion and calls EnsureSchema before any query, so tables and
 * missing columns are created on demand. SaveInitialPrintedBatch records a first print with its
 * ORIGINAL log entry, and InsertReprintLog later appends a reprint and moves the batch to a new
 * serial. SearchWorkOrderDetails and GetLastBatch read rows back and fill a blank serial with a
 * logged value or R000. The batch-code and serial string helpers need no database.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;

namespace BelreVex.Classes_Modelo_labels
{
    /// <summary>
    /// Holds no state between calls; the database is the only shared state, and each method
    /// disposes its connection before returning.
    /// </summary>
    public static class OlsReprintService
    {
        /// <summary>
        /// Returns every work order as a plain row; an empty table gives an empty list, never null.
        /// </summary>
        public static List<OlsReprintWorkOrder> ListWorkOrders()
        {
            List<OlsReprintWorkOrder> items = new List<OlsReprintWorkOrder>();

            using (MySqlConnection connection = Conexion.ObtenerConexion())
            {
                connection.Open();
                // Runs before the SELECT so the table and its created column exist on a fresh
                // database; without it the query would fail on a missing table.
                EnsureSchema(connection);

                // Newest work orders come first by created; rows with the same created time have
                // no defined order among themselves.
                using (MySqlCommand command = new MySqlCommand(@"
SELECT work_order, number_part, description
FROM list_workorders
ORDER BY created DESC;", connection))
                {
                    using (MySqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            items.Add(new OlsReprintWorkOrder
                            {
                                WorkOrder = ReadString(reader, "work_order"),
                                NumberPart = ReadString(reader, "number_part"),
                                Description = ReadString(reader, "description")
                            });
                        }
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Loads one work order's header totals plus all of its batch rows. A blank term throws
        /// ArgumentException before any connection opens, and null is returned when no
        /// list_workorders row matches the trimmed term. Batch rows whose stored reprint serial is
        /// empty are given the latest serial found in reprint_logs, or R000.
        /// </summary>
        public static OlsReprintDetails SearchWorkOrderDetails(string term)
        {
            if (string.IsNullOrWhiteSpace(term))
                throw new ArgumentException("workOrder requerido", nameof(term));

            using (MySqlConnection connection = Conexion.ObtenerConexion())
            {
                connection.Open();
                EnsureSchema(connection);

                int workOrderId;
                OlsReprintDetails result = new OlsReprintDetails();

                // The match is exact on the trimmed text; the table built by EnsureSchema has a
                // unique key on work_order, and LIMIT 1 keeps a single row in any case.
                using (MySqlCommand command = new MySqlCommand(@"
SELECT id, work_order, number_part, description, snp, planned, balance, ok_total, reject_total
FROM list_workorders
WHERE work_order = @work_order
LIMIT 1;", connection))
                {
                    command.Parameters.AddWithValue("@work_order", term.Trim());

                    using (MySqlDataReader reader = command.ExecuteReader())
                    {
                        if (!reader.Read())
                            return null;

                        // This numeric id, not the work order text, selects the batch rows in the
                        // second query.
                        workOrderId = ReadInt(reader, "id");
                        result.WorkOrderInfo = new OlsReprintWorkOrder
                        {
                            WorkOrder = ReadString(reader, "work_order"),
                            NumberPart = ReadString(reader, "number_part"),
                            Description = ReadString(reader, "description")
                        };
                        result.Snp = ReadInt(reader, "snp");
                        result.Planned = ReadInt(reader, "planned");
                        result.Balance = ReadInt(reader, "balance");
                        result.OkTotal = ReadInt(reader, "ok_total");
                        result.RejectTotal = ReadInt(reader, "reject_total");
                    }
                }

                // Runs only after the first reader is disposed, since a MySqlConnection allows one
                // open reader at a time. The map's batch keys ignore case.
                Dictionary<string, string> lastReprints = LoadLastReprints(connection, term.Trim());

                using (MySqlCommand command = new MySqlCommand(@"
SELECT id, work_order_id, work_order, number_part, ok_qty, reject_qty, batch, label_batch, snp, box, type_label, scanned, printed_by, reprint_serial
FROM work_order_trazability
WHERE work_order_id = @work_order_id
ORDER BY box ASC;", connection))
                {
                    command.Parameters.AddWithValue("@work_order_id", workOrderId);

                    using (MySqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string batch = ReadString(reader, "batch");
                            bool scanned = ReadBool(reader, "scanned");
                            int box = ReadInt(reader, "box");
                            string reprintSerial = ReadString(reader, "reprint_serial");
                            // Fallback order for the serial: the row's own reprint_serial, then
                            // the highest serial logged for that batch, then R000. Example: a row
                            // with an empty serial whose batch has logs R001 and R002 shows R002.
                            if (string.IsNullOrWhiteSpace(reprintSerial))
                                reprintSerial = lastReprints.ContainsKey(batch) ? lastReprints[batch] : "R000";

                            // Status and the reprint flag derive only from scanned: a scanned box
                            // reads "scanned" and cannot be reprinted, an unscanned one reads
                            // "pending" and can.
                            result.Batches.Add(new OlsReprintBatch
                            {
                                Id = ReadInt(reader, "id"),
                                WorkOrderId = ReadInt(reader, "work_order_id"),
                                WorkOrder = ReadString(reader, "work_order"),
                                NumberPart = ReadString(reader, "number_part"),
                                OkQty = ReadInt(reader, "ok_qty"),
                                RejectQty = ReadInt(reader, "reject_qty"),
                                Batch = batch,
                                LabelBatch = ReadString(reader, "label_batch"),
                                Snp = ReadInt(reader, "snp"),
                                Box = box,
                                TypeLabel = ReadString(reader, "type_label"),
                                Scanned = scanned,
                                PrintedBy = ReadString(reader, "printed_by"),
                                ReprintSerial = reprintSerial,
                                ScannedStatus = scanned ? "scanned" : "pending",
                                CanReprint = !scanned
                            });

                            // The maximum is taken explicitly, so LastBox ends at the highest box
                            // number among the rows even though they already arrive in ascending
                            // box order.
                            if (box > result.LastBox)
                                result.LastBox = box;
                        }
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Computes the serial that follows currentSerial by stripping leading R or r, parsing the
        /// rest as an integer and adding one, padded to at least three digits. Examples: R000 gives
        /// R001, R009 gives R010, R999 gives R1000. Null, blank, single-character or unparsable
        /// input such as R or RX1 restarts at R001.
        /// </summary>
        public static string NextReprintSerial(string currentSerial)
        {
            if (string.IsNullOrWhiteSpace(currentSerial) || currentSerial.Length < 2)
                return "R001";

            int number;
            // Trim runs before TrimStart so surrounding spaces do not block the parse; all leading
            // Rs are removed, so RR5 gives R006.
            if (!int.TryParse(currentSerial.Trim().TrimStart('R', 'r'), out number))
                return "R001";

            return "R" + (number + 1).ToString("000");
        }

        /// <summary>
        /// Pads the number after the last hyphen of a batch code to three digits, keeping an
        /// optional reprint suffix intact. Example: ABC-7 gives ABC-007, and ABC-7-R002 gives
        /// ABC-007-R002. Blank input returns an empty string; a code with no hyphen, a trailing
        /// hyphen or a non-numeric last part comes back trimmed but otherwise unchanged.
        /// </summary>
        public static string FormatBatchForPrint(string batch)
        {
            if (string.IsNullOrWhiteSpace(batch))
                return string.Empty;

            string normalized = batch.Trim();
            // A suffix counts only when "-R" in either case is followed by exactly three
            // characters up to the end and does not start the string; the head is formatted
            // recursively and the suffix reattached as is. For ABC-7-R002, suffixStart is 5 and 5
            // + 5 equals the length 10.
            int suffixStart = normalized.LastIndexOf("-R", StringComparison.OrdinalIgnoreCase);
            if (suffixStart > 0 && suffixStart + 5 == normalized.Length)
                return FormatBatchForPrint(normalized.Substring(0, suffixStart)) + normalized.Substring(suffixStart);

            int sep = normalized.LastIndexOf('-');
            // Without a hyphen, or with one as the last character, there is no number to pad.
            if (sep < 0 || sep == normalized.Length - 1)
                return normalized;

            string head = normalized.Substring(0, sep + 1);
            string tail = normalized.Substring(sep + 1);
            int number;
            // Parsing drops existing leading zeros and D3 pads back, so ABC-0007 becomes ABC-007;
            // numbers of four or more digits keep their full width, and a tail such as 7A leaves
            // the code unchanged.
            return int.TryParse(tail, out number) ? head + number.ToString("D3") : normalized;
        }

        /// <summary>
        /// Gives the comparison form of a batch code, the printed format, so codes that differ only
        /// in zero padding or surrounding spaces compare equal; letter case is not changed.
        /// </summary>
        public static string NormalizeBatchForCompare(string batch)
        {
            return FormatBatchForPrint(batch).Trim();
        }

        /// <summary>
        /// Returns the box number to use next: one more than the highest box recorded for the work
        /// order, or 1 when the argument is blank, the work order has no rows, or all its box
        /// values are null. Example: boxes 1, 2 and 5 give 6. Matching uses the work_order text
        /// column, not work_order_id.
        /// </summary>
        public static int GetNextBox(string workOrder)
        {
            if (string.IsNullOrWhiteSpace(workOrder))
                return 1;

            using (MySqlConnection connection = Conexion.ObtenerConexion())
            {
                connection.Open();
                EnsureSchema(connection);

                using (MySqlCommand command = new MySqlCommand(@"
SELECT COALESCE(MAX(box), 0) + 1
FROM work_order_trazability
WHERE work_order = @work_order;", connection))
                {
                    command.Parameters.AddWithValue("@work_order", workOrder.Trim());
                    object result = command.ExecuteScalar();
                    int next;
                    // The scalar goes through a string before parsing, so any numeric type the
                    // driver returns is accepted; a non-positive or unparsable value falls back to
                    // 1.
                    return int.TryParse(Convert.ToString(result), out next) && next > 0 ? next : 1;
                }
            }
        }

        /// <summary>
        /// Returns the batch row with the highest box for the work order, breaking ties on the same
        /// box by the newest id, or null for a blank argument or no rows. Unlike
        /// SearchWorkOrderDetails, a blank stored serial becomes R000 directly, without consulting
        /// reprint_logs.
        /// </summary>
        public static OlsReprintBatch GetLastBatch(string workOrder)
        {
            if (string.IsNullOrWhiteSpace(workOrder))
                return null;

            using (MySqlConnection connection = Conexion.ObtenerConexion())
            {
                connection.Open();
                EnsureSchema(connection);

                using (MySqlCommand command = new MySqlCommand(@"
SELECT id, work_order_id, work_order, number_part, ok_qty, reject_qty, batch, label_batch, snp, box, type_label, scanned, printed_by, reprint_serial
FROM work_order_trazability
WHERE work_order = @work_order
ORDER BY box DESC, id DESC
LIMIT 1;", connection))
                {
                    command.Parameters.AddWithValue("@work_order", workOrder.Trim());

                    using (MySqlDataReader reader = command.ExecuteReader())
                    {
                        if (!reader.Read())
                            return null;

                        bool scanned = ReadBool(reader, "scanned");
                        return new OlsReprintBatch
                        {
                            Id = ReadInt(reader, "id"),
                            WorkOrderId = ReadInt(reader, "work_order_id"),
                            WorkOrder = ReadString(reader, "work_order"),
                            NumberPart = ReadString(reader, "number_part"),
                            OkQty = ReadInt(reader, "ok_qty"),
                            RejectQty = ReadInt(reader, "reject_qty"),
                            Batch = ReadString(reader, "batch"),
                            LabelBatch = ReadString(reader, "label_batch"),
                            Snp = ReadInt(reader, "snp"),
                            Box = ReadInt(reader, "box"),
                            TypeLabel = ReadString(reader, "type_label"),
                            Scanned = scanned,
                            PrintedBy = ReadString(reader, "printed_by"),
                            ReprintSerial = string.IsNullOrWhiteSpace(ReadString(reader, "reprint_serial")) ? "R000" : ReadString(reader, "reprint_serial"),
                            ScannedStatus = scanned ? "scanned" : "pending",
                            CanReprint = !scanned
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Records the first print of one batch in a single transaction: upserts the work order
        /// header, inserts or updates the trace row identified by work order id and trimmed batch,
        /// then adds one ORIGINAL log entry if the row has none. Returns false with a message in
        /// error for a blank work order or batch, or with the exception message when any step
        /// throws; the transaction is then disposed without Commit, which rolls it back. okTotal
        /// and rejectTotal go both to the header and to the trace row's ok_qty and reject_qty.
        /// </summary>
        public static bool SaveInitialPrintedBatch(string workOrder, string numberPart, string description,
            int snp, int planned, int balance, int okTotal, int rejectTotal,
            string batch, int box, string typeLabel, string printedBy, string labelBatch, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(workOrder) || string.IsNullOrWhiteSpace(batch))
            {
                error = "Work Order y batch son requeridos para guardar la primera impresion.";
                return false;
            }

            try
            {
                using (MySqlConnection connection = Conexion.ObtenerConexion())
                {
                    connection.Open();
                    EnsureSchema(connection);

                    using (MySqlTransaction transaction = connection.BeginTransaction())
                    {
                        // Must run first, since the trace row lookup and insert need the work
                        // order's numeric id; it uses the same transaction.
                        int workOrderId = GetOrSaveWorkOrder(connection, transaction, workOrder, numberPart, description,
                            snp, planned, balance, okTotal, rejectTotal);

                        using (MySqlCommand command = new MySqlCommand(@"
SELECT id
FROM work_order_trazability
WHERE work_order_id = @work_order_id
  AND batch = @batch
LIMIT 1;", connection, transaction))
                        {
                            command.Parameters.AddWithValue("@work_order_id", workOrderId);
                            command.Parameters.AddWithValue("@batch", batch.Trim());
                            object existing = command.ExecuteScalar();

                            int trazabilityId;
                            // No row exists for this batch yet, so a new one starts unscanned with
                            // serial R000.
                            if (existing == null || existing == DBNull.Value)
                            {
                                using (MySqlCommand insertCommand = new MySqlCommand(@"
INSERT INTO work_order_trazability
  (work_order_id, work_order, number_part, ok_qty, reject_qty, batch, label_batch, snp, box, type_label, scanned, printed_by, reprint_serial)
VALUES
  (@work_order_id, @work_order, @number_part, @ok_qty, @reject_qty, @batch, @label_batch, @snp, @box, @type_label, 0, @printed_by, 'R000');", connection, transaction))
                                {
                                    AddTraceParameters(insertCommand, workOrderId, workOrder, numberPart,
                                        okTotal, rejectTotal, batch, labelBatch, snp, box, typeLabel, printedBy);
                                    insertCommand.ExecuteNonQuery();
                                    trazabilityId = Convert.ToInt32(insertCommand.LastInsertedId);
                                }
                            }
                            else
                            {
                                // Saving the same batch again refreshes its quantities, box,
                                // label, type and printer, but leaves scanned, reprint_count and a
                                // non-empty reprint_serial untouched, so a repeated call does not
                                // reset the batch's reprint history.
                                trazabilityId = Convert.ToInt32(existing);
                                using (MySqlCommand updateCommand = new MySqlCommand(@"
UPDATE work_order_trazability
   SET work_order = @work_order,
       number_part = @number_part,
       ok_qty = @ok_qty,
       reject_qty = @reject_qty,
       label_batch = @label_batch,
       snp = @snp,
       box = @box,
       type_label = @type_label,
       printed_by = @printed_by,
       reprint_serial = CASE
           WHEN reprint_serial IS NULL OR reprint_serial = '' THEN 'R000'
           ELSE reprint_serial
       END
 WHERE id = @id;", connection, transaction))
                                {
                                    AddTraceParameters(updateCommand, workOrderId, workOrder, numberPart,
                                        okTotal, rejectTotal, batch, labelBatch, snp, box, typeLabel, printedBy);
                                    updateCommand.Parameters.AddWithValue("@id", Convert.ToInt32(existing));
                                    updateCommand.ExecuteNonQuery();
                                }
                            }

                            // Runs for both branches inside the transaction, so the trace row and
                            // its ORIGINAL log commit or roll back together.
                            InsertOriginalReprintLogIfMissing(connection, transaction, trazabilityId, workOrder, batch, printedBy);
                        }

                        // Nothing is written until this Commit; an exception before it goes to the
                        // catch with the transaction uncommitted.
                        transaction.Commit();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Appends one reprint to reprint_logs and moves the matching trace rows to the given
        /// serial, all in one transaction. The batch must already exist in work_order_trazability
        /// for that work order, otherwise the transaction is rolled back and false returned with a
        /// message. Unlike SaveInitialPrintedBatch, workOrder and batch are used exactly as given,
        /// without trimming, so they must match the stored text. The serial is stored as passed;
        /// this method neither computes nor checks it. Exceptions are caught and their message
        /// returned in error.
        /// </summary>
        public static bool InsertReprintLog(string workOrder, string batch, string reprintSerial,
            string reprintBy, string reason, string printerIpOrName, out string error)
        {
            error = null;
            try
            {
                using (MySqlConnection connection = Conexion.ObtenerConexion())
                {
                    connection.Open();
                    EnsureSchema(connection);

                    using (MySqlTransaction transaction = connection.BeginTransaction())
                    {
                        // Only a positive id shows the batch exists, since GetTrazabilityId
                        // returns 0 for no match.
                        int trazabilityId = GetTrazabilityId(connection, transaction, workOrder, batch);
                        if (trazabilityId <= 0)
                        {
                            transaction.Rollback();
                            error = "No se encontro el batch en work_order_trazability para registrar la reimpresion.";
                            return false;
                        }

                        // created and created_at both take the server's NOW(); the user goes into
                        // both userPrinted and reprint_by, and blank optional values are stored as
                        // NULL.
                        using (MySqlCommand command = new MySqlCommand(@"
INSERT INTO reprint_logs
  (trazability_id, work_order, batch, reprint_serial, userPrinted, reason, created, reprint_by, printer_ip, created_at)
VALUES
  (@trazability_id, @work_order, @batch, @reprint_serial, @userPrinted, @reason, NOW(), @reprint_by, @printer_ip, NOW());", connection, transaction))
                        {
                            command.Parameters.AddWithValue("@trazability_id", trazabilityId);
                            command.Parameters.AddWithValue("@work_order", workOrder);
                            command.Parameters.AddWithValue("@batch", batch);
                            command.Parameters.AddWithValue("@reprint_serial", reprintSerial);
                            command.Parameters.AddWithValue("@userPrinted", string.IsNullOrWhiteSpace(reprintBy) ? DBNull.Value : (object)reprintBy.Trim());
                            command.Parameters.AddWithValue("@reprint_by", string.IsNullOrWhiteSpace(reprintBy) ? DBNull.Value : (object)reprintBy.Trim());
                            command.Parameters.AddWithValue("@reason", string.IsNullOrWhiteSpace(reason) ? DBNull.Value : (object)reason.Trim());
                            command.Parameters.AddWithValue("@printer_ip", string.IsNullOrWhiteSpace(printerIpOrName) ? DBNull.Value : (object)printerIpOrName.Trim());
                            command.ExecuteNonQuery();
                        }

                        // Updates every trace row with this work order and batch text, not only
                        // the id found above; reprint_count treats NULL as 0 before adding one,
                        // and printed_by is replaced by the reprinting user, becoming NULL when
                        // reprintBy is blank.
                        using (MySqlCommand command = new MySqlCommand(@"
UPDATE work_order_trazability
   SET reprint_serial = @reprint_serial,
       reprint_count = COALESCE(reprint_count, 0) + 1,
       last_reprint_at = NOW(),
       printed_by = @reprint_by
 WHERE work_order = @work_order
   AND batch = @batch;", connection, transaction))
                        {
                            command.Parameters.AddWithValue("@work_order", workOrder);
                            command.Parameters.AddWithValue("@batch", batch);
                            command.Parameters.AddWithValue("@reprint_serial", reprintSerial);
                            command.Parameters.AddWithValue("@reprint_by", string.IsNullOrWhiteSpace(reprintBy) ? DBNull.Value : (object)reprintBy.Trim());
                            // Zero affected rows also undoes the log insert above, so this method
                            // commits no log entry without its trace update.
                            if (command.ExecuteNonQuery() == 0)
                            {
                                transaction.Rollback();
                                error = "No se encontro el batch en work_order_trazability para actualizar el serial de reimpresion.";
                                return false;
                            }
                        }

                        transaction.Commit();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Opens its own connection and returns LoadLastReprints for the trimmed work order,
        /// mapping each batch to its highest logged serial with case-insensitive keys. A blank
        /// argument returns an empty map without touching the database, and any exception is
        /// written to the console and also yields an empty map, so an empty result can mean either
        /// no logs or a failed query.
        /// </summary>
        public static Dictionary<string, string> GetLastReprintsForWorkOrder(string workOrder)
        {
            Dictionary<string, string> lastReprints = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(workOrder))
                return lastReprints;

            try
            {
                using (MySqlConnection connection = Conexion.ObtenerConexion())
                {
                    connection.Open();
                    EnsureSchema(connection);
                    return LoadLastReprints(connection, workOrder.Trim());
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("[OLS REPRINT] GetLastReprintsForWorkOrder: " + ex.Message);
                return lastReprints;
            }
        }

        /// <summary>
        /// Groups reprint_logs by batch for one work order on an already open connection and keeps
        /// MAX(reprint_serial), a string maximum; for equal-width serials such as R002 and R010
        /// that matches the numeric maximum. Rows with a blank batch are skipped, and a blank
        /// maximum is stored as R000. Because keys ignore case, batches differing only in case
        /// share one entry and the later row wins.
        /// </summary>
        private static Dictionary<string, string> LoadLastReprints(MySqlConnection connection, string workOrder)
        {
            Dictionary<string, string> lastReprints = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            using (MySqlCommand command = new MySqlCommand(@"
SELECT batch, MAX(reprint_serial) AS lastReprint
FROM reprint_logs
WHERE work_order = @work_order
GROUP BY batch;", connection))
            {
                command.Parameters.AddWithValue("@work_order", workOrder);

                using (MySqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string batch = ReadString(reader, "batch");
                        if (!string.IsNullOrWhiteSpace(batch))
                            lastReprints[batch] = string.IsNullOrWhiteSpace(ReadString(reader, "lastReprint")) ? "R000" : ReadString(reader, "lastReprint");
                    }
                }
            }

            return lastReprints;
        }

        /// <summary>
        /// Makes the three tables usable on the database the connection points at: CREATE TABLE IF
        /// NOT EXISTS builds each table with its indexes when absent, and the EnsureColumn calls
        /// then add any listed column an existing table lacks. It runs on every public database
        /// call, costing one INFORMATION_SCHEMA query per listed column each time. Columns already
        /// present are never altered, so their types and defaults stay as they are.
        /// </summary>
        private static void EnsureSchema(MySqlConnection connection)
        {
            ExecuteNonQuery(connection, @"
CREATE TABLE IF NOT EXISTS list_workorders (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  work_order VARCHAR(80) NOT NULL,
  number_part VARCHAR(120) NULL,
  description VARCHAR(255) NULL,
  snp INT NULL DEFAULT 0,
  planned INT NULL DEFAULT 0,
  balance INT NULL DEFAULT 0,
  ok_total INT NULL DEFAULT 0,
  reject_total INT NULL DEFAULT 0,
  created DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  updated DATETIME NULL DEFAULT NULL,
  UNIQUE KEY ux_list_workorders_work_order (work_order)
);");

            ExecuteNonQuery(connection, @"
CREATE TABLE IF NOT EXISTS work_order_trazability (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  work_order_id INT NOT NULL,
  work_order VARCHAR(80) NOT NULL,
  number_part VARCHAR(120) NULL,
  ok_qty INT NULL DEFAULT 0,
  reject_qty INT NULL DEFAULT 0,
  batch VARCHAR(120) NOT NULL,
  label_batch VARCHAR(160) NULL,
  snp INT NULL DEFAULT 0,
  box INT NULL DEFAULT 0,
  type_label VARCHAR(80) NULL,
  scanned TINYINT(1) NULL DEFAULT 0,
  printed_by VARCHAR(120) NULL,
  reprint_serial VARCHAR(20) NOT NULL DEFAULT 'R000',
  reprint_count INT NOT NULL DEFAULT 0,
  last_reprint_at DATETIME NULL DEFAULT NULL,
  created DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  updated DATETIME NULL DEFAULT NULL,
  KEY idx_work_order_trazability_work_order_id (work_order_id),
  KEY idx_work_order_trazability_work_order_batch (work_order, batch)
);");

            ExecuteNonQuery(connection, @"
CREATE TABLE IF NOT EXISTS reprint_logs (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  trazability_id INT NULL,
  work_order VARCHAR(80) NOT NULL,
  batch VARCHAR(120) NOT NULL,
  reprint_serial VARCHAR(20) NOT NULL,
  userPrinted VARCHAR(120) NULL,
  reprint_by VARCHAR(120) NULL,
  reason VARCHAR(255) NULL,
  printer_ip VARCHAR(120) NULL,
  created DATETIME NULL DEFAULT NULL,
  created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  KEY idx_reprint_logs_trazability_id (trazability_id),
  KEY idx_reprint_logs_work_order_batch (work_order, batch)
);");

            // NOT NULL text columns are added with DEFAULT '', which rows already in the table
            // receive.
            EnsureColumn(connection, "list_workorders", "work_order", "VARCHAR(80) NOT NULL DEFAULT ''");
            EnsureColumn(connection, "list_workorders", "number_part", "VARCHAR(120) NULL");
            EnsureColumn(connection, "list_workorders", "description", "VARCHAR(255) NULL");
            EnsureColumn(connection, "list_workorders", "snp", "INT NULL DEFAULT 0");
            EnsureColumn(connection, "list_workorders", "planned", "INT NULL DEFAULT 0");
            EnsureColumn(connection, "list_workorders", "balance", "INT NULL DEFAULT 0");
            EnsureColumn(connection, "list_workorders", "ok_total", "INT NULL DEFAULT 0");
            EnsureColumn(connection, "list_workorders", "reject_total", "INT NULL DEFAULT 0");
            EnsureColumn(connection, "list_workorders", "created", "DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP");

            EnsureColumn(connection, "work_order_trazability", "work_order_id", "INT NOT NULL DEFAULT 0");
            EnsureColumn(connection, "work_order_trazability", "work_order", "VARCHAR(80) NOT NULL DEFAULT ''");
            EnsureColumn(connection, "work_order_trazability", "number_part", "VARCHAR(120) NULL");
            EnsureColumn(connection, "work_order_trazability", "ok_qty", "INT NULL DEFAULT 0");
            EnsureColumn(connection, "work_order_trazability", "reject_qty", "INT NULL DEFAULT 0");
            EnsureColumn(connection, "work_order_trazability", "batch", "VARCHAR(120) NOT NULL DEFAULT ''");
            EnsureColumn(connection, "work_order_trazability", "label_batch", "VARCHAR(160) NULL");
            EnsureColumn(connection, "work_order_trazability", "snp", "INT NULL DEFAULT 0");
            EnsureColumn(connection, "work_order_trazability", "box", "INT NULL DEFAULT 0");
            EnsureColumn(connection, "work_order_trazability", "type_label", "VARCHAR(80) NULL");
            EnsureColumn(connection, "work_order_trazability", "scanned", "TINYINT(1) NULL DEFAULT 0");
            EnsureColumn(connection, "work_order_trazability", "printed_by", "VARCHAR(120) NULL");
            EnsureColumn(connection, "work_order_trazability", "reprint_serial", "VARCHAR(20) NOT NULL DEFAULT 'R000'");
            EnsureColumn(connection, "work_order_trazability", "reprint_count", "INT NOT NULL DEFAULT 0");
            EnsureColumn(connection, "work_order_trazability", "last_reprint_at", "DATETIME NULL DEFAULT NULL");
            EnsureColumn(connection, "work_order_trazability", "created", "DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP");

            EnsureColumn(connection, "reprint_logs", "trazability_id", "INT NULL");
            EnsureColumn(connection, "reprint_logs", "work_order", "VARCHAR(80) NOT NULL DEFAULT ''");
            EnsureColumn(connection, "reprint_logs", "batch", "VARCHAR(120) NOT NULL DEFAULT ''");
            EnsureColumn(connection, "reprint_logs", "reprint_serial", "VARCHAR(20) NOT NULL DEFAULT 'R000'");
            EnsureColumn(connection, "reprint_logs", "userPrinted", "VARCHAR(120) NULL");
            EnsureColumn(connection, "reprint_logs", "reprint_by", "VARCHAR(120) NULL");
            EnsureColumn(connection, "reprint_logs", "reason", "VARCHAR(255) NULL");
            EnsureColumn(connection, "reprint_logs", "printer_ip", "VARCHAR(120) NULL");
            EnsureColumn(connection, "reprint_logs", "created", "DATETIME NULL DEFAULT NULL");
            EnsureColumn(connection, "reprint_logs", "created_at", "DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP");
        }

        /// <summary>
        /// Adds one column when INFORMATION_SCHEMA shows it missing from the table in the current
        /// database, given by DATABASE(); an existing column is left as is. The table, column and
        /// definition are concatenated into the ALTER TABLE text because SQL identifiers cannot be
        /// bound as parameters; every call in this class passes constants from EnsureSchema.
        /// </summary>
        private static void EnsureColumn(MySqlConnection connection, string tableName, string columnName, string definition)
        {
            using (MySqlCommand command = new MySqlCommand(@"
SELECT COUNT(*)
FROM INFORMATION_SCHEMA.COLUMNS
WHERE TABLE_SCHEMA = DATABASE()
  AND TABLE_NAME = @table
  AND COLUMN_NAME = @column;", connection))
            {
                command.Parameters.AddWithValue("@table", tableName);
                command.Parameters.AddWithValue("@column", columnName);
                int count = Convert.ToInt32(command.ExecuteScalar());
                if (count == 0)
                    ExecuteNonQuery(connection, "ALTER TABLE " + tableName + " ADD COLUMN " + columnName + " " + definition + ";");
            }
        }

        /// <summary>
        /// Runs a statement that returns no rows on the given open connection, outside any
        /// transaction.
        /// </summary>
        private static void ExecuteNonQuery(MySqlConnection connection, string sql)
        {
            using (MySqlCommand command = new MySqlCommand(sql, connection))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the id of the list_workorders row for the trimmed work order, updating its
        /// header fields when it exists and inserting it otherwise; both paths run in the caller's
        /// transaction. On update the work_order text and created stay as stored; on insert created
        /// is set to NOW() and the id comes from LastInsertedId.
        /// </summary>
        private static int GetOrSaveWorkOrder(MySqlConnection connection, MySqlTransaction transaction, string workOrder,
            string numberPart, string description, int snp, int planned, int balance, int okTotal, int rejectTotal)
        {
            using (MySqlCommand command = new MySqlCommand(@"
SELECT id
FROM list_workorders
WHERE work_order = @work_order
LIMIT 1;", connection, transaction))
            {
                command.Parameters.AddWithValue("@work_order", workOrder.Trim());
                object existing = command.ExecuteScalar();
                if (existing != null && existing != DBNull.Value)
                {
                    using (MySqlCommand updateCommand = new MySqlCommand(@"
UPDATE list_workorders
   SET number_part = @number_part,
       description = @description,
       snp = @snp,
       planned = @planned,
       balance = @balance,
       ok_total = @ok_total,
       reject_total = @reject_total
 WHERE id = @id;", connection, transaction))
                    {
                        AddWorkOrderParameters(updateCommand, workOrder, numberPart, description, snp, planned, balance, okTotal, rejectTotal);
                        updateCommand.Parameters.AddWithValue("@id", Convert.ToInt32(existing));
                        updateCommand.ExecuteNonQuery();
                    }

                    return Convert.ToInt32(existing);
                }
            }

            // Reached only when the SELECT found no row; that command is already disposed here.
            using (MySqlCommand insertCommand = new MySqlCommand(@"
INSERT INTO list_workorders
  (work_order, number_part, description, snp, planned, balance, ok_total, reject_total, created)
VALUES
  (@work_order, @number_part, @description, @snp, @planned, @balance, @ok_total, @reject_total, NOW());", connection, transaction))
            {
                AddWorkOrderParameters(insertCommand, workOrder, numberPart, description, snp, planned, balance, okTotal, rejectTotal);
                insertCommand.ExecuteNonQuery();
                return Convert.ToInt32(insertCommand.LastInsertedId);
            }
        }

        /// <summary>
        /// Binds the header parameters shared by the insert and the update in GetOrSaveWorkOrder; a
        /// blank number part or description becomes NULL, while the numeric totals are written as
        /// passed, zero included.
        /// </summary>
        private static void AddWorkOrderParameters(MySqlCommand command, string workOrder, string numberPart, string description,
            int snp, int planned, int balance, int okTotal, int rejectTotal)
        {
            command.Parameters.AddWithValue("@work_order", workOrder.Trim());
            command.Parameters.AddWithValue("@number_part", string.IsNullOrWhiteSpace(numberPart) ? DBNull.Value : (object)numberPart.Trim());
            command.Parameters.AddWithValue("@description", string.IsNullOrWhiteSpace(description) ? DBNull.Value : (object)description.Trim());
            command.Parameters.AddWithValue("@snp", snp);
            command.Parameters.AddWithValue("@planned", planned);
            command.Parameters.AddWithValue("@balance", balance);
            command.Parameters.AddWithValue("@ok_total", okTotal);
            command.Parameters.AddWithValue("@reject_total", rejectTotal);
        }

        private static void AddTraceParameters(MySqlCommand command, int workOrderId, string workOrder, string numberPart,
            int okQty, int rejectQty, string batch, string labelBatch, int snp, int box, string typeLabel, string printedBy)
        {
            command.Parameters.AddWithValue("@work_order_id", workOrderId);
            command.Parameters.AddWithValue("@work_order", workOrder.Trim());
            command.Parameters.AddWithValue("@number_part", string.IsNullOrWhiteSpace(numberPart) ? DBNull.Value : (object)numberPart.Trim());
            command.Parameters.AddWithValue("@ok_qty", okQty);
            command.Parameters.AddWithValue("@reject_qty", rejectQty);
            command.Parameters.AddWithValue("@batch", batch.Trim());
            command.Parameters.AddWithValue("@label_batch", string.IsNullOrWhiteSpace(labelBatch) ? DBNull.Value : (object)labelBatch.Trim());
            command.Parameters.AddWithValue("@snp", snp);
            command.Parameters.AddWithValue("@box", box);
            command.Parameters.AddWithValue("@type_label", string.IsNullOrWhiteSpace(typeLabel) ? DBNull.Value : (object)typeLabel.Trim());
            command.Parameters.AddWithValue("@printed_by", string.IsNullOrWhiteSpace(printedBy) ? DBNull.Value : (object)printedBy.Trim());
        }

        /// <summary>
        /// Writes the single ORIGINAL log entry for a trace row, with serial R000 and the printing
        /// user, unless one already exists for that row; a non-positive id skips it. Both queries
        /// run in the caller's transaction, so they see a trace row inserted earlier in that same
        /// transaction.
        /// </summary>
        private static void InsertOriginalReprintLogIfMissing(MySqlConnection connection, MySqlTransaction transaction,
            int trazabilityId, string workOrder, string batch, string printedBy)
        {
            if (trazabilityId <= 0)
                return;

            using (MySqlCommand countCommand = new MySqlCommand(@"
SELECT COUNT(*)
FROM reprint_logs
WHERE trazability_id = @trazability_id
  AND reason = 'ORIGINAL';", connection, transaction))
            {
                countCommand.Parameters.AddWithValue("@trazability_id", trazabilityId);
                if (Convert.ToInt32(countCommand.ExecuteScalar()) > 0)
                    return;
            }

            using (MySqlCommand command = new MySqlCommand(@"
INSERT INTO reprint_logs
  (trazability_id, work_order, batch, reprint_serial, userPrinted, reason, created, created_at)
VALUES
  (@trazability_id, @work_order, @batch, 'R000', @userPrinted, 'ORIGINAL', NOW(), NOW());", connection, transaction))
            {
                command.Parameters.AddWithValue("@trazability_id", trazabilityId);
                command.Parameters.AddWithValue("@work_order", workOrder.Trim());
                command.Parameters.AddWithValue("@batch", batch.Trim());
                command.Parameters.AddWithValue("@userPrinted", string.IsNullOrWhiteSpace(printedBy) ? DBNull.Value : (object)printedBy.Trim());
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Finds the id of the first trace row with exactly this work order and batch text, or 0
        /// when none matches.
        /// </summary>
        private static int GetTrazabilityId(MySqlConnection connection, MySqlTransaction transaction, string workOrder, string batch)
        {
            using (MySqlCommand command = new MySqlCommand(@"
SELECT id
FROM work_order_trazability
WHERE work_order = @work_order
  AND batch = @batch
LIMIT 1;", connection, transaction))
            {
                command.Parameters.AddWithValue("@work_order", workOrder);
                command.Parameters.AddWithValue("@batch", batch);
                object value = command.ExecuteScalar();
                return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value);
            }
        }

        /// <summary>
        /// Reads a column by name as text; NULL becomes an empty string, so callers test results
        /// with IsNullOrWhiteSpace rather than for null.
        /// </summary>
        private static string ReadString(MySqlDataReader reader, string name)
        {
            object value = reader[name];
            return value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value);
        }

        /// <summary>
        /// Reads a column as int through its text form; NULL and any text that is not a whole
        /// number in int range give 0, so a stored 0 cannot be told apart from a missing value.
        /// </summary>
        private static int ReadInt(MySqlDataReader reader, string name)
        {
            object value = reader[name];
            if (value == null || value == DBNull.Value)
                return 0;

            int result;
            return int.TryParse(Convert.ToString(value), out result) ? result : 0;
        }

        /// <summary>
        /// Reads a flag column: text True or False parses directly, otherwise an integer reading
        /// counts any non-zero value as true; NULL and unparsable values give false. Example: 1
        /// gives true and 0 gives false.
        /// </summary>
        private static bool ReadBool(MySqlDataReader reader, string name)
        {
            object value = reader[name];
            if (value == null || value == DBNull.Value)
                return false;

            bool result;
            if (bool.TryParse(Convert.ToString(value), out result))
                return result;

            int asInt;
            return int.TryParse(Convert.ToString(value), out asInt) && asInt != 0;
        }
    }
}
