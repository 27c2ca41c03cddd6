/*
 * Records finished boxes of pieces for a work order and prints their labels.
 * InsertByPieceReportRealese reads the first row of the work-order table and takes the next box
 * number from MySQL report_realease. It builds a fixed-width QR text whose layout depends on
 * Program.modo, then inserts one row per scanned piece in a single transaction, retrying up to
 * three times. Imprimir_ClickLabelSNP picks a printer and builds a serial according to the active
 * backflush mode (Program.ModoSinBackflushActivo / ModoNewBackflushActivo / Program.sap), prints,
 * and mirrors the label to OLS reprint storage and the Ixnedor client. Helper methods count HANA
 * OPTM_SFES_MO rows per work order and encode dates as letters.
 */
using System;
using System.Collections.Generic;
using System.Media;
using System.Text;
using System.Drawing.Printing;
using System.Data;
using System.Data.Odbc;
using System.Windows.Forms;
using System.Globalization;
using MySql.Data.MySqlClient;

using System.Data.Common;
using System.Linq;
using BelreVex.Classes_Modelo_labels;
using BelreVex.ConexionIxnedor;

namespace BelreVex.Consulta_Altas.SAP
{
    public partial class WorkS
    {
        /// <summary>
        /// INSERT a OPTM_SFES_MO en SAP HANA SIN llamar Connection.Close()
        /// (la conexion es singleton compartida y se esta reutilizando).
        /// Trabaja solo sobre la conexion dada y hace commit en su propia
        /// transaccion.
        /// </summary>
        private static bool insertHannaData(OdbcConnection oCon, int RefEntryHanna, string workOrder, string numeroParte, string snp, string loteWO, string operacion, string operatorName)
        {
            // In no-backflush mode nothing is written, but true is returned so callers carry on as
            // if the HANA insert succeeded.
            if (Program.ModoSinBackflushActivo())
            {
                Console.WriteLine("Modo sin backflush activo: se omite INSERT en SAP HANA para WO " + workOrder + ".");
                return true;
            }
            // The caller owns the connection; a null or not-open connection yields false without
            // trying to open it.
            if (oCon == null || oCon.State != ConnectionState.Open) return false;
            // One timestamp feeds both the start and the end date/time columns, so a row always
            // has start equal to end.
            DateTime nowH = DateTime.Now;
            string fechaHoraStringH = nowH.ToString("yyyy-MM-dd");
            string horaMinutoH = nowH.ToString("HH:mm:ss");
            // The transaction is scoped to this single INSERT, so a commit here does not include
            // any other work on the shared connection.
            using (OdbcTransaction trans = oCon.BeginTransaction())
            {
                try
                {
                    string insertQuery = @"
                INSERT INTO ""OPTM_SFES_MO""        REJQTY
                (""DocEntry"", ""OPTM_WO"", ""OPTM_FROM_OPR"", ""OPTM_TO_OPR"",
                ""OPTM_PRODQTY"", ""OPTM_INSPCTQTY"", ""OPTM_PASSEDQTY"", ""OPTM_REJCTDQTY"",
                ""OPTM_START_DATE"", ""OPTM_START_TIME"", ""OPTM_END_DATE"", ""OPTM_END_TIME"",
                ""OPTM_REMRKS"", ""OPTM_CREATE_DATETIME"", ""OPTM_CREATED_BY"",
                ""OPTM_SYNC_STATUS"", ""OPTM_REF_ENTRY"", ""OPTM_ERROR"",""OPTM_TASKREMARK"")
                VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";
                    // ODBC "?" placeholders bind by position, so the AddWithValue calls below must
                    // stay in exactly the column order of the INSERT list.
                    using (OdbcCommand comando1 = new OdbcCommand(insertQuery, oCon))
                    {
                        comando1.Transaction = trans;
                        // Positions 1-4: DocEntry, OPTM_WO, and the same operation value for both
                        // FROM_OPR and TO_OPR.
                        comando1.Parameters.AddWithValue("?", RefEntryHanna);
                        comando1.Parameters.AddWithValue("?", workOrder);
                        comando1.Parameters.AddWithValue("?", operacion);
                        comando1.Parameters.AddWithValue("?", operacion);
                        // Positions 5-8: produced = snp, inspected = 0, passed = snp, rejected =
                        // 0; for example, snp "24" records 24 produced and 24 passed.
                        comando1.Parameters.AddWithValue("?", snp);
                        comando1.Parameters.AddWithValue("?", 0);
                        comando1.Parameters.AddWithValue("?", snp);
                        comando1.Parameters.AddWithValue("?", 0);
                        comando1.Parameters.AddWithValue("?", fechaHoraStringH);
                        comando1.Parameters.AddWithValue("?", horaMinutoH);
                        comando1.Parameters.AddWithValue("?", fechaHoraStringH);
                        comando1.Parameters.AddWithValue("?", horaMinutoH);
                        // Positions 13-19: remarks = snp, empty create datetime, created-by
                        // "manager", sync status 0, ref entry 0, empty error text, and the
                        // operator name as task remark.
                        comando1.Parameters.AddWithValue("?", snp);
                        comando1.Parameters.AddWithValue("?", "");
                        comando1.Parameters.AddWithValue("?", "manager");
                        comando1.Parameters.AddWithValue("?", 0);
                        comando1.Parameters.AddWithValue("?", 0);
                        comando1.Parameters.AddWithValue("?", "");
                        comando1.Parameters.AddWithValue("?", operatorName);
                        comando1.ExecuteNonQuery();
                    }
                    trans.Commit();
                    return true;
                }
                catch (Exception ex)
                {
                    // Rollback errors are swallowed so the original exception message is the one
                    // logged; the method then reports false instead of throwing.
                    try { trans.Rollback(); } catch { }
                    Console.WriteLine("❌ Error insertHannaData multi: " + ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns false when report_realease already holds as many rows for the work order as
        /// planned. For example, planned 50.0 with 50 rows blocks, while 49 rows allows one more.
        /// </summary>
        public static bool PuedeRegistrar(string workOrder, double quantityPlanned)
        {
            int totalRegistros;

            MySqlConnection conexion = Conexion.ObtenerConexion();

            try
            {
                // An exception from Open is not caught here; it propagates to the caller after the
                // finally block disposes the connection.
                conexion.Open();

                string query = @"
                SELECT COUNT(*) 
                  FROM report_realease 
                 WHERE work_order = @work_order";

                using (MySqlCommand cmd = new MySqlCommand(query, conexion))
                {
                    cmd.Parameters.AddWithValue("@work_order", workOrder);

                    try
                    {
                        object result = cmd.ExecuteScalar();
                        totalRegistros = Convert.ToInt32(result);
                    }
                    catch (MySqlException ex)
                    {
                        // Only MySQL errors from the COUNT query are turned into a message and a
                        // false result; other exception types propagate.
                        MostrarMensajeTemporal("Error conexion mysql", 2);

                        Console.WriteLine(ex);
                        return false;
                    }
                }

                // The integer row count is compared against the double plan, so a fractional plan
                // such as 49.5 blocks once 50 rows exist.
                if (totalRegistros >= quantityPlanned)
                {
                    MostrarMensajeTemporal("❗ Ya se ha completado la cantidad planificada.\nNo se puede continuar con el registro.", 2);
                    return false;
                }

                return true;
            }
            finally
            {
                conexion?.Dispose();        // <-- AQUI SE EJECUTA SIEMPRE
            }
        }
        /// <summary>
        /// Inserta en las tablas pieza por pieza, tomando el zenlanix y los mismos datos.
        /// </summary>
        public static bool InsertByPieceReportRealese(DataTable dtWorkOrder, int snp,List<Registro> registros)
        {
            // Both inputs are required: without a work-order row or at least one scanned piece,
            // nothing is built or inserted and false is returned.
            if (dtWorkOrder == null || dtWorkOrder.Rows.Count == 0)
                return false;

            if (registros == null || registros.Count == 0)
                return false;

            bool result = false;

            try
            {
                // Only the first row is read; every piece inserted in this call shares that work
                // order's part, PO and RAN data.
                DataRow row = dtWorkOrder.Rows[0];

                string workOrder = row["Work Order"].ToString().Trim();
                string numeroParte = row["Número Parte"].ToString().Trim();
                string descripcion = row["Descripción"].ToString().Trim();
                string unidPorPallet = row["Unid por Pallet"].ToString().Trim();
                string fgAlm = row["FGAlm"].ToString().Trim();
                string fgCantPlan = row["FGCantPlan"].ToString().Trim();
                string fgCantOK = row["FGCantOK"].ToString().Trim();
                string fgCantScr = row["FGCantScr"].ToString().Trim();
                string etiquetaIndividual = row["EtiquetaIndividual"].ToString().Trim();
                string ownerOls = row["OLS"].ToString().Trim();
                string descEtiqSimp = row["DescEtiquSimp"].ToString().Trim();

                string sUranio = row["U_OPTM_RAN"].ToString().Trim();
                string sOutput = row["U_PO"].ToString().Trim();
                string sProject = row["U_PO_Line"].ToString().Trim();

                // The SNP written to the rows and QR comes from Program.snp, not from the snp
                // parameter.
                string sark = Program.snp.ToString();

                string qty = row["QuantityRealese"].ToString().Trim();
                string shipDate = row["SHIPDATE"].ToString().Trim();
                string cardCode = row["CardCode"].ToString().Trim();
                string createDate = row["CreateDate"].ToString().Trim();
                string docNum = row["DocNum"].ToString().Trim();

                Console.WriteLine("ENTRO A INSERTNV");

                // ============================================================
                // Normaliza U_PO_Line segun el Gluer activo (Program.modo):
                //   - VENTILAS / FRONTIER -> 2 posiciones zero-padded ("08").
                //   - BOOKERON u otros -> 3 posiciones zero-padded ("008").
                // Si la columna no es numerica se rellena con ceros a la izquierda.
                // ============================================================
                if (Program.modo == "VENTILAS" || Program.modo == "FRONTIER")
                {
                    int linea;
                    // Numeric values are re-formatted, so "8" becomes "08" and "008" also becomes
                    // "08". Non-numeric text is only left-padded, so a longer string is kept as
                    // is.
                    if (int.TryParse(sProject, out linea))
                        sProject = linea.ToString("D2");   // "06", "08", "10"...
                    else
                        sProject = sProject.PadLeft(2, '0');
                }
                else
                {
                    // Bookeron y otros gluers: mantener AAAAA-PPPPPP-LLL.
                    int linea;
                    // Same rule with three digits: "8" becomes "008", "12" becomes "012".
                    if (int.TryParse(sProject, out linea))
                        sProject = linea.ToString("D3");
                    else
                        sProject = sProject.PadLeft(3, '0');
                }

                int lastBox = 0;
                string consultaMysql = @"
  SELECT COALESCE(MAX(box), 0) AS last_box
  FROM report_realease
  WHERE number_part = @np AND po = @po AND po_line = @pol;
";
                // The box lookup is keyed by part, PO and the normalized PO line. sProject must be
                // normalized before this query, or "8" and "08" would count as different lines.
                using (var cnBox = Conexion.ObtenerConexion())
                {
                    cnBox.Open();
                    using (var cmdBox = new MySqlCommand(consultaMysql, cnBox))
                    {
                        cmdBox.Parameters.AddWithValue("@np", numeroParte);
                        cmdBox.Parameters.AddWithValue("@po", sOutput);
                        cmdBox.Parameters.AddWithValue("@pol", sProject);
                        object resBox = cmdBox.ExecuteScalar();
                        if (resBox != null && resBox != DBNull.Value)
                        {
                            // A non-numeric result leaves lastBox at 0, so numbering restarts at
                            // box 1.
                            int.TryParse(resBox.ToString(), out lastBox);
                        }
                    }
                }

                // For example, MAX(box) = 4 gives box 5, and consecutive below becomes "005"; an
                // empty history gives 0, so box 1.
                int nextBox = lastBox + 1; 
                // Usar el ultimo Box real guardado. Si todavia no existe ninguno, usar 1.
                int noCaja = nextBox;
                // ==========================================================
                // CONFIGURACIÓN AUTOMATIZADA
                // ==========================================================
                DateTime hoy = DateTime.Now;

                // Fecha en formato Juliano: YYYY + MM + Día como letras
                string iDate = GenerarFecha(hoy);

                string lastLote = string.Empty;
                string serialNumber = "";

                // Fecha con formato YYYYMMDD para SAP
                string strFechaActual = shipDate;
                // shipDate a veces trae "a. m." / "p. m." en vez de "AM"/"PM".
                // Normaliza primero:
                string formattedDate = strFechaActual.ToString().Trim().ToLower();
                // Text is lower-cased first, so "15/03/2025 02:30:00 p. m." becomes "... pm" and
                // then "... PM" after the replacement. "tt" parsing in es-MX is then attempted,
                // and if that fails the permissive parse runs.
                formattedDate = formattedDate.Replace("a. m.", "AM").Replace("p. m.", "PM");
                string[] formatos = { "dd/MM/yyyy hh:mm:ss tt", "dd/MM/yyyy hh:mm tt", "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy" };
                CultureInfo culturaEspanol = new CultureInfo("es-MX");
                DateTime fechaConvertida;
                // If neither the exact formats nor the permissive parse succeed, a FormatException
                // is thrown; the outer catch shows it and the method returns false without
                // inserting anything.
                if (!DateTime.TryParseExact(formattedDate, formatos, culturaEspanol, DateTimeStyles.None, out fechaConvertida))
                {
                    // Fallback: parser permisivo
                    if (!DateTime.TryParse(formattedDate, culturaEspanol, DateTimeStyles.None, out fechaConvertida))
                        throw new FormatException("No pude interpretar SHIPDATE: '" + formattedDate + "'");
                }
                string fechaFormateada = fechaConvertida.ToString("yyyyMMdd");

                string header = "!GP?E";
                if (Program.modo == "VENTILAS" || Program.modo == "FRONTIER")
                    header = "!GP?E";
                else
                    header = "!CKSTR?V40131";
                string itemNo = workOrder.ToString().Trim();
                string lote = "KM";
                string stor = "WH";
                string qr = "";
                if (Program.modo == "VENTILAS" || Program.modo == "FRONTIER")
                {
                    // PO separado en base y sufijo; el sufijo lleva la linea.
                    string[] poParts = sOutput.Split(new char[] { '-' }, 2);
                    string poBase = poParts.Length != 0 ? poParts[0].Trim() : "";
                    string poSuffix = poParts.Length == 2 ? poParts[1].Trim() + "-" + sProject : "";
                    // PadRight only widens, never cuts, so each segment has at least the shown
                    // width: 5 + 25 + 6 + 20 + 9 = 65 characters when no value is longer.
                    qr = header +
                    numeroParte.PadRight(25, ' ') +
                    sark.PadRight(6, ' ') +
                    poBase.PadRight(20, ' ') +
                    poSuffix.PadRight(9, ' ');
                }
                else
                {
                    // Fixed-width layout: header padded to 17, item 25, lote 10, storage 10,
                    // eight-digit ship date, "P" plus part (24), "Q" plus SNP zero-padded to nine
                    // digits, PO plus line unpadded, then "A" plus RAN (14).
                    qr = header.PadRight(17, ' ') +
                    itemNo.PadRight(25, ' ') +
                    lote.PadRight(10, ' ') +
                    stor.PadRight(10, ' ') +
                    fechaFormateada + "P" +
                    numeroParte.ToString().PadRight(24, ' ') +
                    "Q" + sark.ToString().PadLeft(9, '0') +
                    sOutput.ToString().Trim() + sProject.ToString().Trim() +
                    "A" + sUranio.ToString().PadRight(14, ' ');
                }
                Console.WriteLine("PASANDO EL QUANTITY");

                Console.WriteLine("ULTIMO LASTLOTEZENLANIX      " + lastLote);
                string now = DateTime.Now.ToString("yyyyMMdd");
                string release = "!CKEND?";
                string fooresigth = new string(' ', 100);
                // The box number zero-padded to three digits; it is the suffix of the serial in
                // both layouts.
                string consecutive = noCaja.ToString("D3");
                string gluer = "";
                string emp = "";

                // ==========================================================
                // PARTE FINAL: LÓGICA POR MARCA (VENTILAS / OTROS GLUERS)
                // ==========================================================
                if (Program.modo == "VENTILAS" || Program.modo == "FRONTIER")
                {
                    // Base = PO + linea + fecha codificada; se completa con el consecutivo de caja.
                    gluer = sOutput + sProject + iDate;

                    // The serial is the fixed "1433500" prefix followed by the three-digit box, so
                    // box 5 gives "1433500005".
                    serialNumber = "1433500" + consecutive;
                    emp = gluer + consecutive;

                    // These segments add 10 + 25 + 20 + 10 + 12 + 10 + 15 + 19 = 121 characters.
                    // With the 65 above, that is 186 when no value overflows its width.
                    qr += serialNumber.PadRight(10, ' ') +
                          numeroParte.PadRight(25, ' ') +
                          "1433500".PadRight(20, ' ') +
                          now.PadRight(10, ' ') +
                          itemNo.PadRight(12, ' ') +
                          "Q" + sark.ToString().PadLeft(9, '0') +
                          "A" + sUranio.ToString().PadRight(14, ' ') +
                          emp.PadRight(19, ' ');

                    string end = "!END?";
                    int totalTarget = 196;
                    // Continuing the example: 196 - 186 - 5 = 5 spaces are inserted before
                    // "!END?", so the QR ends at exactly 196 characters.
                    int padNeeded = totalTarget - qr.Length - end.Length;

                    // When long values push the text past the target, padding spaces are removed
                    // starting from the end until it fits. If too few spaces exist, padNeeded is
                    // clamped to 0 and the text stays longer than 196.
                    if (padNeeded < 0)
                    {
                        StringBuilder sbQ = new StringBuilder(qr);
                        for (int k = sbQ.Length - 1; padNeeded < 0 && k >= 0; k--)
                        {
                            if (sbQ[k] == ' ') { sbQ.Remove(k, 1); padNeeded++; }
                        }
                        qr = sbQ.ToString();
                        padNeeded = Math.Max(0, totalTarget - qr.Length - end.Length);
                    }
                    qr += new string(' ', padNeeded) + end;
                }
                else
                {
                    // BOOKERON y otros: número base = PO + linea + fecha codificada.
                    string numberFinal = sOutput + sProject + iDate;
                    // The serial is the PO, the line, the letter date and the box, for example PO
                    // "12345", line "008", date "ICF" and box 5 give "12345008ICF005".
                    serialNumber = numberFinal + consecutive;
                    // Appended after the base layout: "S" plus serial padded to 16, today's
                    // yyyyMMdd, 100 spaces, and the closing marker.
                    qr += "S" + serialNumber.PadRight(16, ' ') +
                          now +
                          fooresigth +
                          release;
                }

                // ==========================================================
                // INSERCIÓN EN BASE DE DATOS
                // ==========================================================
                var reportData = new List<Dictionary<string, object>>();

                foreach (Registro reg in registros)
                {
                    // NoLugarEnCaja is the piece's position inside the box and becomes
                    // id_piece_snp.
                    int verifiedBox = reg.NoLugarEnCaja;

                    // Fecha y hora del registro
                    DateTime now1 = DateTime.Parse(reg.Fecha);
                    DateTime now2 = DateTime.Parse(reg.Hora);

                    string fecha = now1.ToString("yyyy-MM-dd");
                    string hora = now2.ToString("HH:mm:ss");

                    // El zenlanix debe quedar siempre con el consecutivo real de caja.
                    lastLote = string.Format("{0}-{1}-{2}",
                        workOrder,
                        noCaja,
                        verifiedBox);

                    // Every piece shares the same box, serial and QR; only id_piece_snp,
                    // lote_zenlanix and the created/updated timestamps differ per piece.
                    var data = new Dictionary<string, object>
                    {
                        { "@work_order", workOrder },
                        { "@number_part", numeroParte },
                        { "@description", descripcion },
                        { "@ran", sUranio },
                        { "@po", sOutput },
                        { "@po_line", sProject },
                        { "@snp", sark },
                        { "@snp_pallet", unidPorPallet },
                        { "@id_piece_snp", verifiedBox },
                        { "@box", noCaja },
                        { "@quantity_realese", qty },
                        { "@lote_zenlanix", lastLote },
                        { "@serial_number", serialNumber },
                        { "@qr_code", qr },
                        { "@operator", Program.nombre },
                        { "@shipping_date", shipDate },
                        { "@database", HanaConnectionManager.dataBaseString },
                        { "@created", fecha + " " + hora },
                        { "@updated", fecha + " " + hora }
                    };

                    reportData.Add(data); // ← AGREGA A LA LISTA, NO ASIGNA
                }

                // ============================================================
                // INSERT: las piezas se insertan una por una dentro de una
                // sola transaccion; si falla se reintenta hasta 3 veces.
                // ============================================================
                var sb = new StringBuilder();
                sb.Append(@"INSERT INTO report_realease
            (`work_order`,`number_part`,`description`,`sn`,`po`,`po_line`,
             `snp`,`snp_pallet`,`id_piece_snp`,`box`,`quantity_realease`,
             `lote_zenlanix`,`serial_number`,`qr_code`,`operator`,`shipping_date`,
             `customer`,`created`,`updated`)
            VALUES ");

                var allParams = new List<KeyValuePair<string, object>>();
                for (int i = 0; i < reportData.Count; i++)
                {
                    var pieceData = reportData[i];
                    if (i > 0) sb.Append(",");
                    sb.Append(string.Format(@"(@work_order{0},@number_part{1},@description{2},@ran{3},@po{4},@po_line{5},
                @snp{6},@snp_pallet{7},@id_piece_snp{8},@box{9},@quantity_realese{10},
                @lote_zenlanix{11},@serial_number{12},@qr_code{13},@operator{14},@shipping_date{15},
                @database{16},@created{17},@updated{18})",
                i, i, i, i, i, i, i, i, i, i, i, i, i, i, i, i, i, i, i));
                    foreach (var kv in pieceData)
                    {
                        string clean = kv.Key.TrimStart('@');
                        allParams.Add(new KeyValuePair<string, object>(string.Format("@{0}{1}", clean, i), kv.Value));
                    }
                }

                string sqlOneShot = sb.ToString();
                // Placeholders are matched to dictionary keys by name and to columns by position,
                // so @ran fills `sn` and @database fills `customer`.
                string sqlFallbackRows = @"INSERT INTO report_realease
            (`work_order`,`number_part`,`description`,`sn`,`po`,`po_line`,
             `snp`,`snp_pallet`,`id_piece_snp`,`box`,`quantity_realease`,
             `lote_zenlanix`,`serial_number`,`qr_code`,`operator`,`shipping_date`,
             `customer`,`created`,`updated`)
            VALUES
            (@work_order,@number_part,@description,@ran,@po,@po_line,
             @snp,@snp_pallet,@id_piece_snp,@box,@quantity_realese,
             @lote_zenlanix,@serial_number,@qr_code,@operator,@shipping_date,
             @database,@created,@updated)";

                // Each attempt opens a fresh connection. A failed attempt rolls back the pieces
                // already inserted, clears the pools and retries the whole list, so a box is
                // stored either completely or not at all.
                for (int retryDB = 1; retryDB <= 3; retryDB++)
                {
                    using (MySqlConnection cnPc = Conexion.ObtenerConexion())
                    {
                        Console.WriteLine("MYSQL CS: " + cnPc.DataSource + "/" + cnPc.Database);
                        MySqlTransaction trPc = null;
                        try
                        {
                            Console.WriteLine("1 ANTES OPEN RELEASE");
                            cnPc.Open();
                            Console.WriteLine("2 OPEN OK RELEASE");
                            trPc = cnPc.BeginTransaction();
                            Console.WriteLine("3 TX OK RELEASE");

                            int err = 0;
                            Console.WriteLine("4 ANTES EXECUTE RELEASE rows=" + reportData.Count + " params=" + allParams.Count);

                            for (int r = 0; r < reportData.Count; r++)
                            {
                                var pieceRow = reportData[r];
                                using (MySqlCommand cmdPc = new MySqlCommand(sqlFallbackRows, cnPc, trPc))
                                {
                                    cmdPc.CommandTimeout = 60;
                                    foreach (var kv in pieceRow)
                                        cmdPc.Parameters.AddWithValue(kv.Key, kv.Value ?? DBNull.Value);

                                    Console.WriteLine("4." + r + " ANTES INSERT PIEZA id_piece_snp=" + (pieceRow["@id_piece_snp"]?.ToString()));
                                    err += cmdPc.ExecuteNonQuery();
                                    Console.WriteLine("4." + r + " INSERT OK");
                                }
                            }

                            Console.WriteLine("5 EXECUTE OK RELEASE rows=" + err);

                            trPc.Commit();
                            Console.WriteLine("6 COMMIT OK RELEASE");
                            Console.WriteLine("PASANDO EL RELEASE");

                            // Records the highest piece position just committed, for example 12
                            // when pieces 1 to 12 were stored.
                            _lastCommittedPiece = reportData.Max(d => Convert.ToInt32(d["@id_piece_snp"]));

                            // The serial and box are passed as the OLS batch and box, and the
                            // piece count is passed as the quantity. This does nothing unless
                            // no-backflush mode is active.
                            GuardarPrimeraImpresionOlsSinBackflush(
                                workOrder,
                                numeroParte,
                                descripcion,
                                sark,
                                fgCantPlan,
                                serialNumber,
                                noCaja,
                                reportData.Count);

                            _pendingReleases.Clear();
                            result = true;
                            break;
                        }
                        catch (MySqlException MySqlException)
                        {
                            try { if (trPc != null) trPc.Rollback(); } catch { }
                            Console.WriteLine(string.Format("Error intento {0} al guardar en BD: {1}", retryDB, MySqlException.Message));
                            Console.WriteLine("ERROR RELEASE FULL:");
                            Console.WriteLine(MySqlException.ToString());
                            MySqlConnection.ClearAllPools();
                            // After the third failure the operator is told and result stays false;
                            // the loop then ends on its own.
                            if (retryDB == 3)
                            {
                                MostrarMensajeTemporal("❌ Falló el guardado en BD Release después de varios intentos. Reiniciando escaneo.", 5);
                                result = false;
                            }
                        }
                        catch (Exception DotnetFrameworkException)
                        {
                            try { if (trPc != null) trPc.Rollback(); } catch { }
                            Console.WriteLine(string.Format("Error intento {0} al guardar en BD: {1}", retryDB, DotnetFrameworkException.Message));
                            Console.WriteLine("ERROR RELEASE FULL:");
                            Console.WriteLine(DotnetFrameworkException.ToString());
                            MySqlConnection.ClearAllPools();
                            if (retryDB == 3)
                            {
                                MostrarMensajeTemporal("❌ Falló el guardado en BD Release después de varios intentos. Reiniciando escaneo.", 5);
                                result = false;
                            }
                        }
                        finally
                        {
                            // Closing here runs before the using block disposes the connection,
                            // including after the break on success.
                            if (cnPc.State != ConnectionState.Closed) cnPc.Close();
                        }
                    }
                }
            }
            catch (Exception DotnetFrameworkException)
            {
                // Catches errors outside the retry loop, such as a missing column or an
                // unparseable SHIPDATE or piece date, and reports them in a dialog.
                MessageBox.Show("ERROR EN works insertbypiece " + DotnetFrameworkException.ToString());
                result = false;
            }

            return result;
        }
    

        private static void GuardarPrimeraImpresionOlsSinBackflush(
            string workOrder,
            string numberPart,
            string description,
            string snpValue,
            string plannedValue,
            string batch,
            int box,
            int piezasEnCaja,
            string typeLabelOverride = null,
            string labelBatchOverride = null)
        {
            // Only active in no-backflush mode; otherwise there is nothing to prepare for OLS
            // reprint.
            if (!Program.ModoSinBackflushActivo()) return;
            int snp = ParseIntSafe(snpValue);
            int planned = ParseIntSafe(plannedValue);
            // Partial boxes use the actual piece count; 0 or negative falls back to the SNP.
            // Planned 100 with 24 pieces leaves 76 remaining, and a non-positive plan leaves 0.
            int quantity = piezasEnCaja > 0 ? piezasEnCaja : snp;
            int remaining = planned > 0 ? Math.Max(0, planned - quantity) : 0;
            // An explicit label type wins. Otherwise the active mode is used, for example
            // "VENTILAS-RELEASE", or "RELEASE" when no mode is set.
            string typeLabel = !string.IsNullOrWhiteSpace(typeLabelOverride)
                ? typeLabelOverride.Trim()
                : string.IsNullOrWhiteSpace(Program.modo) ? "RELEASE" : Program.modo.Trim() + "-RELEASE";
            string errorMessage;
            if (!OlsReprintService.SaveInitialPrintedBatch(
                    workOrder,
                    numberPart,
                    description,
                    snp,
                    planned,
                    remaining,
                    quantity,
                    0,
                    batch,
                    box,
                    typeLabel,
                    Program.nombre,
                    labelBatchOverride,
                    out errorMessage))
            {
                // A failed save is reported but does not throw, so the release rows already
                // committed are kept.
                Console.WriteLine("[OLS REPRINT] No se pudo guardar la primera impresion: " + errorMessage);
                MostrarMensajeTemporal("⚠️ La etiqueta se guardó en release, pero no se pudo preparar para reimpresión OLS.", 4);
            }
        }

        private static int ParseIntSafe(string value)
        {
            int parsed;
            // Null, blank or non-integer text such as "12.5" gives 0; surrounding spaces are
            // ignored, so " 12 " gives 12.
            return int.TryParse((value ?? string.Empty).Trim(), out parsed) ? parsed : 0;
        }


        /// <summary>
        /// Encodes the date as year letter, month letter and day code. For example, 15 March 2025
        /// gives "I" + "C" + "F" = "ICF".
        /// </summary>
        public static string GenerarFecha(DateTime fecha)
        {
            // Obtener el número del día y convertirlo a letra
            string diaLetra =fecha.Day.ToString();
            string diaFormato = ObtenerCodigoDia(fecha.Day);

            // Obtener el número del mes y convertirlo a letra
            string mesNumero = fecha.Month.ToString();
            string mesFormato = ObtenerCodigoMes(fecha.Month);

            // Obtener el año y convertirlo a letra
            int anioDecada = fecha.Year;
            string anioFormato = ObtenerCodigoAnio(anioDecada);

            // Concatenar las letras en el orden deseado
            string resultado = anioFormato + mesFormato + diaFormato;
            return resultado;

        }
        private static string ObtenerCodigoDia(int dia)
        {
            // Days 1-9 stay as a digit; days 10-31 map to letters A-V (10 is A, 15 is F, 31 is V).
            if (dia >= 1 && dia <= 9)
            {
                // Si el día está entre 1 y 9, se convierte directamente a string
                return dia.ToString();
            }
            else
            {
                // Si el día está entre 10 y 31, se convierte en una letra
                char letra = (char)('A' + (dia - 10));
                return letra.ToString();
            }
        }
        private static string ObtenerCodigoAnio(int anio)
        {
            // Verificar que el año esté dentro del rango permitido
            if (anio < 2017 || anio > 2046)
            {
                throw new ArgumentOutOfRangeException("El año debe estar entre 2017 y 2036.");
            }

            // Calcular el código correspondiente al año
            string[] codigosAnio = { "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L", "M", "N", "O", "P", "Q", "R", "S", "T" };
            // The year maps by its offset from 2017, so 2017 is "A" and 2025 is "I".
            return codigosAnio[anio - 2017];
        }
        private static string ObtenerCodigoMes(int mes)
        {
            string[] codigomes = { "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L" };
            // Month 1 is "A" through month 12 is "L".
            return codigomes[mes - 1];
        }
    
        public static int Imprimir_ClickLabelSNP(DataTable dtWorkOrder, string userOperation, string loteWO, int bo = 0, string printerOverride = null, int? snpOverride = null)
        {
            // An empty or blank override falls back to "PRINTERWO".
            string printer = string.IsNullOrWhiteSpace(printerOverride)
                ? "PRINTERWO"
                : printerOverride;

            // BOOKERON L1/L2: seleccion de la impresora propia de la linea.
            // bo == 1 -> PRINTERWO1 (L1) ; otro valor -> PRINTERWO2 (L2).
            // No se toca el flujo de las demas marcas (queda PRINTERWO default).
            if (Program.modo == "BOOKERON")
                printer = (bo == 1) ? "PRINTERWO1" : "PRINTERWO2";

            // Without a work-order row nothing is printed, and 0 is returned as the box count.
            if (dtWorkOrder == null || dtWorkOrder.Rows.Count == 0)
            {
                Console.WriteLine("❌ No hay datos en dtWorkOrder para imprimir la etiqueta.");
                return 0;
            }

            // ✅ Obtener valores dinámicos de la orden de trabajo
            DataRow rowTag = dtWorkOrder.Rows[0];
            // Each value has fallbacks across column names, so tables with different column sets
            // can both be printed; missing columns yield empty text or "PCS" for the unit.
            string workOrder = (rowTag.Table.Columns.Contains("Work Order") ? rowTag["Work Order"] : "").ToString();
            string partNumber = (rowTag.Table.Columns.Contains("Número Parte") ? rowTag["Número Parte"] :
                                 rowTag.Table.Columns.Contains("ItemCode") ? rowTag["ItemCode"] : "").ToString();
            string description = (rowTag.Table.Columns.Contains("Descripción") ? rowTag["Descripción"] :
                                  rowTag.Table.Columns.Contains("Dscription") ? rowTag["Dscription"] : "").ToString();
            string snp = "";
            if (snpOverride.HasValue)
                snp = snpOverride.Value.ToString();
            else
                snp = Program.snp.ToString();
            // An SNP of 0 or empty prints a quantity of 1; any other SNP is also used as the
            // quantity.
            string quantity = (string.IsNullOrWhiteSpace(snp) || snp == "0") ? "1" : snp;
            string unitOfMeasure = (rowTag.Table.Columns.Contains("UoM") ? rowTag["UoM"].ToString() :
                                    rowTag.Table.Columns.Contains("UM") ? rowTag["UM"].ToString() :
                                    rowTag.Table.Columns.Contains("InvntryUom") ? rowTag["InvntryUom"].ToString() : "PCS");

            // ✅ Información de la etiqueta (serial único)
            string serial;
            int cajaLog = 0;

            // MODO NUEVO BACKFLUSH: el serial usa la etiqueta OLS reservada
            // en Program.operationSerial.
            if (Program.ModoNewBackflushActivo())
            {
                // Without a reserved OLS serial, the label falls back to the work order plus
                // "-001".
                string etiquetaOls = !string.IsNullOrWhiteSpace(Program.operationSerial)
                    ? Program.operationSerial.Trim()
                    : workOrder + "-001";

                serial = partNumber + "-*" + snp + "-*" + quantity + "-*" + loteWO + "-*" + etiquetaOls;
            }
            else if (Program.sap == 1)
            {
                try
                {
                    // The HANA row count for the work order becomes cajaLog. It is the method's
                    // return value and the serial's suffix, so 3 existing rows give "...-WO123-3".
                    using (OdbcConnection cnLog = HanaConnectionManager.OpenNewConnection())
                    {
                        if (cnLog != null)
                        {
                            using (OdbcCommand cmdLog = new OdbcCommand(
                                "SELECT COUNT(*) FROM OPTM_SFES_MO WHERE OPTM_WO = ?", cnLog))
                            {
                                cmdLog.Parameters.AddWithValue("?", workOrder);
                                object r = cmdLog.ExecuteScalar();
                                if (r != null && r != DBNull.Value)
                                    int.TryParse(r.ToString(), out cajaLog);
                            }
                        }
                    }
                }
                catch (Exception exLog)
                {
                    Console.WriteLine("⚠️ Contador cajas HANA: " + exLog.Message);
                    // On a HANA error the serial still gets a number: 1 is used.
                    cajaLog = 1;
                }
                serial = string.Format("{0}-*{1}-*{2}-*{3}-*{4}-{5}",
                    partNumber, snp, quantity, loteWO, workOrder, cajaLog);
            }
            else
            {
                // Neither backflush mode nor SAP: a pipe-separated serial, and the returned box
                // count stays 0.
                serial = workOrder + "|" + partNumber + "|" + loteWO + "|SNP:" + snp + "|QTY:" + quantity;
            }

            string printSerial = serial;
            string olsSerial = string.Empty;
            int olsBox = 0;

            if (Program.ModoSinBackflushActivo())
            {
                // In no-backflush mode the printed serial is replaced by the OLS serial, work
                // order plus box padded to three digits, for example "WO123-004".
                olsBox = OlsReprintService.GetNextBox(workOrder);
                olsSerial = workOrder.Trim() + "-" + olsBox.ToString("D3");
                printSerial = "SERIAL_OVERRIDE:" + olsSerial;
            }
            else if (Program.ModoNewBackflushActivo() && !string.IsNullOrWhiteSpace(Program.operationSerial))
            {
                printSerial = "SERIAL_OVERRIDE:" + Program.operationSerial.Trim();
            }

            // ✅ Verificar si la impresora está disponible antes de imprimir
            if (LabelPrinter.CheckPrinter(printer))
            {
                // ✅ Enviar datos corregidos a la función de impresión
                LabelPrinter.PrintDynamicLabel(printer, workOrder, description, partNumber, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), userOperation,
                                               loteWO, snp, quantity, unitOfMeasure, printSerial);

                // Guardar la primera impresion OLS solo despues de enviar a la impresora.
                if (!string.IsNullOrWhiteSpace(olsSerial))
                {
                    // The planned quantity comes from FGCantPlan when present, otherwise the SNP.
                    // The station name is passed as the label type and the lot as the label batch.
                    string remainingPlanned = rowTag.Table.Columns.Contains("FGCantPlan")
                        ? rowTag["FGCantPlan"].ToString()
                        : snp;

                    string station = string.IsNullOrWhiteSpace(Program.estacion)
                        ? "ETIQUETA_NORMAL"
                        : Program.estacion.Trim();

                    GuardarPrimeraImpresionOlsSinBackflush(
                        workOrder,
                        partNumber,
                        description,
                        snp,
                        remainingPlanned,
                        olsSerial,
                        olsBox,
                        ParseIntSafe(quantity),
                        station,
                        loteWO);
                }
            }
            else
            {
                MostrarMensajeTemporal("❌ La impresora no está lista o no está disponible.", 2);
            }

            // ----- IXNEDOR: espejo de la etiqueta OLS en la matriz centralizada -----
            // Se registra TAMBIEN cuando la impresora falla
            // para que supervision pueda identificar etiquetas no impresas.
            // Nunca interrumpe la impresion.
            if (Program.ModoNewBackflushActivo())
            {
                try
                {
                    // The printer is checked again here, so a label is registered as not printed
                    // whenever the printer is not ready at this moment.
                    bool ixnedorPrinted = LabelPrinter.CheckPrinter(printer);
                    string ixnedorSerial = !string.IsNullOrWhiteSpace(Program.operationSerial)
                        ? Program.operationSerial.Trim()
                        : workOrder + "-001";
                    int ixnedorSeq = 0;
                    int ixnedorDash = ixnedorSerial.LastIndexOf('-');
                    // The sequence is the number after the last dash, so "WO123-007" gives 7; text
                    // without a trailing number leaves 0.
                    if (ixnedorDash >= 0 && (ixnedorDash + 1) < ixnedorSerial.Length)
                        int.TryParse(ixnedorSerial.Substring(ixnedorDash + 1), out ixnedorSeq);
                    // DocNum nativo de SAP; si la fila no lo trae se obtiene de la WO.
                    int ixnedorNativeDocNum = GetDataRowInt(dtWorkOrder.Rows[0], "DocNum");
                    // When the row gives no positive DocNum, it is looked up from the work order.
                    if (ixnedorNativeDocNum <= 0)
                        ixnedorNativeDocNum = GetNativeDocNumFromWorkOrder(workOrder);

                    IxnedorApiClient.RegisterOlsLabel(
                        ixnedorNativeDocNum,
                        partNumber,
                        description,
                        loteWO,
                        ixnedorSerial,
                        ixnedorSeq,
                        ParseIntSafe(snp),
                        ParseIntSafe(quantity),
                        serial,
                        "R000",
                        ixnedorPrinted,
                        ixnedorPrinted ? null : "Impresora OLS no disponible",
                        userOperation);
                }
                catch (Exception ixnedorEx)
                {
                    // Any failure here is only logged, so printing and the returned box count are
                    // unaffected.
                    Console.WriteLine("[IXNEDOR] Error registrando etiqueta OLS: " + ixnedorEx.Message);
                }
            }
            // ----- FIN IXNEDOR -----

            return cajaLog;
        }


        /// <summary>
        /// Returns the next box number as HANA row count plus 1. A blank work order, a missing
        /// connection or a query error all yield 1.
        /// </summary>
        public static int ObtenerSiguienteCajaSap(string workOrder)
        {
            if (string.IsNullOrWhiteSpace(workOrder)) return 1;

            int cajas = 0;
            try
            {
                using (OdbcConnection cn = HanaConnectionManager.OpenNewConnection())
                {
                    if (cn != null)
                    {
                        using (OdbcCommand cmd = new OdbcCommand("SELECT COUNT(*) FROM OPTM_SFES_MO WHERE OPTM_WO = ?", cn))
                        {
                            cmd.Parameters.AddWithValue("?", workOrder);
                            object r = cmd.ExecuteScalar();
                            if (r != null && r != DBNull.Value)
                                int.TryParse(r.ToString(), out cajas);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("⚠️ Contador cajas HANA visual: " + ex.Message);
            }

            // Math.Max keeps the result at 1 or more even if the count parses as 0 or less.
            return Math.Max(1, cajas + 1);
        }
    }

}
