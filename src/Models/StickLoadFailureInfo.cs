namespace DorroRen.Models
{
    /// <summary>
    /// Wire strings + flyer-facing text for <see cref="StickLoadFailure"/>. Lives here, not on the
    /// enum, so code in <c>Models</c> can reach the same mapping the app uses to send a stop
    /// request. The wire string is snake_case and is matched exactly by the receiving handler.
    /// </summary>
    public static class StickLoadFailureInfo
    {
        /// <summary>
        /// Any value without its own arm maps to "write_error", so an enum member added later will
        /// travel as a write error until it gets a string here and a matching arm in FromWire.
        /// </summary>
        public static string WireCode(this StickLoadFailure f) => f switch
        {
            StickLoadFailure.Cancelled => "cancelled_by_user",
            StickLoadFailure.Disconnected => "disconnected",
            StickLoadFailure.AccessDenied => "stick_access_denied",
            StickLoadFailure.WriteError => "write_error",
            StickLoadFailure.ValidationFailed => "validation_failed",
            _ => "write_error",
        };

        /// <summary>
        /// The inverse of <see cref="WireCode"/>. Unknown strings fall back to <c>WriteError</c>.
        /// </summary>
        public static StickLoadFailure FromWire(string code) => code switch
        {
            "cancelled_by_user" => StickLoadFailure.Cancelled,
            "disconnected" => StickLoadFailure.Disconnected,
            "stick_access_denied" => StickLoadFailure.AccessDenied,
            "write_error" => StickLoadFailure.WriteError,
            "validation_failed" => StickLoadFailure.ValidationFailed,
            _ => StickLoadFailure.WriteError,
        };

        /// <summary>
        /// Short heading text; Advice supplies the next step. Values without an arm get the generic
        /// "Load failed".
        /// </summary>
        public static string Title(this StickLoadFailure f) => f switch
        {
            StickLoadFailure.Cancelled => "Load cancelled",
            StickLoadFailure.Disconnected => "Stick disconnected during load",
            StickLoadFailure.AccessDenied => "Couldn't write to this stick",
            StickLoadFailure.WriteError => "Load failed while writing",
            StickLoadFailure.ValidationFailed => "Verification failed",
            _ => "Load failed",
        };

        /// <summary>
        /// Cancelled still warns that the stick holds no valid cycle, because a stopped load leaves
        /// it unusable rather than restored.
        /// </summary>
        public static string Advice(this StickLoadFailure f) => f switch
        {
            StickLoadFailure.Cancelled =>
                "The stick was left without a valid cycle. Load it again before flying.",

            StickLoadFailure.Disconnected =>
                "The stick was removed or lost its connection mid-load. Reinsert it and try again.",

            StickLoadFailure.AccessDenied =>
                "This stick appears to be write-protected or blocked. Check the physical "
                + "write-lock switch on the stick, and make sure Windows Controlled Folder "
                + "Access or your security software isn't blocking writes to removable drives. "
                + "Then try again.",

            StickLoadFailure.WriteError =>
                "Check the stick isn't full or failing, then try again. The Log has details.",

            StickLoadFailure.ValidationFailed =>
                "Files read back from the stick didn't match what was written. Try again. "
                + "If it repeats, the stick may be failing; use a different one.",

            _ => "Please try again.",
        };

        /// <summary>
        /// True when this failure stops every stick in the batch rather than just one.
        /// </summary>
        public static bool IsGlobal(this StickLoadFailure f) => f == StickLoadFailure.Disconnected;
    }
}
