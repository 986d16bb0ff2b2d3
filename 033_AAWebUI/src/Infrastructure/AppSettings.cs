/*
 * Reads fixed page and parameter names from the application config and fetches the policy web UI
 * settings and extension status through the communication manager. The settings and the Office 365
 * and Okta extension statuses sit in CachedVariable wrappers, each built with a five-minute span
 * and a loader method. Every loader logs a failure to trace and to the current request's log, then
 * returns null, so callers must treat null as "unavailable". GetAuthMethod combines the cached
 * settings and the Office 365 status to pick the sign-in method, falling back to AD forms.
 */
using System;
using System.Configuration;
using AAWebUI.Models;
using Cyverex.PolicyManager.Common;

namespace AAWebUI.Infrastructure
{
	internal static class AppSettings
	{
		internal static readonly string LoginLandingPage = ConfigurationManager.AppSettings["LoginLandingPage"];
		internal static readonly string FormsAuthPage = ConfigurationManager.AppSettings["FormsAuthPage"];
		internal static readonly string WindowsIntegratedAuthPage = ConfigurationManager.AppSettings["WindowsIntegratedAuthPage"];
		internal static readonly string ReturnUrlParameter = ConfigurationManager.AppSettings["ReturnUrlParameter"];
		/// <summary>
		/// Loads through GetWebSettings, so a failed fetch leaves null here.
		/// </summary>
		private static readonly CachedVariable<PolicyWebUiSettings> WebSettings = new CachedVariable<PolicyWebUiSettings>(() => GetWebSettings(), System.TimeSpan.FromMinutes(5.0));
		private static readonly CachedVariable<CustomNullable<bool>> MS365ExtEnabled = new CachedVariable<CustomNullable<bool>>(() => GetExtEnabled("Office365Ext"), System.TimeSpan.FromMinutes(5.0));
		private static readonly CachedVariable<CustomNullable<bool>> OktaExtEnabled = new CachedVariable<CustomNullable<bool>>(() => GetExtEnabled("OktaExt"), System.TimeSpan.FromMinutes(5.0));

		/// <summary>
		/// Throws away the default logon domain that GetAuthMethod also reports.
		/// </summary>
		internal static bool UseIntegratedAuthentication
		{
			get
			{
				return GetAuthMethod(out _) == AuthMethod.WindowsIntegrated;
			}
		}

		/// <summary>
		/// Both the settings and the Office 365 status must be present before the configured method
		/// is used. A configured O365 method also needs the extension to report true. With O365
		/// configured and the status false, or with WindowsIntegrated configured and the status
		/// null, the result is AdForms.
		/// </summary>
		internal static AuthMethod GetAuthMethod(out string defaultLogonDomain)
		{
			// Callers get an empty domain, not null, when the settings could not be loaded.
			defaultLogonDomain = string.Empty;
			var webSettings = WebSettings.Value;
			var office365Ext = MS365ExtEnabled.Value;
			if (webSettings != null)
			{
				defaultLogonDomain = webSettings.DefaultLogonDomain;
				if (office365Ext != null)
				{
					if ((webSettings.AuthMethod != AuthMethod.O365 || office365Ext.Value.Value)) return webSettings.AuthMethod;
				}
			}
			return AuthMethod.AdForms;
		}

		internal static bool AllowOffice365ExternalAuth()
		{
			var webSettings = WebSettings.Value;
			return webSettings != null && webSettings.AllowOffice365External;
		}

		internal static TenantInfo GetMs365TenantInfo()
		{
			try
			{
				// A failure is logged and gives null, so callers must handle a missing tenant.
				var manager = CommunicationMgr.GetCommunicationManager(true);
				var tenantInfo = manager.GetTenantInfo();
				return tenantInfo;
			}
			catch (System.Exception exc)
			{
				System.Diagnostics.Trace.TraceWarning("[{0}] failed: {1}", nameof(GetMs365TenantInfo), exc);
				// Written only while a request is in progress; background calls skip this log.
				System.Web.HttpContext.Current?.Response?.AppendToLog($"[CyverexError] {nameof(GetMs365TenantInfo)}: {exc}");
			}

			return null;
		}

		internal static string GetUnsupportedUrl()
		{
			var webSettings = WebSettings.Value;
			return webSettings?.UnsupportedUrl;
		}

		/// <summary>
		/// Calls the manager every time; the cached field above uses this as its loader.
		/// </summary>
		internal static PolicyWebUiSettings GetWebSettings()
		{
			try
			{
				var manager = CommunicationMgr.GetCommunicationManager(true);
				var webUiSettings = manager.GetWebSettings();
				return webUiSettings;
			}
			catch (System.Exception exc)
			{
				System.Diagnostics.Trace.TraceWarning("[{0}] failed: {1}", nameof(GetWebSettings), exc);
				System.Web.HttpContext.Current?.Response?.AppendToLog($"[CyverexError] {nameof(GetWebSettings)}: {exc}");
			}

			return null;
		}

		/// <summary>
		/// Goes through the cache, unlike GetWebSettings, which calls the manager directly.
		/// </summary>
		internal static PolicyWebUiSettings GetWebSettingsCached()
		{
			return WebSettings?.Value;
		}

		/// <summary>
		/// False when the status could not be fetched, when it holds no value, or when it is false.
		/// </summary>
		internal static bool GetOktaExtensionEnabled()
		{
			var value = OktaExtEnabled.Value;
			return value != null && value.HasValue && value.Value.Value;
		}

		internal static OktaSettings GetOktaSettings()
		{
			try
			{
                var manager = CommunicationMgr.GetCommunicationManager(true);
                var oktaInfo = manager.GetOktaSettings();
                return oktaInfo;
			}
			catch (System.Exception exc)
			{
				System.Diagnostics.Trace.TraceWarning("[{0}] failed: {1}", nameof(GetOktaSettings), exc);
				System.Web.HttpContext.Current?.Response?.AppendToLog($"[CyverexError] {nameof(GetOktaSettings)}: {exc}");
			}

			return null;
		}

		private static CustomNullable<bool> GetExtEnabled(string extId)
		{
			try
			{
				var manager = CommunicationMgr.GetCommunicationManager(true);
				var result = manager.GetExtStatus(extId);
				return result;
			}
			catch (System.Exception exc)
			{
				System.Diagnostics.Trace.TraceWarning("[{0}]['{1}'] failed: {2}", nameof(GetExtEnabled), extId, exc);
				System.Web.HttpContext.Current?.Response?.AppendToLog($"[CyverexError] {nameof(GetExtEnabled)}['{extId}']: {exc}");
			}

			return null;
		}
	}

	/// <summary>
	/// A reference wrapper around Nullable&lt;T&gt;. A null wrapper means the status could not be
	/// fetched, which is kept apart from a wrapper holding an empty value.
	/// </summary>
	internal class CustomNullable<T> where T:struct
	{
		public static implicit operator T(CustomNullable<T> v)
		{
			// Both a null wrapper and an empty inner value end in InvalidOperationException.
			if (v == null)
				throw new InvalidOperationException("Nullable object must have a value.");

			return v.Value.Value;
		}

		public static implicit operator CustomNullable<T>(T value)
		{
			return new CustomNullable<T> { Value = value };
		}

		public Nullable<T> Value { get; set; }

		public bool HasValue => Value.HasValue;
	}
}
