/*
 * One tool of the backend's tool list, deserialized by Json.NET: category and version come from
 * those JSON keys, the other fields match by name, and State and Progress are ignored so only this
 * program sets them. Describe maps a DownloadState to its label and is shared with the cloud rows.
 */
using ElsaNex.Infrastructure;
using ElsaNex.Models;
using Newtonsoft.Json;

namespace ElsaNex.ViewModels
{
    /// <summary>
    /// One tool of the backend's list, read straight from its JSON, and its download state.
    /// </summary>
    public sealed class DownloadItemViewModel
    {
        public int Index { get; set; }

        public string Name { get; set; }

        [JsonProperty("category")]
        public string CategoryText { get; set; }

        [JsonProperty("version")]
        public string VersionText { get; set; }

        /// <summary>
        /// Zero or less means unknown: the size shows "-" and the transfer skips its size check.
        /// </summary>
        public long Size { get; set; }

        /// <summary>The SHA-256 of the file in hex, where the list gives one.</summary>
        public string Sha256 { get; set; }

        public string Url { get; set; }

        public bool FirstDeploy { get; set; }

        [JsonIgnore]
        public DownloadState State { get; set; }

        [JsonIgnore]
        public double Progress { get; set; }

        public string SizeText
        {
            get { return Size > 0 ? Format.Bytes(Size) : "-"; }
        }

        public string StateText
        {
            get { return Describe(State); }
        }

        internal static string Describe(DownloadState state)
        {
            switch (state)
            {
                case DownloadState.Connecting: return "连接中";
                case DownloadState.Downloading: return "下载中";
                case DownloadState.Verifying: return "校验中";
                case DownloadState.Completed: return "已完成";
                case DownloadState.Failed: return "失败";
                case DownloadState.Canceled: return "已取消";
                case DownloadState.Running: return "运行中";
                case DownloadState.Queued: return "排队中";
                // Any other value reads as not downloaded.
                default: return "未下载";
            }
        }
    }
}
