/*
 * Supplies a description read from a resource table by key, looked up again on every read of
 * Description, so it follows the current UI culture. A null, empty or whitespace result is
 * replaced by the key in double brackets.
 */
using System;
using System.Resources;
using System.Text;

namespace LocalizedObbelix
{
    /// <summary>
    /// Класс для реализации функции локализации строковых ресурсов
    /// в свойстве Description для конкретного ресурса
    /// </summary>
    public class LocalizedDescriptionAttribute : System.ComponentModel.DescriptionAttribute
    {
        private readonly ResourceManager _resourceManager;
        private readonly string _resourceKey;

        public LocalizedDescriptionAttribute(string resourceKey, Type resourceType)
        {
            _resourceManager = new ResourceManager(resourceType);
            _resourceKey = resourceKey;
        }

        public override string Description
        {
            get
            {
                string displayName = _resourceManager.GetString(_resourceKey);

                // For example, a key "Speed" with no text yields "[[Speed]]" instead of a blank
                // description.
                return string.IsNullOrWhiteSpace(displayName)
                    ? string.Format("[[{0}]]", _resourceKey)
                    : displayName;
            }
        }
    }
}
