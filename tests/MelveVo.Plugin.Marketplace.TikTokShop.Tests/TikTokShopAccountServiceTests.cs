/*
 * Tests the account service on a real store. UpdateTokensAsync must write only the token columns,
 * so a stale in-memory account never undoes other edits. DeleteAccountAsync must remove the
 * account's listings, category maps, images, orders and order items, while leaving a second
 * account's rows in place.
 */
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using MelveVo.Plugin.Marketplace.TikTokShop.Services;
using Nop.Data;
using Xunit;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Tests;

public class TikTokShopAccountServiceTests
{
    /// <summary>
    /// Smallest valid account: store 1 and both timestamps set, every other field left at its
    /// default.
    /// </summary>
    private static TikTokShopAccount NewAccount(string name) => new() { Name = name, StoreId = 1, CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow };

    [Fact]
    public async Task UpdateTokensWritesOnlyTheTokenFields()
    {
        await using var store = await TestStore.CreateAsync();
        var service = store.Create<TikTokShopAccountService>();
        var account = NewAccount("Before");
        await service.InsertAccountAsync(account);

        //an admin renamed the account meanwhile; the stale copy only carries new tokens
        var edited = await service.GetAccountByIdAsync(account.Id);
        edited.Name = "Renamed";
        await service.UpdateAccountAsync(edited);
        account.AccessToken = "access";
        account.RefreshToken = "refresh";
        account.AccessTokenExpiresOnUtc = new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        // account still holds the name "Before". If the whole row were written, the saved name
        // would revert and the first assertion below would fail.
        await service.UpdateTokensAsync(account);

        var saved = await service.GetAccountByIdAsync(account.Id);
        Assert.Equal("Renamed", saved.Name);
        Assert.Equal("access", saved.AccessToken);
        Assert.Equal("refresh", saved.RefreshToken);
        Assert.Equal(account.AccessTokenExpiresOnUtc, saved.AccessTokenExpiresOnUtc);
    }

    [Fact]
    public async Task DeleteAccountRemovesItsDataAndKeepsOtherAccounts()
    {
        await using var store = await TestStore.CreateAsync();
        var service = store.Create<TikTokShopAccountService>();
        var orders = store.Get<IRepository<TikTokShopOrder>>();
        var items = store.Get<IRepository<TikTokShopOrderItem>>();
        var ids = new List<int>();
        // Each account gets one row in every related table, so a delete that misses a table or
        // ignores the account filter shows up below.
        foreach (var name in new[] { "Deleted", "Kept" })
        {
            var account = NewAccount(name);
            await service.InsertAccountAsync(account);
            ids.Add(account.Id);
            await store.Get<IRepository<TikTokShopListing>>().InsertAsync(new TikTokShopListing { AccountId = account.Id, Sku = name });
            await store.Get<IRepository<TikTokShopCategoryMap>>().InsertAsync(new TikTokShopCategoryMap { AccountId = account.Id, CategoryId = 1 });
            await store.Get<IRepository<TikTokShopImage>>().InsertAsync(new TikTokShopImage { AccountId = account.Id, PictureId = 1 });
            var order = new TikTokShopOrder { AccountId = account.Id, TikTokOrderId = name };
            await orders.InsertAsync(order);
            // Items link to the order's row Id rather than to an account, so they can only be
            // matched through their order.
            await items.InsertAsync(new TikTokShopOrderItem { TikTokOrderId = order.Id, LineItemId = name });
        }

        await service.DeleteAccountAsync(await service.GetAccountByIdAsync(ids[0]));

        Assert.Null(await service.GetAccountByIdAsync(ids[0]));
        // Comparing whole sequences also proves that exactly one row remains in each table.
        Assert.Equal(new[] { "Kept" }, (await service.GetAllAccountsAsync()).Select(a => a.Name));
        Assert.Equal(new[] { ids[1] }, store.Get<IRepository<TikTokShopListing>>().Table.Select(l => l.AccountId).ToList());
        Assert.Equal(new[] { ids[1] }, store.Get<IRepository<TikTokShopCategoryMap>>().Table.Select(m => m.AccountId).ToList());
        Assert.Equal(new[] { ids[1] }, store.Get<IRepository<TikTokShopImage>>().Table.Select(i => i.AccountId).ToList());
        Assert.Equal(new[] { "Kept" }, orders.Table.Select(o => o.TikTokOrderId).ToList());
        Assert.Equal(new[] { "Kept" }, items.Table.Select(i => i.LineItemId).ToList());
    }
}
