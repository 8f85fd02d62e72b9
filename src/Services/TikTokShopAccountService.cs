using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using LinqToDB;
using Nop.Data;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Services;

/// <summary>
/// Service for managing TikTok Shop accounts
/// </summary>
public class TikTokShopAccountService
{
    #region Fields

    protected readonly IRepository<TikTokShopAccount> _accountRepository;
    protected readonly IRepository<TikTokShopCategoryMap> _categoryMapRepository;
    protected readonly IRepository<TikTokShopImage> _imageRepository;
    protected readonly IRepository<TikTokShopListing> _listingRepository;
    protected readonly IRepository<TikTokShopOrder> _orderRepository;
    protected readonly IRepository<TikTokShopOrderItem> _orderItemRepository;
    protected readonly INopDataProvider _dataProvider;

    #endregion

    #region Ctor

    public TikTokShopAccountService(IRepository<TikTokShopAccount> accountRepository,
        IRepository<TikTokShopCategoryMap> categoryMapRepository,
        IRepository<TikTokShopImage> imageRepository,
        IRepository<TikTokShopListing> listingRepository,
        IRepository<TikTokShopOrder> orderRepository,
        IRepository<TikTokShopOrderItem> orderItemRepository,
        INopDataProvider dataProvider)
    {
        _accountRepository = accountRepository;
        _categoryMapRepository = categoryMapRepository;
        _imageRepository = imageRepository;
        _listingRepository = listingRepository;
        _orderRepository = orderRepository;
        _orderItemRepository = orderItemRepository;
        _dataProvider = dataProvider;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets the regional endpoint descriptor for an account.
    /// </summary>
    /// <param name="account">Account</param>
    /// <returns>Regional endpoint info</returns>
    public static TikTokShopRegionInfo GetRegion(TikTokShopAccount account)
    {
        return TikTokShopDefaults.GetRegion(account?.Region);
    }

    /// <summary>
    /// Checks whether an account has the API credentials (app key/secret and service id)
    /// required to call the TikTok Shop endpoints.
    /// </summary>
    /// <param name="account">Account</param>
    /// <returns>True when the required credentials are present</returns>
    public static bool HasAppKeys(TikTokShopAccount account)
    {
        return account != null &&
            !string.IsNullOrWhiteSpace(account.AppKey) &&
            !string.IsNullOrWhiteSpace(account.AppSecret) &&
            !string.IsNullOrWhiteSpace(account.ServiceId);
    }

    /// <summary>
    /// Checks whether an account has API credentials and an authorized shop.
    /// </summary>
    /// <param name="account">Account to check</param>
    /// <returns>True when credentials are present</returns>
    public static bool HasCredentials(TikTokShopAccount account)
    {
        return account != null &&
            !string.IsNullOrWhiteSpace(account.AppKey) &&
            !string.IsNullOrWhiteSpace(account.AppSecret) &&
            !string.IsNullOrWhiteSpace(account.RefreshToken) &&
            !string.IsNullOrWhiteSpace(account.ShopCipher);
    }

    /// <summary>
    /// Gets all TikTok Shop accounts
    /// </summary>
    /// <param name="activeOnly">Whether to return only active accounts</param>
    /// <returns>List of TikTok Shop accounts</returns>
    public virtual async Task<IList<TikTokShopAccount>> GetAllAccountsAsync(bool activeOnly = false)
    {
        var accounts = await _accountRepository.Table
            .OrderBy(a => a.DisplayOrder)
            .ThenBy(a => a.Name)
            .ThenBy(a => a.Id)
            .ToListAsync();

        if (activeOnly)
            accounts = accounts.Where(account => account.Active && HasCredentials(account)).ToList();

        return accounts;
    }

    /// <summary>
    /// Gets a TikTok Shop account by ID
    /// </summary>
    /// <param name="accountId">Account ID</param>
    /// <returns>TikTok Shop account</returns>
    public virtual async Task<TikTokShopAccount> GetAccountByIdAsync(int accountId)
    {
        if (accountId <= 0)
            return null;

        return await _accountRepository.GetByIdAsync(accountId);
    }

    /// <summary>
    /// Inserts a TikTok Shop account
    /// </summary>
    /// <param name="account">TikTok Shop account</param>
    /// <returns>Task</returns>
    public virtual async Task InsertAccountAsync(TikTokShopAccount account)
    {
        await _accountRepository.InsertAsync(account);
    }


    /// <summary>
    /// Updates a TikTok Shop account
    /// </summary>
    /// <param name="account">TikTok Shop account</param>
    /// <returns>Task</returns>
    public virtual async Task UpdateAccountAsync(TikTokShopAccount account)
    {
        // Keep any tokens the shared HTTP client refreshed mid-flight, so a
        // concurrent change to displayed fields cannot drop a freshly issued
        // token pair.
        TikTokShopHttpClient.ApplyCachedTokens(account);
        account.UpdatedOnUtc = DateTime.UtcNow;
        await _accountRepository.UpdateAsync(account);
    }

    /// <summary>
    /// Updates only the token fields of a TikTok Shop account without touching
    /// the rest of the row. Used by the shared HTTP client when it refreshes an
    /// access token: using a full-entity update from that context would write
    /// back stale copies of every other field, reverting concurrent admin edits.
    /// </summary>
    /// <param name="account">Account whose current token fields are persisted</param>
    /// <returns>Task</returns>
    public virtual async Task UpdateTokensAsync(TikTokShopAccount account)
    {
        ArgumentNullException.ThrowIfNull(account);

        var accountId = account.Id;
        var accessToken = account.AccessToken;
        var accessTokenExpiresOnUtc = account.AccessTokenExpiresOnUtc;
        var refreshToken = account.RefreshToken;
        var refreshTokenExpiresOnUtc = account.RefreshTokenExpiresOnUtc;
        var now = DateTime.UtcNow;

        await _dataProvider.GetTable<TikTokShopAccount>()
            .Where(x => x.Id == accountId)
            .Set(x => x.AccessToken, accessToken)
            .Set(x => x.AccessTokenExpiresOnUtc, accessTokenExpiresOnUtc)
            .Set(x => x.RefreshToken, refreshToken)
            .Set(x => x.RefreshTokenExpiresOnUtc, refreshTokenExpiresOnUtc)
            .Set(x => x.UpdatedOnUtc, now)
            .UpdateAsync();
    }


    /// <summary>
    /// Deletes a TikTok Shop account
    /// </summary>
    /// <param name="account">TikTok Shop account</param>
    /// <returns>Task</returns>
    public virtual async Task DeleteAccountAsync(TikTokShopAccount account)
    {
        // Remove the account's local marketplace data first so disconnecting a
        // shop leaves no orphan mappings, listings, images or synced orders.
        ArgumentNullException.ThrowIfNull(account);

        var accountId = account.Id;
        await _listingRepository.DeleteAsync(x => x.AccountId == accountId);
        await _categoryMapRepository.DeleteAsync(x => x.AccountId == accountId);
        await _imageRepository.DeleteAsync(x => x.AccountId == accountId);

        var orderIds = await _orderRepository.Table
            .Where(x => x.AccountId == accountId)
            .Select(x => x.Id)
            .ToListAsync();

        foreach (var chunk in orderIds.Chunk(1000))
        {
            await _orderItemRepository.DeleteAsync(x => chunk.Contains(x.TikTokOrderId));
        }

        await _orderRepository.DeleteAsync(x => x.AccountId == accountId);

        await _accountRepository.DeleteAsync(account);
    }

    #endregion
}
