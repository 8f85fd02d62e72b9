// Stand-in host for nopCommerce: the admin home (admin menu, system warnings, plug-ins, schedule tasks with "run now").
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Framework.Menu;

namespace Nop.Web
{
    public class AdminHomeController : Controller
    {
        private readonly IEventPublisher _eventPublisher;
        private readonly IPluginService _pluginService;
        private readonly IScheduleTaskService _scheduleTaskService;
        private readonly IRepository<Order> _orderRepository;
        private readonly IRepository<Product> _productRepository;

        public AdminHomeController(IEventPublisher eventPublisher, IPluginService pluginService, IScheduleTaskService scheduleTaskService,
            IRepository<Order> orderRepository, IRepository<Product> productRepository)
        {
            _orderRepository = orderRepository;
            _productRepository = productRepository;
            _eventPublisher = eventPublisher;
            _pluginService = pluginService;
            _scheduleTaskService = scheduleTaskService;
        }

        private static string E(string text) => WebUtility.HtmlEncode(text);

        /// <summary>The visible menu items as nested lists of links.</summary>
        private static void AppendMenu(StringBuilder html, IEnumerable<AdminMenuItem> items)
        {
            if (items?.Any(item => item.Visible) != true)
                return;

            html.Append("<ul class=\"admin-menu\">");
            foreach (var item in items.Where(item => item.Visible))
            {
                html.Append(string.IsNullOrEmpty(item.Url) ? $"<li>{E(item.Title)}" : $"<li><a href=\"/{E(item.Url.TrimStart('~', '/'))}\">{E(item.Title)}</a>");
                AppendMenu(html, item.ChildNodes);
                html.Append("</li>");
            }
            html.Append("</ul>");
        }

        [HttpGet("/Admin")]
        public async Task<IActionResult> Index(string message = null)
        {
            var html = new StringBuilder("<!DOCTYPE html><html><head><title>Administration</title></head><body><h1>Administration</h1>");
            if (!string.IsNullOrEmpty(message))
                html.Append($"<p class=\"message\">{E(message)}</p>");

            // The menu starts empty, so it lists only the items that event handlers add, unlike
            // nopCommerce, whose admin menu already holds its built-in items when the event is
            // published.
            var menu = new AdminMenuItem { SystemName = "Home", Visible = true };
            await _eventPublisher.PublishAsync(new AdminMenuCreatedEvent(menu));
            html.Append("<h2>Menu</h2>");
            AppendMenu(html, menu.ChildNodes);

            var warnings = new SystemWarningCreatedEvent();
            await _eventPublisher.PublishAsync(warnings);
            html.Append("<h2>System warnings</h2><ul class=\"system-warnings\">");
            foreach (var warning in warnings.SystemWarnings)
                html.Append($"<li class=\"{warning.Level}\">{(warning.DontEncode ? warning.Text : E(warning.Text))}</li>");
            html.Append("</ul><h2>Plug-ins</h2><ul>");

            foreach (var descriptor in _pluginService.GetPluginDescriptors())
            {
                var action = descriptor.Installed ? "Uninstall" : "Install";
                var configure = descriptor.Installed ? descriptor.Instance(HttpContext.RequestServices).GetConfigurationPageUrl() : null;
                html.Append($"<li>{E(descriptor.FriendlyName)} ({E(descriptor.SystemName)}) ");
                if (!string.IsNullOrEmpty(configure))
                    html.Append($"<a href=\"{E(configure)}\">Configure</a> ");
                html.Append($"<form method=\"post\" action=\"/Admin/Plugin/{action}?systemName={E(descriptor.SystemName)}\" style=\"display:inline\"><button>{action}</button></form></li>");
            }

            html.Append("</ul><h2>Schedule tasks</h2><table><tr><th>Name</th><th>Seconds</th><th>Enabled</th><th>Last start</th><th>Last success</th><th></th></tr>");
            foreach (var task in await _scheduleTaskService.GetAllTasksAsync(true))
                html.Append($"<tr><td>{E(task.Name)}</td><td>{task.Seconds}</td><td>{task.Enabled}</td><td>{task.LastStartUtc:u}</td><td>{task.LastSuccessUtc:u}</td>" +
                    $"<td><form method=\"post\" action=\"/Admin/ScheduleTask/RunNow/{task.Id}\"><button>Run now</button></form></td></tr>");
            html.Append("</table><h2>Orders</h2><ul>");
            foreach (var order in _orderRepository.Table.OrderByDescending(o => o.Id).Take(20).ToList())
                html.Append($"<li><a href=\"/Admin/Order/Edit/{order.Id}\">Order {E(order.CustomOrderNumber)}</a> {order.OrderStatus} {order.OrderTotal}</li>");
            html.Append("</ul><h2>Products</h2><ul>");
            foreach (var product in _productRepository.Table.Where(p => !p.Deleted).OrderByDescending(p => p.Id).Take(20).ToList())
                html.Append($"<li><a href=\"/Admin/Product/Edit/{product.Id}\">{E(product.Name)}</a> {E(product.Sku)}</li>");
            html.Append("</ul></body></html>");

            return Content(html.ToString(), "text/html");
        }

        [HttpPost("/Admin/ScheduleTask/RunNow/{id:int}")]
        public async Task<IActionResult> RunNow(int id)
        {
            var task = await _scheduleTaskService.GetTaskByIdAsync(id);
            if (task == null)
                return NotFound();

            var error = await StoreHost.RunTaskAsync(HttpContext.RequestServices, task);
            return RedirectToAction(nameof(Index), new { message = error == null ? $"{task.Name}: done." : $"{task.Name}: {error}" });
        }

        [HttpPost("/Admin/Plugin/{operation}")]
        public async Task<IActionResult> Plugin(string operation, string systemName)
        {
            var descriptor = _pluginService.GetPluginDescriptors().FirstOrDefault(d => d.SystemName == systemName);
            if (descriptor == null)
                return NotFound();

            // The change takes effect at once through the plug-in service and no restart follows,
            // whereas the nopCommerce admin only marks the plug-in for install or uninstall and
            // applies that when the application restarts.
            if (operation == "Install" && !descriptor.Installed)
                await _pluginService.InstallPluginAsync(descriptor, HttpContext.RequestServices);
            else if (operation == "Uninstall" && descriptor.Installed)
                await _pluginService.UninstallPluginAsync(descriptor, HttpContext.RequestServices);

            return RedirectToAction(nameof(Index), new { message = $"{descriptor.FriendlyName}: {operation.ToLowerInvariant()}ed." });
        }
    }
}
