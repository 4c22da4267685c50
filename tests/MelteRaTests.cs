using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DeviceWork;
using MelteRa;
using Xunit;
using static Tests.DeviceBaseTests;

namespace Tests
{
    /// <summary>Приборы Пульсар через SerialTCPClient и собеседника теста с кадрами, построенными здесь.</summary>
    [Collection("Emulator.Events")]   // Emulator.Events общий: запись и воспроизведение не идут параллельно с PulsarM (InternalTime)
    public class MelteRaTests
    {
        static byte[] Le(uint v) => BitConverter.GetBytes(v);
        static byte[] Le(float v) => BitConverter.GetBytes(v);

        /// <summary>Пульсар (модель 4): регистры, ответ - адрес, команда, число байт, данные, CRC16.</summary>
        static byte[] PulsarMeter(byte[] req)
        {
            if (req.Length != 11 || !Frames.CrcOk(req)) return null;
            if (req[0] == 0xF0 && req[1] == 0x0F && req[2] == 0x0F && req[3] == 0xF0) return Frames.WithCrc(0xF0, 0x0F, 0x0F, 0xF0, 0x00, 0x00, 0x00, 0x01);
            if (req[4] == 6) return req;
            int reg = req[5] << 8 | req[6], n = req[8];
            byte[] data;
            if (req[4] == 0x65) data = Enumerable.Range(0, n / 2).SelectMany(i => Le(120000u + (uint)i)).ToArray();
            else if (reg == 0x200) data = Le(123456u).Concat(Le(2000u)).Take(2 * n).ToArray();
            else if (reg == 0x254) data = new byte[] { 26, 12, 11, 10, 30, 0 };
            else if (reg == 0x242) data = new byte[] { 0, 0 };
            else if (reg == 0x246) data = new byte[] { 97, 0 };
            else return null;
            return Frames.WithCrc(req.Take(5).Concat(new[] { (byte)data.Length }).Concat(data).ToArray());
        }

        [Fact]
        public void PulsarReadsChannel()
        {
            using (var peer = new TcpPeer(PulsarMeter))
            {
                var meter = Connected(new Pulsar { Model = 4 }, peer.Port);
                ParametrValue k1 = meter.GetCurrPar("1", "K1", "", "", "");
                Assert.Equal(192, k1.Qualit);
                Assert.Equal(123456L, k1.Value);
            }
            // один байт CRC ответа искажён - ответ не принимается
            using (var damaged = new TcpPeer(req => { byte[] r = PulsarMeter(req); if (r != null) r[r.Length - 1] ^= 0xFF; return r; }))
                Assert.NotEqual(192, Connected(new Pulsar { Model = 4 }, damaged.Port).GetCurrPar("1", "K1", "", "", "").Qualit);
        }

        [Fact]
        public void PulsarChannelsArchiveWriteAddressAndType()
        {
            using (var peer = new TcpPeer(PulsarMeter))
            {
                var meter = Connected(new Pulsar { Model = 4 }, peer.Port);
                var pvs = new[] { "K1", "K2" }.Select(n => new ParamVal { NameP1 = "1", NameP2 = n }).ToArray();
                meter.GetCurrPars(pvs);
                Assert.Equal(new object[] { 123456L, 2000L }, pvs.Select(p => p.val.Value));

                var arh = (IList)meter.GetArhPar("1", "K1", "2", "", "", new DateTime(2026, 12, 9), new DateTime(2026, 12, 10));
                Assert.Equal(new object[] { 120000L, 120001L }, arh.Cast<ParametrValue>().Select(v => v.Value));
                Assert.Equal(new[] { new DateTime(2026, 12, 9), new DateTime(2026, 12, 10) }, arh.Cast<ParametrValue>().Select(v => v.Time));

                peer.Requests.Clear();
                Assert.Equal(192, meter.NewCurrPar("1", "W1", "", "", "", "1000").Qualit);
                Assert.Equal(new[] { "06-03-7C-E8-03", "06-03-7E-00-00" }, peer.Requests.Select(r => BitConverter.ToString(r, 4, 5)));

                Assert.Equal("00000001", meter.GetDeviceAddress());
                Assert.Equal(4, meter.GetDeviceType("1"));

                // фильтр модели 4 не кодируется: не записывается
                Assert.Equal(84, meter.NewCurrPar("1", "FD", "", "", "", "5").Qualit);
            }
            // аналоговые входы без связи: без значения и без исключения
            var analog = new[] { new ParamVal { NameP1 = "1", NameP2 = "A1" } };
            Connected(new Pulsar { Model = 4 }, TcpPeer.FreePort()).GetCurrPars(analog);
            Assert.Null(analog[0].val);
        }

        /// <summary>Ответ Пульсар M: адрес и команда запроса, длина кадра, данные, ID запроса, CRC16.</summary>
        static byte[] Reply(byte[] req, IEnumerable<byte> data)
        {
            byte[] body = req.Take(5).Concat(new byte[] { 0 }).Concat(data).Concat(req.Skip(req.Length - 4).Take(2)).ToArray();
            body[5] = (byte)(body.Length + 2);
            return Frames.WithCrc(body);
        }

        /// <summary>
        /// Пульсар M: каналы (01h, объёмы - 07h) - K1 = 12.5, K2 = 7.25 (для модели 260 - целые в тысячных), параметр 10h (0Ah) = 3.25,
        /// дата (04h), суточный архив (06h) - два значения с даты запроса, запись каналов (03h) - маска записанных,
        /// состояния каналов (44h) - сработал только четвёртый.
        /// </summary>
        static Func<byte[], byte[]> PulsarMMeter(bool integers) => req =>
        {
            if (req.Length < 10 || req[5] != req.Length || !Frames.CrcOk(req)) return null;
            uint mask = req.Length >= 10 ? BitConverter.ToUInt32(req, 6) : 0;
            switch (req[4])
            {
                case 0x01:
                case 0x07:
                    var values = new[] { 12.5f, 7.25f };
                    return Reply(req, Enumerable.Range(0, 2).Where(i => (mask & (1u << i)) != 0).SelectMany(i => integers ? Le((uint)(values[i] * 1000)) : Le(values[i])));
                case 0x0A: return Reply(req, Le(3.25f));
                case 0x04: return Reply(req, new byte[] { 26, 12, 11, 10, 30, 0 });
                case 0x06: return Reply(req, Le(mask).Concat(req.Skip(12).Take(6)).Concat(Le(100.5f)).Concat(Le(101.5f)));
                case 0x03: return Reply(req, Le(mask));
                case 0x44: return Reply(req, Le(8u));
                default: return null;
            }
        };

        [Fact]
        public void PulsarMReadsChannelOfModel()
        {
            using (var peer = new TcpPeer(PulsarMMeter(false)))
            {
                ParametrValue k1 = Connected(new PulsarM { Model = 252 }, peer.Port).GetCurrPar("1", "K1", "", "", "");
                Assert.Equal(192, k1.Qualit);
                Assert.Equal(12.5f, k1.Value);
                Assert.Equal(new byte[] { 0, 0, 0, 1, 0x01, 14, 1, 0, 0, 0 }, peer.Requests[0].Take(10));
            }
        }

        [Fact]
        public void PulsarMParameterDateArchiveWriteAndIntegerModel()
        {
            using (var peer = new TcpPeer(PulsarMMeter(false)))
            using (var integer = new TcpPeer(PulsarMMeter(true)))
            {
                var meter = Connected(new PulsarM { Model = 252 }, peer.Port);
                Assert.Equal(3.25f, meter.GetCurrPar("1", "NPARAM10", "", "", "").Value);
                Assert.Equal(new byte[] { 0x0A, 12, 0x10, 0x00 }, peer.Requests.Last().Skip(4).Take(4));
                Assert.Equal(new DateTime(2026, 12, 11, 10, 30, 0), meter.GetCurrPar("1", "D", "", "", "").Value);

                var arh = (IList)meter.GetArhPar("1", "K1", "2", "", "", new DateTime(2026, 12, 9), new DateTime(2026, 12, 10));
                Assert.Equal(new object[] { 100.5f, 101.5f }, arh.Cast<ParametrValue>().Select(v => v.Value));
                Assert.Equal(new[] { new DateTime(2026, 12, 9), new DateTime(2026, 12, 10) }, arh.Cast<ParametrValue>().Select(v => v.Time));

                Assert.Equal(192, meter.NewCurrPar("1", "K1", "", "", "", 12.5).Qualit);
                Assert.Equal(Le(12.5f), peer.Requests.Last().Skip(10).Take(4));

                // модель 260 хранит каналы целыми в тысячных: одно и то же значение при чтении одного и группы
                var model260 = Connected(new PulsarM { Model = 260 }, integer.Port);
                Assert.Equal(12.5f, model260.GetCurrPar("1", "K1", "", "", "").Value);
                var pvs = new[] { "K1", "K2" }.Select(n => new ParamVal { NameP1 = "1", NameP2 = n }).ToArray();
                model260.GetCurrPars(pvs);
                Assert.Equal(new object[] { 12.5f, 7.25f }, pvs.Select(p => p.val.Value));
            }
        }

        [Fact]
        public void PulsarMModelsChannelsStatusesBadDateAndGroupWrite()
        {
            using (var peer = new TcpPeer(PulsarMMeter(false)))
            using (var badDate = new TcpPeer(req => req.Length >= 10 && req[4] == 0x04 ? Reply(req, new byte[] { 26, 13, 40, 10, 30, 0 }) : null))
            {
                // модель 103: J - объём канала, как V
                var link = Connected(new PulsarM { Model = 103 }, peer.Port).ComPort;
                Assert.Equal(12.5f, new PulsarM { Model = 103, ComPort = link }.GetCurrPar("1", "J1", "", "", "").Value);
                Assert.Equal(0x07, peer.Requests.Last()[4]);
                // состояния всех четырёх каналов модели 153, старший тоже
                Assert.Equal(new byte[] { 0, 0, 0, 1 }, new PulsarM { Model = 153, ComPort = link }.GetCurrPar("1", "SABOT", "", "", "").Value);
                // модель 112 (256 каналов): чтение объёма группой завершается
                var v1 = new[] { new ParamVal { NameP1 = "1", NameP2 = "V1" } };
                Assert.True(System.Threading.Tasks.Task.Run(() => new PulsarM { Model = 112, ComPort = link }.GetCurrPars(v1)).Wait(5000));
                Assert.Equal(12.5f, v1[0].val.Value);
                // запись группой возвращает результаты записи
                var written = new PulsarM { Model = 252, ComPort = link }.NewCurrPars(new[] { new ParamVal { NameP1 = "1", NameP2 = "K1", val = new ParametrValue { Value = 12.5 } } });
                Assert.Equal(192, written.Single().Qualit);
                // неверная дата в ответе - качество 4
                Assert.Equal(4, Connected(new PulsarM { Model = 252 }, badDate.Port).GetCurrPar("1", "D", "", "", "").Qualit);
            }
        }

        [Fact]
        public void PulsarMParsesPushedArchivePacketSkippingRecordsWithoutValues()
        {
            // адрес, тип, версия, начало записей (14), дата; записи: канал, число значений, тип архива, дата, значения
            var packet = new List<byte> { 0, 0, 0, 1, 252, 1, 14, 0, 26, 12, 11, 10, 30, 0 };
            byte[] empty = { 1, 0, 2, 26, 12, 9, 0, 0, 0 };
            packet.AddRange(empty);
            packet.AddRange(new byte[] { 2, 1, 2, 26, 12, 10, 0, 0, 0 }.Concat(Le(101.5f)));
            while (packet.Count < 90) packet.AddRange(empty);
            byte[] bs = Frames.WithCrc(packet.Concat(new byte[10]).ToArray());

            ParametrsValuesRecieved p = null;
            Assert.True(System.Threading.Tasks.Task.Run(() => p = new PulsarM().ParsePacket(ref bs)).Wait(5000));
            Assert.False(p.ParsingError);
            Assert.Equal("K2", p.ArhivList.Single().ParametrRead);
            Assert.Equal(101.5f, p.ArhivList.Single().Arhivs.Single().Value);
        }

        [Fact]
        public void Pulsar28NSParsesPushedPacketPerAddressAndParameter()
        {
            byte[] packet = Encoding.ASCII.GetBytes("00000042:S1:0\n00000042:S2:1\n00000042:S3:x\n\0");
            ParametrsValuesRecieved p = new Pulsar_2_8_NS().ParsePacket(ref packet);

            Assert.False(p.ParsingError);
            Assert.Equal("00000042", p.NetAdress);
            Assert.Equal((int)PULSARTypes.Pulsar1C, p.TypeDevice);
            Assert.Equal(new[] { "S1", "S2", "S3" }, p.ArhivList.Select(a => a.ParametrRead));
            Assert.Equal(new object[] { true, false, null }, p.ArhivList.Select(a => a.Arhivs.Single().Value));
            Assert.Equal(new[] { 192, 192, 0 }, p.ArhivList.Select(a => a.Arhivs.Single().Qualit));

            byte[] shortPacket = Encoding.ASCII.GetBytes("1:S1:0");
            Assert.True(new Pulsar_2_8_NS().ParsePacket(ref shortPacket).ParsingError);
        }

        /// <summary>
        /// Приёмник узкополосных передатчиков (широковещательный адрес): даты сообщений (10h), сообщение (11h),
        /// число передатчиков (параметр 50h).
        /// </summary>
        static byte[] ReceiverMeter(byte[] req)
        {
            if (req.Length < 10 || req[5] != req.Length || !Frames.CrcOk(req)) return null;
            switch (req[4])
            {
                case 0x10: return Reply(req, new byte[] { 26, 12, 10, 8, 0, 0, 26, 12, 9, 8, 0, 0 });
                case 0x11:
                    var head = new List<byte> { 26, 12, 10, 8, 0, 5, 26, 12, 10, 7, 59, 0 };   // приём, передача
                    head.AddRange(BitConverter.GetBytes((short)-70));
                    byte[] data = { 0x85, 0x02, 1, 2, 3, 4 };                              // VDI: тип 5, версия 2; данные
                    head.AddRange(BitConverter.GetBytes((ushort)(16 + data.Length)));
                    return Reply(req, head.Concat(data));
                case 0x0A: return Reply(req, Le(3u));
                default: return null;
            }
        }

        [Fact]
        public void NarrowbandReceiverGivesMessageDatesMessageAndTransmitterCount()
        {
            using (var peer = new TcpPeer(ReceiverMeter))
            {
                var receiver = Connected(new NarrowbandReceiver(), peer.Port);

                var dates = receiver.RequestMessageDates(0x12345678);
                Assert.Equal(192, dates.Qualit);
                Assert.Equal(new[] { new DateTime(2026, 12, 9, 8, 0, 0), new DateTime(2026, 12, 10, 8, 0, 0) }, dates.Value);
                Assert.Equal(new byte[] { 0, 0, 0, 0, 0x10, 14, 0x78, 0x56, 0x34, 0x12 }, peer.Requests[0].Take(10));

                var message = receiver.RequestMessageData(0x12345678, new DateTime(2026, 12, 10, 8, 0, 0));
                Assert.Equal(192, message.Qualit);
                Assert.Equal(new byte[] { 1, 2, 3, 4 }, message.Value.Data);
                Assert.Equal(new DateTime(2026, 12, 10, 8, 0, 5), message.Value.ReceiveTime);
                Assert.Equal(new DateTime(2026, 12, 10, 7, 59, 0), message.Value.TransmitTime);
                Assert.Equal(-70, message.Value.RSSI);
                Assert.Equal(5, message.Value.Transmitter.DeviceType);
                Assert.Equal("Неизвестный прибор [5.2]", message.Value.Transmitter.DeviceFriendlyName);

                var count = receiver.RequestTransmitterCount();
                Assert.Equal(192, count.Qualit);
                Assert.Equal(3u, count.Value);
            }
        }
    }
}
