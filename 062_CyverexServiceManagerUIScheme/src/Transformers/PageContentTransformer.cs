/*
 * Prepares page content for the UI scheme by putting a singletons-match pattern from the external
 * request service in front of its scheme path regex, and linking it to the context's parent
 * component. The source instance is changed in place and returned.
 */
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.Core.Containers;
using Cyverex.ServiceManager.UIScheme.Extentions;
using EnsureThat;
using System;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.UIScheme.Transformers
{
   internal class PageContentTransformer : IUIComponentTransformer<PageContent>
   {
      private readonly IExternalRequestService requestService;

      public PageContentTransformer(IExternalRequestService requestService)
      {
         EnsureArg.IsNotNull(requestService);

         this.requestService = requestService;
      }

      public async Task<PageContent> Transform(PageContent source, IUISchemeContext context, DynamicUIScheme dynamicUIScheme)
      {
         EnsureArg.IsNotNull(source, nameof(source));

         var singletonsMatch = await requestService.GetSingletonsMatchRegex();
         // A non-blank source regex is appended with no separator, so fetched "A" and source "B"
         // give "AB"; a blank one leaves only the fetched pattern.
         if (!string.IsNullOrWhiteSpace(source.SchemePathRegex))
         {
            singletonsMatch += source.SchemePathRegex;
         }

         // Any caller that holds this same instance sees the new parent id and regex.
         source.ParentComponentId = context.ParentComponentId;
         source.SchemePathRegex = singletonsMatch;

         return source;
      }
   }
}
