namespace Cyverex.PolicyManagerUI
{
	/// <summary>
	/// Генерация Email сообщения
	/// </summary>
	internal class MailInfo
	{
		/// <summary>
		/// To
		/// </summary>
		public string To { get; set; }

		/// <summary>
		/// Cc
		/// </summary>
		public string Cc { get; set; }

		/// <summary>
		/// Bcc
		/// </summary>
		public string Bcc { get; set; }

		/// <summary>
		/// Тема сообщения
		/// </summary>
		public string Subject { get; set; }

		/// <summary>
		/// Основное сообщение
		/// </summary>
		public string Message { get; set; }

		/// <summary>
		/// Путь для файла-аттачмента
		/// </summary>
		public string AttachmentPath { get; set; }
	}
}
