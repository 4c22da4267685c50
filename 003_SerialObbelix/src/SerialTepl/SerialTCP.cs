/*
 * Carries request/response exchanges over a TCP socket held in tcp_client, which ProxySerialTCP
 * and SerialTCPServer set directly. Connect and SetConfig open nothing; they only store a TCPInfo,
 * which getConfigEvent may first translate. The stream property wraps the current socket in a
 * configured NetworkStream and rebuilds it whenever tcp_client is replaced. SendArray holds a lock
 * on the instance while it drains stale input, waits BefoTime, writes, then polls until FindE
 * reports an end or AfteTime runs out, repeating up to MaxRepeat times. reconnectCount persists
 * across calls, so failures that raise it make later calls give up at once.
 */
using System;
using SerialObbelix;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.IO;


namespace SerialTepl
{
	public class SerialTCP : SerialPortBase
	{
		#region Constants For Timeout and TCP Quit

		//Таймаут при посылке данных задержки 20 сек
		private const int MAX_WRITE_TIME = 20000;

		#endregion

		#region Events SetConfig

		/// <summary>
		/// Counts TryReconnect calls since the last SetConfig or completed read. Once it exceeds
		/// MaxRepeat, TryReconnect refuses and SendArray returns null without touching the socket.
		/// </summary>
		private int reconnectCount;
		private int tryCount;

		/// <summary>
		/// Lets the owner turn an arbitrary configuration object into the TCPInfo that Connect and
		/// SetConfig store. A null or non-TCPInfo result makes both fail.
		/// </summary>
		public delegate TCPInfo GetConfigEvent(SerialTCP sender, object conf_info); //Определяем делегат обработчика событий getConfigEvent
		/// <summary>
		/// Gives the owner the final result of SetConfig, and it receives the untranslated
		/// configuration object.
		/// </summary>
		public delegate bool SetConfigEvent(SerialTCP sender, object conf_info); //Определяем делегат обработчика событий setConfigEvent

		private SetConfigEvent setConfigEvent;
		private GetConfigEvent getConfigEvent;
		protected TCPInfo tcp_info;
		protected TcpClient tcp_client;
		private NetworkStream tcp_stream;
		private object tcp_owner_stream;
		#endregion

		public SerialTCP(SerialTCP.SetConfigEvent setConfigEvent, SerialTCP.GetConfigEvent getConfigEvent)
		{
			this.setConfigEvent = setConfigEvent;
			this.getConfigEvent = getConfigEvent;
		}

		public override bool Connected
		{
			// Reads the field once, so the null test and the Connected call see the same client
			// even if another thread replaces it.
			get { var c = tcp_client; return (c != null && c.Connected); }
		}

		protected NetworkStream stream
		{
			get
			{
				lock (this)
				{
					// The cached stream is reused only while it belongs to the current tcp_client.
					// After the client is swapped, the socket options below are applied again and
					// a new stream is taken.
					if ((tcp_stream != null) && (tcp_owner_stream == tcp_client))
						return tcp_stream;
					tcp_owner_stream = null;
					if (tcp_client == null) { tcp_stream = null; return null; }
					tcp_client.Client.NoDelay = true;
					tcp_client.SendTimeout = MAX_WRITE_TIME;
					tcp_client.ReceiveTimeout = this.AfteTime;
					tcp_client.LingerState = new LingerOption(false, 0);
					tcp_client.SendBufferSize = 0;
					try
					{
						
						if (tcp_client.Connected)
						{
							
							tcp_stream = tcp_client.GetStream();
							tcp_owner_stream = tcp_client;
						}
					}
					catch
					{
						return null;
					}

					return tcp_stream;

				}
			}
		}

		protected virtual bool TryReconnect()
		{
			tryCount = 0;
			if (Connected)
				CloseClient();
			// With MaxRepeat 3, the fourth and later calls return false until reconnectCount is
			// reset. This base version only drops the old socket and opens none.
			if (++reconnectCount > MaxRepeat)
				return false;


			History.Warning("Попытка переподключения #" + reconnectCount + "...");
			return true;
		}

		protected string CloseClient(ref TcpClient client)
		{
			if (client == null)
				return null;

			string remoteAddress = null;

			try
			{
				try
				{
					// The remote endpoint is read before Close, since a closed socket can no
					// longer report it. The address is returned only for callers' logs.
					var sock = client.Client.RemoteEndPoint;
					if (sock != null)
						remoteAddress = sock.ToString();
				}
				finally
				{
					client.Close();
				}
			}
			catch { }

			// The caller's variable is cleared even when closing threw, so a second call returns
			// null at once.
			client = null;
			return remoteAddress;
		}

		protected void CloseClient()
		{
			lock (this)
			{
				if (tcp_stream != null)
				{
					try
					{
						tcp_stream.Close();
					}
					catch { }
					tcp_stream = null;
				}

				CloseClient(ref tcp_client);
			}
		}

		//подключение к указанному TCPInfo соединению
		public override bool Connect(object ConInf)
		{
			if (ConInf == null)
				return false;

			object conf = ConInf;
			if (getConfigEvent != null) {
				conf = getConfigEvent(this, conf);
			}
			// The exact type test rejects types derived from TCPInfo unless getConfigEvent
			// translates them.
			if (conf != null && conf.GetType() == typeof(TCPInfo))
			{
				tcp_info = (TCPInfo)conf;
				return true;
			}
			return false;
		}

		//закрытие соединению
		public override void Close()
		{
			CloseClient();
		}

		public override bool SetConfig(object ConfigInfo)
		{
			// Any SetConfig call, even with null, clears the counter and so re-enables
			// TryReconnect.
			reconnectCount = 0;

			if (ConfigInfo == null)
				return true;

			object conf = ConfigInfo;
			if (getConfigEvent != null) {
				conf = getConfigEvent(this, conf);
			}
			if (conf != null && conf.GetType() == typeof(TCPInfo))
			{
				tcp_info = (TCPInfo)conf;

				if (setConfigEvent != null)
					return setConfigEvent(this, ConfigInfo);

				return true;
			}
			return false;
		}

		public override object GetConfig()
		{
			return tcp_info;
		}

		//Посылка запроса к устройству-серверу и прием ответа (синхронный метод!)
		public override byte[] SendArray(byte[] OutBytes)
		{
			StringBuilder st = new StringBuilder();
			 
			// Each byte becomes the char with the same code, so FindE can compare request and
			// reply as text.
			foreach (byte b in OutBytes)
				st.Append(Convert.ToChar(b));

			// Записываем данные в канал связи
			lock (this)
			{
				tryCount = 0;
				bool repeat = true;
				// The body runs while a repeat is pending and either a socket exists or
				// TryReconnect still allows an attempt. An exception leaves repeat false, so the
				// client is closed below and null is returned.
				while (repeat && (Connected || TryReconnect()))
				{
					repeat = false;
					bool writed = false;

					#region Write to port
					// Leftover bytes from an earlier exchange are discarded first, so they cannot
					// be mistaken for this reply.
					try
					{
						// избавляемся от хвостовых байт в очереди
						while (stream.DataAvailable) stream.ReadByte();

						//Выдерживаем паузу перед отправкой ком-ды...
						Thread.Sleep(BefoTime);

						stream.Write(OutBytes, 0, OutBytes.Length);
						if (OutBytes.Length > 0) ChangePinState(Pin.TXD, SerialTepl.PinState.Blink);
						// Вызываем событие только в случае успешной отправки!
						if (
							InfoSendBytes != null)
						{
							try
							{
								InfoSendBytes(OutBytes);
							}
							// Нельзя позволить несанкционированное исключение
							//выбрасывать через данный метод.
							catch { }
						}

						writed = true;

						// Формируем и ожидаем ответ от прибора
						bool data_received = false;
						int data_buf_index = 0;
						// Starts at 4096 bytes and doubles when full, so a 5000-byte reply grows
						// it once, to 8192.
						byte[] data_buf = new byte[0x1000];
						// The deadline counts from after the write and covers the whole reply, not
						// each read.
						DateTime start = DateTime.Now;

						StringBuilder inBuffer = new StringBuilder();
						do
						{
							bool readAny = false;
							while (stream.DataAvailable)
							{
								readAny = true;
								if (data_buf_index >= data_buf.Length)
									Array.Resize(ref data_buf, data_buf.Length * 2);
								data_buf[data_buf_index] = (byte)stream.ReadByte();
								inBuffer.Append(Convert.ToChar(data_buf[data_buf_index++]));
							}

							if (!readAny)
								Thread.Sleep(100);
							else
								ChangePinState(Pin.RXD, SerialTepl.PinState.Blink);


							// проверяем, есть ли во входном потоке признаки конца ответа
							switch (FindE(st.ToString(), inBuffer.ToString()))
							{
								case ErrorFindEnd.NoError: // конец найден
									data_received = true;
									break;
								// A CRC mismatch is not repeated. The bytes so far still go to
								// InfoGetBytes, and null is returned.
								case ErrorFindEnd.CrcError: // найден конец кадра, но контрольная сумма не совпадает
									Log("SendArray", "CRCError! data_buf_index=" + data_buf_index);
									byte[] ans = new byte[data_buf_index];
									Array.Copy(data_buf, ans, ans.Length);

									// Вызываем событие сразу получения информации
									// Обработчик события должен определить, что делать с полученными байтами (разбор и т.д.)
									if (
										InfoGetBytes != null)
									{
										try
										{
											InfoGetBytes(ans);
										}

										// Нельзя позволить несанкционированное исключение
										//выбрасывать через данный метод.
										catch { }
									}
									Log("SendArray", "CRC ERROR");
									History.Warning("CRC ERROR");
									reconnectCount = 0;
									return null;
								case ErrorFindEnd.NoEnd:
									break;
							}
							

						} while (!data_received && DateTime.Now.Subtract(start).TotalMilliseconds < AfteTime);


						// Reached both when the end is found and on timeout. Either way the
						// possibly partial or empty reply goes to InfoGetBytes before the result
						// is decided.
						reconnectCount = 0;

						//формируем ответ
						byte[] res = new byte[data_buf_index];
						Array.Copy(data_buf, res, res.Length);

						// Вызываем событие сразу получения информации
						// Обработчик события должен определить, что делать с полученными байтами (разбор и т.д.)
						if (
							InfoGetBytes != null)
						{
							try
							{
								InfoGetBytes(res);
							}

							// Нельзя позволить несанкционированное исключение
							//выбрасывать через данный метод.
							catch { }
						}


						if (data_received)
						{						
							return res;
						}
						Log("SendArray", "Таймаут чтения данных из прибора превышен.");
						History.Warning("Таймаут чтения данных из прибора превышен.");
						// With MaxRepeat 3, a silent device gets three writes: tryCount reaching 1
						// and 2 continues the loop, and reaching 3 returns null.
						repeat = true;
					}
					#endregion

					#region Check Exceptions
					catch (IOException e)
					{
						// Network-wide and unknown socket errors push reconnectCount to MaxRepeat,
						// so the next calls fail fast. A write timeout or reset connection leaves
						// the count alone, so the next call may try again.
						SocketError se = (e.InnerException as SocketException).SocketErrorCode;
						switch (se)
						{
							case SocketError.NetworkDown:
							case SocketError.NetworkUnreachable:
							case SocketError.NetworkReset:
								reconnectCount = MaxRepeat;
								Log("SendArray", "Сеть не доступна");
								History.Error("Сеть не доступна");
								break;

							case SocketError.TimedOut:
								Log("SendArray", "Таймаут записи данных в прибор превышен.");
								History.Error("Таймаут записи данных в прибор превышен.");
								break;

							case SocketError.ConnectionAborted:
							case SocketError.ConnectionReset:
								History.Error("Соединение сброшено");
								Log("SendArray", "Соединение сброшено или таймаут");
								break;

							default:
								reconnectCount = MaxRepeat;
								Log("SendArray", "Неопределенная ошибка сокета " + se);
								History.Error("Неопределенная ошибка сокета " + se);
								break;
						}
					}
					catch (System.ObjectDisposedException) { }
					catch (Exception e)
					{
						if (writed)
							History.Warning("Сетевая ошибка при приеме! " + e.Message);
						else
							History.Warning("Сетевая ошибка при передаче! " + e.Message);
						Logging.Logger.AddMessage(e);


						reconnectCount = MaxRepeat;
					}
					#endregion

					#region Repeat sending
					if (repeat)
					{
						if (++tryCount < MaxRepeat) continue;
						return null;
					}
					#endregion

					// Reached only after an exception. The socket is dropped and, with repeat
					// false, the loop ends and null is returned.
					CloseClient();
				}
			}
			return null;
		}

		/// <summary>
		/// Ping - проверка соединения
		/// </summary>
		public bool Ping(string adr)
		{
			if (Uri.CheckHostName(adr) == UriHostNameType.Unknown)
				return false;

            System.Diagnostics.Process p = new System.Diagnostics.Process()
            {
                StartInfo =
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        FileName = "ping",
                        Arguments = adr,
                        CreateNoWindow = true
                    }
            };

			p.Start();
			string res;
			do
			{
				res = p.StandardOutput.ReadLine();

				if (res == null)
					continue;

				// Only reply lines contain TTL=, so the first such line means success, and output
				// ending without one means failure.
				if (res.IndexOf("TTL=", StringComparison.OrdinalIgnoreCase) >= 0) // строка ответа, а не заголовок с адресом
				{
					p.WaitForExit();
					return true;
				}
			} while (res != null);
			p.WaitForExit();

			return false;
		}
	}
}
