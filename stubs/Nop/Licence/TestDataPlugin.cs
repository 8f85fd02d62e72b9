// Stand-in for the plug-in's licence check: no licence server can be reached here, so it always refuses.
namespace MelveVo.Plugin.Marketplace.TikTokShop
{
    /// <summary>Licence states the plug-in tells apart.</summary>
    public enum LicenseStatus
    {
        Active = 1,
        TrialExpired = 3,
        Expired = 4
    }

    /// <summary>Licence check; with no licence server it answers that the licence could not be verified.</summary>
    public class TestDataPlugin
    {
        public Task<LicenseStatus> GetLicenseStatusAsync() => Task.FromResult(LicenseStatus.Expired);

        public Task<string> GetMessageAboutLicenceAsync()
            => Task.FromResult("The licence could not be verified: the licence server cannot be reached.");
    }
}
