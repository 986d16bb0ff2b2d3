/*
 * Claims a request for the storage-backed base provider when the first literal segment of its path
 * is one of the listed top-level names.
 */
using Cyverex.ServiceManager.Configuration.Contracts;
using Cyverex.ServiceManager.Configuration.Models;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts;
using log4net;
using System;
using System.Linq;

namespace Cyverex.ServiceManager.Configuration.Providers;

public class DefaultProvider : BaseStorageProvider
{
  /// <summary>
  /// These are the top-level path names this provider answers for.
  /// </summary>
  private static readonly string[] roots = new[]
  {
    "root",
    "configuration",
    "settings",
    "statistics",
    "alerting",
    "history",
    "authority",
    "schema",
    "dictionary",
    "externalLinks",
    "recovery",
    "riskAssessment",
    "changeAudit",
    "userInterface",
    "system"
  };
  
  public DefaultProvider(IUntypedRepository repository, ILog logger) : base(repository, logger)
  {
  }

  public override bool IsResponsible(Request request)
  {
    var root = request.Path.FirstLiteral;
    // A path with no leading literal gives null and is refused. The comparison ignores case, so
    // "Settings" matches but "settingsX" does not.
    return root != null && roots.Any(item => item.Equals(root, StringComparison.OrdinalIgnoreCase));
	}
}
