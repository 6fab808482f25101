/*
 * Adds an Add overload that takes only the object and asks the derived class for its identity
 * through DoGetIdentity. The object and identity are then stored through the shared DoAdd path of
 * BaseMemoryCacheSlim. Whether the cache accepts the object depends on the enabled flag from the
 * settings, and the add counters are updated the same way as in the identity-taking overload.
 */
using System;
using System.Runtime.CompilerServices;
using SydeVia.Wattle3.Caching.Interfaces;
using SydeVia.Wattle3.DomainObjects.Interfaces;
using SydeVia.Wattle3.Primitives;

namespace SydeVia.Wattle3.Caching
{
    /// <summary>
    /// Базовый класс простого кеша.
    /// </summary>
    public abstract class BaseMemoryCache<TObject, TIdentity> : BaseMemoryCacheSlim<TObject, TIdentity>, IMemoryCache<TObject, TIdentity>
        where TObject: class
    {
        #region abstract members

        /// <summary>
        /// Возвращает идентификатор указанного объекта.
        /// </summary>
        protected abstract TIdentity DoGetIdentity(TObject instance);
        
        #endregion
        
        #region constructor and destructor
        
        /// <summary>
        /// Конструктор.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected BaseMemoryCache([NotNull] ITimeService timeService, [NotNull] MemoryCacheSettings settings, Guid id, string name, string description, IExceptionPolicy exceptionPolicy)
            : base(timeService, settings, id, name, description, exceptionPolicy)
        { }
        
        ~BaseMemoryCache()
        {
            // Runs the same cleanup as Dispose, but with disposing set to false.
            Dispose(false);
        }
        
        #endregion
        
        #region IMemoryCache
        
        /// <summary>
        /// Добавляет указанный объект в кеш.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Add(TObject instance)
        {
            if (instance is null)
            {
                ThrowsHelper.ThrowArgumentNullException(nameof(instance));
            }

            // Each accepted call is counted in CountAdd, then in exactly one of CountNotAdded
            // (below) or CountAdded (inside DoAdd).
            m_memoryCacheInfrastructureMonitor.IncrementCountAdd();
            // This reads the settings flag captured at construction, whereas the slim Add checks
            // whether the inner cache exists.
            if (!m_enabled)
            {
                m_memoryCacheInfrastructureMonitor.IncrementCountNotAdded();
                return;
            }
            
            // The derived class supplies the key, so the same object always maps to the identity
            // its DoGetIdentity returns.
            var identity = DoGetIdentity(instance);
            DoAdd(identity, instance);
        }
        #endregion
    }
}
