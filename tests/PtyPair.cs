using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// Пара псевдотерминалов socat: один конец - ссылка COM&lt;n&gt; в рабочей папке (её открывает SeriallPort),
    /// другой - Peer, поток "прибора" на том конце.
    /// </summary>
    public sealed class PtyPair : IDisposable
    {
        private static int next = 40 + Environment.ProcessId % 100 * 10;
        private readonly Process socat;

        public int PortNumber { get; }
        public FileStream Peer { get; }

        public PtyPair()
        {
            PortNumber = Interlocked.Increment(ref next);
            string link = "COM" + PortNumber, peer = link + "peer";
            File.Delete(link);
            File.Delete(peer);
            socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={link} pty,raw,echo=0,link={peer}") { UseShellExecute = false });
            for (int i = 0; i < 100 && !(File.Exists(link) && File.Exists(peer)); i++) Thread.Sleep(50);
            Peer = new FileStream(peer, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
        }

        /// <summary>Читает с того конца, пока не придут count байт.</summary>
        public byte[] ReadPeer(int count)
        {
            var buf = new byte[count];
            for (int n = 0; n < count;) n += Peer.Read(buf, n, count - n);
            return buf;
        }

        public void WritePeer(byte[] data)
        {
            Peer.Write(data, 0, data.Length);
            Peer.Flush();
        }

        public void Dispose()
        {
            Peer.Dispose();
            if (!socat.HasExited) socat.Kill();
            socat.WaitForExit();
        }
    }
}
