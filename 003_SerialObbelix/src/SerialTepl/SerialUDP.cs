using System;
using SerialObbelix;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using Logging;

namespace SerialTepl
{
	/// <summary>
	/// Класс для работы по протоколу Udp
	/// </summary>
	public class SerialUDP : SerialPortBase
	{
		// Класс подключения к udp - ресурсу
		private UdpClient udp;// Подключение
		// Конечные данные удаленного компьютера для обмена 
		private TCPInfo info;
		/// <summary>
		/// True from Connect until Close, or until a send fails on the final attempt or an
		/// unexpected error occurs.
		/// </summary>
		private bool fConnect = false;

		/// <summary>
		/// Конструктор
		/// </summary>
		public SerialUDP()
			: base()
		{ }


		/// <summary>
		/// Подключение
		/// </summary>
		/// <param name="ConInf">Данные для подключения</param>
		/// <returns></returns>
		public override bool Connect(object ConInf)
		{
			try
			{
				info = ConInf as TCPInfo;
				if (info == null)
				{
					return false;
				}
				if (fConnect)
				{
					Close();
				}
				// No bind here. The socket gets a local port on the first Send, and replies must
				// come back to that port.
				udp = new UdpClient();
				fConnect = true;
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Устанавливаем параметры
		/// </summary>
		/// <param name="ConfigInfo"></param>
		/// <returns></returns>
		public override bool SetConfig(object ConfigInfo)
		{
			try
			{
				// Changes only the target; the socket made by Connect is kept.
				info = ConfigInfo as TCPInfo;
				if (info == null)
				{
					return false;
				}
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Получаем конфигурацию
		/// </summary>
		/// <returns>Настроенную конфигурацию</returns>
		public override object GetConfig()
		{
			return info;
		}
		


		/// <summary>
		/// Посылка запроса к устройству-серверу и прием ответа (синхронный метод!)
		/// </summary>
		/// <param name="OutBytes">OutBytes — массив посылаемых устройству данных</param>
		/// <returns>answer — ответ устройства на команду. При ошибке метод возвращает null</returns>
		public override byte[] SendArray(byte[] OutBytes)
		{
			byte[] answer = new byte[0];   // Ответное сообщение        
			int attempts = 0;          //количество попыток подключения
			bool answerFound = false;  //Флаг - есть ответ или нет

			// Without Connect, every call returns null.
			if (fConnect)
			{
				// Разбираем входящее сообщение для метода ожидания ответа.
				string recBufStr = "";
				for (int i = 0; i < OutBytes.Length; i++)
				{
					recBufStr = recBufStr + Convert.ToChar(OutBytes[i]);
				}

				try
				{
					// With MaxRepeat 3 and AfteTime 1000, a device that never answers holds the
					// call for about 3 s plus three BefoTime pauses.
					udp.Client.ReceiveTimeout = AfteTime;
					// Трйим N раз !
					bool condition;
					do
					{
						condition = false;

						LastTimeWrite = DateTime.Now;
						try
						{
							
							//Выдерживаем паузу перед отправкой ком-ды...
							System.Threading.Thread.Sleep(BefoTime);
							udp.Send(OutBytes, OutBytes.Length, info.IPAdr, info.nPort);
							if (OutBytes.Length > 0) ChangePinState(Pin.TXD, SerialTepl.PinState.Blink);
						}
						catch (Exception r)
						{
							Logger.AddMessage("Ошибка передачи UDP : " + r.Message);
							condition = true;
						}
						if (InfoSendBytes != null)
						{
							InfoSendBytes(OutBytes);
						}


						// Counts sends, failed ones included. With MaxRepeat 3 the request goes
						// out at most 3 times.
						attempts++;   // Еще не сразу достучались !


						if (!condition)
						{
							string sFinalBuffOut = "";
							try
							{
								var ipFrom = (IPEndPoint)udp.Client.LocalEndPoint;
								udp.Client.ReceiveTimeout = AfteTime;
								// Крутимся по таймауту TO в ожидании ответа
								DateTime start = DateTime.Now;
								var bytesList = new System.Collections.Generic.List<byte>();
								do
								{
									// Each Receive blocks up to AfteTime. A timeout throws, and
									// the catch below treats the attempt as having no reply.
									answer = udp.Receive(ref ipFrom);
									// Datagrams accumulate until FindE reports a complete reply,
									// so a reply split over several packets is joined.
									bytesList.AddRange(answer);

									StringBuilder received = new StringBuilder();
									foreach (byte b in bytesList)
										received.Append(Convert.ToChar(b));
									if (answer != null && answer.Length > 0) ChangePinState(Pin.RXD, SerialTepl.PinState.Blink);
									answerFound = (ErrorFindEnd.NoError == _FindE(recBufStr, received.ToString()));
								} while (!answerFound && new TimeSpan(DateTime.Now.Ticks - start.Ticks).TotalMilliseconds < AfteTime);

								answer = bytesList.ToArray();
							}
							catch (Exception)
							{
								// On a receive error, the bytes gathered in this attempt are
								// discarded.
								answer = new byte[0];
							}


							string sTail = "";
							foreach (byte b in answer)
							{
								sTail = sTail + Convert.ToChar(b);
							}

							// Decided again from the bytes kept, which are empty if Receive threw.
							answerFound = (ErrorFindEnd.NoError == _FindE(recBufStr, sTail));

							sFinalBuffOut = sTail;

							// Вызываем событие сразу получения информации
							if ((sFinalBuffOut.Length > 0) && (InfoGetBytes != null))
							{
								byte[] BuffGet = new byte[sFinalBuffOut.Length];
								for (int i = 0; i < sFinalBuffOut.Length; i++)
								{
									// Each char came from one byte, so the conversion back never
									// overflows.
									BuffGet[i] = Convert.ToByte(sFinalBuffOut[i]);
								}


								InfoGetBytes(BuffGet);
							}
						}
					}
					while (attempts < MaxRepeat && !answerFound); // Трйим N раз !


					if (answerFound)
					{
						return answer;
					}
					// Only a failed send on the last attempt marks the channel closed. A silent
					// device leaves it open.
					if (condition)
					{
						fConnect = false;
					}
					return null;
				}
				catch (Exception e)
				{
					Logger.AddMessage(e);
					fConnect = false;
					return null;
				}
			}
			else return null;
		}

		/// <summary>
		/// Закрытие соединения
		/// </summary>
		public override void Close()
		{
			
			if (fConnect)
			{
			
				fConnect = false;
				// Shutdown on an unconnected UDP socket can raise SocketException. It is ignored
				// so that Close still runs.
				try { udp.Client.Shutdown(SocketShutdown.Both); } catch (SocketException) { }
				udp.Close();
				
			}
		}

		/// <summary>
		/// Перемення статуса подключения
		/// </summary>
		public override bool Connected
		{
			get
			{
				return fConnect;
			}
		}
	}
}
