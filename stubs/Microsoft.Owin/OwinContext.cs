// Stand-in for the Microsoft.Owin package (not served by any registry here): the OWIN context, request, response
// and middleware base as the public API calls them, over the OWIN environment dictionary ("owin.*" keys).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.Owin.Security;

namespace Microsoft.Owin
{
    public interface IOwinContext
    {
        IOwinRequest Request { get; }
        IOwinResponse Response { get; }
        IAuthenticationManager Authentication { get; }
        IDictionary<string, object> Environment { get; }
        T Get<T>(string key);
        IOwinContext Set<T>(string key, T value);
    }

    public interface IOwinRequest
    {
        string Method { get; }
        string Scheme { get; }
        PathString PathBase { get; }
        PathString Path { get; }
        QueryString QueryString { get; }
        IReadableStringCollection Query { get; }
        IHeaderDictionary Headers { get; }
        Stream Body { get; }
        Uri Uri { get; }
        IPrincipal User { get; set; }
        IOwinContext Context { get; }
    }

    public interface IOwinResponse
    {
        int StatusCode { get; set; }
        string ContentType { get; set; }
        IHeaderDictionary Headers { get; }
        Stream Body { get; set; }
        void Redirect(string location);
        void Write(string text);
        Task WriteAsync(string text);
        IOwinContext Context { get; }
    }

    public interface IReadableStringCollection : IEnumerable<KeyValuePair<string, string[]>>
    {
        string this[string key] { get; }
        string Get(string key);
        IList<string> GetValues(string key);
    }

    public interface IHeaderDictionary : IReadableStringCollection, IDictionary<string, string[]>
    {
        new string this[string key] { get; set; }
        void Append(string key, string value);
        void Set(string key, string value);
    }

    public abstract class OwinMiddleware
    {
        protected OwinMiddleware(OwinMiddleware next)
        {
            Next = next;
        }

        protected OwinMiddleware Next { get; set; }

        public abstract Task Invoke(IOwinContext context);
    }

    public struct PathString
    {
        public PathString(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public bool HasValue => !string.IsNullOrEmpty(Value);

        public override string ToString() => Value ?? string.Empty;
    }

    public struct QueryString
    {
        public QueryString(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public bool HasValue => !string.IsNullOrEmpty(Value);

        public override string ToString() => HasValue ? "?" + Value : string.Empty;
    }

    public class ReadableStringCollection : IReadableStringCollection
    {
        public ReadableStringCollection(IDictionary<string, string[]> store)
        {
            Store = store;
        }

        protected IDictionary<string, string[]> Store { get; }

        public string this[string key] => Get(key);

        public string Get(string key)
        {
            var values = GetValues(key);
            return values == null ? null : string.Join(",", values);
        }

        public IList<string> GetValues(string key)
        {
            return Store.TryGetValue(key, out var values) ? values : null;
        }

        public IEnumerator<KeyValuePair<string, string[]>> GetEnumerator() => Store.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>Parses a query string ("a=1&amp;b=2", with or without the leading '?').</summary>
        public static ReadableStringCollection FromQuery(string query)
        {
            var store = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in (query ?? string.Empty).TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var i = pair.IndexOf('=');
                var key = Uri.UnescapeDataString((i < 0 ? pair : pair.Substring(0, i)).Replace('+', ' '));
                var value = i < 0 ? string.Empty : Uri.UnescapeDataString(pair.Substring(i + 1).Replace('+', ' '));
                store[key] = store.TryGetValue(key, out var old) ? old.Concat(new[] { value }).ToArray() : new[] { value };
            }
            return new ReadableStringCollection(store);
        }
    }

    public class HeaderDictionary : Dictionary<string, string[]>, IHeaderDictionary
    {
        public HeaderDictionary(IDictionary<string, string[]> store)
            : base(store ?? new Dictionary<string, string[]>(), StringComparer.OrdinalIgnoreCase)
        {
        }

        public new string this[string key]
        {
            get => Get(key);
            set => Set(key, value);
        }

        public string Get(string key) => TryGetValue(key, out var values) ? string.Join(",", values) : null;

        public IList<string> GetValues(string key) => TryGetValue(key, out var values) ? values : null;

        public void Append(string key, string value) => base[key] = TryGetValue(key, out var old) ? old.Concat(new[] { value }).ToArray() : new[] { value };

        public void Set(string key, string value) => base[key] = new[] { value };
    }

    public class OwinContext : IOwinContext
    {
        public OwinContext()
            : this(new Dictionary<string, object>(StringComparer.Ordinal))
        {
        }

        public OwinContext(IDictionary<string, object> environment)
        {
            Environment = environment;
            Request = new OwinRequest(this);
            Response = new OwinResponse(this);
            Authentication = new AuthenticationManager(this);
        }

        public IDictionary<string, object> Environment { get; }
        public IOwinRequest Request { get; }
        public IOwinResponse Response { get; }
        public IAuthenticationManager Authentication { get; }

        public T Get<T>(string key) => Environment.TryGetValue(key, out var value) && value is T t ? t : default(T);

        public IOwinContext Set<T>(string key, T value)
        {
            Environment[key] = value;
            return this;
        }
    }

    public class OwinRequest : IOwinRequest
    {
        public OwinRequest(IOwinContext context)
        {
            Context = context;
        }

        public IOwinContext Context { get; }
        public string Method => Context.Get<string>("owin.RequestMethod");
        public string Scheme => Context.Get<string>("owin.RequestScheme");
        public PathString PathBase => new PathString(Context.Get<string>("owin.RequestPathBase"));
        public PathString Path => new PathString(Context.Get<string>("owin.RequestPath"));
        public QueryString QueryString => new QueryString(Context.Get<string>("owin.RequestQueryString"));
        public IReadableStringCollection Query => ReadableStringCollection.FromQuery(QueryString.Value);
        public IHeaderDictionary Headers => new HeaderDictionary(Context.Get<IDictionary<string, string[]>>("owin.RequestHeaders"));
        public Stream Body => Context.Get<Stream>("owin.RequestBody");

        public Uri Uri => new Uri(Scheme + "://" + Headers["Host"] + PathBase + Path + QueryString);

        public IPrincipal User
        {
            get => Context.Get<IPrincipal>("server.User");
            set => Context.Set("server.User", value);
        }
    }

    public class OwinResponse : IOwinResponse
    {
        public OwinResponse(IOwinContext context)
        {
            Context = context;
        }

        public IOwinContext Context { get; }

        public int StatusCode
        {
            get => Context.Environment.TryGetValue("owin.ResponseStatusCode", out var code) ? (int)code : 200;
            set => Context.Set("owin.ResponseStatusCode", value);
        }

        public IHeaderDictionary Headers
        {
            get
            {
                var headers = Context.Get<IDictionary<string, string[]>>("owin.ResponseHeaders");
                if (headers == null)
                {
                    headers = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
                    Context.Set("owin.ResponseHeaders", headers);
                }
                return new HeaderWriter(headers);
            }
        }

        public string ContentType
        {
            get => Headers["Content-Type"];
            set => Headers["Content-Type"] = value;
        }

        public Stream Body
        {
            get => Context.Get<Stream>("owin.ResponseBody");
            set => Context.Set("owin.ResponseBody", value);
        }

        public void Redirect(string location)
        {
            StatusCode = 302;
            Headers["Location"] = location;
        }

        public void Write(string text)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(text);
            Body.Write(bytes, 0, bytes.Length);
        }

        public Task WriteAsync(string text)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(text);
            return Body.WriteAsync(bytes, 0, bytes.Length);
        }

        // writes through to the environment's header dictionary
        private sealed class HeaderWriter : Dictionary<string, string[]>, IHeaderDictionary
        {
            private readonly IDictionary<string, string[]> _store;

            public HeaderWriter(IDictionary<string, string[]> store)
                : base(store, StringComparer.OrdinalIgnoreCase)
            {
                _store = store;
            }

            public new string this[string key]
            {
                get => Get(key);
                set => Set(key, value);
            }

            public string Get(string key) => _store.TryGetValue(key, out var values) ? string.Join(",", values) : null;

            public IList<string> GetValues(string key) => _store.TryGetValue(key, out var values) ? values : null;

            public void Append(string key, string value) => _store[key] = _store.TryGetValue(key, out var old) ? old.Concat(new[] { value }).ToArray() : new[] { value };

            public void Set(string key, string value) => _store[key] = new[] { value };
        }
    }
}

namespace Microsoft.Owin.Security
{
    public interface IAuthenticationManager
    {
        ClaimsPrincipal User { get; set; }
    }

    internal sealed class AuthenticationManager : IAuthenticationManager
    {
        private readonly IOwinContext _context;

        public AuthenticationManager(IOwinContext context)
        {
            _context = context;
        }

        public ClaimsPrincipal User
        {
            get
            {
                var user = _context.Request.User;
                return user as ClaimsPrincipal ?? (user == null ? null : new ClaimsPrincipal(user));
            }
            set => _context.Request.User = value;
        }
    }
}

namespace Microsoft.Owin.Infrastructure
{
    public static class WebUtilities
    {
        public static string AddQueryString(string uri, string name, string value)
        {
            var separator = uri.IndexOf('?') < 0 ? "?" : "&";
            return uri + separator + Uri.EscapeDataString(name) + "=" + Uri.EscapeDataString(value ?? string.Empty);
        }
    }
}
