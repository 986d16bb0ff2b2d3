// Stand-in for the Microsoft.Owin.Diagnostics package (not served by any registry here): the base of its page
// templates, which writes the page to the OWIN response.
using System.IO;
using System.Text;

namespace Microsoft.Owin.Diagnostics.Views
{
    public abstract class BaseView
    {
        protected IOwinContext Context { get; private set; }

        protected IOwinRequest Request { get; private set; }

        protected IOwinResponse Response { get; private set; }

        protected StreamWriter Output { get; private set; }

        public void Execute(IOwinContext context)
        {
            Context = context;
            Request = context.Request;
            Response = context.Response;
            Output = new StreamWriter(Response.Body, new UTF8Encoding(false));
            Execute();
            Output.Flush();
        }

        public abstract void Execute();

        protected void WriteLiteral(string value)
        {
            Output.Write(value);
        }

        protected void Write(object value)
        {
            Output.Write(System.Net.WebUtility.HtmlEncode(value?.ToString()));
        }
    }
}
