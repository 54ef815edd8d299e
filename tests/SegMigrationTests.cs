/*
 * Covers how the migration plug-in reports failures and reuses earlier work. The cases are a
 * segment it cannot translate, a segment that is missing, a create or update that TestOrg makes
 * fail, and a sub-segment that was already migrated. Each test reads MainResponse and
 * MainSegmentId from the JSON answer. Where it matters, the test also checks which msdynmkt
 * records were left in the store.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace segmentMigrationplugin.Tests
{
    public class SegMigrationTests
    {
        /// <summary>
        /// Both a null query and a query naming an unregistered relationship are expected to stop
        /// migration before anything is created, so the store must end with no new definitions or
        /// segments.
        /// </summary>
        [Theory]
        [InlineData(null, "Segment isn't valid for migration")]
        [InlineData("PROFILE(contact).Relate(account_nothing_parentcustomerid, account)", "There does not exisit a relationship comprising account_nothing_parentcustomerid,")]
        public void RefusesADynamicSegmentItCannotTranslate(string query, string expected)
        {
            var org = new TestOrg();
            var response = org.Migrate(org.Segment("Seattle Contacts", TestOrg.Dynamic, query));

            Assert.StartsWith(expected, response.GetProperty("MainResponse").GetString());
            Assert.Equal("", response.GetProperty("MainSegmentId").GetString());
            Assert.Empty(org.All("msdynmkt_segmentdefinition"));
            Assert.Empty(org.All("msdynmkt_segment"));
        }

        /// <summary>
        /// Migrating a dynamic segment with one static sub-segment makes four creates. Whichever of
        /// them fails, the answer must be 'Create failed' with an empty segment id.
        /// </summary>
        [Theory]
        [InlineData("Create 1")] // the sub-segment's definition
        [InlineData("Create 2")] // the sub-segment
        [InlineData("Create 3")] // the definition
        [InlineData("Create 4")] // the segment
        public void ReportsAFailedCreateAndMakesNoSegmentWithoutADefinition(string failingRequest)
        {
            var org = new TestOrg { FailingRequest = failingRequest };
            org.Segment("Newsletter", TestOrg.Static);
            var id = org.Segment("Seattle Contacts", TestOrg.Dynamic, "PROFILE(contact, c1) INTERSECT SEGMENT(Newsletter)");

            var response = org.Migrate(id);

            Assert.Equal("Create failed", response.GetProperty("MainResponse").GetString());
            Assert.Equal("", response.GetProperty("MainSegmentId").GetString());
            // A segment created before the failure may remain, but it must not have an empty
            // source definition uid.
            Assert.DoesNotContain(org.All("msdynmkt_segment"), s => (string)s["msdynmkt_sourcesegmentuid"] == "");
        }

        [Fact]
        public void ReportsAFailedUpdate()
        {
            var org = new TestOrg();
            var id = org.Segment("Newsletter", TestOrg.Static);
            var first = org.Migrate(id).GetProperty("MainSegmentId").GetString();
            // Counts are kept per request name across both runs. 'Update 1' failing in the second
            // run shows that the first run made no update.
            org.FailingRequest = "Update 1";

            var response = org.Migrate(id);

            Assert.Equal("Update failed", response.GetProperty("MainResponse").GetString());
            // The existing segment's id is still returned when its update fails.
            Assert.Equal(first, response.GetProperty("MainSegmentId").GetString());
        }

        [Fact]
        public void ReportsASegmentThatDoesNotExist()
        {
            var id = Guid.NewGuid();
            // No segment exists with this id, so the stub's lookup raises its does-not-exist
            // fault, and the plug-in is expected to pass that message on.
            var response = new TestOrg().Migrate(id);

            Assert.Contains($"msdyncrm_segment With Id = {id} Does Not Exist", response.GetProperty("MainResponse").GetString());
        }

        [Fact]
        public void TranslatesASecondTryTokenAndReusesAMigratedSubSegment()
        {
            var org = new TestOrg();
            org.Relationship("new_account_lead", "lead", "new_accountid", "account");
            org.Segment("Newsletter", TestOrg.Static);
            // A segment already named 'Migrated - Newsletter' stands in for an earlier migration.
            // The expected query points at its id, and only one new segment is made, giving two in
            // all.
            var migrated = org.Service.Add(new Entity("msdynmkt_segment", Guid.NewGuid()) { ["msdynmkt_displayname"] = "Migrated - Newsletter" }).Id;
            // lead_account_new_accountid is expected to become the new_account_lead relationship
            // registered above, and the l1 alias is expected to be dropped.
            var id = org.Segment("Leads", TestOrg.Dynamic, "PROFILE(lead, l1).Relate(lead_account_new_accountid, lead) INTERSECT SEGMENT(Newsletter)");

            var response = org.Migrate(id);

            Assert.Equal("Success", response.GetProperty("MainResponse").GetString());
            Assert.Equal(2, org.All("msdynmkt_segment").Count);
            Assert.Equal("PROFILE(lead).Relate(new_account_lead, lead) INTERSECT SEGMENT(SEGMENT_CJO_ID_" + migrated.ToString("N") + ")",
                org.All("msdynmkt_segmentdefinition").Single()["msdynmkt_segmentquery"]);
        }
    }
}
