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
                    case ConditionExpression.EQUAL:
                        return "=";
                    case ConditionExpression.NOT_EQUAL:
                        return "!=";
                    case ConditionExpression.IN_RANGE:
                        return " in ";
                }

                return string.Empty;
            }
        }

        public override string BuildQuery()
        {
            return $"{Key} {ExpressionText} {KeyValue}";
        }
    }
}
