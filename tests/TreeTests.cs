/*
 * Covers two parts of DeviceWork. DeviceList loads a device tree from XML, edits it, saves it and
 * reloads it, and rejects missing or broken files. The wireless M-Bus pull and spreader route
 * meter reads through receivers. A fake Receiver stands in for the receiver device and logs each
 * read. The pull is built with one empty entry per receiver. RefreshPull then assigns each meter
 * to the receiver that hears it best, and wmbus_spreader reads a meter by first writing the
 * meter's node through that receiver.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DeviceWork;
using DeviceWork.wmbus;
using Xunit;

namespace Tests
{
    public class TreeTests
    {
        [Fact]
        public void DeviceListLoadsChangesSavesAndLoadsAgain()
        {
            string file = Path.GetTempFileName();
            // объявление XML перед корнем; у параметра "Резерв" нет имени в драйвере
            File.WriteAllText(file, "<?xml version=\"1.0\" encoding=\"utf-8\"?><R I=\"0\" N=\"Объект\"><D N=\"Счётчик 1\" C=\"подъезд 2\" I=\"1\" S=\"1\"><G N=\"Текущие\" I=\"2\">"
                + "<P N=\"Напряжение\" I=\"3\" D=\"U1\" S=\"1\" /><P N=\"Ток\" I=\"4\" D=\"I1\" S=\"0\" /><P N=\"Резерв\" I=\"5\" S=\"0\" /></G></D></R>");
            var list = new DeviceList { FileName = file };
            Assert.True(list.Load());
            DeviceList.Device device = list.Devices.Single();
            Assert.Equal(new object[] { "Счётчик 1", "подъезд 2", 1, 1 }, new object[] { device.Name, device.Comment, device.Id, device.SupportMask });
            IList<DeviceList.Parameter> parameters = device.Groups.Single().Parameters;
            // A parameter with no D attribute loads with an empty DriverParam, not null.
            Assert.Equal(new[] { "U1", "I1", "" }, parameters.Select(p => p.DriverParam));
            // Visibility follows the support mask: S="1" is visible and S="0" is not.
            Assert.Equal(new[] { true, false, false }, parameters.Select(p => p.IsVisible));

            parameters[1].DriverParam = "I2";
            parameters[1].SupportMask = 1;
            Assert.True(list.Save());

            var again = new DeviceList { FileName = file };
            Assert.True(again.Load());
            // Visit walks the reloaded tree, and the lambda picks out the parameter whose driver
            // name was changed to "I2".
            var found = (DeviceList.Parameter)again.Root.Visit(i => (i as DeviceList.Parameter)?.DriverParam == "I2" ? i : null);
            Assert.Equal("Ток", found.Name);
            // The saved SupportMask of 1 makes the reloaded parameter visible.
            Assert.True(found.IsVisible);
            Assert.Equal("Текущие", ((DeviceList.Group)found.Parent).Name);
            Assert.Equal("", again.Devices.Single().Groups.Single().Parameters[2].DriverParam);
        }

        [Fact]
        public void MissingOrMalformedTreeFileIsNotLoaded()
        {
            string file = Path.GetTempFileName();
            Assert.False(new DeviceList { FileName = file + ".missing" }.Load());
            File.WriteAllText(file, "<R I=\"0\"><D N=\"x\" I=\"1\"");
            Assert.False(new DeviceList { FileName = file }.Load());
            File.WriteAllText(file, "<R I=\"0\"><D N=\"без маски\" I=\"1\" /></R>");
            // Load fails on a missing file and on truncated XML. It also fails on a device with no
            // S attribute.
            Assert.False(new DeviceList { FileName = file }.Load());
        }

        /// <summary>
        /// Приёмник беспроводного M-Bus, которого передаёт вызывающий: на NodesList отвечает списком услышанных
        /// счётчиков ("адрес уровень [пакетов]"), CurrNode запоминает текущий счётчик, прочие чтения - "приёмник/счётчик/параметр".
        /// </summary>
        class Receiver : DeviceBase
        {
            /// <summary>
            /// Keyed by receiver address, each entry holding the text it returns for NodesList.
            /// </summary>
            public readonly Dictionary<string, string> Lists = new Dictionary<string, string>();
            /// <summary>
            /// Each read is logged as "receiver:parameter" under a lock, because RefreshPull may
            /// call from another thread.
            /// </summary>
            public readonly List<string> Calls = new List<string>();
            public int Delay;
            private string node;

            public override ParametrValue GetCurrPar(string NameP1, string NameP2, string NameP3, string NameP4, string NameP5)
            {
                lock (Calls) Calls.Add(NameP1 + ":" + NameP2);
                Thread.Sleep(Delay);
                // Quality 192 marks a good value.
                return new ParametrValue { Qualit = 192, Value = NameP2 == "NodesList" ? Lists[NameP1] : NameP1 + "/" + node + "/" + NameP2 };
            }

            public override ParametrValue NewCurrPar(string NameP1, string NameP2, string NameP3, string NameP4, string NameP5, object NewValue)
            {
                // Whatever is written becomes the current node, but only a write to CurrNode
                // reports quality 192. Any other name gets 4.
                node = NewValue.ToString();
                return new ParametrValue { Qualit = NameP2 == "CurrNode" ? 192 : 4 };
            }
        }

        static wmbus_Pull_meter Pull(Receiver receiver)
        {
            var pull = new wmbus_Pull_meter { wmdevice = receiver };
            // One empty meter list per receiver address in Lists, so RefreshPull has receivers to
            // poll.
            foreach (string r in receiver.Lists.Keys) pull.pull[new ReceiverDeviceInfo { Address = r }] = new List<RemoteDeviceInfo>();
            return pull;
        }

        [Fact]
        public void PullKeepsStrongestReceiverAndSpreaderReadsThroughIt()
        {
            var receiver = new Receiver();
            // R1 hears meter 101 at -70 (5 packets) and meter 102 at -80. R2 hears 101 at -60,
            // plus a line that cannot be parsed.
            receiver.Lists["R1"] = "101 -70 5\r\n102 -80\r\n";
            receiver.Lists["R2"] = "101 -60\r\nмусор\r\n";
            var pull = Pull(receiver);
            pull.RefreshPull();

            // -60 is stronger than -70, so meter 101 goes to R2. Meter 102 stays with R1, and the
            // junk line adds no entry.
            Assert.Equal("R2", pull.AdrRemote_RemDevice["101"].ParentDeviceAddress);
            Assert.Equal("R1", pull.AdrRemote_RemDevice["102"].ParentDeviceAddress);
            Assert.Equal(2, pull.AdrRemote_RemDevice.Count);

            var meter = new wmbus_spreader(pull);
            // The expected node value 257 for meter 101, and 258 for meter 102, is what the
            // spreader writes through NewCurrPar before reading.
            Assert.Equal("R2/257/V", meter.GetCurrPar("101", "V", "", "", "").Value);
            var pvs = new[] { new ParamVal { NameP1 = "102", NameP2 = "E" }, new ParamVal { NameP1 = "101", NameP2 = "V" } };
            meter.GetCurrPars(pvs);
            // Each result is stored in its own ParamVal, matching the order of pvs.
            Assert.Equal(new[] { "R2/257/V", "R1/258/E" }, pvs.Select(p => p.val.Value));

            // приёмник не переключился на счётчик: его качество, а не значения текущего счётчика
            pull.SetCurrentAddress = "Нет";
            ParametrValue failed = meter.GetCurrPar("102", "E", "", "", "");
            Assert.Equal(4, failed.Qualit);
            Assert.Null(failed.Value);
        }

        [Fact]
        public void RefreshPullStopsWhenItsHandlerIsCalled()
        {
            var receiver = new Receiver { Delay = 100 };
            receiver.Lists["R1"] = "101 -70";
            receiver.Lists["R2"] = "102 -70";
            var pull = Pull(receiver);
            pull.NN = 1000;
            var first = new ManualResetEvent(false);
            var done = new ManualResetEvent(false);
            // The handler is called with a non-null argument after progress and with null at the
            // end. RefreshPull returns an EventHandler that stops the loop.
            EventHandler stop = pull.RefreshPull((s, e) => (e == null ? done : first).Set());
            Assert.True(first.WaitOne(5000));
            stop(null, null);
            Assert.True(done.WaitOne(2000));
            // Each read takes 100 ms, so at most three logged calls shows the loop stopped soon
            // after the stop handler was called.
            Assert.InRange(receiver.Calls.Count, 1, 3);
        }
    }
}
