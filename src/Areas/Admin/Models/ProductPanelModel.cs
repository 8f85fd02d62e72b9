/*
 * Holds the edit page panel for one product: its id, name and log count, plus one entry per
 * marketplace account.
 */
using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Models;

/// <summary>Top-level model for the product edit page panel. One per product.</summary>
public record ProductPanelModel : BaseNopModel
{
    public int ProductId { get; set; }
    public string ProductName { get; set; }
    public int LogCount { get; set; }
    /// <summary>
    /// Starts empty, so a product without accounts still renders.
    /// </summary>
    public IList<ProductPanelAccountModel> Accounts { get; set; } = new List<ProductPanelAccountModel>();
}
