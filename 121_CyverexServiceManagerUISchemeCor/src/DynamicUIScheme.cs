/*
 * Base for schemes tied to a URL: the constructor derives SchemePath and Context from the parent
 * context and stores the given styles and settings. With a non-blank suffix pattern, the suffix is
 * cut from the end of the parent path and a child context is created for it, flagged as new when
 * no object id is found. Otherwise the parent's path and context are reused as they are.
 */
using Cyverex.ServiceManager.UIScheme.Core.Extentions;
using Cyverex.ServiceManager.UIScheme.Core.Styles;
using Newtonsoft.Json;
using System.Text.RegularExpressions;

namespace Cyverex.ServiceManager.UIScheme.Core
{
    public abstract class DynamicUIScheme : UIScheme
    {
        protected readonly UISchemeSettings uISchemeSettings;

        protected DynamicUIScheme(IUISchemeContext parentContext, IGlobalStyles styles, UISchemeSettings uISchemeSettings)
        {
            // CutUrlPattern and UrlSuffix are virtual and read here, before any derived
            // constructor body runs.
            if (!string.IsNullOrWhiteSpace(CutUrlPattern))
            {
                // For example, suffix "/edit" gives "\/edit$", turning "orders/5/edit" into
                // "orders/5".
                SchemePath = Regex.Replace(parentContext.SchemePath, CutUrlPattern, string.Empty, RegexOptions.IgnoreCase);
                var objectId = SchemePath.GetObjectId();
                Context = parentContext.CreateChildContext(SchemePath, isNewObject: string.IsNullOrWhiteSpace(objectId));
            }
            else
            {
                SchemePath = parentContext.SchemePath;
                Context = parentContext;
            }

            GlobalStyles = styles;

            this.uISchemeSettings = uISchemeSettings;
        }

        [JsonIgnore]
        public IUISchemeContext Context { get; protected set; }

        [JsonIgnore]
        public virtual string CutUrlPattern { get => UrlPatternExtentions.GetCutUrlPattern(UrlSuffix); }

        [JsonIgnore]
        public IGlobalStyles GlobalStyles { get; set; }

        [JsonIgnore]
        public string SchemePath { get; }

        [JsonIgnore]
        public virtual string UrlPattern { get => UrlPatternExtentions.GetUrlPattern(UrlSuffix); }

        [JsonIgnore]
        public virtual string UrlSuffix { get; }
    }
}
