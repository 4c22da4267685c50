using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;


namespace SerialTepl
{
	/// <summary>
	/// Класс для работы в качестве TCP-сервера
	/// </summary>
	public class SerialTCPServer : SerialTCP
	{
		/// <summary>
		/// Прослушиватель входящих подключений
		/// </summary>
		private class HookTcpListener : TcpListener
		{
			/// <summary>
			/// Listens on every local interface at tcpInfo.nPort.
			/// </summary>
			public HookTcpListener(TCPInfo tcpInfo)
				: base(IPAddress.Any, tcpInfo.nPort)
			{
			}

			/// <summary>
			/// Признак активного прослушивания порта
			/// </summary>
			public bool Connected
			{
				get
				{
					return Active;
				}
			}
		}

		/// <summary>
		/// Прослушиватель входящих подключений
		/// </summary>
		private HookTcpListener listener;
		private TcpClient cachedClient;

		/// <summary>
		/// Конструктор
		/// </summary>
		/// <param name="setConfigEvent">Обработчик события настройки конфигурации сервера(если в нем не возникает исключений)</param>
		/// <param name="getConfigEvent">Обработчик события получения конфигурации порта(Связь параметры сервера и порта)</param>
		public SerialTCPServer(SerialTCP.SetConfigEvent setConfigEvent=null, SerialTCP.GetConfigEvent getConfigEvent = null)
			: base(setConfigEvent, getConfigEvent)
		{
		}

		/// <summary>
		/// Запуск прослушивания порта
		/// </summary>
		/// <param name="ConInf">Порт</param>
		/// <returns>
		/// true - если есть подключенный клиент
		/// false - если подключенного клиента нет
		/// </returns>
		public override bool Connect(object ConInf)
		{
			// Only stores tcp_info. The listener is built from it once and reused by later calls.
			if (!base.Connect(ConInf))
			{
				Log("Connect", "base.Connect returned false");
				return false;
			}

			if (listener == null)
				listener = new HookTcpListener(tcp_info);

			lock (this)
			{
				// нет смысла в несколько раз запускать этот порт
				if (listener.Connected)
				{
					// Нет необходимости вновь запускать процесс
				}
				else
				{
					try
					{
						listener.Start();
					}
					catch (SocketException e)
					{
						Log("Connect", String.Format("Listen failed, port: {0}, message: {1}", tcp_info.nPort, e.Message));
						History.Error(String.Format("Не удалось начать прослушивание входящих подключений на порту {0}: {1}", tcp_info.nPort, e.Message));
						return Connected;
					}

					// Each accepted connection re-arms the accept in ClientConnecting, so one call
					// keeps the listener accepting.
					listener.BeginAcceptTcpClient(ClientConnecting, listener);
				}
			}

			// Reports whether a client is attached, not whether listening started. Right after the
			// first start this is false until a client connects.
			return Connected;
		}

		/// <summary>
		/// Переподключение для сервера не выполняется.
		/// </summary>
		/// <returns>false</returns>
		protected override bool TryReconnect()
		{
			//попросить клиента перезапустить мы не моежм (это сервер)
			return false;
		}

		/// <summary>
		/// Порт не закрывается, подхватывается ожидающий клиент
		/// </summary>
		public override void Close()
		{
			// Close keeps the listener and the current client. It only swaps in a waiting client
			// if there is one.
			CheckCacheConnection();	// попытка присоединить подключенного клиента
		}

		/// <summary>
		///  Обращение к устройству TCP-клиенту
		/// </summary>
		/// <param name="OutBytes">B массив отправляемых данных</param>
		/// <param name="readParam">Конфиг порта для отсроченной транзакции</param>
		/// <returns>B массив ответа клиента на сообщение.
		/// Если за таймаут клиент не ответил, данные массив равен null</returns>
		public override byte[] SendArray(byte[] OutBytes, object readParam)
		{
			CheckCacheConnection();	// попытка присоединить подключенного клиента
			return base.SendArray(OutBytes, readParam);
		}

		/// <summary>
		///   Обращение к устройству TCP-клиенту
		/// </summary>
		/// <param name="OutBytes">B массив отправляемых данных</param>
		/// <returns>B массив ответа клиента на сообщение.
		/// Если за таймаут клиент не ответил, данные массив равен null</returns>
		public override byte[] SendArray(byte[] OutBytes)
		{
			CheckCacheConnection();	// попытка присоединить подключенного клиента
			// TryReconnect returns false here, so once the client is lost the base loop ends with
			// null until a new client connects.
			return base.SendArray(OutBytes);
		}

		//Проверяем подключение
		private void CheckCacheConnection()
		{
			string addr;

			lock (this)
			{
				// Nothing to do unless a connection was accepted since the last check.
				if (cachedClient == null) return;

				// закрытие предыдущего соединения.
				if (Connected)
				{
					// The newest connection wins: any active client is closed and replaced by the
					// waiting one.
					History.Info(String.Format("Закрыто предыдущее подключение с адреса {0}!", tcp_client.Client.RemoteEndPoint)); ;

					CloseClient();
				}

				tcp_client = cachedClient;
				cachedClient = null;
				// The address is taken inside the lock, so the log after it needs no socket
				// access.
				addr = tcp_client.Client.RemoteEndPoint.ToString(); // кэшируем, вдруг от сокета осталась одна труха

				History.Info(String.Format("Новое входящее соединение с адреса {0}...", addr));
			}

			Log("CheckCacheConnection", String.Format("New connection, port: {0}, address: {1}", tcp_info.nPort, addr));
		}

		// Подтверждаем подключение
		private void ClientConnecting(IAsyncResult asyn)
		{
			if (asyn == null)
				return;

			lock (this)
			{
				// Runs on a pool thread. After Stop the callback still fires, Connected is then
				// false, and the accept is not re-armed.
				HookTcpListener lnr = asyn.AsyncState as HookTcpListener;
				if (!lnr.Connected)
					return;

				// Only one waiting client is kept. An earlier one not yet taken over is closed.
				var remoteAddress = CloseClient(ref cachedClient);
				if (remoteAddress != null)
					Log("ClientConnecting", String.Format("Close cached client, port: {0}, address: {1}", tcp_info.nPort, remoteAddress));

				try
				{
					cachedClient = lnr.EndAcceptTcpClient(asyn);
				}
				catch (SocketException e)
				{
					Log("ClientConnecting", String.Format("Unknown socket exception, port: {0}, message: {1}", tcp_info.nPort, e.Message));
				}
				catch (ObjectDisposedException)
				{ }

				// The listener was replaced while this accept was pending. Its client is dropped
				// and the old listener is not re-armed.
				if (listener != lnr)
					cachedClient = null;
				else
				{
					if (cachedClient != null)
					{
						// With no active client, the new one is attached at once. Otherwise it
						// waits for the next SendArray or Close.
						if (!Connected)
							CheckCacheConnection();
					}
					listener.BeginAcceptTcpClient(ClientConnecting, listener);
				}
			}
		}

		/// <summary>
		/// Дезактивируем порт
		/// </summary>
		public void Shutdown()
		{
			lock (this)
			{
				// Order: active client, then waiting client, then listener.
				CloseClient();
				CloseClient(ref cachedClient);
				CloseServer();
			}
		}

		//Закрывает прослушивание порта
		public void CloseServer()
		{
			lock (this)
			{
				if (listener != null && listener.Connected)
				{
					try
					{
						listener.Stop();
						// Cleared only when Stop succeeds, so the next Connect builds a new
						// listener.
						listener = null;
					}
					catch
					{ }
				}
			}
		}
	}
}
