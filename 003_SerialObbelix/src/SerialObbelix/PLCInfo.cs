using System;
using System.Linq.Expressions;

using SerialObbelix;

namespace SerialObbelix
{
    /// <summary>
    /// Информация об RS232 ПЛК
    /// </summary> 
    [Serializable]    
    public class PLCInfo:RS232Info
    {
        #region Поля

        /// <summary>
        /// Сетевой адрес УСПД
        /// </summary>
        private int rs_addr;
        /// <summary>
        /// Максимальный физический сетевой размер
        /// </summary>
        private int maxPhysicalNetworkSize;

        #endregion

        #region Свойства

        /// <summary>
        /// Сетевой адрес
        /// </summary>
        public int RS_addr
        {
            get { return rs_addr; }
            set { rs_addr = value; }
        }
        /// <summary>
        /// Максимальный физический сетевой размер
        /// </summary>
        public int MaxPhysicalNetworkSize
        {
            get { return maxPhysicalNetworkSize; }
            set { maxPhysicalNetworkSize = value; }
        }

        #endregion
    }
}
