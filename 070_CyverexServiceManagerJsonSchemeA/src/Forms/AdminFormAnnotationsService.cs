/*
 * Builds admin-portal form descriptions (FormInfo) for entity types of the EDM schema. A new
 * object gets only a title. An existing object's form comes from several sources: navigation
 * descriptors fetched with the admin query options, position annotations that choose which
 * properties show, property-set annotations that group them, collection navigations turned into
 * views, and header actions from the content annotations service. Each grouped property is
 * described by CreatePropertyInfo, which merges common settings, value decorators and grid column
 * info taken from the effective annotations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts;
using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Actions;
using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Forms;
using Cyverex.ServiceManager.JsonScheme.Annotations.Extentions;
using Cyverex.ServiceManager.JsonScheme.Strings;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Microsoft.OData.Edm;
using Microsoft.Extensions.Primitives;

namespace Cyverex.ServiceManager.JsonScheme.Annotations.Forms
{
	internal class AdminFormAnnotationsService : FormAnnotationsService
	{
		/// <summary>
		/// Property name that is always hidden in forms, compared case-insensitively in
		/// GetCommonProperties.
		/// </summary>
		private const string Password = "password";
		/// <summary>
		/// Fallback grouping used when the type has no PropertySets annotation: one set titled
		/// General with no property list, so it takes every remaining general property.
		/// </summary>
		private static readonly GraphObject[] DefaultPropertySets = new GraphObject[] 
		{ 
			new GraphObject
			{ 
				Properties = new SortedDictionary<string, object>
				{ 
					{ ShortTerms.DisplayName, JsonScheme.Strings.Strings.General } 
				} 
			} 
		};
		private readonly IContentAnnotationsService contentAnnotationsService;

		/// <summary>
		/// Created once per instance and handed out on every CustomQueryOptions read, so all
		/// requests from this service share the same admin options.
		/// </summary>
		private readonly IDictionary<string, StringValues> adminOptions = RequestExtension.CreateAdminPortalOptions();

		public AdminFormAnnotationsService(
			IExternalRequestService requestService,
			ISchema edmScheme,
			IQueryFactory queryFactory,
			IContentAnnotationsService contentAnnotationsService) : base(requestService, edmScheme, queryFactory)
		{
			this.contentAnnotationsService = contentAnnotationsService;
		}

		protected override IDictionary<string, StringValues> CustomQueryOptions => this.adminOptions;

		/// <summary>
		/// Resolves the type of the new object; its form takes no property sets from annotations.
		/// </summary>
		public override Task<FormInfo> GetNewObjectInfoAsync(string objectType)
		{
			var edmEntityType = this.GetEdmEntityType(objectType);
			string typeName = edmEntityType.FullTypeName();
			// The title is picked from every property of the type with no annotations, and the
			// form gets no property views and null header actions.
			var objectTitle = GetObjectTitle(typeName, GetTypeProps(edmEntityType), Array.Empty<effectiveAnnotation>());
			return Task.FromResult(new FormInfo(objectTitle, Array.Empty<PropertyView>(), null, typeName));
		}

		protected override async Task<FormInfo> GetExistingObjectInfoAsync(SchemePath path, effectiveAnnotation[] effectiveAnnotations)
		{
			// A result that is not a sequence of navigation descriptors is treated as empty, which
			// hides every navigation property below.
			var result = await this.requestService.ExecuteActionAsync(path.EffectiveNavigationAnnotationsPath, customQueryOptions: this.CustomQueryOptions);
			var navDescriptors = result as IEnumerable<navigationDescriptor> ?? Array.Empty<navigationDescriptor>();

			var edmEntityType = this.GetEdmEntityType(path.Path);

			string typeName = edmEntityType.FullTypeName();
			var allTypeProps = GetTypeProps(edmEntityType);

			// Navigation properties stay only if a descriptor of the same name has navigationOrder
			// above 0. A missing position annotation gives -1 for navigations and 0 for other
			// properties, and position 0 is dropped. For example, an unannotated scalar "name"
			// gets 0 and is hidden, while an unannotated navigation "children" with order 2 gets
			// -1 and stays.
			var allDisplayingProps = allTypeProps
				.Where(p => p.PropertyKind != EdmPropertyKind.Navigation || (p.PropertyKind == EdmPropertyKind.Navigation && navDescriptors.Any(item => item.name == p.Name && item.navigationOrder > 0)))
				.ToArray()
				.Select(p => (position: p.GetTermIntValue(effectiveAnnotations, ShortTerms.PropertiesFormPosition, edmEntityType) ?? (p.PropertyKind == EdmPropertyKind.Navigation ? -1 : 0), prop: p))
				.Where(a => a.position != 0);

			// The title is chosen before the title and description properties are removed, so they
			// can still be candidates here.
			var objectTitle = GetObjectTitle(typeName, allDisplayingProps.Select(p => p.prop), effectiveAnnotations);

			allDisplayingProps = allDisplayingProps
				.Where(p => p.prop.Name != objectTitle.TitleProperty && p.prop.Name != objectTitle.DescriptionProperty)
				.OrderBy(a => a.position);

			// Collection navigations become their own views; every other displayed property
			// competes for a property set by name.
			var navigationProps = allDisplayingProps.Where(p => p.prop.IsCollectionNavProperty());

			var generalProperties = allDisplayingProps
				.Except(navigationProps)
				.Select(p => p.prop.Name);

			var groups = effectiveAnnotations.GetTermValue<GraphObject[]>(typeName, ShortTerms.PropertySets)
				?? DefaultPropertySets;

			// The lambda reassigns the captured generalProperties, so sets are processed in array
			// order when ToArray runs. A set with an explicit list removes those names from the
			// pool, and a set with no list takes whatever remains and empties it. For example,
			// with sets A [x] and B [] and pool x, y, z, A gets x and B gets y and z; a later
			// empty set would get nothing.
			var generals = groups?.Select(p =>
			{
				long order = p.Get(ShortTerms.NavigationPropertyPosition, 0L);
				var displayName = p.Get<string>(ShortTerms.DisplayName, null) ?? JsonScheme.Strings.Strings.General;
				var properties = p.Get<string[]>(ShortTerms.Properties, null) ?? Array.Empty<string>();
				if (properties.Any())
				{
					generalProperties = generalProperties.Except(properties);
				}
				else
				{
					properties = generalProperties.ToArray();
					generalProperties = Enumerable.Empty<string>();
				}

				// Joining against allDisplayingProps drops names that are not displayed (including
				// the title and description), then orders members by form position rather than by
				// list order.
				var linq = properties.Join(allDisplayingProps, propName => propName, prop => prop.prop.Name, (propName, prop) => new { propName, prop }).OrderBy(a => a.prop.position).Select(a => a.prop.prop);

				return new PropertySetView(displayName, order, linq.Select(o => CreatePropertyInfo(o, typeName, effectiveAnnotations)).ToArray());
			})?.Cast<PropertyView>().ToArray();

			var navigationCollections = navigationProps.Select(p =>
			{
				// Every navigation kept earlier had a matching descriptor, so its display name and
				// navigationOrder come from that descriptor.
				var navDescriptor = navDescriptors.FirstOrDefault(n => n.name == p.prop.Name);
				// A CustomView annotation on "Type/property" turns the navigation into a custom
				// view instead of a plain collection view.
				var viewName = effectiveAnnotations.GetTermValue<string>(typeName + "/" + p.prop.Name, ShortTerms.CustomView);
				var propWithPosition = allDisplayingProps.FirstOrDefault(a => a.prop.Name == navDescriptor.name);
				if (!string.IsNullOrWhiteSpace(viewName))
					return (PropertyView)new CustomView(navDescriptor.displayName ?? p.prop.Name.ToTitleName(), navDescriptor.navigationOrder, viewName, propWithPosition.prop);
				return new NavigationCollectionView(navDescriptor.displayName ?? p.prop.Name.ToTitleName(), navDescriptor.navigationOrder, propWithPosition.prop);
			});

			// Property sets and navigation views share one Order scale, so set positions and
			// navigation orders interleave.
			var allGroups = generals.Concat(navigationCollections).OrderBy(p => p.Order).ToArray();

			var headerActions = await contentAnnotationsService.GetEntityActionsAsync(path.Path, true);

			return new FormInfo(objectTitle, allGroups, headerActions, typeName);
		}

		private static CollectionProperties GetCollectionProperties(effectiveAnnotation[] ColumnAnnotations, string name, bool? isAction)
		{
			// Null means no grid columns, which covers properties whose type is not a collection
			// of structured elements.
			if (ColumnAnnotations == null || !ColumnAnnotations.Any())
				return null;
			// When isAction has a value (any structured collection), columns that target
			// "disabled" are excluded.
			var columns = ColumnAnnotations
				.Where(c => isAction.HasValue ? c.GetTargetPropName() != "disabled" : true)
				.Select(c =>
				{
					var multiline = c?.Get<bool?>(ShortTerms.DecorateAsMultiline);
					var formatter = c?.Get<string>(ShortTerms.FormatValue);
					var nullVal = c?.Get<string>(ShortTerms.NullValueDecorator);
					// Render options are created only when multiline or a formatter is set; a
					// null-value decorator alone does not create them.
					var renderOptions = multiline.HasValue || !string.IsNullOrWhiteSpace(formatter)
						? new ColumnRenderOptionsInfo { MultilineString = multiline, Formatter = formatter, NullValueDecorator = nullVal }
						: null;

					var columnPosition = c?.Get<int?>(ShortTerms.GridColumnPosition);

					// Depends on the collection property's name, not the column's, so every column
					// of a "severity" collection is icon-only.
					var isIconOnly = name == "severity";
					var propertyName = c.GetTargetPropName();

					var displayName = c?.Get<string>(ShortTerms.DisplayName) ?? propertyName.ToDisplayName();

					return new ColumnInfo { Key = propertyName, FieldName = propertyName, DisplayName = displayName, IconOnly = isIconOnly, RenderOptions = renderOptions, ColumnActionsMode = ColumnActionsMode.hide, Position = columnPosition };
				}).OrderBy(c => c.Position).ToArray();

			// For rule actions, the first column in position order gets "disabled" as its switch
			// property, and render options are created for it if absent.
			if (isAction == true && columns.Any())
			{
				var c = columns.First();
				c.RenderOptions ??= new ColumnRenderOptionsInfo();
				c.RenderOptions.SwitchProperty = "disabled";
			}

			return new CollectionProperties(columns);
		}

		private static CommonProperties GetCommonProperties(effectiveAnnotation propertyAnnotations, string name)
		{
			var confidential = propertyAnnotations.Get<bool?>(ShortTerms.Confidential);
			var required = propertyAnnotations.Get<bool?>(ShortTerms.Required);
			var readOnly = propertyAnnotations.Get<bool?>(ShortTerms.ReadOnly);
			var hideWhenEmpty = propertyAnnotations.Get<bool?>(ShortTerms.HideWhenEmpty);
			var displayName = propertyAnnotations.Get<string>(ShortTerms.DisplayName);
			var tooltip = propertyAnnotations.Get<string>(ShortTerms.Tooltip);
			var pattern = propertyAnnotations.Get<string>(ShortTerms.Pattern);
			var placeholder = propertyAnnotations.Get<string>(ShortTerms.Placeholder);
			var possibleValues = propertyAnnotations?.GetPossibleValues();
			var defaultValue = propertyAnnotations.Get<string>(ShortTerms.DefaultValue);
			// Hidden when the property is named password in any casing or is annotated
			// confidential.
			var hidden = name.Equals(Password, StringComparison.OrdinalIgnoreCase) || confidential == true;
			return new CommonProperties(name, displayName, readOnly, required, hideWhenEmpty, tooltip, pattern, placeholder, hidden, possibleValues, defaultValue, null);
		}

		private static DecoratorsInfo GetDecoratorsInfo(effectiveAnnotation propertyAnnotations)
		{
			string formatValue = propertyAnnotations.Get<string>(ShortTerms.FormatValue);
			string nullValueDecorator = propertyAnnotations.Get<string>(ShortTerms.NullValueDecorator);
			FormattersInfo? fmtr = null;
			// The formatter is parsed case-insensitively; blank or unknown values leave it null,
			// while the null-value decorator passes through unchanged.
			if (!string.IsNullOrWhiteSpace(formatValue) && Enum.TryParse<FormattersInfo>(formatValue, true, out var fmt))
			{
				fmtr = fmt;
			}
			return new DecoratorsInfo(fmtr, nullValueDecorator);
		}

		private PropertyDescriptions CreatePropertyInfo(IEdmProperty prop, string fullTypeName, effectiveAnnotation[] effectiveAnnotations)
		{
			// Non-null only when the property is a collection whose element type is structured;
			// only then are columns and the action flag computed.
			var complexPropType = prop.Type.AsCollection().ElementType()?.Definition.AsElementType() as IEdmStructuredType;
			effectiveAnnotation[] ColumnAnnotations = null;
			bool? isAction = null;
			if (complexPropType != null)
			{
				// True only for a property named "actions" on "cyverex.graph.rule" or a type
				// derived from it.
				isAction = prop.Name == "actions" && edmScheme.IsDerivedOrSameType("cyverex.graph.rule", fullTypeName);
				// Columns are annotations whose target begins with the element type's full name
				// and that have a grid column position above 0.
				ColumnAnnotations = effectiveAnnotations
					.Where(a => a.target.StartsWith(complexPropType.FullTypeName()))
					.Where(a => a.GetTermIntValue(ShortTerms.GridColumnPosition) > 0L)
					.ToArray();
			}

			var propertyAnnotations = effectiveAnnotations.GetPropertyAnnotation(prop.Name, fullTypeName);
			var common = GetCommonProperties(propertyAnnotations, prop.Name);
			var decorators = GetDecoratorsInfo(propertyAnnotations);
			var collectionProperties = GetCollectionProperties(ColumnAnnotations, prop.Name, isAction);
			return new PropertyDescriptions(common, decorators, collectionProperties, prop.Type.Definition);
		}
	}
}
