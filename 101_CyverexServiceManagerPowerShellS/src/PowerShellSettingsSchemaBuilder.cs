/*
 * Registers the PowerShell settings entity, its on-premises and cloud complex types and the
 * authentication mode enum. It also binds a "resetDefault" action to the entity, which the
 * settings policy answers by resetting to defaults. OnPostBuild adds nothing to the built model.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.PowerShell;
using Microsoft.AspNet.OData.Builder;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.PowerShell.Settings;

/// <summary>
///     Defines the PowerShell remoting settings component configuration.
/// </summary>
public class PowerShellSettingsSchemaBuilder : ISchemaBuilder
{
    /// <inheritdoc />
    public void RegisterTypes(IModelBuilder modelBuilder)
    {
        var settings = modelBuilder.AddEntity<powerShellSettings>();
        _ = modelBuilder.AddComplexType<onPremSettings>();
        _ = modelBuilder.AddComplexType<cloudSettings>();
        _ = modelBuilder.AddEnumType<authMode>();

        settings.Action("resetDefault");
    }

    /// <inheritdoc />
    public void OnPostBuild(EdmModel model, IAnnotationCollector annotationCollector)
    {
    }
}
