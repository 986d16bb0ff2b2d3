using System.Runtime.Serialization;

namespace Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers
{
	/// <summary>
	/// Базовый класс обработчика операций
	/// </summary>
	[KnownType(typeof(SaveResponseHandler))]
	[KnownType(typeof(UpdateModelHandler))]
	[KnownType(typeof(ConditionalHandler))]
	[KnownType(typeof(BatchHandler))]
	[KnownType(typeof(RedirectHandler))]
	[KnownType(typeof(ShowControlHandler))]
	[KnownType(typeof(InverseBooleanHandler))]
	[KnownType(typeof(ClearStorageHandler))]
	[KnownType(typeof(UpdateModelWithResponseHandler))]
	[KnownType(typeof(ExtractNavLinksHandler))]
	[KnownType(typeof(SetSortDirectionHandler))]
	[KnownType(typeof(AddModelToListHandler))]
	[KnownType(typeof(UpdateModelInListHandler))]
	[KnownType(typeof(UpdateCommandBarHandler))]
	[KnownType(typeof(ResetModelHandler))]
	[KnownType(typeof(UpdateModelFromSourceHandler))]
	[KnownType(typeof(UpdateModelFromDomHandler))]
	[KnownType(typeof(ClearComponentsHandler))]
	[KnownType(typeof(MenuItemSelectedHandler))]
	[KnownType(typeof(RemoveSelectedFromListHandler))]
	[KnownType(typeof(LoadSettingsHandler))]
	[KnownType(typeof(SaveSettingsHandler))]
	[KnownType(typeof(SetModelErrorsFromResponseHandler))]
	[KnownType(typeof(ShowErrorFromResponseHandler))]
	[KnownType(typeof(ShowControlHandler<Forms.Form>))]
	[KnownType(typeof(CallLastOpenPropsHandler))]
	[KnownType(typeof(ReloadGeneralPropertiesHandler))]
	[KnownType(typeof(AddLinkHandler))]
	[KnownType(typeof(RemoveLinkHandler))]
	[KnownType(typeof(RefreshComponentHandler))]
	[KnownType(typeof(SendSignalHandler))]
	public abstract class Handler
	{
		/// <summary>
		///  Константа указывающая обработчик ('handler:{kebared-case-class-name}')
		/// </summary>
		private const string Prefix = "handler:";

		/// <summary>
		/// Обработчик
		/// </summary>
		public string Id => Prefix + StringUtils.GetDashedId(GetType().Name, true);

		/// <summary>
		/// Имя обработчика(для логирования)
		/// </summary>
		public string Name { get; set; }
	}
}
