// Stand-in for nopCommerce's date/time helper (Nop.Services.Helpers): conversions between UTC and the user's time zone.
using Nop.Core;
using Nop.Core.Domain.Common;

namespace Nop.Services.Helpers
{
    /// <summary>
    /// nopCommerce's interface also lists the system time zones, finds a zone by id and has more
    /// conversion overloads.
    /// </summary>
    public interface IDateTimeHelper
    {
        TimeZoneInfo DefaultStoreTimeZone { get; }
        Task<TimeZoneInfo> GetCurrentTimeZoneAsync();
        Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind);
        DateTime ConvertToUtcTime(DateTime dt, TimeZoneInfo sourceTimeZone);
    }

    /// <summary>The user's zone is the current customer's own (when allowed), else the store's, else the server's.</summary>
    public class DateTimeHelper : IDateTimeHelper
    {
        private readonly DateTimeSettings _dateTimeSettings;
        private readonly IWorkContext _workContext;

        public DateTimeHelper(DateTimeSettings dateTimeSettings, IWorkContext workContext)
        {
            _dateTimeSettings = dateTimeSettings;
            _workContext = workContext;
        }

        private static TimeZoneInfo FindTimeZone(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
                return null;
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(id);
            }
            catch (Exception exception) when (exception is TimeZoneNotFoundException or InvalidTimeZoneException)
            {
                return null;
            }
        }

        public TimeZoneInfo DefaultStoreTimeZone => FindTimeZone(_dateTimeSettings.DefaultStoreTimeZoneId) ?? TimeZoneInfo.Local;

        public async Task<TimeZoneInfo> GetCurrentTimeZoneAsync()
        {
            if (_dateTimeSettings.AllowCustomersToSetTimeZone && FindTimeZone((await _workContext.GetCurrentCustomerAsync())?.TimeZoneId) is { } zone)
                return zone;
            return DefaultStoreTimeZone;
        }

        public async Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind)
        {
            dt = DateTime.SpecifyKind(dt, sourceDateTimeKind);
            if (sourceDateTimeKind == DateTimeKind.Local && TimeZoneInfo.Local.IsInvalidTime(dt))
                return dt;

            return TimeZoneInfo.ConvertTime(dt, await GetCurrentTimeZoneAsync());
        }

        public DateTime ConvertToUtcTime(DateTime dt, TimeZoneInfo sourceTimeZone)
        {
            ArgumentNullException.ThrowIfNull(sourceTimeZone);
            // A Utc value comes back unchanged, and a Local one is read as a time in
            // sourceTimeZone; nopCommerce passes both to TimeZoneInfo.ConvertTimeToUtc, which
            // throws when the kind and the zone disagree.
            if (dt.Kind == DateTimeKind.Utc)
                return dt;

            dt = DateTime.SpecifyKind(dt, DateTimeKind.Unspecified);
            return sourceTimeZone.IsInvalidTime(dt) ? dt : TimeZoneInfo.ConvertTimeToUtc(dt, sourceTimeZone);
        }
    }
}
