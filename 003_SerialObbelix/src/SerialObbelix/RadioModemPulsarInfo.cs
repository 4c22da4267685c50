using System;
using System.ComponentModel;

namespace SerialObbelix
{
    /// <summary>
    /// Информация о локальном radio-модеме PULSAR режима работы по GPRS
    /// </summary>
    [Serializable]    
    public class RadioModemPulsarInfo: RS232Info
    {
        #region Поля

        /// <summary>
        /// Номер удалённого  модема
        /// </summary>
        private string _modemNumber;
        
        #endregion   
    
        #region КОНСТРУКТОРЫ
        /// <summary>
        /// Конструктор без параметров
        /// </summary>        
        public RadioModemPulsarInfo()
            : base()
        {
        }

        /// <summary>
        /// Конструктор, со всеми параметрами
        /// </summary>        
        /// <param name="portNumber">Номер COM-порта</param>
        /// <param name="speed">Скорость</param>
        /// <param name="stopbit">Массив стоп-битов</param>
        /// <param name="parity">Четность</param>
        /// <param name="databits">Биты данных</param>
        /// <param name="modemNumber">Номер модема</param>
        public RadioModemPulsarInfo(int portNumber, int speed, string stopbit, bool parity,int databits,string modemNumber)
            : base(portNumber, speed, stopbit, parity,databits)
        {
            // Kept as a string, so leading zeros survive. It is stored without a format check.
            _modemNumber = modemNumber;
        }

        /// <summary>
        /// Конструктор, со всеми параметрами
        /// </summary>        
        /// <param name="rs232Info">Информация о RS232</param>
        public RadioModemPulsarInfo(RS232Info rs232Info)
            : base(rs232Info.PortName,rs232Info.Speed,rs232Info.StopBit,rs232Info.Parity,rs232Info.DataBits)
        {
        }

        #endregion
     
        #region СВОЙСТВА
        /// <summary>
        /// Номер удалённого модема
        /// </summary>
        [Description("Номер удалённого модема ")]
        [DisplayName("Номер модема")]
        public string ModemNumber
        {
            
            // Null after the parameterless and RS232Info constructors. Only the six-argument
            // constructor sets it.
            get{
                return _modemNumber;
            }
        
            set{
                _modemNumber = value;
            }
        
        }

        #endregion
    }
}
