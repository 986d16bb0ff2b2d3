using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;

namespace Cyverex.ServiceManager.Jobs.Contracts;

/// <summary>
/// Отчет о выполнении действия
/// </summary>
public class ExecutionReport
{
    /// <summary>
    /// Идентификатор действия
    /// </summary>
    internal string ActionId { get; set; }

    /// <summary>
    /// Характеристика ошибка, что критическая
    /// </summary>
    internal bool Critical => this.ActionConfig?.critical ?? false;

    /// <summary>
    /// Результат выполнения
    /// </summary>
    internal executionResult ExecutionResult { get; set; }

    /// <summary>
    /// Информация о результате выполнения действия
    /// </summary>
    internal actionResult ActionResult { get; set; }

    /// <summary>
    /// Если ошибки, то достаем их в отдельный член
    /// </summary>
    internal executionError[] Errors => this.ActionResult?.errors;

    /// <summary>
    /// Указатель до какого этапа дошла работа действия
    /// </summary>
    internal ActionStage Stage { get; set; }

    /// <summary>
    /// Информация о действии
    /// </summary>
    internal actionConfig ActionConfig { get; set; }

    /// <summary>
    /// Счетчики производительности
    /// </summary>
    internal performanceCounterData[] PerformanceCounters { get; set; }
}
