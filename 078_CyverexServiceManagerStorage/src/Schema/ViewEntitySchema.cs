/*
 * Entity schema backed by a database view. It reads the view's column layout, falling back to the
 * base table's layout, wraps the result in a ViewSchema and hands that to the EntitySchema
 * initialization.
 */
using System;
using log4net;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;

namespace Cyverex.ServiceManager.Storage.Schema;

public class ViewEntitySchema : EntitySchema
{
    private ViewSchema _viewSchema;        
    private readonly IDatabaseConnectionService _connectionFactory;
    private readonly ILog _logger;

    public ViewEntitySchema(ISchema schema,
        ILinkService linkService,
        IAnnotationService annotationService,
        IFactory<IValueGenerator> generators,
        IFactory<IValueConverter> customConverters,
        IJsonColumnConverter jsonColumnConverter,
        IKeyConverter keyConverter,
        IEncryptionConverter encryptionConverter,
        IDatabaseConnectionService connectionFactory,
        IFactory<IComputedProperty> computedProps,
        ILog logger)
        : base(schema, linkService, annotationService, generators, customConverters, jsonColumnConverter,
            keyConverter, encryptionConverter, connectionFactory, computedProps, logger)
    {
        _connectionFactory = connectionFactory;
        _logger = logger;
    }

    public void Inititalize(string viewName, string tableName, string @namespace, Microsoft.OData.Edm.IEdmEntityType entityType, bool readOnly)
    {
        TableSchema viewLayout = null;
        try
        {
            viewLayout = new TableSchema(_connectionFactory, viewName);
        }
        catch (Exception e)
        {
            _logger.Warn("Unable to retrieve view '" + viewName + "' layout", e);
        }

        // A failed view read is only logged. A view with no columns, as when it does not exist,
        // also falls back to the base table, whose read is not guarded, so its errors propagate.
        if (viewLayout == null || viewLayout.Columns.Count == 0)
        {
            viewLayout = new TableSchema(_connectionFactory, tableName);
        }

        _viewSchema = new ViewSchema(viewLayout, viewName, tableName);
        Inititalize(_viewSchema, @namespace, entityType, readOnly);
    }

    /// <summary>
    /// Null until Inititalize has run.
    /// </summary>
    public ViewSchema ViewSchema
    {
        get { return _viewSchema; }
    }
}
