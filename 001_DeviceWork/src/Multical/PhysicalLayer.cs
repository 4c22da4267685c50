namespace Multical
{
    /// <summary>
    /// Константы, определяющие поведение физического протокола Multical 601.
    /// </summary>
    public class PhysicalLayer
    {
        /// <summary>
        /// Константа стартового байта пакета отправляемого в прибор.
        /// </summary>
        public const byte RequestStartByte = 0x80;

        /// <summary>
        /// Константа стартового байта пакета, приходящего от прибора.
        /// </summary>
        public const byte ResponseStartByte = 0x40;

        /// <summary>
        /// Константа стопового байта пакета.
        /// </summary>
        public const byte StopByte = 0x0D;

        /// <summary>
        /// Константа сетевого адреса счетчика Multical 601.
        /// </summary>
        public const byte DestinationAddress = 0x3F;
    }
}
