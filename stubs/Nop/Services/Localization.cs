// Stand-in for nopCommerce's localization (languages, locale resources in a table, localized properties).
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using Nop.Core;
using Nop.Core.Domain.Localization;
using Nop.Data;

namespace Nop.Core.Domain.Localization
{
    /// <summary>An entity whose properties can be translated.</summary>
    public interface ILocalizedEntity { }

    public class Language : BaseEntity
    {
        public string Name { get; set; }
        public string LanguageCulture { get; set; }
        public string UniqueSeoCode { get; set; }
        public bool Published { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class LocaleStringResource : BaseEntity
    {
        public int LanguageId { get; set; }
        public string ResourceName { get; set; }
        public string ResourceValue { get; set; }
    }

    public class LocalizedProperty : BaseEntity
    {
        public int EntityId { get; set; }
        public int LanguageId { get; set; }
        public string LocaleKeyGroup { get; set; }
        public string LocaleKey { get; set; }
        public string LocaleValue { get; set; }
    }
}

namespace Nop.Services.Localization
{
    public interface ILanguageService
    {
        Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0);
    }

    public class LanguageService : ILanguageService
    {
        private readonly IRepository<Language> _languageRepository;

        public LanguageService(IRepository<Language> languageRepository)
        {
            _languageRepository = languageRepository;
        }

        /// <summary>
        /// storeId is ignored here, while nopCommerce keeps only the languages mapped to that store
        /// when storeId is above 0.
        /// </summary>
        public async Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0)
            => await _languageRepository.Table.Where(l => showHidden || l.Published).OrderBy(l => l.DisplayOrder).ThenBy(l => l.Id).ToListAsync();
    }

    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
        Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector,
            int? languageId = null, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true)
            where TEntity : BaseEntity, ILocalizedEntity;
        Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct;
        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);
        Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null);
    }

    /// <summary>Resources of the first published language; a missing key answers the key itself.</summary>
    public class LocalizationService : ILocalizationService
    {
        private readonly ILanguageService _languageService;
        private readonly IRepository<LocaleStringResource> _resourceRepository;
        private readonly IRepository<LocalizedProperty> _localizedPropertyRepository;

        public LocalizationService(ILanguageService languageService, IRepository<LocaleStringResource> resourceRepository,
            IRepository<LocalizedProperty> localizedPropertyRepository)
        {
            _languageService = languageService;
            _resourceRepository = resourceRepository;
            _localizedPropertyRepository = localizedPropertyRepository;
        }

        /// <summary>
        /// With no languageId this stub takes the first published language by display order, or 0
        /// when none is published, while nopCommerce uses the current customer's working language.
        /// </summary>
        private async Task<int> GetLanguageIdAsync(int? languageId)
            => languageId ?? (await _languageService.GetAllLanguagesAsync()).FirstOrDefault()?.Id ?? 0;

        private async Task<string> FindResourceAsync(string resourceKey, int? languageId = null)
        {
            var id = await GetLanguageIdAsync(languageId);
            var key = resourceKey?.Trim().ToLowerInvariant();
            return (await _resourceRepository.Table.FirstOrDefaultAsync(r => r.LanguageId == id && r.ResourceName == key))?.ResourceValue;
        }

        public async Task<string> GetResourceAsync(string resourceKey)
            => await FindResourceAsync(resourceKey) ?? resourceKey;

        /// <summary>
        /// ensureTwoPublishedLanguages is ignored here, so the stored translation is always looked
        /// up, while nopCommerce returns the entity's own value when fewer than two languages are
        /// published.
        /// </summary>
        public async Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector,
            int? languageId = null, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true)
            where TEntity : BaseEntity, ILocalizedEntity
        {
            var property = (PropertyInfo)((MemberExpression)keySelector.Body).Member;
            var id = await GetLanguageIdAsync(languageId);
            var group = typeof(TEntity).Name;
            var value = (await _localizedPropertyRepository.Table.FirstOrDefaultAsync(p =>
                p.EntityId == entity.Id && p.LanguageId == id && p.LocaleKeyGroup == group && p.LocaleKey == property.Name))?.LocaleValue;

            if (!string.IsNullOrEmpty(value))
                return (TPropType)Convert.ChangeType(value, typeof(TPropType));

            return returnDefaultValue ? keySelector.Compile()(entity) : default;
        }

        /// <summary>
        /// This stub does not check that TEnum is an enum, while nopCommerce throws
        /// ArgumentException for any other type.
        /// </summary>
        public async Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct
        {
            var resource = await FindResourceAsync($"Enums.{typeof(TEnum)}.{enumValue}", languageId);
            return !string.IsNullOrEmpty(resource) ? resource : Regex.Replace(enumValue.ToString()!, "(\\B[A-Z])", " $1");
        }

        public async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
        {
            foreach (var language in (await _languageService.GetAllLanguagesAsync(true)).Where(l => languageId == null || l.Id == languageId))
            {
                foreach (var (name, value) in resources)
                {
                    var key = name.Trim().ToLowerInvariant();
                    var resource = await _resourceRepository.Table.FirstOrDefaultAsync(r => r.LanguageId == language.Id && r.ResourceName == key);
                    if (resource == null)
                        await _resourceRepository.InsertAsync(new LocaleStringResource { LanguageId = language.Id, ResourceName = key, ResourceValue = value });
                    else
                    {
                        resource.ResourceValue = value;
                        await _resourceRepository.UpdateAsync(resource);
                    }
                }
            }
        }

        public async Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null)
        {
            var prefix = resourceNamePrefix.Trim().ToLowerInvariant();
            await _resourceRepository.DeleteAsync(r => r.ResourceName.StartsWith(prefix) && (languageId == null || r.LanguageId == languageId));
        }
    }
}
