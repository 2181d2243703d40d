/*
 * Wraps the CRM SOAP web services for one organization and one user. It builds the data-service
 * and metadata-service proxies on first use, caches the organization record and the entity
 * metadata, and offers create, retrieve, query, send and queue-routing operations. Many operations
 * go through CallCRMExecuteMethod, CallCRMMethod or CallCRMDelete, while some call the CRMService
 * property directly, and most log entry, exit and errors through the Enterprise Library Logger.
 * The retry loops share _errorRetryCount with ErrorIsRecoverable, which classifies SOAP and web
 * failures by their message text, sleeps, clears the cached data-service proxy and allows up to
 * six retries. Text values can be cut to the attribute lengths found in the cached metadata before
 * they are written.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Crm.CrmService;
using Crm.MetaDataService;

namespace Crm.Helper
{
    /// <summary>
    /// One instance holds one set of credentials and keeps both proxies, the organization record
    /// and the metadata between calls, so reusing an instance reuses these caches. The retry
    /// counter is a single field shared by every call made on the instance.
    /// </summary>
    public class CRMHelper
    {
        #region Member Variables
        /// <summary>
        /// Connection settings copied from the constructor. Every proxy rebuild reads them again,
        /// so a rebuilt proxy always uses the same organization, user and URLs.
        /// </summary>
        private string _crmOrganization = string.Empty;
        private string _crmUsername = string.Empty;
        private string _crmPassword = string.Empty;
        private string _crmDomain = string.Empty;
        private string _serviceUrl = string.Empty;
        private string _metaServiceUrl = string.Empty;

        /// <summary>
        /// Created on the first read of CRMService, and set back to null by the retry handlers so
        /// that the next read builds a fresh proxy.
        /// </summary>
        private CrmService.CrmService _crmService;
        /// <summary>
        /// The retry handlers clear only _crmService, so once this metadata proxy is built it stays
        /// in place for the life of the instance.
        /// </summary>
        private MetadataService _crmMetaDataService;
        /// <summary>
        /// Cached result of the Organization property, loaded on its first read.
        /// </summary>
        private organization _organization;
        /// <summary>
        /// Keyed first by entity logical name, then by attribute logical name. It is filled by
        /// BuildEntityMetadata on the first read of MetaData.
        /// </summary>
        private Dictionary<string, Dictionary<string, AttributeMetadata>> _metaData;
        /// <summary>
        /// Each retry loop resets this to zero before its first attempt, and ErrorIsRecoverable
        /// adds one for each failure. The CRMService getter does not reset it, so retries made
        /// while rebuilding the proxy count toward the loop that caused the rebuild.
        /// </summary>
        private int _errorRetryCount;
        #endregion

        #region Constructor
        /// <summary>
        /// Only stores the settings. No service is contacted until a property or method first needs
        /// a proxy.
        /// </summary>
        public CRMHelper(string Organization, string Username, string Password, string Domain, string ServiceUrl, string MetaServiceUrl)
        {
            _crmOrganization = Organization;
            _crmUsername = Username;
            _crmPassword = Password;
            _crmDomain = Domain;
            _serviceUrl = ServiceUrl;
            _metaServiceUrl = MetaServiceUrl;
        } 
        #endregion

        #region MetaData
        /// <summary>
        /// The whole entity list with its attributes is fetched in one request on first use and
        /// then kept for the life of the instance.
        /// </summary>
        private Dictionary<string, Dictionary<string, AttributeMetadata>> MetaData
        {
            get
            {

                // The empty dictionary has to be assigned before BuildEntityMetadata runs, because
                // that method adds straight into _metaData instead of returning a result. If
                // loading fails, the builder resets the field to null and rethrows, so this getter
                // throws and the next read starts the load again.
                if (_metaData == null)
                {
                    // Create the entity dictionary
                    _metaData = new Dictionary<string, Dictionary<string, AttributeMetadata>>();
                    // Build entity metadata
                    BuildEntityMetadata();
                }
                return _metaData;
            }
            set
            {
                _metaData = value;
            }
        }

        /// <summary>
        /// Fills _metaData from one RetrieveAllEntities call on the metadata service. The call goes
        /// to CRMMetaDataService.Execute directly, so unlike the data-service wrappers it is not
        /// repeated on transient errors.
        /// </summary>
        private void BuildEntityMetadata()
        {
            string methodName = this.GetType().ToString() + " BuildEntityMetadata: ";
            Logger.Write(methodName + "Enter", "Trace", 3);

            try
            {
                // Build the request.
                RetrieveAllEntitiesRequest request = new RetrieveAllEntitiesRequest()
                {
                    MetadataItems = MetadataItems.IncludeAttributes,
                    // Retrieve published changes.
                    RetrieveAsIfPublished = false,
                };

                // Execute the request
                RetrieveAllEntitiesResponse response = (RetrieveAllEntitiesResponse)CRMMetaDataService.Execute(request);


                // Each response item is cast to EntityMetadata. An item of any other type throws
                // InvalidCastException, which sends control to the catch below.
                CrmMetadata[] crmMetadata = response.CrmMetadata;
                EntityMetadata[] metaData = new EntityMetadata[crmMetadata.Length];

                for (int i = 0; i < crmMetadata.Length; i++)
                {
                    // Add each entity to the array
                    metaData[i] = (EntityMetadata)crmMetadata[i];

                    // Create a new entity attributs dictionary
                    Dictionary<string, AttributeMetadata> attributes = new Dictionary<string, AttributeMetadata>();

                    // attributes.Add throws ArgumentException if an entity reports the same
                    // attribute logical name twice, and _metaData.Add does the same for a repeated
                    // entity name. Either case clears the cache through the catch.
                    foreach (AttributeMetadata attribute in metaData[i].Attributes)
                    {
                        attributes.Add(attribute.LogicalName, attribute);
                    }

                    // Add every entity and its attriubtes to the dictionary
                    _metaData.Add(metaData[i].LogicalName, attributes);
                }
            }
            catch (Exception exp)
            {
                Logger.Write(methodName + "Error: " + exp.ToString(), "Error", 5, 999, System.Diagnostics.TraceEventType.Error);
                // The partly filled dictionary is dropped so that the next access loads the
                // metadata again. The exception is rethrown after it is logged.
                _metaData = null;
                throw;
            }
            finally
            {
                Logger.Write(methodName + "Exit", "Trace", 3);
            }

        }
        #endregion

        #region CRM Service
        /// <summary>
        /// Returns the cached data-service proxy. It builds a new one whenever the field is null,
        /// which happens on first use and after a retry handler has cleared it.
        /// </summary>
        public CrmService.CrmService CRMService
        {
            get
            {

                string methodName = this.GetType().ToString() + " CRMService: ";

                if (_crmService == null)
                {
                    // The build is repeated only while ErrorIsRecoverable returns true. That call
                    // sleeps before returning true, and it increments the shared counter without
                    // this getter resetting it first.
                    while (true)
                    {

                        // Create the service and url.
                        try
                        {
                            Logger.Write(methodName + "Creating CrmService", "Trace", 1);
                            // The URL goes to the proxy constructor here. The metadata getter also
                            // sets Url again after construction.
                            _crmService = new CrmService.CrmService(_serviceUrl);

                            Logger.Write(methodName + "Creating CrmAuthenticationToken ", "Trace", 1);

                            // Build credentials
                            CrmService.CrmAuthenticationToken crmAuthToken = new CrmService.CrmAuthenticationToken();
                            crmAuthToken.AuthenticationType = 0; // AD Authentication 
                            // The organization name is set on the token, and the token is attached
                            // to the proxy at the end. The user is given by the NetworkCredential
                            // built from the constructor's username, password and domain.
                            crmAuthToken.OrganizationName = this._crmOrganization;

                            Logger.Write(methodName + "Setting PreAuthenticate", "Trace", 1);
                            _crmService.PreAuthenticate = true;

                            Logger.Write(methodName + "Setting NetworkCredential", "Trace", 1);
                            _crmService.Credentials = new NetworkCredential(this._crmUsername, this._crmPassword, this._crmDomain);

                            Logger.Write(methodName + "Setting CrmAuthenticationTokenValue", "Trace", 1);
                            _crmService.CrmAuthenticationTokenValue = crmAuthToken;

                            Logger.Write(methodName + "CrmService Created", "Trace", 1);
                        }
                        catch (Exception exp)
                        {
                            // Build errors go through the same classifier as service calls. A
                            // recoverable result also sets CRMService to null, which has no
                            // lasting effect here because the next pass assigns _crmService again.
                            if (ErrorIsRecoverable(exp))
                            {
                                continue;
                            }
                            else
                            {
                                throw;
                            }
                        }
                        finally
                        {
                            // This finally runs on every pass, including passes that continue, so
                            // one read of the property can write the Exit trace more than once.
                            Logger.Write(methodName + "Exit", "Trace", 3);
                        }
                        // Reached only after a build that raised no exception.
                        break;
                    }
                }

                return _crmService;
            }
            set
            {
                // Assigning null makes the next read build a new proxy. The retry handlers use
                // this to drop a proxy after a connection or timeout failure.
                _crmService = value;
            }
        }
        /// <summary>
        /// Builds the metadata-service proxy once, with the same organization and credentials as
        /// CRMService. It has no setter, and no retry handler clears it.
        /// </summary>
        public MetadataService CRMMetaDataService
        {
            get
            {
                string methodName = this.GetType().ToString() + " CRMMetaDataService: ";

                if (_crmMetaDataService == null)
                {
                    // The counter is reset only when a build is needed, so a failing build gets
                    // its own count of attempts.
                    _errorRetryCount = 0;
                    while (true)
                    {
                        // Create the service and url.
                        try
                        {
                            Logger.Write(methodName + "Creating MetadataService", "Trace", 1);
                            _crmMetaDataService = new MetadataService(_metaServiceUrl);

                            Logger.Write(methodName + "Creating CrmAuthenticationToken ", "Trace", 1);

                            // Build credentials
                            MetaDataService.CrmAuthenticationToken crmAuthToken = new MetaDataService.CrmAuthenticationToken();
                            crmAuthToken.AuthenticationType = 0; // AD Authentication 
                            crmAuthToken.OrganizationName = this._crmOrganization;

                            Logger.Write(methodName + "Setting PreAuthenticate", "Trace", 1);
                            _crmMetaDataService.PreAuthenticate = true;

                            Logger.Write(methodName + "Setting NetworkCredential", "Trace", 1);
                            _crmMetaDataService.Credentials = new NetworkCredential(this._crmUsername, this._crmPassword, this._crmDomain);
                            
                            Logger.Write(methodName + "Setting URL", "Trace", 1);
                            _crmMetaDataService.Url = _metaServiceUrl;

                            Logger.Write(methodName + "Setting CrmAuthenticationTokenValue", "Trace", 1);
                            _crmMetaDataService.CrmAuthenticationTokenValue = crmAuthToken;

                            Logger.Write(methodName + "MetadataService Created", "Trace", 1);
                        }
                        catch (Exception exp)
                        {
                            // A recoverable failure sleeps inside ErrorIsRecoverable and then
                            // rebuilds from the start. The seventh counted failure, or any error
                            // that is not recoverable, propagates to the caller.
                            if (ErrorIsRecoverable(exp))
                            {
                                continue;
                            }
                            else
                            {
                                throw;
                            }
                        }

                        break;
                    }
                }

                return _crmMetaDataService;
            }
        }
        /// <summary>
        /// Gets the organization record of the signed-in user and caches it. WhoAmI gives the
        /// organization id, which is then read with all columns and cast to organization.
        /// </summary>
        public organization Organization
        {
            get
            {
                if (_organization == null)
                {
                    // Build the request.
                    WhoAmIRequest request = new WhoAmIRequest();

                    // Execute the request
                    WhoAmIResponse response = (WhoAmIResponse)CallCRMExecuteMethod(request);

                    // Retrieve the organization being used.
                    _organization = (organization)GetSingleData(CrmService.EntityName.organization.ToString(), response.OrganizationId.ToString());
                }
                return _organization;
            }
        } 
        #endregion

        #region Public Methods

        /// <summary>
        /// Looks up one attribute's metadata in the cached dictionary. The entity name must match a
        /// key exactly, because the dictionary uses the default case-sensitive comparer. An unknown
        /// entity raises KeyNotFoundException, which is logged and rethrown.
        /// </summary>
        public AttributeMetadata GetAttribute(string EntityName, string Name)
        {
            string methodName = this.GetType().ToString() + " GetAttribute: ";
            Logger.Write(methodName + "Enter", "Trace", 3);
            Logger.Write(methodName + "Parameter: Entity: " + EntityName, "Trace", 1);
            Logger.Write(methodName + "Parameter: Name: " + Name, "Trace", 1);

            try
            {
                // Retrieve the single entity's attributes.
                Dictionary<string, AttributeMetadata> entityAttributes = MetaData[EntityName];

                // The loop scans every attribute instead of indexing by key, because this
                // comparison lowercases both sides. For example, Name "Subject" finds the
                // attribute keyed "subject".
                foreach (string key in entityAttributes.Keys)
                {
                    // Retrieve the single attribute. Match by logicalname
                    if (entityAttributes[key].LogicalName.ToLower() == Name.ToLower())
                    {
                        return entityAttributes[key];
                    }
                }
                // Null means the entity is known but has no attribute with that name.
                // FormatEntityAttributeValue reads AttributeType from the result straight away.
                return null;

            }
            catch (System.Web.Services.Protocols.SoapException SOAPExp)
            {
                // The SOAP detail node holds the server's message, so its text is logged when it
                // is present. Otherwise the whole exception text is logged. Most public methods
                // below repeat this pattern.
                if (SOAPExp.Detail != null)
                {
                    Logger.Write(methodName + "Error: " + SOAPExp.Detail.InnerText, "Error", 5, 999, System.Diagnostics.TraceEventType.Error);
                }
                else
                {
                    Logger.Write(methodName + "Error: " + SOAPExp.ToString(), "Error", 5, 999, System.Diagnostics.TraceEventType.Error);
                }
                throw;
            }
            catch (Exception exp)
            {
                Logger.Write(methodName + "Error: " + exp.ToString(), "Error", 5, 999, System.Diagnostics.TraceEventType.Error);
                throw;
            }
            finally
            {
                Logger.Write(methodName + "Exit", "Trace", 3);
            }
        }

        /// <summary>
        /// Sends CRM an email. It will be logged in CRM for you.
        /// </summary>
        /// <param name="Subject">Email subject</param>
        /// <param name="Body">Email body.</param>
        /// <param name="SendToType">CRM entity type of recipient (e.g. contact, ...)</param>
        /// <param name="SendToId">Record guid of recipient.</param>
        /// <param name="SendFromType">CRM entity type of sender.</param>
        /// <param name="SendFromID">Record guid of sender.</param>
        /// <param name="IsAutoReply">If this email is an autoresponse or not</param>
        public void SendCRMMail(string Subject, string Body, string SendToType, string SendToId, string SendFromType, string SendFromID, bool IsAutoReply)
        {
            // Passes empty regarding values, which CreateEmail treats as having no regarding
            // record.
            SendCRMMail(Subject, Body, SendToType, SendToId, SendFromType, SendFromID, string.Empty, string.Empty, IsAutoReply);
        }

        /// <summary>
        /// Sends CRM an email. It will be logged in CRM for you.
        /// </summary>
        /// <param name="Subject">Email subject</param>
        /// <param name="Body">Email body.</param>
        /// <param name="SendToType">CRM entity type of recipient (e.g. contact, ...)</param>
        /// <param name="SendToId">Record guid of recipient.</param>
        /// <param name="SendFromType">CRM entity type of sender.</param>
        /// <param name="SendFromID">Record guid of sender.</param>
        /// <param name="RegardingType">CRM Entity Type this is regarding.</param>
        /// <param name="RegardingId">Record guid of regarding record.</param>
        /// <param name="IsAutoReply">If this email is an autoresponse or not</param>
        public void SendCRMMail(string Subject, string Body, string SendToType, string SendToId, string SendFromType, string SendFromID, string RegardingType, string RegardingId, bool IsAutoReply)
        {
            string methodName = this.GetType().ToString() + " SendCRMMail: ";
            Logger.Write(methodName + "Enter", "Trace", 3);
            Logger.Write(methodName + "Parameter: Subject:      " + Subject, "Trace", 1);
            Logger.Write(methodName + "Parameter: SendToType:   " + SendToType, "Trace", 1);
            Logger.Write(methodName + "Parameter: SendToId:     " + SendToId, "Trace", 1);
            Logger.Write(methodName + "Parameter: SendFromType: " + SendFromType, "Trace", 1);
            Logger.Write(methodName + "Parameter: SendFromID:   " + SendFromID, "Trace", 1);
            Logger.Write(methodName + "Parameter: RegardingType:" + RegardingType, "Trace", 1);
            Logger.Write(methodName + "Parameter: RegardingId:  " + RegardingId, "Trace", 1);
            Logger.Write(methodName + "Parameter: IsAutoReply:  " + IsAutoReply.ToString(), "Trace", 1);
            try
            {
                
                // The email record is created first, and its id is then used to send it. If
                // sending fails, the created record is not removed here. The exception is logged
                // and rethrown.
                Guid emailId = CreateEmail(Subject, Body, SendToType, SendToId, SendFromType, SendFromID, RegardingType, RegardingId, IsAutoReply);

                SendEmail(Subject, emailId);
            }
            catch (System.Web.Services.Protocols.SoapException SOAPExp)
            {
                if (SOAPExp.Detail != null)
                {
                    Logger.Write(methodName + "Error: " + SOAPExp.Detail.InnerText, "Error", 5, 999, System.Diagnostics.TraceEventType.Error);
                }
                else
                {
                    Logger.Write(methodName + "Error: " + SOAPExp.ToString(), "Error", 5, 999, System.Diagnostics.TraceEventType.Error);
                }
                throw;
            }
            catch (Exception exp)
            {
                Logger.Write(methodName + "Error: " + exp.ToString(), "Error", 5, 999, System.Diagnostics.TraceEventType.Error);
                throw;
            }
            finally
            {
                Logger.Write(methodName + "Exit", "Trace", 3);
            }
        }
        
        /// <summary>
        /// Creates an email record in CRM.
        /// </summary>
        /// <param name="Subject">Email subject.</param>
        /// <param name="Body">Email body.</param>
        /// <param name="SendToType">CRM record type of recipient. (e.g. contact, ...)</param>
        /// <param name="SendToId">Record guid of recipient.</param>
        /// <param name="SendFromType">CRM record type of sender.</param>
        /// <param name="SendFromID">Record guid of sender.</param>
        /// <param name="RegardingType">CRM Entity TYpe this is regarding.</param>
        /// <param name="RegardingId">Record guid of the regarding record.</param>
        /// <param name="IsAutoReply">If this email is an auto-response to someone else.</param>
        private Guid CreateEmail(string Subject, string Body, string SendToType, string SendToId, string SendFromType, string SendFromID, string RegardingType, string RegardingId, bool IsAutoReply)
        {
            // Builds an email with one sender party and one recipient party from type and id
            // strings, plus the new_autocasereply flag. It saves the email through the Create path
            // of CallCRMMethod and returns the new record id. Each id string is parsed with new
            // Guid, so a malformed id throws FormatException and a null id throws
            // ArgumentNullException before anything is saved.
            string methodName = this.GetType().ToString() + " CreateEmail: ";
            Logger.Write(methodName + "Enter", "Trace", 3);
            try
            {

                // Build from object.
                activityparty from = new activityparty();

                from.partyid = new Lookup();
                from.partyid.type = SendFromType;
                from.partyid.Value = new Guid(SendFromID);

                // Build to object.
                activityparty to = new activityparty();

                to.partyid = new Lookup();
                to.partyid.type = SendToType;
                to.partyid.Value = new Guid(SendToId);

                // Create AutoResponse Attribute
                CrmService.CrmBoolean AutoReplyFlag = new CrmService.CrmBoolean();
                AutoReplyFlag.Value = IsAutoReply;
                AutoReplyFlag.name = "new_autocasereply";

                // Create email.
                email email = new email();

                //Set the subject.
                email.subject = Subject;

                //Set the body
                email.description = Body;
                email.new_autocasereply = AutoReplyFlag;

                // Set the From
                email.from = new activityparty[] { from };

                // Set the To
                email.to = new activityparty[] { to };

                // Set the regarding item
                if (!string.IsNullOrEmpty(RegardingId) && !string.IsNullOrEmpty(RegardingType))
                {
                    // A regarding link is added only when both the id and the type are non-empty.
                    // Supplying only one of them leaves the email unlinked instead of failing.
                    email.regardingobjectid = new Lookup();
                    email.regardingobjectid.type = RegardingType;
                    email.regardingobjectid.Value = new Guid(RegardingId);
                }

                // Create the email.
                return CallCRMMethod(email, TypeOfCRMRequest.Create);
            }
            catch (Exception)
            {

                // Rethrown without logging. SendCRMMail, the only caller in this class, logs the
                // error, and the finally still writes the Exit trace.
                throw;
            }
            finally
            {
                Logger.Write(methodName + "Exit", "Trace", 3);
            }
        }


        /// <summary>
        /// Sends the email.
        /// </summary>
        /// <param name="Subject">The subject.</param>
        /// <param name="emailId">The email id.</param>
        private void SendEmail(string Subject, Guid emailId)
        {
            // Sends an email record that already exists. A tracking token is fetched for the
            // subject and put on the SendEmailRequest, so the two execute calls must run in this
            // order. Both calls go through the retrying execute wrapper.
            string methodName = this.GetType().ToString() + " SendEmail: ";
            Logger.Write(methodName + "Enter", "Trace", 3);
            try
            {
                // This is required due to CRMs Mail Handler however it is it not used...
                GetTrackingTokenEmailRequest getTrackingContentRequest = new GetTrackingTokenEmailRequest();

                getTrackingContentRequest.Subject = Subject;
                GetTrackingTokenEmailResponse getTrackingContentResp = (GetTrackingTokenEmailResponse)CallCRMExecuteMethod(getTrackingContentRequest);

                // Create the email to be sent.
                SendEmailRequest sendEmail = new SendEmailRequest();
                sendEmail.EmailId = emailId;
                sendEmail.IssueSend = true;

                // Add the Tracking Token information to the email.
                sendEmail.TrackingToken = getTrackingContentResp.TrackingToken;

                CallCRMExecuteMethod(sendEmail);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                Logger.Write(methodName + "Exit", "Trace", 3);
            }
        }

        /// <summary>
        /// Retrieves the dynamic entity matching the entity Name and Guid.
        /// </summary>
        /// <param name="EntityName">Entity Type</param>
        /// <param name="EntityId">Record guid</param>
        /// <returns>CRM Dynamic Entity</returns>
        public DynamicEntity GetDynamicEntity(string EntityName, string EntityId)
        {
            // Retrieves one record with all columns as a DynamicEntity, so callers read its
            // properties by name instead of through a typed class. The id string must parse as a
            // Guid, and the request goes through the retrying execute wrapper.
            string methodName = this.GetType().ToString() + " GetDynamicEntity: ";
            Logger.Write(methodName + "Enter", "Trace", 3);
            Logger.Write(methodName + "Parameter: EntityName: " + EntityName, "Trace", 1);
            Logger.Write(methodName + "Parameter: EntityId  : " + EntityId, "Trace", 1);
            try
            {


                // Build request.
                TargetRetrieveDynamic target = new TargetRetrieveDynamic()
                {
                    EntityName = EntityName,
                    EntityId = new Guid(EntityId)
                };

                // Retrieve.
                RetrieveRequest retrieve = new RetrieveRequest()
                {
                    Target = target,
                    ColumnSet = new AllColumns(),
                    ReturnDynamicEntities = true
                };

                // Build response.
                RetrieveResponse retrieved = (RetrieveResponse)CallCRMExecuteMethod(retrieve);

                // Return data.
                if (retrieved.BusinessEntity != null)
                {
                    return (DynamicEntity)retrieved.BusinessEntity;
                }
                else
                {
                    // An empty response gives null, not an exception.
                    return null;
                }
            }
            catch (System.Web.Services.Protocols.SoapException SOAPExp)
            {
                if (SOAPExp.Detail != null)
                {
                    Logger.Write(methodName + "Error: " + SOAPExp.Detail.InnerText, "Error", 5, 999, System.Diagnostics.TraceEventType.Error);
                }
                else
                {
                    Logger.Write(methodName + "Error: " + SOAPExp.ToString(), "Error", 5, 999, System.Diagnostics.TraceEventType.Error);
                }
                throw;

            }
            catch (Exception exp)
            {
                Logger.Write(methodName + "Error: " + exp.ToString(), "Error", 5, 999, System.Diagnostics.TraceEventType.Error);
                throw;
            }
            finally
            {
                Logger.Write(methodName + "Exit", "Trace", 3);
            }
        }

        /// <summary>
        /// Retrieves a single data record from CRM based of the Entity Name and Id.
        /// For better performance create your own CrmService.Retrieve calls!
        /// </summary>
        /// <param name="EntityName">Entity Type (e.g. contact, ...)</param>
        /// <param name="EntityId">Record guid.</param>
        /// <returns>Typed entity from CRM.</returns>
        public BusinessEntity GetSingleData(string EntityName, string EntityId)
        {
            // An empty column array makes the full overload ask for all columns.
            return GetSingleData(EntityName, EntityId, new string[]{});
        }

        /// <summary>
        /// Retrieves a single data record from CRM based of the Entity Name and Id.
        /// For better performance create your own CrmService.Retrieve calls!
        /// </summary>
        /// <param name="EntityName">Entity Type (e.g. contact, ...)</param>
        /// <param name="EntityId">Record guid.</param>
        /// <param name="Columns">Columns to include in the result.</param>
        /// <returns>Typed entity from CRM.</returns>
        public BusinessEntity GetSingleData(string EntityName, string EntityId, string[] Columns)
        {
            // Reads one typed record. This method calls CRMService.Retrieve directly, so transient
            // failures are not retried; they are logged and rethrown at once.
            string methodName = this.GetType().ToString() + " GetSingleData: ";
            Logger.Write(methodName + "Enter", "Trace", 3);
            Logger.Write(methodName + "Parameter: EntityName: " + EntityName, "Trace", 1);
            // EntityId.ToString() runs before the try block, so a null id throws
            // NullReferenceException here and is not written to the error log below.
            Logger.Write(methodName + "Parameter: EntityId  : " + EntityId.ToString(), "Trace", 1);
            try
            {
                // Null and empty Columns both select AllColumns. Otherwise only the named
                // attributes are requested; for example, a two-name array asks for just those two
                // attributes.
                if (Columns != null && Columns.Length > 0)
                {
                    ColumnSet columnSet = new ColumnSet();
                    columnSet.Attributes = Columns;

                    return CRMService.Retrieve(EntityName, new Guid(EntityId), columnSet);

                }
                else
                {
                    return CRMService.Retrieve(EntityName, new Guid(EntityId), new AllColumns());
                }
            }
            catch (System.Web.Services.Protocols.SoapException SOAPExp)
            {
                if (SOAPExp.Detail != null)
                {
                    Logger.Write(methodName + "Error: " + SOAPExp.Detail.InnerText, "Error", 5, 999, System.Diagnostics.TraceEventType.Error);
                }
                else
                {
                    Logger.Write(methodName + "Error: " + SOAPExp.ToString(), "Error", 5, 999, System.Diagnostics.TraceEventType.Error);
                }
                throw;
            }
            catch (Exception exp)
            {
                Logger.Write(methodName + "Error: " + exp.ToString(), "Error", 5, 999, System.Diagnostics.TraceEventType.Error);
                throw;
            }
            finally
            {
                Logger.Write(methodName + "Exit", "Trace", 3);
            }
        }

        /// <summary>
        /// Searches CRM for entities based on attribute values.
        /// </summary>
        /// <param name="EntityName"></param>
        /// <param name="attributes">Attributes to search by (eg. emailaddress1, name)</param>
        /// <param name="values">attribute values - Correspond to the attributes by array order.
        /// There must always be an equal number of attribute values as there are attributes. </param>
        /// <returns></returns>
        public BusinessEntity[] GetEntitiesByAttributes(string EntityName, string[] attributes, string[] values)
        {
            // Runs a QueryByAttribute with all columns, pairing attributes[i] with values[i]. The
            // query goes to RetrieveMultiple directly, so there is no retry. An empty result comes
            // back as null, not as an empty array, so callers need a null check.
            string methodName = this.GetType().ToString() + " GetEntitiesByAttributes: ";
            Logger.Write(methodName + "Enter", "Trace", 3);
            try
            {
                // Create query
                QueryByAttribute query = new QueryByAttribute();
                query.ColumnSet = new AllColumns();
                query.EntityName = EntityName;
                query.Attributes = attributes;
                query.Values = values;

                // Retrieve items.
                BusinessEntityCollection retrieved = this.CRMService.RetrieveMultiple(query);

                // Return the retrieved items.
                if (retrieved.BusinessEntities != null && retrieved.BusinessEntities.Length > 0)
                {
                    return retrieved.BusinessEntities;
                }
                else
                {
                    return null;
                }
            }
            catch (System.Web.Services.Protocols.SoapException SOAPExp)
            {
                if (SOAPExp.Detail != null)
                {
                    // When a detail node is present, this branch still logs the full exception
                    // text, under a Soap Error prefix, instead of the detail text alone.
                    Logger.Write(methodName + "Soap Error: " + SOAPExp.ToString(), "Error", 5, 999, System.Diagnostics.TraceEventType.Error);
                }
                else
                {
                    Logger.Write(methodName + "Error: " + SOAPExp.ToString(), "Error", 5, 999, System.Diagnostics.TraceEventType.Error);
                }
                throw;
            }
            catch (Exception exception)
            {
                Logger.Write(methodName + "Error: " + exception.ToString(), "Error", 5, 999, System.Diagnostics.TraceEventType.Error);
                throw;
            }
            finally
            {
                Logger.Write(methodName + "Exit", "Trace", 3);
            }
        }

        /// <summary>
        /// Retrieves the contact who's Email Address 1 is registered as the passed in value.
        /// </summary>
        /// <param name="EmailAddress">String eg. "myemail@mydomain.org".</param>
        /// <returns>contact</returns>
        public contact GetContactFromEmailAddress(string EmailAddress)
        {
            // Finds contacts whose emailaddress1, emailaddress2 or emailaddress3 equals the given
            // address. The three conditions are joined with OR, so a match in any one field is
            // enough. The query goes to RetrieveMultiple directly, without the retry loop.
            string methodName = this.GetType().ToString() + " GetContactFromEmailAddress: ";
            Logger.Write(methodName + "Enter", "Trace", 3);
            try
            {
                QueryExpression contactQuery = new QueryExpression();
                contactQuery.EntityName = "contact";
                contactQuery.ColumnSet = new AllColumns();

                contactQuery.Criteria = new FilterExpression();
                contactQuery.Criteria.FilterOperator = LogicalOperator.Or;

                ConditionExpression emailCondition1 = new ConditionExpression();
                emailCondition1.AttributeName = "emailaddress1";
                emailCondition1.Operator = ConditionOperator.Equal;
                emailCondition1.Values = new object[] { EmailAddress };

                ConditionExpression emailCondition2 = new ConditionExpression();
                emailCondition2.AttributeName = "emailaddress2";
                emailCondition2.Operator = ConditionOperator.Equal;
                emailCondition2.Values = new object[] { EmailAddress };

                ConditionExpression emailCondition3 = new ConditionExpression();
                emailCondition3.AttributeName = "emailaddress3";
                emailCondition3.Operator = ConditionOperator.Equal;
                emailCondition3.Values = new object[] { EmailAddress };

                contactQuery.Criteria.Conditions = new ConditionExpression[] { emailCondition1, emailCondition2, emailCondition3 };

                BusinessEntityCollection contacts = CRMService.RetrieveMultiple(contactQuery);

                // Several matches are only logged at trace level. The first entity in the returned
                // order is used, and the query sets no sort order.
                if (contacts.BusinessEntities.Length > 1)
                {
                    Logger.Write(methodName + "Duplicates detected. More than one contact was found with the e-mail address: " + EmailAddress, "Trace", 3);

                }

                if (contacts.BusinessEntities.Length > 0)
                {
                    return (contact)contacts.BusinessEntities[0];
                }
                else
                {
                    return null;
                }
            }
            catch (Exception exp)
            {
                // SOAP faults get no separate detail logging here; they are logged with their full
                // exception text like any other error.
                Logger.Write(methodName + "Error: " + exp.ToString(), "Error", 5, 999, System.Diagnostics.TraceEventType.Error);
                throw;
            }
            finally
            {
                Logger.Write(methodName + "Exit", "Trace", 3);
            }
        }

        /// <summary>
        /// Creates a CRM task based of the parameters passed in.
        /// </summary>
        /// <param name="Subject">Task subject</param>
        /// <param name="RegardingId">Entity Guid that this task is regarding</param>
        /// <param name="RegardingType">Entity Type that this task is regarding.</param>
        /// <param name="DueInDays">How many days to set the due date for from now. Example: This will be Due 2 Days from now</param>
        public Guid CreateTask(string Subject, string RegardingId, string RegardingType, string RegardingName, int DueInDays)
        {
            // Creates a task linked to a regarding record and due a number of days from now. It is
            // saved through the Create path of CallCRMMethod, which returns the new id. The
            // subject is cut to the metadata length of the task subject, so the first call also
            // loads the metadata cache.
            string methodName = this.GetType().ToString() + " CreateTask: ";
            Logger.Write(methodName + "Enter", "Trace", 3);
            try
            {

                // Create Task
                task newTask = new task();
                newTask.subject = FormatEntityAttributeValue(EntityName.task.ToString(), "subject", Subject);

                // Setup Lookup to Parent Case
                Lookup regardingLookup = new Lookup();
                regardingLookup.Value = new Guid(RegardingId);
                // RegardingName sets only the lookup's name. RegardingId, which must parse as a
                // Guid, and RegardingType are the values that point at the record.
                regardingLookup.name = RegardingName;
                regardingLookup.type = RegardingType;

                // Attach Lookup to Task
                newTask.regardingobjectid = regardingLookup;

                // Set Due in Days.
                CrmDateTime scheduledTaskEnd = new CrmDateTime();
                // The due date is local time plus DueInDays, written in the sortable "s" pattern
                // with no time zone offset. A negative DueInDays gives a date in the past, and
                // zero gives the current moment.
                scheduledTaskEnd.Value = DateTime.Now.AddDays(DueInDays).ToString("s");
                newTask.scheduledend = scheduledTaskEnd;

                // Create task.
                return CallCRMMethod(newTask, TypeOfCRMRequest.Create);

            }
            catch (System.Web.Services.Protocols.SoapException SOAPExp)
            {
                if (SOAPExp.Detail != null)
                {
                    Logger.Write(methodName + "Soap Error: " + SOAPExp.ToString(), "Error", 5, 999, System.Diagnostics.TraceEventType.Error);
                }
                else
                {
                    Logger.Write(methodName + "Error: " + SOAPExp.ToString(), "Error", 5, 999, System.Diagnostics.TraceEventType.Error);
                }
                throw;
            }
            catch (Exception exception)
            {
                Logger.Write(methodName + "Error: " + exception.ToString(), "Error", 5, 999, System.Diagnostics.TraceEventType.Error);
                throw;
            }
            finally
            {
                Logger.Write(methodName + "Exit", "Trace", 3);
            }
        }

        /// <summary>
        /// Creates an attachment record on an existing email activity. The content is stored as
        /// Base64 text, together with the file name, MIME type and attachment number. Failures are
        /// logged at Warning level instead of Error and then rethrown.
        /// </summary>
        public Guid CreateAttachment(string emailId, byte[] attachmentContent, string attachmentName, string attachmentContentType, int attachmentNumber)
        {
            string methodName = this.GetType().ToString() + " CreateCRMAttachment: ";
            Logger.Write(methodName + "Enter", "Trace", 3);
            try
            {
                activitymimeattachment attachment = new activitymimeattachment();

                // Add attachment to activity
                attachment.activityid = new CrmService.Lookup();
                // emailId must parse as a Guid. The activity type is always email, whatever record
                // the id belongs to.
                attachment.activityid.Value = new Guid(emailId);
                attachment.activityid.type = CrmService.EntityName.email.ToString();

                // Change subject to not have HTML in it
                attachment.filename = FormatEntityAttributeValue(CrmService.EntityName.activitymimeattachment.ToString(), "filename", attachmentName);

                // Attachment #
                attachment.attachmentnumber = new CrmService.CrmNumber();
                // The attachment number is stored exactly as passed in; this code does not check
                // that it is unique.
                attachment.attachmentnumber.Value = attachmentNumber;

                // Attachment content - Convert from byte[] to string...
                // The body is stored as Base64 text, so a 3-byte file becomes 4 characters. A null
                // content array throws ArgumentNullException here.
                attachment.body = Convert.ToBase64String(attachmentContent);

                // Content Type
                attachment.mimetype = attachmentContentType;

                return CallCRMMethod(attachment, TypeOfCRMRequest.Create);
            }
            catch (System.Web.Services.Protocols.SoapException SOAPExp)
            {
                if (SOAPExp.Detail != null)
                {
                    Logger.Write(methodName + "Warning: Add Attachment error: " + SOAPExp.Detail.InnerXml, "Warning", 4, 999, System.Diagnostics.TraceEventType.Warning);
                }
                else
                {
                    Logger.Write(methodName + "Warning: Add Attachment error: " + SOAPExp.ToString(), "Warning", 4, 999, System.Diagnostics.TraceEventType.Warning);
                }
                throw;
            }
            catch (Exception exp)
            {
                Logger.Write(methodName + "Warning: Add Attachment error: " + exp.ToString(), "Warning", 4, 999, System.Diagnostics.TraceEventType.Warning);
                throw;
            }
            finally
            {
                Logger.Write(methodName + "Exit", "Trace", 3);
            }
        }

        /// <summary>
        /// Creates a CRM Email from the parameters passed in.
        /// </summary>
        /// <param name="subject"></param>
        /// <param name="bodyTypeIsText"></param>
        public Guid CreateEmail(string subject, string body, string fromName, string fromEmailAddress, Dictionary<string,string> toEntities, bool bodyTypeIsText, string headers, string ownerType, string ownerId)
        {
            // Builds and saves an email whose sender is stored as an address string, not as a
            // linked record. Every dictionary entry becomes a recipient party, and the record gets
            // an owner and the current time as actualend. The new id comes back from the Create
            // path of CallCRMMethod. Several values are cut to their metadata lengths, so the
            // first call also loads the metadata cache.
            string methodName = this.GetType().ToString() + " CreateCRMEmail: ";
            Logger.Write(methodName + "Enter", "Trace", 3);
            try
            {
                // Create a from entity.
                Logger.Write(methodName + "Creating 'from' entity", "Trace", 1);
                activityparty fromEntity = new activityparty();
                // The sender name loses its punctuation and is followed by the address in angle
                // brackets. For example, the name "Smith, J." gives "Smith J<" followed by the
                // address and ">". The combined text is then cut to the length of addressused.
                fromEntity.addressused = FormatEntityAttributeValue(EntityName.activityparty.ToString(), "addressused", StripPunctuation(fromName) + "<" + fromEmailAddress + ">");

                // Create email object
                Logger.Write(methodName + "Creating email object", "Trace", 1);
                email email = new email();
                Logger.Write(methodName + "Setting from", "Trace", 1);
                email.from = new activityparty[] { fromEntity };
                Logger.Write(methodName + "Setting actualend value", "Trace", 1);
                email.actualend = new CrmDateTime();
                // actualend is the local current time in the sortable "s" pattern, with no time
                // zone offset.
                email.actualend.Value = DateTime.Now.ToString("s");

                // Create recipients
                Logger.Write(methodName + "Setting to", "Trace", 1);
                List<activityparty> toList = new List<activityparty>();
                // Each key is a recipient record id and each value its entity type, for example a
                // contact id mapped to "contact". A key that is not a Guid string throws
                // FormatException. An empty dictionary gives an empty recipient array.
                foreach (string toEntity in toEntities.Keys)
                {
                    activityparty entity = new activityparty();
                    entity.partyid = new Lookup();
                    entity.partyid.Value = new Guid(toEntity);
                    entity.partyid.type = toEntities[toEntity];
                    entity.participationtypemask = new Picklist();
                    entity.participationtypemask.Value = 10;
                    toList.Add(entity);
                }
                email.to = toList.ToArray();

                // Set subject
                Logger.Write(methodName + "Setting subject", "Trace", 1);
                // A null or empty subject is replaced by a fixed placeholder, which skips the
                // length check. Any other subject is cut to the length of the email subject.
                if (string.IsNullOrEmpty(subject))
                {
                    email.subject = "(Untitled Message)";
                }
                else
                {
                    email.subject = FormatEntityAttributeValue(EntityName.email.ToString(), "subject", subject);
                }

                Logger.Write(methodName + "Setting headers", "Trace", 1);

                Logger.Write(methodName + "Setting description", "Trace", 1);
                // Format and set the body.
                if(!string.IsNullOrEmpty(body))
                {
                        // Need to escape non-textual characters
                    if(bodyTypeIsText)
                    {
                        // Plain text is escaped and newlines become <br /> before truncation, so
                        // the length limit is measured on the escaped text. For example, "a<b"
                        // becomes "a&lt;b", which is 6 characters.
                        body = body.Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace(Environment.NewLine, "<br />");
                    }
                    // HTML bodies are not escaped. Both plain text and HTML bodies are cut to the
                    // length of the description attribute.
                    email.description = FormatEntityAttributeValue(EntityName.email.ToString(), "description", body);
                }
                else
                {
                    // An empty or null body is stored as an empty string instead of being left
                    // unset.
                    email.description = string.Empty;
                }

                Logger.Write(methodName + "Setting directioncode", "Trace", 1);
                email.directioncode = new CrmService.CrmBoolean();
                email.directioncode.Value = false;

                Logger.Write(methodName + "Setting owner", "Trace", 1);
                email.ownerid = new Owner();
                email.ownerid.type = ownerType;
                // ownerId must parse as a Guid, and ownerType gives the owner's entity type.
                email.ownerid.Value = new Guid(ownerId);

                return CallCRMMethod(email, TypeOfCRMRequest.Create);
            }
            catch (Exception exp)
            {
                Logger.Write(methodName + "Error: " + exp.ToString(), "Error", 5, 999, System.Diagnostics.TraceEventType.Error);
                throw;
            }
            finally
            {
                Logger.Write(methodName + "Exit", "Trace", 3);
            }
        }

        /// <summary>
        /// Performs action and handles errors.
        /// </summary>
        /// <param name="methodObject">Request to be executed.</param>
        /// <returns>Response of the executed request.</returns>
        public Response CallCRMExecuteMethod(object methodObject)
        {
            // Executes a request on the data service and repeats it while ErrorIsRecoverable
            // allows. methodObject must be a Request. Any other type throws InvalidCastException,
            // which ErrorIsRecoverable treats as not recoverable, so it is rethrown at once.
            string methodName = this.GetType().ToString() + " CallCRMExecuteMethod: ";
            Logger.Write(methodName + "Enter", "Trace", 3);
            // Resetting the shared counter gives each call its own budget. Failures one to six are
            // retried after a sleep, and the seventh recoverable failure is rethrown.
            _errorRetryCount = 0;
            while (true)
            {
                try
                {
                    Logger.Write(methodName + "Attempting method execute", "Trace", 1);
                    // Each pass reads CRMService again. After a retry handler has cleared the
                    // proxy, a new one is built before the request is repeated.
                    return CRMService.Execute((Request)methodObject);
                }
                catch (Exception exp)
                {
                    if (ErrorIsRecoverable(exp))
                    {
                        continue;
                    }
                    throw;
                }
                finally
                {
                    // This finally runs on every pass, so one call can write several Exit traces.
                    Logger.Write(methodName + "Exit", "Trace", 3);
                }

            }
        }

        /// <summary>
        /// Deletes one record under the same retry rules. The break after the try ends the loop
        /// only when Delete returned without an exception.
        /// </summary>
        public void CallCRMDelete(string EntityName, Guid EntityId)
        {
            string methodName = this.GetType().ToString() + " CallCRMDelete: ";
            Logger.Write(methodName + "Enter", "Trace", 3);
            _errorRetryCount = 0;
            while (true)
            {
                try
                {
                    Logger.Write(methodName + "Attempting delete", "Trace", 1);
                    CRMService.Delete(EntityName, EntityId);
                }

                catch (Exception exp)
                {
                    if (ErrorIsRecoverable(exp))
                    {
                        continue;
                    }
                    throw;
                }
                finally
                {
                    Logger.Write(methodName + "Exit", "Trace", 3);
                }
                break;
            }
        }

        /// <summary>
        /// Performs action and handles errors.
        /// </summary>
        /// <param name="methodObject">Method to be invoked.</param>
        /// <param name="typeOfCRMRequest">Type of request being done.</param>
        /// <returns>Guid returnvalue of method being invoked (for delete will be returned guid.empty)</returns>
        public Guid CallCRMMethod(object methodObject, TypeOfCRMRequest typeOfCRMRequest)
        {
            // Sends an entity or a request to Update, Create or Execute under the same retry
            // rules. Create returns the new record id, and Execute returns an id only when the
            // response is a CreateResponse. Update, other Execute responses and any other enum
            // value fall through to a default Guid.
            string methodName = this.GetType().ToString() + " CallCRMMethod: ";
            Logger.Write(methodName + "Enter", "Trace", 3);
            _errorRetryCount = 0;
            while (true)
            {
                try
                {
                    Logger.Write(methodName + "Attempting method execute", "Trace", 1);

                    switch (typeOfCRMRequest)
                    {
                        case TypeOfCRMRequest.Update:
                            // methodObject must be a BusinessEntity for Update and Create, and a
                            // Request for Execute. A mismatch throws InvalidCastException, which
                            // is not retried.
                            CRMService.Update((BusinessEntity)methodObject);
                            break;
                        case TypeOfCRMRequest.Create:
                            return CRMService.Create((BusinessEntity)methodObject);
                        case TypeOfCRMRequest.Execute:
                            Response response = CRMService.Execute((Request)methodObject);

                            if (response is CreateResponse)
                            {
                                return ((CreateResponse)response).id;
                            }
                            break;
                        default:
                            break;
                    }
                    return new Guid();
                }
                catch (Exception exp)
                {
                    if (ErrorIsRecoverable(exp))
                    {
                        continue;
                    }
                    throw;
                }
                finally
                {
                    Logger.Write(methodName + "Exit", "Trace", 3);
                }
            }

        }
        /// <summary>
        /// Decides whether the caller's loop should try again. It increments the shared counter
        /// before classifying, so the count includes the current failure. SOAP faults and
        /// WebExceptions go to their own checks, and every other exception type returns false. A
        /// true result comes back only after the chosen check has cleared the data-service proxy
        /// and slept.
        /// </summary>
        private bool ErrorIsRecoverable(Exception ex)
        {
            string methodName = this.GetType().ToString() + " HandleServiceErrors: ";
            Logger.Write(methodName + "Enter", "Trace", 3);
            try
            {
                
                _errorRetryCount++;

                if (ex is System.Web.Services.Protocols.SoapException)
                {
                    return RetryCRMSoapException((System.Web.Services.Protocols.SoapException)ex);
                }
                else if (ex is WebException)
                {
                    return RetryCRMWebException((WebException)ex);
                }
                else
                {
                    Logger.Write(methodName + "Cannot recover from this error: " + ex.ToString(), "Trace", 3);
                    return false;
                }
            }
            catch (Exception exp)
            {
                // If classification itself throws, that new exception leaves the caller's catch
                // block in place of the original one.
                Logger.Write(methodName + "Error: " + exp.ToString(), "Error", 5, 999, System.Diagnostics.TraceEventType.Error);
                throw;
            }
            finally
            {
                Logger.Write(methodName + "Exit", "Trace", 3);
            }
        }

        /// <summary>
        /// Retries SOAP faults whose text mentions a generic SQL error, a timeout or a failed
        /// connection. The detail node's text is used when present, otherwise the whole exception
        /// text, and it is lowercased so the phrases match whatever case the server used.
        /// </summary>
        private bool RetryCRMSoapException(System.Web.Services.Protocols.SoapException cEx)
        {

            string methodName = this.GetType().ToString() + " RetryCRMSoapException: ";
            Logger.Write(methodName + "Enter", "Trace", 3);
            try
            {
                string soapExceptionDetail = string.Empty;

                if (cEx.Detail != null)
                {
                    soapExceptionDetail = cEx.Detail.InnerText;
                }
                else
                {
                    soapExceptionDetail = cEx.ToString();
                }

                soapExceptionDetail = soapExceptionDetail.ToLower();

                
                // Matching is by substring, so any message that contains one of these phrases
                // anywhere qualifies.
                if (soapExceptionDetail.Contains("generic sql error") || 
                    soapExceptionDetail.Contains("the operation has timed out") ||
                    soapExceptionDetail.Contains("unable to connect to the remote server") )
                {
                    // Six retries at 10 seconds each block the calling thread for up to 60 seconds
                    // before the error surfaces.
                    if (_errorRetryCount < 7)
                    {
                        // The counter was already incremented, so values one to six pass the check
                        // above, and the seventh failure returns false. Clearing CRMService before
                        // the 10-second sleep means the next attempt starts with a newly built
                        // proxy.
                        CRMService = null;
                        Logger.Write(methodName + "Warning: Method execute error: " + soapExceptionDetail + Environment.NewLine + "Waiting 10 seconds before retrying create: " + _errorRetryCount, "Warning", 4, 999, System.Diagnostics.TraceEventType.Warning);
                        System.Threading.Thread.Sleep(10000);
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    Logger.Write(methodName + "Warning: Cannot recover from this error: " + soapExceptionDetail, "Warning", 4, 999, System.Diagnostics.TraceEventType.Warning);
                    return false;
                }

            }
            catch (Exception exp)
            {
                Logger.Write(methodName + "Error: " + exp.ToString(), "Error", 5, 999, System.Diagnostics.TraceEventType.Error);
                throw;
            }
            finally
            {
                Logger.Write(methodName + "Exit", "Trace", 3);
            }
        }

        /// <summary>
        /// Uses the same scheme as the SOAP check, for WebException. The full exception text, which
        /// includes inner exceptions and the stack trace, is searched for four phrases, one of them
        /// an HTTP 401 response, so rejected credentials are retried too.
        /// </summary>
        private bool RetryCRMWebException(WebException wEx)
        {
            string methodName = this.GetType().ToString() + " RetryCRMWebException: ";
            Logger.Write(methodName + "Enter", "Trace", 3);
            try
            {
                string exceptionDetail = wEx.ToString();


                // The text is lowercased again for each comparison. The phrases are already lower
                // case, so the match ignores case.
                if (exceptionDetail.ToLower().Contains("unable to connect to the remote server") ||
                    exceptionDetail.ToLower().Contains("the operation has timed out") ||
                    exceptionDetail.ToLower().Contains("the underlying connection was closed") ||
                    exceptionDetail.ToLower().Contains("the request failed with http status 401: unauthorized."))
                {
                    // Six retries at 90 seconds each can hold the caller for up to 540 seconds,
                    // which is nine minutes.
                    if (_errorRetryCount < 7)
                    {
                        // A retry again clears the data-service proxy. The counter rule is the
                        // same, so the caller's loop rethrows the seventh counted failure.
                        CRMService = null;
                        Logger.Write(methodName + "Warning: Method execute error: " + exceptionDetail + Environment.NewLine + "Waiting 90 seconds before retrying create: " + _errorRetryCount, "Warning", 4, 999, System.Diagnostics.TraceEventType.Warning);
                        System.Threading.Thread.Sleep(90000);
                        return true; // 1.5 minutes
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    Logger.Write(methodName + "Warning: Cannot recover from this error: " + exceptionDetail, "Warning", 4, 999, System.Diagnostics.TraceEventType.Warning);
                    return false;
                }

            }
            catch (Exception exp)
            {
                Logger.Write(methodName + "Error: " + exp.ToString(), "Error", 5, 999, System.Diagnostics.TraceEventType.Error);
                throw;
            }
            finally
            {
                Logger.Write(methodName + "Exit", "Trace", 3);
            }
        }
        #endregion

        #region Routing

        /// <summary>
        /// Moves a case from a given source queue to a target queue with a RouteRequest sent
        /// through the Execute path of CallCRMMethod, which retries transient errors. Both queue
        /// ids arrive as strings and must parse as Guids. The Guid returned by CallCRMMethod is not
        /// used.
        /// </summary>
        public void RouteCase(Guid CaseToRoute, string SourceQueue, string TargetQueue)
        {
            string methodName = this.GetType().ToString() + " RouteCase: ";
            Logger.Write(methodName + "Enter", "Trace", 3);
            Logger.Write(methodName + "Parameter: SourceQueue: " + SourceQueue, "Trace", 1);
            Logger.Write(methodName + "Parameter: TargetQueue: " + TargetQueue, "Trace", 1);
            try
            {

                // Prepare Route Incident Request
                RouteRequest routedCaseRequest = new RouteRequest();
                TargetQueuedIncident targetQueuedIncident = new TargetQueuedIncident();
                targetQueuedIncident.EntityId = CaseToRoute;
                routedCaseRequest.Target = targetQueuedIncident;
                routedCaseRequest.EndpointId = new System.Guid(TargetQueue);
                routedCaseRequest.RouteType = RouteType.Route;
                routedCaseRequest.SourceQueueId = new System.Guid(SourceQueue);

                CallCRMMethod(routedCaseRequest, TypeOfCRMRequest.Execute);

            }
            catch (System.Web.Services.Protocols.SoapException SOAPExp)
            {
                if (SOAPExp.Detail != null)
                {
                    Logger.Write(methodName + "Error: " + SOAPExp.Detail.InnerText, "Error", 5, 999, System.Diagnostics.TraceEventType.Error);
                }
                else
                {
                    Logger.Write(methodName + "Error: " + SOAPExp.ToString(), "Error", 5, 999, System.Diagnostics.TraceEventType.Error);
                }
                throw;
            }
            catch (Exception exp)
            {
                Logger.Write(methodName + "Error: " + exp.ToString(), "Error", 5, 999, System.Diagnostics.TraceEventType.Error);
                throw;
            }
            finally
            {
                Logger.Write(methodName + "Exit", "Trace", 3);
            }
        }

        /// <summary>
        /// Works like RouteCase, but for an email object. The email's activityid must be set,
        /// because its Value becomes the id of the routed entity.
        /// </summary>
        public void RouteEMail(email EMail, string SourceQueue, string TargetQueue)
        {
            string methodName = this.GetType().ToString() + " RouteEMail: ";
            Logger.Write(methodName + "Enter", "Trace", 3);
            Logger.Write(methodName + "Parameter: SourceQueue: " + SourceQueue, "Trace", 1);
            Logger.Write(methodName + "Parameter: TargetQueue: " + TargetQueue, "Trace", 1);
            try
            {

                // Prepare Route Incident Request
                RouteRequest routedEmailRequest = new RouteRequest();
                TargetQueuedEmail targetQueuedEmail = new TargetQueuedEmail();
                // A null activityid throws NullReferenceException here, before any request is
                // sent; it is logged and rethrown below.
                targetQueuedEmail.EntityId = EMail.activityid.Value;
                routedEmailRequest.Target = targetQueuedEmail;
                routedEmailRequest.EndpointId = new System.Guid(TargetQueue);
                routedEmailRequest.RouteType = RouteType.Route;
                routedEmailRequest.SourceQueueId = new System.Guid(SourceQueue);

                CallCRMMethod(routedEmailRequest, TypeOfCRMRequest.Execute);

            }
            catch (System.Web.Services.Protocols.SoapException SOAPExp)
            {
                if (SOAPExp.Detail != null)
                {
                    Logger.Write(methodName + "Error: " + SOAPExp.Detail.InnerText, "Error", 5, 999, System.Diagnostics.TraceEventType.Error);
                }
                else
                {
                    Logger.Write(methodName + "Error: " + SOAPExp.ToString(), "Error", 5, 999, System.Diagnostics.TraceEventType.Error);
                }
                throw;
            }
            catch (Exception exp)
            {
                Logger.Write(methodName + "Error: " + exp.ToString(), "Error", 5, 999, System.Diagnostics.TraceEventType.Error);
                throw;
            }
            finally
            {
                Logger.Write(methodName + "Exit", "Trace", 3);
            }
        }

        /// <summary>
        /// Routes a task without the caller naming the source queue. It first queries queueitem
        /// records whose objectid equals the task id and takes the source queue from the first one
        /// found. This lookup query does not retry, while the route request itself does.
        /// </summary>
        public void RouteTaskToQueue(Guid TaskId, Guid TargetQueueId)
        {
            string methodName = this.GetType().ToString() + " RouteTaskToQueue: ";
            Logger.Write(methodName + "Enter", "Trace", 3);
            try
            {
                // Get current queue of queue item.

                // Create query
                QueryByAttribute queueQuery = new QueryByAttribute();
                queueQuery.ColumnSet = new AllColumns();
                queueQuery.EntityName = EntityName.queueitem.ToString();
                queueQuery.Attributes = new string[] { "objectid" };
                // The id goes into the query in its default string form, which has hyphens and no
                // braces.
                queueQuery.Values = new string[] { TaskId.ToString() };

                // Retrieve items.
                BusinessEntityCollection retrieved = this.CRMService.RetrieveMultiple(queueQuery);

                // Return the retrieved items.
                if (retrieved.BusinessEntities.Length == 0)
                {
                    // With no queue item there is no source queue to route from, so no request is
                    // sent. The exception thrown here is caught below, logged and rethrown.
                    throw new Exception("Could not retrieve current queue for email being routed from Exchange: " + TaskId);
                }
                // If several queue items match, the first one in the returned order is used.
                queueitem queueItem = (queueitem)retrieved.BusinessEntities.GetValue(0);

                // Prepare Route Incident Request
                TargetQueuedTask targetQueuedTask = new TargetQueuedTask();
                targetQueuedTask.EntityId = TaskId;

                RouteRequest routedTaskRequest = new RouteRequest();
                routedTaskRequest.Target = targetQueuedTask;
                routedTaskRequest.RouteType = RouteType.Route;
                // The item's queueid gives the current queue, which becomes the source;
                // TargetQueueId becomes the endpoint.
                routedTaskRequest.SourceQueueId = queueItem.queueid.Value;
                routedTaskRequest.EndpointId = TargetQueueId;

                CallCRMMethod(routedTaskRequest, TypeOfCRMRequest.Execute);

            }
            catch (System.Web.Services.Protocols.SoapException SOAPExp)
            {
                if (SOAPExp.Detail != null)
                {
                    Logger.Write(methodName + "Error: " + SOAPExp.Detail.InnerText, "Error", 5, 999, System.Diagnostics.TraceEventType.Error);
                }
                else
                {
                    Logger.Write(methodName + "Error: " + SOAPExp.ToString(), "Error", 5, 999, System.Diagnostics.TraceEventType.Error);
                }
                throw;
            }
            catch (Exception exp)
            {
                Logger.Write(methodName + "Error: " + exp.ToString(), "Error", 5, 999, System.Diagnostics.TraceEventType.Error);
                throw;
            }
            finally
            {
                Logger.Write(methodName + "Exit", "Trace", 3);
            }
        }

        /// <summary>
        /// Email version of RouteTaskToQueue. It uses the same queueitem lookup by objectid to find
        /// the current queue, and its request target is a TargetQueuedEmail.
        /// </summary>
        public void RouteEmailToQueue(Guid EmailId, Guid TargetQueueId)
        {
            string methodName = this.GetType().ToString() + " RouteEmailToQueue: ";
            Logger.Write(methodName + "Enter", "Trace", 3);
            try
            {
                // Get current queue of queue item.

                // Create query
                QueryByAttribute queueQuery = new QueryByAttribute();
                queueQuery.ColumnSet = new AllColumns();
                queueQuery.EntityName = EntityName.queueitem.ToString();
                queueQuery.Attributes = new string[] { "objectid" };
                queueQuery.Values = new string[] { EmailId.ToString() };

                // Retrieve items.
                BusinessEntityCollection retrieved = this.CRMService.RetrieveMultiple(queueQuery);

                // Return the retrieved items.
                if (retrieved.BusinessEntities.Length == 0)
                {
                    throw new Exception("Could not retrieve current queue for email being routed from Exchange: " + EmailId);
                }
                queueitem queueItem = (queueitem)retrieved.BusinessEntities.GetValue(0);

                // Prepare Route Incident Request
                TargetQueuedEmail targetQueuedEmail = new TargetQueuedEmail();
                targetQueuedEmail.EntityId = EmailId;

                RouteRequest routedEmailRequest = new RouteRequest();
                routedEmailRequest.Target = targetQueuedEmail;
                routedEmailRequest.RouteType = RouteType.Route;
                routedEmailRequest.SourceQueueId = queueItem.queueid.Value;
                routedEmailRequest.EndpointId = TargetQueueId;

                CallCRMMethod(routedEmailRequest, TypeOfCRMRequest.Execute);

            }
            catch (System.Web.Services.Protocols.SoapException SOAPExp)
            {
                if (SOAPExp.Detail != null)
                {
                    Logger.Write(methodName + "Error: " + SOAPExp.Detail.InnerText, "Error", 5, 999, System.Diagnostics.TraceEventType.Error);
                }
                else
                {
                    Logger.Write(methodName + "Error: " + SOAPExp.ToString(), "Error", 5, 999, System.Diagnostics.TraceEventType.Error);
                }
                throw;
            }
            catch (Exception exp)
            {
                Logger.Write(methodName + "Error: " + exp.ToString(), "Error", 5, 999, System.Diagnostics.TraceEventType.Error);
                throw;
            }
            finally
            {
                Logger.Write(methodName + "Exit", "Trace", 3);
            }
        }
        #endregion

        #region Helper Methods
        /// <summary>
        /// This method will take the proposed attribute value and
        /// determine the maximum length of the field in CRM
        /// and will return the value if the string length
        /// is not more than the maximum length of the CRM field. Otherwise
        /// the value will be truncated.
        /// </summary>
        /// <param name="EntityName">CRM Entity Name used to figure out maximum attribute length in CRM.</param>
        /// <param name="AttributeName">CRM Attribute Name used to figure out the maximum attribute value length.</param>
        /// <param name="value">Potential value to be used, validity will be determined.</param>
        /// <returns></returns>
        public string FormatEntityAttributeValue(string EntityName, string AttributeName, string value)
        {
            // A null value returns an empty string at once, without loading any metadata.
            if (value == null)
            {
                return string.Empty;
            }

            // The first call loads the whole metadata cache through GetAttribute, which can mean a
            // full metadata request. The attribute must exist, because its AttributeType is read
            // on the next line.
            AttributeMetadata entityAttribute = GetAttribute(EntityName, AttributeName);
            int MaxLength = 0;
            // Only Memo and String attributes set MaxLength; for any other type it stays 0. An
            // empty value then comes back unchanged, because 0 is not greater than 0.
            switch (entityAttribute.AttributeType.Value)
            {
                case AttributeType.Memo:
                    MaxLength = ((MemoAttributeMetadata)entityAttribute).MaxLength.Value;
                    break;
                case AttributeType.String:
                    MaxLength = ((StringAttributeMetadata)entityAttribute).MaxLength.Value;
                    break;
            }

            // With a MaxLength of 100, a 150-character value comes back as its first 98
            // characters. A value of exactly 100 characters is returned unchanged.
            if (value.Length > MaxLength)
            {
                // If string is longer than max lenght substring is to length.
                return value.Substring(0, MaxLength - 2);
            }
            else
            {
                // Else return original string.
                return value;
            }
        }

        /// <summary>
        /// Strips punctuation from initial from input.
        /// Values with punctuation including: &lt;, &gt;,  "
        /// will throw CRM exception. Use this method to 
        /// format the from name.
        /// </summary>
        /// <param name="stringToStrip"></param>
        /// <returns></returns>
        private static string StripPunctuation(string stringToStrip)
        {
            // Create character buffer set at to the max size of the input
            StringBuilder stb = new StringBuilder(stringToStrip.Length);

            // Loop through the string character by character
            foreach (char character in stringToStrip)
            {
                // If the character we are examining is punctuation
                if (!char.IsPunctuation(character))
                {
                    // It is NOT so append to the string buffer
                    stb.Append(character);
                }
            }

            // return the string free of punctuation
            return stb.ToString();
        } 
        #endregion
    }
}
