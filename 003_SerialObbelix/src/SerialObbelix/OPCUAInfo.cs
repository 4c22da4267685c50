/*
 * Holds the connection settings for a Unified Architecture server: an address string plus a user
 * name and password, each defaulting to an empty string. Values arrive through the constructors or
 * the read-write properties, and the class is marked serializable.
 */
using System;
using LocalizedObbelix;

namespace SerialObbelix
{
    /// <summary>
    /// Информация об Unified Architecture сервере
    /// </summary>
    [Serializable]    
    public class OPCUAInfo
    {
        #region Поля

        private string _URL = string.Empty;
        private string _username = string.Empty;
        private string _password = string.Empty;

        #endregion

        #region КОНСТРУКТОРЫ

        /// <summary>
        /// Конструктор без параметров
        /// </summary>        
        public OPCUAInfo()
        {

        }

        /// <summary>
        /// Chains to the three-argument constructor with empty credentials, so the user name and
        /// password stay empty strings; the body then assigns the same address again.
        /// </summary>
        public OPCUAInfo(string url)
            : this(url, string.Empty, string.Empty)
        {
            _URL = url;
        }
        /// <summary>
        /// No argument is checked, so a null passes straight through to the matching property.
        /// </summary>
        public OPCUAInfo(string url, string username, string password)
        {
            _URL = url;
            _username = username;
            _password = password;
        }
        #endregion
       
        #region СВОЙСТВА
        public string URL
        {
            get
            {
                return _URL;
            }
            set
            {
                _URL = value;
            }
        }
        public string Username
        {
            get
            {
                return _username;
            }

            set
            {
                _username = value;
            }
        }
        public string Password
        {
            get
            {
                return _password;
            }
            set
            {
                _password = value;
            }
        }

        #endregion
    }
}
