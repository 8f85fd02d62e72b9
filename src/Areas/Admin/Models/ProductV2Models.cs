/*
 * Defines a product row, a paged list of such rows and a submission model. Each row carries
 * catalog fields plus an IsListed flag. The submission sends an account id with the ids of the
 * chosen products.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Models;

public record AddProductModel : BaseNopEntityModel
{
    public string Name { get; set; }

    public string Sku { get; set; }

    public string Gtin { get; set; }

    public bool Published { get; set; }

    public bool IsListed { get; set; }
}

public record AddProductListModel : BasePagedListModel<AddProductModel>;

public record AddProductToListingModel : BaseNopModel
{
    public AddProductToListingModel()
    {
        // Starts empty so the list is never null when nothing assigns it.
        SelectedProductIds = [];
    }
    public int AccountId { get; set; }
    public IList<int> SelectedProductIds { get; set; }
}
