/*
 * Runs a TikTok API call and checks whether it failed with one of the category-version error
 * codes. If so, it switches the account between the global and three-level category versions,
 * saves the account, clears its cache, logs the change and calls the API once more. The caller
 * receives the final response plus a flag saying whether the retry happened.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Nop.Services.Customers;
using Nop.Services.Logging;
using Nop.Services.Stores;
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using System.Security.Cryptography;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Services
{
    /// <summary>
    /// Provides helpers and infrastructure for executing TikTok Shop API requests.
    /// </summary>
    public partial class TikTokShopManager
    {
        /// <summary>
        /// The delegate must read account.CategoryVersion when invoked; otherwise the retry repeats
        /// the same request. Only one retry is made. Its response is returned as is, and the
        /// switched version stays saved even if the retry fails.
        /// </summary>
        private async Task<(TikTokShopResponse<T> Response, bool WasRetried)> CallWithCategoryVersionAsync<T>(TikTokShopAccount account, Func<Task<TikTokShopResponse<T>>> apiCall)
        {
            var initialResponse = await apiCall();
            
            // Check if we need to retry with alternative category version
            if (!initialResponse.IsSuccess && TikTokShopDefaults.CategoryVersionErrorCodes.Contains(initialResponse.Code))
            {
                var originalVersion = account.CategoryVersion;
                
                // Any version other than global, including an empty one, becomes global, and
                // global becomes three-level. The comparison ignores case.
                account.CategoryVersion = string.Equals(account.CategoryVersion, TikTokShopDefaults.GlobalCategoryVersion, StringComparison.InvariantCultureIgnoreCase) 
                    ? TikTokShopDefaults.ThreeLevelCategoryVersion 
                    : TikTokShopDefaults.GlobalCategoryVersion;
                   
                await _accountService.UpdateAccountAsync(account);
                await ClearAccountCacheAsync(account);
                // Log the version switch
                await _logService.LogAsync(account, TikTokShopLogType.Api, TikTokShopLogLevel.Information, 
                    $"Category version changed from {originalVersion} to {account.CategoryVersion} (error: {initialResponse.Error})", 
                    initialResponse.FormatDetails());
                
                // Retry the API call with new version
                return (await apiCall(), true);
            }
            
            return (initialResponse, false);
        }
    }
}
