namespace MelveVo.Plugin.Misc.ReviewsIo.Models;

/// <summary>
/// Model for widget placeholder rendering in a widget zone
/// </summary>
public record WidgetModel
{
    /// <summary>
    /// Widget zone being rendered
    /// </summary>
    public string WidgetZone { get; set; }

    /// <summary>
    /// Product identifier (0 when not on a product)
    /// </summary>
    public int ProductId { get; set; }

    /// <summary>
    /// Comma-separated product keys of the product
    /// </summary>
    public string Sku { get; set; }

    public bool RenderStarRating { get; set; }

    public string StarRatingCustomCode { get; set; }

    public bool RenderProductReviews { get; set; }

    public string ProductReviewsElementId { get; set; }

    public string ProductReviewsCustomCode { get; set; }

    public bool RenderCarousel { get; set; }

    public string CarouselElementId { get; set; }

    public string CarouselCustomCode { get; set; }

    public bool RenderBadge { get; set; }

    public string BadgeElementId { get; set; }

    public string BadgeCustomCode { get; set; }

    /// <summary>
    /// Whether there is any output to render
    /// </summary>
    public bool HasOutput => RenderStarRating || RenderProductReviews || RenderCarousel || RenderBadge;
}
