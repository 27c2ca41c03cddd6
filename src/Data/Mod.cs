namespace Modelos
{
    /// <summary>
    /// A model (or defect) name as read by the Consulta* buscar lookups, with its label count.
    /// </summary>
    public class Mod
    {
        public string NomModelo { get; set; }
        public string Etiqueta { get; set; }
    }
}
