/*
 * Checks that a forest recovery backup folder holds the expected files and that they match their
 * recorded CRC32 checksums, then stores the paths of the directory database, its log folder, the
 * SYSTEM hive and the Sys Vol folder in the workflow context. InvokeAsync first checks each
 * required entry, then loads metadata.json, verifying it against its .crc32 side file, and unless
 * SkipCRC32Check is set compares the CRC32 of every file listed per component. Every failure is
 * reported to the operation context and added to one shared error list, which alone decides
 * success or failure. The four paths are stored even when validation fails.
 */
using Cyverex.Agent.Backup.Contracts;
using Cyverex.Agent.Backup.Metadata;
using Cyverex.Agent.Backup.Utils;
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Core.Contracts;
using Cyverex.Agent.ForestRecovery.Resources;
using EnsureThat;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace Cyverex.Agent.ForestRecovery
{
	[Serializable]
	public class ValidateBackupFiles : AgentAction
	{		
		public override AgentOp AgentOp => AgentOp.ValidateBackupFiles;

		public override string Name => Resources.Actions.ActionName_ValidateBackupFiles;

		public override IEnumerable<string> ArgumentNames => new[] { "InstallationMediaPath", "SkipCRC32Check" };
				
		public override async System.Threading.Tasks.Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
		{
			var ctx = (parameters as WorkflowContext)!;
			EnsureArg.IsNotNullOrWhiteSpace(ctx.InstallationMediaPath, nameof(ctx.InstallationMediaPath));
			// Filled both here and inside ValidateBackupFilesCRC; any entry at all turns the
			// result into a failure.
			List<string> errors = new();
						
			(ctx.DitFilePath, ctx.DitLogsPath, ctx.SystemHiveFilePath, ctx.SysVolPath) = await InvokeFuncAsync(() =>
			{
				var volumePath = ctx.InstallationMediaPath;
				var requiredFilesToExist = RequiredBackupFiles;
				foreach (var file in requiredFilesToExist)
				{
					var path = Path.Combine(volumePath, file);

					// A trailing backslash marks a directory entry, which only has to exist; other
					// entries are files that must exist and be non-empty.
					if (file.EndsWith('\\'))
					{
						if (!Directory.Exists(path))
						{
							var error = string.Format(Errors.DirectoryNotFoundInBackup, file);
							context.Report(error, Severity.Error);
							errors.Add(error);
						}
					}
					else if (!File.Exists(path) || IsFileEmpty(path))
					{
						var error = string.Format(Errors.FileNotFoundInBackup, file);
						context.Report(error, Severity.Error);
						errors.Add(error); 
					}
				}								

				// Per-file CRC checks need the component list, so they run only when the metadata
				// loaded and passed its own checksum test.
				if (TryGetBackupMetadata(volumePath, out var metadata, out var ex, context))
				{
					if (!ctx.SkipCRC32Check)
					{
						ValidateBackupFilesCRC(volumePath, metadata, context, errors);
					}
				}
				else
				{
					// A null exception means the file was read but its checksum did not match or
					// it had no components, so the message is formatted without exception text.
					if (ex == null)
					{
						_log.Error("Backup components are empty");
					}

					var error = string.Format(Errors.ComponentsNotFound, ex?.Message);
					context.Report(error, Severity.Error);
					errors.Add(error);
				}

				// These paths follow the same layout that RequiredBackupFiles checks for.
				var ditPath = Path.Combine(volumePath, "Active Directory", "ntds.dit");
				var ditLogsPath = Path.Combine(volumePath, "Active Directory");
				var systemHivePath = Path.Combine(volumePath, "Registry", "SYSTEM");
				var sysvolPath = Path.Combine(volumePath, "Sys Vol");

				return (ditPath, ditLogsPath, systemHivePath, sysvolPath);
			});

			// The summary message is shown only when the VHD exposes a path and the CRC check ran;
			// the result below does not depend on it.
			var backupFolder = (ctx.VHD as IVhdService)?.VhdPath;
			if (!string.IsNullOrEmpty(backupFolder) && !ctx.SkipCRC32Check)
			{
				if (!errors.Any())
				{
					context.Report(string.Format(Resources.Messages.Action_BackupValidated, ctx?.BackupPath ?? backupFolder), Severity.Success);
				}
				else
				{
					context.Report(string.Format(Resources.Messages.Action_BackupValidationFailed, ctx?.BackupPath ?? backupFolder), Severity.Error);
				}
			}

			// Each collected message becomes one ExecutionError, in the order it was found.
			var result = errors.Any() 
				? new ActionResult(ExecutionResult.failure) 
				{ 
					Errors = errors.Select(e => new ExecutionError { message = e }).ToArray() 
				} 
				: ActionResult.GenericSuccess;
			return result;
		}
		/// <summary>
		/// Relative to the installation media path; entries ending in a backslash are directories.
		/// </summary>
		private static string[] RequiredBackupFiles =
		{			
			"metadata.json",
			"DCmetadata.json",
			"DomainMetadata.json",
			"ForestMetadata.json",

			"Active Directory\\ntds.dit",		
			"Registry\\SYSTEM",

			"Sys Vol\\",
			"Sys Vol\\domain\\Policies\\",

			"Sys Vol\\domain\\Policies\\{6AC1786C-016F-11D2-945F-00C04fB984F9}\\",
			"Sys Vol\\domain\\Policies\\{6AC1786C-016F-11D2-945F-00C04fB984F9}\\MACHINE\\",
			"Sys Vol\\domain\\Policies\\{6AC1786C-016F-11D2-945F-00C04fB984F9}\\USER\\",
			"Sys Vol\\domain\\Policies\\{6AC1786C-016F-11D2-945F-00C04fB984F9}\\GPT.INI",

			"Sys Vol\\domain\\Policies\\{31B2F340-016D-11D2-945F-00C04FB984F9}\\",
			"Sys Vol\\domain\\Policies\\{31B2F340-016D-11D2-945F-00C04FB984F9}\\MACHINE\\",
			"Sys Vol\\domain\\Policies\\{31B2F340-016D-11D2-945F-00C04FB984F9}\\USER\\",
			"Sys Vol\\domain\\Policies\\{31B2F340-016D-11D2-945F-00C04FB984F9}\\GPT.INI",
		};
		/// <summary>
		/// A size that cannot be read counts as empty, so the caller reports the file as not found.
		/// </summary>
		private bool IsFileEmpty(string filePath)
		{
			try
			{
				return new FileInfo(filePath).Length == 0;
			}
			catch (Exception ex)
			{
				_log.Error("Getting size of file " + filePath, ex);
				return true;
			}
		}
		private void ValidateBackupFilesCRC(string volumePath, BackupMetadata metadata, IOperationContext context, List<string> errors)
		{
			foreach (var component in metadata.Components)
			{
				context.Report(string.Format(Messages.ValidatingComponentFiles, component.Name), Severity.Informational);
				foreach (var file in component.Files)
				{
					// Checked once per file, so a long component can be cancelled between files as
					// well as inside the CRC calculation.
					CancellationToken.ThrowIfCancellationRequested();

					// Entries with a zero CRC or no path are not verified. A file whose CRC cannot
					// be computed, because it is missing or unreadable, is reported as not found.
					if (file.Crc32 != 0 && file.Path != null)
					{
						_log.Debug(file.Path ?? "");
						_log.Debug($"\tSaved CRC32: {file.Crc32:X}");

						var path = Path.Combine(volumePath, file.Path);
						if (TryCalculateCRC32(path, out var crc32))
						{
							_log.Debug($"\tCalculated CRC32: {crc32:X}");
							if (file.Crc32 != crc32)
							{
								var error = string.Format(Errors.InvalidCRC32, file.Path);
								context.Report(error, Severity.Error);
								context.Report(string.Format(Resources.Messages.WrongCRC32, file.Path, file.Crc32, crc32), Severity.Debug);
								errors.Add(error);
							}
						}
						else
						{
							var error = string.Format(Errors.FileNotFoundInBackup, file.Path);
							context.Report(error, Severity.Error);
							errors.Add(error);
						}
					}
				}
			}
		}
		/// <summary>
		/// The .crc32 side file is optional: if it is missing or unparsable the comparison is
		/// skipped, but if present it must equal the computed value, which must also be non-zero.
		/// Metadata can be set even when false is returned.
		/// </summary>
		private bool TryGetBackupMetadata(string volumePath, out BackupMetadata metadata, 
			out Exception error, IOperationContext context)
		{
			metadata = null;
			error = null; 
			try
			{
				var fileName = Path.Combine(volumePath, "metadata.json");
				var json = File.ReadAllText(fileName);
				metadata = JsonConvert.DeserializeObject<BackupMetadata>(json);

				if (TryGetFileCRC32(fileName, out var fileCRC32) && TryCalculateCRC32(fileName, out var metadataCRC32))
				{
					// For example, a side file reading 1A2B3C4D passes only if the computed CRC32
					// is 0x1A2B3C4D.
					if (metadataCRC32 == 0 || fileCRC32 != metadataCRC32)
					{
						return false;
					}
				}

				return metadata != null && metadata.Components != null;
			}
			catch (Exception ex)
			{
				_log.Error("Cannot read backup metadata file", ex);
				error = ex;
				return false;
			}
		}
		/// <summary>
		/// On failure crc32 stays 0, so callers must use the return value, not the number, to tell
		/// failure apart.
		/// </summary>
		private bool TryCalculateCRC32(string path, out uint crc32)
		{
			crc32 = 0;
			try
			{
				crc32 = Crc32Helper.Calculate(path, CancellationToken);
				return true;
			}
			catch (Exception ex)
			{
				_log.Error("Cannot calculate CRC32 of " + path, ex);
				return false;
			}
		}
		private bool TryGetFileCRC32(string path, out uint crc32)
		{
			crc32 = 0;
			try
			{
				var crc32Path = path + ".crc32";
				var savedMetadataCrc32 = File.ReadAllText(crc32Path);
				if (string.IsNullOrEmpty(savedMetadataCrc32))
				{
					_log.Warn("Cannot read CRC32 of " + path + " bacause it is empty");
					return false;
				}
				// HexNumber accepts hex digits with surrounding white space but no 0x prefix, so a
				// trailing newline in the side file still parses.
				return uint.TryParse(savedMetadataCrc32, NumberStyles.HexNumber, null, out crc32);
			}
			catch (Exception ex)
			{
				_log.Warn("Cannot read CRC32 of " + path, ex);
			}
			return false;
		}
		/// <summary>
		/// The log is handed to the base action, which supplies the _log used throughout.
		/// </summary>
		public ValidateBackupFiles(ILog log) : base(log)
		{
			
		}
	}
}
