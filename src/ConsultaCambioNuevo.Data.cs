/*
 * Reads and updates rows of the registroCambiosMolde table, where each row tracks one mold change.
 * Each static method opens its own MySQL connection from Conexion.ObtenerConexion, runs one or two
 * parameterized statements, and disposes the connection before returning. Queries return DataTable
 * objects or an EstadoChecks instance. Most updates carry WHERE guards such as "HoraTermino IS
 * NULL", so a repeated or competing call changes nothing. A change start can be taken in one step
 * with ClaimInicioProduccion, or in two steps with TryLockInicioProduccion followed by
 * ConfirmarInicioProduccion or LiberarLockInicio. Two listings share an operating-day window that
 * begins at 07:00 and runs past midnight.
 */
using System;
using System.Data;
using MySql.Data.MySqlClient;

namespace BelreVex
{
    /// <summary>
    /// Holds only static methods; every method gets its connection through Conexion.ObtenerConexion
    /// rather than through inherited instance state.
    /// </summary>
    public class ConsultaCambioModelo : Conexion
    {

        /// <summary>
        /// Groups today's rows by Producto, where today is taken from CURDATE() on the database
        /// server's clock. The id column is MIN(id), so rows 5, 9 and 12 for one product yield id 5
        /// and CambiosPlaneados 3. GetRegistrosPorProducto accepts such an id. When there are no
        /// rows for today, the table is returned empty.
        /// </summary>
        public static DataTable GetProductos()
        {
            using (MySqlConnection conn = Conexion.ObtenerConexion())
            using (MySqlCommand cmd = new MySqlCommand(@"
        SELECT 
            MIN(id) AS id,                 -- id representativo del producto (para selección)
            Producto, 
            COUNT(*) AS CambiosPlaneados   -- compatibilidad con la UI anterior
        FROM registroCambiosMolde
        WHERE Fecha = CURDATE()
        GROUP BY Producto
        ORDER BY Producto ASC;", conn))
            {
                conn.Open();
                using (MySqlDataReader r = cmd.ExecuteReader())
                {
                    var dt = new DataTable();
                    // DataTable.Load consumes the whole reader, and the table's column names are
                    // the SQL aliases.
                    dt.Load(r);
                    return dt;
                }
            }
        }

        /// <summary>
        /// Returns true only when the row exists, has both HoraInicio and HoraTermino set, and has
        /// Realizado equal to 0. An unknown id returns false.
        /// </summary>
        public static bool EstaVencidoChecar(int idRegistro)
        {
            MySqlConnection conn = Conexion.ObtenerConexion();
            // (2) Comando
            MySqlCommand cmd = new MySqlCommand();
            cmd.Connection = conn;
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = @"
      SELECT HoraInicio, HoraTermino, Realizado
      FROM registroCambiosMolde
      WHERE id = @id";
            cmd.Parameters.AddWithValue("@id", idRegistro);

            // The connection is created before this block but is disposed when the block ends,
            // including when an exception is thrown.
            using (conn)
            {
                conn.Open();
                using (MySqlDataReader r = cmd.ExecuteReader())
                {
                    if (r.Read())
                    {
                        bool tieneInicio = r["HoraInicio"] != DBNull.Value;
                        bool tieneTermino = r["HoraTermino"] != DBNull.Value;
                        bool realizado0 = Convert.ToInt32(r["Realizado"]) == 0;

                        return tieneInicio && tieneTermino && realizado0;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// idProducto is a row id, such as the MIN(id) from GetProductos. The subquery turns it
        /// into that row's Producto, and the outer query then lists every row of that product for
        /// today, ordered by id. If the id is unknown, the subquery yields NULL, no row matches,
        /// and the table is empty. TiempoCambio gives "1 minuto" for 1, "0 minutos" for NULL and
        /// "15 minutos" for 15.
        /// </summary>
        public static DataTable GetRegistrosPorProducto(int idProducto)
        {
            using (MySqlConnection conn = Conexion.ObtenerConexion())
            using (MySqlCommand cmd = new MySqlCommand(@"
        SELECT 
            r.Maquina                                 AS ProxCambio,
            DATE_FORMAT(r.HoraCambio, '%H:%i')        AS FinalizacionC,
            CONCAT(COALESCE(r.TiempoEjecucion,0),' ',
                   IF(COALESCE(r.TiempoEjecucion,0)=1,'minuto','minutos')) AS TiempoCambio,
            r.Nmolde                                  AS MoldeC,
            r.ResinaInfo                              AS ResinaC,
            r.Realizado
        FROM registroCambiosMolde r
        WHERE r.Fecha = CURDATE()
          AND r.Producto = (
                SELECT Producto 
                FROM registroCambiosMolde
                WHERE id = @id 
                LIMIT 1
          )
        ORDER BY r.id;", conn))
            {
                cmd.Parameters.AddWithValue("@id", idProducto);
                conn.Open();
                using (MySqlDataReader r = cmd.ExecuteReader())
                {
                    var dt = new DataTable();
                    dt.Load(r);
                    return dt;
                }
            }
        }
        /// <summary>
        /// Lists the Planta 2 rows of the current operating day. Rows sort by shift in the order
        /// 1st, 2nd, 3rd. Within the 3rd shift, rows before 07:00 come after the rows of the same
        /// shift at or after 07:00, so the after-midnight part comes last. Ties are broken by
        /// HoraCambio, then id. A Turno value outside the three listed gets FIELD value 0 and sorts
        /// first.
        /// </summary>
        public static DataTable GetRegistrosDeHoyOrdenadosPorTurno()
        {
            using (MySqlConnection conn = Conexion.ObtenerConexion())
            using (MySqlCommand cmd = new MySqlCommand())
            {
                cmd.Connection = conn;
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = @"
            SELECT id, Fecha, Turno, Nmolde, Maquina AS MaquinaC,
                   Producto AS ProductoC, HoraCambio AS FinalizacionC,
                   TiempoEjecucion,
                   CONCAT(COALESCE(TiempoEjecucion,0),' ',
                          IF(COALESCE(TiempoEjecucion,0)=1,'minuto','minutos')) AS TiempoCambio,
                   ResinaInfo AS ResinaInfo,
                   MoldeCheck, ResinaCheck, ChuckCheck, MangueraCheck, FinalCheck,
                   HoraInicio, HoraTermino, Comentarios, Cancelado, Vencido, Realizado
            FROM registroCambiosMolde
            WHERE
              ( (Fecha = @hoyOp AND HoraCambio >= '07:00:00')
                OR
                (Fecha = @manianaOp AND HoraCambio < '07:00:00') )
             AND Planta = 'Planta 2'
            ORDER BY 
              FIELD(Turno,'1st Shift','2nd Shift','3rd Shift'),
              CASE 
                  WHEN Turno='3rd Shift' AND HoraCambio < '07:00:00' THEN 1
                  ELSE 0
              END,
              HoraCambio,
              id;";

                // ✅ Aquí agregamos los parámetros:
                DateTime ahora = DateTime.Now;
                // The window is computed from this machine's clock. At 05:30 on day D the boundary
                // is 07:00 of D, so opStart is D-1 and opEnd is D. The query then takes rows of
                // D-1 from 07:00 onward and rows of D before 07:00. At 08:00 on day D, opStart is
                // D instead.
                DateTime frontera = ahora.Date.AddHours(7);
                DateTime opStart = (ahora < frontera) ? ahora.Date.AddDays(-1) : ahora.Date;
                DateTime opEnd = opStart.AddDays(1);
                cmd.Parameters.AddWithValue("@hoyOp", opStart);
                cmd.Parameters.AddWithValue("@manianaOp", opEnd);

                conn.Open();
                using (MySqlDataReader r = cmd.ExecuteReader())
                {
                    var dt = new DataTable();
                    dt.Load(r);
                    return dt;
                }
            }
        }

        /// <summary>
        /// Throws ArgumentException before any database work when the item does not map to a
        /// column. Otherwise it runs two statements on one connection: the first marks the item,
        /// and the second closes the record once all four checks are verified.
        /// </summary>
        public static void MarcarItemVerificado(int idRegistro, string item, string updatedBy = null)
        {
            // Mapea "item" UI -> columna DB
            string col = MapItemToColumn(item);
            if (col == null)
                throw new ArgumentException("Item inválido", nameof(item));

            using (var conn = Conexion.ObtenerConexion())
            using (var cmd = new MySqlCommand())
            {
                cmd.Connection = conn;
                cmd.CommandType = CommandType.Text;
                conn.Open();

                // Only MapItemToColumn's fixed names are interpolated here, and the id is a
                // parameter. The "<>" guard leaves a column that is already 'Verificado'
                // untouched.
                cmd.CommandText =
                    $@"UPDATE registroCambiosMolde
                                     SET {col} = 'Verificado' 
                                     WHERE id = @id AND {col} <> 'Verificado';";
                // The parameters are cleared so each statement carries only its own parameter; the
                // second statement uses @id2.
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@id", idRegistro);
                cmd.ExecuteNonQuery();

                // 2) Si *todas* quedaron 'Verificado', cerramos el registro:
                // FinalCheck='Completado' y Realizado=1
                cmd.CommandText = @"
                    UPDATE registroCambiosMolde
                    SET FinalCheck = 'Completado', Realizado = 1
                    WHERE id = @id2
                      AND MoldeCheck='Verificado'
                      AND ResinaCheck='Verificado'
                      AND ChuckCheck='Verificado'
                      AND MangueraCheck='Verificado'
                      AND FinalCheck <> 'Completado';";
                // This statement runs even if the first one changed nothing. Calling for an item
                // that is already verified can therefore still close a record whose other checks
                // were set elsewhere. The FinalCheck guard makes repeat calls no-ops.
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@id2", idRegistro);
                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Matching ignores case and surrounding spaces, so " Resina " maps to ResinaCheck. Null,
        /// empty or unknown text returns null. FinalCheck has no entry, so only the closing step in
        /// MarcarItemVerificado sets it.
        /// </summary>
        private static string MapItemToColumn(string item)
        {
            if (item == null) return null;
            switch (item.Trim().ToLowerInvariant())
            {
                case "molde": return "MoldeCheck";
                case "resina": return "ResinaCheck";
                case "chuck": return "ChuckCheck";
                case "manguera": return "MangueraCheck";
                default: return null;
            }
        }

        /// <summary>
        /// Returns null when no row has the id. A NULL column becomes an empty string, because
        /// DBNull.ToString returns String.Empty. Realizado is parsed from its text and falls back
        /// to 0 when it is not an integer.
        /// </summary>
        public static EstadoChecks ObtenerEstadoChecksPorId(int idRegistro)
        {
            MySqlConnection conn = Conexion.ObtenerConexion();
            MySqlCommand cmd = new MySqlCommand();
            cmd.Connection = conn;
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = @"SELECT MoldeCheck, ResinaCheck, ChuckCheck, MangueraCheck,
                                       FinalCheck, Realizado
                                FROM registroCambiosMolde
                                WHERE id = @id
                                LIMIT 1;";
            cmd.Parameters.AddWithValue("@id", idRegistro);

            using (conn)
            {
                conn.Open();
                using (var r = cmd.ExecuteReader())
                {
                    if (!r.Read()) return null;

                    var e = new EstadoChecks
                    {
                        MoldeCheck = r["MoldeCheck"]?.ToString(),
                        ResinaCheck = r["ResinaCheck"]?.ToString(),
                        ChuckCheck = r["ChuckCheck"]?.ToString(),
                        MangueraCheck = r["MangueraCheck"]?.ToString(),
                        FinalCheck = r["FinalCheck"]?.ToString(),
                        Realizado = int.TryParse(r["Realizado"]?.ToString(), out var rr) ? rr : 0
                    };
                    return e;
                }
            }
        }



        /// <summary>
        /// Lists the Planta 2 rows in the same operating-day window that have a scheduled
        /// HoraCambio but no HoraInicio yet, ordered by time and then id. HoraCambioRaw keeps the
        /// unformatted value next to the HH:mm text in FinalizacionC.
        /// </summary>
        public static DataTable SelectEventosHoyPendientes()
        {
            using (MySqlConnection conn = Conexion.ObtenerConexion())
            using (MySqlCommand cmd = new MySqlCommand())
            {
                cmd.Connection = conn;
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = @"
            SELECT id, Fecha, Producto AS ProductoC, Nmolde, HoraCambio AS HoraCambioRaw,
                   DATE_FORMAT(HoraCambio, '%H:%i') AS FinalizacionC
            FROM registroCambiosMolde
            WHERE
              ( (Fecha = @hoyOp AND HoraCambio >= '07:00:00')
                OR
                (Fecha = @manianaOp AND HoraCambio < '07:00:00') )
              AND HoraCambio IS NOT NULL
              AND HoraInicio IS NULL
              AND Planta = 'Planta 2'
            ORDER BY HoraCambio, id;";

                // Same 07:00 window as GetRegistrosDeHoyOrdenadosPorTurno; the two listings cover
                // the same period only while both calculations match.
                DateTime ahora = DateTime.Now;
                DateTime frontera = ahora.Date.AddHours(7);
                DateTime opStart = (ahora < frontera) ? ahora.Date.AddDays(-1) : ahora.Date;
                DateTime opEnd = opStart.AddDays(1);
                cmd.Parameters.AddWithValue("@hoyOp", opStart);
                cmd.Parameters.AddWithValue("@manianaOp", opEnd);

                conn.Open();
                using (var r = cmd.ExecuteReader())
                {
                    var dt = new DataTable();
                    dt.Load(r);
                    return dt;
                }
            }
        }


        /// <summary>
        /// Returns a table with one row, or no rows when the id does not exist.
        /// </summary>
        public static DataTable ObtenerComentariosPorId(int idRegistro)
        {
            MySqlConnection conn = Conexion.ObtenerConexion();
            MySqlCommand cmd = new MySqlCommand();
            cmd.Connection = conn;
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = @"
            SELECT 
                id,
                Fecha,
                Turno,
                Maquina,
                Producto,
                Nmolde,
                HoraCambio,
                Comentarios
            FROM registroCambiosMolde
            WHERE id = @Id
            LIMIT 1;";
            cmd.Parameters.AddWithValue("@Id", idRegistro);

            using (conn)
            {
                conn.Open();
                using (MySqlDataReader r = cmd.ExecuteReader())
                {
                    DataTable dt = new DataTable();
                    dt.Load(r);
                    return dt;
                }
            }
        }



        /// <summary>
        /// Appends the new text instead of replacing the old. When the stored comment is NULL or
        /// empty, the result is just the new text; otherwise CR LF separates old and new, so "A"
        /// plus "B" becomes "A", CR LF, "B". MySQL TRIM removes only leading and trailing spaces
        /// here.
        /// </summary>
        public static void GuardarComentarioPorId(int id, string nuevoComentario)
        {
            using (MySqlConnection conn = Conexion.ObtenerConexion())
            using (MySqlCommand cmd = new MySqlCommand(@"
        UPDATE registroCambiosMolde
        SET Comentarios = TRIM(CONCAT(
            IFNULL(Comentarios, ''),
            CASE WHEN IFNULL(Comentarios,'')='' THEN '' ELSE CHAR(13,10) END,
            @nuevo
        ))
        WHERE id = @id;", conn))
            {
                cmd.Parameters.AddWithValue("@nuevo", nuevoComentario);
                cmd.Parameters.AddWithValue("@id", id);
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }



        /// <summary>
        /// Overwrites both times without any guard, unlike the IS NULL guarded setters further
        /// down.
        /// </summary>
        public static void GuardarHorasPorId(int id, DateTime horaInicio, DateTime horaTermino)
        {
            using (MySqlConnection conn = Conexion.ObtenerConexion())
            using (MySqlCommand cmd = new MySqlCommand(@"
        UPDATE registroCambiosMolde
        SET HoraInicio = @horaInicio,
            HoraTermino = @horaTermino
        WHERE id = @id;", conn))
            {
                cmd.Parameters.AddWithValue("@horaInicio", horaInicio);
                cmd.Parameters.AddWithValue("@horaTermino", horaTermino);
                cmd.Parameters.AddWithValue("@id", id);

                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns an empty table for an unknown id. HoraInicio and HoraTermino come back as
        /// stored, which may be DBNull.
        /// </summary>
        public static DataTable ObtenerRegistroPorId(int id)
        {
            MySqlConnection conn = Conexion.ObtenerConexion();
            MySqlCommand cmd = new MySqlCommand();

            cmd.Connection = conn;
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = @"
            SELECT HoraInicio, HoraTermino, Producto, Nmolde, HoraCambio, Comentarios
            FROM registroCambiosMolde
            WHERE id = @id";

            cmd.Parameters.Add("@id", MySqlDbType.Int32).Value = id;

            using (conn)
            {
                conn.Open();
                using (MySqlDataReader r = cmd.ExecuteReader())
                {
                    DataTable dt = new DataTable();
                    dt.Load(r);
                    return dt;
                }
            }
        }

        /// <summary>
        /// Claims the start in a single statement. Only a call that finds HoraInicio NULL updates
        /// one row and gets true, so of two competing callers only one can win. The time comes from
        /// the database server's NOW().
        /// </summary>
        public static bool ClaimInicioProduccion(int idRegistro)
        {
            MySqlConnection conn = Conexion.ObtenerConexion();
            MySqlCommand cmd = new MySqlCommand();

            cmd.Connection = conn;
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = @"UPDATE registroCambiosMolde
                                SET HoraInicio = NOW() 
                                WHERE id = @id AND HoraInicio IS NULL;";

            cmd.Parameters.AddWithValue("@id", idRegistro);

            using (conn)
            {
                conn.Open();
                int filas = cmd.ExecuteNonQuery();

                // Si filas = 1 → Este equipo tomó el cambio.
                // Si filas = 0 → Ya no está disponible.
                return (filas == 1);
            }
        }

        /// <summary>
        /// Takes a temporary lock on a change that has not started. It succeeds when the lock is
        /// free, or when the lock was taken more than three minutes ago. With a lock taken at
        /// 10:00, a call at 10:02 gets false and a call at 10:04 gets true. Both the stored time
        /// and the comparison use the server clock.
        /// </summary>
        public static bool TryLockInicioProduccion(int id)
        {
            using (MySqlConnection conn = Conexion.ObtenerConexion())
            using (MySqlCommand cmd = new MySqlCommand(@"
                UPDATE registroCambiosMolde
                SET BloqueoConfirmacion = 1, BloqueoAt = NOW()
                WHERE id = @id
                  AND HoraInicio IS NULL
                  AND (BloqueoConfirmacion = 0 OR BloqueoAt < NOW() - INTERVAL 3 MINUTE);", conn))
            {
                cmd.Parameters.AddWithValue("@id", id);
                conn.Open();
                return cmd.ExecuteNonQuery() == 1;
            }
        }

        /// <summary>
        /// Writes HoraInicio from this machine's clock and clears the lock columns in the same
        /// statement. The only guard is HoraInicio IS NULL, so the write happens whether or not a
        /// lock is held. Once the start time is set, later calls change nothing, and the result is
        /// not reported.
        /// </summary>
        public static void ConfirmarInicioProduccion(int id)
        {
            using (MySqlConnection conn = Conexion.ObtenerConexion())
            using (MySqlCommand cmd = new MySqlCommand(@"
                UPDATE registroCambiosMolde
                SET HoraInicio = @horaCliente,
                    BloqueoConfirmacion = 0,
                    BloqueoAt = NULL
                WHERE id = @id AND HoraInicio IS NULL;", conn))
            {
                cmd.Parameters.Add("@id", MySqlDbType.Int32).Value = id;
                cmd.Parameters.Add("@horaCliente", MySqlDbType.DateTime).Value = DateTime.Now;
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Clears the lock for the row unconditionally, whoever took it and whether or not the
        /// change has started.
        /// </summary>
        public static void LiberarLockInicio(int id)
        {
            using (MySqlConnection conn = Conexion.ObtenerConexion())
            using (MySqlCommand cmd = new MySqlCommand(@"
        UPDATE registroCambiosMolde
        SET BloqueoConfirmacion = 0,
            BloqueoAt = NULL
        WHERE id = @id;
    ", conn))
            {
                cmd.Parameters.AddWithValue("@id", id);
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }



        /// <summary>
        /// Sets the end time and Vencido only while HoraTermino is NULL. If this runs first, a
        /// later MarcarHoraTerminoPorCompletado call is a no-op, and the reverse also holds. With
        /// HoraInicio set and Realizado 0, EstaVencidoChecar then returns true.
        /// </summary>
        public static void MarcarHoraTerminoPorVencimiento(int id)
        {
            using (MySqlConnection conn = Conexion.ObtenerConexion())
            using (MySqlCommand cmd = new MySqlCommand(@"
        UPDATE registroCambiosMolde
        SET HoraTermino = @horaCliente,
        Vencido=1
        WHERE id = @id AND HoraTermino IS NULL;
    ", conn))
            {
                cmd.Parameters.Add("@id", MySqlDbType.Int32).Value = id;
                cmd.Parameters.Add("@horaCliente", MySqlDbType.DateTime).Value = DateTime.Now;
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }



        /// <summary>
        /// Same end-time guard as MarcarHoraTerminoPorVencimiento but leaves Vencido unchanged;
        /// whichever of the two runs first fixes HoraTermino.
        /// </summary>
        public static void MarcarHoraTerminoPorCompletado(int id)
        {
            using (MySqlConnection conn = Conexion.ObtenerConexion())
            using (MySqlCommand cmd = new MySqlCommand(@"
        UPDATE registroCambiosMolde
        SET HoraTermino = @horaCliente
        WHERE id = @id AND HoraTermino IS NULL;
    ", conn))
            {
                cmd.Parameters.Add("@id", MySqlDbType.Int32).Value = id;
                cmd.Parameters.Add("@horaCliente", MySqlDbType.DateTime).Value = DateTime.Now;
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }





        /// <summary>
        /// Sets the flag with no guard; repeating the call leaves the same result.
        /// </summary>
        public static void MarcarRecuadroConfirmacion(int idRegistro)
        {
            MySqlConnection conn = Conexion.ObtenerConexion();
            MySqlCommand cmd = new MySqlCommand();

            cmd.Connection = conn;
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = @"
        UPDATE registroCambiosMolde
        SET RecuadroConfirmacion = 1
        WHERE id = @id;";

            cmd.Parameters.AddWithValue("@id", idRegistro);

            using (conn)
            {
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Sets Cancelado to 1 with no guard, so repeated calls leave the row unchanged after the
        /// first.
        /// </summary>
        public static void MarcarCancelacion(int idRegistro, DateTime fechaCancelacion)
        {
            MySqlConnection conn = Conexion.ObtenerConexion();
            MySqlCommand cmd = new MySqlCommand();

            cmd.Connection = conn;
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = @"
        UPDATE registroCambiosMolde
            SET Cancelado = 1
        WHERE id = @id;";

            cmd.Parameters.AddWithValue("@id", idRegistro);
            cmd.Parameters.AddWithValue("@fechaCancelacion", fechaCancelacion);

            using (conn)
            {
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }


        /// <summary>
        /// Returns true only when the row is cancelled and has both HoraInicio and HoraTermino. An
        /// unknown id returns false.
        /// </summary>
        public static bool EstaNoIniciadoChecar(int idRegistro)
        {
            using (MySqlConnection conn = Conexion.ObtenerConexion())
            using (MySqlCommand cmd = new MySqlCommand(@"
        SELECT Cancelado, HoraInicio, HoraTermino
        FROM registroCambiosMolde
        WHERE id = @id;", conn))
            {
                cmd.Parameters.AddWithValue("@id", idRegistro);
                conn.Open();

                using (var r = cmd.ExecuteReader())
                {
                    if (!r.Read()) return false;

                    // Cancelado puede ser bit(1), 0/1, "0"/"1"
                    var canceladoRaw = r["Cancelado"];
                    // A bool value becomes 1 or 0; anything else is parsed from its text. DBNull
                    // gives empty text, the parse fails, and canceladoInt stays 0, so "1" and true
                    // count as cancelled while "" and "0" do not.
                    int canceladoInt = 0;
                    if (canceladoRaw is bool b) canceladoInt = b ? 1 : 0;
                    else int.TryParse((Convert.ToString(canceladoRaw)), out canceladoInt);

                    bool tieneInicio = r["HoraInicio"] != DBNull.Value;
                    bool tieneTermino = r["HoraTermino"] != DBNull.Value;

                    return (canceladoInt == 1) && tieneInicio && tieneTermino;
                }
            }
        }
        /// <summary>
        /// Always returns false.
        /// </summary>
        private static bool HasAudit()
        {
            return false;
        }




    }
}
