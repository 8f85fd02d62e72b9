/*
 * Checks TikTokShopHttpClient against a recording fake HTTP handler that answers with canned JSON,
 * while accounts live in a fresh test store. Each test inserts an account through CreateAsync,
 * calls one client method, and then inspects the recorded requests (URL, query, headers) together
 * with the returned result or the account as saved. The cases cover exchanging an authorization
 * code, refreshing and rotating tokens, clearing a rejected refresh token, and parsing the
 * response envelope of signed calls. They also cover retrying a GET on server errors while a POST
 * is not retried, and renewing an expired access token once before repeating the call.
 */
using System.Net;
using MelveVo.Plugin.Marketplace.TikTokShop.Api;
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using MelveVo.Plugin.Marketplace.TikTokShop.Logger;
using MelveVo.Plugin.Marketplace.TikTokShop.Services;
using Microsoft.AspNetCore.WebUtilities;
using Nop.Data;
using Nop.Services.Configuration;
using Xunit;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Tests;

public class TikTokShopHttpClientTests
{
    /// <summary>
    /// Callers pass values built from DateTime.UtcNow, whose Utc kind gives the DateTimeOffset a
    /// zero offset, so the result is plain epoch seconds.
    /// </summary>
    private static long Unix(DateTime value) => new DateTimeOffset(value).ToUnixTimeSeconds();

    /// <summary>
    /// Builds a success envelope with code 0, an access token that expires in seven days and a
    /// refresh token that expires in a year. Both token strings are inserted verbatim, so passing
    /// "" produces an empty refresh_token field, and userType goes straight into user_type.
    /// </summary>
    private static string TokenJson(string access, string refresh, int userType = 0)
        => "{\"code\":0,\"message\":\"success\",\"request_id\":\"r1\",\"data\":{\"access_token\":\"" + access +
            "\",\"access_token_expire_in\":" + Unix(DateTime.UtcNow.AddDays(7)) + ",\"refresh_token\":\"" + refresh +
            "\",\"refresh_token_expire_in\":" + Unix(DateTime.UtcNow.AddYears(1)) + ",\"open_id\":\"o1\",\"user_type\":" + userType + "}}";

    /// <summary>
    /// Each call gets a distinct AppKey from a new Guid. With connected false, both tokens and the
    /// access expiry are left null, while a refresh expiry six months ahead is still set.
    /// </summary>
    private static async Task<(TikTokShopHttpClient Client, TikTokShopAccount Account)> CreateAsync(TestStore store, TestHandler handler, bool connected = true)
    {
        var account = new TikTokShopAccount
        {
            Name = "Shop", StoreId = 1, AppKey = "key-" + Guid.NewGuid().ToString("N"), AppSecret = "secret", ShopId = "7001", ShopCipher = "CIPHER",
            RefreshToken = connected ? "refresh-1" : null, RefreshTokenExpiresOnUtc = DateTime.UtcNow.AddMonths(6),
            AccessToken = connected ? "access-1" : null, AccessTokenExpiresOnUtc = connected ? DateTime.UtcNow.AddDays(5) : null,
            CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow
        };
        // Inserting first gives the account the Id that later GetAccountByIdAsync checks read
        // back.
        await store.Get<IRepository<TikTokShopAccount>>().InsertAsync(account);

        // Wrapping the handler in the HttpClient means every request the client makes is captured
        // and answered by the handler instead of going over the network.
        var client = new TikTokShopHttpClient(new ZENDATRALogger(), new HttpClient(handler), store.Get<ISettingService>(), store.Create<TikTokShopAccountService>());
        return (client, account);
    }

    [Fact]
    public async Task ExchangesTheAuthorizationCodeAtTheApiHost()
    {
        await using var store = await TestStore.CreateAsync();
        var handler = new TestHandler((_, _) => TestHandler.Json(TokenJson("access-new", "refresh-new")));
        var (client, account) = await CreateAsync(store, handler, connected: false);

        // The code is passed with surrounding spaces, and the auth_code check below expects it
        // trimmed to "code-1".
        var result = await client.ExchangeAuthorizationCodeAsync(account, " code-1 ");

        Assert.True(result.IsSuccess, result.Error);
        Assert.Equal("access-new", result.Data.AccessToken);
        var request = handler.Requests.Single();
        // GetLeftPart(UriPartial.Path) drops the query, so only the scheme, host and path are
        // compared with ApiHost + TokenUrl.
        Assert.Equal(TikTokShopDefaults.ApiHost + TikTokShopDefaults.TokenUrl, request.RequestUri.GetLeftPart(UriPartial.Path));
        var query = QueryHelpers.ParseQuery(request.RequestUri.Query);
        Assert.Equal(account.AppKey, query["app_key"]);
        Assert.Equal("secret", query["app_secret"]);
        Assert.Equal("code-1", query["auth_code"]);
        Assert.Equal("authorized_code", query["grant_type"]);
    }

    [Theory]
    [InlineData(1, "user_type 1")]
    [InlineData(0, "did not issue a refresh token")]
    public async Task RejectsATokenOfAnotherUserTypeOrWithoutRefreshToken(int userType, string error)
    {
        await using var store = await TestStore.CreateAsync();
        // For userType 0 the refresh token is "", so only the missing refresh token can fail. For
        // userType 1 a refresh token is present, so only the user type can fail.
        var handler = new TestHandler((_, _) => TestHandler.Json(TokenJson("access-new", userType == 0 ? "" : "refresh-new", userType)));
        var (client, account) = await CreateAsync(store, handler, connected: false);

        var result = await client.ExchangeAuthorizationCodeAsync(account, "code-1");

        Assert.False(result.IsSuccess);
        Assert.Contains(error, result.Error);
    }

    [Fact]
    public async Task RefreshesAnExpiringTokenRotatesAndSavesIt()
    {
        await using var store = await TestStore.CreateAsync();
        var handler = new TestHandler((_, _) => TestHandler.Json(TokenJson("access-2", "refresh-2")));
        var (client, account) = await CreateAsync(store, handler);
        // The change is made only on the in-memory object, while the stored row still has five
        // days left, so the refresh proves the client works from the account instance it is given.
        account.AccessTokenExpiresOnUtc = DateTime.UtcNow.AddHours(1); //inside the renewal margin

        var (token, error, _) = await client.GetAccessTokenAsync(account);

        Assert.Null(error);
        Assert.Equal("access-2", token);
        // Single() also proves that exactly one request, the refresh, was sent.
        var query = QueryHelpers.ParseQuery(handler.Requests.Single().RequestUri.Query);
        Assert.Equal("refresh-1", query["refresh_token"]);
        Assert.Equal("refresh_token", query["grant_type"]);
        // The account is re-read through a new service instance, which proves the rotated tokens
        // reached the store and were not only set in memory.
        var saved = await store.Create<TikTokShopAccountService>().GetAccountByIdAsync(account.Id);
        Assert.Equal("refresh-2", saved.RefreshToken);
        Assert.Equal("access-2", saved.AccessToken);
    }

    [Fact]
    public async Task ARejectedRefreshRemovesTheTokenForReauthorization()
    {
        await using var store = await TestStore.CreateAsync();
        // An error envelope with code 105003 and no data block.
        var handler = new TestHandler((_, _) => TestHandler.Json("""{"code":105003,"message":"invalid refresh token"}"""));
        var (client, account) = await CreateAsync(store, handler);
        account.AccessTokenExpiresOnUtc = DateTime.UtcNow.AddHours(1);

        var (token, error, errorCode) = await client.GetAccessTokenAsync(account);

        Assert.Null(token);
        Assert.Contains("authorize the app again", error);
        Assert.Equal(TikTokShopDefaults.ReauthorizeErrorCode, errorCode);
        // The access token is cleared in storage as well, so later runs see the account as needing
        // authorization again.
        Assert.Null((await store.Create<TikTokShopAccountService>().GetAccountByIdAsync(account.Id)).AccessToken);
    }

    [Fact]
    public async Task ParsesTheEnvelopeOfSignedCalls()
    {
        await using var store = await TestStore.CreateAsync();
        // Every arm is a discard guarded by the query, so the path is never used. "keyword=ok"
        // gets categories, "keyword=scope" gets error 105005, and anything else gets a 502 with an
        // HTML body.
        var handler = new TestHandler((request, _) => request.RequestUri.AbsolutePath switch
        {
            _ when request.RequestUri.Query.Contains("keyword=ok") => TestHandler.Json("""{"code":0,"message":"success","request_id":"r2","data":{"categories":[{"id":"600001","local_name":"Shoes","is_leaf":true}]}}"""),
            _ when request.RequestUri.Query.Contains("keyword=scope") => TestHandler.Json("""{"code":105005,"message":"no scope","request_id":"r3"}"""),
            _ => new HttpResponseMessage(HttpStatusCode.BadGateway) { Content = new StringContent("<html>bad gateway</html>") }
        });
        var (client, account) = await CreateAsync(store, handler);

        var ok = await client.GetCategoriesAsync(account, "ok");
        var scope = await client.GetCategoriesAsync(account, "scope");

        Assert.True(ok.IsSuccess);
        Assert.Equal("600001", ok.Data.Categories.Single().Id);
        Assert.Equal("r2", ok.RequestId);
        // Requests[0] is the "ok" call, made first.
        var query = QueryHelpers.ParseQuery(handler.Requests[0].RequestUri.Query);
        Assert.Equal("CIPHER", query["shop_cipher"]);
        // 64 characters is the length of a hex-encoded 256-bit digest.
        Assert.Equal(64, query["sign"].ToString().Length);
        Assert.Equal("access-1", handler.Requests[0].Headers.GetValues(TikTokShopDefaults.AccessTokenHeader).Single());
        Assert.False(scope.IsSuccess);
        // The error text is "{code} - {message}", followed by a hint that mentions scopes.
        Assert.StartsWith("105005 - no scope", scope.Error);
        Assert.Contains("scopes", scope.Error);
    }

    [Fact]
    public async Task RetriesAGetOnServerErrorsButNotAPost()
    {
        await using var store = await TestStore.CreateAsync();
        // Every reply except the third GET is a 500 with Retry-After set to zero, so retries do
        // not wait. The third GET gets an empty warehouse list.
        var handler = new TestHandler((request, count) =>
        {
            if (request.Method == HttpMethod.Get && count == 3)
                return TestHandler.Json("""{"code":0,"data":{"warehouses":[]}}""");
            var response = new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent("oops") };
            response.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.Zero);
            return response;
        });
        var (client, account) = await CreateAsync(store, handler);

        var get = await client.GetWarehousesAsync(account);
        Assert.True(get.IsSuccess, get.Error);
        // Three requests means two failed GETs followed by a successful third attempt.
        Assert.Equal(3, handler.Requests.Count);

        var post = await client.ActivateProductsAsync(account, new List<string> { "1" });
        Assert.False(post.IsSuccess);
        Assert.StartsWith("HTTP 500", post.Error);
        // The count moves from 3 to 4, so the POST was sent once and its first 500 was returned as
        // "HTTP 500…" without a retry.
        Assert.Equal(4, handler.Requests.Count);
    }

    [Fact]
    public async Task RenewsAnExpiredTokenOnceAndRepeatsTheCall()
    {
        await using var store = await TestStore.CreateAsync();
        // The refresh URL always returns new tokens. Other calls succeed only when they carry
        // access-2, and access-1 gets error 105002 (expired).
        var handler = new TestHandler((request, _) =>
        {
            if (request.RequestUri.AbsolutePath == TikTokShopDefaults.RefreshUrl)
                return TestHandler.Json(TokenJson("access-2", "refresh-2"));
            var token = request.Headers.GetValues(TikTokShopDefaults.AccessTokenHeader).Single();
            return TestHandler.Json(token == "access-2"
                ? """{"code":0,"data":{"warehouses":[{"id":"w1","name":"Main"}]}}"""
                : """{"code":105002,"message":"access token expired"}""");
        });
        var (client, account) = await CreateAsync(store, handler);

        var result = await client.GetWarehousesAsync(account);

        Assert.True(result.IsSuccess, result.Error);
        // Three requests: the call with access-1, the refresh, and the repeat with access-2.
        Assert.Equal(3, handler.Requests.Count);
        // The account instance passed in is updated in place with the renewed token.
        Assert.Equal("access-2", account.AccessToken);
    }
}
