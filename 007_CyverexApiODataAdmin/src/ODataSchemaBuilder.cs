/*
 * Builds the OData entity data model that the admin API serves, and builds a new model on every
 * call. Enum and complex types are registered first, then entity types with the actions and
 * functions bound to them, then the entity sets and singletons that expose those types at named
 * addresses. GetEdmModel at the end applies the builder's conventions to everything registered and
 * returns the finished model. ServiceCollectionExtensions calls it when mapping the v1.0 route.
 */
using Cyverex.Api.OData.Admin.Contracts.Model;
using Microsoft.AspNet.OData.Builder;
using Microsoft.OData.Edm;

namespace Cyverex.Api.OData.Admin
{
    public static class ODataSchemaBuilder
    {
        public static IEdmModel GetModel()
        {
            var builder = new ODataConventionModelBuilder();
            // Turns the model's property names to lower camel case, so a CLR property such as
            // WebActions is exposed as webActions.
            builder.EnableLowerCamelCase();

            // Sets the namespace for the model's operations, so clients address a bound action
            // such as execute by a name qualified with cyverex.admin.
            builder.Namespace = "cyverex.admin";

            builder.EnumType<actorType>();
            builder.EnumType<commandType>();
            builder.EnumType<automationRuleType>();
            builder.EnumType<membershipRuleType>();
            builder.EnumType<scheduleMonthType>();
            builder.EnumType<scheduleType>();
            builder.EnumType<scheduleWeekDayType>();
            builder.EnumType<ruleFlagsType>();
            builder.ComplexType<resultItem>();
            builder.ComplexType<actorInfo>();
            builder.ComplexType<command>();
            builder.ComplexType<formSettingDefinition>();
            builder.ComplexType<targetObject>();
            builder.ComplexType<formSettingOverride>();
            builder.ComplexType<idValuePair>();
            builder.ComplexType<settingValue>();
            builder.ComplexType<monthlySchedule>();
            builder.ComplexType<nameValuePair>();
            builder.ComplexType<schedule>();
            builder.ComplexType<dailySchedule>();
            builder.ComplexType<hourlySchedule>();
            builder.ComplexType<monthlyDaysSchedule>();
            builder.ComplexType<weeklySchedule>();
            builder.ComplexType<webFormDefinition>();
            builder.ComplexType<sqlSelectResult>();

            builder.ComplexType<serviceComponent>();
            builder.ComplexType<licenseSubscription>();
            builder.ComplexType<installHistory>();
            builder.ComplexType<replicationPartner>();
            builder.ComplexType<notificationRule>();
            builder.ComplexType<extension>();
            builder.ComplexType<managedSystemCounter>();
            builder.ComplexType<membershipChange>();
            builder.ComplexType<serviceSetting>();

            builder.EntityType<entity>();
            builder.EntityType<membershipRule>();
            builder.EntityType<queryResult>();
            // Adds an execute action bound to a single automationRule, with no parameters and no
            // return value; runbook, dynamicGroup and restrictedGroup get the same shape below.
            builder.EntityType<automationRule>().Action("execute");
            builder.EntityType<webQuery>();
            builder.EntityType<adminUnit>();
            // Adds getProperties, a function bound to one webAction that returns a collection of
            // resultItem.
            builder.EntityType<webAction>()
                 .Function("getProperties")
                 .ReturnsCollection<resultItem>();
            // The builder returns the same webAction configuration as before, so this execute
            // action sits alongside getProperties on that type.
            var webActionExecute = builder.EntityType<webAction>()
                .Action("execute");
            // The action takes one resultItem named queryResult and returns one webActionResult.
            webActionExecute.Parameter<resultItem>("queryResult");
            webActionExecute.Returns<webActionResult>();

            builder.EntityType<postRule>();
            builder.EntityType<runbook>().Action("execute");
            builder.EntityType<dynamicGroup>().Action("execute");
            builder.EntityType<restrictedGroup>().Action("execute");
            // Adds runSQLSelect, bound to the database type and reached through the configDb
            // singleton; it takes the query text as a string and returns sqlSelectResult rows.
            var runSqlSelect = builder.EntityType<database>().Action("runSQLSelect");
            runSqlSelect.Parameter<string>("query");
            runSqlSelect.ReturnsCollection<sqlSelectResult>();

            builder.EntityType<serviceDetails>();
            builder.EntityType<costSavings>();
            builder.EntityType<commonDetails>();

            builder.EntityType<managedDomain>();
            builder.EntityType<managedForest>();
            builder.EntityType<managedTenant>();

            builder.EntitySet<automationRule>("automationRules");
            builder.EntitySet<adminUnit>("adminUnits");
            // Binds the WebActions navigation property of webQuery to the webActions entity set,
            // so linked actions are addressed as members of that set.
            builder.EntitySet<webQuery>("webQueries").HasManyBinding(w => w.WebActions, "webActions");
            builder.EntitySet<webAction>("webActions");
            // objectPicker gets no EntityType call above, so the convention builder adds its type
            // when the set is declared.
            builder.EntitySet<objectPicker>("objectPickers");
            builder.EntitySet<postRule>("postRules");
            builder.EntitySet<runbook>("runbooks");
            builder.EntitySet<dynamicGroup>("dynamicGroups");
            builder.EntitySet<restrictedGroup>("restrictedGroups");
            builder.EntitySet<managedDomain>("managedDomains");
            builder.EntitySet<managedForest>("managedForests");
            builder.EntitySet<managedTenant>("managedTenants");

            // A singleton is one instance addressed by name with no key, such as v1.0/configDb.
            builder.Singleton<database>("configDb");
            builder.Singleton<serviceDetails>("serviceDetails");
            builder.Singleton<commonDetails>("common");
            builder.Singleton<commonDetails>("costSavings");

            return builder.GetEdmModel();
        }
    }
}
