/*
 * Decodes a block of current measured values. The block holds a set descriptor byte, a 32-bit
 * mask, and then, for each set mask bit in ascending order, a raw value followed by its own
 * decimal-exponent byte. Unlike the archive record, every quantity carries its own exponent rather
 * than sharing one from a header, and bit 0 here maps to V1. Quantities whose bit is clear stay
 * zero, so their properties report 0. The properties scale on each access as raw / 10^exponent.
 */
using System;

// структура входных аналоговых значений
namespace DalteLix
{
    public class CurrentValues : Decoder
    {
        private byte set; // 0b0xBBBGGG
                          // BBB - набор получаемых величин
                          // GGG - количество групп данных
        private UInt32 mask; // маск входных аналоговых значений

        // полученные величины m*10^-p
        private Int32 v1;
        private byte v1Dot;
        private Int32 v2;
        private byte v2Dot;
        private Int32 v3;
        private byte v3Dot;

        private Int32 g1;
        private byte g1Dot;
        private Int32 g2;
        private byte g2Dot;
        private Int32 g3;
        private byte g3Dot;

        private Int16 t1;
        private byte t1Dot;
        private Int16 t2;
        private byte t2Dot;
        private Int16 t3;
        private byte t3Dot;
        private Int16 t4;
        private byte t4Dot;

        private byte p1;
        private byte p1Dot;
        private byte p2;
        private byte p2Dot;
        private byte p3;
        private byte p3Dot;

        private Int32 q;
        private byte qDot;

        private UInt32 err32;
        private byte err32Dot;

        public double V1
        {
            get
            {
                // Example: v1 = 12345 and v1Dot = 3 give 12.345; because the exponent is an
                // unsigned byte, the divisor is at least 1.
                return v1 / Math.Pow(10, v1Dot);
            }
        }
        public double V2
        {
            get
            {
                return v2 / Math.Pow(10, v2Dot);
            }
        }
        public double V3
        {
            get
            {
                return v3 / Math.Pow(10, v3Dot);
            }
        }

        public double G1
        {
            get
            {
                return g1 / Math.Pow(10, g1Dot);
            }
        }
        public double G2
        {
            get
            {
                return g2 / Math.Pow(10, g2Dot);
            }
        }

        public double G3
        {
            get
            {
                return g3 / Math.Pow(10, g3Dot);
            }
        }

        public double T1
        {
            get
            {
                // t1 = -57 with t1Dot = 1 gives -5.7, because the Int16 is signed.
                return t1 / Math.Pow(10, t1Dot);
            }
        }

        public double T2
        {
            get
            {
                return t2 / Math.Pow(10, t2Dot);
            }
        }

        public double T3
        {
            get
            {
                return t3 / Math.Pow(10, t3Dot);
            }
        }

        public double T4
        {
            get
            {
                return t4 / Math.Pow(10, t4Dot);
            }
        }

        public double P1
        {
            get
            {
                // The raw byte is at most 255, so any fractional precision comes only from p1Dot.
                return p1 / Math.Pow(10, p1Dot);
            }
        }

        public double P2
        {
            get
            {
                return p2 / Math.Pow(10, p2Dot);
            }
        }

        public double P3
        {
            get
            {
                return p3 / Math.Pow(10, p3Dot);
            }
        }

        public double Q
        {
            get
            {
                return q / Math.Pow(10, qDot);
            }
        }

        internal uint Err32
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
                // The error text is rebuilt from err32 through CurrentErrors on each read.
                return new CurrentErrors(err32).AllErrorsToString();
            }
        }

        public CurrentValues(byte[] data, int index)
            : base(data, index)
        {
            // set and mask come before any value, so they must be read before the loop below
            // consumes the value bytes.
            this.set = this.GetByte();
            this.mask = this.GetUInt32();
            uint m = 1;
            // m equals 2^i on pass i and tests one bit per pass; bits 15 to 31 have no case and
            // consume nothing.
            for (int i = 0; i < 32; ++i)
            {
                // Example: mask = 0x41 sets bits 0 and 6, so V1 and its exponent are read, then T1
                // and its exponent.
                if ((this.mask & m) == m)
                {
                    switch (i)
                    {
                        case 0:
                            // Each case reads the value and then its exponent byte; dropping
                            // either read would misalign every later field.
                            this.v1 = this.GetInt32();
                            this.v1Dot = this.GetByte();
                            break;
                        case 1:
                            this.v2 = this.GetInt32();
                            this.v2Dot = this.GetByte();
                            break;
                        case 2:
                            this.v3 = this.GetInt32();
                            this.v3Dot = this.GetByte();
                            break;
                        case 3:
                            this.g1 = this.GetInt32();
                            this.g1Dot = this.GetByte();
                            break;
                        case 4:
                            this.g2 = this.GetInt32();
                            this.g2Dot = this.GetByte();
                            break;
                        case 5:
                            this.g3 = this.GetInt32();
                            this.g3Dot = this.GetByte();
                            break;
                        case 6:
                            this.t1 = this.GetInt16();
                            this.t1Dot = this.GetByte();
                            break;
                        case 7:
                            this.t2 = this.GetInt16();
                            this.t2Dot = this.GetByte();
                            break;
                        case 8:
                            this.t3 = this.GetInt16();
                            this.t3Dot = this.GetByte();
                            break;
                        case 9:
                            this.t4 = this.GetInt16();
                            this.t4Dot = this.GetByte();
                            break;
                        case 10:
                            this.p1 = this.GetByte();
                            this.p1Dot = this.GetByte();
                            break;
                        case 11:
                            this.p2 = this.GetByte();
                            this.p2Dot = this.GetByte();
                            break;
                        case 12:
                            this.p3 = this.GetByte();
                            this.p3Dot = this.GetByte();
                            break;
                        case 13:
                            this.q = this.GetInt32();
                            this.qDot = this.GetByte();
                            break;
                        case 14:
                            // err32 is also followed by an exponent byte; Err32 and E ignore it,
                            // but the byte is still consumed.
                            this.err32 = this.GetUInt32();
                            this.err32Dot = this.GetByte();
                            break;
                    }
                }
                m *= 2;
            }
        }
    }
}
