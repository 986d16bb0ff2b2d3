/*
 * Registers the UI scheme services in a dependency injection container, all of them as singletons.
 * Each component transformer is registered under its own generic interface. They are then gathered
 * into one IEnumerable<IUIComponentTransformer> that resolves those same registrations, so
 * consumers of either form get the same instances. Grid action factories and command bar action
 * transformers need per-call arguments, so they are exposed as singleton delegates that build a
 * new object on each call. Primitive property transformers are not listed by hand but found by
 * scanning an assembly.
 */
using System.Linq;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Cyverex.ServiceManager.UIScheme.Transformers;
using Cyverex.ServiceManager.UIScheme.Transformers.FormControlTransformers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OData.Edm;
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.Themes;
using Cyverex.ServiceManager.Schema.Contracts;
using System.Reflection;
using MoreLinq.Extensions;
using Cyverex.ServiceManager.UIScheme.Core.Commands;
using Cyverex.ServiceManager.UIScheme.Core.Containers;
using Cyverex.ServiceManager.UIScheme.Core.Lists;
using Cyverex.ServiceManager.UIScheme.Parts;
using Cyverex.ServiceManager.UIScheme.Core.Forms;
using Cyverex.ServiceManager.UIScheme.Schemes.Parts;
using Cyverex.ServiceManager.UIScheme.Schemes.Forms;
using Cyverex.ServiceManager.Provider.Contracts;

namespace Cyverex.ServiceManager.UIScheme.DependencyInjection
{
    public static class ServiceCollectionExtension
    {
        /// <summary>
        /// Adds registrations on every call without checking for existing ones. Calling it twice
        /// registers duplicates: single resolutions get the last registration, and the scanned
        /// primitive transformers appear twice in any enumeration of them.
        /// </summary>
        public static IServiceCollection AddUIScheme(this IServiceCollection services)
        {
            // The IEnumerable<IUIComponentTransformer> registration lists eleven transformers and
            // resolves each through its generic interface instead of constructing it. A new
            // component transformer must therefore be added both as a generic registration and to
            // that array before enumerating consumers can see it. The CommandBarActionsTransformer
            // delegate resolves IExternalRequestService and the grid action factory delegate from
            // the provider only when it is invoked. If IExternalRequestService is not registered,
            // the error therefore shows up as an exception on the first call, not here.
            services.AddSingleton<IUISchemeService, UISchemeService>()
                    .AddSingleton<IAdminUISchemeService, AdminUISchemeService>()
                    .AddSingleton<IUIThemeService, UIThemeService>()
                    .AddSingleton<IEdmTypeToUIConverter, EdmTypeToUIConverter>()
                    .AddSingleton<IEnumTypeConverter, EnumTypeConverter>()
                    .AddSingleton<IUIComponentTransformer<DetailsList>, EdmGridTransformer>()
                    .AddSingleton<IUIComponentTransformer<NewObjectForm>, NewObjectFormTransformer>()
                    .AddSingleton<IUIComponentTransformer<PropertiesPanel>, PropertiesPanelTransformer>()
                    .AddSingleton<IUIComponentTransformer<GeneralPropertiesTab>, GeneralPropertiesTabTransformer>()
                    .AddSingleton<IUIComponentTransformer<NavigationPropertyTab>, NavigationPropertyTabTransformer>()
                    .AddSingleton<IUIComponentTransformer<DynamicPropertiesTab>, DynamicPropertiesTabTransformer>()
                    .AddSingleton<IUIComponentTransformer<ConfirmDeletionForm>, ConfirmDeletionFormTransformer>()
                    .AddSingleton<IUIComponentTransformer<UserMenu>, UserMenuTransformer>()
                    .AddSingleton<IUIComponentTransformer<PageContent>, PageContentTransformer>()
                    .AddSingleton<IUIComponentTransformer<CommandBar>, CommandBarTransformer>()
                    .AddSingleton<IUIComponentTransformer<ComplexPropertyPart>, ComplexPropertyTransformer>()
                    .AddSingleton<IUIObjectSchemaFactory, UIObjectSchemaFactory>()
                    .AddSingleton<IEnumerable<IUIComponentTransformer>>(f => new IUIComponentTransformer[]
                    {
                        f.GetRequiredService<IUIComponentTransformer<CommandBar>>(),
                        f.GetRequiredService<IUIComponentTransformer<DetailsList>>(),
                        f.GetRequiredService<IUIComponentTransformer<NewObjectForm>>(),
                        f.GetRequiredService<IUIComponentTransformer<PropertiesPanel>>(),
                        f.GetRequiredService<IUIComponentTransformer<ConfirmDeletionForm>>(),
                        f.GetRequiredService<IUIComponentTransformer<UserMenu>>(),
                        f.GetRequiredService<IUIComponentTransformer<PageContent>>(),
                        f.GetRequiredService<IUIComponentTransformer<GeneralPropertiesTab>>(),
                        f.GetRequiredService<IUIComponentTransformer<NavigationPropertyTab>>(),
                        f.GetRequiredService<IUIComponentTransformer<DynamicPropertiesTab>>(),
                        f.GetRequiredService<IUIComponentTransformer<ComplexPropertyPart>>(),
                    }.AsEnumerable())
                    .AddSingleton<Func<OperationSpecifier[], IEdmEntityType, IEnumerable<effectiveAnnotation>, IUISchemeContext, string, string, IGridActionFactory>>
                        (sp => (actionSpecifiers, edmEntityType, actionAnnotations, context, parentContextId, parentGridId) => new GridActionFactory(actionSpecifiers, edmEntityType, actionAnnotations, context, parentContextId, parentGridId))
                    .AddSingleton<Func<CommandBar, ISchema, DynamicUIScheme, IEdmEntityType, IUISchemeContext, ICommandBarActionsTransformer>>
                        (sp => (commandBar, scheme, dynamicUIScheme, edmEntityType, context) => new CommandBarActionsTransformer(sp.GetRequiredService<IExternalRequestService>(), commandBar, scheme, dynamicUIScheme, edmEntityType, context, sp.GetRequiredService<Func<OperationSpecifier[], IEdmEntityType, IEnumerable<effectiveAnnotation>, IUISchemeContext, string, string, IGridActionFactory>>()))
                    .AddSingleton<IActionTransformer, ActionTransformer>();

            // Finds every class in the assembly holding PrimitivePropertyTransformer that
            // implements IPrimitivePropertyTransformer and is neither an interface nor abstract.
            // Each is registered as a singleton under that interface, so resolving
            // IEnumerable<IPrimitivePropertyTransformer> yields all of them without listing them
            // here.
            typeof(PrimitivePropertyTransformer).Assembly.GetTypes()
                .Where(t => typeof(IPrimitivePropertyTransformer).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract)
                .ToArray().ForEach(t => services.AddSingleton(typeof(IPrimitivePropertyTransformer), t));

            // Registered under its own class rather than an interface, so consumers must request
            // PrimitivePropertyTransformersSet directly.
            services.AddSingleton<PrimitivePropertyTransformersSet>();

            // Returns the same collection so further registrations can be chained.
            return services;
        }
    }
}
