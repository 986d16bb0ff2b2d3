namespace Cyverex.ServiceManager.UIScheme.Core.BasicInputs
{
	/// <summary>
	/// Компонент MessageBar
	/// https://developer.microsoft.com/en-us/fluentui#/controls/web/messagebar
	/// </summary>
	public class MessageBar : UIComponent
	{
		/// <summary>
		/// Тиа сообшения
		/// </summary>
		public MessageBarType MessageBarType { get; set; }

		/// <summary>
		/// Признак того, что сообщение выводится во множество строк
		/// </summary>
		public bool IsMultiline { get; set; }

		/// <summary>
		/// Текст для кнопки закрытия MessageBar
		/// </summary>
		public string DismissButtonAriaLabel { get; set; }
		
		/// <summary>
		/// Признак того, что выводится свернутое сообщение
		/// </summary>
		public bool Truncated { get; set; }
		
		/// <summary>
		/// Текст для кнопки развёртывания свёрнутого MessageBar
		/// </summary>
		public string OverflowButtonAriaLabel { get; set; }

		/// <summary>
		/// Текст сообщения.
		/// </summary>
		public string Text { get; set; }
	}

	/// <summary>
	/// Параметры компонента MessageBar
	/// </summary>
	public class MessageBarProps
	{
		/// <summary>
		/// Текст сообщения.
		/// ReactNode
		/// </summary>
		public string Text { get; set; }
		
		/// <summary>
		/// Тип сообщения
		/// MessageBarType
		/// </summary>
		public MessageBarType MessageBarType { get; set; }
	}
}
