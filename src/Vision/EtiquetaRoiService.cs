using System.Drawing;
using BelreVex.Vision;

namespace BelreVex
{
    /// <summary>
    /// Label ROI of a part number for the current camera resolution, read from the MySQL ROI
    /// tables (VisionRoiStore: exact resolution first, then the legacy 0x0 row).
    /// </summary>
    public class EtiquetaRoiService
    {
        /// <summary>
        /// Rectangle.Empty when the model has no ROI saved.
        /// </summary>
        public Rectangle ObtenerRoi(string modelo, int frameWidth, int frameHeight)
        {
            VisionRoiLoadResult r = VisionRoiStore.Load(modelo, frameWidth, frameHeight);
            return r.Found ? r.Roi : Rectangle.Empty;
        }
    }
}
