/*
 * Carries a name, an expression text and an order value, with no behavior.
 */
namespace Cyverex.ServiceManager.Storage.SQL;

public class CommonExpression
{
    public string Name { get; set; }
    public string Expression { get; set; }
    public string Order { get; set; }
}
