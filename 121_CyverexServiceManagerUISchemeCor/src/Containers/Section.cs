namespace Cyverex.ServiceManager.UIScheme.Core.Containers;

/// <inheritdoc />
public class Section : UIContainer { }
