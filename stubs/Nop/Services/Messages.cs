// Stand-in for nopCommerce's notifications (Nop.Services.Messages): messages for the next admin page, kept in TempData.
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Services.Messages
{
    public enum NotifyType
    {
        Success,
        Error,
        Warning
    }

    public class NotifyData
    {
        public NotifyType Type { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// nopCommerce also has an ErrorNotification overload that takes an Exception and logs it.
    /// </summary>
    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);
        void WarningNotification(string message, bool encode = true);
        void ErrorNotification(string message, bool encode = true);
    }

    /// <summary>Adds to the JSON list in TempData["NotificationList"]; outside an MVC request the message is dropped.</summary>
    public class NotificationService : INotificationService
    {
        public const string TempDataKey = "NotificationList";

        private readonly IHttpContextAccessor _httpContextAccessor;

        public NotificationService(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>Reads the pending notifications of the request's TempData (and leaves them to be removed).</summary>
        public static IList<NotifyData> Read(ITempDataDictionary tempData)
            => tempData?[TempDataKey] is string json ? JsonSerializer.Deserialize<List<NotifyData>>(json) : new List<NotifyData>();

        private void Prepare(NotifyType type, string message, bool encode)
        {
            var context = _httpContextAccessor.HttpContext;
            var factory = context?.RequestServices?.GetService<ITempDataDictionaryFactory>();
            if (factory == null || string.IsNullOrEmpty(message))
                return;

            var tempData = factory.GetTempData(context);
            var messages = Read(tempData);
            // The message is HTML-encoded as it is added; nopCommerce instead keeps an Encode flag
            // in NotifyData and encodes the message when the page shows it.
            messages.Add(new NotifyData { Type = type, Message = encode ? WebUtility.HtmlEncode(message) : message });
            tempData[TempDataKey] = JsonSerializer.Serialize(messages);
        }

        public void SuccessNotification(string message, bool encode = true) => Prepare(NotifyType.Success, message, encode);

        public void WarningNotification(string message, bool encode = true) => Prepare(NotifyType.Warning, message, encode);

        public void ErrorNotification(string message, bool encode = true) => Prepare(NotifyType.Error, message, encode);
    }
}
