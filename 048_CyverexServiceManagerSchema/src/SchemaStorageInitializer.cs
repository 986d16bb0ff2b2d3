/*
 * Creates the seven schema tables and their indexes through an IDatabaseModeler. When the modeler
 * reports an upgrade in progress, InitAsync first hands it the upgrade callback, then declares
 * every table. Each table gets a unique index on id. Types, enums and terms also get a unique
 * index on their computed fullName, and annotation values get one on target, qualifier, source and
 * priority. Every one of these eleven unique indexes is marked IgnoreDuplicates, and
 * UpgradeVersion205 applies the same marking to the same eleven indexes when it runs against an
 * existing database.
 */
namespace Cyverex.ServiceManager.Schema;

using System;
using System.Threading.Tasks;

using log4net;

using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;

public sealed class SchemaStorageInitializer : IStorageInitializer
{
    /// <summary>
    /// The logger is stored by the constructor but is not used by any method shown here.
    /// </summary>
    private readonly ILog logger;

    public SchemaStorageInitializer(ILog logger)
    {
        this.logger = logger;
    }

    public string Name => "Schema";

    public async Task InitAsync(IDatabaseModeler modeler)
    {
        // UpgradeAsync only registers a callback and returns a completed task, so awaiting it here
        // does no database work before the tables are declared.
        if (modeler.IsUpgradeInProgress)
        {
            await UpgradeAsync(modeler);
        }

        // Types

        _ = modeler.AddTable("SchemaTypes")
            .AddText("name", 256)
            .AddText("namespace", 256)
            .AddComputed("fullName", "namespace + '.' + name")
            .AddGuid("baseTypeId", true)
            .AddBool("isOpen", false, true)
            .AddBool("isAbstract", false, false)
            .AddBool("isEntity", false, false)
            .AddText("source", 256, true)
            .AddIndex("baseTypeId")
            .AddIndex("isEntity")
            ;
        // fullName is computed as namespace + '.' + name; for example, namespace "A.B" and name
        // "C" give "A.B.C", and this unique index then rejects a second type with that same
        // combination.
        _ = modeler.AddIndex("SchemaTypes", true, "id").IgnoreDuplicates();
        _ = modeler.AddIndex("SchemaTypes", true, "fullName").IgnoreDuplicates();

        // Enums

        _ = modeler.AddTable("SchemaEnums")
            .AddText("name", 256)
            .AddText("namespace", 256)
            .AddComputed("fullName", "namespace + '.' + name")
            .AddText("members", int.MaxValue, true)
            .AddText("source", 256, true)
            ;
        // Enums follow the same pattern as types, with an id index and a fullName index, both
        // unique and both set to IgnoreDuplicates.
        _ = modeler.AddIndex("SchemaEnums", true, "id").IgnoreDuplicates();
        _ = modeler.AddIndex("SchemaEnums", true, "fullName").IgnoreDuplicates();

        // Properties

        _ = modeler.AddTable("SchemaProperties")
            .AddText("name", 256)
            .AddGuid("implementingypeId", false)
            .AddGuid("declaringTypeId", false)
            .AddText("type", 256)
            .AddBool("collection", false, false)
            .AddBool("derived", false, false)
            .AddText("defaultValue", int.MaxValue, true)
            .AddText("source", 256, true)
            .AddIndex("implementingypeId")
            .AddIndex("declaringTypeId")
            ;
        // Only id is unique here; implementingypeId and declaringTypeId get plain indexes, and
        // these are the RightKey columns that the type-to-property links join on.
        _ = modeler.AddIndex("SchemaProperties", true, "id").IgnoreDuplicates();

        // Navigation Properties

        _ = modeler.AddTable("SchemaNavProperties")
            .AddText("name", 256)
            .AddGuid("implementingypeId", false)
            .AddGuid("declaringTypeId", false)
            .AddText("type", 256)
            .AddBool("collection", false, false)
            .AddBool("derived", false, false)
            .AddBool("containsTarget", false, false)
            .AddText("source", 256, true)
            .AddIndex("implementingypeId")
            .AddIndex("declaringTypeId")
            ;
        // Navigation properties mirror SchemaProperties and add containsTarget, with the same two
        // indexed type-id columns used as link keys.
        _ = modeler.AddIndex("SchemaNavProperties", true, "id").IgnoreDuplicates();

        // Operations

        _ = modeler.AddTable("SchemaOperations")
            .AddText("name", 256)
            .AddText("namespace", 256)
            .AddComputed("fullName", "namespace + '.' + name")
            .AddText("signature", 450)
            .AddBool("action", false, true)
            .AddBool("bound", false, false)
            .AddBool("composable", false, false)
            .AddText("returnType", 256, true)
            .AddText("bindingType", 256, true)
            .AddText("parameters", int.MaxValue, true)
            .AddText("source", 256, true)
            ;
        // Operations have a computed fullName, but unlike types, enums and terms they are
        // unique-indexed on id alone.
        _ = modeler.AddIndex("SchemaOperations", true, "id").IgnoreDuplicates();

        // Terms

        _ = modeler.AddTable("SchemaTerms")
            .AddText("name", 256)
            .AddText("namespace", 256)
            .AddComputed("fullName", "namespace + '.' + name")
            .AddText("type", 256, true)
            .AddText("displayName", int.MaxValue, true)
            .AddText("tooltip", int.MaxValue, true)
            .AddInt("number", true, 0)
            .AddText("group", int.MaxValue, true)
            .AddText("persona", int.MaxValue, true)
            .AddText("source", 256, true)
            .AddText("appliesTo", int.MaxValue, true)
            .AddText("version", 256, true)
            ;
        _ = modeler.AddIndex("SchemaTerms", true, "id").IgnoreDuplicates();
        _ = modeler.AddIndex("SchemaTerms", true, "fullName").IgnoreDuplicates();

        // Annotation Values

        _ = modeler.AddTable("SchemaAnnotationValues")
            .AddText("objectType", 256)
            .AddJson()
            .AddDate("createdDateTime", false)
            .AddDate("lastModifiedDateTime", false)
            .AddText("source", 256, true)
            .AddText("target", 256, true)
            .AddGuid("targetId", true)
            .AddGuid("targetTypeId", true)
            .AddText("qualifier", 256, true)
            .AddInt("priority", false, 0)
            .AddBool("custom", false, false)
            .AddBool("effective", false, false)
            .AddIndex("effective")
            .AddIndex("custom")
            ;
        _ = modeler.AddIndex("SchemaAnnotationValues", true, "id").IgnoreDuplicates();
        // Uniqueness covers the four columns together, so one target may hold several values that
        // differ in qualifier, source or priority.
        _ = modeler.AddIndex("SchemaAnnotationValues", true, "target", "qualifier", "source", "priority").IgnoreDuplicates();
    }

    private Task UpgradeAsync(IDatabaseModeler modeler)
    {
        // The callback is registered with the modeler under the number 206; it runs against an
        // IDatabaseUpgrade and is not invoked from this method.
        modeler.AddUpgrade(206, UpgradeVersion205);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Looks up each unique index that InitAsync declares, by table and by the same column list,
    /// and marks it IgnoreDuplicates. An existing database thus ends with the same index settings
    /// as a newly created one.
    /// </summary>
    private void UpgradeVersion205(IDatabaseUpgrade upgrade)
    {
        var types = upgrade.GetIndexByColumns("SchemaTypes", "id");
        _ = types.IgnoreDuplicates();

        var typesByName = upgrade.GetIndexByColumns("SchemaTypes", "fullName");
        _ = typesByName.IgnoreDuplicates();

        var enums = upgrade.GetIndexByColumns("SchemaEnums", "id");
        _ = enums.IgnoreDuplicates();

        var enumsByName = upgrade.GetIndexByColumns("SchemaEnums", "fullName");
        _ = enumsByName.IgnoreDuplicates();

        var props = upgrade.GetIndexByColumns("SchemaProperties", "id");
        _ = props.IgnoreDuplicates();

        var itemProps = upgrade.GetIndexByColumns("SchemaNavProperties", "id");
        _ = itemProps.IgnoreDuplicates();

        var operations = upgrade.GetIndexByColumns("SchemaOperations", "id");
        _ = operations.IgnoreDuplicates();

        var terms = upgrade.GetIndexByColumns("SchemaTerms", "id");
        _ = terms.IgnoreDuplicates();

        var termsByName = upgrade.GetIndexByColumns("SchemaTerms", "fullName");
        _ = termsByName.IgnoreDuplicates();

        var values = upgrade.GetIndexByColumns("SchemaAnnotationValues", "id");
        _ = values.IgnoreDuplicates();

        // The columns are listed in the same order as in the InitAsync declaration; the lookup is
        // by column list, so it matches that same index.
        var valuesByTarget = upgrade.GetIndexByColumns("SchemaAnnotationValues", "target", "qualifier", "source", "priority");
        _ = valuesByTarget.IgnoreDuplicates();
    }
}
