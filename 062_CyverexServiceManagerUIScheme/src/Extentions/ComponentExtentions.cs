/*
 * Searches and edits trees of UI components and of handlers. Components nest through UIContainer
 * children, and handlers nest through a ConditionalHandler's inner handler and a BatchHandler's
 * list. Lookups walk these trees recursively, while removal deletes the matching reference from
 * the scheme's layout.
 */
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.UIScheme.Extentions;

internal static class ComponentExtentions
{
	public static void RemoveFromScheme(this Core.UIScheme scheme, UIComponent component)
	{
		foreach (var layoutComponent in scheme.Layout.Components)
		{
			if (layoutComponent is UIContainer container && RemoveFromSchemeContainer(container, component))
			{
				break;
			}
			else if (layoutComponent == component)
			{
				scheme.Layout.RemoveChild(component);
				break;
			}
		}
	}
	/// <summary>
	/// Only components whose runtime type is exactly T match, so subclasses of T are skipped; a
	/// null predicate accepts every component of that type.
	/// </summary>
	public static IEnumerable<T> FindComponents<T>(this IEnumerable<UIComponent> components, Func<T, bool> predicate = null)
		where T : UIComponent
	{
		var foundComponents = new List<T>();
		FindComponents(components, predicate, foundComponents);
		return foundComponents;
	}
	public static T FindComponent<T>(this IEnumerable<UIComponent> components, Func<T, bool> predicate)
		where T : UIComponent => components.FindComponents(predicate).FirstOrDefault();
	public static T FindFirstComponent<T>(this IEnumerable<UIComponent> components)
		where T : UIComponent => components.FindComponents<T>().FirstOrDefault();
	/// <summary>
	/// Containers are searched before the components at their own level, and each level's matches
	/// are inserted at the front of the shared list. For top-level [X{p}, Y{q}, r] the result is
	/// [r, q, p], so outer levels come first and later siblings' descendants come before earlier
	/// ones.
	/// </summary>
	private static void FindComponents<T>(IEnumerable<UIComponent> components, Func<T, bool> predicate, List<T> foundComponents)
		where T : UIComponent
	{
		foreach (var comp in components.OfType<UIContainer>())
		{
			FindComponents(comp.Components, predicate, foundComponents);
		}

		var curComponents = components.Where(t => t.GetType() == typeof(T) && (predicate == null || predicate((T)t)));
		if (curComponents.Any())
		{
			foundComponents.InsertRange(0, curComponents.Cast<T>());
		}
	}
	public static IEnumerable<UIComponent> AddToTail(this IEnumerable<UIComponent> components, UIComponent newComponent)
	{
		return components.Concat(new[] { newComponent });
	}
	public static IEnumerable<UIComponent> AddToHead(this IEnumerable<UIComponent> components, UIComponent newComponent)
	{
		return new[] { newComponent }.Concat(components);
	}
	public static Handler FindHandler(this Handler handler, string name)
	{
		return FindHandlerRecursive(handler, name);
	}
	public static Handler[] FindHandlers(this Handler handler, string name)
	{
		var list = new List<Handler>();
		FindHandlers(handler, ref list, name);
		return list.ToArray();
	}
	public static Handler[] FindHandlers(this IEnumerable<Handler> handlers, string name)
	{
		var list = new List<Handler>();
		foreach (var handler in handlers)
		{
			FindHandlers(handler, ref list, name);
		}
		return list.ToArray();
	}

	#region Privates
	/// <summary>
	/// Returning right after RemoveChild keeps the foreach from going on over the collection it
	/// just changed.
	/// </summary>
	private static bool RemoveFromSchemeContainer(UIContainer container, UIComponent component)
	{
		foreach (var subcomponent in container.Components)
		{
			if (subcomponent == component)
			{
				container.RemoveChild(subcomponent);
				return true;
			}
			if (subcomponent is UIContainer subcontainer)
			{
				RemoveFromSchemeContainer(subcontainer, component);
			}
		}

		return false;
	}
	/// <summary>
	/// Depth-first search that returns the first handler with the given name, or null; a handler's
	/// own name is checked before its nested handlers.
	/// </summary>
	private static Handler FindHandlerRecursive(Handler h, string name)
	{
		if (h?.Name == name)
		{
			return h;
		}
		else if (h is ConditionalHandler ch)
		{
			return FindHandlerRecursive(ch.Handler, name);
		}
		else if (h is BatchHandler bh)
		{
			foreach (var handler in bh.Handlers)
			{
				var found = FindHandlerRecursive(handler, name);
				if (found != null)
				{
					return found;
				}
			}
		}

		return null;
	}
	/// <summary>
	/// Unlike the single lookup, this keeps descending below a match, so a handler and its
	/// descendants that share the name are all collected, parent first.
	/// </summary>
	private static void FindHandlers(Handler h, ref List<Handler> list, string name)
	{
		if (h?.Name == name)
		{
			list.Add(h);
		}

		if (h is ConditionalHandler ch)
		{
			FindHandlers(ch.Handler, ref list, name);
		}
		else if (h is BatchHandler bh)
		{
			foreach (var handler in bh.Handlers)
			{
				FindHandlers(handler, ref list, name);
			}
		}
	}
	#endregion
}
