/*
 * Holds one product's rating as received, with the numeric average derived when it is read.
 */
using Newtonsoft.Json;
using System.Globalization;

namespace MelveVo.Plugin.Misc.ReviewsIo.Api;

public class ReviewsIoProductRating
{
    [JsonProperty("sku")]
    public string Sku { get; set; }

    /// <summary>Rating as string, e.g. "100" or "87.5".</summary>
    [JsonProperty("average_rating")]
    public string AverageRatingRaw { get; set; }

    [JsonProperty("num_ratings")]
    public int NumRatings { get; set; }

    /// <summary>
    /// Parses with the invariant culture, so "87.5" reads as 87.5 on any server; null or unparsable
    /// text gives 0, and JsonIgnore keeps this value out of the JSON.
    /// </summary>
    [JsonIgnore]
    public decimal AverageRating =>
        decimal.TryParse(AverageRatingRaw, NumberStyles.Number, CultureInfo.InvariantCulture, out var v)
            ? v
            : 0m;
}
