using System;
using System.ComponentModel;

namespace SerialObbelix
{
    /// <summary>
    /// Параметры последовательного порта радио-USB
    /// </summary>
    [Serializable]    
    public class RadioUSBInfo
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
        /// Четность
        /// </summary>
        private bool _Parity;
        /// <summary>
        /// Биты данных
        /// </summary>
        private int _DataBits=8;


        #endregion

        #region КОНСТРУКТОРЫ

        /// <summary>
        /// Конструктор без параметров, инициализирует только битс данных
        /// </summary>        
        public RadioUSBInfo() { }

        /// <summary>
        /// Конструктор, со всеми параметрами, кроме битов данных в последовательном пакете (по умполчанию 8)
        /// </summary>        
        /// <param name="portNumber">Номер COM-порта</param>
        /// <param name="speed">Скорость</param>
        /// <param name="stopbit">Массив стоп-битов</param>
        /// <param name="parity">Четность</param>
        public RadioUSBInfo(int portNumber, int speed, string stopbit, bool parity) {
            // Parity here is a plain bool with no EParity behind it, and data bits default to 8.
            _PortName = portNumber;
            _Speed = speed;
            _StopBit = stopbit;
            _Parity = parity;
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
        public RadioUSBInfo(int portNumber, int speed, string stopbit, bool parity, int databits)
            : this(portNumber, speed, stopbit, parity)
        {
            // Replaces the 8 set by the chained constructor.
            _DataBits = databits;
        }

        #endregion

        /// <summary>
        /// Копировать параметры в экземпляр объекта
        /// </summary>
        /// <param name="dest">Объект назначения</param>
        public void CopyTo(RadioUSBInfo dest)
        {
            // dest must be non-null, and all five of its fields are overwritten.
            dest.DataBits = DataBits;
            dest.Parity = Parity;
            dest.PortName = PortName;
            dest.Speed = Speed;
            dest.StopBit = StopBit;
        }


        #region Свойства
        /// <summary>
        /// Номер порта
        /// </summary>
        [Description("Номер последовательного порта") ]
        [DisplayName("Номер порта") ]
        public int PortName
        {
            get
            {
                // This class has no TypeConverter, so any int is accepted and no list of system
                // ports is offered.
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
        [DisplayName("Скорость") ]
        [Description("Скорость последовательного порта")]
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
        [DisplayName("Стоп биты")]
        [Description("Стоп биты")]
        public string StopBit
        {
            get
            {
                return _StopBit;
            }
            set
            {
                // Any string is accepted, and nothing restricts it to "1", "1.5" or "2".
                _StopBit = value;
            }
        }
        /// <summary>
        /// Четность
        /// </summary>
        [DisplayName("Чётность")]
        [Description("Чётность")]
        public bool Parity
        {
            get
            {
                // Two states only, unlike the EParity of RS232Info. True and false are stored
                // exactly as set.
                return _Parity;
            }
            set
            {
                _Parity = value;
            }
        }
        /// <summary>
        /// Биты данных
        /// </summary>
        [Description("Биты данных")]
        [DisplayName("Биты данных")]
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
        #endregion
    }
}
