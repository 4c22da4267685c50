/*
 * Exercises Emulator's record and replay through the shared static Emulator.Events, which each
 * test sets before use. RecordMercury230 installs a Recorder and routes a connected driver's port
 * through FilterSerial. It announces each step (SwitchDevice, CurrPars, ArhPar) before the
 * matching driver call, which writes a tab-separated log. Play installs a Player whose
 * OnCreateDevice supplies a fresh driver, loads and plays the log, clears Events and returns the
 * collected log text. The tests match that text against the recorded values or against a tampered
 * log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DeviceWork;
using Xunit;
using static Tests.DeviceBaseTests;

namespace Tests
{
    /// <summary>
    /// Запись сеанса чтения (Emulator.Recorder) и его воспроизведение (Emulator.Player) так, как их соединяет программа чтения.
    /// </summary>
    [Collection("Emulator.Events")]   // Emulator.Events общий: запись и воспроизведение не идут параллельно с PulsarM (InternalTime)
    public class EmulatorTests
    {
        /// <summary>Записывает сеанс: текущие U1 и I1 и месячный архив AF1 Меркурия 230 с собеседника теста.</summary>
        static void RecordMercury230(string log)
        {
            using (var peer = new TcpPeer(Mercury230Meter))
            {
                Emulator.Events = new Emulator.Recorder(log, d => false);
                var meter = new Mercury230.Mercury230();
                // The driver that runs is meter, but its port is the FilterSerial wrapper around a
                // port connected through a second instance, so every exchange passes through the
                // Recorder.
                meter.ComPort = Emulator.Events.FilterSerial(Connected(new Mercury230.Mercury230(), peer.Port).ComPort);
                Emulator.Events.SwitchDevice(meter);
                var pvs = new[] { "U1", "I1" }.Select(n => new ParamVal { NameP1 = "1", NameP2 = n, NameP3 = "", NameP4 = "", NameP5 = "" }).ToArray();
                // Each event is announced before the driver call it describes, which puts
                // get_values ahead of the proto_stream lines in the log.
                Emulator.Events.CurrPars(pvs);
                meter.GetCurrPars(pvs);
                var arh = new ParamValArh { NameP1 = "1", NameP2 = "AF1", NameP3 = "3", NameP4 = "", NameP5 = "", DateStart = new DateTime(2026, 10, 1), DateEnd = new DateTime(2026, 12, 1) };
                Emulator.Events.ArhPar(arh);
                arh.vals = meter.GetArhPar(arh.NameP1, arh.NameP2, arh.NameP3, arh.NameP4, arh.NameP5, arh.DateStart, arh.DateEnd);
                Assert.Equal(230.15, (double)pvs[0].val.Value, 6);
            }
        }

        static string Play(string log, Func<DeviceBase> create, out Emulator.Player player)
        {
            var text = new StringBuilder();
            player = new Emulator.Player { OnLog = t => text.AppendLine(t), OnCreateDevice = (model, serial) => create() };
            Emulator.Events = player;
            // Play runs only when Load succeeds; Events is then reset to null so later code does
            // not see the player.
            if (player.Load(log)) player.Play(new Emulator.Player.Cancel());
            Emulator.Events = null;
            return text.ToString();
        }

        [Fact]
        public void RecordedSessionReplaysWithSameValues()
        {
            string log = Path.GetTempFileName();
            RecordMercury230(log);
            string[] lines = File.ReadAllLines(log);
            // The first six log lines are the device switch, the current-value request, three
            // exchanges with the peer, and the archive request.
            Assert.Equal(new[] { "switch_device", "get_values", "proto_stream", "proto_stream", "proto_stream", "get_arhive" }, lines.Take(6).Select(l => l.Split('\t')[0]));

            string replay = Play(log, () => new Mercury230.Mercury230(), out var player);

            Assert.Contains("U1 { 230.15 }", replay);
            Assert.Contains("I1 { 1.234 }", replay);
            foreach (string v in new[] { "115.5", "120", "123.456" }) Assert.Contains("   " + v + "\t   192", replay);
            Assert.Equal("Прибор модели 0 (0)", player.UsedDevices.Values.Single().name);
            // Every log line counts as one command, so the total equals the file's line count.
            Assert.Contains("Обработанно " + lines.Length + " комманд", replay);
        }

        [Fact]
        public void ChangedSendBytesStopWithDesynchronizationAndBadLineIsReportedByNumber()
        {
            string log = Path.GetTempFileName();
            // This peer answers any frame with a valid CRC with the 63h data, whatever the
            // command.
            using (var peer = new TcpPeer(req => Frames.CrcOk(req) ? Frames.WithCrc(req.Take(5).Concat(new byte[] { 0x22, 0x95, 0x01, 0x23, 0x00, 0x04, 0x50 }).ToArray()) : null))
            {
                Emulator.Events = new Emulator.Recorder(log, d => false);
                var meter = new MerkurryWork.Merkury();
                meter.ComPort = Emulator.Events.FilterSerial(Connected(new MerkurryWork.Merkury(), peer.Port).ComPort);
                Emulator.Events.SwitchDevice(meter);
                var pv = new ParamVal { NameP1 = "1", NameP2 = "U", NameP3 = "", NameP4 = "", NameP5 = "" };
                Emulator.Events.CurrPar(pv);
                meter.GetCurrPar(pv.NameP1, pv.NameP2, pv.NameP3, pv.NameP4, pv.NameP5);
            }
            string[] lines = File.ReadAllLines(log);
            // Changing the recorded address byte from 01 to 02 makes the replayed driver's Send
            // bytes differ from the log.
            File.WriteAllLines(log, lines.Select(l => l.Replace("Send<00 00 00 01 63", "Send<00 00 00 02 63")));
            Assert.Contains("Desynchronization, buffers not equals.", Play(log, () => new MerkurryWork.Merkury(), out _));

            // A malformed line inserted second makes Load fail, so nothing plays and CountCommand
            // stays 0.
            File.WriteAllLines(log, new[] { lines[0], "get_value\t  bad" }.Concat(lines.Skip(1)));
            string load = Play(log, () => new MerkurryWork.Merkury(), out var player);
            Assert.Contains("Ошибка чтения файла на 2 строчке", load);
            Assert.Equal(0, player.CountCommand);
        }
    }
}
