#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member 'type_or_member'


namespace Cyverex.ServiceManager.Service.Contracts.Settings
{
    /// <summary>
    /// Provides access to the standard HSTS response settings that the HTTPS Middleware dynamically adds to the response.
    /// </summary>
    public sealed class HstsSettings
    {
        /// <summary>
        /// Gets or sets whether to resend the HSTS header on every request.
        /// For more information, see: https://www.owasp.org/index.php/HTTP_Strict_Transport_Security
        /// </summary>
        public bool Enabled { get; set; }

		/// <summary>
		/// Gets or sets if the "preload" directive should be added.
		/// </summary>
		/// <remarks>
		/// <see href="https://hstspreload.org/">Preload</see> adds the
		/// <see href="https://developer.mozilla.org/en-US/docs/Web/HTTP/Headers/Strict-Transport-Security">preload directive</see>
		/// to the STS header. By default this is true.
		/// </remarks>
		public bool Preload { get; set; } = true;

		/// <summary>
		/// Gets or sets if the "includeSubDomain" directive should be added.
		/// </summary>
		/// <remarks>
		/// By default this is true.
		/// </remarks>
		public bool IncludeSubDomains { get; set; } = true;

        /// <summary>
        /// Gets or sets the excluded hosts
        /// Requests bearing these hosts will not receive the HSTS header
        /// </summary>

        public string[] ExcludedHosts { get; set; }
	}
}
#pragma warning restore CS1591 // Missing XML comment for publicly visible type or member 'type_or_member'
