// Stand-in for nopCommerce's shipping entities and events (Nop.Core.Domain.Shipping).
namespace Nop.Core.Domain.Shipping
{
    public enum ShippingStatus
    {
        ShippingNotRequired = 10,
        NotYetShipped = 20,
        PartiallyShipped = 25,
        Shipped = 30,
        Delivered = 40
    }

    /// <summary>
    /// Unlike nopCommerce's Shipment, this one has no TotalWeight property.
    /// </summary>
    public class Shipment : BaseEntity
    {
        public int OrderId { get; set; }
        public string TrackingNumber { get; set; }
        public DateTime? ShippedDateUtc { get; set; }
        public DateTime? ReadyForPickupDateUtc { get; set; }
        public DateTime? DeliveryDateUtc { get; set; }
        public string AdminComment { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class ShipmentItem : BaseEntity
    {
        public int ShipmentId { get; set; }
        public int OrderItemId { get; set; }
        public int Quantity { get; set; }
        public int WarehouseId { get; set; }
    }

    /// <summary>Published when a shipment is marked as sent.</summary>
    public class ShipmentSentEvent
    {
        public ShipmentSentEvent(Shipment shipment) => Shipment = shipment;
        public Shipment Shipment { get; }
    }
}
