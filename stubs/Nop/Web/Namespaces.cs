// Stand-in for nopCommerce: namespaces the plug-in imports but takes nothing from. A namespace without a type does not
// reach another assembly, so each holds one placeholder type (Nop.Web.Framework and Nop.Web.Framework.Mvc also exist through
// their sub-namespaces). Nop.Core.Domain.Messages and Nop.Data.Extensions are declared with their types elsewhere.

namespace Nop.Services.Seo
{
    /// <summary>Placeholder: keeps the namespace.</summary>
    public static class NamespacePlaceholder { }
}

namespace Nop.Services.Payments
{
    /// <summary>Placeholder: keeps the namespace.</summary>
    public static class NamespacePlaceholder { }
}

namespace Nop.Services.Topics
{
    /// <summary>Placeholder: keeps the namespace.</summary>
    public static class NamespacePlaceholder { }
}

namespace Nop.Services.ExportImport
{
    /// <summary>Placeholder: keeps the namespace.</summary>
    public static class NamespacePlaceholder { }
}

namespace Nop.Services.Caching
{
    /// <summary>Placeholder: keeps the namespace.</summary>
    public static class NamespacePlaceholder { }
}

namespace Nop.Core.Http.Extensions
{
    /// <summary>Placeholder: keeps the namespace.</summary>
    public static class NamespacePlaceholder { }
}

namespace Nop.Web.Framework
{
    /// <summary>Placeholder: keeps the namespace.</summary>
    public static class NamespacePlaceholder { }
}

namespace Nop.Web.Framework.Mvc
{
    /// <summary>Placeholder: keeps the namespace.</summary>
    public static class NamespacePlaceholder { }
}

namespace Nop.Web.Infrastructure
{
    /// <summary>Placeholder: keeps the namespace.</summary>
    public static class NamespacePlaceholder { }
}
