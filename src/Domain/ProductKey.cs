/*
 * Which product field identifies a product to the review service.
 */
namespace MelveVo.Plugin.Misc.ReviewsIo.Domain;

public enum ProductKey
{
    Id = 0,
    Sku = 1,
    Gtin = 2,
    ManufacturerPartNumber = 3,
}
