using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers;

/// <summary>
/// Обработчик загрузки настроек компонента
/// </summary>
public class LoadSettingsHandler : Handler
{
	/// <summary>
	/// Идентификатор контекста, в котором располагается целевой компонент
	/// </summary>
	public string SourceContextId { get; set; }

	/// <summary>
	/// Идентификатор источника значения(компонент, настроенный в SourceProperty)
	/// </summary>
	[Required]
	public string SourceComponentId { get; set; }

	/// <summary>
	/// Свойство компонента с источником значения
	/// </summary>
	[Required]
	public string SourceProperty { get; set; }

	/// <summary>
	/// Свойство компонента, в которое будет сохранено значение
	/// </summary>
	[Required]
	public string TargetProperty { get; set; }

	/// <summary>
	/// Идентификатор компонента, который инициирует загрузку настроек
	/// </summary>
	[Required]
	public string TargetComponentId { get; set; }

	/// <summary>
	/// Ключ, по которому запрашивается сохраненное значение в настроках
	/// </summary>
	[Required]
	public string Key { get; set; }
}
