/*
 * Plain data holder for one labelled element: an id, its text, two float pairs, a type string and
 * a font name with an optional number.
 */
namespace BelreVex.Ingeniero
{
    public class EtiquetaElemento
    {
        public int Id { get; set; }
        public string Texto { get; set; }
        public float DimX { get; set; }
        public float DimY { get; set; }
        public float TamX { get; set; }
        public float TamY { get; set; }
        public string Tipo { get; set; }
        public string FontName { get; set; }
        public int? FontNumber { get; set; }
    }
}
