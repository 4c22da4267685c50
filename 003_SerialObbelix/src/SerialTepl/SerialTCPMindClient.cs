/*
 * Talks to a device through a MIND gateway over TCP. Connect opens the TCP link through
 * SerialTCPClient, sends a TRANZIT_ON command carrying the serial settings and a CRC, and accepts
 * only a reply starting with OK. Close sends TRANSIT_OFF the same way before closing the link, and
 * crc16 signs both commands.
 */
using System;
using SerialObbelix;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using Logging;

namespace SerialTepl
{
    /// <summary>
    /// Класс для работы через MIND (TCP)
    /// </summary>
    public class SerialTCPMindClient : SerialTCPClient
    {

        /// <summary>
        /// Switch-off command: address field, command, CRC in hex, then two newlines as terminator.
        /// </summary>
        private const string TRANSIT_OFF = "{0},TRANSIT_OFF{1}\n\n";

        private MindInfo mindInfo;


        public SerialTCPMindClient()
        {
        }

        /// <summary>
        /// CRC-16 with start value 0x40FF and reflected polynomial 0xA001, over count bytes from
        /// index. The final swap through BitConverter depends on machine byte order: on a
        /// little-endian machine, 0x1234 is returned as 0x3412.
        /// </summary>
        protected ushort crc16(byte[] buffer, int index, int count)
        {
            ushort result = 0x40FF;
            for (int i = index; i < index + count; i++)
            {
                result = (ushort)(result ^ buffer[i]);
                for (int j = 0; j < 8; j++)
                {
                    bool carry = (result & 0x1) == 0x1;
                    result = (ushort)(result >> 1);
                    if (carry)
                        result = (ushort)(result ^ 0xA001);
                }
            }
            byte[] crc = BitConverter.GetBytes(result);
            Array.Reverse(crc);
            return BitConverter.ToUInt16(crc, 0);
        }

        protected ushort crc16(byte[] buffer)
        {
            return crc16(buffer, 0, buffer.Length);
        }

        public override bool Connect(object ConInf)
        {
            Logger.AddMessage("[SerialTCPMindClient][Connect]++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++");

            // Преобразуем конфигурацию соединения
            mindInfo = ConInf as MindInfo ?? mindInfo; // переподключение передаёт TCPInfo - прежние настройки Mind

            #region Проверки
            // If no MindInfo has ever been supplied, there is nothing to connect to and false is
            // returned.
            if (mindInfo == null)
                return false;
            TCPInfo info_tcp = new TCPInfo(mindInfo.IPEnd, false);

            if (!base.Connect(info_tcp))
                return false;
            #endregion


            // Открываем соединение с Mind-ом
            try
            {
                // Speeds outside the list, e.g. 7200, leave index 0.
                int speedIndex = 0;

                switch (mindInfo.Speed)
                {
                    case 300: speedIndex = 1;
                        break;
                    case 600: speedIndex = 2;
                        break;
                    case 1200: speedIndex = 3;
                        break;
                    case 2400: speedIndex = 4;
                        break;
                    case 4800: speedIndex = 5;
                        break;
                    case 9600: speedIndex = 6;
                        break;
                    case 19200: speedIndex = 7;
                        break;
                    case 38400: speedIndex = 8;
                        break;
                    case 57600: speedIndex = 9;
                        break;
                    case 115200: speedIndex = 10;
                        break;
                }

                // Stopbit is sent minus one, so 1 stop bit becomes 0. The CRC covers the text
                // before it and is appended as uppercase hex without leading zeros, e.g. 0x0A1F as
                // A1F.
                string buf = string.Format("{0},TRANZIT_ON={1};{2};{3};{4};{5};{6}", "00000000", 0, mindInfo.CAN, speedIndex, mindInfo.Databit, mindInfo.Flowcontrol, mindInfo.Stopbit - 1);
                ushort crc = crc16(Encoding.ASCII.GetBytes(buf));
                buf = string.Format("{0}{1}\n\n", buf, crc.ToString("X"));
                var hookingBuffer = Encoding.ASCII.GetBytes(buf);

                stream.Write(hookingBuffer, 0, hookingBuffer.Length);
                // A fixed 3-second wait, then one read of up to 1024 bytes. A read that times out
                // counts as no reply, so false is returned.
                Thread.Sleep(3000);
                byte[] temp = new byte[1024];
                int qty = 0;
                try
                {
                    qty = stream.Read(temp, 0, temp.Length);
                }
                catch (System.IO.IOException) { }
                catch (Exception r)
                {
                    Logger.AddMessage(r);
                }
                if (qty > 0)
                {
                    byte[] hooking = new byte[qty];
                    for (int i = 0; i < qty; i++)
                    {
                        hooking[i] = temp[i];
                    }
                    string hook = Encoding.ASCII.GetString(hooking);
                    return hook.StartsWith("OK");
                }
                return false;
            }
            catch (Exception e)
            {
                Logger.AddMessage(e);
            }

            return false;
        }

        public override void Close()
        {
            try
            {
                // The CRC is computed over exactly the text the format produces before the CRC.
                string buf = string.Format(TRANSIT_OFF, "00000000", crc16(Encoding.ASCII.GetBytes("00000000,TRANSIT_OFF")).ToString("X"));
                var hookingBuffer = Encoding.ASCII.GetBytes(buf);
                stream.Write(hookingBuffer, 0, hookingBuffer.Length);
                Thread.Sleep(3000);
                byte[] temp = new byte[1024];
                int qty = 0;
                try
                {
                    qty = stream.Read(temp, 0, temp.Length);
                }
                catch (System.IO.IOException) { }
                catch (Exception e)
                {
                    Logger.AddMessage(e);
                }
            }
            catch (Exception e)
            {
                Logger.AddMessage(e);
            }

            // Reached even when the switch-off exchange failed; its reply is read and discarded.
            base.Close();
            Logger.AddMessage("[SerialTCPMindClient][Close]--------------------------------------------------------------------");
        }

        /// <summary>
        /// Settings are sent only in Connect. This ignores its argument and always reports success.
        /// </summary>
        public override bool SetConfig(object ConfigInfo)
        {
            return true;
        }
    }
}
