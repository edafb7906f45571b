namespace MelveVo.Plugin.Misc.ReviewsIo.Models;

/// <summary>
/// Model for footer script rendering
/// </summary>
public record FooterScriptModel
{
    /// <summary>
    /// Configuration JSON for embedded scripts
    /// </summary>
    public string ConfigJson { get; set; }

    /// <summary>
    /// Whether to render floating widget for modern widget IDs
    /// </summary>
    public bool RenderFloatingModern { get; set; }

    /// <summary>
    /// Floating widget ID
    /// </summary>
    public string FloatingWidgetId { get; set; }

    /// <summary>
    /// Store ID for floating widget
    /// </summary>
    public string StoreId { get; set; }

    /// <summary>
    /// Language code for floating widget
    /// </summary>
    public string Lang { get; set; }

    /// <summary>
    /// Custom code for floating widget
    /// </summary>
    public string FloatingCustomCode { get; set; }

    /// <summary>
    /// JSON-LD structured data
    /// </summary>
    public string JsonLd { get; set; }

    /// <summary>
    /// Whether there is any output to render
    /// </summary>
    public bool HasOutput => !string.IsNullOrEmpty(ConfigJson) ||
                             RenderFloatingModern ||
                             !string.IsNullOrEmpty(FloatingCustomCode) ||
                             !string.IsNullOrEmpty(JsonLd);
}
