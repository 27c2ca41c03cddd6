using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BelreVex.UI
{
    /// <summary>
    /// Arranque de formularios sin parpadeo: doble búfer en el form y sus contenedores, y trabajo
    /// pesado diferido hasta que el form ya se pintó por primera vez.
    /// </summary>
    public static class ZenlanixRenderPipeline
    {
        /// <summary>Forms cuyo primer Shown ya ocurrió (débil, no retiene forms cerrados).</summary>
        private static readonly ConditionalWeakTable<Form, object> _shown = new ConditionalWeakTable<Form, object>();

        private static readonly PropertyInfo _doubleBuffered =
            typeof(Control).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Prepara el form para su primer render: doble búfer en él y en todos sus controles
        /// contenedores, y registra cuándo se muestra. Con motion, además ZenlanixMotion (fade-in,
        /// hover y foco).
        /// </summary>
        public static void PrepareStartup(Form form, bool motion)
        {
            if (form == null) return;
            SetDoubleBuffered(form);
            form.Shown += (s, e) =>
            {
                if (!_shown.TryGetValue(form, out _)) _shown.Add(form, null);
            };
            if (motion) ZenlanixMotion.Wire(form);
        }

        /// <summary>
        /// Ejecuta work en el hilo de UI cuando el form ya se mostró y pintó (o enseguida si ya lo
        /// estaba). El Task termina cuando termina work (con su excepción si falla).
        /// </summary>
        public static Task RunAfterFirstPaintAsync(Form form, Func<Task> work)
        {
            var tcs = new TaskCompletionSource<bool>();
            if (form == null || work == null) { tcs.TrySetResult(false); return tcs.Task; }

            Action run = async () =>
            {
                try
                {
                    if (!form.IsDisposed) await work();
                    tcs.TrySetResult(true);
                }
                catch (Exception ex) { tcs.TrySetException(ex); }
            };

            if (_shown.TryGetValue(form, out _) && form.IsHandleCreated)
            {
                form.BeginInvoke(run);
                return tcs.Task;
            }

            EventHandler onShown = null;
            onShown = (s, e) =>
            {
                form.Shown -= onShown;
                form.Update();          // pinta ya lo pendiente antes de empezar el trabajo
                form.BeginInvoke(run);
            };
            form.Shown += onShown;
            return tcs.Task;
        }

        private static void SetDoubleBuffered(Control c)
        {
            if (c is Form || c is Panel || c is UserControl)
                _doubleBuffered?.SetValue(c, true, null);
            foreach (Control child in c.Controls)
                SetDoubleBuffered(child);
        }
    }
}
