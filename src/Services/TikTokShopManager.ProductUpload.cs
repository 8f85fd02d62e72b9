/*
 * Drives one product's submission to TikTok Shop, using the plugin's listing rows as the record of
 * what was sent. Rows with the skipped-SKU prefix are ignored, and a parent row (CombinationId 0)
 * must exist. The product then goes through checks in order: eligibility, category mapping, SKU
 * count, warehouse, combinations, category attributes and rules, and images. Each failing check
 * marks rows skipped or failed, increments one result counter and returns. A passing product is
 * built into a request, compared by hash with the last submission, then created or edited.
 * Product-not-found and category-version errors trigger retries, and success is saved through
 * SaveSubmissionAsync and logged.
 */
using System.Runtime;
using MelveVo.Plugin.Marketplace.TikTokShop.Api;
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Services
{
    public partial class TikTokShopManager
    {
        #region Utilities

        /// <summary>
        /// Submits a product (and its combinations) to TikTok Shop; decides whether to create, edit, or skip the listing.
        /// Activates the product on TikTok Shop before editing when its TikTok status is Draft.
        /// </summary>
        private async Task UploadProductAsync(TikTokShopAccount account, TikTokShopRegionInfo region, Store store, Product product, int productId, bool force, TikTokShopRunResult result)
        {
            var listingRows = await _listingService.GetListingsByProductAsync(productId, account.Id);
            // Rows whose SKU carries the skipped prefix are set aside; the same filter is applied
            // again after every reload below.
            var activeListings = listingRows.Where(row => !row.Sku.StartsWith(TikTokShopDefaults.SkippedSkuPrefix, StringComparison.InvariantCulture)).ToList();
            var parent = activeListings.FirstOrDefault(row => row.CombinationId == 0);
            // Without a parent row the product is not tracked for this account, so nothing is
            // counted.
            if (parent is null)
                return;

            // The product counts as processed only once a parent exists. Every later return
            // increments exactly one of Skipped, Failed or Succeeded.
            result.Processed++;

            var skipReason = await GetIneligibilityReasonAsync(account, product);
            string categoryId = null;

            if (string.IsNullOrEmpty(skipReason))
            {
                (categoryId, _) = await _listingService.GetEffectiveCategoryAsync(account, productId, parent);

                // The category lookup runs only when no earlier reason exists, so the first
                // failing check decides the message.
                if (string.IsNullOrEmpty(categoryId))
                    skipReason = TikTokShopDefaults.Messages.ErrorProductCategoryMappingMissing;
            }

            if (string.IsNullOrEmpty(skipReason))
            {
                var combinations = await _productAttributeService.GetAllProductAttributeCombinationsAsync(productId);
                var combinationCount = combinations.Count;

                // For example, if GetMaxSkus gives 100 and the product has 120 combinations, the
                // product is skipped with a message naming both numbers.
                if (combinationCount > TikTokShopListingBuilder.GetMaxSkus(account))
                    skipReason = $"Product has {combinationCount} attribute combinations. TikTok Shop allows up to {TikTokShopListingBuilder.GetMaxSkus(account)} SKUs in region {account.Region}";
                else if (parent.IsParent != combinationCount > 0)
                {
                    (parent, _) = await SaveListingRowAsync(account, productId, 0, combinationCount > 0, parent.Sku);
                    // The parent row's IsParent flag was resynced with whether combinations exist.
                    // The rows are reloaded so later steps work on the saved state.
                    activeListings = (await _listingService.GetListingsByProductAsync(productId, account.Id)).Where(row => !row.Sku.StartsWith(TikTokShopDefaults.SkippedSkuPrefix, StringComparison.InvariantCulture)).ToList();
                }
            }

            if (!string.IsNullOrEmpty(skipReason))
            {
                var rowsToSkip = new List<TikTokShopListing>();

                // Removed and already-skipped rows are left as they are.
                foreach (var row in activeListings.Where(row => row.Status is not TikTokShopListingStatus.Removed and not TikTokShopListingStatus.Skipped))
                {
                    // Listed rows are not marked skipped unless forced; only SubmittedOnUtc is
                    // refreshed on them.
                    if (IsListed(row) && !force)
                    {
                        row.SubmittedOnUtc = DateTime.UtcNow;
                        await _listingService.UpdateListingAsync(row);
                    }
                    else
                        rowsToSkip.Add(row);
                }

                if (rowsToSkip.Any())
                    await SkipListingsAsync(account, rowsToSkip, skipReason);

                // One skip is counted per product, however many rows were touched.
                result.Skipped++;

                return;
            }

            if (parent.IsParent)
            {
                // Listing rows are created for combinations that lack one. The parent is then
                // re-read from the reload, so later steps use the fresh row instances.
                await AddMissingCombinationListingsAsync(account, product, parent);
                activeListings = (await _listingService.GetListingsByProductAsync(productId, account.Id)).Where(row => !row.Sku.StartsWith(TikTokShopDefaults.SkippedSkuPrefix, StringComparison.InvariantCulture)).ToList();
                parent = activeListings.First(row => row.CombinationId == 0);
            }

            var submissionRows = new List<TikTokShopListing> { parent };
            // The submission set is the parent plus every non-skipped combination row. Removed
            // combination rows are still included here and filtered below.
            submissionRows.AddRange(activeListings.Where(row => row.CombinationId > 0 && row.Status != TikTokShopListingStatus.Skipped));

            if (string.IsNullOrWhiteSpace(account.WarehouseId))
            {
                // A missing warehouse is a permanent failure applied to every submission row.
                await FailListingAsync(account, submissionRows, TikTokShopDefaults.Messages.ErrorTikTokWarehouseIdMissing, isPermanent: true);

                result.Failed++;

                return;
            }

            var skuRows = new List<(TikTokShopListing Row, ProductAttributeCombination Combination)>();

            if (parent.IsParent)
            {
                var combinationIds = submissionRows
                    .Where(row => row.CombinationId > 0)
                    .Select(row => row.CombinationId)
                    .ToArray();

                // Combinations are loaded in one query keyed by Id. An empty id list avoids the
                // query and uses an empty dictionary.
                var combinationsById = combinationIds.Any()
                    ? (await _productAttributeCombinationRepository.Table
                        .Where(combination => combinationIds.Contains(combination.Id))
                        .ToListAsync())
                    .ToDictionary(combination => combination.Id)
                    : new Dictionary<int, ProductAttributeCombination>();

                foreach (var row in submissionRows.Where(row => row.CombinationId > 0).OrderBy(row => row.CombinationId))
                {
                    var combination = combinationsById.GetValueOrDefault(row.CombinationId);

                    if (combination is null)
                    {
                        // The combination no longer exists in the catalog. Rows known to TikTok
                        // Shop, because they have a SKU id or are listed, become Removed with
                        // their hash cleared. Rows that were never listed are skipped instead.
                        if (!string.IsNullOrEmpty(row.TikTokSkuId) || IsListed(row))
                        {
                            row.Status = TikTokShopListingStatus.Removed;
                            row.LastError = TikTokShopDefaults.Messages.ErrorCombinationDeleted;
                            row.DataHash = null;

                            await _listingService.UpdateListingAsync(row);
                        }
                        else
                            await SkipListingsAsync(account, [row], TikTokShopDefaults.Messages.ErrorCombinationDeleted);

                        continue;
                    }

                    // Removed rows are sent again only when forced.
                    if (row.Status != TikTokShopListingStatus.Removed || force)
                        skuRows.Add((row, combination));
                }

                // Combination rows that were deleted or left out are dropped, so the rows saved
                // later match the SKUs sent. The parent always stays.
                submissionRows = submissionRows.Where(row => row.CombinationId == 0 || skuRows.Any(item => item.Row == row)).ToList();

                if (!skuRows.Any())
                {
                    // With no SKU left to send, only the parent row is skipped.
                    await SkipListingsAsync(account, [parent], TikTokShopDefaults.Messages.ProductNoListableCombinations);

                    result.Skipped++;

                    return;
                }
            }
            else
                skuRows.Add((parent, null));

            // Rules are fetched only if the attributes loaded. Either error fails all submission
            // rows, with the category id embedded in the message.
            var (categoryAttributes, attributesError) = await GetCategoryAttributesAsync(account, categoryId);

            string rulesError = null;
            CategoryRulesData categoryRules = null;

            if (string.IsNullOrEmpty(attributesError))
                (categoryRules, rulesError) = await GetCategoryRulesAsync(account, categoryId);

            if (!string.IsNullOrEmpty(attributesError) || !string.IsNullOrEmpty(rulesError))
            {
                await FailListingAsync(
                    account,
                    submissionRows,
                    $"{TikTokShopDefaults.Messages.ErrorCategoryAttributesCacheFailed}{categoryId}{TikTokShopDefaults.Messages.ErrorCategoryAttributesCacheFailedClosing}{(attributesError ?? rulesError)}");

                result.Failed++;

                return;
            }

            var imageWarnings = new List<string>();
            // Image warnings are collected here and appended to the builder's warnings after
            // preparation. A resolution failure fails the rows and carries its own details.
            var (images, _, imageResolutionFailure, imageResolutionDetails) = await _listingBuilder.GetImagesAsync(account, product, imageWarnings);

            if (!string.IsNullOrEmpty(imageResolutionFailure))
            {
                await FailListingAsync(account, submissionRows, imageResolutionFailure, details: imageResolutionDetails);

                result.Failed++;

                return;
            }

            // An empty image list without a resolution failure means there is no main picture,
            // which is treated as a permanent failure.
            if (!images.Any())
            {
                await FailListingAsync(account, submissionRows, TikTokShopDefaults.Messages.ProductMainPictureMissing, isPermanent: true);

                result.Failed++;

                return;
            }

            // An existing TikTok product id on the parent decides between edit and create.
            var isEdit = !string.IsNullOrEmpty(parent.TikTokProductId);

            TikTokShopProductData productData;

            // The context is kept in a variable so the request can be rebuilt as a create if the
            // edit target turns out to be gone.
            var productContext = new TikTokShopProductContext
            {
                Account = account,
                Region = region,
                Store = store,
                Product = product,
                IsParent = parent.IsParent,
                IsEdit = isEdit,
                SkuRows = skuRows,
                CategoryId = categoryId,
                CategoryAttributes = categoryAttributes,
                Rules = categoryRules,
                Images = images,
                BrandId = await GetBrandIdAsync(account, product, categoryId)
            };

            productData = await _listingBuilder.PrepareProductAsync(productContext);
            foreach (var warning in imageWarnings)
                productData.Warnings.Add(warning);

            if (!string.IsNullOrEmpty(productData.SkipReason))
            {
                // A skip reason from the builder follows the same rule as above: a listed parent
                // is left listed unless forced, and only its SubmittedOnUtc changes.
                if (IsListed(parent) && !force)
                {
                    parent.SubmittedOnUtc = DateTime.UtcNow;
                    await _listingService.UpdateListingAsync(parent);
                }
                else
                    await SkipListingsAsync(account, submissionRows, productData.SkipReason);

                result.Skipped++;

                return;
            }

            if (productData.Errors.Any())
            {
                // Builder validation errors are joined with spaces into a single permanent
                // failure.
                await FailListingAsync(account, submissionRows, string.Join(" ", productData.Errors), isPermanent: true);

                result.Failed++;

                return;
            }

            // When the parent is listed and the new request's hash matches the stored one
            // (case-insensitive), nothing is sent. Only the submission times are refreshed.
            if (!force && IsListed(parent) && string.Equals(parent.DataHash, productData.Hash, StringComparison.InvariantCultureIgnoreCase))
            {
                foreach (var row in submissionRows)
                {
                    row.SubmittedOnUtc = DateTime.UtcNow;
                    await _listingService.UpdateListingAsync(row);
                }

                result.Skipped++;

                return;
            }

            var responseDetails = new List<string>();

            // A product in Draft status on TikTok Shop is activated before editing. An activation
            // error is only logged as a warning, and the edit still goes ahead.
            if (isEdit && string.Equals(parent.TikTokStatus, TikTokShopDefaults.ProductStatusDraft, StringComparison.InvariantCultureIgnoreCase))
            {
                var activateResponse = await _httpClient.ActivateProductsAsync(account, [parent.TikTokProductId]);
                ThrowIfRateLimited(activateResponse);

                responseDetails.Add(activateResponse.FormatDetails());

                // A successful activation response can still carry per-item errors, so the first
                // of those is used; a failed response uses its transport error.
                var activationError = activateResponse.IsSuccess
                    ? activateResponse.Data?.Errors?.FirstOrDefault()?.ToString()
                    : activateResponse.Error;

                if (!string.IsNullOrEmpty(activationError))
                    await _logService.LogAsync(
                        account,
                        TikTokShopLogType.Listing,
                        TikTokShopLogLevel.Warning,
                        $"{TikTokShopDefaults.Messages.ErrorListingActivatePrefix}{parent.Sku}{TikTokShopDefaults.Messages.ErrorListingActivateMiddle}{activationError}",
                        activateResponse.FormatDetails(),
                        productId: productId,
                        sku: parent.Sku);
            }

            TikTokShopResponse<CreateProductData> response = null;

            // The loop allows one category-version retry: attempt 0 may switch versions and
            // continue as attempt 1. Product-not-found sets editAttempt to -1, so the create
            // starts again at 0 with its own retry. For example, a not-found edit at 0 becomes a
            // create at 0, a version error moves it to 1, and a second failure breaks out. The
            // not-found path can run once only, because isEdit stays false afterwards.
            for (var editAttempt = 0; editAttempt < 2; editAttempt++)
            {
                // The version is set on the request on every pass, because the account's version
                // may have just been switched.
                productData.Request.CategoryVersion = account.CategoryVersion;

                if (isEdit)
                {
                    response = await _httpClient.EditProductAsync(account, parent.TikTokProductId, (EditProductRequest)productData.Request);
                    ThrowIfRateLimited(response);

                    if (!response.IsSuccess && TikTokShopDefaults.ProductNotFoundErrorCodes.Contains(response.Code))
                    {
                        responseDetails.Add(response.FormatDetails());

                        foreach (var row in submissionRows)
                        {
                            // Stale TikTok ids are cleared from every row before the request is
                            // rebuilt as a create.
                            row.TikTokProductId = null;
                            row.TikTokSkuId = null;
                        }

                        isEdit = false;
                        productContext.IsEdit = false;
                        productData = await _listingBuilder.PrepareProductAsync(productContext);
                        editAttempt = -1;

                        continue;
                    }
                }
                else
                {
                    // Each create attempt gets a new idempotency key.
                    productData.Request.IdempotencyKey = Guid.NewGuid().ToString("N");
                    response = await _httpClient.CreateProductAsync(account, productData.Request);
                    ThrowIfRateLimited(response);
                }

                if (!response.IsSuccess && editAttempt == 0 && TikTokShopDefaults.CategoryVersionErrorCodes.Contains(response.Code))
                {
                    responseDetails.Add(response.FormatDetails());

                    var previousCategoryVersion = account.CategoryVersion;
                    // The version toggles between three-level and global; any other value becomes
                    // three-level. The change is saved and the account cache cleared so later
                    // calls use it.
                    account.CategoryVersion = string.Equals(account.CategoryVersion, TikTokShopDefaults.ThreeLevelCategoryVersion, StringComparison.InvariantCultureIgnoreCase)
                        ? TikTokShopDefaults.GlobalCategoryVersion
                        : TikTokShopDefaults.ThreeLevelCategoryVersion;

                    await _accountService.UpdateAccountAsync(account);
                    await ClearAccountCacheAsync(account);

                    await _logService.LogAsync(
                        account,
                        TikTokShopLogType.Category,
                        TikTokShopLogLevel.Warning,
                        $"{TikTokShopDefaults.Messages.InfoListingVersionFallbackPrefix}{previousCategoryVersion}{TikTokShopDefaults.Messages.InfoListingVersionFallbackMiddle}{account.CategoryVersion}{TikTokShopDefaults.Messages.InfoListingVersionFallbackClosing}{response.Error}{TikTokShopDefaults.Messages.InfoListingSubmitClosing}",
                        response.FormatDetails());

                    continue;
                }

                // Any other outcome, success or failure, ends the loop.
                break;
            }

            responseDetails.Add(response.FormatDetails());
            // Details from the activation and every attempt are joined with blank lines for the
            // logs.
            var details = string.Join($"{Environment.NewLine}{Environment.NewLine}", responseDetails);

            // A success without a product id also fails, unless it was an edit where the existing
            // parent id is used. Permanence is decided by IsPermanentListingError.
            if (!response.IsSuccess || string.IsNullOrEmpty(response.Data?.ProductId ?? (isEdit ? parent.TikTokProductId : null)))
            {
                var message = response.IsSuccess ? TikTokShopDefaults.Messages.ErrorListingMissingProductId : response.Error;
                await FailListingAsync(account, submissionRows, message, details: details, isPermanent: TikTokShopManager.IsPermanentListingError(response));
                result.Failed++;

                return;
            }

            // Both the full row set and the rows sent as SKUs are passed, so saved ids and hashes
            // can be matched to the response.
            await SaveSubmissionAsync(submissionRows, [.. skuRows.Select(item => item.Row)], productData, response.Data, categoryId);

            await _logService.LogAsync(
                account,
                TikTokShopLogType.Listing,
                TikTokShopLogLevel.Info,
                $"{TikTokShopDefaults.Messages.InfoListingSubmitPrefix}{parent.Sku}{(isEdit ? TikTokShopDefaults.Messages.InfoListingSubmitEdit : TikTokShopDefaults.Messages.InfoListingSubmitCreate)}{TikTokShopDefaults.Messages.InfoListingSubmitIdPrefix}{submissionRows.First().TikTokProductId}{TikTokShopDefaults.Messages.InfoListingSubmitSkusPrefix}{skuRows.Count}{TikTokShopDefaults.Messages.InfoListingSubmitCategoryPrefix}{categoryId}{TikTokShopDefaults.Messages.InfoListingSubmitClosing}",
                details,
                productId: productId,
                sku: parent.Sku);

            // Warnings from TikTok Shop with null or blank messages are dropped. The rest are
            // logged together with the builder's warnings in one entry.
            var warnings = response.Data?.Warnings?
                .Where(warning => !string.IsNullOrWhiteSpace(warning?.Message))
                .Select(warning => warning.Message).ToList() ?? [];

            if (warnings.Any() || productData.Warnings.Any())
                await _logService.LogAsync(
                    account,
                    TikTokShopLogType.Listing,
                    TikTokShopLogLevel.Warning,
                    $"{TikTokShopDefaults.Messages.ErrorListingPrefix}{parent.Sku}{TikTokShopDefaults.Messages.ErrorListingMiddle}{string.Join(TikTokShopDefaults.Messages.ErrorWarningsSeparator, warnings.Concat(productData.Warnings))}",
                    productId: productId,
                    sku: parent.Sku);

            // Only a submission that reaches this point counts as a success.
            result.Succeeded++;
        }

        #endregion
    }
}
