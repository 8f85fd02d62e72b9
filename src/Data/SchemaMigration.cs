/*
 * Builds the plugin's database schema at install time and removes it again. Up creates each of
 * seven entity tables only when its Id column is not already found. It then adds lookup and
 * uniqueness indexes through CreateIndexIfNotExists, which skips any index whose name already
 * exists. Because every step is guarded, Up can run again after stopping midway and adds only what
 * is absent. Tables must be created before their indexes, so the order of steps in Up matters.
 * Down removes the tables in a fixed sequence, each only if present.
 */
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using FluentMigrator;
using Nop.Data.Extensions;
using Nop.Data.Migrations;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Data;

/// <summary>
/// Base-schema migration. Creates the seven tables the plugin uses during its lifetime.
/// Guarded by column and index <c>Exists()</c> checks so the migration is safe to re-run
/// after a partial failure or a manual rebuild.
/// </summary>
[NopMigration("2026/10/12 21:30:00:0000000", "MelveVo.TikTokShopMarketplace base schema", MigrationProcessType.Installation)]
public class SchemaMigration : Migration
{
    public const string AccountTableName = "ZENDATRA_TikTokShopMarketplace_Account";
    public const string CategoryMapTableName = "ZENDATRA_TikTokShopMarketplace_CategoryMap";
    public const string ListingTableName = "ZENDATRA_TikTokShopMarketplace_Listing";
    public const string ImageTableName = "ZENDATRA_TikTokShopMarketplace_Image";
    public const string OrderTableName = "ZENDATRA_TikTokShopMarketplace_Order";
    public const string OrderItemTableName = "ZENDATRA_TikTokShopMarketplace_OrderItem";
    public const string LogTableName = "ZENDATRA_TikTokShopMarketplace_Log";

    /// <summary>
    /// Index names are fixed constants because CreateIndexIfNotExists finds existing indexes by
    /// name alone. Renaming one would make a re-run create a second index instead of skipping the
    /// old one.
    /// </summary>
    private const string CategoryMapAccountCategoryIndexName = "IX_ZENDATRA_TikTokShopMarketplace_CategoryMap_AccountId_CategoryId";
    private const string ListingAccountSkuIndexName = "IX_ZENDATRA_TikTokShopMarketplace_Listing_AccountId_Sku";
    private const string ListingAccountStatusIndexName = "IX_ZENDATRA_TikTokShopMarketplace_Listing_AccountId_StatusId";
    private const string ListingProductIndexName = "IX_ZENDATRA_TikTokShopMarketplace_Listing_ProductId";
    private const string ListingTikTokProductIndexName = "IX_ZENDATRA_TikTokShopMarketplace_Listing_TikTokProductId";
    private const string ImageAccountPictureIndexName = "IX_ZENDATRA_TikTokShopMarketplace_Image_AccountId_PictureId";
    private const string OrderTikTokOrderIndexName = "IX_ZENDATRA_TikTokShopMarketplace_Order_TikTokOrderId";
    private const string OrderOrderIndexName = "IX_ZENDATRA_TikTokShopMarketplace_Order_OrderId";
    private const string OrderAccountTrackingStatusIndexName = "IX_ZENDATRA_TikTokShopMarketplace_Order_AccountId_TrackingStatusId";
    private const string OrderItemTikTokOrderIndexName = "IX_ZENDATRA_TikTokShopMarketplace_OrderItem_TikTokOrderId";
    private const string OrderItemOrderItemIndexName = "IX_ZENDATRA_TikTokShopMarketplace_OrderItem_OrderItemId";
    private const string OrderItemLineItemIndexName = "IX_ZENDATRA_TikTokShopMarketplace_OrderItem_LineItemId";
    private const string LogCreatedOnUtcIndexName = "IX_ZENDATRA_TikTokShopMarketplace_Log_CreatedOnUtc";
    private const string LogOrderIndexName = "IX_ZENDATRA_TikTokShopMarketplace_Log_OrderId";
    private const string LogProductIndexName = "IX_ZENDATRA_TikTokShopMarketplace_Log_ProductId";

    /// <summary>Creates <paramref name="name" /> with one column per <paramref name="columns" /> entry, ascending.</summary>
    private void CreateIndexIfNotExists(string table, string name, bool unique, params string[] columns)
    {
        // The match is by name only, so an existing index with this name is kept as it is, even if
        // its columns or uniqueness differ from this request.
        if (Schema.Table(table).Index(name).Exists())
            return;

        var builder = Create.Index(name).OnTable(table);
        // Key columns are added in the order passed. For (AccountId, Sku), entries sort by
        // AccountId first, then by Sku within each account.
        foreach (var column in columns)
            builder.OnColumn(column).Ascending();

        // Both branches mark the index non-clustered. The unique branch also adds a uniqueness
        // rule, so inserting a second row with the same key values fails.
        if (unique)
            builder.WithOptions().Unique().WithOptions().NonClustered();
        else
            builder.WithOptions().NonClustered();
    }

    public override void Up()
    {
        // A table counts as present when its Id column is found under the entity's type name, and
        // only then is TableFor skipped. The same check guards each of the seven tables below.
        if (!Schema.Table(nameof(TikTokShopAccount)).Column(nameof(TikTokShopAccount.Id)).Exists())
            Create.TableFor<TikTokShopAccount>();

        if (!Schema.Table(nameof(TikTokShopCategoryMap)).Column(nameof(TikTokShopCategoryMap.Id)).Exists())
            Create.TableFor<TikTokShopCategoryMap>();

        if (!Schema.Table(nameof(TikTokShopListing)).Column(nameof(TikTokShopListing.Id)).Exists())
            Create.TableFor<TikTokShopListing>();

        if (!Schema.Table(nameof(TikTokShopImage)).Column(nameof(TikTokShopImage.Id)).Exists())
            Create.TableFor<TikTokShopImage>();

        if (!Schema.Table(nameof(TikTokShopOrder)).Column(nameof(TikTokShopOrder.Id)).Exists())
            Create.TableFor<TikTokShopOrder>();

        if (!Schema.Table(nameof(TikTokShopOrderItem)).Column(nameof(TikTokShopOrderItem.Id)).Exists())
            Create.TableFor<TikTokShopOrderItem>();

        if (!Schema.Table(nameof(TikTokShopLog)).Column(nameof(TikTokShopLog.Id)).Exists())
            Create.TableFor<TikTokShopLog>();

        // Indexes come after all tables because each one needs its table to exist. Each
        // (AccountId, CategoryId) pair may appear only once.
        CreateIndexIfNotExists(nameof(TikTokShopCategoryMap), CategoryMapAccountCategoryIndexName,
            unique: true, nameof(TikTokShopCategoryMap.AccountId), nameof(TikTokShopCategoryMap.CategoryId));

        // A SKU may appear once per account, while the same SKU under two different accounts is
        // allowed. The (AccountId, StatusId) index below is non-unique because many listings can
        // share a status.
        CreateIndexIfNotExists(nameof(TikTokShopListing), ListingAccountSkuIndexName,
            unique: true, nameof(TikTokShopListing.AccountId), nameof(TikTokShopListing.Sku));
        CreateIndexIfNotExists(nameof(TikTokShopListing), ListingAccountStatusIndexName,
            unique: false, nameof(TikTokShopListing.AccountId), nameof(TikTokShopListing.StatusId));
        CreateIndexIfNotExists(nameof(TikTokShopListing), ListingProductIndexName,
            unique: false, nameof(TikTokShopListing.ProductId));
        CreateIndexIfNotExists(nameof(TikTokShopListing), ListingTikTokProductIndexName,
            unique: false, nameof(TikTokShopListing.TikTokProductId));

        CreateIndexIfNotExists(nameof(TikTokShopImage), ImageAccountPictureIndexName,
            unique: true, nameof(TikTokShopImage.AccountId), nameof(TikTokShopImage.PictureId));

        // TikTokOrderId is unique, so at most one row exists per TikTok order id. OrderId and the
        // (AccountId, TrackingStatusId) pair may repeat.
        CreateIndexIfNotExists(nameof(TikTokShopOrder), OrderTikTokOrderIndexName,
            unique: true, nameof(TikTokShopOrder.TikTokOrderId));
        CreateIndexIfNotExists(nameof(TikTokShopOrder), OrderOrderIndexName,
            unique: false, nameof(TikTokShopOrder.OrderId));
        CreateIndexIfNotExists(nameof(TikTokShopOrder), OrderAccountTrackingStatusIndexName,
            unique: false, nameof(TikTokShopOrder.AccountId), nameof(TikTokShopOrder.TrackingStatusId));

        CreateIndexIfNotExists(nameof(TikTokShopOrderItem), OrderItemTikTokOrderIndexName,
            unique: false, nameof(TikTokShopOrderItem.TikTokOrderId));
        CreateIndexIfNotExists(nameof(TikTokShopOrderItem), OrderItemOrderItemIndexName,
            unique: false, nameof(TikTokShopOrderItem.OrderItemId));
        // Only LineItemId is unique here. Many item rows can share a TikTokOrderId or an
        // OrderItemId, but each LineItemId appears once.
        CreateIndexIfNotExists(nameof(TikTokShopOrderItem), OrderItemLineItemIndexName,
            unique: true, nameof(TikTokShopOrderItem.LineItemId));

        // This index is built inline rather than through the helper because the helper only
        // creates ascending columns. CreatedOnUtc is descending here, so the newest entries come
        // first in index order.
        if (!Schema.Table(nameof(TikTokShopLog)).Index(LogCreatedOnUtcIndexName).Exists())
        {
            Create.Index(LogCreatedOnUtcIndexName)
                .OnTable(nameof(TikTokShopLog))
                .OnColumn(nameof(TikTokShopLog.CreatedOnUtc)).Descending()
                .WithOptions().NonClustered();
        }

        CreateIndexIfNotExists(nameof(TikTokShopLog), LogOrderIndexName,
            unique: false, nameof(TikTokShopLog.OrderId));
        CreateIndexIfNotExists(nameof(TikTokShopLog), LogProductIndexName,
            unique: false, nameof(TikTokShopLog.ProductId));
    }

    /// <summary>
    /// Tables are dropped in the listed order, with OrderItem first and Account last. Dropping a
    /// table also removes its indexes, so there are no separate index deletes.
    /// </summary>
    public override void Down()
    {
        foreach (var table in new[] { nameof(TikTokShopOrderItem), nameof(TikTokShopOrder), nameof(TikTokShopImage), nameof(TikTokShopListing), nameof(TikTokShopCategoryMap), nameof(TikTokShopLog), nameof(TikTokShopAccount) })
        {
            // Each table is dropped only when its Id column is found, the same test Up uses.
            // Running Down on a partly built schema therefore skips the missing tables instead of
            // failing on them.
            if (Schema.Table(table).Column("Id").Exists())
                Delete.Table(table);
        }
    }
}
