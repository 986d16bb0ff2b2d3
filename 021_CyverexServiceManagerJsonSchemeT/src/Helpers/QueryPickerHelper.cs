/*
 * Turns query annotations into object picker definitions. The property overload forwards the
 * annotation's own fields to the picker overload, which fills the picker from the first entity
 * set, the scope and the columns.
 */
using Cyverex.ServiceManager.JsonScheme.Contracts.Lists;
using Cyverex.ServiceManager.JsonScheme.Contracts.Pickers;
using Cyverex.ServiceManager.JsonScheme.Strings;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;

namespace Cyverex.ServiceManager.JsonScheme.Transformers.Helpers
{
	public static class QueryPickerHelper
	{
		public static ObjectPicker ToPicker(this QueryPropAnnotation annotation, string? tooltip = null, string? defaultValue = null)
		{
			// Passing annotation.MaxItems explicitly means a null value stays null instead of
			// taking the default of 20.
			return ToPicker(annotation.Picker, annotation.Type, annotation.Name, annotation.DisplayName, annotation.Required, tooltip, defaultValue, annotation.MaxItems, annotation.Order);
		}

		/// <summary>
		/// When name is null, the picker's own Name is used; the label and popup title still
		/// receive the null name.
		/// </summary>
		public static ObjectPicker ToPicker(this QueryPickerAnnotation picker, string? odataType = null, string? name = null, string? displayName = null, bool? required = null, string? tooltip = null, string? defaultValue = null, int? maxItems = 20, int? order = null)
		{
			// Only the first entity set is read; if EntitySets is null or empty, query path,
			// select, filter and default order stay null.
			var entitySet = picker.EntitySets?.FirstOrDefault();
			// For example, a path of "users" becomes the query path "v0/users".
			var path = entitySet?.Path;

			var op = new ObjectPicker
			{
				Name = name ?? picker.Name,
				ShortName = picker.ShortName,
				Label = StringUtils.MakeLabel(displayName, name, true),
				PopupTitle = $"{Strings.Strings.Select} {entitySet?.Name ?? name}".ToDisplayName(),
				PopupCloseButtonName = Strings.Strings.Select,
				Path = picker.Path,
				Multiselect = picker.MultiSelect,
				QueryPath = path != null ? $"v0/{path}" : null,
				SelectPropertyName = entitySet?.Select,
				Required = required,
				Filter = entitySet?.Filter,
				Tooltip = tooltip,
				Scope = picker?.Scope?.Name != null ? new Scope(picker.Scope.Name, picker.Scope?.Path) : null,
				DefaultValue = defaultValue,
				MaxItems = maxItems,
				DefaultOrder = entitySet?.DefaultOrder,
				Order = order,
				DataType = odataType,
				Columns = picker?.Columns?.Select(c => new Column
				{
					FieldName = c.Name,
					Resizable = false,
					ColumnActionsMode = ColumnActionsMode.Disabled,
					DisplayName = c.DisplayName,
					RenderOptions = string.IsNullOrEmpty(c.FormatValue) ? null : new ColumnRenderOptions
					{
						Formatter = c.FormatValue,
						NullValueDecorator = c.NullValueDecorator
					}
				}).ToArray()
			};

			return op;
		}
	}
}
