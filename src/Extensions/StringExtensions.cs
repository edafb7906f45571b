namespace MelveVo.Plugin.Misc.ReviewsIo.Extensions;

/// <summary>
/// nopCommerce string-related extensions for the Reviews.io plugin
/// </summary>
public static class StringExtensions
{
    #region Methods

    /// <summary>
    /// Escape illegal JavaScript characters before passing the string to JavaScript code
    /// </summary>
    /// <param name="text">Text to escape</param>
    /// <returns>Escaped text</returns>
    public static string FixIllegalJavaScriptChars(this string text)
    {
        if (string.IsNullOrEmpty(text))
            return text;

        //replace ' with \' which is equal to &#39;
        text = text.Replace("'", @"\'");
        return text;
    }

    /// <summary>
    /// Remove characters unsafe for inline JavaScript token values (quotes, backslashes, newlines, script-related characters).
    /// </summary>
    /// <param name="text">Text to sanitise</param>
    /// <returns>Sanitised text suitable for embedding inside a JavaScript string literal</returns>
    public static string ToSafeTokenValue(this string text)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        var sanitised = new System.Text.StringBuilder(text.Length);
        foreach (var c in text)
        {
            //strip quote, angle-bracket, newline characters that could break out of a JS string literal
            if (c == '"' || c == '\'' || c == '<' || c == '>' || c == '\\' || c == '`')
                continue;
            if (char.IsControl(c))
                continue;

            sanitised.Append(c);
        }

        return sanitised.ToString();
    }

    /// <summary>
    /// Replace widget placeholder tokens with their values
    /// </summary>
    /// <param name="code">Widget code that contains the placeholder tokens</param>
    /// <param name="storeId">Store identifier</param>
    /// <param name="sku">Product key value (Id, Manufacturer part number, Sku or Gtin)</param>
    /// <param name="lang">Language code</param>
    /// <param name="elementId">HTML element that renders the widget iframe</param>
    /// <returns>Widget code with all known tokens substituted</returns>
    public static string ReplaceTokens(this string code, string storeId, string sku, string lang, string elementId)
    {
        if (string.IsNullOrEmpty(code))
            return string.Empty;

        return code
            .Replace("{store}", storeId.ToSafeTokenValue(), StringComparison.OrdinalIgnoreCase)
            .Replace("{sku}", sku.ToSafeTokenValue(), StringComparison.OrdinalIgnoreCase)
            .Replace("{lang}", lang.ToSafeTokenValue(), StringComparison.OrdinalIgnoreCase)
            .Replace("{element_id}", elementId.ToSafeTokenValue(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Shorten the string at the specified length and append ellipsis when the string is longer
    /// </summary>
    /// <param name="text">String to shorten</param>
    /// <param name="maxLength">Maximum length of text</param>
    /// <returns>Shortened string</returns>
    public static string Shorten(this string text, int maxLength)
    {
        if (string.IsNullOrEmpty(text) || text.Length <= maxLength)
            return text;

        //Now return the shortened string with ellipsis
        return text[..maxLength] + "…";
    }

    #endregion
}
