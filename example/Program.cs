/*
 * Runs CRMHelper end to end against the CRM server at the local URLs given below. It creates two
 * contacts and finds one through its second address written in a different case. It then reads
 * that contact back twice: once as a typed contact limited to one column, and once as a dynamic
 * entity whose properties are printed.
 */
using System;
using Crm.CrmService;
using Crm.Helper;

namespace Crm.Helper.Example
{
    /// <summary>
    /// Creates two contacts, finds one by its e-mail address and reads it back, on the CRM server
    /// that the settings name (here the stand-in server of stubs/, on this machine).
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            CRMHelper crm = new CRMHelper("ExampleOrg", "crmuser", "password", "LOCAL",
                "http://localhost/MSCrmServices/2007/CrmService.asmx",
                "http://localhost/MSCrmServices/2007/MetadataService.asmx");

            Guid ann = crm.CallCRMMethod(new contact { emailaddress1 = "ann@example.org" }, TypeOfCRMRequest.Create);
            Guid bob = crm.CallCRMMethod(new contact { emailaddress1 = "bob@example.org", emailaddress2 = "robert@example.org" }, TypeOfCRMRequest.Create);
            Console.WriteLine("Created contacts " + ann + " and " + bob);

            // This matches bob's emailaddress2 even though the case differs. A null result here
            // would make the next line throw.
            contact found = crm.GetContactFromEmailAddress("Robert@Example.org");
            Console.WriteLine("Robert@Example.org belongs to contact " + found.contactid.Value);

            contact read = (contact)crm.GetSingleData("contact", found.contactid.Value.ToString(), new[] { "emailaddress1" });
            // Only emailaddress1 was asked for, so emailaddress2 comes back null and prints as
            // "not read". The key is still filled in.
            Console.WriteLine("GetSingleData (emailaddress1 only): " + read.emailaddress1 + ", emailaddress2 " + (read.emailaddress2 ?? "not read"));

            DynamicEntity dynamic = crm.GetDynamicEntity("contact", found.contactid.Value.ToString());
            Console.WriteLine("GetDynamicEntity: " + dynamic.Name);
            foreach (Property property in dynamic.Properties)
            {
                // The contactid property holds a Key, so its Guid is taken out for printing. Other
                // values print as they are.
                object value = property.Value is Key ? ((Key)property.Value).Value : property.Value;
                Console.WriteLine("  " + property.Name + " = " + value);
            }
        }
    }
}
