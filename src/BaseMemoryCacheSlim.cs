/*
 * Wraps a Microsoft.Extensions.Caching.Memory MemoryCache that is configured once from
 * MemoryCacheSettings: an optional item limit, a compaction share taken from the fill factor, a
 * clock driven by ITimeService, and either absolute or sliding expiration. When the settings
 * enable active expiry, a MemoryCacheActive is used instead of the plain MemoryCache. Every public
 * operation first updates counters in a nested InfrastructureMonitorMemoryCache. That monitor also
 * reads the owner's private fields to build a SnapShotValues, which is wrapped in a
 * SnapShotInfrastructureMonitorMemoryCache. When caching is disabled, the inner cache stays null
 * and lookups and adds only count misses.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Internal;
using Microsoft.Extensions.Options;
using SydeVia.Wattle3.Caching.Interfaces;
using SydeVia.Wattle3.Common.Interfaces;
using SydeVia.Wattle3.DomainObjects.Interfaces;
using SydeVia.Wattle3.Infrastructures.Interfaces.Monitors;
using SydeVia.Wattle3.Infrastructures.Monitors;
using SydeVia.Wattle3.Primitives;
using SydeVia.Wattle3.Utils;

namespace SydeVia.Wattle3.Caching
{
    /// <summary>
    /// Базовый класс простого кеша.
    /// </summary>
    public abstract class BaseMemoryCacheSlim<TObject, TIdentity> : IMemoryCacheSlim<TObject, TIdentity>
    {
        #region public properties

        /// <summary>
        /// Возвращает монитор для простого кеша в памяти.
        /// </summary>
        public IInfrastructureMonitorMemoryCache InfrastructureMonitor
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => m_memoryCacheInfrastructureMonitor;
        }
        
        /// <summary>
        /// Возвращает текущее количество объектов в кеше.
        /// </summary>
        public long Count
        {
            // Reports 0 when the inner cache is null, whether caching was disabled or the cache
            // has been disposed.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => m_memoryCache?.Count ?? 0L;
        }
        
        /// <summary>
        /// Возвращает признак включения кеширования.
        /// </summary>
        public bool Enabled
        {
            // Derived from the inner cache field rather than m_enabled, so this turns false after
            // Dispose even when the settings enabled caching.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => !(m_memoryCache is null);
        }
        #endregion
        
        #region private members 
        
        /// <summary>
        /// Null when caching is disabled or after Dispose; every public operation checks it before
        /// use.
        /// </summary>
        private MemoryCache         m_memoryCache;
        /// <summary>
        /// Set only in sliding mode, where one instance is shared by every entry; in absolute mode
        /// it stays null and DoGetMemoryCacheEntryOptions builds fresh options for each add.
        /// GetValues also uses its null state to tell the two modes apart.
        /// </summary>
        private MemoryCacheEntryOptions     m_memoryCacheEntryOptions;

        private readonly ITimeService m_timeService;
        /// <summary>
        /// Assigned only in absolute mode; in sliding mode it keeps its default of zero.
        /// </summary>
        private readonly TimeSpan   m_expirationTimeout;
        private readonly MemoryCacheSettings.FoundBehaviorMode  m_foundBehavior;
        /// <summary>
        /// Null when caching is disabled; DoAdd reads SizeLimit from it.
        /// </summary>
        private readonly MemoryCacheOptions             m_memoryCacheOptions;
        /// <summary>
        /// Counters shared with derived classes, which update them directly.
        /// </summary>
        protected readonly InfrastructureMonitorMemoryCache m_memoryCacheInfrastructureMonitor;
        protected readonly bool                                m_enabled;

        #endregion
        
        #region constructor and destructor
        
        /// <summary>
        /// Конструктор.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected BaseMemoryCacheSlim([NotNull] ITimeService timeService, [NotNull] MemoryCacheSettings settings, Guid id, string name, string description, [NotNull] IExceptionPolicy exceptionPolicy)
        {
            // All arguments are validated before any field is assigned.
            if (timeService is null)
            {
                throw new ArgumentNullException(nameof(timeService));
            }
            
            if (settings is null)
            {
                ThrowsHelper.ThrowArgumentNullException(nameof(settings));
                return;
            }
            
            if (name is null)
            {
                ThrowsHelper.ThrowArgumentNullException(nameof(name));
                return;
            }
            
            if (description is null)
            {
                ThrowsHelper.ThrowArgumentNullException(nameof(description));
                return;
            }
            
            if (exceptionPolicy is null)
            {
                ThrowsHelper.ThrowArgumentNullException(nameof(exceptionPolicy));
                return;
            }
            
            m_timeService = timeService;
            // Captured once; later changes to the settings object do not affect this instance.
            m_enabled = settings.Enabled.Value;
            if (m_enabled)
            {
                m_memoryCacheOptions = new MemoryCacheOptions();
                // Without a configured polling interval, the library's default
                // ExpirationScanFrequency is kept.
                if (settings.PollingInterval is not null && settings.PollingInterval.Value.HasValue)
                {
                    m_memoryCacheOptions.ExpirationScanFrequency = settings.PollingInterval.Value.Value;
                }
                // A null MaxItems leaves the cache unbounded. When set, DoAdd gives every entry a
                // size of 1, so the limit counts items.
                m_memoryCacheOptions.SizeLimit = settings.MaxItems?.Value;
                // Converts a fill factor in percent into the fraction to compact. For example,
                // FillFactor 75 gives (100 − 75) / 100 = 0.25, so a compaction removes a quarter
                // of the entries.
                m_memoryCacheOptions.CompactionPercentage = (100d - settings.FillFactor.Value) / 100d;
                // Expiration is measured against the injected time service instead of the machine
                // clock.
                m_memoryCacheOptions.Clock = new SystemClock(m_timeService);
                if (settings.ActiveExpired.Value)
                {
                    // The active variant also receives the exception policy, and its scan count is
                    // reported in snapshots.
                    m_memoryCache = new MemoryCacheActive(m_memoryCacheOptions, exceptionPolicy);
                }
                else
                {
                    m_memoryCache = new MemoryCache(m_memoryCacheOptions);
                }
                // Absolute expiry is a fixed moment computed when an entry is added, so only the
                // timeout is kept here. Sliding expiry is the same for every entry, so one options
                // instance is built now.
                if (settings.ExpirationMode.Value == MemoryCacheSettings.ExpirationTimeoutMode.Absolute)
                {
                    m_expirationTimeout = settings.ExpirationTimeout.Value;
                }
                else
                {
                    m_memoryCacheEntryOptions = new MemoryCacheEntryOptions()
                                                .SetSlidingExpiration(settings.ExpirationTimeout.Value)
                                                .RegisterPostEvictionCallback(DoRemovedCallback);
                }
                // Controls whether a successful TryGet also removes the entry.
                m_foundBehavior = settings.FoundBehavior.Value;
            }
            // Created even when caching is disabled, so counters and snapshots still work; the
            // monitor receives this instance to read its state.
            m_memoryCacheInfrastructureMonitor = new InfrastructureMonitorMemoryCache(id, name, description, this, m_timeService);
        }
        
        ~BaseMemoryCacheSlim()
        {
            Dispose(false);
        }
        
        #endregion
        
        #region IMemoryCacheSlim

        /// <summary>
        /// Добавляет указанный объект в кеш.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Add(TIdentity identity, TObject instance)
        {
            if (instance is null)
            {
                ThrowsHelper.ThrowArgumentNullException(nameof(instance));
            }

            m_memoryCacheInfrastructureMonitor.IncrementCountAdd();
            // After Dispose the inner cache is null, so adds made then are counted as not added.
            if (m_memoryCache is null)
            {
                m_memoryCacheInfrastructureMonitor.IncrementCountNotAdded();
                return;
            }
            
            DoAdd(identity, instance);
        }
        
        /// <summary>
        /// Возвращает признак существования в кеше объекта с указанным идентификатором.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool Exists(TIdentity identity)
        {
            // Every call counts as a find, plus exactly one of found or not found.
            m_memoryCacheInfrastructureMonitor.IncrementCountFind();
            if (m_memoryCache is null)
            {
                m_memoryCacheInfrastructureMonitor.IncrementCountNotFound();
                return false;
            }

            // Unlike TryGet, this never applies the Remove found-behavior, so the entry stays in
            // the cache.
            var ret = m_memoryCache.TryGetValue(identity, out _);
            if (ret)
            {
                m_memoryCacheInfrastructureMonitor.IncrementCountFound();
                return ret;
            }
            
            m_memoryCacheInfrastructureMonitor.IncrementCountNotFound();
            return ret;
        }
        
        /// <summary>
        /// Пытается получить из кеша экземпляр объекта по указанному идентификатору.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool TryGet(TIdentity identity, out TObject instance)
        {
            m_memoryCacheInfrastructureMonitor.IncrementCountFind();
            if (m_memoryCache is null)
            {
                m_memoryCacheInfrastructureMonitor.IncrementCountNotFound();
                // The out value must be assigned on the disabled path as well.
                instance = default!;
                return false;
            }

            // Under sliding expiration, a hit also counts as an access and so extends the entry's
            // lifetime.
            if (m_memoryCache.TryGetValue(identity, out instance))
            {
                // In Remove mode a hit consumes the entry, and a second TryGet for the same
                // identity misses. The removal is counted as both a remove and a found, and its
                // eviction reason Removed keeps it out of the expired counter.
                if (m_foundBehavior == MemoryCacheSettings.FoundBehaviorMode.Remove)
                {
                    m_memoryCacheInfrastructureMonitor.IncrementCountRemove();
                    m_memoryCache.Remove(identity);
                }
                m_memoryCacheInfrastructureMonitor.IncrementCountFound();
                return true;
            }
            
            m_memoryCacheInfrastructureMonitor.IncrementCountNotFound();
            return false;
        }
        
        /// <summary>
        /// Удаляет объект с указанным идентификатором из кеша.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Remove(TIdentity identity)
        {
            // Counted even when caching is disabled or the identity is absent; the
            // null-conditional call makes it a no-op when the cache is null.
            m_memoryCacheInfrastructureMonitor.IncrementCountRemove();
            m_memoryCache?.Remove(identity);
        }
        
        #endregion   
        
        #region IDisposable
        
        public void Dispose()
        {
            Dispose(true);
            // The finalizer's cleanup has already run here, so it is suppressed.
            GC.SuppressFinalize(this);
        }
        
        protected virtual void Dispose(bool disposing)
        {
            // The field is passed by reference to the helper; this runs both for disposing true
            // and false.
            CommonWattleExtensions.SilentDisposeAndFree(ref m_memoryCache);
            // Dropping the shared sliding options makes GetValues and DoGetMemoryCacheEntryOptions
            // take their absolute-mode branches afterwards.
            m_memoryCacheEntryOptions = null;
        }
        
        #endregion
        
        #region private methods
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private MemoryCacheEntryOptions DoGetMemoryCacheEntryOptions()
        {
            // Null options mean absolute mode. The expiry moment is computed per entry: an entry
            // added at time T with a 5-minute timeout expires at T plus 5 minutes, however often
            // it is read.
            if (m_memoryCacheEntryOptions is null)
            {    
                return new MemoryCacheEntryOptions()
                    .SetAbsoluteExpiration(m_timeService.Now.Add(m_expirationTimeout))
                    .RegisterPostEvictionCallback(DoRemovedCallback);
            }
            return m_memoryCacheEntryOptions;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void DoRemovedCallback(object identity, object value, EvictionReason reason, object state)
        {
            // Re-adding an existing identity evicts the old entry with reason Replaced; this is
            // not an expiry, so it is ignored.
            if (reason == EvictionReason.Replaced)
            {
                return;
            }

            // Explicit Remove calls are already counted elsewhere. Every other reason (Expired,
            // TokenExpired, Capacity) increments the expired counter, including evictions caused
            // by the item limit.
            if (reason != EvictionReason.Removed)
            {
                m_memoryCacheInfrastructureMonitor.IncrementCountRemovedAsExpired();
            }
        }

        /// <summary>
        /// Callers must ensure the inner cache is not null; both Add overloads check this before
        /// calling.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void DoAdd(TIdentity identity, TObject instance)
        {
            // The entry is committed to the cache when it is disposed at the end of the using
            // block, so options, value and size must all be set inside it.
            using (var entry = m_memoryCache.CreateEntry(identity))
            {
                entry.SetOptions(DoGetMemoryCacheEntryOptions());
                entry.Value = instance;
                // MemoryCache rejects entries without a size once SizeLimit is set, so each entry
                // is given a size of 1 to make the limit count items.
                if (m_memoryCacheOptions.SizeLimit.HasValue)
                {
                    entry.Size = 1L;
                }
            }
            // Counted only after the entry was committed without an exception.
            m_memoryCacheInfrastructureMonitor.IncrementCountAdded();
        }
        #endregion
        
        #region protected classes
        
        /// <summary>
        /// Immutable readings of one moment. Each value is copied into a typed property and also
        /// registered under a well-known key through AddValue, so generic consumers can enumerate
        /// it.
        /// </summary>
        protected class SnapShotInfrastructureMonitorMemoryCache : BaseSnapShotInfrastructureMonitor, ISnapShotInfrastructureMonitorMemoryCache
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public SnapShotInfrastructureMonitorMemoryCache(IInfrastructureMonitor monitor, SnapShotValues values)
                :base(monitor, values.Now)
            {
                Uptime = values.Uptime;
                Count = values.Count;
                CountRemove = values.CountRemove;
                CountFind = values.CountFind;
                CountFound = values.CountFound;
                CountNotFound = values.CountNotFound;
                CountAdd = values.CountAdd;
                CountAdded = values.CountAdded;
                CountNotAdded = values.CountNotAdded;
                Enabled = values.Enabled;
                CountRemovedAsExpired = values.CountRemovedAsExpired;
                CountActiveStartScanForExpiredItems = values.CountActiveStartScanForExpiredItems;
                Settings = values.Settings;
                
                AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.Uptime, Uptime);
                AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.Count, Count);
                AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountRemove, CountRemove);
                AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountFind, CountFind);
                AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountFound, CountFound);
                AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountNotFound, CountNotFound);
                AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountAdd, CountAdd);
                AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountAdded, CountAdded);
                AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountNotAdded, CountNotAdded);
                AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.Enabled, Enabled);
                AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountRemovedAsExpired, CountRemovedAsExpired);
                AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.Settings, Settings);
                AddValue(WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountActiveStartScanForExpiredItems, CountActiveStartScanForExpiredItems);
            }
            
            #region public types
            
            /// <summary>
            /// Carries the readings gathered by GetValues into the snapshot constructor.
            /// </summary>
            public class SnapShotValues
            {
                #region public functions
                
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                public SnapShotValues(DateTimeOffset now, TimeSpan uptime, long count, long countRemove, long countFind, long countFound, long countNotFound, long countAdd, long countAdded, long countNotAdded, bool enabled, long countRemovedAsExpired, string settings, long countActiveStartScanForExpiredItems)
                {
                    Now = now;
                    Uptime = uptime;
                    Count = count;
                    CountRemove = countRemove;
                    CountFind = countFind;
                    CountFound = countFound;
                    CountNotFound = countNotFound;
                    CountAdd = countAdd;
                    CountAdded = countAdded;
                    CountNotAdded = countNotAdded;
                    Enabled = enabled;
                    CountRemovedAsExpired = countRemovedAsExpired;
                    Settings = settings;
                    CountActiveStartScanForExpiredItems = countActiveStartScanForExpiredItems;
                }
                #endregion
                
                #region public fields
                
                /// <summary>
                /// The moment the readings were taken; it is passed to the base snapshot.
                /// </summary>
                public readonly DateTimeOffset Now;
                public readonly TimeSpan Uptime;
                public readonly long Count;
                public readonly long CountRemove;
                public readonly long CountFind;
                public readonly long CountFound;
                public readonly long CountNotFound;
                public readonly long CountAdd;
                public readonly long CountAdded;
                public readonly long CountNotAdded;
                public readonly bool Enabled;
                public readonly long CountRemovedAsExpired;
                /// <summary>
                /// Human-readable description of the configuration, built by GetValues.
                /// </summary>
                public readonly string Settings;
                /// <summary>
                /// Stays zero unless the inner cache is a MemoryCacheActive.
                /// </summary>
                public readonly long CountActiveStartScanForExpiredItems;
                
                #endregion
            }
            #endregion
            #region public properties

            public TimeSpan Uptime { get; }
            public long Count { get; }
            public long CountRemove { get; }
            public long CountFind { get; }
            public long CountFound { get; }
            public long CountNotFound { get; }
            public long CountAdd { get; }
            public long CountAdded { get; }
            public long CountNotAdded { get; }
            public bool Enabled { get; }
            public long CountRemovedAsExpired { get; }
            public string Settings { get; }
            public long CountActiveStartScanForExpiredItems { get; }
            #endregion
        }

        /// <summary>
        /// Counts cache operations with Interlocked increments so concurrent calls do not lose
        /// counts. It builds snapshots by reading the owning cache's private fields directly, which
        /// the nested class is allowed to access.
        /// </summary>
        protected class InfrastructureMonitorMemoryCache : BaseInfrastructureMonitor, IInfrastructureMonitorMemoryCache
        {
            private readonly BaseMemoryCacheSlim<TObject, TIdentity>  m_owner;
            private readonly ITimeService m_timeService;
            private long m_countRemove;
            private long m_countFind;
            private long m_countFound;
            private long m_countNotFound;
            private long m_countAdd;
            private long m_countAdded;
            private long m_countNotAdded;
            /// <summary>
            /// Fixed at construction; uptime in every snapshot is measured from this moment.
            /// </summary>
            private readonly DateTimeOffset m_startTime;
            private long m_countRemovedAsExpired;
        
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public InfrastructureMonitorMemoryCache(Guid id, string name, string description, BaseMemoryCacheSlim<TObject, TIdentity> owner, ITimeService timeService)
                :base(id, name, description)
            {
                m_owner = owner;
                m_timeService = timeService;
                m_startTime = m_timeService.Now;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            protected virtual SnapShotInfrastructureMonitorMemoryCache.SnapShotValues GetValues()
            {
                var now = m_timeService.Now;
                // Both times come from the same time service, so uptime follows any injected
                // clock.
                var uptime = now - m_startTime;
                var sb = new System.Text.StringBuilder();
                // Configuration text is produced only while the inner cache exists; otherwise the
                // text reports that caching is disabled.
                if (m_owner.m_memoryCache is not null)
                {
                    if (m_owner.m_memoryCacheOptions.SizeLimit != null)
                    {
                        sb.AppendLine($"Максимальное количество элементов: {m_owner.m_memoryCacheOptions.SizeLimit.Value}");
                    }
                    else
                    {
                        sb.AppendLine("Максимальное количество элементов: Нет ограничений");
                    }
                    sb.AppendLine($"Поведение при нахождении элемента: {m_owner.m_foundBehavior}");
                    sb.AppendLine($"Частота нахождения элементов с истёкшим сроком годности: {m_owner.m_memoryCacheOptions.ExpirationScanFrequency}");
                    // Inverts the constructor's conversion: a CompactionPercentage of 0.25 gives
                    // −25 + 100 = 75 %.
                    sb.AppendLine($"Фактор заполнения: {(-100d) * m_owner.m_memoryCacheOptions.CompactionPercentage + 100d} %");
                    sb.AppendLine();

                    // The presence of shared sliding options is what distinguishes sliding mode
                    // from absolute mode.
                    if (m_owner.m_memoryCacheEntryOptions is not null)
                    {
                        sb.AppendLine("Политика удаления элемента: По времени");
                        sb.AppendLine($"Интервал удаления элемента: {m_owner.m_memoryCacheEntryOptions.SlidingExpiration}");
                    }
                    else
                    {
                        sb.AppendLine("Политика удаления элемента: В точное время");
                        sb.AppendLine($"Интервал существования элемента: {m_owner.m_expirationTimeout}");
                    }
                }
                else
                {
                    sb.Append("Отключено.");
                }

                long countStartScanForExpiredItems = 0L;
                // Only the active cache variant tracks scans for expired items.
                var memoryCache = m_owner.m_memoryCache as MemoryCacheActive;
                if (memoryCache is not null)
                {
                    countStartScanForExpiredItems = memoryCache.CountStartScanForExpiredItems;
                }

                // Count and Enabled are read from the live cache field, so they reflect Dispose
                // immediately.
                return new SnapShotInfrastructureMonitorMemoryCache.SnapShotValues(now, uptime, m_owner.m_memoryCache?.Count ?? 0, m_countRemove, m_countFind, m_countFound, m_countNotFound, m_countAdd, m_countAdded, m_countNotAdded, m_owner.m_memoryCache is not null, m_countRemovedAsExpired, sb.ToString(), countStartScanForExpiredItems);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            protected override ISnapShotInfrastructureMonitor DoGetSnapShot()
            {
               var values = GetValues();
               return new SnapShotInfrastructureMonitorMemoryCache(this, values);
            }
        
            #region IInfrastructureMonitorMemoryCache
            
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            ISnapShotInfrastructureMonitorMemoryCache IInfrastructureMonitorMemoryCache.GetSnapShot()
            {
                // The cast holds because DoGetSnapShot here returns a
                // SnapShotInfrastructureMonitorMemoryCache.
                return (ISnapShotInfrastructureMonitorMemoryCache)DoGetSnapShot();
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public void IncrementCountRemovedAsExpired()
            {
                // Called from the post-eviction callback, so it can run concurrently with the
                // other counters.
                Interlocked.Increment(ref m_countRemovedAsExpired);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public void IncrementCountRemove()
            {
                Interlocked.Increment(ref m_countRemove);
            }
            
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public void IncrementCountFind()
            {
                Interlocked.Increment(ref m_countFind);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public void IncrementCountFound()
            {
                Interlocked.Increment(ref m_countFound);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public void IncrementCountNotFound()
            {
                Interlocked.Increment(ref m_countNotFound);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public void IncrementCountAdd()
            {
                Interlocked.Increment(ref m_countAdd);
            }
        
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public void IncrementCountAdded()
            {
                Interlocked.Increment(ref m_countAdded);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public void IncrementCountNotAdded()
            {
                Interlocked.Increment(ref m_countNotAdded);
            }
            #endregion
        }
        #endregion
    }
}
