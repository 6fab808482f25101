using System;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Internal;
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
    /// Абстрактный класс кэша объектов в памяти.
    /// В отличии от BaseMemoryCacheSlim, сам кэш выполняет сериализацию/десериализацию объектов.
    /// </summary>
    /// <typeparam name="TObject">Тип объекта.</typeparam>
    /// <typeparam name="TIdentity">Тип ключа.</typeparam>
    public abstract class BaseMemoryCacheSlimBinary<TObject, TIdentity>
        : IMemoryCacheSlim<TObject, TIdentity>
        where TObject : class
    {
        #region Private fields

        /// <summary>
        /// Кэш в памяти.
        /// </summary>
        private MemoryCache? m_memoryCache;

        /// <summary>
        /// Параметры кэша в памяти.
        /// </summary>
        private MemoryCacheEntryOptions? m_memoryCacheEntryOptions;

        #endregion

        #region Readonly fields

        /// <summary>
        /// Сервис получения текущего времени.
        /// </summary>
        private readonly ITimeService m_timeService;

        /// <summary>
        /// Тайм-аут истечения срока годности.
        /// </summary>
        private readonly TimeSpan m_expirationTimeout;

        /// <summary>
        /// Режим поведения при нахождении значения.
        /// </summary>
        private readonly MemoryCacheSettings.FoundBehaviorMode m_foundBehavior;
        
        /// <summary>
        /// Опции конфигурации кэша.
        /// </summary>
        private readonly MemoryCacheOptions? m_memoryCacheOptions;

        /// <summary>
        /// Инфраструктурный монитор состояния кэша.
        /// </summary>
        protected readonly InfrastructureMonitorMemoryCache m_memoryCacheInfrastructureMonitor;

        /// <summary>
        /// Включен кэш или нет.
        /// </summary>
        /// <value>
        /// Статический параметр.
        /// </value>
        protected readonly bool m_enabled;
        
        #endregion

        #region Конструктор и деструктор

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="timeService">Сервис получения текущего времени.</param>
        /// <param name="settings">Параметры кэша в памяти.</param>
        /// <param name="id">Идентификатор объекта.</param>
        /// <param name="name">Имя объекта.</param>
        /// <param name="description">Описание объекта.</param>
        /// <param name="exceptionPolicy">
        /// Политика обработки системных исключений <see cref="IExceptionPolicy"/>.
        /// </param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected BaseMemoryCacheSlimBinary(
            ITimeService timeService,
            MemoryCacheSettings settings,
            Guid id,
            string name,
            string description,
            IExceptionPolicy exceptionPolicy
        )
        {
            // The id is a value type and cannot be null, so it is not checked.
            if (timeService == null)
            {
                ThrowsHelper.ThrowArgumentNullException(nameof(timeService));
            }
            if (settings == null)
            {
                ThrowsHelper.ThrowArgumentNullException(nameof(settings));
            }
            if (name == null)
            {
                ThrowsHelper.ThrowArgumentNullException(nameof(name));
            }
            if (description == null)
            {
                ThrowsHelper.ThrowArgumentNullException(nameof(description));
            }
            if (exceptionPolicy == null)
            {
                ThrowsHelper.ThrowArgumentNullException(nameof(exceptionPolicy));
            }
            m_timeService = timeService;
            // The enabled flag is read once. When it is false, no cache is created, every
            // operation becomes a no-op that still updates the counters, and Count reports 0.
            m_enabled = settings.Enabled.Value;
            if (m_enabled)
            {
                m_memoryCacheOptions = new MemoryCacheOptions();
                // PollingInterval is optional. When it is absent, the library's default scan
                // frequency for expired items stays in effect.
                if (settings.PollingInterval != null && settings.PollingInterval.Value.HasValue)
                {
                    m_memoryCacheOptions.ExpirationScanFrequency = settings.PollingInterval.Value.Value;
                }
                // A null MaxItems leaves SizeLimit null, which means no size limit, and DoAdd then
                // sets no entry size.
                m_memoryCacheOptions.SizeLimit = settings.MaxItems?.Value!;
                // The fill factor is a percentage of the size limit to keep, and
                // CompactionPercentage is the share to remove when compaction runs. For example,
                // FillFactor 75 gives (100 - 75) / 100.0 = 0.25, so compaction removes a quarter
                // of the entries. The division uses 100.0 so the result is not truncated to zero
                // by integer division.
                m_memoryCacheOptions.CompactionPercentage = (100 - settings.FillFactor.Value) / 100.0;
                // Expiry checks use the same time service as the deadlines computed in
                // DoGetMemoryCacheEntryOptions, so both agree on what "now" is, including in tests
                // with a controlled clock.
                m_memoryCacheOptions.Clock = new SystemClock(m_timeService);
                // The active variant takes the exception policy. Its scan counter is reported in
                // the snapshot; the plain MemoryCache reports 0.
                if (settings.ActiveExpired.Value)
                {
                    m_memoryCache = new MemoryCacheActive(m_memoryCacheOptions, exceptionPolicy);
                }
                else
                {
                    m_memoryCache = new MemoryCache(m_memoryCacheOptions);
                }
                // In absolute mode only the timeout is stored, and m_memoryCacheEntryOptions stays
                // null. GetValues relies on that null to tell the two modes apart.
                if (settings.ExpirationMode.Value == MemoryCacheSettings.ExpirationTimeoutMode.Absolute)
                {
                    m_expirationTimeout = settings.ExpirationTimeout.Value;
                }
                else
                {
                    // The post-eviction callback is registered on the shared options, so every
                    // entry added in sliding mode reports its eviction to the statistics.
                    m_memoryCacheEntryOptions = new MemoryCacheEntryOptions()
                        .SetSlidingExpiration(settings.ExpirationTimeout.Value)
                        .RegisterPostEvictionCallback(DoRemovedCallback);
                }
                m_foundBehavior = settings.FoundBehavior.Value;
            }
            // The monitor is created even when the cache is disabled. It receives this before
            // construction finishes, but it reads the owner's fields only when a snapshot is
            // taken.
            m_memoryCacheInfrastructureMonitor = new InfrastructureMonitorMemoryCache(id, name, description, this, m_timeService);
        }
        
        /// <summary>
        /// Деструктор.
        /// </summary>
        ~BaseMemoryCacheSlimBinary()
        {
            // The finalizer passes false so Dispose can tell it was not called from user code.
            Dispose(false);
        }
        
        #endregion

        #region Реализация интерфейса IMemoryCacheSlim

        /// <summary>
        /// Статистика функционирования кэша.
        /// </summary>
        /// <value>
        /// Статистика функционирования кэша.
        /// </value>
        public IInfrastructureMonitorMemoryCache InfrastructureMonitor
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return m_memoryCacheInfrastructureMonitor;
            }
        }

        /// <summary>
        /// Возвращает количество включенных в коллекцию элементов.
        /// Статическое значение.
        /// </summary>
        /// <value>
        /// Количество включенных в коллекцию элементов.
        /// </value>
        public long Count
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                // A disabled or disposed cache reports 0 items.
                return m_memoryCache?.Count ?? 0;
            }
        }

        /// <summary>
        /// Включен кэш или нет.
        /// </summary>
        /// <value>
        /// Включен кэш или нет.
        /// Динамическое значение.
        /// </value>
        public bool Enabled
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                // The result reflects the live cache object, not the setting, so it becomes false
                // after Dispose releases the cache.
                return m_memoryCache != null;
            }
        }

        /// <summary>
        /// Запись объекта в кэш.
        /// </summary>
        /// <param name="identity">Ключ записи.</param>
        /// <param name="instance">Параметры записи.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Add(TIdentity identity, TObject instance)
        {
            // A null instance is rejected before any counter moves, so rejected calls do not
            // appear in the statistics.
            if (instance == null)
            {
                ThrowsHelper.ThrowArgumentNullException(nameof(instance));
            }
            // CountAdd is raised before the disabled check, so on a disabled cache every Add also
            // raises CountNotAdded. CountAdded is raised only after the entry is committed, so an
            // exception during serialization leaves CountAdd ahead of CountAdded + CountNotAdded.
            m_memoryCacheInfrastructureMonitor.IncrementCountAdd();
            if (m_memoryCache == null)
            {
                m_memoryCacheInfrastructureMonitor.IncrementCountNotAdded();
                return;
            }
            DoAdd(identity, instance);
        }

        /// <summary>
        /// Проверяет наличие ключа в кэше.
        /// </summary>
        /// <param name="identity">Ключ записи.</param>
        /// <returns>
        /// True - найдено.
        /// False - не найдено.
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool Exists(TIdentity identity)
        {
            m_memoryCacheInfrastructureMonitor.IncrementCountFind();
            if (m_memoryCache == null)
            {
                m_memoryCacheInfrastructureMonitor.IncrementCountNotFound();
                return false;
            }
            // Exists counts as a lookup in the statistics but never applies the remove-on-read
            // behaviour. Like TryGet, the read also renews the lifetime of an entry in sliding
            // mode.
            var found = m_memoryCache.TryGetValue(identity, out object? _);
            if (found)
            {
                m_memoryCacheInfrastructureMonitor.IncrementCountFound();
                return found;
            }
            m_memoryCacheInfrastructureMonitor.IncrementCountNotFound();
            return found;
        }

        /// <summary>
        /// Попытка получения значения из кэша.
        /// </summary>
        /// <param name="identity">Ключ записи.</param>
        /// <param name="instance">Найденное значение.</param>
        /// <returns>
        /// True - найдено.
        /// False - не найдено.
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool TryGet(TIdentity identity, out TObject? instance)
        {
            m_memoryCacheInfrastructureMonitor.IncrementCountFind();
            if (m_memoryCache == null)
            {
                m_memoryCacheInfrastructureMonitor.IncrementCountNotFound();
                instance = default!;
                return false;
            }
            if (m_memoryCache.TryGetValue(identity, out object? value))
            {
                // Remove-on-read mode. The value has already been taken out by TryGetValue, so it
                // is still returned to the caller. The removal fires the callback with reason
                // Removed, so it does not count as an expiry, but it does raise CountRemove
                // alongside explicit Remove calls.
                if (m_foundBehavior == MemoryCacheSettings.FoundBehaviorMode.Remove)
                {
                    m_memoryCacheInfrastructureMonitor.IncrementCountRemove();
                    m_memoryCache.Remove(identity);
                }
                m_memoryCacheInfrastructureMonitor.IncrementCountFound();
                // The cast holds because DoAdd is the only place that stores values, and it always
                // stores the byte array from DoGetObjectBytes.
                var bytes = (byte[]) value!;
                // Each read deserializes a fresh instance from the stored bytes, so callers never
                // share the stored state.
                instance = DoGetObjectInstance(bytes);
                return true;
            }
            m_memoryCacheInfrastructureMonitor.IncrementCountNotFound();
            instance = default;
            return false;
        }

        /// <summary>
        /// Удаление объекта из кэша.
        /// </summary>
        /// <param name="identity">Ключ объекта.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Remove(TIdentity identity)
        {
            m_memoryCacheInfrastructureMonitor.IncrementCountRemove();
            // The call is counted even when the cache is disabled or the key is absent.
            m_memoryCache?.Remove(identity);
        }
        #endregion

        #region Реализация интерфейса IDisposable

        /// <summary>
        /// Освобождение управляемых и неуправляемых ресурсов.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // After an explicit Dispose the finalizer has nothing left to do, so it is suppressed.
            GC.SuppressFinalize(this);
        }
        
        /// <summary>
        /// Освобождение управляемых и неуправляемых ресурсов.
        /// </summary>
        /// <param name="disposing">
        /// Вызов метода осуществлялся вручную пользовательским кодом или из встроенных деструкторов.
        /// true - освобождаются управляемые и не управляемые ресурсы.
        /// false - освобождаются только не управляемые ресурсы.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            // After this, m_memoryCache is null, so the public methods behave as on a disabled
            // cache instead of touching a released object.
            CommonWattleExtensions.SilentDisposeAndFree(ref m_memoryCache);
            m_memoryCacheEntryOptions = null;
        }

        #endregion

        #region Публичные и внутренние методы
        
        /// <summary>
        /// Получение параметров кэша в памяти.
        /// </summary>
        /// <returns>
        /// Параметры кэша в памяти.
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private MemoryCacheEntryOptions DoGetMemoryCacheEntryOptions()
        {
            if (m_memoryCacheEntryOptions == null)
            {
                // In absolute mode the deadline depends on when the item is added, so a new
                // options object is built for every add. For example, Now 12:00:00 with a 5-minute
                // timeout expires the entry at 12:05:00 however often it is read.
                return new MemoryCacheEntryOptions()
                    .SetAbsoluteExpiration(
                        m_timeService.Now.Add(m_expirationTimeout)
                    )
                    .RegisterPostEvictionCallback(DoRemovedCallback);

            }
            // In sliding mode one shared options instance serves every entry, because the sliding
            // interval does not depend on the time of addition.
            return m_memoryCacheEntryOptions;
        }
        
        /// <summary>
        /// Вызывается после удаления из кэша.
        /// </summary>
        /// <param name="identity">Ключ объекта.</param>
        /// <param name="value">Значение.</param>
        /// <param name="reason">Причина удаления.</param>
        /// <param name="state">Состояние.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void DoRemovedCallback(
            object identity,
            object? value,
            EvictionReason reason,
            object? state
        )
        {
            // Re-adding an existing key evicts the old entry with reason Replaced. That is an
            // overwrite, not an expiry, so it is ignored here.
            if (reason == EvictionReason.Replaced)
            {
                return;
            }
            // Explicit removals, including remove-on-read in TryGet, arrive as Removed and are not
            // counted. Every other reason is counted as expired, so evictions by size-limit
            // compaction (Capacity) are also included in CountRemovedAsExpired.
            if (reason != EvictionReason.Removed)
            {
                m_memoryCacheInfrastructureMonitor.IncrementCountRemovedAsExpired();
            }
        }
        
        /// <summary>
        /// Добавление объекта в кэш.
        /// </summary>
        /// <param name="identity">Ключ объекта.</param>
        /// <param name="instance">Добавляемый объект.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)] 
        protected void DoAdd(TIdentity identity, TObject instance)
        {
            // Serialization runs before the entry is created, so a serializer exception leaves the
            // cache unchanged.
            var bytes = DoGetObjectBytes(instance);
            // The entry is committed to the cache only when it is disposed at the end of the using
            // block. Options, value and size must all be set inside the block, or the commit
            // happens without them.
            using (var entry = m_memoryCache!.CreateEntry(identity))
            {
                entry.SetOptions(DoGetMemoryCacheEntryOptions());
                entry.Value = bytes;
                if (m_memoryCacheOptions!.SizeLimit != null)
                {
                    // When SizeLimit is set, MemoryCache rejects entries that have no Size. A size
                    // of 1 per entry makes SizeLimit a maximum item count, so MaxItems 1000 allows
                    // 1000 entries whatever their byte length.
                    entry.Size = 1;
                }
            }
            m_memoryCacheInfrastructureMonitor.IncrementCountAdded();
        }
        
        /// <summary>
        /// Десериализация экземпляра.
        /// </summary>
        /// <param name="data">Сериализованный экземпляр.</param>
        /// <returns>
        /// Десериализованный экземпляр.
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected abstract TObject DoGetObjectInstance(byte[] data);
        
        /// <summary>
        /// Сериализация экземпляра.
        /// </summary>
        /// <param name="instance">Сериализуемый экземпляр.</param>
        /// <returns>
        /// Сериализованный экземпляр.
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected abstract byte[] DoGetObjectBytes(TObject instance);
        
        #endregion
        
        #region Классы
        
        /// <summary>
        /// Снимок инфраструктурного монитора состояния кэша.
        /// </summary>
        protected class SnapShotInfrastructureMonitorMemoryCache
            : BaseSnapShotInfrastructureMonitor,
            ISnapShotInfrastructureMonitorMemoryCache
        {
            #region Открытый конструктор

            /// <summary>
            /// Конструктор.
            /// </summary>
            /// <param name="monitor">Инфраструктурный монитор.</param>
            /// <param name="values">Значения.</param>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public SnapShotInfrastructureMonitorMemoryCache(
                IInfrastructureMonitor monitor,
                SnapShotValues values
            ) : base(monitor, values.Now)
            {
                // The snapshot copies every value at construction, so later activity on the cache
                // does not change it.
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
                // Each value is also registered under its well-known key, so generic monitoring
                // can read it without knowing this type.
                AddValue(
                    WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.Uptime,
                    Uptime
                );
                AddValue(
                    WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.Count,
                    Count
                );
                AddValue(
                    WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountRemove,
                    CountRemove
                );
                AddValue(
                    WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountFind,
                    CountFind
                );
                AddValue(
                    WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountFound,
                    CountFound
                );
                AddValue(
                    WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountNotFound,
                    CountNotFound
                );
                AddValue(
                    WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountAdd,
                    CountAdd
                );
                AddValue(
                    WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountAdded,
                    CountAdded
                );
                AddValue(
                    WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountNotAdded,
                    CountNotAdded
                );
                AddValue(
                    WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.Enabled,
                    Enabled
                );
                AddValue(
                    WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountRemovedAsExpired,
                    CountRemovedAsExpired
                );
                AddValue(
                    WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.Settings,
                    Settings
                );
                AddValue(
                    WellknownSnapShotInfrastructureMonitorValues.BaseMemoryCache.CountActiveStartScanForExpiredItems,
                    CountActiveStartScanForExpiredItems
                );
            }
            
            #endregion
            
            #region Реализация интерфейса ISnapShotInfrastructureMonitorMemoryCache
            /// <summary>
            /// Время работы модуля.
            /// </summary>
            /// <value>
            /// Время работы модуля.
            /// </value>
            public TimeSpan Uptime
            {
                get;
            }
            
            /// <summary>
            /// Возвращает текущее количество элементов.
            /// </summary>
            /// <value>
            /// Возвращает текущее количество элементов.
            /// </value>
            public long Count
            {
                get;
            }
            
            /// <summary>
            /// Возвращает количество вызовов метода [Remove].
            /// </summary>
            /// <value>
            /// Возвращает количество вызовов метода [Remove].
            /// </value>
            public long CountRemove
            {
                get;
            }
            
            /// <summary>
            /// Возвращает количество вызовов метода [TryGet].
            /// </summary>
            /// <value>
            /// Возвращает количество вызовов метода [TryGet].
            /// </value>
            public long CountFind
            {
                get;
            }

            /// <summary>
            /// Возвращает количество элементов найденных в кэше.
            /// </summary>
            /// <value>
            /// Возвращает количество элементов найденных в кэше.
            /// </value>
            public long CountFound
            {
                get;
            }
            
            /// <summary>
            /// Возвращает количество элементов не найденных в кэше.
            /// </summary>
            /// <value>
            /// Возвращает количество элементов не найденных в кэше.
            /// </value>
            public long CountNotFound
            {
                get;
            }
            
            /// <summary>
            /// Возвращает количество вызовов метода [Add].
            /// </summary>
            /// <value>
            /// Возвращает количество вызовов метода [Add].
            /// </value>
            public long CountAdd
            {
                get;
            }
            
            /// <summary>
            /// Возвращает количество реально добавленных в кэш элементов.
            /// </summary>
            /// <value>
            /// Возвращает количество реально добавленных в кэш элементов.
            /// </value>
            public long CountAdded
            {
                get;
            }

            /// <summary>
            /// Возвращает количество не добавленных в кэш элементов.
            /// </summary>
            /// <value>
            /// Возвращает количество не добавленных в кэш элементов.
            /// </value>
            public long CountNotAdded
            {
                get;
            }

            /// <summary>
            /// Включен кэш или нет.
            /// </summary>
            /// <value>
            /// Включен кэш или нет.
            /// </value>
            public bool Enabled
            {
                get;
            }

            /// <summary>
            /// Возвращает количество удаленных из кэша по истечению срока годности элементов.
            /// </summary>
            /// <value>
            /// Возвращает количество удаленных из кэша по истечению срока годности элементов.
            /// </value>
            public long CountRemovedAsExpired
            {
                get;
            }

            /// <summary>
            /// Настройки кэша.
            /// </summary>
            /// <value>
            /// Настройки кэша.
            /// </value>
            public string Settings
            {
                get;
            }

            /// <summary>
            /// Добавленных в кэш с REmoveAsExpired и указателем на счетчик = 0
            /// </summary>
            /// <value>
            /// Добавленных в кэш с REmoveAsExpired и указателем на счетчик = 0
            /// </value>
            public long CountActiveStartScanForExpiredItems
            {
                get;
            }

            #endregion
            
            #region Вложенные классы

            /// <summary>
            /// Снимок состояния монитора кэша.
            /// </summary>
            public class SnapShotValues
            {
                /// <summary>
                /// Текущее время.
                /// </summary>
                public readonly DateTimeOffset Now;

                /// <summary>
                /// Время работы модуля.
                /// </summary>
                public readonly TimeSpan Uptime;

                /// <summary>
                /// Возвращает текущее количество элементов.
                /// </summary>
                public readonly long Count;

                /// <summary>
                /// Возвращает количество вызовов метода [Remove].
                /// </summary>
                public readonly long CountRemove;

                /// <summary>
                /// Возвращает количество вызовов метода [TryGet].
                /// </summary>
                public readonly long CountFind;

                /// <summary>
                /// Возвращает количество элементов найденных в кэше.
                /// </summary>
                public readonly long CountFound;

                /// <summary>
                /// Возвращает количество элементов не найденных в кэше.
                /// </summary>
                public readonly long CountNotFound;

                /// <summary>
                /// Возвращает количество вызовов метода [Add].
                /// </summary>
                public readonly long CountAdd;

                /// <summary>
                /// Возвращает количество реально добавленных в кэш элементов.
                /// </summary>
                public readonly long CountAdded;

                /// <summary>
                /// Возвращает количество не добавленных в кэш элементов.
                /// </summary>
                public readonly long CountNotAdded;

                /// <summary>
                /// Включен кэш или нет.
                /// </summary>
                public readonly bool Enabled;

                /// <summary>
                /// Возвращает количество удаленных из кэша по истечению срока годности элементов.
                /// </summary>
                public readonly long CountRemovedAsExpired;
                
                /// <summary>
                /// Настройки кэша.
                /// </summary>
                public readonly string Settings;

                /// <summary>
                /// Добавленных в кэш с REmoveAsExpired и указателем на счетчик = 0
                /// </summary>
                public readonly long CountActiveStartScanForExpiredItems;

                /// <summary>
                /// Конструктор.
                /// </summary>
                /// <param name="now">Текущее время.</param>
                /// <param name="uptime">Время работы модуля.</param>
                /// <param name="count">Возвращает текущее количество элементов.</param>
                /// <param name="countRemove">Возвращает количество вызовов метода [Remove].</param>
                /// <param name="countFind">Возвращает количество вызовов метода [TryGet].</param>
                /// <param name="countFound">Возвращает количество элементов найденных в кэше.</param>
                /// <param name="countNotFound">Возвращает количество элементов не найденных в кэше.</param>
                /// <param name="countAdd">Возвращает количество вызовов метода [Add].</param>
                /// <param name="countAdded">Возвращает количество реально добавленных в кэш элементов.</param>
                /// <param name="countNotAdded">Возвращает количество не добавленных в кэш элементов.</param>
                /// <param name="enabled">Включен кэш или нет.</param>
                /// <param name="countRemovedAsExpired">
                /// Возвращает количество удаленных из кэша по истечению срока годности элементов.
                /// </param>
                /// <param name="settings">
                /// Настройки кэша.
                /// </param>
                /// <param name="countActiveStartScanForExpiredItems">
                /// Добавленных в кэш с REmoveAsExpired и указателем на счетчик = 0
                /// </param>
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                public SnapShotValues(
                    DateTimeOffset now,
                    TimeSpan uptime,
                    long count,
                    long countRemove,
                    long countFind,
                    long countFound,
                    long countNotFound,
                    long countAdd,
                    long countAdded,
                    long countNotAdded,
                    bool enabled,
                    long countRemovedAsExpired,
                    string settings,
                    long countActiveStartScanForExpiredItems
                )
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
            }

            #endregion
        }

        /// <summary>
        /// Инфраструктурный монитор состояния кэша.
        /// </summary>
        protected class InfrastructureMonitorMemoryCache
            : BaseInfrastructureMonitor,
            IInfrastructureMonitorMemoryCache
        {
            #region Внутренние поля
            
            /// <summary>
            /// Владелец.
            /// </summary>
            private readonly BaseMemoryCacheSlimBinary<TObject, TIdentity> m_owner;

            /// <summary>
            /// Сервис получения текущего времени.
            /// </summary>
            private readonly ITimeService m_timeService;
            
            /// <summary>
            /// Возвращает количество вызовов метода [Remove].
            /// </summary>
            private long m_countRemove;

            /// <summary>
            /// Возвращает количество вызовов метода [TryGet].
            /// </summary>
            private long m_countFind;

            /// <summary>
            /// Возвращает количество элементов найденных в кэше.
            /// </summary>
            private long m_countFound;
            
            /// <summary>
            /// Возвращает количество элементов не найденных в кэше.
            /// </summary>
            private long m_countNotFound;
            
            /// <summary>
            /// Возвращает количество вызовов метода [Add].
            /// </summary>
            private long m_countAdd;
            
            /// <summary>
            /// Возвращает количество реально добавленных в кэш элементов.
            /// </summary>
            private long m_countAdded;
            
            /// <summary>
            /// Возвращает количество не добавленных в кэш элементов.
            /// </summary>
            private long m_countNotAdded;
            
            /// <summary>
            /// Момент запуска модуля.
            /// </summary>
            private readonly DateTimeOffset m_startTime;

            /// <summary>
            /// Возвращает количество удаленных из кэша по истечению срока годности элементов.
            /// </summary>
            private long m_countRemovedAsExpired;
            #endregion

            #region Конструктор
            
            /// <summary>
            /// Конструктор.
            /// </summary>
            /// <param name="id">Идентификатор объекта.</param>
            /// <param name="name">Имя объекта.</param>
            /// <param name="description">Описание объекта.</param>
            /// <param name="owner">Владелец.</param>
            /// <param name="timeService">Сервис получения текущего времени.</param>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public InfrastructureMonitorMemoryCache(
                Guid id,
                string name,
                string description,
                BaseMemoryCacheSlimBinary<TObject, TIdentity> owner,
                ITimeService timeService
            ) : base( id, name, description)
            {
                m_owner = owner;
                m_timeService = timeService;
                // The start moment is captured once, and every snapshot measures uptime from it.
                m_startTime = m_timeService.Now;
            }
            #endregion
            
            #region Внутренние методы
            
            /// <summary>
            /// Получение значений.
            /// </summary>
            /// <returns>
            /// Значения состояния кэша.
            /// </returns>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            protected virtual SnapShotInfrastructureMonitorMemoryCache.SnapShotValues GetValues()
            {
                var now = m_timeService.Now;
                // Uptime is measured with the same time service as the start moment captured in
                // the constructor, so a controlled clock produces a consistent value.
                var uptime = now - m_startTime;
                var sbSettings = new StringBuilder();
                // m_memoryCacheOptions is set in the same constructor branch as m_memoryCache, so
                // it is non-null whenever the cache exists.
                if (m_owner.m_memoryCache != null)
                {
                    if (m_owner.m_memoryCacheOptions!.SizeLimit != null)
                    {
                        sbSettings.AppendLine($"Максимальное количество элементов: {m_owner.m_memoryCacheOptions.SizeLimit.Value}");
                    }
                    else
                    {
                        sbSettings.AppendLine("Максимальное количество элементов: Нет ограничений");
                    }
                    sbSettings.AppendLine($"Поведение при нахождении элемента: {m_owner.m_foundBehavior}");
                    sbSettings.AppendLine($"Частота нахождения элементов с истёкшим сроком годности: {m_owner.m_memoryCacheOptions.ExpirationScanFrequency}");
                    // This inverts the constructor formula, CompactionPercentage 0.25 gives -(25)
                    // + 100 = 75 %, the configured FillFactor.
                    sbSettings.AppendLine($"Фактор заполнения: {-(100 * m_owner.m_memoryCacheOptions.CompactionPercentage) + 100} %");
                    sbSettings.AppendLine();
                    // Non-null shared entry options mark sliding mode, and null marks absolute
                    // mode.
                    if (m_owner.m_memoryCacheEntryOptions != null)
                    {
                        sbSettings.AppendLine("Политика удаления элемента: По времени");
                        sbSettings.AppendLine(
                            $"Интервал удаления элемента: {m_owner.m_memoryCacheEntryOptions.SlidingExpiration}"
                        );
                    }
                    else
                    {
                        sbSettings.AppendLine("Политика удаления элемента: В точное время");
                        sbSettings.AppendLine(
                            $"Интервал существования элемента: {m_owner.m_expirationTimeout}"
                        );
                    }
                }
                else
                {
                    sbSettings.Append("Отключено.");
                }

                // Only the active cache variant keeps a scan counter, so the plain cache and a
                // disabled cache report 0.
                long countStartScanForExpiredItems = 0;
                if (m_owner.m_memoryCache is MemoryCacheActive mcActive)
                {
                    countStartScanForExpiredItems = mcActive.CountStartScanForExpiredItems;
                }

                // The enabled flag in the snapshot is taken from the live cache object, matching
                // the Enabled property.
                return new SnapShotInfrastructureMonitorMemoryCache.SnapShotValues(
                    now,
                    uptime,
                    m_owner.m_memoryCache?.Count ?? 0,
                    m_countRemove,
                    m_countFind,
                    m_countFound,
                    m_countNotFound,
                    m_countAdd,
                    m_countAdded,
                    m_countNotAdded,
                    m_owner.m_memoryCache != null,
                    m_countRemovedAsExpired,
                    sbSettings.ToString(),
                    countStartScanForExpiredItems
                );
            }
            #endregion
            
            #region Переопределение базового класса BaseInfrastructureMonitor
            
            /// <summary>
            /// Получение снимка состояния.
            /// </summary>
            /// <returns>
            /// Снимок состояния.
            /// </returns>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            protected override ISnapShotInfrastructureMonitor DoGetSnapShot()
            {
                var values = GetValues();
                return new SnapShotInfrastructureMonitorMemoryCache(
                    this,
                    values
                );
            }
            
            #endregion
            
            #region Реализация интерфейса IInfrastructureMonitorMemoryCache
            /// <summary>
            /// Получение снимка состояния.
            /// </summary>
            /// <returns>
            /// Снимок состояния.
            /// </returns>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            ISnapShotInfrastructureMonitorMemoryCache IInfrastructureMonitorMemoryCache.GetSnapShot()
            {
                // The cast holds because DoGetSnapShot always builds a
                // SnapShotInfrastructureMonitorMemoryCache.
                return (ISnapShotInfrastructureMonitorMemoryCache) DoGetSnapShot();
            }
            
            /// <summary>
            /// Инкрементирование кол-во удаленных из кэша.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public void IncrementCountRemovedAsExpired()
            {
                // Counters are raised from concurrent callers and from eviction callbacks, so
                // every increment is atomic. A snapshot reads them one by one, so the values in it
                // may come from slightly different moments.
                Interlocked.Increment(ref m_countRemovedAsExpired);
            }
            
            /// <summary>
            /// Инкрементирование количества вызовов метода [Remove].
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public void IncrementCountRemove()
            {
                Interlocked.Increment(ref m_countRemove);
            }
            
            /// <summary>
            /// Инкрементирование количества вызовов метода [TryGet].
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public void IncrementCountFind()
            {
                Interlocked.Increment(ref m_countFind);
            }

            /// <summary>
            /// Инкрементирование количества элементов найденных в кэше.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public void IncrementCountFound()
            {
                Interlocked.Increment(ref m_countFound);
            }
            
            /// <summary>
            /// Инкрементирование количества элементов не найденных в кэше.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public void IncrementCountNotFound()
            {
                Interlocked.Increment(ref m_countNotFound);
            }
            
            /// <summary>
            /// Инкрементирование количества вызовов метода [Add].
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public void IncrementCountAdd()
            {
                Interlocked.Increment(ref m_countAdd);
            }
            
            /// <summary>
            /// Инкрементирование количества реально добавленных элементов.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public void IncrementCountAdded()
            {
                Interlocked.Increment(ref m_countAdded);
            }
            
            /// <summary>
            /// Инкрементирование количества не добавленных элементов.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public void IncrementCountNotAdded()
            {
                Interlocked.Increment(ref m_countNotAdded);
            }
        }
        #endregion
        #endregion
    }    
}
