/*
 * Holds serial-port settings and supplies the drop-down lists a property grid shows for them.
 * RS232Info stores port number, speed, stop bits, parity, data bits and an opto flag. Parity is
 * kept once as an EParity and exposed twice: as the enum and as a bool view. Its nested converters
 * sit on a generic chain. BaseListStringConvertor maps display strings to values,
 * SimpleListStringConvertor builds that map from a plain value list by ToString, and
 * StaticListStringConvertor fixes the list when it is constructed. ConvertorTCPInfo filters which
 * TCPInfo properties the grid sees.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.ComponentModel;
using SerialTepl;

namespace SerialObbelix
{
    /// <summary>
    /// Base converter that offers the grid a list of standard values taken from the Items
    /// dictionary, which maps display text to a value of T. Exclusive decides whether values
    /// outside that list are accepted.
    /// </summary>
    public abstract class BaseListStringConvertor<T> : TypeConverter
    {
        /// <summary>
        /// True means only listed values are valid, and unknown text converts to default(T). False
        /// means other values pass through.
        /// </summary>
        protected abstract bool Exclusive { get; }
        /// <summary>
        /// Read on every call, so derived classes may return a freshly built dictionary each time.
        /// </summary>
        protected abstract IDictionary<string, T> Items { get; }

        public sealed override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            return Exclusive;
        }
        public sealed override bool IsValid(ITypeDescriptorContext context, object value)
        {
            // Only a value whose runtime type is exactly T can be valid; a boxed int checked
            // against a long converter returns false.
            if (value.GetType() != typeof(T)) return false;
            if (Items.Values.Contains((T)value)) return true;
            // A value of the right type that is not in the list is valid only when the list is not
            // exclusive.
            return !Exclusive;
        }
        public sealed override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }
        public sealed override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            var dic = Items;
            // The drop-down order is the dictionary's enumeration order of its values, not a
            // sorted order.
            var values = new T[dic.Count];
            dic.Values.CopyTo(values, 0);
            return new StandardValuesCollection(values);
        }
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            return destinationType == typeof(string) || destinationType == typeof(object);
        }
        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            // Returns null rather than throwing for an unsupported target type, a null value or a
            // value of another type.
            if (!CanConvertTo(context, destinationType) || value == null || value.GetType() != typeof (T)) return null;
            var v = (T)value;
            // Matches by Compare returning zero, so T must be comparable; int and string both are.
            var comparer = Comparer<T>.Default;
            foreach (var item in Items)
                if (comparer.Compare(item.Value, v) == 0) return item.Key;
            // A value missing from the list still displays, as its plain ToString text; for
            // example 12345 on the speed list shows "12345".
            return value.ToString();
        }
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            // Every source type is accepted here; ConvertFrom works on the value's ToString text.
            return true;
        }
        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            // Null input yields default(T): 0 for int, null for string.
            if (value == null) return default(T);
            var dic = Items;
            var str = value.ToString();
            // Looks up the text as a key. On the speed list "19200" is found and returns 19200.
            if (!dic.ContainsKey(str)) 
            {
                // On an exclusive list unknown text yields default(T); "6" for data bits gives 0,
                // and "3" for stop bits gives null.
                if (Exclusive) return default(T);
                // On an open list the raw input is converted by Convert.ChangeType, so "12345"
                // becomes 12345, while text such as "abc" for an int throws FormatException.
                return Convert.ChangeType(value, typeof (T));
            }
            return dic[str];
        }

    }

    /// <summary>
    /// Derives the text-to-value map from a value sequence, using each value's ToString as the key.
    /// </summary>
    public abstract class SimpleListStringConvertor<T> : BaseListStringConvertor<T>
    {
        protected abstract IEnumerable<T> Values { get; }

        protected sealed override IDictionary<string, T> Items
        {
            // Rebuilt on every access, so the map always reflects the current Values. Two values
            // with the same ToString text would make ToDictionary throw ArgumentException.
            get { return Values.ToDictionary(v => v.ToString()); }
        }
    }

    /// <summary>
    /// TypeConverter для укалазанного списка значений
    /// </summary>
    /// <typeparam name="T">Тип элемента</typeparam>
    public class StaticListStringConvertor<T> : SimpleListStringConvertor<T>
    {
        private readonly bool exclusive;
        /// <summary>
        /// Holds the params array as passed, so the list keeps the caller's order.
        /// </summary>
        private readonly T[] values;

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="exclusive">Разрешені только значения из списка</param>
        /// <param name="values">Список значений</param>
        public StaticListStringConvertor(bool exclusive, params T[] values)
        {
            this.exclusive = exclusive;
            this.values = values;
        }

        protected sealed override bool Exclusive
        {
            get { return exclusive; }
        }
        protected sealed override IEnumerable<T> Values
        {
            get { return values; }
        }
    }


    /// <summary>
    /// Информация о RS232
    /// </summary>
    [Serializable]    
    public class RS232Info
    {
        #region Поля
        /// <summary>
        /// Порт
        /// </summary>
        private int _PortName;
        /// <summary>
        /// Скорость
        /// </summary>
        private int _Speed;
        /// <summary>
        /// Стоп бит
        /// </summary>
        private string _StopBit;
        /// <summary>
        /// Чётность
        /// </summary>
        private EParity _Parity2;
        /// <summary>
        /// Биты данных
        /// </summary>
        private int _DataBits = 8;
        /// <summary>
        /// Flag of OPTO-mode
        /// </summary>
        private bool _OptoMode;
        #endregion.

        #region Конструкторы

        /// <summary>
        /// Конструктор без параметров, инициализирует только битс данных
        /// </summary>        
        public RS232Info() { }

        /// <summary>
        /// Конструктор, со всеми параметрами, кроме битов данных в последовательном пакете (по умполчанию 8)
        /// </summary>        
        /// <param name="portNumber">Номер COM-порта</param>
        /// <param name="speed">Скорость</param>
        /// <param name="stopbit">Массив стоп-битов</param>
        /// <param name="parity">Четность</param>
        public RS232Info(int portNumber, int speed, string stopbit, bool parity) {
            _PortName = portNumber;
            _Speed = speed;
            _StopBit = stopbit;
            // Goes through the bool Parity property: true stores EParity.Even and false stores
            // EParity.None.
            Parity = parity;
            _DataBits = 8;
        }

        /// <summary>
        /// Конструктор, со всеми параметрами
        /// </summary>        
        /// <param name="portNumber">Номер COM-порта</param>
        /// <param name="speed">Скорость</param>
        /// <param name="stopbit">Массив стоп-битов</param>
        /// <param name="parity">Четность</param>
        /// <param name="databits">Биты данных</param>
        public RS232Info(int portNumber, int speed, string stopbit, bool parity, int databits)
            : this(portNumber, speed, stopbit, parity)
        {
            // Runs after the chained constructor has set 8, so the caller's data bits replace that
            // default.
            _DataBits = databits;
        }

        /// <summary>
        /// Конструктор, со всеми параметрами и 5 вариантами четности
        /// </summary>        
        /// <param name="portNumber">Номер COM-порта</param>
        /// <param name="speed">Скорость</param>
        /// <param name="stopbit">Массив стоп-битов</param>
        /// <param name="parity">Четность</param>
        /// <param name="databits">Биты данных</param>
        public RS232Info(int portNumber, int speed, string stopbit, EParity parity, int databits)
        {
            _PortName = portNumber;
            _Speed = speed;
            _StopBit = stopbit;
            _Parity2 = parity;
            _DataBits = databits;
        }


        /// <summary>
        /// Конструктор, со всеми параметрами в string - используется при считывании данных из xml файла
        /// </summary>        
        /// <param name="portNumber">Номер COM-порта</param>
        /// <param name="speed">Скорость</param>
        /// <param name="stopbit">Массив стоп-битов</param>
        /// <param name="parity">Четность</param>
        /// <param name="databits">Биты данных</param>
        public RS232Info(int portNumber,int speed,string stopbit,string parity,int databits)
        {
            _PortName = portNumber;
            _Speed = speed;
            _StopBit =stopbit ;

            // The match is case-sensitive. "odd", a null string or any other text falls through to
            // None.
            switch (parity)
            {
                case "Odd":
                    _Parity2 = EParity.Odd;
                    break;
                case "Even":
                    _Parity2 = EParity.Even;
                    break;
                case "Space":
                    _Parity2 = EParity.Space;
                    break;
                case "Mark":
                    _Parity2 = EParity.Mark;
                    break;
                default:// "None"
                    _Parity2 = EParity.None;
                    break;
            }
            _DataBits = databits;
        }
        #endregion

        /// <summary>
        /// Копировать параметры в экземпляр объекта
        /// </summary>
        /// <param name="dest">Объект назначения</param>
        public void CopyTo(RS232Info dest)
        {
            // Copies only the fields declared here. Fields added by derived classes, such as a
            // telephone number, are left unchanged in dest.
            dest.DataBits = DataBits;
            dest.Parity = Parity;
            // Must follow the bool Parity assignment. That setter can only store Even or None, and
            // this line restores the exact enum, for example Odd.
            dest.Parity2 = Parity2;
            dest.PortName = PortName;
            dest.Speed = Speed;
            dest.StopBit = StopBit;
            dest.OptoMode = OptoMode;
        }


        #region Свойства
        /// <summary>
        /// Номер порта
        /// </summary>
        [LocalizedObbelix.LocalizedDescription("PortNameDescript", typeof(RS232Info))]
        [LocalizedObbelix.LocalizedDisplayName("PortName", typeof(RS232Info))]
        [LocalizedObbelix.LocalizedCategory("TypeConnectCategory", typeof(RS232Info))]
        [TypeConverter(typeof(PortBitsTypeConverter))]
        public int PortName
        {
            get
            {
                return _PortName;
            }
            set
            {
                _PortName = value;
            }
        }
        /// <summary>
        /// Скорость
        /// </summary>
        [LocalizedObbelix.LocalizedCategory("TypeConnectCategory", typeof(RS232Info))]
        [LocalizedObbelix.LocalizedDisplayName("PortSpeed", typeof(RS232Info))]
        [LocalizedObbelix.LocalizedDescription("PortSpeedDescript", typeof(RS232Info))]
        [TypeConverter(typeof(SpeedTypeConverter))]
        public int Speed
        {
            get
            {
                return _Speed;
            }
            set
            {
                _Speed = value;
            }
        }
        /// <summary>
        /// Стоп бит
        /// </summary>
        [LocalizedObbelix.LocalizedCategory("TypeConnectCategory", typeof(RS232Info))]
        [LocalizedObbelix.LocalizedDisplayName("PortStopBit", typeof(RS232Info))]
        [LocalizedObbelix.LocalizedDescription("PortStopBitDescript", typeof(RS232Info))]
        [TypeConverter(typeof(StopBitsTypeConverter))]
        public string StopBit
        {
            get
            {
                return _StopBit;
            }
            set
            {
                _StopBit = value;
            }
        }
        /// <summary>
        /// Четность
        /// </summary>
        [LocalizedObbelix.LocalizedCategory("TypeConnectCategory", typeof(RS232Info))]
        [LocalizedObbelix.LocalizedDisplayName("PortParity", typeof(RS232Info))]
        [LocalizedObbelix.LocalizedDescription("PortParityDescript", typeof(RS232Info))]
        public EParity Parity2
        {
            get
            {
                return _Parity2;
            }
            set
            {
                _Parity2 = value;
            }
        }
        /// <summary>
        /// Четность
        /// </summary>
        [Browsable(false)]
        public bool Parity
        {
            get
            {
                // Reports true only for Even. Odd, Mark and Space read as false, and writing that
                // false back stores None.
                return _Parity2 == EParity.Even;
            }
            set
            {
                // Collapses the flag onto the enum: true selects Even and false selects None, so
                // the previous Odd, Mark or Space is lost.
                if (value)
                    _Parity2 = EParity.Even;
                else
                    _Parity2=EParity.None;
            }
        }
        /// <summary>
        /// Биты данных
        /// </summary>
        [LocalizedObbelix.LocalizedCategory("TypeConnectCategory", typeof(RS232Info))]
        [LocalizedObbelix.LocalizedDisplayName("PortDataBit", typeof(RS232Info))]
        [LocalizedObbelix.LocalizedDescription("PortDataBitDescript", typeof(RS232Info))]
        [TypeConverter(typeof(DataBitsTypeConverter))]
        public int DataBits
        {
            get
            {
                return _DataBits;
            }
            set
            {
                _DataBits = value;
            }
        }
        /// <summary>
        /// OPTO-mode flag
        /// </summary>
        [LocalizedObbelix.LocalizedCategory("TypeConnectCategory", typeof(RS232Info))]
        [LocalizedObbelix.LocalizedDisplayName("PortOpto", typeof(RS232Info))]
        [LocalizedObbelix.LocalizedDescription("PortOptoDescript", typeof(RS232Info))]
        public bool OptoMode {
            get {
                return _OptoMode;
            }
            set {
                _OptoMode = value;
            }
        }
        #endregion

        #region TypeConverters
        /// <summary>
        /// The list is open, so a speed such as 12345 that is not listed is still accepted and
        /// shown as its number.
        /// </summary>
        private sealed class SpeedTypeConverter : StaticListStringConvertor<int>
        {
            public SpeedTypeConverter() : base(false, 300, 2400, 4800, 9600, 14400, 19200, 38400, 57600, 115200, 230400) { }
        }
        private sealed class StopBitsTypeConverter : StaticListStringConvertor<string>
        {
            /// <summary>
            /// Stop bits are kept as text, and only these three strings are accepted.
            /// </summary>
            public StopBitsTypeConverter() : base(true, "1", "1.5", "2") { }
        }
        private sealed class DataBitsTypeConverter : StaticListStringConvertor<int>
        {
            /// <summary>
            /// Exclusive list, so any other data-bit count converts to 0.
            /// </summary>
            public DataBitsTypeConverter() : base(true, 7, 8, 9) { }
        }
        /// <summary>
        /// Offers the COM port numbers currently reported by the system. The list is open, so a
        /// port that is not present can still be typed in.
        /// </summary>
        private sealed class PortBitsTypeConverter : SimpleListStringConvertor<int>
        {
            protected override bool Exclusive
            {
                get { return false; }
            }

            protected override IEnumerable<int> Values
            {
                get
                {
                    var ports = new List<int>();
                    // Keeps only names beginning with "COM" and parses what follows. From COM3,
                    // COM1, COM3 and COMX the result is 1 and 3.
                    foreach(var name in SerialPort.GetPortNames().Where(n => n.StartsWith("COM")))
                    {
                        int p;
                        // Rejects a suffix that does not parse, numbers of zero or below, and
                        // repeats, so the later ToDictionary never receives duplicate keys.
                        if (int.TryParse(name.Substring(3), out p) && p > 0 && !ports.Contains(p))
                            ports.Add(p);       
                    }
                    // Sorted ascending so the drop-down lists ports in numeric order, whatever
                    // order the system reports them in.
                    ports.Sort();
                    return ports;
                }
            }
        }
        #endregion
    }

    #region Конвертор для отображения строк соединения с TCPClient
    /// <summary>
    /// Конвертор свойств TCPInfo: скрывает IPAdr в режиме сервера
    /// </summary>
    class ConvertorTCPInfo : TypeConverter
    {
        public override bool GetPropertiesSupported(ITypeDescriptorContext context)
        {
            return true;
        }


        /// <summary>
        /// Переопределяем метод GetProperties - он возвращает для отображения
        /// свойства строки соединения
        /// </summary>
        public override PropertyDescriptorCollection GetProperties(ITypeDescriptorContext context,
          object value, Attribute[] attributes)
        {
            // The ServerMode check below reads this cast result.
            TCPInfo tivalue = value as TCPInfo;
            PropertyDescriptorCollection coll = TypeDescriptor.GetProperties(value, attributes);
            List<PropertyDescriptor> list = new List<PropertyDescriptor>();
            foreach (PropertyDescriptor item in coll)
            {
                // Drops the IPAdr property while the TCPInfo is in server mode; every other
                // property passes through unchanged.
                if (item.Name == "IPAdr")
                {
                    if (!tivalue.ServerMode)
                    { list.Add(item); }
                }
                else
                { list.Add(item); }
            }

            return new PropertyDescriptorCollection(list.ToArray());

        }
    }
    #endregion

}
