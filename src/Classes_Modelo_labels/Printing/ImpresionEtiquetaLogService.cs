/*
 * Records one label-print event as a row in a MySQL log table and reports success as a bool.
 * RegistrarAsync fills the insert's parameters from the entry, plus the local clock, machine name,
 * Windows user and the network identity that ObtenerEquipoRed picks. It then opens the connection
 * and runs the insert. Db turns blank text into NULL. Any failure is caught, written to the
 * console and returned as false, so callers never see an exception.
 */
using MySql.Data.MySqlClient;
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace BelreVex.Classes_Modelo_labels.Printing
{
    internal static class ImpresionEtiquetaLogService
    {
        private const string InsertSql = @"
INSERT INTO LogImpresionEtiquetasSingle
    (fecha_hora, fecha, hora, evento, resultado, mensaje,
     origen_form, origen_accion, seleccion_origen, es_excepcion, motivo_excepcion,
     nomina_operador, nombre_operador, nomina_autorizador, nombre_autorizador, nivel_autorizador,
     modelo, modelo_cliente, area, estacion, work_order, ran, snp,
     qr_generado, contador, id_origen, lote_impresion, copia_numero, copias_solicitadas,
     impresora, nombre_equipo, usuario_windows, ip_address, mac_address)
VALUES
    (@fecha_hora, @fecha, @hora, @evento, @resultado, @mensaje,
     @origen_form, @origen_accion, @seleccion_origen, @es_excepcion, @motivo_excepcion,
     @nomina_operador, @nombre_operador, @nomina_autorizador, @nombre_autorizador, @nivel_autorizador,
     @modelo, @modelo_cliente, @area, @estacion, @work_order, @ran, @snp,
     @qr_generado, @contador, @id_origen, @lote_impresion, @copia_numero, @copias_solicitadas,
     @impresora, @nombre_equipo, @usuario_windows, @ip_address, @mac_address);";

        public static async Task<bool> RegistrarAsync(ImpresionEtiquetaLogEntry entry)
        {
            // A null entry returns false without touching the network or the database.
            if (entry == null) return false;

            try
            {
                // The clock is read once, so fecha_hora, fecha and hora describe the same instant.
                // Separate reads near 23:59:59.9 could put the date and the time on different
                // days.
                var ahora = DateTime.Now;
                // The interface lookup sits inside the try, so an exception from it is also turned
                // into a false result.
                var equipo = ObtenerEquipoRed();

                using (var connection = Conexion.ObtenerConexion())
                using (var command = new MySqlCommand(InsertSql, connection))
                {
                    command.Parameters.AddWithValue("@fecha_hora", ahora);
                    command.Parameters.AddWithValue("@fecha", ahora.Date);
                    command.Parameters.AddWithValue("@hora", ahora.TimeOfDay);
                    command.Parameters.AddWithValue("@evento", Db(entry.Evento));
                    command.Parameters.AddWithValue("@resultado", Db(entry.Resultado));
                    command.Parameters.AddWithValue("@mensaje", Db(entry.Mensaje));
                    command.Parameters.AddWithValue("@origen_form", Db(entry.OrigenForm));
                    command.Parameters.AddWithValue("@origen_accion", Db(entry.OrigenAccion));
                    command.Parameters.AddWithValue("@seleccion_origen", Db(entry.SeleccionOrigen));
                    // The flag is stored as the integer 1 or 0.
                    command.Parameters.AddWithValue("@es_excepcion", entry.EsExcepcion ? 1 : 0);
                    command.Parameters.AddWithValue("@motivo_excepcion", Db(entry.MotivoExcepcion));
                    command.Parameters.AddWithValue("@nomina_operador", Db(entry.NominaOperador));
                    command.Parameters.AddWithValue("@nombre_operador", Db(entry.NombreOperador));
                    command.Parameters.AddWithValue("@nomina_autorizador", Db(entry.NominaAutorizador));
                    command.Parameters.AddWithValue("@nombre_autorizador", Db(entry.NombreAutorizador));
                    command.Parameters.AddWithValue("@nivel_autorizador", Db(entry.NivelAutorizador));
                    command.Parameters.AddWithValue("@modelo", Db(entry.Modelo));
                    command.Parameters.AddWithValue("@modelo_cliente", Db(entry.ModeloCliente));
                    command.Parameters.AddWithValue("@area", Db(entry.Area));
                    command.Parameters.AddWithValue("@estacion", Db(entry.Estacion));
                    command.Parameters.AddWithValue("@work_order", Db(entry.WorkOrder));
                    command.Parameters.AddWithValue("@ran", Db(entry.Ran));
                    // Nullable numbers bypass Db, which only takes strings. A missing value is
                    // sent as DBNull.
                    command.Parameters.AddWithValue("@snp", entry.Snp.HasValue ? (object)entry.Snp.Value : DBNull.Value);
                    command.Parameters.AddWithValue("@qr_generado", Db(entry.QrGenerado));
                    command.Parameters.AddWithValue("@contador", Db(entry.Contador));
                    command.Parameters.AddWithValue("@id_origen", Db(entry.IdOrigen));
                    command.Parameters.AddWithValue("@lote_impresion", Db(entry.LoteImpresion));
                    command.Parameters.AddWithValue("@copia_numero", entry.CopiaNumero.HasValue ? (object)entry.CopiaNumero.Value : DBNull.Value);
                    command.Parameters.AddWithValue("@copias_solicitadas", entry.CopiasSolicitadas.HasValue ? (object)entry.CopiasSolicitadas.Value : DBNull.Value);
                    command.Parameters.AddWithValue("@impresora", Db(entry.Impresora));
                    // The machine name and user name come from the running process, not from the
                    // entry.
                    command.Parameters.AddWithValue("@nombre_equipo", Db(Environment.MachineName));
                    command.Parameters.AddWithValue("@usuario_windows", Db(Environment.UserName));
                    command.Parameters.AddWithValue("@ip_address", Db(equipo.IpAddress));
                    command.Parameters.AddWithValue("@mac_address", Db(equipo.MacAddress));

                    // The connection opens only after every parameter is set. The using blocks
                    // close it whether the insert succeeds or throws.
                    await connection.OpenAsync();
                    await command.ExecuteNonQueryAsync();
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Every failure ends here, whether a connection, SQL or network-lookup error. The
                // caller only learns false.
                Console.WriteLine("[LOG IMPRESION] No se pudo registrar: " + ex.Message);
                return false;
            }
        }

        private static object Db(string value)
        {
            // Null, empty or whitespace-only text is stored as NULL. Other text is trimmed, so "
            // A1 " is stored as "A1".
            return string.IsNullOrWhiteSpace(value) ? (object)DBNull.Value : value.Trim();
        }

        private static EquipoRed ObtenerEquipoRed()
        {
            // Only interfaces that are up and are not loopback are considered, in the order the OS
            // returns them. The first one with a usable address wins.
            foreach (var netIf in NetworkInterface.GetAllNetworkInterfaces().Where(item =>
                item.OperationalStatus == OperationalStatus.Up &&
                item.NetworkInterfaceType != NetworkInterfaceType.Loopback))
            {
                // This takes the first IPv4 address that is not loopback. An adapter with only
                // IPv6 addresses yields null and is skipped.
                var ip = netIf.GetIPProperties().UnicastAddresses
                    .Select(address => address.Address)
                    .FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address))?
                    .ToString();

                if (string.IsNullOrWhiteSpace(ip)) continue;

                // The MAC bytes are written as two-digit uppercase hex joined by colons, so bytes
                // 0x0A, 0x1B give "0A:1B". An adapter with no physical address gives an empty
                // string, which Db later stores as NULL.
                var mac = string.Join(":",
                    netIf.GetPhysicalAddress().GetAddressBytes().Select(value => value.ToString("X2")));

                return new EquipoRed { IpAddress = ip, MacAddress = mac };
            }

            // When no interface qualifies, both properties stay null and both columns are written
            // as NULL.
            return new EquipoRed();
        }

        /// <summary>
        /// Carries the chosen IP and MAC from ObtenerEquipoRed to the insert parameters.
        /// </summary>
        private sealed class EquipoRed
        {
            public string IpAddress { get; set; }
            public string MacAddress { get; set; }
        }
    }
}
