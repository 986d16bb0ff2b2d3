/*
 * Handles the Microsoft 365 side of RuleManager. It closes Office 365 sessions held by the shared
 * scopegen PowerShell session and runs member-eligibility validation for a task while registering
 * it in CurrentRunningRulesInfo. It also forwards SQL queries and rule statistics to _dbManager
 * and runs M365 configuration steps. ConfigureM365 first authorizes the caller through
 * AuthorizeMs365ConfigurationAccess. It then builds a script with GetPsCommand, whose arguments
 * EscapePsLiteral escapes, runs it on the shared PowerShell instance and returns the first output
 * item.
 */
using Cyverex.PolicyManager.AccessCheck;
using Cyverex.PolicyManager.AppImpl.Ext;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Helpers;
using Cyverex.PolicyManager.Model;
using Cyverex.PolicyManager.Rules;
using Cyverex.PolicyManager.Common.Rules;
using Cyverex.PolicyManager.Utils;
using Cyverex.PolicyManager.Rules.ExchangeOnPremise;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

using PolicyManagerWindowsService = Cyverex.PolicyManager.PolicyManagerWindowsService;
using PolicyTask = Cyverex.PolicyManager.PolicyTask;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Management.Automation.Runspaces;
using System.Management.Automation.Host;

using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using Cyverex.PolicyManager.Common.Structs;

namespace Cyverex.PolicyManager
{
	internal partial class RuleManager : IDisposable
	{
		internal void CloseAllOpenedOffice365Sessions()
		{
			PolicyManagerWindowsService.GetLog().Trace("Clear All Office 365 sessions if opened");

			try
			{
				// When there is no scopegen session nothing runs, and a failing script is only
				// logged, never rethrown.
				if (_scopegenSession != null)
				{
					_scopegenSession.GetPowerShell().AddScript("CloseAllOpenedOffice365Sessions").Invoke();
					// AddScript appends to the shared instance's command list, so the list is
					// emptied so that later invocations do not run this script again.
					_scopegenSession.GetPowerShell().Commands.Clear();
				}
			}
			catch (Exception e)
			{
				PolicyManagerWindowsService.GetLog().Trace("CloseAllOpenedOffice365Sessions failed: {0}", e);
			}
		}

		internal Dictionary<string, bool> RgValidateMembersEligibility(PolicyTask input)
		{
			// Each call gets a new ExecutionRunId, so the key added below does not collide with
			// other runs. Settings come from GetSettings(false).
			PolicyRunContext runContext = new PolicyRunContext()
			{
				CreatedTime = DateTime.Now,
				ExecutionRunId = Guid.NewGuid(),
				DbStorage = _dbManager,
				RuleManager = this,
				Task = input,
				Settings = DbManager.GetSettings(false)
			};
			try
			{
				// The dictionary is shared with other threads, so it is changed only under its own
				// lock. The entry marks an unscheduled run with no current rule (Guid.Empty).
				lock (CurrentRunningRulesInfo)
				{
					CurrentRunningRulesInfo.Add(runContext.ExecutionRunId, new RunInfo
					{
						RunContext = runContext,
						CurrentExecutingRuileId = Guid.Empty,
						ScheduledRun = false
					});
				}

				return GroupEngine.ValidateMembersEligibility(runContext);
			}
			finally
			{
				// The finally block removes the entry even when validation throws. ContainsKey
				// covers the case where Add itself failed.
				lock (CurrentRunningRulesInfo)
				{
					if (CurrentRunningRulesInfo.ContainsKey(runContext.ExecutionRunId))
					{
						CurrentRunningRulesInfo.Remove(runContext.ExecutionRunId);
					}
				}

				// Signalled after every call, whether validation returned or threw.
				ManagerThreadInformer.Set();
			}
		}

		internal List<List<PpObjVals>> QuerySql(DbType dbType, string sql)
		{
			// Returns null when _dbManager is null. The getters below dereference it directly and
			// would throw instead.
			return _dbManager?.QuerySql(dbType, sql);
		}

		internal Dictionary<Guid, long> GetLastRuleUsagePeriodInfo()
		{
			return _dbManager.GetLastRuleUsagePeriodInfo();
		}

		internal Dictionary<Guid, long> GetTotalRunsInfo()
		{
			return _dbManager.GetTotalRunsInfo();
		}

		internal Dictionary<Guid, long> GetLastRuleErrorsPeriodInfo()
		{
			return _dbManager.GetLastRuleErrorsPeriodInfo();
		}

		internal Dictionary<Guid, long> GetTotalErrorsInfo()
		{
			return _dbManager.GetTotalErrorsInfo();
		}

		/// <summary>
		/// Authorization comes before any script runs. Any exception is logged and rethrown. With
		/// no scopegen session the method returns null without running anything.
		/// </summary>
		internal string ConfigureM365(M365ConfigureStep step, string accessToken, string upn, string password)
		{
			PolicyManagerWindowsService.GetLog().Trace("ConfigureM365<< Step: {0}", step);
			string appId = null;

			try
			{
				AuthorizeMs365ConfigurationAccess(accessToken);

				if (_scopegenSession != null)
				{
					var ps = _scopegenSession.GetPowerShell();
					// Errors and commands left from earlier runs on the shared instance are
					// cleared, so they are not reported as this step's failure.
					ps.Streams.Error?.Clear();
					ps.Commands.Clear();

					string psCmd = GetPsCommand(step, accessToken, upn, password);
					var result = ps.AddScript(psCmd).Invoke();

					// Any error record fails the step, even if output was produced. All messages
					// are joined, one per line, into the exception text.
					if (ps.Streams.Error != null && ps.Streams.Error.Count > 0)
					{
						var sb = new StringBuilder();
						foreach (var err in ps.Streams.Error)
						{
							sb.AppendLine(err.ToString());
						}
						throw new Exception(sb.ToString());
					}

					if (result != null)
					{
						// Only the first output item is used. An empty result or a null item
						// leaves appId null.
						foreach (var item in result)
						{
							appId = item?.ToString();
							break;
						}
					}
				}
			}
			catch (Exception ex)
			{
				PolicyManagerWindowsService.GetLog().Trace("ConfigureM365 failed: {0}", ex);
				throw;
			}

			PolicyManagerWindowsService.GetLog().Trace("ConfigureM365 AppId: '{0}'>>", appId);
			return appId;
		}

		/// <summary>
		/// Maps each step to one PowerShell function call. Every argument is escaped before it is
		/// placed inside single quotes, so a UPN such as O'Neil cannot end the literal early. A
		/// null argument interpolates as '' in the script.
		/// </summary>
		private static string GetPsCommand(M365ConfigureStep step, string accessToken, string upn, string password)
		{
			accessToken = EscapePsLiteral(accessToken);
			upn = EscapePsLiteral(upn);
			password = EscapePsLiteral(password);

			switch (step)
			{
				case M365ConfigureStep.CheckAccountExists:
					return $"CheckAADConnectionAccountExists -AccessToken '{accessToken}' -Upn '{upn}'";
				case M365ConfigureStep.CreateAccount:
					return $"CreateAADConnectionAccount -AccessToken '{accessToken}' -Upn '{upn}' -Pwd '{password}'";
				case M365ConfigureStep.AddAccountToRoles:
					return $"AddAADConnectionAccountToRoles -AccessToken '{accessToken}' -Upn '{upn}' -Pwd '{password}'";
				case M365ConfigureStep.CheckApplication:
					return $"CheckAADApplicationExists -AccessToken '{accessToken}'";
				case M365ConfigureStep.CreateApplication:
					return $"CreateAADApplication -AccessToken '{accessToken}'";
				// Any other step value throws NotSupportedException carrying the step name.
				default:
					throw new NotSupportedException(step.ToString());
			}
		}

		private static string EscapePsLiteral(string value)
		{
			// Null passes through unchanged, so GetPsCommand renders it as an empty literal.
			return value == null ? null : CodeGeneration.EscapeSingleQuotedStringContent(value);
		}

		/// <summary>
		/// Returns normally to allow the call. Every denial logs its reason and throws
		/// SecurityException("Access denied.").
		/// </summary>
		private void AuthorizeMs365ConfigurationAccess(string accessToken)
		{
			// 1. Check if Ms365 extension is enabled
			if (!_dbManager.GetExtDisabledStatus().TryGetValue("Office365Ext", out var isDisabled) || isDisabled)
			{
				// A missing Office365Ext entry counts as disabled, just like an explicit true.
				PolicyManagerWindowsService.GetLog().Trace("AuthorizeMs365ConfigurationAccess: Microsoft 365 extension is disabled.");
				throw new System.Security.SecurityException("Access denied.");
			}

			// 2. Check if Ms365 is mapped to Directory
			var ms365ExtSets = Ms365ExtSettingsBuilder.BuildFromSettings(
				_dbManager.GetExtSettings("Office365Ext")
			);

			// With no configured credential user name there is no managed tenant, so access
			// depends on the calling user instead.
			if (ms365ExtSets == null || ms365ExtSets.Credential?.UserName == null)
			{
				// 3. check if user roles match
				var loggedOnUser = ExecutionOperationContext.GetExecutionOperationContext();
				// Any one of these three roles grants access without checking the token's tenant.
				if (
						loggedOnUser != null &&
						(
							loggedOnUser.AccessList?.RoleType.HasFlag(RoleTypeEnum.RFAdministrator) == true ||
							loggedOnUser.AccessList?.RoleType.HasFlag(RoleTypeEnum.RFPowerUser) == true ||
							loggedOnUser.AccessList?.RoleType.HasFlag(RoleTypeEnum.MailClientsAdministrator) == true
						)
					)
				{
					return;
				}

				// Callers without those roles need an M365 identity with a UPN.
				var ms365Identity = loggedOnUser?.AdminPrincipal?.GetMs365Identity();
				if
					(
					ms365Identity?.UserPrincipalName == null)
				{
					PolicyManagerWindowsService.GetLog().Trace("AuthorizeMs365ConfigurationAccess: ms365Identity?.UserPrincipalName == null");
					throw new System.Security.SecurityException("Access denied.");
				}

				// 4. Check if identity tenant match token tenant
				var identityupnTenantId = Ms365Utils.ResolveTenantIdByName(
					Ms365Utils.DiscoverTenantDomainByUser(ms365Identity.UserPrincipalName)
				);
				// The token's tenant must equal, ignoring case, the tenant resolved from the
				// domain of the caller's UPN.
				var accessTokenTenantId = Ms365Utils.RetrieveTenantIdFromToken(accessToken);

				if (!StringComparer.OrdinalIgnoreCase.Equals(accessTokenTenantId, identityupnTenantId))
				{
					PolicyManagerWindowsService.GetLog().Trace("AuthorizeMs365ConfigurationAccess: IdentityTenantId: '{0}' TokenTenantId: '{1}'", identityupnTenantId, accessTokenTenantId);
					throw new System.Security.SecurityException("Access denied.");
				}
			}
			else
			{
				// 3. Check if managed tenant mstch token tenant
				var managedTenantId = Ms365Utils.ResolveTenantIdByName(
					Ms365Utils.DiscoverTenantDomainByUser(ms365ExtSets?.Credential?.UserName)
				);
				// With a configured account, the token must belong to that account's tenant,
				// whatever the caller's roles.
				var accessTokenTenantId = Ms365Utils.RetrieveTenantIdFromToken(accessToken);

				if (!StringComparer.OrdinalIgnoreCase.Equals(accessTokenTenantId, managedTenantId))
				{
					PolicyManagerWindowsService.GetLog().Trace("AuthorizeMs365ConfigurationAccess: ManagedTenantId: '{0}' TokenTenantId: '{1}'", managedTenantId, accessTokenTenantId);
					throw new System.Security.SecurityException("Access denied.");
				}
			}
		}
	}
}
