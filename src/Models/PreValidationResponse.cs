/*
 * Plain holder of four strings: a segment's name, ID, type and a response message.
 */
using Microsoft.Xrm.Sdk;

namespace segmentMigrationplugin.Models
{
    public class PreValidationResponse
    {
        public string SegmentName { get; set; }
        public string MainResponse { get; set; }
        public string SegmentId { get; set; }
        public string SegmentType { get; set; }
    }
}
