// Stand-in for nopCommerce's admin page models (Nop.Web.Areas.Admin.Models.*) that the plug-in's widgets receive:
// only the members the plug-in reads.
using Nop.Web.Framework.Models;

namespace Nop.Web.Areas.Admin.Models.Catalog
{
    /// <summary>Model of the admin product page; handed to the product details widget zone.</summary>
    public record ProductModel : BaseNopEntityModel
    {
    }
}

namespace Nop.Web.Areas.Admin.Models.Orders
{
    /// <summary>Model of the admin order page; handed to the order details widget zone.</summary>
    public record OrderModel : BaseNopEntityModel
    {
    }
}
