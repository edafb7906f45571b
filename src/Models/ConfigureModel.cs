/*
 * Carries the plugin's admin configuration form between the nopCommerce admin controller and its
 * view, as one flat record of setting values. Most settings come as a pair: the value itself and a
 * boolean `_OverrideForStore` flag, following nopCommerce's multi-store settings convention.
 * Settings picked from a drop-down keep the chosen value as a string and sit next to an
 * `IList<SelectListItem>` that supplies the choices. A small group of members at the end has no
 * store override and covers license details, debug display and a one-off order upload date range.
 * The record adds no validation beyond display-name and editor-hint attributes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using MelveVo.Plugin.Misc.ReviewsIo.Services;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.ReviewsIo.Models;

/// <summary>
/// Represents plugin configuration model
/// </summary>
public record ConfigureModel : BaseNopModel, ISettingsModel
{
    /// <summary>
    /// Each option list starts as an empty collection, so a view can enumerate it without a null
    /// check. Nothing here fills the lists, and a model built by the binder through this
    /// constructor shows no choices until code loads them again.
    /// </summary>
    public ConfigureModel()
    {
        AvailableRegions = [];
        AvailableProductKeys = [];
        AvailableInvitationMethods = [];
        AvailableUploadOrderModes = [];
        AvailableInvitationTriggers = [];
        AvailableWidgetZoneStarRatingProductPages = [];
        AvailableWidgetZoneStarRatingProductBoxs = [];
        AvailableWidgetZoneProductReviews = [];
        AvailableWidgetZoneCarousel = [];
        AvailableWidgetZoneBadge = [];
        AvailableCarouselTypes = [];
        AvailableCarouselReviewTypes = [];
        AvailableFloatingPositions = [];
    }

    /// <summary>
    /// The store scope the form was loaded for, required by `ISettingsModel`. By nopCommerce
    /// convention zero means all stores, and the `_OverrideForStore` flags only apply when it is
    /// not zero.
    /// </summary>
    public int ActiveStoreScopeConfiguration { get; set; }

    /// <summary>
    /// The display-name attributes only name localization resource keys for labels. The label text
    /// comes from the locale resources, so renaming a property does not change its label, but
    /// changing a key does.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.Enabled")]
    public bool Enabled { get; set; }
    /// <summary>
    /// Every flag named `_OverrideForStore` pairs with the property just above it. It is a plain
    /// boolean with no link to that property, so adding a setting means adding both members with
    /// matching names.
    /// </summary>
    public bool Enabled_OverrideForStore { get; set; }

    /// <summary>
    /// Store id and API key are plain strings with no `Required` or length attribute, so an empty
    /// or null value passes model validation.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.StoreId")]
    public string StoreId { get; set; }
    public bool StoreId_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.ApiKey")]
    public string ApiKey { get; set; }
    public bool ApiKey_OverrideForStore { get; set; }

    /// <summary>
    /// The region is stored as the selected item's `Value` string from `AvailableRegions`. A posted
    /// value is not checked against that list, so any string binds.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.Region")]
    public string Region { get; set; }
    public bool Region_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableRegions { get; set; }

    /// <summary>
    /// Same pattern as the region: a string value chosen from `AvailableProductKeys`, with no check
    /// that it is one of the listed items.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.ProductKey")]
    public string ProductKey { get; set; }
    public bool ProductKey_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableProductKeys { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.FallbackToProductId")]
    public bool FallbackToProductId { get; set; }
    public bool FallbackToProductId_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.IncludeCombinationSkus")]
    public bool IncludeCombinationSkus { get; set; }
    public bool IncludeCombinationSkus_OverrideForStore { get; set; }

    /// <summary>
    /// The invitation method, upload order mode and invitation trigger follow the same pattern.
    /// Each is a free string with its own option list and override flag.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.InvitationMethod")]
    public string InvitationMethod { get; set; }
    public bool InvitationMethod_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableInvitationMethods { get; set; }

    /// <summary>
    /// `BccEmail` has no email-format attribute, so any string is accepted at binding.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.BccEmail")]
    public string BccEmail { get; set; }
    public bool BccEmail_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.UploadOrderMode")]
    public string UploadOrderMode { get; set; }
    public bool UploadOrderMode_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableUploadOrderModes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.InvitationTrigger")]
    public string InvitationTrigger { get; set; }
    public bool InvitationTrigger_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableInvitationTriggers { get; set; }

    /// <summary>
    /// No range attribute is applied, so zero or a negative number of days passes model validation
    /// unchanged.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.InvitationDelayDays")]
    public int InvitationDelayDays { get; set; }
    public bool InvitationDelayDays_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.TemplateId")]
    public string TemplateId { get; set; }
    public bool TemplateId_OverrideForStore { get; set; }

    /// <summary>
    /// The legacy endpoint switch and the two legacy send flags are three separate booleans. The
    /// model does not tie them together, so either send flag can be true while
    /// `UseLegacyInvitationEndpoints` is false.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.UseLegacyInvitationEndpoints")]
    public bool UseLegacyInvitationEndpoints { get; set; }
    public bool UseLegacyInvitationEndpoints_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.LegacySendCompanyInvitation")]
    public bool LegacySendCompanyInvitation { get; set; }
    public bool LegacySendCompanyInvitation_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.LegacySendProductInvitation")]
    public bool LegacySendProductInvitation { get; set; }
    public bool LegacySendProductInvitation_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.TestMode")]
    public bool TestMode { get; set; }
    public bool TestMode_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.EnableStarRating")]
    public bool EnableStarRating { get; set; }
    public bool EnableStarRating_OverrideForStore { get; set; }

    /// <summary>
    /// Each widget zone setting holds one selected zone name as a string. The option lists for the
    /// product page and product box zones are separate, so the two can offer different zones.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.WidgetZoneStarRatingProductPage")]
    public string WidgetZoneStarRatingProductPage { get; set; }
    public bool WidgetZoneStarRatingProductPage_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableWidgetZoneStarRatingProductPages { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.WidgetZoneStarRatingProductBox")]
    public string WidgetZoneStarRatingProductBox { get; set; }
    public bool WidgetZoneStarRatingProductBox_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableWidgetZoneStarRatingProductBoxs { get; set; }

    /// <summary>
    /// The color is an unvalidated string. Any text, including an empty one, binds as is.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.StarRatingColor")]
    public string StarRatingColor { get; set; }
    public bool StarRatingColor_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.StarRatingText")]
    public string StarRatingText { get; set; }
    public bool StarRatingText_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.StarRatingLinebreak")]
    public bool StarRatingLinebreak { get; set; }
    public bool StarRatingLinebreak_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.StarRatingShowEmptyStars")]
    public bool StarRatingShowEmptyStars { get; set; }
    public bool StarRatingShowEmptyStars_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.StarRatingUsePolaris")]
    public bool StarRatingUsePolaris { get; set; }
    public bool StarRatingUsePolaris_OverrideForStore { get; set; }

    /// <summary>
    /// The custom code properties hold free text with no length limit or content check.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.CustomCodeStarRating")]
    public string CustomCodeStarRating { get; set; }
    public bool CustomCodeStarRating_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.EnableProductReviews")]
    public bool EnableProductReviews { get; set; }
    public bool EnableProductReviews_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.WidgetZoneProductReviews")]
    public string WidgetZoneProductReviews { get; set; }
    public bool WidgetZoneProductReviews_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableWidgetZoneProductReviews { get; set; }

    /// <summary>
    /// No range attribute is applied, so zero or a negative page size is not rejected here.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.ProductReviewsPerPage")]
    public int ProductReviewsPerPage { get; set; }
    public bool ProductReviewsPerPage_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.ProductReviewsIncludeQuestions")]
    public bool ProductReviewsIncludeQuestions { get; set; }
    public bool ProductReviewsIncludeQuestions_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.ProductReviewsHideIfNoResults")]
    public bool ProductReviewsHideIfNoResults { get; set; }
    public bool ProductReviewsHideIfNoResults_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.CustomCodeProductReviews")]
    public string CustomCodeProductReviews { get; set; }
    public bool CustomCodeProductReviews_OverrideForStore { get; set; }

    /// <summary>
    /// The carousel has three string selections: its zone, its type and its review type. Each has
    /// its own option list.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.EnableCarousel")]
    public bool EnableCarousel { get; set; }
    public bool EnableCarousel_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.WidgetZoneCarousel")]
    public string WidgetZoneCarousel { get; set; }
    public bool WidgetZoneCarousel_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableWidgetZoneCarousel { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.CarouselType")]
    public string CarouselType { get; set; }
    public bool CarouselType_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableCarouselTypes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.CarouselReviewType")]
    public string CarouselReviewType { get; set; }
    public bool CarouselReviewType_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableCarouselReviewTypes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.CustomCodeCarousel")]
    public string CustomCodeCarousel { get; set; }
    public bool CustomCodeCarousel_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.EnableBadge")]
    public bool EnableBadge { get; set; }
    public bool EnableBadge_OverrideForStore { get; set; }

    /// <summary>
    /// The badge zone follows the same pattern as the other widget zones. Its two color properties,
    /// like the star rating color, are unvalidated strings.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.WidgetZoneBadge")]
    public string WidgetZoneBadge { get; set; }
    public bool WidgetZoneBadge_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableWidgetZoneBadge { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.BadgePrimaryColor")]
    public string BadgePrimaryColor { get; set; }
    public bool BadgePrimaryColor_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.BadgeStarsColor")]
    public string BadgeStarsColor { get; set; }
    public bool BadgeStarsColor_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.CustomCodeBadge")]
    public string CustomCodeBadge { get; set; }
    public bool CustomCodeBadge_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.EnableFloatingWidget")]
    public bool EnableFloatingWidget { get; set; }
    public bool EnableFloatingWidget_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.FloatingWidgetId")]
    public string FloatingWidgetId { get; set; }
    public bool FloatingWidgetId_OverrideForStore { get; set; }

    /// <summary>
    /// The floating position is a string chosen from `AvailableFloatingPositions`. The floating
    /// widget id next to it is a free string with no list.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.FloatingPosition")]
    public string FloatingPosition { get; set; }
    public bool FloatingPosition_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableFloatingPositions { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.FloatingPrimaryColor")]
    public string FloatingPrimaryColor { get; set; }
    public bool FloatingPrimaryColor_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.CustomCodeFloating")]
    public string CustomCodeFloating { get; set; }
    public bool CustomCodeFloating_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.EnableRichSnippets")]
    public bool EnableRichSnippets { get; set; }
    public bool EnableRichSnippets_OverrideForStore { get; set; }

    /// <summary>
    /// The cache duration is a plain integer with no lower bound. Zero or negative minutes pass
    /// validation.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.RichSnippetsCacheMinutes")]
    public int RichSnippetsCacheMinutes { get; set; }
    public bool RichSnippetsCacheMinutes_OverrideForStore { get; set; }

    /// <summary>
    /// This flag has no display-name attribute and no override flag. It is a value for the view to
    /// read, not a labelled setting.
    /// </summary>
    public bool MicrodataEnabledWarning { get; set; }

    /// <summary>
    /// From here on, members have no `_OverrideForStore` partner, so the model gives them no
    /// per-store variant.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.showDebugInfo")]
    public bool showDebugInfo { get; set; }

    /// <summary>
    /// The serial number and store URL are plain strings without validation attributes.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.SerialNumber")]
    public string SerialNumber { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.StoreUrl")]
    public string StoreUrl { get; set; }

    /// <summary>
    /// `LicenseStatus` is a type from the plugin's services namespace. The trial end sits beside it
    /// as a preformatted string rather than a `DateTime`, so the model does no date handling or
    /// culture formatting for it.
    /// </summary>
    public LicenseStatus LicenseStatus { get; set; }
    public string TrialPeriodEnd { get; set; }

    /// <summary>
    /// `UIHint("DateNullable")` makes MVC pick the editor template of that name. The nullable type
    /// lets the from date be left blank, in which case it binds as null instead of failing.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.UploadAllOrders.CreatedFrom")]
    [UIHint("DateNullable")]
    public DateTime? UploadOrdersCreatedFrom { get; set; }

    /// <summary>
    /// The model does not require this date to be on or after `UploadOrdersCreatedFrom`. A reversed
    /// range passes binding.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.UploadAllOrders.CreatedTo")]
    [UIHint("DateNullable")]
    public DateTime? UploadOrdersCreatedTo { get; set; }

    /// <summary>
    /// A single boolean with no override flag. It applies to the upload range fields above and is
    /// not stored as a per-store setting in this model.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ReviewsIo.Settings.UploadAllOrders.IncludeAlreadySent")]
    public bool UploadOrdersIncludeAlreadySent { get; set; }
}
