using System;
using System.Collections.Concurrent;
using System.Linq;
using AAWebUI.Models;
using Cyverex.PolicyManager.Common.Security;

namespace AAWebUI.Infrastructure
{
	/// <summary>
	/// Drops a user's earlier sign-ins from the sign-in cache (the cached password and principal by session id) before a
	/// new sign-in of the same user is cached, so the cache holds one entry per user.
	/// </summary>
	internal static class AuthHelper
	{
		public static void RemoveWinIdentity(ConcurrentDictionary<string, PwdInfo> cache, WinIdentity identity)
		{
			if (identity?.Sid == null) return;
			Remove(cache, p => identity.Sid.Equals(p.GetWinIdentity()?.Sid));
		}

		public static void RemoveMs365Identity(ConcurrentDictionary<string, PwdInfo> cache, Ms365Identity identity)
		{
			if (identity == null) return;
			Remove(cache, p => p.GetMs365Identity()?.ObjectId == identity.ObjectId);
		}

		public static void RemoveOktaIdentity(ConcurrentDictionary<string, PwdInfo> cache, OktaIdentity identity)
		{
			if (identity?.Subject == null) return;
			Remove(cache, p => StringComparer.OrdinalIgnoreCase.Equals(p.GetOktaIdentity()?.Subject, identity.Subject));
		}

		private static void Remove(ConcurrentDictionary<string, PwdInfo> cache, Func<AdminPrincipal, bool> sameUser)
		{
			foreach (var entry in cache.Where(e => e.Value?.AdminPrincipal != null && sameUser(e.Value.AdminPrincipal)).ToList())
			{
				cache.TryRemove(entry.Key, out _);
			}
		}
	}
}
