/*
 * Checks a submitted TikTok Shop account model with FluentValidation rules, each failing rule
 * reporting a localized message. The constructor registers all rules once, and the nopCommerce
 * base validator then runs them against each AccountModel. Several rules depend on other fields,
 * such as HasAppSecret, ImportOrders or CancelOnTikTokShop, so whether a field passes can depend
 * on the rest of the model.
 */
using FluentValidation;
using MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Models;
using Nop.Services.Localization;
using Nop.Web.Framework.Validators;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Validators;

public class AccountValidator : BaseNopValidator<AccountModel>
{
    public AccountValidator(ILocalizationService localizationService)
    {
        RuleFor(x => x.Name).NotEmpty().WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.TikTokShop.Admin.Accounts.Fields.Name.Required"));
        // Zero or a negative id fails, so an unset store selection is rejected.
        RuleFor(x => x.StoreId).GreaterThan(0).WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.TikTokShop.Admin.Accounts.Fields.Store.Required"));

        RuleFor(x => x.AppKey).NotEmpty().WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.TikTokShop.Admin.Accounts.Fields.AppKey.Required"));
        // The secret is required only when HasAppSecret is false; when it is true, an empty value
        // passes.
        RuleFor(x => x.AppSecret).NotEmpty().When(model => !model.HasAppSecret)
            .WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.TikTokShop.Admin.Accounts.Fields.AppSecret.Required"));
        // A 20-character prefix passes and a 21-character one fails; an empty prefix is allowed.
        RuleFor(x => x.SkuPrefix).MaximumLength(20)
            .WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.TikTokShop.Admin.Accounts.Fields.SkuPrefix.MaxLength"));
        // A blank or whitespace-only version passes; otherwise the value is trimmed before being
        // compared, so surrounding spaces around either accepted constant still pass.
        RuleFor(x => x.CategoryVersion)
            .Must(version =>
            {
                if (string.IsNullOrWhiteSpace(version))
                    return true;

                var normalized = version.Trim();
                return normalized == TikTokShopDefaults.ThreeLevelCategoryVersion ||
                       normalized == TikTokShopDefaults.GlobalCategoryVersion;
            })
            .WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.TikTokShop.Admin.Accounts.Fields.CategoryVersion.Invalid"));
        // Digits only with no sign or spaces, so "123" passes while "-5" or "12a" fails; the When
        // clause skips blank values.
        RuleFor(x => x.DefaultCategoryId)
            .Matches("^[0-9]+$")
            .When(model => !string.IsNullOrWhiteSpace(model.DefaultCategoryId))
            .WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.TikTokShop.Admin.Accounts.Fields.DefaultCategoryId.Numeric"));
        RuleFor(x => x.DefaultBrandId)
            .Matches("^[0-9]+$")
            .When(model => !string.IsNullOrWhiteSpace(model.DefaultBrandId))
            .WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.TikTokShop.Admin.Accounts.Fields.DefaultBrandId.Numeric"));
        // Both bounds are inclusive, so 0 and 1000 pass while 1000.1 fails.
        RuleFor(x => x.DefaultPackageWeightKg)
            .InclusiveBetween(0, 1000)
            .WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.TikTokShop.Admin.Accounts.Fields.DefaultPackageWeightKg.Range"));
        // Length, width and height share one dimension message resource.
        RuleFor(x => x.DefaultPackageLengthCm)
            .InclusiveBetween(0, 1000)
            .WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.TikTokShop.Admin.Accounts.Fields.DefaultPackageDimensionCm.Range"));
        RuleFor(x => x.DefaultPackageWidthCm)
            .InclusiveBetween(0, 1000)
            .WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.TikTokShop.Admin.Accounts.Fields.DefaultPackageDimensionCm.Range"));
        RuleFor(x => x.DefaultPackageHeightCm)
            .InclusiveBetween(0, 1000)
            .WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.TikTokShop.Admin.Accounts.Fields.DefaultPackageDimensionCm.Range"));
        // The lower bound is negative, so -90 through 1000 inclusive are accepted.
        RuleFor(x => x.PriceMarkupPercent)
            .InclusiveBetween(-90, 1000)
            .WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.TikTokShop.Admin.Accounts.Fields.PriceMarkupPercent.Range"));
        RuleFor(x => x.QuantityReserve).GreaterThanOrEqualTo(0)
            .WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.TikTokShop.Admin.Accounts.Fields.QuantityReserve.Range"));
        // Maximum and default quantity share the same upper bound from TikTokShopDefaults.
        RuleFor(x => x.MaxQuantity).InclusiveBetween(0, TikTokShopDefaults.MaxQuantity)
            .WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.TikTokShop.Admin.Accounts.Fields.MaxQuantity.Range"));
        RuleFor(x => x.DefaultQuantity).InclusiveBetween(0, TikTokShopDefaults.MaxQuantity)
            .WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.TikTokShop.Admin.Accounts.Fields.DefaultQuantity.Range"));
        // The trailing When covers both NotEmpty and IsEmailAddress: with ImportOrders on, an
        // address is required; with it off, a blank value is skipped but a filled one must still
        // be a valid address, and both failures report the Required message.
        RuleFor(x => x.VirtualCustomerEmail).NotEmpty()
            .WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.TikTokShop.Admin.Accounts.Fields.VirtualCustomerEmail.Required"))
            .IsEmailAddress()
            .When(model => model.ImportOrders || !string.IsNullOrWhiteSpace(model.VirtualCustomerEmail))
            .WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.TikTokShop.Admin.Accounts.Fields.VirtualCustomerEmail.Required"));
        // A reason is needed only when CancelOnTikTokShop is set, and its message key comes from
        // the Orders resources.
        RuleFor(x => x.CancellationReason).NotEmpty().When(model => model.CancelOnTikTokShop)
            .WithMessageAwait(localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.TikTokShop.Admin.Orders.Fields.CancellationReason.Required"));
    }
}
