namespace Cyverex.ServiceManager.Schema.Contracts.Models;

/// <summary>
/// Interface that implemented by the <see cref="P:sitewrapper.directoryObject" />
/// wrapper classes to specify support for "Advanced View" settings in
/// the Active Diretcory user interface.
/// </summary>
public interface IShowInAdvancedViewOnlySupport
{
    /// <summary>
    /// Get or set value specifyin this should be show in advanced UI view only (or not)
    /// </summary>
    bool showInAdvancedViewOnly { get; set; }
}
