// Plays Dataverse for both plug-ins on the in-memory organisation from stubs/FakeDataverse.cs.
using System;
using Guru.Stubs;
using Microsoft.Xrm.Sdk;

// Every save and retrieval below shares this one in-memory organisation, whose pipeline joins
// several root filters of a fetch into one before running it.
var context = FakeDataverse.New();

// A few records of one record type.
var ada = new Entity("contact") { Id = Guid.NewGuid(), ["firstname"] = "Ada", ["lastname"] = "Lovelace" };
var bob = new Entity("contact") { Id = Guid.NewGuid(), ["firstname"] = "Bob", ["lastname"] = "Builder" };
// Seeding comes before any save, so the queries have contacts to match.
context.Initialize(new[] { ada, bob });

// Save notification queries; ValidateNotificationQuery narrows each to one record or rejects it.
void Save(string text, string query, int? level)
{
    // A null level stores guru_notificationtype as null rather than leaving the attribute out.
    var target = new Entity("guru_notificationquery")
    {
        ["guru_notificationtext"] = text,
        ["guru_recordtype"] = "contact",
        ["guru_query"] = query,
        ["guru_notificationtype"] = level.HasValue ? new OptionSetValue(level.Value) : null,
    };
    try
    {
        // The plug-in runs on target before Create, so a thrown InvalidPluginExecutionException
        // stops the record from being stored. Other exception types are not caught here.
        FakeDataverse.SaveNotificationQuery(context, target);
        Console.WriteLine($"Saved \"{text}\": {target["guru_internalquery"]}");
    }
    catch (InvalidPluginExecutionException e)
    {
        Console.WriteLine($"Save of \"{text}\" rejected: {e.Message}");
    }
}

Save("Owes us a <b>difference engine</b>", "<fetch><entity name='contact'><filter><condition attribute='lastname' operator='eq' value='Lovelace'/></filter></entity></fetch>", 770170001);
Save("Check the first name", "<fetch><entity name='contact'><filter><condition attribute='firstname' operator='eq' value='Ada'/></filter></entity></fetch>", null);
// No seeded contact has this last name.
Save("Account on hold", "<fetch><entity name='contact'><filter><condition attribute='lastname' operator='eq' value='Babbage'/></filter></entity></fetch>", 770170002);
Save("Wrong record type", "<fetch><entity name='account'/></fetch>", 770170002);

// The custom action RetrieveNotificationsForRecordAction, for each record.
foreach (var record in new[] { ada, bob })
{
    // Runs after all four saves, so the organisation already holds whichever queries were stored.
    Console.WriteLine($"{record["firstname"]} {record["lastname"]}: {FakeDataverse.RetrieveNotifications(context, record.ToEntityReference())}");
}
