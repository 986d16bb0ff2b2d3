using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.Api.OData.Admin.Contracts.Model;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Interfaces;

namespace Cyverex.Api.Core.Converters
{
    internal static class ODataToAdminConvertUtils
    {
        internal const string BlankForm = "PM.Ext.Utils.blankform";

        /// <summary>
        /// Each command goes through ConvertCommand, so a null entry yields a null CmdLetCommand.
        /// An unsupported CommandType throws NotSupportedException out of ToList, so no partial
        /// list is returned. Also reused for form commands and membership query commands.
        /// </summary>
        internal static List<CmdLetCommand> ConvertCommands(this IEnumerable<command> commands)
        {
            return commands?.Select(ConvertCommand).ToList();
        }

        /// <summary>
        /// Null input gives null, not an empty list; each pair maps Id to Id and Value to Val
        /// through ConvertExtSetVal.
        /// </summary>
        internal static List<ExtSetVal> ConvertExtSetVals(this IEnumerable<idValuePair> vars)
        {
            return vars?.Select(ConvertExtSetVal).ToList();
        }

        /// <summary>
        /// Each pair keeps its Name and Value in a Category; null input gives null, and a null pair
        /// gives a null entry.
        /// </summary>
        internal static List<Category> ConvertCategories(this IEnumerable<nameValuePair> categories)
        {
            return categories?.Select(ConnvertCategory).ToList();
        }

        /// <summary>
        /// Joins the ids with commas and no spaces: ["f1", "f2"] gives "f1,f2" and a single id
        /// comes back unchanged. An empty list joins to an empty string, while a null list stays
        /// null.
        /// </summary>
        internal static string ConvertFormId(this List<string> formIds)
        {
            return formIds != null ? string.Join(",", formIds) : null;
        }

        /// <summary>
        /// Each string must be in a format Guid.Parse accepts; one malformed or null entry throws
        /// and no list is returned. Unlike most list converters here, this is not an extension
        /// method.
        /// </summary>
        internal static List<Guid> ConvertResusableActions(List<string> reusableActions)
        {
            // Select is lazy, so the parsing only runs when ToList on the next line enumerates,
            // and parse exceptions surface there.
            var guids = reusableActions?.Select((d) => Guid.Parse(d));
            return guids?.ToList();
        }

        /// <summary>
        /// Each override goes through ConvertPoShSettingOverride; null input gives null rather than
        /// an empty list.
        /// </summary>
        internal static List<PoShSettingOverride> ConvertFormOverrides(this IEnumerable<formSettingOverride> formOverrides)
        {
            return formOverrides != null ? formOverrides.Select(ConvertPoShSettingOverride).ToList() : null;
        }

        /// <summary>
        /// Shared by ConvertMembershipRule for object rules and by ConvertApprovalSettings for
        /// approvers; null input gives null.
        /// </summary>
        internal static List<ObjectIdentity> ConvertObjectIdenities(IEnumerable<targetObject> objects)
        {
            return objects != null ? objects.Select(ConvertObjectIdenitty).ToList() : null;
        }

        /// <summary>
        /// Each rule goes through ConvertMembershipRule, so a rule with a malformed Id throws and
        /// the whole list is lost.
        /// </summary>
        internal static List<GroupMembershipRule> ConvertGroupMembershipRules(this IEnumerable<membershipRule> membershipRules)
        {
            return membershipRules != null ? membershipRules.Select(ConvertMembershipRule).ToList() : null;
        }

        /// <summary>
        /// A malformed Id or an unlisted EventType in any rule throws from ToList;
        /// ConvertWorkItemNotificationConfig relies on the null-for-null result here.
        /// </summary>
        internal static List<WorkItemNotificationItem> ConvertWorkItemNotificationItems(IEnumerable<notificationRule> notificationItems)
        {
            return notificationItems != null ? notificationItems.Select(ConvertWorkItemNotificationItem).ToList() : null;
        }

        /// <summary>
        /// Returns a new list holding the same strings, so later changes to the returned list leave
        /// the source collection alone; null entries are kept and null input gives null.
        /// </summary>
        internal static List<string> ConvertStringCollection(IEnumerable<string> strings)
        {
            var convertedStrings = strings?.Select(d => d);
            return convertedStrings?.ToList();
        }

        /// <summary>
        /// Each pair becomes an AdvPv with the same Name and Value; used for the extended possible
        /// values of settings and overrides.
        /// </summary>
        internal static List<AdvPv> ConvertNameValuePairsToAdvPv(IEnumerable<nameValuePair> nvps)
        {
            return nvps != null ? nvps.Select(ConvertNameValuePairToAdvPv).ToList() : null;
        }

        /// <summary>
        /// Each definition goes through ConvertPoShSetting; null input gives null.
        /// </summary>
        internal static List<PoShSetting> ConvertPoShSettings(IEnumerable<formSettingDefinition> poShSettings)
        {
            return poShSettings != null ? poShSettings.Select(ConvertPoShSetting).ToList() : null;
        }

        /// <summary>
        /// advanced maps to SimpleBatchHandler and extended to BatchHandler. Any other value also
        /// gets BatchHandler, so this never throws.
        /// </summary>
        internal static RuleTypeHandleEnum MapAutomationRuleType(automationRuleType ruleType)
        {
            switch (ruleType)
            {
                case automationRuleType.advanced:
                    return RuleTypeHandleEnum.SimpleBatchHandler;

                case automationRuleType.extended:
                    return RuleTypeHandleEnum.BatchHandler;

                default: return RuleTypeHandleEnum.BatchHandler;
            }
        }

        /// <summary>
        /// A null pair gives null, so null entries survive in ConvertCategories.
        /// </summary>
        internal static Category ConnvertCategory(nameValuePair nvp)
        {
            return nvp != null ? new Category()
            {
                Name = nvp.Name,
                Value = nvp.Value,
            } : null;
        }

        /// <summary>
        /// Each sub-schedule is converted on its own, regardless of ScheduleType, so a daily
        /// schedule that also carries a Weekly block keeps both. StartDateTime and Disabled are
        /// copied as is, and only the Monthly branch can throw, through MapDayOfWeek.
        /// </summary>
        internal static PmSchedule ConvertSchedule(this schedule schedule)
        {
            return schedule != null ? new PmSchedule()
            {
                ScheduleType = MapScheduleType(schedule.ScheduleType),
                StartDateTime = schedule.StartDateTime,
                IsDisabled = schedule.Disabled,
                Daily = ConvertScheduleDaily(schedule.Daily),
                Hourly = ConvertScheduleHourly(schedule.Hourly),
                Weekly = ConvertScheduleWeekly(schedule.Weekly),
                Monthly = ConvertScheduleMonthly(schedule.Monthly)
            } : null;
        }

        /// <summary>
        /// Returns a string rather than an enum; unknown values give the text "Undefined" instead
        /// of an exception.
        /// </summary>
        internal static string MapScheduleType(scheduleType type)
        {
            switch (type)
            {
                case scheduleType.onetime:
                    return "OneTime";

                case scheduleType.daily:
                    return "Daily";

                case scheduleType.hourly:
                    return "Hourly";

                case scheduleType.weekly:
                    return "Weekly";

                case scheduleType.monthly:
                    return "Monthly";

                default: return "Undefined";
            }
        }

        /// <summary>
        /// Copies the day interval unchecked; a null daily block gives null.
        /// </summary>
        internal static PmDailySchedule ConvertScheduleDaily(dailySchedule scheduleDaily)
        {
            return scheduleDaily != null ? new PmDailySchedule()
            {
                EveryDays = scheduleDaily.EveryDayCount
            } : null;
        }

        /// <summary>
        /// Both the hour and minute counts are copied unchecked; a null hourly block gives null.
        /// </summary>
        internal static PmHourlySchedule ConvertScheduleHourly(hourlySchedule scheduleHourly)
        {
            return scheduleHourly != null ? new PmHourlySchedule()
            {
                EveryHours = scheduleHourly.EveryHourCount,
                EveryMinutes = scheduleHourly.EveryMinuteCount
            } : null;
        }

        /// <summary>
        /// The week interval is copied as is, and the day set goes through MapWeekDay, which
        /// accepts any flag combination.
        /// </summary>
        internal static PmWeeklySchedule ConvertScheduleWeekly(weeklySchedule scheduleWeekly)
        {
            return scheduleWeekly != null ? new PmWeeklySchedule()
            {
                EveryWeeks = scheduleWeekly.EveryWeekCount,
                WeekDays = MapWeekDay(scheduleWeekly.WeekDay)
            } : null;
        }

        /// <summary>
        /// Converts the flags bit by bit with HasFlag rather than by casting, so it does not depend
        /// on the two enums sharing bit values. Example: monday|wednesday|friday yields
        /// Monday|Wednesday|Friday.
        /// </summary>
        internal static PmWeekDayEnum MapWeekDay(scheduleWeekDayType weekDay)
        {
            PmWeekDayEnum weekDays = PmWeekDayEnum.Undefined;
            // The All flag takes priority. When it is set, the individual day bits are not checked
            // and the result is PmWeekDayEnum.All. Otherwise each day bit is copied one by one, so
            // no day bits in gives Undefined out.
            if (weekDay.HasFlag(scheduleWeekDayType.all))
            {
                weekDays |= PmWeekDayEnum.All;
            }
            else
            {
                if (weekDay.HasFlag(scheduleWeekDayType.monday))
                {
                    weekDays |= PmWeekDayEnum.Monday;
                }
                if (weekDay.HasFlag(scheduleWeekDayType.tuesday))
                {
                    weekDays |= PmWeekDayEnum.Tuesday;
                }
                if (weekDay.HasFlag(scheduleWeekDayType.wednesday))
                {
                    weekDays |= PmWeekDayEnum.Wednesday;
                }
                if (weekDay.HasFlag(scheduleWeekDayType.thursday))
                {
                    weekDays |= PmWeekDayEnum.Thursday;
                }
                if (weekDay.HasFlag(scheduleWeekDayType.friday))
                {
                    weekDays |= PmWeekDayEnum.Friday;
                }
                if (weekDay.HasFlag(scheduleWeekDayType.saturday))
                {
                    weekDays |= PmWeekDayEnum.Saturday;
                }
                if (weekDay.HasFlag(scheduleWeekDayType.sunday))
                {
                    weekDays |= PmWeekDayEnum.Sunday;
                }
            }
            return weekDays;
        }

        /// <summary>
        /// A null monthly block gives null; the month set goes through MapMonthNumber and the day
        /// rule through ConvertScheduleMonthlyDays.
        /// </summary>
        internal static PmMonthlySchedule ConvertScheduleMonthly(monthlySchedule scheduleMonthly)
        {

            return scheduleMonthly != null ? new PmMonthlySchedule()
            {
                MonthNumbers = MapMonthNumber(scheduleMonthly.MonthNumbers),
                Days = ConvertScheduleMonthlyDays(scheduleMonthly.Days)
            } : null;
        }

        /// <summary>
        /// Uses the same bit-by-bit copy as MapWeekDay. Example: january|july yields January|July,
        /// and input bits outside the listed months are ignored.
        /// </summary>
        internal static PmMonthEnum MapMonthNumber(scheduleMonthType month)
        {
            PmMonthEnum months = PmMonthEnum.Undefined;
            // As with week days, All short-circuits the per-month checks. A value with no bits set
            // maps to PmMonthEnum.Undefined.
            if (month.HasFlag(scheduleMonthType.all))
            {
                months |= PmMonthEnum.All;
            }
            else
            {
                if (month.HasFlag(scheduleMonthType.january))
                {
                    months |= PmMonthEnum.January;
                }
                if (month.HasFlag(scheduleMonthType.february))
                {
                    months |= PmMonthEnum.February;
                }
                if (month.HasFlag(scheduleMonthType.march))
                {
                    months |= PmMonthEnum.March;
                }
                if (month.HasFlag(scheduleMonthType.april))
                {
                    months |= PmMonthEnum.April;
                }
                if (month.HasFlag(scheduleMonthType.may))
                {
                    months |= PmMonthEnum.May;
                }
                if (month.HasFlag(scheduleMonthType.june))
                {
                    months |= PmMonthEnum.June;
                }
                if (month.HasFlag(scheduleMonthType.july))
                {
                    months |= PmMonthEnum.July;
                }
                if (month.HasFlag(scheduleMonthType.august))
                {
                    months |= PmMonthEnum.August;
                }
                if (month.HasFlag(scheduleMonthType.september))
                {
                    months |= PmMonthEnum.September;
                }
                if (month.HasFlag(scheduleMonthType.october))
                {
                    months |= PmMonthEnum.October;
                }
                if (month.HasFlag(scheduleMonthType.november))
                {
                    months |= PmMonthEnum.November;
                }
                if (month.HasFlag(scheduleMonthType.december))
                {
                    months |= PmMonthEnum.December;
                }
            }
            return months;
        }

        /// <summary>
        /// DayNumber is copied without a range check. WeekDay goes through MapDayOfWeek, which
        /// accepts exactly one day, so a combined value such as monday|friday, or all, throws
        /// NotSupportedException even when Type is number.
        /// </summary>
        internal static PmMonthlyScheduleDays ConvertScheduleMonthlyDays(monthlyDaysSchedule scheduleMonthlyDays)
        {
            return scheduleMonthlyDays != null ? new PmMonthlyScheduleDays()
            {
                DayNumber = scheduleMonthlyDays.DayNumber,
                Type = MapMonthDayType(scheduleMonthlyDays.Type),
                WeekDayInMonth = MapWeekDayNumber(scheduleMonthlyDays.WeekDayInMonth),
                WeekDay = MapDayOfWeek(scheduleMonthlyDays.WeekDay)
            } : null;
        }

        /// <summary>
        /// The switch compares whole values, so only a single day matches. Any flag combination
        /// reaches default and throws, unlike MapWeekDay.
        /// </summary>
        internal static DayOfWeek MapDayOfWeek(scheduleWeekDayType day)
        {
            switch (day)
            {
                case scheduleWeekDayType.monday:
                    return DayOfWeek.Monday;

                case scheduleWeekDayType.tuesday:
                    return DayOfWeek.Tuesday;

                case scheduleWeekDayType.wednesday:
                    return DayOfWeek.Wednesday;

                case scheduleWeekDayType.thursday:
                    return DayOfWeek.Thursday;

                case scheduleWeekDayType.friday:
                    return DayOfWeek.Friday;

                case scheduleWeekDayType.saturday:
                    return DayOfWeek.Saturday;

                case scheduleWeekDayType.sunday:
                    return DayOfWeek.Sunday;

                default: throw new NotSupportedException();
            }
        }

        internal static PmMonthDayType MapMonthDayType(scheduleMonthDayType dayType)
        {
            // weekDay maps to WeekDay and number to Number. Any other value becomes Number, so
            // unknown input does not throw here.
            switch (dayType)
            {
                case scheduleMonthDayType.weekDay:
                    return PmMonthDayType.WeekDay;

                case scheduleMonthDayType.number:
                    return PmMonthDayType.Number;

                default: return PmMonthDayType.Number;
            }
        }

        internal static PmMonthWeekNumberEnum MapWeekDayNumber(scheduleMonthWeekNumberType weekNumber)
        {
            switch (weekNumber)
            {
                case scheduleMonthWeekNumberType.last:
                    return PmMonthWeekNumberEnum.Last;

                case scheduleMonthWeekNumberType.first:
                    return PmMonthWeekNumberEnum.First;

                case scheduleMonthWeekNumberType.second:
                    return PmMonthWeekNumberEnum.Second;

                case scheduleMonthWeekNumberType.third:
                    return PmMonthWeekNumberEnum.Third;

                case scheduleMonthWeekNumberType.fourth:
                    return PmMonthWeekNumberEnum.Fourth;

                // Unrecognized week numbers fall back to Undefined instead of throwing, unlike the
                // day-of-week mapping.
                default: return PmMonthWeekNumberEnum.Undefined;
            }
        }

        /// <summary>
        /// Copies DisplayName and Tag and maps Type through MapActorType; a null actorInfo gives
        /// null.
        /// </summary>
        internal static CreatorInfo ConvertCreatorInfo(this actorInfo actorInfo)
        {
            return actorInfo != null ? new CreatorInfo()
            {
                DisplayName = actorInfo.DisplayName,
                Type = MapActorType(actorInfo.Type),
                Tag = actorInfo.Tag
            } : null;
        }

        internal static CreatorIdentityTypeEnum MapActorType(actorType type)
        {
            switch (type)
            {
                case actorType.windowsIdentity:
                    return CreatorIdentityTypeEnum.WindowsIdentity;

                case actorType.cyverexService:
                    return CreatorIdentityTypeEnum.CyverexService;

                // Unknown actor types map to NotSet rather than throwing.
                default: return CreatorIdentityTypeEnum.NotSet;
            }
        }

        /// <summary>
        /// The three parameter lists each become CmdLetParamsInfo lists through
        /// ConvertAdminParamNameValuePair; a null list stays null and null entries stay null.
        /// CommandId and ExtensionId become ExtCommandID and ExtModuleID, and only CommandType can
        /// throw.
        /// </summary>
        internal static CmdLetCommand ConvertCommand(command command)
        {
            return command != null ? new CmdLetCommand()
            {
                DisplayName = command.DisplayName,
                Command = command.Command,
                ExtCommandID = command.CommandId,
                CommandType = MapCommandType(command.CommandType),
                ExtModuleID = command.ExtensionId,
                Module = command.Module,
                ExtModuleVersion = command.ModuleVersion,
                Order = command.Order,
                PropertySetName = command.PropertySetName,
                CommonParameters = command.CommonParameters?.Select(ConvertAdminParamNameValuePair)?.ToList(),
                Parameters = command.Parameters?.Select(ConvertAdminParamNameValuePair)?.ToList(),
                BehaviorParameters = command.BehaviorParameters?.Select(ConvertAdminParamNameValuePair)?.ToList()
            } : null;
        }

        internal static PsCommandTypeEnum MapCommandType(commandType type)
        {
            switch (type)
            {
                case commandType.unknown:
                    return PsCommandTypeEnum.Unknown;

                case commandType.cmdLet:
                    return PsCommandTypeEnum.CmdLet;

                case commandType.cmdLetExt:
                    return PsCommandTypeEnum.CmdLetExt;

                // Only the unknown, cmdLet and cmdLetExt command types are accepted. Anything else
                // throws NotSupportedException and fails the whole command list.
                default: throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Name becomes ParamName and Value is copied; a null pair gives a null entry in the
        /// command's parameter list.
        /// </summary>
        internal static CmdLetParamsInfo ConvertAdminParamNameValuePair(nameValuePair anvp)
        {
            return anvp != null ? new CmdLetParamsInfo()
            {
                ParamName = anvp.Name,
                Value = anvp.Value
            } : null;
        }

        internal static ExtSetVal ConvertExtSetVal(idValuePair ivp)
        {
            return ivp != null ? new ExtSetVal()
            {
                Id = ivp.Id,
                Val = ivp.Value
            } : null;
        }

        /// <summary>
        /// The Alternative* fields become Alt* and SettingsGroup becomes GroupName. The two
        /// possible-value collections are copied into new lists, and the Replace flags, Mandatory
        /// and SelectAnyPV pass through unchanged.
        /// </summary>
        internal static PoShSettingOverride ConvertPoShSettingOverride(formSettingOverride formSetting)
        {
            return formSetting != null ? new PoShSettingOverride()
            {
                Id = formSetting.Id,
                ValuePicker = formSetting.ValuePicker,
                ValuePickerOptions = formSetting.ValuePickerOptions,
                AltValuePicker = formSetting.AlternativeValuePicker,
                AltValuePickerOptions = formSetting.AlternativeValuePickerOptions,
                GroupName = formSetting.SettingsGroup,
                SharedPossibleValues = ConvertStringCollection(formSetting.SharedPossibleValues),
                ExtendedPossibleValues = ConvertNameValuePairsToAdvPv(formSetting.ExtendedPossibleValues),
                ReplacePossibleValues = formSetting.ReplacePossibleValues,
                ReplaceSharedPossibleValues = formSetting.ReplaceSharedPossibleValues,
                Mandatory = formSetting.Mandatory,
                SelectAnyPV = formSetting.SelectAnyPV
            } : null;
        }

        /// <summary>
        /// A null pair gives a null entry; Name and Value are copied one to one.
        /// </summary>
        internal static AdvPv ConvertNameValuePairToAdvPv(nameValuePair nvp)
        {
            return nvp != null ? new AdvPv()
            {
                Name = nvp.Name,
                Value = nvp.Value
            } : null;
        }

        /// <summary>
        /// UpgradeCode arrives as a string and becomes an int. Null, empty or whitespace gives 0
        /// and "12" gives 12; any other text makes int.Parse throw FormatException or
        /// OverflowException. Flags keep only StateForm and DefaultForm, and both command lists can
        /// throw through MapCommandType.
        /// </summary>
        internal static WebFormDefinition ConvertWebFormDefinition(this webFormDefinition webFormDefinition)
        {
            return webFormDefinition != null ? new WebFormDefinition()
            {
                DilaogOptions = webFormDefinition.DilaogOptions,
                CommandDialogTemplate = webFormDefinition.CommandDialogTemplate,
                Form = webFormDefinition.Form,
                Schema = webFormDefinition.Schema,
                Flags = MapRuleFalgs(webFormDefinition.Flags),
                UpgradeCode = string.IsNullOrWhiteSpace(webFormDefinition.UpgradeCode) ? 0 : int.Parse(webFormDefinition.UpgradeCode),
                GetObjectPropertiesCommands = ConvertCommands(webFormDefinition.GetObjectPropertiesCommands),
                ValidateCommands = ConvertCommands(webFormDefinition.ValidateCommands)
            } : null;
        }

        /// <summary>
        /// Only StateForm and DefaultForm are carried over, and any other input bit is dropped.
        /// Example: StateForm|DefaultForm yields both flags, and a value with neither yields None.
        /// </summary>
        internal static RulesFlagsEnum MapRuleFalgs(ruleFlagsType flags)
        {
            RulesFlagsEnum ruleflags = RulesFlagsEnum.None;
            if (flags.HasFlag(ruleFlagsType.StateForm))
            {
                ruleflags |= RulesFlagsEnum.StateForm;
            }
            if (flags.HasFlag(ruleFlagsType.DefaultForm))
            {
                ruleflags |= RulesFlagsEnum.DefaultForm;
            }
            return ruleflags;
        }

        /// <summary>
        /// IdentityType becomes IdentType with no mapping. Id stays as given here, unlike the
        /// Guid-parsed Ids of membership and notification rules.
        /// </summary>
        internal static ObjectIdentity ConvertObjectIdenitty(targetObject targetObject)
        {
            return targetObject != null ? new ObjectIdentity()
            {
                Id = targetObject.Id,
                DisplayName = targetObject.DisplayName,
                IdentType = targetObject.IdentityType,
                IdFieldName = targetObject.IdFieldName
            } : null;
        }

        /// <summary>
        /// A null rule gives null, but a non-null rule must have an Id that Guid.Parse accepts, or
        /// the conversion throws.
        /// </summary>
        internal static GroupMembershipRule ConvertMembershipRule(membershipRule membershipRule)
        {
            if (membershipRule == null) return null;
            // Rules that are neither query nor object rules keep IncludeQuery, and below they
            // get null for both RuleQueryCommands and Objects.
            MembershipTypenum type = MembershipTypenum.IncludeQuery;

            if (membershipRule is queryMembershipRule)
            {
                // A query rule becomes IncludeQuery only when RuleType is include; any other
                // RuleType value, not just an explicit exclusion, yields ExcludeQuery.
                type = membershipRule.RuleType == membershipRuleType.include ? MembershipTypenum.IncludeQuery : MembershipTypenum.ExcludeQuery;
            }
            else if (membershipRule is objectMembershipRule)
            {
                // As with query rules, only membershipRuleType.include gives IncludeObjects
                // and every other value gives ExcludeObjects.
                type = membershipRule.RuleType == membershipRuleType.include ? MembershipTypenum.IncludeObjects : MembershipTypenum.ExcludeObjects;
            }

            // RuleQueryCommands is filled only for query rules and Objects only for object rules,
            // so each result carries at most one of the two lists.
            return new GroupMembershipRule
            {
                Id = Guid.Parse(membershipRule.Id),
                Name = membershipRule.Name,
                Order = membershipRule.Order,
                Type = type,
                RuleQueryCommands = !(membershipRule is queryMembershipRule) ? null : ConvertCommands(((queryMembershipRule)membershipRule).QueryCommands),
                Objects = !(membershipRule is objectMembershipRule) ? null : ConvertObjectIdenities(((objectMembershipRule)membershipRule).Objects),
            };
        }

        /// <summary>
        /// WorkItemExpiresInDays is copied into WorkItemExpires unchanged, and Approvers become
        /// ExplicitApprovers through ConvertObjectIdenities, with null kept as null.
        /// </summary>
        internal static Cyverex.PolicyManager.Common.Interfaces.ApprovalSettings ConvertApprovalSettings(this approvalSettings approvalSettings)
        {
            return approvalSettings != null ?
                new Cyverex.PolicyManager.Common.Interfaces.ApprovalSettings
                {
                    ApprovalByOwnersRequired = approvalSettings.ApprovalByOwnersRequired,
                    WorkItemExpires = approvalSettings.WorkItemExpiresInDays,
                    WorkItemTitle = approvalSettings.WorkItemTitle,
                    ExplicitApprovers = ConvertObjectIdenities(approvalSettings.Approvers),
                } : null;
        }

        /// <summary>
        /// This overload shares the name ConvertApprovalSettings but takes restrictionSettings and
        /// returns RestrictionSettings; overload resolution picks it by argument type.
        /// MaxPeriodInHours is copied into MaxPeriod, and either enum mapper used here can throw
        /// NotSupportedException, failing the whole conversion.
        /// </summary>
        internal static Cyverex.PolicyManager.Common.Interfaces.RestrictionSettings ConvertApprovalSettings(this restrictionSettings restrictionSettings)
        {
            return restrictionSettings != null ?
                new Cyverex.PolicyManager.Common.Interfaces.RestrictionSettings
                {
                    MembershipExpiration = MapMembershipExpiration(restrictionSettings.MembershipExpiration),
                    MaxMembersCount = restrictionSettings.MaxMembersCount,
                    CommentRequired = restrictionSettings.CommentRequired,
                    MaxPeriod = restrictionSettings.MaxPeriodInHours,
                    TicketRequired = restrictionSettings.TicketRequired,
                    NonEligibleMemberAction = MapNonEligibleMemberAction(restrictionSettings.NonEligibleMemberAction)
                } : null;
        }

        /// <summary>
        /// enforcedOnNewMembers maps to NewMembers and enforcedOnAllMembers to All. Unlike the
        /// fallback mappers, any unlisted value throws NotSupportedException.
        /// </summary>
        internal static MembershipExpiration MapMembershipExpiration(membershipExpiration membershipExpiration)
        {
            switch (membershipExpiration)
            {
                case membershipExpiration.notEnforced:
                    return MembershipExpiration.NotEnforced;

                case membershipExpiration.enforcedOnNewMembers:
                    return MembershipExpiration.NewMembers;

                case membershipExpiration.enforcedOnAllMembers:
                    return MembershipExpiration.All;

                default: throw new NotSupportedException();
            }
        }

        /// <summary>
        /// The three listed actions map one to one; anything else throws NotSupportedException
        /// instead of falling back to Ignore.
        /// </summary>
        internal static NonEligibleMemberAction MapNonEligibleMemberAction(notEligibleMemberAction notEligibleMemberAction)
        {
            switch (notEligibleMemberAction)
            {
                case notEligibleMemberAction.reportOnly:
                    return NonEligibleMemberAction.ReportOnly;

                case notEligibleMemberAction.reportAndRemove:
                    return NonEligibleMemberAction.ReportAndRemove;

                case notEligibleMemberAction.ignore:
                    return NonEligibleMemberAction.Ignore;

                default: throw new NotSupportedException();
            }
        }

        /// <summary>
        /// State holds the int value of the WorkItemStateEnum chosen by MapNotificationEventType,
        /// so it follows that enum's numeric values. Id must parse as a Guid, and an unlisted
        /// EventType throws.
        /// </summary>
        internal static WorkItemNotificationItem ConvertWorkItemNotificationItem(notificationRule notificationItem)
        {
            return notificationItem != null ? new WorkItemNotificationItem()
            {
                Id = Guid.Parse(notificationItem.Id),
                Enabled = notificationItem.Enabled,
                State = (int)MapNotificationEventType(notificationItem.EventType),
                Recipients = notificationItem.Recipients,
                Cc = notificationItem.Cc,
                Bcc = notificationItem.Bcc,
                From = notificationItem.From,
                Subject = notificationItem.Subject,
                Body = notificationItem.Body,
                Tag = notificationItem.Tag
            } : null;
        }

        /// <summary>
        /// Fourteen event types are listed, and the scheduled-operation names shorten, e.g.
        /// scheduledOperationNew becomes ScheduledOpNew. Anything else throws
        /// NotSupportedException.
        /// </summary>
        internal static WorkItemStateEnum MapNotificationEventType(notificationEventType notificationEventType)
        {
            switch (notificationEventType)
            {
                case notificationEventType.approvalCompletedApproved:
                    return WorkItemStateEnum.ApprovalCompletedApproved;

                case notificationEventType.approvalCancelled:
                    return WorkItemStateEnum.ApprovalCancelled;

                case notificationEventType.approvalExpired:
                    return WorkItemStateEnum.ApprovalExpired;

                case notificationEventType.certificationPendingEscalated:
                    return WorkItemStateEnum.CertificationPendingEscalated;

                case notificationEventType.approvalCompletedRejected:
                    return WorkItemStateEnum.ApprovalCompletedRejected;

                case notificationEventType.certificationCancelled:
                    return WorkItemStateEnum.CertificationCancelled;

                case notificationEventType.scheduledOperationCancelled:
                    return WorkItemStateEnum.ScheduledOpCancelled;

                case notificationEventType.scheduledOperationNew:
                    return WorkItemStateEnum.ScheduledOpNew;

                case notificationEventType.approvalPendingNew:
                    return WorkItemStateEnum.ApprovalPendingNew;

                case notificationEventType.scheduledOperationCompleted:
                    return WorkItemStateEnum.ScheduledOpCompleted;

                case notificationEventType.approvalPendingEscalated:
                    return WorkItemStateEnum.ApprovalPendingEscalated;

                case notificationEventType.certificationPendingNew:
                    return WorkItemStateEnum.CertificationPendingNew;

                case notificationEventType.certificationCompletedCertified:
                    return WorkItemStateEnum.CertificationCompletedCertified;

                case notificationEventType.certificationExpired:
                    return WorkItemStateEnum.CertificationExpired;

                default: throw new NotSupportedException();
            }
        }

        /// <summary>
        /// A null source gives a null config, while an empty source gives a config whose Children
        /// is an empty list rather than null.
        /// </summary>
        internal static WorkItemNotificationConfig ConvertWorkItemNotificationConfig(this IEnumerable<notificationRule> notificationItems)
        {
            var list = ConvertWorkItemNotificationItems(notificationItems);
            return list != null ? new WorkItemNotificationConfig() { Children = list } : null;
        }

        /// <summary>
        /// Most fields are copied by name. Alternative* become Alt*, SettingsGroup becomes
        /// GroupName and ParentSettingsGroup becomes ParentGroupName. PossibleValues and
        /// SharedPossibleValues go into new lists, and Flags reduce to SpecialFlags.
        /// </summary>
        internal static PoShSetting ConvertPoShSetting(formSettingDefinition poShSetting)
        {
            return poShSetting != null ? new PoShSetting
            {
                Id = poShSetting.Id,
                Name = poShSetting.Name,
                Syntax = poShSetting.Syntax,
                Default = poShSetting.Default,
                Mandatory = poShSetting.Mandatory,
                ValuePicker = poShSetting.ValuePicker,
                ValuePickerOptions = poShSetting.ValuePickerOptions,
                AltValuePicker = poShSetting.AlternativeValuePicker,
                AltValuePickerOptions = poShSetting.AlternativeValuePickerOptions,
                Render = poShSetting.Render,
                PossibleValues = ConvertStringCollection(poShSetting.PossibleValues),
                SharedPossibleValues = ConvertStringCollection(poShSetting.SharedPossibleValues),
                ExtendedPossibleValues = ConvertNameValuePairsToAdvPv(poShSetting.ExtendedPossibleValues),
                SelectAnyPV = poShSetting.SelectAnyPV,
                TopLabel = poShSetting.TopLabel,
                BottomLabel = poShSetting.BottomLabel,
                GroupName = poShSetting.SettingsGroup,
                IsGroupExpanded = poShSetting.IsGroupExpanded,
                ParentGroupName = poShSetting.ParentSettingsGroup,
                SpecialFlags = MapSpecialSettingFlags(poShSetting.Flags)
            } : null;
        }

        /// <summary>
        /// Only AadUser is carried over and every other input bit is dropped, so a value without
        /// AadUser yields None.
        /// </summary>
        internal static SpecialSettingFlagsEnum MapSpecialSettingFlags(specialSettingType flags)
        {
            SpecialSettingFlagsEnum specialFlags = SpecialSettingFlagsEnum.None;
            if (flags.HasFlag(specialSettingType.AadUser))
            {
                specialFlags |= SpecialSettingFlagsEnum.AadUser;
            }
            return specialFlags;
        }
    }
}
