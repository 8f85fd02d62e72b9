// Stand-in for nopCommerce's shipment service (Nop.Services.Shipping): shipments and their items by repository.
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Data;

namespace Nop.Services.Shipping
{
    public interface IShipmentService
    {
        Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId, bool? shipped = null, bool? readyForPickup = null, bool? delivered = null, int vendorId = 0);
        Task InsertShipmentAsync(Shipment shipment);
        Task UpdateShipmentAsync(Shipment shipment);
        Task<IList<ShipmentItem>> GetShipmentItemsByShipmentIdAsync(int shipmentId);
        Task InsertShipmentItemAsync(ShipmentItem shipmentItem);
    }

    public class ShipmentService : IShipmentService
    {
        private readonly IRepository<OrderItem> _orderItemRepository;
        private readonly IRepository<Shipment> _shipmentRepository;
        private readonly IRepository<ShipmentItem> _shipmentItemRepository;

        public ShipmentService(IRepository<OrderItem> orderItemRepository, IRepository<Shipment> shipmentRepository, IRepository<ShipmentItem> shipmentItemRepository)
        {
            _orderItemRepository = orderItemRepository;
            _shipmentRepository = shipmentRepository;
            _shipmentItemRepository = shipmentItemRepository;
        }


        /// <summary>The order's shipments, filtered by the shipped, ready-for-pickup and delivered dates when asked (vendors do not exist here).</summary>
        public async Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId, bool? shipped = null, bool? readyForPickup = null, bool? delivered = null, int vendorId = 0)
            => await _shipmentRepository.Table
                .Where(s => s.OrderId == orderId
                    && (shipped == null || (s.ShippedDateUtc != null) == shipped.Value)
                    && (readyForPickup == null || (s.ReadyForPickupDateUtc != null) == readyForPickup.Value)
                    && (delivered == null || (s.DeliveryDateUtc != null) == delivered.Value))
                .OrderBy(s => s.Id)
                .ToListAsync();

        public Task InsertShipmentAsync(Shipment shipment)
        {
            ArgumentNullException.ThrowIfNull(shipment);
            if (shipment.CreatedOnUtc == default)
                shipment.CreatedOnUtc = DateTime.UtcNow;
            return _shipmentRepository.InsertAsync(shipment);
        }

        public Task UpdateShipmentAsync(Shipment shipment) => _shipmentRepository.UpdateAsync(shipment);

        public async Task<IList<ShipmentItem>> GetShipmentItemsByShipmentIdAsync(int shipmentId)
            => await _shipmentItemRepository.Table.Where(i => i.ShipmentId == shipmentId).OrderBy(i => i.Id).ToListAsync();

        /// <summary>Adds an item; its order item must exist.</summary>
        public async Task InsertShipmentItemAsync(ShipmentItem shipmentItem)
        {
            ArgumentNullException.ThrowIfNull(shipmentItem);
            // The order-item check is extra in this stub; nopCommerce's shipment service inserts
            // the item without loading its order item.
            if (await _orderItemRepository.GetByIdAsync(shipmentItem.OrderItemId) == null)
                throw new Nop.Core.NopException($"Order item {shipmentItem.OrderItemId} cannot be loaded");
            await _shipmentItemRepository.InsertAsync(shipmentItem);
        }
    }
}
