using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.UIScheme.Core.Actions;

/// <summary>
/// Ajax-операция GET/POST с указанием содержимого для odata
/// запроса или тела operation. POST для каждой выбранной строки.
/// </summary>
public class BatchAjaxAction : UIAction
{
  /// <summary>
  /// Контекст, где расположен компонент, из которого мы берем
  /// выбранные значение - diff, original.
  /// </summary>
  [Required]
  public string SourceContextId { get; set; }

  /// <summary>
  /// Id компонента, из которого мы берем выбранные значения.
  /// </summary>
  [Required]
  public string SourceComponentId { get; set; }

  /// <summary>
  /// Имя свойства массива компонента, из которого мы берем выбранные значения.
  /// </summary>
  [Required]
  public string SourceArrayProperty { get; set; }

  /// <summary>
  /// Имя свойства массива элемента, из которого мы берем ключ элмента
  /// </summary>
  [Required]
  public string SourceKeyProperty { get; set; }

  /// <summary>
  /// Действие, которое будет выолнятся для каждого элемента
  /// с заменой Url, если есть, например, вроде
  /// "/operation/ViewService_Cancel"
  /// </summary>
  [Required]
  public AjaxAction TemplateAction { get; set; }
}
