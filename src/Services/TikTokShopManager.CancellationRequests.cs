/*
 * Handles a buyer's cancellation request for one TikTok Shop order record. It finds the pending
 * buyer cancellation through the search endpoint. It then either approves it on TikTok or leaves
 * the decision to an operator, depending on the account's AcceptCancellationRequests setting. Each
 * outcome is saved on the record through _tikTokOrderService and noted on the shop order, and
 * every outcome except "no cancellation found" is also written to the plugin log. The record's
 * CancelId and CancellationStatus serve as progress markers: once either is filled in, later calls
 * skip the whole lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.TikTokShop.Api;
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Services;

public partial class TikTokShopManager
{
    #region Cancellations

    /// <summary>
    /// Processes a buyer-initiated cancellation by approving eligible requests or notifying the operator.
    /// </summary>
    /// <param name="record">TikTok Shop order mapping whose buyer cancellation flag is being processed.</param>
    /// <param name="account">Account evaluating the cancellation.</param>
    /// <returns>A task that completes when cancellation handling for the record has finished.</returns>
    public async Task HandleCancellationRequestAsync(TikTokShopAccount account, TikTokShopOrder record)
    {
        // Nothing happens unless three things hold: the buyer flag is set, the record is linked to
        // a shop order (OrderId above zero), and TikTok has not already reported the order as
        // cancelled. The status comparison ignores case.
        if (!record.BuyerRequestCancel
            || record.OrderId <= 0
            || string.Equals(record.TikTokStatus, TikTokShopDefaults.StatusCancelled, StringComparison.InvariantCultureIgnoreCase))
            return;

        //look up the cancellation detail (cancel id + reason) from TikTok
        if (string.IsNullOrEmpty(record.CancelId) && string.IsNullOrEmpty(record.CancellationStatus))
        {
            // The search asks only for pending, buyer-initiated cancellations of this one TikTok
            // order, so seller-side or already settled cancellations are not returned here.
            var searchResponse = await _httpClient.SearchCancellationsAsync(account, new SearchCancellationsRequest
            {
                OrderIds = new List<string> { record.TikTokOrderId },
                CancelTypes = new List<string> { TikTokShopDefaults.CancelTypeBuyer },
                CancelStatus = new List<string> { TikTokShopDefaults.CancelStatusPending }
            });

            ThrowIfRateLimited(searchResponse);

            // A failed search is only logged. Neither marker is saved, so the next call repeats
            // the lookup.
            if (!searchResponse.IsSuccess)
            {
                await _logService.LogAsync(account, TikTokShopLogType.Cancellation, TikTokShopLogLevel.Error,
                    $"Nie można pobrać informacji o anulowaniu dla {record.TikTokOrderId}: {searchResponse.Error}",
                    searchResponse.FormatDetails(), record.OrderId, 0, record.TikTokOrderId);
                return;
            }
            
            // Entries without a CancelId cannot be approved, so the first entry that has one is
            // used and any further entries are ignored.
            var cancellation = searchResponse.Data?.Cancellations?.FirstOrDefault(item => !string.IsNullOrEmpty(item.CancelId));
            if (cancellation == null)
            {
                // The marker value fills CancelId, so the emptiness test above stops further
                // lookups for this record. The order note tells the operator that the process
                // could not be identified.
                record.CancelId = "NOT_FOUND";
                await _tikTokOrderService.UpdateAsync(record);
                await AddOrderNoteAsync(record.OrderId, $"{TikTokShopDefaults.LogPrefix} Zakup anulowany po stronie TikTok Shop, jednak nie udało się zidentyfikować procesu.");

                return;
            }

            // The free-text reason is used when TikTok supplies one; otherwise the reason code is
            // shown.
            var reason = string.IsNullOrWhiteSpace(cancellation.CancelReasonText) ? cancellation.CancelReason : cancellation.CancelReasonText;

            // The id is truncated to 50 characters before being stored on the record.
            record.CancelId = CommonHelper.EnsureMaximumLength(cancellation.CancelId, 50);

            // With automatic acceptance off, only CancelId is saved and CancellationStatus stays
            // empty. The filled CancelId is still enough to keep this branch from running again
            // for the record.
            if (!account.AcceptCancellationRequests)
            {
                //automatic acceptance is off: read the remaining window and notify the operator
                DateTime? deadline = TikTokShopHttpClient.FromUnixTime(cancellation.SellerNextActionResponse?.FirstOrDefault(action => action.Deadline > 0)?.Deadline);
                // The deadline is taken from the first seller action with a positive Deadline, a
                // Unix time converted by FromUnixTime. When no value results, the note and log
                // omit the deadline sentence; otherwise the time is printed as UTC in yyyy-MM-dd
                // HH:mm form.
                var deadlineText = deadline.HasValue
                    ? $" Pozostały czas na decyzję przedłużony jest do {deadline.Value:yyyy-MM-dd HH:mm} UTC."
                    : string.Empty;

                await _tikTokOrderService.UpdateAsync(record);
                await AddOrderNoteAsync(record.OrderId, $"{TikTokShopDefaults.LogPrefix} Zakup anulowany po stronie TikTok Shop \"{reason}\".{deadlineText} Wymagana decyzja administratora.");
                await _logService.LogAsync(account, TikTokShopLogType.Cancellation, TikTokShopLogLevel.Warning,
                    $"Anulowanie zamówienia {record.TikTokOrderId} wymaga decyzji administratora, powód: \"{reason}\".{deadlineText}",
                    searchResponse.FormatDetails(), record.OrderId, 0, record.TikTokOrderId);

                return;
            }

            var approveResponse = await _httpClient.ApproveCancellationAsync(account, cancellation.CancelId);
            ThrowIfRateLimited(approveResponse);

            if (!approveResponse.IsSuccess)
            {
                // The failed status records the outcome and also blocks a repeat lookup, so this
                // method does not retry the approval on later calls. LastError is capped at 4000
                // characters.
                record.CancellationStatus = TikTokShopDefaults.CancellationFailed;
                record.LastError = CommonHelper.EnsureMaximumLength($"Failed to approve cancellation: {approveResponse.Error}", 4000);
                await _tikTokOrderService.UpdateAsync(record);

                await AddOrderNoteAsync(record.OrderId,
                    $"{TikTokShopDefaults.LogPrefix} Próba potwierdzenia anulowania \"{reason}\" nie powiodła się: {approveResponse.Error}.");

                await _logService.LogAsync(account, TikTokShopLogType.Cancellation, TikTokShopLogLevel.Error,
                    $"Nie udało się potwierdzić anulowania CancelId={cancellation.CancelId} dla {record.TikTokOrderId}: {approveResponse.Error}",
                    approveResponse.FormatDetails(), record.OrderId, 0, record.TikTokOrderId);

                return;
            }

            // Once the cancellation is approved no shipment will follow, so tracking is marked as
            // not required.
            record.CancellationStatus = TikTokShopDefaults.CancellationApproved;
            record.TrackingStatus = TikTokShopTrackingStatus.NotRequired;
            await _tikTokOrderService.UpdateAsync(record);
            await AddOrderNoteAsync(record.OrderId,
                $"{TikTokShopDefaults.LogPrefix} Zakup anulowany po stronie TikTok Shop \"{reason}\" został potwierdzony.");

            await _logService.LogAsync(account, TikTokShopLogType.Cancellation, TikTokShopLogLevel.Information,
                $"Anulowanie CancelId={cancellation.CancelId} dla {record.TikTokOrderId} zatwierdzone (powód: {reason}).",
                approveResponse.FormatDetails(), record.OrderId, 0, record.TikTokOrderId);
        }
    }
    #endregion
}
