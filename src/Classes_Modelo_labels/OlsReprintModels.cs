using System.Collections.Generic;

namespace BelreVex.Classes_Modelo_labels
{
    /// <summary>
    /// A work order of list_workorders. The combo of imprerealese shows ToString, in the
    /// "WO -- part -- description" form that its text fallback splits on.
    /// </summary>
    public class OlsReprintWorkOrder
    {
        public string WorkOrder { get; set; }
        public string NumberPart { get; set; }
        public string Description { get; set; }

        public override string ToString()
        {
            return WorkOrder + " -- " + NumberPart + " -- " + Description;
        }
    }

    /// <summary>
    /// A work order with its totals and its batches (work_order_trazability), as
    /// OlsReprintService.SearchWorkOrderDetails fills it.
    /// </summary>
    public class OlsReprintDetails
    {
        public OlsReprintWorkOrder WorkOrderInfo { get; set; }
        public int Snp { get; set; }
        public int Planned { get; set; }
        public int Balance { get; set; }
        public int OkTotal { get; set; }
        public int RejectTotal { get; set; }
        public int LastBox { get; set; }
        public List<OlsReprintBatch> Batches { get; } = new List<OlsReprintBatch>();
    }

    /// <summary>
    /// One printed box label (a work_order_trazability row). The reprint combo shows ToString.
    /// </summary>
    public class OlsReprintBatch
    {
        public int Id { get; set; }
        public int WorkOrderId { get; set; }
        public string WorkOrder { get; set; }
        public string NumberPart { get; set; }
        public int OkQty { get; set; }
        public int RejectQty { get; set; }
        public string Batch { get; set; }
        public string LabelBatch { get; set; }
        public int Snp { get; set; }
        public int Box { get; set; }
        public string TypeLabel { get; set; }
        public bool Scanned { get; set; }
        public string PrintedBy { get; set; }
        public string ReprintSerial { get; set; }
        public string ScannedStatus { get; set; }
        public bool CanReprint { get; set; }

        public override string ToString()
        {
            return OlsReprintService.FormatBatchForPrint(Batch) + " -- Caja " + Box + " -- " + ReprintSerial;
        }
    }
}
