/*
 * Ranks log severities in ascending order, from Debug up to Error.
 */
namespace ElsaNex.Models
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warn,
        Error
    }
}
