/*
 * Reads a label printer's status for a named Windows printer, first by opening TCP connections to
 * port 9100 and sending status query commands, then, when no TCP route is used or answers, by
 * sending a status command through the Windows spooler and reading the reply the driver writes
 * into a stream-logging folder. ReadStatus and ReadRibbonStatus both get candidate hosts from
 * GetEndpointCandidates, which resolves them from a configured address, the printer name, WMI and
 * the registry, and caches them on the instance. Every raw reply goes through Parse, which turns
 * it into paper, ribbon and pause flags plus a message. Each read appends timestamped lines to its
 * own StringBuilder, whose text is returned as DebugLog.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace BelreVex.ZebraMonitor
{
    /// <summary>
    /// Holds one printer name and the endpoint list resolved for it; the list is filled on the
    /// first read that finds hosts and reused by later reads on the same instance.
    /// </summary>
    public sealed class ZebraStatusProvider
    {
        private readonly string printerName;
        /// <summary>
        /// Null until the first resolution; an empty result does not count as cached, so a lookup
        /// that found no hosts is repeated on every read.
        /// </summary>
        private string[] cachedEndpointCandidates;
        private const int ZebraPort = 9100;
        /// <summary>
        /// Serves as the connect wait and as the socket send and receive timeouts. Each command
        /// opens its own connection, so against an unreachable host the seven-command default set
        /// waits up to 7 × 1200 = 8400 ms on connects alone per candidate.
        /// </summary>
        private const int ZebraTimeoutMs = 1200;
        /// <summary>
        /// Used alone by the spooler fallback and, with DeviceStatusCommand, as the two-command set
        /// of ReadRibbonStatus.
        /// </summary>
        private const string HostStatusCommand = "~HS";
        private const string DeviceStatusCommand = "! U1 getvar \"device.status\"";

        public ZebraStatusProvider(string printerName)
        {
            // A null or blank name becomes empty, and both read methods then return Offline before
            // any network, WMI or spooler work.
            this.printerName = string.IsNullOrWhiteSpace(printerName) ? string.Empty : printerName.Trim();
        }

        /// <summary>
        /// Order: no name gives offline; no candidates goes straight to the driver-log fallback;
        /// otherwise each candidate gets the full command set and the first non-blank reply is
        /// parsed and returned. If every candidate fails, a configured address gives an offline
        /// result at once, and only without one is the driver fallback tried before the final
        /// offline result.
        /// </summary>
        public ZebraPrinterStatus ReadStatus()
        {
            var debug = new StringBuilder();
            Log(debug, "Inicio lectura. PrinterName=" + printerName);
            if (string.IsNullOrWhiteSpace(printerName))
                return ZebraPrinterStatus.Offline(printerName, "No hay impresora configurada.");

            var endpoints = GetEndpointCandidates(debug);
            if (endpoints.Length == 0)
            {
                ZebraPrinterStatus driverStatus;
                if (TryReadStatusThroughWindowsDriver(debug, out driverStatus))
                    return driverStatus;

                return new ZebraPrinterStatus
                {
                    PrinterName = printerName,
                    IsOnline = false,
                    Message = "No se encontro IP/puerto TCP para la impresora.",
                    DebugLog = debug.ToString(),
                    CheckedAt = DateTime.Now
                };
            }

            Exception lastError = null;
            var attemptedEndpoint = string.Empty;
            // Read once before the loop; it decides below whether the driver fallback may run
            // after all TCP attempts fail.
            bool configuredEndpoint = HasConfiguredEndpoint();
            foreach (var endpoint in endpoints)
            {
                attemptedEndpoint = endpoint;
                try
                {
                    var raw = QueryZebra(endpoint, debug);
                    // Blank means no command gave a non-blank reply and none threw, so the next
                    // candidate is tried instead of reporting the printer online.
                    if (string.IsNullOrWhiteSpace(raw))
                    {
                        Log(debug, "TCP sin respuesta util en " + endpoint + ":" + ZebraPort);
                        continue;
                    }
                    // Parse sees only the text, so the fields naming the printer, endpoint, raw
                    // text and time are filled in here.
                    var parsed = Parse(raw);
                    parsed.PrinterName = printerName;
                    parsed.Endpoint = endpoint + ":" + ZebraPort;
                    parsed.RawStatus = raw;
                    // DebugLog is a snapshot of the builder at this point.
                    parsed.DebugLog = debug.ToString();
                    parsed.CheckedAt = DateTime.Now;
                    return parsed;
                }
                catch (Exception ex)
                {
                    // Only the last failure is kept; its message becomes the offline Message when
                    // no candidate answers.
                    lastError = ex;
                    Log(debug, "TCP fallo en " + endpoint + ":" + ZebraPort + " - " + ex.GetType().Name + " - " + ex.Message);
                }
            }

            // With a configured address, BuildEndpointCandidates returned only that address, and
            // returning here keeps the result tied to it and never to a driver-log reply.
            if (configuredEndpoint)
            {
                return new ZebraPrinterStatus
                {
                    PrinterName = printerName,
                    Endpoint = string.IsNullOrWhiteSpace(attemptedEndpoint) ? string.Empty : attemptedEndpoint + ":" + ZebraPort,
                    IsOnline = false,
                    Message = lastError == null ? "Sin respuesta TCP de Zebra en IP configurada." : lastError.Message,
                    DebugLog = debug.ToString(),
                    CheckedAt = DateTime.Now
                };
            }

            // Wrapped so that a failure in the fallback is logged and the offline result below is
            // still returned.
            try
            {
                ZebraPrinterStatus driverStatus;
                if (TryReadStatusThroughWindowsDriver(debug, out driverStatus))
                    return driverStatus;
            }
            catch (Exception ex)
            {
                Log(debug, "Fallback driver/log fallo: " + ex.Message);
            }

            return new ZebraPrinterStatus
            {
                PrinterName = printerName,
                Endpoint = string.IsNullOrWhiteSpace(attemptedEndpoint) ? string.Empty : attemptedEndpoint + ":" + ZebraPort,
                IsOnline = false,
                Message = lastError == null ? "Sin respuesta TCP de Zebra." : lastError.Message,
                DebugLog = debug.ToString(),
                CheckedAt = DateTime.Now
            };
        }

        /// <summary>
        /// Same flow as ReadStatus, but each candidate gets only the host status and device status
        /// commands, and the driver fallback is never used; with no candidates the loop is skipped
        /// and an offline result with an empty Endpoint is returned.
        /// </summary>
        public ZebraPrinterStatus ReadRibbonStatus()
        {
            var debug = new StringBuilder();
            Log(debug, "Inicio lectura ligera ribbon. PrinterName=" + printerName);
            if (string.IsNullOrWhiteSpace(printerName))
                return ZebraPrinterStatus.Offline(printerName, "No hay impresora configurada.");

            var endpoints = GetEndpointCandidates(debug);
            Exception lastError = null;
            var attemptedEndpoint = string.Empty;
            bool configuredEndpoint = HasConfiguredEndpoint();
            foreach (var endpoint in endpoints)
            {
                attemptedEndpoint = endpoint;
                try
                {
                    var raw = QueryZebra(endpoint, debug, HostStatusCommand, DeviceStatusCommand);
                    // Blank replies are skipped here without a log line.
                    if (string.IsNullOrWhiteSpace(raw))
                        continue;
                    var parsed = Parse(raw);
                    parsed.PrinterName = printerName;
                    parsed.Endpoint = endpoint + ":" + ZebraPort;
                    parsed.RawStatus = raw;
                    parsed.DebugLog = debug.ToString();
                    parsed.CheckedAt = DateTime.Now;
                    return parsed;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    Log(debug, "TCP ligero fallo en " + endpoint + ":" + ZebraPort + " - " + ex.Message);
                }
            }

            if (configuredEndpoint)
            {
                return new ZebraPrinterStatus
                {
                    PrinterName = printerName,
                    Endpoint = string.IsNullOrWhiteSpace(attemptedEndpoint) ? string.Empty : attemptedEndpoint + ":" + ZebraPort,
                    IsOnline = false,
                    Message = lastError == null ? "Sin respuesta TCP de Zebra en IP configurada." : lastError.Message,
                    DebugLog = debug.ToString(),
                    CheckedAt = DateTime.Now
                };
            }

            return new ZebraPrinterStatus
            {
                PrinterName = printerName,
                Endpoint = string.IsNullOrWhiteSpace(attemptedEndpoint) ? string.Empty : attemptedEndpoint + ":" + ZebraPort,
                IsOnline = false,
                Message = lastError == null ? "Sin respuesta TCP de Zebra." : lastError.Message,
                DebugLog = debug.ToString(),
                CheckedAt = DateTime.Now
            };
        }

        /// <summary>
        /// Sends each command on its own connection and joins every non-blank reply, each headed by
        /// "&gt;&gt;&gt; " and the escaped command, with a blank line between blocks. A null or
        /// empty list selects the default seven-command set. A failing command is logged and
        /// skipped; an exception reaches the caller only when no command replied, and an all-blank
        /// result without errors returns empty. Example: if the first command times out and the
        /// second answers, the result holds only the second block and nothing is thrown.
        /// </summary>
        private static string QueryZebra(string endpoint, StringBuilder debug, params string[] commands)
        {
            var responses = new System.Collections.Generic.List<string>();
            Exception lastError = null;
            var comandos = commands == null || commands.Length == 0
                ? new[]
                {
                    HostStatusCommand,
                    DeviceStatusCommand,
                    "! U1 getvar \"ezpl.print_method\"",
                    "! U1 getvar \"ribbon.status\"",
                    "! U1 getvar \"media.status\"",
                    "! U1 getvar \"head.latch\"",
                    "~HQES"
                }
                : commands;

            foreach (var command in comandos)
            {
                try
                {
                    var raw = QueryZebraCommand(endpoint, command, debug);
                    if (!string.IsNullOrWhiteSpace(raw))
                    {
                        // The header line has no comma, so ParseHostStatusLines ignores it, and
                        // none of the default command texts contains a keyword that Parse searches
                        // for.
                        responses.Add(">>> " + EscapeCommand(command) + Environment.NewLine + raw);
                    }
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    Log(debug, "Comando fallo [" + EscapeCommand(command) + "]: " + ex.Message);
                }
            }

            if (responses.Count > 0)
                return string.Join(Environment.NewLine + Environment.NewLine, responses);

            // Rethrows the stored exception object; ReadStatus and ReadRibbonStatus catch it per
            // candidate.
            if (lastError != null)
                throw lastError;

            return string.Empty;
        }

        /// <summary>
        /// Opens a fresh TcpClient, waits at most ZebraTimeoutMs for the connect through
        /// BeginConnect's wait handle, writes the command as ASCII with a line ending, and returns
        /// whatever a single Read delivers, at most 4096 bytes, trimmed.
        /// </summary>
        private static string QueryZebraCommand(string endpoint, string commandText, StringBuilder debug)
        {
            Log(debug, "TCP conectando " + endpoint + ":" + ZebraPort + " comando=" + EscapeCommand(commandText));
            using (var client = new TcpClient())
            {
                var connect = client.BeginConnect(endpoint, ZebraPort, null, null);
                if (!connect.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(ZebraTimeoutMs)))
                    throw new TimeoutException("Timeout conectando a Zebra.");
                // Connection errors such as a refused connect surface here as exceptions, which
                // QueryZebra logs per command.
                client.EndConnect(connect);
                client.ReceiveTimeout = ZebraTimeoutMs;
                client.SendTimeout = ZebraTimeoutMs;

                using (var stream = client.GetStream())
                {
                    var commandBytes = Encoding.ASCII.GetBytes(EnsureLineEnding(commandText));
                    stream.Write(commandBytes, 0, commandBytes.Length);
                    stream.Flush();
                    Log(debug, "TCP enviado bytes=" + commandBytes.Length);

                    var buffer = new byte[4096];
                    // Blocks until data arrives or ReceiveTimeout elapses, which throws; a read of
                    // 0 bytes, when the peer closes, yields an empty string.
                    var read = stream.Read(buffer, 0, buffer.Length);
                    // Trim removes only whitespace, so STX and ETX framing bytes stay in the text;
                    // ParseHostStatusLines blanks them out later.
                    var raw = Encoding.ASCII.GetString(buffer, 0, read).Trim();
                    Log(debug, "TCP respuesta bytes=" + read + " raw=" + MakeVisible(raw));
                    return raw;
                }
            }
        }

        /// <summary>
        /// Sends the host status command as a RAW spooler job, then polls the driver's
        /// CommunicationData folder for a reply file written at or after the marker, for up to 2200
        /// ms. If the send failed, the folder is missing or nothing new appears, it uses the newest
        /// reply file from the last ten minutes, labelled "(ultimo)". Returns false when neither
        /// exists.
        /// </summary>
        private bool TryReadStatusThroughWindowsDriver(StringBuilder debug, out ZebraPrinterStatus status)
        {
            status = null;
            var logFolder = GetDriverCommunicationFolder(printerName);
            // Taken before the send, so files written up to two seconds before it still count as a
            // new reply.
            var marker = DateTime.Now.AddSeconds(-2);
            Log(debug, "Fallback driver/log. Folder=" + logFolder);

            string sendError;
            bool sent = RawPrinterStatusHelper.SendStringToPrinter(printerName, HostStatusCommand, out sendError);
            Log(debug, "Fallback WritePrinter sent=" + sent + " error=" + sendError);

            // Polling is skipped when the send failed or the folder does not exist; an empty
            // folder path also makes ReadLatestDriverResponse return empty below.
            if (sent && !string.IsNullOrWhiteSpace(logFolder))
            {
                var newResponse = WaitForDriverResponse(logFolder, marker, 2200);
                if (!string.IsNullOrWhiteSpace(newResponse))
                {
                    status = Parse(newResponse);
                    status.PrinterName = printerName;
                    status.Endpoint = "Windows driver/log";
                    status.RawStatus = newResponse;
                    status.DebugLog = debug.ToString();
                    status.CheckedAt = DateTime.Now;
                    return true;
                }
            }

            // Ten-minute window: a file written eight minutes ago qualifies, one written eleven
            // minutes ago does not.
            var latestResponse = ReadLatestDriverResponse(logFolder, DateTime.Now.AddMinutes(-10));
            if (!string.IsNullOrWhiteSpace(latestResponse))
            {
                status = Parse(latestResponse);
                status.PrinterName = printerName;
                status.Endpoint = "Windows driver/log (ultimo)";
                status.RawStatus = latestResponse;
                status.DebugLog = debug.ToString();
                status.CheckedAt = DateTime.Now;
                // The note is added only when the send failed; when the send worked but no new
                // file appeared, only the "(ultimo)" endpoint label shows the reply is older.
                if (!sent)
                    status.Message = status.Message + " | No se pudo refrescar por spooler: " + sendError;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds &lt;Personal folder&gt;\Zebra\Stream Logging\&lt;printer&gt;\CommunicationData
        /// for the current user; returns empty when that folder is absent or building the path
        /// throws, for example on characters invalid in a path.
        /// </summary>
        private static string GetDriverCommunicationFolder(string printerName)
        {
            try
            {
                var personal = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                var path = System.IO.Path.Combine(personal, "Zebra", "Stream Logging", printerName ?? string.Empty, "CommunicationData");
                return System.IO.Directory.Exists(path) ? path : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Checks every 120 ms until the deadline, so a 2200 ms wait makes about 18 to 19 directory
        /// scans, blocking the calling thread throughout.
        /// </summary>
        private static string WaitForDriverResponse(string logFolder, DateTime marker, int timeoutMs)
        {
            var until = DateTime.Now.AddMilliseconds(timeoutMs);
            while (DateTime.Now < until)
            {
                var response = ReadLatestDriverResponse(logFolder, marker);
                if (!string.IsNullOrWhiteSpace(response))
                    return response;
                Thread.Sleep(120);
            }
            return string.Empty;
        }

        /// <summary>
        /// Picks the most recently written *FROM.tmp file whose LastWriteTime is at or after since
        /// and reads all of it as ASCII; any exception gives empty, which callers treat as no
        /// reply.
        /// </summary>
        private static string ReadLatestDriverResponse(string logFolder, DateTime since)
        {
            if (string.IsNullOrWhiteSpace(logFolder) || !System.IO.Directory.Exists(logFolder))
                return string.Empty;

            try
            {
                var dir = new System.IO.DirectoryInfo(logFolder);
                var file = dir.GetFiles("*FROM.tmp")
                    .Where(x => x.LastWriteTime >= since)
                    .OrderByDescending(x => x.LastWriteTime)
                    .FirstOrDefault();
                return file == null ? string.Empty : System.IO.File.ReadAllText(file.FullName, Encoding.ASCII);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Starts online exactly when the text is non-blank, reads the comma lines of a host status
        /// reply, then ORs in keyword matches over the upper-cased text. The message priority is
        /// ribbon, then paper or media, then pause, else "OK" or its host status variant. Example:
        /// text containing "PAUSED" and no comma lines gives IsPaused true and the message
        /// "Pausada"; "HEAD OPEN" sets IsPaperOut.
        /// </summary>
        private static ZebraPrinterStatus Parse(string raw)
        {
            var text = raw ?? string.Empty;
            var upper = text.ToUpperInvariant();
            var status = new ZebraPrinterStatus
            {
                IsOnline = !string.IsNullOrWhiteSpace(text),
                Message = string.IsNullOrWhiteSpace(text) ? "Sin respuesta de Zebra." : "OK"
            };

            // Must run before the keyword checks: it assigns the flags outright, and the ORs below
            // can only turn them on.
            ParseHostStatusLines(text, status);

            status.IsRibbonOut = status.IsRibbonOut || ContainsAny(upper,
                "RIBBON OUT", "RIBBON_OUT", "NO RIBBON", "RIBBON:OUT", "WARNING: RIBBON");
            status.IsPaperOut = status.IsPaperOut || ContainsAny(upper,
                "PAPER OUT", "MEDIA OUT", "HEAD OPEN", "PAPER_OUT", "MEDIA_OUT");
            status.IsPaused = status.IsPaused || ContainsAny(upper, "PAUSE", "PAUSED");

            if (status.IsRibbonOut)
                status.Message = "Sin ribbon";
            else if (status.IsPaperOut)
                status.Message = "Sin media/papel";
            else if (status.IsPaused)
                status.Message = "Pausada";

            return status;
        }

        /// <summary>
        /// Blanks STX and ETX, splits into lines and keeps only lines with a comma. In the first
        /// kept line, field 0 goes into the OK message, field 1 equal to "1" means paper out and
        /// field 2 equal to "1" means paused; a second kept line with at least seven fields gives
        /// ribbon out from field 3. Example: first line "030,0,1" gives "OK (~HS 030)", paper
        /// present and paused, which Parse then turns into "Pausada".
        /// </summary>
        private static void ParseHostStatusLines(string raw, ZebraPrinterStatus status)
        {
            if (status == null || string.IsNullOrWhiteSpace(raw))
                return;

            var lines = raw.Replace((char)2, ' ').Replace((char)3, ' ')
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x => x.IndexOf(',') >= 0)
                .ToArray();

            if (lines.Length == 0)
                return;

            var first = lines[0].Split(',');
            if (first.Length >= 3)
            {
                // Only the generic "OK" is replaced; any other message stays.
                status.Message = status.Message == "OK" ? "OK (~HS " + first[0].Trim() + ")" : status.Message;
                status.IsPaperOut = IsOne(first[1]);
                status.IsPaused = IsOne(first[2]);
            }

            if (lines.Length >= 2)
            {
                var second = lines[1].Split(',');
                if (second.Length >= 7)
                {
                    status.IsRibbonOut = IsOne(second[3]);
                }
            }
        }

        /// <summary>
        /// Trims and compares with "1": " 1 " is true, "01" and "" are false.
        /// </summary>
        private static bool IsOne(string value)
        {
            return string.Equals((value ?? string.Empty).Trim(), "1", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Case-insensitive substring test; true as soon as one value is found.
        /// </summary>
        private static bool ContainsAny(string text, params string[] values)
        {
            return values.Any(value => text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Finds the printer's port through WMI Win32_Printer by case-insensitive name, taking the
        /// first match, and tries that port name as a host. Otherwise it looks up the
        /// Win32_TCPIPPrinterPort of the same name for its HostAddress. If WMI throws or yields
        /// nothing, the registry is tried, and last the printer name itself is passed to
        /// ExtractHost.
        /// </summary>
        private static string ResolvePrinterEndpoint(string targetPrinterName, StringBuilder debug)
        {
            try
            {
                string printerPort = null;
                using (var printerSearcher = new ManagementObjectSearcher("SELECT Name, PortName FROM Win32_Printer"))
                {
                    foreach (ManagementObject item in printerSearcher.Get())
                    {
                        var name = Convert.ToString(item["Name"]);
                        if (!string.Equals(name, targetPrinterName, StringComparison.OrdinalIgnoreCase))
                            continue;
                        printerPort = Convert.ToString(item["PortName"]);
                        Log(debug, "WMI printer port=" + printerPort);
                        break;
                    }
                }

                var printerPortEndpoint = ExtractHost(printerPort);
                if (!string.IsNullOrWhiteSpace(printerPortEndpoint))
                    return printerPortEndpoint;

                using (var tcpSearcher = new ManagementObjectSearcher("SELECT Name, HostAddress, PortNumber FROM Win32_TCPIPPrinterPort"))
                {
                    foreach (ManagementObject item in tcpSearcher.Get())
                    {
                        var name = Convert.ToString(item["Name"]);
                        // When no printer matched, printerPort is null and no port name equals it,
                        // so this loop finds nothing.
                        if (!string.Equals(name, printerPort, StringComparison.OrdinalIgnoreCase))
                            continue;

                        var hostAddress = Convert.ToString(item["HostAddress"]);
                        Log(debug, "WMI TCP host=" + hostAddress);
                        var host = ExtractHost(hostAddress);
                        if (!string.IsNullOrWhiteSpace(host))
                            return host;
                    }
                }
            }
            catch
            {
                Log(debug, "WMI no disponible para resolver IP.");
            }

            var registryEndpoint = ResolvePrinterEndpointFromRegistry(targetPrinterName, debug);
            if (!string.IsNullOrWhiteSpace(registryEndpoint))
                return registryEndpoint;

            return ExtractHost(targetPrinterName);
        }

        /// <summary>
        /// Resolution through WMI and the registry runs on every uncached call, even when a
        /// configured address will make BuildEndpointCandidates ignore its result.
        /// </summary>
        private string[] GetEndpointCandidates(StringBuilder debug)
        {
            if (cachedEndpointCandidates != null && cachedEndpointCandidates.Length > 0)
                return cachedEndpointCandidates;

            var resolvedEndpoint = ResolvePrinterEndpoint(printerName, debug);
            Log(debug, "Endpoint resuelto Windows=" + resolvedEndpoint);
            var configuredEndpoint = ExtractHost(Program.ZebraMonitorIp);
            Log(debug, "Endpoint configurado ZebraMonitor=" + configuredEndpoint);
            cachedEndpointCandidates = BuildEndpointCandidates(printerName, configuredEndpoint, resolvedEndpoint, debug);
            return cachedEndpointCandidates;
        }

        /// <summary>
        /// With a configured address the list holds only that address. Otherwise it holds the host
        /// taken from the printer name, then the Windows-resolved host, deduplicated
        /// case-insensitively. When WMI and the registry give nothing, ResolvePrinterEndpoint
        /// returns the same value as the name-derived host, so the list ends with one entry.
        /// </summary>
        private static string[] BuildEndpointCandidates(
            string targetPrinterName,
            string configuredEndpoint,
            string resolvedEndpoint,
            StringBuilder debug)
        {
            var endpoints = new System.Collections.Generic.List<string>();
            AddEndpointCandidate(endpoints, configuredEndpoint);
            if (!string.IsNullOrWhiteSpace(configuredEndpoint))
            {
                Log(debug, "IP ZebraMonitor configurada; modo estricto sin IP estatica ni fallback de Windows.");
                Log(debug, "Endpoints candidatos=" + string.Join(", ", endpoints));
                return endpoints.ToArray();
            }

            var configuredPrinterEndpoint = ExtractHost(targetPrinterName);
            AddEndpointCandidate(endpoints, configuredPrinterEndpoint);
            AddEndpointCandidate(endpoints, resolvedEndpoint);
            Log(debug, "Endpoints candidatos=" + string.Join(", ", endpoints));
            return endpoints.ToArray();
        }

        /// <summary>
        /// Ignores blanks, trims, and keeps the first-seen spelling when a case-insensitive
        /// duplicate arrives, so list order is insertion order.
        /// </summary>
        private static void AddEndpointCandidate(System.Collections.Generic.List<string> candidates, string endpoint)
        {
            if (string.IsNullOrWhiteSpace(endpoint))
                return;

            var clean = endpoint.Trim();
            if (candidates.Any(x => string.Equals(x, clean, StringComparison.OrdinalIgnoreCase)))
                return;

            candidates.Add(clean);
        }

        /// <summary>
        /// Reads the Port value of the printer's key under HKLM, tries it as a host, then reads
        /// HostName, or IPAddress when HostName is blank, from the Standard TCP/IP port key of that
        /// name. Missing keys or values become empty strings through Convert.ToString; any
        /// exception is logged and gives empty.
        /// </summary>
        private static string ResolvePrinterEndpointFromRegistry(string targetPrinterName, StringBuilder debug)
        {
            try
            {
                var printerKeyPath = @"SYSTEM\CurrentControlSet\Control\Print\Printers\" + targetPrinterName;
                using (var printerKey = Registry.LocalMachine.OpenSubKey(printerKeyPath))
                {
                    var portName = Convert.ToString(printerKey == null ? null : printerKey.GetValue("Port"));
                    Log(debug, "Registry printer port=" + portName);
                    var endpoint = ExtractHost(portName);
                    if (!string.IsNullOrWhiteSpace(endpoint))
                        return endpoint;

                    var tcpKeyPath = @"SYSTEM\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports\" + portName;
                    using (var tcpKey = Registry.LocalMachine.OpenSubKey(tcpKeyPath))
                    {
                        var hostName = Convert.ToString(tcpKey == null ? null : tcpKey.GetValue("HostName"));
                        var ipAddress = Convert.ToString(tcpKey == null ? null : tcpKey.GetValue("IPAddress"));
                        var candidate = string.IsNullOrWhiteSpace(hostName) ? ipAddress : hostName;
                        Log(debug, "Registry TCP host=" + candidate + " ip=" + ipAddress);
                        endpoint = ExtractHost(candidate);
                        if (!string.IsNullOrWhiteSpace(endpoint))
                            return endpoint;
                    }
                }
            }
            catch (Exception ex)
            {
                Log(debug, "Registry fallo: " + ex.Message);
            }

            return string.Empty;
        }

        /// <summary>
        /// Strips an "IP_" prefix and a trailing "_digits" suffix, then everything from the first
        /// colon, and accepts the rest only when it has exactly three dots or contains "zebra".
        /// Example: "IP_a.b.c.d_2" becomes "a.b.c.d"; "host:9100" becomes "host" and then empty;
        /// "USB001" is empty.
        /// </summary>
        private static string ExtractHost(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            var text = value.Trim();
            if (text.StartsWith("IP_", StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(3);
                var suffix = text.LastIndexOf('_');
                // suffix > 0 keeps at least one character before the underscore, and suffix <
                // Length - 1 requires digits after it.
                if (suffix > 0 && suffix < text.Length - 1 && text.Substring(suffix + 1).All(char.IsDigit))
                    text = text.Substring(0, suffix);
            }

            var colon = text.IndexOf(':');
            if (colon > 0)
                text = text.Substring(0, colon);

            return text.Count(c => c == '.') == 3 || text.IndexOf("zebra", StringComparison.OrdinalIgnoreCase) >= 0
                ? text
                : string.Empty;
        }

        /// <summary>
        /// Reads the setting afresh on each call, while the candidate list stays cached.
        /// </summary>
        private static bool HasConfiguredEndpoint()
        {
            return !string.IsNullOrWhiteSpace(ExtractHost(Program.ZebraMonitorIp));
        }

        /// <summary>
        /// Writes one "HH:mm:ss.fff [ZebraMonitor] message" line to the builder when given, to the
        /// console and to Debug output, which only debug builds emit.
        /// </summary>
        private static void Log(StringBuilder debug, string message)
        {
            var line = DateTime.Now.ToString("HH:mm:ss.fff") + " [ZebraMonitor] " + message;
            if (debug != null)
                debug.AppendLine(line);
            Console.WriteLine(line);
            Debug.WriteLine(line);
        }

        /// <summary>
        /// Shows CR and LF as \r and \n so a command stays on one log line.
        /// </summary>
        private static string EscapeCommand(string command)
        {
            return (command ?? string.Empty)
                .Replace("\r", "\\r")
                .Replace("\n", "\\n");
        }

        /// <summary>
        /// Appends CRLF unless the text already ends with "\n": "~HS" becomes "~HS\r\n".
        /// </summary>
        private static string EnsureLineEnding(string command)
        {
            var text = command ?? string.Empty;
            return text.EndsWith("\n", StringComparison.Ordinal) ? text : text + "\r\n";
        }

        /// <summary>
        /// Shows STX and ETX as tags and CR and LF as escapes, keeping a raw reply on one log line.
        /// </summary>
        private static string MakeVisible(string raw)
        {
            if (string.IsNullOrEmpty(raw))
                return string.Empty;

            return raw
                .Replace(((char)2).ToString(), "<STX>")
                .Replace(((char)3).ToString(), "<ETX>")
                .Replace("\r", "\\r")
                .Replace("\n", "\\n");
        }

        /// <summary>
        /// Calls the ANSI winspool entry points to submit a RAW job, which passes the bytes to the
        /// printer without driver rendering.
        /// </summary>
        private static class RawPrinterStatusHelper
        {
            /// <summary>
            /// Sequential layout in the order name, output file, data type, as the level-1 document
            /// info passed to StartDocPrinter expects; pOutputFile is left null.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
            private class DOCINFOA
            {
                [MarshalAs(UnmanagedType.LPStr)]
                public string pDocName;
                [MarshalAs(UnmanagedType.LPStr)]
                public string pOutputFile;
                [MarshalAs(UnmanagedType.LPStr)]
                public string pDataType;
            }

            [DllImport("winspool.Drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi)]
            private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

            [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true)]
            private static extern bool ClosePrinter(IntPtr hPrinter);

            [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Ansi)]
            private static extern bool StartDocPrinter(IntPtr hPrinter, Int32 level, [In] DOCINFOA di);

            [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
            private static extern bool EndDocPrinter(IntPtr hPrinter);

            [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
            private static extern bool StartPagePrinter(IntPtr hPrinter);

            [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
            private static extern bool EndPagePrinter(IntPtr hPrinter);

            [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true)]
            private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, Int32 dwCount, out Int32 dwWritten);

            /// <summary>
            /// Runs OpenPrinter, StartDocPrinter at level 1, StartPagePrinter, WritePrinter,
            /// EndPagePrinter and EndDocPrinter in that order, with ClosePrinter and memory release
            /// in finally. Each failure returns false with the failing step and its Win32 error
            /// code; the command bytes go out as-is, without the line ending the TCP path adds.
            /// </summary>
            public static bool SendStringToPrinter(string printerName, string command, out string error)
            {
                IntPtr hPrinter = IntPtr.Zero;
                IntPtr unmanagedBytes = IntPtr.Zero;
                error = string.Empty;
                try
                {
                    if (!OpenPrinter(printerName, out hPrinter, IntPtr.Zero))
                    {
                        error = "OpenPrinter Win32: " + Marshal.GetLastWin32Error();
                        return false;
                    }

                    var di = new DOCINFOA { pDocName = "ZebraMonitor Status", pDataType = "RAW" };
                    // No document is open if this fails, so only ClosePrinter in finally is left
                    // to run.
                    if (!StartDocPrinter(hPrinter, 1, di))
                    {
                        error = "StartDocPrinter Win32: " + Marshal.GetLastWin32Error();
                        return false;
                    }

                    if (!StartPagePrinter(hPrinter))
                    {
                        error = "StartPagePrinter Win32: " + Marshal.GetLastWin32Error();
                        // A document was started, so it is ended before returning.
                        EndDocPrinter(hPrinter);
                        return false;
                    }

                    var bytes = Encoding.ASCII.GetBytes(command ?? string.Empty);
                    // WritePrinter takes a raw pointer, so the bytes are copied to unmanaged
                    // memory, which finally frees once allocated.
                    unmanagedBytes = Marshal.AllocCoTaskMem(bytes.Length);
                    Marshal.Copy(bytes, 0, unmanagedBytes, bytes.Length);
                    int written;
                    bool ok = WritePrinter(hPrinter, unmanagedBytes, bytes.Length, out written);
                    // Page and document are ended whether or not the write succeeded.
                    EndPagePrinter(hPrinter);
                    EndDocPrinter(hPrinter);
                    // A short write, with written below bytes.Length, counts as failure too.
                    if (!ok || written != bytes.Length)
                    {
                        error = "WritePrinter Win32: " + Marshal.GetLastWin32Error();
                        return false;
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    return false;
                }
                finally
                {
                    if (unmanagedBytes != IntPtr.Zero)
                        Marshal.FreeCoTaskMem(unmanagedBytes);
                    if (hPrinter != IntPtr.Zero)
                        ClosePrinter(hPrinter);
                }
            }
        }
    }
}
