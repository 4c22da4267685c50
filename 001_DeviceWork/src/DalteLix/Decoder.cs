using System;

namespace DalteLix
{
    /// <summary>
    /// Разбор записи прибора: поля читаются подряд от заданного индекса, многобайтные - младшим байтом вперёд.
    /// </summary>
    public abstract class Decoder
    {
        private readonly byte[] data;
        private int index;

        /// <summary>
        /// index is where the first field starts. Every getter reads at the current position and
        /// then leaves index just past the bytes it consumed.
        /// </summary>
        protected Decoder(byte[] data, int index)
        {
            this.data = data;
            this.index = index;
        }

        protected byte GetByte()
        {
            return data[index++];
        }

        protected Int16 GetInt16()
        {
            // The position moves before the read. If the read fails near the end of data, index
            // has already advanced by 2; the wider getters behave the same way.
            index += 2;
            return BitConverter.ToInt16(data, index - 2);
        }

        protected UInt16 GetUInt16()
        {
            index += 2;
            return BitConverter.ToUInt16(data, index - 2);
        }

        protected Int32 GetInt32()
        {
            index += 4;
            return BitConverter.ToInt32(data, index - 4);
        }

        protected UInt32 GetUInt32()
        {
            index += 4;
            return BitConverter.ToUInt32(data, index - 4);
        }

        protected Int64 GetInt64()
        {
            index += 8;
            return BitConverter.ToInt64(data, index - 8);
        }
    }

    /// <summary>
    /// Ошибки прибора из 32-битного слова ошибок: бит n - ошибка с номером n + 1.
    /// </summary>
    public class CurrentErrors
    {
        private readonly uint errors;

        public CurrentErrors(uint errors)
        {
            this.errors = errors;
        }

        /// <summary>
        /// Список ошибок, установленных в слове, через запятую ("Нет ошибок", если слово нулевое).
        /// </summary>
        public string AllErrorsToString()
        {
            var names = new System.Collections.Generic.List<string>();
            // Bit 0 maps to error 1, so errors = 0x5 gives "Ошибка 1, Ошибка 3".
            for (int bit = 0; bit < 32; bit++)
                if ((errors & (1u << bit)) != 0) names.Add("Ошибка " + (bit + 1));
            return names.Count == 0 ? "Нет ошибок" : string.Join(", ", names);
        }
    }
}
