/*
 * Tests the heat meter record decoders on byte records built in the test itself. Record packs
 * fields little-endian after two foreign bytes, and the decoders are given start index 2.
 * CurrentValues and ArchHeader decode a record alone, while ArchData also takes a decoded
 * ArchHeader, whose content mask and decimal places decide which fields it reads and how they
 * scale.
 */
using System;
using System.Collections.Generic;
using DalteLix;
using Xunit;

namespace Tests
{
    /// <summary>Декодеры записей теплосчётчика на записях, собранных здесь (поля подряд, младшим байтом вперёд).</summary>
    public class DalteLixTests
    {
        /// <summary>Запись из частей: байты и числа в порядке полей.</summary>
        static byte[] Record(params object[] fields)
        {
            var bytes = new List<byte> { 0xAA, 0xBB };   // чужие байты перед записью: разбор идёт с индекса 2
            foreach (object f in fields)
                bytes.AddRange(f is byte b ? new[] { b } : f is short s ? BitConverter.GetBytes(s) : f is ushort u ? BitConverter.GetBytes(u)
                    : f is int i ? BitConverter.GetBytes(i) : f is uint ui ? BitConverter.GetBytes(ui) : BitConverter.GetBytes((long)f));
            return bytes.ToArray();
        }

        [Fact]
        public void CurrentValuesDecodesOnlyTheValuesItsMaskHolds()
        {
            // маска: V1 (бит 0), T1 (бит 6), P2 (бит 11), ошибки (бит 14)
            var cv = new CurrentValues(Record((byte)0x12, (1u << 0) | (1u << 6) | (1u << 11) | (1u << 14),
                123456, (byte)3, (short)6543, (byte)2, (byte)16, (byte)1, 0b101u, (byte)0), 2);

            // Each value in the record is followed by a decimal-places byte: 123456 with 3 gives
            // 123.456, 6543 with 2 gives 65.43, and 16 with 1 gives 1.6.
            Assert.Equal(123.456, cv.V1, 9);
            Assert.Equal(65.43, cv.T1, 9);
            Assert.Equal(1.6, cv.P2, 9);
            // V2 and Q are not in the mask, so nothing is read for them and they stay 0.
            Assert.Equal(0, cv.V2);
            Assert.Equal(0, cv.Q);
            // The error word 0b101 has bits 0 and 2 set, which the decoder reports as errors 1 and
            // 3.
            Assert.Equal("Ошибка 1, Ошибка 3", cv.E);
        }

        [Fact]
        public void ArchHeaderDecodesCountersTimeTotalsAndDecimalPoints()
        {
            var h = Header(1u | 2u | (1u << 7) | (1u << 14) | (1u << 15) | (1u << 16));
            // 1 | 2 | 0x80 | 0x4000 | 0x8000 | 0x10000 adds up to 0x1C083.
            Assert.Equal(new object[] { (uint)0x1C083, (ushort)100, (ushort)42, (ushort)1080 }, new object[] { h.content, h.numRec, h.newRec, h.maxRec });
            // The bytes 10, 30, 15, 11, 12, 26 are read as hour, minute, second, day, month, and
            // year after 2000.
            Assert.Equal(new DateTime(2026, 12, 11, 10, 30, 15), h.update);
            // 1000500 with two decimal places gives 10005.0, and 5000123 with three gives
            // 5000.123.
            Assert.Equal(10005.0, h.V1, 9);
            Assert.Equal(25.5, h.G1, 9);
            Assert.Equal(12.34, h.Tnar, 9);
            Assert.Equal(5000.123, h.Q, 9);
        }

        static ArchHeader Header(uint content) => new ArchHeader(Record((byte)0, (byte)0x5A, (byte)1, (byte)2, (byte)3, (byte)60, content,
            (ushort)100, (ushort)42, (ushort)1080, (byte)10, (byte)30, (byte)15, (byte)11, (byte)12, (byte)26,
            1000500, 0, 0, 2550, 0, 0, 1234, 5000123L, (byte)2, (byte)0, (byte)0, (byte)3), 2);

        [Fact]
        public void ArchDataDecodesTheFieldsTheHeaderContentNamesWithItsDecimalPoints()
        {
            // content: tnar, V1, T1, Q, ошибки, tmin
            ArchHeader header = Header(1u | 2u | (1u << 7) | (1u << 14) | (1u << 15) | (1u << 16));
            var rec = new ArchData(Record((byte)23, (byte)0, (byte)0, (byte)10, (byte)12, (byte)26, (byte)0x77,
                (byte)250, 1234, (short)655, 7000, 0x80000000u, (byte)120), 2, header);

            // The record's bytes 23, 0, 0, 10, 12, 26 give 23:00:00 on the 10th of December 2026.
            Assert.Equal(new DateTime(2026, 12, 10, 23, 0, 0), rec.dateTime);
            Assert.Equal(2.5, rec.Tnar, 9);
            // V1 1234 is scaled by the header's two decimal places to 12.34, and Q 7000 by three
            // to 7.0.
            Assert.Equal(12.34, rec.V1, 9);
            Assert.Equal(65.5, rec.T1, 9);
            Assert.Equal(7.0, rec.Q, 9);
            // Only bit 31 is set in 0x80000000, which the decoder reports as error 32.
            Assert.Equal("Ошибка 32", rec.E);
            Assert.Equal(1.2, rec.Tmin, 9);
            // V2 and P1 are not named in the header content, so they stay 0.
            Assert.Equal(0, rec.V2);
            Assert.Equal(0, rec.P1);
        }
    }
}
