using System;
using System.Linq.Expressions;
using System.Net;

namespace SerialObbelix
{
    /// <summary>
    /// Информация о Mind протоколе
    /// </summary> 
    [Serializable]    
    public class MindInfo
    {
        #region Поля
        /// <summary>
        /// Адрес
        /// </summary>     
        private IPEndPoint _ipend = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 1234);
        /// <summary>
        /// Индентифиактор Ethernet
        /// </summary>
        private string _MAC = "00:00:00:00:00:00";
         /// <summary>
        /// Маска подсети
        /// </summary>
        private IPAddress _NetMask = IPAddress.Parse("255.255.255.0");
        /// <summary>
        /// Адрес шлюза
        /// </summary>
        private IPAddress _Gateway = IPAddress.Parse("255.255.255.0");
         /// <summary>
        /// CAN-интерфейс 
        /// </summary>
        /// <remarks>
        /// True - есть интрефейса, False - нет интефейса
        /// </remarks>
        private byte _can=0;
         /// <summary>
        /// Скорость передачи в СОМ-порте
        /// </summary>
        private int _speed = 9600;
        /// <summary>
        /// StopBit
        /// </summary>
        private byte _stopbit = 1;
        /// <summary>
        /// Parity
        /// </summary>
        private EParity _parity =EParity.None;
        /// <summary>
        /// DataBit 
        /// </summary>
        private byte _databit = 8;
        /// <summary>
        /// Регулирование потока
        /// </summary>
        private byte _flowcontrol = 0;
        /// <summary>
        /// Режим работы
        /// </summary>
        private byte _workmode = 2;
           #endregion

        #region КОНСТРУКТОРЫ
        
        /// <summary>
        /// Конструктор без параметров
        /// </summary>
        public MindInfo()
        {
        }

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="ipend">Адрес TCP Modbus</param>
      public MindInfo(IPEndPoint ipend)
        {
            this._ipend = ipend;
        }

      /// <summary>
      /// Конструктор 
      /// </summary>
      /// <param name="ipadr">IP-aдрес TCP</param>
      /// <param name="nport">Порт TCP</param>
      /// <param name="netmask">Маска подсети</param>
      /// <param name="gateway">Адрес шлюза</param>
      /// <param name="mac">MAC-адрес</param>
      /// <param name="can">CAN-интерфейс</param>
      /// <param name="speed">Скорость передачи</param>
      /// <param name="parity">Чётность</param>
      /// <param name="databit">Количество бит данных</param>
      /// <param name="workmode">Режим работы</param>
        public MindInfo(IPAddress ipadr, int nport, IPAddress netmask, IPAddress gateway, 
            string mac, byte can, int speed, EParity parity,byte databit, byte workmode)
        {
            _ipend = new IPEndPoint(ipadr, nport);
            _NetMask = netmask;
            _Gateway = gateway;
            _MAC = mac;
            _can = can;
            _speed = speed;
            _parity = parity;
            _databit = databit;
            _workmode = workmode;
        }
        #endregion
  

        #region СВОЙСТВА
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
        /// IP адрес
        /// </summary>
        public IPAddress IP
        {
            get
            {
                return _ipend.Address;
            } 
        }
        /// <summary>
        /// Номер порта
        /// </summary>
        public int nPort
        {
            get
            {
                return _ipend.Port;
            } 
            set
            {
                _ipend.Port = value;
            }

        }
        /// <summary>
        /// Индентифиактор Ethernet
        /// </summary>
        public string  MAC
        {
            get{return _MAC;} 
            set{_MAC=value;}
        }
        /// <summary>
        /// Маска подсети
        /// </summary>
        public IPAddress NetMask
        {
            get
            {
                return _NetMask;
            } 
            set
            {
                _NetMask = value;
            }
        }
        /// <summary>
        /// Адрес шлюза
        /// </summary>
        public IPAddress Gateway
        {
            get { return _Gateway; } 
            set
            {
                _Gateway = value;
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
            get{
                return _can;
            } 
            set{
                _can = value;
            }
        }
        /// <summary>
        /// Скорость передачи
        /// </summary>
        public int Speed
        {
            get{
                return _speed;
            }
            set{
                _speed = value;
            }
        }
        /// <summary>
        /// StopBit
        /// </summary>
        public byte Stopbit
        {
            get{
                return _stopbit;
            }
        }
        /// <summary>
        /// Parity
        /// </summary>
        public EParity Parity
        {
            get{
                return _parity;
            }
            set{
                _parity = value;
            }
        }
        /// <summary>
        /// DataBit
        /// </summary>
        public byte Databit
        {
            get
            {
                return _databit;
            }            
            set{
                _databit=value;
            }
        }
        /// <summary>
        /// Режим работы
        /// </summary>
        public byte Workmode
        {
            get{
                return _workmode;
            }
            set{
                _workmode=value;
            }
        }
        /// <summary>
        /// Регулирование потока
        /// </summary>
        public byte Flowcontrol
        {
            get
            {
                return _flowcontrol;
            }
        }
        #endregion

    }
}
