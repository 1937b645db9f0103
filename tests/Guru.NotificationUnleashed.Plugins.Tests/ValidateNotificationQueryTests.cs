/*
 * Tests the ValidateNotificationQuery plug-in in its pre-operation stage. It runs either through
 * FakeDataverse.SaveNotificationQuery on Create or with a hand-built Update context carrying a
 * pre-image. Accepted cases check the guru_internalquery written onto the target: the user's fetch
 * re-serialized with double quotes, followed by a root filter narrowing it to {RecordId}. Rejected
 * cases expect InvalidPluginExecutionException and no stored row.
 */
using System;
using FakeXrmEasy.Abstractions;
using FakeXrmEasy.Extensions;
using FakeXrmEasy.Plugins;
using Guru.NotificationUnleashed.Plugins;
using Guru.Stubs;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Xunit;

namespace Guru.NotificationUnleashed.Plugins.Tests
{
    public class ValidateNotificationQueryTests
    {
        /// <summary>
        /// Filter expected at the end of each accepted internal query; it names contactid because
        /// every accepted case uses the contact type.
        /// </summary>
        private const string RecordFilter = "<filter type=\"and\"><condition attribute=\"contactid\" operator=\"eq\" value=\"{RecordId}\" /></filter>";

        private static Entity NotificationQuery(string query, string recordType)
        {
            return new Entity("guru_notificationquery")
            {
                ["guru_notificationtext"] = "A note",
                ["guru_query"] = query,
                ["guru_recordtype"] = recordType,
            };
        }

        /// <summary>
        /// FakeXrmEasy compares date conditions only on attributes that metadata types.
        /// </summary>
        internal static void AddContactMetadata(IXrmFakedContext context)
        {
            // Registers contact with two typed attributes, contactid and birthdate; tests that
            // compare dates call this before saving.
            var contact = new EntityMetadata { LogicalName = "contact" };
            contact.SetAttributeCollection(new AttributeMetadata[]
            {
                new UniqueIdentifierAttributeMetadata { LogicalName = "contactid" },
                new DateTimeAttributeMetadata { LogicalName = "birthdate" },
            });
            context.InitializeMetadata(contact);
        }

        [Fact]
        public void Create_StoresTheQueryNarrowedToOneRecord()
        {
            // The record type is given as Contact with a capital C while the fetch names contact,
            // and the test expects this to be accepted.
            var target = NotificationQuery("<fetch><entity name='contact'><filter><condition attribute='lastname' operator='eq' value='Lovelace'/></filter></entity></fetch>", "Contact");

            FakeDataverse.SaveNotificationQuery(FakeDataverse.New(), target);

            // The user's filter stays and RecordFilter follows as a second filter under entity,
            // which FakeDataverse joins into one and-filter when the query is run.
            Assert.Equal("<fetch><entity name=\"contact\"><filter><condition attribute=\"lastname\" operator=\"eq\" value=\"Lovelace\" /></filter>" + RecordFilter + "</entity></fetch>",
                target["guru_internalquery"]);
        }

        /// <summary>
        /// Cases in order: the fetch entity differs from the record type, the fetch XML is left
        /// unclosed, the condition operator is unknown, and the record type is missing.
        /// </summary>
        [Theory]
        [InlineData("<fetch><entity name='account'/></fetch>", "contact")]
        [InlineData("<fetch><entity name='contact'>", "contact")]
        [InlineData("<fetch><entity name='contact'><filter><condition attribute='lastname' operator='no-such-operator' value='x'/></filter></entity></fetch>", "contact")]
        [InlineData("<fetch><entity name='contact'/></fetch>", null)]
        public void Create_RejectsAQueryThatCannotBeNarrowedOrRun(string query, string recordType)
        {
            var context = FakeDataverse.New();

            Assert.Throws<InvalidPluginExecutionException>(() => FakeDataverse.SaveNotificationQuery(context, NotificationQuery(query, recordType)));
            // SaveNotificationQuery runs the plug-in before Create, so its exception keeps the row
            // from being stored.
            Assert.Empty(context.CreateQuery("guru_notificationquery"));
        }

        [Fact]
        public void Update_TakesQueryAndRecordTypeFromThePreImage()
        {
            var context = FakeDataverse.New();
            // The target holds only the changed text, and query and record type exist only in the
            // pre-image, so a result proves they were read from there.
            var target = new Entity("guru_notificationquery", Guid.NewGuid()) { ["guru_notificationtext"] = "Changed" };
            var preImage = NotificationQuery("<fetch><entity name='contact'/></fetch>", "contact");
            var plugin = context.GetDefaultPluginContext();
            plugin.MessageName = "Update";
            plugin.Stage = 20;
            plugin.InputParameters = new ParameterCollection { { "Target", target } };
            plugin.PreEntityImages = new EntityImageCollection { { "Target", preImage } };

            context.ExecutePluginWith<ValidateNotificationQuery>(plugin);

            Assert.Equal("<fetch><entity name=\"contact\">" + RecordFilter + "</entity></fetch>", target["guru_internalquery"]);
        }

        [Fact]
        public void Create_WithoutQueryFetchesEveryRecordOfTheType()
        {
            var target = NotificationQuery(null, "contact");

            FakeDataverse.SaveNotificationQuery(FakeDataverse.New(), target);

            // With no query, the expected result is a default fetch for the record type that
            // selects its id attribute and has RecordFilter appended.
            Assert.Equal("<fetch version=\"1.0\" output-format=\"xml-platform\" mapping=\"logical\" distinct=\"false\"><entity name=\"contact\"><attribute name=\"contactid\" />" + RecordFilter + "</entity></fetch>",
                target["guru_internalquery"]);
        }

        [Fact]
        public void Create_AcceptsADateConditionOnToday()
        {
            var context = FakeDataverse.New();
            var target = NotificationQuery("<fetch><entity name='contact'><filter><condition attribute='birthdate' operator='on-or-before' value='{TODAY}'/></filter></entity></fetch>", "contact");

            AddContactMetadata(context);
            FakeDataverse.SaveNotificationQuery(context, target);

            // The placeholder is expected verbatim in the stored query, not replaced at save time.
            Assert.Contains("value=\"{TODAY}\"", (string)target["guru_internalquery"]);
        }
    }
}
