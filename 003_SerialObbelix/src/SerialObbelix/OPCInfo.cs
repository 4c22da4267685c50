using System;
using System.Net;
using LocalizedObbelix;

namespace SerialObbelix
{
    /// <summary>
    /// Информация об HDA Connector
    /// </summary>
    [Serializable] 
    public class OPCInfo
    {
        #region Поля
        /// <summary>
        /// IPEndPoint
        /// </summary>        
        private IPEndPoint _ipend;
        #endregion

        #region Свойства
        /// <summary>
        /// IPEndPoint
        /// </summary>
        public IPEndPoint IPEnd {
            get {
                return _ipend;
            } 
            set {
               _ipend=value;
            }
        }
        /// <summary>
        /// IP- адреса
        /// </summary>
        public string IPAdress
        {
            get
            {
                return _ipend.Address.ToString();
            }
        }
        #region вспомогательные переменные для имени сервера. используются при параметризации адреса
        /// <summary>
        /// Имя сервера для HDA-
        /// </summary>
        private string _hda_name = "HDA";
        private string _da_name = "DA";
        /// <summary>
        /// Имя сервера для HDA- коннектора
        /// </summary>
        public string HDA_Name
        {
            get
            {
                return _hda_name;
            }
            set
            {
                _hda_name = value;
            }
        }
        /// <summary>
        /// Имя сервера для DA- коннектора
        /// </summary>
        public string DA_Name
        {
            get
            {
                return _da_name;
            }
            set
            {
                _da_name = value;
            }
        }

        #endregion
        #endregion

        #region КОНСТРУКТОРЫ

        /// <summary>
        /// Конструктор :
        /// IPEndPoint в "127.0.0.1" Порт 0
        /// </summary>
        public OPCInfo()
        {
            _ipend = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 0);
        }
        /// <summary>
        /// Конструктор с параметерами
        /// </summary>
        /// <param name="ipend">IPEndPoint</param>
        public OPCInfo(IPEndPoint ipend)
        {
          _ipend=ipend;
        }
        /// <summary>
        /// Конструктор с параметерами
        /// </summary>
        /// <param name="ipadress">IP-aдрес</param>
        public OPCInfo(string ipadress)
        {
            _ipend = new IPEndPoint(IPAddress.Parse(ipadress),0);
        }
        /// <summary>
        /// Конструктор OPC и имен серверов HDA и DA
        /// </summary>
        /// <param name="ipadress">Локальный адрес OPC-сервера данных</param>
        /// <param name="hda_name">имя сервера HDA</param>
        /// <param name="da_name">имя сервера DA</param>
        public OPCInfo(string ipadress, string hda_name, string da_name)
        {
           _ipend = new IPEndPoint(IPAddress.Parse(ipadress), 0);
           _da_name = da_name;
           _hda_name = hda_name;
        }
        #endregion

     
    }
}
