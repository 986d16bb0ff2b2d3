/*
 * Marks a class with action names; because AllowMultiple is true, one class can carry several
 * ActionAttribute instances, each with its own ActionName.
 */
using System;

namespace Cyverex.ServiceManager.JsonScheme.Transformers.Contracts.Attributes;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class ActionAttribute : Attribute
{
    public ActionAttribute(string actionName)
    {
        ActionName = actionName;
    }

    public string ActionName { get; init; }
}
