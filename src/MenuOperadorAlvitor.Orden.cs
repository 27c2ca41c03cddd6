using System;
using System.Collections.Generic;
using System.Data;
using BelreVex.Consulta_Altas.SAP;

namespace BelreVex
{
    /// <summary>
    /// Fields of MenuOperadorAlvitor's work-order and serial-line flow. The work-order checks of
    /// the two sides (ProcesarOrden, ProcesarOrdenun) are in MenuOperadorAlvitor.ProcesarOrden.cs.
    /// </summary>
    public partial class MenuOperadorAlvitor
    {
        /// <summary>Idle-time "state changed" guard of the FX serial line (DataReceivedHandler).</summary>
        private string ultimoEstado = "";

        /// <summary>Ids of the Reporte rows written for the current box, given the work order at close.</summary>
        private static List<int> idsInsertados = new List<int>();
    }
}
