using System.Windows.Forms;

namespace BelreVex.Classes_Modelo_labels
{
    /// <summary>
    /// Base de los formularios de estación. Cada formulario escala su diseño (1920x1080) a la
    /// pantalla con BelreVex.UI.ZenlanixFormScaler cuando Program.windowsize lo pide; la base solo
    /// pinta con doble búfer, para que ese reacomodo de controles no parpadee.
    /// </summary>
    public class BaseScaledForm : Form
    {
        public BaseScaledForm()
        {
            DoubleBuffered = true;
        }
    }
}
