/*
 * Role names kept as string constants. Because they use nameof, each value equals its constant
 * name, so GlobalAdmin is the string "GlobalAdmin".
 */
namespace Cyverex.ServiceManager.Authorization.Contracts;

public class KnownRole
{
    public const string GlobalAdmin = nameof(GlobalAdmin);

    public const string GlobalReader = nameof(GlobalReader);

    public const string Agent = nameof(Agent);

    public const string AgentRegistration = nameof(AgentRegistration);

    public const string GuardianService = nameof(GuardianService);
}
