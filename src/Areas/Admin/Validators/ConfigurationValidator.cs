/*
 * Checks the configuration form before the controller saves it. Retention days may be zero or
 * more, the listings and price-quantity batch sizes must be positive, and MaxAttempts must lie
 * between 1 and the number of retry delays. Each rule shows its own localized range message.
 */
using FluentValidation;
using MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Models;
using Nop.Services.Localization;
using Nop.Web.Framework.Validators;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Validators;

public class ConfigurationValidator : BaseNopValidator<ConfigurationModel>
{
    public ConfigurationValidator(ILocalizationService localizationService)
    {
        RuleFor(x => x.LogRetentionDays).GreaterThanOrEqualTo(0)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.TikTokShop.Configuration.Fields.LogRetentionDays.Range"));
        RuleFor(x => x.PiiRetentionDays).GreaterThanOrEqualTo(0)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.TikTokShop.Configuration.Fields.PiiRetentionDays.Range"));
        // The upper bound follows the length of TikTokShopDefaults.RetryDelays and is also passed
        // into the message; for example, with five delays the allowed range is 1 to 5.
        RuleFor(x => x.MaxAttempts).InclusiveBetween(1, TikTokShopDefaults.RetryDelays.Length)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.TikTokShop.Configuration.Fields.MaxAttempts.Range"), TikTokShopDefaults.RetryDelays.Length);
        RuleFor(x => x.ListingsPerRun).GreaterThan(0)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.TikTokShop.Configuration.Fields.ListingsPerRun.Range"));
        RuleFor(x => x.PriceQuantityPerRun).GreaterThan(0)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.TikTokShop.Configuration.Fields.PriceQuantityPerRun.Range"));
    }
}
