using System.Text;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Services;

/// <summary>
/// Implements the TikTok Shop Open API signature scheme.
///
/// Algorithm (HMAC-SHA256):
///   1. Drop parameters with an empty key, and the sign and access_token parameters, from the query parameters.
///   2. Sort the remaining parameters by key using ordinal comparison.
///   3. Start with the API path, then append each key and its value.
///   4. For non-multipart requests with a non-empty body, append the raw body bytes at the end.
///   5. Wrap the string with the app secret: secret + string + secret.
///   6. Sign with the app secret and encode the hex digest in lowercase.
/// </summary>
public static class TikTokShopSigner
{
    public static byte[] BuildStringToSign(string path, IEnumerable<KeyValuePair<string, string>> query, byte[] body, bool multipart)
    {
        var builder = new StringBuilder(path ?? string.Empty);
        foreach (var parameter in SortQueryParameters(query))
            builder.Append(parameter.Key).Append(parameter.Value ?? string.Empty);

        var inputBytes = Encoding.UTF8.GetBytes(builder.ToString());

        if (multipart || body == null || body.Length == 0)
            return inputBytes;

        var result = new byte[inputBytes.Length + body.Length];
        Buffer.BlockCopy(inputBytes, 0, result, 0, inputBytes.Length);
        Buffer.BlockCopy(body, 0, result, inputBytes.Length, body.Length);

        return result;
    }

    public static string Sign(string appSecret, string path, IEnumerable<KeyValuePair<string, string>> query, byte[] body, bool multipart)
    {
        var secretBytes = Encoding.UTF8.GetBytes(appSecret ?? string.Empty);
        var stringToSignBytes = BuildStringToSign(path, query, body, multipart);

        var wrappedBytes = new byte[secretBytes.Length + stringToSignBytes.Length + secretBytes.Length];
        Buffer.BlockCopy(secretBytes, 0, wrappedBytes, 0, secretBytes.Length);
        Buffer.BlockCopy(stringToSignBytes, 0, wrappedBytes, secretBytes.Length, stringToSignBytes.Length);
        Buffer.BlockCopy(secretBytes, 0, wrappedBytes, secretBytes.Length + stringToSignBytes.Length, secretBytes.Length);

        var signatureBytes = HMACSHA256.HashData(secretBytes, wrappedBytes);

        return Convert.ToHexString(signatureBytes).ToLowerInvariant();
    }

    private static IEnumerable<KeyValuePair<string, string>> SortQueryParameters(IEnumerable<KeyValuePair<string, string>> query)
    {
        return (query ?? Array.Empty<KeyValuePair<string, string>>())
            .Where(parameter => !string.IsNullOrEmpty(parameter.Key)
                && !parameter.Key.Equals(TikTokShopDefaults.SignParameter, StringComparison.Ordinal)
                && !parameter.Key.Equals("access_token", StringComparison.Ordinal))
            .OrderBy(parameter => parameter.Key, StringComparer.Ordinal);
    }
}
