namespace SerialTepl
{
	/// <summary>
	/// Коды результата поиска конца ответа
	/// </summary>
	public class ErrorFindEnd
	{
		/// <summary>
		/// Ошибок ответа нет
		/// </summary>
		public const int NoError = 0;
		/// <summary>
		/// Конца ответа нет
		/// </summary>
		public const int NoEnd = 1;
		/// <summary>
		/// Ошибка контрольной суммы
		/// </summary>
		public const int CrcError = 2;
	}
}
