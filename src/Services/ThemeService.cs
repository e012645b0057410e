/*
 * Declares six outcome values for context menu operations and the two theme identifiers, "light"
 * and "dark", as string constants.
 */
using System.Windows.Forms;

namespace ElsaNex.Services
{
    public enum ContextMenuOutcome
    {
        AlreadyInstalled,
        Created,
        Repaired,
        Removed,
        NotFound,
        Failed
    }

    public static class ThemeService
    {
        public const string Light = "light";
        public const string Dark  = "dark";
    }
}
