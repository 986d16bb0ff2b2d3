/*
 * Holds a uid and utid pair and renders it as unpadded base64url of its JSON form: the '=' padding
 * is dropped, '+' becomes '-' and '/' becomes '_'.
 */
using System;
using System.Security.Claims;
using System.Text;

using Newtonsoft.Json;

namespace Cyverex.Api.OAuth.Office365
{
	class MsClientInfo
	{
		[JsonProperty("uid")]
		public string UniqueIdentifier { get; set; }

		[JsonProperty("utid")]
		public string UniqueTenantIdentifier { get; set; }

		public override string ToString()
		{
			return
				Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this))).Replace("=", "").Replace('+', '-').Replace('/', '_');
		}

		internal static string GetClientInfo(string uid, string utid)
		{
			return new MsClientInfo { UniqueIdentifier = uid, UniqueTenantIdentifier = utid }.ToString();
		}
	}
}
