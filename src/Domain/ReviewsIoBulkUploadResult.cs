namespace MelveVo.Plugin.Misc.ReviewsIo.Domain;

/// <summary>
/// Result of bulk product upload to Reviews.io
/// </summary>
public class ReviewsIoBulkUploadResult
{
    #region Properties

    public int Found { get; set; }

    public int Uploaded { get; set; }

    public int Failed { get; set; }

    public int Skipped { get; set; }

    public IList<string> Errors { get; } = new List<string>();

    public IList<string> Warnings { get; } = new List<string>();

    #endregion
}
