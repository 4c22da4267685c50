/*
 * Holds a server port and a client identifier as a serializable settings object with localized
 * category and display names.
 */
using System;
using Logging;
using LocalizedObbelix;

namespace SerialTepl
{
    [Serializable]
    public class TCPServerIDInfo
    {
        /// <summary>
        /// Used when the parameterless constructor leaves the port unset.
        /// </summary>
        private ushort _port = 20000;

        [LocalizedCategory("TypeConnectCategory", typeof(TCPServerIDInfo))]
        [LocalizedDisplayName("IPPortName", typeof(TCPServerIDInfo))]
        public ushort Port
        {
            get { return _port; }
            set { _port = value; }
        }

        private string _clientId = string.Empty;

        [LocalizedCategory("TypeConnectCategory", typeof(TCPServerIDInfo))]
        [LocalizedDisplayName("ClientIDName", typeof(TCPServerIDInfo))]
        public string ClientID
        {
            get { return _clientId; }
            set { _clientId = value; }
        }
        public TCPServerIDInfo() { }
        /// <summary>
        /// Stores clientID as given, so passing null leaves ClientID null instead of the empty
        /// default.
        /// </summary>
        public TCPServerIDInfo(ushort port, string clientID)
        {
            _port = port;
            _clientId = clientID;
        }
    }
}
