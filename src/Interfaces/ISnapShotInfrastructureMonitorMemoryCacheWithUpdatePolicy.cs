using SydeVia.Wattle3.Infrastructures.Monitors;

namespace SydeVia.Wattle3.Caching.Interfaces
{
    /// <summary>
    /// Снимок состояния кэша в памяти с политикой обновления.
    /// </summary>
    public interface ISnapShotInfrastructureMonitorMemoryCacheWithUpdatePolicy : ISnapShotInfrastructureMonitorMemoryCache
    {
        /// <summary>
        /// Количество подозрительных идентификаторов.
        /// </summary>
        long CountSuspectIdentities { get; }

        /// <summary>
        /// Количество поисков, отброшенных как подозрительные.
        /// </summary>
        long CountNotFoundAsSuspect { get; }

        /// <summary>
        /// Количество НЕ добавленных объектов из-за рассинхронизатора.
        /// </summary>
        long CountNotAddedByLock { get; }

        /// <summary>
        /// Статистика времени успешного добавления.
        /// </summary>
        TimeStatistics TimeAdded { get; }

        /// <summary>
        /// Статистика времени НЕ успешного добавления.
        /// </summary>
        TimeStatistics TimeNotAdded { get; }

        /// <summary>
        /// Статистика времени НЕ успешного добавления из-за рассинхронизатора.
        /// </summary>
        TimeStatistics TimeNotAddedByLock { get; }

        /// <summary>
        /// Комментарии.
        /// </summary>
        string Comments { get; }
    }
}
