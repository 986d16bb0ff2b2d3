/*
 * Maps admin units both ways between the web-query model and the graph model, field by field. The
 * settings, the custom setting definitions and the creator and modifier info go through the shared
 * ODataToAdminConvertUtils and AdminToODataConvertUtils helpers. Neither method keeps state, so
 * one instance can serve any number of calls.
 */
using System;
using Cyverex.Api.Core.Contracts.Converters;
using Cyverex.Api.OData.Admin.Contracts.Model;
using Cyverex.PolicyManager.Common;

namespace Cyverex.Api.Core.Converters
{
    internal sealed class AdminUnitConverter : IAdminObjectConverter<AdminUnitWebQuery, adminUnit>
    {
        /// <summary>
        /// Guid.Parse throws if Id is null or not a GUID, so a malformed graph object fails here
        /// rather than yielding an empty id.
        /// </summary>
        public AdminUnitWebQuery ConvertToAdminObject(adminUnit graphObject)
        {
            // A null ParentId becomes a null ParentAdminUnitId, which marks a unit with no parent,
            // while a non-null ParentId must parse as a GUID. Only the DateTime part of the graph
            // timestamps is kept.
            AdminUnitWebQuery adminUnit = new AdminUnitWebQuery()
            {
                AdminUnitId = Guid.Parse(graphObject.Id),

                Name = graphObject.Name,
                Description = graphObject.Description,

                ParentAdminUnitId = graphObject.ParentId != null ? new Guid?(Guid.Parse(graphObject.ParentId)) : null,

                Enabled = graphObject.Enabled,

                SettingsVals = ODataToAdminConvertUtils.ConvertExtSetVals(graphObject.Settings),
                CustomSettingsVals = ODataToAdminConvertUtils.ConvertExtSetVals(graphObject.CustomSettings),
                CustomSettingsDef = ODataToAdminConvertUtils.ConvertPoShSettings(graphObject.CustomSettingDefinitions),

                Tag = graphObject.Tag,

                WhenCreated = graphObject.WhenCreated.DateTime,
                WhenUpdated = graphObject.WhenUpdated.DateTime,
                CreatorInfo = ODataToAdminConvertUtils.ConvertCreatorInfo(graphObject.CreatedBy),
                ModifyInfo = ODataToAdminConvertUtils.ConvertCreatorInfo(graphObject.UpdatedBy)
            };

            return adminUnit;
        }

        /// <summary>
        /// This reverses the method above, and a null ParentAdminUnitId becomes a null ParentId. No
        /// field here reads convertContext.
        /// </summary>
        public adminUnit ConvertToGraphObject(AdminUnitWebQuery adminObject, IConverterContext convertContext)
        {
            adminUnit graphObject = new adminUnit()
            {
                Id = adminObject.AdminUnitId.ToString(),

                Name = adminObject.Name,
                Description = adminObject.Description,
                ParentId = adminObject.ParentAdminUnitId?.ToString(),
                Enabled = adminObject.Enabled,

                Settings = AdminToODataConvertUtils.ConvertExtSetVals(adminObject.SettingsVals),
                CustomSettings = AdminToODataConvertUtils.ConvertExtSetVals(adminObject.CustomSettingsVals),
                CustomSettingDefinitions = AdminToODataConvertUtils.ConvertPoShSettings(adminObject.CustomSettingsDef),

                Tag = adminObject.Tag,
                WhenCreated = adminObject.WhenCreated,
                WhenUpdated = adminObject.WhenUpdated,
                CreatedBy = AdminToODataConvertUtils.ConvertCreatorInfo(adminObject.CreatorInfo),
                UpdatedBy = AdminToODataConvertUtils.ConvertCreatorInfo(adminObject.ModifyInfo)
            };

            return graphObject;
        }
    }
}
