// Stand-in for the web-reference proxy of a Microsoft Dynamics CRM 4.0 server's MetadataService
// (namespace Crm.MetaDataService), which cannot be had here: only the types and members that
// CRMHelper names. Its schema is the stand-in server's own, the table below.
using System.Linq;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace Crm.MetaDataService
{
    [WebServiceBinding(Name = "MetadataServiceSoap", Namespace = "http://schemas.microsoft.com/crm/2007/WebServices")]
    public class MetadataService : SoapHttpClientProtocol
    {
        public CrmAuthenticationToken CrmAuthenticationTokenValue;

        /// <summary>
        /// The entities of the stand-in server, each with the text attributes that CRMHelper fits:
        /// entity, then attribute, type and maximum length, as on CRM 4.0.
        /// </summary>
        private static readonly string[][] Schema =
        {
            new[] { "contact" },
            new[] { "organization" },
            new[] { "queueitem" },
            new[] { "task", "subject String 200" },
            new[] { "email", "subject String 200", "description Memo 1048576" },
            new[] { "activityparty", "addressused String 200" },
            new[] { "activitymimeattachment", "filename String 255" },
        };

        public MetadataService(string url)
        {
            Url = url;
        }

        /// <summary>
        /// Answers only RetrieveAllEntitiesRequest, ignoring its MetadataItems and
        /// RetrieveAsIfPublished, and always returns the fixed schema above. A real MetadataService
        /// handles other requests too. Faults queued by CrmService.FailNextCalls also fall on this
        /// call.
        /// </summary>
        public MetadataServiceResponse Execute(MetadataServiceRequest request)
        {
            CrmService.CrmService.Answer();
            if (!(request is RetrieveAllEntitiesRequest))
            {
                throw CrmService.CrmService.Fault("The request " + request.GetType().Name + " is not supported by this server.");
            }
            return new RetrieveAllEntitiesResponse
            {
                CrmMetadata = Schema.Select(entity => new EntityMetadata
                {
                    LogicalName = entity[0],
                    Attributes = entity.Skip(1).Select(Attribute).ToArray()
                }).ToArray()
            };
        }

        private static AttributeMetadata Attribute(string row)
        {
            string[] cells = row.Split(' ');
            CrmNumber maxLength = new CrmNumber { Value = int.Parse(cells[2]) };
            AttributeMetadata attribute = cells[1] == "Memo" ? new MemoAttributeMetadata { MaxLength = maxLength } : (AttributeMetadata)new StringAttributeMetadata { MaxLength = maxLength };
            attribute.LogicalName = cells[0];
            attribute.AttributeType = new CrmAttributeType { Value = cells[1] == "Memo" ? AttributeType.Memo : AttributeType.String };
            return attribute;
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
