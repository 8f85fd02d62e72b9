/*
 * Holds the filter values an admin enters to search TikTok Shop orders, together with the option
 * lists the search form shows for account, import status and tracking status. Paging settings come
 * from BaseSearchModel, and each label is looked up from a locale resource key through
 * NopResourceDisplayName.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;
using System.ComponentModel.DataAnnotations;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Models
{
    public record TikTokShopOrderSearchModel : BaseSearchModel
    {
        /// <summary>
        /// Starts every option list empty rather than null, so the form can render and callers can
        /// add items before any options are loaded.
        /// </summary>
        public TikTokShopOrderSearchModel()
        {
            AvailableAccounts = new List<SelectListItem>();
            AvailableImportStatuses = new List<SelectListItem>();
            AvailableTrackingStatuses = new List<SelectListItem>();        
        }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.Search.Account")]
        public int AccountId { get; set; }
        public IList<SelectListItem> AvailableAccounts { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.Search.ImportStatus")]
        public int ImportStatusId { get; set; }
        public IList<SelectListItem> AvailableImportStatuses { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.Search.TrackingStatus")]
        public int TrackingStatusId { get; set; }
        public IList<SelectListItem> AvailableTrackingStatuses { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.Search.TikTokOrderId")]
        public string TikTokOrderId { get; set; }

        /// <summary>
        /// Nullable and shown with the Int32Nullable editor so the field can be left blank instead
        /// of requiring a number.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.Search.OrderId")]
        [UIHint("Int32Nullable")]
        public int? OrderId { get; set; }

        /// <summary>
        /// CreatedFrom and CreatedTo are separate optional dates, so either can be set without the
        /// other.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.Search.CreatedFrom")]
        [UIHint("DateNullable")]
        public DateTime? CreatedFrom { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.Search.CreatedTo")]
        [UIHint("DateNullable")]
        public DateTime? CreatedTo { get; set; }

        /// <summary>
        /// Stays false unless the form sets it.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.Search.CancellationRequested")]
        public bool CancellationRequested { get; set; }
    }
}
