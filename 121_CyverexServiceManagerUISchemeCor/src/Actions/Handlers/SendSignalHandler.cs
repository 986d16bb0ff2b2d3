namespace Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers;

/// <summary>
/// Передача сигнала в компонент ControlWindow(Alert, Form)
/// </summary>
public class SendSignalHandler : Handler
{
	/// <summary>
	/// Id требуемого контрола(ControlWindow), который тем или иным образом выводит
	/// на экран содержимое или форму(с полями ввода).
	/// </summary>
	public string ControlId { get; set; }

	/// <summary>
	/// Отправляемый сигнал
	/// </summary>
	public string Signal { get; set; }
}
