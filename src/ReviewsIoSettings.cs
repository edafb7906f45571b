/*
 * Holds the plugin's configuration, which the nopCommerce setting service loads and saves one
 * property at a time. Defaults are assigned in ReviewsIoPlugin.InstallAsync. The widget zone
 * strings feed GetWidgetZonesAsync, and each one is used only when its Enable flag is on.
 */
using Nop.Core.Configuration;
using MelveVo.Plugin.Misc.ReviewsIo.Domain;

namespace MelveVo.Plugin.Misc.ReviewsIo;

public class ReviewsIoSettings : ISettings
{
    public bool Enabled { get; set; }
    public string StoreId { get; set; }
    public string ApiKey { get; set; }
    public ReviewsIoRegion Region { get; set; }
    public ProductKey ProductKey { get; set; }
    public bool FallbackToProductId { get; set; }
    public bool IncludeCombinationSkus { get; set; }
    public InvitationMethod InvitationMethod { get; set; }
    public string BccEmail { get; set; }
    public UploadOrderMode UploadOrderMode { get; set; }
    public InvitationTrigger InvitationTrigger { get; set; }
    /// <summary>
    /// The setter does no range check; the value installed by default is 0, and ReviewsIoDefaults
    /// defines a 90-day maximum that is not applied here.
    /// </summary>
    public int InvitationDelayDays { get; set; }
    public string TemplateId { get; set; }
    public bool UseLegacyInvitationEndpoints { get; set; }
    /// <summary>
    /// Both legacy flags default to true, but they only matter alongside
    /// UseLegacyInvitationEndpoints, which defaults to false.
    /// </summary>
    public bool LegacySendCompanyInvitation { get; set; }
    public bool LegacySendProductInvitation { get; set; }
    public bool TestMode { get; set; }

    // Star rating widgets
    public bool EnableStarRating { get; set; }
    /// <summary>
    /// A blank zone name is ignored by GetWidgetZonesAsync, and two features set to the same zone
    /// produce a single registration.
    /// </summary>
    public string WidgetZoneStarRatingProductPage { get; set; }
    public string WidgetZoneStarRatingProductBox { get; set; }
    public string StarRatingColor { get; set; }
    public string StarRatingText { get; set; }
    public bool StarRatingLinebreak { get; set; }
    public bool StarRatingShowEmptyStars { get; set; }
    public bool StarRatingUsePolaris { get; set; }
    public string CustomCodeStarRating { get; set; }

    // Product reviews widget
    public bool EnableProductReviews { get; set; }
    public string WidgetZoneProductReviews { get; set; }
    /// <summary>
    /// Installed with a value of 8; no bound is applied in this class.
    /// </summary>
    public int ProductReviewsPerPage { get; set; }
    public bool ProductReviewsIncludeQuestions { get; set; }
    public bool ProductReviewsHideIfNoResults { get; set; }
    public string CustomCodeProductReviews { get; set; }

    // Carousel widget
    public bool EnableCarousel { get; set; }
    public string WidgetZoneCarousel { get; set; }
    public CarouselType CarouselType { get; set; }
    public CarouselReviewType CarouselReviewType { get; set; }
    public string CustomCodeCarousel { get; set; }

    // Badge widget
    public bool EnableBadge { get; set; }
    public string WidgetZoneBadge { get; set; }
    public string BadgePrimaryColor { get; set; }
    public string BadgeStarsColor { get; set; }
    public string CustomCodeBadge { get; set; }

    // Floating widget
    public bool EnableFloatingWidget { get; set; }
    public string FloatingWidgetId { get; set; }
    public FloatingPosition FloatingPosition { get; set; }
    public string FloatingPrimaryColor { get; set; }
    public string CustomCodeFloating { get; set; }

    // Rich snippets
    public bool EnableRichSnippets { get; set; }
    /// <summary>
    /// Installed with a value of 60; unlike the rating error cache, this duration is configurable
    /// rather than a constant.
    /// </summary>
    public int RichSnippetsCacheMinutes { get; set; }

    public string SerialNumber { get; set; }

    /// <summary>
    /// The stored setting key comes from the property name, so renaming it, even only its case,
    /// would orphan values already saved.
    /// </summary>
    public bool showDebugInfo { get; set; }

}
