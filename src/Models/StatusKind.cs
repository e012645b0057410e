/*
 * Names five status kinds, with Neutral first and therefore the default value.
 */
namespace ElsaNex.Models
{
    public enum StatusKind
    {
        Neutral,
        Busy,
        Success,
        Warning,
        Danger
    }
}
