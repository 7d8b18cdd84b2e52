using System.Collections.Generic;

namespace DorroRen.Models
{
    // The computed disk strategy for a sync, per drive. Normal when the cycle fits (Mode
    // Normal, no window). Otherwise a plan whose Window (bytes) is what the drive can hold.
    public sealed record DiskPlan(DiskMode Mode, long Window, HashSet<string> KeepPaths)
    {
        /// <summary>
        /// A single shared instance; its KeepPaths set compares paths case-insensitively. Callers
        /// adding to that set would change it for every later user of Normal.
        /// </summary>
        public static DiskPlan Normal { get; } = new(DiskMode.Normal, 0, new HashSet<string>(System.StringComparer.OrdinalIgnoreCase));

        /// <summary>
        /// Any mode other than Normal is treated as low space.
        /// </summary>
        public bool IsLowSpace => Mode != DiskMode.Normal;
    }
}
