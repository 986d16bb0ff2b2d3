/*
 * Renders one comparison as "Key operator KeyValue", with the operator chosen from Expression;
 * both sides go in verbatim, so KeyValue must already be valid SQL, such as a quoted literal or a
 * parenthesized list for In.
 */
using Cyverex.ServiceManager.Storage.Contracts.SQL;

namespace Cyverex.ServiceManager.Storage.SQL
{
    public class SimpleCommandCondition : CommandCondition
    {
        public string Key { get; set; }
        public string KeyValue { get; set; }

        public ConditionExpression Expression { get; set; }

        private string ExpressionText
        {
            get
            {
                switch (this.Expression)
                {
                    case ConditionExpression.Equal:
                        return "=";
                    case ConditionExpression.NotEqual:
                        return "!=";
                    case ConditionExpression.In:
                        return " in ";
                }

                // Any other Expression value yields an empty operator, giving "Key  KeyValue".
                return string.Empty;
            }
        }

        public override string BuildQuery()
        {
            return $"{Key} {ExpressionText} {KeyValue}";
        }
    }
}
