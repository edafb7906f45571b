/*
 * Handles the settings form post. An invalid model is not saved and the page is rebuilt. Otherwise
 * the stored settings for the active scope are loaded, overlaid with the model, and then
 * normalized field by field: enum choices, trimmed text, clamped numbers, hex colours and widget
 * zones checked against WidgetZones.all.xml. The values are then saved, two of them for all stores
 * and the rest per store according to the override flags. Every save skips cache clearing, so the
 * caches are cleared once at the end before the GET Configure action rebuilds the page from the
 * stored values.
 */
using System.Security.Cryptography;
using MelveVo.Plugin.Misc.ReviewsIo.Domain;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain.Messages;
using Nop.Services.Configuration;
using Nop.Services.Messages;
using Nop.Web.Areas.Admin;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Models.Cms;
using Nop.Web.Framework.Mvc.Filters;
using MelveVo.Plugin.Misc.ReviewsIo.Models;
using MelveVo.Plugin.Misc.ReviewsIo.Services;

namespace MelveVo.Plugin.Misc.ReviewsIo.Controllers
{
    public partial class ReviewsIoSettingsController : BaseAdminController
    {
        /// <summary>
        /// Restricted to admins in the admin area. ActionName "Configure" makes it answer the same
        /// route as the GET action, and the HttpPost attribute separates the two.
        /// </summary>
        [AuthorizeAdmin]
        [Area(AreaNames.ADMIN)]
        [HttpPost, ActionName("Configure")]
        public async Task<IActionResult> Configure(ConfigureModel model)
        {
            // The page is rebuilt by the GET action from stored settings, so the submitted values
            // are not written anywhere.
            if (!ModelState.IsValid)
                return await Configure();

            int storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();

            // Loading first keeps any setting that is not on the model. ToSettings then overwrites
            // the mapped ones, and the lines below overwrite those again with normalized values,
            // so these lines decide what is finally stored.
            ReviewsIoSettings settings = await _settingService.LoadSettingAsync<ReviewsIoSettings>(storeScope);
            settings = model.ToSettings(settings);

            // Each dropdown value is read back through ParseSelectEnum with its own default passed
            // alongside, for example ReviewsIoRegion.ReviewsIo for the region and ProductKey.Sku
            // for the product key.
            settings.Region = ParseSelectEnum(model.Region, ReviewsIoRegion.ReviewsIo);
            settings.ProductKey = ParseSelectEnum(model.ProductKey, ProductKey.Sku);
            settings.InvitationMethod = ParseSelectEnum(model.InvitationMethod, InvitationMethod.BccEmail);
            settings.UploadOrderMode = ParseSelectEnum(model.UploadOrderMode, UploadOrderMode.Automatically);
            settings.InvitationTrigger = ParseSelectEnum(model.InvitationTrigger, InvitationTrigger.OrderPaid);
            settings.CarouselType = ParseSelectEnum(model.CarouselType, CarouselType.Default);
            settings.CarouselReviewType = ParseSelectEnum(model.CarouselReviewType, CarouselReviewType.Company);
            settings.FloatingPosition = ParseSelectEnum(model.FloatingPosition, FloatingPosition.Right);
            // Identifiers, the BCC address, the serial number and every custom-code field go
            // through ParseTrimmedString before being stored.
            settings.StoreId = ParseTrimmedString(model.StoreId);
            settings.ApiKey = ParseTrimmedString(model.ApiKey);
            settings.BccEmail = ParseTrimmedString(model.BccEmail);
            settings.SerialNumber = ParseTrimmedString(model.SerialNumber);
            settings.TemplateId = ParseTrimmedString(model.TemplateId);
            settings.FloatingWidgetId = ParseTrimmedString(model.FloatingWidgetId);
            // The link text is not trimmed, so leading or trailing spaces are kept, and a null
            // becomes an empty string.
            settings.StarRatingText = model.StarRatingText ?? "";
            settings.CustomCodeStarRating = ParseTrimmedString(model.CustomCodeStarRating);
            settings.CustomCodeProductReviews = ParseTrimmedString(model.CustomCodeProductReviews);
            settings.CustomCodeCarousel = ParseTrimmedString(model.CustomCodeCarousel);
            settings.CustomCodeBadge = ParseTrimmedString(model.CustomCodeBadge);
            settings.CustomCodeFloating = ParseTrimmedString(model.CustomCodeFloating);
            // Out-of-range numbers are pulled to the nearest bound rather than rejected. A delay
            // of -3 becomes 0, 0 reviews per page becomes 1 and 80 becomes 50, and a cache time of
            // 2 becomes 5 while 2000 becomes 1440, which is one day.
            settings.InvitationDelayDays = Math.Clamp(model.InvitationDelayDays, 0, ReviewsIoDefaults.MaxInvitationDelayDays);
            settings.ProductReviewsPerPage = Math.Clamp(model.ProductReviewsPerPage, 1, 50);
            settings.RichSnippetsCacheMinutes = Math.Clamp(model.RichSnippetsCacheMinutes, 5, 1440);

            // A colour that fails the hex check falls back to a fixed default rather than failing
            // validation.
            settings.StarRatingColor = SanitizeHexColor(model.StarRatingColor, "#F4C542");
            settings.BadgePrimaryColor = SanitizeHexColor(model.BadgePrimaryColor, "#1A1A5E");
            settings.BadgeStarsColor = SanitizeHexColor(model.BadgeStarsColor, "#F4C542");
            settings.FloatingPrimaryColor = SanitizeHexColor(model.FloatingPrimaryColor, "#F4C542");

            // The zone file is read again at save time and passed to ParseSelectString as the
            // allowed list for all five zone settings.
            IList<string> allowedWidgetZones = await GetAvailableWidgetZonesAsync("all");
            settings.WidgetZoneStarRatingProductPage = ParseSelectString(model.WidgetZoneStarRatingProductPage, allowedWidgetZones);
            settings.WidgetZoneStarRatingProductBox = ParseSelectString(model.WidgetZoneStarRatingProductBox, allowedWidgetZones);
            settings.WidgetZoneProductReviews = ParseSelectString(model.WidgetZoneProductReviews, allowedWidgetZones);
            settings.WidgetZoneCarousel = ParseSelectString(model.WidgetZoneCarousel, allowedWidgetZones);
            settings.WidgetZoneBadge = ParseSelectString(model.WidgetZoneBadge, allowedWidgetZones);

            #region Simple settings

            // Saved under store id 0 whatever the active scope, so debug display and the serial
            // number are shared by all stores and no per-store value is created for them.
            await _settingService.SaveSettingAsync(settings, x => x.showDebugInfo, 0, false);
            await _settingService.SaveSettingAsync(settings, x => x.SerialNumber, 0, false);

            // In nopCommerce this writes the value for the scope when the override flag is set or
            // the scope is 0. For a store with the flag cleared, it deletes the store value so the
            // store inherits the shared one.
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.Enabled, model.Enabled_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.StoreId, model.StoreId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ApiKey, model.ApiKey_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.Region, model.Region_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ProductKey, model.ProductKey_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.FallbackToProductId, model.FallbackToProductId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.IncludeCombinationSkus, model.IncludeCombinationSkus_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.InvitationMethod, model.InvitationMethod_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.BccEmail, model.BccEmail_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.UploadOrderMode, model.UploadOrderMode_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.InvitationTrigger, model.InvitationTrigger_OverrideForStore, storeScope, false);
            // Stores the clamped delay, not the raw model value.
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.InvitationDelayDays, model.InvitationDelayDays_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.TemplateId, model.TemplateId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.UseLegacyInvitationEndpoints, model.UseLegacyInvitationEndpoints_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.LegacySendCompanyInvitation, model.LegacySendCompanyInvitation_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.LegacySendProductInvitation, model.LegacySendProductInvitation_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.TestMode, model.TestMode_OverrideForStore, storeScope, false);

            // Star rating widget.
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.EnableStarRating, model.EnableStarRating_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.WidgetZoneStarRatingProductPage, model.WidgetZoneStarRatingProductPage_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.WidgetZoneStarRatingProductBox, model.WidgetZoneStarRatingProductBox_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.StarRatingColor, model.StarRatingColor_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.StarRatingText, model.StarRatingText_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.StarRatingLinebreak, model.StarRatingLinebreak_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.StarRatingShowEmptyStars, model.StarRatingShowEmptyStars_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.StarRatingUsePolaris, model.StarRatingUsePolaris_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.CustomCodeStarRating, model.CustomCodeStarRating_OverrideForStore, storeScope, false);

            // Product reviews widget.
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.EnableProductReviews, model.EnableProductReviews_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.WidgetZoneProductReviews, model.WidgetZoneProductReviews_OverrideForStore, storeScope, false);
            // Stores the page size after clamping to 1–50.
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ProductReviewsPerPage, model.ProductReviewsPerPage_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ProductReviewsIncludeQuestions, model.ProductReviewsIncludeQuestions_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ProductReviewsHideIfNoResults, model.ProductReviewsHideIfNoResults_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.CustomCodeProductReviews, model.CustomCodeProductReviews_OverrideForStore, storeScope, false);

            // Carousel widget.
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.EnableCarousel, model.EnableCarousel_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.WidgetZoneCarousel, model.WidgetZoneCarousel_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.CarouselType, model.CarouselType_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.CarouselReviewType, model.CarouselReviewType_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.CustomCodeCarousel, model.CustomCodeCarousel_OverrideForStore, storeScope, false);

            // Badge widget.
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.EnableBadge, model.EnableBadge_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.WidgetZoneBadge, model.WidgetZoneBadge_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.BadgePrimaryColor, model.BadgePrimaryColor_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.BadgeStarsColor, model.BadgeStarsColor_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.CustomCodeBadge, model.CustomCodeBadge_OverrideForStore, storeScope, false);

            // Floating widget.
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.EnableFloatingWidget, model.EnableFloatingWidget_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.FloatingWidgetId, model.FloatingWidgetId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.FloatingPosition, model.FloatingPosition_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.FloatingPrimaryColor, model.FloatingPrimaryColor_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.CustomCodeFloating, model.CustomCodeFloating_OverrideForStore, storeScope, false);

            // Rich snippets.
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.EnableRichSnippets, model.EnableRichSnippets_OverrideForStore, storeScope, false);
            // The last per-store save. Caches are still stale at this point because every save
            // passed false for clearing.
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.RichSnippetsCacheMinutes, model.RichSnippetsCacheMinutes_OverrideForStore, storeScope, false);

            #endregion

            // A single cache clear covers all the saves above. The extra removals drop the
            // all-settings dictionary, cached email templates and cached widget models, so widgets
            // pick up new zones and options on the next request.
            await _settingService.ClearCacheAsync();
            await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);
            await _staticCacheManager.RemoveByPrefixAsync(NopMessageDefaults.EmailTemplateCacheKey);
            await _staticCacheManager.RemoveByPrefixAsync(WidgetModelDefaults.WidgetPrefixCacheKey);
            // Runs after every save and cache clear.
            await _testDataPlugin.RefreshRegisterAsync();


            // The GET action's result is returned directly rather than through a redirect, so the
            // response shows the stored values and the notifications queued during that call.
            return await Configure();
        }
    }
}
