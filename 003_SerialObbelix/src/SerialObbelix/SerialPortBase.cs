/*
 * Implements a serial-port connector. SerialPortBase holds the exchange settings (retry count,
 * reply deadline, pause after a reply), the end-of-reply check, the byte-tap callbacks and a
 * pin-state table that notifies subscribers on change; its virtual connection members do nothing
 * and report failure. SeriallPort fills these in over a TinySerialPort. Connect opens "COM" plus
 * the port number and applies line settings through SetPort, SetConfig reapplies settings on the
 * open port, and SendArray runs a write-then-read transaction with retries. SeriallPort's port
 * operations lock the instance, and because that lock is reentrant, Connect can call SafeConnect
 * and SetPort while already holding it.
 */
namespace SerialObbelix {
    using SerialTepl;
    
    
    /// <summary>
    /// Базовый класс протокола.
    /// </summary>
    [System.ComponentModel.TypeConverterAttribute(typeof(SerialObbelix.ConvertorSerialBase))]
    public abstract class SerialPortBase : SerialTepl.IConnectorSerial, ReaderTepl.IPinStateNotifier {
        
        /// <summary>
        /// Event journal; this class only stores it and hands it out through History and never
        /// writes to it.
        /// </summary>
        private ReaderTepl.EventsHistory history;
        
        /// <summary>
        /// Tap for outgoing bytes: SeriallPort.SendToPort calls it after each successful non-empty
        /// write and ignores any exception it throws.
        /// </summary>
        protected SerialTepl.SerialBytes _InfoSendBytes;
        
        /// <summary>
        /// Tap for reply bytes: SeriallPort.SendToPort calls it after each read pass that got at
        /// least one byte, whether or not the reply was complete, and ignores any exception it
        /// throws.
        /// </summary>
        protected SerialTepl.SerialBytes _InfoGetBytes;
        
        /// <summary>
        /// Reply deadline in milliseconds, counted from LastTimeWrite; with the default, a read
        /// pass gives up 1500 ms after the write.
        /// </summary>
        protected int _AfteTime = 1500;
        
        /// <summary>
        /// Number of write-and-read attempts per transaction; the loop test attempt++ &lt;
        /// MaxRepeat gives 3 attempts with the default, and 0 or less gives none, so SendArray
        /// returns null.
        /// </summary>
        protected int _MaxRepeat = 3;
        
        /// <summary>
        /// Pause in milliseconds taken after a read pass that got any bytes, before InfoGetBytes is
        /// called and before the next attempt or return.
        /// </summary>
        protected int _BefoTime = 50;
        
        /// <summary>
        /// End-of-reply test called with the sent and received text after every read call; a result
        /// of ErrorFindEnd.NoError ends reading and makes the transaction succeed.
        /// </summary>
        protected SerialTepl.FindEnd _FindE;
        
        /// <summary>
        /// Time of the latest write; the reply deadline AfteTime is measured from it.
        /// </summary>
        protected System.DateTime LastTimeWrite = System.DateTime.Now;
        
        /// <summary>
        /// Коллекция состояний всех пинов адаптера
        /// </summary>
        protected readonly System.Collections.Generic.IDictionary<Pin, PinState> pinStates;
        
        /// <summary>
        /// Subscribers called by ChangePinState with the sender, the pin and its new state.
        /// </summary>
        private ReaderTepl.PinStateChangedDelegate pinStateChanged;
        
        /// <summary>
        /// Every instance starts with TXD and RXD in the table, both Unknown, so ChangePinState
        /// accepts those two pins; subclasses may add more with AddSupportedPin.
        /// </summary>
        protected SerialPortBase() {
            pinStates = new System.Collections.Generic.Dictionary<Pin, PinState>();
            AddSupportedPin(Pin.TXD);
            AddSupportedPin(Pin.RXD);
        }
        
        [System.ComponentModel.BrowsableAttribute(false)]
        public SerialTepl.SerialBytes InfoSendBytes {
            get {
                return _InfoSendBytes;
            }
            set {
                _InfoSendBytes = value;
            }
        }
        
        [System.ComponentModel.BrowsableAttribute(false)]
        public SerialTepl.SerialBytes InfoGetBytes {
            get {
                return _InfoGetBytes;
            }
            set {
                _InfoGetBytes = value;
            }
        }
        
        [System.ComponentModel.BrowsableAttribute(false)]
        public virtual SerialTepl.FindEnd FindE {
            get {
                return _FindE;
            }
            set {
                _FindE = value;
            }
        }
        
        [LocalizedObbelix.LocalizedDisplayName("RepeatCountName", typeof(SerialObbelix.SerialPortBase))]
        [LocalizedObbelix.LocalizedDescription("RepeatCountDescript", typeof(SerialObbelix.SerialPortBase))]
        [LocalizedObbelix.LocalizedCategory("StandartCategoryName", typeof(SerialObbelix.SerialPortBase))]
        public int MaxRepeat {
            get {
                return _MaxRepeat;
            }
            set {
                _MaxRepeat = value;
            }
        }
        
        [LocalizedObbelix.LocalizedDescription("BefoTimeDescriptName", typeof(SerialObbelix.SerialPortBase))]
        [LocalizedObbelix.LocalizedCategory("StandartCategoryName", typeof(SerialObbelix.SerialPortBase))]
        [LocalizedObbelix.LocalizedDisplayName("BefoTimeName", typeof(SerialObbelix.SerialPortBase))]
        public int BefoTime {
            get {
                return _BefoTime;
            }
            set {
                _BefoTime = value;
            }
        }
        
        [LocalizedObbelix.LocalizedDisplayName("AfteTimeName", typeof(SerialObbelix.SerialPortBase))]
        [LocalizedObbelix.LocalizedDescription("AfteTimeDescriptName", typeof(SerialObbelix.SerialPortBase))]
        [LocalizedObbelix.LocalizedCategory("StandartCategoryName", typeof(SerialObbelix.SerialPortBase))]
        public int AfteTime {
            get {
                return _AfteTime;
            }
            set {
                _AfteTime = value;
            }
        }
        
        /// <summary>
        /// Сигнал DTR.
        /// </summary>
        public virtual bool DTR {
            // Ignores the value here; SeriallPort overrides it to drive the real line.
            set {
            }
        }
        
        /// <summary>
        /// Сигнал RTS.
        /// </summary>
        public virtual bool RTS {
            set {
            }
        }
        
        /// <summary>
        /// Журнал сообщений.
        /// </summary>
        [System.ComponentModel.BrowsableAttribute(false)]
        public ReaderTepl.EventsHistory History {
            get {
                return history;
            }
            set {
                history = value;
            }
        }
        
        /// <summary>
        /// Установка соединения.
        /// </summary>
        public virtual bool Connect(object ConInf) {
            // Base behaviour: no connection is made and false is returned.
            return false;
        }
        
        /// <summary>
        /// Признак установленного соединения.
        /// </summary>
        /// <value>
        /// <c>true</c> if connected; otherwise, <c>false</c>.
        /// </value>
        [System.ComponentModel.BrowsableAttribute(false)]
        public virtual bool Connected {
            get {
                return false;
            }
        }
        
        /// <summary>
        /// Закрытие соединения.
        /// </summary>
        public virtual void Close() {
        }
        
        /// <summary>
        /// Установка параметров обмена.
        /// </summary>
        public virtual bool SetConfig(object ConfigInfo) {
            // Base behaviour: nothing is applied and false is returned, which also makes the
            // two-argument SendArray return null.
            return false;
        }
        
        /// <summary>
        /// Возвращает текущий конфиг порта
        /// </summary>
        public virtual object GetConfig() {
            return null;
        }
        
        /// <summary>
        /// Выполняет транзакцию обмена с портом
        /// </summary>
        /// <param name="OutBytes">
        /// Передаваемые байты.
        /// </param>
        public virtual byte[] SendArray(byte[] OutBytes) {
            return null;
        }
        
        /// <summary>
        /// Отсроченная транзакция, при которой соединение разрывается после посылки запроса и устанавливается непосредственно перед отсылкой ответа
        /// </summary>
        public virtual byte[] SendArray(byte[] OutBytes, object readParam) {
            // Applies the read configuration before sending; SeriallPort overrides this and
            // applies it after writing instead.
            if (SetConfig(readParam)) {
                return SendArray(OutBytes);
            }
            return null;
        }
        
        /// <value>
        /// The pin state changed.
        /// </value>
        [System.ComponentModel.BrowsableAttribute(false)]
        public ReaderTepl.PinStateChangedDelegate PinStateChanged {
            get {
                return pinStateChanged;
            }
            set {
                pinStateChanged = value;
            }
        }
        
        /// <summary>
        /// Получение состояния пина адаптера.
        /// </summary>
        public virtual PinState QueryPinState(Pin pin) {
            // An unregistered pin reports Unknown rather than throwing from the dictionary
            // indexer.
            if (!pinStates.ContainsKey(pin)) {
                return PinState.Unknown;
            }
            lock (pinStates) {
                return pinStates[pin];
            }
        }
        
        /// <summary>
        /// Все доступные пины на адаптере
        /// </summary>
        [System.ComponentModel.BrowsableAttribute(false)]
        public Pin[] SuppotredPins {
            get {
                // Copies the keys, so callers get a snapshot that later AddSupportedPin calls do
                // not change.
                return System.Linq.Enumerable.ToArray(pinStates.Keys);
            }
        }
        
        /// <summary>
        /// Добавление пина в коллекцию срабатывания событий.
        /// </summary>
        protected void AddSupportedPin(Pin pin) {
            // Registering a pin twice is ignored, so an existing state is never reset to Unknown.
            if (pinStates.ContainsKey(pin)) {
                return;
            }
            pinStates.Add(pin, PinState.Unknown);
        }
        
        /// <summary>
        /// Изменение состояния пина с уведомлением подписчиков.
        /// </summary>
        protected void ChangePinState(Pin pin, PinState newState) {
            // Unregistered pins are ignored, and so is a repeat of the stored state, so
            // subscribers hear only changes.
            if (!pinStates.ContainsKey(pin) || pinStates[pin] == newState) {
                return;
            }
            // Blink is reported but never stored. The stored state therefore stays at its previous
            // value, Unknown for TXD and RXD, and every later Blink differs from it again; each
            // Blink call notifies subscribers, e.g. once per received byte.
            if (newState != PinState.Blink) {
                lock (pinStates) {
                    pinStates[pin] = newState;
                }
            }
            if (PinStateChanged != null) {
                PinStateChanged(this, pin, newState);
            }
        }
        
        /// <summary>
        /// Запись сообщения в лог.
        /// </summary>
        protected void Log(string proc_name, string message) {
            // Writes entries as "[type full name] [proc_name] message", so a subclass logs under
            // its own type name.
            Logging.Logger.AddMessage(string.Format("[{0}] [{1}] {2}", GetType().FullName, proc_name, message));
        }
    }
    
    /// <summary>
    /// Connector for a local COM port built on TinySerialPort. It keeps the last applied RS232Info
    /// for GetConfig and runs all port work under lock(this).
    /// </summary>
    public class SeriallPort : SerialObbelix.SerialPortBase, System.IDisposable {
        
        /// <summary>
        /// Underlying port; its Connected property both reports and, when assigned, opens or closes
        /// the port.
        /// </summary>
        private TinySerialPort innerPort;
        
        /// <summary>
        /// Per-connection line-signal state: Initialized is true from SafeConnect until the first
        /// SetPort that succeeds in reaching the signal step, and OptoMode is the mode fixed by
        /// that call.
        /// </summary>
        private struct Signals {
            
            public bool Initialized;
            
            public bool OptoMode;
        }
        
        private SeriallPort.Signals signals;
        
        /// <summary>
        /// Size of the receive buffer and the cap on bytes per reply; a read pass stops when it
        /// fills.
        /// </summary>
        private const int MaxByteIn = 32768;
        
        /// <summary>
        /// Last configuration accepted by Connect or SetConfig; GetConfig returns it.
        /// </summary>
        protected SerialObbelix.RS232Info rsInfo;
        
        public SeriallPort() {
            // No port name is given until SafeConnect assigns one.
            innerPort = new TinySerialPort(null) { RxTimeout = 30, TxTimeout = 30 };
            signals = default(SeriallPort.Signals);
        }
        
        /// <summary>
        /// Сигнал DTR.
        /// </summary>
        public override bool DTR {
            // Ignored while the port is closed or in opto mode, where SetPort has already fixed
            // DTR and RTS.
            set {
                lock (this) {
                    if (!signals.OptoMode && Opened) {
                        innerPort.SignalDTR = value;
                    }
                }
            }
        }
        
        /// <summary>
        /// Сигнал RTS.
        /// </summary>
        public override bool RTS {
            // Same rule as DTR: only a non-opto, open port gets the new RTS level.
            set {
                lock (this) {
                    if (!signals.OptoMode && Opened) {
                        innerPort.SignalRTS = value;
                    }
                }
            }
        }
        
        public override string ToString() {
            lock (this) {
                // For example "COM Port: COM3" when open and "COM Port: closed" otherwise.
                return string.Format("COM Port: {0}", Opened ? innerPort.PortName : "closed");
            }
        }
        
        private bool Opened {
            get {
                return innerPort.Connected;
            }
        }
        
        /// <value>
        /// <c>true</c> if connected; otherwise, <c>false</c>.
        /// </value>
        public override bool Connected {
            get {
                return Opened;
            }
        }
        
        /// <summary>
        /// Ищет номер COM-порта, описание драйвера которого содержит все заданные строки.
        /// </summary>
        public static int FindPortByDriverName(params string[] matches) {
            // Queries WMI for Win32_SerialPort devices.
            using (System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher("SELECT * FROM WIN32_SerialPort")) {
                System.Management.ManagementObjectCollection ports;
                try {
                    ports = searcher.Get();
                } catch (System.Exception ex) {
                    Logging.Logger.Warn(ex, "Не удалось получить список доступных портов системы!");
                    // A failed query is treated like no match, and the caller gets 0.
                    return 0;
                }
                foreach (System.Management.ManagementBaseObject port in ports) {
                    object deviceId = port["DeviceID"];
                    if (deviceId == null) {
                        continue;
                    }
                    string deviceName = deviceId.ToString();
                    int portNumber;
                    // Keeps only devices whose DeviceID is "COM" followed by an integer; "COM5"
                    // gives 5, and a DeviceID that fails to parse is skipped.
                    if (!deviceName.StartsWith("COM", System.StringComparison.InvariantCulture) || !int.TryParse(deviceName.Remove(0, 3), out portNumber)) {
                        continue;
                    }
                    object caption = port["Caption"];
                    if (caption == null) {
                        continue;
                    }
                    // Matching ignores case: both the caption and each search string are lowered,
                    // so with matches "usb" and "serial" a caption "USB Serial Port (COM5)"
                    // matches.
                    string captionText = caption.ToString().ToLowerInvariant();
                    bool allFound = true;
                    // Every string must occur as a substring; with no strings at all, the first
                    // COM device with a caption is returned.
                    foreach (string match in matches) {
                        if (captionText.IndexOf(match.ToLowerInvariant(), System.StringComparison.InvariantCulture) < 0) {
                            allFound = false;
                            break;
                        }
                    }
                    if (allFound) {
                        return portNumber;
                    }
                }
            }
            // 0 means no port matched.
            return 0;
        }
        
        /// <summary>
        /// Открывает последовательный порт с заданными именем.
        /// </summary>
        private bool SafeConnect(string portName) {
            // Any port already open is closed first, so each connect starts from a closed port.
            SafeClose();
            lock (this) {
                // Marks the connection as fresh so the next SetPort sets DTR and RTS for the
                // chosen mode.
                signals.Initialized = true;
                innerPort.PortName = portName;
                innerPort.Connected = true;
                // Opening is tried by setting Connected, and success is checked by reading it
                // back.
                if (!innerPort.Connected) {
                    Logging.Logger.Error(string.Format("Не удалось открыть порт {0}!", portName));
                    return false;
                }
                Logging.Logger.Info(string.Format("Порт {0} открыт!", portName));
            }
            return true;
        }
        
        /// <summary>
        /// Закрывает последовательный порт.
        /// </summary>
        protected bool SafeClose() {
            lock (this) {
                // A port that is not open is still told to disconnect, but false is returned and
                // nothing is logged.
                if (!Opened) {
                    innerPort.Connected = false;
                    return false;
                }
                innerPort.Connected = false;
                Logging.Logger.Info(string.Format("Порт {0} закрыт!", innerPort.PortName));
            }
            return true;
        }
        
        /// <summary>
        /// Установка параметров COM-порта.
        /// </summary>
        public bool SetPort(int speed, bool oddControl, string stopBit, int dataBit) {
            // A true flag selects Even parity and false selects None; opto mode is off.
            return SetPort(speed, oddControl ? EParity.Even : EParity.None, stopBit, dataBit, false);
        }
        
        /// <summary>
        /// Установка параметров COM-порта.
        /// </summary>
        public bool SetPort(int speed, EParity parity, string stopBit, int dataBit, bool optoMode) {
            lock (this) {
                // Settings can only be applied to an open port; otherwise nothing changes and
                // false is returned.
                if (!Connected) {
                    return false;
                }
                TinySerialPort.ParityType parityType = TinySerialPort.ParityType.None;
                // Odd, Even, Space and Mark map directly; any other value leaves None.
                switch (parity) {
                    case EParity.Odd:
                        parityType = TinySerialPort.ParityType.Odd;
                        break;
                    case EParity.Even:
                        parityType = TinySerialPort.ParityType.Even;
                        break;
                    case EParity.Space:
                        parityType = TinySerialPort.ParityType.Space;
                        break;
                    case EParity.Mark:
                        parityType = TinySerialPort.ParityType.Mark;
                        break;
                }
                TinySerialPort.StopBitsType stopBits = TinySerialPort.StopBitsType.One;
                // Both "1.5" and "1,5" give 1.5 stop bits and "2" gives two; any other text, null
                // included, gives one.
                switch (stopBit) {
                    case "1.5":
                    case "1,5":
                        stopBits = TinySerialPort.StopBitsType.OnePointFive;
                        break;
                    case "2":
                        stopBits = TinySerialPort.StopBitsType.Two;
                        break;
                }
                try {
                    innerPort.Speed = speed;
                    innerPort.Parity = parityType;
                    innerPort.DataBits = dataBit;
                    innerPort.StopBits = stopBits;
                    // Only the first SetPort after a connect fixes the mode: opto mode drives DTR
                    // low and RTS high, normal mode the reverse. Later calls change speed and
                    // framing but keep the mode and lines.
                    if (signals.Initialized) {
                        signals.OptoMode = optoMode;
                        signals.Initialized = false;
                        innerPort.SignalDTR = !optoMode;
                        innerPort.SignalRTS = optoMode;
                    }
                } catch (System.Exception ex) {
                    // Any failure while applying settings is logged with the intended values and
                    // reported as false, even when some settings were already applied.
                    Logging.Logger.Warn(ex, string.Format("Ошибка установки параметров порта: {0}, {1}, {2}, {3}", speed, dataBit, parityType, stopBits));
                    return false;
                }
            }
            return true;
        }
        
        /// <summary>
        /// Освобождает неуправляемые ресурсы, используемые объектом, перед тем, как объект будет уничтожен сборщиком мусора, и освобождает управляемые ресурсы.
        /// </summary>
        /// <filterpriority>
        /// 2
        /// </filterpriority>
        public void Dispose() {
            // Disposing only closes the port; the object can still be reconnected afterwards.
            SafeClose();
        }
        
        /// <summary>
        /// Закрывает соединение с портом.
        /// </summary>
        public override void Close() {
            SafeClose();
        }
        
        /// <summary>
        /// Выполняет транзакцию обмена с портом
        /// </summary>
        /// <param name="OutBytes">
        /// Передаваемые байты.
        /// </param>
        /// <param name="readParam">
        /// Конфиг порта для отсроченной транзакции
        /// </param>
        /// <param name="useReadParam">
        /// Использование конфига до или после послыки байт-сообщения
        /// </param>
        private byte[] SendToPort(byte[] OutBytes, object readParam, bool useReadParam) {
            // attempt counts the write-and-read passes against MaxRepeat.
            int attempt = 0;
            byte[] buffer = new byte[MaxByteIn];
            System.Text.StringBuilder received = new System.Text.StringBuilder();
            System.Text.StringBuilder sent = new System.Text.StringBuilder(OutBytes.Length);
            // Each byte becomes the char with the same code (0 to 255), so FindE compares sent and
            // received data as strings.
            foreach (byte b in OutBytes) {
                sent.Append(System.Convert.ToChar(b));
            }
            lock (this) {
                try {
                    // The loop repeats while the port stays open and attempts remain; a pass that
                    // reaches the deadline or a full buffer without a match starts over with a new
                    // write.
                    while (Connected && attempt++ < MaxRepeat) {
                        int count = 0;
                        received.Clear();
                        // Stale input is discarded before a non-empty write so it cannot be taken
                        // for the reply; an empty OutBytes keeps the buffers and just listens.
                        if (OutBytes.Length > 0 && !innerPort.DiscardBuffers()) {
                            return null;
                        }
                        // The deadline clock starts just before the write, so AfteTime covers the
                        // write as well as the wait for a reply.
                        LastTimeWrite = System.DateTime.Now;
                        if (!innerPort.WriteBuffer(OutBytes)) {
                            return null;
                        }
                        if (OutBytes.Length > 0) {
                            ChangePinState(Pin.TXD, PinState.Blink);
                        }
                        if (InfoSendBytes != null && OutBytes.Length > 0) {
                            try {
                                InfoSendBytes(OutBytes);
                            } catch {
                            }
                        }
                        // For a deferred transaction the read configuration is applied 300 ms
                        // after the request, before any reply byte is read; those 300 ms count
                        // against AfteTime.
                        if (useReadParam) {
                            System.Threading.Thread.Sleep(300);
                            SetConfig(readParam);
                        }
                        bool found = false;
                        do {
                            // Bytes are read one at a time so FindE can judge the reply after each
                            // byte; a return of 0 keeps polling until the deadline, and any value
                            // other than 0 or 1 aborts with null.
                            int read = innerPort.Read(buffer, count, 1);
                            if (read == 1) {
                                if (OutBytes.Length > 0) {
                                    ChangePinState(Pin.RXD, PinState.Blink);
                                }
                                count++;
                                received.Append(System.Convert.ToChar(buffer[count - 1]));
                            } else if (read != 0) {
                                return null;
                            }
                            // FindE also runs after a read that returned nothing, so a reply
                            // already complete is still recognised.
                            if (FindE(sent.ToString(), received.ToString()) == SerialTepl.ErrorFindEnd.NoError) {
                                found = true;
                            }
                        } while (Connected && !found
                            && System.DateTime.Now.Subtract(LastTimeWrite).TotalMilliseconds < AfteTime
                            && count < MaxByteIn);
                        // The reply is trimmed to the bytes actually read; a pass with no bytes
                        // gives an empty array and skips the pause and callback.
                        byte[] answer = new byte[count];
                        System.Array.Copy(buffer, answer, count);
                        if (count > 0) {
                            System.Threading.Thread.Sleep(BefoTime);
                            if (InfoGetBytes != null) {
                                try {
                                    InfoGetBytes(answer);
                                } catch {
                                }
                            }
                        }
                        // Only a reply accepted by FindE is returned; a partial one is dropped and
                        // the next attempt rewrites the request.
                        if (found) {
                            return answer;
                        }
                    }
                } catch (System.InvalidOperationException) {
                    // This exception closes the port, so later calls see Connected as false until
                    // Connect is called again.
                    SafeClose();
                } catch (System.Threading.ThreadAbortException) {
                } catch (System.Exception ex) {
                    // Any other error is logged, and the transaction ends with null like the other
                    // failures.
                    Logging.Logger.Error(ex, "Неопределенная ошибка при транзакции в последовательном порте");
                }
            }
            return null;
        }
        
        public override byte[] SendArray(byte[] OutBytes) {
            // Plain transaction: the current configuration is used for both request and reply.
            return SendToPort(OutBytes, null, false);
        }
        
        public override byte[] SendArray(byte[] OutBytes, object readparam) {
            // Deferred transaction: the request goes out with the current settings and readparam
            // is applied before reading; readparam then stays in rsInfo.
            return SendToPort(OutBytes, readparam, true);
        }
        
        /// <summary>
        /// Установка параметров обмена.
        /// </summary>
        public override bool Connect(object ConInf) {
            // RadioUSBInfo is converted to an RS232Info with its port, speed, stop bit, parity and
            // data bits; other types must already be RS232Info.
            if (ConInf is RadioUSBInfo) {
                RadioUSBInfo radioInfo = ConInf as RadioUSBInfo;
                rsInfo = new SerialObbelix.RS232Info(radioInfo.PortName, radioInfo.Speed, radioInfo.StopBit, radioInfo.Parity, radioInfo.DataBits);
            } else {
                rsInfo = ConInf as SerialObbelix.RS232Info;
            }
            if (rsInfo == null) {
                return false;
            }
            lock (this) {
                // "COM" is put in front of PortName, so a port number such as 3 opens COM3.
                // Settings are applied only if the open succeeds.
                return SafeConnect("COM" + rsInfo.PortName)
                    && SetPort(rsInfo.Speed, rsInfo.Parity2, rsInfo.StopBit, rsInfo.DataBits, rsInfo.OptoMode);
            }
        }
        
        /// <summary>
        /// Установка параметров обмена.
        /// </summary>
        public override bool SetConfig(object ConfigInfo) {
            SerialObbelix.RS232Info info;
            if (ConfigInfo is RadioUSBInfo) {
                RadioUSBInfo radioInfo = ConfigInfo as RadioUSBInfo;
                info = new SerialObbelix.RS232Info(radioInfo.PortName, radioInfo.Speed, radioInfo.StopBit, radioInfo.Parity, radioInfo.DataBits);
            } else {
                info = ConfigInfo as SerialObbelix.RS232Info;
            }
            if (info == null) {
                return false;
            }
            // rsInfo is updated before SetPort runs, so GetConfig returns the new settings even
            // when applying them fails, for example on a closed port.
            rsInfo = info;
            return SetPort(rsInfo.Speed, rsInfo.Parity2, rsInfo.StopBit, rsInfo.DataBits, rsInfo.OptoMode);
        }
        
        /// <summary>
        /// Возвращает текущий конфиг порта
        /// </summary>
        public override object GetConfig() {
            // Returns null until Connect or SetConfig has been given a usable configuration.
            return rsInfo;
        }
    }
}
