using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Configuration;

/// <summary>
/// Represents the plugin's synchronous access to its locale resources
/// </summary>
public static class TikTokShopLocalizationService
{
    /// <summary>
    /// Gets the text of a locale resource
    /// </summary>
    /// <param name="key">Resource key</param>
    /// <returns>Text; the key when the resource is missing</returns>
    public static string TranslationKey(string key)
    {
        return EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync(key).GetAwaiter().GetResult();
    }
}
