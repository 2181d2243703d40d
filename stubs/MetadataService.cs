// Stand-in for the web-reference proxy of a Microsoft Dynamics CRM 4.0 server's MetadataService
// (namespace Crm.MetaDataService), which cannot be had here: only the types and members that
// CRMHelper names.
using System.Web.Services;
using System.Web.Services.Protocols;

namespace Crm.MetaDataService
{
    [WebServiceBinding(Name = "MetadataServiceSoap", Namespace = "http://schemas.microsoft.com/crm/2007/WebServices")]
    public class MetadataService : SoapHttpClientProtocol
    {
        public CrmAuthenticationToken CrmAuthenticationTokenValue;

        public MetadataService(string url)
        {
            Url = url;
        }

        public MetadataServiceResponse Execute(MetadataServiceRequest request)
        {
            throw CrmService.CrmService.Fault("The request " + request.GetType().Name + " is not supported by this server.");
        }
    }

    public class CrmAuthenticationToken { public int AuthenticationType; public string OrganizationName; }
    public class CrmNumber { public int Value; }
    public enum AttributeType { String, Memo }
    public class CrmAttributeType { public AttributeType Value; }
    public enum MetadataItems { IncludeAttributes }

    public abstract class MetadataServiceRequest { }
    public abstract class MetadataServiceResponse { }
    public class RetrieveAllEntitiesRequest : MetadataServiceRequest { public MetadataItems MetadataItems; public bool RetrieveAsIfPublished; }
    public class RetrieveAllEntitiesResponse : MetadataServiceResponse { public CrmMetadata[] CrmMetadata; }

    public abstract class CrmMetadata { }
    public class EntityMetadata : CrmMetadata { public string LogicalName; public AttributeMetadata[] Attributes; }
    public class AttributeMetadata : CrmMetadata { public string LogicalName; public CrmAttributeType AttributeType; }
    public class StringAttributeMetadata : AttributeMetadata { public CrmNumber MaxLength; }
    public class MemoAttributeMetadata : AttributeMetadata { public CrmNumber MaxLength; }
}
