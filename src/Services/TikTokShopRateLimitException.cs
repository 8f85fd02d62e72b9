namespace MelveVo.Plugin.Marketplace.TikTokShop.Services;

/// <summary>
/// Represents the exception thrown when TikTok Shop answers that the rate limit was reached
/// </summary>
public class TikTokShopRateLimitException : Exception
{
    /// <summary>
    /// Ctor
    /// </summary>
    /// <param name="message">Message</param>
    public TikTokShopRateLimitException(string message) : base(message)
    {
    }
}
