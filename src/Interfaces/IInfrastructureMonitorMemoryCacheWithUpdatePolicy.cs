namespace SydeVia.Wattle3.Caching.Interfaces
{
    /// <summary>
    /// Монитор кэша в памяти с политикой обновления.
    /// </summary>
    public interface IInfrastructureMonitorMemoryCacheWithUpdatePolicy : IInfrastructureMonitorMemoryCache
    {
        /// <summary>
        /// Монитор кэша горячих объектов; null, если кэша горячих объектов нет.
        /// </summary>
        IInfrastructureMonitorMemoryCache InfrastructureMonitorHotCache { get; }

        /// <summary>
        /// Возвращает снимок состояния кэша.
        /// </summary>
        new ISnapShotInfrastructureMonitorMemoryCacheWithUpdatePolicy GetSnapShot();
    }
}
