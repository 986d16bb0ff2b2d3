/*
 * Builds a labelled, initially empty container for a complex property: a Label followed by a Div
 * with no children, both inside a wrapping column flex layout. The part's id and the inner
 * container's id come from the same property name with the suffixes "mv" and "c".
 */
using System;
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.BasicInputs;
using Cyverex.ServiceManager.UIScheme.Core.Containers;
using Cyverex.ServiceManager.UIScheme.Core.Styles;
using EnsureThat;
using FlexWrap = Cyverex.ServiceManager.UIScheme.Core.Styles.FlexWrap;

namespace Cyverex.ServiceManager.UIScheme.Schemes.Parts
{
    public class MultiEnumValueComponent : UIPart
    {
        private readonly string containerId;

        public MultiEnumValueComponent(IUISchemeContext context, string displayName)
        {
            // These checks run before any id is built, because GetId and the label fallback both
            // use ComplexPropertyName; a null context or a blank property name or parent context
            // id throws here.
            EnsureArg.IsNotNull(context, nameof(context));
            EnsureArg.IsNotEmptyOrWhiteSpace(context.ComplexPropertyName, nameof(context.ComplexPropertyName));
            EnsureArg.IsNotEmptyOrWhiteSpace(context.ParentContextId, nameof(context.ParentContextId));

            Id = context.GetId(context.ComplexPropertyName, "mv");

            containerId = context.GetId(context.ComplexPropertyName, "c");

            Components = new UIComponent[]
            {
                new Label
                {
                    // Only a null displayName falls back to the property's display name; an empty
                    // string is kept as given.
                    Text = displayName ?? context.ComplexPropertyName.ToDisplayName(),
                    ShowCopyButton = false,
                },
                new Div
                {
                    Id = containerId,
                    Components = Array.Empty<UIComponent>(),
                    Style = new CssStyle
                    {
                        FlexWrap = FlexWrap.Wrap,
                        AlignItems = AlignItems.FlexStart,
                        Display = Display.Flex,
                        FlexFlow = "column",
                    },
                },
            };

            Style = new CssStyle
            {
                FlexWrap = FlexWrap.Wrap,
                AlignItems = AlignItems.FlexStart,
                Display = Display.Flex,
                FlexFlow = "column",
            };
        }
    }
}
