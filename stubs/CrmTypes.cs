// Stand-in for the types of the web-reference proxy of a Microsoft Dynamics CRM 4.0 server's
// CrmService (namespace Crm.CrmService): only the types and members that CRMHelper names, and those
// that the stand-in server's own answers read or write.
using System;

namespace Crm.CrmService
{
    public class CrmAuthenticationToken { public int AuthenticationType; public string OrganizationName; }

    public enum EntityName { activitymimeattachment, activityparty, email, organization, queueitem, task }

    public class Key { public Guid Value; }
    public class Lookup { public Guid Value; public string type; public string name; }
    public class Owner { public Guid Value; public string type; }
    public class CrmBoolean { public bool Value; public string name; }
    public class CrmNumber { public int Value; }
    public class CrmDateTime { public string Value; }
    public class Picklist { public int Value; }

    public abstract class BusinessEntity { }
    public class BusinessEntityCollection { public BusinessEntity[] BusinessEntities; }
    public class contact : BusinessEntity { public Key contactid; public string emailaddress1, emailaddress2, emailaddress3; }
    public class activityparty : BusinessEntity { public Lookup partyid; public string addressused; public Picklist participationtypemask; }
    public class email : BusinessEntity
    {
        public Key activityid;
        public string subject, description, trackingtoken;
        public activityparty[] from, to;
        public Lookup regardingobjectid;
        public CrmDateTime actualend;
        public CrmBoolean directioncode, new_autocasereply;
        public Owner ownerid;
    }
    public class task : BusinessEntity { public Key activityid; public string subject; public Lookup regardingobjectid; public CrmDateTime scheduledend; }
    public class activitymimeattachment : BusinessEntity
    {
        public Key activitymimeattachmentid;
        public Lookup activityid;
        public string filename, body, mimetype;
        public CrmNumber attachmentnumber;
    }
    public class organization : BusinessEntity { public Key organizationid; public string name; }
    public class queueitem : BusinessEntity { public Key queueitemid; public Lookup objectid, queueid; }
    /// <summary>
    /// Properties here are plain Name/Value pairs, whereas the real proxy gives each value in a
    /// typed Property subclass such as StringProperty.
    /// </summary>
    public class DynamicEntity : BusinessEntity { public string Name; public Property[] Properties; }
    public class Property { public string Name; public object Value; }

    public abstract class ColumnSetBase { }
    public class AllColumns : ColumnSetBase { }
    public class ColumnSet : ColumnSetBase { public string[] Attributes; }

    public abstract class QueryBase { public string EntityName; public ColumnSetBase ColumnSet; }
    public class QueryByAttribute : QueryBase { public string[] Attributes; public object[] Values; }
    public class QueryExpression : QueryBase { public FilterExpression Criteria; }
    public enum LogicalOperator { And, Or }
    public class FilterExpression { public LogicalOperator FilterOperator; public ConditionExpression[] Conditions; }
    /// <summary>
    /// Equal is the only operator here, and the server's query matching ignores it. A real CRM 4.0
    /// proxy offers many more, such as NotEqual and Like.
    /// </summary>
    public enum ConditionOperator { Equal }
    public class ConditionExpression { public string AttributeName; public ConditionOperator Operator; public object[] Values; }

    public abstract class Request { }
    public abstract class Response { }
    public abstract class TargetRetrieve { }
    public class TargetRetrieveDynamic : TargetRetrieve { public string EntityName; public Guid EntityId; }
    public class RetrieveRequest : Request { public TargetRetrieve Target; public ColumnSetBase ColumnSet; public bool ReturnDynamicEntities; }
    public class RetrieveResponse : Response { public BusinessEntity BusinessEntity; }
    public class CreateResponse : Response { public Guid id; }
    public class WhoAmIRequest : Request { }
    public class WhoAmIResponse : Response { public Guid OrganizationId; }
    public class GetTrackingTokenEmailRequest : Request { public string Subject; }
    public class GetTrackingTokenEmailResponse : Response { public string TrackingToken; }
    public class SendEmailRequest : Request { public Guid EmailId; public bool IssueSend; public string TrackingToken; }
    public class SendEmailResponse : Response { }

    public enum RouteType { Route }
    public abstract class TargetQueued { public Guid EntityId; }
    public class TargetQueuedIncident : TargetQueued { }
    public class TargetQueuedEmail : TargetQueued { }
    public class TargetQueuedTask : TargetQueued { }
    public class RouteRequest : Request { public TargetQueued Target; public Guid EndpointId; public RouteType RouteType; public Guid SourceQueueId; }
    public class RouteResponse : Response { }
}
