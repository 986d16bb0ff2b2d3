// Stand-in for the Microsoft.Owin.Security package (not served by any registry here): the authentication ticket,
// its properties, the ticket format that protects it with an IDataProtector, and the bearer-token middleware that
// turns an "Authorization: Bearer" header back into the request's user.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Owin.Security.DataProtection;

namespace Microsoft.Owin.Security
{
    public class AuthenticationProperties
    {
        public AuthenticationProperties()
            : this(null)
        {
        }

        public AuthenticationProperties(IDictionary<string, string> dictionary)
        {
            Dictionary = dictionary ?? new Dictionary<string, string>(StringComparer.Ordinal);
        }

        public IDictionary<string, string> Dictionary { get; private set; }

        public DateTimeOffset? IssuedUtc
        {
            get => Get(".issued");
            set => Set(".issued", value);
        }

        public DateTimeOffset? ExpiresUtc
        {
            get => Get(".expires");
            set => Set(".expires", value);
        }

        public string RedirectUri
        {
            get => Dictionary.TryGetValue(".redirect", out var value) ? value : null;
            set => Dictionary[".redirect"] = value;
        }

        private DateTimeOffset? Get(string key)
        {
            return Dictionary.TryGetValue(key, out var value)
                ? DateTimeOffset.Parse(value, System.Globalization.CultureInfo.InvariantCulture)
                : (DateTimeOffset?)null;
        }

        private void Set(string key, DateTimeOffset? value)
        {
            if (value.HasValue)
            {
                Dictionary[key] = value.Value.ToString("r", System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                Dictionary.Remove(key);
            }
        }
    }

    public class AuthenticationTicket
    {
        public AuthenticationTicket(ClaimsIdentity identity, AuthenticationProperties properties)
        {
            Identity = identity;
            Properties = properties ?? new AuthenticationProperties();
        }

        public ClaimsIdentity Identity { get; private set; }

        public AuthenticationProperties Properties { get; private set; }
    }
}

namespace Microsoft.Owin.Security.DataHandler
{
    /// <summary>
    /// Writes a ticket (authentication type, claims, properties) as text, protects the UTF-8 bytes with the data
    /// protector and gives them as base64url; Unprotect reverses it and gives null for anything it cannot read.
    /// </summary>
    public class TicketDataFormat : ISecureDataFormat<AuthenticationTicket>
    {
        private readonly IDataProtector _protector;

        public TicketDataFormat(IDataProtector protector)
        {
            _protector = protector;
        }

        public string Protect(AuthenticationTicket data)
        {
            var lines = new List<string> { "1", Escape(data.Identity.AuthenticationType), Escape(data.Identity.NameClaimType), Escape(data.Identity.RoleClaimType) };
            lines.Add(data.Identity.Claims.Count().ToString());
            lines.AddRange(data.Identity.Claims.Select(c => Escape(c.Type) + "\t" + Escape(c.Value) + "\t" + Escape(c.ValueType) + "\t" + Escape(c.Issuer)));
            lines.AddRange(data.Properties.Dictionary.Select(p => Escape(p.Key) + "\t" + Escape(p.Value)));
            var bytes = _protector.Protect(Encoding.UTF8.GetBytes(string.Join("\n", lines)));
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public AuthenticationTicket Unprotect(string protectedText)
        {
            try
            {
                var text = protectedText.Replace('-', '+').Replace('_', '/');
                text += new string('=', (4 - text.Length % 4) % 4);
                var lines = Encoding.UTF8.GetString(_protector.Unprotect(Convert.FromBase64String(text))).Split('\n');
                if (lines[0] != "1")
                {
                    return null;
                }
                var count = int.Parse(lines[4]);
                var claims = lines.Skip(5).Take(count).Select(l => l.Split('\t').Select(Unescape).ToArray())
                    .Select(f => new Claim(f[0], f[1], f[2], f[3]));
                var identity = new ClaimsIdentity(claims, Unescape(lines[1]), Unescape(lines[2]), Unescape(lines[3]));
                var properties = new AuthenticationProperties(lines.Skip(5 + count).Select(l => l.Split('\t'))
                    .ToDictionary(f => Unescape(f[0]), f => Unescape(f[1])));
                return new AuthenticationTicket(identity, properties);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string Escape(string value) => (value ?? string.Empty).Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n");

        private static string Unescape(string value) => value.Replace("\\n", "\n").Replace("\\t", "\t").Replace("\\\\", "\\");
    }
}

namespace Microsoft.Owin.Security.OAuth
{
    public class OAuthBearerAuthenticationOptions
    {
        public string AuthenticationType { get; set; } = "Bearer";

        public ISecureDataFormat<AuthenticationTicket> AccessTokenFormat { get; set; }
    }

    /// <summary>Sets the request's user from a valid, unexpired bearer token; other requests pass on unchanged.</summary>
    public sealed class OAuthBearerAuthenticationMiddleware : OwinMiddleware
    {
        private readonly OAuthBearerAuthenticationOptions _options;

        public OAuthBearerAuthenticationMiddleware(OwinMiddleware next, OAuthBearerAuthenticationOptions options)
            : base(next)
        {
            _options = options;
        }

        public override Task Invoke(IOwinContext context)
        {
            var header = context.Request.Headers["Authorization"];
            if (header != null && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                var ticket = _options.AccessTokenFormat?.Unprotect(header.Substring(7).Trim());
                if (ticket?.Identity != null && (!ticket.Properties.ExpiresUtc.HasValue || ticket.Properties.ExpiresUtc > DateTimeOffset.UtcNow))
                {
                    context.Request.User = new ClaimsPrincipal(ticket.Identity);
                }
            }
            return Next.Invoke(context);
        }
    }
}

namespace Owin
{
    using Microsoft.Owin.Security.OAuth;

    public static class OAuthBearerAuthenticationExtensions
    {
        public static IAppBuilder UseOAuthBearerAuthentication(this IAppBuilder app, OAuthBearerAuthenticationOptions options)
        {
            return app.Use(typeof(OAuthBearerAuthenticationMiddleware), options);
        }
    }
}
