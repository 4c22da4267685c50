using LocalizedObbelix;

namespace SerialObbelix
{
    /// <summary>
    /// Категории "подключаемых" элементов, используются редакторами подключения в элементах отладки.
    /// </summary>
    public class CategoryConfigNames
    {
    }
}
