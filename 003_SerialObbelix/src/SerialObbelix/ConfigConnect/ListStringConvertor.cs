using System;
using System.Linq;
using System.Collections;
using System.Reflection;
using System.ComponentModel;

namespace SerialObbelix.ConfigConnect
{
    /// <summary>
    /// Локализация перечислений свойств компонент.
    /// </summary>
    public class ListStringConvertor : TypeConverter
    {
        /// <summary>
        /// Таблица {Строка, Значение_Перечисления}.
        /// </summary>
        protected Hashtable ht = new Hashtable();

        /// <summary>
        /// Обратный конструктор не только инициализирущий, но и строящий таблицу локализации.
        /// </summary>
        /// <param name="DisplayNames">Список имён, полученных из описания.</param>
        /// <param name="values">Список значений перечисления.</param>
        public ListStringConvertor(string[] DisplayNames, object[] values)
        {
            CreateHashTable(DisplayNames, values);

        }

        /// <summary>
        /// Конструктор, использующий готовую таблицу локализации.
        /// </summary>
        /// <param name="htin">Таблица {Строка, Значение_Перечисления}; если не задана, остаётся пустая.</param>
        public ListStringConvertor(Hashtable htin)
        {
            if (htin != null)
                ht = htin;
        }

        /// <summary>
        /// Создание таблица локализованных значений перечислений в соответствии с их описанием.
        /// </summary>
        /// <param name="DisplayNames">Список имён, полученных из описания.</param>
        /// <param name="values">Список значений перечисления.</param>
        private void CreateHashTable(string[] DisplayNames, object[] values)
        {
            // Names and values are paired by index. A repeated name gets "_" plus the first free
            // number; for example, two values both described as "Auto" are stored as "Auto" and
            // "Auto_0".
            ht.Clear();
            for (int f = 0; f < DisplayNames.Length; f++)
            {
                try
                {
                    ht.Add(DisplayNames[f], values[f]);
                }
                catch
                {// имена генерации
                    for (int s = 0; s < DisplayNames.Length; s++)
                    {
                        try 
                        {
                            ht.Add(DisplayNames[f] + "_" + s, values[f]);
                            break;
                        }
                        catch
                        {

                        }
                    }
                }
            }

        }

        /// <summary>
        /// Конструктор строит словарь значений локализованных из перечислений.
        /// </summary>
        /// <param name="enType">Тип перечисления.</param>
        public ListStringConvertor(Type enType)
        {
            ArrayList values_ = new ArrayList(Enum.GetValues(enType));
            string[] dispName = new string[values_.Count];
            for (int i = 0; i < values_.Count; i++)
            {
                // The Description text is used when present; otherwise the member name is shown.
                var attr = ListStringConvertor.GetAttributeIsEnum(enType, values_[i], typeof(DescriptionAttribute))
                    as DescriptionAttribute;
                if (attr != null)
                    dispName[i] = attr.Description;
                else
                    dispName[i] = Enum.GetName(enType, values_[i]);
            }
            CreateHashTable(dispName, values_.ToArray(typeof(object)) as object[]);
        }

        /// <summary>
        /// Получение атрибута работающей с перечислениями.
        /// </summary>
        /// <param name="entype">Тип перечисления.</param>
        /// <param name="elenum">Элемент перечисления.</param>
        /// <param name="typeatr">Тип атрибута.</param>
        public static System.Attribute GetAttributeIsEnum(Type entype,object elenum,Type typeatr)
        {
            try
            {
                // A value without a named member makes GetName return null and GetField throw,
                // which ends in a null result.
                string fieldName = System.Enum.GetName(entype,elenum);
                FieldInfo field = entype.GetField(fieldName);
                var attribute = System.Attribute.GetCustomAttribute(field, typeatr);
                return attribute;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Переопределённый метод, обязуется быть положительным.
        /// </summary>
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {

            // Exclusive values make the grid offer only the drop-down entries, with no free text.
            return true;
        }

        /// <summary>
        /// Проверка корректности значения, переопределённый метод.
        /// </summary>
        public override bool IsValid(ITypeDescriptorContext context, object value)
        {
            return true;
        }

        /// <summary>
        /// Переопределённый метод, обязуется быть положительным.
        /// </summary>
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        /// <summary>
        /// Переопределённый метод, возвращает коллекцию значений перечисления из таблицы.
        /// </summary>
        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            // Values come in Hashtable order, not enum order.
            return new StandardValuesCollection(ht.Values);
        }

        /// <summary>
        /// Переопределённый метод, возвращает истину.
        /// </summary>
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            return true;
        }

        /// <summary>
        /// Переопределённый метод, возвращает локализованное имя перечисления переводя из обычного состояния.
        /// </summary>
        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture,
           object value, Type destinationType)
        {

            // This relies on Hashtable enumerating Keys and Values in matching order, so an index
            // found among the values locates its name. A value not in the table converts to "",
            // whatever the destination type.
            ArrayList nofv = new ArrayList(ht.Values);
            int ind=nofv.IndexOf(value);
            if (ind >= 0)
            {
                var key = new ArrayList(ht.Keys)[ind] as string;
                return key;
            }
            return "";
        }

        /// <summary>
        /// Переопределённый метод, возвращает истину.
        /// </summary>
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return true;
        }

        /// <summary>
        /// Переопределённый метод,возвращает обычное значение перечисления из локализованного значения.
        /// </summary>
        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            // Text that is not in the table converts to null.
            return ht[value];
        }
    }
}
