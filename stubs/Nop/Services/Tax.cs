// Stand-in for nopCommerce's tax service (Nop.Services.Tax): a rate per tax category (TaxRate rows; none = 0 %).
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Tax;
using Nop.Data;

namespace Nop.Services.Tax
{
    public interface ITaxService
    {
        Task<decimal> GetTaxRateAsync(Product product, int taxCategoryId, Customer customer);
        Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, int taxCategoryId, decimal price, bool includingTax, Customer customer, bool priceIncludesTax);
    }

    public class TaxService : ITaxService
    {
        private readonly TaxSettings _taxSettings;
        private readonly IRepository<TaxRate> _taxRateRepository;

        public TaxService(TaxSettings taxSettings, IRepository<TaxRate> taxRateRepository)
        {
            _taxSettings = taxSettings;
            _taxRateRepository = taxRateRepository;
        }

        /// <summary>The category's rate (the default category when 0); exempt products and customers pay none.</summary>
        public async Task<decimal> GetTaxRateAsync(Product product, int taxCategoryId, Customer customer)
        {
            if (product?.IsTaxExempt == true || customer?.IsTaxExempt == true)
                return decimal.Zero;

            if (taxCategoryId == 0)
                taxCategoryId = _taxSettings.DefaultTaxCategoryId;

            var rate = await _taxRateRepository.Table.Where(r => r.TaxCategoryId == taxCategoryId).OrderBy(r => r.Id).FirstOrDefaultAsync();
            return rate?.Percentage ?? decimal.Zero;
        }

        /// <summary>Converts the price between incl. and excl. tax as asked; returns it with the rate used.</summary>
        public async Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, int taxCategoryId, decimal price, bool includingTax, Customer customer, bool priceIncludesTax)
        {
            if (price == decimal.Zero)
                return (price, decimal.Zero);

            var taxRate = await GetTaxRateAsync(product, taxCategoryId, customer);
            if (priceIncludesTax && !includingTax)
                price /= 1 + taxRate / 100M;
            else if (!priceIncludesTax && includingTax)
                price *= 1 + taxRate / 100M;

            return (Math.Max(price, decimal.Zero), taxRate);
        }
    }
}
