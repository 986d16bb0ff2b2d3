/*
 * Contract that configures itself from a given DataBaseSettings instance.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.Storage.Contracts;

public interface IDatabaseSettingsConfigurator
{
    void Configure(DataBaseSettings settings);
}
