namespace Cyverex.ServiceManager.Jobs.Contracts;

/// <summary>
/// Cостояние задачи во внешней системе (C#, JS)
/// </summary>
public class NativeJobState
{
    /// <summary>
    /// Наименование состояния задачи во внешней системе (Running, Finished)
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Причина применения состояния
    /// </summary>
    public string Reason { get; set; }

    /// <summary>
    /// Данные, которые необходимо вытащить из джобы
    /// </summary>
    public string Data { get; set; }
}
