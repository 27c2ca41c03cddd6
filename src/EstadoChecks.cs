/*
 * Plain data holder for five string check values and an integer Realizado, with no behavior of its
 * own.
 */
namespace BelreVex
{
    public class EstadoChecks
    {
        public string MoldeCheck { get; set; }
        public string ResinaCheck { get; set; }
        public string ChuckCheck { get; set; }
        public string MangueraCheck { get; set; }
        public string FinalCheck { get; set; }
        public int Realizado { get; set; }
    }
}
