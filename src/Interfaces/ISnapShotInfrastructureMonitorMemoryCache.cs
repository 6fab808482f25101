using System;
using SydeVia.Wattle3.Infrastructures.Interfaces.Monitors;

namespace SydeVia.Wattle3.Caching.Interfaces
{
    /// <summary>
    /// Снимок состояния кэша в памяти.
    /// </summary>
    public interface ISnapShotInfrastructureMonitorMemoryCache : ISnapShotInfrastructureMonitor
    {
        /// <summary>
        /// Время работы кэша.
        /// </summary>
        TimeSpan Uptime { get; }

        /// <summary>
        /// Количество объектов в кэше.
        /// </summary>
        long Count { get; }

        /// <summary>
        /// Количество вызовов удаления.
        /// </summary>
        long CountRemove { get; }

        /// <summary>
        /// Количество поисков объекта.
        /// </summary>
        long CountFind { get; }

        /// <summary>
        /// Количество успешных поисков объекта.
        /// </summary>
        long CountFound { get; }

        /// <summary>
        /// Количество НЕ успешных поисков объекта.
        /// </summary>
        long CountNotFound { get; }

        /// <summary>
        /// Количество вызовов добавления.
        /// </summary>
        long CountAdd { get; }

        /// <summary>
        /// Количество добавленных объектов.
        /// </summary>
        long CountAdded { get; }

        /// <summary>
        /// Количество НЕ добавленных объектов.
        /// </summary>
        long CountNotAdded { get; }

        /// <summary>
        /// Признак включения кэширования.
        /// </summary>
        bool Enabled { get; }

        /// <summary>
        /// Количество объектов, удалённых по истечению срока годности.
        /// </summary>
        long CountRemovedAsExpired { get; }

        /// <summary>
        /// Настройки кэша.
        /// </summary>
        string Settings { get; }

        /// <summary>
        /// Количество запусков сканирования объектов с истекшим сроком годности.
        /// </summary>
        long CountActiveStartScanForExpiredItems { get; }
    }
}
