/*
 * Builds a dashboard of five widgets: protected-object counts, recent changes over time, managed
 * tenants, managed domains and collection jobs. The constructor fills Items with these widgets and
 * sets a grid layout whose Sizes arrays give, per screen width, one position for each widget. Each
 * Get method returns one widget wired to an API URL, with templates that bind fields of the
 * returned records. The tenant and domain widgets add a footer row whose buttons are limited to
 * the GlobalAdmin role and take the user's first role claim. The jobs widget has only a centred
 * View All button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.ServiceManager.JsonScheme.Contracts.Base;
using Cyverex.ServiceManager.JsonScheme.Contracts.BasicInput;
using Cyverex.ServiceManager.JsonScheme.Contracts.Cards;
using Cyverex.ServiceManager.JsonScheme.Contracts.Charts;
using Cyverex.ServiceManager.JsonScheme.Contracts.Graphics;
using Cyverex.ServiceManager.JsonScheme.Contracts.Layout;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using Cyverex.ServiceManager.JsonScheme.Contracts.Widgets;
using Cyverex.ServiceManager.JsonScheme.Paths;
using Cyverex.ServiceManager.JsonScheme.Strings;
using Cyverex.ServiceManager.JsonScheme.Themes;
using Cyverex.ServiceManager.Notifications.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.JsonScheme.Contracts.Lists;
using Cyverex.ServiceManager.JsonScheme.Contracts.Styles;

namespace Cyverex.ServiceManager.JsonScheme.Schemes.Auditing;

public class AuditingBoard : WidgetBoard
{
	/// <summary>
	/// Supplies the icon names for the Add and View All buttons, so it must be set before any
	/// widget builder runs.
	/// </summary>
	private readonly ClientIcons clientIcons;

	/// <summary>
	/// Name of the tenants list; the domains and jobs lists use inline literal names instead.
	/// </summary>
	private const string TenantsList = "tenantsList";

	public AuditingBoard(ISchemeRequestContext context, ClientIcons clientIcons)
		: base(context)
	{
		// Assigned before Items is built because GetManagedTenants, GetManagedDomains and GetJobs
		// read clientIcons while building their buttons.
		this.clientIcons = clientIcons;
		// The Get methods are public and build a new widget on every call; the constructor calls
		// each once and keeps the results here.
		base.Items = new UIItem[5]
		{
			GetProtectedObjects(context),
			GetRecentChanges(context),
			GetManagedTenants(context),
			GetManagedDomains(context),
			GetJobs(context)
		};

		base.Layout = new LayoutItem[]
		{
			new GridLayout
			{
				// Each Sizes array is matched to these names by index, so both orders must stay in
				// step. On Xs, the first entry (X=8, Y=0, W=4) goes to ProtectedObjects and the
				// second (X=0, Y=0, W=8) to RecentChanges, so RecentChanges fills columns 0–7 and
				// ProtectedObjects columns 8–11 on the top row. The other three widgets share row
				// 2 at X=0, 4 and 8. On Lg, Tenants and AD have H=1 at Y=2, so Jobs starts at Y=3.
				Items = new string[] { WidgetNames.ProtectedObjects, WidgetNames.RecentChanges, WidgetNames.Tenants, WidgetNames.AD, WidgetNames.Jobs },
				Sizes = new Dictionary<ScreenWidth, GridItemSizes[]>
				{
					{
						ScreenWidth.Xs, new GridItemSizes[]
						{
							new GridItemSizes { X = 8, Y = 0, MinH = 2, MinW = 3, H = 2, W = 4, MaxH = 5, MaxW = 5 },
							new GridItemSizes { X = 0, Y = 0, MinH = 2, MinW = 3, H = 2, W = 8, MaxH = 4, MaxW = 12 },
							new GridItemSizes { X = 0, Y = 2, MinH = 1, MinW = 3, H = 2, W = 4, MaxH = 5, MaxW = 5 },
							new GridItemSizes { X = 4, Y = 2, MinH = 1, MinW = 3, H = 2, W = 4, MaxH = 5, MaxW = 5 },
							new GridItemSizes { X = 8, Y = 2, MinH = 1, MinW = 3, H = 2, W = 4, MaxH = 5, MaxW = 12 }
						}
					},
					{
						ScreenWidth.Sm, new GridItemSizes[]
						{
							new GridItemSizes { X = 6, Y = 0, MinH = 2, MinW = 3, H = 2, W = 4, MaxH = 5, MaxW = 5 },
							new GridItemSizes { X = 0, Y = 0, MinH = 2, MinW = 3, H = 2, W = 6, MaxH = 4, MaxW = 10 },
							new GridItemSizes { X = 0, Y = 2, MinH = 1, MinW = 3, H = 1, W = 4, MaxH = 5, MaxW = 5 },
							new GridItemSizes { X = 0, Y = 3, MinH = 1, MinW = 3, H = 1, W = 4, MaxH = 5, MaxW = 5 },
							new GridItemSizes { X = 4, Y = 2, MinH = 1, MinW = 3, H = 2, W = 6, MaxH = 5, MaxW = 10 }
						}
					},
					{
						ScreenWidth.Md, new GridItemSizes[]
						{
							new GridItemSizes { X = 3, Y = 0, W = 3, H = 2, MinH = 2, MinW = 3, MaxH = 5, MaxW = 5 },
							new GridItemSizes { X = 0, Y = 0, W = 3, H = 2, MinH = 2, MinW = 3, MaxH = 4, MaxW = 10 },
							new GridItemSizes { X = 0, Y = 2, W = 3, H = 2, MinH = 1, MinW = 3, MaxH = 5, MaxW = 5 },
							new GridItemSizes { X = 3, Y = 2, W = 3, H = 2, MinH = 1, MinW = 3, MaxH = 5, MaxW = 5 },
							new GridItemSizes { X = 0, Y = 4, W = 6, H = 2, MinH = 1, MinW = 3, MaxH = 5, MaxW = 10 }
						}
					},
					{
						ScreenWidth.Lg, new GridItemSizes[]
						{
							new GridItemSizes { X = 3, Y = 0, W = 3, H = 2, MinH = 2, MinW = 3, MaxH = 5, MaxW = 5 },
							new GridItemSizes { X = 0, Y = 0, W = 3, H = 2, MinH = 2, MinW = 3, MaxH = 4, MaxW = 10 },
							new GridItemSizes { X = 0, Y = 2, W = 3, H = 1, MinH = 1, MinW = 3, MaxH = 5, MaxW = 5 },
							new GridItemSizes { X = 3, Y = 2, W = 3, H = 1, MinH = 1, MinW = 3, MaxH = 5, MaxW = 5 },
							new GridItemSizes { X = 0, Y = 3, W = 6, H = 2, MinH = 1, MinW = 3, MaxH = 5, MaxW = 10 }
						}
					}
				}
			}
		};
	}

	/// <summary>
	/// Builds a pie chart of protected-object counts, drawing names from "name" and slice sizes
	/// from "count".
	/// </summary>
	public ProtectedObjects GetProtectedObjects(ISchemeRequestContext context)
	{
		// Filters the counters collection down to the protected-items counter type; PropertyPath
		// "[0]" then picks the first element of that result for the chart.
		string apiPath = SchemeParts.GetApiPath(GraphPath.Counters + "?$filter=objectType eq 'cyverex.graph.protectedItemsCounter'");
		var widget = new ProtectedObjects(context)
		{
			Name = WidgetNames.ProtectedObjects,
			Title = Strings.Strings.ProtectedObjects,
			Url = apiPath,
			PropertyPath = "[0]",
			Chart = new PieChart
			{
				ShowLegend = true,
				NameKey = "name",
				ValueKey = "count"
			},
			NoItemsMessage = Strings.Strings.NothingProtected,
			GalleryImage = new Icon { IconName = "PieSingle" }
		};

		return widget;
	}

	/// <summary>
	/// Builds a time-series widget that plots the four change counts (created, modified, deleted,
	/// undeleted) on the left axis and alerts on the right axis.
	/// </summary>
	public TimeSeries GetRecentChanges(ISchemeRequestContext context)
	{
		// The URL carries a bindable "days" placeholder and the client's time zone variable rather
		// than fixed values.
		var apiPath = SchemeParts.GetApiPath($"statistics/historyStats(days={BindablePaths.Bind("days")},timeZone={ClientVars.TimeZone})");

		// The period option Values are day counts: 0 for the last hour, 1 for today (selected by
		// default), then 7, 30, 90 and 180.
		var widget = new TimeSeries(context)
		{
			Name = WidgetNames.RecentChanges,
			Title = Strings.Strings.RecentChanges,
			Url = apiPath,
			PropertyPath = "items",
			LineChart = new() { Name = nameof(LineChart).ToCamelCase(), LeftYLabel = Strings.Strings.Changes, RightYLabel = Strings.Strings.Alerts, LeftDataKeys = new[] { "created", "modified", "deleted", "undeleted" }, RightDataKeys = new[] { "alerts" } },
			PeriodOptions = new DropdownOption[] { new() { Key = "lasthour", Text=Strings.Strings.LastHour, Value = 0 }, new() {  Key = "day", Text=Strings.Strings.Today, Selected = true, Value = 1 }, new() { Key="7days", Text=Strings.Strings._7Days, Value = 7 }, new() { Key="30days", Text=Strings.Strings._30Days, Value = 30 }, new() { Key="90days", Text=Strings.Strings._90Days, Value = 90 }, new() { Key="180days", Text=Strings.Strings._180Days, Value = 180 } },

			GalleryImage = new Icon { IconName = "LineChart" }
		};

		return widget;
	}

	/// <summary>
	/// Builds the tenants widget: a list of managed tenants, an empty state with an Add button, and
	/// a footer with Add and View All.
	/// </summary>
	public Activity GetManagedTenants(ISchemeRequestContext context)
	{
		// Matches role claims. FirstOrDefault returns null when the user has none, and the ?. then
		// leaves the footer's UserRole null.
		static bool Predicate(System.Security.Claims.Claim c) => c.Type == System.Security.Claims.ClaimTypes.Role;

		// Two buttons are made so the empty-state one can be restyled with medium, semi-bold text
		// while the footer one keeps the small font.
		var addButton = CreateAddManagedTenantButton(context);
		var emptyTenantsAddButton = CreateAddManagedTenantButton(context);
		var widget = new Activity(context)
		{
			Name = WidgetNames.Tenants,
			Title = Strings.Strings.Office365,
			Items = new UIItem[]
			{
				new BasicList
				{
					// Tenant records are fetched with all fields, and the braces in the item
					// template name fields of each record.
					Name = TenantsList,
					Url = "v0/" + GraphPath.Tenants + "?$select=*",
					ItemTemplate = new ActivityItem
					{
						Title = "{objectName}",
						Icon = new Icon { IconName = "{state|Severity}" },
						Descriptions = new[] { "{errors[0].message}" }
					},
					NoItemsMessage = Strings.Strings.NoOffice365Tenants,
					NoItemsTemplate = new EmptyItem()
					{
						Title = Strings.Strings.EmptyTenantsMessage,
						AddButton = emptyTenantsAddButton.SetFontSize(Contracts.Styles.FontSize.Medium).SetFontWeight(Contracts.Styles.FontWeight.SemiBold),
					},
					MoreItemsText = Strings.Strings.More,
					MoreAction = Actions.Redirect(GraphPath.Tenants),
					NotificationSource = "managedTenant",
					Footer = new Scheme
					{
						UserRole = context.User.Claims.FirstOrDefault(Predicate)?.Value,
						Items = new UIItem[]
						{
							addButton,
							new ActionButton
							{
								Name = CommonButtons.ViewAll,
								Text = Strings.Strings.ViewAll,
								FontSize = Contracts.Styles.FontSize.Small,
								Icon = new Icon
								{
									IconName = clientIcons.Forward,
									FontSize = Contracts.Styles.FontSize.Small
								},
								Action = Actions.Redirect(GraphPath.Tenants),
							}
						},
						Layout = new LayoutItem[]
						{
							new RowLayout
							{
								// These names must equal the Name values of the footer items
								// (CommonButtons.Add and CommonButtons.ViewAll), with a spacer
								// between them.
								Items = new[]
								{
									CommonButtons.Add, WellknownLayouts.HorizontalSpacer, CommonButtons.ViewAll
								}
							}
						}
					}
				}
			},
			TitleSeparator = true,
			Stick = Stick.Bottom,
			GalleryImage = new Icon { IconName = "AADLogo" }
		};

		return widget;
	}

	/// <summary>
	/// Builds the Active Directory widget on the same pattern as the tenants widget, but reads
	/// domains and offers a two-choice Add in the footer.
	/// </summary>
	public Activity GetManagedDomains(ISchemeRequestContext context)
	{
		// Same role-claim match as in GetManagedTenants; no role claim gives a null UserRole.
		static bool Predicate(System.Security.Claims.Claim c) => c.Type == System.Security.Claims.ClaimTypes.Role;

		var addButtonEmpty = CreateAddManagedDomainButton(context);
		var addButton = CreateAddManagedDomainButton(context);

		var widget = new Activity(context)
		{
			Name = WidgetNames.AD,
			Title = Strings.Strings.ActiveDirectory,
			Items = new UIItem[]
			{
				new BasicList
				{
					// Unlike the tenants list, the URL goes through SchemeParts.GetApiPath. The
					// templates come from BindablePaths.Bind, and the ?? "" keeps Title and
					// IconName non-null when Bind returns null.
					Name = "domainsList",
					Url = SchemeParts.GetApiPath(GraphPath.Domains + "?$select=*"),
					ItemTemplate = new ActivityItem
					{
						Title = BindablePaths.Bind("objectName") ?? "",
						Icon = new Icon { IconName = BindablePaths.Bind("state","Severity") ?? "" },
						Descriptions = new[] { BindablePaths.Bind("errors[0].message") },
					},
					NoItemsMessage = Strings.Strings.NoDomains,
					MoreItemsText = Strings.Strings.More,
					MoreAction = Actions.Redirect(GraphPath.Domains),
					NotificationSource = "managedPartition",
					NoItemsTemplate = new EmptyItem
					{
						Title = Strings.Strings.EmptyDomainsTitle,
						AddButton = addButtonEmpty.SetFontSize(Contracts.Styles.FontSize.Medium).SetFontWeight(Contracts.Styles.FontWeight.SemiBold)
					},
					Footer = new Scheme
					{
						UserRole = context.User.Claims.FirstOrDefault(Predicate)?.Value,
								Items = new UIItem[]
								{
									new CommandBarButton
									{
										// The footer Add is a command bar with two entries, one
										// opening the managed-domain wizard and one the
										// managed-partition wizard. It keeps the Name
										// CommonButtons.Add so the row layout below still places
										// it.
										Name = CommonButtons.Add,
										Text = Strings.Strings.Add,
										FontSize = Contracts.Styles.FontSize.Small,
										Icon = new Icon { IconName = clientIcons.Add, FontSize = Contracts.Styles.FontSize.Small },
										Actions = new[] {
											new ActionItem(Actions.ShowClientComponent(ClientWizards.NewManagedDomainWizard, true), Strings.Strings.AddDomain),
											new ActionItem(Actions.ShowClientComponent(ClientWizards.NewManagedPartitionWizard, true), Strings.Strings.AddPartition)
										},
										PermittedRole = "GlobalAdmin"
									},
									new ActionButton
									{
										Name = CommonButtons.ViewAll,
										Text = Strings.Strings.ViewAll,
										FontSize = Contracts.Styles.FontSize.Small,
										Icon = new Icon
										{
											IconName = clientIcons.Forward,
											FontSize = Contracts.Styles.FontSize.Small
										},
										Action = Actions.Redirect(GraphPath.Domains),
									}
								},
						Layout = new LayoutItem[]
						{
							new RowLayout
							{
								// Places Add at the left and View All at the right, with a spacer
								// between them.
								Items = new[]
								{
										CommonButtons.Add, WellknownLayouts.HorizontalSpacer, CommonButtons.ViewAll
								}
							}
						}
					}
				}
			},
			TitleSeparator = true,
			Stick = Stick.Bottom,
			GalleryImage = new Icon { IconName = "Org" },
		};

		return widget;
	}

	/// <summary>
	/// Builds the collection-jobs widget: a list of recent jobs and a centred View All button.
	/// </summary>
	public Activity GetJobs(ISchemeRequestContext context)
	{
		var widget = new Activity(context)
		{
			Name = WidgetNames.Jobs,
			Title = Strings.Strings.CollectionJobs,
			Items = new UIItem[]
			{
				new BasicList
				{
					// The filter keeps the four listed collection-job types and drops disabled
					// jobs, sorts by lastRunDateTime newest first, and returns at most 30 items.
					// The item icon rotates while executionState is running.
					Name = "jobs",
					Url = "v0/" + GraphPath.Jobs + "?$filter=(objectType eq 'cyverex.graph.activeDirectoryDataCollectionJob' or objectType eq 'cyverex.graph.microsoft365DataCollectionJob' or objectType eq 'cyverex.graph.dataCollectionJob' or objectType eq 'cyverex.graph.eventCollectionJob') and (disabled ne true)&$orderby=lastRunDateTime desc&$top=30",
					NoItemsMessage = Strings.Strings.NoJobs,
					ItemTemplate = new ActivityItem
					{
						Title = "{objectName}",
						Icon = new Icon { IconName = "{executionState,lastExecutionResult|JobState}", Rotate = "{executionState==running}" },
						Descriptions = new[] { "{lastRunDateTime|RelativeTime}, {lastRunStats}",
											   "{lastRunErrors[0].message}" },
					},
					MoreItemsText = Strings.Strings.More,
					MoreAction = Actions.Redirect(GraphPath.Jobs),
					NotificationSource = WellknownNotificationSources.Jobs.ToString()
				},
				new ActionButton
				{
					Name = CommonButtons.ViewAll,
					Text = Strings.Strings.ViewAll,
					FontSize = Contracts.Styles.FontSize.Small,
					Icon = new Icon
					{
						IconName = clientIcons.Forward,
						FontSize = Contracts.Styles.FontSize.Small
					},
					Action = Actions.Redirect(GraphPath.Jobs),
				}
			},
			TitleSeparator = true,
			Stick = Stick.Bottom,
			Layout = new LayoutItem[]
			{
				new RowLayout
				{
					// Only View All appears in this row, centred, because this widget has no Add
					// button.
					Items = new[] { CommonButtons.ViewAll },
					JustifyContent = Align.Center
				},
			},
			GalleryImage = new Icon { IconName = "Processing" },
		};

		return widget;
	}

	/// <summary>
	/// Returns a new button on each call, so the empty-state and footer copies are separate
	/// objects. It opens the new-managed-domain wizard and is limited to GlobalAdmin.
	/// </summary>
	private ActionButton CreateAddManagedDomainButton(ISchemeRequestContext context) => new ActionButton
	{
		Name = CommonButtons.Add,
		Text = Strings.Strings.Add,
		FontSize = Contracts.Styles.FontSize.Small,
		Icon = new Icon
		{
			IconName = clientIcons.Add
		},
		Action = Actions.ShowClientComponent(ClientWizards.NewManagedDomainWizard, true),
		PermittedRole = "GlobalAdmin"
	};

	/// <summary>
	/// Same as the domain variant, but opens the new-managed-tenant wizard. GetManagedTenants calls
	/// it twice, once for the footer and once for the empty-state template.
	/// </summary>
	private ActionButton CreateAddManagedTenantButton(ISchemeRequestContext context) => new ActionButton
	{
		Name = CommonButtons.Add,
		Text = Strings.Strings.Add,
		FontSize = Contracts.Styles.FontSize.Small,
		Icon = new Icon
		{
			IconName = clientIcons.Add
		},
		Action = Actions.ShowClientComponent(ClientWizards.NewManagedTenantWizard, true),
		PermittedRole = "GlobalAdmin"
	};
}
