// Stand-in for nopCommerce's store entities (Nop.Core.Domain.Stores): stores and store mappings.
namespace Nop.Core.Domain.Stores
{
    public class Store : BaseEntity
    {
        public string Name { get; set; }
        public string Url { get; set; }
        public int DefaultLanguageId { get; set; }
        public int DisplayOrder { get; set; }
    }

    /// <summary>An entity that can be limited to some stores.</summary>
    public interface IStoreMappingSupported
    {
        bool LimitedToStores { get; set; }
    }

    /// <summary>Allows an entity (EntityName = its class name) in one store.</summary>
    public class StoreMapping : BaseEntity
    {
        public int EntityId { get; set; }
        public string EntityName { get; set; }
        public int StoreId { get; set; }
    }
}
