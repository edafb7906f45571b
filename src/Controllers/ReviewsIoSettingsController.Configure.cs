/*
 * Builds the admin settings page for the active store scope. It first refreshes the plugin's
 * locale resources, then loads the settings and copies them into a ConfigureModel. It adds licence
 * and store details, the core microdata flag, dropdowns built from enums, and widget-zone lists
 * read from WidgetZones.all.xml. When a single store is chosen, it also records which settings
 * have store-specific values. The POST overload in the Save part ends by calling this method, so
 * after a save the page is rebuilt from what was stored, not from the submitted form.
 */
using MelveVo.Plugin.Misc.ReviewsIo.Domain;
using MelveVo.Plugin.Misc.ReviewsIo.Models;
using MelveVo.Plugin.Misc.ReviewsIo.Logger;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Services.Configuration;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions;
using Nop.Web.Framework.Mvc.Filters;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.ReviewsIo.Controllers
{
	public partial class ReviewsIoSettingsController : BaseAdminController
	{
		/// <summary>
		/// Handles GET only and needs the manage-settings permission. The POST overload shares the
		/// action name and is told apart only by the HTTP method.
		/// </summary>
		[HttpGet]
		[CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
		public async Task<IActionResult> Configure()
		{
			// Adds or updates the plugin's English resources on every visit, so a key added to
			// InstallLocaleResources shows up without reinstalling the plugin.
			await InstallLocaleResources.UpdateAsync();

			// In nopCommerce the scope is 0 for "all stores" and a store id otherwise. The same
			// value drives both setting loads and the per-store checks below.
			int storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
			// For a store scope, nopCommerce returns the store-specific value where one exists and
			// the shared value otherwise, so the page shows the effective settings for that store.
			var reviewsIoSettings = await _settingService.LoadSettingAsync<ReviewsIoSettings>(storeScope);
			// Copies the matching settings properties onto a new model. The dropdown lists and the
			// *_OverrideForStore flags are not covered by this copy and are filled in below.
			ConfigureModel model = reviewsIoSettings.ToSettingsModel<ConfigureModel>();
			model.ActiveStoreScopeConfiguration = storeScope;

			// The licence status, store URL and trial end come from _testDataPlugin and are only
			// displayed. Nothing here checks them before building the page.
			model.LicenseStatus = await _testDataPlugin.GetLicenseStatusAsync();

			model.StoreUrl = await _testDataPlugin.GetStoreUrlAsync();
			model.TrialPeriodEnd = _testDataPlugin.GetTrialPeriodEnd();

			// Reads nopCommerce's own SeoSettings for the same scope, so the warning follows the
			// store being edited.
			model.MicrodataEnabledWarning = (await _settingService.LoadSettingAsync<Nop.Core.Domain.Seo.SeoSettings>(storeScope)).MicrodataEnabled;

			// Each dropdown lists every value of its enum with the saved value preselected. The
			// item values are enum names, which the Save action parses back into the setting.
			model.AvailableRegions = await GetEnumSelectListAsync<ReviewsIoRegion>(reviewsIoSettings.Region);
			model.AvailableProductKeys = await GetEnumSelectListAsync<ProductKey>(reviewsIoSettings.ProductKey);
			model.AvailableInvitationMethods = await GetEnumSelectListAsync<InvitationMethod>(reviewsIoSettings.InvitationMethod);
			model.AvailableUploadOrderModes = await GetEnumSelectListAsync<UploadOrderMode>(reviewsIoSettings.UploadOrderMode);
			model.AvailableInvitationTriggers = await GetEnumSelectListAsync<InvitationTrigger>(reviewsIoSettings.InvitationTrigger);
			model.AvailableCarouselTypes = await GetEnumSelectListAsync<CarouselType>(reviewsIoSettings.CarouselType);
			model.AvailableCarouselReviewTypes = await GetEnumSelectListAsync<CarouselReviewType>(reviewsIoSettings.CarouselReviewType);
			model.AvailableFloatingPositions = await GetEnumSelectListAsync<FloatingPosition>(reviewsIoSettings.FloatingPosition);

			// Reads every zone listed in WidgetZones.all.xml. If the file is missing or
			// unreadable, the error is logged and the list holds only what was read before the
			// failure, possibly nothing, so the zone dropdowns come up short or empty.
			IList<string> availableWidgetZones = await GetAvailableWidgetZonesAsync("all");

			// The product-page and product-reviews lists are built with "productdetails" and the
			// product-box list with "productbox". Each is built from the same zone list, with the
			// saved zone passed as the current choice.
			model.AvailableWidgetZoneStarRatingProductPages = BuildFileSelectList(availableWidgetZones, "productdetails", reviewsIoSettings.WidgetZoneStarRatingProductPage);
			model.AvailableWidgetZoneStarRatingProductBoxs = BuildFileSelectList(availableWidgetZones, "productbox", reviewsIoSettings.WidgetZoneStarRatingProductBox);
			model.AvailableWidgetZoneProductReviews = BuildFileSelectList(availableWidgetZones, "productdetails", reviewsIoSettings.WidgetZoneProductReviews);
			//Leaving out the type so user can decide rather then limiting
			model.AvailableWidgetZoneCarousel = BuildFileSelectList(availableWidgetZones, null, reviewsIoSettings.WidgetZoneCarousel);
			model.AvailableWidgetZoneBadge = BuildFileSelectList(availableWidgetZones, null, reviewsIoSettings.WidgetZoneBadge);

			// With the all-stores scope (0), every *_OverrideForStore flag keeps its default false
			// value.
			if (storeScope > 0)
			{
				// SettingExistsAsync is true only when a value is stored for this exact store. The
				// flag travels back with the form and tells SaveSettingOverridablePerStoreAsync
				// whether to keep or remove the store value. A new setting needs a line here and a
				// matching save line in the Save part.
				model.Enabled_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.Enabled, storeScope);
				model.StoreId_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.StoreId, storeScope);
				model.ApiKey_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.ApiKey, storeScope);
				model.Region_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.Region, storeScope);
				model.ProductKey_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.ProductKey, storeScope);
				model.FallbackToProductId_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.FallbackToProductId, storeScope);
				model.IncludeCombinationSkus_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.IncludeCombinationSkus, storeScope);
				model.InvitationMethod_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.InvitationMethod, storeScope);
				model.BccEmail_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.BccEmail, storeScope);
				model.UploadOrderMode_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.UploadOrderMode, storeScope);
				model.InvitationTrigger_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.InvitationTrigger, storeScope);
				model.InvitationDelayDays_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.InvitationDelayDays, storeScope);
				model.TemplateId_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.TemplateId, storeScope);
				model.UseLegacyInvitationEndpoints_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.UseLegacyInvitationEndpoints, storeScope);
				model.LegacySendCompanyInvitation_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.LegacySendCompanyInvitation, storeScope);
				model.LegacySendProductInvitation_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.LegacySendProductInvitation, storeScope);
				model.TestMode_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.TestMode, storeScope);
				model.EnableStarRating_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.EnableStarRating, storeScope);
				model.WidgetZoneStarRatingProductPage_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.WidgetZoneStarRatingProductPage, storeScope);
				model.WidgetZoneStarRatingProductBox_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.WidgetZoneStarRatingProductBox, storeScope);
				model.StarRatingColor_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.StarRatingColor, storeScope);
				model.StarRatingText_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.StarRatingText, storeScope);
				model.StarRatingLinebreak_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.StarRatingLinebreak, storeScope);
				model.StarRatingShowEmptyStars_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.StarRatingShowEmptyStars, storeScope);
				model.StarRatingUsePolaris_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.StarRatingUsePolaris, storeScope);
				model.CustomCodeStarRating_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.CustomCodeStarRating, storeScope);
				model.EnableProductReviews_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.EnableProductReviews, storeScope);
				model.WidgetZoneProductReviews_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.WidgetZoneProductReviews, storeScope);
				model.ProductReviewsPerPage_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.ProductReviewsPerPage, storeScope);
				model.ProductReviewsIncludeQuestions_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.ProductReviewsIncludeQuestions, storeScope);
				model.ProductReviewsHideIfNoResults_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.ProductReviewsHideIfNoResults, storeScope);
				model.CustomCodeProductReviews_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.CustomCodeProductReviews, storeScope);
				model.EnableCarousel_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.EnableCarousel, storeScope);
				model.WidgetZoneCarousel_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.WidgetZoneCarousel, storeScope);
				model.CarouselType_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.CarouselType, storeScope);
				model.CarouselReviewType_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.CarouselReviewType, storeScope);
				model.CustomCodeCarousel_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.CustomCodeCarousel, storeScope);
				model.EnableBadge_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.EnableBadge, storeScope);
				model.WidgetZoneBadge_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.WidgetZoneBadge, storeScope);
				model.BadgePrimaryColor_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.BadgePrimaryColor, storeScope);
				model.BadgeStarsColor_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.BadgeStarsColor, storeScope);
				model.CustomCodeBadge_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.CustomCodeBadge, storeScope);
				model.EnableFloatingWidget_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.EnableFloatingWidget, storeScope);
				model.FloatingWidgetId_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.FloatingWidgetId, storeScope);
				model.FloatingPosition_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.FloatingPosition, storeScope);
				model.FloatingPrimaryColor_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.FloatingPrimaryColor, storeScope);
				model.CustomCodeFloating_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.CustomCodeFloating, storeScope);
				model.EnableRichSnippets_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.EnableRichSnippets, storeScope);
				model.RichSnippetsCacheMinutes_OverrideForStore = await _settingService.SettingExistsAsync(reviewsIoSettings, x => x.RichSnippetsCacheMinutes, storeScope);
			}

			// Notifications are queued before the view renders so they appear on this response:
			// the licence message first, then whatever GetDebug adds.
			await PrepareNotificationsAsync();

			// Resolves to PluginLog.Folder + "/Views/ReviewsIo.Configure.cshtml".
			return View(GetViewPath("ReviewsIo.Configure"), model);
		}
	}
}
