using System;
using System.Collections.Generic;

namespace SydeVia.Wattle3.Infrastructures.Interfaces.Monitors
{
    /// <summary>
    /// Инфраструктурный монитор.
    /// </summary>
    public interface IInfrastructureMonitor
    {
        /// <summary>
        /// Идентификатор монитора.
        /// </summary>
        Guid Id { get; }

        /// <summary>
        /// Имя монитора.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Описание монитора.
        /// </summary>
        string Description { get; }

        /// <summary>
        /// Вложенные мониторы.
        /// </summary>
        IReadOnlyList<IInfrastructureMonitor> SubMonitors { get; }

        /// <summary>
        /// Возвращает снимок состояния.
        /// </summary>
        ISnapShotInfrastructureMonitor GetSnapShot();
    }
}
