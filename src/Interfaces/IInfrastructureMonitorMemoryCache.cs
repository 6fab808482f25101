using SydeVia.Wattle3.Infrastructures.Interfaces.Monitors;

namespace SydeVia.Wattle3.Caching.Interfaces
{
    /// <summary>
    /// Монитор кэша в памяти.
    /// </summary>
    public interface IInfrastructureMonitorMemoryCache : IInfrastructureMonitor
    {
        /// <summary>
        /// Возвращает снимок состояния кэша.
        /// </summary>
        new ISnapShotInfrastructureMonitorMemoryCache GetSnapShot();
    }
}
