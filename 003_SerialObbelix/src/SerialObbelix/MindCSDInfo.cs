using System;
using System.ComponentModel;

namespace SerialObbelix
{
    /// <summary>
    /// Информация о RS232+телефонный номер. Номер телефона формата телефонного номера
    /// </summary>
    [Serializable]    
    public class MindCSDInfo: RS232Info
    {
        #region Поля

        /// <summary>
        /// Телефонный номер
        /// </summary>
        private string _tel;

        /// <summary>
        /// Параметр инициализации GSM - таймаут ответа на пакет       
        /// </summary>
        private int _TimeOutAnswer;
        /// <summary>
        /// Параметр инициализации GSM - таймаут между посылаемыми пакетами
        /// </summary>
        private int _TimeOutAfter;
        /// <summary>
        /// Параметры инициализации GSM - число попыток отправки пакета
        /// </summary>
        private int _MaxRepeat;
        /// <summary>
        /// Параметры инициализации GSM - число бит данных
        /// </summary>
        private int _DataBit=8;

        /// <summary>
        /// CAN defaults are 0, 9600 baud, 1 stop bit, no parity and 8 data bits. They stay in force
        /// with every constructor except the full one.
        /// </summary>
        private byte _can = 0;
        private int _speedCan = 9600;
        private byte _stopbitCan = 1;
        private EParity _parityCan = EParity.None;
        private byte _databitCan = 8;
  
        // PASSWORD  адрес радио-модемов сети (строка из 8 цифр)
        private string _password = "00000000";

        #endregion   
    
        #region КОНСТРУКТОРЫ

        /// <summary>
        /// Конструктор без параметров
        /// </summary>        
        public MindCSDInfo()
            : base()
        {
         
        }
        /// <summary>
        /// Конструктор, со всеми параметрами, кроме параметров инициализации
        /// </summary>        
        /// <param name="portNumber">Номер COM-порта</param>
        /// <param name="speed">Скорость</param>
        /// <param name="stopbit">Массив стоп-битов</param>
        /// <param name="parity">Четность</param>
        /// <param name="tel_number">Телефонный номер</param>
        public MindCSDInfo(int portNumber, int speed, string stopbit, bool parity, string tel_number)
            : base(portNumber, speed, stopbit, parity)
        {
            // Timing fields stay 0 here, and _DataBit stays 8.
            _tel = tel_number;            
        }

        /// <summary>
        /// Конструктор, со всеми параметрами, кроме CAN
        /// </summary>        
        /// <param name="portNumber">Номер COM-порта</param>
        /// <param name="speed">Скорость</param>
        /// <param name="stopbit">Массив стоп-битов</param>
        /// <param name="parity">Четность</param>
        /// <param name="tel_number">Телефонный номер</param>
        /// <param name="timeoutanswer">Параметр инициализации GSM - таймаут ответа на пакет</param>
        /// <param name="timeoutafter">Параметр инициализации GSM - таймаут между посылаемыми пакетами</param>
        /// <param name="maxrepeat">Параметр инициализации GSM - число попыток отправки пакета</param>
        public MindCSDInfo(int portNumber, int speed, string stopbit, bool parity, string tel_number, 
            int timeoutanswer, int timeoutafter, int maxrepeat, int databit)
            : this(portNumber, speed, stopbit, parity, tel_number)
        {
            // These replace the zero defaults left by the chained constructor. The CAN fields and
            // password keep their initializers.
            _TimeOutAnswer = timeoutanswer;
            _TimeOutAfter = timeoutafter;
            _MaxRepeat = maxrepeat;
            _DataBit = databit;
        }
 
        /// <summary>
        /// Конструктор, со всеми параметрами
        /// </summary>        
        /// <param name="portNumber">Номер COM-порта</param>
        /// <param name="speed">Скорость</param>
        /// <param name="stopbit">Массив стоп-битов</param>
        /// <param name="parity">Четность</param>
        /// <param name="tel_number">Телефонный номер</param>
        /// <param name="timeoutanswer">Параметр инициализации GSM - таймаут ответа на пакет</param>
        /// <param name="timeoutafter">Параметр инициализации GSM - таймаут между посылаемыми пакетами</param>
        /// <param name="maxrepeat">Параметр инициализации GSM - число попыток отправки пакета</param>
        public MindCSDInfo(int portNumber, int speed, string stopbit, bool parity, string tel_number,
            int timeoutanswer, int timeoutafter, int maxrepeat, int databit,
            byte can, int speed_can, byte stopbit_can, EParity parity_can, byte databit_can, string password)
            : this(portNumber, speed, stopbit, parity, tel_number, timeoutanswer, timeoutafter, maxrepeat, databit)
        {
            // Assigned last, after both chained constructors have run, so every field set by the
            // chain is already in place.
            _can = can;
            _speedCan = speed_can;
            _stopbitCan = stopbit_can;
            _parityCan = parity_can;
            _databitCan = databit_can;
            // Taken as given: neither the eight-digit length nor the digit content is checked, and
            // null is stored too.
            _password = password;
        }


        /// <summary>
        /// Конструктор копирования
        /// </summary>        
        /// <param name="g">Экземпляр GSMInfo</param>
        public MindCSDInfo(MindCSDInfo g)
            :
            this(g.PortName, g.Speed, g.StopBit, g.Parity, g.Tel_Number, g.TimeOutAnswer, g.TimeOutAfter, g.MaxRepeat, g.DataBit,
                g.CAN, g.SpeedCAN, g.StopbitCAN, g.ParityCAN, g.DatabitCAN, g.PasswordMind)
        {
        }

        #endregion
     
        #region СВОЙСТВА
        /// <summary>
        /// Номер удалённого модема
        /// </summary>
        [Description("Номер телефона удалённого модема ")]
        [DisplayName("Номер телефона")]
        public string Tel_Number
        {
            
            get{
                return _tel;
            }
        
            set{
                _tel = value;
            }
        
        }
        /// <summary>
        /// Параметры инициализации GSM - таймаут ответа на пакет
        /// </summary>
       [Browsable(false)]
        public int TimeOutAnswer
        {
            get
            {
                return _TimeOutAnswer;
            }
            set
            {
                _TimeOutAnswer = value;
            }
        }
        /// <summary>
        /// Параметры инициализации GSM - таймаут между посылаемыми пакетами
        /// </summary>
        [Browsable(false)]
        public int TimeOutAfter
        {
            get
            {
                return _TimeOutAfter;
            }
            set
            {
                _TimeOutAfter = value;
            }
        }
        /// <summary>
        /// Параметры инициализации GSM - число попыток отправки пакета
        /// </summary>
        [Browsable(false)]
        public int MaxRepeat
        {
            get
            {
                return this._MaxRepeat;
            }
            set
            {
                _MaxRepeat = value;
            }
        }
        /// <summary>
        /// Параметры инициализации GSM - число бит данных
        /// </summary>
        [Browsable(false)]
        public int DataBit
        {
            get
            {
                // Separate from the inherited DataBits, which the bool-parity base constructor
                // fixes at 8.
                return _DataBit;
            }
            set
            {
                _DataBit = value;
            }
        }
        /// <summary>
        /// CAN-интерфейс 
        /// </summary>
        /// <remarks>
        /// True - есть интрефейса, False - нет интефейса
        /// </remarks>
        public byte CAN
        {
            // A byte, not a bool. Any value 0-255 is stored, and 0 is the default.
            get
            {
                return _can;
            }
            set
            {
                _can = value;
            }
        }
        /// <summary>
        /// Скорость передачи по CAN
        /// </summary>
        /// <remarks>
        /// Скорость передачи типа Int32
        /// </remarks>
        public int SpeedCAN
        {
            // No TypeConverter and no range check, so any int can be entered.
            get
            {
                return _speedCan;
            }
            set
            {
                _speedCan = value;
            }
        }
        /// <summary>
        /// StopBit по CAN
        /// </summary>
        public byte StopbitCAN
        {
            // Kept as a byte, so unlike the string StopBit of the base class it cannot hold 1.5.
            get
            {
                return _stopbitCan;
            }
            set
            {
                _stopbitCan = value;
            }
        }
        /// <summary>
        /// Parity по CAN
        /// </summary>
        public EParity ParityCAN
        {
            // Holds every EParity value. The base port parity set through the bool constructors is
            // only Even or None.
            get
            {
                return _parityCan;
            }
            set
            {
                _parityCan = value;
            }
        }
        /// <summary>
        /// DataBit по CAN
        /// </summary>
        public byte DatabitCAN
        {
            get
            {
                return _databitCan;
            }
            set
            {
                _databitCan = value;
            }
        }

        // PASSWORD адрес радио-модемов сети (строка из 8 цифр)
        public string PasswordMind
        {                    
            // No length or digit check on set. The copy constructor passes this value on
            // unchanged.
            get{
                return _password;
            }        
            set{
                _password = value;
            }    
        }
        #endregion
    }
}
