using System;
using System.Collections.Generic;

namespace DorroRen.Models
{
    // A session is one "Update All" run. An empty activation code means only cached data
    // is used.
    public sealed class SyncSession
    {
        /// <summary>
        /// Defaults to a fresh GUID string per instance unless set by an initializer.
        /// </summary>
        public string SessionId { get; init; } = Guid.NewGuid().ToString();
        /// <summary>
        /// UTC, so timestamps compare across machines and time zones without conversion.
        /// </summary>
        public DateTime StartedAt { get; init; } = DateTime.UtcNow;
        public string ActivationCode { get; init; } = "";    // empty = clone cached data only
        // Number of files the code lists. Used for progress estimation before the first
        // downloads complete.
        public int TotalFiles { get; init; }

        // Exact bytes the code's manifest lists as downloadable. Null when no fresh manifest
        // was fetched.
        public long? TotalBytes { get; init; }

        // The shipped cycle id, e.g. "cycle-2026-04". Empty for cached-data-only sessions.
        public string CycleId { get; init; } = "";

        /// <summary>
        /// Empty by default, like ActivationCode and CycleId, for cached-data-only sessions.
        /// </summary>
        public string Sku { get; init; } = "";
        /// <summary>
        /// A new list per session, so sessions never share one Regions instance.
        /// </summary>
        public List<string> Regions { get; init; } = new();          // non-us regions the code entitles
    }
}
