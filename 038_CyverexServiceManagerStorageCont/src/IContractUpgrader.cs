/*
 * Contract for upgrading stored data from one numbered version to another.
 */
namespace Cyverex.ServiceManager.Storage.Contracts;

public interface IContractUpgrader
{
    Task UpgradeAsync(int currentVersion, int newVersion);
}
