/*
 * Builds the login page as a full-viewport flex container with a background image, centring one
 * 450px section that holds a LoginForm. The settings object supplies the image URL prefix and is
 * also handed to the form.
 */
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.Containers;
using Cyverex.ServiceManager.UIScheme.Core.Styles;
using Cyverex.ServiceManager.UIScheme.Schemes.Forms;

namespace Cyverex.ServiceManager.UIScheme.Schemes
{
    public class LoginScheme : DynamicUIScheme
    {

        public LoginScheme(IUISchemeContext context, IGlobalStyles styles, UISchemeSettings uISchemeSettings)
            : base(context, styles, uISchemeSettings)
        {
            // RootEndpointName is joined directly to "themes/backgrounds/logo.png" with no
            // separator, so a value of "/sm/" gives "/sm/themes/backgrounds/logo.png". Without a
            // trailing slash the path would run together.
            Layout = new Div
            {
                Style = new CssStyle()
                {
                    Background = $"url('{uISchemeSettings.RootEndpointName}themes/backgrounds/logo.png') no-repeat fixed center",
                    Display = Display.Flex,
                    Height = "100vh",
                    AlignItems = AlignItems.Center,
                    JustifyContent = JustifyContent.Center,
                    BackgroundSize = "cover"
                },
                Components = new[]
                {
                    new Section()
                    {
                        // The form receives the same settings object and the context's IsHttp
                        // flag.
                        Components = new[]
                        {
                            new LoginForm(uISchemeSettings, context.IsHttp)
                        },
                        Style = new CssStyle()
                        {
                            Width="450px",
                            Padding = "10px"
                        }
                    }
                }
            };
        }
    }
}
