using System;

namespace SerialObbelix
{
    /// <summary>
    /// Пользовательский атрибут соединения.
    /// </summary>
    class AttributesConnect : Attribute
    {
      
    }
}
