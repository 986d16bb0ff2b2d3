/*
 * Holds the string keys that name schema terms, such as display, form layout, history, search,
 * action and licensing settings, as public static fields of one class. Each value repeats its
 * field name, either verbatim or with a lowercase first letter, so callers compare or look up by
 * these fields rather than by typed literals. The class has no methods and no mutable state, and
 * it needs no call order.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Constants
{
	/// <summary>
	/// Static readonly fields rather than constants: their values are read at run time, so they
	/// cannot appear as switch case labels or attribute arguments, and a changed value reaches
	/// dependent assemblies without recompiling them.
	/// </summary>
	public static class ShortTerms
	{
		/// <summary>
		/// The values in this first block keep the same Pascal casing as their field names, so
		/// "DisplayName" is both the field and the key text.
		/// </summary>
		public static readonly string DisplayName = "DisplayName";
		public static readonly string Tooltip = "Tooltip";

		/// <summary>
		/// The three position keys are separate entries, so a property can hold different positions
		/// on the properties form, the creation form and the grid.
		/// </summary>
		public static readonly string PropertiesFormPosition = "PropertiesFormPosition";
		public static readonly string CreationFormPosition = "CreationFormPosition";
		public static readonly string GridColumnPosition = "GridColumnPosition";

		/// <summary>
		/// HideProperty and HideWhenEmpty are distinct keys, and each is looked up on its own.
		/// </summary>
		public static readonly string HideProperty = "HideProperty";
		public static readonly string HideWhenEmpty = "HideWhenEmpty";

		public static readonly string PossibleValues = "PossibleValues";
		public static readonly string ValueDecorator = "ValueDecorator";

		public static readonly string DecorateAsMultiline = "DecorateAsMultiline";
		public static readonly string DecorateValueAsURL = "DecorateValueAsURL";

		public static readonly string PickerDefinition = "PickerDefinition";
		/// <summary>
		/// PickerDefinitionSQ differs from PickerDefinition only by the SQ suffix, so the two are
		/// different keys and neither matches the other.
		/// </summary>
		public static readonly string PickerDefinitionSQ = "PickerDefinitionSQ";

		public static readonly string NavigationPropertyPosition = "NavigationPropertyPosition";
		public static readonly string ExpandInNavigation = "ExpandInNavigation";

		public static readonly string GridGroupBy = "GridGroupBy";

		public static readonly string ANRSet = "ANRSet";

		public static readonly string QuickFilterDateIntervals = "QuickFilterDateIntervals";
		public static readonly string DynamicFilterParametersSQ = "DynamicFilterParametersSQ";

		public static readonly string DisableChangeHistory = "DisableChangeHistory";
		public static readonly string DisableRestore = "DisableRestore";

		/// <summary>
		/// These three restore and history keys are unrelated strings despite their shared words;
		/// none is a prefix-based variant of another.
		/// </summary>
		public static readonly string RestoreLastValueOnUndelete = "RestoreLastValueOnUndelete";
		public static readonly string PreserveInLinkHistory = "PreserveInLinkHistory";
		public static readonly string RestoreLastValueOverDefault = "RestoreLastValueOverDefault";

		public static readonly string SyncedFromADProperty = "SyncedFromADProperty";

		public static readonly string HideInReport = "HideInReport";

		public static readonly string Required = "Required";

		/// <summary>
		/// From Heavy onward, most single-word keys mark one setting each; Key here is the literal
		/// text "Key" and has nothing to do with the LookupKey field further down.
		/// </summary>
		public static readonly string Heavy = "Heavy";

		public static readonly string Computed = "Computed";

		public static readonly string Confidential = "Confidential";

		public static readonly string System = "System";

		public static readonly string BackLink = "BackLink";

		public static readonly string ForwardLink = "ForwardLink";

		public static readonly string DefaultSet = "DefaultSet";

		public static readonly string Key = "Key";

		public static readonly string SearchBasicFilterSupported = "SearchBasicFilterSupported";

		public static readonly string SearchStartsWithSupported = "SearchStartsWithSupported";

		public static readonly string SearchContainsSupported = "SearchContainsSupported";

		public static readonly string SearchOrderBySupported = "SearchOrderBySupported";

		public static readonly string SearchExpandSupported = "SearchExpandSupported";

		public static readonly string DeltaExpandSupported = "DeltaExpandSupported";

		public static readonly string ObjectNameGenerationRule = "ObjectNameGenerationRule";

		public static readonly string ReadOnly = "ReadOnly";

		public static readonly string NavigationObjectPosition = "NavigationObjectPosition";

		public static readonly string HideFromNavigation = "HideFromNavigation";

		public static readonly string EnableQuickFilter = "EnableQuickFilter";

		public static readonly string DeepInsertSupported = "DeepInsertSupported";

		public static readonly string DisableDeletionOnRestore = "DisableDeletionOnRestore";

		public static readonly string DisableCreateHistory = "DisableCreateHistory";

		public static readonly string DisableDeleteHistory = "DisableDeleteHistory";

		public static readonly string ObjectCounterName = "ObjectCounterName";

		public static readonly string ShowModifiedPropertiesTab = "ShowModifiedPropertiesTab";

		public static readonly string ChangeTrackingSupported = "ChangeTrackingSupported";

		public static readonly string ActionTitle = "ActionTitle";

		public static readonly string ConfirmationText = "ConfirmationText";
		public static readonly string ActionParameters = "ActionParameters";

		/// <summary>
		/// The value begins with a lowercase letter while the field name does not, so a
		/// case-sensitive comparison against "ActionToolbarPosition" would not match this key.
		/// </summary>
		public static readonly string ActionToolbarPosition = "actionToolbarPosition";

		public static readonly string DisableDeletion = "DisableDeletion";
		public static readonly string DisableCreation = "DisableCreation";
		/// <summary>
		/// The key text is exactly "DisabledUpdate", unlike its neighbours DisableDeletion and
		/// DisableCreation, so it must be matched as spelled.
		/// </summary>
		public static readonly string DisabledUpdate = "DisabledUpdate";
		public static readonly string HideConfirmation = "HideConfirmation";
		public static readonly string HideActionFromGrid = "HideActionFromGrid";
		public static readonly string ReadOnlyOperation = "ReadOnlyOperation";

		/// <summary>
		/// From here most values are camelCase, for example Icon maps to "icon"; Icon, Icons and
		/// IconId are three separate keys.
		/// </summary>
		public static readonly string Icon = "icon";
		public static readonly string Icons = "icons";
		public static readonly string IconId = "iconId";

		public static readonly string FormatValue = "formatValue";

		public static readonly string OkButtonTitle = "okButtonTitle";
		public static readonly string CancelButtonTitle = "cancelButtonTitle";

		public static readonly string NullValueDecorator = "nullValueDecorator";
		public static readonly string DefaultValue = "defaultValue";

		public static readonly string CustomView = "customView";
		public static readonly string ContentBody = "contentBody";

		public static readonly string Multiselect = "multiselect";
		public static readonly string DependsOn = "dependsOn";
		/// <summary>
		/// As with the picker keys, DependsOnSQ is a separate key from DependsOn and is not derived
		/// from it.
		/// </summary>
		public static readonly string DependsOnSQ = "dependsOnSQ";

		public static readonly string PropertySets = "propertySets";

		public static readonly string TitleProperty = "titleProperty";
		public static readonly string ObjectFacts = "objectFacts";

		public static readonly string ActionGroupName = "actionGroupName";

		public static readonly string LicensingBehaviour = "licensingBehaviour";
		public static readonly string LicensingTiers = "licensingTiers";
		public static readonly string LicensingPromotionText = "licensingPromotionText";

		/// <summary>
		/// Placeholder is an exception in this lowercase block: its value keeps the capital letter,
		/// "Placeholder".
		/// </summary>
		public static readonly string Placeholder = "Placeholder";

		public static readonly string Pattern = "pattern";

		/// <summary>
		/// ShowAsParentProperty and Properties are grouped together but hold unrelated text,
		/// "showAsParentProperty" and "properties".
		/// </summary>
		public static readonly string ShowAsParentProperty = "showAsParentProperty";
		public static readonly string Properties = "properties";

		public static readonly string Compressed = "compressed";

		public static readonly string MappedFromNativeProperty = "mappedFromNativeProperty";

		public static readonly string MissingDataText = "missingDataText";

		public static readonly string AuxiliaryHistoryParameters = "auxiliaryHistoryParameters";

		public static readonly string NotificationMode = "notificationMode";

		public static readonly string ShowResult = "showResult";

		public static readonly string IsOpenProperty = "isOpenProperty";

		public static readonly string LookupKey = "lookupKey";

		public static readonly string SystemChangeHistory = "systemChangeHistory";

		public static readonly string GridColumns = "gridColumns";

		public static readonly string Notes = "notes";

		/// <summary>
		/// BuiltInEntity and BuiltInProperties differ only in their last word, so exact matching is
		/// needed to tell them apart.
		/// </summary>
		public static readonly string BuiltInEntity = "builtInEntity";
		public static readonly string BuiltInProperties = "builtInProperties";

		public static readonly string ActionType = "actionType";

		public static readonly string OkButtonRedirect = "okButtonRedirect";

		public static readonly string TrackDynamicProperties = "trackDynamicProperties";

		public static readonly string SearchOrderByProperty = "searchOrderByProperty";

		public static readonly string HideColumn = "hideColumn";

		public static readonly string HideWhenVirtualized = "hideWhenVirtualized";

		/// <summary>
		/// The value is "disableChangeFromEmptyHistory", which is separate from the Pascal-cased
		/// DisableChangeHistory key near the top of the class.
		/// </summary>
		public static readonly string DisableChangeFromEmptyHistory = "disableChangeFromEmptyHistory";

		public static readonly string ExcludeFromLastState = "excludeFromLastState";

		public static readonly string RetrievalTimeoutOnRestore = "retrievalTimeoutOnRestore";

		public static readonly string HideSavedQueries = "hideSavedQueries";

		/// <summary>
		/// Last key in the class; a new key goes here as another static readonly string whose value
		/// repeats the field name in the casing the lookups expect.
		/// </summary>
		public static readonly string UnsupportedQueryOptions = "unsupportedQueryOptions";
	}
}
