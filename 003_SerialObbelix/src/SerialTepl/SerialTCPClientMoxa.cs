/*
 * Drives a serial-to-TCP converter over two connections: the data channel handled by the inherited
 * SerialTCPClient, and a separate command channel in tcpClient. Connect opens the command channel
 * first, then the data channel, then sends three fixed commands whose replies FindEndMoxa
 * recognises. A failure at any step closes the channels and returns false. SetConfig resends the
 * commands with a new speed code from MoxaBaude, and Close shuts the data channel before the
 * command channel.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.ComponentModel;

namespace SerialTepl
{
    /// <summary>
    /// Pairs a line speed in baud with the one-byte code the converter expects for it.
    /// </summary>
    public struct Baude
    {
        public int Speed;
        public byte MoxaParam;

        public Baude(int speed, byte param)
        {
            Speed = speed;
            MoxaParam = param;
        }
    }

    public class MoxaBaude
    {
        public static Baude[] BaudeRate =
            {
                new Baude(300,0),
                new Baude(600,1),
                new Baude(1200,2),
                new Baude(2400,3),
                new Baude(4800,4),
                new Baude(7200,5),
                new Baude(9600,6),
                new Baude(19200,7),
                new Baude(38400,8),
                new Baude(57600,9),
                new Baude(115200,10),
                new Baude(230400,11),
                new Baude(150,14),
                new Baude(134,15),
                new Baude(110,16),
                new Baude(75,17),
                new Baude(50,18)
            };


        /// <summary>
        /// Searches the table linearly, so any speed not listed, such as 14400, yields 19.
        /// </summary>
        public static byte GetBaude(int speed)
        {
            foreach (Baude b in BaudeRate)
                if (b.Speed == speed)
                    return b.MoxaParam;
            return 19;
        }
    }

    public class SerialTCPClientMoxa : SerialTCPClient
    {

        /// <summary>
        /// Command channel, kept separate from the data channel this instance itself carries.
        /// </summary>
        private SerialTCPClient tcpClient;
        /// <summary>
        /// Kept so that a reconnect passing only a TCPInfo can reuse the previous converter
        /// settings.
        /// </summary>
        private TCPInfoMoxa moxaInfo;
        
        #region Protocol flags

        /// <summary>
        /// The line and flow flags are held as 0 or 1 bytes behind the bool properties below.
        /// </summary>
        private byte fDTR = 0;
        private byte fRTS = 0;
        private byte fRX = 1;
        private byte fTX = 1;
        private byte fFlowCTS = 0;
        private byte fFlowRTS = 0;

        #endregion
    

        public SerialTCPClientMoxa()
        {
            // Ensures Close and SetConfig find a non-null client before the first Connect, which
            // replaces it.
            tcpClient = new SerialTCPClient()
            {
                MaxRepeat = 1,
                History=this.History
            };
        }

        public override bool Connect(object ConInf)
        {
            // переподключение передаёт TCPInfo канала данных - прежние настройки Moxa
            if (!(ConInf is TCPInfoMoxa)) ConInf = moxaInfo;
            // The first Connect must pass a TCPInfoMoxa, since only then is moxaInfo set.
            moxaInfo = (TCPInfoMoxa)ConInf;
            // A fresh command client is built on each Connect, so replies on it are judged by
            // FindEndMoxa rather than by this instance's FindE.
            tcpClient = new SerialTCPClient()
            {
                FindE = this.FindEndMoxa,
                History = this.History
            };

            if (tcpClient.Connect(moxaInfo.GetTCPInfoCommand))
            {
                // The data channel is opened only after the command channel; if it fails, the
                // command channel is closed again.
                if (!base.Connect(moxaInfo.GetTCPInfoClient))
                {
                    tcpClient.Close();
                    return false;
                }


                // The first command carries the machine name after a 10-byte header, and byte 1
                // holds the frame length minus 2. A 6-character name gives a 16-byte frame with 14
                // in byte 1.
                byte[] sendBuffer = new byte[10 + Environment.MachineName.Length];
                sendBuffer[0] = 44;
                sendBuffer[1] = (byte)(sendBuffer.Length - 2);
                sendBuffer[2] = MoxaBaude.GetBaude(moxaInfo.Speed);
                sendBuffer[3] = 3;
                sendBuffer[4] = 0;
                sendBuffer[5] = 0;
                sendBuffer[6] = 0;
                sendBuffer[7] = 0;
                sendBuffer[8] = 0;
                sendBuffer[9] = 0;
                for (int i = 10; i < sendBuffer.Length; i++)
                    sendBuffer[i] = (byte)Environment.MachineName[i - 10];

                // Each command gets one attempt and up to 5 seconds for a reply. A null reply
                // means FindEndMoxa saw no end in time.
                tcpClient.MaxRepeat = 1;
                tcpClient.AfteTime = 5000;
                sendBuffer = tcpClient.SendArray(sendBuffer);
                if (sendBuffer == null)
                {
                    this.Close();
                    return false;
                }

                sendBuffer = new byte[] { 48, 1, 16 };
                sendBuffer = tcpClient.SendArray(sendBuffer);
                if (sendBuffer == null)
                {
                    this.Close();
                    return false;
                }

                sendBuffer = new byte[] { 24, 2, 0, 0 };
                sendBuffer = tcpClient.SendArray(sendBuffer);
                if (sendBuffer == null)
                {
                    this.Close();
                    return false;
                }


                return true;
            }

            return false;
        }

        /// <summary>
        /// Judges a reply to a sent command, with sbIn the request and sbOut the reply, as
        /// SendArray passes them. For a request starting with 44, the reply is complete at exactly
        /// 9 bytes. For 16, 24 or 48, it needs 'O' and 'K' at positions 1 and 2, e.g. reply bytes
        /// 30 4F 4B. Anything else, including an empty request that makes rec[0] throw, gives
        /// NoEnd, so polling continues.
        /// </summary>
        public int FindEndMoxa(string sbIn, string sbOut)
        {
            try
            {
                byte[] rec = Encoding.ASCII.GetBytes(sbIn);
                byte[] send = Encoding.ASCII.GetBytes(sbOut);
                if (send.Length > 0)
                {
                    switch (rec[0])
                    {
                        case 44:
                            if (send.Length == 9)
                            {
                                return ErrorFindEnd.NoError;
                            }
                            break;
                        case 16:
                        case 24:
                        case 48:
                            if (send.Length >= 3)
                            {
                                if (send[1] == 'O' && send[2] == 'K')
                                {
                                    return ErrorFindEnd.NoError;
                                }
                            }
                            break;
                    }
                }
                return ErrorFindEnd.NoEnd;
            }
            catch
            {
                return ErrorFindEnd.NoEnd;
            }
        }


        /// <summary>
        /// Acts only on a connected command channel with a non-null config, which must be a
        /// TCPInfoMoxa or the cast throws. True is returned whatever the three replies are. The
        /// third command's byte 2 is replaced by the new speed code.
        /// </summary>
        public override bool SetConfig(object ConfigInfo)
        {
            if (tcpClient.Connected && ConfigInfo != null)
            {
                byte[] sendBuffer = new byte[] { 48, 1, 16 };
                sendBuffer = tcpClient.SendArray(sendBuffer);
                sendBuffer = new byte[] { 24, 2, 0, 0 };
                sendBuffer = tcpClient.SendArray(sendBuffer);
                sendBuffer = new byte[] { 16, 2, 0, 3 };
                sendBuffer[2] = MoxaBaude.GetBaude(((TCPInfoMoxa)ConfigInfo).Speed);
                sendBuffer = tcpClient.SendArray(sendBuffer);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Флаг DTR от TCP\IP преобразователя
        /// </summary>
        [Browsable(false)]
        public bool DTR
        {
            get
            {
                return fDTR == 1;
            }
            set
            {
                if (value)
                    fDTR = 1;
                else
                    fDTR = 0;
            }
        }

        /// <summary>
        /// Флаг RTS от TCP\IP преобразователя
        /// </summary>
        [Browsable(false)]
        public bool RTS
        {
            get
            {
                return fRTS == 1;
            }
            set
            {
                if (value)
                    fRTS = 1;
                else
                    fRTS = 0;
            }
        }

        /// <summary>
        /// Флаг RX от TCP\IP преобразователя
        /// </summary>
        [Browsable(false)]
        public bool RX
        {
            get
            {
                return fRX == 1;
            }
            set
            {
                if (value)
                    fRX = 1;
                else
                    fRX = 0;
            }
        }

        /// <summary>
        /// Флаг TX от TCP\IP преобразователя
        /// </summary>
        [Browsable(false)]
        public bool TX
        {
            get
            {
                return fTX == 1;
            }
            set
            {
                if (value)
                    fTX = 1;
                else
                    fTX = 0;
            }
        }

        /// <summary>
        /// Флаг контроля по линии CTS от TCP\IP преобразователя
        /// </summary>
        [Browsable(false)]
        public bool FCTS
        {
            get
            {
                return fFlowCTS == 1;
            }
            set
            {
                if (value)
                    fFlowCTS = 1;
                else
                    fFlowCTS = 0;
            }
        }

        /// <summary>
        /// Флаг контроля по линии RTS от TCP\IP преобразователя
        /// </summary>
        [Browsable(false)]
        public bool FRTS
        {
            get
            {
                return fFlowRTS == 1;
            }
            set
            {
                if (value)
                    fFlowRTS = 1;
                else
                    fFlowRTS = 0;
            }
        }


        /// <summary>
        /// Does nothing while tcpClient is null. Otherwise the data channel closes first, and the
        /// command channel only if it is still connected.
        /// </summary>
        public override void Close()
        {
            if (tcpClient != null)
            {
                base.Close();
                if (tcpClient.Connected)
                {
                  
                    tcpClient.Close();
                }
            }
        }
    }
}
