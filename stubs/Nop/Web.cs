// Stand-in for nopCommerce's web framework and the request-bound services: store and work contexts,
// notifications kept in TempData, permissions (the stand-in admin may do everything), events, plug-ins,
// widget zones, the admin controller base and the model mapping.
using System.ComponentModel;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Vendors;
using Nop.Core.Infrastructure;
using Nop.Core.Infrastructure.Mapper;
using Nop.Data;
using Nop.Services.Localization;
using Nop.Services.Seo;
using Nop.Web.Framework.Models;

namespace Nop.Web.Framework
{
    public static class AreaNames
    {
        public const string ADMIN = "Admin";
    }

    /// <summary>Store from the request's host name (else the first), admin store scope from a cookie</summary>
    public class WebContext(IHttpContextAccessor accessor, NopDataStore data) : IWebHelper, IStoreContext, IWorkContext
    {
        public const string StoreScopeCookie = "Nop.StoreScope";

        private HttpRequest Request => accessor.HttpContext?.Request;

        public string GetCurrentRequestProtocol() => Request?.Scheme ?? "http";

        public string GetStoreLocation() => Request == null ? "/" : $"{Request.Scheme}://{Request.Host}{Request.PathBase}/";

        public Task<Store> GetCurrentStoreAsync()
        {
            var stores = data.Query(data.Stores);
            return Task.FromResult(stores.FirstOrDefault(s => Request != null &&
                new Uri(s.Url).Host.Equals(Request.Host.Host, StringComparison.InvariantCultureIgnoreCase)) ?? stores.First());
        }

        /// <summary>
        /// The scope is read from a cookie and is kept even when only one store exists, while
        /// nopCommerce reads it from a customer attribute and gives 0 when there are fewer than two
        /// stores.
        /// </summary>
        public Task<int> GetActiveStoreScopeConfigurationAsync()
        {
            int.TryParse(Request?.Cookies[StoreScopeCookie], out var storeId);
            return Task.FromResult(data.Query(data.Stores).Any(s => s.Id == storeId) ? storeId : 0);
        }

        /// <summary>
        /// No vendor is ever returned here, while nopCommerce returns the vendor that the current
        /// customer belongs to.
        /// </summary>
        public Task<Vendor> GetCurrentVendorAsync() => Task.FromResult<Vendor>(null);

        /// <summary>
        /// Always a fixed English language with Id 1, while nopCommerce picks the working language
        /// from the customer, the store and the browser.
        /// </summary>
        public Task<Language> GetWorkingLanguageAsync() => Task.FromResult(new Language { Id = 1, Name = "English", UniqueSeoCode = "en" });
    }
}

namespace Nop.Services.Helpers
{
    public interface IDateTimeHelper
    {
        Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind);
        Task<TimeZoneInfo> GetCurrentTimeZoneAsync();
        DateTime ConvertToUtcTime(DateTime dt, TimeZoneInfo sourceTimeZone);
    }

    /// <summary>The stand-in's users work in UTC</summary>
    public class DateTimeHelper : IDateTimeHelper
    {
        /// <summary>
        /// The time is relabelled as UTC without being shifted, and the source kind is ignored,
        /// while nopCommerce converts it into the user's time zone.
        /// </summary>
        public Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind) =>
            Task.FromResult(DateTime.SpecifyKind(dt, DateTimeKind.Utc));

        /// <summary>
        /// Always UTC, while nopCommerce uses the customer's time zone or the store's default time
        /// zone.
        /// </summary>
        public Task<TimeZoneInfo> GetCurrentTimeZoneAsync() => Task.FromResult(TimeZoneInfo.Utc);

        public DateTime ConvertToUtcTime(DateTime dt, TimeZoneInfo sourceTimeZone) =>
            TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(dt, DateTimeKind.Unspecified), sourceTimeZone);
    }
}

namespace Nop.Services.Security
{
    public static class StandardPermission
    {
        public static class Configuration
        {
            public const string MANAGE_SETTINGS = "ManageSettings";
        }

        public static class Orders
        {
            public const string ORDERS_VIEW = "Orders.View";
            public const string ORDERS_CREATE_EDIT_DELETE = "Orders.CreateEditDelete";
        }
    }

    public interface IPermissionService
    {
        Task<bool> AuthorizeAsync(string permissionSystemName);
    }

    public class PermissionService : IPermissionService
    {
        /// <summary>
        /// Every permission name is granted, while nopCommerce checks the current customer's roles
        /// and can refuse.
        /// </summary>
        public Task<bool> AuthorizeAsync(string permissionSystemName) => Task.FromResult(true);
    }
}

namespace Nop.Services.Messages
{
    public enum NotifyType
    {
        Success,
        Error,
        Warning
    }

    public record NotifyData(NotifyType Type, string Message, bool Encode);

    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);
        void WarningNotification(string message, bool encode = true);
        void ErrorNotification(string message, bool encode = true);
        Task WarningNotificationAsync(string message, bool encode = true);
    }

    /// <summary>Notifications kept in TempData, so they survive a redirect</summary>
    public class NotificationService(IHttpContextAccessor accessor, ITempDataDictionaryFactory tempDataFactory) : INotificationService
    {
        public const string TempDataKey = "nop.notifications";

        public static List<NotifyData> Read(ITempDataDictionary tempData) =>
            tempData[TempDataKey] is string json ? JsonSerializer.Deserialize<List<NotifyData>>(json) : new();

        private void Add(NotifyType type, string message, bool encode)
        {
            var tempData = tempDataFactory.GetTempData(accessor.HttpContext);
            var list = Read(tempData);
            list.Add(new NotifyData(type, message, encode));
            tempData[TempDataKey] = JsonSerializer.Serialize(list);
        }

        public void SuccessNotification(string message, bool encode = true) => Add(NotifyType.Success, message, encode);

        public void WarningNotification(string message, bool encode = true) => Add(NotifyType.Warning, message, encode);

        public void ErrorNotification(string message, bool encode = true) => Add(NotifyType.Error, message, encode);

        public Task WarningNotificationAsync(string message, bool encode = true)
        {
            WarningNotification(message, encode);
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Services.Events
{
    public interface IConsumer<T>
    {
        Task HandleEventAsync(T eventMessage);
    }

    public interface IEventPublisher
    {
        Task PublishAsync<TEvent>(TEvent @event);
    }

    public class EventPublisher : IEventPublisher
    {
        public async Task PublishAsync<TEvent>(TEvent @event)
        {
            // An exception thrown by a consumer stops the loop and reaches the caller, while
            // nopCommerce catches and logs it and goes on to the next consumer.
            foreach (var consumer in EngineContext.Current.Resolve<IEnumerable<IConsumer<TEvent>>>())
                await consumer.HandleEventAsync(@event);
        }
    }
}

namespace Nop.Services.Plugins
{
    public class PluginDescriptor
    {
        public string SystemName { get; set; }
        public string FriendlyName { get; set; }
        public string Group { get; set; }
        public string Version { get; set; }
        public string FileName { get; set; }
    }

    public interface IPlugin
    {
        PluginDescriptor PluginDescriptor { get; set; }
        string GetConfigurationPageUrl();
        Task InstallAsync();
        Task UninstallAsync();
    }

    public abstract class BasePlugin : IPlugin
    {
        public PluginDescriptor PluginDescriptor { get; set; }

        public virtual string GetConfigurationPageUrl() => null;

        public virtual Task InstallAsync() => Task.CompletedTask;

        public virtual Task UninstallAsync() => Task.CompletedTask;
    }
}

namespace Nop.Services.Cms
{
    public interface IWidgetPlugin : Nop.Services.Plugins.IPlugin
    {
        Task<IList<string>> GetWidgetZonesAsync();
        Type GetWidgetViewComponent(string widgetZone);
        bool HideInWidgetList { get; }
    }
}

namespace Nop.Web.Framework.Infrastructure
{
    public static class PublicWidgetZones
    {
        public static string HeadHtmlTag => "head_html_tag";
        public static string BodyEndHtmlTagBefore => "body_end_html_tag_before";
        public static string Footer => "footer";
        public static string ProductBoxAddinfoBefore => "productbox_addinfo_before";
        public static string ProductDetailsOverviewBottom => "productdetails_overview_bottom";
        public static string ProductDetailsBottom => "productdetails_bottom";
    }

    public static class AdminWidgetZones
    {
        public static string OrderDetailsButtons => "admin_order_details_buttons";
    }
}

namespace Nop.Web.Framework.Infrastructure.Extensions
{
    public static class HttpClientBuilderExtensions
    {
        /// <summary>Sends the client's requests to the address in the host's setting "ReviewsIoApi:Url", same path and query</summary>
        public static IHttpClientBuilder WithProxy(this IHttpClientBuilder builder) =>
            builder.AddHttpMessageHandler(services => new RedirectHandler(services.GetRequiredService<IConfiguration>()["ReviewsIoApi:Url"]));

        private class RedirectHandler(string url) : DelegatingHandler
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                if (!string.IsNullOrEmpty(url))
                    request.RequestUri = new Uri(new Uri(url), request.RequestUri!.PathAndQuery);

                return base.SendAsync(request, cancellationToken);
            }
        }
    }
}

namespace Nop.Web.Framework.Components
{
    public abstract class NopViewComponent : ViewComponent
    {
    }
}

namespace Nop.Web.Framework.Controllers
{
    public abstract class BaseController : Controller
    {
    }
}

namespace Nop.Web.Framework.Models
{
    public record BaseNopModel;

    public interface ISettingsModel
    {
        int ActiveStoreScopeConfiguration { get; set; }
    }
}

namespace Nop.Web.Framework.Models.Cms
{
    public static class WidgetModelDefaults
    {
        public const string WidgetPrefixCacheKey = "Nop.pres.widget.";
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>A display name read from the locale resources</summary>
    public class NopResourceDisplayNameAttribute(string resourceKey) : DisplayNameAttribute(resourceKey)
    {
        public string ResourceKey { get; } = resourceKey;

        public override string DisplayName =>
            EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync(ResourceKey).GetAwaiter().GetResult();
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>Marks an action with the permission it needs; the stand-in admin has them all</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class CheckPermissionAttribute(string permissionSystemName) : Attribute
    {
        public string PermissionSystemName { get; } = permissionSystemName;
    }

    /// <summary>
    /// Empty here, so it lets every request through, while nopCommerce's attribute works as a
    /// filter that turns away users without admin access.
    /// </summary>
    public class AuthorizeAdminAttribute : Attribute
    {
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    public interface INopUrlHelper
    {
        Task<string> RouteGenericUrlAsync<TEntity>(TEntity entity, string protocol = null) where TEntity : BaseEntity;
    }

    /// <summary>An entity's page is its search-engine name under the store location</summary>
    public class NopUrlHelper(IHttpContextAccessor accessor, IUrlRecordService urlRecordService) : INopUrlHelper
    {
        public async Task<string> RouteGenericUrlAsync<TEntity>(TEntity entity, string protocol = null) where TEntity : BaseEntity
        {
            var request = accessor.HttpContext!.Request;
            return $"{protocol ?? request.Scheme}://{request.Host}{request.PathBase}/{await urlRecordService.GetSeNameAsync(entity)}";
        }
    }
}

namespace Nop.Web.Areas.Admin.Controllers
{
    [Area(Nop.Web.Framework.AreaNames.ADMIN)]
    public abstract class BaseAdminController : Nop.Web.Framework.Controllers.BaseController
    {
    }
}

namespace Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions
{
    public static class MappingExtensions
    {
        public static TModel ToSettingsModel<TModel>(this ISettings settings) where TModel : BaseNopModel, ISettingsModel =>
            AutoMapperConfiguration.Mapper.Map<TModel>(settings);

        public static TSettings ToSettings<TSettings, TModel>(this TModel model, TSettings settings)
            where TSettings : class, ISettings, new() where TModel : BaseNopModel, ISettingsModel =>
            AutoMapperConfiguration.Mapper.Map(model, settings);
    }
}

namespace Nop.Web.Areas.Admin.Models.Common
{
    public enum SystemWarningLevel
    {
        Pass,
        Recommendation,
        CopyrightRemovalKey,
        Warning,
        Fail
    }

    public record SystemWarningModel : BaseNopModel
    {
        public SystemWarningLevel Level { get; set; }
        public string Text { get; set; }
        public bool DontEncode { get; set; }
    }

    public class SystemWarningCreatedEvent(IList<SystemWarningModel> systemWarnings)
    {
        public IList<SystemWarningModel> SystemWarnings { get; } = systemWarnings;
    }
}

namespace Nop.Web.Areas.Admin.Models.Orders
{
    public record OrderModel : BaseNopModel
    {
        public int Id { get; set; }
    }
}

namespace Nop.Web.Models.Catalog
{
    public record ProductOverviewModel : BaseNopModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string SeName { get; set; }
    }

    public record ProductDetailsModel : BaseNopModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
