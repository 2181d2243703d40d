using Crm.Helper;

namespace Crm.Helper.Tests
{
    /// <summary>A CRMHelper pointed at the stand-in CRM server on this machine.</summary>
    internal static class TestServer
    {
        public static CRMHelper Connect(string organization = "TestOrg")
        {
            return new CRMHelper(organization, "tester", "secret", "LOCAL",
                "http://localhost/MSCrmServices/2007/CrmService.asmx", "http://localhost/MSCrmServices/2007/MetadataService.asmx");
        }
    }
}
