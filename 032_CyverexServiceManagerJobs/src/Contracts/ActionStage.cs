namespace Cyverex.ServiceManager.Jobs.Contracts;

/// <summary>
/// Последовательны прогон действия
/// </summary>
internal enum ActionStage
{
    /// <summary>
    /// Нет информации
    /// </summary>
    None = 0,

    /// <summary>
    ///  Действия инициализировано
    /// </summary>
    Inited,

    /// <summary>
    ///  Действия выполнено
    /// </summary>
    Executed,

    /// <summary>
    /// Все действия завершено
    /// </summary>
    Completed,
}
