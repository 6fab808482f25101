using System;
using Microsoft.Extensions.Internal;
using SydeVia.Wattle3.DomainObjects.Interfaces;

namespace SydeVia.Wattle3.Caching
{
    /// <summary>
    /// Часы кэша в памяти, идущие по сервису времени вызывающего кода.
    /// </summary>
    public class SystemClock : ISystemClock
    {
        private readonly ITimeService m_timeService;

        /// <summary>
        /// Конструктор.
        /// </summary>
        public SystemClock(ITimeService timeService)
        {
            m_timeService = timeService;
        }

        /// <summary>
        /// Текущее время сервиса времени.
        /// </summary>
        public DateTimeOffset UtcNow => m_timeService.Now;
    }
}
