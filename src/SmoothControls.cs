using System.Windows.Forms;

namespace BelreVex.UI
{
    /// <summary>
    /// Form drawn double-buffered, so the update-loading window of Login repaints without flicker.
    /// </summary>
    public class SmoothForm : Form
    {
        public SmoothForm()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
            UpdateStyles();
        }
    }

    /// <summary>
    /// Panel drawn double-buffered; Login's spinner repaints it every 16 ms.
    /// </summary>
    public class SmoothPanel : Panel
    {
        public SmoothPanel()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
            UpdateStyles();
        }
    }
}
