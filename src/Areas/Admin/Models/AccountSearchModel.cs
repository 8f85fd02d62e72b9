/*
 * Search and paging model of the accounts grid, with no filters of its own.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Models;

public record AccountSearchModel : BaseSearchModel;
