/*
 * Collects the parts of a data query (selected properties, expanded items with their own
 * selections, ordering and filter strings) and turns them into an array of query options. Callers
 * fill an instance through the constructors and Add methods, may fold in another instance with
 * Merge, and call BuildOptions last. The remaining classes are plain holders for job data.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;

namespace Cyverex.ServiceManager.Jobs.Contracts;

public class QueryParameters
{
	private HashSet<string> selection = new HashSet<string>();

	private List<ExpandOptionItem> expansion = new List<ExpandOptionItem>();

	List<OrderValue> orderProps = new List<OrderValue>();

	List<string> filters = new List<string>();

	/// <summary>
	/// Recomputed on each read by combining the stored filter strings with Filter.And.
	/// </summary>
	public string Filter => Cyverex.ServiceManager.Provider.Contracts.Filter.And(filters);

	public IEnumerable<string> Selection => selection;

	public IEnumerable<ExpandOptionItem> Expansion => expansion;

	public IEnumerable<string> OrderProperties => orderProps.Select((OrderValue c) => c.Property);

	public IEnumerable<OrderValue> OrderValues => orderProps;

	public QueryParameters()
	{
	}

	/// <summary>
	/// Assigns the source's collections rather than copying them, so both instances share state and
	/// an Add call on either is seen by the other.
	/// </summary>
	public QueryParameters(QueryParameters source)
	{
		selection = source.selection;
		expansion = source.expansion;
		orderProps = source.orderProps;
		filters = source.filters;
	}

	public QueryParameters(IEnumerable<string> selection)
	{
		if (selection != null)
		{
			AddSelection(selection);
		}
	}

	/// <summary>
	/// Options come out in a fixed order (select, order, expand, filter), each only when it has
	/// content, so an empty instance yields an empty array.
	/// </summary>
	public QueryOption[] BuildOptions()
	{
		List<QueryOption> options = new List<QueryOption>();
		if (selection.Any())
		{
			options.Add(new SelectOption(selection));
		}
		if (OrderProperties.Any())
		{
			options.Add(new OrderOption(OrderValues));
		}
		if (Expansion.Any())
		{
			options.Add(new ExpandSelectedOption(Expansion));
		}
		string filter = Filter;
		if (!filter.IsEmpty())
		{
			options.Add(new FilterOption(filter));
		}
		return options.ToArray();
	}

	/// <summary>
	/// Goes through the Add methods, so an order property already present keeps its position and
	/// direction, and an identical filter string is not added twice.
	/// </summary>
	public void Merge(QueryParameters source)
	{
		AddSelection(source.selection);
		foreach (ExpandOptionItem item in source.expansion)
		{
			AddExpansion(item);
		}
		foreach (OrderValue orderProp in source.orderProps)
		{
			AddOrder(orderProp.Property, orderProp.Direction);
		}
		foreach (string filter in source.filters)
		{
			AddFilter(filter);
		}
	}

	public void AddSelection(IEnumerable<string> props)
	{
		if (props != null && props.Any())
		{
			selection.UnionWith(props);
		}
	}

	public void AddFilter(string filter)
	{
		// List.Contains uses exact string equality, so filters differing only in case are both
		// kept.
		if (!filter.IsEmpty() && !filters.Contains(filter))
		{
			filters.Add(filter);
		}
	}

	/// <summary>
	/// Entries that OrderValue.TryParse recognizes keep their parsed direction; the rest get
	/// defaultDirection. The first occurrence of a property wins.
	/// </summary>
	public void AddOrder(IEnumerable<string> props, orderByDirection defaultDirection)
	{
		if (props == null || !props.Any())
		{
			return;
		}
		foreach (string item in props)
		{
			OrderValue orderValue = OrderValue.TryParse(item);
			if (orderValue != null)
			{
				AddOrder(orderValue.Property, orderValue.Direction);
			}
			else
			{
				AddOrder(item, defaultDirection);
			}
		}
	}

	/// <summary>
	/// Returns false only when the property is already ordered; an empty property adds nothing but
	/// still returns true.
	/// </summary>
	public bool AddOrder(string property, orderByDirection direction)
	{
		if (!property.IsEmpty())
		{
			if (orderProps.Any((OrderValue c) => c.Property.Is(property)))
			{
				return false;
			}
			orderProps.Add(new OrderValue(property, direction));
		}
		return true;
	}

	/// <summary>
	/// With orders [a, b, c], SetFirstOrder("c", d) removes c and inserts it at index 0 with
	/// direction d, giving [c, a, b]. If name is already first, only its direction changes.
	/// </summary>
	public void SetFirstOrder(string name, orderByDirection direction)
	{
		int index = orderProps.FindIndex((OrderValue c) => c.Property.Is(name));
		switch (index)
		{
			case 0:
				orderProps[0].Direction = direction;
				break;
			case -1:
				orderProps.Insert(0, new OrderValue(name, direction));
				break;
			default:
				orderProps.RemoveAt(index);
				orderProps.Insert(0, new OrderValue(name, direction));
				break;
		}
	}

	/// <summary>
	/// For an already expanded property, a non-empty existing selection is unioned with the new
	/// one, or emptied when the new item selects nothing. An existing empty selection is left
	/// unchanged. A new item is stored as the caller's object.
	/// </summary>
	public void AddExpansion(IEnumerable<ExpandOptionItem> items)
	{
		if (items == null || !items.Any())
		{
			return;
		}
		foreach (ExpandOptionItem item in items)
		{
			ExpandOptionItem expandOptionItem = expansion.FirstOrDefault((ExpandOptionItem c) => c.Property.Is(item.Property));
			if (expandOptionItem != null)
			{
				IEnumerable<string> selected = expandOptionItem.Selected;
				if (selected != null && selected.Any())
				{
					IEnumerable<string> addedSelection = item.Selected;
					if (addedSelection != null && addedSelection.Any())
					{
						expandOptionItem.Selected = expandOptionItem.Selected.Concat(item.Selected).ToHashSet();
					}
					else
					{
						expandOptionItem.Selected = Enumerable.Empty<string>();
					}
				}
			}
			else
			{
				expansion.Add(item);
			}
		}
	}

	/// <summary>
	/// Same merge rules as the list overload, applied to a single item.
	/// </summary>
	public void AddExpansion(ExpandOptionItem item)
	{
		ExpandOptionItem expandOptionItem = expansion.FirstOrDefault((ExpandOptionItem c) => c.Property.Is(item.Property));
		if (expandOptionItem != null)
		{
			IEnumerable<string> selected = expandOptionItem.Selected;
			if (selected == null || !selected.Any())
			{
				return;
			}
			IEnumerable<string> addedSelection = item.Selected;
			if (addedSelection != null && addedSelection.Any())
			{
				expandOptionItem.Selected = expandOptionItem.Selected.Concat(item.Selected).ToHashSet();
			}
			else
			{
				expandOptionItem.Selected = Enumerable.Empty<string>();
			}
		}
		else
		{
			expansion.Add(item);
		}
	}
}

public class ReceiverDataParams
{
	public string[]? Properties { get; set; }
}

public class RuleExecutionRecords
{
	public executionRecord? RuleRecord { get; set; }

	public actionRecord[]? ActionRecords { get; set; }

	public actionConfig[]? ActionConfigs { get; set; }
}

/// <summary>
/// Groups the items, request path and query parameters of one job action; each may be null.
/// </summary>
public class JobActionData
{
	public IEnumerable<GraphObject>? Items { get; set; }

	public IRequestPath? Path { get; set; }

	public QueryParameters? QueryParams { get; set; }
}
