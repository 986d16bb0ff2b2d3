/*
 * Maps a generic schema onto the native Exchange schema: after Init it tells which native type
 * stands behind a structured type, which custom queries a type supports, and which casMailbox,
 * place, calendarProcessing and recipient properties must be handled apart from the mailbox type.
 * Init must run before GetNativeType, IsQuerySupported, GetSoftDeletedQuery or
 * IsPropertySetSupported, because typeMap and customQueries stay null until then and those members
 * would throw. The mapped sets are filled in a fixed order, and each later set skips names an
 * earlier one already holds, so every property name lands in at most one set.
 */
using Cyverex.ServiceManager.Office365.Exchange.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using log4net;
using Microsoft.OData.Edm;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.Office365.Exchange
{
	internal class ExchangeSchema : IExchangeSchema
	{
		private readonly ILog logger;
		private readonly ISchema schema;

		/// <summary>
		/// Each of these four sets holds properties of one type whose names do not occur on the
		/// mailbox type.
		/// </summary>
		private readonly HashSet<IEdmProperty> casMappedProps = new HashSet<IEdmProperty>();
		private readonly HashSet<IEdmProperty> placeMappedProps = new HashSet<IEdmProperty>();
		private readonly HashSet<IEdmProperty> calendarMappedProps = new HashSet<IEdmProperty>();
		private readonly HashSet<IEdmProperty> rcptMappedProps = new HashSet<IEdmProperty>();
		private readonly HashSet<IEdmProperty> casDuplicateProps = new HashSet<IEdmProperty>();
		private readonly string[] rcptUmProps;
		private readonly HashSet<string> userWritableProps;
		private IDictionary<IEdmStructuredType, HashSet<string>> customQueries;
		private IDictionary<IEdmStructuredType, IEdmStructuredType> typeMap;

		public ExchangeSchema(ILog logger, ISchema schema) 
		{
			this.logger = logger;
			this.schema = schema;

			rcptUmProps = new [] 
			{
				"uMMailboxPolicy",
				"uMRecipientDialPlanId",
			};

			// Compared case-insensitively, so lookups through this set ignore case; the names are
			// still passed to schema.GetProperty exactly as written.
			userWritableProps = new HashSet<string>(new[]
			{ 
				"firstName",
				"lastName",
				"city",
				"notes", 
				"company", 
				"countryOrRegion", 
				"postalCode",
				"title", 
				"phone", 
				"stateOrProvince", 
				"department",
			}, StringComparer.OrdinalIgnoreCase);
		}

		public IEdmModel NativeModel { get; private set; }

		public IEdmStructuredType GetNativeType(IEdmStructuredType type) =>
			typeMap.TryGetValue(type, out var nativeType) ? nativeType : null;

		public bool IsQuerySupported(IEdmStructuredType type, string name) =>
			customQueries.TryGetValue(type, out var map) && map.Contains(name);

		/// <summary>
		/// Returns the first query name containing "SoftDeleted" (a case-sensitive match), or null
		/// when the type has no queries or none match; HashSet order is unspecified, so with
		/// several matches which one is returned is not fixed.
		/// </summary>
		public string GetSoftDeletedQuery(IEdmStructuredType type) =>
			customQueries.TryGetValue(type, out var map) ?
			map.FirstOrDefault(item => item.Contains("SoftDeleted")) : null;

		public IEnumerable<IEdmProperty> MappedCasProps => casMappedProps;

		public IEnumerable<IEdmProperty> MappedRcptProps => rcptMappedProps;

		public IEnumerable<IEdmProperty> MappedPlaceProps => placeMappedProps;

		public IEnumerable<IEdmProperty> MappedCalendarProps => calendarMappedProps;

		public IEnumerable<string> UserWritableProps => userWritableProps;

		public bool IsPropertySetSupported(IEdmStructuredType type) =>
			customQueries.TryGetValue(type, out var map) && map.Contains("PropertySet");

		public void Init(ISchemaReader nativeReader)
		{
			NativeModel = nativeReader.NativeModel;
			// Inverts the reader's StructuredTypes, so its values become keys pointing back to
			// their keys; ToDictionary throws if two entries share a value.
			typeMap = nativeReader.StructuredTypes.ToDictionary(p => p.Value, p => p.Key);
			customQueries = nativeReader.Queries;

			// Generic map for types that match names.
			var mbxProps = schema.GetProperties(schema.GetStructuredType("microsoft.exo.mailbox"));
			// Order matters: casMailbox is collected first, so a name also on place or
			// calendarProcessing stays only in the cas set, and recipient properties are collected
			// last, after all three.
			CollectMappedProps(mbxProps, "microsoft.exo.casMailbox", casMappedProps, nativeReader);
			CollectMappedProps(mbxProps, "microsoft.exo.place", placeMappedProps, nativeReader);
			CollectMappedProps(mbxProps, "microsoft.exo.calendarProcessing", calendarMappedProps, nativeReader);
			CollectRcptMappedProps(mbxProps);
		}

		private void CollectRcptMappedProps(IEnumerable<IEdmProperty> mbxProps)
		{
			// We don't want two copies of some properties that already exist in the mailbox type.
			var rcptType = schema.GetStructuredType("microsoft.exo.recipient");
			foreach (var propName in rcptUmProps.Concat(userWritableProps))
			{
				var rcptProp = schema.GetProperty(rcptType, propName);
				// A recipient property is kept only if it exists, is not on the mailbox type and
				// is not in any set collected before it.
				if (rcptProp != default &&
					!mbxProps.Any(m => m.Name == rcptProp.Name) && !IsMapped(rcptProp))
				{
					rcptMappedProps.Add(rcptProp);
				}
			}
		}

		private void CollectMappedProps(IEnumerable<IEdmProperty> mbxProps, string typeName, HashSet<IEdmProperty> target, ISchemaReader reader)
		{
			// A property counts as read-only when the reader lists its name under this type.
			bool IsReadonly(IEdmStructuredType type, string propName) =>
				reader.ReadonlyProps.TryGetValue(type, out var props) && props.Contains(propName);

			var type = schema.GetStructuredType(typeName);
			foreach (var property in schema.GetProperties(type))
			{
				if (!mbxProps.Any(m => m.Name == property.Name) && !IsMapped(property) && !IsReadonly(type, property.Name))
				{
					target.Add(property);
				}
			}
		}

		/// <summary>
		/// Matches by Name, not by reference, so same-named properties of different types count as
		/// one; each call scans all four sets.
		/// </summary>
		private bool IsMapped(IEdmProperty property) =>
			casMappedProps.Any(m => m.Name == property.Name) ||
			rcptMappedProps.Any(m => m.Name == property.Name) ||
			placeMappedProps.Any(m => m.Name == property.Name) ||
			calendarMappedProps.Any(m => m.Name == property.Name);

		private void DumpUserProps()
		{
			string[] props;

			var userType = schema.GetStructuredType("microsoft.exo.user");
			var mbxProps = schema.GetProperties(schema.GetStructuredType("microsoft.exo.mailbox"));
			// Collects the names of the user type's structural properties and looks each one up
			// again together with its same-named mailbox property; the method returns nothing.
			props = schema.GetProperties(userType)
					.Where(prop => prop.PropertyKind == EdmPropertyKind.Structural)
					.Select(prop => prop.Name)
					.ToArray();

			foreach (var propName in props)
			{
				var userProp = schema.GetProperty(userType, propName);
				if (userProp != default)
				{
					var mbxProp = mbxProps.FirstOrDefault(m => m.Name == userProp.Name);
				}
			}		
		}
	}
}
