/*
 * Runs a serial port through a radio modem that is reached by dialing a modem number. SendArray
 * dials on first use and passes data while the link is up. When a failed exchange is answered by
 * the modem itself, it drops the link state. TryConnectRadioModemPulsar escapes to command mode,
 * hangs up any old link, dials ATD plus ModemNumber up to twice, and treats the numeric answer 49
 * as connected. While dialing, SendArray sets fRadioModemPulsarConnecting and swaps in
 * FindEndRadioModemPulsar, one repeat and 1000 for AfteTime, so nested sends go straight to the
 * port; it then restores those settings. Connect or SetConfig must supply a RadioModemPulsarInfo
 * first, and SetConfig(null) hangs up.
 */
using System;
using SerialObbelix;
using System.Text;
using System.Threading;

namespace SerialTepl
{
    public class SerialRadioModemPulsar : SeriallPort
    {
        /// <summary>
        /// Command strings; all of them except +++ are sent with a CR appended.
        /// </summary>
        private const string LineOff = "ATH0";
        private const string CommandON = "+++";
        private const string ConnectNumber = "ATD";
        private const string OK = "OK";
        private const Byte BEnd = 13;

        #region поля
        /// <summary>
        /// True while the radio link is up. DisconnectRadioModemPulsar clears it, as does a failed
        /// send whose AT probe the modem answers.
        /// </summary>
        public bool RadioModemPulsarConnect;
        /// <summary>
        /// Set only during the dial in SendArray, so the sends made by TryConnectRadioModemPulsar
        /// skip the dial logic.
        /// </summary>
        private bool fRadioModemPulsarConnecting;

        /// <summary>
        /// Holds the device's answer-end delegate while FindE points to FindEndRadioModemPulsar.
        /// </summary>
        private FindEnd FindEndDevice;
        /// <summary>
        /// Set to -8 at the start of each dial and to 8 after a failed connect or a failed dial
        /// result.
        /// </summary>
        private short resultTryConnect;
        private RadioModemPulsarInfo _RadioModemPulsarinfo;
        #endregion
        #region свойства
        [System.ComponentModel.Browsable(false)]
        public short ResultTryConnect
        {
            get
            {
                return resultTryConnect;
            }
        }
        #endregion
        #region методы

        /// <summary>
        /// ASCII bytes of the command followed by CR, e.g. "ATH0" gives 65,84,72,48,13.
        /// </summary>
        private static byte[] GetByteCommand(string com)
        {
            byte[] buff = Encoding.ASCII.GetBytes(com);
            System.Collections.ArrayList Bff = new System.Collections.ArrayList(buff);
            Bff.Add(BEnd);
            buff = (byte[])Bff.ToArray(typeof(byte));
            return buff;
        }

        /// <summary>
        /// Same line extraction as the GSM port, except that the echo test finds "AT" in any letter
        /// case. A leading CR and LF are dropped, and an echoed first line is skipped in favour of
        /// the next. Example: "at\r49\r" has its first CR at 2 and the next at 5, so it returns
        /// "49".
        /// </summary>
        private string GetStringCommand(Byte[] combyte)
        {
            if (combyte != null)
            {
                System.Collections.ArrayList combytAl = new System.Collections.ArrayList(combyte);
                int ind = combytAl.IndexOf(BEnd);
                int nextEnd;
                if (ind == 0)
                {
                    nextEnd = combytAl.IndexOf(BEnd, 1);
                    if (nextEnd > 0)
                    {
                        combytAl.RemoveAt(0);
                        if (combytAl.Count > 0)
                        {
                            if ((byte)combytAl[0] == 10)
                            {
                                combytAl.RemoveAt(0);
                            }
                        }
                        combyte = (byte[])(combytAl.ToArray(typeof(byte)));
                    }
                    ind = combytAl.IndexOf(BEnd);
                }
                if (ind < 0) ind = combyte.Length; // ответ без CR - весь ответ
                int startind = 0;
                if (combyte.Length - 2 > ind)
                {
                    string answerText = Encoding.ASCII.GetString(combyte);
                    if (answerText.IndexOf("AT", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        nextEnd = combytAl.IndexOf(BEnd, ind + 2);
                        if (nextEnd > 0)
                        {
                            startind = ind + 1;
                            ind = nextEnd;
                        }
                    }
                }
                return Encoding.ASCII.GetString(combyte, startind, ind - startind);
            }
            else return string.Empty;
        }

        /// <summary>
        /// A null buffer decodes to an empty string and so fails; OK in any letter case, or the
        /// bare digit 0, passes.
        /// </summary>
        private bool AnswerIsOk(byte[] resivModem)
        {
            string str = GetStringCommand(resivModem);

            if ((str.IndexOf(OK, 0, StringComparison.OrdinalIgnoreCase) >= 0) || (str == "0"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Dial sequence run while fRadioModemPulsarConnecting is set, so each SendArray here
        /// reaches the port directly.
        /// </summary>
        private bool TryConnectRadioModemPulsar()
        {
            resultTryConnect = -8;
            byte[] Buff;
            byte[] resivModem;

            // Up to two rounds of +++ followed by ATH0 to leave any old link. An OK to ATH0, or no
            // answer to +++, ends the rounds, and dialing follows either way.
            if (!RadioModemPulsarConnect)
            {
                FindE = FindEndRadioModemPulsar;
                for (int iInsideTryGSM = 0; iInsideTryGSM < 2; iInsideTryGSM++)
                {
                    Buff = Encoding.ASCII.GetBytes(CommandON);
                    resivModem = SendArray(Buff);
                    if (resivModem != null)
                    {
                        if (AnswerIsOk(resivModem))
                        {
                            Buff = GetByteCommand(LineOff);
                            resivModem = SendArray(Buff);
                            if (resivModem != null && AnswerIsOk(resivModem))
                            {
                                break;
                            }
                        }
                    }
                    else
                    {
                        break;
                    }
                }
            }
            // Cleared before dialing, so only the answer 49 sets it.
            RadioModemPulsarConnect = false;
            string stB = ConnectNumber + _RadioModemPulsarinfo.ModemNumber;

            // Up to two dials. Any numeric or non-numeric answer ends the inner loop, and a second
            // dial follows only while the link is still down.
            for (int c = 0; c < 2; c++)
            {
                Buff = GetByteCommand(stB);
                resivModem = SendArray(Buff);
                int counter = 0;
                do
                {
                    if (resivModem != null)
                    {
                        string stOut = GetStringCommand(resivModem);
                        try
                        {
                            int intOut;
                            try
                            {
                                // A non-numeric answer ends this attempt without setting a result
                                // code.
                                intOut = Int32.Parse(stOut);
                            }
                            catch
                            {
                                RadioModemPulsarConnect = false;

                                break;
                            }
                            // 49 is the only answer taken as an established link.
                            if (49 == intOut)
                            {
                                RadioModemPulsarConnect = true;
                                Logging.Logger.AddMessage("Соединились и выходим из do");
                                break;
                            }
                            // A 1 on the first dial and any other number both set 8 and leave the
                            // inner loop, so the outer loop dials once more while c is 0.
                            if ((1 == intOut) && (c < 1))
                            {
                                resultTryConnect = 8;

                                break;
                            }

                            resultTryConnect = 8;

                            break;
                        }
                        catch (Exception e)
                        {
                            // Logs the error and polls on with the same buffer; the counter still
                            // bounds the loop.
                            Logging.Logger.AddMessage(e);
                            Logging.Logger.AddMessage("receiveFromModem = " + Encoding.ASCII.GetString(resivModem));
                        }
                    }
                    else
                    {
                        // No answer yet, so wait 1 s and read again with an empty send, at most 7
                        // passes per dial.
                        Thread.Sleep(1000);
                        Buff = new byte[0];
                        resivModem = SendArray(Buff);
                    }

                    counter++;
                }
                while ((counter != 7) && (RadioModemPulsarConnect != true));
                if (RadioModemPulsarConnect)
                {
                    Logging.Logger.AddMessage("Соединились и выходим из for");
                    break;
                }
            }

            return RadioModemPulsarConnect;
        }

        /// <summary>
        /// Opens the port through the base and requires ConInf to be a RadioModemPulsarInfo; a
        /// failed cast closes the port, and any failure sets code 8. The link itself is dialed
        /// later by SendArray.
        /// </summary>
        public override bool Connect(object ConInf)
        {
            bool connected = base.Connect(ConInf);

            if (connected)
            {
                try
                {
                    _RadioModemPulsarinfo = (RadioModemPulsarInfo)ConInf;
                }
                catch
                {
                    connected = false;
                    base.SafeClose();
                }
            }

            if (!connected)
            {
                resultTryConnect = 8;
            }

            return connected;
        }

        /// <summary>
        /// Same completeness test as the GSM port. If the first line read equals the sent command
        /// with its CR, a second CR must follow; otherwise the answer is complete once any line
        /// ends. E.g. with "ATH0\r" sent, reading "ATH0\r0\r" is complete and reading "ATH0\r" is
        /// not.
        /// </summary>
        private int FindEndRadioModemPulsar(string sbIn, string sbOut)
        {
            if (sbOut.Length > 0)
            {
                byte[] buff = Encoding.ASCII.GetBytes(sbOut);
                System.Collections.ArrayList Bff = new System.Collections.ArrayList(buff);
                int ind = Bff.IndexOf(BEnd, 0);
                if (ind == 0)
                {
                    ind = Bff.IndexOf(BEnd, 1);
                }
                if (ind > 0)
                {
                    string CheckStr = sbOut.Substring(0, ind + 1);
                    if (CheckStr == sbIn)
                    {
                        ind = Bff.IndexOf(BEnd, ind + 1);
                        if (ind > 0)
                        {
                            return ErrorFindEnd.NoError;
                        }
                        return ErrorFindEnd.NoEnd;
                    }
                    return ErrorFindEnd.NoError;
                }
            }
            return ErrorFindEnd.NoEnd;
        }

        /// <summary>
        /// Отправка сообщения 
        /// </summary>
        /// <param name="OutBytes">Отправляемые байты</param>
        /// <returns>Ответ или null</returns>
        public override byte[] SendArray(Byte[] OutBytes)
        {
            // Nested sends from the dial sequence pass straight to the port.
            if (fRadioModemPulsarConnecting)
            {//Если связь устанавливается то отправляем команду как есть без набора номера.
                return base.SendArray(OutBytes);
            }
            int MaxRepeatCopy;
            int AfteTimeCopy;

            // Dials with one repeat, 1000 for AfteTime and the modem's answer-end test. The
            // device's settings are restored afterwards even if dialing throws.
            if (!RadioModemPulsarConnect)
            {
                fRadioModemPulsarConnecting = true;
                FindEndDevice = FindE;
                MaxRepeatCopy = MaxRepeat;
                MaxRepeat = 1;
                AfteTimeCopy = AfteTime;
                AfteTime = 1000;
                FindE = FindEndRadioModemPulsar;
                try
                {
                    RadioModemPulsarConnect = TryConnectRadioModemPulsar();
                }
                catch (Exception)
                {
                    RadioModemPulsarConnect = false;
                }
                FindE = FindEndDevice;
                MaxRepeat = MaxRepeatCopy;
                AfteTime = AfteTimeCopy;
                fRadioModemPulsarConnecting = false;
            }

            if (RadioModemPulsarConnect)
            {
                // A null reply is probed with AT. Any answer means the modem is in command mode
                // and the link is gone, so the next SendArray redials; no answer leaves the link
                // assumed up. The null reply is returned either way.
                byte[] resivModem = base.SendArray(OutBytes);
                if (resivModem == null)
                {
                    FindEndDevice = FindE;
                    MaxRepeatCopy = MaxRepeat;
                    MaxRepeat = 1;
                    FindE = FindEndRadioModemPulsar;
                    AfteTimeCopy = AfteTime;
                    AfteTime = 1000;
                    try
                    {
                        byte[] commandBytes = GetByteCommand("AT");
                        byte[] modemAnswer = base.SendArray(commandBytes);
                        if (modemAnswer != null)
                        {
                            RadioModemPulsarConnect = false;
                            Logging.Logger.AddMessage("RadioModemPulsar соединение оборвалось");
                        }
                        else
                        {
                        }
                    }
                    catch
                    { }
                    FindE = FindEndDevice;
                    MaxRepeat = MaxRepeatCopy;
                    AfteTime = AfteTimeCopy;
                }
                return resivModem;
            }
            // Dialing failed, so nothing was sent.
            return null;
        }

        /// <summary>
        /// Hangs up when the port is open and the link is up: a 1 s pause, +++, ATH0, and a second
        /// ATH0 when the answer is missing or not OK. It uses base.SendArray so that no redial
        /// starts, and the link flag ends false regardless of the answers.
        /// </summary>
        private void DisconnectRadioModemPulsar()
        {
            fRadioModemPulsarConnecting = false;
            if (Connected)
            {
                if (RadioModemPulsarConnect)
                {
                    FindEndDevice = FindE;
                    int MaxRepeatCopy = MaxRepeat;
                    FindE = FindEndRadioModemPulsar;
                    try
                    {
                        Thread.Sleep(1000);

                        byte[] commandBytes = Encoding.ASCII.GetBytes(CommandON);
                        base.SendArray(commandBytes);
                        commandBytes = GetByteCommand(LineOff);
                        byte[] modemAnswer = base.SendArray(commandBytes);
                        if (modemAnswer != null)
                        {
                            if (AnswerIsOk(modemAnswer))
                            {
                                Thread.Sleep(3000);
                            }
                            else
                            {
                                base.SendArray(commandBytes);
                            }
                        }
                        else
                        {
                            base.SendArray(commandBytes);
                        }
                    }
                    catch (Exception e)
                    {
                        Logging.Logger.AddMessage(e);
                    }
                    FindE = FindEndDevice;
                    MaxRepeat = MaxRepeatCopy;
                    RadioModemPulsarConnect = false;
                }
            }
        }

        /// <summary>
        /// A null config hangs up and returns false. Only exactly RadioModemPulsarInfo is stored
        /// and applied to the port through SetPort, whose result is returned. Exceptions give
        /// false.
        /// </summary>
        public override bool SetConfig(object ConfigInfo)
        {
            try
            {
                if (ConfigInfo == null)
                {//если конфиг нулл нужно разорвать соединение
                    DisconnectRadioModemPulsar();
                }
                if ((ConfigInfo != null) && (ConfigInfo.GetType() == typeof(RadioModemPulsarInfo)))
                {
                    _RadioModemPulsarinfo = (RadioModemPulsarInfo)ConfigInfo;
                    base.rsInfo = (RS232Info)ConfigInfo;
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
            return _RadioModemPulsarinfo;
        }
        #endregion
    }
}
