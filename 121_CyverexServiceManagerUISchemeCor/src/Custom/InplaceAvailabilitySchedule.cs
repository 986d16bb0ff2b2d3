namespace Cyverex.ServiceManager.UIScheme.Core.Custom
{
	/// <summary>
	/// Дата-пикер с выбором времени(в шаге 5 минут)
	/// </summary>
	public class InplaceAvailabilitySchedule : UIComponent
	{
		/// <summary>
		/// Признак обязательного значения поля.
		/// </summary>
		public bool? Required { get; set; }

		/// <summary>
		/// Label над полем ввода.
		/// </summary>
		public string Label { get; set; }

		/// <summary>
		/// Смещение часового пояса сервера в виде строки вроде 'GMT+3:00'
		/// </summary>
		public string ServerTimeZone { get; set; }
	}
}
