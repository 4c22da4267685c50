/*
 * Opens an outgoing TCP connection to the endpoint in the inherited tcp_info once the base class
 * accepts the connection info, logging each attempt, and reuses the same path when reconnecting.
 */
using System;
using System.Net.Sockets;
using Logging;

namespace SerialTepl
{
    public class SerialTCPClient : SerialTCP
    {
        public SerialTCPClient(SerialTCP.SetConfigEvent setConfigEvent, SerialTCP.GetConfigEvent getConfigEvent)
            : base(setConfigEvent, getConfigEvent)
        {
        }

        public SerialTCPClient()
            : this(null, null)
        {
        }

        public override bool Connect(object ConInf)
        {
            if (base.Connect(ConInf))
            {
                try
                {
                    History.Info("Устанавливаем соединение с клиентом по адресу " + tcp_info.IPEnd);
                    // A fresh TcpClient is created on every attempt, including attempts made from
                    // TryReconnect.
                    tcp_client = new TcpClient();
                    tcp_client.Connect(tcp_info.IPEnd);
                    History.Info("Соединение с клиентом по адресу " + tcp_info.IPEnd + " успешно установлено");
                    return true;
                }
                catch (SocketException e)
                {
                   History.Error("Не удалось устанавливить соединение с клиентом по адресу " + tcp_info.IPEnd);
                    // For socket errors with code 10060, only the History error line is written;
                    // other codes are also passed to Logger. Both cases fall through to return
                    // false.
                    if (e.ErrorCode != 10060)
                    {
                        Logger.AddMessage(e);
                    }
                }
                catch (Exception error)
                {
                    Logger.AddMessage(error);
                    return false;

                }
            }

            return false;
        }

        protected override bool TryReconnect()
        {
            if (!base.TryReconnect())
                return false;

            // Passes the current tcp_info back into Connect, so a reconnect targets the same
            // endpoint.
            return Connect(this.tcp_info);
        }
    }
}
