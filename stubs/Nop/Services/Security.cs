// Stand-in for nopCommerce's security (Nop.Core.Domain.Security, Nop.Services.Security): salts, password hashes,
// AES encryption with the store's key, and permissions. Sign-in is not rebuilt: the administrator is granted everything.
using System.Security.Cryptography;
using System.Text;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Security;

namespace Nop.Core.Domain.Security
{
    public class SecuritySettings : ISettings
    {
        /// <summary>Key of EncryptText when the caller passes none.</summary>
        public string EncryptionKey { get; set; }
    }
}

namespace Nop.Services.Security
{
    public interface IEncryptionService
    {
        string CreateSaltKey(int size);
        string CreatePasswordHash(string password, string saltkey, string passwordFormat);
        string EncryptText(string plainText, string encryptionPrivateKey = "");
    }

    public class EncryptionService : IEncryptionService
    {
        private readonly SecuritySettings _securitySettings;

        public EncryptionService(SecuritySettings securitySettings)
        {
            _securitySettings = securitySettings;
        }

        /// <summary>Base64 of random bytes.</summary>
        public string CreateSaltKey(int size) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(size));

        /// <summary>Upper-case hex of hash(password + salt) with the named algorithm (SHA1, SHA256, SHA384, SHA512, MD5).</summary>
        public string CreatePasswordHash(string password, string saltkey, string passwordFormat)
        {
            var data = Encoding.UTF8.GetBytes(string.Concat(password, saltkey));
            var hash = (passwordFormat ?? string.Empty).Trim().ToUpperInvariant() switch
            {
                "SHA1" => SHA1.HashData(data),
                "SHA256" => SHA256.HashData(data),
                "SHA384" => SHA384.HashData(data),
                "SHA512" => SHA512.HashData(data),
                "MD5" => MD5.HashData(data),
                _ => throw new ArgumentException($"Unrecognized hash name '{passwordFormat}'", nameof(passwordFormat))
            };
            return Convert.ToHexString(hash);
        }

        private byte[] Key(string encryptionPrivateKey)
        {
            var key = string.IsNullOrEmpty(encryptionPrivateKey) ? _securitySettings.EncryptionKey : encryptionPrivateKey;
            if (string.IsNullOrEmpty(key))
                throw new NopException("The encryption key is not set (SecuritySettings.EncryptionKey)");
            return SHA256.HashData(Encoding.UTF8.GetBytes(key));
        }

        /// <summary>AES-CBC with a SHA-256 of the key; Base64 of IV + cipher text.</summary>
        public string EncryptText(string plainText, string encryptionPrivateKey = "")
        {
            if (string.IsNullOrEmpty(plainText))
                return plainText;

            using var aes = Aes.Create();
            aes.Key = Key(encryptionPrivateKey);
            var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV);
            return Convert.ToBase64String([.. aes.IV, .. cipher]);
        }
    }

    /// <summary>Names of the store's built-in permissions.</summary>
    public static class StandardPermission
    {
        public static class Configuration
        {
            public const string MANAGE_PLUGINS = "Configuration.ManagePlugins";
        }
    }

    public interface IPermissionService
    {
        Task<bool> AuthorizeAsync(string permissionSystemName);
    }

    /// <summary>Grants every permission to the current customer, who is always the active administrator.</summary>
    public class PermissionService : IPermissionService
    {
        private readonly IWorkContext _workContext;

        public PermissionService(IWorkContext workContext)
        {
            _workContext = workContext;
        }

        public async Task<bool> AuthorizeAsync(string permissionSystemName)
            => !string.IsNullOrEmpty(permissionSystemName) && await _workContext.GetCurrentCustomerAsync() is { Active: true, Deleted: false };
    }
}
