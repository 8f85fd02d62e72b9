// Stand-in for nopCommerce's common entities (Nop.Core.Domain.Common): addresses, generic attributes, their settings.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Common
{
    public class Address : BaseEntity
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Company { get; set; }
        public int? CountryId { get; set; }
        public int? StateProvinceId { get; set; }
        public string City { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string ZipPostalCode { get; set; }
        public string PhoneNumber { get; set; }
        public string FaxNumber { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    /// <summary>A key/value pair stored for any entity (key group = the entity's class name).</summary>
    public class GenericAttribute : BaseEntity
    {
        public int EntityId { get; set; }
        public string KeyGroup { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
        public DateTime? CreatedOrUpdatedDateUTC { get; set; }
    }

    public class AddressSettings : ISettings
    {
        public bool StreetAddress2Enabled { get; set; } = true;
    }

    public class DateTimeSettings : ISettings
    {
        /// <summary>System time zone id of the store; blank means the server's local zone.</summary>
        public string DefaultStoreTimeZoneId { get; set; }
        public bool AllowCustomersToSetTimeZone { get; set; }
    }
}
