using Microsoft.Xrm.Sdk;

namespace segmentMigrationplugin.Models
{
    /// <summary>
    /// Shape of the JSON written to zenlavo_Response.
    /// </summary>
    public class MainMigration
    {
        public string MainResponse { get; set; }
        public string MainSegmentId { get; set; }
    }
}
