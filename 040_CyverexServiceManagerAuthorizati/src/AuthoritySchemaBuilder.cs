/*
 * Registers the authority model with the schema builder: a singleton named authority and entity
 * sets for principals and roles.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Authority;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Authorization
{
    public sealed class AuthoritySchemaBuilder : ISchemaBuilder
    {
        public void RegisterTypes ( IModelBuilder modelBuilder )
        {
            modelBuilder.AddSingleton<authorityRoot>("authority");
            modelBuilder.AddEntitySet<authorityPrincipal>("principals");
            modelBuilder.AddEntitySet<authorityRole>("roles");
        }

        /// <summary>
        /// No post-build changes are made to the model.
        /// </summary>
        public void OnPostBuild ( EdmModel model, IAnnotationCollector annotationCollector )
        {
        }
    }
}
