/*
 * Decides whether a directory object or scope lies in a domain marked as excluded. The constructor
 * gathers the Domain names of managed domains flagged Exclude into a case-insensitive set.
 * IsExlcudedScope first runs a PowerShell expression to resolve a distinguished name, while
 * IsExlcudedObject takes one directly. Both reduce the name to its DC= suffix and look it up in
 * the set. The PowerShell instance is reused across calls, so commands and the error stream are
 * cleared before and after each evaluation.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Text;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Domains;

namespace Cyverex.PolicyManager.Groups {
	internal sealed class ExcludedDomains {
		private readonly PowerShell ps;
		private readonly HashSet<string> excludedDomains = new(StringComparer.OrdinalIgnoreCase);

		internal ExcludedDomains(PowerShell ps, ManagedDomainsRootNode? managedDomains) {
			this.ps = ps ?? throw new ArgumentNullException(nameof(ps));

			if (managedDomains?.Domains != null) {
				foreach (ManagedDomain item in managedDomains.Domains) {
					if (item.Exclude && !string.IsNullOrWhiteSpace(item.Domain) && !excludedDomains.Contains(item.Domain))
						excludedDomains.Add(item.Domain);
				}
			}
		}

		/// <summary>
		/// Only the first result is used. resolvedDn receives its text even when that text is not a
		/// DN. The method returns false when the expression throws, yields nothing, or yields a
		/// non-DN.
		/// </summary>
		internal bool IsExlcudedScope(string name, string variableExpr, ref string? resolvedDn, ref string? domain) {
			ResetPS();

			ps.AddScript(variableExpr);
			System.Collections.ObjectModel.Collection<PSObject>? resultCollection = null;
			try {
				resultCollection = ps.Invoke();
			} catch (Exception ex) {
				PolicyManagerWindowsService.GetLog().Trace(
					"Error evaluating expression for variable: '{0}' Expression: '{1}' Reason: {2}",
					name, variableExpr, ex);
			} finally {
				ps.Commands.Clear();
			}

			// Script errors are logged together as one message. They do not stop the result check
			// below.
			PSDataCollection<ErrorRecord> psErrors = ps.Streams.Error;
			if (psErrors != null && psErrors.Count > 0) {
				StringBuilder errMessage = new();
				foreach (ErrorRecord error in psErrors) {
					errMessage.AppendLine(error.ToString());
				}

				PolicyManagerWindowsService.GetLog().Error("Error evaluating expression for variable: '{0}' Expression: '{1}' Reason: {2}",
					name, variableExpr, errMessage);
			}

			ResetPS();

			if (resultCollection != null && resultCollection.Count > 0) {
				// we found the target group(s)
				string tDn = resultCollection[0].ToString();
				resolvedDn = tDn;

				if (!string.IsNullOrWhiteSpace(tDn) && QuickSearchUtils.IsDn(tDn)) {
					// let's check for an excluded domain
					return IsExcludedScope(tDn, ref domain);
				}
			}

			return false;
		}

		internal bool IsExlcudedObject(string dn, ref string? domain) {
			return QuickSearchUtils.IsDn(dn) && IsExcludedScope(dn, ref domain);
		}

		private void ResetPS() {
			ps.Commands.Clear();
			if (ps.Streams.Error != null) {
				ps.Streams.Error.Clear();
			}
		}

		/// <summary>
		/// domain becomes the DC= suffix: "CN=Sales,OU=Groups,DC=corp,DC=local" gives
		/// "DC=corp,DC=local". A scope that already starts with DC= is used whole. Without ",DC="
		/// the method returns false, leaving domain as the full scope.
		/// </summary>
		private bool IsExcludedScope(string scope, ref string? domain) {
			domain = scope;
			if (!scope.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)) {
				// didn't start with DC=
				int startOfDomainIdx = scope.IndexOf(",DC=", StringComparison.OrdinalIgnoreCase);
				if (startOfDomainIdx <= 0)
					return false; // no domain found

				domain = scope.Substring(startOfDomainIdx + 1);
			}

			return excludedDomains.Contains(domain);
		}
	}
}
