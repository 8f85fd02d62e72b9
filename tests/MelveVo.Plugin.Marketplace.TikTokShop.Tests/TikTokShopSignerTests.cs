/*
 * Pins TikTokShopSigner.Sign to fixed hex digests for one secret, path, query and JSON body, once
 * with the multipart flag off and once with it on.
 */
using MelveVo.Plugin.Marketplace.TikTokShop.Services;
using Xunit;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Tests;

public class TikTokShopSignerTests
{
    private static readonly Dictionary<string, string> _query = new()
    {
        ["timestamp"] = "1700000000",
        ["shop_cipher"] = "CIPHER",
        ["app_key"] = "abc",
        ["sign"] = "ignored",
        ["access_token"] = "ignored"
    };

    [Fact]
    public void SignsPathSortedQueryAndJsonBody()
    {
        // The u8 literal gives the UTF-8 bytes of the JSON directly.
        var body = "{\"a\":1}"u8.ToArray();

        Assert.Equal("223756a50e4a85c9a784d070e799a654ccea9b46e6a172248217af9cffa6875a",
            TikTokShopSigner.Sign("secret", "/api/products/search", _query, body, false));
    }

    [Fact]
    public void MultipartBodyIsLeftOutOfTheSignature()
    {
        var body = "{\"a\":1}"u8.ToArray();

        // Only the last argument differs from the previous test, so the different digest shows
        // that the flag changes what is signed.
        Assert.Equal("c417b5ad9d5765bc677bb2f37cc141d21f05a6ccc9f66832dfe8657478a01fa9",
            TikTokShopSigner.Sign("secret", "/api/products/search", _query, body, true));
    }
}
