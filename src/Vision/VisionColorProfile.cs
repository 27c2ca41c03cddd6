using OpenCvSharp;
using System;

namespace BelreVex.Vision
{
    /// <summary>
    /// Box in OpenCV 8-bit Lab (L 0..255, a and b offset by 128), one per lettering and part.
    /// </summary>
    public sealed class VisionLabRange
    {
        public double LMin { get; set; }
        public double LMax { get; set; }
        public double AMin { get; set; }
        public double AMax { get; set; }
        public double BMin { get; set; }
        public double BMax { get; set; }

        /// <summary>
        /// An unset (all zero) or inverted range is not valid.
        /// </summary>
        public bool IsValid
        {
            get { return LMax > LMin && AMax > AMin && BMax > BMin; }
        }

        /// <summary>
        /// True when each channel of lab lies inside its bounds widened by margen on both sides.
        /// </summary>
        public bool Contains(Scalar lab, double margen)
        {
            return lab.Val0 >= LMin - margen && lab.Val0 <= LMax + margen &&
                   lab.Val1 >= AMin - margen && lab.Val1 <= AMax + margen &&
                   lab.Val2 >= BMin - margen && lab.Val2 <= BMax + margen;
        }
    }

    /// <summary>
    /// Calibrated colour profile of one model (SQLite VisionColorProfile row).
    /// </summary>
    public sealed class VisionColorProfile
    {
        public string Modelo { get; set; } = string.Empty;
        public string ColorLetrasEsperado { get; set; } = string.Empty;
        public string ColorPiezaEsperado { get; set; } = string.Empty;
        public VisionLabRange Letras { get; set; } = new VisionLabRange();
        public VisionLabRange Pieza { get; set; } = new VisionLabRange();
        public double PorcentajeLetrasUtiles { get; set; }
        public double PorcentajePiezaUtil { get; set; }
        public int MuestrasValidas { get; set; }
        public DateTime FechaCalibracion { get; set; }
        public bool Activo { get; set; }

        /// <summary>
        /// Usable for a verdict: active, calibrated from samples, both ranges valid.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return Activo && MuestrasValidas > 0 &&
                       Letras != null && Letras.IsValid &&
                       Pieza != null && Pieza.IsValid;
            }
        }
    }

    /// <summary>
    /// Mean Lab of the lettering strokes and of the part measured in one ROI (CydaRio.MedirColorSeparado).
    /// </summary>
    public sealed class VisionColorMeasurement
    {
        public Scalar? LetrasLab { get; set; }
        public Scalar? PiezaLab { get; set; }
        public double PorcentajeLetrasUtiles { get; set; }
        public double PorcentajePiezaUtil { get; set; }
        public int SubRoisValidos { get; set; }
        public int SubRoisTotales { get; set; }

        /// <summary>
        /// Share of the sub-ROIs in which lettering strokes were found.
        /// </summary>
        public double ConfianzaSegmentacion
        {
            get { return SubRoisTotales > 0 ? (double)SubRoisValidos / SubRoisTotales : 0d; }
        }

        /// <summary>
        /// Both means were measured from at least one sub-ROI with lettering.
        /// </summary>
        public bool EsValida
        {
            get { return LetrasLab.HasValue && PiezaLab.HasValue && SubRoisValidos > 0; }
        }
    }
}
