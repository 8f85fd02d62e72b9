/*
 * Grid page of CategoryMapModel rows for the category-map screen.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Models;

public record CategoryMapListModel : BasePagedListModel<CategoryMapModel>;
