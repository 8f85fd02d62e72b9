// Stand-in for nopCommerce's enum-to-select-list helper (Nop.Services, where the plug-in imports it from).
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace Nop.Services
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// The enum's values as a select list: value = the number, text = the localized name (ILocalizationService.GetLocalizedEnumAsync)
        /// or the plain name; the current value selected when asked; the excluded values left out.
        /// </summary>
        public static async Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true,
            int[] valuesToExclude = null, bool useLocalization = true) where TEnum : struct, Enum
        {
            var localizationService = useLocalization ? EngineContext.Current.Resolve<ILocalizationService>() : null;
            var items = new List<SelectListItem>();
            foreach (var value in Enum.GetValues<TEnum>().Distinct())
            {
                var number = Convert.ToInt32(value);
                if (valuesToExclude?.Contains(number) == true)
                    continue;

                var text = localizationService != null ? await localizationService.GetLocalizedEnumAsync(value) : value.ToString();
                items.Add(new SelectListItem(text, number.ToString()));
            }

            return new SelectList(items, nameof(SelectListItem.Value), nameof(SelectListItem.Text),
                markCurrentAsSelected ? Convert.ToInt32(enumObj).ToString() : null);
        }
    }
}
