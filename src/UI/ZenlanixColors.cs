/*
 * Holds the application's shared colour palette as static `Color` fields. Some entries are built
 * from RGB values, some are parsed from HTML hex strings, and some are aliases of other entries.
 */
using System.Drawing;

namespace BelreVex.UI
{
    public static class ZenlanixColors
    {
        /// <summary>
        /// The fields are public, static and writable, so any code can reassign a palette entry at
        /// runtime. A change is seen by every reader that looks the field up afterwards.
        /// </summary>
        public static Color APP_BG = Color.FromArgb(28, 34, 42);
        public static Color PANEL_BG = Color.FromArgb(24, 30, 38);
        public static Color PANEL_RAISED = Color.FromArgb(30, 42, 52);
        public static Color HEADER = Color.FromArgb(18, 54, 78);
        public static Color HEADER_MID = Color.FromArgb(24, 74, 106);
        public static Color HEADER_SOFT = Color.FromArgb(24, 36, 46);
        public static Color INPUT_BG = Color.FromArgb(18, 26, 34);
        public static Color INPUT_BG_ALT = Color.FromArgb(24, 34, 44);
        public static Color GRID_BG = Color.FromArgb(22, 28, 36);
        public static Color GRID_LINE = Color.FromArgb(52, 70, 84);
        public static Color SELECT_BG = Color.FromArgb(32, 92, 128);
        public static Color TEXT = Color.FromArgb(225, 235, 242);
        public static Color TEXT_MUTED = Color.FromArgb(160, 178, 190);

        /// <summary>
        /// Static initializers run in declaration order, so `HEADER` must stay declared above this
        /// line. `Color` is a struct, so the alias copies the value once at type initialization and
        /// will not follow a later reassignment of `HEADER`.
        /// </summary>
        public static Color BLUE_DARK = HEADER;
        public static Color BLUE_MID = HEADER_MID;
        public static Color BLUE_LIGHT = SELECT_BG;
        /// <summary>
        /// The hex string is parsed by `ColorTranslator.FromHtml` once, when the class is first
        /// used.
        /// </summary>
        public static Color CYAN = ColorTranslator.FromHtml("#29d9f5");
        public static Color WHITE = ColorTranslator.FromHtml("#ffffff");
        public static Color OFF_WHITE = TEXT;
        public static Color RED_ALERT = ColorTranslator.FromHtml("#e83535");
        public static Color GREEN_OK = ColorTranslator.FromHtml("#0fcf74");
    }
}
