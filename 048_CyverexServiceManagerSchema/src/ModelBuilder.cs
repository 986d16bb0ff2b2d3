/*
 * Wraps an OData convention model builder that sets the model namespace and entity container name,
 * and registers the root entity, the schema support complex types, the schema singleton and an
 * enum as soon as it is constructed. Callers add their own entity, complex and enum types or
 * entity sets through the Add methods, which return the configuration objects for further setup,
 * and call Build last to produce the EDM model.
 */
using System.Linq.Expressions;
using Cyverex.ServiceManager.Configuration.Models;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.AspNet.OData.Builder;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema
{
    public class ModelBuilder : IModelBuilder
    {
        private readonly ILog logger;
        private readonly ODataConventionModelBuilder builder;

        public ModelBuilder(ILog logger)
        {
            this.logger = logger;

            this.builder = new ODataConventionModelBuilder() { Namespace = "cyverex.graph" };

            this.builder.ContainerName = "ServiceManager";

            // Declaring the key on the root entity type lets every type derived from entity share
            // the id key.
            this.AddEntity<entity>()
                .HasKey(item => item.id);

            this.AddEntity<directoryObject>();

            this.AddComplexType<Contracts.Models.Schema.annotation>();

            this.AddComplexType<softLink>();
            this.AddComplexType<objectCategory>();
            this.AddComplexType<navigationDescriptor>();

            // Exposes schemaRoot as a singleton named schema in the entity container.
            this.AddSingleton<schemaRoot>("schema");
            this.AddComplexType<executionError>();
            this.AddComplexType<Contracts.Models.Schema.effectiveAnnotation>();

            this.AddEnumType<valuePresence>();

            // dynamicEntity's jsonBlob would be a second dynamic property container beside the
            // Properties bag every entity inherits, which the convention builder refuses.
            this.Ignore<dynamicEntity>();

        }

        /// <summary>
        /// A null namespace leaves the namespace the builder assigned unchanged; the same holds for
        /// the other Add methods.
        /// </summary>
        public EntityTypeConfiguration<T> AddEntity<T>(string @namespace = null) where T : entity
        {
            var entityConfig = this.builder.EntityType<T>();

            if (@namespace != null) entityConfig.Namespace = @namespace;

            return entityConfig;
        }

        /// <summary>
        /// Registers an entity set under the given name and returns its entity type configuration,
        /// which also adds the entity type if it isn't registered yet.
        /// </summary>
        public EntityTypeConfiguration<T> AddEntitySet<T>(string name) where T : entity
        {
            return this.builder.EntitySet<T>(name).EntityType;
        }

        public EntityTypeConfiguration<T> AddSingleton<T>(string name, string @namespace = null) where T : entity
        {
            var entityConfig = this.builder.Singleton<T>(name).EntityType;

            if (@namespace != null) entityConfig.Namespace = @namespace;

            return entityConfig;
        }

        public ComplexTypeConfiguration<T> AddComplexType<T>(string @namespace = null) where T : class
        {
            var complexType = this.builder.ComplexType<T>();

            if (@namespace != null) complexType.Namespace = @namespace;

            return complexType;
        }

        public void Ignore<T>()
        {
            this.builder.Ignore<T>();
        }

        public EnumTypeConfiguration AddEnumType<T>(string @namespace = null) where T : struct
        {
            var enumType = this.builder.AddEnumType(typeof(T));

            if (@namespace != null) enumType.Namespace = @namespace;

            return enumType;
        }


        /// <summary>
        /// Because of the as cast, this returns null if the built model is not an EdmModel
        /// instance.
        /// </summary>
        public IEdmModel Build()
        {
            return this.builder.GetEdmModel() as EdmModel;
        }
    }
}
