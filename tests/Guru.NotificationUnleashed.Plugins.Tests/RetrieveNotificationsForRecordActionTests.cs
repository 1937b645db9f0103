/*
 * Exercises RetrieveNotificationsForRecordAction end to end on a FakeDataverse context. Each test
 * seeds contacts and stores notification queries through Save, so the validation plug-in writes
 * their internal query. It then calls the action for one record and compares the output string.
 * The expected output is one <notifications> element with a fragment for each matching active
 * query, in the order the queries were saved, or the Empty marker when none match.
 */
using System;
using FakeXrmEasy.Abstractions;
using FakeXrmEasy.Plugins;
using Guru.NotificationUnleashed.Plugins;
using Guru.Stubs;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace Guru.NotificationUnleashed.Plugins.Tests
{
    public class RetrieveNotificationsForRecordActionTests
    {
        /// <summary>
        /// Exact output these tests expect from the action when no active query matches the record.
        /// </summary>
        private const string Empty = "{\"_empty\":true}";

        /// <summary>
        /// Stores a contact query whose fetch has one root filter wrapping the given condition XML,
        /// and a null type leaves guru_notificationtype null. The returned entity carries the Id
        /// assigned on create, so callers can later update the stored row.
        /// </summary>
        private static Entity Save(IXrmFakedContext context, string text, string filter, int? type = null)
        {
            var query = new Entity("guru_notificationquery")
            {
                ["guru_notificationtext"] = text,
                ["guru_recordtype"] = "contact",
                ["guru_query"] = "<fetch><entity name='contact'><filter>" + filter + "</filter></entity></fetch>",
                ["guru_notificationtype"] = type.HasValue ? new OptionSetValue(type.Value) : null,
            };
            FakeDataverse.SaveNotificationQuery(context, query);
            return query;
        }

        private static string Notification(string text, string level)
        {
            // Builds one expected fragment with the text inside CDATA, so markup such as
            // <b>Ada</b> is expected verbatim rather than escaped.
            return "<notification><text><![CDATA[" + text + "]]></text><level>" + level + "</level></notification>";
        }

        [Fact]
        public void EachRecordGetsTheNotificationsOfTheQueriesItMatches()
        {
            var context = FakeDataverse.New();
            var ada = new Entity("contact", Guid.NewGuid()) { ["lastname"] = "Lovelace" };
            var bob = new Entity("contact", Guid.NewGuid()) { ["lastname"] = "Builder" };
            context.Initialize(new[] { ada, bob });
            Save(context, "<b>Ada</b> owes us", "<condition attribute='lastname' operator='eq' value='Lovelace'/>", 770170001);
            Save(context, "Bob is blocked", "<condition attribute='lastname' operator='eq' value='Builder'/>", 770170002);
            // The in condition matches both contacts, so this notification is expected in both
            // results, after each contact's own one.
            Save(context, "Both are contacts", "<condition attribute='lastname' operator='in'><value>Lovelace</value><value>Builder</value></condition>");
            Save(context, "Ada, unknown type", "<condition attribute='lastname' operator='eq' value='Lovelace'/>", 1);

            // Ada matches the first, third and fourth saved queries and Bob matches the second and
            // third, and both untyped and type 1 queries are expected at level INFO.
            Assert.Equal("<notifications>" + Notification("<b>Ada</b> owes us", "WARNING") + Notification("Both are contacts", "INFO") + Notification("Ada, unknown type", "INFO") + "</notifications>",
                FakeDataverse.RetrieveNotifications(context, ada.ToEntityReference()));
            Assert.Equal("<notifications>" + Notification("Bob is blocked", "ERROR") + Notification("Both are contacts", "INFO") + "</notifications>",
                FakeDataverse.RetrieveNotifications(context, bob.ToEntityReference()));
        }

        [Fact]
        public void InactiveQueriesAreSkippedAndNoMatchGivesTheEmptyMarker()
        {
            var context = FakeDataverse.New();
            var ada = new Entity("contact", Guid.NewGuid()) { ["lastname"] = "Lovelace" };
            context.Initialize(ada);
            var query = Save(context, "Deactivated", "<condition attribute='lastname' operator='eq' value='Lovelace'/>");
            // Deactivates the only query that matches Ada with a direct service update. The other
            // query names a different contact, so nothing is left to match.
            context.GetOrganizationService().Update(new Entity(query.LogicalName, query.Id) { ["statecode"] = new OptionSetValue(1), ["statuscode"] = new OptionSetValue(2) });
            Save(context, "Another name", "<condition attribute='lastname' operator='eq' value='Babbage'/>");

            Assert.Equal(Empty, FakeDataverse.RetrieveNotifications(context, ada.ToEntityReference()));
        }

        [Fact]
        public void AQueryThatNoLongerRunsHidesOnlyItsOwnNotification()
        {
            var context = FakeDataverse.New();
            var ada = new Entity("contact", Guid.NewGuid()) { ["lastname"] = "Lovelace" };
            context.Initialize(ada);
            var broken = Save(context, "Broken", "<condition attribute='lastname' operator='eq' value='Lovelace'/>");
            Save(context, "Working", "<condition attribute='lastname' operator='eq' value='Lovelace'/>");
            // Overwrites just the internal query with unclosed fetch XML through the service. The
            // test expects only that query's notification to drop, while the identical working
            // query still appears.
            context.GetOrganizationService().Update(new Entity(broken.LogicalName, broken.Id) { ["guru_internalquery"] = "<fetch><entity name='contact'>" });

            Assert.Equal("<notifications>" + Notification("Working", "INFO") + "</notifications>",
                FakeDataverse.RetrieveNotifications(context, ada.ToEntityReference()));
        }

        [Fact]
        public void ACallWithoutRecordFails()
        {
            var context = FakeDataverse.New();
            // The default plug-in context carries no Record input parameter, which the action is
            // expected to reject with an exception.
            var plugin = context.GetDefaultPluginContext();

            Assert.Throws<InvalidPluginExecutionException>(() => context.ExecutePluginWith<RetrieveNotificationsForRecordAction>(plugin));
        }

        [Fact]
        public void TodayInASavedQueryIsTodaysDate()
        {
            var context = FakeDataverse.New();
            // Reuses the contact metadata from the validation tests so the birthdate condition
            // compares as a date.
            ValidateNotificationQueryTests.AddContactMetadata(context);
            var bornToday = new Entity("contact", Guid.NewGuid()) { ["birthdate"] = DateTime.Today };
            var bornYesterday = new Entity("contact", Guid.NewGuid()) { ["birthdate"] = DateTime.Today.AddDays(-1) };
            context.Initialize(new[] { bornToday, bornYesterday });
            // The assertions expect {TODAY} to match only the contact whose birthdate is the
            // current date.
            Save(context, "Happy birthday", "<condition attribute='birthdate' operator='on' value='{TODAY}'/>");

            Assert.Equal("<notifications>" + Notification("Happy birthday", "INFO") + "</notifications>",
                FakeDataverse.RetrieveNotifications(context, bornToday.ToEntityReference()));
            Assert.Equal(Empty, FakeDataverse.RetrieveNotifications(context, bornYesterday.ToEntityReference()));
        }
    }
}
