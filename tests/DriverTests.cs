/*
 * Tests each meter driver against a handler that plays the meter. TcpPeer wraps a function from
 * request frame to reply, and Connected wires the driver to that peer. Each test checks the
 * returned qualities, values and times, plus the raw requests the peer recorded. The handlers
 * build replies with Frames helpers and the local encoders Bcd, Kmp and Be, and answer the fixed
 * data described in their summaries. Values and Times flatten an archive result into arrays.
 * Failed archive calls return a single ParametrValue, which the tests cast directly to read its
 * quality.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DeviceWork;
using Xunit;
using static Tests.DeviceBaseTests;

namespace Tests
{
    /// <summary>
    /// Драйверы счётчиков через SerialTCPClient и собеседника в тесте, отвечающего кадрами, построенными здесь.
    /// </summary>
    public class DriverTests
    {
        /// <summary>
        /// Month starts for the monthly archive checks; the range Oct1 to Dec1 spans three records.
        /// </summary>
        static readonly DateTime Dec1 = new DateTime(2026, 12, 1), Oct1 = new DateTime(2026, 10, 1);

        /// <summary>
        /// Archive results come back as object and enumerate as ParametrValue; these helpers keep
        /// only the values as double, or only the times, in the order returned.
        /// </summary>
        static double[] Values(object arh) => ((IEnumerable)arh).Cast<ParametrValue>().Select(v => Convert.ToDouble(v.Value)).ToArray();
        static DateTime[] Times(object arh) => ((IEnumerable)arh).Cast<ParametrValue>().Select(v => v.Time).ToArray();

        [Fact]
        public void Mercury230MonthlyArchiveSetTimeAndWrongArchiveType()
        {
            using (var peer = new TcpPeer(Mercury230Meter))
            {
                var meter = Connected(new Mercury230.Mercury230(), peer.Port);
                // Type "3" asks for the monthly archive. The handler answers 39h, 3Ah and 3Bh with
                // 115.5, 120 and 123.456, and these arrive in date order from Oct1 to Dec1.
                object arh = meter.GetArhPar("1", "AF1", "3", "", "", Oct1, Dec1);
                Assert.Equal(new[] { 115.5, 120.0, 123.456 }, Values(arh));
                Assert.Equal(new[] { Oct1, Oct1.AddMonths(1), Dec1 }, Times(arh));

                Assert.Equal(192, meter.NewCurrPar("1", "d", "", "", "", new DateTime(2026, 12, 11, 12, 0, 0)).Qualit);
                // The set-time request is address 1, command 03h, 0Ch, then BCD seconds 00,
                // minutes 00, hours 12, a weekday byte, day 11, month 12, year 26 and a trailing
                // 01h, matching the 12:00 time passed in.
                Assert.Equal(new byte[] { 1, 3, 0x0C, 0x00, 0x00, 0x12, 0x05, 0x11, 0x12, 0x26, 0x01 }, peer.Requests.Last().Take(11));

                // Type "5" is not accepted for AF1, so the result is one ParametrValue with
                // quality 4.
                Assert.Equal(4, ((ParametrValue)meter.GetArhPar("1", "AF1", "5", "", "", Oct1, Dec1)).Qualit);
            }
        }

        /// <summary>
        /// Packs a two-digit decimal into one BCD byte, for example 26 → 2*16 + 6 = 26h; only 0 to
        /// 99 fit.
        /// </summary>
        static byte Bcd(int v) => (byte)(v / 10 * 16 + v % 10);

        /// <summary>
        /// Меркурий 230, повторяющий запрос перед ответом (эхо): последняя получасовая запись (08h 13h) - 11.12.2026 10:00
        /// по адресу 1000h; запись по адресу (06h) - на 30 минут раньше за каждые 16 байт до него, A+ = 1400h.
        /// </summary>
        static byte[] Mercury230Echo(byte[] req)
        {
            byte[] reply = Mercury230Meter(req);
            // Command 08h 13h asks for the newest half-hour record; the reply gives its address
            // 1000h and its time, 10:00 on 11.12.26 in BCD.
            if (Frames.CrcOk(req) && req[1] == 0x08 && req[2] == 0x13)
                reply = Frames.WithCrc(req[0], 0x10, 0x00, 0, Bcd(10), Bcd(0), Bcd(11), Bcd(12), Bcd(26), 0);
            if (Frames.CrcOk(req) && req[1] == 0x06)
            {
                // Each record is 16 bytes and half an hour apart. Address 0FE0h is (1000h - 0FE0h)
                // / 16 = 2 records back, so 10:00 - 60 min = 09:00.
                DateTime t = new DateTime(2026, 12, 11, 10, 0, 0).AddMinutes(-30 * ((0x1000 - (req[3] << 8 | req[4])) / 16));
                // The record carries BCD hour, minute, day, month and year, then the byte 30 and
                // the A+ value 1400h, padded with six zero bytes.
                reply = Frames.WithCrc(new byte[] { req[0], 0, Bcd(t.Hour), Bcd(t.Minute), Bcd(t.Day), Bcd(t.Month), Bcd(t.Year - 2000), 30, 0x14, 0x00 }.Concat(new byte[6]).ToArray());
            }
            // Every reply is prefixed with a copy of the request, so the driver has to skip its
            // own echo before parsing; no answer stays null rather than becoming a bare echo.
            return reply == null ? null : req.Concat(reply).ToArray();
        }

        [Fact]
        public void Mercury230HalfHourArchiveReadsPastTheEcho()
        {
            using (var peer = new TcpPeer(Mercury230Echo))
            {
                DateTime nine = new DateTime(2026, 12, 11, 9, 0, 0);
                // From 09:00 to 10:00 there are three half-hour slots; all three come back with
                // quality 192, so each record was parsed past its echo.
                object arh = Connected(new Mercury230.Mercury230(), peer.Port).GetArhPar("1", "AF1", "4", "", "", nine, nine.AddHours(1));
                Assert.Equal(new[] { nine, nine.AddMinutes(30), nine.AddHours(1) }, Times(arh));
                Assert.All(((IEnumerable)arh).Cast<ParametrValue>(), v => Assert.Equal(192, v.Qualit));
            }
        }

        /// <summary>Меркурий 200: ответ - адрес (4 байта), команда, данные, CRC16.</summary>
        static byte[] MerkuryMeter(byte[] req)
        {
            if (req.Length < 7 || !Frames.CrcOk(req)) return null;
            // The monthly value depends on the month byte req[5]: 9 gives BCD 001100.00, 0Ah gives
            // 001150.50, and any other value gives 001200.25. The test pairs these with Oct1, Nov1
            // and Dec1 as 1100, 1150.5 and 1200.25.
            byte[] month = req.Length > 5 && req[5] == 9 ? new byte[] { 0x00, 0x11, 0x00, 0x00 } : req[5] == 0x0A ? new byte[] { 0x00, 0x11, 0x50, 0x50 } : new byte[] { 0x00, 0x12, 0x00, 0x25 };
            byte[] data;
            // Dispatches on the command byte after the four address bytes; unknown commands get no
            // answer.
            switch (req[4])
            {
                // BCD 2295, 0123 and 000450 come back as U 229.5, I 1.23 and P 0.45 in the group
                // test below.
                case 0x63: data = new byte[] { 0x22, 0x95, 0x01, 0x23, 0x00, 0x04, 0x50 }; break;
                // Two four-byte BCD tariffs, 00123456 → 1234.56 and 00007890 → 78.9, then eight
                // zero bytes.
                case 0x27: data = new byte[] { 0x00, 0x12, 0x34, 0x56, 0x00, 0x00, 0x78, 0x90 }.Concat(new byte[8]).ToArray(); break;
                case 0x21: data = new byte[] { 0x05, 0x10, 0x30, 0x00, 0x11, 0x12, 0x26 }; break;
                case 0x32: data = month.Concat(new byte[12]).ToArray(); break;
                case 0x02: data = new byte[0]; break;
                default: return null;
            }
            // Each reply repeats the request's address and command ahead of its data, then gets a
            // CRC.
            return Frames.WithCrc(req.Take(5).Concat(data).ToArray());
        }

        [Fact]
        public void MerkuryReadsVoltage()
        {
            using (var peer = new TcpPeer(MerkuryMeter))
            {
                ParametrValue u = Connected(new MerkurryWork.Merkury(), peer.Port).GetCurrPar("1", "U", "", "", "");
                Assert.Equal(192, u.Qualit);
                Assert.Equal(229.5, (double)u.Value, 6);
                // The address "1" is sent as four big-endian bytes, 00 00 00 01, before command
                // 63h.
                Assert.Equal(new byte[] { 0, 0, 0, 1, 0x63 }, peer.Requests[0].Take(5));
            }
        }

        [Fact]
        public void MerkuryGroupsReadsArchivesMonthsAndWritesOnlyTime()
        {
            using (var peer = new TcpPeer(MerkuryMeter))
            {
                var meter = Connected(new MerkurryWork.Merkury(), peer.Port);
                var pvs = new[] { "U", "I", "P", "T1", "T2" }.Select(n => new ParamVal { NameP1 = "1", NameP2 = n }).ToArray();
                meter.GetCurrPars(pvs);
                Assert.Equal(new[] { 229.5, 1.23, 0.45, 1234.56, 78.9 }, pvs.Select(p => Math.Round((double)p.val.Value, 6)));
                Assert.Equal(new byte[] { 0x27, 0x63 }, peer.Requests.Select(r => r[4]));

                object arh = meter.GetArhPar("1", "T1", "3", "", "", Oct1, Dec1);
                Assert.Equal(new[] { 1100.0, 1150.5, 1200.25 }, Values(arh));
                Assert.Equal(new[] { Oct1, Oct1.AddMonths(1), Dec1 }, Times(arh));

                Assert.Equal(192, meter.NewCurrPar("1", "D", "", "", "", new DateTime(2026, 12, 11, 12, 0, 0)).Qualit);
                // The time is written with command 02h: weekday 05, BCD hours 12, minutes 00 and
                // seconds 00, then day 11, month 12 and year 26.
                Assert.Equal(new byte[] { 0, 0, 0, 1, 0x02, 0x05, 0x12, 0x00, 0x00, 0x11, 0x12, 0x26 }, peer.Requests.Last().Take(12));
                Assert.Equal(4, meter.NewCurrPar("1", "U", "", "", "", 230).Qualit);
            }
        }

        /// <summary>СЭ-3: регистры в BCD; status - регистр состояния датчиков температуры; K (264h) = 000001.500000, как его пишет NewCurrPar.</summary>
        static Func<byte[], byte[]> Se3Meter(byte status) => req =>
        {
            // Only 11-byte frames with a valid CRC are answered; the address fills the first four
            // bytes and the function the fifth.
            if (req.Length != 11 || !Frames.CrcOk(req)) return null;
            // Function 6 is answered with the request's first nine bytes under a fresh CRC; the
            // write checks below rely on this acknowledgement.
            if (req[4] == 6) return Frames.WithCrc(req.Take(9).ToArray());
            byte[] data;
            // Function 65h, the archive read, maps to -1; any other function is dispatched on the
            // big-endian register in bytes 5 and 6.
            switch (req[4] == 0x65 ? -1 : req[5] << 8 | req[6])
            {
                // The integer part of V1 is BCD 00001234; the fraction comes from 204h as 56,
                // giving 1234.56.
                case 0x200: data = new byte[] { 0x00, 0x00, 0x12, 0x34 }; break;
                case 0x204: data = new byte[] { 0x56, 0x00, 0x00, 0x00 }; break;
                // The status register is non-zero only for the faulty peer, and then T1 gets
                // quality 10h instead of a value.
                case 0x2C7: data = new byte[] { status, 0x00 }; break;
                case 0x24C: data = new byte[] { 0x00, 0x00, 0x65, 0x43 }; break;
                case 0x2C0: data = new byte[] { 0x30, 0x00, 0x11, 0x10 }; break;
                case 0x2C4: data = new byte[] { 0x26, 0x12, 0x00, 0x00 }; break;
                case 0x2B6: data = new byte[] { 0x00, 0x00 }; break;
                case 0x264: data = new byte[] { 0x00, 0x00, 0x01, 0x50 }; break;
                case 0x268: data = new byte[] { 0x00, 0x00 }; break;
                // This archive reply yields 1234.0 in the daily archive test, with no fractional
                // part.
                case -1: data = new byte[] { 0x00, 0x00, 0x34, 0x12 }; break;
                default: return null;
            }
            return Frames.WithCrc(req.Take(5).Concat(new[] { (byte)data.Length }).Concat(data).ToArray());
        };

        [Fact]
        public void Se3ReadsVolumeFromIntegerAndFractionRegisters()
        {
            using (var peer = new TcpPeer(Se3Meter(0)))
            {
                ParametrValue v1 = Connected(new SE3.SE3(), peer.Port).GetCurrPar("1", "V1", "", "", "");
                Assert.Equal(192, v1.Qualit);
                Assert.Equal(1234.56f, (float)v1.Value);
            }
        }

        [Fact]
        public void Se3TemperatureStatusDailyArchiveWriteAndUnknownParameter()
        {
            using (var good = new TcpPeer(Se3Meter(0)))
            using (var faulty = new TcpPeer(Se3Meter(0x01)))
            {
                var meter = Connected(new SE3.SE3(), good.Port);
                Assert.Equal(65.43f, (float)meter.GetCurrPar("1", "T1", "", "", "").Value);
                Assert.Equal(0x10, Connected(new SE3.SE3(), faulty.Port).GetCurrPar("1", "T1", "", "", "").Qualit);
                Assert.Equal(new DateTime(2026, 12, 11, 10, 30, 0), meter.GetCurrPar("1", "D", "", "", "").Value);

                object arh = meter.GetArhPar("1", "V1", "2", "", "", new DateTime(2026, 12, 9), new DateTime(2026, 12, 10));
                // Both days return the same 1234.0 because the handler answers every archive read
                // alike.
                Assert.Equal(new[] { 1234.0, 1234.0 }, Values(arh));
                Assert.Equal(new[] { new DateTime(2026, 12, 9), new DateTime(2026, 12, 10) }, Times(arh));

                good.Requests.Clear();
                Assert.Equal(192, meter.NewCurrPar("1", "V1", "", "", "", 1000).Qualit);
                // Writing 1000 produces four register writes. BCD 00001000 splits into 200h = 00
                // 00 and 202h = 10 00, and the fraction registers 204h and 206h are zero.
                Assert.Equal(new[] { "02 00 00 00", "02 02 10 00", "02 04 00 00", "02 06 00 00" },
                    good.Requests.Select(r => BitConverter.ToString(r, 5, 4).Replace('-', ' ')));

                // Дробная часть пишется в регистр 204h, где бы ни стояла десятичная точка
                good.Requests.Clear();
                Assert.Equal(192, meter.NewCurrPar("1", "V1", "", "", "", 2500.75).Qualit);
                Assert.Equal(new[] { "02 00 00 00", "02 02 25 00", "02 04 75 00", "02 06 00 00" },
                    good.Requests.Select(r => BitConverter.ToString(r, 5, 4).Replace('-', ' ')));

                // адрес прибора - шестнадцатеричный, как при чтении
                Assert.Equal(192, meter.NewCurrPar("1A", "V1", "", "", "", 1000).Qualit);
                Assert.Equal(new byte[] { 0, 0, 0, 0x1A }, good.Requests.Last().Take(4));

                // An unknown name gets quality 8 rather than an exception.
                Assert.Equal(8, meter.GetCurrPar("1", "X9", "", "", "").Qualit);

                Assert.Equal(1.5f, meter.GetCurrPar("1", "K", "", "", "").Value);
                // регистр дня (2C6h) не прочитан: время не записано, без исключения
                Assert.Equal(8, meter.NewCurrPar("1", "D", "", "", "", new DateTime(2026, 12, 11, 12, 0, 0)).Qualit);
            }
            // дробная часть архивной записи (каждое второе чтение архива) 0.0075: первая пара цифр нулевая
            int archiveReads = 0;
            // archiveReads is captured by the lambda and counts archive requests across the whole
            // read, so requests alternate between the integer reply and the fraction reply; every
            // other frame falls through to Se3Meter(0).
            using (var fraction = new TcpPeer(req => req.Length == 11 && req[4] == 0x65 && archiveReads++ % 2 == 1
                ? Frames.WithCrc(req.Take(5).Concat(new byte[] { 4, 0x75, 0x00, 0x00, 0x00 }).ToArray()) : Se3Meter(0)(req)))
            {
                object arh = Connected(new SE3.SE3(), fraction.Port).GetArhPar("1", "V1", "2", "", "", new DateTime(2026, 12, 9), new DateTime(2026, 12, 10));
                // 1234 + 0.0075 = 1234.0075, compared after rounding to three places.
                Assert.Equal(new[] { 1234.007, 1234.007 }, Values(arh).Select(v => Math.Round(v, 3)));
            }
        }

        /// <summary>Кадр KMP: старт, данные и CRC-CCITT с байтстаффингом, 0Dh.</summary>
        static byte[] Kmp(byte start, IEnumerable<byte> body)
        {
            // The CRC covers the unescaped body only. Each 80h, 40h, 0Dh, 06h or 1Bh in the body
            // or the CRC is sent as 1Bh followed by its complement, so 40h becomes 1Bh BFh and no
            // data byte can look like a start or end byte.
            byte[] b = body.ToArray();
            var frame = new List<byte> { start };
            foreach (byte x in b.Concat(Frames.Ccitt(b, 0, b.Length)))
                if (x == 0x80 || x == 0x40 || x == 0x0D || x == 0x06 || x == 0x1B) frame.AddRange(new[] { (byte)0x1B, (byte)~x });
                else frame.Add(x);
            frame.Add(0x0D);
            return frame.ToArray();
        }

        /// <summary>
        /// Four bytes, big-endian: 123456 → 00 01 E2 40.
        /// </summary>
        static byte[] Be(int v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

        /// <summary>
        /// Multical 601: регистры V1 (68) = 1234.56, M1 (72) = 987.65, дата (1003) 11.12.2026, время (1002) 10:30:00;
        /// архив (66h): запись k - дата 11.12.2026 минус (k - 1) дней, V1 = 1234.56 - 7 * (k - 1).
        /// </summary>
        static byte[] MulticalMeter(byte[] req)
        {
            // Only frames ending in 0Dh are answered. The loop drops the start byte and the 0Dh
            // and undoes the 1Bh escape; the CRC bytes stay at the end of d unread.
            if (req[req.Length - 1] != 0x0D) return null;
            var d = new List<byte>();
            for (int i = 1; i < req.Length - 1; i++) d.Add(req[i] == 0x1B ? (byte)~req[++i] : req[i]);
            // reg builds one register record: three header bytes, then the value big-endian. For
            // V1, index k holds 123456 - 700k, i.e. 1234.56, 1227.56, 1220.56. For the date
            // register 1003 it holds 261211 - k, one day earlier per step.
            Func<int, int, byte[]> reg = (id, k) => id == 68 ? new byte[] { 0x29, 4, 0x42 }.Concat(Be(123456 - 700 * k)).ToArray()
                : id == 72 ? new byte[] { 0x2B, 4, 0x42 }.Concat(Be(98765)).ToArray()
                : id == 1003 ? new byte[] { 48, 4, 0 }.Concat(Be(261211 - k)).ToArray()
                : new byte[] { 47, 4, 0 }.Concat(Be(103000)).ToArray();
            // Replies begin with the request's address and command. Command 10h lists d[2]
            // register numbers as big-endian pairs, and each answer is the number followed by its
            // record.
            var body = new List<byte> { d[0], d[1] };
            if (d[1] == 0x10)
                for (int i = 0; i < d[2]; i++) body.AddRange(new[] { d[3 + 2 * i], d[4 + 2 * i] }.Concat(reg(d[3 + 2 * i] << 8 | d[4 + 2 * i], 0)));
            else
            {
                // Any other command is the archive read: register number in d[2..3], start record
                // in d[4..5] and count in d[6]. The register number is echoed only once.
                body.AddRange(d.Skip(2).Take(2));
                for (int k = 0; k < d[6]; k++)
                {
                    // With a start record of 1, the first index passed to reg is 0, the newest
                    // value; each further record is one step older.
                    byte[] r = reg(d[2] << 8 | d[3], d[4] << 8 | d[5] - 1 + k);
                    // Only the first record keeps its three header bytes; later records add just
                    // their four value bytes.
                    body.AddRange(k == 0 ? r : r.Skip(3));
                }
            }
            return Kmp(0x40, body);
        }

        [Fact]
        public void Multical601ReadsRegister()
        {
            using (var peer = new TcpPeer(MulticalMeter))
            {
                ParametrValue v1 = Connected(new Multical.Multical601(), peer.Port).GetCurrPar("63", "V1", "", "", "");
                Assert.Equal(192, v1.Qualit);
                Assert.Equal(1234.56, (double)v1.Value, 6);
                // The request is address 3Fh (63), command 10h, one register, register number 00
                // 44h (68), then escaped and framed with start byte 80h.
                Assert.Equal(Kmp(0x80, new byte[] { 0x3F, 0x10, 1, 0, 68 }), peer.Requests[0]);
            }
        }

        [Fact]
        public void Multical601DateTwoRegistersDailyArchiveAndOtherArchiveTypes()
        {
            using (var peer = new TcpPeer(MulticalMeter))
            {
                var meter = Connected(new Multical.Multical601(), peer.Port);
                var pvs = new[] { "D", "M1" }.Select(n => new ParamVal { NameP1 = "63", NameP2 = n }).ToArray();
                meter.GetCurrPars(pvs);
                // D combines the date register 1003 (261211) and the time register 1002 (103000)
                // into one DateTime.
                Assert.Equal(new DateTime(2026, 12, 11, 10, 30, 0), pvs[0].val.Value);
                Assert.Equal(987.65, (double)pvs[1].val.Value, 6);

                object arh = meter.GetArhPar("63", "V1", "2", "", "", new DateTime(2026, 12, 9), new DateTime(2026, 12, 11));
                // Indexes 2, 1 and 0 give 1220.56, 1227.56 and 1234.56, returned oldest first.
                Assert.Equal(new[] { 1220.56, 1227.56, 1234.56 }, Values(arh).Select(v => Math.Round(v, 6)));
                Assert.Equal(new DateTime(2026, 12, 9), Times(arh)[0]);

                // счётчик с адресом 5; конец интервала позже последней записи (11.12) - чтение начинается с неё
                peer.Requests.Clear();
                arh = meter.GetArhPar("5", "V1", "2", "", "", new DateTime(2026, 12, 9), new DateTime(2026, 12, 12));
                Assert.Equal(new[] { 1220.56, 1227.56, 1234.56 }, Values(arh).Select(v => Math.Round(v, 6)));
                // r[1] is the address byte right after the start byte; 5 needs no escaping, so it
                // appears as is.
                Assert.All(peer.Requests, r => Assert.Equal(5, r[1]));

                // регистр, которого нет в таблице, не мешает разобрать остальные
                var unknown = new[] { "V1", "XX" }.Select(n => new ParamVal { NameP1 = "63", NameP2 = n }).ToArray();
                meter.GetCurrPars(unknown);
                Assert.Equal(1234.56, (double)unknown[0].val.Value, 6);

                Assert.Equal(4, ((ParametrValue)meter.GetArhPar("63", "V1", "1", "", "", Oct1, Dec1)).Qualit);
            }
        }
        /// <summary>
        /// ЛОГИКА: кадр DLE SOH адрес SAD DLE ISI команда DLE STX тело DLE ETX и CRC-CCITT от адреса до ETX.
        /// Чтение (1Dh) отвечает значением из values по "канал/параметр", архив (0Eh) - двумя записями, запись (03h) - пустым полем.
        /// </summary>
        static readonly Dictionary<string, string> LogicaValues = new Dictionary<string, string>
        {
            { "1/160", "12.5" }, { "1/163", "65.2" }, { "0/60", "11-12-26" }, { "0/61", "10:30:00" }, { "0/24", "0" }
        };

        static byte[] LogicaMeter(byte[] req)
        {
            // etx points at the DLE before ETX, and the last two bytes are the CRC. The CRC is
            // computed from the address byte (index 2) through ETX and must match before any
            // reply.
            int etx = req.Length - 4;
            if (req.Length < 13 || req[etx] != 0x10 || req[etx + 1] != 0x03 || !req.Skip(etx + 2).SequenceEqual(Frames.Ccitt(req, 2, etx + 2))) return null;
            // The body starts after the nine header bytes: DLE SOH, address, SAD, DLE ISI,
            // command, DLE STX.
            byte[] body = req.Skip(9).Take(etx - 9).ToArray();
            // Fields are led by a tab and closed by a form feed. "\t1\t160\f" splits into "", "1",
            // "160", "", so f[1] is the channel and f[2] the parameter; the key "1/160" gives
            // "12.5".
            string[] f = System.Text.Encoding.ASCII.GetString(body).Split('\t', '\f');
            string answer;
            switch (req[6])
            {
                case 0x1D: answer = "\t" + LogicaValues[f[1] + "/" + f[2]] + "\tu\f"; break;
                // The archive answer always holds the same two records, 09.12 with 100.5 and 10.12
                // with 101.5, whatever dates were asked.
                case 0x0E: answer = "\t100.5\tm3\t09-12-26/00:00:00\f\t101.5\tm3\t10-12-26/00:00:00\f"; break;
                // Writes echo the body up to its first form feed, followed by an empty field.
                default: body = body.Take(Array.IndexOf(body, (byte)0x0C) + 1).ToArray(); answer = "\t\f"; break;
            }
            // The reply reuses the request's nine header bytes, so address and command match, and
            // it ends with DLE ETX and a CRC computed from index 2.
            byte[] frame = req.Take(9).Concat(body).Concat(Frames.Ascii(answer)).Concat(new byte[] { 0x10, 0x03 }).ToArray();
            return frame.Concat(Frames.Ccitt(frame, 2, frame.Length)).ToArray();
        }

        [Fact]
        public void LogicaReadsParameterOfChannel()
        {
            using (var peer = new TcpPeer(LogicaMeter))
            {
                // "160T1" addresses parameter 160 of channel 1, the "1/160" entry.
                ParametrValue p = Connected(new LogicaWork.Logica(), peer.Port).GetCurrPar("1", "160T1", "", "", "");
                Assert.Equal(192, p.Qualit);
                Assert.Equal(12.5, p.Value);
            }
        }

        [Fact]
        public void LogicaDateDailyArchiveWriteAndNameWithoutChannel()
        {
            using (var peer = new TcpPeer(LogicaMeter))
            {
                var meter = Connected(new LogicaWork.Logica(), peer.Port);
                Assert.Equal(new DateTime(2026, 12, 11, 10, 30, 0), meter.GetCurrPar("1", "D", "", "", "").Value);

                peer.Requests.Clear();
                // За 08.12 прибор записи не дал: день приходит без значения с качеством "нет данных"
                object arh = meter.GetArhPar("1", "160T1", "2", "", "", new DateTime(2026, 12, 8), new DateTime(2026, 12, 10));
                // The handler sends records for 9.12 and 10.12 only, yet the result still has one
                // entry per day.
                Assert.Equal(new[] { 0, 100.5, 101.5 }, Values(arh));
                Assert.Equal(new[] { 2097152, 192, 192 }, ((IEnumerable)arh).Cast<ParametrValue>().Select(v => v.Qualit));
                Assert.Equal(new[] { new DateTime(2026, 12, 8), new DateTime(2026, 12, 9), new DateTime(2026, 12, 10) }, Times(arh));
                string archiveRequest = System.Text.Encoding.ASCII.GetString(peer.Requests.Last());
                // The request names channel 1 and 211, then the end date 10.12.2026 followed by
                // 7.12.2026, one day before the asked start; each date is sent as day, month, year
                // and three zero fields.
                Assert.Contains("\t1\t211\f\t10\t12\t2026\t0\t0\t0\f\t7\t12\t2026\t0\t0\t0\f", archiveRequest);

                ParametrValue w = meter.NewCurrPar("1", "024T0", "", "", "", 9);
                Assert.Equal(192, w.Qualit);
                // "024T0" writes parameter 24 of channel 0: the request carries that
                // channel/parameter field, then the value 9.
                Assert.Contains("\t0\t24\f\t9\f", System.Text.Encoding.ASCII.GetString(peer.Requests.Last()));

                // A name without "T" and a channel is refused with quality 4.
                Assert.Equal(4, meter.GetCurrPar("1", "160", "", "", "").Qualit);
            }
        }

        /// <summary>
        /// ВКТ-7: Modbus с префиксом FF FF; запись (10h) - подтверждение, чтение (03h) - по регистру:
        /// 3FFEh - данные сеанса (версия 0, tTypeFractDigNum 2, t1_1 = 1234, t2_1 = 5678 с качеством C0h),
        /// 3FFCh - активные t1_1, t2_1 и трёхбайтный dt_1P (12345 с двумя знаками после запятой), 3FF6h - интервал дат, 3FF9h - сервисная информация.
        /// </summary>
        static byte[] Vkt7Meter(byte[] req)
        {
            // Requests carry an FF FF prefix that lies outside the CRC, so the check starts at
            // index 2; replies are sent without the prefix.
            if (req.Length < 10 || !Frames.CrcOk(req.Skip(2).ToArray())) return null;
            // A write (10h) is acknowledged with the address, 10h, the register taken from the
            // request, and two zero bytes.
            if (req[3] == 0x10) return Frames.WithCrc(req[2], 0x10, req[4], req[5], 0, 0);
            byte[] data;
            switch (req[4] << 8 | req[5])
            {
                // Session data: t1_1 D2 04 = 1234, t2_1 2E 16 = 5678, and the three-byte dt_1P 39
                // 30 00 = 12345, each followed by C0h and a zero byte. Byte 72 = 2 sets two
                // fraction digits, so 1234 reads as 12.34.
                case 0x3FFE:
                    data = new byte[96];
                    new byte[] { 0xD2, 0x04, 0xC0, 0x00, 0x2E, 0x16, 0xC0, 0x00, 0x39, 0x30, 0x00, 0xC0, 0x00 }.CopyTo(data, 0);
                    data[72] = 2;
                    break;
                // The active parameter list; t3_1 is not in it, so the group test gets a null
                // value with quality 4 for that name.
                case 0x3FFC: data = new byte[] { 0, 0, 0, 0, 2, 0, 1, 0, 0, 0, 2, 0, 14, 0, 0, 0, 3, 0 }; break;
                // Date interval 9.12.26 to 11.12.26 10:00; the driver's D value below is its end.
                case 0x3FF6: data = new byte[] { 9, 12, 26, 0, 11, 12, 26, 10 }; break;
                default: data = new byte[] { 1, 0, 0, 0, 0 }.Concat(Frames.Ascii("00000001")).Concat(new byte[] { 1, 1, 7 }).ToArray(); break;
            }
            return Frames.WithCrc(new byte[] { req[2], 0x03, (byte)data.Length }.Concat(data).ToArray());
        }

        [Fact]
        public void Vkt7ReadsTemperatureAfterSessionSetUp()
        {
            using (var peer = new TcpPeer(Vkt7Meter))
            {
                ParametrValue t = Connected(new vkt7Work.vkt7(), peer.Port).GetCurrPar("1", "t1_1", "", "", "");
                Assert.Equal(192, t.Qualit);
                Assert.Equal(12.34f, t.Value);
                // The session starts with a write (10h) to register 3FFFh, before any read.
                Assert.Equal(new byte[] { 0xFF, 0xFF, 1, 0x10, 0x3F, 0xFF, 0, 0, 0xCC, 0x80 }, peer.Requests[0].Take(10));
            }
        }

        [Fact]
        public void Vkt7TwoValuesDateDailyArchiveAndInactiveParameter()
        {
            using (var peer = new TcpPeer(Vkt7Meter))
            {
                var meter = Connected(new vkt7Work.vkt7(), peer.Port);
                var pvs = new[] { "t1_1", "t2_1", "t3_1" }.Select(n => new ParamVal { NameP1 = "1", NameP2 = n }).ToArray();
                meter.GetCurrPars(pvs);
                Assert.Equal(new object[] { 12.34f, 56.78f, null }, pvs.Select(p => p.val.Value));
                Assert.Equal(4, pvs[2].val.Qualit);
                var withTime = new[] { "t1_1", "t2_1", "dt_1P" }.Select(n => new ParamVal { NameP1 = "1", NameP2 = n }).ToArray();
                meter.GetCurrPars(withTime);
                // dt_1P is 12345 with two fraction digits, giving 123.45.
                Assert.Equal(123.45f, withTime[2].val.Value);
                // адрес не число: ошибка конфигурации, а не пустой ответ
                Assert.Equal(4, meter.GetCurrPar("x", "t1_1", "", "", "").Qualit);
                Assert.Equal(4, ((ParametrValue)meter.GetArhPar("x", "t1_1", "2", "", "", Oct1, Dec1)).Qualit);

                Assert.Equal(new DateTime(2026, 12, 11, 10, 0, 0), meter.GetCurrPar("1", "D", "", "", "").Value);

                object arh = meter.GetArhPar("1", "t1_1", "2", "", "", new DateTime(2026, 12, 9), new DateTime(2026, 12, 10));
                Assert.Equal(new[] { new DateTime(2026, 12, 9), new DateTime(2026, 12, 10) }, Times(arh));
                // The handler answers every session read with the same data, so both days read
                // 12.34.
                Assert.Equal(new object[] { 12.34f, 12.34f }, ((IEnumerable)arh).Cast<ParametrValue>().Select(v => v.Value));
            }
            DateTime dec9 = new DateTime(2026, 12, 9), dec10 = new DateTime(2026, 12, 10);
            // исключение Modbus (5 байт, код 3) на установку даты 08.12 23:00: за 09.12 данных нет
            using (var noData = new TcpPeer(req => req.Length == 15 && req[5] == 0xFB && req[9] == 8 ? Frames.WithCrc(req[2], 0x90, 3) : Vkt7Meter(req)))
            {
                object arh = Connected(new vkt7Work.vkt7(), noData.Port).GetArhPar("1", "t1_1", "2", "", "", dec9, dec10);
                // Only the day whose date write failed gets quality 4; the next day still reads
                // with 192.
                Assert.Equal(new[] { 4, 192 }, ((IEnumerable)arh).Cast<ParametrValue>().Select(v => v.Qualit));
            }
            // прибор замолкает посреди архива группы: отказ прибора, а не часть записей
            var pva = new ParamValArh { NameP1 = "1", NameP2 = "t1_1", NameP3 = "2", DateStart = dec9, DateEnd = dec10 };
            // Here the date write for day 9 gets no answer. GetArhPars then stores a single
            // ParametrValue with quality 12 in pva.vals.
            using (var silent = new TcpPeer(req => req.Length == 15 && req[5] == 0xFB && req[9] == 9 ? null : Vkt7Meter(req)))
                Connected(new vkt7Work.vkt7(), silent.Port).GetArhPars(new[] { pva });
            Assert.Equal(12, ((ParametrValue)pva.vals).Qualit);
        }

        /// <summary>
        /// Модем Пульсар 4K: чтение G44P1 = 9600, G44P2 = 5, G251P8 = 1234; на запись молчит;
        /// блок прошивки (G251P35) подтверждает адресом и длиной блока.
        /// </summary>
        static byte[] ModemPulsar4k(byte[] req)
        {
            // Frames run FF FA, group, parameter, payload, FF F0; a frame with any other tail gets
            // no answer.
            if (req.Length < 7 || req[req.Length - 2] != 0xFF || req[req.Length - 1] != 0xF0) return null;
            // Parameter 35 is the firmware block. The acknowledgement repeats request bytes 4 to
            // 7, the block address and length, then two zero bytes.
            if (req[3] == 35) return new byte[] { 0xFF, 0xFA, 0xFB, 35, req[4], req[5], req[6], req[7], 0, 0, 0xFF, 0xF0 };
            // Any non-zero payload byte marks a write, which gets an empty reply, so only the
            // read-back that follows shows whether the write took effect.
            if (req.Skip(4).Take(req.Length - 6).Any(b => b != 0)) return new byte[0];
            // G44P1 is 00 00 25 80 = 9600, any other group-44 parameter is 5, and everything else
            // is 04 D2 = 1234.
            byte[] value = req[2] == 44 && req[3] == 1 ? new byte[] { 0, 0, 0x25, 0x80 } : req[2] == 44 ? new byte[] { 5 } : new byte[] { 0x04, 0xD2 };
            return new byte[] { 0xFF, 0xFA, req[2] == 44 ? (byte)0x90 : req[2], req[3] }.Concat(value).Concat(new byte[] { 0xFF, 0xF0 }).ToArray();
        }

        [Fact]
        public void ModemPulsar4KReadsGroupParameter()
        {
            using (var peer = new TcpPeer(ModemPulsar4k))
            {
                ParametrValue p = Connected(new ModemPulsar4K(), peer.Port).GetCurrPar("1", "G44P1", "", "", "");
                Assert.Equal(192, p.Qualit);
                // G44P1 comes back as uint 9600, while the two-byte G251P8 below comes back as
                // ushort 1234.
                Assert.Equal(9600u, p.Value);
                Assert.Equal(new byte[] { 0xFF, 0xFA, 44, 1, 0, 0, 0, 0, 0xFF, 0xF0 }, peer.Requests[0]);
            }
        }

        [Fact]
        public void ModemPulsar4KWriteIsCheckedByReadBackAndNamesAreParsed()
        {
            using (var peer = new TcpPeer(ModemPulsar4k))
            {
                var modem = Connected(new ModemPulsar4K(), peer.Port);
                Assert.Equal((ushort)1234, modem.GetCurrPar("1", "G251P8", "", "", "").Value);
                Assert.Equal(192, modem.NewCurrPar("1", "G44P2", "", "", "", 5).Qualit);
                // The write frame is second to last (group 44, parameter 2, payload 05); the last
                // request is the read-back.
                Assert.Equal(new byte[] { 0xFF, 0xFA, 44, 2, 5, 0xFF, 0xF0 }, peer.Requests[peer.Requests.Count - 2]);
                // Writing 7 reads back 5, and the mismatch is reported as quality 4.
                Assert.Equal(4, modem.NewCurrPar("1", "G44P2", "", "", "", 7).Qualit);
                Assert.Equal(4, modem.GetCurrPar("1", "X", "", "", "").Qualit);
            }
            // нет связи: порт ничего не вернул (null)
            Assert.Equal(12, Connected(new ModemPulsar4K(), TcpPeer.FreePort()).NewCurrPar("1", "G44P2", "", "", "", 5).Qualit);
        }

        [Fact]
        public void SoftWriterSendsFileInBlocksAndStopsWithoutAnswer()
        {
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, Enumerable.Range(1, 10).Select(i => (byte)i).ToArray());
            try
            {
                using (var peer = new TcpPeer(ModemPulsar4k))
                {
                    // A 10-byte file in 4-byte blocks gives three blocks at offsets 0, 4 and 8,
                    // the last only 2 bytes long. Each block also carries the total size 000Ah.
                    Assert.True(new SoftWriter().WriteSoft(file, Connected(new ModemPulsar4K(), peer.Port), 4));
                    // блок: FF FA FB 23, адрес, длина блока, размер файла (по 2 байта), данные, FF F0
                    Assert.Equal(new[] { "00-00-00-04-00-0A-01-02-03-04", "00-04-00-04-00-0A-05-06-07-08", "00-08-00-02-00-0A-09-0A" },
                        peer.Requests.Select(r => BitConverter.ToString(r, 4, r.Length - 6)));
                }
                using (var silent = new TcpPeer(req => null))
                    Assert.False(new SoftWriter().WriteSoft(file, Connected(new ModemPulsar4K(), silent.Port), 4));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
