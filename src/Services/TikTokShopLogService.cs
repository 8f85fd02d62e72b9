using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using Nop.Core;
using Nop.Data;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Services;

/// <summary>
/// Service for the plugin's log rows
/// </summary>
public class TikTokShopLogService
{
    #region Fields

    protected readonly IRepository<TikTokShopLog> _logRepository;

    #endregion

    #region Ctor

    public TikTokShopLogService(IRepository<TikTokShopLog> logRepository)
    {
        _logRepository = logRepository;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Cuts a text to the length for the log
    /// </summary>
    /// <param name="value">Text</param>
    /// <param name="maxLength">Maximum length</param>
    /// <returns>Text, cut when longer</returns>
    public static string Truncate(string value, int maxLength)
    {
        return CommonHelper.EnsureMaximumLength(value, maxLength, "...");
    }

    /// <summary>
    /// Writes a log row
    /// </summary>
    /// <param name="account">Account or null</param>
    /// <param name="logType">Log type</param>
    /// <param name="logLevel">Log level</param>
    /// <param name="message">Message</param>
    /// <param name="details">Details</param>
    /// <param name="orderId">Store order identifier</param>
    /// <param name="productId">Store product identifier</param>
    /// <param name="sku">SKU or TikTok order identifier</param>
    public virtual async Task LogAsync(TikTokShopAccount account, TikTokShopLogType logType, TikTokShopLogLevel logLevel,
        string message, string details = null, int orderId = 0, int productId = 0, string sku = null)
    {
        await _logRepository.InsertAsync(new TikTokShopLog
        {
            AccountId = account?.Id ?? 0,
            StoreId = account?.StoreId ?? 0,
            LogType = logType,
            LogLevel = logLevel,
            Message = Truncate(message, 4000),
            Details = Truncate(details, TikTokShopDefaults.MaxLoggedBodyLength),
            OrderId = orderId,
            ProductId = productId,
            Sku = Truncate(sku, 400),
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Counts the log rows of a store order
    /// </summary>
    /// <param name="orderId">Store order identifier</param>
    /// <returns>Number of rows</returns>
    public virtual async Task<int> CountByOrderAsync(int orderId)
    {
        return await _logRepository.Table.CountAsync(log => log.OrderId == orderId);
    }

    /// <summary>
    /// Counts the log rows of a store product
    /// </summary>
    /// <param name="productId">Store product identifier</param>
    /// <returns>Number of rows</returns>
    public virtual async Task<int> CountByProductAsync(int productId)
    {
        return await _logRepository.Table.CountAsync(log => log.ProductId == productId);
    }

    /// <summary>
    /// Searches the log rows, newest first
    /// </summary>
    /// <param name="createdFromUtc">Written at or after (UTC)</param>
    /// <param name="createdToUtc">Written before (UTC)</param>
    /// <param name="accountId">Account identifier; 0 for all</param>
    /// <param name="logTypeId">Log type identifier; 0 for all</param>
    /// <param name="logLevelId">Log level identifier; 0 for all</param>
    /// <param name="orderId">Store order identifier; 0 for all</param>
    /// <param name="productId">Store product identifier; 0 for all</param>
    /// <param name="text">Text in the message, details or SKU</param>
    /// <param name="pageIndex">Page index</param>
    /// <param name="pageSize">Page size</param>
    /// <returns>One page of rows</returns>
    public virtual async Task<IPagedList<TikTokShopLog>> SearchLogsAsync(DateTime? createdFromUtc = null, DateTime? createdToUtc = null,
        int accountId = 0, int logTypeId = 0, int logLevelId = 0, int orderId = 0, int productId = 0, string text = null,
        int pageIndex = 0, int pageSize = int.MaxValue)
    {
        return await _logRepository.GetAllPagedAsync(query =>
        {
            if (createdFromUtc.HasValue)
                query = query.Where(log => log.CreatedOnUtc >= createdFromUtc.Value);
            if (createdToUtc.HasValue)
                query = query.Where(log => log.CreatedOnUtc < createdToUtc.Value);
            if (accountId > 0)
                query = query.Where(log => log.AccountId == accountId);
            if (logTypeId > 0)
                query = query.Where(log => log.LogTypeId == logTypeId);
            if (logLevelId > 0)
                query = query.Where(log => log.LogLevelId == logLevelId);
            if (orderId > 0)
                query = query.Where(log => log.OrderId == orderId);
            if (productId > 0)
                query = query.Where(log => log.ProductId == productId);
            if (!string.IsNullOrWhiteSpace(text))
                query = query.Where(log => log.Message.Contains(text) || log.Details.Contains(text) || log.Sku.Contains(text));

            return query.OrderByDescending(log => log.CreatedOnUtc).ThenByDescending(log => log.Id);
        }, pageIndex, pageSize);
    }

    /// <summary>
    /// Deletes the log rows written before the date
    /// </summary>
    /// <param name="olderThanUtc">Date and time in UTC</param>
    public virtual async Task DeleteOlderThanAsync(DateTime olderThanUtc)
    {
        await _logRepository.DeleteAsync(log => log.CreatedOnUtc < olderThanUtc);
    }

    #endregion
}
