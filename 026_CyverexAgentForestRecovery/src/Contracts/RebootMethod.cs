namespace Cyverex.Agent.ForestRecovery.Contracts
{
}
