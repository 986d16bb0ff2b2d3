/*
 * Converts one dynamic registry entry from a group policy into a gpoRegistrySetting, rooting its
 * key under the hive chosen by the policy scope and filing it under the context path's extra
 * registry settings. A plain string item becomes the command, while a RegistryValue item fills in
 * value name, type and a typed value. Binary values are tried as X509 certificates, and on success
 * the result is rebuilt as a gpoCertificate that also carries certificate details.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using System.Xml.Linq;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using log4net;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings
{
	class RegistrySettingConverter : GpoSettingConverterBase
	{
		protected readonly ILog _log;
		public RegistrySettingConverter(ILog log)
		{
			_log = log;
		}

		public override gpoPolicySetting ConvertPolicySetting(dynamic input, IGpoSettingContext context)
		{
			// Computer scope maps to HKLM and any other scope to HKCU, so KeyPath "Software\X"
			// under Computer gives "HKLM\Software\X".
			var name = (context.GPOScope == GPOScope.Computer ? "HKLM" : "HKCU") + @"\" + Get<string>(input, "KeyPath");
			var x = new gpoRegistrySetting { name = name, keyPath = name, path = string.Join("/", context.Path, ResPath.ExtraRegistrySettings) };
			var item = GetObject(input, "Item");
			if (item is string)
				x.command = item;
			else if (item is System.Dynamic.ExpandoObject && item.TypeName == "RegistryValue")
			{
				// Only name gains the value name ("HKLM\Software\X" plus "Y" gives
				// "HKLM\Software\X\Y"); keyPath keeps the bare key.
				string hexkey = String.Join(@"\", name, item.Name);
				x.name = hexkey;
				x.valueName = item.Name;
				regType regtype;
				// regType stays unset when the type string is not a regType member name.
				if (Enum.TryParse<regType>(item.Type as string, out regtype))
					x.regType = regtype;
				var val = item.Item;
				if ((item.Type == "String" || item.Type == "ExpString") && val is string)
					x.stringValue = val;
				else if (item.Type == "Number")
				{
					if (val is uint)
					{
						// unchecked keeps the bits instead of throwing, so uint 4294967295 becomes
						// int -1.
						var s = unchecked((int)(uint)val);
						x.number = s;
					}
				}
				else if (item.Type == "LongNumber")
				{
					if (val is ulong)
					{
						var s = unchecked((long)(ulong)val);
						x.longNumber = s;
					}
				}
				else if (item.Type == "MultiString" && (val is string[]))
				{
					x.multiString = val as string[];
				}
				else if (item.Type == "Unknown" && val.TypeName == "UnknownType" && val.Type == 3)
				{
					// An unknown-typed value with type code 3 is stored as raw binary.
					x.regType = regType.Binary;
					var bytes = val.Data as byte[];
					x.binary = bytes;
					try
					{
						var c = new System.Security.Cryptography.X509Certificates.X509Certificate2(bytes);
						var simpleName = c.GetNameInfo(X509NameType.SimpleName, false);
						var simpleNameIssuer = c.GetNameInfo(X509NameType.SimpleName, true);
						var expiration = c.NotAfter.ToUniversalTime();
						var emailName = c.GetNameInfo(X509NameType.EmailName, false);
						var upnName = c.GetNameInfo(X509NameType.UpnName, false);
						var dnsName = c.GetNameInfo(X509NameType.DnsName, false);
						var dnsNameIssuer = c.GetNameInfo(X509NameType.DnsFromAlternativeName, false);
						var url = c.GetNameInfo(X509NameType.UrlName, false);
						var certificatePurpose = c.Extensions.OfType<X509EnhancedKeyUsageExtension>().SelectMany(a => a.EnhancedKeyUsages.OfType<System.Security.Cryptography.Oid>().Select(b => b.FriendlyName)).ToArray();
						// A new object replaces x, so every field it needs is set again here.
						x = new gpoCertificate
						{
							issuedTo = simpleName,
							issuedBy = simpleNameIssuer,
							expirationDate = expiration,
							regType = regType.Binary,
							certificatePurpose = certificatePurpose,
							binary = bytes,
							thumbprint = c.Thumbprint,
							name = String.Join(@"\", name, item.Name),
							keyPath = name,
							valueName = item.Name,
							path = string.Join("/", context.Path, ResPath.ExtraRegistrySettings)
						};
					}
					catch(Exception ex)
					{
						// If the bytes do not parse as a certificate, the plain binary setting
						// built above is returned.
						_log.Debug("Not a certificate", ex);
					}
				}
			}
			return x;
		}
	}
}
