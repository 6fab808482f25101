using System;
using System.Threading;
using Microsoft.Extensions.Caching.Memory;
using SydeVia.Wattle3.DomainObjects.Interfaces;
using SydeVia.Wattle3.Utils;

namespace SydeVia.Wattle3.Caching
{
    /// <summary>
    /// Кэш в памяти, сам удаляющий элементы с истёкшим сроком годности каждые ExpirationScanFrequency,
    /// без обращений к кэшу.
    /// </summary>
    public class MemoryCacheActive : MemoryCache
    {
        #region private members

        private readonly IExceptionPolicy m_exceptionPolicy;
        private Timer m_timer;
        private long m_countStartScanForExpiredItems;

        #endregion

        #region constructor

        /// <summary>
        /// Конструктор.
        /// </summary>
        public MemoryCacheActive(MemoryCacheOptions options, IExceptionPolicy exceptionPolicy)
            : base(options)
        {
            m_exceptionPolicy = exceptionPolicy;
            var period = options.ExpirationScanFrequency;
            // The timer holds the cache only weakly, so an undisposed cache can still be collected.
            m_timer = new Timer(DoTimerCallback, new WeakReference<MemoryCacheActive>(this), period, period);
        }

        #endregion

        #region public properties

        /// <summary>
        /// Количество запусков сканирования элементов с истёкшим сроком годности.
        /// </summary>
        public long CountStartScanForExpiredItems => Interlocked.Read(ref m_countStartScanForExpiredItems);

        #endregion

        #region protected methods

        /// <summary>
        /// Освобождение ресурсов; останавливает таймер.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            CommonWattleExtensions.SilentDisposeAndFree(ref m_timer);
            base.Dispose(disposing);
        }

        #endregion

        #region private methods

        private static void DoTimerCallback(object state)
        {
            if (((WeakReference<MemoryCacheActive>)state).TryGetTarget(out var cache))
            {
                cache.DoScanForExpiredItems();
            }
        }

        private void DoScanForExpiredItems()
        {
            Interlocked.Increment(ref m_countStartScanForExpiredItems);
            try
            {
                // Compacting by zero removes only the expired entries, and their eviction callbacks run.
                Compact(0d);
            }
            catch (Exception exception)
            {
                m_exceptionPolicy.Handle(exception);
            }
        }

        #endregion
    }
}
