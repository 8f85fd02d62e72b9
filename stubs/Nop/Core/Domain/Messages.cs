// Stand-in for nopCommerce's message entities (Nop.Core.Domain.Messages): the plug-in imports the namespace only.
namespace Nop.Core.Domain.Messages
{
    /// <summary>An e-mail account the store sends from (no mail is sent by the stand-in).</summary>
    public class EmailAccount : BaseEntity
    {
        public string Email { get; set; }
        public string DisplayName { get; set; }
    }
}
