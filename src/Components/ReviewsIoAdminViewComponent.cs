/*
 * Renders an admin widget on the order details page that shows whether a review invitation was
 * sent for the order. InvokeAsync runs a chain of guards and returns empty content when any fails:
 * the widget data must be an order model with a nonzero Id, the user must hold the order-view
 * permission and not be a vendor, the order must exist undeleted, and the plugin must be enabled
 * for that order's store. Only then does it ask the helper for the invitation state and render the
 * OrderSend view with it.
 */
using MelveVo.Plugin.Misc.ReviewsIo.Helpers;
using MelveVo.Plugin.Misc.ReviewsIo.Models;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Configuration;
using Nop.Services.Helpers;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Models.Orders;
using Nop.Web.Framework.Components;
using System;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.ReviewsIo.Components
{
    [ViewComponent(Name = "ReviewsIoAdmin")]
    public class ReviewsIoAdminViewComponent : NopViewComponent
    {
        private readonly ISettingService settingService;
        private readonly IOrderService orderService;
        private readonly IPermissionService permissionService;
        private readonly IDateTimeHelper dateTimeHelper;
        private readonly IWorkContext workContext;
        private readonly IReviewsIoHelper reviewsIoHelper;

        public ReviewsIoAdminViewComponent(
            ISettingService settingService,
            IOrderService orderService,
            IPermissionService permissionService,
            IDateTimeHelper dateTimeHelper,
            IWorkContext workContext,
            IReviewsIoHelper reviewsIoHelper)
        {
            this.settingService = settingService;
            this.orderService = orderService;
            this.permissionService = permissionService;
            this.dateTimeHelper = dateTimeHelper;
            this.workContext = workContext;
            this.reviewsIoHelper = reviewsIoHelper;
        }

        /// <summary>
        /// For example, "Admin/OrderSend" becomes
        /// "{PluginLog.Folder}/Views/Admin/OrderSend.cshtml".
        /// </summary>
        private string GetViewPath(string name) => $"{PluginLog.Folder}/Views/{name}.cshtml";

        public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData = null)
        {
            // Any other widget data makes the component render nothing.
            if (additionalData is not OrderModel model)
                return Content("");

            // An Id of 0 has no stored order to look up.
            if (model.Id == 0)
                return Content("");

            if (!await permissionService.AuthorizeAsync(StandardPermission.Orders.ORDERS_VIEW))
                return Content("");

            // Vendors see nothing even when they hold the view permission.
            if (await workContext.GetCurrentVendorAsync() != null)
                return Content("");

            var order = await orderService.GetOrderByIdAsync(model.Id);
            if (order == null || order.Deleted)
                return Content("");

            // Settings come from the order's own store, not the store the admin is browsing.
            var settings = await settingService
                .LoadSettingAsync<ReviewsIoSettings>(order.StoreId);

            if (!reviewsIoHelper.IsPluginEnabled(settings))
                return Content("");

            var (alreadySent, sentOnUtc, lastResult) =
                await reviewsIoHelper.GetInvitationStateAsync(order);

            var orderEditModel = new OrderEditModel
            {
                OrderId = order.Id,
                AlreadySent = alreadySent,
                SentOn = sentOnUtc.HasValue
                    ? (await dateTimeHelper.ConvertToUserTimeAsync(sentOnUtc.Value, DateTimeKind.Utc))
                        .ToString("G")
                    : string.Empty,
                LastResult = lastResult
            };

            return View(GetViewPath("Admin/OrderSend"), orderEditModel);
        }
    }
}
