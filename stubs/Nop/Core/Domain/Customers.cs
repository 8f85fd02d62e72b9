// Stand-in for nopCommerce's customer entities (Nop.Core.Domain.Customers).
namespace Nop.Core.Domain.Customers
{
    public class Customer : BaseEntity
    {
        public Guid CustomerGuid { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public bool Active { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }
}
