/*
 * Copies the domain part of a restored SYSVOL tree into the local SYSVOL location. InvokeAsync
 * resolves the target root, deletes the subdirectories of the target domain folder, then copies
 * each source file through IFileCopy to the same relative path under the target. It passes the
 * operation context to each copy. After the copy finishes, it reports a success message naming
 * this machine.
 */
using Cyverex.Agent.Backup;
using Cyverex.Agent.Contracts;
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Core.Contracts;
using Cyverex.Agent.ForestRecovery.Resources;
using EnsureThat;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.Agent.ForestRecovery
{
	public class UpdateSysvolFiles : AgentAction
	{
		public override AgentOp AgentOp => AgentOp.UpdateSysvolFiles;

		public override string Name => Resources.Actions.ActionName_UpdateSysvolFiles;

		public override IEnumerable<string> ArgumentNames => new[] { "SysVolPath", "TargetSysvolPath" };
		private IFileCopy _fileCopy;
		private IFileReplicationService _fileReplicationService;

		public UpdateSysvolFiles(ILog log, IFileCopy fileCopy, IFileReplicationService fileReplicationService) : base(log)
		{
			_fileCopy = fileCopy;
			_fileReplicationService = fileReplicationService;
		}
		private string DefaultSysvolPath => Path.Combine(Environment.GetEnvironmentVariable("SystemRoot"), "SYSVOL");
		
		public override async Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
		{
			var ctx = (parameters as WorkflowContext)!;
			var sourceSysvolPath = ctx.SysVolPath;
			
			await InvokeActionAsync(() =>
			{
				_log.Debug("Copying Sysvol files");
								
				var updatedSysvolPath = _fileReplicationService.GetSysvolRootPath();
				_log.Debug("SysVol root path registered by NetLogon: " + updatedSysvolPath);
				// An explicit TargetSysvolPath comes first, then the root the replication service
				// reports, then %SystemRoot%\SYSVOL. An empty string from an earlier source still
				// wins, because ?? only skips null.
				var targetSysvolPath = ctx.TargetSysvolPath ?? updatedSysvolPath ?? DefaultSysvolPath;

				var fileInfos = FileEnumerator.EnumFiles(Path.Combine(sourceSysvolPath, "domain"), "*.*", true).ToList();
				var total = fileInfos.Sum(a => (decimal)a.Size);
				_log.Debug($"Sysvol files Total size {total}");

				var domainFolderPath = Path.Combine(targetSysvolPath, "domain");
				CleanupDirectory(domainFolderPath);

				foreach (var fileInfo in fileInfos)
				{
					// Stripping the source root keeps paths starting at domain. For example,
					// source E:\Sys Vol and file E:\Sys Vol\domain\Policies\GPT.INI give
					// domain\Policies\GPT.INI, which lands under the target root.
					var relPath = fileInfo.FullPath.Substring(sourceSysvolPath.Length).TrimStart('\\');
					var dstPath = Path.Combine(targetSysvolPath, relPath);
					_log.Debug($"\t'{fileInfo.FullPath}' => '{dstPath}'," +
						$" Size: {fileInfo.Size}");					
					
					_fileCopy.CopyEx(fileInfo.FullPath, dstPath, context);
				}
			});

			context.Report(string.Format(Messages.Action_SysvolUpdated, Environment.MachineName), Severity.Success);
			return ActionResult.GenericSuccess;
		}

		private void CleanupDirectory(string path)
		{
			if (!string.IsNullOrEmpty(path))
			{
				try
				{
					// Longest paths come first, so nested folders are deleted before their
					// parents. A failed delete is logged and the loop goes on, so nothing here
					// throws to the caller.
					var dirs = FileEnumerator.EnumDirectories(path, "*", true).OrderByDescending(a => a.Length).ToArray();
					foreach (var dir in dirs)
					{
						try
						{
							Directory.Delete(dir, true);
							_log.Info("Deleted folder " + dir);
						}
						catch (Exception ex)
						{
							_log.Error("Failed to delete " + dir, ex);
						}
					}
				}
				catch (Exception ex)
				{
					_log.Error("Failed to cleanup " + path, ex);
				}
			}
		}
	}
}
