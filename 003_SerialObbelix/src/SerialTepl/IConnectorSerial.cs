namespace SerialTepl
{
    /// <summary>
    /// Поиск конца ответа: sbIn - посланные байты, sbOut - принятые (по символу на байт).
    /// Возвращает код <see cref="ErrorFindEnd"/>: 0 - конец найден, 1 - ждать дальше, 2 - ошибка контрольной суммы.
    /// </summary>
    public delegate int FindEnd(string sbIn, string sbOut);

    /// <summary>
    /// Уведомление о посланных или принятых байтах.
    /// </summary>
    public delegate void SerialBytes(byte[] bytes);

    /// <summary>
    /// Канал связи с прибором (COM-порт, TCP, UDP, модемы...).
    /// </summary>
    public interface IConnectorSerial
    {
        /// <summary>Установка соединения.</summary>
        bool Connect(object ConInf);
        /// <summary>Закрытие соединения.</summary>
        void Close();
        /// <summary>Установка параметров обмена.</summary>
        bool SetConfig(object ConfigInfo);
        /// <summary>Текущий конфиг порта.</summary>
        object GetConfig();
        /// <summary>Признак установленного соединения.</summary>
        bool Connected { get; }
        /// <summary>Пауза перед посылкой, мс.</summary>
        int BefoTime { get; set; }
        /// <summary>Время ожидания ответа, мс.</summary>
        int AfteTime { get; set; }
        /// <summary>Число попыток.</summary>
        int MaxRepeat { get; set; }
        SerialBytes InfoSendBytes { get; set; }
        SerialBytes InfoGetBytes { get; set; }
        FindEnd FindE { get; set; }
        bool DTR { set; }
        bool RTS { set; }
        /// <summary>Журнал сообщений.</summary>
        ReaderTepl.EventsHistory History { get; set; }
        /// <summary>Транзакция обмена: запрос и ответ (null - ответа нет).</summary>
        byte[] SendArray(byte[] OutBytes);
        /// <summary>Отсроченная транзакция с конфигом чтения.</summary>
        byte[] SendArray(byte[] OutBytes, object readparam);
    }

    /// <summary>
    /// Пины адаптера.
    /// </summary>
    public enum Pin
    {
        TXD,
        RXD
    }

    /// <summary>
    /// Состояние пина адаптера.
    /// </summary>
    public enum PinState
    {
        Unknown,
        /// <summary>Кратковременное срабатывание (передача/прием байт).</summary>
        Blink
    }
}
