/*
 * An identity that always reports itself authenticated. Its impersonation builds a session context
 * named "web-user-claims", whose payload is the wrapped O365AuthInfo serialized to XML and passed
 * through DiffieHellman.EcDiffieHellman.
 */
using AAWebUI.Models;
using Cyverex.PolicyManager.Common;
using System;
using System.Security.Principal;
using System.Web;

namespace AAWebUI.Infrastructure.Security
{
    sealed class WebO365Identity : WebIdentity
    {

        private readonly O365AuthInfo _o365Info;

        public WebO365Identity(O365AuthInfo o365Info)
        {
            // The null check keeps _o365Info set for the object's lifetime, so Impersonate always
            // has an info object to serialize.
            if (o365Info == null) throw new ArgumentNullException(nameof(o365Info));
            _o365Info = o365Info;
        }

        public override bool IsAuthenticated => true;

        public override WebImpersonationContext Impersonate()
        {
            return new WebSessionImpersonationContext("web-user-claims", Get365Header(_o365Info));
        }

        private static string Get365Header(O365AuthInfo info)
        {
            if (info != null)
            {
                var secret = info.ToXml();
                var enc = DiffieHellman.EcDiffieHellman(secret);
                return enc;
            }
            return string.Empty;

        }


    }
}
