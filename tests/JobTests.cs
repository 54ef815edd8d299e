/*
 * Runs the pre-validation and migration plug-ins end to end on a TestOrg. Each test builds a
 * static segment, and often also a dynamic segment whose query refers to the static one by its
 * query name. It then runs one plug-in on one segment id and reads the JSON answer. The migration
 * tests also look up the msdynmkt_segment and msdynmkt_segmentdefinition records that the run
 * wrote to the same in-memory store, so they check both the answer and the data. Each test makes
 * its own TestOrg, which keeps their records apart.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Xunit;

namespace segmentMigrationplugin.Tests
{
    public class JobTests
    {
        /// <summary>
        /// SEGMENT(Newsletter) names the static segment by its query name, which TestOrg forms by
        /// removing the spaces from the segment name. Migration is expected to rewrite both the
        /// relationship name and the c1 alias, as the assertion in MigratesADynamicSegment shows.
        /// </summary>
        private const string Query = "PROFILE(contact, c1).FILTER(c1.address1_city == 'Seattle').Relate(account_contact_parentcustomerid, account_2) INTERSECT SEGMENT(Newsletter)";

        [Fact]
        public void PreValidatesADynamicSegment()
        {
            var org = new TestOrg();
            org.Segment("Newsletter", TestOrg.Static, size: 3);
            var id = org.Segment("Seattle Contacts", TestOrg.Dynamic, Query);

            var response = org.PreValidate(id);

            Assert.Equal("Success", response.GetProperty("MainResponse").GetString());
            Assert.Equal("Seattle Contacts", response.GetProperty("SegmentName").GetString());
            Assert.Equal(id.ToString(), response.GetProperty("SegmentId").GetString());
            Assert.Equal("Dynamic Segment", response.GetProperty("SegmentType").GetString());
        }

        [Fact]
        public void MigratesADynamicSegment()
        {
            var org = new TestOrg();
            // The test makes 201 contacts, and the last assertion expects every one of the 201 ids
            // to reach msdynmkt_includedmembers in the sub-segment's definition.
            var members = Enumerable.Range(0, 201).Select(i => org.Contact("Contact " + i)).ToArray();
            org.Segment("Newsletter", TestOrg.Static, size: members.Length, members: members);
            var id = org.Segment("Seattle Contacts", TestOrg.Dynamic, Query);

            var response = org.Migrate(id);

            Assert.Equal("Success", response.GetProperty("MainResponse").GetString());
            var segments = org.All("msdynmkt_segment");
            var subSegment = segments.Single(s => (string)s["msdynmkt_displayname"] == "Migrated - Newsletter");
            var segment = segments.Single(s => (string)s["msdynmkt_displayname"] == "Migrated - Seattle Contacts");
            Assert.Equal(segment.Id.ToString(), response.GetProperty("MainSegmentId").GetString());
            // The test expects type 11 for a migrated dynamic segment; MigratesAStaticSegment
            // expects 10 for a static one.
            Assert.Equal(11, segment.GetAttributeValue<OptionSetValue>("msdynmkt_type").Value);
            // msdynmkt_sourcesegmentuid holds the definition's id as a string, and that is how a
            // segment is tied to its definition.
            var definition = org.Service.Retrieve("msdynmkt_segmentdefinition", new Guid((string)segment["msdynmkt_sourcesegmentuid"]), new ColumnSet(true));
            // The expected rewrite drops the c1 alias and the c1. prefix. It turns
            // account_contact_parentcustomerid into contact_customer_accounts, the relationship
            // TestOrg registers on contact.parentcustomerid. It turns SEGMENT(Newsletter) into
            // SEGMENT_CJO_ID_ followed by the sub-segment's id as 32 hex digits without hyphens.
            Assert.Equal("PROFILE(contact).FILTER(address1_city == 'Seattle').Relate(contact_customer_accounts, account_2) INTERSECT SEGMENT(SEGMENT_CJO_ID_" + subSegment.Id.ToString("N") + ")",
                definition["msdynmkt_segmentquery"]);
            Assert.Equal(15, definition["msdynmkt_segmentrefreshintervalminutes"]);
            Assert.Equal(false, definition["msdynmkt_disablesegmentrefresh"]);
            Assert.Equal(2, org.All("msdynmkt_segmentdefinition").Count);
            var subDefinition = org.Service.Retrieve("msdynmkt_segmentdefinition", new Guid((string)subSegment["msdynmkt_sourcesegmentuid"]), new ColumnSet(true));
            Assert.Equal(201, ((string)subDefinition["msdynmkt_includedmembers"]).Split(',').Length);
        }

        [Fact]
        public void MigratesAStaticSegment()
        {
            var org = new TestOrg();
            var nancy = org.Contact("Nancy Davolio");
            var andrew = org.Contact("Andrew Fuller");
            var id = org.Segment("Newsletter", TestOrg.Static, size: 2, members: new[] { nancy, andrew });

            var response = org.Migrate(id);

            Assert.Equal("Success", response.GetProperty("MainResponse").GetString());
            var segment = org.All("msdynmkt_segment").Single();
            Assert.Equal(segment.Id.ToString(), response.GetProperty("MainSegmentId").GetString());
            Assert.Equal("Migrated - Newsletter", segment["msdynmkt_displayname"]);
            Assert.Equal(10, segment.GetAttributeValue<OptionSetValue>("msdynmkt_type").Value);
            var definition = org.All("msdynmkt_segmentdefinition").Single();
            Assert.Equal(definition.Id.ToString(), segment["msdynmkt_sourcesegmentuid"]);
            // The expected order is andrew then nancy, the reverse of the order they were passed
            // in, which matches sorting by full name.
            Assert.Equal(andrew + "," + nancy, definition["msdynmkt_includedmembers"]);
            // A static segment is expected to get an empty query and a disabled refresh, whereas
            // the dynamic segment gets a 15-minute refresh.
            Assert.Equal("", definition["msdynmkt_segmentquery"]);
            Assert.Equal(true, definition["msdynmkt_disablesegmentrefresh"]);
        }

        [Fact]
        public void MigratingAgainUpdatesTheDefinition()
        {
            var org = new TestOrg();
            var nancy = org.Contact("Nancy Davolio");
            var id = org.Segment("Newsletter", TestOrg.Static, size: 1, members: nancy);
            var first = org.Migrate(id).GetProperty("MainSegmentId").GetString();
            var andrew = org.Contact("Andrew Fuller");
            // The test writes the stored member list directly, so the second run sees an extra
            // member while nothing else about the segment changes.
            org.Service.Records.Single(e => e.Id == id)["msdyncrm_segmentmemberids"] = nancy + "," + andrew;

            var response = org.Migrate(id);

            Assert.Equal("Success", response.GetProperty("MainResponse").GetString());
            // The second run must update the existing records in place: the same segment id, still
            // only one segment, and the new member list in the one definition.
            Assert.Equal(first, response.GetProperty("MainSegmentId").GetString());
            Assert.Single(org.All("msdynmkt_segment"));
            Assert.Equal(andrew + "," + nancy, org.All("msdynmkt_segmentdefinition").Single()["msdynmkt_includedmembers"]);
        }
    }
}
