/*
 * Wraps each outgoing byte array as the file name of a TFTP read request sent through the UDP base
 * class, then strips the four-byte TFTP header from the reply. The sent bytes are also kept as a
 * string in sw. The constructor hooks FindEndResponse into the base's _FindE, so the
 * end-of-response check can pass both the request and the header-stripped reply to the delegate
 * set through FindE.
 */
using System;
using System.Collections.Generic;
using SerialTepl.tftp;

namespace SerialTepl
{
    public class SerialTFTPMeltera : SerialUDP
    {
        FindEnd FindEndDevice;
        public SerialTFTPMeltera()
        {
            _FindE += new FindEnd(FindEndResponse);
        }

        /// <summary>
        /// Hex-encodes each byte as two uppercase digits after a leading "=". For example, {0x05,
        /// 0xAB} gives "=05AB".
        /// </summary>
        string PrepareFileName(byte[] bs)
        {
            string ret = "=";
            
            foreach (byte b in bs)
            {
                string str = b.ToString("X");
                if (str.Length == 1) str = "0" + str;
                ret += str;
            }
            return ret;
        }
        string sw = "";
        int FindEndResponse(string sbOut, string sbIn)
        {
            // A reply of four characters or fewer holds nothing past the header, so the end has
            // not been reached yet.
            if (sbIn.Length < 5) return ErrorFindEnd.NoEnd;
            string send = this.sw;
            string resp = sbIn.Substring(4);
            return FindEndDevice(send, resp);
        }

        private byte[] DecodeTFTP(byte[] bs)
        {
            List<byte> bret = new List<byte>();
            string s = "";
            for (int i = 0; i < bs.Length-1; i++)
            {
                s = Convert.ToString(i, 16);
            }
            return bret.ToArray();
        }
        public override byte[] SendArray(byte[] OutBytes)
        {
            sw = "";
            for(int i = 0; i< OutBytes.Length; i++)
                sw += Convert.ToChar(OutBytes[i]);
               
            String t_remoteFile = PrepareFileName(OutBytes);
            Byte[] p_outpacket = TFTPUtils.CreateRequestPacket(Opcodes.Read, t_remoteFile, Modes.Octet);
            byte[] ans = base.SendArray(p_outpacket);            
            // A reply of four bytes or fewer yields null, and a null reply is passed back
            // unchanged.
            if(ans != null)
                if (ans.Length > 4)
                {
                    byte[] ret = new byte[ans.Length - 4];

                    Array.Copy(ans, 4, ret, 0, ans.Length - 4);
                    return ret;
                }
                else return null;
            return ans;
        }

        public override FindEnd FindE
        {
            get
            {
                return FindEndDevice;
            }
            set
            {
                FindEndDevice = value;
            }
        }
    }
}
