// The stand-in host's pages: a storefront (home, product page) and an admin area (plug-ins, orders with their
// events, system warnings, queued e-mails, log, store scope).
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Framework;
using Nop.Web.Models.Catalog;

namespace NopHost
{
    public class HomeController(NopDataStore data) : Controller
    {
        /// <summary>
        /// Lists every non-deleted product that is not a child of a grouped product, unlike
        /// nopCommerce's home page, which shows only the products marked to show on the home page.
        /// </summary>
        public IActionResult Index() =>
            View(data.Query(data.Products).Where(p => p.ParentGroupedProductId == 0 && !p.Deleted)
                .Select(p => new ProductOverviewModel { Id = p.Id, Name = p.Name, SeName = p.SeName }).ToList());
    }

    public class ProductController(NopDataStore data) : Controller
    {
        public IActionResult ProductDetails(string seName)
        {
            var product = data.Query(data.Products).FirstOrDefault(p => p.SeName == seName && !p.Deleted);
            if (product == null)
                return NotFound();

            RouteData.Values["productId"] = product.Id;
            return View(new ProductDetailsModel { Id = product.Id, Name = product.Name });
        }
    }
}

namespace NopHost.Areas.Admin
{
    [Area(AreaNames.ADMIN)]
    public class HomeController(NopDataStore data, IEventPublisher eventPublisher) : Controller
    {
        public IActionResult Index() => View();

        public async Task<IActionResult> Warnings()
        {
            var warnings = new List<SystemWarningModel>();
            await eventPublisher.PublishAsync(new SystemWarningCreatedEvent(warnings));
            return View(warnings);
        }

        public IActionResult QueuedEmails() => View(data.Query(data.QueuedEmails));

        public IActionResult Log() => View(data.Query(data.Logs));

        [HttpPost]
        public IActionResult ChangeStoreScope(int storeId, string returnUrl)
        {
            // Keeps the admin store scope in a cookie, whereas nopCommerce keeps it as a generic
            // attribute of the current customer.
            Response.Cookies.Append(WebContext.StoreScopeCookie, storeId.ToString());
            return LocalRedirect(string.IsNullOrEmpty(returnUrl) ? "/Admin" : returnUrl);
        }
    }

    [Area(AreaNames.ADMIN)]
    public class PluginController(PluginHost plugin) : Controller
    {
        public IActionResult List() => View(plugin);

        [HttpPost]
        public async Task<IActionResult> Install()
        {
            // Installs at once, whereas nopCommerce only marks the plug-in for install and
            // installs it on the next restart.
            await plugin.Create(HttpContext.RequestServices).InstallAsync();
            plugin.Installed = true;
            return RedirectToAction(nameof(List));
        }

        [HttpPost]
        public async Task<IActionResult> Uninstall()
        {
            await plugin.Create(HttpContext.RequestServices).UninstallAsync();
            plugin.Installed = false;
            return RedirectToAction(nameof(List));
        }
    }

    [Area(AreaNames.ADMIN)]
    public class OrderController(NopDataStore data, IEventPublisher eventPublisher) : Controller
    {
        public IActionResult List() => View(data.Query(data.Orders).OrderByDescending(o => o.Id).ToList());

        public IActionResult Edit(int id)
        {
            var order = data.Query(data.Orders).FirstOrDefault(o => o.Id == id);
            return order == null ? NotFound() : View(order);
        }

        private async Task<IActionResult> ChangeAsync<TEvent>(int id, Action<Order> change, Func<Order, TEvent> createEvent)
        {
            var order = data.Query(data.Orders).First(o => o.Id == id);
            change(order);
            await eventPublisher.PublishAsync(createEvent(order));
            return RedirectToAction(nameof(Edit), new { id });
        }

        [HttpPost]
        public Task<IActionResult> MarkAsPaid(int id) => ChangeAsync(id, o =>
        {
            o.PaymentStatus = PaymentStatus.Paid;
            o.OrderStatus = OrderStatus.Processing;
        }, o => new OrderPaidEvent(o));

        [HttpPost]
        public Task<IActionResult> Ship(int id) => ChangeAsync(id, o => o.ShippingStatus = ShippingStatus.Shipped,
            o => new ShipmentSentEvent(new Shipment { Id = o.Id, OrderId = o.Id, ShippedDateUtc = DateTime.UtcNow }));

        [HttpPost]
        public Task<IActionResult> Deliver(int id) => ChangeAsync(id, o =>
        {
            o.ShippingStatus = ShippingStatus.Delivered;
            o.OrderStatus = OrderStatus.Complete;
        }, o => new ShipmentDeliveredEvent(new Shipment { Id = o.Id, OrderId = o.Id, DeliveryDateUtc = DateTime.UtcNow }));
    }
}
