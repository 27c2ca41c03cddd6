/*
 * Builds the frame source the settings describe. When IsRtsp is set, it creates an MJPEG source
 * from WebSocket and HTTP URLs derived from StreamUrl; otherwise it creates a DirectShow source
 * for a USB camera chosen from the enumerated devices. Null settings are replaced by defaults, and
 * each case that cannot produce a source throws InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelreVex.Vision
{
    public static class VisionFrameSourceFactory
    {
        public static IVisionFrameSource Create(VisionSourceSettings settings)
        {
            VisionSourceSettings effective = settings ?? new VisionSourceSettings();
            if (effective.IsRtsp)
            {
                if (string.IsNullOrWhiteSpace(effective.StreamUrl))
                    throw new InvalidOperationException("No hay IP de camara MJPEG configurada.");

                string httpUrl = VisionSourceSettings.GetMjpegStreamUrl(effective.StreamUrl);
                string webSocketUrl = VisionSourceSettings.GetMjpegWebSocketUrl(effective.StreamUrl);
                if (string.IsNullOrWhiteSpace(webSocketUrl) || string.IsNullOrWhiteSpace(httpUrl))
                    throw new InvalidOperationException("No se pudo construir la URL MJPEG de la camara.");

                return new MjpegFrameSource(webSocketUrl, httpUrl);
            }

            List<VisionUsbCameraInfo> cameras = DirectShowFrameSource.EnumerateDevices();
            if (cameras.Count == 0)
                throw new InvalidOperationException("No se detecto ninguna camara USB.");

            // Camera choice falls through three levels: exact moniker, then name (both
            // case-insensitive, first match wins), then FallbackCameraIndex clamped into range.
            // With two cameras, an index of 5 selects the second and -1 selects the first.
            VisionUsbCameraInfo selectedCamera = null;
            if (!string.IsNullOrWhiteSpace(effective.UsbMoniker))
            {
                selectedCamera = cameras.FirstOrDefault(c => string.Equals(c.MonikerString, effective.UsbMoniker, StringComparison.OrdinalIgnoreCase));
            }

            if (selectedCamera == null && !string.IsNullOrWhiteSpace(effective.UsbName))
            {
                selectedCamera = cameras.FirstOrDefault(c => string.Equals(c.Name, effective.UsbName, StringComparison.OrdinalIgnoreCase));
            }

            if (selectedCamera == null)
            {
                int idx = effective.FallbackCameraIndex;
                if (idx < 0) idx = 0;
                if (idx >= cameras.Count) idx = cameras.Count - 1;
                selectedCamera = cameras[idx];
            }

            return new DirectShowFrameSource(selectedCamera);
        }
    }
}
