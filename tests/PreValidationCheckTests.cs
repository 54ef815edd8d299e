/*
 * Checks the verdict of the pre-validation plug-in. A static segment is judged by its size and a
 * dynamic segment by its query. Each dynamic case is built to break one rule, and the answer must
 * start with that rule's message. All cases share the same setup, so only the query decides which
 * rule fires.
 */
using Xunit;

namespace segmentMigrationplugin.Tests
{
    public class PreValidationCheckTests
    {
        [Fact]
        public void RejectsAStaticSegmentOfAHundredMembers()
        {
            var org = new TestOrg();
            // No member ids are given; only the stored segment size is 100.
            var response = org.PreValidate(org.Segment("Newsletter", TestOrg.Static, size: 100));

            Assert.StartsWith("This segment contains more than 100 static members", response.GetProperty("MainResponse").GetString());
            Assert.Equal("Static Segment", response.GetProperty("SegmentType").GetString());
        }

        [Theory]
        [InlineData("PROFILE(contact).Relate(account_nothing_parentcustomerid, account) INTERSECT INTERACTION(EmailOpened, e1)", "There does not exist a relationship comprising account_nothing_parentcustomerid,")]
        [InlineData("PROFILE(contact) INTERSECT INTERACTION(EmailOpened, e1)", "The segment contains Behavioral Interaction")]
        [InlineData("PROFILE(contact).TRAVERSE(contact_customer_accounts)", "This segment contains 'TRAVERSE' keyword")]
        [InlineData("PROFILE(contact) INTERSECT SEGMENT(Nested)", "The current segment is a Multilevel Segment")]
        [InlineData("PROFILE(contact) INTERSECT SEGMENT(Checked)", "RTM does not support segments that have circular entity references")]
        [InlineData("PROFILE(contact).Relate(account_contact_parentcustomerid, contact).Relate(lead_account_new_accountid, lead) INTERSECT SEGMENT(Newsletter)", "Success")]
        public void AnswersTheFirstRuleADynamicSegmentBreaks(string query, string expected)
        {
            var org = new TestOrg();
            // This registers new_account_lead so that the last case's lead_account_new_accountid
            // can be matched, while account_nothing_parentcustomerid matches no registered
            // relationship.
            org.Relationship("new_account_lead", "lead", "new_accountid", "account");
            org.Segment("Newsletter", TestOrg.Static);
            org.Segment("Nested", TestOrg.Dynamic, "PROFILE(contact) INTERSECT SEGMENT(Newsletter)");
            // The segment under test is named Checked, so SEGMENT(Checked) makes it refer to
            // itself. SEGMENT(Nested) refers to a segment that in turn refers to another.
            var id = org.Segment("Checked", TestOrg.Dynamic, query);

            var response = org.PreValidate(id);

            Assert.StartsWith(expected, response.GetProperty("MainResponse").GetString());
            Assert.Equal("Dynamic Segment", response.GetProperty("SegmentType").GetString());
        }
    }
}
