using Cyverex.ServiceManager.JsonScheme.Contracts.Base;

// ReSharper disable CheckNamespace

namespace Cyverex.ServiceManager.JsonScheme.UserControls;

/// <summary>
/// This UserControl displays version, last version check date and update button. As all JsonScheme UserControls, it supports header, footer/action area, and body.
/// This is not generic UserControl, and it is designed to display our Web UI version, our Service version, and our Provider version with corresponding 
/// data binding to API, that is why there is not much user configuration needed.
/// </summary>
public class ComponentStatus : UIItem
{
    /// <summary>
    /// Data will be bound to this field
    /// </summary>
    public string Version { get; set; }

    /// <summary>
    /// Data will be bound to this field, it is not required and can be skipped
    /// </summary>
    public string LastChecked { get; set; }

    /// <summary>
    /// This attribute defines visibility, text, and action of update button
    /// If not provided, this button will not be visible
    /// </summary>
    public UpdateButton UpdateButton { get; set; }

    /// <summary>
    /// This is additional info that can be optionally provided to be displayed in the component footer
    /// event log uri for service, and release notes for client and provider
    /// </summary>
    public object Data { get; set; }
}
