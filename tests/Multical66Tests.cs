using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DeviceWork;
using Xunit;
using static Tests.DeviceBaseTests;

namespace Tests
{
    /// <summary>Multical 66: ASCII-ответы из полей по 7 цифр через пробел, запись кончается 0Dh.</summary>
    public class Multical66Tests
    {
        /// <summary>
        /// The expected values in the first test come from these fields. "0123456" in field 1 gives
        /// E1-E2 = 1234.56, field 3 gives Vol1 = 45.67, and field 12 gives m3tr = 9.0.
        /// </summary>
        const string B = "0123456 0000000 0004567 0000000 0000000 0000000 0000000 0000000 0000000 0000000 0000000 0000009\r";
        const string C = "0006543 0004321 0002222 0000000 0000000 0000123 0000000 0000000\r";
        /// <summary>
        /// D carries the date and time in fields 4 and 5. "0261211" and "0103000" are expected to
        /// read as 2026-12-11 10:30:00.
        /// </summary>
        const string D = "0000001 0000000 0000000 0261211 0103000 0000100 0000000 0000000\r";

        /// <summary>
        /// "/#2\r" gets an empty reply, so TcpPeer counts it as answered and sends nothing. Any
        /// other request returns null, so TcpPeer keeps accumulating bytes.
        /// </summary>
        static Func<byte[], byte[]> Meter(string b) => req =>
        {
            switch (Encoding.ASCII.GetString(req))
            {
                case "/#2\r": return new byte[0];
                case "/#B\r": return Frames.Ascii(b);
                case "/#C\r": return Frames.Ascii(C);
                case "/#D\r": return Frames.Ascii(D);
                default: return null;
            }
        };

        [Fact]
        public void CurrentValuesComeFromTheBCAndDAnswers()
        {
            using (var peer = new TcpPeer(Meter(B)))
            {
                var meter = Connected(new Multical66.Multical66(), peer.Port);
                var pvs = new[] { "E1-E2", "Vol1", "m3tr", "T1", "Flow1", "D", "Ekspl", "XX" }.Select(n => new ParamVal { NameP1 = "1", NameP2 = n }).ToArray();
                meter.GetCurrPars(pvs);
                // C gives T1 = 65.43 from field 1 and Flow1 = 123.0 from field 6. Ekspl stays the
                // raw field text. The unknown name XX gets 0.
                Assert.Equal(new object[] { 1234.56, 45.67, 9.0, 65.43, 123.0, new DateTime(2026, 12, 11, 10, 30, 0), "0000100", 0 }, pvs.Select(p => p.val.Value));
                // 192 is the OPC good quality. Only the unknown name XX gets a different code.
                Assert.Equal(new[] { 192, 192, 192, 192, 192, 192, 192, 4 }, pvs.Select(p => p.val.Qualit));
            }
        }

        [Fact]
        public void AnswerWithTooFewFieldsLeavesNoValues()
        {
            // Two fields are too few for B, so the whole answer is rejected with quality 12
            // instead of being read partway.
            using (var peer = new TcpPeer(Meter("0123456 0000000\r")))
                Assert.Equal(12, Connected(new Multical66.Multical66(), peer.Port).GetCurrPar("1", "E1-E2", "", "", "").Qualit);
        }

        /// <summary>
        /// Суточный архив (/#6): записи новые первыми, вторая половина ответа приходит позже (запись,
        /// принятая не целиком, дожидается конца), чтение кончается на записи старше начала интервала.
        /// </summary>
        [Fact]
        public void DailyArchiveKeepsRecordsOfTheIntervalOldestFirst()
        {
            // Records arrive newest first. The 11th is newer than the interval, and the 8th is
            // older than its start, so reading stops there.
            string[] days = { "0261211 0123456", "0261210 0123000", "0261209 0122500", "0261208 0122000" };
            string archive = string.Concat(days.Select(d => d + " 0000100 0000200 0000000 0000000 0000000 0000000 0006543 0004321 0002222 0000000\r"));
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() =>
            {
                using (var client = listener.AcceptTcpClient())
                {
                    var s = client.GetStream();
                    // The request is swallowed without checking its content.
                    s.Read(new byte[16], 0, 16);
                    // Half the text plus 5 characters cuts a record in the middle, so one record
                    // is split across the pause.
                    int half = archive.Length / 2 + 5;
                    s.Write(Frames.Ascii(archive.Substring(0, half)));
                    // The pause makes the meter code see the first half on its own before the rest
                    // arrives.
                    Thread.Sleep(500);
                    s.Write(Frames.Ascii(archive.Substring(half)));
                    // The connection stays open until the client has read the second half.
                    Thread.Sleep(500);
                }
            }) { IsBackground = true }.Start();

            var meter = Connected(new Multical66.Multical66(), ((IPEndPoint)listener.LocalEndpoint).Port);
            var arh = (System.Collections.ArrayList)meter.GetArhPar("1", "E1-E2", "2", "", "", new DateTime(2026, 12, 9), new DateTime(2026, 12, 10));
            listener.Stop();

            // The result is oldest first, although the meter sent newest first. The records for
            // the 11th and the 8th are outside the interval.
            Assert.Equal(new[] { new DateTime(2026, 12, 9), new DateTime(2026, 12, 10) }, arh.Cast<ParametrValue>().Select(v => v.Time));
            // The values are 1225.0 from "0122500" and 1230.0 from "0123000".
            Assert.Equal(new object[] { 1225.0, 1230.0 }, arh.Cast<ParametrValue>().Select(v => v.Value));
        }
    }
}
