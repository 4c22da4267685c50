using System;
using System.ComponentModel;
using LocalizedObbelix;

namespace SerialObbelix
{
    /// <summary>
    /// Информация о RS232+телефонный номер. Номер телефона формата телефонного номера
    /// </summary>
    [Serializable]    
    public class GSMInfo: RS232Info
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
        /// Параметр инициализации GSM - число попыток отправки пакета
        /// </summary>
        private int _MaxRepeat;
        /// <summary>
        /// Биты данных передаваемые Gsm модемом
        /// </summary>
        private int _DataBit=8;


        #endregion       


        #region КОНСТРУКТОРЫ

        /// <summary>
        /// Конструктор без параметров
        /// </summary>        
        public GSMInfo():base(){
         
        }

        /// <summary>
        /// Конструктор, со всеми параметрами, кроме параметров инициализации
        /// </summary>        
        /// <param name="portNumber">Номер COM-порта</param>
        /// <param name="speed">Скорость</param>
        /// <param name="stopbit">Массив стоп-битов</param>
        /// <param name="parity">Четность</param>
        /// <param name="tel_number">Телефонный номер</param>
        public GSMInfo(int portNumber, int speed, string stopbit, bool parity,string tel_number):base(portNumber, speed, stopbit, parity){
         // Only the number is set here. The three GSM timing fields stay 0, and _DataBit keeps its
         // initializer value 8.
         _tel=tel_number;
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
        public GSMInfo(int portNumber,int speed,string stopbit,bool parity,string tel_number,int timeoutanswer,int timeoutafter,int maxrepeat,int databit):this(portNumber,speed,stopbit,parity,tel_number)
        {
            // Runs after the chained constructors, so the port settings and telephone number are
            // already in place when these four are written.
            _TimeOutAnswer = timeoutanswer;
            _TimeOutAfter = timeoutafter;
            _MaxRepeat = maxrepeat;
            // _DataBit is this class's own field, separate from the inherited DataBits. The
            // bool-parity base constructor fixes DataBits at 8 whatever is passed here.
            _DataBit = databit;
        }

        /// <summary>
        /// Конструктор копирования
        /// </summary>        
        /// <param name="g">Экземпляр GSMInfo</param>
        public GSMInfo(GSMInfo g):this(g.PortName,g.Speed,g.StopBit,g.Parity,g.Tel_Number,g.TimeOutAnswer,g.TimeOutAfter,g.MaxRepeat,g.DataBit) {
        }

        #endregion
        #region СВОЙСТВА

        /// <summary>
        /// Телефонный номер
        /// </summary>
        [LocalizedDescription("TelNumbeDescript", typeof(GSMInfo))]
        [LocalizedCategory("TypeConnectCategory", typeof(GSMInfo))]
        [LocalizedDisplayName("TelNumbeName", typeof(GSMInfo))]
        public string Tel_Number
        {            
            // Stored as given, with no format check. Null and an empty string are accepted.
            get {
                return _tel;
            } set {
                _tel = value;
            }
        }
        /// <summary>
        /// Параметр инициализации GSM - таймаут ответа на пакет
        /// </summary>
        [Browsable(false)]
        public int TimeOutAnswer
        {
            // Browsable(false) hides this from the property grid, so it is set only through the
            // constructor or from code.
            get
            {
                return _TimeOutAnswer;
            }
            set
            {
                _TimeOutAnswer=value;
            }
        }
        /// <summary>
        /// Параметр инициализации GSM - таймаут между посылаемыми пакетами
        /// </summary>
        [Browsable(false)]
        public int TimeOutAfter
        {
            get
            {
                return _TimeOutAfter;
            }
            set {
                _TimeOutAfter=value;
            }
        }
        /// <summary>
        /// Параметр инициализации GSM - число попыток отправки пакета
        /// </summary>
        [Browsable(false)]
        public int MaxRepeat
        {
            get
            {
                return this._MaxRepeat;
            }
            set {
                _MaxRepeat=value;
            }
        }

        /// <summary>
        /// Параметр инициализации GSM - число бит данных
        /// </summary>
        [Browsable(false)]
        public int DataBit
        {
            // Not the same value as RS232Info.DataBits. Changing one leaves the other as it was.
            get
            {
                return _DataBit;
            }
            set
            {
                _DataBit = value;
            }
        }
        #endregion
    }
 
}
