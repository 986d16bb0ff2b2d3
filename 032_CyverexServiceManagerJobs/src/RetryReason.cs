namespace Cyverex.ServiceManager.Jobs;

// <summary>
//  Причина перезапуска 
// </summary>
internal enum RetryReason
{
    /// <summary>
    /// Перезапуск не производится
    /// </summary>
    None = 0,

    /// <summary>
    /// Перезапуск в результате ошибки
    /// </summary>
    Failure = 1,

    /// <summary>
    /// Перезапуск по непрерывному расписанию
    /// </summary>
    Continuous = 2,

    /// <summary>
    /// Перезапуск непрерывной задачи в режиме простоя
    /// </summary>
    IdleContinuous = 3,
}
