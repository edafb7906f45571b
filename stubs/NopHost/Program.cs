// Stand-in for the nopCommerce host: loads the plug-in from its plugin.json, runs its INopStartup classes,
// registers its consumers, mapper profiles and settings, and serves a small storefront and admin area
// over the in-memory services of stubs/Nop.
using System.Reflection;
using System.Text.Json;
using AutoMapper;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Seo;
using Nop.Core.Infrastructure;
using Nop.Core.Infrastructure.Mapper;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Cms;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Seo;
using Nop.Services.Stores;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.Routing;
using NopHost;

var builder = WebApplication.CreateBuilder(args);
var plugin = PluginHost.Load();
var services = builder.Services;

services.AddHttpContextAccessor();
services.AddControllersWithViews().AddApplicationPart(plugin.Assembly);
services.AddSingleton(plugin);
services.AddSingleton(Seed.Create());
services.AddSingleton<IStaticCacheManager, MemoryCacheManager>();
services.AddSingleton<INopFileProvider, NopFileProvider>();
services.AddSingleton<IEventPublisher, EventPublisher>();
services.AddScoped<WebContext>();
services.AddScoped<IWebHelper>(sp => sp.GetRequiredService<WebContext>());
services.AddScoped<IStoreContext>(sp => sp.GetRequiredService<WebContext>());
services.AddScoped<IWorkContext>(sp => sp.GetRequiredService<WebContext>());
services.AddScoped<CatalogService>();
services.AddScoped<IProductService>(sp => sp.GetRequiredService<CatalogService>());
services.AddScoped<IProductAttributeService>(sp => sp.GetRequiredService<CatalogService>());
services.AddScoped<ICategoryService>(sp => sp.GetRequiredService<CatalogService>());
services.AddScoped<IManufacturerService>(sp => sp.GetRequiredService<CatalogService>());
services.AddScoped<EmailService>();
services.AddScoped<IQueuedEmailService>(sp => sp.GetRequiredService<EmailService>());
services.AddScoped<IEmailAccountService>(sp => sp.GetRequiredService<EmailService>());
services.AddScoped<ISettingService, SettingService>();
services.AddScoped<IGenericAttributeService, GenericAttributeService>();
services.AddScoped<IAddressService, AddressService>();
services.AddScoped<ICustomerService, CustomerService>();
services.AddScoped<ICountryService, CountryService>();
services.AddScoped<IStoreService, StoreService>();
services.AddScoped<IPictureService, PictureService>();
services.AddScoped<IUrlRecordService, UrlRecordService>();
services.AddScoped<IOrderService, OrderService>();
services.AddScoped<Nop.Services.Logging.ILogger, DefaultLogger>();
services.AddScoped<ILocalizationService, LocalizationService>();
services.AddScoped<INotificationService, NotificationService>();
services.AddScoped<IDateTimeHelper, DateTimeHelper>();
services.AddScoped<IPermissionService, PermissionService>();
services.AddScoped<INopUrlHelper, NopUrlHelper>();

// settings classes, loaded for the current store
var loadSetting = typeof(ISettingService).GetMethod(nameof(ISettingService.LoadSettingAsync))!;
// Settings classes are looked for only in the plug-in and the three listed types, whereas
// nopCommerce registers the ISettings classes it finds in all loaded assemblies.
foreach (var type in plugin.Types.Concat([typeof(SeoSettings), typeof(WidgetSettings), typeof(EmailAccountSettings)])
             .Where(t => typeof(ISettings).IsAssignableFrom(t) && t.IsClass))
    services.AddScoped(type, sp =>
    {
        var storeId = sp.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().Result.Id;
        var task = (Task)loadSetting.MakeGenericMethod(type).Invoke(sp.GetRequiredService<ISettingService>(), [storeId])!;
        task.Wait();
        return ((dynamic)task).Result;
    });

// Event consumers come only from the plug-in's assembly, whereas nopCommerce looks for them in all
// loaded assemblies.
foreach (var type in plugin.Types.Where(t => t.IsClass && !t.IsAbstract))
    foreach (var consumer in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
        services.AddScoped(consumer, type);

var startups = plugin.Types.Where(t => typeof(INopStartup).IsAssignableFrom(t) && !t.IsAbstract)
    .Select(t => (INopStartup)Activator.CreateInstance(t)!).OrderBy(s => s.Order).ToList();
foreach (var startup in startups)
    startup.ConfigureServices(services, builder.Configuration);

AutoMapperConfiguration.Init(new MapperConfiguration(config =>
{
    foreach (var profile in plugin.Types.Where(t => typeof(IOrderedMapperProfile).IsAssignableFrom(t) && !t.IsAbstract)
                 .Select(t => (Profile)Activator.CreateInstance(t)!).OrderBy(p => ((IOrderedMapperProfile)p).Order))
        config.AddProfile(profile);
}));

var app = builder.Build();
EngineContext.Create(app.Services);
foreach (var startup in startups)
    startup.Configure(app);

// Plain conventional routes and a catch-all product slug stand in for nopCommerce's route
// providers and slug lookup, so the plug-in's IRouteProvider classes are not run.
app.MapControllerRoute("areas", "{area:exists}/{controller=Home}/{action=Index}/{id?}");
app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");
app.MapControllerRoute("product", "{seName}", new { controller = "Product", action = "ProductDetails" });
app.Run();

namespace NopHost
{
    /// <summary>The plug-in found by its plugin.json, its installed state, and its instances for a request</summary>
    public class PluginHost
    {
        public PluginDescriptor Descriptor { get; private init; }
        public Assembly Assembly { get; private init; }
        public Type[] Types => Assembly.GetTypes();
        public bool Installed { get; set; }

        public static PluginHost Load()
        {
            // Takes the first plugin.json found anywhere under the base directory, so only one
            // plug-in is hosted, whereas nopCommerce loads the plug-ins under its Plugins folder.
            var file = Directory.GetFiles(AppContext.BaseDirectory, "plugin.json", SearchOption.AllDirectories).First();
            var descriptor = JsonSerializer.Deserialize<PluginDescriptor>(File.ReadAllText(file))!;
            return new PluginHost { Descriptor = descriptor, Assembly = Assembly.Load(Path.GetFileNameWithoutExtension(descriptor.FileName)) };
        }

        public IPlugin Create(IServiceProvider services)
        {
            var plugin = (IPlugin)ActivatorUtilities.CreateInstance(services, Types.First(t => typeof(IPlugin).IsAssignableFrom(t) && !t.IsAbstract));
            plugin.PluginDescriptor = Descriptor;
            return plugin;
        }

        /// <summary>The view components of the active widget plug-ins that list the zone, as nopCommerce finds them</summary>
        public async Task<IList<Type>> GetWidgetComponentsAsync(IServiceProvider services, string widgetZone)
        {
            if (!Installed || !services.GetRequiredService<WidgetSettings>().ActiveWidgetSystemNames.Contains(Descriptor.SystemName)
                || Create(services) is not IWidgetPlugin widget
                || !(await widget.GetWidgetZonesAsync()).Contains(widgetZone, StringComparer.InvariantCultureIgnoreCase))
                return [];

            return [widget.GetWidgetViewComponent(widgetZone)];
        }
    }
}
