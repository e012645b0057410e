using System;

namespace ElsaNex.Models
{
    public sealed class RecentDownload
    {
        public string Name { get; set; }
        public long SizeBytes { get; set; }
        /// <summary>Stored as UTC and shown in local time.</summary>
        public DateTime CompletedUtc { get; set; }
    }
}
