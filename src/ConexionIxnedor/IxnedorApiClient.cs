/*
 * Static client for the IXNEDOR HTTP API that sends backflush reports and label registrations as
 * hand-built JSON bodies through WebClient. ReportBackflush calls PostBackflush, which
 * authenticates with the configured X-Api-Key or, when none is set, with a bearer token from
 * GetJwtToken. In token mode a 401 triggers one retry with a forced login, and any WebException is
 * turned into IxnedorApiException through ExtractErrorMessage. A successful backflush response is
 * parsed by ParseBackflushTiming into the public static timing fields, whose phase labels
 * FaseAmigable can translate. The cached token and its creation time are shared static state
 * guarded by AuthLock, while the timing fields are unlocked and replaced per call.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelreVex.ConexionIxnedor
{
    public static class IxnedorApiClient
    {
        /// <summary>
        /// Every read and write of jwtToken and jwtTokenCreated happens under this lock, so
        /// concurrent callers run one login at a time and see a token paired with its own creation
        /// time.
        /// </summary>
        private static readonly object AuthLock = new object();
        private static string jwtToken = string.Empty;
        /// <summary>
        /// MinValue together with the empty token makes the first GetJwtToken call always log in.
        /// </summary>
        private static DateTime jwtTokenCreated = DateTime.MinValue;

        // Desglose de tiempos del ultimo backflush (poblado por ParseBackflushTiming).
        public static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, double>> UltimoBackflushFases =
            new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, double>>();
        /// <summary>
        /// Filled from the response's timing.totalMs and left at 0 when the response has no timing
        /// block or totalMs is missing.
        /// </summary>
        public static double UltimoBackflushTotalMs = 0;

        private static string BaseUrl
        {
            // Trailing slashes are trimmed so that appending "/api/..." paths yields a single
            // slash even when the setting ends in '/'.
            get { return (ConfigurationManager.AppSettings["IxnedorApiBaseUrl"] ?? string.Empty).Trim().TrimEnd('/'); }
        }

        private static string ApiKey
        {
            // A blank or missing key counts as absent, which switches PostBackflush to JWT
            // authentication.
            get { return (ConfigurationManager.AppSettings["IxnedorApiKey"] ?? string.Empty).Trim(); }
        }

        private static string EscapeJson(string value)
        {
            // Backslashes are doubled before quotes are escaped, so the backslash added for a
            // quote is not doubled again; for example a"b\ becomes a\"b\\. Other characters,
            // including control characters, are copied as they are.
            return (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Picks the most useful text for a failed call: the first present of the body's "message",
        /// "Message", "error" or "mensaje" fields, otherwise the trimmed raw body, otherwise the
        /// exception's own message.
        /// </summary>
        private static string ExtractErrorMessage(WebException webEx)
        {
            // Without an HttpWebResponse no HTTP reply arrived, as with a connection failure, so
            // only the exception text is available.
            HttpWebResponse response = webEx.Response as HttpWebResponse;
            if (response == null) return webEx.Message;

            try
            {
                using (Stream stream = response.GetResponseStream())
                {
                    if (stream == null) return webEx.Message;
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        string body = reader.ReadToEnd();
                        if (string.IsNullOrWhiteSpace(body)) return webEx.Message;

                        try
                        {
                            JObject json = JObject.Parse(body);
                            // A later key is used only when the earlier ones are absent; a present
                            // but blank "message" stops the chain and falls through to the raw
                            // body below.
                            string message = Convert.ToString(json["message"] ?? json["Message"] ?? json["error"] ?? json["mensaje"])?.Trim();
                            if (!string.IsNullOrWhiteSpace(message)) return message;
                        }
                        catch (JsonReaderException)
                        {
                            // no era JSON; se regresa el cuerpo tal cual
                        }

                        // Reached for JSON without a usable message field as well as for non-JSON
                        // text such as an HTML error page.
                        return body.Trim();
                    }
                }
            }
            catch
            {
                // Any failure while reading or decoding the body falls back to the exception
                // message, so the original error is still reported.
                return webEx.Message;
            }
        }

        /// <summary>
        /// Reuses the cached token while it is under 6 hours old and forceLogin is false; otherwise
        /// it posts the configured user and password to /api/login and caches the returned "token"
        /// field.
        /// </summary>
        private static string GetJwtToken(bool forceLogin)
        {
            lock (AuthLock)
            {
                // Age is measured in local time: a token created at 09:00 is reused until just
                // before 15:00, and the next call after that logs in again.
                if (!forceLogin && !string.IsNullOrWhiteSpace(jwtToken)
                    && (DateTime.Now - jwtTokenCreated).TotalHours < 6.0)
                {
                    return jwtToken;
                }

                string baseUrl = BaseUrl;
                string user = (ConfigurationManager.AppSettings["IxnedorApiUser"] ?? string.Empty).Trim();
                string password = (ConfigurationManager.AppSettings["IxnedorApiPassword"] ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(password))
                {
                    // Thrown before any network call; ReportBackflush lets it propagate because it
                    // is not a WebException.
                    throw new InvalidOperationException("Falta configurar IxnedorApiBaseUrl/IxnedorApiUser/IxnedorApiPassword.");
                }

                string payload = "{\"user\":\"" + EscapeJson(user) + "\",\"password\":\"" + EscapeJson(password) + "\"}";

                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    // A WebException from the login propagates to the caller, and the cached token
                    // stays unchanged because it is assigned only after a token is read.
                    string response = client.UploadString(baseUrl + "/api/login", "POST", payload);
                    JObject json = JObject.Parse(response);
                    string token = Convert.ToString(json["token"])?.Trim();
                    // An empty or missing token is rejected rather than cached, so the next call
                    // tries a fresh login.
                    if (string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException("IXNEDOR login no devolvio token.");

                    jwtToken = token;
                    // Both values are written under the lock, so the age check above never pairs a
                    // new token with an old timestamp.
                    jwtTokenCreated = DateTime.Now;
                    return jwtToken;
                }
            }
        }

        /// <summary>
        /// Sends one backflush request for work order docNum and returns the raw response body;
        /// forceLogin matters only when no API key is configured.
        /// </summary>
        private static string PostBackflush(int docNum, int quantity, bool forceLogin)
        {
            string baseUrl = BaseUrl;
            // Checked here as well as in GetJwtToken because the API-key path never calls
            // GetJwtToken.
            if (string.IsNullOrWhiteSpace(baseUrl)) throw new InvalidOperationException("Falta configurar IxnedorApiBaseUrl.");

            // Invariant culture keeps plain digits in the JSON, e.g. docNum 1234 and quantity 50
            // give {"docNum":1234,"quantity":50}.
            string payload = "{\"docNum\":" + docNum.ToString(CultureInfo.InvariantCulture)
                            + ",\"quantity\":" + quantity.ToString(CultureInfo.InvariantCulture) + "}";

            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = "application/json";

                // API key si esta configurada; si no, JWT con vida de 6 horas
                string apiKey = ApiKey;
                // The API key takes precedence: when it is set no login is made and forceLogin is
                // ignored.
                if (!string.IsNullOrWhiteSpace(apiKey))
                {
                    client.Headers["X-Api-Key"] = apiKey;
                }
                else
                {
                    client.Headers[HttpRequestHeader.Authorization] = "Bearer " + GetJwtToken(forceLogin);
                }

                string response = client.UploadString(baseUrl + "/api/workorders/backflush", "POST", payload);
                // Parsing runs only after UploadString returns; HTTP errors throw before this
                // line, so a failed call leaves the previous breakdown in place.
                ParseBackflushTiming(response);
                return response;
            }
        }

        // Llena UltimoBackflushFases y UltimoBackflushTotalMs desde el campo "timing" del JSON de respuesta.
        private static void ParseBackflushTiming(string response)
        {
            try
            {
                // Both fields are reset first, so a response without timing clears the earlier
                // breakdown instead of showing stale phases.
                UltimoBackflushFases = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, double>>();
                UltimoBackflushTotalMs = 0;
                if (string.IsNullOrWhiteSpace(response)) return;
                JObject json = JObject.Parse(response);
                JToken timing = json["timing"];
                if (timing == null || timing.Type == JTokenType.Null) return;

                UltimoBackflushTotalMs = timing["totalMs"] != null ? Convert.ToDouble(timing["totalMs"]) : 0.0;
                JArray phases = timing["phases"] as JArray;
                if (phases != null)
                {
                    // Phases keep the server's order and a missing label becomes an empty string;
                    // for example [{"label":"GetWorkOrder","ms":120}] adds ("GetWorkOrder", 120).
                    foreach (JToken p in phases)
                    {
                        string label = Convert.ToString(p["label"]) ?? "";
                        // A missing ms counts as 0; a value that cannot convert throws into the
                        // catch, and the phases added before it stay in the list.
                        double ms = p["ms"] != null ? Convert.ToDouble(p["ms"]) : 0.0;
                        UltimoBackflushFases.Add(new System.Collections.Generic.KeyValuePair<string, double>(label, ms));
                    }
                }
            }
            catch { /* el desglose no es critico: si el JSON no lo trae o falla, simplemente no se muestra */ }
        }

        // Descripcion en español de una fase del backflush a partir de su label tecnico.
        public static string FaseAmigable(string label)
        {
            // Matching is a case-insensitive substring test and the first rule wins, so a label
            // containing both "tracking" and "receipt" gets the lot-preparation text; an unmatched
            // label is returned unchanged and a null label stays null.
            string l = (label ?? "").ToLowerInvariant();
            if (l.Contains("getworkorder"))        return "Leer orden de fabricacion (SAP)";
            if (l.Contains("bin del bom"))         return "Ubicar bines del BOM";
            if (l.Contains("parallel prefetch") || l.Contains("tracking")) return "Preparar lotes y trazabilidad";
            if (l.Contains("issuecomponents"))     return "Consumir materiales (salida)";
            if (l.Contains("inventorygenentries") || l.Contains("receipt"))   return "Recibir producto terminado (entrada)";
            if (l.Contains("close wo") || l.Contains("patch close")) return "Cerrar orden de fabricacion";
            return label;
        }

        /// <summary>
        /// Throws IxnedorApiException with the server's message on any HTTP failure. Exceptions
        /// other than WebException propagate as they are.
        /// </summary>
        public static void ReportBackflush(int docNum, int quantity)
        {
            // The mode is read once before the first attempt, so the retry decision follows the
            // configuration seen when the call started.
            bool usingApiKey = !string.IsNullOrWhiteSpace(ApiKey);
            try
            {
                PostBackflush(docNum, quantity, false);
            }
            catch (WebException webEx)
            {
                HttpWebResponse response = webEx.Response as HttpWebResponse;
                // Only a 401 in token mode is retried, and only once, with forceLogin replacing a
                // token the server rejected even though it was under 6 hours old; with an API key
                // a 401 is reported directly.
                if (!usingApiKey && response != null && response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // JWT vencido a mitad de sesion: reintentar una vez con login fresco
                    try
                    {
                        PostBackflush(docNum, quantity, true);
                        return;
                    }
                    catch (WebException retryEx)
                    {
                        // The retry's error, including a failed forced login, is reported and the
                        // first error is dropped.
                        throw new IxnedorApiException(ExtractErrorMessage(retryEx));
                    }
                }

                throw new IxnedorApiException(ExtractErrorMessage(webEx));
            }
        }
        // Registra la etiqueta en IXNEDOR para permitir su reimpresion.
        // Si falla, solo se escribe el error en consola.
        public static void RegisterOlsLabel(
            int docNum, string itemCode, string itemName, string loteWO,
            string lotNumber, int boxNumber, int snp, int quantity,
            string qr, string reprintSerial, bool printed, string printError,
            string operatorName)
        {
            try
            {
                string baseUrl = BaseUrl;
                string apiKey  = ApiKey;
                // Registration works only with an API key and never uses the JWT path; without a
                // base URL or key it returns without logging anything.
                if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(apiKey)) return;

                // A blank reprintSerial is sent as "R000" and a blank printError as JSON null; a
                // null text field becomes an empty JSON string through EscapeJson.
                string payload = "{\"docNum\":" + docNum.ToString(CultureInfo.InvariantCulture) +
                    ",\"itemCode\":\"" + EscapeJson(itemCode) + "\"" +
                    ",\"itemName\":\"" + EscapeJson(itemName) + "\"" +
                    ",\"loteWO\":\"" + EscapeJson(loteWO) + "\"" +
                    ",\"lotNumber\":\"" + EscapeJson(lotNumber) + "\"" +
                    ",\"boxNumber\":" + boxNumber.ToString(CultureInfo.InvariantCulture) +
                    ",\"snp\":" + snp.ToString(CultureInfo.InvariantCulture) +
                    ",\"quantity\":" + quantity.ToString(CultureInfo.InvariantCulture) +
                    ",\"qr\":\"" + EscapeJson(qr) + "\"" +
                    ",\"reprintSerial\":\"" + EscapeJson(string.IsNullOrWhiteSpace(reprintSerial) ? "R000" : reprintSerial) + "\"" +
                    ",\"printed\":" + (printed ? "true" : "false") +
                    ",\"printError\":" + (string.IsNullOrWhiteSpace(printError) ? "null" : "\"" + EscapeJson(printError) + "\"") +
                    ",\"operatorName\":\"" + EscapeJson(operatorName) + "\"}";

                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    client.Headers["X-Api-Key"] = apiKey;
                    client.UploadString(baseUrl + "/api/production-report/labels/register-ols", "POST", payload);
                }

                Console.WriteLine("[IXNEDOR] Etiqueta registrada para reimpresion: " + lotNumber);
            }
            catch (Exception setErr)
            {
                // The catch also covers payload building, so a failure anywhere here is reduced to
                // a console line that names the lot number.
                Console.WriteLine("[IXNEDOR] No se pudo registrar etiqueta para reimpresion (" + lotNumber + "): " + setErr.Message);
            }
        }
    }
}
