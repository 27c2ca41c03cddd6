/*
 * Applies a pending ClickOnce update once the form is idle, restarting the application on success
 * and otherwise re-showing the update button as a retry option with a temporary notice; disposal
 * also releases the form's designer components.
 */
using MySql.Data.MySqlClient;
using System;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Forms;
using BelreVex.Classes_Modelo_labels;
using S7.Net;
using Microsoft.Win32;

namespace BelreVex
{
    public partial class MenuOperador : BaseScaledForm
    {
        private async void TryRunScheduledUpdateAfterSafeBox()
        {
            // If any condition blocks the update, the flag stays set, so a later call can still
            // apply it once the form is idle.
            if (!_updateScheduled || IsDisposed || IsMultiPartMode || con != 0 || (registrosTemporales != null && registrosTemporales.Count> 0)) return;
            // Clearing the flag before the await makes a second call during the download return at
            // the check above.
            _updateScheduled = false;
            _updateButton.Visible = false;
            if (await ClickOnceUpdateService.ApplyWithProgressAsync(this))
            {
                Application.Restart();
                // Ends the current process at once after Restart launches the new instance.
                Environment.Exit(0);
            }
            _updateButton.Visible = true;
            _updateButton.Text = "Reintentar actualización";
            _updateButton.Enabled = true;
            MostrarMensajeTemporal("No se pudo descargar la actualización; producción disponible.", 5);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
