/*
 * Holds the mapping shared by every rule type between admin PolicyRule objects and graph
 * baseRuleType objects. Each public method creates a blank instance through an abstract factory
 * and then fills it through a protected virtual overload. Concrete converters override the
 * factories and the overloads, calling base first and then adding type-specific fields. Ids and
 * template ids travel as GUIDs on the admin side and as strings on the graph side, and timestamps
 * as DateTime and DateTimeOffset.
 */
using System;
using Cyverex.Api.Core.Contracts.Converters;
using Cyverex.Api.Core.Extensions;
using Cyverex.Api.Graph;
using Cyverex.PolicyManager.Common;

namespace Cyverex.Api.Core.Converters
{
    using Model = Cyverex.Api.OData.Admin.Contracts.Model;

    /// <summary>
    /// T is the admin rule type and V is the graph rule type. A subclass fixes both through its
    /// concrete factory overrides.
    /// </summary>
    internal abstract class RuleConverter<T, V> : IAdminObjectConverter<T, V>
        where T : PolicyRule
        where V : Model.baseRuleType
    {
        protected abstract T CreateAdminInstance();
        protected abstract V CreateGraphInstance();

        /// <summary>
        /// Virtual so that a subclass can replace the whole create-and-fill sequence. Normally only
        /// the protected overload is extended.
        /// </summary>
        public virtual T ConvertToAdminObject(V graphObject)
        {
            T adminObject = CreateAdminInstance();
            ConvertToAdminObject(adminObject, graphObject);

            return adminObject;
        }

        public virtual V ConvertToGraphObject(T adminObject, IConverterContext convertContext)
        {
            V graphObject = CreateGraphInstance();
            ConvertToGraphObject(graphObject, adminObject, convertContext);
            return graphObject;
        }

        protected virtual void ConvertToAdminObject(T adminObject, V graphObject)
        {
            // Guid.Parse throws if the graph Id is null or is not a valid GUID string, so
            // conversion fails before any other field is set.
            adminObject.RuleId = Guid.Parse(graphObject.Id);
            // Every rule starts as Validation. Subclasses such as RestrictedGroupConverter change
            // this after calling the base.
            adminObject.RuleType = RuleTypeEnum.Validation;
            adminObject.Enabled = graphObject.Enabled;
            adminObject.EnabledInFreeWareMode = graphObject.EnabledInFreeWareMode;
            adminObject.Categories = graphObject.Categories.ConvertCategories();
            adminObject.Name = graphObject.Name;
            adminObject.Description = graphObject.Description;
            adminObject.Schedule = graphObject.Schedule.ConvertSchedule();
            adminObject.Labels = graphObject.Labels.ConvertStringCollection();
            adminObject.SourceExtId = graphObject.ExtensionId;
            adminObject.SourceTemplateRuleId = graphObject.TemplateId == null ? Guid.Empty : Guid.Parse(graphObject.TemplateId);
            adminObject.CreatorInfo = graphObject.CreatedBy.ConvertCreatorInfo();
            adminObject.ModifyInfo = graphObject.UpdatedBy.ConvertCreatorInfo();
            // DateTimeOffset.DateTime keeps the clock time and drops the offset.
            adminObject.WhenCreated = graphObject.WhenCreated.DateTime;
            adminObject.WhenUpdated = graphObject.WhenUpdated.DateTime;
        }

        protected virtual void ConvertToGraphObject(V graphObject, T adminObject, IConverterContext converterContext)
        {
            graphObject.Id = adminObject.RuleId.ToString();
            graphObject.Enabled = adminObject.Enabled;
            graphObject.EnabledInFreeWareMode = adminObject.EnabledInFreeWareMode;
            graphObject.Categories = adminObject.Categories.ConvertCategories();
            graphObject.Name = adminObject.Name;
            graphObject.Description = adminObject.Description;
            graphObject.Schedule = adminObject.Schedule.ConvertPmSchedule();
            graphObject.Labels = adminObject.Labels.ConvertStringCollection();
            graphObject.ExtensionId = adminObject.SourceExtId;
            graphObject.TemplateId = adminObject.SourceTemplateRuleId == Guid.Empty ? null : adminObject.SourceTemplateRuleId.ToString();
            graphObject.CreatedBy = adminObject.CreatorInfo.ConvertCreatorInfo();
            graphObject.UpdatedBy = adminObject.ModifyInfo.ConvertCreatorInfo();
            graphObject.WhenCreated = adminObject.WhenCreated.ToDateTimeOffset();
            // A rule that has never been updated reports its creation time as WhenUpdated instead
            // of null.
            graphObject.WhenUpdated = (adminObject.WhenUpdated ?? adminObject.WhenCreated).ToDateTimeOffset();
        }      
    }
}
