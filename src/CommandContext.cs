#nullable disable
using static CadDash.SignItems;

namespace CadDash
{
    /// <summary>
    /// Holds per-execution state set by the GUI before invoking a command.
    /// GUI-run always sets RunFromGui = true. Typed commands leave it false.
    /// </summary>
    internal static class CommandContext
    {
        /// <summary>
        /// Set by the GUI before it starts a command; typed commands leave it false.
        /// </summary>
        internal static bool RunFromGui { get; set; }
        /// <summary>
        /// Choices made in the GUI for the next command run.
        /// </summary>
        public static SignItem SelectedSignItem { get; set; }
        public static string SelectedLineType { get; set; }
    }
}
