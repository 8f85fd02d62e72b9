// Stand-in for nopCommerce's log (Nop.Core.Domain.Logging, Nop.Services.Logging): messages stored as rows.
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Logging;
using Nop.Data;

namespace Nop.Core.Domain.Logging
{
    /// <summary>
    /// Only three levels exist here, while nopCommerce also has Debug (10) and Fatal (50).
    /// </summary>
    public enum LogLevel
    {
        Information = 20,
        Warning = 30,
        Error = 40
    }

    public class Log : BaseEntity
    {
        public int LogLevelId { get; set; }
        public LogLevel LogLevel { get => (LogLevel)LogLevelId; set => LogLevelId = (int)value; }
        public string ShortMessage { get; set; }
        public string FullMessage { get; set; }
        public int? CustomerId { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task InsertLogAsync(LogLevel logLevel, string shortMessage, string fullMessage = "", Customer customer = null);
        Task ErrorAsync(string message, Exception exception = null, Customer customer = null);
    }

    public class DefaultLogger : ILogger
    {
        private readonly IRepository<Log> _logRepository;

        public DefaultLogger(IRepository<Log> logRepository)
        {
            _logRepository = logRepository;
        }

        /// <summary>
        /// Unlike nopCommerce, this stub records no IP address, page URL or referrer with the row.
        /// </summary>
        public Task InsertLogAsync(LogLevel logLevel, string shortMessage, string fullMessage = "", Customer customer = null)
            => _logRepository.InsertAsync(new Log
            {
                LogLevel = logLevel,
                ShortMessage = shortMessage,
                FullMessage = fullMessage,
                CustomerId = customer?.Id,
                CreatedOnUtc = DateTime.UtcNow
            });

        public Task ErrorAsync(string message, Exception exception = null, Customer customer = null)
            => InsertLogAsync(LogLevel.Error, message, exception?.ToString() ?? string.Empty, customer);
    }
}
