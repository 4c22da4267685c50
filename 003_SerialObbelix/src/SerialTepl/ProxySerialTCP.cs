using System.Net.Sockets;
using System.ComponentModel;

namespace SerialTepl
{
	/// <summary>
	/// Сервисный серверный класс для обвязки
	/// Его задача - расширить доступ к внутренему полю tcp_client типа TcpClient
	/// класса SerialTCP и разрешить их соединения между собой
	/// </summary>
	public sealed class ProxySerialTCP : SerialTCP
	{
		public ProxySerialTCP()
			: base(null, null)
		{
		}

		[Browsable(false)]
		public TcpClient InnerClient
		{
			get { return tcp_client; }
			set { tcp_client = value; }
		}
	}
}
