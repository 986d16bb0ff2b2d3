using System.Reflection;

namespace Cyverex.ServiceManager.Tests.Storage;

/// <summary>
/// A test double for a wide interface: every call goes to the handler, which answers the members a
/// test cares about and returns null (or a completed task of the default) for the rest.
/// </summary>
public class FakeOf<T> : DispatchProxy where T : class
{
    private Func<MethodInfo, object?[], object?>? handler;

    public static T Create(Func<MethodInfo, object?[], object?> handler)
    {
        var proxy = DispatchProxy.Create<T, FakeOf<T>>();
        ((FakeOf<T>)(object)proxy).handler = handler;
        return proxy;
    }

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        var result = handler!(targetMethod!, args ?? Array.Empty<object?>());
        if (result != null)
        {
            return result;
        }

        var type = targetMethod!.ReturnType;
        if (type == typeof(Task))
        {
            return Task.CompletedTask;
        }

        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
        {
            var inner = type.GetGenericArguments()[0];
            var value = inner.IsValueType ? Activator.CreateInstance(inner) : null;
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(inner).Invoke(null, new[] { value });
        }

        return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
    }
}
