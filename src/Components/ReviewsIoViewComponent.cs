/*
 * Renders Reviews.io output into nopCommerce widget zones: loader scripts in the head zone, a
 * configuration block, custom code and optional JSON-LD rich snippets before the body end, and
 * widget placeholders in the zones set in ReviewsIoSettings. InvokeAsync first returns nothing
 * unless the plugin is enabled, a store id is set and the zone is one it serves. It then checks
 * the license status and works out whether the page is a product details page and which language
 * code to use. After that it hands off to exactly one of the three renderers. Each renderer builds
 * a model from the settings and returns empty content when the model reports nothing to render. A
 * non-blank custom-code setting turns off the built-in script and configuration for that widget,
 * and its tokens are replaced instead.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.ReviewsIo.Api;
using MelveVo.Plugin.Misc.ReviewsIo.Domain;
using MelveVo.Plugin.Misc.ReviewsIo.Extensions;
using MelveVo.Plugin.Misc.ReviewsIo.Helpers;
using MelveVo.Plugin.Misc.ReviewsIo.Logger;
using MelveVo.Plugin.Misc.ReviewsIo.Models;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Seo;
using Nop.Services.Catalog;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Framework.Mvc.Routing;
using Nop.Web.Models.Catalog;

namespace MelveVo.Plugin.Misc.ReviewsIo.Components;

/// <summary>
/// Renders Reviews.io scripts and widget placeholders via NopViewComponent.
/// </summary>
[ViewComponent(Name = "ReviewsIo")]
public class ReviewsIoViewComponent : NopViewComponent
{
    private readonly IReviewsIoHelper _helper;
    private readonly IProductService _productService;
    private readonly IPictureService _pictureService;
    private readonly ILocalizationService _localizationService;
    private readonly IStoreContext _storeContext;
    private readonly IWorkContext _workContext;
    private readonly IWebHelper _webHelper;
    private readonly INopUrlHelper _nopUrlHelper;
    private readonly ReviewsIoSettings _settings;
    private readonly SeoSettings _seoSettings;
    private readonly ILogger _logger;
    private readonly TestDataPlugin _licenseManager;
    private readonly ZENDATRALogger _zendatraLogger;
    /// <summary>
    /// Copied from the settings once, in the constructor, so DebugLogAsync follows the value held
    /// by the settings instance this component was created with.
    /// </summary>
    private readonly bool _showDebugInfo;

    /// <summary>
    /// Static, so it is shared by every instance and request; it holds the last time the
    /// expired-license message was written, which limits that message to about once an hour.
    /// </summary>
    private static DateTime _lastLicenseLogUtc = DateTime.MinValue;

    public ReviewsIoViewComponent(
        IReviewsIoHelper reviewsIoHelper,
        IProductService productService,
        IPictureService pictureService,
        ILocalizationService localizationService,
        IStoreContext storeContext,
        IWorkContext workContext,
        IWebHelper webHelper,
        INopUrlHelper nopUrlHelper,
        ReviewsIoSettings pluginSettings,
        SeoSettings seoSettings,
        ILogger logger,
        TestDataPlugin licenseManager,
        ZENDATRALogger zendatraLogger)
    {
        _helper = reviewsIoHelper;
        _productService = productService;
        _pictureService = pictureService;
        _localizationService = localizationService;
        _storeContext = storeContext;
        _workContext = workContext;
        _webHelper = webHelper;
        _nopUrlHelper = nopUrlHelper;
        _settings = pluginSettings;
        _seoSettings = seoSettings;
        _logger = logger;
        _licenseManager = licenseManager;
        _showDebugInfo = pluginSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    /// <summary>
    /// Writes through ZENDATRALogger only when showDebugInfo was set, so in normal operation these
    /// messages are dropped.
    /// </summary>
    private async Task DebugLogAsync(string message)
    {
        if (_showDebugInfo)
            await _zendatraLogger.LogMessageAsync(message);
    }

    /// <summary>
    /// Every view path is built under PluginLog.Folder, so all three renderers depend on the
    /// ResourceFiles folder holding the matching .cshtml files.
    /// </summary>
    private string ResolveView(string name)
        => PluginLog.Folder + "/ResourceFiles/" + name + ".cshtml";

    /// <summary>
    /// A blank b always gives false, so a widget-zone setting left empty never matches any zone.
    /// The comparison ignores case, so "head_html_tag" matches "HEAD_HTML_TAG". The caller must
    /// pass a non-null a; InvokeAsync ensures this by rejecting blank zones first.
    /// </summary>
    private static bool Equals(string a, string b)
        => !string.IsNullOrWhiteSpace(b) && a.Equals(b, StringComparison.InvariantCultureIgnoreCase);

    private static bool HasValue(string? value)
        => !string.IsNullOrWhiteSpace(value);

    /// <summary>
    /// Compares the route's controller and action values, ignoring case, against
    /// product/productdetails. A controller value holding "MessageTemplates" or "WarehouseProducts"
    /// has that text removed first, so "ProductMessageTemplates" becomes "Product" and matches.
    /// Missing route values become empty strings, and any exception gives false.
    /// </summary>
    private bool IsProductDetailsPage()
    {
        try
        {
            var controller = RouteData.Values["controller"]?.ToString() ?? "";
            var action = RouteData.Values["action"]?.ToString() ?? "";

            if (controller.Contains("MessageTemplates"))
                controller = controller.Replace("MessageTemplates", "");
            else if (controller.Contains("WarehouseProducts"))
                controller = controller.Replace("WarehouseProducts", "");

            return controller.Equals("product", StringComparison.InvariantCultureIgnoreCase) &&
                   action.Equals("productdetails", StringComparison.InvariantCultureIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The id comes first from the widget's model (details or overview). Only on a product details
    /// page does it fall back to the "productId" route value. A missing or unparseable route value
    /// leaves 0, because TryParse sets its out value to 0 on failure.
    /// </summary>
    private int AssessProductId(object? additionalData, bool isProductDetailsPage)
    {
        var productId = 0;

        try
        {
            if (additionalData is ProductDetailsModel productDetailsModel)
            {
                productId = productDetailsModel.Id;
            }
            else if (additionalData is ProductOverviewModel productOverviewModel)
            {
                productId = productOverviewModel.Id;
            }

            if (productId == 0 && isProductDetailsPage)
            {
                int.TryParse(RouteData.Values["productId"]?.ToString(), out productId);
            }
        }
        catch
        {
            productId = 0;
        }

        return productId;
    }

    /// <summary>
    /// Returns null for ids of zero or less, for unknown ids and for deleted products, so callers
    /// can treat null as "no product to show".
    /// </summary>
    private async Task<Product?> GetPluginReadyProductAsync(int productId)
    {
        if (productId <= 0)
            return null;

        var product = await _productService.GetProductByIdAsync(productId);
        return product != null && !product.Deleted ? product : null;
    }

    private static string ToCompactJson(JToken obj)
        => JsonConvert.SerializeObject(obj, Formatting.None, new JsonSerializerSettings
        {
            StringEscapeHandling = StringEscapeHandling.EscapeHtml
        });

    /// <summary>
    /// Any CarouselType other than TopHeader or Bulky maps to "sidebar".
    /// </summary>
    private static string GetCarouselTypeString(CarouselType carouselType)
        => carouselType switch
        {
            CarouselType.TopHeader => "top_header",
            CarouselType.Bulky => "bulky",
            _ => "sidebar"
        };

    /// <summary>
    /// Any review type other than Product or CompanyAndProduct maps to "company".
    /// </summary>
    private static string GetCarouselReviewTypeString(CarouselReviewType reviewType)
        => reviewType switch
        {
            CarouselReviewType.Product => "product",
            CarouselReviewType.CompanyAndProduct => "company_and_product",
            _ => "company"
        };

    /// <summary>
    /// Each loader flag needs its feature enabled and no custom code for it. Polaris also needs a
    /// product details page. The two floating flags exclude each other, chosen by whether
    /// FloatingWidgetId is blank. These conditions must stay in step with RenderFooterScriptAsync,
    /// which emits the matching configuration.
    /// </summary>
    private IViewComponentResult RenderMainScript(bool isProductDetailsPage)
    {
        var model = new MainScriptModel
        {
            WidgetBaseUrl = ReviewsIoDefaults.GetWidgetBaseUrl(_settings.Region),
            LoadRatingSnippet = _settings.EnableStarRating && !HasValue(_settings.CustomCodeStarRating),
            LoadPolaris = _settings.EnableProductReviews && !HasValue(_settings.CustomCodeProductReviews) && isProductDetailsPage,
            LoadCarousel = _settings.EnableCarousel && !HasValue(_settings.CustomCodeCarousel),
            LoadBadge = _settings.EnableBadge && !HasValue(_settings.CustomCodeBadge),
            LoadFloatingModern = _settings.EnableFloatingWidget && !HasValue(_settings.CustomCodeFloating) && !string.IsNullOrWhiteSpace(_settings.FloatingWidgetId),
            LoadFloatingLegacy = _settings.EnableFloatingWidget && !HasValue(_settings.CustomCodeFloating) && string.IsNullOrWhiteSpace(_settings.FloatingWidgetId)
        };

        if (!model.HasScripts)
            return Content("");

        return View(ResolveView("MainScript"), model);
    }

    private async Task<IViewComponentResult> RenderFooterScriptAsync(bool isProductDetailsPage, string lang)
    {
        // InvokeAsync has already rejected a blank StoreId, so Trim is never called on null here.
        var storeId = _settings.StoreId.Trim();

        // Keys are added only for built-in widgets in use; if none are added, the config stays
        // empty and no ConfigJson is produced.
        var config = new JObject();

        if (_settings.EnableStarRating && !HasValue(_settings.CustomCodeStarRating))
        {
            config["storerating"] = new JObject
            {
                ["storeid"] = storeId,
                ["lang_id"] = lang,
                ["trustscore_color"] = _settings.StarRatingColor ?? "",
                ["rating_link_text"] = _settings.StarRatingText ?? "",
                ["linebreak"] = _settings.StarRatingLinebreak,
                ["show_empty_stars"] = _settings.StarRatingShowEmptyStars,
                ["use_polaris_widget"] = _settings.StarRatingUsePolaris,
                ["url_position"] = 1,
                ["type"] = true
            };
        }

        var includeProductReviews =
            _settings.EnableProductReviews &&
            !HasValue(_settings.CustomCodeProductReviews) &&
            isProductDetailsPage;

        if (includeProductReviews)
        {
            config["polarisreviews"] = new JObject
            {
                ["storeid"] = storeId,
                ["widgetname"] = "polarisreviews",
                ["questions_enabled"] = _settings.ProductReviewsIncludeQuestions ? "true" : "false",
                ["lang_id"] = lang,
                ["store_reviews_at_media_group"] = "",
                ["reviews_per_page"] = Math.Clamp(_settings.ProductReviewsPerPage, 1, 50),
                ["filters"] = new JObject
                {
                    ["media_group_param"] = "",
                    ["hide_if_no_results"] = _settings.ProductReviewsHideIfNoResults,
                    ["other_reviews_by_this_customer"] = false,
                    ["min_stars"] = 1
                },
                ["payload"] = new JObject
                {
                    ["include_answers"] = true,
                    ["media_collage"] = true,
                    ["include_ratings"] = true,
                    ["include_merchant_reply"] = true,
                    ["date_created"] = true,
                    ["media_items"] = true,
                    ["should_require_email_for_review"] = false,
                    ["require_email_toggle_on_review"] = false
                },
                ["display"] = new JObject
                {
                    ["hide_item_sku"] = true,
                    ["hide_item_name"] = true,
                    ["hide_item_brand"] = true,
                    ["hide_item_gtins_skus"] = true,
                    ["hide_attributes"] = true,
                    ["hide_item_image"] = true,
                    ["hide_recommend_item"] = true,
                    ["hide_criteria_comparison_chart"] = true,
                    ["hide_criteria_rating_breakdown"] = true,
                    ["hide_criteria_ranking"] = true,
                    ["hide_criteria_mobile_comparison_table"] = true
                },
                ["criteria"] = new JObject
                {
                    ["display_style"] = ""
                }
            };
        }

        if (_settings.EnableCarousel && !HasValue(_settings.CustomCodeCarousel))
        {
            config["carousel"] = new JObject
            {
                ["storeid"] = storeId,
                ["category_uid"] = "",
                ["lang_id"] = lang,
                ["widgetLinkType"] = GetCarouselTypeString(_settings.CarouselType),
                ["css"] = "none",
                ["review"] = new JObject
                {
                    ["type"] = GetCarouselReviewTypeString(_settings.CarouselReviewType),
                    ["reviews_by"] = "all_reviews",
                    ["max_reviews"] = 10000
                },
                ["filters"] = new JObject
                {
                    ["minStars"] = 1
                },
                ["payload"] = new JObject
                {
                    ["media_collage"] = true,
                    ["include_product_review_images"] = 2
                },
                ["review_display"] = new JObject
                {
                    ["media"] = true,
                    ["date"] = true,
                    ["name"] = true,
                    ["breakdownInfo"] = "product",
                    ["logo"] = new JObject
                    {
                        ["show"] = false,
                        ["replyModal"] = false,
                        ["merchantReplyRead"] = false,
                        ["header"] = false
                    }
                },
                ["display"] = new JObject
                {
                    ["hide_item_sku"] = true,
                    ["hide_item_name"] = true,
                    ["hide_item_brand"] = true,
                    ["hide_item_gtins_skus"] = true,
                    ["hide_attributes"] = true,
                    ["hide_item_image"] = true
                }
            };
        }

        if (_settings.EnableBadge && !HasValue(_settings.CustomCodeBadge))
        {
            config["badge"] = new JObject
            {
                ["storeid"] = storeId,
                ["trustscore_color"] = _settings.BadgePrimaryColor ?? "",
                ["rectangle_stars_color"] = _settings.BadgeStarsColor ?? ""
            };
        }

        // Modern and legacy floating widgets exclude each other. Only the legacy one gets a
        // floatwidget config entry; the modern one is passed to the view as RenderFloatingModern
        // together with the trimmed FloatingWidgetId.
        var useFloatingModern = _settings.EnableFloatingWidget
                                && !HasValue(_settings.CustomCodeFloating)
                                && !string.IsNullOrWhiteSpace(_settings.FloatingWidgetId);

        var useFloatingLegacy = _settings.EnableFloatingWidget
                                && !HasValue(_settings.CustomCodeFloating)
                                && !useFloatingModern;

        if (useFloatingLegacy)
        {
            config["floatwidget"] = new JObject
            {
                ["storeid"] = storeId,
                ["open_button_color"] = _settings.FloatingPrimaryColor ?? "",
                ["open_button_text"] = "✱",
                ["open_button_size"] = 40,
                ["side"] = _settings.FloatingPosition == FloatingPosition.Left ? "left" : "right",
                ["gap"] = "16px",
                ["float_type"] = "fab",
                ["hide_review_form"] = false
            };
        }

        // HasValues is false when no widget added a key, and ConfigJson is then null rather than
        // "{}".
        var configJson = config.HasValues ? ToCompactJson(config) : null;

        var model = new FooterScriptModel
        {
            ConfigJson = configJson,
            RenderFloatingModern = useFloatingModern,
            FloatingWidgetId = (_settings.FloatingWidgetId ?? "").Trim(),
            StoreId = storeId,
            Lang = lang
        };

        // The product is loaded only on product details pages, and only when something needs its
        // SKUs: floating custom code, which takes SKU tokens, or rich snippets while nopCommerce's
        // own microdata is off. Passing null with true makes AssessProductId read the id from the
        // route.
        var product = isProductDetailsPage &&
                      ((_settings.EnableFloatingWidget && HasValue(_settings.CustomCodeFloating)) ||
                       (_settings.EnableRichSnippets && !_seoSettings.MicrodataEnabled))
            ? await GetPluginReadyProductAsync(AssessProductId(null, true))
            : null;

        var skuList = product != null
            ? await _helper.GetProductSkuListAsync(product, _settings)
            : "";

        // Floating custom code is token-replaced even without a product; the SKU token then gets
        // an empty string.
        if (_settings.EnableFloatingWidget && HasValue(_settings.CustomCodeFloating))
            model.FloatingCustomCode = _settings.CustomCodeFloating.ReplaceTokens(storeId, skuList, lang, "floatingWidget");

        // JSON-LD needs a product with at least one SKU, because ratings are looked up by the SKU
        // list.
        if (product != null && _settings.EnableRichSnippets && !_seoSettings.MicrodataEnabled && !string.IsNullOrEmpty(skuList))
            model.JsonLd = await BuildJsonLdAsync(product, skuList);

        if (!model.HasOutput)
            return Content("");

        return View(ResolveView("FooterScript"), model);
    }

    /// <summary>
    /// Combines the per-SKU ratings into one review-count-weighted average. For example, ratings of
    /// 4.0 over 10 reviews and 5.0 over 30 give (40 + 150) / 40 = 4.75, emitted as "4.75". Entries
    /// with no ratings are ignored. If nothing remains, or any step throws, the result is null and
    /// the footer renders without JSON-LD; the exception is only written when debug logging is on.
    /// </summary>
    private async Task<string?> BuildJsonLdAsync(Product product, string skuList)
    {
        try
        {
            var store = await _storeContext.GetCurrentStoreAsync();
            var ratings = await _helper.GetProductRatingsAsync(store.Id, skuList);

            var validRatings = ratings.Where(r => r.NumRatings > 0);
            var totalReviews = validRatings.Sum(r => r.NumRatings);
            if (totalReviews <= 0)
                return null;

            var weightedAvg = validRatings
                .Sum(r => r.AverageRating * r.NumRatings) / totalReviews;

            var productJsonLd = new JObject
            {
                ["@context"] = "http://schema.org/",
                ["@type"] = "Product",
                ["name"] = await _localizationService.GetLocalizedAsync(product, p => p.Name)
            };

            // The key comes from the product field chosen in settings. The product id is used only
            // when that key is blank and FallbackToProductId is set; if both fail, "sku" is left
            // out.
            var productKey = product.GetProductKey(_settings.ProductKey);
            if (string.IsNullOrWhiteSpace(productKey) && _settings.FallbackToProductId)
                productKey = product.Id.ToString(CultureInfo.InvariantCulture);

            if (!string.IsNullOrWhiteSpace(productKey))
                productJsonLd["sku"] = productKey;

            // Only the product's first picture is requested and used as the image.
            var picture = (await _pictureService.GetPicturesByProductIdAsync(product.Id, 1)).FirstOrDefault();
            if (picture != null)
            {
                var (pictureUrl, _) = await _pictureService.GetPictureUrlAsync(picture, targetSize: 0);
                productJsonLd["image"] = pictureUrl;
            }

            // The URL takes the current request's protocol, so it matches how the page was served.
            productJsonLd["url"] = await _nopUrlHelper.RouteGenericUrlAsync(product, _webHelper.GetCurrentRequestProtocol());

            productJsonLd["aggregateRating"] = new JObject
            {
                ["@type"] = "AggregateRating",
                ["ratingValue"] = Math.Round(weightedAvg, 2).ToString("F2", CultureInfo.InvariantCulture),
                ["reviewCount"] = totalReviews,
                ["bestRating"] = "5",
                ["worstRating"] = "1"
            };

            return ToCompactJson(productJsonLd);
        }
        catch (Exception ex)
        {
            await DebugLogAsync($"Rich snippets JSON-LD failed for product {product.Id}: {ex.Message}");
            return null;
        }
    }

    private async Task<IViewComponentResult> RenderWidgetsAsync(
        string widgetZone, object? additionalData,
        bool isProductDetailsPage,
        bool renderStarRating, bool renderProductReviews,
        bool renderCarousel, bool renderBadge,
        string lang)
    {
        var storeId = _settings.StoreId.Trim();
        // A product id is worked out for every zone, but star rating and product reviews still
        // render only when a SKU list is found.
        var productId = AssessProductId(additionalData, isProductDetailsPage);

        var product = await GetPluginReadyProductAsync(productId);
        var skuList = product != null ? await _helper.GetProductSkuListAsync(product, _settings) : "";
        // Resetting to 0 keeps element ids and the suffix from naming a product that was missing
        // or deleted.
        if (product == null)
            productId = 0;

        // Strips a leading "RVWS-" and an optional number-and-hyphen after it: "RVWS-12-home" and
        // "RVWS-home" both become "home". With product 42 the suffix is "-42", giving ids such as
        // "ReviewsIoCarousel-home-42".
        var normalizedZone = Regex.Replace(widgetZone, @"^RVWS-(\d+-)?", "");
        var suffix = productId > 0 ? ($"-{productId.ToString(CultureInfo.InvariantCulture)}") : "";

        var model = new WidgetModel
        {
            WidgetZone = widgetZone,
            ProductId = productId,
            Sku = skuList
        };

        // A non-empty SKU list implies a product was found, so star rating and product reviews
        // always carry a real product id. Carousel and badge render without a product.
        if (renderStarRating && !string.IsNullOrEmpty(skuList))
        {
            model.RenderStarRating = true;
            if (HasValue(_settings.CustomCodeStarRating))
                model.StarRatingCustomCode = _settings.CustomCodeStarRating.ReplaceTokens(storeId, skuList, lang, $"ReviewsIoRating-{normalizedZone}{suffix}");
        }

        if (renderProductReviews && !string.IsNullOrEmpty(skuList))
        {
            model.RenderProductReviews = true;
            // The Polaris element id uses only the product id, not the zone, so placing product
            // reviews in two zones on one page would repeat the id.
            model.ProductReviewsElementId = $"ReviewsIoPolaris-{productId}";
            if (HasValue(_settings.CustomCodeProductReviews))
                model.ProductReviewsCustomCode = _settings.CustomCodeProductReviews.ReplaceTokens(storeId, skuList, lang, model.ProductReviewsElementId);
        }

        if (renderCarousel)
        {
            model.RenderCarousel = true;
            model.CarouselElementId = $"ReviewsIoCarousel-{normalizedZone}{suffix}";
            if (HasValue(_settings.CustomCodeCarousel))
                model.CarouselCustomCode = _settings.CustomCodeCarousel.ReplaceTokens(storeId, skuList, lang, model.CarouselElementId);
        }

        if (renderBadge)
        {
            model.RenderBadge = true;
            model.BadgeElementId = $"ReviewsIoOdometer-{normalizedZone}{suffix}";
            if (HasValue(_settings.CustomCodeBadge))
                model.BadgeCustomCode = _settings.CustomCodeBadge.ReplaceTokens(storeId, skuList, lang, model.BadgeElementId);
        }

        if (!model.HasOutput)
            return Content("");

        return View(ResolveView("ReviewsIoWidget"), model);
    }

    /// <summary>
    /// Entry point for each widget zone. Cheap setting and zone checks run before the license
    /// lookup, and exceptions from rendering are logged and turned into empty content so that a
    /// widget failure does not break the page.
    /// </summary>
    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
    {
        if (string.IsNullOrWhiteSpace(widgetZone))
            return Content("");

        if (!_settings.Enabled || string.IsNullOrWhiteSpace(_settings.StoreId))
            return Content("");

        var isHead = Equals(widgetZone, PublicWidgetZones.HeadHtmlTag);
        var isFooter = Equals(widgetZone, PublicWidgetZones.BodyEndHtmlTagBefore);

        // The star rating serves two zones, one for the product page and one for product boxes;
        // both lead to the same rendering path.
        var renderStarRating = _settings.EnableStarRating &&
            (Equals(widgetZone, _settings.WidgetZoneStarRatingProductPage) ||
             Equals(widgetZone, _settings.WidgetZoneStarRatingProductBox));

        var renderProductReviews = _settings.EnableProductReviews &&
            Equals(widgetZone, _settings.WidgetZoneProductReviews);

        var renderCarousel = _settings.EnableCarousel &&
            Equals(widgetZone, _settings.WidgetZoneCarousel);

        var renderBadge = _settings.EnableBadge &&
            Equals(widgetZone, _settings.WidgetZoneBadge);

        // Head and footer output are worth producing only if some feature is on, rich snippets and
        // the floating widget included.
        var coreEnabled = _settings.EnableStarRating
                          || _settings.EnableProductReviews
                          || _settings.EnableCarousel
                          || _settings.EnableBadge
                          || _settings.EnableFloatingWidget
                          || _settings.EnableRichSnippets;

        var isKnownWidgetZone = renderStarRating || renderProductReviews || renderCarousel || renderBadge;

        // Zones that are neither head or footer with a feature on, nor a matched widget zone,
        // return before the license is checked. For example, an unrelated zone with every feature
        // enabled still gets nothing.
        if (!((isHead || isFooter) && coreEnabled) && !isKnownWidgetZone)
            return Content("");

        LicenseStatus licenseStatus;

        try
        {
            licenseStatus = await _licenseManager.GetLicenseStatusAsync();
        }
        catch (Exception ex)
        {
            // Logging sits in its own try so that a failing logger cannot raise out of the
            // component; the zone then simply gets empty content.
            try
            {
                await _logger.ErrorAsync(ex.Message, ex);
            }
            catch
            {
            }

            return Content("");
        }

        // Only Expired and TrialExpired block output; any other status goes on to rendering. The
        // timestamp is updated before WriteToLogAsync runs, so a failing write is not retried for
        // an hour.
        if (licenseStatus == LicenseStatus.Expired || licenseStatus == LicenseStatus.TrialExpired)
        {
            if (DateTime.UtcNow - _lastLicenseLogUtc > TimeSpan.FromHours(1))
            {
                _lastLicenseLogUtc = DateTime.UtcNow;

                try
                {
                    await _licenseManager.WriteToLogAsync();
                }
                catch
                {
                }
            }

            await DebugLogAsync($"License state: {licenseStatus}");
            return Content("");
        }

        try
        {
            var isProductDetailsPage = IsProductDetailsPage();
            var workingLanguage = await _workContext.GetWorkingLanguageAsync();
            // The SEO code is trimmed and lower-cased, so "EN " becomes "en"; a missing language
            // or blank code also falls back to "en".
            var lang = (workingLanguage?.UniqueSeoCode ?? "").Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(lang))
                lang = "en";

            // Head and footer are checked before widget zones, so a widget setting pointing at one
            // of these zones never gets placeholders there.
            if (isHead)
                return RenderMainScript(isProductDetailsPage);

            if (isFooter)
                return await RenderFooterScriptAsync(isProductDetailsPage, lang);

            return await RenderWidgetsAsync(
                widgetZone, additionalData,
                isProductDetailsPage,
                renderStarRating, renderProductReviews,
                renderCarousel, renderBadge, lang);
        }
        catch (Exception ex)
        {
            // Logging failures are swallowed here as well, so the zone still gets empty content
            // rather than an exception.
            try
            {
                await _logger.ErrorAsync($"Reviews.io: ViewComponent failed for zone {widgetZone}: {ex.Message}", ex);
            }
            catch
            {
            }

            return Content("");
        }
    }
}
