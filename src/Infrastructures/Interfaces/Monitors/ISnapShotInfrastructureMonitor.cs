using System;
using System.Collections.Generic;

namespace SydeVia.Wattle3.Infrastructures.Interfaces.Monitors
{
    /// <summary>
    /// Снимок состояния инфраструктурного монитора.
    /// </summary>
    public interface ISnapShotInfrastructureMonitor
    {
        /// <summary>
        /// Монитор, с которого снят снимок.
        /// </summary>
        IInfrastructureMonitor Monitor { get; }

        /// <summary>
        /// Время снимка.
        /// </summary>
        DateTimeOffset Now { get; }

        /// <summary>
        /// Значения снимка по ключам.
        /// </summary>
        IReadOnlyDictionary<string, object> Values { get; }

        /// <summary>
        /// Комментарии к значениям по ключам (только заданные).
        /// </summary>
        IReadOnlyDictionary<string, string> ValueComments { get; }
    }
}
