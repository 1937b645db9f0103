/*
 * Builds, test-runs and evaluates per-record notification queries that are stored as
 * guru_notificationquery records. When a query record is saved, BuildInternalQuery turns the
 * user's FetchXML, or a default fetch, into an internal query filtered on a {RecordId}
 * placeholder, and TryQuery runs it once to prove it executes. At read time,
 * GetRecordNotifications loads the query records for a record type, fills in {TODAY} and
 * {RecordId}, and makes one RecordNotification from each query that returns at least one row. No
 * state is kept between calls; every method is given the organization service it uses.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Guru.NotificationUnleashed.Plugins
{
    using Guru.NotificationsUnleashed.Plugins.Model;
    using Microsoft.Xrm.Sdk.Query;

    public static class NotificationQueryHelper
    {
        /// <summary>
        /// Notifications come out in the order the query records are returned. Records with an
        /// empty internal query are skipped, and a query that throws counts the same as one that
        /// returns no rows.
        /// </summary>
        public static List<RecordNotification> GetRecordNotifications(IOrganizationService service, string recordType, Guid recordId)
        {
            var queries = GetNotificationQueryRecordsByRecordType(service, recordType);

            var notifications = new List<RecordNotification>();
            foreach (var query in queries)
            {
                var internalQuery = query.GetAttributeValue<string>("guru_internalquery");
                if (!string.IsNullOrEmpty(internalQuery))
                {
                    internalQuery = FormatQueryForRecord(internalQuery, recordId);
                    bool returnsResults = DoesQueryReturnResults(service, internalQuery);

                    if (returnsResults)
                    {
                        var notificationText = query.GetAttributeValue<string>("guru_notificationtext");
                        // FormatNotificationText currently hands the text back unchanged, so the
                        // stored text is shown as is.
                        notificationText = FormatNotificationText(service, notificationText, recordType, recordId);

                        var notificationType = query.GetAttributeValue<OptionSetValue>("guru_notificationtype");
                        string type = GetNotificationType(notificationType);

                        notifications.Add(new RecordNotification { Text = notificationText, Type = type });
                    }
                }
            }

            return notifications;
        }

        /// <summary>
        /// Maps the option value to a level string: null gives INFO, 770170001 gives WARNING,
        /// 770170002 gives ERROR, and any other value falls back to INFO.
        /// </summary>
        private static string GetNotificationType(OptionSetValue type)
        {
            if (type == null)
            {
                return "INFO";
            }

            switch(type.Value)
            { 
                case 770170001:
                    return "WARNING";
                case 770170002:
                    return "ERROR";
            }

            return "INFO";
        }

        private static string FormatNotificationText(IOrganizationService service, string text, string recordType, Guid recordId)
        {
            return text;
        }

        /// <summary>
        /// Any exception thrown while parsing or running the fetch is swallowed and read as no
        /// results, so that query just produces no notification.
        /// </summary>
        private static bool DoesQueryReturnResults(IOrganizationService service, string query)
        {
            try
            {
                var fetch = new FetchExpression(query);
                var records = service.RetrieveMultiple(fetch);

                if (records.Entities.Count > 0)
                {
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }

        }

        /// <summary>
        /// Replace is case-sensitive, so only the exact tokens {TODAY} and {RecordId} are
        /// substituted. {TODAY} takes the server's local date as yyyy-MM-dd, and {RecordId} takes
        /// the Guid in its default hyphenated form.
        /// </summary>
        private static string FormatQueryForRecord(string query, Guid recordId)
        {
            return query.Replace("{TODAY}", DateTime.Now.ToString("yyyy-MM-dd"))
                                            .Replace("{RecordId}", recordId.ToString());
        }

        /// <summary>
        /// The record type is lowercased before matching, and only query records with statecode 0
        /// and statuscode 1 are returned. The column set is limited to the three columns that
        /// GetRecordNotifications reads.
        /// </summary>
        private static List<Entity> GetNotificationQueryRecordsByRecordType(IOrganizationService service, string recordType)
        {
            var query = new QueryByAttribute("guru_notificationquery");

            query.AddAttributeValue("guru_recordtype", recordType.ToLower());
            query.AddAttributeValue("statecode", 0);
            query.AddAttributeValue("statuscode", 1);
            
            query.ColumnSet = new ColumnSet("guru_internalquery", "guru_notificationtext", "guru_notificationtype");

            var results = service.RetrieveMultiple(query);

            return results.Entities.ToList();
        }

        /// <summary>
        /// A null or empty query is replaced by the default fetch for the entity. The root entity
        /// name must equal the entity argument exactly, or the method throws. For entity "account",
        /// it appends an and-filter with the condition accountid eq {RecordId}, which stays as a
        /// placeholder until FormatQueryForRecord fills it at read time.
        /// </summary>
        public static string BuildInternalQuery(string query, string entity)
        {
            if (string.IsNullOrEmpty(query))
            {
                query = BuildSimpleFetch(entity);
            }

            var doc = new XmlDocument();
            // A null resolver stops LoadXml from fetching external DTDs or entities that are
            // referenced in the supplied XML.
            doc.XmlResolver = null;

            doc.LoadXml(query);

            var node = doc.SelectSingleNode("fetch/entity[@name='" + entity + "']");

            if (node == null)
            {
                throw new InvalidPluginExecutionException("The supplied query does not match the specified entity.");
            }

            var condition = doc.CreateElement("condition");
            condition.Attributes.Append(doc.CreateAttribute("attribute"));
            condition.Attributes.Append(doc.CreateAttribute("operator"));
            condition.Attributes.Append(doc.CreateAttribute("value"));

            // The id column is derived as the lowercased logical name plus "id", so "contact"
            // becomes "contactid".
            condition.Attributes["attribute"].Value = entity.ToLower() + "id";
            condition.Attributes["operator"].Value = "eq";
            condition.Attributes["value"].Value = "{RecordId}";

            var filter = doc.CreateElement("filter");
            filter.Attributes.Append(doc.CreateAttribute("type"));

            filter.Attributes["type"].Value = "and";

            filter.AppendChild(condition);

            doc.SelectSingleNode("fetch/entity")
                .AppendChild(filter);

            return doc.OuterXml;
        }
        private static string BuildSimpleFetch(string entityName)
        {
            // {0} appears twice, so "account" yields an account entity that selects only
            // accountid.
            var template = "<fetch version=\"1.0\" output-format=\"xml-platform\" mapping=\"logical\" distinct=\"false\"><entity name=\"{0}\"><attribute name=\"{0}id\" /></entity></fetch>";
            return string.Format(template, entityName);
        }

        /// <summary>
        /// Runs the query once, formatted as for a record with a random Guid, only to prove it
        /// executes; the result count is ignored.
        /// </summary>
        internal static bool TryQuery(ITracingService trace, IOrganizationService service, string internalQuery)
        {
            try
            {
                // The random id is not expected to match a record, so only whether the fetch
                // parses and executes matters.
                var testQuery = FormatQueryForRecord(internalQuery, Guid.NewGuid());

                trace.Trace("attemptting to execute: '{0}'", testQuery);
                var fetch = new FetchExpression(testQuery);
                trace.Trace("(service == null) == {0}", service == null);

                service.RetrieveMultiple(fetch);

                trace.Trace("Executed fetch successfully");

                return true;
            }
            catch (Exception e)
            {
                // The failure is only traced. The caller learns of it through the false return and
                // decides whether to raise an error.
                trace.Trace("Error occured executing the fetch statement: {0}", e.Message);

                return false;
            }
        }
    }
}
