// Stand-in for nopCommerce's Nop.Core (base entity, helpers, paged lists): only what the plug-in calls.
using System.Security.Cryptography;

namespace Nop.Core
{
    /// <summary>Base class for entities; the table's identity key.</summary>
    public abstract class BaseEntity
    {
        public int Id { get; set; }
    }

    /// <summary>Exception raised by the store's services.</summary>
    public class NopException : Exception
    {
        public NopException() { }
        public NopException(string message) : base(message) { }
        public NopException(string messageFormat, params object[] args) : base(string.Format(messageFormat, args)) { }
        public NopException(string message, Exception innerException) : base(message, innerException) { }
    }

    public static class CommonHelper
    {
        /// <summary>Cuts the string to the length, ending with the postfix when it was cut.</summary>
        public static string EnsureMaximumLength(string str, int maxLength, string postfix = null)
        {
            if (string.IsNullOrEmpty(str) || str.Length <= maxLength)
                return str;

            var pLen = postfix?.Length ?? 0;
            var result = str[..(maxLength - pLen)];
            return string.IsNullOrEmpty(postfix) ? result : result + postfix;
        }

        /// <summary>Generates a random code of digits.</summary>
        public static string GenerateRandomDigitCode(int length)
        {
            return string.Concat(Enumerable.Range(0, length).Select(_ => RandomNumberGenerator.GetInt32(10)));
        }
    }

    public interface IPagedList<T> : IList<T>
    {
        int PageIndex { get; }
        int PageSize { get; }
        int TotalCount { get; }
        int TotalPages { get; }
    }

    /// <summary>One page of a list with the totals of the whole list.</summary>
    public class PagedList<T> : List<T>, IPagedList<T>
    {
        public PagedList(IEnumerable<T> source, int pageIndex, int pageSize, int? totalCount = null)
        {
            pageSize = Math.Max(pageSize, 1);
            var items = source.ToList();
            TotalCount = totalCount ?? items.Count;
            AddRange(totalCount.HasValue ? items : items.Skip(pageIndex * pageSize).Take(pageSize));
            PageIndex = pageIndex;
            PageSize = pageSize;
            TotalPages = TotalCount / pageSize + (TotalCount % pageSize > 0 ? 1 : 0);
        }

        public int PageIndex { get; }
        public int PageSize { get; }
        public int TotalCount { get; }
        public int TotalPages { get; }
    }
}

namespace Nop.Core.Configuration
{
    /// <summary>Marks a class of settings stored as rows.</summary>
    public interface ISettings { }
}
