/*
 * Builds dashboard payloads as dynamic objects from "dashboardSettings" records loaded through the
 * request service. Each record is either a widget, whose JSON data becomes an ExpandoObject, or a
 * layout, deserialized into a GridLayout. GetAllWidgetsAsync drops records that fail the license
 * check and folds every layout that has items and categories into one. GetAsync picks a single
 * layout for the named dashboard, or uses the layout it was given, and trims the widgets and the
 * layout to match each other. Both pass their result to GetBoard, which stamps the scheme version
 * and user role onto the board and its nested items.
 */
using System.Dynamic;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.JsonScheme.Contracts.Base;
using Cyverex.ServiceManager.JsonScheme.Contracts.Layout;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using Cyverex.ServiceManager.JsonScheme.Strings;
using Cyverex.ServiceManager.Licensing.Contracts.Services;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using IJsonSerializer = Cyverex.ServiceManager.Provider.Contracts.Serialization.IJsonSerializer;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.UI;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using MoreLinq.Extensions;


namespace Cyverex.ServiceManager.JsonScheme.Logic.Dashboard;

public class DashboardService : IDashboardService
{
	private const string DefaultDashboardId = "default";
	private readonly ISchemeRequestContext context;
	private readonly IJsonSerializer jsonSerializer;
	private readonly ILicenseCheck licenseCheck;
	private readonly ILogger<DashboardService> log;
	private readonly IRequestService requestService;
	private readonly ISchema schema;
	private static readonly string EntitySetPath = "EntitySetPath".ToCamelCase();
	private static readonly string SchemeProp = "Scheme".ToCamelCase();
	private static readonly string TargetTypeProp = "TargetType".ToCamelCase();

	public DashboardService(
		IRequestService requestService,
		IJsonSerializer jsonSerializer,
		ILicenseCheck licenseCheck,
		ISchemeRequestContext context,
		ISchema schema,
		ILogger<DashboardService> log)
	{
		this.licenseCheck = licenseCheck;
		this.context = context;
		this.schema = schema;
		this.requestService = requestService;
		this.jsonSerializer = jsonSerializer;
		this.log = log;
	}

	public async Task<object> GetAllWidgetsAsync()
	{
		var settings = await GetDashboardSettings(true);

		// Records with more categories come first, then lower order. For example, a record with 2
		// categories and order 5 sorts before one with no categories and order 1.
		var widgets = settings
			.Where(a => a.type == dashboardSettingsType.widget && !String.IsNullOrEmpty(a.data))
			.OrderByDescending(a => a.categories?.Length ?? 0)
			.ThenBy(a => a.order)
			.Select(a => jsonSerializer.Deserialize<ExpandoObject>(a.data))
			.ToArray();

		var layout = settings
			.Where(a => a.type == dashboardSettingsType.layout && !String.IsNullOrEmpty(a.data))
			.OrderByDescending(a => a.categories?.Length ?? 0)
			.ThenBy(a => a.order)
			.Select(a =>
			{
				var l = jsonSerializer.Deserialize<GridLayout>(a.data);
				return l;
			})
			.Where(a => a.Items?.Any() == true && a.Categories?.Any() == true).ToArray();

		var outLayout = new GridLayout();
		// The layouts are combined with GridLayout's + operator, in the sort order above.
		layout.ForEach(l =>
		{
			outLayout += l;
		});

		return GetBoard(widgets, outLayout);
	}

	public async Task<object> GetAsync(string dashboard, GridLayout savedLayout)
	{
		// Unlike GetAllWidgetsAsync, this path does not filter records by license.
		var settings = await GetDashboardSettings();

		var isDefault = IsDefault(dashboard);

		GridLayout? outLayout;

		if (savedLayout == null)
		{
			// For a named dashboard, this takes the first layout with items whose category value
			// equals the name. For the default dashboard, it takes the first layout with no
			// category named "Feature", ignoring case; a layout without categories also qualifies.
			// Null means no layout matched.
			outLayout = settings
				.Where(a => a.type == dashboardSettingsType.layout && !String.IsNullOrEmpty(a.data))
				.OrderByDescending(a => a.categories?.Length ?? 0)
				.ThenBy(a => a.order)
				.Select(a =>
				{
					var l = jsonSerializer.Deserialize<GridLayout>(a.data);
					l.Name = a.name;
					return l;
				})
				.Where(a => a.Items?.Any() == true)
				.FirstOrDefault(
					l => !isDefault ?
					l.Categories?.Any(c => c.value.Equals(dashboard)) == true : l.Categories?.Any(c => c.name.Equals("Feature", StringComparison.OrdinalIgnoreCase)) != true);
		}
		else
			outLayout = savedLayout;

		var widgets = settings
			.Where(a => a.type == dashboardSettingsType.widget && !String.IsNullOrEmpty(a.data))
			.OrderByDescending(a => a.categories?.Length ?? 0)
			.ThenBy(a => a.order)
			.Select(a => jsonSerializer.Deserialize<ExpandoObject>(a.data))
			.ToArray();

		// Only widgets whose Name matches a layout item are kept. With no layout, the result is
		// empty.
		var filteredWidgets = widgets.Where(w => outLayout?.Items?.Any(name => w.GetValue<string>("Name").Is(name)) == true).ToArray();

		if (outLayout != null)
		{
			outLayout.Items = outLayout.Items.Where(name => filteredWidgets.FirstOrDefault(w => w.GetValue<string>("Name").Is(name)) != null).ToArray();

			outLayout.Sizes.Keys.ToList().ForEach(l =>
			{
				outLayout.Sizes[l] = outLayout.Sizes[l].Where(s => outLayout.Items.Contains(s.I)).ToArray();
			});
		}

		return GetBoard(filteredWidgets, outLayout);
	}

	private ExpandoObject GetBoard(ExpandoObject[] widgets, GridLayout layout)
	{
		var board = new ExpandoObject();

		if (layout != null)
			board.TrySetValue("Layout", new[] { layout });

		board.TrySetValue("Items", widgets);

		// Uses the first role claim, or null if the user has none.
		string? userRole = context.User.Claims.FirstOrDefault(c => c.Type == System.Security.Claims.ClaimTypes.Role)?.Value;
		int schemeVersion = context.AppInfo.JsonShemeVersion;

		// Recurses through the Items of each level, so every nested scheme gets the same Version
		// and UserRole as the board.
		void FillScheme(ExpandoObject scheme)
		{
			scheme.TrySetValue("Version", schemeVersion);
			scheme.TrySetValue("UserRole", userRole);

			var items = scheme.GetValue<IEnumerable<ExpandoObject>>("Items");
			if(items!=null)
				items.ForEach(a=>FillScheme(a));

		};

		if(layout!=null)
			board.TrySetValue("Title", layout.Name);

		board.TrySetValue("Type", "dashboard");

		FillScheme(board);

		return board;
	}

	private async Task<List<dashboardSettings>> GetDashboardSettings(bool skipNotLicensed=false)
	{
		const string settingsEntitySetName = "dashboardSettings";
		List<dashboardSettings> settingsItems = await requestService.SearchAllAsync<dashboardSettings>(settingsEntitySetName);

		// Licensing is checked one record at a time and preserves the original order.
		if(skipNotLicensed)
		{
			var filtered = new List<dashboardSettings>();
			foreach(var sett in settingsItems)
				if(await IsLicensedAsync(sett))
					filtered.Add(sett);

			return filtered;
		}

		return settingsItems;
	}

	/// <summary>
	/// Null, empty, whitespace-only and "Default" in any case all count as the default dashboard.
	/// </summary>
	private bool IsDefault(string name) => String.IsNullOrWhiteSpace(name) || name.Equals(DefaultDashboardId, StringComparison.OrdinalIgnoreCase);

	private async Task<bool> IsLicensedAsync(dashboardSettings setting)
	{
		// A record without licensing tiers is always allowed. Otherwise one valid tier is enough,
		// and the check stops at the first one.
		if(setting.licensingTiers?.Any() != true)
			return true;

		foreach(var tier in setting.licensingTiers)
			if(await licenseCheck.IsValidFeatureAsync(tier.feature, tier.level))
				return true;

		log.LogDebug($"Dashboars settings is excluded due to licensing {setting?.name}");

		return false;
	}
}
