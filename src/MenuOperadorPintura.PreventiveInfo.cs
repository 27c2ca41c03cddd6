/*
 * Holds one record as a plain settable bag nested in the painting operator form: part number,
 * operator, date, time, NG/OK/Total counts, a DPR value, line and station.
 */
using System.Windows.Forms;
using System.Collections.Concurrent;
using MySql.Data.MySqlClient;
using S7.Net;           // PLC
using QRCoder;
using System.Media;
using BelreVex.Classes_Modelo_labels;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using OpenCvSharp.Flann;
using System.Security.Cryptography;
using System.Reflection.Emit;
using System.Security.Policy;
using ZXing;

namespace BelreVex
{
    public partial class MenuOperadorPintura : BaseScaledForm
    {
        public class PreventiveInfo
        {
            public string NumeroParte { get; set; }
            public string Operador { get; set; }
            /// <summary>
            /// Date and time are kept as two separate strings, so any format or parsing is up to
            /// the code that fills or reads them.
            /// </summary>
            public string Fecha { get; set; }
            public string Hora { get; set; }
            /// <summary>
            /// NG, OK and Total are set independently; nothing here keeps Total equal to NG plus
            /// OK.
            /// </summary>
            public int NG { get; set; }
            public int OK { get; set; }
            public int Total { get; set; }
            public double DPR { get; set; }
            public string Linea { get; set; }
            public string Estacion { get; set; }
        }
    }
}
