/*
 * Implements a custom action that returns the notifications for one record. It reads an
 * EntityReference from the "Record" input, gets matching notifications from
 * NotificationQueryHelper, and writes them to the "Notifications" output as a string. Any
 * exception is rethrown as an InvalidPluginExecutionException carrying the original message.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.Text;
using System.Xml.Serialization;

namespace Guru.NotificationUnleashed.Plugins
{
    public class RetrieveNotificationsForRecordAction : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            ITracingService trace = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            IPluginExecutionContext pluginContext = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // The service runs as the user in the context, so notification queries only see rows
            // that user can read.
            IOrganizationService service = factory.CreateOrganizationService(pluginContext.UserId);

            // This initial value is overwritten by both of the normal return paths below.
            pluginContext.OutputParameters["Notifications"] = "BLA";

            try
            {
                trace.Trace("RetrieveNotificationsForRecordAction: Start");
                EntityReference record = pluginContext.InputParameters["Record"] as EntityReference;

                if (record == null)
                {
                    throw new Exception("The requested record could not be retrieved");
                }

                trace.Trace("Getting record notificaitons");
                // The logical name is lowercased to match how query records are looked up by
                // record type.
                var notifications = NotificationQueryHelper.GetRecordNotifications(service, record.LogicalName.ToLower(), record.Id);

                trace.Trace("retrieved record notificaitons: total: {0}", notifications.Count);
                if (notifications.Count == 0)
                {
                    // An empty result is returned as a JSON-style marker, while results are
                    // returned as XML, so callers must handle both formats.
                    pluginContext.OutputParameters["Notifications"] = "{\"_empty\":true}";
                    
                    trace.Trace("No notificaitons, returning empty object");
                    return;
                }

                trace.Trace("psuedo Serialising the results :(");
                // The text goes inside CDATA so markup in it is not parsed. A single WARNING with
                // text Overdue yields
                // <notifications><notification><text><![CDATA[Overdue]]></text><level>WARNING</level></notification></notifications>.
                var notificationTemplate = "<notification><text><![CDATA[{0}]]></text><level>{1}</level></notification>";
                var output = new StringBuilder();

                output.Append("<notifications>");
                notifications.ForEach((n) => output.AppendFormat(notificationTemplate, n.Text, n.Type));
                output.Append("</notifications>");

                pluginContext.OutputParameters["Notifications"] = output.ToString();
            }
            catch (Exception e)
            {
                trace.Trace("Error occured :(");

                throw new InvalidPluginExecutionException(e.Message);
            }
        }
    }
}
