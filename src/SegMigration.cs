/*
 * Migrates one old segment, given by an ID input parameter, to the new segment model. For a
 * dynamic segment it validates the segment and translates its query; for any other type it fetches
 * the current member contact IDs. If a migrated segment with the same display name already exists,
 * its definition is updated in place. Otherwise a definition is created first and a segment is
 * then created that points to it. Helpers append failure messages to one string passed by ref, and
 * that string, or "Success", is returned as JSON together with the segment ID.
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System.Linq;
using System.ServiceModel;
using System.Text.Json;
using segmentMigrationplugin.Models;
using segmentMigrationplugin.Logic;

namespace segmentMigrationplugin
{
    /// <summary>
    /// Plugin entry point that migrates one old segment to the new model and reports the result and
    /// segment ID as JSON in zenlavo_Response.
    /// </summary>
    public class SegMigration : IPlugin
    {
        /// <summary>
        /// Option value of the old segment type that selects the dynamic path; any other value is
        /// handled as a static list of contacts.
        /// </summary>
        const int DynamicSegmentType = 192350000;

        /// <summary>
        /// Runs a custom message that evaluates the old segment and returns its contacts, joined
        /// into one comma-separated string of GUIDs, which is empty when nothing matches.
        /// </summary>
        public string GetContactList(ITracingService tracing,IOrganizationService service,OBMEntity obmEntity)
        {
            string fetchXML = @"<fetch returntotalrecordcount='true'>
                            <entity name='contact'>
                            <attribute name='fullname'/>
                            <attribute name='contactid'/>
                            </entity>
                            </fetch>";

            var request = new OrganizationRequest("msdyncrm_FetchContactsByQuery");
            // The TAKE limit is the stored size plus 200, so a segment of size 1000 asks for up to
            // 1200 contacts, ordered by full name.
            request.Parameters.Add("Query", "(SEGMENT(" + obmEntity.SegmentQueryName + ")).ORDERBY(fullname ASC).SKIP(0).TAKE(" + (obmEntity.SegmentSize+200).ToString() + ").SELECT(contactid)");
            request.Parameters.Add("FetchXml", fetchXML);
            request.Parameters.Add("Scope", 270100000);
            OrganizationResponse response = service.Execute(request);

            EntityCollection ec = (EntityCollection)response.Results["OutputCollection"];
            return String.Join(",", ec.Entities.Select(entity => entity.Id.ToString()));
        }
        /// <summary>
        /// Builds the new segment definition. Dynamic segments keep the translated query and
        /// refresh every 15 minutes; others get an empty query, refresh disabled and the contact
        /// list as included members. Returns the new ID, or an empty string after appending the
        /// service fault message to errors; other exception types reach Execute's catch.
        /// </summary>
        public string CreateSegmentDefinition(ITracingService tracing,IOrganizationService service, OBMEntity obmEntity,string contactid,string query,ref string errors)
        {
            OptionSetValue val = obmEntity.SegmentType;
            bool disableRefresh = false;
            int interval = 0;
            if (val.Value == DynamicSegmentType)
            {
                interval = 15;
            }
            else
            {
                query = string.Empty;
                disableRefresh = true;
            }
            tracing.Trace(contactid);
            Entity segmentDefinition = new Entity("msdynmkt_segmentdefinition");
            segmentDefinition.Attributes.Add("msdynmkt_segmentquery", query);
            // The definition name is "SegmentDef_" followed by the old segment name.
            segmentDefinition.Attributes.Add("msdynmkt_name", "SegmentDef_" + obmEntity.SegmentName);
            segmentDefinition.Attributes.Add("statecode", new OptionSetValue(0));
            segmentDefinition.Attributes.Add("statuscode", new OptionSetValue(723270001));
            // On the dynamic path Execute never fills the contact list, so this is an empty string
            // there.
            segmentDefinition.Attributes.Add("msdynmkt_includedmembers", contactid);
            segmentDefinition.Attributes.Add("msdynmkt_excludedmembers", string.Empty);
            segmentDefinition.Attributes.Add("msdynmkt_disablesegmentrefresh", disableRefresh);
            segmentDefinition.Attributes.Add("msdynmkt_segmentrefreshintervalminutes", interval);

            CreateRequest request = new CreateRequest
            {
                Target = segmentDefinition
            };

            try
            {
                CreateResponse response = (CreateResponse)service.Execute(request);
                tracing.Trace("segmentdefid " + response.id.ToString());

                return response.id.ToString();
            }
            catch(FaultException<OrganizationServiceFault> ex)
            {
                errors += ex.Detail.Message;
                return string.Empty;
            }
        }
        /// <summary>
        /// Creates the migrated segment with the derived display name; its type is 11 for dynamic
        /// segments and 10 otherwise. Returns the new ID, or an empty string on a service fault,
        /// whose message goes to errors.
        /// </summary>
        public string CreateSegment(ITracingService tracing,IOrganizationService service,string segmentDefinitionID,OBMEntity obmEntity,ref string errors)
        {
            // An empty ID means the definition create failed and its message is already in errors;
            // no segment is created without a definition.
            if (segmentDefinitionID == string.Empty)
                return string.Empty;
            OptionSetValue val = obmEntity.SegmentType;
            int type = 10;
            if (val.Value == DynamicSegmentType)
            {
                type = 11;
            }
            tracing.Trace(val.ToString());
            Entity segment = new Entity("msdynmkt_segment");
            segment.Attributes.Add("msdynmkt_displayname", obmEntity.RTMName);
            segment.Attributes.Add("msdynmkt_type", new OptionSetValue(type));
            segment.Attributes.Add("msdynmkt_source", new OptionSetValue(12));
            segment.Attributes.Add("msdynmkt_baseentitylogicalname", "contact");
            segment.Attributes.Add("statecode", new OptionSetValue(1));
            segment.Attributes.Add("statuscode", new OptionSetValue(2));
            // This link to the definition ID is what Execute reads back when the segment already
            // exists.
            segment.Attributes.Add("msdynmkt_sourcesegmentuid", segmentDefinitionID);

            CreateRequest request = new CreateRequest
            {
                Target = segment
            };
            try
            {
                CreateResponse response = (CreateResponse)service.Execute(request);
                tracing.Trace("RTMID " + response.id.ToString());
                return response.id.ToString();
            }
            catch(FaultException<OrganizationServiceFault> ex)
            {
                errors += ex.Detail.Message;
                return string.Empty;
            }
        }
        /// <summary>
        /// Reads only the columns that OBMEntity maps. On failure it adds the message to errors and
        /// returns null, and Execute then fails when it reads SegmentType.
        /// </summary>
        private static OBMEntity GetOBMSegment(IOrganizationService service, Guid OBMsegmentID, ref string errors)
        {
            try
            {
                ColumnSet cols = new ColumnSet("msdyncrm_segmentquery", "msdyncrm_segmentname", "msdyncrm_segmentsize", "msdyncrm_segmenttype", "msdyncrm_segmentqueryname","msdyncrm_segmentid");
                Entity segmentRecord = service.Retrieve("msdyncrm_segment",OBMsegmentID , cols);
                return new OBMEntity(segmentRecord);
            }
            catch(Exception ex)
            {
                errors += ex.Message;
                return null;
            }
        }
        /// <summary>
        /// True when at least one new segment's display name equals the derived migrated name.
        /// </summary>
        private static bool SegmentExists(ITracingService tracing, IOrganizationService service,OBMEntity obmEntity)
        {
            bool flag = false;
            tracing.Trace("inside SegmentExists function");
            var segments = GetSegmentsByName(tracing, service, obmEntity.RTMName);
            if(segments.Entities.Count!=0)
                flag = true;
            return flag;
        }
        private static EntityCollection GetSegmentsByName(ITracingService tracing,IOrganizationService service, string segmentName)
        {
            // SecurityElement.Escape encodes XML special characters, so a name containing an
            // apostrophe stays inside the quoted value attribute.
            string fetchXML = @"<fetch>
                                <entity name='msdynmkt_segment'>
                                <attribute name='msdynmkt_displayname'/>
                                <attribute name='msdynmkt_sourcesegmentuid'/>
                                <filter type='and'>
                                <condition attribute='msdynmkt_displayname' operator='eq' value='" + System.Security.SecurityElement.Escape(segmentName) + @"'/>
                                </filter>
                                </entity>
                                </fetch>";
            tracing.Trace(fetchXML);
            var request = new FetchExpression(fetchXML);
            var response = service.RetrieveMultiple(request);
            tracing.Trace(response.Entities.Count.ToString());
            return response;
        }
        /// <summary>
        /// Reads the current definition, then sends an update carrying only the query for dynamic
        /// segments or only the included members for the rest. The type argument is the raw option
        /// value, compared with the dynamic constant.
        /// </summary>
        private static void UpdateSegmentDefinition(IOrganizationService service,string segmentDefinitionID,string query,int type,string contacts,ref string errors)
        {
            ColumnSet cols = new ColumnSet("msdynmkt_name", "msdynmkt_segmentquery", "msdynmkt_includedmembers");
            // new Guid throws when the stored ID is null or not a GUID; like the Retrieve call,
            // this is outside the try, so it reaches Execute's catch.
            Entity SegDef = service.Retrieve("msdynmkt_segmentdefinition", new Guid(segmentDefinitionID), cols);
            // A fresh entity with just the ID is used so that only the columns set below are sent
            // in the update.
            Entity segmentDef = new Entity("msdynmkt_segmentdefinition", SegDef.Id);
            if (type == DynamicSegmentType)
            {
                segmentDef["msdynmkt_segmentquery"] = query;
            }
            else
            {
                segmentDef["msdynmkt_includedmembers"] = contacts;
            }
            // With IfRowVersionMatches the update is rejected if the record changed after the
            // Retrieve above, and that fault message is appended to errors.
            segmentDef.RowVersion = SegDef.RowVersion;
            UpdateRequest req = new UpdateRequest
            {
                Target = segmentDef,
                ConcurrencyBehavior = ConcurrencyBehavior.IfRowVersionMatches
            };

            try
            {
                service.Execute(req);
            }catch(FaultException<OrganizationServiceFault> ex)
            {
                errors += ex.Detail.Message;
            }
        }
        /// <summary>
        /// The calls made through the service run as the user who called the plugin, because it is
        /// created from context.UserId.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            // Obtain the execution context service from the service provider.
            IPluginExecutionContext context = (IPluginExecutionContext)
                serviceProvider.GetService(typeof(IPluginExecutionContext));

            // Obtain the tracing service from the service provider.
            ITracingService tracingService = (ITracingService)
                serviceProvider.GetService(typeof(ITracingService));

            // Obtain the Organization Service factory service from the service provider
            IOrganizationServiceFactory factory =
                (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));

            // Use the factory to generate the Organization Service.
            IOrganizationService service = factory.CreateOrganizationService(context.UserId);

            MainMigration mainMigration = new MainMigration();
            string errors = string.Empty;
            // Only one of these two IDs is ever set, by the create branch or the update branch, so
            // they can simply be concatenated at the end.
            string rtmID = string.Empty;
            string existingRtmID = string.Empty;
            string contactList = string.Empty;
            string translatedQuery = string.Empty;

            tracingService.Trace("changed execution started");

            try
            {
                
                // A missing parameter or a value that is not a GUID throws here and ends up as the
                // response message.
                Guid obmSegmentGuid = new Guid(context.InputParameters["zenlavo_SegmentID"].ToString());

                tracingService.Trace("Got segment guid");

                OBMEntity obmEntity = GetOBMSegment(service, obmSegmentGuid, ref errors);

                tracingService.Trace("retieved query");

                
                // The GetOBMSegment failure path returns null and throws here, adding a second
                // message after the retrieve error.
                if (obmEntity.SegmentType.Value == DynamicSegmentType)
                {
                    OBMMigrationValidator segmentPreValidator = new OBMMigrationValidator(tracingService, service, obmEntity);

                    // An invalid dynamic segment stops the run before anything is created or
                    // updated; the exception text becomes the response.
                    if (!segmentPreValidator.IsValid())
                        throw new ArgumentException("Segment isn't valid for migration as it might be missing the display name or the query, Please try revising the segment and migrating it again.");


                    QueryTranslator queryTranslator = new QueryTranslator(tracingService, service);
                    tracingService.Trace("Before translate: "+obmEntity.SegmentQuery);

                    translatedQuery = queryTranslator.Translate(obmEntity.SegmentQuery);
                    tracingService.Trace(translatedQuery);

                }
                else
                {
                    contactList = GetContactList(tracingService, service, obmEntity);
                    
                }
                // Existence is decided by display name alone, so segments migrated earlier are
                // updated rather than duplicated.
                if (SegmentExists(tracingService,service,obmEntity))
                {
                    tracingService.Trace("Updating Segment Definition");
                    // The lookup runs again, and when several segments share the name, the first
                    // one returned is used.
                    Entity segmentEntity = GetSegmentsByName(tracingService, service, obmEntity.RTMName)[0];
                    existingRtmID = segmentEntity.Id.ToString();
                    // The definition ID is stored on the segment as a string in its source column.
                    var segmentDefID = segmentEntity.GetAttributeValue<string>("msdynmkt_sourcesegmentuid");
                    tracingService.Trace("segment def id new:" + segmentDefID);

                    UpdateSegmentDefinition(service,segmentDefID,translatedQuery,obmEntity.SegmentType.Value,contactList,ref errors);
                }
                else
                {
                    tracingService.Trace("Creating new record");
                    // Exactly one of contactList and translatedQuery has been filled on the branch
                    // above; the other is still empty.
                    string segmentDefID = CreateSegmentDefinition(tracingService,service,obmEntity,contactList,translatedQuery,ref errors);
                    tracingService.Trace("segment def created");
                    // An empty definition ID makes CreateSegment return empty without calling the
                    // service.
                    rtmID = CreateSegment(tracingService,service,segmentDefID,obmEntity,ref errors);
                    tracingService.Trace(rtmID);

                }

            }catch(Exception ex)
            {
                // Messages are appended without a separator, after any that the helpers already
                // recorded.
                errors += ex.Message;
            }

            // The response reads "Success" whenever no message reached errors.
            if (string.IsNullOrEmpty(errors))
            {
                errors = "Success";
            }

            // Holds the created or the existing segment ID, or is empty when neither step produced
            // one.
            mainMigration.MainSegmentId = rtmID + existingRtmID;
            tracingService.Trace(mainMigration.MainSegmentId);
            mainMigration.MainResponse = errors;
            tracingService.Trace(mainMigration.MainResponse);

            // The default serializer keeps the property names, giving
            // {"MainResponse":...,"MainSegmentId":...}.
            string jsonString = JsonSerializer.Serialize(mainMigration);
            tracingService.Trace(jsonString);
            context.OutputParameters["zenlavo_Response"] = jsonString;
        }
    }

}
