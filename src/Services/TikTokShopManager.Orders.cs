/*
 * Maps TikTok Shop order line items to nopCommerce catalog products and keeps a local record of
 * each TikTok order in step with TikTok's data. Product lookup walks a chain of fallbacks: the
 * listing row for the TikTok SKU ID, then the product-level listing row for the TikTok product ID,
 * then a seller-SKU search, then a placeholder product made on an earlier import, and last the
 * account's unknown-product behaviour. SaveOrderRecordAsync inserts or updates the order record
 * and uses ApplyOrderData to copy the order fields. GetShippingMethod builds the shipping method
 * label from the fulfilment and delivery data.
 */
using MelveVo.Plugin.Marketplace.TikTokShop.Api;
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Services;

/// <summary>
/// TikTok Shop manager API.
/// </summary>
public partial class TikTokShopManager
{
    /// <summary>
    /// Returns a product, an optional combination and an optional message. The product is null only
    /// on the SkipOrder path. The message is set only when a parent listing's SKU name matches no
    /// combination.
    /// </summary>
    protected virtual async Task<(Nop.Core.Domain.Catalog.Product Product, Nop.Core.Domain.Catalog.ProductAttributeCombination Combination, string AttributesNotFoundMessage)> FindOrderItemProductAsync(
        TikTokShopAccount account,
        OrderLineItem lineItem)
    {
        // A null seller SKU becomes empty. It feeds the seller-SKU search and the placeholder SKU
        // below.
        string sellerSku = lineItem.SellerSku?.Trim() ?? string.Empty;

        var skuRow = await _listingService.GetListingByTikTokSkuIdAsync(account.Id, lineItem.SkuId);
        if (skuRow is not null)
        {
            var product = await _productService.GetProductByIdAsync(skuRow.ProductId);
            if (IsValidProduct(product))
            {
                // A CombinationId of 0 means the row maps to the whole product, so only positive
                // ids are looked up.
                ProductAttributeCombination combination = skuRow.CombinationId > 0
                    ? await _productAttributeService.GetProductAttributeCombinationByIdAsync(skuRow.CombinationId)
                    : null;
                return (product, combination, null);
            }
        }

        var productRows = await _listingService.GetListingsByTikTokProductIdAsync(account.Id, lineItem.ProductId);
        // Only product-level rows (CombinationId 0) count here. If there are several, the first
        // one wins.
        var productRow = productRows.FirstOrDefault(row => row.CombinationId == 0);
        if (productRow is not null)
        {
            var product = await _productService.GetProductByIdAsync(productRow.ProductId);
            if (IsValidProduct(product))
            {
                // A non-parent row maps straight to a simple product. A parent row needs its
                // variant found by matching the line item's SKU name.
                if (!productRow.IsParent)
                    return (product, null, null);

                ProductAttributeCombination combination = await FindCombinationBySkuNameAsync(product, lineItem.SkuName);
                // The product is still returned when no combination matches. The message is only
                // built when there was a SKU name to match against.
                string notFoundMessage = combination is null && !string.IsNullOrWhiteSpace(lineItem.SkuName)
                    ? $"Combination by attribute was not found: {lineItem.SkuName}"
                    : null;
                return (product, combination, notFoundMessage);
            }
        }

        (var productBySku, var combinationBySku) = await FindProductBySkuAsync(account, sellerSku);
        if (productBySku is not null)
            return (productBySku, combinationBySku, null);

        // The seller SKU is preferred, and the TikTok SKU ID is used only when the seller SKU is
        // empty. For example, seller SKU "ABC" gives prefix + "ABC". Looking this SKU up first
        // means repeated imports reuse one placeholder instead of inserting duplicates.
        var unknownProductSku = TikTokShopDefaults.UnknownProductSkuPrefix + (string.IsNullOrEmpty(sellerSku) ? lineItem.SkuId : sellerSku);
        var unknownProduct = await _productService.GetProductBySkuAsync(unknownProductSku);
        if (IsValidProduct(unknownProduct))
            return (unknownProduct, null, null);

        // Any behaviour value not handled here falls through to creating a placeholder for this
        // item.
        switch (account.UnknownProductBehaviour)
        {
            case UnknownProductBehaviour.UseOneVirtualProduct:
                var virtualProduct = await _productService.GetProductBySkuAsync(TikTokShopDefaults.VirtualProductSku);
                if (IsValidProduct(virtualProduct))
                    return (virtualProduct, null, null);

                // The shared virtual product is created once, with price 0. Later calls find it by
                // VirtualProductSku above.
                virtualProduct = CreateUnpublishedProduct(TikTokShopDefaults.VirtualProductSku, TikTokShopDefaults.VirtualProductName, 0);
                await _productService.InsertProductAsync(virtualProduct);

                return (virtualProduct, null, null);
            // Returns an all-null tuple, the only path here that yields no product.
            case UnknownProductBehaviour.SkipOrder:
                return (null, null, null);
        }

        // With no product name, the name becomes "TikTok product {ProductId}". A SKU name is
        // appended in parentheses, so "Mug" plus "Red" gives "Mug (Red)".
        var name = string.IsNullOrWhiteSpace(lineItem.ProductName)
            ? $"TikTok product {lineItem.ProductId}".Trim()
            : lineItem.ProductName.Trim();
        if (!string.IsNullOrWhiteSpace(lineItem.SkuName))
            name += $" ({lineItem.SkuName.Trim()})";

        // The price comes from the line item's sale price, so the placeholder carries a usable
        // unit price.
        unknownProduct = CreateUnpublishedProduct(unknownProductSku, name, ParseAmount(lineItem.SalePrice));

        await _productService.InsertProductAsync(unknownProduct);

        // Logged after the insert, so that unknownProduct.Id holds the newly assigned id.
        await _logService.LogAsync(
            account,
            TikTokShopLogType.HandleOders,
            TikTokShopLogLevel.Information,
            $"Unknown TikTok Shop product was done unpublished. Seller SKU: {sellerSku}, External SKU ID: {lineItem.SkuId}, Product name: {name}",
            null,
            0,
            unknownProduct.Id,
            sellerSku);

        return (unknownProduct, null, null);
    }

    /// <summary>
    /// Builds a hidden simple product. Sku and Name are clipped to 400 characters, order quantity
    /// is limited to 1 to 10000, and stock is not managed, so the product does not need an
    /// inventory level.
    /// </summary>
    protected static Nop.Core.Domain.Catalog.Product CreateUnpublishedProduct(string sku, string name, decimal price)
    {
        var now = DateTime.UtcNow;
        return new Nop.Core.Domain.Catalog.Product
        {
            ProductType = Nop.Core.Domain.Catalog.ProductType.SimpleProduct,
            VisibleIndividually = true,
            Sku = Nop.Core.CommonHelper.EnsureMaximumLength(sku, 400),
            Name = Nop.Core.CommonHelper.EnsureMaximumLength(name, 400),
            Published = false,
            Price = price,
            OrderMinimumQuantity = 1,
            OrderMaximumQuantity = 10000,
            LowStockActivity = Nop.Core.Domain.Catalog.LowStockActivity.Nothing,
            ManageInventoryMethod = Nop.Core.Domain.Catalog.ManageInventoryMethod.DontManageStock,
            IsShipEnabled = true,
            CreatedOnUtc = now,
            UpdatedOnUtc = now
        };
    }

    /// <summary>
    /// String fields are cut to fixed maximum lengths. Each timestamp keeps its stored value when
    /// FromUnixTime returns null, so a missing time from TikTok never erases one already saved.
    /// </summary>
    protected static void ApplyOrderData(TikTokShopOrder record, TikTokOrder tikTokOrder)
    {
        record.TikTokStatus = Nop.Core.CommonHelper.EnsureMaximumLength(tikTokOrder.Status, 30);
        record.FulfillmentType = Nop.Core.CommonHelper.EnsureMaximumLength(tikTokOrder.FulfillmentType, 40);
        record.ShippingType = Nop.Core.CommonHelper.EnsureMaximumLength(tikTokOrder.ShippingType, 20);
        record.DeliveryOptionId = Nop.Core.CommonHelper.EnsureMaximumLength(tikTokOrder.DeliveryOptionId, 50);
        record.WarehouseId = Nop.Core.CommonHelper.EnsureMaximumLength(tikTokOrder.WarehouseId, 50);
        record.BuyerUserId = Nop.Core.CommonHelper.EnsureMaximumLength(tikTokOrder.UserId, 50);
        record.BuyerRequestCancel = tikTokOrder.IsBuyerRequestCancel;
        record.CreateTimeUtc = TikTokShopHttpClient.FromUnixTime(tikTokOrder.CreateTime) ?? record.CreateTimeUtc;
        record.PaidTimeUtc = TikTokShopHttpClient.FromUnixTime(tikTokOrder.PaidTime) ?? record.PaidTimeUtc;
        record.UpdateTimeUtc = TikTokShopHttpClient.FromUnixTime(tikTokOrder.UpdateTime) ?? record.UpdateTimeUtc;
        record.RtsSlaTimeUtc = TikTokShopHttpClient.FromUnixTime(tikTokOrder.RtsSlaTime) ?? record.RtsSlaTimeUtc;
    }

    /// <summary>
    /// Upserts the order record. A null record creates a new one, tied to the account and the
    /// trimmed TikTok order id. StoreId, OrderId, both statuses and LastError are overwritten on
    /// every call, and the error is clipped to 4000 characters.
    /// </summary>
    protected virtual async Task<TikTokShopOrder> SaveOrderRecordAsync(
        TikTokShopAccount account,
        TikTokShopOrder record,
        TikTokOrder tikTokOrder,
        TikTokShopOrderImportStatus importStatus,
        int orderId,
        TikTokShopTrackingStatus trackingStatus,
        string error)
    {
        var now = DateTime.UtcNow;
        // Captured before record is replaced below; after that, the null test could no longer tell
        // insert from update.
        bool isNew = record is null;
        if (record is null)
        {
            record = new TikTokShopOrder
            {
                AccountId = account.Id,
                TikTokOrderId = tikTokOrder.Id.Trim(),
                CreatedOnUtc = now
            };
        }

        record.StoreId = account.StoreId;
        record.OrderId = orderId;
        ApplyOrderData(record, tikTokOrder);
        record.ImportStatus = importStatus;
        record.TrackingStatus = trackingStatus;
        record.LastError = Nop.Core.CommonHelper.EnsureMaximumLength(error, 4000);
        record.UpdatedOnUtc = now;

        if (isNew)
            await _tikTokOrderService.InsertAsync(record);
        else
            await _tikTokOrderService.UpdateAsync(record);

        return record;
    }

    /// <summary>
    /// Checks in priority order: fulfilled by TikTok, then the prefix plus the delivery option
    /// name, then a case-insensitive ShippingType match. If none apply, the bare prefix is
    /// returned.
    /// </summary>
    protected static string GetShippingMethod(TikTokOrder tikTokOrder)
    {
        if (IsFulfilledByTikTok(tikTokOrder))
            return TikTokShopDefaults.FulfilledByTikTokShippingMethod;

        if (!string.IsNullOrWhiteSpace(tikTokOrder.DeliveryOptionName))
            return TikTokShopDefaults.ShippingMethodPrefix + " - " + tikTokOrder.DeliveryOptionName.Trim();

        return string.Equals(tikTokOrder.ShippingType, TikTokShopDefaults.ShippingTypeTikTok, StringComparison.InvariantCultureIgnoreCase)
            ? TikTokShopDefaults.TikTokShippingMethod
            : TikTokShopDefaults.ShippingMethodPrefix;
    }
}
