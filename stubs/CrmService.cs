// Stand-in for a Microsoft Dynamics CRM 4.0 server and the web-reference proxy of its CrmService,
// which cannot be had here. The records live in memory, in one store shared by every proxy
// instance, as on a server. A fault is a SoapException whose Detail node's text tells what went wrong.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml;

namespace Crm.CrmService
{
    [WebServiceBinding(Name = "CrmServiceSoap", Namespace = "http://schemas.microsoft.com/crm/2007/WebServices")]
    public class CrmService : SoapHttpClientProtocol
    {
        private static readonly Dictionary<Guid, BusinessEntity> Records = new Dictionary<Guid, BusinessEntity>();
        private static int _trackingTokens, _faultsToAnswer;
        private static string _faultText;

        public CrmAuthenticationToken CrmAuthenticationTokenValue;

        public CrmService(string url)
        {
            Url = url;
        }

        /// <summary>
        /// Makes the server answer its next count calls with a SOAP fault of that text, as a server
        /// whose SQL database fails. Only a test's own call sets it.
        /// </summary>
        public static void FailNextCalls(int count, string faultText)
        {
            lock (Records)
            {
                _faultsToAnswer = count;
                _faultText = faultText;
            }
        }

        public Guid Create(BusinessEntity entity)
        {
            lock (Records)
            {
                Answer();
                BusinessEntity stored = (BusinessEntity)Copy(entity);
                Guid id = Guid.NewGuid();
                KeyField(stored.GetType()).SetValue(stored, new Key { Value = id });
                Records.Add(id, stored);
                return id;
            }
        }

        public BusinessEntity Retrieve(string entityName, Guid id, ColumnSetBase columnSet)
        {
            lock (Records)
            {
                Answer();
                return Project(Find(entityName, id), columnSet);
            }
        }

        public BusinessEntityCollection RetrieveMultiple(QueryBase query)
        {
            lock (Records)
            {
                Answer();
                return new BusinessEntityCollection
                {
                    BusinessEntities = Records.Values.Where(e => e.GetType().Name == query.EntityName && Matches(e, query))
                        .Select(e => Project(e, query.ColumnSet)).ToArray()
                };
            }
        }

        public void Update(BusinessEntity entity)
        {
            lock (Records)
            {
                Answer();
                Key key = (Key)KeyField(entity.GetType()).GetValue(entity);
                BusinessEntity stored = Find(entity.GetType().Name, key == null ? Guid.Empty : key.Value);
                foreach (FieldInfo field in entity.GetType().GetFields().Where(f => f.GetValue(entity) != null))
                {
                    field.SetValue(stored, Copy(field.GetValue(entity)));
                }
            }
        }

        public void Delete(string entityName, Guid id)
        {
            lock (Records)
            {
                Answer();
                Find(entityName, id);
                Records.Remove(id);
            }
        }

        /// <summary>
        /// Handles only a dynamic RetrieveRequest, WhoAmI, Route, GetTrackingTokenEmail and
        /// SendEmail. Any other request ends in a fault, whereas a real CRM server answers many
        /// more.
        /// </summary>
        public Response Execute(Request request)
        {
            lock (Records)
            {
                Answer();
                RetrieveRequest retrieve = request as RetrieveRequest;
                TargetRetrieveDynamic target = retrieve == null ? null : retrieve.Target as TargetRetrieveDynamic;
                // A RetrieveRequest that does not ask for dynamic entities falls through to the
                // unsupported-request fault here, while a real server returns the typed entity.
                if (target != null && retrieve.ReturnDynamicEntities)
                {
                    BusinessEntity record = Project(Find(target.EntityName, target.EntityId), retrieve.ColumnSet);
                    // Each property carries the raw field object (a Key, a string or a Lookup) in
                    // a plain Property. A real server returns typed subclasses such as KeyProperty
                    // or StringProperty.
                    return new RetrieveResponse
                    {
                        BusinessEntity = new DynamicEntity
                        {
                            Name = target.EntityName,
                            Properties = record.GetType().GetFields().Where(f => f.GetValue(record) != null)
                                .Select(f => new Property { Name = f.Name, Value = f.GetValue(record) }).ToArray()
                        }
                    };
                }
                if (request is WhoAmIRequest)
                {
                    // Answers from the token's organization name alone, matched ignoring case
                    // against stored organization records, and returns only the organization id. A
                    // real server answers for the authenticated user and also gives the user and
                    // business unit ids.
                    string name = CrmAuthenticationTokenValue.OrganizationName;
                    organization organization = Records.Values.OfType<organization>().FirstOrDefault(o => string.Equals(o.name, name, StringComparison.OrdinalIgnoreCase));
                    if (organization == null)
                    {
                        throw Fault("The organization " + name + " does not exist.");
                    }
                    return new WhoAmIResponse { OrganizationId = organization.organizationid.Value };
                }
                RouteRequest route = request as RouteRequest;
                if (route != null)
                {
                    queueitem item = Records.Values.OfType<queueitem>().FirstOrDefault(q => q.objectid.Value == route.Target.EntityId && q.queueid.Value == route.SourceQueueId);
                    if (item == null)
                    {
                        throw Fault("No queue item for " + route.Target.EntityId + " in queue " + route.SourceQueueId + ".");
                    }
                    item.queueid.Value = route.EndpointId;
                    return new RouteResponse();
                }
                if (request is GetTrackingTokenEmailRequest)
                {
                    return new GetTrackingTokenEmailResponse { TrackingToken = "CRM:" + (++_trackingTokens).ToString("D7") };
                }
                SendEmailRequest send = request as SendEmailRequest;
                // Only records the tracking token on the email. Nothing is sent and IssueSend is
                // ignored, unlike a real server, which sends the message.
                if (send != null)
                {
                    ((email)Find("email", send.EmailId)).trackingtoken = send.TrackingToken;
                    return new SendEmailResponse();
                }
                throw Fault("The request " + request.GetType().Name + " is not supported by this server.");
            }
        }

        internal static void Answer()
        {
            lock (Records)
            {
                if (_faultsToAnswer > 0)
                {
                    _faultsToAnswer--;
                    throw Fault(_faultText);
                }
            }
        }

        internal static SoapException Fault(string text)
        {
            XmlNode detail = new XmlDocument().CreateNode(XmlNodeType.Element, SoapException.DetailElementName.Name, SoapException.DetailElementName.Namespace);
            detail.InnerText = text;
            return new SoapException("Server was unable to process request.", SoapException.ServerFaultCode, string.Empty, detail);
        }

        private static BusinessEntity Find(string entityName, Guid id)
        {
            BusinessEntity entity;
            if (!Records.TryGetValue(id, out entity) || entity.GetType().Name != entityName)
            {
                throw Fault(entityName + " With Id = " + id + " Does Not Exist");
            }
            return entity;
        }

        private static FieldInfo KeyField(Type type)
        {
            return type.GetFields().Single(f => f.FieldType == typeof(Key));
        }

        private static FieldInfo Attribute(BusinessEntity entity, string name)
        {
            FieldInfo field = entity.GetType().GetField(name);
            if (field == null)
            {
                throw Fault("'" + entity.GetType().Name + "' entity doesn't contain attribute with Name = '" + name + "'.");
            }
            return field;
        }

        /// <summary>A copy of the record with only the named columns and the key, or all of them.</summary>
        private static BusinessEntity Project(BusinessEntity entity, ColumnSetBase columnSet)
        {
            BusinessEntity copy = (BusinessEntity)Copy(entity);
            ColumnSet columns = columnSet as ColumnSet;
            if (columns != null)
            {
                foreach (FieldInfo field in copy.GetType().GetFields().Where(f => f.FieldType != typeof(Key) && !columns.Attributes.Contains(f.Name)))
                {
                    field.SetValue(copy, null);
                }
            }
            return copy;
        }

        /// <summary>
        /// Every condition is treated as Equal on its first value, whatever its Operator, whereas a
        /// real server applies the operator given.
        /// </summary>
        private static bool Matches(BusinessEntity entity, QueryBase query)
        {
            QueryByAttribute byAttribute = query as QueryByAttribute;
            if (byAttribute != null)
            {
                return byAttribute.Attributes.Select((name, i) => Equal(entity, name, byAttribute.Values[i])).All(b => b);
            }
            FilterExpression criteria = ((QueryExpression)query).Criteria;
            bool[] results = criteria.Conditions.Select(c => Equal(entity, c.AttributeName, c.Values[0])).ToArray();
            return criteria.FilterOperator == LogicalOperator.And ? results.All(b => b) : results.Any(b => b);
        }

        /// <summary>Compares an attribute with a value as text ignoring case, and a Lookup or Key by its Guid.</summary>
        private static bool Equal(BusinessEntity entity, string attribute, object wanted)
        {
            object value = Attribute(entity, attribute).GetValue(entity);
            if (value != null && !(value is string))
            {
                value = value.GetType().GetField("Value").GetValue(value);
            }
            Guid id;
            if (value is Guid)
            {
                return Guid.TryParse(Convert.ToString(wanted), out id) && id == (Guid)value;
            }
            return string.Equals(Convert.ToString(value), Convert.ToString(wanted), StringComparison.OrdinalIgnoreCase);
        }

        private static object Copy(object value)
        {
            if (value == null || value is string || value.GetType().IsValueType)
            {
                return value;
            }
            Array array = value as Array;
            if (array != null)
            {
                Array copy = (Array)array.Clone();
                for (int i = 0; i < array.Length; i++)
                {
                    copy.SetValue(Copy(array.GetValue(i)), i);
                }
                return copy;
            }
            object result = Activator.CreateInstance(value.GetType());
            foreach (FieldInfo field in value.GetType().GetFields())
            {
                field.SetValue(result, Copy(field.GetValue(value)));
            }
            return result;
        }
    }
}
