// Stand-in for Microsoft.Graph.Core 2.x (not served here): request options (query string and header) and HTTP methods.
namespace Microsoft.Graph
{
    public enum HttpMethods
    {
        GET,
        POST,
        PATCH,
        PUT,
        DELETE
    }

    public abstract class Option
    {
        protected Option(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public string Value { get; private set; }
    }

    public class HeaderOption : Option
    {
        public HeaderOption(string name, string value) : base(name, value)
        {
        }
    }

    public class QueryOption : Option
    {
        public QueryOption(string name, string value) : base(name, value)
        {
        }
    }
}
