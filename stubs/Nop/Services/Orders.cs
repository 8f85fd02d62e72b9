// Stand-in for nopCommerce's order services (Nop.Services.Orders): orders, items and notes by repository,
// custom order numbers by mask, cancelling (restock, note, event) and shipping a shipment (status, note, event).
using System.Globalization;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Shipping;

namespace Nop.Services.Orders
{
    public interface IOrderService
    {
        Task<Order> GetOrderByIdAsync(int orderId);
        Task InsertOrderAsync(Order order);
        Task UpdateOrderAsync(Order order);
        Task<IList<OrderItem>> GetOrderItemsAsync(int orderId);
        Task InsertOrderItemAsync(OrderItem orderItem);
        Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId, bool? displayToCustomer = null);
        Task InsertOrderNoteAsync(OrderNote orderNote);
    }

    public class OrderService : IOrderService
    {
        private readonly IRepository<Order> _orderRepository;
        private readonly IRepository<OrderItem> _orderItemRepository;
        private readonly IRepository<OrderNote> _orderNoteRepository;

        public OrderService(IRepository<Order> orderRepository, IRepository<OrderItem> orderItemRepository, IRepository<OrderNote> orderNoteRepository)
        {
            _orderRepository = orderRepository;
            _orderItemRepository = orderItemRepository;
            _orderNoteRepository = orderNoteRepository;
        }

        public Task<Order> GetOrderByIdAsync(int orderId) => _orderRepository.GetByIdAsync(orderId);

        public Task InsertOrderAsync(Order order) => _orderRepository.InsertAsync(order);

        public Task UpdateOrderAsync(Order order) => _orderRepository.UpdateAsync(order);

        public async Task<IList<OrderItem>> GetOrderItemsAsync(int orderId)
            => await _orderItemRepository.Table.Where(i => i.OrderId == orderId).OrderBy(i => i.Id).ToListAsync();

        public Task InsertOrderItemAsync(OrderItem orderItem) => _orderItemRepository.InsertAsync(orderItem);

        public async Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId, bool? displayToCustomer = null)
            => await _orderNoteRepository.Table
                .Where(n => n.OrderId == orderId && (displayToCustomer == null || n.DisplayToCustomer == displayToCustomer.Value))
                .OrderBy(n => n.CreatedOnUtc).ThenBy(n => n.Id)
                .ToListAsync();

        public Task InsertOrderNoteAsync(OrderNote orderNote) => _orderNoteRepository.InsertAsync(orderNote);
    }

    public interface ICustomNumberFormatter
    {
        string GenerateOrderCustomNumber(Order order);
    }

    /// <summary>OrderSettings.CustomOrderNumberMask with {ID}, {YYYY}, {YY}, {MM}, {M}, {DD}, {D} (order date) replaced.</summary>
    public class CustomNumberFormatter : ICustomNumberFormatter
    {
        private readonly OrderSettings _orderSettings;

        public CustomNumberFormatter(OrderSettings orderSettings)
        {
            _orderSettings = orderSettings;
        }

        public string GenerateOrderCustomNumber(Order order)
        {
            ArgumentNullException.ThrowIfNull(order);
            var id = order.Id.ToString(CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(_orderSettings.CustomOrderNumberMask))
                return id;

            var date = order.CreatedOnUtc;
            return _orderSettings.CustomOrderNumberMask
                .Replace("{ID}", id, StringComparison.InvariantCultureIgnoreCase)
                .Replace("{YYYY}", date.ToString("yyyy", CultureInfo.InvariantCulture), StringComparison.InvariantCultureIgnoreCase)
                .Replace("{YY}", date.ToString("yy", CultureInfo.InvariantCulture), StringComparison.InvariantCultureIgnoreCase)
                .Replace("{MM}", date.ToString("MM", CultureInfo.InvariantCulture), StringComparison.InvariantCultureIgnoreCase)
                .Replace("{M}", date.Month.ToString(CultureInfo.InvariantCulture), StringComparison.InvariantCultureIgnoreCase)
                .Replace("{DD}", date.ToString("dd", CultureInfo.InvariantCulture), StringComparison.InvariantCultureIgnoreCase)
                .Replace("{D}", date.Day.ToString(CultureInfo.InvariantCulture), StringComparison.InvariantCultureIgnoreCase);
        }
    }

    public interface IOrderProcessingService
    {
        bool CanCancelOrder(Order order);
        Task CancelOrderAsync(Order order, bool notifyCustomer);
        Task ShipAsync(Shipment shipment, bool notifyCustomer);
    }

    /// <summary>No e-mails are sent, so notifyCustomer has no effect.</summary>
    public class OrderProcessingService : IOrderProcessingService
    {
        private readonly IEventPublisher _eventPublisher;
        private readonly IOrderService _orderService;
        private readonly IProductService _productService;
        private readonly IShipmentService _shipmentService;

        public OrderProcessingService(IEventPublisher eventPublisher, IOrderService orderService, IProductService productService, IShipmentService shipmentService)
        {
            _eventPublisher = eventPublisher;
            _orderService = orderService;
            _productService = productService;
            _shipmentService = shipmentService;
        }

        private Task AddOrderNoteAsync(Order order, string note)
            => _orderService.InsertOrderNoteAsync(new OrderNote { OrderId = order.Id, Note = note, DisplayToCustomer = false, CreatedOnUtc = DateTime.UtcNow });

        /// <summary>
        /// A null order gives false here, while nopCommerce throws ArgumentNullException.
        /// </summary>
        public bool CanCancelOrder(Order order) => order is { Deleted: false } && order.OrderStatus != OrderStatus.Cancelled;

        /// <summary>Sets the status to Cancelled, puts the items back in stock, notes it and publishes OrderCancelledEvent.</summary>
        public async Task CancelOrderAsync(Order order, bool notifyCustomer)
        {
            ArgumentNullException.ThrowIfNull(order);
            if (!CanCancelOrder(order))
                throw new NopException("Cannot do cancel for order.");

            // Only the status, this note, the restocking and the event happen here, while
            // nopCommerce also returns redeemed reward points, cancels recurring payments and adds
            // a note of its own when the status changes.
            order.OrderStatus = OrderStatus.Cancelled;
            await _orderService.UpdateOrderAsync(order);
            await AddOrderNoteAsync(order, "Order has been cancelled");

            foreach (var item in await _orderService.GetOrderItemsAsync(order.Id))
            {
                var product = await _productService.GetProductByIdAsync(item.ProductId);
                if (product != null)
                    await _productService.AdjustInventoryAsync(product, item.Quantity, item.AttributesXml,
                        string.Format(CultureInfo.InvariantCulture, "The stock quantity has been increased by cancelling the order #{0}", order.Id));
            }

            await _eventPublisher.PublishAsync(new OrderCancelledEvent(order));
        }

        /// <summary>Marks the shipment as sent, sets the order's shipping status from the shipped quantities, notes it and publishes ShipmentSentEvent.</summary>
        public async Task ShipAsync(Shipment shipment, bool notifyCustomer)
        {
            ArgumentNullException.ThrowIfNull(shipment);
            var order = await _orderService.GetOrderByIdAsync(shipment.OrderId) ?? throw new NopException("Order cannot be loaded");
            if (shipment.ShippedDateUtc.HasValue)
                throw new NopException("This shipment is already shipped");

            shipment.ShippedDateUtc = DateTime.UtcNow;
            // nopCommerce also books reserved warehouse stock for the shipped items at this point,
            // while this stub leaves inventory untouched.
            await _shipmentService.UpdateShipmentAsync(shipment);

            var shipped = new Dictionary<int, int>();
            foreach (var sentShipment in await _shipmentService.GetShipmentsByOrderIdAsync(order.Id, shipped: true))
                foreach (var item in await _shipmentService.GetShipmentItemsByShipmentIdAsync(sentShipment.Id))
                    shipped[item.OrderItemId] = shipped.GetValueOrDefault(item.OrderItemId) + item.Quantity;

            // Every order item counts here, even one whose product needs no shipping, so such an
            // item keeps the order PartiallyShipped, while nopCommerce looks only at items that
            // ship.
            var allShipped = (await _orderService.GetOrderItemsAsync(order.Id)).All(item => shipped.GetValueOrDefault(item.Id) >= item.Quantity);
            order.ShippingStatus = allShipped ? ShippingStatus.Shipped : ShippingStatus.PartiallyShipped;
            await _orderService.UpdateOrderAsync(order);
            await AddOrderNoteAsync(order, string.Format(CultureInfo.InvariantCulture, "Shipment# {0} has been sent", shipment.Id));

            // nopCommerce then rechecks the order status, which can mark the order Complete, while
            // this stub leaves OrderStatus as it was.
            await _eventPublisher.PublishAsync(new ShipmentSentEvent(shipment));
        }
    }
}
