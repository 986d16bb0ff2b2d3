/*
 * Marks a class with one type given as a free-form string, plus a collection flag that defaults to
 * false.
 */
using System;

namespace Cyverex.ServiceManager.JsonScheme.Transformers.Contracts.Attributes;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public class GraphTypeAttribute : TypeTransformerAttribute
{
    public GraphTypeAttribute(string type, bool isCollection = false) : base(isCollection)
    {
        Type = type;
    }

    public string Type { get; }
}
