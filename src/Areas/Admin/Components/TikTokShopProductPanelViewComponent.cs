/*
 * Renders the TikTok Shop panel on an admin product page. InvokeAsync returns empty content unless
 * it runs in the product details zone for a stored product, the user may manage TikTok Shop, the
 * product loads and at least one account is active. For each active account it builds a model
 * showing connection state, category override and mapped category. It then adds either the
 * account's listings or, when there are none, the first reason the product cannot be listed. The
 * model goes to a view at a fixed path, with the current user's hide-block preference placed in
 * ViewBag.
 */
using MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using MelveVo.Plugin.Marketplace.TikTokShop.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Areas.Admin.Models.Catalog;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Areas.Admin.Components
{
    public class TikTokShopProductPanelViewComponent : NopViewComponent
    {
        /// <summary>
        /// Injected services, set once in the constructor and not reassigned.
        /// </summary>
        protected readonly IGenericAttributeService _genericAttributeService;
        protected readonly IPermissionService _permissionService;
        protected readonly IProductService _productService;
        protected readonly IStoreMappingService _storeMappingService;
        protected readonly IWorkContext _workContext;
        protected readonly TikTokShopAccountService _accountService;
        protected readonly TikTokShopListingService _listingService;
        protected readonly TikTokShopListingBuilder _listingBuilder;
        protected readonly TikTokShopLogService _logService;
        protected readonly TikTokShopModelFactory _modelFactory;

        public TikTokShopProductPanelViewComponent(IGenericAttributeService genericAttributeService,
            IPermissionService permissionService,
            IProductService productService,
            IStoreMappingService storeMappingService,
            IWorkContext workContext,
            TikTokShopAccountService accountService,
            TikTokShopListingService listingService,
            TikTokShopListingBuilder listingBuilder,
            TikTokShopLogService logService,
            TikTokShopModelFactory modelFactory)
        {
            _genericAttributeService = genericAttributeService;
            _permissionService = permissionService;
            _productService = productService;
            _storeMappingService = storeMappingService;
            _workContext = workContext;
            _accountService = accountService;
            _listingService = listingService;
            _listingBuilder = listingBuilder;
            _logService = logService;
            _modelFactory = modelFactory;
        }

        public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
        {
            // Any other zone, a model of another type, or Id 0, which has no stored product to
            // look up, yields an empty string, so nothing renders.
            if (!widgetZone.Equals(AdminWidgetZones.ProductDetailsBlock)
                || additionalData is not ProductModel productModel
                || productModel.Id == 0)
            {
                return Content(string.Empty);
            }

            // Runs after the cheap zone test, so the other widget zones skip the permission
            // lookup.
            if (!await _permissionService.AuthorizeAsync(TikTokShopPermissionProvider.ManageTikTokShop))
                return Content(string.Empty);

            var product = await _productService.GetProductByIdAsync(productModel.Id);
            // Inactive accounts are dropped here, so they get no panel section and do not count
            // toward the empty check below.
            var accounts = (await _accountService.GetAllAccountsAsync())
                .Where(account => account.Active)
                .ToList();
            if (product is null || !accounts.Any())
                return Content(string.Empty);

            var model = new ProductPanelModel
            {
                ProductId = product.Id,
                ProductName = product.Name,
                LogCount = await _logService.CountByProductAsync(product.Id)
            };

            foreach (var account in accounts)
            {
                var region = TikTokShopAccountService.GetRegion(account);
                var listings = await _listingService.GetListingsByProductAsync(product.Id, account.Id);
                // The first listing with CategoryOverride set supplies the override. If there is
                // none, CategoryOverride stays null.
                var overrideListing = listings.FirstOrDefault(listing => listing.CategoryOverride);
                // Resolved per account and used both for display and for the category check in the
                // eligibility chain below.
                var (mappedCategoryId, mappedCategoryName) = await _listingService.GetEffectiveCategoryAsync(account, product.Id);
                var accountModel = new ProductPanelAccountModel
                {
                    AccountId = account.Id,
                    AccountName = account.Name,
                    ShopName = string.IsNullOrEmpty(account.ShopName)
                        ? null
                        : $"{account.ShopName} ({account.Region})",
                    IsConnected = TikTokShopAccountService.HasCredentials(account),
                    CategoryOverride = overrideListing?.CategoryId,
                    MappedCategoryId = mappedCategoryId,
                    MappedCategoryName = mappedCategoryName
                };
                // Reasons are worked out only when this account has no listing for the product.
                // The else-if chain reports just the first failing check, in this order: deletion
                // and type, store mapping, SKU, then category. If every check passes,
                // IneligibilityReason stays unset.
                if (!listings.Any())
                {
                    if (product.Deleted || product.ProductType != ProductType.SimpleProduct)
                        accountModel.IneligibilityReason = "Product is not a simple non-deleted product.";
                    else if (!await _storeMappingService.AuthorizeAsync(product, account.StoreId))
                        accountModel.IneligibilityReason = "Product is not mapped to this account's store.";
                    else if (string.IsNullOrEmpty(_listingBuilder.GetSku(account, product)))
                        accountModel.IneligibilityReason = "Product has no SKU.";
                    else if (string.IsNullOrEmpty(mappedCategoryId))
                        accountModel.IneligibilityReason = "No TikTok category mapping resolves for this product.";
                }

                foreach (var listing in listings)
                    accountModel.Listings.Add(await _modelFactory.PrepareListingModelAsync(listing, product, region));

                model.Accounts.Add(accountModel);
            }

            // Read for the current customer, so each admin's hide setting applies only to that
            // admin.
            ViewBag.HideProductBlock = await _genericAttributeService.GetAttributeAsync<bool>(
                await _workContext.GetCurrentCustomerAsync(), TikTokShopDefaults.HideProductBlock);
            // The view is named by its full path, so it is found regardless of the usual view
            // search locations.
            return View("~/Plugins/MelveVo.Marketplace.TikTokShop/Areas/Admin/Views/ProductTab.cshtml", model);
        }
    }
}
