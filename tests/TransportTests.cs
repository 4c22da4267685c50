/*
 * Exercises the remaining transports end to end against local fakes: a TCP server with and without
 * client IDs, UDP, TFTP, GSM and Mind modems over a pseudo-terminal, a radio modem, a Moxa command
 * channel, and Mind over TCP. Each fake replies through EchoMeter once the modem or command part
 * is handled, so every transport is expected to return "re:U1\n" for "U1\n". The last tests drive
 * ConfigConnect: they connect, cancel and disconnect it, and they use its property editor and type
 * converters.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ReaderTepl;
using SerialObbelix;
using SerialObbelix.ConfigConnect;
using SerialTepl;
using SerialTepl.ConfigConnect;
using Xunit;
using static Tests.SerialTests;

namespace Tests
{
    public class TransportTests
    {
        static byte[] Ascii(string s) => Encoding.ASCII.GetBytes(s);
        static string Text(byte[] b) => Encoding.ASCII.GetString(b);

        /// <summary>
        /// Модем, Mind и прибор за ними: пары "команда", "ответ"; команды Mind (TRANZIT_ON, TRANSIT_OFF) до "\n\n" - "OK\n";
        /// остальное - <see cref="SerialTests.EchoMeter"/>.
        /// </summary>
        static Func<byte[], byte[]> ModemAndMeter(params string[] pairs) => req =>
        {
            // The whole accumulated request is compared, so a pair matches only once exactly that
            // command has arrived.
            string s = Text(req);
            // Pairs hold command at even indexes and reply at odd ones. The command/reply pairs
            // are checked before the Mind and meter rules.
            for (int i = 0; i < pairs.Length; i += 2)
                if (s == pairs[i]) return Ascii(pairs[i + 1]);
            // Mind commands get "OK\n" only after the blank-line terminator. Before that, null
            // makes the peer wait for more bytes.
            if (s.Contains("TRANZIT_ON") || s.Contains("TRANSIT_OFF"))
                return s.EndsWith("\n\n") ? Ascii("OK\n") : null;
            return EchoMeter(req);
        };

        /// <summary>Прибор - TCP-клиент, подключающийся к серверу на port и отвечающий EchoMeter.</summary>
        static TcpClient MeterClient(int port, string hello = null)
        {
            var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            // The hello is written before any answering starts. The TCPServerID test uses it as
            // the client's ID.
            if (hello != null) client.GetStream().Write(Ascii(hello));
            // The meter answers on a background thread, and the list of requests it answered is
            // thrown away.
            new Thread(() => TcpPeer.Answer(client.GetStream(), EchoMeter, new System.Collections.Generic.List<byte[]>())) { IsBackground = true }.Start();
            return client;
        }

        static void WaitFor(Func<bool> condition, int tries = 100)
        {
            // Polls every 50 ms, for up to tries × 50 ms (5 s by default). On timeout it returns
            // silently, so the assertion that follows reports the failure.
            for (int i = 0; i < tries && !condition(); i++) Thread.Sleep(50);
        }

        [Fact]
        public void TcpServerAnswersThroughTheClientThatConnects()
        {
            int port = TcpPeer.FreePort();
            var server = new SerialTCPServer { FindE = EndsWithNewLine, History = new EventsHistory(5) };
            // With no client yet, Connect returns false. The test then expects the server to pick
            // up the meter client that connects afterwards.
            Assert.False(server.Connect(new TCPInfo("127.0.0.1", port, true)));
            using (MeterClient(port))
            {
                WaitFor(() => server.Connected);
                Assert.Equal("re:U1\n", Text(server.SendArray(Ascii("U1\n"))));
            }
            // Shutdown stops the server after the client has been disposed.
            server.Shutdown();
        }

        [Fact]
        public void TcpServerIdTakesOnlyTheClientWithItsId()
        {
            int port = TcpPeer.FreePort();
            var config = new ConfigConnect { TypeConnect = EnTypeConnect.TCPServerID };
            var info = (TCPServerIDInfo)config.ConnectInfo;
            // Port and ClientID are set on the info object that ConfigConnect created for
            // TCPServerID.
            info.Port = (ushort)port;
            info.ClientID = "42";
            var connected = new ManualResetEvent(false);
            config.ConnectEvent = (s, e) => connected.Set();
            config.Connect();
            // Probes until a plain TCP connect succeeds, meaning the server is listening before
            // the meter clients connect.
            WaitFor(() => { try { new TcpClient().Connect(IPAddress.Loopback, port); return true; } catch (SocketException) { return false; } });

            using (var stranger = MeterClient(port, "41"))
            {
                // The 700 ms pause gives the server time to read the wrong ID "41". ConnectEvent
                // must still not have fired.
                Thread.Sleep(700);
                Assert.False(connected.WaitOne(0));
                using (MeterClient(port, "42"))
                {
                    Assert.True(connected.WaitOne(5000));
                    config.ConnectSerial.FindE = EndsWithNewLine;
                    Assert.Equal("re:U1\n", Text(config.ConnectSerial.SendArray(Ascii("U1\n"))));
                    // A socket that polls readable with zero bytes available has been closed by
                    // the other side. The stranger is therefore expected to be dropped once client
                    // "42" is in use.
                    WaitFor(() => stranger.Client.Poll(0, SelectMode.SelectRead));
                    Assert.Equal(0, stranger.Client.Available);
                }
            }
            config.Disconnect();
        }

        [Fact]
        public void UdpReturnsPeerAnswer()
        {
            using (var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                new Thread(() =>
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    // Answers just one datagram, sending EchoMeter's reply back to the sender's
                    // endpoint.
                    byte[] reply = EchoMeter(peer.Receive(ref from));
                    peer.Send(reply, reply.Length, from);
                }) { IsBackground = true }.Start();
                var udp = new SerialUDP { FindE = EndsWithNewLine };
                Assert.True(udp.Connect(new TCPInfo("127.0.0.1", ((IPEndPoint)peer.Client.LocalEndPoint).Port)));
                Assert.Equal("re:U1\n", Text(udp.SendArray(Ascii("U1\n"))));
                udp.Close();
            }
        }

        [Fact]
        public void TftpMelteraSendsRequestAsFileNameAndReturnsDataBlock()
        {
            using (var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                byte[] rrq = null;
                new Thread(() =>
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    rrq = peer.Receive(ref from);
                    // RRQ: 00 01 "=<hex запроса>" 00 "octet" 00
                    string name = Text(rrq.Skip(3).TakeWhile(b => b != 0).ToArray());
                    // Turns the hex name back into bytes, two characters per byte. For example,
                    // "55310A" gives 0x55 0x31 0x0A, which is "U1\n".
                    byte[] meterRequest = Enumerable.Range(0, name.Length / 2).Select(i => Convert.ToByte(name.Substring(i * 2, 2), 16)).ToArray();
                    // The reply is a TFTP DATA packet: opcode 3, then block 1, then the meter's
                    // answer.
                    byte[] reply = new byte[] { 0, 3, 0, 1 }.Concat(EchoMeter(meterRequest)).ToArray();
                    peer.Send(reply, reply.Length, from);
                }) { IsBackground = true }.Start();
                var tftp = new SerialTFTPMeltera { FindE = EndsWithNewLine };
                Assert.True(tftp.Connect(new TCPInfo("127.0.0.1", ((IPEndPoint)peer.Client.LocalEndPoint).Port)));

                Assert.Equal("re:U1\n", Text(tftp.SendArray(Ascii("U1\n"))));
                // The request must be an RRQ (opcode 1) whose file name is "=" plus the hex of the
                // meter request, in octet mode.
                Assert.Equal(new byte[] { 0, 1 }.Concat(Ascii("=55310A\0octet\0")), rrq);
            }
        }

        [Fact]
        public void GsmDialsThenCarriesMeterExchange()
        {
            // The modem answers with numeric result codes, and "1\r" for the dial is taken as
            // connected.
            using (var pty = new PtyPair(ModemAndMeter("ATZ\r", "0\r", "ATV0\r", "0\r", "ATE0\r", "0\r", "ATD123\r", "1\r")))
            using (var gsm = new SerialGSM { FindE = EndsWithNewLine, History = new EventsHistory(5) })
            {
                Assert.True(gsm.Connect(new GSMInfo(pty.PortNumber, 9600, "1", false, "123")));

                Assert.Equal("re:U1\n", Text(gsm.SendArray(Ascii("U1\n"))));
                Assert.True(gsm.GSMConnect);
                // The recorded requests show the modem setup in order, then the dial, and only
                // then the meter payload.
                Assert.Equal(new[] { "ATZ\r", "ATV0\r", "ATE0\r", "ATD123\r", "U1\n" }, pty.Requests.Select(Text));
            }
            // ответ на набор не числовой: модем кладёт трубку командой ATH0 с CR
            using (var pty = new PtyPair(ModemAndMeter("ATZ\r", "0\r", "ATV0\r", "0\r", "ATE0\r", "0\r", "ATD123\r", "BUSY\r", "+++", "0\r", "ATH0\r", "0\r")))
            using (var gsm = new SerialGSM { FindE = EndsWithNewLine, History = new EventsHistory(5) })
            {
                Assert.True(gsm.Connect(new GSMInfo(pty.PortNumber, 9600, "1", false, "123")));
                // After the BUSY reply, SendArray gives null and the modem is expected to be sent
                // the hang-up sequence.
                Assert.Null(gsm.SendArray(Ascii("U1\n")));
                Assert.Contains("ATH0\r", pty.Requests.Select(Text));
            }
        }

        [Fact]
        public void MindCsdDialsOpensTransitThenCarriesMeterExchange()
        {
            using (var pty = new PtyPair(ModemAndMeter("ATZ\r", "0\r", "ATV0\r", "0\r", "ATE0\r", "0\r", "ATD123\r", "1\r")))
            using (var mind = new SerialMindCSD { FindE = EndsWithNewLine, History = new EventsHistory(5) })
            {
                // Only what reaches the line is checked here. The last argument shows up as the
                // prefix of the Mind commands.
                var info = new MindCSDInfo(pty.PortNumber, 9600, "1", false, "123", 6000, 50, 3, 8, 2, 19200, 1, EParity.None, 8, "12345678");
                Assert.True(mind.Connect(info));
                // The transit command is the last request answered during Connect, so it is sent
                // after the dial.
                Assert.StartsWith("12345678,TRANZIT_ON=0;2;7;8;0;0", Text(pty.Requests.Last()));

                Assert.Equal("re:U1\n", Text(mind.SendArray(Ascii("U1\n"))));
                mind.Close();
                // Close sends TRANSIT_OFF with the same prefix, ended by the blank line that the
                // fake Mind waits for.
                Assert.StartsWith("12345678,TRANSIT_OFF", Text(pty.Requests.Last()));
                Assert.EndsWith("\n\n", Text(pty.Requests.Last()));
            }
        }

        [Fact]
        public void RadioModemPulsarDialsModemNumberThenCarriesMeterExchange()
        {
            using (var pty = new PtyPair(ModemAndMeter("+++", "OK\r", "ATH0\r", "OK\r", "ATD7\r", "49\r")))
            using (var radio = new SerialRadioModemPulsar { FindE = EndsWithNewLine })
            {
                Assert.True(radio.Connect(new RadioModemPulsarInfo(pty.PortNumber, 9600, "1", false, 8, "7")));

                Assert.Equal("re:U1\n", Text(radio.SendArray(Ascii("U1\n"))));
                Assert.True(radio.RadioModemPulsarConnect);
                Assert.Equal(new[] { "+++", "ATH0\r", "ATD7\r", "U1\n" }, pty.Requests.Select(Text));
            }
        }

        [Fact]
        public void MoxaSetsUpCommandChannelThenCarriesData()
        {
            // Byte 44 starts a length-prefixed command. It is answered with 44, "OK" and six zero
            // bytes only once its length equals the second byte plus 2. For example, [44, 2, 6, 3]
            // is four bytes, which equals 2 + 2. Any other command gets its own first byte
            // followed by "OK".
            using (var command = new TcpPeer(req =>
                req[0] == 44 ? (req.Length >= 2 && req.Length == req[1] + 2 ? new byte[] { 44, (byte)'O', (byte)'K', 0, 0, 0, 0, 0, 0 } : null)
                : new byte[] { req[0], (byte)'O', (byte)'K' }))
            using (var data = new TcpPeer(EchoMeter))
            {
                var moxa = new SerialTCPClientMoxa { FindE = EndsWithNewLine, History = new EventsHistory(5) };
                Assert.True(moxa.Connect(new TCPInfoMoxa(9600, "1", EParity.None, 8, "127.0.0.1", data.Port, command.Port, false)));

                Assert.Equal("re:U1\n", Text(moxa.SendArray(Ascii("U1\n"))));
                // The first command's length byte is copied from the request itself, so only 44, 6
                // and 3 are pinned down.
                Assert.Equal(new byte[] { 44, command.Requests[0][1], 6, 3 }, command.Requests[0].Take(4));
                Assert.Equal(new byte[] { 48, 1, 16 }, command.Requests[1]);
                Assert.Equal(new byte[] { 24, 2, 0, 0 }, command.Requests[2]);
                moxa.Close();

                // связь потеряна: переподключение с прежними настройками Moxa
                Assert.Equal("re:U1\n", Text(moxa.SendArray(Ascii("U1\n"))));
                // Reconnecting after Close sends the same three command-channel requests again,
                // giving six in all.
                Assert.Equal(6, command.Requests.Count);
                moxa.Close();
            }
        }

        [Fact]
        public void MindTcpOpensTransitThenCarriesData()
        {
            using (var peer = new TcpPeer(ModemAndMeter()))
            {
                var mind = new SerialTCPMindClient { FindE = EndsWithNewLine, History = new EventsHistory(5) };
                Assert.True(mind.Connect(new MindInfo(new IPEndPoint(IPAddress.Loopback, peer.Port))));
                // Mind over TCP sends its transit command first, with an all-zero prefix.
                Assert.StartsWith("00000000,TRANZIT_ON=0;0;6;8;0;0", Text(peer.Requests[0]));

                Assert.Equal("re:U1\n", Text(mind.SendArray(Ascii("U1\n"))));
                mind.Close();
                Assert.StartsWith("00000000,TRANSIT_OFF", Text(peer.Requests.Last()));

                // связь потеряна: переподключение с прежними настройками Mind (снова TRANZIT_ON)
                Assert.Equal("re:U1\n", Text(mind.SendArray(Ascii("U1\n"))));
                // The reconnect inside SendArray must open the transit again, so TRANZIT_ON
                // appears twice.
                Assert.Equal(2, peer.Requests.Count(r => Text(r).Contains("TRANZIT_ON")));
                mind.Close();
            }
        }

        [Fact]
        public void ConfigConnectConnectsCancelsAndDisconnects()
        {
            using (var peer = new TcpPeer(EchoMeter))
            {
                var config = new ConfigConnect { TypeConnect = EnTypeConnect.TCPClient };
                ((TCPInfo)config.ConnectInfo).IPAdr = "127.0.0.1";
                ((TCPInfo)config.ConnectInfo).nPort = peer.Port;
                object sender = null;
                var evt = new AutoResetEvent(false);
                config.ConnectEvent = (s, e) => { sender = s; evt.Set(); };
                // Connect runs in the background, and the result arrives through ConnectEvent with
                // the ConnectSerial object as sender.
                config.Connect();
                Assert.True(evt.WaitOne(5000));
                Assert.Same(config.ConnectSerial, sender);
                Assert.True(config.ConnectSerial.Connected);

                config.Disconnect();
                // Disconnect raises ConnectEvent again, and the test waits for it with no delay.
                Assert.True(evt.WaitOne(0));
                Assert.False(config.ConnectSerial.Connected);
            }

            // GSM-модем молчит: набор без отмены шёл бы больше 17 с (ATZ, +++, ATV0, ATE0 по 4 с);
            // отмена закрывает порт (Disconnect сообщает об этом), и поток соединения завершается.
            using (var pty = new PtyPair(req => null))
            {
                var config = new ConfigConnect { TypeConnect = EnTypeConnect.GSM };
                ((GSMInfo)config.ConnectInfo).PortName = pty.PortNumber;
                int events = 0;
                config.ConnectEvent = (s, e) => Interlocked.Increment(ref events);
                var started = DateTime.Now;
                // The fake modem never answers, so dialling would hang on its timeouts.
                config.Connect();
                Thread.Sleep(500);
                Assert.Equal(0, events);
                config.CancelConnecting();
                // Two events are expected after the cancel, and WaitFor allows up to 200 × 50 ms =
                // 10 s for them.
                WaitFor(() => events == 2, 200);
                Assert.Equal(2, events);
                // Finishing well under 12 s shows that the cancel cut the dialling short.
                Assert.True((DateTime.Now - started).TotalSeconds < 12);
                Assert.False(config.ConnectSerial.Connected);
            }
        }

        [Fact]
        public void EditorListsLocalizedPropertiesAndSwitchesTypeThroughConverter()
        {
            var config = new ConfigConnect();
            var editor = new ConfigConnectEditor();
            PropertyDescriptorCollection props = editor.GetProperties(null, config, null);
            Assert.Equal("Тип соединения", props["TypeConnect"].DisplayName);
            Assert.Equal("Число повторов", props["MaxRepeat"].DisplayName);
            Assert.Equal("Скорость", props["Speed"].DisplayName);
            Assert.Null(props["IPAdr"]);

            PropertyDescriptor type = props["TypeConnect"];
            // The converter maps enum values to display names, and back again for "TCP Client".
            // Setting the value replaces both ConnectInfo and ConnectSerial.
            Assert.Equal("RS232", type.Converter.ConvertTo(config.TypeConnect, typeof(string)));
            type.SetValue(config, type.Converter.ConvertFrom("TCP Client"));
            Assert.IsType<TCPInfo>(config.ConnectInfo);
            Assert.IsType<SerialTCPClient>(config.ConnectSerial);
            // The property list is rebuilt from the new ConnectInfo: IPAdr appears and the RS232
            // Speed goes away.
            props = editor.GetProperties(null, config, null);
            Assert.Equal("IP-адрес", props["IPAdr"].DisplayName);
            Assert.Null(props["Speed"]);

            PropertyDescriptorCollection rs = TypeDescriptor.GetProperties(typeof(RS232Info));
            Assert.Equal(19200, rs["Speed"].Converter.ConvertFrom("19200"));
            // Speed accepts values outside any standard list, such as 12345.
            Assert.Equal(12345, rs["Speed"].Converter.ConvertFrom("12345"));
            Assert.Equal("1.5", rs["StopBit"].Converter.ConvertFrom("1.5"));
            // StopBit accepts "1.5" but turns "3" into null.
            Assert.Null(rs["StopBit"].Converter.ConvertFrom("3"));
            Assert.Equal(7, rs["DataBits"].Converter.ConvertFrom("7"));
            // DataBits converts "7" as is, but "5" becomes 0.
            Assert.Equal(0, rs["DataBits"].Converter.ConvertFrom("5"));
        }
    }
}
