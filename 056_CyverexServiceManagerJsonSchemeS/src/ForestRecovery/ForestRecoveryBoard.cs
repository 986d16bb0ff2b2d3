/*
 * Builds a forest recovery dashboard scheme made of three list widgets: backup locations, backup
 * plans and recovery plans. The constructor fills Items with the widgets and Layout with a grid
 * that places them for each screen width. Each widget is a BasicList that loads items from a v0
 * graph URL with an OData-style query and renders each item through a placeholder template. It
 * also shows an empty-state template with an add button, and a footer with Add and View all
 * buttons. All add buttons are limited to the "GlobalAdmin" role, and their icons come from the
 * clientIcons field.
 */
namespace Cyverex.ServiceManager.JsonScheme.Schemes.ForestRecovery;
using System.Linq;
using Cyverex.ServiceManager.JsonScheme.Contracts.BasicInput;
using Cyverex.ServiceManager.JsonScheme.Contracts.Cards;
using Cyverex.ServiceManager.JsonScheme.Contracts.Graphics;
using Cyverex.ServiceManager.JsonScheme.Contracts.Layout;
using Cyverex.ServiceManager.JsonScheme.Contracts.Lists;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using Cyverex.ServiceManager.JsonScheme.Contracts.Styles;
using Cyverex.ServiceManager.JsonScheme.Contracts.Widgets;
using Cyverex.ServiceManager.JsonScheme.Paths;
using Cyverex.ServiceManager.JsonScheme.Strings;
using Cyverex.ServiceManager.JsonScheme.Themes;
using Cyverex.ServiceManager.Notifications.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;

/// <summary>
/// Forest recovery dashboard.
/// </summary>
public class ForestRecoveryBoard : WidgetBoard
{
	/// <summary>
	/// Name given to the backup locations BasicList inside its widget.
	/// </summary>
	private const string BackupLocationsList = "storagesList";
	/// <summary>
	/// Icon names for the Add and View all buttons, read by every widget builder and both
	/// add-button factories.
	/// </summary>
	private readonly ClientIcons clientIcons;

	/// <summary>
	/// Builds a drop-down Add button with three entries. Each entry opens a storage creation form
	/// via ShowAction on the storages path plus a type-specific suffix: network, Azure or Amazon S3
	/// storage.
	/// </summary>
	private ActionButton CreateAddBackupLocations(ISchemeRequestContext context) =>
		new CommandBarButton
		{
			Name = CommonButtons.Add,
			Text = Strings.Add,
			FontSize = Contracts.Styles.FontSize.Medium,
			Icon = new Icon
			{
				IconName = clientIcons.Add
			},
			Actions =
				[
					new(Actions.ShowAction(Provider.Contracts.GraphPath.Storages + "/cyverex.graph.addNetworkStorage"),
					Strings.NetworkStorage),
					new(Actions.ShowAction(Provider.Contracts.GraphPath.Storages + "/cyverex.graph.addAzureNetworkStorage"),
					Strings.AzureStorage),
					new(Actions.ShowAction(Provider.Contracts.GraphPath.Storages + "/cyverex.graph.addAwsS3NetworkStorage"),
					Strings.AmazonS3Storage)
				],
			PermittedRole = "GlobalAdmin"
		};

	/// <summary>
	/// Builds a single-action Add button that opens the job creation form under the backup plans
	/// path, unlike the multi-entry command bar buttons used for storages and recovery plans.
	/// </summary>
	private ActionButton CreateAddBackupPlanButton(ISchemeRequestContext context) =>
		new()
		{
			Name = CommonButtons.Add,
			Text = Strings.Add,
			FontSize = Contracts.Styles.FontSize.Medium,
			Icon = new Icon
			{
				IconName = clientIcons.Add
			},
			Action = Actions.ShowAction(Provider.Contracts.GraphPath.BackupPlans + "/cyverex.graph.createJob"),
			PermittedRole = "GlobalAdmin"
		};

	/// <summary>
	/// Initializes a new instance of the <see cref="ForestRecoveryBoard"/> class.
	/// </summary>
	/// <param name="context">Scheme request context.</param>
	/// <param name="clientIcons">Client icons.</param>
	public ForestRecoveryBoard(ISchemeRequestContext context, ClientIcons clientIcons) : base(context)
	{
		// Must be assigned before Items is built, because the widget builders below read
		// clientIcons for icon names. Moving it later would leave them reading the field's default
		// value.
		this.clientIcons = clientIcons;
		// Order here matches the grid Items and the per-width size lists below. The base class
		// Context is passed rather than the constructor parameter.
		Items =
			[
				GetBackupLocations(Context),
				GetBackupPlans(Context),
				GetRecoveryPlans(Context)
			];

		// The grid refers to widgets by their Name values. For each ScreenWidth key, the size
		// entries are positional, so the first entry sizes BackupLocations, the second BackupPlans
		// and the third RecoveryPlans.
		Layout =
			[
				new GridLayout
				{
					Items =
					[
						WidgetNames.BackupLocations,
						WidgetNames.BackupPlans,
						WidgetNames.RecoveryPlans
					],
					Sizes =
					new()
					{
						[ScreenWidth.Lg] =
						[
							new()
							{
								// Large screens put three tiles of width 4 side by side at x 0, 4
								// and 8, all at y 4. Together they fill columns 0 to 12.
								X = 0,
								Y = 4,
								MinH = 1,
								MinW = 3,
								H = 2,
								W = 4,
								MaxH = 5,
								MaxW = 12
							},
							new()
							{
								X = 4,
								Y = 4,
								MinH = 1,
								MinW = 3,
								H = 2,
								W = 4,
								MaxH = 5,
								MaxW = 12
							},
							new()
							{
								X = 8,
								Y = 4,
								MinH = 1,
								MinW = 3,
								H = 2,
								W = 4,
								MaxH = 5,
								MaxW = 12
							}
						],
						[ScreenWidth.Md] =
						[
							new()
							{
								// Medium screens use widths 3, 3 and 4 at x 0, 3 and 6, so the row
								// ends at column 10 instead of 12.
								X = 0,
								Y = 4,
								MinH = 1,
								MinW = 3,
								H = 2,
								W = 3,
								MaxH = 5,
								MaxW = 12
							},
							new()
							{
								X = 3,
								Y = 4,
								MinH = 1,
								MinW = 3,
								H = 2,
								W = 3,
								MaxH = 5,
								MaxW = 12
							},
							new()
							{
								X = 6,
								Y = 4,
								MinH = 1,
								MinW = 3,
								H = 2,
								W = 4,
								MaxH = 5,
								MaxW = 12
							}
						],
						[ScreenWidth.Sm] =
						[
							new()
							{
								// Small screens give backup locations a full-width tile (W 6) at y
								// 5. The two plan widgets sit side by side at y 7, which is 5 plus
								// the first tile's height of 2, each with width 3.
								X = 0,
								Y = 5,
								MinH = 1,
								MinW = 3,
								H = 2,
								W = 6,
								MaxH = 5,
								MaxW = 12
							},
							new()
							{
								X = 0,
								Y = 7,
								MinH = 1,
								MinW = 3,
								H = 2,
								W = 3,
								MaxH = 5,
								MaxW = 12
							},
							new()
							{
								X = 3,
								Y = 7,
								MinH = 1,
								MinW = 3,
								H = 2,
								W = 3,
								MaxH = 5,
								MaxW = 12
							},
						],
						[ScreenWidth.Xs] =
						[
							new()
							{
								// Extra-small screens use exactly the same placement as small
								// screens.
								X = 0,
								Y = 5,
								MinH = 1,
								MinW = 3,
								H = 2,
								W = 6,
								MaxH = 5,
								MaxW = 12
							},
							new()
							{
								X = 0,
								Y = 7,
								MinH = 1,
								MinW = 3,
								H = 2,
								W = 3,
								MaxH = 5,
								MaxW = 12
							},
							new()
							{
								X = 3,
								Y = 7,
								MinH = 1,
								MinW = 3,
								H = 2,
								W = 3,
								MaxH = 5,
								MaxW = 12
							},
						]
					}
				}
			];
	}

	/// <summary>
	/// Returns backup plans widget.
	/// </summary>
	/// <param name="context">Scheme request context.</param>
	/// <returns>Backup plans widget.</returns>
	public Activity GetBackupPlans(ISchemeRequestContext context)
	{
		// Two separate instances are built. addItem goes into the footer, and listAddBtn is
		// restyled to small, normal-weight text for the empty-list template.
		var addItem = CreateAddBackupPlanButton(context);
		var listAddBtn = CreateAddBackupPlanButton(context);

		return new(context)
		{
			Name = WidgetNames.BackupPlans,
			Title = Strings.BackupPlans,
			TitleSeparator = true,
			Stick = Stick.Bottom,
			GalleryImage = new Icon()
			{
				IconName = "Processing"
			},
			Items =
			[
				new BasicList()
				{
					// The query keeps only domain controllers backup jobs that are not disabled,
					// newest run first, capped at 30 items. In the template, the icon name
					// combines executionState and lastExecutionResult through the JobState
					// formatter and rotates while executionState is running. The second
					// description shows only the first error message.
					Name = "backupPlans",
					Url = $"v0/{Provider.Contracts.GraphPath.BackupPlans}?$filter=(objectType eq 'cyverex.graph.domainControllersBackupJob') and (disabled ne true)&$orderby=lastRunDateTime desc&$top=30",
					ItemTemplate = new ActivityItem()
					{
						Title = "{objectName}",
						Icon = new Icon()
						{
							IconName = "{executionState,lastExecutionResult|JobState}",
							Rotate = "{executionState==running}"
						},
						Descriptions =
						[
							"{lastRunDateTime|RelativeTime}, {lastRunStats}",
							"{lastRunErrors[0].message}"
						]
					},
					NoItemsTemplate = new EmptyItem
					{
						Title = Strings.NoBackupPlansConfigured,
						AddButton = listAddBtn.SetFontSize(Contracts.Styles.FontSize.Small).SetFontWeight(Contracts.Styles.FontWeight.Normal)
					},
					MoreItemsText = Strings.More,
					MoreAction = Actions.Redirect(Provider.Contracts.GraphPath.BackupPlans),
					NotificationSource = WellknownNotificationSources.BackupPlans.ToString(),
					Footer = new()
					{
						UserRole = context.User.Claims.FirstOrDefault(c =>
							c.Type == "http://schemas.microsoft.com/ws/2008/06/identity/claims/role")?.Value,
						Items =
						[
							addItem,
							new ActionButton()
							{
								Name = CommonButtons.ViewAll,
								Text = Strings.ViewAll,
								FontSize = Contracts.Styles.FontSize.Medium,
								Icon = new Icon()
								{
									IconName = clientIcons.Forward,
									FontSize = Contracts.Styles.FontSize.Medium
								},
								Action = Actions.Redirect(Provider.Contracts.GraphPath.BackupPlans)
							},
						],
						Layout =
						[
							new RowLayout()
							{
								// Row entries are matched by button Name: Add on the left, a
								// spacer, then View all. The footer's UserRole is the first role
								// claim's value, or null when the user has no role claim. A user
								// with several roles therefore passes only one.
								Items = [CommonButtons.Add, WellknownLayouts.HorizontalSpacer, CommonButtons.ViewAll]
							}
						]
					}
				}
			]
		};
	}
	/// <summary>
	/// Returns recovery plans widget.
	/// </summary>
	/// <param name="context">Scheme request context.</param>
	/// <returns>Recovery plans widget.</returns>
	public Activity GetRecoveryPlans(ISchemeRequestContext context)
	{
		// Same pattern as the backup plans widget: one Add button for the footer and one restyled
		// for the empty-list template.
		var addItem = CreateAddRecoveryPlanButton(context);
		var listAddBtn = CreateAddRecoveryPlanButton(context);

		return new(context)
		{
			Name = WidgetNames.RecoveryPlans,
			Title = Strings.RecoveryPlans,
			TitleSeparator = true,
			Stick = Stick.Bottom,
			GalleryImage = new Icon()
			{
				IconName = "Processing"
			},
			Items =
			[
				new BasicList()
				{
					// The query accepts three recovery job types (Active Directory, forest and
					// domain controllers recovery) and excludes disabled ones. Results are ordered
					// by last run, newest first, and capped at 30. Unlike the backup plans list,
					// this list also sets NoItemsMessage alongside its NoItemsTemplate.
					Name = "recoveryPlans",
					Url = $"v0/{Provider.Contracts.GraphPath.RecoveryPlans}?$filter=(objectType eq 'cyverex.graph.activeDirectoryRecoveryJob' or objectType eq 'cyverex.graph.forestRecoveryJob' or objectType eq 'cyverex.graph.domainControllersRecoveryJob') and (disabled ne true)&$orderby=lastRunDateTime desc&$top=30",
					ItemTemplate = new ActivityItem()
					{
						Title = "{objectName}",
						Icon = new Icon()
						{
							IconName = "{executionState,lastExecutionResult|JobState}",
							Rotate = "{executionState==running}"
						},
						Descriptions =
						[
							"{lastRunDateTime|RelativeTime}, {lastRunStats}",
							"{lastRunErrors[0].message}"
						]
					},
					NoItemsTemplate = new EmptyItem
					{
						Title = Strings.NoRecoveryPlansConfigured,
						AddButton = listAddBtn.SetFontSize(Contracts.Styles.FontSize.Small).SetFontWeight(Contracts.Styles.FontWeight.Normal)
					},
					MoreItemsText = Strings.More,
					MoreAction = Actions.Redirect(Provider.Contracts.GraphPath.RecoveryPlans),
					NotificationSource = WellknownNotificationSources.RecoveryPlans.ToString(),
					NoItemsMessage = Strings.NoJobs,
					Footer = new()
					{
						UserRole = context.User.Claims.FirstOrDefault(c =>
							c.Type == "http://schemas.microsoft.com/ws/2008/06/identity/claims/role")?.Value,
						Items =
						[
							addItem,
							new ActionButton()
							{
								Name = CommonButtons.ViewAll,
								Text = Strings.ViewAll,
								FontSize = Contracts.Styles.FontSize.Medium,
								Icon = new Icon()
								{
									IconName = clientIcons.Forward,
									FontSize = Contracts.Styles.FontSize.Medium
								},
								Action = Actions.Redirect(Provider.Contracts.GraphPath.RecoveryPlans)
							}
						],
						Layout =
						[
							new RowLayout()
							{
								// Same footer arrangement as the other widgets, with View all
								// redirecting to the recovery plans path.
								Items = [CommonButtons.Add, WellknownLayouts.HorizontalSpacer, CommonButtons.ViewAll]
							}
						]
					}
				}
			]
		};
	}
	/// <summary>
	/// Returns backup locations widget.
	/// </summary>
	/// <param name="context">Scheme request context.</param>
	/// <returns>Backup locations widget.</returns>
	public Activity GetBackupLocations(ISchemeRequestContext context)
	{
		// Both instances carry the three storage creation entries. The second is restyled for the
		// empty-list template.
		var addItem = CreateAddBackupLocations(context);
		var listAddBtn = CreateAddBackupLocations(context);

		return new(context)
		{
			Name = WidgetNames.BackupLocations,
			Title = Strings.BackupLocations,
			TitleSeparator = true,
			Stick = Stick.Bottom,
			Items =
			[
				new BasicList()
				{
					// The query selects all fields and excludes local file storage. It has no
					// ordering and no $top cap. Each item's icon maps state through the Severity
					// formatter, and the first description combines freeSpace and capacity through
					// StorageSpace. Notifications come from the "fileStorage" source rather than a
					// WellknownNotificationSources value.
					Name = BackupLocationsList,
					Url = $"v0/{Provider.Contracts.GraphPath.Storages}?$select=*&$filter=objectType ne 'cyverex.graph.localFileStorage'",
					ItemTemplate = new ActivityItem()
					{
						Title = "{objectName}",
						Icon = new Icon()
						{
							IconName = "{state|Severity}"
						},
						Descriptions =
						[
							"{freeSpace,capacity|StorageSpace}",
							"{errors[0].message}"
						]
					},
					NoItemsTemplate = new EmptyItem
					{
						Title = Strings.NoStoragesMessage,
						AddButton = listAddBtn.SetFontSize(Contracts.Styles.FontSize.Small).SetFontWeight(Contracts.Styles.FontWeight.Normal)
					},
					MoreItemsText = Strings.More,
					MoreAction = Actions.Redirect($"{Provider.Contracts.GraphPath.Storages}"),
					NotificationSource = "fileStorage",
					Footer = new()
					{
						UserRole = context.User.Claims.FirstOrDefault(c =>
							c.Type == "http://schemas.microsoft.com/ws/2008/06/identity/claims/role")?.Value,
						Items =
						[
							addItem,
							new ActionButton()
							{
								Name = CommonButtons.ViewAll,
								Text = Strings.ViewAll,
								FontSize = Contracts.Styles.FontSize.Medium,
								Icon = new Icon()
								{
									IconName = clientIcons.Forward,
									FontSize = Contracts.Styles.FontSize.Medium
								},
								Action = Actions.Redirect(Provider.Contracts.GraphPath.Storages)
							},
						],
						Layout =
						[
							new RowLayout()
							{
								// Same footer arrangement, with View all redirecting to the
								// storages path.
								Items = [CommonButtons.Add, WellknownLayouts.HorizontalSpacer, CommonButtons.ViewAll]
							}
						]
					}
				}
			],
			GalleryImage = new Icon()
			{
				IconName = "HardDriveGroup"
			}
		};
	}

	/// <summary>
	/// Builds a drop-down Add button offering three recovery plan creation forms under the recovery
	/// plans path: forest, custom forest and domain controllers jobs.
	/// </summary>
	private ActionButton CreateAddRecoveryPlanButton(ISchemeRequestContext context) =>
		new CommandBarButton
		{
			Name = CommonButtons.Add,
			Text = Strings.Add,
			FontSize = Contracts.Styles.FontSize.Medium,
			Icon = new Icon
			{
				IconName = clientIcons.Add
			},
			Actions =
				[
					new(Actions.ShowAction(Provider.Contracts.GraphPath.RecoveryPlans + "/cyverex.graph.createForestJob"),
					Strings.AddForestRecoveryPlan),
					new(Actions.ShowAction(Provider.Contracts.GraphPath.RecoveryPlans + "/cyverex.graph.createCustomForestJob"),
					Strings.AddCustomRecoveryPlan),
					new(Actions.ShowAction(Provider.Contracts.GraphPath.RecoveryPlans + "/cyverex.graph.createControllersJob"),
					Strings.AddADDCRecoveryPlan)
				],
			PermittedRole = "GlobalAdmin"
		};
}
