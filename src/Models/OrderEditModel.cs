namespace MelveVo.Plugin.Misc.ReviewsIo.Models;

/// <summary>
/// Represents the model used on the Order Edit tab to allow manual send / show status.
/// </summary>
public record OrderEditModel
{
    /// <summary>Order identifier</summary>
    public int OrderId { get; set; }

    /// <summary>Whether we already sent this order to Reviews.io</summary>
    public bool AlreadySent { get; set; }

    /// <summary>When we last sent this order</summary>
    public string SentOn { get; set; }

    /// <summary>Last result string to show to the admin</summary>
    public string LastResult { get; set; }
}
