/*
 * Describes a connection with a data endpoint inherited from TCPInfo, a second command endpoint
 * that shares the data address, and serial-line settings held in an RS232Info. The command
 * endpoint's port starts at 966, and the constructors that take a command port then overwrite it
 * through nPortMoxa. Display-name attributes label the settings, while Browsable(false) hides the
 * derived endpoint and TCPInfo members from a property grid.
 */
using System;
using SerialObbelix;

using System.ComponentModel;

namespace SerialTepl
{
    [Serializable]
    public class TCPInfoMoxa:TCPInfo 
    {
        /// <summary>
        /// Keeps command port 966, and the serial settings stay at whatever RS232Info starts with.
        /// </summary>
        public TCPInfoMoxa()
        {
            _ipendComand = new System.Net.IPEndPoint(this.IPEnd.Address, 966);
            _rs232 = new RS232Info();
        }
        /// <summary>
        /// The command endpoint is created on port 966 and then changed to commandPort, so
        /// commandPort 4001 gives the data address on port 4001.
        /// </summary>
        public TCPInfoMoxa(int speed, string stopbit,EParity parity,int databits, System.Net.IPEndPoint ipend, int commandPort, bool servermod)
            : base(ipend, servermod)
        {
            _ipendComand = new System.Net.IPEndPoint(this.IPEnd.Address, 966);
            _rs232 = new RS232Info();
            _rs232.Speed = speed;
            _rs232.StopBit = stopbit;
            _rs232.Parity2 = parity;
            _rs232.DataBits = databits;
            nPortMoxa = commandPort;
        }

        public TCPInfoMoxa(int speed, string stopbit, EParity parity, int databits, string ipadr, int nport,int commandPort, bool servermod)
            : base(ipadr, nport, servermod)
        {
            _ipendComand = new System.Net.IPEndPoint(this.IPEnd.Address, 966);
            _rs232 = new RS232Info();
            _rs232.Speed = speed;
            _rs232.StopBit = stopbit;
            _rs232.Parity2 = parity;
            _rs232.DataBits = databits;
            nPortMoxa = commandPort;
        }
        [Browsable(false)]
        public System.Net.IPEndPoint IPEndMoxa
        {
            // Copies the current data address into the command endpoint on every read, so a later
            // change to IPEnd's address shows up here. The same object is returned each time, so
            // callers share it.
            get {
                _ipendComand.Address = this.IPEnd.Address;
                return _ipendComand;
            }
        }
        /// <summary>
        /// Created in every constructor, so nPortMoxa and IPEndMoxa never meet a null field after
        /// construction.
        /// </summary>
        System.Net.IPEndPoint _ipendComand;
        [DisplayName("Порт команд")]
        public int nPortMoxa
        {
            get
            {
                return _ipendComand.Port;
            }
            set
            {
                _ipendComand.Port = value;
            }
        }
        [Browsable(false)]
        public TCPInfo GetTCPInfoClient
        {
            get
            {
                // Builds a new TCPInfo on each read from the data address and port, always passing
                // false for the mode flag.
                return new TCPInfo(this.IPAdr, this.nPort, false); 
            }
        }
        [Browsable(false)]
        public TCPInfo GetTCPInfoCommand
        {
            get
            {
                // Pairs the data address with the command port as a fresh TCPInfo, separate from
                // the shared IPEndMoxa object.
                return new TCPInfo(this.GetTCPInfoClient.IPAdr, this.nPortMoxa, false);
            }
        }
        /// <summary>
        /// The four properties below pass straight through to this object, so Parity reads and
        /// writes its Parity2.
        /// </summary>
        RS232Info _rs232;
        [DisplayName("Скорость")]
        public int Speed
        {
            get { return _rs232.Speed; }
            set { _rs232.Speed = value; }
        }
        [DisplayName("Стоп биты")]
        public String StopBit
        {
            get { return _rs232.StopBit; }
            set { _rs232.StopBit = value; }
        }
        [DisplayName("Чётность")]
        public EParity Parity
        {
            get { return _rs232.Parity2; }
            set { _rs232.Parity2 = value; }
        }
        [DisplayName("Биты данных")]
        public int DataBits
        {
            get { return _rs232.DataBits; }
            set { _rs232.DataBits = value; }
        }
    }
}
