/*
 * Runs when a notification query record is saved. It compiles guru_query and guru_recordtype into
 * an internal query, test-runs that query, and writes it into the Target's guru_internalquery
 * attribute. Any failure is rethrown as an InvalidPluginExecutionException with the original
 * message, which aborts the operation.
 */
using Microsoft.Xrm.Sdk;
using System;

namespace Guru.NotificationUnleashed.Plugins
{
    public class ValidateNotificationQuery : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            var trace = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            var pluginContext = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            var service = factory.CreateOrganizationService(pluginContext.UserId);

            try
            {
                trace.Trace("ValidateNotificationQuery: Start");
                var pluginHelper = new PluginContextHelper(pluginContext);
                                
                // Values come from Target, falling back to the pre-image, so an update that
                // changes only one of the two fields still sees the other.
                string query = pluginHelper.GetAttributeValue<string>("guru_query");
                // If the record type is missing from both Target and the pre-image, ToLower throws
                // on null, and the catch below rewraps that exception.
                string entity = pluginHelper.GetAttributeValue<string>("guru_recordtype").ToLower();

                trace.Trace("Building internal query");
                var internalQuery = NotificationQueryHelper.BuildInternalQuery(query, entity);
                trace.Trace("Got internal query: {0}", internalQuery);

                if (!NotificationQueryHelper.TryQuery(trace, service, internalQuery))
                {
                    throw new Exception("The produced query failed to execute, please make sure you provide a valid query and try again.");
                }

                Entity target = pluginContext.InputParameters["Target"] as Entity;
                // Because TryQuery succeeded, the compiled query is stored with its {RecordId}
                // placeholder still in place, ready for per-record substitution.
                target.Attributes["guru_internalquery"] = internalQuery;
            }
            catch(Exception ex)
            {
                // error occured
                throw new InvalidPluginExecutionException(ex.Message);
            }
        }
    }
}
