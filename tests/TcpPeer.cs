using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// TCP-собеседник на 127.0.0.1 для тестов: отвечает каждому клиенту по очереди (см. <see cref="Answer"/>).
    /// </summary>
    public sealed class TcpPeer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free port, which Port reads back after Start.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly List<byte[]> Requests = new List<byte[]>();

        public TcpPeer(Func<byte[], byte[]> answer)
        {
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    // Clients are served one at a time. Dispose stops the listener, which makes
                    // AcceptTcpClient throw and ends the thread.
                    while (true)
                        using (var client = listener.AcceptTcpClient())
                            Answer(client.GetStream(), answer, Requests);
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>
        /// Копит принятые байты, пока answer не вернёт ответ (null - ждать дальше), отсылает его
        /// и начинает снова; запросы с ответом складывает в requests.
        /// </summary>
        public static void Answer(Stream stream, Func<byte[], byte[]> answer, List<byte[]> requests)
        {
            var buf = new List<byte>();
            var chunk = new byte[4096];
            try
            {
                int n;
                while ((n = stream.Read(chunk, 0, chunk.Length)) > 0)
                {
                    for (int i = 0; i < n; i++) buf.Add(chunk[i]);
                    // answer sees every byte since the last reply, not just the latest chunk, so a
                    // request split across reads is still recognised.
                    byte[] reply = answer(buf.ToArray());
                    if (reply == null) continue;
                    // Test threads read requests while this thread adds to it. Only requests that
                    // got a reply are recorded.
                    lock (requests) requests.Add(buf.ToArray());
                    buf.Clear();
                    stream.Write(reply, 0, reply.Length);
                    stream.Flush();
                }
            }
            catch (Exception) { }
        }

        /// <summary>Свободный порт, на котором никто не слушает.</summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            // The listener is stopped, so nothing listens on the returned port.
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
