namespace Cyverex.Graph.Client.OAuth.Providers.Oidc
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "18.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if ((object.ReferenceEquals(resourceMan, null)))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Cyverex.Graph.Client.OAuth.Providers.Oidc.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }
        internal static string AuthorizationNoCodeOrError
        {
            get
            {
                return ResourceManager.GetString("AuthorizationNoCodeOrError", resourceCulture);
            }
        }
        internal static string BrowserLoginCancelled
        {
            get
            {
                return ResourceManager.GetString("BrowserLoginCancelled", resourceCulture);
            }
        }
        internal static string BrowserLoginTimedOut
        {
            get
            {
                return ResourceManager.GetString("BrowserLoginTimedOut", resourceCulture);
            }
        }
        internal static string HttpListenerStartFailed
        {
            get
            {
                return ResourceManager.GetString("HttpListenerStartFailed", resourceCulture);
            }
        }
        internal static string HttpListenerStoppedWaiting
        {
            get
            {
                return ResourceManager.GetString("HttpListenerStoppedWaiting", resourceCulture);
            }
        }
        internal static string NoDescriptionProvided
        {
            get
            {
                return ResourceManager.GetString("NoDescriptionProvided", resourceCulture);
            }
        }
        internal static string OAuthErrorFormat
        {
            get
            {
                return ResourceManager.GetString("OAuthErrorFormat", resourceCulture);
            }
        }
        internal static string OAuthErrorSeeUri
        {
            get
            {
                return ResourceManager.GetString("OAuthErrorSeeUri", resourceCulture);
            }
        }
        internal static string RedirectUriSchemeNotSupported
        {
            get
            {
                return ResourceManager.GetString("RedirectUriSchemeNotSupported", resourceCulture);
            }
        }
        internal static string ReloginRequired
        {
            get
            {
                return ResourceManager.GetString("ReloginRequired", resourceCulture);
            }
        }
        internal static string SignInCancelled
        {
            get
            {
                return ResourceManager.GetString("SignInCancelled", resourceCulture);
            }
        }
        internal static string WiaExceededMaxRedirects
        {
            get
            {
                return ResourceManager.GetString("WiaExceededMaxRedirects", resourceCulture);
            }
        }
        internal static string WiaRedirectNoLocationHeader
        {
            get
            {
                return ResourceManager.GetString("WiaRedirectNoLocationHeader", resourceCulture);
            }
        }
        internal static string WiaServerReturnedSuccessNoCallback
        {
            get
            {
                return ResourceManager.GetString("WiaServerReturnedSuccessNoCallback", resourceCulture);
            }
        }
        internal static string WiaUnexpectedHttpStatus
        {
            get
            {
                return ResourceManager.GetString("WiaUnexpectedHttpStatus", resourceCulture);
            }
        }
    }
}
