/*
 * Named scope with a path, as an immutable record with value equality.
 */
namespace Cyverex.ServiceManager.UIScheme.Core.Forms;
public record Scope(string Name, string Path);
