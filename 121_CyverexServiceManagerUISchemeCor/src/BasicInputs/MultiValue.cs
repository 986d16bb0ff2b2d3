using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.UIScheme.Core.BasicInputs
{
	/// <summary>
	/// Поле ввода многозначного свойства
	/// </summary>
	public class MultiValue : TextField
	{
		/// <summary>
		/// Текст всплывающей подсказки над иконкой добавления нового поля ввода
		/// </summary>
		public string AddButtonTitle { get; set; }
	}
}
