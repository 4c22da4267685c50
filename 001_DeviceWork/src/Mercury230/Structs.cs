namespace Mercury230
{
    /// <summary>
    /// Members after OK take 1 to 4 implicitly, and ChannelClosed is 5 explicitly. Inserting a
    /// member before it would give two members the value 5.
    /// </summary>
    public enum AnswerCode : byte
    {
        /// <summary>
        /// нормальное выполнение
        /// </summary>
        OK = 0x00,
        /// <summary>
        /// неверная команда или параметр
        /// </summary>
        WrongCommandOrParameter,
        /// <summary>
        /// внутренняя ошибка счетчика
        /// </summary>
        IntenalError,
        /// <summary>
        /// нет прав
        /// </summary>
        NoPremissions,
        /// <summary>
        /// время счетчика можно было менять только 1 раз в сутки
        /// </summary>
        ClocksAlreadyChandedToday,
        /// <summary>
        /// канал закрыт
        /// </summary>
        ChannelClosed = 0x05,
        /// <summary>
        /// неизвестная ошибка
        /// </summary>
        UnknownError = 0xFF
    }
}
