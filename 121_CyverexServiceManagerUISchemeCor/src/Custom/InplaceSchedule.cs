namespace Cyverex.ServiceManager.UIScheme.Core.Custom;

/// <summary>
/// Недельное расписание
/// </summary>
public class InplaceSchedule : UIComponent { }
