/*
 * Supplies the scripted meter and the connection helper that the other test classes import
 * statically, and tests two DeviceBase calls. Mercury230Meter turns one request frame into the
 * bytes sent back, or into null for no answer. Connected points a driver's ComPort at a loopback
 * SerialTCPClient. Each test wraps a handler in a TcpPeer, connects a driver to its port, and
 * checks the quality, the value and the requests the peer recorded.
 */
using System.Linq;
using DeviceWork;
using SerialTepl;
using Xunit;

namespace Tests
{
    public class DeviceBaseTests
    {
        /// <summary>
        /// Меркурий 230 на том конце: открытие канала (01h) и установка времени (03h) - ответ "OK",
        /// U1 (08h 11h 11h) - 230.15 В, I1 (08h 11h 21h) - 1.234 А, время (04h) - 11.12.2026 10:30:00,
        /// месячный архив (05h, 39h..3Bh) - 115.5, 120, 123.456. Кадры без верной CRC остаются без ответа.
        /// </summary>
        public static byte[] Mercury230Meter(byte[] req)
        {
            // A frame whose CRC fails gets null, so the driver sees the same silence as from a
            // dead line.
            if (!Frames.CrcOk(req)) return null;
            if (req[1] == 0x01) return Frames.WithCrc(req[0], 0x00);
            // Read low byte first, E7h 59h is 59E7h = 23015, which comes back as the 230.15 V
            // asserted below; D2h 04h on the next line is 1234, read as 1.234 A.
            if (req[1] == 0x08 && req[2] == 0x11 && req[3] == 0x11) return Frames.WithCrc(req[0], 0x00, 0xE7, 0x59);
            if (req[1] == 0x08 && req[2] == 0x11 && req[3] == 0x21) return Frames.WithCrc(req[0], 0x00, 0xD2, 0x04);
            if (req[1] == 0x04) return Frames.WithCrc(req[0], 0x00, 0x30, 0x10, 0x05, 0x11, 0x12, 0x26, 0x00);
            if (req[1] == 0x03) return Frames.WithCrc(req[0], 0x00);
            if (req[1] == 0x05)
            {
                // энергия A+ в тысячных, в порядке байт счётчика: 2-й, 1-й (старший), 4-й, 3-й (младший)
                int v = req[2] == 0x39 ? 115500 : req[2] == 0x3A ? 120000 : 123456;
                // Example: 115500 is 0001C32Ch, so the reply carries 01h 00h 2Ch C3h after the
                // address, followed by twelve zero bytes.
                return Frames.WithCrc(new byte[] { req[0], (byte)(v >> 16), (byte)(v >> 24), (byte)v, (byte)(v >> 8) }.Concat(new byte[12]).ToArray());
            }
            return null;
        }

        public static T Connected<T>(T device, int port) where T : DeviceBase
        {
            var serial = new SerialTCPClient { History = new ReaderTepl.EventsHistory(5), AfteTime = 300, MaxRepeat = 1 };
            serial.Connect(new TCPInfo("127.0.0.1", port));
            device.ComPort = serial;
            return device;
        }

        [Fact]
        public void Mercury230ReadsVoltageAndAnswersNoLinkWhenSilent()
        {
            using (var peer = new TcpPeer(Mercury230Meter))
            {
                var meter = Connected(new Mercury230.Mercury230(), peer.Port);
                ParametrValue u1 = meter.GetCurrPar("1", "U1", "", "", "");
                Assert.Equal(192, u1.Qualit);
                Assert.Equal(230.15, (double)u1.Value, 6);
            }
            using (var silent = new TcpPeer(req => null))
            {
                var meter = Connected(new Mercury230.Mercury230(), silent.Port);
                Assert.Equal(12, meter.GetCurrPar("1", "U1", "", "", "").Qualit);
            }
        }

        [Fact]
        public void GetCurrParsFillsEachValueAndUnwrittenCallAnswersBadParameter()
        {
            using (var peer = new TcpPeer(Mercury230Meter))
            {
                var meter = Connected(new Mercury230.Mercury230(), peer.Port);
                var pvs = new[] { new ParamVal { NameP1 = "1", NameP2 = "U1" }, new ParamVal { NameP1 = "1", NameP2 = "I1" } };
                meter.GetCurrPars(pvs);
                Assert.Equal(230.15, (double)pvs[0].val.Value, 6);
                Assert.Equal(1.234, (double)pvs[1].val.Value, 6);
                // The first recorded request carries command 01h, so the driver opens the channel
                // before its first read.
                Assert.Equal(0x01, peer.Requests[0][1]);
            }
            var set561 = new Set561Work.Set561();
            // Set561 has no ComPort here, yet both calls return OPC_QUALITY_CONFIG_ERROR; the
            // archive call returns a single ParametrValue instead of a list.
            Assert.Equal(SerialObbelix.Qualities.OPC_QUALITY_CONFIG_ERROR, set561.GetCurrPar("1", "P", "", "", "").Qualit);
            Assert.Equal(SerialObbelix.Qualities.OPC_QUALITY_CONFIG_ERROR, ((ParametrValue)set561.GetArhPar("1", "P", "3", "", "", System.DateTime.Today, System.DateTime.Now)).Qualit);
        }
    }
}
