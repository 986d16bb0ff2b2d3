/*
 * Holds the authority, authorize, token and resource endpoints a client needs to sign users in and
 * call the graph. GetMsEnvironment looks up one of the fixed MsGraphEnvironment presets and
 * derives the tenant's authority, authorize and token URIs from it with AppendPath. GetEnvironment
 * takes four explicit URIs instead. Both factories check their arguments before calling the
 * internal constructors. Every stored Uri is a new instance from Clone or AppendPath, and the
 * private setters keep an instance unchanged after construction.
 */
using System;

namespace Cyverex.Graph.Common.Environment
{
    /// <summary>
    /// Represents an graph environment that clients can send user to for authentication, consent and token acquisition.
    /// </summary>
    public sealed class GraphEnvironment
    {
        internal GraphEnvironment(MsGraphEnvironment msEnvironment, string tenant)
        {
            ResourceEndpoint = msEnvironment.ResourceEndpoint.Clone();
            // The authority is the preset authority plus the tenant segment. For example, preset
            // path "/" and tenant "t1" give "/t1", and the next two lines build
            // "/t1/oauth2/v2.0/authorize" and "/t1/oauth2/v2.0/token" on top of it.
            AuthorityEndpoint = msEnvironment.AuthorityEndpoint.AppendPath(tenant);
            AuthorizeEndpoint = AuthorityEndpoint.AppendPath("/oauth2/v2.0/authorize");
            TokenEndpoint = AuthorityEndpoint.AppendPath("/oauth2/v2.0/token");

            IsMsEnvironment = true;
        }

        internal GraphEnvironment(Uri authorityEndpoint, Uri authorizeEndpoint, Uri tokenEndpoint, Uri resourceEndpoint)
        {
            AuthorityEndpoint = authorityEndpoint.Clone();
            AuthorizeEndpoint = authorizeEndpoint.Clone();
            TokenEndpoint = tokenEndpoint.Clone();
            ResourceEndpoint = resourceEndpoint.Clone();
        }

        public static GraphEnvironment GetMsEnvironment(MsGraphEnvironmentType type, string tenant)
        {
            ExceptionHelper.CheckArgumentNotNull(tenant, "tenant");
            MsGraphEnvironment msEnvironment = MsGraphEnvironment.GetByType(type);
            return new GraphEnvironment(msEnvironment, tenant);
        }

        public static GraphEnvironment GetEnvironment(
            Uri authorityEndpoint, 
            Uri authorizeEndpoint, 
            Uri tokenEndpoint, 
            Uri resourceEndpoint)
        {
            ExceptionHelper.CheckArgumentNotNull(authorityEndpoint, "authorityEndpoint");
            ExceptionHelper.CheckArgumentNotNull(authorizeEndpoint, "authorizeEndpoint");
            ExceptionHelper.CheckArgumentNotNull(tokenEndpoint, "tokenEndpoint");
            ExceptionHelper.CheckArgumentNotNull(resourceEndpoint, "resourceEndpoint");

            return new GraphEnvironment(authorityEndpoint, authorizeEndpoint, tokenEndpoint, resourceEndpoint);
        }

        public bool IsMsEnvironment { get; private set; }

        public Uri AuthorityEndpoint { get; private set; }

        public Uri AuthorizeEndpoint { get; private set; }

        public Uri TokenEndpoint { get; private set; }

        public Uri ResourceEndpoint { get; private set; }

        public Uri VersionEndpoint(string version)
        {
            // A null version returns the resource endpoint itself; "v1.0" on a resource whose path
            // is "/" gives the path "/v1.0".
            return version == null ? ResourceEndpoint : ResourceEndpoint.AppendPath(version);
        }

        public override string ToString()
        {
            return ResourceEndpoint.ToString();
        }
    }
}
