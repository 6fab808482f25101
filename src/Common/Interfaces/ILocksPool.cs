using System;
using SydeVia.Wattle3.Infrastructures.Interfaces.Monitors;

namespace SydeVia.Wattle3.Common.Interfaces
{
    /// <summary>
    /// Пул замков по идентификаторам; передаётся вызывающим кодом.
    /// </summary>
    public interface ILocksPool<TIdentity> : IDisposable
    {
        /// <summary>
        /// Возвращает монитор пула замков.
        /// </summary>
        IInfrastructureMonitor InfrastructureMonitor { get; }

        /// <summary>
        /// Возвращает замок для указанного идентификатора.
        /// </summary>
        ILocker GetLock(TIdentity identity);
    }
}
