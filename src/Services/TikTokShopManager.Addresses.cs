/*
 * Turns a TikTok Shop recipient into a nopCommerce Address. It resolves country and state through
 * the country and state services and takes city, names and street lines from whichever recipient
 * fields are filled. When the store disables the second street line, it folds the extra lines into
 * the first. The entity is only built, with CreatedOnUtc set to now, and not saved.
 */
#region Using Directives

using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using MelveVo.Plugin.Marketplace.TikTokShop.Api;
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Http.Extensions;
using Nop.Data;
using Nop.Services.Caching;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Web.Framework.Mvc.Routing;
using TimeZoneInfo = System.TimeZoneInfo;

#endregion

namespace MelveVo.Plugin.Marketplace.TikTokShop.Services;

/// <summary>
/// TikTok Shop manager
/// </summary>
public partial class TikTokShopManager
{
    #region Utilities

    protected async Task<Nop.Core.Domain.Common.Address> PrepareAddressAsync(RecipientAddress recipient, string email, TikTokShopRegionInfo region)
    {
        // The recipient's region code wins. The region's code is used only when recipient is null
        // or its code is blank.
        var countryCode = string.IsNullOrWhiteSpace(recipient?.RegionCode)
            ? region.Code
            : recipient.RegionCode.Trim();

        // "UK" is rewritten to "GB", the ISO 3166 two-letter code for the United Kingdom, so the
        // lookup by ISO code can match it.
        if (string.Equals(countryCode, "UK", StringComparison.InvariantCultureIgnoreCase))
        {
            countryCode = "GB";
        }

        // If no country has that code, country is null: CountryId stays null and the state
        // fallback by country is skipped.
        var country = await _countryService.GetCountryByTwoLetterIsoCodeAsync(countryCode);
        var districtInfo = recipient?.DistrictInfo?
            .Where(dist => dist?.AddressName != null)
            .ToList() ?? [];

        // City comes from the L1 entry, then PostTown, then the entry with the highest
        // AddressLevel by string order. For example, levels L0, L2 and L3 with no L1 and no post
        // town give the L3 name.
        var city = districtInfo.FirstOrDefault(dist => dist.AddressLevel == "L1")?.AddressName;
        if (string.IsNullOrWhiteSpace(city))
        {
            city = recipient?.PostTown;
        }

        if (string.IsNullOrWhiteSpace(city))
        {
            city = districtInfo.Where(dist => dist.AddressName != null).OrderByDescending(dist => dist.AddressLevel).FirstOrDefault()?.AddressName;
        }

        StateProvince state = null;
        var tikTokState = districtInfo.FirstOrDefault(dist => dist.AddressLevel == "L0");
        if (tikTokState != null)
        {
            var abbreviation = tikTokState.IsoCode?.Trim();
            // An ISO code such as "US-CA" is cut to the text after its last dash, "CA", before the
            // abbreviation lookup.
            if (!string.IsNullOrEmpty(abbreviation) && abbreviation.Contains('-'))
            {
                abbreviation = abbreviation[(abbreviation.LastIndexOf('-') + 1)..];
            }

            if (!string.IsNullOrEmpty(abbreviation))
            {
                state = await _stateProvinceService.GetStateProvinceByAbbreviationAsync(abbreviation, country?.Id);
            }

            // When the abbreviation finds nothing, the L0 name is matched case-insensitively
            // against the state names of the resolved country.
            if (state == null && country != null)
            {
                var states = await _stateProvinceService.GetStateProvincesByCountryIdAsync(country.Id);
                state = states.FirstOrDefault(sp => string.Equals(sp.Name, tikTokState.AddressName, StringComparison.InvariantCultureIgnoreCase));
            }
        }

        // A non-blank LastName means the split FirstName and LastName fields are used. Otherwise
        // Name is split on spaces and divided only when it has exactly two words: "Jane Doe" gives
        // Jane / Doe, while "Mary Ann Smith" stays whole in FirstName with an empty LastName.
        var firstName = recipient?.LastName;
        var lastName = string.Empty;
        if (!string.IsNullOrWhiteSpace(firstName))
        {
            firstName = recipient.FirstName?.Trim() ?? string.Empty;
            lastName = recipient.LastName.Trim();
        }
        else
        {
            firstName = recipient?.Name?.Trim() ?? string.Empty;
            var parts = firstName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2)
            {
                firstName = parts[0];
                lastName = parts[1];
            }
        }

        // The first street line falls back from AddressLine1 to AddressDetail to FullAddress,
        // taking the first that is not empty after trimming.
        var address1 = recipient?.AddressLine1?.Trim();
        if (string.IsNullOrEmpty(address1))
        {
            address1 = recipient?.AddressDetail?.Trim();
        }

        if (string.IsNullOrEmpty(address1))
        {
            address1 = recipient?.FullAddress?.Trim();
        }
        
        var address2 = string.Join(
            ", ",
            new[] { recipient?.AddressLine2, recipient?.AddressLine3, recipient?.AddressLine4 }
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x!.Trim()));

        if (!_addressSettings.StreetAddress2Enabled)
        {
            if (!string.IsNullOrEmpty(address2))
            {
                address1 = $"{address1}, {address2}".Trim();
            }

            address2 = string.Empty;
        }

        // Text fields are cut to 400 characters. Postal code and phone number are only trimmed.
        return new Nop.Core.Domain.Common.Address
        {
            FirstName = CommonHelper.EnsureMaximumLength(firstName, 400),
            LastName = CommonHelper.EnsureMaximumLength(lastName, 400),
            Email = email,
            CountryId = country?.Id,
            StateProvinceId = state?.Id,
            City = CommonHelper.EnsureMaximumLength(city?.Trim(), 400),
            Address1 = CommonHelper.EnsureMaximumLength(address1, 400),
            Address2 = CommonHelper.EnsureMaximumLength(address2 ?? string.Empty, 400),
            ZipPostalCode = recipient?.PostalCode?.Trim(),
            PhoneNumber = recipient?.PhoneNumber?.Trim(),
            CreatedOnUtc = DateTime.UtcNow
        };
    }
    #endregion
}
