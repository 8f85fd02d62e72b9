/*
 * Turns one TikTok order into a nopCommerce order, with its customer, addresses, items, notes and
 * inventory changes, and records the import on the plugin's order record. Non-cancelled line items
 * are grouped by SKU and mapped to products. Any unmapped group saves the record as Blocked and
 * returns before anything else is created. Amounts come from the TikTok payment block and line
 * items and are converted to the primary store currency by dividing by the order currency's rate
 * relative to the primary one. The record is saved as Imported before notes and items are added,
 * and every TikTok line, including cancelled ones, is then stored against it.
 */
using System.Globalization;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using MelveVo.Plugin.Marketplace.TikTokShop;
using MelveVo.Plugin.Marketplace.TikTokShop.Api;
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Services;

/// <summary>
/// Imports TikTok Shop orders as nopCommerce orders.
/// </summary>
public partial class TikTokShopManager
{
    protected virtual async Task<TikTokShopOrder> CreateOrderAsync(
        TikTokShopAccount account,
        TikTokShopRegionInfo region,
        TikTokOrder tikTokOrder,
        TikTokShopOrder record)
    {
        // The trimmed ID is what appears in notes, inventory messages and the import log.
        var tikTokOrderId = tikTokOrder.Id.Trim();
        var fulfilledByTikTok = IsFulfilledByTikTok(tikTokOrder);
        var allLineItems = tikTokOrder.LineItems ?? [];
        // Cancelled line items are left out of pricing and order items, but are still stored on
        // the record at the end.
        var lineItems = allLineItems.Where(item => !string.Equals(item.DisplayStatus, TikTokShopDefaults.StatusCancelled, StringComparison.InvariantCultureIgnoreCase)).ToList();
        // An order whose lines are all cancelled throws instead of producing an empty order.
        if (!lineItems.Any())
            throw new NopException("The TikTok Shop order does not contain an importable line item.");

        var groups = new List<(List<OrderLineItem> Items, Product Product, ProductAttributeCombination Combination)>();
        var notes = new List<string>();
        // Each TikTok line item counts as one unit. Lines that share a SKU ID become one order
        // item whose quantity is the group size, and a line with no SKU ID forms its own group by
        // line ID.
        foreach (var group in lineItems.GroupBy(item => string.IsNullOrEmpty(item.SkuId) ? item.Id : item.SkuId))
        {
            var first = group.First();
            var (product, combination, issue) = await FindOrderItemProductAsync(account, first);
            if (product is null)
            {
                // The first unmapped SKU blocks the whole order. No customer, address or order
                // exists yet at this point, so returning leaves nothing half-created.
                return await SaveOrderRecordAsync(account, record, tikTokOrder, TikTokShopOrderImportStatus.Blocked, 0,
                    trackingStatus: TikTokShopTrackingStatus.NotRequired,
                    error: $"The seller SKU '{first.SellerSku}' or TikTok SKU '{first.SkuId}' could not be mapped to an accessible product variant.");
            }

            // A mapping issue that still found a product is kept as an order note.
            if (!string.IsNullOrEmpty(issue))
                notes.Add($"{first.ProductName}: {issue}");

            groups.Add((group.ToList(), product, combination));
        }

        var virtualEmail = string.IsNullOrWhiteSpace(account.VirtualCustomerEmail)
            ? TikTokShopDefaults.DefaultVirtualCustomerEmail
            : account.VirtualCustomerEmail.Trim();
        var buyerEmail = tikTokOrder.BuyerEmail?.Trim();
        // The shared virtual customer is used when the account is set to one customer for all
        // orders, or when the buyer email is missing.
        var customerEmail = account.UseOneCustomerForAllOrders || string.IsNullOrEmpty(buyerEmail) ? virtualEmail : buyerEmail;

        // If the buyer email belongs to an existing customer for which IsTikTokShopCustomerAsync
        // returns false, the virtual email is used instead, so the order is not attached to that
        // customer.
        if (!string.Equals(customerEmail, virtualEmail, StringComparison.InvariantCultureIgnoreCase))
        {
            var existingCustomer = await _customerService.GetCustomerByEmailAsync(customerEmail);
            if (existingCustomer is not null && !await IsTikTokShopCustomerAsync(existingCustomer))
                customerEmail = virtualEmail;
        }

        var customer = await GetOrCreateCustomerAsync(customerEmail, account.StoreId);
        var store = await _storeService.GetStoreByIdAsync(account.StoreId);
        var primaryCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        // A primary rate of zero would make the rate division below fail, so the import stops
        // here.
        if (primaryCurrency is null || primaryCurrency.Rate == decimal.Zero)
            throw new NopException("The TikTok Shop order could not be converted into the default store currency.");

        var payment = tikTokOrder.Payment ?? new OrderPayment();
        // The payment currency takes precedence; the region currency is used when it is blank.
        var currencyCode = string.IsNullOrWhiteSpace(payment.Currency) ? region.CurrencyCode : payment.Currency.Trim();
        var customerCurrency = await _currencyService.GetCurrencyByCodeAsync(currencyCode);
        // Amounts are converted to the primary currency by dividing by this rate. With a primary
        // rate of 1 and an order currency rate of 0.8, currencyRate is 0.8 and 8.00 becomes 10.00.
        // An unknown or non-positive currency uses 1, which leaves amounts as TikTok sent them.
        var currencyRate = customerCurrency is not null && customerCurrency.Rate > decimal.Zero
            ? customerCurrency.Rate / primaryCurrency.Rate
            : decimal.One;

        // If any line carries item tax, prices are treated as before tax with the tax listed
        // separately; otherwise the sale price is treated as tax-inclusive.
        var salesTax = lineItems.Any(item => item.ItemTax?.Any() == true);
        var items = new List<(List<OrderLineItem> Items, Product Product, ProductAttributeCombination Combination, decimal UnitInclTax, decimal UnitExclTax, decimal Discount)>();
        var subTotalExclTax = decimal.Zero;
        var sellerDiscount = decimal.Zero;
        var platformDiscount = decimal.Zero;
        foreach (var (groupItems, product, combination) in groups)
        {
            var first = groupItems.First();
            var salePrice = ParseAmount(first.SalePrice);
            decimal unitInclTax;
            decimal unitExclTax;
            if (salesTax)
            {
                // Only the first line of a group sets the unit prices for the whole group. A sale
                // price of 10.00 with item taxes of 0.50 and 0.30 gives 10.80 including tax and
                // 10.00 excluding tax.
                unitInclTax = salePrice + (first.ItemTax?.Sum(tax => ParseAmount(tax.TaxAmount)) ?? decimal.Zero);
                unitExclTax = salePrice;
            }
            else
            {
                unitInclTax = salePrice;
                try
                {
                    // Backs the excluding-tax price out of the inclusive sale price using the
                    // store's tax rules. Any failure falls back to the sale price, leaving the
                    // unit without tax.
                    unitExclTax = (await _taxService.GetProductPriceAsync(product, product.TaxCategoryId, salePrice, false, customer, true)).price;
                }
                catch
                {
                    unitExclTax = salePrice;
                }
            }

            // The per-unit discount is the original price minus the sale price, never below zero.
            var discount = Math.Max(decimal.Zero, ParseAmount(first.OriginalPrice) - salePrice);
            // Seller and platform discounts are summed over every line only for the note below;
            // they do not change the unit prices.
            sellerDiscount += groupItems.Sum(item => ParseAmount(item.SellerDiscount));
            platformDiscount += groupItems.Sum(item => ParseAmount(item.PlatformDiscount));
            // The excluding-tax subtotal is built from unit prices times group size, while the
            // including-tax subtotal is taken from the payment block.
            subTotalExclTax += unitExclTax * groupItems.Count;
            items.Add((groupItems, product, combination, unitInclTax, unitExclTax, discount));
        }

        if (sellerDiscount > decimal.Zero || platformDiscount > decimal.Zero)
        {
            notes.Add(string.Format(CultureInfo.InvariantCulture,
                "TikTok Shop discounts: seller {0}, platform {1}. The unit price was imported after seller discounts; any platform discount affects the difference between the order total and the product subtotal.",
                sellerDiscount, platformDiscount, currencyCode));
        }

        var subTotalInclTax = ParseAmount(payment.SubTotal);
        var productTax = ParseAmount(payment.ProductTax);
        // Under listed tax, the payment subtotal is before tax, so product tax is added to get the
        // including-tax figure.
        if (salesTax)
            subTotalInclTax += productTax;

        var shippingInclTax = ParseAmount(payment.ShippingFee);
        var shippingFeeTax = ParseAmount(payment.ShippingFeeTax);
        shippingInclTax += shippingFeeTax;
        var lineShippingTax = allLineItems.Sum(item => ParseAmount(item.ShippingVatAmount));
        // Shipping excluding tax is the raw fee when a shipping fee tax is given. Otherwise it is
        // the fee minus the per-line shipping VAT, or the whole fee when there is none. A fee of
        // 5.00 with no fee tax and 0.83 of line VAT gives 5.00 including tax and 4.17 excluding.
        var shippingExclTax = shippingFeeTax > decimal.Zero
            ? ParseAmount(payment.ShippingFee)
            : lineShippingTax > decimal.Zero
                ? shippingInclTax - lineShippingTax
                : shippingInclTax;

        // Retail delivery, handling and insurance fees have no tax split, so they are added to
        // both shipping figures and recorded in a note.
        var additionalCharges = ParseAmount(payment.RetailDeliveryFee) + ParseAmount(payment.HandlingFee) + ParseAmount(payment.ItemInsuranceFee);
        if (additionalCharges > decimal.Zero)
        {
            shippingInclTax += additionalCharges;
            shippingExclTax += additionalCharges;
            notes.Add($"TikTok Shop delivery charges: retail {payment.RetailDeliveryFee ?? "0"}, handling {payment.HandlingFee ?? "0"}, insurance {payment.ItemInsuranceFee ?? "0"} {currencyCode}; included in the imported shipping amount.");
        }

        var tax = ParseAmount(payment.Tax);
        // When TikTok gives no positive tax, it is rebuilt from the gaps between the including-
        // and excluding-tax figures for subtotal and shipping, each gap floored at zero.
        if (tax <= decimal.Zero)
            tax = Math.Max(decimal.Zero, subTotalInclTax - subTotalExclTax) + Math.Max(decimal.Zero, shippingInclTax - shippingExclTax);

        var orderTotal = ParseAmount(payment.TotalAmount);
        // Likewise, a missing total becomes subtotal plus shipping, both including tax.
        if (orderTotal <= decimal.Zero)
            orderTotal = subTotalInclTax + shippingInclTax;

        // Shipping and billing are two address rows built from the same recipient data, so each
        // order reference has its own record.
        var shippingAddress = await PrepareAddressAsync(tikTokOrder.RecipientAddress, customer.Email, region);
        await _addressService.InsertAddressAsync(shippingAddress);
        var billingAddress = await PrepareAddressAsync(tikTokOrder.RecipientAddress, customer.Email, region);
        await _addressService.InsertAddressAsync(billingAddress);

        var languages = await _languageService.GetAllLanguagesAsync(storeId: account.StoreId);
        // The language part of the region locale, such as "en" from "en-GB", is matched first.
        // After that come English, then any store language, then any language at all.
        var regionLanguage = (region.Locale ?? string.Empty).Split('-')[0];
        var customerLanguage = languages.FirstOrDefault(language =>
                string.Equals(language.UniqueSeoCode, regionLanguage, StringComparison.InvariantCultureIgnoreCase))
            ?? languages.FirstOrDefault(language =>
                string.Equals(language.UniqueSeoCode, "en", StringComparison.InvariantCultureIgnoreCase))
            ?? languages.FirstOrDefault()
            ?? (await _languageService.GetAllLanguagesAsync())?.FirstOrDefault()
            ?? throw new NopException("No active nopCommerce language is available.");

        var status = tikTokOrder.Status?.Trim().ToUpperInvariant();
        var shippedBySeller = IsShippedBySeller(tikTokOrder);
        OrderStatus orderStatus;
        ShippingStatus shippingStatus;
        TikTokShopTrackingStatus trackingStatus;
        // Orders fulfilled by TikTok or already delivered are Complete and need no tracking, and
        // shipped orders stay Processing. Tracking is Pending only for unshipped or partly shipped
        // orders that the seller ships.
        if (fulfilledByTikTok || TikTokShopDefaults.DeliveredOrderStatuses.Contains(status))
        {
            orderStatus = OrderStatus.Complete;
            shippingStatus = ShippingStatus.Shipped;
            trackingStatus = TikTokShopTrackingStatus.NotRequired;
        }
        else if (TikTokShopDefaults.ShippedOrderStatuses.Contains(status))
        {
            orderStatus = OrderStatus.Processing;
            shippingStatus = ShippingStatus.Shipped;
            trackingStatus = TikTokShopTrackingStatus.NotRequired;
        }
        else if (status == TikTokShopDefaults.StatusPartiallyShipping)
        {
            trackingStatus = shippedBySeller ? TikTokShopTrackingStatus.Pending : TikTokShopTrackingStatus.NotRequired;
            shippingStatus = ShippingStatus.PartiallyShipped;
            orderStatus = OrderStatus.Processing;
        }
        else
        {
            trackingStatus = shippedBySeller ? TikTokShopTrackingStatus.Pending : TikTokShopTrackingStatus.NotRequired;
            shippingStatus = ShippingStatus.NotYetShipped;
            orderStatus = OrderStatus.Processing;
        }

        // A missing create time falls back to now, and a missing paid time falls back to the
        // create time.
        var created = TikTokShopHttpClient.FromUnixTime(tikTokOrder.CreateTime) ?? DateTime.UtcNow;
        var paidOn = TikTokShopHttpClient.FromUnixTime(tikTokOrder.PaidTime) ?? created;
        var order = new Order
        {
            StoreId = account.StoreId,
            OrderGuid = Guid.NewGuid(),
            CustomerId = customer.Id,
            CustomerLanguageId = customerLanguage.Id,
            CustomerTaxDisplayType = _taxSettings.TaxDisplayType,
            CustomerIp = "127.0.0.1",
            OrderSubtotalInclTax = TaxRoundIfNeeded(subTotalInclTax / currencyRate),
            OrderSubtotalExclTax = TaxRoundIfNeeded(subTotalExclTax / currencyRate),
            OrderSubTotalDiscountInclTax = decimal.Zero,
            OrderSubTotalDiscountExclTax = decimal.Zero,
            OrderShippingInclTax = TaxRoundIfNeeded(shippingInclTax / currencyRate),
            OrderShippingExclTax = TaxRoundIfNeeded(shippingExclTax / currencyRate),
            PaymentMethodAdditionalFeeInclTax = decimal.Zero,
            PaymentMethodAdditionalFeeExclTax = decimal.Zero,
            TaxRates = string.Empty,
            OrderTax = TaxRoundIfNeeded(tax / currencyRate),
            OrderTotal = TaxRoundIfNeeded(orderTotal / currencyRate),
            RefundedAmount = decimal.Zero,
            OrderDiscount = decimal.Zero,
            CheckoutAttributeDescription = string.Empty,
            CheckoutAttributesXml = string.Empty,
            CustomerCurrencyCode = customerCurrency?.CurrencyCode ?? currencyCode,
            CurrencyRate = currencyRate,
            AffiliateId = 0,
            OrderStatus = orderStatus,
            AllowStoringCreditCardNumber = false,
            CardType = string.Empty,
            CardName = string.Empty,
            CardNumber = string.Empty,
            MaskedCreditCardNumber = string.Empty,
            CardCvv2 = string.Empty,
            CardExpirationMonth = string.Empty,
            CardExpirationYear = string.Empty,
            PaymentMethodSystemName = TikTokShopDefaults.PaymentMethodSystemName,
            PaymentStatus = PaymentStatus.Paid,
            PaidDateUtc = paidOn,
            BillingAddressId = billingAddress.Id,
            ShippingAddressId = shippingAddress.Id,
            ShippingStatus = shippingStatus,
            ShippingMethod = GetShippingMethod(tikTokOrder),
            PickupInStore = false,
            ShippingRateComputationMethodSystemName = TikTokShopDefaults.ShippingRateComputationMethodSystemName,
            CustomValuesXml = null,
            VatNumber = string.Empty,
            CreatedOnUtc = created,
            CustomOrderNumber = string.Empty,
        };
        // The custom number is generated from the inserted order and written back with a second
        // update.
        await _orderService.InsertOrderAsync(order);
        order.CustomOrderNumber = _customNumberFormatter.GenerateOrderCustomNumber(order);
        await _orderService.UpdateOrderAsync(order);

        // The record is marked Imported with the order ID before notes, items and inventory are
        // handled, so a later failure still leaves it pointing at this order.
        record = await SaveOrderRecordAsync(account, record, tikTokOrder, TikTokShopOrderImportStatus.Imported, order.Id, error: null, trackingStatus: trackingStatus);

        var fulfillmentDeadline = TikTokShopHttpClient.FromUnixTime(tikTokOrder.RtsSlaTime);
        // The sentence about currency is added only when the order's currency code was not found.
        await AddOrderNoteAsync(order.Id,
            $"TikTok Shop order {tikTokOrderId} imported from {account.ShopName} ({account.Region}). Fulfillment type: {tikTokOrder.FulfillmentType}, shipping type: {tikTokOrder.ShippingType}, delivery option: {tikTokOrder.DeliveryOptionName}, ship by: {(fulfillmentDeadline.HasValue ? fulfillmentDeadline.Value.ToString("u", CultureInfo.InvariantCulture) : "not specified")}, buyer user ID: {tikTokOrder.UserId}."
            + (customerCurrency is null ? $" The customer's currency code '{currencyCode}' was not found; the store's primary currency was used." : string.Empty));
        // Orders shipped by TikTok but not fulfilled by TikTok get a Seller Center note. Other
        // orders the seller does not ship get a general note.
        if (string.Equals(tikTokOrder.ShippingType, TikTokShopDefaults.ShippingTypeTikTok, StringComparison.InvariantCultureIgnoreCase) && !fulfilledByTikTok)
            await AddOrderNoteAsync(order.Id, "This order uses TikTok shipping. The seller should mark it as shipped in TikTok Seller Center.");
        else if (!shippedBySeller && !fulfilledByTikTok)
            await AddOrderNoteAsync(order.Id, $"This order uses {tikTokOrder.ShippingType} shipping. Fulfillment or tracking update needs to be handled by the configured seller method.");
        if (!string.IsNullOrWhiteSpace(tikTokOrder.RecipientAddress?.DeliveryPreferences?.DropOffLocation))
            await AddOrderNoteAsync(order.Id, "Drop-off location: " + tikTokOrder.RecipientAddress.DeliveryPreferences.DropOffLocation.Trim());
        if (!string.IsNullOrWhiteSpace(tikTokOrder.BuyerMessage))
            await AddOrderNoteAsync(order.Id, "TikTok Shop buyer note: " + tikTokOrder.BuyerMessage.Trim());
        foreach (var note in notes)
            await AddOrderNoteAsync(order.Id, note);

        // Line totals are the unit price times quantity, converted and rounded. The discount uses
        // the same per-unit amount for both the including- and excluding-tax fields.
        foreach (var (groupItems, product, combination, unitInclTax, unitExclTax, discount) in items)
        {
            var quantity = groupItems.Count;
            var attributesXml = combination?.AttributesXml;
            var attributeDescription = string.IsNullOrEmpty(attributesXml)
                ? string.Empty
                : await _productAttributeFormatter.FormatAttributesAsync(product, attributesXml, customer, store);

            var orderItem = new OrderItem
            {
                OrderItemGuid = Guid.NewGuid(),
                OrderId = order.Id,
                ProductId = product.Id,
                UnitPriceInclTax = TaxRoundIfNeeded(unitInclTax / currencyRate),
                UnitPriceExclTax = TaxRoundIfNeeded(unitExclTax / currencyRate),
                PriceInclTax = TaxRoundIfNeeded(unitInclTax * quantity / currencyRate),
                PriceExclTax = TaxRoundIfNeeded(unitExclTax * quantity / currencyRate),
                OriginalProductCost = product.ProductCost,
                AttributeDescription = attributeDescription,
                AttributesXml = attributesXml,
                Quantity = quantity,
                DiscountAmountInclTax = TaxRoundIfNeeded(discount * quantity / currencyRate),
                DiscountAmountExclTax = TaxRoundIfNeeded(discount * quantity / currencyRate),
                DownloadCount = 0,
                IsDownloadActivated = false,
                LicenseDownloadId = 0,
                ItemWeight = product.Weight,
                RentalStartDateUtc = null,
                RentalEndDateUtc = null,
            };
            await _orderService.InsertOrderItemAsync(orderItem);

            // Every TikTok line in the group is stored against this one order item.
            foreach (var item in groupItems)
                await InsertLineItemAsync(record, item, orderItem.Id);

            // Stock drops by the group size only when the order is not fulfilled by TikTok;
            // TikTok-fulfilled orders leave inventory unchanged.
            if (!fulfilledByTikTok)
                await _productService.AdjustInventoryAsync(product, -quantity, attributesXml ?? string.Empty, $"TikTok Shop order {tikTokOrderId}");
        }

        // Cancelled lines are stored with order item ID 0, so the record holds every TikTok line.
        foreach (var item in allLineItems.Where(item => string.Equals(item.DisplayStatus, TikTokShopDefaults.StatusCancelled, StringComparison.InvariantCultureIgnoreCase)))
            await InsertLineItemAsync(record, item, 0);

        try
        {
            // Event handler failures are only logged and do not undo the import, which has already
            // been saved.
            await _eventPublisher.PublishAsync(new OrderPlacedEvent(order));
            await _eventPublisher.PublishAsync(new OrderPaidEvent(order));
        }
        catch (Exception exception)
        {
            await _logger.ErrorAsync($"{TikTokShopDefaults.SystemName}: Order {order.Id} events could not be processed completely. {exception.Message}", exception);
        }

        await _logService.LogAsync(account, TikTokShopLogType.Import, TikTokShopLogLevel.Information,
            $"Imported TikTok Shop order {tikTokOrderId} as nopCommerce order {order.CustomOrderNumber}. TikTok status: {tikTokOrder.Status}; import items: {lineItems.Count}.",
            orderId: order.Id, sku: tikTokOrderId);

        return record;
    }
}
