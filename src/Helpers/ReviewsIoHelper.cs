/*
 * Sends Reviews.io review invitations for nopCommerce orders and reads ratings and statistics back
 * from the service. An invitation goes either as JSON posted to the Reviews.io invitation API or
 * as a queued BCC email whose body holds name, order id, email and SKU lines.
 * ProcessOrderEventAsync (for order events) and BulkUploadOrdersAsync (for date ranges) both go
 * through SendInvitationAsync, which checks per-store settings, the license, prior-send state and
 * the customer email, builds products with BuildInvitationProductsAsync, then picks the API or
 * SMTP path. Outcomes are saved on the order as generic attributes and hidden order notes, and
 * GetInvitationStateAsync reads those attributes back to block repeat sends unless forced.
 * GetProductSkuListAsync builds the SKU list that GetProductRatingsAsync looks up, with successful
 * and failed responses cached under separate keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.ReviewsIo.Api;
using MelveVo.Plugin.Misc.ReviewsIo.Domain;
using MelveVo.Plugin.Misc.ReviewsIo.Extensions;
using MelveVo.Plugin.Misc.ReviewsIo.Logger;
using MelveVo.Plugin.Misc.ReviewsIo.Services;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Seo;
using Nop.Services.Stores;
using Newtonsoft.Json;
using Nop.Core.Domain.Media;

namespace MelveVo.Plugin.Misc.ReviewsIo.Helpers
{
    /// <summary>
    /// All fields are readonly and set once in the constructor, so per-order state lives in generic
    /// attributes and order notes, and per-store state lives in settings and the static cache.
    /// Every method other than the debug switch reloads settings for the store it is working on.
    /// </summary>
    public class ReviewsIoHelper : IReviewsIoHelper
    {
        private readonly IOrderService _orderService;
        private readonly IProductService _productService;
        private readonly IProductAttributeService _productAttributeService;
        private readonly ICategoryService _categoryService;
        private readonly IManufacturerService _manufacturerService;
        private readonly IPictureService _pictureService;
        private readonly IUrlRecordService _urlRecordService;
        private readonly IAddressService _addressService;
        private readonly ICountryService _countryService;
        private readonly ICustomerService _customerService;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly ISettingService _settingService;
        private readonly IStoreService _storeService;
        private readonly IStoreContext _storeContext;
        private readonly IWebHelper _webHelper;
        private readonly ILocalizationService _localizationService;
        private readonly Nop.Core.Caching.IStaticCacheManager _cacheManager;
        private readonly Nop.Services.Logging.ILogger _nopLogger;
        private readonly IQueuedEmailService _queuedEmailService;
        private readonly IEmailAccountService _emailAccountService;
        /// <summary>
        /// Every response from this client is passed through ReviewsIoErrorParser.TryGetError, and
        /// a null result from that parser is treated as success throughout the class.
        /// </summary>
        private readonly ReviewsIoHttpClient _httpClient;
        /// <summary>
        /// Consulted only in SendInvitationAsync, after the setup check, for the license status and
        /// for the message written to the order when the license has expired.
        /// </summary>
        private readonly TestDataPlugin _testData;
        /// <summary>
        /// Written to only through WriteDebugMessageAsync, so everything it receives depends on the
        /// debug switch.
        /// </summary>
        private readonly ZENDATRALogger _zendatraLogger;
        /// <summary>
        /// Copied once from the injected settings instance, so unlike the settings that
        /// GetSettingsAsync loads per store, the debug switch does not vary by store during this
        /// instance's lifetime.
        /// </summary>
        private readonly bool _showDebugInfo;

        public ReviewsIoHelper(IOrderService orderService,
            IProductService productService,
            IProductAttributeService productAttributeService,
            ICategoryService categoryService,
            IManufacturerService manufacturerService,
            IPictureService pictureService,
            IUrlRecordService urlRecordService,
            IAddressService addressService,
            ICountryService countryService,
            ICustomerService customerService,
            IGenericAttributeService genericAttributeService,
            ISettingService settingService,
            IStoreService storeService,
            IStoreContext storeContext,
            IWebHelper webHelper,
            ILocalizationService localizationService,
            IStaticCacheManager cacheManager,
            Nop.Services.Logging.ILogger nopLogger,
            IQueuedEmailService queuedEmailService,
            IEmailAccountService emailAccountService,
            ReviewsIoHttpClient httpClient,
            ReviewsIoSettings pluginSettings,
            TestDataPlugin testData,
            ZENDATRALogger zendatraLogger)
        {
            _orderService = orderService;
            _productService = productService;
            _productAttributeService = productAttributeService;
            _categoryService = categoryService;
            _manufacturerService = manufacturerService;
            _pictureService = pictureService;
            _urlRecordService = urlRecordService;
            _addressService = addressService;
            _countryService = countryService;
            _customerService = customerService;
            _genericAttributeService = genericAttributeService;
            _settingService = settingService;
            _storeService = storeService;
            _storeContext = storeContext;
            _webHelper = webHelper;
            _localizationService = localizationService;
            _cacheManager = cacheManager;
            _nopLogger = nopLogger;
            _queuedEmailService = queuedEmailService;
            _emailAccountService = emailAccountService;
            _httpClient = httpClient;
            _testData = testData;
            _showDebugInfo = pluginSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
        }

        /// <summary>
        /// Debug messages can include full request JSON, customer emails and email bodies. They are
        /// dropped without any side effect unless the debug switch was on at construction.
        /// </summary>
        private async Task WriteDebugMessageAsync(string message)
        {
            if (!_showDebugInfo)
                return;

            await _zendatraLogger.LogMessageAsync(message);
        }

        /// <summary>
        /// When the id does not resolve to a store, for example an order store id of 0 or a removed
        /// store, the current store from the store context is used instead.
        /// </summary>
        private async Task<Store> GetStoreAsync(int storeId)
        {
            return await _storeService.GetStoreByIdAsync(storeId) ?? await _storeContext.GetCurrentStoreAsync();
        }

        /// <summary>
        /// Loads settings with the resolved store's id rather than the raw argument, so an unknown
        /// id yields the settings of the current store.
        /// </summary>
        private async Task<ReviewsIoSettings> GetSettingsAsync(int storeId)
        {
            var store = await GetStoreAsync(storeId);

            return await _settingService.LoadSettingAsync<ReviewsIoSettings>(store.Id);
        }

        private string GetStoreLocation(Store store)
        {
            var storeLocation = (store?.Url ?? "").Trim();

            if (string.IsNullOrWhiteSpace(storeLocation))
                storeLocation = _webHelper.GetStoreLocation();

            if (store is { SslEnabled: true } && storeLocation.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                storeLocation = "https://" + storeLocation["http://".Length..];

            return storeLocation.TrimEnd('/') + "/";
        }

        /// <summary>
        /// Notes are hidden from the customer. An insert failure is logged instead of propagating,
        /// so a note problem does not abort the invitation flow or replace its outcome.
        /// </summary>
        private async Task WriteOrderNoteAsync(Order order, string note)
        {
            try
            {
                await _orderService.InsertOrderNoteAsync(new OrderNote
                {
                    OrderId = order.Id,
                    Note = note,
                    DisplayToCustomer = false,
                    CreatedOnUtc = DateTime.UtcNow
                });
            }
            catch (Exception ex)
            {
                await _nopLogger.ErrorAsync($"Reviews.io: failed to add order note for order {order.Id}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// The result including the three-dot suffix fits maxLength. For example, a 10-character
        /// value with maxLength 8 becomes its first 5 characters plus "...". Null, empty and short
        /// values come back unchanged.
        /// </summary>
        private static string Truncate(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
                return value;

            return value[..(maxLength - 3)] + "...";
        }

        /// <summary>
        /// Whitespace-only values become null. Because SerializeRequest ignores nulls, such values
        /// are left out of the JSON rather than sent as blanks.
        /// </summary>
        private static string NullIfEmpty(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Resolves the identifier sent to Reviews.io as the sku for the configured ProductKey.
        /// When that key is blank and FallbackToProductId is set, the product id in invariant
        /// culture is used. Otherwise the blank key is returned: BuildInvitationProductsAsync then
        /// warns and skips the product, and AddKey in GetProductSkuListAsync drops it.
        /// </summary>
        private static string GetProductUploadKey(Product product, ReviewsIoSettings settings)
        {
            var key = product.GetProductKey(settings.ProductKey);

            if (string.IsNullOrWhiteSpace(key) && settings.FallbackToProductId)
                key = product.Id.ToString(CultureInfo.InvariantCulture);

            return key;
        }

        /// <summary>
        /// Returns an uppercase hex digest from Convert.ToHexString. It is used only to turn
        /// variable-length cache key parts into a fixed-length suffix. Null hashes the same as an
        /// empty string.
        /// </summary>
        private static string Sha1(string value)
        {
            var bytes = System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(value ?? ""));
            return Convert.ToHexString(bytes);
        }

        /// <summary>
        /// Indented output keeps debug logs and test-mode order notes readable. Null properties,
        /// such as an unset DateSend or CountryCode, are left out of the payload.
        /// </summary>
        private static string SerializeRequest(object request)
        {
            return JsonConvert.SerializeObject(request, new JsonSerializerSettings
            {
                Formatting = Newtonsoft.Json.Formatting.Indented,
                NullValueHandling = NullValueHandling.Ignore
            });
        }

        /// <summary>
        /// Being enabled takes more than the Enabled flag: the credentials needed by the chosen
        /// invitation method must also be present.
        /// </summary>
        public bool IsPluginEnabled(ReviewsIoSettings settings)
        {
            return GetInvitationSetupProblem(settings) == null;
        }

        /// <summary>
        /// Returns a human-readable reason why invitations cannot be sent, or null when configuration is complete.
        /// </summary>
        public string GetInvitationSetupProblem(ReviewsIoSettings settings)
        {
            // A null settings object is reported the same way as a disabled plugin.
            if (settings == null || !settings.Enabled)
                return "Reviews.io plugin is disabled.";

            // The BCC method needs only a non-blank BCC address here; Store ID and API key are not
            // required for it. Whether the address is valid is checked later, in
            // SendSmtpInvitationAsync and TestConnectionAsync.
            if (settings.InvitationMethod == InvitationMethod.BccEmail)
            {
                if (!string.IsNullOrWhiteSpace(settings.BccEmail))
                    return null;

                return "BCC email/merchant account is missing in plugin settings.";
            }

            // Every method other than BCC needs both Store ID and API key.
            if (string.IsNullOrWhiteSpace(settings.StoreId) || string.IsNullOrWhiteSpace(settings.ApiKey))
                return "Store ID or API key is missing in plugin settings.";

            return null;
        }

        /// <summary>
        /// Reads back the three attributes written by MarkInvitationSentAsync and
        /// MarkInvitationErrorAsync. An error updates only the result text, so Sent stays false
        /// after a failed first attempt and a later send is not blocked. A null order gives (false,
        /// null, null).
        /// </summary>
        public virtual async Task<(bool Sent, DateTime? OnUtc, string LastResult)> GetInvitationStateAsync(Order order)
        {
            if (order == null)
                return (false, null, null);

            var sent = await _genericAttributeService.GetAttributeAsync<bool>(order, ReviewsIoDefaults.InvitationSentAttribute);
            var sentOnRaw = await _genericAttributeService.GetAttributeAsync<string>(order, ReviewsIoDefaults.InvitationSentOnUtcAttribute);
            var lastResult = await _genericAttributeService.GetAttributeAsync<string>(order, ReviewsIoDefaults.InvitationResultAttribute);

            DateTime? sentOnUtc = null;

            // The timestamp is stored as round-trip "O" text. RoundtripKind keeps a trailing Z as
            // UTC, a value with an offset is converted from local time, and an unspecified value
            // is only relabelled as UTC. Text that does not parse gives a null date while Sent may
            // still be true.
            if (!string.IsNullOrWhiteSpace(sentOnRaw) &&
                DateTime.TryParse(sentOnRaw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
            {
                var utc = parsed.Kind == DateTimeKind.Local ? parsed.ToUniversalTime() : parsed;
                sentOnUtc = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
            }

            return (sent, sentOnUtc, lastResult);
        }

        /// <summary>
        /// Entry point for order events. Every exception, including a failure while logging it, is
        /// swallowed here, so an invitation problem does not reach the event publisher. The outcome
        /// is only written to debug output.
        /// </summary>
        public virtual async Task ProcessOrderEventAsync(Order order, InvitationTrigger trigger)
        {
            try
            {
                // Each guard below returns without any note or log, so an event that does not
                // match the configuration leaves no trace on the order.
                if (order == null || order.Deleted)
                    return;

                var settings = await GetSettingsAsync(order.StoreId);

                if (!IsPluginEnabled(settings))
                    return;

                // Only automatic upload mode reacts to events; in any other mode this handler
                // ignores them.
                if (settings.UploadOrderMode != UploadOrderMode.Automatically)
                    return;

                // The configured trigger must match the event that fired, so for each store only
                // one kind of order event leads to a send.
                if (settings.InvitationTrigger != trigger)
                    return;

                // An OrderPaid event is acted on only when the payment status is actually Paid at
                // the time the event is handled.
                if (trigger == InvitationTrigger.OrderPaid && order.PaymentStatus != PaymentStatus.Paid)
                    return;

                await WriteDebugMessageAsync(
                    $"Reviews.io: order {order.Id}, trigger {trigger}");

                var outcome = await SendInvitationAsync(order);

                await WriteDebugMessageAsync(
                    $"Reviews.io: order {order.Id}, result {outcome.Status} - {outcome.Message}");
            }
            catch (Exception ex)
            {
                try
                {
                    await _nopLogger.ErrorAsync($"Reviews.io: invitation processing failed for trigger {trigger} and order {order?.Id}: {ex.Message}", ex);
                }
                catch
                {
                    // Ignore logging failures.
                }
            }
        }

        /// <summary>
        /// Central send routine. Expected problems come back as a Skipped or Error outcome rather
        /// than being thrown. force bypasses only the already-sent check; setup, license, email and
        /// product checks still apply.
        /// </summary>
        public virtual async Task<ReviewsIoInvitationOutcome> SendInvitationAsync(Order order, bool force = false)
        {
            if (order == null)
                return ReviewsIoInvitationOutcome.Skipped("Order not found.");

            await WriteDebugMessageAsync(
                $"Reviews.io: invitation requested for order {order.Id}, store {order.StoreId}, force={force}");

            // Settings are per store, so orders from different stores can use different invitation
            // methods, credentials and test modes.
            var settings = await GetSettingsAsync(order.StoreId);
            var setupProblem = GetInvitationSetupProblem(settings);

            if (setupProblem != null)
                return ReviewsIoInvitationOutcome.Skipped($"{setupProblem} Store: {order.StoreId}.");

            LicenseStatus licenseStatus;

            // A failure in the license lookup is logged and returned as Skipped. Unlike an expired
            // license, it adds no note to the order.
            try
            {
                licenseStatus = await _testData.GetLicenseStatusAsync();
            }
            catch (Exception ex)
            {
                try
                {
                    await _nopLogger.ErrorAsync(ex.Message, ex);
                }
                catch
                {
                    // Ignore logging failures.
                }

                return ReviewsIoInvitationOutcome.Skipped("Reviews.io license error: " + ex.Message);
            }

            // Only Expired and TrialExpired stop the send, and either one leaves a note on the
            // order. Any other status continues.
            if (licenseStatus == LicenseStatus.Expired || licenseStatus == LicenseStatus.TrialExpired)
            {
                var licenseMessage = await _testData.GetMessageAboutLicenceAsync();

                if (string.IsNullOrWhiteSpace(licenseMessage))
                    licenseMessage = "Reviews.io license is missing or expired.";

                await WriteOrderNoteAsync(order, "Reviews.io: " + licenseMessage);

                return ReviewsIoInvitationOutcome.Skipped(licenseMessage);
            }

            // Without force, an order whose Sent attribute is true is skipped. The stored time
            // appears in the "u" universal sortable format, or as "earlier" when it could not be
            // parsed.
            if (!force)
            {
                var (alreadySent, sentOnUtc, _) = await GetInvitationStateAsync(order);

                if (alreadySent)
                {
                    var sentOnText = sentOnUtc.HasValue
                        ? sentOnUtc.Value.ToString("u", CultureInfo.InvariantCulture) + "."
                        : "earlier";

                    return ReviewsIoInvitationOutcome.Skipped("Invitation already sent, " + sentOnText);
                }
            }

            // The billing address email is used if it is valid; otherwise the customer account
            // email is tried. An order with neither valid gets a note and is skipped.
            var billingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
            var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);
            var email = (billingAddress?.Email ?? "").Trim();

            if (string.IsNullOrEmpty(email) || !CommonHelper.IsValidEmail(email))
                email = (customer?.Email ?? "").Trim();

            if (string.IsNullOrEmpty(email) || !CommonHelper.IsValidEmail(email))
            {
                await WriteOrderNoteAsync(order, "Reviews.io: Invitation has not been sent, customer's email is missing.");

                return ReviewsIoInvitationOutcome.Skipped("Customer email is missing.");
            }

            // The name falls back in turn from the billing first and last names, to the customer's
            // full name, to the part of the email before the at sign. For example, a blank billing
            // name and no customer name for "jdoe@host" gives "jdoe".
            var name = (billingAddress?.FirstName + " " + billingAddress?.LastName).Trim();

            if (string.IsNullOrWhiteSpace(name) && customer != null)
                name = (await _customerService.GetCustomerFullNameAsync(customer) ?? "").Trim();

            if (string.IsNullOrWhiteSpace(name))
                name = email.Split('@')[0];

            string countryCode = null;
            // A country code is sent only when the billing address has a positive CountryId and
            // that country has a non-blank two-letter ISO code. Otherwise it stays null and is
            // left out of the JSON.
            if (billingAddress?.CountryId is > 0)
            {
                var country = await _countryService.GetCountryByIdAsync(billingAddress.CountryId.Value);
                countryCode = NullIfEmpty(country?.TwoLetterIsoCode);
            }

            var store = await GetStoreAsync(order.StoreId);
            var storeLocation = GetStoreLocation(store);

            // Products skipped because they have no key are collected here. They surface only in
            // debug output, or in the skip reason when no product could be prepared.
            var productWarnings = new List<string>();
            var products = await BuildInvitationProductsAsync(order, settings, storeLocation, productWarnings);

            if (productWarnings.Any())
            {
                await WriteDebugMessageAsync(
                    $"Reviews.io: product preparation warnings for order {order.Id}: " + string.Join("; ", productWarnings));
            }

            // An empty product list stops only the API method. The BCC method still sends, with no
            // sku lines in the body.
            if (!products.Any() && settings.InvitationMethod == InvitationMethod.Api)
            {
                var reason = productWarnings.Any()
                    ? $"No products could be prepared for product key {settings.ProductKey}: {string.Join("; ", productWarnings)}."
                    : "The order has no products to send.";

                var note = $"Reviews.io: product invitation was not sent – {reason}";
                await WriteOrderNoteAsync(order, note);

                // The skip message is held to the same length limit that applies to stored result
                // attributes.
                return ReviewsIoInvitationOutcome.Skipped(Truncate(reason, ReviewsIoDefaults.InvitationResultMaxLength));
            }

            // A trimmed CustomOrderNumber takes precedence over the numeric order id as the order
            // reference sent to Reviews.io.
            var orderNumber = !string.IsNullOrWhiteSpace(order.CustomOrderNumber)
                ? order.CustomOrderNumber.Trim()
                : order.Id.ToString(CultureInfo.InvariantCulture);

            if (settings.InvitationMethod == InvitationMethod.BccEmail)
                return await SendSmtpInvitationAsync(order, settings, store, name, email, orderNumber, products);

            // The delay is clamped into the range 0 to MaxInvitationDelayDays. A delay of 0 leaves
            // DateSend null, so it is omitted from the JSON. A positive delay gives a UTC send
            // date that many days ahead, formatted with DateSendFormat.
            var delayDays = Math.Clamp(settings.InvitationDelayDays, 0, ReviewsIoDefaults.MaxInvitationDelayDays);
            var request = new ReviewsIoInvitationRequest
            {
                Name = name,
                Email = email,
                OrderId = orderNumber,
                Source = "nopCommerce",
                CountryCode = countryCode,
                TemplateId = NullIfEmpty(settings.TemplateId),
                DateSend = delayDays > 0
                    ? DateTime.UtcNow.AddDays(delayDays).ToString(ReviewsIoDefaults.DateSendFormat, CultureInfo.InvariantCulture)
                    : null,
                Products = products
            };

            var json = SerializeRequest(request);
            // This endpoint list feeds only the debug text, the test-mode note and the empty
            // check. The posting below re-reads the same settings to decide which calls to make.
            var endpoints = new List<string>();

            if (!settings.UseLegacyInvitationEndpoints)
            {
                endpoints.Add(ReviewsIoDefaults.InvitationPath);
            }
            else
            {
                // In legacy mode the targets can be the company endpoint, the product endpoint,
                // both, or neither, depending on the two legacy flags.
                if (settings.LegacySendCompanyInvitation)
                    endpoints.Add(ReviewsIoDefaults.LegacyCompanyInvitationPath);

                if (settings.LegacySendProductInvitation)
                    endpoints.Add(ReviewsIoDefaults.LegacyProductInvitationPath);
            }

            // In legacy mode with both legacy flags off there is nothing to post to. This is
            // recorded as an order note and a Skipped outcome.
            if (!endpoints.Any())
            {
                await WriteOrderNoteAsync(order, "Reviews.io: no invitation endpoints are enabled in settings.");

                return ReviewsIoInvitationOutcome.Skipped("No invitation endpoints are enabled in settings.");
            }

            var endpointText = string.Join(", ", endpoints);

            await WriteDebugMessageAsync(
                $"Reviews.io: order {order.Id}, endpoints {endpointText}, test mode {settings.TestMode}." +
                Environment.NewLine + json);

            // Test mode writes the would-be payload to an order note and reports Success with the
            // test flag set. It does not set the sent attributes, so a later real send is not
            // blocked.
            if (settings.TestMode)
            {
                await WriteOrderNoteAsync(order, $"Reviews.io: test mode enabled, invitation was not sent to API.{Environment.NewLine}Would be sent to {endpointText}.{Environment.NewLine}{json}");

                return ReviewsIoInvitationOutcome.Success(products.Count, "Test mode - not transmitted.", true);
            }

            string apiError;

            // The current endpoint receives the full request, including products, country code and
            // send date.
            if (!settings.UseLegacyInvitationEndpoints)
            {
                apiError = ReviewsIoErrorParser.TryGetError(await _httpClient.PostJsonAsync(settings, ReviewsIoDefaults.InvitationPath, json));
            }
            else
            {
                var errors = new List<string>();

                // The merchant invitation carries only name, email, order id and template id,
                // without products, source, country or send date. Its error is prefixed so that
                // the two legacy results can be told apart in the joined message.
                if (settings.LegacySendCompanyInvitation)
                {
                    var companyJson = SerializeRequest(new ReviewsIoMerchantInvitationRequest
                    {
                        Name = request.Name,
                        Email = request.Email,
                        OrderId = request.OrderId,
                        TemplateId = request.TemplateId
                    });

                    var companyResult = ReviewsIoErrorParser.TryGetError(await _httpClient.PostJsonAsync(settings, ReviewsIoDefaults.LegacyCompanyInvitationPath, companyJson));

                    if (companyResult != null)
                        errors.Add("Merchant-reviews: " + companyResult);
                }

                // Both legacy calls are attempted independently; a failure on one does not stop
                // the other. Their errors are joined with "; ".
                if (settings.LegacySendProductInvitation)
                {
                    var productResult = ReviewsIoErrorParser.TryGetError(await _httpClient.PostJsonAsync(settings, ReviewsIoDefaults.LegacyProductInvitationPath, json));

                    if (productResult != null)
                        errors.Add("Product-reviews: " + productResult);
                }

                apiError = errors.Any() ? string.Join("; ", errors) : null;
            }

            // Any error, even when one legacy call succeeded, records the whole attempt as an
            // error and does not set the Sent flag.
            if (apiError == null)
            {
                var note = $"Sent {products.Count} product(s) via {endpointText}.";

                if (request.DateSend != null)
                    note += $" Date send: {request.DateSend}.";

                return await MarkInvitationSentAsync(order, products.Count, $"Invitation sent with {products.Count} product(s) to {endpointText}", note);
            }

            return await MarkInvitationErrorAsync(order, products.Count, apiError);
        }

        /// <summary>
        /// Sends invitations for paid orders in Pending, Processing or Complete status within an
        /// optional creation-date range, passing includeAlreadySent as force. It returns counts of
        /// uploaded, skipped and failed orders with capped message lists, and writes the same
        /// summary to the system log on every exit path.
        /// </summary>
        public virtual async Task<ReviewsIoBulkUploadResult> BulkUploadOrdersAsync(DateTime? createdFromUtc, DateTime? createdToUtc, bool includeAlreadySent)
        {
            var uploadResult = new ReviewsIoBulkUploadResult();

            await WriteDebugMessageAsync(
                $"Bulk upload: search {createdFromUtc} - {createdToUtc}, includeAlreadySent={includeAlreadySent}");

            // Only one page of at most MaxOrdersPerBulkUpload orders is fetched. TotalCount shows
            // whether the range holds more than that.
            var orders = await _orderService.SearchOrdersAsync(
                createdFromUtc: createdFromUtc,
                createdToUtc: createdToUtc,
                osIds: new List<int> { (int)OrderStatus.Pending, (int)OrderStatus.Processing, (int)OrderStatus.Complete },
                psIds: new List<int> { (int)PaymentStatus.Paid },
                pageSize: ReviewsIoDefaults.MaxOrdersPerBulkUpload);

            // When the range holds more orders than the limit, nothing is sent at all rather than
            // a partial batch. Found still reports the full count so that the user can split the
            // period.
            if (orders.TotalCount > ReviewsIoDefaults.MaxOrdersPerBulkUpload)
            {
                await WriteDebugMessageAsync(
                    $"Bulk upload: found {orders.TotalCount} paid orders in the selected period, more than the limit of {ReviewsIoDefaults.MaxOrdersPerBulkUpload}. Split the period into smaller parts.");

                uploadResult.Found = orders.TotalCount;
                uploadResult.Warnings.Add($"{orders.TotalCount} orders found, but the plugin limit is {ReviewsIoDefaults.MaxOrdersPerBulkUpload} per upload. Nothing was uploaded; split the period into smaller parts.");
                await LogBulkUploadResultAsync(uploadResult);

                return uploadResult;
            }

            if (!orders.Any())
            {
                await WriteDebugMessageAsync("Bulk upload: no paid orders found in the selected period.");
                uploadResult.Warnings.Add("No paid orders found in the selected period.");
                await LogBulkUploadResultAsync(uploadResult);

                return uploadResult;
            }

            uploadResult.Found = orders.Count;

            // Orders are grouped by store so that settings are loaded and validated once per store
            // before sending, although SendInvitationAsync loads them again for each order.
            foreach (var storeGroup in orders.GroupBy(o => o.StoreId))
            {
                var storeId = storeGroup.Key;
                var settings = await GetSettingsAsync(storeId);
                var setupProblem = GetInvitationSetupProblem(settings);

                // A store with a setup problem skips all of its orders and adds a single
                // aggregated warning instead of one per order.
                if (setupProblem != null)
                {
                    await WriteDebugMessageAsync(
                        $"Bulk upload: store {storeId}, setup problem: {setupProblem}, skipping its orders.");

                    uploadResult.Skipped += storeGroup.Count();
                    uploadResult.Warnings.Add($"Store {storeId}: {storeGroup.Count()} order(s) skipped - {setupProblem}.");
                    continue;
                }

                if (settings.TestMode)
                    uploadResult.Warnings.Add($"Store {storeId}: test mode is enabled, invitations are not transmitted to the API.");

                // Orders are sent one at a time. An exception from one order becomes an Error
                // outcome with zero products, and the loop continues with the next order.
                foreach (var order in storeGroup)
                {
                    ReviewsIoInvitationOutcome outcome;

                    try
                    {
                        outcome = await SendInvitationAsync(order, includeAlreadySent);
                    }
                    catch (Exception ex)
                    {
                        outcome = ReviewsIoInvitationOutcome.Error(ex.Message, 0);

                        try
                        {
                            await _nopLogger.ErrorAsync($"Reviews.io: bulk upload failed for order {order.Id}: {ex.Message}", ex);
                        }
                        catch
                        {
                            // Ignore logging failures.
                        }
                    }

                    await WriteDebugMessageAsync(
                        $"Bulk upload: store {storeId}, order {order.Id}, result {outcome.Status} - {outcome.Message}");

                    // Per-order messages stop being added once a list reaches
                    // MaxCollectedMessages, while the counts stay exact. Store-level warnings
                    // added earlier count toward the warning cap but are not limited by it.
                    switch (outcome.Status)
                    {
                        case ReviewsIoInvitationStatus.Success:
                            uploadResult.Uploaded++;
                            break;
                        case ReviewsIoInvitationStatus.Skipped:
                            uploadResult.Skipped++;

                            if (uploadResult.Warnings.Count < ReviewsIoDefaults.MaxCollectedMessages)
                                uploadResult.Warnings.Add($"Store {storeId}, order {order.Id}: {outcome.Message}");

                            break;
                        // Any status other than Success or Skipped counts as failed.
                        default:
                            uploadResult.Failed++;

                            if (uploadResult.Errors.Count < ReviewsIoDefaults.MaxCollectedMessages)
                                uploadResult.Errors.Add($"Store {storeId}, order {order.Id}: {outcome.Message}");

                            break;
                    }
                }
            }

            await WriteDebugMessageAsync(
                $"Bulk upload summary: uploaded {uploadResult.Uploaded}, failed {uploadResult.Failed}, skipped {uploadResult.Skipped}");

            await LogBulkUploadResultAsync(uploadResult);

            return uploadResult;
        }

        /// <summary>
        /// Writes one system log entry whose level follows the worst content: Error if any errors
        /// were collected, otherwise Warning if any warnings were, otherwise Information. The short
        /// message carries only the uploaded and failed counts; found, skipped and every message go
        /// into the full text.
        /// </summary>
        private async Task LogBulkUploadResultAsync(
            ReviewsIoBulkUploadResult uploadResult,
            string foundLabel = "Paid orders found",
            string skippedLabel = "Skipped (already sent, no email or no products)")
        {
            var resultText =
                $"Reviews.io bulk upload: uploaded {uploadResult.Uploaded}, failed {uploadResult.Failed}.";

            var details = new StringBuilder();
            details.AppendLine($"{foundLabel}: {uploadResult.Found}");
            details.AppendLine($"Uploaded: {uploadResult.Uploaded}");
            details.AppendLine($"Failed: {uploadResult.Failed}");
            details.AppendLine($"{skippedLabel}: {uploadResult.Skipped}");

            foreach (var error in uploadResult.Errors)
                details.AppendLine($"Error: {error}");

            foreach (var warning in uploadResult.Warnings)
                details.AppendLine($"Note: {warning}");

            var level = uploadResult.Errors.Any() ? LogLevel.Error : uploadResult.Warnings.Any() ? LogLevel.Warning : LogLevel.Information;

            await _nopLogger.InsertLogAsync(level, resultText, details.ToString());
        }

        /// <summary>
        /// Records a failure in four places: an order note, the error log, the truncated result
        /// attribute and debug output. The Sent flag and timestamp are left as they were, so a
        /// later non-forced attempt is still allowed.
        /// </summary>
        private async Task<ReviewsIoInvitationOutcome> MarkInvitationErrorAsync(Order order, int productCount, string error)
        {
            var note = "Reviews.io: " + error;

            await WriteOrderNoteAsync(order, note);

            await _nopLogger.ErrorAsync($"Reviews.io: invitation error for order {order.Id}: {error}");

            await _genericAttributeService.SaveAttributeAsync(
                order,
                ReviewsIoDefaults.InvitationResultAttribute,
                Truncate(error, ReviewsIoDefaults.InvitationResultMaxLength));

            await WriteDebugMessageAsync($"Reviews.io: invitation error for order {order.Id}: {error}");

            return ReviewsIoInvitationOutcome.Error(error, productCount);
        }

        /// <summary>
        /// Sets Sent to true, stores the current UTC time in the round-trip "O" format that
        /// GetInvitationStateAsync parses, and saves the truncated result text. It then writes the
        /// fuller note and returns Success without the test flag.
        /// </summary>
        private async Task<ReviewsIoInvitationOutcome> MarkInvitationSentAsync(
            Order order,
            int productCount,
            string resultText,
            string note)
        {
            await _genericAttributeService.SaveAttributeAsync(
                order,
                ReviewsIoDefaults.InvitationSentAttribute,
                true);

            await _genericAttributeService.SaveAttributeAsync(
                order,
                ReviewsIoDefaults.InvitationSentOnUtcAttribute,
                DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));

            await _genericAttributeService.SaveAttributeAsync(
                order,
                ReviewsIoDefaults.InvitationResultAttribute,
                Truncate(resultText, ReviewsIoDefaults.InvitationResultMaxLength));

            await WriteOrderNoteAsync(order, note);

            await WriteDebugMessageAsync($"Reviews.io: invitation sent for order {order.Id}: {resultText}");

            return ReviewsIoInvitationOutcome.Success(productCount, resultText, false);
        }

        /// <summary>
        /// BCC path. It builds the plain key:value body, wraps it in minimal HTML and queues one
        /// high-priority email to the BCC address. A successful queue insert already counts as
        /// sent; the actual SMTP delivery happens later through the email queue.
        /// </summary>
        private async Task<ReviewsIoInvitationOutcome> SendSmtpInvitationAsync(
            Order order,
            ReviewsIoSettings settings,
            Store store,
            string name,
            string email,
            string orderNumber,
            IList<ReviewsIoInvitationProduct> products)
        {
            var bccEmail = (settings.BccEmail ?? "").Trim();

            // An invalid BCC address is returned as Skipped with an order note, not recorded as an
            // error, so the result attribute is not touched.
            if (!CommonHelper.IsValidEmail(bccEmail))
            {
                var reason = $"BCC email/merchant account is invalid: {bccEmail}.";
                await WriteOrderNoteAsync(order, $"Reviews.io: invitation has not been sent, {reason}");

                return ReviewsIoInvitationOutcome.Skipped(reason);
            }

            var body = BuildInvitationEmailBody(name, email, orderNumber, products, settings.TemplateId);
            var subject = $"{ReviewsIoDefaults.OrderCompletedEmailSubjectPrefix}{orderNumber}{ReviewsIoDefaults.OrderCompletedEmailSubjectSuffix}";

            await WriteDebugMessageAsync(
                $"Reviews.io: sending BCC SMTP invitation for order {order.Id} to {bccEmail}, test mode {settings.TestMode}." +
                Environment.NewLine + body);

            // Test mode mirrors the API path: it writes a note with the body and returns Success
            // with the test flag set, without setting any attributes.
            if (settings.TestMode)
            {
                await WriteOrderNoteAsync(order, $"Reviews.io: test mode – BCC SMTP invitation was not sent, would be copied to {bccEmail}.{Environment.NewLine}{body}");

                return ReviewsIoInvitationOutcome.Success(products.Count, "Test mode - not sent.", true);
            }

            string storeMailError = null;
            // A null store is looked up as store id 0 when choosing the sending email account.
            var emailAccount = await FindEmailAccountForInvitationAsync(store?.Id ?? 0);

            if (emailAccount == null)
            {
                storeMailError = "No email account is configured for this store (or for all stores) in Store → Email accounts, and SMTP is not configured in settings.";
            }
            else
            {
                var htmlBody = new StringBuilder();
                htmlBody.AppendLine("<html>");
                // The subject is HTML-encoded here. The body lines had their angle brackets and
                // line breaks removed by SanitizeEmailValue, leaving only the br tags added by
                // BuildInvitationEmailBody.
                htmlBody.AppendLine("<head><title>" + WebUtility.HtmlEncode(subject) + "</title></head>");
                htmlBody.AppendLine("<body><p>" + WebUtility.HtmlEncode(subject) + "</p>");
                htmlBody.Append(body);
                htmlBody.AppendLine("</body></html>");

                // A failure to insert into the queue becomes the error text for
                // MarkInvitationErrorAsync instead of propagating.
                try
                {
                    await _queuedEmailService.InsertQueuedEmailAsync(new QueuedEmail
                    {
                        Priority = QueuedEmailPriority.High,
                        From = emailAccount.Email,
                        FromName = emailAccount.DisplayName,
                        To = bccEmail,
                        ToName = ReviewsIoDefaults.MerchantReplyTo,
                        Subject = subject,
                        Body = htmlBody.ToString(),
                        CreatedOnUtc = DateTime.UtcNow,
                        EmailAccountId = emailAccount.Id
                    });
                }
                catch (Exception ex)
                {
                    storeMailError = ex.Message;
                }
            }

            if (storeMailError == null)
            {
                var productInfo = products.Any() ? $"{products.Count} product(s)" : "no products";
                var resultText = $"BCC sent to {bccEmail} with {productInfo}.";

                return await MarkInvitationSentAsync(
                    order,
                    products.Count,
                    resultText,
                    $"BCC invitation copy is queued to send to {bccEmail} with {productInfo}. Configure a merchant Reviews.io forwarding address on this BCC mailbox so Reviews.io can detect the order reference and send the delayed customer invitation.");
            }

            return await MarkInvitationErrorAsync(order, products.Count, storeMailError);
        }

        /// <summary>
        /// Checks the configuration in up to three steps: public stats, the authenticated
        /// invitation listing when an API key exists, and the BCC email setup. Each step adds one
        /// readable line, and the lines are joined with " | ". Unlike the send path, it loads
        /// settings for storeId directly, without falling back to the current store.
        /// </summary>
        public virtual async Task<ReviewsIoConnectionTestResult> TestConnectionAsync(int storeId)
        {
            var result = new ReviewsIoConnectionTestResult();
            var settings = await _settingService.LoadSettingAsync<ReviewsIoSettings>(storeId);

            await WriteDebugMessageAsync(
                $"Connection test: store {storeId}, region {settings.Region}");

            // Without a Store ID no request is made; NoCredentials tells the caller why the other
            // fields are empty.
            if (string.IsNullOrWhiteSpace(settings.StoreId))
            {
                result.NoCredentials = true;
                return result;
            }

            var hasApiKey = !string.IsNullOrWhiteSpace(settings.ApiKey);
            var steps = new List<string>();

            var statsResponse = await _httpClient.GetAsync(settings, ReviewsIoDefaults.StatsAllPath, false);
            var statsError = ReviewsIoErrorParser.TryGetError(statsResponse);

            // A stats body that fails to parse still counts as a passed step. Only the HTTP-level
            // error decides success here, and the parse problem is only noted in the step text.
            if (statsError == null)
            {
                try
                {
                    var stats = JsonConvert.DeserializeObject<ReviewsIoStatsResponse>(statsResponse.Body ?? "");
                    result.CompanyAverageRating = stats?.CompanyReviewStats?.AverageRating ?? "n/a";
                    result.CompanyTotalReviews = stats?.CompanyReviewStats?.TotalReviews ?? 0;
                    result.ProductTotalReviews = stats?.ProductReviewStats?.TotalReviews ?? 0;
                }
                catch (Exception ex)
                {
                    result.CompanyAverageRating = "n/a";
                    steps.Add($"stats parsing ({ex.Message.Shorten(100)})");
                }

                steps.Add($"{ReviewsIoDefaults.StatsAllPath} → OK ({statsResponse.StatusCode})");
            }
            else
            {
                steps.Add($"{ReviewsIoDefaults.StatsAllPath} → {statsError.Shorten(200)}");
            }

            string invitationsError = null;

            if (hasApiKey)
            {
                var invitationsResponse = await _httpClient.GetAsync(settings, ReviewsIoDefaults.ListProductInvitationsPath, true);
                invitationsError = ReviewsIoErrorParser.TryGetError(invitationsResponse);

                if (invitationsError == null)
                {
                    steps.Add($"{ReviewsIoDefaults.ListProductInvitationsPath} → OK ({invitationsResponse.StatusCode})");
                }
                else
                {
                    steps.Add($"{ReviewsIoDefaults.ListProductInvitationsPath} → {invitationsError.Shorten(200)}");
                }
            }

            // A missing BCC address is reported but not counted as a failure. An invalid address,
            // or no email account to send from, is counted as a failure.
            var invitationSetupError = false;

            if (settings.InvitationMethod == InvitationMethod.BccEmail)
            {
                var bccEmail = (settings.BccEmail ?? "").Trim();

                if (string.IsNullOrEmpty(bccEmail))
                {
                    steps.Add("invitation method BCC email → BCC email/merchant account is not configured");
                }
                else if (!CommonHelper.IsValidEmail(bccEmail))
                {
                    invitationSetupError = true;
                    steps.Add($"invitation method BCC email → BCC email/merchant account is invalid: {bccEmail}");
                }
                else if (await FindEmailAccountForInvitationAsync(storeId) == null)
                {
                    invitationSetupError = true;
                    steps.Add("invitation method BCC email → no email account found (Store → Email accounts or SMTP settings)");
                }
                else
                {
                    steps.Add($"invitation method BCC email → OK (SMTP queue {bccEmail})");
                }
            }
            else if (!hasApiKey)
            {
                steps.Add($"{ReviewsIoDefaults.ListProductInvitationsPath} → skipped (invitation API key not set)");
            }

            // Success requires the stats call, the invitation listing when it was attempted, and
            // the BCC setup check all to pass.
            result.Success = statsError == null && invitationsError == null && !invitationSetupError;
            result.Message = string.Join(" | ", steps);

            await WriteDebugMessageAsync($"Connection test: success={result.Success}; {result.Message}");

            return result;
        }

        /// <summary>
        /// Fetches product ratings from Reviews.io with caching. Failures are cached briefly and yield an empty list.
        /// </summary>
        public virtual async Task<IList<ReviewsIoProductRating>> GetProductRatingsAsync(int storeId, string skuList)
        {
            if (string.IsNullOrWhiteSpace(skuList))
                return new List<ReviewsIoProductRating>();

            var settings = await _settingService.LoadSettingAsync<ReviewsIoSettings>(storeId);

            if (string.IsNullOrWhiteSpace(settings.StoreId))
                return new List<ReviewsIoProductRating>();

            // The cache keys cover region, Store ID and the exact SKU list through a hash, so a
            // change to any of them uses a new entry, while long SKU lists still give short keys.
            var keySuffix = Sha1($"{settings.Region}|{settings.StoreId}|{skuList}");
            var errorCacheKey = _cacheManager.PrepareKeyForDefaultCache(ReviewsIoDefaults.ProductRatingErrorCacheKey, storeId, keySuffix);
            // The error marker lasts only RatingErrorCacheMinutes. While it is present, requests
            // for the same key return an empty list without calling the API.
            errorCacheKey.CacheTime = ReviewsIoDefaults.RatingErrorCacheMinutes;

            if (await _cacheManager.GetAsync(errorCacheKey, false))
                return new List<ReviewsIoProductRating>();

            var cacheKey = _cacheManager.PrepareKeyForDefaultCache(ReviewsIoDefaults.ProductRatingCacheKey, storeId, keySuffix);
            // The success cache time is clamped to between 5 and 1440 minutes. For example, a
            // setting of 0 caches for 5 minutes and a setting of 3000 caches for 1440.
            cacheKey.CacheTime = Math.Clamp(settings.RichSnippetsCacheMinutes, 5, 1440);

            // The factory returns null for an HTTP error, for a body that does not start with a
            // JSON array, or for a parse failure. A literal JSON null array becomes an empty list
            // instead.
            var result = await _cacheManager.GetAsync(cacheKey, async () =>
            {
                var response = await _httpClient.GetAsync(settings, ReviewsIoDefaults.ProductRatingBatchPath + "?sku=" + Uri.EscapeDataString(skuList), false);

                if (ReviewsIoErrorParser.TryGetError(response) != null)
                    return null;

                try
                {
                    var json = (response.Body ?? "").Trim();

                    if (!json.StartsWith("["))
                        return null;

                    return JsonConvert.DeserializeObject<List<ReviewsIoProductRating>>(json) ?? new List<ReviewsIoProductRating>();
                }
                catch (Exception ex)
                {
                    await WriteDebugMessageAsync("Product ratings response parsing failed: " + ex.Message);

                    return null;
                }
            });

            // A null result sets the error marker, so that later requests back off for the short
            // error period instead of calling the API again.
            if (result == null)
            {
                await _cacheManager.SetAsync(errorCacheKey, true);

                return new List<ReviewsIoProductRating>();
            }

            return result;
        }

        /// <summary>
        /// Builds a comma-separated SKU list (product + attribute combinations + grouped children) for product ratings lookup.
        /// </summary>
        public virtual async Task<string> GetProductSkuListAsync(Product product, ReviewsIoSettings settings)
        {
            if (product == null || settings == null)
                return "";

            var keys = new List<string>();
            // Keys are trimmed and de-duplicated without regard to case, keeping the order and
            // casing in which they were first seen.
            var addedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            void AddKey(string key)
            {
                if (string.IsNullOrWhiteSpace(key))
                    return;

                key = key.Trim();

                if (addedKeys.Add(key))
                    keys.Add(key);
            }

            AddKey(GetProductUploadKey(product, settings));

            if (settings.IncludeCombinationSkus)
            {
                // Combination keys are gathered only when the key type is not Gtin.
                if (settings.ProductKey != ProductKey.Gtin)
                {
                    var combinations = await _productAttributeService.GetAllProductAttributeCombinationsAsync(product.Id);

                    foreach (var combination in combinations)
                        AddKey(combination.GetCombinationKey(settings.ProductKey));
                }

                // Associated products of a grouped product are added with the same upload-key rule
                // as the parent, including the product id fallback.
                if (product.ProductType == ProductType.GroupedProduct)
                {
                    var associatedProducts = await _productService.GetAssociatedProductsAsync(product.Id);

                    foreach (var child in associatedProducts)
                        AddKey(GetProductUploadKey(child, settings));
                }
            }

            // Only the first MaxSkusPerRatingRequest keys are kept. Because the parent's own key
            // is added first, it survives the cut whenever it is non-blank.
            return string.Join(",", keys.Take(ReviewsIoDefaults.MaxSkusPerRatingRequest));
        }

        /// <summary>
        /// Maps order items to invitation products, one per distinct upload key, so two lines of
        /// the same product yield a single entry. Missing or deleted products are skipped silently;
        /// products without a key are skipped with a warning.
        /// </summary>
        private async Task<List<ReviewsIoInvitationProduct>> BuildInvitationProductsAsync(
            Order order,
            ReviewsIoSettings settings,
            string storeLocation,
            IList<string> warnings)
        {
            var result = new List<ReviewsIoInvitationProduct>();
            var addedUploadKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var orderItems = await _orderService.GetOrderItemsAsync(order.Id);

            foreach (var item in orderItems)
            {
                var product = await _productService.GetProductByIdAsync(item.ProductId);

                if (product == null || product.Deleted)
                    continue;

                var uploadKey = GetProductUploadKey(product, settings);

                if (string.IsNullOrWhiteSpace(uploadKey))
                {
                    warnings.Add($"Product '{product.Name}' (#{product.Id}): no key for {settings.ProductKey}");

                    continue;
                }

                if (!addedUploadKeys.Add(uploadKey))
                    continue;

                // The name is localized to the customer language recorded on the order, falling
                // back to the base product name when the localized value is blank.
                var productName = await _localizationService.GetLocalizedAsync(product, p => p.Name, order.CustomerLanguageId);

                // Only the first picture is requested. Without one, the default picture URL is
                // used; either way storeLocation makes the URL absolute.
                var pictures = await _pictureService.GetPicturesByProductIdAsync(product.Id, 1);
                var picturePath = pictures.FirstOrDefault() != null
                    ? (await _pictureService.GetPictureUrlAsync(pictures.First(), 0, storeLocation: storeLocation)).Url
                    : await _pictureService.GetDefaultPictureUrlAsync(0, storeLocation: storeLocation);

                var seName = await _urlRecordService.GetSeNameAsync(product, 0);
                // The page URL is the store base followed by the SEO name, or the store base alone
                // when the product has no SEO name.
                var pageUrl = string.IsNullOrWhiteSpace(seName)
                    ? storeLocation
                    : storeLocation + seName;

                string brand = null;
                // Only the first manufacturer mapping and the first category mapping are used. A
                // deleted or missing entity leaves the brand or category null, so it is left out
                // of the JSON.
                var manufacturerMap = (await _manufacturerService.GetProductManufacturersByProductIdAsync(product.Id)).FirstOrDefault();

                if (manufacturerMap != null)
                {
                    var manufacturer = await _manufacturerService.GetManufacturerByIdAsync(manufacturerMap.ManufacturerId);

                    if (manufacturer != null && !manufacturer.Deleted)
                        brand = await _localizationService.GetLocalizedAsync(manufacturer, m => m.Name, order.CustomerLanguageId);
                }

                string category = null;
                var categoryMap = (await _categoryService.GetProductCategoriesByProductIdAsync(product.Id)).FirstOrDefault();

                if (categoryMap != null)
                {
                    var categoryEntity = await _categoryService.GetCategoryByIdAsync(categoryMap.CategoryId);

                    if (categoryEntity != null && !categoryEntity.Deleted)
                        category = await _localizationService.GetLocalizedAsync(categoryEntity, c => c.Name, order.CustomerLanguageId);
                }

                // Image and ImageUrl carry the same value, and both are null when no picture URL
                // was produced.
                result.Add(new ReviewsIoInvitationProduct
                {
                    Sku = uploadKey,
                    Name = string.IsNullOrWhiteSpace(productName) ? product.Name : productName,
                    Image = NullIfEmpty(picturePath),
                    ImageUrl = NullIfEmpty(picturePath),
                    PageUrl = pageUrl,
                    Gtin = NullIfEmpty(product.Gtin),
                    Mpn = NullIfEmpty(product.ManufacturerPartNumber),
                    Brand = NullIfEmpty(brand),
                    Category = NullIfEmpty(category)
                });
            }

            return result;
        }

        /// <summary>
        /// Uses the store's default email account and falls back to the first of all accounts. Any
        /// exception gives null, which callers report as a missing account.
        /// </summary>
        private async Task<EmailAccount> FindEmailAccountForInvitationAsync(int storeId)
        {
            try
            {
                var emailSettings = await _settingService.LoadSettingAsync<EmailAccountSettings>(storeId);
                var account = await _emailAccountService.GetEmailAccountByIdAsync(emailSettings.DefaultEmailAccountId);

                if (account != null)
                    return account;

                var accounts = await _emailAccountService.GetAllEmailAccountsAsync();

                return accounts.FirstOrDefault();
            }
            catch (Exception ex)
            {
                await WriteDebugMessageAsync("Reviews.io: could not load email account for BCC invitation: " + ex.Message);

                return null;
            }
        }

        /// <summary>
        /// Flattens a value onto one line for the key:value body: line breaks become spaces, angle
        /// brackets are removed and runs of spaces collapse. For example, "A\r\n&lt;B&gt;" becomes
        /// "A  B" after the replacements and then "A B".
        /// </summary>
        private static string SanitizeEmailValue(string value)
        {
            var result = (value ?? "").Replace('\r', ' ').Replace('\n', ' ').Replace("<", "").Replace(">", "");

            while (result.Contains("  "))
                result = result.Replace("  ", " ");

            return result.Trim();
        }

        /// <summary>
        /// Produces one key:value line per field, each ending in a br tag: name, order_id, email,
        /// one sku line per product, and template_id only when it is set. The same text serves as
        /// the test-mode note and as the content of the queued HTML email.
        /// </summary>
        private static string BuildInvitationEmailBody(
            string name,
            string email,
            string orderNumber,
            IList<ReviewsIoInvitationProduct> products,
            string templateId)
        {
            var builder = new StringBuilder();

            builder.AppendLine($"name:{SanitizeEmailValue(name)}<br />");
            builder.AppendLine($"order_id:{SanitizeEmailValue(orderNumber)}<br />");
            builder.AppendLine($"email:{SanitizeEmailValue(email)}<br />");

            foreach (var product in products)
                builder.AppendLine($"sku:{SanitizeEmailValue(product.Sku)}<br />");

            if (!string.IsNullOrWhiteSpace(templateId))
                builder.AppendLine("template_id:" + SanitizeEmailValue(templateId) + "<br />");

            return builder.ToString();
        }

    }
}
