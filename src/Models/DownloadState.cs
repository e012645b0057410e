/*
 * Lists download states, with Idle first and therefore the default value.
 */
namespace ElsaNex.Models
{
    public enum DownloadState
    {
        Idle,
        Connecting,
        Downloading,
        Verifying,
        Completed,
        Failed,
        Canceled,
        Running,
        Queued
    }
}
