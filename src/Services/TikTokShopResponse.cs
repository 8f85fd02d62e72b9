using System.Text;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Services;

/// <summary>
/// Represents the result of a TikTok Shop API call: the HTTP exchange and the response envelope
/// </summary>
/// <typeparam name="T">Data type</typeparam>
public class TikTokShopResponse<T>
{
    #region Properties

    public string Method { get; set; }
    public string Url { get; set; }
    public string RequestBody { get; set; }
    public int StatusCode { get; set; }
    public string Body { get; set; }
    public int Code { get; set; }
    public string ErrorCode { get; set; }
    public string RequestId { get; set; }
    public T Data { get; set; }
    public bool IsSuccess { get; set; }
    public string Error { get; set; }
    public bool IsTransportError { get; set; }
    public bool RateLimited { get; set; }
    public int DurationMs { get; set; }

    #endregion

    #region Methods

    /// <summary>
    /// Formats the exchange for the plugin log
    /// </summary>
    /// <returns>Details text</returns>
    public string FormatDetails()
    {
        var details = new StringBuilder();
        details.AppendLine($"{Method} {Url}");
        if (!string.IsNullOrEmpty(RequestBody))
            details.AppendLine($"Request: {TikTokShopLogService.Truncate(RequestBody, TikTokShopDefaults.MaxLoggedBodyLength)}");
        details.AppendLine($"Status: {StatusCode} RequestId: {RequestId} Time: {DurationMs}ms");
        if (!string.IsNullOrEmpty(Error))
            details.AppendLine($"Error: {Error}");
        details.Append($"Response: {TikTokShopLogService.Truncate(Body, TikTokShopDefaults.MaxLoggedBodyLength)}");

        return details.ToString();
    }

    #endregion
}
