/*
 * Maps a cloud identity or an anchor attribute value to an on-premises Active Directory account
 * and returns its SID, group SIDs and related values, either as claims wrapped in a WinIdentity or
 * as an OnPremAuthInfo. The DN-based paths pick one managed domain from the DC= part of the DN and
 * choose credentials from the domain, then the forest, then the default. They then run
 * Get-ADObject in a fresh PowerShell runspace, falling back to a SID filter when the DN lookup
 * throws. The anchor path instead runs an LDAP DirectorySearcher against every managed domain in
 * parallel, and the first domain to find a match stores its claims and cancels the others. Group
 * SIDs come from tokenGroups and tokenGroupsNoGCAcceptable, merged into one case-insensitive set.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Domains;
using Cyverex.PolicyManager.Common.Security;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.Utils;

namespace Cyverex.PolicyManager.Security
{
	internal sealed class OnPremIdentityProvider
	{
		/// <summary>
		/// Group SIDs that ReadTokenGroups drops; a token group string is skipped when it equals an
		/// entry here exactly.
		/// </summary>
		private static readonly string[] SidsToExclude;

		/// <summary>
		/// Configured domains and forests; may be null, in which case domain selection fails and
		/// the anchor lookup returns null.
		/// </summary>
		private readonly ManagedDomainsRootNode managedDomains;

		/// <summary>
		/// Last-resort credential from GetCredential; may be null, in which case Get-ADObject gets
		/// no Credential parameter and DirectoryEntry keeps its default binding.
		/// </summary>
		private readonly PSCredential defaultAdCredential;


		static OnPremIdentityProvider()
		{
			SidsToExclude = new[]
			{
				"S-1-5-32-544" // "BUILTIN\\Administrators",
			};
			Array.Sort(SidsToExclude, StringComparer.OrdinalIgnoreCase);
		}

		internal OnPremIdentityProvider(ManagedDomainsRootNode managedDomains, PSCredential defaultAdCredential)
		{
			this.managedDomains = managedDomains;
			this.defaultAdCredential = defaultAdCredential;
		}

		/// <summary>
		/// Resolves a onPrem Identity (by its AD attributes object id and SID) and returns some claims.
		/// </summary>
		/// <param name="ms365Identity">Description of Identity.</param>
		/// <returns>Claims.</returns>
		internal async Task<WinIdentity> ResolveIdentityAsync(Ms365Identity ms365Identity)
		{
			// Each early exit below returns null rather than throwing: null input, an unsynced
			// account, a blank DN, no managed domain matching the DN, or an excluded domain.
			if (ms365Identity is null)
			{
				PolicyManagerWindowsService.GetLog().Trace($"{nameof(ResolveIdentityAsync)}: {nameof(ms365Identity)} empty.");

				return null;
			}

			PolicyManagerWindowsService.GetLog().Trace($"{nameof(ResolveIdentityAsync)}: ID: '{ms365Identity.ObjectId}' UPN: '{ms365Identity.UserPrincipalName}' OnPremDn: '{ms365Identity.OnPremDn}' OnPremSid: '{ms365Identity.OnPremSid}' OnPremImmId: '{ms365Identity.OnPremImmId}' OnPremUpn: '{ms365Identity.OnPremUpn}' OnPremSynced: {ms365Identity.OnPremSynced}");

			if (!ms365Identity.OnPremSynced)
			{
				PolicyManagerWindowsService.GetLog().Trace($"{nameof(ResolveIdentityAsync)}: Account is not synced to onPrem AD.");

				// Account is not synced to OnPrem.
				return null;
			}

			string dn = ms365Identity.OnPremDn;

			if (string.IsNullOrWhiteSpace(dn))
			{
				// Unable to resolve user id.
				PolicyManagerWindowsService.GetLog().Trace($"{nameof(ResolveIdentityAsync)}: Unable to resolve identity DN.");

				return null;
			}

			// Select domain to query.
			if (!TrySelectDomainToSearchIn(dn, out ManagedDomain domain) ||
				domain is null)
			{
				PolicyManagerWindowsService.GetLog().Trace($"{nameof(ResolveIdentityAsync)}: Unable to select domain to search in. DN: {dn}");

				// Unable to find a domain matching the dn.
				return null;
			}

			if (domain.Exclude)
			{
				PolicyManagerWindowsService.GetLog().Trace($"{nameof(ResolveIdentityAsync)}: Selected domain is excluded for management. DN: '{dn}' Domain: '{domain.Domain}'");

				return null;
			}

			// Get attributes.
			IEnumerable<Claim> claims = await GetIdentityClaimsAsync(dn, ms365Identity.OnPremSid, domain);

			// Null means no AD object was found; lookup errors that FindOnPremObjectAsync rethrows
			// reach the caller as exceptions instead.
			if (claims is null)
			{
				return null;
			}

			return new WinIdentity(claims);
		}


		/// <summary>
		/// Resolves a onPrem Identity (by its attribute and value) and returns some claims.
		/// </summary>
		/// <param name="winAnchor">ms-DS-ConsistencyGuid || objectGuid.</param>
		/// <param name="anchorValue">Derived from the anchorAttribute value.</param>
		/// <returns>Claims.</returns>
		internal async Task<WinIdentity> ResolveIdentityAsync(string winAnchor, string anchorValue)
		{
			// Parameters
			PolicyManagerWindowsService.GetLog().Trace($"{nameof(ResolveIdentityAsync)}: winAnchor: '{winAnchor}' anchorValue: '{anchorValue}'.");
			// Both values must be non-blank; an empty anchor or value returns null before any
			// domain is contacted.
			if (string.IsNullOrWhiteSpace(winAnchor))
			{
				// Unable to resolve identity anchor.
				PolicyManagerWindowsService.GetLog().Trace($"{nameof(ResolveIdentityAsync)}: winAnchor empty.");

				return null;
			}

			if (string.IsNullOrWhiteSpace(anchorValue))
			{
				// Unable to resolve anchor value.
				PolicyManagerWindowsService.GetLog().Trace($"{nameof(ResolveIdentityAsync)}: anchorValue empty.");

				return null;
			}

			// winAnchor goes into the LDAP filter without escaping, so it is limited to
			// attribute-name characters; for example 'ms-DS-ConsistencyGuid' passes, while
			// 'cn=*)(x' is rejected at '='.
			if (!IsLdapAttributeName(winAnchor))
			{
				PolicyManagerWindowsService.GetLog().Trace($"{nameof(ResolveIdentityAsync)}: winAnchor is not a valid attribute name.");

				return null;
			}


			// Find domain
			if (managedDomains is null)
			{
				PolicyManagerWindowsService.GetLog().Trace($"{nameof(ResolveIdentityAsync)}: {nameof(managedDomains)} empty.");

				return null;
			}

			var domainData = new FindInDomainData
			{
				cts = new CancellationTokenSource()
			};
			var tasks = new List<Task>();
			foreach (ManagedDomain managedDomain in managedDomains.Domains)
			{
				// Each domain is searched on its own thread-pool task; all share one
				// FindInDomainData, so the first domain to find a match cancels the token, and
				// tasks that have not yet reached FindAll skip it.
				var task = Task.Run(() => FindUserInDomainAsync(managedDomain, winAnchor, anchorValue, domainData));
				tasks.Add(task);
			}

			// WhenAll does not throw for per-domain failures because FindUserInDomainAsync logs
			// and swallows its own exceptions; the tasks are not bound to the token, so
			// cancellation does not surface here either.
			await Task.WhenAll(tasks);
			// foundObjects is a ConcurrentBag, so if two domains both add a match before seeing
			// the cancellation, which one FirstOrDefault returns is not fixed; with no match
			// anywhere the bag is empty and null is returned.
			IEnumerable<Claim> claims = domainData.foundObjects.FirstOrDefault();
			if (claims is null)
			{
				return null;
			}

			return new WinIdentity(claims);
		}

		/// <summary>
		/// Resolves a onPrem Identity (by its AD attributes object id and SID) and returns its SID and groups.
		/// </summary>
		/// <param name="onPremAttrs">Attributes.</param>
		/// <returns>SID and groups.</returns>
		internal async Task<OnPremAuthInfo> ResolveOnPremIdentityAsync(O365ObjectOnPremAttributes onPremAttrs)
		{
			if (onPremAttrs is null)
			{
				PolicyManagerWindowsService.GetLog().Trace($"{nameof(ResolveOnPremIdentityAsync)}: {nameof(onPremAttrs)} empty.");

				return null;
			}

			PolicyManagerWindowsService.GetLog().Trace($"{nameof(ResolveOnPremIdentityAsync)}: ID: '{onPremAttrs.Id}' UPN: '{onPremAttrs.Upn}' OnPremDn: '{onPremAttrs.OnPremDn}' OnPremSid: '{onPremAttrs.OnPremSid}' OnPremImmId: '{onPremAttrs.OnPremImmId}' OnPremUpn: '{onPremAttrs.OnPremUpn}' OnPremSynced: {onPremAttrs.OnPremSynced}");

			if (!onPremAttrs.OnPremSynced)
			{
				PolicyManagerWindowsService.GetLog().Trace($"{nameof(ResolveOnPremIdentityAsync)}: Account is not synced to onPrem AD.");

				// Account is not synced to OnPrem.
				return null;
			}

			string dn = GetIdentityDn(onPremAttrs);

			if (string.IsNullOrWhiteSpace(dn))
			{
				// Unable to resolve user id.
				PolicyManagerWindowsService.GetLog().Trace($"{nameof(ResolveOnPremIdentityAsync)}: Unable to resolve identity DN.");

				return null;
			}


			// Select domain to query.
			if (!TrySelectDomainToSearchIn(dn, out ManagedDomain domain) ||
				domain is null)
			{
				PolicyManagerWindowsService.GetLog().Trace($"{nameof(ResolveOnPremIdentityAsync)}: Unable to select domain to search in. DN: {dn}");

				// Unable to find a domain matching the dn.
				return null;
			}

			if (domain.Exclude)
			{
				PolicyManagerWindowsService.GetLog().Trace($"{nameof(ResolveOnPremIdentityAsync)}: Selected domain is excluded for management. DN: '{dn}' Domain: '{domain.Domain}'");

				return null;
			}


			// The result is returned even when no AD object is found, in which case this code
			// leaves Sid and Groups unset; only the early exits above yield null.
			var result = new OnPremAuthInfo();
			await FillOnPremAttributesAsync(dn, onPremAttrs.OnPremSid, domain, result);
			return result;
		}

		/// <summary>
		/// Returns OnPremDn only when it holds non-whitespace text, so a blank DN becomes null for
		/// the caller's check.
		/// </summary>
		private string GetIdentityDn(O365ObjectOnPremAttributes onPremAttrs)
		{
			if (!string.IsNullOrWhiteSpace(onPremAttrs.OnPremDn))
			{
				return onPremAttrs.OnPremDn;
			}

			return null;
		}

		/// <summary>
		/// Compares the DN's domain part with ManagedDomain.Domain ignoring case, so Domain must
		/// hold the DC= form, and the first matching entry wins; for
		/// 'CN=Ann,OU=Staff,DC=corp,DC=local' a domain whose Domain is 'dc=corp,dc=local' is
		/// selected.
		/// </summary>
		private bool TrySelectDomainToSearchIn(string dn, out ManagedDomain domain)
		{
			domain = null;

			if (!string.IsNullOrWhiteSpace(dn))
			{
				string domainDn = ExtractDomainDnFromDn(dn);
				domain = managedDomains?.Domains?.FirstOrDefault(a => string.Equals(domainDn, a.Domain, StringComparison.OrdinalIgnoreCase));
			}

			if (domain is not null)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Returns the whole DN when it already starts with 'DC=', the suffix from the first ',DC='
		/// component otherwise, and null when the DN has no DC component.
		/// </summary>
		private static string ExtractDomainDnFromDn(string dn)
		{
			if (string.IsNullOrWhiteSpace(dn))
			{
				return null;
			}

			if (dn.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
			{
				return dn;
			}

			// For 'CN=Ann,OU=Staff,DC=corp,DC=local', i points at ',DC=corp' and Substring(i + 1)
			// yields 'DC=corp,DC=local'.
			int i = dn.IndexOf(",DC=", StringComparison.OrdinalIgnoreCase);
			if (i >= 0)
			{
				return dn.Substring(i + 1);
			}

			return null;
		}

		/// <summary>
		/// Picks the most specific credential that has both a non-blank user name and a non-empty
		/// password: the domain's own, then the forest whose name equals domain.Forest ignoring
		/// case, then defaultAdCredential. A credential with only one of the two set is passed
		/// over.
		/// </summary>
		private PSCredential GetCredential(ManagedDomain domain)
		{
			// Domain credentials.
			if (!string.IsNullOrWhiteSpace(domain?.Credentials?.UserName) &&
				domain?.Credentials?.Password?.Length > 0)
			{
				return domain.Credentials;
			}

			// Forest credentials.
			ManagedForest managedForest = managedDomains?.Forests?.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Forest, domain.Forest));
			if (!string.IsNullOrWhiteSpace(managedForest?.Credentials?.UserName) &&
				managedForest?.Credentials?.Password?.Length > 0)
			{
				return managedForest?.Credentials;
			}


			// Global credentials.
			return defaultAdCredential;
		}

		/// <summary>
		/// Each call opens and disposes its own runspace, so no PowerShell state is shared between
		/// lookups or threads.
		/// </summary>
		private async Task<PSObject> FindOnPremObjectAsync(string dn, string sid, ManagedDomain domain)
		{
			// Create PS Runspace
			Runspace runspace = RunspaceFactory.CreateRunspace();
			runspace.Open();
			System.Management.Automation.PowerShell ps = PowerShell.Create();
			ps.Runspace = runspace;
			ps.Commands.Clear();
			ps.Streams.Error?.Clear();

			// Add module
			ps.AddScript("Import-Module ActiveDirectory");
			// A failed module import is only logged; the lookup below is still attempted on the
			// same runspace.
			try
			{
				await PsInvokeAsync(ps);
			}
			catch (Exception ex)
			{
				PolicyManagerWindowsService.GetLog().Trace(ex, $"{nameof(FindOnPremObjectAsync)} Import-Module ActiveDirectory error.");
			}


			// Create command
			PSCredential creds = GetCredential(domain);
			try
			{
				Exception firstError = null;
				PSDataCollection<PSObject> psResult = null;
				try
				{
					psResult = await GetAdObjectByDn(ps, dn, domain, creds);
				}
				catch (Exception ex)
				{
					firstError = ex;
					PolicyManagerWindowsService.GetLog().Trace(ex, $"{nameof(FindOnPremObjectAsync)} DC: '{domain.Dc}' Dn: '{dn}'");
				}

				// The SID lookup runs only when the DN lookup threw, which includes any error
				// record turned into an exception by PsInvokeAsync. If the DN lookup threw and sid
				// is blank, psResult stays null and null is returned. A DN lookup that succeeds
				// with no objects does not trigger the fallback.
				if (firstError is not null &&
					!string.IsNullOrWhiteSpace(sid))
				{
					try
					{
						psResult = await GetAdObjectBySid(ps, sid, domain, creds);
					}
					catch (Exception ex)
					{
						PolicyManagerWindowsService.GetLog().Trace(ex, $"{nameof(FindOnPremObjectAsync)} DC: '{domain.Dc}' Sid: '{sid}'");
						throw;
					}
				}

				// Only the first returned object is used; the loop returns on its first iteration.
				if (psResult?.Count > 0)
				{
					foreach (PSObject obj in psResult)
					{
						return obj;
					}
				}
			}
			catch (Exception ex)
			{
				PolicyManagerWindowsService.GetLog().Trace(ex, $"{nameof(FindOnPremObjectAsync)} DC: '{domain.Dc}' Dn: '{dn}'");
				// Rethrows after logging, so a failed SID fallback reaches the resolving methods;
				// the finally block still runs first.
				throw;
			}
			finally
			{
				// Disposal errors are swallowed so they cannot replace the lookup's result or
				// exception; the runspace is closed before it is disposed.
				if (ps is not null)
				{
					try
					{
						ps.Dispose();
					}
					catch
					{
					}
				}

				if (runspace is not null)
				{
					try
					{
						runspace.Close();
					}
					catch
					{
					}

					runspace.Dispose();
				}
			}

			return null;
		}

		/// <summary>
		/// Writes into the caller's OnPremAuthInfo; when no object is found, result is left
		/// untouched.
		/// </summary>
		private async Task FillOnPremAttributesAsync(string dn, string sid, ManagedDomain domain, OnPremAuthInfo result)
		{
			PSObject obj = await FindOnPremObjectAsync(dn, sid, domain);

			if (obj is not null)
			{
				// Extract objectSid, tokenGroups
				PSPropertyInfo objectSidProp = obj.Properties["objectSid"];
				// objectSid may arrive as a SecurityIdentifier or as raw bytes; both become the
				// S-1-... string form, and any other type leaves Sid unset.
				if (objectSidProp?.Value is not null)
				{
					if (objectSidProp.Value is SecurityIdentifier)
					{
						result.Sid = objectSidProp.Value.ToString();
					}


					if (objectSidProp.Value is byte[])
					{
						var sidObj = new SecurityIdentifier(objectSidProp.Value as byte[], 0);
						result.Sid = sidObj?.ToString();
					}
				}

				// Both token group attributes merge into one case-insensitive set, so a SID
				// present in both appears once in Groups.
				var resultObjectSids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				ReadTokenGroups(obj.Properties["tokenGroups"], resultObjectSids);
				ReadTokenGroups(obj.Properties["tokenGroupsNoGCAcceptable"], resultObjectSids);
				result.Groups = resultObjectSids.ToList();
			}
		}

		/// <summary>
		/// Builds one sid claim, one memberOf claim per distinct group SID, and id, dn and upn
		/// claims; returns null only when no object is found.
		/// </summary>
		private async Task<IEnumerable<Claim>> GetIdentityClaimsAsync(string dn, string sid, ManagedDomain domain)
		{
			PSObject po = await FindOnPremObjectAsync(dn, sid, domain);

			if (po is not null)
			{
				var claims = new List<Claim>();

				// Extract objectSid
				PSPropertyInfo objectSidProp = po.Properties["objectSid"];
				if (objectSidProp?.Value is not null)
				{
					if (objectSidProp.Value is SecurityIdentifier)
					{
						claims.Add(CreateWinStringClaim("urn:win:sid", objectSidProp.Value.ToString()));
					}


					if (objectSidProp.Value is byte[])
					{
						var sidObj = new SecurityIdentifier(objectSidProp.Value as byte[], 0);
						claims.Add(CreateWinStringClaim("urn:win:sid", sidObj?.ToString()));
					}
				}


				// Extract tokenGroups
				var resultObjectSids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				ReadTokenGroups(po.Properties["tokenGroups"], resultObjectSids);
				ReadTokenGroups(po.Properties["tokenGroupsNoGCAcceptable"], resultObjectSids);
				foreach (string group in resultObjectSids)
				{
					claims.Add(CreateWinStringClaim("urn:win:memberOf", group));
				}


				// Add objectGuid
				string id = po.Properties["objectGuid"]?.Value?.ToString();
				if (!string.IsNullOrWhiteSpace(id))
				{
					claims.Add(CreateWinStringClaim("urn:win:id", id));
				}


				// Add dn
				claims.Add(CreateWinStringClaim("urn:win:dn", dn));


				// Add upn
				string upn = po.Properties["userPrincipalName"]?.Value?.ToString();
				if (!string.IsNullOrWhiteSpace(upn))
				{
					claims.Add(CreateWinStringClaim("urn:win:upn", upn));
				}

				return claims;
			}

			return null;
		}

		/// <summary>
		/// Follows the runspace pattern of FindOnPremObjectAsync, but does a DN lookup only, with
		/// no SID fallback; returns the merged group SIDs of the first object, or null when nothing
		/// is returned.
		/// </summary>
		private async Task<List<string>> GetMemberOfAsync(string dn, ManagedDomain domain)
		{
			// Create PS Runspace
			Runspace runspace = RunspaceFactory.CreateRunspace();
			runspace.Open();
			System.Management.Automation.PowerShell ps = PowerShell.Create();
			ps.Runspace = runspace;
			ps.Commands.Clear();
			ps.Streams.Error?.Clear();

			// Add module
			ps.AddScript("Import-Module ActiveDirectory");
			try
			{
				await PsInvokeAsync(ps);
			}
			catch (Exception ex)
			{
				PolicyManagerWindowsService.GetLog().Trace(ex, $"{nameof(GetMemberOfAsync)} Import-Module ActiveDirectory error.");
			}


			// Create command
			ps.Commands.Clear();
			ps.Streams.Error?.Clear();
			ps.AddCommand("Get-ADObject")
			  .AddParameter("Identity", dn)
			  .AddParameter("Properties", new[]
			  {
				  "objectSid", "tokenGroups", "tokenGroupsNoGCAcceptable"
			  });
			if (!string.IsNullOrWhiteSpace(domain.Dc))
			{
				ps.AddParameter("Server", domain.Dc);
			}

			PSCredential creds = GetCredential(domain);
			if (creds is not null)
			{
				ps.AddParameter("Credential", creds);
			}

			try
			{
				PSDataCollection<PSObject> psResult = await PsInvokeAsync(ps);
				if (psResult?.Count > 0)
				{
					// Extract tokenGroups
					var resultObjectSids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
					foreach (PSObject obj in psResult)
					{
						ReadTokenGroups(obj.Properties["tokenGroups"], resultObjectSids);
						ReadTokenGroups(obj.Properties["tokenGroupsNoGCAcceptable"], resultObjectSids);
						return resultObjectSids.ToList();
					}
				}
			}
			catch (Exception ex)
			{
				PolicyManagerWindowsService.GetLog().Trace(ex, $"{nameof(GetMemberOfAsync)} DC: '{domain.Dc}' Dn: '{dn}'");
				throw;
			}
			finally
			{
				if (ps is not null)
				{
					try
					{
						ps.Dispose();
					}
					catch
					{
					}
				}

				if (runspace is not null)
				{
					try
					{
						runspace.Close();
					}
					catch
					{
					}

					runspace.Dispose();
				}
			}

			return null;
		}

		/// <summary>
		/// Reuses the caller's PowerShell instance: clearing Commands drops the previous script,
		/// while the runspace keeps the module imported earlier.
		/// </summary>
		private static async Task<PSDataCollection<PSObject>> GetAdObjectByDn(PowerShell ps, string dn, ManagedDomain domain, PSCredential creds)
		{
			// Create command.
			ps.Commands.Clear();
			ps.Streams.Error?.Clear();
			ps.AddCommand("Get-ADObject")
			  .AddParameter("Identity", dn)
			  .AddParameter("Properties", new[]
			  {
				  "objectSid", "tokenGroups", "tokenGroupsNoGCAcceptable", "userPrincipalName"
			  });
			// Server is passed only when a DC is configured; otherwise the cmdlet chooses a server
			// itself.
			if (!string.IsNullOrWhiteSpace(domain.Dc))
			{
				ps.AddParameter("Server", domain.Dc);
			}

			if (creds is not null)
			{
				ps.AddParameter("Credential", creds);
			}


			// Invoke
			return await PsInvokeAsync(ps);
		}

		/// <summary>
		/// Looks the object up through an escaped objectSid LDAP filter, with the same property
		/// list, server and credential handling as GetAdObjectByDn.
		/// </summary>
		private static async Task<PSDataCollection<PSObject>> GetAdObjectBySid(PowerShell ps, string sid, ManagedDomain domain, PSCredential creds)
		{
			// Create command.
			ps.Commands.Clear();
			ps.Streams.Error?.Clear();
			ps.AddCommand("Get-ADObject")
			  .AddParameter("LDAPFilter", $"(&(objectSid={EscapeLdapFilterValue(sid)}))")
			  .AddParameter("Properties", new[]
			  {
				  "objectSid", "tokenGroups", "tokenGroupsNoGCAcceptable", "userPrincipalName"
			  });
			if (!string.IsNullOrWhiteSpace(domain.Dc))
			{
				ps.AddParameter("Server", domain.Dc);
			}

			if (creds is not null)
			{
				ps.AddParameter("Credential", creds);
			}


			// Invoke
			return await PsInvokeAsync(ps);
		}

		/// <summary>
		/// Replaces the filter metacharacters with backslash-hex escapes; for example 'a*(b)'
		/// becomes 'a\2a\28b\29'. Null and empty strings are returned unchanged.
		/// </summary>
		private static string EscapeLdapFilterValue(string value)
		{
			if (string.IsNullOrEmpty(value))
			{
				return value;
			}

			var escaped = new System.Text.StringBuilder();
			foreach (char c in value)
			{
				switch (c)
				{
					case '\\': escaped.Append("\\5c"); break;
					case '*': escaped.Append("\\2a"); break;
					case '(': escaped.Append("\\28"); break;
					case ')': escaped.Append("\\29"); break;
					case '\0': escaped.Append("\\00"); break;
					default: escaped.Append(c); break;
				}
			}

			return escaped.ToString();
		}

		/// <summary>
		/// Accepts only ASCII letters and digits plus '-', '.' and ';'. name must not be null, and
		/// an empty string passes, so callers check for blank input first.
		/// </summary>
		private static bool IsLdapAttributeName(string name)
		{
			return name.All(c => (c < 128 && char.IsLetterOrDigit(c)) || c == '-' || c == '.' || c == ';');
		}

		/// <summary>
		/// Works like EscapeLdapFilterValue but leaves a backslash followed by two hex digits
		/// alone, so '\0a\ff' passes through unchanged while 'a\b' becomes 'a\5cb'; value must not
		/// be null.
		/// </summary>
		private static string EscapeLdapAssertionValue(string value)
		{
			var escaped = new System.Text.StringBuilder();
			for (int i = 0; i < value.Length; i++)
			{
				char c = value[i];
				switch (c)
				{
					case '\\':
						// Keep existing hex escapes (e.g. binary values given as \xx sequences).
						if (i + 2 < value.Length && Uri.IsHexDigit(value[i + 1]) && Uri.IsHexDigit(value[i + 2]))
						{
							escaped.Append(c);
						}
						else
						{
							escaped.Append("\\5c");
						}

						break;
					case '*': escaped.Append("\\2a"); break;
					case '(': escaped.Append("\\28"); break;
					case ')': escaped.Append("\\29"); break;
					case '\0': escaped.Append("\\00"); break;
					default: escaped.Append(c); break;
				}
			}

			return escaped.ToString();
		}

		/// <summary>
		/// Adds each element's string form to result, skipping blank strings, strings already
		/// present and entries in SidsToExclude; a null property or a non-enumerable value adds
		/// nothing.
		/// </summary>
		private static void ReadTokenGroups(PSPropertyInfo p, HashSet<string> result)
		{
			if (p?.Value is null)
			{
				return;
			}

			if (p.Value is IEnumerable)
			{
				foreach (object tokenGroup in (IEnumerable)p.Value)
				{
					string group = tokenGroup?.ToString();
					if (!string.IsNullOrWhiteSpace(group) &&
						!result.Contains(group) &&
						Array.IndexOf(SidsToExclude, group) < 0)
					{
						result.Add(group);
					}
				}
			}
		}

		/// <summary>
		/// Searches a domain for a user matching the anchor and stores its claims.
		/// </summary>
		private void FindUserInDomainAsync(ManagedDomain domain, string anchor, string value, FindInDomainData domainData)
		{
			// The token is read once here, and cancellation is checked only before FindAll, so a
			// search that has already started runs to completion.
			CancellationToken ct = domainData.cts.Token;

			DirectoryEntry de = null;
			DirectorySearcher ds = null;
			PSCredential cred = GetCredential(domain);
			try
			{
				// The bind path joins the configured DC and the domain DN.
				de = new DirectoryEntry($"LDAP://{domain.Dc}/{domain.Domain}");
				// Explicit credentials are set only when a user name exists; otherwise the entry
				// binds with its default security context.
				if (!string.IsNullOrWhiteSpace(cred?.UserName))
				{
					de.Username = cred.UserName;
					de.Password = cred.Password.ToInsecureStr();
				}

				// The filter limits matches to person user objects whose anchor attribute equals
				// the escaped value; anchor itself goes in unescaped, relying on the
				// IsLdapAttributeName check in ResolveIdentityAsync. PageSize requests results in
				// pages of 10.
				ds = new DirectorySearcher(de)
				{
					Filter = $"(&(&(objectClass=user)(objectCategory=person))({anchor}={EscapeLdapAssertionValue(value)}))",
					SearchScope = SearchScope.Subtree,
					PageSize = 10
				};
				ds.PropertiesToLoad.AddRange(new[]
				{
					"objectGuid", "objectSid", "displayName", "distinguishedName", "userPrincipalName", "tokenGroups", "tokenGroupsNoGCAcceptable"
				});

				SearchResultCollection src = null;
				try
				{
					if (!ct.IsCancellationRequested)
					{
						src = ds.FindAll();
						// Results lacking objectGUID or objectSid yield null from
						// SearchResultToClaims and are skipped; the first usable one is stored and
						// cancels the other domains.
						foreach (object a in src)
						{
							SearchResult searchResult = (SearchResult)a;
							IEnumerable<Claim> values = SearchResultToClaims(searchResult);
							if (values != null)
							{
								domainData.foundObjects.Add(values);
								domainData.cts.Cancel();
								break;
							}
						}
					}
				}
				finally
				{
					if (src is not null)
					{
						src.Dispose();
						src = null;
					}
				}
			}
			catch (Exception ex)
			{
				// Bind and search failures are logged and not rethrown, so one failing domain does
				// not fail Task.WhenAll.
				PolicyManagerWindowsService.GetLog().Trace(ex, $"{nameof(FindUserInDomainAsync)} DC: '{domain.Dc}' Anchor: '{anchor}' Value: '{value}'");
			}
			finally
			{
				// The result collection, the searcher and the entry are disposed whether or not
				// the search succeeded.
				if (ds is not null)
				{
					ds.Dispose();
					ds = null;
				}

				if (de is not null)
				{
					de.Dispose();
					de = null;
				}
			}
		}

		/// <summary>
		/// Returns null unless both objectGUID and objectSid are present; otherwise it emits id and
		/// sid, upn and dn when non-blank, and one memberOf per distinct group SID. Unlike
		/// ReadTokenGroups, no SID is excluded here.
		/// </summary>
		private static IEnumerable<Claim> SearchResultToClaims(SearchResult searchResult)
		{
			// converts the searchResult object retrieved from the LDAP lookup to claims
			Guid? objectGUID = searchResult.Properties.GetGuidValue("objectGUID");
			string distinguishedName = searchResult.Properties.GetStringValue("distinguishedname");
			string userPrincipalName = searchResult.Properties.GetStringValue("userPrincipalName");
			var objectSID = searchResult.Properties.GetSidValue("objectSid");
			var tokenGroups = searchResult.Properties.GetSidValues("tokenGroups");
			var tokenGroupsNoGCAcceptable = searchResult.Properties.GetSidValues("tokenGroupsNoGCAcceptable");
			var tokenGroupsSids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			if (tokenGroups != null)
			{
				foreach (SecurityIdentifier s in tokenGroups)
				{
					if (!tokenGroupsSids.Contains(s.ToString()))
					{
						tokenGroupsSids.Add(s.ToString());
					}
				}
			}
			if (tokenGroupsNoGCAcceptable != null)
			{
				foreach (SecurityIdentifier s in tokenGroupsNoGCAcceptable)
				{
					if (!tokenGroupsSids.Contains(s.ToString()))
					{
						tokenGroupsSids.Add(s.ToString());
					}
				}
			}

			if (objectGUID == null ||
				objectSID == null)
			{
				return null;
			}

			var incomingClaims = new List<Claim>();
			incomingClaims.Add(CreateWinStringClaim("urn:win:id", objectGUID.ToString()));
			incomingClaims.Add(CreateWinStringClaim("urn:win:sid", objectSID.ToString()));
			if (!string.IsNullOrWhiteSpace(userPrincipalName))
			{
				incomingClaims.Add(CreateWinStringClaim("urn:win:upn", userPrincipalName));
			}

			if (!string.IsNullOrWhiteSpace(distinguishedName))
			{
				incomingClaims.Add(CreateWinStringClaim("urn:win:dn", distinguishedName));
			}

			foreach (string s in tokenGroupsSids)
			{
				incomingClaims.Add(CreateWinStringClaim("urn:win:memberOf", s));
			}

			return incomingClaims;
		}


		/// <summary>
		/// Wraps BeginInvoke/EndInvoke in a Task. Any record in the error stream, even a
		/// non-terminating one that comes with output, becomes an exception listing each record on
		/// its own line, and the output is discarded; callers therefore clear Streams.Error before
		/// each command.
		/// </summary>
		private static async Task<PSDataCollection<PSObject>> PsInvokeAsync(System.Management.Automation.PowerShell ps)
		{
			PSDataCollection<PSObject> psResult = await Task.Factory.FromAsync(ps.BeginInvoke(), (be) => ps.EndInvoke(be));
			if (ps.Streams.Error is not null &&
				ps.Streams.Error.Count > 0)
			{
				var errors = new System.Text.StringBuilder();
				foreach (ErrorRecord a in ps.Streams.Error)
				{
					errors.AppendLine(a.ToString());
				}

				throw new Exception(errors.ToString());
			}

			return psResult;
		}

		/// <summary>
		/// Every claim gets the XML schema string value type and the issuer 'Win'.
		/// </summary>
		private static Claim CreateWinStringClaim(string name, string value)
		{
			return new Claim(name, value, "http://www.w3.org/2001/XMLSchema#string", "Win");
		}



		/// <summary>
		/// State shared by the per-domain search tasks: the cancellation source that the first
		/// match cancels, and a thread-safe bag that any task may add to.
		/// </summary>
		private class FindInDomainData
		{
			public CancellationTokenSource cts;
			public ConcurrentBag<IEnumerable<Claim>> foundObjects = new ConcurrentBag<IEnumerable<Claim>>();
		}
	}
}
