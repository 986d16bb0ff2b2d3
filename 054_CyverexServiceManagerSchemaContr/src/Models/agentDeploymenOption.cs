/*
 * @default is the member named default, escaped because default is a keyword.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models;

public enum agentDeploymenOption
{
    noInstallation,
    installation,
    reinstallation,
    @default
}
