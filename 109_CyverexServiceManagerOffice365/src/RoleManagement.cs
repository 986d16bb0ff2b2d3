/*
 * Holds compile-time string constants for role-management property names and request action names.
 * C# inlines these values into every assembly that references them, so changing one needs those
 * assemblies rebuilt.
 */
namespace Cyverex.ServiceManager.Office365
{
    /// <summary>
    /// The first two groups of names carry the va_ prefix. The last group is unprefixed, except
    /// Request.
    /// </summary>
    public class RoleManagementPropNames
    {
        /// <summary>
        /// Each value here is the name itself with the va_ prefix added in front.
        /// </summary>
        public const string RoleDefinitionLink = "va_roleDefinition";
        public const string PrincipalLink = "va_principal";
        public const string DirectoryScopeLink = "va_directoryScope";
        public const string ParentSchedule = "va_parentSchedule";
        public const string ParentRequest = "va_parentRequest";
        public const string EligibleAssignments = "va_eligibleAssignments";
        public const string ActiveAssignments = "va_activeAssignments";
        
        /// <summary>
        /// The plural Assignments names sit apart from the eligible and active link names above,
        /// and LegacyAssignments has no unprefixed counterpart.
        /// </summary>
        public const string Assignments = "va_assignments";
        public const string LegacyAssignments = "va_legacyAssignments";
        public const string EligibleAssignmentsList = "va_eligibleAssignmentsList";
        public const string ActiveAssignmentsList = "va_activeAssignmentsList";
        
        public const string RoleDefinition = "roleDefinition";
        public const string RoleDefinitionId = "roleDefinitionId";
        public const string Principal = "principal";
        public const string PrincipalId = "principalId";
        public const string RoleEligibilityScheduleId = "roleEligibilityScheduleId";
        public const string RoleAssignmentScheduleId = "roleAssignmentScheduleId";
        public const string CreatedUsing = "createdUsing";
        public const string IsBuiltIn = "isBuiltIn";
        public const string StartDateTime = "startDateTime";
        public const string EndDateTime = "endDateTime";
        public const string MemberType = "memberType";
        public const string AssignmentType = "assignmentType";
        public const string AppScopeId = "appScopeId";
        public const string DirectoryScopeId = "directoryScopeId";
        public const string DirectoryScope = "directoryScope";
        public const string TargetScheduleId = "targetScheduleId";
        public const string Action = "action";
        /// <summary>
        /// Unlike its neighbours, this value has the va_ prefix even though it sits in the
        /// unprefixed group.
        /// </summary>
        public const string Request = "va_request";
        public const string Justification = "justification";
        public const string ScheduleInfo = "scheduleInfo";
        public const string TicketInfo = "ticketInfo";
        public const string TicketNumber = "ticketNumber";
        public const string TicketSystem = "ticketSystem";
        public const string TemplateId = "templateId";
        public const string Type = "type";
        public const string Expiration = "expiration";
        public const string RoleManagement = "roleManagement";
    }

    /// <summary>
    /// The three action names differ only in their verb suffix after the Admin prefix.
    /// </summary>
    public class RoleManagementRequestActions
    {
        public const string AdminRemove = "AdminRemove";
        public const string AdminAssign = "AdminAssign";
        public const string AdminUpdate = "AdminUpdate";
    }
}
