/*
 * Checks that the transports hand back the peer's reply. A TCP client talks to a local TcpPeer,
 * and a serial port talks to a pseudo-terminal pair. EchoMeter answers both, and EndsWithNewLine,
 * assigned to FindE, tells each transport when the reply is complete. A last test checks that
 * quality texts and property captions come from localized resources.
 */
using System.ComponentModel;
using System.Linq;
using System.Text;
using SerialObbelix;
using SerialTepl;
using Xunit;

namespace Tests
{
    public class SerialTests
    {
        /// <summary>Конец ответа - символ '\n'.</summary>
        public static int EndsWithNewLine(string sent, string received)
        {
            // The sent request is ignored. Only the accumulated reply matters: "re:U1" gives NoEnd
            // so reading goes on, and "re:U1\n" gives NoError.
            return received.EndsWith("\n") ? ErrorFindEnd.NoError : ErrorFindEnd.NoEnd;
        }

        [Fact]
        public void TcpClientReturnsPeerAnswer()
        {
            using (var peer = new TcpPeer(EchoMeter))
            {
                // History is given a five-entry EventsHistory, as in the other transport tests.
                var port = new SerialTCPClient { FindE = EndsWithNewLine, History = new ReaderTepl.EventsHistory(5) };
                Assert.True(port.Connect(new TCPInfo("127.0.0.1", peer.Port)));

                byte[] answer = port.SendArray(Encoding.ASCII.GetBytes("U1\n"));

                Assert.Equal("re:U1\n", Encoding.ASCII.GetString(answer));
                port.Close();
            }
        }

        [Fact]
        public void TcpClientWithoutPeerReturnsNull()
        {
            var port = new SerialTCPClient { FindE = EndsWithNewLine, History = new ReaderTepl.EventsHistory(5), MaxRepeat = 2 };
            // FreePort releases its port before returning it, so nothing listens there and Connect
            // is expected to fail.
            Assert.False(port.Connect(new TCPInfo("127.0.0.1", TcpPeer.FreePort())));

            // After the failed Connect, the test expects SendArray to return null rather than
            // throw, and Connected to stay false.
            Assert.Null(port.SendArray(Encoding.ASCII.GetBytes("U1\n")));
            Assert.False(port.Connected);
        }

        /// <summary>Прибор на том конце: на строку, кончающуюся '\n', отвечает "re:" + строка.</summary>
        public static byte[] EchoMeter(byte[] req)
        {
            string s = Encoding.ASCII.GetString(req);
            // Returning null until the newline arrives makes TcpPeer.Answer keep reading. For
            // example, "U1" gives null, then "U1\n" gives "re:U1\n".
            return s.EndsWith("\n") ? Encoding.ASCII.GetBytes("re:" + s) : null;
        }

        [Fact]
        public void SeriallPortReturnsWhatTheOtherEndWrites()
        {
            using (var pty = new PtyPair(EchoMeter))
            using (var port = new SeriallPort { FindE = EndsWithNewLine })
            {
                // The other end of the pseudo-terminal is answered by EchoMeter, so Connect only
                // has to accept these line settings.
                Assert.True(port.Connect(new RS232Info(pty.PortNumber, 9600, "1", "None", 8)));

                byte[] answer = port.SendArray(Encoding.ASCII.GetBytes("I1\n"));

                Assert.Equal("re:I1\n", Encoding.ASCII.GetString(answer));
            }
        }

        [Fact]
        public void QualityTextsAndPropertyNamesComeFromResources()
        {
            // Each quality constant maps to a fixed Russian text.
            Assert.Equal("Норма", Qualities.GetCommentQualities(Qualities.OPC_QUALITY_GOOD));
            Assert.Equal("Отказ устройства", Qualities.GetCommentQualities(Qualities.OPC_QUALITY_DEVICE_FAILURE));
            Assert.Equal("Нет связи", Qualities.GetCommentQualities(Qualities.OPC_QUALITY_NOT_CONNECTED));

            // DisplayName and Category are read through TypeDescriptor, so they come from the
            // attributes on RS232Info's Speed property.
            PropertyDescriptor speed = TypeDescriptor.GetProperties(typeof(RS232Info))["Speed"];
            Assert.Equal("Скорость", speed.DisplayName);
            Assert.Equal("Параметры соединения", speed.Category);
        }
    }
}
