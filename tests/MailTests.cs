/*
 * Checks CRMHelper's metadata lookups, its fitting of text to a field, and its creation of
 * e-mails, tasks and attachments against the server. The records a test creates stay in the
 * server's store, which every proxy shares. Tests that look an email up by subject therefore make
 * the subject unique with a new Guid. CrmService.FailNextCalls queues a fault for the next server
 * call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Services.Protocols;
using Crm.CrmService;
using Crm.MetaDataService;
using Xunit;

namespace Crm.Helper.Tests
{
    public class MailTests
    {
        private readonly CRMHelper crm = TestServer.Connect();

        private email FindEmail(string subject)
        {
            // Assert.Single fails unless the query finds exactly one email with that subject, so a
            // reused subject would break the test.
            return (email)Assert.Single(crm.GetEntitiesByAttributes("email", new[] { "subject" }, new[] { subject }));
        }

        [Fact]
        public void GetAttributeMatchesTheNameIgnoringCase()
        {
            // The attribute name is matched ignoring case, so "Subject" finds "subject". An
            // unknown attribute gives null, while an unknown entity throws KeyNotFoundException.
            StringAttributeMetadata subject = Assert.IsType<StringAttributeMetadata>(crm.GetAttribute("email", "Subject"));

            Assert.Equal("subject", subject.LogicalName);
            Assert.Equal(200, subject.MaxLength.Value);
            Assert.Null(crm.GetAttribute("email", "nosuchattribute"));
            Assert.Throws<KeyNotFoundException>(() => crm.GetAttribute("nosuchentity", "subject"));
        }

        [Fact]
        public void AFailedMetadataLoadIsTriedAgainOnTheNextLookup()
        {
            // The fault falls on the next server call, which is the metadata load inside the first
            // GetAttribute. The second GetAttribute succeeds only if that failed load was not
            // kept.
            CrmService.CrmService.FailNextCalls(1, "The operation has timed out");

            Assert.Throws<SoapException>(() => crm.GetAttribute("email", "subject"));
            Assert.Equal("subject", crm.GetAttribute("email", "subject").LogicalName);
        }

        [Fact]
        public void FormatEntityAttributeValueFitsTheValueToTheField()
        {
            string fits = new string('x', 200), tooLong = new string('y', 201);

            // task.subject has a maximum length of 200 in the schema. Null gives an empty string,
            // 200 characters pass unchanged, and 201 characters come back cut to 198.
            Assert.Equal(string.Empty, crm.FormatEntityAttributeValue("task", "subject", null));
            Assert.Equal(fits, crm.FormatEntityAttributeValue("task", "subject", fits));
            Assert.Equal(new string('y', 198), crm.FormatEntityAttributeValue("task", "subject", tooLong));
        }

        [Fact]
        public void SendCRMMailCreatesAndSendsTheEmail()
        {
            Guid to = Guid.NewGuid(), from = Guid.NewGuid();
            string subject = "Welcome " + Guid.NewGuid();

            // The final false becomes new_autocasereply false. With no regarding record,
            // regardingobjectid stays null, and the tracking token comes from the server's
            // GetTrackingTokenEmail answer.
            crm.SendCRMMail(subject, "Hello", "contact", to.ToString(), "systemuser", from.ToString(), false);

            email sent = FindEmail(subject);
            Assert.Equal("Hello", sent.description);
            Assert.Equal(to, sent.to[0].partyid.Value);
            Assert.Equal("systemuser", sent.from[0].partyid.type);
            Assert.StartsWith("CRM:", sent.trackingtoken);
            Assert.Null(sent.regardingobjectid);
            Assert.False(sent.new_autocasereply.Value);
        }

        [Fact]
        public void SendCRMMailRegardingARecordKeepsTheAutoReplyFlag()
        {
            Guid regarding = Guid.NewGuid();
            string subject = "Re: case " + Guid.NewGuid();

            // This overload takes the regarding record's type and id before the auto-reply flag,
            // and the flag true is kept on the email.
            crm.SendCRMMail(subject, "We have your case", "contact", Guid.NewGuid().ToString(), "queue", Guid.NewGuid().ToString(), "incident", regarding.ToString(), true);

            email sent = FindEmail(subject);
            Assert.Equal(regarding, sent.regardingobjectid.Value);
            Assert.Equal("incident", sent.regardingobjectid.type);
            Assert.True(sent.new_autocasereply.Value);
            Assert.NotNull(sent.trackingtoken);
        }

        [Fact]
        public void CreateEmailCreatesAnIncomingEmailFromAnOutsideSender()
        {
            Guid to = Guid.NewGuid(), owner = Guid.NewGuid();
            string subject = "Order " + Guid.NewGuid();

            // The sender name loses its apostrophe and comma and is joined to the address in angle
            // brackets. The dictionary maps each recipient id to its entity type, and the test
            // expects mask 10 on that recipient.
            Guid id = crm.CreateEmail(subject, "<p>Hi</p>", "O'Brien, Ann", "ann@example.org", new Dictionary<string, string> { { to.ToString(), "contact" } }, false, null, "systemuser", owner.ToString());

            email created = (email)crm.GetSingleData("email", id.ToString());
            Assert.Equal(subject, created.subject);
            Assert.Equal("<p>Hi</p>", created.description);
            Assert.Equal("OBrien Ann<ann@example.org>", created.from[0].addressused);
            Assert.Equal(to, created.to[0].partyid.Value);
            Assert.Equal(10, created.to[0].participationtypemask.Value);
            Assert.False(created.directioncode.Value);
            Assert.Equal(owner, created.ownerid.Value);
        }

        [Fact]
        public void CreateEmailEscapesATextBodyAndNamesAnUntitledMessage()
        {
            // With the sixth argument true, the body is treated as text: the angle brackets and
            // quotes are HTML-escaped and the line break becomes <br />. The empty subject is
            // replaced by "(Untitled Message)".
            Guid id = crm.CreateEmail("", "a<b> \"c\"" + Environment.NewLine + "d", "Ann", "ann@example.org", new Dictionary<string, string>(), true, null, "systemuser", Guid.NewGuid().ToString());

            email created = (email)crm.GetSingleData("email", id.ToString());
            Assert.Equal("(Untitled Message)", created.subject);
            Assert.Equal("a&lt;b&gt; &quot;c&quot;<br />d", created.description);
        }

        [Fact]
        public void CreateTaskCreatesATaskRegardingARecord()
        {
            Guid regarding = Guid.NewGuid();
            CultureInfo culture = CultureInfo.CurrentCulture;
            // The German culture checks that scheduledend is still written in the sortable "s"
            // format whatever the current culture is. The finally block restores the culture for
            // later code on this thread.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");

            Guid id;
            try
            {
                id = crm.CreateTask("Call back", regarding.ToString(), "incident", "Broken printer", 2);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            task created = (task)crm.GetSingleData("task", id.ToString());
            Assert.Equal("Call back", created.subject);
            Assert.Equal(regarding, created.regardingobjectid.Value);
            Assert.Equal("incident", created.regardingobjectid.type);
            Assert.Equal("Broken printer", created.regardingobjectid.name);
            // The last argument 2 puts scheduledend two days ahead. The range allows one minute
            // for the time between the call and this check.
            Assert.InRange(DateTime.ParseExact(created.scheduledend.Value, "s", CultureInfo.InvariantCulture), DateTime.Now.AddDays(2).AddMinutes(-1), DateTime.Now.AddDays(2));
        }

        [Fact]
        public void CreateAttachmentStoresTheBodyAsBase64()
        {
            Guid emailId = crm.CallCRMMethod(new email { subject = "With a file" }, TypeOfCRMRequest.Create);

            // The bytes 1, 2, 3 are stored as the Base64 text AQID, and the attachment is linked
            // to the email through an activityid lookup of type email.
            Guid id = crm.CreateAttachment(emailId.ToString(), new byte[] { 1, 2, 3 }, "report.txt", "text/plain", 1);

            activitymimeattachment created = (activitymimeattachment)crm.GetSingleData("activitymimeattachment", id.ToString());
            Assert.Equal(emailId, created.activityid.Value);
            Assert.Equal("email", created.activityid.type);
            Assert.Equal("AQID", created.body);
            Assert.Equal("report.txt", created.filename);
            Assert.Equal("text/plain", created.mimetype);
            Assert.Equal(1, created.attachmentnumber.Value);
        }
    }
}
