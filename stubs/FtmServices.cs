// Replaces the outside library FTM.Services: a small working replacement with only the
// members Back end calls. These are a server's shapes: plain data classes.
using System.Collections.Generic;

namespace FTM.Services
{
    /// <summary>Where a media file is uploaded to or downloaded from.</summary>
    public class Endpoint
    {
    }

    /// <summary>An online tree project as the sync service returns it.</summary>
    public class FtmSyncProject
    {
        public SyncProject Project { get; set; }
    }

    public class SyncProject
    {
        public List<SyncArtifact> Artifacts { get; set; }
        public SyncStatistics Statistics { get; set; }
    }

    public class SyncArtifact
    {
        public string AmtId { get; set; }
    }

    public class SyncStatistics
    {
        public List<string> ArtifactErrors { get; set; }
    }
}
