/*
 * Discovers UI scheme and style classes by reflection once, at construction, and serves
 * per-request scheme maps built from them. CacheSchemeTypes keys each style class by responsive
 * mode. It keys each scheme class by a regex path string and stores one type per mode under that
 * key. GetAsync picks the longest key whose regex matches the request path, then creates a style
 * and a scheme for each mode, runs the transformers declared on the scheme and puts each result in
 * its mode slot. The singleton regex built during caching reaches the transformers through the
 * context, and action requests go straight to the action transformer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.Actions;
using Cyverex.ServiceManager.UIScheme.Core.Exceptions;
using Cyverex.ServiceManager.UIScheme.Core.Styles;
using Cyverex.ServiceManager.UIScheme.Scheme;
using Cyverex.ServiceManager.UIScheme.Schemes;
using Cyverex.ServiceManager.UIScheme.Schemes.Attributes;
using Cyverex.ServiceManager.UIScheme.Transformers;

using EnsureThat;

using Microsoft.Extensions.Logging;

using static MoreLinq.Extensions.ForEachExtension;

namespace Cyverex.ServiceManager.UIScheme.Core;

internal class UISchemeService : IUISchemeService
{
    private readonly ILogger<UISchemeService> log;
    private readonly ISchema schema;
    private readonly IWebApplicationInfo appInfo;
    /// <summary>
    /// Keys are regex patterns, compared case-insensitively as dictionary keys; each value maps a
    /// responsive mode to the scheme class registered for that key.
    /// </summary>
    private readonly Dictionary<string, Dictionary<ResponsiveMode, Type>> schemes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds one style class per responsive mode; a second style class in the same mode makes
    /// Dictionary.Add throw during caching.
    /// </summary>
    private readonly Dictionary<ResponsiveMode, Type> styles = new();
    private readonly IEnumerable<IUIComponentTransformer> transformers;
    private readonly IActionTransformer actionTransformer;
    /// <summary>
    /// Set once in CacheSchemeTypes: singletons A and B give \b(^A|^B). It prefixes URL-pattern
    /// keys and is handed to every transformer.
    /// </summary>
    private string singletonsMatchRegex;

    public UISchemeService(ISchema schema, IWebApplicationInfo appInfo, IEnumerable<IUIComponentTransformer> transformers,
        IActionTransformer actionTransformer, ILogger<UISchemeService> log)
    {
        EnsureArg.IsNotNull(transformers, nameof(transformers));
        EnsureArg.IsNotNull(log, nameof(log));
        EnsureArg.IsNotNull(actionTransformer, nameof(actionTransformer));
        this.schema = schema;
        this.appInfo = appInfo;
        this.transformers = transformers;
        this.actionTransformer = actionTransformer;
        this.log = log;

        // Runs in the constructor, so an empty singleton list or a scheme class that fails to load
        // makes service creation fail, not the first request.
        CacheSchemeTypes(typeof(GlobalIds).Assembly);
    }

    public async Task<UISchemeMap> GetAsync(IUISchemeContext context)
    {
        // Among the keys whose regex matches the path, the longest wins, so a key lengthened by a
        // URL pattern beats a shorter one that also matches. With no match, scheme stays null and
        // the method returns null.
        var schemeKey = schemes.Keys.OrderByDescending(k => k.Length)
            .FirstOrDefault(k => Regex.IsMatch(context.SchemePath, k, RegexOptions.IgnoreCase));

        Dictionary<ResponsiveMode, Type>? scheme = null;

        if (schemeKey is not null)
            schemes.TryGetValue(schemeKey, out scheme);
        
        UISchemeMap? result = null;
        try
        {
            if (scheme?.Any() is true)
            {
                // Created before the loop, so if a path exception is thrown partway through, the
                // modes already assigned are still returned.
                result = new UISchemeMap();
                foreach (var mode in scheme.Keys)
                {
                    var schemeType = scheme[mode];
                    // A fresh style and scheme instance are built per request and mode; the scheme
                    // constructor receives the context, the style and settings carrying the
                    // application's root endpoint.
                    var dynStyleInstance = Activator.CreateInstance(styles[mode])!;
                    DynamicUIScheme schemeInstance = (Activator.CreateInstance(scheme[mode], context,
                        dynStyleInstance, new UISchemeSettings
                        {
                            RootEndpointName = appInfo.RootEndpoint
                        })! as DynamicUIScheme)!;

                    // Transformers run against the instance's own Context, not directly against
                    // the context argument.
                    await ApplyTransformers(schemeInstance, schemeInstance.Context);
                    AssignScheme(result, mode, schemeInstance);
                }
            }
        }
        catch (InvalidUISchemePathException e)
        {
            // Only path exceptions are logged and swallowed; any other exception reaches the
            // caller.
            log.LogError(e, "Failed to get ui scheme");
        }

        return result;
    }

    private static void AssignScheme(UISchemeMap result, ResponsiveMode mode, UIScheme schemeInstance)
    {
        switch (mode)
        {
            case ResponsiveMode.Small:
                result.Small = schemeInstance;
                break;
            case ResponsiveMode.Medium:
                result.Medium = schemeInstance;
                break;
            case ResponsiveMode.Large:
                result.Large = schemeInstance;
                break;
            case ResponsiveMode.XLarge:
                result.XLarge = schemeInstance;
                break;
            case ResponsiveMode.XxLarge:
                result.XxLarge = schemeInstance;
                break;
            case ResponsiveMode.XxxLarge:
                result.XxxLarge = schemeInstance;
                break;
            default:
                throw new NotSupportedException($"{mode} is not supported");
        }
    }

    /// <summary>
    /// Maps the namespace segment that directly contains a class to a mode. In X.Schemes.Large.Foo,
    /// "Large" gives Large; a class placed directly in a "Schemes" namespace gives Medium; anything
    /// else throws. Enum.TryParse here is case-sensitive and also accepts numeric strings.
    /// </summary>
    private static ResponsiveMode GetResponseMode(string @namespace)
    {
        if (Enum.TryParse(@namespace, out ResponsiveMode res)) return res;
        return @namespace == "Schemes" ? ResponsiveMode.Medium : throw new InvalidProgramException("UI scheme class namespace must end with one of the responsive mode constants. See enum ResponsiveMode.");
    }

    private void AddScheme(Type schemeType, string schemePath, ResponsiveMode responsiveMode)
    {
        // A later class with the same path and mode replaces the earlier one; other modes under
        // the key are kept.
        if (schemes.ContainsKey(schemePath))
        {
            schemes[schemePath][responsiveMode] = schemeType;
        }
        else
        {
            schemes.Add(schemePath, new Dictionary<ResponsiveMode, Type>
            {
                [responsiveMode] = schemeType
            });
        }
    }

    protected virtual void CacheSchemeTypes(Assembly assembly)
    {
        var rootSchemes = schema.GetSingletons().Select(s => s.Name).ToArray();
        if (rootSchemes is null || !rootSchemes.Any())
        {
            throw new InvalidUISchemeException("Unable to get root namespaces.");
        }
        singletonsMatchRegex = @"\b(" + string.Join("|", rootSchemes.Select(s => "^" + s)) + ")";

        var types = assembly.GetTypes();

        // Styles are cached first because each scheme class below needs the style for its mode
        // before it can be instantiated.
        types.Where(t => t.IsClass && t.GetInterfaces().Any(i => i == typeof(IGlobalStyles))).ForEach(t =>
        {
            var k = GetResponseMode(t.FullName.Split('.').Reverse().Skip(1).First());
            styles.Add(k, t);
        });

        // Only direct subclasses of DynamicUIScheme are picked up; a class that derives from
        // another scheme class is skipped.
        types.Where(t => (t.BaseType == typeof(DynamicUIScheme))).ForEach(t =>
        {
            var responsiveMode = GetResponseMode(t.FullName.Split('.').Reverse().Skip(1).First());
            var instance = (Activator.CreateInstance(styles[responsiveMode])!);
            // This placeholder context has an empty path and is used only to construct the scheme
            // so its Id and UrlPattern can be read.
            var rc = new UISchemeContext(string.Empty, null, false, null, null, null, null, null, null, null, false, true, 0, false, false, null, false);
            if (Activator.CreateInstance(t, rc, instance, new UISchemeSettings()) is not DynamicUIScheme scheme
                || string.IsNullOrWhiteSpace(scheme.Id))
            {
                throw new InvalidProgramException($"Failed to load ui schema from type {t.Name}");
            }

            // A scheme with its own URL pattern is keyed by the singleton regex followed by that
            // pattern. With no pattern, or with the dashboard widget pattern, it is keyed by its
            // Id minus the first "ui-scheme#".Length characters, so "ui-scheme#orders" becomes
            // "orders", which GetAsync then also uses as a regex.
            string schemeKey = singletonsMatchRegex;
            if (scheme.UrlPattern is not null && scheme.UrlPattern != @"dashboard\/widget:.*$")
            {
                schemeKey += scheme.UrlPattern;
                AddScheme(t, schemeKey, responsiveMode);
            }
            else
            {
                AddScheme(t, scheme.Id["ui-scheme#".Length ..], responsiveMode);
            }

            log.LogInformation($"UI scheme {scheme.Id} found.");
        });
    }

    /// <summary>
    /// Walks depth-first, parent before children, and matches on the exact full type name, so
    /// subclasses of componentType are not returned. Results are produced lazily as the caller
    /// iterates.
    /// </summary>
    private IEnumerable<UIComponent> FindComponents(UIComponent component, Type componentType)
    {
        if (component.GetType().FullName == componentType.FullName)
        {
            yield return component;
        }

        var comps = (component as UIContainer)?.Components;
        if (comps is not null && comps.Any())
        {
            foreach (var c in comps)
            {
                foreach (var fc in FindComponents(c, componentType))
                {
                    yield return fc;
                }
            }
        }    
    }

    /// <summary>
    /// For each TransformerAttribute declared directly on the scheme class, finds every component
    /// of that attribute's type in the layout. For each component it awaits the Transform method of
    /// the first registered transformer whose implemented interface has that type as a generic
    /// argument. Reflection is used because that interface is generic in the component type.
    /// </summary>
    private async Task ApplyTransformers(DynamicUIScheme uiScheme, IUISchemeContext context)
    {
        var attrs = uiScheme.GetType().GetCustomAttributes(typeof(TransformerAttribute), false);
        if (attrs.Any())
        {
            foreach (TransformerAttribute tAttr in attrs.OfType<TransformerAttribute>())
            {
                var componentType = tAttr.ComponentType;

                var components = FindComponents(uiScheme.Layout, componentType);
                foreach (var c in components)
                {
                    var transformer = transformers.FirstOrDefault(t => t.GetType().GetInterfaces().Any(i => i.GenericTypeArguments.Contains(componentType)));
                    var method = transformer.GetType().GetInterfaces().FirstOrDefault(i => i.GenericTypeArguments.Contains(componentType)).GetMethod("Transform")!;
                    // Transformers read the singleton regex from the context, so it must be set
                    // before each call.
                    context.SingletonsMatchRegex = singletonsMatchRegex;
                    await (Task)method.Invoke(transformer, new object[] { c, context, uiScheme })!;
                }
            }
        }
    }
    public Task<UIAction> GetAction(IUISchemeContext context)
    {
        return actionTransformer.GetAction(context);
    }
}
