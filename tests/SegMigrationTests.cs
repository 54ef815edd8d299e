using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace segmentMigrationplugin.Tests
{
    public class SegMigrationTests
    {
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

        [Fact]
        public void ReportsASegmentThatDoesNotExist()
        {
            var id = Guid.NewGuid();
            var response = new TestOrg().Migrate(id);

            Assert.Contains($"msdyncrm_segment With Id = {id} Does Not Exist", response.GetProperty("MainResponse").GetString());
        }

        [Fact]
        public void TranslatesASecondTryTokenAndReusesAMigratedSubSegment()
        {
            var org = new TestOrg();
            org.Relationship("new_account_lead", "lead", "new_accountid", "account");
            org.Segment("Newsletter", TestOrg.Static);
            var migrated = org.Service.Add(new Entity("msdynmkt_segment", Guid.NewGuid()) { ["msdynmkt_displayname"] = "Migrated - Newsletter" }).Id;
            var id = org.Segment("Leads", TestOrg.Dynamic, "PROFILE(lead, l1).Relate(lead_account_new_accountid, lead) INTERSECT SEGMENT(Newsletter)");

            var response = org.Migrate(id);

            Assert.Equal("Success", response.GetProperty("MainResponse").GetString());
            Assert.Equal(2, org.All("msdynmkt_segment").Count);
            Assert.Equal("PROFILE(lead).Relate(new_account_lead, lead) INTERSECT SEGMENT(SEGMENT_CJO_ID_" + migrated.ToString("N") + ")",
                org.All("msdynmkt_segmentdefinition").Single()["msdynmkt_segmentquery"]);
        }
    }
}
