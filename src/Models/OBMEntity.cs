/*
 * Copies the old segment record's columns into typed properties once, in the constructor, and
 * derives from the segment name the display name used for the migrated segment.
 */
using System;
using Microsoft.Xrm.Sdk;

namespace segmentMigrationplugin.Models
{
    public class OBMEntity
    {
        public string SegmentName { get; set; }
        public OptionSetValue SegmentType { get; set; }
        public string SegmentQueryName { get; set; }
        public int SegmentSize { get; set; }
        public string SegmentQuery { get; set; }
        public string SegmentId { get; set; }

        //RTM Based Fields
        public string RTMName
        {
            get
            {
                // A segment named "Spring list" gives "Migrated - Spring list"; the migration
                // looks up existing segments by this exact name.
                return "Migrated - " + this.SegmentName;
            }

        }
        public OBMEntity(Entity obmEntity)
        {
            this.SegmentType = obmEntity.GetAttributeValue<OptionSetValue>("msdyncrm_segmenttype");
            this.SegmentQueryName = obmEntity.GetAttributeValue<string>("msdyncrm_segmentqueryname");
            // GetAttributeValue returns the type's default when the column is absent, so a missing
            // size reads as 0.
            this.SegmentSize = obmEntity.GetAttributeValue<int>("msdyncrm_segmentsize");
            this.SegmentQuery = obmEntity.GetAttributeValue<string>("msdyncrm_segmentquery");
            this.SegmentName = obmEntity.GetAttributeValue<string>("msdyncrm_segmentname");
            // A missing ID column becomes the all-zero Guid, formatted as a string.
            this.SegmentId = obmEntity.GetAttributeValue<Guid>("msdyncrm_segmentid").ToString();
        }

    }
}
