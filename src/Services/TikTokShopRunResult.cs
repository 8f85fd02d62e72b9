namespace MelveVo.Plugin.Marketplace.TikTokShop.Services;

/// <summary>
/// Represents the counters of one run of a task or an admin action
/// </summary>
public class TikTokShopRunResult
{
    /// <summary>
    /// Gets or sets a value indicating whether the run did not start because another one was running
    /// </summary>
    public bool IsBusy { get; set; }

    public int Processed { get; set; }
    public int Succeeded { get; set; }
    public int Failed { get; set; }
    public int Skipped { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the run stopped because TikTok Shop's rate limit was reached
    /// </summary>
    public bool RateLimited { get; set; }

    public IList<string> Errors { get; set; } = new List<string>();
}
