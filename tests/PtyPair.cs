using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// Пара псевдотерминалов socat: один конец - ссылка COM&lt;n&gt; в рабочей папке (её открывает SeriallPort),
    /// на другом конце отвечает собеседник теста (см. <see cref="TcpPeer.Answer"/>).
    /// </summary>
    public sealed class PtyPair : IDisposable
    {
        /// <summary>
        /// Each process starts from its own block of 10 numbers. For example, pid 1234 gives 40 +
        /// 34*10 = 380, so its first pair is COM381.
        /// </summary>
        private static int next = 40 + Environment.ProcessId % 100 * 10;
        private readonly Process socat;
        private readonly FileStream peer;
        public readonly List<byte[]> Requests = new List<byte[]>();

        public int PortNumber { get; }

        public PtyPair(Func<byte[], byte[]> answer)
        {
            PortNumber = Interlocked.Increment(ref next);
            string link = "COM" + PortNumber, far = link + "peer";
            // Stale links from an earlier run would end the wait loop below before socat has
            // created fresh ones.
            File.Delete(link);
            File.Delete(far);
            socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={link} pty,raw,echo=0,link={far}") { UseShellExecute = false });
            // The wait lasts up to 100 × 50 ms = 5 s for socat to create both links. Timing out is
            // not treated as an error.
            for (int i = 0; i < 100 && !(File.Exists(link) && File.Exists(far)); i++) Thread.Sleep(50);
            // A buffer size of 1 keeps the peer's writes from waiting in a stream buffer.
            peer = new FileStream(far, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            new Thread(() => TcpPeer.Answer(peer, answer, Requests)) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            // The peer stream is disposed only after socat has exited, which ends the Answer
            // thread through its exception catch.
            if (!socat.HasExited) socat.Kill();
            socat.WaitForExit();
            peer.Dispose();
        }
    }
}
