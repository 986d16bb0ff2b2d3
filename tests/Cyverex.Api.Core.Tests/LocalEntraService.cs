using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Cyverex.Api.Core.Tests
{
    /// <summary>
    /// Test fixture: the Microsoft identity platform and Graph "me" endpoints the OAuth server's Office 365 password
    /// grant calls, on 127.0.0.1 only. The token endpoint takes the one user it knows; "me" and "memberOf" describe it.
    /// </summary>
    internal sealed class LocalEntraService : IDisposable
    {
        internal const string TenantId = "00000000-0000-0000-0000-0000000000aa";
        internal const string UserName = "admin@contoso.test";
        internal const string Password = "P@ssw0rd";

        private readonly HttpListener listener = new HttpListener();
        private readonly Thread thread;

        internal LocalEntraService(int port)
        {
            BaseUrl = "http://127.0.0.1:" + port;
            this.listener.Prefixes.Add(BaseUrl + "/");
            this.listener.Start();
            this.thread = new Thread(Serve) { IsBackground = true };
            this.thread.Start();
        }

        internal string BaseUrl { get; }

        internal string MeEndpoint => BaseUrl + "/v1.0/me";

        // whether the token answer carries a refresh token, as the identity platform's does when offline access is granted
        internal bool IssueRefreshToken { get; set; } = true;

        private void Serve()
        {
            while (this.listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = this.listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                string path = context.Request.Url.AbsolutePath;
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                if (path == "/" + TenantId + "/oauth2/v2.0/token"
                    && body.Contains("username=" + Uri.EscapeDataString(UserName))
                    && body.Contains("password=" + Uri.EscapeDataString(Password)))
                {
                    Answer(context, 200, "{\"token_type\":\"Bearer\",\"expires_in\":3600,\"access_token\":\"entra-access\""
                        + (IssueRefreshToken ? ",\"refresh_token\":\"entra-refresh\"" : "") + "}");
                }
                else if (path.EndsWith("/oauth2/v2.0/token"))
                {
                    Answer(context, 400, "{\"error\":\"invalid_grant\"}");
                }
                else if (path == "/v1.0/me" && context.Request.Headers["Authorization"] == "Bearer entra-access")
                {
                    Answer(context, 200, "{\"id\":\"3f1c0e0a-5a5b-4d3e-9c1a-0000000000bb\",\"userPrincipalName\":\"" + UserName + "\",\"displayName\":\"Admin\"}");
                }
                else if (path == "/v1.0/me/memberOf/microsoft.graph.group" && context.Request.Headers["Authorization"] == "Bearer entra-access")
                {
                    Answer(context, 200, "{\"value\":[]}");
                }
                else
                {
                    Answer(context, 401, "{}");
                }
            }
        }

        private static void Answer(HttpListenerContext context, int status, string json)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            this.listener.Close();
        }
    }
}
