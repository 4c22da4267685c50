/*
 * Supplies a display name read from a resource table by key on each read of DisplayName, in the
 * current UI culture. A null, empty or whitespace result becomes the key in double brackets, so a
 * missing translation is visible.
 */
using System;
using System.Resources;
using System.Text;

namespace LocalizedObbelix
{
    /// <summary>
    /// Класс для реализации функции локализации строковых ресурсов
    /// в свойстве DisplayName для конкретного ресурса
    /// </summary>
    public class LocalizedDisplayNameAttribute : System.ComponentModel.DisplayNameAttribute
    {
        private readonly ResourceManager _resourceManager;
        private readonly string _resourceKey;

        public LocalizedDisplayNameAttribute(string resourceKey, Type resourceType)
        {
            // The base class is built without a name, so its stored name stays empty and this
            // override supplies the text.
            _resourceManager = new ResourceManager(resourceType);
            _resourceKey = resourceKey;
        }

        public override string DisplayName
        {
            get
            {
                string displayName = _resourceManager.GetString(_resourceKey);

                return string.IsNullOrWhiteSpace(displayName)
                    ? string.Format("[[{0}]]", _resourceKey)
                    : displayName;
            }
        }
    }
}
