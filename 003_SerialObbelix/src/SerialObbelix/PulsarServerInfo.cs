using System;
using System.Linq.Expressions;

namespace SerialObbelix
{
    /// <summary>
    /// Локальный TCP Сервер протокола пульсара для режима работы по Ethernet
    /// </summary>
    [Serializable]
    public class PulsarServerInfo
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
        public PulsarServerInfo()
        {
        }

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="port">Номер TCP-порта</param>
        public PulsarServerInfo(ushort port)
        {
            _port = port;
        }
        #endregion

        #region Свойства
        /// <summary>
        /// Порт
        /// </summary>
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
