// Stand-in for nopCommerce's tax entities and settings (Nop.Core.Domain.Tax), with a plain rate table.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Tax
{
    public enum TaxDisplayType
    {
        IncludingTax = 0
    }

    /// <summary>The tax rate (percent) of a tax category.</summary>
    public class TaxRate : BaseEntity
    {
        public int TaxCategoryId { get; set; }
        public decimal Percentage { get; set; }
    }

    public class TaxSettings : ISettings
    {
        public TaxDisplayType TaxDisplayType { get; set; } = TaxDisplayType.IncludingTax;
        public int DefaultTaxCategoryId { get; set; }
    }
}
