/*
 * Admin variant of the UI scheme service: it passes every dependency unchanged to the base service
 * and changes only which assembly scheme types are cached from.
 */
using System.Collections.Generic;
using System.Reflection;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Transformers;
using Microsoft.Extensions.Logging;

namespace Cyverex.ServiceManager.UIScheme
{
    internal class AdminUISchemeService : UISchemeService, IAdminUISchemeService
    {
        public AdminUISchemeService(ISchema schema, IWebApplicationInfo appInfo, IEnumerable<IUIComponentTransformer> transformers, IActionTransformer actionTransformer, ILogger<UISchemeService> log) 
            : base(schema, appInfo, transformers, actionTransformer, log) { }

        /// <summary>
        /// Ignores the assembly argument and always caches from the assembly that defines
        /// Schemes.GlobalIds.
        /// </summary>
        protected override void CacheSchemeTypes(Assembly assembly) => base.CacheSchemeTypes(typeof(Schemes.GlobalIds).Assembly);
    }
}
