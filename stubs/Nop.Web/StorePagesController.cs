// Stand-in host for nopCommerce: the product and order pages that show the plug-ins' admin widgets,
// with the order's cancel and ship actions.
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Shipping;
using Nop.Services.Catalog;
using Nop.Services.Cms;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Shipping;
using Nop.Web.Framework.Infrastructure;

namespace Nop.Web
{
    /// <summary>
    /// Widget plug-ins here are filtered only by being installed; nopCommerce's widget plug-in
    /// manager also checks that the widget is switched on in the widget settings and passes the
    /// store and customer checks before it shows it.
    /// </summary>
    public class StorePagesController : Controller
    {
        private readonly IOrderProcessingService _orderProcessingService;
        private readonly IOrderService _orderService;
        private readonly IPluginService _pluginService;
        private readonly IProductService _productService;
        private readonly IShipmentService _shipmentService;

        public StorePagesController(IOrderProcessingService orderProcessingService, IOrderService orderService,
            IPluginService pluginService, IProductService productService, IShipmentService shipmentService)
        {
            _orderProcessingService = orderProcessingService;
            _orderService = orderService;
            _pluginService = pluginService;
            _productService = productService;
            _shipmentService = shipmentService;
        }

        /// <summary>The view components the installed widget plug-ins show in a zone.</summary>
        private async Task<IList<Type>> GetWidgetsAsync(string widgetZone)
        {
            var widgets = new List<Type>();
            foreach (var descriptor in _pluginService.GetPluginDescriptors().Where(d => d.Installed && typeof(IWidgetPlugin).IsAssignableFrom(d.PluginType)))
            {
                var plugin = (IWidgetPlugin)descriptor.Instance(HttpContext.RequestServices);
                if ((await plugin.GetWidgetZonesAsync()).Contains(widgetZone))
                    widgets.Add(plugin.GetWidgetViewComponent(widgetZone));
            }
            return widgets;
        }

        [HttpGet("/Admin/Product/Edit/{id:int}")]
        public async Task<IActionResult> Product(int id)
        {
            var product = await _productService.GetProductByIdAsync(id);
            if (product == null)
                return NotFound();

            ViewBag.Widgets = await GetWidgetsAsync(AdminWidgetZones.ProductDetailsBlock);
            return View("~/Views/StorePages/Product.cshtml", product);
        }

        [HttpGet("/Admin/Order/Edit/{id:int}")]
        public async Task<IActionResult> Order(int id)
        {
            var order = await _orderService.GetOrderByIdAsync(id);
            if (order == null)
                return NotFound();

            ViewBag.Items = await _orderService.GetOrderItemsAsync(id);
            ViewBag.Shipments = await _shipmentService.GetShipmentsByOrderIdAsync(id);
            ViewBag.Notes = await _orderService.GetOrderNotesByOrderIdAsync(id);
            ViewBag.Widgets = await GetWidgetsAsync(AdminWidgetZones.OrderDetailsBlock);
            return View("~/Views/StorePages/Order.cshtml", order);
        }

        /// <summary>
        /// No permission check is made here, unlike nopCommerce's admin order pages, which require
        /// the manage-orders permission before cancelling or shipping.
        /// </summary>
        [HttpPost("/Admin/Order/Cancel/{id:int}")]
        public async Task<IActionResult> CancelOrder(int id)
        {
            var order = await _orderService.GetOrderByIdAsync(id);
            if (order == null)
                return NotFound();

            await _orderProcessingService.CancelOrderAsync(order, true);
            return RedirectToAction(nameof(Order), new { id });
        }

        /// <summary>Ships every item of the order in one shipment with the tracking number.</summary>
        [HttpPost("/Admin/Order/Ship/{id:int}")]
        public async Task<IActionResult> ShipOrder(int id, string trackingNumber)
        {
            var order = await _orderService.GetOrderByIdAsync(id);
            if (order == null)
                return NotFound();

            var shipment = new Shipment { OrderId = id, TrackingNumber = trackingNumber?.Trim(), CreatedOnUtc = DateTime.UtcNow };
            await _shipmentService.InsertShipmentAsync(shipment);
            foreach (var item in await _orderService.GetOrderItemsAsync(id))
                await _shipmentService.InsertShipmentItemAsync(new ShipmentItem { ShipmentId = shipment.Id, OrderItemId = item.Id, Quantity = item.Quantity });

            await _orderProcessingService.ShipAsync(shipment, true);
            return RedirectToAction(nameof(Order), new { id });
        }
    }
}
