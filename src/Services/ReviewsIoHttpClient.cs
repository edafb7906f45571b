/*
 * Sends GET and JSON POST requests to the Reviews.io API and turns every outcome into a
 * ReviewsIoApiResponse instead of an exception. The public methods build the URL from the
 * settings' region and store, create a request carrying store and apikey headers, and pass it to
 * SendAsync. SendAsync records the status and body, writes failures to the nopCommerce log, and
 * writes a debug trace only when showDebugInfo is on. The API key is masked to its last four
 * characters in logged URLs and traces.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using MelveVo.Plugin.Misc.ReviewsIo.Api;
using MelveVo.Plugin.Misc.ReviewsIo.Extensions;
using MelveVo.Plugin.Misc.ReviewsIo.Logger;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Misc.ReviewsIo.Services;

public class ReviewsIoHttpClient
{
    private const int DefaultTimeoutSeconds = 20;
    private const int MaxErrorPreviewLength = 300;

    private readonly HttpClient _httpClient;
    private readonly ZENDATRALogger _zendatraLogger;
    private readonly bool _showDebugInfo;

    /// <summary>
    /// Sets the timeout, JSON Accept header and User-Agent on the injected HttpClient itself, so
    /// they apply to every request it sends.
    /// </summary>
    public ReviewsIoHttpClient(HttpClient httpClient, ReviewsIoSettings pluginSettings, ZENDATRALogger zendatraLogger)
    {
        httpClient.Timeout = TimeSpan.FromSeconds(DefaultTimeoutSeconds);

        httpClient.DefaultRequestHeaders.Accept.Add(
            new MediaTypeWithQualityHeaderValue(MimeTypes.ApplicationJson)
        );

        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(
            "nopCommerce_" + decimal.One.ToString("#.#", CultureInfo.InvariantCulture)
        );

        _httpClient = httpClient;

        _showDebugInfo = pluginSettings.showDebugInfo;

        _zendatraLogger = zendatraLogger;
    }

    /// <summary>
    /// The caller in SendAsync already checks the flag, so this check only matters for other
    /// callers.
    /// </summary>
    private async Task LogDebug(string message)
    {
        if (_showDebugInfo)
            await _zendatraLogger.LogMessageAsync(message);
    }

    /// <summary>
    /// Masks a secret for logging, so "abcdefgh" becomes "…efgh"; values of four characters or
    /// fewer show only "…" so nothing of them leaks.
    /// </summary>
    private static string GetTail(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return "";

        if (value.Length > 4)
            return "…" + value[^4..];

        return "…";
    }

    /// <summary>
    /// The store id is always added as a query parameter, while the API key is added only when
    /// includeApiKey is true. For example, path "/reviews?page=2" loses its leading slash and gets
    /// "&amp;store=…", because the URL already contains '?'.
    /// </summary>
    private static string BuildUrl(ReviewsIoSettings settings, string pathAndQuery, bool includeApiKey)
    {
        var baseUrl = ReviewsIoDefaults.GetApiBaseUrl(settings.Region);

        var url = new StringBuilder(baseUrl);
        url.Append((pathAndQuery ?? "").TrimStart('/'));

        // The check runs on the whole URL, base included, so a '?' in the base URL also selects
        // '&'.
        url.Append(url.ToString().Contains('?') ? '&' : '?');

        url.Append($"store={Uri.EscapeDataString(settings.StoreId ?? "")}");

        if (includeApiKey)
            url.Append($"&apikey={Uri.EscapeDataString(settings.ApiKey ?? "")}");

        return url.ToString();
    }

    /// <summary>
    /// Headers are added without validation, so a null or empty StoreId or ApiKey is sent as an
    /// empty header value rather than rejected.
    /// </summary>
    private static HttpRequestMessage CreateRequest(HttpMethod method, string url, ReviewsIoSettings settings)
    {
        var request = new HttpRequestMessage(method, url);

        request.Headers.TryAddWithoutValidation("store", settings.StoreId ?? "");
        request.Headers.TryAddWithoutValidation("apikey", settings.ApiKey ?? "");

        return request;
    }

    /// <summary>
    /// Returns a result for both HTTP errors and thrown exceptions, so callers must check
    /// IsSuccess. When the request never completed, StatusCode is 0.
    /// </summary>
    private async Task<ReviewsIoApiResponse> SendAsync(
        HttpRequestMessage request,
        ReviewsIoSettings settings,
        string? jsonRequest)
    {
        var result = new ReviewsIoApiResponse();
        var debugBuilder = new StringBuilder();

        var maskedApiKey = GetTail(settings.ApiKey);

        // The key is matched in its escaped form, since that is how BuildUrl placed it in the
        // query string.
        var reqUrl = request.RequestUri?.ToString() ?? "";
        if (!string.IsNullOrEmpty(settings.ApiKey))
            reqUrl = reqUrl.Replace(Uri.EscapeDataString(settings.ApiKey), maskedApiKey);

        if (_showDebugInfo)
        {
            debugBuilder.AppendLine($"→ {request.Method} {reqUrl}");
            debugBuilder.AppendLine("Headers:");
            debugBuilder.AppendLine($"- store: {settings.StoreId}");
            debugBuilder.AppendLine($"- apikey: {maskedApiKey}");

            if (jsonRequest != null)
            {
                debugBuilder.AppendLine();
                debugBuilder.AppendLine(jsonRequest);
            }
        }

        try
        {
            using var response = await _httpClient.SendAsync(request);

            result.StatusCode = (int)response.StatusCode;
            result.IsSuccess = response.IsSuccessStatusCode;
            result.Body = await response.Content.ReadAsStringAsync();

            if (_showDebugInfo)
            {
                debugBuilder.AppendLine();
                debugBuilder.AppendLine($"← HTTP {result.StatusCode}");
                debugBuilder.AppendLine(result.Body);
            }

            // The error message shows at most MaxErrorPreviewLength characters of the trimmed
            // body, while the log entry keeps the full body.
            if (!result.IsSuccess)
            {
                var preview = string.IsNullOrWhiteSpace(result.Body)
                    ? "(empty response body)"
                    : result.Body.Trim().Shorten(MaxErrorPreviewLength);

                result.ErrorMessage =
                    $"ReviewsIo API error {result.StatusCode} {response.ReasonPhrase}: {preview}";

                await EngineContext.Current.Resolve<ILogger>().InsertLogAsync(
                    Nop.Core.Domain.Logging.LogLevel.Error,
                    $"ReviewsIo API {result.StatusCode}",
                    $"{request.Method} {reqUrl}{Environment.NewLine}{result.Body}");
            }
        }
        catch (Exception ex)
        {
            // An HttpClient timeout surfaces as OperationCanceledException, which is reported here
            // as the fixed timeout message.
            var message = ex is OperationCanceledException
                ? $"Request to Reviews.io timed out ({DefaultTimeoutSeconds} seconds)."
                : ex.Message;

            result.IsSuccess = false;
            result.StatusCode = 0;
            result.ErrorMessage = message;

            // A failure while logging is swallowed so the caller still gets the error result.
            try
            {
                await EngineContext.Current.Resolve<ILogger>().InsertLogAsync(
                    Nop.Core.Domain.Logging.LogLevel.Error,
                    "ReviewsIo API error",
                    $"{request.Method} {reqUrl}{Environment.NewLine}{message}");
            }
            catch
            {
                // ignore
            }

            if (_showDebugInfo)
                debugBuilder.AppendLine($"← Exception: {message}");
        }

        if (_showDebugInfo)
            await LogDebug(debugBuilder.ToString());

        return result;
    }

    /// <summary>
    /// The API key is left out of the URL here and sent only in the apikey header. A null json
    /// becomes an empty body.
    /// </summary>
    public async Task<ReviewsIoApiResponse> PostJsonAsync(ReviewsIoSettings settings, string path, string json)
    {
        var url = BuildUrl(settings, path, includeApiKey: false);

        using var request = CreateRequest(HttpMethod.Post, url, settings);

        request.Content = new StringContent(json ?? "", Encoding.UTF8, MimeTypes.ApplicationJson);

        return await SendAsync(request, settings, json);
    }

    /// <summary>
    /// The request is disposed once SendAsync has returned and the body has been read.
    /// </summary>
    public async Task<ReviewsIoApiResponse> GetAsync(ReviewsIoSettings settings, string pathAndQuery, bool includeApiKey)
    {
        var url = BuildUrl(settings, pathAndQuery, includeApiKey);

        using var request = CreateRequest(HttpMethod.Get, url, settings);

        return await SendAsync(request, settings, null);
    }
}
