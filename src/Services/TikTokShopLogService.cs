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
    /// Deletes the log rows written before the date
    /// </summary>
    /// <param name="olderThanUtc">Date and time in UTC</param>
    public virtual async Task DeleteOlderThanAsync(DateTime olderThanUtc)
    {
        await _logRepository.DeleteAsync(log => log.CreatedOnUtc < olderThanUtc);
    }

    #endregion
}
