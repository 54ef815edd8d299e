/*
 * Checks whether a marketing segment record can be migrated to RTM and reports the result as JSON.
 * Execute reads a segment id from the request, loads the segment and runs a fixed sequence of
 * checks, each of which throws ArgumentException on the first problem it finds. The catch turns
 * that one message into the response text, or "Success" if nothing threw. The dynamic-segment
 * checks inspect the stored query text with regular expressions, then confirm what they find
 * through organization-service lookups and entity metadata requests. The helpers share no state
 * apart from the segment-type constant, so they can run in any order.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System.Text.RegularExpressions;
using segmentMigrationplugin.Models;

namespace segmentMigrationplugin
{
    /// <summary>
    /// Plugin class with no instance fields, so every call to Execute starts from the same state.
    /// </summary>
    public class PreValidationCheck : IPlugin
    {
        /// <summary>
        /// msdyncrm_segmenttype option value treated as dynamic by Execute and SubSegmentCheck; any
        /// other value is handled as a static segment.
        /// </summary>
        const int DynamicSegmentType = 192350000;
        /// <summary>
        /// Returns a message for the first listed keyword found in the query, or an empty string,
        /// and throws ArgumentException for rule breaks inside INTERACTION blocks. After a keyword
        /// match it still scans the blocks, so a throw there wins over the returned message.
        /// </summary>
        private static string InteractionBehavioralCheck(ITracingService tracing, IOrganizationService service, string OBMQuery)
        {
            string error = "";
            var unsupportedKeywords = new HashSet<string>
            {
                "ActivityContactBlocked",
                "ActivityContactBlockedBusinessUnit",
                "ActivityContactBlockedConsent",
                "ActivityContactBlockedExternalConsent",
                "ActivityContactBlockedSuppression",
                "ActivityContactDispatched",
                "ActivityContactExpired",
                "ActivityContactProcessingFailed",
                "FormsProSurveyOpened",
                "ConfirmationRequest",
                "ConfirmationResponse",
                "CreateCrmActivityContactProcessed",
                "CreateCustomChannelActivityContactProcessed",
                "CustomChannelResponse",
                "CustomerJourneyContactRecordUpdated",
                "FormsProSurveyQuestionAnswered",
                "FormsProSurveySubmitted",
                "EmailContainsBlacklistedLinks",
                "EmailForwarded",
                "EmailSendingFailed",
                "EmailSubscriptionSubmit",
                "InvalidReplyToAddress",
                "InvalidSenderAddress",
                "LinkedInFormSubmission",
                "SegmentSubscribed",
                "SegmentUnsubscribed",
                "MissingDataAccessPrivileges",
                "OutOfEmailCredits",
                "PassThroughActivityContactProcessed",
                "RedirectLinkClicked",
                "SchedulerActivityContactProcessed",
                "DomainOwnedByDifferentOrganization",
                "DomainNotOwnedByAnyone",
                "InvalidRecipientAddress",
                "TriggerActivityContactProcessed",
                "TriggerCrmWorkflowActivityContactProcessed",
                "WebsiteClicked",
                "WebsiteVisited"
            };

            // Contains is a plain substring test, so "ActivityContactBlocked" also matches a query
            // that only uses "ActivityContactBlockedConsent"; the loop stops at the first hit.
            foreach (var key in unsupportedKeywords)
            {
                if (OBMQuery.Contains(key))
                {
                    error = "The " + key + " is not supported in RTM.Consider revising segment definition before migration.";
                    break;
                }
            }
            // Lazily captures from each "INTERACTION(" to just before the next UNION, INTERSECT or
            // EXCEPT, or to the end of the text. Singleline lets "." cross newlines. For example,
            // "INTERACTION(a).FILTER(x) UNION PROFILE(c)" yields "INTERACTION(a).FILTER(x) ".
            string interactionPattern = @"INTERACTION\(.*?(?=UNION|INTERSECT|EXCEPT|$)";
            MatchCollection interactionMatches = Regex.Matches(OBMQuery, interactionPattern, RegexOptions.Singleline);
            foreach (Match interactionMatch in interactionMatches)
            {
                // Filter pattern to capture multiple FILTER expressions
                string filterPattern = @"\.FILTER\((.*?)\)(?=\s*\.\s*(HAVING|INTERSECT|UNION|EXCEPT)|$)";
                // Regex.Match returns only the first FILTER in each block. The lazy group must end
                // at a ")" followed by ".HAVING" or a set operator, or at the end of the text, so
                // ".FILTER(a == 1 && (b == 2)).HAVING" captures "a == 1 && (b == 2)".
                Match filterMatch = Regex.Match(interactionMatch.Value, filterPattern, RegexOptions.Singleline);

                if (filterMatch.Success)
                {
                    string filterQuery = filterMatch.Groups[1].Value;
                    tracing.Trace("FIlter query" + filterQuery);
                    // Both operators only have to appear somewhere in the captured text, not next
                    // to each other.
                    if (filterQuery.Contains("&&") && filterQuery.Contains("||"))
                        throw new ArgumentException("The mix of 'AND' and 'OR' conditions are not supported in a Behavioral Interaction Block in the RTM. Consider revising segment definition before migration.");
                    // Only an operator followed by exactly one space and "(" counts as a group, so
                    // "&&(" passes this test.
                    if (filterQuery.Contains("&& (") || filterQuery.Contains("|| ("))
                        throw new ArgumentException("Including groups in a Behavioral Interaction Block is not supported in the RTM.Consider revising segment definition before migration.");
                    string journeyPattern = @"CustomerJourneyId == '([^']*)'";
                    Match journeyMatch = Regex.Match(filterQuery, journeyPattern);
                    if (journeyMatch.Success)
                    {
                        string journeyId = journeyMatch.Groups[1].Value;
                        tracing.Trace("journey ID" + journeyId);
                        // new Guid throws FormatException when the quoted value is not a GUID, and
                        // Retrieve fails for a missing journey; neither is caught here.
                        var journeyRecord = service.Retrieve("msdyncrm_customerjourney", new Guid(journeyId),
                            new ColumnSet("statuscode"));
                        int status = journeyRecord.GetAttributeValue<OptionSetValue>("statuscode").Value;
                        // The journey passes only when its statuscode equals 192350001; any other
                        // status throws.
                        if (status != 192350001)
                            throw new ArgumentException("The segment contains a Journey reference which is either not active or published, Consider making the appropriate changes before migration.");
                    }
                }

            }

            // Traced even when empty, which leaves a blank trace line.
            tracing.Trace(error);
            return error;
        }
        /// <summary>
        /// Throws when a FILTER body holds both " &amp;&amp; " and "||". Tabs and CRLF pairs are
        /// removed first so that "." can span what were separate lines; a lone "\n" still ends a
        /// match. The lookahead also accepts a closing ")", so a FILTER nested in an outer group
        /// ends at its own closer.
        /// </summary>
        private static void FilterCheck(string query)
        {
            string filterPattern = @"FILTER\((.*?)\)(?=\s*(?:INTERSECT|EXCEPT|UNION|$|\)))";
            MatchCollection filterMatches = Regex.Matches(query.Replace("\t", "").Replace("\r\n", ""), filterPattern, RegexOptions.IgnoreCase);
            // check if there is mix of AND and OR
            foreach (Match filterMatch in filterMatches)
            {
                string filterQuery = filterMatch.Groups[1].Value;
                // AND must have spaces around it to count, while OR matches with or without
                // spaces.
                if (filterQuery.Contains(" && ") && filterQuery.Contains("||"))
                    throw new ArgumentException("The mix of 'AND' and 'OR' conditions are not supported in a single block in the RTM. Consider revising segment definition before migration.");
            }
        }
        /// <summary>
        /// Looks up a segment by its query name through FetchXML. SecurityElement.Escape keeps
        /// quotes and ampersands in the name from breaking the condition attribute. Matches are
        /// ordered by segment name and the first one is used; with no match, entityList[0] throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static OBMEntity GetSegmentByQueryName(IOrganizationService service, string SegmentQueryName)
        {
            string fetch = "<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>\r\n                                <entity name='msdyncrm_segment'>\r\n                                <attribute name='msdyncrm_segmentname'/>\r\n                                <attribute name='msdyncrm_segmentqueryname'/>\r\n                                <attribute name='msdyncrm_segmentid'/>\r\n                                <attribute name='msdyncrm_segmentquery'/>\r\n                                <attribute name='msdyncrm_segmenttype'/>\r\n                                <attribute name='msdyncrm_segmentsize'/>\r\n                                <order attribute='msdyncrm_segmentname' descending='false'/>\r\n                                <filter type='and'>\r\n                                <condition attribute='msdyncrm_segmentqueryname' operator='eq' value='" + System.Security.SecurityElement.Escape(SegmentQueryName) + "'/>\r\n                                </filter>\r\n                                </entity>\r\n                                </fetch>";
            EntityCollection entityList = service.RetrieveMultiple(new FetchExpression(fetch));
            return new OBMEntity(entityList[0]);
        }
        /// <summary>
        /// For each SEGMENT(name) reference, resolves the referenced segment by query name. If it
        /// is the segment being checked, the result is the circular-reference message. If it is a
        /// dynamic segment whose own query contains "SEGMENT", the result is the multilevel
        /// message. The first problem found ends the scan; otherwise an empty string is returned.
        /// </summary>
        private static string SubSegmentCheck(ITracingService tracing, IOrganizationService service, string OBMQuery, Guid obmSegmentId)
        {
            tracing.Trace("Inside the sub segment block");
            string error = "";
            List<string> subsegments = new List<string>();
            // The lazy group stops at the first ")", so the captured name cannot contain
            // parentheses.
            string segmentPattern = @"SEGMENT\((.*?)\)";
            MatchCollection segmentMatches = Regex.Matches(OBMQuery, segmentPattern);
            foreach (Match segmentMatch in segmentMatches)
            {
                OBMEntity subSegment = GetSegmentByQueryName(service, segmentMatch.Groups[1].Value);
                if (obmSegmentId != new Guid(subSegment.SegmentId))
                {
                    var subSegmentRecord = service.Retrieve("msdyncrm_segment", new Guid(subSegment.SegmentId)
                        , new ColumnSet("msdyncrm_segmentquery", "msdyncrm_segmenttype"));
                    string queryOfSubSegment = subSegmentRecord.GetAttributeValue<string>("msdyncrm_segmentquery");
                    int typeOfSubSegment = subSegmentRecord.GetAttributeValue<OptionSetValue>("msdyncrm_segmenttype").Value;
                    tracing.Trace(queryOfSubSegment);
                    // The && short-circuits, so a static sub-segment is accepted without its query
                    // being inspected.
                    if (typeOfSubSegment == DynamicSegmentType && queryOfSubSegment.Contains("SEGMENT"))
                    {
                        error = "The current segment is a Multilevel Segment, a feature not available in RTM. Consider removing the circular reference and republishing the segment in RTM.";
                        break;
                    }
                }
                else
                {
                    error = "RTM does not support segments that have circular entity references. Consider revising segment definition and removing the circular references before migration.";
                    break;
                }
            }
            tracing.Trace("End of the sub segment func:" + error);
            return error;
        }
        /// <summary>
        /// Returns true when the PROFILE(...) arguments name at most two distinct values. Distinct
        /// uses case-sensitive string equality, so PROFILE(contact), PROFILE(account),
        /// PROFILE(contact) gives 2 and returns true.
        /// </summary>
        private static bool SegmentDoesNotHaveTooManyEntities(string query)
        {
            string entityPattern = @"PROFILE\(([^)]+)\)";
            MatchCollection entityMatches = Regex.Matches(query, entityPattern);
            List<string> entityNames = new List<string>();
            foreach (Match entityMatch in entityMatches)
            {
                entityNames.Add(entityMatch.Groups[1].Value);
            }
            int distinctTypes = entityNames.Distinct().Count();
            if (distinctTypes <= 2) return true;
            else return false;
        }
        /// <summary>
        /// Finds the schema name of a relationship that uses columnName as the referencing
        /// attribute and points at entity2Name, or returns an empty string. Pass 0 reads
        /// entityName's relationship metadata. Pass 1 reads entity2Name's metadata and looks for
        /// relationships that point back at entityName.
        /// </summary>
        private static string GetEntityRelationShipNameUsingColumnName(IOrganizationService service, string entityName, string columnName, string entity2Name)
        {
            int result = 0;
            string errorMessage = string.Empty;
            RetrieveEntityResponse retrieveEntityResponse = null;
            Microsoft.Xrm.Sdk.Metadata.RelationshipMetadataBase relationShipMetaData = null;
            RetrieveEntityRequest retrieveEntityRequest = new RetrieveEntityRequest();

            for (int i = 0; i <= 1; i++)
            {
                result = 0;
                try
                {
                    if (i == 1)
                    {
                        retrieveEntityRequest.RetrieveAsIfPublished = false;
                        retrieveEntityRequest.LogicalName = entity2Name;
                        retrieveEntityRequest.EntityFilters = Microsoft.Xrm.Sdk.Metadata.EntityFilters.Relationships;
                        retrieveEntityResponse = service.Execute(retrieveEntityRequest) as RetrieveEntityResponse;
                        // The swap happens before the SingleOrDefault calls below run, so in pass
                        // 1 those calls match relationships whose ReferencedEntity is the original
                        // entityName.
                        entity2Name = entityName;
                    }
                    else // 0
                    {
                        retrieveEntityRequest.RetrieveAsIfPublished = false;
                        // Fetching the Relationships for an Entity.
                        retrieveEntityRequest.LogicalName = entityName;
                        retrieveEntityRequest.EntityFilters = Microsoft.Xrm.Sdk.Metadata.EntityFilters.Relationships;
                        retrieveEntityResponse = service.Execute(retrieveEntityRequest) as RetrieveEntityResponse;
                    }
                }
                catch (Exception e)
                {
                    // Pass 1 still runs after a failed pass 0, because relationShipMetaData is
                    // still null.
                    errorMessage = errorMessage + e.Message;
                    // A failed metadata request skips only this pass's lookup.
                    result = 1;
                }

                if (result == 0)
                {
                    try
                    {
                        // SingleOrDefault throws InvalidOperationException when more than one
                        // relationship matches; the catch treats that the same as no match.
                        relationShipMetaData = retrieveEntityResponse.EntityMetadata.ManyToOneRelationships.SingleOrDefault(r =>
                       r.ReferencingAttribute == columnName &&
                       r.ReferencedEntity == entity2Name);
                    }
                    catch (Exception e)
                    {
                        errorMessage = errorMessage + e.Message;
                        relationShipMetaData = null;
                    }

                    if (relationShipMetaData == null)
                    {
                        try
                        {
                            // Falls back to the one-to-many relationships with the same attribute
                            // and target test.
                            relationShipMetaData =
                            retrieveEntityResponse.EntityMetadata.OneToManyRelationships.SingleOrDefault(r =>
                            r.ReferencingAttribute == columnName &&
                            r.ReferencedEntity == entity2Name);
                        }
                        catch (Exception e)
                        {
                            errorMessage = errorMessage + e.Message;
                            relationShipMetaData = null;
                        }
                    }
                }

                // Stops after the first pass that finds a match, so pass 1 runs only when pass 0
                // found nothing.
                if (relationShipMetaData != null)
                {
                    break;
                }
            }

            if (relationShipMetaData == null)
                return string.Empty;
            else
                return relationShipMetaData.SchemaName;
        }
        /// <summary>
        /// For each Relate(alias, entity) call, works out a column name and a related entity from
        /// the alias text and checks that a relationship exists through metadata. Throws
        /// ArgumentException naming the alias when none is found.
        /// </summary>
        private static void SegmentContainsValidRelationship(ITracingService tracing, IOrganizationService service, string query)
        {
            // Group 1 is the first argument up to the first comma; group 2 is the second argument
            // up to the next comma or parenthesis.
            string relatePattern = @"Relate\(([^,]+?),\s*([^,()]+)";
            MatchCollection relateMatches = Regex.Matches(query, relatePattern, RegexOptions.IgnoreCase);

            foreach (Match relateMatch in relateMatches)
            {
                string aliasName = relateMatch.Groups[1].Value;
                // Removes a trailing "_digits" suffix, so "contact_1" becomes "contact".
                string originalEntityName = Regex.Replace(relateMatch.Groups[2].Value, @"_\d+$", "").Trim();
                string[] aliasComponents = aliasName.Split(',')[0].Split('_').ToArray();
                int n = aliasComponents.Length;
                string columnName = aliasComponents[n - 1];
                // Assumes the alias starts with the entity name and ends with the column. For
                // alias "contact_account_parentcustomerid" (32 characters) and entity "contact",
                // Substring(7, 32 - (16 + 7)) gives "_account_", which is trimmed to "account". A
                // shorter alias makes Substring throw ArgumentOutOfRangeException.
                string entity2Name = aliasName.Substring(originalEntityName.Length, aliasName.Length - (columnName.Length + originalEntityName.Length));
                entity2Name = entity2Name.Trim('_').Trim(' ');
                string relationShipName = string.Empty;
                if (aliasName.Contains("_" + originalEntityName + "_")) // if foreign entity also contains the original entity
                {
                    // With alias "account_contact_primarycontactid" and entity "contact", the
                    // split gives entity2Name "account" and columnName "primarycontactid"; this
                    // branch makes only one lookup.
                    string[] parts = aliasName.Split(new string[] { "_" + originalEntityName + "_" }, StringSplitOptions.None);
                    entity2Name = parts[0];
                    columnName = parts[1];
                    relationShipName = GetEntityRelationShipNameUsingColumnName(service, originalEntityName, columnName, entity2Name);
                }
                else
                {
                    // The second attempt covers columns that contain one underscore. For alias
                    // "contact_lead_new_field", attempt 0 tries column "field" with entity
                    // "lead_new", and attempt 1 tries column "new_field" with entity "lead".
                    for (int i = 0; i <= 1; i++)
                    {
                        if (i == 1) // if failed in 0 
                        {
                            columnName = aliasComponents[n - 2].Trim() + "_" + columnName.Trim(); // bizible_contact_c
                            // Replace removes every occurrence of the entity and column text, not
                            // just the leading prefix and trailing suffix.
                            entity2Name = aliasName.Split(',')[0].Replace(originalEntityName, string.Empty).Replace(columnName, string.Empty);
                            entity2Name = entity2Name.Trim('_');
                        }

                        if (relationShipName == string.Empty)
                        {
                            relationShipName = GetEntityRelationShipNameUsingColumnName(service, originalEntityName, columnName, entity2Name);
                            if (relationShipName != string.Empty)
                            {
                                break;
                            }
                        }
                    }
                }

                if (relationShipName == string.Empty)
                    throw new ArgumentException("There does not exist a relationship comprising " + relateMatch.Groups[1].Value + ", Please review and try migrating again.");
            }
        }
        /// <summary>
        /// Reads the segment id, runs the checks inside one try block, and writes a JSON
        /// PreValidationResponse to the output parameter. MainResponse holds either "Success" or
        /// the first error message.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            ITracingService tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            var serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // Calls made through this service run as the calling user, so the retrievals follow
            // that user's privileges.
            var service = serviceFactory.CreateOrganizationService(context.UserId);

            // Parsing and the Retrieve below sit outside the try block, so a malformed id or a
            // missing record surfaces as a plugin failure instead of a JSON response.
            Guid obmSegmentId = new Guid(context.InputParameters["zenlavo_PreValidationRequest"].ToString());
            tracer.Trace(obmSegmentId.ToString());
            var obmSegment = service.Retrieve("msdyncrm_segment", obmSegmentId,
                new ColumnSet("msdyncrm_segmentquery", "msdyncrm_segmentname", "msdyncrm_segmenttype", "msdyncrm_segmentid", "msdyncrm_segmentsize"));
            tracer.Trace(obmSegment.ToString());
            OBMEntity segObj = new OBMEntity(obmSegment);
            string errors = "";

            PreValidationResponse response = new PreValidationResponse();
            // Stays "Static Segment" unless the type equals DynamicSegmentType.
            response.SegmentType = "Static Segment";
            int typeOfSegment = segObj.SegmentType.Value;
            if (typeOfSegment == DynamicSegmentType)
                response.SegmentType = "Dynamic Segment";
            int sizeOfSegment = segObj.SegmentSize;
            // Each check throws on its first problem, so the checks after it do not run and only
            // one message is reported. The relationship check runs before the INTERACTION, SEGMENT
            // and TRAVERSE text checks.
            try
            {
                // A static segment of size 100 or more fails; dynamic segments skip the size rule.
                if (sizeOfSegment >= 100 && typeOfSegment != DynamicSegmentType)
                    throw new ArgumentException("This segment contains more than 100 static members which is not supported in RTM. Consider changing to a dynamic segment before migration.");
                if (typeOfSegment == DynamicSegmentType)
                {
                    tracer.Trace("Inside the dynamic func");
                    response.SegmentType = "Dynamic Segment";
                    string query = segObj.SegmentQuery;
                    // Also lets metadata and Substring exceptions through, and their messages
                    // become the response text.
                    SegmentContainsValidRelationship(tracer, service, query);
                    // Behavioral Interaction Check
                    if (segObj.SegmentQuery.Contains("INTERACTION"))
                        throw new ArgumentException("The segment contains Behavioral Interaction which is not supported in the RTM. Consider revising it and remigrating the segment.");
                    //Sub Segment Check
                    if (query.Contains("SEGMENT"))
                    {
                        // SubSegmentCheck runs again for the trace and for the exception, and each
                        // run repeats its lookups; the message thrown comes from the last run.
                        if (!string.IsNullOrEmpty(SubSegmentCheck(tracer, service, query, obmSegmentId)))
                        {
                            tracer.Trace(SubSegmentCheck(tracer, service, query, obmSegmentId));
                            throw new ArgumentException(SubSegmentCheck(tracer, service, query, obmSegmentId));
                        }
                    }
                    tracer.Trace("sub segment check");
                    // Traverse Keyword check
                    if (query.Contains("TRAVERSE"))
                    {
                        // Case-sensitive substring test, so lowercase "traverse" is not caught.
                        throw new ArgumentException("This segment contains \'TRAVERSE\' keyword in the definition, a feature not available in RTM. Consider removing it and republishing the segment in RTM.");
                    }
                    tracer.Trace("Traverse check");
                }
            }
            catch (Exception e1)
            {
                // errors starts empty and at most one exception is caught, so it holds a single
                // message.
                errors = errors + e1.Message;
            }
            if (errors == null || errors.Length == 0)
            {
                // Callers can tell a passing segment apart only by this literal value.
                errors = "Success";
            }
            response.SegmentName = segObj.SegmentName;
            response.MainResponse = errors;
            response.SegmentId = obmSegmentId.ToString();
            tracer.Trace(response.SegmentId);
            // JsonSerializer writes the public properties of PreValidationResponse, and the
            // resulting string is the plugin's only output.
            string responsefinal = System.Text.Json.JsonSerializer.Serialize(response);
            context.OutputParameters["zenlavo_PreValidationResponse"] = responsefinal;
        }
    }
}
