/*
 * Holds a TCP connection setting as one IPEndPoint plus a server-mode flag. The address and port
 * are exposed as separate editable properties for a property grid through the type converter and
 * the localized attributes. IPAdr and nPort read and write the shared endpoint object, so an
 * endpoint passed to the constructor is changed in place by later edits.
 */
using System;
using System.ComponentModel;
using LocalizedObbelix;
using SerialObbelix;
namespace SerialTepl
{
    [Serializable]
    [TypeConverter(typeof(ConvertorTCPInfo))]
    public class TCPInfo
    {
        public TCPInfo()
        {
            _ipend = new System.Net.IPEndPoint(System.Net.IPAddress.Parse("127.0.0.1"), 1100);
            _ServerMode = true;
        }
        public TCPInfo(System.Net.IPEndPoint ipend, bool serverMode)
        {
            _ipend = ipend;
            _ServerMode = serverMode;
        }
        public TCPInfo(string ipadr, int nport)
            : this(ipadr, nport, false)
        {
        }
        public TCPInfo(string ipadr, int nport, bool serverMode)
        {
            _ipend = new System.Net.IPEndPoint(System.Net.IPAddress.Parse(ipadr), nport);
            _ServerMode = serverMode;
        }

        private System.Net.IPEndPoint _ipend;

        [Browsable(false)]
        public System.Net.IPEndPoint IPEnd
        {
            get
            {
                return _ipend;
            }
            set
            {
                _ipend = value;
            }
        }
        private bool _ServerMode;
        [DisplayName("Режим сервер")]
        [Browsable(false)]
        public bool ServerMode
        {
            get
            {
                return _ServerMode;
            }
            set
            {
                _ServerMode = value;
            }
        }
        [LocalizedCategory("TypeConnectCategory", typeof(TCPInfo))]
        [LocalizedDisplayName("IPAddres", typeof(TCPInfo))]
        public string IPAdr
        {
            get
            {
                return _ipend.Address.ToString();
            }
            set
            {
                // A string that fails to parse is swallowed, and the previous address stays in
                // place.
                try
                {
                    IPEnd.Address = System.Net.IPAddress.Parse(value);
                }
                catch { }
            }

        }
        [LocalizedCategory("TypeConnectCategory", typeof(TCPInfo))]
        [LocalizedDisplayName("IPPort", typeof(TCPInfo))]
        public int nPort
        {
            get
            {
                return _ipend.Port;
            }
            set
            {
                // IPEndPoint rejects ports outside 0 to 65535 with an exception, which is not
                // caught here.
                _ipend.Port = value;
            }
        }

        /// <summary>
        /// Writes into dest's existing endpoint instead of replacing it, so dest keeps its own
        /// endpoint object. This means dest.IPEnd must not be null.
        /// </summary>
        public void CopyTo(TCPInfo dest)
        {
            dest.IPEnd.Address = System.Net.IPAddress.Parse(this.IPAdr);
            dest.nPort = this.nPort;
            dest.ServerMode = this.ServerMode;

        }
    }
}
