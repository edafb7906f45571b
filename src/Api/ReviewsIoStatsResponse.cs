/*
 * A statistics reply split into product, company and third-party blocks, each holding an average
 * and a review count.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.ReviewsIo.Api;

public class ReviewsIoStatsResponse
{
    [JsonProperty("product_review_stats")]
    public ReviewsIoStats ProductReviewStats { get; set; }

    [JsonProperty("company_review_stats")]
    public ReviewsIoStats CompanyReviewStats { get; set; }

    [JsonProperty("third_party_review_stats")]
    public ReviewsIoStats ThirdPartyReviewStats { get; set; }
}

public class ReviewsIoStats
{
    /// <summary>
    /// Average rating, kept as a string.
    /// </summary>
    [JsonProperty("average_rating")]
    public string AverageRating { get; set; }

    /// <summary>
    /// Nullable, so a missing count stays null instead of reading as 0.
    /// </summary>
    [JsonProperty("total_reviews")]
    public int? TotalReviews { get; set; }
}
