/*
 * Exercises CRMHelper's organization lookup, queue routing and Execute calls against the server.
 * Enqueue creates a queueitem that places a record in the source queue, and QueueOf reads a
 * queueitem back to find which queue it now sits in. Routing tests pass when that queue equals
 * target, or still equals source when a call should have failed. Organization tests first create
 * an organization by name and then connect a second helper under that name.
 */
using System;
using System.Web.Services.Protocols;
using Crm.CrmService;
using Xunit;

namespace Crm.Helper.Tests
{
    public class RoutingTests
    {
        private readonly CRMHelper crm = TestServer.Connect();
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own pair of queues.
        /// </summary>
        private readonly Guid source = Guid.NewGuid(), target = Guid.NewGuid();

        private Guid Enqueue(Guid objectId, string type)
        {
            return crm.CallCRMMethod(new queueitem { objectid = new Lookup { Value = objectId, type = type }, queueid = new Lookup { Value = source, type = "queue" } }, TypeOfCRMRequest.Create);
        }

        private Guid QueueOf(Guid queueItemId)
        {
            return ((queueitem)crm.GetSingleData("queueitem", queueItemId.ToString())).queueid.Value;
        }

        [Fact]
        public void OrganizationIsTheSignedInUsersAndIsReadOnce()
        {
            string name = "Org " + Guid.NewGuid();
            Guid id = crm.CallCRMMethod(new organization { name = name }, TypeOfCRMRequest.Create);
            // This helper signs in under the new organization's name, and its Organization
            // property must resolve to that record.
            CRMHelper signedIn = TestServer.Connect(name);

            organization first = signedIn.Organization;
            // The record is deleted before the second read, so that read can only succeed if the
            // helper kept the first result. Assert.Same then confirms that it is the same object.
            crm.CallCRMDelete("organization", id);

            Assert.Equal(id, first.organizationid.Value);
            Assert.Same(first, signedIn.Organization);
        }

        [Fact]
        public void AnOrganizationTheServerDoesNotHoldEndsInTheFault()
        {
            // When no organization matches the name, the server's SoapException surfaces when the
            // property is read.
            Assert.Throws<SoapException>(() => TestServer.Connect("Org " + Guid.NewGuid()).Organization);
        }

        [Fact]
        public void RouteCaseAndRouteEMailMoveTheQueueItem()
        {
            Guid caseId = Guid.NewGuid(), emailId = Guid.NewGuid();
            Guid caseItem = Enqueue(caseId, "incident"), emailItem = Enqueue(emailId, "email");

            // RouteCase and RouteEMail take queue ids as strings, so they must parse them before
            // routing.
            crm.RouteCase(caseId, source.ToString(), target.ToString());
            crm.RouteEMail(new email { activityid = new Key { Value = emailId } }, source.ToString(), target.ToString());

            Assert.Equal(target, QueueOf(caseItem));
            Assert.Equal(target, QueueOf(emailItem));
        }

        [Fact]
        public void AMalformedQueueFailsBeforeAnyCall()
        {
            Guid caseId = Guid.NewGuid();
            Guid item = Enqueue(caseId, "incident");

            // "queue-b" is not a Guid, so parsing fails. Because the item is still in source
            // afterwards, no routing request was sent.
            Assert.Throws<FormatException>(() => crm.RouteCase(caseId, source.ToString(), "queue-b"));
            Assert.Throws<FormatException>(() => crm.RouteEMail(new email { activityid = new Key { Value = caseId } }, "queue-a", target.ToString()));
            Assert.Equal(source, QueueOf(item));
        }

        [Fact]
        public void RouteTaskAndEmailToQueueMoveThemFromTheirCurrentQueue()
        {
            Guid taskId = Guid.NewGuid(), emailId = Guid.NewGuid();
            Guid taskItem = Enqueue(taskId, "task"), emailItem = Enqueue(emailId, "email");

            // Only the target is passed here, so the helper has to look up the record's current
            // queue itself.
            crm.RouteTaskToQueue(taskId, target);
            crm.RouteEmailToQueue(emailId, target);

            Assert.Equal(target, QueueOf(taskItem));
            Assert.Equal(target, QueueOf(emailItem));
        }

        [Fact]
        public void RoutingARecordInNoQueueCannotFindItsQueue()
        {
            // xUnit's Throws matches the exact type, so the helper must throw a plain Exception
            // rather than a subclass.
            Exception task = Assert.Throws<Exception>(() => crm.RouteTaskToQueue(Guid.NewGuid(), target));
            Exception email = Assert.Throws<Exception>(() => crm.RouteEmailToQueue(Guid.NewGuid(), target));

            Assert.StartsWith("Could not retrieve current queue", task.Message);
            Assert.StartsWith("Could not retrieve current queue", email.Message);
        }

        [Fact]
        public void ExecuteMethodsHandBackTheResponse()
        {
            string name = "Org " + Guid.NewGuid();
            Guid id = crm.CallCRMMethod(new organization { name = name }, TypeOfCRMRequest.Create);
            CRMHelper signedIn = TestServer.Connect(name);

            // CallCRMExecuteMethod hands back the typed response. Its OrganizationId must match
            // the signed-in organization created above.
            WhoAmIResponse response = Assert.IsType<WhoAmIResponse>(signedIn.CallCRMExecuteMethod(new WhoAmIRequest()));

            Assert.Equal(id, response.OrganizationId);
            // Through CallCRMMethod, an Execute request has no new record id to return, so the
            // result is Guid.Empty.
            Assert.Equal(Guid.Empty, signedIn.CallCRMMethod(new WhoAmIRequest(), TypeOfCRMRequest.Execute));
        }
    }
}
