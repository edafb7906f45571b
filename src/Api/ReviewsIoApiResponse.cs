/*
 * Plain data classes for talking to the review service: a result record for one HTTP call, and the
 * JSON bodies for invitation requests. Each request property has a JsonProperty attribute, so
 * Newtonsoft.Json writes the name given there instead of the C# name. An invitation carries buyer,
 * order and scheduling fields plus a list of product entries.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.ReviewsIo.Api;

/// <summary>
/// Besides the success flag, this keeps the status code, the raw body text and an error message for
/// one call.
/// </summary>
public class ReviewsIoApiResponse
{
    public bool IsSuccess { get; set; }
    public int StatusCode { get; set; }
    public string Body { get; set; }
    public string ErrorMessage { get; set; }
}

public class ReviewsIoInvitationRequest
{
    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("email")]
    public string Email { get; set; }

    [JsonProperty("order_id")]
    public string OrderId { get; set; }

    [JsonProperty("source")]
    public string Source { get; set; }

    [JsonProperty("country_code")]
    public string CountryCode { get; set; }

    [JsonProperty("template_id")]
    public string TemplateId { get; set; }

    /// <summary>
    /// A string rather than a DateTime, so whoever fills the request sets the date format.
    /// </summary>
    [JsonProperty("date_send")]
    public string DateSend { get; set; }

    [JsonProperty("products")]
    public List<ReviewsIoInvitationProduct> Products { get; set; }
}

/// <summary>Product fields attached to an invitation.</summary>
public class ReviewsIoInvitationProduct
{
    [JsonProperty("sku")]
    public string Sku { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("image")]
    public string Image { get; set; }

    /// <summary>
    /// The wire names mix snake_case and camelCase as set by the attributes, so renaming a property
    /// leaves the JSON unchanged.
    /// </summary>
    [JsonProperty("imageUrl")]
    public string ImageUrl { get; set; }

    [JsonProperty("pageUrl")]
    public string PageUrl { get; set; }

    [JsonProperty("gtin")]
    public string Gtin { get; set; }

    [JsonProperty("mpn")]
    public string Mpn { get; set; }

    [JsonProperty("brand")]
    public string Brand { get; set; }

    [JsonProperty("category")]
    public string Category { get; set; }
}

/// <summary>
/// A smaller body than ReviewsIoInvitationRequest, with no products, source, country code or send
/// date.
/// </summary>
public class ReviewsIoMerchantInvitationRequest
{
    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("email")]
    public string Email { get; set; }

    [JsonProperty("order_id")]
    public string OrderId { get; set; }

    [JsonProperty("template_id")]
    public string TemplateId { get; set; }
}
