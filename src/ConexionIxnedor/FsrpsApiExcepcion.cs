/*
 * Defines a production-label record holding QR, item, work-order, lot, quantity and SNP values,
 * plus an exception type that carries only a message.
 */
using System;

namespace BelreVex.ConexionIxnedor
{
    public sealed class IxnedorProductionLabel
    {
        public string Qr { get; set; }
        public string ItemCode { get; set; }
        public string ItemName { get; set; }
        public string WorkOrder { get; set; }
        public string LotNumber { get; set; }
        public decimal Quantity { get; set; }
        public decimal Snp { get; set; }
    }

    public class IxnedorApiException : Exception
    {
        public IxnedorApiException(string message) : base(message) { }
    }
}
