namespace BelreVex
{
    /// <summary>
    /// One scanned piece, shared by every operator form. NoLugarEnCaja is its 1-based place in the
    /// box, and Parametro is the label counter kept only for P-prefixed labels. The paint and QA
    /// forms keep the defect and line of each inspected piece in Defecto and LineaPintura. Date and
    /// time are kept as separate strings, not as a single DateTime.
    /// </summary>
    public class Registro
    {
        public int Id { get; set; }
        /// <summary>Reporte Id in MySQL of a row read back from Procesada; -1 while not uploaded.</summary>
        public int IdInsertado { get; set; }
        public string NumSerie { get; set; }
        public string Fecha { get; set; }
        public string Hora { get; set; }
        public string WorkOrder { get; set; }
        public int NoLugarEnCaja { get; set; }
        public string Area { get; set; }
        public string Parametro { get; set; }
        public string Defecto { get; set; }
        public string Descripcion { get; set; }
        public string LineaPintura { get; set; }
    }

    /// <summary>
    /// One inspection result; Defecto is "OK" for a good part or a defect name.
    /// </summary>
    public class RegistroDefecto
    {
        public int Id { get; set; }
        public string NumSerie { get; set; }
        public string Fecha { get; set; }
        public string Hora { get; set; }
        public string Defecto { get; set; }
        public string LineaPintura { get; set; }
    }
}
