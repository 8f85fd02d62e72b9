// Stands in for the TikTok Shop Open API: host, seller authorization, token calls, request reading,
// signature check and the dispatch of signed calls (their paths are "/" plus a suffix, told apart by
// method, suffix, query keys and body).
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TikTokShopApi;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
var settings = builder.Configuration.GetSection("TikTokShop");
var state = ShopState.Load(Path.Combine(AppContext.BaseDirectory, "seed.json"), settings);
var app = builder.Build();
var log = app.Logger;

// Seller authorization page: redirects to the configured callback with a one-time code and the same state
app.MapGet("/open/authorize", (HttpContext context) =>
{
    // This stub issues the code and redirects at once, with no seller sign-in or consent step,
    // unlike the real authorization page, where the seller logs in and approves the app before
    // being sent back.
    var query = context.Request.Query;
    string code;
    lock (state)
        code = state.IssueAuthCode(query["service_id"]);
    if (code == null)
        return Results.Content(Envelope(new ApiResult(Codes.InvalidCredentials, "Unknown service_id.")).ToString(Formatting.None), "application/json", statusCode: 400);

    // With no CallbackUrl configured, this stub falls back to a fixed local callback, whereas the
    // real service redirects to the redirect URL registered for the app.
    var callback = settings["CallbackUrl"] ?? "http://127.0.0.1:5000/marketplace/tiktok/callback";
    var target = callback + (callback.Contains('?') ? "&" : "?") + "code=" + Uri.EscapeDataString(code);
    if (query.ContainsKey("state"))
        target += "&state=" + Uri.EscapeDataString(query["state"].ToString());
    log.LogInformation("GET /open/authorize -> 302 {Target}", target);
    return Results.Redirect(target);
});

app.MapGet("/api/v2/token/get", (HttpContext context) => TokenAsync(context, false));
app.MapGet("/api/v2/token/refresh", (HttpContext context) => TokenAsync(context, true));

// Uploaded pictures, at the URL the upload call answered
app.MapGet("/images/{uri}", (string uri) =>
{
    lock (state)
        return state.Images.TryGetValue(uri, out var image) ? Results.Bytes(image.Bytes, image.ContentType) : Results.NotFound();
});

// Every signed call
app.MapFallback("{**path}", async (HttpContext context) =>
{
    var request = await ApiRequest.ReadAsync(context);
    if (request.Method == "GET" && request.Query.ContainsKey("grant_type") && request.Query.ContainsKey("app_secret"))
    {
        await TokenAsync(context, request.Query["grant_type"] == "refresh_token");
        return;
    }

    ApiResult result;
    lock (state)
        result = state.Handle(request);
    log.LogInformation("{Method} {Path} -> {Call}: {Code} {Message}", request.Method, request.RawPath, request.Call ?? "?", result.Code, result.Message);
    await WriteAsync(context, result);
});

app.Run();

async Task TokenAsync(HttpContext context, bool refresh)
{
    var query = context.Request.Query.ToDictionary(item => item.Key, item => item.Value.ToString(), StringComparer.Ordinal);
    ApiResult result;
    lock (state)
        result = state.Token(query, refresh);
    log.LogInformation("GET {Path} -> {Call}: {Code} {Message}", context.Request.Path, refresh ? "RefreshToken" : "GetToken", result.Code, result.Message);
    await WriteAsync(context, result);
}

static JObject Envelope(ApiResult result) => new()
{
    ["code"] = result.Code,
    ["message"] = result.Message ?? "Success",
    ["request_id"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)),
    ["data"] = result.Data == null ? null : Json.From(result.Data)
};

static async Task WriteAsync(HttpContext context, ApiResult result)
{
    context.Response.StatusCode = result.Status;
    context.Response.ContentType = "application/json; charset=utf-8";
    await context.Response.WriteAsync(Envelope(result).ToString(Formatting.None));
}

namespace TikTokShopApi
{
    /// <summary>Answer of one call: business code, message, data and HTTP status.</summary>
    public record ApiResult(int Code, string Message, object Data = null, int Status = 200);

    /// <summary>A signed call as received: raw path, decoded query, raw body and, for multipart, the file part.</summary>
    public class ApiRequest
    {
        public string Method, RawPath, AccessToken, BaseUrl, FileName, FileType, UseCase, Call;
        public string[] Segments;
        public Dictionary<string, string> Query;
        public byte[] Body = [], FileBytes;
        public bool IsMultipart, JsonInvalid;
        public JObject Json = new();

        public static async Task<ApiRequest> ReadAsync(HttpContext context)
        {
            var http = context.Request;
            var rawTarget = context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpRequestFeature>()?.RawTarget;
            if (string.IsNullOrEmpty(rawTarget) || !rawTarget.StartsWith('/'))
                rawTarget = Uri.TryCreate(rawTarget, UriKind.Absolute, out var absolute) ? absolute.PathAndQuery : http.Path.Value;
            var rawPath = rawTarget.Split('?')[0];
            var request = new ApiRequest
            {
                Method = http.Method.ToUpperInvariant(),
                RawPath = rawPath,
                Segments = rawPath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray(),
                Query = http.Query.ToDictionary(item => item.Key, item => item.Value.ToString(), StringComparer.Ordinal),
                AccessToken = http.Headers["x-tts-access-token"].ToString(),
                BaseUrl = $"{http.Scheme}://{http.Host}",
                IsMultipart = http.ContentType?.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase) == true
            };

            if (request.IsMultipart)
            {
                var form = await http.ReadFormAsync();
                var file = form.Files["data"] ?? form.Files.FirstOrDefault();
                if (file != null)
                {
                    using var stream = new MemoryStream();
                    await file.CopyToAsync(stream);
                    (request.FileBytes, request.FileName, request.FileType) = (stream.ToArray(), file.FileName, file.ContentType);
                }
                request.UseCase = form["use_case"].ToString();
                return request;
            }

            using (var buffer = new MemoryStream())
            {
                await http.Body.CopyToAsync(buffer);
                request.Body = buffer.ToArray();
            }

            if (request.Body.Length > 0)
            {
                try
                {
                    request.Json = JToken.Parse(Encoding.UTF8.GetString(request.Body)) as JObject ?? new JObject();
                }
                catch (JsonException)
                {
                    request.JsonInvalid = true;
                }
            }

            return request;
        }

        /// <summary>First present query value among the given keys.</summary>
        public string Q(string key) => Query.GetValueOrDefault(key) is { Length: > 0 } value ? value : null;

        public bool HasQuery(params string[] keys) => keys.Any(Query.ContainsKey);
    }

    /// <summary>Recomputes the request signature the way the plug-in's signer builds it.</summary>
    public static class SignatureVerifier
    {
        public static string Compute(string secret, string path, IDictionary<string, string> query, byte[] body, bool multipart)
        {
            var text = new StringBuilder(path ?? string.Empty);
            foreach (var parameter in query.Where(item => item.Key.Length > 0 && item.Key != "sign" && item.Key != "access_token")
                .OrderBy(item => item.Key, StringComparer.Ordinal))
                text.Append(parameter.Key).Append(parameter.Value);

            var key = Encoding.UTF8.GetBytes(secret ?? string.Empty);
            var content = Encoding.UTF8.GetBytes(text.ToString()).AsEnumerable();
            if (!multipart && body?.Length > 0)
                content = content.Concat(body);

            var wrapped = key.Concat(content).Concat(key).ToArray();
            return Convert.ToHexString(HMACSHA256.HashData(key, wrapped)).ToLowerInvariant();
        }

        /// <summary>Checks the sign against the path as received; "/" is also tried as the blank path the client signs.</summary>
        public static bool Verify(string secret, ApiRequest request, string sign)
        {
            if (string.IsNullOrEmpty(sign))
                return false;

            var collapsed = "/" + request.RawPath.TrimStart('/');
            var candidates = new[] { request.RawPath, collapsed, collapsed == "/" ? string.Empty : null }.Where(path => path != null).Distinct();
            return candidates.Any(path => CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(Compute(secret, path, request.Query, request.Body, request.IsMultipart)),
                Encoding.ASCII.GetBytes(sign.ToLowerInvariant())));
        }
    }
}
