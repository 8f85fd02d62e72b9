/*
 * Picks a TikTok brand id for a product and uploads the listing rows of one TikTok Shop account
 * product by product. UploadListingRowsAsync drops rows whose SKU has the skipped prefix and
 * checks the account region. It loads the store and all referenced products in one batch, then
 * uploads each distinct product through UploadProductAsync. Failures are counted in the shared run
 * result. Rate-limit exceptions are not caught, so they end the loop and reach the caller.
 */
using MelveVo.Plugin.Marketplace.TikTokShop.Api;
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Seo;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Web.Infrastructure;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Services;

public partial class TikTokShopManager
{
    /// <summary>
    /// Returns the id of a brand matching the product's manufacturer, else the account's default
    /// brand id, trimmed, or null when that default is blank.
    /// </summary>
    protected virtual async Task<string> GetBrandIdAsync(TikTokShopAccount account, Product product, string categoryId)
    {
        var manufacturer = await _listingBuilder.GetManufacturerNameAsync(product);
        // With no manufacturer name the brand lookup is skipped and only the account default
        // applies.
        if (!string.IsNullOrEmpty(manufacturer))
        {
            // A brand qualifies when its trimmed name equals the manufacturer ignoring case and it
            // is either approved and active, or pre-approved and not a T1 brand; the first such
            // brand wins.
            var approvedBrand = (await GetBrandsAsync(account, manufacturer, categoryId)).Brands
                .FirstOrDefault(item => string.Equals(item.Name?.Trim(), manufacturer, StringComparison.InvariantCultureIgnoreCase) &&
                    ((string.Equals(item.AuthorizedStatus, TikTokShopDefaults.BrandStatusApproved, StringComparison.InvariantCultureIgnoreCase) && string.Equals(item.BrandStatus, TikTokShopDefaults.BrandStatusActive, StringComparison.InvariantCultureIgnoreCase)) ||
                        (string.Equals(item.AuthorizedStatus, TikTokShopDefaults.BrandStatusPreApproved, StringComparison.InvariantCultureIgnoreCase) && !item.IsT1Brand)));
            if (approvedBrand != null)
                return approvedBrand.Id;
        }

        return string.IsNullOrWhiteSpace(account.DefaultBrandId) ? null : account.DefaultBrandId.Trim();
    }

    protected virtual async Task UploadListingRowsAsync(
        TikTokShopAccount account,
        IList<TikTokShopListing> listings,
        bool force,
        TikTokShopRunResult result)
    {
        listings = listings.Where(listing => !listing.Sku.StartsWith(TikTokShopDefaults.SkippedSkuPrefix, StringComparison.InvariantCulture)).ToList();
        if (!listings.Any())
            return;

        var region = TikTokShopAccountService.GetRegion(account);
        if (region == null)
        {
            result.Errors.Add($"{account.Name}: Unsupported TikTok Shop region.");
            return;
        }

        var store = await _storeService.GetStoreByIdAsync(account.StoreId);
        // Products are keyed by id, so a listing whose product no longer exists passes null
        // through GetValueOrDefault while its id is still given separately.
        var products = (await _productService.GetProductsByIdsAsync(listings.Select(listing => listing.ProductId).Distinct().ToArray())).ToDictionary(product => product.Id);
        foreach (var productId in listings.Select(listing => listing.ProductId).Distinct())
        {
            try
            {
                await UploadProductAsync(account, region, store, products.GetValueOrDefault(productId), productId, force, result);
            }
            catch (Exception exception) when (exception is not TikTokShopRateLimitException)
            {
                result.Failed++;
                // Rows are reloaded for this product and account rather than taken from the passed
                // list, so every non-skipped row of the product is marked failed.
                var productRows = (await _listingService.GetListingsByProductAsync(productId, account.Id))
                    .Where(row => !row.Sku.StartsWith(TikTokShopDefaults.SkippedSkuPrefix, StringComparison.InvariantCulture)).ToList();
                if (productRows.Any())
                    await FailListingAsync(account, productRows, exception.Message, null, exception.ToString(), false);
            }
        }
    }
}
