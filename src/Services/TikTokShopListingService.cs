using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Services;

/// <summary>
/// Service for listings, category maps and uploaded images
/// </summary>
public class TikTokShopListingService
{
    #region Fields

    protected readonly IRepository<Category> _categoryRepository;
    protected readonly IRepository<Product> _productRepository;
    protected readonly IRepository<ProductCategory> _productCategoryRepository;
    protected readonly IRepository<StoreMapping> _storeMappingRepository;
    protected readonly IRepository<TikTokShopCategoryMap> _categoryMapRepository;
    protected readonly IRepository<TikTokShopImage> _imageRepository;
    protected readonly IRepository<TikTokShopListing> _listingRepository;

    #endregion

    #region Ctor

    public TikTokShopListingService(IRepository<Category> categoryRepository,
        IRepository<Product> productRepository,
        IRepository<ProductCategory> productCategoryRepository,
        IRepository<StoreMapping> storeMappingRepository,
        IRepository<TikTokShopCategoryMap> categoryMapRepository,
        IRepository<TikTokShopImage> imageRepository,
        IRepository<TikTokShopListing> listingRepository)
    {
        _categoryRepository = categoryRepository;
        _productRepository = productRepository;
        _productCategoryRepository = productCategoryRepository;
        _storeMappingRepository = storeMappingRepository;
        _categoryMapRepository = categoryMapRepository;
        _imageRepository = imageRepository;
        _listingRepository = listingRepository;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Gets the statuses of listings that are on TikTok Shop
    /// </summary>
    protected static int[] ListedStatusIds =>
        [(int)TikTokShopListingStatus.Submitted, (int)TikTokShopListingStatus.Active, (int)TikTokShopListingStatus.Inactive];

    /// <summary>
    /// Gets the mapping of a category or of its nearest mapped ancestor
    /// </summary>
    /// <param name="maps">Category maps of the account by store category</param>
    /// <param name="categoryId">Store category identifier to start from</param>
    /// <returns>Map or null</returns>
    protected virtual async Task<TikTokShopCategoryMap> FindMapAsync(IDictionary<int, TikTokShopCategoryMap> maps, int categoryId)
    {
        var visited = new HashSet<int>();
        while (categoryId > 0 && visited.Add(categoryId))
        {
            if (maps.TryGetValue(categoryId, out var map) && !string.IsNullOrEmpty(map.TikTokCategoryId))
                return map;

            categoryId = (await _categoryRepository.GetByIdAsync(categoryId))?.ParentCategoryId ?? 0;
        }

        return null;
    }

    #endregion

    #region Listings

    public virtual async Task<TikTokShopListing> GetListingAsync(int accountId, int productId, int combinationId = 0)
    {
        return await _listingRepository.Table.FirstOrDefaultAsync(listing =>
            listing.AccountId == accountId && listing.ProductId == productId && listing.CombinationId == combinationId);
    }

    public virtual async Task<TikTokShopListing> GetListingBySkuAsync(int accountId, string sku)
    {
        return await _listingRepository.Table.FirstOrDefaultAsync(listing => listing.AccountId == accountId && listing.Sku == sku);
    }

    public virtual async Task<TikTokShopListing> GetListingByTikTokSkuIdAsync(int accountId, string tikTokSkuId)
    {
        return await _listingRepository.Table.FirstOrDefaultAsync(listing => listing.AccountId == accountId && listing.TikTokSkuId == tikTokSkuId);
    }

    public virtual async Task<IList<TikTokShopListing>> GetListingsByIdsAsync(IList<int> listingIds)
    {
        return await _listingRepository.GetByIdsAsync(listingIds);
    }

    /// <summary>
    /// Gets the rows of a product for an account: the parent first, then its combinations
    /// </summary>
    public virtual async Task<IList<TikTokShopListing>> GetListingsByProductAsync(int productId, int accountId)
    {
        return await _listingRepository.Table
            .Where(listing => listing.ProductId == productId && listing.AccountId == accountId)
            .OrderBy(listing => listing.CombinationId)
            .ToListAsync();
    }

    public virtual async Task<IList<TikTokShopListing>> GetListingsByTikTokProductIdAsync(int accountId, string tikTokProductId)
    {
        return await _listingRepository.Table
            .Where(listing => listing.AccountId == accountId && listing.TikTokProductId == tikTokProductId)
            .OrderBy(listing => listing.CombinationId)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the account's rows that are TikTok SKUs on TikTok Shop, product by product
    /// </summary>
    public virtual async Task<IList<TikTokShopListing>> GetListedSkusAsync(int accountId)
    {
        var statusIds = ListedStatusIds;
        return await _listingRepository.Table
            .Where(listing => listing.AccountId == accountId && !listing.IsParent && statusIds.Contains(listing.StatusId) &&
                listing.TikTokSkuId != null && listing.TikTokSkuId != string.Empty &&
                listing.TikTokProductId != null && listing.TikTokProductId != string.Empty)
            .OrderBy(listing => listing.ProductId).ThenBy(listing => listing.CombinationId)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the queued rows and the failed rows whose retry is due, for at most the number of products
    /// </summary>
    public virtual async Task<IList<TikTokShopListing>> GetListingsToUploadAsync(int accountId, DateTime nowUtc, int limit)
    {
        var productIds = await _listingRepository.Table
            .Where(listing => listing.AccountId == accountId &&
                (listing.StatusId == (int)TikTokShopListingStatus.Pending ||
                 listing.StatusId == (int)TikTokShopListingStatus.Error && listing.NextAttemptOnUtc != null && listing.NextAttemptOnUtc <= nowUtc))
            .GroupBy(listing => listing.ProductId)
            .OrderBy(group => group.Min(listing => listing.UpdatedOnUtc))
            .Select(group => group.Key)
            .Take(limit)
            .ToListAsync();

        return await _listingRepository.Table
            .Where(listing => listing.AccountId == accountId && productIds.Contains(listing.ProductId) &&
                (listing.StatusId == (int)TikTokShopListingStatus.Pending || listing.StatusId == (int)TikTokShopListingStatus.Error))
            .OrderBy(listing => listing.ProductId).ThenBy(listing => listing.CombinationId)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the listed rows whose product was changed after its last submission (or its link, if never submitted), for at most the number of products
    /// </summary>
    public virtual async Task<IList<TikTokShopListing>> GetChangedListingsAsync(int accountId, int limit)
    {
        var statusIds = ListedStatusIds;
        var productIds = await (from listing in _listingRepository.Table
                                join product in _productRepository.Table on listing.ProductId equals product.Id
                                where listing.AccountId == accountId && statusIds.Contains(listing.StatusId) &&
                                    product.UpdatedOnUtc > (listing.SubmittedOnUtc ?? listing.UpdatedOnUtc)
                                select listing.ProductId)
            .Distinct()
            .Take(limit)
            .ToListAsync();

        return await _listingRepository.Table
            .Where(listing => listing.AccountId == accountId && productIds.Contains(listing.ProductId))
            .OrderBy(listing => listing.ProductId).ThenBy(listing => listing.CombinationId)
            .ToListAsync();
    }

    /// <summary>
    /// Gets one row per TikTok product whose status was not checked since the date
    /// </summary>
    public virtual async Task<IList<TikTokShopListing>> GetListingsToRefreshAsync(int accountId, DateTime checkedBeforeUtc, int limit)
    {
        var statusIds = ListedStatusIds;
        return await _listingRepository.Table
            .Where(listing => listing.AccountId == accountId && listing.CombinationId == 0 &&
                listing.TikTokProductId != null && listing.TikTokProductId != string.Empty && statusIds.Contains(listing.StatusId) &&
                (listing.LastStatusCheckUtc == null || listing.LastStatusCheckUtc < checkedBeforeUtc))
            .OrderBy(listing => listing.LastStatusCheckUtc)
            .Take(limit)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the simple products of the account's store that have no listing row for the account yet
    /// </summary>
    public virtual async Task<IList<int>> GetProductIdsToListAsync(TikTokShopAccount account, int limit)
    {
        var accountId = account.Id;
        var storeId = account.StoreId;
        return await _productRepository.Table
            .Where(product => !product.Deleted && product.ProductTypeId == (int)ProductType.SimpleProduct &&
                (!product.LimitedToStores || _storeMappingRepository.Table.Any(mapping =>
                    mapping.EntityName == nameof(Product) && mapping.EntityId == product.Id && mapping.StoreId == storeId)) &&
                !_listingRepository.Table.Any(listing => listing.AccountId == accountId && listing.ProductId == product.Id))
            .OrderBy(product => product.Id)
            .Select(product => product.Id)
            .Take(limit)
            .ToListAsync();
    }

    /// <summary>
    /// Counts the listings per account and status
    /// </summary>
    public virtual async Task<IList<(int AccountId, TikTokShopListingStatus Status, int Count)>> GetStatusCountsAsync()
    {
        var counts = await _listingRepository.Table
            .GroupBy(listing => new { listing.AccountId, listing.StatusId })
            .Select(group => new { group.Key.AccountId, group.Key.StatusId, Count = group.Count() })
            .ToListAsync();

        return counts.Select(count => (count.AccountId, (TikTokShopListingStatus)count.StatusId, count.Count)).ToList();
    }

    /// <summary>
    /// Searches the listings by account, status, store category of the product and text (SKU, TikTok IDs or product name); 0 and empty match all
    /// </summary>
    public virtual async Task<IPagedList<TikTokShopListing>> SearchListingsAsync(int accountId, int statusId, int categoryId, string searchText, int pageIndex = 0, int pageSize = int.MaxValue)
    {
        searchText = searchText?.Trim();
        return await _listingRepository.GetAllPagedAsync(query => query
            .Where(listing => (accountId == 0 || listing.AccountId == accountId) && (statusId == 0 || listing.StatusId == statusId) &&
                (categoryId == 0 || _productCategoryRepository.Table.Any(productCategory => productCategory.ProductId == listing.ProductId && productCategory.CategoryId == categoryId)) &&
                (string.IsNullOrEmpty(searchText) || listing.Sku.Contains(searchText) || listing.TikTokProductId == searchText || listing.TikTokSkuId == searchText ||
                    _productRepository.Table.Any(product => product.Id == listing.ProductId && product.Name.Contains(searchText))))
            .OrderBy(listing => listing.AccountId).ThenBy(listing => listing.ProductId).ThenBy(listing => listing.CombinationId), pageIndex, pageSize);
    }

    /// <summary>
    /// Searches the store's products to add to the listings by name or SKU and store category; 0 and empty match all
    /// </summary>
    public virtual async Task<IPagedList<Product>> SearchProductsAsync(string keywords, int categoryId, int pageIndex = 0, int pageSize = int.MaxValue)
    {
        keywords = keywords?.Trim();
        return await _productRepository.GetAllPagedAsync(query => query
            .Where(product => !product.Deleted && (string.IsNullOrEmpty(keywords) || product.Name.Contains(keywords) || product.Sku.Contains(keywords)) &&
                (categoryId == 0 || _productCategoryRepository.Table.Any(productCategory => productCategory.ProductId == product.Id && productCategory.CategoryId == categoryId)))
            .OrderBy(product => product.Name).ThenBy(product => product.Id), pageIndex, pageSize);
    }

    public virtual async Task InsertListingAsync(TikTokShopListing listing)
    {
        await _listingRepository.InsertAsync(listing);
    }

    public virtual async Task UpdateListingAsync(TikTokShopListing listing)
    {
        listing.UpdatedOnUtc = DateTime.UtcNow;
        await _listingRepository.UpdateAsync(listing);
    }

    public virtual async Task DeleteListingAsync(TikTokShopListing listing)
    {
        await _listingRepository.DeleteAsync(listing);
    }

    #endregion

    #region Categories

    /// <summary>
    /// Gets the account's category maps by store category
    /// </summary>
    public virtual async Task<IDictionary<int, TikTokShopCategoryMap>> GetCategoryMapsAsync(int accountId)
    {
        return (await _categoryMapRepository.Table.Where(map => map.AccountId == accountId).ToListAsync())
            .ToDictionary(map => map.CategoryId);
    }

    /// <summary>
    /// Maps a store category to a TikTok category; an empty TikTok category removes the map
    /// </summary>
    public virtual async Task SaveCategoryMapAsync(int accountId, int categoryId, string tikTokCategoryId, string tikTokCategoryName)
    {
        var map = await _categoryMapRepository.Table.FirstOrDefaultAsync(item => item.AccountId == accountId && item.CategoryId == categoryId);
        if (string.IsNullOrWhiteSpace(tikTokCategoryId))
        {
            if (map != null)
                await _categoryMapRepository.DeleteAsync(map);
            return;
        }

        map ??= new TikTokShopCategoryMap { AccountId = accountId, CategoryId = categoryId };
        map.TikTokCategoryId = tikTokCategoryId.Trim();
        map.TikTokCategoryName = tikTokCategoryName?.Trim();
        if (map.Id == 0)
            await _categoryMapRepository.InsertAsync(map);
        else
            await _categoryMapRepository.UpdateAsync(map);
    }

    /// <summary>
    /// Gets the TikTok category a store category inherits: the nearest mapped parent, else the account's default
    /// </summary>
    /// <returns>TikTok category, its name and the store category it comes from (0 for the account's default)</returns>
    public virtual async Task<(string CategoryId, string CategoryName, int FromCategoryId)> GetInheritedCategoryAsync(TikTokShopAccount account, int categoryId)
    {
        var parentId = (await _categoryRepository.GetByIdAsync(categoryId))?.ParentCategoryId ?? 0;
        var map = await FindMapAsync(await GetCategoryMapsAsync(account.Id), parentId);

        return map != null
            ? (map.TikTokCategoryId, map.TikTokCategoryName, map.CategoryId)
            : (account.DefaultCategoryId, account.DefaultCategoryName, 0);
    }

    /// <summary>
    /// Gets the TikTok category a product is listed in: the listing's own, else the map of its store categories
    /// or their parents, else the account's default
    /// </summary>
    public virtual async Task<(string CategoryId, string CategoryName)> GetEffectiveCategoryAsync(TikTokShopAccount account, int productId, TikTokShopListing listing = null)
    {
        var maps = await GetCategoryMapsAsync(account.Id);
        if (listing?.CategoryOverride == true && !string.IsNullOrEmpty(listing.CategoryId))
            return (listing.CategoryId, maps.Values.FirstOrDefault(map => map.TikTokCategoryId == listing.CategoryId)?.TikTokCategoryName);

        var categoryIds = await _productCategoryRepository.Table
            .Where(productCategory => productCategory.ProductId == productId)
            .OrderBy(productCategory => productCategory.DisplayOrder).ThenBy(productCategory => productCategory.Id)
            .Select(productCategory => productCategory.CategoryId)
            .ToListAsync();

        foreach (var categoryId in categoryIds)
        {
            if (await FindMapAsync(maps, categoryId) is { } map)
                return (map.TikTokCategoryId, map.TikTokCategoryName);
        }

        return (account.DefaultCategoryId, account.DefaultCategoryName);
    }

    #endregion

    #region Images

    public virtual async Task<TikTokShopImage> GetImageAsync(int accountId, int pictureId)
    {
        return await _imageRepository.Table.FirstOrDefaultAsync(image => image.AccountId == accountId && image.PictureId == pictureId);
    }

    public virtual async Task<IList<TikTokShopImage>> GetImagesAsync(int accountId)
    {
        return await _imageRepository.Table.Where(image => image.AccountId == accountId).OrderByDescending(image => image.Id).ToListAsync();
    }

    public virtual async Task SaveImageAsync(TikTokShopImage image)
    {
        var existing = await GetImageAsync(image.AccountId, image.PictureId);
        if (existing != null)
            await _imageRepository.DeleteAsync(existing);

        await _imageRepository.InsertAsync(image);
    }

    #endregion
}
