/*
 * Resolves entities reached through external links. An entity named by a request path is looked up
 * first as a stored copy in the external-entities collection, matched by original id and object
 * type, and otherwise fetched live through the request service. GetExternalLinkAsync is the shared
 * lookup behind the get, try-get and allocate methods. Allocation saves a live entity after moving
 * its id and object path into "originalId" and "originalObjectPath", and Translate restores that
 * path on read. IsExternalLink decides from registered references whether a navigation targets
 * such entities, and CleanupAsync deletes a stored copy once nothing links to it.
 */
namespace Cyverex.ServiceManager.Storage;

using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using log4net;
using Microsoft.OData.UriParser;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Microsoft.Extensions.Primitives;
using StringComparison = System.StringComparison;
using Cyverex.ServiceManager.Storage.Contracts.Schema;
using Cyverex.ServiceManager.Storage.Contracts.Models;

public class ExternalLinkService : IExternalLinkService
{
    private readonly ILog logger;
    private readonly ILinkService linkService;
    private readonly IDatabaseCommands commands;
    private readonly IEntitySchemaRegistry schemaRegistry;
    private readonly IRequestService requestService;

    public ExternalLinkService(
        ILinkService linkService,
        IDatabaseCommands commands,
        IEntitySchemaRegistry schemaRegistry,
        IRequestService requestService,
        ILog logger)
    {
        this.logger = logger;
        this.commands = commands;
        this.linkService = linkService;
        this.schemaRegistry = schemaRegistry;
        this.requestService = requestService;
    }

    /// <summary>
    /// Throws NotFoundException also when the entity exists only live and has no stored copy.
    /// </summary>
    public async Task<GraphObject> GetEntityAsync(IRequestPath rightPath)
    {
        var entity = await TryGetEntityAsync(rightPath);
        if (entity is null)
        {
            throw new NotFoundException();
        }

        return entity;
    }

    public async Task<GraphObject> TryGetEntityAsync(IRequestPath rightPath)
    {
        var extLink = await GetExternalLinkAsync(rightPath);
        // Only a stored copy counts, so a live-only entity yields null here.
        if (extLink?.Entity is null || !extLink.Saved)
        {
            return null;
        }

        return extLink?.Entity;
    }

    public async Task<GraphObject> AllocateEntityAsync(IRequestPath rightPath)
    {
        // GetExternalLinkAsync always returns an object, so only its Entity needs checking.
        var extLink = await GetExternalLinkAsync(rightPath);
        if (extLink.Entity is null)
        {
            throw new NotFoundException();
        }

        if (extLink.Saved)
        {
            return extLink.Entity;
        }

        try
        {
            // The live entity is rewritten into stored form in place and then created in the
            // external-entities collection.
            return await requestService.CreateAsync(GraphPath.ExternalEntities, TranslateToStored(extLink.Entity));
        }
        catch (ConflictException)
        {
            // A conflict means the entity was already saved. Re-reading through GetEntityAsync
            // returns that copy, or throws NotFoundException if it still cannot be found.
            logger.Warn($"Extnernal entity {rightPath} already saved");
            return await GetEntityAsync(rightPath);
        }
    }

    public GraphObject Translate(GraphObject stored)
    {
        // Mutates the given object and returns the same instance, undoing the objectPath move made
        // by TranslateToStored.
        var origPath = stored.Get<string>("originalObjectPath");
        if (origPath is not null)
        {
            stored.SetObjectPath(origPath);
        }

        return stored;
    }

    /// <summary>
    /// A null schema gives false.
    /// </summary>
    public bool IsExternalSchema(IEntitySchema schema) => schema?.TableName == "ExternalLinks";

    public IEnumerable<string> GetMandatoryProps()
    {
        // These are the fields TranslateToStored writes, plus the type used by the stored-copy
        // filter.
        return new[] { "originalId", "originalObjectPath", "objectType" };
    }

    public bool IsExternalLink(IRequestPath leftPath)
    {
        // Drops the cast and the trailing link segment, leaving the path of the owning entity
        // whose schema is looked up.
        var relativePath = leftPath.RemoveCast().RemoveLastSegment();
        var schema = schemaRegistry.GetSchema(relativePath);
        if (schema == null)
        {
            return false;
        }

        var segment = leftPath.LastOfType<NavigationPropertyLinkSegment>();
        if (segment == null)
        {
            return false;
        }

        var propName = segment?.NavigationProperty?.Name;

        if (string.IsNullOrEmpty(propName))
        {
            return false;
        }

        var refs = linkService.GetReferences(schema.TableName, propName);
        // True only when exactly one reference is registered for the table and property and it has
        // the External flag. Zero or several references give false.
        return refs.Count() == 1 && refs.First().Flags.HasFlag(LinkFlags.External);

    }

    public async Task CleanupAsync(GraphObject externalEntity)
    {
        var id = externalEntity?.GetId();
        if (!string.IsNullOrEmpty(id))
        {
            var backRefs = linkService.GetBackReferences("ExternalLinks");
            if (backRefs != null && backRefs.Any())
            {
                // Asks whether any back-referencing link still points at this id. The stored copy
                // is deleted only when none remains.
                var refs = await linkService.QueryRightLinksAsync(backRefs, new[] { id });
                if (refs is null || !refs.Any())
                {
                    try
                    {
                        logger.Info($"Deleting external link entity {externalEntity}");
                        await requestService.DeleteAsync(GraphPath.Build(GraphPath.ExternalEntities, id));
                    }
                    catch(Exception ex)
                    {
                        // A failed delete is logged and swallowed, so cleanup does not throw from
                        // the delete.
                        logger.Warn($"Failed to delete external link entity {externalEntity}", ex);
                    }
                }
            }
        }
    }

    private GraphObject TranslateToStored(GraphObject live)
    {
        var oldId = live.Get<string>("id");
        // Only GUID ids can be allocated; any other id throws NotSupportedException.
        if (!Guid.TryParse(oldId, out var _))
        {
            throw new NotSupportedException();
        }

        // An existing originalId is kept rather than overwritten by the current id.
        if (live.GetOriginalId() is null)
        {
            live.Set("originalId", oldId);
        }

        var path = live.Get<string>("objectPath");
        if (path is not null)
        {
            live.Set("originalObjectPath", path);
            live.Remove("objectPath");
        }

        return live;
    }

    /// <summary>
    /// Doubles single quotes for OData string literals, so O'Neil becomes O''Neil. Null stays null.
    /// </summary>
    private static string EscapeLiteral(string value) => value?.Replace("'", "''");

    private async Task<GraphObject> GetStoredEntityAsync(string id, string objectType)
    {
        GraphObject stored = null;
        if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(objectType))
        {
            FilterOption filter = null;
            // When the id parses as a GUID but is not in canonical lowercase hyphenated form, the
            // filter also matches the canonical text. For example, an upper-case id matches copies
            // saved under either spelling.
            if (Guid.TryParse(id, out var guid) && !guid.ToString().Equals(id, StringComparison.OrdinalIgnoreCase))
            {
                filter = new FilterOption($"(originalId eq '{EscapeLiteral(id)}' or originalId eq '{guid}') and objectType eq '{EscapeLiteral(objectType)}'");
            }
            else
            {
                filter = new FilterOption($"originalId eq '{EscapeLiteral(id)}' and objectType eq '{EscapeLiteral(objectType)}'");
            }
            // Returns the first match, or null when nothing matches.
            stored = await requestService.SearchFirstAsync(GraphPath.ExternalEntities, null, new[] { filter });
        }

        return stored;
    }

    private async Task<ExternalLink> GetExternalLinkAsync(IRequestPath rightPath)
    {
        var id = rightPath.LastKey;
        var objectType = rightPath.EntityType?.ToString();

        var stored = await GetStoredEntityAsync(id, objectType);
        if (stored is not null)
        {
            return new ExternalLink()
            {
                 Entity = stored,
                 Saved = true
            };
        }

        // No stored copy exists, so the live entity is fetched by its full path.
        var external = await requestService.TryGetAsync(rightPath.ToString(true));
        if (external is null)
        {
            // A null Entity makes GetEntityAsync and AllocateEntityAsync throw NotFoundException
            // and TryGetEntityAsync return null.
            return new ExternalLink() {
                Entity = null,
                Saved = false
            };
        }

        // The live entity may report a different id or type than the path. The stored lookup is
        // repeated with its own values before falling back to the live object.
        if (external.GetId() != id || external.GetObjectType() != objectType)
        {
            stored = await GetStoredEntityAsync(external.GetId(), external.GetObjectType());
        }

        return new ExternalLink()
        {
            Entity = stored ?? external,
            Saved = stored is not null,
        };
    }


    /// <summary>
    /// Pairs a resolved entity with whether it came from the stored collection (true) or was
    /// fetched live (false).
    /// </summary>
    private class ExternalLink
    {
        internal GraphObject Entity { get; set; }
        internal bool Saved { get; set; }
    }
}
