using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace SerialObbelix
{
    /// <summary>
    /// Локальный TCP Сервер протокола пульсара для режима работы по Ethernet через NetworkServer
    /// </summary>
    [Serializable]
    public class PulsarTCPServerNSInfo
    {
        #region Поля
        /// <summary>
        /// Номер TCP-порта
        /// </summary>
        private ushort _port = 20000;
        #endregion

        #region Конструкторы
        /// <summary>
        /// Конструктор без параметров
        /// </summary>
        public PulsarTCPServerNSInfo()
        {
        }

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="port">Номер TCP-порта</param>
        public PulsarTCPServerNSInfo(ushort port)
        {
            _port = port;
        }
        #endregion

        #region Свойства
        /// <summary>
        /// Порт
        /// </summary>
        [DisplayName("Порт")]
        public ushort Port
        {
            get
            {
                return _port;
            }
            set
            {
                _port = value;
            }
        }
        #endregion
    }

}
