// Stand-in, not product code: plays the Dataverse host for the plug-ins on the in-memory organisation of the
// served package FakeXrmEasy.v9, for the example and the tests alike, and closes one gap of FakeXrmEasy 3.6.0.
// Dataverse ANDs every <filter> directly under a fetch's <entity>; FakeXrmEasy reads only the first, so the
// middleware below wraps several such filters into one <filter type="and"> before FakeXrmEasy runs the fetch.
using System.Linq;
using System.Xml.Linq;
using FakeXrmEasy.Abstractions;
using FakeXrmEasy.Abstractions.Enums;
using FakeXrmEasy.Middleware;
using FakeXrmEasy.Middleware.Crud;
using FakeXrmEasy.Middleware.Messages;
using FakeXrmEasy.Plugins;
using Guru.NotificationUnleashed.Plugins;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace Guru.Stubs
{
    public static class FakeDataverse
    {
        public static IXrmFakedContext New()
        {
            return MiddlewareBuilder.New()
                .AddCrud()
                .AddFakeMessageExecutors()
                .Use(next => (context, request) => next(context, JoinRootFilters(request)))
                .UseCrud()
                .UseMessages()
                .SetLicense(FakeXrmEasyLicense.RPL_1_5)
                .Build();
        }

        /// <summary>
        /// Saves a new guru_notificationquery as Dataverse does: ValidateNotificationQuery runs in the
        /// pre-operation stage of Create, then the record is created active with what the plug-in wrote.
        /// </summary>
        public static void SaveNotificationQuery(IXrmFakedContext context, Entity target)
        {
            var plugin = context.GetDefaultPluginContext();
            plugin.MessageName = "Create";
            plugin.Stage = 20;
            plugin.PrimaryEntityName = target.LogicalName;
            plugin.InputParameters = new ParameterCollection { { "Target", target } };
            context.ExecutePluginWith<ValidateNotificationQuery>(plugin);

            target["statecode"] = new OptionSetValue(0);
            target["statuscode"] = new OptionSetValue(1);
            target.Id = context.GetOrganizationService().Create(target);
        }

        /// <summary>
        /// Calls the custom action for a record and returns its "Notifications" output.
        /// </summary>
        public static string RetrieveNotifications(IXrmFakedContext context, EntityReference record)
        {
            var plugin = context.GetDefaultPluginContext();
            plugin.MessageName = "guru_RetrieveNotificationsForRecord";
            plugin.InputParameters = new ParameterCollection { { "Record", record } };
            context.ExecutePluginWith<RetrieveNotificationsForRecordAction>(plugin);
            return (string)plugin.OutputParameters["Notifications"];
        }

        private static OrganizationRequest JoinRootFilters(OrganizationRequest request)
        {
            var fetch = (request as RetrieveMultipleRequest)?.Query as FetchExpression;
            if (fetch == null)
            {
                return request;
            }

            var doc = XDocument.Parse(fetch.Query);
            var entity = doc.Root.Element("entity");
            var filters = entity?.Elements("filter").ToList();
            if (filters == null || filters.Count < 2)
            {
                return request;
            }

            filters.ForEach(f => f.Remove());
            entity.Add(new XElement("filter", new XAttribute("type", "and"), filters));
            return new RetrieveMultipleRequest { Query = new FetchExpression(doc.ToString(SaveOptions.DisableFormatting)) };
        }
    }
}
