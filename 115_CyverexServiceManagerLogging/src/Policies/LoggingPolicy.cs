namespace Cyverex.ServiceManager.Logging.Policies;

using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Logging.Extensions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Logging;
using Microsoft.OData.Edm;
using log4net;
using Cyverex.ServiceManager.Resources;
using Log4NetExtension = Cyverex.ServiceManager.Logging.Extensions.Log4NetExtension;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts;
using Microsoft.Extensions.Primitives;

using System;
using System.IO;


/// <summary>
/// The policy that governs access to logging policies.
/// </summary>
[PolicyExport]
public sealed class LoggingPolicy : Policy.Contracts.Policy
{
  #region Fields

  // Runtime data
  private readonly IEdmEntityType loggingSettingType;
  private readonly IEdmEntityType componentSettingType;
  private readonly IRequestService requestService;
  // Constructor injected
  private readonly ILoggingService loggingService;

  #endregion

  #region Constructors

  /// <summary>
  /// Initializes a new instance of the <see cref="LoggingPolicy"/> class.
  /// </summary>
  /// <param name="logger">The log4net logger instance.</param>
  /// <param name="schema">The schema.</param>
  /// <param name="loggingService">The logging service.</param>
  /// <param name="requestService">The request service.</param>
  public LoggingPolicy(ILog logger, ISchema schema, ILoggingService loggingService, IRequestService requestService)
    : base(logger, PolicyType.Provider, BuiltinPolicyId.LoggingConfig)
  {
    this.requestService = requestService;
    this.loggingService = loggingService;
    this.componentSettingType = schema.GetEntityType("cyverex.graph.componentSettings")!;
    this.loggingSettingType = schema!.GetEntityType("cyverex.graph.loggingSettings")!;
  }

  #endregion

  #region Methods

  /// <inheritdoc/>
  public override async Task PreModifyAsync(ModifyRequest request)
  {
    // ensure this request is a config settings request
    if (IsLoggingRequest(request))
    {
      if (request is UpdateEntityRequest updateReq)
      {
        var item = updateReq.Item;

        // get the persisted settings
        var existingSettings = (await this.requestService.TryGetAsync(new[]
            {
              GraphPath.ServiceSettings,
              "5BA1BB6E-8147-40B7-BF9D-01B5B70CEF4D"
            })
            .ConfigureAwait(false))!;

        // update the persisted settings with the delta
        foreach (var kvp in item.Properties)
        {
          if (kvp.Key == nameof(loggingSettings.maxFileSize))
          {
            ValidateFileSize(kvp.Value);
          }
          else if (kvp.Key == nameof(loggingSettings.maxFileCount))
          {
            ValidateFileCount(kvp.Value);
          }
          else if (kvp.Key == nameof(loggingSettings.logPattern))
          {
            ValidateLogPattern(kvp.Value);
          }
          else if (kvp.Key == nameof(loggingSettings.folderPath))
          {
            ValidateLogPath(kvp.Value);
          }
          else if (kvp.Key == nameof(loggingSettings.maxAttachmentFileSize))
          {
            ValidateAttachSize(kvp.Value);
          }

          existingSettings.Set(kvp.Key, kvp.Value, true);
        }

        // reconfigure
        await loggingService.ReconfigureAsync(existingSettings.ToDerivedType<loggingSettings>()!).ConfigureAwait(false);

        // get the new settings, and set it for the response
        existingSettings = (await this.requestService.TryGetAsync(new[]
            {
              GraphPath.ServiceSettings,
              "5BA1BB6E-8147-40B7-BF9D-01B5B70CEF4D"
            })
            .ConfigureAwait(false))!;

        updateReq.SetResult(existingSettings);
        request.SetHandlerId(Id);
      }
    }
  }

  /// <inheritdoc/>
  public override Task PreGetAsync(GetObjectRequest request)
  {
    if (!IsLoggingRequest(request))
    {
      return Task.CompletedTask;
    }

    if (request.Attributes.IsSelectedOrDefault(nameof(loggingSettings.totalSize)) && request.Attributes!.Selected.Any())
    {
      request.Attributes.AddSelected(nameof(loggingSettings.folderPath));
    }

    return Task.CompletedTask;
  }

  /// <inheritdoc/>
  public override Task PostGetAsync(GetObjectRequest request)
  {
    if (!IsLoggingRequest(request))
    {
      return Task.CompletedTask;
    }

    if (request.Attributes.IsSelectedOrDefault(nameof(loggingSettings.totalSize)))
    {
      var item = request.GetResponse().Item;
      var folderPath = item.Get<string>(nameof(loggingSettings.folderPath));

      item.Set(nameof(loggingSettings.totalSize), GetFolderFormattedSize(folderPath), false);
    }

    return Task.CompletedTask;
  }

  private bool IsLoggingRequest(Request request)
  {
    return (request.EntityType == this.componentSettingType || request.EntityType == this.loggingSettingType)
           && request.Path.LastKey!.IsIdEqual("5BA1BB6E-8147-40B7-BF9D-01B5B70CEF4D");
  }

  private static void ValidateFileSize(object value)
  {
    ValidateSize(value, Errors.Logging_IncorrectFileSize, 256L * 1024, 100L * 1024 * 1024);
  }

  private static void ValidateAttachSize(object value)
  {
    ValidateSize(value, Errors.Logging_IncorrectAttachSize, 1024L * 1024, 500L * 1024 * 1024);
  }

  private static void ValidateSize(object value, string error, long min, long max)
  {
    if (value is not string file)
    {
      throw new BadRequestException(string.Format(error, min.FormatSize(), max.FormatSize()));
    }

    int index = file.IndexOf("KB");

    if (index == -1)
    {
      index = file.IndexOf("MB");
    }

    if (index == -1)
    {
      index = file.IndexOf("GB");
    }

    if (index != -1 && file.Length > (index + 2))
    {
      throw new BadRequestException(string.Format(error, min.FormatSize(), max.FormatSize()));
    }

    var size = value is string fileSize
         ? (long)log4net.Util.OptionConverter.ToFileSize(fileSize, -1)
         : -1;

    if (size == -1 || size < min || size > max)
    {
      throw new BadRequestException(string.Format(error, min.FormatSize(), max.FormatSize()));
    }
  }

  private static string? GetFolderFormattedSize(string? path)
  {
    if (string.IsNullOrEmpty(path))
    {
      return null;
    }

    try
    {
      long size = 0;

      // Add subdirectory sizes.
      foreach (string file in Directory.GetFiles(Log4NetExtension.ExpandPath(path), "*.*", SearchOption.AllDirectories))
      {
        try
        {
          size += new FileInfo(file).Length;
        }
        catch { }
      }

      return size.FormatSize();
    }
    catch { }

    return null;
  }

  private static void ValidateFileCount(object value)
  {
    int fileCount = -1;

    try
    {
      fileCount = Convert.ToInt32(value);
    }
    catch (FormatException)
    { }

    if (fileCount == -1 || fileCount < 1 || fileCount > 100)
    {
      throw new BadRequestException(string.Format(Errors.Logging_IncorrectFileCount, 1, 100));
    }
  }

  private static void ValidateLogPattern(object value)
  {
    if (value is not string pattern)
    {
      throw new BadRequestException(string.Format(Errors.Logging_IncorrectLogPattern));
    }

    try
    {
      log4net.Layout.PatternLayout layout = new()
      {
        ConversionPattern = pattern,
        IgnoresException = false
      };

      layout.ActivateOptions();
    }
    catch
    {
      throw new BadRequestException(string.Format(Errors.Logging_IncorrectLogPattern));
    }
  }

  private static void ValidateLogPath(object value)
  {
    if (value is not string path)
    {
      throw new BadRequestException(Errors.Logging_IncorrectLogPath);
    }

    try
    {
      Path.GetFullPath(path);

      path = Environment.ExpandEnvironmentVariables(path);

      if (!Path.IsPathFullyQualified(path))
      {
        path = Path.Combine(AppContext.BaseDirectory, path);
      }

      Path.GetFullPath(path);
    }
    catch
    {
      throw new BadRequestException(string.Format(Errors.Logging_IncorrectLogPath));
    }
  }

  #endregion
}
