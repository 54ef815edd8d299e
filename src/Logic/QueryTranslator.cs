/*
 * Rewrites a segment query string into the form used by msdynmkt_segment records, using Dataverse
 * metadata requests and FetchXML lookups through the injected IOrganizationService. Translate is
 * the entry point and runs three passes in order: Relate(...) first arguments become relationship
 * schema names, PROFILE aliases are stripped, and SEGMENT(...) references become the id of a found
 * or newly created msdynmkt_segment. The sub-segment pass can build another translator and call
 * Translate on a nested dynamic segment's query, so translation recurses through segments that
 * reference segments. Each helper takes the query and returns the edited string, and any failure
 * leaves Translate as an ArgumentException carrying the inner message.
 * TranslateBehaviouralInteraction maps INTERACTION(...) names and filter attributes through two
 * fixed tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System.ServiceModel;
using System.Security;
using System.Text.RegularExpressions;
using segmentMigrationplugin.Models;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace segmentMigrationplugin.Logic
{
    /// <summary>
    /// Holds no state beyond the two injected services, so one instance can translate several
    /// queries; the sub-segment pass creates a fresh instance with the same services for nested
    /// queries.
    /// </summary>
    public class QueryTranslator
    {
        /// <summary>
        /// Serves every metadata request and FetchXML lookup, and is passed on to SegMigration when
        /// a missing sub-segment has to be created.
        /// </summary>
        protected IOrganizationService _organizationService;
        protected ITracingService _tracingService;
        /// <summary>
        /// Compared with a sub-segment's SegmentType.Value: equal means its stored query is
        /// translated recursively, any other value means its contact list is fetched instead.
        /// </summary>
        private const Int32 DynamicSegmentType = 192350000;
        public QueryTranslator(ITracingService tracingService, IOrganizationService organizationService)
        {
            _organizationService = organizationService;
            _tracingService = tracingService;
        }
        /// <summary>
        /// Looks for a lookup relationship between two entities on the given column and returns its
        /// schema name, or an empty string when none is found; TranslateRelate treats the empty
        /// result as failure.
        /// </summary>
        protected string GetEntityRelationShipNameUsingColumnName(IOrganizationService service, string entityName, string columnName, string entity2Name)
        {
            Int32 counter;
            RetrieveEntityResponse retrieveEntityResponseObj = null;
            RelationshipMetadataBase currentRelationship = null;

            RetrieveEntityRequest retrieveEntityRequest = new RetrieveEntityRequest();

            // Two passes: pass 0 reads entityName's relationships and wants ReferencedEntity ==
            // entity2Name; pass 1 reads entity2Name's relationships and, after the swap below,
            // wants ReferencedEntity == the first entity.
            for (counter = 0; counter <= 1; counter++)
            {
                try
                {
                    if (counter == 0)
                    {
                        retrieveEntityRequest.RetrieveAsIfPublished = false;
                        retrieveEntityRequest.LogicalName = entityName;
                        retrieveEntityRequest.EntityFilters = EntityFilters.Relationships;
                        retrieveEntityResponseObj = (RetrieveEntityResponse)service.Execute(retrieveEntityRequest);
                    }
                    else
                    {
                        retrieveEntityRequest.RetrieveAsIfPublished = false;
                        retrieveEntityRequest.LogicalName = entity2Name;
                        retrieveEntityRequest.EntityFilters = EntityFilters.Relationships;
                        retrieveEntityResponseObj = (RetrieveEntityResponse)service.Execute(retrieveEntityRequest);
                        // The lambdas below capture entity2Name, so this assignment changes their
                        // test for pass 1; with entityName "account" and entity2Name "contact",
                        // pass 1 reads contact metadata and matches relationships whose
                        // ReferencedEntity is account.
                        entity2Name = entityName;
                    }
                }
                catch (Exception)
                {
                    // A failed metadata request skips only that pass; if both requests fail,
                    // currentRelationship stays null and the empty string is returned.
                    continue;
                }
                try
                {
                    // SingleOrDefault throws when more than one relationship fits, and the catch
                    // turns that ambiguity into "not found" so the one-to-many list is tried next.
                    currentRelationship = retrieveEntityResponseObj.EntityMetadata.ManyToOneRelationships.SingleOrDefault(r => r.ReferencingAttribute == columnName && r.ReferencedEntity == entity2Name);
                }
                catch (Exception)
                {
                    currentRelationship = null;
                }
                if (currentRelationship == null)
                {
                    try
                    {
                        // Same column and referenced-entity test, applied to the relationships
                        // where this entity is the referenced side.
                        currentRelationship = retrieveEntityResponseObj.EntityMetadata.OneToManyRelationships.SingleOrDefault(r => r.ReferencingAttribute == columnName && r.ReferencedEntity == entity2Name);
                    }
                    catch (Exception)
                    {
                        currentRelationship = null;
                    }
                }

                if (currentRelationship != null)
                {
                    break;
                }
            }

            // Breaking out on the first hit means a pass 0 match wins over any pass 1 match.
            return currentRelationship != null ? currentRelationship.SchemaName : string.Empty;

        }
        /// <summary>
        /// Returns the id of an msdynmkt_segment whose display name equals segmentName, or an empty
        /// string when none exists; the name is XML-escaped before going into the FetchXML.
        /// </summary>
        protected string SegmentExist(IOrganizationService service, string segmentName)
        {
            var newRecord = string.Empty;
            string fetchXml = $@"<fetch>
                                <entity name='msdynmkt_segment'>
                                <attribute name='msdynmkt_displayname'/>
                                <filter type='and'>
                                <condition attribute='msdynmkt_displayname' operator='eq' value='{SecurityElement.Escape(segmentName)}'/>
                                </filter>
                                </entity>
                                </fetch>";
            EntityCollection result = service.RetrieveMultiple(new FetchExpression(fetchXml));
            // When several segments share the name, the first returned record is used;
            // Guid.ToString gives the dashed form, which callers strip.
            if (result.Entities.Count != 0)
                newRecord = result[0].Id.ToString();

            return newRecord;

        }
        /// <summary>
        /// Drops PROFILE aliases, e.g. "PROFILE(contact, contact_1).FILTER(contact_1.firstname ==
        /// 'A')" becomes "PROFILE(contact).FILTER(firstname == 'A')".
        /// </summary>
        protected string TranslateProfile(string query)
        {
            string json = string.Empty;
            // [^)]+ stops at the first closing parenthesis, so group 1 holds the raw argument list
            // such as "contact, contact_1".
            string profilePattern = @"PROFILE\(([^)]+)\)";
            MatchCollection profileStrings = Regex.Matches(query, profilePattern);

            // Distinct makes repeated PROFILE calls with identical arguments go through the
            // replacement only once.
            List<string> profileMatchs = profileStrings.Cast<Match>()
                        .Select(match => match.Groups[1].Value).Distinct().ToList();

            profileMatchs.ForEach(profileMatchString =>
            {
                string[] n = profileMatchString.Split(',');
                // The alias is the second comma-separated argument, trimmed of the space after the
                // comma.
                var tag = n[1].Trim();
                // ", alias" and "alias." are removed across the whole query, but only where the
                // alias stands alone, not as the end or start of a longer name.
                query = Regex.Replace(query, $@", {Regex.Escape(tag)}(?!\w)|(?<!\w){Regex.Escape(tag)}\.", string.Empty);
            });

            _tracingService.Trace(json);
            return query;
        }


        /// <summary>
        /// Renames INTERACTION(...) sources through individualNameMapping and then renames
        /// attributes inside their FILTER through rtmMappings; names absent from the first table
        /// leave that part of the query untouched.
        /// </summary>
        protected string TranslateBehaviouralInteraction(string query)
        {
            _tracingService.Trace("v2 Behavioural Interacton started");
            // Several source names map to one target, e.g. every EmailBlocked* name becomes
            // msdynmkt_emailblocked and the four bounce names become msdynmkt_emailbounced; each
            // target here has an entry in rtmMappings.
            Dictionary<string, string> individualNameMapping = new Dictionary<string, string>
        {
            { "EmailBlockBounced", "msdynmkt_emailblocked" },
            { "EmailBlocked", "msdynmkt_emailblocked" },
            { "EmailBlockedByActivityExpiration", "msdynmkt_emailblocked" },
            { "EmailBounceCacheBlocked", "msdynmkt_emailblocked" },
            { "EmailBlockedByUnsubscription", "msdynmkt_emailblocked" },
            { "EmailBlockedByUser", "msdynmkt_emailblocked" },
            { "EmailBlockedExternalConsentFailure", "msdynmkt_emailblocked" },
            { "EmailBlockedOtherReason", "msdynmkt_emailblocked" },
            { "EmailBlockedDuplicateAddress", "msdynmkt_emailblocked" },
            { "EmailBlockedInactiveContact", "msdynmkt_emailblocked" },
            { "EmailBlockedMissingContactData", "msdynmkt_emailblocked" },
            { "EmailBlockedMissingRelatedData", "msdynmkt_emailblocked" },
            { "EmailClicked", "msdynmkt_emaillinkclicked" },
            { "EmailDelivered", "msdynmkt_emaildelivered" },
            { "EmailFeedbackLoop", "msdynmkt_emailfeedbackloop" },
            { "EmailHardBounced", "msdynmkt_emailbounced" },
            { "EmailHardRemoteBounced", "msdynmkt_emailbounced" },
            { "EmailOpened", "msdynmkt_emailopened" },
            { "EmailSent", "msdynmkt_emailsent" },
            { "EmailSoftBounced", "msdynmkt_emailbounced" },
            { "EmailSoftRemoteBounced", "msdynmkt_emailbounced" },
            { "EventCheckIn", "msevtmgt_eventcheckin" },
            { "EventRegistration", "msevtmgt_eventregistrationcreated" },
            { "EventRegistrationCanceled", "msevtmgt_eventregistrationcanceled" },
            { "FormSubmitted", "msdynmkt_realtimemarketingformsubmitted" },
            { "FormVisited", "msdyncrm_marketingformvisited" },
            { "SurveyResponse", "msdynmkt_customervoicesurveyresponsesubmitted" }
        };

            // Mapping for each RTM Function - v2 Entity nodes to change
            Dictionary<string, Dictionary<string, string>> rtmMappings = new Dictionary<string, Dictionary<string, string>>
            {
                { "msdynmkt_emaillinkclicked", new Dictionary<string, string>
                    {
                        { "CustomerJourneyId", "msdynmkt_journeyid" },
                        { "EmailAddressUsed", "msdynmkt_emailaddress" },
                        { "LinkFriendlyName", "msdynmkt_linkname" },
                        { "OriginalUrl", "msdynmkt_targeturl" }
                    }
                },
                { "msdynmkt_emailblocked", new Dictionary<string, string>
                    {
                        { "CustomerJourneyId", "msdynmkt_journeyid" },
                        { "BounceCategory", "msdynmkt_category" },
                        { "Details =", "msdynmkt_details =" }
                    }
                },
                { "msdynmkt_emaildelivered", new Dictionary<string, string>
                    {
                        { "CustomerJourneyId", "msdynmkt_journeyid" },
                        { "EmailAddressUsed", "msdynmkt_emailaddress" }
                    }
                },
                { "msdynmkt_emailfeedbackloop", new Dictionary<string, string>
                    {
                        { "CustomerJourneyId", "msdynmkt_journeyid" }
                    }
                },
                { "msdynmkt_emailbounced", new Dictionary<string, string>
                    {
                        { "CustomerJourneyId", "msdynmkt_journeyid" },
                        { "BounceCategory", "msdynmkt_category" },
                        { "EmailAddressUsed", "msdynmkt_emailaddress" }
                    }
                },
                { "msdynmkt_emailopened", new Dictionary<string, string>
                    {
                        { "CustomerJourneyId", "msdynmkt_journeyid" },
                        { "EmailAddressUsed", "msdynmkt_emailaddress" }
                    }
                },
                { "msdynmkt_emailsent", new Dictionary<string, string>
                    {
                        { "CustomerJourneyId", "msdynmkt_journeyid" },
                        { "EmailAddressUsed", "msdynmkt_emailaddress" }
                    }
                },
                { "msevtmgt_eventcheckin", new Dictionary<string, string>
                    {
                        { "EventId", "msdynmkt_eventid" }
                    }
                },
                { "msevtmgt_eventregistrationcreated", new Dictionary<string, string>
                    {
                        { "EventId", "msdynmkt_eventid" },
                        { "EventRegistrationId", "msdynmkt_sourceentity" }
                    }
                },
                { "msevtmgt_eventregistrationcanceled", new Dictionary<string, string>
                    {
                        { "EventId", "msdynmkt_eventid" }
                    }
                },
                { "msdynmkt_realtimemarketingformsubmitted", new Dictionary<string, string>
                    {
                        { "FormName", "msdynmkt_sourceentity" },
                        { "LeadId", "msdynmkt_leadid" },
                        { "PageId", "msdynmkt_pageid" },
                        { "SubmittedValues", "msdynmkt_formsubmissionresult" }
                    }
                },
                { "msdyncrm_marketingformvisited", new Dictionary<string, string>
                    {
                        { "FormName", "msdynmkt_sourceentity" },
                        { "LeadId", "msdynmkt_leadid" },
                        { "PageId", "msdynmkt_pageid" }
                    }
                },
                { "msdynmkt_customervoicesurveyresponsesubmitted", new Dictionary<string, string>
                    {
                        { "CustomerJourneyId", "msdynmkt_journeyid" },
                        { "SurveyId", "msdynmkt_survey" }
                    }
                }
            };

            // Each match runs from "INTERACTION(" lazily to the next UNION, INTERSECT or EXCEPT,
            // or to the end of the string, so one match covers one set-operator operand.
            string pattern = @"INTERACTION\(.*?(?=UNION|INTERSECT|EXCEPT|$)";
            MatchCollection interactionMatches = Regex.Matches(query, pattern, RegexOptions.Singleline);

            // Iterate over all matches
            foreach (Match interactionMatch in interactionMatches)
            {
                // Part of the query that needs to be translated
                string dataToReplace = interactionMatch.Value;

                // Regex to fetch the individual match to an EntityName
                string namePattern = @"INTERACTION\((\w+),";
                // Takes the first argument of the call, e.g. "EmailOpened" from
                // "INTERACTION(EmailOpened, ...".
                Match nameMatch = Regex.Match(dataToReplace, namePattern);

                // If a match is found, replace the name and additional key-value pairs
                if (nameMatch.Success)
                {
                    // The plain Replace below hits every occurrence of this name inside the chunk,
                    // not just the function argument.
                    string originalName = nameMatch.Groups[1].Value;

                    // Check mapping dictionary for corresponding value for EntityName
                    if (individualNameMapping.TryGetValue(originalName, out string newName))
                    {
                        // Replace the name
                        string translatedData = dataToReplace.Replace(originalName, newName);

                        // Check if there's mapping for the given key-value pairs
                        if (rtmMappings.TryGetValue(newName, out Dictionary<string, string> keyValueMappings))
                        {
                            // Regex to fetch the filter within the query
                            string filterPattern = @"\.FILTER\((.*?)\)\s*\.HAVING";
                            // Lazy capture from ".FILTER(" up to the first ")" followed by
                            // optional whitespace and ".HAVING"; without a HAVING after the filter
                            // only the name is renamed.
                            Match filterMatch = Regex.Match(translatedData, filterPattern, RegexOptions.Singleline);

                            if (filterMatch.Success)
                            {
                                // Iterate over mapping keys and replace/update accordingly
                                string translatedJson = filterMatch.Groups[1].Value;
                                // Keys are applied as substring replacements in table order, e.g.
                                // "CustomerJourneyId == 'x'" becomes "msdynmkt_journeyid == 'x'";
                                // the "Details =" key includes " =" so only that comparison form
                                // is rewritten.
                                foreach (var keyValuePair in keyValueMappings)
                                {
                                    translatedJson = translatedJson.Replace(keyValuePair.Key, keyValuePair.Value);
                                }

                                // Update the part that needed translation
                                translatedData = Regex.Replace(translatedData, filterPattern, @".FILTER(" + translatedJson + ") .HAVING", RegexOptions.Singleline);
                            }
                        }

                        // Replace it in the actual query
                        query = query.Replace(dataToReplace, translatedData);
                    }
                }
            }

            // Rewriting the chunk replaces every identical chunk in the query, so a repeated
            // operand is translated once for all its copies.
            return query;
        }

        /// <summary>
        /// Replaces each SEGMENT(queryname) with SEGMENT(SEGMENT_CJO_ID_&lt;id&gt;), where the id
        /// is of an existing msdynmkt_segment named after the old segment's RTMName or of one
        /// created here.
        /// </summary>
        protected string TranslateSubSegment(string query)
        {
            // Group 1 runs lazily to the first ")", so a query name cannot contain a closing
            // parenthesis.
            string pattern = @"SEGMENT\((.*?)\)";
            string newSeg = string.Empty;
            MatchCollection segments = Regex.Matches(query, pattern);
            foreach (Match match in segments)
            {
                _tracingService.Trace("sub segment new record start func");
                _tracingService.Trace(match.Groups[1].Value);
                var queryName = match.Groups[1].Value;
                string fetch = $@"<fetch>
                                <entity name='msdyncrm_segment'>
                                <attribute name='msdyncrm_segmentname'/>
                                <attribute name='msdyncrm_segmentqueryname'/>
                                <attribute name='msdyncrm_segmentid'/>
                                <attribute name='msdyncrm_segmentquery'/>
                                <attribute name='msdyncrm_segmenttype'/>
                                <attribute name='msdyncrm_segmentsize'/>
                                <filter type='and'>
                                <condition attribute='msdyncrm_segmentqueryname' operator='eq' value='{SecurityElement.Escape(queryName)}'/>
                                </filter>
                                </entity>
                                </fetch>";
                // Looks up the old msdyncrm_segment by its query name, fetching the fields
                // OBMEntity and SegMigration read.
                EntityCollection result = _organizationService.RetrieveMultiple(new FetchExpression(fetch));

                // Only the first returned record is used; when none matches, the index throws and
                // Translate rethrows the message as an ArgumentException.
                OBMEntity obmSubSegment = new OBMEntity(result[0]);
                string rtmSegname = obmSubSegment.RTMName;

                // Matches were collected before any replacement, so a repeated SEGMENT(name) is
                // looked up again even though its text has already been replaced everywhere.
                newSeg = SegmentExist(_organizationService, rtmSegname);
                if (newSeg != string.Empty)
                {
                    // The replacement applies to every occurrence of this SEGMENT(name) in the query.
                    query = query.Replace(match.Value, $@"SEGMENT(SEGMENT_CJO_ID_{newSeg.Replace("-", "")})");
                }
                else
                {
                    string errors = string.Empty;
                    string contactList = string.Empty;
                    string translatedQuery = string.Empty;
                    SegMigration migration = new SegMigration();
                    // A dynamic segment carries a query to translate; any other type is migrated
                    // through its contact list, and the unused one of translatedQuery and
                    // contactList stays empty.
                    if (obmSubSegment.SegmentType.Value == DynamicSegmentType)
                    {
                        // Recursion: the nested Translate runs all three passes, so further
                        // SEGMENT references inside it are resolved or created first.
                        QueryTranslator translator = new QueryTranslator(_tracingService, _organizationService);
                        translatedQuery = translator.Translate(obmSubSegment.SegmentQuery);
                    }
                    else
                    {
                        contactList = migration.GetContactList(_tracingService, _organizationService, obmSubSegment);
                    }
                    // The definition must exist before the segment, since CreateSegment takes its
                    // id; both calls append failures to errors instead of throwing.
                    var segmentDefinitionID = migration.CreateSegmentDefinition(_tracingService, _organizationService, obmSubSegment, contactList, translatedQuery, ref errors);
                    newSeg = migration.CreateSegment(_tracingService, _organizationService, segmentDefinitionID, obmSubSegment, ref errors);
                    // A failed create stops the translation, and Translate passes its message on.
                    if (errors != string.Empty)
                        throw new ArgumentException(errors);
                    // The new id is formatted like the existing-segment branch, e.g.
                    // "1a2b3c4d-0000-..." becomes "SEGMENT_CJO_ID_1a2b3c4d0000...".
                    query = query.Replace(match.Value, $@"SEGMENT(SEGMENT_CJO_ID_{newSeg.Replace("-", "")})");

                }


            }
            return query;
        }
        /// <summary>
        /// Turns the first argument of each Relate(x, alias) into the schema name of the
        /// relationship between the two entities it names, or throws when none is found.
        /// </summary>
        protected string TranslateRelate(string query)
        {
            // Case-insensitive; group 1 is the first argument up to its comma, group 2 the second
            // argument up to the next comma or parenthesis.
            string RelatePattern = @"Relate\(([^,]+?),\s*([^,()]+)";
            MatchCollection RelateMatches = Regex.Matches(query, RelatePattern, RegexOptions.IgnoreCase);
            foreach (Match match in RelateMatches)
            {
                string matchString = match.Groups[1].Value;
                // A trailing numeric suffix is dropped from the alias, e.g. "account_2" gives
                // entity2Name "account".
                string entity2Name = Regex.Replace(match.Groups[2].Value, @"_\d+$", "").Trim();
                _tracingService.Trace($"{entity2Name}");
                string[] relationshipName = matchString.Split(',')[0].Split('_');
                int numberOfRelationshipName = relationshipName.Length;
                // First guess: the last underscore token is the column and the text between the
                // leading entity2Name and the column is the entity, e.g.
                // "account_contact_parentcustomerid" gives entity "contact" and column
                // "parentcustomerid".
                string columnName = relationshipName[numberOfRelationshipName - 1];
                string entityName = matchString.Substring(entity2Name.Length, matchString.Length - (columnName.Length + entity2Name.Length));
                entityName = entityName.Trim('_').Trim(' ');
                string relationshipValue = string.Empty;
                // When entity2Name sits between underscores, the text before it is the entity and
                // the text after it the column, e.g. "contact_account_parentcustomerid" splits
                // into "contact" and "parentcustomerid".
                if (matchString.Contains("_" + entity2Name + "_"))
                {
                    string[] afterReplace = matchString.Split(new string[] { ("_" + entity2Name + "_") }, StringSplitOptions.None);

                    entityName = afterReplace[0];
                    columnName = afterReplace[1];
                    relationshipValue = GetEntityRelationShipNameUsingColumnName(_organizationService, entity2Name, columnName, entityName);
                }
                else
                {
                    // Two tries: first with the single-token column, then with the last two tokens
                    // joined, for column names that contain an underscore.
                    for (int counter = 0; counter <= 1; counter++)
                    {
                        if (counter == 1)
                        {
                            // For "account_contact_msdyn_parentid" the column becomes
                            // "msdyn_parentid" and removing both names leaves entity "contact".
                            columnName = relationshipName[numberOfRelationshipName - 2].Trim() + "_" + columnName.Trim();
                            entityName = matchString.Split(',')[0].Replace(entity2Name, string.Empty).Replace(columnName, string.Empty);
                            entityName = entityName.Trim('_');
                        }
                        if (relationshipValue == String.Empty)
                        {
                            relationshipValue = GetEntityRelationShipNameUsingColumnName(_organizationService, entity2Name, columnName, entityName);
                            if (relationshipValue != String.Empty)
                            {
                                break;
                            }
                        }
                    }
                }
                // Both branches end here with an empty result when no relationship fits either
                // entity's metadata.
                if (relationshipValue == String.Empty)
                    throw new ArgumentException($@"There does not exisit a relationship comprising {match.Groups[1].Value}, Please review and try migrating again.");

                // Replaces every occurrence of the first-argument text in the whole query, not
                // only inside this Relate call.
                query = query.Replace(match.Groups[1].Value.Split(',')[0], relationshipValue);
            }

            return query;
        }
        /// <summary>
        /// The order matters for the shown code: Relate names are resolved before PROFILE aliases
        /// are stripped, and sub-segments are resolved last, possibly creating records.
        /// </summary>
        public string Translate(string query)
        {
            _tracingService.Trace($@"Inside Translate: {query}");
            
            try
            {
                query = TranslateRelate(query);
                query = TranslateProfile(query);
                return TranslateSubSegment(query);
            }
            catch (Exception exp)
            {
                // Only the message survives; the original exception type and stack trace are
                // dropped, including those raised by nested Translate calls.
                throw new ArgumentException(exp.Message);
            }
        }
    }

}
