namespace BelreVex.Classes_Modelo_labels.Printing
{
    /// <summary>
    /// One row of LogImpresionEtiquetasSingle, as ImpresionEtiquetaLogService.RegistrarAsync
    /// writes it. Date, time, machine, Windows user, IP and MAC are taken by the service itself.
    /// </summary>
    public class ImpresionEtiquetaLogEntry
    {
        public string Evento { get; set; }
        public string Resultado { get; set; }
        public string Mensaje { get; set; }
        public string OrigenForm { get; set; }
        public string OrigenAccion { get; set; }
        public string SeleccionOrigen { get; set; }
        public bool EsExcepcion { get; set; }
        public string MotivoExcepcion { get; set; }
        public string NominaOperador { get; set; }
        public string NombreOperador { get; set; }
        public string NominaAutorizador { get; set; }
        public string NombreAutorizador { get; set; }
        public string NivelAutorizador { get; set; }
        public string Modelo { get; set; }
        public string ModeloCliente { get; set; }
        public string Area { get; set; }
        public string Estacion { get; set; }
        public string WorkOrder { get; set; }
        public string Ran { get; set; }
        public int? Snp { get; set; }
        public string QrGenerado { get; set; }
        public string Contador { get; set; }
        public string IdOrigen { get; set; }
        public string LoteImpresion { get; set; }
        public int? CopiaNumero { get; set; }
        public int? CopiasSolicitadas { get; set; }
        public string Impresora { get; set; }
    }
}
