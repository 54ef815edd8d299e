// Stand-in for the Dataverse organization service: an in-memory store of records and relationship
// metadata, read from and written back to a JSON data file, doing what the plug-ins call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace DataverseStub
{
    public class OrganizationService : IOrganizationService
    {
        public List<Entity> Records { get; } = new List<Entity>();
        public List<OneToManyRelationshipMetadata> Relationships { get; } = new List<OneToManyRelationshipMetadata>();

        public static OrganizationService Load(string path)
        {
            var service = new OrganizationService();
            using (var data = JsonDocument.Parse(File.ReadAllText(path)))
            {
                if (data.RootElement.TryGetProperty("relationships", out var relationships))
                    foreach (var r in relationships.EnumerateArray())
                        service.Relationships.Add(new OneToManyRelationshipMetadata
                        {
                            SchemaName = r.GetProperty("SchemaName").GetString(),
                            ReferencingEntity = r.GetProperty("ReferencingEntity").GetString(),
                            ReferencingAttribute = r.GetProperty("ReferencingAttribute").GetString(),
                            ReferencedEntity = r.GetProperty("ReferencedEntity").GetString()
                        });
                foreach (var r in data.RootElement.GetProperty("records").EnumerateArray())
                {
                    var record = new Entity(r.GetProperty("LogicalName").GetString(), r.GetProperty("Id").GetGuid());
                    if (r.TryGetProperty("RowVersion", out var rowVersion))
                        record.RowVersion = rowVersion.GetString();
                    foreach (var a in r.GetProperty("Attributes").EnumerateObject())
                        record[a.Name] = FromJson(a.Value);
                    service.Add(record);
                }
            }
            return service;
        }

        public void Save(string path)
        {
            var data = new Dictionary<string, object>
            {
                ["relationships"] = Relationships.Select(r => new { r.SchemaName, r.ReferencingEntity, r.ReferencingAttribute, r.ReferencedEntity }),
                ["records"] = Records.Select(e => new
                {
                    e.LogicalName,
                    e.Id,
                    e.RowVersion,
                    Attributes = e.Attributes.Where(a => a.Key != e.LogicalName + "id")
                        .ToDictionary(a => a.Key, a => a.Value is OptionSetValue o ? new { o.Value } : a.Value)
                })
            };
            File.WriteAllText(path, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        }

        private static object FromJson(JsonElement value)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.String: return value.GetString();
                case JsonValueKind.Number: return value.GetInt32();
                case JsonValueKind.True:
                case JsonValueKind.False: return value.GetBoolean();
                case JsonValueKind.Object: return new OptionSetValue(value.GetProperty("Value").GetInt32());
                case JsonValueKind.Null: return null;
                default: throw new FormatException("Unsupported attribute value: " + value);
            }
        }

        /// <summary>
        /// Stores the record as it is, with its primary key attribute and a row version.
        /// </summary>
        public Entity Add(Entity record)
        {
            record[record.LogicalName + "id"] = record.Id;
            record.RowVersion = record.RowVersion ?? Guid.NewGuid().ToString("N");
            Records.Add(record);
            return record;
        }

        public static FaultException<OrganizationServiceFault> Fault(string message)
        {
            return new FaultException<OrganizationServiceFault>(new OrganizationServiceFault { Message = message }, new FaultReason(message));
        }

        private Entity Find(string entityName, Guid id)
        {
            return Records.FirstOrDefault(e => e.LogicalName == entityName && e.Id == id)
                ?? throw Fault($"{entityName} With Id = {id} Does Not Exist");
        }

        private static Entity Copy(Entity record, IEnumerable<string> columns)
        {
            var copy = new Entity(record.LogicalName, record.Id) { RowVersion = record.RowVersion };
            foreach (var column in columns.Where(record.Contains))
                copy[column] = record[column];
            return copy;
        }

        private static string Text(object value)
        {
            return value is OptionSetValue o ? o.Value.ToString() : Convert.ToString(value);
        }

        private static IEnumerable<Entity> Order(IEnumerable<Entity> records, string attribute, bool descending)
        {
            object key(Entity e)
            {
                var value = e.GetAttributeValue<object>(attribute);
                return value is OptionSetValue o ? o.Value : value;
            }
            return descending ? records.OrderByDescending(key) : records.OrderBy(key);
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            var record = Find(entityName, id);
            return Copy(record, columnSet.AllColumns ? record.Attributes.Keys : columnSet.Columns);
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            // Only a FetchExpression is read here. A QueryExpression fails the cast, whereas
            // Dataverse accepts both.
            var entity = XElement.Parse(((FetchExpression)query).Query).Element("entity");
            var entityName = entity.Attribute("name").Value;
            IEnumerable<Entity> found = Records.Where(e => e.LogicalName == entityName);
            // Every condition anywhere in the fetch narrows the primary entity's records,
            // including conditions inside or-filters and link-entities, and only eq is handled.
            // Dataverse applies filter types and links and supports many more operators.
            foreach (var condition in entity.Descendants("condition"))
            {
                if (condition.Attribute("operator").Value != "eq")
                    throw Fault("Unsupported condition operator: " + condition.Attribute("operator").Value);
                string attribute = condition.Attribute("attribute").Value, value = condition.Attribute("value").Value;
                found = found.Where(e => string.Equals(Text(e.GetAttributeValue<object>(attribute)), value, StringComparison.OrdinalIgnoreCase));
            }
            // Each order element re-sorts the whole set, so the last one ends up as the main sort
            // key. In Dataverse the first order element is the main key.
            foreach (var order in entity.Elements("order"))
                found = Order(found, order.Attribute("attribute").Value, (string)order.Attribute("descending") == "true");
            // An all-attributes element is ignored, so such a fetch gives records with no columns,
            // whereas Dataverse returns every column.
            var columns = entity.Elements("attribute").Select(a => a.Attribute("name").Value).ToList();
            return new EntityCollection(found.Select(e => Copy(e, columns)).ToList()) { EntityName = entityName };
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            switch (request)
            {
                case CreateRequest create:
                    var created = Copy(create.Target, create.Target.Attributes.Keys);
                    created.Id = created.Id == Guid.Empty ? Guid.NewGuid() : created.Id;
                    return new CreateResponse { Results = { ["id"] = Add(created).Id } };
                case UpdateRequest update:
                    var stored = Find(update.Target.LogicalName, update.Target.Id);
                    if (update.ConcurrencyBehavior == ConcurrencyBehavior.IfRowVersionMatches && update.Target.RowVersion != stored.RowVersion)
                        throw Fault("The version of the existing record doesn't match the RowVersion property provided.");
                    foreach (var a in update.Target.Attributes)
                        stored[a.Key] = a.Value;
                    stored.RowVersion = Guid.NewGuid().ToString("N");
                    return new UpdateResponse();
                case RetrieveEntityRequest retrieveEntity:
                    // Only the logical name and the two relationship lists are filled, whatever
                    // EntityFilters asks for. An unknown entity gets empty lists, where Dataverse
                    // raises a fault.
                    var metadata = new EntityMetadata { LogicalName = retrieveEntity.LogicalName };
                    SetProperty(metadata, "ManyToOneRelationships", Relationships.Where(r => r.ReferencingEntity == retrieveEntity.LogicalName).ToArray());
                    SetProperty(metadata, "OneToManyRelationships", Relationships.Where(r => r.ReferencedEntity == retrieveEntity.LogicalName).ToArray());
                    return new RetrieveEntityResponse { Results = { ["EntityMetadata"] = metadata } };
                default:
                    if (request.RequestName == "msdyncrm_FetchContactsByQuery")
                        return FetchContactsByQuery((string)request.Parameters["Query"]);
                    throw Fault("Unsupported request: " + request.RequestName);
            }
        }

        private static void SetProperty(object target, string name, object value)
        {
            target.GetType().GetProperty(name).SetValue(target, value);
        }

        /// <summary>
        /// Stand-in for the marketing segment service's member query. The members of a static
        /// segment are the contacts whose ids its msdyncrm_segmentmemberids lists, comma-separated.
        /// </summary>
        private OrganizationResponse FetchContactsByQuery(string query)
        {
            var queryName = Regex.Match(query, @"SEGMENT\((.*?)\)").Groups[1].Value;
            var segment = Records.FirstOrDefault(e => e.LogicalName == "msdyncrm_segment"
                && string.Equals(e.GetAttributeValue<string>("msdyncrm_segmentqueryname"), queryName, StringComparison.OrdinalIgnoreCase))
                ?? throw Fault("No segment has the query name " + queryName);
            var memberIds = (segment.GetAttributeValue<string>("msdyncrm_segmentmemberids") ?? string.Empty)
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(id => new Guid(id.Trim()));
            var members = Records.Where(e => e.LogicalName == "contact" && memberIds.Contains(e.Id));
            var order = Regex.Match(query, @"ORDERBY\((\w+)\s+(ASC|DESC)\)");
            if (order.Success)
                members = Order(members, order.Groups[1].Value, order.Groups[2].Value == "DESC");
            var skip = Regex.Match(query, @"SKIP\((\d+)\)");
            var take = Regex.Match(query, @"TAKE\((\d+)\)");
            members = members.Skip(skip.Success ? int.Parse(skip.Groups[1].Value) : 0);
            if (take.Success)
                members = members.Take(int.Parse(take.Groups[1].Value));
            var contacts = new EntityCollection(members.Select(e => Copy(e, e.Attributes.Keys)).ToList()) { EntityName = "contact" };
            return new OrganizationResponse { ResponseName = "msdyncrm_FetchContactsByQuery", Results = { ["OutputCollection"] = contacts } };
        }

        /// <summary>
        /// Create, Update, Delete, Associate and Disassociate throw NotSupportedException, unlike
        /// Dataverse, which carries them out. Writes here work only through Execute requests.
        /// </summary>
        public Guid Create(Entity entity) { throw new NotSupportedException(); }

        public void Update(Entity entity) { throw new NotSupportedException(); }

        public void Delete(string entityName, Guid id) { throw new NotSupportedException(); }

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) { throw new NotSupportedException(); }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) { throw new NotSupportedException(); }
    }
}
