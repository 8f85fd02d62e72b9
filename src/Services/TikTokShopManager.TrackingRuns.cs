/*
 * Queues shipped orders for tracking upload and sends tracking to TikTok Shop, either as a
 * scheduled batch per account or for records picked by an admin. Both runs share the static
 * _trackingSemaphore, so within one process only one tracking upload runs at a time. Each run
 * tallies processed, succeeded, failed and skipped counts in a TikTokShopRunResult. A rate-limit
 * exception stops the rest of an account's batch in the scheduled run, and stops every remaining
 * record in the manual run.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Events;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using MelveVo.Plugin.Marketplace.TikTokShop.Api;
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Services;

public partial class TikTokShopManager
{
    /// <summary>
    /// Only a shipment with a shipped date, for an order imported from TikTok Shop whose tracking
    /// is neither None nor Sent, is queued. The account must also have UploadTracking enabled. The
    /// record is reset to Pending with no attempts and no scheduled retry, which makes it due in
    /// GetOrdersForTrackingAsync.
    /// </summary>
    public virtual async Task QueueShipmentAsync(Shipment? shipment)
    {
        if (shipment?.ShippedDateUtc is null)
            return;

        var record = await _tikTokOrderService.GetByOrderIdAsync(shipment.OrderId);
        if (record is null || record.TrackingStatus is TikTokShopTrackingStatus.None or TikTokShopTrackingStatus.Sent)
            return;

        var account = await _accountService.GetAccountByIdAsync(record.AccountId);
        if (account is null || !account.UploadTracking)
            return;

        record.TrackingStatus = TikTokShopTrackingStatus.Pending;
        record.TrackingAttempts = 0;
        record.NextTrackingAttemptOnUtc = null;
        await _tikTokOrderService.UpdateAsync(record);
    }

    public virtual async Task<TikTokShopRunResult> SendTrackingAsync(int? accountId = null, bool waitForRun = false)
    {
        var result = new TikTokShopRunResult();
        // Without waitForRun the semaphore is tried with a zero timeout, so a run already in
        // progress gives IsBusy at once. With waitForRun it waits up to ManualRunWait.
        if (!await _trackingSemaphore.WaitAsync(waitForRun ? TikTokShopDefaults.ManualRunWait : TimeSpan.Zero))
        {
            result.IsBusy = true;
            return result;
        }

        try
        {
            // The license is checked once before any account is touched.
            var licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
            {
                result.Errors.Add(licenseError);
                return result;
            }

            var accounts = await GetActiveAccountsAsync(accountId, account => account.UploadTracking);
            foreach (var account in accounts)
            {
                try
                {
                    // At most TrackingBatchSize due records are taken per account per run.
                    // Authorization is checked only when there is something to send.
                    var records = await _tikTokOrderService.GetOrdersForTrackingAsync(account.Id, DateTime.UtcNow, TikTokShopDefaults.TrackingBatchSize);
                    if (!records.Any())
                        continue;

                    var authorizationError = await CheckAuthorizationAsync(account, TikTokShopLogType.Tracking);
                    if (!string.IsNullOrEmpty(authorizationError))
                    {
                        result.Errors.Add(authorizationError);
                        continue;
                    }

                    foreach (var record in records)
                    {
                        result.Processed++;
                        try
                        {
                            // An error counts as failed, a positive sent count as succeeded, and
                            // anything else as skipped.
                            var (sentCount, error) = await SendOrderTrackingAsync(account, record);
                            if (!string.IsNullOrEmpty(error))
                            {
                                result.Failed++;
                            }
                            else if (sentCount > 0)
                            {
                                result.Succeeded++;
                            }
                            else
                            {
                                result.Skipped++;
                            }
                        }
                        catch (TikTokShopRateLimitException)
                        {
                            // Rethrown to the account-level handler, which ends this account's
                            // batch. Later accounts are still processed.
                            throw;
                        }
                        catch (Exception exception)
                        {
                            result.Failed++;
                            // The failure is stored on the order record and logged with both the
                            // store and TikTok order IDs.
                            await FailTrackingAsync(record, exception.Message, false);
                            await _logService.LogAsync(account, TikTokShopLogType.Tracking, TikTokShopLogLevel.Error,
                                $"Tracking upload failed for order {record.TikTokOrderId}: {exception.Message}",
                                exception.ToString(), record.OrderId, 0, record.TikTokOrderId);
                        }
                    }
                }
                catch (TikTokShopRateLimitException exception)
                {
                    await LogRateLimitAsync(account, TikTokShopLogType.Tracking, exception, result);
                }
                catch (Exception exception)
                {
                    // Any other account-level failure is reported, and the loop moves on to the
                    // next account.
                    result.Errors.Add($"{account.Name}: {exception.Message}");
                    await _logService.LogAsync(account, TikTokShopLogType.Tracking, TikTokShopLogLevel.Error,
                        $"Tracking task failed for account {account.Name}: {exception.Message}", exception.ToString(), 0, 0, null);
                }
            }
        }
        finally
        {
            // Released in finally, so the license-error return and any exception still free the
            // slot.
            _trackingSemaphore.Release();
        }

        return result;
    }

    /// <summary>
    /// Filtering happens before the semaphore is awaited. A record is kept only if it has a store
    /// order and a tracking status other than None, up to MaxRowsPerAdminRequest. Skipped starts as
    /// requested minus kept, which includes IDs that were not found. For example, 5 IDs with 3 kept
    /// gives Skipped 2.
    /// </summary>
    public virtual async Task<TikTokShopRunResult> SendTrackingNowAsync(IList<int> recordIds)
    {
        var result = new TikTokShopRunResult();
        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
        {
            result.Errors.Add(licenseError);
            return result;
        }

        var allRows = await _tikTokOrderService.GetByIdsAsync(recordIds);
        var records = allRows
            .Where(record => record.OrderId > 0 && record.TrackingStatus != TikTokShopTrackingStatus.None)
            .Take(TikTokShopDefaults.MaxRowsPerAdminRequest)
            .ToList();
        result.Skipped = recordIds.Count - records.Count;
        if (!await _trackingSemaphore.WaitAsync(TikTokShopDefaults.ManualRunWait))
        {
            result.IsBusy = true;
            return result;
        }

        try
        {
            // Records whose account is not among the active accounts are skipped.
            var accounts = (await GetActiveAccountsAsync(null, null)).ToDictionary(account => account.Id);
            foreach (var record in records)
            {
                if (!accounts.TryGetValue(record.AccountId, out var account))
                {
                    result.Skipped++;
                    continue;
                }

                // Authorization is checked for each record, and each failure is added to the
                // errors.
                var authorizationError = await CheckAuthorizationAsync(account, TikTokShopLogType.Tracking);
                if (!string.IsNullOrEmpty(authorizationError))
                {
                    result.Failed++;
                    result.Errors.Add(authorizationError);
                    continue;
                }

                result.Processed++;
                // The attempt counter is set to zero before this manual send.
                record.TrackingAttempts = 0;
                try
                {
                    var (sentCount, error) = await SendOrderTrackingAsync(account, record);
                    if (!string.IsNullOrEmpty(error))
                    {
                        result.Failed++;
                        result.Errors.Add($"{record.TikTokOrderId}: {error}");
                    }
                    else if (sentCount > 0)
                    {
                        result.Succeeded++;
                    }
                    else
                    {
                        // A send that neither errors nor sends anything still reports the record's
                        // stored LastError, if one exists.
                        result.Skipped++;
                        if (!string.IsNullOrEmpty(record.LastError))
                            result.Errors.Add($"{record.TikTokOrderId}: {record.LastError}");
                    }
                }
                catch (TikTokShopRateLimitException exception)
                {
                    await LogRateLimitAsync(account, TikTokShopLogType.Tracking, exception, result);
                    // A rate limit ends the whole manual run, leaving the remaining records
                    // untouched.
                    break;
                }
                catch (Exception exception)
                {
                    result.Failed++;
                    result.Errors.Add($"{record.TikTokOrderId}: {exception.Message}");
                    await FailTrackingAsync(record, exception.Message, false);
                }
            }
        }
        finally
        {
            _trackingSemaphore.Release();
        }

        return result;
    }

    static readonly SemaphoreSlim PiiLock = new(1, 1);
    static readonly SemaphoreSlim NoteLock = new(1, 1);
    static readonly ConcurrentDictionary<int, DateTime> NoteRate = new();
    static readonly SemaphoreSlim SyncLock = new(1, 1);
    static readonly ConcurrentDictionary<int, DateTime> PiiRecentlyRun = new();
    static readonly string[] PiiResendStatuses =
    {
        TikTokShopStatuses.Cancelled, TikTokShopStatuses.Completed, TikTokShopStatuses.Delivered, TikTokShopStatuses.InTransit, TikTokShopStatuses.Shipped
    };
    /// <summary>
    /// Being static, this single-slot semaphore is shared by every manager instance in the process,
    /// and both tracking runs acquire it.
    /// </summary>
    static readonly SemaphoreSlim _trackingSemaphore = new(1, 1);
    static readonly Regex PolishLetters = new("[ąćęłńóśźżĄĆĘŁŃÓŚŹŻ]", RegexOptions.Compiled);

    /// <summary>
    /// Replaces the name and first street line with PiiRemovedText and clears the second line,
    /// company, phone and fax. The address row itself is kept. A null or non-positive ID, or an
    /// address that is not found, does nothing.
    /// </summary>
    async Task DeleteAddressAsync(int? addressId)
    {
        var address = addressId is > 0 ? await _addressService.GetAddressByIdAsync(addressId.Value) : null;
        if (address is null)
            return;

        address.FirstName = TikTokShopDefaults.PiiRemovedText;
        address.LastName = TikTokShopDefaults.PiiRemovedText;
        address.Address1 = TikTokShopDefaults.PiiRemovedText;
        address.Address2 = null;
        address.Company = null;
        address.PhoneNumber = null;
        address.FaxNumber = null;
        await _addressService.UpdateAddressAsync(address);
    }
}
