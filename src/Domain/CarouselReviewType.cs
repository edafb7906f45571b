/*
 * Which reviews a carousel shows: company, product, or both.
 */
namespace MelveVo.Plugin.Misc.ReviewsIo.Domain;

public enum CarouselReviewType
{
    Company = 0,
    Product = 1,
    CompanyAndProduct = 2,
}
