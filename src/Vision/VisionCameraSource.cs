/*
 * Describes where the vision camera feed comes from and turns free-form user input into stream
 * addresses. VisionUsbCameraInfo pairs a display name with a moniker string for a USB device.
 * VisionSourceSettings holds the chosen source type plus the USB and stream fields. Its static
 * helpers take a host or partial URL and rebuild it in a fixed shape: an RTSP address with port
 * and path defaults, just the RTSP host for an input box, an HTTP liveView address, or a WebSocket
 * address. Every helper returns an empty string for blank input.
 */
using AForge.Video.DirectShow;
using System;

namespace BelreVex.Vision
{
    public sealed class VisionUsbCameraInfo
    {
        public string Name { get; set; }
        public string MonikerString { get; set; }

        /// <summary>
        /// Falls back to a fixed label when Name is null, empty or whitespace, so a list that shows
        /// these objects never gets a blank entry.
        /// </summary>
        public override string ToString()
        {
            return string.IsNullOrWhiteSpace(Name) ? "Camara USB" : Name;
        }
    }

    public sealed class VisionSourceSettings
    {
        public string SourceType { get; set; } = "USB";
        public string UsbMoniker { get; set; } = string.Empty;
        public string UsbName { get; set; } = string.Empty;
        public string StreamUrl { get; set; } = string.Empty;
        public int FallbackCameraIndex { get; set; }

        /// <summary>
        /// Delegates to Program.NormalizeVisionSourceType, so the raw SourceType may hold any
        /// spelling that method accepts.
        /// </summary>
        public string NormalizedSourceType
        {
            get { return Program.NormalizeVisionSourceType(SourceType); }
        }

        public bool IsRtsp
        {
            get { return string.Equals(NormalizedSourceType, "MJPEG", StringComparison.OrdinalIgnoreCase); }
        }

        public static string NormalizeRtspStreamInput(string value)
        {
            string input = (value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(input)) return string.Empty;
            if (!input.Contains("://"))
            {
                return string.Format("rtsp://{0}:{1}{2}", input, 554, "/live/0");
            }

            Uri uri;
            if (Uri.TryCreate(input, UriKind.Absolute, out uri) &&
                string.Equals(uri.Scheme, "rtsp", StringComparison.OrdinalIgnoreCase))
            {
                string host = uri.Host;
                if (string.IsNullOrWhiteSpace(host)) return input;

                int port = uri.IsDefaultPort ? 554 : uri.Port;
                string path = string.IsNullOrWhiteSpace(uri.AbsolutePath) || uri.AbsolutePath == "/"
                    ? "/live/0"
                    : uri.AbsolutePath;
                string userInfo = string.IsNullOrWhiteSpace(uri.UserInfo) ? string.Empty : uri.UserInfo + "@";
                return string.Format("rtsp://{0}{1}:{2}{3}", userInfo, host, port, path);
            }

            return input;
        }

        public static string GetRtspEndpointInputValue(string value)
        {
            string normalized = NormalizeRtspStreamInput(value);
            if (string.IsNullOrWhiteSpace(normalized)) return string.Empty;

            Uri uri;
            if (Uri.TryCreate(normalized, UriKind.Absolute, out uri) &&
                string.Equals(uri.Scheme, "rtsp", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(uri.Host))
            {
                return uri.Host;
            }

            return normalized;
        }

        public static string GetMjpegStreamUrl(string value)
        {
            string input = (value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(input)) return string.Empty;

            if (!input.Contains("://")) input = "http://" + input;

            Uri uri;
            if (!Uri.TryCreate(input, UriKind.Absolute, out uri) || string.IsNullOrWhiteSpace(uri.Host))
                return string.Empty;

            string scheme = string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase) ? "https" : "http";
            int port = scheme == "https" ? 443 : 80;
            string userInfo = string.IsNullOrWhiteSpace(uri.UserInfo) ? string.Empty : uri.UserInfo + "@";
            return string.Format("{0}://{1}{2}:{3}/liveView", scheme, userInfo, uri.Host, port);
        }

        public static string GetMjpegWebSocketUrl(string value)
        {
            string input = (value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(input)) return string.Empty;

            if (!input.Contains("://")) input = "ws://" + input;

            Uri uri;
            if (!Uri.TryCreate(input, UriKind.Absolute, out uri) || string.IsNullOrWhiteSpace(uri.Host))
                return string.Empty;

            string scheme = string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(uri.Scheme, "wss", StringComparison.OrdinalIgnoreCase) ? "wss" : "ws";
            int port = scheme == "wss" ? 443 : 8888;
            string userInfo = string.IsNullOrWhiteSpace(uri.UserInfo) ? string.Empty : uri.UserInfo + "@";
            return string.Format("{0}://{1}{2}:{3}/ws", scheme, userInfo, uri.Host, port);
        }
    }
}
