/*
 * Upgrades user interface data between two numbered versions.
 */
namespace Cyverex.ServiceManager.Storage.Contracts;

public interface IUserInterfaceUpgrader
{
    Task UpgradeAsync(int currentVersion, int newVersion);
}
