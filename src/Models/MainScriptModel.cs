namespace MelveVo.Plugin.Misc.ReviewsIo.Models;

/// <summary>
/// Model for main script rendering
/// </summary>
public record MainScriptModel
{
    /// <summary>
    /// Base URL for widget scripts
    /// </summary>
    public string WidgetBaseUrl { get; set; }

    /// <summary>
    /// Whether to load rating snippet script
    /// </summary>
    public bool LoadRatingSnippet { get; set; }

    /// <summary>
    /// Whether to load polaris widget script
    /// </summary>
    public bool LoadPolaris { get; set; }

    /// <summary>
    /// Whether to load carousel script
    /// </summary>
    public bool LoadCarousel { get; set; }

    /// <summary>
    /// Whether to load badge widget script
    /// </summary>
    public bool LoadBadge { get; set; }

    /// <summary>
    /// Whether to load floating widget (modern) script
    /// </summary>
    public bool LoadFloatingModern { get; set; }

    /// <summary>
    /// Whether to load floating widget (legacy) script
    /// </summary>
    public bool LoadFloatingLegacy { get; set; }

    /// <summary>
    /// Whether any scripts need to be loaded
    /// </summary>
    public bool HasScripts => LoadRatingSnippet || LoadPolaris || LoadCarousel ||
                              LoadBadge || LoadFloatingModern || LoadFloatingLegacy;
}
