/*
 * Checks CRMHelper's record methods: reading a record whole, by named columns or as a dynamic
 * entity; finding records by attributes or by e-mail address; and creating, updating and deleting
 * them. Records stay in the server's shared store across tests. A query whose result count matters
 * therefore uses addresses from NewAddress, which gives a new unique address on each call.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Web.Services.Protocols;
using Crm.CrmService;
using Xunit;

namespace Crm.Helper.Tests
{
    public class RecordTests
    {
        private readonly CRMHelper crm = TestServer.Connect();

        private Guid CreateContact(string email1, string email2 = null, string email3 = null)
        {
            // Addresses left null are stored as null, so they are absent from a dynamic entity's
            // properties.
            return crm.CallCRMMethod(new contact { emailaddress1 = email1, emailaddress2 = email2, emailaddress3 = email3 }, TypeOfCRMRequest.Create);
        }

        private static string NewAddress()
        {
            return Guid.NewGuid().ToString("N") + "@example.org";
        }

        [Fact]
        public void GetSingleDataWithAllColumnsReturnsTheWholeRecord()
        {
            Guid id = CreateContact("one@example.org", "two@example.org");

            contact read = (contact)crm.GetSingleData("contact", id.ToString());

            Assert.Equal(id, read.contactid.Value);
            Assert.Equal("one@example.org", read.emailaddress1);
            Assert.Equal("two@example.org", read.emailaddress2);
        }

        [Fact]
        public void GetSingleDataWithNamedColumnsReturnsOnlyThoseAndTheKey()
        {
            Guid id = CreateContact("one@example.org", "two@example.org");

            contact read = (contact)crm.GetSingleData("contact", id.ToString(), new[] { "emailaddress2" });

            Assert.Equal(id, read.contactid.Value);
            Assert.Null(read.emailaddress1);
            Assert.Equal("two@example.org", read.emailaddress2);
        }

        [Fact]
        public void GetDynamicEntityReturnsTheAttributesTheRecordHolds()
        {
            Guid id = CreateContact("dynamic@example.org");

            DynamicEntity read = crm.GetDynamicEntity("contact", id.ToString());

            Assert.Equal("contact", read.Name);
            // Only fields that hold a value come back, in field order: the key, then
            // emailaddress1. The two null addresses are left out.
            Assert.Equal(new[] { "contactid", "emailaddress1" }, read.Properties.Select(p => p.Name));
            Assert.Equal("dynamic@example.org", read.Properties[1].Value);
        }

        [Fact]
        public void GetEntitiesByAttributesFindsEveryMatchOrNull()
        {
            string address = NewAddress();
            Guid first = CreateContact(address, "a@example.org");
            CreateContact(address, "b@example.org");

            // All the attributes must match. emailaddress1 matches despite the upper case, and
            // emailaddress2 then keeps only the first contact. With emailaddress1 alone both
            // contacts match, and with no match the result is null rather than an empty array.
            BusinessEntity[] found = crm.GetEntitiesByAttributes("contact", new[] { "emailaddress1", "emailaddress2" }, new[] { address.ToUpper(), "a@example.org" });

            Assert.Equal(first, ((contact)Assert.Single(found)).contactid.Value);
            Assert.Equal(2, crm.GetEntitiesByAttributes("contact", new[] { "emailaddress1" }, new[] { address }).Length);
            Assert.Null(crm.GetEntitiesByAttributes("contact", new[] { "emailaddress1" }, new[] { NewAddress() }));
        }

        [Fact]
        public void GetContactFromEmailAddressMatchesAnyOfTheThreeAddresses()
        {
            string second = NewAddress(), third = NewAddress();
            Guid bySecond = CreateContact(NewAddress(), second);
            Guid byThird = CreateContact(NewAddress(), null, third);

            Assert.Equal(bySecond, crm.GetContactFromEmailAddress(second).contactid.Value);
            Assert.Equal(byThird, crm.GetContactFromEmailAddress(third).contactid.Value);
            Assert.Null(crm.GetContactFromEmailAddress(NewAddress()));
        }

        [Fact]
        public void CallCRMMethodCreatesAndUpdatesRecords()
        {
            Guid id = CreateContact("old@example.org", "kept@example.org");

            // The update names only emailaddress1. emailaddress2 is null in it and so is left as
            // stored. The Update call returns Guid.Empty.
            Guid result = crm.CallCRMMethod(new contact { contactid = new Key { Value = id }, emailaddress1 = "new@example.org" }, TypeOfCRMRequest.Update);

            Assert.Equal(Guid.Empty, result);
            contact read = (contact)crm.GetSingleData("contact", id.ToString());
            Assert.Equal("new@example.org", read.emailaddress1);
            Assert.Equal("kept@example.org", read.emailaddress2);
        }

        [Fact]
        public void CallCRMDeleteRemovesTheRecord()
        {
            string address = NewAddress();
            Guid id = CreateContact(address);

            crm.CallCRMDelete("contact", id);

            Assert.Null(crm.GetEntitiesByAttributes("contact", new[] { "emailaddress1" }, new[] { address }));
        }

        [Fact]
        public void ARecordThatIsNotThereEndsInTheFaultAtOnce()
        {
            Stopwatch watch = Stopwatch.StartNew();

            // Deleting a record that does not exist ends in the server's SoapException, whose
            // Detail text says Does Not Exist. The five-second bound checks that the call does not
            // wait long before failing.
            SoapException fault = Assert.Throws<SoapException>(() => crm.CallCRMDelete("contact", Guid.NewGuid()));

            Assert.Contains("Does Not Exist", fault.Detail.InnerText);
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5));
        }
    }
}
