// Stand-in for nopCommerce's directory entities (Nop.Core.Domain.Directory): countries, currencies, measures.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Directory
{
    public class Country : BaseEntity
    {
        public string Name { get; set; }
        public string TwoLetterIsoCode { get; set; }
        public bool Published { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class StateProvince : BaseEntity
    {
        public int CountryId { get; set; }
        public string Name { get; set; }
        public string Abbreviation { get; set; }
        public bool Published { get; set; }
        public int DisplayOrder { get; set; }
    }

    /// <summary>A currency; Rate is its value for one unit of the exchange-rate currency.</summary>
    public class Currency : BaseEntity
    {
        public string Name { get; set; }
        public string CurrencyCode { get; set; }
        public decimal Rate { get; set; }
        public string DisplayLocale { get; set; }
        public bool Published { get; set; }
        public int DisplayOrder { get; set; }
    }

    /// <summary>A length unit; Ratio is how many of it make one unit of the base dimension.</summary>
    public class MeasureDimension : BaseEntity
    {
        public string Name { get; set; }
        public string SystemKeyword { get; set; }
        public decimal Ratio { get; set; }
        public int DisplayOrder { get; set; }
    }

    /// <summary>A weight unit; Ratio is how many of it make one unit of the base weight.</summary>
    public class MeasureWeight : BaseEntity
    {
        public string Name { get; set; }
        public string SystemKeyword { get; set; }
        public decimal Ratio { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class CurrencySettings : ISettings
    {
        public int PrimaryStoreCurrencyId { get; set; }
        public int PrimaryExchangeRateCurrencyId { get; set; }
    }

    public class MeasureSettings : ISettings
    {
        public int BaseDimensionId { get; set; }
        public int BaseWeightId { get; set; }
    }
}
