/*
 * Wraps the stub OrganizationService so tests can seed segments, contacts and relationships, run a
 * plug-in with a segment id, and read its single JSON output. TestOrg itself is handed to the
 * plug-in as the organization service, so each Execute call passes through its counter first. That
 * counter lets a test make one chosen request fail. Calls other than Execute go straight to the
 * store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using DataverseStub;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace segmentMigrationplugin.Tests
{
    /// <summary>
    /// An organization in the Dataverse stand-in, with the records a test makes, and the start's own
    /// way of running a plug-in on it, through a service that answers one request with a fault.
    /// </summary>
    public class TestOrg : IOrganizationService
    {
        /// <summary>
        /// These are the values stored in msdyncrm_segmenttype. The tests expect Dynamic to be
        /// answered as 'Dynamic Segment' and Static as 'Static Segment'.
        /// </summary>
        public const int Dynamic = 192350000, Static = 192350001;
        public OrganizationService Service { get; } = new OrganizationService();
        /// <summary>
        /// Holds Execute counts per request name for the object's whole life, so a second run
        /// continues the numbering of the first.
        /// </summary>
        private readonly Dictionary<string, int> _requests = new Dictionary<string, int>();

        /// <summary>The request that fails, as its name and number: "Create 2" is the second create.</summary>
        public string FailingRequest { get; set; }

        public TestOrg()
        {
            // Every org starts with the contact-to-account relationship on parentcustomerid, which
            // is what queries' account_contact_parentcustomerid is expected to map to.
            Relationship("contact_customer_accounts", "contact", "parentcustomerid", "account");
        }

        public void Relationship(string schemaName, string referencingEntity, string referencingAttribute, string referencedEntity)
        {
            Service.Relationships.Add(new OneToManyRelationshipMetadata { SchemaName = schemaName, ReferencingEntity = referencingEntity, ReferencingAttribute = referencingAttribute, ReferencedEntity = referencedEntity });
        }

        /// <summary>
        /// The query name is the name without spaces: 'Seattle Contacts' gives SeattleContacts,
        /// which a query's SEGMENT(...) and FetchContactsByQuery match without regard to case. The
        /// member ids are joined with commas, giving an empty string when none are passed.
        /// </summary>
        public Guid Segment(string name, int type, string query = null, int size = 0, params Guid[] members)
        {
            return Service.Add(new Entity("msdyncrm_segment", Guid.NewGuid())
            {
                ["msdyncrm_segmentname"] = name,
                ["msdyncrm_segmentqueryname"] = name.Replace(" ", ""),
                ["msdyncrm_segmenttype"] = new OptionSetValue(type),
                ["msdyncrm_segmentsize"] = size,
                ["msdyncrm_segmentquery"] = query,
                ["msdyncrm_segmentmemberids"] = string.Join(",", members)
            }).Id;
        }

        public Guid Contact(string fullname)
        {
            return Service.Add(new Entity("contact", Guid.NewGuid()) { ["fullname"] = fullname }).Id;
        }

        public List<Entity> All(string logicalName) => Service.Records.Where(e => e.LogicalName == logicalName).ToList();

        /// <summary>Runs the plug-in on the segment and answers its one JSON output parameter.</summary>
        public JsonElement Run(string pluginClass, string inputName, Guid segmentId)
        {
            var outputs = PluginHost.Run(this, pluginClass, inputName + "=" + segmentId);
            // Single throws unless the plug-in set exactly one output parameter, and the cast
            // needs that value to be a string of JSON.
            return JsonDocument.Parse((string)outputs.Single().Value).RootElement;
        }

        public JsonElement PreValidate(Guid segmentId) => Run("PreValidationCheck", "zenlavo_PreValidationRequest", segmentId);

        public JsonElement Migrate(Guid segmentId) => Run("SegMigration", "zenlavo_SegmentID", segmentId);

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            // The count goes up before the check, so the first create is 'Create 1'. For example,
            // with FailingRequest set to 'Create 2', the first create succeeds and the second
            // throws a fault whose message is 'Create failed'.
            _requests[request.RequestName] = _requests.TryGetValue(request.RequestName, out var count) ? count + 1 : 1;
            if (FailingRequest == request.RequestName + " " + _requests[request.RequestName])
                throw OrganizationService.Fault(request.RequestName + " failed");
            return Service.Execute(request);
        }

        /// <summary>
        /// Retrieve and RetrieveMultiple are neither counted nor able to be made to fail.
        /// </summary>
        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet) => Service.Retrieve(entityName, id, columnSet);

        public EntityCollection RetrieveMultiple(QueryBase query) => Service.RetrieveMultiple(query);

        public Guid Create(Entity entity) => Service.Create(entity);

        public void Update(Entity entity) => Service.Update(entity);

        public void Delete(string entityName, Guid id) => Service.Delete(entityName, id);

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) => Service.Associate(entityName, entityId, relationship, relatedEntities);

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) => Service.Disassociate(entityName, entityId, relationship, relatedEntities);
    }
}
