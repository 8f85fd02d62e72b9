/*
 * Reads and writes the plugin's TikTok Shop order records and their items through two
 * repositories. An item points at its order through its TikTokOrderId holding the order record's
 * Id, not TikTok's order ID string. Most queries select batches for the manager's background work:
 * reconciliation of open orders, tracking upload, cancellations to send, and buyer-data cleanup.
 * SearchAsync pages the records for the admin grid.
 */
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using Nop.Core;
using Nop.Data;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Services;

/// <summary>
/// Service for imported TikTok Shop orders and their items
/// </summary>
public class TikTokShopOrderService
{
    #region Fields

    protected readonly IRepository<TikTokShopOrder> _orderRepository;
    protected readonly IRepository<TikTokShopOrderItem> _orderItemRepository;

    #endregion

    #region Ctor

    public TikTokShopOrderService(IRepository<TikTokShopOrder> orderRepository,
        IRepository<TikTokShopOrderItem> orderItemRepository)
    {
        _orderRepository = orderRepository;
        _orderItemRepository = orderItemRepository;
    }

    #endregion

    #region Orders

    public virtual async Task<TikTokShopOrder> GetByOrderIdAsync(int orderId)
    {
        // A non-positive order ID returns null without querying.
        return orderId > 0 ? await _orderRepository.Table.FirstOrDefaultAsync(record => record.OrderId == orderId) : null;
    }

    public virtual async Task<TikTokShopOrder> GetByTikTokOrderIdAsync(string tikTokOrderId)
    {
        return await _orderRepository.Table.FirstOrDefaultAsync(record => record.TikTokOrderId == tikTokOrderId);
    }

    public virtual async Task<IDictionary<string, TikTokShopOrder>> GetByTikTokOrderIdsAsync(IList<string> tikTokOrderIds)
    {
        // The ID list is translated into the query, and rows are then grouped by TikTok order ID
        // ignoring case. The first row of each group is kept, and lookups on the result also
        // ignore case. For example, "AB1" and "ab1" produce one entry.
        var records = await _orderRepository.Table.Where(record => tikTokOrderIds.Contains(record.TikTokOrderId)).ToListAsync();
        return records.GroupBy(record => record.TikTokOrderId, StringComparer.InvariantCultureIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.InvariantCultureIgnoreCase);
    }

    public virtual async Task<IList<TikTokShopOrder>> GetByIdsAsync(IList<int> ids)
    {
        return await _orderRepository.GetByIdsAsync(ids);
    }

    /// <summary>
    /// Gets the imported orders still open on TikTok Shop that were not updated since the date
    /// </summary>
    public virtual async Task<IList<TikTokShopOrder>> GetOrdersForReconciliationAsync(int accountId, DateTime updatedBeforeUtc, int batchSize)
    {
        // Picks imported orders not cancelled on TikTok Shop and last updated before the cutoff,
        // oldest update first, up to batchSize.
        var cancelled = TikTokShopDefaults.StatusCancelled;
        return await _orderRepository.Table
            .Where(record => record.AccountId == accountId && record.ImportStatusId == (int)TikTokShopOrderImportStatus.Imported &&
                record.TikTokStatus != cancelled && record.UpdatedOnUtc < updatedBeforeUtc)
            .OrderBy(record => record.UpdatedOnUtc)
            .Take(batchSize)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the orders whose tracking is to be sent: pending, waiting, or failed with the retry due (a permanent failure has none)
    /// </summary>
    public virtual async Task<IList<TikTokShopOrder>> GetOrdersForTrackingAsync(int accountId, DateTime nowUtc, int batchSize)
    {
        // Pending and Waiting records are always due. A Failed record is due only when it has a
        // next attempt time at or before nowUtc, so a null time means it is never retried here.
        // Results are ordered by next attempt time and then by Id, up to batchSize.
        return await _orderRepository.Table
            .Where(record => record.AccountId == accountId && record.ImportStatusId == (int)TikTokShopOrderImportStatus.Imported &&
                (record.TrackingStatusId == (int)TikTokShopTrackingStatus.Pending ||
                 record.TrackingStatusId == (int)TikTokShopTrackingStatus.Waiting ||
                 record.TrackingStatusId == (int)TikTokShopTrackingStatus.Failed && record.NextTrackingAttemptOnUtc != null && record.NextTrackingAttemptOnUtc <= nowUtc))
            .OrderBy(record => record.NextTrackingAttemptOnUtc).ThenBy(record => record.Id)
            .Take(batchSize)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the orders cancelled in the store whose cancellation is still to be sent to TikTok Shop
    /// </summary>
    public virtual async Task<IList<TikTokShopOrder>> GetOrdersForCancellationAsync(int accountId)
    {
        // A record is still to be sent while its cancellation status equals CancellationPending
        // and it has no cancel ID (null or empty). All such records are returned in Id order, with
        // no batch limit.
        var pending = TikTokShopDefaults.CancellationPending;
        return await _orderRepository.Table
            .Where(record => record.AccountId == accountId && record.CancellationStatus == pending &&
                (record.CancelId == null || record.CancelId == string.Empty))
            .OrderBy(record => record.Id)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the orders created before the date whose buyer data is not deleted yet
    /// </summary>
    public virtual async Task<IList<TikTokShopOrder>> GetOrdersForPiiCleanupAsync(DateTime olderThanUtc, int batchSize)
    {
        // Only records linked to a store order (OrderId above 0) and not yet cleaned are selected,
        // in Id order.
        return await _orderRepository.Table
            .Where(record => record.PiiDeletedOnUtc == null && record.OrderId > 0 && record.CreatedOnUtc < olderThanUtc)
            .OrderBy(record => record.Id)
            .Take(batchSize)
            .ToListAsync();
    }

    /// <summary>
    /// Searches the orders for the admin grid; 0 or null parameters do not filter
    /// </summary>
    public virtual async Task<IPagedList<TikTokShopOrder>> SearchAsync(int accountId, TikTokShopOrderImportStatus? importStatus,
        TikTokShopTrackingStatus? trackingStatus, string tikTokOrderId, int? orderId, DateTime? createdFromUtc, DateTime? createdToUtc,
        bool cancellationRequested, int pageIndex, int pageSize)
    {
        // Each given filter narrows the query further, so all supplied conditions must hold.
        var query = _orderRepository.Table;
        if (accountId > 0)
            query = query.Where(record => record.AccountId == accountId);
        if (importStatus.HasValue)
            query = query.Where(record => record.ImportStatusId == (int)importStatus.Value);
        if (trackingStatus.HasValue)
            query = query.Where(record => record.TrackingStatusId == (int)trackingStatus.Value);
        if (!string.IsNullOrWhiteSpace(tikTokOrderId))
            query = query.Where(record => record.TikTokOrderId.Contains(tikTokOrderId.Trim()));
        if (orderId > 0)
            query = query.Where(record => record.OrderId == orderId);
        // Both date bounds are inclusive and apply to CreateTimeUtc, not CreatedOnUtc.
        if (createdFromUtc.HasValue)
            query = query.Where(record => record.CreateTimeUtc >= createdFromUtc);
        if (createdToUtc.HasValue)
            query = query.Where(record => record.CreateTimeUtc <= createdToUtc);
        if (cancellationRequested)
            query = query.Where(record => record.BuyerRequestCancel);

        // Newest first by create time, with Id as a tie-breaker so paging order is stable.
        return await query.OrderByDescending(record => record.CreateTimeUtc).ThenByDescending(record => record.Id)
            .ToPagedListAsync(pageIndex, pageSize);
    }

    public virtual async Task InsertAsync(TikTokShopOrder record)
    {
        await _orderRepository.InsertAsync(record);
    }

    public virtual async Task UpdateAsync(TikTokShopOrder record)
    {
        await _orderRepository.UpdateAsync(record);
    }

    /// <summary>
    /// Deletes an order record and its items
    /// </summary>
    public virtual async Task DeleteAsync(TikTokShopOrder record)
    {
        // The items are deleted first, by the record's Id, and then the order record itself.
        var recordId = record.Id;
        await _orderItemRepository.DeleteAsync(item => item.TikTokOrderId == recordId);
        await _orderRepository.DeleteAsync(record);
    }

    #endregion

    #region Items

    public virtual async Task<IList<TikTokShopOrderItem>> GetItemsAsync(int tikTokOrderRecordId)
    {
        // Returns the items of one order record in Id order.
        return await _orderItemRepository.Table
            .Where(item => item.TikTokOrderId == tikTokOrderRecordId)
            .OrderBy(item => item.Id)
            .ToListAsync();
    }

    public virtual async Task InsertItemAsync(TikTokShopOrderItem item)
    {
        await _orderItemRepository.InsertAsync(item);
    }

    public virtual async Task UpdateItemAsync(TikTokShopOrderItem item)
    {
        await _orderItemRepository.UpdateAsync(item);
    }

    #endregion
}
