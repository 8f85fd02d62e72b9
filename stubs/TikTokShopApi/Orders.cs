// Stands in for the TikTok Shop Open API: buyer orders (search by time window, detail), delivery option
// shipping providers, packages (mark shipped, ship, detail), cancellations (search, approve, seller
// cancel) and aftersale eligibility.
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace TikTokShopApi;

public partial class ShopState
{
    private const string AwaitingShipment = "AWAITING_SHIPMENT", PartiallyShipping = "PARTIALLY_SHIPPING", InTransit = "IN_TRANSIT", Cancelled = "CANCELLED";
    private const string ToFulfill = "TO_FULFILL", Shipped = "SHIPPED", CancelPending = "CANCELLATION_PENDING", CancelCompleted = "CANCELLATION_COMPLETED";
    private const string SellerRequest = "SELLER_REQUEST";

    private static string Money(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);

    private static decimal Amount(string value) => decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) ? amount : 0;

    /// <summary>Seeds an order: times relative to start, one line item per unit, one package, payment totals.</summary>
    private void AddSeedOrder(Order order, long now)
    {
        order.CreateTime = now - 60L * (order.CreatedMinutesAgo ?? 60);
        order.UpdateTime = now - 60L * (order.UpdatedMinutesAgo ?? order.CreatedMinutesAgo ?? 60);
        order.PaidTime ??= order.CreateTime + 300;
        order.RtsSlaTime ??= order.CreateTime + 2 * 86400;
        (order.CreatedMinutesAgo, order.UpdatedMinutesAgo) = (null, null);

        var units = new List<LineItem>();
        foreach (var line in order.LineItems)
        {
            for (var unit = 0; unit < (line.Quantity ?? 1); unit++)
            {
                var copy = Json.From(line).ToObject<LineItem>(Json.Serializer);
                (copy.Id, copy.Quantity, copy.DisplayStatus, copy.RtsTime) = (NewId(), null, order.Status, order.RtsSlaTime);
                (copy.Currency, copy.OriginalPrice) = (copy.Currency ?? Seed.Shop.Currency, copy.OriginalPrice ?? copy.SalePrice);
                units.Add(copy);
            }
        }
        order.LineItems = units;

        var package = new Package { Id = NewId(), OrderId = order.Id, Status = order.Status == AwaitingShipment ? ToFulfill : Shipped, LineItemIds = units.Select(line => line.Id).ToList() };
        _packages[package.Id] = package;
        units.ForEach(line => (line.PackageId, line.PackageStatus) = (package.Id, package.Status));
        order.Packages = [new JObject { ["id"] = package.Id }];

        var payment = order.Payment ??= new JObject();
        var subTotal = units.Sum(line => Amount(line.SalePrice));
        payment["currency"] ??= Seed.Shop.Currency;
        (payment["sub_total"], payment["total_amount"]) = (Money(subTotal), Money(subTotal + Amount((string)payment["shipping_fee"]) + Amount((string)payment["tax"])));
        payment["original_total_product_price"] = Money(units.Sum(line => Amount(line.OriginalPrice)));
        payment["seller_discount"] = Money(units.Sum(line => Amount(line.SellerDiscount)));
        _orders.Add(order);
    }

    private void AddSeedCancellation(Cancellation cancellation, long now)
    {
        var order = _orders.First(item => item.Id == cancellation.OrderId);
        cancellation.CreateTime = cancellation.UpdateTime = now - 60L * (cancellation.CreatedMinutesAgo ?? 30);
        cancellation.CreatedMinutesAgo = null;
        cancellation.CancelLineItems = order.LineItems.Select(line => new JObject { ["cancel_line_item_id"] = NewId(), ["order_line_item_id"] = line.Id, ["sku_id"] = line.SkuId }).ToList();
        cancellation.SellerNextActionResponse ??= [new JObject { ["action"] = "RESPOND_CANCELLATION", ["deadline"] = cancellation.CreateTime + 2 * 86400 }];
        if (cancellation.CancelStatus == CancelPending)
            (order.IsBuyerRequestCancel, order.RequestCancelTime, order.UpdateTime) = (true, cancellation.CreateTime, Math.Max(order.UpdateTime ?? 0, cancellation.CreateTime.Value));
        _cancellations.Add(cancellation);
    }

    private Order FindOrder(string id) => _orders.FirstOrDefault(order => order.Id == id);

    private bool HasPendingCancellation(Order order) => _cancellations.Any(item => item.OrderId == order.Id && item.CancelStatus == CancelPending);

    private ApiResult GetOrders(string ids)
    {
        var list = ids.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct().ToList();
        if (list.Count > 50)
            return Fail(Codes.InvalidParameter, "At most 50 order ids per call.");
        return Ok(new { orders = list.Select(FindOrder).Where(order => order != null).ToList() });
    }

    private ApiResult SearchOrders(JObject body, ApiRequest r)
    {
        var (offset, size, error) = Page(r, 20);
        if (error != null)
            return error;

        bool Within(long? value, string prefix) =>
            (body[prefix + "_ge"]?.Type is not JTokenType.Integer || value >= (long)body[prefix + "_ge"])
            && (body[prefix + "_lt"]?.Type is not JTokenType.Integer || value < (long)body[prefix + "_lt"]);
        var status = (string)body["order_status"];
        var shippingType = (string)body["shipping_type"];
        var buyerCancel = (bool?)body["is_buyer_request_cancel"];

        var matches = _orders.Where(order => Within(order.CreateTime, "create_time") && Within(order.UpdateTime, "update_time")
                && (status == null || order.Status == status) && (shippingType == null || order.ShippingType == shippingType)
                && (buyerCancel == null || order.IsBuyerRequestCancel == buyerCancel));
        Func<Order, long?> key = r.Q("sort_field") == "update_time" ? order => order.UpdateTime : order => order.CreateTime;
        var sorted = (r.Q("sort_order") == "ASC" ? matches.OrderBy(key) : matches.OrderByDescending(key)).ToList();
        var (page, next) = Slice(sorted, offset, size);
        return Ok(new { orders = page, total_count = sorted.Count, next_page_token = next });
    }

    private ApiResult GetShippingProviders(string deliveryOptionId) =>
        Seed.DeliveryOptions.FirstOrDefault(option => option.Id == deliveryOptionId) is { } option
            ? Ok(new { shipping_providers = option.ShippingProviders })
            : Fail(Codes.InvalidParameter, $"Delivery option {deliveryOptionId} does not exist.");

    /// <summary>Checks that an order can take a shipment; null when it can.</summary>
    private ApiResult ShipmentError(Order order, string trackingNumber, string providerId, out JObject provider)
    {
        provider = Seed.DeliveryOptions.FirstOrDefault(option => option.Id == order.DeliveryOptionId)?.ShippingProviders
            .FirstOrDefault(item => (string)item["id"] == providerId);
        if (order.Status == Cancelled)
            return Fail(Codes.InvalidParameter, $"Order {order.Id} is cancelled.");
        if (HasPendingCancellation(order))
            return Fail(Codes.AftersalePending, $"Order {order.Id} has a pending cancellation request.");
        if (string.IsNullOrWhiteSpace(trackingNumber) || trackingNumber.Trim().Length is < 4 or > 50)
            return Fail(Codes.InvalidParameter, "tracking_number must have 4-50 characters.");
        return provider == null ? Fail(Codes.InvalidParameter, $"Shipping provider {providerId} is not offered by delivery option {order.DeliveryOptionId}.") : null;
    }

    /// <summary>Marks line items of an order as shipped: the package is shipped, split off when only some of its items are given.</summary>
    private ApiResult MarkPackageAsShipped(string orderId, JObject body)
    {
        var order = FindOrder(orderId);
        if (order == null)
            return Fail(Codes.OrderNotFound, $"Order {orderId} was not found.");

        var trackingNumber = (string)body["tracking_number"];
        if (ShipmentError(order, trackingNumber, (string)body["shipping_provider_id"], out var provider) is { } error)
            return error;

        var ids = body["order_line_item_ids"]?.Values<string>().ToList() ?? [];
        var lines = ids.Count == 0
            ? order.LineItems.Where(line => line.DisplayStatus != Cancelled && line.PackageStatus != Shipped).ToList()
            : ids.Select(id => order.LineItems.FirstOrDefault(line => line.Id == id)).ToList();
        if (lines.Count == 0 || lines.Any(line => line == null))
            return Fail(Codes.InvalidParameter, $"order_line_item_ids must be line items of order {orderId}.");
        if (lines.Any(line => line.PackageStatus == Shipped))
            return Fail(Codes.AlreadyShipped, "Some line items are already shipped.");
        if (lines.Any(line => line.DisplayStatus == Cancelled))
            return Fail(Codes.InvalidParameter, "Some line items are cancelled.");

        var current = lines.Select(line => line.PackageId).Distinct().ToList();
        var package = current.Count == 1 && _packages.TryGetValue(current[0] ?? string.Empty, out var existing) && existing.LineItemIds.Count == lines.Count
            ? existing
            : new Package { Id = NewId(), OrderId = order.Id };
        if (!_packages.ContainsKey(package.Id))
        {
            foreach (var old in _packages.Values.Where(item => item.OrderId == order.Id).ToList())
            {
                old.LineItemIds.RemoveAll(id => lines.Any(line => line.Id == id));
                if (old.LineItemIds.Count == 0)
                    _packages.Remove(old.Id);
            }
            package.LineItemIds = lines.Select(line => line.Id).ToList();
            _packages[package.Id] = package;
        }

        Ship(order, package, trackingNumber.Trim(), provider);
        return Ok(new { order_id = order.Id, order_line_item_ids = package.LineItemIds, package_id = package.Id });
    }

    private ApiResult ShipPackage(string packageId, JObject body)
    {
        if (!_packages.TryGetValue(packageId, out var package))
            return Fail(Codes.InvalidParameter, $"Package {packageId} was not found.");
        if (package.Status == Shipped)
            return Fail(Codes.AlreadyShipped, $"Package {packageId} is already shipped.");

        var order = FindOrder(package.OrderId);
        var trackingNumber = (string)body["self_shipment"]?["tracking_number"];
        if (ShipmentError(order, trackingNumber, (string)body["self_shipment"]?["shipping_provider_id"], out var provider) is { } error)
            return error;

        Ship(order, package, trackingNumber.Trim(), provider);
        return Ok();
    }

    private void Ship(Order order, Package package, string trackingNumber, JObject provider)
    {
        (package.Status, package.TrackingNumber, package.ShippingProviderId, package.ShippingProviderName) = (Shipped, trackingNumber, (string)provider["id"], (string)provider["name"]);
        foreach (var line in order.LineItems.Where(line => package.LineItemIds.Contains(line.Id)))
        {
            (line.PackageId, line.PackageStatus, line.DisplayStatus) = (package.Id, Shipped, InTransit);
            (line.TrackingNumber, line.ShippingProviderId, line.ShippingProviderName) = (package.TrackingNumber, package.ShippingProviderId, package.ShippingProviderName);
        }
        (order.TrackingNumber, order.ShippingProviderId, order.ShippingProvider) = (package.TrackingNumber, package.ShippingProviderId, package.ShippingProviderName);
        Recompute(order);
    }

    /// <summary>Order status and package list after a shipment or a cancellation.</summary>
    private void Recompute(Order order)
    {
        var active = order.LineItems.Where(line => line.DisplayStatus != Cancelled).ToList();
        var shipped = active.Count(line => line.PackageStatus == Shipped);
        order.Status = active.Count == 0 ? Cancelled : shipped == 0 ? AwaitingShipment : shipped == active.Count ? InTransit : PartiallyShipping;
        order.Packages = _packages.Values.Where(package => package.OrderId == order.Id).Select(package => new JObject { ["id"] = package.Id }).ToList();
        order.UpdateTime = Now;
    }

    private ApiResult GetPackageDetail(string packageId)
    {
        if (!_packages.TryGetValue(packageId, out var package))
            return Fail(Codes.InvalidParameter, $"Package {packageId} was not found.");

        var order = FindOrder(package.OrderId);
        return Ok(new
        {
            package_id = package.Id, package_status = package.Status, shipping_type = order.ShippingType, delivery_option_id = order.DeliveryOptionId,
            tracking_number = package.TrackingNumber, shipping_provider_id = package.ShippingProviderId, shipping_provider_name = package.ShippingProviderName,
            order_line_item_ids = package.LineItemIds, orders = new[] { new { id = order.Id } }
        });
    }

    /// <summary>Cancels line items of an order (all when ids is null) and drops their unshipped packages.</summary>
    private void CancelLines(Order order, IEnumerable<string> ids, string reason, string user)
    {
        var set = ids?.ToHashSet();
        foreach (var line in order.LineItems.Where(line => (set == null || set.Contains(line.Id)) && line.PackageStatus != Shipped))
        {
            (line.DisplayStatus, line.CancelReason, line.CancelUser) = (Cancelled, reason, user);
            _packages.GetValueOrDefault(line.PackageId ?? string.Empty)?.LineItemIds.Remove(line.Id);
            (line.PackageId, line.PackageStatus) = (null, null);
        }
        foreach (var empty in _packages.Values.Where(package => package.OrderId == order.Id && package.LineItemIds.Count == 0).ToList())
            _packages.Remove(empty.Id);

        order.IsBuyerRequestCancel = false;
        Recompute(order);
        if (order.Status == Cancelled)
            (order.CancelTime, order.CancelReason, order.CancellationInitiator) = (Now, reason, user);
    }

    private ApiResult CancelOrder(JObject body)
    {
        var order = FindOrder((string)body["order_id"]);
        var reason = (string)body["cancel_reason"];
        if (order == null)
            return Fail(Codes.OrderNotFound, $"Order {body["order_id"]} was not found.");
        if (HasPendingCancellation(order))
            return Fail(Codes.AftersalePending, $"Order {order.Id} has a pending cancellation request.");
        if (order.Status != AwaitingShipment)
            return Fail(Codes.InvalidParameter, $"Order {order.Id} cannot be cancelled in status {order.Status}.");
        if (!Seed.CancelReasons.Contains(reason ?? string.Empty, StringComparer.InvariantCultureIgnoreCase))
            return Fail(Codes.InvalidParameter, $"cancel_reason must be one of: {string.Join(", ", Seed.CancelReasons)}.");

        var cancellation = new Cancellation
        {
            CancelId = NewId(), OrderId = order.Id, CancelType = "SELLER_CANCEL", CancelStatus = CancelCompleted, Role = "SELLER",
            CancelReason = reason, CancelReasonText = reason, CreateTime = Now, UpdateTime = Now, ShouldReplenishStock = true,
            CancelLineItems = order.LineItems.Where(line => line.DisplayStatus != Cancelled)
                .Select(line => new JObject { ["cancel_line_item_id"] = NewId(), ["order_line_item_id"] = line.Id, ["sku_id"] = line.SkuId }).ToList()
        };
        _cancellations.Add(cancellation);
        CancelLines(order, null, reason, "SELLER");
        return Ok(new { cancel_id = cancellation.CancelId, cancel_status = cancellation.CancelStatus });
    }

    private ApiResult SearchCancellations(JObject body)
    {
        List<string> Values(string key) => body[key]?.Values<string>().ToList() is { Count: > 0 } list ? list : null;
        var (orderIds, types, statuses) = (Values("order_ids"), Values("cancel_types"), Values("cancel_status"));
        var (from, to) = ((long?)body["create_time_ge"], (long?)body["create_time_lt"]);

        var matches = _cancellations
            .Where(item => (orderIds == null || orderIds.Contains(item.OrderId)) && (types == null || types.Contains(item.CancelType))
                && (statuses == null || statuses.Contains(item.CancelStatus)) && (from == null || item.CreateTime >= from) && (to == null || item.CreateTime < to))
            .OrderByDescending(item => item.CreateTime).ToList();
        // This stub answers with every match in a single page and an empty next_page_token,
        // ignoring page_size and page_token, unlike the TikTok Shop API, which pages cancellation
        // search results.
        return Ok(new { cancellations = matches, total_count = matches.Count, next_page_token = string.Empty });
    }

    private ApiResult ApproveCancellation(string cancelId)
    {
        var cancellation = _cancellations.FirstOrDefault(item => item.CancelId == cancelId);
        if (cancellation == null)
            return Fail(Codes.InvalidParameter, $"Cancellation {cancelId} was not found.");
        if (cancellation.CancelStatus != CancelPending || cancellation.Role != "BUYER")
            return Fail(Codes.InvalidParameter, $"Cancellation {cancelId} is {cancellation.CancelStatus}; only pending buyer requests can be approved.");

        (cancellation.CancelStatus, cancellation.UpdateTime, cancellation.SellerNextActionResponse) = (CancelCompleted, Now, []);
        CancelLines(FindOrder(cancellation.OrderId), cancellation.CancelLineItems.Select(item => (string)item["order_line_item_id"]), cancellation.CancelReason, "BUYER");
        return Ok();
    }

    /// <summary>Whether the seller may cancel each SKU of the order, with the reasons it may give.</summary>
    private ApiResult GetAftersaleEligibility(string orderId)
    {
        var order = FindOrder(orderId);
        if (order == null)
            return Fail(Codes.OrderNotFound, $"Order {orderId} was not found.");

        var pending = HasPendingCancellation(order);
        return Ok(new
        {
            sku_eligibility = order.LineItems.GroupBy(line => line.SkuId).Select(group =>
            {
                var reason = group.All(line => line.DisplayStatus == Cancelled) ? "The line items are cancelled."
                    : group.Any(line => line.PackageStatus == Shipped) ? "The line items are already shipped."
                    : pending ? "The buyer has a pending cancellation request."
                    : order.Status is AwaitingShipment ? null : $"The order is {order.Status}.";
                var eligibility = new
                {
                    request_type = SellerRequest, eligible = reason == null, ineligible_code = reason == null ? (int?)null : Codes.InvalidParameter, ineligible_reason = reason,
                    available_reason_names = reason == null ? Seed.CancelReasons : [], order_line_items_ids = group.Select(line => line.Id).ToList()
                };
                return new { sku_id = group.Key, line_item_eligibility = new[] { eligibility } };
            }).ToList()
        });
    }
}
