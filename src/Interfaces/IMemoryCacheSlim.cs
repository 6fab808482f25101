using System;

namespace SydeVia.Wattle3.Caching.Interfaces
{
    /// <summary>
    /// Кэш объектов в памяти по идентификаторам.
    /// </summary>
    public interface IMemoryCacheSlim<TObject, TIdentity> : IDisposable
    {
        /// <summary>
        /// Монитор кэша.
        /// </summary>
        IInfrastructureMonitorMemoryCache InfrastructureMonitor { get; }

        /// <summary>
        /// Текущее количество объектов в кэше.
        /// </summary>
        long Count { get; }

        /// <summary>
        /// Признак включения кэширования.
        /// </summary>
        bool Enabled { get; }

        /// <summary>
        /// Добавляет объект в кэш под указанным идентификатором.
        /// </summary>
        void Add(TIdentity identity, TObject instance);

        /// <summary>
        /// Возвращает признак существования в кэше объекта с указанным идентификатором.
        /// </summary>
        bool Exists(TIdentity identity);

        /// <summary>
        /// Пытается получить из кэша объект по указанному идентификатору.
        /// </summary>
        bool TryGet(TIdentity identity, out TObject instance);

        /// <summary>
        /// Удаляет объект с указанным идентификатором из кэша.
        /// </summary>
        void Remove(TIdentity identity);
    }
}
