/*
 * Persists the chosen vision source into the local SQLite modo table, then applies it to the
 * running program through Program.ApplyVisionSourceSettings. If the table has any rows, all of
 * them are updated, because the UPDATE has no WHERE clause. If the table is empty, one row is
 * inserted with Program.modo as its valor. Applying comes after the write, so a failed database
 * call throws before the running settings change.
 */
using System;
using System.Data.SQLite;

namespace BelreVex.Vision
{
    public static class VisionStationSettingsStore
    {
        public static void SaveToLocalModo(VisionSourceSettings settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");

            string connectionString = "Data Source=" + Program.dbPath + ";Version=3;";
            using (SQLiteConnection conn = new SQLiteConnection(connectionString))
            {
                conn.Open();
                int count;
                using (SQLiteCommand countCmd = new SQLiteCommand("SELECT COUNT(*) FROM modo;", conn))
                {
                    count = Convert.ToInt32(countCmd.ExecuteScalar());
                }

                if (count > 0)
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
                        ins.Parameters.AddWithValue("@modo", Program.modo ?? string.Empty);
                        FillParameters(ins, settings);
                        ins.ExecuteNonQuery();
                    }
                }
            }

            Program.ApplyVisionSourceSettings(settings);
        }

        /// <summary>
        /// The source type is stored normalized, and the stream URL always passes through the RTSP
        /// normalizer, so a bare host is saved as a full rtsp address whatever the type. Null USB
        /// fields are stored as empty strings.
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
