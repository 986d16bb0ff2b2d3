/*
 * Declares a model builder that registers entity types, entity sets, singletons, complex types and
 * enum types by CLR type, returning ASP.NET OData configurations. Entity types must derive from
 * entity. Types can also be ignored, and Build returns the resulting IEdmModel.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Microsoft.AspNet.OData.Builder;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts
{
    public interface IModelBuilder
    {
        EntityTypeConfiguration<T> AddEntity<T>(string? @namespace = null) where T : entity;

        EntityTypeConfiguration<T> AddEntitySet<T>(string name) where T : entity;

        EntityTypeConfiguration<T> AddSingleton<T>(string name, string? @namespace = null) where T : entity;

        ComplexTypeConfiguration<T> AddComplexType<T>(string? @namespace = null) where T : class;

        EnumTypeConfiguration AddEnumType<T>(string? @namespace = null) where T : struct;

        void Ignore<T>();

        IEdmModel Build();
    }
}
