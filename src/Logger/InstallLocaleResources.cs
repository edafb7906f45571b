/*
 * Holds the plugin's English resource strings: labels for every setting, plus messages for bulk
 * order upload, connection testing and single-order invitations. UpdateAsync adds
 * PluginLog.ResourceNameUninstall to each key and hands the whole set to nopCommerce's
 * add-or-update call, and installing simply runs the same update. The settings page calls
 * UpdateAsync on each visit. Uninstalling deletes resources by a prefix the caller supplies, not
 * by this key list.
 */
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.ReviewsIo.Logger;

/// <summary>
/// The plug-in's English locale resources
/// </summary>
public static class InstallLocaleResources
{
    /// <summary>
    /// Keys are stored without the plugin prefix. Values with placeholders are filled by
    /// string.Format at the call site. ConfirmLargeBatch puts {1}, the found count, before {0}, the
    /// limit, so callers must pass the limit first.
    /// </summary>
    private static readonly Dictionary<string, string> _resources = new()
    {
        ["Settings.Enabled"] = "Enabled",
        ["Settings.StoreId"] = "Store ID",
        ["Settings.ApiKey"] = "API key",
        ["Settings.Region"] = "Region",
        ["Settings.ProductKey"] = "Product key",
        ["Settings.FallbackToProductId"] = "Fall back to product ID",
        ["Settings.IncludeCombinationSkus"] = "Include attribute combination and grouped product SKUs",
        ["Settings.InvitationMethod"] = "Invitation method",
        ["Settings.BccEmail"] = "BCC email (merchant address)",
        ["Settings.UploadOrderMode"] = "Upload orders",
        ["Settings.InvitationTrigger"] = "Send invitation when",
        ["Settings.InvitationDelayDays"] = "Invitation delay (days)",
        ["Settings.TemplateId"] = "Template ID",
        ["Settings.UseLegacyInvitationEndpoints"] = "Use legacy invitation endpoints",
        ["Settings.LegacySendCompanyInvitation"] = "Send company invitation (legacy)",
        ["Settings.LegacySendProductInvitation"] = "Send product invitation (legacy)",
        ["Settings.TestMode"] = "Test mode (write order notes, send nothing)",
        ["Settings.EnableStarRating"] = "Show star ratings",
        ["Settings.WidgetZoneStarRatingProductPage"] = "Star rating zone on the product page",
        ["Settings.WidgetZoneStarRatingProductBox"] = "Star rating zone in product boxes",
        ["Settings.StarRatingColor"] = "Star color",
        ["Settings.StarRatingText"] = "Rating link text",
        ["Settings.StarRatingLinebreak"] = "Line break after stars",
        ["Settings.StarRatingShowEmptyStars"] = "Show empty stars",
        ["Settings.StarRatingUsePolaris"] = "Link to the product reviews widget",
        ["Settings.CustomCodeStarRating"] = "Custom star rating code",
        ["Settings.EnableProductReviews"] = "Show product reviews",
        ["Settings.WidgetZoneProductReviews"] = "Product reviews zone",
        ["Settings.ProductReviewsPerPage"] = "Reviews per page",
        ["Settings.ProductReviewsIncludeQuestions"] = "Include questions",
        ["Settings.ProductReviewsHideIfNoResults"] = "Hide when there are no reviews",
        ["Settings.CustomCodeProductReviews"] = "Custom product reviews code",
        ["Settings.EnableCarousel"] = "Show carousel",
        ["Settings.WidgetZoneCarousel"] = "Carousel zone",
        ["Settings.CarouselType"] = "Carousel type",
        ["Settings.CarouselReviewType"] = "Carousel reviews",
        ["Settings.CustomCodeCarousel"] = "Custom carousel code",
        ["Settings.EnableBadge"] = "Show badge",
        ["Settings.WidgetZoneBadge"] = "Badge zone",
        ["Settings.BadgePrimaryColor"] = "Badge color",
        ["Settings.BadgeStarsColor"] = "Badge star color",
        ["Settings.CustomCodeBadge"] = "Custom badge code",
        ["Settings.EnableFloatingWidget"] = "Show floating widget",
        ["Settings.FloatingWidgetId"] = "Floating widget ID",
        ["Settings.FloatingPosition"] = "Floating widget position",
        ["Settings.FloatingPrimaryColor"] = "Floating widget color",
        ["Settings.CustomCodeFloating"] = "Custom floating widget code",
        ["Settings.EnableRichSnippets"] = "Add rich snippets (JSON-LD)",
        ["Settings.RichSnippetsCacheMinutes"] = "Rating cache (minutes)",
        ["Settings.showDebugInfo"] = "Show debug information",
        ["Settings.SerialNumber"] = "Serial number",
        ["Settings.StoreUrl"] = "Store URL",
        ["Settings.UploadAllOrders.CreatedFrom"] = "Orders created from",
        ["Settings.UploadAllOrders.CreatedTo"] = "Orders created to",
        ["Settings.UploadAllOrders.IncludeAlreadySent"] = "Include orders already sent",
        ["Settings.UploadAllOrders.ConfirmLargeBatch"] = "{1} orders were found, more than the {0} one upload may send. Nothing was sent: choose a shorter period.",
        ["Settings.TestConnection.NoCredentials"] = "Enter the store ID (and API key) and save before testing the connection.",
        ["Settings.TestConnection.Success"] = "Connection works: {0} company reviews, average rating {1}, {2} product reviews. {3}",
        ["Settings.TestConnection.Failed"] = "Connection failed: {0}",
        ["Submit.UploadOrder.Success"] = "The review invitation has been sent.",
        ["Submit.UploadOrder.Success.TestMode"] = "Test mode: the invitation was written to the order notes and not sent.",
        ["Submit.UploadOrder.Skipped"] = "The invitation was not sent: {0}",
        ["Submit.UploadOrder.Failed"] = "The invitation failed: {0}",
    };

    /// <summary>
    /// Resolved from EngineContext on each access, because a static class cannot receive services
    /// through a constructor.
    /// </summary>
    private static ILocalizationService LocalizationService => EngineContext.Current.Resolve<ILocalizationService>();

    /// <summary>
    /// Install and update run the same add-or-update call, so reinstalling over existing resources
    /// overwrites their values instead of failing.
    /// </summary>
    public static Task InstallAsync() => UpdateAsync();

    /// <summary>
    /// Adds every resource, or updates the ones already there
    /// </summary>
    public static Task UpdateAsync() =>
        LocalizationService.AddOrUpdateLocaleResourceAsync(
            _resources.ToDictionary(r => PluginLog.ResourceNameUninstall + r.Key, r => r.Value));

    /// <summary>
    /// Deletes the resources under the prefix
    /// </summary>
    public static Task UnInstallAsync(string prefix) => LocalizationService.DeleteLocaleResourcesAsync(prefix);
}
