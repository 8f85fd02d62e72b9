// Stand-in for nopCommerce's payment enums (Nop.Core.Domain.Payments).
namespace Nop.Core.Domain.Payments
{
    public enum PaymentStatus
    {
        Pending = 10,
        Authorized = 20,
        Paid = 30
    }
}
