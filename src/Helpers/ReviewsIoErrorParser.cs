/*
 * Turns a Reviews.io API response into a short plain-text error message, or null when nothing in
 * it signals failure. A failed response is reported from its error message or status code. A
 * successful body is parsed as a JSON object and checked for three failure shapes in turn: a
 * string "status" of "error", a "success" flag that is not truthy, and then a non-empty "errors"
 * array. FormatToken flattens the JSON values into text, and every returned message goes through
 * Shorten.
 */
using System.Linq;
using MelveVo.Plugin.Misc.ReviewsIo.Api;
using MelveVo.Plugin.Misc.ReviewsIo.Extensions;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Misc.ReviewsIo.Helpers;

/// <summary>
/// Best-effort extraction of a human-readable error from a Reviews.io API response.
/// </summary>
public static class ReviewsIoErrorParser
{
    /// <summary>
    /// Limit passed to the Shorten extension for every message this class returns.
    /// </summary>
    private const int MaximumLength = 300;

    /// <summary>
    /// Returns a friendly plain-text message, or <c>null</c> when the response indicates success.
    /// </summary>
    /// <param name="response">Response object</param>
    /// <returns>Friendly plain-text message</returns>
    public static string TryGetError(ReviewsIoApiResponse response)
    {
        if (response is null)
            return "Unknown error.";

        if (!response.IsSuccess)
        {
            // A blank error message falls back to text built from the status code.
            var message = !string.IsNullOrWhiteSpace(response.ErrorMessage)
                ? response.ErrorMessage
                : $"Request failed with status {response.StatusCode}.";
            return Shorten(message);
        }

        var body = (response.Body ?? string.Empty).Trim();

        if (string.IsNullOrEmpty(body))
            return null;

        // Plain-text bodies (e.g. "OK") are not JSON
        if (!body.StartsWith("{"))
            return null;

        // A body that starts with "{" but is not valid JSON throws here; the empty catch turns
        // that into a null result.
        try
        {
            var json = JObject.Parse(body);

            // The string-type check is needed before Value<string>; "errors" is preferred over
            // "message".
            if (json["status"]?.Type == JTokenType.String && string.Equals(json["status"].Value<string>(), "error", System.StringComparison.OrdinalIgnoreCase))
                return Shorten(FormatToken(json["errors"]) ?? FormatToken(json["message"]) ?? "Request failed.");

            // Reviews.io product-reviews failures: { "success": false, "message": "..." } with HTTP 2xx
            var successToken = json["success"];

            // A missing "success" key is not a failure, but a present one that is not truthy is,
            // so 0, "yes" and false all count as failures.
            if (successToken is not null && !IsJsonTruthy(successToken))
                return Shorten(FormatToken(json["message"]) ?? FormatToken(json["errors"]) ?? FormatToken(json["error"]) ?? "Request failed.");

            // Reviews.io sometimes returns errors with a 2xx status (e.g. { "errors": [...] })
            if (json["errors"] is JArray errorsMessageArray
                && errorsMessageArray.Count > 0)
            {
                // Each element is formatted and blank ones are dropped; if none remain, the
                // generic validation text is used.
                var messages = errorsMessageArray
                    .Select(FormatToken)
                    .Where(text => !string.IsNullOrWhiteSpace(text))
                    .ToList();
                return Shorten(messages.Any() ? string.Join(" ", messages) : "Reviews.io reported validation errors.");
            }
        }
        catch (System.Exception)
        {
        }
        // Reached when the JSON matched none of the failure shapes or could not be parsed.
        return null;
    }

    /// <summary>
    /// Trims and shortens the specified text
    /// </summary>
    public static string Shorten(string text) => text.Shorten(MaximumLength);

    private static bool IsJsonTruthy(JToken token)
    {
        // Only boolean true, integer 1 and the trimmed strings "true" (any case) or "1" are
        // truthy, so 2, 1.0 and null are not.
        switch (token.Type)
        {
            case JTokenType.Boolean:
                return token.Value<bool>();

            case JTokenType.Integer:
                return token.Value<long>() == 1;

            case JTokenType.String:
                var text = (token.Value<string>() ?? string.Empty).Trim();
                return text.Equals("true", System.StringComparison.OrdinalIgnoreCase)
                    || text == "1";

            default:
                return false;
        }
    }

    /// <summary>
    /// Returns null for missing, null or blank values, so callers can chain with ??. Objects use
    /// the first usable key among message, detail, description and code. Arrays join their usable
    /// children with spaces, so ["a", {"message": "b"}] gives "a b". Numbers and booleans fall
    /// through to ToString, so a code of 422 gives "422".
    /// </summary>
    private static string FormatToken(JToken token)
    {
        if (token is null)
            return null;

        switch (token.Type)
        {
            case JTokenType.String:
                var s = token.Value<string>();
                return string.IsNullOrWhiteSpace(s) ? null : s.Trim();

            case JTokenType.Object:
                // For errors; typically { "message": "...", ... }
                return FormatToken(token["message"])
                    ?? FormatToken(token["detail"])
                    ?? FormatToken(token["description"])
                    ?? FormatToken(token["code"]);

            case JTokenType.Array:
                var messages = new System.Collections.Generic.List<string>();

                foreach (var child in token.Children())
                {
                    var message = FormatToken(child);

                    if (!string.IsNullOrWhiteSpace(message))
                        messages.Add(message);
                }

                return messages.Any() ? string.Join(" ", messages) : null;

            case JTokenType.Null:
            case JTokenType.Undefined:
                return null;

            default:
                return token.ToString();
        }
    }
}
