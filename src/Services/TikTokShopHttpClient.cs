using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using MelveVo.Plugin.Marketplace.TikTokShop.Api;
using MelveVo.Plugin.Marketplace.TikTokShop.Domain;
using MelveVo.Plugin.Marketplace.TikTokShop.Logger;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Services;

/// <summary>
/// HTTP client for the TikTok Shop Open API. Builds the signature for each request,
/// manages OAuth tokens (access token and refresh token) with a static cache and refresh lock,
/// flags rate limits and logs transport details in debug mode.
/// </summary>
public class TikTokShopHttpClient
{
    #region Fields

    protected readonly ZENDATRALogger _zendatraLogger;
    protected readonly HttpClient _httpClient;
    protected readonly ISettingService _settingService;
    protected readonly TikTokShopAccountService _accountService;
    private bool? _debugEnabled;

    public static readonly JsonSerializerSettings SerializerSettings = new()
    {
        NullValueHandling = NullValueHandling.Ignore,
        Formatting = Formatting.None,
        Culture = CultureInfo.InvariantCulture,
        DateParseHandling = DateParseHandling.None,
        FloatParseHandling = FloatParseHandling.Decimal
    };

    /// <summary>Token cache shared by the application lifetime, scoped by credentials.</summary>
    private static readonly ConcurrentDictionary<string, CachedTokens> _cache = new();

    /// <summary>Global lock so concurrent calls do not consume and rotate the refresh token more than once; re-checks the cache after acquiring it.</summary>
    private static readonly SemaphoreSlim _refreshLock = new(1, 1);

    protected record CachedTokens(string AccessToken, DateTime AccessTokenExpiresOnUtc, string RefreshToken, DateTime? RefreshTokenExpiresOnUtc);

    #endregion

    #region Ctor

    /// <summary>
    /// Ctor
    /// </summary>
    /// <param name="zendatraLogger">ZENDATRA logger</param>
    /// <param name="httpClient">HTTP client</param>
    /// <param name="settingService">Setting service</param>
    /// <param name="accountService">Account service</param>
    public TikTokShopHttpClient(ZENDATRALogger zendatraLogger, HttpClient httpClient, ISettingService settingService, TikTokShopAccountService accountService)
    {
        //No client-wide timeout: each call sets its own
        httpClient.Timeout = Timeout.InfiniteTimeSpan;
        httpClient.BaseAddress ??= new Uri(TikTokShopDefaults.ApiHost);
        httpClient.DefaultRequestHeaders.UserAgent.TryParseAdd(TikTokShopDefaults.UserAgent);
        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        _zendatraLogger = zendatraLogger;
        _httpClient = httpClient;
        _settingService = settingService;
        _accountService = accountService;
    }

    #endregion

    #region Utilities

    /// <summary>Token cache key: identifies the account credentials without exposing secrets as a static key.</summary>
    /// <param name="account">Account</param>
    /// <returns>Cache key</returns>
    protected static string GetTokenKey(TikTokShopAccount account)
    {
        return GetHash($"{account.AppKey?.Trim()}|{account.AppSecret?.Trim()}|{account.ShopId?.Trim()}");
    }

    /// <summary>Gets debug mode setting.</summary>
    /// <returns>True if debug mode is enabled</returns>
    protected async Task<bool> IsDebugEnabledAsync()
    {
        return _debugEnabled ?? (_debugEnabled = (await _settingService.LoadSettingAsync<TikTokShopMarketplaceSettings>()).showDebugInfo).Value;
    }

    protected async Task LogMessageAsync(string message)
    {
        //The log is only produced when debug mode is on
        if (await IsDebugEnabledAsync())
            await _zendatraLogger.LogMessageAsync(message);
    }

    /// <summary>Gets the wait time before a retry: Retry-After, then exponential backoff with jitter (capped).</summary>
    /// <param name="response">Response</param>
    /// <param name="attempt">Attempt number</param>
    /// <returns>Delay</returns>
    protected static TimeSpan GetRetryDelay(HttpResponseMessage response, int attempt)
    {
        var retryAfter = response?.Headers.RetryAfter;
        if (retryAfter?.Delta is { } delta)
            return delta;

        if (retryAfter?.Date is { } date)
            return date - DateTimeOffset.UtcNow;

        var delay = TimeSpan.FromSeconds(Math.Pow(2, attempt - 1)) + TimeSpan.FromMilliseconds(Random.Shared.Next(0, 500));
        return delay > TikTokShopDefaults.MaxRetryDelay ? TikTokShopDefaults.MaxRetryDelay : delay;
    }

    /// <summary>Assembles the query string, preserving the order of the keys.</summary>
    /// <param name="query">Query</param>
    /// <returns>Query string with the '?' prefix or empty</returns>
    protected static string BuildQuery(IEnumerable<KeyValuePair<string, string>> query)
    {
        var parameters = query?.Where(parameter => parameter.Value != null)
            .Select(parameter => parameter.Key + "=" + Uri.EscapeDataString(parameter.Value).Replace("+", "%20"))
            .ToList();

        return parameters?.Any() == true ? "?" + string.Join("&", parameters) : string.Empty;
    }

    /// <summary>Redacts token values from the body before writing it to the log.</summary>
    /// <param name="body">Body</param>
    /// <returns>Masked body</returns>
    protected static string MaskTokens(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return body;

        try
        {
            if (JToken.Parse(body) is not JObject json)
                return body;

            if (json["data"] is JObject data)
            {
                foreach (var key in new[] { "access_token", "refresh_token" })
                {
                    if (data[key] is JValue value)
                        data[key] = MaskToken(value.ToString());
                }
            }

            return json.ToString(Formatting.None);
        }
        catch
        {
            return "[body redacted]";
        }
    }

    /// <summary>Reads the response envelope into the result and detects business errors.</summary>
    /// <typeparam name="TResult">Data type</typeparam>
    /// <param name="result">Response result</param>
    protected static void ParseEnvelope<TResult>(TikTokShopResponse<TResult> result)
    {
        var successStatus = result.StatusCode >= 200 && result.StatusCode < 300;
        var httpPrefix = successStatus ? string.Empty : $"HTTP {result.StatusCode}: ";

        if (string.IsNullOrWhiteSpace(result.Body))
        {
            result.IsSuccess = false;
            result.Error = successStatus ? "Empty response." : $"HTTP {result.StatusCode}";
            return;
        }

        TikTokShopEnvelope<TResult> envelope;
        try
        {
            envelope = JsonConvert.DeserializeObject<TikTokShopEnvelope<TResult>>(result.Body, SerializerSettings);
        }
        catch (Exception exception)
        {
            result.IsSuccess = false;
            result.Error = successStatus
                ? "Invalid response: " + exception.Message
                : httpPrefix + (result.Body.Length > 500 ? result.Body[..500] : result.Body);
            return;
        }

        if (envelope == null)
        {
            result.IsSuccess = false;
            result.Error = httpPrefix + "Empty or invalid response.";
            return;
        }

        result.Code = envelope.Code;
        result.ErrorCode = envelope.Code.ToString(CultureInfo.InvariantCulture);
        result.RequestId = envelope.RequestId;
        result.Data = envelope.Data;

        //Business success depends on both the HTTP success status and code = 0
        result.IsSuccess = successStatus && envelope.Code == 0;
        if (!result.IsSuccess)
        {
            result.Error = $"{httpPrefix}{envelope.Code} - {envelope.Message}".Trim();

            if (TikTokShopDefaults.ScopeErrorCodes.Contains(envelope.Code))
                result.Error += " App scope (permission) error. Authorize the app again with the required scopes.";
        }
    }

    /// <summary>Requests the token on the auth service. The endpoints use GET with query parameters.</summary>
    /// <param name="url">Token or refresh URL</param>
    /// <param name="parameters">Query parameters</param>
    /// <param name="secretParameters">Parameters masked in the logs</param>
    /// <returns>Response with the token data</returns>
    protected virtual async Task<TikTokShopResponse<TokenData>> RequestTokenAsync(
        string url, IDictionary<string, string> parameters, params string[] secretParameters)
    {
        var masked = parameters.ToDictionary(
            parameter => parameter.Key,
            parameter => secretParameters.Contains(parameter.Key) ? MaskToken(parameter.Value) : parameter.Value);
        var result = new TikTokShopResponse<TokenData>
        {
            Method = HttpMethod.Get.Method,
            Url = url + BuildQuery(masked)
        };

        using var request = new HttpRequestMessage(HttpMethod.Get, url + BuildQuery(parameters));

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var stopwatch = Stopwatch.StartNew();
        try
        {
            using var response = await _httpClient.SendAsync(request, timeout.Token);
            var responseBody = await response.Content.ReadAsStringAsync(timeout.Token);

            result.StatusCode = (int)response.StatusCode;
            result.Body = responseBody;
            ParseEnvelope(result);

            //A successful response without an access token is not a success
            result.Body = MaskTokens(responseBody);
            if (result.IsSuccess && string.IsNullOrEmpty(result.Data?.AccessToken))
            {
                result.IsSuccess = false;
                result.Error = "Response without an access token.";
            }
        }
        catch (OperationCanceledException)
        {
            result.Error = "The request took too long to respond.";
            result.IsTransportError = true;
        }
        catch (HttpRequestException exception)
        {
            result.Error = "HTTP failure: " + exception.Message;
            result.IsTransportError = true;
        }

        stopwatch.Stop();
        result.DurationMs = (int)stopwatch.ElapsedMilliseconds;

        await LogMessageAsync($"Token. URL {result.Url} Status: {result.StatusCode} RequestId: {result.RequestId} Time: {result.DurationMs}ms" +
            (string.IsNullOrEmpty(result.Error) ? $" TKN: {MaskToken(result.Data?.AccessToken)}" : Environment.NewLine + $"Error(s) {result.Error}"));

        return result;
    }

    /// <summary>Updates both tokens retaining the existing refresh token when the service does not issue a new one.</summary>
    /// <param name="account">Account</param>
    /// <param name="token">Obtained token data</param>
    protected static void SetTokens(TikTokShopAccount account, TokenData token)
    {
        account.AccessToken = token.AccessToken;
        account.AccessTokenExpiresOnUtc = FromUnixTime(token.AccessTokenExpireIn) ?? DateTime.UtcNow.AddDays(7);

        //Keep the existing refresh token when the service does not issue a new one
        if (!string.IsNullOrEmpty(token.RefreshToken))
        {
            account.RefreshToken = token.RefreshToken;
            account.RefreshTokenExpiresOnUtc = FromUnixTime(token.RefreshTokenExpireIn);
        }
    }

    /// <summary>Marks the account token as invalid so the admin panel shows the reauthorization action.</summary>
    /// <param name="account">Account</param>
    protected virtual async Task MarkReauthorizationRequiredAsync(TikTokShopAccount account)
    {
        ClearTokens(account);

        if (string.IsNullOrEmpty(account.AccessToken) && account.AccessTokenExpiresOnUtc == null)
            return;

        account.AccessToken = null;
        account.AccessTokenExpiresOnUtc = null;
        await _accountService.UpdateTokensAsync(account);
    }

    /// <summary>Checks whether the access token is valid with the renewal margin to avoid expiring mid-flow.</summary>
    /// <param name="account">Account</param>
    /// <returns>True if the token is valid</returns>
    protected static bool IsAccessTokenValid(TikTokShopAccount account)
    {
        return !string.IsNullOrEmpty(account.AccessToken) &&
            account.AccessTokenExpiresOnUtc is { } expiration &&
            expiration - DateTime.UtcNow > TikTokShopDefaults.AccessTokenRenewalMargin;
    }

    #endregion

    #region Methods

    public static string MaskToken(string token)
    {
        if (string.IsNullOrEmpty(token))
            return string.Empty;

        return token.Length > 12 ? "***" + token[^4..] : "***";
    }

    public static string GetHash(string text)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty)));
    }

    /// <summary>Converts a date to the Unix time in seconds expected by its parameters.</summary>
    /// <param name="value">Date</param>
    /// <returns>Date Unix time</returns>
    public static long ToUnixTime(DateTime value)
    {
        return new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Utc)).ToUnixTimeSeconds();
    }

    /// <summary>Converts a Unix time in seconds to UTC date or returns null when TikTok sends an invalid value.</summary>
    /// <param name="value">Unix time in seconds</param>
    /// <returns>Date and time UTC</returns>
    public static DateTime? FromUnixTime(long? value)
    {
        if (value is not (> 0 and < 253402300799))
            return null;

        return DateTimeOffset.FromUnixTimeSeconds(value.Value).UtcDateTime;
    }

    /// <summary>Restores the most recent tokens shared by the application lifetime for the account credentials.</summary>
    /// <param name="account">Account</param>
    public static void ApplyCachedTokens(TikTokShopAccount account)
    {
        if (account == null || string.IsNullOrEmpty(account.RefreshToken))
            return;

        if (!_cache.TryGetValue(GetTokenKey(account), out var cached))
            return;

        var stored = account.AccessTokenExpiresOnUtc ?? DateTime.MinValue;
        if (cached.AccessTokenExpiresOnUtc <= stored)
            return;
        account.AccessToken = cached.AccessToken;
        account.AccessTokenExpiresOnUtc = cached.AccessTokenExpiresOnUtc;
        account.RefreshToken = cached.RefreshToken;
        account.RefreshTokenExpiresOnUtc = cached.RefreshTokenExpiresOnUtc;
    }

    /// <summary>Shares the account tokens in memory between the calls.</summary>
    /// <param name="account">Account</param>
    public static void SetCachedTokens(TikTokShopAccount account)
    {
        if (account == null || string.IsNullOrEmpty(account.AccessToken) || string.IsNullOrEmpty(account.RefreshToken))
            return;

        _cache[GetTokenKey(account)] = new CachedTokens(account.AccessToken, account.AccessTokenExpiresOnUtc ?? DateTime.UtcNow, account.RefreshToken, account.RefreshTokenExpiresOnUtc);
    }

    /// <summary>Removes only this account cache on disconnect or reauthorization, without clearing other accounts.</summary>
    /// <param name="account">Account</param>
    public static void ClearTokens(TikTokShopAccount account)
    {
        if (account != null)
            _cache.TryRemove(GetTokenKey(account), out _);
    }

    /// <summary>OAuth code to token exchange. Run when the merchant authorizes the app and calls back with the code.</summary>
    /// <param name="account">Account</param>
    /// <param name="code">Authorization code returned by TikTok Shop</param>
    /// <returns>Response with the token data</returns>
    public virtual async Task<TikTokShopResponse<TokenData>> ExchangeAuthorizationCodeAsync(TikTokShopAccount account, string code)
    {
        var result = await RequestTokenAsync(TikTokShopDefaults.TokenUrl, new Dictionary<string, string>
        {
            [TikTokShopDefaults.AppKeyParameter] = account.AppKey?.Trim(),
            [TikTokShopDefaults.TokenAppSecret] = account.AppSecret?.Trim(),
            [TikTokShopDefaults.AuthorizationCode] = code?.Trim(),
            [TikTokShopDefaults.GrantType] = TikTokShopDefaults.GrantTypeAuthorizedCode
        }, TikTokShopDefaults.TokenAppSecret, TikTokShopDefaults.AuthorizationCode);

        if (!result.IsSuccess)
        {
            if (!result.IsTransportError && result.Code != 0)
                result.Error = "Could not obtain the token (" + result.Error + "). Check the app credentials and the authorization code.";

            return result;
        }

        //user_type 0 is the host user
        if (result.Data.UserType != 0)
        {
            result.IsSuccess = false;
            result.Error = $"user_type {result.Data.UserType}. Shop management requires a host user type. " +
                "Select the host account in the authorization.";
        }
        else if (string.IsNullOrEmpty(result.Data.RefreshToken))
        {
            result.IsSuccess = false;
            result.Error = "The authorization did not issue a refresh token.";
        }

        return result;
    }

    /// <summary>Refreshes the access token. The refresh token is rotated on each call and saved.</summary>
    /// <param name="account">Account</param>
    /// <returns>Response with the new token data</returns>
    public virtual async Task<TikTokShopResponse<TokenData>> RefreshAccessTokenAsync(TikTokShopAccount account)
    {
        if (account.RefreshTokenExpiresOnUtc != null && account.RefreshTokenExpiresOnUtc <= DateTime.UtcNow)
        {
            await MarkReauthorizationRequiredAsync(account);
            return new TikTokShopResponse<TokenData>
            {
                Error = "The refresh token expired (1 year). The merchant must authorize the app again to continue.",
                ErrorCode = TikTokShopDefaults.ReauthorizeErrorCode
            };
        }

        var response = await RequestTokenAsync(TikTokShopDefaults.RefreshUrl, new Dictionary<string, string>
        {
            [TikTokShopDefaults.AppKeyParameter] = account.AppKey?.Trim(),
            [TikTokShopDefaults.TokenAppSecret] = account.AppSecret?.Trim(),
            [TikTokShopDefaults.RefreshTokenParameter] = account.RefreshToken?.Trim(),
            [TikTokShopDefaults.GrantType] = TikTokShopDefaults.GrantTypeRefreshToken
        }, TikTokShopDefaults.TokenAppSecret, TikTokShopDefaults.RefreshTokenParameter);

        if (!response.IsSuccess)
        {
            if (!response.IsTransportError && response.StatusCode is >= 200 and < 500 and not 429
                && response.Code != 0
                && response.Code != TikTokShopDefaults.RateLimitErrorCode)
            {
                response.Error = "Token renewal failed: " + response.Error + " The token was removed: the merchant must authorize the app again.";
                response.ErrorCode = TikTokShopDefaults.ReauthorizeErrorCode;
                await MarkReauthorizationRequiredAsync(account);
            }

            return response;
        }

        SetTokens(account, response.Data);
        await _accountService.UpdateTokensAsync(account);
        SetCachedTokens(account);
        await LogMessageAsync($"Token renewed for the account {account.Id}: TKN {MaskToken(account.AccessToken)} expires {account.AccessTokenExpiresOnUtc:u}");

        return response;
    }

    /// <summary>
    /// Gets a valid access token for the account, refreshing it when required. Uses the refresh lock
    /// with double check to avoid consuming the refresh token more than once under concurrency.
    /// </summary>
    /// <param name="account">Account</param>
    /// <param name="declinedToken">Access token rejected by the API call, to force refresh</param>
    /// <returns>Access token or the error description when it cannot be obtained</returns>
    public virtual async Task<(string Token, string Error, string ErrorCode)> GetAccessTokenAsync(TikTokShopAccount account, string declinedToken = null)
    {
        if (string.IsNullOrWhiteSpace(account.RefreshToken))
            return (null, "The app is not authorized for the account. Authorize it again.", TikTokShopDefaults.ReauthorizeErrorCode);

        if (string.IsNullOrWhiteSpace(account.AppKey) || string.IsNullOrWhiteSpace(account.AppSecret))
            return (null, "Enter the App Key and App Secret generated in the TikTok Shop Partner Center.", null);

        ApplyCachedTokens(account);
        if (IsAccessTokenValid(account) && account.AccessToken != declinedToken)
            return (account.AccessToken, null, null);

        await _refreshLock.WaitAsync();
        try
        {
            ApplyCachedTokens(account);
            if (IsAccessTokenValid(account) && account.AccessToken != declinedToken)
                return (account.AccessToken, null, null);

            var refreshed = await RefreshAccessTokenAsync(account);
            return !refreshed.IsSuccess ? (null, refreshed.Error, refreshed.ErrorCode) : (account.AccessToken, null, null);
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    /// <summary>
    /// Calls an authenticated API with JSON body. Signs the request, renews the token on an expiration error
    /// (one attempt) and retries rate limits, plus server errors and timeouts of idempotent methods.
    /// </summary>
    /// <typeparam name="TResult">Data type</typeparam>
    /// <param name="account">Account</param>
    /// <param name="method">HTTP method</param>
    /// <param name="path">API path</param>
    /// <param name="query">Extra query parameters</param>
    /// <param name="body">Body serialized in JSON with null values omitted</param>
    /// <param name="shopScoped">True when the route includes the encoded shop</param>
    /// <param name="timeout">Per-call timeout (default: the general timeout)</param>
    /// <returns>API response</returns>
    public virtual async Task<TikTokShopResponse<TResult>> SendAsync<TResult>(
        TikTokShopAccount account, HttpMethod method, string path,
        IDictionary<string, string> query = null, object body = null, bool shopScoped = true, TimeSpan? timeout = null)
    {
        byte[] jsonBody = null;
        if (body != null)
            jsonBody = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body, SerializerSettings));

        return await SendInternalAsync<TResult>(account, method, path, query, jsonBody, null, null, shopScoped, timeout);
    }

    /// <summary>Common pipeline for JSON and multipart calls. Signs the request and applies retries, renewal and transport logging.</summary>
    /// <typeparam name="TResult">Data type</typeparam>
    /// <param name="account">Account</param>
    /// <param name="method">HTTP method</param>
    /// <param name="path">API path</param>
    /// <param name="query">Extra query parameters</param>
    /// <param name="json">JSON body or null</param>
    /// <param name="multipart">Multipart content method or null</param>
    /// <param name="multipartDescription">Description of the multipart body for the log</param>
    /// <param name="shopScoped">True when the route includes the encoded shop</param>
    /// <param name="timeout">Per-call timeout (default: the general timeout)</param>
    /// <returns>API response</returns>
    protected virtual async Task<TikTokShopResponse<TResult>> SendInternalAsync<TResult>(
        TikTokShopAccount account, HttpMethod method, string path, IDictionary<string, string> query,
        byte[] json, Func<HttpContent> multipart, string multipartDescription, bool shopScoped, TimeSpan? timeout)
    {
        var isIdempotent = method == HttpMethod.Get; //Only GET is retried on server errors and timeouts
        var requestBody = json == null ? multipartDescription : Encoding.UTF8.GetString(json);
        string declinedToken = null;
        var tokenRenewed = false;

        for (var attempt = 1; ; attempt++)
        {
            var result = new TikTokShopResponse<TResult>
            {
                Method = method.Method,
                RequestBody = requestBody
            };

            if (string.IsNullOrWhiteSpace(account.AppKey) || string.IsNullOrWhiteSpace(account.AppSecret))
            {
                result.Error = "Enter the App Key and App Secret generated in the TikTok Shop Partner Center.";
                return result;
            }

            if (shopScoped && string.IsNullOrWhiteSpace(account.ShopCipher))
            {
                result.Error = "The shop state is still not ready. Refresh it from the TikTok Shop admin panel.";
                return result;
            }

            var (token, tokenError, tokenErrorCode) = await GetAccessTokenAsync(account, declinedToken);
            if (string.IsNullOrEmpty(token))
            {
                result.Error = tokenError;
                result.ErrorCode = tokenErrorCode;
                return result;
            }

            //Extra parameters + common parameters
            var parameters = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var parameter in query ?? new Dictionary<string, string>())
            {
                if (!string.IsNullOrEmpty(parameter.Value))
                    parameters[parameter.Key] = parameter.Value;
            }

            parameters[TikTokShopDefaults.AppKeyParameter] = account.AppKey.Trim();
            parameters[TikTokShopDefaults.TimestampParameter] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
            if (shopScoped)
                parameters[TikTokShopDefaults.ShopCipherParameter] = account.ShopCipher.Trim();

            parameters[TikTokShopDefaults.SignParameter] = TikTokShopSigner.Sign(account.AppSecret.Trim(), path, parameters, json, multipart != null);

            var url = TikTokShopDefaults.ApiHost + path + BuildQuery(parameters);
            result.Url = url;

            using var request = new HttpRequestMessage(method, url);
            request.Headers.TryAddWithoutValidation(TikTokShopDefaults.AccessTokenHeader, token);
            if (multipart != null)
                request.Content = multipart();
            else if (json != null)
            {
                request.Content = new ByteArrayContent(json);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            }

            using var requestTimeout = new CancellationTokenSource();
            var timeoutValue = timeout ?? TimeSpan.FromSeconds(TikTokShopDefaults.RequestTimeoutSeconds);
            requestTimeout.CancelAfter(timeoutValue);

            HttpResponseMessage response = null;
            var canRetry = false;
            var stopwatch = Stopwatch.StartNew();
            try
            {
                response = await _httpClient.SendAsync(request, requestTimeout.Token);
                var responseBody = await response.Content.ReadAsStringAsync(requestTimeout.Token);
                stopwatch.Stop();

                result.StatusCode = (int)response.StatusCode;
                result.Body = responseBody;
                ParseEnvelope(result);

                if (!result.IsSuccess && !tokenRenewed && result.Code == TikTokShopDefaults.ExpiredTokenErrorCode)
                {
                    //Token expired: renew and retry once with the new token
                    tokenRenewed = true;
                    declinedToken = token;
                    await LogMessageAsync($"TikTok Shop {method.Method} {path} rejected the token ({result.Code}) with TKN {MaskToken(token)} — requesting a new access token.");
                    response.Dispose();
                    continue;
                }

                if (!result.IsSuccess)
                {
                    result.RateLimited = response.StatusCode == HttpStatusCode.TooManyRequests || result.Code == TikTokShopDefaults.RateLimitErrorCode;
                    canRetry = result.RateLimited || (isIdempotent && result.StatusCode >= 500);
                }
            }
            catch (OperationCanceledException)
            {
                stopwatch.Stop();
                result.Error = $"The request exceeded the timeout of {timeoutValue.TotalSeconds:0}s and did not receive a response from TikTok Shop.";
                canRetry = isIdempotent; //Only GET is retried on timeout
            }
            catch (HttpRequestException exception)
            {
                stopwatch.Stop();
                result.Error = "HTTP failure: " + exception.Message;
                canRetry = isIdempotent;
            }

            result.DurationMs = (int)stopwatch.ElapsedMilliseconds;

            if (await IsDebugEnabledAsync())
            {
                await _zendatraLogger.LogMessageAsync($"TikTok Shop attempt {attempt}: {method.Method} {url}. Status: {result.StatusCode} RequestId: {result.RequestId} Time: {result.DurationMs}ms TKN: {MaskToken(token)}" + Environment.NewLine +
                    $"Request: {TikTokShopLogService.Truncate(requestBody, 20000)}" + Environment.NewLine +
                    $"Response: {TikTokShopLogService.Truncate(result.Body, 20000)}" + (string.IsNullOrEmpty(result.Error) ? string.Empty : Environment.NewLine + $"Error(s): {result.Error}"));
            }

            var delay = canRetry ? GetRetryDelay(response, attempt) : TimeSpan.Zero;
            response?.Dispose();

            if (!canRetry || attempt >= TikTokShopDefaults.MaxAttemptsPerRequest || delay > TikTokShopDefaults.MaxRetryDelay)
                return result;

            if (delay > TimeSpan.Zero)
                await Task.Delay(delay);
        }
    }

    /// <summary>Gets the host shops authorized for the access token; the endpoint does not require a shop.</summary>
    /// <param name="account">Account</param>
    /// <returns>Response</returns>
    public virtual async Task<TikTokShopResponse<AuthorizedShopsData>> GetAuthorizedShopsAsync(TikTokShopAccount account)
    {
        return await SendAsync<AuthorizedShopsData>(account, HttpMethod.Get, TikTokShopDefaults.AuthorizedShopsPath, shopScoped: false, timeout: TimeSpan.FromSeconds(30));
    }

    /// <summary>Queries the basic product publication capabilities and regional seller rules from TikTok Shop.</summary>
    /// <param name="account">Account</param>
    /// <returns>Listing capabilities</returns>
    public virtual async Task<TikTokShopResponse<PrerequisitesData>> CheckListingPrerequisitesAsync(TikTokShopAccount account)
    {
        return await SendAsync<PrerequisitesData>(account, HttpMethod.Get, TikTokShopDefaults.PrerequisitesPath, shopScoped: true, timeout: TimeSpan.FromSeconds(30));
    }

    /// <summary>Searches the shop's leaf categories in the regional store language. An empty keyword returns the full catalog.</summary>
    /// <param name="account">Account</param>
    /// <param name="keyword">Search term. When omitted, downloads the full product catalog.</param>
    /// <returns>Leaf categories</returns>
    public virtual async Task<TikTokShopResponse<CategoriesData>> GetCategoriesAsync(TikTokShopAccount account, string keyword)
    {
        var query = new Dictionary<string, string>
        {
            [TikTokShopDefaults.CategoryVersionParameter] = account.CategoryVersion?.Trim(),
            [TikTokShopDefaults.LocaleParameter] = TikTokShopAccountService.GetRegion(account)?.Locale,
            [TikTokShopDefaults.KeywordParameter] = string.IsNullOrWhiteSpace(keyword) ? null : keyword.Trim()
        };

        return await SendAsync<CategoriesData>(account, HttpMethod.Get, TikTokShopDefaults.CategoriesPath, query);
    }

    /// <summary>Gets the publication rules of a category.</summary>
    /// <param name="account">Account</param>
    /// <param name="categoryId">Leaf category ID after resolving the nop mapping</param>
    /// <returns>Category rules</returns>
    public virtual async Task<TikTokShopResponse<CategoryRulesData>> GetCategoryRulesAsync(TikTokShopAccount account, string categoryId)
    {
        var query = new Dictionary<string, string>
        {
            [TikTokShopDefaults.CategoryVersionParameter] = account.CategoryVersion?.Trim(),
            [TikTokShopDefaults.LocaleParameter] = TikTokShopAccountService.GetRegion(account)?.Locale
        };

        return await SendAsync<CategoryRulesData>(account, HttpMethod.Get, TikTokShopDefaults.CategoriesPath + "/" + Uri.EscapeDataString(categoryId.Trim()) + "/rules", query);
    }

    /// <summary>Gets the active shop category attributes in store language.</summary>
    /// <param name="account">Account</param>
    /// <param name="categoryId">Leaf category ID after resolving the nop mapping</param>
    /// <returns>Attributes</returns>
    public virtual async Task<TikTokShopResponse<AttributesData>> GetCategoryAttributesAsync(TikTokShopAccount account, string categoryId)
    {
        var query = new Dictionary<string, string>
        {
            [TikTokShopDefaults.CategoryVersionParameter] = account.CategoryVersion?.Trim(),
            [TikTokShopDefaults.LocaleParameter] = TikTokShopAccountService.GetRegion(account)?.Locale
        };

        return await SendAsync<AttributesData>(account, HttpMethod.Get, TikTokShopDefaults.CategoriesPath + "/" + Uri.EscapeDataString(categoryId.Trim()) + "/attributes", query);
    }

    /// <summary>Searches the brands approved for the shop. An empty name returns all available ones.</summary>
    /// <param name="account">Account</param>
    /// <param name="brandName">Brand name</param>
    /// <param name="categoryId">Leaf category ID after resolving the nop mapping</param>
    /// <returns>Brands</returns>
    public virtual async Task<TikTokShopResponse<BrandsData>> GetBrandsAsync(TikTokShopAccount account, string brandName, string categoryId)
    {
        var query = new Dictionary<string, string>
        {
            [TikTokShopDefaults.BrandNameParameter] = brandName?.Trim(),
            [TikTokShopDefaults.CategoryIdParameter] = string.IsNullOrWhiteSpace(categoryId) ? null : categoryId.Trim(),
            [TikTokShopDefaults.BrandsPageSizeParameter] = TikTokShopDefaults.BrandsPageSize.ToString(CultureInfo.InvariantCulture),
            [TikTokShopDefaults.CategoryVersionParameter] = account.CategoryVersion?.Trim()
        };

        return await SendAsync<BrandsData>(account, HttpMethod.Get, TikTokShopDefaults.BrandsPath, query);
    }

    /// <summary>
    /// Uploads an image to TikTok Shop and receives the TikTok Shop URI. Uses multipart/form-data with the
    /// file part and the use_case part.
    /// </summary>
    /// <param name="account">Account</param>
    /// <param name="bytes">File content</param>
    /// <param name="fileName">File name</param>
    /// <param name="mimeType">File MIME type</param>
    /// <returns>Response with the TikTok Shop URI and its URL</returns>
    public virtual async Task<TikTokShopResponse<ImageUploadData>> UploadImageAsync(TikTokShopAccount account, byte[] bytes, string fileName, string mimeType)
    {
        return await SendInternalAsync<ImageUploadData>(account, HttpMethod.Post, TikTokShopDefaults.ImageUploadPath, null, null,
            () =>
            {
                var content = new MultipartFormDataContent();
                var file = new ByteArrayContent(bytes);
                file.Headers.ContentType = new MediaTypeHeaderValue(string.IsNullOrWhiteSpace(mimeType) ? "application/octet-stream" : mimeType);
                content.Add(file, "data", fileName);
                content.Add(new StringContent(TikTokShopDefaults.MainImageUseCase), "use_case");
                return content;
            },
            $"multipart data={fileName} ({bytes.Length} bytes) {mimeType} use_case={TikTokShopDefaults.MainImageUseCase}",
            false, TimeSpan.FromSeconds(120));
    }

    /// <summary>Publishes a product to TikTok Shop. Does not retry on timeout: a timeout after TikTok receives the request can create duplicate listings.</summary>
    /// <param name="account">Account</param>
    /// <param name="request">Request</param>
    /// <returns>Response with the product ID and statuses</returns>
    public virtual async Task<TikTokShopResponse<CreateProductData>> CreateProductAsync(TikTokShopAccount account, CreateProductRequest request)
    {
        return await SendAsync<CreateProductData>(account, HttpMethod.Post, TikTokShopDefaults.ProductsPath, body: request, timeout: TimeSpan.FromSeconds(120));
    }

    /// <summary>Sends an update by product ID.</summary>
    /// <param name="account">Account</param>
    /// <param name="productId">Existing TikTok Shop product ID</param>
    /// <param name="request">Partial request</param>
    /// <returns>Response with the product ID and statuses</returns>
    public virtual async Task<TikTokShopResponse<CreateProductData>> EditProductAsync(TikTokShopAccount account, string productId, EditProductRequest request)
    {
        return await SendAsync<CreateProductData>(account, HttpMethod.Put,
            TikTokShopDefaults.EditProductPath + "/" + Uri.EscapeDataString(productId), body: request, timeout: TimeSpan.FromSeconds(120));
    }

    /// <summary>Gets the detail of a product by its TikTok Shop ID.</summary>
    /// <param name="account">Account</param>
    /// <param name="productId">TikTok Shop product ID</param>
    /// <returns>Response with the product statuses</returns>
    public virtual async Task<TikTokShopResponse<ProductDetail>> GetProductAsync(TikTokShopAccount account, string productId)
    {
        return await SendAsync<ProductDetail>(account, HttpMethod.Get, TikTokShopDefaults.ProductsPath + "/" + Uri.EscapeDataString(productId));
    }

    /// <summary>
    /// Gets a page of shop products. Pass next_page_token as empty for the first page; the response brings the next one.
    /// </summary>
    /// <param name="account">Account</param>
    /// <param name="request">Filter; empty to list all</param>
    /// <param name="pageToken">Next page token or empty for the first page</param>
    /// <returns>Response with the products of the page and the next page token</returns>
    public virtual async Task<TikTokShopResponse<SearchProductsData>> SearchProductsAsync(TikTokShopAccount account, SearchProductsRequest request, string pageToken)
    {
        var query = new Dictionary<string, string>
        {
            [TikTokShopDefaults.PageSizeParameter] = TikTokShopDefaults.ProductSearchPageSize.ToString(CultureInfo.InvariantCulture),
            [TikTokShopDefaults.NextPageTokenParameter] = string.IsNullOrEmpty(pageToken) ? null : pageToken
        };

        return await SendAsync<SearchProductsData>(account, HttpMethod.Post, TikTokShopDefaults.SearchProductsPath, query, request);
    }

    /// <summary>
    /// Activates products in bulk by their TikTok Shop IDs. The response has per-product errors; the call can return
    /// HTTP 200 with the batch partially processed.
    /// </summary>
    /// <param name="account">Account</param>
    /// <param name="productIds">TikTok Shop IDs of the products to activate (batch)</param>
    /// <returns>Response with the per-product errors</returns>
    public virtual async Task<TikTokShopResponse<BatchErrorsData>> ActivateProductsAsync(TikTokShopAccount account, IList<string> productIds)
    {
        return await SendAsync<BatchErrorsData>(account, HttpMethod.Post, TikTokShopDefaults.ProductsPath + "/activate",
            body: new ProductIdsRequest { ProductIds = productIds.Take(TikTokShopDefaults.MaxBatchIds).ToList() });
    }

    /// <summary>
    /// Deactivates products in bulk by their TikTok Shop IDs.
    /// The response has per-product errors; the call can return HTTP 200 with the batch partially processed.
    /// </summary>
    /// <param name="account">Account</param>
    /// <param name="productIds">TikTok Shop IDs of the products to deactivate (batch)</param>
    /// <returns>Response with the per-product errors</returns>
    public virtual async Task<TikTokShopResponse<BatchErrorsData>> DeactivateProductsAsync(TikTokShopAccount account, IList<string> productIds)
    {
        return await SendAsync<BatchErrorsData>(account, HttpMethod.Post, TikTokShopDefaults.ProductsPath + "/deactivate",
            body: new ProductIdsRequest { ProductIds = productIds.Take(TikTokShopDefaults.MaxBatchIds).ToList() });
    }

    /// <summary>Updates the price of a product's SKU.</summary>
    /// <param name="account">Account</param>
    /// <param name="productId">TikTok Shop product ID</param>
    /// <param name="request">SKU price</param>
    /// <returns>Response</returns>
    public virtual async Task<TikTokShopResponse<EmptyData>> UpdatePricesAsync(TikTokShopAccount account, string productId, UpdatePriceRequest request)
    {
        return await SendAsync<EmptyData>(account, HttpMethod.Post, TikTokShopDefaults.ProductsPath + "/" + Uri.EscapeDataString(productId) + "/prices/update", body: request);
    }

    /// <summary>Updates the inventory of a product's SKU in batch: result has per-SKU errors.</summary>
    /// <param name="account">Account</param>
    /// <param name="productId">TikTok Shop product ID</param>
    /// <param name="request">SKU inventory</param>
    /// <returns>Response with the per-SKU errors</returns>
    public virtual async Task<TikTokShopResponse<BatchErrorsData>> UpdateInventoryAsync(TikTokShopAccount account, string productId, UpdateInventoryRequest request)
    {
        return await SendAsync<BatchErrorsData>(account, HttpMethod.Post, TikTokShopDefaults.ProductsPath + "/" + Uri.EscapeDataString(productId) + "/inventory/update", body: request);
    }

    /// <summary>Gets the account warehouses with their IDs for the product inventory.</summary>
    /// <param name="account">Account</param>
    /// <returns>Warehouses</returns>
    public virtual async Task<TikTokShopResponse<WarehousesData>> GetWarehousesAsync(TikTokShopAccount account)
    {
        return await SendAsync<WarehousesData>(account, HttpMethod.Get, TikTokShopDefaults.WarehousesPath, timeout: TimeSpan.FromSeconds(30));
    }

    /// <summary>Gets the shipping carriers of the shop Delivery Option.</summary>
    /// <param name="account">Account</param>
    /// <param name="deliveryOptionId">Delivery Option ID</param>
    /// <returns>Available carriers</returns>
    public virtual async Task<TikTokShopResponse<ShippingProvidersData>> GetShippingProvidersAsync(TikTokShopAccount account, string deliveryOptionId)
    {
        return await SendAsync<ShippingProvidersData>(account, HttpMethod.Get, TikTokShopDefaults.DeliveryOptionsPath + "/" +
            Uri.EscapeDataString(deliveryOptionId) + "/shipping_providers");
    }

    /// <summary>
    /// Searches sales orders, sorted by creation time descending. Pass the token as empty for the
    /// first page; the response brings the next one.
    /// </summary>
    /// <param name="account">Account</param>
    /// <param name="request">Status and creation period filter</param>
    /// <param name="pageToken">Next page token or empty for the first page</param>
    /// <returns>Response with order IDs and the next page token</returns>
    public virtual async Task<TikTokShopResponse<SearchOrdersData>> SearchOrdersAsync(TikTokShopAccount account, SearchOrdersRequest request, string pageToken)
    {
        var query = new Dictionary<string, string>
        {
            [TikTokShopDefaults.OrdersPageSizeParameter] = TikTokShopDefaults.OrdersPageSize.ToString(CultureInfo.InvariantCulture),
            [TikTokShopDefaults.SortFieldParameter] = TikTokShopDefaults.CreateTime,
            [TikTokShopDefaults.SortOrderParameter] = TikTokShopDefaults.Descending,
            [TikTokShopDefaults.NextPageTokenParameter] = string.IsNullOrEmpty(pageToken) ? null : pageToken
        };

        return await SendAsync<SearchOrdersData>(account, HttpMethod.Post, TikTokShopDefaults.SearchOrdersPath, query, request);
    }

    /// <summary>
    /// Gets the detail of sales orders by ID, separated by comma.
    /// </summary>
    /// <param name="account">Account</param>
    /// <param name="orderIds">Order IDs (up to TikTokShopDefaults.MaxOrderIdsPerDetailCall per call)</param>
    /// <returns>Response with the orders</returns>
    public virtual async Task<TikTokShopResponse<OrdersData>> GetOrdersAsync(TikTokShopAccount account, IList<string> orderIds)
    {
        var query = new Dictionary<string, string>
        {
            [TikTokShopDefaults.OrderIdsParameter] = string.Join(",", orderIds.Take(TikTokShopDefaults.MaxOrderIdsPerDetailCall))
        };

        return await SendAsync<OrdersData>(account, HttpMethod.Get, TikTokShopDefaults.OrderDetailPath, query);
    }

    /// <summary>Marks sales order packages as shipped so TikTok Shop and the customer receive the tracking.</summary>
    /// <param name="account">Account</param>
    /// <param name="orderId">Order ID</param>
    /// <param name="request">Packages to mark as shipped</param>
    /// <returns>Response with the shipped package and its warning</returns>
    public virtual async Task<TikTokShopResponse<MarkPackageAsShippedData>> MarkPackageAsShippedAsync(TikTokShopAccount account, string orderId, MarkPackageAsShippedRequest request)
    {
        return await SendAsync<MarkPackageAsShippedData>(account, HttpMethod.Post,
            TikTokShopDefaults.FulfillmentPath + "/" + Uri.EscapeDataString(orderId) + "/ship", body: request);
    }

    /// <summary>Marks a package as handed over to the logistics provider.</summary>
    /// <param name="account">Account</param>
    /// <param name="packageId">Package ID</param>
    /// <param name="request">Logistics tracking information</param>
    /// <returns>Response</returns>
    public virtual async Task<TikTokShopResponse<EmptyData>> ShipPackageAsync(TikTokShopAccount account, string packageId, ShipPackageRequest request)
    {
        return await SendAsync<EmptyData>(account, HttpMethod.Post,
            TikTokShopDefaults.FulfillmentPath + "/packages/" + Uri.EscapeDataString(packageId) + "/ship", body: request);
    }

    /// <summary>Gets the detail of a package.</summary>
    /// <param name="account">Account</param>
    /// <param name="packageId">Package ID</param>
    /// <returns>Package detail</returns>
    public virtual async Task<TikTokShopResponse<PackageDetailData>> GetPackageDetailAsync(TikTokShopAccount account, string packageId)
    {
        return await SendAsync<PackageDetailData>(account, HttpMethod.Get,
            TikTokShopDefaults.FulfillmentPath + "/package_detail/" + Uri.EscapeDataString(packageId));
    }

    /// <summary>Cancels a sales order in TikTok Shop.</summary>
    /// <param name="account">Account</param>
    /// <param name="request">Order, cancellation reason and optional packages</param>
    /// <returns>Response with the cancellation ID</returns>
    public virtual async Task<TikTokShopResponse<CancelOrderData>> CancelOrderAsync(TikTokShopAccount account, CancelOrderRequest request)
    {
        return await SendAsync<CancelOrderData>(account, HttpMethod.Post, TikTokShopDefaults.CancellationsPath, body: request);
    }

    /// <summary>
    /// Searches seller-initiated cancellations, sorted by creation time descending.
    /// </summary>
    /// <param name="account">Account</param>
    /// <param name="request">Cancellation window and statuses</param>
    /// <returns>Cancellations in the window</returns>
    public virtual async Task<TikTokShopResponse<SearchCancellationsData>> SearchCancellationsAsync(TikTokShopAccount account, SearchCancellationsRequest request)
    {
        var query = new Dictionary<string, string>
        {
            [TikTokShopDefaults.SortFieldParameter] = TikTokShopDefaults.CreateTime,
            [TikTokShopDefaults.SortOrderParameter] = TikTokShopDefaults.Descending,
            [TikTokShopDefaults.CancellationRoleParameter] = TikTokShopDefaults.Seller
        };

        return await SendAsync<SearchCancellationsData>(account, HttpMethod.Post, TikTokShopDefaults.SearchCancellationsPath, query, request);
    }

    /// <summary>Approves a cancellation initiated by the buyer. The body is empty; the ID is sent in the path with a unique key in the query.</summary>
    /// <param name="account">Account</param>
    /// <param name="cancelId">Cancellation ID</param>
    /// <returns>Response</returns>
    public virtual async Task<TikTokShopResponse<EmptyData>> ApproveCancellationAsync(TikTokShopAccount account, string cancelId)
    {
        var query = new Dictionary<string, string>
        {
            ["idempotency_key"] = Guid.NewGuid().ToString("N")
        };

        return await SendAsync<EmptyData>(account, HttpMethod.Post,
            TikTokShopDefaults.ApproveCancellationPath + "/" + Uri.EscapeDataString(cancelId) + "/approve", query, body: new { });
    }

    /// <summary>
    /// Checks whether a sales order's cancellation is eligible through the Aftersale API.
    /// </summary>
    /// <param name="account">Account</param>
    /// <param name="orderId">Order ID</param>
    /// <returns>Response</returns>
    public virtual async Task<TikTokShopResponse<AftersaleEligibilityData>> GetAftersaleEligibilityAsync(TikTokShopAccount account, string orderId)
    {
        var query = new Dictionary<string, string>
        {
            ["initiate_aftersale_user"] = TikTokShopDefaults.Seller,
            [TikTokShopDefaults.AftersaleTypeParameter] = TikTokShopDefaults.CancelRequestType
        };

        return await SendAsync<AftersaleEligibilityData>(account, HttpMethod.Get, TikTokShopDefaults.AftersaleOrdersPath + "/" + Uri.EscapeDataString(orderId) + "/aftersale_eligibility", query);
    }

    #endregion
}
