/*
 * Holds the vision source settings for a USB camera or a network stream, the helpers that turn a
 * typed address into stream URLs, and the code that saves those settings to the local SQLite
 * database. The URL helpers are pure string functions: each trims its input, returns empty for
 * blank input, adds a scheme when "://" is missing, and rebuilds the URL from the parsed host and
 * user info with a set path. VisionStationSettingsStore writes the settings into the modo table,
 * normalizing the type and stream URL, and then passes them to Program.ApplyVisionSourceSettings.
 */
using System;
using System.Data.SQLite;
using AForge.Video;
using AForge.Video.DirectShow;
using OpenCvSharp;
using OpenCvSharp.Extensions;

namespace BelreVex.Vision
{
    public sealed class VisionUsbCameraInfo
    {
        public string Name { get; set; }
        public string MonikerString { get; set; }

        public override string ToString()
        {
            // Gives a display name for camera lists when the device reports a blank name.
            return string.IsNullOrWhiteSpace(Name) ? "Camara USB" : Name;
        }
    }

    public sealed class VisionSourceSettings
    {
        public string SourceType { get; set; } = "USB";
        public int FallbackCameraIndex { get; set; }
        public string UsbMoniker { get; set; } = string.Empty;
        public string UsbName { get; set; } = string.Empty;
        public string StreamUrl { get; set; } = string.Empty;

        public string NormalizedSourceType
        {
            // Normalized through Program.NormalizeVisionSourceType, the same function
            // FillParameters applies before storing the type.
            get { return Program.NormalizeVisionSourceType(SourceType); }
        }

        public bool IsRtsp
        {
            get { return string.Equals(NormalizedSourceType, "MJPEG", StringComparison.OrdinalIgnoreCase); }
        }

        public static string NormalizeRtspStreamInput(string value)
        {
            string clean = (value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(clean))
                return string.Empty;

            if (!clean.Contains("://"))
                return string.Format("rtsp://{0}:{1}{2}", clean, 554, "/live/0");

            Uri parsed;
            if (Uri.TryCreate(clean, UriKind.Absolute, out parsed) &&
                string.Equals(parsed.Scheme, "rtsp", StringComparison.OrdinalIgnoreCase))
            {
                string host = parsed.Host;
                if (string.IsNullOrWhiteSpace(host))
                    return clean;

                int port = parsed.IsDefaultPort ? 554 : parsed.Port;
                string path = string.IsNullOrWhiteSpace(parsed.AbsolutePath) || parsed.AbsolutePath == "/" ? "/live/0" : parsed.AbsolutePath;
                string userInfo = string.IsNullOrWhiteSpace(parsed.UserInfo) ? string.Empty : parsed.UserInfo + "@";
                return string.Format("rtsp://{0}{1}:{2}{3}", userInfo, host, port, path);
            }

            // Other schemes and unparseable input come back trimmed but otherwise unchanged.
            return clean;
        }

        public static string GetRtspEndpointInputValue(string value)
        {
            string normalized = NormalizeRtspStreamInput(value);
            if (string.IsNullOrWhiteSpace(normalized))
                return string.Empty;

            Uri parsed;
            if (Uri.TryCreate(normalized, UriKind.Absolute, out parsed) &&
                string.Equals(parsed.Scheme, "rtsp", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(parsed.Host))
            {
                return parsed.Host;
            }

            return normalized;
        }

        public static string GetMjpegStreamUrl(string value)
        {
            string clean = (value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(clean))
                return string.Empty;

            if (!clean.Contains("://"))
                clean = "http://" + clean;

            Uri parsed;
            if (!Uri.TryCreate(clean, UriKind.Absolute, out parsed) || string.IsNullOrWhiteSpace(parsed.Host))
                return string.Empty;

            string scheme = string.Equals(parsed.Scheme, "https", StringComparison.OrdinalIgnoreCase) ? "https" : "http";
            int port = scheme == "https" ? 443 : 80;
            string userInfo = string.IsNullOrWhiteSpace(parsed.UserInfo) ? string.Empty : parsed.UserInfo + "@";
            return string.Format("{0}://{1}{2}:{3}/liveView", scheme, userInfo, parsed.Host, port);
        }

        public static string GetMjpegWebSocketUrl(string value)
        {
            string clean = (value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(clean))
                return string.Empty;

            if (!clean.Contains("://"))
                clean = "ws://" + clean;

            Uri parsed;
            if (!Uri.TryCreate(clean, UriKind.Absolute, out parsed) || string.IsNullOrWhiteSpace(parsed.Host))
                return string.Empty;

            string scheme = string.Equals(parsed.Scheme, "https", StringComparison.OrdinalIgnoreCase)
                || string.Equals(parsed.Scheme, "wss", StringComparison.OrdinalIgnoreCase)
                    ? "wss"
                    : "ws";
            int port = scheme == "wss" ? 443 : 8888;
            string userInfo = string.IsNullOrWhiteSpace(parsed.UserInfo) ? string.Empty : parsed.UserInfo + "@";
            return string.Format("{0}://{1}{2}:{3}/ws", scheme, userInfo, parsed.Host, port);
        }
    }

    public static class VisionStationSettingsStore
    {
        /// <summary>
        /// Treats modo as a single-row table: the UPDATE has no WHERE clause, so it rewrites every
        /// row, and an empty table gets one inserted row. The in-memory settings are applied only
        /// after the database write succeeds, so a failed write throws before Program sees the new
        /// values.
        /// </summary>
        public static void SaveToLocalModo(VisionSourceSettings settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");

            string connString = "Data Source=" + Program.dbPath + ";Version=3;";
            using (SQLiteConnection conn = new SQLiteConnection(connString))
            {
                conn.Open();

                int row = 0;
                using (SQLiteCommand cm = new SQLiteCommand("SELECT COUNT(*) FROM modo;", conn))
                {
                    row = Convert.ToInt32(cm.ExecuteScalar());
                }

                if (row > 0)
                {
                    using (SQLiteCommand up = new SQLiteCommand(@"
UPDATE modo
SET vision_source_type = @type,
    vision_usb_moniker = @usbMoniker,
    vision_usb_name = @usbName,
    vision_stream_url = @streamUrl;", conn))
                    {
                        FillParameters(up, settings);
                        up.ExecuteNonQuery();
                    }
                }
                else
                {
                    using (SQLiteCommand ins = new SQLiteCommand(@"
INSERT INTO modo (valor, vision_source_type, vision_usb_moniker, vision_usb_name, vision_stream_url)
VALUES (@modo, @type, @usbMoniker, @usbName, @streamUrl);", conn))
                    {
                        // valor is written only when the row is created; updates leave it
                        // untouched.
                        ins.Parameters.AddWithValue("@modo", Program.modo ?? string.Empty);
                        FillParameters(ins, settings);
                        ins.ExecuteNonQuery();
                    }
                }
            }

            Program.ApplyVisionSourceSettings(settings);
        }

        /// <summary>
        /// The stream URL always goes through the RTSP normalizer regardless of source type. An
        /// http URL is stored unchanged, but a bare host becomes an rtsp URL.
        /// </summary>
        private static void FillParameters(SQLiteCommand cmd, VisionSourceSettings settings)
        {
            cmd.Parameters.AddWithValue("@type", Program.NormalizeVisionSourceType(settings.SourceType));
            cmd.Parameters.AddWithValue("@usbMoniker", settings.UsbMoniker ?? string.Empty);
            cmd.Parameters.AddWithValue("@usbName", settings.UsbName ?? string.Empty);
            cmd.Parameters.AddWithValue("@streamUrl", VisionSourceSettings.NormalizeRtspStreamInput(settings.StreamUrl));
        }
    }
}
