using MelveVo.Plugin.Misc.ReviewsIo.Domain;

namespace MelveVo.Plugin.Misc.ReviewsIo.Extensions;

/// <summary>
/// nopCommerce product-related extensions for the Reviews.io plugin
/// </summary>
public static class ProductExtensions
{
    #region Methods

    /// <summary>
    /// Get the product identifier value based on the configured product key
    /// </summary>
    /// <param name="product">Product to inspect</param>
    /// <param name="productKey">Product key the plugin is configured to use</param>
    /// <returns>The value of the configured key, or empty string when unavailable</returns>
    public static string GetProductKey(this Nop.Core.Domain.Catalog.Product product, ProductKey productKey)
    {
        if (product == null)
            return string.Empty;
        switch (productKey)
        {
            case ProductKey.Id: return product.Id.ToString().Trim();
            case ProductKey.ManufacturerPartNumber: return (product.ManufacturerPartNumber ?? string.Empty).Trim();
            case ProductKey.Sku: return (product.Sku ?? string.Empty).Trim();
            case ProductKey.Gtin: return (product.Gtin ?? string.Empty).Trim();
            default: return string.Empty;
        }
    }

    /// <summary>
    /// Get the product attribute combination identifier value based on the configured product key
    /// </summary>
    /// <param name="combination">Attribute combination to inspect</param>
    /// <param name="productKey">Product key the plugin is configured to use</param>
    /// <returns>The value of the configured key, or empty string when unavailable</returns>
    public static string GetCombinationKey(this Nop.Core.Domain.Catalog.ProductAttributeCombination combination, ProductKey productKey)
    {
        if (combination == null)
            return string.Empty;
        switch (productKey)
        {
            case ProductKey.ManufacturerPartNumber: return (combination.ManufacturerPartNumber ?? string.Empty).Trim();
            case ProductKey.Sku: return (combination.Sku ?? string.Empty).Trim();
            case ProductKey.Gtin: return (combination.Gtin ?? string.Empty).Trim();
            default: return string.Empty;
        }
    }

    #endregion
}
