/*
 * Admin controller for the Reviews.io plugin's settings page, handling connection tests, log file
 * download and clearing, trial renewal, bulk and single order uploads, and parsing of posted
 * select values. Every page action ends by redirecting to Configure, and its outcome reaches the
 * admin only as queued notifications shown on that page. UploadOrder is the exception: it returns
 * JSON for an asynchronous caller but still queues a notification. Most remote work is handed to
 * IReviewsIoHelper, and the parse helpers fall back to a default or an empty string instead of
 * throwing on bad input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AutoMapper;
using MelveVo.Plugin.Misc.ReviewsIo.Domain;
using MelveVo.Plugin.Misc.ReviewsIo.Helpers;
using MelveVo.Plugin.Misc.ReviewsIo.Models;
using MelveVo.Plugin.Misc.ReviewsIo.Logger;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Orders;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.ReviewsIo.Controllers
{
    /// <summary>
    /// Backend admin settings controller for the Reviews.io plugin
    /// </summary>
    public partial class ReviewsIoSettingsController : BaseAdminController
    {
        #region Fields

        /// <summary>
        /// Prepended to every localization key this controller looks up, so each resource name
        /// below is relative to it.
        /// </summary>
        private const string resourcePrefix = "Admin.MelveVo.Plugin.Misc.ReviewsIo.";

        /// <summary>
        /// Accepts one or more addresses separated by commas with optional spaces, e.g. "a@x, b@y"
        /// matches, while "a@x b@y" fails because space without a comma is not allowed inside or
        /// between addresses.
        /// </summary>
        private static readonly Regex commaSeparatedEmailsRegex =
            new Regex(@"^[^@\s,]+@[^@\s,]+(\s*,\s*[^@\s,]+@[^@\s,]+)*$");

        /// <summary>
        /// Accepts three or six hex digits with an optional leading '#', so "#fff" and "a1b2c3"
        /// match but four or five digits do not.
        /// </summary>
        private static readonly Regex hexColorRegex =
            new Regex(@"^#?([0-9a-fA-F]{3}|[0-9a-fA-F]{6})$");

        private readonly IReviewsIoHelper _reviewsIoHelper;
        private readonly ISettingService _settingService;
        private readonly IStaticCacheManager _staticCacheManager;
        private readonly ILocalizationService _localizationService;
        private readonly INotificationService _notificationService;
        private readonly IStoreContext _storeContext;
        private readonly IWorkContext _workContext;
        private readonly IOrderService _orderService;
        private readonly IDateTimeHelper _dateTimeHelper;
        private readonly INopFileProvider _fileProvider;
        private readonly ILogger _logger;
        private readonly TestDataPlugin _testDataPlugin;
        /// <summary>
        /// Read once from the settings in the constructor; both debug methods return early when it
        /// is false.
        /// </summary>
        private readonly bool _showDebugInfo;

        private readonly ZENDATRALogger _zendatraLogger;

        #endregion

        #region Ctor

        public ReviewsIoSettingsController(IReviewsIoHelper reviewsIoHelper,
            ISettingService settingService,
            IStaticCacheManager staticCacheManager,
            ILocalizationService localizationService,
            INotificationService notificationService,
            IStoreContext storeContext,
            IWorkContext workContext,
            IOrderService orderService,
            IDateTimeHelper dateTimeHelper,
            INopFileProvider fileProvider,
            ILogger logger,
            ReviewsIoSettings pluginSettings,
            TestDataPlugin testDataPlugin, ZENDATRALogger zendatraLogger)
        {
            _reviewsIoHelper = reviewsIoHelper;
            _settingService = settingService;
            _staticCacheManager = staticCacheManager;
            _localizationService = localizationService;
            _notificationService = notificationService;
            _storeContext = storeContext;
            _workContext = workContext;
            _orderService = orderService;
            _dateTimeHelper = dateTimeHelper;
            _fileProvider = fileProvider;
            _logger = logger;
            _testDataPlugin = testDataPlugin;
            // Only the debug flag is kept from the injected settings; the settings object itself
            // is not stored.
            _showDebugInfo = pluginSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
        }

        #endregion

        #region Backend — notifications

        private void ShowErrorNotification(string message, bool encode = true)
        {
            _notificationService.ErrorNotification(message, encode);
        }

        private void ShowSuccessNotification(string message, bool encode = true)
        {
            _notificationService.SuccessNotification(message, encode);
        }

        private void ShowWarningNotification(string message, bool encode = true)
        {
            _notificationService.WarningNotification(message, encode);
        }

        #endregion

        private string GetLogFileNameUrl(string url)
        {
            return PluginLog.Folder + "?filename=" + url + "&view=1";
        }

        #region Backend — debug

        /// <summary>
        /// Shows the current debug text from _testDataPlugin as a warning, but only when debug info
        /// is enabled.
        /// </summary>
        private async Task GetDebug()
        {
            if (!_showDebugInfo)
                return;

            await DebugInfo(_testDataPlugin.GetDebug());
        }

        private async Task DebugInfo(string message)
        {
            if (!_showDebugInfo)
                return;

            // The "--- " prefix marks debug lines among other warnings, and the text is passed
            // with encoding turned off.
            await _notificationService.WarningNotificationAsync("--- " + message, false);
        }

        #endregion

        #region Backend — configure

        /// <summary>
        /// Shared exit for the page actions; notifications queued before this call are shown after
        /// the redirect.
        /// </summary>
        private IActionResult RedirectToSettings() =>
            RedirectToAction(nameof(Configure), "ReviewsIoSettings", new { area = "Admin" });

        /// <summary>
        /// The argument is treated as a directory path; a missing directory yields an empty list
        /// rather than an error, and only bare file names are returned, not full paths.
        /// </summary>
        private async Task<IList<string>> GetFilesAsync(string filename)
        {
            if (!_fileProvider.DirectoryExists(filename))
                return new List<string>();

            return _fileProvider.GetFiles(filename).Select(x => _fileProvider.GetFileName(x)).ToList();
        }

        /// <summary>
        /// Builds one item per enum value with its name as both text and value, marking the one
        /// equal to selected.
        /// </summary>
        private async Task<IList<SelectListItem>> GetSelectListItemsAsync<T>(T selected)
            where T : struct, Enum
        {
            var selectList = Enum.GetValues<T>().Select(x => new SelectListItem
            {
                Text = x.ToString(),
                Value = x.ToString(),
                Selected = x.Equals(selected)
            });
            // Drops any item whose value parses as an integer, so only items with a name-like
            // value reach the dropdown.
            return selectList.Where(x => !int.TryParse(x.Value, out _)).ToList();
        }

        /// <summary>
        /// The list always starts with a blank entry, which is selected when selected is null or
        /// empty.
        /// </summary>
        private static IList<SelectListItem> BuildFileSelectList(IList<string> files, string prefix, string selected)
        {
            var list = new List<SelectListItem>
            {
                new SelectListItem
                {
                    Text = "",
                    Value = "",
                    Selected = string.IsNullOrEmpty(selected)
                }
            };

            // A null prefix keeps every file; otherwise the prefix test ignores case, while the
            // Selected test below compares exactly, so "Log.txt" is not marked when selected is
            // "log.txt".
            foreach (var item in files.Where(z =>
                         prefix == null || z.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase)))
            {
                list.Add(new SelectListItem
                {
                    Text = item,
                    Value = item,
                    Selected = item == selected
                });
            }

            return list;
        }

        /// <summary>
        /// Blank input returns fallback without attempting a parse.
        /// </summary>
        private static T ParseSelectEnum<T>(string raw, T fallback)
            where T : struct, Enum
        {
            if (string.IsNullOrWhiteSpace(raw))
                return fallback;

            // TryParse ignores case and also accepts numeric text, so "42" parses to a value with
            // no name; IsDefined rejects it and fallback is returned instead.
            return Enum.TryParse(raw, true, out T parsed) && Enum.IsDefined(typeof(T), parsed)
                ? parsed
                : fallback;
        }

        /// <summary>
        /// Returns the trimmed input in its posted casing when it matches an allowed entry ignoring
        /// case, e.g. " Foo.TXT " against "foo.txt" gives "Foo.TXT"; anything else gives "".
        /// </summary>
        private static string ParseSelectString(string raw, IList<string> allowed)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return "";

            var v = raw.Trim();
            return allowed.Contains(v, StringComparer.InvariantCultureIgnoreCase) ? v : "";
        }

        /// <summary>
        /// Blank input or text failing the comma-separated email pattern leaves fallback in place,
        /// so a bad entry keeps the previous value.
        /// </summary>
        private static string ParseSelectEmail(string raw, string fallback)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return fallback;

            var v = raw.Trim();
            return commaSeparatedEmailsRegex.IsMatch(v) ? v : fallback;
        }

        private static string ParseTrimmedString(string raw)
        {
            return string.IsNullOrWhiteSpace(raw) ? "" : raw.Trim();
        }

        #endregion

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> TestConnection()
        {
            try
            {
                // Tests against the store scope currently chosen in the admin panel.
                var storeId = await _storeContext.GetActiveStoreScopeConfigurationAsync();
                var result = await _reviewsIoHelper.TestConnectionAsync(storeId);

                // Missing credentials are checked first, so a result with no credentials never
                // reports success or failure.
                if (result.NoCredentials)
                {
                    var msg = await _localizationService.GetResourceAsync(
                        $"{resourcePrefix}Settings.TestConnection.NoCredentials");
                    ShowWarningNotification(msg);
                }
                else if (result.Success)
                {
                    var msg = await _localizationService.GetResourceAsync(
                        $"{resourcePrefix}Settings.TestConnection.Success");
                    // The success resource takes four placeholders in this order: company review
                    // count, company average rating, product review count, then the message.
                    ShowSuccessNotification(string.Format(msg, result.CompanyTotalReviews,
                        result.CompanyAverageRating, result.ProductTotalReviews, result.Message));
                }
                else
                {
                    var msg = await _localizationService.GetResourceAsync(
                        $"{resourcePrefix}Settings.TestConnection.Failed");
                    ShowErrorNotification(string.Format(msg, result.Message));
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes an error notification and the action still redirects back
                // to the settings page.
                ShowErrorNotification(ex.Message);
            }

            return RedirectToSettings();
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public IActionResult ClearLogFile()
        {
            _zendatraLogger.ClearLogFile();
            return RedirectToSettings();
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> GetLogFile()
        {
            // A null result means there is nothing to download, so the page is shown again instead
            // of a file.
            var content = await _zendatraLogger.ReadAllBytesAsync();
            if (content == null)
                return RedirectToSettings();

            // The download name is the log file's own name taken from its path.
            return File(content, MimeTypes.TextPlain, _fileProvider.GetFileName(_zendatraLogger.GetLogFilePath()));
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> ExtendTrial()
        {
            // On failure, debug text (only when enabled) and each stored error are shown as
            // separate notifications.
            if (!await _testDataPlugin.RenewTrialPeriodAsync())
            {
                await DebugInfo(_testDataPlugin.GetDebug());

                if (_testDataPlugin.HasErrors())
                    foreach (var item in _testDataPlugin.GetErrors())
                        ShowErrorNotification(item);
            }
            else
            {
                ShowSuccessNotification("Trial period successfully Renewed.");
            }

            return RedirectToSettings();
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> UploadAllOrders(ConfigureModel model)
        {
            try
            {
                // The From and To dates come in as the admin's local dates and are converted to
                // UTC using the current time zone.
                var timeZone = await _dateTimeHelper.GetCurrentTimeZoneAsync();
                var createdFromUtc = model.UploadOrdersCreatedFrom == null
                    ? (DateTime?)null
                    : _dateTimeHelper.ConvertToUtcTime(model.UploadOrdersCreatedFrom.Value, timeZone);
                // One day is added after conversion, moving the To bound from the start of the
                // chosen day to the start of the next day.
                var createdToUtc = model.UploadOrdersCreatedTo == null
                    ? (DateTime?)null
                    : _dateTimeHelper.ConvertToUtcTime(model.UploadOrdersCreatedTo.Value, timeZone).AddDays(1);

                var uploadResult = await _reviewsIoHelper.BulkUploadOrdersAsync(
                    createdFromUtc,
                    createdToUtc,
                    model.UploadOrdersIncludeAlreadySent);

                // When more orders are found than the per-upload maximum, only a warning with the
                // limit and the found count is shown and ShowBulkUploadResultAsync is not called.
                if (uploadResult.Found > ReviewsIoDefaults.MaxOrdersPerBulkUpload)
                {
                    var warningMessage = string.Format(
                        await _localizationService.GetResourceAsync(
                            $"{resourcePrefix}Settings.UploadAllOrders.ConfirmLargeBatch"),
                        ReviewsIoDefaults.MaxOrdersPerBulkUpload,
                        uploadResult.Found);
                    ShowWarningNotification(warningMessage);
                }
                else
                {
                    await ShowBulkUploadResultAsync(uploadResult, $"{resourcePrefix}Settings.UploadAllOrders.");
                }
            }
            catch (Exception ex)
            {
                ShowErrorNotification(ex.Message);
            }

            return RedirectToSettings();
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Orders.ORDERS_CREATE_EDIT_DELETE)]
        public async Task<IActionResult> UploadOrder(int orderId = 0, bool force = false)
        {
            // Each early check returns a JSON failure without queueing any notification.
            if (orderId == 0)
                return Json(new { success = false, message = "OrderId is 0" });

            // Requests made while a vendor is the current user are refused.
            if (await _workContext.GetCurrentVendorAsync() != null)
                return Json(new { success = false, message = "Cannot process an vendor" });

            var order = await _orderService.GetOrderByIdAsync(orderId);
            // Orders flagged as deleted count as not found.
            if (order == null || order.Deleted)
                return Json(new { success = false, message = $"Order {orderId} does not exists" });

            // Settings are loaded for the order's own store, not the store scope chosen in the
            // admin panel, so the setup check matches the store the order belongs to.
            var reviewSettings = await _settingService.LoadSettingAsync<ReviewsIoSettings>(order.StoreId);
            var setupProblem = _reviewsIoHelper.GetInvitationSetupProblem(reviewSettings);
            if (setupProblem != null)
                return Json(new { success = false, message = "Cannot send: " + setupProblem + "." });

            try
            {
                var outcome = await _reviewsIoHelper.SendInvitationAsync(order, force);
                string message;

                // A success in test mode is shown as a warning so it is not mistaken for a real
                // send; the JSON still reports success.
                if (outcome.IsSuccess && outcome.TestMode)
                {
                    message = await _localizationService.GetResourceAsync(
                        $"{resourcePrefix}Submit.UploadOrder.Success.TestMode");
                    ShowWarningNotification(message);
                }
                else if (outcome.IsSuccess)
                {
                    message = await _localizationService.GetResourceAsync(
                        $"{resourcePrefix}Submit.UploadOrder.Success");
                    ShowSuccessNotification(message);
                }
                else if (outcome.IsSkipped)
                {
                    // Skipped and failed outcomes both insert the helper's message into their
                    // resource text, but only a failure is shown as an error.
                    var txt = await _localizationService.GetResourceAsync(
                        $"{resourcePrefix}Submit.UploadOrder.Skipped");
                    message = string.Format(txt, outcome.Message);
                    ShowWarningNotification(message);
                }
                else
                {
                    var txt = await _localizationService.GetResourceAsync(
                        $"{resourcePrefix}Submit.UploadOrder.Failed");
                    message = string.Format(txt, outcome.Message);
                    ShowErrorNotification(message);
                }

                // The same text goes both to the queued notification and to the JSON response.
                return Json(new { success = outcome.IsSuccess, message });
            }
            catch (Exception ex)
            {
                // Exceptions are logged with the order id and returned as JSON rather than
                // rethrown, and no notification is queued in this case.
                await _logger.ErrorAsync($"Failed to upload order {orderId} to Reviews.io: {ex.Message}", ex);
                return Json(new { success = false, message = ex.Message });
            }
        }
    }
}
