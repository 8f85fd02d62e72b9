using MelveVo.Plugin.Marketplace.TikTokShop.Api;
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Seo;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Services;

/// <summary>
/// TikTok Shop connection logic with nopCommerce services.
/// </summary>
public partial class TikTokShopManager
{
    public virtual async Task<(int Linked, int AlreadyLinked, int Unknown, string Error)> LinkExistingProductsAsync(int accountId)
    {
        var account = await _accountService.GetAccountByIdAsync(accountId);
        if (account == null || !TikTokShopAccountService.HasCredentials(account))
            return (0, 0, 0, "The TikTok Shop account isn't configured.");

        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
            return (0, 0, 0, licenseError);

        if (!await _linkingSemaphore.WaitAsync(TikTokShopDefaults.ManualRunWait))
            return (0, 0, 0, "Another link is already running for this store; try again shortly.");

        var linked = 0;
        var alreadyLinked = 0;
        var unknown = new List<string>();
        string error = null;
        try
        {
            try
            {
                string pageToken = null;

                //take seller's TikTok active products and link them to their linked nopCommerce product without sync
                for (int page = 0; page < TikTokShopDefaults.MaxLinkPagesPerClick; page++)
                {
                    var response = await _httpClient.SearchProductsAsync(account,
                        new SearchProductsRequest { Status = TikTokShopDefaults.ProductStatusActive }, pageToken);
                    if (!response.IsSuccess)
                    {
                        error = response.Error;
                        await _logService.LogAsync(account, TikTokShopLogType.Listing, TikTokShopLogLevel.Error,
                            "Finding TikTok products failed: " + response.Error, response.FormatDetails());
                        break;
                    }

                    foreach (var tikTokProduct in response.Data?.Products ?? new List<SearchedProduct>())
                    {
                        if (string.IsNullOrEmpty(tikTokProduct.Id))
                            continue;

                        // Link each SKU to the nopCommerce product/combination with the same SKU.
                        var linkResult = await LinkProductAsync(account, tikTokProduct);
                        if (linkResult is true)
                            linked++;
                        else if (linkResult is false)
                            alreadyLinked++;
                        else
                            unknown.Add($"{tikTokProduct.Id} ({tikTokProduct.Title}), SKU: {string.Join(", ", tikTokProduct.Skus?.Select(sku => sku.SellerSku) ?? Array.Empty<string>())}");
                    }

                    pageToken = response.Data?.NextPageToken;

                    //no more pages
                    if (string.IsNullOrEmpty(pageToken))
                        break;
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                await _logService.LogAsync(account, TikTokShopLogType.Listing, TikTokShopLogLevel.Error,
                    "Linking TikTok products failed: " + ex.Message, ex.ToString());
            }
        }
        finally
        {
            _linkingSemaphore.Release();
        }

        await _logService.LogAsync(account, TikTokShopLogType.Listing, unknown.Any() ? TikTokShopLogLevel.Warn : TikTokShopLogLevel.Info,
            $"TikTok product linking completed: {linked} linked, {alreadyLinked} already existed, {unknown.Count} unknown.",
            unknown.Any() ? "TikTok products without a matching nopCommerce SKU (sku_name):" + Environment.NewLine + string.Join(Environment.NewLine, unknown) : null);

        return (linked, alreadyLinked, unknown.Count, error);
    }

    /// <summary>
    /// Matches nopCommerce product/attribute combination with TikTok product and SKU by SKU.
    /// </summary>
    /// <param name="account">TikTok Shop account</param>
    /// <param name="tikTokProduct">Product from TikTok Shop</param>
    /// <returns>Linking result: true - created/updated mapping; false - mapping exists; null - no matching nopCommerce SKU</returns>
    protected virtual async Task<bool?> LinkProductAsync(TikTokShopAccount account, SearchedProduct tikTokProduct)
    {
        bool? outcome = null;
        var status = GetListingStatus(tikTokProduct.Status);
        foreach (var sku in tikTokProduct.Skus ?? new List<ProductDetailSku>())
        {
            var sellerSku = sku.SellerSku?.Trim();
            if (string.IsNullOrEmpty(sellerSku) || string.IsNullOrEmpty(sku.Id)) //SKU parent identifier is the seller_sku and variation identifier sku_id
                continue;

            //skip SKUs without a matching product in the store
            var (product, combination) = await FindProductBySkuAsync(account, sellerSku);
            if (product == null || !await _storeMappingService.AuthorizeAsync(product, account.StoreId))
                continue;

            var utcNow = DateTime.UtcNow;

            //track price and quantity from the same SKU of the TikTok details
            var price = ParseAmount(sku.Price?.TaxExclusivePrice ?? sku.Price?.SalePrice ?? sku.Price?.Amount);
            var quantity = sku.Inventory?.FirstOrDefault(item => item.WarehouseId == account.WarehouseId)?.Quantity
                ?? sku.Inventory?.FirstOrDefault()?.Quantity;

            //linking a simple product is also its parent SKU, while a combination is one variation of the same TikTok product
            if (combination != null)
            {
                //the parent SKU is taken only if there is no parent SKU mapping of the same product
                var parentListing = await _listingService.GetListingAsync(account.Id, product.Id, 0);
                if (parentListing == null)
                {
                    var parentSku = _listingBuilder.GetSku(account, product, null);
                    //a missing SKU, or another product in the store serving the same TikTok SKU, makes that SKU unusable
                    if (string.IsNullOrEmpty(parentSku) ||
                        await _listingService.GetListingBySkuAsync(account.Id, parentSku) != null)
                    {
                        parentSku = CommonHelper.EnsureMaximumLength($"{TikTokShopDefaults.SkuPrefix}{tikTokProduct.Id}", TikTokShopDefaults.MaxSkuLength);
                    }

                    parentListing = new TikTokShopListing
                    {
                        AccountId = account.Id,
                        ProductId = product.Id,
                        IsParent = true,
                        Sku = parentSku,
                        CreatedOnUtc = utcNow
                    };
                }
                //it is mapped to a different TikTok product already
                else if (!string.IsNullOrEmpty(parentListing.TikTokProductId) && parentListing.TikTokProductId != tikTokProduct.Id)
                {
                    continue;
                }

                //the parent SKU has no own stock in TikTok Shop - it is variation's stock
                parentListing.IsParent = true;
                parentListing.TikTokSkuId = null;
                parentListing.TikTokProductId = tikTokProduct.Id;
                parentListing.TikTokStatus = CommonHelper.EnsureMaximumLength(tikTokProduct.Status, 30);
                parentListing.AuditStatus = CommonHelper.EnsureMaximumLength(tikTokProduct.Audit?.Status, 20);
                parentListing.Status = status;
                parentListing.DataHash = null;
                parentListing.UpdatedOnUtc = utcNow;
                if (parentListing.Id == 0)
                    await _listingService.InsertListingAsync(parentListing);
                else
                    await _listingService.UpdateListingAsync(parentListing);
            }

            //the variation (or the simple product item) is mapped with the TikTok product and specific SKU id
            var listing = await _listingService.GetListingAsync(account.Id, product.Id, combination?.Id ?? 0);
            if (listing != null && listing.TikTokProductId == tikTokProduct.Id
                && (listing.IsParent || listing.TikTokSkuId == sku.Id))
            {
                outcome ??= false;
                continue;
            }

            if (listing == null)
            {
                //another product in the store serving the same TikTok SKU makes that SKU ambiguous
                if (await _listingService.GetListingBySkuAsync(account.Id, sellerSku) != null)
                {
                    outcome ??= false;
                    continue;
                }

                listing = new TikTokShopListing
                {
                    AccountId = account.Id,
                    ProductId = product.Id,
                    CombinationId = combination?.Id ?? 0,
                    Sku = CommonHelper.EnsureMaximumLength(sellerSku, TikTokShopDefaults.MaxSkuLength),
                    CreatedOnUtc = utcNow
                };
            }

            listing.IsParent = false;
            listing.TikTokProductId = tikTokProduct.Id;
            listing.TikTokSkuId = sku.Id;
            listing.TikTokStatus = CommonHelper.EnsureMaximumLength(tikTokProduct.Status, 30);
            listing.AuditStatus = CommonHelper.EnsureMaximumLength(tikTokProduct.Audit?.Status, 20);
            listing.Status = status;
            listing.DataHash = null;
            listing.LastPrice = price > decimal.Zero ? price : null;
            listing.LastQuantity = quantity;
            listing.UpdatedOnUtc = utcNow;
            if (listing.Id == 0)
                await _listingService.InsertListingAsync(listing);
            else
                await _listingService.UpdateListingAsync(listing);

            outcome = true;
        }

        return outcome;
    }

    /// <summary>
    /// Gets whether the TikTok Shop order is fulfilled with TikTok Shop logistics
    /// </summary>
    /// <param name="tikTokOrder">TikTok Shop order</param>
    /// <returns>True if fulfilled by TikTok Shop</returns>
    protected static bool IsFulfilledByTikTok(TikTokOrder tikTokOrder)
    {
        return string.Equals(tikTokOrder.FulfillmentType, TikTokShopDefaults.FulfillmentByTikTok, StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// Gets whether the TikTok Shop order is shipped by seller (SELLER + FBM)
    /// </summary>
    /// <param name="tikTokOrder">TikTok Shop order</param>
    /// <returns>True if shipped by seller</returns>
    protected static bool IsShippedBySeller(TikTokOrder tikTokOrder)
    {
        return string.Equals(tikTokOrder.ShippingType, TikTokShopDefaults.ShippingTypeSeller, StringComparison.InvariantCultureIgnoreCase) &&
               string.Equals(tikTokOrder.FulfillmentType, TikTokShopDefaults.FulfillmentBySeller, StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// Returns whether the customer is TikTok Shop customer ("tik tok shop" customer role)
    /// </summary>
    /// <param name="customer">Customer</param>
    /// <returns>The result</returns>
    protected virtual async Task<bool> IsTikTokShopCustomerAsync(Customer customer)
    {
        return await _customerService.IsInCustomerRoleAsync(customer, TikTokShopDefaults.CustomerRoleSystemName, false);
    }

    /// <summary>
    /// Gets (and creates when is missing) the nopCommerce customer for the TikTok Shop buyer.
    /// The buyer account gets a random hidden password, so it is kept out of the registration and login processes.
    /// </summary>
    /// <param name="email">Customer email</param>
    /// <param name="storeId">Store identifier</param>
    /// <returns>Customer</returns>
    protected virtual async Task<Customer> GetOrCreateCustomerAsync(string email, int storeId)
    {
        email = email.Trim();

        var customer = await _customerService.GetCustomerByEmailAsync(email);
        if (customer != null)
        {
            //it is forbidden to reassign an existing nopCommerce customer to the TikTok Shop buyer
            if (!await IsTikTokShopCustomerAsync(customer))
                throw new NopException($"A nopCommerce customer with the '{email}' email (Id: {customer.Id}) already exists, " +
                    $"but isn't a TikTok Shop customer. Remove or change that customer and try again.");

            if (customer.Deleted)
            {
                customer.Deleted = false;
                await _customerService.UpdateCustomerAsync(customer);
            }

            return customer;
        }

        var utcNow = DateTime.UtcNow;
        customer = new Customer
        {
            CustomerGuid = Guid.NewGuid(),
            Email = email,
            Username = email,
            VendorId = 0,
            AdminComment = "Account auto-created for TikTok Shop orders",
            IsTaxExempt = false,
            Active = true,
            CreatedOnUtc = utcNow,
            LastActivityDateUtc = utcNow,
            RegisteredInStoreId = storeId
        };
        await _customerService.InsertCustomerAsync(customer);

        //a random hidden password, so the customer can't log into the store
        var password = CommonHelper.GenerateRandomDigitCode(12);
        var customerPassword = new CustomerPassword
        {
            CustomerId = customer.Id,
            PasswordFormat = _customerSettings.DefaultPasswordFormat,
            CreatedOnUtc = utcNow
        };
        switch (_customerSettings.DefaultPasswordFormat)
        {
            case PasswordFormat.Clear:
                customerPassword.Password = password;
                break;
            case PasswordFormat.Encrypted:
                customerPassword.Password = _encryptionService.EncryptText(password);
                break;
            case PasswordFormat.Hashed:
                var saltKey = _encryptionService.CreateSaltKey(5);
                customerPassword.PasswordSalt = saltKey;
                customerPassword.Password = _encryptionService.CreatePasswordHash(password, saltKey, _customerSettings.HashedPasswordFormat);
                break;
        }
        await _customerService.InsertCustomerPasswordAsync(customerPassword);

        var registeredRole = await _customerService.GetCustomerRoleBySystemNameAsync(NopCustomerDefaults.RegisteredRoleName)
            ?? throw new NopException("The registered customer role couldn't be found");
        await _customerService.AddCustomerRoleMappingAsync(new CustomerCustomerRoleMapping
        {
            CustomerId = customer.Id,
            CustomerRoleId = registeredRole.Id
        });

        //don't depend on the 'guest after registration' setting
        var guestRole = (await _customerService.GetCustomerRolesAsync(customer))
            .FirstOrDefault(role => role.SystemName == NopCustomerDefaults.GuestsRoleName);
        if (guestRole != null)
            await _customerService.RemoveCustomerRoleMappingAsync(customer, guestRole);

        //mark the buyer, so only TikTok Shop buyers are excluded from the storefront
        var tikTokRole = await _customerService.GetCustomerRoleBySystemNameAsync(TikTokShopDefaults.CustomerRoleSystemName);
        if (tikTokRole == null)
        {
            tikTokRole = new CustomerRole
            {
                Name = TikTokShopDefaults.CustomerRoleName,
                Active = true,
                IsSystemRole = true,
                SystemName = TikTokShopDefaults.CustomerRoleSystemName
            };
            await _customerService.InsertCustomerRoleAsync(tikTokRole);
        }
        await _customerService.AddCustomerRoleMappingAsync(new CustomerCustomerRoleMapping
        {
            CustomerId = customer.Id,
            CustomerRoleId = tikTokRole.Id
        });

        return customer;
    }

    /// <summary>
    /// Matches nopCommerce combination with TikTok SKU by sku_name value (e.g. "red / 36")
    /// </summary>
    /// <param name="product">Product</param>
    /// <param name="skuName">TikTok SKU name</param>
    /// <returns>Combination or null</returns>
    protected virtual async Task<ProductAttributeCombination> FindCombinationBySkuNameAsync(Product product, string skuName)
    {
        if (string.IsNullOrWhiteSpace(skuName))
            return null;

        var skuAttributes = skuName.Split(TikTokShopDefaults.SkuNameSeparator,
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        foreach (var combination in await _productAttributeService.GetAllProductAttributeCombinationsAsync(product.Id))
        {
            var attributes = await _listingBuilder.GetCombinationAttributesAsync(combination);
            if (attributes.Count == skuAttributes.Length && attributes.All(attribute =>
                    skuAttributes.Contains(attribute.value, StringComparer.InvariantCultureIgnoreCase)))
            {
                return combination;
            }
        }

        return null;
    }
}
