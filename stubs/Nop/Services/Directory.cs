// Stand-in for nopCommerce's directory services (Nop.Services.Directory): countries, states, currencies and measures,
// with conversions by currency rate and measure ratio.
using Nop.Core;
using Nop.Core.Domain.Directory;
using Nop.Data;

namespace Nop.Services.Directory
{
    public interface ICountryService
    {
        Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode);
    }

    public class CountryService : ICountryService
    {
        private readonly IRepository<Country> _countryRepository;

        public CountryService(IRepository<Country> countryRepository)
        {
            _countryRepository = countryRepository;
        }

        public async Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode)
        {
            if (string.IsNullOrWhiteSpace(twoLetterIsoCode))
                return null;

            var code = twoLetterIsoCode.Trim().ToUpperInvariant();
            return await _countryRepository.Table.Where(c => c.TwoLetterIsoCode.ToUpper() == code).OrderBy(c => c.Id).FirstOrDefaultAsync();
        }
    }

    public interface IStateProvinceService
    {
        Task<StateProvince> GetStateProvinceByAbbreviationAsync(string abbreviation, int? countryId = null);
        Task<IList<StateProvince>> GetStateProvincesByCountryIdAsync(int countryId, int languageId = 0, bool showHidden = false);
    }

    public class StateProvinceService : IStateProvinceService
    {
        private readonly IRepository<StateProvince> _stateProvinceRepository;

        public StateProvinceService(IRepository<StateProvince> stateProvinceRepository)
        {
            _stateProvinceRepository = stateProvinceRepository;
        }

        public async Task<StateProvince> GetStateProvinceByAbbreviationAsync(string abbreviation, int? countryId = null)
        {
            if (string.IsNullOrWhiteSpace(abbreviation))
                return null;

            var code = abbreviation.Trim().ToUpperInvariant();
            return await _stateProvinceRepository.Table
                .Where(s => s.Abbreviation.ToUpper() == code && (countryId == null || s.CountryId == countryId))
                .OrderBy(s => s.Id)
                .FirstOrDefaultAsync();
        }

        /// <summary>
        /// languageId is ignored, so states are always ordered by DisplayOrder and then by the
        /// stored Name. nopCommerce orders by the localized name when languageId is above 0.
        /// </summary>
        public async Task<IList<StateProvince>> GetStateProvincesByCountryIdAsync(int countryId, int languageId = 0, bool showHidden = false)
            => await _stateProvinceRepository.Table
                .Where(s => s.CountryId == countryId && (showHidden || s.Published))
                .OrderBy(s => s.DisplayOrder).ThenBy(s => s.Name)
                .ToListAsync();
    }

    public interface ICurrencyService
    {
        Task<Currency> GetCurrencyByIdAsync(int currencyId);
        Task<Currency> GetCurrencyByCodeAsync(string currencyCode);
        Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrencyCode);
    }

    public class CurrencyService : ICurrencyService
    {
        private readonly CurrencySettings _currencySettings;
        private readonly IRepository<Currency> _currencyRepository;

        public CurrencyService(CurrencySettings currencySettings, IRepository<Currency> currencyRepository)
        {
            _currencySettings = currencySettings;
            _currencyRepository = currencyRepository;
        }

        public Task<Currency> GetCurrencyByIdAsync(int currencyId) => _currencyRepository.GetByIdAsync(currencyId);

        public async Task<Currency> GetCurrencyByCodeAsync(string currencyCode)
        {
            if (string.IsNullOrWhiteSpace(currencyCode))
                return null;

            var code = currencyCode.Trim().ToUpperInvariant();
            return await _currencyRepository.Table.Where(c => c.CurrencyCode.ToUpper() == code).OrderBy(c => c.Id).FirstOrDefaultAsync();
        }

        /// <summary>Rates are against the exchange-rate currency, so amount × target rate ÷ primary rate.</summary>
        public async Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrencyCode)
        {
            ArgumentNullException.ThrowIfNull(targetCurrencyCode);
            var primary = await GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId)
                ?? throw new NopException("Primary store currency cannot be loaded");

            if (primary.Id == targetCurrencyCode.Id || amount == decimal.Zero)
                return amount;
            if (primary.Rate == decimal.Zero || targetCurrencyCode.Rate == decimal.Zero)
                throw new NopException($"Exchange rate not set for currency [{(primary.Rate == decimal.Zero ? primary : targetCurrencyCode).CurrencyCode}]");

            return amount * targetCurrencyCode.Rate / primary.Rate;
        }
    }

    public interface IMeasureService
    {
        Task<MeasureDimension> GetMeasureDimensionByIdAsync(int measureDimensionId);
        Task<MeasureDimension> GetMeasureDimensionBySystemKeywordAsync(string systemKeyword);
        Task<decimal> ConvertFromPrimaryMeasureDimensionAsync(decimal quantity, MeasureDimension targetMeasureDimension);
        Task<MeasureWeight> GetMeasureWeightByIdAsync(int measureWeightId);
        Task<MeasureWeight> GetMeasureWeightBySystemKeywordAsync(string systemKeyword);
        Task<decimal> ConvertFromPrimaryMeasureWeightAsync(decimal quantity, MeasureWeight targetMeasureWeight);
    }

    /// <summary>Converts from the base unit (MeasureSettings) by multiplying with the target unit's ratio.</summary>
    public class MeasureService : IMeasureService
    {
        private readonly MeasureSettings _measureSettings;
        private readonly IRepository<MeasureDimension> _dimensionRepository;
        private readonly IRepository<MeasureWeight> _weightRepository;

        public MeasureService(MeasureSettings measureSettings, IRepository<MeasureDimension> dimensionRepository, IRepository<MeasureWeight> weightRepository)
        {
            _measureSettings = measureSettings;
            _dimensionRepository = dimensionRepository;
            _weightRepository = weightRepository;
        }

        public Task<MeasureDimension> GetMeasureDimensionByIdAsync(int measureDimensionId) => _dimensionRepository.GetByIdAsync(measureDimensionId);

        public async Task<MeasureDimension> GetMeasureDimensionBySystemKeywordAsync(string systemKeyword)
        {
            if (string.IsNullOrWhiteSpace(systemKeyword))
                return null;

            var keyword = systemKeyword.Trim().ToLowerInvariant();
            return await _dimensionRepository.Table.Where(m => m.SystemKeyword.ToLower() == keyword).OrderBy(m => m.Id).FirstOrDefaultAsync();
        }

        public async Task<decimal> ConvertFromPrimaryMeasureDimensionAsync(decimal quantity, MeasureDimension targetMeasureDimension)
        {
            ArgumentNullException.ThrowIfNull(targetMeasureDimension);
            var baseDimension = await GetMeasureDimensionByIdAsync(_measureSettings.BaseDimensionId)
                ?? throw new NopException("Primary dimension can't be loaded");

            return Convert(quantity, baseDimension.Id, targetMeasureDimension.Id, targetMeasureDimension.Ratio, targetMeasureDimension.Name);
        }

        public Task<MeasureWeight> GetMeasureWeightByIdAsync(int measureWeightId) => _weightRepository.GetByIdAsync(measureWeightId);

        public async Task<MeasureWeight> GetMeasureWeightBySystemKeywordAsync(string systemKeyword)
        {
            if (string.IsNullOrWhiteSpace(systemKeyword))
                return null;

            var keyword = systemKeyword.Trim().ToLowerInvariant();
            return await _weightRepository.Table.Where(m => m.SystemKeyword.ToLower() == keyword).OrderBy(m => m.Id).FirstOrDefaultAsync();
        }

        public async Task<decimal> ConvertFromPrimaryMeasureWeightAsync(decimal quantity, MeasureWeight targetMeasureWeight)
        {
            ArgumentNullException.ThrowIfNull(targetMeasureWeight);
            var baseWeight = await GetMeasureWeightByIdAsync(_measureSettings.BaseWeightId)
                ?? throw new NopException("Primary weight can't be loaded");

            return Convert(quantity, baseWeight.Id, targetMeasureWeight.Id, targetMeasureWeight.Ratio, targetMeasureWeight.Name);
        }

        private static decimal Convert(decimal quantity, int baseId, int targetId, decimal ratio, string name)
        {
            if (quantity == decimal.Zero || baseId == targetId)
                return quantity;
            if (ratio == decimal.Zero)
                throw new NopException($"Exchange ratio not set for the measure [{name}]");

            return quantity * ratio;
        }
    }
}
