/*
 * Keeps one parameter object and one connector for each connection type and routes connect and
 * disconnect through the pair chosen by TypeConnect. The constructor fills two dictionaries keyed
 * by the same enum values, and ConnectInfo and ConnectSerial read the entry for the current
 * TypeConnect. Connect runs Connecting on a new thread, which opens the connector in the way its
 * type needs and raises ConnectEvent from its finally block. CancelConnecting sets a shared flag
 * that the waiting loops of the TCP server modes poll, then closes the connector on another
 * thread. ToString lists the properties produced by the converter named in the TypeConverter
 * attribute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.IO.Ports;
using LocalizedObbelix;
using System.ComponentModel;
using System.Reflection;
using Logging;
using System.Security;
using SerialTepl;
using SerialTepl.ConfigConnect;

namespace SerialObbelix.ConfigConnect
{
    /// <summary>
    /// Контейнер соединений.
    /// </summary>
    [TypeConverter(typeof(ConfigConnectEditor))]
    public class ConfigConnect
    {
        /// <param name="message">Текст сообщения журнала.</param>
        public delegate void LogEvent(string message);

        /// <param name="message">Текст сообщения журнала.</param>
        public event LogEvent OnLog;

        /// <summary>
        /// Конструктор контейнера,
        /// Создаётся содержимое контейнера соответсвующихй всем типам подключения. 
        /// </summary>
        public ConfigConnect()
        {
            // Connecting is wrapped once here, so every thread that Connect starts runs the same
            // method.
            mConnect += new ThreadStart(Connecting);
            ConnectInfos = new Dictionary<EnTypeConnect, object>();
            connectserial = new Dictionary<EnTypeConnect, IConnectorSerial>();

            // Each enum value gets its parameter object and connector up front, so switching
            // TypeConnect later only changes which existing pair is read and never builds a new
            // one.
            foreach (var itemen in Enum.GetValues(typeof(EnTypeConnect)))
            {
                EnTypeConnect item = (EnTypeConnect)itemen;
                switch (item)
                {
                    case EnTypeConnect.GSM:
                        GSMInfo gsm = new GSMInfo(1, 9600, "1", false, "8X", 6000, 50, 3, 8);
                        ConnectInfos.Add(item, gsm);
                        SerialGSM gsmch = new SerialGSM();
                        // The GSM connector starts with the timeouts and repeat count of its
                        // parameter object; Connecting later copies them back the other way after
                        // a successful connect.
                        gsmch.AfteTime = gsm.TimeOutAnswer;
                        gsmch.BefoTime = gsm.TimeOutAfter;
                        gsmch.MaxRepeat = gsm.MaxRepeat;
                        // The delegate is stored here and only handed to the GSM connector in
                        // Connecting, after its configuration has been applied.
                        fendgsm = FEndgsm;
                        connectserial.Add(item, gsmch);
                        break;
                    case EnTypeConnect.RS232:
                        RS232Info serial = new RS232Info(1, 9600, "1", "1", 8);
                        ConnectInfos.Add(item, serial);
                        SeriallPort port = new SeriallPort();
                        connectserial.Add(item, port);
                        break;
                    case EnTypeConnect.TCPClient:
                        TCPInfo tp = new TCPInfo("192.168.1.1", 3000);
                        ConnectInfos.Add(item, tp);
                        SerialTCPClient scl = new SerialTCPClient();
                        connectserial.Add(item, scl);
                        break;
                    case EnTypeConnect.TCPServer:
                        TCPInfo tpr = new TCPInfo("192.168.1.1", 3000, true);
                        ConnectInfos.Add(item, tpr);
                        SerialTCPServer serverti = new SerialTCPServer();
                        connectserial.Add(item, serverti);
                        break;
                    case EnTypeConnect.TCPServerID:
                        TCPServerIDInfo serverInfo = new TCPServerIDInfo(4000,"0");
                        ConnectInfos.Add(item, serverInfo);
                        ProxySerialTCP proxyserial = new ProxySerialTCP();
                        connectserial.Add(item, proxyserial);
                        break;


                    case EnTypeConnect.TFTPMeltera:
                        TCPInfo tftp = new TCPInfo("192.168.1.1", 3000);
                        ConnectInfos.Add(item, tftp);
                        SerialTFTPMeltera stftp = new SerialTFTPMeltera();
                        connectserial.Add(item, stftp);
                        break;
                    case EnTypeConnect.UDP:
                        TCPInfo tpudp = new TCPInfo("192.168.1.1", 3000);
                        ConnectInfos.Add(item, tpudp);
                        SerialUDP udpsr = new SerialUDP();
                        connectserial.Add(item, udpsr);
                        break;
                    default:
                        break;
                }
                // An enum value that falls into the default case has no connector, and the check
                // stops the indexer from throwing KeyNotFoundException for it.
                if (connectserial.ContainsKey(item))
                    connectserial[item].History = new ReaderTepl.EventsHistory(3);
            }
            // No TypeConnectChange handler can be attached yet inside the constructor, so this
            // assignment only sets the starting type without notifying anyone.
            TypeConnect = EnTypeConnect.RS232;
        }

        private EnTypeConnect typconn;
        /// <summary>
        /// Варинат выбора типа создаваемого соединения.
        /// </summary>
        [LocalizedCategory("TypeConnectCategory", typeof(ConfigConnect))]
        [LocalizedDisplayName("TypeConnectName", typeof(ConfigConnect))]
        public EnTypeConnect TypeConnect
        {
            get
            {
                // The lock on this instance is the same one ConnectSerial takes, so a reader never
                // sees the type change halfway through a lookup.
                lock (this)
                    return typconn;
            }
            set
            {
                lock (this)
                {
                    typconn = value;
                    // Генерирует событие смены типа подключения.
                    if (TypeConnectChange != null)
                        try
                        {
                            // The handler runs while the lock is still held, and any exception it
                            // throws is swallowed so that the new type stays set.
                            TypeConnectChange.Invoke(this, null);
                        }
                        catch { }
                }
            }
        }

        /// <summary>
        /// Параметры создаваемого соединения в соответствии со значением редактора.
        /// </summary>
        public object ConnectInfo
        {
            get
            {
                // This throws KeyNotFoundException if TypeConnect holds a value that the
                // constructor did not register.
                return ConnectInfos[TypeConnect];
            }
        }

        /// <summary>
        /// Both dictionaries are filled only in the constructor and share the same keys, so an info
        /// object and its connector always come in pairs.
        /// </summary>
        Dictionary<EnTypeConnect, object> ConnectInfos;
        Dictionary<EnTypeConnect, IConnectorSerial> connectserial;

        /// <summary>
        /// Создаваемое соединение <see cref="IConnectorSerial"/> в соответствии со значением редактора.
        /// </summary>
        public IConnectorSerial ConnectSerial
        {
            get
            {
                lock (this)
                    return connectserial[TypeConnect];
            }
        }

        /// <summary>
        /// Only the most recent connect thread is kept; each call to Connect replaces it.
        /// </summary>
        System.Threading.Thread ThreadConnect;

        private FindEnd fendgsm;

        /// <summary>
        /// Written by Connect and CancelConnecting and read by the polling loops in Connecting on
        /// another thread.
        /// </summary>
        private bool IsCancelConnected;

        /// <summary>
        /// Создаёт соединение в соответсвии с <see cref="TypeConnect"/> и его параметрами.
        /// Работает в отдельном потоке. Асинхронная функция.
        /// </summary>
        public void Connect()
        {
            // The flag is reset before the thread starts, otherwise an earlier cancel would end
            // the TCP server wait loops right away.
            IsCancelConnected = false;
            ThreadConnect = new Thread(mConnect);
            ThreadConnect.Start();
        }

        ThreadStart mConnect;

        /// <summary>
        /// Отменяет процесс соединения в процессе установки. Применяется при ошибках соединения
        /// </summary>
        public void CancelConnecting()
        {
            // The flag is set before the closing thread starts, so the wait loops in Connecting
            // stop on their next check even if closing takes a while.
            IsCancelConnected = true;
            // Closing runs on its own thread so the caller does not block; the TCP server
            // connector is closed with Close here, while Disconnect calls Shutdown on it.
            new Thread(() =>
            {
                switch(TypeConnect)
                {
                    case EnTypeConnect.TCPServer:
                        SerialTCPServer server = ConnectSerial as SerialTCPServer;
                        server.Close();
                        break;
                    default:
                        Disconnect();
                        break;
                }
                
            }).Start();
        }

        /// <summary>
        /// Закрывает соединение.
        /// </summary>
        public void Disconnect()
        {
            switch (TypeConnect)
            {
                case EnTypeConnect.TCPServer:
                    SerialTCPServer server = ConnectSerial as SerialTCPServer;
                    server.Shutdown();
                    break;
                default:
                    // The configuration is cleared before the port is closed, so a later connect
                    // starts from the settings that Connecting applies.
                    ConnectSerial.SetConfig(null);
                    ConnectSerial.Close();
                    break;
            }
            // The connector is passed as sender, so handlers can read its state after the close.
            ConnectEvent(ConnectSerial, null);
        }

        /// <summary>
        /// Функция проверки конца пакета с помощью таймаута на ответ, особый режим для GSM соединения.
        /// </summary>
        /// <param name="sbIn">Не используется.</param>
        /// <param name="sbOut">Не используется.</param>
        /// <returns>Ноль.</returns>
        private int FEndgsm(string sbIn, string sbOut)
        {
            return ErrorFindEnd.NoError;
        }

        /// <summary>
        /// Генерирует событие добавления сообщения в журнал.
        /// </summary>
        /// <param name="message">Текст сообщения журнала.</param>
        private void Log(string message)
        {
            if (OnLog != null)
                OnLog(message);
        }

        /// <summary>
        /// <see cref="mConnect"/> Процесс соединения. Внимательно следите за гарантированным вызовом события <see cref="ConnectEvent"/>.
        /// </summary>
        private void Connecting()
        {
            // Every path through the switch, including the early break when the listening port
            // cannot be opened, ends in the finally block that raises ConnectEvent.
            try
            {
                switch (TypeConnect)
                {
                    case EnTypeConnect.GSM:
                        if (ConnectSerial.Connect(ConnectInfo))
                        {
                            GSMInfo gsmin = ConnectInfo as GSMInfo;
                            // After the connector has connected, its repeat count and timeouts are
                            // written into the GSM parameters, so SetConfig below applies those
                            // values and not the defaults.
                            gsmin.MaxRepeat = ConnectSerial.MaxRepeat;
                            gsmin.TimeOutAfter = ConnectSerial.BefoTime;
                            gsmin.TimeOutAnswer = ConnectSerial.AfteTime;
                            if (ConnectSerial.SetConfig(ConnectInfo))
                            {
                                SerialGSM gsm = ConnectSerial as SerialGSM;
                                gsm.FindE = fendgsm;
                                // A single zero byte is sent once the configuration is set; if
                                // GSMConnect is still false after that, the port is closed again
                                // and the attempt ends without a connection.
                                gsm.SendArray(new byte[] { 0x00 });
                                if (!gsm.GSMConnect)
                                {
                                    gsm.ClosePort();
                                }
                            }
                        }
                        break;
                    case EnTypeConnect.TCPServer:
                        // The return value is ignored here; the loop below decides, polling once a
                        // second until Connected turns true or CancelConnecting sets the flag.
                        ConnectSerial.Connect(ConnectInfo);
                        while ((!ConnectSerial.Connected) && (!IsCancelConnected))
                        {
                            Thread.Sleep(1000);
                        }
                        break;
                    case EnTypeConnect.TCPServerID:

                        // A listening server is started and the first client whose identifier
                        // matches the configured one becomes the inner client of the proxy
                        // connector.
                        ThreadStart sthrlisteningclients = null;
                        {// Настраиваем контролируемое соединение и сервер и запускаем его в отдельном потоке.
                            var info = ConnectInfo as TCPServerIDInfo;
                            // The listener accepts on every local address, using the port from the
                            // server parameters.
                            TcpListener listen = new TcpListener(IPAddress.Any, info.Port);
                            List<Thread> active_threads = new List<Thread>();
                            var serial = ConnectSerial as ProxySerialTCP;
                            // The proxy gets an empty TCPInfo as its configuration; the real
                            // socket is handed over later through InnerClient.
                            serial.SetConfig(new TCPInfo());
                            // Shared between this thread, the listening thread and the client
                            // threads; once it is true the threads stop looping and the listener
                            // is closed.
                            bool suspending = false;
                            try
                            {
                                listen.Start();
                            }
                            catch (SocketException ese)
                            {

                                Log("Не удалось открыть порт! " + ese.Message);
                                // This break leaves the whole switch, so no listening thread is
                                // started, and the finally block still raises ConnectEvent.
                                break;
                            }
                            sthrlisteningclients = new ThreadStart(delegate
                            {
                                // Every thread that is started registers itself in this list, so
                                // the shutdown loop below can abort any of them still running.
                                lock (active_threads)
                                    active_threads.Add(Thread.CurrentThread);
                                try
                                {
                                    while (!suspending)
                                    {
                                        // AcceptTcpClient blocks; when the listener is stopped
                                        // during shutdown it throws SocketException, which is
                                        // logged only if shutdown was not already under way.
                                        TcpClient cli = listen.AcceptTcpClient();
                                        NetworkStream cli_stream = cli.GetStream();
                                        string rem_addr = cli.Client.RemoteEndPoint.ToString();
                                        // Each client is handled on its own thread, so a client
                                        // that is slow to send its identifier does not hold up the
                                        // accept loop.
                                        new Thread(delegate()
                                        {
                                            lock (active_threads) active_threads.Add(Thread.CurrentThread);
                                            Log("Новое соединение с адреса " + rem_addr);
                                            try
                                            {
                                                string ID = null;
                                                // The loop waits in steps of 500 ms until any data
                                                // arrives; the first read of up to 128 bytes,
                                                // decoded as ASCII and trimmed, is taken as the
                                                // identifier, so bytes "42\r\n" give "42".
                                                while (ID == null)
                                                {
                                                    Thread.Sleep(500);
                                                    if (cli_stream.DataAvailable)
                                                    {
                                                        byte[] rc_msg = new byte[128];
                                                        ID = Encoding.ASCII.GetString(rc_msg, 0, cli_stream.Read(rc_msg, 0, rc_msg.Length)).Trim();
                                                    }
                                                }
                                                Log("Получено ID " + ID + " с адреса " + rem_addr);
                                                // Only an exact, case-sensitive match with the
                                                // configured identifier is accepted.
                                                if (ID == info.ClientID)
                                                {
                                                    lock (active_threads)
                                                    {
                                                        // InnerClient is set under the same lock that the
                                                        // shutdown loop uses to check it, and the local
                                                        // references are cleared so the finally block does
                                                        // not close a socket that now belongs to the proxy.
                                                        serial.InnerClient = cli;
                                                        cli_stream = null;
                                                        cli = null;
                                                    }
                                                    return;
                                                }
                                                else
                                                    while (!suspending)
                                                    {
                                                        // A client with the wrong identifier stays connected
                                                        // and idle until shutdown, then its socket is closed
                                                        // in the finally block or the thread is aborted.
                                                        Thread.Sleep(500);
                                                    }
                                            }
                                            catch (ThreadAbortException)
                                            {
                                                // При принудительном закрытии закрываем потоки и процессы.
                                            }
                                            catch (Exception e)
                                            {
                                                Log("Ошибка работы с соединением " + rem_addr + "! " + e.Message);
                                            }
                                            finally
                                            {
                                                if (cli != null) try { cli.Close(); }
                                                    catch { }
                                                if (cli_stream != null) try { cli_stream.Close(); }
                                                    catch { }
                                                Log("Завершено соединение с адреса " + rem_addr);
                                                // During shutdown the list is left as it is while
                                                // the loop below walks it and aborts each thread.
                                                if (!suspending)
                                                    lock (active_threads)
                                                        active_threads.Remove(Thread.CurrentThread);
                                            }
                                        }).Start();
                                    }
                                }
                                catch (ThreadAbortException)
                                {
                                    // При принудительном закрытии
                                }
                                catch (SocketException ese)
                                {
                                    if (!suspending)
                                        Log("Не удалось прослушать новое соединение! " + ese.Message);
                                }
                                finally
                                {
                                    // Закрывается сервер.
                                    if (!suspending)
                                        lock (active_threads) active_threads.Remove(Thread.CurrentThread);
                                }
                            }); // Конец объявлениия прослушивающего потока.

                            try
                            {
                                // The finally block makes sure that the polling loop runs even if
                                // starting the listening thread throws.
                                new Thread(sthrlisteningclients).Start();
                            }
                            finally
                            {
                                // Checked every 100 ms: either a cancel or a matched client ends
                                // the wait.
                                while (true)
                                {
                                    lock (active_threads)
                                    {
                                        if (IsCancelConnected || serial.InnerClient != null) suspending = true;
                                    }
                                    if (suspending)
                                    {
                                        // The listener is stopped first, so the blocked accept
                                        // call fails and the listening thread exits.
                                        listen.Stop();
                                        lock (active_threads)
                                        {
                                            // The list is walked backwards under the lock, and
                                            // errors from Abort are ignored, so one thread that
                                            // has already finished does not stop the others from
                                            // being aborted.
                                            for (int i = active_threads.Count - 1; i >= 0; i--)
                                            {
                                                try { active_threads[i].Abort(); }
                                                catch { }
                                            }
                                        }
                                        break;
                                    }
                                    else
                                        Thread.Sleep(100);
                                }
                            }
                        }// Окончание подготовки и запуска прослушивающего потока.                       
                        break;
                    default:
                        // For the other types, the configuration is applied only when Connect
                        // reports success.
                        if (ConnectSerial.Connect(ConnectInfo))
                        {
                            ConnectSerial.SetConfig(ConnectInfo);
                        }
                        break;
                }
            }
            catch (ThreadAbortException)
            {
                // If the connect thread is aborted, the connector is closed so that it is not left
                // half-open.
                this.Disconnect();
            }
            finally
            {
                ConnectEvent(ConnectSerial, null);
            }
        }

        private EventHandler connectEvent;
        /// <summary>
        /// This is a plain delegate property and not an event, so assigning to it replaces every
        /// handler added before.
        /// </summary>
        public EventHandler ConnectEvent
        {
            get { return connectEvent; }
            set { connectEvent = value; }
        }

        private EventHandler typeConnectChange;
        /// <summary>
        /// Вызывается при смене типа соединения в редакторе свойств.
        /// </summary>
        public EventHandler TypeConnectChange
        {
            get { return typeConnectChange; }
            set { typeConnectChange = value; }
        }

        public override string ToString()
        {
            // GetConverter returns the converter named in the TypeConverter attribute, so the
            // listed properties are the ones the property editor shows for the current connection
            // type.
            TypeConverter converter = TypeDescriptor.GetConverter(this);
            PropertyDescriptorCollection propert = converter.GetProperties(null, this, null);
            string text = "";
            foreach (PropertyDescriptor item in propert)
            {
                // Each property adds a "name = value; " part, so two properties A = 1 and B = 2
                // produce "A = 1; B = 2; ".
                text += item.DisplayName + " = " + item.GetValue(this) + "; ";
            }
            return text;
        }
    }
}
