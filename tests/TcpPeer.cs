using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// TCP-собеседник на 127.0.0.1 для тестов: копит принятые байты, пока answer не вернёт ответ
    /// (null - ждать дальше), отсылает его и начинает снова. Requests - все принятые запросы.
    /// </summary>
    public sealed class TcpPeer : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly Func<byte[], byte[]> answer;
        public readonly List<byte[]> Requests = new List<byte[]>();

        public TcpPeer(Func<byte[], byte[]> answer)
        {
            this.answer = answer;
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        private void Serve()
        {
            try
            {
                while (true)
                {
                    using (var client = listener.AcceptTcpClient())
                    using (var stream = client.GetStream())
                    {
                        var buf = new List<byte>();
                        var chunk = new byte[4096];
                        int n;
                        while ((n = stream.Read(chunk, 0, chunk.Length)) > 0)
                        {
                            for (int i = 0; i < n; i++) buf.Add(chunk[i]);
                            byte[] reply = answer(buf.ToArray());
                            if (reply == null) continue;
                            lock (Requests) Requests.Add(buf.ToArray());
                            buf.Clear();
                            stream.Write(reply, 0, reply.Length);
                        }
                    }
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
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
