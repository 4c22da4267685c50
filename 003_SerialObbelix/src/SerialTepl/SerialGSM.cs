/*
 * Runs a serial port through a GSM modem as a data call. SendArray dials on first use and then
 * passes bytes through. When a failed exchange is answered by the modem itself, it drops the call
 * state. TryConnectGSM brings the modem to command state, turns on numeric answers and turns echo
 * off, then dials the GSMInfo number up to twice and acts on the numeric result codes, with pauses
 * and a network re-registration for some of them. While dialing, SendArray sets fGSMConnecting and
 * swaps in FindEndGSM, one repeat and a longer AfteTime, so the nested SendArray calls go straight
 * to the base port; it restores those settings afterwards. Connect or SetConfig must supply a
 * GSMInfo first, because dialing and logging read it, and SetConfig(null) hangs up.
 */
using System;
using SerialObbelix;
using System.Text;
using System.Threading;

namespace SerialTepl
{
    public class SerialGSM : SeriallPort
    {
        #region GSM const
        /// <summary>
        /// AT command strings sent to the modem. All of them except CommandON get a CR appended by
        /// GetByteCommand, while +++ is sent bare as the escape sequence.
        /// </summary>
        private const string ResetModem = "ATZ";
        private const string LineOff = "ATH0";
        private const string CommandON = "+++";
        private const string ConnectNumber = "ATD";
        private const string EchoOFF = "ATE0";
        private const string AnswerNumberON = "ATV0";
        private const string ResetNet = "AT+CFUN=1,1";
        private const string OffFlowControl = "AT\\Q0";
        private const string GetNet = "AT+CREG?";
        /// <summary>
        /// Markers searched for inside decoded answers: OK for command success, and SYSSTART and
        /// CREG while waiting after a network reset.
        /// </summary>
        private const string OK = "OK";
        private const string SYSSTART = "^SYSSTART";
        private const string CREG = "+CREG: 0,1";
        /// <summary>
        /// Carriage return (13) ends every command and delimits lines in answers.
        /// </summary>
        private const Byte BEnd = 13;
        #endregion

        #region поля
        /// <summary>
        /// True while a data call is up. SendArray dials whenever it is false, and both
        /// DisconnectGSM and a failed send that the modem answers clear it.
        /// </summary>
        public bool GSMConnect;
        /// <summary>
        /// Set only while SendArray runs TryConnectGSM, so the SendArray calls made during dialing
        /// skip the dial logic.
        /// </summary>
        private bool fGSMConnecting;

        /// <summary>
        /// Holds the device's answer-end delegate while FindE is temporarily pointed at FindEndGSM,
        /// so it can be put back afterwards.
        /// </summary>
        private FindEnd FindEndDevice;
        /// <summary>
        /// Outcome code of the last connect or dial. It is -8 at the start of each dial and
        /// overwritten on failure paths; a successful dial leaves whatever an earlier step set.
        /// </summary>
        private short resultTryConnect;
        /// <summary>
        /// Port settings plus phone number, stored by Connect or SetConfig. TryConnectGSM and
        /// DisconnectGSM read PortName and Tel_Number from it.
        /// </summary>
        private GSMInfo _gsminfo;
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
        /// ASCII bytes of the command followed by CR, e.g. "ATZ" becomes 65,84,90,13.
        /// </summary>
        private static byte[] GetByteCommand(string com)
        {
            byte[] buff = Encoding.ASCII.GetBytes(com);
            buff = (byte[])(new System.Collections.ArrayList(buff) { BEnd }).ToArray(typeof(byte));
            return buff;
        }

        /// <summary>
        /// Returns the first meaningful answer line as text. A leading CR, and an LF after it, is
        /// dropped when another CR follows. If more than two bytes remain past the first CR and the
        /// text contains "AT", that first line is taken as the echo and the next line is returned
        /// instead. Example: "\r\nOK\r\n" gives "OK", and "ATE0\rOK\r" finds the first CR at 4 and
        /// the next at 7, so it returns "OK".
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
                // The next CR is searched from ind + 2, so a CR directly after the echo line is
                // not taken as the end of the answer.
                if (combyte.Length - 2 > ind)
                {
                    string answerText = Encoding.ASCII.GetString(combyte);
                    if (answerText.IndexOf("AT") >= 0)
                    {
                        nextEnd = combytAl.IndexOf(BEnd, ind + 2);
                        if (nextEnd > 0)
                        {
                            startind = ind + 1;
                            ind = nextEnd;
                        }
                    }
                }
                // Returns the bytes from startind up to, but not including, the end CR; with no CR
                // it returns the whole buffer.
                return Encoding.ASCII.GetString(combyte, startind, ind - startind);
            }
            else return string.Empty;
        }

        /// <summary>
        /// A null buffer fails. After ATV0 the modem reports success as the digit 0, so "0" is
        /// accepted alongside any text containing OK or RDY.
        /// </summary>
        private bool AnswerIsOk(byte[] resivGSM)
        {
            if (resivGSM == null) return false;

            string str = GetStringCommand(resivGSM);

            if ((str.IndexOf(OK, 0) >= 0) || (str == "0"))
            {
                return true;
            }
            else if (str.IndexOf("RDY", 0) >= 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Runs the whole dial sequence. SendArray calls it with fGSMConnecting set, so every
        /// SendArray here reaches the base port directly; it returns the new value of GSMConnect.
        /// </summary>
        private bool TryConnectGSM()
        {
            // Baseline code that each failure path below overwrites.
            resultTryConnect = -8;

            byte[] Buff;
            byte[] resivGSM;



            // Up to two rounds to reach command state. An ATZ answered OK ends the rounds.
            // Otherwise, after 1 s, the +++ escape and ATH0 try to drop a lingering call; an OK to
            // ATH0, or no answer at all to +++, also ends the rounds, and preparation goes on.
            if (!GSMConnect)
            {
                FindE = FindEndGSM;
                for (int iInsideTryGSM = 0; iInsideTryGSM < 2; iInsideTryGSM++)
                {
                    Buff = GetByteCommand(ResetModem);
                    resivGSM = SendArray(Buff);

                    if (resivGSM != null && AnswerIsOk(resivGSM))
                    {
                        break;
                    }
                    else
                        Thread.Sleep(1000);

                    Buff = Encoding.ASCII.GetBytes(CommandON);
                    resivGSM = SendArray(Buff);
                    if (resivGSM != null)
                    {
                        if (AnswerIsOk(resivGSM))
                        {
                            Buff = GetByteCommand(LineOff);
                            resivGSM = SendArray(Buff);

                            if (resivGSM != null && AnswerIsOk(resivGSM))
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


            // Cleared whatever the preparation found, so only a dial result below can set it.
            GSMConnect = false;


            History.Info("[COM " + _gsminfo.PortName + "] Подготовка модема к набору номера " + _gsminfo.Tel_Number);
            // ATV0 switches answers to numeric codes, which the Int32.Parse below depends on. Its
            // answer is not checked; the 500 ms pause lets it settle before ATE0, whose answer
            // decides whether dialing happens.
            Buff = GetByteCommand(AnswerNumberON);
            SendArray(Buff);
            Thread.Sleep(500);
            Buff = GetByteCommand(EchoOFF);
            resivGSM = SendArray(Buff);

            if (AnswerIsOk(resivGSM))
            {
                string stB = ConnectNumber + _gsminfo.Tel_Number;
                // Up to two dial attempts. The inner loop breaks on any parsed answer, and the for
                // loop dials again only while GSMConnect is still false.
                for (int c = 0; c < 2; c++)
                {
                    Buff = GetByteCommand(stB);
                    resivGSM = SendArray(Buff);
                    History.Info("[COM " + _gsminfo.PortName + "] Набор номера " + _gsminfo.Tel_Number);
                    
                    // Polls while waiting, up to 70 (0x46) passes, each empty answer costing 500
                    // ms plus the port's read wait.
                    int counter = 0;
                    do
                    {
                        if (resivGSM != null)
                        {
                            string stOut = GetStringCommand(resivGSM);
                            try
                            {
                                int intOut;
                                try
                                {
                                    // A non-numeric answer ends the attempt with code 0xE3. The
                                    // modem is set back to numeric, echo-off mode, escaped with
                                    // +++ after 3 s, and hung up if it answered the escape.
                                    intOut = Int32.Parse(stOut);
                                }
                                catch
                                {
                                    Buff = GetByteCommand(AnswerNumberON);
                                    SendArray(Buff);
                                    Thread.Sleep(500);
                                    Buff = GetByteCommand(EchoOFF);
                                    resivGSM = SendArray(Buff);
                                    Thread.Sleep(500);
                                    resultTryConnect = 0xE3;
                                    Thread.Sleep(3000);
                                    Buff = Encoding.ASCII.GetBytes(CommandON);
                                    resivGSM = SendArray(Buff);
                                    if (resivGSM != null)
                                    {
                                        Buff = GetByteCommand(LineOff);
                                        resivGSM = SendArray(Buff);
                                    }
                                    GSMConnect = false;
                                    break;
                                }
                                // A code of 1, or any code above 10, is treated as a connected
                                // call.
                                if ((intOut > 10) || (1 == intOut))
                                {
                                    GSMConnect = true;
                                    Logging.Logger.AddMessage("Соединились и выходим из do");
                                    History.Info("[COM " + _gsminfo.PortName + "] Установлено соединение с " + _gsminfo.Tel_Number);
                                    break;
                                }
                                // Code 6 is handled only on the first attempt. The number is
                                // logged as unavailable, the callback receives "pause12000", and
                                // after 12 s the for loop dials again; on the second attempt 6
                                // falls through to 0xE3.
                                if ((6 == intOut) && (c < 1))
                                {
                                    byte[] pauseMessage = Encoding.ASCII.GetBytes("pause12000");
                                    // Exceptions from the callback are swallowed so that dialing
                                    // continues.
                                    if (_InfoSendBytes != null)
                                    {
                                        try
                                        {
                                            _InfoSendBytes(pauseMessage);
                                        }
                                        catch
                                        { };
                                    }
                                    resultTryConnect = 0x40;
                                    History.Warning(
                                        "Не доступен номер " + _gsminfo.Tel_Number + ". Пауза перед следующим набором 12 сек.");
                                    Thread.Sleep(12000);

                                    break;
                                }
                                // Code 3 on either attempt is logged as no GSM network. After a 30
                                // s pause, flow control is switched off and AT+CFUN=1,1 restarts
                                // the modem. If the restart is accepted, the code waits for the
                                // startup banner and then for registration before any further
                                // dial; otherwise the modem is reported faulty with 0xE3.
                                if (3 == intOut)
                                {
                                    byte[] pauseMessage = Encoding.ASCII.GetBytes("pause30000");
                                    if (_InfoSendBytes != null)
                                    {
                                        try
                                        {
                                            _InfoSendBytes(pauseMessage);
                                        }
                                        catch
                                        { };
                                    }
                                    resultTryConnect = 0x50;
                                    History.Warning("[COM " + _gsminfo.PortName + "] Не доступна сеть GSM при наборе " + _gsminfo.Tel_Number + ". Пауза перед следующим набором 30 сек.");
                                    Thread.Sleep(30000);

                                    Buff = GetByteCommand(OffFlowControl);
                                    resivGSM = SendArray(Buff);
                                    Thread.Sleep(1000);

                                    Buff = GetByteCommand(ResetNet);
                                    resivGSM = SendArray(Buff);
                                    if (AnswerIsOk(resivGSM))
                                    {
                                        History.Warning("[COM " + _gsminfo.PortName + "] Не доступна сеть GSM при наборе " + _gsminfo.Tel_Number + ". Начинаем переинициализацию сети GSM.");

                                        int countersnt = 0;
                                        string stR;
                                        // Up to 8 reads, 500 ms apart, made by sending an empty
                                        // array. SYSSTART or Call Ready in the text ends the wait,
                                        // and stR is replaced with SYSSTART so the loop condition
                                        // matches.
                                        do
                                        {
                                            Thread.Sleep(500);

                                            Buff = new byte[0];
                                            resivGSM = SendArray(Buff);
                                            stR = GetStringCommand(resivGSM);
                                            if (stR.IndexOf(SYSSTART) >= 0 || stR.IndexOf("Call Ready") >= 0)
                                            {
                                                stR = SYSSTART;
                                            }
                                            countersnt++;
                                        } while (countersnt < 8 && stR != SYSSTART);

                                        countersnt = 0;
                                        // Up to 30 AT+CREG? queries 1 s apart, stopping as soon as
                                        // the reply contains the CREG marker.
                                        do
                                        {
                                            Thread.Sleep(1000);

                                            Buff = GetByteCommand(GetNet);
                                            resivGSM = SendArray(Buff);
                                            stR = GetStringCommand(resivGSM);
                                            if (stR.IndexOf(CREG) >= 0) { stR = CREG; };
                                            countersnt++;
                                        } while (countersnt < 30 && stR != CREG);

                                        Thread.Sleep(1000);

                                        History.Warning("[COM " + _gsminfo.PortName + "] Не доступна сеть GSM при наборе " + _gsminfo.Tel_Number + ". Cеть GSM переинициализирована.");
                                    }
                                    else
                                    {
                                        Thread.Sleep(3000);

                                        resultTryConnect = 0xE3;
                                        History.Warning("[COM " + _gsminfo.PortName + "] Не доступна сеть GSM при наборе " + _gsminfo.Tel_Number + ". Локальный модем неисправен.");
                                    }

                                    break;
                                }

                                // Any other numeric code ends this attempt with 0xE3.
                                resultTryConnect = 0xE3;

                                break;
                            }
                            catch (Exception e)
                            {
                                Logging.Logger.AddMessage(e);
                                Logging.Logger.AddMessage("resivGSM = " + Encoding.ASCII.GetString(resivGSM));
                            }
                        }
                        else
                        {
                            // No answer yet, so wait and read again by sending an empty array.
                            Thread.Sleep(500);

                            Buff = new byte[0];
                            resivGSM = SendArray(Buff);
                        }

                        counter++;
                    }
                    while ((counter != 0x46) && (GSMConnect != true));

                    if (GSMConnect)
                    {
                        Logging.Logger.AddMessage("Соединились и выходим из for");
                        break;
                    }
                }
            }
            else
            {
                // ATE0 was not acknowledged, so no number is dialed.
                GSMConnect = false;

                resultTryConnect = 0xE3;
                History.Warning("[COM " + _gsminfo.PortName + "] Модем не удалось подготовить к набору номера " + _gsminfo.Tel_Number + ". Возможно он неисправен или не подключен.");
            }

            return GSMConnect;
        }

        /// <summary>
        /// Opens the port through the base, then requires ConInf to be a GSMInfo; a failed cast
        /// closes the port again. Any failure sets resultTryConnect to 224. No dialing happens
        /// here, because SendArray dials on first use.
        /// </summary>
        public override bool Connect(object ConInf)
        {
            bool connected = base.Connect(ConInf);

            if (connected)
            {
                try
                {
                    _gsminfo = (GSMInfo)ConInf;
                }
                catch
                {
                    connected = false;
                    base.SafeClose();
                }
            }

            if (!connected)
            {
                resultTryConnect = 224;
            }

            return connected;
        }

        /// <summary>
        /// Tells the base port whether the text read so far is a complete answer to the text sent.
        /// The first CR past position 0 ends the first line; if that line with its CR equals the
        /// sent command (the echo), a second CR is required. Example: sent "ATZ\r" and read "ATZ\r"
        /// gives NoEnd, while "ATZ\r0\r" gives NoError. Read "\r\nOK\r" gives NoError because its
        /// first line is not the echo. With no CR at all the result is NoEnd.
        /// </summary>
        private int FindEndGSM(string sbIn, string sbOut)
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
        /// Closes the port through SafeClose without hanging up the call first.
        /// </summary>
        public void ClosePort()
        {
            SafeClose();
        }

        /// <summary>
        /// Отправка сообщения 
        /// </summary>
        /// <param name="OutBytes">Отправляемые байты</param>
        /// <returns>Ответ или null</returns>
        public override byte[] SendArray(Byte[] OutBytes)
        {
            // Nested calls made by TryConnectGSM land here and go straight to the port.
            if (fGSMConnecting)
            {//Если связь устанавливается то отправляем команду как есть без набора номера.
                return base.SendArray(OutBytes);
            }

            int MaxRepeatCopy;
            int AfteTimeCopy;

            // Not connected, so dial first with one repeat, 4000 for AfteTime and FindEndGSM. The
            // device's settings are restored afterwards even if dialing throws.
            if (!GSMConnect)
            {
                fGSMConnecting = true;
                FindEndDevice = FindE;
                MaxRepeatCopy = MaxRepeat;
                MaxRepeat = 1;
                AfteTimeCopy = AfteTime;
                AfteTime = 4000;
                FindE = FindEndGSM;
                try
                {
                    GSMConnect = TryConnectGSM();
                }
                catch (Exception)
                {
                    GSMConnect = false;
                }
                FindE = FindEndDevice;
                MaxRepeat = MaxRepeatCopy;
                AfteTime = AfteTimeCopy;
                fGSMConnecting = false;
            }

            if (GSMConnect)
            {
                // A null reply is probed with a bare AT, using one repeat and 1000 for AfteTime.
                // Any answer means the modem is back in command mode and the call is gone, so
                // GSMConnect is cleared and the next SendArray redials. No answer leaves the call
                // assumed up.
                byte[] resivGSM = base.SendArray(OutBytes);
                if (resivGSM == null)
                {
                    FindEndDevice = FindE;
                    MaxRepeatCopy = MaxRepeat;
                    MaxRepeat = 1;
                    FindE = FindEndGSM;
                    AfteTimeCopy = AfteTime;
                    AfteTime = 1000;
                    try
                    {
                        byte[] commandBytes = GetByteCommand("AT");
                        byte[] modemAnswer = base.SendArray(commandBytes);
                        if (modemAnswer != null)
                        {
                            GSMConnect = false;
                            Logging.Logger.AddMessage("GSM соединение оборвалось");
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
                // The data reply, null or not, is returned unchanged; the probe only updates the
                // call state.
                return resivGSM;
            }
            // Dialing failed, so nothing was sent.
            return null;
        }

        /// <summary>
        /// Hangs up a live call when the port is open. It waits 1 s, sends +++ and then ATH0, and
        /// resends ATH0 once when the answer is missing or not OK. It uses base.SendArray so that
        /// no redial starts, and GSMConnect ends false whatever the modem answered. MaxRepeat is
        /// saved and restored here but not changed.
        /// </summary>
        protected void DisconnectGSM()
        {
            fGSMConnecting = false;
            if (Connected)
            {
                if (GSMConnect)
                {
                    FindEndDevice = FindE;
                    int MaxRepeatCopy = MaxRepeat;
                    FindE = FindEndGSM;
                    try
                    {
                        History.Info("[COM " + _gsminfo.PortName + "] Разрываем соединение с номером  " + _gsminfo.Tel_Number);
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
                                History.Info("[COM " + _gsminfo.PortName + "] Соединение с номером  " + _gsminfo.Tel_Number + " разорвано");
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
                    GSMConnect = false;
                }
            }
            else
            {
            }
        }

        /// <summary>
        /// A null config hangs up and then returns false. Only an object whose runtime type is
        /// exactly GSMInfo is applied: it is stored, used as the base port settings and passed to
        /// SetPort, whose result is returned. Any exception gives false.
        /// </summary>
        public override bool SetConfig(object ConfigInfo)
        {
            try
            {
                if (ConfigInfo == null)
                {//если конфиг нулл нужно разорвать соединение
                    DisconnectGSM();
                }
                if ((ConfigInfo != null) && (ConfigInfo.GetType() == typeof(GSMInfo)))
                {
                    _gsminfo = (GSMInfo)ConfigInfo;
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

        /// <summary>
        /// Returns the GSMInfo from the last successful Connect or SetConfig, or null before
        /// either.
        /// </summary>
        public override object GetConfig()
        {
            return _gsminfo;
        }
        #endregion
    }
}
