/*
 * Resolves a TikTok Shop item key to a catalog product and, when the key only matches a product
 * attribute combination, to that combination and the product that owns it. The account's
 * ProductKey setting decides which field is compared. A direct product match is tried first, and
 * the combination lookup only runs when that match fails IsValidProduct. Callers get a usable
 * product, optionally paired with its combination, or a pair of nulls.
 */
using System.Data;
using System.Globalization;
using MelveVo.Plugin.Marketplace.TikTokShop.Api;
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Messages;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Seo;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Web.Framework;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Services;

public partial class TikTokShopManager
{
    #region Methods

    /// <summary>
    /// Finds a product by the account's product key (GTIN, manufacturer part number, identifier or SKU),
    /// falling back to a product attribute combination with the same key.
    /// </summary>
    private async Task<(Product Product, ProductAttributeCombination Combination)> FindProductByKeyAsync(TikTokShopAccount account, string sku)
    {
        Product product = null;
        ProductAttributeCombination combination = null;

        switch (account.ProductKey)
        {
            case ProductKey.Gtin:
                // Deleted products are excluded. When several products share a GTIN, ordering by
                // Id picks the one with the lowest Id.
                product = await _productRepository.Table
                    .Where(p => !p.Deleted && p.Gtin == sku).OrderBy(x => x.Id).FirstOrDefaultAsync();
                // The combination query runs only when no valid product was found. The combination
                // query does not check a deleted flag; the owner is checked later instead.
                if (!IsValidProduct(product))
                    combination = await _productAttributeCombinationRepository.Table
                        .Where(x => x.Gtin == sku).OrderBy(x => x.Id).FirstOrDefaultAsync();
                break;

            case ProductKey.ManufacturerPartNumber:
                product = await _productRepository.Table
                    .Where(p => !p.Deleted && p.ManufacturerPartNumber == sku).OrderBy(x => x.Id).FirstOrDefaultAsync();
                if (!IsValidProduct(product))
                    combination = await _productAttributeCombinationRepository.Table
                        .Where(x => x.ManufacturerPartNumber == sku).OrderBy(x => x.Id).FirstOrDefaultAsync();
                break;

            case ProductKey.Id:
                // Id keys are parsed with the invariant culture. A key such as "AB12" does not
                // parse and leaves product null, and this case has no combination fallback, so the
                // method returns (null, null).
                if (int.TryParse(sku, NumberStyles.Integer, CultureInfo.InvariantCulture, out var productId))
                    product = await _productService.GetProductByIdAsync(productId);
                break;

            default:
                // Any other key setting, SKU included, goes through the product service's SKU
                // lookup, with a combination-SKU fallback.
                product = await _productService.GetProductBySkuAsync(sku);
                if (!IsValidProduct(product))
                    combination = await _productAttributeService.GetProductAttributeCombinationBySkuAsync(sku);
                break;
        }

        // A valid direct match wins and is returned with a null combination.
        if (IsValidProduct(product))
            return (product, null);

        if (combination != null)
        {
            // The combination's owning product is loaded and must also pass IsValidProduct;
            // otherwise the combination match is dropped.
            product = await _productService.GetProductByIdAsync(combination.ProductId);
            if (IsValidProduct(product))
                return (product, combination);
        }

        return (null, null);
    }
    #endregion
}
