/*
 * Holds the plugin's fixed values: API and widget base addresses for two regions, endpoint and
 * script paths relative to those bases, customer attribute names, numeric limits, placeholder
 * tokens and cache key templates. The two methods pick a base address from the configured region.
 * Any region other than ReviewsCoUk gets the reviews.io host. The cache key properties build a new
 * CacheKey on every read, each with two format slots.
 */
using Nop.Core.Caching;
using MelveVo.Plugin.Misc.ReviewsIo.Domain;

namespace MelveVo.Plugin.Misc.ReviewsIo;

public static class ReviewsIoDefaults
{
    public const string ApiBaseUrlReviewsIo = "https://api.reviews.io/";
    public const string ApiBaseUrlReviewsCoUk = "https://api.reviews.co.uk/";
    public const string WidgetBaseUrlReviewsIo = "https://widget.reviews.io/";
    public const string WidgetBaseUrlReviewsCoUk = "https://widget.reviews.co.uk/";
    public const string FloatingModernScriptUrl = "https://widget.reviews.io/modern-widgets/floating.js";
    public const string CarouselCssUrl = "https://assets.reviews.io/css/widgets/carousel-widget.css";

    public const string InvitationPath = "invitation";
    public const string LegacyCompanyInvitationPath = "merchant/invitation";
    public const string LegacyProductInvitationPath = "product/invitation";
    public const string ProductRatingBatchPath = "product/rating-batch";
    public const string StatsAllPath = "stats/all";
    /// <summary>
    /// This holds the same string as LegacyProductInvitationPath, but the two are separate
    /// constants, so changing one leaves the other as it is.
    /// </summary>
    public const string ListProductInvitationsPath = "product/invitation";

    public const string RatingSnippetScript = "rating-snippet/dist.js";
    public const string RatingSnippetCss = "rating-snippet/dist.css";
    public const string PolarisScript = "polaris/build.js";
    public const string CarouselScript = "carousel-inline-iframeless/dist.js";
    public const string BadgeScript = "badge-modern/dist.js";
    public const string LegacyWidgetsScript = "rich-snippet-reviews-widgets/dist.js";

    public const string InvitationSentAttribute = "ReviewsIo.InvitationSent";
    public const string InvitationSentOnUtcAttribute = "ReviewsIo.InvitationSentOnUtc";
    public const string InvitationResultAttribute = "ReviewsIo.InvitationResult";
    public const int InvitationResultMaxLength = 500;
    public const string InvitationSource = "nopcommerce";
    /// <summary>
    /// Uses a 24-hour clock with zero-padded fields and no time zone offset, so whoever formats a
    /// value with it must agree on the zone separately.
    /// </summary>
    public const string DateSendFormat = "yyyy-MM-dd HH:mm:ss";
    public const int MaxInvitationDelayDays = 90;
    public const int MaxOrdersPerBulkUpload = 500;
    public const int MaxCollectedMessages = 20;
    public const int MaxSkusPerRatingRequest = 50;
    public const string OrderCompletedEmailSubjectPrefix = "Order #";
    public const string OrderCompletedEmailSubjectSuffix = " has been completed";
    public const string MerchantReplyTo = "Reviews.io merchant";

    public const int RatingErrorCacheMinutes = 5;
    public const string TokenStoreId = "{STORE_ID}";
    public const string TokenSku = "{SKU}";
    public const string TokenLang = "{LANG}";
    public const string TokenElementId = "{ELEMENT_ID}";

    public const string CachePrefix = "MelveVo.ReviewsIo.";
    /// <summary>
    /// The expression body returns a fresh CacheKey on each access, so preparing one key for a
    /// product never alters another; {0} and {1} are filled positionally by whoever prepares the
    /// key.
    /// </summary>
    public static CacheKey ProductRatingCacheKey => new(CachePrefix + "ProductRating.{0}.{1}");
    public static CacheKey ProductRatingErrorCacheKey => new(CachePrefix + "ProductRatingError.{0}.{1}");

    public static string GetApiBaseUrl(ReviewsIoRegion region)
    {
        // Only the exact ReviewsCoUk value selects the UK host; every other value, including a
        // number outside the enum, falls through to reviews.io.
        return region == ReviewsIoRegion.ReviewsCoUk ? ApiBaseUrlReviewsCoUk : ApiBaseUrlReviewsIo;
    }

    public static string GetWidgetBaseUrl(ReviewsIoRegion region)
    {
        // Uses the same test as GetApiBaseUrl, so API calls and widget scripts always resolve to
        // the same region for a given setting.
        return region == ReviewsIoRegion.ReviewsCoUk ? WidgetBaseUrlReviewsCoUk : WidgetBaseUrlReviewsIo;
    }
}
