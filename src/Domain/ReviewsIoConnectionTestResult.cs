namespace MelveVo.Plugin.Misc.ReviewsIo.Domain;

/// <summary>
/// Result of testing the Reviews.io API connection
/// </summary>
public class ReviewsIoConnectionTestResult
{
    #region Properties

    /// <summary>
    /// Whether the connection and credentials were valid
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Human readable message describing the outcome of the test
    /// </summary>
    public string Message { get; set; }

    /// <summary>
    /// Whether no credentials were provided at all (so nothing could be tested)
    /// </summary>
    public bool NoCredentials { get; set; }

    /// <summary>
    /// Company-level average rating returned by Reviews.io (only set when the company-level check succeeds)
    /// </summary>
    public string CompanyAverageRating { get; set; }

    /// <summary>
    /// Company-level total number of reviews returned by Reviews.io (only set when the company-level check succeeds)
    /// </summary>
    public int CompanyTotalReviews { get; set; }

    /// <summary>
    /// Product-level total number of reviews returned by Reviews.io for the value tested against PRODUCT_SKU
    /// </summary>
    public int ProductTotalReviews { get; set; }

    #endregion
}
