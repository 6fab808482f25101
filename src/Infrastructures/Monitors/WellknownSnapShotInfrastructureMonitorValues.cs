/*
 * Defines twenty string keys for memory-cache snapshot values. Each key is the name of a property
 * on the memory-cache snapshot interfaces with the prefix "BaseMemoryCache.", so the key and the
 * property it reports can be matched by name.
 */
namespace SydeVia.Wattle3.Infrastructures.Monitors
{
    /// <summary>
    /// Общеизвестные ключи значений снимков инфраструктурных мониторов.
    /// </summary>
    public static class WellknownSnapShotInfrastructureMonitorValues
    {
        /// <summary>
        /// Ключи значений снимков кэшей в памяти.
        /// </summary>
        public static class BaseMemoryCache
        {
            public const string Uptime = "BaseMemoryCache.Uptime";
            public const string Count = "BaseMemoryCache.Count";
            /// <summary>
            /// CountSuspectIdentities, CountNotFoundAsSuspect, CountNotAddedByLock, the three Time
            /// keys and Comments name properties found only on the update-policy snapshot
            /// interface.
            /// </summary>
            public const string CountSuspectIdentities = "BaseMemoryCache.CountSuspectIdentities";
            public const string CountRemove = "BaseMemoryCache.CountRemove";
            public const string CountFind = "BaseMemoryCache.CountFind";
            public const string CountFound = "BaseMemoryCache.CountFound";
            public const string CountNotFound = "BaseMemoryCache.CountNotFound";
            public const string CountNotFoundAsSuspect = "BaseMemoryCache.CountNotFoundAsSuspect";
            public const string CountAdd = "BaseMemoryCache.CountAdd";
            public const string CountAdded = "BaseMemoryCache.CountAdded";
            public const string CountNotAdded = "BaseMemoryCache.CountNotAdded";
            public const string CountNotAddedByLock = "BaseMemoryCache.CountNotAddedByLock";
            public const string Enabled = "BaseMemoryCache.Enabled";
            public const string CountRemovedAsExpired = "BaseMemoryCache.CountRemovedAsExpired";
            /// <summary>
            /// Matches the snapshot's string Settings property, which Program prints as it is.
            /// </summary>
            public const string Settings = "BaseMemoryCache.Settings";
            /// <summary>
            /// These three match properties of type TimeStatistics rather than counters, so each
            /// carries a count, minimum, maximum and average.
            /// </summary>
            public const string TimeAdded = "BaseMemoryCache.TimeAdded";
            public const string TimeNotAdded = "BaseMemoryCache.TimeNotAdded";
            public const string TimeNotAddedByLock = "BaseMemoryCache.TimeNotAddedByLock";
            public const string Comments = "BaseMemoryCache.Comments";
            public const string CountActiveStartScanForExpiredItems = "BaseMemoryCache.CountActiveStartScanForExpiredItems";
        }
    }
}
