/*
 * Wraps System.IO.Ports.SerialPort behind setter-style properties and methods that report failure
 * through return values and the log instead of exceptions. PortName is only stored until Connected
 * is set to true, which copies it to the port and opens it. Read, WriteBuffer and DiscardBuffers
 * need an open port and return an error result otherwise.
 */
namespace SerialObbelix
{
    using System;
    using System.IO.Ports;

    /// <summary>
    /// Последовательный порт под SeriallPort: открытие, параметры, сигналы и чтение/запись
    /// через System.IO.Ports.SerialPort. Имя порта передаётся как есть ("COM1").
    /// </summary>
    public class TinySerialPort
    {
        /// <summary>
        /// The order must stay None, Odd, Even, Mark, Space, because the Parity setter casts this
        /// enum straight to System.IO.Ports.Parity, whose values follow the same order.
        /// </summary>
        public enum ParityType { None, Odd, Even, Mark, Space }

        /// <summary>
        /// This enum is not cast: System.IO.Ports.StopBits also has None, so its numbers differ,
        /// and the StopBits setter maps each value by name.
        /// </summary>
        public enum StopBitsType { One, OnePointFive, Two }

        private readonly SerialPort port = new SerialPort();

        public TinySerialPort(string portName)
        {
            // The name is only kept here; it reaches the port when Connected is set to true, which
            // lets it change between closing and reopening.
            PortName = portName;
        }

        /// <summary>Таймаут чтения байта, мс.</summary>
        public int RxTimeout
        {
            get { return port.ReadTimeout; }
            set { port.ReadTimeout = value; }
        }

        /// <summary>Таймаут записи, мс.</summary>
        public int TxTimeout
        {
            get { return port.WriteTimeout; }
            set { port.WriteTimeout = value; }
        }

        public string PortName { get; set; }

        /// <summary>
        /// Порт открыт. Установка в true открывает порт с именем PortName, в false - закрывает.
        /// </summary>
        public bool Connected
        {
            get { return port.IsOpen; }
            set
            {
                // Callers learn about failures only by reading Connected afterwards, because
                // errors are logged here and not rethrown.
                try
                {
                    if (!value) port.Close();
                    else if (!port.IsOpen)
                    {
                        // The name is copied only when the port is closed, since SerialPort does
                        // not allow PortName to change while it is open.
                        port.PortName = PortName;
                        port.Open();
                    }
                }
                catch (Exception ex)
                {
                    Logging.Logger.Warn(ex, "Порт " + PortName);
                }
            }
        }

        public int Speed
        {
            set { port.BaudRate = value; }
        }

        public ParityType Parity
        {
            set { port.Parity = (Parity)value; }
        }

        public int DataBits
        {
            set { port.DataBits = value; }
        }

        public StopBitsType StopBits
        {
            // Any value other than One or Two, including OnePointFive, ends in the last branch.
            set { port.StopBits = value == StopBitsType.One ? System.IO.Ports.StopBits.One : value == StopBitsType.Two ? System.IO.Ports.StopBits.Two : System.IO.Ports.StopBits.OnePointFive; }
        }

        // У псевдотерминала (pty) нет модемных линий: отказ установки сигнала порт не роняет.
        public bool SignalDTR
        {
            set { SetSignal(() => port.DtrEnable = value); }
        }

        public bool SignalRTS
        {
            set { SetSignal(() => port.RtsEnable = value); }
        }

        private static void SetSignal(Action set)
        {
            // The exception is logged at Debug level only, and the port stays usable.
            try { set(); }
            catch (Exception ex) { Logging.Logger.Debug(ex, "Сигнал порта не установлен"); }
        }

        /// <summary>Очищает буферы приема и передачи.</summary>
        public bool DiscardBuffers()
        {
            try
            {
                port.DiscardInBuffer();
                port.DiscardOutBuffer();
                return true;
            }
            catch (Exception ex)
            {
                Logging.Logger.Warn(ex, "DiscardBuffers");
                return false;
            }
        }

        public bool WriteBuffer(byte[] buffer)
        {
            try
            {
                port.Write(buffer, 0, buffer.Length);
                return true;
            }
            catch (Exception ex)
            {
                Logging.Logger.Warn(ex, "WriteBuffer");
                return false;
            }
        }

        /// <summary>
        /// Читает до count байт: число прочитанных, 0 - за RxTimeout ничего не пришло, -1 - ошибка порта.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            try
            {
                // This returns as soon as at least one byte is available, so the result can be
                // smaller than count. A result of 0 comes only from a read timeout, and
                // SerialPort's default timeout is infinite until RxTimeout is set.
                return port.Read(buffer, offset, count);
            }
            catch (TimeoutException)
            {
                return 0;
            }
            catch (Exception ex)
            {
                Logging.Logger.Warn(ex, "Read");
                return -1;
            }
        }
    }
}
