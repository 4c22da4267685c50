/*
 * Decodes one archive record from a byte buffer. It needs an already decoded ArchHeader, which
 * supplies two things: the content mask that decides which quantities the record holds, and the
 * decimal exponents used to scale them. The constructor reads a timestamp and a check byte, then
 * walks the mask bit by bit and reads each present field in ascending bit order. Fields whose bit
 * is clear keep their default of zero, so their properties report 0. The public properties turn
 * the raw integers into doubles on every access, using either a fixed divisor or a power of ten
 * taken from the header.
 */
using System;

namespace DalteLix
{
    public class ArchData : Decoder
    {
        /// <summary>
        /// Built from a two-digit year byte plus the current century; see the constructor.
        /// </summary>
        public DateTime dateTime;
        private Byte crc;
        private Byte tnar;

        private Int32 v1;
        private Int32 v2;
        private Int32 v3;
        private Int32 g1;
        private Int32 g2;
        private Int32 g3;

        private Int16 t1;
        private Int16 t2;
        private Int16 t3;
        private Int16 t4;
        private Byte p1;
        private Byte p2;
        private Byte p3;

        private Int32 q;
        private UInt32 err32;
        private Byte[] range = new Byte[3];
        private Byte tmin;
        private Byte tmax;
        private Byte tdT;
        private Byte tpow;
        private Byte tall;

        /// <summary>
        /// Holds the same array instance as the header's dot, not a copy. Index 0 scales V1 and G1,
        /// index 1 scales V2 and G2, index 2 scales V3 and G3, and index 3 scales Q.
        /// </summary>
        private byte[] dot; // массив точностей десятикратных

        public double Tnar
        {
            get
            {
                return tnar / (double)100;
            }
        }
        public double V1
        {
            get
            {
                // Example: v1 = 12345 with dot[0] = 2 gives 12345 / 10^2 = 123.45; with dot[0] = 0
                // the raw value comes back unchanged.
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

        public double T1
        {
            get
            {
                // Temperatures use a fixed divisor of 10 regardless of the header exponents, so t1
                // = 215 reads as 21.5, and the signed Int16 allows negative values.
                return t1 / (double)10;
            }
        }
        public double T2
        {
            get
            {
                return t2 / (double)10;
            }
        }
        public double T3
        {
            get
            {
                return t3 / (double)10;
            }
        }
        public double T4
        {
            get
            {
                return t4 / (double)10;
            }
        }
        public double P1
        {
            get
            {
                // Pressures are unsigned bytes divided by 10, so they range from 0 to 25.5.
                return p1 / (double)10;
            }
        }
        public double P2
        {
            get
            {
                return p2 / (double)10;
            }
        }
        public double P3
        {
            get
            {
                return p3 / (double)10;
            }
        }
        public double Q
        {
            get
            {
                // Q uses the fourth exponent, dot[3], which no other property here shares.
                return q / Math.Pow(10, dot[3]);
            }
        }

        public uint Err32
        {
            get
            {
                return err32;
            }
        }
        public string E
        {
            get
            {
                // A new CurrentErrors is built from err32 on every read, so the text follows
                // whatever raw value is stored.
                return new CurrentErrors(err32).AllErrorsToString();
            }
        }
        public double Tmin
        {
            get
            {
                // These five values share the same fixed divisor of 100 as Tnar, so a raw byte of
                // 250 reads as 2.5.
                return tmin / (double)100;
            }
        }
        public double Tmax
        {
            get
            {
                return tmax / (double)100;
            }
        }
        public double TdT
        {
            get
            {
                return tdT / (double)100;
            }
        }
        public double Tpow
        {
            get
            {
                return tpow / (double)100;
            }
        }
        public double Tall
        {
            get
            {
                return tall / (double)100;
            }
        }

        public ArchData(byte[] data, int index, ArchHeader archHeader)
            : base(data, index)
        {
            // Taken first so the getters can scale. The header must be fully constructed, because
            // its dot array is filled only at the end of its own constructor.
            this.dot = archHeader.dot;
            byte h = this.GetByte(); // часы
            byte m = this.GetByte(); // минуты
            byte s = this.GetByte(); // секунды
            byte d = this.GetByte(); // дни
            byte M = this.GetByte(); // месяцы
            byte y = this.GetByte(); // годы
            // Integer division followed by multiplication drops the last two digits of the current
            // year, leaving the start of the century, and the two-digit year is added to that. A
            // record from the previous century, read just after a century change, is placed a
            // hundred years ahead. DateTime throws ArgumentOutOfRangeException if any byte is out
            // of range, such as month 0 or hour 24.
            this.dateTime = new DateTime(y + DateTime.Now.Year / 100 * 100, M, d, h, m, s);
            this.crc = this.GetByte();
            UInt32 content = archHeader.content;
            // mask starts at bit 0 and doubles each pass, so on pass i it equals 2^i and tests
            // exactly bit i of content.
            uint mask = 1;
            // Bits 22 through 31 have no case, so a set bit there consumes no bytes.
            for (int i = 0; i < 32; i++)
            {
                // Example: content = 6 sets bits 1 and 2, so only v1 and then v2 are read and
                // every other field stays zero.
                if ((content & mask) == mask)
                {
                    // The reads happen in ascending bit order whatever order the cases are written
                    // in. Changing which field a bit number reads, or its width, would shift every
                    // later field in the record.
                    switch (i)
                    {
                        case 0:
                            this.tnar = this.GetByte();
                            break;
                        case 1:
                            this.v1 = this.GetInt32();
                            break;
                        case 2:
                            this.v2 = this.GetInt32();
                            break;
                        case 3:
                            this.v3 = this.GetInt32();
                            break;
                        case 4:
                            this.g1 = this.GetInt32();
                            break;
                        case 5:
                            this.g2 = this.GetInt32();
                            break;
                        case 6:
                            this.g3 = this.GetInt32();
                            break;
                        case 7:
                            this.t1 = this.GetInt16();
                            break;
                        case 8:
                            this.t2 = this.GetInt16();
                            break;
                        case 9:
                            this.t3 = this.GetInt16();
                            break;
                        case 10:
                            this.t4 = this.GetInt16();
                            break;
                        case 11:
                            this.p1 = this.GetByte();
                            break;
                        case 12:
                            this.p2 = this.GetByte();
                            break;
                        case 13:
                            this.p3 = this.GetByte();
                            break;
                        case 14:
                            this.q = this.GetInt32();
                            break;
                        case 15:
                            this.err32 = this.GetUInt32();
                            break;
                        case 16:
                            this.tmin = this.GetByte();
                            break;
                        case 17:
                            this.tmax = this.GetByte();
                            break;
                        case 18:
                            this.tdT = this.GetByte();
                            break;
                        case 19:
                            this.tpow = this.GetByte();
                            break;
                        case 20:
                            // Bit 20 is the only entry that takes three consecutive bytes.
                            this.range[0] = this.GetByte();
                            this.range[1] = this.GetByte();
                            this.range[2] = this.GetByte();
                            break;
                        case 21:
                            this.tall = this.GetByte();
                            break;
                    }
                }
                // After bit 31 the unsigned multiply wraps to 0, but the loop has already made its
                // 32 passes.
                mask *= 2;
            }
        }
    }
}
