using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using MelveVo.Plugin.Marketplace.TikTokShop.Services;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;
using System.ComponentModel.DataAnnotations;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Models
{
    public record TikTokShopOrderModel : BaseNopEntityModel
    {
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.Fields.OrderId")]
        [UIHint("LinkToOrder")]
        public int OrderId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.Fields.Account")]
        public string AccountName { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.Fields.ImportStatus")]
        public ImportSynchronizationStatus ImportStatus { get; set; }
        public string ImportStatusStr { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.Fields.TrackingStatus")]
        public ExportSynchronizationStatus TrackingStatus { get; set; }
        public string TrackingStatusStr { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.Fields.TikTokOrderId")]
        public string TikTokOrderId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.Fields.OrderStatus")]
        public string OrderStatus { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.Fields.CreateTime")]
        public DateTime CreateTime { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.Fields.PaidTime")]
        [UIHint("DateTime")]
        public DateTime? PaidTime { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.TikTokShop.Order.Fields.UpdateTime")]
        [UIHint("DateTime")]
        public DateTime? UpdateTime { get; set; }        
    }
}
