/*
 * Bundles a TCPInfo and an RS232Info as one serializable unit with read-only access. The
 * parameterless constructor creates fresh defaults, while the other stores the given objects as
 * passed.
 */
using System;
using SerialObbelix;

namespace SerialTepl
{
    [Serializable]
    public class TCPPulsarModem4kInfo
    {
        public TCPPulsarModem4kInfo(TCPInfo tcp_info, RS232Info rs_info)
        {
            rs = rs_info;
            tcp = tcp_info;
        }
        public TCPPulsarModem4kInfo()
        {
            tcp = new TCPInfo();
            rs = new RS232Info();
        }

        TCPInfo tcp;
        public TCPInfo TCP
        {
            get { return tcp; }
        }
        RS232Info rs;
        public RS232Info RS232
        {
            get { return rs; }
        }

    }
 
}
