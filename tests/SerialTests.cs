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
            return received.EndsWith("\n") ? ErrorFindEnd.NoError : ErrorFindEnd.NoEnd;
        }

        [Fact]
        public void TcpClientReturnsPeerAnswer()
        {
            using (var peer = new TcpPeer(req => req[req.Length - 1] == (byte)'\n' ? Encoding.ASCII.GetBytes("OK:" + Encoding.ASCII.GetString(req)) : null))
            {
                var port = new SerialTCPClient { FindE = EndsWithNewLine, History = new ReaderTepl.EventsHistory(5) };
                Assert.True(port.Connect(new TCPInfo("127.0.0.1", peer.Port)));

                byte[] answer = port.SendArray(Encoding.ASCII.GetBytes("U1\n"));

                Assert.Equal("OK:U1\n", Encoding.ASCII.GetString(answer));
                port.Close();
            }
        }

        [Fact]
        public void TcpClientWithoutPeerReturnsNull()
        {
            var port = new SerialTCPClient { FindE = EndsWithNewLine, History = new ReaderTepl.EventsHistory(5), MaxRepeat = 2 };
            Assert.False(port.Connect(new TCPInfo("127.0.0.1", TcpPeer.FreePort())));

            Assert.Null(port.SendArray(Encoding.ASCII.GetBytes("U1\n")));
            Assert.False(port.Connected);
        }

        [Fact]
        public async System.Threading.Tasks.Task SeriallPortReturnsWhatTheOtherEndWrites()
        {
            using (var pty = new PtyPair())
            using (var port = new SeriallPort { FindE = EndsWithNewLine })
            {
                Assert.True(port.Connect(new RS232Info(pty.PortNumber, 9600, "1", "None", 8)));
                var task = System.Threading.Tasks.Task.Run(() =>
                {
                    byte[] req = pty.ReadPeer(3);
                    pty.WritePeer(Encoding.ASCII.GetBytes("re:" + Encoding.ASCII.GetString(req)));
                });

                byte[] answer = port.SendArray(Encoding.ASCII.GetBytes("I1\n"));

                await task;
                Assert.Equal("re:I1\n", Encoding.ASCII.GetString(answer));
            }
        }

        [Fact]
        public void QualityTextsAndPropertyNamesComeFromResources()
        {
            Assert.Equal("Норма", Qualities.GetCommentQualities(Qualities.OPC_QUALITY_GOOD));
            Assert.Equal("Отказ устройства", Qualities.GetCommentQualities(Qualities.OPC_QUALITY_DEVICE_FAILURE));
            Assert.Equal("Нет связи", Qualities.GetCommentQualities(Qualities.OPC_QUALITY_NOT_CONNECTED));

            PropertyDescriptor speed = TypeDescriptor.GetProperties(typeof(RS232Info))["Speed"];
            Assert.Equal("Скорость", speed.DisplayName);
            Assert.Equal("Параметры соединения", speed.Category);
        }
    }
}
