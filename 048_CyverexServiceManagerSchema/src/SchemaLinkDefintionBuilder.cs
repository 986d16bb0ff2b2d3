/*
 * Declares the storage links that connect the schema tables: type inheritance, the structural and
 * navigation properties of a type, and annotation values attached to types, properties, navigation
 * properties and operations. GetDefinitions builds a new array of ten LinkDefinition objects on
 * each call. Each definition pairs a left table with a right table, joined through the right
 * table's RightKey column. Each also takes a fixed UniqueId from the fields below, and the table
 * and column names match those created by SchemaStorageInitializer.
 */
namespace Cyverex.ServiceManager.Schema;

using System;
using System.Collections.Generic;

using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;

public sealed class SchemaLinkDefintionBuilder : ILinkDefintionBuilder
{
    /// <summary>
    /// These ids are readonly fields parsed from constant strings, so every builder instance and
    /// every call to GetDefinitions hands out the same UniqueId for the same link.
    /// </summary>
    private readonly Guid baseTypeId = new Guid("43EB0D55-4720-48A2-BE24-5197559813F7");
    private readonly Guid typeHierarchyId = new Guid("7D375120-D9B3-462C-88DB-C83A6F244B1E");

    private readonly Guid structuredPropsId = new Guid("1012F918-C1CE-4AF2-B560-D51A0CBD1668");
    private readonly Guid navPropsId = new Guid("4356A040-0FBE-4599-827B-F7174F3389A6");

    /// <summary>
    /// These two ids belong to the last two definitions, whose Relation is empty and which join on
    /// declaringTypeId rather than implementingypeId.
    /// </summary>
    private readonly Guid declaredStructuredPropsId = new Guid("87720418-7036-4AE2-AAB5-B4D4E9999EDB");
    private readonly Guid declaredNavPropsId = new Guid("F0CA0426-6D0D-4ACB-AE78-530241705494");

    /// <summary>
    /// There is one id per annotated table; each of the four annotation links has its own identity
    /// even though all of them share the relation name definedAnnotations.
    /// </summary>
    private readonly Guid typeAnnotationsId = new Guid("F2D41586-BF7E-4F3E-9478-23AD9346DEC8");
    private readonly Guid propAnnotationsId = new Guid("209FF652-CCFC-4536-97CF-C57DDBEA4DD0");
    private readonly Guid navPropAnnotationsId = new Guid("29B46ED0-DADA-4498-8491-8E9C0A7D68B5");
    private readonly Guid operationAnnotationsId = new Guid("320713E7-ABC8-45C1-A1BF-2A69B6D52BB6");

    /// <summary>
    /// The result is a plain array with no shared state, so callers may enumerate it several times
    /// or change it without affecting later calls.
    /// </summary>
    public IEnumerable<LinkDefinition> GetDefinitions()
    {
        // The two SchemaTypes-to-SchemaTypes links both join on baseTypeId; the second is flagged
        // Supplementary and exposes transitiveBaseTypes instead of baseType as its back link. The
        // SchemaTypes annotation link joins on targetTypeId, while the property, navigation
        // property and operation annotation links join on targetId.
        return new LinkDefinition[]
        {
            new LinkDefinition
            {
                // In this list, KeyLink is set on exactly the six definitions that name a
                // BackLink. The four annotation links carry only Navigation and Inline and have no
                // back link.
                Flags = LinkFlags.Navigation | LinkFlags.Inline | LinkFlags.KeyLink,
                LeftType = "SchemaTypes",
                Relation = "derivedTypes",
                RightType = "SchemaTypes",
                UniqueId = baseTypeId,
                RightKey = "baseTypeId",
                BackLink = "baseType"
            },
            new LinkDefinition
            {
                Flags = LinkFlags.Navigation | LinkFlags.Inline | LinkFlags.Supplementary | LinkFlags.KeyLink,
                LeftType = "SchemaTypes",
                Relation = "transitiveDerivedTypes",
                RightType = "SchemaTypes",
                UniqueId = typeHierarchyId,
                RightKey = "baseTypeId",
                BackLink = "transitiveBaseTypes"
            },
            new LinkDefinition
            {
                Flags = LinkFlags.Navigation | LinkFlags.Inline | LinkFlags.KeyLink,
                LeftType = "SchemaTypes",
                Relation = "declaredStructuralProperties",
                RightType = "SchemaProperties",
                RightKey = "implementingypeId",
                UniqueId = structuredPropsId,
                BackLink = "implementingType"
            },
            new LinkDefinition
            {
                Flags = LinkFlags.Navigation | LinkFlags.Inline | LinkFlags.KeyLink,
                LeftType = "SchemaTypes",
                Relation = "declaredNavigationProperties",
                RightType = "SchemaNavProperties",
                RightKey = "implementingypeId",
                BackLink = "implementingType",
                UniqueId = navPropsId
            },
            new LinkDefinition
            {
                Flags = LinkFlags.Navigation | LinkFlags.Inline,
                LeftType = "SchemaTypes",
                Relation = "definedAnnotations",
                RightType = "SchemaAnnotationValues",
                RightKey = "targetTypeId",
                UniqueId = typeAnnotationsId
            },
            new LinkDefinition
            {
                Flags = LinkFlags.Navigation | LinkFlags.Inline,
                LeftType = "SchemaProperties",
                Relation = "definedAnnotations",
                RightType = "SchemaAnnotationValues",
                RightKey = "targetId",
                UniqueId = propAnnotationsId
            },
            new LinkDefinition
            {
                Flags = LinkFlags.Navigation | LinkFlags.Inline,
                LeftType = "SchemaNavProperties",
                Relation = "definedAnnotations",
                RightType = "SchemaAnnotationValues",
                RightKey = "targetId",
                UniqueId = navPropAnnotationsId
            },
            new LinkDefinition
            {
                Flags = LinkFlags.Navigation | LinkFlags.Inline,
                LeftType = "SchemaOperations",
                Relation = "definedAnnotations",
                RightType = "SchemaAnnotationValues",
                RightKey = "targetId",
                UniqueId = operationAnnotationsId
            },
            new LinkDefinition
            {
                Flags = LinkFlags.Navigation | LinkFlags.Inline | LinkFlags.Supplementary | LinkFlags.KeyLink,
                LeftType = "SchemaTypes",
                Relation = string.Empty,
                RightType = "SchemaProperties",
                RightKey = "declaringTypeId",
                UniqueId = declaredStructuredPropsId,
                BackLink = "declaringType"
            },
            new LinkDefinition
            {
                Flags = LinkFlags.Navigation | LinkFlags.Inline | LinkFlags.Supplementary | LinkFlags.KeyLink,
                LeftType = "SchemaTypes",
                Relation = string.Empty,
                RightType = "SchemaNavProperties",
                RightKey = "declaringTypeId",
                BackLink = "declaringType",
                UniqueId = declaredNavPropsId
            }
        };
    }
}
