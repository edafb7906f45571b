/*
 * Connects the plugin to nopCommerce as a misc and widget plugin. It reports which widget zones it
 * renders into, and it maps each zone to one of two view components. It saves default settings on
 * install and deletes them on uninstall. It also adds itself to, or removes itself from, the
 * active widget list. Three zones are always reported. Feature zones are added only when the
 * plugin is enabled and the matching feature flag is on.
 */
using MelveVo.Plugin.Misc.ReviewsIo.Components;
using MelveVo.Plugin.Misc.ReviewsIo.Domain;
using Nop.Core;
using Nop.Core.Domain.Cms;
using Nop.Core.Infrastructure;
using Nop.Services.Cms;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Plugins;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Misc.ReviewsIo;

public class ReviewsIoPlugin : BasePlugin, IMiscPlugin, IWidgetPlugin
{
    private readonly IWebHelper _webHelper;
    private readonly ReviewsIoSettings _pluginSettings;

    public ReviewsIoPlugin(IWebHelper webHelper, ReviewsIoSettings pluginSettings)
    {
        _webHelper = webHelper;
        _pluginSettings = pluginSettings;
    }

    public override string GetConfigurationPageUrl()
    {
        // No separator is added here, so the address is well formed only if the store location
        // already ends with a slash.
        return _webHelper.GetStoreLocation() + "Admin/ReviewsIoSettings/Configure";
    }

    public Task<IList<string>> GetWidgetZonesAsync()
    {
        // These three zones are returned even when Enabled is false, so the view components are
        // still invoked in the page head, before the body end and among the admin order buttons.
        var widgetZones = new List<string>
        {
            PublicWidgetZones.HeadHtmlTag,
            PublicWidgetZones.BodyEndHtmlTagBefore,
            AdminWidgetZones.OrderDetailsButtons
        };

        // Blank zone names are skipped and duplicates are collapsed. With the defaults, carousel
        // and badge both use Footer, so Footer appears once even when both features are on.
        void AddZone(bool enabled, string zone)
        {
            if (enabled && !string.IsNullOrWhiteSpace(zone) && !widgetZones.Contains(zone))
                widgetZones.Add(zone);
        }

        // When disabled, no feature zone is added, whatever the individual Enable flags say.
        if (!_pluginSettings.Enabled)
            return Task.FromResult((IList<string>)widgetZones);

        // One flag controls two zones, so the star rating can appear on the product page and in
        // product boxes, each with its own configurable zone.
        AddZone(_pluginSettings.EnableStarRating, _pluginSettings.WidgetZoneStarRatingProductPage);
        AddZone(_pluginSettings.EnableStarRating, _pluginSettings.WidgetZoneStarRatingProductBox);
        AddZone(_pluginSettings.EnableProductReviews, _pluginSettings.WidgetZoneProductReviews);
        AddZone(_pluginSettings.EnableCarousel, _pluginSettings.WidgetZoneCarousel);
        AddZone(_pluginSettings.EnableBadge, _pluginSettings.WidgetZoneBadge);

        return Task.FromResult((IList<string>)widgetZones);
    }

    public Type GetWidgetViewComponent(string widgetZone)
    {
        // A null zone throws. The match is case-insensitive, and every other zone, including ones
        // this plugin never reported, maps to the public component.
        ArgumentNullException.ThrowIfNull(widgetZone);

        if (widgetZone.Equals(AdminWidgetZones.OrderDetailsButtons, StringComparison.InvariantCultureIgnoreCase))
            return typeof(ReviewsIoAdminViewComponent);

        return typeof(ReviewsIoViewComponent);
    }

    /// <summary>
    /// Keeps the plugin out of the admin widget list; InstallAsync activates it directly instead.
    /// </summary>
    public bool HideInWidgetList => true;

    public override async Task InstallAsync()
    {
        await Logger.InstallLocaleResources.InstallAsync();

        var settingService = EngineContext.Current.Resolve<ISettingService>();
        // Every widget feature and the plugin itself start switched off, and credentials start
        // empty. A fresh install therefore adds no feature zones until an admin configures it.
        var settings = new ReviewsIoSettings
        {
            Enabled = false,
            StoreId = string.Empty,
            ApiKey = string.Empty,
            Region = ReviewsIoRegion.ReviewsIo,
            ProductKey = ProductKey.Sku,
            FallbackToProductId = true,
            IncludeCombinationSkus = true,
            InvitationMethod = InvitationMethod.BccEmail,
            BccEmail = string.Empty,
            UploadOrderMode = UploadOrderMode.Automatically,
            InvitationTrigger = InvitationTrigger.OrderPaid,
            InvitationDelayDays = 0,
            TemplateId = string.Empty,
            UseLegacyInvitationEndpoints = false,
            LegacySendCompanyInvitation = true,
            LegacySendProductInvitation = true,
            TestMode = false,

            // Star rating widgets
            EnableStarRating = false,
            WidgetZoneStarRatingProductPage = PublicWidgetZones.ProductDetailsOverviewBottom,
            WidgetZoneStarRatingProductBox = PublicWidgetZones.ProductBoxAddinfoBefore,
            StarRatingColor = "#f8b806",
            StarRatingText = "Reviews",
            StarRatingLinebreak = false,
            StarRatingShowEmptyStars = false,
            StarRatingUsePolaris = true,
            CustomCodeStarRating = string.Empty,

            // Product reviews widget
            EnableProductReviews = false,
            WidgetZoneProductReviews = PublicWidgetZones.ProductDetailsBottom,
            ProductReviewsPerPage = 8,
            ProductReviewsIncludeQuestions = false,
            ProductReviewsHideIfNoResults = false,
            CustomCodeProductReviews = string.Empty,

            // Carousel widget
            EnableCarousel = false,
            WidgetZoneCarousel = PublicWidgetZones.Footer,
            CarouselType = CarouselType.Default,
            CarouselReviewType = CarouselReviewType.Company,
            CustomCodeCarousel = string.Empty,

            // Badge widget
            EnableBadge = false,
            WidgetZoneBadge = PublicWidgetZones.Footer,
            BadgePrimaryColor = "#ffffff",
            BadgeStarsColor = "#f8b806",
            CustomCodeBadge = string.Empty,

            // Floating widget
            EnableFloatingWidget = false,
            FloatingWidgetId = string.Empty,
            FloatingPosition = FloatingPosition.Right,
            FloatingPrimaryColor = "#f8b806",
            CustomCodeFloating = string.Empty,

            // Rich snippets
            EnableRichSnippets = false,
            RichSnippetsCacheMinutes = 60,

            SerialNumber = string.Empty,
            showDebugInfo = false
        };
        // The setting service stores each property as its own setting keyed by class and property
        // name.
        await settingService.SaveSettingAsync(settings);

        var widgetSettings = EngineContext.Current.Resolve<WidgetSettings>();
        // The membership check keeps a reinstall from adding the system name twice; widget
        // settings are saved only when the list actually changed.
        if (!widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
        {
            widgetSettings.ActiveWidgetSystemNames.Add(PluginDescriptor.SystemName);
            await settingService.SaveSettingAsync(widgetSettings);
        }

        // The base install runs last, after settings and widget activation have been stored.
        await base.InstallAsync();
    }

    public override async Task UninstallAsync()
    {
        var settingService = EngineContext.Current.Resolve<ISettingService>();

        await Logger.InstallLocaleResources.UnInstallAsync(PluginLog.ResourceNameUninstall);
        // Removes every stored ReviewsIoSettings value, so a later install starts again from the
        // defaults above.
        await settingService.DeleteSettingAsync<ReviewsIoSettings>();

        var widgetSettings = EngineContext.Current.Resolve<WidgetSettings>();
        // Mirrors the install step: widget settings are saved only if the name was present.
        if (widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
        {
            widgetSettings.ActiveWidgetSystemNames.Remove(PluginDescriptor.SystemName);
            await settingService.SaveSettingAsync(widgetSettings);
        }

        await base.UninstallAsync();
    }
}
