/*
 * Adds a tunnel command layer on top of the GSM data call. Connect builds a GSMInfo from
 * MindCSDInfo and opens the port. It then sends a TRANZIT_ON line carrying the remote serial
 * settings and a CRC, and expects an answer starting with OK. That first send goes through the GSM
 * SendArray, which dials; FindEndMindCSD is installed beforehand so that the reply after dialing
 * is judged by this class. Close sends TRANSIT_OFF while a call is up, and SetConfig and GetConfig
 * work with MindCSDInfo.
 */
using System;
using SerialObbelix;
using System.Text;
using ReaderTepl;

namespace SerialTepl
{
    public class SerialMindCSD : SerialGSM
    {
        /// <summary>
        /// These fields are separate from the GSM class's private fields of the same names; this
        /// one holds the FindE delegate during Connect.
        /// </summary>
        private FindEnd FindEndDevice;
        private GSMInfo _gsminfo;
        private MindCSDInfo _mindCsdInfo;
        /// <summary>
        /// Copies the port and dial fields into a new GSMInfo; the CAN settings and password are
        /// not carried over.
        /// </summary>
        private GSMInfo getGsmInfoFromMindCsdInfo(MindCSDInfo info)
        {
            return new GSMInfo(info.PortName, info.Speed, info.StopBit, info.Parity, info.Tel_Number, info.TimeOutAnswer, info.TimeOutAfter, info.MaxRepeat, info.DataBit);
        }

        /// <summary>
        /// Подсчет контрольной суммы
        /// </summary>
        protected UInt16 crc16(byte[] buffer, int index, int count)
        {
            // Reflected CRC-16 with polynomial 0xA001 and start value 0x40BF, computed over count
            // bytes from index. The two result bytes are then swapped through BitConverter; on a
            // little-endian host 0x1234 becomes 0x3412. Callers print the value with "X", which
            // drops leading zeros.
            UInt16 wcrc = 0x40BF;
            for (int i = index; i < index + count; i++)
            {
                wcrc ^= buffer[i];
                for (int j = 0; j < 8; j++)
                {
                    bool shift = (wcrc & 1) == 1;
                    wcrc /= 2;
                    if (shift) wcrc ^= 0xA001;
                }
            }
            Byte[] tmp = BitConverter.GetBytes(wcrc);
            Array.Reverse(tmp);
            return BitConverter.ToUInt16(tmp, 0);
        }
        protected UInt16 crc16(byte[] buffer)
        {
            return crc16(buffer, 0, buffer.Length);
        }

        public override bool Connect(object ConInf)
        {
            // Only exactly MindCSDInfo is accepted; anything else fails before the port is opened.
            if ((ConInf != null) && (ConInf.GetType() == typeof(MindCSDInfo)))
            {
                _mindCsdInfo = (MindCSDInfo)ConInf;
            }
            else { return false; }
            _gsminfo = getGsmInfoFromMindCsdInfo(_mindCsdInfo);
            bool ok = base.Connect(_gsminfo);
            if (!ok) return false;
            try
            {
                int idx = 0;
                // Maps the CAN speed to an index from 1 to 10; any other value leaves 0.
                switch (_mindCsdInfo.SpeedCAN)
                {
                    case 300:
                        idx = 1;
                        break;
                    case 600:
                        idx = 2;
                        break;
                    case 1200:
                        idx = 3;
                        break;
                    case 2400:
                        idx = 4;
                        break;
                    case 4800:
                        idx = 5;
                        break;
                    case 9600:
                        idx = 6;
                        break;
                    case 19200:
                        idx = 7;
                        break;
                    case 38400:
                        idx = 8;
                        break;
                    case 57600:
                        idx = 9;
                        break;
                    case 115200:
                        idx = 10;
                        break;
                }
                // Example: CAN 1, SpeedCAN 9600 (index 6), DatabitCAN 8 and StopbitCAN 1 give
                // "<password>,TRANZIT_ON=0;1;6;8;0;0", followed by the CRC in hex and two LF.
                string str = string.Format("{0},TRANZIT_ON={1};{2};{3};{4};{5};{6}"
                    , _mindCsdInfo.PasswordMind, 0, _mindCsdInfo.CAN, idx
                    , _mindCsdInfo.DatabitCAN, 0, _mindCsdInfo.StopbitCAN - 1);
                UInt16 crc = crc16(Encoding.ASCII.GetBytes(str));
                str = string.Format("{0}{1}\n\n", str, crc.ToString("X"));
                byte[] buff = Encoding.ASCII.GetBytes(str);
                byte[] resivGSMMind = new byte[0];
                {
                    try
                    {
                        // FindE is swapped before the send because the GSM SendArray dials first
                        // and restores whatever FindE it found. The tunnel reply is therefore
                        // ended by FindEndMindCSD, and the finally block puts the device's
                        // delegate back.
                        FindEndDevice = FindE;
                        FindE = FindEndMindCSD;

                        resivGSMMind = base.SendArray(buff);
                    }
                    catch (System.IO.IOException)
                    {
                    }
                    catch (Exception ot)
                    {
                        Logging.Logger.AddMessage(ot);
                    }
                    finally
                    {
                        FindE = FindEndDevice;
                    }
                }

                // No reply, or an IO error, leaves an empty buffer and fails the connect without
                // closing the port.
                if (resivGSMMind == null || resivGSMMind.Length == 0) return false;

                string strAnswer = Encoding.ASCII.GetString(resivGSMMind);
                ok = strAnswer.StartsWith("OK");
            }
            catch (Exception e)
            {
                Logging.Logger.AddMessage(e);
            }
            return ok;
        }

        private int FindEndMindCSD(string sbIn, string sbOut)
        {
            // Complete once more than one character has arrived and the text starts with OK;
            // otherwise keep reading.
            if (sbOut.Length <= 1) return ErrorFindEnd.NoEnd;

            return sbOut.StartsWith("OK") ? ErrorFindEnd.NoError : ErrorFindEnd.NoEnd;
        }

        public override void Close()
        {
            // TRANSIT_OFF is sent only while the call is up, and its reply does not change the
            // outcome. base.Close runs in every case.
            if (GSMConnect)
            {
                try
                {
                    string str = _mindCsdInfo.PasswordMind + ",TRANSIT_OFF";
                    byte[] buff = Encoding.ASCII.GetBytes(str + crc16(Encoding.ASCII.GetBytes(str)).ToString("X") + "\n\n");
                    byte[] resivGSMMind = new byte[0];
                    try
                    {
                        resivGSMMind = base.SendArray(buff);
                    }
                    catch (System.IO.IOException)
                    {
                    }
                    catch (Exception ev)
                    {
                        Logging.Logger.AddMessage(ev);
                    }
                    if (resivGSMMind != null && resivGSMMind.Length > 0)
                    {
                        string strAnswer = Encoding.ASCII.GetString(resivGSMMind);
                    }
                }
                catch (Exception e)
                {
                    Logging.Logger.AddMessage(e);
                }
            }

            base.Close();
        }

        public override bool SetConfig(object ConfigInfo)
        {
            try
            {
                // A null config hangs up and returns false. A MindCSDInfo is converted to a
                // GSMInfo, which supplies the port settings for SetPort.
                if (ConfigInfo == null)
                {//если конфиг нулл нужно разорвать соединение
                    DisconnectGSM();
                }
                if ((ConfigInfo != null) && (ConfigInfo.GetType() == typeof(MindCSDInfo)))
                {
                    _mindCsdInfo = (MindCSDInfo)ConfigInfo;
                    _gsminfo = getGsmInfoFromMindCsdInfo(_mindCsdInfo);
                    base.rsInfo = _gsminfo;
                    bool ok = base.SetPort(base.rsInfo.Speed, base.rsInfo.Parity, base.rsInfo.StopBit, base.rsInfo.DataBits);
                    return ok;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
        public override object GetConfig()
        {
            return _mindCsdInfo;
        }
    }
}
