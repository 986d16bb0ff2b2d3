/*
 * Converts exceptions from SQL Server storage calls into the program's own exception types so that
 * callers can react to the kind of failure rather than to raw error numbers. Translate first looks
 * for a SqlException inside the given exception. It then tests the collected error numbers in a
 * fixed order, then severity class 15, then an inner Win32 error code, and otherwise logs the
 * errors and returns the input unchanged. For duplicate-key errors it parses the message and looks
 * up the index columns and the entity name, caching both per instance in concurrent dictionaries.
 */
namespace Cyverex.ServiceManager.Storage;

using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Exceptions;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Exceptions;
using Cyverex.ServiceManager.Storage.Contracts.Schema;
using Cyverex.ServiceManager.Storage.Extensions;
using log4net;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;

public class StorageErrorTranslator : IStorageErrorTranslator
{
    private const int Win32NameNoLongerAvailable = 64;
    private const int Win32ErrorConnectionClosed = 10054;
    private const int UntrustedCertAuthority = -2146893019;
    private const int SeveritySyntax = 15;
    private const int SqlErrorTimeout = -2;
    private const int SqlErrorDeadlock = 1205;
    private const int SqlErrorNoOnlineIndexOps = 1712;
    private const int SqlErrorCannotOpenDatabase = 1813;
    private const int SqlErrorCannotAttach = 1832;
    private const int SqlErrorDuplicateKey = 2601;
    private const int SqlErrorDuplicateKey2 = 2627;
    private const int SqlErrorCannotOpenDatabaseByLogin = 4060;
    private const int SqlErrorUnableOpenFile = 5120;
    private const int SqlErrorShutdownInProgress = 6005;
    private const int SqlErrorMemoryResourceTimeout = 8645;
    private const int SqlErrorPrincipalExists = 15025;
    private const int SqlErrorUserGroupRoleExists = 15023;
    private const int SqlErrorAccountDifferentName = 15063;
    private const int SqlErrorLoginFailed = 18456;
    private const int SqlErrorServiceBusy = 40501;
    private const int SqlErrorDatabaseNotAvailable = 40613;
    private const int SqlErrorRequestProcessing = 40197;
    /// <summary>
    /// Matches the SQL Server duplicate-row message. For "Cannot insert duplicate key row in object
    /// 'dbo.Users' with unique index 'IX_Name'. The duplicate key value is (bob).", group 2 is
    /// "Users", group 4 is "IX_Name" and group 6 is "bob".
    /// </summary>
    private const string dupPattern = "(.*?) 'dbo[.](.*?)' (.*?) '(.*?)'[.](.*?) [(](.*?)[)][.]";
    private readonly ILog logger;
    private readonly IFactory<IDatabaseSchema> databaseSchema;
    private readonly IEntitySchemaRegistry entityRegistry;
    private readonly IAnnotationHelper annotationHelper;
    /// <summary>
    /// Cache of index columns, keyed by index name. An entry is stored only when the schema lookup
    /// returns without throwing.
    /// </summary>
    private readonly ConcurrentDictionary<string, IEnumerable<IndexColumn>> indexes = new();
    /// <summary>
    /// Cache of readable entity names, keyed by table name, so the registry and annotations are
    /// read once per table.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> names = new();

    public StorageErrorTranslator(IFactory<IDatabaseSchema> databaseSchema, IEntitySchemaRegistry entityRegistry, IAnnotationHelper annotationHelper, ILog logger)
    {
        this.databaseSchema = databaseSchema;
        this.entityRegistry = entityRegistry;
        this.annotationHelper = annotationHelper;
        this.logger = logger;
    }

    /// <summary>
    /// Returns either a new exception that wraps or describes ex, or ex itself when nothing
    /// matches.
    /// </summary>
    public Exception Translate(Exception ex)
    {
        //Ignore known status code.
        if (ex is StatusCodeException)
        {
            return ex;
        }

        var sqlEx = ex.FindInnerException<SqlException>();
        if (sqlEx == null)
        {
            return ex;
        }

        var errors = sqlEx.CollectErrors();
        // The checks are tried in turn and the first hit wins. If one SqlException carries several
        // errors, the error whose check comes earliest decides the result.
        if (errors.Any(se => se.Number == SqlErrorDuplicateKey))
        {
            var match = Regex.Match(sqlEx.Message, dupPattern);
            if (match.Success && match.Groups.Count > 6)
            {
                var entityType = GetEntityType(match.Groups[2].Value);
                var indexName = match.Groups[4].Value;
                var dupValues = match.Groups[6].Value;

                // Yields an empty list if the schema lookup throws.
                var indeInxColumns = GetIndexeColumns(indexName);
                // A unique index made of the single column "name" is reported as a duplicate name
                // and not as a general key clash.
                if (indeInxColumns.Count() == 1 && 
                    indeInxColumns.First().Name.Equals("name", StringComparison.OrdinalIgnoreCase))
                {
                    return new DuplicateNameException(entityType, dupValues, null);
                }

                // Key values are split on ", " and matched to columns by their 1-based Position.
                // With columns at positions 1 and 2 and values "5, bob", position 1 takes '5' and
                // position 2 takes 'bob'.
                var dupValuesSplitted = dupValues.Split(", ");
                // Extra parts, for example from a value that itself contains ", ", are allowed.
                // Too few parts would make ElementAt go out of range, so that case skips this
                // block.
                if (dupValuesSplitted.Length >= indeInxColumns.Count()) 
                {
                    dupValues = string.Join(" ", indeInxColumns.Select(c => $"{c.Name.Beautify(partToUpperCase: false)}: '{dupValuesSplitted.ElementAt(c.Position - 1)}'"));
                    return new DuplicateKeyException(entityType, dupValues, null);
                }
            }

            // Used when the message does not match the pattern or the values cannot be mapped to
            // the index columns.
            return new ConflictException(ex.Message, ex);
        }
        // Error 2627 is not parsed and goes straight to a conflict that keeps the raw message.
        if (errors.Any(se => se.Number == SqlErrorDuplicateKey2))
        {
            return new ConflictException(ex.Message, ex);
        }
        if (errors.Any(se => se.Number == SqlErrorDeadlock))
        {
            return new DeadlockException(ex);
        }
        if (errors.Any(se => se.Number == SqlErrorServiceBusy))
        {
            return new ServiceBusyException(ex);
        }
        if (errors.Any(se => se.Number == SqlErrorNoOnlineIndexOps))
        {
            return new OnlineIndexOperationNotSupportedException(ex);
        }
        if (errors.Any(se => se.Number == SqlErrorDatabaseNotAvailable))
        {
            return new DatabaseNotAvailableException(ex);
        }
        if (errors.Any(se => se.Number == SqlErrorRequestProcessing))
        {
            return new RequestProcessingException(ex);
        }
        if (errors.Any(se => se.Number == SqlErrorCannotAttach))
        {
            return new CannotAttachException(ex);
        }
        if (errors.Any(se => se.Number == SqlErrorUserGroupRoleExists))
        {
            return new UserExistsException(ex);
        }
        if (errors.Any(se => se.Number == SqlErrorPrincipalExists))
        {
            return new PrincipalExistsException(ex);
        }
        if (errors.Any(se => se.Number == SqlErrorAccountDifferentName))
        {
            return new AccountDifferentNameException(ex);
        }
        if (errors.Any(se => se.Number == SqlErrorUnableOpenFile))
        {
            return new UnableOpenFileException(ex);
        }
        if (errors.Any(se => se.Number == SqlErrorMemoryResourceTimeout))
        {
            return new MemoryTimeoutException(ex);
        }
        if (errors.Any(se => se.Number == SqlErrorCannotOpenDatabase))
        {
            return new UnableOpenDatabaseException(ex);
        }
        if (errors.Any(se => se.Number == SqlErrorTimeout))
        {
            return new GenericTimeoutException(ex);
        }
        if (errors.Any(se => se.Number == SqlErrorShutdownInProgress))
        {
            return new ServerShutdownException(ex);
        }
        if (errors.Any(se => se.Number == UntrustedCertAuthority))
        {
            return new UntrustedCertificateException(ex);
        }
        // A failed login and a database that cannot be opened for the login both map to the same
        // exception.
        if (errors.Any(se => se.Number == SqlErrorLoginFailed || se.Number == SqlErrorCannotOpenDatabaseByLogin))
        {
            return new LoginFailedException(ex);
        }
        // Checked by severity class after all error numbers, so a known number takes priority over
        // a syntax-class error.
        if (errors.Any(se => se.Class == SeveritySyntax))
        {
            return new InvalidSyntaxException(ex);
        }

        // The Win32 cause is looked at only when no SQL number or class has matched.
        var w32Err = sqlEx.FindInnerException<Win32Exception>();
        if (w32Err != null)
        {
            if (w32Err.NativeErrorCode == Win32NameNoLongerAvailable)
            {
                return new NetworkNameNotAvailableException(ex);
            }
            if (w32Err.NativeErrorCode == Win32ErrorConnectionClosed)
            {
                return new ConnectionClosedException(ex);
            }
        }

        if (errors.Any())
        {
            // All returns true on an empty sequence, which is why the Any check above it is
            // needed. Errors that all have number 0 are reported as severe.
            if (errors.All(a => a.Number == 0))
            {
                return new SevereErrorException(ex);
            }
        }

        // Unmatched errors are logged, and the original exception is returned so that no
        // information is lost.
        logger.Info($"Non translated SQL errors: {ex.GetNativeErrors()}");
        return ex;
    }

    /// <summary>
    /// The first call for a table computes the name and caches it. When no schema or type name is
    /// found, the result is the table name with 's' trimmed from both ends, for example "Users"
    /// becomes "User".
    /// </summary>
    private string GetEntityType(string tableName) => names.GetOrAdd(tableName, _ =>
    {
        var entitySchema = entityRegistry.GetSchema(tableName);
        if (entitySchema?.EntityTypeName == null)
        {
            return tableName.Trim('s');
        }

        // Prefers the display-name annotation and falls back to the last dot-separated part of the
        // type name.
        var name = annotationHelper.GetDisplayName(entitySchema.EntityTypeName) ?? entitySchema.EntityTypeName.Split(".").LastOrDefault();
        if (name == null)
        {
            return tableName.Trim('s');
        }

        // Splits before every uppercase letter except the first, so "ServiceAccount" gives
        // "Service" and "Account". The first part is Pascalized and the rest are Camelized.
        // Because parts are compared by value, a later part equal to the first one is Pascalized
        // too.
        var parts = Regex.Split(name, "(?<!^)(?=[A-Z])");
        if (parts.Length == 0)
        {
            return name.Camelize();
        }
        return string.Join(" ", parts.Select(p => p != parts.First() ? p.Camelize() : p.Pascalize()));
    });
    private IEnumerable<IndexColumn> GetIndexeColumns(string indexName)
    {
        try
        {
            // A schema instance is created on every call, even when the index is already cached.
            var ds = databaseSchema.CreateInstance();
            return indexes.GetOrAdd(indexName, _ => ds.GetIndexColumns(indexName));
        }
        catch
        {
            // Any failure in creating the schema or reading its columns gives an empty list. Since
            // nothing is cached in that case, the next call tries the lookup again.
            return Array.Empty<IndexColumn>();
        }
    }
}
