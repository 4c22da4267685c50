/*
 * Supplies a category name read from a resource table by key. If the lookup gives nothing, it
 * falls back to the key in double brackets, so an untranslated category still shows.
 */
using System;
using System.Resources;
using System.Text;

namespace LocalizedObbelix
{
    /// <summary>
    /// Класс для реализации функции локаезации строковых ресурсов
    /// в свойстве Category для конкретного ресурса
    /// </summary>
    public class LocalizedCategoryAttribute : System.ComponentModel.CategoryAttribute
    {
        private readonly ResourceManager _resourceManager;
        private readonly string _resourceKey;

        public LocalizedCategoryAttribute(string resourceKey, Type resourceType)
        {
            // ResourceManager(Type) locates the resources from the assembly and full name of the
            // given type.
            _resourceManager = new ResourceManager(resourceType);
            _resourceKey = resourceKey;
        }

        protected override string GetLocalizedString(string value)
        {
            // The value passed in is ignored. The key alone selects the text, in the current UI
            // culture.
            string category = _resourceManager.GetString(_resourceKey);

            return string.IsNullOrWhiteSpace(category)
                ? string.Format("[[{0}]]", _resourceKey)
                : category;
        }
    }
}
