using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Jobs.Contracts;

/// <summary>
/// Аргументы для перезапуска джобы
/// </summary>
public class Restartargs: GraphObject
{
    /// <summary>
    /// Стартовое время первой задачи
    /// </summary>
    public System.DateTime FirstStartTime
    {
        get { return GetMember<System.DateTime>(); }
        set { SetMember(value); }
    }
    
    /// <summary>
    /// Стартовое время последней задачи
    /// </summary>
    public System.DateTime LastStartTime
    {
        get { return GetMember<System.DateTime>(); }
        set { SetMember(value); }
    }

    /// <summary>
    /// Идентификатор последней джобы
    /// </summary>
    public string LastNativeJobId
    {
        get { return GetMember<string>(); }
        set { SetMember(value); }
    }
}
