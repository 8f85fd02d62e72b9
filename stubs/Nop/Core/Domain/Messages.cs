// Stand-in for nopCommerce's message entities (Nop.Core.Domain.Messages): the plug-in imports the namespace only.
namespace Nop.Core.Domain.Messages
{
    /// <summary>Placeholder: keeps the namespace.</summary>
    public static class NamespacePlaceholder { }
}
