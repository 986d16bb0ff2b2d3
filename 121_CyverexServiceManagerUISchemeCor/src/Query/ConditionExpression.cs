/*
 * One comparison of a property against a string value by an operator, with an IsLambda flag.
 */
namespace Cyverex.ServiceManager.UIScheme.Core.Query;
public class ConditionExpression
{
    public ConditionOperator Operation { get; set; }
    public string Property { get; set; }
    public string Value { get; set; }

    public bool IsLambda { get; set; }
}
