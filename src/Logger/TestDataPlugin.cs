/*
 * Decides whether the plug-in is licensed. First comes a 30-day trial whose start is stored as a
 * setting and written on the first read. Then comes a serial number from ReviewsIoSettings, posted
 * to the licence server named by the LicenseServer:Url configuration value. GetLicenceAsync drives
 * the path: trial check, then serial number, then a cached call through CheckSerialNumberAsync and
 * PostToLicenceServerAsync, with each answer held under a key for its serial number. The public
 * methods turn the resulting status into a text, a log warning or a renewal request, and
 * RefreshRegisterAsync drops the cached answers so the next check asks the server again. Each
 * instance keeps its own debug text, error list and trial start, so GetTrialPeriodEnd gives an
 * empty text until a licence check has loaded the start on that same instance.
 */
using System.Globalization;
using System.Text;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Services.Configuration;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Misc.ReviewsIo.Logger;

/// <summary>
/// The licence manager: a trial that starts with the first check, and the serial number checked with the licence server
/// </summary>
public class TestDataPlugin
{
    /// <summary>
    /// Trial length in days; the trial still counts at the exact moment start plus 30 days is
    /// reached, because the expiry check is a strict greater-than.
    /// </summary>
    private const int TrialDays = 30;
    private const string TrialStartSettingKey = "MelveVo.ReviewsIo.TrialStartUtc";
    /// <summary>
    /// Every cached licence answer's key is this prefix plus the trimmed serial number, so one
    /// RemoveByPrefixAsync drops them all.
    /// </summary>
    private const string LicenceCachePrefix = ReviewsIoDefaults.CachePrefix + "Licence.";

    private readonly ISettingService _settingService;
    private readonly IStaticCacheManager _staticCacheManager;
    private readonly IStoreContext _storeContext;
    private readonly IWebHelper _webHelper;
    private readonly ILogger _logger;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly string _licenceServerUrl;
    /// <summary>
    /// Only ever appended to, so it grows for the instance's lifetime and holds every server reply
    /// body that GetDebug later returns.
    /// </summary>
    private readonly StringBuilder _debug = new();
    /// <summary>
    /// Filled only by RenewTrialPeriodAsync and never cleared here.
    /// </summary>
    private readonly List<string> _errors = new();
    /// <summary>
    /// Set only by GetTrialStartAsync; while null, TrialEndUtc is null and GetTrialPeriodEnd gives
    /// an empty text.
    /// </summary>
    private DateTime? _trialStartUtc;

    public TestDataPlugin(ISettingService settingService,
        IStaticCacheManager staticCacheManager,
        IStoreContext storeContext,
        IWebHelper webHelper,
        ILogger logger,
        IHttpClientFactory httpClientFactory,
        IConfiguration configuration)
    {
        _settingService = settingService;
        _staticCacheManager = staticCacheManager;
        _storeContext = storeContext;
        _webHelper = webHelper;
        _logger = logger;
        _httpClientFactory = httpClientFactory;
        // Null or blank when the key is absent; then every server call returns null, so a serial
        // number check reads as ContactToSupport and a renewal fails.
        _licenceServerUrl = configuration["LicenseServer:Url"];
    }

    private DateTime? TrialEndUtc => _trialStartUtc?.AddDays(TrialDays);

    private async Task<DateTime> GetTrialStartAsync()
    {
        var value = await _settingService.GetSettingByKeyAsync<string>(TrialStartSettingKey);
        // AssumeUniversal with AdjustToUniversal reads a value with no offset as UTC and yields a
        // UTC time; a null, empty or unparsable value fails here, so the trial start is reset to
        // now and saved.
        if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var startUtc))
        {
            startUtc = DateTime.UtcNow;
            await _settingService.SetSettingAsync(TrialStartSettingKey, startUtc.ToString("O", CultureInfo.InvariantCulture));
            _debug.AppendLine($"Trial started {startUtc:u}");
        }

        _trialStartUtc = startUtc;
        return startUtc;
    }

    /// <summary>
    /// Posts to the licence server; null when it does not answer
    /// </summary>
    private async Task<JObject> PostToLicenceServerAsync(string path, object request)
    {
        if (string.IsNullOrWhiteSpace(_licenceServerUrl))
        {
            _debug.AppendLine("No licence server address is set");
            return null;
        }

        try
        {
            var client = _httpClientFactory.CreateClient();
            // A reply slower than ten seconds throws and lands in the catch below, giving null
            // like any other failure.
            client.Timeout = TimeSpan.FromSeconds(10);
            var json = JsonConvert.SerializeObject(request);
            // Relative resolution: with a base path of /a/b the request goes to
            // /a/api/licence/check, but with /a/b/ it goes to /a/b/api/licence/check, so a
            // trailing slash on the configured address decides which folder the path is added to.
            using var response = await client.PostAsync(new Uri(new Uri(_licenceServerUrl), path),
                new StringContent(json, Encoding.UTF8, MimeTypes.ApplicationJson));
            var body = await response.Content.ReadAsStringAsync();
            _debug.AppendLine($"{path} → HTTP {(int)response.StatusCode} {body}");

            // A non-success status gives null; a success body that is not a JSON object makes
            // JObject.Parse throw, which the catch also turns into null.
            return response.IsSuccessStatusCode ? JObject.Parse(body) : null;
        }
        catch (Exception ex)
        {
            _debug.AppendLine($"{path} → {ex.Message}");
            return null;
        }
    }

    private async Task<(LicenseStatus Status, string Message)> CheckSerialNumberAsync(string serialNumber)
    {
        var answer = await PostToLicenceServerAsync("api/licence/check", new Dictionary<string, object>
        {
            ["system_name"] = PluginLog.SystemName2,
            ["version"] = PluginLog.ReleaseVersion,
            ["serial_number"] = serialNumber,
            ["store_url"] = await GetStoreUrlAsync()
        });

        // A tuple is never null, so this outcome is cached under the serial number like a real
        // answer and stays until the entry expires or RefreshRegisterAsync removes it.
        if (answer == null)
            return (LicenseStatus.ContactToSupport, "The licence server did not answer.");

        var message = answer.Value<string>("message") ?? "";
        // Enum.TryParse ignores case and also accepts numbers: "registered" gives Registered,
        // while "99" parses but fails IsDefined, so an unknown or missing status becomes
        // ContactToSupport with the server's message.
        return Enum.TryParse(answer.Value<string>("status"), true, out LicenseStatus status) && Enum.IsDefined(status)
            ? (status, message)
            : (LicenseStatus.ContactToSupport, message);
    }

    private async Task<(LicenseStatus Status, string Message)> GetLicenceAsync()
    {
        var trialStartUtc = await GetTrialStartAsync();
        // The trial is checked before the serial number, so once it has run out the status is
        // TrialExpired even with a valid serial number, and the server is not asked.
        if (DateTime.UtcNow > trialStartUtc.AddDays(TrialDays))
            return (LicenseStatus.TrialExpired, null);

        // Trimmed, so " AB1 " and "AB1" share one cache entry and send the same text.
        var serialNumber = (await _settingService.LoadSettingAsync<ReviewsIoSettings>()).SerialNumber?.Trim();
        if (string.IsNullOrEmpty(serialNumber))
            return (LicenseStatus.Unregistered, null);

        // CacheTime is in minutes; a changed serial number gets a new key, and the old entry
        // lingers until it expires or the prefix is cleared.
        var cacheKey = new CacheKey(LicenceCachePrefix + serialNumber) { CacheTime = 60 };
        return await _staticCacheManager.GetAsync(cacheKey, () => CheckSerialNumberAsync(serialNumber));
    }

    public async Task<LicenseStatus> GetLicenseStatusAsync() => (await GetLicenceAsync()).Status;

    /// <summary>
    /// A short text about the licence, empty when it is registered
    /// </summary>
    public async Task<string> GetMessageAboutLicenceAsync()
    {
        var (status, message) = await GetLicenceAsync();
        var trialEnd = GetTrialPeriodEnd();

        // Trim drops the trailing space left when the server message is empty; any status without
        // its own arm falls to the last line.
        return status switch
        {
            LicenseStatus.Registered => string.Empty,
            LicenseStatus.Unregistered => $"Trial version: enter a serial number before the trial ends on {trialEnd}.",
            LicenseStatus.TrialExpired => $"The trial period ended on {trialEnd}: widgets are hidden and no invitations are sent. Enter a serial number or extend the trial.",
            LicenseStatus.ContactToSupport => $"The licence could not be checked, contact support. {message}".Trim(),
            _ => $"Licence status {status}. {message}".Trim()
        };
    }

    public async Task WriteToLogAsync()
    {
        var message = await GetMessageAboutLicenceAsync();
        if (!string.IsNullOrEmpty(message))
            await _logger.WarningAsync($"{PluginLog.SystemName}: {message}");
    }

    /// <summary>
    /// Asks the licence server to extend the trial; on refusal its message is kept as an error
    /// </summary>
    public async Task<bool> RenewTrialPeriodAsync()
    {
        var answer = await PostToLicenceServerAsync("api/licence/renew-trial", new Dictionary<string, object>
        {
            ["system_name"] = PluginLog.SystemName2,
            ["version"] = PluginLog.ReleaseVersion,
            ["store_url"] = await GetStoreUrlAsync()
        });

        if (answer == null)
        {
            _errors.Add("The licence server did not answer, the trial was not extended.");
            return false;
        }

        if (answer.Value<bool?>("success") != true)
        {
            _errors.Add(answer.Value<string>("message") ?? "The trial was not extended.");
            return false;
        }

        // Resets the start to now, giving a fresh 30 days; the in-memory start stays old until
        // RefreshRegisterAsync rereads it through GetLicenceAsync.
        await _settingService.SetSettingAsync(TrialStartSettingKey, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        await RefreshRegisterAsync();
        return true;
    }

    /// <summary>
    /// Drops the cached licence answer and checks again
    /// </summary>
    public async Task RefreshRegisterAsync()
    {
        // Removes the answers for every serial number, not just the current one, then checks again
        // so the cache and the trial start are reloaded.
        await _staticCacheManager.RemoveByPrefixAsync(LicenceCachePrefix);
        await GetLicenseStatusAsync();
    }

    /// <summary>
    /// A missing current store falls back to the web helper's location; a store whose Url is empty
    /// sends the empty text.
    /// </summary>
    public async Task<string> GetStoreUrlAsync() =>
        (await _storeContext.GetCurrentStoreAsync())?.Url ?? _webHelper.GetStoreLocation();

    public string GetTrialPeriodEnd() => TrialEndUtc?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty;

    public string GetDebug() => _debug.ToString();

    public bool HasErrors() => _errors.Any();

    /// <summary>
    /// Returns the live list, not a copy, so a caller's changes show in HasErrors.
    /// </summary>
    public IList<string> GetErrors() => _errors;
}
