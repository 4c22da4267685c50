/*
 * Decodes an archive header with a fixed layout: status and identification bytes, the content
 * mask, record counters, the last-modification time, running totals, and finally four decimal
 * exponents. Every field is read unconditionally in the order shown. ArchData later borrows both
 * the content mask and the dot array to decode each record.
 */
using System;

namespace DalteLix
{
    public class ArchHeader : Decoder
    {
        public Byte modified; // бит сброса СТАТУС=255
        public Byte crc;        // контрольный разряд суммы всех байт
        public Byte virtlNum;
        public Byte type;
        public Byte sset;
        public Byte timeBase;
        /// <summary>
        /// Bit i set means the record field handled by case i in ArchData is present.
        /// </summary>
        public UInt32 content;    // маска 1 -запись есть
        public UInt16 numRec;    // количество записей архива
        public UInt16 newRec;    // номер последней записи архива
        public UInt16 maxRec;    // максимальный размер архива в записях

        public DateTime update; // время последней модификации

        private Int32 v1;
        private Int32 v2;
        private Int32 v3;
        private Int32 g1;
        private Int32 g2;
        private Int32 g3;
        private Int32 tnar;
        /// <summary>
        /// Wider than the Int32 q kept in each record.
        /// </summary>
        private Int64 q;

        public double V1
        {
            get
            {
                return v1 / Math.Pow(10, dot[0]);
            }
        }
        public double V2
        {
            get
            {
                return v2 / Math.Pow(10, dot[1]);
            }
        }
        public double V3
        {
            get
            {
                return v3 / Math.Pow(10, dot[2]);
            }
        }
        public double G1
        {
            get
            {
                return g1 / Math.Pow(10, dot[0]);
            }
        }
        public double G2
        {
            get
            {
                return g2 / Math.Pow(10, dot[1]);
            }
        }
        public double G3
        {
            get
            {
                return g3 / Math.Pow(10, dot[2]);
            }
        }
        public double Tnar
        {
            get
            {
                // Fixed divisor of 100, unlike the exponent-scaled totals.
                return tnar / (double)100;
            }
        }
        public double Q
        {
            get
            {
                return q / Math.Pow(10, dot[3]);
            }
        }
        /// <summary>
        /// Starts as four zeros, which give a scale of 10^0 = 1, and is filled only by the last
        /// four reads of the constructor.
        /// </summary>
        internal byte[] dot = new byte[4];

        public ArchHeader(byte[] data, int index)
            : base(data, index)
        {
            this.modified = this.GetByte();
            this.crc = this.GetByte();
            this.virtlNum = this.GetByte();
            this.type = this.GetByte();
            this.sset = this.GetByte();
            this.timeBase = this.GetByte();
            this.content = this.GetUInt32();
            this.numRec = this.GetUInt16();
            this.newRec = this.GetUInt16();
            this.maxRec = this.GetUInt16();
            byte h = this.GetByte(); // часы
            byte m = this.GetByte(); // минуты
            byte s = this.GetByte(); // секунды
            byte d = this.GetByte(); // дни
            byte M = this.GetByte(); // месяцы
            byte y = this.GetByte(); // годы
            // Same century rule as ArchData: the two-digit year byte is added to the current year
            // with its last two digits dropped.
            this.update = new DateTime(y + DateTime.Now.Year / 100 * 100, M, d, h, m, s);

            this.v1 = this.GetInt32();
            this.v2 = this.GetInt32();
            this.v3 = this.GetInt32();
            this.g1 = this.GetInt32();
            this.g2 = this.GetInt32();
            this.g3 = this.GetInt32();
            this.tnar = this.GetInt32();
            this.q = this.GetInt64();
            // Read last, after the totals. Any property read relies on these bytes having been
            // set, and ArchData shares this same array.
            this.dot[0] = this.GetByte();
            this.dot[1] = this.GetByte();
            this.dot[2] = this.GetByte();
            this.dot[3] = this.GetByte();
        }
    }
}
